/*
 * Part of the Editor control that handles two things: literal-key input while typing inside
 * quotes, and the update button. When auto literal formatting is on and isInsideQuotes is set, the
 * key handler takes over space and backslash presses. It appends each character to the shared
 * literalBuffer and rebuilds liveLiteralSpan from that buffer. The update blink storyboard is kept
 * in a field so the stop method can halt the same animation that the start method began. Clicking
 * the button stops the blink, downloads an installer, launches it and closes the application if it
 * started.
 */
using NordeRia.Library;
using NordeRia.Library.Hub;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using System.Linq;
using System.Windows.Documents;
using System.ComponentModel;
using System;
using Microsoft.Extensions.Logging;
using Serilog;
using ExtensionMethods = NordeRia.Library.Ext;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Net.Http;
using WindowsInput;
using Button = System.Windows.Controls.Button;

namespace NordeRia
{
    public partial class Editor : UserControl
    {
         
        private static readonly ILogger<Editor> _logger = LoggerFactory
            .Create(builder => builder.AddSerilog())
            .CreateLogger<Editor>();
        private void MainTxt_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A new correlation id is made for each key press, so all log lines from one press can
            // be grouped together.
            var eventId = new EventId("MainTxt_PreviewKeyDown".GetHashCode(), "MainTxt_PreviewKeyDown");
            Guid correlationId = Guid.NewGuid();
            try
            { 
            AppLogger.Logger.Information("MainTxt_PreviewKeyDown initialized successfully.{@eventId} {@correlationId}", eventId, correlationId);

                // Only the exact string "true" turns the feature on; any other value returns
                // early, and the key is left for normal handling.
                if (AppSettings.GetSetting("SetAutoLiteralFormatting") != "true")
            {
                 return;
            }
            if (isInsideQuotes && e.Key == Key.Space)
            {
                // The key is marked handled even when the setting blocks it, so the text box never
                // inserts the character itself; a blocked space is simply dropped.
                e.Handled = true;

                if (AppSettings.GetSetting("SetAllowSpace") == "true")
                {
                    // A non-breaking space is added instead of a plain one.
                    literalBuffer.Append('\u00A0');

                    if (liveLiteralSpan != null)
                    {
                        // The span is rebuilt from the whole buffer with one Run per character;
                        // for example, a buffer "a b" gives three runs. The caret then moves to
                        // the span's end so typing continues after the literal.
                        liveLiteralSpan.Inlines.Clear();
                        foreach (char c in literalBuffer.ToString())
                        {
                            liveLiteralSpan.Inlines.Add(new Run(c.ToString()));
                        }
                        MainTxt.CaretPosition = liveLiteralSpan.ContentEnd;
                    }
                }
                else
                {
                    AppLogger.Logger.Information("Space inside quotes blocked due to configuration.{@eventId} {@correlationId}", eventId, correlationId);
                }
            }

            // Only the key code is checked, not Shift or other modifiers.
            if (isInsideQuotes && e.Key == Key.Oem5)
            {
                e.Handled = true;

                if (AppSettings.GetSetting("SetAllowBackslash") == "true")
                {
                    literalBuffer.Append('\\');

                    if (liveLiteralSpan != null)
                    {
                        liveLiteralSpan.Inlines.Clear();
                        foreach (char c in literalBuffer.ToString())
                        {
                            liveLiteralSpan.Inlines.Add(new Run(c.ToString()));
                        }
                        MainTxt.CaretPosition = liveLiteralSpan.ContentEnd;
                    }
                }
                else
                {
                    AppLogger.Logger.Information("Backslash inside quotes blocked due to configuration.");
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so a key already marked handled stays handled.
            AppLogger.Logger.Error(ex, "An error occurred in MainTxt_PreviewKeyDown(). {@eventId} {@correlationId}", eventId, correlationId);

        }
    }
        public void StartUpdateBlink()
        {
            UpdateButton.Visibility = Visibility.Visible;
            try
            {
                _updateBlinkStoryboard = (Storyboard)FindResource("UpdateBlinkStoryboard");
                // Passing true makes the storyboard controllable, which Stop(this) in
                // StopUpdateBlink needs. Errors, such as a missing resource, are ignored and leave
                // the button visible without blinking.
                _updateBlinkStoryboard.Begin(this, true);
            }
            catch
            {
            }
        }

        private void StopUpdateBlink()
        {
            try
            {
                if (_updateBlinkStoryboard == null)
                {
                    // The storyboard is looked up here when it is null, so stopping also works if
                    // the blink never started.
                    _updateBlinkStoryboard = (Storyboard)FindResource("UpdateBlinkStoryboard");
                }
                _updateBlinkStoryboard!.Stop(this);
                // Sets the button fully opaque once the animation is stopped.
                UpdateButton.Opacity = 1;
            }
            catch
            {
            }
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            StopUpdateBlink();
            // The button is disabled during the download to block repeat clicks. Each failure path
            // below turns it back on and restores the "Updates Available" label.
            UpdateButton.IsEnabled = false;
            UpdateButton.Content = "Downloading...";

            var app = (App)Application.Current;
            const string hub = "capture.updates";
            string httpsUrl = app.InstallerKey;

            if (string.IsNullOrEmpty(httpsUrl))
            {
                MessageBox.Show("Installer URL not found.", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateButton.IsEnabled = true;
                UpdateButton.Content = "Updates Available";
                return;
            }

            string? installerPath = await AutoUpdater.DownloadUpdateInstallerAsync(hub, httpsUrl);

            // A null or empty path counts as a failed download.
            if (!string.IsNullOrEmpty(installerPath))
            {
                var launchResult = await AutoUpdater.LaunchInstallerWithResultAsync(installerPath);
                // The launch result is saved before Started is checked, so both success and
                // failure are recorded.
                await InstallLogger.SaveInstallResultAsync(launchResult, installerPath);
                if (launchResult.Started)
                {
                    Application.Current.Shutdown();
                }
                else
                {
                    MessageBox.Show("Failed to launch installer.", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    UpdateButton.IsEnabled = true;
                    UpdateButton.Content = "Updates Available";
                }
            }
            else
            {
                MessageBox.Show("Failed to download update.", "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                UpdateButton.IsEnabled = true;
                UpdateButton.Content = "Updates Available";
            }
        }

        private bool IsStepKeyLoaded(WorkflowStep s)
        {
            // Compares the step key with the first item of each loaded tuple; returns false when
            // loadedKeys is empty.
            return loadedKeys.Select(k => k.Item1).Contains(s.Key);
        }
    }
}
