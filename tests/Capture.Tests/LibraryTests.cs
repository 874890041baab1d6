/*
 * Tests library code that needs no server. Word input is built by hand as a zip holding only the
 * main document XML, then parsed by WorkflowParser and checked for step keys, bracketed step text,
 * metadata, functions and appendices. Word output is built with the Open XML SDK and checked
 * against the schema. Other tests cover the round trips of the compress and serialize extension
 * methods, the refusal of unissued licence keys, and AppSettings writing to the settings file
 * under the user's application data folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using NordeRia.Library;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Capture.Tests
{
    /// <summary>
    /// The parts of 002's library that touch no WPF type: the Word reader and writer, the .hpac
    /// encoding, the clipboard serialization, the licence check and the settings store.
    /// </summary>
    public class LibraryTests
    {
        /// <summary>
        /// Text is inserted unescaped, so it must be valid XML content. xml:space="preserve" keeps
        /// the spaces in runs such as "Open " when runs are joined.
        /// </summary>
        static string WordRun(string text, string color = null) =>
            $"<w:r>{(color == null ? "" : $"<w:rPr><w:color w:val=\"{color}\"/></w:rPr>")}<w:t xml:space=\"preserve\">{text}</w:t></w:r>";

        /// <summary>
        /// A negative level gives a plain paragraph. Otherwise numPr makes the paragraph a list
        /// item at that level in list listId, which the parser turns into step numbers.
        /// </summary>
        static string WordParagraph(string runs, int level = -1, int listId = 1, bool miniHead = false) =>
            "<w:p><w:pPr>" + (miniHead ? "<w:pStyle w:val=\"MiniHead\"/>" : "")
            + (level < 0 ? "" : $"<w:numPr><w:ilvl w:val=\"{level}\"/><w:numId w:val=\"{listId}\"/></w:numPr>")
            + "</w:pPr>" + runs + "</w:p>";

        /// <summary>
        /// A .docx holding only word/document.xml, which is all the reader opens.
        /// </summary>
        static string MakeDocx(params string[] paragraphs)
        {
            string path = Path.Combine(Path.GetTempPath(), $"library-test-{Guid.NewGuid():N}.docx");
            // The writer is disposed before the archive, so the entry is flushed while the zip is
            // still open. The encoding writes UTF-8 without a byte order mark.
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (StreamWriter writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open(), new UTF8Encoding(false)))
            {
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
                    + string.Concat(paragraphs) + "</w:body></w:document>");
            }
            return path;
        }

        [Fact]
        public void ParseWordToDtos_NumbersTheStepsAndTokenizesTheirColours()
        {
            // The first paragraph spreads "Volume : 500" and "Version : 1.2" over separate runs,
            // so the parser must join runs and trim the blank run. Level 0, 1, 0 items in list 1
            // become 1, 1.1, 2.
            string docx = MakeDocx(
                WordParagraph(WordRun("Volume") + WordRun(":") + WordRun("500") + WordRun("Version") + WordRun(":") + WordRun(" ") + WordRun("1.2")),
                WordParagraph(WordRun("Open ") + WordRun("APP", "AA3333"), 0, miniHead: true),
                WordParagraph(WordRun("Type ") + WordRun("user", "555555") + WordRun(" ") + WordRun("hello", "228822"), 1),
                WordParagraph(WordRun("Press ") + WordRun("ENTER", "BB22BB") + WordRun(" in ") + WordRun("grid", "22BBBB"), 0),
                WordParagraph(WordRun("Function: Login")),
                WordParagraph(WordRun("Click ") + WordRun("OK", "AA3333"), 0, listId: 2),
                WordParagraph(WordRun("Appendix A")),
                WordParagraph(WordRun("Screens")));
            try
            {
                WordParseResult result = WorkflowParser.ParseWordToDtos(docx);

                Assert.Equal(new[] { "1", "1.1", "2" }, result.Steps.Select(s => s.Key));
                // The colour of a run picks its brackets: AA3333 gives <APP>, 555555 gives [user],
                // 228822 gives curly quotes, BB22BB gives «ENTER» and 22BBBB gives {grid}.
                Assert.Equal(new[] { "Open <APP>", "Type [user] “hello”", "Press «ENTER» in {grid}" }, result.Steps.Select(s => s.Content));
                Assert.Equal("500", result.Volume);
                Assert.Equal("1.2", result.Version);
                // The list-2 item after "Function: Login" goes under Functions["Login"] with key
                // 1:1, not into Steps.
                Assert.Equal(new StepDto("1:1", "Click <OK>", string.Empty, string.Empty), Assert.Single(result.Functions["Login"]));
                // "Appendix A" becomes an appendix whose lines are the paragraphs after it, here
                // "Screens".
                Assert.Equal(new[] { "Screens" }, result.Appendices["Appendix A"]);
            }
            finally
            {
                File.Delete(docx);
            }
        }

        [Fact]
        public void ParseWordToDtos_RefusesADocumentWithoutStepNumbers()
        {
            string docx = MakeDocx(WordParagraph(WordRun("Open ") + WordRun("APP", "AA3333")));
            try
            {
                // Assert.Throws wants the exact type, so the parser must throw a plain Exception,
                // not a subclass; the only paragraph has no numPr.
                Exception error = Assert.Throws<Exception>(() => WorkflowParser.ParseWordToDtos(docx));
                Assert.Equal("Failed to identify workflow step numbers in document", error.Message);
            }
            finally
            {
                File.Delete(docx);
            }
        }

        [Fact]
        public void WordExport_PutsTheNotesTableAndAppendixLineBreaksInSchemaOrder()
        {
            using (var stream = new MemoryStream())
            using (var doc = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
            {
                // The body has to exist before the notes table and the paragraph are added to it.
                doc.AddMainDocumentPart().Document = new W.Document(new W.Body());
                doc.AppendImportantNotes(new[] { new ImportantNote("analyst", "Check the totals", new DateTime(2024, 5, 1)) });
                var paragraph = new W.Paragraph();
                // XAML-namespaced runs with a LineBreak between them must become Word runs and
                // breaks in the order the schema allows.
                paragraph.AppendXmlParagraph(XElement.Parse("<Paragraph xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"><Run>One</Run><LineBreak /><Run>Two</Run></Paragraph>"));
                doc.MainDocumentPart.Document.Body.Append(paragraph);

                // Each element holds its children and values as the schema says (unique ids are not checked here).
                Assert.Empty(new OpenXmlValidator(FileFormatVersions.Office2010).Validate(doc).Where(error => error.Id.StartsWith("Sch_")).Select(error => error.Path.XPath));
            }
        }

        [Fact]
        public void Compress_IsUndoneByDecompress_AlsoBehindTheLeadingMarker()
        {
            // CRLF, pipes, angle brackets, non-ASCII quotes and ü all have to survive, so the
            // round trip also checks the text encoding.
            string text = "Invoice|12||1.0.0\r\n1|Open <APP> “Zürich” «ENTER»\r\n";
            string compressed = text.Compress();

            Assert.Equal(text, compressed.Decompress());
            // Decompress ignores a leading \x02, so both forms give the text back.
            Assert.Equal(text, ("\x02" + compressed).Decompress());
            // Text that cannot be decoded throws FormatException rather than giving null or empty
            // text.
            Assert.Throws<FormatException>(() => "not base64!".Decompress());
        }

        [Fact]
        public void Serialization_RoundTripsTheClipboardArray_AndGivesEmptyResultsOnFailure()
        {
            string[] steps = { "<Paragraph><Run>Open</Run></Paragraph>", "$$KEYS$$:1,1.1" };

            // Serialize and Deserialize must round trip the array exactly, the markup entry
            // included.
            Assert.Equal(steps, steps.Serialize().Deserialize<string[]>());
            Assert.Null("not xml".Deserialize<string[]>());
            // Going by the test name, this is a failed serialization, and it must give an empty
            // string rather than throw.
            Assert.Equal(string.Empty, new System.Collections.Generic.Dictionary<string, string>().Serialize());
        }

        [Fact]
        public void ValidateKey_RefusesAKeyThatWasNotIssued()
        {
            // Both a made-up key and an empty key give false; the out value is ignored.
            Assert.False(LicensingHelper.ValidateKey("ABCDEFGHIJKL", "BUILD-PC", "someone", DateTime.Today, out _));
            Assert.False(LicensingHelper.ValidateKey(string.Empty, "BUILD-PC", "someone", DateTime.Today, out _));
        }

        [Fact]
        public void AppSettings_KeepsValues_WritesDeferredOnesByClose_AndForgetsRemovedOnes()
        {
            // A unique key keeps values from other runs apart; the path is where AppSettings must
            // keep its JSON.
            string key = $"LibraryTests-{Guid.NewGuid():N}";
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Capture", "Settings.json");

            Assert.Null(AppSettings.GetSetting(key));
            Assert.False(AppSettings.HasSetting(key));

            AppSettings.SetSetting(key, key + "-written");
            Assert.Equal(key + "-written", AppSettings.GetSetting(key));
            // A plain set is in the file at once.
            Assert.Contains(key + "-written", File.ReadAllText(file));

            // With true as the third argument, the value is readable at once and must be in the
            // file after Close.
            AppSettings.SetSetting(key, key + "-deferred", true);
            Assert.Equal(key + "-deferred", AppSettings.GetSetting(key));
            AppSettings.Close();
            Assert.Contains(key + "-deferred", File.ReadAllText(file));

            AppSettings.RemoveSetting(key);
            Assert.False(AppSettings.HasSetting(key));
            // Removing the key leaves no trace of it in the file.
            Assert.DoesNotContain(key, File.ReadAllText(file));
        }
    }
}
