/*
 * Gives managed code direct access to native C++ runtime pieces and to the data of a Vamp audio
 * plugin, working on unmanaged memory at fixed byte offsets. P/Invoke declarations bind to
 * msvcp140, msvcrt and KERNEL32 for allocation, exception support and stream-buffer operations.
 * The helpers built on them tidy, move and grow three-word vectors (begin at offset 0, end at 4,
 * end of storage at 8), free tree nodes, normalise RealTime values, build analysis windows, and
 * run a Decimator filter and a phase-vocoder step. Allocate and Deallocate must see the same
 * element count and size, because both use the 4096-byte threshold to pick the aligned layout. The
 * static progress flags, the lock handle and count, and the encoded exit-table pointers are module
 * state shared by the startup and unload methods, which need ConstructLanguageSupport to have
 * allocated the message handle first.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.ConstrainedExecution;

using System.Runtime.CompilerServices;

internal unsafe partial class Module1
{
    /// <summary>
    /// Progress of one startup stage, which ResetVtablesProgress sets back to NotStarted.
    /// [FixedAddressValueType] keeps this static and every one below at a single address for the
    /// app domain, so native code that holds such an address keeps reaching the live value.
    /// </summary>
    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress initializedVtables;

    /// <summary>
    /// Nonzero once DomainUnload has claimed teardown. Interlocked.Exchange there sets it to 1, so
    /// the exit steps run at most once until ResetUninitialized clears it.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress initializedNative;

    /// <summary>
    /// DomainUnload does nothing while this is 0, and ResetInitialized puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress initializedPerProcess;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static CrtImplementationDetails.Progress initializedPerAppDomain;

    /// <summary>
    /// End of the app-domain exit table, stored in encoded form like the begin pointer. It equals
    /// begin while the table is empty.
    /// </summary>
    [FixedAddressValueType]
    internal static void* __onexitend_app_domain;

    /// <summary>
    /// Value of a GCHandle to the lock object, kept as a raw pointer. Null means no lock object
    /// exists, and GetLockHandle then returns null.
    /// </summary>
    [FixedAddressValueType]
    internal static void* lockHandle;

    /// <summary>
    /// Nesting depth of EnterLock calls. ExitLock frees the lock handle when the depth drops back
    /// to zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// Capacity of the app-domain exit table in entries. _initatexit_app_domain sets it to 32 for
    /// its 128-byte block.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit table. It is passed through EncodePointer when stored, so it
    /// must go through DecodePointer before it is dereferenced.
    /// </summary>
    [FixedAddressValueType]
    internal static void* __onexitbegin_app_domain;

    /// <summary>
    /// DecodePointer reverses EncodePointer within the same process. The exit-table pointers in
    /// this class are kept only in encoded form.
    /// </summary>
    [DllImport("KERNEL32.dll", EntryPoint = "DecodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [SecurityCritical]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    public static extern void* DecodePointer(void* _Ptr);

    [DllImport("KERNEL32.dll", EntryPoint = "EncodePointer")]
    [SuppressUnmanagedCodeSecurity]
    [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    [SecurityCritical]
    public static extern void* EncodePointer(void* _Ptr);

    /// <summary>
    /// A CRT routine that reports an invalid parameter and does not return. Every failed size or
    /// pointer check in Allocate and Deallocate ends up here.
    /// </summary>
    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _invalid_parameter_noinfo_noreturn();

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxQueryExceptionSize();

    [DllImport("msvcp140", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _CxxThrowException(void* p0, _s__ThrowInfo* p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxDetectRethrow(void* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __CxxUnregisterExceptionObject(void* p0, int p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxExceptionFilter(void* p0, void* p1, int p2, void* p3);

    [DllImport("msvcrt", EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* p0, uint p1);

    [DllImport("msvcrt", EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void delete(void* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_copy(__std_exception_data* p0, __std_exception_data* p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ThrowLengthError(sbyte* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ThrowOutOfRange(sbyte* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void ThrowBadArrayNewLength();

    [DllImport("msvcrt", EntryPoint = "malloc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* @new(uint p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __CxxRegisterExceptionObject(void* p0, void* p1);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* memmove(void* p0, void* p1, uint p2);

    [DllImport("msvcrt", EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* p0, uint p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __std_exception_destroy(__std_exception_data* p0);

    /// <summary>
    /// ThisCall imports take the C++ object as their first argument, passed as the this pointer.
    /// Here p0 is the stream object.
    /// </summary>
    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool IsStreamFailed(std.ios_base* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int GetStreamState(std.ios_base* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long Precision(std.ios_base* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long Precision(std.ios_base* p0, long p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyStreamSentry(std.ai* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.ai* ConstructStreamSentry(std.ai* p0, std.ak* p1, int p2);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* Write(std.aj* p0, int p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void InitStreamBuffer(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* GetBufferNext(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SetPutArea(std.ak* p0, sbyte* p1, sbyte* p2, sbyte* p3);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SetPutArea(std.ak* p0, sbyte* p1, sbyte* p2);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void BumpPutPointer(std.ak* p0, int p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* GetPutEnd(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SetGetArea(std.ak* p0, sbyte* p1, sbyte* p2, sbyte* p3);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void BumpGetPointer(std.ak* p0, int p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* GetGetEnd(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* GetPutPointer(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* GetPutBase(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* GetGetPointer(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte* GetGetBegin(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void LockStreamBuffer(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.ak* GetStreamBufferSelf(std.ak* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.al* ConstructIosBase(std.al* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DestroyIosBase(std.al* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte GetFill(std.al* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.ak* GetStreamBuffer(std.al* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void SetStreamState(std.al* p0, int p1, [MarshalAs(UnmanagedType.U1)] bool p2);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* FlushStream(std.aj* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void FinishStreamOutput(std.aj* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* GetTiedStream(std.al* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int PutBufferChar(std.ak* p0, sbyte p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* PutChar(std.aj* p0, sbyte p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern long PutBufferChars(std.ak* p0, sbyte* p1, long p2);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* malloc(uint p0);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void free(void* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool IsUncaughtException();

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern std.aj* Write(std.aj* p0, uint p1);

    [DllImport("msvcp140", CallingConvention = CallingConvention.ThisCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern sbyte Widen(std.al* p0, sbyte p1);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int lrintf(float p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern short _Exp(double* p0, double p1, short p2);

    [DllImport("msvcrt", EntryPoint = "malloc")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* NewArray(uint p0);

    [DllImport("msvcrt", EntryPoint = "free")]
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void DeleteArray(void* p0);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* realloc(void* p0, uint p1);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern double round(double p0);

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int WideCharToMultiByte(uint p0, uint p1, char* p2, int p3, sbyte* p4, int p5, sbyte* p6, int* p7);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void* _getFiberPtrId();

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void _cexit();

    [DllImport("KERNEL32.dll", CallingConvention = CallingConvention.StdCall, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void Sleep(uint p0);

    [DllImport("msvcrt", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void abort();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void __security_init_cookie();

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern int __FrameUnwindFilter(_EXCEPTION_POINTERS* p0);

    [DllImport("msvcp140", CallingConvention = CallingConvention.Cdecl, SetLastError = true)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern void terminate();

    /// <summary>
    /// Returns a block for _Count elements of _Sz bytes, or null when _Count is 0. A block of 4096
    /// bytes or more on the aligned path starts on a 32-byte boundary, and the raw malloc address
    /// is kept in the 4 bytes just below it for Deallocate to read.
    /// </summary>
    internal static void* Allocate(uint _Count, uint _Sz, [MarshalAs(UnmanagedType.U1)] bool _Try_aligned_allocation)
    {
        if (_Count == 0)
        {
            return null;
        }
        // Rejects counts whose byte total would wrap 32 bits. With _Sz of 60, uint.MaxValue / 60
        // is 71582788, so a count of 71582789 is refused before the multiplication.
        if (uint.MaxValue / _Sz < _Count)
        {
            ThrowBadArrayNewLength();
        }
        void* result;
        uint size = _Count * _Sz;
        if (_Try_aligned_allocation && 4096u <= size)
        {
            // The 35 extra bytes leave room to round up to a 32-byte boundary (up to 31 bytes) and
            // still keep 4 bytes below it for the raw address.
            uint padded = size + 35u;
            // padded wraps when size is within 35 of uint.MaxValue, so a result that is not above
            // size means overflow.
            if (padded <= size)
            {
                ThrowBadArrayNewLength();
            }
            uint raw = (uint)@new(padded);
            if (raw == 0)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // Adding 35 and clearing the low five bits gives the first 32-byte boundary at least 4
            // bytes past raw. Raw 0x1004 gives 0x1027 & 0xFFFFFFE0 = 0x1020, an offset of 28. Raw
            // 0x101C gives 0x1020, offset 4. Raw 0x1000 gives 0x1020, offset 32.
            result = (void*)(raw + 35u & 0xFFFFFFE0u);
            *(int*)((nint)result - 4) = (int)raw;
        }
        else
        {
            // Smaller blocks, and any block when alignment is not requested, come straight from
            // malloc with no header word.
            result = @new(size);
            if (result == null)
            {
                _invalid_parameter_noinfo_noreturn();
            }
        }
        return result;
    }

    /// <summary>
    /// Frees a block from Allocate and needs the same _Count and _Sz. At 4096 bytes or more it
    /// treats the block as aligned, so such a block must have come from the aligned path. It then
    /// recovers the raw address from the word below before freeing.
    /// </summary>
    internal static void Deallocate(void* _Ptr, uint _Count, uint _Sz)
    {
        if (_Count > uint.MaxValue / _Sz)
        {
            _invalid_parameter_noinfo_noreturn();
        }
        if (4096u <= _Count * _Sz)
        {
            // These checks confirm the aligned layout. The pointer must sit on a 32-byte boundary,
            // and the stored raw address must lie 4 to 35 bytes below it, which are the only
            // offsets Allocate can produce. For example, 0x1020 with a stored 0x1004 gives offset
            // 28 and passes.
            if (((nint)_Ptr & 31) != 0)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            uint raw = (uint)(*(int*)((nint)_Ptr - 4));
            if (!(raw < (uint)_Ptr))
            {
                _invalid_parameter_noinfo_noreturn();
            }
            uint offset = (uint)_Ptr - raw;
            if (4u > offset)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            if (offset > 35u)
            {
                _invalid_parameter_noinfo_noreturn();
            }
            // free receives the original malloc address, not the aligned one.
            _Ptr = (void*)raw;
        }

        delete(_Ptr);
    }

    internal static void DestroyContainerProxy(std._Container_proxy* d)
    {
    }

    internal static void DestroyStringBuffer(std._String_val._Bxty* d)
    {
    }

    /// <summary>
    /// Bit 8 of the flag word at offset 68 marks the buffer as frozen. Freezing saves the current
    /// put-area end at offset 60 and sets the end to whatever GetGetBegin returns. Unfreezing
    /// clears the bit and restores the saved end. Each direction acts only when the bit is in the
    /// other state, so repeating a call changes nothing.
    /// </summary>
    internal static void Freeze(std.strstreambuf* d, [MarshalAs(UnmanagedType.U1)] bool _Freezeit)
    {
        if (_Freezeit)
        {
            int num = *(int*)((nint)d + 68);
            if ((num & 8) == 0)
            {
                *(int*)((nint)d + 68) = num | 8;
                *(sbyte**)((nint)d + 60) = GetPutEnd((std.ak*)d);
                SetPutArea((std.ak*)d, GetPutBase((std.ak*)d), GetPutPointer((std.ak*)d), GetGetBegin((std.ak*)d));
            }
        }
        else
        {
            int num = *(int*)((nint)d + 68);
            // num & -9 clears only bit 8 and keeps the others. For example, 13 & -9 is 5.
            if ((num & 8) != 0)
            {
                *(int*)((nint)d + 68) = num & -9;
                SetPutArea((std.ak*)d, GetPutBase((std.ak*)d), GetPutPointer((std.ak*)d), *(sbyte**)((nint)d + 60));
            }
        }
    }

    /// <summary>
    /// Puts _Meta back by stepping the get pointer back one byte. It returns -1 when there is no
    /// get area or the pointer is already at its start. It also returns -1 when _Meta differs from
    /// the previous byte while bit 2 of the flags at offset 68 is set.
    /// </summary>
    internal static int PutBackFail(std.strstreambuf* d, int _Meta)
    {
        if (GetGetPointer((std.ak*)d) != null && GetGetPointer((std.ak*)d) > GetGetBegin((std.ak*)d))
        {
            if (_Meta == -1 || (byte)_Meta == (byte)(*(sbyte*)((nint)GetGetPointer((std.ak*)d) - 1)) || (*(int*)((nint)d + 68) & 2) == 0)
            {
                BumpGetPointer((std.ak*)d, -1);
                int result;
                // For a real character, the byte is overwritten only if it differs, and the result
                // is its unsigned value. _Meta 200 stores the sbyte -56 and returns 200. _Meta -1
                // only moves the pointer and returns 0.
                if (_Meta != -1)
                {
                    sbyte* ptr = GetGetPointer((std.ak*)d);
                    sbyte b = (sbyte)_Meta;
                    if (*ptr != b)
                    {
                        *GetGetPointer((std.ak*)d) = b;
                    }
                    result = (byte)_Meta;
                }
                else
                {
                    result = 0;
                }
                return result;
            }
        }
        return -1;
    }

    /// <summary>
    /// Returns the next unread byte as 0 to 255, or -1. When the get area is used up, it extends
    /// the get end over bytes written since then. It first raises the mark at offset 64 to the put
    /// pointer, then makes that mark the new get end.
    /// </summary>
    internal static int Underflow(std.strstreambuf* d)
    {
        int result;
        if (GetGetPointer((std.ak*)d) == null)
        {
            result = -1;
        }
        else if (GetGetPointer((std.ak*)d) < GetGetEnd((std.ak*)d))
        {
            result = (byte)(*GetGetPointer((std.ak*)d));
        }
        else if (GetPutPointer((std.ak*)d) == null || (GetPutPointer((std.ak*)d) <= GetGetPointer((std.ak*)d) && *(uint*)((nint)d + 64) <= (uint)GetGetPointer((std.ak*)d)))
        {
            // No unread bytes exist when nothing was written at all, or when both the put pointer
            // and the mark at offset 64 are at or behind the get pointer.
            result = -1;
        }
        else
        {
            if (*(uint*)((nint)d + 64) < (uint)GetPutPointer((std.ak*)d))
            {
                *(sbyte**)((nint)d + 64) = GetPutPointer((std.ak*)d);
            }
            // Example: the get pointer and get end are at 10, the put pointer at 14 and the mark
            // at 12. The mark becomes 14, the get end moves to 14, and the byte at 10 is returned.
            SetGetArea((std.ak*)d, GetGetBegin((std.ak*)d), GetGetPointer((std.ak*)d), *(sbyte**)((nint)d + 64));
            result = (byte)(*GetGetPointer((std.ak*)d));
        }
        return result;
    }

    /// <summary>
    /// The ios base sits 112 bytes into the object. DestroyStrstream runs on it before DestroyIosBase.
    /// </summary>
    internal static void DestroyStrstreamBase(std.strstream* d)
    {
        std.strstream* iosBase = (std.strstream*)((nint)d + 112);
        DestroyStrstream(iosBase);
        DestroyIosBase((std.al*)iosBase);
    }

    /// <summary>
    /// Stores seconds at offset 0 and nanoseconds at offset 4, then moves whole seconds between the
    /// fields without changing the total. When s is 0, nanoseconds end between -1e9 and 1e9,
    /// exclusive. When s is negative they are pushed to zero or below, and when s is positive into
    /// 0 to 999999999.
    /// </summary>
    internal static _VampPlugin.Vamp.RealTime* RealTimeConstruct(_VampPlugin.Vamp.RealTime* d, int s, int n)
    {
        *(int*)d = s;
        *(int*)((nint)d + 4) = n;
        int sec;
        int nsec;
        // Examples: (0, -1500000000) becomes (-1, -500000000), and (0, 2500000000) becomes (2,
        // 500000000).
        if (s == 0)
        {
            if (n <= -1000000000)
            {
                sec = 0;
                nsec = n;
                do
                {
                    nsec = nsec + 1000000000;
                    sec--;
                }
                while (nsec <= -1000000000);
                *(int*)d = sec;
                *(int*)((nint)d + 4) = nsec;
            }
            nsec = *(int*)((nint)d + 4);
            if (nsec >= 1000000000)
            {
                sec = *(int*)d;
                do
                {
                    nsec = nsec - 1000000000;
                    sec++;
                }
                while (nsec >= 1000000000);
                *(int*)d = sec;
                *(int*)((nint)d + 4) = nsec;
            }
        }
        else if (s < 0)
        {
            // Example: (-2, 300000000) becomes (-1, -700000000). Both pairs total -1.7 s.
            if (n <= -1000000000)
            {
                sec = s;
                nsec = n;
                do
                {
                    nsec = nsec + 1000000000;
                    sec--;
                }
                while (nsec <= -1000000000);
                *(int*)d = sec;
                *(int*)((nint)d + 4) = nsec;
            }
            nsec = *(int*)((nint)d + 4);
            if (nsec > 0)
            {
                sec = *(int*)d;
                do
                {
                    nsec = nsec - 1000000000;
                    sec++;
                }
                while (nsec > 0);
                *(int*)d = sec;
                *(int*)((nint)d + 4) = nsec;
            }
        }
        else
        {
            // Examples: (1, -250000000) becomes (0, 750000000), and (1, 2500000000) becomes (3,
            // 500000000).
            if (n >= 1000000000)
            {
                sec = s;
                nsec = n;
                do
                {
                    nsec = nsec - 1000000000;
                    sec++;
                }
                while (nsec >= 1000000000);
                *(int*)d = sec;
                *(int*)((nint)d + 4) = nsec;
            }
            nsec = *(int*)((nint)d + 4);
            if (nsec < 0)
            {
                sec = *(int*)d;
                do
                {
                    nsec = nsec + 1000000000;
                    sec--;
                }
                while (nsec < 0);
                *(int*)d = sec;
                *(int*)((nint)d + 4) = nsec;
            }
        }
        return d;
    }

    internal static _VampPlugin.Vamp.RealTime* RealTimeFromSeconds(_VampPlugin.Vamp.RealTime* d, double sec)
    {
        // Seconds truncate toward zero, and the fraction becomes nanoseconds rounded to the nearest
        // (+0.5, then floor). Examples: 2.5 gives (2, 500000000), −0.25 gives (0, −250000000).
        int num = (int)sec;
        RealTimeConstruct(d, num, (int)Math.Floor((sec - num) * 1000000000.0 + 0.5));
        return d;
    }

    internal static _VampPlugin.Vamp.RealTime* RealTimeFromMilliseconds(_VampPlugin.Vamp.RealTime* d, int msec)
    {
        // Integer division truncates toward zero, so the remainder keeps the sign of msec. 2750
        // gives (2, 750000000) and -1500 gives (-1, -500000000). The remainder is at most 999 in
        // size, so multiplied by 1000000 it still fits an int.
        int num = msec / 1000;
        RealTimeConstruct(d, num, (msec - num * 1000) * 1000000);
        return d;
    }

    internal static _VampPlugin.Vamp.RealTime* RealTimeDivide(_VampPlugin.Vamp.RealTime* d, _VampPlugin.Vamp.RealTime* r, int divisor)
    {
        int num = *(int*)d;
        // Dividing the seconds and carrying the remainder into nanoseconds keeps precision.
        // The nanoseconds round to the nearest (+0.5, then floor). Example: 7 s / 2 gives 3 s and
        // (1e9 + 0) / 2 → 500000000 ns, i.e. 3.5 s, and −7 s / 2 gives −3.5 s. divisor must not be
        // zero, since the integer division throws.
        RealTimeConstruct(r, num / divisor, (int)Math.Floor((num % divisor * 1000000000.0 + *(int*)((nint)d + 4)) / divisor + 0.5));
        return r;
    }

    /// <summary>
    /// Returns the ratio of two times, each converted to nanoseconds as a double. For example, 3 s
    /// over 1.5 s gives 2. A zero divisor time gives 0 instead of infinity or NaN.
    /// </summary>
    internal static double RealTimeDivide(_VampPlugin.Vamp.RealTime* d, _VampPlugin.Vamp.RealTime* r)
    {
        double num = *(int*)r * 1000000000.0 + *(int*)((nint)r + 4);
        double result;
        if (num == 0.0)
        {
            result = 0.0;
        }
        else
        {
            result = (*(int*)d * 1000000000.0 + *(int*)((nint)d + 4)) / num;
        }
        return result;
    }

    /// <summary>
    /// Moves the string at _Right into d. When the word at offset 20 is below 16, the characters
    /// sit in the first 16 bytes of the object itself and are copied, one byte more than the count
    /// at offset 16. Otherwise only the pointer in the first word moves, and _Right's pointer is
    /// zeroed. In both cases the two count words are copied and TidyString then resets _Right.
    /// </summary>
    internal static void MoveString(std.basic_string* d, std.basic_string* _Right)
    {
        if (*(uint*)((nint)_Right + 20) < 16)
        {
            uint num = (uint)(*(int*)((nint)_Right + 16) + 1);
            if (num != 0)
            {
                memmove(d, _Right, num);
            }
        }
        else
        {
            if (d != null)
            {
                *(int*)d = *(int*)_Right;
            }
            *(int*)_Right = 0;
        }
        *(int*)((nint)d + 16) = *(int*)((nint)_Right + 16);
        *(int*)((nint)d + 20) = *(int*)((nint)_Right + 20);
        TidyString(_Right, false, 0u);
    }

    /// <summary>
    /// Writes one zero character to the stream and returns the stream for chaining.
    /// </summary>
    internal static std.aj* Ends(std.aj* _Ostr)
    {
        PutChar(_Ostr, 0);
        return _Ostr;
    }

    /// <summary>
    /// Does nothing. The push-back methods call it when copying into a new slot fails, and that
    /// slot's storage stays with the vector.
    /// </summary>
    internal static void delete(void* _Ptr, void* _Place)
    {
    }

    /// <summary>
    /// These plugin queries ignore d and return constants: API version 2, block and step sizes of
    /// 0, one channel as both minimum and maximum, time-domain input, and plugin version 2.
    /// </summary>
    internal static uint GetVampApiVersion(_VampPlugin.Vamp.PluginBase* d)
    {
        return 2;
    }

    internal static uint GetPreferredBlockSize(_VampPlugin.Vamp.Plugin* d)
    {
        return 0;
    }

    internal static uint GetPreferredStepSize(_VampPlugin.Vamp.Plugin* d)
    {
        return 0;
    }

    internal static uint GetMinChannelCount(_VampPlugin.Vamp.Plugin* d)
    {
        return 1;
    }

    internal static uint GetMaxChannelCount(_VampPlugin.Vamp.Plugin* d)
    {
        return 1;
    }

    internal static _VampPlugin.Vamp.Plugin.InputDomain GetInputDomain(BarBeatTracker* d)
    {
        return _VampPlugin.Vamp.Plugin.InputDomain.TimeDomain;
    }

    internal static int GetPluginVersion(BarBeatTracker* d)
    {
        return 2;
    }

    internal static void ResetTracker(BarBeatTracker* d)
    {
        // The pointer at offset 8 goes to ResetTrackerData only when it is nonzero.
        uint num = (uint)(*(int*)((nint)d + 8));
        if (num != 0)
        {
            ResetTrackerData(num);
        }
    }

    internal static uint GetTrackerStepSize(BarBeatTracker* d)
    {
        // The float at offset 4 times trackerStepSeconds, plus 0.0001 so that a product meant to be
        // whole but a hair under does not truncate one lower: 511.99999 becomes 512.
        uint num = (uint)((double)(*(float*)((nint)d + 4)) * (double)trackerStepSeconds + 0.0001);
        uint result;
        // Products of 0 and 1 both give 1, so callers never receive a zero step.
        if (num <= 1)
        {
            result = 1u;
        }
        else
        {
            result = num;
        }
        return result;
    }

    internal static void DestroyFloatVector(std.cq* d)
    {
        TidyFloatVector(d);
    }

    internal static void DestroyDoubleVector(std.cs* d)
    {
        TidyDoubleVector(d);
    }

    internal static void PushBackFeature(std.ct* d, _VampPlugin.Vamp.Plugin.Feature* _Val)
    {
        int last = *(int*)((nint)d + 4);
        // inside holds when _Val lies in the range [begin, end), where begin and end are the words
        // at offsets 0 and 4.
        bool inside = (uint)_Val < (uint)last && !((uint)(*(int*)d) > (uint)_Val);
        _VampPlugin.Vamp.Plugin.Feature* source;
        // _Val may point at an element of this same vector. GrowFeatureList can move the storage,
        // so the element's index is taken first and its address is rebuilt from the new begin.
        // Example: _Val at begin + 120 is index 2 of 60-byte elements and is read again at the new
        // begin + 120.
        if (inside)
        {
            int index = (int)(((nint)_Val - *(int*)d) / 60);
            // The vector is full when end equals the end-of-storage pointer at offset 8. Only then
            // is GrowFeatureList called to grow it by one.
            if (last == *(int*)((nint)d + 8))
            {
                GrowFeatureList(d, 1u);
            }
            source = (_VampPlugin.Vamp.Plugin.Feature*)(index * 60 + *(int*)d);
        }
        else
        {
            if (last == *(int*)((nint)d + 8))
            {
                GrowFeatureList(d, 1u);
            }
            source = _Val;
        }
        // Read after any growth, so dest is the first free slot of the current storage.
        _VampPlugin.Vamp.Plugin.Feature* dest = *(_VampPlugin.Vamp.Plugin.Feature**)((nint)d + 4);
        // If CopyFeature throws, the no-op delete runs, end is not advanced and the exception
        // continues, so the vector keeps its old size.
        bool constructed = false;
        try
        {
            if (dest != null)
            {
                CopyFeature(dest, source);
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(dest, dest);
            }
        }
        *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 60;
    }

    /// <summary>
    /// Empties the vector by setting end back to begin. The storage and its capacity stay, and ints
    /// need no per-element cleanup.
    /// </summary>
    internal static void ClearIntVector(std.ah* d)
    {
        *(int*)((nint)d + 4) = *(int*)d;
    }

    internal static void DestroyIntVector(std.ah* d)
    {
        TidyIntVector(d);
    }

    internal static void PushBackOutputDescriptor(std.co* d, _VampPlugin.Vamp.Plugin.OutputDescriptor* _Val)
    {
        int last = *(int*)((nint)d + 4);
        bool inside = (uint)_Val < (uint)last && !((uint)(*(int*)d) > (uint)_Val);
        _VampPlugin.Vamp.Plugin.OutputDescriptor* source;
        if (inside)
        {
            // Same self-reference handling as PushBackFeature, with 148-byte elements and
            // GrowOutputList for growth.
            int index = (int)(((nint)_Val - *(int*)d) / 148);
            if (last == *(int*)((nint)d + 8))
            {
                GrowOutputList(d, 1u);
            }
            source = (_VampPlugin.Vamp.Plugin.OutputDescriptor*)(index * 148 + *(int*)d);
        }
        else
        {
            if (last == *(int*)((nint)d + 8))
            {
                GrowOutputList(d, 1u);
            }
            source = _Val;
        }
        _VampPlugin.Vamp.Plugin.OutputDescriptor* dest = *(_VampPlugin.Vamp.Plugin.OutputDescriptor**)((nint)d + 4);
        bool constructed = false;
        try
        {
            if (dest != null)
            {
                CopyOutputDescriptor(dest, source);
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(dest, dest);
            }
        }
        *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 148;
    }

    internal static void DestroyOutputList(std.co* d)
    {
        TidyOutputList(d);
    }

    /// <summary>
    /// Takes all three pointers from _Right and zeroes them. _Right is left empty, and a later
    /// TidyOutputList on it does nothing because its begin is 0.
    /// </summary>
    internal static std.co* MoveOutputList(std.co* d, std.co* _Right)
    {
        *(int*)d = *(int*)_Right;
        *(int*)((nint)d + 4) = *(int*)((nint)_Right + 4);
        *(int*)((nint)d + 8) = *(int*)((nint)_Right + 8);
        *(int*)_Right = 0;
        *(int*)((nint)_Right + 4) = 0;
        *(int*)((nint)_Right + 8) = 0;
        return d;
    }

    internal static void PushBackParameterDescriptor(std.af* d, _VampPlugin.Vamp.PluginBase.ParameterDescriptor* _Val)
    {
        int last = *(int*)((nint)d + 4);
        bool inside = (uint)_Val < (uint)last && !((uint)(*(int*)d) > (uint)_Val);
        _VampPlugin.Vamp.PluginBase.ParameterDescriptor* source;
        if (inside)
        {
            // Shifting by 7 divides by the 128-byte element size. For example, an offset of 384
            // gives index 3.
            int index = (int)((nint)_Val - *(int*)d >> 7);
            if (last == *(int*)((nint)d + 8))
            {
                GrowParameterList(d, 1u);
            }
            source = (_VampPlugin.Vamp.PluginBase.ParameterDescriptor*)(index * 128 + *(int*)d);
        }
        else
        {
            if (last == *(int*)((nint)d + 8))
            {
                GrowParameterList(d, 1u);
            }
            source = _Val;
        }
        _VampPlugin.Vamp.PluginBase.ParameterDescriptor* dest = *(_VampPlugin.Vamp.PluginBase.ParameterDescriptor**)((nint)d + 4);
        bool constructed = false;
        try
        {
            if (dest != null)
            {
                CopyParameterDescriptor(dest, source);
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(dest, dest);
            }
        }
        *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 128;
    }

    internal static void DestroyParameterList(std.af* d)
    {
        TidyParameterList(d);
    }

    /// <summary>
    /// Same steal-and-zero move as MoveOutputList, for parameter lists.
    /// </summary>
    internal static std.af* MoveParameterList(std.af* d, std.af* _Right)
    {
        *(int*)d = *(int*)_Right;
        *(int*)((nint)d + 4) = *(int*)((nint)_Right + 4);
        *(int*)((nint)d + 8) = *(int*)((nint)_Right + 8);
        *(int*)_Right = 0;
        *(int*)((nint)_Right + 4) = 0;
        *(int*)((nint)_Right + 8) = 0;
        return d;
    }

    internal static void DestroyIndexVector(std.ag* d)
    {
        TidyIndexVector(d);
    }

    internal static std.basic_string* AssignCString(std.basic_string* d, sbyte* _Ptr)
    {
        uint count;
        // Counts bytes up to the terminating zero: "abc" gives 3 and an empty string gives 0. The
        // zero itself is not passed to AssignChars.
        if (*_Ptr == 0)
        {
            count = 0;
        }
        else
        {
            sbyte* ptr = _Ptr;
            do
            {
                ptr++;
            }
            while (*ptr != 0);
            count = (uint)(int)(ptr - _Ptr);
        }
        return AssignChars(d, _Ptr, count);
    }

    /// <summary>
    /// Releases the 32-byte tree head as one element of 32 bytes. That is below the 4096-byte
    /// threshold, so Deallocate frees it directly.
    /// </summary>
    internal static void FreeTreeHead(std.cy* d)
    {
        Deallocate(*(void**)d, 1, 32);
    }

    internal static void TidyFloatVector(std.cq* d)
    {
        if (*(int*)d != 0)
        {
            // The element count passed is the full capacity, (end of storage - begin) / 4. Begin
            // 0x1000 and end of storage 0x1010 give 4 floats. Zeroing all three words afterwards
            // makes a second call do nothing.
            Deallocate(*(void**)d, (uint)((int)((uint)(*(int*)((nint)d + 8)) - (uint)(*(int*)d)) >> 2), 4);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    internal static void TidyDoubleVector(std.cs* d)
    {
        if (*(int*)d != 0)
        {
            // Same as TidyFloatVector with 8-byte doubles, so a 40-byte span gives 5 elements.
            Deallocate(*(void**)d, (uint)((int)((uint)(*(int*)((nint)d + 8)) - (uint)(*(int*)d)) >> 3), 8);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    internal static void TidyIntVector(std.ah* d)
    {
        if (*(int*)d != 0)
        {
            Deallocate(*(void**)d, (uint)((int)((uint)(*(int*)((nint)d + 8)) - (uint)(*(int*)d)) >> 2), 4);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    /// <summary>
    /// Each element from begin to end goes through DestroyOutputDescriptor before the storage is
    /// freed. Slots between end and capacity are never touched.
    /// </summary>
    internal static void TidyOutputList(std.co* d)
    {
        if (*(int*)d != 0)
        {
            _VampPlugin.Vamp.Plugin.OutputDescriptor* last = *(_VampPlugin.Vamp.Plugin.OutputDescriptor**)((nint)d + 4);
            _VampPlugin.Vamp.Plugin.OutputDescriptor* item = *(_VampPlugin.Vamp.Plugin.OutputDescriptor**)d;
            if (item != last)
            {
                do
                {
                    DestroyOutputDescriptor(item);
                    item = (_VampPlugin.Vamp.Plugin.OutputDescriptor*)((nint)item + 148);
                }
                while (item != last);
            }
            // The capacity is the storage span divided by 148, so 740 bytes gives 5 elements. End,
            // at offset 4, only bounds the destruction loop above.
            Deallocate(*(void**)d, (uint)((*(int*)((nint)d + 8) - *(int*)d) / 148), 148);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    internal static void TidyParameterList(std.af* d)
    {
        if (*(int*)d != 0)
        {
            _VampPlugin.Vamp.PluginBase.ParameterDescriptor* last = *(_VampPlugin.Vamp.PluginBase.ParameterDescriptor**)((nint)d + 4);
            _VampPlugin.Vamp.PluginBase.ParameterDescriptor* item = *(_VampPlugin.Vamp.PluginBase.ParameterDescriptor**)d;
            if (item != last)
            {
                do
                {
                    DestroyParameterDescriptor(item);
                    item = (_VampPlugin.Vamp.PluginBase.ParameterDescriptor*)((nint)item + 128);
                }
                while (item != last);
            }
            // Shifting by 7 divides the storage span by the 128-byte element size.
            Deallocate(*(void**)d, (uint)((int)((uint)(*(int*)((nint)d + 8)) - (uint)(*(int*)d)) >> 7), 128);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    /// <summary>
    /// Compares two byte ranges over the shorter length, with bytes taken as unsigned, and then by
    /// length. "ab" against "abc" matches on two bytes and returns -1 for the shorter one. A byte
    /// 0x80 against 0x7F returns 1.
    /// </summary>
    internal static int CompareChars(sbyte* _Left, uint _Left_size, sbyte* _Right, uint _Right_size)
    {
        uint num;
        if (_Left_size >= _Right_size)
        {
            num = _Right_size;
        }
        else
        {
            num = _Left_size;
        }
        if (num != 0)
        {
            int diff = 0;
            sbyte* leftPtr = _Left;
            sbyte* rightPtr = _Right;
            uint remaining = num;
            while (true)
            {
                byte left = *(byte*)leftPtr;
                byte right = *(byte*)rightPtr;
                if (left < right)
                {
                    diff = -1;
                    break;
                }
                if (left > right)
                {
                    diff = 1;
                    break;
                }
                // remaining counts down from the shorter length, so the loop stops after that many
                // equal bytes without reading past either range.
                if (remaining == 1)
                {
                    break;
                }
                remaining--;
                leftPtr++;
                rightPtr++;
            }
            if (diff != 0)
            {
                return diff;
            }
        }
        if (_Left_size < _Right_size)
        {
            return -1;
        }
        return (_Left_size > _Right_size) ? 1 : 0;
    }

    /// <summary>
    /// Both words are zeroed before AllocateTreeHead runs, and its result is stored in the first
    /// word.
    /// </summary>
    internal static std.cy* ConstructTree(std.cy* d, std.cz* _Parg)
    {
        *(int*)d = 0;
        *(int*)((nint)d + 4) = 0;
        *(int*)d = (int)AllocateTreeHead(d);
        return d;
    }

    /// <summary>
    /// Copies the head pointer held in the tree's first word into the iterator e.
    /// </summary>
    internal static std.cw* TreeHeadIterator(std.cp* d, std.cw* e)
    {
        *(int*)e = *(int*)d;
        return e;
    }

    /// <summary>
    /// Exchanges the head pointer and the word at offset 4 between the two trees. No nodes are
    /// touched, so the swap costs the same for trees of any size.
    /// </summary>
    internal static void SwapTree(std.cp* d, std.cp* _Right, std.ac __unnamed001)
    {
        std.dc* ptr = *(std.dc**)d;
        *(int*)d = *(int*)_Right;
        *(std.dc**)_Right = ptr;
        int num = *(int*)((nint)d + 4);
        *(int*)((nint)d + 4) = *(int*)((nint)_Right + 4);
        *(int*)((nint)_Right + 4) = num;
    }

    /// <summary>
    /// Frees every node of a subtree. A nonzero byte at offset 13 of a node ends the walk. For each
    /// node it recurses into the node at offset 8, steps on to the node at offset 0, tidies the
    /// node's feature list and frees the 32-byte node. One direction is thus walked by recursion
    /// and the other by the loop.
    /// </summary>
    internal static void EraseSubtree(std.cp* d, std.dc* _Rootnode)
    {
        std.dc* ptr = _Rootnode;
        if (*(sbyte*)((nint)_Rootnode + 13) == 0)
        {
            do
            {
                EraseSubtree(d, *(std.dc**)((nint)ptr + 8));
                ptr = *(std.dc**)ptr;
                // The node's stored value starts at offset 16, and its feature list sits 4 bytes
                // further in.
                std.cx* ptr2 = (std.cx*)((nint)_Rootnode + 16);
                TidyFeatureList((std.ct*)((nint)ptr2 + 4));
                Deallocate(_Rootnode, 1, 32);
                _Rootnode = ptr;
            }
            while (*(sbyte*)((nint)ptr + 13) == 0);
        }
    }

    /// <summary>
    /// Same as the other ConstructTree; the allocator argument is not used.
    /// </summary>
    internal static std.cy* ConstructTree(std.cy* d, std.cz* _Parg, std.dd* _Al)
    {
        *(int*)d = 0;
        *(int*)((nint)d + 4) = 0;
        *(int*)d = (int)AllocateTreeHead(d);
        return d;
    }

    internal static std.dh* WrapPointer(std.dh* d, int* e)
    {
        *(int**)d = e;
        return d;
    }

    internal static void TidyFeatureList(std.ct* d)
    {
        if (*(int*)d != 0)
        {
            _VampPlugin.Vamp.Plugin.Feature* last = *(_VampPlugin.Vamp.Plugin.Feature**)((nint)d + 4);
            _VampPlugin.Vamp.Plugin.Feature* item = *(_VampPlugin.Vamp.Plugin.Feature**)d;
            if (item != last)
            {
                do
                {
                    // DestroyFeature is called with 0 as its second argument for each 60-byte
                    // element from begin up to end.
                    DestroyFeature(item, 0u);
                    item = (_VampPlugin.Vamp.Plugin.Feature*)((nint)item + 60);
                }
                while (item != last);
            }
            // Capacity is the storage span divided by the 60-byte element size, so 300 bytes gives
            // 5.
            Deallocate(*(void**)d, (uint)((*(int*)((nint)d + 8) - *(int*)d) / 60), 60);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    /// <summary>
    /// These Begin and End helpers copy the vector's begin (offset 0) or end (offset 4) pointer
    /// into the iterator e and return e.
    /// </summary>
    internal static std.ci* IntVectorEnd(std.ah* d, std.ci* e)
    {
        *(int*)e = *(int*)((nint)d + 4);
        return e;
    }

    internal static std.ci* IntVectorBegin(std.ah* d, std.ci* e)
    {
        *(int*)e = *(int*)d;
        return e;
    }

    internal static std.cj* IndexVectorEnd(std.ag* d, std.cj* e)
    {
        *(int*)e = *(int*)((nint)d + 4);
        return e;
    }

    internal static std.cj* IndexVectorBegin(std.ag* d, std.cj* e)
    {
        *(int*)e = *(int*)d;
        return e;
    }

    /// <summary>
    /// Tidies the feature list at offset 20 of the node and frees the 32-byte node. It does not
    /// unlink the node, so the node must no longer be reachable from the tree.
    /// </summary>
    internal static void FreeTreeNode(std.cp* d, std.dc* _Newnode)
    {
        std.cx* ptr = (std.cx*)((nint)_Newnode + 16);
        TidyFeatureList((std.ct*)((nint)ptr + 4));
        Deallocate(_Newnode, 1, 32);
    }

    /// <summary>
    /// memmove copies the byte span, so source and destination may overlap. The return value is one
    /// past the last element written: 3 doubles are 24 bytes, so _Dest + 3 comes back.
    /// </summary>
    internal static double* CopyDoubles(double* _First, double* _Last, double* _Dest)
    {
        uint num = (uint)(int)((nint)_Last - (nint)_First);
        memmove(_Dest, _First, num);
        return (double*)((int)num + (nint)_Dest);
    }

    internal static float* CopyFloats(float* _First, float* _Last, float* _Dest)
    {
        uint num = (uint)(int)((nint)_Last - (nint)_First);
        memmove(_Dest, _First, num);
        return (float*)((int)num + (nint)_Dest);
    }

    /// <summary>
    /// Same steal-and-zero move as MoveOutputList, for int vectors. MoveIndexVector,
    /// MoveFloatVector and MoveDoubleVector follow the same pattern.
    /// </summary>
    internal static std.ah* MoveIntVector(std.ah* d, std.ah* _Right)
    {
        *(int*)d = *(int*)_Right;
        *(int*)((nint)d + 4) = *(int*)((nint)_Right + 4);
        *(int*)((nint)d + 8) = *(int*)((nint)_Right + 8);
        *(int*)_Right = 0;
        *(int*)((nint)_Right + 4) = 0;
        *(int*)((nint)_Right + 8) = 0;
        return d;
    }

    internal static std.ag* MoveIndexVector(std.ag* d, std.ag* _Right)
    {
        *(int*)d = *(int*)_Right;
        *(int*)((nint)d + 4) = *(int*)((nint)_Right + 4);
        *(int*)((nint)d + 8) = *(int*)((nint)_Right + 8);
        *(int*)_Right = 0;
        *(int*)((nint)_Right + 4) = 0;
        *(int*)((nint)_Right + 8) = 0;
        return d;
    }

    /// <summary>
    /// Subtracts in place, with the real part at offset 0 and the imaginary part at offset 8, and
    /// returns d.
    /// </summary>
    internal static std.complex* ComplexSubtract(std.complex* d, std.complex* _Right)
    {
        *(double*)d = *(double*)d - *(double*)_Right;
        *(double*)((nint)d + 8) = *(double*)((nint)d + 8) - *(double*)((nint)_Right + 8);
        return d;
    }

    internal static void ComplexMultiply(std._Complex_base* d, std.complex* _Right)
    {
        double num = *(double*)d;
        double num2 = *(double*)((nint)d + 8);
        double num3 = *(double*)_Right;
        double num4 = *(double*)((nint)_Right + 8);
        // The new real part goes into a temporary because the imaginary formula still needs the
        // old real part. Example: (1 + 2i)(3 + 4i) gives real 1*3 - 2*4 = -5 and imaginary 2*3 +
        // 1*4 = 10.
        double num5 = num * num3 - num2 * num4;
        *(double*)((nint)d + 8) = num2 * num3 + num * num4;
        *(double*)d = num5;
    }

    /// <summary>
    /// Fills a new array of N doubles, where N is the count at offset 8, with the window chosen by
    /// the type at offset 4, and stores the array at offset 12. Every entry starts at 1.0, so a
    /// type outside 0 to 6 leaves a flat window.
    /// </summary>
    internal static void BuildWindow(Window* d)
    {
        uint i = (uint)(*(int*)((nint)d + 8));
        uint num;
        // N above 536870911 would overflow N * 8 in 32 bits, so the byte count saturates to
        // uint.MaxValue instead of wrapping to a small size.
        if (i <= 536870911)
        {
            num = i << 3;
        }
        else
        {
            num = uint.MaxValue;
        }
        double* ptr = (double*)NewArray(num);
        uint num2 = 0;
        if (0u < i)
        {
            do
            {
                ptr[num2] = 1.0;
                num2 = num2 + 1u;
            }
            while (num2 < i);
        }
        switch (*(int*)((nint)d + 4))
        {
            // Type 0 halves every entry, so all values become 0.5.
            case 0:
                {
                    num2 = 0;
                    if (0u < i)
                    {
                        do
                        {
                            ptr[num2] = ptr[num2] * 0.5;
                            num2 = num2 + 1u;
                        }
                        while (num2 < i);
                    }
                    break;
                }
            // Type 1 ramps the first half up from 0 and ramps the half starting at N/2 down from
            // 1. For N = 4 this gives 0, 0.5, 1, 0.5.
            case 1:
                {
                    num2 = 0;
                    uint num3 = i >> 1;
                    if (0u < num3)
                    {
                        double num4 = num3;
                        double* ptr2 = ptr + num3;
                        do
                        {
                            double num5 = num2 / num4;
                            ptr[num2] = ptr[num2] * num5;
                            *ptr2 = (1.0 - num5) * *ptr2;
                            num2 = num2 + 1u;
                            ptr2++;
                        }
                        while (num2 < num3);
                    }
                    break;
                }
            // Type 2 is the Hamming form 0.54 - 0.46*cos(2*pi*n/N). n = 0 gives 0.08 and n = N/2
            // gives 1.
            case 2:
                {
                    num2 = 0;
                    if (0u < i)
                    {
                        double num6 = i;
                        do
                        {
                            ptr[num2] = (0.54 - Math.Cos(num2 * 6.2831853071795862 / num6) * 0.46) * ptr[num2];
                            num2 = num2 + 1u;
                        }
                        while (num2 < i);
                    }
                    break;
                }
            // Type 3 is the Hann form 0.5 - 0.5*cos(2*pi*n/N). For N = 4 this gives 0, 0.5, 1,
            // 0.5.
            case 3:
                {
                    num2 = 0;
                    if (0u < i)
                    {
                        double num7 = i;
                        do
                        {
                            ptr[num2] = (0.5 - Math.Cos(num2 * 6.2831853071795862 / num7) * 0.5) * ptr[num2];
                            num2 = num2 + 1u;
                        }
                        while (num2 < i);
                    }
                    break;
                }
            // Type 4 is the Blackman form 0.42 - 0.5*cos(2*pi*n/N) + 0.08*cos(4*pi*n/N). It is 0
            // at n = 0 and 1 at n = N/2.
            case 4:
                {
                    num2 = 0;
                    if (0u < i)
                    {
                        double num8 = i;
                        do
                        {
                            double num9 = num2;
                            ptr[num2] = (0.42 - Math.Cos(num9 * 6.2831853071795862 / num8) * 0.5 + Math.Cos(num9 * 12.566370614359172 / num8) * 0.08) * ptr[num2];
                            num2 = num2 + 1u;
                        }
                        while (num2 < i);
                    }
                    break;
                }
            // Type 5 is a Gaussian shape, exp(-(2n - N)^2 / N^2). n = N/2 gives 1, and n = 0 gives
            // e^-1, about 0.368.
            case 5:
                {
                    num2 = 0;
                    if (0u < i)
                    {
                        double num10 = i;
                        double num11 = -1.0 / ((double)i * i);
                        do
                        {
                            double num12 = (num2 << 1) - num10;
                            ptr[num2] = Math.Exp(num12 * num12 * num11) * ptr[num2];
                            num2 = num2 + 1u;
                        }
                        while (num2 < i);
                    }
                    break;
                }
            // Type 6 is triangular, 1 - |2n - N| / (N + 1). For N = 4 this gives 0.2, 0.6, 1, 0.6.
            case 6:
                {
                    num2 = 0;
                    if (0u < i)
                    {
                        double num13 = i;
                        double num14 = i + 1u;
                        do
                        {
                            ptr[num2] = (1.0 - Math.Abs(((num2 << 1) - num13) / num14)) * ptr[num2];
                            num2 = num2 + 1u;
                        }
                        while (num2 < i);
                    }
                    break;
                }
        }
        *(double**)((nint)d + 12) = ptr;
    }

    internal static void DestroyFloatMatrix(std.dq* d)
    {
        TidyFloatMatrix(d);
    }

    internal static void DestroyDoubleMatrix(std.dp* d)
    {
        TidyDoubleMatrix(d);
    }

    /// <summary>
    /// Each 12-byte row is itself a float vector. Every row from begin to end is tidied before the
    /// row array is freed with capacity / 12 elements.
    /// </summary>
    internal static void TidyFloatMatrix(std.dq* d)
    {
        if (*(int*)d != 0)
        {
            std.cq* last = *(std.cq**)((nint)d + 4);
            std.cq* row = *(std.cq**)d;
            if (row != last)
            {
                do
                {
                    TidyFloatVector(row);
                    row = (std.cq*)((nint)row + 12);
                }
                while (row != last);
            }
            Deallocate(*(void**)d, (uint)((*(int*)((nint)d + 8) - *(int*)d) / 12), 12);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    internal static void TidyDoubleMatrix(std.dp* d)
    {
        if (*(int*)d != 0)
        {
            std.cs* last = *(std.cs**)((nint)d + 4);
            std.cs* row = *(std.cs**)d;
            if (row != last)
            {
                do
                {
                    TidyDoubleVector(row);
                    row = (std.cs*)((nint)row + 12);
                }
                while (row != last);
            }
            Deallocate(*(void**)d, (uint)((*(int*)((nint)d + 8) - *(int*)d) / 12), 12);
            *(int*)d = 0;
            *(int*)((nint)d + 4) = 0;
            *(int*)((nint)d + 8) = 0;
        }
    }

    internal static std.dn* DoubleVectorEnd(std.cs* d, std.dn* e)
    {
        *(int*)e = *(int*)((nint)d + 4);
        return e;
    }

    internal static std.dn* DoubleVectorBegin(std.cs* d, std.dn* e)
    {
        *(int*)e = *(int*)d;
        return e;
    }

    /// <summary>
    /// Same as CopyDoubles for 4-byte ints.
    /// </summary>
    internal static int* CopyInts(int* _First, int* _Last, int* _Dest)
    {
        uint num = (uint)(int)((nint)_Last - (nint)_First);
        memmove(_Dest, _First, num);
        return (int*)((int)num + (nint)_Dest);
    }

    internal static std.cq* MoveFloatVector(std.cq* d, std.cq* _Right)
    {
        *(int*)d = *(int*)_Right;
        *(int*)((nint)d + 4) = *(int*)((nint)_Right + 4);
        *(int*)((nint)d + 8) = *(int*)((nint)_Right + 8);
        *(int*)_Right = 0;
        *(int*)((nint)_Right + 4) = 0;
        *(int*)((nint)_Right + 8) = 0;
        return d;
    }

    internal static std.cs* MoveDoubleVector(std.cs* d, std.cs* _Right)
    {
        *(int*)d = *(int*)_Right;
        *(int*)((nint)d + 4) = *(int*)((nint)_Right + 4);
        *(int*)((nint)d + 8) = *(int*)((nint)_Right + 8);
        *(int*)_Right = 0;
        *(int*)((nint)_Right + 4) = 0;
        *(int*)((nint)_Right + 8) = 0;
        return d;
    }

    /// <summary>
    /// Swaps the first half of src with the second half in place, element by element. For size 4,
    /// a, b, c, d becomes c, d, a, b.
    /// </summary>
    internal static void FftShift(PhaseVocoder* d, uint size, double* src)
    {
        int num = (int)(size >> 1);
        int num2 = 0;
        if (0 < num)
        {
            double* ptr = src + num;
            do
            {
                double num3 = src[num2];
                src[num2] = *ptr;
                *ptr = num3;
                num2++;
                ptr++;
            }
            while (num2 < num);
        }
    }

    /// <summary>
    /// Shifts src in place and runs a forward real FFT of the size at offset 4 into the buffers at
    /// offsets 16 (real) and 12 (imaginary). It then writes magnitude and phase for the first size
    /// / 2 bins. src is modified, so callers that need the original samples must copy them first.
    /// </summary>
    internal static void PhaseVocoderProcess(PhaseVocoder* d, double* src, double* mag, double* theta)
    {
        FftShift(d, (uint)(*(int*)((nint)d + 4)), src);
        FftRealForward(*(FFTReal**)((nint)d + 8), false, src, *(double**)((nint)d + 16), *(double**)((nint)d + 12));
        double* imag = *(double**)((nint)d + 12);
        double* real = *(double**)((nint)d + 16);
        uint half = (uint)(*(int*)((nint)d + 4)) >> 1;
        for (uint i = 0; i < half; i++)
        {
            mag[i] = Math.Sqrt(real[i] * real[i] + imag[i] * imag[i]);
        }
        imag = *(double**)((nint)d + 12);
        real = *(double**)((nint)d + 16);
        half = (uint)(*(int*)((nint)d + 4)) >> 1;
        for (uint i = 0; i < half; i++)
        {
            // The phase uses the negated imaginary part. Real 3 and imaginary 4 give magnitude 5
            // and phase atan2(-4, 3), about -0.927.
            theta[i] = Math.Atan2(-imag[i], real[i]);
        }
    }

    /// <summary>
    /// Zeroes the filter state: the last input and output at offsets 24 and 32, and the seven delay
    /// terms at 40 to 88. The coefficients from offset 104 onward are left as they are, so the next
    /// block starts from silence with the same filter.
    /// </summary>
    internal static void ResetDecimator(Decimator* d)
    {
        *(double*)((nint)d + 32) = 0.0;
        *(double*)((nint)d + 24) = 0.0;
        *(double*)((nint)d + 88) = 0.0;
        *(double*)((nint)d + 80) = 0.0;
        *(double*)((nint)d + 72) = 0.0;
        *(double*)((nint)d + 64) = 0.0;
        *(double*)((nint)d + 56) = 0.0;
        *(double*)((nint)d + 48) = 0.0;
        *(double*)((nint)d + 40) = 0.0;
    }

    /// <summary>
    /// Runs each sample through a seventh-order IIR filter in transposed direct form II. The
    /// feedback coefficients are at offsets 104 to 152 and the feedforward coefficients at 168 to
    /// 224. One output is written for every input, so dst needs length entries, and the delay terms
    /// carry over between calls.
    /// </summary>
    internal static void DecimatorProcess(Decimator* d, float* src, double* dst, uint length)
    {
        uint num = 0;
        if (0u < length)
        {
            double* input = (double*)((nint)d + 24);
            double* output = (double*)((nint)d + 32);
            double* o1 = (double*)((nint)d + 40);
            double* o2 = (double*)((nint)d + 48);
            double* o3 = (double*)((nint)d + 56);
            double* o4 = (double*)((nint)d + 64);
            double* o5 = (double*)((nint)d + 72);
            double* o6 = (double*)((nint)d + 80);
            double* o7 = (double*)((nint)d + 88);
            double* a1 = (double*)((nint)d + 104);
            double* a2 = (double*)((nint)d + 112);
            double* a3 = (double*)((nint)d + 120);
            double* a4 = (double*)((nint)d + 128);
            double* a5 = (double*)((nint)d + 136);
            double* a6 = (double*)((nint)d + 144);
            double* a7 = (double*)((nint)d + 152);
            double* b0 = (double*)((nint)d + 168);
            double* b1 = (double*)((nint)d + 176);
            double* b2 = (double*)((nint)d + 184);
            double* b3 = (double*)((nint)d + 192);
            double* b4 = (double*)((nint)d + 200);
            double* b5 = (double*)((nint)d + 208);
            double* b6 = (double*)((nint)d + 216);
            double* b7 = (double*)((nint)d + 224);
            do
            {
                double sample = src[num];
                *input = sample;
                // y is b0*x plus the first delay term. Each delay term then becomes the next term
                // plus b_k*x - a_k*y, and the last term has no successor.
                double filtered = sample * *b0 + *o1;
                *output = filtered;
                *o1 = *b1 * *input - *a1 * filtered + *o2;
                *o2 = *input * *b2 - *a2 * *output + *o3;
                *o3 = *b3 * *input - *a3 * *output + *o4;
                *o4 = *b4 * *input - *a4 * *output + *o5;
                *o5 = *input * *b5 - *output * *a5 + *o6;
                *o6 = *input * *b6 - *a6 * *output + *o7;
                *o7 = *b7 * *input - *a7 * *output;
                dst[num] = *output;
                num++;
            }
            while (num < length);
        }
    }

    internal static void SetBeatsPerBar(DownBeat* d, int bpb)
    {
        *(int*)((nint)d + 0) = bpb;
    }

    /// <summary>
    /// Creates the filters for the factor at offset 8. Factors below 2 create none. Factors up to 8
    /// get one Decimator at offset 16. Larger factors are split into a factor-8 stage at offset 16
    /// and a stage at offset 20 for the factor divided by 8, plus a float array of (count at offset
    /// 12) / 8 entries at offset 28.
    /// </summary>
    internal static void MakeDecimators(DownBeat* d)
    {
        uint factor = (uint)(*(int*)((nint)d + 8));
        if (factor >= 2u)
        {
            if (factor <= 8u)
            {
                // 248 bytes are allocated for each Decimator. A null from malloc skips
                // construction and leaves the field null.
                Decimator* _Right = (Decimator*)@new(248u);
                Decimator* result;
                bool constructed = false;
                try
                {
                    if (_Right != null)
                    {
                        result = ConstructDecimator(_Right, (uint)(*(int*)((nint)d + 12)), (uint)(*(int*)((nint)d + 8)));
                    }
                    else
                    {
                        result = null;
                    }
                    constructed = true;
                }
                finally
                {
                    // If ConstructDecimator throws, the raw 248 bytes are released with the sized
                    // delete and the exception continues. The Decimator field is not written.
                    if (!constructed)
                    {
                        delete(_Right, 248u);
                    }
                }
                *(Decimator**)((nint)d + 16) = result;
            }
            else
            {
                Decimator* _Right2 = (Decimator*)@new(248u);
                Decimator* result2;
                bool constructed2 = false;
                try
                {
                    if (_Right2 != null)
                    {
                        result2 = ConstructDecimator(_Right2, (uint)(*(int*)((nint)d + 12)), 8);
                    }
                    else
                    {
                        result2 = null;
                    }
                    constructed2 = true;
                }
                finally
                {
                    if (!constructed2)
                    {
                        delete(_Right2, 248u);
                    }
                }
                *(Decimator**)((nint)d + 16) = result2;
                Decimator* _Right3 = (Decimator*)@new(248u);
                Decimator* result3;
                bool constructed3 = false;
                try
                {
                    if (_Right3 != null)
                    {
                        // Example: factor 16 and count 1024 give stages (1024, 8) and (128, 2),
                        // plus a 128-float array of 512 bytes.
                        result3 = ConstructDecimator(_Right3, (uint)(*(int*)((nint)d + 12)) >> 3, (uint)(*(int*)((nint)d + 8)) >> 3);
                    }
                    else
                    {
                        result3 = null;
                    }
                    constructed3 = true;
                }
                finally
                {
                    if (!constructed3)
                    {
                        delete(_Right3, 248u);
                    }
                }
                *(Decimator**)((nint)d + 20) = result3;
                uint num = (uint)(*(int*)((nint)d + 12)) >> 3;
                uint num2;
                // Saturating at uint.MaxValue keeps the byte count from wrapping when the entry
                // count times 4 would pass 32 bits.
                if (num <= 1073741823)
                {
                    num2 = num << 2;
                }
                else
                {
                    num2 = uint.MaxValue;
                }
                *(void**)((nint)d + 28) = NewArray(num2);
            }
        }
    }

    /// <summary>
    /// Returns the buffer at offset 24 and writes the count at offset 36 to *length. After
    /// ResetAudioBuffer these are null and 0.
    /// </summary>
    internal static float* GetBufferedAudio(DownBeat* d, uint* length)
    {
        *length = (uint)(*(int*)((nint)d + 36));
        return *(float**)((nint)d + 24);
    }

    /// <summary>
    /// Frees the buffer only if one exists, then zeroes the pointer and the counts at offsets 32
    /// and 36. A second call therefore frees nothing.
    /// </summary>
    internal static void ResetAudioBuffer(DownBeat* d)
    {
        uint num = (uint)(*(int*)((nint)d + 24));
        if (num != 0)
        {
            free((void*)num);
        }
        *(int*)((nint)d + 24) = 0;
        *(int*)((nint)d + 36) = 0;
        *(int*)((nint)d + 32) = 0;
    }

    internal static void GetBeatSD(DownBeat* d, std.cs* beatsd)
    {
        int i = 0;
        // The vector read here lives at offset 60 of the DownBeat object.
        std.cs* beats = (std.cs*)((nint)d + 60);
        // (end − begin) & −8 is nonzero when at least one 8-byte double is present. Each one goes
        // to PushBackDouble with beatsd, in order.
        if (0 < (*(int*)((nint)beats + 4) - *(int*)beats & -8))
        {
            do
            {
                PushBackDouble(beatsd, (double*)(i * 8 + *(int*)beats));
                i++;
            }
            while (i < *(int*)((nint)beats + 4) - *(int*)beats >> 3);
        }
    }

    /// <summary>
    /// Stores the sample rate at offset 0 and the increment at offset 4; nothing else is set up.
    /// </summary>
    internal static TempoTrackV2* ConstructTempoTrack(TempoTrackV2* d, float sampleRate, uint dfIncrement)
    {
        *(float*)d = sampleRate;
        *(int*)((nint)d + 4) = (int)dfIncrement;
        return d;
    }

    internal static void DestroyTempoTrack(TempoTrackV2* d)
    {
    }

    /// <summary>
    /// Appends by moving: the new slot takes _Val's three pointers, and _Val is left empty. When
    /// _Val is an element of this matrix, its index is taken before growth may move the storage,
    /// and the element is found again from the new begin. For example, offset 24 is index 2 of the
    /// 12-byte rows.
    /// </summary>
    internal static void PushBackDoubleVector(std.dp* d, std.cs* _Val)
    {
        uint num = (uint)(*(int*)((nint)d + 4));
        if ((uint)_Val < num && !((uint)(*(int*)d) > (uint)_Val))
        {
            uint index = (uint)(int)(((nint)_Val - *(int*)d) / 12);
            if ((int)num == *(int*)((nint)d + 8))
            {
                GrowDoubleMatrix(d, 1u);
            }
            std.cs* ptr = *(std.cs**)((nint)d + 4);
            if (ptr != null)
            {
                MoveDoubleVector(ptr, (std.cs*)((int)(index * 12u) + *(int*)d));
            }
            *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 12;
            return;
        }
        if ((int)num == *(int*)((nint)d + 8))
        {
            GrowDoubleMatrix(d, 1u);
        }
        std.cs* ptr2 = *(std.cs**)((nint)d + 4);
        if (ptr2 != null)
        {
            MoveDoubleVector(ptr2, _Val);
        }
        *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 12;
    }

    internal static void PushBackFloatVector(std.dq* d, std.cq* _Val)
    {
        uint num = (uint)(*(int*)((nint)d + 4));
        // As PushBackDoubleVector, for float vectors, with GrowFloatMatrix for growth.
        if ((uint)_Val < num && !((uint)(*(int*)d) > (uint)_Val))
        {
            uint index = (uint)(int)(((nint)_Val - *(int*)d) / 12);
            if ((int)num == *(int*)((nint)d + 8))
            {
                GrowFloatMatrix(d, 1u);
            }
            std.cq* ptr = *(std.cq**)((nint)d + 4);
            if (ptr != null)
            {
                MoveFloatVector(ptr, (std.cq*)((int)(index * 12u) + *(int*)d));
            }
            *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 12;
            return;
        }
        if ((int)num == *(int*)((nint)d + 8))
        {
            GrowFloatMatrix(d, 1u);
        }
        std.cq* ptr2 = *(std.cq**)((nint)d + 4);
        if (ptr2 != null)
        {
            MoveFloatVector(ptr2, _Val);
        }
        *(int*)((nint)d + 4) = *(int*)((nint)d + 4) + 12;
    }

    internal static std.dy* FloatVectorEnd(std.cq* d, std.dy* e)
    {
        *(int*)e = *(int*)((nint)d + 4);
        return e;
    }

    internal static FFTReal* ConstructFftReal(FFTReal* d, uint nsamples)
    {
        *(int*)((nint)d + 0) = (int)nsamples;
        *(int*)((nint)d + 4) = 0;
        // The FFT pointer was zeroed just above. If ConstructFft throws, the 8 bytes are freed with
        // the sized delete and the pointer keeps that zero.
        FFT* _Right = (FFT*)@new(8u);
        FFT* result2;
        bool constructed = false;
        try
        {
            if (_Right != null)
            {
                result2 = ConstructFft(_Right, (uint)(*(int*)((nint)d + 0)));
            }
            else
            {
                result2 = null;
            }
            constructed = true;
        }
        finally
        {
            if (!constructed)
            {
                delete(_Right, 8u);
            }
        }
        *(FFT**)((nint)d + 4) = result2;
        return d;
    }

    /// <summary>
    /// Frees the FFT block with the same 8-byte size it was allocated with. A null pointer is
    /// skipped.
    /// </summary>
    internal static void DestroyFftReal(FFTReal* d)
    {
        FFT* ptr = *(FFT**)((nint)d + 4);
        if (ptr != null)
        {
            delete(ptr, 8u);
        }
    }

    /// <summary>
    /// Passes null as the imaginary input, so the transform reads only realIn. inverse is passed
    /// through unchanged.
    /// </summary>
    internal static void FftRealForward(FFTReal* d, [MarshalAs(UnmanagedType.U1)] bool inverse, double* realIn, double* realOut, double* imagOut)
    {
        FftProcess(*(FFT**)((nint)d + 4), inverse, realIn, null, realOut, imagOut);
    }

    /// <summary>
    /// Wraps an angle into (-pi, pi]. Flooring by -2*pi leaves a remainder in (-2*pi, 0] for ang +
    /// pi, and adding pi shifts it up. For example, 0 stays 0, 3*pi/2 gives -pi/2, and -pi gives
    /// pi.
    /// </summary>
    internal static double PrincipalArgument(double ang)
    {
        double num = ang + Math.PI;
        return num - Math.Floor(num / -6.2831853071795862) * -6.2831853071795862 + Math.PI;
    }

    /// <summary>
    /// x - 1 &amp; x clears the lowest set bit, which leaves 0 only when a single bit is set: 8
    /// gives true and 6 gives false. 1 and every value below 2 give false through the first test.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsPowerOfTwo(int x)
    {
        bool result;
        if (x < 2)
        {
            result = false;
        }
        else
        {
            result = (x - 1 & x) == 0;
        }
        return result;
    }

    /// <summary>
    /// Returns x when it is already a power of two above 1, otherwise the next higher one: 5 gives
    /// 8, 1 gives 2, 0 and every negative value give 1.
    /// </summary>
    internal static int NextPowerOfTwo(int x)
    {
        int result;
        if (x >= 2 && (x - 1 & x) == 0)
        {
            result = x;
        }
        else
        {
            int num = 1;
            if (x > 0)
            {
                // Each shift doubles num, so num ends as 2 to the power of the number of
                // significant bits. 5 has three bits and gives 8.
                do
                {
                    x = x >> 1;
                    num *= 2;
                }
                while (x != 0);
            }
            result = num;
        }
        return result;
    }

    /// <summary>
    /// 5 gives 4, and 0, 1 and every negative value give 1.
    /// </summary>
    internal static int PreviousPowerOfTwo(int x)
    {
        int result;
        if (x >= 2 && (x - 1 & x) == 0)
        {
            result = x;
        }
        else
        {
            int num = 1;
            // This first shift drops one bit before counting, so num ends as 2 to the power of one
            // less than the bit count. 5 gives 4, and so does 7.
            x = x >> 1;
            if (x > 0)
            {
                do
                {
                    x = x >> 1;
                    num *= 2;
                }
                while (x != 0);
            }
            result = num;
        }
        return result;
    }

    internal static std.fs* FeatureListEnd(std.ct* d, std.fs* e)
    {
        *(int*)e = *(int*)((nint)d + 4);
        return e;
    }

    internal static std.fs* FeatureListBegin(std.ct* d, std.fs* e)
    {
        *(int*)e = *(int*)d;
        return e;
    }

    internal static std.ft* IntVectorEnd(std.ah* d, std.ft* e)
    {
        *(int*)e = *(int*)((nint)d + 4);
        return e;
    }

    internal static std.ft* IntVectorBegin(std.ah* d, std.ft* e)
    {
        *(int*)e = *(int*)d;
        return e;
    }

    /// <summary>
    /// Frees the character array whose pointer is the buffer's first word.
    /// </summary>
    internal static void FreeCharBuffer(msclr.interop.details.char_buffer* d)
    {
        DeleteArray(*(void**)d);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool LessThan(int _Left, int _Right)
    {
        return _Left < _Right;
    }

    internal static std.fr* FeatureListEnd(std.ct* d, std.fr* e)
    {
        *(int*)e = *(int*)((nint)d + 4);
        return e;
    }

    internal static std.fr* FeatureListBegin(std.ct* d, std.fr* e)
    {
        *(int*)e = *(int*)d;
        return e;
    }

    /// <summary>
    /// The thrown exception carries both the failure that stopped loading and the later failure
    /// during cleanup.
    /// </summary>
    internal static void ThrowNestedModuleLoadException(Exception innerException, Exception nestedException)
    {
        throw new CrtImplementationDetails.ModuleLoadExceptionHandlerException("A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n", innerException, nestedException);
    }

    internal static void ThrowModuleLoadException(string errorMessage)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage);
    }

    internal static void ThrowModuleLoadException(string errorMessage, Exception innerException)
    {
        throw new CrtImplementationDetails.ModuleLoadException(errorMessage, innerException);
    }

    internal static void RegisterModuleUninitializer(EventHandler handler)
    {
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(handler);
    }

    /// <summary>
    /// Reads the native layout field by field: a 4-byte value, two 2-byte values and eight single
    /// bytes, which the Guid constructor takes in that order.
    /// </summary>
    [SecuritySafeCritical]
    internal static Guid ToGuid(_GUID* guid)
    {
        return new Guid((uint)(*(int*)guid), *(ushort*)((nint)guid + 4), *(ushort*)((nint)guid + 6), *(byte*)((nint)guid + 8), *(byte*)((nint)guid + 9), *(byte*)((nint)guid + 10), *(byte*)((nint)guid + 11), *(byte*)((nint)guid + 12), *(byte*)((nint)guid + 13), *(byte*)((nint)guid + 14), *(byte*)((nint)guid + 15));
    }

    /// <summary>
    /// True only when __scrt_native_dllmain_reason is above 1; values 0 and 1 give false.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool __scrt_is_safe_for_managed_code()
    {
        return __scrt_native_dllmain_reason > 1U;
    }

    [SecuritySafeCritical]
    internal static int KeepAliveCallback(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    /// <summary>
    /// Native setup is needed when a per-process part exists and has not run. It is also needed
    /// when a native part exists, has not run, and the native startup state is still uninitialized.
    /// </summary>
    [SecuritySafeCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsNativeInitializationNeeded()
    {
        return HasPerProcess() && !perProcessInitialized
            || HasNative() && !nativeInitialized && __scrt_current_native_startup_state == __scrt_native_startup_state.uninitialized;
    }

    /// <summary>
    /// Reports moduleLoaded, not the initialized field that ResetInitialized clears.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool GetInitializedFlag()
    {
        return moduleLoaded;
    }

    /// <summary>
    /// These reset helpers each put one piece of shared state back to its starting value: 0, false
    /// or Progress.NotStarted.
    /// </summary>
    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetPerAppDomainProgress()
    {
        initializedPerAppDomain = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetPerProcessProgress()
    {
        initializedPerProcess = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetVtablesProgress()
    {
        initializedVtables = CrtImplementationDetails.Progress.NotStarted;
    }

    internal static void ResetNativeProgress()
    {
        initializedNative = CrtImplementationDetails.Progress.NotStarted;
    }

    /// <summary>
    /// The failure message is stored before the step runs, so any later GetHandleString call, as in
    /// the failure path of InitializeLanguageSupport, returns this message.
    /// </summary>
    [SecuritySafeCritical]
    internal static void InitializeDefaultDomain(CrtImplementationDetails.LanguageSupport* d)
    {
        SetHandleString((gcroot*)d, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        EnterDefaultDomain();
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitializeUninitializer(CrtImplementationDetails.LanguageSupport* d)
    {
        SetHandleString((gcroot*)d, "The C++ module failed to load during registration for the unload events.\n");
        // DomainUnload becomes the unload handler, which makes it the path that runs the
        // app-domain exit callbacks.
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    [SecurityCritical]
    internal static void RunAppExitCallbacks()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// _cexit runs the CRT's termination without ending the process. The startup state then returns
    /// to uninitialized, so a later load can start native code again. This happens only while
    /// nativeInitializedByModule is set, and clearing it keeps it to once.
    /// </summary>
    [SecurityCritical]
    internal static int NativeExitCallback(void* cookie)
    {
        _exit_callback();
        // perProcessInitialized and nativeInitialized are cleared on every call, so
        // IsNativeInitializationNeeded can report true again on a later load.
        perProcessInitialized = false;
        if (nativeInitializedByModule)
        {
            _cexit();
            __scrt_current_native_startup_state = __scrt_native_startup_state.uninitialized;
            nativeInitializedByModule = false;
        }
        nativeInitialized = false;
        return 0;
    }

    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [SecurityCritical]
    [PrePrepareMethod]
    internal static void DomainUnload(object sender, EventArgs e)
    {
        // Exchange sets uninitialized to 1 and returns its old value, so only the first call after
        // initialization runs the exit steps. Nothing happens while initialized is 0.
        if (initialized != 0 && System.Threading.Interlocked.Exchange(ref uninitialized, 1) == 0)
        {
            // Only the caller that brings appDomainCount to zero runs UninitializeDefaultDomain, and it
            // does so after the app-domain exit callbacks.
            bool flag = System.Threading.Interlocked.Decrement(ref appDomainCount) == 0;
            RunAppExitCallbacks();
            if (flag)
            {
                UninitializeDefaultDomain();
            }
        }
    }

    /// <summary>
    /// Undoes the app-domain count that InitializeLanguageSupport raised. A failure here is wrapped
    /// together with the original error in a nested exception. A thrown object that is not an
    /// Exception is wrapped with null in its place.
    /// </summary>
    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void Cleanup(CrtImplementationDetails.LanguageSupport* d, Exception innerException)
    {
        try
        {
            bool flag = System.Threading.Interlocked.Decrement(ref appDomainCount) == 0;
            RunAppExitCallbacks();
            if (flag)
            {
                UninitializeDefaultDomain();
            }
        }
        catch (Exception ex)
        {
            ThrowNestedModuleLoadException(innerException, ex);
        }
        catch
        {
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    /// <summary>
    /// Allocates a GCHandle with no target and keeps its value in the object's first word. The
    /// handle string methods read that word, so this must run before any of them.
    /// </summary>
    [SecurityCritical]
    internal static CrtImplementationDetails.LanguageSupport* ConstructLanguageSupport(CrtImplementationDetails.LanguageSupport* d)
    {
        AllocHandle((gcroot*)d);
        return d;
    }

    [SecurityCritical]
    internal static void DestroyLanguageSupport(CrtImplementationDetails.LanguageSupport* d)
    {
        FreeHandle((gcroot*)d);
    }

    [System.Runtime.ConstrainedExecution.ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void InitializeLanguageSupport(CrtImplementationDetails.LanguageSupport* d)
    {
        bool flag = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleString((gcroot*)d, "The C++ module failed to load.\n");
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                // The increment sits in a finally block, which a thread abort cannot cut short.
                // flag is therefore true exactly when appDomainCount was raised, and Cleanup only
                // undoes an increment that actually happened.
                System.Threading.Interlocked.Increment(ref appDomainCount);
                flag = true;
            }
            // Any failure, after any cleanup, is rethrown as a ModuleLoadException carrying the
            // message stored last in the handle.
            InitializeModule(d);
        }
        catch (Exception ex)
        {
            if (flag)
            {
                Cleanup(d, ex);
            }
            ThrowModuleLoadException(GetHandleString((gcroot*)d), ex);
        }
        catch
        {
            if (flag)
            {
                Cleanup(d, null);
            }
            ThrowModuleLoadException(GetHandleString((gcroot*)d), null);
        }
    }

    /// <summary>
    /// The first word of d holds a GCHandle value, and its target is read back as a string.
    /// </summary>
    [SecuritySafeCritical]
    internal static string GetHandleString(gcroot* d)
    {
        IntPtr value = new IntPtr(*(int*)d);
        GCHandle gchandle = (GCHandle)value;
        return (string)gchandle.Target;
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static gcroot* SetHandleString(gcroot* d, string t)
    {
        IntPtr value = new IntPtr(*(int*)d);
        GCHandle gchandle = (GCHandle)value;
        gchandle.Target = t;
        return d;
    }

    /// <summary>
    /// Zeroing the word after Free keeps it from holding a released handle value.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void FreeHandle(gcroot* d)
    {
        IntPtr value = new IntPtr(*(int*)d);
        GCHandle gchandle = (GCHandle)value;
        gchandle.Free();
        *(int*)d = 0;
    }

    [DebuggerStepThrough]
    [SecuritySafeCritical]
    internal static gcroot* AllocHandle(gcroot* d)
    {
        // GCHandle.Alloc(null) gives a Normal handle with no target yet; SetHandleString fills it
        // in later.
        IntPtr intPtr = (IntPtr)GCHandle.Alloc(null);
        *(void**)d = intPtr.ToPointer();
        return d;
    }

    /// <summary>
    /// Returns the lock handle boxed as a GCHandle, or null when lockHandle is null.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static ValueType GetLockHandle()
    {
        if (lockHandle != null)
        {
            IntPtr value = new IntPtr(lockHandle);
            return (ValueType)GCHandle.FromIntPtr(value);
        }
        return null;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void SetLockObject(object value)
    {
        // lockHandle is cleared first, and AllocLockHandle then records a handle for value.
        lockHandle = null;
        AllocLockHandle(value);
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    [SecurityCritical]
    internal static bool HasLock()
    {
        return GetLockObject() != null;
    }

    /// <summary>
    /// Creates the lock object on first entry and counts nested entries. A new object restarts the
    /// count at 0 before the increment, so the first entry leaves lockCount at 1.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void EnterLock()
    {
        if (!HasLock())
        {
            SetLockObject(new object());
            lockCount = 0;
        }
        lockCount++;
    }

    [SecurityCritical]
    [DebuggerStepThrough]
    internal static void ExitLock()
    {
        lockCount--;
        // FreeLockHandle runs only when the last nested exit brings the count to zero.
        if (lockCount == 0)
        {
            FreeLockHandle();
        }
    }

    /// <summary>
    /// Always enters, then reports whether a lock object exists afterwards.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool TryEnterLock()
    {
        EnterLock();
        return HasLock();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static void LeaveLock()
    {
        ExitLock();
    }

    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (TryEnterLock())
        {
            // 128 bytes hold 32 four-byte entries (__exit_list_size). The table address is stored
            // encoded, so it must go through DecodePointer before use. Begin equal to end means an
            // empty list.
            __onexitbegin_m = EncodePointer(Marshal.AllocHGlobal(new IntPtr(128)).ToPointer());
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32U;
            result = 1;
        }
        return result;
    }

    /// <summary>
    /// Same setup as _initatexit_m, for the app-domain table, but the result is 1 in both cases.
    /// </summary>
    [SecurityCritical]
    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        if (TryEnterLock())
        {
            __onexitbegin_app_domain = EncodePointer(Marshal.AllocHGlobal(new IntPtr(128)).ToPointer());
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    /// <summary>
    /// The module that contains the ThisModule type is the one whose metadata
    /// ResolveFunctionPointer uses.
    /// </summary>
    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        return typeof(CrtImplementationDetails.ThisModule).Module.ModuleHandle;
    }

    /// <summary>
    /// Treats the pointer's numeric value as a metadata method token of this module, resolves it to
    /// a method handle, and returns that method's native entry address.
    /// </summary>
    [DebuggerStepThrough]
    [SecurityCritical]
    internal static unsafe delegate*<void*> ResolveFunctionPointer(delegate*<void*> methodToken)
    {
        ModuleHandle moduleHandle = GetThisModuleHandle();
        RuntimeMethodHandle methodHandle = moduleHandle.ResolveMethodHandle((int)(void*)methodToken);
        IntPtr pointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)pointer.ToPointer();
    }
}
