/*
 * Asks the user to choose between two options. The choice is stored as the string "Inclusion" or
 * "Exclusion", and setting DialogResult to true closes the dialog when it was opened with
 * ShowDialog.
 */
using System.Windows;

namespace NordeRia.Controls
{
    public partial class SelectionDialog : Window
    {
        public string SelectionResult { get; private set; }

        public SelectionDialog()
        {
            InitializeComponent();
        }

        private void InclusionButton_Click(object sender, RoutedEventArgs e)
        {
            SelectionResult = "Inclusion";
            DialogResult = true;
        }

        private void ExclusionButton_Click(object sender, RoutedEventArgs e)
        {
            SelectionResult = "Exclusion";
            DialogResult = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }
    }
}
