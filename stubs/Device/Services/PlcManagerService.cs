// Stand-in for the controller firmware's PLC manager services (1 and 2): the state of the PLC
// program, running at power-up; Load, Stop and Reset leave it stopped, Start and Restart (cold 0,
// warm 1, hot 2; another start kind throws) running. Calls finish at once, async or not.
using System;
using Evlarel.Plc.Domain.Services;

namespace DeviceStub
{
    public class PlcManagerService : IPlcManagerService, IPlcManagerService2
    {
        public const PlcState Stopped = (PlcState)1, Running = (PlcState)2;
        public PlcState State = Running;
        /// <summary>The start kind of the last start; Changes counts the program changes.</summary>
        public PlcStartKind StartKind;
        public int Loads, Changes;

        public void Load(bool async) { lock (this) { State = Stopped; Loads++; } }

        public void Start(PlcStartKind startKind, bool async)
        {
            if ((byte)startKind > 2) throw new ArgumentOutOfRangeException(nameof(startKind), "unknown start kind " + (byte)startKind);
            lock (this) { StartKind = startKind; State = Running; }
        }

        public void Stop(bool async) { lock (this) State = Stopped; }

        public void Reset(bool async) { lock (this) State = Stopped; }

        public PlcState GetPlcState() { lock (this) return State; }

        /// <summary>Takes a changed program on without stopping it.</summary>
        public void Change(bool async) { lock (this) Changes++; }

        public void Restart(PlcStartKind startKind, bool async)
        {
            Stop(async);
            Start(startKind, async);
        }
    }
}
