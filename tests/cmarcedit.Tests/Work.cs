/*
 * Gives each test its own folder, a way to run the built program in it, and helpers to build,
 * write and read records. Run and RunWith start "dotnet cmarcedit.dll" with that folder as working
 * directory and return standard output. Rec builds ISO 2709 records as strings, and Write and Read
 * turn those strings into bytes with Latin-1, so one character is one byte. Dispose removes the
 * folder and everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace cmarcedit.Tests
{
    //a temporary folder, records written into it, and the built cmarcedit run in it as a user runs it
    public class Work : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps tests that run at the same time out of each other's
        /// folders.
        /// </summary>
        public string Dir = Path.Combine(Path.GetTempPath(), "cme" + Guid.NewGuid().ToString("N"));

        public Work()
        {
            Directory.CreateDirectory(Dir);
        }

        public string this[string sName]
        {
            get { return Path.Combine(Dir, sName); }
        }

        public string Run(params string[] sArgs)
        {
            return RunWith(null, sArgs);
        }

        public string RunWith(string sInput, params string[] sArgs)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo("dotnet");
            // The program is taken from the test assembly's own output folder.
            oInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "cmarcedit.dll"));
            foreach (string sArg in sArgs)
            {
                oInfo.ArgumentList.Add(sArg);
            }
            oInfo.WorkingDirectory = Dir;
            // HOME is set to a path inside the work folder and XDG_CONFIG_HOME is dropped, so the
            // child process gets neither of the caller's values.
            oInfo.Environment["HOME"] = this["home"];
            oInfo.Environment.Remove("XDG_CONFIG_HOME");
            oInfo.RedirectStandardInput = true;
            oInfo.RedirectStandardOutput = true;
            using (Process oProcess = Process.Start(oInfo))
            {
                oProcess.StandardInput.Write(sInput ?? "");
                // Closing input gives any prompt an end of stream, so a run with nothing to read
                // does not wait forever.
                oProcess.StandardInput.Close();
                // Output is read to the end before waiting, since waiting first can stall once the
                // pipe buffer fills.
                string sOut = oProcess.StandardOutput.ReadToEnd();
                oProcess.WaitForExit();
                return sOut;
            }
        }

        //an ISO 2709 record: fields "TAG data", $ starting a subfield in data fields, {dollar} a $; cEncoding is LDR/09
        public static string Rec(char cEncoding, params string[] sFields)
        {
            // For example, "001 ocm1" gives data "ocm1" plus a field terminator, length 5, start
            // 0, and entry 001000500000. In other fields, $ becomes the subfield delimiter before
            // {dollar} becomes $, while tags starting 00 keep their $ as is.
            StringBuilder sDirectory = new StringBuilder();
            StringBuilder sBody = new StringBuilder();
            foreach (string sField in sFields)
            {
                string sData = sField.Substring(4);
                sData = (sField.StartsWith("00") ? sData : sData.Replace('$', '\u001F')).Replace("{dollar}", "$") + "\u001E";
                sDirectory.Append(sField.Substring(0, 3) + sData.Length.ToString("0000") + sBody.Length.ToString("00000"));
                sBody.Append(sData);
            }
            // The base counts the 24 leader characters, the directory and its terminator, and the
            // length adds the body and the record terminator. For example, fields of 5 and 23
            // bytes give base 49 and length 78.
            int iBase = 25 + sDirectory.Length;
            return (iBase + sBody.Length + 1).ToString("00000") + "nam " + cEncoding + "22" + iBase.ToString("00000") + " a 4500"
                + sDirectory + "\u001E" + sBody + "\u001D";
        }

        public void Write(string sName, params string[] sRecords)
        {
            File.WriteAllBytes(this[sName], Encoding.Latin1.GetBytes(string.Concat(sRecords)));
        }

        public string Read(string sName)
        {
            return Encoding.Latin1.GetString(File.ReadAllBytes(this[sName]));
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }
    }
}
