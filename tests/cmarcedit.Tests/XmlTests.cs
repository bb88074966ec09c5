/*
 * Covers the XML paths: MARCXML from binary and mnemonic files, MARCXML back to binary,
 * stylesheets that turn other XML into MARC or MARC into mnemonic text, and BIBFRAME output. Two
 * MARC records, one MARC-8 and one UTF-8, are shared along with a book file and two stylesheets.
 * Each test runs the program in its own Work folder and checks the files it writes.
 */
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class XmlTests
    {
        /// <summary>
        /// The 035 gives an identifier for -idfield and the 260 $c a date for BIBFRAME. Four fields
        /// give base 73 and body 51, so the length is 73 + 51 + 1 = 125.
        /// </summary>
        static readonly string MARC8 = Work.Rec(' ', "001 ocm1", "035   $a(OCoLC)77 x", "245 10$aCaf\u00E2e /$cby me.", "260   $c2001.");
        static readonly string UTF8 = Work.Rec('a', "001 ocm2", "245 00$aT\u00C3\u00A9a.");
        /// <summary>
        /// Plain book XML, not MARC, with a character reference in the first title.
        /// </summary>
        const string BOOKS = "<books><book><id>b1</id><title>Caf&#233;</title></book><book><id>b2</id><title>Two</title></book></books>";
        const string XSL = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:m='http://www.loc.gov/MARC21/slim'>";
        /// <summary>
        /// Each book becomes a MARCXML record with its id in 001 and its title in 245 $a, under a
        /// fixed leader.
        /// </summary>
        const string TO_MARCXML = XSL + "<xsl:template match='/'><m:collection><xsl:for-each select='//book'><m:record><m:leader>00000nam a2200000 a 4500</m:leader>"
            + "<m:controlfield tag='001'><xsl:value-of select='id'/></m:controlfield><m:datafield tag='245' ind1='0' ind2='0'><m:subfield code='a'>"
            + "<xsl:value-of select='title'/></m:subfield></m:datafield></m:record></xsl:for-each></m:collection></xsl:template></xsl:stylesheet>";
        /// <summary>
        /// Text output written as mnemonic lines: the leader, 001 for each control field, and 245
        /// for each data field. The blank line after 245 ends each record, and value-of on
        /// m:subfield takes only the first subfield.
        /// </summary>
        const string TO_MNEMONIC = XSL + "<xsl:output method='text'/><xsl:template match='/'><xsl:for-each select='//m:record'>=LDR  00000nam\\a2200000\\a\\4500&#10;"
            + "<xsl:for-each select='m:controlfield'>=001  <xsl:value-of select='.'/><xsl:text>&#10;</xsl:text></xsl:for-each>"
            + "<xsl:for-each select='m:datafield'>=245  00$a<xsl:value-of select='m:subfield'/><xsl:text>&#10;&#10;</xsl:text></xsl:for-each></xsl:for-each></xsl:template></xsl:stylesheet>";

        [Fact]
        public void MarcXmlFromMarcAndMnemonicInUnicode()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", MARC8, UTF8);
                w.Run("-break", "-s", "in.mrc", "-d", "in.mrk");
                Assert.Contains("2 records", w.Run("-marcxml", "-s", "in.mrc", "-d", "a.xml"));
                w.Run("-marcxml", "-s", "in.mrk", "-d", "b.xml");
                string sXml = File.ReadAllText(w["a.xml"]);
                // The leader keeps 00125 from the source while LDR/09 becomes 'a'.
                Assert.Contains("<leader>00125nam a2200073 a 4500</leader>", sXml);
                // The MARC-8 acute comes out as e followed by a combining acute.
                Assert.Contains("<subfield code=\"a\">Cafe\u0301 /</subfield>", sXml);
                // Binary and mnemonic sources must give identical XML.
                Assert.Equal(sXml, File.ReadAllText(w["b.xml"]));
                w.Write("w.mrc", Work.Rec(' ', "245 00$aT\u00E9a."));
                w.Run("-marcxml", "-encoding", "1252", "-s", "w.mrc", "-d", "w.xml");
                Assert.Contains(">Te\u0301a.<", File.ReadAllText(w["w.xml"]));
                // An unknown code page gets a message instead of output.
                Assert.Contains("is not valid", w.Run("-marcxml", "-encoding", "99999", "-s", "w.mrc", "-d", "w.xml"));
            }
        }

        [Fact]
        public void MarcXmlBackToMarcGivesTheSameRecord()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", UTF8);
                w.Run("-marctoxml", "-s", "in.mrc", "-d", "a.xml");
                Assert.Contains("1 records", w.Run("-xmlmarc", "-s", "a.xml", "-d", "back.mrc"));
                Assert.Equal(UTF8, w.Read("back.mrc"));
                w.Run("-xmlmarc", "-marc8", "-s", "a.xml", "-d", "m.mrc");
                // -marc8 blanks LDR/09 and turns the UTF-8 character back into the MARC-8 acute
                // byte before e.
                Assert.Equal(Work.Rec(' ', "001 ocm2", "245 00$aT\u00E2ea."), w.Read("m.mrc"));
            }
        }

        [Fact]
        public void StylesheetsTurnOtherXmlIntoMarc()
        {
            using (Work w = new Work())
            {
                File.WriteAllText(w["books.xml"], BOOKS);
                File.WriteAllText(w["f.xsl"], TO_MARCXML);
                File.WriteAllText(w["m.xsl"], TO_MNEMONIC);
                Assert.Contains("2 records", w.Run("-xml", "-s", "books.xml", "-xslt", "f.xsl", "-d", "out.xml"));
                // The character from the reference comes out as its two UTF-8 bytes, and there is
                // no closing period because the title has none.
                string sExpected = Work.Rec('a', "001 b1", "245 00$aCaf\u00C3\u00A9") + Work.Rec('a', "001 b2", "245 00$aTwo");
                w.Run("-xmlmarc", "-s", "books.xml", "-xslt", "f.xsl", "-d", "a.mrc");
                Assert.Equal(sExpected, w.Read("a.mrc"));
                w.Run("-xmltomarc", "-s", "books.xml", "-xslt", "f.xsl", "-d", "b.mrc");
                Assert.Equal(sExpected, w.Read("b.mrc"));
                // Adding -mxslt with the mnemonic stylesheet must give the same bytes as the runs
                // without it.
                w.Run("-xmltomarc", "-s", "books.xml", "-xslt", "f.xsl", "-mxslt", "m.xsl", "-d", "c.mrc");
                Assert.Equal(sExpected, w.Read("c.mrc"));
                w.Write("in.mrc", UTF8);
                // With -xslt the output passes through the stylesheet, so the destination holds
                // mnemonic text.
                w.Run("-marctoxml", "-s", "in.mrc", "-xslt", "m.xsl", "-d", "out.mrk");
                Assert.Contains("=001  ocm2", File.ReadAllText(w["out.mrk"]));
                // A binary MARC file given as an XML source gets error number 4.
                Assert.Contains("Error Number: 4", w.Run("-xml", "-s", "in.mrc", "-xslt", "f.xsl", "-d", "out.xml"));
            }
        }

        [Fact]
        public void BibframeNamesWorkAndInstanceFromBaseUriAndIdField()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", MARC8);
                Assert.Contains("Process has been completed.", w.Run("-bibframe", "-s", "in.mrc", "-d", "a.rdf", "-baseuri", "http://example.org/"));
                string sRdf = File.ReadAllText(w["a.rdf"]);
                // The URI joins the base URI, the 001 value and a #Work fragment, and the instance
                // points back to the same URI.
                Assert.Contains("<bf:Work rdf:about=\"http://example.org/ocm1#Work\">", sRdf);
                Assert.Contains("<bf:instanceOf rdf:resource=\"http://example.org/ocm1#Work\" />", sRdf);
                Assert.Contains("<bf:date>2001.</bf:date>", sRdf);
                w.Run("-marcxml", "-s", "in.mrc", "-d", "in.xml");
                w.Run("-bibframe", "-s", "in.xml", "-d", "b.rdf", "-idfield", "035$a");
                // With -idfield 035$a and no -baseuri, the identifier comes from 035 $a under a
                // default base.
                Assert.Contains("<bf:Instance rdf:about=\"http://www.example.com/(OCoLC)77#Instance\">", File.ReadAllText(w["b.rdf"]));
                File.WriteAllText(w["bad.xml"], "<a>");
                // A malformed XML source gets a transformation error message.
                Assert.Contains("Transformation Error: ", w.Run("-bibframe", "-s", "bad.xml", "-d", "c.rdf"));
            }
        }
    }
}
