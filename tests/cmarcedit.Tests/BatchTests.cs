/*
 * Checks batch mode from the command line. Only folder files matching the extension filter are
 * converted, one output each into processed_files, and the tool reports how many.
 */
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class BatchTests
    {
        [Fact]
        public void BreakBatchConvertsTheFilteredFilesIntoProcessedFiles()
        {
            using (Work w = new Work())
            {
                Directory.CreateDirectory(w["in"]);
                w.Write("in/a.mrc", Work.Rec('a', "001 a1"));
                w.Write("in/b.mrc", Work.Rec('a', "001 b1"), Work.Rec('a', "001 b2"));
                w.Write("in/c.txt", "not MARC");
                Assert.Contains("2 files have been generated", w.Run("-break", "-batch", "-s", "in", "-d", ".mrc"));
                // c.txt is filtered out. The names are sorted because GetFiles gives no fixed
                // order.
                Assert.Equal(new string[] { "a.mrk", "b.mrk" }, System.Linq.Enumerable.OrderBy(System.Array.ConvertAll(Directory.GetFiles(w["in/processed_files"]), Path.GetFileName), s => s));
                Assert.Contains("=001  b2", w.Read("in/processed_files/b.mrk"));
                // A missing source folder reports error 1.
                Assert.Contains("Error Number: 1", w.Run("-break", "-batch", "-s", "none", "-d", ".mrc"));
            }
        }

        [Fact]
        public void XmlToMarcBatchWritesEachFileAsMarc()
        {
            using (Work w = new Work())
            {
                Directory.CreateDirectory(w["in"]);
                w.Write("in/a.mrc", Work.Rec('a', "001 a1"), Work.Rec('a', "001 a2"));
                w.Run("-marcxml", "-s", "in/a.mrc", "-d", "in/a.xml");
                File.Copy(w["in/a.xml"], w["in/b.xml"]);
                File.WriteAllText(w["id.xsl"], "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>"
                    + "<xsl:template match='/'><xsl:copy-of select='.'/></xsl:template></xsl:stylesheet>");
                // The identity stylesheet passes the MARCXML through unchanged, so each XML file's
                // two records come back byte-equal to a.mrc.
                Assert.Contains("4 records", w.Run("-xmltomarc", "-batch", "-s", "in", "-d", ".xml", "-xslt", "id.xsl"));
                Assert.Equal(w.Read("in/a.mrc"), w.Read("in/processed_files/a.mrc"));
                Assert.Equal(w.Read("in/a.mrc"), w.Read("in/processed_files/b.mrc"));
            }
        }
    }
}
