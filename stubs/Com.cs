// Stand-in for COM activation by ProgID, which Mono lacks: RDPGuard.Type.GetTypeFromProgID and
// RDPGuard.Activator.CreateInstance (found before System's by code in namespace RDPGuard) hand out
// Windows Firewall (HNetCfg.FwPolicy2, HNetCfg.FWRule) over $WINHOST/firewall.txt, a line a rule,
// fields tab-separated, name first; and WScript.Shell, whose shortcuts are saved as "Field=value" lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RDPGuard.Stubs;

namespace RDPGuard
{
    class Type
    {
        internal readonly Func<object> Create;

        Type(Func<object> create) { Create = create; }

        public static Type GetTypeFromProgID(string progId)
        {
            switch (progId)
            {
                case "HNetCfg.FwPolicy2": return new Type(() => new FwPolicy2());
                case "HNetCfg.FWRule": return new Type(() => new FwRule());
                case "WScript.Shell": return new Type(() => new WshShell());
                default: return null;
            }
        }
    }

    static class Activator
    {
        /// <summary>
        /// A null type from an unknown ProgID fails here with NullReferenceException, unlike
        /// System.Activator.CreateInstance, which throws ArgumentNullException.
        /// </summary>
        public static object CreateInstance(Type type) { return type.Create(); }
    }
}

namespace RDPGuard.Stubs
{
    public class FwPolicy2
    {
        public FwRules Rules { get { return new FwRules(); } }
    }

    public class FwRules
    {
        readonly string file = WinHost.File("firewall.txt");
        readonly List<FwRule> rules;

        public FwRules()
        {
            rules = (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                .Where(l => l.Length > 0).Select(l => FwRule.Parse(l, this)).ToList();
        }

        public FwRule Item(string name)
        {
            var r = rules.Find(x => x.Name == name);
            if (r == null) throw new FileNotFoundException("The system cannot find the file specified. (" + name + ")");
            return r;
        }

        public void Add(FwRule rule)
        {
            rule.Owner = this;
            rules.Add(rule);
            Save();
        }

        public void Remove(string name)
        {
            rules.RemoveAll(x => x.Name == name);
            Save();
        }

        internal void Save() { File.WriteAllLines(file, rules.Select(r => r.ToLine())); }
    }

    public class FwRule
    {
        internal FwRules Owner;
        string remote;
        /// <summary>
        /// Only RemoteAddresses saves on change. Setting these fields on a stored rule is not
        /// persisted here, whereas a real firewall rule applies property changes at once.
        /// </summary>
        public string Name, Description, Grouping, LocalPorts;
        public int Direction, Action, Profiles, Protocol;
        public bool Enabled;

        // a change to a stored rule is saved at once
        public string RemoteAddresses
        {
            get { return remote; }
            set { remote = value; if (Owner != null) Owner.Save(); }
        }

        internal string ToLine()
        {
            return string.Join("\t", Name, Grouping, Direction, Action, Profiles, Protocol, LocalPorts ?? "*", remote, Enabled, Description);
        }

        internal static FwRule Parse(string line, FwRules owner)
        {
            var f = line.Split('\t');
            return new FwRule
            {
                Name = f[0], Grouping = f[1], Direction = int.Parse(f[2]), Action = int.Parse(f[3]), Profiles = int.Parse(f[4]),
                Protocol = int.Parse(f[5]), LocalPorts = f[6], remote = f[7], Enabled = bool.Parse(f[8]), Description = f[9], Owner = owner,
            };
        }
    }

    public class WshShell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    public class Shortcut
    {
        readonly string path;
        public string TargetPath, Arguments, WorkingDirectory, Description, IconLocation;

        public Shortcut(string path) { this.path = Path.GetFullPath(path); }

        /// <summary>
        /// Writes plain "Field=value" text, not the binary shell link that WScript.Shell saves.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory, "Description=" + Description, "IconLocation=" + IconLocation });
        }
    }
}
