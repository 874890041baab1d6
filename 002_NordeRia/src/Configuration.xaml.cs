using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NordeRia.Library;

namespace NordeRia
{
    /// <summary>
    /// The settings window. Each check box, radio button and text box stands for one setting and
    /// shows its stored value from the moment the window is made, so the program also builds it
    /// unshown just to read them. Save writes them back.
    /// </summary>
    public partial class Configuration : Window
    {
        /// <summary>
        /// Switches stored as "true"/"false". "Never" has no setting of its own: it is the state
        /// where none of the complexity settings is on.
        /// </summary>
        private readonly Dictionary<ToggleButton, string> _Switches;

        private readonly Dictionary<TextBox, string> _Texts;

        public Configuration()
        {
            InitializeComponent();

            _Switches = new Dictionary<ToggleButton, string>
            {
                { rbWhenSave, "ComplexitySave" },
                { rbWhenClose, "ComplexityClose" },
                { rbWhenSync, "ComplexitySynch" },
                { rbAlways, "Always" },
                { chkCut, "Cut" },
                { chkCopy, "Copy" },
                { chkPaste, "Paste" },
                { chkAutoComplete, "AutoComplete" },
                { chkAutoLiteralFormatting, "SetAutoLiteralFormatting" },
                { chkAllowSpace, "SetAllowSpace" },
                { chkAllowBackslash, "SetAllowBackslash" },
                { chkOpenAsMaximize, "OpenAsMaximize" },
                { chkAutoSave, "AutoSave" },
                { chkRetainLog, "RetainLog" }
            };
            _Texts = new Dictionary<TextBox, string>
            {
                { txtEnableAutoSave, "txtEnableAutoSave" },
                { txtLogDirectory, "txtLogDirectory" },
                { txtRetainPriod, "txtRetainPriod" }
            };

            foreach (var setting in _Switches)
            {
                setting.Key.IsChecked = AppSettings.GetSetting(setting.Value) == "true";
            }
            rbNever.IsChecked = rbWhenSave.IsChecked == false && rbWhenClose.IsChecked == false && rbWhenSync.IsChecked == false && rbAlways.IsChecked == false;
            // The editor completes fields only in mode 1.
            chkAutoCompletionMode.IsChecked = AppSettings.GetSetting("AutoCompletionMode") == "1";
            foreach (var setting in _Texts)
            {
                setting.Key.Text = AppSettings.GetSetting(setting.Value) ?? string.Empty;
            }
            // With no folder set, the logger writes to its default one.
            if (txtLogDirectory.Text == string.Empty)
            {
                txtLogDirectory.Text = "C:\\CaptureLogs";
            }
        }

        /// <summary>
        /// Makes the settings window and shows it.
        /// </summary>
        public static Configuration ShowData()
        {
            Configuration window = new Configuration() { Owner = Application.Current.MainWindow };
            window.Show();
            return window;
        }

        private void SaveBtnClick(object sender, RoutedEventArgs e)
        {
            // Both are read as whole numbers (the auto-save interval in minutes, the log retention
            // in days); empty leaves the feature off.
            foreach (TextBox number in new[] { txtEnableAutoSave, txtRetainPriod })
            {
                if (number.Text.Trim() != string.Empty && !int.TryParse(number.Text.Trim(), out _))
                {
                    MessageBox.Show(this, "Please enter a whole number.", "Capture", MessageBoxButton.OK, MessageBoxImage.Warning);
                    number.Focus();
                    return;
                }
            }

            foreach (var setting in _Switches)
            {
                AppSettings.SetSetting(setting.Value, setting.Key.IsChecked == true ? "true" : "false");
            }
            AppSettings.SetSetting("AutoCompletionMode", chkAutoCompletionMode.IsChecked == true ? "1" : "0");
            foreach (var setting in _Texts)
            {
                AppSettings.SetSetting(setting.Value, setting.Key.Text.Trim());
            }
            // An empty folder is removed, so the default folder is used.
            if (txtLogDirectory.Text.Trim() == string.Empty)
            {
                AppSettings.RemoveSetting("txtLogDirectory");
            }
            Close();
        }

        private void CancelBtnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
