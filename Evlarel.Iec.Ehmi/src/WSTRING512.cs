/*
 * Holds an IecWString at offset 0; Init, ctor and rctor each set capacity 512 and length 0.
 */
using System.Runtime.InteropServices;
using System.Iec61131Lib;

#pragma warning disable 1591

namespace Evlarel.Iec.Ehmi
{
    [StructLayout(LayoutKind.Explicit, Size=1030)]
	public struct WSTRING512
	{
		[FieldOffset(0)]
		public IecWString s;
		
		/// <summary>
		/// Unlike ctor and rctor, this first calls the string's own Empty, then sets capacity and
		/// length.
		/// </summary>
		public void Empty()
		{
			s.Empty();
			s.m_cap = 512;
			s.m_len = 0;
		}
		
		public void Init()
		{
			this.Empty();
		}
		
		public void ctor()
		{
			s.m_cap = 512;
			s.m_len = 0;
		}
		public void rctor()
		{
			s.m_cap = 512;
			s.m_len = 0;
		}
		
		public override string ToString()
		{
			return s.ToString();
		}
    }
}
#pragma warning restore 1591
