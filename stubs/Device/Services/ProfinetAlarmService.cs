// Stand-in for the controller firmware's alarm service (Profinet controller): a queue of alarms
// from the configured submodules, handed out one at a time, from any source or from one id.
// Alarms are queued by QueueAlarm; one from io-2 is pending at power-up.
using System.Collections.Generic;
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class ProfinetAlarmService : IAlarmService
    {
        private readonly List<AlarmInfo> queue = new List<AlarmInfo>();

        /// <summary>Whether the stack acknowledges alarms itself (as set by the program).</summary>
        public bool AutoAcknowledge = true;

        public ProfinetAlarmService()
        {
            QueueAlarm(0x2001, 0x0001, new byte[] { 0x80, 0x00, 0x01, 0x02 });
        }

        /// <summary>Queues an alarm of the submodule with this id, carrying the data.</summary>
        public void QueueAlarm(uint id, ushort alarmType, byte[] data)
        {
            var address = ProfinetStations.Submodules.First(s => s.Id == id).Address;
            lock (queue)
                queue.Add(new AlarmInfo
                {
                    BlockType = 0x0002, BlockVersion = 0x0100, BlockLength = (ushort)(22 + data.Length), AlarmType = alarmType,
                    Api = address.Api, Slot = address.Slot, Subslot = address.Subslot, AlarmInfoItem = data, NewAlarmReceived = true, Id = id,
                });
        }

        public uint ReceiveAlarm(uint id, out AlarmInfo alarmInfo)
        {
            lock (queue)
            {
                int i = queue.FindIndex(a => id == 0 || a.Id == id);
                alarmInfo = i < 0 ? new AlarmInfo { AlarmInfoItem = new byte[0] } : queue[i];
                if (i >= 0) queue.RemoveAt(i);
            }
            return 0;
        }

        public void EnableAutoAlarmAcknowledge(bool value)
        {
            AutoAcknowledge = value;
        }
    }
}
