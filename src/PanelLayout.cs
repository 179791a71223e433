/*
 * Geometry helpers for the popup: cycling its display mode, placing it beside an anchor point
 * inside a screen's working area, and dividing the card area into eight slots. Nothing here
 * touches controls, so each result depends only on the arguments.
 */
using System.Drawing;

namespace BatteryPulse {
    internal static class PanelLayout {
        /// <summary>
        /// Cycles Hidden → Summary → Expanded → Hidden; any other value also leads to Hidden.
        /// </summary>
        internal static PanelMode Next(PanelMode current) {
            return current == PanelMode.Hidden
                ? PanelMode.Summary
                : current == PanelMode.Summary ? PanelMode.Expanded : PanelMode.Hidden;
        }

        /// <summary>
        /// Starts centred horizontally on the anchor and just below it, both clamped to the working
        /// area. If the popup fits above the anchor, it goes there instead. Otherwise, if it would
        /// still cover the anchor, it moves to the left of the anchor, or to the right if only that
        /// fits.
        /// </summary>
        internal static Point PopupOrigin(Rectangle work, Size popup, Point anchor, int gap) {
            int x = System.Math.Max(work.Left, System.Math.Min(anchor.X - popup.Width / 2, work.Right - popup.Width));
            int y = System.Math.Max(work.Top, System.Math.Min(anchor.Y + gap, work.Bottom - popup.Height));
            if (anchor.Y - popup.Height - gap >= work.Top) {
                y = System.Math.Min(work.Bottom - popup.Height, anchor.Y - popup.Height - gap);
            } else if (new Rectangle(x, y, popup.Width, popup.Height).Contains(anchor)) {
                if (anchor.X - popup.Width - gap >= work.Left) x = anchor.X - popup.Width - gap;
                else if (anchor.X + popup.Width + gap <= work.Right) x = anchor.X + gap;
            }
            return new Point(x, y);
        }

        internal static Rectangle[] Cards(Rectangle area, bool wide, int gap) {
            int columns = wide ? 3 : 2, rows = wide ? 3 : 4;
            // Each entry is (column, row, column span) for the card at that index. The wide grid
            // is 3×3 with card 6 spanning two columns; the narrow grid is 2×4.
            int[,] slots = wide
                ? new[,] { { 0, 0, 1 }, { 1, 0, 1 }, { 2, 0, 1 }, { 0, 1, 1 }, { 1, 1, 1 },
                    { 2, 1, 1 }, { 0, 2, 2 }, { 2, 2, 1 } }
                : new[,] { { 0, 0, 1 }, { 0, 1, 1 }, { 1, 0, 1 }, { 0, 2, 1 }, { 1, 2, 1 },
                    { 1, 1, 1 }, { 0, 3, 1 }, { 1, 3, 1 } };
            var result = new Rectangle[8];
            int usableWidth = area.Width - (columns - 1) * gap, usableHeight = area.Height - (rows - 1) * gap;
            for (int index = 0; index < result.Length; index++) {
                int left = slots[index, 0], top = slots[index, 1], right = left + slots[index, 2];
                // Edges come from integer division of the space left after gaps. For example,
                // width 1000, gap 9 and three columns leave 982 usable, so column 1 runs from 327
                // + 9 = 336 to 654 + 9 = 663.
                int x1 = area.X + left * usableWidth / columns + left * gap;
                int y1 = area.Y + top * usableHeight / rows + top * gap;
                int x2 = area.X + right * usableWidth / columns + (right - 1) * gap;
                int y2 = area.Y + (top + 1) * usableHeight / rows + top * gap;
                result[index] = Rectangle.FromLTRB(x1, y1, x2, y2);
            }
            return result;
        }
    }
}
