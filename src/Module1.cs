/*
 * Supplies low-level helpers for a mixed native/managed module: construct and copy routines for
 * container element slots, pointer swaps and address helpers, wrappers over SQLite query, table
 * and statement objects, and the module's load and unload bookkeeping. Loading runs through
 * TryLoadModule, which counts the app domain and reports failures using stage-specific text kept
 * in a GC handle cell. Unloading runs through OnProcessExit or CleanupOnFailure, where the last
 * domain to leave runs the termination sequence. Exit-list initialization is guarded by a lazily
 * created lock object, and a nesting depth counter controls how long that lock object lives.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;

internal partial class Module1
{
    /// <summary>
    /// SQLite's fundamental type code for a NULL column value; the null checks below compare
    /// GetFieldDataType's result against it.
    /// </summary>
    private const int SQLITE_NULL = 5;

    /// <summary>
    /// Copy-constructs an align group into the slot at _Ptr from _V0, and does nothing for a null
    /// slot. If the copy throws, ok stays false and the finally passes _Ptr to delete before the
    /// exception propagates.
    /// </summary>
    internal static unsafe void CopyAlignGroup(std.AlignGroupAllocator* _Al, Chromatogram_Peak_Group_Compound_Align* _Ptr, Chromatogram_Peak_Group_Compound_Align* _V0)
    {
        // ok becomes true only after the copy completes or the slot is null, so the finally can
        // tell success apart from a thrown exception.
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                CopyConstructAlignGroup(_Ptr, _V0);
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    /// <summary>
    /// Follows the same pattern as CopyAlignGroup for adduct configure nodes: a null target is
    /// skipped, and a throwing copy leads to delete on the target.
    /// </summary>
    internal static unsafe void CopyAdductConfigure(std.AdductConfigAllocator* _Al, adduct_configure_node* _Ptr, adduct_configure_node* _V0)
    {
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                CopyConstructAdductConfigure(_Ptr, _V0);
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    /// <summary>
    /// Exchanges the two string pointers themselves; the characters they point to are neither moved
    /// nor copied.
    /// </summary>
    internal static unsafe void SwapStringPointers(sbyte** _Left, sbyte** _Right)
    {
        sbyte* _Tmp = *_Left;
        *_Left = *_Right;
        *_Right = _Tmp;
    }

    /// <summary>
    /// Widens *_V0 into *_Ptr. Every float is exactly representable as a double, so 1.5f stores
    /// exactly 1.5. A null _Ptr skips the write, and an exception during the write sends _Ptr to
    /// delete.
    /// </summary>
    internal static unsafe void ConstructDoubleFromFloat(std.DoubleAllocator* _Al, double* _Ptr, float* _V0)
    {
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                *_Ptr = *_V0;
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    /// <summary>
    /// Narrows *_V0 into *_Ptr, rounding to the nearest float. For example, 0.1 becomes
    /// 0.100000001490116, and a magnitude beyond float range such as 1e300 becomes infinity. Null
    /// handling and the failure path match ConstructDoubleFromFloat.
    /// </summary>
    internal static unsafe void ConstructFloatFromDouble(std.FloatAllocator* _Al, float* _Ptr, double* _V0)
    {
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                *_Ptr = (float)*_V0;
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    /// <summary>
    /// Returns its argument unchanged; every AddressOf helper in this class does the same for its
    /// own pointer type.
    /// </summary>
    internal static unsafe Chromatogram_Peak_Group* AddressOfPeakGroup(Chromatogram_Peak_Group* _Arg) { return _Arg; }

    internal static unsafe peak_adduct_annotation_point* AddressOfAnnotationPoint(peak_adduct_annotation_point* _Arg) { return _Arg; }

    internal static unsafe Chromatogram_Peak_Group_Compound_Align* AddressOfAlignGroup(Chromatogram_Peak_Group_Compound_Align* _Arg) { return _Arg; }

    internal static unsafe std.dy.PointerBox* AddressOfPointerBox(std.dy.PointerBox* _Arg) { return _Arg; }

    /// <summary>
    /// Performs the same pointer exchange as SwapStringPointers.
    /// </summary>
    internal static unsafe void SwapStringPointerValues(sbyte** _Left, sbyte** _Right)
    {
        sbyte* _Tmp = *_Left;
        *_Left = *_Right;
        *_Right = _Tmp;
    }

    /// <summary>
    /// Swaps the single sbyte values stored at the two addresses.
    /// </summary>
    internal static unsafe void SwapSbyteValues(sbyte* _Left, sbyte* _Right)
    {
        sbyte _Tmp = *_Left;
        *_Left = *_Right;
        *_Right = _Tmp;
    }

    /// <summary>
    /// Performs the same widening as ConstructDoubleFromFloat, but takes the alternate allocator
    /// type.
    /// </summary>
    internal static unsafe void ConstructDoubleFromFloatAlt(std.DoubleAllocatorAlt* _Al, double* _Ptr, float* _V0)
    {
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                *_Ptr = *_V0;
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    /// <summary>
    /// Performs the same narrowing as ConstructFloatFromDouble, but takes the alternate allocator
    /// type.
    /// </summary>
    internal static unsafe void ConstructFloatFromDoubleAlt(std.FloatAllocatorAlt* _Al, float* _Ptr, double* _V0)
    {
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                *_Ptr = (float)*_V0;
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    internal static unsafe sbyte** AddressOfStringPointer(sbyte** _Arg) { return _Arg; }

    internal static unsafe Data_Point* AddressOfDataPoint(Data_Point* _Arg) { return _Arg; }

    /// <summary>
    /// Matches ConstructDoubleFromFloatAlt: it widens into the slot, skips a null slot, and deletes
    /// the slot if the write throws.
    /// </summary>
    internal static unsafe void AssignDoubleFromFloat(std.DoubleAllocatorAlt* _Al, double* _Ptr, float* _V0)
    {
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                *_Ptr = *_V0;
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    /// <summary>
    /// Matches ConstructFloatFromDoubleAlt, including the rounding and the overflow to infinity.
    /// </summary>
    internal static unsafe void AssignFloatFromDouble(std.FloatAllocatorAlt* _Al, float* _Ptr, double* _V0)
    {
        bool ok = false;
        try
        {
            if (_Ptr == null) { ok = true; }
            else
            {
                *_Ptr = (float)*_V0;
                ok = true;
            }
        }
        finally { if (!ok) { delete(_Ptr, _Ptr); } }
    }

    /// <summary>
    /// Empties the buffer by nulling mpBuf without freeing anything, so any memory mpBuf held is no
    /// longer reachable through this object.
    /// </summary>
    internal static unsafe CppSQLite3Buffer* ResetBuffer(CppSQLite3Buffer* __this)
    {
        __this->mpBuf = null;
        return __this;
    }

    /// <summary>
    /// Releases the buffer with sqlite3_free and then nulls mpBuf. Because of the null check, a
    /// second call, or a call after ResetBuffer, frees nothing.
    /// </summary>
    internal static unsafe void FreeBuffer(CppSQLite3Buffer* __this)
    {
        sbyte* buffer = __this->mpBuf;
        if (buffer != null)
        {
            sqlite3_free(buffer);
            __this->mpBuf = null;
        }
    }

    /// <summary>
    /// Behaves the same as FreeBuffer.
    /// </summary>
    internal static unsafe void ReleaseBuffer(CppSQLite3Buffer* __this)
    {
        sbyte* buffer = __this->mpBuf;
        if (buffer != null)
        {
            sqlite3_free(buffer);
            __this->mpBuf = null;
        }
    }

    /// <summary>
    /// Delegates entirely to ClearBinaryBuffer.
    /// </summary>
    internal static unsafe void ClearBinary(CppSQLite3Binary* __this) { ClearBinaryBuffer(__this); }

    /// <summary>
    /// Resolves the column name to an index and returns GetBlob's result for that index; nLen
    /// receives the length reported by GetBlob.
    /// </summary>
    internal static unsafe byte* GetBlobByName(CppSQLite3Query* __this, sbyte* szField, int* nLen)
    {
        int nField = GetFieldIndex(__this, szField);
        return GetBlob(__this, nField, nLen);
    }

    /// <summary>
    /// Returns true only when the column's reported type equals SQLITE_NULL (5); every other type
    /// code counts as not null.
    /// </summary>
    internal static unsafe bool IsFieldNull(CppSQLite3Query* __this, int nField) { return GetFieldDataType(__this, nField) == SQLITE_NULL; }

    /// <summary>
    /// Name-based form of IsFieldNull; it looks up the column index first.
    /// </summary>
    internal static unsafe bool IsFieldNullByName(CppSQLite3Query* __this, sbyte* szField)
    {
        int nField = GetFieldIndex(__this, szField);
        return GetFieldDataType(__this, nField) == SQLITE_NULL;
    }

    /// <summary>
    /// Returns nNullValue for a NULL cell and otherwise parses the cell text with atoi. For
    /// example, "42" gives 42 and "12abc" gives 12, while text without leading digits gives 0, so a
    /// result of 0 does not by itself mean NULL.
    /// </summary>
    internal static unsafe int GetIntegerField(CppSQLite3Table* __this, int nField, int nNullValue)
    {
        if (IsTableFieldNull(__this, nField)) { return nNullValue; }
        return atoi(GetTableFieldValue(__this, nField));
    }

    /// <summary>
    /// Name-based version of GetIntegerField, with the same NULL fallback.
    /// </summary>
    internal static unsafe int GetIntegerFieldByName(CppSQLite3Table* __this, sbyte* szField, int nNullValue)
    {
        if (IsTableFieldNull(__this, szField)) { return nNullValue; }
        return atoi(GetTableFieldValue(__this, szField));
    }

    /// <summary>
    /// Returns fNullValue for a NULL cell and otherwise parses the cell text with atof. For
    /// example, "3.5" gives 3.5, and text that cannot be parsed gives 0.0.
    /// </summary>
    internal static unsafe double GetFloatField(CppSQLite3Table* __this, int nField, double fNullValue)
    {
        if (IsTableFieldNull(__this, nField)) { return fNullValue; }
        return atof(GetTableFieldValue(__this, nField));
    }

    /// <summary>
    /// Name-based version of GetFloatField, with the same fallback.
    /// </summary>
    internal static unsafe double GetFloatFieldByName(CppSQLite3Table* __this, sbyte* szField, double fNullValue)
    {
        if (IsTableFieldNull(__this, szField)) { return fNullValue; }
        return atof(GetTableFieldValue(__this, szField));
    }

    /// <summary>
    /// Returns szNullValue for a NULL cell and otherwise the pointer produced by
    /// GetTableFieldValue.
    /// </summary>
    internal static unsafe sbyte* GetStringField(CppSQLite3Table* __this, int nField, sbyte* szNullValue)
    {
        if (IsTableFieldNull(__this, nField)) { return szNullValue; }
        return GetTableFieldValue(__this, nField);
    }

    internal static unsafe sbyte* GetStringFieldByName(CppSQLite3Table* __this, sbyte* szField, sbyte* szNullValue)
    {
        if (IsTableFieldNull(__this, szField)) { return szNullValue; }
        return GetTableFieldValue(__this, szField);
    }

    /// <summary>
    /// Maps the named parameter to its index with GetBindParameterIndex, then binds the string at
    /// that index. The binders below follow the same two steps for int, double, blob and NULL
    /// values.
    /// </summary>
    internal static unsafe void BindStringByName(CppSQLite3Statement* __this, sbyte* szParam, sbyte* szValue)
    {
        int nParam = GetBindParameterIndex(__this, szParam);
        Bind(__this, nParam, szValue);
    }

    internal static unsafe void BindIntByName(CppSQLite3Statement* __this, sbyte* szParam, int nValue)
    {
        int nParam = GetBindParameterIndex(__this, szParam);
        Bind(__this, nParam, nValue);
    }

    internal static unsafe void BindDoubleByName(CppSQLite3Statement* __this, sbyte* szParam, double dValue)
    {
        int nParam = GetBindParameterIndex(__this, szParam);
        Bind(__this, nParam, dValue);
    }

    /// <summary>
    /// Passes the blob through with its byte count nLen.
    /// </summary>
    internal static unsafe void BindBlobByName(CppSQLite3Statement* __this, sbyte* szParam, byte* blobValue, int nLen)
    {
        int nParam = GetBindParameterIndex(__this, szParam);
        Bind(__this, nParam, blobValue, nLen);
    }

    internal static unsafe void BindNullByName(CppSQLite3Statement* __this, sbyte* szParam)
    {
        int nParam = GetBindParameterIndex(__this, szParam);
        BindNull(__this, nParam);
    }

    /// <summary>
    /// The value 0xFFFFFFFF marks the DllMain reason as not recorded; any other value counts as
    /// recorded.
    /// </summary>
    internal static bool IsDllMainReasonValid() { return __native_dllmain_reason != 0xFFFFFFFFu; }

    /// <summary>
    /// Reason 1 is DLL_PROCESS_ATTACH.
    /// </summary>
    internal static bool IsProcessAttach() { return __native_dllmain_reason == 1u; }

    /// <summary>
    /// Reason 0 is DLL_PROCESS_DETACH.
    /// </summary>
    internal static bool IsProcessDetach() { return __native_dllmain_reason == 0u; }

    /// <summary>
    /// True when no reason is recorded or when the reason is neither attach nor detach. For
    /// example, reason 2 gives true and reason 1 gives false.
    /// </summary>
    internal static bool IsNotAttachOrDetach()
    {
        return !IsDllMainReasonValid() || (!IsProcessAttach() && !IsProcessDetach());
    }

    /// <summary>
    /// Used when cleanup after a failed load itself throws; the thrown exception carries both the
    /// original exception and the nested one.
    /// </summary>
    internal static void ThrowHandlerFailure(Exception innerException, Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowLoadFailure(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowLoadFailureWithInner(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    /// <summary>
    /// Adds the handler to the module uninitializer; RegisterUnloadEvents uses this to hook up
    /// OnProcessExit.
    /// </summary>
    internal static void RegisterUninitializer(EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Always returns 0.
    /// </summary>
    [SecuritySafeCritical]
    internal static unsafe int HandleCookieExit(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true in two cases. The first is when
    /// per-process initialization exists but has not run. The second is when native initialization
    /// exists, has not run, and the native startup state is still uninitialized.
    /// </summary>
    [SecuritySafeCritical]
    internal static bool IsStartupInProgress()
    {
        return HasPerProcess() && !InitializedPerProcess
            || HasNative() && !InitializedNative && __native_startup_state == __enative_startup_state.__uninitialized;
    }

    internal static bool IsInitialized() { return Initialized; }

    /// <summary>
    /// Each of these helpers writes one flag back to 0, false or Uninitialized.
    /// </summary>
    internal static void ClearUnloadRegistered() { UnloadRegistered = 0; }
    internal static void ClearShutdownStarted() { ShutdownStarted = 0; }
    internal static void ClearReadyFlag() { ReadyFlag = false; }
    internal static void ResetParseProgress() { ParseProgress = CrtImplementationDetails.Progress.State.Uninitialized; }
    internal static void ResetExportProgress() { ExportProgress = CrtImplementationDetails.Progress.State.Uninitialized; }
    internal static void ResetImportProgress() { ImportProgress = CrtImplementationDetails.Progress.State.Uninitialized; }
    internal static void ResetSyncProgress() { SyncProgress = CrtImplementationDetails.Progress.State.Uninitialized; }

    /// <summary>
    /// Records this stage's failure text in the handle cell before DoDefaultDomainInitialization
    /// runs, so a failure report that reads the cell names this stage.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void InitializeDefaultAppDomain(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        SetHandleTarget((GCHandleCell*)languageSupport, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        DoDefaultDomainInitialization();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void RegisterUnloadEvents(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        // Uses the same record-then-act pattern as the default-domain step, this time registering
        // OnProcessExit with the module uninitializer.
        SetHandleTarget((GCHandleCell*)languageSupport, "The C++ module failed to load during registration for the unload events.\n");
        RegisterUninitializer(new EventHandler(OnProcessExit));
    }

    [SecurityCritical]
    internal static void RunAppExitCallback()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the exit callback, then clears the initialization flags. _cexit runs only when native
    /// initialization came from the static constructor; in that case the startup state returns to
    /// uninitialized, so IsStartupInProgress can treat native initialization as pending again.
    /// </summary>
    [SecurityCritical]
    internal static unsafe int OnAppDomainExit(void* cookie)
    {
        _exit_callback();
        InitializedPerProcess = false;
        if (InitializedNativeFromCctor)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            InitializedNativeFromCctor = false;
        }
        InitializedNative = false;
        return 0;
    }

    [SecurityCritical]
    [PrePrepareMethod]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static void OnProcessExit(object source, EventArgs arguments)
    {
        // Proceeds only if unload events were registered. Interlocked.Exchange lets only the first
        // caller through: that caller sets ShutdownStarted to 1 and sees the old 0, while every
        // later caller sees 1.
        if (UnloadRegistered != 0 && Interlocked.Exchange(ref ShutdownStarted, 1) == 0) {
            // The count is decremented before the exit callback runs. Only the domain that takes
            // the count from 1 to 0 runs the termination sequence after its callback.
            bool executeTerminationSequence = Interlocked.Decrement(ref AppDomainCount) == 0;
            RunAppExitCallback();
            if (executeTerminationSequence) {
                RunTerminationSequence();
            }
        }
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void CleanupOnFailure(CrtImplementationDetails.LanguageSupport* languageSupport, Exception innerException)
    {
        // Undoes TryLoadModule's AppDomainCount increment, runs the exit callback, and runs
        // termination if this was the last domain. If any of that throws, the original load
        // failure and the new exception are combined into a single exception.
        try
        {
            bool executeTerminationSequence = Interlocked.Decrement(ref AppDomainCount) == 0;
            RunAppExitCallback();
            if (executeTerminationSequence) {
                RunTerminationSequence();
            }
        }
        catch (Exception nestedException)
        {
            ThrowHandlerFailure(innerException, nestedException);
        }
    }

    [SecurityCritical]
    internal static unsafe CrtImplementationDetails.LanguageSupport* AttachHandle(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        // Allocates a GC handle into the cell and returns the same pointer for chaining;
        // ReleaseHandle frees it.
        AllocHandle((GCHandleCell*)languageSupport);
        return languageSupport;
    }

    [SecurityCritical]
    internal static unsafe void ReleaseHandle(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        FreeHandle((GCHandleCell*)languageSupport);
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void TryLoadModule(CrtImplementationDetails.LanguageSupport* languageSupport)
    {
        // Records whether the count was incremented, so the catch block decrements it only when it
        // was actually raised.
        bool initializedAppDomain = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            // Stores the generic failure text. Later stages may overwrite it with their own text,
            // and the catch block reports whichever text was written last.
            SetHandleTarget((GCHandleCell*)languageSupport, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            // The increment sits in the finally of an empty try because thread aborts do not
            // interrupt finally blocks, so the increment and the flag change happen together or
            // not at all.
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref AppDomainCount);
                initializedAppDomain = true;
            }
            InitializeLanguageSupport(languageSupport);
        }
        catch (Exception innerException)
        {
            if (initializedAppDomain) {
                CleanupOnFailure(languageSupport, innerException);
            }
            // Always throws a module load exception whose message is the cell's current text,
            // wrapping the original exception after any cleanup.
            ThrowLoadFailureWithInner(GetHandleTarget((GCHandleCell*)languageSupport), innerException);
        }
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static unsafe GCHandleCell* AllocHandle(GCHandleCell* cell)
    {
        // Allocates a normal handle with a null target and writes its value into the cell's first
        // pointer-sized slot. The other handle helpers read that slot back as a 64-bit value.
        IntPtr handle = (IntPtr)GCHandle.Alloc(null);
        *(void**)cell = handle.ToPointer();
        return cell;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe void FreeHandle(GCHandleCell* cell)
    {
        // Rebuilds the handle from the cell, frees it, and zeroes the cell; the cell must hold a
        // live handle created by AllocHandle.
        GCHandle handle = (GCHandle)new IntPtr(*(long*)cell);
        handle.Free();
        *(long*)cell = 0L;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe GCHandleCell* SetHandleTarget(GCHandleCell* cell, string target)
    {
        // Points the cell's handle at the given string, replacing any previous target, and returns
        // the cell.
        GCHandle handle = (GCHandle)new IntPtr(*(long*)cell);
        handle.Target = target;
        return cell;
    }

    [SecuritySafeCritical]
    internal static unsafe string GetHandleTarget(GCHandleCell* cell)
    {
        // Returns null while the target is null, and throws InvalidCastException if the target is
        // not a string.
        GCHandle handle = (GCHandle)new IntPtr(*(long*)cell);
        return (string)handle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe ValueType GetLockHandle()
    {
        // Returns null when no lock handle is stored; otherwise it returns the GCHandle rebuilt
        // from LockHandle, boxed as a ValueType.
        if (LockHandle != null) {
            return GCHandle.FromIntPtr(new IntPtr(LockHandle));
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe void SetLockObject(object value)
    {
        // LockHandle is cleared before StoreLockHandle runs.
        LockHandle = null;
        StoreLockHandle(value);
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static bool HasLockObject()
    {
        return GetLockObject() != null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void IncrementInitDepth()
    {
        // The first call creates the lock object and resets the depth to 0, so it leaves the depth
        // at 1. A nested call raises the depth to 2, and the lock object is destroyed when
        // DecrementInitDepth brings the depth back to 0.
        if (!HasLockObject())
        {
            SetLockObject(new object());
            InitDepth = 0;
        }
        InitDepth++;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void DecrementInitDepth()
    {
        // Each call must pair with an earlier IncrementInitDepth; for example, going from depth 1
        // to 0 triggers DestroyLockObject.
        InitDepth--;
        if (InitDepth == 0) {
            DestroyLockObject();
        }
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EnterLock()
    {
        Monitor.Enter(GetLockObject());
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void ExitLock()
    {
        Monitor.Exit(GetLockObject());
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static bool TryEnterLock()
    {
        // The result tells the caller whether the monitor was entered, and therefore whether
        // TryExitLock must follow. If no lock object exists, nothing is entered.
        bool value = false;
        if (HasLockObject()) {
            EnterLock();
            value = true;
        }
        return value;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static bool TryExitLock()
    {
        bool value = false;
        if (HasLockObject()) {
            ExitLock();
            value = true;
        }
        return value;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static bool BeginInitialize()
    {
        // Raises the depth, which creates the lock object if needed, and reports whether a lock
        // object now exists.
        IncrementInitDepth();
        return HasLockObject();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void EndInitialize()
    {
        DecrementInitDepth();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        bool lockShouldBeReleased = true;
        int succeeded = 0;
        // When a lock object exists, this allocates 256 bytes of unmanaged memory as an empty exit
        // list. It stores the encoded address as both the begin and end pointer and records a size
        // of 32 (256 / 32 = 8 bytes per entry). It returns 1 in that case and 0 otherwise.
        if (BeginInitialize() == lockShouldBeReleased) {
            IntPtr memory = Marshal.AllocHGlobal(256);
            __onexitbegin_m = EncodePointer(memory.ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size_m = 32ul;
            succeeded = 1;
        }
        return succeeded;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_app_domain()
    {
        bool lockShouldBeReleased = true;
        // Performs the same allocation for the app-domain exit list, but returns 1 whether or not
        // the list was allocated.
        if (BeginInitialize() == lockShouldBeReleased) {
            IntPtr memory = Marshal.AllocHGlobal(256);
            __onexitbegin_app_domain = EncodePointer(memory.ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32ul;
        }
        return 1;
    }

    internal static unsafe void TidyFacetRegistry(std._Fac_tidy_reg_t* _Arg)
    {
        // Before destroying and deleting each node, moves the head to the next pointer stored in
        // that node's first field, so the head never refers to freed memory. The loop ends with
        // FacetListHead null.
        if (FacetListHead != null)
        {
            do
            {
                std._Fac_node* _Ptr = FacetListHead;
                FacetListHead = *(std._Fac_node**)FacetListHead;
                DestroyFacetNode(_Ptr);
                delete(_Ptr);
            } while (FacetListHead != null);
        }
    }

    /// <summary>
    /// Always destroys the node's contents. It frees the node's memory only when bit 0 of _Flags is
    /// set, and it returns the same pointer either way.
    /// </summary>
    internal static unsafe void* TidyFacetNode(std._Fac_node* __this, uint _Flags)
    {
        DestroyFacetNode(__this);
        if ((_Flags & 1u) != 0u) { delete(__this); }
        return __this;
    }

    internal static unsafe void RegisterTidyAtExit()
    {
        // Registers TidyFacetsAtExit on the module's exit list.
        _atexit_m(&TidyFacetsAtExit);
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // Treats the pointer value as a metadata method token, resolves it within this module, and
        // returns the method's native entry point.
        ModuleHandle moduleHandle = GetThisModuleHandle();
        RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)methodToken);
        IntPtr functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)functionPointer.ToPointer();
    }
}
