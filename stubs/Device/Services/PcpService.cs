// Stand-in for the controller firmware's PCP service (the fieldbus parameter channel): the
// communication references CR2 to CR4 are offered; PcpInitiate opens one, PcpAbort closes it, and
// PcpRead / PcpWrite reach the object dictionary behind an open one by index and subindex (a write
// stores, a read gives it back); PcpIdentify names the device behind an open one and PcpStatus
// reports it ready and operational. A reference not offered or not open gives the service error
// 0x488D (additional code NotOffered / NotOpen); an object never written gives 0x0607 (access:
// object does not exist).
using System.Collections.Generic;
using System.Linq;
using Evlarel.Io.Interbus.Services;

namespace DeviceStub
{
    public class PcpService : IPcpService
    {
        public const ushort ServiceError = 0x488D, NotOffered = 1, NotOpen = 2, UnknownObject = 0x0607;
        private static readonly byte[] offered = { 2, 3, 4 };
        private readonly HashSet<byte> open = new HashSet<byte>();
        private readonly Dictionary<(byte, ushort, byte), byte[]> objects = new Dictionary<(byte, ushort, byte), byte[]>();

        public InitiateResult PcpInitiate(byte communicationReference)
        {
            lock (open)
            {
                if (!offered.Contains(communicationReference))
                    return new InitiateResult { Result = ServiceError, AdditionalCode = NotOffered };
                open.Add(communicationReference);
                return new InitiateResult();
            }
        }

        public void PcpAbort(byte communicationReference, byte reasonCode, byte[] abortDetail)
        {
            lock (open) open.Remove(communicationReference);
        }

        public InterbusResult PcpRead(byte communicationReference, byte invokeId, ObjectAddress pcpObject, out byte[] data)
        {
            data = new byte[0];
            lock (open)
            {
                if (!open.Contains(communicationReference))
                    return Error(offered.Contains(communicationReference) ? NotOpen : NotOffered);
                if (!objects.TryGetValue((communicationReference, pcpObject.Index, pcpObject.Subindex), out byte[] value))
                    return new InterbusResult { Result = UnknownObject };
                data = (byte[])value.Clone();
                return new InterbusResult();
            }
        }

        public InterbusResult PcpWrite(byte communicationReference, byte invokeId, ObjectAddress pcpObject, byte[] data)
        {
            lock (open)
            {
                if (!open.Contains(communicationReference))
                    return Error(offered.Contains(communicationReference) ? NotOpen : NotOffered);
                objects[(communicationReference, pcpObject.Index, pcpObject.Subindex)] = (byte[])data.Clone();
                return new InterbusResult();
            }
        }

        public IdentifyResult PcpIdentify(byte communicationReference, byte invokeId)
        {
            lock (open)
            {
                if (!open.Contains(communicationReference))
                    return new IdentifyResult { Result = ServiceError, AdditionalCode = offered.Contains(communicationReference) ? NotOpen : NotOffered };
                return new IdentifyResult { VendorName = "Evlarel", ModelName = "PCP device CR" + communicationReference, Revision = "1" };
            }
        }

        /// <summary>An open reference's device is ready for communication (logical status 0) and operational (physical status 0).</summary>
        public StatusResult PcpStatus(byte communicationReference, byte invokeId)
        {
            lock (open)
            {
                if (!open.Contains(communicationReference))
                    return new StatusResult { Result = ServiceError, AdditionalCode = offered.Contains(communicationReference) ? NotOpen : NotOffered };
                return new StatusResult { LocalDetail = new byte[0] };
            }
        }

        private static InterbusResult Error(ushort additional) { return new InterbusResult { Result = ServiceError, AdditionalErrorInfo = additional }; }
    }
}
