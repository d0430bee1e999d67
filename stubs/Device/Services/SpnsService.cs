// Stand-in for the controller firmware's SPNS service: the SPNS coprocessor's 256 bytes of memory,
// reached through requests ([1, address, count] reads count bytes, [2, address, data...] writes
// them) whose answers start with a status byte (0 done, 1 unknown command, 2 outside the memory),
// and its firmware update, which runs for a second after it is started and is then done.
using System;
using Evlarel.Services.SpnsProxy.Services;

namespace DeviceStub
{
    public class SpnsService : ISpnsService
    {
        public const byte Done = 0, UnknownCommand = 1, OutsideMemory = 2;
        public const SpnsFWUpdateStatus Idle = 0, Updating = (SpnsFWUpdateStatus)1, Updated = (SpnsFWUpdateStatus)2;
        public readonly byte[] Memory = new byte[256];
        private long updateStarted = -1;

        public void Invoke(byte[] request, out byte[] response)
        {
            lock (Memory)
            {
                int command = request.Length > 1 ? request[0] : 0, address = request.Length > 1 ? request[1] : 0;
                int count = command == 1 && request.Length > 2 ? request[2] : request.Length - 2;
                if (command != 1 && command != 2) response = new[] { UnknownCommand };
                else if (address + count > Memory.Length) response = new[] { OutsideMemory };
                else if (command == 2) { Array.Copy(request, 2, Memory, address, count); response = new[] { Done }; }
                else { response = new byte[count + 1]; Array.Copy(Memory, address, response, 1, count); }
            }
        }

        public void StartSpnsFirmwareUpdate(uint options) { updateStarted = Environment.TickCount64; }

        public SpnsFWUpdateStatus GetSpnsFirmwareUpdateStatus()
        {
            return updateStarted < 0 ? Idle : Environment.TickCount64 - updateStarted < 1000 ? Updating : Updated;
        }
    }
}
