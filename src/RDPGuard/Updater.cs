/*
 * Checks a release feed and replaces the running exe. Check downloads <UpdateUrl>/latest.txt and
 * parses its header into UpdateInfo, and IsNewer compares that with the assembly version. Download
 * saves the file beside the target and verifies its SHA-256. Swap renames the current exe to .old
 * and moves the new file into its place. CleanupOld deletes that backup, ignoring any error.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace RDPGuard
{
    // what <UpdateUrl>/latest.txt announces
    internal class UpdateInfo
    {
        public Version Version;
        public string Url;
        public string Sha256;
        public string Notes = "";
    }

    static class Updater
    {
        public static Version Current { get { return typeof(Updater).Assembly.GetName().Version; } }

        public static string Fmt(Version v) { return v.ToString(3); }

        public static bool IsNewer(UpdateInfo info) { return info.Version > Current; }

        // latest.txt: "Version = x.y.z", "Url = ...", "Sha256 = ...", a blank line, then the release notes
        public static UpdateInfo Check(Config cfg)
        {
            var source = cfg.UpdateUrl + "/latest.txt";
            string text;
            using (var wc = new WebClient { Encoding = Encoding.UTF8 }) text = wc.DownloadString(source);
            var lines = text.Replace("\r\n", "\n").Split('\n');
            var info = new UpdateInfo();
            int i = 0;
            // The header ends at the first blank line. Lines without '=' are skipped, keys match
            // ignoring case, and unknown keys are ignored.
            for (; i < lines.Length && lines[i].Trim().Length > 0; i++)
            {
                int eq = lines[i].IndexOf('=');
                if (eq < 0) continue;
                var val = lines[i].Substring(eq + 1).Trim();
                switch (lines[i].Substring(0, eq).Trim().ToLowerInvariant())
                {
                    case "version": info.Version = Version.Parse(val); break;
                    // A relative Url resolves under UpdateUrl with a trailing slash, so
                    // "RDPGuard.exe" becomes <UpdateUrl>/RDPGuard.exe. An absolute Url stays as
                    // given.
                    case "url": info.Url = new Uri(new Uri(cfg.UpdateUrl + "/"), val).AbsoluteUri; break;
                    case "sha256": info.Sha256 = val; break;
                }
            }
            if (info.Version == null || info.Url == null || info.Sha256 == null)
                throw new Exception("更新信息不完整 (需要 Version / Url / Sha256): " + source);
            // Skip(i + 1) drops the blank separator line. With no blank line i equals Length, and
            // the notes are empty.
            info.Notes = string.Join("\n", lines.Skip(i + 1)).Trim();
            return info;
        }

        // downloads beside target and checks the hash; returns the downloaded file
        public static string Download(UpdateInfo info, string target)
        {
            var file = target + ".new";
            using (var wc = new WebClient()) wc.DownloadFile(info.Url, file);
            string hash;
            using (var sha = SHA256.Create())
            using (var fs = File.OpenRead(file))
                hash = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "");
            if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(file);
                throw new Exception("SHA256 校验失败, 已丢弃下载的文件");
            }
            return file;
        }

        // a running exe can be renamed but not overwritten; returns the backup's path
        public static string Swap(string newFile, string target)
        {
            var old = target + ".old";
            // File.Move fails when the destination exists, so any earlier backup is removed first.
            if (File.Exists(old)) File.Delete(old);
            File.Move(target, old);
            File.Move(newFile, target);
            return old;
        }

        public static void CleanupOld(string exe)
        {
            try { File.Delete(exe + ".old"); } catch { }
        }
    }
}
