/*
 * Works out a gain for each track so that the output meets either a loudness target or a true-peak
 * ceiling, in album scope or per track. Every candidate gain is checked by rendering it: a Group
 * plays its tracks through ProcessedReader, optionally with a limiter, and measures LUFS and true
 * peak. In album scope, all tracks share one gain. In per-track LUFS mode, a common LUFS target is
 * searched and then lowered when some track cannot reach it even at maximum limiter reduction. In
 * per-track true-peak mode, a common LUFS target is lowered until every track's peak fits under
 * the ceiling.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using LevelPoise.Core.Audio;
using LevelPoise.Core.Limiter;
using LevelPoise.Core.Loudness;

namespace LevelPoise.Core.Planning;

public static class GainPlanner
{
    /// <summary>
    /// An empty input gives an empty plan. Only album scope fills AlbumValues; per-track plans pass
    /// null.
    /// </summary>
    public static NormalizePlan Plan(IReadOnlyList<PlanTrack> tracks, PlanSettings settings, int threads, CancellationToken cancellationToken)
    {
        if (tracks.Count == 0)
        {
            return new NormalizePlan([], null);
        }

        // The clamped thread count and the cancellation token reach every parallel loop and every
        // measurement below.
        var options = new ParallelOptions { MaxDegreeOfParallelism = ThreadCount.Clamp(threads), CancellationToken = cancellationToken };
        if (settings.Scope == MatchScope.Album)
        {
            var group = new Group(tracks, settings, options);
            var result = settings.Mode == NormalizeMode.Lufs
                ? SearchLufsAlbum(group, settings)
                : SearchTruePeak(group, settings);
            return new NormalizePlan(result.Tracks, new AlbumValues(result.GainDb, result.Lufs, result.TruePeakDbtp));
        }
        return new NormalizePlan(settings.Mode == NormalizeMode.Lufs
            ? SearchLufsPerTrack(tracks, settings, options)
            : SearchTruePeakPerTrack(tracks, settings, options), null);
    }

    /// <summary>
    /// Converts the ceiling to linear amplitude and subtracts the largest output quantization error
    /// scaled by the true-peak filter's maximum absolute sum, then converts back to dB. This leaves
    /// headroom so that rounding of the rendered samples is covered.
    /// </summary>
    private static double PlanningCeilingDbtp(SampleKind kind, PlanSettings settings) =>
        Decibels.FromGain(Decibels.ToGain(settings.CeilingDbtp)
                          - OutputQuantizer.MaxSampleError(kind) * TruePeakFilter.MaxAbsoluteSum);

    /// <summary>
    /// This is the gain at which the original true peak just reaches the planning ceiling; larger
    /// gains need limiting. For example, a planning ceiling of -1.05 dBTP and an original peak of
    /// -6 dBTP give 4.95 dB.
    /// </summary>
    private static double OnsetGain(PlanTrack track, double originalTruePeakDbtp, PlanSettings settings) =>
        PlanningCeilingDbtp(track.OutputKind, settings) - originalTruePeakDbtp;

    /// <summary>
    /// This is the highest gain allowed, where the limiter would reduce by MaxReductionDb beyond
    /// the onset. With the numbers above and MaxReductionDb of 6, it comes to 10.95 dB.
    /// </summary>
    private static double MaxReductionGain(PlanTrack track, double originalTruePeakDbtp, PlanSettings settings) =>
        settings.MaxReductionDb + OnsetGain(track, originalTruePeakDbtp, settings);

    /// <summary>
    /// Tracks whose original true peak is not finite are ignored when choosing the gain. If none
    /// remain, gain 0 is evaluated and marked Silent. Otherwise the shared gain is the smallest cap
    /// gain, so no track is pushed past its reduction limit.
    /// </summary>
    private static GroupResult SearchLufsAlbum(Group group, PlanSettings settings)
    {
        var capGains = group.Tracks
            .Select(t => (Track: t, TruePeakDbtp: t.Original.GetResult().TruePeakDbtp))
            .Where(t => double.IsFinite(t.TruePeakDbtp))
            .Select(t => MaxReductionGain(t.Track, t.TruePeakDbtp, settings))
            .ToArray();
        if (capGains.Length == 0)
        {
            return group.Evaluate(0).WithNote(PlanNote.Silent);
        }
        return group.Evaluate(capGains.Min());
    }

    /// <summary>
    /// Searches one track for a gain whose measured LUFS aligns with Target, never exceeding
    /// CapGain.
    /// </summary>
    private sealed record LufsSearch(
        Group Group,
        double OriginalLufs,
        double OnsetGain,
        double CapGain,
        double Target)
    {
        /// <summary>
        /// Returns the aligned result, or null when Target is out of reach, together with the
        /// result at CapGain. The caller passes the CapGain result back in later rounds, so that
        /// gain is not measured twice.
        /// </summary>
        public (GroupResult? Aligned, GroupResult Loudest) Run(GroupResult? cap)
        {
            var evaluated = new List<GroupResult>();
            if (cap is not null)
            {
                if (IsAligned(cap.Lufs, Target))
                {
                    return (cap, cap);
                }
                if (cap.Lufs < Target)
                {
                    return (null, cap);
                }
                evaluated.Add(cap);
            }
            // If a cap result already exists, FirstGain uses it to estimate the loss from
            // limiting; otherwise it assumes loudness rises dB for dB.
            var gain = Math.Min(FirstGain(cap), CapGain);
            for (var attempt = 0; attempt < LevelPoiseConstants.Planning.MaxGainSteps; attempt++)
            {
                var result = Group.Evaluate(gain);
                // The exact comparison works because gain is clamped to CapGain itself, so a
                // clamped step reproduces that value exactly.
                if (gain == CapGain)
                {
                    cap = result;
                }
                if (IsAligned(result.Lufs, Target))
                {
                    return (result, cap!);
                }
                // Even the loudest allowed gain falls short, so this track cannot reach Target.
                if (gain == CapGain && result.Lufs < Target)
                {
                    return (null, cap!);
                }
                evaluated.Add(result);

                // These are the nearest evaluated gains on each side of Target. With both present,
                // the next gain interpolates linearly between them. Otherwise it moves by the LUFS
                // shortfall; for example, Target -14 and -15.2 LUFS measured at gain 3 give 4.2.
                var below = evaluated.Where(t => double.IsFinite(t.Lufs) && t.Lufs < Target).MaxBy(t => t.GainDb);
                var above = evaluated.Where(t => t.Lufs > Target).MinBy(t => t.GainDb);
                gain = below is not null && above is not null
                    ? below.GainDb + (Target - below.Lufs) * (above.GainDb - below.GainDb) / (above.Lufs - below.Lufs)
                    : gain + (Target - result.Lufs);
                gain = Math.Min(gain, CapGain);
            }
            // After MaxGainSteps, the closest result is returned and marked NotConverged.
            return (evaluated.MinBy(t => Math.Abs(t.Lufs - Target))!.WithNote(PlanNote.NotConverged), cap!);
        }

        /// <summary>
        /// fullGain would hit Target with no limiting. The loss measured at the cap, slope, is
        /// modelled as coefficient·x² over the reduction range x beyond the onset, and x -
        /// coefficient·x² = firstReductionRange is solved for x. For example, onset 4, cap 10,
        /// original -20, cap -12.5 LUFS and Target -14 give slope 2.5, x≈2.4 and a gain of 6.4,
        /// inside the bounds [6, 7.43].
        /// </summary>
        private double FirstGain(GroupResult? cap)
        {
            var fullGain = Target - OriginalLufs;
            if (cap is null || fullGain <= OnsetGain || cap.GainDb <= OnsetGain)
            {
                return fullGain;
            }
            var actualReductionRange = cap.GainDb - OnsetGain;
            var slope = OriginalLufs + cap.GainDb - cap.Lufs;
            // The model applies only when the measured loss is positive and smaller than the
            // reduction range; otherwise fullGain is used.
            if (!(slope > 0) || slope >= actualReductionRange)
            {
                return fullGain;
            }
            var firstReductionRange = fullGain - OnsetGain;
            var linear = OnsetGain + firstReductionRange * actualReductionRange / (actualReductionRange - slope);
            var coefficient = slope / (actualReductionRange * actualReductionRange);
            var root = 1 - 4 * coefficient * firstReductionRange;
            // A negative discriminant falls back to the linear-loss estimate. The result is
            // clamped between fullGain and that linear estimate.
            return Math.Clamp(root >= 0 ? OnsetGain + (1 - Math.Sqrt(root)) / (2 * coefficient) : linear, fullGain, linear);
        }
    }

    /// <summary>
    /// Both conditions must hold: the value is within tolerance and it formats to the same
    /// displayed text, so the shown loudness equals the shown target.
    /// </summary>
    private static bool IsAligned(double lufs, double target) =>
        Math.Abs(lufs - target) <= LevelPoiseConstants.Planning.LufsTolerance && Displayed(lufs) == Displayed(target);

    private static string Displayed(double lufs) => lufs.ToString(LevelPoiseConstants.Display.LoudnessFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Indices are sorted by frames times channels, largest first, so the longest jobs start early
    /// under the load-balancing partitioner.
    /// </summary>
    private static void ForEachLongestFirst(IReadOnlyList<PlanTrack> tracks, IEnumerable<int> indices, ParallelOptions options, Action<int> body) =>
        Parallel.ForEach(Partitioner.Create(indices.OrderByDescending(i => tracks[i].Audio.Frames * tracks[i].Audio.Channels).ToArray(), loadBalance: true), options, body);

    /// <summary>
    /// Starts at the smallest onset gain among measurable tracks and lowers the shared gain until
    /// the group's highest peak is at or under the ceiling.
    /// </summary>
    private static GroupResult SearchTruePeak(Group group, PlanSettings settings)
    {
        var ceiling = settings.CeilingDbtp;
        var overs = group.Tracks
            .Select(t => (Track: t, TruePeakDbtp: t.Original.GetResult().TruePeakDbtp))
            .Where(t => double.IsFinite(t.TruePeakDbtp))
            .Select(t => OnsetGain(t.Track, t.TruePeakDbtp, settings))
            .ToArray();
        if (overs.Length == 0)
        {
            return group.Evaluate(0).WithNote(PlanNote.Silent);
        }

        // The step is at least the coarsest quantization step among the tracks, so each retry
        // moves the peak measurably.
        var minimumStep = group.Tracks.Max(t => QuantizationStepDb(t.OutputKind, ceiling));
        GroupResult? result = null;
        LowerUntilUnderCeiling(
            overs.Min(),
            minimumStep,
            gain =>
            {
                result = group.Evaluate(gain);
                return result.TruePeakDbtp - ceiling;
            });
        // The last evaluation is the one that came in under the ceiling.
        return result!;
    }

    /// <summary>
    /// Each track gets a single-track Group with parallelism 1, because the parallelism is spent
    /// across tracks. Tracks with a non-finite original LUFS or peak get true-peak-only plans.
    /// </summary>
    private static TrackPlan[] SearchLufsPerTrack(IReadOnlyList<PlanTrack> tracks, PlanSettings settings, ParallelOptions options)
    {
        var single = new ParallelOptions { MaxDegreeOfParallelism = 1, CancellationToken = options.CancellationToken };
        var groups = tracks.Select(track => new Group([track], settings, single)).ToArray();
        var originals = tracks.Select(track => track.Original.GetResult()).ToArray();

        var all = Enumerable.Range(0, tracks.Count).ToArray();
        var aligned = all.Where(i => double.IsFinite(originals[i].IntegratedLufs) && double.IsFinite(originals[i].TruePeakDbtp)).ToArray();
        var skipped = all.Except(aligned).ToArray();
        var plans = new TrackPlan[tracks.Count];
        ForEachLongestFirst(tracks, skipped, options, i => plans[i] = ToTruePeak(i));
        if (aligned.Length == 0)
        {
            return plans;
        }
        var onsetGains = new double[tracks.Count];
        var capGains = new double[tracks.Count];
        foreach (var i in aligned)
        {
            onsetGains[i] = OnsetGain(tracks[i], originals[i].TruePeakDbtp, settings);
            capGains[i] = MaxReductionGain(tracks[i], originals[i].TruePeakDbtp, settings);
        }

        // This caches each track's result at its cap gain, the loudest it may become.
        var loudest = new GroupResult?[tracks.Count];
        int[] candidates;
        do
        {
            if (aligned.Length == 0)
            {
                return plans;
            }
            // lowestUpper is the smallest dB-for-dB loudness estimate at cap gain. Only tracks
            // whose onset-gain estimate does not exceed it are measured at the cap. The loop
            // repeats while unmeasurable tracks drop out and change that minimum, and tracks
            // already measured are skipped.
            var lowestUpper = aligned.Min(i => originals[i].IntegratedLufs + capGains[i]);
            candidates = aligned.Where(i => originals[i].IntegratedLufs + capGains[i] - settings.MaxReductionDb <= lowestUpper).ToArray();
            Trace.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[GainPlanner] LUFS per track: measure at max reduction {candidates.Length} of {aligned.Length} track(s) [{string.Join(",", candidates)}]"));
            ForEachLongestFirst(tracks, candidates.Where(i => loudest[i] is null), options, i => loudest[i] = groups[i].Evaluate(capGains[i]));
        }
        while (LeaveOutUnmeasurable());

        // The first target is the quietest measured loudness at maximum reduction among the
        // candidates.
        var target = candidates.Min(i => loudest[i]!.Lufs);
        // Each round searches every remaining track against the target. If any track's cap
        // loudness is below it and not aligned, the target drops to the lowest such value and all
        // tracks are searched again, reusing their cached cap results.
        while (true)
        {
            Trace.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[GainPlanner] LUFS per track: aligned LUFS={target:F6}"));
            ForEachLongestFirst(tracks, aligned, options, i =>
            {
                var search = new LufsSearch(groups[i], originals[i].IntegratedLufs, onsetGains[i], capGains[i], target);
                var (found, loudestResult) = search.Run(loudest[i]);
                loudest[i] = loudestResult;
                if (found is not null)
                {
                    plans[i] = found.Tracks[0];
                }
            });
            // Run may have produced new cap results with non-finite LUFS, so those tracks are
            // dropped before the reachability check.
            LeaveOutUnmeasurable();
            var unreachable = aligned
                .Where(i => loudest[i] is { } cap && cap.Lufs < target && !IsAligned(cap.Lufs, target))
                .Select(i => loudest[i]!.Lufs)
                .DefaultIfEmpty(double.NaN)
                .Min();
            if (double.IsNaN(unreachable))
            {
                return plans;
            }
            Trace.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[GainPlanner] LUFS per track: skipped track cannot reach, LUFS at max reduction={unreachable:F6}"));
            target = unreachable;
        }

        // Moves tracks whose cap result has non-finite LUFS to true-peak-only plans and removes
        // them from aligned. It returns whether any were removed, which drives the do-while loop
        // above.
        bool LeaveOutUnmeasurable()
        {
            var unmeasurable = aligned.Where(i => loudest[i] is { } cap && !double.IsFinite(cap.Lufs)).ToArray();
            if (unmeasurable.Length == 0)
            {
                return false;
            }
            Trace.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[GainPlanner] LUFS per track: leave out track(s) unmeasurable at max reduction [{string.Join(",", unmeasurable)}]"));
            ForEachLongestFirst(tracks, unmeasurable, options, i => plans[i] = ToTruePeak(i, loudest[i]));
            aligned = aligned.Except(unmeasurable).ToArray();
            return true;
        }

        // The gain is never positive: it is min(0, cap gain). An existing evaluation at exactly
        // that gain is reused, and a result at gain 0 is marked Silent.
        TrackPlan ToTruePeak(int i, GroupResult? evaluated = null)
        {
            var peak = originals[i].TruePeakDbtp;
            if (!double.IsFinite(peak))
            {
                return groups[i].Evaluate(0).WithNote(PlanNote.Silent).Tracks[0];
            }
            var cap = Math.Min(0, MaxReductionGain(tracks[i], peak, settings));
            var result = (evaluated is not null && evaluated.GainDb == cap ? evaluated : groups[i].Evaluate(cap)).Tracks[0];
            return result.GainDb != 0 ? result : result with { Note = PlanNote.Silent };
        }
    }

    /// <summary>
    /// Every track gets gain = target - its original LUFS, so all measurable tracks share one
    /// output loudness. uppers holds each track's estimated loudness at its onset gain.
    /// </summary>
    private static TrackPlan[] SearchTruePeakPerTrack(IReadOnlyList<PlanTrack> tracks, PlanSettings settings, ParallelOptions options)
    {
        var ceiling = settings.CeilingDbtp;
        var single = new ParallelOptions { MaxDegreeOfParallelism = 1, CancellationToken = options.CancellationToken };
        var groups = tracks.Select(track => new Group([track], settings, single)).ToArray();
        var originals = tracks.Select(track => track.Original.GetResult()).ToArray();

        var all = Enumerable.Range(0, tracks.Count).ToArray();
        var aligned = all.Where(i => double.IsFinite(originals[i].IntegratedLufs) && double.IsFinite(originals[i].TruePeakDbtp)).ToArray();
        var skipped = all.Except(aligned).ToArray();
        var plans = new TrackPlan[tracks.Count];
        ForEachLongestFirst(tracks, skipped, options, i => plans[i] = Silenced(i));

        var uppers = new double[tracks.Count];
        foreach (var i in aligned)
        {
            uppers[i] = originals[i].IntegratedLufs + OnsetGain(tracks[i], originals[i].TruePeakDbtp, settings);
        }

        while (aligned.Length != 0)
        {
            // The starting target is the lowest onset loudness, which would put the
            // quietest-headroom track at its ceiling. It is then lowered until every track's peak
            // fits.
            var start = aligned.Min(i => uppers[i]);
            LowerUntilUnderCeiling(
                start,
                aligned.Max(i => QuantizationStepDb(tracks[i].OutputKind, ceiling)),
                target =>
                {
                    Trace.WriteLine(string.Create(CultureInfo.InvariantCulture, $"[GainPlanner] TP per track: aligned LUFS={target:F6}"));
                    ForEachLongestFirst(tracks, aligned, options, i => plans[i] = groups[i].Evaluate(target - originals[i].IntegratedLufs).Tracks[0]);
                    return aligned.Max(i => plans[i].PlannedTruePeakDbtp - ceiling);
                });

            // If the tracks that set the start measured non-finite LUFS, they are removed and the
            // search reruns from the next lowest start.
            var stuck = aligned.Where(i => uppers[i] == start && !double.IsFinite(plans[i].PlannedLufs)).ToArray();
            if (stuck.Length == 0)
            {
                break;
            }
            Trace.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[GainPlanner] TP per track: leave out track(s) unmeasurable at aligned LUFS [{string.Join(",", stuck)}]"));
            ForEachLongestFirst(tracks, stuck, options, i => plans[i] = Silenced(i));
            aligned = aligned.Except(stuck).ToArray();
        }

        return plans;

        // Starts at min(0, onset gain) and lowers until the track's own peak is under the ceiling.
        // A result at gain 0 is marked Silent.
        TrackPlan Silenced(int i)
        {
            var peak = originals[i].TruePeakDbtp;
            if (!double.IsFinite(peak))
            {
                return groups[i].Evaluate(0).WithNote(PlanNote.Silent).Tracks[0];
            }
            TrackPlan? plan = null;
            LowerUntilUnderCeiling(
                Math.Min(0, OnsetGain(tracks[i], peak, settings)),
                QuantizationStepDb(tracks[i].OutputKind, ceiling),
                gain =>
                {
                    plan = groups[i].Evaluate(gain).Tracks[0];
                    return plan.PlannedTruePeakDbtp - ceiling;
                });
            return plan!.GainDb != 0 ? plan : plan with { Note = PlanNote.Silent };
        }
    }

    /// <summary>
    /// overAt evaluates a gain and returns its excess over the ceiling in dB. Callers capture the
    /// evaluation in a closure. Each retry lowers by the excess, or by minimumStep when the excess
    /// is smaller, and the method throws after MaxGainSteps.
    /// </summary>
    private static double LowerUntilUnderCeiling(double start, double minimumStep, Func<double, double> overAt)
    {
        var gain = start;
        for (var attempt = 0; attempt < LevelPoiseConstants.Planning.MaxGainSteps; attempt++)
        {
            var over = overAt(gain);
            if (over <= 0)
            {
                return gain;
            }
            gain -= Math.Max(over, minimumStep);
        }
        throw new InvalidOperationException("TP が上限以下になる値が見つからなかった");
    }

    /// <summary>
    /// Gives the dB size of one output quantization step near the ceiling amplitude, as the ratio
    /// of ceiling plus step to ceiling.
    /// </summary>
    private static double QuantizationStepDb(SampleKind kind, double ceilingDbtp)
    {
        var ceiling = Decibels.ToGain(ceilingDbtp);
        return Decibels.FromGain((ceiling + OutputQuantizer.StepNear(kind, ceiling)) / ceiling);
    }

    /// <summary>
    /// Holds the shared gain, the per-track plans, the integrated LUFS across all tracks, and the
    /// highest planned true peak.
    /// </summary>
    private sealed record GroupResult(double GainDb, IReadOnlyList<TrackPlan> Tracks, double Lufs, double TruePeakDbtp)
    {
        public GroupResult WithNote(PlanNote note) =>
            this with { Tracks = Tracks.Select(t => t with { Note = note }).ToList() };
    }

    /// <summary>
    /// Evaluates its tracks together at one shared gain, with the tracks measured in parallel.
    /// </summary>
    private sealed class Group(IReadOnlyList<PlanTrack> tracks, PlanSettings settings, ParallelOptions options)
    {
        public IReadOnlyList<PlanTrack> Tracks => tracks;

        /// <summary>
        /// Each entry starts at the planning ceiling and is kept at the last value that passed, so
        /// later evaluations begin there. Each index is written only by its own track's evaluation.
        /// </summary>
        private readonly double[] _limiterCeilings =
            tracks.Select(t => PlanningCeilingDbtp(t.OutputKind, settings)).ToArray();

        public GroupResult Evaluate(double gainDb)
        {
            var results = new (TrackPlan Plan, LoudnessMeter Meter)[tracks.Count];
            // Each track measures separately. The meters are then combined into one integrated
            // loudness across the group.
            ForEachLongestFirst(tracks, Enumerable.Range(0, tracks.Count), options, i => results[i] = EvaluateTrack(i, gainDb));
            var plans = results.Select(r => r.Plan).ToList();
            var group = new GroupResult(
                gainDb,
                plans,
                LoudnessMeter.IntegratedLufsAcross(results.Select(r => r.Meter).ToList()),
                plans.Max(p => p.PlannedTruePeakDbtp));
            Trace.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"[GainPlanner] {tracks.Count} track(s) gain={gainDb:F6} LUFS={group.Lufs:F6} TP={group.TruePeakDbtp:F6} reduction={plans.Max(p => p.MaxReductionDb):F6}"));
            return group;
        }

        private (TrackPlan Plan, LoudnessMeter Meter) EvaluateTrack(int index, double gainDb)
        {
            var track = tracks[index];
            // True-peak mode measures gain alone, without a limiter.
            if (settings.Mode == NormalizeMode.TruePeak)
            {
                var meter = Measure(track, gainDb, null).Meter;
                return (ToPlan(gainDb, null, 0, meter), meter);
            }
            // The ceiling is compared against settings.CeilingDbtp. When it is exceeded, the
            // limiter ceiling drops by the excess or by at least one quantization step, for up to
            // MaxCeilingRetries + 1 attempts before throwing.
            var step = QuantizationStepDb(track.OutputKind, settings.CeilingDbtp);
            var limiterCeiling = _limiterCeilings[index];
            for (var attempt = 0; attempt <= LevelPoiseConstants.Planning.MaxCeilingRetries; attempt++)
            {
                var limiter = new LimiterSettings(limiterCeiling, settings.LookaheadMilliseconds, settings.ReleaseMilliseconds);
                var (meter, maxReduction) = Measure(track, gainDb, limiter);
                var over = meter.GetResult().TruePeakDbtp - settings.CeilingDbtp;
                if (over <= 0)
                {
                    _limiterCeilings[index] = limiterCeiling;
                    return (ToPlan(gainDb, limiter, maxReduction, meter), meter);
                }
                Trace.WriteLine(string.Create(CultureInfo.InvariantCulture,
                    $"[GainPlanner] retry {attempt + 1}: gain={gainDb:F6} limiterCeiling={limiterCeiling:F9} over={over:E3}"));
                limiterCeiling -= Math.Max(over, step);
            }
            throw new InvalidOperationException("リミッターの回し直しで TP が上限以下にならなかった");
        }

        private (LoudnessMeter Meter, double MaxReductionDb) Measure(PlanTrack track, double gainDb, LimiterSettings? limiter)
        {
            // The reader's MaxReductionDb is read inside the using scope, after the meter has
            // consumed it.
            using var reader = new ProcessedReader(track.Audio, gainDb, limiter);
            var meter = LoudnessMeasurement.Measure(reader, track.OutputKind, options.CancellationToken);
            return (meter, reader.MaxReductionDb);
        }

        private static TrackPlan ToPlan(double gainDb, LimiterSettings? limiter, double reduction, LoudnessMeter meter)
        {
            var result = meter.GetResult();
            // Note starts as null; callers set it with a with-expression when needed.
            return new TrackPlan(null, gainDb, limiter, reduction, result.IntegratedLufs, result.TruePeakDbtp);
        }
    }
}
