/*
 * Window that shows an analysis string. The constructor keeps it in Analysis and copies it once
 * into txtAnalysisResults, so later changes to Analysis do not update the box.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Windows;

namespace NordeRia.Controls
{
    /// <summary>
    /// Interaction logic for AnalyzeTranscript.xaml
    /// </summary>
    public partial class AnalyzeTranscript : Window
    {
        public string Analysis { get; set; }
        public AnalyzeTranscript(string analysis)
        {
            InitializeComponent();
            Analysis = analysis;
            txtAnalysisResults.Text = Analysis;
        }      
    }
}
