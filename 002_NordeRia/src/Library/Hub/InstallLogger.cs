/*
 * Appends one JSON line per installer run to a file in the user's local application data, then
 * writes a matching summary to the shared Serilog logger. A single-permit semaphore keeps appends
 * from this process one at a time. ReadAllLogLinesAsync hands back the raw lines for display or
 * parsing.
 */
using Serilog;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NordeRia.Library.Hub
{


    public static class InstallLogger
    {

        private static readonly string UpdatesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TALTETRA", "Updates");
        /// <summary>
        /// This works only because LogFileName is a const. A static readonly field declared below
        /// would still be unset when this line runs.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(UpdatesDir, LogFileName);

        private const string LogFileName = "installations.log.jsonl";
        /// <summary>
        /// Serializes writers inside this process only; other processes writing the same file are
        /// not coordinated.
        /// </summary>
        private static readonly SemaphoreSlim _fileLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// A null result throws before the try. Every later failure is logged and swallowed.
        /// Without a correlationId a fresh Guid is used for both the file record and the log
        /// message.
        /// </summary>
        public static async Task SaveInstallResultAsync(AutoUpdater.InstallResult result, string installerPath = null, string manifestKey = null, Guid? correlationId = null)
        {
            if (result == null) throw new ArgumentNullException(nameof(result));

            try
            {
                Directory.CreateDirectory(UpdatesDir);

                var cid = correlationId ?? Guid.NewGuid();
                // The exception is stored as its ToString text, so the record stays plain
                // serializable data.
                var record = new
                {
                    CorrelationId = cid,
                    Timestamp = DateTime.UtcNow,
                    Machine = Environment.MachineName,
                    User = Environment.UserName,
                    InstallerPath = installerPath,
                    ManifestKey = manifestKey,
                    Result = new
                    {
                        result.Started,
                        result.Success,
                        result.ExitCode,
                        result.UserCancelled,
                        result.TimedOut,
                        result.ErrorMessage,
                        Exception = result.Exception?.ToString()
                    }
                };

                // Serializing before taking the lock keeps the lock held only for the file append.
                var json = JsonConvert.SerializeObject(record);

                await _fileLock.WaitAsync().ConfigureAwait(false);
                try
                {
                    // Each record ends with a newline, so every line of the file is one complete
                    // JSON object.
                    await File.AppendAllTextAsync(LogFilePath, json + Environment.NewLine).ConfigureAwait(false);
                }
                finally
                {
                    // Releasing in finally keeps a failed write from blocking every later call.
                    _fileLock.Release();
                }

                // Branch order decides the message. A result that is both cancelled and timed out
                // is logged as a cancellation, and a timeout is logged even when an Exception is
                // set.
                if (result.Success)
                {
                    // Null paths and keys become empty strings; nothing is logged when
                    // AppLogger.Logger is null.
                    AppLogger.Logger?.Information("Installer run succeeded. CorrelationId={CorrelationId} InstallerPath={InstallerPath} ManifestKey={ManifestKey} ExitCode={ExitCode}", cid, installerPath ?? string.Empty, manifestKey ?? string.Empty, result.ExitCode);
                }
                else
                {
                    if (result.UserCancelled)
                    {
                        AppLogger.Logger?.Warning("Installer cancelled by user. CorrelationId={CorrelationId} InstallerPath={InstallerPath} ManifestKey={ManifestKey}", cid, installerPath ?? string.Empty, manifestKey ?? string.Empty);
                    }
                    else if (result.TimedOut)
                    {
                        AppLogger.Logger?.Warning("Installer timed out. CorrelationId={CorrelationId} InstallerPath={InstallerPath} ManifestKey={ManifestKey} Error={Error}", cid, installerPath ?? string.Empty, manifestKey ?? string.Empty, result.ErrorMessage);
                    }
                    else if (result.Exception != null)
                    {
                        AppLogger.Logger?.Error(result.Exception, "Installer run failed. CorrelationId={CorrelationId} InstallerPath={InstallerPath} ManifestKey={ManifestKey} Error={Error}", cid, installerPath ?? string.Empty, manifestKey ?? string.Empty, result.ErrorMessage ?? string.Empty);
                    }
                    else
                    {
                        AppLogger.Logger?.Error("Installer run failed. CorrelationId={CorrelationId} InstallerPath={InstallerPath} ManifestKey={ManifestKey} Error={Error}", cid, installerPath ?? string.Empty, manifestKey ?? string.Empty, result.ErrorMessage ?? string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch covers directory creation, serialization and the write. The caller
                // cannot tell that the record was not saved.
                AppLogger.Logger?.Error(ex, "Failed to write installer log to disk. Path={LogFilePath}", LogFilePath);
            }
        }

        /// <summary>
        /// Returns null both when the file does not exist and when reading fails. An empty file
        /// gives an empty array. The read does not take _fileLock.
        /// </summary>
        public static async Task<string[]> ReadAllLogLinesAsync()
        {
            try
            {
                if (!File.Exists(LogFilePath)) return null;
                return await File.ReadAllLinesAsync(LogFilePath).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "Failed to read installer log file at {LogFilePath}", LogFilePath);
                return null;
            }
        }
    }
}
