/*
 * Rounds normalized float samples to the output sample format and bounds the error that rounding
 * adds. Only 16-bit output is dithered, using a TpdfDither seeded from
 * LevelPoiseConstants.Dither.Seed. 24- and 32-bit output is plain rounding through PcmQuantizer,
 * and Float32 samples are left as they are.
 */
namespace LevelPoise.Core.Audio;

public sealed class OutputQuantizer(SampleKind kind)
{
    private readonly SampleKind _kind = kind;
    private readonly TpdfDither? _dither = kind == SampleKind.Int16 ? new TpdfDither(LevelPoiseConstants.Dither.Seed) : null;

    public short ToInt16(float sample)
    {
        if (_dither is null)
        {
            return PcmQuantizer.ToInt16(sample);
        }

        // Next lies in [-1, 1), so dividing by 32768 keeps the noise within one 16-bit step.
        // Samples already on a step, e.g. 0.5 = 16384/32768, are written exactly without noise.
        var stepNoise = (float)(_dither.Next() / FullScale(LevelPoiseConstants.Pcm.Bits16));
        return PcmQuantizer.ToInt16(IsOnStep(sample, LevelPoiseConstants.Pcm.Bits16) ? sample : sample + stepNoise);
    }

    public int ToInt24(float sample) => PcmQuantizer.ToInt24(sample);

    public int ToInt32(float sample) => PcmQuantizer.ToInt32(sample);

    /// <summary>
    /// Overwrites each sample with the value the chosen format will store, read back as a float.
    /// For Int16 this draws dither, so every call advances the same noise sequence that ToInt16
    /// uses.
    /// </summary>
    public void ToWrittenFloat(Span<float> samples)
    {
        switch (_kind)
        {
            case SampleKind.Int16:
                for (var i = 0; i < samples.Length; i++)
                {
                    samples[i] = FromInteger(ToInt16(samples[i]), LevelPoiseConstants.Pcm.Bits16);
                }
                break;
            case SampleKind.Int24:
                for (var i = 0; i < samples.Length; i++)
                {
                    samples[i] = FromInteger(ToInt24(samples[i]), LevelPoiseConstants.Pcm.Bits24);
                }
                break;
            case SampleKind.Int32:
                for (var i = 0; i < samples.Length; i++)
                {
                    samples[i] = FromInteger(ToInt32(samples[i]), LevelPoiseConstants.Pcm.Bits32);
                }
                break;
            case SampleKind.Float32:
                break;
            default:
                throw new InvalidOperationException(_kind.ToString());
        }
    }

    public static float FromInteger(long value, int bits) => (float)(value / FullScale(bits));

    /// <summary>
    /// Gives the size of one output step near the amplitude: 1/32768 for Int16. For Float32 it is
    /// the gap to the next float, which is 2^-23 at amplitude 1.
    /// </summary>
    public static double StepNear(SampleKind kind, double amplitude) => kind switch
    {
        SampleKind.Int16 => 1 / FullScale(LevelPoiseConstants.Pcm.Bits16),
        SampleKind.Int24 => 1 / FullScale(LevelPoiseConstants.Pcm.Bits24),
        SampleKind.Int32 => 1 / FullScale(LevelPoiseConstants.Pcm.Bits32),
        SampleKind.Float32 => float.BitIncrement((float)amplitude) - (float)amplitude,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
    };

    /// <summary>
    /// Bounds the error per written sample: half a step of rounding, plus one extra step of dither
    /// for Int16, plus FloatRoundingsPerSample halves of 2^-23 for intermediate float roundings.
    /// </summary>
    public static double MaxSampleError(SampleKind kind)
    {
        var float32Rounding = float.BitIncrement(1) - 1;
        var intermediateFloat = LevelPoiseConstants.Planning.FloatRoundingsPerSample * float32Rounding / 2;
        return kind switch
        {
            SampleKind.Int16 => 1.5 / FullScale(LevelPoiseConstants.Pcm.Bits16) + intermediateFloat,
            SampleKind.Int24 => 0.5 / FullScale(LevelPoiseConstants.Pcm.Bits24) + intermediateFloat,
            SampleKind.Int32 => 0.5 / FullScale(LevelPoiseConstants.Pcm.Bits32) + intermediateFloat,
            SampleKind.Float32 => intermediateFloat,
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
    }

    private static double FullScale(int bits) => 1L << (bits - 1);

    private static bool IsOnStep(float sample, int bits)
    {
        var scaled = sample * FullScale(bits);
        return scaled == Math.Round(scaled);
    }
}

internal sealed class TpdfDither
{
    private const ulong Multiplier = 0x2545F4914F6CDD1DUL;
    private const int UnitBits = 24;
    private const float UnitScale = 1f / (1 << UnitBits);
    private const int UnitShift = 64 - UnitBits;

    private ulong _state;

    /// <summary>
    /// A zero state would stay zero under the shift-and-xor steps, so seed 0 is replaced with 1.
    /// </summary>
    public TpdfDither(ulong seed) => _state = seed == 0 ? 1 : seed;

    /// <summary>
    /// The sum of two uniform values minus one has a triangular distribution centred on zero.
    /// </summary>
    public float Next() => NextUnit() + NextUnit() - 1;

    private float NextUnit()
    {
        _state ^= _state >> 12;
        _state ^= _state << 25;
        _state ^= _state >> 27;
        // The top 24 bits of the multiplied state, times 2^-24, give a uniform value in [0, 1).
        return (float)((_state * Multiplier) >> UnitShift) * UnitScale;
    }
}
