/*
 * Provides shared UI helpers and the main-window tests. A test builds a MainForm, shows it, pumps
 * messages, finds controls by walking the whole control tree, and reads each inspection card's
 * state from its AccessibleName. Mouse input is simulated by invoking protected On* handlers
 * through reflection. Key input is simulated by passing raw keyboard messages to the form's
 * PreFilterMessage. The tests cover the initial tabs and summary, the manual pass and fail
 * buttons, keyboard progress key by key, the screen test's colour cycle, and the touchpad's stroke
 * and button checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PelnoVia.Inspector.Tests
{
    /// <summary>
    /// Tests in the ui collection run one at a time and never in parallel with other collections,
    /// since they open real windows and DeviceTests sets a process-wide variable.
    /// </summary>
    [CollectionDefinition("ui", DisableParallelization = true)]
    public class UiCollection { }

    [Collection("ui")]
    public class MainFormTests
    {
        /// <summary>
        /// Walks the tree in pre-order: each control is yielded before its children, so indexes
        /// such as the one Card takes follow tree order.
        /// </summary>
        internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        /// <summary>
        /// Processes pending window messages for the given time, calling DoEvents every 10 ms, so
        /// that layout, painting and deferred handlers run before assertions read the controls.
        /// </summary>
        internal static void Pump(int milliseconds = 300)
        {
            for (var until = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < until; Thread.Sleep(10)) Application.DoEvents();
        }
        /// <summary>
        /// Calls a protected mouse handler such as OnMouseDown by name, passing a single click at
        /// (x, y) with zero wheel delta. A misspelt name makes GetMethod return null, so Invoke
        /// then throws NullReferenceException.
        /// </summary>
        static void Raise(Control control, string method, MouseButtons button, int x = 0, int y = 0) =>
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { new MouseEventArgs(button, 1, x, y, 0) });

        /// <summary>
        /// The form is closed, disposed and pumped even when the test throws, so one test's window
        /// does not linger into the next.
        /// </summary>
        internal static void WithForm(Action<MainForm, TabControl> test)
        {
            var form = new MainForm();
            try
            {
                form.Show();
                Pump();
                // The main form must hold exactly one TabControl.
                test(form, All(form).OfType<TabControl>().Single());
            }
            finally { form.Close(); form.Dispose(); Pump(100); }
        }
        /// <summary>
        /// Tabs are matched by their Tag, not their caption. Pumping lets the newly selected page
        /// load before the page is returned.
        /// </summary>
        internal static TabPage Page(TabControl tabs, string tag) { tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => (string)p.Tag == tag); Pump(100); return tabs.SelectedTab; }
        /// <summary>
        /// Index counts cards in tree order. The tests use 0 for Wi-Fi, 2 for the keyboard, 3 for
        /// the touchpad and 4 for the screen.
        /// </summary>
        internal static string Card(MainForm form, int index) => All(form).OfType<InspectionResultCard>().ElementAt(index).AccessibleName;
        static string Summary(MainForm form) => All(form).OfType<Label>().Single(l => l.Text.StartsWith("已通过")).Text;

        [Fact]
        public void StartShowsSevenTabsNineCardsAndTheSummary()
        {
            WithForm((form, tabs) =>
            {
                Assert.Equal(new[] { "验机总览", "Wi-Fi / 蓝牙", "键盘", "触摸板", "屏幕", "声音与麦克风", "摄像头" }, tabs.TabPages.Cast<TabPage>().Select(p => p.Text));
                // The nine cards follow Catalog.Titles in order, and each one starts pending.
                Assert.Equal(Catalog.Titles.Select(t => t + "：待检测"), All(form).OfType<InspectionResultCard>().Select(c => c.AccessibleName));
                Assert.Equal("已通过 0 项 · 不通过 0 项 · 待完成 9 项", Summary(form));
                // Invoking the fifth card's protected OnClick acts as a user click and must switch
                // to the tab tagged screen.
                All(form).OfType<InspectionResultCard>().ElementAt(4).GetType().GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(All(form).OfType<InspectionResultCard>().ElementAt(4), new object[] { EventArgs.Empty });
                Assert.Equal("screen", tabs.SelectedTab.Tag);
            });
        }

        [Fact]
        public void ConfirmedFailureMarksCardBannerAndSummaryAndPassWaitsForConfirmability()
        {
            WithForm((form, tabs) =>
            {
                var page = Page(tabs, "wireless");
                var buttons = All(page).OfType<RoundedResultButton>().ToArray();
                // The pass button starts disabled, so PerformClick on it does nothing and the card
                // stays pending.
                Assert.False(buttons[0].Enabled);
                buttons[0].PerformClick();
                Assert.Equal("Wi-Fi：待检测", Card(form, 0));
                // A failure takes effect at once: the card, the banner and the summary change
                // together, and the button shows as confirmed.
                buttons[1].PerformClick();
                Assert.Equal("Wi-Fi：不通过", Card(form, 0));
                Assert.Equal("Wi-Fi：不通过", All(page).OfType<InspectionResultBanner>().First().AccessibleName);
                Assert.True(buttons[1].Confirmed);
                // With one failure among nine items, the summary counts 0 passed, 1 failed and 8
                // pending.
                Assert.Equal("已通过 0 项 · 不通过 1 项 · 待完成 8 项", Summary(form));
                // The reset button sits in the same container as the result buttons. It returns
                // the card to pending and clears the confirmation.
                buttons[1].Parent.Controls.OfType<Button>().Single(b => b.Text == "重置").PerformClick();
                Assert.Equal("Wi-Fi：待检测", Card(form, 0));
                Assert.False(buttons[1].Confirmed);
            });
        }

        [Fact]
        public void TypedKeysTurnGreenAndTheLastRequiredKeyPasses()
        {
            WithForm((form, tabs) =>
            {
                var page = Page(tabs, "keyboard");
                var surface = All(page).OfType<KeyboardSurface>().Single();
                surface.Focus();
                Pump(100);
                // A fresh KeyboardModel gives the default rows, so codes lists their keys in row
                // order.
                var model = new KeyboardModel();
                var codes = model.Rows.SelectMany(r => r).Select(k => (string)k["code"]).ToArray();
                bool Send(string code, int message)
                {
                    // Looks up a virtual key, scan code and extended flag that produce the code.
                    // lParam carries the scan code from bit 16 and the extended flag as bit 24
                    // (0x1000000). 0x100 is WM_KEYDOWN and 0x101 is WM_KEYUP. The return value
                    // tells whether the form consumed the message.
                    var (vk, scan, extended) = RulesTests.Keys[code];
                    var m = Message.Create(IntPtr.Zero, message, (IntPtr)vk, (IntPtr)((scan << 16) | (extended ? 0x1000000 : 0)));
                    return form.PreFilterMessage(ref m);
                }
                Assert.True(Send(codes[0], 0x100));
                var first = surface.Controls.OfType<Label>().First();
                // While it is held, the first key shows the deeper green, and after release it
                // keeps the paler green.
                Assert.Equal(Color.FromArgb(143, 224, 178).ToArgb(), first.BackColor.ToArgb());
                Assert.True(Send(codes[0], 0x101));
                Assert.Equal(Color.FromArgb(227, 245, 233).ToArgb(), first.BackColor.ToArgb());
                // One key seen is enough to move the keyboard card to running.
                Assert.Equal("键盘：检测中", Card(form, 2));
                // Every key except the first and the last is pressed. With one required key still
                // unseen, the card must not pass.
                foreach (var code in codes.Skip(1).Take(codes.Length - 2)) Send(code, 0x100);
                Assert.Equal("键盘：检测中", Card(form, 2));
                Send(codes.Last(), 0x100);
                Assert.Equal("键盘：通过", Card(form, 2));
                Assert.Contains(All(page).OfType<Label>(), l => l.Text == "已识别 " + codes.Length + " / " + codes.Length + " 个按键");
            });
        }

        [Fact]
        public void ScreenTestCountsDistinctColoursAndAsksForConfirmationAtSixteen()
        {
            WithForm((form, tabs) =>
            {
                var page = Page(tabs, "screen");
                // The status label is found once by its initial text and then read again after
                // each click.
                var status = All(page).OfType<Label>().Single(l => l.Text == "待开始");
                page.Controls[0].Controls.OfType<Button>().Single(b => b.Text == "进入纯色检测").PerformClick();
                Pump();
                var screen = Application.OpenForms.OfType<ScreenTest>().Single();
                Assert.Equal("当前：白色 · 已显示 1 / 16 种颜色", status.Text);
                // The first colour counts as 1, so 14 left clicks bring the count to 15 of 16 and
                // the card stays running. Clicks 15 and 16 wrap back to white while the count
                // stays at 16, since only distinct colours count, and the card then asks for
                // confirmation.
                for (int i = 0; i < 14; i++) Raise(screen, "OnMouseDown", MouseButtons.Left);
                Assert.Equal("屏幕：检测中", Card(form, 4));
                Raise(screen, "OnMouseDown", MouseButtons.Left);
                Raise(screen, "OnMouseDown", MouseButtons.Left);
                Assert.Equal("当前：白色 · 已显示 16 / 16 种颜色", status.Text);
                Assert.Equal("屏幕：待确认", Card(form, 4));
                // A right click after that must leave the card awaiting confirmation.
                Raise(screen, "OnMouseDown", MouseButtons.Right);
                Pump(100);
                Assert.Equal("屏幕：待确认", Card(form, 4));
            });
        }

        [Fact]
        public void TouchpadNeedsAStrokeAndBothButtonsBeforeConfirmation()
        {
            WithForm((form, tabs) =>
            {
                var page = Page(tabs, "touchpad");
                Pump();
                // Opening the touchpad tab shows a separate TouchpadTest window, and Reset clears
                // any input it received while opening.
                var canvas = Application.OpenForms.OfType<TouchpadTest>().Single().Controls.OfType<TouchCanvas>().Single();
                canvas.Reset();
                // The first move only sets a starting point and does not count as movement. The
                // second, to (60, 55), makes a stroke.
                Raise(canvas, "OnMouseMove", MouseButtons.None, 50, 50);
                Assert.False(canvas.HasMovement);
                Raise(canvas, "OnMouseMove", MouseButtons.None, 60, 55);
                // A stroke plus the left button keeps the card running. The right button completes
                // the set, which makes the canvas ready, has the card await confirmation and
                // enables the pass button.
                Raise(canvas, "OnMouseDown", MouseButtons.Left);
                Assert.Equal("触摸板：检测中", Card(form, 3));
                Raise(canvas, "OnMouseDown", MouseButtons.Right);
                Assert.True(canvas.IsReady);
                Assert.Equal("触摸板：待确认", Card(form, 3));
                Assert.True(All(page).OfType<RoundedResultButton>().First().Enabled);
                // Resetting the canvas returns the card to pending.
                canvas.Reset();
                Assert.Equal("触摸板：待检测", Card(form, 3));
            });
        }
    }
}
