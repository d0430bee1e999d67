/*
 * Sends a validation request with two strings, a PEM certificate text and an identity name, to a
 * remote IDeviceIdentityValidatorService and returns the IdentityValidationResult it gets back. It
 * is the only call in this proxy, numbered 1.
 */
namespace Evlarel.System.Commons.Services.Security
{
	public class DeviceIdentityValidatorServiceProxy : global::Ade.CommonRemoting.Services.RemotingProxyBase, global::Evlarel.System.Commons.Services.Security.IDeviceIdentityValidatorService
	{
		public DeviceIdentityValidatorServiceProxy() : base(typeof(global::Evlarel.System.Commons.Services.Security.IDeviceIdentityValidatorService), "Evlarel")
		{
		}

		public global::Evlarel.System.Commons.Services.Security.IdentityValidationResult Validate(string pemTrustedCertificates, string identityName)
		{
			// Both strings are tagged as string references marshalled by reference, in the same
			// order as the values below.
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.StringReference, global::Ade.CommonRemoting.AdeMarshalType.Reference, typeof(string), false) };
			object[] mParameterValues = new object[2];
			mParameterValues[0] = pemTrustedCertificates;
			mParameterValues[1] = identityName;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.ObjectValue, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(global::Evlarel.System.Commons.Services.Security.IdentityValidationResult), false);
			// The result is tagged as an object passed by value, and its tag records a count of
			// four fields.
			mReturnValueTag.FieldCount = 4;
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// The cast expects ReturnValue to already be an IdentityValidationResult; any other
			// type throws InvalidCastException.
			return (global::Evlarel.System.Commons.Services.Security.IdentityValidationResult)this.Invoke(callMessage, 1).ReturnValue;
		}

	}
}
