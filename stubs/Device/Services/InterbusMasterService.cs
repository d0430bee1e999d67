// Stand-in for the controller firmware's fieldbus master (InterbusMaster service), a BusMaster: its
// control commands, its configurations by frame reference (ReadConfiguration gives the active one)
// and its data transfer, which StartDataTransfer starts and StopDataTransfer and AlarmStop stop.
using Evlarel.Io.Interbus.Services;

namespace DeviceStub
{
    public class InterbusMasterService : BusMaster<DeviceConfiguration>, IInterbusMasterService
    {
        /// <summary>Whether the data transfer runs.</summary>
        public bool DataTransfer;
        /// <summary>Whether the last stop was an AlarmStop (until the data transfer is started again).</summary>
        public bool AlarmStopped;

        public ushort InterbusControl(ushort[] inData, out ushort[] outData) { return Control(inData, out outData); }

        public InterbusResult CreateConfiguration(ushort frameReference) { Create(frameReference); return new InterbusResult(); }
        public InterbusResult ReadConfiguration(out DeviceConfiguration[] configuration) { return new InterbusResult { Result = Read(null, out configuration) }; }
        public InterbusResult WriteConfiguration(ushort frameReference, DeviceConfiguration[] configuration) { return new InterbusResult { Result = Write(frameReference, configuration) }; }
        public InterbusResult ActivateConfiguration(ushort frameReference) { return new InterbusResult { Result = Activate(frameReference) }; }
        public InterbusResult DeactivateConfiguration(ushort frameReference) { return new InterbusResult { Result = Deactivate(frameReference) }; }
        public InterbusResult StartDataTransfer() { return Transfer(true, false); }
        public InterbusResult StopDataTransfer() { return Transfer(false, false); }
        public InterbusResult AlarmStop() { return Transfer(false, true); }

        private InterbusResult Transfer(bool running, bool alarmStopped)
        {
            DataTransfer = running;
            AlarmStopped = alarmStopped;
            return new InterbusResult();
        }
    }
}
