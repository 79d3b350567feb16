using System.Collections.Generic;
using UnityEngine;

// GRAVITY WELL — living field parts.
// A small data-holder a GravityOrb builder attaches with the parts it created. As the tree's pull radius grows, SizeTo rescales the ground rig, the orb and every mote band; SetTier makes the motes roll faster and brightens the shells and ground pool.

public class GravityWellParts : MonoBehaviour
{
    public enum MoteBand { Orb, Rim, Fill }

    // The whole pool-group rig; SizeTo scales it.
    public Transform ground;
    public Transform orb;

    /// <summary>
    /// Largest authored Fill radius; it stays 0 until a Fill mote is added, and then Fill motes are
    /// not resized.
    /// </summary>
    float widestAuthored;

    const float OrbAuthoredForRadius = 3.5f;
    const float OrbBaseScale = 1f;
    const float OrbGrowthShare = 1.2f;
    public const float MoteBaseBoost = 6.5f;
    public const float CoreBaseScale = 1.8f;
    public const float OuterShellScale = 2.15f;

    // Mote bands, with each mote's spawn-time radius, scale and speed.
    readonly List<OrbitingMote> motes = new List<OrbitingMote>();
    readonly List<float> authoredRadius = new List<float>();
    readonly List<Vector3> authoredScale = new List<Vector3>();
    readonly List<MoteBand> bands = new List<MoteBand>();
    readonly List<float> authoredSpeed = new List<float>();

    // Shells carry the tier — you can SEE the well charge.
    readonly List<Renderer> shells = new List<Renderer>();
    readonly List<Color> shellColors = new List<Color>();
    readonly List<float> shellAlphas = new List<float>();

    Renderer groundR;
    Color groundColor;
    float groundAlpha;

    static readonly int RimColorId = Shader.PropertyToID("_RimColor");
    static readonly int ArmStrengthId = Shader.PropertyToID("_ArmStrength");
    static readonly int SwirlSpeedId = Shader.PropertyToID("_SwirlSpeed");

    public void Add(OrbitingMote mote, MoteBand band)
    {
        if (mote == null) return;
        motes.Add(mote);
        authoredRadius.Add(mote.radius);
        authoredScale.Add(mote.transform.localScale);
        authoredSpeed.Add(mote.speed);
        bands.Add(band);
        // widestAuthored is taken from the radius at Add time, so Fill motes must already have
        // their authored radius when they are added.
        if (band == MoteBand.Fill && mote.radius > widestAuthored) widestAuthored = mote.radius;
    }

    public void AddShell(Renderer shell, Color color, float alpha)
    {
        if (shell == null) return;
        shells.Add(shell);
        shellColors.Add(color);
        shellAlphas.Add(alpha);
    }

    public void SetGround(Renderer pool, Color color, float alpha)
    {
        groundR = pool;
        groundColor = color;
        groundAlpha = alpha;
    }

    // How hot the well is burning, capped at 4.
    public void SetTier(int tier)
    {
        // Only the top is capped; a negative tier is not clamped and lowers speed and brightness
        // below authored values.
        tier = Mathf.Min(tier, 4);
        // At tier 4 the speed is 2.4x authored and the brightness is 3.4x.
        float speed = 1f + 0.35f * tier;
        float brightness = 1f + 0.6f * tier;
        for (int i = 0; i < motes.Count; i++)
        {
            if (motes[i] == null) continue;
            // Speed is scaled from the authored value rather than the current one, so calling
            // SetTier again does not compound.
            motes[i].speed = authoredSpeed[i] * speed; // every band rolls faster as the tier climbs
            // RIM motes never "breathe"; the other bands keep a pulse that grows with the tier.
            if (bands[i] == MoteBand.Rim) motes[i].pulseAmp = 0f;
            else motes[i].pulseAmp = Mathf.Min(0.18f + 0.05f * tier, 0.35f);
            motes[i].pulseRate = 3f + 0.8f * tier;
        }
        for (int i = 0; i < shells.Count; i++)
        {
            if (shells[i] == null) continue;
            Color c = shellColors[i] * brightness; // brightness must track the climb
            // Shell alpha rises by 25% per tier and is clamped to 1.
            c.a = Mathf.Min(shellAlphas[i] * (1f + 0.25f * tier), 1f);
            MaterialHelper.SetBaseColor(shells[i], c);
        }
        if (groundR != null)
        {
            Color c = new Color(
                Mathf.Min(groundColor.r + 0.08f * tier, 0.6f),
                Mathf.Min(groundColor.g + 0.03f * tier, 0.25f),
                Mathf.Min(groundColor.b + 0.1f * tier, 0.8f),
                Mathf.Min(groundAlpha + 0.08f * tier, 0.85f));
            MaterialHelper.SetBaseColor(groundR, c);
            MaterialHelper.SetColor(groundR, RimColorId, new Color(0.85f, 0.55f, 1f) * (1f + 0.6f * tier));
            MaterialHelper.SetFloat(groundR, ArmStrengthId, Mathf.Min(0.45f + 0.15f * tier, 1f));
            MaterialHelper.SetFloat(groundR, SwirlSpeedId, 0.35f * (1f + 0.35f * tier));
        }
    }

    // Orb scale stays at its base up to the authored radius, then grows linearly with the pull radius.
    public static float OrbScaleForRadius(float pullRadius)
    {
        // Example: radius 7 gives 1 + (2 - 1) * 1.2 = 2.2; radius 3.5 or less gives 1.
        return OrbBaseScale * (1f + Mathf.Max(0f, pullRadius / OrbAuthoredForRadius - 1f) * OrbGrowthShare);
    }

    // The WIDENING. pullRadius is the tree's current collection radius: the ground rig and orb follow the orb scale,
    // orb motes keep their authored layout scaled with the orb, rim motes sit on the pull radius and fill motes
    // spread inside it in proportion to their authored radii.
    public void SizeTo(float pullRadius)
    {
        // Radii at or below 0.01 leave every part unchanged.
        if (pullRadius <= 0.01f) return;
        float orbScale = OrbScaleForRadius(pullRadius);

        if (ground != null)
        {
            float g = orbScale * OuterShellScale;
            // Only X and Y are scaled, which leaves the rig's local Z unchanged.
            ground.localScale = new Vector3(g, g, 1f);
        }

        // Motes grow with the square root of the radius ratio; for example radius 14 gives sqrt(4)
        // * 6.5 = 13 times their authored scale.
        float moteScale = Mathf.Sqrt(Mathf.Max(1f, pullRadius / OrbAuthoredForRadius)) * MoteBaseBoost;

        for (int i = 0; i < motes.Count; i++)
        {
            if (motes[i] == null) continue;
            switch (bands[i])
            {
                case MoteBand.Orb:
                    motes[i].radius = authoredRadius[i] * (orbScale / OrbBaseScale);
                    break;
                case MoteBand.Rim:
                    motes[i].radius = pullRadius;
                    break;
                default:
                    if (widestAuthored > 0.01f)
                        motes[i].radius = pullRadius * 0.88f * (authoredRadius[i] / widestAuthored);
                    break;
            }
            motes[i].transform.localScale = authoredScale[i] * moteScale;
        }

        if (orb != null) orb.localScale = Vector3.one * orbScale;
    }
}
