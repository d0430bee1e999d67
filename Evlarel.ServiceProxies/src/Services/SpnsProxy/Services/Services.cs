/*
 * Exchanges raw request and response bytes, and starts and polls a firmware update.
 */
namespace Evlarel.Services.SpnsProxy.Services
{
	public interface ISpnsService
	{
		void Invoke(byte[] request, out byte[] response);
		void StartSpnsFirmwareUpdate(uint options);
		SpnsFWUpdateStatus GetSpnsFirmwareUpdateStatus();
	}

	public enum SpnsFWUpdateStatus { }
}
