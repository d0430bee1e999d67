// Stand-in for the engineering SDK's prototype attributes (Iec61131.Engineering.*): markers the
// engineering tool reads from metadata; the example host reads Input/Output/InOut/Initialization/
// Execution/Function to drive a block as the runtime does.
using System;

namespace Iec61131.Engineering.Prototypes
{
    [AttributeUsage(AttributeTargets.All)] public class FunctionBlockAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class FunctionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class NotOverridableAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class StructureAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class EnumerationAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class UserAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class ConstructionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class InitializationAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class ExecutionAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class InputAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class OutputAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.All)] public class InOutAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public class StringAttribute : Attribute
    {
        public StringAttribute(int length) { Length = length; }
        public int Length { get; }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class DataTypeAttribute : Attribute
    {
        public DataTypeAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Iec61131.Engineering.Hardware.SharedMemory
{
    /// <summary>Maps a static class onto a read-only system memory block (id, size in bytes).</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ReadOnlySystemMemoryAttribute : Attribute
    {
        public ReadOnlySystemMemoryAttribute(int id, int size) { Id = id; Size = size; }
        public int Id { get; }
        public int Size { get; }
    }
}

// Namespaces the parts import without using anything from them.
namespace Iec61131 { internal class NamespaceDoc { } }
namespace Iec61131.Engineering { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Common { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Methods { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Pragmas { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Types { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Variables { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Runtime { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Functions { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Conversions { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Attributes { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Framework { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Properties { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Prototypes.Constants { internal class NamespaceDoc { } }
namespace Iec61131.Engineering.Profile.ApplicationProfile.Options.Global { internal class NamespaceDoc { } }
namespace IEC61131_3.Runtime { internal class NamespaceDoc { } }
namespace System.Iec61131Lib.IecDateTime { internal class NamespaceDoc { } }
