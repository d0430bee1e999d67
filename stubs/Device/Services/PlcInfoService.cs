// Stand-in for the controller firmware's PLC information service: by id 1 the PLC state and by
// id 2 the last start kind (as the PLC manager service holds them), by id 3 the number of
// program loads; an unknown id reads null.
using System;
using Evlarel.Plc.Domain.Services;

namespace DeviceStub
{
    public class PlcInfoService : IPlcInfoService
    {
        public object GetInfo(PlcInfoId identifier)
        {
            PlcManagerService plc = Device.Service<PlcManagerService>();
            lock (plc)
                switch ((int)identifier)
                {
                    case 1: return plc.State;
                    case 2: return plc.StartKind;
                    case 3: return plc.Loads;
                }
            return null;
        }

        public object[] GetInfos(PlcInfoId[] identifiers) { return Array.ConvertAll(identifiers, GetInfo); }
    }
}
