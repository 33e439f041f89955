/*
 * Entry point of the BepInEx plugin. It creates a config toggle, applies the Harmony patches and
 * hooks scene events so RouletteManager's state and corner HUD follow the player between scenes.
 * Every scene load or unload first clears wave effects. Menu-like scenes then wipe all state and
 * the HUD, while other scenes show a HUD message that depends on whether a detour level is running
 * or a return wave is pending.
 */
using System;
using BepInEx;
using HarmonyLib;
using PluginConfig.API;
using PluginConfig.API.Fields;
using UnityEngine.SceneManagement;

namespace CyberGrindRoulette
{
    [BepInPlugin("com.custom.cybergrindroulette", "Cyber Grind Roulette", "3.5.0")]
    [BepInDependency("com.eternalUnion.pluginConfigurator", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        public static PluginConfigurator Config;
        public static BoolField EnableLayerDetoursField;

        void Awake()
        {
            Instance = this;
            SetupConfig();
            // PatchAll applies every Harmony patch class in this assembly.
            new Harmony("com.custom.cybergrindroulette").PatchAll();
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            Logger.LogInfo("Cyber Grind Roulette 3.5.0 loaded!");
        }

        void SetupConfig()
        {
            Config = PluginConfigurator.Create("Cyber Grind Roulette", "com.custom.cybergrindroulette");
            // The toggle defaults to true, and "enable_layer_detours" is the key under which its
            // value is stored.
            EnableLayerDetoursField = new BoolField(Config.rootPanel, "Дополнительные уровни (каждая 5-я волна)", "enable_layer_detours", true);
        }

        void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            // Unhooking the events before resetting stops a late scene event from rebuilding state
            // after teardown.
            RouletteManager.ResetAll(true);
            RouletteManager.DestroyCornerHud();
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            RouletteManager.ResetWaveEffectsOnly();

            string name = scene.name ?? "";
            // The match is on substrings and ignores case, so a scene named "Intro" or "Bootstrap"
            // counts as a menu and resets everything.
            bool isMenu = name == "Main Menu"
                || name.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Intro", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Bootstrap", StringComparison.OrdinalIgnoreCase) >= 0;
            if (isMenu)
            {
                RouletteManager.ResetAll(true);
                RouletteManager.DestroyCornerHud();
                return;
            }

            // An active detour takes precedence over a pending return wave.
            if (RouletteManager.IsInLayerDetour)
                RouletteManager.SetCornerHud("ВОЛНА " + RouletteManager.DetourReplacingWave + ": " + RouletteManager.CurrentDetourStageTitle + " (" + RouletteManager.CurrentDetourLevelDisplay + ")", "ПРОЙДИ УРОВЕНЬ ДО КОНЦА, ЧТОБЫ ВЕРНУТЬСЯ В КИБЕРГРИНД НА ВОЛНУ " + RouletteManager.PendingStartWave, true);
            else if (RouletteManager.PendingStartWave > 0)
                RouletteManager.SetCornerHud("ВОЗВРАТ В КИБЕРГРИНД: ВОЛНА " + RouletteManager.PendingStartWave, "ПРЫГАЙ НА АРЕНУ, ЧТОБЫ ПРОДОЛЖИТЬ ЗАБЕГ", true);
            else RouletteManager.DestroyCornerHud();
        }

        void OnSceneUnloaded(Scene scene)
        {
            RouletteManager.ResetWaveEffectsOnly();
        }
    }
}
