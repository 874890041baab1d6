using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using NordeRia;
using Xunit;

namespace Capture.Tests
{
    /// <summary>
    /// The WPF-free parts of the program's start: the crash recovery files App offers at the next
    /// start, and what App reads of a ClickOnce launch.
    /// </summary>
    public class AppTests
    {
        [Fact]
        public void RecoveryFileWrittenOnACrashIsTheNewestListedAndReadsBackAsAppReadsIt()
        {
            var older = new RecoveryFile { Name = "Older" };
            var recovery = new RecoveryFile { Name = "Payroll" };
            recovery.Steps.Add(new RecoveryStep { Key = "1", Text = "Open the ledger" });
            recovery.Steps.Add(new RecoveryStep { Key = "1.1", Text = "Type \"Total\" in [Field]" });

            string olderPath = PanicSaveUtility.Write(older);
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

        [Fact]
        public void ClickOnceLaunchThroughAFileHandsTheFileOverUnlessNotDeployed()
        {
            string file = Path.Combine(Path.GetTempPath(), "Payroll workflow.hpac");
            try
            {
                Environment.SetEnvironmentVariable("ClickOnce_IsNetworkDeployed", "true");
                Environment.SetEnvironmentVariable("ClickOnce_ActivationUri", null);
                Environment.SetEnvironmentVariable("ClickOnce_ActivationData_0", file);
                Environment.SetEnvironmentVariable("ClickOnce_CurrentVersion", "27.0.1.4");

                var deployment = NordeRia.ClickOnceHelper.ApplicationDeployment.CurrentDeployment;
                Assert.True(deployment.ActivationUri.IsFile);
                Assert.Equal(string.Empty, deployment.ActivationUri.Query);
                Assert.Equal(file, deployment.ActivationUri.LocalPath);
                Assert.Equal(new Version(27, 0, 1, 4), deployment.CurrentVersion);

                // The editor's New clears the data for the process it starts.
                Environment.SetEnvironmentVariable("ClickOnce_ActivationData_0", string.Empty);
                Assert.Null(NordeRia.ClickOnceHelper.ApplicationDeployment.CurrentDeployment.ActivationUri);

                Environment.SetEnvironmentVariable("ClickOnce_IsNetworkDeployed", null);
                Assert.False(NordeRia.ClickOnceHelper.ApplicationDeployment.IsNetworkDeployed);
                Assert.Null(NordeRia.ClickOnceHelper.ApplicationDeployment.CurrentDeployment);
            }
            finally
            {
                Environment.SetEnvironmentVariable("ClickOnce_IsNetworkDeployed", null);
                Environment.SetEnvironmentVariable("ClickOnce_ActivationData_0", null);
                Environment.SetEnvironmentVariable("ClickOnce_CurrentVersion", null);
            }
        }
    }
}
