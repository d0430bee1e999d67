/*
 * Drives a remote PLC's lifecycle and reads its state. Each method builds TagInfo descriptions for
 * its arguments and return value, wraps them with the values in a CallMessage and passes it to the
 * base Invoke with its own index from 1 to 7. The void methods discard the response. GetPlcState
 * is the only method that reads a return value.
 */
using Ade.CommonRemoting;
using Ade.CommonRemoting.Internal;
using Ade.CommonRemoting.Services;

namespace Evlarel.Plc.Domain.Services
{
    /// <summary>
    /// The base receives only IPlcManagerService2, yet the class also lists IPlcManagerService.
    /// Calls made through either interface reach these same implicitly implemented methods and
    /// their indices.
    /// </summary>
    public class PlcManagerService2Proxy : RemotingProxyBase, IPlcManagerService2, IPlcManagerService
    {

        public PlcManagerService2Proxy()
            : base(typeof(IPlcManagerService2), "Evlarel")
        {}

        #region InvokeMembers
        public void Load(bool @async)
        {
            // A bool travels as a BOOLEAN tag with no element tag. Load, Stop, Reset and Change
            // share this one-argument shape and differ only in the index they pass to Invoke (1,
            // 3, 4 and 6).
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.BOOLEAN,AdeMarshalType.Default,typeof(bool),false)};
			object[] inArgs = new object[]{@async};
            // The VOID return tag with typeof(void) marks that no return value is expected, so the
            // ResponseMessage from Invoke is not kept.
            TagInfo returnValueTag = new TagInfo(CoreType.VOID, AdeMarshalType.Default, typeof(void), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            base.Invoke(callMessage, 1);
        }
        
        public void Start(PlcStartKind startKind, bool @async)
        {
            // The two tags must sit in the same order as the values in inArgs. PlcStartKind gets a
            // BYTE element tag, unlike the INT used for the enums in the other proxies.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.ENUM,AdeMarshalType.Default,typeof(PlcStartKind),false),new TagInfo(CoreType.BOOLEAN,AdeMarshalType.Default,typeof(bool),false)};
			inArgsTags[0].ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			object[] inArgs = new object[]{startKind, @async};
            TagInfo returnValueTag = new TagInfo(CoreType.VOID, AdeMarshalType.Default, typeof(void), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            // Restart builds exactly these tags, so index 2 here and 7 there are what distinguish
            // a start from a restart.
            base.Invoke(callMessage, 2);
        }
        
        public void Stop(bool @async)
        {
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.BOOLEAN,AdeMarshalType.Default,typeof(bool),false)};
			object[] inArgs = new object[]{@async};
            TagInfo returnValueTag = new TagInfo(CoreType.VOID, AdeMarshalType.Default, typeof(void), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            base.Invoke(callMessage, 3);
        }
        
        public void Reset(bool @async)
        {
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.BOOLEAN,AdeMarshalType.Default,typeof(bool),false)};
			object[] inArgs = new object[]{@async};
            TagInfo returnValueTag = new TagInfo(CoreType.VOID, AdeMarshalType.Default, typeof(void), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            base.Invoke(callMessage, 4);
        }
        
        public PlcState GetPlcState()
        {
            // A call without arguments passes empty arrays rather than null, which keeps the tag
            // and value arrays equal in length, at zero.
            TagInfo[] inArgsTags = new TagInfo[]{};
			object[] inArgs = new object[]{};
            TagInfo returnValueTag = new TagInfo(CoreType.ENUM, AdeMarshalType.Default, typeof(PlcState), false);
            // PlcState is tagged with a UINT element, so the state arrives as an unsigned integer
            // before being cast to the enum.
            returnValueTag.ElementTag = new TagInfo(CoreType.UINT,AdeMarshalType.Default,null,false);
			CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            ResponseMessage responseMessage = base.Invoke(callMessage, 5);
            // The unboxing cast throws if the response carries null or a value that cannot be
            // unboxed as PlcState.
            return (PlcState)responseMessage.ReturnValue;
        }

        public void Change(bool @async)
        {
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.BOOLEAN,AdeMarshalType.Default,typeof(bool),false)};
			object[] inArgs = new object[]{@async};
            TagInfo returnValueTag = new TagInfo(CoreType.VOID, AdeMarshalType.Default, typeof(void), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            base.Invoke(callMessage, 6);
        }
        
        public void Restart(PlcStartKind startKind, bool @async)
        {
            // The tags are the same as in Start: an ENUM with a BYTE element, followed by a
            // BOOLEAN.
            TagInfo[] inArgsTags = new TagInfo[]{new TagInfo(CoreType.ENUM,AdeMarshalType.Default,typeof(PlcStartKind),false),new TagInfo(CoreType.BOOLEAN,AdeMarshalType.Default,typeof(bool),false)};
			inArgsTags[0].ElementTag = new TagInfo(CoreType.BYTE,AdeMarshalType.Default,null,false);
			object[] inArgs = new object[]{startKind, @async};
            TagInfo returnValueTag = new TagInfo(CoreType.VOID, AdeMarshalType.Default, typeof(void), false);
            CallMessage callMessage = new CallMessage(inArgsTags, inArgs, returnValueTag);
            base.Invoke(callMessage, 7);
        }
        #endregion
    }

} // Evlarel.Plc.Domain.Services
