using System;
using System.Collections;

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

        public event ProcessedRecord UpdateStatus;

        public meedit60(string sPath)
        {
        }

        public void GenerateFieldCountReport(string sSource, string sDest, ReportType eType) { throw new NotImplementedException(); }
        public string BuildLinks(string sSource, string sDest, Hashtable oOptions, bool bFlag) { throw new NotImplementedException(); }
    }
}
