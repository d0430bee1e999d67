/*
 * Links a TCP socket function block to its implementation object and to the handle that other
 * blocks use to find it. On the first execution, the TCP_SOCKET_IMPL created in the constructor is
 * added to CacheFB and the returned handle is kept. Every execution then passes the block itself
 * to the implementation and publishes HANDLE again. The finalizer cleans up the implementation and
 * removes the handle from the cache.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using Iec61131.Engineering.Prototypes.Variables;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Runtime;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131;
using Iec61131.Engineering.Prototypes.Pragmas;

using System.Iec61131Lib;

using Diag = Evlarel.Iec.Sockets.Shared.Diag;

namespace Evlarel.Iec.Sockets.IP
{
    [FunctionBlock, NotOverridable]
    public class TCP_SOCKET : IpSocketFB
    {

        [Input]
        public bool ACTIVATE;

        [Input]
        public bool IS_SRV;

        [Input]
        public IecString80 BIND_IP;

        [Input]
        public UInt16 BIND_PORT;

        [Input]
        public IecString80 DEST_IP;

        [Input]
        public UInt16 DEST_PORT;


        [Output, DataType("DWORD")]
        public int HANDLE;

        [Output]
        public bool ACTIVE;

        [Output]
        public bool BUSY;

        [Output]
        public bool ERROR;

        [Output, DataType("WORD")]
        public Diag.Status STATUS;

        [Output]
        public UInt16 USED_PORT;

        internal TCP_SOCKET_IMPL impl { get; private set; }
        internal int handle { get; private set; }

        /// <summary>
        /// Setting Active updates the base flag and the ACTIVE output together, so the two stay in
        /// step.
        /// </summary>
        internal new bool Active
        {
            get
            {
                return base.Active;
            }
            set
            {
                base.Active = value;
                ACTIVE = value;
            }
        }

        public TCP_SOCKET()
        {
            BIND_IP.ctor();
            DEST_IP.ctor();
            impl = new TCP_SOCKET_IMPL();
        }

        ~TCP_SOCKET()
        {
            if (impl != null)
            {
                impl.cleanup();
                if (handle != 0 && CacheFB.Instance != null)
                {
                    CacheFB.Instance.Remove(handle);
                }
            }
        }

        [Initialization]
        public void __Init()
        {
        }

        [Execution]
        public void __Process()
        {
            // A handle of 0 means the block is not yet registered, so registration happens once,
            // on the first cycle.
            if (handle == 0)
            {
                handle = CacheFB.Instance.Add(impl);
                HANDLE = handle;
            }

            impl.__Process(this);
            // Writing HANDLE again after processing restores it if the output was changed during
            // impl.__Process.
            HANDLE = handle;
        }
    }
}
