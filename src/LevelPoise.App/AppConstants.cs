using System.Windows.Input;
using LevelPoise.Core.Audio;
using LevelPoise.Core.Planning;

namespace LevelPoise.App;

/// <summary>
/// 画面と組み立てで使う定数。
/// 数値リテラルを呼び出し側へ散らさず、意味のある名前へ寄せる。
/// </summary>
public static class AppConstants
{
    /// <summary>
    /// 設定とスライダーの許容範囲と既定値。
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// 入力できる最大低減量の下限。
        /// </summary>
        public const double MaxReductionDbMin = 0.1;

        /// <summary>
        /// 入力できる最大低減量の上限。
        /// </summary>
        public const double MaxReductionDbMax = 10.0;

        /// <summary>
        /// 最大低減量の既定値。
        /// </summary>
        public const double MaxReductionDbDefault = 3.0;

        /// <summary>
        /// 入力できる天井値の下限。
        /// </summary>
        public const double CeilingDbtpMin = -3.0;

        /// <summary>
        /// 入力できる天井値の上限。
        /// </summary>
        public const double CeilingDbtpMax = 0.0;

        /// <summary>
        /// 天井値の既定値。
        /// </summary>
        public const double CeilingDbtpDefault = -0.1;

        /// <summary>
        /// 入力できる先読み時間の下限。
        /// </summary>
        public const double LookaheadMillisecondsMin = 0.1;

        /// <summary>
        /// 入力できる先読み時間の上限。
        /// </summary>
        public const double LookaheadMillisecondsMax = 20.0;

        /// <summary>
        /// 先読み時間の既定値。
        /// </summary>
        public const double LookaheadMillisecondsDefault = 10.0;

        /// <summary>
        /// スライダー1目盛りの刻み。
        /// </summary>
        public const double SliderStep = 0.1;

        /// <summary>
        /// 値表示に使う小数点以下桁数。
        /// </summary>
        public const int SliderDecimals = 1;

        /// <summary>
        /// リリース時間の既定値。
        /// </summary>
        public const double ReleaseMillisecondsDefault = 50.0;

        /// <summary>
        /// リリースのスライダー刻み (目盛り一覧の位置単位)。
        /// </summary>
        public const double ReleaseIndexStep = 1.0;

        /// <summary>
        /// 起動直後の補正基準。
        /// </summary>
        public const NormalizeMode DefaultMode = NormalizeMode.Lufs;

        /// <summary>
        /// 起動直後の集計単位。
        /// </summary>
        public const MatchScope DefaultScope = MatchScope.Album;

        /// <summary>
        /// 起動直後の出力形式。
        /// </summary>
        public const AudioFormat DefaultOutputFormat = AudioFormat.Flac;

        /// <summary>
        /// リリース設定の目盛り。
        /// </summary>
        public static readonly IReadOnlyList<double> ReleaseMillisecondsChoices =
        [
            1.0, 1.2, 1.5, 2.0, 2.5, 3.0,
            4.0, 5.0, 6.0, 8.0, 10.0, 12.0,
            15.0, 20.0, 25.0, 30.0, 40.0, 50.0,
            60.0, 80.0, 100.0, 120.0, 150.0, 200.0,
            250.0, 300.0, 400.0, 500.0, 600.0, 800.0,
            1000.0
        ];
    }

    /// <summary>
    /// バージョン情報ダイアログに出す外部実行環境の確認条件。
    /// </summary>
    public static class About
    {
        /// <summary>
        /// 持ち込みFFmpegの版を読み取り終わるまで待つ時間。
        /// </summary>
        public static readonly TimeSpan FfmpegVersionTimeout = TimeSpan.FromSeconds(5);

        /// <summary>
        /// .NETが実行環境バージョンへ付け足す接尾部分の始まり。
        /// ビルドハッシュなどの接尾辞を捨てて版番号だけを読むために使う。
        /// </summary>
        public static readonly char[] RuntimeVersionSuffixStarts = ['-', '+'];
    }

    /// <summary>
    /// デバッグ用の補助ログの文字列。
    /// </summary>
    public static class DebugLog
    {
        /// <summary>
        /// 起動した日時の書式。
        /// </summary>
        public const string StartedFormat = "yyyy-MM-dd HH:mm:ss zzz";
    }

    /// <summary>
    /// 自前で取り回す <c>error.log</c> の仕様。
    /// </summary>
    public static class ErrorLog
    {
        /// <summary>
        /// 各行に付ける時刻の書式。
        /// </summary>
        public const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// <c>error.log</c> の大きさの上限 (1 MiB)。
        /// </summary>
        public const long MaxBytes = 1048576;
    }

    /// <summary>
    /// 窓のアイコンに使う資産。
    /// </summary>
    public static class Icon
    {
        /// <summary>
        /// パックURIの書式。アセンブリ名を埋める。
        /// </summary>
        public const string PathFormat = "/{0};component/Assets/LevelPoise.ico";

        /// <summary>
        /// アイコンの一辺の大きさ。
        /// </summary>
        public const int ScreenFrameSide = 128;
    }

    /// <summary>
    /// Key that removes the selected rows, and the key name shown in the usage text. The name is a
    /// separate literal, not derived from the key, so changing RemoveSelected to another key also
    /// needs RemoveSelectedText changed to match. Otherwise the usage text names a key that no
    /// longer does anything.
    /// </summary>
    public static class Keys
    {
        /// <summary>
        /// 選択行を外すキー。
        /// </summary>
        public const Key RemoveSelected = Key.Delete;

        /// <summary>
        /// 操作説明に出すキー名。
        /// </summary>
        public const string RemoveSelectedText = "Delete";
    }

    /// <summary>
    /// 表示言語。日本語と英語を扱う。
    /// </summary>
    public static class Language
    {
        /// <summary>
        /// 設定ファイルへ残す日本語の文化コード。
        /// </summary>
        public const string Japanese = "ja-JP";

        /// <summary>
        /// 設定ファイルへ残す英語の文化コード。
        /// </summary>
        public const string English = "en-US";

        /// <summary>
        /// 日本語の2文字の言語コード。
        /// </summary>
        public const string JapaneseLanguageCode = "ja";

        /// <summary>
        /// 既定の文化コード。
        /// </summary>
        public const string Initial = Japanese;

        /// <summary>
        /// 日本語の自称。
        /// </summary>
        public const string JapaneseName = "日本語";

        /// <summary>
        /// 英語の自称。
        /// </summary>
        public const string EnglishName = "English";

        /// <summary>
        /// 語句資産のパック名の書式。アセンブリ名と文化コードを埋める。
        /// </summary>
        public const string StringsPathFormat = "/{0};component/Localization/Strings.{1}.xaml";

        /// <summary>
        /// 語句資産のパスを見分ける目印。
        /// </summary>
        public const string StringsPathMarker = "Localization/Strings.";

        /// <summary>
        /// 訳の無いキーを見つけたときに出す形。
        /// 空欄にせず、どこを足せばよいか分かるようにする。
        /// </summary>
        public const string MissingKeyFormat = "[{0}]";
    }

    /// <summary>
    /// バージョン情報ダイアログのリンク先。
    /// </summary>
    public static class Links
    {
        /// <summary>
        /// 配布元の公開ページ。
        /// </summary>
        public const string SiteUrl = "https://zaltalor.info/";

        /// <summary>
        /// 使い方の説明。
        /// </summary>
        public const string ReadMeUrl = "https://zaltalor.info/software/LevelPoise_ReadMe.html";
    }

    /// <summary>
    /// 作業窓の初期サイズと最小サイズ。
    /// </summary>
    public static class MainWindow
    {
        /// <summary>
        /// 標準の幅。
        /// </summary>
        public const double Width = 1180;

        /// <summary>
        /// 標準の高さ。
        /// </summary>
        public const double Height = 720;

        /// <summary>
        /// 横方向の最小サイズ。
        /// </summary>
        public const double MinWidth = 800;

        /// <summary>
        /// 縦方向の最小サイズ。
        /// </summary>
        public const double MinHeight = 520;
    }

    /// <summary>
    /// ファイルを開くダイアログに出す絞り込みの文字列。
    /// </summary>
    public static class Opening
    {
        /// <summary>
        /// 全ファイルの絞り込みに使うパターン。
        /// </summary>
        public const string AllFilesPattern = "*.*";

        /// <summary>
        /// ワイルドカード文字。
        /// </summary>
        public const string FilterWildcard = "*";

        /// <summary>
        /// 絞り込みに出す形。名前 (パターン) の順に並べる。
        /// </summary>
        public const string FilterLabelFormat = "{0} ({1})";

        /// <summary>
        /// パターンを並べる区切り。
        /// </summary>
        public const string FilterPatternSeparator = ";";

        /// <summary>
        /// 絞り込みの名前とパターンを並べる区切り。
        /// </summary>
        public const string FilterSeparator = "|";
    }

    /// <summary>
    /// 結果のCSVファイルのファイル名と項目の書式。
    /// </summary>
    public static class ResultCsv
    {
        /// <summary>
        /// ファイル名を作る書式。
        /// </summary>
        public const string FileNameFormat = "LevelPoise_{0:yyyyMMdd_HHmmss}.csv";

        /// <summary>
        /// 項目の区切り。
        /// </summary>
        public const string Separator = ",";

        /// <summary>
        /// 項目をくくる引用符。
        /// </summary>
        public const string Quote = "\"";
    }

    /// <summary>
    /// 表や画面で使う記号と書式。
    /// </summary>
    public static class Symbols
    {
        /// <summary>
        /// WAV形式の表示名。
        /// </summary>
        public const string WavName = "WAV";

        /// <summary>
        /// FLAC形式の表示名。
        /// </summary>
        public const string FlacName = "FLAC";

        /// <summary>
        /// ALAC形式の表示名。
        /// </summary>
        public const string AlacName = "ALAC";

        /// <summary>
        /// DSD形式の表示名。
        /// </summary>
        public const string DsdName = "DSD";

        /// <summary>
        /// ラウドネスの書式。
        /// </summary>
        public const string LoudnessFormat = "0.0";

        /// <summary>
        /// 正の値に符号を付けず、ゼロは符号無しにする値の書式。
        /// </summary>
        public const string UnsignedGainFormat = "0.0;-0.0;0.0";

        /// <summary>
        /// ゲインの書式。正の値には + を付ける。
        /// </summary>
        public const string GainFormat = "+0.0;-0.0;0.0";

        /// <summary>
        /// 無音のラウドネスの表し方。
        /// </summary>
        public const string NegativeInfinity = "-∞";

        /// <summary>
        /// 天井値の表し方。
        /// </summary>
        public const string DbtpValueFormat = "{0:0.0} dBTP";

        /// <summary>
        /// 最大低減量の表し方。
        /// </summary>
        public const string MaxReductionValueFormat = "{0:0.0} dB";

        /// <summary>
        /// 先読みの表し方。小数点第一位までの値なので桁数を固定する。
        /// </summary>
        public const string LookaheadValueFormat = "{0:0.0} ms";

        /// <summary>
        /// リリースの表し方。目盛りの値を崩さない書式を使う。
        /// </summary>
        public const string ReleaseValueFormat = "{0:0.#} ms";

        /// <summary>
        /// CSVの先読み項目。小数点第一位までの値なので桁数を固定する。
        /// </summary>
        public const string LookaheadFormat = "0.0";

        /// <summary>
        /// CSVのリリース項目。目盛りの値をそのまま書く。
        /// </summary>
        public const string ReleaseFormat = "0.#";

        /// <summary>
        /// 整数PCM形式の表し方。
        /// </summary>
        public const string PcmFormatFormat = "{0} {1}bit {2:0.#}kHz";

        /// <summary>
        /// 浮動小数点サンプル形式の表し方。
        /// </summary>
        public const string FloatFormatFormat = "{0} {1}bit float {2:0.#}kHz";

        /// <summary>
        /// DSD形式の表し方。
        /// </summary>
        public const string DsdFormatFormat = "{0}{1}";

        /// <summary>
        /// キロヘルツへの換算値。
        /// </summary>
        public const double HertzPerKilohertz = 1000;

        /// <summary>
        /// DSDサンプル率の基準となるサンプル率。
        /// </summary>
        public const int DsdBaseSampleRate = 44100;
    }
}
