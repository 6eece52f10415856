/*
 * Entry point that turns the parsed command line into one action and returns its result as the
 * process exit code. Help and random GUID output return 0, while single-file and BOM checksums
 * delegate to CalculateCheckSum. Directory listing is handled here by MakeBOMFileByPath, which
 * collects paths through the recursive GetFileList. It writes them as a text or XML BOM that the
 * BOM action can read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace checksum
{
    using Intel.checksum;

    class Program
    {
        static int Main(string[] args)
        {
            CmdLine cmdLine = new CmdLine(args);

            // With no action given, help is printed and 1 returned, preceded by the parse error if
            // there was one, for example for a lone unknown switch.
            if (cmdLine.Action == CmdLine.EAction.None)
            {
                if (!cmdLine.IsCmdLineCorrect)
                    Console.WriteLine(cmdLine.ErrorMessage);
                cmdLine.PrintHelp();
                return 1;
            }

            // An action was recognised but some other token was wrong, so nothing runs.
            if (!cmdLine.IsCmdLineCorrect)
            {
                Console.WriteLine(cmdLine.ErrorMessage);
                Console.WriteLine("");
                cmdLine.PrintHelp();
                return 1;
            }

            int iReturnCode = 0;
            switch (cmdLine.Action)
            {
                case CmdLine.EAction.Help:
                    cmdLine.PrintHelp();
                    break;
                case CmdLine.EAction.Random:
                    // Removing the dashes leaves only the GUID's 32 hex digits.
                    Console.WriteLine(Guid.NewGuid().ToString().Replace("-", ""));
                    break;
                case CmdLine.EAction.File:
                    iReturnCode = CalculateCheckSum.CalculateSingleFileChecksum(cmdLine.Filename, cmdLine.Verbouse, cmdLine.Method);
                    break;
                case CmdLine.EAction.Dir:
                    iReturnCode = MakeBOMFileByPath(cmdLine.Path, cmdLine.Output, cmdLine.Verbouse);
                    break;
                case CmdLine.EAction.Bom:
                    // The multi-file calculation is an instance method, unlike the static
                    // single-file one.
                    CalculateCheckSum calculateCheckSum = new CalculateCheckSum();
                    iReturnCode = calculateCheckSum.CalculateMultiFileChecksum(cmdLine.Filename, cmdLine.Output, cmdLine.Threads, cmdLine.Verbouse, cmdLine.Method);
                    break;
            }

            if (cmdLine.Verbouse)
                Console.WriteLine("Exit code: " + iReturnCode.ToString());
            return iReturnCode;
        }
        //#################################
        static int MakeBOMFileByPath(string path, string output, bool verbouse)
        {
            // Returns 0 once the list is written. A missing directory, an empty output name, or
            // any exception during listing or writing, such as an unreadable subdirectory, gives
            // 1.
            int iReturnCode = 0;
            if (Directory.Exists(path))
            {
                if (output != "")
                {
                    try
                    {
                        List<string> listFiles = new List<string>();
                        GetFileList(path, ref listFiles);

                        XmlWriterSettings settings = null;

                        // The same case-sensitive '.xml' test as the BOM reader uses, so an XML
                        // list written here is read back through the DataSet path.
                        if (output.LastIndexOf(".xml") > 0)
                        {
                            settings = new XmlWriterSettings();
                            settings.Encoding = System.Text.Encoding.UTF8;

                            using (XmlWriter xmlWriter = XmlWriter.Create(output, settings))
                            {
                                xmlWriter.WriteStartElement("root");

                                foreach (string file in listFiles)
                                {
                                    xmlWriter.WriteStartElement("file");
                                    // The id attribute holds the path itself; the BOM reader does
                                    // not use it and keys results by row index.
                                    xmlWriter.WriteAttributeString("id", file);
                                    xmlWriter.WriteAttributeString("name", file);
                                    xmlWriter.WriteString("");
                                    xmlWriter.WriteEndElement();
                                }

                                xmlWriter.WriteEndElement();
                                xmlWriter.Flush();
                                xmlWriter.Close();
                            }
                        }
                        else
                        {
                            using (StreamWriter outfile = File.CreateText(output))
                            {
                                foreach (string file in listFiles)
                                {
                                    // One path per line, the plain text BOM format that the
                                    // checksum action reads.
                                    outfile.WriteLine(file);
                                }
                                outfile.Flush();
                                outfile.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        if (verbouse)
                            Console.WriteLine("Error during making BOM for Directory: " + path);
                        iReturnCode = 1;
                    }
                }
                else
                {
                    if (verbouse)
                        Console.WriteLine("Pleas specify Output file name.");
                    iReturnCode = 1;
                }
            }
            else
            {
                if (verbouse)
                    Console.WriteLine("Directory does not exist: " + path);
                iReturnCode = 1;
            }
            return iReturnCode;
        }

        static void GetFileList(string path, ref List<string> fileList)
        {
            // Depth-first: files of every subdirectory are added before the directory's own files.
            // For root/a.txt and root/sub/b.txt, the list is root/sub/b.txt then root/a.txt, with
            // paths built from the given path.
            string[] dirs = Directory.GetDirectories(path);
            foreach (string dir in dirs)
            {
                GetFileList(dir, ref fileList);
            }
            string[] files = Directory.GetFiles(path);
            fileList.AddRange(files);
        }
    }
}
