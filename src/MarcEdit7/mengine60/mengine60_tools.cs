/*
 * File-level tools of mengine60: splitting a MARC file into numbered chunk files, joining files
 * byte for byte, converting matching files of a folder into processed_files, writing chosen fields
 * as one delimited line per record, and re-encoding a text file. Parsing and conversion go through
 * the class's readers (SplitMarc, ReadMarc, ReadMnemonic, ReadUnicode, ReadMARCtoXML,
 * ReadMARCXMLtoMARC) and its Subfields and IsControl helpers. Failures come back as -1, with the
 * reader's iCode passed out where the method has one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace mengine60
{
    public partial class mengine60
    {
        public int Split_MARCFile(ref string sSource, ref string sDest, int iRecords)
        {
            int iCode;
            // Returns one string per raw record. Null is reported as -1.
            List<string> oRaw = SplitMarc(sSource, out iCode);
            if (oRaw == null)
            {
                return -1;
            }

            System.IO.Directory.CreateDirectory(sDest);
            int iFile = -1;
            // 5 records at 2 per file give msplit00000000 to msplit00000002 holding 2, 2 and 1
            // records. The method returns 2, the last index, and returns -1 when there are no
            // records.
            for (int i = 0; i < oRaw.Count; i += iRecords)
            {
                iFile++;
                string sFile = System.IO.Path.Combine(sDest, "msplit" + iFile.ToString("00000000") + ".mrc");
                string sData = string.Concat(oRaw.GetRange(i, Math.Min(iRecords, oRaw.Count - i)));
                // Latin1 writes each character as one byte, keeping the raw record bytes.
                System.IO.File.WriteAllBytes(sFile, System.Text.Encoding.Latin1.GetBytes(sData));
            }
            return iFile;
        }

        public void Join_MARCFile(ref string sFiles, ref string sDest)
        {
            using (FileStream oOut = System.IO.File.Create(sDest))
            {
                // Entries are pipe-separated and trimmed, and blank ones are skipped. Bytes go in
                // list order into a freshly created sDest. A missing file throws and leaves sDest
                // partly written.
                foreach (string sFile in sFiles.Split('|'))
                {
                    if (sFile.Trim().Length > 0)
                    {
                        byte[] bData = System.IO.File.ReadAllBytes(sFile.Trim());
                        oOut.Write(bData, 0, bData.Length);
                    }
                }
            }
        }

        public int BatchProcess(ref string sSource, ref string sExts, BATCH_FUNCTIONS eFunction, out int iCode, bool bFlag, string sExtra)
        {
            string sXSLT = "";
            // An empty XSLT sends BATCH_2MARC through ReadMnemonic.
            return BatchProcess(ref sSource, ref sExts, ref sXSLT, eFunction, out iCode, bFlag, sExtra);
        }

        //each file of the folder whose name ends with one of the ;-separated extensions (all when empty) into processed_files/
        public int BatchProcess(ref string sSource, ref string sExts, ref string sXSLT, BATCH_FUNCTIONS eFunction, out int iCode, bool bFlag, string sExtra)
        {
            iCode = 0;
            if (!System.IO.Directory.Exists(sSource))
            {
                iCode = 1;
                return -1;
            }

            // GetFiles below is not recursive, so outputs in this subfolder are never picked up
            // again.
            string sFolder = System.IO.Path.Combine(sSource, "processed_files") + System.IO.Path.DirectorySeparatorChar;
            System.IO.Directory.CreateDirectory(sFolder);
            string[] sExtList = sExts.Split(';');
            // BATCH_2MRK gives .mrk, BATCH_2MARC gives .mrc, and any other function gives .xml.
            // Below, 2MRK goes to ReadMarc and 2XML to ReadMARCtoXML. Any other function goes to
            // ReadMnemonic, or to ReadMARCXMLtoMARC when an XSLT is given.
            string sOutExt = eFunction == BATCH_FUNCTIONS.BATCH_2MRK ? ".mrk" : (eFunction == BATCH_FUNCTIONS.BATCH_2MARC ? ".mrc" : ".xml");
            int iFiles = 0;
            string[] sFiles = System.IO.Directory.GetFiles(sSource);
            // The ordinal sort fixes the processing order.
            Array.Sort(sFiles, StringComparer.Ordinal);
            foreach (string sFile in sFiles)
            {
                // An empty extension string takes every file. Otherwise any non-empty entry ending
                // the name, ignoring case, takes it: .mrc takes a.MRC but not c.txt.
                bool bTake = sExtList.Length == 1 && sExtList[0] == "";
                foreach (string sExt in sExtList)
                {
                    bTake = bTake || (sExt.Length > 0 && sFile.ToLower().EndsWith(sExt.ToLower()));
                }
                if (!bTake)
                {
                    continue;
                }

                string sIn = sFile;
                // Outputs are named from the input's stem, so two matching inputs with one stem
                // write the same output, and the later one in ordinal order wins.
                string sOut = sFolder + System.IO.Path.GetFileNameWithoutExtension(sFile) + sOutExt;
                int iResult;
                if (eFunction == BATCH_FUNCTIONS.BATCH_2MRK)
                {
                    iResult = ReadMarc(ref sIn, ref sOut, out iCode);
                }
                else if (eFunction == BATCH_FUNCTIONS.BATCH_2XML)
                {
                    iResult = ReadMARCtoXML(ref sIn, ref sOut, ref sXSLT, true, out iCode);
                }
                else if (string.IsNullOrEmpty(sXSLT))
                {
                    iResult = ReadMnemonic(ref sIn, ref sOut, out iCode);
                }
                else
                {
                    iResult = ReadMARCXMLtoMARC(ref sIn, ref sOut, ref sXSLT, false, out iCode, 1);
                }

                // Counts the files whose reader returned 0 or more. iCode keeps the last file's
                // code.
                if (iResult > -1)
                {
                    iFiles++;
                }
            }
            return iFiles;
        }

        //one line a record: for each field of the comma list (000, TAG, TAG$codes) its values
        public int Delimited_Output(ref string sSource, ref string sDest, ref string sFields, bool bMARC, ref string[] sOptions, bool bHeader)
        {
            int iCode;
            string sMarc = sSource;
            if (!bMARC)
            {
                // Mnemonic input is first converted to MARC in a temporary file.
                sMarc = System.IO.Path.GetTempFileName();
                ReadMnemonic(ref sSource, ref sMarc, out iCode);
            }

            List<List<string[]>> oRecords = ReadUnicode(sMarc, out iCode);
            if (oRecords == null)
            {
                return -1;
            }

            // sOptions needs four entries: column separator (tab), "true" to trim punctuation,
            // separator for repeated fields (;), and joiner for subfields (space). A null entry
            // takes its default.
            string sColumn = sOptions[0] ?? "\t";
            bool bNormalize = (sOptions[1] ?? "").ToLower() == "true";
            string sRepeat = sOptions[2] ?? ";";
            string sJoin = sOptions[3] ?? " ";
            string[] sSpecs = sFields.Split(',');
            StringBuilder sOut = new StringBuilder();
            if (bHeader)
            {
                sOut.Append(string.Join(sColumn, sSpecs)).Append("\r\n");
            }

            foreach (List<string[]> oRecord in oRecords)
            {
                List<string> sColumns = new List<string>();
                foreach (string sSpec in sSpecs)
                {
                    // The spec 245$ab gives tag 245 and codes ab. A tag of 000 also matches the
                    // LDR entry.
                    string sTag = sSpec.Trim().PadRight(3).Substring(0, 3);
                    string sCodes = sSpec.IndexOf('$') > -1 ? sSpec.Substring(sSpec.IndexOf('$') + 1).Trim() : "";
                    List<string> sValues = new List<string>();
                    foreach (string[] oField in oRecord)
                    {
                        if (oField[0] != sTag && !(sTag == "000" && oField[0] == "LDR"))
                        {
                            continue;
                        }

                        List<string> sParts = new List<string>();
                        // Leader and control fields become one part with a space as its code, so
                        // their whole data is the value. When codes are given, that part matches
                        // only if the codes hold a space.
                        foreach (string sPart in oField[0] == "LDR" || IsControl(oField[0]) ? new string[] { " " + oField[1] } : Subfields(oField[1]))
                        {
                            if (sCodes.Length == 0 || sCodes.IndexOf(sPart[0]) > -1)
                            {
                                // Trailing space, /, :, ;, comma and period are trimmed, so One :
                                // becomes One.
                                sParts.Add(bNormalize ? sPart.Substring(1).TrimEnd(' ', '/', ':', ';', ',', '.') : sPart.Substring(1));
                            }
                        }

                        if (sParts.Count > 0)
                        {
                            sValues.Add(string.Join(sJoin, sParts));
                        }
                    }
                    // A tag with no match still adds an empty column, keeping the columns aligned.
                    sColumns.Add(string.Join(sRepeat, sValues));
                }
                sOut.Append(string.Join(sColumn, sColumns)).Append("\r\n");
            }

            System.IO.File.WriteAllText(sDest, sOut.ToString(), new UTF8Encoding(false));
            return oRecords.Count;
        }

        public string ConvertCustomEncoding(ref string sFile, int iTo)
        {
            return ConvertCustomEncodingEx(ref sFile, 1, iTo);
        }

        //the text file re-encoded from code page iFrom to iTo (1: UTF-8) into a new temporary file
        public string ConvertCustomEncodingEx(ref string sFile, int iFrom, int iTo)
        {
            // An iFrom of 1 reads UTF-8; any other number is taken as a code page.
            string sText = System.IO.File.ReadAllText(sFile, iFrom == 1 ? System.Text.Encoding.UTF8 : System.Text.Encoding.GetEncoding(iFrom));
            if (iTo != 1)
            {
                // FormC composes a letter and a combining mark into one character where a
                // precomposed form exists, before writing to a non-UTF-8 code page.
                sText = sText.Normalize(NormalizationForm.FormC);
            }

            string sTemp = System.IO.Path.GetTempFileName();
            // UTF-8 is written without a byte order mark. The caller gets the temporary path and
            // owns the file.
            System.IO.File.WriteAllText(sTemp, sText, iTo == 1 ? new UTF8Encoding(false) : System.Text.Encoding.GetEncoding(iTo));
            return sTemp;
        }
    }
}
