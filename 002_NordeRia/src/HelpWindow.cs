/*
 * Shows the application's help text in a borderless window with its own chrome. The constructor
 * chooses test or production branding from the assembly title, then loads an RTF document embedded
 * in the assembly into ValueTxt. The chrome buttons minimize, maximize and close the window, and
 * Escape closes it as well.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using NordeRia.Library;

namespace NordeRia
{
    public partial class HelpWindow : Window
    {
        private string productName;
        public HelpWindow()
        {
            InitializeComponent();

            // Both the title and the help resource are read from the assembly that contains
            // HelpWindow.
            var helpAssembly = typeof(HelpWindow).Assembly;
            var info = helpAssembly.GetCustomAttribute<AssemblyTitleAttribute>();
            productName = info.Title;
            // A title containing "Test" selects the blue frame, white text, the icon from the
            // TestIcon setting and the watermark. Any other title gets black text and the ProdIcon
            // icon.
            if (productName.Contains("Test"))
            {
                TitleBarText.Text = "Test Capture - Help";
                TitleBarText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
                FrameOuter.Background = "#006699".ToSolidColorBrush();
                this.Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["TestIcon"]));
                txtWaterMark.Visibility = Visibility.Visible;
            }
            else
            {
                TitleBarText.Text = "Capture - Help";
                TitleBarText.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                this.Icon = new BitmapImage(new Uri(ConfigurationManager.AppSettings["ProdIcon"]));
            }
            // The resource is looked up by its full manifest name. Everything is selected first so
            // that Load replaces the box's whole content with the RTF, instead of inserting it at
            // the caret.
            using (Stream stream = helpAssembly.GetManifestResourceStream("NordeRia.Resources.Help.rtf"))
            {
                ValueTxt.SelectAll();
                ValueTxt.Selection.Load(stream, DataFormats.Rtf);
            }
        }

        public MainWindow MainWindow { get; set; }

        #region Event Handlers

        private void ChromeButtonHover(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = 1;
        }

        private void ChromeButtonHoverOut(object sender, MouseEventArgs e)
        {
            ((Border)sender).Opacity = .5;
        }

        private void MinimizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        private void MaximizeBtnClick(object sender, MouseButtonEventArgs e)
        {
            // Toggles between maximized and normal; a minimized window becomes maximized.
            this.WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }

        private void WindowStateChanged(object sender, EventArgs e)
        {
            // While maximized, the title bar margin is 6,6,6,0 instead of 4,0,4,0, and the chrome
            // buttons' right margin is 7 instead of 1.
            TitleBar.Margin = (this.WindowState == WindowState.Maximized)
                              ? new Thickness(6, 6, 6, 0)
                              : new Thickness(4, 0, 4, 0);

            ChromeButtons.Margin = (this.WindowState == WindowState.Maximized)
                ? new Thickness(0, 3, 7, 0)
                : new Thickness(0, 3, 1, 0);
        }

        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        #endregion

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // As a Preview handler, this sees Escape before the focused text box does and closes
            // the window.
            if (e.Key == Key.Escape)
                Close();
        }
    }
}
