/*
 * Checks that Workflow.ParseAppendices and Workflow.ParseAttachments pull appendix and attachment
 * blocks out of a saved workflow's text. The first test expects blocks inside a
 * BEGIN_VERSION/END_VERSION section to be skipped, and the second expects an unclosed block to
 * throw.
 */
using System;
using System.Linq;
using NordeRia.Library;
using Xunit;

namespace Capture.Tests
{
    /// <summary>
    /// The blocks of a saved workflow's text, laid out as Workflow.GenerateFileContent writes them.
    /// </summary>
    public class WorkflowFileTests
    {
        static readonly string NL = Environment.NewLine;

        [Fact]
        public void ParseBlocks_ReadTheWorkflowsOwnAppendicesAndAttachments_NotThoseOfItsVersions()
        {
            // The body spans lines and holds a "|", so the equality check shows it comes back
            // whole.
            string rtf = "{\\rtf1\\ansi" + NL + "{\\b Login}|screen" + NL + "}";
            string text = string.Join(NL,
                "Invoice|12||1.0.0", "24.05.01.000",
                "BEGIN_VERSION|24.05.01.000|01/05/2024 10:00:00|1.0.0",
                "Invoice|12||1.0.0", "-", "BEGIN_APPENDIX|Appendix A|Old", "{\\rtf1 old}", "END_APPENDIX|Appendix A", "",
                "END_VERSION|24.05.01.000|01/05/2024 10:00:00",
                "1|Open <APP>",
                "BEGIN_APPENDIX|Appendix A|Screens", rtf, "END_APPENDIX|Appendix A",
                "BEGIN_APPENDIX|Notes", "{\\rtf1 n}", "END_APPENDIX|Notes",
                "BEGIN_ATTACHMENT|data.csv", "YSxi", "END_ATTACHMENT|data.csv", "");

            var appendices = Workflow.ParseAppendices(text).ToList();

            // Names come back in file order, "Screens" from a three-field begin line and "Notes"
            // from a two-field one, with the versioned "Old" absent.
            Assert.Equal(new[] { "Screens", "Notes" }, appendices.Select(a => a.Item1));
            Assert.Equal(rtf, appendices[0].Item2);
            Assert.Equal(Tuple.Create("data.csv", "YSxi"), Workflow.ParseAttachments(text).Single());
        }

        [Fact]
        public void ParseBlocks_RefuseABlockWithoutItsEndLine()
        {
            // ThrowsAny also accepts subclasses of ArgumentException.
            Assert.ThrowsAny<ArgumentException>(() => Workflow.ParseAppendices(string.Join(NL, "Invoice|12||", "-", "BEGIN_APPENDIX|Appendix A|Screens", "{\\rtf1 x}")));
        }
    }
}
