using System;
using UnityEngine;

/// <summary>
/// Client-side catalog of punch kits, plus the currently active kit selection
/// stored in PlayerPrefs.
/// </summary>
public static class PunchKitRegistry
{
    const string PREFS_KEY = "punch_kit_id";

    public const string KIT_ANIME_GAUNTLET_BLACK_AND_GOLD = "anime_gauntlet_black_and_gold";
    public const string KIT_TOON_GLOVE_YELLOW = "toon_glove_yellow";

    static readonly PunchKitDef[] kits = new PunchKitDef[]
    {
        new PunchKitDef
        {
            id = KIT_ANIME_GAUNTLET_BLACK_AND_GOLD,
            displayName = "Anime Gauntlet Black and Gold",
            mode = PunchKitMode.SingleRotating,
            singleResourcePath = "VFX/PunchKits/AnimeGauntletBlackAndGold/Gauntlet",
            singleNeedsAlphaKey = false,
            alphaHardCut = 235,
            alphaSoftCut = 215,
            spriteScale = 1f,
        },
        new PunchKitDef
        {
            id = KIT_TOON_GLOVE_YELLOW,
            displayName = "Toon Glove Yellow",
            mode = PunchKitMode.Directional,
            leftResourcePath = "VFX/PunchKits/ToonGloveYellow/PunchLeft",
            upResourcePath = "VFX/PunchKits/ToonGloveYellow/PunchUp",
            downResourcePath = "VFX/PunchKits/ToonGloveYellow/PunchDown",
            directionalNeedsAlphaKey = false,
            spriteScale = 1f,
        },
    };

    /// <summary>The kit the local player currently has equipped. Defaults to
    /// Toon Glove Yellow; an unknown stored id falls back to the first kit.</summary>
    public static PunchKitDef GetActiveKit()
    {
        // Falls back to Toon Glove Yellow only when nothing is stored; a stored id that matches no
        // kit is handled below instead.
        string id = PlayerPrefs.GetString(PREFS_KEY, KIT_TOON_GLOVE_YELLOW);
        for (int i = 0; i < kits.Length; i++)
        {
            if (kits[i].id == id) return kits[i];
        }
        // An unknown stored id yields kits[0], which is the gauntlet, not the default above; this
        // also requires the array to be non-empty.
        return kits[0];
    }

    public static PunchKitDef GetKit(string id)
    {
        for (int i = 0; i < kits.Length; i++)
        {
            if (kits[i].id == id) return kits[i];
        }
        return null;
    }

    public static PunchKitDef[] GetAllKits()
    {
        // Returns the live array, so changes made by callers alter the catalogue itself.
        return kits;
    }

    /// <summary>
    /// Persists a new active kit and fires OnActiveKitChanged.
    /// </summary>
    public static bool SetActiveKitId(string id)
    {
        // Unknown ids are rejected before anything is written, so the event fires only for
        // catalogued kits.
        if (GetKit(id) == null) return false;
        PlayerPrefs.SetString(PREFS_KEY, id);
        PlayerPrefs.Save();
        // Fires even when id is already the active kit.
        OnActiveKitChanged?.Invoke(id);
        return true;
    }

    public static event Action<string> OnActiveKitChanged;

    /// <summary>
    /// Lazily loads and caches the Sprite references for a kit from their
    /// Resources/ paths the first time that kit is used.
    /// </summary>
    public static void EnsureKitLoaded(PunchKitDef kit)
    {
        if (kit == null) return;

        if (kit.mode == PunchKitMode.SingleRotating)
        {
            // A failed load leaves the sprite null, so the load is retried on every call.
            if (kit.singleSprite == null && !string.IsNullOrEmpty(kit.singleResourcePath))
            {
                kit.singleSprite = LoadSprite(kit.singleResourcePath, kit.singleNeedsAlphaKey, kit.alphaHardCut, kit.alphaSoftCut);
            }
        }
        else
        {
            if (kit.leftSprite == null && !string.IsNullOrEmpty(kit.leftResourcePath))
            {
                kit.leftSprite = LoadSprite(kit.leftResourcePath, kit.directionalNeedsAlphaKey, kit.alphaHardCut, kit.alphaSoftCut);
            }
            if (kit.upSprite == null && !string.IsNullOrEmpty(kit.upResourcePath))
            {
                kit.upSprite = LoadSprite(kit.upResourcePath, kit.directionalNeedsAlphaKey, kit.alphaHardCut, kit.alphaSoftCut);
            }
            if (kit.downSprite == null && !string.IsNullOrEmpty(kit.downResourcePath))
            {
                kit.downSprite = LoadSprite(kit.downResourcePath, kit.directionalNeedsAlphaKey, kit.alphaHardCut, kit.alphaSoftCut);
            }
        }
    }

    private static Sprite LoadSprite(string resourcePath, bool needsAlphaKey, byte hardCut, byte softCut)
    {
        Texture2D tex = Resources.Load<Texture2D>(resourcePath);
        if (tex == null) return null;

        if (!needsAlphaKey)
        {
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
        }

        // Keys out a light background: pixels whose darkest channel is at or
        // above hardCut become fully transparent, and pixels between softCut
        // and hardCut fade linearly from opaque to transparent.
        Texture2D keyed = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
        keyed.filterMode = FilterMode.Bilinear;
        keyed.wrapMode = TextureWrapMode.Clamp;
        // The source texture must be CPU-readable for this call to work.
        Color32[] pixels = tex.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 px = pixels[i];
            byte darkest = px.r < px.g ? px.r : px.g;
            if (px.b < darkest) darkest = px.b;

            if (darkest >= hardCut)
            {
                px.a = 0;
            }
            else if (darkest > softCut)
            {
                // Only reached when softCut < darkest < hardCut, so the divisor is positive. With
                // 235/215, darkest 225 gives t 0.5 and alpha 128.
                float t = (float)(darkest - softCut) / (float)(hardCut - softCut);
                px.a = (byte)Mathf.RoundToInt(Mathf.Lerp(255f, 0f, t));
            }
            pixels[i] = px;
        }
        keyed.SetPixels32(pixels);
        // Passing true releases the CPU-side pixel copy, so the keyed texture can no longer be
        // read back with GetPixels.
        keyed.Apply(false, true);
        return Sprite.Create(keyed, new Rect(0f, 0f, keyed.width, keyed.height), new Vector2(0.5f, 0.5f), 100f);
    }

    public struct SpritePick
    {
        public Sprite sprite;
        /// <summary>Base rotation to apply after any flip.</summary>
        public float postFlipDefaultAngle;
        public bool flipX;
    }

    /// <summary>
    /// Picks which sprite + flip + base rotation to use for the given aim
    /// angle (degrees).
    ///
    /// Single rotating kits flip once the angle is more than 90 degrees off
    /// default. Directional kits use the up art when aiming mostly up, the
    /// down art when aiming mostly down, and otherwise the left art, flipped
    /// when aiming right.
    /// </summary>
    public static SpritePick PickForAngle(PunchKitDef kit, float angleDeg)
    {
        // kit must not be null; only EnsureKitLoaded tolerates null, and the mode check below does
        // not.
        EnsureKitLoaded(kit);

        if (kit.mode == PunchKitMode.SingleRotating)
        {
            // DeltaAngle wraps the angle into -180..180 first, so 270 counts as -90 and is not
            // flipped, while 200 becomes -160 and is flipped.
            bool overshoot = Mathf.Abs(Mathf.DeltaAngle(0f, angleDeg)) > 90f;
            return new SpritePick
            {
                sprite = kit.singleSprite,
                postFlipDefaultAngle = overshoot ? 180f : 0f,
                flipX = overshoot,
            };
        }

        float rad = angleDeg * Mathf.Deg2Rad;
        float upComponent = Mathf.Sin(rad);
        float rightComponent = Mathf.Cos(rad);

        // 0.7071 is about sin 45°, so the up art covers aim within 45° of straight up. If the kit
        // has no up art, this falls through to the left art.
        if (upComponent > 0.7071f && kit.upSprite != null)
        {
            return new SpritePick { sprite = kit.upSprite, postFlipDefaultAngle = -90f, flipX = false };
        }
        if (upComponent < -0.7071f && kit.downSprite != null)
        {
            return new SpritePick { sprite = kit.downSprite, postFlipDefaultAngle = 90f, flipX = false };
        }

        // When aiming straight up or down with no vertical art, cos is about 0, so this counts as
        // not right and uses the 180° rotation.
        bool wantsRight = rightComponent > 0f;
        float leftPost = wantsRight ? 0f : 180f;
        return new SpritePick
        {
            sprite = kit.leftSprite,
            postFlipDefaultAngle = leftPost,
            flipX = wantsRight,
        };
    }
}
