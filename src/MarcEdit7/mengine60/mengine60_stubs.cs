using System;
using System.Collections;

namespace mengine60
{
    public partial class mengine60
    {
        public int ReadMARCXML(ref string sSource, ref string sDest, bool bFlag, out int iCode) { throw new NotImplementedException(); }
        public int ReadMARCXMLtoMARC(ref string sSource, ref string sDest, ref string sXSLT, bool bFlag, out int iCode, int iMode) { throw new NotImplementedException(); }
        public int ReadMARCtoXML(ref string sSource, ref string sDest, ref string sXSLT, bool bFlag, out int iCode) { throw new NotImplementedException(); }
        public int ReadXMLtoMARC(ref string sSource, ref string sDest, ref string sMXSLT, ref string sXSLT, bool bFlag, out int iCode, int iMode) { throw new NotImplementedException(); }
        public int ReadXMLtoXML(ref string sSource, ref string sDest, ref string sXSLT, out int iCode) { throw new NotImplementedException(); }
        public int ReadXMLtoXML(ref string sSource, ref string sDest, ref string sXSLT, bool bFlag, out int iCode, Hashtable oParams) { throw new NotImplementedException(); }
        public int ReadMARCtoJSON(ref string sSource, ref string sDest, out int iCode) { throw new NotImplementedException(); }
        public int ReadJSONtoMARC(ref string sSource, ref string sDest, out int iCode) { throw new NotImplementedException(); }
        public int ReadXMLtoJSON(ref string sSource, ref string sDest, out int iCode) { throw new NotImplementedException(); }
        public int Split_MARCFile(ref string sSource, ref string sDest, int iRecords) { throw new NotImplementedException(); }
        public void Join_MARCFile(ref string sFiles, ref string sDest) { throw new NotImplementedException(); }
        public int BatchProcess(ref string sSource, ref string sExts, BATCH_FUNCTIONS eFunction, out int iCode, bool bFlag, string sExtra) { throw new NotImplementedException(); }
        public int BatchProcess(ref string sSource, ref string sExts, ref string sXSLT, BATCH_FUNCTIONS eFunction, out int iCode, bool bFlag, string sExtra) { throw new NotImplementedException(); }
        public int Delimited_Output(ref string sSource, ref string sDest, ref string sFields, bool bMARC, ref string[] sOptions, bool bHeader) { throw new NotImplementedException(); }
        public string ConvertCustomEncoding(ref string sFile, int iTo) { throw new NotImplementedException(); }
        public string ConvertCustomEncodingEx(ref string sFile, int iFrom, int iTo) { throw new NotImplementedException(); }
    }
}
