/*
 * Maps objects to integer handles under a lock on the instance. A handle is the 1-based list
 * index, so 0 never names an entry. Remove nulls a slot, and the next Add reuses the lowest freed
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evlarel.Iec.Sockets.Shared
{
    internal class Cache
    {
        internal const int InvalidHandle = 0;

        private enum limits
        {
            MaxNumOfElements = 100
        }
        internal int Add(object t)
        {
            lock (this)
            {
                int i;
                for (i = 0; i < list.Count; ++i) { if (list[i] == null) { list[i] = t; break; } }
                if (i == list.Count) { list.Add(t); }
                // Example: with slots [a, null, c], Add(x) fills index 1 and returns handle 2.
                return i + 1;
            }
        }
        internal object At(int handle)
        {
            object res = null;
            lock (this)
            {
                if (IsHandleValid(handle)) { res = list[handle - 1]; }
            }
            return res;
        }
        internal void Remove(int handle)
        {
            lock (this)
            {
                if (IsHandleValid(handle)) { list[handle - 1] = null; }
            }
        }
        public int MaxNumOfCacheElements() { return (int)limits.MaxNumOfElements; }

        private List<object> list = new List<object>();

        private bool IsHandleValid(int handle) { return (handle > 0) && !(handle > list.Count); }
    }

}
