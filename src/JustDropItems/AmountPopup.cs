/*
 * Draws a small window next to a hovered inventory icon that shows how many items dropping a given
 * amount takes from a stack. Show and ShowText build or reuse one shared window. Unchanged
 * compares each request with the last one drawn, so a repeated request only moves the window with
 * Follow. Build creates the window on first use, taking the font and panel from the game's tooltip
 * prefab and the frame from its HUD prefab, and falls back to plain grey images. Position puts the
 * window on the first side of the icon where it fits inside the canvas.
 */
using Brateria.Shared;
using RoR2;
using RoR2.UI;
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

namespace JustDropItems
{
    // A small window beside a hovered icon showing what dropping an amount of a stack takes:
    // a bar split into kinds, drawn on the game's tooltip panel and font where they can be found.
    internal static class AmountPopup
    {
        /// <summary>
        /// The last request drawn, kept so Unchanged can spot a repeat; a change to any setting or
        /// to the language also counts as new.
        /// </summary>
        static RectTransform shownIcon;
        static bool shownBar;
        static StackModel shownModel;
        static int shownAmount, shownMax;
        static string shownText;
        static float shownScale;
        static float shownOpacity;
        static PopupSide shownSide;
        static bool shownBreakdown;
        static Language shownLanguage;

        // Only the caller that opened the popup closes it.
        internal static void Hide(object who)
        {
            // A null root (never built) or a different owner leaves the window as it is.
            if (root && owner == who)
            {
                root.SetActive(false);
            }
        }

        // True when this show would build the same window and only the position is stale.
        static bool Unchanged(
            object who, RectTransform icon, bool bar, StackModel m, int amount, int max, string text)
        {
            // Each field of the model is compared one by one, together with the settings that
            // affect size or look.
            var s = shownModel;
            if (root && root.activeSelf && owner == who && shownIcon == icon && shownBar == bar
                && s.permanent == m.permanent && s.ethereal == m.ethereal && s.temporary == m.temporary
                && s.shared == m.shared && s.etherealAllowed == m.etherealAllowed
                && s.temporaryAllowed == m.temporaryAllowed && s.order == m.order && shownAmount == amount
                && shownMax == max && string.Equals(shownText, text)
                && shownScale == Settings.popupScale.Value && shownOpacity == Settings.popupOpacity.Value
                && shownSide == Settings.popupSide.Value && shownBreakdown == Settings.showBreakdown.Value
                && shownLanguage == Language.currentLanguage)
            {
                return true;
            }

            // On a miss the new request is recorded before the window is rebuilt, so the next
            // identical call counts as unchanged.
            shownIcon = icon;
            shownBar = bar;
            shownModel = m;
            shownAmount = amount;
            shownMax = max;
            shownText = text;
            shownScale = Settings.popupScale.Value;
            shownOpacity = Settings.popupOpacity.Value;
            shownSide = Settings.popupSide.Value;
            shownBreakdown = Settings.showBreakdown.Value;
            shownLanguage = Language.currentLanguage;
            return false;
        }

        // Only the position is redone when nothing else changed.
        static void Follow(RectTransform icon)
        {
            // rootRt.sizeDelta is in the window's own units and rootRt carries the popup scale, so
            // the size is scaled to get the canvas-space size that Position fits.
            Position(icon, (RectTransform)rootRt.parent, rootRt.sizeDelta * Settings.popupScale.Value);
        }

        static GameObject root;
        static RectTransform rootRt;
        static RectTransform barRt;
        /// <summary>
        /// dim, fill and crosses hold one entry per kind, indexed by the ItemKind value: the same
        /// index order as the want array in Show and as kindColors.
        /// </summary>
        static Image[] dim = new Image[4];
        static Image[] fill = new Image[4];
        /// <summary>
        /// At most three dividing lines are needed, one after each of the first three kinds.
        /// </summary>
        static Image[] ticks = new Image[3];
        static RectTransform[] crosses = new RectTransform[4];
        static Image background;
        static Image frame;
        static Image hudFrame;
        static Color hudFrameColor;
        static CanvasGroup panelGroup;
        /// <summary>
        /// panelColor and frameColor are used only by the plain fallback panel.
        /// </summary>
        static readonly Color panelColor = new Color(0.1f, 0.1f, 0.12f);
        static readonly Color frameColor = new Color(0.55f, 0.55f, 0.6f);
        static readonly Color crossColor = new Color(1f, 0.38f, 0.38f, 0.95f);
        /// <summary>
        /// Index 1 and index 2 are replaced in LoadStyle by the game's style colours when those can
        /// be read.
        /// </summary>
        static readonly Color[] kindColors =
            { new Color(0.92f, 0.92f, 0.92f), new Color(0.62f, 0.85f, 1f), new Color(0.85f, 0.75f, 0.55f), new Color(0.45f, 0.45f, 0.45f) };
        /// <summary>
        /// A reused buffer for GetWorldCorners, so positioning allocates nothing.
        /// </summary>
        static readonly Vector3[] corners = new Vector3[4];
        /// <summary>
        /// The sides Position tries in turn, going round from the configured one.
        /// </summary>
        static readonly PopupSide[] order = { PopupSide.Right, PopupSide.Below, PopupSide.Left, PopupSide.Above };
        static TextMeshProUGUI numbers;
        static TextMeshProUGUI breakdown;
        /// <summary>
        /// Whoever opened the window last; Hide compares against it.
        /// </summary>
        static object owner;
        /// <summary>
        /// Set as soon as LoadStyle first runs, so the prefab lookup happens once even when it
        /// finds nothing.
        /// </summary>
        static bool styleLoaded;
        static GameObject tooltipPanel;
        static TMP_FontAsset font;
        static Material fontMaterial;

        /// <summary>
        /// Layout in the window's unscaled units: a 200-wide bar with 10 of padding and a 10 gap
        /// before the numbers, all in a 24-high top row.
        /// </summary>
        const float BarWidth = 200f;
        const float Pad = 10f;
        const float BarHeight = 14f;
        const float Gap = 10f;
        const float NumberSize = 20f;
        const float BreakdownSize = 15f;
        const float RowHeight = 24f;
        const float IconGap = 8f;
        const float CrossThickness = 2f;

        // A text-only window, without bar and numbers.
        internal static void ShowText(object who, RectTransform icon, string text)
        {
            // A destroyed or null icon shows nothing and leaves the current window as it is.
            if (!icon)
            {
                return;
            }
            if (Unchanged(who, icon, false, default(StackModel), 0, 0, text))
            {
                Follow(icon);
                return;
            }
            var overlay = Open(who, icon, false);
            // 80 is the smallest width; PlaceText widens it to fit the text. For text measuring
            // 150 by 20, width becomes max(80, 150 + 2 + 20) = 172 and height 20 + 20 + 4 = 44.
            var width = 80f;
            var height = 2f * Pad;
            PlaceText(text, -Pad, ref width, ref height);
            Finish(icon, overlay, width, height);
        }

        static RectTransform Open(object who, RectTransform icon, bool withBar)
        {
            // Build reparents the one shared window under this icon's overlay, so a single window
            // serves every icon.
            var overlay = Overlay.For(icon);
            Build(overlay);
            owner = who;
            root.SetActive(true);
            // Moved last among its siblings so it draws over everything else on that canvas.
            root.transform.SetAsLastSibling();
            ApplyBackground();
            // A text-only window hides the bar and numbers; Show turns them on again.
            barRt.gameObject.SetActive(withBar);
            numbers.gameObject.SetActive(withBar);
            var scale = Settings.popupScale.Value;
            rootRt.localScale = new Vector3(scale, scale, 1f);
            return overlay;
        }

        // The breakdown text below the top row; the window grows to hold it.
        static void PlaceText(string text, float top, ref float width, ref float height)
        {
            // Null or empty text hides the breakdown and leaves width and height unchanged.
            breakdown.gameObject.SetActive(!string.IsNullOrEmpty(text));
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            breakdown.text = text;
            var size = breakdown.GetPreferredValues(text);
            // The 2 is slack against rounding; 2 * Pad leaves room for the side insets.
            width = Mathf.Max(width, Mathf.Ceil(size.x) + 2f + 2f * Pad);
            var rt = breakdown.rectTransform;
            rt.anchoredPosition = new Vector2(0f, top);
            // With anchors stretched across the width, -2 * Pad on x insets the text Pad from each
            // side.
            rt.sizeDelta = new Vector2(-2f * Pad, Mathf.Ceil(size.y) + 2f);
            height += Mathf.Ceil(size.y) + 4f;
        }

        static void Finish(RectTransform icon, RectTransform overlay, float width, float height)
        {
            // The unscaled size goes on the RectTransform; Position needs the scaled size because
            // localScale shrinks or grows the window.
            rootRt.sizeDelta = new Vector2(width, height);
            Position(icon, overlay, new Vector2(width, height) * Settings.popupScale.Value);
        }

        // The bar shows the stack's kinds, the bright part being what this amount drops; the
        // numbers beside it read amount / max.
        internal static void Show(object who, RectTransform icon, StackModel model, int amount, int max, string extra = null)
        {
            if (!icon)
            {
                return;
            }
            if (Unchanged(who, icon, true, model, amount, max, extra))
            {
                Follow(icon);
                return;
            }
            var overlay = Open(who, icon, true);

            // p, e and t are how many permanent, ethereal and temporary items this amount takes;
            // the shared part of the take is always 0.
            model.Split(amount, out var p, out var e, out var t);
            // When more can move than max allows in one go, the bar covers only the first
            // max-sized batch.
            var truncated = model.Movable > max;
            int[] want;
            if (truncated)
            {
                model.Split(max, out var wp, out var we, out var wt);
                want = new[] { wp, we, wt, 0 };
            }
            else
            {
                want = new[] { model.permanent, model.ethereal, model.temporary, model.shared };
            }
            int[] take = { p, e, t, 0 };

            // `want` is what dropping the stack would produce; when max cuts the stack into
            // batches only the first batch fills the bar.
            var total = 0;
            foreach (var c in want)
            {
                total += c;
            }
            // Clamped to 1 so an empty stack divides by 1 instead of zero and every segment gets
            // width 0.
            total = Mathf.Max(1, total);

            var x = 0f;
            var ticksUsed = 0;
            var kinds = model.Kinds();
            for (var i = 0; i < 4; i++)
            {
                // The first three segments follow the stack's kind order; the fourth is the shared part.
                var k = i < 3 ? (int)kinds[i] : (int)ItemKind.Shared;
                // For want {6, 2, 2, 0} and an amount taking 3 permanent, the permanent segment is
                // 200 * 6 / 10 = 120 wide and its bright part 200 * 3 / 10 = 60, both starting at
                // the same x.
                var width = BarWidth * want[k] / total;
                Place(dim[k].rectTransform, x, width);
                // Segments narrower than a hundredth of a unit are disabled so they leave no
                // sliver.
                dim[k].enabled = width > 0.01f;
                var chosenWidth = BarWidth * take[k] / total;
                Place(fill[k].rectTransform, x, chosenWidth);
                fill[k].enabled = chosenWidth > 0.01f;

                // Dimmed where the kind is in the stack, full colour where this amount takes it;
                // a forbidden kind is dimmed further.
                var c = kindColors[k];
                var allowed = model.Allowed((ItemKind)k);
                // The dim part is the kind colour at 35% brightness; a kind that is not allowed
                // also drops to 60% alpha.
                dim[k].color = new Color(
                    c.r * 0.35f, c.g * 0.35f, c.b * 0.35f, allowed ? 1f : 0.6f);
                fill[k].color = c;

                // A forbidden kind this drop would move is crossed out.
                Cross(crosses[k], x, width, want[k] > 0 && !allowed);

                x += width;

                // A line after each of the first three kinds that is present, unless it falls at
                // the bar's end.
                if (want[k] > 0 && i < 3 && ticksUsed < ticks.Length && x < BarWidth - 0.5f)
                {
                    // The line is 2 wide and starts 1 before x, so it sits centred on the
                    // boundary.
                    ticks[ticksUsed].gameObject.SetActive(true);
                    Place(ticks[ticksUsed].rectTransform, x - 1f, 2f);
                    ticksUsed++;
                }
            }
            // Unused lines from a previous call are hidden.
            for (; ticksUsed < ticks.Length; ticksUsed++)
            {
                ticks[ticksUsed].gameObject.SetActive(false);
            }

            // When max cuts the stack, a small grey note after the numbers gives the stack's total.
            var note = truncated
                ? " <size=70%><color=#8C8C8C>" + Language.GetStringFormatted(Tokens.OfStack, model.Total) + "</color></size>"
                : string.Empty;
            // Rich text, which NewText turns on, renders the grey note at 70% size.
            numbers.text = $"{amount} / {max}{note}";

            // Measured with max in place of the amount, so the width does not change with the
            // amount; `+ 2` is slack.
            var worst = Mathf.Ceil(numbers.GetPreferredValues($"{max} / {max}{note}").x) + 2f;
            var nr = numbers.rectTransform;
            nr.anchoredPosition = new Vector2(Pad + BarWidth + Gap, -Pad);
            nr.sizeDelta = new Vector2(worst, RowHeight);

            // With the constants this is 230 plus the measured numbers width; the height is 44
            // before any breakdown text.
            var popupWidth = Pad + BarWidth + Gap + worst + Pad;
            var popupHeight = Pad + RowHeight + Pad;

            // The breakdown appears, when enabled, only for a stack with ethereal or temporary parts.
            var detail = Settings.showBreakdown.Value && (model.ethereal > 0 || model.temporary > 0)
                ? Breakdown(model.Kinds(), p, e, t)
                : null;
            if (!string.IsNullOrEmpty(extra))
            {
                // Extra text goes on its own line below the breakdown, or stands alone when there
                // is no breakdown.
                detail = detail == null ? extra : detail + "\n" + extra;
            }
            // The text starts 2 below the 24-high top row, at 36 from the top.
            PlaceText(detail, -(Pad + RowHeight + 2f), ref popupWidth, ref popupHeight);

            Finish(icon, overlay, popupWidth, popupHeight);
        }

        // The named kinds a stack splits into, dot-separated.
        static string Breakdown(ItemKind[] kinds, int p, int e, int t)
        {
            var parts = new List<string>(3);
            foreach (var k in kinds)
            {
                // A kind that is neither ethereal nor permanent takes the t count.
                var n = k == ItemKind.Ethereal ? e : k == ItemKind.Permanent ? p : t;
                if (n > 0)
                {
                    // Kinds with a zero count are skipped; if every count is zero the result is an
                    // empty string and PlaceText hides the text.
                    parts.Add(n + " " + Tokens.KindName(k));
                }
            }
            // The parts keep the order the kinds come in and are joined with a spaced middle dot.
            return string.Join("  ·  ", parts);
        }

        static void Place(RectTransform rt, float x, float width)
        {
            rt.anchoredPosition = new Vector2(x, 0f);
            // Negative widths become zero; a y size of 0 with the vertical anchors stretched, as
            // SegmentRect sets them, fills the bar's full height.
            rt.sizeDelta = new Vector2(Mathf.Max(0f, width), 0f);
        }

        // Red X over a part of the bar, corner to corner. Lines are rotated sprite-less images.
        static void Cross(RectTransform cross, float x, float width, bool show)
        {
            // Parts half a unit wide or less get no cross even when they are forbidden.
            show &= width > 0.5f;
            cross.gameObject.SetActive(show);
            if (!show)
            {
                return;
            }
            Place(cross, x, width);
            // Each line runs from corner to corner: for a part 28 wide and 14 high the length is
            // sqrt(784 + 196), about 31.3, at about 26.6 degrees.
            var diag = Mathf.Sqrt(width * width + BarHeight * BarHeight);
            var angle = Mathf.Atan2(BarHeight, width) * Mathf.Rad2Deg;
            for (var i = 0; i < 2; i++)
            {
                // The first two children are the lines Build adds, centred in the part; one is
                // rotated up and the other down.
                var line = (RectTransform)cross.GetChild(i);
                line.sizeDelta = new Vector2(diag, CrossThickness);
                line.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? angle : -angle);
            }
        }

        // Opacity from the settings, applied each time the popup opens.
        static void ApplyBackground()
        {
            // The HUD frame keeps its own tint, its alpha scaled by the opacity.
            var opacity = Settings.popupOpacity.Value;
            // hudFrame exists only when AddHudFrame found a sprite in the HUD prefab.
            if (hudFrame)
            {
                var c = hudFrameColor;
                c.a *= opacity;
                hudFrame.color = c;
            }
            // A copied game panel fades as a whole through its CanvasGroup; otherwise the plain
            // background takes the opacity directly.
            if (panelGroup)
            {
                panelGroup.alpha = opacity;
            }
            else
            {
                background.color = new Color(panelColor.r, panelColor.g, panelColor.b, opacity);
                // The plain frame is fainter than the background: at opacity 0.9 its alpha is
                // 0.54.
                frame.color = new Color(frameColor.r, frameColor.g, frameColor.b, Mathf.Min(1f, opacity * 0.6f));
            }
        }

        static void Position(RectTransform icon, RectTransform canvas, Vector2 size)
        {
            // GetWorldCorners returns bottom-left first and top-right third, which become min and
            // max in the canvas's local space.
            icon.GetWorldCorners(corners);
            var min = Overlay.ToLocal(canvas, icon, corners[0]);
            var max = Overlay.ToLocal(canvas, icon, corners[2]);
            var bounds = canvas.rect;
            // A configured side missing from order gives -1, which becomes 0, so Right is tried
            // first.
            var start = Math.Max(0, Array.IndexOf(order, Settings.popupSide.Value));

            // First side with room, starting at the configured one; if none has room, the
            // configured side is clamped to the canvas.
            var mid = (min + max) / 2f;
            for (var i = 0; i < order.Length; i++)
            {
                // Sides are tried in the round order from the configured one: Left gives Left,
                // Above, Right, Below.
                var rect = SideRect(order[(start + i) % order.Length], min, max, mid, size);
                if (rect.xMin >= bounds.xMin && rect.xMax <= bounds.xMax
                    && rect.yMin >= bounds.yMin && rect.yMax <= bounds.yMax)
                {
                    PlaceRect(rect);
                    return;
                }
            }

            var clamp = SideRect(order[start], min, max, mid, size);
            // Mathf.Max keeps the clamp range valid when the window is larger than the canvas, in
            // which case it is pinned to the lower-left edge.
            clamp.x = Mathf.Clamp(clamp.x, bounds.xMin, Mathf.Max(bounds.xMin, bounds.xMax - size.x));
            clamp.y = Mathf.Clamp(clamp.y, bounds.yMin, Mathf.Max(bounds.yMin, bounds.yMax - size.y));
            PlaceRect(clamp);
        }

        // The window on this side of the icon, IconGap away, centred along the other axis.
        static Rect SideRect(PopupSide side, Vector2 min, Vector2 max, Vector2 mid, Vector2 size)
        {
            // Rect positions are lower-left corners; Above is the default, for any side not
            // listed.
            switch (side)
            {
                case PopupSide.Right:
                    return new Rect(max.x + IconGap, mid.y - size.y / 2f, size.x, size.y);
                case PopupSide.Below:
                    return new Rect(mid.x - size.x / 2f, min.y - IconGap - size.y, size.x, size.y);
                case PopupSide.Left:
                    return new Rect(min.x - IconGap - size.x, mid.y - size.y / 2f, size.x, size.y);
                default:
                    return new Rect(mid.x - size.x / 2f, max.y + IconGap, size.x, size.y);
            }
        }

        // Pivot at the lower-left corner, so the rect's position is placed directly.
        static void PlaceRect(Rect rect)
        {
            // With the pivot at zero, localPosition sets the window's lower-left corner at the
            // rect's position.
            rootRt.pivot = Vector2.zero;
            rootRt.localPosition = new Vector3(rect.x, rect.y, 0f);
        }

        // The game's tooltip prefab lends its font and its description panel; the ethereal and
        // temporary colours come from the game's style sheet (cIsRental, cIsTemporary).
        static void LoadStyle()
        {
            if (styleLoaded)
            {
                return;
            }
            styleLoaded = true;

            // Without the prefab the window keeps the default text font and draws the plain panel.
            var prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/UI/Tooltip");
            if (prefab)
            {
                if (Log.Verbose)
                {
                    Log.Info("Tooltip prefab:\n" + Dump(prefab.transform, 0));
                }
                var canvas = prefab.GetComponent<Canvas>();
                if (canvas)
                {
                    // The tooltip canvas's extra shader channels are passed to Overlay, which the
                    // game's font material may need.
                    Overlay.AddShaderChannels(canvas.additionalShaderChannels);
                }

                tooltipPanel = FindDescriptionPanel(prefab);
                var text = prefab.GetComponentInChildren<TextMeshProUGUI>(true);
                if (text)
                {
                    font = text.font;
                    fontMaterial = text.fontSharedMaterial;
                }
            }
            // Each colour keeps its default when the style sheet has no usable entry.
            kindColors[1] = StyleColor("cIsRental", kindColors[1]);
            kindColors[2] = StyleColor("cIsTemporary", kindColors[2]);
        }

        static Color StyleColor(string style, Color fallback)
        {
            try
            {
                // Only the first hex colour in the style's opening tag is used, and only when it
                // has 6 to 8 hex digits.
                var s = TMP_Settings.defaultStyleSheet ? TMP_Settings.defaultStyleSheet.GetStyle(style) : null;
                var m = s != null ? System.Text.RegularExpressions.Regex.Match(s.styleOpeningDefinition, "#([0-9A-Fa-f]{6,8})") : System.Text.RegularExpressions.Match.Empty;
                // A 7-digit match fails TryParseHtmlString and returns the fallback, as does any
                // exception.
                if (m.Success && ColorUtility.TryParseHtmlString("#" + m.Groups[1].Value, out var color))
                {
                    return color;
                }
            }
            catch (Exception e)
            {
                Log.Debug($"Style {style}: {e.Message}");
            }
            return fallback;
        }

        static void Build(Transform canvas)
        {
            // Once built, the window is only moved to the requested canvas; false keeps its local
            // layout and does not carry over world position.
            if (root)
            {
                if (root.transform.parent != canvas)
                {
                    root.transform.SetParent(canvas, false);
                }
                return;
            }
            LoadStyle();

            // The root's CanvasGroup turns off raycasts and interaction, so the window never takes
            // clicks from the icon under it.
            root = new GameObject("JustDropItemsAmount", typeof(RectTransform), typeof(CanvasGroup));
            root.transform.SetParent(canvas, false);
            root.layer = canvas.gameObject.layer;
            var group = root.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;
            rootRt = (RectTransform)root.transform;
            rootRt.anchorMin = rootRt.anchorMax = new Vector2(0.5f, 0.5f);

            // CopyPanel either returns true or throws; the plain panel is used only when no
            // description panel was found.
            if (!tooltipPanel || !CopyPanel())
            {
                BuildPlainPanel();
            }

            // The bar is centred on the number row.
            barRt = NewRect("Bar", rootRt);
            barRt.anchorMin = barRt.anchorMax = new Vector2(0f, 1f);
            barRt.pivot = new Vector2(0f, 1f);
            // Pad + (24 - 14) / 2 = 15 down from the top, so the bar is centred in the number row.
            barRt.anchoredPosition = new Vector2(Pad, -(Pad + (RowHeight - BarHeight) / 2f));
            barRt.sizeDelta = new Vector2(BarWidth, BarHeight);
            var back = NewImage("Back", barRt);
            back.color = new Color(0f, 0f, 0f, 0.6f);
            Stretch(back.rectTransform);

            // Creation order sets draw order: bright parts over dim parts, lines over those,
            // crosses on top.
            for (var i = 0; i < 4; i++)
            {
                dim[i] = Segment("Kind" + i);
            }
            for (var i = 0; i < 4; i++)
            {
                fill[i] = Segment("Chosen" + i);
            }
            for (var i = 0; i < ticks.Length; i++)
            {
                ticks[i] = Segment("Border" + i);
                ticks[i].color = new Color(1f, 1f, 1f, 0.9f);
            }
            for (var i = 0; i < 4; i++)
            {
                crosses[i] = SegmentRect("Forbidden" + i);
                for (var j = 0; j < 2; j++)
                {
                    var line = NewImage("Line" + j, crosses[i]);
                    line.color = crossColor;
                    var rt = line.rectTransform;
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = Vector2.zero;
                }
                // Crosses start hidden; Cross turns on those it needs.
                crosses[i].gameObject.SetActive(false);
            }

            numbers = NewText("Numbers", NumberSize, FontStyles.Bold);
            var nr = numbers.rectTransform;
            // Anchored and pivoted at the top-left so Show can place the numbers by their top-left
            // corner.
            nr.anchorMin = nr.anchorMax = new Vector2(0f, 1f);
            nr.pivot = new Vector2(0f, 1f);
            numbers.alignment = TextAlignmentOptions.MidlineLeft;
            numbers.enableWordWrapping = false;

            breakdown = NewText("Breakdown", BreakdownSize, FontStyles.Normal);
            var br = breakdown.rectTransform;
            // Stretched across the window's width with its top edge as pivot; PlaceText sets the
            // inset and height.
            br.anchorMin = new Vector2(0f, 1f);
            br.anchorMax = new Vector2(1f, 1f);
            br.pivot = new Vector2(0.5f, 1f);
            breakdown.enableWordWrapping = false;

            AddHudFrame();
            // Built inactive; Open turns it on.
            root.SetActive(false);
        }

        // The nearest enabled Image above the tooltip's body text is its description panel;
        // null when there is none.
        static GameObject FindDescriptionPanel(GameObject tooltip)
        {
            // true includes inactive children, since prefab parts may be switched off.
            var controller = tooltip.GetComponentInChildren<TooltipController>(true);
            if (!controller || !controller.bodyLabel)
            {
                return null;
            }

            // The climb stops at the prefab root's parent, so the root itself is still checked.
            for (var p = controller.bodyLabel.transform.parent; p && p != tooltip.transform.parent; p = p.parent)
            {
                var image = p.GetComponent<Image>();
                if (image && image.enabled)
                {
                    if (Log.Verbose)
                    {
                        Log.Info("Popup panel: copying " + p.name);
                    }
                    return p.gameObject;
                }
            }
            return null;
        }

        // The game's description panel behind the window. When the tooltip's title lives under
        // the panel too, only the panel's image is copied; otherwise the panel is cloned and
        // stripped to its graphics.
        static bool CopyPanel()
        {
            var controller = tooltipPanel.GetComponentInParent<TooltipController>(true);
            GameObject copy;
            // If the title sits inside the panel, a clone would bring the title along, so a fresh
            // Image copies only the sprite settings.
            if (controller && controller.titleLabel && controller.titleLabel.transform.IsChildOf(tooltipPanel.transform))
            {
                var source = tooltipPanel.GetComponent<Image>();
                var image = NewImage("GamePanel", rootRt);
                image.sprite = source.sprite;
                image.type = source.type;
                image.fillCenter = source.fillCenter;
                image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
                image.color = source.color;
                // A custom material is copied; the default one is left for the new Image to pick
                // up on its own.
                if (source.material && source.material != source.defaultMaterial)
                {
                    image.material = source.material;
                }
                copy = image.gameObject;
            }
            else
            {
                // The clone is stripped so its text and behaviours do not run inside the window.
                copy = UnityEngine.Object.Instantiate(tooltipPanel, rootRt, false);
                copy.name = "GamePanel";
                copy.SetActive(true);
                StripToGraphics(copy);
            }

            var rt = (RectTransform)copy.transform;
            rt.localScale = Vector3.one;
            rt.localRotation = Quaternion.identity;
            rt.pivot = new Vector2(0.5f, 0.5f);
            Stretch(rt);
            // First sibling, so the bar and text draw over the panel.
            copy.transform.SetAsFirstSibling();

            // The CanvasGroup lets ApplyBackground fade the whole panel, children included.
            panelGroup = copy.GetComponent<CanvasGroup>() ?? copy.AddComponent<CanvasGroup>();
            panelGroup.blocksRaycasts = false;
            panelGroup.interactable = false;
            return true;
        }

        // The HUD's frame sprite: the first bordered Image on the item bar, its parents or their
        // direct children in the simple HUD prefab, laid over the window.
        static void AddHudFrame()
        {
            try
            {
                // WaitForCompletion loads synchronously, blocking until the prefab is ready.
                var hud = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/HUDSimple.prefab").WaitForCompletion();
                var display = hud != null ? hud.GetComponentInChildren<HUD>(true) : null;
                var bar = display && display.itemInventoryDisplay ? display.itemInventoryDisplay.transform : null;

                // The first Image with a bordered sprite other than the default UISprite.
                var report = new StringBuilder("HUD frame candidates (item bar and its parents):");
                Image found = null;
                // The search climbs from the item bar up to, but not including, the HUD root; if
                // no bar is found the loop never runs.
                for (var t = bar; t && t != hud.transform; t = t.parent)
                {
                    foreach (var im in t.GetComponents<Image>())
                    {
                        // A sprite with a non-zero border can be sliced into a frame; UISprite is
                        // excluded by name.
                        var framed = im.sprite && im.sprite.border != Vector4.zero && im.sprite.name != "UISprite";
                        report.Append($"\n  {t.name}: sprite {(im.sprite ? im.sprite.name : "none")} border {(im.sprite ? im.sprite.border.ToString() : "-")} " +
                            $"{im.type}, colour #{ColorUtility.ToHtmlStringRGBA(im.color)}, ppu x{im.pixelsPerUnitMultiplier}, " +
                            $"material {(im.material && im.material != im.defaultMaterial ? im.material.name : "default")}");
                        if (framed && !found)
                        {
                            found = im;
                            report.Append("  <- used");
                        }
                    }
                    // Direct children are checked only while nothing has been found at this level.
                    for (var i = 0; i < t.childCount && !found; i++)
                    {
                        if (!t.GetChild(i).TryGetComponent(out Image im))
                        {
                            continue;
                        }
                        if (im.sprite && im.sprite.border != Vector4.zero && im.sprite.name != "UISprite")
                        {
                            report.Append($"\n  {t.name}/{im.name}: sprite {im.sprite.name} border {im.sprite.border} {im.type}, " +
                                $"colour #{ColorUtility.ToHtmlStringRGBA(im.color)}" + "  <- used");
                            found = im;
                        }
                    }
                    if (found)
                    {
                        break;
                    }
                }
                if (Log.Verbose)
                {
                    Log.Info(report.ToString());
                }
                // Without a frame the window still works, just without one.
                if (!found)
                {
                    Log.Warn("HUD frame not found: the amount window has no frame.");
                    return;
                }

                hudFrame = NewImage("HudFrame", rootRt);
                hudFrame.sprite = found.sprite;

                // A simple sprite is drawn sliced so its border holds.
                hudFrame.type = found.type == Image.Type.Simple ? Image.Type.Sliced : found.type;
                hudFrame.fillCenter = found.fillCenter;
                hudFrame.pixelsPerUnitMultiplier = found.pixelsPerUnitMultiplier;
                if (found.material && found.material != found.defaultMaterial)
                {
                    hudFrame.material = found.material;
                }

                // The frame keeps the HUD's colour; ApplyBackground scales its alpha.
                hudFrameColor = found.color;
                Stretch(hudFrame.rectTransform);

                // Behind the text, in front of the game panel or the plain background.
                hudFrame.transform.SetSiblingIndex((panelGroup ? panelGroup.transform : background.transform).GetSiblingIndex() + 1);
            }
            catch (Exception e)
            {
                // A failure only costs the frame; the error is logged and building goes on.
                Log.Warn("HUD frame: " + e.Message);
            }
        }

        // A copy keeps only what is drawn: its texts and every behaviour but graphics and masks
        // go, and nothing takes raycasts.
        static void StripToGraphics(GameObject copy)
        {
            // Text objects are destroyed whole, except for the copy's root.
            foreach (var t in copy.GetComponentsInChildren<TMP_Text>(true))
            {
                if (t && t.gameObject != copy)
                {
                    // DestroyImmediate removes them at once, so the next search no longer finds
                    // components that are gone.
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // The null check skips components already destroyed along with a text object.
                if (mb && mb is not Graphic && mb is not Mask && mb is not RectMask2D)
                {
                    UnityEngine.Object.DestroyImmediate(mb);
                }
            }
            foreach (var g in copy.GetComponentsInChildren<Graphic>(true))
            {
                // No copied graphic may catch clicks meant for the icon.
                g.raycastTarget = false;
            }
        }

        // Grey fallback. The frame 1px outside the background edge leaves a border; it is drawn
        // first so the background sits over it.
        static void BuildPlainPanel()
        {
            frame = NewImage("Frame", rootRt);
            Stretch(frame.rectTransform);
            // Offsets of one unit on each side push the frame past the window's edges.
            frame.rectTransform.offsetMin = new Vector2(-1f, -1f);
            frame.rectTransform.offsetMax = new Vector2(1f, 1f);
            background = NewImage("Background", rootRt);
            Stretch(background.rectTransform);
        }

        // One line per object: its name, its components (Images with sprite, type, colour and
        // material) and its anchors, then its children indented.
        static string Dump(Transform t, int depth)
        {
            var sb = new StringBuilder();
            // Indented two spaces per level; inactive objects are marked "(off)".
            sb.Append(' ', depth * 2).Append(t.name).Append(t.gameObject.activeSelf ? "" : " (off)");
            foreach (var c in t.GetComponents<Component>())
            {
                // Missing components show up null and are skipped, as is the Transform itself.
                if (!c || c is Transform)
                {
                    continue;
                }
                sb.Append(" [").Append(c.GetType().Name);
                if (c is Image im)
                {
                    sb.Append(' ').Append(im.sprite ? im.sprite.name : "no sprite").Append(' ')
                        .Append(im.type).Append(' ').Append(ColorUtility.ToHtmlStringRGBA(im.color))
                        .Append(im.material && im.material != im.defaultMaterial ? " mat " + im.material.name : "");
                }
                sb.Append(']');
            }
            if (t is RectTransform rt)
            {
                sb.Append($" anchors {rt.anchorMin}-{rt.anchorMax} offsets {rt.offsetMin}/{rt.offsetMax}");
            }
            sb.Append('\n');
            for (var i = 0; i < t.childCount; i++)
            {
                // Recursive: each child's lines come right after its parent's.
                sb.Append(Dump(t.GetChild(i), depth + 1));
            }
            return sb.ToString();
        }

        // A full-height strip pinned to the bar's left edge; Place() sets its x and width.
        static RectTransform SegmentRect(string name)
        {
            var rt = NewRect(name, barRt);
            // x anchors both at 0 pin the strip's x to the bar's left edge; y anchors 0 to 1 give
            // it the bar's height.
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 0.5f);
            return rt;
        }

        static Image Segment(string name)
        {
            var image = SegmentRect(name).gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        static RectTransform NewRect(string name, Transform parent)
        {
            // The layer matches the parent so the canvas renders the new object with it.
            var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static Image NewImage(string name, Transform parent)
        {
            var image = NewRect(name, parent).gameObject.AddComponent<Image>();
            image.raycastTarget = false;
            return image;
        }

        static TextMeshProUGUI NewText(string name, float size, FontStyles style)
        {
            var text = NewRect(name, rootRt).gameObject.AddComponent<TextMeshProUGUI>();
            // Without the tooltip font and material, TextMeshPro's default font is used.
            if (font)
            {
                text.font = font;
            }

            if (fontMaterial)
            {
                text.fontSharedMaterial = fontMaterial;
            }
            text.fontSize = size;
            text.fontStyle = style;

            text.alignment = TextAlignmentOptions.Center;
            text.raycastTarget = false;
            // Rich text is needed for the note's size and colour tags in Show.
            text.richText = true;
            return text;
        }

        static void Stretch(RectTransform rt)
        {
            // Fills the parent exactly; BuildPlainPanel then widens the frame past it.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }
}
