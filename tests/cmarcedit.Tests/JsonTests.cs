/*
 * Converts MARC to JSON and back, MARC-8 records to Unicode JSON, and any XML document to JSON.
 * Each test checks exact text or error numbers through the command line.
 */
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class JsonTests
    {
        static readonly string REPEATED = Work.Rec('a', "001 ocm1", "245 10$aOne :$btwo /$cme.", "650  0$aCooking$xHistory.", "650  0$aFood.");

        [Fact]
        public void MarcToJsonAndBackGivesTheSameRecords()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", REPEATED, Work.Rec('a', "001 ocm2", "245 00$aT\u00C3\u00A9a."));
                Assert.Contains("2 records", w.Run("-marc2json", "-s", "in.mrc", "-d", "out.json"));
                // Stripping spaces and newlines ignores layout, but it also strips spaces in
                // values. So One : appears as One:, and a blank indicator appears as empty.
                string sJson = File.ReadAllText(w["out.json"]).Replace(" ", "").Replace("\n", "");
                Assert.StartsWith("[{\"leader\":\"00133nama2200073a4500\",\"fields\":[{\"001\":\"ocm1\"},{\"245\":{\"ind1\":\"1\",\"ind2\":\"0\",\"subfields\":[{\"a\":\"One:\"},{\"b\":\"two/\"}", sJson);
                Assert.Contains("{\"650\":{\"ind1\":\"\",\"ind2\":\"0\",\"subfields\":[{\"a\":\"Cooking\"},{\"x\":\"History.\"}]}},{\"650\"", sJson);
                Assert.Contains("2 records", w.Run("-json2marc", "-s", "out.json", "-d", "back.mrc"));
                // The round trip must give back the same bytes.
                Assert.Equal(w.Read("in.mrc"), w.Read("back.mrc"));
            }
        }

        [Fact]
        public void Marc8RecordComesOutInUnicode()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", Work.Rec(' ', "245 00$aCaf\u00E2e \u00A1 &#x263A;."));
                w.Run("-marc2json", "-s", "in.mrc", "-d", "out.json");
                // The MARC-8 text, numeric character reference included, must come out as Unicode
                // with the accent as a separate combining mark.
                Assert.Contains("\"a\": \"Cafe\u0301 \u0141 \u263A.\"", File.ReadAllText(w["out.json"]));
            }
        }

        [Fact]
        public void XmlToJsonConvertsAnyDocumentAndRefusesText()
        {
            using (Work w = new Work())
            {
                File.WriteAllText(w["a.xml"], "<books><book id=\"1\">One</book><book id=\"2\">Two</book></books>");
                Assert.Contains("Records have been processed", w.Run("-xml2json", "-s", "a.xml", "-d", "a.json"));
                // Attributes become keys with an @ prefix.
                Assert.Contains("\"@id\": \"2\"", File.ReadAllText(w["a.json"]));
                File.WriteAllText(w["b.xml"], "not xml");
                // Text that is not XML gives error 3.
                Assert.Contains("Error Number: 3", w.Run("-xml2json", "-s", "b.xml", "-d", "b.json"));
            }
        }
    }
}
