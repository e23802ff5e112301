/*
 * Draws one inspection result as a rounded card tinted by its state, in either a full two-line
 * layout or a compact one-line layout. SetResult stores the title, state and detail, copies them
 * into the accessibility properties and repaints. OnPaint asks ResultStyle for the surface colour,
 * the mark, the ink colour and the state title. It scales every offset from the 96-DPI layout by
 * DeviceDpi.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelnoVia.Inspector
{
    internal sealed class InspectionResultBanner : Control
    {
        /// <summary>
        /// Fixed at construction; chooses between the 34-pixel one-line layout and the 72-pixel
        /// layout with a separate detail line, in OnPaint and in the starting size and margins.
        /// </summary>
        private readonly bool compact;
        private string title = "";
        /// <summary>
        /// Starts as "pending" so a banner painted before SetResult still gets a ResultStyle
        /// surface and mark.
        /// </summary>
        private string state = "pending";
        private string detail = "";

        internal InspectionResultBanner(bool compact = false)
        {
            this.compact = compact;
            Width = 700;
            Height = compact ? 34 : 72;
            Margin = compact ? new Padding(0, 4, 0, 0) : new Padding(4, 14, 4, 2);
            TabStop = false;
            // UserPaint with double buffering lets OnPaint draw everything itself without flicker,
            // and ResizeRedraw repaints the card on resize so the rounded outline and the ellipsis
            // follow the new width.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        internal void SetResult(string name, string value, string description)
        {
            title = name;
            state = value;
            detail = description;
            // Screen readers get the name joined to the localized state title, the same pair the
            // banner paints.
            AccessibleName = name + "：" + ResultStyle.Title(value);
            AccessibleDescription = description;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Painting is skipped when the control is this small, because the rounded path would
            // get a width or height of Width - 1 or Height - 1, zero or less.
            if (Width < 2 || Height < 2) return;
            var graphics = e.Graphics;
            float scale = DeviceDpi / 96f;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Clears to the parent's colour so the corners outside the rounded path blend with the
            // container; white when there is no parent.
            graphics.Clear(Parent?.BackColor ?? Color.White);
            using (var path = ResultStyle.Rounded(new RectangleF(
                0, 0, Width - 1, Height - 1), 12 * scale))
            using (var background = new SolidBrush(ResultStyle.Surface(state)))
                graphics.FillPath(background, path);
            if (compact)
            {
                // Compact layout puts a 20-pixel mark at 8,7 and starts the text at 37; at 144 DPI
                // (scale 1.5) the text box starts at 55 pixels and is Width - 67 wide, never less
                // than 1.
                ResultStyle.Mark(graphics,
                    new RectangleF(8 * scale, 7 * scale, 20 * scale, 20 * scale), state);
                TextRenderer.DrawText(graphics, title + " · " + ResultStyle.Title(state), Font,
                    new Rectangle((int)(37 * scale), 0, Math.Max(1, Width - (int)(45 * scale)), Height),
                    ResultStyle.Ink(state), TextFormatFlags.EndEllipsis |
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter);
                return;
            }
            ResultStyle.Mark(graphics,
                new RectangleF(14 * scale, 20 * scale, 32 * scale, 32 * scale), state);
            // The bold title font is created on every paint and disposed when the using ends.
            using (var titleFont = new Font(Font.FontFamily, Font.Size, FontStyle.Bold))
                TextRenderer.DrawText(graphics, title + " · " + ResultStyle.Title(state), titleFont,
                    new Rectangle((int)(58 * scale), (int)(11 * scale),
                        Width - (int)(70 * scale), (int)(24 * scale)),
                    ResultStyle.Ink(state), TextFormatFlags.EndEllipsis |
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The detail line uses a font one point smaller than the control's font.
            using (var detailFont = new Font(Font.FontFamily, Font.Size - 1))
                TextRenderer.DrawText(graphics, detail, detailFont,
                    new Rectangle((int)(58 * scale), (int)(38 * scale),
                        Width - (int)(70 * scale), (int)(24 * scale)),
                    Color.FromArgb(95, 108, 125), TextFormatFlags.EndEllipsis |
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }
}
