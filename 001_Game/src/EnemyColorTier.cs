using UnityEngine;

/// <summary>
/// Tint set for one enemy tier: bright, dark and emission colors plus a label.
/// </summary>
public struct EnemyColorTier
{
    public Color bright;   // saturated/bright tint
    public Color dark;     // muted/dark tint
    public Color emission; // matching glow color
    public string name;
}
