/*
 * Holds one skin's data as a ScriptableObject asset: identity and shop text, model prefab,
 * animator settings, silhouette material, spawn transform and unlock terms. CharacterSkinManager
 * loads it by id from the CharacterSkins Resources folder and spawns modelPrefab under the
 * player's visual anchor.
 */
using UnityEngine;

/// <summary>
/// Data-driven definition of a playable character skin. One SO per skin, stored in
/// Resources/CharacterSkins/&lt;id&gt;.asset so runtime systems can discover them without a hardcoded
/// registry.
/// </summary>
[CreateAssetMenu(fileName = "NewCharacterSkin", menuName = "EDGE:Survive/Character Skin Definition")]
public class CharacterSkinDef : ScriptableObject
{
    [Header("Identity")]
    [Tooltip("Lowercase, underscores only. Used as the Resources filename and PlayerPrefs key.")]
    public string id = "";
    /// <summary>
    /// When empty, EquipSkin names the spawned model after id instead.
    /// </summary>
    public string displayName = "";
    [TextArea] public string flavor = "";
    public Sprite icon;

    [Header("Visual")]
    [Tooltip("FBX (or prefab) to instantiate as the visual child of the player. Must contain an Animator-compatible hierarchy.")]
    public GameObject modelPrefab;

    /// <summary>
    /// If null, EquipSkin keeps whatever controller the model's Animator already has.
    /// </summary>
    [Tooltip("Animator controller that drives this skin. For humanoid skins, the shared HumanoidLocomotion controller is the default.")]
    public RuntimeAnimatorController controller;

    [Tooltip("Override the Animator Avatar. Leave null to use whatever the FBX import assigned on the modelPrefab.")]
    public Avatar avatarOverride;

    [Header("See-through silhouette")]
    [Tooltip("Material using EDGE/DitherSilhouette shader. Applied to every renderer on the skin so the character dithers through walls/objects when occluded. Leave null to disable silhouette for this skin.")]
    public Material ditherSilhouetteMaterial;

    /// <summary>
    /// EquipSkin copies these three values onto the spawned model after parenting it to the anchor.
    /// </summary>
    [Header("Local transform (applied on spawn)")]
    public Vector3 localPosition = Vector3.zero;
    public Vector3 localEulerAngles = Vector3.zero;
    public Vector3 localScale = Vector3.one;

    [Header("Shop / Unlock")]
    [Tooltip("Cost in Crystal Cores. 0 for starter skins.")]
    public int unlockCost = 0;
    /// <summary>
    /// At startup a saved skin without this flag is swapped for the default skin.
    /// </summary>
    [Tooltip("If true, no purchase required. Starter skins and gift skins use this.")]
    public bool unlockedByDefault = false;
}
