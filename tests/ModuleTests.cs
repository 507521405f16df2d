/*
 * Drives the module's startup and shutdown through Module1's static state. The tests cover Main
 * showing and closing the window, and loading, which registers the facet tidy in the per-process
 * at-exit list. They also cover process exit running that list once in reverse order, tidying the
 * facet registry, nesting the init lock, and resolving a metadata token to a function pointer.
 * Several tests put back or clear the statics they change so later loads still work.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The module's state is one per process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
    /// <summary>
    /// Records which at-exit function ran; it is static because the functions are registered as
    /// plain function pointers to static methods, which carry no instance.
    /// </summary>
    private static readonly List<string> ran = new List<string>();

    private static void First() { ran.Add("first"); }

    private static void Second() { ran.Add("second"); }

    /// <summary>
    /// Repeats the attach, load and release sequence of MET_COFEA_FORM.Module1.Main without running
    /// the window; the handle is released even when the load throws.
    /// </summary>
    private static void LoadModule()
    {
        CrtImplementationDetails.LanguageSupport languageSupport;
        Module1.AttachHandle(&languageSupport);
        try { Module1.TryLoadModule(&languageSupport); }
        finally { Module1.ReleaseHandle(&languageSupport); }
    }

    /// <summary>
    /// Both the node and its facet come from AllocHGlobal because the tidy frees facets through
    /// Module1.delete, which calls FreeHGlobal.
    /// </summary>
    private static std._Fac_node* NewFacetNode(std._Fac_node* next)
    {
        std._Fac_node* node = (std._Fac_node*)Marshal.AllocHGlobal(sizeof(std._Fac_node));
        node->_Next = next;
        node->_Facptr = Marshal.AllocHGlobal(16).ToPointer();
        return node;
    }

    [Fact]
    public void MainOpensTheWindowAndReturnsZeroWhenItIsClosed()
    {
        // Main returns only once its window is closed, so a WinForms timer ticking every 100 ms
        // closes the first open form as soon as it is visible.
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            if (Application.OpenForms.Count > 0 && Application.OpenForms[0].Visible)
            {
                timer.Stop();
                Application.OpenForms[0].Close();
            }
        };
        timer.Start();
        Assert.Equal(0, MET_COFEA_FORM.Module1.Main(new string[0]));
        Assert.True(Module1.IsInitialized());
    }

    [Fact]
    public void LoadInitializesTheModuleAndRegistersTheFacetTidyForExit()
    {
        LoadModule();
        Assert.True(Module1.IsInitialized());
        Assert.False(Module1.IsStartupInProgress());
        // Begin, end and each entry of the at-exit list are stored XOR-encoded, so all three are
        // decoded before TidyFacetsAtExit is looked for.
        void** begin = (void**)Module1.DecodePointer(Module1.__onexitbegin_m);
        void** end = (void**)Module1.DecodePointer(Module1.__onexitend_m);
        var entries = new List<IntPtr>();
        for (void** entry = begin; entry < end; entry++) { entries.Add((IntPtr)Module1.DecodePointer(*entry)); }
        Assert.Contains((IntPtr)(delegate*<void>)&Module1.TidyFacetsAtExit, entries);
    }

    [Fact]
    public void ProcessExitActsOnceAfterRegistrationAndTearsDownTheNativeStart()
    {
        // With both flags cleared and nothing registered, this first OnProcessExit runs before the
        // load, and the load after it must still succeed.
        Module1.ClearUnloadRegistered();
        Module1.ClearShutdownStarted();
        Module1.OnProcessExit(null, EventArgs.Empty);
        LoadModule();
        Module1.AppDomainCount = 1; // the only domain, as in the program
        ran.Clear();
        // First and Second are registered in that order, so the reverse walk of the list must
        // record second, then first.
        Assert.Equal(0, Module1._atexit_m(&First));
        Assert.Equal(0, Module1._atexit_m(&Second));
        Module1.FacetListHead = NewFacetNode(null);
        Module1.OnProcessExit(null, EventArgs.Empty);
        // The second OnProcessExit must not run the list again, so ran still holds just two
        // entries.
        Module1.OnProcessExit(null, EventArgs.Empty);
        Assert.Equal(new[] { "second", "first" }, ran);
        // The facet node added before exit must have been tidied, leaving the head null, and
        // startup is expected to read as in progress again.
        Assert.True(Module1.FacetListHead == null);
        Assert.True(Module1.IsStartupInProgress());
        // The at-exit list was freed at teardown, so a further registration returns -1;
        // ShutdownStarted is then cleared so later tests can load again.
        Assert.Equal(-1, Module1._atexit_m(&First));
        Module1.ClearShutdownStarted();
    }

    [Fact]
    public void FacetTidyFreesEveryNodeAndNodeStorageOnlyWithFlagBitZero()
    {
        // A two-node list must be freed in full and the head nulled; the null registration
        // argument is not read.
        Module1.FacetListHead = NewFacetNode(NewFacetNode(null));
        Module1.TidyFacetRegistry(null);
        Assert.True(Module1.FacetListHead == null);
        std._Fac_node* kept = NewFacetNode(null);
        // With flags 0 the node's facet is freed and nulled, but the node stays readable; the call
        // with flags 1 comes last, and the test neither reads nor frees kept after it.
        Assert.True(Module1.TidyFacetNode(kept, 0) == kept);
        Assert.True(kept->_Facptr == null);
        Assert.True(Module1.TidyFacetNode(kept, 1) == kept);
    }

    [Fact]
    public void InitLockNestsAndLivesOnlyWhileTheDepthIsAboveZero()
    {
        // InitDepth and LockHandle are shared statics, so both are saved here and put back at the
        // end.
        int depth = Module1.InitDepth;
        void* lockHandle = Module1.LockHandle;
        Module1.LockHandle = null;
        // With no lock handle, entering fails. Two BeginInitialize calls raise the depth to 2 and
        // one EndInitialize lowers it to 1, so the lock still exists and can be entered and left.
        Assert.False(Module1.TryEnterLock());
        Assert.True(Module1.BeginInitialize());
        Assert.True(Module1.BeginInitialize());
        Module1.EndInitialize();
        Assert.True(Module1.TryEnterLock());
        Assert.True(Monitor.IsEntered(Module1.GetLockObject()));
        Assert.True(Module1.TryExitLock());
        // The last EndInitialize brings the depth to 0, which destroys the lock object, so leaving
        // it now fails.
        Module1.EndInitialize();
        Assert.Null(Module1.GetLockObject());
        Assert.False(Module1.TryExitLock());
        Module1.InitDepth = depth;
        Module1.LockHandle = lockHandle;
    }

    [Fact]
    public void ResolveMethodPointerGivesTheMethodsOwnFunctionPointer()
    {
        MethodInfo method = typeof(Module1).GetMethod("IsInitialized", BindingFlags.Static | BindingFlags.NonPublic);
        // The metadata token is carried in the function pointer's bits; resolution must turn it
        // into the method's entry point as the runtime reports it.
        delegate*<void*> resolved = Module1.ResolveMethodPointer((delegate*<void*>)(nint)method.MetadataToken);
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr)resolved);
    }
}
