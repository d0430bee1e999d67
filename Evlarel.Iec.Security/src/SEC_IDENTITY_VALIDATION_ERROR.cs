/*
 * Lists the 16-bit codes for identity validation results, grouped by high byte into internal,
 * argument and verification failures.
 */
using Iec61131.Engineering.Prototypes.Common;
using Iec61131.Engineering.Prototypes.Types;

namespace Evlarel.Iec.Security
{
	[EnumerationAttribute]
	public enum SEC_IDENTITY_VALIDATION_ERROR : ushort
	{
		/// <summary>
		/// The only value that means success.
		/// </summary>
		None                                  = 0x0000,
		InternalError                         = 0x0100,      // unspefied internal error
		ArgumentExceptionTrustedCerts         = 0x0200,
		ArgumentExceptionUnknownIdentity      = 0x0201,
		VerificationFailureMissingCertificate = 0x1000,
		VerificationFailureCertificateInvalid = 0x1001,
		VerificationFailureKeyMismatch        = 0x1002,
	}
}
