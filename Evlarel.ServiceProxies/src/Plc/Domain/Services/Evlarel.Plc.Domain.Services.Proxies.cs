/*
 * Proxy controlling the PLC lifecycle: Load, Start, Stop and Reset are void calls that each send
 * an async flag, and GetPlcState reads the current state. All five follow the shared pattern: they
 * build tags and arguments, wrap them in a CallMessage and pass it to Invoke with numbers 1 to 5
 * in declaration order. The void calls discard the response.
 */
namespace Evlarel.Plc.Domain.Services
{
    using System;
    using Ade.CommonRemoting;
    using Ade.CommonRemoting.Internal;
    using Ade.CommonRemoting.Services;    
    
    
    public class PlcManagerServiceProxy : RemotingProxyBase, IPlcManagerService
    {
        public PlcManagerServiceProxy() : 
                base(typeof(IPlcManagerService), "Evlarel")
        {
        }
        public void Load(bool async)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Bool, AdeMarshalType.None, typeof(bool), false)};
            object[] args = new object[] {
                    async};
            TagInfo return_tag = new TagInfo(CoreType.Void, AdeMarshalType.None, typeof(void), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            this.Invoke(msg, 1);
        }
        public void Start(PlcStartKind startKind, bool async)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(PlcStartKind), false),
                    new TagInfo(CoreType.Bool, AdeMarshalType.None, typeof(bool), false)};
            // The enum parameter gets an ElementTag naming its underlying type; PlcStartKind is
            // sent as U1, a single unsigned byte.
            param_tags[0].ElementTag = new TagInfo(CoreType.U1, AdeMarshalType.None, null, false);
            object[] args = new object[] {
                    startKind,
                    async};
            TagInfo return_tag = new TagInfo(CoreType.Void, AdeMarshalType.None, typeof(void), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            this.Invoke(msg, 2);
        }
        public void Stop(bool async)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Bool, AdeMarshalType.None, typeof(bool), false)};
            object[] args = new object[] {
                    async};
            TagInfo return_tag = new TagInfo(CoreType.Void, AdeMarshalType.None, typeof(void), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            this.Invoke(msg, 3);
        }
        public void Reset(bool async)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Bool, AdeMarshalType.None, typeof(bool), false)};
            object[] args = new object[] {
                    async};
            TagInfo return_tag = new TagInfo(CoreType.Void, AdeMarshalType.None, typeof(void), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            this.Invoke(msg, 4);
        }
        public PlcState GetPlcState()
        {
            TagInfo[] param_tags = new TagInfo[] {};
            object[] args = new object[] {};
            TagInfo return_tag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(PlcState), false);
            // PlcState comes back as UI4, and the cast to PlcState unboxes ReturnValue, so a null
            // value there would throw NullReferenceException.
            return_tag.ElementTag = new TagInfo(CoreType.UI4, AdeMarshalType.None, null, false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((PlcState)(this.Invoke(msg, 5).ReturnValue));
        }
    }
}
