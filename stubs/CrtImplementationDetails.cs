// Stand-in for the C++/CLI runtime support and the Windows loader calls that src/Module1.cs uses to
// load and unload the module: the handle cell, the load exceptions, the uninitializer, the module
// state, the at-exit lists, the init lock storage, pointer encoding and native memory release.
// There is no native C runtime and no DllMain here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// One pointer-sized slot holding the value of a GC handle.
/// </summary>
internal unsafe struct GCHandleCell
{
    internal void* _handle;
}

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

namespace CrtImplementationDetails
{
    /// <summary>
    /// The module's load context; its first field is the cell holding the current stage message.
    /// </summary>
    internal struct LanguageSupport
    {
        internal GCHandleCell _StageMessage;
    }

    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Keeps the exception that made the load fail as InnerException and the one raised while
    /// cleaning up after it as NestedException.
    /// </summary>
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        public Exception NestedException { get; }
    }

    /// <summary>
    /// Runs the handlers added to it when the process exits, the last added first.
    /// </summary>
    internal class ModuleUninitializer
    {
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

        private readonly Stack<EventHandler> handlers = new Stack<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.ProcessExit += (source, arguments) =>
            {
                while (handlers.Count > 0) { handlers.Pop()(source, arguments); }
            };
        }

        internal void AddHandler(EventHandler handler) { handlers.Push(handler); }
    }

    internal static class Progress
    {
        internal enum State { Uninitialized }
    }

    /// <summary>
    /// A type of this assembly, used to find its module.
    /// </summary>
    internal class ThisModule { }
}

internal partial class Module1
{
    internal static uint __native_dllmain_reason = 0xFFFFFFFFu;
    internal static __enative_startup_state __native_startup_state;
    internal static bool InitializedNative;
    internal static bool InitializedNativeFromCctor;
    internal static bool InitializedPerProcess;
    internal static bool Initialized;
    internal static int UnloadRegistered;
    internal static int ShutdownStarted;
    internal static int AppDomainCount;
    internal static bool ReadyFlag;
    internal static CrtImplementationDetails.Progress.State ParseProgress;
    internal static CrtImplementationDetails.Progress.State ExportProgress;
    internal static CrtImplementationDetails.Progress.State ImportProgress;
    internal static CrtImplementationDetails.Progress.State SyncProgress;
    internal static unsafe void* LockHandle;
    internal static int InitDepth;

    // The at-exit lists: begin and end are stored encoded, and so is every entry.
    internal static unsafe void* __onexitbegin_m;
    internal static unsafe void* __onexitend_m;
    internal static ulong __exit_list_size_m;
    internal static unsafe void* __onexitbegin_app_domain;
    internal static unsafe void* __onexitend_app_domain;
    internal static ulong __exit_list_size_app_domain;

    internal static unsafe std._Fac_node* FacetListHead;

    private const ulong PointerCookie = 0x2B992DDFA232UL;

    internal static bool HasNative() { return true; }

    internal static bool HasPerProcess() { return true; }

    internal static unsafe void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        InitializeDefaultAppDomain(languageSupport);
        SetHandleTarget((GCHandleCell*)languageSupport, "The C++ module failed to load during appdomain initialization.\n");
        _initatexit_app_domain();
        RegisterUnloadEvents(languageSupport);
        UnloadRegistered = 1;
        Initialized = true;
    }

    internal static void DoDefaultDomainInitialization()
    {
        if (!InitializedNative)
        {
            // No native initializers exist here; the state still passes through its stages.
            __native_startup_state = __enative_startup_state.__initializing;
            __native_startup_state = __enative_startup_state.__initialized;
            InitializedNative = true;
            InitializedNativeFromCctor = true;
        }
        if (!InitializedPerProcess)
        {
            _initatexit_m();
            RegisterTidyAtExit();
            InitializedPerProcess = true;
        }
    }

    /// <summary>
    /// Appends the function to the per-process at-exit list. Returns 0, or -1 when the list is
    /// full or not set up.
    /// </summary>
    internal static unsafe int _atexit_m(delegate*<void> function)
    {
        if (__onexitbegin_m == null) { return -1; }
        void** begin = (void**)DecodePointer(__onexitbegin_m);
        void** end = (void**)DecodePointer(__onexitend_m);
        if ((ulong)(end - begin) >= __exit_list_size_m) { return -1; }
        *end = EncodePointer(function);
        __onexitend_m = EncodePointer(end + 1);
        return 0;
    }

    internal static unsafe void _exit_callback() { RunExitList(ref __onexitbegin_m, ref __onexitend_m); }

    internal static unsafe void _app_exit_callback() { RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain); }

    /// <summary>
    /// Runs a list last registered first, frees it and ends the initialization that set it up.
    /// </summary>
    private static unsafe void RunExitList(ref void* encodedBegin, ref void* encodedEnd)
    {
        if (encodedBegin == null) { return; }
        void** begin = (void**)DecodePointer(encodedBegin);
        for (void** entry = (void**)DecodePointer(encodedEnd) - 1; entry >= begin; entry--)
        {
            ((delegate*<void>)DecodePointer(*entry))();
        }
        Marshal.FreeHGlobal((IntPtr)begin);
        encodedBegin = encodedEnd = null;
        EndInitialize();
    }

    internal static unsafe void RunTerminationSequence() { OnAppDomainExit(null); }

    /// <summary>
    /// The native C runtime's exit work. There is no native C runtime here, so there is none to do.
    /// </summary>
    internal static void _cexit() { }

    internal static unsafe void* EncodePointer(void* pointer) { return (void*)((ulong)pointer ^ PointerCookie); }

    internal static unsafe void* DecodePointer(void* pointer) { return (void*)((ulong)pointer ^ PointerCookie); }

    internal static unsafe void StoreLockHandle(object value) { LockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer(); }

    internal static object GetLockObject()
    {
        ValueType handle = GetLockHandle();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    internal static unsafe void DestroyLockObject()
    {
        ValueType handle = GetLockHandle();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            LockHandle = null;
        }
    }

    internal static unsafe void TidyFacetsAtExit()
    {
        std._Fac_tidy_reg_t registration;
        TidyFacetRegistry(&registration);
    }

    internal static unsafe void DestroyFacetNode(std._Fac_node* node)
    {
        delete(node->_Facptr);
        node->_Facptr = null;
    }

    /// <summary>
    /// Frees native memory from Marshal.AllocHGlobal; a null pointer is harmless.
    /// </summary>
    internal static unsafe void delete(void* pointer) { Marshal.FreeHGlobal((IntPtr)pointer); }

    /// <summary>
    /// The placement form: the storage belongs to the caller, so nothing is freed.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* place) { }

    internal static unsafe void FreeNativeMemory(void* pointer) { delete(pointer); }
}
