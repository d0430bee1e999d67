// Stand-in for the controller's licence server (license manager): it holds no licence, so it
// answers every firm, product and feature code with "not licensed".
using Evlarel.System.Lm.Services;

namespace DeviceStub
{
    public class LicenseStatusService : ILicenseStatusService
    {
        public bool GetLicenseStatus(uint firmCode, uint productCode, uint featureCode)
        {
            return false;
        }
    }
}
