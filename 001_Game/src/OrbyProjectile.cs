using UnityEngine;

/// <summary>
/// Orby's shot. It leaves Orby at hover height, drops to the target's body height over the
/// descend time, then flies flat. A trigger sphere catches most hits; a close-range check on the
/// target forces the hit so a fast enemy cannot slip between frames. Pooled by PoolManager.
/// </summary>
public class OrbyProjectile : MonoBehaviour, IPoolable
{
    private static readonly Color ShotColor = new Color(0.45f, 0.7f, 1f);

    private BaseEnemyAI target;
    private Vector3 direction;
    private Vector3 startPos;
    private float startY;
    private float groundY;
    private float flightTime;
    private float damage;
    private bool spent;
    private SphereCollider trigger;

    /// <summary>Called once by the pool factory: the glowing ball, the trigger and the kinematic body.</summary>
    public void BuildVisual()
    {
        GameObject ball = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        ball.name = "OrbyShotMesh";
        ball.transform.SetParent(transform, false);
        ball.transform.localPosition = Vector3.zero;
        ball.transform.localScale = Vector3.one * 0.35f;
        // The mesh's own collider would block; hits come from the trigger below.
        Collider meshCollider = ball.GetComponent<Collider>();
        if (meshCollider != null) Destroy(meshCollider);
        Renderer r = ball.GetComponent<Renderer>();
        if (r != null) MaterialHelper.SetBaseAndEmission(r, ShotColor, ShotColor * 2f);

        trigger = gameObject.AddComponent<SphereCollider>();
        trigger.isTrigger = true;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        trigger.radius = cfg != null ? cfg.petOrbyProjectileTriggerRadius : 0.25f;

        Rigidbody rb = gameObject.AddComponent<Rigidbody>();
        rb.useGravity = false;
        rb.isKinematic = true;
    }

    /// <summary>Call after placing the shot at Orby and before activating it.</summary>
    public void Launch(BaseEnemyAI enemy, float shotDamage)
    {
        target = enemy;
        damage = shotDamage;
        startPos = transform.position;
        startY = startPos.y;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float yOffset = cfg != null ? cfg.petOrbyProjectileGroundYOffset : 0.6f;
        groundY = enemy != null ? enemy.transform.position.y + yOffset : startY;
        direction = FlatDirectionTo(enemy != null ? enemy.transform.position : startPos + transform.forward);
    }

    public void OnPoolSpawn()
    {
        flightTime = 0f;
        spent = false;
    }

    public void OnPoolReturn()
    {
        target = null;
        spent = true;
    }

    private void Update()
    {
        if (spent) return;
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float speed = cfg != null ? cfg.petOrbyProjectileSpeed : 48f;
        float maxRange = cfg != null ? cfg.petOrbyProjectileMaxRange : 20f;
        float descend = cfg != null ? Mathf.Max(0.01f, cfg.petOrbyProjectileDescendDuration) : 0.25f;
        float proximity = cfg != null ? cfg.petOrbyProjectileProximityHitRadius : 1.3f;

        // Steers after a live target; once it is gone the shot keeps its last heading.
        if (target != null && target.IsAlive() && target.gameObject.activeInHierarchy)
            direction = FlatDirectionTo(target.transform.position);
        else
            target = null;

        flightTime += Time.deltaTime;
        Vector3 pos = transform.position + direction * speed * Time.deltaTime;
        pos.y = Mathf.Lerp(startY, groundY, Mathf.Clamp01(flightTime / descend));
        transform.position = pos;
        if (direction.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(direction);

        if (target != null)
        {
            Vector3 d = target.transform.position - pos;
            d.y = 0f;
            if (d.magnitude <= proximity)
            {
                Hit(target);
                return;
            }
        }

        Vector3 travelled = pos - startPos;
        travelled.y = 0f;
        if (travelled.magnitude > maxRange) ReturnSelf();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (spent) return;
        BaseEnemyAI enemy = other.GetComponentInParent<BaseEnemyAI>();
        if (enemy == null || !enemy.IsAlive()) return;
        Hit(enemy);
    }

    private void Hit(BaseEnemyAI enemy)
    {
        spent = true;
        enemy.TakeDamage(damage, HitEffectType.Magic);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        if (enemy.IsAlive())
        {
            float stun = cfg != null ? cfg.petOrbyKnockbackStun : 0.3f;
            float distance = (cfg != null ? cfg.petOrbyKnockbackDistance : 0.3f) * BaseAttack.GetKnockbackMultiplier();
            float duration = cfg != null ? cfg.knockbackDuration : 0.3f;
            enemy.Stun(stun);
            // Run on the enemy so the push outlives this shot going back to the pool. Speed is
            // twice distance over duration because the push falls off linearly to zero.
            enemy.StartCoroutine(BaseAttack.KnockbackCoroutine(enemy, direction, 2f * distance / Mathf.Max(0.01f, duration), duration));
        }
        else if (PetSystem.Instance != null)
        {
            PetSystem.Instance.OnOrbyKill();
        }
        ReturnSelf();
    }

    private Vector3 FlatDirectionTo(Vector3 point)
    {
        Vector3 d = point - transform.position;
        d.y = 0f;
        return d.sqrMagnitude > 0.0001f ? d.normalized : (direction.sqrMagnitude > 0f ? direction : Vector3.forward);
    }

    private void ReturnSelf()
    {
        spent = true;
        if (PoolManager.Instance != null) PoolManager.Instance.ReturnOrbyProjectile(gameObject);
        else Destroy(gameObject);
    }
}
