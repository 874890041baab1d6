/*
 * Window that shows one of three analysis texts passed to its constructor, chosen by index in
 * analysisTypeComboBox, and offers a key-and-text search for the JSON analysis. Choosing the third
 * entry shows the raw JSON and fills searchKeysComboBox with the property names of the array's
 * first object. searchButton_Click then filters the array's objects by the selected key and
 * replaces the text box with the matches. Both steps cut everything after the last ']' before
 * parsing. Both also swallow parse errors, and the search shows an error line instead. Selecting
 * the third entry again restores the full JSON.
 */
using NordeRia.Library;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace NordeRia.Controls
{
    /// <summary>
    /// Interaction logic for AnalysisOutput.xaml
    /// </summary>
    public partial class AnalysisOutput : Window
    {
        private static readonly ILogger<AnalysisOutput> _logger = LoggerFactory.Create(builder => builder.AddSerilog()).CreateLogger<AnalysisOutput>();
        public string? _storedJsonAnalysis { get; set; }
        public string _videoSummary { get; set; }
        public string _videoTracklist { get; set; }
        public AnalysisOutput(string storedJsonAnalysis, string videoSummary, string videoTracklist)
        {
            EventId eventId = new EventId("Configuration".GetHashCode(), "Configuration");
            var correlationId = Guid.NewGuid();
            try
            {
                _logger.LogInformation(eventId, "AnalysisOutput initialized successfully.CorrelationId:{correlationId}", correlationId);
            }
            catch (Exception ex)
            {
                _logger.LogError(eventId, ex, "Error initializing AnalysisOutput.CorrelationId:{correlationId}", correlationId);
            }

            InitializeComponent();
            _storedJsonAnalysis = storedJsonAnalysis;
            _videoSummary = videoSummary;
            _videoTracklist = videoTracklist;
        }

        private void analysisTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the detailed analysis is JSON, so only it offers the key search.
            switch (analysisTypeComboBox.SelectedIndex)
            {
                // Any index other than 0 to 2, including -1 for no selection, leaves the text and
                // the search panel as they are.
                case 0:
                    txtAIAnalysis.Text = _videoSummary;
                    searchPanel.Visibility = Visibility.Collapsed;
                    break;
                case 1:
                    txtAIAnalysis.Text = _videoTracklist;
                    searchPanel.Visibility = Visibility.Collapsed;
                    break;
                case 2:
                    txtAIAnalysis.Text = _storedJsonAnalysis;
                    PopulateSearchKeys();
                    searchPanel.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void PopulateSearchKeys()
        {
            // With no JSON, the key combo box is left as it is.
            if (string.IsNullOrEmpty(_storedJsonAnalysis)) return;

            try
            {
                // Clean the JSON first - remove trailing text after final ]
                string cleanedJson = _storedJsonAnalysis;
                // For the text [{"a":1}] done, the cut keeps [{"a":1}]; if there is no ']' at all,
                // the text is parsed whole.
                int lastBracketPos = _storedJsonAnalysis.LastIndexOf("]");
                if (lastBracketPos >= 0)
                {
                    cleanedJson = _storedJsonAnalysis.Substring(0, lastBracketPos + 1);
                }

                // Parse the JSON to extract keys from the first object
                using (JsonDocument document = JsonDocument.Parse(cleanedJson))
                {
                    JsonElement root = document.RootElement;
                    if (root.ValueKind == JsonValueKind.Array && root.GetArrayLength() > 0)
                    {
                        // Keys come from the first element only, so a property that appears only
                        // in later objects is not offered. A first element that is not an object
                        // throws, and the exception is swallowed below.
                        JsonElement firstItem = root[0];
                        List<string> keys = new List<string>();
                        foreach (var property in firstItem.EnumerateObject())
                        {
                            keys.Add(property.Name);
                        }

                        // Populate ComboBox on the UI thread
                        Dispatcher.Invoke(() =>
                        {
                            searchKeysComboBox.Items.Clear();
                            foreach (string key in keys)
                            {
                                searchKeysComboBox.Items.Add(key);
                            }

                            // Select the first key
                            if (searchKeysComboBox.Items.Count > 0)
                            {
                                // Selecting index 0 makes the search usable at once, since
                                // searchButton_Click returns early when no key is selected.
                                searchKeysComboBox.SelectedIndex = 0;
                            }
                        });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        private void searchButton_Click(object sender, RoutedEventArgs e)
        {
            // A missing key, empty JSON or empty search box does nothing. A box holding only
            // spaces passes this check and searches for the empty string, which Contains reports
            // as found in any string.
            if (string.IsNullOrEmpty(_storedJsonAnalysis) ||
                searchKeysComboBox.SelectedItem == null ||
                string.IsNullOrEmpty(searchInputBox.Text))
                return;

            try
            {
                // Clean the JSON first - remove trailing text after final ]
                string cleanedJson = _storedJsonAnalysis;
                int lastBracketPos = _storedJsonAnalysis.LastIndexOf("]");
                if (lastBracketPos >= 0)
                {
                    cleanedJson = _storedJsonAnalysis.Substring(0, lastBracketPos + 1);
                }

                // SelectedItem is one of the key strings added in PopulateSearchKeys.
                string selectedKey = searchKeysComboBox.SelectedItem.ToString();
                string searchValue = searchInputBox.Text.Trim();

                // Parse the JSON
                JsonElement root = JsonDocument.Parse(cleanedJson).RootElement;
                List<JsonElement> matchingItems = new List<JsonElement>();

                // Search through the array
                foreach (JsonElement item in root.EnumerateArray())
                {
                    // Objects without the selected key are skipped and never matched.
                    if (item.TryGetProperty(selectedKey, out JsonElement keyValue))
                    {
                        // Handle different property types
                        if (keyValue.ValueKind == JsonValueKind.Array)
                        {
                            // For array properties
                            bool foundInArray = false;
                            foreach (JsonElement arrayItem in keyValue.EnumerateArray())
                            {
                                // An array matches if any element contains the text, ignoring
                                // case. GetString throws on a non-string element, which ends in
                                // the error message below.
                                if (arrayItem.GetString()?.Contains(searchValue, StringComparison.OrdinalIgnoreCase) == true)
                                {
                                    foundInArray = true;
                                    break;
                                }
                            }

                            if (foundInArray)
                            {
                                matchingItems.Add(item);
                            }
                        }
                        else
                        {
                            // For string and other properties
                            if (keyValue.ToString().Contains(searchValue, StringComparison.OrdinalIgnoreCase))
                            {
                                // Reached when the value's ToString contains the search text; that
                                // is the plain text for a string and the raw JSON text otherwise,
                                // so searching 42 also matches a value of 142.
                                matchingItems.Add(item);
                            }
                        }
                    }
                }

                // Format and display the results
                if (matchingItems.Any())
                {
                    // Write the matches as indented JSON
                    JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true };
                    // Whole matching objects are written back, so the text box then shows a
                    // smaller JSON array rather than just the matched values.
                    string formattedJson = JsonSerializer.Serialize(matchingItems, options);

                    txtAIAnalysis.Text = formattedJson;
                }
                else
                {
                    txtAIAnalysis.Text = $"No matches found for '{searchValue}' in {selectedKey}";
                }
            }
            catch (Exception)
            {
                // Any parse or element-type failure during the search lands here and replaces the
                // displayed text.
                txtAIAnalysis.Text = "Error performing search. Please check the logs.";
            }
        }
    }
}
