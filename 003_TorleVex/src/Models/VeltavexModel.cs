/*
 * Holds a document's paragraphs, split between named sections and a list with no section; section
 * lookups ignore case.
 */
using System.Collections;
using System.Collections.Generic;

namespace TorleVex.Models
{
    public class VeltavexModel
    {
        public SectionCollection Sections { get; } = new();
        public List<string> UnsectionedParagraphs { get; } = new();

        public bool HasSectionNamed(string name) => Sections.ContainsSectionName(name);

        /// <summary>
        /// Lazy: yields every sectioned paragraph first, then the unsectioned ones; changing either
        /// collection mid-enumeration throws.
        /// </summary>
        public IEnumerable<string> AllParagraphs()
        {
            foreach (var s in Sections.GetAllSections())
                foreach (var p in s.Value)
                    yield return p;

            foreach (var p in UnsectionedParagraphs)
                yield return p;
        }
    }
}
