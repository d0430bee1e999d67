/*
 * Client-side proxies that turn calls on the controller service interfaces into remoting messages
 * handled by RemotingProxyBase. Every method follows the same path. It builds one TagInfo per
 * parameter, giving the core type, marshalling mode, CLR type and whether the value is an out
 * value. It puts the arguments in an object array with null in each out slot and describes the
 * return value with another TagInfo. It wraps all three in a CallMessage and passes it to Invoke
 * with a per-method number. Out values are read from the response's OutArgs at the parameter's own
 * index, and the return value is cast from ReturnValue.
 */
namespace Evlarel.Io.ProfinetStack.Controller.Services
{
    using System;
    using Ade.CommonRemoting;
    using Ade.CommonRemoting.Internal;
    using Ade.CommonRemoting.Services;    
    
    
    /// <summary>
    /// Forwards record reads and writes; both methods use the same tag layout, except that the byte
    /// array is an out value in RecordRead and an input in RecordWrite.
    /// </summary>
    public class AcyclicCommunicationServiceProxy : RemotingProxyBase, IAcyclicCommunicationService
    {
        /// <summary>
        /// Hands the base class the implemented interface type and a fixed name string; every proxy
        /// in these namespaces passes the same string.
        /// </summary>
        public AcyclicCommunicationServiceProxy() : 
                base(typeof(IAcyclicCommunicationService), "Evlarel")
        {
        }
        /// <summary>
        /// recordParam goes out as a Struct tag and the byte buffer comes back as an out Array;
        /// nothing the caller holds in data is sent, because its slot in args is null.
        /// </summary>
        public RecordResult RecordRead(RecordParam recordParam, out byte[] data)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(RecordParam), false),
                    new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(byte[]), true)};
            // Every Struct tag in these proxies gets a FieldCount; RecordWrite uses the same 6 for
            // RecordParam, so the two values are kept alike.
            param_tags[0].FieldCount = 6;
            // Array tags carry their element description in ElementTag; here each element is a U1
            // byte.
            param_tags[1].ElementTag = new TagInfo(CoreType.U1, AdeMarshalType.None, typeof(byte), false);
            // Argument order matches param_tags position for position; the out slot stays null
            // here and its value is taken from the response, not from this array.
            object[] args = new object[] {
                    recordParam,
                    null};
            TagInfo return_tag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(RecordResult), false);
            return_tag.FieldCount = 7;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            // The second argument to Invoke is 1 for the first method of each proxy and counts up
            // in declaration order, so RecordWrite passes 2.
            ResponseMessage res = this.Invoke(msg, 1);
            // OutArgs is cast to object[] and indexed by the out parameter's position, 1; a null
            // buffer in the response passes through the byte[] cast unchanged.
            data = ((byte[])(((object[])(res.OutArgs))[1]));
            return ((RecordResult)(res.ReturnValue));
        }
        /// <summary>
        /// Uses the same tags as RecordRead, except that the array flag is false, so data travels
        /// as an input and no out values are read back.
        /// </summary>
        public RecordResult RecordWrite(RecordParam recordParam, byte[] data)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(RecordParam), false),
                    new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(byte[]), false)};
            param_tags[0].FieldCount = 6;
            param_tags[1].ElementTag = new TagInfo(CoreType.U1, AdeMarshalType.None, typeof(byte), false);
            object[] args = new object[] {
                    recordParam,
                    data};
            TagInfo return_tag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(RecordResult), false);
            return_tag.FieldCount = 7;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            // Only ReturnValue is used; the response object itself is not kept.
            return ((RecordResult)(this.Invoke(msg, 2).ReturnValue));
        }
    }
    
    /// <summary>
    /// Converts between ProfinetAddress structs and uint ids in both directions. Each direction
    /// returns a uint from the service and delivers the converted value through an out parameter at
    /// index 1.
    /// </summary>
    public class AddressConversionServiceProxy : RemotingProxyBase, IAddressConversionService
    {
        public AddressConversionServiceProxy() : 
                base(typeof(IAddressConversionService), "Evlarel")
        {
        }
        /// <summary>
        /// address is sent as a Struct with FieldCount 7, and id comes back as an out UI4. Both the
        /// out id and the return value are unboxed with (uint) casts, which throw
        /// NullReferenceException if the response holds null in either place.
        /// </summary>
        public uint AddressToId(ProfinetAddress address, out uint id)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ProfinetAddress), false),
                    new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), true)};
            param_tags[0].FieldCount = 7;
            object[] args = new object[] {
                    address,
                    null};
            TagInfo return_tag = new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            ResponseMessage res = this.Invoke(msg, 1);
            id = ((uint)(((object[])(res.OutArgs))[1]));
            return ((uint)(res.ReturnValue));
        }
        /// <summary>
        /// Mirrors AddressToId: the uint is the input and the ProfinetAddress struct, again with
        /// FieldCount 7, is the out value; id is boxed into args, as every value-type argument is
        /// on its way into CallMessage.
        /// </summary>
        public uint IdToAddress(uint id, out ProfinetAddress address)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false),
                    new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ProfinetAddress), true)};
            param_tags[1].FieldCount = 7;
            object[] args = new object[] {
                    id,
                    null};
            TagInfo return_tag = new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            ResponseMessage res = this.Invoke(msg, 2);
            address = ((ProfinetAddress)(((object[])(res.OutArgs))[1]));
            return ((uint)(res.ReturnValue));
        }
    }
    
    /// <summary>
    /// Fetches alarm details and switches automatic alarm acknowledgement on or off.
    /// </summary>
    public class AlarmServiceProxy : RemotingProxyBase, IAlarmService
    {
        public AlarmServiceProxy() : 
                base(typeof(IAlarmService), "Evlarel")
        {
        }
        /// <summary>
        /// AlarmInfo is the largest struct described in these proxies, with FieldCount 14; it comes
        /// back as the out value while id is sent as a UI4.
        /// </summary>
        public uint ReceiveAlarm(uint id, out AlarmInfo alarmInfo)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false),
                    new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(AlarmInfo), true)};
            param_tags[1].FieldCount = 14;
            object[] args = new object[] {
                    id,
                    null};
            TagInfo return_tag = new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            ResponseMessage res = this.Invoke(msg, 1);
            alarmInfo = ((AlarmInfo)(((object[])(res.OutArgs))[1]));
            return ((uint)(res.ReturnValue));
        }
        /// <summary>
        /// A void call: the return tag uses CoreType.Void with typeof(void), and the response from
        /// Invoke is discarded.
        /// </summary>
        public void EnableAutoAlarmAcknowledge(bool value)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Bool, AdeMarshalType.None, typeof(bool), false)};
            object[] args = new object[] {
                    value};
            TagInfo return_tag = new TagInfo(CoreType.Void, AdeMarshalType.None, typeof(void), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            this.Invoke(msg, 2);
        }
    }
    
    /// <summary>
    /// Offers single and batch lookups keyed by a ushort arUserId; the batch forms take a ushort
    /// array and return an array of the same struct, with each element tag given FieldCount 2.
    /// </summary>
    public class ArConfigurationServiceProxy : RemotingProxyBase, IArConfigurationService
    {
        public ArConfigurationServiceProxy() : 
                base(typeof(IArConfigurationService), "Evlarel")
        {
        }
        public ArConfiguration GetConfiguration(ushort arUserId)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false)};
            object[] args = new object[] {
                    arUserId};
            TagInfo return_tag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ArConfiguration), false);
            return_tag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ArConfiguration)(this.Invoke(msg, 1).ReturnValue));
        }
        /// <summary>
        /// For an array of structs, FieldCount is set on return_tag.ElementTag rather than on the
        /// Array tag itself.
        /// </summary>
        public ArConfiguration[] GetConfigurations(ushort[] arUserIds)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(ushort[]), false)};
            param_tags[0].ElementTag = new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false);
            object[] args = new object[] {
                    arUserIds};
            TagInfo return_tag = new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(ArConfiguration[]), false);
            return_tag.ElementTag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ArConfiguration), false);
            return_tag.ElementTag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ArConfiguration[])(this.Invoke(msg, 2).ReturnValue));
        }
        /// <summary>
        /// Same shape as GetConfiguration, with ArDifference as the result and 3 passed to Invoke.
        /// </summary>
        public ArDifference GetDifference(ushort arUserId)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false)};
            object[] args = new object[] {
                    arUserId};
            TagInfo return_tag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ArDifference), false);
            return_tag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ArDifference)(this.Invoke(msg, 3).ReturnValue));
        }
        /// <summary>
        /// Batch counterpart of GetDifference, passing 4 to Invoke.
        /// </summary>
        public ArDifference[] GetDifferences(ushort[] arUserIds)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(ushort[]), false)};
            param_tags[0].ElementTag = new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false);
            object[] args = new object[] {
                    arUserIds};
            TagInfo return_tag = new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(ArDifference[]), false);
            return_tag.ElementTag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ArDifference), false);
            return_tag.ElementTag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ArDifference[])(this.Invoke(msg, 4).ReturnValue));
        }
    }
    
    /// <summary>
    /// Reads AR information, attribute names, attribute values and diagnostics.
    /// </summary>
    public class ArDataServiceProxy : RemotingProxyBase, IArDataService
    {
        public ArDataServiceProxy() : 
                base(typeof(IArDataService), "Evlarel")
        {
        }
        /// <summary>
        /// With no parameters, param_tags and args are empty arrays rather than null, so
        /// CallMessage always receives arrays.
        /// </summary>
        public ArInfo[] GetAllArInfo()
        {
            TagInfo[] param_tags = new TagInfo[] {};
            object[] args = new object[] {};
            TagInfo return_tag = new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(ArInfo[]), false);
            return_tag.ElementTag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ArInfo), false);
            return_tag.ElementTag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ArInfo[])(this.Invoke(msg, 1).ReturnValue));
        }
        /// <summary>
        /// String and Object tags use AdeMarshalType.InOnly throughout these proxies, including
        /// String element tags inside arrays; every other tag uses AdeMarshalType.None.
        /// </summary>
        public string[] GetAllArAttributeNames(ushort arUserId)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false)};
            object[] args = new object[] {
                    arUserId};
            TagInfo return_tag = new TagInfo(CoreType.Array, AdeMarshalType.InOnly, typeof(string[]), false);
            return_tag.ElementTag = new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((string[])(this.Invoke(msg, 2).ReturnValue));
        }
        public ArDataResult GetAttributeValue(ushort arUserId, string attributeName)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false),
                    new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false)};
            object[] args = new object[] {
                    arUserId,
                    attributeName};
            TagInfo return_tag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ArDataResult), false);
            return_tag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ArDataResult)(this.Invoke(msg, 3).ReturnValue));
        }
        /// <summary>
        /// attributeName is a string array; it is sent as an InOnly Array with InOnly String
        /// elements, and the results come back as an array of ArDataResult.
        /// </summary>
        public ArDataResult[] GetAttributeValues(ushort arUserId, string[] attributeName)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false),
                    new TagInfo(CoreType.Array, AdeMarshalType.InOnly, typeof(string[]), false)};
            param_tags[1].ElementTag = new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false);
            object[] args = new object[] {
                    arUserId,
                    attributeName};
            TagInfo return_tag = new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(ArDataResult[]), false);
            return_tag.ElementTag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(ArDataResult), false);
            return_tag.ElementTag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((ArDataResult[])(this.Invoke(msg, 4).ReturnValue));
        }
        /// <summary>
        /// arUserId is likewise a ushort array; each DiagnosticResult element tag gets FieldCount
        /// 2.
        /// </summary>
        public DiagnosticResult[] GetArDiagnosis(ushort[] arUserId)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(ushort[]), false)};
            param_tags[0].ElementTag = new TagInfo(CoreType.UI2, AdeMarshalType.None, typeof(ushort), false);
            object[] args = new object[] {
                    arUserId};
            TagInfo return_tag = new TagInfo(CoreType.Array, AdeMarshalType.None, typeof(DiagnosticResult[]), false);
            return_tag.ElementTag = new TagInfo(CoreType.Struct, AdeMarshalType.None, typeof(DiagnosticResult), false);
            return_tag.ElementTag.FieldCount = 2;
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            return ((DiagnosticResult[])(this.Invoke(msg, 5).ReturnValue));
        }
    }
    
    /// <summary>
    /// Queries, starts and stops an AR by station name.
    /// </summary>
    public class ArManagementServiceProxy : RemotingProxyBase, IArManagementService
    {
        public ArManagementServiceProxy() : 
                base(typeof(IArManagementService), "Evlarel")
        {
        }
        /// <summary>
        /// GetArState, StartAr and StopAr build identical tags and argument arrays; only the number
        /// passed to Invoke (1, 2 or 3) tells them apart. Each returns a uint from the service and
        /// the AR state as an out uint, and both are unboxed with (uint) casts.
        /// </summary>
        public uint GetArState(string stationName, out uint arState)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false),
                    new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), true)};
            object[] args = new object[] {
                    stationName,
                    null};
            TagInfo return_tag = new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            ResponseMessage res = this.Invoke(msg, 1);
            arState = ((uint)(((object[])(res.OutArgs))[1]));
            return ((uint)(res.ReturnValue));
        }
        public uint StartAr(string stationName, out uint arState)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false),
                    new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), true)};
            object[] args = new object[] {
                    stationName,
                    null};
            TagInfo return_tag = new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            ResponseMessage res = this.Invoke(msg, 2);
            arState = ((uint)(((object[])(res.OutArgs))[1]));
            return ((uint)(res.ReturnValue));
        }
        public uint StopAr(string stationName, out uint arState)
        {
            TagInfo[] param_tags = new TagInfo[] {
                    new TagInfo(CoreType.String, AdeMarshalType.InOnly, typeof(string), false),
                    new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), true)};
            object[] args = new object[] {
                    stationName,
                    null};
            TagInfo return_tag = new TagInfo(CoreType.UI4, AdeMarshalType.None, typeof(uint), false);
            CallMessage msg = new CallMessage(param_tags, args, return_tag);
            ResponseMessage res = this.Invoke(msg, 3);
            arState = ((uint)(((object[])(res.OutArgs))[1]));
            return ((uint)(res.ReturnValue));
        }
    }
}
