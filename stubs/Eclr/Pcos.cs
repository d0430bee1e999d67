// Stand-in for the runtime's PCOS layer (Eclr.Pcos) and the runtime types no part declares:
// service blocks whose __cb runs on a service thread, the IEC type queries, the resource's
// download-change counter.
using System;
using System.Collections.Concurrent;
using System.Iec61131Lib;
using System.Reflection;
using System.Threading;

namespace Eclr
{
    /// <summary>Marks a class whose layout the runtime keeps fixed across a download change.</summary>
    public interface IDcgFixedTypeLayout { }
}

namespace Eclr.Collections.Generic { internal class NamespaceDoc { } }

namespace Eclr.Pcos
{
    /// <summary>A block with work that runs on the service thread: __cb is called there once per announcement.</summary>
    public class ServiceFB
    {
        public virtual void __cb() { }
    }

    public static class ServiceThread
    {
        private static readonly BlockingCollection<ServiceFB> queue = new BlockingCollection<ServiceFB>();

        static ServiceThread()
        {
            Thread worker = new Thread(Run) { IsBackground = true, Name = "ServiceThread" };
            worker.Start();
        }

        /// <summary>Queues the block; the service thread calls its __cb later.</summary>
        public static void AnnounceService(ServiceFB fb)
        {
            queue.Add(fb);
        }

        private static void Run()
        {
            foreach (ServiceFB fb in queue.GetConsumingEnumerable())
            {
                try { fb.__cb(); }
                catch (Exception e) { Console.Error.WriteLine("ServiceThread: " + e); }
            }
        }
    }

    public static class Resource
    {
        private static int dcgCounter;

        /// <summary>Counts the download changes of the resource.</summary>
        public static int GetDCGCounter() { return Volatile.Read(ref dcgCounter); }

        /// <summary>The host's side: a download change happened.</summary>
        public static void IncrementDCGCounter() { Interlocked.Increment(ref dcgCounter); }
    }

    /// <summary>
    /// IEC type queries: an IEC array is a struct with an Anchor field (the first element) and
    /// the constants LB and UB; an IEC (W)STRING a struct whose header s sits at offset 0.
    /// </summary>
    public static class TypeInfo
    {
        private static Type Of(nuint rthndl) { return Eclr.TypeInfo.GetTypeFromHandle(rthndl); }

        private static bool HasField(nuint rthndl, string name, Type fieldType)
        {
            Type t = Of(rthndl);
            System.Reflection.FieldInfo f = t == null || !t.IsValueType ? null : t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return f != null && (fieldType == null || f.FieldType == fieldType);
        }

        public static bool IsIecArray(nuint rthndl)
        {
            Type t = Of(rthndl);
            return HasField(rthndl, "Anchor", null) && t.GetField("LB") != null && t.GetField("UB") != null;
        }

        public static bool IsIecString(nuint rthndl) { return HasField(rthndl, "s", typeof(IecStringEx)); }

        public static bool IsIecWString(nuint rthndl) { return HasField(rthndl, "s", typeof(IecWString)); }

        /// <summary>The element type, the element count and the upper bound of an IEC array.</summary>
        public static bool GetIecArrayProperty(nuint rthndl, ref nuint elemType, ref int count, ref int bound)
        {
            if (!IsIecArray(rthndl))
                return false;
            Type t = Of(rthndl);
            int lb = Convert.ToInt32(t.GetField("LB").GetValue(null)), ub = Convert.ToInt32(t.GetField("UB").GetValue(null));
            elemType = Eclr.TypeInfo.GetHandleFromType(t.GetField("Anchor", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).FieldType);
            count = ub - lb + 1;
            bound = ub;
            return true;
        }
    }
}
