/*
 * Thread-safe registry that hands out uint handles for values. Without reuse, New counts upward
 * from the last handle issued. With reuse, it takes the lowest free number starting at 1. Find
 * returns the default of T for an unknown handle, and Close can dispose the value before removing
 * it.
 */
using System.Collections.Generic;
using System;

namespace com.bratanix
{
    public class Handler<T>
    {
        private readonly bool reuseHandles = false;
        private uint lastHandle = 0;
        private readonly object handlesLock = new object();
        private readonly Dictionary<uint,T> handles = new Dictionary<uint, T>();

        public Handler(bool reuseHandles = false)
        {
            this.reuseHandles = reuseHandles;
        }

        public uint New(T value)
        {
            lock (handlesLock) {
                // With handles 1, 2 and 3 issued and 2 closed, reuse gives 2 and no reuse gives 4.
                uint newHandle = reuseHandles ? 1U : lastHandle + 1;
                if (reuseHandles)
                    while (handles.ContainsKey(newHandle))
                        newHandle++;
                handles.Add(newHandle, value);
                lastHandle = newHandle;
                return newHandle;
            }
        }

        public T Find(uint handle)
        {
            lock (handlesLock) {
                handles.TryGetValue(handle, out T item);
                return item;
            }
        }

        /// <summary>
        /// Lookup and removal each take the lock separately, and Dispose runs outside the lock. A
        /// handle that maps to null is neither disposed nor removed.
        /// </summary>
        public void Close(uint handle, bool dispose = false)
        {
            T item = Find(handle);
            if (item == null)
                return;
            if (dispose && item is IDisposable)
                ((IDisposable)item).Dispose();
            lock (handlesLock) {
                handles.Remove(handle);
            }
        }
    }
}
