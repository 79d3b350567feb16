/*
 * Runs one healing pulse per cast: it heals the player, heals the Great Tree when it is close
 * enough, and damages every living damageable within range once. Range and damage come from the
 * base class's GetRange and GetDamage. The fields here only set the heal amounts, which grow with
 * level. Enemies are found through the PhysicsHelper overlap buffer, and the damaged set makes
 * sure each target is hit once. A leaf effect is spawned at the end of every cast.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class HealingPulseAttack : BaseAttack
{
    /// <summary>
    /// Level 1 value; Execute and GetStatsText both add 2 per level above 1, so level 3 heals 12.
    /// </summary>
    float healAmount = 8f;            // base player heal
    /// <summary>
    /// Level 1 value; Execute adds 1.5 per level above 1, so level 3 heals the tree by 8.
    /// </summary>
    float treeHealAmount = 5f;        // base tree heal

    void Awake()
    {
        attackName = "Healing Pulse";
        description = "Healing mana restores you and the Great Tree, weakening nearby corruption.";
        attackColor = new Color(0.4f, 0.9f, 0.4f);
        var cfg = GameBalanceConfig.Instance;
        // Each stat falls back to a fixed value when no balance config instance exists.
        baseDamage = cfg != null ? cfg.healingPulseBaseDamage : 4f;
        cooldown = cfg != null ? cfg.healingPulseCooldown : 3f;
        range = cfg != null ? cfg.healingPulseRange : 6f;
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        float r = GetRange();
        float dmg = GetDamage();

        // Heal player scales with level (+2 per level)
        var player = playerTransform.GetComponent<PlayerHealth>();
        if (player != null)
            player.Heal(healAmount + (level - 1) * 2f, true);

        // Heal tree (direct distance check)
        var tree = TreeHealth.Instance;
        if (tree != null)
        {
            bool inRange;
            // At MAX_LEVEL the tree is healed wherever it stands; below that it must be within the
            // pulse radius.
            if (level >= MAX_LEVEL)
            {
                inRange = true;
            }
            else
            {
                Vector3 delta = tree.transform.position - playerTransform.position;
                // Height is flattened so only horizontal distance counts, and squared values avoid
                // a square root.
                delta.y = 0;
                inRange = delta.sqrMagnitude <= r * r;
            }
            if (inRange) tree.Heal(treeHealAmount + (level - 1) * 1.5f);
        }

        // Damage nearby enemies (dedup so an enemy with several colliders is damaged once).
        int overlap = PhysicsHelper.OverlapSphere(playerTransform.position, r);
        // The set is an instance field reused on every cast, so it must be emptied before the
        // loop.
        damaged.Clear();
        for (int i = 0; i < overlap; i++)
        {
            Collider col = PhysicsHelper.HitBuffer[i];
            var dmgComp = col.GetComponent<IDamageable>();
            if (dmgComp == null) dmgComp = col.GetComponentInParent<IDamageable>();
            // HashSet.Add returns false for a component already hit, which skips extra colliders
            // on the same body.
            if (dmgComp != null && dmgComp.IsAlive && damaged.Add(dmgComp))
            {
                // Enemies take the no-VFX damage path; other damageables use the plain interface
                // call.
                if (dmgComp is BaseEnemyAI ai)
                    ai.TakeDamageNoVFX(dmg, true);
                else
                    dmgComp.TakeDamage(dmg);
            }
        }

        StartCoroutine(HealVFX());
    }

    IEnumerator HealVFX()
    {
        // Falling leaves around the player.
        if (HitEffectManager.Instance != null)
        {
            // Pass healing area radius so leaf fall scales with actual heal AoE.
            float r = GetRange() / 4f;
            // The coroutine runs up to its first yield inside StartCoroutine, so the leaves spawn
            // during Execute.
            HitEffectManager.Instance.SpawnHealLeaves(playerTransform.position + Vector3.up * 0.3f, r);
        }
        yield return null;
    }

    protected override SFXType GetAttackSFX() { return SFXType.AbilityHit; }

    /// <summary>
    /// Shared across casts of this component and cleared at the start of each damage pass.
    /// </summary>
    readonly HashSet<IDamageable> damaged = new HashSet<IDamageable>();

    public override string GetStatsText()
    {
        // Uses the same formula as the player heal in Execute, so the shown value matches the real
        // heal.
        float heal = healAmount + (level - 1) * 2f;
        return $"Lv{level} | +{heal:F0} HP | {GetDamage():F0} DMG | {GetCooldown():F1}s";
    }
}
