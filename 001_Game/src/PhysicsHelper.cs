using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Allocation-free physics queries for combat hot paths.
///
/// All results land in the shared buffers: USE IMMEDIATELY and never cache the
/// returned array — its contents are overwritten by the next query. The buffers
/// are not thread-safe; Unity execution is assumed single-threaded.
/// </summary>
public static class PhysicsHelper
{
    /// <summary>
    /// Shared result buffers. Any query with more than 256 hits silently drops the rest.
    /// </summary>
    public static readonly Collider[] HitBuffer = new Collider[256];
    public static readonly RaycastHit[] SweptBuffer = new RaycastHit[256];

    // Swept casts have no near-to-far query like overlaps, but "the bullet dies
    // at its nearest hit" is the natural behavior — so results come back sorted.
    private static readonly NearToFarHits NearToFar = new NearToFarHits();
    private class NearToFarHits : IComparer<RaycastHit>
    {
        public int Compare(RaycastHit a, RaycastHit b) => a.distance.CompareTo(b.distance);
    }

    // Damage sweeps ignore the Pickups layer; if that layer doesn't exist,
    // everything is hit.
    private static int damageMask;
    /// <summary>
    /// Built lazily on first access so the layer lookup happens only once. A value of 0 means "not
    /// computed yet", and the computed mask is never 0 because at least one layer bit stays set.
    /// </summary>
    public static int DamageMask
    {
        get
        {
            if (damageMask == 0)
            {
                int pickupsLayer = LayerMask.NameToLayer("Pickups");
                // With no Pickups layer the mask is -1, meaning all layers; otherwise every layer
                // except Pickups.
                damageMask = pickupsLayer < 0 ? -1 : ~(1 << pickupsLayer);
            }
            return damageMask;
        }
    }

    /// <summary>Sphere query with the default damage mask.</summary>
    public static int OverlapSphere(Vector3 position, float radius)
        => Physics.OverlapSphereNonAlloc(position, radius, HitBuffer, DamageMask);

    /// <summary>Damage sweep with a custom mask (e.g. that skip Friendly-layer allies).</summary>
    public static int OverlapSphere(Vector3 position, float radius, int layerMask)
        => Physics.OverlapSphereNonAlloc(position, radius, HitBuffer, layerMask);

    /// <summary>Box query with the default damage mask.</summary>
    public static int OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        => Physics.OverlapBoxNonAlloc(center, halfExtents, HitBuffer, orientation, DamageMask);

    public static int OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        => Physics.OverlapBoxNonAlloc(center, halfExtents, HitBuffer, orientation, layerMask);

    /// <summary>Radius sweep of a moving projectile along a ray, damage mask,
    /// hits sorted near to far in SweptBuffer.</summary>
    public static int SphereCast(Vector3 origin, float radius, Vector3 direction, float distance)
    {
        int n = Physics.SphereCastNonAlloc(origin, radius, direction, SweptBuffer, distance, DamageMask);
        // Only the first n entries are sorted; slots past n hold results from earlier queries.
        Array.Sort(SweptBuffer, 0, n, NearToFar);
        return n;
    }
}
