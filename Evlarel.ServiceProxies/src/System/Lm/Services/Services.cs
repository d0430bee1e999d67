/*
 * Returns a bool license status for a firm, product and feature code.
 */
namespace Evlarel.System.Lm.Services
{
	public interface ILicenseStatusService
	{
		bool GetLicenseStatus(uint firmCode, uint productCode, uint featureCode);
	}
}
