using System;
using UnityEngine;

/// <summary>
/// Visual data for a punch weapon kit: either ONE sprite reused for every punch
/// or a directional set whose sprites are picked by the punch angle.
/// Hit timings, geometry and damage stay on GameBalanceConfig — a kit owns sprites and scale only.
/// </summary>
[Serializable]
public class PunchKitDef
{
    public string id;
    public string displayName;

    public PunchKitMode mode;

    public string singleResourcePath;

    public bool singleNeedsAlphaKey;
    /// <summary>
    /// Alpha cut bytes are only meaningful when the matching NeedsAlphaKey flag is set.
    /// </summary>
    public byte alphaHardCut;
    public byte alphaSoftCut;

    /// <summary>
    /// Multiplies every computed fist size; the fist's size scales directly with it.
    /// </summary>
    public float spriteScale;

    public string leftResourcePath;

    public string upResourcePath;

    public string downResourcePath;

    public bool directionalNeedsAlphaKey;

    /// <summary>
    /// Sprites are filled at runtime from the resource paths and are never serialized.
    /// </summary>
    [NonSerialized] public Sprite singleSprite;
    [NonSerialized] public Sprite leftSprite;
    [NonSerialized] public Sprite upSprite;
    [NonSerialized] public Sprite downSprite;
}
