/*
 * Provides the tray side of the program: shield icons drawn in code, per-user UI flags in the
 * registry, and a single-instance tray host. A named session-local mutex ensures only one tray
 * runs. A later launch that cannot get the mutex raises a named "show" event instead of starting,
 * and other code can raise a named "exit" event to close the running tray. `Run` takes the mutex
 * first, then sets up DPI awareness and visual styles, checks for admin rights, prepares the
 * config, and enables logon autostart once after install. It then hands both events to
 * `TrayContext` and releases the mutex when the message loop ends.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RDPGuard
{
    static class Icons
    {
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Running maps to green, Stopped to orange, and every other state to grey.
        /// </summary>
        public static Color ColorOf(GuardState s)
        {
            switch (s)
            {
                case GuardState.Running: return Color.FromArgb(46, 158, 79);
                case GuardState.Stopped: return Color.FromArgb(222, 132, 36);
                default: return Color.FromArgb(138, 138, 138);
            }
        }

        /// <summary>Draw the shield logo onto a transparent bitmap of the given size.</summary>
        public static Bitmap Draw(GuardState s, int size)
        {
            // The caller owns the returned bitmap and must dispose it.
            var bmp = new Bitmap(size, size);
            Color c = ColorOf(s);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var path = new GraphicsPath())
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Scales the 16x16 design to the requested size; for size 32 every coordinate is
                // doubled.
                g.ScaleTransform(size / 16f, size / 16f); // geometry defined on a 16x16 grid

                // shield
                path.AddLine(8f, 0.6f, 14.6f, 2.8f);
                path.AddLine(14.6f, 2.8f, 14.6f, 7.4f);
                // The two Bezier curves form the lower sides, meeting at the shield's point at (8,
                // 15.5).
                path.AddBezier(14.6f, 7.4f, 14.6f, 11.6f, 11.4f, 14.2f, 8f, 15.5f);
                path.AddBezier(8f, 15.5f, 4.6f, 14.2f, 1.4f, 11.6f, 1.4f, 7.4f);
                path.AddLine(1.4f, 7.4f, 1.4f, 2.8f);
                path.CloseFigure();
                using (var fill = new SolidBrush(c)) g.FillPath(fill, path);
                // The rim is each channel at three quarters, using integer division; green
                // (46,158,79) becomes (34,118,59).
                using (var rim = new Pen(Color.FromArgb(c.R * 3 / 4, c.G * 3 / 4, c.B * 3 / 4), 0.8f))
                    g.DrawPath(rim, path);

                // status glyph, white
                using (var glyph = new Pen(Color.White, 1.9f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                {
                    if (s == GuardState.Running)
                    {
                        // A check mark for Running, an exclamation mark for Stopped, and a
                        // horizontal dash for any other state.
                        g.DrawLines(glyph, new[] { new PointF(4.7f, 8.1f), new PointF(7.1f, 10.5f), new PointF(11.4f, 5.6f) });
                    }
                    else if (s == GuardState.Stopped)
                    {
                        g.DrawLine(glyph, 8f, 4.2f, 8f, 8.6f);
                        using (var dot = new SolidBrush(Color.White)) g.FillEllipse(dot, 6.9f, 10.4f, 2.2f, 2.2f);
                    }
                    else
                    {
                        g.DrawLine(glyph, 5f, 8f, 11f, 8f);
                    }
                }
            }
            return bmp;
        }

        public static Icon Make(GuardState s, int size)
        {
            using (Bitmap bmp = Draw(s, size))
            {
                // `GetHicon` creates an unmanaged handle that `Icon.FromHandle` does not take
                // ownership of, so the icon is cloned and the handle is destroyed in `finally`.
                IntPtr h = bmp.GetHicon();
                try
                {
                    using (Icon tmp = Icon.FromHandle(h)) return (Icon)tmp.Clone();
                }
                finally
                {
                    DestroyIcon(h);
                }
            }
        }
    }

    static class UiSettings
    {
        /// <summary>
        /// Values are DWORDs under HKEY_CURRENT_USER, so each Windows user has their own flags;
        /// only notifications default to on.
        /// </summary>
        const string Key = @"Software\RDPGuard";
        public static bool NotifyOnBan
        {
            get { return Get("NotifyOnBan", 1) != 0; }
            set { Set("NotifyOnBan", value ? 1 : 0); }
        }
        public static bool CloseHintShown
        {
            get { return Get("CloseHintShown", 0) != 0; }
            set { Set("CloseHintShown", value ? 1 : 0); }
        }
        public static bool AutostartChosen
        {
            get { return Get("AutostartChosen", 0) != 0; }
            set { Set("AutostartChosen", value ? 1 : 0); }
        }

        static int Get(string name, int def)
        {
            using (var k = Registry.CurrentUser.OpenSubKey(Key))
            {
                object v = k == null ? null : k.GetValue(name);
                // A missing key, a missing value or a non-DWORD value all yield the default.
                return v is int ? (int)v : def;
            }
        }
        static void Set(string name, int value)
        {
            // `CreateSubKey` opens the key or creates it on first write.
            using (var k = Registry.CurrentUser.CreateSubKey(Key))
                k.SetValue(name, value, RegistryValueKind.DWord);
        }
    }

    static class TrayApp
    {
        /// <summary>
        /// The "Local\" prefix scopes these named objects to the current logon session, so each
        /// session can run its own tray.
        /// </summary>
        const string MutexName = @"Local\RDPGuardTray";
        const string ShowEventName = @"Local\RDPGuardTray.Show";
        const string ExitEventName = @"Local\RDPGuardTray.Exit";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        public static bool IsRunning()
        {
            Mutex m;
            // Only checks that the mutex exists; the opened handle is released immediately,
            // without waiting on it.
            if (!Mutex.TryOpenExisting(MutexName, out m)) return false;
            m.Dispose();
            return true;
        }

        public static void SignalExit()
        {
            Signal(ExitEventName);
        }

        static bool Signal(string name)
        {
            EventWaitHandle e;
            // Returns false when no tray has created the event, that is, when none is running.
            if (!EventWaitHandle.TryOpenExisting(name, out e)) return false;
            using (e) e.Set();
            return true;
        }

        public static int Run(bool showWindow, bool waitForOld)
        {
            using (var mutex = new Mutex(false, MutexName))
            {
                bool got;
                // Without `--wait` the check is immediate; with it, up to 15000 ms are allowed for
                // an older instance to exit.
                try { got = mutex.WaitOne(waitForOld ? 15000 : 0); }
                catch (AbandonedMutexException) { got = true; }
                if (!got)
                {
                    // Already running: tell it to come to the front (same as double-clicking its icon).
                    if (showWindow) { AllowSetForegroundWindow(-1); Signal(ShowEventName); }
                    return 0;
                }
                try
                {
                    SetProcessDPIAware();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    // This check runs after the mutex is taken, and `finally` releases the mutex
                    // on this early return as well.
                    if (!Util.IsAdmin())
                    {
                        MessageBox.Show("请以管理员身份运行。", "RDPGuard", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return 1;
                    }
                    Config.EnsureDefault();
                    Updater.CleanupOld(Manager.SelfPath);
                    // Runs once: the flag is set even if enabling fails, so a user who later turns
                    // autostart off is not overridden.
                    if (Manager.IsSelfInstalled && !UiSettings.AutostartChosen)
                    {
                        // First run after install: show the tray icon at every logon unless turned off.
                        try { TrayAutostart.Enable(); } catch { }
                        UiSettings.AutostartChosen = true;
                    }
                    // Auto-reset events: each `Set` from `Signal` releases a single wait and then
                    // resets.
                    var showEvt = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                    var exitEvt = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
                    using (showEvt)
                    using (exitEvt)
                    using (var ctx = new TrayContext(showWindow, showEvt, exitEvt))
                    {
                        // Blocks until the tray context ends the message loop.
                        Application.Run(ctx);
                    }
                    return 0;
                }
                finally
                {
                    // Releasing lets a new instance waiting with `--wait` proceed.
                    mutex.ReleaseMutex();
                }
            }
        }
    }
}
