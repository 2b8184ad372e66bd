/*
 * Builds the tray program's main window with three tabs: bans, settings and about. Button handlers
 * run through Do, which shows any exception in a message box and then calls ctx.Refresh.
 * RefreshData redraws the header and lists from ctx.Status, ctx.State and a fresh Config load.
 * LoadSettings reads the config text, autostart and account lockout only when the window is shown
 * from hidden or after an edit, so typing in the config box is not overwritten. CheckUpdate and
 * InstallUpdate run network work on a pool task and write the results back to the labels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RDPGuard
{
    /// <summary>
    /// RefreshData gets one of these from TrayContext.ToState(ctx.Status), and the window icon,
    /// logo and header colour are keyed on it.
    /// </summary>
    internal enum GuardState { Running, Stopped, NotInstalled }

    /// <summary>主界面: 封禁列表 / 设置 / 关于。关闭只是隐藏, 托盘继续运行。</summary>
    internal class MainWindow : Form
    {
        /// <summary>
        /// Supplies Status and State for display, and handles refresh, autostart, restart and the
        /// minimized hint.
        /// </summary>
        private readonly TrayContext ctx;
        private readonly PictureBox logo = new PictureBox { Dock = DockStyle.Left, Width = 48, SizeMode = PictureBoxSizeMode.CenterImage };
        private readonly Label header = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };
        /// <summary>
        /// Columns come as header/width pairs, and their order must match the arrays RefreshData
        /// builds per ban: IP, banned at, expiry, count, reason.
        /// </summary>
        private readonly ListView bans = NewList("IP", 150, "封禁时间", 140, "到期", 140, "次数", 50, "原因", 320);
        private readonly TextBox banIp = new TextBox { Width = 160 };
        private readonly TextBox banNote = new TextBox { Width = 220 };
        private readonly ListView whitelist = NewList("白名单 (永不封禁)", 220);
        private readonly TextBox whiteIp = new TextBox { Width = 150 };
        /// <summary>
        /// Column order matches the rows RefreshData builds: IP, last success, user.
        /// </summary>
        private readonly ListView trusted = NewList("自动信任的 IP", 130, "最近登录成功", 140, "用户", 90);
        /// <summary>
        /// Only LoadSettings writes this box, so RefreshData never discards unsaved edits.
        /// </summary>
        private readonly TextBox configText = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };
        private readonly CheckBox autostart = new CheckBox { Text = "登录时显示托盘图标", AutoSize = true };
        private readonly Label lockout = new Label { AutoSize = true };
        private readonly Label updateText = new Label { AutoSize = true };
        private readonly TextBox notes = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Assigned in the constructor and enabled only after CheckUpdate finds a newer version.
        /// </summary>
        private readonly Button install;
        /// <summary>
        /// Last result of CheckUpdate; InstallUpdate reads it, which is reachable only once install
        /// is enabled.
        /// </summary>
        private UpdateInfo update;
        /// <summary>
        /// Stays null until the first RefreshData, so the icons are drawn the first time and
        /// afterwards only when the state changes.
        /// </summary>
        private GuardState? shownState;

        public MainWindow(TrayContext ctx)
        {
            this.ctx = ctx;
            Text = "RDPGuard - RDP 暴力破解防护";
            Size = new Size(860, 600);
            StartPosition = FormStartPosition.CenterScreen;
            header.Font = new Font(Font.FontFamily, 12f, FontStyle.Bold);

            // 封禁列表
            var pBans = Page("bans", "封禁列表", bans,
                Row(new Label { Text = "IP / 网段:", AutoSize = true }, banIp, new Label { Text = "备注:", AutoSize = true }, banNote,
                    Btn("封禁", (s, e) => Do(() => { Manager.Ban(banIp.Text, banNote.Text); banIp.Clear(); banNote.Clear(); })),
                    Btn("解封所选", (s, e) => Do(() => { foreach (var ip in Selected(bans)) Manager.Unban(ip); }))));

            // 设置
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            // Whitelist group at column 0, row 0. LoadSettings after a removal rereads config.ini
            // into the editor box.
            grid.Controls.Add(Group("白名单", whitelist,
                Row(whiteIp, Btn("添加", (s, e) => Do(() => { AddWhitelist(whiteIp.Text); whiteIp.Clear(); })),
                    Btn("移除所选", (s, e) => Do(() => { foreach (var w in Selected(whitelist)) Config.RemoveFromWhitelist(w); LoadSettings(); }))),
                Row(Btn("添加当前 RDP 连接的 IP", (s, e) => Do(AddRdpClients)))), 0, 0);
            // Trust list at column 0, row 1, under the whitelist.
            grid.Controls.Add(Group("自动信任 (登录成功过的 IP 不会被自动封禁)", trusted,
                Row(Btn("取消信任", (s, e) => Do(() => { foreach (var ip in Selected(trusted)) Manager.RemoveTrust(ip); })))), 0, 1);
            // Saving writes the raw text, then LoadSettings reloads the box and the other settings
            // from disk.
            var cfgGroup = Group("config.ini", configText,
                Row(Btn("保存", (s, e) => Do(() => { Config.SaveText(configText.Text); LoadSettings(); })),
                    new Label { Text = "保存后自动生效", AutoSize = true }));
            grid.Controls.Add(cfgGroup, 1, 0);
            // The config editor spans both rows of column 1.
            grid.SetRowSpan(cfgGroup, 2);
            // The box is set to what SetAutostart returns, not left at the value the click toggled
            // it to.
            autostart.Click += (s, e) => autostart.Checked = ctx.SetAutostart(autostart.Checked, this);
            // "开启" applies AccountLockout's defaults, and "关闭" passes 0, 0.
            var pSettings = Page("settings", "设置", grid,
                Row(autostart, new Label { Text = "   Windows 账户锁定:", AutoSize = true }, lockout,
                    Btn("开启", (s, e) => Do(() => SetLockout(AccountLockout.DefaultThreshold, AccountLockout.DefaultMinutes))),
                    Btn("关闭", (s, e) => Do(() => SetLockout(0, 0)))));

            // 关于
            install = Btn("安装更新", (s, e) => InstallUpdate());
            // Stays disabled until CheckUpdate finds a newer release.
            install.Enabled = false;
            var pAbout = Page("about", "关于", notes,
                Row(new Label { AutoSize = true, Text = "RDPGuard " + Updater.Fmt(Updater.Current) + "  -  RDP 暴力破解防护: 自动封禁爆破来源 IP\n程序/配置/日志: " + Paths.Home }),
                Row(Btn("检查更新", (s, e) => CheckUpdate()), install, updateText));

            tabs.TabPages.AddRange(new[] { pBans, pSettings, pAbout });
            var top = new Panel { Dock = DockStyle.Top, Height = 56 };
            // Header (Fill) is added before logo (Left): WinForms docks the last-added control
            // first, so the logo takes the left edge and the header fills the rest.
            top.Controls.Add(header);
            top.Controls.Add(logo);
            // For the same reason tabs go in before the top panel, so the panel claims the top 56
            // pixels and the tabs fill what is left.
            Controls.Add(tabs);
            Controls.Add(top);
        }

        /// <summary>
        /// Arguments alternate header string and int width. An odd count throws
        /// IndexOutOfRangeException at columns[i + 1], and a wrong type throws
        /// InvalidCastException. For example, ("IP", 150, "用户", 90) gives two columns.
        /// </summary>
        private static ListView NewList(params object[] columns)
        {
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
            for (int i = 0; i < columns.Length; i += 2) list.Columns.Add((string)columns[i], (int)columns[i + 1]);
            return list;
        }

        private static Button Btn(string text, EventHandler click)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += click;
            return b;
        }

        /// <summary>
        /// Lays the controls out left to right without wrapping, in a strip that sizes to its
        /// content.
        /// </summary>
        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false };
            foreach (var c in controls) c.Anchor = AnchorStyles.Left;
            row.Controls.AddRange(controls);
            return row;
        }

        // fill first, rows stack on top in the order given
        private static void Stack(Control parent, Control fill, Control[] rows)
        {
            parent.Controls.Add(fill);
            // Rows go in reversed, so the first row is added last and docks first, putting it on
            // top. For example, rows [A, B] add B then A, and A ends up above B.
            foreach (var r in rows.Reverse()) parent.Controls.Add(r);
        }

        private static TabPage Page(string name, string text, Control fill, params Control[] rows)
        {
            var page = new TabPage(text) { Name = name, Padding = new Padding(6) };
            Stack(page, fill, rows);
            return page;
        }

        private static GroupBox Group(string text, Control fill, params Control[] rows)
        {
            var box = new GroupBox { Text = text, Dock = DockStyle.Fill };
            Stack(box, fill, rows);
            return box;
        }

        /// <summary>
        /// Gives the first-column text of the selected rows, copied into a list so the result stays
        /// valid after the items are cleared.
        /// </summary>
        private static IEnumerable<string> Selected(ListView list)
        {
            return list.SelectedItems.Cast<ListViewItem>().Select(i => i.Text).ToList();
        }

        // keeps the selection by the first column
        private static void Fill(ListView list, IEnumerable<string[]> rows)
        {
            // The selection is remembered by key before Clear. Every new row whose first column
            // matches is reselected, including duplicates.
            var selected = new HashSet<string>(Selected(list));
            // BeginUpdate/EndUpdate batch the repaint instead of redrawing per added item.
            list.BeginUpdate();
            list.Items.Clear();
            foreach (var r in rows) list.Items.Add(new ListViewItem(r) { Selected = selected.Contains(r[0]) });
            list.EndUpdate();
        }

        /// <summary>
        /// Any exception from the action becomes an error box owned by this window. ctx.Refresh
        /// runs in both cases, so the lists reflect partial changes too.
        /// </summary>
        private void Do(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "RDPGuard", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            ctx.Refresh();
        }

        // as `whitelist add`: a whitelisted IP is unbanned too
        private void AddWhitelist(string ip)
        {
            Config.AddToWhitelist(ip);
            Manager.Unban(ip);
            LoadSettings();
        }

        /// <summary>
        /// An empty list throws, so Do reports the message. Each IP goes through AddWhitelist, so
        /// every one is also unbanned and LoadSettings runs once per IP.
        /// </summary>
        private void AddRdpClients()
        {
            var ips = Manager.RdpClientIps();
            if (ips.Count == 0) throw new InvalidOperationException("当前没有 RDP 远程连接");
            foreach (var ip in ips) AddWhitelist(ip);
        }

        // what is slow or being edited is read when the window opens, not every refresh
        private void LoadSettings()
        {
            // A missing config.ini shows an empty box.
            configText.Text = File.Exists(Paths.Config) ? File.ReadAllText(Paths.Config) : "";
            autostart.Checked = TrayAutostart.IsEnabled();
            // A failure to read the lockout policy is shown in the label instead of aborting the
            // load.
            try { lockout.Text = AccountLockout.Get().ToString(); }
            catch (Exception ex) { lockout.Text = ex.Message; }
        }

        /// <summary>
        /// Reads the policy back after setting it, so the label shows what Get reports rather than
        /// the requested values.
        /// </summary>
        private void SetLockout(int threshold, int minutes)
        {
            AccountLockout.Set(threshold, minutes);
            lockout.Text = AccountLockout.Get().ToString();
        }

        /// <summary>
        /// tab is a TabPage Name ("bans", "settings", "about"), and null keeps the current tab.
        /// </summary>
        public void ShowAndActivate(string tab)
        {
            // Settings are reloaded only when the window was hidden, so edits in an already open
            // window survive.
            if (!Visible) LoadSettings();
            Show();
            // Show alone does not restore a minimized window.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            BringToFront();
            Activate();
            if (tab != null) tabs.SelectedTab = tabs.TabPages[tab];
            RefreshData();
        }

        /// <summary>
        /// With no State yet, an empty State is shown.
        /// </summary>
        public void RefreshData()
        {
            var gs = TrayContext.ToState(ctx.Status);
            var st = ctx.State ?? new State();
            if (shownState != gs)
            {
                Icon = Icons.Make(gs, 32);
                logo.Image = Icons.Draw(gs, 32);
                shownState = gs;
            }
            header.ForeColor = Icons.ColorOf(gs);
            header.Text = "保护状态: " + Manager.StatusText(ctx.Status) + "    当前封禁: " + st.Bans.Count + " 个";
            // Newest bans first. The count column comes from Offenses and shows 1 when the IP has
            // no Offense record. A null Expires shows "永久".
            Fill(bans, st.Bans.Values.OrderByDescending(b => b.BannedAt).Select(b =>
            {
                Offense o; st.Offenses.TryGetValue(b.Ip, out o);
                return new[] { b.Ip, Util.Fmt(b.BannedAt), b.Expires.HasValue ? Util.Fmt(b.Expires.Value) : "永久", (o == null ? 1 : o.Count).ToString(), b.Reason };
            }));
            Config cfg;
            // When config.ini does not parse, the return leaves the whitelist and trust lists as
            // they were, while the header and bans are already updated.
            try { cfg = Config.Load(); }
            catch (FormatException) { return; }
            Fill(whitelist, cfg.Whitelist.Select(w => new[] { w }));
            // Only entries IsTrusted still accepts under the current config are listed, most
            // recent success first.
            Fill(trusted, st.Trusted.Values.Where(t => st.IsTrusted(t.Ip, cfg)).OrderByDescending(t => t.LastSuccess)
                .Select(t => new[] { t.Ip, Util.Fmt(t.LastSuccess), t.User }));
        }

        /// <summary>
        /// Config.Load runs inside the task, so a bad config.ini shows as a failed check. After the
        /// await, code runs back on the UI thread, so the labels can be set.
        /// </summary>
        public async void CheckUpdate()
        {
            install.Enabled = false;
            notes.Clear();
            updateText.Text = "正在检查更新...";
            try { update = await Task.Run(() => Updater.Check(Config.Load())); }
            catch (Exception ex) { updateText.Text = "检查更新失败: " + ex.Message; return; }
            // When the remote version is not newer, its version is shown and install stays
            // disabled.
            if (!Updater.IsNewer(update)) { updateText.Text = "已是最新版本 (" + Updater.Fmt(update.Version) + ")。"; return; }
            updateText.Text = "发现新版本: " + Updater.Fmt(update.Version);
            // A multiline TextBox breaks lines only on CRLF.
            notes.Text = update.Notes.Replace("\n", "\r\n");
            install.Enabled = true;
        }

        private async void InstallUpdate()
        {
            install.Enabled = false;
            updateText.Text = "正在安装 " + Updater.Fmt(update.Version) + " ...";
            try
            {
                // Copied to a local so the task uses the info from the time of the click, even if
                // CheckUpdate replaces the field meanwhile.
                var info = update;
                // The progress callback is ignored. The path ApplyUpdate returns goes to
                // ctx.RestartInto on the UI thread.
                ctx.RestartInto(await Task.Run(() => Manager.ApplyUpdate(info, _ => { })));
            }
            catch (Exception ex)
            {
                updateText.Text = "安装更新失败: " + ex.Message;
                // Re-enabled so the install can be retried.
                install.Enabled = true;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into a hide. Other reasons, such as shutdown or
            // application exit, close normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ctx.HintMinimized();
            }
            base.OnFormClosing(e);
        }
    }
}
