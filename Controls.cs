/*
 * Supplies the Windows Forms pieces of the interactive tests: a label that never wraps, a
 * focusable panel for keyboard input, a canvas that records touchpad strokes and left or right
 * clicks, and two borderless full-screen forms. TouchpadTest hosts a TouchCanvas supplied by the
 * caller and removes it again on close, so the canvas keeps its strokes and counts between
 * openings. ScreenTest steps through 16 catalog colours on left click. It reports through Progress
 * how many different colours have been shown, and closes on Esc or right click.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace PelnoVia.Inspector
{
    internal sealed class SingleLineLabel : Label
    {
        /// <summary>
        /// Flags for measuring text the same way OnPaint draws it, without padding or mnemonic
        /// handling.
        /// </summary>
        internal const TextFormatFlags MeasureFlags =
            TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        internal SingleLineLabel()
        {
            UseMnemonic = false;
            AutoSize = false;
            SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Only MiddleCenter centres horizontally; every other TextAlign draws from the left.
            // The text is always vertically centred and cut with an ellipsis when too long.
            TextFormatFlags align = TextAlign == ContentAlignment.MiddleCenter
                ? TextFormatFlags.HorizontalCenter : TextFormatFlags.Default;
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix |
                TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter |
                TextFormatFlags.NoPadding | align);
        }
    }

    internal sealed class KeyboardSurface : Panel
    {
        public KeyboardSurface()
        {
            // Selectable together with TabStop lets the panel take keyboard focus.
            SetStyle(ControlStyles.Selectable, true);
            DoubleBuffered = true;
            TabStop = true;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Takes focus on click so that key events go to this panel.
            Focus();
            base.OnMouseDown(e);
        }
    }

    internal sealed class TouchCanvas : Control
    {
        /// <summary>
        /// Drawing surface the size of the control; created on the first move inside it and dropped
        /// on resize or Reset.
        /// </summary>
        private Bitmap bitmap;
        private Graphics drawing;
        private readonly Pen stroke = new Pen(Color.FromArgb(13, 84, 204), 2)
        {
            StartCap = LineCap.Round, EndCap = LineCap.Round
        };
        private Point? previous;
        /// <summary>
        /// Stopwatch timestamp of the last drawn point, used to decide whether the next point joins
        /// it with a line.
        /// </summary>
        private long lastTimestamp;
        private bool leftHeld;
        private bool rightHeld;

        public bool HasMovement { get; private set; }
        public int LeftCount { get; private set; }
        public int RightCount { get; private set; }
        /// <summary>
        /// The test counts as passed only once a stroke has been drawn and each button has been
        /// pressed at least once.
        /// </summary>
        public bool IsReady => HasMovement && LeftCount > 0 && RightCount > 0;
        public event Action Changed;

        public TouchCanvas()
        {
            // Opaque with AllPaintingInWmPaint means OnPaint must cover every pixel, which it does
            // by copying the bitmap or clearing to white.
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque |
                ControlStyles.ResizeRedraw | ControlStyles.Selectable |
                ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            Dock = DockStyle.Fill;
            TabStop = true;
        }

        /// <summary>
        /// Clears counts, held flags and strokes, then raises Changed so listeners read IsReady
        /// again.
        /// </summary>
        public void Reset()
        {
            HasMovement = false;
            LeftCount = RightCount = 0;
            ReleaseButtons();
            ClearBitmap();
            Invalidate();
            Changed?.Invoke();
        }

        /// <summary>
        /// Drops the held state and the last point but keeps the counts. It runs when the canvas
        /// hides, loses capture or its form closes, so a missed MouseUp cannot leave a button drawn
        /// as pressed.
        /// </summary>
        public void ReleaseButtons()
        {
            leftHeld = rightHeld = false;
            previous = null;
            Invalidate();
        }

        private void ClearBitmap()
        {
            drawing?.Dispose();
            drawing = null;
            bitmap?.Dispose();
            bitmap = null;
            previous = null;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) ReleaseButtons();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A size change discards the drawing; EnsureBitmap creates a new one at the new size
            // on the next move.
            if (bitmap != null && bitmap.Size != ClientSize) ClearBitmap();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClearBitmap();
                stroke.Dispose();
            }
            base.Dispose(disposing);
        }

        private void EnsureBitmap()
        {
            if (bitmap == null && Width > 0 && Height > 0)
            {
                bitmap = new Bitmap(Width, Height);
                drawing = Graphics.FromImage(bitmap);
                drawing.SmoothingMode = SmoothingMode.AntiAlias;
                drawing.Clear(Color.White);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Leaving the client area breaks the stroke, so the next point inside starts a new
            // one.
            if (!ClientRectangle.Contains(e.Location))
            {
                previous = null;
                return;
            }
            EnsureBitmap();
            // Repeated events at the same position are ignored.
            if (bitmap == null || previous == e.Location) return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // A point less than 0.15 s after the previous one joins it with a line; after a longer
            // gap only a 2-pixel dot is drawn, so a 0.2 s pause starts a new segment.
            bool continuous = previous.HasValue &&
                (now - lastTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency <= 0.15;
            bool hadMovement = HasMovement;
            // Movement counts only from the second point onwards, so a single isolated event does
            // not satisfy the test.
            if (previous.HasValue) HasMovement = true;
            if (continuous) drawing.DrawLine(stroke, previous.Value, e.Location);
            else using (var brush = new SolidBrush(stroke.Color))
                drawing.FillEllipse(brush, e.X - 1, e.Y - 1, 2, 2);
            previous = e.Location;
            lastTimestamp = now;
            Invalidate();
            // Changed is raised only when HasMovement flips, not on every move.
            if (hadMovement != HasMovement) Changed?.Invoke();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            previous = null;
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            // Presses are counted, not releases; held keeps the button drawn darker until MouseUp.
            if (e.Button == MouseButtons.Left) { LeftCount++; leftHeld = true; }
            if (e.Button == MouseButtons.Right) { RightCount++; rightHeld = true; }
            Invalidate();
            Changed?.Invoke();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Left) leftHeld = false;
            if (e.Button == MouseButtons.Right) rightHeld = false;
            Invalidate();
        }

        protected override void OnMouseCaptureChanged(EventArgs e)
        {
            base.OnMouseCaptureChanged(e);
            // When capture is lost no MouseUp may arrive, so both buttons are released here.
            if (!Capture) ReleaseButtons();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (bitmap != null) e.Graphics.DrawImageUnscaled(bitmap, 0, 0);
            else e.Graphics.Clear(Color.White);
            float scale = DeviceDpi / 96f;
            int inset = (int)(20 * scale);
            int height = (int)(56 * scale);
            // Each button is 260 scaled pixels wide, shrunk so that two buttons and three insets
            // fit; at 96 DPI on a 500-pixel-wide canvas it is (500 - 60) / 2 = 220.
            int width = Math.Min((int)(260 * scale), (Width - inset * 3) / 2);
            // The instruction font is a fixed 11 points, while the positions scale with DPI.
            using (var font = new Font(Font.FontFamily, 11))
                TextRenderer.DrawText(e.Graphics, "滑动触摸板画线，无需按住按键  ·  按 Esc 返回",
                    font, new Rectangle(0, inset, Width, (int)(32 * scale)), Color.DimGray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            DrawButton(e.Graphics, new Rectangle(inset, Height - inset - height, width, height),
                "左键", LeftCount, leftHeld);
            DrawButton(e.Graphics, new Rectangle(Width - inset - width, Height - inset - height, width, height),
                "右键", RightCount, rightHeld);
        }

        private void DrawButton(Graphics graphics, Rectangle rect, string title, int count, bool held)
        {
            // Green once pressed at least once, a darker green while held, grey before the first
            // press.
            Color confirmed = held ? Color.FromArgb(17, 115, 54) : Color.FromArgb(20, 135, 64);
            using (var background = new SolidBrush(count > 0 ? confirmed : Color.FromArgb(240, 240, 240)))
                graphics.FillRectangle(background, rect);
            using (var font = new Font(Font.FontFamily, 12, FontStyle.Bold))
                TextRenderer.DrawText(graphics, count > 0
                        ? "✓ " + title + "识别成功" + (held ? " · 按下中" : "")
                        : title + " · 等待按下", font, rect,
                    count > 0 ? Color.White : Color.DimGray,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    internal sealed class TouchpadTest : Form
    {
        private readonly TouchCanvas canvas;

        /// <summary>
        /// The canvas comes from the caller and is removed again in OnFormClosed, so disposing the
        /// form does not dispose it.
        /// </summary>
        public TouchpadTest(Screen screen, TouchCanvas canvas)
        {
            this.canvas = canvas;
            // Without autoscaling the form takes exactly the screen bounds, and the canvas scales
            // its own drawing by DeviceDpi.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            BackColor = Color.White;
            TopMost = true;
            ShowInTaskbar = false;
            Text = "触摸板与左右键检测";
            Controls.Add(canvas);
            canvas.Dock = DockStyle.Fill;
            Shown += (s, e) => canvas.Focus();
            // Switching to another window closes the test; the guard avoids calling Close while
            // the form is already being torn down.
            Deactivate += (s, e) => { if (!IsDisposed && !Disposing) Close(); };
        }

        /// <summary>
        /// Esc is handled here, before the focused canvas receives it.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            canvas.ReleaseButtons();
            Controls.Remove(canvas);
            base.OnFormClosed(e);
        }
    }

    internal sealed class ScreenTest : Form
    {
        /// <summary>
        /// Position in the 16-colour cycle, wrapped with modulo 16.
        /// </summary>
        private int index;
        private readonly Label hint;
        /// <summary>
        /// Indices shown so far; because duplicates are not added, Progress reports coverage and
        /// not the number of clicks.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> seen =
            new System.Collections.Generic.HashSet<int>();
        private readonly System.Windows.Forms.Timer hintTimer =
            new System.Windows.Forms.Timer { Interval = 2000 };
        public event Action<int, int, string> Progress;

        public ScreenTest(Screen screen)
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = screen.Bounds;
            TopMost = true;
            // KeyPreview lets the form's KeyDown see Esc whichever control has focus.
            KeyPreview = true;
            hint = new Label
            {
                Text = "按下 Esc 退出\n鼠标右键也可退出",
                AutoSize = true, BackColor = Color.Gray, ForeColor = Color.White,
                Padding = new Padding(14),
                Font = new Font("Microsoft YaHei UI", 16)
            };
            Controls.Add(hint);
            // Once the form has its full-screen size, centres the hint, shows the first colour,
            // starts the 2-second timer that hides the hint and hides the cursor.
            Shown += (s, e) =>
            {
                hint.Location = new Point((ClientSize.Width - hint.Width) / 2, (ClientSize.Height - hint.Height) / 2);
                ShowColor();
                hintTimer.Start();
                Cursor.Hide();
            };
            hintTimer.Tick += (s, e) => { hint.Hide(); hintTimer.Stop(); };
            MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right) Close();
                else if (e.Button == MouseButtons.Left) { index = (index + 1) % 16; ShowColor(); }
            };
            // The hint sits in the middle of the screen, so clicks on it also advance or close;
            // unlike the form's handler, any button other than right advances.
            hint.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Right) Close();
                else { index = (index + 1) % 16; ShowColor(); }
            };
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.SuppressKeyPress = true; Close(); } };
            // Undoes Cursor.Hide and frees the timer and the font created for the hint.
            FormClosed += (s, e) =>
            {
                Cursor.Show();
                hintTimer.Dispose();
                hint.Font.Dispose();
            };
        }

        private void ShowColor()
        {
            // Reads entry index from the catalog's screenColors array, which needs at least 16
            // entries, each with hex and name fields.
            var color = Catalog.Data["screenColors"][index];
            BackColor = ColorTranslator.FromHtml((string)color["hex"]);
            seen.Add(index);
            // After three left clicks on a fresh test, indices 0 to 3 have been shown and Progress
            // receives 4 of 16.
            Progress?.Invoke(seen.Count, 16, (string)color["name"]);
        }
    }
}
