using System;
using System.IO.Compression;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Serilog;
using Serilog.Events;
using NordeRia.Library;
using Serilog.Configuration;
using System.Windows;

namespace NordeRia;

public static class AppLogger
{
    // Public property to access the logger instance
    public static ILogger Logger { get; private set; } = Serilog.Core.Logger.None;

    // Initialize the logger with specified log level and rolling policy
    // Returns the log file name
    public static string Initialize()
    {
        // Old archives are pruned before the logger is built, so pruning always runs against the
        // settings folder as it stands at startup.
        if (AppSettings.GetSetting("RetainLog") == "true")
        {
            string retainment = AppSettings.GetSetting("txtRetainPriod");
            // A retention that is not a whole number prunes nothing.
            if (retainment != null && retainment != "" && int.TryParse(retainment, out int retentionDays))
            {
                CleanupOldArchives(retentionDays);
            }
        }

        string logDir = "C:\\CaptureLogs";
        string customPath = AppSettings.GetSetting("txtLogDirectory");
        // An empty folder setting keeps the default folder.
        if (!string.IsNullOrEmpty(customPath))
        {
            logDir = customPath;
        }
        
        // Ensure primary log directory exists
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }

        // Ensure archive directory exists
        string archiveDir = Path.Combine(logDir, "Archive");
        if (!Directory.Exists(archiveDir))
        {
            Directory.CreateDirectory(archiveDir);
        }

        // Filenames at the time of rollover
        string dailyLogFile = $"log-{DateTime.Now:yyyyMMdd}.json";

        // Archive old *.json logs as ZIPs
        foreach (var file in Directory.GetFiles(logDir, "log-*.json"))
        {
            string fileName = Path.GetFileName(file);
            // Today's file is the one Serilog keeps appending to, so it is left unzipped.
            if (fileName == dailyLogFile)
                continue; // skip today's log

            string zipPath = Path.Combine(archiveDir, fileName.Replace(".json", ".zip"));

            // Create or update ZIP archive
            byte[] buffer = File.ReadAllBytes(file);
            // OpenOrCreate with Update adds a new entry to an existing ZIP of the same name, so
            // running this again on an equal name yields duplicate entries, not a replacement.
            using (var fs = new FileStream(zipPath, FileMode.OpenOrCreate))
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Update))
            using (var entryStream = archive.CreateEntry(fileName).Open())
            {
                entryStream.Write(buffer, 0, buffer.Length);
            }

            // Delete original log file after archiving
            File.Delete(file);

        }
        // Serilog inserts the date into "log-.json" as yyyyMMdd, so this name matches the file it
        // writes today.
        string logFileName = $"log-{DateTime.Now:yyyyMMdd}.json";
        string logFilePath = Path.Combine(logDir, logFileName);

        // Dispose existing logger (if reinitializing)
        (Logger as IDisposable)?.Dispose();

        // Use a pure JSON formatter (no MessageTemplateTextFormatter)
        Logger = new LoggerConfiguration()
                    .MinimumLevel.Verbose()
                    .WriteTo.File(
                        formatter: new IndentedJsonFormatter(),
                        path: Path.Combine(logDir, "log-.json"),
                        restrictedToMinimumLevel: LogEventLevel.Verbose,
                        fileSizeLimitBytes: 52428800,
                        levelSwitch: null,
                        buffered: false,
                        shared: true,
                        flushToDiskInterval: TimeSpan.FromSeconds(1),
                        rollingInterval: RollingInterval.Day,
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 30)
                          .CreateLogger();

        return logFileName;
    }

    /// <summary>
    /// Gathers the newest archives, up to the given count, in SupportExport and opens that folder.
    /// A non-positive count copies nothing.
    /// </summary>
    public static void ExportLogsForSupport(int days)
    {
        string logDir = "C:\\CaptureLogs";
        string customPath = AppSettings.GetSetting("txtLogDirectory");
        if (!string.IsNullOrEmpty(customPath))
        {
            logDir = customPath;
        }

        string exportDir = Path.Combine(logDir, "SupportExport");

        try
        {
            // Ensure exportDir exists
            if (!Directory.Exists(exportDir))
            {
                Directory.CreateDirectory(exportDir);
            }

            // Get last N days of logs
            var logsToExport = Directory.GetFiles(Path.Combine(logDir, "Archive"), "*.zip").OrderByDescending(f => File.GetCreationTime(f)).Take(days);

            // Delete old temporary export files
            foreach (var file in Directory.GetFiles(exportDir))
                File.Delete(file);

            // Copy with custom name
            foreach (var srcPath in logsToExport)
            {
                string originalName = Path.GetFileName(srcPath);
                string newName = "Support_" + originalName;
                string destPath = Path.Combine(exportDir, newName);
                File.Copy(srcPath, destPath);
            }
        }
        catch (Exception)
        {
            MessageBox.Show("Failed to open export directory.");
        }

        // Open folder for user to send
        try
        {
            // Explorer is opened even when the copy fails, in which case it shows whatever the
            // folder holds.
            exportDir = exportDir.Replace("\\\\", "\\");
            Process.Start("explorer.exe", exportDir);
        }
        catch (Exception)
        {
            MessageBox.Show("Failed to open export directory.");
        }
    }

    public static void CleanupOldArchives(int retentionDays)
    {
        string logDir = "C:\\CaptureLogs";
        string customPath = AppSettings.GetSetting("txtLogDirectory");
        if (!string.IsNullOrEmpty(customPath))
        {
            logDir = customPath;
        }

        string archiveDir = Path.Combine(logDir, "Archive");

        if (!Directory.Exists(archiveDir)) return;

        var cutoff = DateTime.Now.AddDays(-retentionDays);

        foreach (var file in Directory.GetFiles(archiveDir, "*.zip"))
        {
            // Judged by creation time; for example, a retention of 7 removes ZIPs created more
            // than seven days before now.
            if (File.GetCreationTime(file) < cutoff)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                    MessageBox.Show("Failed to delete archive file " + file);
                }
            }
        }
    }

    // Explicit shutdown for cleaner exit
    public static void Shutdown()
    {
        Serilog.Log.CloseAndFlush();
    }
}
