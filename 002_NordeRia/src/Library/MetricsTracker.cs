/*
 * Keeps usage counters as string settings in AppSettings, with one setting per MetricTypes value,
 * named by the enum's ToString. IncrementMetric reads the count, adds one and writes it back, and
 * GetMetric reads the same setting. LastReported parses the MetricsLastReported setting, and
 * MetricsDisplay pairs each metric with a readable label.
 */
using System;
using System.Collections.Generic;

namespace NordeRia.Library
{
    public class MetricsTracker
    {
        private const int REPORT_AFTER_DAYS = 14;
        public static DateTime LastReported
        {
            get
            {
                DateTime lastReported;
                string lastReportedStr = AppSettings.GetSetting("MetricsLastReported");
                // The setting must be non-blank and parse as a date to be returned.
                if (!string.IsNullOrWhiteSpace(lastReportedStr) && DateTime.TryParse(lastReportedStr, out lastReported))
                {
                    return lastReported;
                }
                // Returns DateTime's default value, midnight on January 1 of year 1, when the
                // setting is absent or unparseable.
                return new DateTime();
            }
        }

        #region Constructor
        public MetricsTracker()
        {

        }
        #endregion

        #region Events
        public static void IncrementMetric(MetricTypes metric)
        {
            int metricValue = 0;
            // TryParse leaves metricValue at 0 when the setting is missing or not a number, so the
            // stored count restarts at "1" in that case.
            int.TryParse(AppSettings.GetSetting(metric.ToString()), out metricValue);
            AppSettings.SetSetting(metric.ToString(), (metricValue + 1).ToString(), true);
        }

        private static int GetMetric(MetricTypes metric)
        {
            // Returns 0 when the setting is absent, blank or not an integer.
            if(AppSettings.HasSetting(metric.ToString()))
            {
                int metricValue = 0;
                string metricStr = AppSettings.GetSetting(metric.ToString());
                if(!string.IsNullOrWhiteSpace(metricStr) && int.TryParse(metricStr, out metricValue))
                {
                    return metricValue;
                }
            }

            return 0;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Each MetricTypes key maps to the label shown for that counter.
        /// </summary>
        public static Dictionary<MetricTypes, string> MetricsDisplay = new Dictionary<MetricTypes, string>() 
        { 
            { MetricTypes.CaptureLaunched, "Capture Launched" }, 
            { MetricTypes.DocumentSaved, "Document Saved" },
            { MetricTypes.BasicReached, "Basic Complexity Reached" },
            { MetricTypes.SimpleReached, "Simple Complexity Reached" },
            { MetricTypes.MediumReached, "Medium Complexity Reached" },
            { MetricTypes.DifficultReached, "Difficult Complexity Reached" },
            { MetricTypes.CustomReached, "Custom Complexity Reached" },
            { MetricTypes.AppendixCreated, "Appendix Created" },
            { MetricTypes.FunctionCreated, "Function Created" },
            { MetricTypes.AttachmentAdded, "Attachment Created" }
        };
        #endregion
    }
}
