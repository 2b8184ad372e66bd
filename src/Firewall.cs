/*
 * Mirrors a list of addresses into numbered Windows Firewall block rules through the COM policy
 * objects. Sync normalizes the list, splits it into chunks of up to 1000 and writes one rule per
 * chunk for all protocols, or a TCP and a UDP rule on the RDP port. Rules are found only by name,
 * so RemoveFrom and Count stop at the first missing number.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RDPGuard
{
    internal static class Firewall
    {
        const string Group = "RDPGuard";
        const string Prefix = "RDPGuard-Block-";
        const int ChunkSize = 1000;

        /// <summary>
        /// Key of the last completed Sync; null at start and after RemoveAll, so the next Sync
        /// always runs fully.
        /// </summary>
        static string lastKey;

        static dynamic Rules()
        {
            Type t = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            dynamic policy = Activator.CreateInstance(t);
            return policy.Rules;
        }

        static dynamic Find(dynamic rules, string name)
        {
            // Any exception from Item counts as the rule not existing.
            try { return rules.Item(name); } catch { return null; }
        }

        /// <summary>
        /// D3 pads to three digits, so chunk 7 becomes RDPGuard-Block-007.
        /// </summary>
        static string RuleName(int i) { return Prefix + i.ToString("D3"); }
        static string UdpName(int i) { return RuleName(i) + "-UDP"; }

        public static void Sync(IEnumerable<string> addresses, Config cfg)
        {
            // Deduplicating and sorting first makes the key and chunk contents independent of
            // input order and case.
            List<string> list = addresses
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();

            int port = Util.GetRdpPort();
            string mode = cfg.BlockAllPorts ? "all" : "rdp:" + port;
            string key = mode + "|" + string.Join(",", list);
            if (key == lastKey) { return; }

            var rules = Rules();
            string desc = "由 RDPGuard 自动管理, 请勿手动修改 [mode=" + mode + "]";
            // Ceiling division: 2500 addresses give (2500+999)/1000 = 3 chunks; an empty list
            // gives 0, so RemoveFrom(1) deletes every rule.
            int chunks = (list.Count + ChunkSize - 1) / ChunkSize;

            for (int i = 1; i <= chunks; i++)
            {
                string remote = string.Join(
                    ",", list.Skip((i - 1) * ChunkSize).Take(ChunkSize));

                if (cfg.BlockAllPorts)
                {
                    // Protocol 256 means any protocol, so no port is set.
                    EnsureRule(rules, RuleName(i), desc, 256, null, remote);
                    // 之前如果是按端口模式规则, UDP 分片要一起清掉
                    if (Find(rules, UdpName(i)) != null) { rules.Remove(UdpName(i)); }
                }
                else
                {
                    EnsureRule(rules, RuleName(i), desc, 6,
                               port.ToString(), remote);
                    EnsureRule(rules, UdpName(i), desc, 17,
                               port.ToString(), remote);
                }
            }

            // Drops rules left over from a previous, longer list.
            RemoveFrom(rules, chunks + 1);
            lastKey = key;
        }

        static void EnsureRule(dynamic rules, string name, string desc,
                               int protocol, string port, string remote)
        {
            dynamic r = Find(rules, name);
            bool ok = r != null;
            // The description embeds the mode, so a mode change forces a rebuild instead of only
            // replacing addresses.
            if (ok) { ok = (string)r.Description == desc; }

            if (ok)
            {
                r.RemoteAddresses = remote;
                return;
            }

            if (r != null) { rules.Remove(name); }

            dynamic rule = Activator.CreateInstance(
                Type.GetTypeFromProgID("HNetCfg.FWRule"));
            rule.Name = name;
            rule.Description = desc;
            rule.Grouping = Group;
            // Direction 1 is inbound, action 0 is block, and int.MaxValue covers all profiles.
            rule.Direction = 1;
            rule.Action = 0;
            rule.Profiles = int.MaxValue;
            rule.Protocol = protocol;
            if (port != null) { rule.LocalPorts = port; }
            rule.RemoteAddresses = remote;
            rule.Enabled = true;
            rules.Add(rule);
        }

        static void RemoveFrom(dynamic rules, int first)
        {
            // 从起始位置往后不断尝试删除, 直到出现断档
            for (int i = first; ; i++)
            {
                bool hit = false;
                if (Find(rules, RuleName(i)) != null)
                {
                    rules.Remove(RuleName(i)); hit = true;
                }
                if (Find(rules, UdpName(i)) != null)
                {
                    rules.Remove(UdpName(i)); hit = true;
                }
                if (!hit) { return; }
            }
        }

        public static int Count()
        {
            var rules = Rules();
            int count = 0;
            for (int i = 1; Find(rules, RuleName(i)) != null; i++)
            {
                // Counts individual rules, so in port mode each chunk adds two.
                count += (Find(rules, UdpName(i)) != null) ? 2 : 1;
            }
            return count;
        }

        public static void RemoveAll()
        {
            RemoveFrom(Rules(), 1);
            lastKey = null;
        }
    }
}
