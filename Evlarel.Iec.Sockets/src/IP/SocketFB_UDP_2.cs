/*
 * Holds an active flag and a broadcast flag for a socket block. Changing Active updates a shared
 * count of active sockets kept by IpSysVars, while Broadcast is only stored.
 */
using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Runtime;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131;
using Iec61131.Engineering.Prototypes.Pragmas;

using System.Iec61131Lib;

namespace Evlarel.Iec.Sockets.IP
{
    public class SocketFB_UDP_2
    {
        private bool logical_active;
        private bool logical_Broadcast;

        protected bool Active
        {
            get
            {
                return logical_active;
            }
            set
            {
                // The count changes only on a real transition, so it stays balanced: setting true
                // twice increments once, and each later false decrements once.
                if (logical_active != value)
                {
                    logical_active = value;
                    if (value)
                    {
                        IpSysVars.ActiveSocketInc();
                    }
                    else
                    {
                        IpSysVars.ActiveSocketDec();
                    }
                }
            }
        }

        protected bool Broadcast
        {
            get
            {
                return logical_Broadcast ;
            }
            set
            {
                logical_Broadcast = value;
            }
        }

    }
}
