// Inputs from the command line and outputs for printing. An Any in/out is given as a type
// (RESULT=DINT, RD_1=BYTE[16], SD_1=WORD[10]:1,2,AAAA, DST=STRING[40]:text, or a named
// structure), and gets a zeroed variable of that type in unmanaged memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Iec61131Lib;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Example
{
    /// <summary>
    /// Turns command-line text into boxed values or into variables in unmanaged memory, and turns
    /// values back into printable text. Sizes come from Eclr.TypeInfo, so unmanaged layouts follow
    /// that runtime's view of each type.
    /// </summary>
    public static unsafe class Values
    {
        /// <summary>
        /// Unsafe.As reinterprets any object as Raw, so Raw.Data refers to the first byte after the
        /// object header, which is where a boxed value's data starts.
        /// </summary>
        private sealed class Raw { public byte Data; }

        /// <summary>
        /// Keys are upper case and TypeOf upper-cases before looking up. Signed, unsigned and
        /// bit-string names can share a type, for example BYTE and USINT both give byte. A bare
        /// STRING gives IecString80.
        /// </summary>
        private static readonly Dictionary<string, Type> Elementary = new Dictionary<string, Type>
        {
            ["BOOL"] = typeof(bool), ["BYTE"] = typeof(byte), ["WORD"] = typeof(ushort), ["DWORD"] = typeof(uint), ["LWORD"] = typeof(ulong),
            ["SINT"] = typeof(sbyte), ["INT"] = typeof(short), ["DINT"] = typeof(int), ["LINT"] = typeof(long),
            ["USINT"] = typeof(byte), ["UINT"] = typeof(ushort), ["UDINT"] = typeof(uint), ["ULINT"] = typeof(ulong),
            ["REAL"] = typeof(float), ["LREAL"] = typeof(double), ["STRING"] = typeof(IecString80),
        };
        /// <summary>
        /// Types built for NAME[n] specs, keyed by the trimmed spec with its case kept. Access goes
        /// through lock (Emitted).
        /// </summary>
        private static readonly Dictionary<string, Type> Emitted = new Dictionary<string, Type>();
        /// <summary>
        /// Created on the first NAME[n] spec and shared by every emitted type after that.
        /// </summary>
        private static ModuleBuilder module;

        /// <summary>The first byte of a boxed value's data.</summary>
        internal static ref byte Data(object box) { return ref Unsafe.As<Raw>(box).Data; }

        /// <summary>
        /// Tests run in order: Any, bool, string, enum, floating point, then other primitives. Any
        /// other value type is handled as an IEC string through SetText, which throws for types
        /// without a field s. For bool, only "TRUE" in any case or "1" give true.
        /// </summary>
        public static object Parse(Type t, string text, object current)
        {
            if (t == typeof(Any)) return NewAny(text);
            if (t == typeof(bool)) return text.ToUpperInvariant() == "TRUE" || text == "1";
            if (t == typeof(string)) return text;
            if (t.IsEnum) return Enum.Parse(t, text, true);
            // Invariant culture makes "1.5" parse the same in every locale. The double is then
            // narrowed to float when t is float.
            if (t == typeof(float) || t == typeof(double)) return Convert.ChangeType(double.Parse(text, CultureInfo.InvariantCulture), t);
            // ChangeType checks the range, so "300" for a byte throws OverflowException.
            if (t.IsPrimitive) return Convert.ChangeType(Number(text), t);
            // A given current box is written in place, so bytes already set in it, such as a
            // string limit, are kept.
            object box = current ?? Activator.CreateInstance(t);
            fixed (byte* p = &Data(box)) SetText(t, p, text);
            return box;
        }

        /// <summary>
        /// Gives a long for decimal text and a ulong for hex. Text that is not a decimal long is
        /// read as hex without a prefix, so "10" gives 10 but "AAAA" gives 43690.
        /// </summary>
        private static object Number(string text)
        {
            if (text.StartsWith("16#") || text.StartsWith("0x"))
                return ulong.Parse(text.Substring(text.IndexOf(text[0] == '1' ? '#' : 'x') + 1), NumberStyles.HexNumber);
            if (long.TryParse(text, out long l)) return l;
            return ulong.Parse(text, NumberStyles.HexNumber);
        }

        /// <summary>Writes the text into an IEC string variable (STRING or WSTRING) at p.</summary>
        private static void SetText(Type t, byte* p, string text)
        {
            // IEC string types are recognised by a public field named s, as on the STRING[n] and
            // WSTRING[n] types that TypeOf emits.
            FieldInfo s = t.GetField("s");
            if (s == null) throw new ArgumentException("cannot set " + t.Name + " from text");
            if (s.FieldType == typeof(IecWString))
            {
                // A zero capacity is filled from the type size minus 6 header bytes, halved for
                // two-byte characters. WSTRING[10] has 26 bytes, which gives 10.
                if (((IecWString*)p)->m_cap == 0) ((IecWString*)p)->m_cap = (short)((Marshal.SizeOf(t) - 6) / 2);
                IecWString.Copy(text, out *(IecWString*)p);
            }
            else
            {
                // A zero limit is filled from the Eclr size minus 6. STRING[40] has 46 bytes,
                // which gives 40.
                if (((IecStringEx*)p)->maximumLength == 0) ((IecStringEx*)p)->maximumLength = (short)(Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t)) - 6);
                IecStringEx.Copy(text, ref *(IecStringEx*)p);
            }
        }

        /// <summary>A type given by name: elementary, STRING[n], a part's structure, or NAME[n] for an IEC array.</summary>
        public static Type TypeOf(string spec)
        {
            // Leading and trailing blanks are dropped, so " DINT" resolves like "DINT".
            spec = spec.Trim();
            if (Elementary.TryGetValue(spec.ToUpperInvariant(), out Type t)) return t;
            int br = spec.IndexOf('[');
            // Names without a bracket go to Host.FindType. An unknown name throws.
            if (br < 0) return Host.FindType(spec) ?? throw new ArgumentException("unknown type " + spec);
            string elem = spec.Substring(0, br).ToUpperInvariant();
            // n is the text between the first '[' and ']': "BYTE[16]" gives elem "BYTE" and n 16.
            int n = int.Parse(spec.Substring(br + 1, spec.IndexOf(']') - br - 1));
            lock (Emitted)
            {
                // Checked again under the lock, so two threads asking for the same spec get one
                // type.
                if (Emitted.TryGetValue(spec, out t)) return t;
                module = module ?? AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("IecTypes"), AssemblyBuilderAccess.Run).DefineDynamicModule("IecTypes");
                TypeBuilder tb;
                if (elem == "STRING" || elem == "WSTRING")
                {
                    // Six header bytes come before the characters: STRING[40] takes 46 bytes and
                    // WSTRING[40] takes 86.
                    int size = elem == "STRING" ? n + 6 : 2 * n + 6;
                    // ExplicitLayout with a fixed total size makes the struct exactly that many
                    // bytes, with s at offset 0 and the characters after it.
                    tb = module.DefineType(elem + n, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.ExplicitLayout, typeof(ValueType), size);
                    tb.DefineField("s", elem == "STRING" ? typeof(IecStringEx) : typeof(IecWString), FieldAttributes.Public).SetOffset(0);
                }
                else
                {
                    // The element name is resolved through TypeOf again. "WORD[10]" gives ushort,
                    // 20 bytes, and the type name ARRAY_0_9_OF_UInt16.
                    Type e = TypeOf(spec.Substring(0, br));
                    int size = n * Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(e));
                    tb = module.DefineType("ARRAY_0_" + (n - 1) + "_OF_" + e.Name, TypeAttributes.Public | TypeAttributes.Sealed | TypeAttributes.ExplicitLayout, typeof(ValueType), size);
                    // Anchor marks the element type and the start of the data. Init, Set and
                    // Format read it to find the element type.
                    tb.DefineField("Anchor", e, FieldAttributes.Public).SetOffset(0);
                    // LB and UB are literal constants for the bounds 0 and n-1, and Count reads
                    // them back.
                    tb.DefineField("LB", typeof(int), FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal).SetConstant(0);
                    tb.DefineField("UB", typeof(int), FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal).SetConstant(n - 1);
                }
                return Emitted[spec] = tb.CreateType();
            }
        }

        /// <summary>A zeroed variable of the given type in unmanaged memory, with its initial values.</summary>
        public static Any NewAny(string spec)
        {
            // Text after the first colon is the initial value: in "WORD[10]:1,2,AAAA" the type is
            // WORD[10] and the value is "1,2,AAAA".
            int colon = spec.IndexOf(':');
            Type t = TypeOf(colon < 0 ? spec : spec.Substring(0, colon));
            nuint handle = Eclr.TypeInfo.GetHandleFromType(t);
            int size = Eclr.TypeInfo.GetSize(handle);
            // The block is zeroed and 8 bytes longer than the type's size.
            byte* p = (byte*)NativeMemory.AllocZeroed((nuint)size + 8);
            // Init runs before Set, so string limits and structure defaults are in place before
            // any given value overwrites them.
            Init(t, p);
            if (colon >= 0) Set(t, p, spec.Substring(colon + 1));
            return new Any { pValue = p, pRuntimeTypeHandle = handle, nLength = (uint)size };
        }

        /// <summary>
        /// Prepares a zeroed variable: every array element in turn, string limits, and for
        /// structures the result of their parameterless Init or ctor method. Primitives and enums
        /// stay zero.
        /// </summary>
        private static void Init(Type t, byte* p)
        {
            if (Eclr.Pcos.TypeInfo.IsIecArray(Eclr.TypeInfo.GetHandleFromType(t)))
            {
                Type e = t.GetField("Anchor").FieldType;
                int size = Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(e));
                for (int i = 0; i < Count(t); i++) Init(e, p + i * size);
            }
            else if (t.GetField("s") != null && t.GetField("s").FieldType == typeof(IecWString))
                ((IecWString*)p)->m_cap = (short)((Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t)) - 6) / 2);
            else if (t.GetField("s") != null)
                ((IecStringEx*)p)->maximumLength = (short)(Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t)) - 6);
            else if (t.IsValueType && !t.IsPrimitive && !t.IsEnum)
            {
                // The method runs on this box, and the box's bytes are then copied over the
                // variable at p.
                object box = Activator.CreateInstance(t);
                (t.GetMethod("Init", Type.EmptyTypes) ?? t.GetMethod("ctor", Type.EmptyTypes))?.Invoke(box, null);
                fixed (byte* b = &Data(box)) Buffer.MemoryCopy(b, p, Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t)), Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t)));
            }
        }

        /// <summary>
        /// UB - LB + 1, so bounds 0 and 9 give 10.
        /// </summary>
        private static int Count(Type array) { return Convert.ToInt32(array.GetField("UB").GetValue(null)) - Convert.ToInt32(array.GetField("LB").GetValue(null)) + 1; }

        /// <summary>
        /// Writes a value into the variable at p. For arrays, the text is split on commas and
        /// applied element by element.
        /// </summary>
        private static void Set(Type t, byte* p, string text)
        {
            if (Eclr.Pcos.TypeInfo.IsIecArray(Eclr.TypeInfo.GetHandleFromType(t)))
            {
                Type e = t.GetField("Anchor").FieldType;
                int size = Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(e));
                string[] items = text.Split(',');
                // Extra items are ignored and missing ones leave elements as Init left them.
                // "1,2,AAAA" on WORD[10] sets 1, 2 and 43690, and the other seven stay 0.
                for (int i = 0; i < items.Length && i < Count(t); i++) Set(e, p + i * size, items[i]);
            }
            else if (t.GetField("s") != null) SetText(t, p, text);
            else
            {
                // Parse builds a fresh box, whose bytes are then copied to p. A structure that is
                // not an IEC string throws here, from SetText.
                object box = Parse(t, text, null);
                fixed (byte* b = &Data(box)) Buffer.MemoryCopy(b, p, Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t)), Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t)));
            }
        }

        /// <summary>
        /// Tests run in order, so bool prints TRUE or FALSE before the primitive case can print it
        /// as True.
        /// </summary>
        public static string Format(object value)
        {
            if (value == null) return "null";
            if (value is bool b) return b ? "TRUE" : "FALSE";
            // An Any is printed from the memory it points to, using the type its handle gives.
            if (value is Any any) return any.pValue == null ? "null" : Format(Eclr.TypeInfo.GetTypeFromHandle(any.pRuntimeTypeHandle), (byte*)any.pValue);
            if (value is IFormattable f && (value.GetType().IsPrimitive || value.GetType().IsEnum)) return f.ToString(null, CultureInfo.InvariantCulture);
            if (value is string text) return "'" + text + "'";
            if (value is Array array) return "[" + string.Join(", ", array.Cast<object>().Select(Format)) + "]";
            Type t = value.GetType();
            if (t.IsPrimitive || t.Namespace == "System") return value.ToString();
            // && binds tighter than ||. Reference types, and structures that are neither IEC
            // strings nor IEC arrays, print their public fields as {name=value, ...}.
            if (!t.IsValueType || t.GetField("s") == null && t.GetField("Anchor") == null)
                return "{" + string.Join(", ", t.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => f.Name + "=" + Format(f.GetValue(value)))) + "}";
            // Boxed IEC strings and arrays are read in place from the box's data.
            fixed (byte* p = &Data(value)) return Format(t, p);
        }

        /// <summary>The variable of type t at p: an IEC array's elements, an IEC string's text, a structure's fields.</summary>
        public static string Format(Type t, byte* p)
        {
            // Without a value type to lay over the bytes, this prints "?".
            if (t == null || !t.IsValueType || t.IsPointer) return "?";
            if (Eclr.Pcos.TypeInfo.IsIecArray(Eclr.TypeInfo.GetHandleFromType(t)))
            {
                Type e = t.GetField("Anchor").FieldType;
                int size = Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(e));
                // Byte arrays print as hex pairs, for example "[0A FF 00]". Other arrays format
                // each element at its offset, element index times element size.
                if (e == typeof(byte)) return "[" + string.Join(" ", Enumerable.Range(0, Count(t)).Select(i => p[i].ToString("X2"))) + "]";
                return "[" + string.Join(", ", Enumerable.Range(0, Count(t)).Select(i => Format(e, p + i * size))) + "]";
            }
            FieldInfo s = t.GetField("s");
            // STRING prints in single quotes and WSTRING in double quotes.
            if (s != null && s.FieldType == typeof(IecStringEx)) return "'" + ((IecStringEx*)p)->ToString() + "'";
            if (s != null && s.FieldType == typeof(IecWString)) return "\"" + ((IecWString*)p)->ToString() + "\"";
            // The bytes are copied into a box that no constructor has run on, so primitives and
            // enums can reuse Format(object).
            object box = RuntimeHelpers.GetUninitializedObject(t);
            int n = Eclr.TypeInfo.GetSize(Eclr.TypeInfo.GetHandleFromType(t));
            fixed (byte* b = &Data(box)) Buffer.MemoryCopy(p, b, n, n);
            if (t.IsPrimitive || t.IsEnum) return Format(box);
            nuint h = Eclr.TypeInfo.GetHandleFromType(t);
            // Fields come from Eclr in its order. Each is named through its runtime field handle
            // and formatted at p plus its offset.
            return "{" + string.Join(", ", Enumerable.Range(0, Eclr.TypeInfo.GetFieldAmount(h)).Select(i => Eclr.TypeInfo.GetFieldInfo(h, i)).Select(f =>
                FieldInfo.GetFieldFromHandle(RuntimeFieldHandle.FromIntPtr((IntPtr)(nint)f)).Name + "=" + Format(Eclr.TypeInfo.GetTypeFromHandle(Eclr.FieldInfo.GetTypeInfo(f)), p + Eclr.FieldInfo.GetOffset(f)))) + "}";
        }
    }
}
