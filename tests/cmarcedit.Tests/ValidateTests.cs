/*
 * Checks the validator on three kinds of input: structure errors in binary and mnemonic files,
 * rule errors against a tab-separated rules file, and the duplicate check. Each bad input is a
 * good record with one part spoiled, so each report line ties to one kind of error. -clean is
 * checked by reading back the split good and error files and comparing them with the inputs.
 */
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class ValidateTests
    {
        static readonly string A = Work.Rec('a', "001 a1", "245 00$aOne.");
        static readonly string B = Work.Rec('a', "001 b1", "245 00$aTwo.");

        [Fact]
        public void StructureReportNamesEachKindOfErrorAndCleanSplitsTheFile()
        {
            using (Work w = new Work())
            {
                w.Write("good.mrc", A, B);
                Assert.Contains("No errors were found.", w.Run("-validate", "-s", "good.mrc"));
                // B is 49 + 12 + 1 = 62 bytes, so its leader now claims 90062.
                string sLength = "9" + B.Substring(1);
                // Index 27 is the first digit of the 001 length in the directory; with it spoiled
                // the 001 can't be read, which gives the empty identifier in the report.
                string sDirectory = A.Substring(0, 27) + "x" + A.Substring(28);
                // The final field terminator becomes '.', so the last field, 245, runs straight
                // into the record terminator.
                string sTerminator = A.Substring(0, A.Length - 2) + ".\u001D";
                // With no indicators, the 245 data starts with the subfield delimiter.
                string sIndicators = Work.Rec('a', "001 d1", "245 $aFour.");
                w.Write("bad.mrc", A, sLength, sDirectory, sTerminator, sIndicators);
                string sOut = w.Run("-validate", "-s", "bad.mrc", "-clean");
                Assert.Contains("Record #2 (b1): the record length in the leader does not match", sOut);
                Assert.Contains("Record #3 (): the directory entry of 001 is not a number", sOut);
                Assert.Contains("Record #4 (a1): field 245 does not end with a field terminator", sOut);
                Assert.Contains("Record #5 (d1): field 245 lacks its two indicators or its subfield delimiter", sOut);
                Assert.DoesNotContain("Record #1", sOut);
                Assert.Contains("File has been cleaned.", sOut);
                // Good records go to the _clean_rev file and bad ones to the _errors_rev file,
                // each keeping the source order.
                Assert.Equal(A, w.Read("bad.mrc_clean_rev.mrc"));
                Assert.Equal(sLength + sDirectory + sTerminator + sIndicators, w.Read("bad.mrc_errors_rev.mrc"));
            }
        }

        [Fact]
        public void MnemonicChecksAndClean()
        {
            using (Work w = new Work())
            {
                string sGood = "=LDR  00000nam\\\\2200000\\a\\4500\r\n=001  a1\r\n=245  00$aOne.\r\n\r\n";
                // The second record has a short leader, a line without '=', and a 500 field with
                // no indicators.
                string sBad = "=LDR  00000nam\r\n=001  b1\r\n245 00$aTwo\r\n=500  $aNote\r\n\r\n";
                File.WriteAllText(w["in.mrk"], sGood + sBad);
                string sOut = w.Run("-validate", "-s", "in.mrk", "-clean");
                Assert.Contains("Record #2 (b1): the leader is missing or is not 24 characters long", sOut);
                Assert.Contains("Record #2 (b1): line \"245 00$aTwo\" is not a field", sOut);
                Assert.Contains("Record #2 (b1): field 500 lacks its two indicators or a $", sOut);
                Assert.Equal(sGood, File.ReadAllText(w["in.mrk_clean_rev.mrk"]));
                Assert.Equal(sBad, File.ReadAllText(w["in.mrk_errors_rev.mrk"]));
            }
        }

        [Fact]
        public void RulesReportEachKindOfRuleError()
        {
            using (Work w = new Work())
            {
                // A tag line holds the tag, NR or R, and a label. ind1 and ind2 lines list the
                // allowed values, with "blank" for a blank. Subfield lines give the code and NR or
                // R, and a blank line ends each tag.
                File.WriteAllText(w["rules.txt"], "001\tNR\tControl number\n\n245\tNR\tTitle\nind1\t01\tAdded entry\nind2\t0123456789\tNonfiling\n"
                    + "a\tNR\tTitle\nb\tNR\tRemainder\n\n650\tR\tSubject\nind1\tblank012\tLevel\nind2\t01234567\tThesaurus\na\tNR\tTopic\nx\tR\tGeneral\n");
                // Record a1 breaks these rules: 001 twice, 245 ind1 '2', $a twice and an undefined
                // $z, 650 ind2 '9', and an undefined 999. The blank 650 ind1 and the repeated $x
                // are allowed, and B breaks no rule.
                w.Write("in.mrc", Work.Rec('a', "001 a1", "001 a2", "245 20$aOne$aTwo$zx", "650  9$aA$xB$xC", "999   $aLocal"), B);
                w.Run("-break", "-s", "in.mrc", "-d", "in.mrk");
                foreach (string sSource in new string[] { "in.mrc", "in.mrk" })
                {
                    Assert.Contains("Report has been saved", w.Run("-validate", "-s", sSource, "-rules", "rules.txt", "-d", "report.txt"));
                    // Binary and mnemonic sources must give the same report, with lines ending in
                    // LF and only record 1 listed.
                    Assert.Equal("Record #1 (a1): field 001 is not repeatable but occurs more than once\n"
                        + "Record #1 (a1): field 245: indicator 1 '2' is not allowed\n"
                        + "Record #1 (a1): field 245: subfield $a is not repeatable but occurs more than once\n"
                        + "Record #1 (a1): field 245: subfield $z is not defined\n"
                        + "Record #1 (a1): field 650: indicator 2 '9' is not allowed\n"
                        + "Record #1 (a1): field 999 is not defined\n", File.ReadAllText(w["report.txt"]));
                }
            }
        }

        [Fact]
        public void DupsFindsSharedMatchPoints()
        {
            using (Work w = new Work())
            {
                w.Write("none.mrc", A, B);
                Assert.DoesNotContain("duplicate", w.Run("-dups?", "-s", "none.mrc"));
                w.Write("001.mrc", A, B, A);
                // The third record repeats A, so the 001 values match.
                Assert.Contains("This file likely has duplicate records. Duplicates determined by using the following criteria: 001, 020$a, 035$a", w.Run("-dups?", "-s", "001.mrc"));
                // The two records have different 001 values but share an ISBN, one of them with a
                // qualifier, and neither has a leader line.
                File.WriteAllText(w["isbn.mrk"], "=001  a1\n=020  \\\\$a0123 (pbk.)\n\n=001  a2\n=020  \\\\$a0123\n");
                Assert.Contains("likely has duplicate records", w.Run("-dups?", "-s", "isbn.mrk"));
            }
        }
    }
}
