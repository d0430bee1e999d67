/*
 * Forwards PLC information queries to a remote service. Each method describes its arguments and
 * return value as TagInfo trees, packs them with the argument values into a CallMessage, and hands
 * that to the base Invoke with a method index. Both calls return loosely typed values that the
 * caller must cast.
 */
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Plc.Domain.Services
{
    public class PlcInfoServiceProxy : RemotingProxyBase, IPlcInfoService
    {

        public PlcInfoServiceProxy()
            : base(typeof(IPlcInfoService), "Evlarel")
        {}

        #region InvokeMembers
        public object GetInfo(PlcInfoId identifier)
        {
            // The enum argument is tagged as ENUM with an INT element tag, which names the integer
            // type PlcInfoId is carried as.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.ENUM,AdeMarshalType.Default,typeof(PlcInfoId),false)};
			inArgsTags[0].ElementTag = new TagInfo(CoreType.INT,AdeMarshalType.Default,null,false);
			object[] inArgs = new object[]{identifier};
            TagInfo returnValueTag = new TagInfo(CoreType.VARANY, AdeMarshalType.VARYING, typeof(object), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            // Index 1 here and 2 in GetInfos are what tell the two calls apart inside Invoke.
            ResponseMessage responseMessage = base.Invoke(callMessage, 1);
            return responseMessage.ReturnValue;
        }
        
        public object[] GetInfos(PlcInfoId[] identifiers)
        {
            // Three tag levels mirror the nesting PlcInfoId[] to PlcInfoId to int: an ARRAY tag
            // whose element is ENUM, whose own element is INT.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.ARRAY,AdeMarshalType.Default,typeof(PlcInfoId[]),false)};
			inArgsTags[0].ElementTag = new TagInfo(CoreType.ENUM,AdeMarshalType.Default,typeof(PlcInfoId),false);
			inArgsTags[0].ElementTag.ElementTag = new TagInfo(CoreType.INT,AdeMarshalType.Default,null,false);
			object[] inArgs = new object[]{identifiers};
            TagInfo returnValueTag = new TagInfo(CoreType.ARRAY, AdeMarshalType.VARYING, typeof(object[]), false);
            returnValueTag.ElementTag = new TagInfo(CoreType.VARANY,AdeMarshalType.VARYING,typeof(object),false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 2);
            // Each reply element is tagged VARANY, so elements may come back as different types.
            // The cast returns null for a null reply and throws if the value is not an object[].
            return (object[])responseMessage.ReturnValue;
        }
        #endregion

    }

} // Evlarel.Plc.Domain.Services
