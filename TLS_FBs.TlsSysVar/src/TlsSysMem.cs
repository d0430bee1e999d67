/*
 * Maps a 32-byte system memory block onto a struct that is read through the static sysVar field.
 */
using System;
using Iec61131.Engineering.Hardware.SharedMemory;
using System.Runtime.InteropServices;


namespace TLS_FBs.TlsSysVar
{
    [ReadOnlySystemMemory(30100, 32)]
    public static class TlsSysMem
    {
        public static TlsSysVar sysVar;
    }


    [StructLayout(LayoutKind.Explicit, Size = 32)]
    public struct TlsSysVar
    {
        /// <summary>
        /// Occupies bytes 0 and 1; bytes 2 to 31 are unmapped.
        /// </summary>
        [FieldOffset(0)]
        public UInt16 ActiveTlsSocketCount;
    }
}
