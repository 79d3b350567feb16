/*
 * Shadow Strike hits up to a level-based number of distinct enemies near the player. It first
 * gathers every living enemy whose horizontal distance is within the range plus that enemy's
 * collider radius. It then picks targets at random without repeats. Each hit starts a short sphere
 * animation that grows and then shrinks. Finished spheres go back into a static pool shared by all
 * instances, and the next strike takes from that pool before it creates a new sphere.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class ShadowStrikeAttack : BaseAttack
{
    void Awake()
    {
        attackName = "Shadow Strike";
        description = "Shadow mana reaches through darkness to strike instantly.";
        attackColor = new Color(0.35f, 0.2f, 0.5f);
        var cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.shadowStrikeBaseDamage : 14f;
        cooldown = cfg != null ? cfg.shadowStrikeCooldown : 2f;
        range = cfg != null ? cfg.shadowStrikeRange : 7f;
    }

    /// <summary>
    /// Static pool of inactive mark spheres. StrikeVFX takes from its end and adds back when an
    /// animation completes.
    /// </summary>
    static readonly List<GameObject> markPool = new List<GameObject>(6);
    /// <summary>
    /// Candidate list reused on each cast. Picked enemies are removed from it, so no enemy is hit
    /// twice in one cast.
    /// </summary>
    readonly List<BaseEnemyAI> targets = new List<BaseEnemyAI>();

    protected override void Execute()
    {
        if (playerTransform == null) return;

        targets.Clear();
        float r = GetRange();
        Vector3 pp = playerTransform.position;
        var active = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < active.Count; i++)
        {
            var e = active[i];
            if (e == null || !e.IsAlive()) continue;
            Vector3 ep = e.transform.position;
            float dx = pp.x - ep.x, dz = pp.z - ep.z;
            // The collider radius is added so a large enemy whose edge is in range still counts.
            // With r=7 and radius 1, centres up to 8 units away qualify.
            float maxD = r + e.GetXZColliderRadius();
            if (dx * dx + dz * dz <= maxD * maxD)
                targets.Add(e);
        }

        if (targets.Count == 0)
        {
            // With no targets, only a forced fire shows anything: a mark at full range along the
            // aim direction, with no damage.
            if (OmniForceFire)
                StartCoroutine(StrikeVFX(playerTransform.position + GetAimDirection() * GetRange()));
            return;
        }

        int hits = 1 + ((level - 1) / 2);      // L1/L2=1, L3/L4=2, L5/L6=3, L7/L8=4, L9/L10=5
        float dmg = GetDamage();

        // The loop stops early when candidates run out, so 3 hits against 2 enemies strikes just
        // those 2.
        for (int i = 0; i < hits && targets.Count > 0; i++)
        {
            // Integer Random.Range excludes the upper bound, so idx is always a valid index.
            int idx = Random.Range(0, targets.Count);
            targets[idx].TakeDamageFromMana(dmg, HitEffectType.Shadow);
            StartCoroutine(StrikeVFX(targets[idx].transform.position));
            targets.RemoveAt(idx);
        }
    }

    IEnumerator StrikeVFX(Vector3 pos)
    {
        Color markBase = new Color(0.18f, 0f, 0.32f, 0.9f);
        GameObject mark = null;
        // Pooled marks may have been destroyed elsewhere; null entries are dropped until a live
        // one appears.
        while (markPool.Count > 0)
        {
            var c = markPool[markPool.Count - 1];
            markPool.RemoveAt(markPool.Count - 1);
            if (c != null) { mark = c; break; }
        }
        if (mark == null)
        {
            mark = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            mark.name = "ShadowMark";
            mark.AddComponent<CombatCleanupTag>();
            var col = mark.GetComponent<Collider>();
            // The collider is removed so the visual sphere cannot block or trigger physics.
            if (col) Destroy(col);
            var rendInit = mark.GetComponent<Renderer>();
            if (rendInit) ElementalVFX.ApplyGlow(rendInit, markBase, false);
        }

        var rend = mark.GetComponent<Renderer>();
        mark.transform.position = pos + Vector3.up * 1f;
        mark.transform.localScale = Vector3.one * 0.8f;
        if (rend) MaterialHelper.SetBaseColor(rend, markBase);

        mark.SetActive(true);

        float t = 0f;
        while (t < 0.3f)
        {
            if (mark == null) yield break;
            t += Time.deltaTime;
            float p = t / 0.3f;
            // The scale grows from 0.6 to 1.9 over the first 40% of the 0.3s, then shrinks to 0.2.
            // At p=0.2 the scale is 1.25.
            float scale = p < 0.4f ? Mathf.Lerp(0.6f, 1.9f, p / 0.4f) : Mathf.Lerp(1.9f, 0.2f, (p - 0.4f) / 0.6f);
            mark.transform.localScale = Vector3.one * scale;
            if (rend) MaterialHelper.SetBaseColor(rend, new Color(markBase.r, markBase.g, markBase.b, Mathf.Lerp(0.8f, 0f, p)));
            yield return null;
        }
        // A mark destroyed mid-animation exits early above and is never returned to the pool.
        mark.SetActive(false);
        markPool.Add(mark);
    }

    protected override SFXType GetAttackSFX() { return SFXType.AbilityHit; }

    public override string GetStatsText()
    {
        // Must stay in step with the hit formula in Execute.
        int hits = 1 + ((level - 1) / 2);
        return $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s | {hits} Target(s)";
    }
}
