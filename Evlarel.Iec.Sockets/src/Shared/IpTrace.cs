/*
 * Keeps, for each channel number, the latest trace text, cut to 80 characters, and how many times
 * that channel has been traced. The map is created on the first Trace call.
 */
using System.Collections.Generic;

namespace Evlarel.Iec.Sockets.Shared
{
	public static class IpTrace
	{
		private class TraceItm
		{
			internal uint num;
			internal string text;
		}

		private static Dictionary<int, TraceItm> trace_map;


		/// <summary>
		/// Returns false and leaves text and num untouched if the channel was never traced.
		/// </summary>
		public static bool GetTrace(int chanel, ref string text, ref uint num)
		{
			bool is_set = false;
			TraceItm itm;
			if (trace_map != null && trace_map.TryGetValue(chanel, out itm)) {
				text = itm.text;
				num = itm.num;
				is_set = true;
			}
			return is_set;
		}

		public static void Trace(string value, int chanel)
		{
			if (trace_map == null) trace_map = new Dictionary<int, TraceItm>();
			TraceItm itm;
			if (trace_map.TryGetValue(chanel, out itm) == false) {
				itm = new TraceItm();
				trace_map.Add(chanel, itm);
			}
			// The count is a uint, so it wraps to 0 after 4294967295 traces.
			itm.num++;
			itm.text = value;
			if (itm.text.Length > 80) itm.text = itm.text.Substring(0, 80);
		}

		public static void Trace(string value)
		{
			Trace(value, 0);
		}
	}
}
