/*
 * Adds a card-making feature to the game's end-of-run report panel. A Harmony postfix stores the
 * report panel and its display data in static fields each time the game sets them, and Update
 * polls those every frame. While the panel is open, the plugin offers an open button: a clone of
 * Continue in the panel, a clone on a separate overlay canvas, or an IMGUI fallback drawn in
 * OnGUI. The Open coroutine builds a CardData, renders and captures it through CardRenderer, and
 * shows a preview with Save and Close buttons. Save writes a PNG and can copy the pixels to the
 * clipboard; the preview and texture are discarded when closed or when the panel goes away.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RunCard
{
    /// <summary>
    /// The options plugin is only a soft dependency, so this plugin loads without it; Awake checks
    /// that it is present before calling RegisterOptions.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(RiskOfOptionsGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "quarafen.runcard";
        public const string Name = "RunCard";
        public const string Version = "1.0.0";
        private const string RiskOfOptionsGuid = "com.rune580.riskofoptions";

        /// <summary>
        /// Assigned first in Awake, before anything here can log.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Written by PanelPatch.Postfix each time the game calls SetDisplayData; Update compares
        /// Panel with buttonPanel to notice a new panel instance.
        /// </summary>
        internal static GameEndReportPanelController Panel;
        internal static GameEndReportPanelController.DisplayData Data;

        private ConfigEntry<KeyboardShortcut> openKey;
        private ConfigEntry<bool> copyToClipboard;
        private ConfigEntry<bool> showButton;
        private ConfigEntry<bool> showCredit;
        private ConfigEntry<string> outputFolder;
        private ConfigEntry<float> scale;

        /// <summary>
        /// True from the start of Open until the capture step ends, whatever its outcome; while
        /// set, OnOpenPressed and the raw click path both do nothing.
        /// </summary>
        private bool busy;
        private string status;
        /// <summary>
        /// Unscaled time until which OnGUI may still draw status; SetStatus sets it 8 seconds
        /// ahead.
        /// </summary>
        private float statusUntil;

        // The panel the in-game button was added to
        private GameEndReportPanelController buttonPanel;
        /// <summary>
        /// True only when CreateOpenButton produced an active UI button; while false, OnGUI draws
        /// its own fallback button.
        /// </summary>
        private bool nativeButton;

        // Preview screen
        private GameObject preview;
        private TMP_Text previewStatus;
        private RectTransform saveButtonRect;
        private RectTransform closeButtonRect;
        private RectTransform openButtonRect;
        private GameObject overlay;          // independent screen-space canvas for the button

        /// <summary>
        /// A non-null cardTexture means a card has been captured and a preview is normally showing,
        /// so OnOpenPressed saves instead of opening again.
        /// </summary>
        private Texture2D cardTexture;
        /// <summary>
        /// The same pixels as cardTexture, kept for ClipboardImage.TryCopy together with the
        /// texture's width and height.
        /// </summary>
        private Color32[] cardPixels;
        private string cardName;
        /// <summary>
        /// Set after the first successful Save, so later Save calls for the same card return at
        /// once; Open resets it for each new card.
        /// </summary>
        private bool saved;

        /// <summary>
        /// Created lazily inside OnGUI, because GUI.skin can only be read during an OnGUI call.
        /// </summary>
        private GUIStyle fallbackButtonStyle;
        private GUIStyle statusStyle;

        // ------------------------------------------------------------------------------------------
        private void Awake()
        {
            Log = Logger;

            openKey = Config.Bind("General", "OpenKey", new KeyboardShortcut(KeyCode.F2),
                "Key that opens the RunCard on the run report screen. Press it again in the preview to save.");
            copyToClipboard = Config.Bind("General", "CopyToClipboard", true,
                "When saving, also copy the card to the clipboard so it can be pasted into Discord etc. (Windows only).");
            showButton = Config.Bind("General", "ShowButton", true,
                "Show an 'Open RunCard' button on the run report screen.");
            showCredit = Config.Bind("General", "ShowCredit", true,
                "Show the small 'Made with RunCard' line in the bottom right corner of the card.");
            outputFolder = Config.Bind("General", "OutputFolder", "",
                "Folder the PNG files are written to. Empty = Pictures/RunCard.");
            // The range limits the value to 1 to 2; it goes unchanged to CardRenderer.Build.
            scale = Config.Bind("General", "ImageScale", 1.5f,
                new ConfigDescription("Image sharpness. 1 = 1200x675, 1.5 = 1800x1013, 2 = 2400x1350. Higher is sharper and makes a larger file.", new AcceptableValueRange<float>(1f, 2f)));

            // Applies every Harmony patch class in this assembly, including PanelPatch, which
            // feeds Panel and Data.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            RunTracker.Init();

            // If registration throws, a warning is logged and the settings can still be edited in
            // the config file.
            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsGuid))
            {
                try { RegisterOptions(); }
                catch (Exception ex) { Log.LogWarning("In-game settings unavailable, use the config file: " + ex.Message); }
            }
        }

        /// <summary>
        /// NoInlining keeps the OptionsMenu call in its own method, so the JIT only resolves types
        /// from the optional plugin when this method runs, which Awake allows only when that plugin
        /// is loaded.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void RegisterOptions()
        {
            OptionsMenu.Register(Path.GetDirectoryName(Info.Location), openKey, copyToClipboard, showButton, showCredit,
                scale, outputFolder);
        }

        // ----- in-game button on the run report ---------------------------------------------------
        //
        // The button goes beside Continue inside the panel. When Continue is hidden, it goes on an
        // overlay canvas of its own instead.
        private int lastUiOpenFrame = -100;

        /// <summary>
        /// Returns true only for a visible UI button; false leaves nativeButton false, so OnGUI
        /// draws the fallback instead.
        /// </summary>
        private bool CreateOpenButton(GameEndReportPanelController panel)
        {
            if (panel.continueButton == null)
            {
                return false;
            }

            // A hidden Continue would hide a clone placed next to it, so the button goes on its
            // own overlay canvas instead.
            if (!panel.continueButton.gameObject.activeInHierarchy)
            {
                return CreateOverlayButton(panel);
            }

            var parent = panel.continueButton.transform.parent;
            var go = CloneButton(panel, parent, OpenText(), OnOpenButton, besideContinue: true);
            if (go == null)
            {
                return false;
            }

            openButtonRect = (RectTransform)go.transform;
            // If the clone's parent is inactive the clone is invisible, and false here makes OnGUI
            // draw the fallback button.
            return go.activeInHierarchy;
        }

        private void OnOpenButton()
        {
            // Records the frame of a real onClick, so OpenUnlessUiHandledIt can tell that this
            // click was already handled.
            lastUiOpenFrame = Time.frameCount;
            OnOpenPressed();
        }

        /// <summary>
        /// Update also opens on a raw mouse-up inside the button's rectangle; this waits one frame
        /// and then opens only if onClick did not fire. Example: onClick at frame 500 sets
        /// lastUiOpenFrame to 500; the coroutine resumes at 501, and 501 - 500 = 1 is not above 2,
        /// so it does nothing.
        /// </summary>
        private IEnumerator OpenUnlessUiHandledIt()
        {
            yield return null;
            if (Time.frameCount - lastUiOpenFrame > 2 && preview == null && cardTexture == null && !busy)
            {
                OnOpenPressed();
            }
        }

        private bool CreateOverlayButton(GameEndReportPanelController panel)
        {
            // Drops any earlier overlay first, so a new panel never leaves two overlay buttons.
            DestroyOverlay();
            overlay = ScreenLayer("RunCardButtonLayer", out _);

            var go = CloneButton(panel, overlay.transform, OpenText(), OnOpenButton, besideContinue: false);
            if (go == null)
            {
                DestroyOverlay();
                return false;
            }

            var continueRect = (RectTransform)panel.continueButton.transform;
            // A hidden Continue can report a near-zero size, so below 60x20 the button uses 300x52
            // reference units.
            float w = continueRect.rect.width > 60f ? continueRect.rect.width : 300f;
            float h = continueRect.rect.height > 20f ? continueRect.rect.height : 52f;
            var rect = (RectTransform)go.transform;
            // Anchors and pivots the button at the bottom-right corner of the screen layer, 48
            // units in from each edge.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-48f, 48f);
            rect.sizeDelta = new Vector2(w, h);
            openButtonRect = rect;
            return true;
        }

        // An independent screen-space canvas that shows regardless of the panel's own canvases.
        private static GameObject ScreenLayer(string name, out RectTransform rect)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sort above the other overlay canvases, leaving out the cursor's.
            int highest = 0;
            foreach (var c in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                // Only other root overlay canvases count; any canvas whose name contains "cursor",
                // in any case, is skipped so the mouse cursor still draws above this layer.
                if (c != canvas && c.isRootCanvas && c.renderMode == RenderMode.ScreenSpaceOverlay
                    && c.name.IndexOf("cursor", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    highest = Mathf.Max(highest, c.sortingOrder);
                }
            }

            // Example: the highest order found is 10, so this layer gets 11. The cap keeps the
            // value within the range Unity's sorting order accepts.
            canvas.sortingOrder = Mathf.Min(highest + 1, 32000);

            // Scale against a 1920x1080 reference, so clones of the report's buttons keep their
            // size at any resolution.
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Matching height alone makes the layer exactly 1080 units tall, while its width
            // follows the aspect ratio; ScreenLayerWidth computes that width.
            scaler.matchWidthOrHeight = 1f;

            go.AddComponent<GraphicRaycaster>();
            rect = (RectTransform)go.transform;
            return go;
        }

        // The overlay is scaler-based (reference height 1080), so its width depends on the screen
        // aspect.
        private static float ScreenLayerWidth()
        {
            // Example: at 2560x1080 this gives 1080 * 2560 / 1080 = 2560 units, and at 1920x1080
            // it gives 1920. A zero height falls back to 1920.
            return (Screen.height > 0 ? 1080f * Screen.width / Screen.height : 1920f);
        }

        private void DestroyOverlay()
        {
            if (overlay != null)
            {
                Destroy(overlay);
                overlay = null;
                // openButtonRect pointed into the overlay, so it is cleared with it.
                openButtonRect = null;
            }
        }

        // ----- monitoring -------------------------------------------------------------------------
        private static bool PanelOpen
        {
            // Panel != null uses Unity's null check, so a destroyed panel counts as closed. The
            // cast makes the runReport test a plain reference comparison.
            get { return Panel != null && Panel.isActiveAndEnabled && (object) Data.runReport != null; }
        }

        private void Update()
        {
            RunTracker.Poll();

            // When the report is gone, the card and overlay are dropped. Clearing buttonPanel lets
            // the next report panel get a fresh button.
            if (!PanelOpen)
            {
                if (cardTexture != null)
                {
                    ClosePreview();
                }
                if (overlay != null)
                {
                    DestroyOverlay();
                    buttonPanel = null;
                }
                return;
            }

            // The overlay button is hidden while a preview is showing and shown again once it
            // closes.
            if (overlay != null && overlay.activeSelf != (preview == null))
            {
                overlay.SetActive(preview == null);
            }

            // Runs once per panel instance; any exception leaves nativeButton false, so OnGUI's
            // fallback takes over.
            if (showButton.Value && buttonPanel != Panel)
            {
                buttonPanel = Panel;
                nativeButton = false;
                openButtonRect = null;
                try { nativeButton = CreateOpenButton(Panel); }
                catch (Exception ex) { Log.LogWarning("Could not add the in-game button, using the simple one: " + ex.Message); }
            }

            // A second route to opening: a raw left mouse-up inside the button's rectangle,
            // checked by Hit. It is routed through OpenUnlessUiHandledIt so a click that onClick
            // also handled does not open twice.
            if (preview == null && openButtonRect != null && Input.GetMouseButtonUp(0)
                && openButtonRect.gameObject.activeInHierarchy && Hit(openButtonRect) && !busy)
            {
                StartCoroutine(OpenUnlessUiHandledIt());
            }

            // The preview buttons are hit-tested the same way. If their onClick also fires, the
            // second Save returns early because saved is set, and a second ClosePreview finds
            // nothing left to close.
            if (preview != null && Input.GetMouseButtonUp(0))
            {
                if (Hit(saveButtonRect))
                {
                    Save();
                }
                else if (Hit(closeButtonRect))
                {
                    ClosePreview();
                    // Returns so the key checks below do not act on the preview that was just
                    // closed.
                    return;
                }
            }

            // The configured key goes through OnOpenPressed, which opens the card or, when a card
            // already exists, saves it; Escape closes only in a frame where that key was not
            // pressed.
            if (openKey.Value.IsDown())
            {
                OnOpenPressed();
            }
            else if (cardTexture != null && Input.GetKeyDown(KeyCode.Escape))
            {
                ClosePreview();
            }
        }

        private string OpenText()
        {
            // Example: with the default F2 the label reads "Open RunCard (F2)"; with no key bound
            // it reads "Open RunCard".
            return openKey.Value.MainKey != KeyCode.None ? "Open RunCard (" + openKey.Value.MainKey + ")" : "Open RunCard";
        }

        private void OnOpenPressed()
        {
            // A press while a card is being built, or after the report has closed, is ignored.
            if (busy || !PanelOpen)
            {
                return;
            }
            if (cardTexture != null)
            {
                Save();          // preview already open: the same key saves
                return;
            }
            StartCoroutine(Open());
        }

        /// <summary>
        /// Copies the Continue button so the clone looks like the game's own buttons. It returns
        /// null when there is no Continue or the copy has no Button component; callers treat null
        /// as failure.
        /// </summary>
        private static GameObject CloneButton(GameEndReportPanelController panel, Transform parent, string text, UnityAction action, bool besideContinue)
        {
            if (panel.continueButton == null)
            {
                return null;
            }

            var template = panel.continueButton.gameObject;
            // Instantiate copies the whole hierarchy, including Continue's labels and input
            // behaviours; the steps below strip or retarget them.
            var go = UnityEngine.Object.Instantiate(template, parent);
            go.name = "RunCardButton";

            // Destroy the gamepad input behaviours copied from the template.
            foreach (var extra in go.GetComponentsInChildren<HGGamepadInputEvent>(true))
            {
                Destroy(extra);
            }

            TMP_Text label = null;
            // Each localisation controller gets the plain text as its token, and the first one
            // found supplies the label to keep.
            foreach (var lc in go.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                lc.token = text;
                if (label == null)
                {
                    label = lc.GetComponent<TMP_Text>();
                }
            }

            var labels = go.GetComponentsInChildren<TMP_Text>(true);
            // Without a localisation controller, the first active and enabled TMP_Text becomes the
            // label.
            if (label == null)
            {
                foreach (var t in labels)
                {
                    if (t.gameObject.activeSelf && t.enabled)
                    {
                        label = t;
                        break;
                    }
                }
            }

            foreach (var t in labels)
            {
                if (t == label)
                {
                    t.text = text;      // belt and braces in case the token is not localized
                }
                else if (t.gameObject != go)
                {
                    t.gameObject.SetActive(false);   // other labels of the template
                }
            }

            var button = go.GetComponent<Button>();
            if (button == null)
            {
                Destroy(go);
                return null;
            }

            // A new event replaces the copied one, so the clone does not also run Continue's
            // listeners.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(action);
            go.SetActive(true);

            if (besideContinue)
            {
                // Under a layout group, taking Continue's sibling index places the clone just
                // before Continue in the layout. Otherwise it is shifted left by Continue's width
                // plus 16: Continue at (0, 0) with width 300 puts the clone at (-316, 0).
                if (parent.GetComponent<LayoutGroup>() != null)
                {
                    go.transform.SetSiblingIndex(template.transform.GetSiblingIndex());
                }
                else
                {
                    var r = (RectTransform)template.transform;
                    ((RectTransform)go.transform).anchoredPosition = r.anchoredPosition - new Vector2(r.rect.width + 16f, 0f);
                }
            }
            return go;
        }

        // ----- open / save ------------------------------------------------------------------------
        private IEnumerator Open()
        {
            busy = true;
            CardData card = null;
            try
            {
                // A thrown exception or a null result both end the coroutine below with busy
                // cleared.
                card = CardData.From(Data.runReport, Data.playerIndex, Panel);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                SetStatus("RunCard: could not read the run data (see log).");
            }
            if (card == null)
            {
                busy = false;
                yield break;
            }
            // The credit option is read at open time, so changing it affects the next card.
            card.showCredit = showCredit.Value;

            CardRenderer renderer = null;
            try
            {
                renderer = CardRenderer.Build(card, scale.Value);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                SetStatus("RunCard: could not build the card (see log).");
            }
            if (renderer == null)
            {
                busy = false;
                yield break;
            }
            // After this wait and the end-of-frame wait, Capture reads the rendered card only once
            // the frame has finished drawing.
            yield return null;              // let layout / font atlases settle
            yield return new WaitForEndOfFrame();

            try
            {
                cardTexture = renderer.Capture(out cardPixels);
                cardName = card.survivor;
                saved = false;
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                SetStatus("RunCard: could not draw the card (see log).");
            }
            finally
            {
                // Runs whether or not Capture succeeds, so the renderer is always released and
                // busy cleared.
                renderer.Dispose();
                busy = false;
            }

            // The report may have closed during the waits; ClosePreview then destroys any captured
            // texture.
            if (cardTexture == null || !PanelOpen)
            {
                ClosePreview();
                yield break;
            }
            try
            {
                BuildPreview(Panel);
            }
            catch (Exception ex)
            {
                // If the preview cannot be built (for example PlaceButton throws for a failed
                // clone), the card is saved straight away and then discarded.
                Log.LogWarning("Could not show the preview, saving directly: " + ex);
                if (preview != null)
                {
                    Destroy(preview);
                    preview = null;
                }
                Save();
                ClosePreview();
            }
        }

        // ----- preview / buttons ------------------------------------------------------------------
        private void BuildPreview(GameEndReportPanelController panel)
        {
            // The card is sized in this rectangle's units, with positions measured from its
            // centre.
            var layerRect = (RectTransform)panel.transform;

            RectTransform root;
            float W, H, top;
            // With Continue hidden, the preview uses its own screen layer, 1080 units tall, with
            // the card centre 30 units above the middle.
            if (!panel.continueButton.gameObject.activeInHierarchy)
            {
                // Continue button hidden on this screen - own backdrop and canvas
                preview = ScreenLayer("RunCardPreview", out root);
                W = ScreenLayerWidth();
                H = 1080f;
                top = 30f;
                // The dim backdrop is 4 units larger than the layer, so no screen edge stays
                // uncovered.
                var dim = Child(root, "Dim", Vector2.zero, new Vector2(W + 4f, H + 4f)).gameObject.AddComponent<Image>();
                dim.color = new Color(0f, 0f, 0f, 0.8f);
                dim.raycastTarget = true;
            }
            else
            {
                preview = new GameObject("RunCardPreview", typeof(RectTransform));
                preview.layer = panel.gameObject.layer;
                root = (RectTransform)preview.transform;
                // Otherwise the preview stretches over the whole panel, and being the last sibling
                // makes it draw above the panel's other children.
                root.SetParent(layerRect, false);
                root.anchorMin = Vector2.zero;
                root.anchorMax = Vector2.one;
                root.offsetMin = root.offsetMax = Vector2.zero;
                root.SetAsLastSibling();

                var le = preview.AddComponent<LayoutElement>();
                // Keeps any layout group on the panel from moving or resizing the preview.
                le.ignoreLayout = true;

                var dim = preview.AddComponent<Image>();
                dim.color = new Color(0f, 0f, 0f, 0.8f);
                dim.raycastTarget = true;

                SetUpPreviewInput(panel);

                // Panel rectangles of 100 units or less are treated as not laid out yet, and
                // 1920x1080 is used instead.
                W = layerRect.rect.width > 100f ? layerRect.rect.width : 1920f;
                H = layerRect.rect.height > 100f ? layerRect.rect.height : 1080f;
                top = H * 0.06f;
            }

            // Card: 16:9 that fits the screen
            float cw = Mathf.Min(W * 0.74f, H * 0.7f * 16f / 9f);
            // Example: at 1920x1080, 0.74 * 1920 = 1420.8 and 0.7 * 1080 * 16 / 9 = 1344, so the
            // card is 1344x756.
            float ch = cw * 9f / 16f;

            var border = new Color(0.59f, 0.64f, 0.73f, 0.9f);
            // Four 3-unit strips frame the card just outside its edges; the top and bottom strips
            // are cw + 6 wide so they also cover the corners.
            Strip(root, new Vector2(0f, top + ch / 2f + 1.5f), new Vector2(cw + 6f, 3f), border);
            Strip(root, new Vector2(0f, top - ch / 2f - 1.5f), new Vector2(cw + 6f, 3f), border);
            Strip(root, new Vector2(-cw / 2f - 1.5f, top), new Vector2(3f, ch), border);
            Strip(root, new Vector2(cw / 2f + 1.5f, top), new Vector2(3f, ch), border);

            var img = Child(root, "Card", new Vector2(0f, top), new Vector2(cw, ch)).gameObject.AddComponent<RawImage>();
            img.texture = cardTexture;
            img.color = new Color(1f, 1f, 1f, 0.98f);
            img.raycastTarget = false;      // the mouse goes to the buttons

            // The panel's own buttons (cloned), below the card
            float by = top - ch / 2f - 54f;
            var continueRect = (RectTransform) panel.continueButton.transform;
            float bw = continueRect.rect.width > 60f ? continueRect.rect.width : 280f;
            float bh = continueRect.rect.height > 20f ? continueRect.rect.height : 56f;

            string saveText = copyToClipboard.Value ? "Save & copy" : "Save";
            var saveGo = CloneButton(panel, root, saveText, Save, false);
            // The two buttons sit at ±(bw/2 + 10), leaving a 20-unit gap between them. PlaceButton
            // throws if a clone failed, which Open catches.
            PlaceButton(saveGo, new Vector2(-(bw / 2f + 10f), by), bw, bh);
            var closeGo = CloneButton(panel, root, "Close", ClosePreview, false);
            PlaceButton(closeGo, new Vector2(bw / 2f + 10f, by), bw, bh);
            saveButtonRect = (RectTransform)saveGo.transform;
            closeButtonRect = (RectTransform)closeGo.transform;

            // The status line sits 24 units below the bottom edge of the buttons; it replaces
            // OnGUI's status box while the preview exists.
            var status = Child(root, "Status", new Vector2(0f, by - bh / 2f - 24f), new Vector2(W * 0.9f, 30f)).gameObject.AddComponent<TextMeshProUGUI>();
            if (panel.resultLabel != null && panel.resultLabel.font != null)
            {
                status.font = panel.resultLabel.font;
            }
            status.fontSize = 20f;
            status.alignment = TextAlignmentOptions.Center;
            status.color = new Color(0.85f, 0.88f, 0.93f);
            status.enableWordWrapping = false;
            status.overflowMode = TextOverflowModes.Ellipsis;
            status.raycastTarget = false;
            status.text = "";
            previewStatus = status;
        }

        // Give the preview its own canvas, sorted above the canvas of the panel's buttons, with the
        // same raycasters (or a GraphicRaycaster), so the cloned buttons on it take clicks.
        private void SetUpPreviewInput(GameEndReportPanelController panel)
        {
            // Used only on the in-panel path; on the screen-layer path, ScreenLayer already
            // provides a canvas and raycaster.
            var continueCanvas = panel.continueButton.GetComponentInParent<Canvas>();
            var previewCanvas = preview.AddComponent<Canvas>();
            previewCanvas.overrideSorting = true;
            previewCanvas.sortingOrder = (continueCanvas != null ? continueCanvas.sortingOrder : 0) + 1;
            bool reusedRaycaster = false;
            if (continueCanvas != null)
            {
                foreach (var raycaster in continueCanvas.GetComponents<BaseRaycaster>())
                {
                    // Each raycaster type found on the Continue canvas is added once to the
                    // preview canvas.
                    if (preview.GetComponent(raycaster.GetType()) == null)
                    {
                        preview.AddComponent(raycaster.GetType());
                        reusedRaycaster = true;
                    }
                }
            }
            if (!reusedRaycaster)
            {
                preview.AddComponent<GraphicRaycaster>();
            }
            var group = preview.AddComponent<CanvasGroup>();
            // Ignoring parent groups keeps a non-interactable CanvasGroup on the panel from
            // disabling the preview's buttons.
            group.ignoreParentGroups = true;
            group.interactable = true;
            group.blocksRaycasts = true;
        }

        private static void Strip(RectTransform parent, Vector2 position, Vector2 size, Color color)
        {
            var img = Child(parent, "Border", position, size).gameObject.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Overlay canvases need a null camera for the screen-point test; other canvases use their
        /// root canvas's world camera.
        /// </summary>
        private static bool Hit(RectTransform rect)
        {
            if (rect == null)
            {
                return false;
            }
            var c = rect.GetComponentInParent<Canvas>();
            var root = c != null ? c.rootCanvas : null;
            var cam = root != null && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            return RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition, cam);
        }

        private static RectTransform Child(RectTransform parent, string name, Vector2 position, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = parent.gameObject.layer;
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            // With centre anchors and pivot, position is an offset from the parent's centre and
            // size is the final size.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        /// <summary>
        /// Throwing rather than skipping lets Open fall back to saving directly when a clone
        /// failed.
        /// </summary>
        private static void PlaceButton(GameObject button, Vector2 position, float w, float h)
        {
            if (button == null)
            {
                throw new InvalidOperationException("button could not be copied");
            }
            var r = (RectTransform)button.transform;
            r.pivot = r.anchorMax = r.anchorMin = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = position;
            r.sizeDelta = new Vector2(w, h);
        }

        private void Save()
        {
            // Without a card, or after this card was saved once, repeat calls do nothing.
            if (cardTexture == null || saved)
            {
                return;
            }
            try
            {
                string folder = ResolveFolder();
                Directory.CreateDirectory(folder);
                // The local time is in the file name, so each save makes a new file; a survivor
                // name like "A B" becomes "A_B".
                string file = Path.Combine(folder, "RunCard_" + Sanitize(cardName) + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".png");
                File.WriteAllBytes(file, cardTexture.EncodeToPNG());

                // Clipboard copying runs only when enabled and after the PNG is written, so a
                // failed copy never stops the file from being saved.
                bool copied = copyToClipboard.Value
                    && ClipboardImage.TryCopy(cardPixels, cardTexture.width, cardTexture.height);

                // Set only after the write succeeds, so a failed save can be tried again.
                saved = true;
                SetStatus(copied ? "Saved and copied to clipboard: " + file : "Saved: " + file);
                Log.LogInfo("Saved " + file);
            }
            catch (Exception ex)
            {
                Log.LogError(ex);
                SetStatus("RunCard: saving failed (see log).");
            }
        }

        /// <summary>
        /// Does nothing harmful when nothing is open, which lets Update and Open call it freely.
        /// The texture needs an explicit Destroy to free it.
        /// </summary>
        private void ClosePreview()
        {
            if (preview != null)
            {
                Destroy(preview);
                preview = null;
            }
            previewStatus = null;
            saveButtonRect = closeButtonRect = null;
            if (cardTexture != null)
            {
                Destroy(cardTexture);
                cardTexture = null;
            }
            cardPixels = null;
        }

        private void SetStatus(string text)
        {
            status = text;
            // Unscaled time keeps the 8-second display independent of the game's time scale.
            statusUntil = Time.unscaledTime + 8f;
            if (previewStatus != null)
            {
                previewStatus.text = text;
            }
        }

        // ----- fallback buttons without a UI object -----------------------------------------------
        private void OnGUI()
        {
            if (!PanelOpen)
            {
                return;
            }

            // Status is drawn here only when no preview label exists to show it.
            bool showStatus = previewStatus == null && status != null && Time.unscaledTime < statusUntil;
            // The fallback button appears only when the option is on, no UI button exists, and no
            // card is open.
            bool showButton = this.showButton.Value && !nativeButton && cardTexture == null;
            if (!showStatus && !showButton)
            {
                return;
            }

            if (fallbackButtonStyle == null)
            {
                var normal = Solid(new Color(0.07f, 0.09f, 0.14f, 0.92f));
                var hover = Solid(new Color(0.16f, 0.2f, 0.3f, 0.95f));
                var text = new Color(0.95f, 0.96f, 0.98f);

                fallbackButtonStyle = new GUIStyle(GUI.skin.button)
                {
                    fontSize = 16,
                    fontStyle = FontStyle.Bold
                };
                fallbackButtonStyle.normal.background = normal;
                fallbackButtonStyle.hover.background = fallbackButtonStyle.active.background = hover;
                fallbackButtonStyle.normal.textColor = fallbackButtonStyle.hover.textColor
                    = fallbackButtonStyle.active.textColor = text;

                statusStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 15,
                    padding = new RectOffset(10, 10, 5, 5)
                };
                statusStyle.normal.background = normal;
                statusStyle.normal.textColor = text;
            }

            // Example: at 1440 pixels high, s = 1.333. Below 1080, s stays at 1, so the GUI is
            // never shrunk.
            float s = Mathf.Max(1f, Screen.height / 1080f);
            var oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));

            float y = 16f;
            if (showButton)
            {
                if (GUI.Button(new Rect(16f, y, 230f, 38f), OpenText(), fallbackButtonStyle))
                {
                    OnOpenPressed();
                }
                y += 46f;
            }

            if (showStatus)
            {
                var content = new GUIContent(status);
                var size = statusStyle.CalcSize(content);
                GUI.Label(new Rect(16f, y, size.x, size.y), content, statusStyle);
            }

            // The previous matrix is restored so other OnGUI code is not affected by the scaling.
            GUI.matrix = oldMatrix;
        }

        private static Texture2D Solid(Color color)
        {
            var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.SetPixel(0, 0, color);
            tex.Apply();
            return tex;
        }

        private string ResolveFolder()
        {
            // A non-blank setting is used exactly as given.
            if (!string.IsNullOrWhiteSpace(outputFolder.Value))
            {
                return outputFolder.Value;
            }
            string pictures = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
            // An empty result from the special-folder lookup falls back to the BepInEx root, so
            // the files go to RunCard inside it.
            if (string.IsNullOrEmpty(pictures))
            {
                pictures = Paths.BepInExRootPath;
            }
            return Path.Combine(pictures, Name);
        }

        private static string Sanitize(string name)
        {
            // A missing survivor name becomes "run", so the file name never has an empty segment.
            if (string.IsNullOrEmpty(name))
            {
                return "run";
            }
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return name.Replace(' ', '_');
        }
    }

    // Fires when the game puts fresh data onto the run report. We pick up the panel whenever that
    // happens, so the open button lands on whatever instance is on screen.
    [HarmonyPatch(typeof(GameEndReportPanelController), "SetDisplayData")]
    internal static class PanelPatch
    {
        /// <summary>
        /// Runs after every SetDisplayData call, so Panel and Data always follow the latest panel
        /// and data; Update rebuilds the button when the instance changes.
        /// </summary>
        private static void Postfix(GameEndReportPanelController __instance, GameEndReportPanelController.DisplayData newDisplayData)
        {
            Plugin.Panel = __instance;
            Plugin.Data = newDisplayData;
        }
    }
}
