/*
 * Function block front end for a TLS connection: it owns a TLS_SOCKET_IMPL, registers it in
 * CacheFB on its first execution to get the handle that receiving blocks use to find it, and hands
 * each cycle to the impl's __Process with itself as argument. The finalizer cleans the impl up and
 * removes its cache entry.
 */
using Evlarel.Iec.Sockets.Shared;
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Methods;
using Iec61131.Engineering.Prototypes.Pragmas;
using Iec61131.Engineering.Prototypes.Types;
using Iec61131.Engineering.Prototypes.Variables;
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Diag = global::Evlarel.Iec.Sockets.Shared.Diag;

namespace Evlarel.Iec.Sockets.TLS
{
    [FunctionBlock, NotOverridable]
    public class TLS_SOCKET : TlsSocketFB
    {
        public TLS_SOCKET()
        {
            BIND_IP.ctor();
            DEST_IP.ctor();
            impl = new TLS_SOCKET_IMPL();
            CONNECT_INFO.ctor();
        }

        /// <summary>
        /// Runs on garbage collection; handle 0 means the impl was never registered, so there is no
        /// cache entry to remove.
        /// </summary>
        ~TLS_SOCKET()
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

        [Input]
        public bool ACTIVATE;
        [Input]
        public bool IS_SRV;
        [Input]
        public System.Iec61131Lib.IecString80 BIND_IP;
        [Input]
        public ushort BIND_PORT;
        [Input]
        public System.Iec61131Lib.IecString80 DEST_IP;
        [Input]
        public ushort DEST_PORT;
        [Input]
        public ConnectInfo CONNECT_INFO;
        [Input]
        public bool START_TLS;
        [Output, DataType("DWORD")]
        public int HANDLE;
        [Output]
        public bool ACTIVE;
        [Output]
        public bool BUSY;
        [Output]
        public bool ERROR;
        [Output, DataType("WORD")]
        public Shared.Diag.Status STATUS;
        [Output]
        public UInt16 USED_PORT;

        public string GetInternalState()
        {
            return impl.current_state.ToString();
        }

        [Initialization]
        public void __Init()
        {

        }

        [Execution]
        public void __Process()
        {
            // Registration waits for the first execution, so HANDLE stays 0 until the block has
            // run once.
            if (handle == 0)
            {
                handle = CacheFB.Instance.Add(impl);
                HANDLE = handle;
                impl.handle = handle;
            }
            impl.__Process(this);
            // Written again after the impl runs, so the output ends each cycle equal to the
            // registered handle.
            HANDLE = handle;
        }

        internal TLS_SOCKET_IMPL impl
        {
            get;
            private set;
        }

        // internal state variables
        internal int handle
        {
            get;
            private set;
        }

        /// <summary>
        /// Declared new, so only code using a TLS_SOCKET reference also updates the ACTIVE output;
        /// access through the base type sets base.Active alone.
        /// </summary>
        internal new bool Active
        {
            get { return base.Active; }
            set
            {
                base.Active = value;
                ACTIVE = value;
            }
        }
    }
}
