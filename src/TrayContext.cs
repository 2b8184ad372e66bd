/*
 * Runs the tray-icon side of the program as a WinForms ApplicationContext. Every 3 seconds it
 * polls the protection service status and the saved ban state, then updates the tray icon, tooltip
 * and context menu and shows balloon tips for new bans. Refresh is the hub: the timer, menu
 * opening and service toggling all call it, and it also restarts into a newer exe found on disk. A
 * background thread waits on the two passed-in handles and hops to the UI thread through a hidden
 * control to show the window or exit. Once Exit sets the exiting flag, later refreshes, window
 * opens and watcher wakes do nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RDPGuard
{
    /// <summary>托盘进程: NotifyIcon + ApplicationContext, 主界面按需打开/隐藏。</summary>
    internal class TrayContext : ApplicationContext
    {
        private readonly NotifyIcon icon = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        /// <summary>
        /// A WinForms timer, so Tick and therefore Refresh run on the UI thread.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 3000 };
        /// <summary>
        /// Never shown; it exists only so the watcher thread can call BeginInvoke on it.
        /// </summary>
        private readonly Control invoker = new Control();   // 后台线程 -> UI 线程跳转
        /// <summary>
        /// One icon per state, built on first need and disposed in Dispose.
        /// </summary>
        private readonly Dictionary<GuardState, Icon> trayIcons = new Dictionary<GuardState, Icon>();

        private readonly ToolStripMenuItem miStatus;
        private readonly ToolStripMenuItem miStartStop;
        private readonly ToolStripMenuItem miNotify;
        private readonly ToolStripMenuItem miAutostart;

        private MainWindow form;
        /// <summary>
        /// Null until the first Refresh, so the first call always sets the icon.
        /// </summary>
        private GuardState? shownState;
        /// <summary>
        /// Null until the first NotifyNewBans, so bans that already exist at startup never raise a
        /// balloon.
        /// </summary>
        private HashSet<string> knownBans;
        private DateTime exeStamp;
        private bool exiting;

        public TrayContext(bool showWindow, EventWaitHandle showEvent, EventWaitHandle exitEvent)
        {
            // Forces the handle to be created now on the UI thread; without it BeginInvoke from
            // the watcher would have no window to post to.
            _ = invoker.Handle;

            var miOpen = new ToolStripMenuItem("打开 RDPGuard", null, (s, e) => ShowMain(null));
            miOpen.Font = new Font(miOpen.Font, FontStyle.Bold);
            miStatus = new ToolStripMenuItem("状态") { Enabled = false };
            miStartStop = new ToolStripMenuItem("停止保护", null, (s, e) => ToggleService());
            miNotify = new ToolStripMenuItem("封禁时弹出通知", null, (s, e) =>
            {
                UiSettings.NotifyOnBan = !UiSettings.NotifyOnBan;
            });
            // The returned value is ignored here; the check mark is re-read from TrayAutostart the
            // next time the menu opens.
            miAutostart = new ToolStripMenuItem("登录时显示托盘图标", null, (s, e) => SetAutostart(!miAutostart.Checked, null));

            menu.Items.AddRange(new ToolStripItem[]
            {
                miOpen,
                new ToolStripSeparator(),
                miStatus, miStartStop,
                new ToolStripSeparator(),
                miNotify,
                miAutostart,
                new ToolStripMenuItem("检查更新", null, (s, e) => ShowMain("about", true)),
                new ToolStripSeparator(),
                new ToolStripMenuItem("退出托盘 (保护服务继续运行)", null, (s, e) => Exit())
            });
            menu.Opening += (s, e) => UpdateMenu();

            icon.ContextMenuStrip = menu;
            icon.DoubleClick += (s, e) => ShowMain(null);
            icon.BalloonTipClicked += (s, e) => ShowMain("bans");

            var exe = new FileInfo(Paths.Exe);
            // MinValue when the exe is missing, so its later appearance counts as a change.
            exeStamp = exe.Exists ? exe.LastWriteTimeUtc : DateTime.MinValue;

            Refresh();
            icon.Visible = true;
            timer.Tick += (s, e) => Refresh();
            timer.Start();

            var watcher = new Thread(() =>
            {
                while (true)
                {
                    // Returns 0 for showEvent and 1 for exitEvent; if both are set, the lower
                    // index wins.
                    int r = WaitHandle.WaitAny(new WaitHandle[] { showEvent, exitEvent });
                    if (exiting) break;
                    if (r == 0)
                        invoker.BeginInvoke(new Action(() => ShowMain(null)));
                    else
                    {
                        // The loop breaks so the thread ends after asking the UI thread to exit.
                        invoker.BeginInvoke(new Action(Exit));
                        break;
                    }
                }
            });
            watcher.IsBackground = true;
            watcher.Start();

            if (showWindow) ShowMain(null);
        }

        public ServiceControllerStatus? Status { get; private set; }
        public State State { get; private set; }

        internal static GuardState ToState(ServiceControllerStatus? s)
        {
            // Null means no service status; every non-Running status, including pending ones, maps
            // to Stopped.
            if (s == null) return GuardState.NotInstalled;
            return s == ServiceControllerStatus.Running ? GuardState.Running : GuardState.Stopped;
        }

        public void Refresh()
        {
            if (exiting) return;
            Status = Manager.ServiceStatus();
            // A failed load keeps the previous State rather than clearing it.
            try { State = global::RDPGuard.State.Load(); } catch { }
            int nBans = State == null ? 0 : State.Bans.Count;

            GuardState gs = ToState(Status);
            // The icon is swapped only when the mapped state changes.
            if (shownState != gs)
            {
                Icon ic;
                if (!trayIcons.TryGetValue(gs, out ic))
                    trayIcons[gs] = ic = Icons.Make(gs, SystemInformation.SmallIconSize.Width);
                icon.Icon = ic;
                shownState = gs;
            }

            string tip = "RDPGuard " + Updater.Fmt(Updater.Current) + "\n保护: " + Manager.StatusText(Status) + "  封禁: " + nBans;
            icon.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;   // NotifyIcon.Text 硬限 63 字符

            NotifyNewBans();
            CheckExeUpdated();
            if (form != null && form.Visible) form.RefreshData();
        }

        private void NotifyNewBans()
        {
            if (State == null) return;
            var cur = new HashSet<string>(State.Bans.Keys, StringComparer.OrdinalIgnoreCase);
            // The set is still updated while notifications are off, so turning them on later does
            // not announce old bans.
            if (knownBans != null && UiSettings.NotifyOnBan)
            {
                var newOnes = State.Bans.Values.Where(b => !knownBans.Contains(b.Ip))
                    .OrderBy(b => b.BannedAt).ToList();
                // E.g. 7 new bans give the title "新封禁 7 个 IP" and a body with the five oldest IPs
                // followed by " ...".
                if (newOnes.Count == 1)
                    icon.ShowBalloonTip(5000, "RDPGuard 已封禁 " + newOnes[0].Ip, newOnes[0].Reason ?? "", ToolTipIcon.Warning);
                else if (newOnes.Count > 1)
                    icon.ShowBalloonTip(5000, "RDPGuard 新封禁 " + newOnes.Count + " 个 IP",
                        string.Join(", ", newOnes.Take(5).Select(b => b.Ip)) + (newOnes.Count > 5 ? " ..." : ""), ToolTipIcon.Warning);
            }
            knownBans = cur;
        }

        /// <summary>磁盘上的 exe 被替换为更新版本时, 重启到新版本</summary>
        private void CheckExeUpdated()
        {
            var fi = new FileInfo(Paths.Exe);
            // Any timestamp change is recorded before the version check, so an unchanged or older
            // file is not re-read on every tick.
            if (!fi.Exists || fi.LastWriteTimeUtc == exeStamp) return;
            exeStamp = fi.LastWriteTimeUtc;
            Version v;
            // A missing FileVersion becomes "", which fails TryParse, so no restart happens.
            if (Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(Paths.Exe).FileVersion ?? "", out v) && v > Updater.Current)
                RestartInto(Paths.Exe);
        }

        public void RestartInto(string exe)
        {
            // Read before Exit disposes the form, so the new process reopens the same kind of UI.
            bool gui = form != null && form.Visible;
            System.Diagnostics.Process.Start(exe, (gui ? "gui" : "tray") + " --wait");
            Exit();
        }

        private void UpdateMenu()
        {
            // Refreshes first so the menu shows current values.
            Refresh();
            miStatus.Text = "保护状态: " + Manager.StatusText(Status) + "    当前封禁: " + (State == null ? 0 : State.Bans.Count);
            // Hidden when there is no service status, i.e. the NotInstalled case.
            miStartStop.Visible = Status != null;
            miStartStop.Text = Status == ServiceControllerStatus.Running ? "停止保护" : "启动保护";
            miNotify.Checked = UiSettings.NotifyOnBan;
            miAutostart.Checked = TrayAutostart.IsEnabled();
        }

        private async void ToggleService()
        {
            // Captured before the dialog; any status other than Running leads to a start.
            bool stop = Status == ServiceControllerStatus.Running;
            if (stop && MessageBox.Show("停止后将不再拦截 RDP 暴力破解 (已有封禁规则保留)。确定停止?",
                "RDPGuard", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // Runs off the UI thread; the progress callback is discarded.
                await Task.Run(() => { if (stop) Manager.StopService(_ => { }); else Manager.StartService(_ => { }); });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "RDPGuard", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs after failures too, so the icon reflects whatever state the service ended in.
            Refresh();
        }

        /// <summary>返回实际生效值; 写入失败弹原因</summary>
        public bool SetAutostart(bool enable, IWin32Window owner)
        {
            try
            {
                if (enable) TrayAutostart.Enable(); else TrayAutostart.Disable();
                // Recorded only when the write succeeded.
                UiSettings.AutostartChosen = true;
                return enable;
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, ex.Message, "RDPGuard", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // On failure, reports the opposite of the request as the value in effect.
                return !enable;
            }
        }

        public void ShowMain(string tab, bool checkUpdate = false)
        {
            if (exiting) return;
            // Recreated after the user closes and disposes the window.
            if (form == null || form.IsDisposed) form = new MainWindow(this);
            form.ShowAndActivate(tab);
            if (checkUpdate) form.CheckUpdate();
        }

        public void HintMinimized()
        {
            // Shown at most once across runs, as long as UiSettings persists the flag.
            if (UiSettings.CloseHintShown) return;
            UiSettings.CloseHintShown = true;
            icon.ShowBalloonTip(4000, "RDPGuard 仍在托盘运行", "双击托盘图标重新打开; 右键菜单可退出托盘。保护服务独立运行, 不受托盘影响。", ToolTipIcon.Info);
        }

        public void Exit()
        {
            // Guarded because the menu, the watcher and RestartInto can all call Exit.
            if (exiting) return;
            exiting = true;
            timer.Stop();
            icon.Visible = false;
            if (form != null) form.Dispose();
            // Ends the message loop; resources are released in Dispose.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                icon.Dispose(); menu.Dispose(); timer.Dispose(); invoker.Dispose();
                foreach (var ic in trayIcons.Values) ic.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
