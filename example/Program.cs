// A caller of the library: the tracker's step for a sample rate, one Hann-windowed frame of a tone
// through the phase vocoder, and the tone through the DownBeat's first anti-alias filter.
using System;
using System.Globalization;

internal static unsafe class Program
{
    private const int FrameSize = 1024;

    private static int Main(string[] args)
    {
        // Both values default here and are replaced only by positive arguments, so with no
        // arguments the run uses a 440 Hz tone at 44100 Hz.
        double rate = 44100, tone = 440;
        // The second argument is parsed only after the first has parsed, and any rejected value
        // ends the run with exit code 2 before native code is touched.
        if ((args.Length > 0 && !TryParsePositive(args[0], out rate)) || (args.Length > 1 && !TryParsePositive(args[1], out tone)))
        {
            Console.Error.WriteLine("usage: ./build.sh example [sampleRate] [toneHz]   (positive numbers)");
            return 2;
        }

        // The 16 bytes match BarBeatTracker's declared size, and the float sample rate is the only
        // field written before the step is read.
        byte* tracker = stackalloc byte[16];
        *(float*)(tracker + 4) = (float)rate;
        uint step = Module1.GetTrackerStepSize((BarBeatTracker*)tracker);
        byte* stepTime = stackalloc byte[8];
        Module1.RealTimeFromSeconds((_VampPlugin.Vamp.RealTime*)stepTime, step / rate);
        // The uint step over the double rate divides in floating point, so a step of 512 at 44100
        // Hz gives about 0.011610 s, printed as whole seconds (the int at offset 0) and
        // nanoseconds (the int at offset 4).
        Console.WriteLine($"tracker step: {step} samples = {*(int*)stepTime} s {*(int*)(stepTime + 4)} ns");

        float* block = stackalloc float[FrameSize];
        for (int i = 0; i < FrameSize; i++)
        {
            // A unit-amplitude sine whose period at the defaults is 44100 / 440, about 100.2
            // samples.
            block[i] = (float)Math.Sin(2 * Math.PI * tone * i / rate);
        }

        byte* window = stackalloc byte[16];
        *(int*)(window + 4) = 3;
        *(int*)(window + 8) = FrameSize;
        // BuildWindow reads the int 3 and the frame size, then stores a heap array of FrameSize
        // doubles at offset 12.
        Module1.BuildWindow((Window*)window);
        double* hann = *(double**)(window + 12);
        double* frame = stackalloc double[FrameSize];
        for (int i = 0; i < FrameSize; i++)
        {
            frame[i] = block[i] * hann[i];
        }
        // The window array is released here, so `hann` must not be read after this line.
        Module1.DeleteArray(hann);

        byte* fft = stackalloc byte[8];
        Module1.ConstructFftReal((FFTReal*)fft, FrameSize);
        // The vocoder borrows the FFT object and the two scratch arrays through the pointers
        // stored below, so they must outlive the process call.
        byte* vocoder = stackalloc byte[20];
        double* imag = stackalloc double[FrameSize];
        double* real = stackalloc double[FrameSize];
        *(int*)(vocoder + 4) = FrameSize;
        *(FFTReal**)(vocoder + 8) = (FFTReal*)fft;
        *(double**)(vocoder + 12) = imag;
        *(double**)(vocoder + 16) = real;
        double* mag = stackalloc double[FrameSize / 2];
        double* phase = stackalloc double[FrameSize / 2];
        Module1.PhaseVocoderProcess((PhaseVocoder*)vocoder, frame, mag, phase);
        // The FFT is destroyed only after PhaseVocoderProcess, which reaches it through the
        // vocoder block.
        Module1.DestroyFftReal((FFTReal*)fft);
        // The strict comparison keeps the lowest bin on ties.
        int peak = 0;
        for (int i = 1; i < FrameSize / 2; i++)
        {
            if (mag[i] > mag[peak])
            {
                peak = i;
            }
        }
        // A bin spans rate / FrameSize Hz, so at 44100 Hz bin 10 is 430.7 Hz and bin 11 is 473.7
        // Hz, and 440 Hz lies at 10.2 bins between them.
        Console.WriteLine($"strongest bin: {peak} = {peak * rate / FrameSize:F1} Hz, magnitude {mag[peak]:F2}");

        byte* downBeat = stackalloc byte[72];
        *(int*)(downBeat + 8) = 16;
        *(int*)(downBeat + 12) = FrameSize;
        // MakeDecimators reads the 16 at offset 8 and the block size at offset 12, then stores a
        // Decimator pointer at offset 16, which is read back below.
        Module1.MakeDecimators((DownBeat*)downBeat);
        double* filtered = stackalloc double[FrameSize];
        Module1.DecimatorProcess(*(Decimator**)(downBeat + 16), block, filtered, FrameSize);
        // The energy is summed in double, and both RMS values divide by the same FrameSize.
        double before = 0, after = 0;
        for (int i = 0; i < FrameSize; i++)
        {
            before += block[i] * block[i];
            after += filtered[i] * filtered[i];
        }
        Console.WriteLine($"anti-alias filter (decimated Nyquist {rate / 16:F1} Hz): RMS {Math.Sqrt(before / FrameSize):F3} before, {Math.Sqrt(after / FrameSize):F3} after");
        return 0;
    }

    private static bool TryParsePositive(string text, out double value)
    {
        // The invariant culture makes "44.1" parse the same in every locale, and NaN fails the `>
        // 0` test, while positive infinity passes it.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
    }
}
