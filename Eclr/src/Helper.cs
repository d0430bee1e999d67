/*
 * Gathers low-level runtime helpers. It has routines that raise invalid-cast, null-reference,
 * divide-by-zero and index-out-of-range exceptions, and a cast check. It has byte-wise copy, move,
 * fill, compare and clear routines over raw pointers, a date-time text formatter, and a
 * file-existence query that marshals a string to bytes. The memory routines use only
 * caller-supplied pointers and byte counts and allocate nothing, so callers own both ranges and
 * must make them at least size bytes long. DTtoS relies on DTtoS_itoa, which returns the width it
 * wrote so the formatter can advance its cursor.
 */
namespace Eclr
{
    using System;
    using System.Runtime.CompilerServices;

    public static class Helper
    {
        [Managed]
        internal static void ThrowInvalidCastException()
        {
            throw new global::System.InvalidCastException();
        }

        [Managed]
        internal static void ThrowNullReferenceException()
        {
            throw new global::System.NullReferenceException();
        }

        private static object isinst(object o, nuint type)
        {
            return null;
        }

        [SkipLocalRoot]
        [Managed]
        private static object castclass(object o, nuint rtthndl)
        {
            object result;

            if (o == null)
            {
                Type t = TypeInfo.GetTypeFromHandle(rtthndl);

                if (t.IsClass)
                {
                    // Null can be cast to a class type.
                    return null;
                }

                ThrowNullReferenceException();
            }

            result = isinst(o, rtthndl);

            if (result == null)
            {
                ThrowInvalidCastException();
            }

            return result;
        }

        /// <summary>
        /// Copies one byte at a time from low to high addresses, so when the ranges overlap with
        /// dst above src it reads bytes it has already written: with dst = src + 1 and size 3, all
        /// three destination bytes end up equal to the first source byte.
        /// </summary>
        public static unsafe void Copy(
            void                  * dst,
            void                  * src,
            uint    size)
        {
            byte* pDst = (byte*)dst;
            byte* pSrc = (byte*)src;

            for (uint i = 0; i < size; i++)
            {
                *pDst++ = *pSrc++;
            }
        }

        /// <summary>
        /// Copies as if through a temporary buffer, so overlapping ranges keep the source's bytes.
        /// </summary>
        public static unsafe void Move(
            void                  * dst,
            void                  * src,
            uint    size)
        {
            // Passing size as both the destination capacity and the byte count means the capacity
            // check in Buffer.MemoryCopy always passes.
            Buffer.MemoryCopy(src, dst, size, size);
        }

        /// <summary>
        /// Only the low byte of val is stored, so 0x1FF fills with 0xFF; a size of 0 writes
        /// nothing.
        /// </summary>
        public static unsafe void Memset(
            void                  * dst,
            int                     val,
            uint    size)
        {
            byte* pDst = (byte*)dst;

            for (uint i = 0; i < size; i++)
            {
                *pDst++ = (byte)val;
            }
        }

        /// <summary>
        /// Compares bytes as unsigned values and returns the difference at the first mismatch, so
        /// the sign gives the ordering: 0x01 against 0xFF yields -254. Equal ranges and a size of 0
        /// return 0.
        /// </summary>
        public static unsafe int Memcmp(
            void                  * p1,
            void                  * p2,
            uint    size)
        {
            for (uint i = 0; i < size; i++)
            {
                if (((byte*)p1)[i] != ((byte*)p2)[i])
                {
                    return ((byte*)p1)[i] - ((byte*)p2)[i];
                }
            }

            return 0;
        }

        /// <summary>
        /// Writes zero to each of the size bytes starting at dst, one byte at a time, the same
        /// result as Memset with val 0.
        /// </summary>
        public static unsafe void Clear(
            void                  * dst,
            nuint    size)
        {
            byte* pDst = (byte*)dst;

            for (uint i = 0; i < (uint)size; i++)
            {
                *pDst++ = 0;
            }
        }

        [Managed]
        [SkipLocalRoot]
        internal static void div0()
        {
            throw new DivideByZeroException();
        }

        [Managed]
        [SkipLocalRoot]
        public static void bound()
        {
            throw new IndexOutOfRangeException();
        }

        [Managed]
        [SkipLocalRoot]
        private static void nullref()
        {
            throw new NullReferenceException();
        }

        [Managed]
        private static unsafe void exthrow(object ex)
        {
            // Forwards to exthrow3 with the current app domain handle and no method frame.
            exthrow3(ex, Environment.AppDomainHandle, null);
        }

        public static unsafe void exthrow3(
            object ex,
            void * pAppDomain,
            void* pMethodFrame)
        {
        }

        private static unsafe void stkchk2(
            int size,
            void * pMethodFrame)
        {
        }

        public static bool StackAvailable(
            int size)
        {
            return true;
        }

        public static ushort GetType(
            nuint rthndl)
        {
            return 0;
        }

        public static unsafe void printf(
            byte* buffer)
        {
        }

        public static unsafe void ItoS(
            byte* buffer,
            byte* format,
            int value)
        {
        }

        public static unsafe void ItoS(
            byte* buffer,
            byte* format,
            long value)
        {
        }

        public static unsafe void ItoS(
            byte*  buffer,
            byte* format,
            int value,
            ushort type)
        {
        }

        public static unsafe void ItoS(
            byte*  buffer,
            byte* format,
            long value,
            ushort type)
        {
        }

        public static unsafe void FtoS(
            byte* buffer,
            byte*  format,
            float value)
        {
        }

        public static unsafe void DtoS(
            byte* buffer,
            byte* format,
            double value)
        {
        }

        public static unsafe int StoI(
            byte* buffer,
            byte* format)
        {
            return 0;
        }

        public static unsafe float StoF(
            byte* buffer,
            byte* format)
        {
            return 0.0F;
        }

        public static unsafe double StoD(
            byte* buffer,
            byte* format)
        {
            return 0.0;
        }

        public static unsafe float StoF2(
            byte* buffer,
            bool* bConversionPerformed)
        {
            return 0.0f;
        }

        public static unsafe double StoD2(
            byte* buffer,
            bool* bConversionPerformed)
        {
            return 0.0;
        }

        public static unsafe byte* StrStr(
            byte * buffer,
            byte * search)
        {
            return null;
        }

        public static bool IsLittleEndian()
        {
            return true;
        }

        public static unsafe int StrCmp(
            byte* string1,
            byte* string2)
        {
            return 0;
        }

        [Managed]
        public static void DTNow(ref DateTime dateTime)
        {
            dateTime = DateTime.Now;
        }

        /// <summary>
        /// Writes the timestamp as year-month-day-hour:minute:second.millisecond with fixed widths
        /// 4, 2, 2, 2, 2, 2 and 3, 23 bytes in all, plus 3 when the format starts with "DT#", which
        /// is echoed as a prefix. No terminating zero is written, so the caller must size and
        /// terminate the buffer.
        /// </summary>
        [Managed]
        public static unsafe void DTtoS(byte* buffer, byte* format, ref DateTime dateTime)
        {
            // The && chain stops at the first mismatch, so format[1] and format[2] are read only
            // when the earlier characters matched.
            if (*format == 'D' && format[1] == 'T' && format[2] == '#')
            {
                *buffer++ = (byte)'D';
                *buffer++ = (byte)'T';
                *buffer++ = (byte)'#';
            }

            buffer += DTtoS_itoa(buffer, dateTime.Year, 4);
            *buffer++ = (byte)'-';
            buffer += DTtoS_itoa(buffer, dateTime.Month, 2);
            *buffer++ = (byte)'-';
            buffer += DTtoS_itoa(buffer, dateTime.Day, 2);
            *buffer++ = (byte)'-';
            buffer += DTtoS_itoa(buffer, dateTime.Hour, 2);
            *buffer++ = (byte)':';
            buffer += DTtoS_itoa(buffer, dateTime.Minute, 2);
            *buffer++ = (byte)':';
            buffer += DTtoS_itoa(buffer, dateTime.Second, 2);
            *buffer++ = (byte)'.';
            // Milliseconds use three digits, so 7 ms prints as "007".
            buffer += DTtoS_itoa(buffer, dateTime.Millisecond, 3);
        }

        /// <summary>
        /// Splits val into its last four decimal digits, v3 for ones through v0 for thousands, and
        /// writes the lowest ndigits of them with leading zeros: a width of 2 turns 5 into "05",
        /// and a width of 4 turns 12345 into "2345". It returns ndigits, which DTtoS adds to its
        /// buffer pointer.
        /// </summary>
        [Managed]
        private static unsafe int DTtoS_itoa(byte* buffer, int val, int ndigits)
        {
            byte* p = buffer;

            int v3 = val % 10;
            val /= 10;
            int v2 = val % 10;
            val /= 10;
            int v1 = val % 10;
            val /= 10;
            int v0 = val % 10;
            val /= 10;

            if (ndigits == 4)
            {
                *p++ = (byte)('0' + v0);
            }

            if (ndigits >= 3)
            {
                *p++ = (byte)('0' + v1);
            }

            *p++ = (byte)('0' + v2);
            *p++ = (byte)('0' + v3);

            return ndigits;
        }

        public static ushort GetHandle()
        {
            return 0;
        }

        public static bool IsEnum(nuint rthndl)
        {
            return false;
        }

        public static ushort GetEnumUnderlyingType(nuint rthndl)
        {
            return 0;
        }

        public static int GetStackConsumption(int threadId)
        {
            return 0;
        }

        internal static void CheckState()
        {
        }

        public static ulong GetHandleFromObject(object obj)
        {
            return 0;
        }

        public static object GetObjectFromHandle(ulong objHandle)
        {
            return null;
        }

        [Managed]
        public static unsafe bool ImageFileExist(string fileName)
        {
            // The array is one byte longer than the string and new arrays are zero-filled, so the
            // last byte stays 0 and ends the name for the native call.
            byte [] fileNameBytes = new byte[fileName.Length + 1];

            for (int i = 0; i < fileName.Length; i++)
            {
                // Each UTF-16 char is cut to its low 8 bits, so characters above 0xFF lose their
                // high byte.
                fileNameBytes[i] = (byte)fileName[i];
            }

            // fixed pins the array so its address stays valid while the pointer overload runs.
            fixed (byte* pFileName = fileNameBytes)
            {
                return ImageFileExist(Environment.AppDomainHandle, pFileName);
            }
        }

        private static unsafe bool ImageFileExist(void* appDomain, byte* fileName)
        {
            return false;
        }
    }
}
