/*
 * Asks a remote ILicenseStatusService whether a license is present for a given firm, product and
 * feature code, and returns the answer as a bool. It is the only call in this proxy, numbered 1.
 */
namespace Evlarel.System.Lm.Services
{
	public class LicenseStatusServiceProxy : global::Ade.CommonRemoting.Services.RemotingProxyBase, global::Evlarel.System.Lm.Services.ILicenseStatusService
	{
		public LicenseStatusServiceProxy() : base(typeof(global::Evlarel.System.Lm.Services.ILicenseStatusService), "Evlarel")
		{
		}

		public bool GetLicenseStatus(uint firmCode, uint productCode, uint featureCode)
		{
			// All three codes are tagged as UInt32 values marshalled by value, in the order firm,
			// product, feature; the values array below must follow the same order.
			global::Ade.CommonRemoting.Internal.TagInfo[] mParameterTags = new global::Ade.CommonRemoting.Internal.TagInfo[] { new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false), new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.UInt32, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(uint), false) };
			object[] mParameterValues = new object[3];
			mParameterValues[0] = firmCode;
			mParameterValues[1] = productCode;
			mParameterValues[2] = featureCode;
			global::Ade.CommonRemoting.Internal.TagInfo mReturnValueTag = new global::Ade.CommonRemoting.Internal.TagInfo(global::Ade.CommonRemoting.Internal.CoreType.Boolean, global::Ade.CommonRemoting.AdeMarshalType.Value, typeof(bool), false);
			global::Ade.CommonRemoting.Internal.CallMessage callMessage = new global::Ade.CommonRemoting.Internal.CallMessage(mParameterTags, mParameterValues, mReturnValueTag);
			// ReturnValue is unboxed to bool, so a null or non-bool result throws instead of
			// returning false.
			return (bool)this.Invoke(callMessage, 1).ReturnValue;
		}

	}
}
