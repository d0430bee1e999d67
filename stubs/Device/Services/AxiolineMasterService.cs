// Stand-in for the controller firmware's local bus master (AxioMaster service), a BusMaster.
using System;
using Evlarel.Io.Axioline.Services;

namespace DeviceStub
{
    public class AxiolineMasterService : BusMaster, IAxioMasterService
    {
        public ushort AxioControl(ushort[] inData, out ushort[] outData) { return Control(inData, out outData); }

        public AxioResult CreateConfiguration(ushort frameReference) { throw new NotSupportedException(); }
        public AxioResult ReadConfiguration(ushort frameReference, out AxioDeviceConfiguration[] configuration) { throw new NotSupportedException(); }
        public AxioResult WriteConfiguration(ushort frameReference, AxioDeviceConfiguration[] configuration) { throw new NotSupportedException(); }
        public AxioResult ActivateConfiguration(ushort frameReference) { throw new NotSupportedException(); }
        public AxioResult DeactivateConfiguration(ushort frameReference) { throw new NotSupportedException(); }
        public AxioResult ResetMaster() { throw new NotSupportedException(); }
    }
}
