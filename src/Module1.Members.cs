using System;
using System.Runtime.InteropServices;
using System.Security;

internal unsafe partial class Module1
{
    /// <summary>
    /// The tracker's step in seconds: 512 samples at 44100 Hz.
    /// </summary>
    internal static float trackerStepSeconds = 0.01161f;

    internal static bool perProcessInitialized;

    internal static bool nativeInitialized;

    internal static bool nativeInitializedByModule;

    internal static bool moduleLoaded;

    internal static int appDomainCount;

    /// <summary>
    /// The exit lists (__onexitbegin_m/__onexitend_m here, __onexitbegin_app_domain/
    /// __onexitend_app_domain for the AppDomain) hold encoded delegate*&lt;void&gt; entries. Their
    /// begin and end are kept as void*, since Mono 6.8 cannot load a pointer-to-function-pointer
    /// type.
    /// </summary>
    internal static void* __onexitbegin_m;

    internal static void* __onexitend_m;

    internal static uint __exit_list_size;

    /// <summary>
    /// uint.MaxValue: no DllMain is under way, so managed code is safe.
    /// </summary>
    internal static uint __scrt_native_dllmain_reason = uint.MaxValue;

    internal static __scrt_native_startup_state __scrt_current_native_startup_state;

    /// <summary>
    /// Decimator coefficients by factor (8, 4, 2): b0..b7, then a0..a7.
    /// </summary>
    private static readonly double[][] decimatorCoefficients =
    {
        new[] { 0.060111378492136, -0.257323420830598, 0.420583503165928, -0.222750785197418, -0.222750785197418, 0.420583503165928, -0.257323420830598, 0.060111378492136,
            1.0, -5.667654878577432, 14.062452278088417, -19.737303840697738, 16.889698874608641, -8.796600612325928, 2.577553446979888, -0.326903916815751 },
        new[] { 0.10133306904918619, -0.2447523353702363, 0.33622528590120965, -0.13936581560633518, -0.13936581560633382, 0.3362252859012087, -0.2447523353702358, 0.10133306904918594,
            1.0, -3.9035590278139427, 7.5299379980621133, -8.6890803793177511, 6.4578667096099176, -3.0242979431223631, 0.83043385136748382, -0.094420800837809335 },
        new[] { 0.20898944260075727, 0.40011234879814367, 0.819741973072733, 1.0087419911682323, 1.0087419911682325, 0.81974197307273156, 0.40011234879814295, 0.20898944260075661,
            1.0, 0.0077331184208358217, 1.9853971155964376, 0.19296739275341004, 1.2330748872852182, 0.18705341389316466, 0.23659265908013868, 0.032352924250533946 },
    };

    /// <summary>
    /// Loads the module on first use, as the C++/CLI module initialiser does.
    /// </summary>
    static Module1()
    {
        CrtImplementationDetails.LanguageSupport languageSupport;
        ConstructLanguageSupport(&languageSupport);
        try
        {
            InitializeLanguageSupport(&languageSupport);
        }
        finally
        {
            DestroyLanguageSupport(&languageSupport);
        }
    }

    private static sbyte* StringChars(std.basic_string* d)
    {
        return (*(uint*)((nint)d + 20) < 16) ? (sbyte*)d : *(sbyte**)d;
    }

    /// <summary>
    /// Tidies a string. When built with a heap buffer, its first newSize chars move inline and the
    /// buffer is freed. The string is then inline: capacity 15, size newSize, terminated.
    /// </summary>
    internal static void TidyString(std.basic_string* d, [MarshalAs(UnmanagedType.U1)] bool _Built, uint _Newsize)
    {
        uint capacity = *(uint*)((nint)d + 20);
        if (_Built && 16 <= capacity)
        {
            sbyte* ptr = *(sbyte**)d;
            if (_Newsize != 0)
            {
                memmove(d, ptr, _Newsize);
            }
            Deallocate(ptr, capacity + 1, 1);
        }
        *(int*)((nint)d + 20) = 15;
        *(int*)((nint)d + 16) = (int)_Newsize;
        *(sbyte*)((nint)d + _Newsize) = 0;
    }

    /// <summary>
    /// Assigns _Count chars from _Ptr, which may lie in the string itself. A count above the
    /// capacity moves the string to a heap buffer of at least 1.5 times the old capacity.
    /// </summary>
    internal static std.basic_string* AssignChars(std.basic_string* d, sbyte* _Ptr, uint _Count)
    {
        uint capacity = *(uint*)((nint)d + 20);
        if (capacity < _Count)
        {
            uint newCapacity = _Count | 15;
            if (newCapacity < capacity + (capacity >> 1))
            {
                newCapacity = capacity + (capacity >> 1);
            }
            sbyte* ptr = (sbyte*)Allocate(newCapacity + 1, 1, true);
            memmove(ptr, _Ptr, _Count);
            TidyString(d, true, 0);
            *(sbyte**)d = ptr;
            *(int*)((nint)d + 20) = (int)newCapacity;
        }
        else
        {
            memmove(StringChars(d), _Ptr, _Count);
        }
        *(int*)((nint)d + 16) = (int)_Count;
        StringChars(d)[_Count] = 0;
        return d;
    }

    /// <summary>
    /// Makes room for _Count more elements of _Size bytes in a 12-byte vector header: the new
    /// capacity is 1.5 times the old one, or the size needed when that is more. The elements are
    /// moved bitwise, which MSVC strings and vectors allow, so nothing is destroyed.
    /// </summary>
    private static void GrowVector(void* d, uint _Count, uint _Size)
    {
        uint begin = *(uint*)d;
        uint size = (*(uint*)((nint)d + 4) - begin) / _Size;
        uint capacity = (*(uint*)((nint)d + 8) - begin) / _Size;
        if (capacity - size >= _Count)
        {
            return;
        }
        uint newCapacity = capacity + (capacity >> 1);
        if (newCapacity < size + _Count)
        {
            newCapacity = size + _Count;
        }
        void* ptr = Allocate(newCapacity, _Size, true);
        if (begin != 0)
        {
            memmove(ptr, (void*)begin, size * _Size);
            Deallocate((void*)begin, capacity, _Size);
        }
        *(void**)d = ptr;
        *(uint*)((nint)d + 4) = (uint)ptr + size * _Size;
        *(uint*)((nint)d + 8) = (uint)ptr + newCapacity * _Size;
    }

    internal static void GrowFeatureList(std.ct* d, uint _Count)
    {
        GrowVector(d, _Count, 60);
    }

    internal static void GrowOutputList(std.co* d, uint _Count)
    {
        GrowVector(d, _Count, 148);
    }

    internal static void GrowParameterList(std.af* d, uint _Count)
    {
        GrowVector(d, _Count, 128);
    }

    internal static void GrowDoubleMatrix(std.dp* d, uint _Count)
    {
        GrowVector(d, _Count, 12);
    }

    internal static void GrowFloatMatrix(std.dq* d, uint _Count)
    {
        GrowVector(d, _Count, 12);
    }

    internal static void PushBackDouble(std.cs* d, double* _Val)
    {
        // Read first: _Val may lie in the storage that growing frees.
        double value = *_Val;
        if (*(int*)((nint)d + 4) == *(int*)((nint)d + 8))
        {
            GrowVector(d, 1, 8);
        }
        **(double**)((nint)d + 4) = value;
        *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 8;
    }

    internal static void TidyIndexVector(std.ag* d)
    {
        TidyIntVector((std.ah*)d);
    }

    /// <summary>
    /// Copy-constructs a vector of _Size-byte elements holding exactly the source's elements.
    /// Strings are copied one by one when _Strings is set, plain values bitwise.
    /// </summary>
    private static void CopyVector(void* d, void* _Right, uint _Size, bool _Strings)
    {
        uint count = (*(uint*)((nint)_Right + 4) - *(uint*)_Right) / _Size;
        void* ptr = Allocate(count, _Size, true);
        *(void**)d = ptr;
        *(uint*)((nint)d + 4) = (uint)ptr + count * _Size;
        *(uint*)((nint)d + 8) = (uint)ptr + count * _Size;
        if (!_Strings)
        {
            memmove(ptr, *(void**)_Right, count * _Size);
            return;
        }
        for (uint i = 0; i < count; i++)
        {
            CopyString((std.basic_string*)((nint)ptr + i * 24), (std.basic_string*)(*(uint*)_Right + i * 24));
        }
    }

    private static void CopyString(std.basic_string* d, std.basic_string* _Right)
    {
        TidyString(d, false, 0);
        AssignChars(d, StringChars(_Right), *(uint*)((nint)_Right + 16));
    }

    private static void TidyStringVector(void* d)
    {
        if (*(int*)d != 0)
        {
            for (uint item = *(uint*)d; item != *(uint*)((nint)d + 4); item += 24)
            {
                TidyString((std.basic_string*)item, true, 0);
            }
            Deallocate(*(void**)d, (*(uint*)((nint)d + 8) - *(uint*)d) / 24, 24);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    internal static void CopyFeature(_VampPlugin.Vamp.Plugin.Feature* d, _VampPlugin.Vamp.Plugin.Feature* _Right)
    {
        memmove(d, _Right, 24);
        CopyVector((void*)((nint)d + 24), (void*)((nint)_Right + 24), 4, false);
        CopyString((std.basic_string*)((nint)d + 36), (std.basic_string*)((nint)_Right + 36));
    }

    internal static void CopyOutputDescriptor(_VampPlugin.Vamp.Plugin.OutputDescriptor* d, _VampPlugin.Vamp.Plugin.OutputDescriptor* _Right)
    {
        for (int offset = 0; offset < 96; offset += 24)
        {
            CopyString((std.basic_string*)((nint)d + offset), (std.basic_string*)((nint)_Right + offset));
        }
        memmove((void*)((nint)d + 96), (void*)((nint)_Right + 96), 8);
        CopyVector((void*)((nint)d + 104), (void*)((nint)_Right + 104), 24, true);
        memmove((void*)((nint)d + 116), (void*)((nint)_Right + 116), 32);
    }

    internal static void CopyParameterDescriptor(_VampPlugin.Vamp.PluginBase.ParameterDescriptor* d, _VampPlugin.Vamp.PluginBase.ParameterDescriptor* _Right)
    {
        for (int offset = 0; offset < 96; offset += 24)
        {
            CopyString((std.basic_string*)((nint)d + offset), (std.basic_string*)((nint)_Right + offset));
        }
        memmove((void*)((nint)d + 96), (void*)((nint)_Right + 96), 20);
        CopyVector((void*)((nint)d + 116), (void*)((nint)_Right + 116), 24, true);
    }

    /// <summary>
    /// Destroys a Feature; bit 1 of the flags also frees its block.
    /// </summary>
    internal static void DestroyFeature(_VampPlugin.Vamp.Plugin.Feature* d, uint _Flags)
    {
        TidyString((std.basic_string*)((nint)d + 36), true, 0);
        TidyFloatVector((std.cq*)((nint)d + 24));
        if ((_Flags & 1) != 0)
        {
            delete(d);
        }
    }

    internal static void DestroyOutputDescriptor(_VampPlugin.Vamp.Plugin.OutputDescriptor* d)
    {
        TidyStringVector((void*)((nint)d + 104));
        for (int offset = 72; offset >= 0; offset -= 24)
        {
            TidyString((std.basic_string*)((nint)d + offset), true, 0);
        }
    }

    internal static void DestroyParameterDescriptor(_VampPlugin.Vamp.PluginBase.ParameterDescriptor* d)
    {
        TidyStringVector((void*)((nint)d + 116));
        for (int offset = 72; offset >= 0; offset -= 24)
        {
            TidyString((std.basic_string*)((nint)d + offset), true, 0);
        }
    }

    /// <summary>
    /// The head node of an empty tree: left, parent and right point at itself, it is black (1) and
    /// it is the nil node.
    /// </summary>
    internal static std.dc* AllocateTreeHead(std.cy* d)
    {
        std.dc* node = (std.dc*)Allocate(1, 32, true);
        *(std.dc**)node = node;
        *(std.dc**)((nint)node + 4) = node;
        *(std.dc**)((nint)node + 8) = node;
        *(sbyte*)((nint)node + 12) = 1;
        *(sbyte*)((nint)node + 13) = 1;
        return node;
    }

    /// <summary>
    /// Resets the tracker data (BarBeatTrackerData): the detection-function output is cleared,
    /// the DownBeat's audio buffer released and the origin set to zero.
    /// </summary>
    internal static void ResetTrackerData(uint data)
    {
        *(int*)((nint)data + 8) = *(int*)((nint)data + 4);
        ResetAudioBuffer(*(DownBeat**)data);
        *(int*)((nint)data + 16) = 0;
        *(int*)((nint)data + 20) = 0;
    }

    internal static Decimator* ConstructDecimator(Decimator* d, uint inLength, uint decFactor)
    {
        *(int*)((nint)d + 8) = (int)inLength;
        *(int*)((nint)d + 16) = (int)decFactor;
        *(int*)((nint)d + 12) = (int)(inLength / decFactor);
        *(double**)((nint)d + 240) = (double*)NewArray(inLength << 3);
        double* a = (double*)((nint)d + 96);
        double* b = (double*)((nint)d + 168);
        for (int i = 0; i < 9; i++)
        {
            a[i] = 0.0;
            b[i] = 0.0;
        }
        double[] coefficients = decFactor == 8 ? decimatorCoefficients[0] : decFactor == 4 ? decimatorCoefficients[1] : decFactor == 2 ? decimatorCoefficients[2] : null;
        if (coefficients == null)
        {
            b[0] = 1.0;
            a[0] = 1.0;
        }
        else
        {
            for (int i = 0; i < 8; i++)
            {
                b[i] = coefficients[i];
                a[i] = coefficients[i + 8];
            }
        }
        ResetDecimator(d);
        return d;
    }

    internal static FFT* ConstructFft(FFT* d, uint n)
    {
        *(int*)d = (int)n;
        return d;
    }

    /// <summary>
    /// Complex radix-2 transform of the size at offset 0. A null imagIn reads as zeros; the inverse
    /// takes the opposite sign and divides by the size. A size that is not a power of two leaves
    /// the outputs untouched.
    /// </summary>
    internal static void FftProcess(FFT* d, [MarshalAs(UnmanagedType.U1)] bool inverse, double* realIn, double* imagIn, double* realOut, double* imagOut)
    {
        int n = *(int*)d;
        if (!IsPowerOfTwo(n))
        {
            return;
        }
        int bits = 0;
        while (1 << bits < n)
        {
            bits++;
        }
        for (int i = 0; i < n; i++)
        {
            int j = 0;
            for (int k = 0; k < bits; k++)
            {
                j |= ((i >> k) & 1) << (bits - 1 - k);
            }
            realOut[j] = realIn[i];
            imagOut[j] = imagIn == null ? 0.0 : imagIn[i];
        }
        double sign = inverse ? 1.0 : -1.0;
        for (int size = 2; size <= n; size <<= 1)
        {
            double step = sign * 6.2831853071795862 / size;
            for (int k = 0; k < size >> 1; k++)
            {
                double wr = Math.Cos(step * k);
                double wi = Math.Sin(step * k);
                for (int start = 0; start < n; start += size)
                {
                    int even = start + k;
                    int odd = even + (size >> 1);
                    double tr = wr * realOut[odd] - wi * imagOut[odd];
                    double ti = wr * imagOut[odd] + wi * realOut[odd];
                    realOut[odd] = realOut[even] - tr;
                    imagOut[odd] = imagOut[even] - ti;
                    realOut[even] += tr;
                    imagOut[even] += ti;
                }
            }
        }
        if (inverse)
        {
            for (int i = 0; i < n; i++)
            {
                realOut[i] /= n;
                imagOut[i] /= n;
            }
        }
    }

    /// <summary>
    /// The strstream's destructor, run on its ios base (112 bytes in). The strstreambuf member
    /// sits 24 bytes into the object: an allocated buffer that is not frozen is freed, then the
    /// high-water mark and the allocated and frozen flags are cleared.
    /// </summary>
    internal static void DestroyStrstream(std.strstream* d)
    {
        std.strstreambuf* buf = (std.strstreambuf*)((nint)d - 88);
        int mode = *(int*)((nint)buf + 68);
        if ((mode & 9) == 1)
        {
            DeleteArray(GetGetBegin((std.ak*)buf));
        }
        *(int*)((nint)buf + 64) = 0;
        *(int*)((nint)buf + 68) = mode & -10;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasPerProcess()
    {
        return true;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool HasNative()
    {
        return true;
    }

    [SecurityCritical]
    internal static void EnterDefaultDomain()
    {
        if (IsNativeInitializationNeeded())
        {
            KeepAliveCallback(null);
        }
    }

    [SecurityCritical]
    internal static void InitializeModule(CrtImplementationDetails.LanguageSupport* d)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (isDefaultDomain)
        {
            InitializeDefaultDomain(d);
        }
        SetHandleString((gcroot*)d, "The C++ module failed to load during vtable initialization.\n");
        initializedVtables = CrtImplementationDetails.Progress.Started;
        initializedVtables = CrtImplementationDetails.Progress.Finished;
        if (isDefaultDomain)
        {
            SetHandleString((gcroot*)d, "The C++ module failed to load during native initialization.\n");
            initializedNative = CrtImplementationDetails.Progress.Started;
            if (!__scrt_is_safe_for_managed_code() || __scrt_current_native_startup_state == __scrt_native_startup_state.initializing)
            {
                ThrowModuleLoadException(GetHandleString((gcroot*)d));
            }
            if (__scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized)
            {
                __scrt_current_native_startup_state = __scrt_native_startup_state.initialized;
                nativeInitializedByModule = true;
            }
            nativeInitialized = true;
            initializedNative = CrtImplementationDetails.Progress.Finished;
            SetHandleString((gcroot*)d, "The C++ module failed to load during process initialization.\n");
            initializedPerProcess = CrtImplementationDetails.Progress.Started;
            _initatexit_m();
            perProcessInitialized = true;
            initializedPerProcess = CrtImplementationDetails.Progress.Finished;
        }
        SetHandleString((gcroot*)d, "The C++ module failed to load during appdomain initialization.\n");
        initializedPerAppDomain = CrtImplementationDetails.Progress.Started;
        _initatexit_app_domain();
        initializedPerAppDomain = CrtImplementationDetails.Progress.Finished;
        initialized = 1;
        moduleLoaded = true;
        InitializeUninitializer(d);
    }

    [SecurityCritical]
    internal static void UninitializeDefaultDomain()
    {
        if (perProcessInitialized || nativeInitialized)
        {
            NativeExitCallback(null);
        }
    }

    /// <summary>
    /// Calls a list's entries from the last to the first, then frees it and leaves the lock that
    /// its setup entered. Returns the encoded null that the list's begin and end are set to.
    /// </summary>
    [SecurityCritical]
    private static void* RunExitList(void* begin, void* end)
    {
        void** first = (void**)DecodePointer(begin);
        void** item = (void**)DecodePointer(end);
        try
        {
            while (first != null && --item >= first)
            {
                delegate*<void> function = *item == null ? null : (delegate*<void>)DecodePointer(*item);
                *item = null;
                if (function != null)
                {
                    function();
                }
            }
        }
        finally
        {
            Marshal.FreeHGlobal(new IntPtr(first));
            LeaveLock();
        }
        return EncodePointer(null);
    }

    [SecurityCritical]
    internal static void _exit_callback()
    {
        if (__exit_list_size != 0)
        {
            __exit_list_size = 0;
            __onexitbegin_m = __onexitend_m = RunExitList(__onexitbegin_m, __onexitend_m);
        }
    }

    [SecurityCritical]
    internal static void _app_exit_callback()
    {
        if (__exit_list_size_app_domain != 0)
        {
            __exit_list_size_app_domain = 0;
            __onexitbegin_app_domain = __onexitend_app_domain = RunExitList(__onexitbegin_app_domain, __onexitend_app_domain);
        }
    }

    [SecurityCritical]
    internal static void AllocLockHandle(object value)
    {
        lockHandle = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecurityCritical]
    internal static object GetLockObject()
    {
        return lockHandle == null ? null : GCHandle.FromIntPtr(new IntPtr(lockHandle)).Target;
    }

    [SecurityCritical]
    internal static void FreeLockHandle()
    {
        GCHandle.FromIntPtr(new IntPtr(lockHandle)).Free();
        lockHandle = null;
    }
}
