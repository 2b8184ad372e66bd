/*
 * Reads and changes the machine's account lockout policy, and lists or unlocks locked local
 * accounts. Get reads the policy through netapi32. Set writes it by running net accounts, then
 * logs the policy as read back by Get. LockedAccounts and Unlock go through the WinNT directory
 * provider.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Runtime.InteropServices;

namespace RDPGuard
{
    // Windows' own account lockout policy: stops RDP password guessing from distributed
    // sources that firewall bans can't catch. defaults: 10 tries / 10 min window / auto-unlock 10 min
    static class AccountLockout
    {
        public const int DefaultThreshold = 10;
        public const int DefaultMinutes = 10;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetUserModalsGet(string server, int level, out IntPtr buffer);   // USER_MODALS_INFO_3

        [DllImport("netapi32.dll")]
        static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Mirrors USER_MODALS_INFO_3, so the field order must stay duration, observation window,
        /// threshold; the times are in seconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct UserModalsInfo3 { public uint Duration, Window; public uint Threshold; }

        public class Policy
        {
            public int Threshold;       // 0 = disabled
            public int DurationMinutes; // auto-unlock after; -1 = until an admin unlocks

            public override string ToString()
            {
                if (Threshold == 0) return "已关闭 (输错密码不会锁定账户)";
                // {0} is the window and {1} the threshold, so window 10, threshold 10 and duration
                // 10 read as 10 minutes, 10 tries, then the 10-minute unlock suffix.
                return String.Format("已开启: {0} 分钟内输错 {1} 次锁定账户{2}",
                    WindowMinutes, Threshold, DurationMinutes < 0 ? ", 需管理员手动解锁" : " " + DurationMinutes + " 分钟");
            }

            public int WindowMinutes; // failed attempts are counted within this window
        }

        public static Policy Get()
        {
            IntPtr buf;
            int err = NetUserModalsGet(null, 3, out buf);
            // The throw comes before the try/finally, so NetApiBufferFree runs only after a
            // successful call.
            if (err != 0) throw new Exception("读取账户锁定策略失败 (错误 " + err + ")");
            try
            {
                var info = (UserModalsInfo3)Marshal.PtrToStructure(buf, typeof(UserModalsInfo3));
                return new Policy
                {
                    Threshold = (int)info.Threshold,
                    DurationMinutes = info.Duration == uint.MaxValue ? -1 : (int)(info.Duration / 60),
                    WindowMinutes = (int)(info.Window / 60),
                };
            }
            finally { NetApiBufferFree(buf); }
        }

        public static void Set(int threshold, int minutes)
        {
            // account policy writes go through `net accounts`
            var args = "accounts /lockoutthreshold:" + threshold;
            // With threshold 0 only the threshold is written, so the window and duration keep
            // their current values; otherwise both get the same minutes value.
            if (threshold > 0) args += " /lockoutwindow:" + minutes + " /lockoutduration:" + minutes;
            string outText;
            if (Util.Exec("net.exe", args, out outText) != 0) throw new Exception("修改账户锁定策略失败: " + outText);
            Logger.Info("Windows 账户锁定策略已修改: " + Get());
        }

        // locked-out accounts are visible via the WinNT ADSI provider
        public static List<string> LockedAccounts()
        {
            var names = new List<string>();
            using (var computer = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer"))
            {
                computer.Children.SchemaFilter.Add("user");
                foreach (DirectoryEntry u in computer.Children)
                    using (u)
                    {
                        // An account whose lock property can't be read is skipped, so one bad
                        // entry doesn't abort the whole list.
                        try { if ((bool)u.InvokeGet("IsAccountLocked")) names.Add(u.Name); }
                        catch { }
                    }
            }
            return names;
        }

        public static void Unlock(string user)
        {
            using (var u = new DirectoryEntry("WinNT://" + Environment.MachineName + "/" + user + ",user"))
            {
                u.InvokeSet("IsAccountLocked", false);
                // InvokeSet only changes the cached property; CommitChanges writes it back to the
                // account.
                u.CommitChanges();
            }
            Logger.Info("已解锁 Windows 账户 " + user);
        }
    }
}
