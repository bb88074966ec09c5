using System;
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class LinkTests
    {
        static readonly string[] RECORDS = new string[] {
            Work.Rec('a', "001 ocm123", "035   $a(OCoLC)ocm123", "100 1 $aSmith, John,$d1950-", "245 10$aCafe life.", "336   $atext$2rdacontent", "337   $aunmediated$2rdamedia",
                "338   $avolume$2rdacarrier", "650  0$aCooking$xHistory.", "650  2$aCooking.", "655  7$aCookbooks.$2lcgft", "700 1 $aNobody, Known."),
            Work.Rec('a', "001 (OCoLC)555", "100 1 $aSmith, Jane.$0http://example.org/jane", "650  0$aUnknown topic.") };

        //a profile whose collections point at the stand-in on a free 127.0.0.1 port, started here
        static string Profile(Work w, bool bStart)
        {
            System.Net.Sockets.TcpListener oFree = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            oFree.Start();
            int iPort = ((System.Net.IPEndPoint)oFree.LocalEndpoint).Port;
            oFree.Stop();
            if (bStart)
            {
                linkeddata.Program.Start(iPort, Path.Combine(AppContext.BaseDirectory, "headings.tsv"));
            }

            string sXml = "<marcedit_linked_data_profile><collections>";
            foreach (string sLabel in new string[] { "lcnaf", "lcsh", "lcgft", "mesh", "rdacontent", "rdamedia", "rdacarrier", "oclcwork" })
            {
                // Each label equals its name, and the uri ends in /label/ so that Lookup can
                // append the escaped heading.
                sXml += "<collection><name>" + sLabel + "</name><label>" + sLabel + "</label><uri>http://127.0.0.1:" + iPort + "/" + sLabel + "/label/</uri></collection>";
            }
            // The VIAF uri ends with query= so that LookupViaf appends the heading as the query.
            File.WriteAllText(w["profile.xml"], sXml + "<collection><name>VIAF</name><label>viaf</label><uri>http://127.0.0.1:" + iPort
                + "/viaf/AutoSuggest?query=</uri></collection></collections></marcedit_linked_data_profile>");
            return "profile.xml";
        }

        [Fact]
        public void CollectionsListsTheShippedOrTheGivenProfile()
        {
            using (Work w = new Work())
            {
                string sOut = w.Run("-collections");
                Assert.Contains("Collection Name: Library of Congress Subject Headings\nCollection Identifier: lcsh\n", sOut);
                Assert.Contains("Collection Identifier: oclcwork", sOut);
                // With -rules, the listing shows the given profile's name elements.
                Assert.Contains("Collection Name: mesh\nCollection Identifier: mesh\n", w.Run("-collections", "-rules", Profile(w, false)));
            }
        }

        [Fact]
        public void BuildLinksLinksWhatTheServicesKnow()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", RECORDS);
                string sOut = w.Run("-buildlinks", "-s", "in.mrc", "-d", "out.mrk", "-rules", Profile(w, true), "-options", "lcid,autodetect,3xx,viaf:lc,oclcworkid:001");
                Assert.Contains("Processing Record #: 1...Please Wait.\nProcessing Record #: 2...Please Wait.\nLinked Data Process has been completed.", sOut);
                string sMrk = w.Read("out.mrk");
                // The name lookup's $0 comes before the VIAF $1, both after the existing
                // subfields. The heading asked for is Smith, John, 1950-.
                Assert.Contains("=100  1\\$aSmith, John,$d1950-$0http://id.loc.gov/authorities/names/n00000001$1http://viaf.org/viaf/12345\r\n", sMrk);
                Assert.Contains("=336  \\\\$atext$2rdacontent$0http://id.loc.gov/vocabulary/contentTypes/txt\r\n", sMrk);
                Assert.Contains("=338  \\\\$avolume$2rdacarrier$0http://id.loc.gov/vocabulary/carriers/nc\r\n", sMrk);
                // The heading asked for here is Cooking--History. The ind2 2 field on the next
                // line goes to mesh instead.
                Assert.Contains("=650  \\0$aCooking$xHistory.$0http://id.loc.gov/authorities/subjects/sh00000001\r\n", sMrk);
                Assert.Contains("=650  \\2$aCooking.$0https://id.nlm.nih.gov/mesh/D000001\r\n", sMrk);
                Assert.Contains("=655  \\7$aCookbooks.$2lcgft$0http://id.loc.gov/authorities/genreForms/gf2011026169\r\n", sMrk);
                // A heading the services do not know leaves the field unchanged.
                Assert.Contains("=700  1\\$aNobody, Known.\r\n", sMrk);
                // 001 ocm123 is stripped to 123 for the work lookup, and the 758 ends the first
                // record.
                Assert.Contains("=758  \\\\$iHas work manifested:$1http://worldcat.org/entity/work/id/999\r\n\r\n", sMrk);
                // The second record ends with its own 650, so 001 (OCoLC)555 got no 758.
                Assert.Contains("=650  \\0$aUnknown topic.\r\n\r\n", sMrk);
            }
        }

        [Fact]
        public void OptionsChooseWhatIsLinked()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", RECORDS);
                w.Run("-break", "-s", "in.mrc", "-d", "in.mrk");
                string sProfile = Profile(w, true);
                w.Run("-buildlinks", "-s", "in.mrk", "-d", "limit.mrc", "-rules", sProfile, "-options", "autodetect,limit:mesh,oclcworkid");
                w.Run("-break", "-s", "limit.mrc", "-d", "limit.mrk");
                string sMrk = w.Read("limit.mrk");
                // Split gives one more piece than there are $0s, and Jane's existing $0 is one of
                // them. So exactly one $0 was added: the mesh heading, the only one limit:mesh
                // lets through.
                Assert.Equal(1, sMrk.Split("$0").Length - 2);
                Assert.Contains("=650  \\2$aCooking.$0https://id.nlm.nih.gov/mesh/D000001\r\n", sMrk);
                Assert.Contains("=758  \\\\$iHas work manifested:", sMrk);
                w.Run("-buildlinks", "-s", "in.mrk", "-d", "work.mrk", "-rules", sProfile, "-options", "oclcworkid:035");
                // 035 $a(OCoLC)ocm123 also gives 123. The 758 is followed directly by the second
                // record's leader, so that record, which has no 035, got none.
                Assert.Contains("$1http://worldcat.org/entity/work/id/999\r\n\r\n=LDR", w.Read("work.mrk"));
                w.Run("-buildlinks", "-s", "in.mrk", "-d", "viaf.mrk", "-rules", sProfile, "-options", "lcid,viaf:dnb");
                sMrk = w.Read("viaf.mrk");
                Assert.Contains("$d1950-$0http://id.loc.gov/authorities/names/n00000001$1http://viaf.org/viaf/12345\r\n", sMrk);
                // With viaf:dnb, Jane keeps her existing $0 and gains a $1, because her VIAF
                // result carries dnb.
                Assert.Contains("=100  1\\$aSmith, Jane.$0http://example.org/jane$1http://viaf.org/viaf/67890\r\n", sMrk);
                w.Run("-buildlinks", "-s", "viaf.mrk", "-d", "again.mrk", "-rules", sProfile, "-options", "lcid,viaf:dnb");
                // Rerunning on its own output adds nothing, since existing URIs are skipped.
                Assert.Equal(sMrk, w.Read("again.mrk"));
                Assert.Contains("You must define linking options.", w.Run("-buildlinks", "-s", "in.mrk", "-d", "x.mrk", "-rules", sProfile));
                // Nothing listens on the port, so every request fails and is swallowed, and the
                // run still completes.
                Assert.Contains("Linked Data Process has been completed.", w.Run("-buildlinks", "-s", "in.mrk", "-d", "off.mrk", "-rules", Profile(w, false), "-options", "lcid,autodetect"));
                // Without the services, the output equals the linked output minus exactly the
                // three looked-up URIs; Jane's own $0 stays.
                Assert.Equal(sMrk.Replace("$0http://id.loc.gov/authorities/names/n00000001", "").Replace("$1http://viaf.org/viaf/12345", "").Replace("$1http://viaf.org/viaf/67890", ""), w.Read("off.mrk"));
            }
        }
    }
}
