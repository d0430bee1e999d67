/*
 * Forwards text lookups to a remote service: device identity, node identity, channel error type,
 * process alarm reason and USI diagnosis detail. Each call takes a language string. Every method
 * describes its arguments and return value with TagInfo, sends a CallMessage through the inherited
 * Invoke with its own number from 1 to 5, and casts the ReturnValue. The class implements both
 * ITextLookupService2 and ITextLookupService, but only ITextLookupService2 is passed to the base
 * constructor. Methods 1 to 4 match TextLookupServiceProxy in their tags, field counts and
 * numbers, so any change to one set has to be copied to the other.
 */
using System;
using Ade.CommonRemoting;
using Ade.CommonRemoting.Services;
using Ade.CommonRemoting.Internal;

namespace Evlarel.Io.ProfinetStack.Controller.Services
{
    public class TextLookupService2Proxy : Ade.CommonRemoting.Services.RemotingProxyBase, ITextLookupService2, ITextLookupService
    {
        public TextLookupService2Proxy() : base(typeof(ITextLookupService2), "Evlarel") {}

        /// <summary>
        /// The string tag in each method here uses AdeMarshalType.Object. The numeric tags pass 0
        /// instead.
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
        /// NodeIdentityInfo is declared with a FieldCount of 6, and DeviceIdentityInfo above with
        /// 5. These counts repeat in TextLookupServiceProxy.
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
        /// Four arguments are sent in parameter order: the UInt32 node, two UInt16 codes and the
        /// language. The tags and sInitArgs must list them in that same order.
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
        /// This method has the same argument layout as GetChannelErrorTypeInfo and differs only in
        /// its return type and its number, which is 4.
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

        /// <summary>
        /// This method is the only one that passes a class argument. UsiDiagnosisInformation is
        /// described with a FieldCount of 3, and the returned UsiDiagnosisDetailInformation also
        /// has a FieldCount of 3.
        /// </summary>
        public UsiDiagnosisDetailInformation GetUsiDiagnosisInfo(UInt32 nodeID, UsiDiagnosisInformation usiDiagnosis, string language)
        {
            TagInfo[] sTags = 
            {
                new TagInfo(CoreType.UInt32, 0, typeof(UInt32), false), 
                new TagInfo(CoreType.Class, 0, typeof(UsiDiagnosisInformation), false) { FieldCount = 3 }, 
                new TagInfo(CoreType.String, AdeMarshalType.Object, typeof(String), false), 
            };
                
            object[] sInitArgs = { nodeID, usiDiagnosis, language };

            TagInfo rTag = new TagInfo(CoreType.Class, 0, typeof(UsiDiagnosisDetailInformation), false);
            rTag.FieldCount = 3;

            CallMessage call = new CallMessage(sTags, sInitArgs, rTag);

            // Number 5 is used only by this class. TextLookupServiceProxy stops at 4.
            ResponseMessage resp = Invoke(call, 5);

            return (UsiDiagnosisDetailInformation)resp.ReturnValue;
        }
    }
}
