using System.Windows.Controls;
using System.Windows.Media;

namespace NordeRia
{
    /// <summary>
    /// A TextBox that shows its HelpText, greyed, as its text while it is empty. The help text
    /// is selected, so typing replaces it.
    /// </summary>
    public class ExtendedTextBox : TextBox
    {
        private string _HelpText = string.Empty;
        private Brush _TextForeground;

        public string HelpText
        {
            get => _HelpText;
            set
            {
                _HelpText = value ?? string.Empty;
                ShowHelpText();
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            // Text other than the help text gets back the foreground it had before the help text
            // was shown.
            if (Text != _HelpText && _TextForeground != null)
            {
                Foreground = _TextForeground;
                _TextForeground = null;
            }
            ShowHelpText();
            base.OnTextChanged(e);
        }

        private void ShowHelpText()
        {
            if (!string.IsNullOrEmpty(Text) || string.IsNullOrEmpty(_HelpText))
                return;
            _TextForeground ??= Foreground;
            Foreground = Brushes.Gray;
            Text = _HelpText;
            SelectAll();
        }
    }
}
