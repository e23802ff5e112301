/*
 * The layouts the main window uses: keys sized so that every label fits, and the overview's column
 * count.
 */
using System;
using System.Linq;

namespace PelnoVia.Inspector {
    public static partial class InspectionLayout {
        /// <summary>
        /// Each row of units holds key widths in unit multiples, and each width becomes a box in
        /// pixels. Sizes scale from a 96 dpi base, so at 192 dpi the gap is 12, the padding 24 and
        /// the height 92. textWidths must have the same shape as units.
        /// </summary>
        public static KeyBox[][] Keyboard(double[][] units, int[][] textWidths, int available, int dpi) {
            double scale = dpi / 96.0;
            int gap = Math.Max(2, (int)Math.Round(6 * scale));
            int pad = (int)Math.Round(12 * scale);
            int height = (int)Math.Round(46 * scale);
            double minimum = 42 * scale;
            // Raises the unit until every label plus an 18×scale margin fits its key. For example,
            // a 60 px label on a 1.5-unit key at 96 dpi needs (60+18)/1.5 = 52, which beats the
            // base of 42.
            for (int r = 0; r < units.Length; r++) for (int c = 0; c < units[r].Length; c++) minimum = Math.Max(minimum, (textWidths[r][c] + 18 * scale) / units[r][c]);
            // Takes the largest unit that still lets every non-empty row fit between the paddings
            // with its gaps. The tightest row decides it.
            double fit = units.Where(row => row.Length > 0).Select(row => (available - pad * 2 - gap * (row.Length - 1)) / row.Sum()).DefaultIfEmpty(minimum).Min();
            // The fitting unit is capped at 70×scale. The label minimum still wins over the fit,
            // so rows can end up wider than available.
            double unit = Math.Max(minimum, Math.Min(70 * scale, fit));
            return units.Select((row, r) => {
                int x = pad;
                // Widths round up, and x moves along the row by each box width plus the gap.
                return row.Select(width => { var box = new KeyBox { X = x, Y = pad + r * (height + gap), Width = (int)Math.Ceiling(width * unit), Height = height }; x += box.Width + gap; return box; }).ToArray();
            }).ToArray();
        }
        /// <summary>
        /// Allows one column per 280 px at 96 dpi, kept between 1 and 3. For example, 900 px at 96
        /// dpi gives 3, and 500 px gives 1.
        /// </summary>
        public static int OverviewColumns(int available, int dpi) => Math.Max(1, Math.Min(3, available / Math.Max(1, (int)Math.Round(280 * dpi / 96.0))));
    }
}
