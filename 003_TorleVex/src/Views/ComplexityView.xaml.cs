/*
 * Code-behind for a view whose run button only writes a console message, and only when its
 * DataContext is a ComplexityViewModel.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace TorleVex.Views
{
    public partial class ComplexityView : UserControl
    {
        public ComplexityView()
        {
            InitializeComponent();
        }

        private void RunMicroVELTAVEXButton_Click(object sender, RoutedEventArgs e)
        {
            // A null or different DataContext makes the click do nothing.
            if (DataContext is TorleVex.ViewModels.ComplexityViewModel)
            {
                Console.WriteLine("Running MicroVELTAVEX...");
            }
        }
    }
}
