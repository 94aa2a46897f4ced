/*
 * Draws an overlay on the game HUD with a charge bar and a threshold notch, plus an optional
 * second row for umbra hands. SyncForController is the entry point: it walks every HUD, hides the
 * panel on any HUD watching a different body, and builds a panel under the matching HUD's main
 * panel the first time before refreshing it from the controller. CreatePanel and BuildWidgets
 * create the widgets once and cache them in fields, and UpdateState then only rewrites anchors,
 * colours and text. Every Image uses one shared white sprite, so each colour comes only from
 * Image.color. Hidden panels are deactivated rather than destroyed, so a later sync reuses them.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BondrewdMod
{
    // Segmented, non-intrusive overlay: ABYSSAL CHARGE (primary) + optional ZOAHOLIC row.
    // Fill width is a fraction of the bar, so the cartridge save threshold reads clearly as a percentage.
    public sealed class BondrewdHudPanel : MonoBehaviour
    {
        /// <summary>
        /// Shared by the container and both rows so their widths line up; HudScale is applied to
        /// the container, not to this width.
        /// </summary>
        private const float BaseWidth = 300f;
        private const float PrimaryHeight = 24f;
        private const float ZoaholicHeight = 18f;

        /// <summary>
        /// Built lazily by GetSolidSprite and shared by every panel, so the texture is created
        /// once.
        /// </summary>
        private static Sprite _solidSprite;

        /// <summary>
        /// Assigned by CreatePanel, not BuildWidgets; if it is null, UpdateState skips the scale
        /// and position update.
        /// </summary>
        private RectTransform _container;
        private Image _primaryBorder;
        private Image _primaryFill;
        private RectTransform _primaryFillRect;
        /// <summary>
        /// Its anchors are moved to the configured threshold on each non-overdrive refresh.
        /// </summary>
        private RectTransform _thresholdNotch;
        private Image _thresholdNotchImg;
        private TextMeshProUGUI _primaryLabel;

        /// <summary>
        /// Starts inactive; UpdateState turns it on or off on each refresh.
        /// </summary>
        private GameObject _zoaholicRow;
        private Image _zoaholicFill;
        private RectTransform _zoaholicFillRect;
        private TextMeshProUGUI _zoaholicLabel;

        public static void SyncForController(BondrewdController ctrl)
        {
            // A null controller or a disabled HUD setting hides the panels on every HUD, not only
            // the one for this body.
            if (ctrl == null || !BondrewdConfig.ShowHudBars)
            {
                HideAllPanels();
                return;
            }

            foreach (var hud in HUD.readOnlyInstanceList)
            {
                if (hud == null || hud.mainUIPanel == null)
                {
                    continue;
                }

                // A HUD aimed at another body keeps its panel but hides it, so switching back
                // reuses the same widgets.
                if (hud.targetBodyObject != ctrl.gameObject)
                {
                    // includeInactive must be true because hidden panels are inactive; without it
                    // a hidden panel would be missed and a second one built.
                    var stale = hud.mainUIPanel.GetComponentInChildren<BondrewdHudPanel>(true);
                    if (stale != null)
                    {
                        stale.SetVisible(false);
                    }

                    continue;
                }

                // The first sync for a HUD builds the panel; later syncs find it and only refresh
                // it.
                var panel = hud.mainUIPanel.GetComponentInChildren<BondrewdHudPanel>(true) ?? CreatePanel(hud);
                panel.UpdateState(ctrl);
            }
        }

        /// <summary>
        /// Hides only the panels on HUDs whose target is this body; a null body does nothing.
        /// </summary>
        public static void HideForBody(GameObject bodyObj)
        {
            if (bodyObj == null)
            {
                return;
            }

            foreach (var hud in HUD.readOnlyInstanceList)
            {
                if (hud == null || hud.mainUIPanel == null || hud.targetBodyObject != bodyObj)
                {
                    continue;
                }

                hud.mainUIPanel.GetComponentInChildren<BondrewdHudPanel>(true)?.SetVisible(false);
            }
        }

        private static void HideAllPanels()
        {
            foreach (var hud in HUD.readOnlyInstanceList)
            {
                if (hud == null || hud.mainUIPanel == null)
                {
                    continue;
                }

                hud.mainUIPanel.GetComponentInChildren<BondrewdHudPanel>(true)?.SetVisible(false);
            }
        }

        /// <summary>
        /// A 2x2 all-white texture, so any Image tinted with it shows exactly its color; the result
        /// is cached in the static field for later panels.
        /// </summary>
        private static Sprite GetSolidSprite()
        {
            if (_solidSprite != null)
            {
                return _solidSprite;
            }

            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "BondrewdHudSolid" };
            var px = new Color[] { Color.white, Color.white, Color.white, Color.white };
            tex.SetPixels(px);
            tex.Apply();
            DontDestroyOnLoad(tex);

            _solidSprite = Sprite.Create(tex, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f));
            DontDestroyOnLoad(_solidSprite);
            return _solidSprite;
        }

        /// <summary>
        /// The first TextMeshProUGUI under the HUD is taken only to borrow its font and may be
        /// null, which CreateLabel handles. The container is anchored and pivoted at the bottom
        /// centre, 150 units up, and is PrimaryHeight + 32 = 56 units tall.
        /// </summary>
        private static BondrewdHudPanel CreatePanel(HUD hud)
        {
            var templateTmp = hud.mainUIPanel.GetComponentInChildren<TextMeshProUGUI>(true);
            var root = new GameObject("BondrewdHudContainer");
            root.transform.SetParent(hud.mainUIPanel.transform, false);

            var rt = root.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = new Vector2(0f, 150f);
            rt.sizeDelta = new Vector2(BaseWidth, PrimaryHeight + 32f);

            // The panel component sits on the container itself, so SetVisible shows or hides the
            // whole overlay at once.
            var panel = root.AddComponent<BondrewdHudPanel>();
            panel._container = rt;
            panel.BuildWidgets(templateTmp);
            return panel;
        }

        /// <summary>
        /// The primary row fills y 0 to 24 of the container and the zoaholic row y 29 to 47,
        /// leaving a 5-unit gap. Both rows have the same layers: border Image, inset FillBack,
        /// left-anchored Fill, then a label added last so it draws on top.
        /// </summary>
        private void BuildWidgets(TextMeshProUGUI templateTmp)
        {
            var sprite = GetSolidSprite();

            // ---- primary abyssal bar ----
            var primaryRow = new GameObject("AbyssalChargeBar");
            primaryRow.transform.SetParent(transform, false);
            var primaryRt = primaryRow.AddComponent<RectTransform>();
            primaryRt.anchorMin = new Vector2(0.5f, 0f);
            primaryRt.anchorMax = new Vector2(0.5f, 0f);
            primaryRt.pivot = new Vector2(0.5f, 0f);
            primaryRt.anchoredPosition = Vector2.zero;
            primaryRt.sizeDelta = new Vector2(BaseWidth, PrimaryHeight);

            // The row's own Image is the border; FillBack is inset 2 units on each side, so only a
            // 2-unit frame of this colour shows.
            _primaryBorder = primaryRow.AddComponent<Image>();
            _primaryBorder.sprite = sprite;
            _primaryBorder.color = new Color(0.68f, 0.44f, 0.98f, 0.85f);

            var fillBack = new GameObject("FillBack");
            fillBack.transform.SetParent(primaryRow.transform, false);
            var backRt = fillBack.AddComponent<RectTransform>();
            backRt.anchorMin = Vector2.zero;
            backRt.anchorMax = Vector2.one;
            backRt.offsetMin = new Vector2(2f, 2f);
            backRt.offsetMax = new Vector2(-2f, -2f);
            var backImg = fillBack.AddComponent<Image>();
            backImg.sprite = sprite;
            backImg.color = new Color(0.05f, 0.04f, 0.09f, 0.88f);

            // Both anchors sit on the left edge, and UpdateState sets anchorMax.x to the fill
            // fraction. With a 296-wide FillBack and fraction 0.5, the right anchor lands at 148
            // and offsetMax pulls it to 147, so the fill spans 1 to 147.
            var fillGo = new GameObject("Fill");
            fillGo.transform.SetParent(fillBack.transform, false);
            _primaryFillRect = fillGo.AddComponent<RectTransform>();
            _primaryFillRect.anchorMin = new Vector2(0f, 0f);
            _primaryFillRect.anchorMax = new Vector2(0f, 1f);
            _primaryFillRect.offsetMin = new Vector2(1f, 1f);
            _primaryFillRect.offsetMax = new Vector2(-1f, -1f);
            _primaryFill = fillGo.AddComponent<Image>();
            _primaryFill.sprite = sprite;
            _primaryFill.color = new Color(0.56f, 0.25f, 0.94f, 0.96f);

            // Cartridge threshold notch at the save percentage so progress toward a save reads clearly.
            var notchGo = new GameObject("CartridgeThresholdNotch");
            // Equal x anchors with sizeDelta.x of 2 make a 2-unit line, and the zero height delta
            // lets it stretch the full height. The 0.75 position holds only until the first
            // non-overdrive refresh moves it.
            notchGo.transform.SetParent(fillBack.transform, false);
            _thresholdNotch = notchGo.AddComponent<RectTransform>();
            _thresholdNotch.anchorMin = new Vector2(0.75f, 0f);
            _thresholdNotch.anchorMax = new Vector2(0.75f, 1f);
            _thresholdNotch.pivot = new Vector2(0.5f, 0.5f);
            _thresholdNotch.sizeDelta = new Vector2(2f, 0f);
            _thresholdNotch.anchoredPosition = Vector2.zero;
            _thresholdNotchImg = notchGo.AddComponent<Image>();
            _thresholdNotchImg.sprite = sprite;
            _thresholdNotchImg.color = new Color(1f, 0.84f, 0.96f, 0.72f);

            // Parented to the row after FillBack, so the text renders above the fill and the
            // notch.
            _primaryLabel = CreateLabel("Label", primaryRt.transform, templateTmp, 13f);

            // ---- zoaholic contagion row (anchored above abyssal bar) ----
            _zoaholicRow = new GameObject("ZoaholicBar");
            _zoaholicRow.transform.SetParent(transform, false);
            var zRt = _zoaholicRow.AddComponent<RectTransform>();
            zRt.anchorMin = new Vector2(0.5f, 0f);
            zRt.anchorMax = new Vector2(0.5f, 0f);
            zRt.pivot = new Vector2(0.5f, 0f);
            // 29 is PrimaryHeight (24) plus a 5-unit gap, so this row sits just above the primary
            // bar.
            zRt.anchoredPosition = new Vector2(0f, 29f);
            zRt.sizeDelta = new Vector2(BaseWidth, ZoaholicHeight);

            var zBorder = _zoaholicRow.AddComponent<Image>();
            zBorder.sprite = sprite;
            zBorder.color = new Color(0.32f, 0.8f, 1f, 0.8f);

            var zBack = new GameObject("FillBack");
            zBack.transform.SetParent(_zoaholicRow.transform, false);
            var zBackRt = zBack.AddComponent<RectTransform>();
            zBackRt.anchorMin = Vector2.zero;
            zBackRt.anchorMax = Vector2.one;
            zBackRt.offsetMin = new Vector2(1.5f, 1.5f);
            zBackRt.offsetMax = new Vector2(-1.5f, -1.5f);
            var zBackImg = zBack.AddComponent<Image>();
            zBackImg.sprite = sprite;
            zBackImg.color = new Color(0.04f, 0.06f, 0.11f, 0.86f);

            var zFillGo = new GameObject("Fill");
            zFillGo.transform.SetParent(zBack.transform, false);
            _zoaholicFillRect = zFillGo.AddComponent<RectTransform>();
            _zoaholicFillRect.anchorMin = new Vector2(0f, 0f);
            _zoaholicFillRect.anchorMax = new Vector2(0f, 1f);
            _zoaholicFillRect.offsetMin = new Vector2(1f, 1f);
            _zoaholicFillRect.offsetMax = new Vector2(-1f, -1f);
            _zoaholicFill = zFillGo.AddComponent<Image>();
            _zoaholicFill.sprite = sprite;
            _zoaholicFill.color = new Color(0.24f, 0.78f, 1f, 0.94f);

            _zoaholicLabel = CreateLabel("Label", _zoaholicRow.transform, templateTmp, 11f);

            // Stays hidden until UpdateState finds a reason to show it.
            _zoaholicRow.SetActive(false);
        }

        /// <summary>
        /// Stretches the label over its whole parent. It copies the template's font, and its
        /// material when present, only if the template has a font; otherwise TextMeshPro's default
        /// font is used. raycastTarget is off so the label does not catch pointer input.
        /// </summary>
        private static TextMeshProUGUI CreateLabel(string name, Transform parent, TextMeshProUGUI template, float size)
        {
            var labelGo = new GameObject(name);
            labelGo.transform.SetParent(parent, false);
            var labelRt = labelGo.AddComponent<RectTransform>();
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = Vector2.zero;
            labelRt.offsetMax = Vector2.zero;

            var tmp = labelGo.AddComponent<TextMeshProUGUI>();
            if (template != null && template.font != null)
            {
                tmp.font = template.font;
                if (template.fontSharedMaterial != null)
                {
                    tmp.fontSharedMaterial = template.fontSharedMaterial;
                }
            }

            tmp.fontSize = size;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.fontStyle = FontStyles.Bold;
            tmp.color = Color.white;
            tmp.enableWordWrapping = false;
            tmp.raycastTarget = false;
            return tmp;
        }

        private void SetVisible(bool visible)
        {
            // Skips SetActive when the state already matches.
            if (gameObject.activeSelf != visible)
            {
                gameObject.SetActive(visible);
            }
        }

        private void UpdateState(BondrewdController ctrl)
        {
            // Any panel refreshed through here is made visible, undoing an earlier hide.
            SetVisible(true);

            if (_container != null)
            {
                var s = BondrewdConfig.HudScale;
                _container.localScale = new Vector3(s, s, 1f);
                // The offset is added to the fixed base of 150 on each call, so repeated refreshes
                // do not accumulate.
                _container.anchoredPosition = new Vector2(0f, 150f + BondrewdConfig.HudVerticalOffset);
            }

            if (_zoaholicRow != null && _zoaholicFillRect != null && _zoaholicLabel != null)
            {
                int active = ctrl.ActiveUmbraCount;
                int converted = ctrl.ActiveConvertedUmbraCount;
                // The row shows when the anchor is held or any converted hands exist, even with no
                // active hands.
                bool show = ctrl.HasZoaholicAnchor || converted > 0;
                if (_zoaholicRow.activeSelf != show)
                {
                    _zoaholicRow.SetActive(show);
                }

                if (show)
                {
                    bool persistent = BondrewdConfig.PersistentUmbraHands;
                    // With active hands the bar uses ZoaholicWindowTimer clamped to 0..1; with
                    // none it stays full. pct is clamped to 1..100, so a fraction of 0.004 rounds
                    // to 0 but shows as 1%.
                    float frac = active > 0 ? Mathf.Clamp01(ctrl.ZoaholicWindowTimer) : 1f;
                    int pct = Mathf.Clamp(Mathf.RoundToInt(frac * 100f), 1, 100);

                    _zoaholicFillRect.anchorMax = new Vector2(frac, 1f);
                    if (_zoaholicFill != null)
                    {
                        // Purple means no active hands, blue means 35% or more of the window
                        // remains, and below that the fill pulses between red and orange at
                        // sin(9t), about 1.4 cycles per second.
                        if (active <= 0)
                        {
                            _zoaholicFill.color = new Color(0.68f, 0.40f, 1f, 0.90f);
                        }
                        else if (frac >= 0.35f)
                        {
                            _zoaholicFill.color = new Color(0.24f, 0.78f, 1f, 0.94f);
                        }
                        else
                        {
                            float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 9f);
                            _zoaholicFill.color = Color.Lerp(
                                new Color(1f, 0.25f, 0.38f, 0.96f),
                                new Color(1f, 0.65f, 0.20f, 0.96f),
                                pulse);
                        }
                    }

                    // Appended to both active-hand labels only when at least one converted hand
                    // exists.
                    string contagionSuffix = converted > 0 ? $"  +{converted} CONTAGION" : string.Empty;
                    if (active > 0)
                    {
                        string windowLabel = persistent
                            ? $"PERSISTENT ({pct}% HP)"
                            : $"{pct}% HP";
                        _zoaholicLabel.text = active > 1
                            ? $"ZOAHOLIC UMBRA SQUAD ({active}): {windowLabel}{contagionSuffix}"
                            : $"ZOAHOLIC UMBRA HAND: {windowLabel}{contagionSuffix}";
                    }
                    else
                    {
                        // Reached with no active hands. The noun is singular only for exactly one
                        // hand, so holding the anchor with none reads "0 UMBRA HANDS".
                        _zoaholicLabel.text = $"ZOAHOLIC CONTAGION: {converted} UMBRA HAND{(converted == 1 ? "" : "S")}";
                    }
                }
            }

            // The zoaholic row has already been refreshed, so a missing primary widget skips only
            // the primary bar.
            if (_primaryFillRect == null || _primaryFill == null || _primaryLabel == null || _primaryBorder == null)
            {
                return;
            }

            if (ctrl.IsOverdrive)
            {
                // The pulse ranges from 0.56 to 1.0 and scales only the red channel, so the fill
                // flickers between blue-violet and magenta.
                float pulse = 0.78f + 0.22f * Mathf.Sin(Time.time * 8f);
                // The 0.1 floor keeps the division finite when the duration is zero or tiny; the
                // ratio shrinks as OverdriveTimer counts down.
                float maxDur = Mathf.Max(0.1f, BondrewdSynergies.GetBlessedFormDuration(ctrl.Body));
                float ratio = Mathf.Clamp01(ctrl.OverdriveTimer / maxDur);
                _primaryFillRect.anchorMax = new Vector2(ratio, 1f);
                _primaryFill.color = new Color(0.96f * pulse, 0.28f, 0.96f, 0.96f);
                _primaryBorder.color = new Color(1f, 0.65f, 1f, 0.95f);
                _primaryLabel.text = $"BLESSED FORM: {ctrl.OverdriveTimer:0.0}s";
                if (_thresholdNotch != null)
                {
                    // The notch is hidden during overdrive and turned back on by whichever
                    // non-overdrive branch runs next.
                    _thresholdNotch.gameObject.SetActive(false);
                }
            }
            else
            {
                // The notch is placed at threshold/100 while the fill uses AbyssCharge/MaxCharge,
                // so the notch marks the point where the fill meets the threshold only when
                // MaxCharge is 100. For example, a threshold of 60 puts the notch at 0.6 of the
                // bar.
                float threshold = BondrewdConfig.CartridgeSaveThreshold;
                float thresholdNorm = Mathf.Clamp01(threshold / 100f);
                float chargeNorm = Mathf.Clamp01(ctrl.AbyssCharge / BondrewdController.MaxCharge);
                // Ready needs both enough raw charge and an expired cooldown; full charge during a
                // cooldown still shows the normal colours.
                bool saveReady = ctrl.AbyssCharge >= threshold && ctrl.CartridgeSaveCooldown <= 0f;

                _primaryFillRect.anchorMax = new Vector2(chargeNorm, 1f);

                if (saveReady)
                {
                    _primaryFill.color = new Color(0.76f, 0.32f, 1f, 0.96f);
                    _primaryBorder.color = new Color(1f, 0.72f, 0.98f, 0.95f);
                    if (_thresholdNotch != null)
                    {
                        _thresholdNotch.gameObject.SetActive(true);
                        _thresholdNotch.anchorMin = new Vector2(thresholdNorm, 0f);
                        _thresholdNotch.anchorMax = new Vector2(thresholdNorm, 1f);
                        if (_thresholdNotchImg != null)
                        {
                            _thresholdNotchImg.color = new Color(1f, 0.94f, 0.55f, 0.95f);
                        }
                    }
                }
                else
                {
                    _primaryFill.color = new Color(0.52f, 0.24f, 0.90f, 0.94f);
                    _primaryBorder.color = new Color(0.68f, 0.44f, 0.98f, 0.85f);
                    if (_thresholdNotch != null)
                    {
                        _thresholdNotch.gameObject.SetActive(true);
                        _thresholdNotch.anchorMin = new Vector2(thresholdNorm, 0f);
                        _thresholdNotch.anchorMax = new Vector2(thresholdNorm, 1f);
                        if (_thresholdNotchImg != null)
                        {
                            _thresholdNotchImg.color = new Color(0.85f, 0.75f, 1f, 0.65f);
                        }
                    }
                }

                // Shows the ready tag first, then the cooldown rounded to whole seconds by the "0"
                // format, and otherwise nothing.
                string saveHint = saveReady
                    ? "  [CARTRIDGE SAVE READY]"
                    : ctrl.CartridgeSaveCooldown > 0f
                        ? $"  [SAVE CD: {ctrl.CartridgeSaveCooldown:0}s]"
                        : string.Empty;
                // The charge is rounded and always followed by a percent sign, whatever MaxCharge
                // is.
                _primaryLabel.text = $"ABYSSAL CHARGE: {Mathf.RoundToInt(ctrl.AbyssCharge)}%{saveHint}";
            }
        }
    }
}
