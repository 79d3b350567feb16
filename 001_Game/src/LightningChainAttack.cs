using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Electric attack: the spell strikes the nearest enemy, then chains to
/// further enemies (2 + level targets in all), with each hop scaled by the hop falloff.
/// </summary>
public class LightningChainAttack : BaseAttack
{
    private float chainRange  = 5f;   // distance each hop can jump
    private float hopFalloff  = 0.8f;
    private readonly List<BaseEnemyAI> chainHit = new List<BaseEnemyAI>();

    private void Awake()
    {
        attackName = "Chain Lightning";
        description = "Lightning arcs between enemies, chaining from one to the next.";
        attackColor = new Color(1f, 0.95f, 0.3f);
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.chainLightningBaseDamage : 9f;
        cooldown   = cfg != null ? cfg.chainLightningCooldown   : 1.8f;
        range      = cfg != null ? cfg.chainLightningRange      : 7f;
        if (cfg != null)
        {
            chainRange  = cfg.chainLightningHopRange;
            hopFalloff  = cfg.chainLightningHopFalloff;
        }
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        BaseEnemyAI first = FindNearestEnemy(playerTransform.position, GetRange(), null);
        if (first == null)
        {
            if (BaseAttack.OmniForceFire)
            {
                // No target in range, still bolt out along the aim so the
                // character visibly tracks and fires
                Vector3 aim = GetAimDirection();
                Vector3 from = playerTransform.position + Vector3.up * 0.1f;
                Vector3 to   = playerTransform.position + aim * GetRange() + Vector3.up * 0.4f;
                StartCoroutine(BoltVFX(from, to));
            }
            return;                            // staff idle
        }

        // Each hop uses the previous target's position, and already struck enemies are excluded,
        // so one enemy is never hit twice per cast.
        int hops      = 2 + level;             // 3 targets at level 1, ..., 12 at level 10
        // Damage drops geometrically, e.g. 9 with falloff 0.8 gives 9, 7.2, 5.76.
        float damage  = GetDamage();
        chainHit.Clear();

        BaseEnemyAI current = first;
        // The chain ends early when no unstruck enemy lies within chainRange of the current
        // target.
        for (int h = 0; h < hops && current != null; h++)
        {
            current.TakeDamageFromMana(damage, HitEffectType.Lightning);
            chainHit.Add(current);

            // Each arc fires as it hops, from where the previous target stood
            Vector3 from = (h == 0)
                ? playerTransform.position + Vector3.up * 0.1f
                : chainHit[h - 1].transform.position + Vector3.up;
            StartCoroutine(BoltVFX(from, current.transform.position + Vector3.up));
            damage *= hopFalloff;

            current = FindNearestEnemy(current.transform.position, chainRange, chainHit);
        }
    }

    // Closest living enemy, skipping ones already struck this cast.
    private BaseEnemyAI FindNearestEnemy(Vector3 from, float range, List<BaseEnemyAI> exclude)
    {
        float best = range;
        BaseEnemyAI bestEnemy = null;
        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI e = enemies[i];
            if (e == null || !e.IsAlive()) continue;
            // Contains is a linear scan, so the cost grows with the number of targets already
            // struck.
            if (exclude != null && exclude.Contains(e)) continue;
            Vector3 ep = e.transform.position;
            float dx = from.x - ep.x, dz = from.z - ep.z;
            float d  = Mathf.Sqrt(dx * dx + dz * dz) - e.GetXZColliderRadius();
            if (d < best) { best = d; bestEnemy = e; }
        }
        return bestEnemy;
    }

    // Quick flickering arc between two points, returned to the pool afterwards
    private IEnumerator BoltVFX(Vector3 from, Vector3 to)
    {
        Color c = new Color(0.72f, 0.86f, 1f, 0.95f);
        // The bolt is jittered once midway and then released, giving a two-frame flicker.
        GameObject bolt = ElementalVFX.Lightning(from + Vector3.up * 0.4f, to + Vector3.up * 0.5f, c, 0.13f, 9);
        yield return WaitCache.Fifteenth;
        if (bolt != null)
            ElementalVFX.ReJitter(bolt, from + Vector3.up * 0.4f, to + Vector3.up * 0.5f, 0.1f, 9);
        yield return WaitCache.Fifteenth;
        ElementalVFX.ReleaseBolt(bolt);
    }

    protected override SFXType GetAttackSFX() => SFXType.LightningHit;
    public override string GetStatsText() => $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s | Chain {2 + level}x";
}
