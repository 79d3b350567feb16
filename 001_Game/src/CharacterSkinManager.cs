using UnityEngine;

/// <summary>
/// Runtime character-skin system: loads CharacterSkinDef assets from Resources/CharacterSkins,
/// swaps the visual child on the player, persists the choice in PlayerPrefs, and fires a
/// change event so unlock/equip UI can react.
/// </summary>
public class CharacterSkinManager : MonoBehaviour
{
    public static CharacterSkinManager Instance { get; private set; }

    private Material _ditherMaterial;
    private bool _ditherResolved;

    /// <summary>
    /// Shared ditherSilhouetteMaterial. If no material is set, falls back to
    /// Resources.Load("DitherBlue") once and caches the result.
    /// </summary>
    public Material DitherMaterial
    {
        get
        {
            // The resolved flag makes the load happen once, so a missing DitherBlue asset is not
            // looked up again each time.
            if (!_ditherResolved && _ditherMaterial == null)
            {
                _ditherMaterial = Resources.Load<Material>("DitherBlue");
                _ditherResolved = true;
            }
            return _ditherMaterial;
        }
        set
        {
            _ditherMaterial = value;
            // Setting a value, null included, marks the material resolved so the Resources
            // fallback is never used afterward.
            _ditherResolved = true;
        }
    }

    private const string PlayerPrefsEquippedKey = "edgesurvive_equipped_skin";
    private const string DefaultSkinId = "pipi";
    private const string ResourcesFolder = "CharacterSkins";

    private static readonly string[] LegacyVisualChildNames = new string[]
    {
        "TreeFox3Model",
        "YBotModel",
        "Scout1Model",
        "Base Knight",
        "BaseKnight10kModel",
    };

    public CharacterSkinDef CurrentSkin { get; private set; }
    public Animator CurrentAnimator { get; private set; }
    public event System.Action<CharacterSkinDef> OnSkinChanged;

    private Transform visualAnchor;
    private GameObject currentInstance;
    private bool suppressServerSync;

    private void Awake()
    {
        // Only the first instance stays; later duplicates destroy their whole GameObject, not just
        // this component.
        if (Instance != null && Instance != this) { Destroy(gameObject); return; }
        Instance = this;
    }

    private void Start()
    {
        BootstrapOnPlayer();
    }

    /// <summary>
    /// Apply a skin by id. Returns false if the id does not resolve to a loaded asset.
    /// </summary>
    public bool EquipSkinById(string id)
    {
        CharacterSkinDef skin = LoadSkin(id);
        if (skin == null) return false;
        EquipSkin(skin);
        return true;
    }

    /// <summary>
    /// Called by WalletManager after server auth. Swaps skin to match server-owned state WITHOUT
    /// writing back to server (avoids an equip_skin ping-pong on login).
    /// </summary>
    public void SetEquippedSkinFromServer(string skinId)
    {
        if (string.IsNullOrEmpty(skinId)) return;
        // An unknown server id falls back to the default skin instead of leaving the current one.
        CharacterSkinDef skin = LoadSkin(skinId) ?? LoadSkin(DefaultSkinId);
        if (skin == null) return;
        // Skip if already current — avoids needless model destroy/re-instantiate on login
        if (CurrentSkin != null && CurrentSkin.id == skin.id) return;
        // The flag is reset in finally so an exception during equip cannot leave server sync
        // switched off.
        suppressServerSync = true;
        try { EquipSkin(skin); }
        finally { suppressServerSync = false; }
    }

    /// <summary>
    /// Destroy the current visual child and instantiate the given skin's model under the player's
    /// visual anchor, then apply the skin's Animator controller. Persists the choice in PlayerPrefs
    /// and — if authenticated — also pushes it to the server via equip_skin.
    /// </summary>
    public void EquipSkin(CharacterSkinDef skin)
    {
        if (skin == null) return;

        // Equip can run before Start found the player; bootstrap then equips the saved skin and this
        // call replaces it.
        if (visualAnchor == null)
        {
            BootstrapOnPlayer();
            if (visualAnchor == null) return;
        }

        if (skin.modelPrefab == null)
        {
            return;
        }

        if (currentInstance != null)
        {
            Destroy(currentInstance);
        }

        // The old model is destroyed at end of frame, so for the rest of this frame both models
        // are under the anchor.
        currentInstance = Object.Instantiate(skin.modelPrefab, visualAnchor);
        currentInstance.name = string.IsNullOrEmpty(skin.displayName) ? skin.id : skin.displayName;
        Transform t = currentInstance.transform;
        t.localPosition = skin.localPosition;
        t.localEulerAngles = skin.localEulerAngles;
        t.localScale = skin.localScale;

        Animator animator = currentInstance.GetComponent<Animator>();
        if (animator == null)
        {
            animator = currentInstance.AddComponent<Animator>();
        }
        if (skin.controller != null)
        {
            animator.runtimeAnimatorController = skin.controller;
        }
        if (skin.avatarOverride != null)
        {
            animator.avatar = skin.avatarOverride;
        }
        // Root motion is off so the player controller, not the animation, moves the character.
        animator.applyRootMotion = false;
        CurrentAnimator = animator;

        // Set all skin children to the Allies layer so turret raycasts (enemies only) skip skin geometry
        int allyLayer = LayerMask.NameToLayer("Allies");
        // NameToLayer returns -1 when the layer is missing; the layer change is then skipped
        // rather than failing.
        if (allyLayer != -1)
        {
            Transform[] allTransforms = currentInstance.GetComponentsInChildren<Transform>(true);
            foreach (Transform tr in allTransforms)
            {
                tr.gameObject.layer = allyLayer;
            }
        }
        // Mark the skin mesh as a telegraph occluder.
        MaterialHelper.MarkTelegraphOccluder(currentInstance);

        CurrentSkin = skin;
        // Saved even during a server-driven equip, so the local choice follows the server state.
        PlayerPrefs.SetString(PlayerPrefsEquippedKey, skin.id);
        OnSkinChanged?.Invoke(skin);

        if (!suppressServerSync && WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated)
        {
            SupabaseClient.EquipSkinAsync(skin.id);
        }
    }

    public CharacterSkinDef LoadSkin(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        return Resources.Load<CharacterSkinDef>(ResourcesFolder + "/" + id);
    }

    public CharacterSkinDef[] LoadAllSkins()
    {
        return Resources.LoadAll<CharacterSkinDef>(ResourcesFolder);
    }

    /// <summary>
    /// Equips the locally saved skin at startup when it is free, else the default; the server skin
    /// may be applied later by another caller.
    /// </summary>
    private void BootstrapOnPlayer()
    {
        Transform player = FindPlayer();
        if (player == null) return;

        CleanupLegacyVisuals(player);
        visualAnchor = EnsureVisualAnchor(player);

        // A saved skin that must be bought waits for the server's equipped skin, as ownership is
        // only known after sign-in.
        CharacterSkinDef initial = LoadSkin(PlayerPrefs.GetString(PlayerPrefsEquippedKey, DefaultSkinId));
        if (initial == null || !initial.unlockedByDefault) initial = LoadSkin(DefaultSkinId);
        if (initial == null) return;

        EquipSkin(initial);
    }

    private static Transform FindPlayer()
    {
        if (PlayerController3D.Instance != null)
            return PlayerController3D.Instance.transform;

        GameObject obj = GameObject.FindGameObjectWithTag("Player");
        return obj != null ? obj.transform : null;
    }

    private static void CleanupLegacyVisuals(Transform player)
    {
        // Iterates backward while destroying children, as removal may shift indices.
        for (int i = player.childCount - 1; i >= 0; i--)
        {
            Transform child = player.GetChild(i);
            string name = child.gameObject.name;
            for (int j = 0; j < LegacyVisualChildNames.Length; j++)
            {
                if (name == LegacyVisualChildNames[j])
                {
                    Object.Destroy(child.gameObject);
                    break;
                }
            }
        }
    }

    private static Transform EnsureVisualAnchor(Transform player)
    {
        // Reuses an existing anchor so repeated bootstraps do not stack anchors on the player.
        Transform existing = player.Find("CharacterVisualAnchor");
        if (existing != null) return existing;

        GameObject go = new GameObject("CharacterVisualAnchor");
        go.transform.SetParent(player, false);
        return go.transform;
    }
}
