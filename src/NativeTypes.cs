/*
 * Declares the native C++ objects as fieldless structs whose only content is a byte size, so code
 * can hold pointers to them while Module1 and the example reach the data at fixed offsets. The
 * sizes must match what those offsets read. For example, a Feature copies 24 plain bytes, a float
 * vector at 24 and a string at 36, for 36 + 24 = 60 bytes. Two enums track native start-up and the
 * progress of each load phase, and two exception types carry load failures. ModuleUninitializer
 * subscribes once to AppDomain unload and process exit, and replays the registered handlers in
 * reverse order of registration.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

// Native C++ types as the module sees them: opaque blocks of the 32-bit layout, read and written
// by Module1 at fixed offsets.
namespace std
{
    [StructLayout(LayoutKind.Sequential, Size = 1)] [NativeCppClass] internal struct ac { }
    /// <summary>
    /// Module1 keeps the length at offset 16 and the capacity at 20, and the text is inline at
    /// offset 0 while the capacity is under 16, otherwise behind a pointer stored there.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 24)] [NativeCppClass] internal struct basic_string { }
    /// <summary>
    /// Each 12-byte vector holds begin, end and capacity-end pointers, which GrowVector reads to
    /// derive the size and capacity in elements.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct af { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct ag { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct ah { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct ai { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct aj { }
    /// <summary>
    /// DestroyStrstream casts the strstreambuf to this type to read its get-area start.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 60)] [NativeCppClass] internal struct ak { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct al { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct _Container_proxy { }
    [StructLayout(LayoutKind.Sequential, Size = 24)] [NativeCppClass] internal struct _String_val
    {
        /// <summary>
        /// The 16 bytes cover the inline characters, or the heap pointer that replaces them once
        /// the capacity reaches 16.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 16)] [NativeCppClass] internal struct _Bxty { }
    }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct ci { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct cj { }
    [StructLayout(LayoutKind.Sequential, Size = 16)] [NativeCppClass] internal struct complex { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct co { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct cp { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct cq { }
    [StructLayout(LayoutKind.Sequential, Size = 16)] [NativeCppClass] internal struct _Complex_base { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct cs { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct ct { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct cw { }
    [StructLayout(LayoutKind.Sequential, Size = 16)] [NativeCppClass] internal struct cx { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct cy { }
    [StructLayout(LayoutKind.Sequential, Size = 1)] [NativeCppClass] internal struct cz { }
    /// <summary>
    /// A tree node as AllocateTreeHead fills it: left at 0, parent at 4, right at 8, colour byte at
    /// 12 and nil flag at 13.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 32)] [NativeCppClass] internal struct dc { }
    [StructLayout(LayoutKind.Sequential, Size = 1)] [NativeCppClass] internal struct dd { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct dh { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct dn { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct dp { }
    [StructLayout(LayoutKind.Sequential, Size = 12)] [NativeCppClass] internal struct dq { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct dy { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct fr { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct fs { }
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct ft { }
    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct ios_base { }
    /// <summary>
    /// It lies 24 bytes into the strstream, so 24 + 72 = 96 of the stream's 120 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 72)] [NativeCppClass] internal struct strstreambuf { }
    [StructLayout(LayoutKind.Sequential, Size = 120)] [NativeCppClass] internal struct strstream { }
}

namespace _VampPlugin.Vamp
{
    /// <summary>
    /// The example reads the seconds as an int at offset 0 and the nanoseconds as an int at offset
    /// 4.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct RealTime { }

    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass]
    internal struct PluginBase
    {
        /// <summary>
        /// Four 24-byte strings fill 0 to 96, 20 plain bytes follow, and a string vector sits at
        /// 116, so 116 + 12 = 128.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 128)] [NativeCppClass] internal struct ParameterDescriptor { }
    }

    [StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass]
    internal struct Plugin
    {
        internal enum InputDomain { TimeDomain, FrequencyDomain }
        [StructLayout(LayoutKind.Sequential, Size = 60)] [NativeCppClass] internal struct Feature { }
        /// <summary>
        /// Four strings, 8 plain bytes at 96, a string vector at 104 and 32 plain bytes at 116, for
        /// 116 + 32 = 148.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 148)] [NativeCppClass] internal struct OutputDescriptor { }
    }
}

namespace msclr.interop.details
{
    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct char_buffer { }
}

/// <summary>
/// The example writes only the float sample rate at offset 4.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)] [NativeCppClass] internal struct BarBeatTracker { }
/// <summary>DownBeat* 0, detection-function output (vector of double) 4, origin RealTime 16.</summary>
[StructLayout(LayoutKind.Sequential, Size = 24)] [NativeCppClass] internal struct BarBeatTrackerData { }
/// <summary>
/// Offsets 4 and 8 hold two ints, the second the length, and BuildWindow puts a heap array of
/// doubles at 12, which the caller frees.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)] [NativeCppClass] internal struct Window { }
/// <summary>
/// Holds the size at 4, an FFTReal pointer at 8, and two scratch arrays of doubles at 12 and 16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)] [NativeCppClass] internal struct PhaseVocoder { }
/// <summary>
/// ConstructDecimator stores the input length at 8, the output length as the integer quotient at 12
/// (1024 / 8 = 128), the factor at 16, nine a terms at 96 and nine b terms at 168, and a buffer
/// pointer at 240. Factors other than 8, 4 and 2 get a = b = 1, which passes the signal through.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 248)] [NativeCppClass] internal struct Decimator { }
/// <summary>
/// The example writes the factor 16 at 8 and the block size at 12, and reads the first Decimator
/// pointer at 16.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 72)] [NativeCppClass] internal struct DownBeat { }
[StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct TempoTrackV2 { }
[StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct FFTReal { }
/// <summary>
/// Only the size at offset 0 is used, and FftProcess writes nothing for a size that is not a power
/// of two.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct FFT { }
[StructLayout(LayoutKind.Sequential, Size = 16)] [NativeCppClass] internal struct _GUID { }
[StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct gcroot { }
[StructLayout(LayoutKind.Sequential, Size = 1)] [NativeCppClass] internal struct _s__ThrowInfo { }
[StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct __std_exception_data { }
[StructLayout(LayoutKind.Sequential, Size = 8)] [NativeCppClass] internal struct _EXCEPTION_POINTERS { }
/// <summary>
/// InitializeModule fails on `initializing`, and moves `uninitialized` to `initialized` while
/// recording that the module did so.
/// </summary>
internal enum __scrt_native_startup_state { uninitialized, initializing, initialized }

// The C++/CLI implementation details that the module start-up uses.
namespace CrtImplementationDetails
{
    /// <summary>
    /// Each load phase is set to Started before its work and to Finished after it, so a failure
    /// leaves it at Started.
    /// </summary>
    internal enum Progress { NotStarted, Started, Finished }

    [StructLayout(LayoutKind.Sequential, Size = 4)] [NativeCppClass] internal struct LanguageSupport { }

    [Serializable]
    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message) { }
        public ModuleLoadException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException)
            : base(message, innerException)
        {
            NestedException = nestedException;
        }

        /// <summary>
        /// A second exception kept beside the inner one.
        /// </summary>
        public Exception NestedException { get; }
    }

    /// <summary>
    /// Keeps the module's unload handlers and runs them, newest first, when the AppDomain unloads
    /// or the process exits.
    /// </summary>
    internal class ModuleUninitializer
    {
        /// <summary>
        /// Creating the single instance on first use of the class subscribes the handlers to both
        /// shutdown events.
        /// </summary>
        internal static readonly ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();
        private readonly System.Collections.Generic.List<EventHandler> handlers = new System.Collections.Generic.List<EventHandler>();

        private ModuleUninitializer()
        {
            AppDomain.CurrentDomain.DomainUnload += Uninitialize;
            AppDomain.CurrentDomain.ProcessExit += Uninitialize;
        }

        internal void AddHandler(EventHandler handler)
        {
            lock (handlers)
            {
                handlers.Add(handler);
            }
        }

        private void Uninitialize(object sender, EventArgs e)
        {
            EventHandler[] list;
            // The list is copied under the lock and run outside it, so a handler added during the
            // run does not change the walk.
            lock (handlers)
            {
                list = handlers.ToArray();
            }
            // Walking backwards runs the newest handler first.
            for (int i = list.Length - 1; i >= 0; i--)
            {
                list[i](sender, e);
            }
        }
    }

    internal class ThisModule
    {
    }
}
