using System;
using System.Windows;

namespace NordeRia
{
    /// <summary>
    /// Runs a user operation so that a failure is logged and shown to the user instead of
    /// ending the program.
    /// </summary>
    public static class SafeOperation
    {
        /// <summary>
        /// Runs the body. An exception it throws is written to the program's log under the
        /// operation's name, and the user is told that the operation failed.
        /// </summary>
        public static void Execute(string name, Action body)
        {
            try
            {
                body();
            }
            catch (Exception ex)
            {
                AppLogger.Logger?.Error(ex, "Operation {Operation} failed.", name);
                MessageBox.Show($"{name} failed.\r\n\r\n{ex.Message}", "Capture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
