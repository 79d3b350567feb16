/*
 * Builds small 3D props out of Unity primitives and renders each one offscreen with a disabled
 * camera and two directional lights. Each render is copied into its own cell of one shared atlas
 * render texture. EnsureBaked runs once: it lists one entry per non-Empty shop type and non-None
 * quest type, renders them in list order, reads the atlas back, re-renders blank cells once, and
 * cuts sprites from the readback into the cache. GetShop and GetQuest start the bake on first use
 * and then only read the cache. Drawing, scanning and sprite cutting all use the same
 * PAD-plus-column/row arithmetic, so an entry's list index is what ties it to its pixels.
 */
using System;
using System.Collections.Generic;
using SysStopwatch = System.Diagnostics.Stopwatch;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using EdgeSurvive.Client.Backpack;
using EdgeSurvive.Client.NPCs;

/// <summary>
/// DEV. Bakes every shop + quest-sample icon as a small lit 3D prop in ONE offscreen
/// atlas (one camera, two lights, one readback), and hands out the cut sprites.
/// Procedural (no prefabs): each icon is composed of Unity primitives sharing one lit
/// material, coloured per primitive through property blocks.
/// </summary>
public static class ItemIconStudio {
    /// <summary>
    /// Edge length in pixels of each icon render and of each sprite cut from the atlas; iconRT is
    /// allocated at this size.
    /// </summary>
    private const int SIZE = 220;                                  // one icon pixel size
    /// <summary>
    /// Pixels left on each side of a cell and cleared to transparent, so a sprite sampled
    /// bilinearly at its border reads the gutter rather than a neighbouring icon.
    /// </summary>
    private const int PAD = 2;                                     // gutter: bilinear bleed off the cell
    /// <summary>
    /// Distance from one cell's start to the next: 220 + 2 * 2 = 224, so cell 0's content starts at
    /// pixel 2 and cell 1's at 226.
    /// </summary>
    private const int TILE = SIZE + PAD * 2;                       // cell stride in the atlas
    /// <summary>
    /// Cells are numbered row by row: index i sits in column i % 6 and row i / 6.
    /// </summary>
    private const int COLS = 6;                                    // 6x3 grid
    private const int ROWS = 3;
    private const int ATLAS_W = TILE * COLS;                       // 1344
    private const int ATLAS_H = TILE * ROWS;                       // 672
    /// <summary>
    /// World point where the prop root and the lights are placed; every prop is built under that
    /// root.
    /// </summary>
    private static readonly Vector3 STAGE = new Vector3(4000f, -1500f, 0f);
    /// <summary>
    /// Filled only by EnsureBaked; keys are "s_" or "q_" plus the enum name, and a null value marks
    /// an entry whose cell stayed blank.
    /// </summary>
    private static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();
    /// <summary>
    /// Shader property IDs are looked up once and reused for every property block that Prim builds.
    /// </summary>
    private static readonly int ID_BaseColor = Shader.PropertyToID("_BaseColor");
    private static readonly int ID_Color = Shader.PropertyToID("_Color");
    private static readonly int ID_Smoothness = Shader.PropertyToID("_Smoothness");
    private static readonly int ID_Glossiness = Shader.PropertyToID("_Glossiness");
    private static readonly int ID_Metallic = Shader.PropertyToID("_Metallic");
    /// <summary>
    /// Set before any work starts, so a bake that throws or produces no sprites is not attempted
    /// again; later lookups just miss or hit null.
    /// </summary>
    private static bool baked;

    /// <summary>
    /// A missing key and a null entry both return null, so the caller gets the same result for an
    /// unbaked type and a blank icon.
    /// </summary>
    public static Sprite GetShop(ShopItemType type) { EnsureBaked(); return cache.TryGetValue("s_" + type, out var s) ? s : null; }
    public static Sprite GetQuest(QuestSampleType type) { EnsureBaked(); return cache.TryGetValue("q_" + type, out var s) ? s : null; }

    /// <summary>Render every icon into one atlas and read it back (one readback on the
    /// main thread; RenderTextures are disposed after the readback).</summary>
    public static void EnsureBaked() {
        if (baked) return;
        baked = true;
        SysStopwatch sw = SysStopwatch.StartNew();
        RenderTexture iconRT = null, atlasRT = null;
        GameObject root = null, camGo = null, keyGo = null, fillGo = null;
        // Remembered so each temporary switch of the active render texture, including the one in
        // the finally block, can return to whatever was active before.
        RenderTexture prevActive = RenderTexture.active;
        try {
            // The per-icon target has a 24-bit depth buffer so overlapping primitives sort
            // correctly; the atlas below has none because it only receives flat copies.
            iconRT = new RenderTexture(SIZE, SIZE, 24, RenderTextureFormat.ARGB32);
            iconRT.Create();
            atlasRT = new RenderTexture(ATLAS_W, ATLAS_H, 0, RenderTextureFormat.ARGB32);
            atlasRT.Create();

            // The atlas is cleared to transparent once, so gutters and unused cells read as alpha
            // 0, which ScanBlanks relies on.
            RenderTexture.active = atlasRT;
            GL.Clear(true, true, Color.clear);
            RenderTexture.active = prevActive;

            root = new GameObject("ItemIconStudio");
            root.transform.position = STAGE;
            camGo = new GameObject("IconStudioCam");
            // RenderToTile moves the camera again for each prop, so this starting position plays
            // no part in framing.
            camGo.transform.position = STAGE + new Vector3(0f, 0f, -3f);
            camGo.transform.rotation = Quaternion.identity;
            Camera cam = camGo.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0f, 0f, 0f, 0f);       // transparent cutout
            cam.cullingMask = ~0;
            cam.nearClipPlane = 0.05f;
            // Anything nearer than 0.05 or farther than 12 units from the camera is not drawn, so
            // the framing distance computed in RenderToTile has to stay inside that range.
            cam.farClipPlane = 12f;
            cam.fieldOfView = 28f;
            // A square aspect matches the square iconRT, so the vertical field of view used in
            // RenderToTile's distance formula also covers the width.
            cam.aspect = 1f;
            cam.depth = -50f;
            // Disabled so the camera draws only when Render asks it to, not each frame in the
            // normal loop.
            cam.enabled = false;
            cam.targetTexture = iconRT;
            // URP cameras need the UniversalAdditionalCameraData component. Single Base
            // camera, no post/shadow cost.
            UniversalAdditionalCameraData cd = camGo.AddComponent<UniversalAdditionalCameraData>();
            cd.renderType = CameraRenderType.Base;
            cd.renderPostProcessing = false;
            cd.renderShadows = false;
            keyGo = new GameObject("IconKeyLight");
            keyGo.transform.position = STAGE;
            // Directional lights ignore position; only these rotations decide where the warm key
            // light and the bluish fill light come from.
            keyGo.transform.rotation = Quaternion.Euler(38f, -35f, 0f);
            Light key = keyGo.AddComponent<Light>();
            key.type = LightType.Directional;
            key.color = new Color(1f, 0.96f, 0.9f);
            key.intensity = 1.5f;
            fillGo = new GameObject("IconFillLight");
            fillGo.transform.position = STAGE;
            fillGo.transform.rotation = Quaternion.Euler(12f, 150f, 0f);
            Light fill = fillGo.AddComponent<Light>();
            fill.type = LightType.Directional;
            fill.color = new Color(0.65f, 0.74f, 1f);
            fill.intensity = 0.6f;

            var entries = new List<(string, Func<GameObject>)>();
            // Entry order follows Enum.GetValues, with shop types first and quest types after, and
            // that index picks the atlas cell.
            foreach (ShopItemType t in Enum.GetValues(typeof(ShopItemType)))
                if (t != ShopItemType.Empty) { var captured = t; entries.Add(("s_" + t, () => BuildShop(root.transform, captured))); }
            foreach (QuestSampleType q in Enum.GetValues(typeof(QuestSampleType)))
                if (q != QuestSampleType.None) { var captured = q; entries.Add(("q_" + q, () => BuildQuest(root.transform, captured))); }

            for (int i = 0; i < entries.Count; i++)
                RenderToTile(cam, iconRT, atlasRT, i, entries[i].Item2);

            // ONE readback for the whole atlas.
            Texture2D atlasTex = ReadAtlas(atlasRT, prevActive);

            // Self-heal: a blank cell gets one re-render before the tile fallback.
            bool[] blank = ScanBlanks(atlasTex, entries.Count);
            int blankCount = 0;
            for (int i = 0; i < entries.Count; i++) if (blank[i]) blankCount++;
            // If every cell is blank, the readback is treated as unusable: all keys map to null
            // and the texture is dropped without any re-render.
            if (blankCount == entries.Count) {
                Debug.LogWarning("[ItemIconStudio] every icon read back blank (readback unsupported here); tile fallback for all.");
                for (int i = 0; i < entries.Count; i++) cache[entries[i].Item1] = null;
                UnityEngine.Object.Destroy(atlasTex);
            } else {
                // Only the blank cells are drawn again into the same atlas, which is then read
                // back and scanned a second time; cells that already had pixels are left as they
                // were.
                if (blankCount > 0) {
                    for (int i = 0; i < entries.Count; i++)
                        if (blank[i]) RenderToTile(cam, iconRT, atlasRT, i, entries[i].Item2);
                    // The first readback is destroyed because sprites are cut only from the second
                    // one.
                    UnityEngine.Object.Destroy(atlasTex);
                    atlasTex = ReadAtlas(atlasRT, prevActive);
                    blank = ScanBlanks(atlasTex, entries.Count);
                }
                int ok = 0, failed = 0;
                for (int i = 0; i < entries.Count; i++) {
                    if (blank[i]) {
                        cache[entries[i].Item1] = null;
                        failed++;
                        Debug.LogWarning("[ItemIconStudio] icon came back blank, using tile fallback: " + entries[i].Item1);
                    } else {
                        // For index 7 this gives column 1 and row 1, so the rect starts at 2 + 224
                        // = 226 on both axes and spans 220x220, the same place RenderToTile drew
                        // it.
                        Rect r = new Rect(PAD + (i % COLS) * TILE, PAD + (i / COLS) * TILE, SIZE, SIZE);
                        // All sprites share atlasTex, which this method keeps alive; the pivot is
                        // the cell centre, at 100 pixels per unit.
                        cache[entries[i].Item1] = Sprite.Create(atlasTex, r, new Vector2(0.5f, 0.5f), 100f);
                        ok++;
                    }
                }
                Debug.Log($"[ItemIconStudio] produced {ok} icons, {failed} blank (tile fallback), {sw.ElapsedMilliseconds} ms.");
            }
        } catch (Exception e) {
            // Any exception ends the bake here; keys not yet written stay absent, and baked
            // remains true.
            Debug.LogWarning($"[ItemIconStudio] bake failed: {e.Message}");
        } finally {
            // Runs on success and failure alike. It restores the active render texture, removes
            // the camera, the lights and the prop root, and releases both render textures, while
            // the Texture2D behind the sprites stays.
            RenderTexture.active = prevActive;
            if (camGo != null) UnityEngine.Object.Destroy(camGo);
            if (keyGo != null) UnityEngine.Object.Destroy(keyGo);
            if (fillGo != null) UnityEngine.Object.Destroy(fillGo);
            if (root != null) UnityEngine.Object.Destroy(root);
            if (iconRT != null) { iconRT.Release(); UnityEngine.Object.Destroy(iconRT); }
            if (atlasRT != null) { atlasRT.Release(); UnityEngine.Object.Destroy(atlasRT); }
        }
    }

    /// <summary>Frame + offscreen-render the built prop, then draw it into its atlas cell.</summary>
    private static void RenderToTile(Camera cam, RenderTexture rt, RenderTexture atlasRT, int index,
        Func<GameObject> build) {
        GameObject go = null;
        try {
            // A builder that returns null, as BuildShop and BuildQuest do for types without a
            // case, leaves the cell untouched and therefore blank.
            go = build();
            if (go == null) return;
            go.transform.localRotation = Quaternion.Euler(-8f, 26f, 0f);           // keep the 3/4 look
            // Bounds are taken after the rotation, so the framing fits the prop as the camera will
            // see it.
            Bounds b = ComputeBounds(go);
            // Pull back along world -Z far enough to fit the prop's bounds.
            float dist = Mathf.Max(0.15f, b.extents.magnitude) /
                Mathf.Sin(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 1.18f;
            // The distance just computed divides the bounds' extent length by sin of half the
            // field of view and adds an 18% margin. For example, extents of length 0.5 at 28° give
            // 0.5 / sin 14° ≈ 2.07, times 1.18 ≈ 2.44 units. The 0.15 floor keeps tiny props from
            // being framed too close. The camera then looks along +Z at the bounds' centre.
            cam.transform.position = new Vector3(b.center.x, b.center.y, b.center.z - dist);
            cam.transform.rotation = Quaternion.identity;
            Render(cam, rt);
            // The copy makes atlasRT active only briefly and restores the previous target
            // afterwards, so the caller's render state is unchanged.
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = atlasRT;
            GL.PushMatrix();
            // A pixel matrix spanning the whole atlas lets the cell rect below be given in atlas
            // pixels.
            GL.LoadPixelMatrix(0, ATLAS_W, 0, ATLAS_H);
            Graphics.DrawTexture(new Rect(PAD + (index % COLS) * TILE, PAD + (index / COLS) * TILE, SIZE, SIZE), rt);
            GL.PopMatrix();
            RenderTexture.active = prev;
        } catch (Exception e) {
            // A failed prop only logs; its cell stays blank, and the scan in EnsureBaked decides
            // what happens next.
            Debug.LogWarning("[ItemIconStudio] render failed: " + e.Message);
        } finally {
            // DestroyImmediate removes the prop at once; a deferred Destroy would leave it in the
            // scene for the next entry's render in the same frame.
            if (go != null) UnityEngine.Object.DestroyImmediate(go);
        }
    }

    /// <summary>
    /// Copies the whole atlas from the GPU into a CPU-side texture with ReadPixels, uploads it with
    /// Apply, and leaves prevActive active again.
    /// </summary>
    private static Texture2D ReadAtlas(RenderTexture atlasRT, RenderTexture prevActive) {
        RenderTexture.active = atlasRT;
        Texture2D tex = new Texture2D(ATLAS_W, ATLAS_H, TextureFormat.RGBA32, false);
        tex.ReadPixels(new Rect(0, 0, ATLAS_W, ATLAS_H), 0, 0);
        tex.Apply();
        // Clamp stops edge cells from sampling the opposite side of the atlas.
        tex.wrapMode = TextureWrapMode.Clamp;
        RenderTexture.active = prevActive;
        return tex;
    }

    /// <summary>
    /// A cell counts as non-blank as soon as one pixel in its 220x220 area has alpha above 8 of
    /// 255, so near-transparent noise alone does not pass; the search stops at the first such
    /// pixel.
    /// </summary>
    private static bool[] ScanBlanks(Texture2D atlasTex, int count) {
        Color32[] pixels = atlasTex.GetPixels32();
        var blank = new bool[count];
        for (int i = 0; i < count; i++) {
            int x0 = PAD + (i % COLS) * TILE;
            int y0 = PAD + (i / COLS) * TILE;
            bool any = false;
            for (int y = y0; y < y0 + SIZE && !any; y++) {
                // GetPixels32 returns rows of ATLAS_W pixels one after another, so pixel (x, y) is
                // at index y * 1344 + x.
                int row = y * ATLAS_W;
                for (int x = x0; x < x0 + SIZE; x++)
                    if (pixels[row + x].a > 8) { any = true; break; }
            }
            blank[i] = !any;
        }
        return blank;
    }

    /// <summary>
    /// Merges the world-space bounds of all renderers under the prop; with no renderers it returns
    /// a one-unit box at the prop's position, so framing still gets a size.
    /// </summary>
    private static Bounds ComputeBounds(GameObject go) {
        Renderer[] rs = go.GetComponentsInChildren<Renderer>();
        if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.one);
        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
        return b;
    }

    /// <summary>
    /// Uses a URP single-camera render request aimed at rt when the pipeline supports one;
    /// otherwise it renders the camera directly into its targetTexture, which is that same iconRT.
    /// </summary>
    private static void Render(Camera cam, RenderTexture rt) {
        var request = new UniversalRenderPipeline.SingleCameraRequest();
        if (RenderPipeline.SupportsRenderRequest(cam, request)) {
            request.destination = rt;
            RenderPipeline.SubmitRenderRequest(cam, request);
        } else {
            cam.Render();                                        // fallback
        }
    }

    // ---- shop icon builders ----

    private static GameObject BuildShop(Transform parent, ShopItemType t) {
        // Types without a case fall through to null, which RenderToTile skips, leaving that cell
        // blank and its key null.
        switch (t) {
            // The potions share one shape and differ only by liquid colour; the bag tiers below
            // likewise differ only by a gradually lighter brown.
            case ShopItemType.HealthPotion: return Potion(parent, new Color(0.9f, 0.18f, 0.2f));
            case ShopItemType.HiPotion: return Potion(parent, new Color(0.28f, 0.55f, 0.95f));
            case ShopItemType.SuperPotion: return Potion(parent, new Color(0.66f, 0.3f, 0.95f));
            case ShopItemType.PureWater: return Potion(parent, new Color(0.3f, 0.8f, 0.95f));
            case ShopItemType.StatGem: return Gem(parent, new Color(0.95f, 0.4f, 0.78f));
            case ShopItemType.ManasMagnet: return Magnet(parent);
            case ShopItemType.Pickaxe: return Pickaxe(parent);
            case ShopItemType.Orby: return Orby(parent);
            case ShopItemType.Sprout: return Sprout(parent);
            case ShopItemType.StarterBag: return Pouch(parent, new Color(0.62f, 0.44f, 0.24f));
            case ShopItemType.BagTier2: return Pouch(parent, new Color(0.66f, 0.47f, 0.25f));
            case ShopItemType.BagTier3: return Pouch(parent, new Color(0.72f, 0.51f, 0.26f));
            case ShopItemType.BagTier4: return Pouch(parent, new Color(0.8f, 0.58f, 0.28f));
        }
        return null;
    }

    // ---- quest sample builders ----

    private static GameObject BuildQuest(Transform parent, QuestSampleType q) {
        switch (q) {
            // The bool picks the twin-vial layout; the boss sample uses the round bottle, and the
            // dragon scale reuses the gem shape.
            case QuestSampleType.SlimeSample: return SampleBottle(parent, new Color(0.25f, 0.92f, 0.38f), false);
            case QuestSampleType.SplitterSample: return SampleBottle(parent, new Color(0.26f, 0.9f, 0.9f), true);
            case QuestSampleType.SporekinSample: return SampleBottle(parent, new Color(0.62f, 0.42f, 0.96f), false);
            case QuestSampleType.BossSlimeSample: return RoundBottle(parent, new Color(0.16f, 0.78f, 0.3f));
            case QuestSampleType.DragonScale: return Gem(parent, new Color(0.95f, 0.22f, 0.14f));
        }
        return null;
    }

    // ---- procedural part library ----

    // Created once and shared by every primitive; Shader.Find is a search over the
    // shaders in the build.
    private static Material sharedLitMat;

    private static GameObject Prim(Transform parent, PrimitiveType pt, Vector3 pos, Vector3 scale, Color c,
        float smooth = 0.55f, float metal = 0f, Quaternion? rot = null) {
        // CreatePrimitive adds a collider, which is removed because the props only need to render.
        GameObject o = GameObject.CreatePrimitive(pt);
        Collider col = o.GetComponent<Collider>();
        if (col != null) UnityEngine.Object.Destroy(col);
        // Passing false keeps the local position, scale and rotation set below relative to the
        // container instead of preserving a world placement.
        o.transform.SetParent(parent, false);
        o.transform.localPosition = pos;
        o.transform.localScale = scale;
        if (rot.HasValue) o.transform.localRotation = rot.Value;
        Renderer r = o.GetComponent<Renderer>();
        r.sharedMaterial = SharedLitMat();
        MaterialPropertyBlock mpb = new MaterialPropertyBlock();    // no per-prim material leak
        mpb.SetColor(ID_BaseColor, c);                              // URP/Lit
        mpb.SetColor(ID_Color, c);                                  // legacy Standard
        // Smoothness is written under both the URP and Standard names, like the colour, so either
        // of those shaders finds it.
        mpb.SetFloat(ID_Smoothness, smooth);
        mpb.SetFloat(ID_Glossiness, smooth);
        mpb.SetFloat(ID_Metallic, metal);
        r.SetPropertyBlock(mpb);
        return o;
    }

    /// <summary>
    /// Created on the first Prim call and kept across bakes; if the URP Lit shader is not found, a
    /// sprite shader is used instead.
    /// </summary>
    private static Material SharedLitMat() {
        if (sharedLitMat == null) {
            Shader sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            sharedLitMat = new Material(sh);
        }
        return sharedLitMat;
    }

    /// <summary>
    /// Empty parent for one prop: RenderToTile sets its rotation, and each primitive's position is
    /// local to it.
    /// </summary>
    private static GameObject Container(Transform parent, string name) {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = Vector3.zero;
        go.transform.localScale = Vector3.one;
        return go;
    }

    /// <summary>Capsule flask + neck + cork.</summary>
    private static GameObject Potion(Transform parent, Color liquid) {
        GameObject p = Container(parent, "Potion");
        Prim(p.transform, PrimitiveType.Capsule, new Vector3(0f, -0.05f, 0f), new Vector3(0.62f, 0.42f, 0.62f), liquid, 0.62f);
        // The neck is the liquid colour scaled by 0.85, alpha included, so red (0.9, 0.18, 0.2, 1)
        // becomes about (0.77, 0.15, 0.17, 0.85); the brown cube above it is the cork.
        Prim(p.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.42f, 0f), new Vector3(0.18f, 0.14f, 0.18f), liquid * 0.85f, 0.5f);
        Prim(p.transform, PrimitiveType.Cube, new Vector3(0f, 0.58f, 0f), new Vector3(0.22f, 0.12f, 0.22f), new Color(0.52f, 0.33f, 0.14f), 0.3f);
        return p;
    }

    /// <summary>Tall vial (or twin vials for Splitter) + cork.</summary>
    private static GameObject SampleBottle(Transform parent, Color liquid, bool twin) {
        GameObject p = Container(parent, "Sample");
        if (twin) {
            // Twin layout: two thinner vials at x = -0.22 and 0.22, each with its own cork and no
            // neck.
            Prim(p.transform, PrimitiveType.Capsule, new Vector3(-0.22f, -0.05f, 0f), new Vector3(0.38f, 0.4f, 0.38f), liquid, 0.6f);
            Prim(p.transform, PrimitiveType.Cube, new Vector3(-0.22f, 0.46f, 0f), new Vector3(0.13f, 0.1f, 0.13f), new Color(0.52f, 0.33f, 0.14f), 0.3f);
            Prim(p.transform, PrimitiveType.Capsule, new Vector3(0.22f, -0.05f, 0f), new Vector3(0.38f, 0.4f, 0.38f), liquid, 0.6f);
            Prim(p.transform, PrimitiveType.Cube, new Vector3(0.22f, 0.46f, 0f), new Vector3(0.13f, 0.1f, 0.13f), new Color(0.52f, 0.33f, 0.14f), 0.3f);
        } else {
            Prim(p.transform, PrimitiveType.Capsule, new Vector3(0f, -0.05f, 0f), new Vector3(0.52f, 0.44f, 0.52f), liquid, 0.62f);
            Prim(p.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.44f, 0f), new Vector3(0.16f, 0.12f, 0.16f), liquid * 0.85f, 0.5f);
            Prim(p.transform, PrimitiveType.Cube, new Vector3(0f, 0.58f, 0f), new Vector3(0.2f, 0.11f, 0.2f), new Color(0.52f, 0.33f, 0.14f), 0.3f);
        }
        return p;
    }

    /// <summary>Boss sample: big round bottle.</summary>
    private static GameObject RoundBottle(Transform parent, Color liquid) {
        GameObject p = Container(parent, "RoundBottle");
        // A sphere body takes the place of Potion's capsule, while the neck and cork follow the
        // same pattern.
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0f, -0.02f, 0f), new Vector3(0.66f, 0.6f, 0.66f), liquid, 0.62f);
        Prim(p.transform, PrimitiveType.Cylinder, new Vector3(0f, 0.4f, 0f), new Vector3(0.16f, 0.14f, 0.16f), liquid * 0.85f, 0.5f);
        Prim(p.transform, PrimitiveType.Cube, new Vector3(0f, 0.56f, 0f), new Vector3(0.2f, 0.11f, 0.2f), new Color(0.52f, 0.33f, 0.14f), 0.3f);
        return p;
    }

    /// <summary>Gem: a glossy, slightly metallic cube tilted onto its corner.</summary>
    private static GameObject Gem(Transform parent, Color color) {
        GameObject p = Container(parent, "Gem");
        // Euler(45, 0, 45) stands the stretched cube on a corner, giving a diamond outline.
        Prim(p.transform, PrimitiveType.Cube, Vector3.zero, new Vector3(0.44f, 0.62f, 0.44f), color, 0.75f, 0.35f, Quaternion.Euler(45f, 0f, 45f));
        return p;
    }

    /// <summary>Orby: blue orb + white eyes + navy pupils.</summary>
    private static GameObject Orby(Transform parent) {
        GameObject p = Container(parent, "Orby");
        Color body = new Color(0.3f, 0.55f, 1f);
        Prim(p.transform, PrimitiveType.Sphere, Vector3.zero, new Vector3(0.62f, 0.62f, 0.62f), body, 0.6f);
        // The two whites and the two pupils mirror each other on x, and the pupils share the
        // whites' x and y with z 0.31 instead of 0.24.
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(-0.14f, 0.06f, 0.24f), new Vector3(0.2f, 0.2f, 0.2f), Color.white, 0.5f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0.14f, 0.06f, 0.24f), new Vector3(0.2f, 0.2f, 0.2f), Color.white, 0.5f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(-0.14f, 0.06f, 0.31f), new Vector3(0.09f, 0.09f, 0.09f), new Color(0.08f, 0.1f, 0.18f), 0.3f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0.14f, 0.06f, 0.31f), new Vector3(0.09f, 0.09f, 0.09f), new Color(0.08f, 0.1f, 0.18f), 0.3f);
        return p;
    }

    /// <summary>Sprout: green orb + leaves + light dot + eyes.</summary>
    private static GameObject Sprout(Transform parent) {
        GameObject p = Container(parent, "Sprout");
        Color body = new Color(0.42f, 0.86f, 0.44f);
        Color leaf = new Color(0.62f, 0.92f, 0.48f);
        Prim(p.transform, PrimitiveType.Sphere, Vector3.zero, new Vector3(0.6f, 0.6f, 0.6f), body, 0.6f);
        // The leaves are flattened spheres mirrored at x = ±0.34 on either side of the body.
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(-0.34f, 0.02f, -0.02f), new Vector3(0.3f, 0.16f, 0.1f), leaf, 0.5f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0.34f, 0.02f, -0.02f), new Vector3(0.3f, 0.16f, 0.1f), leaf, 0.5f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(-0.14f, 0.18f, 0.2f), new Vector3(0.12f, 0.12f, 0.12f), new Color(1f, 0.96f, 0.72f), 0.7f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(-0.13f, 0.05f, 0.24f), new Vector3(0.18f, 0.2f, 0.18f), Color.white, 0.5f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0.13f, 0.05f, 0.24f), new Vector3(0.18f, 0.2f, 0.18f), Color.white, 0.5f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(-0.13f, 0.05f, 0.31f), new Vector3(0.08f, 0.08f, 0.08f), new Color(0.08f, 0.12f, 0.14f), 0.3f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0.13f, 0.05f, 0.31f), new Vector3(0.08f, 0.08f, 0.08f), new Color(0.08f, 0.12f, 0.14f), 0.3f);
        return p;
    }

    /// <summary>Starter/tier bag: body + tie band + knot.</summary>
    private static GameObject Pouch(Transform parent, Color color) {
        GameObject p = Container(parent, "Pouch");
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0f, -0.05f, 0f), new Vector3(0.6f, 0.52f, 0.5f), color, 0.4f);
        // The band is the bag colour scaled by 0.85, alpha included; it sits across the top of the
        // body, with the knot just above it.
        Prim(p.transform, PrimitiveType.Cube, new Vector3(0f, 0.26f, 0.04f), new Vector3(0.5f, 0.16f, 0.42f), color * 0.85f, 0.35f);
        Prim(p.transform, PrimitiveType.Sphere, new Vector3(0f, 0.34f, 0.06f), new Vector3(0.12f, 0.12f, 0.12f), new Color(0.85f, 0.74f, 0.42f), 0.5f);
        return p;
    }

    /// <summary>Magnet: red frame + silver poles.</summary>
    private static GameObject Magnet(Transform parent) {
        GameObject p = Container(parent, "Magnet");
        Color red = new Color(0.86f, 0.18f, 0.18f);
        Color metal = new Color(0.78f, 0.8f, 0.86f);
        // The base bar and the two upright arms form a U, and the silver caps sit on top of the
        // arms at y 0.3.
        Prim(p.transform, PrimitiveType.Cube, new Vector3(0f, -0.3f, 0f), new Vector3(0.52f, 0.18f, 0.22f), red, 0.5f);
        Prim(p.transform, PrimitiveType.Cube, new Vector3(-0.22f, 0.02f, 0f), new Vector3(0.16f, 0.5f, 0.22f), red, 0.5f);
        Prim(p.transform, PrimitiveType.Cube, new Vector3(0.22f, 0.02f, 0f), new Vector3(0.16f, 0.5f, 0.22f), red, 0.5f);
        Prim(p.transform, PrimitiveType.Cube, new Vector3(-0.22f, 0.3f, 0f), new Vector3(0.16f, 0.12f, 0.22f), metal, 0.6f);
        Prim(p.transform, PrimitiveType.Cube, new Vector3(0.22f, 0.3f, 0f), new Vector3(0.16f, 0.12f, 0.22f), metal, 0.6f);
        return p;
    }

    /// <summary>Pickaxe: wood handle + silver head.</summary>
    private static GameObject Pickaxe(Transform parent) {
        GameObject p = Container(parent, "Pickaxe");
        Color wood = new Color(0.55f, 0.38f, 0.2f);
        Color silver = new Color(0.62f, 0.66f, 0.72f);
        // The handle leans 18° about z, and the two head halves lean +28° and -28° so they meet
        // above the top of the handle.
        Prim(p.transform, PrimitiveType.Cylinder, new Vector3(0.04f, -0.06f, 0f), new Vector3(0.1f, 0.46f, 0.1f), wood, 0.45f, 0f, Quaternion.Euler(0f, 0f, 18f));
        Prim(p.transform, PrimitiveType.Cube, new Vector3(-0.16f, 0.34f, 0f), new Vector3(0.34f, 0.1f, 0.12f), silver, 0.65f, 0.3f, Quaternion.Euler(0f, 0f, 28f));
        Prim(p.transform, PrimitiveType.Cube, new Vector3(0.2f, 0.34f, 0f), new Vector3(0.34f, 0.1f, 0.12f), silver, 0.65f, 0.3f, Quaternion.Euler(0f, 0f, -28f));
        return p;
    }
}

namespace EdgeSurvive.Client.Backpack { }

namespace EdgeSurvive.Client.NPCs { }
