/*
 * Code-behind whose button selects the second tab of the Tabs control and then moves keyboard
 * focus to it.
 */
using System.Windows;
using System.Windows.Controls;

namespace TorleVex.Views
{
    public partial class MainUtilityView : UserControl
    {
        public MainUtilityView()
        {
            InitializeComponent();
        }

        private void OpenComplexityTab_Click(object sender, RoutedEventArgs e)
        {
            // Switch to the complexity tab (index 1)
            if (Tabs != null && Tabs.Items.Count > 1)
            {
                Tabs.SelectedIndex = 1;

                // Focus is queued through the dispatcher so the selection change is handled first,
                // and it is skipped if the selected item is not a TabItem.
                Dispatcher.InvokeAsync(() =>
                {
                    if (Tabs.SelectedItem is TabItem ti)
                    {
                        ti.Focus();
                    }
                });
            }
        }
    }
}
