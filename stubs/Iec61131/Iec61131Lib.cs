// Stand-in for the runtime's IEC library (System.Iec61131Lib): the IEC string types and Any.
// An IEC STRING is a header (maximumLength, currentLength) with its one-byte characters right
// behind it in memory; a WSTRING the same with two-byte characters.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace System.Iec61131Lib
{
    /// <summary>An untyped in/out: the variable's address, its type handle and its size in bytes.</summary>
    public unsafe struct Any
    {
        public void* pValue;
        public nuint pRuntimeTypeHandle;
        public uint nLength;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public unsafe struct IecStringEx
    {
        public short maximumLength;
        public short currentLength;

        /// <summary>The characters, which follow the header.</summary>
        public byte* GetIecString()
        {
            return (byte*)Unsafe.AsPointer(ref this) + sizeof(IecStringEx);
        }

        public void Empty()
        {
            currentLength = 0;
            *GetIecString() = 0;
        }

        public override string ToString()
        {
            int len = Math.Max(0, Math.Min((int)currentLength, (int)maximumLength));
            return Encoding.Latin1.GetString(GetIecString(), len);
        }

        public static void Copy(string src, ref IecStringEx dst)
        {
            Copy(src, ref dst, false);
        }

        /// <summary>Copies the text, cut to the target's capacity; with checkLength a longer text throws.</summary>
        public static void Copy(string src, ref IecStringEx dst, bool checkLength)
        {
            src = src ?? string.Empty;
            if (src.Length > dst.maximumLength)
            {
                if (checkLength)
                    throw new ArgumentOutOfRangeException(nameof(src));
                src = src.Substring(0, Math.Max(0, (int)dst.maximumLength));
            }
            byte* p = dst.GetIecString();
            for (int i = 0; i < src.Length; i++)
                p[i] = src[i] < 256 ? (byte)src[i] : (byte)'?';
            p[src.Length] = 0;
            dst.currentLength = (short)src.Length;
        }

        public static void Copy(ref IecStringEx src, ref IecStringEx dst)
        {
            Copy(src.ToString(), ref dst);
        }

        public static void Copy(ref IecStringEx src, out string dst)
        {
            dst = src.ToString();
        }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    public unsafe struct IecWString
    {
        public short m_cap;
        public short m_len;

        private char* Chars()
        {
            return (char*)((byte*)Unsafe.AsPointer(ref this) + sizeof(IecWString));
        }

        public void Empty()
        {
            m_len = 0;
            *Chars() = '\0';
        }

        public override string ToString()
        {
            return new string(Chars(), 0, Math.Max(0, Math.Min((int)m_len, (int)m_cap)));
        }

        /// <summary>Copies the text into the string, cut to its capacity (m_cap, kept as it is).</summary>
        public static void Copy(string src, out IecWString dst)
        {
            Unsafe.SkipInit(out dst);
            src = src ?? string.Empty;
            int len = Math.Min(src.Length, Math.Max(0, (int)dst.m_cap));
            char* p = dst.Chars();
            for (int i = 0; i < len; i++)
                p[i] = src[i];
            p[len] = '\0';
            dst.m_len = (short)len;
        }
    }

    /// <summary>STRING[80]: the header and room for 80 characters and the terminator.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 86)]
    public struct IecString80
    {
        [FieldOffset(0)]
        public IecStringEx s;

        /// <summary>An empty STRING[80].</summary>
        public IecString80()
        {
            s = default;
            ctor();
        }

        public IecString80(string text)
        {
            s = default;
            ctor();
            IecStringEx.Copy(text, ref s);
        }

        public void ctor()
        {
            s.maximumLength = 80;
            s.Empty();
        }

        public void Init()
        {
            ctor();
        }

        public void Init(string text)
        {
            ctor();
            IecStringEx.Copy(text, ref s);
        }

        public void Empty()
        {
            s.Empty();
        }

        public override string ToString()
        {
            return s.ToString();
        }
    }
}
