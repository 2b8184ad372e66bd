/*
 * Runs the ban loop. Run takes the instance lock, restores firewall rules from saved bans, then
 * calls Pass every PollSeconds until the stop handle is set. Each Pass reloads config.ini when its
 * write time changed and reads new logon events from Security, plus RdpCoreTS when enabled. Under
 * the state lock it replays them oldest first through Apply, which trusts IPs with successful
 * logons and counts failures per IP in a sliding window, banning when a limit is reached. The
 * failure window lives only in memory, while bans and trust go through State, and the firewall is
 * synced after every pass. GuardService runs the same loop as a Windows service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace RDPGuard
{
    // watches the event log for failed logons and bans their sources
    internal class Guard
    {
        Config cfg = new Config();
        DateTime cfgStamp;
        DateTime nextUpdateCheck;
        /// <summary>
        /// Highest record id seen per log. It is held only in memory, so after a restart the first
        /// read looks back by time.
        /// </summary>
        readonly Dictionary<string, long> lastRecord = new Dictionary<string, long>();
        /// <summary>
        /// Failures per IP within the window, matched ignoring case. An IP's entry is dropped when
        /// it is banned.
        /// </summary>
        readonly Dictionary<string, List<LogonEvent>> failures = new Dictionary<string, List<LogonEvent>>(StringComparer.OrdinalIgnoreCase);

        public void Run(WaitHandle stop, bool service)
        {
            Config.EnsureDefault();
            // A timeout of 0 fails at once when another instance holds the lock.
            using (var lk = Util.TryLock(Paths.InstanceLock, 0))
            {
                if (lk == null) { Logger.Error("另一个 RDPGuard 实例正在运行, 本实例退出"); return; }
                ReloadConfig();
                Logger.Info("RDPGuard " + Updater.Fmt(Updater.Current) + " 已启动: " + cfg.Summary());
                Try("恢复防火墙封禁规则", () => Firewall.Sync(State.Load().Bans.Keys, cfg));
                do
                {
                    Try("处理登录事件", Pass);
                    if (service && cfg.AutoUpdate && DateTime.Now >= nextUpdateCheck) AutoUpdate();
                }
                while (!stop.WaitOne(cfg.PollSeconds * 1000));
                Logger.Info("RDPGuard 已停止");
            }
        }

        /// <summary>
        /// Logs and swallows the exception, so a failed pass does not end the loop.
        /// </summary>
        static void Try(string what, Action action)
        {
            try { action(); }
            catch (Exception ex) { Logger.Error(what + "失败: " + ex.Message); }
        }

        // config.ini takes effect once saved; an invalid file keeps the last good config
        void ReloadConfig()
        {
            var stamp = File.GetLastWriteTimeUtc(Paths.Config);
            if (stamp == cfgStamp) return;
            // The first load is not logged as a reload.
            bool first = cfgStamp == default(DateTime);
            // The stamp is stored before parsing, so an invalid file is not reparsed every pass,
            // only after it is saved again.
            cfgStamp = stamp;
            try { cfg = Config.Load(); }
            catch (FormatException ex) { Logger.Error(ex.Message + " (沿用之前的配置)"); return; }
            if (!first) Logger.Info("配置已重新加载: " + cfg.Summary());
        }

        void Pass()
        {
            ReloadConfig();
            var events = new List<LogonEvent>();
            Read("Security", "EventID=4625 or EventID=4624", events);
            if (cfg.UseRdpCoreTS) Read(Events.RdpCoreTS, "EventID=140", events);

            // Waits up to 30 s. On timeout the throw ends this pass, and Try logs it.
            using (var lk = Util.TryLock(Paths.StateLock, 30000))
            {
                if (lk == null) throw new Exception("获取状态锁超时");
                var state = State.Load();
                bool changed = false;
                // Sorting merges both logs in time order, so failure windows and trust follow the
                // real sequence. The |= keeps every Apply call from being short-circuited.
                foreach (var ev in events.OrderBy(e => e.Time)) changed |= Apply(state, ev);
                changed |= state.RemoveExpired(cfg);
                if (changed) state.Save();
                // The firewall is synced even when nothing changed.
                Firewall.Sync(state.Bans.Keys, cfg);
            }
        }

        // first pass reaches back FindTimeMinutes, later passes take only records after the last one seen
        void Read(string log, string ids, List<LogonEvent> into)
        {
            long last;
            // On a first pass last stays 0. For example, FindTimeMinutes 10 gives
            // timediff(@SystemTime) <= 600000 ms.
            var since = lastRecord.TryGetValue(log, out last)
                ? "EventRecordID > " + last
                : "TimeCreated[timediff(@SystemTime) <= " + cfg.FindTimeMinutes * 60000L + "]";
            foreach (var r in Events.Query(log, "*[System[(" + ids + ") and " + since + "]]", false))
            {
                using (r)
                {
                    // Records come in forward order, so this tracks the highest id read. A null
                    // RecordId compares false and is skipped.
                    if (r.RecordId > last) lastRecord[log] = last = r.RecordId.Value;
                    var ev = Events.Parse(r, log);
                    if (ev != null) into.Add(ev);
                }
            }
        }

        // returns whether the state changed
        bool Apply(State state, LogonEvent ev)
        {
            if (ev.Success)
            {
                // TrustDays <= 0 turns trust off entirely.
                if (cfg.TrustDays <= 0) return false;
                if (state.AddTrust(ev.Ip, ev.User, ev.Time)) Logger.Info("信任 " + ev.Ip + " (" + ev.User + " 登录成功)");
                // Returns true whenever trust is on, so the state is saved even when AddTrust
                // returns false; only the log line depends on that result.
                return true;
            }
            // Failures from whitelisted, already banned or trusted IPs are not counted at all.
            if (IpUtil.IsWhitelisted(ev.Ip, cfg.Whitelist) || state.Bans.ContainsKey(ev.Ip) || state.IsTrusted(ev.Ip, cfg)) return false;

            List<LogonEvent> list;
            if (!failures.TryGetValue(ev.Ip, out list)) failures[ev.Ip] = list = new List<LogonEvent>();
            list.Add(ev);
            // The window is measured back from this event's time. With FindTimeMinutes 10, an
            // event at 12:30 drops failures before 12:20.
            list.RemoveAll(f => f.Time < ev.Time.AddMinutes(-cfg.FindTimeMinutes));
            int invalid = list.Count(f => f.InvalidUser);
            string reason;
            // Either limit can ban. With MaxFailures 5, the fifth failure inside the window bans.
            // InvalidUserLimit counts only failures flagged InvalidUser.
            if (list.Count >= cfg.MaxFailures) reason = cfg.FindTimeMinutes + " 分钟内登录失败 " + list.Count + " 次";
            else if (invalid >= cfg.InvalidUserLimit) reason = cfg.FindTimeMinutes + " 分钟内用不存在的用户名登录 " + invalid + " 次";
            else return false;
            // Cleared so a later unban starts the count from zero.
            failures.Remove(ev.Ip);
            state.AddBan(ev.Ip, cfg, reason + " (用户名: " + ev.User + ")", false);
            return true;
        }

        // newer version: download, check SHA256, swap in and exit so the service's recovery action restarts it
        void AutoUpdate()
        {
            // The next check is scheduled before trying, so a failed check also waits the full
            // UpdateCheckHours.
            nextUpdateCheck = DateTime.Now.AddHours(cfg.UpdateCheckHours);
            Try("自动更新", () =>
            {
                var info = Updater.Check(cfg);
                if (!Updater.IsNewer(info)) return;
                Updater.Swap(Updater.Download(info, Paths.Exe), Paths.Exe);
                Logger.Info("已自动更新到 " + Updater.Fmt(info.Version) + ", 重启服务");
                Environment.Exit(1);
            });
        }
    }

    internal class GuardService : ServiceBase
    {
        /// <summary>
        /// Manual reset: once set it stays signalled, so the loop's wait sees it even if set
        /// mid-pass.
        /// </summary>
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        Thread worker;

        public GuardService() { ServiceName = "RDPGuard"; }

        protected override void OnStart(string[] args)
        {
            // Reset lets the service be started again after a stop.
            stop.Reset();
            worker = new Thread(() => new Guard().Run(stop, true)) { IsBackground = true };
            worker.Start();
        }

        protected override void OnStop()
        {
            stop.Set();
            // Join waits for the current pass to finish and for the stop to be logged.
            worker.Join();
        }
    }
}
