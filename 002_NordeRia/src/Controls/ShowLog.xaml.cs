/*
 * Displays the log text passed in, copying it into the text box once at construction; later
 * changes to Log do not update the box.
 */
using System.Windows;
using System.Windows.Controls;

namespace NordeRia.Controls
{
    public partial class ShowLog : Window
    {
        public string Log { get; set; }

        public ShowLog(string log)
        {
            InitializeComponent();
            Log = log;
            txtExclusionLog.Text = Log;
        }
    }
}
