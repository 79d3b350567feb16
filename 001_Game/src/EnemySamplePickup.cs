/*
 * Spawns, animates and collects a quest sample pickup whose look is built in code from primitive
 * parts, with one group of parts for each kind of sample. SpawnAt either reinitializes a pooled
 * instance through ReinitFromPool or creates a new GameObject. The parts are built once, from
 * Start or BuildVisualAndLayer, and kept across pool cycles, so a reused pickup only switches
 * which group is shown in ApplySampleVisual. Each frame Update moves the pickup, then runs glow,
 * ring markers and magnet in that order. Every collect path is refused while
 * ContractSystem.IsAtCap reports the sample type full, and isCollected lets a spawn count at most
 * once.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 퀘스트용 적 샘플 픽업. 슬라임/분열 슬라임/보스는 병, 용은 비늘 모양이다.
/// </summary>
public class EnemySamplePickup : MonoBehaviour, IPoolable
{
    /// <summary>샘플 픽업 파츠 역할 (유리/액체/코르크/강조 띠/비늘).</summary>
    private enum SamplePartRole
    {
        /// <summary>
        /// Glass parts get the transparent shared glass material and the fixed GlassColor; every
        /// other role gets the shine material and a color picked by GetPartColor.
        /// </summary>
        Glass,
        Liquid,
        Cork,
        Accent,
        Scale
    }

    /// <summary>샘플 픽업의 개별 비주얼 파츠 데이터.</summary>
    private class VisualPart
    {
        /// <summary>파츠가 속한 그룹(픽업 종류별 루트) Transform.</summary>
        public Transform group;

        /// <summary>메인 지오메트리 Renderer.</summary>
        public Renderer renderer;

        /// <summary>아웃라인 지오메트리 Renderer (없을 수 있음).</summary>
        public Renderer outlineRenderer;

        /// <summary>파츠 역할 (Glass/Liquid/Cork/Accent/Scale).</summary>
        public SamplePartRole role;

        /// <summary>비주얼 업데이트용 기본 색상.</summary>
        public Color baseColor;

        /// <summary>글린트(반짝임) 사용 여부.</summary>
        public bool usesShine;
    }

    /// <summary>
    /// The low alpha of 0.26 shows only because glass parts use the transparent glass material.
    /// </summary>
    private static readonly Color GlassColor = new Color(0.80f, 0.92f, 1.00f, 0.26f);
    private static readonly Color CorkColor = new Color(0.52f, 0.33f, 0.14f, 1f);
    /// <summary>
    /// Set as the shine material's _ShineColor and also used as the blend target for the emission
    /// in SetPartVisual.
    /// </summary>
    private static readonly Color SilverShine = new Color(0.85f, 0.88f, 0.92f, 1f);
    /// <summary>샘플 보유 한도에 도달했을 때의 외곽선 회색.</summary>
    private static readonly Color DimGreyAtCap = new Color(0.42f, 0.42f, 0.46f, 0.85f);
    /// <summary>
    /// These materials are static, so every pickup instance shares them; each is created on first
    /// request and reused after that.
    /// </summary>
    private static Material questShineMaterial;
    private static Material questGlassMaterial;
    private static Material questOutlineMaterial;
    private static readonly int ShineIntensityID = Shader.PropertyToID("_ShineIntensity");
    private static Material questRingMarkerMaterial;

    /// <summary>
    /// Holds the parts of all four groups in build order. A full build adds 18 parts: 4 for the
    /// slime bottle, 9 for the splitter pair (4 + 4 + band) and 4 for the boss bottle.
    /// </summary>
    private readonly List<VisualPart> visualParts = new List<VisualPart>(32);
    /// <summary>
    /// Stays SlimeSample until ReinitFromPool sets the real type.
    /// </summary>
    private QuestSampleType sampleType = QuestSampleType.SlimeSample;
    private Transform playerTransform;
    /// <summary>
    /// All four groups exist after a build, and ApplySampleVisual turns on at most one of them for
    /// the current sample type.
    /// </summary>
    private Transform slimeGroup, splitterGroup, bossGroup, dragonGroup;
    private Transform ringMarkerRoot;
    private Renderer[] ringMarkerRenderers;
    private const int MAX_RING_MARKERS = 5;
    /// <summary>
    /// Set at landing and used as the centre of the bob, so it keeps any sideways drift from the
    /// spawn arc.
    /// </summary>
    private Vector3 basePosition;
    /// <summary>
    /// Integrated by hand in Update until landing, because BuildVisual removes any Rigidbody.
    /// </summary>
    private Vector3 spawnVelocity;
    /// <summary>
    /// Set by Collect or OnPoolReturn. While true, Update does nothing and Collect refuses to run.
    /// Cleared again by ReinitFromPool.
    /// </summary>
    private bool isCollected;
    /// <summary>
    /// Once set, it stays true until a cap is hit or the pickup is reinitialized. It suppresses
    /// bobbing so that the magnet movement is not overwritten.
    /// </summary>
    private bool isMagneting;
    private bool hasLanded;
    private bool visualBuilt;
    private float landTime;
    /// <summary>
    /// Starts at float.MinValue so that the first UpdateGlow call can never match it and always
    /// applies the colors.
    /// </summary>
    private float lastAppliedGlowPulse = float.MinValue;
    private Color lastAppliedOutlineColor;

    /// <summary>Awake: 플레이어 Transform 캐시.</summary>
    private void Awake()
    {
        // If no player is found here, ReinitFromPool tries again. While playerTransform stays
        // null, UpdateMagnet returns early.
        AcquirePlayer();
    }

/// <summary>Start: 아직 빌드되지 않았다면 지연 빌드 수행.</summary>
private void Start()
    {
        // Start runs on first activation and skips building if BuildVisualAndLayer was already
        // called from outside.
        if (visualBuilt)
        {
            return;
        }

        BuildVisualAndLayer();
    }

    /// <summary>PlayerLocator로 플레이어 Transform 조회 (일관성 유지).</summary>
    private void AcquirePlayer()
    {
        playerTransform = PlayerLocator.Get();
    }

    /// <summary>
    /// 외부 호출용 지연 빌드. Lazy Start에서 호출이 누락된 경로에 대해 명시 트리거를 제공한다.
    /// </summary>
    public void BuildVisualAndLayer()
    {
        if (visualBuilt)
        {
            return;
        }

        BuildVisual();
        // The layer is applied after BuildVisual so that every generated child part also receives
        // it.
        int pickupsLayer = LayerMask.NameToLayer("Pickups");
        UIHelper.SetLayerRecursive(gameObject, pickupsLayer);
        // Set only after the build and the layer change both finish, so both guards skip any later
        // call.
        visualBuilt = true;
    }

    /// <summary>비주얼 전부 빌드 (slime/splitter/boss/dragon 그룹 생성 + 트리거 콜라이더).</summary>
    private void BuildVisual()
    {
        // Strips the prefab's own mesh, renderers and Rigidbody so that only the generated parts
        // render and position comes from Update rather than physics.
        MeshFilter rootMeshFilter = GetComponent<MeshFilter>();
        MeshRenderer rootMeshRenderer = GetComponent<MeshRenderer>();
        if (rootMeshFilter != null)
        {
            Destroy(rootMeshFilter);
        }
        if (rootMeshRenderer != null)
        {
            Destroy(rootMeshRenderer);
        }

        Renderer[] rootRenderers = GetComponentsInChildren<Renderer>();
        for (int i = 0; i < rootRenderers.Length; i++)
        {
            // Child renderers lose their whole GameObject; the root loses only the renderer
            // component, because the root must survive.
            if (rootRenderers[i].gameObject != gameObject)
            {
                Destroy(rootRenderers[i].gameObject);
            }
            else
            {
                Destroy(rootRenderers[i]);
            }
        }

        Rigidbody rootRb = GetComponent<Rigidbody>();
        if (rootRb != null)
        {
            Destroy(rootRb);
        }

        // Clearing keeps visualParts limited to the parts made by this build.
        visualParts.Clear();
        // All four groups are built up front, so changing the type on reuse only toggles which
        // group is active.
        slimeGroup = CreateGroup("SlimeSampleBottle");
        splitterGroup = CreateGroup("SplitterSampleBottle");
        bossGroup = CreateGroup("BossSlimeSampleBottle");
        dragonGroup = CreateGroup("DragonScaleSample");

        // Slime bottle centred at x 0. The cork top ends at 0.52 + 0.16 + 0.08 = 0.76 above the
        // root.
        BuildSlimBottle(slimeGroup, 0f, 0.52f, 0.22f, 0.16f, 0.11f, 0.08f, false);
        // The splitter has two narrower bottles side by side at x -0.105 and +0.105, crossed by
        // the band created next.
        BuildSlimBottle(splitterGroup, -0.105f, 0.46f, 0.17f, 0.14f, 0.085f, 0.07f, true);
        BuildSlimBottle(splitterGroup, 0.105f, 0.46f, 0.17f, 0.14f, 0.085f, 0.07f, true);
        // The band has the Accent role, so it takes the outline or HUD color; it has no shine but
        // does get an outline.
        CreatePrimitivePart(
            splitterGroup,
            "SplitterBand",
            PrimitiveType.Cube,
            new Vector3(0.34f, 0.055f, 0.19f),
            new Vector3(0f, 0.24f, 0f),
            SamplePartRole.Accent,
            false,
            true);
        BuildRoundBottle(bossGroup);
        BuildDragonScale(dragonGroup);
        BuildRingMarkers();

        // Reuses a SphereCollider from the prefab if present; otherwise adds one. It must be a
        // trigger for OnTriggerEnter to fire.
        SphereCollider trigger = GetComponent<SphereCollider>();
        if (trigger == null)
        {
            trigger = gameObject.AddComponent<SphereCollider>();
        }
        trigger.isTrigger = true;
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        // Uses the same questSampleCollectRange, with the same 0.65 fallback, that UpdateMagnet
        // uses for its distance check.
        trigger.radius = balance != null ? balance.questSampleCollectRange : 0.65f;
        // Colors the parts for the current sampleType, which matters when ReinitFromPool ran
        // before the visual existed.
        ApplySampleVisual();
    }

    /// <summary>픽업 종류별 루트용 GameObject 생성 후 본 Transform을 부모로 붙인다.</summary>
    private Transform CreateGroup(string groupName)
    {
        GameObject group = new GameObject(groupName);
        // SetParent with false keeps the group at the root's local origin, so part positions are
        // relative to the pickup.
        group.transform.SetParent(transform, false);
        return group.transform;
    }

    /// <summary>원기둥 보틀(유리 + 액체 + 목 + 코르크)을 한 그룹에 생성한다.</summary>
    private void BuildSlimBottle(
        Transform group,
        float xOffset,
        float bodyHeight,
        float bodyDiameter,
        float neckHeight,
        float neckDiameter,
        float corkHeight,
        bool splitter)
    {
        // Unity's cylinder primitive is 2 units tall with diameter 1, so y scale is height * 0.5
        // and y position height * 0.5 puts its base at 0. Slime liquid height is 0.52 * 0.60 =
        // 0.312; splitter liquid height is 0.46 * 0.66 ≈ 0.304.
        float liquidHeight = bodyHeight * (splitter ? 0.66f : 0.60f);
        float liquidDiameter = bodyDiameter * 0.82f;
        // Cork width example: slime 0.11 * 1.20 = 0.132; splitter 0.085 * 1.35 ≈ 0.115.
        float corkDiameter = neckDiameter * (splitter ? 1.35f : 1.20f);

        // Glass is flagged as shining, but SetPartVisual sets shine intensity 0 for glass. The
        // flag still makes it receive a phase offset in SetShinePhase.
        CreatePrimitivePart(group, "BottleGlass", PrimitiveType.Cylinder,
            new Vector3(bodyDiameter, bodyHeight * 0.5f, bodyDiameter),
            new Vector3(xOffset, bodyHeight * 0.5f, 0f),
            SamplePartRole.Glass, true, true);
        // The liquid is 82% of the body width and has no outline, so it reads as sitting inside
        // the glass.
        CreatePrimitivePart(group, "BottleLiquid", PrimitiveType.Cylinder,
            new Vector3(liquidDiameter, liquidHeight * 0.5f, liquidDiameter),
            new Vector3(xOffset, liquidHeight * 0.5f, 0f),
            SamplePartRole.Liquid, true, false);
        // The neck's centre is at bodyHeight + neckHeight / 2, so it rests on top of the body.
        CreatePrimitivePart(group, "BottleNeck", PrimitiveType.Cylinder,
            new Vector3(neckDiameter, neckHeight * 0.5f, neckDiameter),
            new Vector3(xOffset, bodyHeight + neckHeight * 0.5f, 0f),
            SamplePartRole.Glass, true, true);
        // A cube primitive is 1 unit, so corkHeight is used directly as the y scale.
        CreatePrimitivePart(group, "BottleCork", PrimitiveType.Cube,
            new Vector3(corkDiameter, corkHeight, corkDiameter),
            new Vector3(xOffset, bodyHeight + neckHeight + corkHeight * 0.5f, 0f),
            SamplePartRole.Cork, false, true);
    }

    /// <summary>보스 슬라임용 둥근 보틀(구형 본체 + 액체 + 목 + 코르크)을 생성한다.</summary>
    private void BuildRoundBottle(Transform group)
    {
        float bodyDiameter = 0.56f;
        float neckHeight = 0.15f;
        float neckDiameter = 0.14f;
        float corkHeight = 0.09f;

        // Unity's sphere primitive has diameter 1, so the scale equals bodyDiameter, and a centre
        // at 0.28 puts the bottom at 0.
        CreatePrimitivePart(group, "BossBottleGlass", PrimitiveType.Sphere,
            Vector3.one * bodyDiameter, new Vector3(0f, bodyDiameter * 0.5f, 0f),
            SamplePartRole.Glass, true, true);
        // The liquid diameter is 0.56 * 0.82 ≈ 0.459, centred at 0.2408, so its bottom at about
        // 0.011 sits just above the glass bottom.
        CreatePrimitivePart(group, "BossBottleLiquid", PrimitiveType.Sphere,
            Vector3.one * (bodyDiameter * 0.82f), new Vector3(0f, bodyDiameter * 0.43f, 0f),
            SamplePartRole.Liquid, true, false);
        // The neck starts at the top of the sphere, y 0.56.
        CreatePrimitivePart(group, "BossBottleNeck", PrimitiveType.Cylinder,
            new Vector3(neckDiameter, neckHeight * 0.5f, neckDiameter),
            new Vector3(0f, bodyDiameter + neckHeight * 0.5f, 0f),
            SamplePartRole.Glass, true, true);
        CreatePrimitivePart(group, "BossBottleCork", PrimitiveType.Cube,
            new Vector3(neckDiameter * 1.35f, corkHeight, neckDiameter * 1.35f),
            new Vector3(0f, bodyDiameter + neckHeight + corkHeight * 0.5f, 0f),
            SamplePartRole.Cork, false, true);
    }

    /// <summary>용의 비늘용 마름모(octahedron) 파츠를 생성한다.</summary>
    private void BuildDragonScale(Transform group)
    {
        Mesh diamond = DropMeshHelper.GetOctahedron();
        // The z scale of 0.09 flattens the mesh into a thin plate, taller (0.44) than it is wide
        // (0.23). The Scale role takes the liquid color.
        CreateMeshPart(
            group,
            "DragonScale",
            diamond,
            new Vector3(0.23f, 0.44f, 0.09f),
            new Vector3(0f, 0.34f, 0f),
            SamplePartRole.Scale,
            true);
    }

    /// <summary>프리미티브 파츠 1개 생성 + 콜라이더 제거 + 공유 머티리얼 + 선택적 외곽선 오브젝트 생성.</summary>
    private VisualPart CreatePrimitivePart(
        Transform group,
        string partName,
        PrimitiveType primitiveType,
        Vector3 scale,
        Vector3 position,
        SamplePartRole role,
        bool usesShine,
        bool hasOutline)
    {
        GameObject part = UIHelper.CreatePrimitive(primitiveType);
        part.name = partName;
        part.transform.SetParent(group, false);
        part.transform.localScale = scale;
        part.transform.localPosition = position;
        // The collider is removed so that only the root SphereCollider reacts to the player.
        DestroyCollider(part);

        Renderer renderer = part.GetComponent<Renderer>();
        if (renderer != null)
        {
            renderer.sharedMaterial = role == SamplePartRole.Glass
                ? GetQuestGlassMaterial()
                : GetQuestShineMaterial();
        }

        Renderer outlineRenderer = null;
        if (hasOutline)
        {
            // The outline is a second copy of the same shape at 108% scale. Its material culls
            // front faces, so only its back faces show as a rim around the part.
            GameObject outline = UIHelper.CreatePrimitive(primitiveType);
            outline.name = partName + "Outline";
            outline.transform.SetParent(group, false);
            outline.transform.localScale = scale * 1.08f;
            outline.transform.localPosition = position;
            DestroyCollider(outline);
            outlineRenderer = outline.GetComponent<Renderer>();
            if (outlineRenderer != null)
            {
                outlineRenderer.sharedMaterial = GetQuestOutlineMaterial();
            }
        }

        // baseColor is left unset here; ApplySampleVisual fills it in once the sample type is
        // known.
        VisualPart visualPart = new VisualPart
        {
            group = group,
            renderer = renderer,
            outlineRenderer = outlineRenderer,
            role = role,
            usesShine = usesShine
        };
        visualParts.Add(visualPart);
        return visualPart;
    }

    /// <summary>외부 Mesh(마름모)로 파츠(1장 + 선택적 외곽선)를 생성한다.</summary>
    private VisualPart CreateMeshPart(
        Transform group,
        string partName,
        Mesh mesh,
        Vector3 scale,
        Vector3 position,
        SamplePartRole role,
        bool hasOutline)
    {
        // Built from an empty GameObject, so there is no collider to remove. It always gets the
        // shine material and usesShine true, whatever the role.
        GameObject part = new GameObject(partName);
        part.transform.SetParent(group, false);
        part.transform.localScale = scale;
        part.transform.localPosition = position;

        MeshFilter filter = part.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;
        MeshRenderer renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = GetQuestShineMaterial();

        MeshRenderer outlineRenderer = null;
        if (hasOutline)
        {
            GameObject outline = new GameObject(partName + "Outline");
            outline.transform.SetParent(group, false);
            outline.transform.localScale = scale * 1.08f;
            outline.transform.localPosition = position;
            MeshFilter outlineFilter = outline.AddComponent<MeshFilter>();
            outlineFilter.sharedMesh = mesh;
            outlineRenderer = outline.AddComponent<MeshRenderer>();
            outlineRenderer.sharedMaterial = GetQuestOutlineMaterial();
        }

        VisualPart visualPart = new VisualPart
        {
            group = group,
            renderer = renderer,
            outlineRenderer = outlineRenderer,
            role = role,
            usesShine = true
        };
        visualParts.Add(visualPart);
        return visualPart;
    }

    /// <summary>프리미티브에서 Collider 제거 (겹침 방지).</summary>
    private static void DestroyCollider(GameObject go)
    {
        Collider collider = go.GetComponent<Collider>();
        if (collider != null)
        {
            Destroy(collider);
        }
    }

    /// <summary>은백색 글린트 공유 Material 1개를 lazy 생성한다 (유리/외곽선/링마커 제외).</summary>
    private static Material GetQuestShineMaterial()
    {
        if (questShineMaterial != null)
        {
            return questShineMaterial;
        }

        // Prefers the custom shine shader and falls back to URP Lit with the same opaque settings.
        Shader shader = Shader.Find("EDGE/DropShine");
        if (shader == null)
        {
            shader = Shader.Find("Universal Render Pipeline/Lit");
        }

        questShineMaterial = new Material(shader)
        {
            name = "QuestSample_Shine_Shared"
        };
        questShineMaterial.enableInstancing = true;
        questShineMaterial.SetFloat("_Surface", 0f);
        questShineMaterial.SetOverrideTag("RenderType", "Opaque");
        questShineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        questShineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        questShineMaterial.SetInt("_ZWrite", 1);
        questShineMaterial.SetColor("_ShineColor", SilverShine);
        // Queue 2000 is the opaque geometry queue. Outlines at 1999 draw just before it, and glass
        // at 3000 draws after all opaque parts so the liquid shows through.
        questShineMaterial.renderQueue = 2000;
        return questShineMaterial;
    }

    /// <summary>반투명 유리(보틀 외피) Material 1개를 lazy 생성한다.</summary>
    private static Material GetQuestGlassMaterial()
    {
        if (questGlassMaterial != null)
        {
            return questGlassMaterial;
        }

        questGlassMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"))
        {
            name = "QuestSample_Glass_Shared"
        };
        questGlassMaterial.enableInstancing = true;
        // Transparency needs every setting here together: surface type 1, alpha blend factors,
        // ZWrite off and the transparent keyword.
        questGlassMaterial.SetFloat("_Surface", 1f);
        questGlassMaterial.SetOverrideTag("RenderType", "Transparent");
        questGlassMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        questGlassMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        questGlassMaterial.SetFloat("_ZWrite", 0f);
        questGlassMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        questGlassMaterial.renderQueue = 3000;
        return questGlassMaterial;
    }

    /// <summary>외곽선(앞면 컬링) Material 1개를 lazy 생성한다.</summary>
    private static Material GetQuestOutlineMaterial()
    {
        if (questOutlineMaterial != null)
        {
            return questOutlineMaterial;
        }

        questOutlineMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"))
        {
            name = "QuestSample_Outline_Shared"
        };
        questOutlineMaterial.enableInstancing = true;
        questOutlineMaterial.SetFloat("_Surface", 0f);
        questOutlineMaterial.SetOverrideTag("RenderType", "Opaque");
        questOutlineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        questOutlineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        questOutlineMaterial.SetInt("_ZWrite", 1);
        // Front-face culling is what turns the enlarged outline copy into a rim.
        questOutlineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Front);
        questOutlineMaterial.renderQueue = 1999;
        return questOutlineMaterial;
    }

    /// <summary>링 마커(구)용 Material을 lazy 생성한다. shader가 없으면 null을 반환해 호출부에서 분기.</summary>
    private static Material GetQuestRingMarkerMaterial()
    {
        if (questRingMarkerMaterial != null)
        {
            return questRingMarkerMaterial;
        }

        Shader shader = Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            // With no material, the markers keep the primitive's default material, because
            // BuildRingMarkers assigns only a non-null one.
            return null;
        }

        questRingMarkerMaterial = new Material(shader)
        {
            name = "QuestSample_RingMarker_Shared"
        };
        questRingMarkerMaterial.enableInstancing = true;
        questRingMarkerMaterial.EnableKeyword("_EMISSION");
        return questRingMarkerMaterial;
    }

    /// <summary>
    /// 풀에서 재사용할 때 위치/종류/물리 상태를 초기화하고 비주얼을 갱신한다.
    /// </summary>
    public void ReinitFromPool(Vector3 position, QuestSampleType type)
    {
        sampleType = type;
        // Starts 0.5 above the requested point. The random velocity gives up to ±1.2 sideways and
        // an upward speed between 2.0 and the configured bounce force (3.4 by default).
        transform.position = position + Vector3.up * 0.5f;
        // The rotation is reset so the ring counter-rotation in UpdateRingMarkers starts from
        // identity.
        transform.rotation = Quaternion.identity;
        isCollected = false;
        isMagneting = false;
        hasLanded = false;
        AcquirePlayer();
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float spawnBounceForce = balance != null ? balance.questSampleSpawnBounceForce : 3.4f;
        spawnVelocity = new Vector3(Random.Range(-1.2f, 1.2f), Random.Range(2.0f, spawnBounceForce),
                                    Random.Range(-1.2f, 1.2f));
        // On a fresh pickup with no visual yet, this call and SetShinePhase find no groups or
        // parts and do nothing.
        ApplySampleVisual();
        SetShinePhase(Random.value);
        // Resetting the cache forces the next UpdateGlow to apply the new type's colors.
        lastAppliedGlowPulse = float.MinValue;
    }

    /// <summary>풀에 꺼낼 때 외부 훅 (현재 비어있음).</summary>
    public void OnPoolSpawn() { }

/// <summary>풀에 반환될 때 외부 훅.</summary>
    public void OnPoolReturn()
    {
        // Stops Update and blocks Collect for a pickup that is going back to the pool.
        isCollected = true;
    }

    /// <summary>Update: 중력 낙하→바닥 스냅→회전/부유/글린트/링마커/자석 단계.</summary>
    private void Update()
    {
        if (isCollected) return;

        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float spinSpeed = balance != null ? balance.questSampleSpinSpeed : 220f;
        float bobSpeed = balance != null ? balance.questSampleBobSpeed : 2.2f;
        float bobHeight = balance != null ? balance.questSampleBobHeight : 0.16f;

        if (!hasLanded)
        {
            // Explicit Euler step. Example: an upward speed of 3 rises about 3² / (2 * 9.81) ≈
            // 0.46 before falling.
            spawnVelocity.y -= 9.81f * Time.deltaTime;
            transform.position += spawnVelocity * Time.deltaTime;
            float restHeight = GameBalanceConfig.Instance != null
                ? GameBalanceConfig.Instance.pickupRestHeight
                : 0.55f;
            // Lands when y reaches the rest height (0.55 by default). A spawn that starts below it
            // lands on its first frame.
            if (transform.position.y <= restHeight)
            {
                Vector3 p = transform.position;
                p.y = restHeight;
                transform.position = p;
                hasLanded = true;
                landTime = Time.time;
                basePosition = p;
            }
        }
        else if (!isMagneting)
        {
            // Measured from landTime, so sin starts at 0 and there is no jump at landing. Defaults
            // give a ±0.16 bob with a period of 2π / 2.2 ≈ 2.86 s.
            float bob = Mathf.Sin((Time.time - landTime) * bobSpeed) * bobHeight;
            transform.position = basePosition + Vector3.up * bob;
        }

        // Spinning continues during the fall and during the magnet pull.
        transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.World);
        // These three run every frame after movement, including before landing; UpdateMagnet
        // itself waits for hasLanded.
        UpdateGlow();
        UpdateRingMarkers();
        UpdateMagnet();
    }

    /// <summary>링 마커(작은 구)를 원형으로 생성하고 비활성 상태로 둔다.</summary>
    private void BuildRingMarkers()
    {
        if (ringMarkerRoot != null)
        {
            // Destroys a previous marker set if one exists, so a rebuild never leaves two rings.
            Destroy(ringMarkerRoot.gameObject);
            ringMarkerRoot = null;
        }

        GameObject rootGo = new GameObject("RingMarkers");
        rootGo.transform.SetParent(transform, false);
        rootGo.transform.localPosition = Vector3.zero;
        ringMarkerRoot = rootGo.transform;

        Material markerMaterial = GetQuestRingMarkerMaterial();
        ringMarkerRenderers = new Renderer[MAX_RING_MARKERS];

        for (int i = 0; i < MAX_RING_MARKERS; i++)
        {
            GameObject marker = UIHelper.CreatePrimitive(PrimitiveType.Sphere);
            marker.name = $"RingMarker_{i}";
            marker.transform.SetParent(ringMarkerRoot, false);
            marker.transform.localScale = Vector3.one * 0.075f;
            // Five markers sit 72° apart on a 0.30 radius ring, 0.05 below the root. For i = 1 the
            // position is (0.093, -0.05, 0.285).
            float angle = i / (float)MAX_RING_MARKERS * Mathf.PI * 2f;
            marker.transform.localPosition = new Vector3(Mathf.Cos(angle) * 0.30f, -0.05f, Mathf.Sin(angle) * 0.30f);

            Collider mc = marker.GetComponent<Collider>();
            if (mc != null) Destroy(mc);

            Renderer r = marker.GetComponent<Renderer>();
            if (markerMaterial != null) r.sharedMaterial = markerMaterial;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            int pickupsLayer = LayerMask.NameToLayer("Pickups");
            if (pickupsLayer >= 0) marker.layer = pickupsLayer;

            // Markers start hidden; UpdateRingMarkers shows one for each matching contract.
            marker.SetActive(false);
            ringMarkerRenderers[i] = r;
        }
    }

    /// <summary>본체 회전을 상쇄해 ringMarkerRoot를 잠근 뒤, 미완료이며 샘플 종류가 일치하는 계약마다 마커를 켠다.</summary>
    private void UpdateRingMarkers()
    {
        if (ringMarkerRenderers == null || ringMarkerRoot == null) return;

        // Cancels the root's local rotation so the marker ring does not spin with the bottle.
        ringMarkerRoot.localRotation = Quaternion.Inverse(transform.localRotation);

        // At the cap, every marker is hidden and contracts are not checked.
        if (ContractSystem.IsAtCap(sampleType))
        {
            for (int i = 0; i < MAX_RING_MARKERS; i++)
            {
                if (ringMarkerRenderers[i] != null)
                {
                    ringMarkerRenderers[i].gameObject.SetActive(false);
                }
            }
            return;
        }

        int active = 0;
        QuestSystem qs = QuestSystem.Instance;
        if (qs != null)
        {
            IReadOnlyList<ActiveContract> contracts = qs.ActiveContracts;
            // Stops after five matches, because there are only MAX_RING_MARKERS renderers.
            for (int i = 0; i < contracts.Count && active < MAX_RING_MARKERS; i++)
            {
                if (contracts[i].state == ContractState.Complete) continue;
                QuestDef? def = QuestSystem.GetQuestDef(contracts[i].questId);
                // Skips contracts whose definition is missing, that are kill-based, or that ask
                // for a different sample type.
                if (!def.HasValue || def.Value.killBased || def.Value.sampleType != sampleType) continue;

                Renderer r = ringMarkerRenderers[active];
                if (r != null)
                {
                    r.gameObject.SetActive(true);
                    Color c = def.Value.displayColor;
                    // Emission is 1.6 times the contract's display color, so the marker glows in
                    // that contract's color.
                    MaterialHelper.SetBaseAndEmission(r, c, c * 1.6f);
                }
                active++;
            }
        }

        // Hides the markers left over. Example: two matching contracts show markers 0 and 1 and
        // hide markers 2 to 4.
        for (int i = active; i < MAX_RING_MARKERS; i++)
        {
            if (ringMarkerRenderers[i] != null) ringMarkerRenderers[i].gameObject.SetActive(false);
        }
    }

    /// <summary>착지 후 플레이어 거리 체크 → 자석 범위 내 + cap 미가득이면 끌어당김, 수집 범위 도달 시 Collect.</summary>
    private void UpdateMagnet()
    {
        // No pull before landing, so the spawn arc always plays out.
        if (!hasLanded || playerTransform == null) return;

        if (ContractSystem.IsAtCap(sampleType))
        {
            // Clearing the flag at the cap stops the pull and lets the bob resume in Update.
            isMagneting = false;
            return;
        }

        GameBalanceConfig balance = GameBalanceConfig.Instance;
        float magnetRange = balance != null ? balance.questSampleMagnetRange : 2.0f;
        float magnetSpeed = balance != null ? balance.questSampleMagnetSpeed : 10f;
        float collectRange = balance != null ? balance.questSampleCollectRange : 0.65f;

        float dist = Vector3.Distance(transform.position, playerTransform.position);
        // Once the pull has started, it continues even if the distance grows past magnetRange.
        if (!isMagneting && dist >= magnetRange) return;

        // Already inside collect range: collect without moving.
        if (dist < collectRange) { Collect(); return; }

        isMagneting = true;
        // The returned distance is checked against collectRange, so collection happens on the same
        // frame the pickup arrives.
        float distNow = MagnetMover.Step(transform, playerTransform.position, magnetRange, magnetSpeed);
        if (distNow < collectRange) Collect();
    }

    /// <summary>샘플 1개 수집: 런 샘플 누적, 사운드 + 히트 이펙트 + 라벨 표시 + 풀 반환.</summary>
    private void Collect()
    {
        // Guards against counting twice when several paths reach Collect in one frame.
        if (isCollected) return;

        // Checked again here because UpdateMagnet and CollectByTap also call Collect.
        if (ContractSystem.IsAtCap(sampleType))
        {
            return;
        }

        // Set before any side effect, so a re-entrant call stops at the first guard.
        isCollected = true;

        if (QuestSystem.Instance != null)
        {
            QuestSystem.Instance.AddPendingRunSample(sampleType, 1);
        }

        ContractSystem.NotifySampleCollected(sampleType);

        Color labelColor;
        Color? topAccepted = GetTopActiveQuestColor(sampleType);
        // The label uses the first matching active quest's color, or the type's HUD color if there
        // is none. The text is the short label plus " +1".
        labelColor = topAccepted ?? GetHudColor(sampleType);
        string expandedLabel = InventoryKeys.ToQuestSampleShortLabel(sampleType) + " +1";
        DamageNumbers.SpawnSampleCollect(transform.position, expandedLabel, labelColor);

        if (HitEffectManager.Instance != null)
        {
            HitEffectManager.Instance.SpawnHit(transform.position + Vector3.up * 0.3f, HitEffectType.HealLeaves, 0.6f);
        }

        SFXManager.Instance?.Play(SFXType.StatLevelUp, 0.7f);

        // Returns to the pool when one exists; otherwise the object is destroyed.
        if (PoolManager.Instance != null)
        {
            PoolManager.Instance.ReturnQuestSample(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>코드에서 직접 수집 트리거할 때 사용.</summary>
    public void CollectByTap()
    {
        Collect();
    }

    /// <summary>Player 트리거 진입: cap이면 FULL 표시, 아니면 수집.</summary>
    private void OnTriggerEnter(Collider other)
    {
        if (isCollected)
        {
            return;
        }

        // Only colliders tagged Player count; anything else touching the trigger is ignored.
        if (!other.CompareTag("Player"))
        {
            return;
        }

        if (ContractSystem.IsAtCap(sampleType))
        {
            // At the cap, a FULL label appears and the pickup stays. Each new entry shows the
            // label again.
            DamageNumbers.SpawnStatUp(
                transform.position,
                InventoryKeys.ToQuestSampleShortLabel(sampleType) + " FULL");
            return;
        }

        Collect();
    }

    /// <summary>샘플 종류에 맞춰 비주얼 그룹 on/off + 파츠 색상 갱신.</summary>
    private void ApplySampleVisual()
    {
        // Returns when the visual is not built yet; BuildVisual calls this method again at its
        // end.
        if (slimeGroup == null || splitterGroup == null || bossGroup == null || dragonGroup == null)
        {
            return;
        }

        // Slime and Sporekin samples share the slime bottle and differ only in liquid and HUD
        // colors. A type with no case here leaves every group hidden.
        slimeGroup.gameObject.SetActive(
            sampleType == QuestSampleType.SlimeSample ||
            sampleType == QuestSampleType.SporekinSample);
        splitterGroup.gameObject.SetActive(sampleType == QuestSampleType.SplitterSample);
        bossGroup.gameObject.SetActive(sampleType == QuestSampleType.BossSlimeSample);
        dragonGroup.gameObject.SetActive(sampleType == QuestSampleType.DragonScale);

        Color liquidColor = GetLiquidColor(sampleType);
        Color outlineColor = GetHudColor(sampleType);
        for (int i = 0; i < visualParts.Count; i++)
        {
            VisualPart part = visualParts[i];
            // Parts in hidden groups are skipped and keep their old baseColor until their group is
            // shown again.
            if (part == null || part.renderer == null || !part.group.gameObject.activeSelf)
            {
                continue;
            }

            Color partColor = GetPartColor(part.role, liquidColor, outlineColor);
            part.baseColor = partColor;
            // A pulse of 1 gives a neutral glow until UpdateGlow applies the animated value.
            SetPartVisual(part, partColor, outlineColor, 1f);
        }
    }

    /// <summary>펄싱 값(0.78~1.22, 32단계 양자화)과 외곽선 색(cap이면 회색)을 산출해 변화가 있을 때만 파츠에 적용.</summary>
    private void UpdateGlow()
    {
        // The raw pulse moves between 0.78 and 1.22 with a period of 2π / 4.5 ≈ 1.40 s. It is
        // based on Time.time, so all pickups pulse together.
        float rawPulse = 1f + Mathf.Sin(Time.time * 4.5f) * 0.22f;
        // Snapping to 1/32 steps lets frames repeat a value. Example: raw 1.10 gives 35.2, rounded
        // to 35, so the pulse is 35/32 = 1.09375.
        float pulse = Mathf.Round(rawPulse * 32f) / 32f;

        Color outlineColor;
        if (ContractSystem.IsAtCap(sampleType))
        {
            outlineColor = DimGreyAtCap;
        }
        else
        {
            Color? topAccepted = GetTopActiveQuestColor(sampleType);
            outlineColor = topAccepted ?? GetHudColor(sampleType);
        }

        // Steps are 1/32 ≈ 0.031 apart, far above 0.004, so any change of step or of outline color
        // reapplies the colors.
        if (Mathf.Abs(pulse - lastAppliedGlowPulse) < 0.004f && outlineColor == lastAppliedOutlineColor)
        {
            return;
        }

        lastAppliedGlowPulse = pulse;
        lastAppliedOutlineColor = outlineColor;

        for (int i = 0; i < visualParts.Count; i++)
        {
            VisualPart part = visualParts[i];
            if (part == null || part.renderer == null || !part.group.gameObject.activeSelf)
            {
                continue;
            }

            // Reuses the baseColor stored by ApplySampleVisual; only the pulse and the outline
            // color change here.
            SetPartVisual(part, part.baseColor, outlineColor, pulse);
        }
    }

    /// <summary>미완료이며 처치형이 아닌 계약 중 해당 sampleType을 요구하는 첫 퀘스트의 displayColor를 반환.</summary>
    private static Color? GetTopActiveQuestColor(QuestSampleType sampleType)
    {
        QuestSystem qs = QuestSystem.Instance;
        if (qs == null)
        {
            return null;
        }

        IReadOnlyList<ActiveContract> contracts = qs.ActiveContracts;
        // Contracts are checked in list order, so the first matching contract decides the color.
        for (int i = 0; i < contracts.Count; i++)
        {
            if (contracts[i].state == ContractState.Complete)
            {
                continue;
            }

            QuestDef? def = QuestSystem.GetQuestDef(contracts[i].questId);
            if (def.HasValue && !def.Value.killBased && def.Value.sampleType == sampleType)
            {
                return def.Value.displayColor;
            }
        }

        return null;
    }

    /// <summary>role별 renderer에 base + emission color 적용 (Glass와 그 외 분기 + Outline).</summary>
    private void SetPartVisual(VisualPart part, Color partColor, Color outlineColor, float pulse)
    {
        if (part.role == SamplePartRole.Glass)
        {
            // Glass takes only its base color, and shine intensity is forced to 0.
            MaterialHelper.SetBaseColor(part.renderer, partColor);
            MaterialHelper.SetFloat(part.renderer, ShineIntensityID, 0f);
        }
        else
        {
            // Emission is blended 35% toward silver, then scaled by the pulse for shining parts or
            // fixed at 0.45 for the rest. Example: the cork gets lerp(CorkColor, SilverShine,
            // 0.35) * 0.45 and shine intensity 0.35.
            Color emission = Color.Lerp(partColor, SilverShine, 0.35f) * (part.usesShine ? pulse : 0.45f);
            MaterialHelper.SetBaseAndEmission(part.renderer, partColor, emission);
            MaterialHelper.SetFloat(part.renderer, ShineIntensityID, part.usesShine ? 0.95f : 0.35f);
        }

        if (part.outlineRenderer != null)
        {
            // Outline emission is 75% of the outline color, which is the HUD color, the quest
            // color or grey at the cap.
            MaterialHelper.SetBaseAndEmission(part.outlineRenderer, outlineColor, outlineColor * 0.75f);
            MaterialHelper.SetFloat(part.outlineRenderer, ShineIntensityID, 0f);
        }
    }

    /// <summary>SamplePartRole별 색상 분기 (Glass/Cork는 고정 색, Accent는 외곽선 색, Liquid/Scale은 액체 색).</summary>
    private Color GetPartColor(SamplePartRole role, Color liquidColor, Color outlineColor)
    {
        switch (role)
        {
            case SamplePartRole.Glass:
                return GlassColor;
            case SamplePartRole.Cork:
                return CorkColor;
            case SamplePartRole.Accent:
                return outlineColor;
            case SamplePartRole.Scale:
                return liquidColor;
            // Liquid falls to this default and, like Scale, takes the liquid color.
            default:
                return liquidColor;
        }
    }

    /// <summary>QuestSampleType별 액체 색상.</summary>
    private Color GetLiquidColor(QuestSampleType type)
    {
        switch (type)
        {
            case QuestSampleType.SplitterSample:
                return new Color(0.26f, 0.92f, 0.92f, 1f);
            case QuestSampleType.SporekinSample:
                return new Color(0.62f, 0.42f, 0.96f, 1f);
            case QuestSampleType.BossSlimeSample:
                return new Color(0.16f, 0.72f, 0.28f, 1f);
            case QuestSampleType.DragonScale:
                return new Color(1f, 0.18f, 0.1f, 1f);
            default:
                // The default case covers SlimeSample and any type without its own case.
                return new Color(0.25f, 0.95f, 0.35f, 1f);
        }
    }

    /// <summary>QuestSampleType별 HUD 색상 팔레트.</summary>
    private Color GetHudColor(QuestSampleType type)
    {
        GameBalanceConfig balance = GameBalanceConfig.Instance;
        switch (type)
        {
            case QuestSampleType.SplitterSample:
                return balance != null
                    ? balance.questHudSplitterColor
                    : new Color(0.45f, 0.95f, 1f, 1f);
            case QuestSampleType.SporekinSample:
                // Sporekin has no config field and always uses this fixed color.
                return new Color(0.74f, 0.56f, 1f, 1f);
            case QuestSampleType.BossSlimeSample:
                return balance != null
                    ? balance.questHudBossColor
                    : new Color(1f, 0.78f, 0.32f, 1f);
            case QuestSampleType.DragonScale:
                return balance != null
                    ? balance.questHudDragonColor
                    : new Color(1f, 0.32f, 0.18f, 1f);
            default:
                // The default case covers SlimeSample and any type without its own case.
                return balance != null
                    ? balance.questHudSlimeColor
                    : new Color(0.55f, 1f, 0.4f, 1f);
        }
    }

    /// <summary>글린트 위상(0~1)을 모든 shine 파츠 renderer에 분산 대입해 반짝임 동기화를 깬다.</summary>
    private void SetShinePhase(float phase)
    {
        int count = 0;
        for (int i = 0; i < visualParts.Count; i++)
        {
            VisualPart part = visualParts[i];
            // Counts shining parts across all groups, including hidden ones, because this check
            // does not look at activeSelf.
            if (part == null || part.renderer == null || !part.usesShine)
            {
                continue;
            }

            // Each shining part is offset 0.17 further. Example: a phase of 0.5 gives 0.5, 0.67,
            // 0.84 and so on, and values can pass 1.
            MaterialHelper.SetFloat(part.renderer, "_ShinePhaseOffset", phase + count * 0.17f);
            count++;
        }
    }

    /// <summary>외부용 spawn 진입점: PoolManager 풀에서 꺼내 위치/종류 초기화, 없으면 폴백.</summary>
    public static void SpawnAt(Vector3 position, QuestSampleType type)
    {
        // None never spawns anything.
        if (type == QuestSampleType.None) return;
        if (PoolManager.Instance != null)
        {
            var obj = PoolManager.Instance.GetQuestSample();
            if (obj != null)
            {
                var sp = obj.GetComponent<EnemySamplePickup>();
                // Reinitialized before SetActive, so Start on first activation builds the visual
                // for the new type.
                sp.ReinitFromPool(position, type);
                obj.SetActive(true);
                return;
            }
        }
        // The fallback adds the component directly; Awake runs at once. ReinitFromPool then sets
        // the type before any parts exist, and Start builds and colors them later.
        var go = new GameObject("EnemySamplePickup");
        var p = go.AddComponent<EnemySamplePickup>();
        p.ReinitFromPool(position, type);
    }
}
