// Stand-in for the controller firmware's acyclic parameter service of the local bus (PDI):
// objects by slot, subslot, index and subindex that a write stores and a read gives back; an
// object never written gives ErrorCode 0x0607 (access: object does not exist).
using System.Collections.Generic;
using Evlarel.Io.Axioline.Services;

namespace DeviceStub
{
    public class AxiolineAcyclicCommunicationService : IAcyclicCommunicationService
    {
        public const ushort UnknownObject = 0x0607;
        private readonly Dictionary<(ushort, byte, ushort, byte), byte[]> objects = new Dictionary<(ushort, byte, ushort, byte), byte[]>();

        public PdiResult PdiRead(PdiParam pdiParam, out byte[] data)
        {
            lock (objects)
            {
                if (!objects.TryGetValue(Key(pdiParam), out data))
                {
                    data = new byte[0];
                    return new PdiResult { ErrorCode = UnknownObject };
                }
                data = (byte[])data.Clone();
                return new PdiResult { Length = (ushort)data.Length };
            }
        }

        public PdiResult PdiWrite(PdiParam pdiParam, byte[] data)
        {
            lock (objects) objects[Key(pdiParam)] = (byte[])data.Clone();
            return new PdiResult { Length = (ushort)data.Length };
        }

        private static (ushort, byte, ushort, byte) Key(PdiParam p) { return (p.Slot, p.Subslot, p.Index, p.Subindex); }
    }
}
