using System;

namespace Evlarel.Iec.Sockets.TLS
{
	/// <summary>
	/// Members carry no explicit values, so inserting a member renumbers every later state.
	/// </summary>
	enum State
    {
        Ready,
        /// <summary>
        /// Single argument structures has been saved.
        /// </summary>
        Prepare,

        Connecting,
        Connected,

        Listen,
        /// <summary>
        /// Client has been accepted. Shall it be rejected it was accepted
        /// by mistake.
        /// </summary>
        Accepted,

        /// <summary>
        /// Starting state of tls initialization.
        /// </summary>
        InitializingTls,

        /// <summary>
        /// Last state before Closing in the declared order.
        /// </summary>
        ConfirmTlsError,

        Closing,
	}
}
