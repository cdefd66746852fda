// Stand-in for Microsoft's AMO client library (Microsoft.AnalysisServices) and the Analysis
// Services server behind it, with only the members this project calls. The server is one XML
// file: Server.Connect takes its path as the connection string's Data Source, and the file keeps
// the databases as .asdatabase Database elements under <Server><Databases>. As on a real server,
// local changes reach the file only through Update, Drop and Process; while CaptureXml is on those
// calls are recorded in CaptureLog instead and run by ExecuteCaptureLog. Processing reads no data:
// it marks the partitions Processed. Against a real server Microsoft's AMO library takes its place.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.AnalysisServices
{
    /// <summary>
    /// Each enum holds only the values this project uses; AMO's ServerMode, AnalysisState,
    /// ProcessType and UpdateOptions have more.
    /// </summary>
    public enum ServerMode { Multidimensional, Tabular }

    public enum ModelType { Multidimensional, Tabular }

    public enum AnalysisState { Unprocessed, Processed }

    public enum ProcessType { ProcessFull }

    public enum UpdateOptions { ExpandFull }

    public class Server
    {
        private string path;

        internal XElement Stored;

        public bool Connected { get { return this.Stored != null; } }

        public string Name { get; private set; }

        public ServerMode ServerMode { get; private set; }

        public ComponentCollection<Database> Databases { get; private set; }

        public bool CaptureXml { get; set; }

        /// <summary>
        /// The log here holds the recorded calls as delegates; AMO's CaptureLog is a
        /// StringCollection of the captured XMLA commands.
        /// </summary>
        public CaptureLog CaptureLog { get; } = new CaptureLog();

        // A missing file throws, as a server that isn't there refuses the connection.
        public void Connect(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            this.path = (string) builder["Data Source"];
            this.Stored = Xml.Load(XmlReader.Create(this.path));
            // Name is the file path here, unlike AMO, where it is the connected server's name.
            this.Name = this.path;
            this.ServerMode = Enum.Parse<ServerMode>((string) this.Stored.Attribute("ServerMode") ?? "Multidimensional");
            this.Databases = new ComponentCollection<Database>(this);
            Xml.Read(this.Stored, this);
        }

        public void Disconnect()
        {
            this.Stored = null;
        }

        // The flags are taken, but the stand-in runs the recorded calls one after another.
        public void ExecuteCaptureLog(bool transactional, bool parallel, bool processAffected)
        {
            this.CaptureLog.Execute();
            this.Stored.Save(this.path);
        }

        internal void Run(string line, Action call)
        {
            if (this.CaptureXml)
            {
                this.CaptureLog.Add(line, call);
                return;
            }
            call();
            this.Stored.Save(this.path);
        }
    }

    public class CaptureLog
    {
        private readonly List<KeyValuePair<string, Action>> calls = new List<KeyValuePair<string, Action>>();

        public int Count { get { return this.calls.Count; } }

        public void Clear()
        {
            this.calls.Clear();
        }

        internal void Add(string line, Action call)
        {
            this.calls.Add(new KeyValuePair<string, Action>(line, call));
        }

        internal void Execute()
        {
            foreach (var call in this.calls)
            {
                call.Value();
            }
            this.Clear();
        }
    }

    public abstract class MajorObject
    {
        internal object Owner;

        public string ID { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        internal Server Server
        {
            get { return this.Owner as Server ?? ((MajorObject) this.Owner).Server; }
        }

        private XElement StoredParent
        {
            get { return this.Owner is Server server ? server.Stored : ((MajorObject) this.Owner).Stored; }
        }

        // This object's element in the server's file, or null while it exists only locally.
        internal XElement Stored
        {
            get
            {
                return this.StoredParent?.Element(this.GetType().Name + "s")?.Elements()
                    .FirstOrDefault(x => (string) x.Element("ID") == this.ID);
            }
        }

        public void Update(UpdateOptions options)
        {
            this.Server.Run("Update " + this.ID, () =>
                {
                    this.Stored?.Remove();
                    var parent = this.StoredParent ?? throw new InvalidOperationException(
                                     string.Format("The parent of '{0}' does not exist on the server.", this.Name));
                    var list = parent.Element(this.GetType().Name + "s");
                    if (list == null)
                    {
                        parent.Add(list = new XElement(this.GetType().Name + "s"));
                    }
                    list.Add(Xml.Write(this.GetType().Name, this));
                });
        }

        public void Process(ProcessType type)
        {
            this.Server.Run("Process " + type + " " + this.ID, () =>
                {
                    var stored = this.Stored ?? throw new InvalidOperationException(
                                     string.Format("'{0}' does not exist on the server.", this.Name));
                    foreach (var partition in stored.DescendantsAndSelf("Partition"))
                    {
                        partition.SetElementValue("State", AnalysisState.Processed);
                    }
                });
        }
    }

    public class Database : MajorObject
    {
        public Database()
        {
            this.DataSources = new ComponentCollection<DataSource>(this);
            this.Cubes = new ComponentCollection<Cube>(this);
        }

        public ModelType ModelType { get; set; }

        public ComponentCollection<DataSource> DataSources { get; private set; }

        public ComponentCollection<Cube> Cubes { get; private set; }

        public void Drop()
        {
            this.Server.Run("Drop " + this.ID, () =>
                {
                    this.Stored?.Remove();
                    this.Server.Databases.Remove(this);
                });
        }
    }

    public class DataSource : MajorObject
    {
        public string ConnectionString { get; set; }
    }

    public class Cube : MajorObject
    {
        public Cube()
        {
            this.MeasureGroups = new ComponentCollection<MeasureGroup>(this);
        }

        public ComponentCollection<MeasureGroup> MeasureGroups { get; private set; }
    }

    public class MeasureGroup : MajorObject
    {
        public MeasureGroup()
        {
            this.Partitions = new ComponentCollection<Partition>(this);
        }

        public ComponentCollection<Partition> Partitions { get; private set; }
    }

    public class Partition : MajorObject
    {
        public QueryBinding Source { get; set; }

        public string Slice { get; set; }

        public string AggregationDesignID { get; set; }

        public AnalysisState State { get; set; }

        public MeasureGroup Parent { get { return (MeasureGroup) this.Owner; } }

        // A copy with its own Source, belonging to no measure group until it is added to one.
        public Partition Clone()
        {
            return (Partition) Xml.Read(Xml.Write("Partition", this), new Partition());
        }
    }

    public class QueryBinding
    {
        public string DataSourceID { get; set; }

        public string QueryDefinition { get; set; }
    }

    internal interface IComponentCollection
    {
        void Read(XElement list);
    }

    public class ComponentCollection<T> : IComponentCollection, IEnumerable<T> where T : MajorObject, new()
    {
        private readonly List<T> items = new List<T>();
        private readonly object owner;

        internal ComponentCollection(object owner)
        {
            this.owner = owner;
        }

        public int Count { get { return this.items.Count; } }

        public T Add(T item)
        {
            item.Owner = this.owner;
            this.items.Add(item);
            return item;
        }

        public void Remove(T item)
        {
            this.items.Remove(item);
        }

        public T Find(string id)
        {
            return this.items.FirstOrDefault(x => x.ID == id);
        }

        public T FindByName(string name)
        {
            return this.items.FirstOrDefault(x => x.Name == name);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        void IComponentCollection.Read(XElement list)
        {
            foreach (var element in list?.Elements() ?? Enumerable.Empty<XElement>())
            {
                this.Add((T) Xml.Read(element, new T()));
            }
        }
    }

    public static class Utils
    {
        public static MajorObject Deserialize(XmlReader reader, MajorObject obj)
        {
            return (MajorObject) Xml.Read(Xml.Load(reader), obj);
        }
    }

    // Maps each element to the same-named property: strings, enums, the Source binding and the
    // collections; namespaces and the elements without a property are ignored.
    internal static class Xml
    {
        internal static XElement Load(XmlReader reader)
        {
            using (reader)
            {
                var root = XElement.Load(reader);
                foreach (var element in root.DescendantsAndSelf())
                {
                    element.Name = element.Name.LocalName;
                    element.ReplaceAttributes(element.Attributes().Where(x => !x.IsNamespaceDeclaration)
                                                  .Select(x => new XAttribute(x.Name.LocalName, x.Value)));
                }
                return root;
            }
        }

        internal static object Read(XElement element, object target)
        {
            foreach (var child in element.Elements())
            {
                var property = target.GetType().GetProperty(child.Name.LocalName);
                if (property == null)
                {
                    continue;
                }
                if (property.GetValue(target) is IComponentCollection collection)
                {
                    collection.Read(child);
                }
                else if (property.PropertyType == typeof(string))
                {
                    property.SetValue(target, child.Value);
                }
                else if (property.PropertyType.IsEnum)
                {
                    property.SetValue(target, Enum.Parse(property.PropertyType, child.Value));
                }
                else
                {
                    property.SetValue(target, Read(child, Activator.CreateInstance(property.PropertyType)));
                }
            }
            return target;
        }

        internal static XElement Write(string name, object source)
        {
            var element = new XElement(name);
            foreach (var property in source.GetType().GetProperties().OrderBy(x => x.DeclaringType == source.GetType()))
            {
                var value = property.GetValue(source);
                if (value is IEnumerable<MajorObject> items)
                {
                    element.Add(new XElement(property.Name, items.Select(x => Write(x.GetType().Name, x))));
                }
                else if (value is string || value is Enum)
                {
                    element.Add(new XElement(property.Name, value));
                }
                else if (value != null && property.CanWrite)
                {
                    element.Add(Write(property.Name, value));
                }
            }
            return element;
        }
    }
}
