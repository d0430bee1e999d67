/*
 * Manages redundancy settings through the remoting layer. It reads and sets the redundancy type,
 * asks for a switchover, and reads and sets the SynchronizeRtcEnable flag. Each method builds a
 * fresh tag array, args array and return tag, then calls base.Invoke with its own number from 1 to
 * 5. The calls share no state and need no set order. Every enum here, ErrorCode included, is
 * tagged with a UInt8 element.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Services.Redundancy.Services
{
    public class RedundancyServiceProxy : RemotingProxyBase, IRedundancyService
    {
        #region Methods

        public RedundancyServiceProxy() : base(typeof(IRedundancyService), "Evlarel") { }

        /// <summary>
        /// This parameterless GetType hides object.GetType. Called through a RedundancyServiceProxy
        /// reference, it makes a remote call and returns a RedundancyType. To get the runtime
        /// System.Type, call it through an object reference.
        /// </summary>
        public RedundancyType GetType()
        {
            var inArgTags = new TagInfo[] {
			};
            object[] args = new object[] { };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(RedundancyType), false) {
				ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (RedundancyType)base.Invoke(callMsg, 1).ReturnValue;
        }

        public ErrorCode SetType(RedundancyType value)
        {
            var inArgTags = new TagInfo[] {
				new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(RedundancyType), false) {
					ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, null, false)
				}
			};
            object[] args = new object[] { value };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(ErrorCode), false) {
				ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (ErrorCode)base.Invoke(callMsg, 2).ReturnValue;
        }

        /// <summary>
        /// SwitchOver sends no arguments and only passes back the remote ErrorCode; the proxy does
        /// not check that value itself.
        /// </summary>
        public ErrorCode SwitchOver()
        {
            var inArgTags = new TagInfo[] {
			};
            object[] args = new object[] { };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(ErrorCode), false) {
				ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (ErrorCode)base.Invoke(callMsg, 3).ReturnValue;
        }

        public Boolean GetSynchronizeRtcEnable()
        {
            var inArgTags = new TagInfo[] {
			};
            object[] args = new object[] { };
            var rtnTag = new TagInfo(CoreType.Boolean, AdeMarshalType.None, typeof(Boolean), false);
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (Boolean)base.Invoke(callMsg, 4).ReturnValue;
        }

        /// <summary>
        /// The bool argument is tagged as CoreType.Boolean with no element tag, unlike the enum
        /// slots, which carry a UInt8 ElementTag.
        /// </summary>
        public ErrorCode SetSynchronizeRtcEnable(Boolean value)
        {
            var inArgTags = new TagInfo[] {
				new TagInfo(CoreType.Boolean, AdeMarshalType.None, typeof(Boolean), false)
			};
            object[] args = new object[] { value };
            var rtnTag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(ErrorCode), false) {
				ElementTag = new TagInfo(CoreType.UInt8, AdeMarshalType.None, null, false)
			};
            var callMsg = new CallMessage(inArgTags, args, rtnTag);
            return (ErrorCode)base.Invoke(callMsg, 5).ReturnValue;
        }

        #endregion

    }
}
