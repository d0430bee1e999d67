using System.Runtime.InteropServices;
using System.Iec61131Lib;

namespace Evlarel.Iec.Security
{
	/// <summary>
	/// STRING[8192]: room for a bundle of PEM certificates (SEC_TA4PLCNEXT_2ND_GEN's has 5714
	/// characters); header, characters and terminator in 8198 bytes.
	/// </summary>
	[StructLayout(LayoutKind.Explicit, Size = 8198)]
	public struct SEC_PEM_CERTIFICATES
	{
		[FieldOffset(0)]
		public IecStringEx s;

		public void Init()
		{
			s.maximumLength = 8192;
		}

		public override string ToString()
		{
			return s.ToString();
		}
	}

	/// <summary>STRING[512] for a certificate subject: 518 bytes.</summary>
	[StructLayout(LayoutKind.Explicit, Size = 518)]
	public struct SEC_SUBJECT_STRING
	{
		[FieldOffset(0)]
		public IecStringEx s;

		public void Init()
		{
			s.maximumLength = 512;
		}
	}
}
