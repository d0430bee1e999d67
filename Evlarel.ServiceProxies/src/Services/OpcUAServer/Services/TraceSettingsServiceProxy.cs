/*
 * Reads and sets a TraceLevel value through the remoting layer, using method number 1 for the read
 * and 2 for the write. In both directions the TraceLevel enum is tagged with a UInt8 element.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Services.OpcUAServer.Services
{
    public class TraceSettingsServiceProxy : RemotingProxyBase, ITraceSettingsService
    {
        #region Methods

        public TraceSettingsServiceProxy() : base(typeof(ITraceSettingsService), "Evlarel") { }

        public TraceLevel GetServerTraceLevel()
        {
            // An empty tag array and an empty args array are still built, because CallMessage
            // takes both even when the method has no parameters.
            var inArgTags = new TagInfo[] {
			};
            object[] args = new object[] { };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(TraceLevel), false) {
				ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (TraceLevel)base.Invoke(callMsg, 1).ReturnValue;
        }

        public Boolean SetServerTraceLevel(TraceLevel level)
        {
            var inArgTags = new TagInfo[] {
				new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(TraceLevel), false) {
					ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, null, false)
				}
			};
            object[] args = new object[] { level };
            var rtnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.None, typeof(Boolean), false);
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            // The reply is unboxed straight to Boolean, so a null ReturnValue throws
            // NullReferenceException and a non-bool value throws InvalidCastException.
            return (Boolean)base.Invoke(callMsg, 2).ReturnValue;
        }

        #endregion

    }
}
