// Stand-in for the Windows event log (System.Diagnostics.Eventing.Reader). A log is
// $WINHOST/logs/<log name with "/" as "%4">.xml: <Event> elements as Windows renders them, without
// the namespace (stubs/bin/rdp-logon appends them). A query is evaluated with System.Xml.XPath,
// with the timediff(@SystemTime) function of Windows' queries; a log with no file is empty.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using RDPGuard.Stubs;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType { LogName = 1, FilePath = 2 }

    public class EventLogQuery
    {
        internal readonly string Log, Query;

        /// <summary>
        /// pathType is ignored and path is always taken as a log name, unlike the real class, where
        /// PathType.FilePath reads an event log file.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query) { Log = path; Query = query; }

        public bool ReverseDirection { get; set; }
    }

    public class EventLogReader : IDisposable
    {
        readonly Queue<EventRecord> records = new Queue<EventRecord>();

        public EventLogReader(EventLogQuery query)
        {
            var file = WinHost.File("logs/" + query.Log.Replace("/", "%4") + ".xml");
            // A log without a file reads as empty here, whereas the real reader throws
            // EventLogNotFoundException for a log that does not exist.
            if (!File.Exists(file)) return;
            var doc = new XmlDocument();
            doc.LoadXml("<Events>" + File.ReadAllText(file) + "</Events>");
            var expr = XPathExpression.Compile(query.Query);
            expr.SetContext(new QueryContext());
            var found = doc.DocumentElement.CreateNavigator().Select(expr).Cast<IHasXmlNode>()
                .Select(n => new EventRecord((XmlElement)n.GetNode()));
            foreach (var r in query.ReverseDirection ? found.Reverse() : found) records.Enqueue(r);
        }

        public EventRecord ReadEvent() { return records.Count > 0 ? records.Dequeue() : null; }

        public void Dispose() { }
    }

    public class EventRecord : IDisposable
    {
        readonly XmlElement e;

        internal EventRecord(XmlElement e) { this.e = e; }

        public int Id { get { return int.Parse(e.SelectSingleNode("System/EventID").InnerText); } }
        public long? RecordId { get { return long.Parse(e.SelectSingleNode("System/EventRecordID").InnerText); } }
        public DateTime? TimeCreated
        {
            get { return XmlConvert.ToDateTime(e.SelectSingleNode("System/TimeCreated/@SystemTime").Value, XmlDateTimeSerializationMode.Local); }
        }

        public string ToXml() { return e.OuterXml; }

        public void Dispose() { }
    }

    // resolves timediff(): milliseconds from the given UTC time until now
    class QueryContext : XsltContext
    {
        public override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] argTypes)
        {
            return name == "timediff" ? new TimeDiff() : null;
        }
        public override IXsltContextVariable ResolveVariable(string prefix, string name) { return null; }
        public override int CompareDocument(string baseUri, string nextbaseUri) { return 0; }
        public override bool PreserveWhitespace(XPathNavigator node) { return false; }
        public override bool Whitespace { get { return false; } }

        class TimeDiff : IXsltContextFunction
        {
            public int Minargs { get { return 1; } }
            public int Maxargs { get { return 1; } }
            public XPathResultType ReturnType { get { return XPathResultType.Number; } }
            public XPathResultType[] ArgTypes { get { return new[] { XPathResultType.NodeSet }; } }

            public object Invoke(XsltContext context, object[] args, XPathNavigator docContext)
            {
                var it = (XPathNodeIterator)args[0];
                if (!it.MoveNext()) return double.NaN;
                return (DateTime.UtcNow - XmlConvert.ToDateTime(it.Current.Value, XmlDateTimeSerializationMode.Utc)).TotalMilliseconds;
            }
        }
    }
}
