using System;
using System.Windows;

namespace TorleVex
{
    /// <summary>Application entry point. Makes sure the local service is running on startup.</summary>
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // NordeRia's Workflow logs through AppLogger.Logger, which is set up here as NordeRia's own start does.
            NordeRia.AppLogger.Initialize();
            // Exceptions escaping an async void method would reach the dispatcher uncaught.
            try
            {
                // OnStartup returns at this await, so the main window may open first.
                await LocalServiceBootstrapper.EnsureRunningAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to start local service.\n\n{ex.Message}",
                    "VELTAVEX Sync", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
