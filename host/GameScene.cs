// The start's scene: Unity would load these root objects from the game's scene file, which is not written. Only
// the objects the code finds and nothing creates, with only the values an inspector would set.
using LANTALOR.Upscaling.Framework;
using UnityEngine;
using UnityEngine.UI;

public static class GameScene
{
    public static void Build()
    {
        var hud = Root("UICanvas", typeof(RectTransform));
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        hud.AddComponent<CanvasScaler>();
        hud.AddComponent<GraphicRaycaster>();

        var camera = Root("Main Camera");
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.AddComponent<IsometricCameraFollow>();
        camera.AddComponent<LANTALORUpscaler>();

        var gameManager = Root("GameManager");
        gameManager.AddComponent<GameManager>();
        Root("TitleScreen").AddComponent<TitleScreen>();

        var player = Root("Player");
        player.tag = "Player";
        player.transform.position = new Vector3(0f, 1f, -6f);
        player.AddComponent<CharacterController>();
        player.AddComponent<PlayerController3D>();
        player.AddComponent<PlayerHealth>();
        player.AddComponent<PlayerStats>();
        player.AddComponent<OmniChargeController>();

        var tree = Root("Tree");
        tree.AddComponent<TreeHealth>();
        tree.AddComponent<TreeHealingVFX>();

        Root("WaveManager").AddComponent<WaveManager>();
        Root("ExperienceSystem").AddComponent<ExperienceSystem>();
        Root("PerkManager").AddComponent<PerkManager>();
        Root("LevelUpUI").AddComponent<LevelUpUI>();
        Root("AttackSlotUI").AddComponent<AttackSlotUI>();
        Root("AttackSlotManager").AddComponent<AttackSlotManager>();
        Root("ResourceManager").AddComponent<ResourceManager>();
        Root("RunHUD").AddComponent<RunHUD>();
        Root("MusicPlayer").AddComponent<Game.View.Audio.MusicPlayer>();
        Root("DamageNumbers").AddComponent<DamageNumbers>();
        // The slime prefab that hunters and splitters are made from, a Unity asset the first commit does not hold.
        Resources.RegisterPlaceholder("Enemies/GreenSlime", WaveManager.CreateHunterPrefab);

        // Unity wakes a loaded scene's objects together, GameManager first by its execution order; here the
        // roots were built inactive and wake in that order.
        foreach (var root in new[] { hud, camera, gameManager })
        {
            root.SetActive(true);
        }
        foreach (var go in built)
        {
            go.SetActive(true);
        }
        built.Clear();
    }

    static readonly System.Collections.Generic.List<GameObject> built = new System.Collections.Generic.List<GameObject>();

    static GameObject Root(string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.SetActive(false);
        built.Add(go);
        return go;
    }
}
