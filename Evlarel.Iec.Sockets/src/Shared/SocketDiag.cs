/*
 * Records the last Diag.Result for each handle and source once Enable has been called. Before
 * that, logging does nothing and lookups return Result_OK with false. Keys are "handle,source"
 * strings, so each pair keeps only its latest result.
 */
using System;
using System.Collections.Generic;
using System.Iec61131Lib;

namespace Evlarel.Iec.Sockets.Shared
{
	//
	// SocketDiag
	//
	// Enables a diagnosis for the last failure which has happen after return of Process()
	// Use after Process().Error()
	//
	public static class SocketDiag
	{
		public enum Source
		{
			Socket,
			Send,
			Receive,
		};

		private static Dictionary<string, Diag.Result> map;

		private static string Key(int handle, Source source)
		{
			return String.Format("{0},{1}", handle, (int)source);
		}

		public static void Enable()
		{
			if (map == null) map = new Dictionary<string, Diag.Result>();
		}

		public static bool Enabled
		{
			get { return map != null; }
		}

		internal static void LogResult(int handle, Source source, ref Diag.Result result)
		{
			if (map != null) map[Key(handle, source)] = result;
		}

		/// <summary>
		/// FB is the Source as an int (0 Socket, 1 Send, 2 Receive) and is cast without a check. A
		/// missing key yields false with a default result, which equals Result_OK.
		/// </summary>
		public static bool GetResult(int handle, int FB, out Diag.Result result)
		{
			bool success = false;
			if (map != null) success = map.TryGetValue(Key(handle, (Source)FB), out result);
			else result = Diag.Result_OK;
			return success;
		}

		public static void Clear(int handle, int FB)
		{
			if (map != null) map.Remove(Key(handle, (Source)FB));
		}
	}
}
