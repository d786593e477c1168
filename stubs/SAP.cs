// Stand-in for SAP's .NET connector (SAP.Middleware.Connector): no SAP system can be had here.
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
        public static RfcDestination GetDestination(RfcConfigParameters parameters) { throw new NotImplementedException("no SAP system"); }
    }

    public static class RfcSessionManager
    {
        public static void BeginContext(RfcDestination destination) { }
        public static void EndContext(RfcDestination destination) { }
    }

    public class RfcDestination
    {
        public RfcRepository Repository { get; set; }
    }

    public class RfcRepository
    {
        public IRfcFunction CreateFunction(string name) { throw new NotImplementedException("no SAP system"); }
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
        public Func<IRfcStructure> Create;
        public IRfcStructure CreateStructure() { return Create(); }
    }

    public class RfcElementMetadata
    {
        public string Name { get; set; }
    }
}
