/*
 * Tests a module's load and unload life cycle against its global state: the progress flags after
 * first use, the exit lists run on domain unload, reloading, a load that fails in its native step,
 * the nested global lock and some interop helpers. Callbacks record their order in a shared static
 * list. AddExit appends to an exit list in the same encoded form the module keeps. Tests that
 * unload or fail a load put the module back into its loaded state in finally blocks, so later
 * tests still find it loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public unsafe class ModuleTests
{
    /// <summary>
    /// Each test that checks callback order clears this list first, because entries from earlier
    /// tests stay in it.
    /// </summary>
    private static readonly List<string> calls = new List<string>();

    private static void First() => calls.Add("first");

    private static void Second() => calls.Add("second");

    private static void Third() => calls.Add("third");

    /// <summary>Appends an encoded entry to an exit list whose encoded end is given.</summary>
    private static void AddExit(ref void* end, delegate*<void> function)
    {
        // The end pointer is stored encoded, so it is decoded to find the first free slot. No
        // capacity check is made, and the tests stay within the list sizes set at load.
        void** slot = (void**)Module1.DecodePointer(end);
        *slot = Module1.EncodePointer((void*)function);
        // Moves the end one slot on, so the next AddExit writes after this entry. Lists run newest
        // first, so the last entry added runs first.
        end = Module1.EncodePointer(slot + 1);
    }

    private static void Load()
    {
        CrtImplementationDetails.LanguageSupport support;
        // The support object lives on the stack and is destroyed in the finally block even when
        // initialization throws. That cleanup is what the failing-load test relies on.
        Module1.ConstructLanguageSupport(&support);
        try
        {
            Module1.InitializeLanguageSupport(&support);
        }
        finally
        {
            Module1.DestroyLanguageSupport(&support);
        }
    }

    [Fact]
    public void ModuleLoadsOnFirstUse()
    {
        // The tests assume a 32-bit process, with 4-byte pointers and slots.
        Assert.Equal(4, IntPtr.Size);
        Assert.True(Module1.GetInitializedFlag());
        Assert.Equal(1, Module1.initialized);
        Assert.Equal(CrtImplementationDetails.Progress.Finished, Module1.initializedNative);
        Assert.Equal(CrtImplementationDetails.Progress.Finished, Module1.initializedPerProcess);
        Assert.Equal(CrtImplementationDetails.Progress.Finished, Module1.initializedPerAppDomain);
        Assert.Equal(__scrt_native_startup_state.initialized, Module1.__scrt_current_native_startup_state);
        Assert.True(Module1.perProcessInitialized && Module1.nativeInitialized && Module1.nativeInitializedByModule);
        Assert.False(Module1.IsNativeInitializationNeeded());
        Assert.Equal(32u, Module1.__exit_list_size);
        Assert.Equal(32u, Module1.__exit_list_size_app_domain);
    }

    [Fact]
    public void UnloadActsOnceAndResetsLetTheModuleLoadAgain()
    {
        calls.Clear();
        // One callback goes in the per-process list and one in the app-domain list. The expected
        // order "second", "first" shows that the app-domain list runs before the per-process list.
        AddExit(ref Module1.__onexitend_m, &First);
        AddExit(ref Module1.__onexitend_app_domain, &Second);
        int loads = Module1.appDomainCount;
        try
        {
            Module1.DomainUnload(null, EventArgs.Empty);
            // A second unload must be a no-op: calls stays at two entries and appDomainCount drops
            // by one only.
            Module1.DomainUnload(null, EventArgs.Empty);
            Assert.Equal(new[] { "second", "first" }, calls);
            Assert.Equal(loads - 1, Module1.appDomainCount);
            Assert.False(Module1.perProcessInitialized || Module1.nativeInitialized || Module1.nativeInitializedByModule);
            Assert.Equal(__scrt_native_startup_state.uninitialized, Module1.__scrt_current_native_startup_state);
            Assert.True(Module1.IsNativeInitializationNeeded());
            Assert.False(Module1.HasLock());
        }
        finally
        {
            // Reloads in finally, so a failed assert here still leaves the module loaded for other
            // tests.
            Reload();
        }
        Assert.Equal(loads, Module1.appDomainCount);
        Assert.True(Module1.perProcessInitialized && Module1.nativeInitialized && Module1.nativeInitializedByModule && Module1.isDefaultDomain);
        Assert.Equal(1, Module1.initialized);
        Assert.True(Module1.HasLock());
    }

    private static void Reload()
    {
        // Each reset returns its flag to its start state, so Load walks through every step again
        // instead of skipping finished ones.
        Module1.ResetInitialized();
        Module1.ResetUninitialized();
        Module1.ResetIsDefaultDomain();
        Module1.ResetVtablesProgress();
        Module1.ResetNativeProgress();
        Module1.ResetPerProcessProgress();
        Module1.ResetPerAppDomainProgress();
        Assert.Equal(CrtImplementationDetails.Progress.NotStarted, Module1.initializedNative);
        Load();
    }

    [Fact]
    public void LoadFailingInItsNativeStepNamesTheStepAndCleansUp()
    {
        calls.Clear();
        AddExit(ref Module1.__onexitend_app_domain, &First);
        int loads = Module1.appDomainCount;
        // This reason value makes the native step throw, as the asserted message shows. It is
        // restored to uint.MaxValue in finally.
        Module1.__scrt_native_dllmain_reason = 1;
        try
        {
            var error = Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Load());
            Assert.Equal("The C++ module failed to load during native initialization.\n", error.Message);
            Assert.IsType<CrtImplementationDetails.ModuleLoadException>(error.InnerException);
        }
        finally
        {
            Module1.__scrt_native_dllmain_reason = uint.MaxValue;
            // Started, not Finished, shows the failure happened inside the native step. The flag
            // is then forced to Finished to match a loaded module.
            Assert.Equal(CrtImplementationDetails.Progress.Started, Module1.initializedNative);
            Module1.initializedNative = CrtImplementationDetails.Progress.Finished;
            // The failed load's cleanup can leave the app-domain list size at zero. The list is
            // recreated so later AddExit calls have room.
            if (Module1.__exit_list_size_app_domain == 0)
            {
                Module1._initatexit_app_domain();
            }
        }
        // The cleanup ran the app-domain exit list exactly once.
        Assert.Equal(new[] { "first" }, calls);
        Assert.Equal(loads, Module1.appDomainCount);
    }

    [Fact]
    public void GlobalLockNestsAndExitListRunsNewestFirst()
    {
        int count = Module1.lockCount;
        // EnterLock and TryEnterLock each add one to lockCount, so the lock nests. ExitLock and
        // LeaveLock undo both.
        Module1.EnterLock();
        Assert.True(Module1.TryEnterLock());
        Assert.Equal(count + 2, Module1.lockCount);
        Assert.Same(Module1.GetLockObject(), ((GCHandle)Module1.GetLockHandle()).Target);
        Module1.ExitLock();
        Module1.LeaveLock();
        Assert.True(Module1.HasLock());

        calls.Clear();
        AddExit(ref Module1.__onexitend_app_domain, &First);
        // A null entry is skipped when the list runs: only three calls are recorded.
        AddExit(ref Module1.__onexitend_app_domain, null);
        AddExit(ref Module1.__onexitend_app_domain, &Second);
        AddExit(ref Module1.__onexitend_app_domain, &Third);
        // The decoded begin is kept so the test can check later that running the list replaced it.
        void** begin = (void**)Module1.DecodePointer(Module1.__onexitbegin_app_domain);
        Module1.RunAppExitCallbacks();
        Assert.Equal(new[] { "third", "second", "first" }, calls);
        Assert.Equal(0u, Module1.__exit_list_size_app_domain);
        // Running the list also drops a lock reference, so lockCount falls one below its starting
        // value. Recreating the list restores it.
        Assert.Equal(count - 1, Module1.lockCount);
        Module1.RunAppExitCallbacks();
        Assert.Equal(3, calls.Count);
        Assert.True(begin != Module1.DecodePointer(Module1.__onexitbegin_app_domain));
        Module1._initatexit_app_domain();
        Assert.Equal(count, Module1.lockCount);
    }

    [Fact]
    public void InteropHelpers()
    {
        Guid guid = Guid.NewGuid();
        fixed (byte* bytes = guid.ToByteArray())
        {
            Assert.Equal(guid, Module1.ToGuid((_GUID*)bytes));
        }

        MethodInfo method = typeof(Module1).GetMethod("KeepAliveCallback", BindingFlags.NonPublic | BindingFlags.Static);
        // The metadata token, cast to a function pointer, resolves to the same entry point the
        // runtime reports for the method.
        delegate*<void*> entry = Module1.ResolveFunctionPointer((delegate*<void*>)method.MetadataToken);
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), (IntPtr)entry);
        Assert.Equal(0, Module1.KeepAliveCallback(null));

        var inner = new InvalidOperationException("inner");
        var nested = new ArgumentException("nested");
        Assert.Equal("load", Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Module1.ThrowModuleLoadException("load")).Message);
        Assert.Same(inner, Assert.Throws<CrtImplementationDetails.ModuleLoadException>(() => Module1.ThrowModuleLoadException("load", inner)).InnerException);
        var both = Assert.Throws<CrtImplementationDetails.ModuleLoadExceptionHandlerException>(() => Module1.ThrowNestedModuleLoadException(inner, nested));
        Assert.Same(inner, both.InnerException);
        Assert.Same(nested, both.NestedException);
    }
}
