// Stand-in for the remoting library's wire format: a small reflection-driven binary encoding
// (both ends are .NET here). A value is its assembly-qualified type name ("" for null) followed
// by its text (primitives, strings, enums), its ticks (DateTime), its elements (arrays) or its fields.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Ade.CommonRemoting.Internal
{
    internal static class Wire
    {
        static readonly ConcurrentDictionary<string, Type> types = new ConcurrentDictionary<string, Type>();
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>One request and its answer, one at a time per stream; an answer that is a string is the device's error.</summary>
        internal static object[] Call(Stream stream, params object[] request)
        {
            lock (stream)
            {
                Send(stream, request);
                object answer = Receive(stream);
                if (answer is string error) throw new InvalidOperationException(error);
                return (object[])answer;
            }
        }

        internal static void Send(Stream stream, object value)
        {
            MemoryStream buffer = new MemoryStream();
            Write(new BinaryWriter(buffer), value);
            buffer.WriteTo(stream);
        }

        internal static object Receive(Stream stream)
        {
            return Read(new BinaryReader(stream, Encoding.UTF8, true));
        }

        static void Write(BinaryWriter w, object value)
        {
            if (value == null) { w.Write(""); return; }
            Type t = value.GetType();
            w.Write(t.AssemblyQualifiedName);
            if (value is DateTime d) w.Write(d.ToBinary());
            else if (value is IConvertible) w.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is Array a) { w.Write(a.Length); foreach (object e in a) Write(w, e); }
            else foreach (FieldInfo f in t.GetFields(Fields)) Write(w, f.GetValue(value));
        }

        static object Read(BinaryReader r)
        {
            string name = r.ReadString();
            if (name.Length == 0) return null;
            Type t = types.GetOrAdd(name, n => Type.GetType(n, true));
            if (t == typeof(DateTime)) return DateTime.FromBinary(r.ReadInt64());
            if (t.IsEnum) return Enum.Parse(t, r.ReadString());
            if (typeof(IConvertible).IsAssignableFrom(t)) return Convert.ChangeType(r.ReadString(), t, CultureInfo.InvariantCulture);
            if (t.IsArray)
            {
                Array a = Array.CreateInstance(t.GetElementType(), r.ReadInt32());
                for (int i = 0; i < a.Length; i++) a.SetValue(Read(r), i);
                return a;
            }
            object o = RuntimeHelpers.GetUninitializedObject(t);
            foreach (FieldInfo f in t.GetFields(Fields)) f.SetValue(o, Read(r));
            return o;
        }
    }
}
