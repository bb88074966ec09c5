/*
 * Runs -fieldcount and -task over three fixed records, in binary and mnemonic form, and compares
 * the results with exact expected text.
 */
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class EditTests
    {
        static readonly string[] RECORDS = new string[] { Work.Rec('a', "001 r1", "020   $a0123", "245 00$aCooking.", "650  0$aCooking.", "650  0$aFood."),
            Work.Rec('a', "001 r2", "245 00$aTwo."), Work.Rec('a', "001 r3", "245 00$aThree.", "650  0$aFood.") };

        [Fact]
        public void FieldCountCountsRecordsAndOccurrences()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", RECORDS);
                Assert.Contains("Field Report Process has completed.", w.Run("-fieldcount", "-s", "in.mrc", "-d", "r.txt"));
                // 650 is in r1 twice and in r3 once, giving 2 records and 3 occurrences. Rows
                // follow tag order, and the leader gets no row.
                Assert.Equal("Field\tRecords\tOccurrences\n001\t3\t3\n020\t1\t1\n245\t3\t3\n650\t2\t3\nTotal records\t3\n", File.ReadAllText(w["r.txt"]));
                w.Run("-break", "-s", "in.mrc", "-d", "in.mrk");
                // Mnemonic input gives the same counts.
                w.Run("-fieldcount", "xml", "-s", "in.mrk", "-d", "r.xml");
                Assert.Contains("<field tag=\"650\" records=\"2\" occurrences=\"3\" />\n  <records>3</records>", File.ReadAllText(w["r.xml"]));
                w.Run("-fieldcount", "html", "-s", "in.mrc", "-d", "r.html");
                Assert.Contains("<tr><td>650</td><td>2</td><td>3</td></tr>", File.ReadAllText(w["r.html"]));
                Assert.Contains("Source File does not exist", w.Run("-fieldcount", "-s", "none.mrc", "-d", "r.txt"));
            }
        }

        [Fact]
        public void TaskAppliesEachActionToEveryRecord()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", RECORDS);
                // Tab-separated actions, one per line, follow a # comment line: replace text, add
                // a 500, and delete 020.
                File.WriteAllText(w["task.txt"], "# cataloguing clean-up\nREPLACE\tCooking\tBaking\nADDFIELD\t=500  \\\\$aA note.\nDELETEFIELD\t020\n");
                w.Run("-task", "task.txt", "-s", "in.mrc", "-d", "out.mrc");
                string sNote = "500   $aA note.";
                // 020 is gone, the 500 sits after 245 in tag order, and Cooking became Baking in
                // both 245 and 650.
                Assert.Equal(Work.Rec('a', "001 r1", "245 00$aBaking.", sNote, "650  0$aBaking.", "650  0$aFood.") + Work.Rec('a', "001 r2", "245 00$aTwo.", sNote)
                    + Work.Rec('a', "001 r3", "245 00$aThree.", sNote, "650  0$aFood."), w.Read("out.mrc"));
                w.Run("-break", "-s", "in.mrc", "-d", "in.mrk");
                w.Run("-task", "task.txt", "-s", "in.mrk", "-d", "out.mrk");
                // Mnemonic output shows blank indicators as backslashes.
                Assert.Contains("=245  00$aBaking.\r\n=500  \\\\$aA note.\r\n=650  \\0$aBaking.", w.Read("out.mrk"));
                Assert.DoesNotContain("=020", w.Read("out.mrk"));
                File.WriteAllText(w["bad.txt"], "RENAME\t245\n");
                // An unknown action stops the task with InvalidDataException.
                Assert.Contains("Error processing Task.  Error Information:\nSystem.IO.InvalidDataException: Unknown task action", w.Run("-task", "bad.txt", "-s", "in.mrc", "-d", "bad.mrc"));
            }
        }
    }
}
