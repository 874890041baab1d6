using System.Windows;

namespace NordeRia
{
    /// <summary>
    /// The window "Unit Test" in the main menu opens: an empty test window owned by the main window.
    /// </summary>
    public class NordeRiaTest : Window
    {
        public NordeRiaTest()
        {
            Title = "Capture - Unit Test";
            Width = 400;
            Height = 300;
            Owner = Application.Current.MainWindow;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }
}
