/*
 * Checks MARC files and reports each problem as one line, prefixed with the record number and its
 * 001. CheckFile inspects the raw ISO 2709 structure, and ValidateMnemonic checks the shape of
 * mnemonic lines. Validate_Tags checks tags, indicators and subfield codes against a rules file.
 * Each of these three writes its report through WriteReport to a temporary file and returns that
 * path; the two structural checks can also split good and bad records into files beside the
 * source. Quick_Dup_Test stops at the first identifier key shared by two records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace marcvalidator
{
    public class Validator
    {
        public string CONTROL_FIELDS = "001, 020$a, 035$a";

        private const string NO_ERRORS = "No errors were found.";

        /// <summary>
        /// Uses the record's first 001, or an empty ID when there is none or the record did not
        /// parse, giving e.g. "Record #3 (12345): ".
        /// </summary>
        private static string RecordName(int iRecord, List<string[]> oRecord)
        {
            string sID = "";
            if (oRecord != null)
            {
                foreach (string[] oField in oRecord)
                {
                    if (oField[0] == "001" && sID == "")
                    {
                        sID = oField[1];
                    }
                }
            }
            return "Record #" + iRecord.ToString() + " (" + sID + "): ";
        }

        private static string WriteReport(StringBuilder sReport)
        {
            string sPath = System.IO.Path.GetTempFileName();
            // An empty report is written as the no-errors message, so the returned file always has
            // content.
            System.IO.File.WriteAllText(sPath, sReport.Length == 0 ? NO_ERRORS : sReport.ToString(), System.Text.Encoding.Latin1);
            return sPath;
        }

        //structure of each ISO 2709 record; with bClean the good and the bad records into files of their own
        public string[] CheckFile(string sSource, bool bClean)
        {
            int iCode;
            StringBuilder sReport = new StringBuilder();
            StringBuilder sGood = new StringBuilder();
            StringBuilder sBad = new StringBuilder();
            List<string> oRaw = mengine60.mengine60.SplitMarc(sSource, out iCode);
            for (int iRecord = 1; iRecord <= oRaw.Count; iRecord++)
            {
                string sRaw = oRaw[iRecord - 1];
                string sError;
                List<string> sErrors = new List<string>();
                List<string[]> oRecord = mengine60.mengine60.ParseMarc(sRaw, out sError);
                // Leader positions 0-4 must be digits equal to the full record length, and that
                // length includes the 0x1D that SplitMarc adds back. For example, a 1000-character
                // record needs 01000.
                if (!cmarcedit.helpers.IsNumeric(sRaw.Substring(0, Math.Min(5, sRaw.Length)), "") || Convert.ToInt32(sRaw.Substring(0, 5)) != sRaw.Length)
                {
                    sErrors.Add("the record length in the leader does not match the record's length (" + sRaw.Length.ToString() + ")");
                }

                if (oRecord == null)
                {
                    sErrors.Add(sError);
                }
                else
                {
                    // ParseMarc succeeded, so the base address and every directory entry are
                    // numeric and lie within the record.
                    int iBase = Convert.ToInt32(sRaw.Substring(12, 5));
                    for (int i = 24; i < iBase - 1; i += 12)
                    {
                        // Each 12-character entry holds the tag (3), the field length (4) and the
                        // start (5), relative to the base. The field's last character must be
                        // 0x1E; e.g. base 61, start 0 and length 10 give index 70. ParseMarc's
                        // bounds check keeps this index inside the record.
                        int iEnd = iBase + Convert.ToInt32(sRaw.Substring(i + 7, 5)) + Convert.ToInt32(sRaw.Substring(i + 3, 4)) - 1;
                        if (sRaw[iEnd] != '\x1E')
                        {
                            sErrors.Add("field " + sRaw.Substring(i, 3) + " does not end with a field terminator");
                        }
                    }

                    foreach (string[] oField in oRecord)
                    {
                        // Apart from the leader and the 00X control fields, each data field needs
                        // two indicators followed by the 0x1F delimiter at index 2.
                        if (oField[0] != "LDR" && !mengine60.mengine60.IsControl(oField[0]) && (oField[1].Length < 3 || oField[1][2] != '\x1F'))
                        {
                            sErrors.Add("field " + oField[0] + " lacks its two indicators or its subfield delimiter");
                        }
                    }
                }

                // Each problem gets its own report line. A record with any problem goes to the bad
                // file instead of the good one.
                foreach (string sProblem in sErrors)
                {
                    sReport.Append(RecordName(iRecord, oRecord) + sProblem + Environment.NewLine);
                }
                (sErrors.Count == 0 ? sGood : sBad).Append(sRaw);
            }

            string sReportPath = WriteReport(sReport);
            if (!bClean)
            {
                return new string[] { sReportPath };
            }

            // Output names add a suffix to the full source path, e.g. in.mrc_errors_rev.mrc. The
            // array holds the report, the error file and the clean file, in that order.
            System.IO.File.WriteAllBytes(sSource + "_errors_rev.mrc", System.Text.Encoding.Latin1.GetBytes(sBad.ToString()));
            System.IO.File.WriteAllBytes(sSource + "_clean_rev.mrc", System.Text.Encoding.Latin1.GetBytes(sGood.ToString()));
            return new string[] { sReportPath, sSource + "_errors_rev.mrc", sSource + "_clean_rev.mrc" };
        }

        //the same checks on mnemonic text; with bClean the good and the bad records into _clean_rev.mrk and _errors_rev.mrk
        public string ValidateMnemonic(string sSource, bool bClean)
        {
            StringBuilder sReport = new StringBuilder();
            StringBuilder sGood = new StringBuilder();
            StringBuilder sBad = new StringBuilder();
            List<string> sLines = new List<string>();
            int iRecord = 0;
            string sText = System.Text.Encoding.Latin1.GetString(System.IO.File.ReadAllBytes(sSource));
            // Records are separated by blank lines. The two extra newlines make sure a blank line
            // follows the last record, so that record is checked too.
            foreach (string sRaw in (sText + "\n\n").Split('\n'))
            {
                string sLine = sRaw.TrimEnd('\r');
                if (sLine.Trim().Length > 0)
                {
                    sLines.Add(sLine);
                    continue;
                }
                // Runs of blank lines produce no empty records.
                if (sLines.Count == 0)
                {
                    continue;
                }

                iRecord++;
                List<string> sErrors = new List<string>();
                string sID = "";
                // The leader line is =LDR, two spaces and 24 characters, 30 characters in all.
                if (!sLines[0].StartsWith("=LDR  ") || sLines[0].Length != 30)
                {
                    sErrors.Add("the leader is missing or is not 24 characters long");
                }

                foreach (string sField in sLines)
                {
                    string sTag = sField.Length > 3 ? sField.Substring(1, 3) : "";
                    // A field line is =, a three-character tag and two spaces, so characters 4 and
                    // 5 must be spaces. Any line shorter than 6 characters fails this check.
                    if (!sField.StartsWith("=") || sField.Length < 6 || sField.Substring(4, 2) != "  ")
                    {
                        sErrors.Add("line \"" + sField + "\" is not a field (=TAG  data)");
                    }
                    else if (sTag == "001")
                    {
                        // A later 001 replaces an earlier one as the ID used in this record's
                        // report lines.
                        sID = sField.Substring(6);
                    }
                    else if (sTag != "LDR" && !mengine60.mengine60.IsControl(sTag) && (sField.Length < 9 || sField[8] != '$'))
                    {
                        // In =245  10$a..., the indicators are characters 6 and 7, and character 8
                        // must be $.
                        sErrors.Add("field " + sTag + " lacks its two indicators or a $ after them");
                    }
                }

                foreach (string sProblem in sErrors)
                {
                    sReport.Append("Record #" + iRecord.ToString() + " (" + sID + "): " + sProblem + Environment.NewLine);
                }
                (sErrors.Count == 0 ? sGood : sBad).Append(string.Join("\r\n", sLines) + "\r\n\r\n");
                sLines.Clear();
            }

            if (bClean)
            {
                System.IO.File.WriteAllBytes(sSource + "_clean_rev.mrk", System.Text.Encoding.Latin1.GetBytes(sGood.ToString()));
                System.IO.File.WriteAllBytes(sSource + "_errors_rev.mrk", System.Text.Encoding.Latin1.GetBytes(sBad.ToString()));
            }
            // Only the report path is returned. The clean and error files, when requested, are
            // written beside the source.
            return WriteReport(sReport);
        }

        //the records against a rules file: blocks of TAG<TAB>R|NR<TAB>name, ind1/ind2<TAB>values, code<TAB>R|NR
        public string Validate_Tags(string sRules, string sSource, bool bIsMARC, ref int iErrors)
        {
            Dictionary<string, Dictionary<string, string>> oRules = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> oRule = null;
            // Blank lines separate blocks. A block's first line gives the tag, with R or NR in its
            // second column (R when the column is missing). Later lines with at least two columns
            // add keys to that tag's rule, and one-column lines are ignored. A later block for the
            // same tag replaces the earlier one.
            foreach (string sRaw in System.IO.File.ReadAllLines(sRules))
            {
                string[] sParts = sRaw.TrimEnd('\r').Split('\t');
                if (sRaw.Trim().Length == 0)
                {
                    oRule = null;
                }
                else if (oRule == null)
                {
                    oRule = new Dictionary<string, string>();
                    oRule["field"] = sParts.Length > 1 ? sParts[1].Trim() : "R";
                    oRules[sParts[0].Trim()] = oRule;
                }
                else if (sParts.Length > 1)
                {
                    // ind1 and ind2 values stay untrimmed, with the word blank turned into a
                    // space. Each character is then one allowed indicator, so "blank1" allows a
                    // space and 1. Subfield rows map a code to R or NR.
                    oRule[sParts[0].Trim()] = sParts[0].StartsWith("ind") ? sParts[1].Replace("blank", " ") : sParts[1].Trim();
                }
            }

            StringBuilder sReport = new StringBuilder();
            iErrors = 0;
            int iRecord = 0;
            // With bIsMARC set, LoadRecords leaves out malformed records, so record numbers count
            // only the records that parsed.
            foreach (List<string[]> oRecord in mengine60.mengine60.LoadRecords(sSource, bIsMARC))
            {
                iRecord++;
                List<string> sErrors = new List<string>();
                Dictionary<string, int> oCounts = new Dictionary<string, int>();
                for (int i = 1; i < oRecord.Count; i++)
                {
                    string sTag = oRecord[i][0];
                    oCounts[sTag] = oCounts.ContainsKey(sTag) ? oCounts[sTag] + 1 : 1;
                    if (!oRules.TryGetValue(sTag, out oRule))
                    {
                        sErrors.Add("field " + sTag + " is not defined");
                        continue;
                    }
                    // Testing for exactly the second occurrence reports a non-repeatable tag once,
                    // however many more times it occurs.
                    if (oCounts[sTag] == 2 && oRule["field"] == "NR")
                    {
                        sErrors.Add("field " + sTag + " is not repeatable but occurs more than once");
                    }
                    if (mengine60.mengine60.IsControl(sTag))
                    {
                        continue;
                    }

                    // Padding guarantees two indicator characters even when the data are short.
                    string sData = oRecord[i][1].PadRight(2);
                    for (int iInd = 1; iInd <= 2; iInd++)
                    {
                        string sAllowed;
                        if (oRule.TryGetValue("ind" + iInd.ToString(), out sAllowed) && sAllowed.IndexOf(sData[iInd - 1]) == -1)
                        {
                            sErrors.Add("field " + sTag + ": indicator " + iInd.ToString() + " '" + sData[iInd - 1] + "' is not allowed");
                        }
                    }

                    List<string> sSeen = new List<string>();
                    foreach (string sSubfield in mengine60.mengine60.Subfields(sData))
                    {
                        // The first character of each subfield is its code. Every further
                        // occurrence of an NR code is reported, unlike repeated tags.
                        string sCode = sSubfield.Substring(0, 1);
                        string sRepeat;
                        if (!oRule.TryGetValue(sCode, out sRepeat))
                        {
                            sErrors.Add("field " + sTag + ": subfield $" + sCode + " is not defined");
                        }
                        else if (sRepeat == "NR" && sSeen.Contains(sCode))
                        {
                            sErrors.Add("field " + sTag + ": subfield $" + sCode + " is not repeatable but occurs more than once");
                        }
                        sSeen.Add(sCode);
                    }
                }

                foreach (string sProblem in sErrors)
                {
                    sReport.Append(RecordName(iRecord, oRecord) + sProblem + Environment.NewLine);
                }
                // iErrors was reset to zero above and sums the problems of all records.
                iErrors += sErrors.Count;
            }
            return WriteReport(sReport);
        }

        //two records sharing an 001, an ISBN (its first word) or an 035$a
        public bool Quick_Dup_Test(string sSource, bool bIsMARC)
        {
            // Each key starts with its tag, e.g. "020 0123456789", so equal values in different
            // identifier fields never collide.
            HashSet<string> sKeys = new HashSet<string>();
            foreach (List<string[]> oRecord in mengine60.mengine60.LoadRecords(sSource, bIsMARC))
            {
                // Keys are gathered per record first, so a record that repeats its own ISBN or 035
                // does not count as its own duplicate.
                HashSet<string> sRecordKeys = new HashSet<string>();
                foreach (string[] oField in oRecord)
                {
                    if (oField[0] == "001")
                    {
                        sRecordKeys.Add("001 " + oField[1].Trim());
                    }
                    else if (oField[0] == "020" || oField[0] == "035")
                    {
                        foreach (string sSubfield in mengine60.mengine60.Subfields(oField[1]))
                        {
                            if (sSubfield.StartsWith("a") && sSubfield.Trim().Length > 1)
                            {
                                // Only an $a with content after its code counts. An ISBN keeps
                                // only its first space-separated word, so "0123456789 (pbk.)" and
                                // "0123456789" give the same key.
                                sRecordKeys.Add(oField[0] + " " + (oField[0] == "020" ? sSubfield.Substring(1).Trim().Split(' ')[0] : sSubfield.Substring(1).Trim()));
                            }
                        }
                    }
                }

                foreach (string sKey in sRecordKeys)
                {
                    // HashSet.Add returns false for a key already added by an earlier record, and
                    // that ends the scan.
                    if (!sKeys.Add(sKey))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
