using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

public class OmniChargeController : MonoBehaviour
{
    bool heldLast;
    float holdTime;
    bool charging;
    GameObject vfxRoot;
    Light chargeLight;
    OmniChargeBar chargeBar;
    OmniFullChargeOutline outline;
    System.Collections.Generic.List<OmniSuckMote> motes;

    void OnEnable()  { UnityEngine.InputSystem.EnhancedTouch.EnhancedTouchSupport.Enable(); }

    void OnDisable()
    {
        // These are statics shared across the game. If they are not reset here, a disabled
        // controller could leave attacks stuck in the charging state or enemies taking boosted
        // damage.
        BaseAttack.OmniCharging = false;
        BaseEnemyAI.OmniDamageMultiplier = 1f;
        CleanupVfx();
        charging = false;
        heldLast = false;
        ResetHold();
    }

    void OnApplicationFocus(bool hasFocus)
    {
        if (!hasFocus) { CancelCharge(); }
        // Clearing heldLast means that returning to the app cannot be read as a release edge, so
        // nothing fires on refocus.
        heldLast = false;
    }

    void OnApplicationPause(bool paused)
    {
        if (paused) { CancelCharge(); }
        heldLast = false;
    }

    void Update()
    {
        if (PauseManager.Instance != null && PauseManager.Instance.IsPaused) return;

        if (!(PerkManager.Instance != null && PerkManager.Instance.GetStacks(PerkType.SurgeStone) > 0 && !TutorialRunController.AttackLocked))
        {
            if (charging) CancelCharge();
            heldLast = false;
            return;
        }

        bool heldNow = AttackHeldNow();

        if (heldNow)
        {
            holdTime += Time.deltaTime;

            float minHold = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.omniMinHold : 0.4f;
            if (!charging && holdTime >= minHold) BeginCharge();

            if (charging) UpdateChargeVfx(ChargeFraction());
        }
        else if (heldLast)
        {
            // A release before minHold only clears the timer, so a short tap never fires a burst.
            if (charging) ReleaseOmni();
            else ResetHold();
        }

        heldLast = heldNow;
    }

    // --- Charge state ------------------------------------------------------

    const float ChestLocalY = 0.5f;   // chest height in player local space — the suction point
    const float BarLocalY   = 1.4f;   // charge bar height above the player root

    float ChargeFraction()
    {
        float charge = GameBalanceConfig.Instance != null ? GameBalanceConfig.Instance.omniChargeTime : 3f;
        // holdTime includes the minimum-hold wait. With the default 3 s, holding for 1.5 s gives
        // 0.5. The 0.01 floor avoids dividing by zero or a negative configured time.
        return Mathf.Clamp01(holdTime / Mathf.Max(0.01f, charge));
    }

    // The attack button is held: either GameInputManager reports it, or an Enhanced Touch finger is down
    // on the right half of the screen (the left half belongs to the movement stick) and not over UI.
    bool AttackHeldNow()
    {
        GameInputManager gim = GameInputManager.Instance;
        if (gim != null && gim.AttackHeld) return true;

        foreach (var t in Touch.activeTouches)
        {
            // A touch exactly on the midline counts as part of the stick zone.
            if (t.screenPosition.x <= Screen.width * 0.5f) continue;   // stick zone (left half)
            // Touches over UI are skipped so that pressing a button does not also charge the
            // burst.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(t.touchId)) continue; // UI button
            return true;
        }
        return false;
    }

    void BeginCharge()
    {
        charging = true;
        // The charging flag is raised before the VFX spawn so attacks see it from the first
        // charging frame.
        BaseAttack.OmniCharging = true;
        SpawnChargeVfx();
    }

    void CancelCharge()
    {
        charging = false;
        BaseAttack.OmniCharging = false;
        CleanupVfx();
        ResetHold();
    }

    void ResetHold() { holdTime = 0f; }

    void ReleaseOmni()
    {
        // Damage multiplier scales with a cubic ease-in of the charge fraction.
        GameBalanceConfig config = GameBalanceConfig.Instance;
        float maxM = config != null ? config.omniMaxMultiplier : 5f;
        float minM = config != null ? config.omniMinMultiplier : 0.25f;
        float window = config != null ? config.omniWindowSeconds : 0.75f;

        // The fraction has to be read before ResetHold below, because ChargeFraction is computed
        // from holdTime.
        float frac = ChargeFraction();
        // Cubic ease-in: at half charge eased = 0.125, so mult = 0.25 + 4.75 × 0.125 ≈ 0.84 with
        // the default range. Only a full charge reaches 5.
        float eased = frac * frac * frac;
        float mult = Mathf.Lerp(minM, maxM, eased);

        charging = false;
        BaseAttack.OmniCharging = false;
        CleanupVfx();
        ResetHold();

        StartCoroutine(FireBurst(mult, window, frac));
    }

    System.Collections.IEnumerator FireBurst(float mult, float window, float frac)
    {
        // The multiplier is set before the attacks fire, so their hits use it, and it stays in
        // force for the window below.
        BaseEnemyAI.OmniDamageMultiplier = mult;

        AttackSlotManager slotMgr = AttackSlotManager.Instance;
        if (slotMgr != null)
        {
            BaseAttack.OmniForceFire = true;
            // A tap released at 10% charge still fires at 20% range. Anything at or above full
            // charge fires at 100%.
            BaseAttack.OmniRangeScale = Mathf.Clamp(frac, 0.2f, 1f);   // range scales with the build-up
            // The finally block makes sure the static force-fire and range-scale flags are
            // restored even if a FireOmni call throws, so normal attacks never keep the boosted
            // settings.
            try
            {
                int count = slotMgr.GetActiveAttackSlots();
                for (int i = 0; i < count; i++)
                {
                    BaseAttack atk = slotMgr.GetAttackInSlot(i);
                    if (atk != null) atk.FireOmni();
                }
            }
            finally
            {
                BaseAttack.OmniForceFire = false;
                BaseAttack.OmniRangeScale = 1f;
            }
        }

        HitJuice.Shake(0.28f, 0.18f);
        SpawnReleaseFlash();

        // This waits in scaled game time. The 0.05 s floor keeps the multiplier alive for at least
        // a short moment even if the configured window is zero or negative.
        yield return new WaitForSeconds(Mathf.Max(0.05f, window));
        BaseEnemyAI.OmniDamageMultiplier = 1f;
    }

    // --- Charge VFX: clone (ghost) + charge light ---------------------------

    void SpawnChargeVfx()
    {
        // Clearing first ensures there is never more than one VFX root under the player.
        CleanupVfx();

        vfxRoot = new GameObject("OmniChargeVFX");
        vfxRoot.AddComponent<CombatCleanupTag>();
        vfxRoot.transform.SetParent(transform, false);
        vfxRoot.transform.localPosition = Vector3.zero;

        // chest charge light
        GameObject lightGO = new GameObject("OmniChargeLight");
        lightGO.transform.SetParent(vfxRoot.transform, false);
        lightGO.transform.localPosition = Vector3.up * ChestLocalY;
        chargeLight = lightGO.AddComponent<Light>();
        chargeLight.type = LightType.Point;
        chargeLight.color = new Color(1f, 0.82f, 0.35f);
        chargeLight.range = 5.5f;
        chargeLight.intensity = 0f;

        // small motes that are pulled INWARD toward the chest
        // (OmniSuckMote re-seeds at the rim after each full inward pass, so the pulse runs continuously)
        motes = new System.Collections.Generic.List<OmniSuckMote>();
        for (int m = 0; m < 14; m++)
        {
            GameObject mote = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            mote.name = "OmniMote";
            Collider mc = mote.GetComponent<Collider>(); if (mc) Destroy(mc);
            mote.transform.SetParent(vfxRoot.transform, false);
            Renderer mr = mote.GetComponent<Renderer>();
            // The green channel alternates between 0.72 and 0.90 on even and odd motes.
            if (mr != null) mr.material = OmniOnTopMat(new Color(1f, 0.72f + 0.18f * (m % 2), 0.28f), 1f, true);

            OmniSuckMote sm = mote.AddComponent<OmniSuckMote>();
            sm.chestLocalY = ChestLocalY;
            // Start rings cycle through 2.1, 2.45, 2.8 and 3.15.
            sm.startRadius = 2.1f + (m % 4) * 0.35f;      // staggered start rings, some farther out
            sm.phase = m * 0.55f;
            sm.orbitSpeed = (2.4f + (m % 3) * 1.1f) * (m % 2 == 0 ? 1f : -1f);
            // Tilts run from -0.65 to 0.63 in steps of 0.32 across five groups.
            sm.planeTilt = -0.65f + (m % 5) * 0.32f;      // not all converging on the same ring height
            motes.Add(sm);
        }

        // billboard charge bar at fixed height above the player
        GameObject barGO = new GameObject("OmniChargeBar");
        barGO.transform.SetParent(vfxRoot.transform, false);
        chargeBar = barGO.AddComponent<OmniChargeBar>();
        chargeBar.Init(transform, BarLocalY);

        // fullness outline: translucent glowing clones of the whole character that fade in with charge
        outline = vfxRoot.AddComponent<OmniFullChargeOutline>();
        outline.Init(transform);
    }

    void UpdateChargeVfx(float f)
    {
        if (vfxRoot == null) return;
        if (chargeLight != null)
        {
            chargeLight.intensity = Mathf.Lerp(0.2f, 1.5f, f);
            chargeLight.range = Mathf.Lerp(2.2f, 6f, f);
        }
        if (motes != null)
            for (int m = 0; m < motes.Count; m++)
                if (motes[m] != null) motes[m].charge = f;       // the pulse tightens + sucks harder as it builds
        if (chargeBar != null) chargeBar.fraction = f;
        if (outline != null) outline.SetCharge(f);
    }

    void SpawnReleaseFlash()
    {
        GameObject flash = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
        flash.name = "OmniReleaseFlash";
        flash.AddComponent<CombatCleanupTag>();
        Collider fc = flash.GetComponent<Collider>(); if (fc) Destroy(fc);
        flash.transform.position = transform.position + Vector3.up * ChestLocalY;
        flash.transform.localScale = Vector3.one * 0.5f;
        Renderer r = flash.GetComponent<Renderer>();
        if (r != null) r.material = OmniOnTopMat(new Color(1f, 0.95f, 0.7f), 0.9f, true);
        flash.AddComponent<OmniFlashAnim>();
    }

    // --- Shared translucent material helpers ---

    // Materials cached statically per color, blend mode and on-top mode.
    static readonly System.Collections.Generic.Dictionary<long, Material> omniMatCache = new System.Collections.Generic.Dictionary<long, Material>(8);

    static long OmniMatKey(Color c, bool additive, bool onTop)
    {
        // Quantising to Color32 means colors that differ by less than 1/255 per channel share one
        // cached material.
        Color32 c32 = (Color32)c;
        // Each 8-bit channel gets its own bit range: alpha 10–17, blue 18–25, green 26–33, red
        // 34–41, with bit 1 for additive and bit 0 for on-top. So opaque white, additive, on-top
        // gives 255<<34|255<<26|255<<18|255<<10|3, and no two fields overlap.
        return ((long)c32.r << 34) | ((long)c32.g << 26) | ((long)c32.b << 18) | ((long)c32.a << 10) | (additive ? 2L : 0L) | (onTop ? 1L : 0L);
    }

    // On-top material: drawn in a late render queue with the WellOnTop shaders so it stays visible
    // through geometry instead of being depth-tested away.
    internal static Material OmniOnTopMat(Color rgb, float alpha, bool additive)
    {
        Color colorA = new Color(rgb.r, rgb.g, rgb.b, alpha);
        long key = OmniMatKey(colorA, additive, true);
        if (omniMatCache.TryGetValue(key, out Material cached) && cached != null) return cached;
        Shader s = Resources.Load<Shader>(additive ? "Shaders/WellOnTopAdditive" : "Shaders/WellOnTopOpaque");
        if (s == null) s = Shader.Find(additive ? "EDGE/WellOnTopAdditive" : "EDGE/WellOnTopOpaque");
        if (s != null)
        {
            Material m = new Material(s);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", colorA);
            m.color = colorA;
            // Queues 3040 and 3050 are higher than the transparent queue used by OmniMat, so
            // on-top pieces draw after those layers.
            m.renderQueue = additive ? 3050 : 3040; // above both transparent (3000) and plain geometry (2000)
            omniMatCache[key] = m;
            return m;
        }
        // Fallback: the depth-tested translucent look.
        return OmniMat(colorA);
    }

    internal static Material OmniMat(Color c)
    {
        long key = OmniMatKey(c, true, false);
        if (omniMatCache.TryGetValue(key, out Material cached) && cached != null) return cached;

        Shader sh = Shader.Find("Universal Render Pipeline/Unlit");
        // If the URP Unlit shader is not found, Sprites/Default is used instead. The property
        // guards below let either shader take the settings.
        Material m = new Material(sh != null ? sh : Shader.Find("Sprites/Default"));
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        m.color = c;
        m.SetFloat("_Surface", 1f);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);   // additive, so overlapping motes/light layers LIGHT UP instead of compounding translucent fog
        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
        m.SetOverrideTag("RenderType", "Transparent");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        omniMatCache[key] = m;
        return m;
    }

    void CleanupVfx()
    {
        // Nulling the fields lets later code, such as UpdateChargeVfx, use null checks to tell
        // that there is nothing to update.
        if (vfxRoot != null) { Destroy(vfxRoot); vfxRoot = null; }
        chargeLight = null;
        chargeBar = null;
        outline = null;
        motes = null;
    }
}

// "All in" centered blast: expands + fades, then self-destructs (show-off, no damage upgrade).
public class OmniFlashAnim : MonoBehaviour
{
    float t;
    Renderer rend;

    void Awake() { rend = GetComponent<Renderer>(); }

    void Update()
    {
        t += Time.deltaTime;
        // The flash grows from 0.5 to 3.5 and fades out over 0.35 s, then destroys itself.
        float u = Mathf.Clamp01(t / 0.35f);
        transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 3.5f, u);
        if (rend != null) MaterialHelper.SetBaseColor(rend, new Color(1f, 0.95f, 0.7f, 0.9f * (1f - u)));
        if (u >= 1f) Destroy(gameObject);
    }
}

// A tiny particle riding the charge: it spawns on a ring AROUND the player and is pulled INWARD toward
// the chest, shrinking as it goes. Re-seeds at the rim after each full inward pass so the pulse runs
// continuously. As the charge climbs, the ring tightens and the pull gets faster.
public class OmniSuckMote : MonoBehaviour
{
    public float chestLocalY = 0.5f;                     // the suction point — chest height in player-local space
    public float startRadius = 2f;                       // rim of the ring, reached then sucked in from
    public float orbitSpeed = 2f;                        // set by the controller; not used by the motion
    public float phase = 0f;                             // stagger so the motes don't sit on top of each other
    /// <summary>
    /// A value of -1 marks the mote as not yet seeded. The first seeding picks a random progress so
    /// the motes start out of step.
    /// </summary>
    float p = -1f;                                       // -1 = not started; inward progress 0..1
    float outer = 2f;                                    // per-mote ring radius this pass, varied so they don't all cross inward together
    float angleOff;                                      // per-mote angle — re-seeded each pass
    public float planeTilt = 0f;                         // mild shift of where on the up/down plane the pass starts
    float tilt;                                          // per-mote takeoff-height offset, varied so different motes cross inward at different heights
    [System.NonSerialized] public float charge;          // 0..1 from the controller — tightens the ring + speeds the pull

    void Reseed(bool firstTime) // fresh pass from the rim — each mote starts at its own spot so they don't all cross together
    {
        angleOff = Random.value * Mathf.PI * 2f;        // brand-new angle every pass
        outer = startRadius * Random.Range(0.85f, 1.15f);
        tilt = planeTilt * Random.Range(0.6f, 1.2f);
        p = firstTime ? Random.value : 0f;
    }

    void Update()
    {
        if (p < 0f) Reseed(true);

        float c = Mathf.Clamp01(charge);
        // One inward pass takes 2 s at zero charge and about 0.53 s at full charge.
        float speed = Mathf.Lerp(0.5f, 1.9f, c);         // travels inward faster as the charge rises
        p += Time.deltaTime * speed;
        if (p >= 1f) Reseed(false);

        // At zero charge every ring has radius 0.65. At full charge each mote uses its own
        // randomized outer radius.
        float outerNow = Mathf.Lerp(0.65f, outer, c);
        float r = Mathf.Lerp(outerNow, 0.08f, p);
        float angle = phase + angleOff;
        float y = Mathf.Lerp(chestLocalY + tilt, chestLocalY, p);

        transform.localPosition = new Vector3(Mathf.Cos(angle) * r, y, Mathf.Sin(angle) * r);
        // shrinks as it reaches the chest, then re-seeds at the rim
        transform.localScale = Vector3.one * Mathf.Lerp(0.15f, 0.03f, p) * (0.6f + 0.4f * c);
    }
}

// floating charge bar above the player (world space, faces the camera)
public class OmniChargeBar : MonoBehaviour
{
    [System.NonSerialized] public float fraction;
    Transform anchor;
    float heightAbovePivot;
    Transform fill;
    Renderer fillRend;

    const float BarWidth  = 1.05f;
    const float BarHeight = 0.13f;
    const float BarDepth  = 0.03f;

    public void Init(Transform playerAnchor, float height)
    {
        anchor = playerAnchor;
        heightAbovePivot = height;

        // dark backing plate
        GameObject bg = MakeBarPiece("OmniBarBG", new Color(0.05f, 0.03f, 0.1f), 0.85f, false, BarWidth, BarHeight, 0f);
        bg.transform.SetParent(transform, false);

        // golden fill that grows with charge (drawn just IN FRONT of the backing; anchored at its left edge)
        GameObject fg = MakeBarPiece("OmniBarFill", new Color(1f, 0.75f, 0.3f), 0.95f, true, BarWidth, BarHeight * 0.78f, -BarDepth);
        fg.transform.SetParent(transform, false);
        fill = fg.transform;
        fillRend = fg.GetComponent<Renderer>();
    }

    void LateUpdate()
    {
        if (anchor == null) return;
        transform.position = anchor.position + Vector3.up * heightAbovePivot;

        Camera cam = DamageNumbers.Cam;
        // The bar looks along the camera-to-bar direction, so its front faces the camera.
        if (cam != null) transform.rotation = Quaternion.LookRotation(transform.position - cam.transform.position, Vector3.up);

        float f = Mathf.Clamp01(fraction);
        if (fill != null)
        {
            // The 0.0001 floor keeps the scale from reaching zero when the charge is empty.
            fill.localScale = new Vector3(Mathf.Max(0.0001f, BarWidth * f), BarHeight * 0.78f, BarDepth);
            // The center is shifted right by half the filled width so the fill grows from the left
            // edge. At f = 0.5 the width is 0.525 and x = -0.2625.
            fill.localPosition = new Vector3(-BarWidth * 0.5f + BarWidth * f * 0.5f, 0f, -BarDepth);
        }
        if (fillRend != null)                                          // shift toward white-hot as it builds
        {
            // The green channel climbs from 0.6 to 0.9, then snaps to near-white at 99% or more.
            Color rgb = f >= 0.99f ? new Color(1f, 1f, 0.85f) : new Color(1f, 0.6f + 0.3f * f, 0.3f);
            MaterialHelper.SetBaseColor(fillRend, rgb);
        }
    }

    GameObject MakeBarPiece(string name, Color rgb, float alpha, bool additive, float w, float h, float z)
    {
        GameObject g = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        g.name = name;
        Collider c = g.GetComponent<Collider>(); if (c) Destroy(c);
        g.transform.localScale = new Vector3(w, h, BarDepth);
        g.transform.localPosition = new Vector3(0f, 0f, z);
        Renderer r = g.GetComponent<Renderer>();
        // drawn on top so the bar stays visible instead of being depth-tested away behind the character
        if (r != null) r.material = OmniChargeController.OmniOnTopMat(rgb, alpha, additive);
        return g;
    }
}

// "ready to release" tell: glowing translucent CLONES of the character's skinned meshes, expanded slightly
// along their normals so the halo hugs the shape.
public class OmniFullChargeOutline : MonoBehaviour
{
    SkinnedMeshRenderer[] sources;
    MeshFilter[] filters;
    MeshRenderer[] rends;
    Mesh[] baked;
    GameObject[] parts;

    MeshFilter[] glowFilters;
    MeshRenderer[] glowRends;
    Mesh[] glowBaked;
    GameObject[] glowParts;
    Material glowMat;

    float charge;
    /// <summary>
    /// These static scratch lists are reused on every bake to avoid per-frame allocation. They are
    /// shared by all instances, which relies on every use running on the main thread.
    /// </summary>
    static readonly List<Vector3> _v = new List<Vector3>();
    static readonly List<Vector3> _n = new List<Vector3>();

    List<Material> cloneMats;       // every translucent clone material, so OnDestroy can release them
    List<Color> cloneBaseColors;    // original rgb of each cloned material (alpha gets scaled per charge)

    public void Init(Transform player)
    {
        sources = player.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        int n = sources != null ? sources.Length : 0;
        filters = new MeshFilter[n]; rends = new MeshRenderer[n]; baked = new Mesh[n]; parts = new GameObject[n];
        glowFilters = new MeshFilter[n]; glowRends = new MeshRenderer[n];
        glowBaked = new Mesh[n]; glowParts = new GameObject[n];
        // This is a copy of the cached material because LateUpdate rewrites its color every frame.
        // Editing the shared cache entry directly would recolor every other user of that key.
        glowMat = new Material(OmniChargeController.OmniMat(new Color(0.82f, 0.6f, 1f, 0f)));
        glowMat.renderQueue = 3060;     // above the translucent clone so the pulse reads outside it

        cloneMats = new List<Material>();
        cloneBaseColors = new List<Color>();

        for (int i = 0; i < n; i++)
        {
            // Null sources leave null slots in every array, and LateUpdate skips those slots.
            if (sources[i] == null) continue;

            // --- translucent clone ---
            GameObject go = new GameObject("OmniClonePart");
            // Clone parts are parented under the source renderers rather than the VFX root. That
            // is why OnDestroy has to destroy them explicitly.
            go.transform.SetParent(sources[i].transform, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            filters[i] = go.AddComponent<MeshFilter>();
            rends[i] = go.AddComponent<MeshRenderer>();

            Material[] src = sources[i].sharedMaterials;
            Material[] mats = new Material[src.Length];
            for (int m = 0; m < src.Length; m++)
            {
                mats[m] = MakeTranslucent(src[m], 0.5f);
                cloneMats.Add(mats[m]);
                Color baseColor = mats[m].HasProperty("_BaseColor") ? mats[m].GetColor("_BaseColor") : mats[m].color;
                cloneBaseColors.Add(baseColor);
            }
            rends[i].sharedMaterials = mats;
            rends[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rends[i].receiveShadows = false;
            // Clones start hidden. LateUpdate only enables them once the charge becomes visible.
            rends[i].enabled = false;
            baked[i] = new Mesh { name = "OmniCloneBake" };
            parts[i] = go;

            // --- glow pulse layer: one child per source, sized for its submesh count, with every slot
            //     holding the SAME single shared glowMat instance. ---
            int subCount = sources[i].sharedMesh != null ? Mathf.Max(1, sources[i].sharedMesh.subMeshCount) : 1;

            GameObject glowGO = new GameObject("OmniCloneGlow");
            glowGO.transform.SetParent(sources[i].transform, false);
            glowGO.transform.localPosition = Vector3.zero;
            glowGO.transform.localRotation = Quaternion.identity;
            glowGO.transform.localScale = Vector3.one;

            glowFilters[i] = glowGO.AddComponent<MeshFilter>();
            glowRends[i] = glowGO.AddComponent<MeshRenderer>();
            Material[] glowSrc = new Material[subCount];
            for (int g = 0; g < subCount; g++)
            {
                glowSrc[g] = glowMat;
            }
            glowRends[i].sharedMaterials = glowSrc;
            glowRends[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            glowRends[i].receiveShadows = false;
            glowRends[i].enabled = false;
            glowBaked[i] = new Mesh { name = "OmniCloneGlowBake" };
            glowParts[i] = glowGO;
        }
    }

    public void SetCharge(float f) { charge = f; }

    void LateUpdate()
    {
        if (sources == null) return;

        // Charge below 0.02 shows nothing. A charge of 0.51 gives s ≈ 0.5.
        float s = Mathf.InverseLerp(0.02f, 1f, charge);            // 0 until a real build-up, ramps to 1
        bool on = s > 0.001f;
        // Vertices are pushed outward by 0.004 to 0.016 local units along their normals.
        float inflate = Mathf.Lerp(0.004f, 0.016f, s);              // expand the mesh out along its normals

        // update translucent material colors on all cloned materials (boost alpha with charge)
        if (cloneMats != null)
        {
            float matAlpha = Mathf.Lerp(0.1f, 0.55f, s);
            for (int m = 0; m < cloneMats.Count; m++)
            {
                Material cm = cloneMats[m];
                if (cm == null) continue;
                Color baseRGB = cloneBaseColors[m];
                Color updated = new Color(baseRGB.r, baseRGB.g, baseRGB.b, matAlpha);
                if (cm.HasProperty("_BaseColor")) cm.SetColor("_BaseColor", updated);
                cm.color = updated;
            }
        }

        for (int i = 0; i < sources.Length; i++)
        {
            if (rends[i] == null) continue;
            if (sources[i] == null) { rends[i].enabled = false; continue; }
            rends[i].enabled = on;
            if (!on) continue;

            // The current skinned pose is re-baked every visible frame so the clone follows the
            // animation.
            sources[i].BakeMesh(baked[i]);
            baked[i].GetVertices(_v);
            baked[i].GetNormals(_n);
            // Only vertices that have a matching normal are moved.
            int count = Mathf.Min(_v.Count, _n.Count);
            for (int k = 0; k < count; k++) _v[k] += _n[k] * inflate;
            baked[i].SetVertices(_v);
            baked[i].RecalculateBounds();
            filters[i].sharedMesh = baked[i];
        }

        // glow halo: slightly larger (on top of the same inflate) so the pulse sits just beyond the translucent clone
        float glowInflate = inflate + Mathf.Lerp(0.002f, 0.005f, s);
        float glowAlpha = Mathf.Lerp(0f, 0.22f, s);
        if (glowMat != null)
        {
            Color gc = new Color(0.82f, 0.6f, 1f, glowAlpha);
            if (glowMat.HasProperty("_BaseColor")) glowMat.SetColor("_BaseColor", gc);
            glowMat.color = gc;
        }
        for (int i = 0; i < sources.Length; i++)
        {
            if (glowRends[i] == null) continue;
            if (sources[i] == null) { glowRends[i].enabled = false; continue; }
            glowRends[i].enabled = on;
            if (!on) continue;

            sources[i].BakeMesh(glowBaked[i]);
            glowBaked[i].GetVertices(_v);
            glowBaked[i].GetNormals(_n);
            int count = Mathf.Min(_v.Count, _n.Count);
            for (int k = 0; k < count; k++) _v[k] += _n[k] * glowInflate;
            glowBaked[i].SetVertices(_v);
            glowBaked[i].RecalculateBounds();
            glowFilters[i].sharedMesh = glowBaked[i];
        }
    }

    // Clone a source Material as a true translucent surface by setting override tag + transparency keywords.
    static Material MakeTranslucent(Material orig, float alpha)
    {
        // Copying the material leaves the character's own materials untouched.
        Material m = new Material(orig);
        m.SetOverrideTag("RenderType", "Transparent");
        if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 1f);
        if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
        m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Alpha-test is turned off so cutout clipping does not fight the translucent blending.
        m.DisableKeyword("_ALPHATEST_ON");
        m.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        Color c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.color;
        c.a = alpha;
        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
        m.color = c;
        return m;
    }

    void OnDestroy()
    {
        if (parts != null) foreach (GameObject g in parts) if (g != null) Destroy(g);
        if (glowParts != null) foreach (GameObject g in glowParts) if (g != null) Destroy(g);
        if (baked != null) foreach (Mesh m in baked) if (m != null) Destroy(m);
        if (glowBaked != null) foreach (Mesh m in glowBaked) if (m != null) Destroy(m);
        if (glowMat != null) Destroy(glowMat);
        // Every mesh and material instance that Init created is owned by this component and
        // released here.
        if (cloneMats != null) foreach (Material m in cloneMats) if (m != null) Destroy(m);
    }
}
