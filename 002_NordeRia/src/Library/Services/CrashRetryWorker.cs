/*
 * On a timer, scans a configured queue folder for zip files and passes each path to the supplied
 * async handler. The interval is read from configuration, and the first tick comes after one full
 * interval. A failure on one zip is swallowed so the rest still run. Files are never removed here,
 * so a zip is offered again on every pass until the handler deals with it.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NordeRia.Library.Services;

public sealed class CrashRetryWorker : IDisposable
{
    private readonly Timer _timer;
    private readonly Func<string, Task> _processZipAsync;
    private readonly string? _queueFolder;
    private int _running;

    public CrashRetryWorker(Func<string, Task> processZipAsync) // zipPath => handler
    {
        _processZipAsync = processZipAsync;
        _queueFolder = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings["Crash:QueueFolder"] ?? "%LOCALAPPDATA%\\NordeRia\\CrashQueue");
        // A missing or non-numeric setting falls back to 60 seconds.
        var sec = int.TryParse(ConfigurationManager.AppSettings["Crash:RetrySeconds"], out var s) ? s : 60;
        _timer = new Timer(async _ => await TickAsync(), null, TimeSpan.FromSeconds(sec), TimeSpan.FromSeconds(sec));
    }

    private async Task TickAsync()
    {
        // A tick that comes while the last pass still runs is skipped, so passes never overlap.
        if (Interlocked.Exchange(ref _running, 1) == 1) return;
        try
        {
            if (!Directory.Exists(_queueFolder)) return;
            // The file list is taken once at the start of a pass. Zips added later wait for the
            // next tick.
            foreach (var zip in Directory.GetFiles(_queueFolder, "*.zip"))
            {
                try { await _processZipAsync(zip); } catch { /* swallow and continue */ }
            }
        }
        finally { Interlocked.Exchange(ref _running, 0); }
    }

    /// <summary>
    /// Stops future ticks. A pass already running is not awaited.
    /// </summary>
    public void Dispose() => _timer?.Dispose();
}
