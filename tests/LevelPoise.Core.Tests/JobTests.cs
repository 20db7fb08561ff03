/*
 * Tests the jobs end to end with the real ffmpeg and ffprobe. A TestAudio fixture makes source
 * files in its folder and loads them into SourceTrack objects. The tests then plan with
 * TestAudio.Plan, export with TrackExporter, and check the measurements, sample formats, tags and
 * the cleanup of decoded files. xUnit creates a new instance of the class for each test, so every
 * test gets its own fixture, which is disposed afterwards.
 */
using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;
using TagLib;
using File = System.IO.File;

namespace LevelPoise.Core.Tests;

/// <summary>The program's jobs: load and measure, plan, export.</summary>
public sealed class JobTests : IDisposable
{
    private readonly TestAudio _audio = new();

    public void Dispose() => _audio.Dispose();

    [Fact]
    public void LoadMeasuresLoudnessAndTruePeak()
    {
        var track = _audio.Load(_audio.Sine());

        Assert.Equal(new SourceInfo(AudioFormat.Wav, 48000, 2, 24, false), track.Audio.Source);
        Assert.Equal(-20.0, track.Measured.IntegratedLufs, 0.1);
        Assert.Equal(-20.0, track.Measured.TruePeakDbtp, 0.2);
        track.Dispose();
        // The track owns its decoded copy at Audio.Path, and disposing the track deletes that
        // copy.
        Assert.False(File.Exists(track.Audio.Path));
    }

    [Fact]
    public void FilesThatCannotBeTakenAreRefused()
    {
        // The AAC file is real audio that ffmpeg can read, but loading refuses it and reports the
        // codec name. The text file named .wav fails inside ffmpeg instead. Both kinds of error
        // count as a per-track failure for TrackFailure.Is.
        var aac = _audio.Make("aac.m4a", "sine=sample_rate=48000:duration=1", "-c:a", "aac");
        var text = Path.Combine(_audio.Folder, "text.wav");
        File.WriteAllText(text, "not audio");

        var unsupported = Assert.Throws<UnsupportedAudioException>(() => _audio.Load(aac));
        Assert.Equal("aac", unsupported.CodecName);
        var broken = Assert.Throws<FfmpegException>(() => _audio.Load(text));
        Assert.True(TrackFailure.Is(unsupported) && TrackFailure.Is(broken));
    }

    [Fact]
    public void DroppedFoldersGiveTheirTopLevelAudioFiles()
    {
        var folder = Path.Combine(_audio.Folder, "album");
        var empty = Path.Combine(_audio.Folder, "empty");
        // Only top-level files with an input extension count. a.WAV is taken whatever the case of
        // its extension, notes.txt is skipped, and sub/c.wav is not reached because subfolders are
        // not searched. The folder holding only cover.jpg is counted as a folder without tracks.
        foreach (var file in new[] { "album/a.WAV", "album/b.flac", "album/notes.txt", "album/sub/c.wav", "empty/cover.jpg" })
        {
            var path = Path.Combine(_audio.Folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, "");
        }
        var missing = Path.Combine(_audio.Folder, "missing.wav");

        // A path that does not exist is passed through as a file. The results are sorted before
        // comparing, because the order Expand returns them in is not part of the rule.
        var dropped = DroppedPaths.Expand([folder, empty, missing], AudioFormats.InputExtensions);

        Assert.Equal(
            [Path.Combine(folder, "a.WAV"), Path.Combine(folder, "b.flac"), missing],
            dropped.Files.Order(StringComparer.Ordinal));
        Assert.Equal(1, dropped.FoldersWithoutTracks);
    }

    /// <summary>
    /// Gives the planner tracks that differ in signal, loudness and sample rate, including a quiet
    /// 16-bit 44.1 kHz FLAC.
    /// </summary>
    private SourceTrack[] ThreeTracks() =>
    [
        _audio.Load(_audio.Pink()),
        _audio.Load(_audio.Sine()),
        _audio.Load(_audio.Make("quiet.flac", "anoisesrc=amplitude=0.05:sample_rate=44100:duration=3:seed=3", "-sample_fmt", "s16")),
    ];

    [Fact]
    public void LufsAlbumPlansOneGainWithinTheLimiterBounds()
    {
        var settings = TestAudio.Settings(NormalizeMode.Lufs, MatchScope.Album);

        var plan = TestAudio.Plan(settings, AudioFormat.Flac, ThreeTracks());

        Assert.Single(plan.Tracks.Select(track => track.GainDb).Distinct());
        Assert.All(plan.Tracks, track => Assert.True(track.PlannedTruePeakDbtp <= settings.CeilingDbtp));
        // The lower bound of 0.5 dB proves the limiter really works on some track. The upper bound
        // allows 0.05 dB over the configured maximum reduction.
        Assert.InRange(plan.Tracks.Max(track => track.MaxReductionDb), 0.5, settings.MaxReductionDb + 0.05);
        Assert.NotNull(plan.Album);
    }

    [Fact]
    public void LufsPerTrackAlignsTheLoudness()
    {
        var settings = TestAudio.Settings(NormalizeMode.Lufs, MatchScope.PerTrack);

        var plan = TestAudio.Plan(settings, AudioFormat.Flac, ThreeTracks());

        // Loudness is compared after rounding to one decimal, so small remaining differences
        // between tracks pass.
        Assert.Single(plan.Tracks.Select(track => track.PlannedLufs.ToString("0.0")).Distinct());
        Assert.All(plan.Tracks, track => Assert.True(track.PlannedTruePeakDbtp <= settings.CeilingDbtp));
        Assert.Null(plan.Album);
    }

    [Theory]
    [InlineData(MatchScope.Album)]
    [InlineData(MatchScope.PerTrack)]
    public void TruePeakModeRaisesTheLoudestPeakToTheCeilingWithoutLimiter(MatchScope scope)
    {
        var settings = TestAudio.Settings(NormalizeMode.TruePeak, scope);

        var plan = TestAudio.Plan(settings, AudioFormat.Flac, ThreeTracks());

        Assert.All(plan.Tracks, track => Assert.Null(track.Limiter));
        // The loudest planned peak must land within 0.1 dB below the ceiling, not just anywhere
        // under it.
        Assert.InRange(plan.Tracks.Max(track => track.PlannedTruePeakDbtp), settings.CeilingDbtp - 0.1, settings.CeilingDbtp);
    }

    [Fact]
    public void SilentTrackKeepsItsLevel()
    {
        var silent = _audio.Load(_audio.Make("silent.wav", "anullsrc=sample_rate=48000:channel_layout=stereo", "-t", "2", "-c:a", "pcm_s16le"));

        var plan = TestAudio.Plan(TestAudio.Settings(NormalizeMode.Lufs, MatchScope.PerTrack), AudioFormat.Wav, silent, _audio.Load(_audio.Sine()));

        // The silent track is left at 0 dB gain and marked Silent, while the audible track beside
        // it gets no note.
        Assert.Equal((PlanNote.Silent, 0.0), (plan.Tracks[0].Note!.Value, plan.Tracks[0].GainDb));
        Assert.Null(plan.Tracks[1].Note);
    }

    [Theory]
    [InlineData(AudioFormat.Wav)]
    [InlineData(AudioFormat.Flac)]
    [InlineData(AudioFormat.Alac)]
    public void ExportWritesThePlannedTrackWithItsTags(AudioFormat format)
    {
        // Samples are stored in 32-bit words but marked as 24-bit, so the output sample kind
        // expected below is Int24.
        var source = _audio.Make("pink.flac", TestAudio.PinkNoise,
            "-ac", "2", "-sample_fmt", "s32", "-bits_per_raw_sample", "24");
        var cover = _audio.Make("cover.png", "color=c=red:s=8x8", "-frames:v", "1");
        using (var tagged = TagLib.File.Create(source))
        {
            tagged.Tag.Title = "Title";
            tagged.Tag.Performers = ["Artist"];
            tagged.Tag.Album = "Album";
            tagged.Tag.Track = 3;
            tagged.Tag.Pictures = [new Picture(cover) { Type = PictureType.FrontCover }];
            tagged.Save();
        }
        var track = _audio.Load(source);
        var settings = TestAudio.Settings(NormalizeMode.Lufs, MatchScope.Album);
        var plan = TestAudio.Plan(settings, format, track).Tracks[0];
        // The output path is taken before export. Once the export has written that file, the same
        // call at the end returns a numbered name ending in _2.
        var output = TrackExporter.AssignOutputPaths([source], _audio.Folder, format)[0];

        var result = TrackExporter.Export(TestAudio.Ffmpeg, TestAudio.Ffprobe, track, plan, format, output, _audio.Workspace, CancellationToken.None);

        var written = AudioProbe.Probe(TestAudio.Ffprobe, output, CancellationToken.None);
        Assert.Equal(format, written.Format);
        Assert.Equal((SampleKind.Int24, 24, false), (AudioFormats.OutputKind(track.Audio.Source, format), written.BitsPerSample, written.IsFloat));
        // Loudness measured again on the exported file must be within 0.05 LU of what the plan
        // predicted.
        Assert.Equal(plan.PlannedLufs, result.Measured.IntegratedLufs, 0.05);
        Assert.True(result.Measured.TruePeakDbtp <= settings.CeilingDbtp);
        Assert.Null(result.TagError);
        using (var exported = TagLib.File.Create(output))
        {
            Assert.Equal(("Title", "Artist", "Album", 3u), (exported.Tag.Title, exported.Tag.FirstPerformer, exported.Tag.Album, exported.Tag.Track));
            Assert.Equal(File.ReadAllBytes(cover), exported.Tag.Pictures.Single().Data.Data);
        }
        Assert.EndsWith("pink_normalized_2" + AudioFormats.OutputExtension(format),
            TrackExporter.AssignOutputPaths([source], _audio.Folder, format)[0]);
    }

    [Fact]
    public void CancelledLoadLeavesNoDecodedFile()
    {
        // Five minutes of audio keeps decoding going long enough for the watcher to cancel partway
        // through.
        var source = _audio.Make("long.flac", "sine=sample_rate=48000:duration=300");
        using var cancellation = new CancellationTokenSource();
        var watcher = Task.Run(() =>
        {
            // Cancels as soon as decoding has begun to write its file.
            while (!Directory.EnumerateFiles(_audio.Workspace.Directory).Any())
            {
                Thread.Yield();
            }
            cancellation.Cancel();
        });

        Assert.ThrowsAny<OperationCanceledException>(() =>
            SourceTrack.Load(TestAudio.Ffmpeg, TestAudio.Ffprobe, source, _audio.Workspace, new SourceFilePrefetcher(), cancellation.Token));

        // The watcher has finished, so the exception came from its cancel during decoding, and the
        // partly written file was removed afterwards.
        Assert.True(watcher.IsCompleted);
        Assert.Empty(Directory.EnumerateFiles(_audio.Workspace.Directory));
    }
}
