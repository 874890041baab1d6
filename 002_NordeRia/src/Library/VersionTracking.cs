/*
 * Holds a creation date, two version strings and raw workflow text. Outside the class, only Create
 * can set the three properties that have private setters, while UnparsedWorkflow stays publicly
 * settable.
 */
using Newtonsoft.Json;
using System;

namespace NordeRia.Library
{
    public class VersionTracking
    {
        public DateTime CreationDate { get; private set; }
        public string Version { get; private set; }
        public string CaptureVersion { get; private set; }
        public string UnparsedWorkflow { get; set; }

        public static VersionTracking Create(DateTime creationDate, string version, string unparsedWorkflow, string captureVersion)
        {
            return new VersionTracking()
            {
                CreationDate = creationDate,
                Version = version,
                CaptureVersion = captureVersion,
                UnparsedWorkflow = unparsedWorkflow
            };
        }

        /// <summary>
        /// Leaves every property at its default: null strings and DateTime.MinValue.
        /// </summary>
        public VersionTracking() { }
    }
}
