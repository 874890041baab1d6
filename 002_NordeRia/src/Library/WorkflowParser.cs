/*
 * Turns a Word .docx workflow document into a WordParseResult by unpacking the package into a
 * per-user local folder and reading word/document.xml with LINQ to XML. One pass over the body
 * flattens each non-table paragraph and each table row into a text entry, marking colored runs
 * with bracket pairs. A second pass over list numbering properties builds dotted step keys such as
 * "2.1". Steps pair each key with an entry shifted by where the first MiniHead-styled paragraph
 * sits. Functions and Appendices are cut from the entries after the first "Function:" and
 * "Appendix" lines, and title, volume and version come from fixed positions among text nodes.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Text;

namespace NordeRia.Library
{
	public static class WorkflowParser
	{
		public static WordParseResult ParseWordToDtos( string fileName )
		{
			WordParseResult result = new WordParseResult();
			// The document is copied to a fixed name under the user's local application data
			// folder so it can be opened as a zip archive; each call overwrites the previous copy.
			string wordFolder = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), "TALTETRA Capture" );
			string wordRoot = Path.Combine( wordFolder, "word" );
			if( !Directory.Exists( wordFolder ) )
			{
				Directory.CreateDirectory( wordFolder );
			}
			if( !Directory.Exists( wordRoot ) )
			{
				Directory.CreateDirectory( wordRoot );
			}
			File.Copy( fileName, Path.Combine( wordRoot, "word.zip" ), overwrite: true );
			string zipPath = Path.Combine( wordRoot, "word.zip" );
			string extractPath = Path.Combine( wordRoot, "extract" );
			// ExtractToDirectory throws when a file it would write already exists, so the
			// extraction left by a previous call is removed first.
			if( Directory.Exists( extractPath ) )
			{
				Directory.Delete( extractPath, recursive: true );
			}
			ZipFile.ExtractToDirectory( zipPath, extractPath );
			XDocument doc = XDocument.Load( Path.Combine( wordRoot, "extract", "word", "document.xml" ) );
			XNamespace ns = doc.Root.Name.Namespace;
			// Paragraphs inside table rows are gathered here so the main loop can skip them; their
			// text is taken once, through the row branch instead.
			IEnumerable<XElement> tableParagraphs = doc.Root.Descendants( ns + "tr" ).Descendants( ns + "p" );
			IEnumerable<XElement> allRelevantElements = doc.Root.Descendants();
			List<string> allContents = new List<string>();
			// stepOffset ends as the number of entries added before the first MiniHead-styled
			// paragraph, minus one; isMiniHead is never cleared, so the offset stops moving from
			// that paragraph on. E.g. three entries before it leave stepOffset at 2, and step 0
			// later reads entry 3, the MiniHead paragraph itself.
			int stepOffset = -1;
			bool isMiniHead = false;
			foreach( XElement element in allRelevantElements )
			{
				if( element.Name == ns + "p" && !tableParagraphs.Contains( element ) ) // paragraph
				{
					XElement pStyleElement = element.Descendants( ns + "pStyle" ).FirstOrDefault();
					if( pStyleElement != null )
					{
						XAttribute valAttr = pStyleElement.Attribute( ns + "val" );
						if( valAttr != null && valAttr.Value == "MiniHead" )
						{
							isMiniHead = true;
						}
					}
					if( !isMiniHead )
					{
						++stepOffset;
					}
					IEnumerable<XElement> runs = element.Descendants( ns + "r" );
					StringBuilder sb = new StringBuilder();
					foreach( XElement runElement in runs )
					{
						XElement textValueElement = runElement.Descendants( ns + "t" ).FirstOrDefault();
						if( textValueElement == null )
						{
							continue;
						}
						string colorValue = "";
						XElement colorElement = runElement.Descendants( ns + "color" ).FirstOrDefault();
						if( colorElement != null && colorElement.Attribute( ns + "val" ) != null )
						{
							colorValue = colorElement.Attribute( ns + "val" ).Value;
						}
						// Each run is trimmed and wrapped in a bracket pair chosen by its color
						// value, then one space is restored on each side that began or ended with
						// a space; e.g. " Save " colored 555555 becomes " [Save] ".
						// Whitespace-only runs collapse to one space, and other colors get no
						// brackets.
						bool hasLeadingSpace = textValueElement.Value.StartsWith( " " );
						bool hasTrailingSpace = textValueElement.Value.EndsWith( " " );
						string trimmedText = textValueElement.Value.Trim();
						if( string.IsNullOrEmpty( trimmedText ) )
						{
							trimmedText = " ";
						}
						else
						{
							switch( colorValue )
							{
								case "AA3333":
									trimmedText = string.Format( "{1}<{0}>{2}", trimmedText, hasLeadingSpace ? " " : string.Empty, hasTrailingSpace ? " " : string.Empty );
									break;
								case "22BBBB":
									trimmedText = string.Format( "{1}{{{0}}}{2}", trimmedText, hasLeadingSpace ? " " : string.Empty, hasTrailingSpace ? " " : string.Empty );
									break;
								case "228822":
									trimmedText = string.Format( "{1}“{0}”{2}", trimmedText, hasLeadingSpace ? " " : string.Empty, hasTrailingSpace ? " " : string.Empty );
									break;
								case "555555":
									trimmedText = string.Format( "{1}[{0}]{2}", trimmedText, hasLeadingSpace ? " " : string.Empty, hasTrailingSpace ? " " : string.Empty );
									break;
								case "BB22BB":
									trimmedText = string.Format( "{1}«{0}»{2}", trimmedText, hasLeadingSpace ? " " : string.Empty, hasTrailingSpace ? " " : string.Empty );
									break;
								default:
									trimmedText = string.Format( "{1}{0}{2}", trimmedText, hasLeadingSpace ? " " : string.Empty, hasTrailingSpace ? " " : string.Empty );
									break;
							}
						}
						sb.Append( trimmedText );
					}
					allContents.Add( sb.ToString() );
				}
				else if( element.Name == ns + "tr" ) // table row
				{
					if( !isMiniHead )
					{
						++stepOffset;
					}
					// Cell texts are trimmed and each is followed by the literal characters \tab
					// and a space (a verbatim string, not a tab character), so a row with cells A
					// and B gives "A\tab B\tab ".
					IEnumerable<XElement> rowTexts = element.Descendants( ns + "t" );
					StringBuilder tableBuilder = new StringBuilder();
					foreach( XElement rowText in rowTexts )
					{
						string text = rowText.Value.Trim();
						tableBuilder.Append( string.Format( @"{0}\tab ", text ) );
					}
					allContents.Add( tableBuilder.ToString() );
				}
			}
			List<string> stepList = new List<string>();
			List<XElement> numbers = doc.Root.Descendants( ns + "numPr" ).ToList();
			if( numbers == null || numbers.Count == 0 )
			{
				throw new Exception( "Failed to identify workflow step numbers in document" );
			}
			int nodeLevel = 0;
			Stack<int> parents = new Stack<int>();
			int number = 0;
			string currentKey = "0";
			foreach( XElement numPr in numbers )
			{
				XNode nodeIlvl = numPr.Nodes().FirstOrDefault();
				// <w:ilvl w:val="0"/>
				XNode nodeNumId = numPr.Nodes().Skip( 1 ).FirstOrDefault();
				// <w:numId w:val="1"/>
				int ilvlVal = Int32.Parse( Regex.Match( nodeIlvl.ToString(), @"(?<=w:val="").*?(?="")" ).Value );
				int numIdVal = Int32.Parse( Regex.Match( nodeNumId.ToString(), @"(?<=w:val="").*?(?="")" ).Value );
				// Only list items with numId 1 build keys; the skipped items neither move the
				// counters nor produce a step key.
				if( ilvlVal == 0 && numIdVal == 0 ) // ignore
				{
					continue;
				}
				else if( numIdVal > 1 )
				{
					continue; // validation steps can be ignored
				}
				// Going one level deeper pushes the current counter and starts a child at 1, e.g.
				// currentKey "3" becomes "3.1". This assumes levels rise by one at a time.
				if( ilvlVal > nodeLevel )
				{
					nodeLevel = ilvlVal;
					currentKey += ".1";
					parents.Push( number );
					number = 1;
				}
				else if( ilvlVal < nodeLevel )
				{
					// Returning to the top level discards every deeper counter and keeps the
					// bottom of the stack, which is the top-level count; e.g. "2.1.3" back at
					// level 0 becomes "3".
					if( ilvlVal == 0 )
					{
						while( parents.Count > 1 )
						{
							parents.Pop();
						}
						number = parents.Pop();
						++number;
						currentKey = number.ToString();
					}
					else
					{
						// Stepping up one level drops the last two segments of currentKey and appends the
						// parent's next number, e.g. "2.1.3" becomes "2.2".
						number = parents.Pop();
						++number;
						int lastDecimalPlace = currentKey.LastIndexOf( "." );
						currentKey = currentKey.Substring( 0, lastDecimalPlace );
						lastDecimalPlace = currentKey.LastIndexOf( "." );
						currentKey = currentKey.Substring( 0, lastDecimalPlace ) + "." + number.ToString();
					}
					nodeLevel = ilvlVal;
				}
				else
				{
					// A sibling at the same level increments the last segment: "2.1" becomes "2.2"
					// and "4" becomes "5"; the first top-level item turns the initial "0" into
					// "1".
					++number;
					if( currentKey.Contains( "." ) )
					{
						int lastDecimalPlace = currentKey.LastIndexOf( "." );
						currentKey = currentKey.Substring( 0, lastDecimalPlace ) + "." + number.ToString();
					}
					else
					{
						currentKey = number.ToString();
					}
				}
				stepList.Add( currentKey );
			}
			List<XElement> texts = doc.Root.Descendants( ns + "t" ).ToList();
			// Header values come from fixed positions among all text nodes in document order (the
			// 3rd, 7th and 28th); a position past the end yields an empty string.
			string volume = texts.Count > 2 ? texts[ 2 ].Value : string.Empty;
			string version = texts.Count > 6 ? texts[ 6 ].Value : string.Empty;
			string procedure = texts.Count > 27 ? texts[ 27 ].Value : string.Empty;
			// The fallback positions apply only when both values are blank and at least 23 text
			// nodes exist; the title then comes from the 16th node.
			if( string.IsNullOrWhiteSpace( volume ) && string.IsNullOrWhiteSpace( version ) && texts.Count > 22 )
			{ // when your organization checkbox is checked, then you have a different paragraph present
				volume = texts[ 17 ].Value;
				version = texts[ 22 ].Value;
				procedure = texts[ 15 ].Value;
			}
			// Title, Volume and Version are init-only, so a new instance is built once they are
			// known; the collections of the first instance, still empty here, are carried over.
			result = new WordParseResult
			{
				Title = procedure,
				Volume = volume,
				Version = version,
				Steps = result.Steps,
				Functions = result.Functions,
				Appendices = result.Appendices
			};
			for( int i = 0; i < stepList.Count; i++ )
			{
				string stepNumber = stepList[ i ];
				// Keys whose index falls outside the entries are dropped, so with no MiniHead
				// paragraph every index lies past the end and no steps are produced.
				int index = i + stepOffset + 1;
				if( index < 0 || index >= allContents.Count )
				{
					continue;
				}
				string content = allContents[ index ];
				result.Steps.Add( new StepDto( stepNumber, content, string.Empty, string.Empty ) );
			}
			// Functions
			Dictionary<string, List<string>> functionDictionary = new Dictionary<string, List<string>>();
			string currentFunctionName = "";
			// From the first entry starting with "Function:" up to the first starting with
			// "Appendix", each "Function:" line names a group (prefix "Function: " removed) and
			// later non-empty entries are appended to it.
			int functionsIndex = allContents.FindIndex( s => s.StartsWith( "Function:" ) );
			if( functionsIndex != -1 )
			{
				for( int i = functionsIndex; i < allContents.Count; i++ )
				{
					string content = allContents[ i ];
					if( content.StartsWith( "Appendix" ) )
					{
						break;
					}
					if( content.StartsWith( "Function:" ) )
					{
						currentFunctionName = content.Replace( "Function: ", "" );
					}
					else
					{
						if( !string.IsNullOrEmpty( content ) )
						{
							// A repeated function name appends to its existing list instead of
							// starting a new one.
							if( !functionDictionary.ContainsKey( currentFunctionName ) )
							{
								functionDictionary.Add( currentFunctionName, new List<string>() );
							}
							functionDictionary[ currentFunctionName ].Add( content );
						}
					}
				}
			}
			foreach( KeyValuePair<string, List<string>> kvp in functionDictionary )
			{
				List<StepDto> functionSteps = new List<StepDto>();
				int index = 1;
				foreach( string content in kvp.Value )
				{
					// Function steps are numbered from 1 within each function as "n:n", e.g. the
					// third line is "3:3".
					string functionNumber = $"{index}:{index}";
					functionSteps.Add( new StepDto( functionNumber, content, string.Empty, string.Empty ) );
					++index;
				}
				result.Functions[ kvp.Key ] = functionSteps;
			}
			// Appendices
			int appendixIndex = allContents.FindIndex( s => s.StartsWith( "Appendix" ) );
			if( appendixIndex != -1 )
			{
				string appendixName = "";
				for( int i = appendixIndex; i < allContents.Count; i++ )
				{
					string content = allContents[ i ];
					if( content.StartsWith( "Appendix" ) )
					{
						appendixName = content;
						result.Appendices[ appendixName ] = new List<string>();
					}
					else
					{
						result.Appendices[ appendixName ].Add( content );
					}
				}
			}
			return result;
		}
	}
}
