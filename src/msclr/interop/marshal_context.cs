/*
 * Provides managed-to-native marshaling helpers. marshal_context keeps objects in _clean_up_list
 * and disposes the disposable ones together when it is disposed. NativeBufferHandle and
 * UnicodeStringMarshaler each own one native allocation and release it in Dispose.
 * UnicodeStringMarshaler gives the caller a pointer to a Unicode copy of a string, and that
 * pointer is valid only until its Dispose runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace msclr.interop {
    internal class context_node_base {
        public context_node_base() {}
        public static bool _Needs_Context = true;
    }

    internal class marshal_context : IDisposable
    {
        /// <summary>
        /// Holds objects for the context's lifetime.
        /// </summary>
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context() {}

        private void DisposeTrackedObjects()
        {
            // Only tracked items that implement IDisposable are disposed, in the order they were
            // added; all other items are skipped. The list is then emptied, so a second Dispose
            // disposes nothing again.
            foreach (object item in _clean_up_list)
            {
                IDisposable disposable = item as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
            }
            _clean_up_list.Clear();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Tracked objects are released only when disposing is true.
            if (disposing) { DisposeTrackedObjects(); }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class NativeBufferHandle : context_node_base, IDisposable {
        private unsafe sbyte* _ptr;

        private unsafe void ReleasePointer() { Module1.FreeNativeMemory(_ptr); }

        [HandleProcessCorruptedStateExceptions]
        protected virtual unsafe void Dispose(bool disposing) {
            // Both branches free _ptr through FreeNativeMemory, after which _ptr is set to null.
            if (disposing) { Module1.FreeNativeMemory(_ptr); }
            else { ReleasePointer(); }
            _ptr = null;
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    internal class UnicodeStringMarshaler : context_node_base, IDisposable {
        private IntPtr _ip;

        /// <summary>
        /// Copies the string into unmanaged memory as null-terminated UTF-16 and writes its address
        /// to *_to_object. For a null string, StringToHGlobalUni returns IntPtr.Zero, so
        /// *_to_object becomes null.
        /// </summary>
        public unsafe UnicodeStringMarshaler(char** _to_object, string _from_object) {
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        /// <summary>
        /// The zero check and reset mean that repeated disposal frees the memory only once.
        /// </summary>
        private void FreeMarshaledString() { if (_ip != IntPtr.Zero) { Marshal.FreeHGlobal(_ip); _ip = IntPtr.Zero; } }

        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing) {
            if (disposing) { FreeMarshaledString(); }
            else { FreeMarshaledString(); }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
