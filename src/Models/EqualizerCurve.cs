/*
 * Holds equalizer data for EqualizerAPO: records for shipped presets and install status, plus a
 * static helper that clamps values, converts between band objects and parallel arrays, and
 * computes the summed magnitude response of peaking and shelf biquads at a fixed 48 kHz. That
 * response function drives both peak detection over a log-spaced frequency grid and Fit. Fit moves
 * gains from one band layout onto another using damped least-squares steps, solving the normal
 * equations by Gauss-Jordan elimination. The label helpers format numbers with the invariant
 * culture.
 */
using System.Globalization;
using System.Numerics;

namespace PubgRecoilController.Models;

/// <summary>A shipped equalizer preset with localization keys for its name and description.</summary>
public sealed record BuiltInEqualizerPreset(string Id, string NameKey, string DescriptionKey, double Preamp, double[] Bands);

public sealed record EqualizerApoStatus(EqualizerApoState State, string InstallPath, string ConfigPath, string DeviceName, string? DeviceKey = null);

/// <summary>
/// Frequency response, limits and layout helpers for EqualizerAPO peaking and shelf filters.
/// </summary>
public static class EqualizerMath
{
    public const double MinBand = -30;
    public const double MaxBand = 30;
    public const double MinPreamp = -30;
    public const double MaxPreamp = 30;
    public const double MinFrequency = 10;
    public const double MaxFrequency = 24000;
    public const int MaxBands = 31;
    public const int MaxCustomPresets = 20;
    public const int MaxDevices = 10;
    /// <summary>
    /// Default Q given to a band whose stored Q is missing or not finite.
    /// </summary>
    public const double OctaveQ = 1.41;

    /// <summary>
    /// Every biquad is evaluated at this fixed rate, whatever the real device rate is.
    /// </summary>
    private const double SampleRate = 48000;

    /// <summary>
    /// Ten-band default layout; each built-in preset's ten gains line up with these positions in
    /// order.
    /// </summary>
    public static readonly int[] DefaultFrequencies = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    /// <summary>
    /// Flat and Loud both use all-zero bands, so Loud differs only by its +6 dB preamp.
    /// </summary>
    public static readonly IReadOnlyList<BuiltInEqualizerPreset> BuiltIn =
    [
        new BuiltInEqualizerPreset("flat", "Equalizer.Preset.Flat", "Equalizer.Preset.FlatHint", 0, new double[10]),
        new BuiltInEqualizerPreset("footsteps", "Equalizer.Preset.Footsteps", "Equalizer.Preset.FootstepsHint", -6.5, [-3, -2.5, -1.5, -1, 0, 1.5, 4, 5, 2.5, 0]),
        new BuiltInEqualizerPreset("gunshots", "Equalizer.Preset.Gunshots", "Equalizer.Preset.GunshotsHint", -2, [-4, -4, -3, -1.5, 0, 0, 1, 1.5, 0.5, 0]),
        new BuiltInEqualizerPreset("voice", "Equalizer.Preset.Voice", "Equalizer.Preset.VoiceHint", -4, [-4, -3, -1, 0, 1.5, 3, 3, 1.5, 0, -1]),
        new BuiltInEqualizerPreset("bass", "Equalizer.Preset.Bass", "Equalizer.Preset.BassHint", -7.5, [6, 5.5, 4, 2, 0, 0, 0, 0, 0.5, 1]),
        new BuiltInEqualizerPreset("loud", "Equalizer.Preset.Loud", "Equalizer.Preset.LoudHint", 6, new double[10]),
    ];

    /// <summary>
    /// Only Frequency and Gain are set here. If fewer than ten gains are given, the later bands
    /// stay at 0; extra gains are ignored.
    /// </summary>
    public static List<EqualizerBand> DefaultLayout(IReadOnlyList<double>? gains = null) =>
        DefaultFrequencies.Select((frequency, index) => new EqualizerBand
        {
            Frequency = frequency,
            Gain = gains is not null && index < gains.Count ? ClampBand(gains[index]) : 0
        }).ToList();

    /// <summary>
    /// A NaN or infinite value becomes 0, then the value is clamped to ±30 and rounded to one
    /// decimal, e.g. 31.27 gives 30 and 4.26 gives 4.3.
    /// </summary>
    public static double ClampBand(double value) => Math.Round(Math.Clamp(double.IsFinite(value) ? value : 0, MinBand, MaxBand), 1);

    public static double ClampPreamp(double value) => Math.Round(Math.Clamp(double.IsFinite(value) ? value : 0, MinPreamp, MaxPreamp), 1);

    public static List<EqualizerBand> ToBands(double[] gains, double[]? frequencies, double[]? qualities, string[]? types)
    {
        gains ??= [];
        // A custom layout needs a frequency array the same length as gains; otherwise the gains
        // are placed on the ten default frequencies.
        if (frequencies is null || frequencies.Length == 0 || frequencies.Length != gains.Length)
            return DefaultLayout(gains);
        // Only the first 31 bands are kept. A non-finite frequency becomes 1000 Hz, Q is limited
        // to 0.1–20, and any type other than LSC or HSC becomes PK.
        return frequencies.Take(MaxBands).Select((frequency, index) => new EqualizerBand
        {
            Frequency = Math.Clamp(double.IsFinite(frequency) ? frequency : 1000, MinFrequency, MaxFrequency),
            Gain = ClampBand(gains[index]),
            Q = qualities is not null && index < qualities.Length && double.IsFinite(qualities[index]) ? Math.Clamp(qualities[index], 0.1, 20) : OctaveQ,
            Type = types is not null && index < types.Length && types[index] is "LSC" or "HSC" ? types[index] : "PK"
        }).ToList();
    }

    /// <summary>
    /// Reverse of ToBands, producing parallel arrays. Frequency is rounded to 2 decimals and Q to
    /// 3, which match the 0.01 and 0.001 tolerances in SameLayout, so a round-tripped layout still
    /// compares equal.
    /// </summary>
    public static void WriteLayout(IReadOnlyList<EqualizerBand> bands, out double[] gains, out double[] frequencies, out double[] qualities, out string[] types)
    {
        gains = bands.Select(band => ClampBand(band.Gain)).ToArray();
        frequencies = bands.Select(band => Math.Round(band.Frequency, 2)).ToArray();
        qualities = bands.Select(band => Math.Round(band.Q, 3)).ToArray();
        types = bands.Select(band => band.Type).ToArray();
    }

    /// <summary>True when both layouts have bands of the same frequency, Q and type in the same order.</summary>
    public static bool SameLayout(IReadOnlyList<EqualizerBand> first, IReadOnlyList<EqualizerBand> second) =>
        first.Count == second.Count && first.Zip(second).All(pair =>
            Math.Abs(pair.First.Frequency - pair.Second.Frequency) < 0.01 && Math.Abs(pair.First.Q - pair.Second.Q) < 0.001 && pair.First.Type == pair.Second.Type);

    /// <summary>Magnitude response in dB at <paramref name="frequency"/> of the summed bands, biquad by biquad.</summary>
    public static double ResponseDb(double frequency, IReadOnlyList<EqualizerBand> bands, double preamp)
    {
        // Each band's dB is added on top of the preamp, since gains in dB combine by addition.
        double response = preamp;
        // z is e^{-jω} for the requested frequency, so the z and z2 terms below are the one- and
        // two-sample delay terms of each biquad.
        Complex z = Complex.FromPolarCoordinates(1, -2 * Math.PI * frequency / SampleRate);
        Complex z2 = z * z;
        foreach (EqualizerBand band in bands)
        {
            // A band with zero gain has A = 1, which makes numerator equal denominator and adds 0
            // dB, so it is skipped.
            if (Math.Abs(band.Gain) < 0.001)
                continue;
            // A is the amplitude for half the gain in dB, e.g. 6 dB gives 10^0.15 ≈ 1.41.
            double a = Math.Pow(10, band.Gain / 40.0);
            // The centre frequency is capped at 23520 Hz, below the 24 kHz Nyquist limit, because
            // MaxFrequency would otherwise put w0 at π and make the filter degenerate.
            double w0 = 2 * Math.PI * Math.Min(band.Frequency, SampleRate * 0.49) / SampleRate;
            double cos = Math.Cos(w0);
            double alpha = Math.Sin(w0) / (2 * band.Q);
            Complex numerator;
            Complex denominator;
            switch (band.Type)
            {
                // Both shelf types use the same beta term, 2·√A·alpha; they differ in the signs of
                // their cosine terms.
                case "LSC":
                    double lowBeta = 2 * Math.Sqrt(a) * alpha;
                    numerator = a * (a + 1 - (a - 1) * cos + lowBeta) + 2 * a * (a - 1 - (a + 1) * cos) * z + a * (a + 1 - (a - 1) * cos - lowBeta) * z2;
                    denominator = a + 1 + (a - 1) * cos + lowBeta + -2 * (a - 1 + (a + 1) * cos) * z + (a + 1 + (a - 1) * cos - lowBeta) * z2;
                    break;
                case "HSC":
                    double highBeta = 2 * Math.Sqrt(a) * alpha;
                    numerator = a * (a + 1 + (a - 1) * cos + highBeta) + -2 * a * (a - 1 + (a + 1) * cos) * z + a * (a + 1 + (a - 1) * cos - highBeta) * z2;
                    denominator = a + 1 - (a - 1) * cos + highBeta + 2 * (a - 1 - (a + 1) * cos) * z + (a + 1 - (a - 1) * cos - highBeta) * z2;
                    break;
                // PK and any unrecognised type are evaluated as a peaking filter. At its own
                // centre the ratio equals A², so a 6 dB band adds exactly 6 dB there.
                default:
                    numerator = 1 + alpha * a + -2 * cos * z + (1 - alpha * a) * z2;
                    denominator = 1 + alpha / a + -2 * cos * z + (1 - alpha / a) * z2;
                    break;
            }
            response += 20 * Math.Log10((numerator / denominator).Magnitude);
        }
        return response;
    }

    /// <summary>Logarithmically spread frequencies for curve plotting.</summary>
    public static IEnumerable<double> CurveFrequencies(int count, double low = 20, double high = 20000)
    {
        // Points are spaced evenly in log10; for example, count 3 yields 20, about 632.5 and
        // 20000.
        double from = Math.Log10(low);
        double to = Math.Log10(high);
        for (int index = 0; index < count; index++)
            yield return Math.Pow(10, from + (to - from) * index / (count - 1));
    }

    /// <summary>Highest level of the response anywhere on the audible range.</summary>
    public static double PeakDb(IReadOnlyList<EqualizerBand> bands, double preamp) =>
        CurveFrequencies(160).Max(frequency => ResponseDb(frequency, bands, preamp));

    /// <summary>
    /// Refits source gains onto another band layout by damped least squares on the response error;
    /// bands outside 20 Hz-20 kHz keep their starting gain.
    /// </summary>
    public static List<EqualizerBand> Fit(IReadOnlyList<EqualizerBand> source, IReadOnlyList<EqualizerBand> layout)
    {
        // The layout is cloned so the caller's bands are never changed.
        List<EqualizerBand> result = layout.Select(band => band.Clone()).ToList();
        if (result.Count == 0)
            return result;
        // When the layouts match, the gains are copied index by index without any fitting.
        if (SameLayout(source, layout))
        {
            for (int band = 0; band < result.Count; band++)
                result[band].Gain = source[band].Gain;
            return result;
        }
        double[] frequencies = CurveFrequencies(96).ToArray();
        // The target is the source response without preamp, sampled at 96 log-spaced points.
        double[] target = frequencies.Select(frequency => ResponseDb(frequency, source, 0)).ToArray();
        // A band outside 20 Hz–20 kHz gets no Jacobian column and is skipped on update, so it
        // keeps its starting gain.
        bool Outside(EqualizerBand band) => band.Frequency < 20 || band.Frequency > 20000;
        // Starting guess: each band takes the source response at its own frequency, clamped.
        foreach (EqualizerBand band in result)
            band.Gain = ClampBand(ResponseDb(band.Frequency, source, 0));
        // At most 8 passes; the loop stops early once no point is off by 0.05 dB or more.
        for (int pass = 0; pass < 8; pass++)
        {
            double[] current = frequencies.Select(frequency => ResponseDb(frequency, result, 0)).ToArray();
            double[] residual = target.Zip(current, (want, have) => want - have).ToArray();
            if (residual.Max(Math.Abs) < 0.05)
                break;
            // Slopes come from finite differences: each gain is nudged by 0.5 dB and the response
            // change is divided by 0.5.
            double[,] jacobian = new double[frequencies.Length, result.Count];
            for (int band = 0; band < result.Count; band++)
            {
                if (Outside(result[band]))
                    continue;
                double original = result[band].Gain;
                result[band].Gain = original + 0.5;
                for (int point = 0; point < frequencies.Length; point++)
                    jacobian[point, band] = (ResponseDb(frequencies[point], result, 0) - current[point]) / 0.5;
                // The original gain is restored because the next column's difference is taken
                // against current, which was computed with that gain.
                result[band].Gain = original;
            }
            double[] delta = SolveLeastSquares(jacobian, residual, result.Count);
            for (int band = 0; band < result.Count; band++)
            {
                // Each step is clamped, so the fitted gains stay within ±30 dB.
                if (!Outside(result[band]))
                    result[band].Gain = ClampBand(result[band].Gain + delta[band]);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds (JᵀJ + 0.01·I)·δ = Jᵀr as an augmented matrix. The 0.01 damping keeps the system
    /// solvable when a column is all zero (an outside band, whose δ then comes out 0) or when two
    /// bands overlap.
    /// </summary>
    private static double[] SolveLeastSquares(double[,] jacobian, double[] residual, int unknowns)
    {
        int rows = residual.Length;
        double[,] normal = new double[unknowns, unknowns + 1];
        for (int i = 0; i < unknowns; i++)
        {
            for (int j = 0; j < unknowns; j++)
            {
                double sum = 0;
                for (int row = 0; row < rows; row++)
                    sum += jacobian[row, i] * jacobian[row, j];
                normal[i, j] = sum + (i == j ? 0.01 : 0);
            }
            double rhs = 0;
            for (int row = 0; row < rows; row++)
                rhs += jacobian[row, i] * residual[row];
            normal[i, unknowns] = rhs;
        }
        // Gauss-Jordan elimination with partial pivoting clears every other row, not just those
        // below, leaving a diagonal system.
        for (int column = 0; column < unknowns; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < unknowns; row++)
                if (Math.Abs(normal[row, column]) > Math.Abs(normal[pivot, column]))
                    pivot = row;
            if (pivot != column)
                for (int entry = 0; entry <= unknowns; entry++)
                    (normal[column, entry], normal[pivot, entry]) = (normal[pivot, entry], normal[column, entry]);
            // A pivot that is effectively zero leaves its column as it is; the matching unknown is
            // then set to 0.
            if (Math.Abs(normal[column, column]) < 1e-12)
                continue;
            for (int row = 0; row < unknowns; row++)
            {
                if (row == column)
                    continue;
                double factor = normal[row, column] / normal[column, column];
                for (int entry = column; entry <= unknowns; entry++)
                    normal[row, entry] -= factor * normal[column, entry];
            }
        }
        double[] solution = new double[unknowns];
        for (int i = 0; i < unknowns; i++)
            solution[i] = Math.Abs(normal[i, i]) < 1e-12 ? 0 : normal[i, unknowns] / normal[i, i];
        return solution;
    }

    public static string FrequencyLabel(double frequency)
    {
        // Values below 1000 Hz are rounded to whole hertz; 62.5 gives "62" because Math.Round
        // rounds halves to even.
        if (frequency < 1000)
            return Math.Round(frequency).ToString(CultureInfo.InvariantCulture);
        double kilo = frequency / 1000;
        // Within 0.05 kHz of a whole number the label is rounded (1960 gives "2k"); otherwise one
        // decimal is shown (12345 gives "12.3k").
        return (Math.Abs(kilo - Math.Round(kilo)) < 0.05 ? Math.Round(kilo).ToString(CultureInfo.InvariantCulture) : kilo.ToString("0.#", CultureInfo.InvariantCulture)) + "k";
    }

    /// <summary>
    /// Up to three decimals with a dot separator in any locale, dropping trailing zeros, e.g. 1.410
    /// gives "1.41".
    /// </summary>
    public static string Invariant(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
