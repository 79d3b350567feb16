using UnityEngine;

/// <summary>
/// Orby, the fighting pet. Idles in a lazy drift around the player; when an enemy comes within
/// shot range of the player it closes to its standoff distance and fires OrbyProjectiles on the
/// pet cooldown. Kills feed pet XP through PetSystem.OnOrbyKill (done by the projectile).
/// Spawned and destroyed by PetSystem.
/// </summary>
public class OrbyAI : MonoBehaviour
{
    private static readonly Color BodyColor = new Color(0.45f, 0.7f, 1f);

    private Transform player;
    private BaseEnemyAI target;
    private float nextScanTime;
    private float nextFireTime;
    private Vector3 idleOffset;
    private float nextIdleOffsetTime;

    public void Initialize(Transform playerTransform)
    {
        player = playerTransform;
        BuildBody();
        nextFireTime = Time.time + 0.5f;
    }

    private void BuildBody()
    {
        // The pet never blocks enemies, shots or the player.
        UIHelper.CreateGlowSphere("OrbyBody", transform, 0.7f, BodyColor, BodyColor * 0.8f);
    }

    private void Update()
    {
        if (player == null) return;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float hoverHeight = cfg != null ? cfg.petOrbyHoverHeight : 1.5f;
        float hoverRadius = cfg != null ? cfg.petOrbyHoverRadius : 2f;
        float followDamp = cfg != null ? cfg.petOrbyHoverFollowDamp : 3f;
        float engageSpeed = cfg != null ? cfg.petOrbyEngageSpeed : 4f;
        float standoff = cfg != null ? cfg.petOrbyAttackStandoff : 10f;
        float shotRange = cfg != null ? cfg.petOrbyProjectileMaxRange : 20f;
        float scanInterval = cfg != null ? cfg.petOrbyTargetScanInterval : 0.5f;

        if (Time.time >= nextScanTime)
        {
            nextScanTime = Time.time + scanInterval;
            target = FindTarget(shotRange);
        }
        if (target != null && (!target.IsAlive() || !target.gameObject.activeInHierarchy)) target = null;

        Vector3 pos = transform.position;
        if (target == null)
        {
            // A new drift point every couple of seconds keeps the idle hover from looking parked.
            if (Time.time >= nextIdleOffsetTime)
            {
                nextIdleOffsetTime = Time.time + 2f;
                Vector2 ring = Random.insideUnitCircle * hoverRadius;
                idleOffset = new Vector3(ring.x, 0f, ring.y);
            }
            Vector3 home = player.position + idleOffset;
            home.y = player.position.y + hoverHeight;
            // Exponential damping: the same lag whatever the frame rate.
            pos = Vector3.Lerp(pos, home, 1f - Mathf.Exp(-followDamp * Time.deltaTime));
        }
        else
        {
            Vector3 toTarget = target.transform.position - pos;
            toTarget.y = 0f;
            if (toTarget.magnitude > standoff)
                pos += toTarget.normalized * Mathf.Min(engageSpeed * Time.deltaTime, toTarget.magnitude - standoff);
            pos.y = Mathf.Lerp(pos.y, player.position.y + hoverHeight, 1f - Mathf.Exp(-followDamp * Time.deltaTime));

            if (toTarget.magnitude <= shotRange && Time.time >= nextFireTime)
            {
                float cooldown = PetSystem.Instance != null ? PetSystem.Instance.GetOrbyFireCooldown() : 3f;
                nextFireTime = Time.time + cooldown;
                Fire(target);
            }
        }
        transform.position = pos;
    }

    /// <summary>
    /// The nearest living enemy within shot range of the player, so Orby guards the player
    /// rather than wandering off after far targets.
    /// </summary>
    private BaseEnemyAI FindTarget(float range)
    {
        BaseEnemyAI best = null;
        float bestSqr = range * range;
        Vector3 origin = player.position;
        var enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI e = enemies[i];
            if (e == null || !e.IsAlive()) continue;
            Vector3 d = e.transform.position - origin;
            d.y = 0f;
            if (d.sqrMagnitude < bestSqr)
            {
                bestSqr = d.sqrMagnitude;
                best = e;
            }
        }
        return best;
    }

    private void Fire(BaseEnemyAI enemy)
    {
        // Shots come only from the pool GameManager warms at boot, like the other projectiles.
        GameObject shot = PoolManager.Instance != null ? PoolManager.Instance.GetOrbyProjectile() : null;
        if (shot == null) return;
        shot.transform.position = transform.position;
        OrbyProjectile projectile = shot.GetComponent<OrbyProjectile>();
        float damage = PetSystem.Instance != null ? PetSystem.Instance.GetOrbyDamage() : 18f;
        projectile.Launch(enemy, damage);
        shot.SetActive(true);
        projectile.OnPoolSpawn();
    }
}
