/*
 * Sixteen-bit status codes for the TLS socket layer: errors span 0xC001 to 0xFFFF, NoError is
 * zero, and 0x8000 to 0x8005 mark progress or requests.
 */
namespace Evlarel.Iec.Sockets.TLS_2
{
    public enum StatusCodes : ushort
    {
		/// <summary>
		/// Shares 0xC001 with SocketCreateFailed, as Errors_End shares 0xFFFF with SslError, so
		/// both bounds are themselves error codes.
		/// </summary>
		Errors_Start = 0xC001,

		SocketCreateFailed = 0xC001,
		WrongIpFormat = 0xC002,
		ConnectionFailed = 0xC100,
		ReceiveFailed = 0xC101,
		SendFailed = 0xC102,
		BindFailed = 0xC103,
		ListenFailed = 0xC104,
		AcceptFailed = 0xC105,
		TlsInconsistentSendRecv = 0xC150,
		TooManyOpenSockets = 0xC201,
		WouldBlock = 0xC202,
		InvalidDataSize = 0xC204,
		AddressAlreadyInUse = 0xC205,
		AddressNotAvailable = 0xC206,
		ConnectionAborted = 0xC207,
		ConnectionReset = 0xC208,
        NotConnected = 0xC210,
        SocketError = 0xC212,
        ConnectionRefused = 0xC213,
        InvalidTlsArgument = 0xC214,
        NetworkDown = 0xC224,
        NetworkUnreachable = 0xC225,
        NetworkReset = 0xC226,
        SocketAlreadyClosed = 0xC228,
        Timeout = 0xC229,
        HostDown = 0xC22A,
        HostUnreachable = 0xC22B,
		SslError = 0xFFFF,

		Errors_End = 0xFFFF,

		NoError=0x0000,

        /// <summary>
        /// These lie below Errors_Start, so they fall outside the error range.
        /// </summary>
        Connecting = 0x8000,
        Listen = 0x8001,

		// server replies on receiving connect
		RejectClient = 0x8002,

		ContinueSending = 0x8003,
		ContinueReceiving = 0x8004,

        IllegalTlsStop = 0x8005,
	}
}
