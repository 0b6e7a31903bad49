using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Globalization;
using LanteRa.Core;
using LanteRa.Settings;

namespace LanteRa;

public partial class App : Application
{
    // Path of the loudness log. Truncated once at startup.
    public static string LoudnessLogPath { get; } =
        Path.Combine(Path.GetTempPath(), "lantera_loudness_log.txt");

    // Informational version embedded by the build. Falls back to the
    // AssemblyVersion when no informational version is present.
    public static string GetAppVersion()
    {
        var asm = typeof(App).Assembly;
        var info = asm.GetCustomAttributes(false)
            .OfType<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault();
        // Falls back to "?" when neither version attribute is present.
        return info?.InformationalVersion ?? asm.GetName().Version?.ToString() ?? "?";
    }

    private const string NoGitHashLabel = "no-git";

    public static string GetGitHash() =>
        typeof(App).Assembly
            .GetCustomAttributes(false)
            .OfType<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "GitHash")
            ?.Value?.Trim() ?? string.Empty;

    /// <summary>
    /// GetGitHash trims, so a whitespace-only value also shows as "no-git".
    /// </summary>
    public static string GetGitHashForDiagnostics() =>
        string.IsNullOrEmpty(GetGitHash()) ? NoGitHashLabel : GetGitHash();

    // Populated in OnStartup when LanteRa is launched with an existing file
    // path as a CLI argument (Explorer "Open with..." convention).
    public static string? StartupFilePath { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The base call runs first; WPF loads the StartupUri window only after OnStartup returns,
        // so StartupFilePath is already set when MainWindow is built.
        base.OnStartup(e);

        // File-based Trace listener in %TEMP%\lantera_debug.log; any prior
        // log is shifted to .prev first.
        SetupDebugLog();
        // Registered after the file listener exists so FATAL lines reach the session log. The
        // handlers are still added if log setup failed.
        SetupGlobalExceptionHandlers();

        // Clear the loudness log so each session starts clean.
        TruncateLoudnessLog();

        // Prune leftover lantera_*.wav files from %TEMP%.
        CleanupTempFiles();

        // "Open with LanteRa": capture the first existing file argument.
        CaptureStartupFile(e.Args);

        // Pre-spawn the exclusive-mode preflight pool in the background.
        PreWarmExclusivePreflightPool();
    }

    private static void CaptureStartupFile(string[]? args)
    {
        try
        {
            // A null args array counts as empty. Only the first existing file is taken and later
            // ones are ignored. File.Exists is false for directories.
            foreach (var arg in args ?? Array.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(arg)) continue;
                if (!File.Exists(arg)) continue;
                // A relative argument resolves against the current directory.
                StartupFilePath = Path.GetFullPath(arg);
                Trace.WriteLine($"[App] Startup file : {StartupFilePath}");
                return;
            }
        }
        catch (Exception ex) { Trace.WriteLine($"[App] CaptureStartupFile failed: {ex.Message}"); }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Shut down the pre-warmed preflight pool so no orphan processes remain.
        try { WarmPreflightPool.Shutdown(); } catch { }
        base.OnExit(e);
    }

    private static void PreWarmExclusivePreflightPool()
    {
        try
        {
            // Apply the persisted setting before pre-warming.
            WarmPreflightPool.Enabled = SettingsService.Load().UseWarmPreflightPool;
            WarmPreflightPool.PreWarm();
        }
        catch { }
    }

    /// <summary>
    /// Wires <see cref="Trace"/> output to an auto-flushed file under %TEMP%,
    /// keeping the previous session's log as lantera_debug.prev.log, and
    /// writes the startup banner.
    /// </summary>
    private static void SetupDebugLog()
    {
        try
        {
            var tempDir = Path.GetTempPath();
            var logPath = Path.Combine(tempDir, "lantera_debug.log");
            var prevPath = Path.Combine(tempDir, "lantera_debug.prev.log");

            // Keep one previous session around. A locked prev file must not
            // block a new diagnostic session.
            if (File.Exists(logPath))
            {
                try
                {
                    // File.Move throws when the destination exists, so the old prev log is deleted
                    // first. If the move fails, the writer below overwrites the old log.
                    if (File.Exists(prevPath)) File.Delete(prevPath);
                    File.Move(logPath, prevPath);
                }
                catch { }
            }

            // AutoFlush keeps lines on disk through a crash. The writer is never disposed and
            // lives for the process. If the file is locked, the outer catch leaves no file
            // listener.
            var writer = new StreamWriter(logPath, append: false) { AutoFlush = true };
            Trace.Listeners.Add(new TextWriterTraceListener(writer));
            WriteStartupBanner();
        }
        catch { }
    }

    private static void WriteStartupBanner()
    {
        var version = GetAppVersion();
        var gitHash = GetGitHashForDiagnostics();
        Trace.WriteLine("[App] === LanteRa startup ===");
        Trace.WriteLine($"[App] Version       : {version} ({gitHash})");
        Trace.WriteLine($"[App] Started       : {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
        Trace.WriteLine($"[App] OS            : {RuntimeInformation.OSDescription}");
        Trace.WriteLine($"[App] OS Arch       : {RuntimeInformation.OSArchitecture}");
        Trace.WriteLine($"[App] Process Arch  : {RuntimeInformation.ProcessArchitecture}");
        Trace.WriteLine($"[App] .NET          : {RuntimeInformation.FrameworkDescription}");
        Trace.WriteLine($"[App] CPU Count     : {Environment.ProcessorCount}");
        Trace.WriteLine($"[App] Culture       : {CultureInfo.CurrentCulture.Name}");
    }

    private static void SetupGlobalExceptionHandlers()
    {
        // Args.Handled is left false, so the crash still proceeds. Flushing here gets the line to
        // disk before the process ends.
        Current.DispatcherUnhandledException += (_, args) =>
        {
            Trace.WriteLine($"[FATAL] DispatcherUnhandledException: {args.Exception}");
            Trace.Flush();
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            Trace.WriteLine($"[FATAL] AppDomain.UnhandledException (terminating={args.IsTerminating}): {args.ExceptionObject}");
            Trace.Flush();
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Trace.WriteLine($"[FATAL] UnobservedTaskException: {args.Exception}");
            Trace.Flush();
        };
    }

    private static void TruncateLoudnessLog()
    {
        try { File.WriteAllText(LoudnessLogPath, ""); } catch { }
    }

    /// <summary>
    /// Prunes leftover lantera_*.wav artifacts from %TEMP%. Failures are
    /// ignored per file so a locked artifact doesn't block startup.
    /// </summary>
    private static void CleanupTempFiles()
    {
        try
        {
            foreach (var wav in Directory.EnumerateFiles(Path.GetTempPath(), "lantera_*.wav"))
            {
                try { File.Delete(wav); } catch { }
            }
        }
        catch { }
    }
}
