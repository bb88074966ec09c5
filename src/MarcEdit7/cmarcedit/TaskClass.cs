/*
 * Applies a tab-separated task file to every record of a MARC or mnemonic file and writes the
 * result to sDest. All task lines are read and checked first, so a bad line stops the run before
 * anything is written. A MARC source is broken into a temporary mnemonic file with ReadMarc. Each
 * record is then turned back into mnemonic lines, and every task runs over those lines in file
 * order. The text is written straight to sDest, or compiled to MARC with ReadMnemonic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace cmarcedit
{
    static class TaskClass
    {
        //applies each line of the task file (REPLACE, ADDFIELD, DELETEFIELD) to every record of sSource into sDest
        public static void RunTask(string sSource, string sDest, string sTask, bool bFlag, object oOwner, bool bFlag2)
        {
            if (!System.IO.File.Exists(sTask) || !System.IO.File.Exists(sSource))
            {
                throw new FileNotFoundException("The task file or the source file does not exist.");
            }

            List<string[]> oTasks = new List<string[]>();
            foreach (string sLine in System.IO.File.ReadAllLines(sTask, System.Text.Encoding.Latin1))
            {
                string[] sParts = sLine.TrimEnd('\r').Split('\t');
                if (sLine.Trim().Length == 0 || sLine.StartsWith("#"))
                {
                    continue;
                }
                // REPLACE needs exactly three tab-separated values, and ADDFIELD or DELETEFIELD
                // exactly two. Blank lines and lines whose first character is # were already
                // skipped.
                if (!(sParts[0] == "REPLACE" && sParts.Length == 3) && !((sParts[0] == "ADDFIELD" || sParts[0] == "DELETEFIELD") && sParts.Length == 2))
                {
                    throw new InvalidDataException("Unknown task action, or a wrong number of values: " + sLine);
                }
                oTasks.Add(sParts);
            }

            mengine60.mengine60 oEngine = helpers.CreateMARCEngine();
            int iCode;
            string sMnemonic = sSource;
            // If the first five bytes are digits, they are read as an ISO 2709 record length and
            // the source is treated as MARC. A file shorter than five bytes is padded with spaces
            // and fails the test.
            bool bMARC = helpers.IsNumeric(System.Text.Encoding.Latin1.GetString(System.IO.File.ReadAllBytes(sSource)).PadRight(5).Substring(0, 5), "");
            if (bMARC)
            {
                sMnemonic = System.IO.Path.GetTempFileName();
                oEngine.ReadMarc(ref sSource, ref sMnemonic, out iCode);
            }

            StringBuilder sOut = new StringBuilder();
            foreach (List<string[]> oRecord in mengine60.mengine60.LoadRecords(sMnemonic, false))
            {
                List<string> sLines = oRecord.ConvertAll(oField => mengine60.mengine60.MnemonicLine(oField[0], oField[1], false));
                foreach (string[] sTaskLine in oTasks)
                {
                    if (sTaskLine[0] == "REPLACE")
                    {
                        // The first six characters (=, the tag and two spaces) are kept, so a
                        // replacement touches only indicators and data. In that data, subfields
                        // appear as $ and a literal $ appears as {dollar}.
                        sLines = sLines.ConvertAll(sLine => sLine.Substring(0, 6) + sLine.Substring(6).Replace(sTaskLine[1], sTaskLine[2]));
                    }
                    else if (sTaskLine[0] == "DELETEFIELD")
                    {
                        // This is a prefix match, so a value of 50 deletes every field from 500 to
                        // 509.
                        sLines.RemoveAll(sLine => sLine.StartsWith("=" + sTaskLine[1]));
                    }
                    else
                    {
                        // The search starts at index 1, so the leader line is never compared. The
                        // new line goes before the first line whose tag sorts after its own. For
                        // example, adding =500 to LDR, 001, 245, 650 puts it before 650; when no
                        // later tag exists it is appended.
                        int iAt = sLines.FindIndex(1, sLine => string.CompareOrdinal(sLine.Substring(1, 3), sTaskLine[1].Substring(1, 3)) > 0);
                        sLines.Insert(iAt < 0 ? sLines.Count : iAt, sTaskLine[1]);
                    }
                }
                sOut.Append(string.Join("\r\n", sLines) + "\r\n\r\n");
            }

            // The output is MARC when sDest ends in .mrc, or when the source was MARC and sDest
            // does not end in .mrk. For example, a mnemonic source written to out.txt stays text.
            bool bOutMARC = sDest.ToLower().EndsWith(".mrc") || (bMARC && !sDest.ToLower().EndsWith(".mrk"));
            string sText = bOutMARC ? System.IO.Path.GetTempFileName() : sDest;
            System.IO.File.WriteAllBytes(sText, System.Text.Encoding.Latin1.GetBytes(sOut.ToString()));
            if (bOutMARC)
            {
                oEngine.ReadMnemonic(ref sText, ref sDest, out iCode);
            }
        }
    }
}
