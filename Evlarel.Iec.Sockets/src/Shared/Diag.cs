/*
 * Turns internal result codes and socket exceptions into the Status values reported to callers.
 * Codes below 0xd000 pass through unchanged as Status, while the numbered variants from 0xd000 up
 * collapse onto one Status each through CodeStatusMap. SocketException error codes go through
 * SocketErrStatusMap instead. Both tables are searched with Array.BinarySearch and custom
 * comparers, so each must stay sorted ascending by its key. Status values 0x8000 to 0x8fff are
 * progress states and 0xc000 to 0xcfff are errors.
 */
using System;
using System.Net.Sockets;
using System.Iec61131Lib;

namespace Evlarel.Iec.Sockets.Shared
{
	public static class Diag
	{
		/// <summary>
		/// True for Status.OK (0) or any progress status in 0x8000..0x8fff. Mapped success codes
		/// such as OK_Tcp_Sent arrive here already turned into 0.
		/// </summary>
		internal static bool IsOK(Status status)
		{
			return (ushort)status == 0 || IsStatus(status);
		}

		public static bool IsError(Status status)
		{
			uint code = (ushort)status;
			return (code >= 0xc000 && code <= 0xcfff);	//0xc000 .. 0xcfff
		}

		internal static bool IsStatus(Status status)
		{
			uint code = (ushort)status;
			return (code >= 0x8000 && code <= 0x8fff);	//0x8000 .. 0x8fff
		}

		//convert exception SocketErrorCode if exists,
		//otherwise return 0
		public static int GetSocketError(Exception ee)
		{
			// Returns 0 for null and for exceptions that are not SocketException.
			int code = 0;
			if ((ee != null) && (ee is SocketException)) code = (int)(ee as SocketException).SocketErrorCode;
			return code;
		}

		/// <summary>
		/// Sets status and code together and leaves any stored exception as it is.
		/// </summary>
		internal static void SetCode(ref Result result, Code c)						//convert Code -> Status
		{
			result.status = CodeToStatus(c);
			result.code = c;
		}

		/// <summary>
		/// Builds a Result from an optional exception and a code. An FbException is unwrapped by
		/// recursion, and the recursive call replaces everything set before. For example,
		/// FbException(E_Wrong_IP, FormatException) gives code E_Wrong_IP, ee = the FormatException
		/// and status 0xc002. A SocketException takes precedence over the code, and the code is
		/// used only when its error is not in the table.
		/// </summary>
		internal static void SetResult(out Result result, Exception ee, Code code)
		{
			// Result_OK is the all-default struct: status OK, code OK, ee null.
			result = Result_OK;													//convert Code -> Status + Exception
			result.ee = ee;
			result.code = code;
			if ((ee != null) && ee is FbException) {
				FbException fe = ee as FbException;
				SetResult(out result, fe.InnerException, fe.code);
			} else if ((ee != null) && (ee is SocketException)) {
				// Example: SocketError.WouldBlock (10035) becomes Status.E_WouldBlock (0xc202)
				// whatever code was passed.
				int err = (int)(ee as SocketException).SocketErrorCode;
				result.status = SocketErrorToStatus(err, code);
			} else {
				result.status = CodeToStatus(code);
			}
		}

		/// <summary>
		/// For connection set-up: an exception with no mapped socket error reports E_Connect.
		/// </summary>
		internal static void SetResult(out Result result, Exception ee)
		{
			SetResult(out result, ee, Code.E_Connect);
		}

		internal static void SetResult(out Result result, Code code)
		{
			SetResult(out result, null, code);
		}

		/// <summary>
		/// One row of CodeStatusMap: the _end member of a code family and the single Status the
		/// whole family reports.
		/// </summary>
		private struct CS
		{
			internal Code code;
			internal Status status;

			internal CS(Code c, Status s)
			{
				code = c;
				status = s;
			}
		}

		private class IComparerCode : System.Collections.IComparer
		{
			/// <summary>
			/// Array.BinarySearch passes the table row as x and the searched value as y, and the
			/// casts depend on that order.
			/// </summary>
			int System.Collections.IComparer.Compare(object x, object y)
			{
				Code xx = ((CS)x).code;
				Code yy = (Code)y;
				return ((ushort)xx < (ushort)yy) ? -1 : (xx == yy) ? 0 : 1;
			}
		}

		//
		// BinarySearch
		//
		// CodeStatusMap[i].code < code     i = index to left end
		// CodeStatusMap[i].code == code    i = index in the	 middle
		// CodeStatusMap[i].code > code		i = index to right end
		//
		private static System.Collections.IComparer IComparer_Code
		{
			get
			{
				// Created on first use and then reused for every search.
				if (cmp_code == null) cmp_code = new IComparerCode();
				return cmp_code;
			}
		}

		// rv:	OK, or error status
		internal static Status CodeToStatus(Code code)
		{
			Status status;

			// For example, E_Connect 0xc100 becomes Status.E_Connect 0xc100.
			if ((ushort)code < (ushort)Code.code_Map_Begin) status = (Status)code;	// no mapping; value ranges overlap

			else {
				int index = Array.BinarySearch(CodeStatusMap, code, IComparer_Code);
				// ~index is the insertion point, the index of the first larger key.
				if (index < 0) index = ~index;									// not found but index is where it would be
				if (index < CodeStatusMap.Length)
					status = CodeStatusMap[index].status;							// found
				else {
					Log.InternalError("unmapped Code - " + code.ToString());
					status = (Status)code;
				}
			}
			return status;
		}

		/// <summary>
		/// One row of SocketErrStatusMap: a SocketError numeric value and its Status. The rows are
		/// kept in ascending SocketError value order, from SocketError (-1) up to NoData, which the
		/// binary search needs.
		/// </summary>
		private struct SES		//SocketErrStatus
		{
			internal int socket_err;
			internal Status status;

			internal SES(int err, Status s)
			{
				socket_err = err;
				status = s;
			}
		}

		private class IComparerSES : System.Collections.IComparer
		{
			/// <summary>
			/// As with IComparerCode, x is the table row and y is the boxed int being searched for.
			/// </summary>
			int System.Collections.IComparer.Compare(object x, object y)
			{
				int xx = ((SES)x).socket_err;
				int yy = (int)y;
				return (xx < yy) ? -1 : (xx == yy) ? 0 : 1;
			}
		}

		//
		// BinarySearch
		//
		// SocketErrStatusMap[i].err < err     i = index to left end
		// SocketErrStatusMap[i].err == err    i = index in the	 middle
		// SocketErrStatusMap[i].err > err		i = index to right end
		//
		private static System.Collections.IComparer IComparer_SES
		{
			get
			{
				if (cmp_SES == null) cmp_SES = new IComparerSES();
				return cmp_SES;
			}
		}

		/// <summary>
		/// Only an exact match counts here; an unknown socket error falls back to the status of the
		/// original code and is logged.
		/// </summary>
		private static Status SocketErrorToStatus(int err, Code originalCode)
		{
			Status status = Status.OK;

			int index = Array.BinarySearch(SocketErrStatusMap, err, IComparer_SES);
			if (index >= 0 && index < SocketErrStatusMap.Length)
				status = SocketErrStatusMap[index].status;						// found
			else {
				status = CodeToStatus(originalCode);
				Log.InternalError("unmapped socket error = {0}, code = {1} ", err.ToString(), originalCode.ToString());
			}

			return status;
		}

		/// <summary>
		/// Carries a Code with an optional inner exception; the message is the code name, and
		/// Diag.SetResult unwraps it back into code and cause.
		/// </summary>
		internal class FbException : Exception
		{
			internal FbException(Code code, Exception inner)
				: base(code.ToString(), inner)
			{
				this.code = code;
			}

			internal FbException(Code code) : this(code, null) { }

			internal Code code { get; private set; }
		}

		/// <summary>
		/// Internal result codes. Values below 0xd000 equal their Status counterparts. Each family
		/// from 0xd000 up ends in an _end member that is its CodeStatusMap key. e_Begin and
		/// E_UnitTestError share 0xc000, as do code_Map_Begin and E_CreateSocketError0 at 0xd000.
		/// </summary>
		public enum Code : ushort
		{
			OK = 0x0000,
			S_TryConnect = 0x8000,
			S_Listen = 0x8001,
			S_Reject = 0x8002,
			S_ContinueSending = 0x8003,
			S_ContinueReceiving = 0x8004,
			e_Begin = 0xc000,
			E_UnitTestError = 0xc000,
			E_CreateSocketError = 0xc001,
			E_Wrong_IP = 0xc002,
			e_OutOfMemory = 0xc003,
			E_Connect = 0xc100,
			E_Receive = 0xc101,
			E_Send = 0xc102,
			E_Bind = 0xc103,
			E_Listen = 0xc104,
			E_Accept = 0xc105,
			E_TlsInconsistent = 0xc150,
			E_TlsStart = 0xc151,
			code_Map_Begin = 0xd000,
			E_CreateSocketError0 = 0xd000,
			E_CreateSocketError1 = 0xd001,
			E_CreateSocketError2 = 0xd002,
			E_CreateSocketError_end = 0xd003,
			E_NotConnected0 = 0xd010,
			E_NotConnected1 = 0xd011,
			E_NotConnected2 = 0xd012,
			E_NotConnected3 = 0xd013,
			E_NotConnected4 = 0xd014,
			E_NotConnected5 = 0xd015,
			E_NotConnected_end = 0xd016,
			E_MessageSize0 = 0xd020,
			E_MessageSize1 = 0xd021,
			E_MessageSize2 = 0xd022,
			E_MessageSize3 = 0xd023,
			E_MessageSize4 = 0xd024,
			E_MessageSize5 = 0xd025,
			E_MessageSize_end = 0xd026,
			E_Listen0 = 0xd030,
			E_Listen_end = 0xd031,
			E_Receive0 = 0xd040,
			E_Receive_end = 0xd041,
			E_Send0 = 0xd050,
			E_Send_end = 0xd051,
			E_TlsStart0 = 0xd060,
			E_TlsStart_end = 0xd061,
			E_TlsInconsistent0 = 0xd070,
			E_TlsInconsistent1 = 0xd071,
			E_TlsInconsistent_end = 0xd072,
			E_OutOfMemory0 = 0xd080,
			E_OutOfMemory1 = 0xd081,
			E_OutOfMemory2 = 0xd082,
			E_OutOfMemory3 = 0xd083,
			E_OutOfMemory_end = 0xd084,
			OK_Tcp_IsConnected = 0xe000,
			OK_Tcp_Sent = 0xe010,
			OK_Tcp_SendEnd = 0xe011,
			OK_Tpc_RcvDisabled = 0xe020,
			OK_Tpc_RcvInit = 0xe021,
			OK_Tcp_Received = 0xe022,
			OK_Udp_Sent = 0xe110,
			OK_Udp_SendEnd = 0xe111,
			OK_Udp_RcvInit = 0xe120,
			OK_end = 0xe121,
			S_Listen0 = 0xf000,
			S_Listen_end = 0xf001,
			S_ContinueSending0 = 0xf010,
			S_ContinueSending_end = 0xf011,
		}

		/// <summary>
		/// What an operation reports: the caller-facing status, the internal code it came from, and
		/// the exception, if any.
		/// </summary>
		public struct Result
		{
			public Status status;
			public Code code;
			public Exception ee;
		}

		/// <summary>
		/// Caller-facing statuses; 0xc200 to 0xc2ff holds translations of SocketError values.
		/// </summary>
		public enum Status : ushort
		{
			OK = 0x0000,
			S_TryConnect = 0x8000,
			S_Listen = 0x8001,
			S_Reject = 0x8002,
			S_ContinueSending = 0x8003,
			S_ContinueReceiving = 0x8004,
			e_Begin = 0xc000,
			E_UnitTestError = 0xc000,
			E_CreateSocketError = 0xc001,
			E_Wrong_IP = 0xc002,
			E_OutOfMemory = 0xc003,
			E_Connect = 0xc100,
			E_Receive = 0xc101,
			E_Send = 0xc102,
			E_Bind = 0xc103,
			E_Listen = 0xc104,
			E_Accept = 0xc105,
			E_TlsInconsistent = 0xc150,
			E_TlsStart = 0xc151,
			e_System_Net_Sockets_SocketError_begin = 0xc200,
			E_TooManyOpenSockets = 0xc201,
			E_WouldBlock = 0xc202,
			E_AlreadyInProgress = 0xc203,
			E_MessageSize = 0xc204,
			E_AddressAlreadyInUse = 0xc205,
			E_AddressNotAvailable = 0xc206,
			E_ConnectionAborted = 0xc207,
			E_ConnectionReset = 0xc208,
			E_IsConnected = 0xc209,
			E_NotConnected = 0xc210,
			E_HostNotFound = 0xc211,
			E_SocketError = 0xc212,
			E_ConnectionRefused = 0xc213,
			E_InvalidArgument = 0xc214,
			E_InProgress = 0xc215,
			E_OperationAborted = 0xc216,
			E_IOPending = 0xc217,
			E_Interrupted = 0xc218,
			E_AccessDenied = 0xc219,
			E_Fault = 0xc21a,
			E_NotSocket = 0xc21b,
			E_DestinationAddressRequired = 0xc21c,
			E_ProtocolOption = 0xc21d,
			E_ProtocolType = 0xc21e,
			E_ProtocolNotSupported = 0xc21f,
			E_SocketNotSupported = 0xc220,
			E_OperationNotSupported = 0xc221,
			E_ProtocolFamilyNotSupported = 0xc222,
			E_AddressFamilyNotSupported = 0xc223,
			E_NetworkDown = 0xc224,
			E_NetworkUnreachable = 0xc225,
			E_NetworkReset = 0xc226,
			E_NoBufferSpaceAvailable = 0xc227,
			E_Shutdown = 0xc228,
			E_TimedOut = 0xc229,
			E_HostDown = 0xc22a,
			E_HostUnreachable = 0xc22b,
			E_ProcessLimit = 0xc22c,
			E_SystemNotReady = 0xc22d,
			E_VersionNotSupported = 0xc22e,
			E_NotInitialized = 0xc22f,
			E_Disconnecting = 0xc230,
			E_TypeNotFound = 0xc231,
			E_TryAgain = 0xc232,
			E_NoRecovery = 0xc233,
			E_NoData = 0xc234,
			e_System_Net_Sockets_SocketError_end = 0xc2ff,
		}

		public static readonly Result Result_OK = new Result();
		private static IComparerCode cmp_code;
		private static IComparerSES cmp_SES;

		/// <summary>
		/// The keys must stay ascending; a new code family needs its _end row inserted in numeric
		/// order, or BinarySearch will miss it.
		/// </summary>
		private static CS[] CodeStatusMap = new CS[]
		{
			new CS(Code.E_CreateSocketError_end,		Status.E_CreateSocketError),
			new CS(Code.E_NotConnected_end,				Status.E_NotConnected),
			new CS(Code.E_MessageSize_end,				Status.E_MessageSize),
			new CS(Code.E_Listen_end,					Status.E_Listen),
			new CS(Code.E_Receive_end,				    Status.E_Receive),
			new CS(Code.E_Send_end,						Status.E_Send),
			new CS(Code.E_TlsStart_end,				    Status.E_TlsStart),
			new CS(Code.E_TlsInconsistent_end,			Status.E_TlsInconsistent),
			new CS(Code.E_OutOfMemory_end,				Status.E_OutOfMemory),
			new CS(Code.OK_end,							Status.OK),
			new CS(Code.S_Listen_end,					Status.S_Listen),
			new CS(Code.S_ContinueSending_end,			Status.S_ContinueSending),
		};

		//
		// SocketErrStatusMap
		//
		// Exceptions throughout using Socket::
		//
		private static SES[] SocketErrStatusMap = new SES[]
		{
			new SES((int)SocketError.SocketError,				Status.E_SocketError),
			new SES((int)SocketError.OperationAborted,			Status.E_OperationAborted),
			new SES((int)SocketError.IOPending,					Status.E_IOPending),
			new SES((int)SocketError.Interrupted,				Status.E_Interrupted),
			new SES((int)SocketError.AccessDenied,				Status.E_AccessDenied),
			new SES((int)SocketError.Fault,						Status.E_Fault),
			new SES((int)SocketError.InvalidArgument,			Status.E_InvalidArgument),
			new SES((int)SocketError.TooManyOpenSockets,		Status.E_TooManyOpenSockets),
			new SES((int)SocketError.WouldBlock,				Status.E_WouldBlock),
			new SES((int)SocketError.InProgress,				Status.E_InProgress),
			new SES((int)SocketError.AlreadyInProgress,			Status.E_AlreadyInProgress),
			new SES((int)SocketError.NotSocket,					Status.E_NotSocket),
			new SES((int)SocketError.DestinationAddressRequired,Status.E_DestinationAddressRequired),
			new SES((int)SocketError.MessageSize,				Status.E_MessageSize),
			new SES((int)SocketError.ProtocolType,				Status.E_ProtocolType),
			new SES((int)SocketError.ProtocolOption,			Status.E_ProtocolOption),
			new SES((int)SocketError.ProtocolNotSupported,		Status.E_ProtocolNotSupported),
			new SES((int)SocketError.SocketNotSupported,		Status.E_SocketNotSupported),
			new SES((int)SocketError.OperationNotSupported,		Status.E_OperationNotSupported),
			new SES((int)SocketError.ProtocolFamilyNotSupported, Status.E_ProtocolFamilyNotSupported),
			new SES((int)SocketError.AddressFamilyNotSupported, Status.E_AddressFamilyNotSupported),
			new SES((int)SocketError.AddressAlreadyInUse,		Status.E_AddressAlreadyInUse),
			new SES((int)SocketError.AddressNotAvailable,		Status.E_AddressNotAvailable),
			new SES((int)SocketError.NetworkDown,				Status.E_NetworkDown),
			new SES((int)SocketError.NetworkUnreachable,		Status.E_NetworkUnreachable),
			new SES((int)SocketError.NetworkReset,				Status.E_NetworkReset),
			new SES((int)SocketError.ConnectionAborted,			Status.E_ConnectionAborted),
			new SES((int)SocketError.ConnectionReset,			Status.E_ConnectionReset),
			new SES((int)SocketError.NoBufferSpaceAvailable,	Status.E_NoBufferSpaceAvailable),
			new SES((int)SocketError.IsConnected,				Status.E_IsConnected),
			new SES((int)SocketError.NotConnected,				Status.E_NotConnected),
			new SES((int)SocketError.Shutdown,					Status.E_Shutdown),
			new SES((int)SocketError.TimedOut,					Status.E_TimedOut),
			new SES((int)SocketError.ConnectionRefused,			Status.E_ConnectionRefused),
			new SES((int)SocketError.HostDown,					Status.E_HostDown),
			new SES((int)SocketError.HostUnreachable,			Status.E_HostUnreachable),
			new SES((int)SocketError.ProcessLimit,				Status.E_ProcessLimit),
			new SES((int)SocketError.SystemNotReady,			Status.E_SystemNotReady),
			new SES((int)SocketError.VersionNotSupported,		Status.E_VersionNotSupported),
			new SES((int)SocketError.NotInitialized,			Status.E_NotInitialized),
			new SES((int)SocketError.Disconnecting,				Status.E_Disconnecting),
			new SES((int)SocketError.TypeNotFound,				Status.E_TypeNotFound),
			new SES((int)SocketError.HostNotFound,				Status.E_HostNotFound),
			new SES((int)SocketError.TryAgain,					Status.E_TryAgain),
			new SES((int)SocketError.NoRecovery,				Status.E_NoRecovery),
			new SES((int)SocketError.NoData,					Status.E_NoData),
		};
	}
}
