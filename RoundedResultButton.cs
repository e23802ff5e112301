/*
 * The pass or fail button under an inspection item. Positive draws it in the pass colour, otherwise
 * in the fail colour; Confirmed fills it as the chosen result. A disabled button is drawn grey.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PelnoVia.Inspector
{
    internal sealed class RoundedResultButton : Button
    {
        public bool Positive { get; set; } = true;
        public bool Confirmed { get; set; }

        internal RoundedResultButton()
        {
            Size = new Size(136, 40);
            Margin = new Padding(4);
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Parent?.BackColor ?? Color.White);
            var accent = !Enabled ? Color.FromArgb(185, 190, 200) : Positive ? ResultStyle.Pass : ResultStyle.Fail;
            var fill = Confirmed ? accent : Color.White;
            using (var path = ResultStyle.Rounded(new RectangleF(1, 1, Width - 3, Height - 3), Height / 2f))
            using (var brush = new SolidBrush(fill))
            using (var pen = new Pen(accent, Focused ? 2.5f : 1.5f))
            {
                graphics.FillPath(brush, path);
                graphics.DrawPath(pen, path);
            }
            TextRenderer.DrawText(graphics, Text, Font, ClientRectangle, Confirmed ? Color.White : accent,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }
}
