/*
 * Holds the shared plumbing for a service that bans IP addresses after failed RDP logins. It
 * provides fixed file locations, time text helpers, a registry lookup of the RDP port, lock files,
 * command execution, console setup, rolling logging, IP and CIDR parsing and matching, an
 * INI-style configuration with validation and whitelist editing, and a tab-separated store of
 * bans, offense counts and trusted addresses. Config.Parse is the single validation path: Load,
 * SaveText and EditWhitelist all go through it. State keeps its three maps in memory only; AddBan,
 * AddTrust and RemoveExpired change them, and nothing reaches disk until Save is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace RDPGuard {
    /// <summary>
    /// Every path is derived from Home, which sits under the machine's Program Files folder.
    /// Changing Home therefore moves the config, state, log and both lock files together.
    /// </summary>
    internal static class Paths {
        public const string AppName = "RDPGuard";
        public static readonly string Home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "RDPGuard");
        public static readonly string Exe = Path.Combine(Home, "RDPGuard.exe");
        public static readonly string Config = Path.Combine(Home, "config.ini");
        public static readonly string State = Path.Combine(Home, "state.txt");
        public static readonly string Log = Path.Combine(Home, "rdpguard.log");
        public static readonly string InstanceLock = Path.Combine(Home, "instance.lock");
        public static readonly string StateLock = Path.Combine(Home, "state.lock");
    }

    internal static class Util {
        /// <summary>
        /// The format carries no offset or DateTimeKind, so times round-trip as local wall-clock
        /// values. Fractions of a second are lost on every save.
        /// </summary>
        public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string Fmt(DateTime t) {
            return t.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Null or empty text returns null, which State uses to mean a permanent ban. Any other
        /// text that does not match TimeFormat exactly makes ParseExact throw FormatException.
        /// </summary>
        public static DateTime? ParseTime(string s) {
            if (string.IsNullOrEmpty(s)) return null;
            return DateTime.ParseExact(s, TimeFormat, CultureInfo.InvariantCulture);
        }

        // 从注册表读取实际 RDP 监听端口, 读取失败时用默认端口
        public static int GetRdpPort() {
            // A missing key, a denied open or a value that is not a DWORD (for example a string
            // value) all fall through to the default port below.
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp")) {
                    object v = (k == null) ? null : k.GetValue("PortNumber");
                    if (v is int) return (int)v;
                }
            } catch { }
            return 3389; // RDP 默认端口
        }

        // 独占锁文件 (保持打开即持锁, 进程退出自动释放); 超时返回 null
        public static FileStream TryLock(string path, int timeoutMs) {
            // FileShare.None is what makes the lock exclusive: while another handle is open, the
            // constructor throws IOException, and the loop retries every 100 ms. With timeoutMs 0
            // there is exactly one attempt. Exceptions that are not IOException propagate. The
            // caller owns the returned stream, and disposing it releases the lock.
            Stopwatch sw = Stopwatch.StartNew();
            while (true) {
                try {
                    return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                } catch (IOException) {
                    if (sw.ElapsedMilliseconds >= timeoutMs) return null;
                    Thread.Sleep(100);
                }
            }
        }

        // 执行系统命令并读取合并后的输出; Console 输出是 OEM 代码页 (中文系统是 936)
        public static int Exec(string file, string args, out string output) {
            // The returned output is stdout followed by stderr, trimmed, and the exit code comes
            // back as the result. If the program cannot be started, the exception from
            // Process.Start propagates to the caller.
            ProcessStartInfo psi = new ProcessStartInfo(file, args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            // Both streams are decoded with the OEM code page of the current culture, not the ANSI
            // page, because console tools write in the OEM page.
            psi.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            psi.StandardErrorEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            using (Process p = Process.Start(psi)) {
                output = (p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd()).Trim();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static bool IsAdmin() {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }

        // 按字符显示宽度右补空格 (中文字符算 2 格) 对齐表格
        public static string Pad(string s, int width) {
            // Characters at or above U+2E80 count as two columns and all others as one. For
            // example, a two-character Chinese string padded to width 6 measures 4 and gets 2
            // spaces. The result always ends with at least one space: "abcdef" padded to width 4
            // becomes "abcdef ".
            s = s ?? "";
            int w = 0;
            foreach (char c in s) w += (c >= 0x2E80) ? 2 : 1;
            return (w < width) ? s + new string(' ', width - w) : s + " ";
        }
    }

    // 控制台宿主: 需要时新开窗口, 否则附加到父进程的控制台; 输出被重定向时不建窗
    internal static class ConsoleHost {
        /// <summary>
        /// These are raw kernel32 imports, and their return values are mostly ignored by the code
        /// below.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern bool AllocConsole();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int handle);
        [System.Runtime.InteropServices.DllImport("kernel32.dll")] private static extern int GetFileType(IntPtr handle);

        /// <summary>
        /// owned means this process allocated its own console window. attached means it borrowed
        /// the parent's console. Both stay false when stdout is piped.
        /// </summary>
        private static bool owned, attached;
        private static Encoding savedEncoding;

        public static void Open(bool newWindow) {
            // -11 selects the standard output handle. GetFileType returns 0 only for an unknown or
            // invalid handle, so a nonzero result means stdout already leads somewhere and no
            // console is set up.
            bool piped = GetFileType(GetStdHandle(-11)) != 0; // stdout 被重定向
            if (!piped) {
                // AttachConsole(-1) targets the parent process. If that fails, or a new window was
                // requested, a fresh console is allocated instead.
                if (newWindow || !AttachConsole(-1)) { AllocConsole(); owned = true; }
                else attached = true;
                // The prior encoding is saved so Close can restore it. Output switches to UTF-8 so
                // Chinese text shows correctly, and failures here are ignored.
                try { savedEncoding = Console.OutputEncoding; Console.OutputEncoding = Encoding.UTF8; } catch { }
            }
            // Printing an empty line first moves output below the parent shell's prompt, which is
            // already on screen.
            if (attached) Console.WriteLine();
        }

        public static void Close(bool pause) {
            // The pause happens only for a console this process created, since that window would
            // otherwise vanish as soon as the process exits.
            if (owned && pause) { Console.WriteLine(); Console.Write("按回车键关闭..."); Console.ReadLine(); }
            // Only an attached console gets its encoding restored, because the parent shell keeps
            // using that console after this process exits.
            if (attached && savedEncoding != null) { try { Console.OutputEncoding = savedEncoding; } catch { } }
        }
    }

    // 日志: 每次写入时单独打开文件, 不长期占用文件句柄, 超过 10MB 时滚动
    internal static class Logger {
        /// <summary>
        /// One lock serializes the console color changes and the file append, so lines from
        /// different threads never interleave or take on each other's colors.
        /// </summary>
        private static readonly object Sync = new object();
        public static bool ToConsole;

        public static void Info(string msg)  { Write("INFO", msg); }
        public static void Warn(string msg)  { Write("WARN", msg); }
        public static void Error(string msg) { Write("ERROR", msg); }

        /// <summary>
        /// level is free text. Besides the three helpers above, State passes "BAN" and "UNBAN",
        /// which get their own colors.
        /// </summary>
        public static void Write(string level, string msg) {
            string line = Util.Fmt(DateTime.Now) + " [" + level + "] " + msg;
            lock (Sync) {
                if (ToConsole) {
                    ConsoleColor old = Console.ForegroundColor;
                    if (level == "BAN" || level == "ERROR") Console.ForegroundColor = ConsoleColor.Red;
                    else if (level == "WARN") Console.ForegroundColor = ConsoleColor.Yellow;
                    else if (level == "UNBAN") Console.ForegroundColor = ConsoleColor.Green;
                    Console.WriteLine(line);
                    Console.ForegroundColor = old;
                }
                try {
                    FileInfo fi = new FileInfo(Paths.Log);
                    // Rollover is checked before each write. A file over 10,485,760 bytes is
                    // copied over any existing .1 file and then deleted, so only one backup ever
                    // exists, and the log can pass the limit by one line.
                    if (fi.Exists && fi.Length > 10 * 1024 * 1024) {
                        File.Copy(Paths.Log, Paths.Log + ".1", true);
                        File.Delete(Paths.Log);
                    }
                    // The sharing flags let other processes read or delete the log while it is
                    // open. StreamWriter writes the UTF-8 BOM only at position 0, so the BOM
                    // appears once, at the start of a new file. Any failure is swallowed, so
                    // logging never throws.
                    using (FileStream fs = new FileStream(Paths.Log, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamWriter sw = new StreamWriter(fs, new UTF8Encoding(true))) {
                        sw.WriteLine(line);
                    }
                } catch { }
            }
        }
    }

    internal static class IpUtil {
        // 规范化 IP 文本 (去掉 IPv4 映射前缀等), 事件里偶尔会出现 "-"
        public static string Normalize(string text) {
            // Returns canonical address text, or null for blank, "-" or unparsable input.
            if (string.IsNullOrWhiteSpace(text)) return null;
            text = text.Trim();
            if (text == "-") return null;
            System.Net.IPAddress ip;
            if (!System.Net.IPAddress.TryParse(text, out ip)) return null;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            // Rebuilding from the raw bytes drops the scope id, so fe80::1%12 becomes fe80::1.
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                ip = new System.Net.IPAddress(ip.GetAddressBytes()); // 去 zone
            return ip.ToString();
        }

        // 单个 IP 或 CIDR 网段, 如 192.168.1.10 / 10.0.0.0/8 / fd00::/64
        public static bool InRange(string ipText, string range) {
            // Returns false when either address fails to parse or the address families differ.
            string[] p = range.Trim().Split('/');
            System.Net.IPAddress net, ip;
            if (!System.Net.IPAddress.TryParse(p[0], out net)) return false;
            if (!System.Net.IPAddress.TryParse(ipText, out ip)) return false;
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (net.AddressFamily != ip.AddressFamily) return false;
            byte[] nb = ip.GetAddressBytes(), mb = net.GetAddressBytes();
            int bits;
            // With no prefix, or a prefix that is not a number, every bit must match, so the range
            // acts as a single address.
            if (p.Length < 2 || !int.TryParse(p[1], out bits)) bits = nb.Length * 8;
            for (int i = 0; i < nb.Length && bits > 0; i++) {
                int n = Math.Min(8, bits);
                int mask = (0xFF << (8 - n)) & 0xFF;
                if ((nb[i] & mask) != (mb[i] & mask)) return false;
                bits -= n;
            }
            return true;
        }
        /// <summary>
        /// Scans the list linearly and stops at the first match. An empty whitelist matches
        /// nothing.
        /// </summary>
        public static bool IsWhitelisted(string ip, IEnumerable<string> whitelist) {
            foreach (string r in whitelist) if (InRange(ip, r)) return true;
            return false;
        }

        // 校验输入的封禁目标: 合法 IP 或 CIDR, 返回标准化写法 (如 1.2.3.4 / 10.0.0.0/8), 无效返回 null
        public static string ParseTarget(string text) {
            if (string.IsNullOrWhiteSpace(text)) return null;
            string[] p = text.Trim().Split('/');
            string ip = Normalize(p[0]);
            if (ip == null || p.Length > 2) return null;
            if (p.Length == 1) return ip;
            // The maximum prefix is chosen from the normalized text, so a mapped IPv6 input that
            // became IPv4 is limited to 32.
            int bits, max = ip.Contains(":") ? 128 : 32;
            if (!int.TryParse(p[1], out bits) || bits < 0 || bits > max) return null;
            return ip + "/" + bits;
        }
    }

    /// <summary>
    /// Every field starts at the default shown here. Parse overwrites only the keys present in the
    /// file.
    /// </summary>
    internal class Config {
        public int MaxFailures = 5;            // N 分钟内失败 N 次
        /// <summary>
        /// A value of 0 is resolved through InvalidUserLimit below.
        /// </summary>
        public int InvalidUserMaxFailures = 3; // 用不存在的用户名(扫描器特征) -> 0 表示与 MaxFailures 相同
        public int FindTimeMinutes = 10;       // 统计窗口 (分钟)
        public int BanMinutes = 60;            // 首次封禁时长 (分钟)
        public double BanMultiplier = 4;       // 再犯倍数
        public int MaxBanMinutes = 43200;      // 单次最长 30 天, 0 = 不限
        public int PermanentAfterBans = 4;     // 第 N 次起永久封禁, 0 = 永不
        public int ForgetOffenseDays = 30;     // 超过 N 天未再犯则重置计数
        public int TrustDays = 30;             // 登录成功过的 IP 自动信任 N 天, 0 = 关闭
        public int PollSeconds = 5;            // 轮询间隔 (秒)
        public bool BlockAllPorts = true;      // 封除全部端口
        public bool UseRdpCoreTS = true;       // 同时监控 RdpCoreTS 140 事件
        public bool AutoUpdate = true;         // 服务自动检查并安装新版本
        public int UpdateCheckHours = 24;      // 检查间隔 (小时)
        public string UpdateUrl = "https://update.example"; // 发布站 HTTPS 根地址

        public int InvalidUserLimit {
            get { return InvalidUserMaxFailures > 0 ? InvalidUserMaxFailures : MaxFailures; }
        }
        /// <summary>
        /// A Whitelist line in the file replaces this whole list rather than adding to it.
        /// </summary>
        public List<string> Whitelist = new List<string> { "127.0.0.1", "::1", "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" };

        /// <summary>
        /// Creates the folder and writes the default text only when no config exists. Line endings
        /// are normalized to CRLF, and the file gets a UTF-8 BOM.
        /// </summary>
        public static void EnsureDefault() {
            Directory.CreateDirectory(Paths.Home);
            if (!File.Exists(Paths.Config))
                File.WriteAllText(Paths.Config, DefaultText.Replace("\r\n", "\n").Replace("\n", "\r\n"), new UTF8Encoding(true));
        }

        /// <summary>
        /// Keys absent from this text, such as UpdateUrl, keep their field defaults when the
        /// generated file is parsed.
        /// </summary>
        private const string DefaultText =
"# RDPGuard 配置文件 (修改保存后自动生效, 无需重启服务)\n" +
"\n" +
"# 统计窗口(分钟)内登录失败达到 MaxFailures 次即封禁 (封的是来源 IP, 不会锁定 Windows 账户)\n" +
"MaxFailures = 5\n" +
"FindTimeMinutes = 10\n" +
"# 用不存在的用户名登录 (几乎都是扫描器) 达到 N 次即封禁, 0 = 与 MaxFailures 相同\n" +
"InvalidUserMaxFailures = 3\n" +
"# 登录成功过的 IP 自动信任 N 天: 信任期内输错密码不会被自动封禁, 0 = 关闭\n" +
"TrustDays = 30\n" +
"\n" +
"# 首次封禁时长(分钟); 再犯时乘以倍数: 60 -> 240 -> 960 ...\n" +
"BanMinutes = 60\n" +
"BanMultiplier = 4\n" +
"# 单次封禁上限(分钟), 0 = 不限\n" +
"MaxBanMinutes = 43200\n" +
"# 第 N 次被封即永久封禁, 0 = 从不永久\n" +
"PermanentAfterBans = 4\n" +
"# 超过 N 天没再犯, 再犯计数清零\n" +
"ForgetOffenseDays = 30\n" +
"\n" +
"# 轮询间隔(秒)\n" +
"PollSeconds = 5\n" +
"# true: 封禁该 IP 的所有入站端口; false: 只封 RDP 端口 (TCP+UDP, 自动读取实际端口, 不限于 3389)\n" +
"BlockAllPorts = true\n" +
"# 同时监控 RdpCoreTS 140 事件 (开启 NLA 时 4625 可能拿不到 IP)\n" +
"UseRdpCoreTS = true\n" +
"\n" +
"# 自动更新: 服务每隔 UpdateCheckHours 小时检查一次, 有新版本则下载、校验 SHA256 并重启服务\n" +
"AutoUpdate = true\n" +
"UpdateCheckHours = 24\n" +
"\n" +
"# 白名单, 逗号分隔, 支持 CIDR。强烈建议加上你自己常用的公网 IP!\n" +
"Whitelist = 127.0.0.1, ::1, 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16\n";

        /// <summary>
        /// A missing file yields defaults without creating one. Parse errors propagate as
        /// FormatException.
        /// </summary>
        public static Config Load() {
            if (!File.Exists(Paths.Config)) return new Config();
            return Parse(File.ReadAllLines(Paths.Config));
        }

        // 校验后写入配置文件
        public static void SaveText(string text) {
            // Parsing runs before any write, so invalid text throws and leaves the existing file
            // untouched. Lines are rejoined with CRLF.
            string[] lines = text.Replace("\r\n", "\n").Split('\n');
            Parse(lines); // 先校验
            Directory.CreateDirectory(Paths.Home);
            File.WriteAllText(Paths.Config, string.Join("\r\n", lines), new UTF8Encoding(true));
        }

        // 修改配置文件中的白名单
        public static void AddToWhitelist(string target) { EditWhitelist(target, true); }
        public static void RemoveFromWhitelist(string target) { EditWhitelist(target, false); }

        private static void EditWhitelist(string target, bool add) {
            string t = IpUtil.ParseTarget(target);
            if (t == null) throw new FormatException("无效的 IP / 网段: " + target);
            EnsureDefault();
            List<string> lines = new List<string>(File.ReadAllLines(Paths.Config));
            // Finds the first key=value line named Whitelist, ignoring case, and skips lines
            // commented with # or ;.
            int idx = lines.FindIndex(delegate(string l) {
                string s = l.Trim();
                int e = s.IndexOf('=');
                return e > 0 && !s.StartsWith("#") && !s.StartsWith(";")
                    && s.Substring(0, e).Trim().Equals("Whitelist", StringComparison.OrdinalIgnoreCase);
            });
            // Parsing only that one line reuses the separator rules and validates its entries; the
            // other fields stay at defaults and pass the range checks. When there is no such line,
            // the list starts empty, so the appended row holds only the new target.
            List<string> list = (idx < 0) ? new List<string>() : Parse(new[] { lines[idx] }).Whitelist;
            bool exists = list.Exists(delegate(string w) {
                return string.Equals(IpUtil.ParseTarget(w), t, StringComparison.OrdinalIgnoreCase);
            });
            // Adding an entry that is already present, or removing one that is absent, writes
            // nothing.
            if (add == exists) return;
            if (add) list.Add(t); else list.RemoveAll(delegate(string w) {
                return string.Equals(IpUtil.ParseTarget(w), t, StringComparison.OrdinalIgnoreCase);
            });
            string row = "Whitelist = " + string.Join(", ", list);
            if (idx < 0) lines.Add(row); else lines[idx] = row;
            // Routing through SaveText re-validates the whole file before it is written.
            SaveText(string.Join("\r\n", lines));
        }

        /// <summary>
        /// Keys are case-insensitive, unknown keys are ignored, and a later line overrides an
        /// earlier one. Reported line numbers are 1-based and count blank and comment lines too.
        /// </summary>
        public static Config Parse(IEnumerable<string> lines) {
            Config c = new Config();
            int no = 0;
            foreach (string raw in lines) {
                no++;
                string line = raw.Trim();
                // Only whole-line comments are recognized. "MaxFailures = 5 # note" reaches
                // int.Parse with the comment attached and is rejected.
                if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
                int eq = line.IndexOf('=');
                if (eq < 0) throw new FormatException("config.ini 第 " + no + " 行格式错误: " + raw);
                // The line is split at the first '=', so a value may itself contain '='.
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                try {
                    switch (key) {
                        case "maxfailures":        c.MaxFailures = int.Parse(val); break;
                        case "invalidusermaxfailures": c.InvalidUserMaxFailures = int.Parse(val); break;
                        case "trustdays":          c.TrustDays = int.Parse(val); break;
                        case "findtimeminutes":    c.FindTimeMinutes = int.Parse(val); break;
                        case "banminutes":         c.BanMinutes = int.Parse(val); break;
                        case "banmultiplier":      c.BanMultiplier = double.Parse(val, CultureInfo.InvariantCulture); break;
                        case "maxbanminutes":      c.MaxBanMinutes = int.Parse(val); break;
                        case "permanentafterbans": c.PermanentAfterBans = int.Parse(val); break;
                        case "forgetoffensedays":  c.ForgetOffenseDays = int.Parse(val); break;
                        case "pollseconds":        c.PollSeconds = int.Parse(val); break;
                        case "blockallports":      c.BlockAllPorts = ParseBool(val); break;
                        case "userdpcorets":       c.UseRdpCoreTS = ParseBool(val); break;
                        case "autoupdate":         c.AutoUpdate = ParseBool(val); break;
                        case "updatecheckhours":   c.UpdateCheckHours = int.Parse(val); break;
                        case "updateurl":          c.UpdateUrl = val.TrimEnd('/'); break;
                        // Entries may be separated by commas, semicolons or spaces. An empty value
                        // gives an empty whitelist.
                        case "whitelist":          c.Whitelist = new List<string>(val.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)); break;
                    }
                } catch (FormatException) {
                    throw new FormatException("config.ini 第 " + no + " 行取值无效: " + raw);
                } catch (OverflowException) {
                    throw new FormatException("config.ini 第 " + no + " 行取值无效: " + raw);
                }
            }
            // Every whitelist entry must pass ParseTarget, so InRange never sees a malformed range
            // from a loaded config.
            foreach (string w in c.Whitelist)
                if (IpUtil.ParseTarget(w) == null)
                    throw new FormatException("config.ini 白名单项无效: " + w);
            // MaxBanMinutes, PermanentAfterBans and ForgetOffenseDays are not range-checked here.
            if (c.MaxFailures < 1 || c.FindTimeMinutes < 1 || c.BanMinutes < 1 || c.PollSeconds < 1 || c.BanMultiplier < 1 || c.UpdateCheckHours < 1)
                throw new FormatException("config.ini 数值必须 >= 1");
            if (c.InvalidUserMaxFailures < 0 || c.TrustDays < 0)
                throw new FormatException("config.ini InvalidUserMaxFailures / TrustDays 不能为负数");
            return c;
        }

        /// <summary>
        /// Matching ignores case. Any other word throws a bare FormatException, which Parse rewraps
        /// with the line number.
        /// </summary>
        private static bool ParseBool(string v) {
            switch (v.ToLowerInvariant()) {
                case "true": case "1": case "yes": case "on": return true;
                case "false": case "0": case "no": case "off": return false;
                default: throw new FormatException();
            }
        }

        /// <summary>
        /// Shows InvalidUserLimit rather than the raw field, so a configured 0 appears as the
        /// MaxFailures value.
        /// </summary>
        public string Summary() {
            return string.Format("{0} 分钟内失败 {1} 次 (不存在的用户名 {2} 次) -> 封禁 {3} 分钟, 再犯 x{4}, 第 {5} 次永久",
                FindTimeMinutes, MaxFailures, InvalidUserLimit, BanMinutes, BanMultiplier, PermanentAfterBans);
        }
    }

    /// <summary>
    /// Ip may hold a single address or CIDR text; RemoveExpired tells them apart by the presence of
    /// '/'.
    /// </summary>
    internal class Ban {
        public string Ip;
        public DateTime BannedAt;
        public DateTime? Expires;   // null 表示永久
        public string Reason;
    }
    /// <summary>
    /// Count is the number of bans this IP has received within the forget window. Last is the time
    /// of the most recent one.
    /// </summary>
    internal class Offense {
        public string Ip;
        public int Count;
        public DateTime Last;
    }
    internal class Trust {
        public string Ip;
        public DateTime LastSuccess; // 最近一次登录成功
        public string User;
    }

    internal class State {
        /// <summary>
        /// All three maps are keyed by the IP text and ignore case, so IPv6 hex digits in either
        /// case share one entry.
        /// </summary>
        public readonly Dictionary<string, Ban> Bans = new Dictionary<string, Ban>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Offense> Offenses = new Dictionary<string, Offense>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, Trust> Trusted = new Dictionary<string, Trust>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A missing file gives empty state. Unknown record tags and records with too few fields
        /// are skipped silently, and a later record for the same IP replaces an earlier one.
        /// </summary>
        public static State Load() {
            State s = new State();
            if (!File.Exists(Paths.State)) return s;
            foreach (string raw in File.ReadAllLines(Paths.State)) {
                try {
                    string[] f = raw.Split('\t');
                    if (f[0] == "BAN" && f.Length >= 5) {
                        // An empty BannedAt makes .Value throw, so the line is logged and skipped.
                        // An empty Expires field loads as a permanent ban.
                        s.Bans[f[1]] = new Ban { Ip = f[1], BannedAt = Util.ParseTime(f[2]).Value, Expires = Util.ParseTime(f[3]), Reason = f[4] };
                    } else if (f[0] == "OFF" && f.Length >= 4) {
                        s.Offenses[f[1]] = new Offense { Ip = f[1], Count = int.Parse(f[2]), Last = Util.ParseTime(f[3]).Value };
                    } else if (f[0] == "TRUST" && f.Length >= 4) {
                        s.Trusted[f[1]] = new Trust { Ip = f[1], LastSuccess = Util.ParseTime(f[2]).Value, User = f[3] };
                    }
                } catch { Logger.Warn("状态文件中有无法解析的行, 已跳过: " + raw); }
            }
            return s;
        }

        /// <summary>
        /// Replaces tabs and line breaks so free-text fields cannot split a record. Ip fields are
        /// written without this cleaning.
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        public void Save() {
            StringBuilder sb = new StringBuilder();
            // Ordinal ordering by IP gives the same file for the same state, whatever order the
            // dictionaries hold entries in.
            foreach (Ban b in Bans.Values.OrderBy(x => x.Ip, StringComparer.Ordinal))
                sb.AppendFormat("BAN\t{0}\t{1}\t{2}\t{3}\r\n", b.Ip, Util.Fmt(b.BannedAt), b.Expires.HasValue ? Util.Fmt(b.Expires.Value) : "", Clean(b.Reason));
            foreach (Offense o in Offenses.Values.OrderBy(x => x.Ip, StringComparer.Ordinal))
                sb.AppendFormat("OFF\t{0}\t{1}\t{2}\r\n", o.Ip, o.Count, Util.Fmt(o.Last));
            foreach (Trust t in Trusted.Values.OrderBy(x => x.Ip, StringComparer.Ordinal))
                sb.AppendFormat("TRUST\t{0}\t{1}\t{2}\r\n", t.Ip, Util.Fmt(t.LastSuccess), Clean(t.User));
            // The full text goes to state.txt.tmp first and is then swapped in, so a failure while
            // writing leaves the previous state.txt in place. Any stale .tmp file is simply
            // overwritten.
            string tmp = Paths.State + ".tmp";
            File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            if (File.Exists(Paths.State)) File.Replace(tmp, Paths.State, null); else File.Move(tmp, Paths.State);
        }

        // 登录成功过且在 TrustDays 天之内
        public bool IsTrusted(string ip, Config cfg) {
            Trust t;
            // The comparison is strict and uses the current time. With TrustDays 30, a success 29
            // days ago is trusted and one 31 days ago is not. A TrustDays of 0 disables trust
            // altogether.
            return cfg.TrustDays > 0 && Trusted.TryGetValue(ip, out t) && t.LastSuccess > DateTime.Now.AddDays(-cfg.TrustDays);
        }

        // 登录成功记录; 返回是否为新增信任
        public bool AddTrust(string ip, string user, DateTime time) {
            Trust t;
            bool isNew = !Trusted.TryGetValue(ip, out t);
            // An event no newer than the stored one is ignored, so replaying older events cannot
            // roll back LastSuccess or change the recorded user.
            if (!isNew && t.LastSuccess >= time) return false; // 已信任且不比记录更新
            Trusted[ip] = new Trust { Ip = ip, LastSuccess = time, User = user };
            return isNew;
        }

        // 记录一次违规并封禁
        public void AddBan(string ip, Config cfg, string reason, bool permanent) {
            // Records an offense and overwrites any existing ban for this IP. The caller must call
            // Save afterward.
            DateTime now = DateTime.Now;
            Offense o;
            Offenses.TryGetValue(ip, out o);
            // An offense older than ForgetOffenseDays is discarded, so the count restarts at 1.
            // With ForgetOffenseDays 0 the cutoff is now, so every ban counts as a first offense.
            if (o != null && o.Last < now.AddDays(-cfg.ForgetOffenseDays)) o = null;
            int count = (o == null) ? 1 : o.Count + 1;
            Offenses[ip] = new Offense { Ip = ip, Count = count, Last = now };

            DateTime? expires = null;
            if (!permanent) {
                if (cfg.PermanentAfterBans <= 0 || count < cfg.PermanentAfterBans) {
                    // With the defaults (60 minutes, multiplier 4, permanent from the 4th ban),
                    // bans last 60, 240 and 960 minutes, and the 4th has no expiry. With
                    // PermanentAfterBans 0, an 8th ban would be 60*4^7 = 983040 minutes, which
                    // MaxBanMinutes caps to 43200.
                    double minutes = cfg.BanMinutes * Math.Pow(cfg.BanMultiplier, count - 1);
                    if (cfg.MaxBanMinutes > 0) minutes = Math.Min(minutes, cfg.MaxBanMinutes);
                    expires = now.AddMinutes(minutes);
                }
            }
            Bans[ip] = new Ban { Ip = ip, BannedAt = now, Expires = expires, Reason = reason };
            Logger.Write("BAN", string.Format("封禁 {0} (第 {1} 次), 至 {2} - {3}", ip, count, expires.HasValue ? Util.Fmt(expires.Value) : "永久", reason));
        }

        // 清理到期封禁和过期计数, 返回是否有变化
        public bool RemoveExpired(Config cfg) {
            // Runs four sweeps. Each one snapshots its matches with ToList before removing, so the
            // dictionaries are not modified while being enumerated. The return value tells the
            // caller whether the state needs saving.
            DateTime now = DateTime.Now;
            bool changed = false;
            foreach (Ban b in Bans.Values.Where(b => b.Expires.HasValue && b.Expires.Value <= now).ToList()) {
                Bans.Remove(b.Ip);
                Logger.Write("UNBAN", "解封 " + b.Ip + " (到期)");
                changed = true;
            }
            DateTime forgetTime = now.AddDays(-cfg.ForgetOffenseDays);
            // Offenses of currently banned IPs are kept even when old, so a permanent ban keeps
            // its count.
            foreach (Offense o in Offenses.Values.Where(o => !Bans.ContainsKey(o.Ip) && o.Last < forgetTime).ToList()) { Offenses.Remove(o.Ip); changed = true; }
            // The floor of 1 day means that with TrustDays 0, trust records are still pruned once
            // they are a day old.
            DateTime trustTime = now.AddDays(-Math.Max(cfg.TrustDays, 1));
            foreach (Trust t in Trusted.Values.Where(t => t.LastSuccess < trustTime).ToList()) { Trusted.Remove(t.Ip); changed = true; }
            // 避免把自己锁死: 已封禁的单个白名单 IP 立即解封 (网段规则不动)
            foreach (Ban b in Bans.Values.Where(b => !b.Ip.Contains("/") && IpUtil.IsWhitelisted(b.Ip, cfg.Whitelist)).ToList()) {
                // Because this sweep runs on every call, whitelisting a single banned IP lifts its
                // ban on the next call and also clears its offense history.
                Bans.Remove(b.Ip); Offenses.Remove(b.Ip); changed = true;
                Logger.Write("UNBAN", "解封 " + b.Ip + " (在白名单中)");
            }
            return changed;
        }
    }
}
