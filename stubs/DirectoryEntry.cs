// Stand-in for the WinNT ADSI provider over local accounts (System.DirectoryServices.DirectoryEntry):
// $WINHOST/accounts holds a line an account, "name<TAB>1" when it is locked out, "name<TAB>0" when not.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RDPGuard.Stubs;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        bool? locked;

        // "WinNT://HOST,computer" or "WinNT://HOST/user,user"
        public DirectoryEntry(string path)
        {
            var p = path.Substring(path.IndexOf("//") + 2).Split(',')[0].Split('/');
            if (p.Length > 1) Name = p[1];
        }

        public string Name { get; private set; }

        public DirectoryEntries Children { get { return new DirectoryEntries(); } }

        internal static Dictionary<string, bool> Accounts()
        {
            var file = WinHost.File("accounts");
            return (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                .Select(l => l.Split('\t')).Where(f => f[0].Length > 0)
                .ToDictionary(f => f[0], f => f.Length > 1 && f[1] == "1", StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only IsAccountLocked can be read here, and any other property throws
        /// NotSupportedException, whereas the WinNT provider exposes many user properties.
        /// </summary>
        public object InvokeGet(string property)
        {
            bool l;
            if (property != "IsAccountLocked" || !Accounts().TryGetValue(Name, out l)) throw new NotSupportedException(property);
            return l;
        }

        public void InvokeSet(string property, params object[] args)
        {
            if (property != "IsAccountLocked") throw new NotSupportedException(property);
            locked = (bool)args[0];
        }

        public void CommitChanges()
        {
            var all = Accounts();
            if (!all.ContainsKey(Name)) throw new InvalidOperationException("The user name could not be found: " + Name);
            if (locked.HasValue) all[Name] = locked.Value;
            File.WriteAllLines(WinHost.File("accounts"), all.Select(a => a.Key + "\t" + (a.Value ? "1" : "0")));
        }

        public void Dispose() { }
    }

    public class DirectoryEntries : IEnumerable
    {
        // only users are held here, so the filter has nothing to leave out
        public readonly List<string> SchemaFilter = new List<string>();

        public IEnumerator GetEnumerator()
        {
            return DirectoryEntry.Accounts().Keys.Select(n => new DirectoryEntry("WinNT://./" + n + ",user")).GetEnumerator();
        }
    }
}
