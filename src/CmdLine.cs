/*
 * Parses the program arguments into an action, file or directory paths, an output name, a thread
 * count, a verbose flag and a checksum method, and prints the usage text. The constructor sets
 * defaults and, when any arguments are given, runs ParseCmdLine. ParseCmdLine turns each token
 * into a switch through ParseSwitch and applies it through SaveSwitch. The outcome is exposed as
 * IsCmdLineCorrect plus ErrorMessage, and the caller uses Action and that flag to decide whether
 * to run or print help.
 */
using System;
using System.IO;

namespace Intel.checksum
{
    public class CmdLine
    {
        public enum EAction
        {
            /// <summary>
            /// Action stays None when no action switch is given, which Main treats as a request for
            /// help with exit code 1.
            /// </summary>
            None,
            File,
            Bom,
            Dir,
            Random,
            Help
        }
        public enum EChecksumMethod
        {
            CRC32,
            MD5,
            SHA1,
            SHA256
        }

        private struct SSwitch
        {
            public string Name;
            public string Value;
            /// <summary>
            /// True when the token looked like a switch; ParseSwitch sets it false for anything
            /// else, which lets ParseCmdLine tell switch names from values.
            /// </summary>
            public bool Status;
        }

        private EAction _action;
        private string _filename;
        private string _path;
        private string _output;

        private bool _verbouse;
        /// <summary>
        /// 0 means the BOM calculation picks the thread count itself.
        /// </summary>
        private int _threads;
        private EChecksumMethod _method;

        private bool _noCmdLineErrors;
        private string _errorMessage;

        // Property
        public EAction Action
        {
            get { return _action; }
            set { _action = value; }
        }

        public string Filename
        {
            get { return _filename; }
            set { _filename = value; }
        }

        public string Path
        {
            get { return _path; }
            set { _path = value; }
        }

        public string Output
        {
            get { return _output; }
            set { _output = value; }
        }

        public bool Verbouse
        {
            get { return _verbouse; }
            set { _verbouse = value; }
        }

        public int Threads
        {
            get { return _threads; }
            set { _threads = value; }
        }

        public EChecksumMethod Method
        {
            get { return _method; }
            set { _method = value; }
        }

        public bool IsCmdLineCorrect
        {
            get { return _noCmdLineErrors; }
            set { _noCmdLineErrors = value; }
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        public CmdLine(string[] args)
        {
            _action = EAction.None;
            _filename = "";
            _path = "";
            _output = "";
            _verbouse = false;
            _threads = 0;
            _method = EChecksumMethod.CRC32;
            // Starts true so that running with no arguments is reported only as a missing action,
            // not as a parse error.
            _noCmdLineErrors = true;
            _errorMessage = "";

            if (args.Length > 0)
            {
                _noCmdLineErrors = ParseCmdLine(args);
            }
        }

        public void PrintHelp()
        {
            Console.WriteLine("Command lime format for checksum.exe");
            Console.WriteLine("");
            Console.WriteLine(" checksum.exe <actions> [options]");
            Console.WriteLine("");
            Console.WriteLine(" <action> :");
            Console.WriteLine("     -f|-file <filename>               - calculate checksum for one file. output: console");
            Console.WriteLine("     -b|-bom <filename> -o <filename>  - calculate checksum for list of files in BOM file (one line = full path for one file). output: checksum will be added to BOM file as sercond column (column delimitar: Tab) ");
            Console.WriteLine("     -d|-dir <path> -o <filename>      - make BOM file (list of files) for specified path");
            Console.WriteLine("     -h|-help                          - print help information");
            Console.WriteLine("     -r|-random                        - get random value (GUID)");
            Console.WriteLine("");
            Console.WriteLine("     <filename>             - full path for existing file ");
            Console.WriteLine("     <path>                 - full path for directory");
            Console.WriteLine("");
            Console.WriteLine(" options :");
            Console.WriteLine("     -o|-output  <filename> - output file for '-bom' and '-dir' actions");
            Console.WriteLine("     -t|-threads <count>    - number of threads '<count>' for checksum culculation. it is actual only for '-bom' action. if it is not present then tool autodetect thread count.");
            Console.WriteLine("     -v|-verbose            - show additional information. output: console");
            Console.WriteLine("     -m|-method <method id> - method type of checksum culculation: crc32, md5, sha1, sha256");
            Console.WriteLine("");
            Console.WriteLine(" Exit codes:");
            Console.WriteLine("     0 - success");
            Console.WriteLine("     1 - error during calculating checksum");
            Console.WriteLine("");
            Console.WriteLine(" Note: tool supports 2 type of BOM files: text and xml");
            Console.WriteLine("  txt format:");
            Console.WriteLine("      two columns: <full path to file>, <crc>");
            Console.WriteLine("      delimeter: tab");
            Console.WriteLine("  xml format:");
            Console.WriteLine("      <root><file id='file id' name='full path to file'>crc</file></root>");
        }

        private bool ParseCmdLine(string[] args)
        {
            // A first argument naming an existing file ends parsing at once: every other argument,
            // including -v or -m, is ignored, and CRC32 without verbose output is used.
            if (File.Exists(args[0]))
            {
                // Simply supply a full filename as first token --> checksum mode, console output.
                _action = EAction.File;
                _filename = args[0].Trim();
                return true;
            }

            bool retValue = true;
            for (int i = 0; i < args.Length; i++)
            {
                // A switch takes the next token as its value unless that token is itself a switch.
                // For example, '-b list.txt -o out.xml -v' yields b=list.txt, o=out.xml and v with
                // an empty value. A value starting with '-' is therefore read as the next switch.
                var r = ParseSwitch(args[i]);
                if (r.Status)
                {
                    if (i + 1 < args.Length)
                    {
                        if (!ParseSwitch(args[i + 1]).Status)
                        {
                            r.Value = args[i + 1];
                            i++;
                        }
                    }
                    // An unknown switch marks the command line incorrect but parsing continues, so
                    // ErrorMessage ends up naming the last unknown switch.
                    if (!SaveSwitch(r))
                        retValue = false;
                }
                else
                {
                    // A bare token that is not a switch and was not consumed as a value stops
                    // parsing at once.
                    retValue = false;
                    ErrorMessage = "Incorrect switch: " + args[i];
                    break;
                }
            }
            return retValue;
        }

        private bool SaveSwitch(SSwitch sw)
        {
            // Names are matched case-sensitively. Action switches overwrite each other, so the
            // last one given wins, and -f and -b both write _filename.
            switch (sw.Name)
            {
                case "f":
                case "file":
                    _action = EAction.File;
                    _filename = sw.Value;
                    break;
                case "b":
                case "bom":
                    _action = EAction.Bom;
                    _filename = sw.Value;
                    break;
                case "d":
                case "dir":
                    _action = EAction.Dir;
                    _path = sw.Value;
                    break;
                case "o":
                case "output":
                    _output = sw.Value;
                    break;
                case "v":
                case "verbose":
                    _verbouse = true;
                    break;
                case "t":
                case "threads":
                    try
                    {
                        // If the value is not a valid integer, including an empty value, the
                        // exception is swallowed and _threads keeps its previous value, 0 by
                        // default.
                        _threads = Convert.ToInt32(sw.Value);
                    }
                    catch (Exception)
                    {
                    }
                    break;
                case "m":
                case "method":
                    // Any unrecognised method name, or an empty one, selects CRC32 without
                    // reporting an error.
                    switch (sw.Value)
                    {
                        case "crc32":
                            _method = EChecksumMethod.CRC32;
                            break;
                        case "md5":
                            _method = EChecksumMethod.MD5;
                            break;
                        case "sha1":
                            _method = EChecksumMethod.SHA1;
                            break;
                        case "sha256":
                            _method = EChecksumMethod.SHA256;
                            break;
                        default:
                            _method = EChecksumMethod.CRC32;
                            break;
                    }
                    break;
                case "h":
                case "help":
                    _action = EAction.Help;
                    break;
                case "r":
                case "random":
                    _action = EAction.Random;
                    break;
                default:
                    ErrorMessage = "Unknown switch: " + sw.Name;
                    return false;
            }

            return true;
        }

        private SSwitch ParseSwitch(string p)
        {
            SSwitch retValue = new SSwitch();
            retValue.Name = "";
            retValue.Value = "";
            retValue.Status = true;

            // '--' is tested before '-' so that '--file' yields 'file' rather than '-file'.
            if (p.StartsWith("--"))
            {
                retValue.Name = p.Substring(2);
            }
            else if (p.StartsWith("-"))
            {
                retValue.Name = p.Substring(1);
            }
            else if (p.StartsWith("/") && System.IO.Path.DirectorySeparatorChar != '/')
            {
                // Reached only where '/' is not the directory separator, so on Unix an absolute
                // path is taken as a value, not a switch.
                retValue.Name = p.Substring(1);
            }
            else
            {
                retValue.Status = false;
            }
            return retValue;
        }
    }
}
