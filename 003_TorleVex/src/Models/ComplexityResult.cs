/*
 * Holds named complexity metrics and a text overall score; Metrics is an ObservableCollection, so
 * bound lists update as items are added.
 */
using System.Collections.ObjectModel;

namespace TorleVex.Models
{
    public class ComplexityResult
    {
        public ObservableCollection<ComplexityMetric> Metrics { get; } = new();
        public string OverallScore { get; set; } = "";
    }

    public class ComplexityMetric
    {
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }
}
