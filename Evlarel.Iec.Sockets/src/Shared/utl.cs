/*
 * Helpers shared by the socket blocks. They parse IP text into IPAddress and match endpoints
 * against optional filters. They read address and port and write dotted IPv4 text straight into
 * IEC string buffers. They also copy bytes between managed arrays and IEC values through raw
 * pointers.
 */
using System;
using System.Net;
using System.Iec61131Lib;

namespace Evlarel.Iec.Sockets.Shared
{
	public static class utl
	{
		/// <summary>
		/// Any parse failure is rethrown as FbException(E_Wrong_IP), which Diag.SetResult turns
		/// into status E_Wrong_IP.
		/// </summary>
		internal static IPAddress GetIpAddress(string ip_address)
		{
			try {
				return IPAddress.Parse(ip_address);
			} catch (Exception ee) {
				throw new Diag.FbException(Diag.Code.E_Wrong_IP, ee);
			}
		}

		/// <summary>
		/// Port 0 and empty ip act as wildcards; e.g. port 502 with ip "" fits any address on port
		/// 502. The address is compared as the text IPAddress.ToString produces.
		/// </summary>
		internal static bool IsFit(IPEndPoint ep, string ip, int port)
		{
			bool fit = true;
			if (port != 0 && ep.Port != port) fit = false;
			else if (ip.Length != 0 && ep.Address.ToString() != ip) fit = false;
			return fit;
		}

		/// <summary>
		/// Endpoints that are not IPEndPoint never fit.
		/// </summary>
		internal static bool IsFit(EndPoint ep, string ip, int port)
		{
			bool fit = false;
			if (ep is IPEndPoint) fit = IsFit((IPEndPoint)ep, ip, port);
			return fit;
		}

		/// <summary>
		/// Returns an empty string for null or non-IP endpoints.
		/// </summary>
		internal static string GetIP(EndPoint ep)
		{
			string ip = string.Empty;
			if ((ep != null) && (ep is IPEndPoint))
				ip = ((IPEndPoint)ep).Address.ToString();
			return ip;
		}

		/// <summary>
		/// Writes the first four address bytes as dotted decimal; ipAddress is left unchanged for
		/// null or non-IP endpoints.
		/// </summary>
		internal static void GetIP(EndPoint endPoint, ref IecString80 ipAddress)
		{
			if ((endPoint != null) && (endPoint is IPEndPoint)) {
				byte[] ip = ((IPEndPoint)endPoint).Address.GetAddressBytes();
				IpToIecString(ref ipAddress.s, ip[0], ip[1], ip[2], ip[3]);
			}
		}
		private static unsafe bool IpToIecString(ref IecStringEx outstring, byte ip1, byte ip2, byte ip3, byte ip4)
		{
			if (outstring.maximumLength < 15) return false;	// overflow: "XXX.XXX.XXX.XXX"

			byte* p = outstring.GetIecString();
			byte* px = p;

			px = Uint0_999ToString(px, ip1); *px++ = 0x2e;
			px = Uint0_999ToString(px, ip2); *px++ = 0x2e;
			px = Uint0_999ToString(px, ip3); *px++ = 0x2e;
			px = Uint0_999ToString(px, ip4); *px = 0x00;

			// The length counts characters up to the terminator, not including it.
			outstring.currentLength = (short)(px - p);

			return true;
		}

		private static unsafe bool IpToIecString(ref IecStringEx outstring, int ip1, int ip2, int ip3, int ip4)
		{
			if (outstring.maximumLength < 16) return false;	// overflow: "-XXX.-XXX.-XXX.-XXX"

			sbyte* p = (sbyte*)outstring.GetIecString();
			sbyte* px = p;

			px = Int0_999ToString(px, ip1); *px++ = 0x2e;
			px = Int0_999ToString(px, ip2); *px++ = 0x2e;
			px = Int0_999ToString(px, ip3); *px++ = 0x2e;
			px = Int0_999ToString(px, ip4); *px = 0x00;

			outstring.currentLength = (short)(px - p);

			return true;
		}


		/// <summary>
		/// Digits that were never set stay 0x00 and are skipped, while a computed zero is 0x30 and
		/// is written, so only leading zeros are dropped. E.g. 205 gives "205", 7 gives "7", and 0
		/// gives "0" through the default ones digit. Values above 999 write nothing and return p
		/// unchanged.
		/// </summary>
		private static unsafe byte* Uint0_999ToString(byte* p, uint value)
		{
			if (value > 999) return p;

			byte ones = 0x30;
			byte hundreds = 0x00;
			byte tens = 0x00;

			if (value > 0) {
				ones = (byte)(0x30 + (value % 10)); value /= 10;
			}
			if (value > 0) {
				tens = (byte)(0x30 + (value % 10)); value /= 10;
			}
			if (value > 0) {
				hundreds = (byte)(0x30 + (value % 10)); value /= 10;
			}

			if (hundreds != 0x00) *p++ = hundreds;
			if (tens != 0x00) *p++ = tens;
			*p++ = ones;

			return p;
		}

		private static unsafe sbyte* Int0_999ToString(sbyte* p, int value)
		{
			if (value > 99) {
				*p++ = (sbyte)(0x30 + value / 100);
				value %= 100;
			}
			if (value > 9) {
				*p++ = (sbyte)(0x30 + value / 10);
				value %= 10;
			}
			*p++ = (sbyte)(0x30 + value);
			return p;
		}

		/// <summary>
		/// Reads every second byte of the first 32, so at most 16 characters, and shows letters and
		/// digits as they are and anything else as a dot. E.g. "ABCD" with count 4 gives "AC". Any
		/// exception, such as start+i past the array, gives a "bytesss[count]" summary instead.
		/// </summary>
		public static string InfoString(byte[] bytes, bool hex, int start, int count)
		{
			string s = string.Empty;
			if (count > 0) {
				try {
					for (int i = 0; i < count && i < 32; i += 2) {
						char x = (char)bytes[start + i];
						if (char.IsLetterOrDigit(x)) s += x;
						else s += '.';
					}
				} catch (Exception) {
					s = string.Format("bytesss[{0}]", count);
				}
			}
			return s;
		}

		public static string InfoString(byte[] bytes)
		{
			return InfoString(bytes, false, 0, bytes.Length);
		}

		/// <summary>
		/// Returns -1 for null or non-IP endpoints.
		/// </summary>
		internal static int GetPort(EndPoint ep)
		{
			int port = -1;
			if ((ep != null) && (ep is IPEndPoint))
				port = ((IPEndPoint)ep).Port;
			return port;
		}

		/// <summary>
		/// Decodes exactly length bytes as UTF-8.
		/// </summary>
		public static unsafe string BytesToString(byte* data, int length)
		{
			return new string((sbyte*)data, 0, length, System.Text.Encoding.UTF8);
		}

		/// <summary>
		/// Pins bytes so its address stays fixed while Eclr.Helper.Copy handles len bytes.
		/// </summary>
		public static unsafe void CopyTo(ref Any data, int len, byte[] bytes)
		{
			fixed (byte* array = bytes)
				Eclr.Helper.Copy(array, data.pValue, (uint)len);
		}

		public static unsafe string ToString(ref IecStringEx data)
		{
			return new string((sbyte*)data.GetIecString(), 0, data.currentLength);
		}

		public static string ToString(ref IecString80 data)
		{
			return ToString(ref data.s);
		}

		/// <summary>
		/// Cuts to the destination's capacity first, e.g. a 100-character string into capacity 80
		/// keeps its first 80.
		/// </summary>
		public static void Copy(string s, ref IecString80 Dst)
		{
			if (s.Length > Dst.s.maximumLength)	// limit to max. size
				s = s.Substring(0, Dst.s.maximumLength);
			IecStringEx.Copy(s, ref Dst.s, false);
		}

		/// <summary>
		/// Both sides are bounds-checked before the raw copy. E.g. src length 10, offset 4 and len
		/// 8 need 12 bytes and throw IndexOutOfRangeException.
		/// </summary>
		internal static unsafe void Copy(int len, byte[] src, int src_offset, ref Any dst, int dst_offset)
		{
			if (src.Length < src_offset + len || dst.nLength < dst_offset + len)
				throw new IndexOutOfRangeException();

			fixed (byte* array = src)
				Eclr.Helper.Copy(((byte*)dst.pValue) + dst_offset, array + src_offset, (uint)len);
		}

		internal static void Copy(int len, byte[] src, ref Any Dst)
		{
			Copy(len, src, 0, ref Dst, 0);
		}

		/// <summary>
		/// The same offset applies to source and destination.
		/// </summary>
		internal static void Copy(int len, int offset, byte[] src, ref Any Dst)
		{
			Copy(len, src, offset, ref Dst, offset);
		}

		/// <summary>
		/// Copies the shorter of the two lengths; the rest of dst is left untouched.
		/// </summary>
		public static void Copy(byte[] src, byte[] dst)
		{
			for (int i = 0; i < src.Length && i < dst.Length; i++)
				dst[i] = src[i];
		}
	}
}
