/*
 * Runs the tray context in the test process and drives the main window it opens by finding
 * controls by type, tab name and button text, then checks the saved State, firewall rules and
 * config. The recursive control walk is what lets the test reach text boxes and buttons nested
 * inside tab pages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RDPGuard.Tests
{
    // the `gui` job: the tray context opens the main window, used through its own controls
    public class WindowTests : HostTest
    {
        static IEnumerable<Control> All(Control parent)
        {
            // Depth-first: each control comes before its own children, which sets the order of the
            // text boxes the test indexes.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        static TabPage Open(TabControl tabs, string name)
        {
            // Pages are looked up by their Name key, not their caption.
            tabs.SelectedTab = tabs.TabPages[name];
            return tabs.SelectedTab;
        }

        static void Click(Control page, string text)
        {
            // Single throws when no button or more than one has the text, so a renamed or
            // duplicated button fails the test.
            All(page).OfType<Button>().Single(b => b.Text == text).PerformClick();
        }

        [Fact]
        public void WindowBansAndWhitelistsThroughItsControls()
        {
            using (var show = new EventWaitHandle(false, EventResetMode.AutoReset))
            using (var exit = new EventWaitHandle(false, EventResetMode.AutoReset))
            using (var ctx = new TrayContext(true, show, exit))
            {
                try
                {
                    var tabs = All(Application.OpenForms.OfType<MainWindow>().Single()).OfType<TabControl>().Single();
                    var page = Open(tabs, "bans");
                    var boxes = All(page).OfType<TextBox>().ToList();
                    // The first text box in tree order takes the address and the second the
                    // reason, which is saved with a manual-ban prefix.
                    boxes[0].Text = "203.0.113.9";
                    boxes[1].Text = "测试";
                    Click(page, "封禁");
                    Assert.Equal("手动封禁: 测试", State.Load().Bans["203.0.113.9"].Reason);
                    Assert.Contains("203.0.113.9", Rules());

                    page = Open(tabs, "settings");
                    // The multiline box is skipped so only the single-line whitelist entry box
                    // matches.
                    All(page).OfType<TextBox>().Single(t => !t.Multiline).Text = "203.0.113.10";
                    Click(page, "添加");
                    Assert.Contains("203.0.113.10", Config.Load().Whitelist);
                }
                finally
                {
                    // Exit runs in finally so the window closes even when an assert fails.
                    ctx.Exit();
                }
            }
        }
    }
}
