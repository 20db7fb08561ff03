namespace LevelPoise.App.ViewModels;

/// <summary>
/// 一行の書き出し結果。
/// </summary>
public enum ExportStatus
{
    /// <summary>
    /// 書き出した。
    /// </summary>
    Written,

    /// <summary>
    /// 書き出しに失敗した。
    /// </summary>
    Failed,

    /// <summary>
    /// 操作で取りやめた。
    /// </summary>
    Canceled
}
