/*
 * The layouts the main window uses: keys sized so that every label fits, and the overview's column
 * count.
 */
namespace PelnoVia.Inspector {
    public static partial class InspectionLayout {
        /// <summary>
        /// units[r][c] is the width of each key in key units; textWidths must have the same shape.
        /// </summary>
        public static KeyBox[][] Keyboard(double[][] units, int[][] textWidths, int available, int dpi) {
            double scale = dpi / 96.0;
            int gap = System.Math.Max(2, (int)System.Math.Round(6 * scale));
            int pad = (int)System.Math.Round(12 * scale);
            int height = (int)System.Math.Round(46 * scale);
            double minimum = 42 * scale;
            // The unit width is raised until each label plus 18 scaled pixels fits its key.
            for (int r = 0; r < units.Length; r++) for (int c = 0; c < units[r].Length; c++) minimum = System.Math.Max(minimum, (textWidths[r][c] + 18 * scale) / units[r][c]);
            // fit is the widest unit at which every non-empty row fits the available width; with
            // no rows it falls back to minimum.
            double fit = System.Linq.Enumerable.Min(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(units, row => row.Length > 0), row => (available - pad * 2 - gap * (row.Length - 1)) / System.Linq.Enumerable.Sum(row)), minimum));
            // The unit is capped at 70 scaled pixels, but minimum takes priority over fit, so rows
            // may overflow the available width.
            double unit = System.Math.Max(minimum, System.Math.Min(70 * scale, fit));
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(units, (row, r) => {
                int x = pad;
                // Widths are rounded up, so a row can exceed the computed total by up to one pixel
                // per key.
                return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(row, width => { var box = new KeyBox { X = x, Y = pad + r * (height + gap), Width = (int)System.Math.Ceiling(width * unit), Height = height }; x += box.Width + gap; return box; }));
            }));
        }
        /// <summary>
        /// Example: 900 px at 96 dpi gives 900/280, or 3 columns; the result always lies between 1
        /// and 3.
        /// </summary>
        public static int OverviewColumns(int available, int dpi) => System.Math.Max(1, System.Math.Min(3, available / System.Math.Max(1, (int)System.Math.Round(280 * dpi / 96.0))));
    }
}
