/*
 * Sends string-resource reads and writes across the remoting layer. Each method builds one TagInfo
 * per parameter and one for the ErrorCode result, pairs the tags with an args array of the same
 * length and order, and passes the CallMessage to base.Invoke. Method number 1 is the read and 2
 * is the write. The two calls share no state and can run in any order.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Services.Ehmi.Services
{
    /// <summary>
    /// Forwards IStringLocalizationService calls. Strings use StringV4 tags with marshal type Default in
    /// every slot.
    /// </summary>
    public class StringLocalizationServiceProxy : RemotingProxyBase, IStringLocalizationService
    {
        #region Methods

        public StringLocalizationServiceProxy() : base(typeof(IStringLocalizationService), "Evlarel") { }

        public ErrorCode GetStringResource(string languageId, string id, out string text)
        {
            // The third tag is the only one with true as its last flag, and it sits in the slot of
            // the out parameter text.
            var inArgTags = new TagInfo[] {
				new TagInfo(CoreType.StringV4, AdeMarshalType.Default, typeof(string), false),
				new TagInfo(CoreType.StringV4, AdeMarshalType.Default, typeof(string), false),
				new TagInfo(CoreType.StringV4, AdeMarshalType.Default, typeof(string), true)
			};
            // The null fills the out slot so that args stays the same length as inArgTags.
            object[] args = new object[] { languageId, id, null };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(ErrorCode), false) {
				ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            ResponseMessage res = base.Invoke(callMsg, 1);
            // OutArgs is indexed by the parameter's position in args, so text is read from index
            // 2, not index 0.
            text = (string)((Array)res.OutArgs).GetValue(2);
            return (ErrorCode)res.ReturnValue;
        }

        public ErrorCode SetStringResource(string languageId, string id, string text)
        {
            var inArgTags = new TagInfo[] {
				new TagInfo(CoreType.StringV4, AdeMarshalType.Default, typeof(string), false),
				new TagInfo(CoreType.StringV4, AdeMarshalType.Default, typeof(string), false),
				new TagInfo(CoreType.StringV4, AdeMarshalType.Default, typeof(string), false)
			};
            object[] args = new object[] { languageId, id, text };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(ErrorCode), false) {
				ElementTag = new TagInfo(CoreType.Int32, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (ErrorCode)base.Invoke(callMsg, 2).ReturnValue;
        }

        #endregion

    }
}
