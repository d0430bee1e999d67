// Stand-in for the remoting library's marshalling descriptions: core types, marshal types,
// tags, call and response messages.
using System;

namespace Ade.CommonRemoting
{
    public enum AdeMarshalType
    {
        None, Undefined, Default, Value, Copied, Utf8, Object, InOnly, VARYING, BlobMarshaling,
        StructMarshaling, SharedByRef, Reference
    }
}

namespace Ade.CommonRemoting.Internal
{
    /// <summary>Core types of the wire description; each group holds every spelling the proxies use.</summary>
    public enum CoreType
    {
        Void = 0, VOID = 0,
        Bool = 1, Boolean = 1, BOOLEAN = 1,
        Byte = 2, BYTE = 2, U1 = 2, UInt8 = 2, Uint8 = 2,
        UInt16 = 3, Uint16 = 3, UINT16 = 3, UI2 = 3, USHORT = 3,
        Int32 = 4, I4 = 4, INT = 4,
        UInt32 = 5, UI4 = 5, UINT = 5,
        UInt64 = 6, ULONG = 6,
        DateTime = 7,
        String = 8, STRING = 8, StringV4 = 8, StringReference = 8,
        Object = 9, ObjectReference = 9, VARANY = 9,
        Struct = 10, Structure = 10, Class = 10, ClassObject = 10, CompositeType = 10, VARSTRUCT = 10, ObjectValue = 10,
        Enum = 11, ENUM = 11, Enumeration = 11,
        Array = 12, ARRAY = 12, VariableArray = 12
    }

    /// <summary>Describes one argument or result slot; out slots are sent as null.</summary>
    public class TagInfo
    {
        public TagInfo(CoreType coreType, AdeMarshalType marshalType, Type type, bool isOut)
        {
            CoreType = coreType;
            MarshalType = marshalType;
            Type = type;
            IsOut = isOut;
        }

        internal CoreType CoreType { get; }
        internal AdeMarshalType MarshalType { get; }
        internal Type Type { get; }
        internal bool IsOut { get; }
        public TagInfo ElementTag { get; set; }
        public int FieldCount { get; set; }
    }

    public class CallMessage
    {
        public CallMessage(TagInfo[] argTags, object[] args, TagInfo returnTag)
        {
            ArgTags = argTags;
            Args = args;
            ReturnTag = returnTag;
        }

        internal TagInfo[] ArgTags { get; }
        internal object[] Args { get; }
        internal TagInfo ReturnTag { get; }
    }

    /// <summary>The return value and every argument slot by position (out slots filled in).</summary>
    public class ResponseMessage
    {
        internal ResponseMessage(object returnValue, object[] outArgs)
        {
            ReturnValue = returnValue;
            OutArgs = outArgs;
        }

        public object ReturnValue { get; }
        public object[] OutArgs { get; }
    }
}

namespace Ade.CommonRemoting.Internal.Commands
{
    /// <summary>The broker's answer for a service: the provider's local TCP port, 0 when not offered.</summary>
    public class IpcServiceInfo
    {
        internal IpcServiceInfo(int localTcpPort)
        {
            LocalTcpPort = localTcpPort;
        }

        public bool IsEmpty { get { return LocalTcpPort == 0; } }
        public int LocalTcpPort { get; }
    }
}

namespace Ade.CommonRemoting.Commons.Core { internal class NamespaceDoc { } }
namespace Ade.CommonRemoting.Commons.Helpers { internal class NamespaceDoc { } }
namespace Ade.CommonRemoting.Commons.Types { internal class NamespaceDoc { } }
