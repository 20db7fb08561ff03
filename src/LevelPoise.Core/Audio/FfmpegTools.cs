/*
 * Locates the ffmpeg and ffprobe executables and runs them as child processes with redirected
 * pipes. Run builds the start info. RunStarted then feeds stdin and consumes stdout on pool
 * threads while stderr is collected in the background, waits for exit, and turns failures into
 * exceptions. RunForText and ReadVersion are built on Run. A cancellation token kills the child.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;

namespace LevelPoise.Core.Audio;

public sealed class FfmpegException(string message) : Exception(message);

public static class FfmpegTools
{
    public static string? FindFfmpeg() => Find("ffmpeg.exe");
    public static string? FindFfprobe() => Find("ffprobe.exe");

    private static string? Find(string fileName)
    {
        // The copy next to the application wins over PATH. PATH entries are tried in order with
        // surrounding quotes stripped, and the first existing file is returned, or null.
        var beside = Path.Combine(AppContext.BaseDirectory, fileName);
        if (File.Exists(beside))
        {
            return beside;
        }

        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        return path
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(directory => Path.Combine(directory.Trim('"'), fileName))
            .FirstOrDefault(File.Exists);
    }

    public static string? ReadVersion(string ffmpeg, CancellationToken cancellationToken)
    {
        var first = RunForText(ffmpeg, ["-version"], cancellationToken)
            .Split('\n', 2)[0].Trim();
        const string prefix = "ffmpeg version ";
        if (!first.StartsWith(prefix, StringComparison.Ordinal))
        {
            return null;
        }

        var rest = first[prefix.Length..];
        var end = rest.IndexOf(' ');
        var version = end < 0 ? rest : rest[..end];
        return version.Length > 0 ? version : null;
    }

    public static string RunForText(string exe, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        var text = string.Empty;
        Run(exe, arguments, null, stdout =>
        {
            // leaveOpen keeps the stdout stream usable, because ReadStdout drains whatever remains
            // after this callback returns.
            using var reader = new StreamReader(stdout, Encoding.UTF8, leaveOpen: true);
            text = reader.ReadToEnd();
        }, cancellationToken);
        return text;
    }

    public static void Run(
        string exe,
        IEnumerable<string> arguments,
        Action<Stream>? stdin,
        Action<Stream>? stdout,
        CancellationToken cancellationToken)
    {
        var info = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = stdin is not null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardErrorEncoding = Encoding.UTF8
        };
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        // An inherited FFREPORT would make the tool write report files. Disabling colour keeps
        // terminal escape codes out of the stderr text that becomes exception messages.
        info.Environment.Remove("FFREPORT");
        info.Environment["AV_LOG_FORCE_NOCOLOR"] = "1";

        Process process;
        try
        {
            process = Process.Start(info) ?? throw new FfmpegException(exe);
        }
        catch (System.ComponentModel.Win32Exception exception)
        {
            throw new FfmpegException(exe + ": " + exception.Message);
        }

        using (process)
        {
            RunStarted(process, stdin, stdout, cancellationToken);
        }
    }

    private static void RunStarted(
        Process process,
        Action<Stream>? stdin,
        Action<Stream>? stdout,
        CancellationToken cancellationToken)
    {
        // Cancelling kills the child, which ends WaitForExit and the pipe tasks. The registration
        // is disposed when this method returns.
        using var registration = cancellationToken.Register(() => Kill(process));

        // Stderr is read from the start, so the child never blocks on a full stderr pipe while
        // stdout and stdin are serviced.
        var errorTask = process.StandardError.ReadToEndAsync(CancellationToken.None);
        var outputTask = Task.Run(() => ReadStdout(process, stdout), CancellationToken.None);
        var inputTask = stdin is null
            ? Task.CompletedTask
            : Task.Run(() => WriteStdin(process, stdin), CancellationToken.None);

        process.WaitForExit();
        AggregateException? pipeFailure = null;
        try
        {
            Task.WaitAll([outputTask, inputTask]);
        }
        catch (AggregateException exception)
        {
            pipeFailure = exception;
        }

        var errorText = errorTask.GetAwaiter().GetResult().Trim();
        // Cancellation is checked before the exit code, so a killed run reports
        // OperationCanceledException rather than a tool error.
        cancellationToken.ThrowIfCancellationRequested();

        // A broken pipe only means the reader stopped early
        if (process.ExitCode != 0 && errorText.Length > 0)
        {
            throw new FfmpegException(errorText);
        }
        // The pipe failure is rethrown with its original stack, using only the first inner
        // exception. A nonzero exit with empty stderr reports just the code, e.g. "1".
        if (pipeFailure is not null)
        {
            ExceptionDispatchInfo.Capture(pipeFailure.InnerExceptions[0]).Throw();
        }
        if (process.ExitCode != 0)
        {
            throw new FfmpegException(process.ExitCode.ToString(CultureInfo.InvariantCulture));
        }
    }

    private static void ReadStdout(Process process, Action<Stream>? stdout)
    {
        var source = process.StandardOutput.BaseStream;
        try
        {
            stdout?.Invoke(source);
        }
        catch
        {
            // Killing the child when the callback fails lets WaitForExit return instead of waiting
            // on a tool blocked on the abandoned pipe.
            Kill(process);
            throw;
        }
        // Output the callback left unread is discarded so the child can finish writing and exit.
        // With a null callback, all output is discarded.
        source.CopyTo(Stream.Null);
    }

    private static void WriteStdin(Process process, Action<Stream> stdin)
    {
        var sink = process.StandardInput.BaseStream;
        try
        {
            stdin(sink);
        }
        catch
        {
            Kill(process);
            throw;
        }
        finally
        {
            // Closing stdin signals end of input to the child, including after the callback fails.
            sink.Close();
        }
    }

    private static void Kill(Process process)
    {
        try
        {
            // Kill can run after the process has exited, or twice from a callback and
            // cancellation. These two exception types are ignored so those cases add no second
            // failure.
            process.Kill();
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
