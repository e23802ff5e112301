/*
 * A vertical stack of controls that scrolls when its content is taller than it, and widens each
 * child tagged "stretch" to its client width, so pages follow the window's size.
 */
using System;
using System.Windows.Forms;

namespace PelnoVia.Inspector
{
    internal sealed class ResponsiveStack : FlowLayoutPanel
    {
        internal ResponsiveStack()
        {
            Dock = DockStyle.Fill;
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            bool scrolled = VerticalScroll.Visible;
            // Each width change lays the stack out again; the second pass finds every width set. Where
            // the vertical scroll bar lies inside the client area (as under Mono), its width is left
            // out too.
            int width = ClientSize.Width - Padding.Horizontal -
                (VerticalScroll.Visible && ClientSize.Width == Width ? SystemInformation.VerticalScrollBarWidth : 0);
            foreach (Control child in Controls)
                if (Equals(child.Tag, "stretch") && width - child.Margin.Horizontal > 0 && child.Width != width - child.Margin.Horizontal)
                    child.Width = width - child.Margin.Horizontal;
            base.OnLayout(e);
            // Showing or hiding the scroll bar changes the width left for the children.
            if (VerticalScroll.Visible != scrolled) PerformLayout();
        }
    }
}
