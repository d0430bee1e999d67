// Stand-in for the controller firmware's acyclic record service (Profinet controller): data
// records by (id, index) that a write stores and a read gives back; a record never written, or
// an id that is not configured, gives the read/write error of the Profinet record protocol.
using System;
using System.Collections.Generic;
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class ProfinetAcyclicCommunicationService : IAcyclicCommunicationService
    {
        private readonly Dictionary<(ushort, ushort), byte[]> records = new Dictionary<(ushort, ushort), byte[]>();

        public RecordResult RecordRead(RecordParam recordParam, out byte[] data)
        {
            data = new byte[0];
            lock (records)
            {
                if (!ProfinetStations.Submodules.Any(s => s.Id == recordParam.Id))
                    return Error(0xDE, 0xB2);   // read: invalid slot/subslot
                if (!records.TryGetValue((recordParam.Id, recordParam.Index), out byte[] record))
                    return Error(0xDE, 0xB0);   // read: invalid index
                data = record.Take(recordParam.Length).ToArray();
                return new RecordResult { Length = (uint)data.Length };
            }
        }

        public RecordResult RecordWrite(RecordParam recordParam, byte[] data)
        {
            lock (records)
            {
                if (!ProfinetStations.Submodules.Any(s => s.Id == recordParam.Id))
                    return Error(0xDF, 0xB2);   // write: invalid slot/subslot
                records[(recordParam.Id, recordParam.Index)] = (byte[])data.Clone();
                return new RecordResult { Length = (uint)data.Length };
            }
        }

        private static RecordResult Error(byte code, byte code1)
        {
            return new RecordResult { ErrorCode = code, ErrorDecode = 0x80, ErrorCode1 = code1 };
        }
    }
}
