/*
 * Static access to the shared count of active TLS sockets held in the TLS system memory variables.
 */
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;

namespace Evlarel.Iec.Sockets.TLS
{
    public static class TlsSysVars
    {
        public static ushort ActiveTlsSocketCount
        {
            get
            {
                return TLS_FBs.TlsSysVar.TlsSysMem.sysVar.ActiveTlsSocketCount;
            }
        }

        internal static void ActiveTlsSocketInc()
        {
            TLS_FBs.TlsSysVar.TlsSysMem.sysVar.ActiveTlsSocketCount++;
        }

        internal static void ActiveTlsSocketDec()
        {
            // At zero the counter is left unchanged and an internal error is logged instead of
            // wrapping the ushort to 65535.
            if (TLS_FBs.TlsSysVar.TlsSysMem.sysVar.ActiveTlsSocketCount > 0)
            {
                TLS_FBs.TlsSysVar.TlsSysMem.sysVar.ActiveTlsSocketCount--;
            }
            else
            {
                Shared.Log.InternalError("decrement of SysMem.sysVar.ActiveTlsSocketCount == 0");
            }
        }
    }
}
