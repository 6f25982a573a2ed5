/*
 * Adds vertical scrolling to the AbilityGrid so it shows at most VisibleRows rows at a time.
 * Install attaches the component after the grid's Awake. Build then moves every entry and the
 * selection circle into a stretched content rect inside a masked viewport and lays the entries out
 * again as square cells sized to fit. On each LateUpdate, firstRow is moved to keep the selected
 * row visible. The content offset, per-entry growth and selection circle then ease toward their
 * targets, and the scrollbar is redrawn. The Init patch calls SnapToSelection so the next frame
 * jumps straight to those targets.
 */
using HarmonyLib;
using MiraVia.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MiraVia.UI
{
    /// <summary>
    /// Yetenek ızgarasındaki yeteneklerin en fazla 10 satırlık bölüm halinde,
    /// dikey olarak KAYARAK gösterilmesi.
    ///
    /// Tüm kaydırma, orijinal içeriği sarmalayan (parent) tek bir RectTransform'un
    /// anchoredPosition'ı ile yapılır; dolu / boş yuvaların tamamı ve seçim çemberi bu
    /// sarmalayıcının çocuğu olarak kayar. Kırpma, dış görünüm alanındaki RectMask2D ile yapılır.
    /// </summary>
    internal sealed class AbilityGridScroll : MonoBehaviour
    {
        /// <summary>Ekranda aynı anda gösterilen satır sayısı.</summary>
        public const int VisibleRows = 10;
        /// <summary>Kaydırma kayarken yaklaşma keskinliği.</summary>
        const float ScrollSharpness = 14f;
        /// <summary>Seçim çemberi hedefine kayarken yaklaşma keskinliği.</summary>
        const float CircleSharpness = 22f;
        /// <summary>Seçili yuvanın büyüyüp küçülmesi: bileşen değeri selectedScale / nonSelectedScale sayısına kayar.</summary>
        const float GrowSharpness = 18f;
        /// <summary>
        /// Width, in UI units, of both the scrollbar track and its thumb.
        /// </summary>
        const float BarWidth = 22f;

        /// <summary>
        /// References into AbilityGrid's private fields; entrySize is written back in Build so the
        /// grid itself uses the recomputed cell size.
        /// </summary>
        static readonly AccessTools.FieldRef<AbilityGrid, AbilityGridEntry[]> gridRef =
            AccessTools.FieldRefAccess<AbilityGrid, AbilityGridEntry[]>("grid");
        static readonly AccessTools.FieldRef<AbilityGrid, int> rowsRef =
            AccessTools.FieldRefAccess<AbilityGrid, int>("rows");
        static readonly AccessTools.FieldRef<AbilityGrid, float> entrySizeRef =
            AccessTools.FieldRefAccess<AbilityGrid, float>("entrySize");
        static readonly AccessTools.FieldRef<AbilityGrid, bool> keyboardMouseRef =
            AccessTools.FieldRefAccess<AbilityGrid, bool>("usesKeyboardAndMouse");
        /// <summary>
        /// Fixed offset added to every entry's laid-out position.
        /// </summary>
        static readonly Vector2 GridPadding = new Vector2(126f, -122f);

        AbilityGrid owner;
        AbilityGridEntry[] entries;

        RectTransform content;
        RectTransform track;
        RectTransform thumb;

        Vector2 contentBase;
        int columns;
        int rows;
        int visibleRows;
        float entrySize;

        /// <summary>
        /// firstRow is the top visible row, and offset is the content's current upward shift, which
        /// eases toward firstRow * entrySize.
        /// </summary>
        int firstRow;
        int lastSelected = -1;
        float offset;
        /// <summary>
        /// While true, the next LateUpdate places content, growth and circle directly at their
        /// targets; it starts true so the first frame does not animate in.
        /// </summary>
        bool snap = true;
        Vector2 circlePos;
        /// <summary>
        /// Growth factor for each entry: 1 when unselected, and selectedScale / nonSelectedScale
        /// once fully grown.
        /// </summary>
        float[] grow;

        static Sprite roundSprite;

        public int FirstRow => firstRow;
        /// <summary>
        /// For example, 14 rows with 10 visible gives 4, and a grid that fits entirely gives 0.
        /// </summary>
        public int MaxFirstRow => Mathf.Max(0, rows - visibleRows);

        public static void Install(AbilityGrid grid)
        {
            // Skips grids that already scroll, and grids with no entries or no selection circle.
            if (grid == null || grid.GetComponent<AbilityGridScroll>() != null) return;
            var entries = gridRef(grid);
            if (entries == null || entries.Length == 0 || grid.selectionCircle == null) return;
            var scroll = grid.gameObject.AddComponent<AbilityGridScroll>();
            try
            {
                scroll.Build(grid, entries);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Yetenek listesi kaydirma kurulamadi: " + e);
                // Removing the component keeps LateUpdate from running on a half-built layout;
                // objects already created or reparented are not restored.
                Object.Destroy(scroll);
            }
        }

        public void SnapToSelection()
        {
            snap = true;          // ilk çerçevede kayarak gelmeden doğrudan konumlan
            // Resetting lastSelected makes the next frame re-check the selected row's visibility.
            lastSelected = -1;
        }

        /// <summary>
        /// The result is clamped to 0..MaxFirstRow.
        /// </summary>
        public void ScrollBy(int rowsDelta) => firstRow = Mathf.Clamp(firstRow + rowsDelta, 0, MaxFirstRow);

        void Build(AbilityGrid grid, AbilityGridEntry[] gridEntries)
        {
            owner = grid;
            entries = gridEntries;
            var area = (RectTransform)grid.transform;
            var r = area.rect;

            // columns and rows are at least 1, so the divisions here and in LateUpdate never
            // divide by zero.
            columns = Mathf.Max(1, grid.columns);
            rows = Mathf.Max(1, rowsRef(grid));
            visibleRows = Mathf.Min(rows, VisibleRows);
            // Square cells that together fill 90% of the area for the visible rows; for example, a
            // 1000 by 900 area with 10 columns and 10 visible rows gives sqrt(1000*900*0.9/100) =
            // 90.
            entrySize = Mathf.Sqrt(r.width * r.height * 0.9f / (columns * visibleRows));
            entrySizeRef(grid) = entrySize;

            var viewport = NewRect("MitarelMod_GridViewport", area);
            // The viewport takes the selection circle's sibling slot, which keeps the grid's
            // drawing order.
            viewport.SetSiblingIndex(grid.selectionCircle.GetSiblingIndex());

            content = NewRect("MitarelMod_GridContent", viewport);
            // contentBase is the rest position; LateUpdate shifts content upward from it by
            // offset.
            contentBase = content.anchoredPosition;
            grid.selectionCircle.SetParent(content, false);

            grow = new float[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                var e = entries[i];
                e.rectTrans.SetParent(content, false);
                // Entries fill rows left to right from the area's top-left corner; for example,
                // with 6 columns, entry 13 lands in row 2, column 1.
                int row = i / columns;
                int col = i % columns;
                e.rectTrans.anchoredPosition =
                    GridPadding + new Vector2(col * entrySize - r.width / 2f, -row * entrySize + r.height / 2f);
                grow[i] = 1f;
                ApplyScale(i);
            }

            // The visible window runs from just above the first row to just below the last visible
            // row, measured from the first entry's drawn center.
            float firstRowY = VisualCenter(entries[0]).y;
            float lastRowY = firstRowY - (visibleRows - 1) * entrySize;
            float viewTop = firstRowY + entrySize * 0.64f;
            float viewBottom = lastRowY - entrySize * 0.55f;
            var mask = viewport.gameObject.AddComponent<RectMask2D>();
            // RectMask2D padding is ordered left, bottom, right, top: the negative sides widen the
            // mask past the area horizontally, while bottom and top trim it to the window.
            mask.padding = new Vector4(-400f, viewBottom - r.yMin, -400f, r.yMax - viewTop);
            mask.softness = new Vector2Int(0, Mathf.RoundToInt(entrySize * 0.08f));

            // A scrollbar is built only when the rows overflow, and it is placed right of the last
            // entry in the first row.
            if (rows > visibleRows)
                BuildScrollbar(area,
                    VisualCenter(entries[Mathf.Min(columns, entries.Length) - 1]).x + entrySize * 0.75f,
                    viewTop, viewBottom);
        }

        static RectTransform NewRect(string name, RectTransform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = parent.pivot;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return rect;
        }

        /// <summary>
        /// Returns the entry's center as drawn, correcting localPosition for pivot and scale.
        /// </summary>
        Vector2 VisualCenter(AbilityGridEntry e)
        {
            var t = e.rectTrans;
            var size = Vector2.Scale(t.rect.size, t.localScale);
            return (Vector2)t.localPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - t.pivot, size);
        }

        void BuildScrollbar(RectTransform parent, float x, float top, float bottom)
        {
            // The track is inset by a quarter cell at each end.
            float pad = entrySize * 0.25f;

            track = NewBar("MitarelMod_GridScrollbar", parent, new Color(0f, 0f, 0f, 0.22f));
            track.anchorMin = track.anchorMax = new Vector2(0.5f, 0.5f);
            track.sizeDelta = new Vector2(BarWidth, (top - bottom) - pad * 2f);
            track.localPosition = new Vector3(x, (top + bottom) / 2f, 0f);

            thumb = NewBar("Thumb", track, new Color(1f, 1f, 1f, 0.9f));
            // The thumb hangs from the track's top, so a negative y moves it down.
            thumb.anchorMin = thumb.anchorMax = new Vector2(0.5f, 1f);
            thumb.pivot = new Vector2(0.5f, 1f);
        }

        static RectTransform NewBar(string name, RectTransform parent, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.sprite = RoundSprite();
            img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = false;
            return rect;
        }

        /// <summary>Kaydırma çubuğu için 9 dilimli, 32 piksellik yuvarlak sprite.</summary>
        static Sprite RoundSprite()
        {
            if (roundSprite != null) return roundSprite;
            const int n = 32;
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float dx = x + 0.5f - n / 2f;
                float dy = y + 0.5f - n / 2f;
                // Alpha is 1 within radius 16 and falls to 0 across one pixel at the edge, giving
                // an antialiased disc; a pixel 15.5 from the center gets 0.5.
                float a = Mathf.Clamp01(n / 2f - Mathf.Sqrt(dx * dx + dy * dy));
                px[y * n + x] = new Color(1f, 1f, 1f, a);
            }
            tex.SetPixels(px);
            tex.Apply();
            tex.wrapMode = TextureWrapMode.Clamp;
            // These flags keep the cached texture and sprite from being unloaded as unused assets.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            // The 15-pixel borders keep the rounded ends unstretched when the sliced image is
            // resized.
            roundSprite = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f),
                100f, 0, SpriteMeshType.FullRect, new Vector4(15f, 15f, 15f, 15f));
            roundSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return roundSprite;
        }

        void ApplyScale(int i)
        {
            var t = entries[i].rectTrans;
            var size = t.rect.size;
            // Scale is set so the drawn size equals nonSelectedScale * grow * entrySize whatever
            // the rect size; for example, a 100-unit rect with entrySize 90, nonSelectedScale 0.8
            // and grow 1 gives a scale of 0.72.
            float s = owner.nonSelectedScale * grow[i] * entrySize;
            t.localScale = new Vector3(s / size.x, s / size.y, 1f);
        }

        /// <summary>
        /// Gives the fraction of the remaining distance to cover this frame, independent of frame
        /// rate; k = 14 at 1/60 s gives about 0.21.
        /// </summary>
        static float Approach(float k, float dt) => 1f - Mathf.Exp(-k * dt);

        void LateUpdate()
        {
            if (owner == null || content == null || !owner.enabled) return;
            // Unscaled time keeps the animation running even when the game's time scale is zero or
            // changed.
            float dt = Time.unscaledDeltaTime;
            // SelectedIcon is clamped into the entry range before it is used as an index.
            int sel = Mathf.Clamp(owner.SelectedIcon, 0, entries.Length - 1);

            if (keyboardMouseRef(owner) && Mouse.current != null)
            {
                float wheel = Mouse.current.scroll.ReadValue().y;
                // Each frame with wheel movement scrolls one row; the clamp below keeps the result
                // in range.
                if (wheel > 0.01f) firstRow--;
                else if (wheel < -0.01f) firstRow++;
            }

            // Only a change of selection pulls the view, so wheel scrolling is not undone while
            // the selection stays put. For example, with 6 columns, 10 visible rows and firstRow
            // 0, selecting entry 65 (row 10) sets firstRow to 1.
            if (sel != lastSelected)
            {
                int selRow = sel / columns;
                if (selRow < firstRow) firstRow = selRow;
                else if (selRow > firstRow + visibleRows - 1) firstRow = selRow - visibleRows + 1;
                lastSelected = sel;
            }
            firstRow = Mathf.Clamp(firstRow, 0, MaxFirstRow);

            float target = firstRow * entrySize;
            offset = snap ? target : Mathf.Lerp(offset, target, Approach(ScrollSharpness, dt));
            // Snaps the last half unit so the easing does not continue with ever smaller steps.
            if (Mathf.Abs(offset - target) < 0.5f) offset = target;
            content.anchoredPosition = contentBase + new Vector2(0f, offset);

            // Falls back to no growth when nonSelectedScale is near zero, to avoid dividing by it.
            float grown = owner.nonSelectedScale > 0.0001f ? owner.selectedScale / owner.nonSelectedScale : 1f;
            float g = snap ? 1f : Approach(GrowSharpness, dt);
            for (int i = 0; i < entries.Length; i++)
            {
                // Null entries keep their last scale.
                if (entries[i] == null) continue;
                grow[i] = Mathf.Lerp(grow[i], i == sel ? grown : 1f, g);
                ApplyScale(i);
            }

            // The circle follows the selected entry's laid-out position inside content, so it
            // scrolls along with it.
            var circleTarget = entries[sel].rectTrans.anchoredPosition;
            circlePos = snap ? circleTarget : Vector2.Lerp(circlePos, circleTarget, Approach(CircleSharpness, dt));
            owner.selectionCircle.anchoredPosition = circlePos;

            UpdateScrollbar();
            // snap is cleared after one frame.
            snap = false;
        }

        void UpdateScrollbar()
        {
            if (track == null) return;
            float trackH = track.rect.height;
            // Thumb height is the visible share of the track, with a 44-unit minimum. For example,
            // a 400-unit track showing 10 of 20 rows gives 200, and at half the maximum offset the
            // thumb sits 100 below the top.
            float thumbH = Mathf.Max(trackH * visibleRows / rows, 44f);
            float t = MaxFirstRow > 0 ? Mathf.Clamp01(offset / (MaxFirstRow * entrySize)) : 0f;
            thumb.sizeDelta = new Vector2(BarWidth, thumbH);
            thumb.anchoredPosition = new Vector2(0f, -(trackH - thumbH) * t);
        }
    }

    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class Patch_AbilityGrid_Awake
    {
        /// <summary>
        /// Runs after the grid's Awake, so the Core prefix on the same method has already filled
        /// the ability lists.
        /// </summary>
        private static void Postfix(AbilityGrid __instance) => AbilityGridScroll.Install(__instance);
    }

    [HarmonyPatch(typeof(AbilityGrid), "Init")]
    internal static class Patch_AbilityGrid_Init
    {
        /// <summary>
        /// After each grid Init, the next frame jumps to the current selection instead of easing
        /// from the old position.
        /// </summary>
        private static void Postfix(AbilityGrid __instance)
        {
            var scroll = __instance.GetComponent<AbilityGridScroll>();
            if (scroll != null) scroll.SnapToSelection();
        }
    }
}
