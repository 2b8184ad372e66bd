/*
 * Exercises the guard's scanning in-process: logon records are written with the rdp-logon helper,
 * then one pass or a running guard thread reads them, and the saved State and firewall rules file
 * are checked. The tests pin down the rules a pass keeps: a ban at the failure limit but not below
 * it, fewer attempts needed for unknown user names, no ban for trusted or whitelisted sources,
 * expired bans lifted, records already read not counted again, and no work while another instance
 * holds the lock.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace RDPGuard.Tests
{
    public class GuardTests : HostTest
    {
        [Fact]
        public void RunBansAnIpAtMaxFailuresIntoTheFirewall()
        {
            // Five failures reach the limit and four do not, so .1 is banned and .2 is only
            // counted.
            Logon("fail", "198.51.100.1", times: 5);
            Logon("fail", "198.51.100.2", times: 4);
            Pass();
            var state = State.Load();
            Assert.True(state.Bans.ContainsKey("198.51.100.1"));
            Assert.False(state.Bans.ContainsKey("198.51.100.2"));
            Assert.Contains("198.51.100.1", Rules());
            Assert.DoesNotContain("198.51.100.2", Rules());
        }

        [Fact]
        public void UnknownUserNamesAndNlaFailuresAreCounted()
        {
            // Three attempts with an unknown user name are enough for a ban, while three plain
            // failures from .4 are not.
            Logon("nouser", "198.51.100.3", times: 3);
            Logon("fail", "198.51.100.4", times: 3);
            Logon("nla", "198.51.100.5", times: 5);
            Pass();
            var bans = State.Load().Bans;
            Assert.Contains("不存在的用户名", bans["198.51.100.3"].Reason);
            Assert.False(bans.ContainsKey("198.51.100.4"));
            Assert.True(bans.ContainsKey("198.51.100.5"));
        }

        [Fact]
        public void SuccessfulLogonTrustsItsIpAndTrustedOrWhitelistedIpsAreNotBanned()
        {
            Logon("ok", "198.51.100.6", "bob");
            Logon("fail", "198.51.100.6", times: 5);
            Logon("fail", "10.1.2.3", times: 5);
            Pass();
            var state = State.Load();
            Assert.Equal("bob", state.Trusted["198.51.100.6"].User);
            Assert.Empty(state.Bans);
            Assert.Contains("信任 198.51.100.6", Log());
        }

        [Fact]
        public void PassLiftsExpiredBansFromTheFirewall()
        {
            var state = new State();
            state.Bans["198.51.100.7"] = new Ban { Ip = "198.51.100.7", BannedAt = DateTime.Now.AddHours(-2), Expires = DateTime.Now.AddHours(-1), Reason = "x" };
            state.Save();
            // The expired ban is pushed into the firewall first, so the pass has a rule it must
            // remove.
            Firewall.Sync(state.Bans.Keys, Config.Load());
            Pass();
            Assert.Empty(State.Load().Bans);
            Assert.DoesNotContain("198.51.100.7", Rules());
        }

        [Fact]
        public void LaterPassesTakeOnlyNewRecordsAndReloadTheConfig()
        {
            Logon("fail", "198.51.100.8", times: 3);
            var stop = new ManualResetEvent(false);
            // Passing false with an unset event keeps the guard polling each second until stop is
            // set.
            var guard = new Thread(() => new Guard().Run(stop, false));
            guard.Start();
            try
            {
                // With three records and a one-second poll, recounting would give 3 + 3 = 6
                // failures, past the limit of 5.
                Thread.Sleep(2500); // passes that would count the same records again reach 5
                Assert.Empty(State.Load().Bans);
                var good = File.ReadAllText(Paths.Config);
                // A bad value must be rejected and logged while the earlier config stays in force.
                File.WriteAllText(Paths.Config, good + "\nMaxFailures = x");
                Assert.True(WaitFor(() => Log().Contains("沿用之前的配置")));
                File.WriteAllText(Paths.Config, good + "\nMaxFailures = 4");
                Assert.True(WaitFor(() => Log().Contains("配置已重新加载")));
                // With MaxFailures now 4, this fourth failure crosses the limit and the running
                // guard bans .8.
                Logon("fail", "198.51.100.8");
                Assert.True(WaitFor(() => State.Load().Bans.ContainsKey("198.51.100.8")));
            }
            finally
            {
                stop.Set();
                guard.Join();
            }
        }

        [Fact]
        public void SecondInstanceLeavesTheWorkToTheFirst()
        {
            Logon("fail", "198.51.100.9", times: 5);
            // Holding the instance lock makes the pass skip its work, so the five failures give no
            // ban and a log line instead.
            using (Util.TryLock(Paths.InstanceLock, 0)) Pass();
            Assert.Empty(State.Load().Bans);
            Assert.Contains("另一个 RDPGuard 实例", Log());
        }

        [Fact]
        public void ParseReadsLogonAttemptsThatHaveAnIp()
        {
            Logon("nla", "198.51.100.10");
            Logon("nouser", "198.51.100.11", "ghost");
            Logon("ok", "::ffff:198.51.100.12", "bob");
            var security = Events.Query("Security", "*", false).Select(r => Events.Parse(r, "Security")).ToList();
            // The test expects the NLA failure's Security record to parse to null; its address is
            // read from the RdpCoreTS record instead.
            Assert.Null(security[0]);
            Assert.True(security[1].InvalidUser && !security[1].Success && security[1].User == "ghost");
            // The IPv4-mapped IPv6 form is expected back as the plain IPv4 address.
            Assert.True(security[2].Success && security[2].Ip == "198.51.100.12");
            var rdp = Events.Query(Events.RdpCoreTS, "*", false).Select(r => Events.Parse(r, Events.RdpCoreTS)).Single();
            Assert.Equal("198.51.100.10", rdp.Ip);
        }
    }
}
