/*
 * Tracks whether one socket block counts as active and keeps the global active-socket counter in
 * step, changing it only when the flag actually flips, so repeated sets of the same value count
 * once.
 */
namespace Evlarel.Iec.Sockets.IP
{
	public class IpSocketFB
	{
		private bool logical_active;
		protected bool Active //:bool
		{
			get { return logical_active; }
			set {
				if (logical_active != value) {
					logical_active = value;
					if (value) IpSysVars.ActiveSocketInc();
					else IpSysVars.ActiveSocketDec();
				}
			}
		}
	}
}
