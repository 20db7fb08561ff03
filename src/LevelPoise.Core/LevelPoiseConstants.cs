namespace LevelPoise.Core;

/// <summary>
/// Project-wide constant values that must stay identical across the pipeline.
/// </summary>
public static class LevelPoiseConstants
{
    /// <summary>Constants for the ffmpeg external process.</summary>
    public static class Ffmpeg
    {
        public const string FfmpegFileName = "ffmpeg.exe";
        public const string FfprobeFileName = "ffprobe.exe";

        /// <summary>
        /// ffmpeg's -loglevel value; error limits its stderr to errors.
        /// </summary>
        public const string LogLevel = "error";
        public const string VersionOption = "-version";
        /// <summary>
        /// The trailing space is part of the prefix matched at the start of the version line.
        /// </summary>
        public const string VersionLinePrefix = "ffmpeg version ";

        /// <summary>Selects the first audio stream.</summary>
        public const string FirstAudioStreamSelector = "a:0";

        /// <summary>Maps the first audio stream of the first input.</summary>
        public const string FirstAudioStreamMap = "0:a:0";

        /// <summary>ffmpeg raw-output sample format and codec spellings; these are explicit wire names, not localized UI text.</summary>
        public const string RawFloatFormat = "f32le";
        /// <summary>
        /// The raw codec must stay the pcm_ spelling of RawFloatFormat, so both describe the same
        /// little-endian 32-bit float samples.
        /// </summary>
        public const string RawFloatCodec = "pcm_f32le";
        public const string FlacCodec = "flac";
        public const string AlacCodec = "alac";
        public const string PcmCodecPrefix = "pcm_";
        public const string DsdCodecPrefix = "dsd_";

        /// <summary>Float ffmpeg sample formats.</summary>
        public static readonly IReadOnlyList<string> FloatSampleFormats =
        [
            "flt", "fltp", "dbl", "dblp",
        ];
    }

    /// <summary>Exact display spellings shared by every frontend.</summary>
    public static class Display
    {
        /// <summary>One decimal place.</summary>
        public const string LoudnessFormat = "0.0";
    }

    /// <summary>TPDF dither generator constants.</summary>
    public static class Dither
    {
        /// <summary>Triangular dither amplitude in integer steps.</summary>
        public const double AmplitudeSteps = 1.0;

        /// <summary>Seed used for reproducible dither noise.</summary>
        public const ulong Seed = 5504936297511284585UL;
    }

    /// <summary>DSD rendering constants.</summary>
    public static class Dsd
    {
        /// <summary>The PCM sample rate DSD is decoded to.</summary>
        public const int DecodedSampleRate = 176400;
    }

    /// <summary>Audio container extensions.</summary>
    public static class Extensions
    {
        public const string Wav = ".wav";
        public const string Flac = ".flac";
        /// <summary>
        /// ALAC is written into an MPEG-4 audio container, hence .m4a.
        /// </summary>
        public const string Alac = ".m4a";
        public const string Dsd = ".dsf";
    }

    /// <summary>Output filename constants.</summary>
    public static class Output
    {
        public const string Suffix = "_normalized";
        /// <summary>
        /// {0} is the suffixed base name and {1} the number, so a_normalized and 2 give
        /// a_normalized_2.
        /// </summary>
        public const string NumberedFormat = "{0}_{1}";
        /// <summary>The first number appended when an output name is already taken.</summary>
        public const int FirstNumber = 2;
    }

    /// <summary>Bit depths produced by ffmpeg decode and encode.</summary>
    public static class Pcm
    {
        public const int Bits16 = 16;
        public const int Bits24 = 24;
        public const int Bits32 = 32;
    }

    /// <summary>Planner convergence constants.</summary>
    public static class Planning
    {
        public const double LufsTolerance = 0.01;
        public const int FloatRoundingsPerSample = 3;
        public const int MaxGainSteps = 40;
        public const int MaxCeilingRetries = 10;
    }

    /// <summary>AppData and settings/log file names.</summary>
    public static class Storage
    {
        public const string AppFolderName = "LevelPoise";
        public const string SettingsFileName = "settings.json";
        public const string ErrorLogFileName = "errors.log";
        public const string ErrorLogBackupFileName = "errors.old.log";
        public const string DebugLogFileName = "debug.log";
        public const string DebugLogBackupFileName = "debug.old.log";
    }

    /// <summary>Streaming buffer sizes and bounds.</summary>
    public static class Streaming
    {
        public const int ChunkSamples = 65536;
        /// <summary>
        /// 4 * 1024 * 1024 is 4,194,304 bytes.
        /// </summary>
        public const int PrefetchBufferBytes = 4 * 1024 * 1024;
        public const int MeasureQueueChunks = 4;
    }

    /// <summary>ffmpeg thread count constants.</summary>
    public static class Threads
    {
        public const int MinThreads = 1;
        public const int MaxThreadsListedAll = 8;
        public const int ThreadOptionStep = 4;
    }

    /// <summary>Temporary workspace constants.</summary>
    public static class Workspace
    {
        public const string TempFolderName = "LevelPoise";
        /// <summary>
        /// Keep equal to the underscore between the two fields of SessionFolderFormat.
        /// </summary>
        public const string SessionFolderSeparator = "_";
        public const string SessionFolderFormat = "{0}_{1:N}";
        public const string DecodedExtension = ".f32";
    }
}
