/*
 * Starts the plugin: Awake sets up logging, settings and folders, applies the Harmony patches, and
 * creates a hidden persistent object whose BenchHost ticks the runner, HUD and UI each frame. Each
 * MainMenu load refreshes the moon catalog before it notifies the runner.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BelmeNia
{
    [BepInPlugin(Guid, "BelmeNia", Version)]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "belmenia";
        internal const string Version = "1.0.0";
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        void Awake()
        {
            Log = Logger;
            Instance = this;
            Settings.Bind(Config);
            ReportStore.EnsureFolders();
            BenchRunner.CleanupTempSave();

            var harmony = new Harmony(Guid);
            try
            {
                // Patched alone in its own try, so a failed menu patch is only logged, and
                // BenchPatches and the host are still set up.
                harmony.CreateClassProcessor(typeof(MenuButton)).Patch();
            }
            catch (Exception e)
            {
                Log.LogWarning("MenuButton patch failed: " + e.Message);
            }
            BenchPatches.Register(harmony);

            var host = new GameObject("BelmeNia");
            // Hidden and kept across scene loads, so the per-frame ticks continue from menu into
            // game.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            host.AddComponent<BenchHost>();

            SceneManager.sceneLoaded += (scene, _) =>
            {
                if (scene.name == "MainMenu")
                {
                    MoonCatalog.Refresh();
                    BenchRunner.OnMainMenuLoaded();
                }
            };

            Log.LogInfo($"BelmeNia {Version} loaded (press {Settings.Hotkey.Value} or click BENCHMARK in Main Menu)");
        }

        void OnApplicationQuit() => BenchRunner.CleanupTempSave();
    }

    internal sealed class BenchHost : MonoBehaviour
    {
        internal static BenchHost Instance;

        void Awake() { Instance = this; }

        void Update()
        {
            BenchRunner.Tick();
            BenchHud.Tick();
            BenchUi.Tick();
        }
    }
}
