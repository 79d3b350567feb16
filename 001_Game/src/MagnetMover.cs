using UnityEngine;

/// <summary>
/// Shared homing pull used by EXP orbs, cash piles, and any world-space drop
/// that should fly toward the player once they're inside a magnet's range.
///
/// • The speed law is identical across all callers (base speed at the edge of the
///   ring, ramping up to 2× at the centre) so a stat boost can't make pickups land
///   differently depending on what's being collected.
/// • Callers own their own visuals (bob, spin, shrink) and their own "collected"
///   side effects — this only handles position + speed.
/// </summary>
public static class MagnetMover
{
    /// <summary>
    /// Moves <paramref name="self"/> toward <paramref name="targetPos"/> for one frame
    /// using the shared rule. Returns the new remaining distance so the caller
    /// can decide whether to trigger collection.
    /// </summary>
    public static float Step(Transform self, Vector3 targetPos, float range, float baseSpeed)
    {
        float dist = Vector3.Distance(self.position, targetPos);
        // Clamped to at least 0.1 so the division below never divides by zero or a negative range.
        float safeRange = Mathf.Max(0.1f, range);
        // Speed is 1× baseSpeed at dist == range and 2× at dist == 0. Example: range 4, dist 1
        // gives baseSpeed × 1.75. Beyond the range it drops below 1× and can go negative.
        float speed = baseSpeed * (1f + (safeRange - dist) / safeRange);
        Vector3 dir = (targetPos - self.position).normalized;
        // The step is not clamped to the distance, so a fast drop can overshoot the target. The
        // returned distance reflects this.
        self.position += dir * speed * Time.deltaTime;
        return Vector3.Distance(self.position, targetPos);
    }
}
