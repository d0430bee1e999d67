/*
 * Proxy for reading and writing named configuration values and for listing the controller and
 * device names. It is built the same way as the other remoting proxies: one tag per parameter, an
 * args array with null out slots, a CallMessage, and an Invoke call numbered by method from 1 to
 * 4.
 */
namespace Evlarel.Io.ProfinetStack.System.Services
{
    using System;
    using Ade.CommonRemoting;
    using Ade.CommonRemoting.Internal;
    using Ade.CommonRemoting.Services;    
    
    
    public class ConfigurationServiceProxy : RemotingProxyBase, IConfigurationService
    {
        public ConfigurationServiceProxy() : 
                base(typeof(IConfigurationService), "Evlarel")
        {
        }
        /// <summary>
        /// value is tagged CoreType.Object, so the tag does not fix its runtime type; it is
        /// assigned from OutArgs[1] without a cast, and the result is cast only to
        /// ConfigurationErrorCode.
        /// </summary>
        public ConfigurationErrorCode Read(string name, out object value)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false),
                    new TagInfo(CoreType.Object, AdeMarshalType.InOnly, typeof(object), true)};
            object[] args = new object[] {
                    name,
                    null};
            // Enum tags carry the underlying integer type in ElementTag, with null as its CLR
            // type; ConfigurationErrorCode is described as I4, and Write repeats the same
            // description.
            TagInfo return_tag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(ConfigurationErrorCode), false);
            return_tag.ElementTag = new TagInfo(CoreType.I4, AdeMarshalType.None, null, false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            ResponseMessage res = this.Invoke(msg, 1);
            value = ((object[])(res.OutArgs))[1];
            return ((ConfigurationErrorCode)(res.ReturnValue));
        }
        public ConfigurationErrorCode Write(string name, object value)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false),
                    new TagInfo(CoreType.Object, AdeMarshalType.InOnly, typeof(object), false)};
            object[] args = new object[] {
                    name,
                    value};
            TagInfo return_tag = new TagInfo(CoreType.Enum, AdeMarshalType.None, typeof(ConfigurationErrorCode), false);
            return_tag.ElementTag = new TagInfo(CoreType.I4, AdeMarshalType.None, null, false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ConfigurationErrorCode)(this.Invoke(msg, 2).ReturnValue));
        }
        /// <summary>
        /// Parameterless calls pass empty tag and argument arrays; the returned string is tagged
        /// InOnly like every other string here.
        /// </summary>
        public string GetControllerName()
        {
            TagInfo[] param_tags = new TagInfo[] {};
            object[] args = new object[] {};
            TagInfo return_tag = new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((string)(this.Invoke(msg, 3).ReturnValue));
        }
        public string[] GetDeviceNames()
        {
            TagInfo[] param_tags = new TagInfo[] {};
            object[] args = new object[] {};
            TagInfo return_tag = new TagInfo(CoreType.Array, AdeMarshalType.InOnly, typeof(string[]), false);
            return_tag.ElementTag = new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((string[])(this.Invoke(msg, 4).ReturnValue));
        }
    }
}
