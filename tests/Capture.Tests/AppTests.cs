using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NordeRia;
using NordeRia.Library;
using Serilog.Events;
using Xunit;

namespace Capture.Tests
{
    /// <summary>
    /// The WPF-free part of the program's start: the start window each App names, the logger it
    /// starts, and the crash recovery files App offers at the next start.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public void LoggerStartsOnABlankLogFolderAndAWordyRetention()
        {
            // The three settings are read first so the finally block can put them back as they
            // were.
            string[] keys = { "RetainLog", "txtRetainPriod", "txtLogDirectory" };
            string[] kept = keys.Select(AppSettings.GetSetting).ToArray();
            AppSettings.SetSetting("RetainLog", "true");
            AppSettings.SetSetting("txtRetainPriod", "two weeks");
            AppSettings.SetSetting("txtLogDirectory", string.Empty);
            try
            {
                // A wordy retention prunes nothing, and a blank folder keeps the logger's default one.
                Assert.Equal($"log-{DateTime.Now:yyyyMMdd}.json", AppLogger.Initialize());
                Assert.True(Directory.Exists("C:\\CaptureLogs"));
            }
            finally
            {
                for (int i = 0; i < keys.Length; i++)
                {
                    // A setting that was absent before is removed rather than stored as null, so
                    // the test leaves the settings as it found them.
                    if (kept[i] == null) AppSettings.RemoveSetting(keys[i]); else AppSettings.SetSetting(keys[i], kept[i]);
                }
            }
        }

        [Fact]
        public void LogEventIsWrittenAsJsonWhateverItsPropertiesHold()
        {
            var at = new DateTime(2024, 5, 1, 13, 30, 0);
            // {@step} destructures the object, so its Text lands as a nested property rather than
            // as the object's ToString text.
            Assert.True(new Serilog.LoggerConfiguration().CreateLogger().BindMessageTemplate("Saved {path} at {at} as {@step}",
                new object[] { "C:\\Flows\\Payroll\n.hpac", at, new { Text = "Open \"Total\"" } }, out var template, out var properties));
            var output = new StringWriter();
            new IndentedJsonFormatter().Format(new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null, template, properties), output);

            // JObject.Parse throws if the formatter leaves the newline or quotes unescaped, so the
            // parse is itself part of the check.
            JToken logged = JObject.Parse(output.ToString())["Properties"];
            Assert.Equal("C:\\Flows\\Payroll\n.hpac", (string)logged["path"]);
            Assert.Equal(at, (DateTime)logged["at"]);
            Assert.Equal("Open \"Total\"", (string)logged["step"]["Text"]);
        }

        [Fact]
        public void RecoveryFileWrittenOnACrashIsTheNewestListedAndReadsBackAsAppReadsIt()
        {
            var older = new RecoveryFile { Name = "Older" };
            var recovery = new RecoveryFile { Name = "Payroll" };
            recovery.Steps.Add(new RecoveryStep { Key = "1", Text = "Open the ledger" });
            recovery.Steps.Add(new RecoveryStep { Key = "1.1", Text = "Type \"Total\" in [Field]" });

            string olderPath = PanicSaveUtility.Write(older);
            // The pause lets the second write get a later path than the first, which the
            // newest-file assertion below relies on.
            Thread.Sleep(20);
            string path = PanicSaveUtility.Write(recovery);
            try
            {
                // App and FileRecovery offer the path that sorts last.
                string latest = PanicSaveUtility.GetRecoveryFiles().OrderByDescending(f => f).First();
                Assert.Equal(path, latest);

                var read = JsonConvert.DeserializeObject<RecoveryFile>(File.ReadAllText(latest));
                Assert.Equal("Payroll", read.Name);
                Assert.Equal(new[] { "1", "1.1" }, read.Steps.Select(s => s.Key));
                Assert.Equal(new[] { "Open the ledger", "Type \"Total\" in [Field]" }, read.Steps.Select(s => s.Text));
            }
            finally
            {
                File.Delete(olderPath);
                File.Delete(path);
            }
        }

        [Theory]
        [InlineData("NordeRia", "002_NordeRia/src/App.xaml")]
        [InlineData("TorleVex", "003_TorleVex/src/App.xaml")]
        public void StartupUriNamesAWindowCompiledIntoTheProgram(string assemblyName, string appXaml)
        {
            string root = AppContext.BaseDirectory;
            // This walks up from the output folder to the solution folder. If no folder holds
            // Capture.slnx, GetDirectoryName ends at null and Path.Combine throws
            // ArgumentNullException.
            while (!File.Exists(Path.Combine(root, "Capture.slnx")))
                root = Path.GetDirectoryName(root);
            // When App.xaml has no StartupUri, the group is empty and the assertion below fails.
            string uri = Regex.Match(File.ReadAllText(Path.Combine(root, appXaml)), "StartupUri=\"([^\"]+)\"").Groups[1].Value;

            // WPF resolves the start URI from the root of the program's resources, in lower case.
            Assembly assembly = Assembly.Load(assemblyName);
            // For example, a StartupUri of "/Views/MainWindow.xaml" must appear as the key
            // "views/mainwindow.baml" in "<assembly>.g.resources".
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream(assemblyName + ".g.resources")))
                Assert.Contains(Path.ChangeExtension(uri.TrimStart('/'), ".baml").ToLowerInvariant(), reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key));
        }
    }
}
