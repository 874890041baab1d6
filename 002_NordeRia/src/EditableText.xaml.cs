/*
 * Makes a TextBox look like plain text until it has focus: the constructor saves its original
 * brushes and hides the border and background, gaining focus restores them, and losing focus hides
 * them again with the unedited foreground.
 */
using System.Windows;
using System.Windows.Media;

namespace NordeRia
{
    /// <summary>
    /// Interaction logic for EditableText.xaml
    /// </summary>
    public partial class EditableText : System.Windows.Controls.TextBox
    {
        public Brush UneditedForeground
        {
            get => _UneditedForeground;
            set
            {
                _UneditedForeground = value;
                // While the box is focused, the new brush is only stored and appears at the next
                // focus loss.
                if (IsFocused == false)
                    Foreground = _UneditedForeground;
            }
        }
        private Brush _UneditedForeground = Brushes.DarkGray;

        Brush _DefaultBorderBrush;
        Brush _DefaultBackground;
        Brush _DefaultForeground;

        public EditableText()
        {
            InitializeComponent();

            // Read after InitializeComponent so that brushes set in XAML are saved before they are
            // replaced below.
            _DefaultBorderBrush = BorderBrush;
            _DefaultBackground = Background;
            _DefaultForeground = Foreground;

            BorderBrush = Brushes.Transparent;
            Background = Brushes.Transparent;
            Foreground = UneditedForeground;
        }

        private void TextBox_GotFocus(
            object sender,
            RoutedEventArgs e)
        {
            BorderBrush = _DefaultBorderBrush;
            Background = _DefaultBackground;
            Foreground = _DefaultForeground;
        }

        private void TextBox_LostFocus(
            object sender,
            RoutedEventArgs e)
        {
            // Mirrors the constructor's resting look.
            BorderBrush = Brushes.Transparent;
            Background = Brushes.Transparent;
            Foreground = UneditedForeground;
        }
    }
}
