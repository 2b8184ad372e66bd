/*
 * Decides how the executable runs and dispatches command-line or menu actions to the rest of the
 * program. With no arguments and no interactive session it hosts `GuardService` under the Service
 * Control Manager. Otherwise the first argument becomes a command, defaulting to "gui". "gui" and
 * "tray" go to `TrayApp` without a console, and every other command runs inside
 * `ConsoleHost.Open`/`Close`. Console commands other than version and help require administrator
 * rights and a default config before anything else runs. The text menu loops over the same
 * handlers, reloading `State` on every pass so the counts it shows are current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace RDPGuard
{
    static class Program
    {
        /// <summary>
        /// Windows Forms expects a single-threaded apartment, and the tray UI started from this
        /// thread relies on it.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Started by the Service Control Manager as a service.
            if (!Environment.UserInteractive && args.Length == 0)
            {
                // `ServiceBase.Run` blocks until the service stops, so the process exits right
                // after.
                ServiceBase.Run(new GuardService());
                return 0;
            }

            // "-Install", "/install" and "install" all become "install"; the leading dashes or
            // slashes are trimmed before lowercasing.
            string cmd = args.Length > 0 ? args[0].TrimStart('-', '/').ToLowerInvariant() : "gui";
            string arg = args.Length > 1 ? args[1] : null;

            // GUI / tray run without console, output goes nowhere (no flash).
            if (cmd == "gui" || cmd == "tray")
            {
                // A second argument of exactly "--wait" makes the new tray instance wait up to 15
                // s for an older instance's mutex instead of giving up at once.
                return TrayApp.Run(cmd == "gui", arg == "--wait");
            }

            bool keepOpen = cmd == "menu";
            ConsoleHost.Open(keepOpen);
            // Stored before `RunCommand` because the whitelist command reads a third argument from
            // this array rather than from its parameters.
            cmdArgs = args;
            try { return RunCommand(cmd, arg); }
            finally { ConsoleHost.Close(cmd != "menu"); }
        }

        /// <summary>
        /// Full argument array for commands that take more than one argument; it is set only on the
        /// console path in `Main`.
        /// </summary>
        static string[] cmdArgs;

        static int RunCommand(string cmd, string arg)
        {
            // Set before any command runs, so it is in effect for every command below.
            Logger.ToConsole = true;
            // Version and help are answered before the admin check, so they work from an
            // unelevated prompt.
            if (cmd == "version" || cmd == "v") { Console.WriteLine("RDPGuard " + Updater.Fmt(Updater.Current)); return 0; }
            if (cmd == "help" || cmd == "h" || cmd == "?") { Usage(); return 0; }

            // Returns exit code 1 before the config or update backup is touched.
            if (!Util.IsAdmin()) { Console.WriteLine("请以管理员身份运行。"); return 1; }
            Config.EnsureDefault();
            // Clean up backup left over from an update, if any.
            Updater.CleanupOld(Manager.SelfPath);

            try
            {
                // Any exception from a command is printed in red and turned into exit code 1; an
                // unknown command prints usage and also returns 1.
                switch (cmd)
                {
                    case "menu": Menu(); break;
                    case "install": Install(); break;
                    case "uninstall": Uninstall(); break;
                    case "status": Status(); break;
                    case "ban": ManualBan(arg); break;
                    case "unban": ManualUnban(arg); break;
                    case "whitelist":
                    case "wl":
                        // "wl" is an alias; the target is the third argument, or null when it is
                        // absent.
                        WhitelistCmd(arg, cmdArgs.Length > 2 ? cmdArgs[2] : null);
                        break;
                    case "lockout": LockoutCmd(arg); break;
                    case "unlock":
                        AccountLockout.Unlock(arg);
                        WriteColor("已解锁账户 " + arg, ConsoleColor.Green);
                        break;
                    case "run": RunForeground(); break;
                    case "update":
                        // "update check", "update -check" and "update /check" all mean check only;
                        // `ask` is false, so installing never prompts here.
                        bool checkOnly = arg != null && arg.TrimStart('-', '/').ToLowerInvariant() == "check";
                        Update(checkOnly, false);
                        break;
                    default: Usage(); return 1;
                }
            }
            catch (Exception ex)
            {
                WriteColor("错误: " + ex.Message, ConsoleColor.Red);
                return 1;
            }
            return 0;
        }

        static void Usage()
        {
            Console.WriteLine(
@"用法 (不带参数双击运行则打开图形界面):
  RDPGuard.exe install          安装为 Windows 服务 (开机自启) 并启动, 启用托盘图标
  RDPGuard.exe status           查看状态 / 封禁列表 / 最近攻击来源
  RDPGuard.exe ban   1.2.3.4    手动永久封禁 (支持 CIDR, 如 1.2.3.0/24)
  RDPGuard.exe unban 1.2.3.4    解封
  RDPGuard.exe whitelist [list | add IP | remove IP]   白名单 (永不封禁)
  RDPGuard.exe lockout [status | off | on]   Windows 账户锁定策略 (off: 输错密码不再锁账户)
  RDPGuard.exe unlock 用户名     解锁被 Windows 锁定的账户
  RDPGuard.exe update           检查并安装更新 (update check 只检查不安装)
  RDPGuard.exe menu             文字菜单
  RDPGuard.exe tray             只显示托盘图标 (登录自启用)
  RDPGuard.exe run              前台运行 (调试)
  RDPGuard.exe version          显示版本号
  RDPGuard.exe uninstall        卸载服务、托盘自启和防火墙封禁规则");
        }

        /// <summary>
        /// Passed as the progress callback to `Manager` methods, so their messages land on the
        /// console.
        /// </summary>
        static void Say(string text) { Console.WriteLine(text); }

        /// <summary>
        /// Runs until "0", an empty line or end of input; `State` is reloaded each pass so the ban
        /// count reflects changes made by the previous choice.
        /// </summary>
        static void Menu()
        {
            Console.Title = "RDPGuard - RDP 暴力破解防护";
            while (true)
            {
                Console.Clear();
                State st = State.Load();
                Console.WriteLine("========================================");
                Console.WriteLine("   RDPGuard v" + Updater.Fmt(Updater.Current) + "  -  RDP 暴力破解防护");
                Console.WriteLine("========================================");
                Console.WriteLine("  服务状态: " + Manager.StatusText(Manager.ServiceStatus()) + "    当前封禁: " + st.Bans.Count + " 个");
                Console.WriteLine("  数据目录: " + Paths.Home);
                Console.WriteLine();
                Console.WriteLine("  1. 安装/更新 并启动服务 (开机自启)");
                Console.WriteLine("  2. 查看状态 / 封禁列表 / 攻击来源");
                Console.WriteLine("  3. 手动封禁 IP");
                Console.WriteLine("  4. 解封 IP");
                Console.WriteLine("  5. 编辑配置 (白名单 / 阈值)");
                Console.WriteLine("  6. 查看最近日志");
                Console.WriteLine("  7. 前台运行 (调试, Ctrl+C 停止)");
                Console.WriteLine("  8. 卸载");
                Console.WriteLine("  9. 检查更新");
                Console.WriteLine("  0. 退出");
                Console.WriteLine();
                Console.Write("请选择: ");
                // A null read at end of redirected input becomes "0", so the loop exits instead of
                // spinning.
                string choice = (Console.ReadLine() ?? "0").Trim();
                if (choice == "0" || choice == "") return;
                Console.WriteLine();
                try
                {
                    switch (choice)
                    {
                        case "1": Install(); break;
                        case "2": Status(); break;
                        case "3": ManualBan(Prompt("输入要封禁的 IP 或网段: ")); break;
                        case "4": ManualUnban(Prompt("输入要解封的 IP 或网段: ")); break;
                        case "5":
                            Process.Start("notepad.exe", "\"" + Paths.Config + "\"");
                            Console.WriteLine("已用记事本打开配置文件, 保存后自动生效。");
                            break;
                        case "6": TailLog(40); break;
                        case "7": RunForeground(); break;
                        case "8":
                            // Only a trimmed, case-insensitive "y" confirms; anything else,
                            // including an empty line, cancels.
                            if (Prompt("确认卸载? (y/N): ").Trim().ToLowerInvariant() == "y") Uninstall();
                            break;
                        // `ask` is true here, so the user is prompted before installing.
                        case "9": Update(false, true); break;
                        default: Console.WriteLine("无效选项"); break;
                    }
                }
                catch (Exception ex) { WriteColor("错误: " + ex.Message, ConsoleColor.Red); }
                Pause();
            }
        }

        static string Prompt(string text)
        {
            Console.Write(text);
            // Null becomes an empty string, so callers can call `Trim` on the result.
            return Console.ReadLine() ?? "";
        }

        static void Pause()
        {
            Console.WriteLine();
            Console.Write("按回车继续...");
            Console.ReadLine();
        }

        /// <summary>
        /// Restores the previous foreground colour, so later output is not left coloured.
        /// </summary>
        static void WriteColor(string text, ConsoleColor color)
        {
            ConsoleColor old = Console.ForegroundColor;
            Console.ForegroundColor = color;
            Console.WriteLine(text);
            Console.ForegroundColor = old;
        }

        static void Install()
        {
            Manager.Install(Say);
            // Starts the tray only if its single-instance mutex does not exist yet, so installing
            // twice does not open a second icon.
            if (!TrayApp.IsRunning()) Process.Start(Paths.Exe, "tray");
            WriteColor("安装完成, 服务已启动 (开机自动运行)。", ConsoleColor.Green);
            Console.WriteLine("  程序/配置/日志: " + Paths.Home);
            Console.WriteLine("  任务栏托盘已显示 RDPGuard 图标 (登录时自动显示), 双击打开界面。");
            Console.WriteLine("  建议: 在界面 [设置] 中把你自己常用的公网 IP 加入白名单。");
        }

        static void Uninstall()
        {
            Manager.Uninstall(Say);
            // Tells a running tray to exit through its named event; nothing happens if no tray is
            // running.
            TrayApp.SignalExit();
            WriteColor("已卸载: 服务、托盘自启和防火墙封禁规则已删除。", ConsoleColor.Green);
            Console.WriteLine("数据目录 " + Paths.Home + " 已保留 (配置/日志/封禁记录), 不需要可手动删除。");
        }

        static void ManualBan(string target)
        {
            // Only a `FormatException` from bad input is shown here; other exceptions propagate to
            // the caller's handler.
            try { Manager.Ban(target, null); }
            catch (FormatException e) { WriteColor(e.Message, ConsoleColor.Red); }
        }

        static void WhitelistCmd(string action, string target)
        {
            // A null action means "list", and any unrecognised action also falls through to the
            // listing below.
            switch ((action ?? "list").ToLowerInvariant())
            {
                case "add":
                    // After whitelisting, any existing ban on the same target is removed too.
                    Config.AddToWhitelist(target);
                    Manager.Unban(target);
                    WriteColor("已加入白名单: " + target, ConsoleColor.Green);
                    return;
                case "remove":
                case "rm":
                    Config.RemoveFromWhitelist(target);
                    WriteColor("已移出白名单: " + target, ConsoleColor.Green);
                    return;
            }
            Config cfg = Config.Load();
            State st = State.Load();
            Console.WriteLine("白名单 (永不封禁):");
            foreach (string w in cfg.Whitelist) Console.WriteLine("  " + w);
            Console.WriteLine("自动信任 (近 " + cfg.TrustDays + " 天内登录成功过):");
            // Only entries that `IsTrusted` still accepts are shown, newest successful login
            // first.
            foreach (Trust t in st.Trusted.Values.Where(x => st.IsTrusted(x.Ip, cfg)).OrderByDescending(x => x.LastSuccess))
                Console.WriteLine("  " + Util.Pad(t.Ip, 22) + Util.Fmt(t.LastSuccess) + "  " + t.User);
        }

        static void LockoutCmd(string action)
        {
            // A null action means "status"; "off" sets both values to 0, and any other word just
            // reports the current policy.
            switch ((action ?? "status").ToLowerInvariant())
            {
                case "off": AccountLockout.Set(0, 0); break;
                case "on": AccountLockout.Set(AccountLockout.DefaultThreshold, AccountLockout.DefaultMinutes); break;
            }
            Console.WriteLine("Windows 账户锁定: " + AccountLockout.Get());
            List<string> locked = AccountLockout.LockedAccounts();
            if (locked.Count > 0)
                WriteColor("当前被锁定的账户: " + string.Join(", ", locked)
                    + "  (RDPGuard.exe unlock 用户名)", ConsoleColor.Yellow);
        }

        static void ManualUnban(string target)
        {
            // `Unban` returns false when the target was not banned; a null target is printed as an
            // empty string.
            if (!Manager.Unban(target))
                WriteColor((target ?? "").Trim() + " 不在封禁列表中", ConsoleColor.Yellow);
        }

        /// <summary>
        /// `checkOnly` stops after reporting; with `ask`, only an explicit "n" cancels, so Enter
        /// installs.
        /// </summary>
        static void Update(bool checkOnly, bool ask)
        {
            Config cfg = Config.Load();
            Console.WriteLine("当前版本: " + Updater.Fmt(Updater.Current) + "    更新服务器: " + cfg.UpdateUrl);
            UpdateInfo info = Updater.Check(cfg);
            if (!Updater.IsNewer(info))
            {
                WriteColor("已是最新版本 (" + Updater.Fmt(info.Version) + ")。", ConsoleColor.Green);
                return;
            }
            WriteColor("发现新版本: " + Updater.Fmt(info.Version), ConsoleColor.Cyan);
            // Each newline in the notes is followed by two spaces, so multi-line notes stay
            // indented under the heading.
            if (info.Notes.Length > 0) Console.WriteLine("更新内容:\n  " + info.Notes.Replace("\n", "\n  "));
            if (checkOnly)
            {
                Console.WriteLine("执行 RDPGuard.exe update 安装更新。");
                return;
            }
            if (ask && Prompt("现在安装? (Y/n): ").Trim().ToLowerInvariant() == "n") return;
            Manager.ApplyUpdate(info, Say);
            WriteColor("已更新到 " + Updater.Fmt(info.Version) + "。托盘程序会自动切换到新版本。", ConsoleColor.Green);
        }

        static void Status()
        {
            Config cfg = Config.Load();
            State st = State.Load();
            Console.WriteLine("服务状态  : " + Manager.StatusText(Manager.ServiceStatus()));
            Console.WriteLine("RDP 端口  : " + Util.GetRdpPort() + (cfg.BlockAllPorts ? " (封禁时屏蔽来源 IP 的所有端口)" : " (只屏蔽 RDP 端口 TCP+UDP)"));
            Console.WriteLine("封禁规则  : " + cfg.Summary());
            Console.WriteLine("白名单    : " + string.Join(", ", cfg.Whitelist));
            Console.WriteLine("自动信任  : " + st.Trusted.Values.Count(t => st.IsTrusted(t.Ip, cfg)) + " 个 IP (近 " + cfg.TrustDays + " 天内登录成功过)");
            Console.WriteLine("防火墙规则: " + Firewall.Count() + " 条 (组: RDPGuard)");
            // A failure reading the lockout policy is skipped silently, so the rest of the status
            // still prints.
            try { Console.WriteLine("账户锁定  : " + AccountLockout.Get()); } catch { }
            Console.WriteLine();
            WriteColor("当前封禁 (" + st.Bans.Count + "):", ConsoleColor.Cyan);
            if (st.Bans.Count > 0)
            {
                Console.WriteLine("  " + Util.Pad("IP", 22) + Util.Pad("封禁时间", 21) + Util.Pad("到期", 21) + Util.Pad("次数", 6) + "原因");
                // Bans are shown newest first, and the count column falls back to 1 when no
                // offense record exists for that IP.
                foreach (Ban b in st.Bans.Values.OrderByDescending(x => x.BannedAt))
                {
                    Offense o; st.Offenses.TryGetValue(b.Ip, out o);
                    Console.WriteLine("  " + Util.Pad(b.Ip, 22) + Util.Pad(Util.Fmt(b.BannedAt), 21)
                        + Util.Pad(b.Expires.HasValue ? Util.Fmt(b.Expires.Value) : "永久", 21)
                        + Util.Pad((o == null ? 1 : o.Count).ToString(), 6) + b.Reason);
                }
            }
            Console.WriteLine();
            WriteColor("最近 24 小时登录失败来源 Top 10 (事件 4625):", ConsoleColor.Cyan);
            Dictionary<string, int> top;
            // If the security log cannot be read, a yellow message is printed and the rest of
            // `Status` is skipped.
            try { top = Manager.RecentFailures(24); }
            catch (Exception ex) { WriteColor("  读取安全日志失败: " + ex.Message, ConsoleColor.Yellow); return; }
            if (top.Count == 0) { Console.WriteLine("  (无)"); return; }
            Console.WriteLine("  " + Util.Pad("IP", 22) + Util.Pad("失败次数", 10) + "状态");
            // Shows the ten IPs with the most failures; "banned" takes precedence over
            // "whitelisted" when both apply.
            foreach (KeyValuePair<string, int> kv in top.OrderByDescending(x => x.Value).Take(10))
            {
                string tag = st.Bans.ContainsKey(kv.Key) ? "已封禁" : (IpUtil.IsWhitelisted(kv.Key, cfg.Whitelist) ? "白名单" : "");
                Console.WriteLine("  " + Util.Pad(kv.Key, 22) + Util.Pad(kv.Value.ToString(), 10) + tag);
            }
        }

        static void TailLog(int lines)
        {
            if (!File.Exists(Paths.Log)) { Console.WriteLine("(暂无日志)"); return; }
            var all = new List<string>();
            // Sharing read/write and delete lets the log be read while another process still has
            // it open for writing.
            using (var fs = new FileStream(Paths.Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, Encoding.UTF8))
            { string l; while ((l = sr.ReadLine()) != null) all.Add(l); }
            // Prints only the last `lines` entries; with 100 lines and `lines` = 40 it skips 60,
            // and with fewer than 40 it skips none.
            foreach (string l in all.Skip(Math.Max(0, all.Count - lines))) Console.WriteLine(l);
            Console.WriteLine();
            Console.WriteLine("完整日志: " + Paths.Log);
        }

        static void RunForeground()
        {
            // Refuses to start a second guard while the service is running.
            if (Manager.ServiceStatus() == ServiceControllerStatus.Running)
            { WriteColor("服务正在运行, 无需前台运行。如需调试请先停止服务。", ConsoleColor.Yellow); return; }
            var stop = new System.Threading.ManualResetEvent(false);
            // Cancelling the key press keeps the process alive; setting `stop` makes `Guard.Run`
            // return normally.
            ConsoleCancelEventHandler h = delegate (object s, ConsoleCancelEventArgs e) { e.Cancel = true; stop.Set(); };
            Console.CancelKeyPress += h;
            Console.WriteLine("前台运行中, 按 Ctrl+C 停止...");
            // The handler is removed in `finally`, so repeated foreground runs from the menu do
            // not stack handlers.
            try { new Guard().Run(stop, false); }
            finally { Console.CancelKeyPress -= h; }
        }
    }
}
