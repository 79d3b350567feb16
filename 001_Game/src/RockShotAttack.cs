using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Earth attack: hurls a pooled, rough-cut stone wedge at the nearest enemy. The stone steers
/// after the enemy it locked on to, sweeps its path every frame and breaks on the first thing
/// it meets.
/// </summary>
public class RockShotAttack : BaseAttack
{
    private float projectileSpeed = 18f;
    private float homingTurnRate = 240f;
    private float homingLockDistance = 1.2f;
    private float rockSize = 0.4f;
    private float hitRadiusFraction = 0.55f;

    // Safety net for a stone that never reaches its range (one circling a live target).
    private const float MaxFlightSeconds = 3f;
    private const float LaunchHeight = 0.3f;
    private const float TumbleDegreesPerSecond = 540f;

    private static readonly Color RockColor = new Color(0.52f, 0.40f, 0.28f);

    private readonly List<GameObject> inFlight = new List<GameObject>(4);

    private void Awake()
    {
        attackName = "Rock Shot";
        description = "Earth mana tears a jagged stone from the ground and hurls it at the nearest foe.";
        attackColor = new Color(0.66f, 0.50f, 0.28f);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        baseDamage = cfg != null ? cfg.rockShotBaseDamage : 4f;
        cooldown = cfg != null ? cfg.rockShotCooldown : 1f;
        range = cfg != null ? cfg.rockShotRange : 4.5f;
        if (cfg != null)
        {
            projectileSpeed = cfg.rockShotProjectileSpeed;
            homingTurnRate = cfg.rockShotHomingTurnRate;
            homingLockDistance = cfg.rockShotHomingLockDistance;
            rockSize = cfg.rockShotSize;
            hitRadiusFraction = cfg.rockShotHitRadiusFraction;
        }
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        // A stone whose attack is unequipped or swapped out mid-flight has nobody left to steer
        // or return it.
        for (int i = 0; i < inFlight.Count; i++)
        {
            if (inFlight[i] != null) ReturnRock(inFlight[i]);
        }
        inFlight.Clear();
    }

    protected override void Execute()
    {
        if (playerTransform == null) return;

        BaseEnemyAI target = FindNearestEnemy(playerTransform, GetRange());
        Vector3 dir;
        if (target != null)
        {
            dir = target.transform.position - playerTransform.position;
        }
        else
        {
            if (!OmniForceFire) return;
            dir = OmniPhantomTarget(GetAimDirection()).position - playerTransform.position;
        }
        Launch(dir, target);
    }

    protected override void ExecuteDirectional(Vector3 direction)
    {
        if (playerTransform == null) return;
        // A manual throw still locks on to an enemy roughly ahead of the aim, so it homes like
        // an auto throw; with nobody ahead it flies straight.
        Launch(direction, FindEnemyAhead(direction));
    }

    private BaseEnemyAI FindEnemyAhead(Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude < 0.01f) return null;
        direction.Normalize();

        float best = GetRange();
        BaseEnemyAI bestEnemy = null;
        Vector3 origin = playerTransform.position;
        IReadOnlyList<BaseEnemyAI> enemies = BaseEnemyAI.ActiveEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            BaseEnemyAI e = enemies[i];
            if (e == null || !e.IsAlive()) continue;
            Vector3 to = e.transform.position - origin;
            to.y = 0f;
            float dist = to.magnitude - e.GetXZColliderRadius();
            if (dist >= best) continue;
            // Within 45 degrees either side of the aim.
            if (to.sqrMagnitude > 0.0001f && Vector3.Dot(to.normalized, direction) < 0.707f) continue;
            best = dist;
            bestEnemy = e;
        }
        return bestEnemy;
    }

    private void Launch(Vector3 dir, BaseEnemyAI target)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude < 0.0001f) dir = GetAimDirection();
        dir.Normalize();

        GameObject rock = PoolManager.Instance != null ? PoolManager.Instance.GetRock() : null;
        // Pool missing or exhausted: no stone this cast rather than an Instantiate mid-fight.
        if (rock == null) return;

        playerTransform.rotation = Quaternion.LookRotation(dir);

        Vector3 start = OutwardSpawnPoint(LaunchHeight) + dir * 0.5f;
        // A locked throw is aimed at the body's middle, so it drops onto small enemies and
        // rises to tall ones instead of sailing over or under them.
        if (target != null)
        {
            Vector3 toAim = AimPoint(target) - start;
            if (toAim.sqrMagnitude > 0.0001f) dir = toAim.normalized;
        }

        rock.transform.position = start;
        rock.transform.rotation = Quaternion.LookRotation(dir);
        rock.transform.localScale = Vector3.one * rockSize;
        rock.SetActive(true);

        Rigidbody rb = rock.GetComponent<Rigidbody>();
        if (rb != null) rb.linearVelocity = dir * projectileSpeed;

        inFlight.Add(rock);
        StartCoroutine(FlyRock(rock, rb, target, dir, GetDamage(), GetRange()));
    }

    private IEnumerator FlyRock(GameObject rock, Rigidbody rb, BaseEnemyAI target, Vector3 dir, float damage, float maxRange)
    {
        Vector3 start = rock.transform.position;
        Vector3 last = start;
        float hitRadius = Mathf.Max(0.05f, rockSize * hitRadiusFraction);
        float elapsed = 0f;
        float tumble = 0f;

        while (rock != null && rock.activeInHierarchy)
        {
            float dt = Time.deltaTime;
            elapsed += dt;
            Vector3 pos = rock.transform.position;

            if (rb == null)
            {
                pos += dir * projectileSpeed * dt;
                rock.transform.position = pos;
            }

            // Sweep the stretch flown since last frame; hits come back nearest first.
            Vector3 travel = pos - last;
            float stepDist = travel.magnitude;
            Vector3 sweepDir = stepDist > 0.0001f ? travel / stepDist : dir;
            int count = PhysicsHelper.SphereCast(last, hitRadius, sweepDir, stepDist);
            for (int i = 0; i < count; i++)
            {
                Collider col = PhysicsHelper.SweptBuffer[i].collider;
                if (col == null) continue;
                IDamageable hit = GetDamageable(col);
                if (hit == null || !hit.IsAlive) continue;
                Strike(hit, col.ClosestPoint(pos), dir, damage);
                ReturnRock(rock);
                inFlight.Remove(rock);
                yield break;
            }
            last = pos;

            Vector3 flat = pos - start;
            flat.y = 0f;
            if (flat.magnitude > maxRange || elapsed > MaxFlightSeconds)
            {
                ReturnRock(rock);
                inFlight.Remove(rock);
                yield break;
            }

            // Steer after the locked target until the last committed stretch.
            if (target != null && target.IsAlive() && homingTurnRate > 0f)
            {
                Vector3 toTarget = AimPoint(target) - pos;
                if (toTarget.magnitude > homingLockDistance)
                {
                    Quaternion turned = Quaternion.RotateTowards(
                        Quaternion.LookRotation(dir), Quaternion.LookRotation(toTarget), homingTurnRate * dt);
                    dir = (turned * Vector3.forward).normalized;
                }
            }
            if (rb != null) rb.linearVelocity = dir * projectileSpeed;

            tumble += TumbleDegreesPerSecond * dt;
            rock.transform.rotation = Quaternion.LookRotation(dir) * Quaternion.Euler(0f, 0f, tumble);
            yield return null;
        }

        inFlight.Remove(rock);
    }

    private static Vector3 AimPoint(BaseEnemyAI target)
    {
        Collider col = target.GetComponent<Collider>();
        return col != null && col.enabled ? col.bounds.center : target.transform.position;
    }

    private void Strike(IDamageable hit, Vector3 point, Vector3 dir, float damage)
    {
        BaseEnemyAI enemy = hit as BaseEnemyAI;
        if (enemy != null)
        {
            enemy.TakeDamageFromMana(damage, HitEffectType.Heavy);
            ApplyKnockback(enemy, dir, CalculateKnockbackSpeed(knockbackWeight));
        }
        else
        {
            hit.TakeDamage(damage);
        }
        HitEffectManager.Instance?.SpawnHit(point, HitEffectType.GroundSlam, rockSize * 1.5f);
    }

    private static void ReturnRock(GameObject rock)
    {
        Rigidbody rb = rock.GetComponent<Rigidbody>();
        if (rb != null) rb.linearVelocity = Vector3.zero;
        if (PoolManager.Instance != null) PoolManager.Instance.ReturnRock(rock);
        else Destroy(rock);
    }

    protected override SFXType GetAttackSFX() => SFXType.StoneHit;

    public override string GetStatsText()
    {
        return $"Lv{level} | {GetDamage():F0} DMG | {GetCooldown():F1}s CD | Homing";
    }

    // ---------------------------------------------------------------
    // Prototype template — builds the reusable stone GameObject.
    // ---------------------------------------------------------------
    public static GameObject BuildRockPrototype()
    {
        GameObject root = new GameObject("RockShot");

        GameObject visual = new GameObject("RockMesh");
        visual.transform.SetParent(root.transform, false);
        MeshFilter mf = visual.AddComponent<MeshFilter>();
        mf.sharedMesh = SharedWedgeMesh();
        MeshRenderer mr = visual.AddComponent<MeshRenderer>();
        Material solid = MaterialHelper.SharedSolidMaterial();
        if (solid != null) mr.sharedMaterial = solid;
        MaterialHelper.SetBaseColor(mr, RockColor);

        // The hit box scales with the stone; the flight sweep reads the same fraction.
        SphereCollider col = root.AddComponent<SphereCollider>();
        col.isTrigger = true;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        col.radius = cfg != null ? cfg.rockShotHitRadiusFraction : 0.55f;

        Rigidbody rb = root.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = false;

        root.SetActive(false);
        return root;
    }

    private static Mesh sharedWedge;

    /// <summary>
    /// A faceted wedge one unit long with its point on +Z: an uneven five-sided back face
    /// tapering to the tip. Each face has its own vertices so the facets shade flat.
    /// </summary>
    private static Mesh SharedWedgeMesh()
    {
        if (sharedWedge != null) return sharedWedge;

        Vector3 tip = new Vector3(0.04f, 0.02f, 0.55f);
        Vector3 back = new Vector3(0f, -0.03f, -0.48f);
        Vector3[] ring =
        {
            new Vector3(0f, 0.42f, -0.30f),
            new Vector3(0.40f, 0.12f, -0.36f),
            new Vector3(0.26f, -0.36f, -0.28f),
            new Vector3(-0.30f, -0.33f, -0.34f),
            new Vector3(-0.41f, 0.14f, -0.27f),
        };

        var verts = new List<Vector3>(ring.Length * 6);
        var tris = new List<int>(ring.Length * 6);
        for (int i = 0; i < ring.Length; i++)
        {
            Vector3 a = ring[i];
            Vector3 b = ring[(i + 1) % ring.Length];
            AddFacet(verts, tris, a, tip, b);
            AddFacet(verts, tris, b, back, a);
        }

        Mesh mesh = new Mesh { name = "RockShotWedge" };
        mesh.SetVertices(verts);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        sharedWedge = mesh;
        return sharedWedge;
    }

    private static void AddFacet(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c)
    {
        int start = verts.Count;
        verts.Add(a);
        verts.Add(b);
        verts.Add(c);
        tris.Add(start);
        tris.Add(start + 1);
        tris.Add(start + 2);
    }
}
