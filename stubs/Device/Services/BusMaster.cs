// Stand-in for the controller firmware's bus masters (AxioMaster, InterbusMaster): a control
// command [code, parameter count, parameters...] is answered with its confirmation [code | 0x8000,
// count, data...]. A command with parameters sets them and confirms them; the same command without
// parameters reads back what was last set. A frame that is no command (the confirmation bit set,
// or fewer words than its count) gives the status NoCommand.
// Configurations by frame reference: one is created empty, written, read back, activated (the
// master's active one) and deactivated; a frame reference never created gives UnknownFrameReference.
// A reset drops the configurations and the command settings.
using System.Collections.Generic;
using System.Linq;

namespace DeviceStub
{
    public abstract class BusMaster<TConfiguration>
    {
        public const ushort NoCommand = 0x0A01, UnknownFrameReference = 0x0A02;
        private readonly Dictionary<ushort, ushort[]> settings = new Dictionary<ushort, ushort[]>();
        private readonly Dictionary<ushort, TConfiguration[]> configurations = new Dictionary<ushort, TConfiguration[]>();
        private ushort? active;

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

        protected void Create(ushort frameReference)
        {
            lock (settings) configurations[frameReference] = new TConfiguration[0];
        }

        protected ushort Write(ushort frameReference, TConfiguration[] configuration)
        {
            return With(frameReference, f => configurations[f] = (TConfiguration[])configuration.Clone());
        }

        /// <summary>Reads the configuration of a frame reference, or the active one for null.</summary>
        protected ushort Read(ushort? frameReference, out TConfiguration[] configuration)
        {
            TConfiguration[] found = new TConfiguration[0];
            ushort error;
            lock (settings) error = With(frameReference ?? active, f => found = (TConfiguration[])configurations[f].Clone());
            configuration = found;
            return error;
        }

        protected ushort Activate(ushort frameReference) { return With(frameReference, f => active = f); }

        protected ushort Deactivate(ushort frameReference) { return With(frameReference, f => { if (active == f) active = null; }); }

        protected void Reset()
        {
            lock (settings)
            {
                settings.Clear();
                configurations.Clear();
                active = null;
            }
        }

        private ushort With(ushort? frameReference, System.Action<ushort> action)
        {
            lock (settings)
            {
                if (!frameReference.HasValue || !configurations.ContainsKey(frameReference.Value)) return UnknownFrameReference;
                action(frameReference.Value);
                return 0;
            }
        }
    }
}
