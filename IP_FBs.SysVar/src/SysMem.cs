/*
 * Declares a 32-byte system-variable layout and exposes it through one static field, whose class
 * is marked as read-only system memory.
 */
using Iec61131.Engineering.Hardware.SharedMemory;
using System;
using System.Runtime.InteropServices;

namespace IP_FBs.SysVar
{
    [ReadOnlySystemMemoryAttribute(30000, 32)]
    public static class SysMem
    {
        public static SysVar sysVar;
    }

    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct SysVar
    {
        /// <summary>
        /// The count fills bytes 0 and 1; the other 30 bytes of the fixed size have no named field.
        /// </summary>
        [FieldOffset(0)]
        public UInt16 ActiveSocketCount;
    }
}
