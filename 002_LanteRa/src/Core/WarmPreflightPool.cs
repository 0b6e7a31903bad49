using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace LanteRa.Core;

/// <summary>
/// Warm pool for the out-of-process preflight probe.
///
/// The first preflight spawns <c>ExclusivePreflight.exe --warm</c> and keeps it
/// alive. Subsequent requests reuse the warm process: a single stdin/stdout
/// round-trip per request instead of a fresh process start.
///
/// <para><b>Isolation:</b> the child still runs in its own process, so any device
/// state it leaves behind stays in the child's address space. The only link is
/// the stdin/stdout pipe the parent owns.</para>
///
/// <para><b>Robustness:</b> child death, stdin-write error, or deadline timeout
/// recycle the worker; the caller either gets a complete response line or an
/// exception and can fall back to its cold-spawn path.</para>
///
/// <para><b>Disable at runtime:</b> set <see cref="Enabled"/> = false to skip
/// pre-warming.</para>
///
/// <para><b>Lifetime:</b> process-level. Runs until <see cref="Shutdown"/> is
/// called (or until the parent process itself exits).</para>
/// </summary>
public static class WarmPreflightPool
{
    /// <summary>Run-time switch. Default on. When false, <see cref="PreWarm"/>
    /// does nothing.</summary>
    public static bool Enabled { get; set; } = true;

    private static readonly object _gate = new();
    private static Process?         _worker;
    private static StreamWriter?    _stdin;
    private static StreamReader?    _stdout;

    /// <summary>Send one request through the warm pool and return the worker's
    /// single-line response (e.g. <c>"OK 48000 2 16"</c> or <c>"FAIL 0x88890004"</c>).
    /// Spawns the worker if needed; recycles it on stdin failure or death.
    ///
    /// <para>Throws <see cref="TimeoutException"/> if the response doesn't arrive
    /// inside <paramref name="timeoutMs"/> or <see cref="InvalidOperationException"/>
    /// when the worker cannot be spawned — caller is expected to fall back to the
    /// cold-spawn path in either case.</para></summary>
    public static string RunRequest(
        int    sampleRate,
        int    channels,
        int    bitsPerSample,
        string? deviceId,
        string exePath,
        int    timeoutMs)
    {
        lock (_gate)
        {
            EnsureWorkerLocked(exePath);

            // "-" marks "no device given" so the request always has four space-separated fields.
            var deviceArg = string.IsNullOrEmpty(deviceId) ? "-" : deviceId;
            var request   = $"{sampleRate} {channels} {bitsPerSample} {deviceArg}";

            try
            {
                _stdin!.WriteLine(request);
                _stdin.Flush();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[WarmPool] stdin write failed: " + ex.Message
                              + " — recycling worker");
                DisposeWorkerLocked();
                // The worker is disposed before rethrowing, so the next call spawns a fresh one.
                throw;
            }

            var readTask = _stdout!.ReadLineAsync();
            // On timeout the pending read is abandoned; killing the worker drops that stream so a
            // late reply cannot be taken as the answer to the next request.
            if (!readTask.Wait(timeoutMs))
            {
                Trace.WriteLine($"[WarmPool] response wait exceeded {timeoutMs}ms — killing worker");
                DisposeWorkerLocked();
                throw new TimeoutException($"WarmPool response wait exceeded {timeoutMs}ms");
            }

            var line = readTask.Result;
            // A null line means end of stream: the child closed stdout or exited.
            if (line is null)
            {
                Trace.WriteLine("[WarmPool] worker stdout closed unexpectedly — recycling");
                DisposeWorkerLocked();
                throw new IOException("Warm worker closed stdout");
            }

            return line;
        }
    }

    /// <summary>Kick off pre-warming the child in the background at process
    /// startup, so the first user-triggered preflight is already warm. Safe to
    /// call multiple times; subsequent calls are no-ops while the worker is
    /// alive.</summary>
    public static void PreWarm()
    {
        if (!Enabled) return;
        var exe = LocateExe();
        if (exe is null)
        {
            Trace.WriteLine("[WarmPool] pre-warm skipped: ExclusivePreflight.exe not found");
            return;
        }
        // Fire and forget. Locks inside EnsureWorkerLocked protect against the
        // user's first preflight arriving mid-spawn.
        _ = Task.Run(() =>
        {
            // The spawn is taken under _gate so it cannot race with RunRequest.
            try { lock (_gate) EnsureWorkerLocked(exe); }
            catch (Exception ex) { Trace.WriteLine("[WarmPool] pre-warm failed: " + ex.Message); }
        });
    }

    /// <summary>Exe locator: next to the parent, or in the helper project's
    /// build output tree. Returns null if not found.</summary>
    public static string? LocateExe()
    {
        var baseDir = AppDomain.CurrentDomain.BaseDirectory;
        var sibling = Path.Combine(baseDir, "ExclusivePreflight.exe");
        if (File.Exists(sibling)) return sibling;

        // Walk up to the solution root and search ExclusivePreflight/bin/<config>/<tfm>.
        var root = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "..", "ExclusivePreflight", "bin"));
        if (Directory.Exists(root))
        {
            foreach (var cfg in Directory.GetDirectories(root))
            {
                foreach (var tfm in Directory.GetDirectories(cfg))
                {
                    var candidate = Path.Combine(tfm, "ExclusivePreflight.exe");
                    if (File.Exists(candidate)) return candidate;
                }
            }
        }
        return null;
    }

    /// <summary>Cleanly close the warm child. Safe to call multiple times.</summary>
    public static void Shutdown()
    {
        lock (_gate)
        {
            if (_worker is null) return;
            try
            {
                _stdin?.WriteLine("EXIT");
                _stdin?.Flush();
                // The child gets 500 ms to exit after "EXIT" before it is killed.
                if (!_worker.WaitForExit(500)) _worker.Kill();
            }
            catch { /* already gone — fine */ }
            DisposeWorkerLocked();
        }
    }

    // ── Internals ─────────────────────────────────────────────────────────────

    /// <summary>Must be called under <see cref="_gate"/>. Spawns the worker if
    /// it isn't already alive. Idempotent.</summary>
    private static void EnsureWorkerLocked(string exePath)
    {
        // A live worker is reused; an exited one is disposed and replaced.
        if (_worker is not null && !_worker.HasExited) return;
        if (_worker is not null)
        {
            Trace.WriteLine("[WarmPool] previous worker has exited (code=" + _worker.ExitCode + ") — respawning");
            DisposeWorkerLocked();
        }

        var startInfo = new ProcessStartInfo
        {
            FileName               = exePath,
            Arguments              = "--warm",
            UseShellExecute        = false,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true
        };

        var sw = Stopwatch.StartNew();
        var p  = Process.Start(startInfo)
            ?? throw new InvalidOperationException("Failed to start warm preflight worker");

        // Forward child stderr through our trace listener.
        p.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            // Strip the child's "LOG " prefix before forwarding.
            Trace.WriteLine("[Preflight:child] " +
                (e.Data.StartsWith("LOG ") ? e.Data[4..] : e.Data));
        };
        // stderr is drained asynchronously so a full error pipe cannot block the child while the
        // parent waits on stdout.
        p.BeginErrorReadLine();

        _worker = p;
        _stdin  = p.StandardInput;
        _stdout = p.StandardOutput;
        Trace.WriteLine($"[WarmPool] worker spawned in {sw.ElapsedMilliseconds}ms (pid={p.Id})");
    }

    private static void DisposeWorkerLocked()
    {
        // Every step has its own try, so one failure still lets the rest run and the fields are
        // always reset to null.
        try { if (_worker is not null && !_worker.HasExited) _worker.Kill(); } catch { }
        try { _stdin?.Dispose(); }  catch { }
        try { _stdout?.Dispose(); } catch { }
        try { _worker?.Dispose(); } catch { }
        _stdin  = null;
        _stdout = null;
        _worker = null;
    }
}
