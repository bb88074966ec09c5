/*
 * Converts between binary MARC files, MARCXML, JSON and XSLT-transformed XML, holding each record
 * in memory as a list of two-string arrays. Entry 0 is the leader, and each later entry is a tag
 * with its data; a datafield's data is two indicator characters followed by subfields, each led by
 * 0x1F and its one-character code. ReadUnicode and the XML and JSON readers build these lists, and
 * ReadMARCXML, ReadMARCtoJSON and WriteMarc walk them into files. Transform runs XSLT from file to
 * file, and the pipeline methods chain it with temporary files. Failures return -1 with iCode 3
 * for unreadable XML or JSON and 4 for XSLT errors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace mengine60
{
    public partial class mengine60
    {
        private const string MARCXML_NS = "http://www.loc.gov/MARC21/slim";

        #region Unicode records
        //the records of a MARC file with their data as text (MARC-8 and code pages converted), LDR/09 a
        private List<List<string[]>> ReadUnicode(string sSource, out int iCode)
        {
            // A null from ReadRecords is passed straight up, with iCode left as ReadRecords set
            // it.
            List<List<string[]>> oRecords = ReadRecords(sSource, out iCode);
            if (oRecords == null)
            {
                return null;
            }

            foreach (List<string[]> oRecord in oRecords)
            {
                // The UTF-8 test is made once per record, before any field is rewritten, so every
                // field of a record is converted under that record's own flag.
                bool bUTF8 = IsUTF8(oRecord);
                // The loop starts at 1 so the leader in entry 0 is never passed through the text
                // conversion.
                for (int i = 1; i < oRecord.Count; i++)
                {
                    oRecord[i][1] = ToUnicode(oRecord[i][1], bUTF8);
                }
                SetEncodingFlag(oRecord, 'a');
            }
            return oRecords;
        }

        /// <summary>
        /// Rewrites each field in place, so the caller's lists hold the converted byte strings
        /// afterwards. It sets the leader flag to blank for MARC-8 or 'a' otherwise, appends each
        /// BuildMarc result, and returns the number of records.
        /// </summary>
        private static int WriteMarc(List<List<string[]>> oRecords, string sDest, bool bMarc8)
        {
            StringBuilder sOut = new StringBuilder();
            foreach (List<string[]> oRecord in oRecords)
            {
                for (int i = 1; i < oRecord.Count; i++)
                {
                    oRecord[i][1] = bMarc8 ? ToMarc8(oRecord[i][1]) : Utf8Bytes(oRecord[i][1]);
                }
                SetEncodingFlag(oRecord, bMarc8 ? ' ' : 'a');
                sOut.Append(BuildMarc(oRecord));
            }
            // Latin-1 turns each char from 0 to 255 into the byte of the same value, so the built
            // string is written out as raw bytes.
            System.IO.File.WriteAllBytes(sDest, System.Text.Encoding.Latin1.GetBytes(sOut.ToString()));
            return oRecords.Count;
        }

        /// <summary>
        /// Skips the two indicator characters and splits the rest on 0x1F. RemoveEmptyEntries drops
        /// the empty piece before the first delimiter and any piece between doubled delimiters. For
        /// example, "10\x1FaSmith\x1Fd1900" gives "aSmith" and "d1900". Data of two characters or
        /// fewer gives an empty array.
        /// </summary>
        internal static string[] Subfields(string sData)
        {
            return sData.Length > 2 ? sData.Substring(2).Split(new char[] { '\x1F' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        }
        #endregion

        #region MARCXML and XSLT
        /// <summary>
        /// Writes indented MARCXML in the MARC21 slim namespace as UTF-8 without a byte-order mark.
        /// It returns the record count, or -1 when ReadUnicode fails.
        /// </summary>
        public int ReadMARCXML(ref string sSource, ref string sDest, bool bFlag, out int iCode)
        {
            List<List<string[]>> oRecords = ReadUnicode(sSource, out iCode);
            if (oRecords == null)
            {
                return -1;
            }

            XmlWriterSettings oSettings = new XmlWriterSettings();
            oSettings.Indent = true;
            oSettings.Encoding = new UTF8Encoding(false);
            using (XmlWriter oWriter = XmlWriter.Create(sDest, oSettings))
            {
                oWriter.WriteStartElement("collection", MARCXML_NS);
                foreach (List<string[]> oRecord in oRecords)
                {
                    oWriter.WriteStartElement("record", MARCXML_NS);
                    oWriter.WriteElementString("leader", MARCXML_NS, oRecord[0][1]);
                    for (int i = 1; i < oRecord.Count; i++)
                    {
                        string sData = oRecord[i][1];
                        // IsControl decides both the element name and, below, whether indicators
                        // and subfields are written or the data goes out as plain text.
                        oWriter.WriteStartElement(IsControl(oRecord[i][0]) ? "controlfield" : "datafield", MARCXML_NS);
                        oWriter.WriteAttributeString("tag", oRecord[i][0]);
                        if (IsControl(oRecord[i][0]))
                        {
                            oWriter.WriteString(sData);
                        }
                        else
                        {
                            // Padding to two characters keeps the indicator Substring calls from
                            // throwing. For example, empty data becomes two blanks, giving ind1
                            // and ind2 of a space and no subfields.
                            sData = sData.PadRight(2);
                            oWriter.WriteAttributeString("ind1", sData.Substring(0, 1));
                            oWriter.WriteAttributeString("ind2", sData.Substring(1, 1));
                            foreach (string sSubfield in Subfields(sData))
                            {
                                oWriter.WriteStartElement("subfield", MARCXML_NS);
                                // Subfields never returns an empty piece, so taking the first
                                // character is safe. A one-character piece gives a code with empty
                                // text.
                                oWriter.WriteAttributeString("code", sSubfield.Substring(0, 1));
                                oWriter.WriteString(sSubfield.Substring(1));
                                oWriter.WriteEndElement();
                            }
                        }
                        oWriter.WriteEndElement();
                    }
                    oWriter.WriteEndElement();
                }
                oWriter.WriteEndElement();
            }
            return oRecords.Count;
        }

        /// <summary>
        /// When sXSLT is given, the source is first transformed into a temporary file, and that
        /// file is read instead. iMode 3 selects MARC-8 output; any other value gives UTF-8. The
        /// return is WriteMarc's record count, or -1.
        /// </summary>
        public int ReadMARCXMLtoMARC(ref string sSource, ref string sDest, ref string sXSLT, bool bFlag, out int iCode, int iMode)
        {
            iCode = 0;
            string sXML = sSource;
            if (!string.IsNullOrEmpty(sXSLT))
            {
                sXML = System.IO.Path.GetTempFileName();
                if (Transform(sSource, sXML, sXSLT, null, out iCode) < 0)
                {
                    return -1;
                }
            }

            List<List<string[]>> oRecords = new List<List<string[]>>();
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sXML);
                // Matching on local-name finds record elements at any depth under any namespace or
                // prefix.
                foreach (XmlNode xRecord in xDoc.SelectNodes("//*[local-name()='record']"))
                {
                    List<string[]> oRecord = new List<string[]>();
                    XmlNode xLeader = xRecord.SelectSingleNode("*[local-name()='leader']");
                    // A record without a leader element gets this fixed default leader.
                    oRecord.Add(new string[] { "LDR", xLeader == null ? "00000nam  2200000   4500" : xLeader.InnerText });
                    foreach (XmlElement xField in xRecord.SelectNodes("*[local-name()='controlfield' or local-name()='datafield']"))
                    {
                        // A controlfield keeps its text as it is. A datafield's text is replaced
                        // below by indicators and subfields.
                        string sData = xField.InnerText;
                        if (xField.LocalName == "datafield")
                        {
                            // Appending a space and keeping the first character turns a missing or
                            // empty indicator attribute into a blank. Only the first character of
                            // a longer value is kept.
                            sData = (xField.GetAttribute("ind1") + " ").Substring(0, 1) + (xField.GetAttribute("ind2") + " ").Substring(0, 1);
                            foreach (XmlElement xSubfield in xField.SelectNodes("*[local-name()='subfield']"))
                            {
                                sData = sData + "\x1F" + xSubfield.GetAttribute("code") + xSubfield.InnerText;
                            }
                        }
                        // A field without a tag attribute gets an empty tag, since GetAttribute
                        // returns an empty string for a missing attribute.
                        oRecord.Add(new string[] { xField.GetAttribute("tag"), sData });
                    }
                    oRecords.Add(oRecord);
                }
            }
            catch (System.Exception e)
            {
                Note(e.Message);
                iCode = 3;
                return -1;
            }
            return WriteMarc(oRecords, sDest, iMode == 3);
        }

        /// <summary>
        /// Without a stylesheet this is plain ReadMARCXML. With one, the MARCXML goes to a
        /// temporary file and is transformed into sDest. The record count is returned, not
        /// Transform's count, and iCode comes from the last step run.
        /// </summary>
        public int ReadMARCtoXML(ref string sSource, ref string sDest, ref string sXSLT, bool bFlag, out int iCode)
        {
            if (string.IsNullOrEmpty(sXSLT))
            {
                return ReadMARCXML(ref sSource, ref sDest, true, out iCode);
            }

            string sXML = System.IO.Path.GetTempFileName();
            int iRecords = ReadMARCXML(ref sSource, ref sXML, true, out iCode);
            if (iRecords < 0 || Transform(sXML, sDest, sXSLT, null, out iCode) < 0)
            {
                return -1;
            }
            return iRecords;
        }

        /// <summary>
        /// Without sMXSLT this hands off to ReadMARCXMLtoMARC. Otherwise the source is optionally
        /// transformed by sXSLT first. sMXSLT then turns the result into a temporary file that
        /// ReadMnemonic converts into sDest.
        /// </summary>
        public int ReadXMLtoMARC(ref string sSource, ref string sDest, ref string sMXSLT, ref string sXSLT, bool bFlag, out int iCode, int iMode)
        {
            if (string.IsNullOrEmpty(sMXSLT))
            {
                return ReadMARCXMLtoMARC(ref sSource, ref sDest, ref sXSLT, bFlag, out iCode, iMode);
            }

            string sXML = sSource;
            string sMnemonic = System.IO.Path.GetTempFileName();
            if (!string.IsNullOrEmpty(sXSLT))
            {
                sXML = System.IO.Path.GetTempFileName();
                if (Transform(sSource, sXML, sXSLT, null, out iCode) < 0)
                {
                    return -1;
                }
            }

            if (Transform(sXML, sMnemonic, sMXSLT, null, out iCode) < 0)
            {
                return -1;
            }
            return ReadMnemonic(ref sMnemonic, ref sDest, out iCode, iMode);
        }

        public int ReadXMLtoXML(ref string sSource, ref string sDest, ref string sXSLT, out int iCode)
        {
            return Transform(sSource, sDest, sXSLT, null, out iCode);
        }

        public int ReadXMLtoXML(ref string sSource, ref string sDest, ref string sXSLT, bool bFlag, out int iCode, Hashtable oParams)
        {
            return Transform(sSource, sDest, sXSLT, oParams, out iCode);
        }

        //XSLT 1.0; returns the number of elements under the output's root (0 for text), or -1 with XSLTError
        private int Transform(string sSource, string sDest, string sXSLT, Hashtable oParams, out int iCode)
        {
            iCode = 0;
            // XSLTError is cleared first so a message from an earlier call does not survive a
            // successful one.
            XSLTError = "";
            try
            {
                System.Xml.Xsl.XslCompiledTransform oTransform = new System.Xml.Xsl.XslCompiledTransform();
                oTransform.Load(sXSLT);
                System.Xml.Xsl.XsltArgumentList oArgs = new System.Xml.Xsl.XsltArgumentList();
                if (oParams != null)
                {
                    foreach (DictionaryEntry oParam in oParams)
                    {
                        // Each parameter is added under its key's ToString with an empty namespace
                        // URI, so the stylesheet sees it as an unqualified xsl:param.
                        oArgs.AddParam(oParam.Key.ToString(), "", oParam.Value);
                    }
                }

                // File.Create truncates an existing destination. The transform writes into the
                // stream with the encoding its output settings give.
                using (XmlReader oReader = XmlReader.Create(sSource))
                using (FileStream oOut = System.IO.File.Create(sDest))
                {
                    oTransform.Transform(oReader, oArgs, oOut);
                }
            }
            catch (System.Exception e)
            {
                // A failure in loading or running the stylesheet records the message, sets iCode 4
                // and returns -1.
                XSLTError = e.Message;
                Note(e.Message);
                iCode = 4;
                return -1;
            }

            // The output is reparsed only to count the children of its root. Output that is not
            // well-formed XML, such as text, gives 0 rather than a failure, so 0 still means
            // success.
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sDest);
                return xDoc.DocumentElement.SelectNodes("*").Count;
            }
            catch
            {
                return 0;
            }
        }
        #endregion

        #region JSON
        /// <summary>
        /// Writes an indented JSON array with one object per record, for example
        /// {"leader":"…","fields":[{"001":"123"},{"245":{"ind1":"1","ind2":"0","subfields":[{"a":"Title"}]}}]}.
        /// Control fields stay plain strings.
        /// </summary>
        public int ReadMARCtoJSON(ref string sSource, ref string sDest, out int iCode)
        {
            List<List<string[]>> oRecords = ReadUnicode(sSource, out iCode);
            if (oRecords == null)
            {
                return -1;
            }

            JArray oJson = new JArray();
            foreach (List<string[]> oRecord in oRecords)
            {
                JArray oFields = new JArray();
                for (int i = 1; i < oRecord.Count; i++)
                {
                    JToken oValue = oRecord[i][1];
                    if (!IsControl(oRecord[i][0]))
                    {
                        string sData = oRecord[i][1].PadRight(2);
                        JArray oSubfields = new JArray();
                        foreach (string sSubfield in Subfields(sData))
                        {
                            // Each subfield becomes its own single-property object, so repeated
                            // codes and their order survive where one object per field could not
                            // hold them.
                            oSubfields.Add(new JObject(new JProperty(sSubfield.Substring(0, 1), sSubfield.Substring(1))));
                        }
                        oValue = new JObject(new JProperty("ind1", sData.Substring(0, 1)), new JProperty("ind2", sData.Substring(1, 1)), new JProperty("subfields", oSubfields));
                    }
                    oFields.Add(new JObject(new JProperty(oRecord[i][0], oValue)));
                }
                oJson.Add(new JObject(new JProperty("leader", oRecord[0][1]), new JProperty("fields", oFields)));
            }
            System.IO.File.WriteAllText(sDest, oJson.ToString(Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
            return oRecords.Count;
        }

        /// <summary>
        /// Reads the layout that ReadMARCtoJSON writes. A single record object is wrapped in an
        /// array so both forms are accepted. The result is always written as UTF-8 MARC. Any parse
        /// or shape error returns -1 with iCode 3.
        /// </summary>
        public int ReadJSONtoMARC(ref string sSource, ref string sDest, out int iCode)
        {
            iCode = 0;
            List<List<string[]>> oRecords = new List<List<string[]>>();
            try
            {
                JToken oJson = JToken.Parse(System.IO.File.ReadAllText(sSource, System.Text.Encoding.UTF8));
                foreach (JObject oJRecord in oJson is JArray ? oJson : new JArray(oJson))
                {
                    List<string[]> oRecord = new List<string[]>();
                    oRecord.Add(new string[] { "LDR", (string)oJRecord["leader"] });
                    foreach (JObject oField in oJRecord["fields"])
                    {
                        foreach (JProperty oTag in oField.Properties())
                        {
                            // A string value is taken as control-field data. Otherwise ind1 and
                            // ind2 are joined, and each subfield property is appended after 0x1F
                            // as its name followed by its value.
                            string sData = oTag.Value.Type == JTokenType.String ? (string)oTag.Value : (string)oTag.Value["ind1"] + (string)oTag.Value["ind2"];
                            if (oTag.Value.Type == JTokenType.Object)
                            {
                                foreach (JObject oSubfield in oTag.Value["subfields"])
                                {
                                    foreach (JProperty oCode in oSubfield.Properties())
                                    {
                                        sData = sData + "\x1F" + oCode.Name + (string)oCode.Value;
                                    }
                                }
                            }
                            oRecord.Add(new string[] { oTag.Name, sData });
                        }
                    }
                    oRecords.Add(oRecord);
                }
            }
            catch (System.Exception e)
            {
                Note(e.Message);
                iCode = 3;
                return -1;
            }
            return WriteMarc(oRecords, sDest, false);
        }

        /// <summary>
        /// Newtonsoft's generic XML-to-JSON mapping is applied to the whole document, whatever it
        /// holds. Success returns 1, not a record count.
        /// </summary>
        public int ReadXMLtoJSON(ref string sSource, ref string sDest, out int iCode)
        {
            iCode = 0;
            try
            {
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(sSource);
                System.IO.File.WriteAllText(sDest, JsonConvert.SerializeXmlNode(xDoc, Newtonsoft.Json.Formatting.Indented), new UTF8Encoding(false));
                return 1;
            }
            catch (System.Exception e)
            {
                Note(e.Message);
                iCode = 3;
                return -1;
            }
        }
        #endregion
    }
}
