/*
 * Forwards four text lookups, each taking a language string, to a remote service registered under
 * ITextLookupService. Each method lists TagInfo descriptions for its arguments in parameter order
 * and puts the values in a matching object array. It sends them in a CallMessage through the
 * inherited Invoke, using its own number from 1 to 4, and casts the ReturnValue. A null result is
 * returned as null. These four methods have the same tags, field counts and numbers as the first
 * four in TextLookupService2Proxy.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.ProfinetStack.Controller.Services
{
    public class TextLookupServiceProxy : Ade.CommonRemoting.Services.RemotingProxyBase, ITextLookupService
    {
        public TextLookupServiceProxy() : base(typeof(ITextLookupService), "Evlarel") {}

        /// <summary>
        /// The arUserID argument is sent with a UInt16 tag and the language argument with an
        /// AdeMarshalType.Object string tag. DeviceIdentityInfo is expected back with a FieldCount
        /// of 5.
        /// </summary>
        public DeviceIdentityInfo GetDeviceIdentityInfo(UInt16 arUserID, string language)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
                new TagInfo(CoreType.String, AdeMarshalType.Object, typeof(String), false), 
            };
                
            object[] sInitArgs = { arUserID, language };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(DeviceIdentityInfo), false);
            rTag.FieldCount = 5;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 1);

            return (DeviceIdentityInfo)resp.ReturnValue;
        }

        /// <summary>
        /// The nodeID argument is sent as UInt32. NodeIdentityInfo is described with a FieldCount
        /// of 6.
        /// </summary>
        public NodeIdentityInfo GetNodeIdentityInfo(UInt32 nodeID, string language)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt32, 0, typeof(UInt32), false), 
                new TagInfo(CoreType.String, AdeMarshalType.Object, typeof(String), false), 
            };
                
            object[] sInitArgs = { nodeID, language };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(NodeIdentityInfo), false);
            rTag.FieldCount = 6;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 2);

            return (NodeIdentityInfo)resp.ReturnValue;
        }

        /// <summary>
        /// The two UInt16 codes follow nodeID in the same order in both sTags and sInitArgs.
        /// Swapping one without the other would send each value with the wrong position.
        /// </summary>
        public ChannelErrorTypeInfo GetChannelErrorTypeInfo(UInt32 nodeID, UInt16 channelErrorType, UInt16 extChannelErrorType, string language)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt32, 0, typeof(UInt32), false), 
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
                new TagInfo(CoreType.String, AdeMarshalType.Object, typeof(String), false), 
            };
                
            object[] sInitArgs = { nodeID, channelErrorType, extChannelErrorType, language };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(ChannelErrorTypeInfo), false);
            rTag.FieldCount = 4;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 3);

            return (ChannelErrorTypeInfo)resp.ReturnValue;
        }

        /// <summary>
        /// ChannelProcessAlarmReasonInfo, like ChannelErrorTypeInfo, is declared with a FieldCount
        /// of 4. Number 4 is the last number used by this class.
        /// </summary>
        public ChannelProcessAlarmReasonInfo GetChannelProcessAlarmReasonInfo(UInt32 nodeID, UInt16 reason, UInt16 extReason, string language)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt32, 0, typeof(UInt32), false), 
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
                new TagInfo(CoreType.UInt16, 0, typeof(UInt16), false), 
                new TagInfo(CoreType.String, AdeMarshalType.Object, typeof(String), false), 
            };
                
            object[] sInitArgs = { nodeID, reason, extReason, language };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(ChannelProcessAlarmReasonInfo), false);
            rTag.FieldCount = 4;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            ResponseMessage resp = Invoke(call, 4);

            return (ChannelProcessAlarmReasonInfo)resp.ReturnValue;
        }
    }
}
