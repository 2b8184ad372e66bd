/*
 * Installs, updates and removes the RDPGuard Windows service, and performs manual ban and unban
 * operations on the shared ban state. Service control goes through ServiceController and sc.exe.
 * Ban changes load State under the state lock, save it, and resync the firewall with the full ban
 * list before the lock is released. Install and ApplyUpdate stop the service before replacing its
 * executable and start it again afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceProcess;

namespace RDPGuard
{
    static class Manager
    {
        public static string SelfPath { get { return System.Reflection.Assembly.GetEntryAssembly().Location; } }
        /// <summary>
        /// Compares full paths case-insensitively, so a run from the install location counts as
        /// installed even with different casing or a relative path.
        /// </summary>
        public static bool IsSelfInstalled { get { return String.Equals(Path.GetFullPath(SelfPath), Path.GetFullPath(Paths.Exe), StringComparison.OrdinalIgnoreCase); } }

        public static ServiceControllerStatus? ServiceStatus()
        {
            // ServiceController throws InvalidOperationException when no such service exists. That
            // case becomes null, the "not installed" value that StatusText and Install rely on.
            try { using (var sc = new ServiceController("RDPGuard")) return sc.Status; }
            catch (InvalidOperationException) { return null; }
        }

        public static string StatusText(ServiceControllerStatus? s)
        {
            if (s == null) return "未安装";
            switch (s.Value)
            {
                case ServiceControllerStatus.Running: return "运行中";
                case ServiceControllerStatus.Stopped: return "已停止";
                case ServiceControllerStatus.StartPending: return "正在启动";
                case ServiceControllerStatus.StopPending: return "正在停止";
                default: return s.Value.ToString();
            }
        }

        static void Sc(string args)
        {
            string outText;
            if (Util.Exec("sc.exe", args, out outText) != 0) throw new Exception("sc " + args.Split(' ')[0] + " 失败: " + outText);
        }

        public static void StopService(Action<string> say)
        {
            using (var sc = new ServiceController("RDPGuard"))
            {
                if (sc.Status == ServiceControllerStatus.Stopped) return;
                say("正在停止服务...");
                // A stop already in progress is only waited for. WaitForStatus throws if the
                // service hasn't stopped within 30 seconds.
                if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
            }
        }

        public static void StartService(Action<string> say)
        {
            using (var sc = new ServiceController("RDPGuard"))
            {
                if (sc.Status == ServiceControllerStatus.Running) return;
                say("正在启动服务...");
                if (sc.Status != ServiceControllerStatus.StartPending) sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            }
        }

        public static void Install(Action<string> say)
        {
            bool exists = ServiceStatus() != null;
            if (exists) StopService(say);

            if (!IsSelfInstalled)
            {
                say("复制程序到 " + Paths.Exe);
                // existing file: copy beside it, then swap
                if (File.Exists(Paths.Exe))
                {
                    var side = Paths.Exe + ".new";
                    File.Copy(SelfPath, side, true);
                    Updater.Swap(side, Paths.Exe);
                }
                else File.Copy(SelfPath, Paths.Exe);
            }

            // Builds "\"path\"" so sc receives the path wrapped in quotes, which keeps an install
            // path with spaces as one command.
            var bin = "\"\\\"" + Paths.Exe + "\\\"\"";
            // Only a new service is created; an existing one is reconfigured in place with config.
            if (!exists)
                Sc("create RDPGuard binPath= " + bin + " start= auto DisplayName= RDPGuard");
            else
                Sc("config RDPGuard binPath= " + bin + " start= auto");
            Sc("description RDPGuard \"RDP 暴力破解防护: 自动封禁爆破来源 IP\"");
            // The failure counter resets after 86400 seconds (one day). Each of the first three
            // failures restarts the service after 60000 ms (one minute).
            Sc("failure RDPGuard reset= 86400 actions= restart/60000/restart/60000/restart/60000");

            StartService(say);
            Logger.Info("服务已安装 (" + Updater.Fmt(Updater.Current) + ")");

            // tray app auto-start at logon (scheduled task)
            try { TrayAutostart.Enable(); }
            catch (Exception ex) { say("警告: 设置托盘自启失败: " + ex.Message); }

            // Failures here and in the tray task setup are only reported through say, after the
            // service is already running.
            try { CreateShortcut(); } catch (Exception ex) { say("警告: 创建开始菜单快捷方式失败: " + ex.Message); }
        }

        static string ShortcutPath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "RDPGuard.lnk"); } }

        // WScript.Shell via late binding (no COM interop reference needed)
        static void CreateShortcut()
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic link = shell.CreateShortcut(ShortcutPath);
            link.TargetPath = Paths.Exe;
            // The shortcut launches the installed copy with the gui argument and takes its icon
            // from the first icon resource (index 0) of that executable.
            link.Arguments = "gui";
            link.WorkingDirectory = Paths.Home;
            link.Description = "RDPGuard - RDP 暴力破解防护";
            link.IconLocation = Paths.Exe + ",0";
            link.Save();
        }

        public static void Uninstall(Action<string> say)
        {
            // Firewall.RemoveAll runs even when no service is registered, and tray and shortcut
            // cleanup failures are ignored.
            if (ServiceStatus() != null) { StopService(say); Sc("delete RDPGuard"); }
            Firewall.RemoveAll();
            try { TrayAutostart.Disable(); } catch { }
            try { File.Delete(ShortcutPath); } catch { }
            Logger.Info("服务已卸载");
        }

        // manual ban; returns the normalized IP / CIDR
        public static string Ban(string target, string note = null)
        {
            var ip = IpUtil.ParseTarget(target);
            if (ip == null) throw new FormatException("无效的 IP / 网段: " + target);
            var cfg = Config.Load();
            // Only single addresses are checked against the whitelist; a CIDR range that contains
            // a whitelisted address is still accepted.
            if (!ip.Contains("/") && IpUtil.IsWhitelisted(ip, cfg.Whitelist))
                throw new InvalidOperationException(ip + " 在白名单中, 请先从白名单移除再封禁");
            using (var lk = Util.TryLock(Paths.StateLock, 30000))
            {
                // TryLock returns null if the lock isn't obtained within 30 s, and that is raised
                // as a timeout error.
                if (lk == null) throw new Exception("获取状态锁超时");
                var state = State.Load();
                // A manual ban drops any trust entry for the address before the ban is recorded.
                state.Trusted.Remove(ip);
                state.AddBan(ip, cfg, String.IsNullOrWhiteSpace(note) ? "手动封禁" : "手动封禁: " + note.Trim(), true);
                state.Save();
                // The firewall is synced inside the lock with every banned key, so the saved state
                // and the rules match.
                Firewall.Sync(state.Bans.Keys, cfg);
            }
            return ip;
        }

        // stop auto re-banning an IP the user explicitly unbanned
        public static void RemoveTrust(string ip)
        {
            using (var lk = Util.TryLock(Paths.StateLock, 30000))
            {
                if (lk == null) throw new Exception("获取状态锁超时");
                var state = State.Load();
                if (state.Trusted.Remove(ip)) state.Save();
            }
        }

        // remote IPs with an established session on the active RDP port
        // (console users have no remote endpoint)
        public static List<string> RdpClientIps()
        {
            var port = Util.GetRdpPort();
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Where(c => c.LocalEndPoint.Port == port && c.State == TcpState.Established)
                .Select(c => IpUtil.Normalize(c.RemoteEndPoint.Address.ToString()))
                .Where(ip => ip != null).Distinct().ToList();
        }

        public static bool Unban(string target)
        {
            // If the input doesn't parse, the trimmed raw text is used as the key, so a null
            // target becomes the empty string.
            var ip = IpUtil.ParseTarget(target) ?? (target ?? "").Trim();
            var cfg = Config.Load();
            using (var lk = Util.TryLock(Paths.StateLock, 30000))
            {
                if (lk == null) throw new Exception("获取状态锁超时");
                var state = State.Load();
                // Returns false without saving or touching the firewall when the key isn't banned;
                // otherwise the offense history is cleared along with the ban.
                if (!state.Bans.ContainsKey(ip)) return false;
                state.Bans.Remove(ip);
                state.Offenses.Remove(ip);
                state.Save();
                Firewall.Sync(state.Bans.Keys, cfg);
                Logger.Write("UNBAN", "解封 " + ip + " (手动)");
            }
            return true;
        }

        // source IP -> failed logon (4625) count within the last `hours` in the Security log.
        // capped: a 4625 flood would otherwise freeze the UI thread on click
        public static Dictionary<string, int> RecentFailures(int hours)
        {
            var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            int n = 0;
            // timediff works in milliseconds; the long literal keeps e.g. 720 hours =
            // 2,592,000,000 ms from overflowing int.
            var xpath = "*[System[EventID=4625 and TimeCreated[timediff(@SystemTime) <= " + (hours * 3600000L) + "]]]";
            foreach (var r in Events.Query("Security", xpath, true))
            {
                using (r)
                {
                    // The cap counts every record read, including ones Parse rejects, and stops
                    // after 50000.
                    if (++n > 50000) break;
                    var ev = Events.Parse(r, "Security");
                    if (ev == null) continue;
                    int c; counts.TryGetValue(ev.Ip, out c); counts[ev.Ip] = c + 1;
                }
            }
            return counts;
        }

        // replaces the binary; MUST run elevated. returns the path to use for progress
        public static string ApplyUpdate(UpdateInfo u, Action<string> say)
        {
            var svc = ServiceStatus();
            bool installed = svc != null;
            // With no service installed, the update replaces the file this process was started
            // from; otherwise it replaces the installed executable.
            var target = installed ? Paths.Exe : SelfPath;
            say("正在下载 " + u.Url);
            var newExe = Updater.Download(u, target);
            // This message is emitted only once Download has returned without throwing.
            say("SHA256 校验通过");
            if (!installed)
            {
                Updater.Swap(newExe, target);
                return target;
            }
            // Any state other than Stopped, including the pending states, counts as running and
            // leads to a restart after the swap.
            var wasRunning = ServiceStatus() != ServiceControllerStatus.Stopped;
            StopService(say);
            var backup = Updater.Swap(newExe, target);
            if (wasRunning)
            {
                try { StartService(say); }
                catch (Exception ex)
                {
                    // Swap returned the backup path. On a failed start the backup is copied back
                    // over the target, a second start is tried with its errors ignored, and the
                    // original error is rethrown with the current version.
                    File.Copy(backup, target, true);
                    try { StartService(say); } catch { }
                    throw new Exception("新版本服务启动失败, 已回滚到 " + Updater.Fmt(Updater.Current) + ": " + ex.Message);
                }
            }
            else say("服务原本是停止状态, 未启动");
            Logger.Info("已手动更新到 " + Updater.Fmt(u.Version));
            return target;
        }
    }
}
