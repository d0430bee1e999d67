// Stand-in for the controller firmware's data access service: the ports of its components by
// port path. It holds the ESM's exception records, "Evlarel.Plc.Esm/ESM_DATA.EXCEPTION_INFOS[i].*"
// for i 0..15 (newest first; an empty record has TYPE_ID 0), which the runtime's exception
// handling adds with Record. A port written reads back; an unknown port reads null.
using System;
using System.Collections.Generic;
using Evlarel.Plc.Gds.Services;

namespace DeviceStub
{
    public class DataAccess : IDataAccessService
    {
        const string Esm = "Evlarel.Plc.Esm/ESM_DATA.";
        static readonly string[] Fields = { "TYPE_ID", "SUB_TYPE", "SUB_TYPE_ID", "TASK_NAME", "PROGRAM_NAME", "INFORMATION" };
        public readonly Dictionary<string, object> Ports = new Dictionary<string, object>();

        public DataAccess()
        {
            for (int i = 0; i < 16; i++) Set(i, 0u, "", 0u, "", "", "");
        }

        /// <summary>The runtime's exception handling: a record (type 1 exception, 2 signal, 3 watchdog) in front, the oldest of 16 drops out.</summary>
        public void Record(uint type, string subType, uint subTypeId, string task, string program, string information)
        {
            lock (Ports)
            {
                for (int i = 15; i > 0; i--) Set(i, Array.ConvertAll(Fields, f => Ports[Esm + "EXCEPTION_INFOS[" + (i - 1) + "]." + f]));
                Set(0, type, subType, subTypeId, task, program, information);
            }
        }

        void Set(int i, params object[] values)
        {
            for (int f = 0; f < Fields.Length; f++) Ports[Esm + "EXCEPTION_INFOS[" + i + "]." + Fields[f]] = values[f];
        }

        public ReadItem ReadSingle(string portName)
        {
            lock (Ports)
            {
                Ports.TryGetValue(portName, out object value);
                return new ReadItem { Error = DataAccessError.None, Value = value };
            }
        }

        public ReadItem[] Read(string[] portNames)
        {
            return Array.ConvertAll(portNames, ReadSingle);
        }

        public DataAccessError WriteSingle(WriteItem data)
        {
            lock (Ports) Ports[data.PortName] = data.Value;
            return DataAccessError.None;
        }

        public DataAccessError[] Write(WriteItem[] data)
        {
            return Array.ConvertAll(data, WriteSingle);
        }
    }
}
