/*
 * Keeps a local HTTPS service reachable on localhost port 18080 and starts its executable from the
 * application folder when a health check fails. EnsureRunningAsync checks once and launches the
 * process if needed. It then polls until the service answers or ten seconds pass. A missing
 * executable or a timeout reaches the caller as an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;

public static class LocalServiceBootstrapper
{
    private const string ServiceExeName = "VELTAVEX.Sync.LocalService.exe";
    private const string HealthUrl = "https://localhost:18080/clients";

    public static async Task EnsureRunningAsync()
    {
        if (await IsServiceHealthyAsync())
            return;

        StartServiceProcess();
        await WaitForServiceAsync();
    }

    private static void StartServiceProcess()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        string exe = Path.Combine(dir, ServiceExeName);

        if (!File.Exists(exe))
            throw new FileNotFoundException("Local service executable not found", exe);

        Process.Start(new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            CreateNoWindow = true
        });
    }

    private static async Task<bool> IsServiceHealthyAsync()
    {
        try
        {
            // Certificates with policy errors are still accepted when the request targets a
            // loopback address, as the localhost health URL does.
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None
                    || (request.RequestUri != null && request.RequestUri.IsLoopback)
            };
            using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(1) };
            var response = await client.PostAsync(HealthUrl, null);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            // Any failure, including the one-second timeout or a refused connection, counts as
            // unhealthy instead of propagating.
            return false;
        }
    }

    private static async Task WaitForServiceAsync()
    {
        DateTime start = DateTime.UtcNow;
        TimeSpan timeout = TimeSpan.FromSeconds(10);

        // Each probe can take up to one second plus a 500 ms pause, so roughly seven to twenty
        // checks fit in the ten-second window.
        while (DateTime.UtcNow - start < timeout)
        {
            if (await IsServiceHealthyAsync())
                return;

            await Task.Delay(500);
        }

        throw new TimeoutException("Local service failed to become ready");
    }
}
