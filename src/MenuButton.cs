/*
 * A Harmony postfix on MenuManager.Start places a stretched overlay under the menu's topmost
 * canvas and attaches this component to it. It then builds a top-right button whose click opens
 * BenchUi. A layout group and a content size fitter size the button to its label. Every LateUpdate
 * shows or hides it based on the menu's state and the bench screen and runner flags. A failure
 * during setup is logged as a warning and does not throw.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BelmeNia
{
    // Main-menu entry point: a self-sized pill at the canvas top-right, found through the menu's own Canvas,
    // with its label in the game's font.
    internal sealed partial class MenuButton : MonoBehaviour
    {
        private static readonly Color Orange = new Color(1.00f, 0.42f, 0.13f);
        private static readonly Color Border = new Color(0.72f, 0.05f, 0.04f);

        /// <summary>
        /// Set by OnMenuStart right after AddComponent; LateUpdate reads it every frame.
        /// </summary>
        private MenuManager _menu;
        private GameObject _button;

        [HarmonyPatch(typeof(MenuManager), "Start")]
        [HarmonyPostfix]
        private static void OnMenuStart(MenuManager __instance)
        {
            try
            {
                // Skips the init scene and any menu that has no button row to anchor to.
                if (__instance == null || __instance.isInitScene || __instance.menuButtons == null) return;
                var rootCanvas = __instance.menuButtons.GetComponentInParent<Canvas>();
                if (rootCanvas == null) return;

                // A pass-through overlay so the button spans the canvas and its corner offset is the canvas's.
                var overlayGo = new GameObject("BelmeNia MenuButton", typeof(RectTransform));
                // Parenting to rootCanvas, the topmost canvas, means a nested canvas around the
                // button row does not limit the overlay.
                overlayGo.transform.SetParent(rootCanvas.rootCanvas.transform, false);
                Ui.Stretch((RectTransform)overlayGo.transform);
                var mb = overlayGo.AddComponent<MenuButton>();
                mb._menu = __instance;

                // Use the font of the game's own menu buttons.
                var menuLabel = __instance.menuButtons.GetComponentInChildren<TMP_Text>(true);
                // Inactive children are searched too; if no text component is found, Ui.Font is
                // used.
                mb.BuildButton(menuLabel != null ? menuLabel.font : Ui.Font);
            }
            catch (Exception e) { Plugin.Log.LogWarning("MenuButton failed: " + e.Message); }
        }

        private void BuildButton(TMP_FontAsset font)
        {
            _button = new GameObject("BenchButton", typeof(RectTransform));
            _button.transform.SetParent(transform, false);
            var rt = (RectTransform)_button.transform;
            // Anchors and pivot at the top-right corner make anchoredPosition an inward offset:
            // (-10, -8) is 10 units left of and 8 units below the corner.
            rt.pivot = rt.anchorMax = rt.anchorMin = new Vector2(1f, 1f);
            bool translations = Chainloader.PluginInfos.ContainsKey("bacontranslations"); // their button sits at -8
            // -42 drops the button below the other plugin's button when that plugin is installed.
            rt.anchoredPosition = new Vector2(-10f, translations ? -42f : -8f);

            var layout = _button.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(8, 10, 4, 4);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            // The layout group drives the label's size and the fitter drives the button's, so the
            // pill is the label's preferred size plus the padding of 8 left, 10 right and 4 above
            // and below.
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var fitter = _button.AddComponent<ContentSizeFitter>();
            fitter.horizontalFit = fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var btn = _button.AddComponent<Button>();
            // The Image is the graphic that the Button's ColorBlock tints for each state.
            btn.targetGraphic = _button.AddComponent<Image>();
            btn.onClick.AddListener(BenchUi.Open);

            var labelGo = new GameObject("Label", typeof(RectTransform));
            labelGo.transform.SetParent(_button.transform, false);
            var text = labelGo.AddComponent<TextMeshProUGUI>();
            if (font != null) text.font = font;
            text.text = "> BENCHMARK";
            text.fontSize = 14.5f;
            text.color = Orange;
            // With raycasts off, the label does not intercept clicks meant for the button's Image.
            text.raycastTarget = false;

            var outline = _button.AddComponent<Outline>();
            outline.effectColor = Border;
            outline.effectDistance = new Vector2(1f, -1f);

            // ColorBlock is a struct, so it is copied, edited and assigned back; editing
            // btn.colors in place would change nothing.
            var colors = btn.colors;
            colors.normalColor = new Color(0.16f, 0.035f, 0.02f, 1f);
            colors.selectedColor = colors.highlightedColor = new Color(0.36f, 0.11f, 0.04f, 1f);
            colors.pressedColor = Orange;
            colors.colorMultiplier = 1f;
            btn.colors = colors;
        }

        // Visible only when the game's own button row is on screen and no screen of ours is (or is about to be).
        private void LateUpdate()
        {
            if (_button == null) return;
            // The button shows only when the menu's row is active, host settings are closed, and
            // neither the bench screen nor a run is active.
            bool show = _menu != null && _menu.menuButtons != null && _menu.menuButtons.activeInHierarchy
                        && (_menu.HostSettingsScreen == null || !_menu.HostSettingsScreen.activeInHierarchy)
                        && !BenchUi.IsOpen && !BenchRunner.Running;
            // SetActive is called only when the state differs, so the button is not toggled every
            // frame.
            if (_button.activeSelf != show) _button.SetActive(show);
        }
    }
}
