/*
 * Shared helpers used by the task runner, the validator and the engine: encoding registration, XML
 * settings lookup, per-user data and config folders, recursive file listing and a digit test. The
 * static constructor runs before any member is first used, so the code page providers are
 * registered before any encoding lookup that goes through this class. ConfigDataPath seeds the
 * user's config folder from the configs folder beside the program.
 */
using System;
using System.IO;

namespace cmarcedit
{
    static class helpers
    {
        /// <summary>
        /// ToUnicode normalizes decoded MARC-8 or code-page text to this form. When IsMARC21Format
        /// is false, IsUTF8 treats every record as UTF-8 whatever its leader says.
        /// </summary>
        public static System.Text.NormalizationForm UTFNormalization = System.Text.NormalizationForm.FormD;
        public static bool IsMARC21Format = true;
        public static bool g880SpecialRules = true;

        static helpers()
        {
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            // This provider's GetEncoding(int) returns null, so the numeric lookup below is
            // answered by the other providers and never loops back into this class.
            System.Text.Encoding.RegisterProvider(new CodePageNumbers());
        }

        //-encoding gives a code page's number, which Encoding.GetEncoding(string) looks up by name
        private class CodePageNumbers : System.Text.EncodingProvider
        {
            public override System.Text.Encoding GetEncoding(int iCodePage)
            {
                return null;
            }

            public override System.Text.Encoding GetEncoding(string sName)
            {
                // A name made only of digits, such as "1252", is looked up as that code page
                // number. Any other name returns null and is left to the other providers.
                return IsNumeric(sName, "") ? System.Text.Encoding.GetEncoding(Convert.ToInt32(sName)) : null;
            }
        }

        /// <summary>
        /// sValue gets the text of the first //sSection/sKey element in the XML file. A missing
        /// file, a missing node, or any load or XPath error leaves sDefault.
        /// </summary>
        public static void GetSettings(string sPath, string sSection, string sKey, string sDefault, ref string sValue)
        {
            sValue = sDefault;
            if (!System.IO.File.Exists(sPath))
            {
                return;
            }

            try
            {
                System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                xDoc.Load(sPath);
                System.Xml.XmlNode xNode = xDoc.SelectSingleNode("//" + sSection + "/" + sKey);
                if (xNode != null)
                {
                    sValue = xNode.InnerText;
                }
            }
            catch
            {
                sValue = sDefault;
            }
        }

        public static string XMLPath()
        {
            return ConfigDataPath() + "settings.xml";
        }

        public static string UserDataPath()
        {
            string sPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "marcedit7") + System.IO.Path.DirectorySeparatorChar;
            System.IO.Directory.CreateDirectory(sPath);
            return sPath;
        }

        public static string ConfigDataPath()
        {
            string sPath = UserDataPath() + "configs" + System.IO.Path.DirectorySeparatorChar;
            System.IO.Directory.CreateDirectory(sPath);
            string sShadow = ShadowPath() + "configs";
            // Top-level files of the configs folder beside the program are copied only when the
            // user's folder lacks them, so user copies are never overwritten. Subfolders are not
            // copied.
            if (System.IO.Directory.Exists(sShadow))
            {
                foreach (string sFile in System.IO.Directory.GetFiles(sShadow))
                {
                    string sCopy = sPath + System.IO.Path.GetFileName(sFile);
                    if (!System.IO.File.Exists(sCopy))
                    {
                        System.IO.File.Copy(sFile, sCopy);
                    }
                }
            }
            return sPath;
        }

        public static string ShadowPath()
        {
            string sPath = AppContext.BaseDirectory;
            // Callers append names directly to this path, so a trailing separator is added when
            // AppContext.BaseDirectory lacks one.
            if (!sPath.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
            {
                sPath = sPath + System.IO.Path.DirectorySeparatorChar;
            }
            return sPath;
        }

        public static string XSLTPath()
        {
            return ShadowPath() + "xslt" + System.IO.Path.DirectorySeparatorChar;
        }

        public static mengine60.mengine60 CreateMARCEngine()
        {
            return new mengine60.mengine60();
        }

        public static string ProcessDirectory(string sDirectory, string[] sExts)
        {
            System.Collections.Generic.List<string> sFiles = new System.Collections.Generic.List<string>();
            foreach (string sFile in System.IO.Directory.GetFiles(sDirectory, "*", SearchOption.AllDirectories))
            {
                foreach (string sExt in sExts)
                {
                    // Extensions match case-insensitively at the end of the path, and empty
                    // extensions are skipped. The break adds a file only once even when several
                    // extensions match.
                    if (sExt.Length > 0 && sFile.ToLower().EndsWith(sExt.ToLower()))
                    {
                        sFiles.Add(sFile);
                        break;
                    }
                }
            }
            // The ordinal sort gives the same order under every culture. Paths are joined with |,
            // and no match gives an empty string.
            sFiles.Sort(StringComparer.Ordinal);
            return string.Join("|", sFiles);
        }

        public static bool IsNumeric(string sValue, string sExtra)
        {
            if (string.IsNullOrEmpty(sValue))
            {
                return false;
            }

            foreach (char c in sValue)
            {
                // Each character must be a digit or appear in sExtra, e.g. IsNumeric("12-3", "-")
                // is true. char.IsDigit also accepts non-ASCII decimal digits.
                if (!char.IsDigit(c) && sExtra.IndexOf(c) == -1)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
