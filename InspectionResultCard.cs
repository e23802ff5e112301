/*
 * One tile of the overview grid: the item's title with its state mark, the state's title and the
 * latest detail, on a rounded surface tinted by the state. The owner sizes the card and handles
 * its Click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelnoVia.Inspector
{
    /// <summary>
    /// Draws one overview tile from three strings set by SetResult: a rounded surface filled with
    /// the state's colour, the state mark with the bold title beside it, the state's title below,
    /// and the wrapped detail underneath. SetResult also refreshes the accessible text and
    /// invalidates, so OnPaint redraws with the new values.
    /// </summary>
    internal sealed class InspectionResultCard : Control
    {
        private string title = "";
        /// <summary>
        /// A card painted before any SetResult call is styled as "pending".
        /// </summary>
        private string state = "pending";
        private string detail = "";

        internal InspectionResultCard()
        {
            Cursor = Cursors.Hand;
            TabStop = false;
            // ResizeRedraw repaints the whole card on every size change, so the rounded outline
            // and the wrapped detail follow the new bounds.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        internal void SetResult(string name, string value, string description)
        {
            title = name;
            state = value;
            detail = description;
            // The accessible name joins the item name and the state's title with a full-width
            // colon.
            AccessibleName = name + "：" + ResultStyle.Title(value);
            AccessibleDescription = description;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // A 1-pixel side would make the Width - 1 by Height - 1 outline empty.
            if (Width < 2 || Height < 2) return;
            var graphics = e.Graphics;
            float scale = DeviceDpi / 96f;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Clearing to the parent's colour fills the corners outside the rounded path, and
            // falls back to white when there is no parent.
            graphics.Clear(Parent?.BackColor ?? Color.White);
            using (var path = ResultStyle.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), 12 * scale))
            using (var background = new SolidBrush(ResultStyle.Surface(state)))
                graphics.FillPath(background, path);
            // At 144 dpi, pad is 21 and line is 39, so a card 300 wide leaves 258 for text.
            int pad = (int)(14 * scale), line = (int)(26 * scale), text = Math.Max(1, Width - pad * 2);
            ResultStyle.Mark(graphics, new RectangleF(pad, pad, 26 * scale, 26 * scale), state);
            // The title starts 34 scaled pixels past pad, 8 beyond the 26-pixel mark.
            using (var titleFont = new Font(Font.FontFamily, Font.Size + 1, FontStyle.Bold))
                TextRenderer.DrawText(graphics, title, titleFont,
                    new Rectangle(pad + (int)(34 * scale), pad, Math.Max(1, text - (int)(34 * scale)), line),
                    ResultStyle.Ink(state), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            TextRenderer.DrawText(graphics, ResultStyle.Title(state), Font,
                new Rectangle(pad, pad + line + (int)(8 * scale), text, line), ResultStyle.Ink(state),
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
            // The detail wraps over what is left of the card and is cut with an ellipsis.
            int top = pad + line * 2 + (int)(8 * scale);
            TextRenderer.DrawText(graphics, detail, Font,
                new Rectangle(pad, top, text, Math.Max(1, Height - top - pad / 2)),
                Color.FromArgb(95, 108, 125), TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis |
                TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl);
        }
    }
}
