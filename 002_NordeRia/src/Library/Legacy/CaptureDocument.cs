/*
 * Plain data holder for a capture document's name, published flag, version string and version
 * date, with no behavior.
 */
using System;
using NordeRia;
using NordeRia.Library.Hub;


namespace NordeRia.Library.Legacy
{
    public class CaptureDocument
    {
        public string Name        { get; set; }
        public bool   IsPublished { get; set; }
        public string Version     { get; set; }
        public DateTime VersionDate { get; set; }
    }
}
