using System;

namespace cmarcedit
{
    static class TaskClass
    {
        public static void RunTask(string sSource, string sDest, string sTask, bool bFlag, object oOwner, bool bFlag2) { throw new NotImplementedException(); }
    }
}
