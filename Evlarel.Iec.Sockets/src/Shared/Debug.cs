/*
 * Provides an Assert whose calls the compiler removes unless DEBUG is defined.
 */
using System.Diagnostics;

namespace Evlarel.Iec.Sockets.Shared
{
	public static class Debug
	{
		[Conditional("DEBUG")]
		public static void Assert(bool condition, string message)
		{
		}
	}
}
