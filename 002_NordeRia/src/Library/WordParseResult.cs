/*
 * Holds what the workflow parser extracts from a Word document: header text, numbered steps, step
 * lists keyed by function name, and appendix lines keyed by heading.
 */
using System.Collections.Generic;

namespace NordeRia.Library
{
	public class WordParseResult
	{
		public string Title { get; init; }
		public string Volume { get; init; }
		public string Version { get; init; }
		public List<StepDto> Steps { get; init; } = new List<StepDto>();
		public Dictionary<string, List<StepDto>> Functions { get; init; } = new Dictionary<string, List<StepDto>>();
		public Dictionary<string, List<string>> Appendices { get; init; } = new Dictionary<string, List<string>>();
	}
}
