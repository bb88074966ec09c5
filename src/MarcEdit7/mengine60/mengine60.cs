/*
 * Converts MARC records between ISO 2709 files and mnemonic text, and between MARC-8 and UTF-8.
 * Records are lists of {tag, data} pairs whose data are byte strings, read and written as Latin-1
 * so every byte maps to one char and back unchanged. ReadMarc splits and parses a MARC file,
 * optionally recodes each field, and writes mnemonic lines. ReadMnemonic parses mnemonic text,
 * turns {name} escapes back into bytes, optionally recodes, and rebuilds each record with
 * BuildMarc. The four static maps built from ANSEL_TABLE drive both the escapes and the MARC-8
 * conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using cmarcedit;

namespace mengine60
{
    public partial class mengine60
    {
        public enum BATCH_FUNCTIONS
        {
            BATCH_2MRK,
            BATCH_2MARC,
            BATCH_2XML
        }

        /// <summary>
        /// With IsCOM set, Note collects messages in COMOutput, one per line.
        /// </summary>
        public bool IsCOM = false;
        public bool PanicDump = false;
        public string COMOutput = "";
        /// <summary>
        /// When set, ToUnicode decodes field data that are not UTF-8 with this encoding instead of
        /// MARC-8.
        /// </summary>
        public System.Text.Encoding UserDefined_Encoding = null;
        public string XSLTError = "";

        //LC's mnemonic name, MARC-8 (ANSEL) byte and Unicode character of each ANSEL character
        private const string ANSEL_TABLE =
            "Lstrok A1 0141|Ostrok A2 00D8|Dstrok A3 0110|THORN A4 00DE|AElig A5 00C6|OElig A6 0152|" +
            "softsign A7 02B9|middot A8 00B7|flat A9 266D|reg AA 00AE|plusmn AB 00B1|Ohorn AC 01A0|" +
            "Uhorn AD 01AF|mlrhring AE 02BC|mllhring B0 02BB|lstrok B1 0142|ostrok B2 00F8|dstrok B3 0111|" +
            "thorn B4 00FE|aelig B5 00E6|oelig B6 0153|hardsign B7 02BA|inodot B8 0131|pound B9 00A3|" +
            "eth BA 00F0|ohorn BC 01A1|uhorn BD 01B0|deg C0 00B0|scriptl C1 2113|phono C2 2117|" +
            "copy C3 00A9|sharp C4 266F|iquest C5 00BF|iexcl C6 00A1|eszett C7 00DF|euro C8 20AC|" +
            "hooka E0 0309|grave E1 0300|acute E2 0301|circ E3 0302|tilde E4 0303|macr E5 0304|" +
            "breve E6 0306|dot E7 0307|uml E8 0308|caron E9 030C|ring EA 030A|llig EB FE20|" +
            "rlig EC FE21|rcommaa ED 0315|dblac EE 030B|candra EF 0310|cedil F0 0327|ogon F1 0328|" +
            "dotb F2 0323|dbldotb F3 0324|ringb F4 0325|dblunder F5 0333|under F6 0332|commab F7 0326|" +
            "rcedil F8 031C|breveb F9 032E|ldbltil FA FE22|rdbltil FB FE23|commaa FE 0313";

        private static Dictionary<char, string> oByteToName = new Dictionary<char, string>();
        private static Dictionary<string, char> oNameToByte = new Dictionary<string, char>();
        private static Dictionary<char, char> oByteToUnicode = new Dictionary<char, char>();
        private static Dictionary<char, char> oUnicodeToByte = new Dictionary<char, char>();
        /// <summary>
        /// {name} escapes are letters only. Entities are &amp;#x, one to six hex digits and a
        /// semicolon.
        /// </summary>
        private static System.Text.RegularExpressions.Regex rxMnemonic = new System.Text.RegularExpressions.Regex("\\{([A-Za-z]+)\\}");
        private static System.Text.RegularExpressions.Regex rxEntity = new System.Text.RegularExpressions.Regex("&#x([0-9A-Fa-f]{1,6});");

        static mengine60()
        {
            // Each entry is a name, a hex byte and a hex code point, separated by spaces. The byte
            // becomes a char of the same value, matching the Latin-1 byte strings. When a byte,
            // name or code point repeats, the last entry wins.
            foreach (string sEntry in ANSEL_TABLE.Split('|'))
            {
                string[] sParts = sEntry.Split(' ');
                char cByte = (char)Convert.ToInt32(sParts[1], 16);
                char cUnicode = (char)Convert.ToInt32(sParts[2], 16);
                oByteToName[cByte] = sParts[0];
                oNameToByte[sParts[0]] = cByte;
                oByteToUnicode[cByte] = cUnicode;
                oUnicodeToByte[cUnicode] = cByte;
            }
        }

        #region Record primitives
        //A record is a list of {tag, data}; the first is {"LDR", leader}.  Data are byte strings (Latin-1),
        //a data field's data holds its two indicators and its subfields, each starting with 0x1F.

        private static string Latin1(byte[] bData)
        {
            return System.Text.Encoding.Latin1.GetString(bData);
        }

        private static string Utf8Bytes(string sText)
        {
            // Returns the UTF-8 bytes of the text as a byte string; e.g. U+00E9 becomes the two
            // chars 0xC3 0xA9.
            return Latin1(System.Text.Encoding.UTF8.GetBytes(sText));
        }

        internal static bool IsControl(string sTag)
        {
            return sTag.StartsWith("00");
        }

        private static bool IsUTF8(List<string[]> oRecord)
        {
            // Leader position 9 set to 'a' marks UTF-8. With helpers.IsMARC21Format false, every
            // record counts as UTF-8.
            return !helpers.IsMARC21Format || (oRecord[0][1].Length > 9 && oRecord[0][1][9] == 'a');
        }

        private static void SetEncodingFlag(List<string[]> oRecord, char cFlag)
        {
            // A leader shorter than 24 characters is padded with spaces before position 9 is
            // replaced.
            string sLeader = oRecord[0][1].PadRight(24);
            oRecord[0][1] = sLeader.Substring(0, 9) + cFlag + sLeader.Substring(10);
        }

        private void Note(string sMessage)
        {
            if (IsCOM)
            {
                COMOutput = COMOutput.Length == 0 ? sMessage : COMOutput + Environment.NewLine + sMessage;
            }
        }

        internal static List<string> SplitMarc(string sSource, out int iCode)
        {
            iCode = 0;
            if (!System.IO.File.Exists(sSource))
            {
                iCode = 1;
                return null;
            }

            List<string> oRecords = new List<string>();
            // Splitting on the 0x1D terminator leaves a whitespace-only piece after the last
            // record, which is dropped. Line breaks between records are stripped, and the
            // terminator is added back so lengths match the leader.
            foreach (string sRecord in Latin1(System.IO.File.ReadAllBytes(sSource)).Split('\x1D'))
            {
                if (sRecord.Trim().Length > 0)
                {
                    oRecords.Add(sRecord.TrimStart('\r', '\n') + "\x1D");
                }
            }
            return oRecords;
        }

        internal static List<string[]> ParseMarc(string sRecord, out string sError)
        {
            sError = "";
            // The record needs at least a leader and one more character, and leader positions
            // 12-16 must hold the base address.
            if (sRecord.Length < 25 || !helpers.IsNumeric(sRecord.Substring(12, 5), ""))
            {
                sError = "the leader's base address is not a number";
                return null;
            }

            int iBase = Convert.ToInt32(sRecord.Substring(12, 5));
            // The directory, from position 24 up to the base, must be whole 12-character entries
            // followed by 0x1E at base-1. For example, base 61 = 24 + 3×12 + 1 gives three
            // entries.
            if (iBase < 25 || iBase > sRecord.Length || (iBase - 25) % 12 != 0 || sRecord[iBase - 1] != '\x1E')
            {
                sError = "the directory does not end at the base address";
                return null;
            }

            List<string[]> oRecord = new List<string[]>();
            oRecord.Add(new string[] { "LDR", sRecord.Substring(0, 24) });
            for (int i = 24; i < iBase - 1; i += 12)
            {
                string sTag = sRecord.Substring(i, 3);
                // All nine digits of the entry, the length (4) and the start (5), must be numeric
                // before they are parsed.
                if (!helpers.IsNumeric(sRecord.Substring(i + 3, 9), ""))
                {
                    sError = "the directory entry of " + sTag + " is not a number";
                    return null;
                }

                int iLength = Convert.ToInt32(sRecord.Substring(i + 3, 4));
                int iStart = iBase + Convert.ToInt32(sRecord.Substring(i + 7, 5));
                // The start is relative to the base address. A field may not reach the final 0x1D,
                // and a zero length is rejected.
                if (iLength < 1 || iStart + iLength > sRecord.Length - 1)
                {
                    sError = "field " + sTag + " lies outside the record";
                    return null;
                }

                string sData = sRecord.Substring(iStart, iLength);
                // The field terminator is stripped, so the data hold only indicators and
                // subfields. BuildMarc adds the terminator back.
                oRecord.Add(new string[] { sTag, sData.EndsWith("\x1E") ? sData.Substring(0, sData.Length - 1) : sData });
            }
            return oRecord;
        }

        internal static string BuildMarc(List<string[]> oRecord)
        {
            StringBuilder sDirectory = new StringBuilder();
            StringBuilder sBody = new StringBuilder();
            for (int i = 1; i < oRecord.Count; i++)
            {
                string sField = oRecord[i][1] + "\x1E";
                // Each entry holds the tag (zero-padded or cut to three characters), the length
                // including 0x1E, and the field's offset within the body so far.
                sDirectory.Append(oRecord[i][0].PadLeft(3, '0').Substring(0, 3) + sField.Length.ToString("0000") + sBody.Length.ToString("00000"));
                sBody.Append(sField);
            }

            int iBase = 24 + sDirectory.Length + 1;
            string sLeader = oRecord[0][1].PadRight(24).Substring(0, 24);
            // Record length is base + body + 1 for the 0x1D. For one 10-byte field: entry 12, base
            // 37, field 11, length 49. Leader positions 5-11 and 17-23 are kept.
            sLeader = (iBase + sBody.Length + 1).ToString("00000") + sLeader.Substring(5, 7) + iBase.ToString("00000") + sLeader.Substring(17);
            return sLeader + sDirectory.ToString() + "\x1E" + sBody.ToString() + "\x1D";
        }

        internal static List<List<string[]>> ParseMnemonic(string sText)
        {
            List<List<string[]>> oRecords = new List<List<string[]>>();
            List<string[]> oRecord = null;
            // Leading chars matching the bytes of a UTF-8 byte order mark are removed.
            foreach (string sRaw in sText.TrimStart('\xEF', '\xBB', '\xBF').Split('\n'))
            {
                string sLine = sRaw.TrimEnd('\r');
                // A blank line or an =LDR line closes the current record, so the next field line
                // starts a new one.
                if (sLine.Trim().Length == 0 || sLine.StartsWith("=LDR"))
                {
                    oRecord = null;
                }

                if (!sLine.StartsWith("=") || sLine.Length < 4)
                {
                    continue;
                }

                if (oRecord == null)
                {
                    oRecord = new List<string[]>();
                    oRecords.Add(oRecord);
                    // A record that starts without =LDR gets a default leader, so index 0 is
                    // always the leader.
                    if (!sLine.StartsWith("=LDR"))
                    {
                        oRecord.Add(new string[] { "LDR", "00000nam  2200000   4500" });
                    }
                }

                string sTag = sLine.Substring(1, 3);
                string sData = sLine.Length > 6 ? sLine.Substring(6) : "";
                if (sTag == "LDR" || IsControl(sTag))
                {
                    sData = sData.Replace('\\', ' ');
                }
                else
                {
                    sData = sData.PadRight(2);
                    // In data fields, a \ in the two indicators becomes a space, and every $ after
                    // them becomes 0x1F. {dollar} escapes stay as text until Unmnemonic.
                    sData = sData.Substring(0, 2).Replace('\\', ' ') + sData.Substring(2).Replace('$', '\x1F');
                }
                oRecord.Add(new string[] { sTag, sData });
            }
            return oRecords;
        }

        //the records of a MARC (bIsMARC) or mnemonic file, their data as bytes; a malformed MARC record is left out
        internal static List<List<string[]>> LoadRecords(string sSource, bool bIsMARC)
        {
            if (!bIsMARC)
            {
                return ParseMnemonic(Latin1(System.IO.File.ReadAllBytes(sSource)));
            }

            int iCode;
            string sError;
            List<List<string[]>> oRecords = new List<List<string[]>>();
            foreach (string sRaw in SplitMarc(sSource, out iCode))
            {
                List<string[]> oRecord = ParseMarc(sRaw, out sError);
                if (oRecord != null)
                {
                    oRecords.Add(oRecord);
                }
            }
            return oRecords;
        }

        internal static string MnemonicLine(string sTag, string sData, bool bMnemonics)
        {
            if (sTag == "LDR" || IsControl(sTag))
            {
                sData = sData.Replace(' ', '\\');
            }
            else
            {
                sData = sData.PadRight(2);
                // A literal $ is escaped as {dollar} before 0x1F becomes $; in the other order,
                // the delimiters would be escaped too. In indicators, spaces become \.
                sData = sData.Substring(0, 2).Replace(' ', '\\') + sData.Substring(2).Replace("$", "{dollar}").Replace('\x1F', '$');
            }

            if (bMnemonics)
            {
                StringBuilder sOut = new StringBuilder();
                foreach (char c in sData)
                {
                    string sName;
                    // With bMnemonics set, each byte that has a table name is written as {name}.
                    sOut.Append(oByteToName.TryGetValue(c, out sName) ? "{" + sName + "}" : c.ToString());
                }
                sData = sOut.ToString();
            }
            return "=" + sTag + "  " + sData;
        }
        #endregion

        #region Character sets
        //{name} to its MARC-8 byte, or in a UTF-8 record to the character's UTF-8 bytes; {dollar} to $
        private static string Unmnemonic(string sData, bool bUTF8)
        {
            // In a UTF-8 record, a name becomes the UTF-8 bytes of its Unicode character. An
            // unknown name is returned unchanged, so other braced text survives.
            return rxMnemonic.Replace(sData, m =>
            {
                char cByte;
                if (m.Groups[1].Value == "dollar")
                {
                    return "$";
                }
                if (!oNameToByte.TryGetValue(m.Groups[1].Value, out cByte))
                {
                    return m.Value;
                }
                return bUTF8 ? Utf8Bytes(oByteToUnicode[cByte].ToString()) : cByte.ToString();
            });
        }

        private static bool LooksUTF8(string sBytes)
        {
            bool bHigh = false;
            foreach (char c in sBytes)
            {
                // Returns true only when some byte is above 0x7F and the bytes decode as strict
                // UTF-8, which throws on invalid sequences. Pure ASCII gives false.
                bHigh = bHigh || c > '\x7F';
            }

            try
            {
                new UTF8Encoding(false, true).GetString(System.Text.Encoding.Latin1.GetBytes(sBytes));
                return bHigh;
            }
            catch
            {
                return false;
            }
        }

        //byte string to text: UTF-8 as it is, else the user's code page or MARC-8 (combining marks moved after their base), normalized
        private string ToUnicode(string sBytes, bool bUTF8)
        {
            string sText;
            // UTF-8 data return here after entity resolution and are not normalized.
            if (bUTF8 || LooksUTF8(sBytes))
            {
                return rxEntity.Replace(System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Latin1.GetBytes(sBytes)), ResolveEntity);
            }
            else if (UserDefined_Encoding != null)
            {
                sText = UserDefined_Encoding.GetString(System.Text.Encoding.Latin1.GetBytes(sBytes));
            }
            else
            {
                StringBuilder sOut = new StringBuilder();
                StringBuilder sMarks = new StringBuilder();
                foreach (char c in sBytes)
                {
                    char cUnicode;
                    if (!oByteToUnicode.TryGetValue(c, out cUnicode))
                    {
                        cUnicode = c;
                    }

                    // Mapped bytes from 0xE0 up are combining marks, which MARC-8 places before
                    // their base. They are held and appended after the next base character, and
                    // marks left at the end are flushed.
                    if (c >= '\xE0' && cUnicode != c)
                    {
                        sMarks.Append(cUnicode);
                        continue;
                    }
                    sOut.Append(cUnicode).Append(sMarks);
                    sMarks.Clear();
                }
                sText = sOut.Append(sMarks).ToString();
            }

            // Entities become their characters before the text is normalized to
            // helpers.UTFNormalization.
            return rxEntity.Replace(sText, ResolveEntity).Normalize(helpers.UTFNormalization);
        }

        private static string ResolveEntity(System.Text.RegularExpressions.Match m)
        {
            return char.ConvertFromUtf32(Convert.ToInt32(m.Groups[1].Value, 16));
        }

        //text to MARC-8: combining marks before their base, &#xXXXX; where MARC-8 has no form
        private static string ToMarc8(string sText)
        {
            // Decomposing first splits precomposed letters into a base plus marks, so each mark
            // can be looked up on its own.
            sText = sText.Normalize(NormalizationForm.FormD);
            StringBuilder sOut = new StringBuilder();
            int i = 0;
            while (i < sText.Length)
            {
                // A surrogate pair counts as one base character.
                int iNext = i + (char.IsSurrogatePair(sText, i) ? 2 : 1);
                string sAfter = "";
                // Mapped marks are written before the base, as MARC-8 requires. Unmapped marks
                // become entities written after the base.
                while (iNext < sText.Length && char.GetUnicodeCategory(sText[iNext]) == System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    if (oUnicodeToByte.ContainsKey(sText[iNext]))
                    {
                        sOut.Append(oUnicodeToByte[sText[iNext]]);
                    }
                    else
                    {
                        sAfter = sAfter + "&#x" + ((int)sText[iNext]).ToString("X4") + ";";
                    }
                    iNext++;
                }

                char c = sText[i];
                if (c < '\x80')
                {
                    sOut.Append(c);
                }
                else if (oUnicodeToByte.ContainsKey(c))
                {
                    sOut.Append(oUnicodeToByte[c]);
                }
                else
                {
                    // A character with no MARC-8 form becomes an &#x entity of its code point,
                    // with at least four hex digits.
                    sOut.Append("&#x" + char.ConvertToUtf32(sText, i).ToString("X4") + ";");
                }
                sOut.Append(sAfter);
                i = iNext;
            }
            return sOut.ToString();
        }
        #endregion

        #region MarcBreaker and MarcMaker
        public int ReadMarc(ref string sSource, ref string sDest, out int iCode, int iMode = 1)
        {
            List<List<string[]>> oRecords = ReadRecords(sSource, out iCode);
            if (oRecords == null)
            {
                return -1;
            }

            StringBuilder sOut = new StringBuilder();
            foreach (List<string[]> oRecord in oRecords)
            {
                bool bUTF8 = IsUTF8(oRecord);
                // iMode 1 writes {name} escapes for MARC-8 records. Mode 4 recodes MARC-8 records
                // to UTF-8 and sets leader position 9 to 'a'. Mode 5 recodes UTF-8 records to
                // MARC-8, blanks position 9 and always escapes. Other modes copy the data
                // unchanged.
                bool bMnemonics = iMode == 1 && !bUTF8;
                for (int i = 1; i < oRecord.Count; i++)
                {
                    if (iMode == 4 && !bUTF8)
                    {
                        // ToUnicode may still detect UTF-8 bytes here through LooksUTF8.
                        oRecord[i][1] = Utf8Bytes(ToUnicode(oRecord[i][1], false));
                    }
                    else if (iMode == 5 && bUTF8)
                    {
                        oRecord[i][1] = ToMarc8(ToUnicode(oRecord[i][1], true));
                    }
                }

                if (iMode == 4)
                {
                    SetEncodingFlag(oRecord, 'a');
                }
                else if (iMode == 5)
                {
                    SetEncodingFlag(oRecord, ' ');
                    bMnemonics = true;
                }

                foreach (string[] oField in oRecord)
                {
                    sOut.Append(MnemonicLine(oField[0], oField[1], bMnemonics)).Append("\r\n");
                }
                sOut.Append("\r\n");
            }

            System.IO.File.WriteAllBytes(sDest, System.Text.Encoding.Latin1.GetBytes(sOut.ToString()));
            // Returns the record count, or -1 with iCode 1 for a missing file or 2 for a malformed
            // record.
            return oRecords.Count;
        }

        //the ISO 2709 records of a file; a malformed one stops the run (iCode 2), or with PanicDump becomes a stub noting the error
        private List<List<string[]>> ReadRecords(string sSource, out int iCode)
        {
            List<string> oRaw = SplitMarc(sSource, out iCode);
            if (oRaw == null)
            {
                return null;
            }

            List<List<string[]>> oRecords = new List<List<string[]>>();
            for (int iRecord = 1; iRecord <= oRaw.Count; iRecord++)
            {
                string sError;
                List<string[]> oRecord = ParseMarc(oRaw[iRecord - 1], out sError);
                if (oRecord == null)
                {
                    Note("Record #" + iRecord.ToString() + " is malformed: " + sError + ".");
                    // Without PanicDump, one bad record stops the whole run. With it, the record
                    // is replaced by a stub holding a default leader and a 500 note, so numbering
                    // and count stay aligned.
                    if (!PanicDump)
                    {
                        iCode = 2;
                        return null;
                    }
                    oRecord = new List<string[]>();
                    oRecord.Add(new string[] { "LDR", "00000nam  2200000   4500" });
                    oRecord.Add(new string[] { "500", "  \u001FaMalformed record #" + iRecord.ToString() + ": " + sError + "." });
                }
                oRecords.Add(oRecord);
            }
            return oRecords;
        }

        public int ReadMnemonic(ref string sSource, ref string sDest, out int iCode, int iMode = 1)
        {
            iCode = 0;
            // For a missing source, iCode is 1, the method returns -1 and nothing is written.
            if (!System.IO.File.Exists(sSource))
            {
                iCode = 1;
                return -1;
            }

            List<List<string[]>> oRecords = ParseMnemonic(Latin1(System.IO.File.ReadAllBytes(sSource)));
            StringBuilder sOut = new StringBuilder();
            foreach (List<string[]> oRecord in oRecords)
            {
                bool bUTF8 = IsUTF8(oRecord);
                for (int i = 1; i < oRecord.Count; i++)
                {
                    // The leader at index 0 is never unescaped or recoded. {name} escapes become
                    // MARC-8 bytes, or UTF-8 bytes in a UTF-8 record, before any recoding.
                    string sData = Unmnemonic(oRecord[i][1], bUTF8);
                    // iMode 2 recodes to UTF-8 and mode 3 to MARC-8, each setting leader position
                    // 9 to match. Other modes only unescape.
                    if (iMode == 2)
                    {
                        sData = Utf8Bytes(ToUnicode(sData, bUTF8));
                    }
                    else if (iMode == 3)
                    {
                        sData = ToMarc8(ToUnicode(sData, bUTF8));
                    }
                    oRecord[i][1] = sData;
                }

                if (iMode == 2 || iMode == 3)
                {
                    SetEncodingFlag(oRecord, iMode == 2 ? 'a' : ' ');
                }
                // BuildMarc recomputes lengths, directory and base address, so edited data need no
                // manual offsets.
                sOut.Append(BuildMarc(oRecord));
            }

            System.IO.File.WriteAllBytes(sDest, System.Text.Encoding.Latin1.GetBytes(sOut.ToString()));
            return oRecords.Count;
        }
        #endregion
    }
}
