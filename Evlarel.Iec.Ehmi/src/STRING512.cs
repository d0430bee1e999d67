/*
 * Holds an IecStringEx at offset 0; Init sets its maximumLength to 512, so call it before use.
 */
using System.Runtime.InteropServices;
using System.Iec61131Lib;

#pragma warning disable 1591

namespace Evlarel.Iec.Ehmi
{
    [StructLayout(LayoutKind.Explicit, Size = 518)]	
	public struct STRING512 
	{
		[FieldOffset(0)]
		public IecStringEx s;

		public void Init() 
		{
			s.maximumLength = 512;
		}
    }
}
#pragma warning restore 1591
