/*
 * Drives the built program through its command-line jobs as a separate process and checks its
 * printed text against what the host folder holds afterwards: the firewall rules file, the saved
 * config, the accounts file, the tasks folder and a copied executable. Each test starts from the
 * fresh host folder and config that HostTest sets up, so bans, whitelist edits and installs in one
 * test do not reach the next. Logon records are written with the rdp-logon helper before the job
 * that should read them runs.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace RDPGuard.Tests
{
    // the command line jobs, run as a user runs them
    public class CommandTests : HostTest
    {
        [Fact]
        public void VersionPrintsTheBuildsVersion()
        {
            // Trim drops the trailing newline so the whole line can be matched exactly.
            Assert.Equal("RDPGuard 1.0.0", Run("version").Trim());
        }

        [Fact]
        public void BanAndUnbanChangeTheListAndTheFirewall()
        {
            // A manual ban with no duration is expected to show as permanent in status, with a
            // count of one.
            Run("ban 203.0.113.7");
            Assert.Contains("203.0.113.7", Rules());
            var status = Run("status");
            Assert.Contains("当前封禁 (1)", status);
            Assert.Contains("永久", status);
            Run("unban 203.0.113.7");
            Assert.DoesNotContain("203.0.113.7", Rules());
            // A second unban of the same address reports that it is not in the list rather than
            // failing.
            Assert.Contains("不在封禁列表中", Run("unban 203.0.113.7"));
            Assert.Contains("无效的 IP / 网段", Run("ban nonsense"));
            Assert.Contains("在白名单中", Run("ban 10.0.0.5"));
            // Neither the invalid address nor the whitelisted one may leave a rule behind, so the
            // rules file ends empty.
            Assert.Equal("", Rules().Trim());
        }

        [Fact]
        public void StatusShowsTheServiceAndRecentFailureSources()
        {
            // Two failures from one address must appear as a row with the count 2; the NLA failure
            // from .21 is expected to stay out of the status list.
            Logon("fail", "198.51.100.20", times: 2);
            Logon("nla", "198.51.100.21");
            var status = Run("status");
            Assert.Contains("服务状态  : 未安装", status);
            Assert.Contains("账户锁定  : 已关闭", status);
            Assert.Matches(@"198\.51\.100\.20\s+2\s", status);
            Assert.DoesNotContain("198.51.100.21", status);
        }

        [Fact]
        public void WhitelistAddUnbansAndEditsConfig()
        {
            Run("ban 203.0.113.8");
            // Whitelisting a banned address both writes it to the config and removes its firewall
            // rule.
            Run("whitelist add 203.0.113.8");
            Assert.Contains("203.0.113.8", Config.Load().Whitelist);
            Assert.DoesNotContain("203.0.113.8", Rules());
            // The list job indents each entry by two spaces, so the leading spaces keep the match
            // to that line.
            Assert.Contains("  203.0.113.8", Run("whitelist list"));
            Run("whitelist remove 203.0.113.8");
            Assert.DoesNotContain("203.0.113.8", Config.Load().Whitelist);
        }

        [Fact]
        public void LockoutSwitchesThePolicyAndUnlockFreesAnAccount()
        {
            Assert.Contains("已开启: 10 分钟内输错 10 次锁定账户 10 分钟", Run("lockout on"));
            Assert.Contains("Windows 账户锁定: 已关闭", Run("lockout off"));
            // Each line of the accounts file is a name, a tab and a flag; the test expects alice
            // (1) to be reported as locked and bob (0) not.
            File.WriteAllText(Path.Combine(WinHost, "accounts"), "alice\t1\nbob\t0\n");
            Assert.Contains("当前被锁定的账户: alice ", Run("lockout"));
            Assert.Contains("已解锁账户 alice", Run("unlock alice"));
            // After unlocking alice no locked account remains, so the locked-accounts line is left
            // out entirely.
            Assert.DoesNotContain("当前被锁定的账户", Run("lockout"));
            Assert.Contains("错误: ", Run("unlock nobody"));
        }

        [Fact]
        public void MenuRunsAChoiceAndExits()
        {
            // The input picks 2, sends an empty line, then 0, which ends the menu; without the
            // final 0 the run would not end with the input.
            var output = Run("menu", input: "2\n\n0\n");
            Assert.Contains("RDPGuard v1.0.0", output);
            Assert.Contains("RDP 端口  : 3389", output);
        }

        /// <summary>
        /// The try/finally makes uninstall run even when a check fails, so no installed service or
        /// rule outlives the test.
        /// </summary>
        [Fact]
        public void InstalledServiceBansAndUninstallRemovesEverything()
        {
            try
            {
                Assert.Contains("安装完成", Run("install"));
                Assert.Contains("服务状态  : 运行中", Run("status"));
                Logon("fail", "198.51.100.30", times: 5);
                // The installed service bans on its own schedule, so the rule is polled for
                // instead of checked once.
                Assert.True(WaitFor(() => Rules().Contains("198.51.100.30")));
            }
            finally
            {
                Assert.Contains("已卸载", Run("uninstall"));
            }
            Assert.Contains("服务状态  : 未安装", Run("status"));
            Assert.Equal("", Rules().Trim());
            // Uninstall must leave no scheduled task file and no shortcut in the working
            // directory, which is the host's Program Files.
            Assert.Empty(Directory.GetFiles(Path.Combine(WinHost, "tasks")));
            Assert.False(File.Exists("RDPGuard.lnk"));
        }

        [Fact]
        public void UpdateReplacesACopyThatIsNotInstalledAfterTheHashCheck()
        {
            // The update runs against a copy, so the build that other tests start is never
            // replaced.
            var copy = Path.Combine(WinHost, "copy", "RDPGuard.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(Path.Combine(Build, "RDPGuard.exe"), copy);
            var old = File.ReadAllBytes(copy);
            var release = Directory.CreateDirectory(Path.Combine(WinHost, "release")).FullName;
            var build = new byte[] { 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(release, "new.exe"), build);
            string hash;
            // BitConverter gives upper-case hex pairs joined by dashes; removing the dashes gives
            // the 64-character form latest.txt carries.
            using (var sha = SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(build)).Replace("-", "");
            // Writes the release description: version, a URL relative to the release folder, an
            // optional Sha256 line, a blank line, then the change notes.
            Action<string, string> latest = (version, sha256) => File.WriteAllText(Path.Combine(release, "latest.txt"),
                "Version = " + version + "\nUrl = new.exe\n" + sha256 + "\n\n修复 A\n修复 B\n");
            SetConfig("UpdateUrl = " + new Uri(release).AbsoluteUri);

            latest("9.9.9", "");
            // Without a Sha256 line the check stops as incomplete before anything is downloaded or
            // compared.
            Assert.Contains("错误: 更新信息不完整", Run("update check", copy));
            latest("9.9.9", "Sha256 = " + new string('0', 64));
            // A Sha256 that differs from the file's hash must abort, leaving the copy
            // byte-for-byte as before and no .new file behind.
            Assert.Contains("错误: SHA256 校验失败", Run("update", copy));
            Assert.Equal(old, File.ReadAllBytes(copy));
            Assert.False(File.Exists(copy + ".new"));

            // The lower-case hash passes, so the comparison ignores case.
            latest("9.9.9", "Sha256 = " + hash.ToLowerInvariant());
            Assert.Contains("发现新版本: 9.9.9\n更新内容:\n  修复 A\n  修复 B\n执行", Run("update check", copy));
            Assert.Contains("已更新到 9.9.9", Run("update", copy));
            Assert.Equal(build, File.ReadAllBytes(copy));
            Assert.Equal(old, File.ReadAllBytes(copy + ".old"));

            latest("1.0.0", "Sha256 = " + hash);
            // The same version as the running build counts as up to date; no exe is passed, so the
            // build itself runs.
            Assert.Contains("已是最新版本 (1.0.0)", Run("update check"));
        }
    }
}
