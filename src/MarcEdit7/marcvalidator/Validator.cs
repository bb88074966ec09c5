using System;

namespace marcvalidator
{
    public class Validator
    {
        public string CONTROL_FIELDS = "001, 020$a, 035$a";
        public string[] CheckFile(string sSource, bool bClean) { throw new NotImplementedException(); }
        public string ValidateMnemonic(string sSource, bool bClean) { throw new NotImplementedException(); }
        public string Validate_Tags(string sRules, string sSource, bool bIsMARC, ref int iErrors) { throw new NotImplementedException(); }
        public bool Quick_Dup_Test(string sSource, bool bIsMARC) { throw new NotImplementedException(); }
    }
}
