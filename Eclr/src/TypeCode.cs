/*
 * Numbers the categories of a managed type, from primitives through string, pointer, struct, class
 * and object; codes 1, 16 and 19 to 27 are unassigned.
 */
namespace Eclr
{
    [Managed]
    public enum TypeCode
    {
        Empty = 0,

        Boolean = 2,
        Char = 3,
        SByte = 4,
        Byte = 5,

        Int16 = 6,
        UInt16 = 7,

        Int32 = 8,
        UInt32 = 9,

        Int64 = 10,
        UInt64 = 11,

        Single = 12, // float
        Double = 13,

        String = 14,
        Ptr = 15,
        ValueType = 17, // i.e. a struct type
        ClassType = 18, // in .NET: 'Object'
        Object = 28
    }
}
