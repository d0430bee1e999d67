// Stand-in for the controller firmware's local bus master (AxioMaster service), a BusMaster: its
// control commands and its configurations by frame reference; ResetMaster drops both.
using Evlarel.Io.Axioline.Services;

namespace DeviceStub
{
    public class AxiolineMasterService : BusMaster<AxioDeviceConfiguration>, IAxioMasterService
    {
        public ushort AxioControl(ushort[] inData, out ushort[] outData) { return Control(inData, out outData); }

        public AxioResult CreateConfiguration(ushort frameReference) { Create(frameReference); return new AxioResult(); }

        public AxioResult ReadConfiguration(ushort frameReference, out AxioDeviceConfiguration[] configuration)
        {
            ushort error = Read(frameReference, out configuration);
            return new AxioResult { ErrorCode = error, Length = (ushort)configuration.Length };
        }

        public AxioResult WriteConfiguration(ushort frameReference, AxioDeviceConfiguration[] configuration) { return new AxioResult { ErrorCode = Write(frameReference, configuration) }; }
        public AxioResult ActivateConfiguration(ushort frameReference) { return new AxioResult { ErrorCode = Activate(frameReference) }; }
        public AxioResult DeactivateConfiguration(ushort frameReference) { return new AxioResult { ErrorCode = Deactivate(frameReference) }; }
        public AxioResult ResetMaster() { Reset(); return new AxioResult(); }
    }
}
