/*
 * Collects a comment and a username in a dialog, with the username taken from the main window's
 * text box. The window is styled one of two ways, depending on whether the assembly title contains
 * "Test". The Save and Cancel buttons only raise events and never close the window themselves, so
 * the owner decides what happens next. The owner then reads the entered values through the
 * getters, which double every single quote.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Library = NordeRia.Library;

namespace NordeRia.Controls
{
    public partial class SaveCommentsWindow : Window
    {
        // Local variables
        private string productName;

        // Public events
        public event EventHandler Cancel;
        public event EventHandler Save;

        public SaveCommentsWindow()
        {
            InitializeComponent();

            UsernameTextBox.Text = MainWindow.Current.UsernameTxt.Text;

            // Get product info
            var assembly = typeof(NordeRia.HelpWindow).Assembly;
            var assemblyTitleAttribute = assembly.GetCustomAttribute<System.Reflection.AssemblyTitleAttribute>();
            // If the assembly has no title attribute, this line throws.
            productName = assemblyTitleAttribute.Title;

            // Contains is case-sensitive, so only the exact text "Test" selects the test styling.
            if (!productName.Contains("Test"))
            {
                this.Title = "Capture - Add Comment";
                TitleBarText.Foreground = Library.Tools.ToSolidColorBrush("#AAAAAA");
                FrameOuter.Background = new SolidColorBrush(Colors.Black);
            }
            else
            {
                TitleBarText.Text = "Test Capture - Add Comment";
                TitleBarText.Foreground = new SolidColorBrush(Colors.White);
                FrameOuter.Background = Library.Tools.ToSolidColorBrush("#006699");
                txtWaterMark.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// For example, "O'Neil" is returned as "O''Neil".
        /// </summary>
        public string GetComments()
        {
            // Escape single quotes to avoid breaking DB inserts
            return CommentsTextBox.Text.Replace("'", "''");
        }

        public string GetUsername()
        {
            // Escape single quotes to avoid breaking DB inserts
            return UsernameTextBox.Text.Replace("'", "''");
        }

        #region Chrome event handlers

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

        private void CloseBtnClick(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        #endregion

        #region Button events

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // The clicked button is passed as the sender, and the window stays open unless a
            // subscriber closes it.
            Cancel?.Invoke(sender, e);
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            Save?.Invoke(sender, e);
        }

        #endregion

        // Enable save button only when comments are present
        private void CommentsTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only the length is checked, so a single space is enough to enable Save.
            SaveBtn.IsEnabled = CommentsTextBox.Text.Length > 0;
        }
    }
}
