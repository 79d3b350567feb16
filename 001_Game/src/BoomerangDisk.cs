/*
 * Deals repeated damage to anything damageable inside the chevron's trigger, at most once per tick
 * interval per target, and counts those hits for BoomerangAttack to read. Pool hooks reset the
 * counters and per-target timers, and spawning also starts a lifetime coroutine that returns the
 * chevron to the pool, or destroys it, after a fixed wait. The collider-to-IDamageable lookup is
 * static and shared by every disk.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Main hit detector on the chevron — trigger field while the boomerang spins,
/// during its flight to the enemy, and again on its return to the player.
/// Repeating damage ticks so one pass = many hits.
/// </summary>
public class BoomerangDisk : MonoBehaviour, IPoolable
{
    public int totalHits;
    /// <summary>
    /// OnPoolSpawn resets this to 1, so the caller must set the real level after spawning.
    /// </summary>
    public int hitstopLevel = 1;
    public TrailRenderer flightTrail;
    public TrailRenderer flightTrailLeft;

    private float damage;
    private float tickInterval;
    // Per-collider IDamageable cache.
    private static readonly Dictionary<int, IDamageable> damageableByCollider =
        new Dictionary<int, IDamageable>(128);
    /// <summary>
    /// Keyed by the damageable's own instance ID, so an enemy with several colliders still takes
    /// one hit per tick.
    /// </summary>
    private Dictionary<int, float> lastHitTime = new Dictionary<int, float>();
    private Coroutine lifetimeCoroutine;

    public void Initialize(float dmg, float interval)
    {
        damage = dmg;
        tickInterval = interval;
    }

    public void SetTickInterval(float interval)
    {
        // Floors the interval at 0.05 s; Initialize assigns its value without this floor.
        tickInterval = Mathf.Max(0.05f, interval);
    }

    public void OnPoolSpawn()
    {
        totalHits = 0;
        hitstopLevel = 1;
        lastHitTime.Clear();

        // Stops any lifetime timer left from a previous use so only one return is scheduled.
        if (lifetimeCoroutine != null) StopCoroutine(lifetimeCoroutine);
        lifetimeCoroutine = StartCoroutine(LifetimeReturn());

        if (flightTrail != null)
            flightTrail.Clear();
        if (flightTrailLeft != null)
            flightTrailLeft.Clear();
    }

    public void OnPoolReturn()
    {
        if (lifetimeCoroutine != null)
        {
            StopCoroutine(lifetimeCoroutine);
            lifetimeCoroutine = null;
        }
        lastHitTime.Clear();
    }

    private IEnumerator LifetimeReturn()
    {
        yield return WaitCache.Ten;
        if (PoolManager.Instance != null)
        {
            PoolManager.Instance.ReturnBoomerang(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    private void OnTriggerStay(Collider other)
    {
        int colId = other.GetInstanceID();
        IDamageable damageable;
        if (!damageableByCollider.TryGetValue(colId, out damageable))
        {
            damageable = other.GetComponent<IDamageable>();
            if (damageable == null) damageable = other.GetComponentInParent<IDamageable>();
            // A null result is cached too, so colliders with no damageable skip the component
            // lookups on later frames.
            damageableByCollider[colId] = damageable;
        }
        if (damageable == null || !damageable.IsAlive) return;

        int id = ((MonoBehaviour)damageable).GetInstanceID();
        float now = Time.time;
        float lastTick;
        // With a 0.17 s interval, a hit at 1.00 s blocks that target until 1.17 s.
        if (lastHitTime.TryGetValue(id, out lastTick) && now - lastTick < tickInterval)
            return;
        lastHitTime[id] = now;

        BaseEnemyAI ai = damageable as BaseEnemyAI;

        if (ai != null)
        {
            ai.TakeDamage(damage, HitEffectType.Heavy);
            // Hit-stop only from level 5 and only on enemies that allow it.
            if (hitstopLevel >= 5 && ai.CanHitStopOn)
                HitJuice.HitStop(0.02f);
        }
        else
        {
            damageable.TakeDamage(damage);
        }

        totalHits++;
    }
}
