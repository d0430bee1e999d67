using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Threading;
using Eclr;


namespace Eclr
{
    /// <summary>
    /// The constructors store nothing. The dimension lengths exist only as attribute arguments in
    /// metadata and are read from there.
    /// </summary>
    [Skip, AttributeUsage(AttributeTargets.Field)]
    public class ArrayShapeAttribute : Attribute
    {
        public ArrayShapeAttribute(uint l0) { }
        public ArrayShapeAttribute(uint l0, uint l1) { }
        public ArrayShapeAttribute(uint l0, uint l1, uint l2) { }
        public ArrayShapeAttribute(uint l0, uint l1, uint l2, uint l3) { }
        public ArrayShapeAttribute(uint l0, uint l1, uint l2, uint l3, uint l4) { }
        public ArrayShapeAttribute(uint l0, uint l1, uint l2, uint l3, uint l4, uint l5) { }
        public ArrayShapeAttribute(uint l0, uint l1, uint l2, uint l3, uint l4, uint l5, uint l6) { }
        public ArrayShapeAttribute(uint l0, uint l1, uint l2, uint l3, uint l4, uint l5, uint l6, uint l7) { }
    }
}

namespace Eclr
{
    public static class Log
    {
        /// <summary>
        /// Levels compare numerically, and a higher current level includes all lower ones. Trace
        /// and All share 8, and Default equals Info at 6.
        /// </summary>
        [Managed]
        private enum LogLevel
        {
            /// <summary>None: no log level.</summary>
            None = 0,
    
            /// <summary>Off: Logging off.</summary>
            Off = 1,
    
            /// <summary>Fatal: serious error if it could cause unsafe control flow, e.g. failed safety monitoring</summary>
            Fatal = 2,
    
            /// <summary>Error: serious error if availability stongly affected, e.g. crash or restart</summary>
            Error = 3,
    
            /// <summary>Critical: critical event or error if availability could be affected, e.g. failed watchdog</summary>
            Critical = 4,
    
            /// <summary>Warning: unexpected event or error but availability still unaffected, e.g. emergency shutdown</summary>
            Warning = 5,
    
            /// <summary>Info: normal application event or state, e.g. increasing counters</summary>
            Info = 6,
    
            /// <summary>Debug: consistency checks, e.g. verification of caller arguments, function entry and exit</summary>
            Debug = 7,
    
            /// <summary>Trace: detailed execution tracing, e.g software tracing of reads and writes of runtime variables </summary>
            Trace = 8,
    
            /// <summary>ALL: All log levels</summary>
            All = 8,
    
            /// <summary>Default: Default log level</summary>
            Default = 6,
        }
        
        #region Logging

        /// <summary>
        /// Logs the specified message in the trace log category if the logging level includes the trace category.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        [Managed]
        public static void Trace(string format, params object[] args)
        {
            // check if integer is more exact, because no other type is implicitly convertible to type int, in contrast to LogLevel
            if ((int)GetCurrentLogLevel() >= (int)LogLevel.Trace)
            {
                // The message is formatted only when the level passes, so disabled levels cost no
                // formatting. A null format throws ArgumentNullException from String.Format.
                LogMessage((int)LogLevel.Trace, String.Format(format, args));
            }
        }

        /// <summary>
        /// Logs the specified message in the debug log category if the logging level includes the debug category.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        [Managed]
        public static void Debug(string format, params object[] args)
        {
            if ((int)GetCurrentLogLevel() >= (int)LogLevel.Debug)
            {
                LogMessage((int)LogLevel.Debug, String.Format(format, args));
            }
        }
        
        /// <summary>
        /// Logs the specified message in the info log category if the logging level includes the info category.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        [Managed]
        public static void Info(string format, params object[] args)
        {
            if ((int)GetCurrentLogLevel() >= (int)LogLevel.Info)
            {
                LogMessage((int)LogLevel.Info, String.Format(format, args));
            }
        }

        /// <summary>
        /// Logs the specified message in the warning log category if the logging level includes the warning category.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        [Managed]
        public static void Warning(string format, params object[] args)
        {
            if ((int)GetCurrentLogLevel() >= (int)LogLevel.Warning)
            {
                LogMessage((int)LogLevel.Warning, String.Format(format, args));
            }
        }

        /// <summary>
        /// Logs the specified message in the critical log category if the logging level includes the critical category.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        [Managed]
        public static void Critical(string format, params object[] args)
        {
            if ((int)GetCurrentLogLevel() >= (int)LogLevel.Critical)
            {
                LogMessage((int)LogLevel.Critical, String.Format(format, args));
            }
        }
        
        /// <summary>
        /// Logs the specified message in the error log category if the logging level includes the error category.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        [Managed]
        public static void Error(string format, params object[] args)
        {
            if ((int)GetCurrentLogLevel() >= (int)LogLevel.Error)
            {
                LogMessage((int)LogLevel.Error, String.Format(format, args));
            }
        }
        
        /// <summary>
        /// Logs the specified message in the fatal log category if the logging level includes the fatal category.
        /// </summary>
        /// <param name="format">The composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        [Managed]
        public static void Fatal(string format, params object[] args)
        {
            if ((int)GetCurrentLogLevel() >= (int)LogLevel.Fatal)
            {
                LogMessage((int)LogLevel.Fatal, String.Format(format, args));
            }
        }

        /// <summary>
        /// Logs the specified message with the specified log level.
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        /// <param name="message">The message.</param>
        [Managed]
        private static void LogMessage(int logLevel, string message)
        {
            LogInternal2(logLevel, message);
        }

        /// <summary>
        /// Gets the current log level.
        /// </summary>
        /// <returns>The current log level.</returns>
        [Managed]
        private static LogLevel GetCurrentLogLevel()
        {
            // The raw integer is cast without range checking, so any value is accepted. Values
            // above 8 enable every category.
            return (LogLevel) GetCurrentLogLevelInternal();
        }

        private unsafe static void LogInternal(int logLevel, byte* message)
        {
        }
        
        private static void LogInternal2(int logLevel, string message)
        {
            // The runtime's log sink: on this machine, one line on standard error.
            System.Console.Error.WriteLine("[" + (LogLevel)logLevel + "] " + message);
        }
        
        private static int GetCurrentLogLevelInternal()
        {
            // Returning Trace makes every category pass its level check.
            return (int)LogLevel.Trace;
        }
                
        #endregion
    }

    [Managed]
    internal class NamespaceDoc { }
    
    
#region ComponentFramework    
	/// <summary>
    /// This class provides some mechanism for component programming. It is in particular
    /// used by the starter for creating the component container.
    /// </summary>
    [Managed]
    static public class ComponentFramework
    {
        static DictionaryEntry[] services = new DictionaryEntry[16];
        static int size = 0;

        /// <summary>
        /// Adds the specified service as a service with type serviceType.
        /// Replaces an existing service by the same type.
        /// </summary>
        /// <param name="serviceType">The type object identifying the service.</param>
        /// <param name="serviceInstance">The instance of the service.</param>
        static public void AddService(Type serviceType, object serviceInstance)
        {
            // Removing first keeps at most one registration per added type, so a second AddService
            // for the same type replaces the first instead of shadowing it.
            RemoveService(serviceType); //remove service.        
            if (size >= services.Length)
            { 
                   // Capacity doubles when the table is full: 16 entries grow to 32, then 64.
                   // Array.Copy keeps the existing entries at the same indexes.
                   DictionaryEntry[] newservs = new DictionaryEntry[services.Length * 2];
                   Array.Copy(services, newservs, services.Length);
                   services = newservs;
            }
            services[size].Key = serviceType;
            services[size].Value = serviceInstance;
            size++;
        }

		/// <summary>
		/// Removes an existing service by the same type.
		/// </summary>
		/// <param name="serviceType">The type object identifying the service.</param>
        static public void RemoveService(Type serviceType)
        {
            for (int i = 0; i < size; ++i)
            {
                // serviceType is dereferenced here, so a null type throws NullReferenceException,
                // both here and in GetService. Keys are compared with Type.Equals, not by
                // reference.
                if (serviceType.Equals(services[i].Key))
                {
                    //remove it
                    size--;
                    // The entries after position i move down one place, so the registration order
                    // of the remaining services is kept. GetService returns the first match in
                    // that order.
                    for (int j = i; j < size; j++)
                    {
                        services[j] = services[j + 1];
                    }
                }
            }
        }

		/// <summary>
		/// Gets the service object of the specified type.
		/// </summary>
		/// <param name="serviceType">The type object identifying the service.</param>
		/// <returns>A service object of type serviceType or null if there is not such a service.</returns>
        static public object GetService(Type serviceType)
        {
            // This is a linear search over the first size entries only; slots beyond size are
            // never read. Returns null when no entry matches.
            for (int i = 0; i < size; ++i)
            {
                if (serviceType.Equals(services[i].Key))
                {
                    return services[i].Value;
                }
            }
            return null;
        }
    }
#endregion //ComponentFramework
    
    
	/// <summary>
	/// Marks the assembly as a native assembly and could be loaded by an included native dll.
	/// </summary>
	[Skip, AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	public sealed class NativeDllAttribute : Attribute
	{
		/// <summary>
		/// Marks the assembly as a native dll
		/// </summary>
		/// <param name="path">The file system location where the native binary could be stored or null</param>
		public NativeDllAttribute(string path) {
		}
	}

	/// <summary>
	/// Marks the assembly as a native assembly and specifies the filename to be used by the loader to locate the native binary
	/// </summary>
	[Skip, AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	public sealed class NativeDllFileNameAttribute : Attribute
	{
		/// <summary>
		/// Marks the assembly as a native dll
		/// </summary>
		/// <param name="name">The filename expected by the loader</param>
		public NativeDllFileNameAttribute(string name) {
		}
	}

	/// <summary>
	/// Specifies additional flags to be considered when loading a native dll.
	/// </summary>
	[Managed]
	[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
	public sealed class NativeDllFlagsAttribute : Attribute
	{
		/// <summary>
		/// Controlls the loader behaviour for a native dll.
		/// </summary>
		[Flags]
		public enum LibraryModes
		{
			/// <summary>
			/// No special treatment. The downloadable binary is shared between domains and not changed at runtime.
			/// </summary>
			Default = 0x0000,

			/// <summary>
			/// The downloadable binary is shared between domains and not changed at runtime.
			/// </summary>
			DomainAffinityShared = Default,

			/// <summary>
			/// The downloadable native binary is not shared between different domains.
			/// Every domain has its own copy of the downloadable binary.
			/// </summary>
			DomainAffinityExplicit = 0x0001,

			/// <summary>
			/// Allow the downloadable native binary to be changed at runtime,
			/// all references to the downloadable native code is resolved again, if a download change was detected.
			/// </summary>
			DownloadChangeSupport = 0x0002 | DomainAffinityExplicit,

			/// <summary>
			/// If the native library has a file affinity, writing to the native dll file can be ignored,
			/// if it is enclosed within a 'BootImage' file or all writes can be ignored for a special domain.
			/// </summary>
			FileAffinityBootImage = 0x0004
		}

		/// <summary>
		/// Just a constructor, nothing to do.
		/// </summary>
		/// <param name="modes">The flags assigned to the dll.</param>
		public NativeDllFlagsAttribute(LibraryModes modes) {
		}

	}

	#region Skip
	
    /// <summary>
    /// If applied to a methord the root who said that this methord cannot be invoked outside
    /// it's own class will be deleted.
    /// </summary>
	[Skip, AttributeUsage (AttributeTargets.Method | AttributeTargets.Constructor)]
	public class SkipLocalRootAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="Eclr.SkipLocalRootAttribute"/> class.</summary>
		public SkipLocalRootAttribute()
		{
		}
	}
	#endregion //Skip
    
    #region DataAccess

    /// <summary>
    /// Provides access to data in native modules. 
    /// This class shall not be used if a managed equivalent exist (e.g. TypeInfo).
    /// </summary>
    [Native]
    public sealed class DataAccessValue
    {
        #region Constructors
        private DataAccessValue m_parent;

        private byte[] m_utf8Path;

        private object m_value;
        /// <summary>
        /// Creates a new DataAccessValue for the specified path.
        /// </summary>
        /// <param name="accessPath">The path in UTF8 code.</param>
        /// <param name="parent">A parent DataAccessValue.</param>
        [Managed]
        unsafe public DataAccessValue(string accessPath, DataAccessValue parent = null)
        {
            m_parent = parent;
            // The terminating zero is appended so that m_utf8Path always has the same layout as
            // the byte* constructor produces. Name and AccessPath can then read it as a
            // zero-terminated string.
            m_utf8Path = System.Text.Encoding.UTF8.GetBytes(accessPath + "\0");
            Init(Environment.AppDomainHandle);
        }

        /// <summary>
        /// Creates a new DataAccessValue for the specified path.
        /// </summary>
        /// <param name="accessPath">The path in UTF8 code with zero end terminator.</param>
        /// <param name="parent">A parent DataAccessValue.</param>
        [Managed]
        unsafe public DataAccessValue(byte* accessPath, DataAccessValue parent = null)
        {
            m_parent = parent;
            
            // Size starts at 1 to count the terminator, and the copy below includes it. For the
            // bytes 'a' 'b' 0, size is 3.
            int size = 1;
            
            // Precondition: accessPath must be non-null and zero-terminated, otherwise the scan
            // runs past the buffer.
            for (byte* t = accessPath; *t != 0; t++)
            {
                size++;
            }
           
            m_utf8Path = new byte[size];

	    fixed (byte* byteptr = m_utf8Path)
	      {
		Helper.Copy(byteptr, accessPath, (uint)size);
	      }
            

            Init(Environment.AppDomainHandle);
        }
        #endregion

        #region Read Only Properties

        /// <summary>
        /// Obtains the path in the data hierarchy (without trailing zero).
        /// </summary>
        unsafe public string AccessPath
        {
            [Managed]
            get
            {
             	fixed (byte* p = m_utf8Path)
                {
			      // The path stops at the first zero byte and is decoded as UTF-8. A string passed
			      // to the first constructor that contains a '\0' is cut at that point.
			      string accessPath = Marshal.PtrToStringUTF8((IntPtr)p);
	                  if (m_parent == null)
	                    {
	                        return accessPath;
	                    }
	                    // The full path is built recursively from the top-level value down, joined
	                    // by dots. Parent "A" with name "b" gives "A.b", and a further child "c"
	                    // gives "A.b.c".
	                    accessPath = m_parent.AccessPath + "." + accessPath;
	                    return accessPath;
                }
            }
        }

        /// <summary>Gets the name of the value (without a path).</summary>
        unsafe public string Name
        {
            [Managed]
            get
            {
                    fixed (byte* p = m_utf8Path)
                    {
                        return Marshal.PtrToStringUTF8((IntPtr)p);
                    }
            }
        }

        /// <summary>
        /// Gets the ECMA 100 type code for the contained value.
        /// Complex types are represented by type code 18(Object).
        /// </summary>
        public int TypeCode
        {
            [Managed]
            get
            {
                // This reads the runtime type of m_value, so the property needs a non-null value.
                // A null m_value throws NullReferenceException.
                Type type = m_value.GetType();
                UIntPtr handle = TypeInfo.GetHandleFromType(type);
                return TypeInfo.GetTypeCode(handle);
            }
        }

        /// <summary>
        /// Gets the parent data access value.
        /// If null this access value is a top level access value and represents an application domain.
        /// </summary>
        public DataAccessValue Parent
        {
            [Managed]
            get
            {
                return this.m_parent;
            }
        }
        #endregion

        #region Methods

        /// <summary>Gets a copy of the type and value the data element holds.</summary>
        /// <returns>A copy of the value the data holds.</returns>
        public object GetValue()
        {
            return this.m_value;
        }

        /// <summary>Gets a unsafe reference of the type and value the data element holds. 
        /// It is only valid as long the appdomain is alive.</summary>
        unsafe public void* GetValueReference()
        {
            return null;
        }

        /// <summary>Sets the value to the specified data element itself is unchanged.</summary>
        /// <param name="value">The new value of the data.</param>
        /// <returns>true if write was successfull.</returns>
        public bool SetValue(object value)
        {
            return false;
        }

        /// <summary>
        /// Checks if the data element and all parent elements exist in the appdomain given on creation.
        /// </summary>
        /// <returns>true if the data element is defined in the appdomain.</returns>
        public bool IsValid()
        {
            return false;
        }

        /// <summary>
        /// Checks if the data element stored has changed since last call.
        /// </summary>
        /// <returns>True if the data has changed or if this is the first call.</returns>
        public bool IsChanged()
        {
            return false;
        }

        unsafe private void Init(void* appDomainHandle)
        {
        }

        #endregion
    }

#endregion //DataAccess
    
    
#region FieldInfo
    public static class FieldInfo
    {
        public static UIntPtr GetTypeInfo(UIntPtr rfihndl)
        {
            return TypeInfo.GetHandleFromType(Layout.Field(rfihndl).FieldType);
        }

        public static int GetOffset(UIntPtr rfihndl)
        {
            return Layout.Offset(Layout.Field(rfihndl));
        }

        unsafe public static byte* GetName(UIntPtr rfihndl)
        {
            return null;
        }

        public static bool HasAttributes(UIntPtr rfihndl)
        {
            return false;
        }

        [Managed]
        public static bool HasAttribute(UIntPtr rfhndl, Type attrType)
        {
            int tmp;
            return HasAttribute(rfhndl, attrType, out tmp);
        }

        internal static bool HasAttribute(UIntPtr rfhndl, object attrType, out int attrId)
        {
            attrId = 0;
            return false;
        }

        unsafe public static bool HasAttribute(UIntPtr rfhndl, byte* utf8Name, out int attrId)
        {
            attrId = 0;
            return false;
        }

        public static bool HasAttributeAnsi(UIntPtr rfhndl, string name, out int attrId)
        {
            attrId = 0;
            return false;
        }

        public static int GetAttributeArg(UIntPtr rfhndl, int attrId, int argId)
        {
            return 0;
        }

        public static bool IsOPC(UIntPtr rfhndl)
        {
            return false;
        }

        public static bool IsRetain(UIntPtr rfhndl)
        {
            return false;
        }

        public static bool IsStatic(UIntPtr rfhndl)
        {
            return false;
        }

        public static bool IsLiteral(UIntPtr rfhndl)
        {
            return false;
        }

        public static bool IsReadOnly(UIntPtr rfhndl)
        {
            return false;
        }
    }
    #endregion //FieldInfo
    
    #region TypeInfo
    public static class TypeInfo
    {
        public static Type GetTypeFromHandle(UIntPtr rtthandle)
        {
            return rtthandle == UIntPtr.Zero ? null : Type.GetTypeFromHandle(RuntimeTypeHandle.FromIntPtr((nint)rtthandle));
        }

        [Managed]
        unsafe public static UIntPtr GetHandleFromType(Type type)
        {
            // ThrowArgumentNullException always throws, so a null type never reaches the
            // TypeHandle access below.
            if (type == null)
            {
                Environment.ThrowArgumentNullException();
            }
            System.RuntimeTypeHandle handle = type.TypeHandle;
            // The runtime type handle pointer itself is returned as the handle value, so handles
            // from this method can be compared by value for the same type.
            return new UIntPtr(handle.Value.ToPointer());
        }

        public static ushort GetType(UIntPtr rtihndl)
        {
            return Layout.Code(GetTypeFromHandle(rtihndl));
        }

        [Managed]
        public static ushort GetTypeCode(UIntPtr rtihndl)
        {
            return GetType(rtihndl);
        }

        [Managed]
        unsafe public static UIntPtr GetType(byte* typeName)
        {
            // The current domain handle comes from Environment.AppDomainHandle. It is zero when
            // the host never stored a handle, see the static constructor of Environment.
            return GetType(Environment.GetCurrentDomainHandle(), typeName);
        }

        [Managed]
        public static UIntPtr GetTypeAnsi(string typeName)
        {
            return GetTypeAnsi(Environment.GetCurrentDomainHandle(), typeName);
        }

        unsafe internal static UIntPtr GetType(UIntPtr appDomain, byte* typeName)
        {
            return (UIntPtr)0ul;
        }

        internal static UIntPtr GetTypeAnsi(UIntPtr appDomain, string typeName)
        {
            return (UIntPtr)0ul;
        }

        unsafe public static byte* GetName(UIntPtr rtihndl)
        {
            return null;
        }

        unsafe public static byte* GetNameSpace(UIntPtr rtihndl)
        {
            return null;
        }

        internal static UIntPtr GetMainEntryType(UIntPtr appDomain)
        {
            return (UIntPtr)0ul;
        }

        [Managed]
        public static UIntPtr GetMainEntryType()
        {
            return GetMainEntryType(Environment.GetCurrentDomainHandle());
        }

        public static int GetFieldAmount(UIntPtr rtthandle)
        {
            return Layout.Fields(GetTypeFromHandle(rtthandle)).Length;
        }

        [Managed]
        unsafe public static UIntPtr GetField(UIntPtr rtthndl, string name)
        {
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(name);
            
            fixed (byte* p = utf8)
	      {
		// The pinned buffer is valid only for the duration of this call. The callee must not keep
		// the pointer after it returns.
		return GetField(rtthndl, p);
	      }
        }

        public static UIntPtr GetFieldAnsi(UIntPtr rtthndl, string ansiName)
        {
            return (UIntPtr)0ul;
        }

        unsafe public static UIntPtr GetField(UIntPtr rtthndl, byte* utf8Name)
        {
            return (UIntPtr)0ul;
        }

        public static UIntPtr GetFieldInfo(UIntPtr rthndl, int index)
        {
            System.Reflection.FieldInfo[] fields = Layout.Fields(GetTypeFromHandle(rthndl));
            return index < 0 || index >= fields.Length ? UIntPtr.Zero : (nuint)fields[index].FieldHandle.Value;
        }

        public static int GetSize(UIntPtr rtihndl)
        {
            Type t = GetTypeFromHandle(rtihndl);
            return t == null ? 0 : Layout.Size(t);
        }
    }

    /// <summary>
    /// The runtime's native type information, on this machine taken from .NET reflection: a field
    /// handle is the RuntimeFieldHandle value, offsets and sizes are those of the managed layout.
    /// </summary>
    internal static class Layout
    {
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<object, int> cache = new System.Collections.Concurrent.ConcurrentDictionary<object, int>();

        internal static System.Reflection.FieldInfo[] Fields(Type t)
        {
            if (t == null) return new System.Reflection.FieldInfo[0];
            System.Reflection.FieldInfo[] f = t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            Array.Sort(f, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
            return f;
        }

        internal static System.Reflection.FieldInfo Field(UIntPtr rfihndl)
        {
            return System.Reflection.FieldInfo.GetFieldFromHandle(RuntimeFieldHandle.FromIntPtr((nint)rfihndl));
        }

        internal static ushort Code(Type t)
        {
            if (t == null) return (ushort)TypeCode.Empty;
            if (t.IsEnum) t = Enum.GetUnderlyingType(t);
            switch (Type.GetTypeCode(t))
            {
                case System.TypeCode.Boolean: return (ushort)TypeCode.Boolean;
                case System.TypeCode.Char: return (ushort)TypeCode.Char;
                case System.TypeCode.SByte: return (ushort)TypeCode.SByte;
                case System.TypeCode.Byte: return (ushort)TypeCode.Byte;
                case System.TypeCode.Int16: return (ushort)TypeCode.Int16;
                case System.TypeCode.UInt16: return (ushort)TypeCode.UInt16;
                case System.TypeCode.Int32: return (ushort)TypeCode.Int32;
                case System.TypeCode.UInt32: return (ushort)TypeCode.UInt32;
                case System.TypeCode.Int64: return (ushort)TypeCode.Int64;
                case System.TypeCode.UInt64: return (ushort)TypeCode.UInt64;
                case System.TypeCode.Single: return (ushort)TypeCode.Single;
                case System.TypeCode.Double: return (ushort)TypeCode.Double;
                case System.TypeCode.String: return (ushort)TypeCode.String;
            }
            if (t.IsPointer || t == typeof(IntPtr) || t == typeof(UIntPtr)) return (ushort)TypeCode.Ptr;
            return (ushort)(t.IsValueType ? TypeCode.ValueType : TypeCode.ClassType);
        }

        internal static int Size(Type t)
        {
            return cache.GetOrAdd(t, k =>
            {
                var dm = new System.Reflection.Emit.DynamicMethod("size", typeof(int), Type.EmptyTypes, typeof(Layout).Module, true);
                var il = dm.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Sizeof, (Type)k);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (int)dm.Invoke(null, null);
            });
        }

        internal static int Offset(System.Reflection.FieldInfo f)
        {
            if (!f.DeclaringType.IsValueType) return 0;
            return cache.GetOrAdd(f, k =>
            {
                // The distance of the field from the start of a boxed instance's value.
                var dm = new System.Reflection.Emit.DynamicMethod("offset", typeof(long), new[] { typeof(object) }, typeof(Layout).Module, true);
                var il = dm.GetILGenerator();
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Unbox, f.DeclaringType);
                il.Emit(System.Reflection.Emit.OpCodes.Ldflda, f);
                il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
                il.Emit(System.Reflection.Emit.OpCodes.Unbox, f.DeclaringType);
                il.Emit(System.Reflection.Emit.OpCodes.Sub);
                il.Emit(System.Reflection.Emit.OpCodes.Conv_I8);
                il.Emit(System.Reflection.Emit.OpCodes.Ret);
                return (int)(long)dm.Invoke(null, new object[] { System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(f.DeclaringType) });
            });
        }
    }
#endregion //TypeInfo
    
    #region InternalAttributes
	/// <summary>
	/// Internal use only!
	/// Redirects the specified call to a virtual slot. If the attribute is
	/// provided for instance for address operator calls, the second 
	/// argument of the call is the address of the vslot, therefore it must 
	/// be a delegate. For load methods the call and the vslot definition must 
	/// have the same signature.
	/// </summary>
	/// <param name="vslot">ID of the vslot.</param>
	/// <remarks>The attribute is applicable to methods only.</remarks>
	[AttributeUsage(AttributeTargets.Method)]
	[Skip]
	class VslotAttribute : Attribute
	{
		internal VslotAttribute(int vslot) {}
	}
    #endregion //InternalAttributes

	#region CorlibAttribute

	/// <summary>
	/// If the compiler detects this attribute it modifies the Type.GetType and
	/// Type.GetTypeFromHandle calls to the corresponding runtime calls.
	/// </summary>
	[Skip, AttributeUsage(AttributeTargets.Assembly)]
	class CorlibAttribute : Attribute
	{
		internal CorlibAttribute()
		{
		}
	}
	#endregion //CorlibAttribute
    
    #region DcgNonGeneric
    [Managed]
    public class DcgNonGeneric
    {
        /// <summary>
        /// Prolog returns true unless overridden. Change and Epilog do nothing by default.
        /// </summary>
        [Export]
        public virtual bool Prolog(object o) { return true; }
        [Export]
        public virtual void Change(object o) {}
        
        [Export]
        public virtual void Epilog(object o) {}
    }
    #endregion //DcgNonGeneric
    
    #region DefaultValue
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false), Managed]
    class DefaultValueAttribute : Attribute
    {
   		public DefaultValueAttribute() {}
    }
    #endregion //DefaultValue
    
    #region Environment
	/// <summary>
	/// Provides a set of services which is specific to the target environment.
	/// This is a static managed helper class.
	/// </summary>
	static public class Environment
	{
		#region Constants

		/// <summary>
		/// Represents a object which provides information from an image header.
		/// </summary>
		[StructLayout(LayoutKind.Explicit, Size = 128)]
		[Managed]
		public struct ImageHeader
		{
			/// <summary>Representing the image header of the current domain (size: 128 Bytes).
			/// Downloadable parts may compare this values with the real image header in future system versions.
			/// They changed in case of a major system software upgrade.</summary>
			[FieldOffset(0)]
			private uint sign;

			[FieldOffset(80)]
			private uint metaSign;

			[FieldOffset(84)]
			private uint codeSign;


			#region Read Only Properties
			/// <summary>
			/// Gets the signature of the meta information part of the downloadable image.
			/// May be used to identify a binary after restoring the system.
			/// </summary>
			/// <value>The meta signature value.</value>
			public uint MetaSign 
			{ 
				get
				{
					return this.metaSign;
				}
			}

			/// <summary>
			/// Gets the signature of the code part of the downloadable image.
			/// May be used to identify a binary after restoring the system.
			/// </summary>
			/// <value>The code signature value.</value>
			public uint CodeSign 
			{ 
				get
				{
					return this.codeSign;
				}
			}

			/// <summary>
			/// Determines whether if is valid.
			/// </summary>
			/// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
			public bool IsValid
			{ 
				get
				{
					// Validity depends only on the first 32-bit word at offset 0 matching this
					// fixed constant. The signatures at 80 and 84 are not checked.
					return this.sign == 1162038354u;
				}
			}

			/// <summary>
			/// Gets the friendly name of the image.
			/// </summary>
			/// <value>A friendly name for the image.</value>
			public string Name
			{ 
				get
				{
					// The name comes from the managed application domain, not from the header
					// bytes.
					return AppDomain.CurrentDomain.FriendlyName;
				}
			}
            #endregion
		}

		#endregion

		#region Fields

		[Managed]
		unsafe static internal void* AppDomainHandle;

		[Managed]
		static bool abortRequest;

		#endregion

		#region Construction
		[Managed]
		unsafe static Environment()
		{
			// The handle is set only when the host stored it under this key. Otherwise
			// AppDomainHandle stays null, and every method that forwards AppDomainHandle passes
			// null.
			object o = AppDomain.CurrentDomain.GetData("ECLR_APPDOMAIN_HANDLE");
			if (o != null)
			{
				// If used in non ECLR environment it is uninitialized ...
				AppDomainHandle = ((IntPtr)o).ToPointer();
			}
		}
		#endregion

		#region Methods

		#region Time

		/// <summary>
		/// Gets a 32 bit tick time in microsecond resolution.
		/// </summary>
		/// <returns>The microsecond time.</returns>
    /// <remarks>The time wrapps after 1.2 hours.</remarks>
		public static uint GetMicroTickCount()
		{
			// DateTime ticks are 100 ns units, so dividing by 10 gives microseconds. The uint cast
			// keeps the low 32 bits, so the value wraps every 2^32 µs, about 4295 s or 71.6
			// minutes. It follows local wall-clock time, so clock or daylight-saving changes make
			// it jump.
			return (uint)(System.DateTime.Now.Ticks / 10);
		}

		/// <summary>
		/// Gets a monotonic 64 bit tick time in microsecond resolution.
		/// </summary>
		/// <returns>The microsecond time.</returns>
		public static ulong GetMicroTickCount64()
		{
			return (ulong)(System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000000.0));
		}

		#endregion

		/// <summary>
		/// Tests if multithreading is supported on the firmware or not.
		/// </summary>
		/// <returns>true if the firmware is multithreaded.</returns>
		public static bool IsThreading()
		{
			return true;
		}

		/// <summary>
		/// Tests if the code runs within the ECLR environment.
		/// </summary>
		/// <returns>true if running within the ECLR environment.</returns>
		public static bool IsEclr()
		{
			return false;
		}

		unsafe internal static bool IsPrimaryDomain(void* domainHandle)
		{
			return true; // one domain on this machine: the primary
		}

		unsafe internal static bool IsPrimaryDomain2(void* domainHandle, object o)
		{
			return true;
		}

		/// <summary>Restricts a managed CLR thread to a bit pattern of cores.</summary>
		/// <param name="threadId">The thread ID.</param>
		/// <param name="coreId">A bit oriented Cpu core ranking.</param>
		/// <returns>If the operation was successfull.</returns>
		/// <remarks>Re-deploying of native threads will be ignored!</remarks>
		internal static bool SetCPUAffinity(int threadId, int coreId)
		{
			return false;
		}

		/// <summary>Gets a bit pattern of cores which currently runs a thread.</summary>
		/// <param name="threadId">The thread ID.</param>
		/// <returns>A bit oriented Cpu core ranking of the thread.</returns>
		internal static int GetCPUAffinity(int threadId)
		{
			return 0;
		}

		#region Culture

		/// <summary>Changes the culture used for the current thread.</summary>
        /// <param name="cultureId">The culture to be set.</param>
		/// <remarks>
		/// If an inheritance pattern is set to 'explicite_parent' this means that after domain switches
		/// the target domain will have the same culture as the starting one.
		/// If set to 'override_parent_by_explicite_thread' the target domain has this culture before
		/// any thread are started. In that case a domain switches could result in different cultures
		/// within the different threads.
		/// See Also: Thread.CurrentCulture
		/// </remarks>
		public static void SetInitialCulture(CultureId cultureId)
		{
		}

		/// <summary>Gets the default show culture of a domain.</summary>
		/// <returns>The culture identifier.</returns>
		/// <remarks>
		/// An ECLR thread might change its own culture at runtime. The thread will not affect a setting of
		/// other threads!
		/// See Also: Thread.CurrentCulture
		/// </remarks>
		public static CultureId GetInitialCulture()
		{
            return CultureId.Invariant;
		}
		#endregion

		#region GarbageCollection

		unsafe internal static uint GCGetCapacity(void* domainHndl)
		{
            return 0;
		}

		unsafe internal static bool IsGcImplicit(void* domainHndl)
		{
            return false;
		}

		unsafe internal static void SetGcImplicit(void* domainHndl, int threshold)
		{
		}

		unsafe internal static void SetGcExplicit(void* domainHndl)
		{
		}
		#endregion

		#region Obsolete

		unsafe internal static void GetImageHeader(void* domainHndl, byte* header)
		{
		}

		unsafe internal static void DisableDownloadChange(void* domainHndl)
		{
		}

		unsafe internal static void EnableDownloadChange(void* domainHndl)
		{
		}
		#endregion

		#region [export] CreateException

		[Managed]
		[Export]
		static internal object CreateException(int exceptionType, int exceptionCode)
		{
			Exception e = null;

			// Maps a numeric exception type to a managed exception: 1 out of memory, 2 divide by
			// zero, 3 index out of range, 6 null reference, 20 overflow. Every other value,
			// including 0, yields SystemException. exceptionCode is not used.
			if (exceptionType == 1)
			{
				e = new System.OutOfMemoryException();
			}
			else if (exceptionType == 2)
			{
				e = new System.DivideByZeroException();
			}
			else if (exceptionType == 3)
			{
				e = new System.IndexOutOfRangeException();
			}
			else if (exceptionType == 6)
			{
				e = new System.NullReferenceException();
			}
			else if (exceptionType == 20)
			{
				e = new System.OverflowException();
			}
			else
			{
				e = new System.SystemException();
			}

			return e;
		}
		#endregion

		#endregion

		#region [managed] GarbageCollection

		/// <summary>
		/// Gets the garbage collector capacity of the current domain.
		/// </summary>
		/// <returns>The capacity.</returns>
		[Managed]
		unsafe public static uint GCGetCapacity()
		{
			return GCGetCapacity(AppDomainHandle);
		}

		/// <summary>
		/// Tests if the garbage collector of the current domain runs implicitly.
		/// </summary>
		/// <returns>true if implicit.</returns>
		[Managed]
		unsafe public static bool IsGcImplicit()
		{
			return IsGcImplicit(AppDomainHandle);
		}

		/// <summary>
		/// Lets the garbage collector of the current domain run implicitly.
		/// </summary>
		/// <param name="threshold">The threshold.</param>
		[Managed]
		unsafe public static void SetGcImplicit(int threshold)
		{
			SetGcImplicit(AppDomainHandle, threshold);
		}

		/// <summary>
		/// Lets the garbage collector of the current domain run explicitly.
		/// </summary>
		[Managed]
		unsafe public static void SetGcExplicit()
		{
			SetGcExplicit(AppDomainHandle);
		}
		#endregion

		#region [managed] CPU affinity

		/// <summary>Restricts a thread to a bit pattern of cores.</summary>
		/// <param name="thread">The thread.</param>
		/// <param name="coreId">A bit oriented Cpu core ranking.</param>
		/// <returns>If the operation was successfull.</returns>
		[Managed]
		public static bool SetCPUAffinity(Thread thread, int coreId)
		{
			// thread must be non-null; its managed thread id is what the internal overload
			// receives.
			return SetCPUAffinity(thread.ManagedThreadId, coreId);
		}

		/// <summary>Gets a bit pattern of cores which currently runs a thread.</summary>
		/// <param name="thread">The thread.</param>
		/// <returns>A bit oriented Cpu core ranking of the thread.</returns>
		[Managed]
		public static int GetCPUAffinity(Thread thread)
		{
			return GetCPUAffinity(thread.ManagedThreadId);
		}
		#endregion

		#region [managed] GetImageHeader

		[Managed]
		unsafe public static void GetImageHeader(out ImageHeader head)
		{
			// An out parameter must be assigned before its address is taken, so the header is
			// zeroed first. Any bytes the callee does not write stay zero.
			head = new ImageHeader();

			// The callee receives a byte pointer to the whole 128-byte struct. The layout size and
			// field offsets must match what it writes.
			fixed (ImageHeader* headPtr = &head)
			{
				GetImageHeader(AppDomainHandle, (byte*)headPtr);
			}
		}

		/// <summary>
		/// Gets the current domain handle.
		/// </summary>
		/// <returns>The handle to the appdomain.</returns>
		[Managed]
		public unsafe static UIntPtr GetCurrentDomainHandle()
		{
			// A null AppDomainHandle yields UIntPtr.Zero.
			return new UIntPtr(AppDomainHandle);
		}
		#endregion

		#region [managed] IsPrimaryDomain

		/// <summary>
		/// Tests if the current application domain is primary.
		/// </summary>
		/// <returns>true if primary.</returns>
		[Managed]
		unsafe public static bool IsPrimaryDomain(object o)
		{
			return IsPrimaryDomain2(AppDomainHandle, o);
		}
		#endregion

		#region [managed] DownloadChange

		/// <summary>
		/// Enables download change at runtime by re-resolving all symbols.
		/// </summary>
		[Managed]
		unsafe public static void EnableDownloadChange()
		{
			EnableDownloadChange(AppDomainHandle);
		}

		/// <summary>
		/// Disables download change at runtime.
		/// </summary>
		[Managed]
		unsafe public static void DisableDownloadChange()
		{
			DisableDownloadChange(AppDomainHandle);
		}
		#endregion

		#region [managed] thread control
		/// <summary>Tests the interrupt state.</summary>
		/// <remarks>Should be invoked in all functions which wait for external inputs.</remarks>
		[Managed]
		public static void CheckState()
		{
			// The flag is only polled here. A pending request takes effect at the next CheckState
			// call and stays set until ResetAbortRequest clears it.
			if (abortRequest)
			{
			  ThrowThreadInterruptedException();
			}
		}

		/// <summary>Tests the interrupt state and requests termination.</summary>
		[Managed]
		[Export]
		public static void SetAbortRequest()
		{
			abortRequest = true;
		}

		/// <summary>Resets the interrupt state.</summary>
		[Managed]
		[Export]
		public static void ResetAbortRequest()
		{
			abortRequest = false;
		}
		#endregion

		[Managed]
		internal static void ThrowThreadInterruptedException() {
			throw new ThreadInterruptedException();
		}

		[Managed]
		internal static void ThrowArgumentNullException() {
			throw new ArgumentNullException();
		}
	}
#endregion //Environment
    
#region ErrorLog

	/// <summary>Item of the error queue</summary>
	public struct ErrorMessage
	{
		/// <summary>'Timeless time stamp': 2-byte error number, 2-byte error qualifier</summary>
		public uint uErrorNumber;
		/// <summary>Time stamp: seconds since 1.1.1970 according Microsoft time</summary>
		public uint uErrorTimeStamp;
		/// <summary>Error info type.</summary>
		public ushort wErrorInfoType;
		/// <summary>handle of the module that set the error</summary>
		public ushort wErrorModul;
		/// <summary>Pointer to info buffer</summary>
		public unsafe void* pInfo;


		#region [managed] Getters
		/// <summary>Returns the 2-byte error code from 4-byte error number, ignoring the qualifier.</summary>
		[Managed]
		public int GetErrorCode()
		{
			// The cast keeps the low 16 bits. For 0x80000012 the code is 0x0012.
			return (ushort)this.uErrorNumber;
		}

		/// <summary>Returns the 2-byte error qualifier from 4-byte error number.</summary>
		[Managed]
		public int GetErrorQualifier()
		{
			// The shift moves the high 16 bits down. For 0x80000012 the qualifier is 0x8000.
			return (ushort)(this.uErrorNumber >> 16);
		}
		#endregion

		#region [managed] SetErrorNumber
		
		/// <summary>Sets the 4-byte error number given the 2-byte error code and 2-byte qualifier.</summary>
		/// <param name="code">the 2-byte error code</param>
		/// <param name="qualifier">the 2-byte error qualifier</param>
		[Managed]
		public void SetErrorNumber(ushort code, ushort qualifier)
		{
			// The qualifier goes in the high half and the code in the low half. Code 0x0012 with
			// qualifier 0x2000 gives 0x20000012, the inverse of the two getters.
			this.uErrorNumber = code + ((uint)qualifier << 16);
		}
		#endregion
	}

	/// <summary>Provides access to the error queue.</summary>
	public static class ErrorLog
	{
		/// <summary>Adds an error with additional information to the error queue.</summary>
		unsafe public static void SetError(ushort errorQualifier, ushort errorIdentifier, ushort uModuleHandle, ushort errorType, void* errorInfo, ushort infoSize)
		{
		}

		/// <summary>Adds an error to the error queue.</summary>
		public static void SetError(ushort errorQualifier, ushort errorIdentifier, ushort uModuleHandle)
		{
		}

		internal static void SetError2(ushort errorQualifier, ushort errorIdentifier, ushort uModuleHandle, string message)
		{
		}

		/// <summary>Adds an error message to the error queue.</summary>
		/// <param name="message">The message text.</param>
		[Managed]
		public static void SetError(string message)
		{
			// Errors and warnings share identifier 18 and differ only in the qualifier, 0x8000
			// here and 0x2000 in SetWarning.
			SetError2((ushort)ErrorCodes.ErrorQualifier, (ushort)ErrorCodes.UniversalMessage, Helper.GetHandle(), message);
		}

		/// <summary>Adds a warning message to the error queue.</summary>
		/// <param name="message">The message text.</param>
		[Managed]
		public static void SetWarning(string message)
		{
			SetError2((ushort)ErrorCodes.WarningLevel1Qualifier, (ushort)ErrorCodes.UniversalMessage, Helper.GetHandle(), message);
		}

		/// <summary>Clears the error queue.</summary>
		public static void ClearErrorLog()
		{
		}

		/// <summary>Gets the maximum number of entries of the error queue.</summary>
		public static int GetMaximumErrorListSize()
		{
			return 100;
		}

		/// <summary>Gets the number of entries currently in the error queue.</summary>
		public static int GetCurrentNumberOfErrors()
		{
			return 0;
		}

		/// <summary>Gets an entry of the error queue.</summary>
		public static int GetError(int nErrorNumber, ref ErrorMessage zErrMsg)
		{
			return 0;
		}
	}
#endregion //ErrorLog
    
    #region ExportAttribute
	/// <summary>
	/// If this attribute is specified somewhere, the linker is forced to export this item
	/// </summary>
	[Skip, AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method)]
	public class ExportAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="Eclr.ExportAttribute"/> class.</summary>
		public ExportAttribute()
		{
		}
	}
    #endregion //ExportAttribute

	/// <summary>
	/// Specifies additional runtime semantics to return, invoke and byte array arguments.
	/// </summary>
	[Skip, AttributeUsage(AttributeTargets.Method)]
	class InternalCallAttribute : Attribute
	{
        /// <summary>
        /// Constructor that initializes the internal call attribute
        /// </summary>
        public InternalCallAttribute() {}
	}

    #region [Managed]
    
    /// <summary>
	/// If compiling a corlib, all methodes and properties marked by manged are replaced by corresponding
	/// managed versions
	/// </summary>
	[Skip, AttributeUsage(
		AttributeTargets.Constructor
		| AttributeTargets.Assembly
		| AttributeTargets.Class
		| AttributeTargets.Struct
		| AttributeTargets.Enum
		| AttributeTargets.Delegate
		| AttributeTargets.Interface
		| AttributeTargets.Method
		| AttributeTargets.Property
		| AttributeTargets.Field)]
	public class ManagedAttribute : Attribute
	{
		/// <summary>
		/// Constructor that initializes the 'managed' attribute
		/// </summary>
		public ManagedAttribute() {}
	}
    #endregion //[Managed]

	#region [NativeAttribute]
	/// <summary>
	/// If this attribute is specified somewhere, all methods and fields visible become native
	/// </summary>
	[Skip, AttributeUsage(
		AttributeTargets.Class
		| AttributeTargets.Struct
		| AttributeTargets.Enum
		| AttributeTargets.Method
		| AttributeTargets.Assembly)]
	public class NativeAttribute : Attribute
	{
		/// <summary>
		/// Initializes a new instance of the
		/// <see cref="Eclr.NativeAttribute"/> class.</summary>
		public NativeAttribute()
		{
		}
	}
	#endregion //[NativeAttribute]

	#region OPC
    [Skip, AttributeUsage(AttributeTargets.Field)]
    public class OPCAttribute : Attribute
    {
        public OPCAttribute (){}
    }
    #endregion
    
	#region EMU section

	/// <summary>
	/// This class copies Emulator Mathematics to Eclr manged part
	/// by copying they are avilabile on target
	/// </summary>
	static public class Emu
	{
		//--------Arithmetic Functions--------//
		public static int add(int a, int b)
		{
			return a + b;
		}
		public static long addl(long a, long b)
		{
			return a + b;
		}
		public static int sub(int a, int b)
		{
			return a - b;
		}

		public static long subl(long a, long b)
		{
			return a - b;
		}
		public static int mul(int a, int b)
		{
			// In the default unchecked context overflow wraps modulo 2^32; for example
			// int.MaxValue * 2 gives -2. The same applies to add, sub, and the long and unsigned
			// forms modulo their width.
			return a * b;
		}
		public static uint mulu(uint a, uint b)
		{
			return a * b;
		}
		public static int div(int a, int b)
		{
			// b == 0 throws DivideByZeroException, and int.MinValue / -1 throws OverflowException
			// on .NET. The same holds for the long variants.
			return a / b;
		}

		/// <summary>
		/// A division fault surfaces as an exception before the method returns. The bool result
		/// reports success to the checked callers.
		/// </summary>
		public static bool div3(int a, int b, out int c)
		{
			c = a / b;
			return true;
		}
		public static uint divu(uint a, uint b)
		{
			return a / b;
		}
		public static bool divu3(uint a, uint b, out uint c)
		{
			c = a / b;
			return true;
		}
		[Managed]
		public static int divChecked(int a, int b)
		{
			int res;
			// Helper.div0 is called only when div3 reports failure, and res is returned unchanged
			// otherwise.
			if (!div3(a, b, out res))
			{
				Helper.div0();
			}
			return res;
		}
		[Managed]
		public static uint divuChecked(uint a, uint b)
		{
			uint res;
			if (!Emu.divu3(a, b, out res))
			{
				Helper.div0();
			}
			return res;
		}
		public static int rem(int a, int b)
		{
			// The remainder takes the sign of the dividend: rem(-5, 3) is -2.
			return a % b;
		}
		public static uint remu(uint a, uint b)
		{
			return a % b;
		}

		public static long divl(long a, long b)
		{
			return a / b;
		}
		public static bool divl3(long a, long b, out long c)
		{
			c = a / b;
			return true;
		}
		public static ulong divul(ulong a, ulong b)
		{
			return a / b;
		}

		public static bool divul3(ulong a, ulong b, out ulong c)
		{
			c = a / b;
			return true;
		}
		[Managed]
		public static long divlChecked(long a, long b)
		{
			long res;
			if (!Emu.divl3(a, b, out res))
			{
				Helper.div0();
			}
			return res;
		}
		[Managed]
		public static ulong divulChecked(ulong a, ulong b)
		{
			ulong res;
			if (!Emu.divul3(a, b, out res))
			{
				Helper.div0();
			}
			return res;
		}

		public static long reml(long a, long b)
		{
			return a % b;
		}

		public static ulong remul(ulong a, ulong b)
		{
			return a % b;
		}

		public static long mull(long a, long b)
		{
			return a * b;
		}
		public static ulong mulul(ulong a, ulong b)
		{
			return a * b;
		}
		public static int neg(int a)
		{
			// Unchecked negation of int.MinValue returns int.MinValue itself.
			return (-a);
		}
		public static long negl(long a)
		{
			return (-(a));
		}

		public static uint shl(uint a, ushort shift)
		{
			// C# masks the shift count to the low 5 bits for 32-bit operands and the low 6 bits
			// for 64-bit operands, so shl(1, 33) is 2, not 0.
			return a << shift;
		}
		public static ulong shll(ulong a, ushort shift)
		{
			return a << shift;
		}
		public static int shr(int a, ushort shift)
		{
			// >> on a signed operand sign-extends: shr(-8, 1) is -4. shru and shrul fill with
			// zeros.
			return a >> shift;
		}
		public static long shrl(long a, ushort shift)
		{
			return a >> shift;
		}
		public static uint shru(uint a, ushort shift)
		{
			return a >> shift;
		}
		public static ulong shrul(ulong a, ushort shift)
		{
			return a >> shift;
		}
		public static bool ceq ( int a, int b) { return a == b;}
		public static bool ceql ( long a, long b) { return a == b;}
		public static bool cgt ( int a, int b) { return a > b;}
		public static bool cgtu ( uint a, uint b) { return a > b;}
		public static bool cgtl ( long a, long b) { return a > b;}
		public static bool cgtul ( ulong a, ulong b) { return a > b;}
		public static bool clt ( int a, int b) { return a < b;}
		public static bool cltu ( uint a, uint b) { return a < b;}
		public static bool cltl ( long a, long b) { return a < b;}
		public static bool cltul ( ulong a, ulong b) { return a < b;}

		public static float addf(float a, float b) { return a + b;}

		public static float subf(float a, float b) { return a - b;}
		public static float mulf(float a, float b) { return a * b;}
		/// <summary>
		/// Floating division by zero does not throw; it yields infinity, or NaN for 0/0.
		/// </summary>
		public static float divf(float a, float b) { return a / b;}
		public static bool divf3(float a, float b, out float c) {c = a / b; return true;}
		[Managed]
		public static float divfChecked(float a, float b) { float c;  if (!Emu.divf3(a,b,out c)) {Helper.div0();} return c;}
		/// <summary>
		/// Floating remainder also follows the dividend's sign: remf(-5.5f, 2f) is -1.5f.
		/// </summary>
		public static float remf(float a, float b) { return a % b;}

		public static float negf(float a) { return -a;}

		public static double addd(double a, double b) { return a + b;}

		public static double subd(double a, double b) { return a - b;}
		public static double muld(double a, double b) { return a * b;}
		public static double divd(double a, double b) { return a / b;}
		public static bool divd3(double a, double b, out double c) {c = a / b; return true;}
		[Managed]
		public static double divdChecked(double a, double b) { double c;  if (!Emu.divd3(a, b, out c)) {Helper.div0();} return c;}
		public static double remd(double a, double b) { return a % b;}
		public static double negd ( double a){ return -a;}

		//Comparison with double and float apparently always is done.
		public static bool ceqf ( float a, float b) { return a == b;}
		public static bool cgtf ( float a, float b) { return a > b;}
		public static bool cltf ( float a, float b) { return a < b;}
		public static bool ceqd ( double a, double b) { return a == b;}
		public static bool cgtd ( double a, double b) { return a > b;}
		public static bool cltd ( double a, double b) { return a < b;}

		//Cast Convert
		public static float ci4f(int a) {return (float)a;}
		public static float cu4f(uint a) {return (float)a;}
		/// <summary>
		/// A float holds 24 significant bits, so longs above 2^24 may round. For example, 16777217
		/// becomes 16777216.
		/// </summary>
		public static float ci8f(long a) {return (float)a;}
		public static float cu8f(ulong a) {return (float)a;}
		/// <summary>
		/// Out-of-range or NaN inputs give an unspecified result in an unchecked conversion rather
		/// than an exception.
		/// </summary>
		public static int cfi4(float a) { return (int)a;}
		public static uint cfu4(float a) { return (uint)a;}
		public static long cfi8(float a) { return (long)a;}
		public static ulong cfu8(float a) { return (ulong)a;}
		public static double ci4d(int a) {return (double)a;}
		public static double cu4d(uint a) {return (double)a;}
		public static double ci8d(long a) {return (double)a;}
		public static double cu8d(ulong a) {return (double)a;}
		public static int cdi4(double a) { return (int)a;}
		public static uint cdu4(double a) { return (uint)a;}
		public static long cdi8(double a) { return (long)a;}
		public static ulong cdu8(double a) { return (ulong)a;}

		public static double cfd(float a) {return (double)a;}
		public static float cdf(double a) { return (float)a;}

		#region add-only Math

		//--------Math Functions--------//
		public static float Sin(float a) { return (float)Math.Sin(a);}
		public static float Cos(float a) { return (float)Math.Cos(a); }
		public static float Tan(float a) { return (float)Math.Tan(a);}
		public static float Asin(float a) { return (float)Math.Asin(a);}
		public static float Acos(float a) { return (float)Math.Acos(a);}
		public static float Atan(float a) { return (float)Math.Atan(a);}
		public static float Exp(float a) { return (float)Math.Exp(a);}
		public static float Log(float a) { return (float)Math.Log(a);}
		public static float Log10(float a) { return (float)Math.Log10(a);}
		public static float Sqrt(float a) { return (float)Math.Sqrt(a);}
		public static float Pow(float a, float b) { return (float)Math.Pow(a, b);}
		/// <summary>
		/// The exponent is widened to double, so large uint exponents are passed exactly to
		/// Math.Pow.
		/// </summary>
		public static float PowU4(float a, uint b) { return (float)Math.Pow(a, (double)b);}
		public static float PowI4(float a, int b) { return (float)Math.Pow(a, (double)b);}
		public static uint U4mulF(uint a, float b) // add 0.5 rounds instead of cuts
		{
			// The product is computed in double and 0.5 is added before truncation, so
			// non-negative results round half up. With a = 7 and b = 0.5f, 3.5 + 0.5 = 4. A
			// negative product gives an unspecified uint.
			return (uint)((double)a * (double)b + 0.5);
		}
		public static uint U4divF(uint a, float b) // add 0.5 rounds instead of cuts
		{
			// Same rounding as U4mulF. With a = 7 and b = 2f, 3.5 + 0.5 gives 4. When b is 0, the
			// double division gives infinity, so the cast result is unspecified.
			return (uint)((double)a/ (double)b + 0.5);
		}
		#endregion //add-only Math
	}
	#endregion //EMU section
}
