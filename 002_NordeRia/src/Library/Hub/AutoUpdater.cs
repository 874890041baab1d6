/*
 * Downloads update files from an S3 bucket and starts a downloaded installer. Each download method
 * builds its own client through CreateClient, reads one object, and turns any failure into a
 * logged null instead of an exception. DownloadUpdateInstallerAsync returns a local file path,
 * which is the kind of input LaunchInstallerWithResultAsync takes. That method retries failed
 * starts and reports the outcome in an InstallResult rather than throwing. Apart from the constant
 * settings, calls share no state.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Serilog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;

namespace NordeRia.Library.Hub
{
    public static class AutoUpdater
    {
        private const string AwsAccessKey = "YOUR_AWS_ACCESS_KEY";
        private const string AwsSecretKey = "YOUR_AWS_SECRET_KEY";
        /// <summary>
        /// Every client made by CreateClient uses this region together with the two credential
        /// constants above.
        /// </summary>
        private static readonly RegionEndpoint AwsRegion = RegionEndpoint.USEast1;

        /// <summary>
        /// Each call returns a new client that the caller must dispose, and both download methods
        /// wrap it in a using block.
        /// </summary>
        private static AmazonS3Client CreateClient()
        {
            // An endpoint set for S3 (AWS_ENDPOINT_URL_S3) is an S3-compatible server, addressed path-style.
            var config = new AmazonS3Config { RegionEndpoint = AwsRegion };
            // Path-style addressing is turned on only when the config carries a ServiceURL;
            // otherwise it stays off.
            config.ForcePathStyle = config.ServiceURL != null;
            return new AmazonS3Client(AwsAccessKey, AwsSecretKey, config);
        }

        /// <summary>
        /// Downloads the installer from S3 into a temp folder and returns the local file path.
        /// </summary>
        public static async Task<string> DownloadUpdateInstallerAsync(string bucketName, string installerKey)
        {
            try
            {
                // Only the last segment of the key names the local file, so "builds/2/Setup.exe"
                // becomes "Setup.exe". Keys in different folders with the same file name therefore
                // land on the same path.
                string fileName = Path.GetFileName(installerKey);
                string tempFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TALTETRA Capture", "updates");

                // CreateDirectory creates any missing parent folders and does nothing if the
                // folder already exists.
                Directory.CreateDirectory(tempFolder);

                string localFilePath = Path.Combine(tempFolder, fileName);

                using (var s3Client = CreateClient())
                {
                    var getReq = new GetObjectRequest
                    {
                        BucketName = bucketName,
                        Key = installerKey
                    };

                    // FileMode.Create overwrites an earlier download with the same name, and
                    // FileShare.None keeps other handles off the file while it is being written.
                    using (var response = await s3Client.GetObjectAsync(getReq))
                    using (var fs = new FileStream(localFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.ResponseStream.CopyToAsync(fs);
                        // Returning inside the using blocks disposes the file stream and the
                        // response before the task completes. The file is therefore closed by the
                        // time the caller receives the path.
                        return localFilePath;
                    }
                }
            }
            catch (AmazonS3Exception s3ex)
            {
                // Returning null lets callers test for failure without a try/catch. This S3 branch
                // logs the bucket and key, while the general branch below logs neither.
                AppLogger.Logger?.Error(s3ex,
                    "AutoUpdater: failed to download installer from S3. Bucket={bucketName}, Key={installerKey}",
                    bucketName, installerKey);
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "AutoUpdater: error downloading installer from S3.");
                return null;
            }
        }

        /// <summary>
        /// Attempts to download a remote manifest JSON from S3.
        /// Returns the JSON string or null on error.
        /// </summary>
        public static async Task<string> DownloadManifestAsync(string bucketName, string manifestKey)
        {
            try
            {
                using (var client = CreateClient())
                {
                    var req = new GetObjectRequest
                    {
                        BucketName = bucketName,
                        Key = manifestKey
                    };

                    using (var resp = await client.GetObjectAsync(req))
                    using (var reader = new StreamReader(resp.ResponseStream))
                    {
                        string json = await reader.ReadToEndAsync();
                        // An empty or whitespace-only body also gives null, the same as a failed
                        // download, so a caller cannot tell the two cases apart.
                        return string.IsNullOrWhiteSpace(json) ? null : json;
                    }
                }
            }
            catch (AmazonS3Exception s3ex)
            {
                // Any AmazonS3Exception takes this branch, whatever its status code, and is logged
                // as a warning rather than an error.
                AppLogger.Logger?.Warning(s3ex, $"AutoUpdater: manifest not found in S3. Bucket='{bucketName}', Key='{manifestKey}'");
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "AutoUpdater: error downloading manifest from S3.");
                return null;
            }
        }

        /// <summary>
        /// Launches the installer (MSI or EXE) using elevation and captures results.
        /// </summary>
        public static async Task<InstallResult> LaunchInstallerWithResultAsync(
            string installerPath,
            string arguments = null,
            bool requireElevation = true,
            bool waitForExit = false,
            int timeoutMs = 60_000,
            int maxStartRetries = 3)
        {
            // The result starts with every flag false and ExitCode null. Each early return hands
            // it back in that state with only ErrorMessage set.
            var result = new InstallResult();

            if (string.IsNullOrWhiteSpace(installerPath))
            {
                result.ErrorMessage = "installerPath is empty.";
                AppLogger.Logger.Warning("AutoUpdater.LaunchInstallerWithResultAsync called with empty installerPath.");
                return result;
            }

            if (!File.Exists(installerPath))
            {
                result.ErrorMessage = $"Installer not found: {installerPath}";
                AppLogger.Logger.Warning($"AutoUpdater: installer not found at '{installerPath}'");
                return result;
            }

            var psi = new ProcessStartInfo();
            // The comparison ignores case, so "Setup.MSI" also runs through msiexec. Any other
            // extension, or none, starts the file directly.
            if (Path.GetExtension(installerPath)?.ToLowerInvariant() == ".msi")
            {
                psi.FileName = "msiexec";
                string args = $"/i \"{installerPath}\" " + (arguments ?? string.Empty);
                psi.Arguments = args.Trim();
                psi.UseShellExecute = true;
            }
            else
            {
                psi.FileName = installerPath;
                psi.Arguments = arguments ?? string.Empty;
                psi.UseShellExecute = true;
            }

            // The "runas" verb only takes effect because UseShellExecute is true in both branches
            // above.
            if (requireElevation)
            {
                psi.Verb = "runas"; // prompt for elevation
            }

            // If maxStartRetries is zero or negative, the loop never runs and the method falls
            // through to the end with the fallback message.
            int attempt = 0;
            while (attempt < maxStartRetries)
            {
                attempt++;
                try
                {
                    AppLogger.Logger.Information($"AutoUpdater: starting installer attempt {attempt}/{maxStartRetries}. File='{psi.FileName}' Args='{psi.Arguments}' Elevation={(requireElevation ? "yes" : "no")}");
                    Process proc = Process.Start(psi);
                    // Started reflects only the latest attempt.
                    result.Started = (proc != null);
                    if (!result.Started)
                    {
                        result.ErrorMessage = "Process.Start returned null.";
                        AppLogger.Logger.Warning("AutoUpdater: Process.Start returned null.");
                        // small wait then retry
                        await Task.Delay(500 * attempt);
                        // The wait grows with each attempt: with the default 3 attempts it is 500,
                        // 1000 and then 1500 ms.
                        continue;
                    }

                    if (waitForExit)
                    {
                        // The wait is capped at timeoutMs, which defaults to 60 000 ms, one
                        // minute.
                        bool exited = proc.WaitForExit(timeoutMs);
                        result.TimedOut = !exited;
                        if (!exited)
                        {
                            result.ErrorMessage = "Installer did not exit within timeout.";
                            AppLogger.Logger.Warning(result.ErrorMessage);
                            // Do not kill by default; caller can decide.
                            result.Success = false;
                            // On timeout ExitCode stays null and the installer process is left
                            // running.
                            return result;
                        }

                        // process exited
                        result.ExitCode = proc.ExitCode;
                        // Only exit code 0 counts as success; any other code is still recorded in
                        // ExitCode.
                        result.Success = (proc.ExitCode == 0);
                        AppLogger.Logger.Information($"AutoUpdater: installer exited with code {proc.ExitCode}");
                        return result;
                    }
                    else
                    {
                        // Start returned — consider started successfully
                        result.Success = true;
                        // Without waiting, Success means only that the process started. ExitCode
                        // stays null and TimedOut stays false.
                        return result;
                    }
                }
                catch (Win32Exception w32ex)
                {
                    // Most common: user cancelled UAC (ERROR_CANCELLED == 1223)
                    if (w32ex.NativeErrorCode == 1223)
                    {
                        // Cancellation ends the method at once with no retry, because
                        // UserCancelled tells the caller why.
                        result.UserCancelled = true;
                        result.ErrorMessage = "User cancelled elevation prompt.";
                        result.Exception = w32ex;
                        AppLogger.Logger.Warning(w32ex, "AutoUpdater: user cancelled elevation or denied permission.");
                        return result;
                    }

                    // Other Win32 errors may be transient
                    result.ErrorMessage = "Win32Exception starting installer: " + w32ex.Message;
                    result.Exception = w32ex;
                    AppLogger.Logger.Warning(w32ex, $"AutoUpdater: Win32Exception on attempt {attempt}.");
                    // small wait then retry, up to maxStartRetries
                    await Task.Delay(500 * attempt);
                }
                catch (UnauthorizedAccessException uauth)
                {
                    result.ErrorMessage = "UnauthorizedAccessException starting installer.";
                    result.Exception = uauth;
                    AppLogger.Logger.Error(uauth, "AutoUpdater: access denied when starting installer.");
                    return result; // typically non-transient
                }
                catch (FileNotFoundException fnf)
                {
                    // FileNotFoundException derives from IOException and is caught here first, so
                    // a missing file ends the method with no retry.
                    result.ErrorMessage = "Installer file not found when starting process.";
                    result.Exception = fnf;
                    AppLogger.Logger.Error(fnf, "AutoUpdater: installer file disappeared before starting.");
                    return result;
                }
                catch (IOException ioex)
                {
                    // Any other IOException is retried with the same growing delay as the Win32
                    // case.
                    result.ErrorMessage = "IOException starting installer: " + ioex.Message;
                    result.Exception = ioex;
                    AppLogger.Logger.Warning(ioex, $"AutoUpdater: IOException on attempt {attempt}. Will retry if attempts remain.");
                    await Task.Delay(500 * attempt);
                }
                catch (Exception ex)
                {
                    // Catch-all for unexpected exceptions
                    result.ErrorMessage = "Unexpected exception starting installer: " + ex.Message;
                    result.Exception = ex;
                    AppLogger.Logger.Error(ex, "AutoUpdater: unexpected error launching installer.");
                    // An unexpected exception ends the method at once, without a retry.
                    return result;
                }
            }

            // If we reach here, all retries failed
            if (!result.Started)
            {
                // The message from the last failed attempt is kept. The fallback text appears only
                // when no attempt set one, as happens with zero retries.
                result.ErrorMessage = result.ErrorMessage ?? "Failed to start installer after retries.";
                AppLogger.Logger.Error("AutoUpdater: failed to start installer after retries.");
            }
            // Reaching this line means no attempt returned a result, so Success is false whatever
            // Started holds.
            result.Success = false;
            return result;
        }

        /// <summary>
        /// Helper object to return detailed results from an installer launch.
        /// </summary>
        public class InstallResult
        {
            public bool Started { get; set; }
            /// <summary>
            /// With waitForExit this means exit code 0; without it, it only means the process
            /// started.
            /// </summary>
            public bool Success { get; set; }
            /// <summary>
            /// ExitCode is set only when the method waited and the process exited within the
            /// timeout.
            /// </summary>
            public int? ExitCode { get; set; }
            public bool UserCancelled { get; set; }
            public bool TimedOut { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// This holds the last exception caught, which may come from an earlier retried
            /// attempt.
            /// </summary>
            public Exception Exception { get; set; }
        }
    }
}
