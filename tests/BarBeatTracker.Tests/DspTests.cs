/*
 * Checks the beat tracker's numeric parts through Module1, laying objects out as raw bytes at
 * fixed offsets. Covered are RealTime second/nanosecond pairs, analysis windows, a real FFT
 * against a direct DFT, the phase vocoder, IIR decimators against a reference filter, DownBeat
 * buffers, and small maths and vector helpers. Ns, Noise, Dft and Iir compute the expected values,
 * and Vec writes vector headers (begin, end, capacity end) into those layouts. Native memory taken
 * in a test is released with DeleteArray, delete or the matching Destroy call.
 */
using System;
using Xunit;

public unsafe class DspTests
{
    static _VampPlugin.Vamp.RealTime* R(byte* p) => (_VampPlugin.Vamp.RealTime*)p;

    // Total ns; asserts the normal form: |nsec| < 1e9, no sign clash.
    static long Ns(byte* t)
    {
        // Seconds at 0, nanoseconds at 4, combined in 64 bits. For example, (3, 500000000) gives
        // 3500000000.
        int s = *(int*)t, n = *(int*)(t + 4);
        Assert.True(Math.Abs(n) < 1000000000 && (long)s * n >= 0);
        return s * 1000000000L + n;
    }

    static double[] Noise(int n, int seed)
    {
        var r = new Random(seed);
        var x = new double[n];
        for (int i = 0; i < n; i++) x[i] = r.NextDouble() + 0.5; // > 0: bin 0 has phase 0
        return x;
    }

    /// <summary>
    /// Direct O(n²) transform, X[k] = sum of x[j]·e^(−2πikj/n). re and im are reset for each k, so
    /// the arrays can be reused.
    /// </summary>
    static void Dft(double[] x, double[] re, double[] im)
    {
        int n = x.Length;
        for (int k = 0; k < n; k++)
        {
            re[k] = im[k] = 0;
            for (int j = 0; j < n; j++)
            {
                re[k] += x[j] * Math.Cos(2 * Math.PI * k * j / n);
                im[k] -= x[j] * Math.Sin(2 * Math.PI * k * j / n);
            }
        }
    }

    static void Fft(FFTReal* f, bool inverse, double[] x, double[] re, double[] im)
    {
        // Pins the arrays for the call; inverse selects the direction, and the results land in re
        // and im.
        fixed (double* px = x, pr = re, pi = im) Module1.FftRealForward(f, inverse, px, pr, pi);
    }

    // y[n] = sum b_k x[n-k] - sum a_k y[n-k], a and b from the Decimator.
    static double[] Iir(byte* dec, float[] x)
    {
        // The Decimator keeps its a coefficients at byte 96 and its b coefficients at byte 168,
        // eight doubles each. Terms with k > n are skipped, which models a zero starting state.
        double* a = (double*)(dec + 96), b = (double*)(dec + 168);
        var y = new double[x.Length];
        for (int n = 0; n < x.Length; n++)
        {
            y[n] = b[0] * x[n];
            for (int k = 1; k < 8 && k <= n; k++) y[n] += b[k] * x[n - k] - a[k] * y[n - k];
        }
        return y;
    }

    /// <summary>
    /// Writes begin p, end p + bytes and capacity end + spare bytes. For example, Vec(row, p, 16,
    /// 4) gives end p + 16 and capacity p + 20.
    /// </summary>
    static void* Vec(byte* h, void* p, int bytes, int spare = 0)
    {
        *(void**)h = p;
        *(byte**)(h + 8) = spare + (*(byte**)(h + 4) = (byte*)p + bytes);
        return p;
    }

    static void FreeDecimator(byte* d)
    {
        // The array pointer at byte 240 is freed first, then the Decimator object itself.
        Module1.DeleteArray(*(void**)(d + 240));
        Module1.delete(d);
    }

    [Fact]
    public void RealTimeArithmetic()
    {
        byte* t = stackalloc byte[8], r = stackalloc byte[8];
        // 2 s plus 1500000000 ns normalises to 3 s and 500000000 ns.
        Module1.RealTimeConstruct(R(t), 2, 1500000000);
        Assert.Equal(3500000000L, Ns(t));
        Module1.RealTimeFromSeconds(R(t), 2.25);
        Assert.Equal(2250000000L, Ns(t));
        // −1500 ms becomes −1 s and −500000000 ns, both parts carrying the same sign.
        Module1.RealTimeFromMilliseconds(R(t), -1500);
        Assert.Equal(-1500000000L, Ns(t));
        Module1.RealTimeFromMilliseconds(R(t), 7250);
        // Integer division halves 7.25 s to 3.625 s.
        Module1.RealTimeDivide(R(t), R(r), 2);
        Assert.Equal(3625000000L, Ns(r));
        Module1.RealTimeConstruct(R(r), 1, 450000000);
        // Dividing by another time gives a double ratio, 7.25 / 1.45 = 5. Dividing by a zero time
        // gives 0.
        Assert.Equal(7.25 / 1.45, Module1.RealTimeDivide(R(t), R(r)), 12);
        Module1.RealTimeConstruct(R(r), 0, 0);
        Assert.Equal(0.0, Module1.RealTimeDivide(R(t), R(r)));
        // Negative times round to the nearest nanosecond too.
        Module1.RealTimeFromSeconds(R(t), -0.25);
        Assert.Equal(-250000000L, Ns(t));
        Module1.RealTimeFromMilliseconds(R(t), -7000);
        // −7 s / 2 is −3.5 s, so the normal form is −3 s and −500000000 ns.
        Module1.RealTimeDivide(R(t), R(r), 2);
        Assert.Equal(-3500000000L, Ns(r));
    }

    [Theory, InlineData(1, -250000000), InlineData(-1, 250000000), InlineData(0, -1500000000), InlineData(0, 1500000000), InlineData(-2, -1500000000)]
    public void RealTimeNormalisesAcrossSignChanges(int s, int n)
    {
        byte* t = stackalloc byte[8];
        // Worked cases: (1, −250000000) becomes (0, 750000000), and (−2, −1500000000) becomes (−3,
        // −500000000). Ns checks both the total and the normal form.
        Module1.RealTimeConstruct(R(t), s, n);
        Assert.Equal(s * 1000000000L + n, Ns(t));
    }

    [Fact]
    public void PluginAndTrackerDescription()
    {
        // One 16-byte block serves as both plugin and tracker; only the float rate at offset 4 is
        // set.
        byte* p = stackalloc byte[16];
        var tr = (BarBeatTracker*)p;
        var pl = (_VampPlugin.Vamp.Plugin*)p;
        Assert.Equal(2u, Module1.GetVampApiVersion((_VampPlugin.Vamp.PluginBase*)p));
        Assert.True(Module1.GetPreferredBlockSize(pl) == 0 && Module1.GetPreferredStepSize(pl) == 0);
        Assert.True(Module1.GetMinChannelCount(pl) == 1 && Module1.GetMaxChannelCount(pl) == 1);
        Assert.Equal(0, (int)Module1.GetInputDomain(tr)); // TimeDomain
        Assert.Equal(2, Module1.GetPluginVersion(tr));
        foreach (float rate in new[] { 44100f, 8000f, 0f })
        {
            *(float*)(p + 4) = rate;
            // The step size is the rate times 0.01161, truncated, with a minimum of 1: 44100 gives
            // 512, 8000 gives 92 and 0 gives 1.
            Assert.Equal(Math.Max(1u, (uint)(rate * 0.01161)), Module1.GetTrackerStepSize(tr));
        }
    }

    [Fact]
    public void TrackerReset()
    {
        // The tracker's pointer at 8 leads to a data block holding a DownBeat pointer at 0, a
        // double vector at 4 to 12 and a long at 16. The DownBeat's audio buffer is at 24, with
        // its two counts at 32 and 36.
        byte* tr = stackalloc byte[16], data = stackalloc byte[24], db = stackalloc byte[72];
        double* df = stackalloc double[4];
        *(byte**)(tr + 8) = data;
        *(byte**)data = db;
        Vec(data + 4, df, 32);
        *(long*)(data + 16) = -1;
        *(void**)(db + 24) = Module1.malloc(64);
        *(long*)(db + 32) = -1; // size and fill
        Module1.ResetTracker((BarBeatTracker*)tr);
        // Reset empties the double vector (end back to begin, capacity kept), zeroes the long,
        // frees the audio buffer and zeroes both counts.
        Assert.True(*(double**)(data + 8) == df && *(double**)(data + 12) == df + 4);
        Assert.Equal(0L, *(long*)(data + 16));
        Assert.True(*(void**)(db + 24) == null && *(long*)(db + 32) == 0);

        *(int*)(tr + 8) = 0;
        *(float*)(tr + 4) = 44100f;
        // With a null data pointer, reset changes nothing and the rate is kept.
        Module1.ResetTracker((BarBeatTracker*)tr);
        Assert.True(*(int*)(tr + 8) == 0 && *(float*)(tr + 4) == 44100f);
    }

    [Theory, InlineData(0), InlineData(1), InlineData(2), InlineData(3), InlineData(4), InlineData(5), InlineData(6), InlineData(7)]
    public void AnalysisWindows(int type)
    {
        const int N = 16;
        // Window layout: type at 4, size at 8, and the built double array at 12, which the test
        // frees.
        byte* w = stackalloc byte[16];
        *(int*)(w + 4) = type;
        *(int*)(w + 8) = N;
        Module1.BuildWindow((Window*)w);
        double* p = *(double**)(w + 12);
        for (int n = 0; n < N; n++)
        {
            double c1 = Math.Cos(2 * Math.PI * n / N), c2 = Math.Cos(4 * Math.PI * n / N);
            // Types 2 to 4 are the usual Hamming, Hann and Blackman formulas. Type 6 at n = 0
            // gives 1 − 16/17 = 1/17. Type 7 falls to 1 everywhere.
            double e = type switch
            {
                0 => 0.5,
                1 => 1 - Math.Abs(n - N / 2.0) / (N / 2.0),
                2 => 0.54 - 0.46 * c1,
                3 => 0.5 - 0.5 * c1,
                4 => 0.42 - 0.5 * c1 + 0.08 * c2,
                5 => Math.Exp(-(2.0 * n - N) * (2.0 * n - N) / (N * N)),
                6 => 1 - Math.Abs(2.0 * n - N) / (N + 1),
                _ => 1.0,
            };
            Assert.Equal(e, p[n], 12);
        }
        Module1.DeleteArray(p);
    }

    [Fact]
    public void GaussianWindowOf65536Samples()
    {
        byte* w = stackalloc byte[16];
        *(int*)(w + 4) = 5;
        *(int*)(w + 8) = 65536;
        Module1.BuildWindow((Window*)w);
        double* p = *(double**)(w + 12);
        // At n = 0 the exponent is −N²/N² = −1. At n = N/2 it is exactly 0, so the value must be
        // exactly 1.
        Assert.True(Math.Abs(p[0] - Math.Exp(-1)) < 1e-12 && p[32768] == 1.0);
        Module1.DeleteArray(p);
    }

    [Fact]
    public void FftForward()
    {
        const int N = 16;
        FFTReal* f = stackalloc FFTReal[1];
        Module1.ConstructFftReal(f, N);
        double[] x = Noise(N, 1), re = new double[N], im = new double[N], er = new double[N], ei = new double[N];
        Fft(f, false, x, re, im);
        Module1.DestroyFftReal(f);
        Dft(x, er, ei);
        for (int k = 0; k < N; k++)
        {
            // All 16 bins are compared, so the output holds the full spectrum, not just half.
            Assert.Equal(er[k], re[k], 9);
            Assert.Equal(ei[k], im[k], 9);
        }
    }

    [Fact]
    public void InverseFftReturnsInput()
    {
        // IDFT(X) = IDFT(Re X) + i IDFT(Im X): two inverse transforms of real inputs.
        const int N = 16;
        FFTReal* f = stackalloc FFTReal[1];
        Module1.ConstructFftReal(f, N);
        double[] x = Noise(N, 2), re = new double[N], im = new double[N];
        double[] ar = new double[N], ai = new double[N], br = new double[N], bi = new double[N];
        // The real and imaginary spectra are each inverse-transformed as real input and recombined
        // per the comment above. Matching x exactly also shows the inverse includes the 1/N
        // scaling.
        Fft(f, false, x, re, im);
        Fft(f, true, re, ar, ai);
        Fft(f, true, im, br, bi);
        Module1.DestroyFftReal(f);
        for (int n = 0; n < N; n++)
        {
            Assert.Equal(x[n], ar[n] - bi[n], 9);
            Assert.Equal(0.0, ai[n] + br[n], 9);
        }
    }

    [Fact]
    public void FftOfNonPowerOfTwoSizeLeavesOutputUntouched()
    {
        const int N = 12;
        FFTReal* f = stackalloc FFTReal[1];
        Module1.ConstructFftReal(f, N);
        double[] x = Noise(N, 3), re = new double[N], im = new double[N];
        // 12 is not a power of two, so both arrays must keep their −7 fill.
        for (int i = 0; i < N; i++) re[i] = im[i] = -7;
        Fft(f, false, x, re, im);
        Module1.DestroyFftReal(f);
        for (int i = 0; i < N; i++) Assert.True(re[i] == -7 && im[i] == -7);
    }

    [Fact]
    public void PhaseVocoder()
    {
        const int N = 16;
        byte* pv = stackalloc byte[20];
        FFTReal* f = stackalloc FFTReal[1];
        double* imag = stackalloc double[N], real = stackalloc double[N], src = stackalloc double[N];
        double* mag = stackalloc double[N / 2], theta = stackalloc double[N / 2];
        Module1.ConstructFftReal(f, N);
        *(int*)(pv + 4) = N;
        *(FFTReal**)(pv + 8) = f;
        *(double**)(pv + 12) = imag;
        *(double**)(pv + 16) = real;
        double[] x = Noise(N, 4), shifted = new double[N], re = new double[N], im = new double[N];
        for (int i = 0; i < N; i++) { src[i] = x[i]; shifted[i] = x[(i + N / 2) % N]; }
        // src is rotated in place by N/2, as asserted at 599. mag and theta hold the first N/2
        // bins of the rotated frame's spectrum.
        Module1.PhaseVocoderProcess((PhaseVocoder*)pv, src, mag, theta);
        Module1.DestroyFftReal(f);
        Dft(shifted, re, im);
        for (int i = 0; i < N; i++) Assert.Equal(shifted[i], src[i]);
        for (int k = 0; k < N / 2; k++)
        {
            Assert.Equal(Math.Sqrt(re[k] * re[k] + im[k] * im[k]), mag[k], 9);
            // theta matches the angle with the imaginary part negated, compared modulo 2π.
            Assert.Equal(0.0, Math.IEEERemainder(Math.Atan2(-im[k], re[k]) - theta[k], 2 * Math.PI), 9);
        }
    }

    [Fact]
    public void Decimation()
    {
        byte* db = stackalloc byte[72];
        *(int*)(db + 8) = 8;
        *(int*)(db + 12) = 64;
        Module1.MakeDecimators((DownBeat*)db);
        byte* d = *(byte**)(db + 16);
        // The stage stores 64 at 8, 64 / 8 = 8 at 12, and the factor 8 at 16.
        Assert.True(*(int*)(db + 20) == 0 && *(int*)(db + 28) == 0 && *(int*)(d + 8) == 64 && *(int*)(d + 12) == 8 && *(int*)(d + 16) == 8);
        // Noise is shifted from (0.5, 1.5) to (−0.5, 0.5).
        float[] x = Array.ConvertAll(Noise(64, 5), v => (float)v - 1);
        double[] expected = Iir(d, x), y = new double[64], z = new double[64];
        fixed (float* px = x)
        fixed (double* py = y, pz = z)
        {
            // Blocks of 40 and 24 must equal one pass of 64, so filter state carries over between
            // calls. After a reset, a fresh pass starts from zero state again.
            Module1.DecimatorProcess((Decimator*)d, px, py, 40);
            Module1.DecimatorProcess((Decimator*)d, px + 40, py + 40, 24);
            Module1.ResetDecimator((Decimator*)d);
            Module1.DecimatorProcess((Decimator*)d, px, pz, 64);
        }
        FreeDecimator(d);
        for (int i = 0; i < 64; i++)
        {
            Assert.Equal(expected[i], y[i], 9);
            Assert.Equal(expected[i], z[i], 9);
        }
    }

    [Theory, InlineData(1), InlineData(16)]
    public void MakeDecimatorsStagesByFactor(int factor)
    {
        // Factor 8 (one stage): see Decimation. 16: stages (1024, 8), (128, 2) and a float buffer.
        byte* db = stackalloc byte[72];
        *(int*)(db + 8) = factor;
        *(int*)(db + 12) = 1024;
        Module1.MakeDecimators((DownBeat*)db);
        byte* d1 = *(byte**)(db + 16), d2 = *(byte**)(db + 20), buf = *(byte**)(db + 28);
        if (factor < 2)
        {
            // Factor 1 needs no decimation: no stages and no buffer.
            Assert.True(d1 == null && d2 == null && buf == null);
            return;
        }
        // For factor 16, stage one takes 1024 samples down by 8 to 128. Stage two takes 128 down
        // by 16 / 8 = 2 to 1024 / 16 = 64.
        Assert.True(*(int*)(d1 + 8) == 1024 && *(int*)(d1 + 16) == 8 && *(int*)(d1 + 12) == 128);
        Assert.True(*(int*)(d2 + 8) == 1024 / 8 && *(int*)(d2 + 16) == factor / 8 && *(int*)(d2 + 12) == 1024 / factor && buf != null);
        FreeDecimator(d1);
        FreeDecimator(d2);
        Module1.DeleteArray(buf);
    }

    [Theory, InlineData(2), InlineData(4), InlineData(8)]
    public void DecimatorPassesLowToneAndCutsToneAboveDecimatedNyquist(int factor)
    {
        // Decimated Nyquist: 1 / (2 factor) cycles per sample.
        byte* db = stackalloc byte[72];
        // For factor 4 the passed tone is at 1/32 cycles per sample and the cut one at 0.1875,
        // above the decimated Nyquist of 0.125. Decimators are rebuilt and freed for each tone.
        foreach (var (freq, pass) in new[] { (1.0 / (8 * factor), true), (0.75 / factor, false) })
        {
            *(int*)(db + 8) = factor;
            *(int*)(db + 12) = 4096;
            Module1.MakeDecimators((DownBeat*)db);
            byte* d = *(byte**)(db + 16);
            var x = new float[4096];
            var y = new double[4096];
            for (int i = 0; i < x.Length; i++) x[i] = (float)Math.Sin(2 * Math.PI * freq * i);
            fixed (float* px = x)
            fixed (double* py = y) Module1.DecimatorProcess((Decimator*)d, px, py, 4096);
            FreeDecimator(d);
            double peak = 0;
            // The first 1024 outputs are skipped so the filter's start-up transient is ignored.
            for (int i = 1024; i < y.Length; i++) peak = Math.Max(peak, Math.Abs(y[i]));
            Assert.InRange(peak, pass ? 0.95 : 0, pass ? 1.05 : 0.15);
        }
    }

    [Fact]
    public void DownBeatBuffers()
    {
        byte* db = stackalloc byte[72];
        var d = (DownBeat*)db;
        Module1.SetBeatsPerBar(d, 3);
        Assert.Equal(3, *(int*)db);
        float* a = (float*)Module1.malloc(16);
        *(float**)(db + 24) = a;
        *(int*)(db + 32) = 4;
        *(int*)(db + 36) = 3;
        uint len;
        Assert.True(Module1.GetBufferedAudio(d, &len) == a && len == 3);
        // Frees the buffer and zeroes both counts.
        Module1.ResetAudioBuffer(d);
        Assert.True(*(void**)(db + 24) == null && *(long*)(db + 32) == 0);

        double* sd = stackalloc double[] { -1, 0.5, 2, 0, 3 };
        // Five beat values go into the DownBeat's double vector at 60. GetBeatSD fills v with a
        // vector of the same five values.
        Vec(db + 60, sd, 40);
        byte* v = stackalloc byte[12], it = stackalloc byte[4];
        Module1.GetBeatSD(d, (std.cs*)v);
        double* b = *(double**)v;
        Module1.DoubleVectorEnd((std.cs*)v, (std.dn*)it);
        Assert.True(*(double**)it == b + 5);
        for (int i = 0; i < 5; i++) Assert.Equal(sd[i], b[i]);
        // Destroying v leaves its begin and end both zero.
        Module1.DestroyDoubleVector((std.cs*)v);
        Assert.Equal(0L, *(long*)v);
    }

    [Fact]
    public void TempoTrackerState()
    {
        byte* t = stackalloc byte[8];
        // The constructor returns its own address and stores the rate at 0 and the 256 at 4.
        // Destroying the object leaves both fields as they were.
        Assert.True(Module1.ConstructTempoTrack((TempoTrackV2*)t, 22050f, 256) == t);
        Module1.DestroyTempoTrack((TempoTrackV2*)t);
        Assert.True(*(float*)t == 22050f && *(int*)(t + 4) == 256);
    }

    [Fact]
    public void Maths()
    {
        foreach (double ang in new[] { 0, 4.7, -4.7, Math.PI, -Math.PI, -20.3 })
        {
            double r = Module1.PrincipalArgument(ang);
            // The result must lie above −π + 1e-12 and differ from the input by a multiple of 2π,
            // so −π must come back near π.
            Assert.InRange(r, -Math.PI + 1e-12, Math.PI + 1e-12);
            Assert.Equal(0.0, Math.IEEERemainder(r - ang, 2 * Math.PI), 12);
        }
        for (int x = 0; x <= 70; x++)
        {
            // hi is the smallest power of two above x and lo the largest at or below it, with lo =
            // 1 for x < 2. Example: x = 5 gives 8 and 4, x = 8 gives Next 8. Neither 0 nor 1
            // counts as a power.
            int lo = 1, hi = 1;
            while (hi <= x) hi *= 2;
            while (lo * 2 <= x) lo *= 2;
            bool pow = x >= 2 && lo == x;
            Assert.Equal(pow, Module1.IsPowerOfTwo(x));
            Assert.Equal(pow ? x : hi, Module1.NextPowerOfTwo(x));
            Assert.Equal(lo, Module1.PreviousPowerOfTwo(x));
        }
        Assert.False(Module1.IsPowerOfTwo(-8));
        // Negative inputs run on a task with a 5-second wait, so a call that never returns fails
        // the test instead of hanging it. Both results must be 1 for −5.
        var negative = System.Threading.Tasks.Task.Run(() => Module1.NextPowerOfTwo(-5) == 1 && Module1.PreviousPowerOfTwo(-5) == 1);
        Assert.True(negative.Wait(5000) && negative.Result);
        Assert.True(Module1.LessThan(-1, 0));
        Assert.False(Module1.LessThan(2, 2));
        double* z = stackalloc double[] { 1.5, 2, 0.5, -3 };
        // (1.5, 2) − (0.5, −3) = (1, 5). Times (0.5, −3) that gives (15.5, −0.5). Squaring in
        // place with both arguments aliased still gives 15.5² − 0.25 and 2·15.5·(−0.5).
        Module1.ComplexSubtract((std.complex*)z, (std.complex*)(z + 2));
        Assert.True(z[0] == 1.5 - 0.5 && z[1] == 2 + 3);
        Module1.ComplexMultiply((std._Complex_base*)z, (std.complex*)(z + 2));
        Assert.True(z[0] == 1 * 0.5 - 5 * -3.0 && z[1] == 5 * 0.5 + 1 * -3.0);
        Module1.ComplexMultiply((std._Complex_base*)z, (std.complex*)z);
        Assert.True(z[0] == 15.5 * 15.5 - -0.5 * -0.5 && z[1] == 2 * 15.5 * -0.5);
    }

    [Fact]
    public void NumericVectorsAndMatrices()
    {
        byte* m = stackalloc byte[12], fm = stackalloc byte[12], row = stackalloc byte[12], it = stackalloc byte[4];
        for (int i = 0; i < 3; i++)
        {
            // Each row holds two doubles. Pushing it moves its storage into the matrix, so row
            // reads zero and element i's begin, pointer slot 3i, is p.
            double* p = (double*)Vec(row, Module1.Allocate(2, 8, true), 16);
            Module1.PushBackDoubleVector((std.dp*)m, (std.cs*)row);
            Assert.True(*(long*)row == 0 && *(int*)(row + 8) == 0 && (*(double***)m)[3 * i] == p);
            Assert.Equal(3 * (i + 1), *(double***)(m + 4) - *(double***)m);
            float* q = (float*)Vec(row, Module1.Allocate(1, 4, true), 4);
            Module1.PushBackFloatVector((std.dq*)fm, (std.cq*)row);
            Assert.True((*(float***)fm)[3 * i] == q && *(int*)row == 0);
        }
        // The full matrix's own first row pushed back: found again after the storage moves.
        double* first = **(double***)m;
        // Growing to four rows moves element 0's storage into element 3, slot 9, and leaves
        // element 0 with a null begin.
        Module1.PushBackDoubleVector((std.dp*)m, *(std.cs**)m);
        double** rows = *(double***)m;
        Assert.True(*(double***)(m + 4) - rows == 12 && rows[9] == first && rows[0] == null);
        // Destroying the first float row zeroes its begin and end; the matrices are then destroyed
        // and their headers zeroed.
        Module1.DestroyFloatVector(*(std.cq**)fm);
        Assert.Equal(0L, **(long**)fm);
        Module1.DestroyDoubleMatrix((std.dp*)m);
        Module1.DestroyFloatMatrix((std.dq*)fm);
        Assert.True(*(long*)m == 0 && *(int*)(m + 8) == 0 && *(long*)fm == 0);

        int[] src = { 3, 1, 4, 1 };
        // Room for five ints: end at 4 ints, capacity at 5. CopyInts returns the destination's new
        // end.
        int* ints = (int*)Vec(row, Module1.Allocate(5, 4, true), 16, 4);
        fixed (int* s = src) Assert.True(Module1.CopyInts(s, s + 4, ints) == ints + 4);
        // Moving takes row's storage into m and zeroes row.
        Module1.MoveIntVector((std.ah*)m, (std.ah*)row);
        Assert.True(*(long*)row == 0 && *(int**)m == ints && ints[2] == 4);
        Module1.IntVectorBegin((std.ah*)m, (std.ci*)row);
        Module1.IntVectorEnd((std.ah*)m, (std.ci*)it);
        Assert.True(*(int**)row == ints && *(int**)it == ints + 4);
        // Clear moves end back to begin and keeps capacity at 5 ints.
        Module1.ClearIntVector((std.ah*)m);
        Assert.True(*(int**)(m + 4) == ints && *(int**)(m + 8) == ints + 5);
        Module1.DestroyIntVector((std.ah*)m);
        Assert.True(*(long*)m == 0 && *(int*)(m + 8) == 0);

        double[] ds = { 1, 2, 3 }, dd = new double[4];
        float[] fs = { 1, 2 }, fd = new float[3];
        // Copying into t + 1 returns t + 4 and leaves dd[0] at 0. The float copy leaves fd[2]
        // untouched.
        fixed (double* s = ds, t = dd) Assert.True(Module1.CopyDoubles(s, s + 3, t + 1) == t + 4);
        fixed (float* s = fs, t = fd) Assert.True(Module1.CopyFloats(s, s + 2, t) == t + 2);
        Assert.Equal(new double[] { 0, 1, 2, 3 }, dd);
        Assert.Equal(new float[] { 1, 2, 0 }, fd);
    }
}
