/*
 * Holds 4-phase, 12-tap interpolation coefficients and applies them to 12 consecutive samples,
 * returning the largest absolute value among the four phase outputs. Taps are stored reversed so
 * each window is read forward from its oldest sample. PeakScalar evaluates one window; PeakVector
 * evaluates VectorLanes adjacent windows with FMA. LoudnessMeter passes pointers into its
 * history-prefixed buffers.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace LevelPoise.Core.Loudness;

/// <summary>
/// 4x polyphase FIR upsampler coefficients for BS.1770-4 true-peak measurement.
/// Single source of truth — do not copy-paste twins. The channel state's
/// 11-sample history pad is FIR-specific (taps-1), not gate metadata, so it lives here.
/// </summary>
internal static unsafe class TruePeakFilter
{
    /// <summary>12 taps per phase × 4 phases = 48 coefficients.</summary>
    public const int Taps = 12;

    /// <summary>Upsampling factor.</summary>
    public const int Phases = 4;

    /// <summary>Samples of history the FIR needs per channel.</summary>
    public const int History = Taps - 1;

    /// <summary>
    /// PeakVector calls Fma.MultiplyAdd directly, so callers must check this before using it.
    /// </summary>
    public static bool IsVectorized => Fma.IsSupported && Vector256.IsHardwareAccelerated;

    public static int VectorLanes => Vector256<double>.Count;

    private static readonly double[][] Coeffs =
    [
        // Phase 0 (0.00)
        [0.001708984375, 0.010986328125, -0.0196533203125, 0.033203125, -0.0594482421875, 0.1373291015625, 0.97216796875, -0.102294921875, 0.047607421875, -0.026611328125, 0.014892578125, -0.00830078125],

        // Phase 1 (0.25)
        [-0.0291748046875, 0.029296875, -0.0517578125, 0.089111328125, -0.16650390625, 0.465087890625, 0.77978515625, -0.2003173828125, 0.1015625, -0.0582275390625, 0.0330810546875, -0.0189208984375],

        // Phase 2 (0.50)
        [-0.0189208984375, 0.0330810546875, -0.0582275390625, 0.1015625, -0.2003173828125, 0.77978515625, 0.465087890625, -0.16650390625, 0.089111328125, -0.0517578125, 0.029296875, -0.0291748046875],

        // Phase 3 (0.75)
        [-0.00830078125, 0.014892578125, -0.026611328125, 0.047607421875, -0.102294921875, 0.97216796875, 0.1373291015625, -0.0594482421875, 0.033203125, -0.0196533203125, 0.010986328125, 0.001708984375],
    ];

    // Taps in reverse order, contiguous: N base_ptr[i] = hist[N - (taps-1) + i].
    private static readonly double[] CoeffsFlatRev = BuildCoeffsFlatRev();
    /// <summary>
    /// One broadcast vector per reversed coefficient, in the same phase × Taps + tap layout as
    /// CoeffsFlatRev.
    /// </summary>
    private static readonly Vector256<double>[] CoeffVectors = [.. CoeffsFlatRev.Select(c => Vector256.Create(c))];


    /// <summary>
    /// Bounds how far an interpolated output can exceed the largest input magnitude.
    /// </summary>
    public static readonly double MaxAbsoluteSum = Coeffs.Max(phase => phase.Sum(Math.Abs));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector256<double> PeakVector(double* basePtr)
    {
        // Lane k of each load at basePtr + i holds basePtr[k + i], so lane k computes the window
        // starting k samples later; reads span basePtr[0 .. Taps + VectorLanes − 2].
        ref var coefficient = ref MemoryMarshal.GetArrayDataReference(CoeffVectors);
        var samples = Vector256.Load(basePtr);
        var acc0 = samples * Unsafe.Add(ref coefficient, 0 * Taps + 0);
        var acc1 = samples * Unsafe.Add(ref coefficient, 1 * Taps + 0);
        var acc2 = samples * Unsafe.Add(ref coefficient, 2 * Taps + 0);
        var acc3 = samples * Unsafe.Add(ref coefficient, 3 * Taps + 0);

        for (int i = 1; i < Taps; i++)
        {
            var x = Vector256.Load(basePtr + i);

            acc0 = Fma.MultiplyAdd(x, Unsafe.Add(ref coefficient, (0 * Taps) + i), acc0);
            acc1 = Fma.MultiplyAdd(x, Unsafe.Add(ref coefficient, (1 * Taps) + i), acc1);
            acc2 = Fma.MultiplyAdd(x, Unsafe.Add(ref coefficient, (2 * Taps) + i), acc2);
            acc3 = Fma.MultiplyAdd(x, Unsafe.Add(ref coefficient, (3 * Taps) + i), acc3);
        }

        // Per lane, the maximum absolute output over the four phases.
        return Vector256.Max(
            Vector256.Max(Vector256.Abs(acc0), Vector256.Abs(acc1)),
            Vector256.Max(Vector256.Abs(acc2), Vector256.Abs(acc3))
        );
    }

    /// <summary>
    /// Reads basePtr[0 .. 11] with the oldest sample first; the result is never negative.
    /// </summary>
    public static double PeakScalar(double* basePtr)
    {
        ref var c = ref MemoryMarshal.GetArrayDataReference(CoeffsFlatRev);
        double peak = 0;
        for (int p = 0; p < Phases; p++)
        {
            double acc = 0;
            for (int i = 0; i < Taps; i++)
                acc += Unsafe.Add(ref c, p * Taps + i) * basePtr[i];
            double a = Math.Abs(acc);
            if (a > peak)
                peak = a;
        }
        return peak;
    }

    /// <summary>
    /// flat[p·12] = Coeffs[p][11] and flat[p·12 + 11] = Coeffs[p][0], so the newest sample
    /// basePtr[11] meets Coeffs[p][0].
    /// </summary>
    private static double[] BuildCoeffsFlatRev()
    {
        var flat = new double[Phases * Taps];
        for (int p = 0; p < Phases; p++)
        {
            for (int j = 0; j < Taps; j++) flat[p * Taps + j] = Coeffs[p][Taps - 1 - j];
        }
        return flat;
    }
}
