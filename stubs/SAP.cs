// Stand-in for SAP's .NET connector (SAP.Middleware.Connector): no SAP system can be had here, so
// a destination is an in-memory system whose functions keep table rows. Invoking a function adds
// the lines inserted into its tables, and a structure's fields as a line of the table of its name,
// then fills its tables with the kept lines whose fields match the function's scalar values.
using System;
using System.Collections;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    public class RfcConfigParameters : Dictionary<string, string>
    {
        public const string Name = "NAME", AppServerHost = "ASHOST", Client = "CLIENT", User = "USER", Password = "PASSWD",
            SystemNumber = "SYSNR", Language = "LANG", PoolSize = "POOL_SIZE", MaxPoolSize = "MAX_POOL_SIZE", IdleTimeout = "IDLE_TIMEOUT";
    }

    public static class RfcDestinationManager
    {
        static readonly Dictionary<string, RfcDestination> destinations = new Dictionary<string, RfcDestination>();

        public static RfcDestination GetDestination(RfcConfigParameters parameters)
        {
            string name;
            // Only NAME and ASHOST are checked and every other parameter is ignored; unlike NCo,
            // no system is ever logged on to.
            if (!parameters.TryGetValue(RfcConfigParameters.Name, out name) || !parameters.ContainsKey(RfcConfigParameters.AppServerHost))
                throw new ArgumentException("destination needs NAME and ASHOST");
            lock (destinations)
            {
                RfcDestination destination;
                if (!destinations.TryGetValue(name, out destination)) destinations[name] = destination = new RfcDestination();
                return destination;
            }
        }
    }

    public static class RfcSessionManager
    {
        /// <summary>
        /// Both are empty here, while in NCo they begin and end a stateful context so that calls in
        /// between share one SAP session.
        /// </summary>
        public static void BeginContext(RfcDestination destination) { }
        public static void EndContext(RfcDestination destination) { }
    }

    public class RfcDestination
    {
        public readonly Dictionary<string, List<IRfcStructure>> Tables = new Dictionary<string, List<IRfcStructure>>();
        public RfcRepository Repository { get { return new RfcRepository(); } }
    }

    public class RfcRepository
    {
        /// <summary>
        /// Any name gives a function here, whereas NCo's repository raises an error for a function
        /// module the system does not have.
        /// </summary>
        public IRfcFunction CreateFunction(string name) { return new RfcFunction(name); }
    }

    public interface IRfcFunction
    {
        IRfcField this[string name] { get; }
        void SetValue(string name, string value);
        void Invoke(RfcDestination destination);
        IRfcTable GetTable(string name);
    }

    public interface IRfcField
    {
        IRfcStructure GetStructure();
        IRfcTable GetTable();
    }

    public interface IRfcStructure
    {
        void SetValue(string name, string value);
        string GetString(string name);
    }

    public interface IRfcTable : IEnumerable<IRfcStructure>
    {
        RfcTableMetadata Metadata { get; }
        int ElementCount { get; }
        RfcElementMetadata GetElementMetadata(int index);
        void Insert(IRfcStructure line);
    }

    public class RfcTableMetadata
    {
        public RfcStructureMetadata LineType { get; set; }
    }

    public class RfcStructureMetadata
    {
        public IRfcStructure CreateStructure() { return new RfcStructure(); }
    }

    public class RfcElementMetadata
    {
        public string Name { get; set; }
    }

    class RfcStructure : IRfcStructure
    {
        public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
        /// <summary>
        /// Any field name is taken, and GetString gives "" for one never set, whereas NCo throws
        /// for a name outside the structure's metadata.
        /// </summary>
        public void SetValue(string name, string value) { Values[name] = value; }
        public string GetString(string name) { string value; return Values.TryGetValue(name, out value) ? value : ""; }
    }

    class RfcTable : IRfcTable
    {
        public readonly List<IRfcStructure> Lines = new List<IRfcStructure>();
        readonly List<string> names = new List<string>();
        public RfcTableMetadata Metadata { get { return new RfcTableMetadata { LineType = new RfcStructureMetadata() }; } }
        /// <summary>
        /// Counts only the field names seen in inserted lines, so an empty table has none, whereas
        /// NCo gives the line type's field count from its metadata.
        /// </summary>
        public int ElementCount { get { return names.Count; } }
        public RfcElementMetadata GetElementMetadata(int index) { return new RfcElementMetadata { Name = names[index] }; }

        public void Insert(IRfcStructure line)
        {
            Lines.Add(line);
            foreach (string name in ((RfcStructure)line).Values.Keys) if (!names.Contains(name)) names.Add(name);
        }

        public IEnumerator<IRfcStructure> GetEnumerator() { return Lines.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    class RfcFunction : IRfcFunction, IRfcField
    {
        readonly string name;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        readonly Dictionary<string, RfcStructure> structures = new Dictionary<string, RfcStructure>();
        readonly Dictionary<string, RfcTable> tables = new Dictionary<string, RfcTable>();
        string field;

        public RfcFunction(string name) { this.name = name; }

        public IRfcField this[string name] { get { field = name; return this; } }
        public void SetValue(string name, string value) { values[name] = value; }

        public IRfcStructure GetStructure()
        {
            RfcStructure structure;
            if (!structures.TryGetValue(field, out structure)) structures[field] = structure = new RfcStructure();
            return structure;
        }

        public IRfcTable GetTable() { return GetTable(field); }

        public IRfcTable GetTable(string name)
        {
            RfcTable table;
            if (!tables.TryGetValue(name, out table)) tables[name] = table = new RfcTable();
            return table;
        }

        public void Invoke(RfcDestination destination)
        {
            lock (destination.Tables)
            {
                foreach (KeyValuePair<string, RfcStructure> structure in structures) Kept(destination, structure.Key).Add(structure.Value);
                foreach (KeyValuePair<string, RfcTable> table in tables)
                {
                    List<IRfcStructure> kept = Kept(destination, table.Key);
                    kept.AddRange(table.Value.Lines);
                    table.Value.Lines.Clear();
                }
                foreach (string table in new List<string>(destination.Tables.Keys))
                {
                    if (!table.StartsWith(name + ".")) continue;
                    RfcTable result = (RfcTable)GetTable(table.Substring(name.Length + 1));
                    foreach (IRfcStructure line in destination.Tables[table])
                        if (Matches((RfcStructure)line)) result.Insert(line);
                }
            }
        }

        List<IRfcStructure> Kept(RfcDestination destination, string table)
        {
            List<IRfcStructure> kept;
            if (!destination.Tables.TryGetValue(name + "." + table, out kept)) destination.Tables[name + "." + table] = kept = new List<IRfcStructure>();
            return kept;
        }

        bool Matches(RfcStructure line)
        {
            foreach (KeyValuePair<string, string> value in values)
                if (line.Values.ContainsKey(value.Key) && line.Values[value.Key] != value.Value) return false;
            return true;
        }
    }
}
