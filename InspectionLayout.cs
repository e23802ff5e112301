/*
 * Computes pixel boxes for three inspection screens from a width and dpi, with sizes given at 96
 * dpi and scaled by S. Stress places three or six cards beside or above a 16:9 preview. Keyboard
 * lays rows of key widths into an area. Overview sizes a card grid next to an optional preview.
 */
using System;
using System.Linq;

namespace PelnoVia.Inspector
{
    public static partial class InspectionLayout
    {
        public sealed class KeyBox { public int X, Y, Width, Height; }
        public sealed class StressGeometry { public KeyBox Preview; public KeyBox[] Cards; public int Height; }

        public static StressGeometry Stress(int width, int viewportHeight, int dpi, bool cpuOnly)
        {
            // At 144 dpi, S(12) is 18.
            int S(int n) => (int)Math.Round(n * dpi / 96.0);
            int gap = S(12), count = cpuOnly ? 3 : 6;
            // Wide layouts put the preview on the left and a 350-unit, two-column card strip on
            // the right; narrower ones stack the cards above the centred preview.
            bool wide = width >= S(900);
            int columns = wide ? 2 : width >= S(600) ? 3 : 2;
            int leftWidth = wide ? S(350) : width;
            int cardWidth = Math.Max(1, (leftWidth - gap * (columns - 1)) / columns), cardHeight = S(88);
            int rows = (count + columns - 1) / columns;
            int listHeight = rows * cardHeight + (rows - 1) * gap;
            int availablePreview = wide ? Math.Max(1, width - leftWidth - gap) : width;
            int maximumHeight = Math.Min(S(320), Math.Max(S(180), viewportHeight - S(190)));
            // At 96 dpi with width 1000, viewport 700 and six cards, the cards are 169 wide in 3
            // rows, for a list height of 288. The preview space is 638 and the height cap is 320,
            // so the preview is 568 by 319, placed at X 35, and Height is 319.
            int previewWidth = Math.Min(availablePreview, maximumHeight * 16 / 9);
            int previewHeight = previewWidth * 9 / 16;
            var preview = new KeyBox { X = wide ? (availablePreview - previewWidth) / 2 : (width - previewWidth) / 2, Y = wide ? 0 : listHeight + gap, Width = previewWidth, Height = previewHeight };
            var cards = Enumerable.Range(0, count).Select(i => new KeyBox { X = (wide ? availablePreview + gap : 0) + i % columns * (cardWidth + gap), Y = i / columns * (cardHeight + gap), Width = cardWidth, Height = cardHeight }).ToArray();
            return new StressGeometry { Preview = preview, Cards = cards, Height = wide ? Math.Max(listHeight, previewHeight) : listHeight + gap + previewHeight };
        }

        public static KeyBox[][] Keyboard(double[][] units, int width, int height, int dpi)
        {
            if (units.Length == 0 || width <= 0 || height <= 0) return Array.Empty<KeyBox[]>();
            double scale = dpi / 96.0;
            int columns = units.Max(row => row.Length), rows = units.Length;
            // Every key column and row needs at least 2 px, or nothing is returned; gap and pad
            // are then limited so that minimum still fits.
            if (columns == 0 || width < columns * 2 || height < rows * 2) return Array.Empty<KeyBox[]>();
            int gap = Math.Min((int)Math.Round(4 * scale), Math.Min((width - columns * 2) / (columns + 1), (height - rows * 2) / (rows + 1)));
            int pad = Math.Min((int)Math.Round(8 * scale), Math.Min((width - columns * 2 - gap * (columns - 1)) / 2, (height - rows * 2 - gap * (rows - 1)) / 2));
            // The unit is set by the row needing the most room, capped at 64 scaled pixels, so
            // every row fits the width.
            double unit = Math.Min(64 * scale, units.Where(row => row.Length != 0).Min(row => (width - pad * 2 - gap * (row.Length - 1)) / row.Sum()));
            int keyHeight = Math.Min((int)Math.Round(46 * scale), (height - pad * 2 - gap * (rows - 1)) / rows);
            int actualWidth = units.Where(row => row.Length != 0).Max(row => (int)Math.Round(row.Sum() * unit) + gap * (row.Length - 1));
            int left = (width - actualWidth) / 2, top = (height - rows * keyHeight - gap * (rows - 1)) / 2;
            // Key edges are rounded from the running sum of widths, so rounding errors never build
            // up along a row; all rows share one left offset that centres the widest row.
            return units.Select((row, index) => { double offset = 0; return row.Select((value, col) => { int start = (int)Math.Round(offset * unit); offset += value; int end = (int)Math.Round(offset * unit); return new KeyBox { X = left + start + col * gap, Y = top + index * (keyHeight + gap), Width = end - start, Height = keyHeight }; }).ToArray(); }).ToArray();
        }

        public static (int previewWidth, int leftWidth, int columns, int cardWidth, int cardHeight, int height, int gap) Overview(int width, int dpi, int count) {
            int S(int value) => (int)Math.Round(value * dpi / 96.0);
            int gap = S(8), card = S(142);
            // The preview appears only from 812 scaled pixels, at 42 percent of the width clamped
            // between 340 and 540.
            int previewWidth = width >= S(812) ? Math.Min(S(540), Math.Max(S(340), (int)(width * 0.42))) : 0;
            int leftWidth = previewWidth == 0 ? width : width - previewWidth - S(16);
            // At 96 dpi with width 1000, the preview is 420 and the left width 564, and
            // (564+8)/150 gives 3 columns of 182; nine cards then take 3 rows, 220 high.
            int columns = Math.Max(1, Math.Min(3, (leftWidth + gap) / (card + gap)));
            int cardWidth = (leftWidth - (columns - 1) * gap) / columns, cardHeight = S(68), rows = (count + columns - 1) / columns;
            return (previewWidth, leftWidth, columns, cardWidth, cardHeight, rows * cardHeight + (rows - 1) * gap, gap);
        }
    }
}
