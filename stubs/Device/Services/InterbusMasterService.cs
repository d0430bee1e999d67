// Stand-in for the controller firmware's fieldbus master (InterbusMaster service), a BusMaster.
using System;
using Evlarel.Io.Interbus.Services;

namespace DeviceStub
{
    public class InterbusMasterService : BusMaster, IInterbusMasterService
    {
        public ushort InterbusControl(ushort[] inData, out ushort[] outData) { return Control(inData, out outData); }

        public InterbusResult CreateConfiguration(ushort frameReference) { throw new NotSupportedException(); }
        public InterbusResult ReadConfiguration(out DeviceConfiguration[] configuration) { throw new NotSupportedException(); }
        public InterbusResult WriteConfiguration(ushort frameReference, DeviceConfiguration[] configuration) { throw new NotSupportedException(); }
        public InterbusResult ActivateConfiguration(ushort frameReference) { throw new NotSupportedException(); }
        public InterbusResult DeactivateConfiguration(ushort frameReference) { throw new NotSupportedException(); }
        public InterbusResult StartDataTransfer() { throw new NotSupportedException(); }
        public InterbusResult StopDataTransfer() { throw new NotSupportedException(); }
        public InterbusResult AlarmStop() { throw new NotSupportedException(); }
    }
}
