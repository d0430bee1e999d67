/*
 * Sends internal errors to the Eclr log and offers debug writers compiled in only under DEBUG,
 * DEB2 or EXTENDED_LOGGING. Without those symbols the calls disappear, argument evaluation
 * included. The Debug writer prefixes each line with the current microsecond tick and the time
 * since the previous Debug line. The object overloads and the Extended writers have empty bodies.
 */
using System;
using System.Diagnostics;
using Eclr;
using System.Iec61131Lib;

namespace Evlarel.Iec.Sockets.Shared
{
	public static class Log
	{
		public static void InternalError(string msg, params object[] args)
		{
			Eclr.Log.Error(msg, args);
		}

		#region Debug

		/// <summary>
		/// Set when the type initializes, so the first delta is measured from then.
		/// </summary>
		private static uint tPrevious = Eclr.Environment.GetMicroTickCount();

		public static class Debug
		{
			[Conditional("DEBUG")]
			public static void WriteLine(Type t, string s, params object[] args)
			{
				string name = (t == null) ? "" : t.ToString();
				// Keeps only the text after the last dot, e.g. Evlarel.Iec.Sockets.IP.CacheFB
				// becomes CacheFB.
				int i = name.LastIndexOf('.');
				if (i != -1) name = name.Substring(i + 1);
				string txt = ((name.Length == 0) ? "" : name + ": ") + String.Format(s, args);
				uint tNow = Eclr.Environment.GetMicroTickCount();								// cur. time in us
				// uint subtraction stays correct across tick rollover, e.g. tNow 5 and tPrevious
				// 4294967290 give 11.
				txt = String.Format("{0} ({1}) {2}", tNow, tNow - Log.tPrevious, txt);
				System.Console.WriteLine(txt);
				Eclr.Log.Info(txt);
				Log.tPrevious = tNow;															// revised tPrevious
			}

			[Conditional("DEBUG")]
			public static void WriteLine(object o, string s, params object[] args) { }
		}
		#endregion

		#region Debug2
		public static class Debug2
		{
			[Conditional("DEB2")]
			public static void WriteLine(Type t, string s, params object[] args)
			{
				string name = (t == null) ? "" : t.ToString();
				int i = name.LastIndexOf('.');
				if (i != -1) name = name.Substring(i + 1);
				Eclr.Log.Info(((name.Length == 0) ? "" : name + ": ") + String.Format(s, args));
			}

			[Conditional("DEB2")]
			public static void WriteLine(object o, string s, params object[] args) { }
		}
		#endregion

		#region Extended

		public static class Extended
		{
			[Conditional("EXTENDED_LOGGING")]
			public static void WriteLine(Type t, string s, params object[] args) { }

			[Conditional("EXTENDED_LOGGING")]
			public static void WriteLine(object o, string s, params object[] args) { }
		}
		#endregion
	}
}
