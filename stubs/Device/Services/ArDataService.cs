// Stand-in for the controller firmware's AR data service (Profinet controller): each configured
// station's AR (user id = place in the configuration plus one), its attributes by name (its
// station name and the AR state the AR management service holds) and its diagnosis data (the
// data of the diagnoses DiagnosisQueryService holds for it); an unknown AR or attribute reads null.
using System.Linq;
using Evlarel.Io.ProfinetStack.Controller.Services;

namespace DeviceStub
{
    public class ArDataService : IArDataService
    {
        private static readonly string[] Attributes = { "StationName", "ArState" };

        private static string Station(ushort arUserId) { return arUserId >= 1 && arUserId <= ProfinetStations.Names.Length ? ProfinetStations.Names[arUserId - 1] : null; }

        public ArInfo[] GetAllArInfo()
        {
            return ProfinetStations.Names.Select((n, i) => new ArInfo { ARUserID = (ushort)(i + 1), StationName = n }).ToArray();
        }

        public string[] GetAllArAttributeNames(ushort arUserId) { return Station(arUserId) == null ? null : (string[])Attributes.Clone(); }

        public ArDataResult GetAttributeValue(ushort arUserId, string attributeName)
        {
            string station = Station(arUserId);
            object value = null;
            if (station != null && attributeName == "StationName") value = station;
            if (station != null && attributeName == "ArState" && Device.Service<IArManagementService>().GetArState(station, out uint state) == 0) value = state;
            return new ArDataResult { Name = attributeName, Value = value };
        }

        public ArDataResult[] GetAttributeValues(ushort arUserId, string[] attributeName) { return attributeName.Select(a => GetAttributeValue(arUserId, a)).ToArray(); }

        public DiagnosticResult[] GetArDiagnosis(ushort[] arUserId)
        {
            DiagnosisQueryService diagnoses = Device.Service<DiagnosisQueryService>();
            lock (diagnoses.Items)
                return arUserId.Select(id => new DiagnosticResult { ARUserID = id,
                    Data = Station(id) == null ? null : diagnoses.Items.Where(d => d.Source.ArUserId == id).SelectMany(d => d.Data).ToArray() }).ToArray();
        }
    }
}
