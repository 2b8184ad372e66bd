/*
 * Turns Windows event log records into LogonEvent values. Query streams the records that match an
 * XPath filter from a named log. Parse reads a record's XML Data fields to get the source IP, user
 * and outcome for Security 4625/4624 and RdpCoreTS 140. Records of any other kind, and records
 * whose IP normalizes to null, give null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Xml.Linq;

namespace RDPGuard
{
    // one logon attempt read from the event log
    internal class LogonEvent
    {
        public string Ip;
        public string User;
        public DateTime Time;
        public bool Success;
        public bool InvalidUser;   // the user name does not exist
    }

    static class Events
    {
        public const string RdpCoreTS = "Microsoft-Windows-RemoteDesktopServices-RdpCoreTS/Operational";

        public static IEnumerable<EventRecord> Query(string log, string xpath, bool reverse)
        {
            // ReverseDirection true reads newest first.
            var query = new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = reverse };
            // The iterator is lazy: the reader opens on the first MoveNext and is disposed when
            // enumeration ends or the enumerator is disposed.
            using (var reader = new EventLogReader(query))
            {
                EventRecord r;
                while ((r = reader.ReadEvent()) != null) yield return r;
            }
        }

        // Security 4625 (failed) / 4624 type 10 or 7 (RDP logon); RdpCoreTS 140 (failed, IP that 4625 lacks under NLA)
        public static LogonEvent Parse(EventRecord r, string log)
        {
            // Data fields by Name, whatever the namespace
            var data = new Dictionary<string, string>();
            // A Data element without a Name is stored under "", and a repeated name keeps its last
            // value.
            foreach (var d in XElement.Parse(r.ToXml()).Descendants().Where(e => e.Name.LocalName == "Data"))
                data[(string)d.Attribute("Name") ?? ""] = d.Value;
            Func<string, string> get = name => { string v; return data.TryGetValue(name, out v) ? v : null; };

            // A record without TimeCreated is stamped with the local current time.
            var ev = new LogonEvent { User = get("TargetUserName"), Time = r.TimeCreated ?? DateTime.Now };
            if (log == "Security" && r.Id == 4625)
            {
                ev.Ip = get("IpAddress");
                // The SubStatus is compared ignoring case, so lower-case hex matches too.
                ev.InvalidUser = string.Equals(get("SubStatus"), "0xC0000064", StringComparison.OrdinalIgnoreCase);
            }
            else if (log == "Security" && r.Id == 4624 && (get("LogonType") == "10" || get("LogonType") == "7"))
            {
                ev.Ip = get("IpAddress");
                ev.Success = true;
            }
            else if (log == RdpCoreTS && r.Id == 140) ev.Ip = get("IPString");
            // Records matching no branch keep a null Ip, and then null is returned.
            ev.Ip = IpUtil.Normalize(ev.Ip);
            return ev.Ip == null ? null : ev;
        }
    }
}
