/*
 * Adds a BENCHMARK button to the game's main menu through a Harmony postfix on MenuManager.Start.
 * The postfix builds a full-screen holder under the menu's root canvas and attaches this component
 * with a reference to the menu. It then builds the button inside that holder, and a click calls
 * BenchUi.Open. Each LateUpdate hides the button while the menu buttons are not visible, while the
 * host settings screen is up, or while the benchmark UI or runner is active.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BelmeNia
{
    /// <summary>Orange BENCHMARK button in the main menu.</summary>
    internal sealed partial class MenuButton : MonoBehaviour
    {
        static readonly Color Orange = new(1f, 0.42f, 0.13f);
        static readonly Color Border = new(0.72f, 0.05f, 0.04f);

        MenuManager _menu;
        GameObject _button;

        [HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyPostfix]
        static void OnMenuStart(MenuManager __instance)
        {
            try
            {
                // Skips the init scene and menus without a button container, so only a real main
                // menu gets a button.
                if (__instance == null || __instance.isInitScene || __instance.menuButtons == null)
                    return;
                var canvas = __instance.menuButtons.GetComponentInParent<Canvas>();
                if (canvas == null)
                    return;

                var go = new GameObject("BelmeNia MenuButton", typeof(RectTransform));
                go.transform.SetParent(canvas.rootCanvas.transform, false);
                Ui.Stretch((RectTransform)go.transform);
                var mb = go.AddComponent<MenuButton>();
                mb._menu = __instance;

                // The first TMP_Text under the menu buttons, inactive ones included, supplies the
                // label font and seeds the shared Ui.Font only while that is still unset.
                var bacon = __instance.menuButtons.GetComponentInChildren<TMP_Text>(true);
                if (bacon != null && Ui.Font == null)
                    Ui.Font = bacon.font;
                mb.BuildButton(bacon != null ? bacon.font : Ui.Font);
            }
            catch (Exception e)
            {
                // Any failure is logged as a warning and leaves the menu without a button; the
                // exception never escapes MenuManager.Start.
                Plugin.Log.LogWarning("MenuButton failed: " + e.Message);
            }
        }

        void BuildButton(TMP_FontAsset font)
        {
            _button = new GameObject("BenchButton", typeof(RectTransform));
            _button.transform.SetParent(transform, false);
            var rt = (RectTransform)_button.transform;
            // With pivot and anchors at the top-right corner, anchoredPosition is an offset from
            // that corner; the button sits lower when the plugin key checked below is loaded.
            rt.pivot = new Vector2(1f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
            bool gameRules = BepInEx.Bootstrap.Chainloader.PluginInfos
                .ContainsKey("bacontranslations");
            rt.anchoredPosition = new Vector2(-10f, gameRules ? -42f : -8f);

            // The layout group and ContentSizeFitter size the button to its label plus padding,
            // not to a fixed rect.
            var hg = _button.AddComponent<HorizontalLayoutGroup>();
            hg.padding = new RectOffset(8, 10, 4, 4);
            hg.spacing = 6f;
            hg.childAlignment = TextAnchor.MiddleLeft;
            hg.childControlWidth = hg.childControlHeight = true;
            hg.childForceExpandWidth = hg.childForceExpandHeight = false;

            var fit = _button.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var btn = _button.AddComponent<Button>();
            btn.targetGraphic = _button.AddComponent<Image>();
            btn.onClick.AddListener(BenchUi.Open);

            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(_button.transform, false);
            var label = labelGo.AddComponent<TextMeshProUGUI>();
            if (font != null) label.font = font;
            label.text = "> BENCHMARK";
            label.fontSize = 14.5f;
            label.color = Orange;
            // Disabled so clicks reach the Image that serves as the button's targetGraphic.
            label.raycastTarget = false;

            var outline = _button.AddComponent<Outline>();
            outline.effectColor = Border;
            outline.effectDistance = new Vector2(1f, -1f);

            var colors = btn.colors;
            colors.normalColor = new Color(0.16f, 0.035f, 0.02f, 1f);
            colors.selectedColor = colors.highlightedColor = new Color(0.36f, 0.11f, 0.04f, 1f);
            colors.pressedColor = Orange;
            colors.colorMultiplier = 1f;
            btn.colors = colors;
        }

        void LateUpdate()
        {
            if (_button == null) return;
            // All conditions are rechecked every frame; a destroyed menu or a missing button
            // container also hides the button.
            bool show = _menu != null && _menu.menuButtons != null
                        && _menu.menuButtons.activeInHierarchy
                        && (_menu.HostSettingsScreen == null
                            || !_menu.HostSettingsScreen.activeInHierarchy)
                        && !BenchUi.IsOpen && !BenchRunner.Running;
            // SetActive is called only when the visibility actually changes.
            if (_button.activeSelf != show) _button.SetActive(show);
        }
    }
}
