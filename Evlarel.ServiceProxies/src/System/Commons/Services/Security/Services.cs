/*
 * Validates a named identity against PEM trusted certificates, returning the error with the
 * subject, its common name and serial number. The error values group by high byte: 0x01 for
 * InternalError, 0x02 for the two argument errors, 0x10 for the three verification failures.
 */
namespace Evlarel.System.Commons.Services.Security
{
	public interface IDeviceIdentityValidatorService
	{
		IdentityValidationResult Validate(string pemTrustedCertificates, string identityName);
	}

	/// <summary>Same values as Evlarel.Iec.Security's SEC_IDENTITY_VALIDATION_ERROR.</summary>
	public enum IdentityValidationError : ushort
	{
		None = 0x0000,
		InternalError = 0x0100,
		ArgumentExceptionTrustedCerts = 0x0200,
		ArgumentExceptionUnknownIdentity = 0x0201,
		VerificationFailureMissingCertificate = 0x1000,
		VerificationFailureCertificateInvalid = 0x1001,
		VerificationFailureKeyMismatch = 0x1002
	}

	public struct IdentityValidationResult
	{
		public IdentityValidationError Error;
		public string Subject;
		public string SubjectCommonName;
		public string SubjectSerialNumber;
	}
}
