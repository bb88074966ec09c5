/*
 * Tests the file tools through Work. These split a file into numbered parts, join files or folders
 * back, convert character sets between MARC-8, UTF-8 and code page 1252 in binary and mnemonic
 * files, and export chosen fields as delimited text. Each test builds records with Work.Rec, runs
 * the program, and compares output files byte for byte or checks its messages.
 */
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class ToolTests
    {
        /// <summary>
        /// A minimal record holding only 001 "r" + i, so each record is distinct and any reordering
        /// shows in the output.
        /// </summary>
        static string R(int i)
        {
            return Work.Rec('a', "001 r" + i.ToString());
        }

        [Fact]
        public void SplitKeepsRecordOrderAndJoinPutsFilesTogether()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", R(1), R(2), R(3), R(4), R(5));
                // Five records at two per file give three parts holding 2, 2 and 1 records,
                // numbered from msplit00000000 in eight digits.
                Assert.Contains("3 files have been generated", w.Run("-split", "-s", "in.mrc", "-d", "parts/", "-records", "2"));
                Assert.Equal(R(1) + R(2), w.Read("parts/msplit00000000.mrc"));
                Assert.Equal(R(5), w.Read("parts/msplit00000002.mrc"));
                Assert.Contains("3 files have been generated", w.Run("-split", "-s", "in.mrc", "-d", "flat", "-records", "2"));
                // Files named in a semicolon list are joined in the order given, not by name.
                w.Run("-join", "-s", "parts/msplit00000001.mrc;parts/msplit00000000.mrc", "-d", "two.mrc");
                Assert.Equal(R(3) + R(4) + R(1) + R(2), w.Read("two.mrc"));
                File.WriteAllText(w["parts/note.txt"], "x");
                // The filter keeps note.txt out, and the result equals the source only if the
                // three parts are taken in name order.
                w.Run("-join", "-s", "parts", "-recursive", "-filter", ".mrc", "-d", "all.mrc");
                Assert.Equal(w.Read("in.mrc"), w.Read("all.mrc"));
            }
        }

        /// <summary>
        /// Each row gives the "from,to" pair for -encoding, the LDR/09 flag of the input, and the
        /// subfield text before and after. The last row shows that a label after the code page
        /// number is accepted.
        /// </summary>
        [Theory]
        [InlineData("marc8,utf8", ' ', "Caf\u00E2e.", "Cafe\u00CC\u0081.")]
        [InlineData("utf8,marc8", 'a', "Caf\u00C3\u00A9.", "Caf\u00E2e.")]
        [InlineData("marc8,1252", ' ', "Caf\u00E2e.", "Caf\u00E9.")]
        [InlineData("1252,utf8", ' ', "Caf\u00E9.", "Caf\u00C3\u00A9.")]
        [InlineData("utf8,1252", 'a', "Caf\u00C3\u00A9.", "Caf\u00E9.")]
        [InlineData("1252 (Western European),marc8", ' ', "Caf\u00E9.", "Caf\u00E2e.")]
        public void CharacterConvertsEachDirection(string sEncoding, char cFlag, string sIn, string sOut)
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", Work.Rec(cFlag, "245 00$a" + sIn));
                w.Run("-character", "-encoding", sEncoding, "-s", "in.mrc", "-d", "out.mrc");
                // Subfield delimiters are shown as $ and only the end of the record is compared,
                // so a changed leader or length does not affect the check.
                Assert.EndsWith("$a" + sOut + "\u001E\u001D", w.Read("out.mrc").Replace('\u001F', '$'));
            }
        }

        [Fact]
        public void CharacterTakesMnemonicFilesAndFoldersAndRefusesBadArguments()
        {
            using (Work w = new Work())
            {
                Directory.CreateDirectory(w["in/sub"]);
                w.Write("in/sub/a.mrc", Work.Rec(' ', "245 00$aCaf\u00E2e."));
                w.Run("-character", "-encoding", "marc8,utf8", "-recursive", "-s", "in", "-d", "out/");
                // The file found in in/sub is written straight into out/, with no sub folder.
                Assert.EndsWith("$aCafe\u00CC\u0081.\u001E\u001D", w.Read("out/a.mrc").Replace('\u001F', '$'));
                w.Run("-break", "-s", "in/sub/a.mrc", "-d", "a.mrk");
                w.Run("-character", "-encoding", "marc8,utf8", "-s", "a.mrk", "-d", "u.mrk");
                Assert.Contains("=245  00$aCafe\u00CC\u0081.", w.Read("u.mrk"));
                Assert.Contains("cannot be identical", w.Run("-character", "-encoding", "marc8,utf8", "-s", "a.mrk", "-d", "a.mrk"));
                // A refused run must leave the source file as it was.
                Assert.Contains("=245  00$aCaf{acute}e.", w.Read("a.mrk"));
                // A single encoding instead of a pair gets the usage text.
                Assert.Contains("Usage: cmarcedit.exe -character", w.Run("-character", "-encoding", "utf8", "-s", "a.mrk", "-d", "b.mrk"));
            }
        }

        [Fact]
        public void ExportDelimitedWritesALineARecord()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", Work.Rec('a', "001 r1", "245 10$aOne :$btwo /$cme.", "650  0$aCooking.", "650  0$aFood."), R(2));
                // One rule per line: a tag, optionally followed by $ and the codes of the
                // subfields to take.
                File.WriteAllText(w["rules.txt"], "LDR\n001\n245$ab\n650$a\n");
                Assert.Contains("Items have been outputted", w.Run("-export_delimited", "-s", "in.mrc", "-d", "out.txt", "-rules", "rules.txt", "-D", "tab"));
                // The header writes LDR as 000. Subfields a and b are joined with a space and
                // repeated 650 $a with ';'. A record without 245 or 650 leaves empty columns.
                Assert.Equal("000\t001\t245$ab\t650$a\r\n00122nam a2200073 a 4500\tr1\tOne : two /\tCooking.;Food.\r\n00041nam a2200037 a 4500\tr2\t\t\r\n", File.ReadAllText(w["out.txt"]));
                w.Run("-export_delimited", "-s", "in.mrc", "-d", "out.txt", "-rules", "rules.txt", "-normalize", "-D", ",,|");
                // The expected line shows ',' between columns and between repeats and '|' between
                // subfields, with closing punctuation stripped by -normalize.
                Assert.Contains("r1,One|two,Cooking,Food", File.ReadAllText(w["out.txt"]));
                File.AppendAllText(w["rules.txt"], "#NORMAL:#true\n");
                w.Run("-break", "-s", "in.mrc", "-d", "in.mrk");
                w.Run("-export_delimited", "-s", "in.mrk", "-d", "out.txt", "-rules", "rules.txt");
                // The #NORMAL line in the rules turns normalizing on without -normalize. With no
                // -D, the defaults give ',' between columns, ';' between repeats and a space
                // between subfields.
                Assert.Contains("r1,One two,Cooking;Food", File.ReadAllText(w["out.txt"]));
                Assert.Contains("does not exist", w.Run("-export_delimited", "-s", "in.mrc", "-d", "out.txt", "-rules", "none.txt"));
            }
        }
    }
}
