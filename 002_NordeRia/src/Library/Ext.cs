/*
 * Extension helpers that serve two sides of the program: editing WPF rich text and exporting
 * content to a Word package through the Open XML SDK. On the editing side they copy inlines and
 * paragraphs, read plain or RTF text, move the caret and selection, and build FormattedText. On
 * the export side, workflow steps become numbered paragraphs wrapped in bookmarks, and references
 * inside them become REF fields, internal hyperlinks or plain runs that point at those bookmarks.
 * Appendix RTF is loaded into a FlowDocument, saved as XAML and walked as XML, with Paragraph,
 * Table and List elements turned into Word paragraphs, tables and numbered lists. List numbering
 * ids come from a static counter shared by every document and call, and each new id also appends a
 * numbering instance to the target document. A pair of methods also packs strings as Base64
 * deflate data and unpacks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Text.RegularExpressions;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Text;
using System.Windows.Input;
using System.Xml.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows;

namespace NordeRia.Library
{
    public static class Ext
    {
        /// <summary>
        /// Encodes the string as UTF-8, deflates it and returns the compressed bytes as Base64
        /// text, the form Decompress expects. A null input throws from Encoding.GetBytes.
        /// </summary>
        public static string Compress(this string uncompressedString)
        {
            var outputStream = new MemoryStream();
            var sourceStream = new MemoryStream(Encoding.UTF8.GetBytes(uncompressedString));

            // leaveOpen is true so that disposing the DeflateStream, which writes its final
            // compressed block, leaves outputStream usable; ToArray must come after this using
            // block or the tail of the data would be missing.
            using (var compressionStream = new DeflateStream(outputStream,
                                                             CompressionMode.Compress, true))
            {
                sourceStream.CopyTo(compressionStream);
            }

            return Convert.ToBase64String(outputStream.ToArray());
        }

        /// <summary>
        /// Reverses Compress: Base64-decodes, inflates and reads the bytes as UTF-8. Text that is
        /// not valid Base64 throws FormatException, and bytes that are not deflate data throw
        /// during the stream copy.
        /// </summary>
        public static string Decompress(this string compressedString)
        {
            var newString = compressedString;
            // Input that begins with the U+0002 character has every U+0002 turned into a space and
            // its leading whitespace trimmed before decoding, so such a prefix is dropped.
            if (compressedString.Length > 0 && compressedString[0] == 2)
            {
                newString = compressedString.Replace('\x2', ' ');
                newString = newString.TrimStart();
            }
            var outputStream = new MemoryStream();
            // Convert the compressed string to a stream, then decompress it
            using (var compressedStream = new MemoryStream(Convert.FromBase64String(newString)))
            using (var decompressionStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
            {
                decompressionStream.CopyTo(outputStream);
            }

            return Encoding.UTF8.GetString(outputStream.ToArray());
        }

        /// <summary>
        /// True when no characters lie between the caret and the end of its paragraph, that is, the
        /// caret sits at the end of that paragraph. When the caret is not inside a Paragraph the
        /// range runs from the caret to itself, which is always empty, so the result is true.
        /// </summary>
        public static bool IsAtLineEndPosition(this RichTextBox box)
        {
            return new TextRange(box.CaretPosition, box.CaretPosition.Paragraph == null ? box.CaretPosition : box.CaretPosition.Paragraph.ContentEnd).IsEmpty;
        }

        /// <summary>
        /// Flattens a block into the inlines it holds. A Paragraph gives its own top-level inlines,
        /// while Table, Section and List are walked recursively through cells, child blocks and
        /// list items in document order. Any other block type, such as BlockUIContainer, gives an
        /// empty array. Inlines nested inside a Span are not expanded; only the Span itself is
        /// returned.
        /// </summary>
        public static Inline[] GetInlines(this Block Block)
        {
            var inlines = new List<Inline>();

            if (Block.GetType().Equals(typeof(Paragraph)))
            {
                foreach (var inline in ((Paragraph)Block).Inlines)
                {
                    inlines.Add(inline);
                }
            }
            else if (Block.GetType().Equals(typeof(Table)))
            {
                // Each cell's blocks are flattened recursively, so inlines come out row by row,
                // then cell by cell, then block by block, including those of nested tables.
                foreach (var rowGroup in ((Table)Block).RowGroups)
                {
                    foreach (var row in rowGroup.Rows)
                    {
                        foreach (var cell in row.Cells)
                        {
                            foreach (var blk in cell.Blocks)
                            {
                                inlines.AddRange(GetInlines(blk));
                            }
                        }
                    }
                }
            }
            else if (Block.GetType().Equals(typeof(Section)))
            {
                foreach (var blk in ((Section)Block).Blocks)
                {
                    inlines.AddRange(GetInlines(blk));
                }
            }
            else if (Block.GetType().Equals(typeof(List)))
            {
                foreach (ListItem item in ((List)Block).ListItems)
                {
                    foreach (Block blk in item.Blocks)
                    {
                        inlines.AddRange(GetInlines(blk));
                    }
                }
            }

            return inlines.ToArray();
        }

        /// <summary>
        /// Puts the caret at the start of the given paragraph and scrolls it into view. The search
        /// matches by reference among the document's top-level blocks only, so a paragraph nested
        /// inside a list, table or section is not found and nothing happens. Any exception is
        /// swallowed, and the call then does nothing.
        /// </summary>
        public static void MoveTo(this RichTextBox box, Paragraph Paragraph)
        {
            try
            {
                var para = (from p in box.Document.Blocks.OfType<Paragraph>()
                            where p == Paragraph
                            select p).FirstOrDefault();
                if (para != null)
                {
                    box.CaretPosition = para.ContentStart;
                    para.BringIntoView();
                }
            } catch { }
        }

        /// <summary>
        /// True when the element's content range touches or intersects the range from start to end;
        /// both comparisons are inclusive, so an element ending exactly at start counts as
        /// overlapping. An element whose content pointers are null gives false.
        /// </summary>
        public static bool Overlaps(this TextElement element, TextPointer start, TextPointer end)
        {
            return ((element.ContentEnd != null)
                    && (element.ContentStart != null)
                    && (element.ContentEnd.CompareTo(start) >= 0)
                    && (element.ContentStart.CompareTo(end) <= 0));
        }
        /// <summary>
        /// True only when the range from start to end contains the element's whole content range,
        /// ends included. A selection that starts inside the element gives false here, while
        /// Overlaps still gives true.
        /// </summary>
        public static bool CompleteOverlap(this TextElement element, TextPointer start, TextPointer end)
        {
            return ((element.ContentEnd != null)
                    && (element.ContentStart != null)
                    && (start.CompareTo(element.ContentStart) <= 0)
                    && (end.CompareTo(element.ContentEnd) >= 0));
        }

        /// <summary>
        /// Builds the visible text of an inline. A Run gives its Text, a Hyperlink or any other
        /// Span gives the concatenated text of its children by recursion, and a LineBreak gives
        /// Environment.NewLine. Other inlines, such as InlineUIContainer, give an empty string. Any
        /// exception is reported in a message box and the inline counts as empty.
        /// </summary>
        public static string GetText(this Inline Inline)
        {
            try
            {
                // Hyperlink is tested before the general Span case, though both collect their
                // children the same way.
                if (Inline.GetType().Equals(typeof(Run)))
                {
                    return ((Run)Inline).Text;
                }
                else if (Inline.GetType().Equals(typeof(Hyperlink)))
                {
                    var sb = new StringBuilder();
                    foreach (var inline in ((Hyperlink)Inline).Inlines)
                    {
                        sb.Append(inline.GetText());
                    }
                    return sb.ToString();
                }
                else if (Inline is Span span)
                {
                    var sb = new StringBuilder();
                    foreach (var inline in span.Inlines)
                    {
                        sb.Append(inline.GetText());
                    }
                    return sb.ToString();
                }
                else if (Inline is LineBreak)
                {
                    return Environment.NewLine;
                }

                return string.Empty;
            }
            catch (Exception X)
            {
                MessageBox.Show("Error:" + X.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Serialises the whole document to RTF through TextRange.Save, then rewinds and reads the
        /// stream back as a string. The rewind is required; without it ReadToEnd would start at the
        /// end and return an empty string.
        /// </summary>
        public static string GetRTF(this FlowDocument Document)
        {
            var body = string.Empty;
            using (var ms = new MemoryStream())
            {
                new TextRange(Document.ContentStart, Document.ContentEnd).Save(ms, DataFormats.Rtf);
                ms.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(ms))
                {
                    body = reader.ReadToEnd();
                }

                return body;
            }
           
        }

        /// <summary>
        /// Same RTF round trip as the document overload, limited to the paragraph's content range.
        /// </summary>
        public static string GetRTF(this Paragraph Paragraph)
        {
            var body = string.Empty;
            using (var ms = new MemoryStream())
            {
                new TextRange(Paragraph.ContentStart, Paragraph.ContentEnd).Save(ms, DataFormats.Rtf);
                ms.Seek(0, SeekOrigin.Begin);
                using (var reader = new StreamReader(ms))
                {
                    body = reader.ReadToEnd();
                }

                return body;
            }
        }

        /// <summary>
        /// Copies an inline without inserting it anywhere; the caller must still add the copy to an
        /// inline collection.
        /// </summary>
        public static Inline Duplicate(this Inline Inline)
        {
            return Duplicate(Inline, null);
        }

        /// <summary>
        /// Copies a Run or Hyperlink and returns null for every other inline type. With a Pointer,
        /// the copy is created inside the document at that position and takes the run's font style,
        /// weight, effects, style, decorations and cursor, or the fixed Reference keyword look for
        /// a hyperlink. Without a Pointer it is detached, and only the text, the DataContext
        /// listener and the shared font, brush and tag values below are copied.
        /// </summary>
        public static Inline Duplicate(this Inline Inline, TextPointer? Pointer)
        {
            Inline inline = null;
            if (Inline.GetType().Equals(typeof(Run)))
            {
                var original = (Run)Inline;
                // The Run constructor that takes a TextPointer inserts the run at that position
                // immediately, so this overload modifies the document before the copy is even
                // returned.
                var run = Pointer != null ? new Run(string.Empty, Pointer) { FontStyle = original.FontStyle, FontWeight = original.FontWeight, TextEffects = original.TextEffects, Style = original.Style, TextDecorations = original.TextDecorations, Cursor = original.Cursor } : new Run();
                run.Text = original.Text;
                // A ReferenceStepListener in DataContext is not shared: a new listener is
                // constructed from the original and the new run, and it is given the original's
                // IsValidReference flag.
                if (original.DataContext != null && original.DataContext.GetType().Equals(typeof(ReferenceStepListener)))
                {
                    var listenerOriginal = original.DataContext as ReferenceStepListener;
                    var listener = new ReferenceStepListener(listenerOriginal, run);
                    listener.IsValidReference = listenerOriginal.IsValidReference;
                    run.DataContext = listener;
                }
                inline = run; 
            }
            else if (Inline.GetType().Equals(typeof(Hyperlink)))
            {
                var original = (Hyperlink)Inline;
                // A hyperlink copy built at a Pointer starts with one empty Run as its first
                // child, and the copied children are appended after it.
                var hyperlink = Pointer != null ? new Hyperlink(new Run(), Pointer) { FontStyle = KeyWord.Reference.FontStyle, FontWeight = KeyWord.Reference.FontWeight, TextDecorations = KeyWord.Reference.TextDecorations, Cursor = original.Cursor } : new Hyperlink();
                ReferenceStepListener listener = null;
                // ToList takes a snapshot of the children before copying. Children are duplicated
                // without a pointer, so they are detached copies added to the new hyperlink. The
                // first child that carries a ReferenceStepListener provides the listener for the
                // context menu.
                foreach (var origInline in original.Inlines.ToList<Inline>())
                {
                    var inl = Duplicate(origInline);
                    if (listener == null && inl.DataContext != null && origInline.DataContext.GetType().Equals(typeof(ReferenceStepListener)))
                    {
                        listener = inl.DataContext as ReferenceStepListener;
                    }
                    hyperlink.Inlines.Add(inl);
                }

                if (listener != null)
                {
                    // The context menu is attached only when some child carried a
                    // ReferenceStepListener; otherwise the copy has no reference menu.
                    hyperlink.ContextMenu = new ReferenceStepContextMenu(listener.Workflow, listener);
                }


                // Every hyperlink copy subscribes to the shared click handler, because event
                // handlers are not carried over to a newly built element.
                hyperlink.MouseLeftButtonDown += KeyWord.ReferenceStepClicked;
                
                inline = hyperlink;
            }
            
            // Inline types other than Run and Hyperlink return null. Both paragraph copies skip
            // these.
            if (inline != null)
            {
                // Font family, size, brushes and Tag are copied for both types whether or not a
                // Pointer is given. Append(WorkflowStep) compares Tag against keyword names when
                // exporting to Word, so a copy without its Tag would be exported as plain text.
                inline.FontFamily = Inline.FontFamily;
                inline.FontSize = Inline.FontSize;
                inline.Background = Inline.Background;
                inline.Foreground = Inline.Foreground;
                inline.Tag = Inline.Tag;
            }

            return inline;
        }

        /// <summary>
        /// Case-insensitive substring test over the paragraph's plain text, lower-casing with the
        /// current culture. The search text is trimmed, so " Step " finds "step". A null, empty or
        /// whitespace-only search text, or a paragraph with no visible text, gives false.
        /// </summary>
        public static bool Contains(this Paragraph Paragraph, string Text)
        {
            if (string.IsNullOrWhiteSpace(Text))
            {
                return false;
            }

            var tr = new TextRange(Paragraph.ContentStart, Paragraph.ContentEnd);
            if (tr == null || string.IsNullOrWhiteSpace(tr.Text))
            {
                return false;
            }

            return tr.Text.ToLower().Contains(Text.Trim().ToLower());
        }

        /// <summary>
        /// A paragraph is empty when the first insertion position after its start and the last one
        /// before its end coincide, meaning no character lies between them. For a paragraph holding
        /// only an empty Run, both searches land on the same spot and the result is true. A null
        /// paragraph, or one with no forward insertion position, also counts as empty.
        /// </summary>
        public static bool IsEmpty(this Paragraph Paragraph)
        {
            if (Paragraph == null)
            {
                return true;
            }

            var start = Paragraph.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward);
            if (start == null)
            {
                return true;
            }

            var end = Paragraph.ContentEnd.GetNextInsertionPosition(LogicalDirection.Backward);
            return start.CompareTo(end) == 0;
        }

        /// <summary>
        /// Builds a detached copy of the paragraph. Block-level font, brush, margin and padding
        /// values are copied, and each inline is copied through Duplicate(Inline) without a
        /// pointer. The caller must still add the new paragraph to a document.
        /// </summary>
        public static Paragraph Duplicate(this Paragraph Paragraph)
        {
            var para = new Paragraph()
            {
                FontFamily = Paragraph.FontFamily,
                FontSize = Paragraph.FontSize,
                FontWeight = Paragraph.FontWeight,
                FontStyle = Paragraph.FontStyle,
                Background = Paragraph.Background,
                Foreground = Paragraph.Foreground,
                Margin = Paragraph.Margin,
                Padding = Paragraph.Padding
            };

            foreach (var inline in Paragraph.Inlines)
            {
                var inl = Duplicate(inline);
                if (inl != null)
                {
                    para.Inlines.Add(inl);
                }
            }

            return para;
        }


        /// <summary>
        /// Same copy as Duplicate(Paragraph), with optional plain runs placed before and after the
        /// copied inlines. Those runs take the paragraph's font and brushes so they match its
        /// default look.
        /// </summary>
        public static Paragraph Duplicate(this Paragraph Paragraph, string PrecedingText, string FollowingText)
        {
            var para = new Paragraph()
            {
                FontFamily = Paragraph.FontFamily,
                FontSize = Paragraph.FontSize,
                FontWeight = Paragraph.FontWeight,
                FontStyle = Paragraph.FontStyle,
                Background = Paragraph.Background,
                Foreground = Paragraph.Foreground,
                Margin = Paragraph.Margin,
                Padding = Paragraph.Padding
            };

            // Null, empty or whitespace-only surrounding text is skipped, so passing a single
            // space adds no run.
            if (!string.IsNullOrWhiteSpace(PrecedingText))
            {
                para.Inlines.Add(new Run(PrecedingText) { FontFamily = Paragraph.FontFamily, FontSize = Paragraph.FontSize, FontWeight = Paragraph.FontWeight, FontStyle = Paragraph.FontStyle, Background = Paragraph.Background, Foreground = Paragraph.Foreground });
            }
            foreach (var inline in Paragraph.Inlines)
            {
                var inl = Duplicate(inline);
                if (inl != null)
                {
                    para.Inlines.Add(inl);
                }
            }

            if (!string.IsNullOrWhiteSpace(FollowingText))
            {
                para.Inlines.Add(new Run(FollowingText) { FontFamily = Paragraph.FontFamily, FontSize = Paragraph.FontSize, FontWeight = Paragraph.FontWeight, FontStyle = Paragraph.FontStyle, Background = Paragraph.Background, Foreground = Paragraph.Foreground });
            }

            return para;
        }

        /// <summary>
        /// Only a SolidColorBrush has a single colour to render. Any other brush, and null, give
        /// "#000000", which has six digits even when AlphaChannel is true.
        /// </summary>
        public static string ToHexColor(this Brush Brush, bool AlphaChannel = true)
        {
            if (!(Brush is SolidColorBrush solidBrush))
            {
                return "#000000";
            }

            return ToHexColor(solidBrush.Color, AlphaChannel);
        }

        public static SolidColorBrush ToSolidColorBrush(this string HexColor)
        {
            return Tools.ToSolidColorBrush(HexColor);
        }

        public static string ToHexColor(this SolidColorBrush Brush, bool AlphaChannel)
        {
            return ToHexColor(Brush.Color, AlphaChannel);
        }

        /// <summary>
        /// Formats each channel as two uppercase hex digits, with alpha first when requested. For
        /// A=255, R=16, G=32, B=48 the result is "#FF102030", or "#102030" without alpha.
        /// </summary>
        public static string ToHexColor(this Color Color, bool AlphaChannel)
        {
            return $"#{(AlphaChannel ? Color.A.ToString("X2") : string.Empty)}{Color.R.ToString("X2")}{Color.G.ToString("X2")}{Color.B.ToString("X2")}";
        }

        /// <summary>
        /// Deep-copies a document by saving it to XAML with XamlWriter and parsing it back with
        /// XamlReader, so the copy shares no elements with the source. A null document gives null.
        /// </summary>
        public static FlowDocument Clone(this FlowDocument doc)
        {
            if (doc != null)
            {
                string s = System.Windows.Markup.XamlWriter.Save(doc);
                System.IO.StringReader stringReader = new System.IO.StringReader(s);
                System.Xml.XmlReader xmlReader = System.Xml.XmlReader.Create(stringReader);
                return System.Windows.Markup.XamlReader.Load(xmlReader) as FlowDocument;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Adds one run with the given text to an Open XML paragraph. The properties object becomes
        /// a child of the new run, and an Open XML element can have only one parent, so each call
        /// needs its own RunProperties instance. Every caller in this class builds a fresh one for
        /// each call.
        /// </summary>
        public static void Append(this DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph, string text, DocumentFormat.OpenXml.Wordprocessing.RunProperties? properties = null)
        {
            var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
            if (properties != null)
            {
                run.Append(properties);
            }
            // Space=Preserve keeps leading and trailing spaces in the text, which Word would
            // otherwise drop. AppendXmlParagraph relies on this for the trailing space it adds
            // between pieces of text.
            run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(text) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });

            paragraph.Append(run);
        }

        /// <summary>
        /// Interrogate a paragraph to extract its text
        /// </summary>
        /// <param name="paragraph"></param>
        /// <returns></returns>
        public static string GetText(this Paragraph paragraph, bool IncludeLineBreaks = false)
        {
            if (paragraph == null) return string.Empty;

            var textRange = new TextRange(paragraph.ContentStart, paragraph.ContentEnd);
            // Without IncludeLineBreaks every CR and LF character is removed, so lines join with
            // no separator: two lines ab and cd read as abcd.
            if (!IncludeLineBreaks)
            {
                return textRange.Text.Replace("\r", string.Empty).Replace("\n", string.Empty);
            }
            else
            {
                return textRange.Text;
            }
        }

        /// <summary>
        /// Interrogate a flow document to extract the text from each paragraph
        /// </summary>
        /// <param name="Document"></param>
        /// <returns></returns>
        public static string GetText(this FlowDocument document, bool IncludeLineBreaks = false)
        {
            if (document == null) return string.Empty;

            var textRange = new TextRange(document.ContentStart, document.ContentEnd);
            if (!IncludeLineBreaks)
            {
                // Same stripping as the paragraph overload, applied to the whole document, so
                // paragraph boundaries vanish too: paragraphs one and two read as onetwo.
                return textRange.Text.Replace("\r", string.Empty).Replace("\n", string.Empty);
            }
            else
            {
                return textRange.Text;
            }
        }


        // A method to search an entire XML document for an element matching the query, and return the matching element.
        public static DocumentFormat.OpenXml.OpenXmlElement? FindElementByXMLContent(this DocumentFormat.OpenXml.OpenXmlElement root, Func<OpenXmlElement, bool> Query)
        {
            // Depth-first, pre-order search: the element itself is tested before its children, and
            // each child's subtree is searched fully before the next child. The first match is
            // returned, and null means nothing in the tree satisfies Query.
            if (Query(root))
            {
                return root;
            }

            DocumentFormat.OpenXml.OpenXmlElement? foundElement = null;

            foreach (DocumentFormat.OpenXml.OpenXmlElement e in root.ChildElements)
            {
                foundElement = e.FindElementByXMLContent(Query);
                if (foundElement != null)
                {
                    break;
                }
            }

            return foundElement;
        }

        /// <summary>
        /// Compares two step lists as sets plus a length check. Except ignores order and
        /// duplicates, so [a, b] and [b, a] count as the same. [a, b] against [a, b, b] passes both
        /// Except tests but fails on count, 2 versus 3. Both sequences are enumerated several
        /// times, so they need to give the same items each time.
        /// </summary>
        public static bool StepsAreSame(this IEnumerable<string> initialList, IEnumerable<string> comparedList)
        {
            var inserted = initialList.Except(comparedList);
            var deleted = comparedList.Except(initialList);

            return !inserted.Any() && !deleted.Any() && initialList.Count() == comparedList.Count();
        }

        /// <summary>
        /// Searches depth-first for the first element whose trimmed InnerXml equals value, ignoring
        /// case. For a Text element InnerXml is its text, so this finds a Text whose content
        /// matches regardless of surrounding spaces.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Text? FindElementByValue(this DocumentFormat.OpenXml.OpenXmlElement root, string value)
        {
            // When a matching element is not a Text, the cast yields null and its children are not
            // searched; the caller's loop then moves on to the next sibling.
            if (root.InnerXml.Trim().Equals(value, StringComparison.InvariantCultureIgnoreCase))
            {
                return root as DocumentFormat.OpenXml.Wordprocessing.Text;
            }

            DocumentFormat.OpenXml.OpenXmlElement? foundElement = null;

            foreach (DocumentFormat.OpenXml.OpenXmlElement e in root.ChildElements)
            {
                foundElement = e.FindElementByValue(value);
                if (foundElement != null)
                {
                    break;
                }
            }

            return foundElement as DocumentFormat.OpenXml.Wordprocessing.Text;
        }

        /// <summary>
        /// Replaces the text of the run that owns this Text. Every Text child of that run is
        /// removed, not only this one, and a single preserved-space Text holding newText is
        /// appended at the end of the run. A Text whose parent is not a Run is left unchanged.
        /// </summary>
        public static void ReplaceText(this DocumentFormat.OpenXml.Wordprocessing.Text element, string newText)
        {
            if (element.Parent is DocumentFormat.OpenXml.Wordprocessing.Run run)
            {
                run.RemoveAllChildren<DocumentFormat.OpenXml.Wordprocessing.Text>();
                run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(newText){ Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
                return;
            }
        }

        /// <summary>
        /// Appends each step in order. Append(WorkflowStep) recurses into child steps, so the
        /// output is the step tree flattened depth-first, with every step using the same listId.
        /// </summary>
        public static void Append(this DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc, IEnumerable<WorkflowStep> workflowSteps, int wordVersion, int listId = 0)
        {
            foreach (var wfStep in workflowSteps)
            {
                doc.Append(wfStep, wordVersion, listId);
            }
        }

        /// <summary>
        /// Each appendix starts on its own page, because AppendAppendix begins with a page break.
        /// </summary>
        public static void AppendAppendices(this DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc, IEnumerable<Appendix> appendices)
        {
            foreach (var appendix in appendices)
            {
                doc.AppendAppendix(appendix);
            }
        }

        /// <summary>
        /// Each function gets a page break, a title and a newly allocated list id from NextListId,
        /// so numbering restarts for every function.
        /// </summary>
        public static void AppendFunctions(this DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc, IEnumerable<Workflow> functions, int wordVersion)
        {
            foreach (var function in functions)
            {
                doc.AppendFunction(function, wordVersion);
            }
        }

        /// <summary>
        /// True when the first CR or the first LF comes before the last two characters. For a
        /// five-character text ending in CR LF, CR is at index 3 and LF at index 4, and neither is
        /// below 3, so the result is false. A break at index 2 of a six-character text gives true,
        /// and a break at the very start also counts. Only the first occurrence of each character
        /// is tested, and a null text throws.
        /// </summary>
        public static bool HasLineBreakButNotOnlyAtTheEnd(this string Text)
        {
            return (Text.IndexOf("\r") >= 0 && Text.IndexOf("\r") < Text.Length - 1 && Text.IndexOf("\r") < (Text.Length - 2)) || (Text.IndexOf("\n") >= 0 && Text.IndexOf("\n") < Text.Length - 1 && Text.IndexOf("\n") < Text.Length - 2);
        }

        /// <summary>
        /// Appends a two-column shaded table. A header row holds the note icon and the bold label,
        /// then each note gets a row with the close icon and the note text, optionally followed by
        /// the creator and timestamp. An empty array leaves only the header row. Both images are
        /// added as image parts on every call, even when there are no notes.
        /// </summary>
        public static void AppendImportantNotes(this DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc, ImportantNote[] importantNotes, bool includeNameAndTimeStamp = true)
        {
            //add images
            DocumentFormat.OpenXml.Wordprocessing.Drawing importantImage = doc.AddImage("Add_special_note.png") as DocumentFormat.OpenXml.Wordprocessing.Drawing;
            // AddImage returns a Drawing typed as object. A Drawing can sit in only one run, so
            // the close image is cloned for every note row, while the note icon is used once.
            DocumentFormat.OpenXml.Wordprocessing.Drawing closeImage = doc.AddImage("special_note_close.png") as DocumentFormat.OpenXml.Wordprocessing.Drawing;

            DocumentFormat.OpenXml.Wordprocessing.Table table = new DocumentFormat.OpenXml.Wordprocessing.Table();

            //Properties
            DocumentFormat.OpenXml.Wordprocessing.TableStyle tblStyle = new DocumentFormat.OpenXml.Wordprocessing.TableStyle() { Val = "TableGrid" };
            // One shading element is built here and cloned into every cell, since the same element
            // can belong to only one parent.
            DocumentFormat.OpenXml.Wordprocessing.Shading shading = new Wordprocessing.Shading()
                                                                    {
                                                                        Color = "auto",
                                                                        Fill = "E5C1C1",
                                                                        Val = DocumentFormat.OpenXml.Wordprocessing.ShadingPatternValues.Clear
                                                                    };
            DocumentFormat.OpenXml.Wordprocessing.TableProperties props = new DocumentFormat.OpenXml.Wordprocessing.TableProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableBorders(
                    new DocumentFormat.OpenXml.Wordprocessing.TopBorder()
                    {
                        Val = new EnumValue<Wordprocessing.BorderValues>(Wordprocessing.BorderValues.BasicThinLines),
                        Size = 0U,
                        Color = "DDADAD"
                    },
                    new DocumentFormat.OpenXml.Wordprocessing.LeftBorder()
                    {
                        Val = new EnumValue<Wordprocessing.BorderValues>(Wordprocessing.BorderValues.BasicThinLines),
                        Size = 0U,
                        Color = "DDADAD"
                    },
                    new DocumentFormat.OpenXml.Wordprocessing.BottomBorder()
                    {
                        Val = new EnumValue<Wordprocessing.BorderValues>(Wordprocessing.BorderValues.BasicThinLines),
                        Size = 0U,
                        Color = "DDADAD"
                    },
                    new DocumentFormat.OpenXml.Wordprocessing.RightBorder()
                    {
                        Val = new EnumValue<Wordprocessing.BorderValues>(Wordprocessing.BorderValues.BasicThinLines),
                        Size = 0U,
                        Color = "DDADAD"
                    },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideHorizontalBorder()
                    {
                        Val = new EnumValue<Wordprocessing.BorderValues>(Wordprocessing.BorderValues.None),
                        Size = 0U,
                        Color = "DDADAD"
                    },
                    new DocumentFormat.OpenXml.Wordprocessing.InsideVerticalBorder()
                    {
                        Val = new EnumValue<Wordprocessing.BorderValues>(Wordprocessing.BorderValues.None),
                        Size = 0U,
                        Color = "DDADAD"
                    }
                )
            )
            {
                TableStyle = tblStyle
            };

            // The original shading goes into the table properties after the borders. props is
            // already attached to the table, so appending to it afterwards still changes the
            // table.
            table.AppendChild(props);
            props.AppendChild(shading);
            // The grid the schema asks for after the properties, one column per cell width below.
            table.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.TableGrid(new DocumentFormat.OpenXml.Wordprocessing.GridColumn() { Width = "150" }, new DocumentFormat.OpenXml.Wordprocessing.GridColumn() { Width = "9650" }));
            //End Properties

            //Note Intro
            var runProperties = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
            var introFonts = new DocumentFormat.OpenXml.Wordprocessing.RunFonts() { Ascii = "Calibri" };

            // Font size values are in half-points, so 20 gives 10-point text.
            runProperties.FontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize() { Val = "20" };

            // Set the Font Color to red
            runProperties.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "AA3333" };

            // Add the Bold element to the RunProperties
            runProperties.Bold = new DocumentFormat.OpenXml.Wordprocessing.Bold();

            // Set the Font of the Run
            runProperties.RunFonts = introFonts;

            var intro = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            intro.Append("Important Notes :", runProperties);
            //End Notes Intro

            DocumentFormat.OpenXml.Wordprocessing.TableRow introRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
            DocumentFormat.OpenXml.Wordprocessing.TableCell noteIconImageCell = new DocumentFormat.OpenXml.Wordprocessing.TableCell(
                    new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                        new DocumentFormat.OpenXml.Wordprocessing.Run(
                            importantImage
                        )
                    )
                );
            // The icon cell is 150 dxa (twentieths of a point) wide and the text cell 9650 dxa,
            // matching the grid columns declared above.
            DocumentFormat.OpenXml.Wordprocessing.TableCellProperties introIconCellProps = new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth() 
                { 
                    Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa, 
                    Width = "150" 
                }
            );

            introIconCellProps.Append(shading.CloneNode(true));
            // Cell properties must be a cell's first child, so they are prepended after the cell
            // has been built around its paragraph.
            noteIconImageCell.PrependChild(introIconCellProps);
            introRow.Append(noteIconImageCell);

            DocumentFormat.OpenXml.Wordprocessing.TableCell noteCell = new DocumentFormat.OpenXml.Wordprocessing.TableCell(intro);
            DocumentFormat.OpenXml.Wordprocessing.TableCellProperties introTextCellProps = new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth()
                {
                    Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa,
                    Width = "9650"
                }
            );
            introTextCellProps.Append(shading.CloneNode(true));
            noteCell.PrependChild(introTextCellProps);
            introRow.Append(noteCell);
            
            table.Append(introRow);

            // Run properties are rebuilt for each note because Append adds them as a child of that
            // note's run, and one properties element cannot sit in two runs.
            foreach (var note in importantNotes)
            {
                var noteProperties = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
                var noteFonts = new DocumentFormat.OpenXml.Wordprocessing.RunFonts() { Ascii = "Calibri" };

                noteProperties.FontSize = new DocumentFormat.OpenXml.Wordprocessing.FontSize() { Val = "20" };

                // Set the Font Color to red
                noteProperties.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "AA3333" };

                // Set the Font of the Run
                noteProperties.RunFonts = noteFonts;

                //Important note row
                DocumentFormat.OpenXml.Wordprocessing.TableRow noteRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
                DocumentFormat.OpenXml.Wordprocessing.TableCell attentionCell = new DocumentFormat.OpenXml.Wordprocessing.TableCell(
                        new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                            new DocumentFormat.OpenXml.Wordprocessing.Run(
                                closeImage.CloneNode(true)
                            )
                        )
                    );

                DocumentFormat.OpenXml.Wordprocessing.TableCellProperties noteIconCellProps = new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth()
                    {
                        Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa,
                        Width = "150"
                    }
                );
                noteIconCellProps.Append(shading.CloneNode(true));
                attentionCell.PrependChild(noteIconCellProps);
                noteRow.Append(attentionCell);
                
                DocumentFormat.OpenXml.Wordprocessing.Paragraph para = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
                // With includeNameAndTimeStamp the text reads Note (Creator/Timestamp), using each
                // value's default string form.
                if (includeNameAndTimeStamp)
                {
                    para.Append($"{note.Note} ({note.Creator}/{note.Timestamp})", noteProperties);
                }
                else
                {
                    para.Append($"{note.Note}", noteProperties);
                }

                DocumentFormat.OpenXml.Wordprocessing.TableCell detailCell = new DocumentFormat.OpenXml.Wordprocessing.TableCell(para);
                DocumentFormat.OpenXml.Wordprocessing.TableCellProperties noteTextCellProps = new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                    new DocumentFormat.OpenXml.Wordprocessing.TableCellWidth()
                    {
                        Type = DocumentFormat.OpenXml.Wordprocessing.TableWidthUnitValues.Dxa,
                        Width = "9650"
                    }
                );
                noteTextCellProps.Append(shading.CloneNode(true));
                detailCell.PrependChild(noteTextCellProps);
                noteRow.Append(detailCell);

                table.Append(noteRow);
            }

            // Append the Table to the body
            doc.MainDocumentPart.Document.Body.Append(table);
        }

        /// <summary>
        /// Adds a PNG image part to the main document, fills it from the embedded resource named
        /// NordeRia.Images. followed by FileName, and returns an inline Drawing whose picture
        /// refers to that part by relationship id. If the resource is missing the stream is null
        /// and FeedData fails. The displayed size is 140000 by 140000 EMU; at 914400 EMU per inch
        /// that is about 0.15 inch square.
        /// </summary>
        public static object AddImage(this DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc, string FileName)
        {
            MainDocumentPart mainPart = doc.MainDocumentPart;

            // Create an image part
            ImagePart imagePart = mainPart.AddImagePart(ImagePartType.Png);

            // STREAM OPTION
            using Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream($"NordeRia.Images.{FileName}")!;
            imagePart.FeedData(s);

            // Return image
            return new DocumentFormat.OpenXml.Wordprocessing.Drawing(
                new DocumentFormat.OpenXml.Drawing.Wordprocessing.Inline(
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.Extent() { Cx = 140000L, Cy = 140000L },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.EffectExtent()
                    {
                        LeftEdge = 0L,
                        TopEdge = 0L,
                        RightEdge = 0L,
                        BottomEdge = 0L
                    },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.DocProperties()
                    {
                        Id = 1U,
                        Name = "Picture 1"
                    },
                    new DocumentFormat.OpenXml.Drawing.Wordprocessing.NonVisualGraphicFrameDrawingProperties(
                        new DocumentFormat.OpenXml.Drawing.GraphicFrameLocks() { NoChangeAspect = true }),
                    new DocumentFormat.OpenXml.Drawing.Graphic(
                        new DocumentFormat.OpenXml.Drawing.GraphicData(
                            new DocumentFormat.OpenXml.Drawing.Pictures.Picture(
                                new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureProperties(
                                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualDrawingProperties()
                                    {
                                        Id = 0U,
                                        Name = "New Bitmap Image.jpg"
                                    },
                                    new DocumentFormat.OpenXml.Drawing.Pictures.NonVisualPictureDrawingProperties()),
                                new DocumentFormat.OpenXml.Drawing.Pictures.BlipFill(
                                    new DocumentFormat.OpenXml.Drawing.Blip(
                                        new DocumentFormat.OpenXml.Drawing.BlipExtensionList(
                                            new DocumentFormat.OpenXml.Drawing.BlipExtension()
                                            {
                                                Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}"
                                            })
                                    )
                                    {
                                        // Embed links the picture to the image part through its
                                        // relationship id; without it Word would have no image
                                        // data to show.
                                        Embed = mainPart.GetIdOfPart(imagePart),
                                        CompressionState = DocumentFormat.OpenXml.Drawing.BlipCompressionValues.Print
                                    },
                                    new DocumentFormat.OpenXml.Drawing.Stretch(
                                        new DocumentFormat.OpenXml.Drawing.FillRectangle())),
                                new DocumentFormat.OpenXml.Drawing.Pictures.ShapeProperties(
                                    new DocumentFormat.OpenXml.Drawing.Transform2D(
                                        new DocumentFormat.OpenXml.Drawing.Offset() { X = 0L, Y = 0L },
                                        new DocumentFormat.OpenXml.Drawing.Extents() { Cx = 990000L, Cy = 792000L }),
                                    new DocumentFormat.OpenXml.Drawing.PresetGeometry(
                                        new DocumentFormat.OpenXml.Drawing.AdjustValueList()
                                    )
                                    { Preset = DocumentFormat.OpenXml.Drawing.ShapeTypeValues.Rectangle }))
                        )
                        { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })
                )
                {
                    DistanceFromTop = 0U,
                    DistanceFromBottom = 0U,
                    DistanceFromLeft = 0U,
                    DistanceFromRight = 0U,
                    EditId = "50D07946"
                });
        }

        /// <summary>
        /// Removes runs whose first child is a Break, first from the end of the paragraph and then
        /// from the start, stopping at the first node that is not such a run. A run that begins
        /// with a break is removed whole, including any text after the break inside it.
        /// </summary>
        public static void TrimLineBreaks(this DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph)
        {
            while (paragraph.LastChild is W.Run run && run.FirstChild is W.Break)
            {
                paragraph.LastChild.Remove();
            }
            while (paragraph.FirstChild is W.Run run1 && run1.FirstChild is W.Break)
            {
                paragraph.FirstChild.Remove();
            }
        }

        /// <summary>
        /// Uses the existing numbering part, or adds one, then appends a numbering instance with id
        /// listId that points at abstract numbering abstractNumber and overrides its start value to
        /// 1.
        /// </summary>
        public static void AddAbstractNumbering(this WordprocessingDocument doc, int listId, int abstractNumber = 1)
        {
            var numberingPart = doc.MainDocumentPart.GetPartsOfType<DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart>().FirstOrDefault();
            if (numberingPart == null)
            {
                numberingPart = doc.MainDocumentPart.AddNewPart<DocumentFormat.OpenXml.Packaging.NumberingDefinitionsPart>();
            }

            // NumberID is the id that paragraphs reference through NumberingId, and AbstractNumId
            // selects the shared level definitions it uses.
            var numberingInstance = new DocumentFormat.OpenXml.Wordprocessing.NumberingInstance() { NumberID = listId };
            var abstractNumId = new DocumentFormat.OpenXml.Wordprocessing.AbstractNumId() { Val = abstractNumber };
            numberingInstance.Append(abstractNumId,
                new DocumentFormat.OpenXml.Wordprocessing.LevelOverride() { StartOverrideNumberingValue = new DocumentFormat.OpenXml.Wordprocessing.StartOverrideNumberingValue() { Val = 1 } });
            numberingPart.Numbering.Append(numberingInstance);
        }

        /// <summary>
        /// Adds a plain, unformatted paragraph holding the volume text at the end of the body.
        /// </summary>
        public static void AppendVolumeType(this WordprocessingDocument doc, string Volume)
        {
            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            paragraph.Append(Volume);
            doc.MainDocumentPart.Document.Body.Append(paragraph);
        }

        /// <summary>
        /// Writes one workflow step as a numbered paragraph, wraps it in a bookmark named after the
        /// step key, then recurses into its child steps. Runs tagged with keyword names are
        /// coloured and bolded per keyword, untagged runs become plain text, and Reference
        /// hyperlinks are rendered according to wordVersion. Inlines of other types, such as
        /// LineBreak or a plain Span, produce nothing.
        /// </summary>
        public static void Append(this DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc, WorkflowStep workflowStep, int wordVersion = 0, int listId = 0)
        {
            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            
            // The nesting depth is the number of dots in the key. Key 3 gives level 0 and the
            // MiniHead style; key 3.2.1 gives level 2 and the Numbered style.
            var numberingLevel = workflowStep.Key.Count(c => c.Equals('.'));
            var paraProps = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties();
            var paragraphStyleId = new DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId()
                {
                    Val = numberingLevel == 0 ? "MiniHead" : "Numbered"
                };
            var paraNumProps = new DocumentFormat.OpenXml.Wordprocessing.NumberingProperties();
            var numberingLevelReference = new DocumentFormat.OpenXml.Wordprocessing.NumberingLevelReference()
                {
                    Val = numberingLevel
                };
            // listId 0 puts the step in the default list, numbering instance 1.
            var numberingId = new DocumentFormat.OpenXml.Wordprocessing.NumberingId()
                {
                    Val = listId == 0 ? 1 : listId
                };
            paraNumProps.Append(numberingLevelReference);
            paraNumProps.Append(numberingId);

            paraProps.Append(paragraphStyleId);
            paraProps.Append(paraNumProps);
            
            paragraph.Append(paraProps);

            foreach (var inline in workflowStep.Paragraph.Inlines)
            {
                if (inline is Run)
                {
                    var run = (Run)inline;
                    // Run.Tag is compared with each keyword's Name, so only a run whose Tag equals
                    // a keyword name gets keyword styling. A run tagged with a keyword that none
                    // of the branches below handles adds nothing to the paragraph.
                    if (KeyWord.KeyWords.Any(kw => kw.Name.Equals(run.Tag)))
                    {
                        var keyword = KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(run.Tag));
                        if (keyword == KeyWord.Action)
                        {
                            // Colours are six-digit hex RGB values. Each keyword type has its own
                            // colour, and all keyword runs are bold.
                            var keywordRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            keywordRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                                new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "AA3333" },
                                new DocumentFormat.OpenXml.Wordprocessing.Bold()));
                            keywordRun.AppendChild(new Wordprocessing.Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });

                            paragraph.Append(keywordRun);
                        }
                        else if (keyword == KeyWord.Field)
                        {
                            var keywordRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            keywordRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                                new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "555555" },
                                new DocumentFormat.OpenXml.Wordprocessing.Bold()));
                            keywordRun.AppendChild(new Wordprocessing.Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });

                            paragraph.Append(keywordRun);
                        }
                        else if (keyword == KeyWord.Item)
                        {
                            var keywordRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            keywordRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                                new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "22BBBB" },
                                new DocumentFormat.OpenXml.Wordprocessing.Bold()));
                            keywordRun.AppendChild(new Wordprocessing.Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });

                            paragraph.Append(keywordRun);
                        }
                        else if (keyword == KeyWord.Literal)
                        {
                            var keywordRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            keywordRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                                new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "228822" },
                                new DocumentFormat.OpenXml.Wordprocessing.Bold()));
                            keywordRun.AppendChild(new Wordprocessing.Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });

                            paragraph.Append(keywordRun);
                        }
                        else if (keyword == KeyWord.KeyPress)
                        {
                            var keywordRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            keywordRun.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
                                new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "BB22BB" },
                                new DocumentFormat.OpenXml.Wordprocessing.Bold()));
                            keywordRun.AppendChild(new Wordprocessing.Text(run.Text) { Space = SpaceProcessingModeValues.Preserve });

                            paragraph.Append(keywordRun);
                        }
                        else if (keyword == KeyWord.PlainText)
                        {
                            // PlainText keyword runs are exported exactly like untagged runs.
                            paragraph.Append(run.Text);
                        }
                    }
                    else
                    {
                        paragraph.Append(run.Text);
                    }
                }
                else if (inline is Hyperlink)
                {
                    var hyperlink = inline as Hyperlink;
                    // A hyperlink is exported only when its first tagged child is a Run tagged
                    // with the Reference keyword; other hyperlinks are dropped.
                    var run = hyperlink.Inlines.Where(t => t.Tag != null).FirstOrDefault() as Run;
                    if (run != null && KeyWord.KeyWords.FirstOrDefault(kw => kw.Name.Equals(run.Tag)) == KeyWord.Reference)
                    {
                        // There are three renderings by wordVersion. Exactly 14 gives a REF field,
                        // a value above 14 gives an internal hyperlink, and anything lower,
                        // including the default 0, gives a plain bold underlined run with the
                        // reference text.
                        if (wordVersion == 14)
                        {
                            var prop = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "000000" });
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Bold());
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Underline() { Val = Wordprocessing.UnderlineValues.Single });

                            var fieldBeginRun = new DocumentFormat.OpenXml.Wordprocessing.Run() { RsidRunAddition = "009B0519" };
                            fieldBeginRun.Append(new Wordprocessing.FieldChar() { FieldCharType = Wordprocessing.FieldCharValues.Begin });

                            var fieldCodeRun = new DocumentFormat.OpenXml.Wordprocessing.Run() { RsidRunAddition = "009B0519" };
                            var instrText = new DocumentFormat.OpenXml.Wordprocessing.FieldCode() { Space = SpaceProcessingModeValues.Preserve };
                            // The bookmark name is the reference text without brackets and spaces,
                            // so [ 3.2 ] becomes 3.2. The \h switch makes the field act as a
                            // hyperlink, and \n inserts the bookmarked paragraph's number.
                            instrText.Text = $" REF {run.Text.Replace("[", "").Replace("]", "").Replace(" ","")} \\h \\n";
                            
                            fieldCodeRun.Append(prop);
                            fieldCodeRun.Append(instrText);

                            var fieldEndRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            fieldEndRun.Append(new Wordprocessing.FieldChar() { FieldCharType = Wordprocessing.FieldCharValues.End });

                            paragraph.Append(fieldBeginRun);
                            paragraph.Append(fieldCodeRun);
                            paragraph.Append(fieldEndRun);
                        }
                        else if (wordVersion > 14)
                        {
                            // The anchor uses the same stripped text as the REF field, so the link
                            // targets the bookmark with that name.
                            DocumentFormat.OpenXml.Wordprocessing.Hyperlink refHyperlink = new DocumentFormat.OpenXml.Wordprocessing.Hyperlink()
                                                                                     {
                                                                                         Anchor = run.Text.Replace("[", "").Replace("]", "").Replace(" ", ""),
                                                                                         History = true
                                                                                     };

                            var refRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            
                            var prop = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "000000" });
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Bold());
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Underline() { Val = Wordprocessing.UnderlineValues.Single });
                            refRun.Append(prop);

                            refRun.Append(new Wordprocessing.Text(run.Text));
                            refHyperlink.Append(refRun);
                            paragraph.Append(refHyperlink);
                        }
                        else
                        {
                            DocumentFormat.OpenXml.Wordprocessing.Run refRun = new DocumentFormat.OpenXml.Wordprocessing.Run();
                            
                            var prop = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = "000000" });
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Bold());
                            prop.Append(new DocumentFormat.OpenXml.Wordprocessing.Underline() { Val = Wordprocessing.UnderlineValues.Single });
                            refRun.Append(prop);

                            refRun.Append(new Wordprocessing.Text(run.Text));
                            paragraph.Append(refRun);
                        }
                    }
                }
            }

            // Bookmark names carry the list id when there is one: key 3.2 in list 7 gives 7:3.2.
            // This is the same form AppendXmlRun builds for references inside numbered lists.
            var listKey = listId == 0 ? workflowStep.Key : $"{listId}:{workflowStep.Key}";
            DocumentFormat.OpenXml.Wordprocessing.BookmarkStart numBookmarkStart = new DocumentFormat.OpenXml.Wordprocessing.BookmarkStart();
            numBookmarkStart.Id = listKey;
            numBookmarkStart.Name = listKey;

            DocumentFormat.OpenXml.Wordprocessing.BookmarkEnd numBookmarkEnd = new DocumentFormat.OpenXml.Wordprocessing.BookmarkEnd();
            numBookmarkEnd.Id = listKey;

            // Append the bookmark nodes to the body in the following order: 
            // 1. BookmarkStart (first inserted node) 
            // 2. The new, revised paragraph 
            // 3. BookmarkEnd (third inserted node)
            doc.MainDocumentPart.Document.Body.Append(paragraph);
            // InsertBefore and InsertAfter need the paragraph to already be a child of the body.
            // That is why the paragraph is appended first and the bookmark nodes are placed around
            // it afterwards.
            doc.MainDocumentPart.Document.Body.InsertBefore(numBookmarkStart, paragraph);
            doc.MainDocumentPart.Document.Body.InsertAfter(numBookmarkEnd, paragraph);
            
            // Child steps are written after the bookmark end, so a parent and its subtree appear
            // in document order under the same list id.
            doc.Append(workflowStep.WorkflowSteps, wordVersion, listId);
        }

        /// <summary>
        /// Converts the children of a XAML Paragraph element into runs on an Open XML paragraph.
        /// Text nodes are trimmed and, when another node follows, get one trailing space so words
        /// do not run into the next element. Elements whose names contain Run, Span or Reference go
        /// through AppendXmlRun, and LineBreak becomes a Break run. Other elements, such as
        /// Hyperlink or Bold, add nothing.
        /// </summary>
        public static void AppendXmlParagraph(this DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph, XElement xmlParagraph, int listId = 0)
        {
            foreach (var child in xmlParagraph.ChildNodes())
            {
                if (child.NodeType == System.Xml.XmlNodeType.Text)
                {
                    // Append text and add a space for inline run elements which will have separate tags
                    var value = (child as XText).Value.Trim();
                    if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(value.Trim()))
                    {
                        paragraph.Append(child.NextNode != null ? $"{value} " : value);
                    }
                }
                else if (child.NodeType == System.Xml.XmlNodeType.Element)
                {
                    var elem = child as XElement;
                    if (elem.Name.LocalName.Contains("Run") || elem.Name.LocalName.Contains("Span") || elem.Name.LocalName.Contains("Reference"))
                    {
                        // Needs to be black or the Reference Numbers are white - not visible if in Colored Share Steps
                        if (elem.Attribute("Foreground") != null && elem.Attribute("Foreground").ToString() == "Foreground=\"#FFFFFFFF\"")
                        {
                            // XAttribute.ToString gives the name="value" form, hence the full
                            // comparison above. The change is made on the source XElement itself,
                            // so the XML passed in is modified.
                            elem.SetAttributeValue("Foreground", "#FF000000");
                        }
                        paragraph.AppendXmlRun(elem, listId);
                    }
                    else if (elem.Name.LocalName.Contains("LineBreak"))
                    {
                        // Each LineBreak becomes its own run containing only a Break, which is the
                        // shape TrimLineBreaks strips from paragraph ends.
                        paragraph.Append(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Break()));
                    }
                }
            }
        }

        /// <summary>
        /// Appends an empty paragraph with PageBreakBefore, so that paragraph and everything
        /// appended after it start on a new page.
        /// </summary>
        public static void AppendPageBreak(this WordprocessingDocument doc)
        {
            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            paragraph.ParagraphProperties = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties();
            paragraph.ParagraphProperties.PageBreakBefore = new DocumentFormat.OpenXml.Wordprocessing.PageBreakBefore();
            doc.MainDocumentPart.Document.Body.Append(paragraph);
        }

        /// <summary>
        /// Writes an appendix: a page break, a bold title wrapped in a bookmark, then the appendix
        /// body. The body RTF is loaded into a FlowDocument, saved to XAML and parsed, and its
        /// top-level Paragraph, Table and List elements are appended in order as Word content.
        /// </summary>
        public static void AppendAppendix(this WordprocessingDocument doc, Appendix appendix)
        {
            doc.AppendPageBreak();

            var title = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            var titleProp = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
            titleProp.Bold = new Wordprocessing.Bold();
            // 24 half-points gives a 12-point title.
            titleProp.FontSize = new Wordprocessing.FontSize() { Val = new StringValue("24") };
            title.Append(appendix.FullName, titleProp);

            // The bookmark name is the full name with spaces removed, so Appendix A becomes
            // AppendixA.
            var appendixKey = appendix.FullName.Replace(" ", "");

            DocumentFormat.OpenXml.Wordprocessing.BookmarkStart numBookmarkStart = new DocumentFormat.OpenXml.Wordprocessing.BookmarkStart();
            numBookmarkStart.Id = appendixKey;
            numBookmarkStart.Name = appendixKey;

            DocumentFormat.OpenXml.Wordprocessing.BookmarkEnd numBookmarkEnd = new DocumentFormat.OpenXml.Wordprocessing.BookmarkEnd();
            numBookmarkEnd.Id = appendixKey;

            // Append the bookmark nodes to the body in the following order: 
            // 1. BookmarkStart (first inserted node) 
            // 2. The new, revised paragraph 
            // 3. BookmarkEnd (third inserted node)
            doc.MainDocumentPart.Document.Body.Append(title);
            doc.MainDocumentPart.Document.Body.InsertBefore(numBookmarkStart, title);
            doc.MainDocumentPart.Document.Body.InsertAfter(numBookmarkEnd, title);

            Encoding.ASCII.GetBytes(appendix.Document);

            FlowDocument flowDoc = new FlowDocument();
            flowDoc.SetValue(FlowDocument.TextAlignmentProperty, TextAlignment.Left);
            var textRange = new TextRange(flowDoc.ContentStart, flowDoc.ContentEnd);
            // The document is read as ASCII bytes, so any character outside ASCII becomes a
            // question mark before loading; text written with RTF escapes is not affected. When
            // the document is empty, flowDoc stays empty and only the title is written.
            if (textRange.CanLoad(DataFormats.Rtf) && !string.IsNullOrEmpty(appendix.Document))
            {
                using var ms = new MemoryStream(System.Text.Encoding.ASCII.GetBytes(appendix.Document));
                textRange.Load(ms, DataFormats.Rtf);
            }

            // The XamlWriter output is parsed as XML so the content can be walked by element name.
            // The element names carry the presentation namespace.
            var xDoc = XDocument.Parse(System.Windows.Markup.XamlWriter.Save(flowDoc));
            // ToList takes a snapshot of the matching top-level elements. Other top-level
            // elements, such as Section or BlockUIContainer, are skipped.
            foreach (var child in xDoc.Root.Elements().Where(elem => elem.Name.LocalName.Contains("Paragraph") || elem.Name.LocalName.Contains("Table") || elem.Name.LocalName.Contains("List")).ToList())
            {
                if (child.Name.LocalName.Contains("Paragraph"))
                {
                    // Paragraphs outside a list get no paragraph properties and list id 0.
                    doc.AppendXmlParagraph(child, null, 0);
                }
                else if (child.Name.LocalName.Equals("Table"))
                {
                    doc.AppendXmlTable(child);
                }
                else if (child.Name.LocalName.Equals("List"))
                {
                    doc.AppendXmlList(child);
                }
            }
        }

        /// <summary>
        /// Writes a function: a page break, a bold title reading Function: followed by the name, a
        /// bookmark named after the function name without spaces, then its steps.
        /// </summary>
        public static void AppendFunction(this WordprocessingDocument doc, Workflow function, int wordVersion)
        {
            doc.AppendPageBreak();
            var title = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            var titleProp = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
            titleProp.Bold = new Wordprocessing.Bold();
            // 32 half-points gives a 16-point title.
            titleProp.FontSize = new Wordprocessing.FontSize() { Val = new StringValue("32") };
            title.Append($"Function: {function.Name}", titleProp);

            var funcKey = function.Name.Replace(" ", "");
            DocumentFormat.OpenXml.Wordprocessing.BookmarkStart numBookmarkStart = new DocumentFormat.OpenXml.Wordprocessing.BookmarkStart();
            numBookmarkStart.Id = funcKey;
            numBookmarkStart.Name = funcKey;

            DocumentFormat.OpenXml.Wordprocessing.BookmarkEnd numBookmarkEnd = new DocumentFormat.OpenXml.Wordprocessing.BookmarkEnd();
            numBookmarkEnd.Id = funcKey;

            // Append the bookmark nodes to the body in the following order: 
            // 1. BookmarkStart (first inserted node) 
            // 2. The new, revised paragraph 
            // 3. BookmarkEnd (third inserted node)
            doc.MainDocumentPart.Document.Body.Append(title);
            doc.MainDocumentPart.Document.Body.InsertBefore(numBookmarkStart, title);
            doc.MainDocumentPart.Document.Body.InsertAfter(numBookmarkEnd, title);

            // NextListId runs before the steps are written and adds a numbering instance for the
            // new id. The function's steps therefore get their own list, and their bookmark names
            // are prefixed with that id.
            doc.Append(function.WorkflowSteps, wordVersion, doc.NextListId());
        }

        /// <summary>
        /// Ids that NextListId steps over; an id in this list is never returned.
        /// </summary>
        static List<int> ExclusionList = new List<int>() { 4, 5, 8, 10, 11, 12 };
        /// <summary>
        /// The last id handed out. It is static and nothing in this class resets it, so ids keep
        /// rising across documents for the life of the process.
        /// </summary>
        static int currentListId = 1;
        /// <summary>
        /// Advances the shared counter past excluded ids and registers the result as a numbering
        /// instance on doc. From the starting value 1, successive calls return 2, 3, 6, 7, 9, 13,
        /// 14 and so on.
        /// </summary>
        static int NextListId(this WordprocessingDocument doc)
        {
            currentListId++;
            while (ExclusionList.Contains(currentListId))
            {
                currentListId++;
            }

            AddAbstractNumbering(doc, currentListId, 1);
            return currentListId;
        }

        /// <summary>
        /// Writes a XAML List as numbered Word paragraphs. The Paragraph children of each direct
        /// ListItem become Numbered paragraphs at a level set by how deep the item sits, and nested
        /// List children recurse with the same list id. An element not named List throws.
        /// </summary>
        public static void AppendXmlList(this DocumentFormat.OpenXml.Packaging.WordprocessingDocument doc, XElement xmlList, int listId = 0)
        {
            if (!xmlList.Name.LocalName.Equals("List"))
            {
                throw new Exception("XElement is not a <List> element");
            }

            var listItems = xmlList.Elements().Where(n => n.Name.LocalName.Equals("ListItem"));
            foreach (var listItem in listItems)
            {
                int itemLevel = 0;
                // Counts the List ancestors of the item, including its own list. An item of a
                // top-level list gets 1, which is Word level 0; an item of a list nested inside
                // another list's item gets 2, which is level 1.
                for (XElement parent = listItem.Parent; parent != null; parent = parent.Parent)
                {
                    if (parent.Name.LocalName.Equals("List"))
                    {
                        itemLevel++;
                    }
                }

                var items = listItem.Elements().Where(e => e.Name.LocalName.Equals("Paragraph") || e.Name.LocalName.Equals("List"));
                // When no id was passed, one is allocated on the first item. Later items and
                // nested lists reuse it, so one XAML list tree shares a single numbering instance.
                // A list with no ListItem children allocates nothing.
                listId = listId == 0 ? doc.NextListId() : listId;
                foreach (var item in items)
                {
                    if (item.Name.LocalName.Equals("Paragraph"))
                    {
                        var paraProps = new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties();
                        var paragraphStyleId = new DocumentFormat.OpenXml.Wordprocessing.ParagraphStyleId()
                            {
                                Val = "Numbered"
                            };
                        var paraNumProps = new DocumentFormat.OpenXml.Wordprocessing.NumberingProperties();
                        var numberingLevelReference = new DocumentFormat.OpenXml.Wordprocessing.NumberingLevelReference()
                        {
                            Val = itemLevel - 1
                        };
                        var numberingId = new DocumentFormat.OpenXml.Wordprocessing.NumberingId()
                            {
                                Val = listId
                            };
                        paraNumProps.Append(numberingLevelReference);
                        paraNumProps.Append(numberingId);

                        paraProps.Append(paragraphStyleId);
                        paraProps.Append(paraNumProps);

                        // The paragraph properties are created for each paragraph because each set
                        // becomes a child of its own paragraph.
                        doc.AppendXmlParagraph(item, paraProps, listId);
                    }
                    else if (item.Name.LocalName.Equals("List"))
                    {
                        doc.AppendXmlList(item, listId);
                    }
                }
            }
        }

        /// <summary>
        /// Builds one Word paragraph from a XAML Paragraph element and appends it to the body; any
        /// other element name throws.
        /// </summary>
        public static void AppendXmlParagraph(this WordprocessingDocument doc, XElement xmlParagraph, DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties? properties = null, int listId = 0)
        {
            if (!xmlParagraph.Name.LocalName.Equals("Paragraph"))
            {
                throw new Exception("XElement is not a <Paragraph> element");
            }

            var paragraph = new DocumentFormat.OpenXml.Wordprocessing.Paragraph();
            // Properties are added before any run, since paragraph properties must be a
            // paragraph's first child in the Word schema.
            if (properties != null)
            {
                paragraph.Append(properties);
            }

            paragraph.AppendXmlParagraph(xmlParagraph, listId);

            doc.MainDocumentPart.Document.Body.Append(paragraph);
        }

        /// <summary>
        /// Rebuilds a XAML Table as a Word table with the TableGrid style. Column widths are copied
        /// as the raw Width attribute text. Every cell becomes a single paragraph holding all of
        /// the cell's text joined together, so formatting and block structure inside cells are
        /// flattened.
        /// </summary>
        public static void AppendXmlTable(this WordprocessingDocument doc, XElement xmlTable)
        {
            if (!xmlTable.Name.LocalName.Equals("Table"))
            {
                throw new Exception("XElement is not a <Table> element");
            }

            var table = new DocumentFormat.OpenXml.Wordprocessing.Table();
            var tableProperty = new DocumentFormat.OpenXml.Wordprocessing.TableProperties();
            var tableStyle = new DocumentFormat.OpenXml.Wordprocessing.TableStyle() { Val = "TableGrid" };
            tableProperty.Append(tableStyle);
            table.Append(tableProperty);

            // Matching here is by case-sensitive substring of the local name, over all
            // descendants, through DescendantsFromPartialName.
            var columns = xmlTable.DescendantsFromPartialName("TableColumn");
            var tableGrid = new DocumentFormat.OpenXml.Wordprocessing.TableGrid();
            foreach (var col in columns)
            {
                var gridColumn = new DocumentFormat.OpenXml.Wordprocessing.GridColumn();
                gridColumn.Width = col.AttributeValue("Width");
                tableGrid.Append(gridColumn);
            }
            table.Append(tableGrid);

            var rowGroups = xmlTable.DescendantsFromPartialName("TableRowGroup");
            foreach (var rowGroup in rowGroups)
            {
                // If the XAML has no element whose name contains TableRowGroup, the table gets
                // only its properties and grid.
                var rows = rowGroup.DescendantsFromPartialName("TableRow");
                foreach (var row in rows)
                {
                    var tableRow = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
                    var cells = row.DescendantsFromPartialName("TableCell");
                    foreach (var cell in cells)
                    {
                        var tableCell = new DocumentFormat.OpenXml.Wordprocessing.TableCell(
                            new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
                                new DocumentFormat.OpenXml.Wordprocessing.Run(
                                    new DocumentFormat.OpenXml.Wordprocessing.Text(cell.Value)
                                )));
                        tableRow.Append(tableCell);
                    }

                    table.Append(tableRow);
                }
            }

            doc.MainDocumentPart.Document.Body.Append(table);
        }

        /// <summary>
        /// Converts a XAML element whose name contains Run, Span or Reference into an Open XML run,
        /// copying bold, italic, underline and foreground colour. Reference elements become
        /// internal hyperlinks whose anchor is the step number found in the text, prefixed with
        /// listId when it is not 0. Text that is empty or only whitespace produces nothing.
        /// </summary>
        public static void AppendXmlRun(this DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph, XElement runElement, int listId = 0)
        {
            if (!runElement.Name.LocalName.Contains("Run") && !runElement.Name.LocalName.Contains("Reference") && !runElement.Name.LocalName.Contains("Span"))
            {
                throw new Exception("XElement is not a <Run> or <Span> element");
            }

            bool isReference = runElement.Name.LocalName.Contains("Reference");
            bool isReferenceContainer = runElement.Name.LocalName.Equals("ReferenceContainer");
            var runProps = new DocumentFormat.OpenXml.Wordprocessing.RunProperties();
            // A ReferenceContainer keeps its look on a descendant TextBlock in the presentation
            // namespace and its text in a Text attribute; other elements carry these directly.
            var weight = isReferenceContainer ? runElement.DescendantAttributeValue(flowNamespace + "TextBlock", "FontWeight", false, false) : runElement.AttributeValue("FontWeight", false);
            if (!string.IsNullOrEmpty(weight) && weight.ToUpper() == "BOLD")
            {
                runProps.Bold = new DocumentFormat.OpenXml.Wordprocessing.Bold();
            }
            var style = isReferenceContainer ? runElement.DescendantAttributeValue(flowNamespace + "TextBlock", "FontStyle", false, false) : runElement.AttributeValue("FontStyle", false);
            if (!string.IsNullOrEmpty(style) && style.ToUpper() == "ITALIC")
            {
                runProps.Italic = new DocumentFormat.OpenXml.Wordprocessing.Italic();
            }

            // Any TextDecoration descendant whose Location is Underline turns on single underline.
            foreach (var decoration in runElement.Descendants(flowNamespace + "TextDecoration"))
            {
                var location = decoration.AttributeValue("Location");
                if (!string.IsNullOrEmpty(location) && location.ToUpper() == "UNDERLINE")
                {
                    runProps.Underline = new DocumentFormat.OpenXml.Wordprocessing.Underline() { Val = DocumentFormat.OpenXml.Wordprocessing.UnderlineValues.Single };
                }
            }

            // An absent Foreground gives an empty string and no colour. An eight-digit value has
            // its alpha pair dropped, so #FF228822 becomes 228822.
            var color = runElement.AttributeValue("Foreground", false).Replace("#", string.Empty);
            if (!string.IsNullOrEmpty(color) && !string.IsNullOrEmpty(color.Trim()))
            {
                // Various trials and tribulations to get the colors right depending on the way they were defined in the RTF
                runProps.Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = color.Length == 8 ? color.Substring(2, 6) : color };
                
                // Deal with the change tracking color bug
                if (color.Equals("FFBB22BB"))
                {
                    runProps.RunFonts = new DocumentFormat.OpenXml.Wordprocessing.RunFonts() { Ascii = "Lucida Console", ComplexScript = "Times New Roman" };
                }
            }

            var textValue = isReferenceContainer ? runElement.AttributeValue("Text", false) : runElement.Value;
            if (!string.IsNullOrEmpty(textValue) && !string.IsNullOrEmpty(textValue.Trim()))
            {
                // When another node follows, the text is trimmed and given one trailing space so
                // words stay apart; the last text in the element is kept as it is.
                textValue = runElement.NextNode != null ? $"{textValue.Trim()} " : textValue;

                var run = new DocumentFormat.OpenXml.Wordprocessing.Run();
                run.Append(runProps);

                run.Append(new DocumentFormat.OpenXml.Wordprocessing.Text(textValue) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });

                if (isReference)
                {
                    // The pattern takes the first run of digits and dots. In Step 3.2.1. it
                    // matches 3.2.1, and with listId 5 the anchor becomes 5:3.2.1, the bookmark
                    // form that Append(WorkflowStep) writes.
                    var match = Regex.Match(textValue, @"\d\.?(\.?\d)*");
                    if (match.Success)
                    {
                        var refKey = listId == 0 ? match.Value.Trim(new char[] { '.', ' ' }) : $"{listId}:{match.Value.Trim(new char[] { '.', ' ' })}";
                        DocumentFormat.OpenXml.Wordprocessing.Hyperlink refHyperlink = new DocumentFormat.OpenXml.Wordprocessing.Hyperlink(run) { Anchor = refKey };
                        paragraph.Append(refHyperlink);
                    }
                    else
                    {
                        // Text without digits becomes an anchor with spaces replaced by
                        // underscores, so Appendix A becomes Appendix_A.
                        textValue = textValue.Replace(' ', '_');
                        DocumentFormat.OpenXml.Wordprocessing.Hyperlink refHyperlink = new DocumentFormat.OpenXml.Wordprocessing.Hyperlink(run) { Anchor = textValue };
                        paragraph.Append(refHyperlink);
                    }
                }
                else
                {
                    paragraph.Append(run);
                }
            }

        }

        /// <summary>
        /// Returns a snapshot list of all direct child nodes in document order, including text and
        /// comment nodes as well as elements.
        /// </summary>
        public static List<XNode> ChildNodes(this XElement element)
        {
            var childNodes = new List<XNode>();
            for (var child = element.FirstNode; child != null; child = child.NextNode)
            {
                childNodes.Add(child);
            }

            return childNodes;
        }

        /// <summary>
        /// Collects the values of every attribute whose local name contains the given text,
        /// ignoring case. A null or empty name gives an empty list.
        /// </summary>
        public static List<string> AttributeValues(this XElement element, string partialAttributeName)
        {
            if (string.IsNullOrEmpty(partialAttributeName))
            {
                return new List<string>();
            }

            var attributes = element.Attributes().Where(a => a.Name.LocalName.ToUpper().Contains(partialAttributeName.ToUpper()));
            if (attributes != null)
            {
                return attributes.Select(a => a.Value).ToList();
            }

            return new List<string>();
        }

         /// <summary>
         /// With partialName, descendant names are matched by case-insensitive substring of the
         /// local name, ignoring namespace; otherwise they are matched by exact XName, namespace
         /// included.
         /// </summary>
         public static List<string> DescendantValues(this XElement element, XName descendantName, bool partialName = false)
        {
            var descendants = !partialName ? element.Descendants(descendantName) : element.Descendants().Where(a => a.Name.LocalName.ToUpper().Contains(descendantName.LocalName.ToUpper()));
            return descendants.Select(d => d.Value).ToList();
        }

        /// <summary>
        /// Never returns null: a missing attribute or an empty name gives an empty string. The
        /// exact lookup uses a name with no namespace. The partial lookup returns the first
        /// attribute whose local name contains the text, ignoring case.
        /// </summary>
        public static string AttributeValue(this XElement element, string attributeName, bool partialName = false)
        {
            if (string.IsNullOrEmpty(attributeName))
            {
                return string.Empty;
            }

            var attribute = partialName ? element.Attributes().Where(a => a.Name.LocalName.ToUpper().Contains(attributeName.ToUpper())).FirstOrDefault() : element.Attribute(attributeName);
            if (attribute != null)
            {
                return attribute.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the text of the first matching descendant, or an empty string when none matches.
        /// </summary>
        public static string DescendantValue(this XElement element, XName descendantName, bool partialName = false)
        {
            var descendant= element.DescendantFirstOrDefault(descendantName, partialName);
            if (descendant != null)
            {
                return descendant.Value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads the attribute from the first matching descendant only; later matching descendants
        /// are not consulted.
        /// </summary>
        public static string DescendantAttributeValue(this XElement element, XName descendantName, string attributeName, bool partialNameDescendant = false, bool partialNameAttribute = false)
        {
            var descendant= element.DescendantFirstOrDefault(descendantName, partialNameDescendant);
            if (descendant != null)
            {
                return descendant.AttributeValue(attributeName, partialNameAttribute);
            }

            return string.Empty;
        }

        /// <summary>
        /// Like DescendantAttributeValue, but collects every attribute on that first descendant
        /// whose name partially matches.
        /// </summary>
        public static List<string> DescendantAttributeValues(this XElement element, XName descendantName, string partialAttributeName, bool partialNameDescendant = false)
        {
            var descendant = element.DescendantFirstOrDefault(descendantName, partialNameDescendant);
            if (descendant != null)
            {
                return descendant.AttributeValues(partialAttributeName);
            }

            return new List<string>();
        }

        /// <summary>
        /// Returns the first descendant in document order, matched by exact XName or, when
        /// partialName is set, by case-insensitive local-name substring. Returns null when none
        /// matches.
        /// </summary>
        public static XElement? DescendantFirstOrDefault(this XElement root, XName descendantName, bool partialName = false)
        {
            return !partialName ? root.Descendants(descendantName).FirstOrDefault() : root.Descendants().Where(e => e.Name.LocalName.ToUpper().Contains(descendantName.LocalName.ToUpper())).FirstOrDefault();
        }

        /// <summary>
        /// Unlike the other partial lookups, this one is case-sensitive; it ignores namespaces, and
        /// TableRow therefore also matches TableRowGroup.
        /// </summary>
        public static List<XElement> DescendantsFromPartialName(this XElement element, string descendantName)
        {
            return element.Descendants().Where(d => d.Name.LocalName.Contains(descendantName)).ToList();
        }
        
        /// <summary>
        /// Selects length characters starting at index, counting offsets the way TextRange.Text
        /// shows the text, with each paragraph end counting as a line break. When the document text
        /// is shorter than index plus length, the selection is left unchanged. In both cases the
        /// current selection text is returned.
        /// </summary>
        public static string Select(this RichTextBox rtb, int index, int length)
        {
            TextRange range = new TextRange(rtb.Document.ContentStart, rtb.Document.ContentEnd);
            if (range.Text.Length >= (index + length))
            {
                TextPointer start = GetPositionAtTextOffset(range.Start, index);
                TextPointer end = GetPositionAtTextOffset(range.Start, (index + length));
                rtb.Selection.Select(start, end);
            }

            return rtb.Selection.Text;
        }

        /// <summary>
        /// The position Offset characters of TextRange.Text after Position: each character counts
        /// one, each paragraph end its line break, and the edges of elements nothing.
        /// </summary>
        private static TextPointer GetPositionAtTextOffset(TextPointer Position, int Offset)
        {
            // Walks forward one context at a time. A text run either contains the target, and the
            // exact position is returned, or is subtracted whole; a paragraph's end subtracts the
            // line break length; element starts and other element ends cost nothing. With
            // paragraphs ab and cd, offset 4 uses 2 for ab and 2 for the paragraph end, reaching
            // 0, and the position just after that paragraph's closing tag is returned.
            while (Position != null && Offset > 0)
            {
                if (Position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    int length = Position.GetTextRunLength(LogicalDirection.Forward);
                    if (Offset <= length)
                    {
                        return Position.GetPositionAtOffset(Offset, LogicalDirection.Forward);
                    }
                    Offset -= length;
                }
                else if (Position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementEnd && Position.Parent is Paragraph)
                {
                    Offset -= Environment.NewLine.Length;
                }
                Position = Position.GetNextContextPosition(LogicalDirection.Forward);
            }
            // Returns null when the document ends before the offset is used up.
            return Position;
        }

        /// <summary>
        /// Finds a Run inside a Span by following the first child that is a Span or a Run,
        /// descending until a Run is reached. If that first Span child holds no Run, null is
        /// returned without trying later siblings. A Run passed in directly, or any inline that is
        /// not a Span, gives null.
        /// </summary>
        public static Run? GetRunFromSpan(this Inline inline)
        {
            if (inline is Span)
            {
                foreach (Inline il in (inline as Span).Inlines)
                {
                    if (il is Span)
                    {
                        return il.GetRunFromSpan();
                    }
                    else if (il is Run)
                    {
                        return il as Run;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Removes empty placeholder tokens, whether plain or containing a zero-width space
        /// (U+200B), and collapses doubled opening angle brackets. The replacements run in
        /// sequence, so earlier ones can create input for later ones: &lt;&lt;&gt; becomes &lt;&gt;
        /// at the doubled-bracket step and then an empty string. Null, empty or whitespace-only
        /// text is returned unchanged.
        /// </summary>
        public static string? RemoveInvalidTokens(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return text.Replace("{}", "")
                       .Replace("{\u200B}", "")
                       .Replace("<\u200B<>", "")
                       .Replace("<<", "<")
                       .Replace("<\u200B<", "<")
                       .Replace("<\u200B <", "<")
                       .Replace("<>", "")
                       .Replace("<\u200B>", "")
                       .Replace("«\u200B»", "")
                       .Replace("«\u200B«", "");
        }

        /// <summary>
        /// The WPF presentation XAML namespace that XamlWriter puts on saved elements; AppendXmlRun
        /// needs it to find TextBlock and TextDecoration by exact name.
        /// </summary>
        static XNamespace flowNamespace = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        
        /// <summary>
        /// Yields each Run and each Paragraph in document order, at the moment the walk reaches its
        /// start tag, so a paragraph comes before the runs it contains. Other elements, including
        /// Spans, are walked through but not yielded, while the Runs inside them are.
        /// </summary>
        private static IEnumerable<TextElement> GetRunsAndParagraphs(FlowDocument doc)
        {
            TextPointer position = doc.ContentStart;
            // GetNextContextPosition returns null past the last position, which ends the loop.
            while (position != null && position.CompareTo(doc.ContentEnd) <= 0)
            {
                if (position.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart)
                {
                    if (position.GetAdjacentElement(LogicalDirection.Forward) is Run run)
                        yield return run;
                    else if (position.GetAdjacentElement(LogicalDirection.Forward) is Paragraph para)
                        yield return para;
                }

                position = position.GetNextContextPosition(LogicalDirection.Forward);
            }
        }

        /// <summary>
        /// Builds a single FormattedText from the document. Its text is the concatenation produced
        /// by GetRunsAndParagraphsText, and the document's font and brush form the default. Each
        /// Run's family, style, weight, size, brush, stretch and decorations are then applied over
        /// that run's characters. A null document throws ArgumentNullException.
        /// </summary>
        public static FormattedText GetFormattedText(this FlowDocument doc)
        {
            if (doc == null) throw new ArgumentNullException("doc");
            
            FormattedText ft = new FormattedText(GetRunsAndParagraphsText(doc), System.Globalization.CultureInfo.CurrentCulture, doc.FlowDirection, new Typeface(doc.FontFamily, doc.FontStyle, doc.FontWeight, doc.FontStretch), doc.FontSize, doc.Foreground);

            // The offsets must follow the same order and lengths as the private GetRunsAndParagraphsText, or
            // formatting is applied to the wrong characters. A newline in this case is two
            // characters.
            int offset = 0;
            // Because a paragraph is reached before its runs, its line break comes first:
            // paragraphs ab and cd give the text CR LF a b CR LF c d, with ab at offsets 2 to 3
            // and cd at offsets 6 to 7.
            foreach (TextElement te in GetRunsAndParagraphs(doc))
            {
                if (te is Run run)
                {
                    int length = run.Text.Length;
                    ft.SetFontFamily(run.FontFamily, offset, length);
                    ft.SetFontStyle(run.FontStyle, offset, length);
                    ft.SetFontWeight(run.FontWeight, offset, length);
                    ft.SetFontSize(run.FontSize, offset, length);
                    ft.SetForegroundBrush(run.Foreground, offset, length);
                    ft.SetFontStretch(run.FontStretch, offset, length);
                    ft.SetTextDecorations(run.TextDecorations, offset, length);
                    offset += length;
                }
                else
                    offset += Environment.NewLine.Length;
            }

            return ft;
        }

        /// <summary>
        /// Each Paragraph contributes Environment.NewLine and each Run its Text; content outside
        /// Runs, such as a LineBreak or an embedded UI element, contributes nothing.
        /// </summary>
        private static string GetRunsAndParagraphsText(FlowDocument doc)
        {
            StringBuilder sb = new StringBuilder();
            foreach (TextElement te in GetRunsAndParagraphs(doc))
            {
                if (te is Run run)
                    sb.Append(run.Text);
                else
                    sb.Append(Environment.NewLine);
            }
            return sb.ToString();
        }

        public static Random rng = new Random();
    }
}
