/*
 * Keeps a per-process session log of start, step, exception and exit lines, and writes a separate
 * detailed crash file for each reported exception, both under the local application data folder.
 * Initialize must run first to choose the session log path; until it succeeds, every session line
 * is dropped. BeginOperation and Breadcrumb record what the app was doing, so Report can include
 * the current operation and last step. Every writing path swallows its own failures, so reporting
 * never raises a second fault.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Text;
using TalviRen.App.Services.Localization;

namespace TalviRen.App.Services.Diagnostics;

/// <summary>
/// Writes recoverable diagnostics for unexpected process-level failures.
/// </summary>
public static class ApplicationCrashReporter
{
    /// <summary>
    /// Serializes writes to both the session log and crash files across threads.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// AsyncLocal keeps the current operation per async flow: a value set inside an awaited method
    /// flows to its own continuations but does not flow back to the caller or to unrelated threads.
    /// </summary>
    private static readonly AsyncLocal<string?> CurrentOperationSlot = new();
    private static string? _sessionLogPath;
    /// <summary>
    /// Unlike the operation, the last breadcrumb is a single process-wide value shared by all
    /// threads.
    /// </summary>
    private static string? _lastBreadcrumb;

    public static string LogDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalviRen",
        "Logs",
        "Stability");

    public static string? SessionLogPath => _sessionLogPath;
    public static string? CurrentOperation => CurrentOperationSlot.Value;
    public static string? LastBreadcrumb => _lastBreadcrumb;

    public static void Initialize()
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // One file per launch, named with the local start time to the second and the process
            // id, so two instances started in the same second still get separate files.
            _sessionLogPath = Path.Combine(
                LogDirectory,
                $"session-{DateTime.Now:yyyyMMdd-HHmmss}-{Environment.ProcessId}.log");
            AppendSessionLine(
                $"START | Version={GetApplicationVersion()} | " +
                $"OS={RuntimeInformation.OSDescription} | " +
                $"Framework={RuntimeInformation.FrameworkDescription} | " +
                $"ProcessArch={RuntimeInformation.ProcessArchitecture} | " +
                $"64Bit={Environment.Is64BitProcess}");
        }
        catch
        {
            // Leaving the path null switches session logging off for the rest of the process
            // instead of failing startup.
            _sessionLogPath = null;
        }
    }

    /// <summary>
    /// Returns a scope whose disposal writes the END breadcrumb and restores the previous
    /// operation, so nested calls unwind in order: beginning B inside A and then disposing B makes
    /// A current again.
    /// </summary>
    public static IDisposable BeginOperation(string operation)
    {
        var previous = CurrentOperationSlot.Value;
        CurrentOperationSlot.Value = operation;
        Breadcrumb("BEGIN " + operation);
        return new OperationScope(previous, operation);
    }

    public static void Breadcrumb(string message)
    {
        try
        {
            // Stored before the write, so a later crash report still names this step even when the
            // session log is unavailable.
            _lastBreadcrumb = message;
            AppendSessionLine("STEP | " + message);
        }
        catch
        {
            // Breadcrumb logging must never affect production behaviour.
        }
    }

    /// <summary>
    /// Returns the crash file path, or null if anything fails while gathering details or writing;
    /// BuildUserMessage accepts either result.
    /// </summary>
    public static string? Report(Exception exception, string source, bool terminating)
    {
        try
        {
            Directory.CreateDirectory(LogDirectory);
            // Milliseconds in the name keep several reports within the same second from
            // overwriting each other.
            var path = Path.Combine(
                LogDirectory,
                $"crash-{DateTime.Now:yyyyMMdd-HHmmss-fff}-{Environment.ProcessId}.log");

            var builder = new StringBuilder();
            builder.AppendLine("TalviRen stability report");
            builder.AppendLine($"Time: {DateTimeOffset.Now:O}");
            builder.AppendLine($"Source: {source}");
            builder.AppendLine($"Terminating: {terminating}");
            builder.AppendLine($"Operation: {CurrentOperation ?? "(none)"}");
            builder.AppendLine($"Last breadcrumb: {_lastBreadcrumb ?? "(none)"}");
            builder.AppendLine($"Version: {GetApplicationVersion()}");
            builder.AppendLine($"OS: {RuntimeInformation.OSDescription}");
            builder.AppendLine($"Framework: {RuntimeInformation.FrameworkDescription}");
            builder.AppendLine($"Process architecture: {RuntimeInformation.ProcessArchitecture}");
            builder.AppendLine($"64-bit process: {Environment.Is64BitProcess}");
            // The working set is reported in bytes.
            builder.AppendLine($"Working set: {Process.GetCurrentProcess().WorkingSet64}");
            builder.AppendLine();
            builder.AppendLine("Exception:");
            builder.AppendLine(exception.ToString());

            // Crash files are written under the same lock as session lines, so concurrent reports
            // never write files at the same time.
            lock (SyncRoot)
            {
                File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
            }

            // Sanitize flattens the message so each EXCEPTION entry stays a single session log
            // line; the full exception text lives only in the crash file.
            AppendSessionLine(
                $"EXCEPTION | Source={source} | Terminating={terminating} | " +
                $"Type={exception.GetType().FullName} | Message={Sanitize(exception.Message)} | " +
                $"CrashLog={path}");
            return path;
        }
        catch
        {
            return null;
        }
    }

    public static void MarkCleanExit(int exitCode)
    {
        // A session log that ends without this EXIT line did not pass through a clean shutdown.
        AppendSessionLine($"EXIT | Code={exitCode} | Clean=True");
    }

    /// <summary>
    /// An out-of-memory condition, access violation or SEH exception indicates that the
    /// process is no longer reliable. All other unexpected dispatcher exceptions can be
    /// recovered by ending the failed operation and preserving the app shell.
    /// </summary>
    public static bool IsSafeToContinueAfterDispatcherException(Exception exception)
    {
        // Any exception other than these three returns true, including exceptions that wrap one of
        // them, because only the outer type is tested.
        return exception is not OutOfMemoryException
            and not AccessViolationException
            and not SEHException;
    }

    public static string BuildUserMessage(string? logPath)
    {
        var isEnglish = UiLanguageService.CurrentLanguage == UiLanguage.English;
        // When no crash file was written, the message points at the log folder instead.
        var location = string.IsNullOrWhiteSpace(logPath) ? LogDirectory : logPath;
        // English gets the first text; every other UI language gets the second.
        return isEnglish
            ? "TalviRen encountered an unexpected error. The error was recorded so it can be diagnosed.\n\n" +
              "Your current document has not been intentionally closed. Please save your work if possible.\n\n" +
              "Diagnostic log:\n" + location
            : "TalviRen vừa gặp một lỗi không mong muốn. Lỗi đã được ghi lại để có thể chẩn đoán.\n\n" +
              "Tài liệu hiện tại không bị chủ động đóng. Nếu có thể, hãy lưu công việc đang làm.\n\n" +
              "Nhật ký chẩn đoán:\n" + location;
    }

    private static void AppendSessionLine(string message)
    {
        try
        {
            // Read once into a local so the emptiness check and the write use the same value.
            var path = _sessionLogPath;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            lock (SyncRoot)
            {
                File.AppendAllText(path, DateTimeOffset.Now.ToString("O") + " | " + message + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // Never throw while reporting another fault.
        }
    }

    private static string GetApplicationVersion()
    {
        try
        {
            // Falls back to unknown when the assembly carries no version.
            return typeof(ApplicationCrashReporter).Assembly.GetName().Version?.ToString() ?? "unknown";
        }
        catch
        {
            return "unknown";
        }
    }

    private static string Sanitize(string? value)
    {
        return (value ?? string.Empty)
            .Replace("\r", " ", StringComparison.Ordinal)
            .Replace("\n", " ", StringComparison.Ordinal);
    }

    private sealed class OperationScope : IDisposable
    {
        private readonly string? _previous;
        private readonly string _operation;
        private bool _disposed;

        public OperationScope(string? previous, string operation)
        {
            _previous = previous;
            _operation = operation;
        }

        public void Dispose()
        {
            // Repeated disposal does nothing, so a second Dispose cannot overwrite an operation
            // begun later.
            if (_disposed)
            {
                return;
            }

            Breadcrumb("END " + _operation);
            // Restores the value captured when this scope began, not whatever operation is current
            // at disposal time.
            CurrentOperationSlot.Value = _previous;
            _disposed = true;
        }
    }
}
