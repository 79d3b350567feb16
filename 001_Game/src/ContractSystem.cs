using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Run-side half of the guild contracts: rolls quest-sample drops for the contracts the player
/// has accepted, caps how many samples of a kind can be carried, and calls out when a pickup
/// fills a contract or the stash.
/// </summary>
public static class ContractSystem
{
    /// <summary>
    /// Rolls one sample drop for a kill. Only a kind that an accepted, unfinished contract asks
    /// for can drop; the chance runs in a straight line from the contract's own rate at 0 FAVOR
    /// to favorQuestDropRateAtMax at the per-stat cap.
    /// </summary>
    public static void RollSampleDrop(QuestSampleSource source, Vector3 position)
    {
        QuestSampleType type = SampleFor(source);
        if (type == QuestSampleType.None) return;

        QuestSystem qs = QuestSystem.Instance;
        if (qs == null) return;

        // Several contracts can want the same kind; the kill rolls once, at the best rate.
        float baseRate = -1f;
        IReadOnlyList<ActiveContract> contracts = qs.ActiveContracts;
        for (int i = 0; i < contracts.Count; i++)
        {
            if (contracts[i].state == ContractState.Complete) continue;
            QuestDef? def = QuestSystem.GetQuestDef(contracts[i].questId);
            if (!def.HasValue || def.Value.killBased || def.Value.sampleType != type) continue;
            baseRate = Mathf.Max(baseRate, def.Value.dropChance);
        }
        if (baseRate < 0f) return;
        if (IsAtCap(type)) return;

        float rate = baseRate;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (cfg != null && PlayerStats.Instance != null && cfg.perStatBaseCap > 0)
        {
            float favor01 = Mathf.Clamp01((float)PlayerStats.Instance.TotalFAVOR / cfg.perStatBaseCap);
            rate = Mathf.Lerp(baseRate, cfg.favorQuestDropRateAtMax, favor01);
        }

        if (Random.value < rate) EnemySamplePickup.SpawnAt(position, type);
    }

    /// <summary>True once the samples held of this kind (banked plus picked up this run)
    /// reach its carry cap.</summary>
    public static bool IsAtCap(QuestSampleType type)
    {
        if (type == QuestSampleType.None) return false;
        QuestSystem qs = QuestSystem.Instance;
        if (qs == null) return false;
        return qs.GetTotalSampleCount(type) >= GetCapForSample(type);
    }

    /// <summary>
    /// Announces what a pickup changed: a contract whose count it just met, or a stash it just
    /// filled.
    /// </summary>
    public static void NotifySampleCollected(QuestSampleType type)
    {
        QuestSystem qs = QuestSystem.Instance;
        if (qs == null || type == QuestSampleType.None) return;
        Transform player = PlayerLocator.Get();
        Vector3 at = player != null ? player.position : Vector3.zero;
        int held = qs.GetTotalSampleCount(type);

        IReadOnlyList<ActiveContract> contracts = qs.ActiveContracts;
        for (int i = 0; i < contracts.Count; i++)
        {
            if (contracts[i].state == ContractState.Complete) continue;
            QuestDef? def = QuestSystem.GetQuestDef(contracts[i].questId);
            if (!def.HasValue || def.Value.killBased || def.Value.sampleType != type) continue;
            if (held != def.Value.requiredCount) continue;
            DamageNumbers.SpawnSampleCollect(at + Vector3.up * 1.2f, "CONTRACT READY", def.Value.displayColor);
            SFXManager.Instance?.Play(SFXType.UIConfirm, 0.6f);
        }

        if (held == GetCapForSample(type))
            DamageNumbers.SpawnStatUp(at, InventoryKeys.ToQuestSampleShortLabel(type) + " FULL");
    }

    /// <summary>
    /// Carry cap for one kind: the targets of the contracts holding it plus the bonus stash,
    /// never above the overflow guard.
    /// </summary>
    private static int GetCapForSample(QuestSampleType type)
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        int cap = cfg != null ? cfg.questBonusStashCap : 50;
        QuestSystem qs = QuestSystem.Instance;
        if (qs != null)
        {
            IReadOnlyList<ActiveContract> contracts = qs.ActiveContracts;
            for (int i = 0; i < contracts.Count; i++)
            {
                QuestDef? def = QuestSystem.GetQuestDef(contracts[i].questId);
                if (!def.HasValue || def.Value.killBased || def.Value.sampleType != type) continue;
                cap += def.Value.requiredCount;
            }
        }
        if (cfg != null && cfg.questSampleMaxPerType > 0) cap = Mathf.Min(cap, cfg.questSampleMaxPerType);
        return cap;
    }

    private static QuestSampleType SampleFor(QuestSampleSource source)
    {
        switch (source)
        {
            case QuestSampleSource.SlimeFamily: return QuestSampleType.SlimeSample;
            case QuestSampleSource.SplitterFamily: return QuestSampleType.SplitterSample;
            case QuestSampleSource.SporekinFamily: return QuestSampleType.SporekinSample;
            case QuestSampleSource.BossSlime: return QuestSampleType.BossSlimeSample;
            case QuestSampleSource.RedDragon: return QuestSampleType.DragonScale;
            default: return QuestSampleType.None;
        }
    }
}
