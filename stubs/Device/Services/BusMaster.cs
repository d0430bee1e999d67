// Stand-in for the controller firmware's bus masters (AxioMaster, InterbusMaster): a control
// command [code, parameter count, parameters...] is answered with its confirmation [code | 0x8000,
// count, data...]. A command with parameters sets them and confirms them; the same command without
// parameters reads back what was last set. A frame that is no command (the confirmation bit set,
// or fewer words than its count) gives the status NoCommand.
using System.Collections.Generic;
using System.Linq;

namespace DeviceStub
{
    public abstract class BusMaster
    {
        public const ushort NoCommand = 0x0A01;
        private readonly Dictionary<ushort, ushort[]> settings = new Dictionary<ushort, ushort[]>();

        protected ushort Control(ushort[] inData, out ushort[] outData)
        {
            outData = new ushort[0];
            if (inData.Length < 2 || (inData[0] & 0x8000) != 0 || inData[1] > inData.Length - 2)
                return NoCommand;
            lock (settings)
            {
                ushort[] data = inData.Skip(2).Take(inData[1]).ToArray();
                if (data.Length > 0) settings[inData[0]] = data;
                else if (!settings.TryGetValue(inData[0], out data)) data = new ushort[0];
                outData = new ushort[] { (ushort)(inData[0] | 0x8000), (ushort)data.Length }.Concat(data).ToArray();
            }
            return 0;
        }
    }
}
