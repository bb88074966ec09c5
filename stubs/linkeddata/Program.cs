// Stand-in for the linked-data web services that cmarcedit -buildlinks asks (id.loc.gov's label
// lookups, NLM's MeSH, VIAF's AutoSuggest, WorldCat works), which cannot be reached here.
// It serves the rows of headings.tsv on 127.0.0.1: GET /<collection>/label/<heading> answers 302 with
// X-Uri when a row matches (case-insensitively), else 404; GET /viaf/AutoSuggest?query=<heading>
// answers VIAF's JSON from the viaf rows whose heading starts with the query.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace linkeddata
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Start(Convert.ToInt32(args[0]), System.IO.Path.Combine(AppContext.BaseDirectory, "headings.tsv"));
            Console.WriteLine("Linked data stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int iPort, string sData)
        {
            List<string[]> oRows = new List<string[]>();
            foreach (string sLine in System.IO.File.ReadAllLines(sData))
            {
                if (!sLine.StartsWith("#") && sLine.Split('\t').Length > 2)
                {
                    oRows.Add(sLine.Split('\t'));
                }
            }

            HttpListener oListener = new HttpListener();
            oListener.Prefixes.Add("http://127.0.0.1:" + iPort.ToString() + "/");
            oListener.Start();
            Thread oThread = new Thread(() =>
            {
                while (oListener.IsListening)
                {
                    try
                    {
                        Answer(oListener.GetContext(), oRows);
                    }
                    catch
                    {
                    }
                }
            });
            oThread.IsBackground = true;
            oThread.Start();
            return oListener;
        }

        private static void Answer(HttpListenerContext oContext, List<string[]> oRows)
        {
            string sPath = Uri.UnescapeDataString(oContext.Request.Url.AbsolutePath.Trim('/'));
            HttpListenerResponse oResponse = oContext.Response;
            oResponse.StatusCode = 404;
            if (sPath == "viaf/AutoSuggest")
            {
                string sQuery = oContext.Request.QueryString["query"] ?? "";
                List<Dictionary<string, string>> oResults = new List<Dictionary<string, string>>();
                foreach (string[] sRow in oRows)
                {
                    if (sRow[0] == "viaf" && sRow[1].StartsWith(sQuery, StringComparison.OrdinalIgnoreCase))
                    {
                        Dictionary<string, string> oResult = new Dictionary<string, string>();
                        oResult["term"] = sRow[1];
                        oResult["viafid"] = sRow[2];
                        foreach (string sIndex in (sRow.Length > 3 ? sRow[3] : "").Split(',', StringSplitOptions.RemoveEmptyEntries))
                        {
                            // Each listed index gets the VIAF id itself as its value, where VIAF's
                            // AutoSuggest gives that source's own record id. LookupViaf only tests
                            // that the key is present.
                            oResult[sIndex.Trim().ToLower()] = sRow[2];
                        }
                        oResults.Add(oResult);
                    }
                }
                // The body holds only the result list, whereas VIAF's answer also echoes the
                // query.
                byte[] bBody = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { { "result", oResults } });
                oResponse.StatusCode = 200;
                oResponse.ContentType = "application/json";
                oResponse.OutputStream.Write(bBody, 0, bBody.Length);
            }
            else if (sPath.Contains("/label/"))
            {
                string sCollection = sPath.Substring(0, sPath.IndexOf("/label/"));
                string sHeading = sPath.Substring(sPath.IndexOf("/label/") + 7);
                foreach (string[] sRow in oRows)
                {
                    if (sRow[0] == sCollection && string.Equals(sRow[1], sHeading, StringComparison.OrdinalIgnoreCase) && oResponse.StatusCode == 404)
                    {
                        oResponse.StatusCode = 302;
                        oResponse.AddHeader("X-Uri", sRow[2]);
                        oResponse.RedirectLocation = sRow[2];
                    }
                }
            }
            oResponse.Close();
        }
    }
}
