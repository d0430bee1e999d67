/*
 * Declares an empty function block type derived from ServiceFB.
 */
using System.Iec61131Lib;
using Evlarel.Iec.Sockets.Shared;

namespace Evlarel.Iec.Sockets.TLS
{
	internal class Socket_Impl: Eclr.Pcos.ServiceFB
	{
	}
}
