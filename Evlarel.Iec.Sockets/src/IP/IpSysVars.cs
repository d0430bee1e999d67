/*
 * Reads and adjusts the active-socket counter held in the shared system variable area.
 */
using Evlarel.Iec.Sockets.Shared;

namespace Evlarel.Iec.Sockets.IP
{
	public static class IpSysVars
	{
		public static ushort ActiveSocketCount
		{
			get { return IP_FBs.SysVar.SysMem.sysVar.ActiveSocketCount; }
		}

		internal static void ActiveSocketInc()
		{
			IP_FBs.SysVar.SysMem.sysVar.ActiveSocketCount++;
		}

		/// <summary>
		/// At zero it logs an internal error instead of letting the ushort wrap to 65535.
		/// </summary>
		internal static void ActiveSocketDec()
		{
			if (IP_FBs.SysVar.SysMem.sysVar.ActiveSocketCount > 0)
				IP_FBs.SysVar.SysMem.sysVar.ActiveSocketCount--;
			else
				Log.InternalError("decrement of SOCKET_INFO.ActiveCount == 0");
		}
	}
}
