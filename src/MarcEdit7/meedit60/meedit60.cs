/*
 * Reads MARC records through mengine60.LoadRecords and writes one of two outputs: a per-tag count
 * report, or a mnemonic copy with linked-data URIs added. Each record is a list of [tag, data]
 * arrays, and both methods skip the first entry of every record. BuildLinks first fills
 * oCollections from the profile's collections. For each field it then picks a collection from the
 * tag, second indicator and options, builds the heading with Heading, asks Lookup or LookupViaf,
 * and appends any hit with AddLink. AddWork adds a work link once per record. Label lookups are
 * cached per instance in oFound, while the HTTP client is static and shared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using cmarcedit;

namespace meedit60
{
    public delegate void ProcessedRecord(object sender, EventArgs e);

    public class meedit60
    {
        public enum ReportType
        {
            RT_TAB,
            RT_XML,
            RT_HTML
        }

        /// <summary>
        /// Raised once per record in BuildLinks, after that record's text is built, with empty
        /// event arguments.
        /// </summary>
        public event ProcessedRecord UpdateStatus;

        /// <summary>
        /// Redirects are not followed, so a label service's 302 stays the response and its X-Uri
        /// header can be read. Each request gives up after 10 seconds, and the caller treats that
        /// as no link.
        /// </summary>
        private static System.Net.Http.HttpClient oClient = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler() { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Maps a lower-cased profile label to its base URI. Entries are only ever added, so labels
        /// from an earlier BuildLinks call on this instance stay unless a new profile reuses them.
        /// </summary>
        private Dictionary<string, string> oCollections = new Dictionary<string, string>();
        /// <summary>
        /// The key is collection, tab, heading. A null value records a miss or a failed request, so
        /// the same pair is never asked twice by this instance.
        /// </summary>
        private Dictionary<string, string> oFound = new Dictionary<string, string>();

        public meedit60(string sPath)
        {
        }

        //for each tag, in tag order, the number of records holding it and its occurrences, with the record total
        public void GenerateFieldCountReport(string sSource, string sDest, ReportType eType)
        {
            // Per tag, [0] counts the records holding it and [1] its total occurrences. Ordinal
            // order puts 001 before 020, 245 and 650.
            SortedDictionary<string, int[]> oCounts = new SortedDictionary<string, int[]>(StringComparer.Ordinal);
            List<List<string[]>> oRecords = mengine60.mengine60.LoadRecords(sSource, false);
            foreach (List<string[]> oRecord in oRecords)
            {
                // Tags already counted in this record, so [0] rises once per record: a record with
                // two 650s adds 1 to [0] and 2 to [1].
                HashSet<string> sSeen = new HashSet<string>();
                for (int i = 1; i < oRecord.Count; i++)
                {
                    if (!oCounts.ContainsKey(oRecord[i][0]))
                    {
                        oCounts[oRecord[i][0]] = new int[2];
                    }
                    oCounts[oRecord[i][0]][1]++;
                    if (sSeen.Add(oRecord[i][0]))
                    {
                        oCounts[oRecord[i][0]][0]++;
                    }
                }
            }

            // Header, row and footer templates: a row takes tag, records and occurrences, and the
            // footer takes the record total. Any type other than tab or XML gets HTML.
            string[] sFormat = eType == ReportType.RT_TAB ? new string[] { "Field\tRecords\tOccurrences\n", "{0}\t{1}\t{2}\n", "Total records\t{0}\n" }
                : eType == ReportType.RT_XML ? new string[] { "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<fieldcount>\n", "  <field tag=\"{0}\" records=\"{1}\" occurrences=\"{2}\" />\n", "  <records>{0}</records>\n</fieldcount>\n" }
                : new string[] { "<html><body><table>\n<tr><th>Field</th><th>Records</th><th>Occurrences</th></tr>\n", "<tr><td>{0}</td><td>{1}</td><td>{2}</td></tr>\n", "</table>\n<p>Total records: {0}</p></body></html>\n" };
            StringBuilder sOut = new StringBuilder(sFormat[0]);
            foreach (KeyValuePair<string, int[]> oCount in oCounts)
            {
                // Escape turns &, <, >, quotes and apostrophes into entities for XML and HTML; the
                // tab form gets the same escaped text.
                sOut.AppendFormat(sFormat[1], System.Security.SecurityElement.Escape(oCount.Key), oCount.Value[0], oCount.Value[1]);
            }
            sOut.AppendFormat(sFormat[2], oRecords.Count);
            System.IO.File.WriteAllText(sDest, sOut.ToString(), new UTF8Encoding(false));
        }

        //adds the URIs of the headings that the profile's services know, as the options ask; returns sDest, or "" when nothing could be done
        public string BuildLinks(string sSource, string sDest, Hashtable oOptions, bool bFlag)
        {
            // A RULESFILE value that is missing or not a string falls back to
            // linked_data_profile.xml under the config data folder.
            string sProfile = oOptions["RULESFILE"] as string ?? helpers.ConfigDataPath() + "linked_data_profile.xml";
            if (!System.IO.File.Exists(sProfile) || !System.IO.File.Exists(sSource))
            {
                return "";
            }

            System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
            xDoc.Load(sProfile);
            foreach (System.Xml.XmlNode xCollection in xDoc.SelectNodes("/marcedit_linked_data_profile/collections/collection"))
            {
                foreach (System.Xml.XmlNode xLabel in xCollection.SelectNodes("label"))
                {
                    // Every label of a collection maps to its uri. Labels are lower-cased to match
                    // keys such as lcnaf, mesh, oclcwork and viaf, and a later duplicate label
                    // overwrites an earlier one.
                    oCollections[xLabel.InnerText.Trim().ToLower()] = xCollection.SelectSingleNode("uri").InnerText.Trim();
                }
            }

            string sLimit = (oOptions["LIMITCOLLECTION"] as string ?? "").ToLower();
            string sViafIndex = (oOptions["VIAFINDEX"] as string ?? "").ToLower();
            string sOclcField = oOptions["OCLCFIELD"] as string ?? "001";
            StringBuilder sOut = new StringBuilder();
            foreach (List<string[]> oRecord in mengine60.mengine60.LoadRecords(sSource, false))
            {
                for (int i = 1; i < oRecord.Count; i++)
                {
                    string sTag = oRecord[i][0];
                    if (sTag.Length < 3 || mengine60.mengine60.IsControl(sTag))
                    {
                        continue;
                    }

                    // Gets the second indicator, since the data starts with the two indicators.
                    // Padding keeps index 1 valid for shorter data, giving a space.
                    char cInd2 = oRecord[i][1].PadRight(2)[1];
                    bool bName = "100 110 111 700 710 711".Contains(sTag);
                    string sCollection = null;
                    if (bName && oOptions.ContainsKey("LCID"))
                    {
                        sCollection = "lcnaf";
                    }
                    else if (sTag[0] == '6' && oOptions.ContainsKey("AUTOSUBJECT"))
                    {
                        // ind2 0 gives lcnaf for 600, 610, 611 and 630, and lcsh for other 6xx.
                        // ind2 2 gives mesh. ind2 7 takes the lower-cased $2, so 655 $2lcgft asks
                        // lcgft. Any other indicator links nothing.
                        sCollection = cInd2 == '0' ? ("600 610 611 630".Contains(sTag) ? "lcnaf" : "lcsh") : cInd2 == '2' ? "mesh" : cInd2 == '7' ? Subfield(oRecord[i][1], '2') : null;
                        // A limit drops every other collection, so limit mesh keeps only ind2 2
                        // subjects.
                        sCollection = sLimit.Length > 0 && sCollection != sLimit ? null : sCollection;
                    }
                    else if (sTag[0] == '3' && oOptions.ContainsKey("F3xx"))
                    {
                        sCollection = Subfield(oRecord[i][1], '2');
                    }

                    // Names join $a $b $c $d $q with spaces, subjects join $a $v $x $y $z with --,
                    // and other fields use $a. So 650 $aCooking$xHistory. gives Cooking--History,
                    // and 100 $aSmith, John,$d1950- gives Smith, John, 1950-.
                    string sHeading = Heading(oRecord[i][1], bName ? "abcdq" : sTag[0] == '6' ? "avxyz" : "a", bName ? " " : "--");
                    // A null URI leaves the field unchanged, as when no collection was chosen or
                    // the profile lacks it.
                    AddLink(oRecord[i], "0", sCollection == null ? null : Lookup(sCollection, sHeading));
                    if (bName && oOptions.ContainsKey("VIAF"))
                    {
                        AddLink(oRecord[i], "1", LookupViaf(sHeading, sViafIndex));
                    }
                }

                if (oOptions.ContainsKey("OCLCWORKID"))
                {
                    AddWork(oRecord, sOclcField);
                }

                foreach (string[] oField in oRecord)
                {
                    sOut.Append(mengine60.mengine60.MnemonicLine(oField[0], oField[1], false)).Append("\r\n");
                }
                sOut.Append("\r\n");
                if (UpdateStatus != null)
                {
                    UpdateStatus(this, EventArgs.Empty);
                }
            }

            // Latin1 turns each character below 256 back into one byte, the reverse of the byte
            // view that Heading decodes as UTF-8.
            System.IO.File.WriteAllBytes(sDest, System.Text.Encoding.Latin1.GetBytes(sOut.ToString()));
            return sDest;
        }

        //the OCLC number of sField, (OCoLC)/ocm/ocn stripped, to the oclcwork collection: a 758 unless one holds the work
        private void AddWork(List<string[]> oRecord, string sField)
        {
            string[] oField = oRecord.Find(oFind => oFind[0] == sField);
            if (oField == null)
            {
                return;
            }

            // A control field gives its whole data, and a data field its $a, which Subfield
            // lower-cases. 035 $a(OCoLC)ocm123 becomes (ocolc)ocm123, then 123. ocm and ocn are
            // removed wherever they occur.
            string sNumber = mengine60.mengine60.IsControl(sField) ? oField[1] : Subfield(oField[1], 'a') ?? "";
            sNumber = sNumber.Replace("(OCoLC)", "", StringComparison.OrdinalIgnoreCase).Replace("ocm", "").Replace("ocn", "").Trim();
            string sUri = Lookup("oclcwork", sNumber);
            // A 758 already holding $1 with this URI blocks another one, so rerunning on the
            // output adds nothing.
            if (sUri != null && !oRecord.Exists(oFind => oFind[0] == "758" && oFind[1].Contains("\x1F" + "1" + sUri)))
            {
                oRecord.Add(new string[] { "758", "  \x1F" + "iHas work manifested:\x1F" + "1" + sUri });
            }
        }

        private static void AddLink(string[] oField, string sCode, string sUri)
        {
            // Skips a code-and-URI pair already present. A different URI under the same code is
            // added beside the old one.
            if (sUri != null && !oField[1].Contains("\x1F" + sCode + sUri))
            {
                oField[1] = oField[1] + "\x1F" + sCode + sUri;
            }
        }

        /// <summary>
        /// Returns the first subfield with this code, trimmed and lower-cased, or null when there
        /// is none.
        /// </summary>
        private static string Subfield(string sData, char cCode)
        {
            foreach (string sSubfield in mengine60.mengine60.Subfields(sData))
            {
                if (sSubfield[0] == cCode)
                {
                    return sSubfield.Substring(1).Trim().ToLower();
                }
            }
            return null;
        }

        //the subfields of sCodes joined by sJoin, trailing punctuation trimmed, as text
        private static string Heading(string sData, string sCodes, string sJoin)
        {
            string sHeading = "";
            foreach (string sSubfield in mengine60.mengine60.Subfields(sData))
            {
                if (sCodes.IndexOf(sSubfield[0]) > -1)
                {
                    sHeading = sHeading.Length == 0 ? sSubfield.Substring(1).Trim() : sHeading + sJoin + sSubfield.Substring(1).Trim();
                }
            }
            return System.Text.Encoding.UTF8.GetString(System.Text.Encoding.Latin1.GetBytes(sHeading.TrimEnd(' ', '.', ',', ';', ':', '/')));
        }

        //GET the collection's uri + the heading; found when the answer carries X-Uri
        private string Lookup(string sCollection, string sHeading)
        {
            string sUri;
            // An empty heading or an unknown collection gives null without a request and without
            // caching.
            if (sHeading.Length == 0 || !oCollections.TryGetValue(sCollection, out sUri))
            {
                return null;
            }

            string sKey = sCollection + "\t" + sHeading;
            if (!oFound.ContainsKey(sKey))
            {
                // Marked as a miss before asking, so a timeout or error leaves null cached.
                oFound[sKey] = null;
                try
                {
                    // The escaped heading is appended to the collection's uri, which must end
                    // where the heading goes, such as .../lcsh/label/.
                    using (System.Net.Http.HttpResponseMessage oResponse = oClient.GetAsync(sUri + Uri.EscapeDataString(sHeading)).Result)
                    {
                        IEnumerable<string> sValues;
                        // The status code is ignored and only X-Uri decides. Several values are
                        // joined with no separator.
                        if (oResponse.Headers.TryGetValues("X-Uri", out sValues))
                        {
                            oFound[sKey] = string.Join("", sValues);
                        }
                    }
                }
                catch
                {
                }
            }
            return oFound[sKey];
        }

        //VIAF's AutoSuggest: the first result whose term is the heading and that holds the index
        private string LookupViaf(string sHeading, string sIndex)
        {
            string sUri;
            if (!oCollections.TryGetValue("viaf", out sUri))
            {
                return null;
            }

            try
            {
                // Not cached, so each name field makes its own request. A non-success status
                // throws and ends as null below.
                string sJson = oClient.GetStringAsync(sUri + Uri.EscapeDataString(sHeading)).Result;
                foreach (Newtonsoft.Json.Linq.JToken oResult in Newtonsoft.Json.Linq.JObject.Parse(sJson)["result"] ?? new Newtonsoft.Json.Linq.JArray())
                {
                    // The term must equal the heading exactly, case included. With an index set,
                    // the result must also carry that key, such as lc or dnb.
                    if ((string)oResult["term"] == sHeading && (sIndex == "" || oResult[sIndex] != null))
                    {
                        return "http://viaf.org/viaf/" + (string)oResult["viafid"];
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}
