using System.IO;
using LevelPoise.Core;

namespace LevelPoise.App.Services;

/// <summary>
/// The error log: failures go here with their full exception detail.
/// </summary>
public static class ErrorLog
{
    /// <summary>
    /// Serializes the size check, the move and the append, so concurrent failures in this process
    /// neither interleave nor move the file mid-append.
    /// </summary>
    private static readonly Lock WriteGate = new();

    /// <summary>
    /// One failure, with its exception detail. <paramref name="subject"/> is the
    /// file or scope the failure concerns, when there is one.
    /// </summary>
    public static void Write(Exception exception, string? subject = null)
    {
        ArgumentNullException.ThrowIfNull(exception);

        Append(Entry(exception, subject));
    }

    /// <summary>
    /// One failure that has only a sentence about it.
    /// </summary>
    public static void WriteFailure(string subject, string reason)
        => Append(Entry(subject, reason));

    private static string Entry(Exception exception, string? subject)
        => Entry(subject, exception.ToString());

    /// <summary>
    /// Each entry is a timestamp line, an optional subject line, then the reason, followed by a
    /// blank line that separates entries.
    /// </summary>
    private static string Entry(string? subject, string reason)
        => $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
           $"{(subject is null ? string.Empty : subject + Environment.NewLine)}" +
           $"{reason}{Environment.NewLine}{Environment.NewLine}";

    /// <summary>
    /// Append to the error log, creating the folder when there is one. Everything
    /// is swallowed: the log exists to report problems, and the case that most
    /// needs reporting - the directory being unavailable - is exactly the one
    /// that would fail here too.
    /// </summary>
    private static void Append(string entry)
    {
        try
        {
            string path = LevelPoisePaths.ErrorLogFilePath;
            // Null or empty for a bare file name or a root, in which case there is no folder to
            // create.
            string? folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
            {
                Directory.CreateDirectory(folder);
            }

            using Lock.Scope scope = WriteGate.EnterScope();
            // This sits inside the lock, so another writer cannot append between the size check
            // and the move.
            MoveAsideIfTooLarge(path);
            File.AppendAllText(path, entry);
        }
        catch (Exception)
        {
            // Already inside an exception handler; there is nowhere left to report.
        }
    }

    /// <summary>
    /// Kept at one megabyte by moving it to the backup file, replacing the
    /// previous one. Checked before every write, so a log that crossed the cap
    /// is moved on the next write.
    /// </summary>
    private static void MoveAsideIfTooLarge(string path)
    {
        FileInfo file = new(path);
        // The cap is 1,048,576 bytes. A file just under it still takes the next entry, so the log
        // can exceed the cap by one entry.
        if (file.Exists && file.Length > AppConstants.ErrorLog.MaxBytes)
        {
            file.MoveTo(LevelPoisePaths.ErrorLogBackupFilePath, overwrite: true);
        }
    }
}
