using System;
using System.IO;
using System.Collections;


namespace cmarcedit
{
    /// <summary>
    /// Console front end for the MARC engine. Main reads settings, parses switches into one
    /// operation name (sBreakType) plus options, then runs that single operation and exits.
    /// </summary>
    class CommandRunner
    {
        /// <summary>
        /// Running count of records reported through objE_UpdateStatus. It is reset to 0 before
        /// BuildLinks, so progress numbering starts at 1 for each linking run.
        /// </summary>
        private static int icount = 0;
        /// <summary>
        /// Static so the status event handler can honour -silent. It must be set during argument
        /// parsing, before any operation starts.
        /// </summary>
        private static bool bSilent = false;

        /// <summary>
        /// Treats a file as binary MARC when its first five characters are digits, which is where a
        /// MARC record leader keeps its record length. Anything else, mnemonic text included,
        /// returns false, and callers then use the mnemonic path.
        /// </summary>
        static bool IsMARC(string sSource)
        {
            // The buffer starts zero-filled, so a file shorter than five characters leaves '\0' in
            // the tested slots and the check returns false instead of reading stale data.
            char[] cBuffer = new char[1024];
            FileStream fs = new FileStream(sSource, FileMode.Open, FileAccess.Read);
            // A single-byte codepage keeps characters aligned with bytes, so the five characters
            // tested are the first five bytes of the leader.
            StreamReader sr = new StreamReader(fs, System.Text.Encoding.GetEncoding(1252));
            sr.Read(cBuffer, 0 , 1024);
            sr.Close();
            fs.Close();

            // Only the first five characters decide. A mnemonic file that happens to open with
            // five digits is classed as MARC.
            for (int i = 0; i < 5; i++)
            {
                if (!char.IsNumber(cBuffer[i]))
                {
                    return false;
                }    
            }

            return true;
        }


        [STAThread]
        static void Main(string[] args)
        {
            // Unicode normalization setting. Only the exact value "kd" selects FormD; any other
            // stored value falls through to FormC.
            string strNormalization = "";
            helpers.GetSettings(
                helpers.XMLPath(),
                "settings",
                "utfnotation",
                "kd",
                ref strNormalization);

            if (strNormalization == "kd")
            {
                helpers.UTFNormalization = System.Text.NormalizationForm.FormD;
            }
            else
            {
                helpers.UTFNormalization = System.Text.NormalizationForm.FormC;
            }


            // sMARC2110 is reused below for the 880 setting. The marc21_format value must be
            // tested before that second read overwrites it.
            string sMARC2110 = "";
            helpers.GetSettings(
                helpers.XMLPath(),
                "settings",
                "marc21_format",
                "1",
                ref sMARC2110
                );

            if (sMARC2110 == "1")
            {
                helpers.IsMARC21Format = true;

                // The 880 special-rules flag is read only when MARC21 format is on. The default
                // "1" turns it on when the setting is absent.
                helpers.GetSettings(
                    helpers.XMLPath(),
                    "settings",
                    "b880NormalizationSpecialRulesEx",
                    "1",
                    ref sMARC2110
                    );

                if (sMARC2110 == "1")
                {
                    helpers.g880SpecialRules = true;
                }
                else
                {
                    helpers.g880SpecialRules = false;
                }
                
            }
            else
            {
                // Outside MARC21 format, the 880 special rules are always on, whatever the stored
                // setting says.
                helpers.IsMARC21Format = false;
                helpers.g880SpecialRules = true;
            }

            // Records per output file for -split when -records is not given.
            int iRecords = 1000;
            string buildDate = "";

            //Getting the file info object...
            System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
            // The help banner's "Modified" value comes from the executable's last write time, not
            // build metadata. Month and day are not zero-padded, so the form is yyyy/M/d.
            FileInfo fi = new FileInfo(assembly.Location);
            
            //Getting the build date...
            buildDate = fi.LastWriteTime.Year.ToString() + "/" + fi.LastWriteTime.Month.ToString() + "/" + fi.LastWriteTime.Day.ToString();



            #region Variables
            // Several of these variables serve more than one switch. sMXSLT holds -rules or
            // -mxslt, and sXSLT holds -xslt or the -buffer amount for -view. Whichever switch
            // comes last wins.
            string sSource = "";
            string sDest = "";
            string sMXSLT = "";
            string sXSLT = "";
            string sBreakType = "";
            string sTask = "";
            string sDelimiter = "\t";

            //parameters for bibframe replacements...
            string sUri = "http://www.example.com";
            // Field used as the record id for -bibframe. The help text allows a field and subfield
            // form such as 035$a.
            string sIDField = "001";
            bool bValidate = false;
            bool bHelp = false;
            string sExt = ".mrc";
            bool bRecursive = false;
            bool bNormalize = false;
            bool bPretty = false;
            
            //Broken out to handle new types of exports...
            string sPrintType = "tab";

            bool bBatch = false;

            string sOptions = "";

            //string for MARC21 encoding.  The only really valid ones are marc8, utf8 or a codepage string...
            string sEncoding = "marc8";
            #endregion


            string sHelp = "***************************************************************\n" +
                "* MarcEdit 7.0                        \n" +
                "* By Jane Doe                                                \n" +
                "* email: jdoe@mail.example\t\t\t\t\t\t\n" +
                "* Modified: " + buildDate + "                                \n" +
                "***************************************************************\n";


            // Timing values shared by every operation. Each branch sets dtStart before its engine
            // call and dtEnd after it.
            DateTime dtStart = new DateTime();
            DateTime dtEnd = new DateTime();
            TimeSpan tsTotal = new TimeSpan();

            //Going ahead and creating an instance of the Engine.  This is going to cut down on data
            //processing considerably 
            mengine60.mengine60 objCMAPI = helpers.CreateMARCEngine();

            //Flag for UI Call
            objCMAPI.IsCOM = true;

            // iCode receives the engine's error number; the branches treat nonzero (or above zero)
            // as failure. iRecord first holds the -raw/-utf8/-marc8 choice (2, 4, 3, or 0 when
            // none is given). Each branch remaps it to its own engine mode and then reuses it for
            // the returned record count.
            int iCode = 0;
            int iRecord = 0;


            // With no arguments the tool falls back to prompting for source, destination and
            // break/make.
            if (args.Length > 0)
            {

                // Switches are read left to right. Each operation switch overwrites sBreakType, so
                // only the last one given runs. Value-taking switches consume the next argument
                // with i++, so that argument is never read as a switch.
                for (int i = 0; i < args.Length; i++)
                {


                    // Sets the engine's PanicDump flag. The error messages below suggest -pd for
                    // forcing output of malformed data.
                    if (args[i] == "-pd")
                    {
                        objCMAPI.PanicDump = true;
                    }
                    else if (args[i] == "-marccount")
                    {
                        sBreakType = "marccount";
                    }
                    else if (args[i] == "-fieldcount")
                    {
                        sBreakType = "fieldcount";
                        // The report type after -fieldcount is optional. If -fieldcount is the
                        // last argument, args[i + 1] throws and the catch leaves the default "tab"
                        // in place.
                        try
                        {
                            // The next argument is consumed only when it is tab, xml or html. Any
                            // other value is left for the loop to treat as the next switch.
                            if (!args[i + 1].StartsWith("-"))
                            {
                                switch (args[i + 1])
                                {
                                    case "tab":
                                        sPrintType = "tab";
                                        i++;
                                        break;
                                    case "xml":
                                        sPrintType = "xml";
                                        i++;
                                        break;
                                    case "html":
                                        sPrintType = "html";
                                        i++;
                                        break;
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                    else if (args[i] == "-filter")
                    {
                        // -filter and -ext both write sExt, a ';'-separated extension list used by
                        // -join and -character when recursing.
                        sExt = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-recursive")
                    {
                        bRecursive = true;
                    }
                    else if (args[i] == "-validate")
                    {
                        sBreakType = "validate";
                    }
                    else if (args[i] == "-dups?")
                    {
                        sBreakType = "dups?";
                    }
                    else if (args[i] == "-batch")
                    {
                        bBatch = true;
                    }
                    else if (args[i] == "-ext")
                    {
                        // Same target as -filter; the later of the two on the command line wins.
                        sExt = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-clean")
                    {
                        bValidate = true;
                    }
                    else if (args[i] == "-rules")
                    {
                        // Relative rule paths are retried against the current directory. -rules
                        // stops the run at parse time if neither location exists.
                        sMXSLT = args[i + 1];
                        if (!File.Exists(sMXSLT))
                        {
                            if (File.Exists(Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sMXSLT))
                            {
                                sMXSLT = Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sMXSLT;
                            }
                        }

                        // Checked again after the directory retry, so the message shows the path
                        // as last resolved.
                        if (!File.Exists(sMXSLT))
                        {
                            Print2Console("Specified Rules files: " + sMXSLT + "\ndoes not exist.", bSilent);
                            Print2Console("Stopping.", bSilent);
                            return;
                        }
                        i++;
                    }
                    else if (args[i] == "-s")
                    {
                        // Unlike -rules, a missing source is not rejected here. The path is kept
                        // as typed, and each operation decides how to handle a missing file.
                        sSource = args[i + 1];
                        if (!File.Exists(sSource))
                        {
                            if (File.Exists(Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sSource))
                            {
                                sSource = Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sSource;
                            }
                        }
                        i++;
                    }
                    else if (args[i] == "-mxslt")
                    {
                        // Writes the same variable as -rules. A later -rules or -mxslt replaces
                        // this value.
                        sMXSLT = args[i + 1];
                        if (!File.Exists(sMXSLT))
                        {
                            if (File.Exists(Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sMXSLT))
                            {
                                sMXSLT = Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sMXSLT;
                            }
                            else
                            {
                                Print2Console(sMXSLT + " was unable to be located.  Stopping.", bSilent);
                                return;
                            }
                        }
                        i++;
                    }
                    else if (args[i] == "-xslt")
                    {
                        // -xslt and -buffer share sXSLT. -bibframe overwrites it with its own
                        // stylesheet path regardless.
                        sXSLT = args[i + 1];
                        if (!File.Exists(sXSLT))
                        {
                            if (File.Exists(Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sXSLT))
                            {
                                sXSLT = Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar.ToString() + sXSLT;
                            }
                            else
                            {
                                Print2Console(sXSLT + " was unable to be located.  Stopping.", bSilent);
                                return;
                            }
                        }
                        i++;
                    }
                    else if (args[i] == "-d")
                    {
                        // In batch -marctoxml and -xmltomarc, this value is not a file but the
                        // ';'-separated extension filter.
                        sDest = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-export_delimited")
                    {
                        sBreakType = "export_delimited";
                    }
                    else if (args[i] == "-D" || args[i] == "-delimiter")
                    {
                        // Delimiter spec for -export_delimited. It is a comma list whose first
                        // three entries map to specific export options further down.
                        sDelimiter = args[i + 1];

                        i++;
                    }
                    else if (args[i] == "-normalize")
                    {
                        bNormalize = true;

                    }
                    else if (args[i] == "-interactive")
                    {
                        // -interactive ends the program as soon as it is reached; switches after
                        // it are never parsed.
                        return;
                    }
                    else if (args[i] == "-task")
                    {
                        sBreakType = "task";
                        sTask = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-experimental")
                    {
                    }
                    else if (args[i] == "-silent")
                    {
                        bSilent = true;
                    }
                    else if (args[i] == "-view")
                    {
                        sBreakType = "view";
                    }
                    else if (args[i] == "-buffer")
                    {
                        // For -view this is the amount of text to show: a character count or
                        // "all".
                        sXSLT = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-pretty")
                    {
                        bPretty = true;
                    }
                    else if (args[i] == "-collections")
                    {
                        sBreakType = "collections";
                    }
                    else if (args[i] == "-buildlinks")
                    {
                        sBreakType = "buildlinks";
                    }
                    else if (args[i] == "-options")
                    {
                        sOptions = args[i + 1];
                    }
                    else if (args[i] == "-break")
                    {
                        sBreakType = "break";
                    }
                    else if (args[i] == "-bibframe")
                    {
                        sBreakType = "bibframe";
                    }
                    else if (args[i] == "-baseuri")
                    {
                        sUri = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-idfield")
                    {
                        sIDField = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-output")
                    {
                        string sOut = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-encoding")
                    {
                        sEncoding = args[i + 1];
                        i++;
                    }
                    else if (args[i] == "-make")
                    {
                        sBreakType = "make";
                    }
                    else if (args[i] == "-marcxml")
                    {
                        sBreakType = "marcxml";
                    }
                    else if (args[i] == "-xmlmarc")
                    {
                        sBreakType = "xmlmarc";
                    }
                    else if (args[i] == "-marctoxml")
                    {
                        sBreakType = "marctoxml";
                    }
                    else if (args[i] == "-xmltomarc")
                    {
                        sBreakType = "xmltomarc";
                    }
                    else if (args[i] == "-marc2json")
                    {
                        sBreakType = "marc2json";
                    }
                    else if (args[i] == "-json2marc")
                    {
                        sBreakType = "json2marc";
                    }
                    else if (args[i] == "-xml2json")
                    {
                        sBreakType = "xml2json";
                    }
                    else if (args[i] == "-xml")
                    {
                        sBreakType = "xml";
                    }
                    else if (args[i] == "-split")
                    {
                        sBreakType = "split";
                    }
                    else if (args[i] == "-join")
                    {
                        sBreakType = "join";
                    }
                    else if (args[i] == "-character")
                    {
                        sBreakType = "character";
                    }
                    else if (args[i] == "-raw")
                    {
                        // These raw option values (2, 4, 3) are not engine modes themselves. Each
                        // operation branch translates them before calling the engine.
                        iRecord = 2;
                    }
                    else if (args[i] == "-utf8")
                    {
                        iRecord = 4;
                    }
                    else if (args[i] == "-marc8")
                    {
                        iRecord = 3;
                    }
                    else if (args[i] == "-records")
                    {
                        // Convert.ToInt32 throws on non-numeric input. This happens before the
                        // processing try block, so no friendly message is printed.
                        iRecords = System.Convert.ToInt32(args[i + 1]);
                        i++;
                    }
                    else if (args[i] == "-help" || args[i] == "-h")
                    {
                        bHelp = true;
                    }
                }
            }
            else
            {
                // Interactive fallback. Only break and make can be chosen here, and the loop
                // repeats until one of them is typed.
                Console.Write(sHelp);
                Console.Write("Source File: ");
                sSource = Console.ReadLine();
                Console.Write("Destination File: ");
                sDest = Console.ReadLine();
                while (sBreakType.Length == 0)
                {
                    Console.Write("Type of operation: (break/make): ");
                    sBreakType = Console.ReadLine().Trim();
                    if (sBreakType != "break" && sBreakType != "make")
                    {
                        Print2Console("You must enter \"make\" or \"break\"...\n", bSilent);
                        sBreakType = "";
                    }
                }
            }

            // General help is shown only when no operation was chosen. -help together with an
            // operation makes that operation's branch print its own usage instead.
            if ((bHelp) && (sBreakType == "")) //The user wants help
            {
                Console.Write(sHelp);
                Print2Console("Arguments:", bSilent);
                Console.WriteLine("\t-s:\tPath to file to be processed.\n" +
                    "\t\t\tIf calling the join utility, source must be files \n" +
                    "\t\t\tdelimited by the \";\" character");


                Console.WriteLine("\t-d:\tPath to destination file.\n" +
                    "\t\t\t  If call the split utility, dest should specify a folder \n" +
                    "\t\t\twhere split files will be saved.\n" +
                    "\t\t\tIf this folder doesn't exist, one will be created.");


                Print2Console("\t-export_delimited:\tExport Tab Delimited Records function"
                    , bSilent);


                Console.WriteLine("\t-D or -delimiter:\tSet the delimiter.  \n\t\t" +
                 "[format]delimiter1,[delimiter2],[delimiter3] \n\t\t" +
                    "[options: |t = tab, [character]");

                Print2Console("\t-normalize:\tSets the normalization options when exporting tab delimited data.  This is turn off by default"

                    , bSilent);

                Print2Console("\t-rules:\tRules file for the MARC Validator or Linked Data Tool or export_delimited (depending on context).", bSilent);

                Print2Console("\t-view:\tView the specified source file.  Default, 2K will be printed.", bSilent);

                Print2Console("\t-buffer:\tAmount of data to be viewed.  This is an optional Parameter.", bSilent);

                Print2Console("\t-pretty:\tWhen paired with the -view command, will always output data in mnemonic format if data is MARC", bSilent);

                Print2Console("\t-fieldcount:\tGenerate Field Count Report [optional value [(default)tab|xml|html]", bSilent);
                   

                Print2Console("\t-mxslt:\tPath to the MARCXML XSLT file.", bSilent);

                Print2Console("\t-xslt:\tPath to the XML XSLT file.", bSilent);

                Print2Console("\t-batch:\tSpecifies Batch Processing Mode", bSilent);

                Print2Console("\t-encoding:\tSpecifies the file encoding when translating to UTF8 or XML.  Must be a windows codepage",bSilent);

                Print2Console("\t-character:\tSpecifies character conversion mode.", bSilent);

                Print2Console("\t-break:\tSpecifies MarcBreaker algorithm", bSilent);

                Print2Console("\t-make:\tSpecifies MarcMaker algorithm", bSilent);

                Print2Console("\t-marcxml:\tSpecifies MARCXML algorithm", bSilent);

                Print2Console("\t-xmlmarc:\tSpecifies the MARCXML to MARC algorithm", bSilent);

                Print2Console("\t-marc2json:\tSpecifies the MARC 2 JSON algorithm", bSilent);

                Print2Console("\t-json2marc:\tSpecifies the JSON 2 MARC algorithm", bSilent);
                    

                Print2Console("\t-xml2json:\tSpecifies the XML to JSON algorithm", bSilent);

                Print2Console("\t-marctoxml:\tSpecifies MARC to XML algorithm", bSilent);

                Print2Console("\t-xmltomarc:\tSpecifies XML to MARC algorithm", bSilent);

                Print2Console("\t-xml:\tSpecifies the XML to XML algorithm", bSilent);

                Print2Console("\t-validate:\tSpecifies the MARCValidator algorithm.  If -rules options is present, validation validates against rules.  Without, it validates structure", bSilent);

                Print2Console("\t-dups?: \tWill report if duplicate records are likely.", bSilent);


                Print2Console("\t-clean:\tIf present with the -validate option, the program will clean invalid records from the file.  If not set, the program will just return structure errors.", bSilent);


                Print2Console("\t-task:\tPath of a task file to run.  Must have a -s and -d values defined.  -silent is optional", bSilent);

                Print2Console("\t-silent:\tRemoves all dialogs when running tasks.", bSilent);

                Print2Console("\t-join:\tSpecifies join MARC File algorithm", bSilent);


                Print2Console("\t\t-filter: sets file extension if using recurisve process", bSilent);


                Print2Console("\t\t-recursive: process data in all subdirectors", bSilent);

                Print2Console("\t-split:\tSpecifies split MARC File algorithm", bSilent);

                Print2Console("\t-records:\tSpecifies number of records per file [used with split command].", bSilent);

                Print2Console("\t-raw:\t[Optional] Turns of mnemonic processing (returns raw data)", bSilent);

                Print2Console("\t-utf8:\t[Optional] Turns on UTF-8 processing", bSilent);

                Print2Console("\t-marc8:\t[Optional] Turns on MARC-8 processing", bSilent);

                Console.WriteLine("\t-pd:\t[Optional] When a Malformed record is encountered, it will modify the process from a stop process to one where an error is simply noted and a stub note is added to the result file.");

                Console.WriteLine("\t-bibframe:\tSpecifies the current bibframe transformation.  Currently, bibframe2.\n" +
                    "\t\tExample: >>cmarcedit.exe -s [yourfile] -d [output file] -bibframe -idfield 001 -baseuri http://www.example.com \n-output rdfxml");

                Console.WriteLine("\t-idfield:\t[Optional] Pairs with the bibframe conversion, sets the id field.  Defaults to 001.  Can be a field and subfield combination: i.e.: 035$a");

                Print2Console("\t-baseuri:\t[Optional] Pairs with the bibframe conversion, sets the base uri.  Defaults to example.com", bSilent);

                Print2Console("\t-output:\t[Optional] Pairs with the bibframe conversion, sets schema output. Valid values: rdfxml", bSilent);

                Print2Console("\t-collections:\tPrint out all Linked Data Collections currently profiled.", bSilent);

                Console.WriteLine("\t-buildlinks:\tSpecifies the Semantic Linking algorithm\nThis function needs to be paired with the -options parameter");

                Console.WriteLine("\t-options\tSpecifies linking options to use: example: lcid,viaf:lc,oclcworkid:001,autodetect,3xx" +
                    "\t\tlcid: autodetects main entry\n" +
                    "\t\tautodetect: autodetects subjects and links to know values\n" +
                    "\t\toclcworkid: inserts link to oclc work id if present\n" +
                    "\t\t3xx: autodetects values in 3xx fields and links to known values\n" +
                    "\t\tlimit: limits values to specific defined collections.  Example: limit:mesh (limits to just mesh headings" +
                    "\t\trules: path to the linked data rules file." +
                    "\t\tviaf: linking 1xx/7xx using viaf.  Specify index after colon. If no index is provided, lc is assumed.\n" +
                    "\t\t\tVIAF Index Values:\n" +
                    "\t\t\tall -- all of viaf\n" +
                    "\t\t\tnla -- Australia's national index\n" +
                    "\t\t\tvlacc -- Belgium's Flemish file\n" +
                    "\t\t\tlac -- Canadian national file\n" +
                    "\t\t\tbnc -- Catalunya\n" +
                    "\t\t\tnsk -- Croatia\n" +
                    "\t\t\tnkc -- Czech.\n" +
                    "\t\t\tdbc -- Denmark (dbc)\n" +
                    "\t\t\tegaxa -- Egypt\n" +
                    "\t\t\tbnf -- France (BNF) \n" +
                    "\t\t\tsudoc -- France (SUDOC)\n" +
                    "\t\t\tdnb -- Germany\n" +
                    "\t\t\tjpg -- Getty (ULAN)\n" +
                    "\t\t\tbnc+bne -- Hispanica\n" +
                    "\t\t\tnszl -- Hungary\n" +
                    "\t\t\tisni -- ISNI\n" +
                    "\t\t\tndl -- Japan (NDL) \n" +
                    "\t\t\tnli -- Israel \n" +
                    "\t\t\ticcu -- Italy \n" +
                    "\t\t\tLNB -- Latvia \n" +
                    "\t\t\tLNL -- Lebannon \n" +
                    "\t\t\tlc -- LC (NACO)\n" +
                    "\t\t\tnta -- Netherlands\n" +
                    "\t\t\tbibsys -- Norway\n" +
                    "\t\t\tperseus -- Perseus\n" +
                    "\t\t\tnlp -- Polish National Library\n" +
                    "\t\t\tnukat -- Poland (Nukat)\n" +
                    "\t\t\tptbnp -- Portugal\n" +
                    "\t\t\tnlb -- Singapore\n" +
                    "\t\t\tbne -- Spain\n" +
                    "\t\t\tselibr -- Sweden\n" +
                    "\t\t\tswnl -- Swiss National Library\n" +
                    "\t\t\tsrp -- Syriac\n" +
                    "\t\t\trero -- Swiss RERO\n" +
                    "\t\t\trsl -- Russian \n" +
                    "\t\t\tbav -- Vatican\n" +
                    "\t\t\twkp -- Wikipedia\n"); 

                Print2Console("\t-help:\tReturns usage information", bSilent);
                return;
            }

            #region Processing
            
            // Every operation runs inside this try, so an exception from the engine or file I/O is
            // printed rather than ending the process with an unhandled error.
            try
            {
                Print2Console("Beginning Process...", bSilent);
                //Actual Processing....
                if (sBreakType == "break")
                {
                    #region MarcBreaker
                    // Per-operation help is checked after sBreakType is known. These returns
                    // happen before any file is touched.
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -break\n" +
                            "\t-s: Required: File to break\n" +
                            "\t-d: Destination File\n" +
                            "\t-raw|-utf8|-marc8: [Optional] -- sets character encoding\n" +
                            "\t-batch: [Optional] -- sets batch option\n" +
                            "\t-pd: [Optional] -- stops process on marc error", bSilent);

                        return;
                    }
                    //Start the clock
                    dtStart = System.DateTime.Now;





                    // Batch results count generated files and are judged by iRecord > 0.
                    // Single-file results are judged by iCode instead.
                    if (bBatch)
                    {
                        iRecord = objCMAPI.BatchProcess(ref sSource, ref sDest,
                            mengine60.mengine60.BATCH_FUNCTIONS.BATCH_2MRK, out iCode, false, "");

                        //stop the clock...
                        dtEnd = System.DateTime.Now;
                        if (iRecord > 0)
                        {

                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);


                            if (objCMAPI.COMOutput != "")
                            {
                                Print2Console(objCMAPI.COMOutput, bSilent);
                            }

                            Print2Console(iRecord.ToString() +
                            " files have been generated in " + tsTotal.TotalSeconds.ToString("0.000000")
                                + " seconds." , bSilent);
                        }
                        else
                        {
                            Print2Console("An error occurred during the batch process.\nError Number: " + iCode.ToString(), bSilent);
                            Print2Console("You can use the -pd switch to force output of malformed data", bSilent);
                        }
                    }
                    else
                    {
                        // Translates the switch value into the mode ReadMarc expects: -marc8 (3)
                        // becomes 5, -utf8 (4) stays 4, and everything else, -raw included,
                        // becomes 1.
                        if (iRecord == 3)
                        {
                            iRecord = 5;
                        }
                        else if (iRecord == 4)
                        {
                            iRecord = 4;
                        }
                        else
                        {
                            iRecord = 1;
                        }

                        // A custom encoding is applied only in -utf8 mode, and only when -encoding
                        // names something other than marc8. An unknown name makes GetEncoding
                        // throw, and the run stops.
                        if (iRecord == 4 && sEncoding != "marc8")
                        {
                            try
                            {
                                System.Text.Encoding enc = System.Text.Encoding.GetEncoding(sEncoding);
                                objCMAPI.UserDefined_Encoding = enc;
                            }
                            catch
                            {
                                Print2Console("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping", bSilent);
                                return;
                            }
                        }
                            

                        // From here on, iRecord holds the record count returned by the engine, not
                        // the mode.
                        iRecord = objCMAPI.ReadMarc(ref sSource, ref sDest, out iCode, iRecord);


                        //stop the clock...
                        dtEnd = System.DateTime.Now;

                        // Error reporting takes priority over the count. A run with iCode > 0
                        // prints no count even when records were written.
                        if (iCode > 0)
                        {
                            Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                            Print2Console("You can use the -pd switch to force output of malformed data", bSilent);
                        }
                        else
                        {
                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);

                            if (objCMAPI.COMOutput != "")
                            {
                                Print2Console(objCMAPI.COMOutput, bSilent);
                            }

                            if (iRecord > 0)
                            {
                                Print2Console(iRecord.ToString() +
                                " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                                    + " seconds.", bSilent);

                            }
                            else
                            {
                                Print2Console("An error has occurred while processing your file.\nYou can use the -pd switch to force output of malformed data", bSilent);
                            }

                            
                        }
                    }

                    #endregion
                }
                else if (sBreakType == "marcxml")
                {
                    #region MARCXML
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -marcxml\n" +
                            "\t-s: Required: File to break\n" +
                            "\t-d: Destination File\n" +
                            "\t-raw|-utf8|-marc8: [Optional] -- sets character encoding\n" +
                            "\t-batch: [Optional] -- sets batch option\n" +
                            "\t-pd: [Optional] -- stops process on marc error",
                                                    bSilent);

                        return;
                    }
                    //Start the clock
                    dtStart = System.DateTime.Now;
                    if (bBatch)
                    {
                        // Unlike -break, MARCXML applies -encoding regardless of -utf8/-marc8 and
                        // in batch mode as well.
                        if (sEncoding != "marc8")
                        {
                            try
                            {
                                System.Text.Encoding enc = System.Text.Encoding.GetEncoding(sEncoding);
                                objCMAPI.UserDefined_Encoding = enc;
                            }
                            catch
                            {
                                Print2Console("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping", bSilent);
                                return;
                            }
                        }
                        iRecord = objCMAPI.BatchProcess(ref sSource, ref sDest,
                        mengine60.mengine60.BATCH_FUNCTIONS.BATCH_2XML, out iCode, false, "");

                        //stop the clock...
                        dtEnd = System.DateTime.Now;
                        if (iRecord > 0)
                        {

                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);

                            Print2Console(iRecord.ToString() +
                            " files have been generated in " + tsTotal.TotalSeconds.ToString("0.000000")
                                + " seconds.", bSilent);


                        }
                        else
                        {
                            Print2Console("An error occurred during the batch process.\nError Number: " + iCode.ToString(), bSilent);
                        }
                    }
                    else
                    {
                        //Set this up to operate on MARCXML properly...

                        if (sEncoding != "marc8")
                        {
                            try
                            {
                                System.Text.Encoding enc = System.Text.Encoding.GetEncoding(sEncoding);
                                objCMAPI.UserDefined_Encoding = enc;
                            }
                            catch
                            {
                                Print2Console("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping", bSilent);
                                return;
                            }
                        }



                        string sTempFile = "";




                        // MARCXML conversion needs binary MARC. Mnemonic input is compiled into a
                        // temp MARC file first, and that temp file becomes the source.
                        if (!IsMARC(sSource))
                        {
                            sTempFile = System.IO.Path.GetTempFileName();
                            // The count returned here is discarded; iRecord is overwritten by
                            // ReadMARCXML below.
                            iRecord = objCMAPI.ReadMnemonic(ref sSource, ref sTempFile, out iCode);
                            if (iCode != 0)
                            {
                                Print2Console("An error occurred while processing mnemonic file. Error number: " + iCode.ToString(), bSilent);

                                if (!String.IsNullOrEmpty(sTempFile))
                                {
                                    try
                                    {
                                        System.IO.File.Delete(sTempFile);
                                    }
                                    catch
                                    {

                                    }
                                }
                                return;
                            }
                            else
                            {
                                // The temp path replaces sSource so the rest of the branch works
                                // on the compiled MARC. The user's file is never passed to
                                // ReadMARCXML in this case.
                                iCode = 0;
                                sSource = sTempFile;
                            }
                        }
                        // The temp file is deleted only after this call has finished reading it.
                        iRecord = objCMAPI.ReadMARCXML(ref sSource, ref sDest, true, out iCode);


                        if (!String.IsNullOrEmpty(sTempFile))
                        {
                            try
                            {
                                System.IO.File.Delete(sTempFile);
                            }
                            catch
                            {

                            }
                        }

                        //stop the clock...
                        dtEnd = System.DateTime.Now;
                        // Success is judged on ReadMARCXML's iCode alone; the earlier compile step
                        // already returned on failure.
                        if (iCode > 0)
                        {
                            Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                        }
                        else
                        {
                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);

                            if (objCMAPI.COMOutput != "")
                            {
                                Print2Console(objCMAPI.COMOutput, bSilent);
                            }

                            Print2Console(iRecord.ToString() +
                            " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                                + " seconds.", bSilent);

                        }
                    }
                    #endregion
                }
                else if (sBreakType == "xmlmarc")
                {
                    #region MARCXML TO MARC
                    if (bHelp)
                    {
                          Print2Console("Usage: cmarcedit.exe -xmlmarc\n" +
                            "\t-s: Required: File to break\n" +
                            "\t-d: Destination File\n" +
                            "\t-xslt: XSLT path of transformation\n" +
                            "\t-raw|-utf8|-marc8: [Optional] -- sets character encoding\n" +
                            "\t-batch: [Optional] -- sets batch option\n" +
                            "\t-pd: [Optional] -- stops process on marc error", bSilent);

                        return;
                    }
                    //Start the clock
                    dtStart = System.DateTime.Now;
                    if (bBatch)
                    {
                        iRecord = objCMAPI.BatchProcess(ref sSource, ref sDest, ref sXSLT,
                        mengine60.mengine60.BATCH_FUNCTIONS.BATCH_2MARC, out iCode, false, "");

                        //stop the clock...
                        dtEnd = System.DateTime.Now;
                        if (iRecord > 0)
                        {

                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);

                            Print2Console(iRecord.ToString() +
                             " files have been generated in " + tsTotal.TotalSeconds.ToString("0.000000")
                                 + " seconds.", bSilent);

                        }
                        else
                        {
                            Print2Console("An error occurred during the batch process.\nError Number: " + iCode.ToString(), bSilent);
                        }
                    }
                    else
                    {
                        //Set this up to operate on MARCXML properly...
                        if (iRecord == 3)
                        {
                            iRecord = 3;
                        }
                        else if (iRecord == 4)
                        {
                            iRecord = 2;
                        }
                        else
                        {
                            iRecord = 1;
                        }
                        // Modes for ReadMARCXMLtoMARC: -marc8 (3) stays 3, -utf8 (4) becomes 2,
                        // everything else becomes 1. This differs from the -break mapping, so the
                        // two cannot share code unchanged.
                        iRecord = objCMAPI.ReadMARCXMLtoMARC(ref sSource, ref sDest, ref sXSLT, false,
                            out iCode, iRecord);

                        //stop the clock...
                        dtEnd = System.DateTime.Now;
                        if (iCode > 0)
                        {
                            Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                        }
                        else
                        {
                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);

                            if (objCMAPI.COMOutput != "")
                            {
                                Print2Console(objCMAPI.COMOutput, bSilent);
                            }

                            Print2Console(iRecord.ToString() +
                           " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                               + " seconds.", bSilent);

                        }
                    }
                    #endregion
                }
                else if (sBreakType == "xml")
                {
                    #region XML PROCESSING
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -xml\n" +
                            "\t-s: Required: File to break\n" +
                            "\t-d: Destination File\n" +
                            "\t-xslt: Path to xslt translation\n" +
                            "\t-pd: [Optional] -- stops process on marc error", bSilent);
                        return;
                    }
                    //Start the clock
                    dtStart = System.DateTime.Now;

                    iRecord = objCMAPI.ReadXMLtoXML(ref sSource, ref sDest, ref sXSLT,
                        out iCode);

                    //stop the clock...
                    dtEnd = System.DateTime.Now;
                    if (iCode > 0)
                    {
                        Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                    }
                    else
                    {
                        //Diff the time...
                        tsTotal = dtEnd.Subtract(dtStart);

                        Print2Console(iRecord.ToString() +
                          " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                              + " seconds.", bSilent);

                    }
                    #endregion
                }
                else if (sBreakType == "marctoxml")
                {
                    #region MARC to XML
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -marctoxml\n" +
                            "\t-s: Required: File to break\n" +
                            "\t-d: Destination File\n" +
                            "\t-mxslt: [Optional] Path to translation from mnemonic MARCXML to mnemonic\n" +
                            "\t-raw|-utf8|-marc8: [Optional] -- sets character encoding\n" +
                            "\t-batch: [Optional] -- sets batch option\n" +
                            "\t-pd: [Optional] -- stops process on marc error", bSilent);
                        return;
                    }
                    dtStart = System.DateTime.Now;


                    // Same mode table as -xmlmarc: 3 stays 3, 4 becomes 2, otherwise 1. Only
                    // -encoding affects the batch branch below, because the batch calls pass no
                    // mode.
                    if (iRecord == 3)
                    {
                        iRecord = 3;
                    }
                    else if (iRecord == 4)
                    {
                        iRecord = 2;
                    }
                    else
                    {
                        iRecord = 1;
                    }

                    if (sEncoding != "marc8")
                    {
                        try
                        {
                            System.Text.Encoding enc = System.Text.Encoding.GetEncoding(sEncoding);
                            objCMAPI.UserDefined_Encoding = enc;
                        }
                        catch
                        {
                            Print2Console("Provided encoding: " + sEncoding + " is not valid.  Valid codepages are found in the Windows Knowledge-Base...stopping", bSilent);
                            return;
                        }
                    }


                    // Batch -marctoxml works on a directory. -s is the folder and -d is the
                    // extension filter, not a destination.
                    if (bBatch)
                    {

                        // iRecord becomes a running total of records across all files.
                        iRecord = 0;

                        if (!System.IO.Directory.Exists(sSource))
                        {
                            iRecord = -1;
                        }

                        string sSeparator = System.IO.Path.DirectorySeparatorChar.ToString();

                        try
                        {
                            // The separator is appended so that the "processed_files" subfolder
                            // and output names can be built by plain concatenation.
                            if (!sSource.EndsWith(sSeparator))
                            {
                                sSource = sSource + sSeparator;
                            }
                            // Output goes to <source>/processed_files. CreateDirectory does
                            // nothing when the folder already exists, so reruns reuse it.
                            System.IO.Directory.CreateDirectory(sSource + "processed_files");
                        }
                        catch (System.Exception e)
                        {
                            iRecord = -1;
                            Print2Console(e.ToString(), bSilent);
                            return;
                        }

                        // An empty -d splits into a single empty entry, which the test below
                        // treats as "take every file".
                        string[] sExts = sDest.Split(";".ToCharArray());
                        string[] sFiles = System.IO.Directory.GetFiles(sSource);
                        string sInFile = "";
                        string sOutFile = "";


                        foreach (string sFile in sFiles)
                        {
                            sInFile = "";
                            // Only the top-level files of the folder are listed; subfolders,
                            // processed_files included, are not scanned.
                            if (sExts.Length == 1 && sExts[0] == "")
                            {
                                sInFile = sFile;
                            }

                            if (sInFile.Length == 0)
                            {
                                foreach (string sIn in sExts)
                                {
                                    // Extension matching ignores case and is a plain suffix test.
                                    // For example, a filter of "mrc" also matches "x.newmrc".
                                    if (sFile.ToLower().EndsWith(sIn.ToLower()))
                                    {
                                        sInFile = sFile;
                                        break;
                                    }
                                }
                            }

                            if (sInFile != "")
                            {
                                // Each output keeps the input's base name with ".xml". Two inputs
                                // that differ only by extension write the same output file.
                                sOutFile = sSource + "processed_files" + sSeparator
                                     + System.IO.Path.GetFileNameWithoutExtension(sFile) + ".xml";

                                // iCode is overwritten on every file, so the error check after the
                                // loop reflects only the last file processed.
                                iRecord += objCMAPI.ReadMARCtoXML(ref sInFile, ref sOutFile, ref sXSLT, false,
                                    out iCode);
                            }
                        }

                    }
                    else
                    {
                        iRecord = objCMAPI.ReadMARCtoXML(ref sSource, ref sDest, ref sXSLT, false,
                            out iCode);
                    }

                    //stop the clock...
                    dtEnd = System.DateTime.Now;
                    // In batch mode a failure on an earlier file is not reported here unless the
                    // last file also failed.
                    if (iCode > 0)
                    {
                        Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                    }
                    else
                    {
                        //Diff the time...
                        tsTotal = dtEnd.Subtract(dtStart);

                        Print2Console(iRecord.ToString() +
                      " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                          + " seconds.", bSilent);

                    }
                    #endregion
                }
                else if (sBreakType == "xmltomarc")
                {
                    #region XML TO MARC
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -xmltomarc\n" +
                            "\t-s: Required: File to break\n" +
                            "\t-d: Destination File\n" +
                            "\t-mxslt: Path to MARCXML to mnemonic transformation\n" +
                            "\t-xslt: Path from XML to MARCXML\n" +
                            "\t-raw|-utf8|-marc8: [Optional] -- sets character encoding\n" +
                            "\t-batch: [Optional] -- sets batch option\n" +
                            "\t-pd: [Optional] -- stops process on marc error"
                            , bSilent);
                        return;
                    }


                    string sInFile = "";

                    dtStart = System.DateTime.Now;

                    if (iRecord == 3)
                    {
                        iRecord = 3;
                    }
                    else if (iRecord == 4)
                    {
                        iRecord = 2;
                    }
                    else
                    {
                        iRecord = 1;
                    }

                    if (bBatch)
                    {
                        // The mode must be saved before iRecord is reset to 0 for counting; every
                        // ReadXMLtoMARC call in the loop needs it.
                        int iMode = iRecord;
                        iRecord = 0;
                        string[] exts = sDest.Split(";".ToCharArray());
                        string[] sFiles;
                        string sFile;

                        // iCode starts at 0 so an empty folder, or one with no matching files,
                        // reports success with zero records.
                        iCode = 0;

                        if (!System.IO.Directory.Exists(sSource))
                        {
                            iRecord = -1;
                            return;
                        }

                        string sSeparator = System.IO.Path.DirectorySeparatorChar.ToString();

                        try
                        {
                            if (!sSource.EndsWith(sSeparator))
                            {
                                sSource = sSource + sSeparator;
                            }
                            System.IO.Directory.CreateDirectory(sSource + "processed_files");
                        }
                        catch (System.Exception e)
                        {
                            iRecord = -1;
                            Print2Console(e.ToString(), bSilent);

                            return;
                        }

                        // Top-level files only, the same matching rules as batch -marctoxml, and
                        // outputs go to processed_files with ".mrc".
                        sFiles = System.IO.Directory.GetFiles(sSource);
                        foreach (string f in sFiles)
                        {
                            sInFile = "";
                            if (exts.Length == 1 && exts[0] == "")
                            {
                                sInFile = f;
                            }

                            if (sInFile.Length == 0)
                            {
                                foreach (string s in exts)
                                {
                                    if (f.ToLower().EndsWith(s.ToLower()))
                                    {
                                        sInFile = f;
                                        break;
                                    }
                                }
                            }

                            if (sInFile != "")
                            {
                                sFile = sSource + "processed_files" + sSeparator
                                    + System.IO.Path.GetFileNameWithoutExtension(f) + ".mrc";

                                // Both stylesheets are passed through: sMXSLT for MARCXML to
                                // mnemonic, sXSLT for XML to MARCXML.
                                iRecord += objCMAPI.ReadXMLtoMARC(ref sInFile, ref sFile,
                                    ref sMXSLT, ref sXSLT, false, out iCode, iMode);
                            }
                        }
                    }
                    else
                    {
                        iRecord = objCMAPI.ReadXMLtoMARC(ref sSource, ref sDest,
                            ref sMXSLT, ref sXSLT, false, out iCode,
                             iRecord);
                    }

                    //stop the clock...
                    dtEnd = System.DateTime.Now;
                    if (iCode > 0)
                    {
                        Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                    }
                    else
                    {
                        //Diff the time...
                        tsTotal = dtEnd.Subtract(dtStart);

                        Print2Console(iRecord.ToString() +
                     " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                         + " seconds.", bSilent);

                    }
                    #endregion
                }
                else if (sBreakType == "make")
                {
                    #region MarcMaker
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -make\n" +
                            "\t-s: Required: Source File\n" +
                            "\t-d: Destination File\n" +
                            "\t-raw|-utf8|-marc8: [Optional] -- sets character encoding\n" +
                            "\t-batch: [Optional] -- sets batch option\n" +
                            "\t-pd: [Optional] -- stops process on marc error"
                            , bSilent);
                        return;
                    }
                    dtStart = System.DateTime.Now;

                    if (bBatch)
                    {
                        iRecord = objCMAPI.BatchProcess(ref sSource, ref sDest,
                                mengine60.mengine60.BATCH_FUNCTIONS.BATCH_2MARC, out iCode, false, "");

                        //stop the clock...
                        dtEnd = System.DateTime.Now;
                        if (iRecord > 0)
                        {
                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);

                            Print2Console(iRecord.ToString() +
                         " files have been generated in " + tsTotal.TotalSeconds.ToString("0.000000")
                             + " seconds.", bSilent);

                        }
                        else
                        {
                            Print2Console("An error occurred during the batch process.\nError Number: " + iCode.ToString(), bSilent);
                        }
                    }
                    else
                    {
                        // Same mode table as -xmlmarc for ReadMnemonic: -marc8 stays 3, -utf8
                        // becomes 2, otherwise 1.
                        if (iRecord == 3)
                        {
                            iRecord = 3;
                        }
                        else if (iRecord == 4)
                        {
                            iRecord = 2;
                        }
                        else
                        {
                            iRecord = 1;
                        }

                        iRecord = objCMAPI.ReadMnemonic(ref sSource, ref sDest, out iCode,
                          iRecord);

                        //stop the clock...
                        dtEnd = System.DateTime.Now;
                        if (iCode > 0)
                        {
                            Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                        }
                        else
                        {
                            //Diff the time...
                            tsTotal = dtEnd.Subtract(dtStart);

                            Print2Console(iRecord.ToString() +
                        " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                            + " seconds.", bSilent);

                        }
                    }
                    #endregion
                }
                else if (sBreakType == "xml2json")
                {
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -xml2json\n" +
                            "\t-s: Required: Source file\n" +
                            "\t-d: Required: Destination file",
                            bSilent);

                        return;
                    }

                    dtStart = System.DateTime.Now;

                    objCMAPI.ReadXMLtoJSON(ref sSource, ref sDest, out iCode);

                    //stop the clock...
                    dtEnd = System.DateTime.Now;
                    if (iCode != 0)
                    {
                        Print2Console("An error occurred during the process.\nError Number: " + iCode.ToString(), bSilent);
                    }
                    else
                    {
                        //Diff the time...
                        tsTotal = dtEnd.Subtract(dtStart);

                        Print2Console("Records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                              + " seconds.", bSilent);

                    }

                }
                else if (sBreakType == "json2marc")
                {
                    #region JSON2MARC
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -json2marc\n" +
                            "\t-s: Required: Source File\n" +
                            "\t-d: Destination File\n" +
                            "\t-pd: [Optional] -- stops process on marc error", bSilent);

                        return;
                    }
                    dtStart = System.DateTime.Now;
                    iRecord = objCMAPI.ReadJSONtoMARC(ref sSource, ref sDest,
                                    out iCode);
                    dtEnd = System.DateTime.Now;
                    if (iCode > 0)
                    {
                        Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                    }
                    else
                    {
                        //Diff the time...
                        tsTotal = dtEnd.Subtract(dtStart);

                        Print2Console(iRecord.ToString() +
                       " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                           + " seconds.", bSilent);

                    }
                    #endregion
                }
                else if (sBreakType == "marc2json")
                {
                    #region Marc2json
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -marc2json\n" +
                            "\t-s: Required: Source File\n" +
                            "\t-d: Destination File\n" +
                            "\t-pd: [Optional] -- stops process on marc error", bSilent);

                        return;
                    }
                    dtStart = System.DateTime.Now;
                    iRecord = objCMAPI.ReadMARCtoJSON(ref sSource, ref sDest,
                                    out iCode);
                    dtEnd = System.DateTime.Now;
                    if (iCode > 0)
                    {
                        Print2Console("An error occurred during the breaking process.\nError Number: " + iCode.ToString(), bSilent);
                    }
                    else
                    {
                        //Diff the time...
                        tsTotal = dtEnd.Subtract(dtStart);

                        Print2Console(iRecord.ToString() +
                      " records have been processed in " + tsTotal.TotalSeconds.ToString("0.000000")
                          + " seconds.", bSilent);

                    }
                    #endregion
                }
                else if (sBreakType == "split")
                {
                    #region MarcSplit
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -split\n" +
                            "\t-s: Required: Source File\n" +
                            "\t-d: Destination Directory\n", bSilent);

                        return;
                    }

                    dtStart = System.DateTime.Now;
                    Console.WriteLine("Source: " + sSource + "\nDest: " + sDest + "\nrecords: " + iRecords.ToString());
                    // -d is treated as a folder here, and iRecords sets how many records go into
                    // each output file.
                    iRecord = objCMAPI.Split_MARCFile(ref sSource, ref sDest, iRecords);

                    //stop the clock...
                    dtEnd = System.DateTime.Now;

                    //Diff the time...
                    tsTotal = dtEnd.Subtract(dtStart);

                    // The message prints the engine's return value plus one. For example, a return
                    // of 2 is reported as 3 files.
                    Print2Console((iRecord + 1).ToString() +
                    " files have been generated in " + tsTotal.TotalSeconds.ToString("0.000000")
                        + " seconds", bSilent);
                    #endregion
                }
                else if (sBreakType == "join")
                {
                    #region Join MarcFiles
                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -join\n" +
                            "\t-s: Required: Source File [Can be a file or directory]\n" +
                            "\t-d: Destination File\n" +
                            "\t-filter: [Optional] Extension to process if used in batch mode\n" +
                            "\t-recursive: [Optional] If a directory is in the source, this will join all subdirectory"
                            , bSilent);

                        return;
                    }
                    //Start the clock
                    dtStart = System.DateTime.Now;

                    // Recursive mode replaces the source with the file list that ProcessDirectory
                    // finds under it, filtered by the -filter/-ext extensions.
                    if (bRecursive)
                    {
                        sSource = helpers.ProcessDirectory(sSource, sExt.Split(";".ToCharArray()));
                    }

                    // Join_MARCFile receives a '|'-separated list. A ';'-separated -s (or a
                    // directory listing) is converted to that form here.
                    sSource = sSource.Replace(";", "|");

                    objCMAPI.Join_MARCFile(ref sSource, ref sDest);
                    //stop the clock...
                    dtEnd = System.DateTime.Now;

                    //Diff the time...
                    tsTotal = dtEnd.Subtract(dtStart);

                    Print2Console("Files have been joined in " + tsTotal.TotalSeconds.ToString("0.000000")
                        + " seconds", bSilent);
                    #endregion
                }
                else if (sBreakType == "task")
                {
                    #region Task

                    dtStart = System.DateTime.Now;

                    try
                    {
                        // The task file receives -s and -d directly. Task errors are printed here
                        // and do not reach the outer handler.
                        TaskClass.RunTask(sSource, sDest, sTask, false, null, false);
                    }
                    catch (System.Exception e)
                    {
                        Print2Console("Error processing Task.  Error Information:\n" + e.ToString(), bSilent);
                    }
                    #endregion
                }
                else if (sBreakType == "dups?")
                {
                    if (!System.IO.File.Exists(sSource))
                    {
                        Print2Console("Source File does not exist...Stopping.", bSilent);
                        return;
                    }

                    // The duplicate test is told whether to parse binary MARC or mnemonic text.
                    bool bMarc = IsMARC(sSource);
                    marcvalidator.Validator mv = new marcvalidator.Validator();
                    if (mv.Quick_Dup_Test(sSource, bMarc))
                    {
                        Console.WriteLine("This file likely has duplicate records. Duplicates determined by using the following criteria: " + mv.CONTROL_FIELDS + " as match points.");
                    }
                }
                else if (sBreakType == "marccount")
                {
                    #region MARCCOUNT

                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -s [source] -marccount", bSilent);
                        return;
                    }

                    if (!System.IO.File.Exists(sSource))
                    {
                        Print2Console("Source File does not exist...Stopping.", bSilent);
                        return;
                    }

                    // The conversion is run only for the record count it returns; the converted
                    // temp output is thrown away afterwards.
                    string sOut = System.IO.Path.GetTempFileName();
                    bool bFile = IsMARC(sSource);

                    int RecordCount = 0;
                    if (bFile)
                    {
                        // A new engine instance is used, so options set on objCMAPI by switches
                        // such as -pd do not apply to the count.
                        RecordCount = helpers.CreateMARCEngine().ReadMarc(ref sSource, ref sOut, out iCode);
                    }
                    else
                    {
                        RecordCount = helpers.CreateMARCEngine().ReadMnemonic(ref sSource, ref sOut, out iCode);
                    }


                    // Any negative return is printed as -1, giving callers a single failure value
                    // to test.
                    if (RecordCount > -1)
                    {
                        Print2Console(RecordCount.ToString(), bSilent);
                    }
                    else
                    {
                        Print2Console("-1", bSilent);
                    }

                    try
                    {
                        System.IO.File.Delete(sOut);
                    }
                    catch
                    {

                    }

                    #endregion
                }
                else if (sBreakType == "fieldcount")
                {
                    #region FIELDCOUNT

                    if (bHelp)
                    {
                        Print2Console("Usage: cmarcedit.exe -s [source] -d [dest] -fieldcount [tab|xml|html]", bSilent);
                        return;
                    }

                    if (!System.IO.File.Exists(sSource))
                    {
                        Print2Console("Source File does not exist...Stopping.", bSilent);
                        return;
                    }

                    String sTempFile = "";

                    // The field count report reads mnemonic text. Binary MARC is broken into a
                    // temp mnemonic file first, and that file replaces the source.
                    if (IsMARC(sSource))
                    {

                        mengine60.mengine60 api = helpers.CreateMARCEngine();
                        sTempFile = System.IO.Path.GetTempFileName();

                        // Only a negative count stops the run; a zero count still goes on to
                        // produce a report.
                        if (api.ReadMarc(ref sSource, ref sTempFile, out iCode) > -1)
                        {
                            sSource = sTempFile;
                        }
                        else
                        {
                            Print2Console("Error processing MARC file", bSilent);
                            Print2Console("ErrorCode: " + iCode.ToString(), bSilent);
                            return;
                        }
                    }



                   // tab is the default; any -fieldcount value other than xml or html falls
                   // through to it.
                   meedit60.meedit60.ReportType rType = meedit60.meedit60.ReportType.RT_TAB;


                    switch (sPrintType)
                    {
                        case ("xml"):
                            rType = meedit60.meedit60.ReportType.RT_XML;
                            break;
                        case ("html"):
                            rType = meedit60.meedit60.ReportType.RT_HTML;
                            break;
                    }

                    meedit60.meedit60 meCMAPI = new meedit60.meedit60("");

                    try
                    {
                        Print2Console(sSource, bSilent);
                        meCMAPI.GenerateFieldCountReport(sSource, sDest, rType);
                        Print2Console("Field Report Process has completed.", bSilent);
                        Print2Console("Report saved to: " + sDest, bSilent);

                        // The temp file is deleted only after a successful report; when the report
                        // throws, the catch below leaves it in place.
                        if (!string.IsNullOrEmpty(sTempFile))
                        {
                            if (File.Exists(sTempFile))
                            {
                                try
                                {
                                    File.Delete(sTempFile);
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        Print2Console("Field Report Process encountered an error", bSilent);
                        Print2Console("Error Information: \n" + e.ToString(), bSilent);
                    }
                    #endregion
                }
                else if (sBreakType == "validate")
                {
                    #region Validate


                    if (!System.IO.File.Exists(sSource))
                    {
                        Print2Console("Source File does not exist...Stopping.", bSilent);
                        return;
                    }


                    // -rules fills sMXSLT. A non-empty rules path must point to an existing file.
                    if (!string.IsNullOrEmpty(sMXSLT) && !File.Exists(sMXSLT))
                    {
                        Print2Console("Rules file cannot be left blank....Stopping.", bSilent);
                        return;
                    }

                    // With a rules file, tags are validated against the rules and the report is
                    // copied to -d. Without one, only record structure is checked.
                    if (!String.IsNullOrEmpty(sMXSLT))
                    {

                        bool bFile = IsMARC(sSource);

                        marcvalidator.Validator cValidator = new marcvalidator.Validator();

                        int iOut = 0;
                        // Validate_Tags returns the path of its report. If that file is missing,
                        // nothing is copied and nothing is printed.
                        string sOutput = cValidator.Validate_Tags(sMXSLT, sSource, bFile, ref iOut);
                        if (System.IO.File.Exists(sOutput))
                        {
                            try
                            {
                                System.IO.File.Copy(sOutput, sDest, true);
                                Print2Console("Validation has been completed.  Report has been saved to: " + sDest, bSilent);
                                return;
                            }
                            catch
                            {
                                Print2Console("Validation could not be completed...stopping.", bSilent);
                                return;
                            }
                        }
                    }
                    else
                    {
                        if (IsMARC(sSource))
                        {

                            // CheckFile returns report paths: [0] is the report and, when -clean
                            // was given and produced output, [1] is the error file and [2] the
                            // cleaned file.
                            string[] sTest = new marcvalidator.Validator().CheckFile(sSource, bValidate);

                            Console.WriteLine(sTest.Length.ToString());

                            if (System.IO.File.Exists(sTest[0]))
                            {

                                // A three-element result is the only sign that cleaning took
                                // place.
                                if (sTest.Length == 3)
                                {
                                    Console.WriteLine("File has been cleaned." + Environment.NewLine +
                                        "Cleaned File: " + sTest[2] + Environment.NewLine +
                                        "Error File: " + sTest[1] + Environment.NewLine + Environment.NewLine);
                                }

                                StreamReader SR = new StreamReader(sTest[0], System.Text.Encoding.GetEncoding(1252), false);
                                Print2Console(SR.ReadToEnd(), bSilent);
                                SR.Close();
                            }
                        }
                        else
                        {
                            // Mnemonic files go through the mnemonic validator, which uses -clean
                            // the same way.
                            ReadMnemonicFile(sSource, bValidate, bSilent);
                        }
                    }
                    #endregion
                }
                else if (sBreakType == "character")
                {

                    Print2Console("in the right function", bSilent);
                    string sUsage = "Usage: cmarcedit.exe -character\n" +
                            "\t-s: Required: Source File [Can be a file or directory]\n" +
                            "\t-d: Required: Destination File[Can be a file or directory]\n" +
                            "\t-encoding [source encoding, dest encoding] (valid values: utf8,marc8, codepage)\n" +
                            "\t\t: *NOTE* if recursion is used, -s and -d must be directories\n" +
                            "\t-recursive: [Optional] If a directory is in the source, \n" +
                            "\t\t this will process all files in a directory with extension .mrc.\n" +
                            "\t\t Use -filter to process other extensions\n" +
                            "\t-filter: [Optional] semi-colon delimited list of file extensions\n" +
                            "\t\t to process.  [Example: -filter .out;.mrc]";


                    if (bHelp)
                    {
                        Print2Console(sUsage, bSilent);
                        return;
                    }

                    // Compared as plain strings, so the same file reached through two different
                    // spellings of its path is not caught.
                    if (sSource == sDest)
                    {
                        Print2Console("The Source file and Destination file cannot be identical.", bSilent);
                        return;
                    }

                    // In recursive mode both -s and -d must be directories. The destination folder
                    // is created when it is missing.
                    if (bRecursive)
                    {
                        if (!System.IO.Directory.Exists(sSource))
                        {
                            Console.Write("Specified Directory: " + sSource + " for batch process doesn't appear to exist");
                            return;
                        }

                        try
                        {
                            // Removes a plain file sitting at the destination path so that a
                            // directory of that name can be created. Any error, such as the path
                            // not existing, is ignored.
                            System.IO.File.Delete(sDest);
                        }
                        catch
                        {

                        }

                        // The trailing separator is added only when the folder is created here;
                        // the output path code below adds it again when needed.
                        if (!System.IO.Directory.Exists(sDest))
                        {
                            try
                            {
                                if (!sDest.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                {
                                    sDest = sDest + System.IO.Path.DirectorySeparatorChar.ToString();
                                }
                                Print2Console(sDest, bSilent);
                                System.IO.Directory.CreateDirectory(sDest);
                            }
                            catch (System.Exception e)
                            {
                                Print2Console("Unable to access/create directory: " + sDest + "...stopping", bSilent);

                                Print2Console(e.ToString(), bSilent);
                                return;
                            }
                        }

                    }
                    else
                    {
                        if (!System.IO.File.Exists(sSource))
                        {
                            Print2Console("Source File does not exist...Stopping.", bSilent);
                            return;
                        }
                    }

                    // Checked after the recursive step. An empty -d fails here in both modes.
                    if (string.IsNullOrEmpty(sDest))
                    {
                        Print2Console("Destintation File/Folder must be defined", bSilent);
                        return;
                    }

                    if (string.IsNullOrEmpty(sEncoding))
                    {
                        Print2Console(sUsage, bSilent);
                        return;
                    }

                    // -encoding must be a "source,destination" pair. The default "marc8" has no
                    // comma, so this mode always needs -encoding.
                    if (sEncoding.IndexOf(",") == -1)
                    {
                        Print2Console(sUsage, bSilent);
                        return;
                    }

                    // Only the first two entries are used; anything after a second comma is
                    // ignored.
                    string[] sEncodings = sEncoding.Split(",".ToCharArray());
                    string sIn = sEncodings[0].Trim();
                    string sOut = sEncodings[1].Trim();
                    int iOut = 0;
                    int iIn = 0;

                    // Encoding numbers: 0 means MARC-8 (also used for an empty value), 1 means
                    // UTF-8, and any other number is a codepage. A numeric 0 or 1 given by the
                    // user is therefore read as MARC-8 or UTF-8, not as a codepage.
                    if (sOut != "" && sOut.ToLower() != "marc8" && sOut.ToLower() != "utf8")
                    {
                        // A non-numeric value must have the form "<number> (<label>)" with one
                        // space before the parenthesis. For example, "850 (x)" keeps the text
                        // before index 4 minus one, which is "850".
                        if (helpers.IsNumeric(sOut, ""))
                        {
                            iOut = System.Convert.ToInt32(sOut);
                        }
                        else
                        {
                            //disect text...
                            sOut = sOut.Substring(0, sOut.IndexOf("(") - 1).Trim();
                            iOut = Convert.ToInt32(sOut);
                        }
                    }
                    else
                    {
                        // Only "utf8" maps to 1. "marc8" and an empty value both become 0.
                        switch (sOut.ToLower())
                        {
                            case "utf8":
                                iOut = 1;
                                break;
                            default:
                                iOut = 0;
                                break;
                        }
                    }

                    if (sIn != "" && sIn.ToLower() != "marc8" && sIn.ToLower() != "utf8")
                    {
                        if (helpers.IsNumeric(sIn, ""))
                        {
                            iIn = System.Convert.ToInt32(sIn);
                        }
                        else
                        {
                            //disect text...
                            sIn = sIn.Substring(0, sIn.IndexOf("(") - 1).Trim();
                            iIn = System.Convert.ToInt32(sIn);
                        }
                    }
                    else
                    {
                        switch (sIn.ToLower())
                        {
                            case "utf8":
                                iIn = 1;
                                break;
                            default:
                                iIn = 0;
                                break;
                        }
                    }

                    // The recursive listing is '|'-separated, which is why the split below uses
                    // '|'. A non-recursive -s is used as a single entry.
                    if (bRecursive)
                    {
                        sSource = helpers.ProcessDirectory(sSource, sExt.Split(";".ToCharArray()));
                    }

                    string[] sFiles = sSource.Split("|".ToCharArray());
                    // Without recursion every entry writes to the same -d file.
                    string thisfile = sDest;

                    foreach (string s in sFiles)
                    {
                        if (s.Trim().Length != 0)
                        {
                            // Recursive outputs keep each source file's name inside the
                            // destination folder. Files with the same name from different
                            // subfolders overwrite each other.
                            if (bRecursive)
                            {
                                thisfile = sDest;
                                if (!sDest.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                                {
                                    thisfile = sDest + System.IO.Path.DirectorySeparatorChar.ToString();
                                }
                                thisfile = thisfile + System.IO.Path.GetFileName(s);
                            }

                            Console.WriteLine("Starting to process " + s + "\nSaving to: " + thisfile);
                            // Each file is handled independently. A conversion error is printed
                            // inside ConvertEncoding and the loop continues with the next file.
                            ConvertEncoding(s, thisfile, iIn, iOut);
                            Print2Console("Completed processing file: " + s, bSilent);
                        }
                    }

                    Print2Console("\nProcess has been completed.", bSilent);

                }
                else if (sBreakType == "export_delimited")
                {
                    // Needs an existing -s and an existing -rules file. -rules names the field
                    // list to export, not validation rules.
                    bool bMARC = false;

                    if (!File.Exists(sSource))
                    {
                        Print2Console("Source file not defined.  Usage: cmarcedit.exe -s [file] -d [file] -rules [file]-export_delimited -D [delimiter options]", bSilent);
                        return;
                    }

                    if (!File.Exists(sMXSLT))
                    {
                        Print2Console("The rules file for exporting delimiter data must be defined.  Usage: cmarcedit.exe -s [file] -d [file] -rules [file]-export_delimited -D [delimiter options]", bSilent);
                        return;
                    }
                    bMARC = IsMARC(sSource);

                    string sTempFile = System.IO.Path.GetTempFileName();
                    // Index 0 is the field delimiter and index 1 is the normalization flag;
                    // indexes 2 and 3 take the second and third -D entries. Any slot without a
                    // matching -D entry stays null.
                    string[] sDelimOptions = new string[4];

                    //Scrub the delimiter independent of the format....
                    if (sDelimiter.IndexOf("tab") > -1)
                    {
                        // Any "tab" anywhere in the spec replaces the whole spec with the escaped
                        // form, which the loop below turns into a real tab character. Other
                        // entries given with "tab" are lost.
                        sDelimiter = "\\t";
                    }

                    // Only the first three comma entries are used; further ones are ignored by the
                    // switch.
                    string[] dels = sDelimiter.Split(",".ToCharArray());

                    // Blank entries become "," because a comma cannot be given literally; it would
                    // be taken as a separator.
                    for (int i = 0; i < dels.Length; i++)
                    {
                        if (dels[i] == "\\t")
                        {
                            dels[i] = "\t";
                        }
                        else if (dels[i].Trim().Length == 0)
                        {
                            dels[i] = ",";
                        }


                        switch (i)
                        {
                            case 0: sDelimOptions[0] = dels[i];
                                break;
                            case 1: sDelimOptions[2] = dels[i];
                                break;
                            case 2: sDelimOptions[3] = dels[i];
                                break;
                        }

                    }


                    string sExport = "";
                    string sTemp = "";
                    // Default comes from -normalize as "True"/"False". A #NORMAL:# line in the
                    // rules file overrides it with lowercase "true"/"false".
                    sDelimOptions[1] = bNormalize.ToString();


                    //Alright...file format has to be as follows:
                    //source datafile|[tab][parameters]

                    StreamReader SR = new StreamReader(sMXSLT, System.Text.Encoding.UTF8);
                    String sRead = "";

                    while (SR.Peek() > -1)
                    {
                        sRead = SR.ReadLine();
                        // A #NORMAL:# line sets normalization. Only the exact text "true" after
                        // the marker turns it on; anything else turns it off.
                        if (sRead.IndexOf("#NORMAL:#") > -1)
                        {
                            //we've got parameters....
                            sRead = sRead.Replace("#NORMAL:#", "").Trim();
                            if (sRead == "true")
                            {
                                sDelimOptions[1] = "true";
                            }
                            else
                            {
                                sDelimOptions[1] = "false";
                            }
                        }
                        else if (sRead.Trim().Length > 0)
                        {
                            sTemp = sRead;
                            // "LDR" is rewritten to tag "000" so the leader is addressed like a
                            // numbered field.
                            if (sTemp.StartsWith("LDR"))
                            {
                                sTemp = "000" + sTemp.Substring(3);
                            }
                            // Field specs are joined with commas. For example, rule lines "LDR"
                            // and "245$a" give "000,245$a" once the trailing comma is removed.
                            sExport = sExport + sTemp + ",";
                        }
                    }

                    SR.Close();

                    //strip last comma..
                    if (sExport.Length > 0)
                    {
                        sExport = sExport.Substring(0, sExport.Length - 1);
                    }

                    // The return code is stored but not checked; the completion message is printed
                    // either way.
                    iCode = objCMAPI.Delimited_Output(ref sSource, ref sDest, ref sExport, bMARC, ref sDelimOptions, true);
                    Print2Console("Items have been outputted to: " + sDest, bSilent);

                }
                else if (sBreakType == "view")
                {
                    #region ViewData
                    bool bDelete = false;
                    if (!System.IO.File.Exists(sSource))
                    {
                        Print2Console("Source file not defined.  Usage: cmarcedit.exe -s [file] -view [optional: -buffer all|#]"
                            , bSilent);
                        return;
                    }

                    // With -pretty, binary MARC is shown as mnemonic text by breaking it into a
                    // temp file first.
                    if ((bPretty) && (IsMARC(sSource)))
                    {
                        string sResult = System.IO.Path.GetTempFileName();
                        mengine60.mengine60 objCMemAPI = helpers.CreateMARCEngine();

                        int iError = 0;
                        int iRecs = objCMemAPI.ReadMarc(ref sSource, ref sResult, out iError);

                        bDelete = true;


                        if (iRecs > 0)
                        {
                            sSource = sResult;
                        }

                    }

                    //Set the default buffer
                    if (!helpers.IsNumeric(sXSLT, "") && sXSLT.ToLower() != "all")
                    {
                        // Any buffer value that is not a number and not "all" falls back to 2000
                        // characters.
                        sXSLT = "2000";
                    }

                    // This reads at most iAmount characters. The 1252 decoding matches IsMARC, so
                    // MARC control bytes appear as single characters.
                    if ((sXSLT.Trim().Length > 0) && (helpers.IsNumeric(sXSLT, "")))
                    {
                        int iAmount = Convert.ToInt32(sXSLT);

                        //Only read in the specified amount of data...
                        System.IO.StreamReader sRead =
                            new StreamReader(sSource, System.Text.Encoding.GetEncoding(1252), false);

                        // A negative amount would make this array allocation throw.
                        char[] cView = new char[iAmount];

                        int iRead = sRead.ReadBlock(cView, 0, cView.Length);

                        // ReadBlock may return fewer characters than requested at the end of a
                        // short file; only the characters actually read are printed.
                        Print2Console(new string(cView, 0, iRead), bSilent);

                        sRead.Close();
                    }
                    else if (sXSLT.ToLower() == "all")
                    {
                        System.IO.StreamReader sRead =
                           new StreamReader(sSource, System.Text.Encoding.GetEncoding(1252), false);

                        Print2Console(sRead.ReadToEnd(), bSilent);

                        sRead.Close();
                    }

                    if (bPretty)
                    {
                        if (bDelete)
                        {
                            try
                            {
                                System.IO.File.Delete(sSource);
                            }
                            catch
                            {

                            }
                        }
                    }

                    #endregion
                }
                else if (sBreakType == "collections")
                {
                    #region CollectionListing
                    // Without -rules, the linked data profile from the config data folder is
                    // listed.
                    if (sMXSLT.Trim().Length == 0)
                    {
                        sMXSLT = helpers.ConfigDataPath() + "linked_data_profile.xml";
                    }

                    if (System.IO.File.Exists(sMXSLT))
                    {

                        //Open the profile and interate through
                        string sDoc = System.IO.File.ReadAllText(sMXSLT, System.Text.Encoding.UTF8);

                        System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                        xDoc.LoadXml(sDoc);

                        // Expects root marcedit_linked_data_profile, then collections/collection;
                        // each collection is read for one name and any number of label elements.
                        System.Xml.XmlNodeList xNodes = xDoc.SelectNodes("/marcedit_linked_data_profile/collections/collection");

                        Print2Console("Linked Data Resources Profiled:", bSilent);

                        foreach (System.Xml.XmlNode xNode in xNodes)
                        {
                            System.Xml.XmlNode xName = xNode.SelectSingleNode("name");
                            System.Xml.XmlNodeList xLabels = xNode.SelectNodes("label");

                            // SelectNodes returns an empty list rather than null when there are no
                            // labels, so the name is printed for every collection.
                            if (xLabels != null)
                            {
                                Print2Console("Collection Name: " + xName.InnerText, bSilent);

                                foreach (System.Xml.XmlNode xNode2 in xLabels)
                                {
                                    Print2Console("Collection Identifier: " + xNode2.InnerText, bSilent);
                                }
                            }

                            Print2Console("", bSilent);
                        }

                    }
                    #endregion
                }
                else if (sBreakType == "bibframe")
                {
                    #region Bibframe
                    System.Collections.Hashtable sOptionSettings = new Hashtable();
                    // The stylesheet is fixed. Any -xslt or -buffer value is overwritten here.
                    sXSLT = helpers.XSLTPath() + "bibframe2" + System.IO.Path.DirectorySeparatorChar + "marc2bibframe2.xsl";
                    // Source is checked here even though -s was never validated at parse time.
                    if (sSource.Trim().Length == 0 || System.IO.File.Exists(sSource) == false)
                    {
                        Console.WriteLine("Source file must be valid and exist.\nUsage Example: >>cmarcedit.exe -s [your source] -d [your output] -bibframe [optional -idfield -baseuri -output]");
                        return;
                    }

                    if (sDest.Trim().Length == 0)
                    {
                        Console.WriteLine("Destination file must be valid.\nUsage Example: >>cmarcedit.exe -s [your source] -d [your output] -bibframe [optional -idfield -baseuri -output]");
                        return;
                    }


                    //Test if the register format is involved...
                    if (IsMARC(sSource))
                    {
                        //Converting to XML...
                        string sResult = System.IO.Path.GetTempFileName();

                        int iError = 0;
                        // Binary MARC is first turned into MARCXML in a temp file, because the
                        // stylesheet transforms XML. With a zero count the original source is
                        // kept.
                        int iRecs = objCMAPI.ReadMARCXML(ref sSource, ref sResult, true, out iError);

                        if (iRecs > 0)
                        {
                            sSource = sResult;
                        }

                    }

                    // Output is always RDF/XML; -output is not passed to the transform.
                    sOptionSettings["baseuri"] = sUri;
                    sOptionSettings["serialization"] = "rdfxml";
                    sOptionSettings["idfield"] = sIDField;

                    Console.WriteLine("Starting Conversion Process....");
                    int result = 0;
                    // A return of -1 marks failure, and the engine's XSLTError holds the reason.
                    if (objCMAPI.ReadXMLtoXML(ref sSource, ref sDest, ref sXSLT, false,
                        out result, sOptionSettings) > -1)
                    {
                        Console.WriteLine("Process has been completed.");
                    }
                    else
                    {
                        Console.WriteLine("Transformation Error: " + objCMAPI.XSLTError);
                    }

                    #endregion
                }
                else if (sBreakType == "buildlinks")
                {
                    #region BuildLinks
                    string[] sLinkOptions = null;
                    // -options is required. Options are comma-separated and matched exactly and
                    // case-sensitively, so unknown ones are ignored without a message.
                    if (!string.IsNullOrEmpty(sOptions))
                    {
                        sLinkOptions = sOptions.Split(",".ToCharArray());
                    }
                    else
                    {
                        Console.WriteLine("Usage: cmarcedit.exe -s [source] -d [dest] -buildlinks -options [options]\n" +
                            "You must define linking options.  Type -help for linking option values.");
                        Print2Console("\n", bSilent);
                        return;
                    }

                    System.Collections.Hashtable Opts = new Hashtable();

                    // An option may match both the switch and one of the prefix tests below, and
                    // each writes its own keys.
                    foreach (string s in sLinkOptions)
                    {
                        switch (s)
                        {
                            case "lcid":
                                Opts["LCID"] = true;
                                break;
                            case "autodetect":
                                Opts["AUTOSUBJECT"] = true;
                                break;
                            case "oclcworkid":
                                Opts["OCLCWORKID"] = true;
                                // A plain "oclcworkid" uses field 001. "oclcworkid:<field>"
                                // overrides it below.
                                Opts["OCLCFIELD"] = "001";
                                break;
                            case "3xx":
                                Opts["F3xx"] = true;
                                break;
                        }

                        //some functions need to be converted to this format...
                        if (s.StartsWith("oclcworkid:"))
                        {
                            // The text after the first colon becomes the field, for example
                            // "oclcworkid:035" gives "035".
                            Opts["OCLCWORKID"] = true;
                            String tCode = s.Split(":".ToCharArray())[1];
                            Opts["OCLCFIELD"] = tCode;
                        }

                        //Function to support VIAF linking
                        if (s.StartsWith("viaf"))
                        {
                            // Any option starting with "viaf" turns VIAF linking on; the index
                            // comes after a colon.
                            Opts["VIAF"] = true;
                            if (s.IndexOf(":") > -1)
                            {
                                String tCode = s.Split(":".ToCharArray())[1];
                                // "all" becomes an empty index, which stands for all of VIAF.
                                if (tCode == "all")
                                {
                                    Opts["VIAFINDEX"] = "";
                                }
                                else
                                {
                                    Opts["VIAFINDEX"] = tCode;
                                }
                            }
                            else
                            {
                                // With no colon, the index defaults to the LC (NACO) value,
                                // matching the help text.
                                Opts["VIAFINDEX"] = melinked_data.KnownValues.VIAF_INDEX_LC_NACO;
                            }
                        }


                        // For example, "limit:mesh" restricts linking to the mesh collection.
                        if (s.StartsWith("limit"))
                        {
                            Opts["LIMITCOLLECTION"] = s.Split(":".ToCharArray())[1];
                        }
                    }

                    // Rules file order: an existing -rules file, then the config data profile,
                    // otherwise no RULESFILE key at all.
                    if (sMXSLT != "")
                    {
                        if (System.IO.File.Exists(sMXSLT))
                        {
                            Opts["RULESFILE"] = sMXSLT;
                        }
                        else if (System.IO.File.Exists(helpers.ConfigDataPath() + "linked_data_profile.xml"))
                        {
                            Opts["RULESFILE"] = helpers.ConfigDataPath() + "linked_data_profile.xml";
                        }
                        else
                        {
                            //Can't find a rule set, so there's really nothing that can be done.
                        }
                    }
                    else if (System.IO.File.Exists(helpers.ConfigDataPath() + "linked_data_profile.xml"))
                    {
                        Opts["RULESFILE"] = helpers.ConfigDataPath() + "linked_data_profile.xml";
                    }
                    else
                    {
                        //Can't find a rule set, so there's really nothing that can be done.
                    }


                    mengine60.mengine60 CMAPI = helpers.CreateMARCEngine();

                    // Source and destination are checked only after the options are parsed, so an
                    // empty -options is reported before a missing -d or -s.
                    if (sDest.Trim().Length == 0)
                    {
                        Print2Console("Save File cannot be left blank.", bSilent);
                        Print2Console("\n", bSilent);
                        return;
                    }
                    if (sSource.Trim().Length == 0)
                    {
                        Print2Console("Source file cannot be left blank.", bSilent);
                        Print2Console("\n", bSilent);
                        return;
                    }

                    if (System.IO.File.Exists(sSource) == false)
                    {
                        Print2Console("Source file doesn't appear to exist.", bSilent);
                        Print2Console("\n", bSilent);
                        return;
                    }



                    iRecord = 0;

                    // Linking works on mnemonic text. Binary input is broken to a temp file and
                    // linked into another temp file, and only the final step writes -d.
                    string sWrkDest = sDest;
                    bool bMARC = false;

                    //test if this is a MARC file or not.  If so, convert to mnemonint temp and process.

                    
                    
                    if (IsMARC(sSource))
                    {
                        bMARC = true;
                        string sResult = System.IO.Path.GetTempFileName();
                        sWrkDest = System.IO.Path.GetTempFileName();

                        int iError = 0;
                        // With a zero count the original binary source is passed on unchanged.
                        int iRecs = CMAPI.ReadMarc(ref sSource, ref sResult, out iError);

                        if (iRecs > 0)
                        {
                            sSource = sResult;
                        }

                    }

                    // Refreshes the config data profile from the copy under ShadowPath. It is
                    // copied when missing or when the two file sizes differ, so a change that
                    // keeps the same size is not picked up. Copy errors are ignored and the
                    // existing profile is used.
                    try
                    {
                        
                        if (System.IO.File.Exists(helpers.ConfigDataPath() + "linked_data_profile.xml") == false)
                        {
                            if (System.IO.File.Exists(helpers.ShadowPath() + "configs" + System.IO.Path.DirectorySeparatorChar + "linked_data_profile.xml"))
                            {
                                System.IO.File.Copy(helpers.ShadowPath() + "configs" + System.IO.Path.DirectorySeparatorChar + "linked_data_profile.xml", helpers.ConfigDataPath() + "linked_data_profile.xml", true);
                            }
                        }
                        else
                        {
                            var shadowFile = new System.IO.FileInfo(helpers.ConfigDataPath() + "linked_data_profile.xml");
                            long shadowFileSz = shadowFile.Length;

                            var realFile = new System.IO.FileInfo(helpers.ShadowPath() + "configs" + System.IO.Path.DirectorySeparatorChar + "linked_data_profile.xml");
                            long realFileSz = realFile.Length;

                            if (shadowFileSz != realFileSz)
                            {
                                System.IO.File.Copy(helpers.ShadowPath() + "configs" + System.IO.Path.DirectorySeparatorChar + "linked_data_profile.xml", helpers.ConfigDataPath() + "linked_data_profile.xml", true);
                            }
                        }

                    }
                    catch
                    {

                    }

                    // Resets the counter shown by objE_UpdateStatus so record numbers start at 1
                    // for this run.
                    icount = 0;


                    meedit60.meedit60 cmMeAPI = new meedit60.meedit60("");
                    cmMeAPI.UpdateStatus += new meedit60.ProcessedRecord(objE_UpdateStatus);
                    // BuildLinks returns the path it wrote, or an empty string on failure.
                    sWrkDest = cmMeAPI.BuildLinks(sSource, sWrkDest, Opts, true);
                   
                    if (sWrkDest == "")
                    {
                        
                        Print2Console("Linked data process could not be completed..No changes were made.", bSilent);
                        Print2Console("\n", bSilent);
                        return;
                    }

                    // Binary input is written back as binary unless -d ends in ".mrk", in which
                    // case the mnemonic result is copied as is.
                    if (bMARC)
                    {
                        if (!sDest.ToLower().EndsWith(".mrk"))
                        {
                            CMAPI.ReadMnemonic(ref sWrkDest, ref sDest, out iCode);
                        }
                        else
                        {
                            try
                            {
                                System.IO.File.Copy(sWrkDest, sDest, true);
                                System.IO.File.Delete(sWrkDest);
                            }
                            catch
                            {

                            }
                        }
                    }
                    else
                    {
                        
                        // For mnemonic input, the result is already in -d. A ".mrc" destination is
                        // copied aside and compiled from that copy back into -d, since
                        // ReadMnemonic cannot read and write the same file.
                        if (sDest.ToLower().EndsWith(".mrc"))
                        {
                            //we need to do some scrubbing.  Create a temp file, then process that back into marc.
                            sWrkDest = System.IO.Path.GetTempFileName();
                            System.IO.File.Copy(sDest, sWrkDest, true);
                            

                            CMAPI.ReadMnemonic(ref sWrkDest, ref sDest, out iCode);

                            try
                            {
                                System.IO.File.Delete(sWrkDest);
                            }
                            catch
                            {

                            }
                        }
                    }
                    
                    
                    Print2Console("Linked Data Process has been completed.", bSilent);
                    #endregion
                }
                else
                {
                    // Reached when an unknown operation name was typed at the prompt, or when
                    // switches set no operation at all.
                    Print2Console("Error: Couldn't discern break type.\n\n", bSilent);
                }

                Console.Write("\n");
            }
            catch (System.Exception e)
            {
                // Catch-all for the whole operation dispatch; the exception text is printed
                // instead of being thrown.
                Print2Console("Unhandled Exception:\n\n" + e.ToString(), bSilent);
                Console.Write("\n");
            }
            #endregion

        }

        /// <summary>
        /// Converts one file between encodings. codepage and destcodepage use 0 for MARC-8, 1 for
        /// UTF-8, and any other value as a codepage. Work is done in temp files, and only
        /// sOldDestination is the user's output.
        /// </summary>
        private static void ConvertEncoding(String s, String d, int codepage, int destcodepage)
        {
            String sOldSource = s;
            String sOldDestination = d;
            String sTempSource = System.IO.Path.GetTempFileName();
            String sTempDestination = System.IO.Path.GetTempFileName();
            String sUnicodeFile = "";

            // True when the source was mnemonic and the destination does not end in "mrc", so the
            // output is broken back to mnemonic at the end.
            bool bToMnemonic = false;

            int iCode = 0;

            mengine60.mengine60 api = helpers.CreateMARCEngine();

            //Check if the source file is MARC...
            if (!(IsMARC(sOldSource)))
            {
                //Need to convert it to a MARC.........

                bToMnemonic = true;


                // The test is a plain suffix test, so "x.mrc" and "xmrc" both count as MARC
                // output.
                if (d.ToLower().EndsWith("mrc"))
                {
                    bToMnemonic = false;
                }
                // Mnemonic input is compiled to MARC first so that every path below starts from
                // binary MARC.
                api.ReadMnemonic(ref sOldSource, ref sTempDestination, out iCode);

                //set the new source equal to the temp destination...
                sOldSource = sTempDestination;

                //Reset the temp destination...
                sTempDestination = System.IO.Path.GetTempFileName();
            }
            else
            {
                sOldSource = s;
            }




            // Tested again because a failed compile above leaves a temp file that is not MARC, and
            // then this break step is skipped.
            if (IsMARC(sOldSource))
            {
                // Break modes by source encoding: MARC-8 uses 4 (the -utf8 break mode), UTF-8 uses
                // the default, and a codepage uses 2 (the -raw break mode).
                if (codepage == 0)
                {
                    api.ReadMarc(ref sOldSource, ref sTempDestination, out iCode, 4);
                }
                else if (codepage == 1)
                {
                    api.ReadMarc(ref sOldSource, ref sTempDestination, out iCode);
                }
                else
                {
                    api.ReadMarc(ref sOldSource, ref sTempDestination, out iCode, 2);
                }

                //swapping temp files....
                sOldSource = sTempDestination;
                sTempDestination = System.IO.Path.GetTempFileName();

                // A break failure ends this file's conversion; the caller goes on to the next
                // file.
                if (iCode != 0)
                {
                    Console.WriteLine("An Error occurred while attempting to process the records.  Generally, these kinds of errors are related to data formatting issues.  Please use the MarcValidator to Identify Record Structure Errors to determine if the problem is format related.");
                    return;
                }
            }

            // iCode is reset so that only the conversion steps below decide whether the temp files
            // are cleaned up.
            iCode = 0;


            // Each branch rebuilds the destination from mnemonic. ReadMnemonic mode 3 is the -make
            // MARC-8 mode and mode 2 is the -make UTF-8 mode.
            if (codepage == 0 && destcodepage == 1)
            {
                //from  MARC-8 -> UTF8;   
                api.ReadMnemonic(ref sOldSource, ref sOldDestination, out iCode);
            }
            else if (codepage == 0 && destcodepage != 1)
            {
                //from MARC-8 -> X
                api.ReadMnemonic(ref sOldSource, ref sTempDestination, out iCode, 2);
                // MARC-8 to codepage runs through UTF-8: compile as UTF-8, break again, convert to
                // the target codepage, then compile the result.
                api.ReadMarc(ref sTempDestination, ref sTempSource, out iCode);
                sUnicodeFile = api.ConvertCustomEncoding(ref sTempSource, destcodepage);

                api.ReadMnemonic(ref sUnicodeFile, ref sOldDestination, out iCode);
            }
            else if (codepage != 0 && codepage != 1 && destcodepage == 0) //To marc
            {
                //From X to MARC-8
                sUnicodeFile = api.ConvertCustomEncodingEx(ref sOldSource, codepage, 1);
                // The codepage text is first converted to UTF-8 (target 1) and then compiled in
                // MARC-8 mode.
                api.ReadMnemonic(ref sUnicodeFile, ref sOldDestination, out iCode, 3);

            }
            else if (codepage != 0 && codepage != 1 && destcodepage == 1) //X to UTF8
            {
                sUnicodeFile = api.ConvertCustomEncodingEx(ref sOldSource, codepage, destcodepage);
                api.ReadMnemonic(ref sUnicodeFile, ref sOldDestination, out iCode);
            }
            else if (codepage == 1 && destcodepage == 0) //utf8 to marc8
            {
                // UTF-8 to MARC-8 needs no codepage step; the compile in MARC-8 mode does the
                // conversion.
                api.ReadMnemonic(ref sOldSource, ref sOldDestination, out iCode, 3);
            }
            else if (codepage == 1 && destcodepage != 0) //utf8 to X
            {
                sUnicodeFile = api.ConvertCustomEncodingEx(ref sOldSource, codepage, destcodepage);
                api.ReadMnemonic(ref sUnicodeFile, ref sOldDestination, out iCode);
            }
            else //X to Y
            {
                sUnicodeFile = api.ConvertCustomEncodingEx(ref sOldSource, codepage, destcodepage);
                api.ReadMnemonic(ref sUnicodeFile, ref sOldDestination, out iCode);
            }

            //If the original file was not a MARC file and the destination is not a MARC file, we'll try and convert
            //the output back to mnemonic
            if (bToMnemonic)
            {
                // Output was compiled to MARC, so it is broken back to mnemonic for a mnemonic
                // destination.
                string sTempFile = System.IO.Path.GetTempFileName();

                api.ReadMarc(ref sOldDestination, ref sTempFile, out iCode);

                if (iCode == 0)
                {
                    //we'll delete the OldDestination file and move the new one into place.
                    try
                    {
                        // The broken copy replaces the compiled destination only when the break
                        // succeeded. If the move fails, the MARC output stays in place.
                        System.IO.File.Delete(sOldDestination);
                        System.IO.File.Move(sTempFile, sOldDestination);
                    }
                    catch
                    {

                    }
                }

            }


            // Temp files are removed only when the last step reported success. On failure they are
            // left in place, and the source temps from earlier steps are not on this list.
            if (iCode == 0)
            {
                //cleanup!
                try
                {
                    if (System.IO.File.Exists(sTempSource)) { System.IO.File.Delete(sTempSource); }
                    if (System.IO.File.Exists(sTempDestination)) { System.IO.File.Delete(sTempDestination); }
                    if (System.IO.File.Exists(sUnicodeFile)) { System.IO.File.Delete(sUnicodeFile); }
                }
                catch
                {
                    //nothing to do...
                }
            }
        }

        /// <summary>
        /// Validates a mnemonic file and prints or relocates the log. bprint mirrors -clean and
        /// also switches on the "cleaned" message naming &lt;source&gt;_clean_rev.mrk and
        /// &lt;source&gt;_errors_rev.mrk.
        /// </summary>
        private static void ReadMnemonicFile(string sSource, bool bprint = false, bool bSilent = false)
        {
            if (!System.IO.File.Exists(sSource))
            {
                Print2Console("Unable to check file.", bSilent);
                return;
            }


            string sOut = "";



            // Returns the path of the validator's log file.
            sOut = new marcvalidator.Validator().ValidateMnemonic(sSource, bprint);


            string sPrint = "";

            if (bprint)
            {
                sPrint = "File has been cleaned." + Environment.NewLine +
                                            "Cleaned File: " + sSource + "_clean_rev.mrk" + Environment.NewLine +
                                            "Error File: " + sSource + "_errors_rev.mrk" + Environment.NewLine + Environment.NewLine;
            }

            System.IO.FileInfo fi = new System.IO.FileInfo(sOut);
            // Logs over 10260 bytes are moved into the user data folder rather than printed to the
            // console.
            if (fi.Length > 10260)
            {
                // The name carries only the current millisecond (0 to 999), so it can match an
                // older log; an existing file is deleted first.
                string dest = (helpers.UserDataPath() + "valiatorlog" + System.DateTime.Now.Millisecond.ToString() + ".log");
                // If the move fails, the log is left where the validator wrote it, and that path
                // is reported.
                if (System.IO.File.Exists(dest))
                {
                    try
                    {
                        System.IO.File.Delete(dest);
                        System.IO.File.Move(sOut, dest);
                        Console.WriteLine(sPrint + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + dest);
                    }
                    catch
                    {
                        Console.WriteLine(sPrint + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + sOut);

                    }
                }
                else
                {
                    try
                    {
                        System.IO.File.Move(sOut, dest);
                        Console.WriteLine(sPrint + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + dest);
                    }
                    catch
                    {
                        Console.WriteLine(sPrint + "Log file generated is " + fi.Length.ToString() + "\nLog file can be found at: " + sOut);

                    }
                }
            }
            else
            {
                string s = "";
                StreamReader Sr = new StreamReader(sOut, System.Text.Encoding.GetEncoding(1252), false);
                s = Sr.ReadToEnd();
                Sr.Close();
                Print2Console(sPrint + s, bSilent);
            }
        }

        /// <summary>
        /// With -silent nothing is printed. Messages written with Console.Write/WriteLine directly
        /// still appear in silent mode.
        /// </summary>
        private static void Print2Console(string sMessage, bool bSilent)
        {
            if (!bSilent)
            {
                Console.WriteLine(sMessage);
            }
        }

        /// <summary>
        /// Any runtime that exposes a Mono.Runtime type counts as not Windows, even when it runs on
        /// Windows.
        /// </summary>
        private static bool IsWindows()
        {

            Type monoRuntimeType = Type.GetType("Mono.Runtime");
            if (monoRuntimeType != null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called once per record by the linking engine. It uses the static counter and the static
        /// -silent flag, because the handler has no other state.
        /// </summary>
        static void objE_UpdateStatus(object sender, EventArgs e)
        {
            icount++;

            Print2Console("Processing Record #: " + icount.ToString() + "...Please Wait.", bSilent);
        }
    }
}
