using System.Collections.Generic;
using System;
using System.Collections;

namespace TorleVex.Models
{
    public class SectionCollection
    {
        /// <summary>
        /// Headings compare case-insensitively, so "Scope" and "SCOPE" share one list, and the
        /// first spelling added stays the key.
        /// </summary>
        private readonly Dictionary<string, List<string>> _sections = new(StringComparer.OrdinalIgnoreCase);
        // Add a section heading if not already present.
        internal void TryAddHeading(string heading)
        {
            // An existing heading keeps its paragraphs.
            if (!_sections.ContainsKey(heading))
                _sections[heading] = new List<string>();
        }

        // Append a paragraph to the named section. Creates the section if missing.
        internal void AddToSection(string heading, string paragraph)
        {
            if (!_sections.TryGetValue(heading, out var list))
            {
                list = new List<string>();
                _sections[heading] = list;
            }
            // Paragraphs keep insertion order, and duplicates are kept.
            list.Add(paragraph);
        }

        // True if the given section heading exists in the document.
        public bool ContainsSectionName(string name) => _sections.ContainsKey(name);

        // Read-only view of all sections and their paragraph lists.
        public IReadOnlyDictionary<string, List<string>> GetAllSections() => _sections;


        public System.Collections.Generic.IEnumerable<string> SectionNames => _sections.Keys;
    }
}
