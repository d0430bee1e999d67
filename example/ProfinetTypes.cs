// The PLC program's side: the structures a program declares for the ANY in/outs
// of ADDRESS_TO_ID / ID_TO_ADDRESS (ADDR), RECV_ALARM (AINFO) and GET_MODULE_DIFF_BLOCK
// (MODULE_DIFF_BLOCK), laid out as Internal/Utils.cs checks them. The start names them, e.g.
// ADDR=PN_ADDR or MODULE_DIFF_BLOCK=PN_MODULE_DIFF[2].
using System.Runtime.InteropServices;
using System.Iec61131Lib;

namespace Example
{
    /// <summary>STRING[255]: the header and 255 characters plus the terminator.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 261)]
    public struct PN_STATION_NAME
    {
        [FieldOffset(0)]
        public IecStringEx s;

        /// <summary>
        /// Must run before the string is used, so that its capacity matches the 255 characters
        /// reserved here; PN_DEVICE_ADDR.Init and PN_ADDR.Init reach it through their own Init.
        /// </summary>
        public void Init() { s.maximumLength = 255; }
    }

    public struct PN_DEVICE_ADDR
    {
        public PN_STATION_NAME STATION_NAME;
        public ushort INSTANCE;
        public ushort DEVICE;
        public ushort VENDOR;

        public void Init() { STATION_NAME.Init(); }
    }

    public struct PN_ADDR
    {
        public byte SYSTEM;
        public byte VERSION;
        public PN_DEVICE_ADDR ADDRESS;
        public uint API;
        public ushort SLOT;
        public ushort SUBSLOT;

        /// <summary>
        /// Calling Init on this outermost struct is enough, because it chains down through ADDRESS
        /// to the station name.
        /// </summary>
        public void Init() { ADDRESS.Init(); }
    }

    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct ARRAY_0_15_OF_BYTE
    {
        /// <summary>
        /// Anchor is element 0; the other elements follow it inside the 16 reserved bytes, indexed
        /// from LB through UB inclusive.
        /// </summary>
        [FieldOffset(0)]
        public byte Anchor;
        public const int LB = 0;
        public const int UB = 15;
    }

    /// <summary>
    /// Sequential layout leaves no gaps here: the four ushorts fill bytes 0 to 7, API starts at 8,
    /// and DATA starts at 28, for 44 bytes in all.
    /// </summary>
    public struct PN_ALARM_INFO
    {
        public ushort BLOCK_TYPE;
        public ushort BLOCK_LENGTH;
        public ushort BLOCK_VERSION;
        public ushort ALARM_TYPE;
        public uint API;
        public ushort SLOT;
        public ushort SUBSLOT;
        public uint MODULE_ID;
        public uint SUBMODULE_ID;
        public ushort ALARM_SPECIFIER;
        public ushort USER_STRUCT_ID;
        public ARRAY_0_15_OF_BYTE DATA;
    }

    /// <summary>
    /// Natural alignment pads SUBSLOT and STATE to four bytes each, putting the fields at 0, 4, 8
    /// and 12. That gives the 16 bytes each element of ARRAY_0_1_OF_PN_SUBMODULE_DIFF takes.
    /// </summary>
    public struct PN_SUBMODULE_DIFF
    {
        public uint NODE_ID;
        public ushort SUBSLOT;
        public uint IDENT_NUMBER;
        public ushort STATE;
    }

    /// <summary>Two 16-byte elements.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct ARRAY_0_1_OF_PN_SUBMODULE_DIFF
    {
        /// <summary>
        /// Element 0 sits at offset 0, and element 1 at offset 16, past the end of this field.
        /// </summary>
        [FieldOffset(0)]
        public PN_SUBMODULE_DIFF Anchor;
        public const int LB = 0;
        public const int UB = 1;
    }

    public struct PN_MODULE_DIFF
    {
        public ushort AR_USER_ID;
        public uint ID;
        public ushort SLOT;
        public uint IDENT_NUMBER;
        public ushort STATE;
        public ushort NUM_OF_SUBMODULES;
        public ARRAY_0_1_OF_PN_SUBMODULE_DIFF SUBMODULES;
    }
}
