// The runtime's part for the example: calls EvlarelDomain's entry points, creates the named
// blocks, sets their inputs, calls [Initialization] once and [Execution] every ~10 ms, and
// prints the outputs whenever they change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Iec61131.Engineering.Prototypes;

namespace Example
{
    /// <summary>
    /// Runs blocks named on the command line through reflection: Run parses arguments into Block
    /// entries, Create builds each, and Cycle sets inputs, calls the block and prints changed
    /// outputs. Blocks run in command-line order, so an @ link to an earlier block sees this
    /// cycle's value and one to a later block the previous cycle's.
    /// </summary>
    public class Host
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        /// <summary>
        /// Output names that end the run early once the last block printed one as TRUE.
        /// </summary>
        private static readonly string[] DoneNames = { "DONE", "NDR", "VALID", "ERROR" };
        private readonly TextWriter output;
        private readonly List<Block> blocks = new List<Block>();
        /// <summary>
        /// 300 cycles with a 10 ms sleep each make a run of about 3 s unless a done flag stops it.
        /// </summary>
        private int cycles = 300;

        public Host(TextWriter output) { this.output = output; }

        private class Block
        {
            public int Index;
            public Type Type;
            public object Instance;
            public MethodInfo Init, Exec;
            public string Call;
            public readonly List<KeyValuePair<string, string>> Inputs = new List<KeyValuePair<string, string>>();
            /// <summary>
            /// Last printed text per name, so Print writes only changes and Run can test the done
            /// flags.
            /// </summary>
            public readonly Dictionary<string, string> Printed = new Dictionary<string, string>();
            /// <summary>
            /// Used for static functions and proxy calls; it stays null for instance blocks, which
            /// sends Cycle down the field path.
            /// </summary>
            public object[] Args;
        }

        public int Run(string[] args)
        {
            // Example: --cycles 50 FB_A IN=5 FB_B IN=@1.OUT makes block 1 FB_A with IN=5 and block
            // 2 FB_B whose IN follows FB_A's OUT; a NAME=value before any block fails as an
            // unknown block.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--cycles") cycles = int.Parse(args[++i]);
                else if (args[i].Contains('=') && blocks.Count > 0)
                {
                    // Splits at the first '=', so a value may itself contain '='.
                    int eq = args[i].IndexOf('=');
                    blocks[blocks.Count - 1].Inputs.Add(new KeyValuePair<string, string>(args[i].Substring(0, eq), args[i].Substring(eq + 1)));
                }
                else blocks.Add(new Block { Index = blocks.Count + 1, Type = FindType(args[i].Split('.')[0]) ?? throw new ArgumentException("unknown block " + args[i]), Call = args[i].Split('.').Skip(1).FirstOrDefault() });
            }
            if (blocks.Count == 0) throw new ArgumentException("usage: [--cycles N] BLOCK NAME=value ... [BLOCK2 ...]");

            // The runtime's thread pool has a thread ready for each block's work that waits in it.
            ThreadPool.SetMinThreads(64, 64);
            DeviceStub.Device.Start();
            // Setup, block creation, start and, in finally, stop follow in that order, so
            // OnStopPlc runs even when creating or cycling a block throws.
            Domain("OnSetupPlc", false);
            try
            {
                foreach (Block b in blocks) Create(b);
                Domain("OnStartPlc", 0);
                for (int cycle = 1; cycle <= cycles; cycle++)
                {
                    foreach (Block b in blocks) Cycle(b, cycle);
                    Block last = blocks[blocks.Count - 1];
                    if (DoneNames.Any(n => last.Printed.TryGetValue(n, out string v) && v == "TRUE"))
                        break;
                    Thread.Sleep(10);
                }
            }
            finally
            {
                Domain("OnStopPlc");
            }
            return 0;
        }

        /// <summary>Loads the parts beside the host and finds a block, function or type by name.</summary>
        internal static Type FindType(string name)
        {
            // Parts is a ';'-separated list of assembly names loaded from the base directory;
            // First throws if the host lacks that metadata.
            string[] parts = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(m => m.Key == "Parts").Value.Split(';');
            foreach (string part in parts)
                Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, part + ".dll"));
            // Searches the parts, the host and non-dynamic Iec61131 assemblies, skipping types
            // that fail to load; a simple or full name matches, and a function block or function
            // wins over another type of that name.
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => parts.Contains(a.GetName().Name) || a == typeof(Host).Assembly || a.IsDynamic == false && a.GetName().Name.StartsWith("Iec61131"))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.Name == name || t.FullName == name)
                .OrderByDescending(t => t.IsDefined(typeof(FunctionBlockAttribute)) || t.IsDefined(typeof(FunctionAttribute)))
                .FirstOrDefault();
        }

        private static void Domain(string entry, params object[] args)
        {
            Type domain = FindType("Evlarel.EvlarelDomain");
            domain.GetMethod(entry, All).Invoke(null, args);
        }

        private void Create(Block b)
        {
            MethodInfo[] methods = b.Type.GetMethods(All);
            // The instance is the ServiceManager proxy for the first interface declaring Call, and
            // Args gets one slot per parameter.
            if (b.Call != null)
            {
                // A PLC program's own call of a service: PROXY.Method NAME=value ..., the proxy got from ServiceManager.
                b.Exec = methods.First(m => m.Name == b.Call && m.IsPublic);
                b.Instance = Evlarel.System.Rsc.Services.ServiceManager.Instance.GetService(b.Type.GetInterfaces().First(i => i.GetMethod(b.Call) != null), b.Type);
                b.Args = new object[b.Exec.GetParameters().Length];
                return;
            }
            // First throws without an [Execution] method; an [Initialization] method counts only
            // if it is parameterless and not static.
            b.Exec = methods.First(m => m.IsDefined(typeof(ExecutionAttribute)));
            b.Init = methods.FirstOrDefault(m => m.IsDefined(typeof(InitializationAttribute)) && m.GetParameters().Length == 0 && !m.IsStatic);
            if (b.Exec.IsStatic)
            {
                b.Args = new object[b.Exec.GetParameters().Length];
                return;
            }
            // true allows a non-public constructor; Init runs before any input is set, so
            // command-line values replace what it sets.
            b.Instance = Activator.CreateInstance(b.Type, true);
            b.Init?.Invoke(b.Instance, null);
            // Each pointer-typed in-out field points at the pValue of a new Any made for its
            // element type's name.
            foreach (FieldInfo f in b.Type.GetFields(All).Where(f => f.FieldType.IsPointer && f.IsDefined(typeof(InOutAttribute))))
                unsafe { f.SetValue(b.Instance, Pointer.Box(Values.NewAny(f.FieldType.GetElementType().Name).pValue, f.FieldType)); }
            foreach (var input in b.Inputs)
            {
                FieldInfo f = b.Type.GetField(input.Key.Split('.')[0], All);
                if (f == null || !f.IsDefined(typeof(InputAttribute)) && !f.IsDefined(typeof(InOutAttribute))) throw new ArgumentException(b.Type.Name + " has no " + input.Key);
                // A plain in-out value is parsed once here, Values.Parse given the current value;
                // inputs and @ links are applied every cycle instead.
                if (!input.Value.StartsWith("@") && f.IsDefined(typeof(InOutAttribute)))
                    f.SetValue(b.Instance, Values.Parse(f.FieldType, input.Value, f.GetValue(b.Instance)));
            }
        }

        private void Cycle(Block b, int cycle)
        {
            foreach (var input in b.Inputs)
            {
                object value;
                if (input.Value.StartsWith("@"))
                {
                    // @N.FIELD reads field FIELD of block N's instance as it stands at this
                    // moment.
                    string[] link = input.Value.Substring(1).Split('.');
                    Block src = blocks[int.Parse(link[0]) - 1];
                    value = src.Type.GetField(link[1], All).GetValue(src.Instance);
                }
                else value = null;
                if (b.Args != null)
                {
                    // First throws if no parameter has the input's name; a link's value is used as
                    // is, other text parsed for the parameter type.
                    ParameterInfo p = b.Exec.GetParameters().First(x => x.Name == input.Key);
                    b.Args[p.Position] = value ?? Values.Parse(p.ParameterType, input.Value, null);
                    continue;
                }
                // A plain in-out value was set in Create and is skipped below, while a link is
                // written to any field.
                FieldInfo f = b.Type.GetField(input.Key.Split('.')[0], All);
                if (input.Key.Contains('.'))
                {
                    // A structure input's field: NAME.FIELD=value.
                    object s = f.GetValue(b.Instance);
                    FieldInfo g = f.FieldType.GetField(input.Key.Split('.')[1], All);
                    g.SetValue(s, value ?? Values.Parse(g.FieldType, input.Value, g.GetValue(s)));
                    // GetValue gave a boxed copy of the structure, so the changed copy must be
                    // written back or the change is lost.
                    f.SetValue(b.Instance, s);
                }
                else if (value != null || f.IsDefined(typeof(InputAttribute)))
                    f.SetValue(b.Instance, value ?? Values.Parse(f.FieldType, input.Value, f.GetValue(b.Instance)));
            }
            object ret;
            try
            {
                ret = b.Exec.Invoke(b.Instance, b.Args);
            }
            catch (TargetInvocationException e)
            {
                // The runtime's exception handling: the ESM records it (type 1 exception) for the task and the program (the block).
                DeviceStub.Device.Service<DeviceStub.DataAccess>().Record(1, e.InnerException.GetType().FullName, (uint)e.InnerException.HResult, "Main", b.Type.Name, e.InnerException.Message);
                // The run goes on, but this block prints no outputs this cycle.
                output.WriteLine("cycle " + cycle + ": #" + b.Index + " " + b.Type.Name + " threw " + e.InnerException.GetType().Name + ": " + e.InnerException.Message);
                return;
            }
            // RESULT holds the return value and by-ref parameters are printed from Args, where
            // Invoke writes them back; a block's pointer fields are formatted from the memory they
            // point to.
            if (b.Args != null)
            {
                Print(b, cycle, "RESULT", Values.Format(ret));
                foreach (ParameterInfo p in b.Exec.GetParameters().Where(p => p.ParameterType.IsByRef))
                    Print(b, cycle, p.Name, Values.Format(b.Args[p.Position]));
            }
            else
                foreach (FieldInfo f in b.Type.GetFields(All).Where(f => f.IsDefined(typeof(OutputAttribute)) || f.IsDefined(typeof(InOutAttribute))))
                    unsafe { Print(b, cycle, f.Name, f.FieldType.IsPointer ? Values.Format(f.FieldType.GetElementType(), (byte*)Pointer.Unbox(f.GetValue(b.Instance))) : Values.Format(f.GetValue(b.Instance))); }
        }

        private void Print(Block b, int cycle, string name, string value)
        {
            if (b.Printed.TryGetValue(name, out string old) && old == value)
                return;
            b.Printed[name] = value;
            output.WriteLine("cycle " + cycle + ": #" + b.Index + " " + b.Type.Name + "." + name + " = " + value);
        }
    }
}
