/*
 * Holds an IecStringEx at offset 0; Init sets its maximumLength to 1024, so call it before the
 * string is used.
 */
using System.Runtime.InteropServices;
using System.Iec61131Lib;

#pragma warning disable 1591

namespace Evlarel.Iec.Ehmi
{
    [StructLayout(LayoutKind.Explicit, Size = 1030)]	
	public struct STRING1024 
	{
		[FieldOffset(0)]
		public IecStringEx s;

		public void Init() 
		{
			s.maximumLength = 1024;
		}
    }
}
#pragma warning restore 1591
