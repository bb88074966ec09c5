/*
 * Runs the built program through Work to test how it starts and handles its core jobs. These cover
 * help text, the interactive prompt, breaking binary records into mnemonic text and making them
 * back, MARC-8 and Unicode conversion, panic dump on a malformed record, counting records and the
 * raw view. Each test gets its own temporary folder, writes input there with Work.Write, runs one
 * or more command lines and checks the captured standard output or a file read back with
 * Work.Read. The shared records are byte strings, so one character stands for one byte.
 */
using System.IO;
using Xunit;

namespace cmarcedit.Tests
{
    public class StartTests
    {
        static readonly string MARC8 = Work.Rec(' ', "001 ocm1", "245 10$aCaf\u00E2e {dollar}5 /$cby me.");
        /// <summary>
        /// LDR/09 is 'a', and the data holds UTF-8 bytes written out as Latin-1 characters, two or
        /// three per non-ASCII character.
        /// </summary>
        static readonly string UTF8 = Work.Rec('a', "001 ocm2", "245 00$aCaf\u00C3\u00A9 \u00E2\u0098\u00BA.");

        [Fact]
        public void HelpListsSwitchesAndEachJobItsUsage()
        {
            using (Work w = new Work())
            {
                Assert.Contains("-buildlinks", w.Run("-help"));
                Assert.Contains("Arguments:", w.Run("-h"));
                // A job switch followed by -help prints that job's own usage rather than the
                // general list.
                Assert.Contains("Usage: cmarcedit.exe -break", w.Run("-break", "-help"));
            }
        }

        [Fact]
        public void InteractiveModeAsksAgainThenBreaks()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", MARC8);
                // Each line answers one prompt: the source, the destination, then "split", which
                // is refused and asked again, then "break".
                string sOut = w.RunWith("in.mrc\nout.mrk\nsplit\nbreak\n");
                Assert.Contains("You must enter \"make\" or \"break\"", sOut);
                Assert.Contains("=001  ocm1", w.Read("out.mrk"));
            }
        }

        [Fact]
        public void BreakWritesMnemonicsAndMakeGivesBackTheSameBytes()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", MARC8, UTF8);
                Assert.Contains("2 records have been processed", w.Run("-break", "-s", "in.mrc", "-d", "out.mrk"));
                string sMrk = w.Read("out.mrk");
                // Mnemonic lines end with CR LF, leader blanks show as backslashes, the MARC-8
                // byte comes out as {acute} and the data dollar sign as {dollar}.
                Assert.Contains("=LDR  00078nam\\\\2200049\\a\\4500\r\n=001  ocm1\r\n=245  10$aCaf{acute}e {dollar}5 /$cby me.", sMrk);
                Assert.Contains("=245  00$aCaf\u00C3\u00A9 \u00E2\u0098\u00BA.", sMrk);
                w.Run("-make", "-s", "out.mrk", "-d", "back.mrc");
                // Making the broken file must rebuild both records byte for byte, lengths and base
                // addresses included.
                Assert.Equal(MARC8 + UTF8, w.Read("back.mrc"));
            }
        }

        [Fact]
        public void BreakConvertsBetweenMarc8AndUnicode()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", MARC8, UTF8);
                w.Run("-break", "-utf8", "-s", "in.mrc", "-d", "u.mrk");
                // With -utf8 the first record gets 'a' at LDR/09, and {acute}e turns into e
                // followed by the two UTF-8 bytes of a combining acute.
                Assert.Contains("=LDR  00078nam\\a2200049\\a\\4500\r\n=001  ocm1\r\n=245  10$aCafe\u00CC\u0081 {dollar}5", w.Read("u.mrk"));
                w.Run("-break", "-marc8", "-s", "in.mrc", "-d", "m.mrk");
                // With -marc8 the second record goes the other way, and a character with no MARC-8
                // form becomes a numeric entity.
                Assert.Contains("=LDR  00070nam\\\\2200049\\a\\4500\r\n=001  ocm2\r\n=245  00$aCaf{acute}e &#x263A;.", w.Read("m.mrk"));
                w.Write("w.mrc", Work.Rec(' ', "245 00$aCaf\u00E9."));
                w.Run("-break", "-utf8", "-encoding", "1252", "-s", "w.mrc", "-d", "w.mrk");
                Assert.Contains("$aCafe\u00CC\u0081.", w.Read("w.mrk"));
            }
        }

        [Fact]
        public void MakeRecomputesLengthsAndConverts()
        {
            using (Work w = new Work())
            {
                // The 99999 length and base are wrong and lines end in LF only, yet the output
                // must equal MARC8, so both numbers must come from the fields.
                File.WriteAllText(w["in.mrk"], "=LDR  99999nam\\\\2299999\\a\\4500\n=001  ocm1\n=245  10$aCaf{acute}e {dollar}5 /$cby me.\n\n");
                w.Run("-make", "-s", "in.mrk", "-d", "out.mrc");
                Assert.Equal(MARC8, w.Read("out.mrc"));
                w.Run("-make", "-utf8", "-s", "in.mrk", "-d", "u.mrc");
                Assert.Equal(Work.Rec('a', "001 ocm1", "245 10$aCafe\u00CC\u0081 {dollar}5 /$cby me."), w.Read("u.mrc"));
                // File.WriteAllText stores this text as UTF-8, so the file holds real multi-byte
                // characters.
                File.WriteAllText(w["u.mrk"], "=LDR  00000nam\\a2200000\\a\\4500\n=245  00$aCaf\u00E9 \u263A.\n");
                w.Run("-make", "-marc8", "-s", "u.mrk", "-d", "m.mrc");
                Assert.Equal(Work.Rec(' ', "245 00$aCaf\u00E2e &#x263A;."), w.Read("m.mrc"));
            }
        }

        [Fact]
        public void MalformedRecordStopsTheRunUnlessPanicDump()
        {
            using (Work w = new Work())
            {
                // Index 30 is the last digit of the 001 length in the second record's directory
                // (tag at 24–26, length at 27–30), so that record no longer parses.
                w.Write("in.mrc", MARC8, MARC8.Substring(0, 30) + "x" + MARC8.Substring(31), UTF8);
                // Without -pd the run stops at the bad record with error number 2.
                Assert.Contains("Error Number: 2", w.Run("-break", "-s", "in.mrc", "-d", "out.mrk"));
                string sOut = w.Run("-break", "-pd", "-s", "in.mrc", "-d", "out.mrk");
                Assert.Contains("Record #2 is malformed", sOut);
                Assert.Contains("3 records have been processed", sOut);
                // Under -pd the malformed record is kept with a 500 note naming its position, and
                // the run goes on to the third record.
                Assert.Contains("=500  \\\\$aMalformed record #2", w.Read("out.mrk"));
            }
        }

        [Fact]
        public void MarcCountCountsMarcAndMnemonicFiles()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", MARC8, UTF8, MARC8);
                w.Run("-break", "-s", "in.mrc", "-d", "in.mrk");
                Assert.Contains("\n3", w.Run("-marccount", "-s", "in.mrc"));
                Assert.Contains("\n3", w.Run("-marccount", "-s", "in.mrk"));
                Assert.Contains("Source File does not exist...Stopping.", w.Run("-marccount", "-s", "none.mrc"));
                // chattr +i makes the source immutable, so the count must work on a file that
                // cannot be opened for writing. The finally block clears the flag because Dispose
                // could not delete the file otherwise.
                System.Diagnostics.Process.Start("chattr", "+i " + w["in.mrc"]).WaitForExit();
                try
                {
                    Assert.Contains("\n3", w.Run("-marccount", "-s", "in.mrc"));
                }
                finally
                {
                    System.Diagnostics.Process.Start("chattr", "-i " + w["in.mrc"]).WaitForExit();
                }
            }
        }

        [Fact]
        public void ViewPrintsTheBufferAskedFor()
        {
            using (Work w = new Work())
            {
                w.Write("in.mrc", string.Concat(System.Linq.Enumerable.Repeat(MARC8, 30)));
                // Thirty records of 78 bytes make 2340 bytes; the default view prints 2000 of them
                // on the second output line.
                Assert.Equal(2000, w.Run("-view", "-s", "in.mrc").Split('\n')[1].TrimEnd().Length);
                // A 40-byte buffer shows the 24-character leader and the first 16 directory
                // characters, with leader blanks as plain spaces.
                Assert.Equal("00078nam  2200049 a 45000010005000002450", w.Run("-view", "-s", "in.mrc", "-buffer", "40").Split('\n')[1]);
                Assert.Contains("by me.\u001E\u001D\n", w.Run("-view", "-s", "in.mrc", "-buffer", "ALL"));
                Assert.Contains("=245  10$aCaf{acute}e", w.Run("-view", "-s", "in.mrc", "-pretty"));
                // A missing source must end with a message, not an exception.
                Assert.DoesNotContain("Exception", w.Run("-view", "-s", "none.mrc"));
            }
        }
    }
}
