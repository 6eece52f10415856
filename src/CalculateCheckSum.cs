/*
 * Computes file checksums with one of four hash methods, either for a single file printed to the
 * console or for a list of files read from a text or XML BOM file. For a list,
 * CalculateMultiFileChecksum loads the entries and splits the non-blank names into contiguous
 * chunks, one per CalculationThread. It then starts every worker, joins them all, and only
 * afterwards reads their status and results. Each worker fills the Checksum of its own
 * FileListItem entries through the Tools hash methods, so workers share no list and need no
 * locking. Results go back into the loaded DataSet, into a new XML document or into a
 * tab-separated text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Data;
using System.Threading;
using System.Text;

namespace Intel.checksum
{
    public class CalculateCheckSum
    {
        /// <summary>
        /// Returns 0 and prints the checksum when the file exists and the chosen Tools method
        /// returns a non-empty string. Returns 1 for a missing file or an empty result, printing a
        /// message only when verbose is set.
        /// </summary>
        public static int CalculateSingleFileChecksum(string filename, bool verbouse, CmdLine.EChecksumMethod method)
        {
            int iReturnCode = 0;
            // Forward slashes become the platform separator so the same path works on Windows and
            // Unix; where the separator is already '/', nothing changes.
            filename = filename.Replace('/', Path.DirectorySeparatorChar);
            if (File.Exists(filename))
            {
                string strCheckSum = string.Empty;
                // The Tools methods return an empty string for a missing file or any read error,
                // so an empty strCheckSum below is the single failure signal; a method value
                // outside the four cases also leaves it empty.
                switch (method)
                {
                    case CmdLine.EChecksumMethod.CRC32:
                        strCheckSum = Tools.CalculateFileCrc32Hash(filename, verbouse);
                        break;
                    case CmdLine.EChecksumMethod.MD5:
                        strCheckSum = Tools.CalculateFileMD5Hash(filename, verbouse);
                        break;
                    case CmdLine.EChecksumMethod.SHA1:
                        strCheckSum = Tools.CalculateFileSHA1Hash(filename, verbouse);
                        break;
                    case CmdLine.EChecksumMethod.SHA256:
                        strCheckSum = Tools.CalculateFileSHA256Hash(filename, verbouse);
                        break;
                }

                if (strCheckSum != string.Empty)
                {
                    Console.WriteLine(strCheckSum);
                }
                else
                {
                    if (verbouse)
                        Console.WriteLine("Cannot calculate checksum for: " + filename);
                    iReturnCode = 1;
                }
            }
            else
            {
                if (verbouse)
                    Console.WriteLine("File does not exist: " + filename);
                iReturnCode = 1;
            }
            return iReturnCode;
        }

        /// <summary>
        /// Returns 0 only when the list file exists, an output name is given, every worker succeeds
        /// and the output is written. Any exception in the try block, such as a missing 'name'
        /// column or a DTD in the XML, is caught and turned into 1.
        /// </summary>
        public int CalculateMultiFileChecksum(string filename, string output, int threads, bool verbouse, CmdLine.EChecksumMethod method)
        {
            int iReturnCode = 0;
            filename = filename.Replace('/', Path.DirectorySeparatorChar);
            output = output.Replace('/', Path.DirectorySeparatorChar);
            if (File.Exists(filename))
            {
                // An empty output name is rejected before the list file is read.
                if (output != "")
                {
                    try
                    {
                        DateTime dtBegin = DateTime.Now;

                        DataSet data = null;
                        string[] allLinesText = null;
                        int linesCount = 0;

                        // The XML path is taken when '.xml' occurs anywhere after the first
                        // character of the name, matched case-sensitively, so 'list.XML' is read
                        // as plain text.
                        if (filename.LastIndexOf(".xml") > 0)
                        {
                            data = new DataSet();
                            XmlReaderSettings readerSettings = new XmlReaderSettings();
                            // With DTD processing prohibited, a document containing a DTD makes
                            // the reader throw, which the outer handler turns into 1; the null
                            // resolver keeps external references from being fetched.
                            readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                            readerSettings.XmlResolver = null;
                            using (XmlReader xmlReader = XmlReader.Create(filename, readerSettings))
                            {
                                data.ReadXml(xmlReader);
                            }
                            // Only the first table is used, and linesCount counts all its rows,
                            // including rows whose name is blank.
                            linesCount = data.Tables[0].Rows.Count;
                        }
                        else
                        {
                            //Read in all files
                            allLinesText = File.ReadAllLines(filename);
                            linesCount = allLinesText.Length;
                        }

                        // A request for more threads than entries falls back to one thread; this
                        // also covers an empty list with any positive request and keeps the
                        // division below away from zero.
                        if (threads > linesCount)
                            threads = 1;

                        // Zero means autodetect: one thread per 500 entries, rounded down, with at
                        // least one. For example, 1200 entries give 1200 / 500 = 2 threads.
                        if (threads == 0)
                        {
                            if (linesCount <= 500)
                                threads = 1;
                            else
                                threads = linesCount / 500;
                        }

                        if (verbouse)
                            Console.WriteLine("Threads count: " + threads);

                        // Integer division, so the last worker takes the remainder. With 1001
                        // entries and 2 threads, iLinesPerThread is 500, so the first worker gets
                        // 500 files and the second gets 501.
                        int iLinesPerThread = linesCount / threads;

                        List<CalculationThread> threadList = new List<CalculationThread>(threads);
                        int iCurentThreadpointer = 0;
                        int iLinesCountPerThread = 0;

                        // The first worker is created up front, and each further one is added only
                        // when the current one is full and is not the last. So threadList never
                        // grows past threads, and blank entries, which are skipped and not
                        // counted, can leave fewer workers than requested.
                        threadList.Add(new CalculationThread(verbouse, method));

                        if (filename.LastIndexOf(".xml") > 0)
                        {
                            for (int i = 0; i < data.Tables[0].Rows.Count; i++)
                            {
                                //read data
                                DataRow row = data.Tables[0].Rows[i];

                                // The cast throws if the row has no usable 'name' value; the outer
                                // handler catches that and the run returns 1.
                                string strDestinationFilename = ((string)row["name"]).Trim();

                                //calculate checksum
                                if (!string.IsNullOrEmpty(strDestinationFilename))
                                {
                                    // The row index i is kept as the item Id so the checksum can
                                    // later be written back into the same DataRow.
                                    threadList[iCurentThreadpointer].AddFile(i, strDestinationFilename);

                                    iLinesCountPerThread++;

                                    if (iLinesCountPerThread >= iLinesPerThread &&
                                       iCurentThreadpointer < threads - 1)
                                    {
                                        iCurentThreadpointer++;
                                        threadList.Add(new CalculationThread(verbouse, method));
                                        iLinesCountPerThread = 0;
                                    }
                                }
                            }
                        }
                        else
                        {
                            foreach (string line in allLinesText)
                            {
                                string strDestinationFilename = line.Trim();

                                //calculate checksum
                                if (!string.IsNullOrEmpty(strDestinationFilename))
                                {
                                    // Text lines carry no identity, so every item gets Id 0; text
                                    // output and freshly built XML output identify entries by
                                    // Filename instead.
                                    threadList[iCurentThreadpointer].AddFile(0, strDestinationFilename);

                                    iLinesCountPerThread++;

                                    if (iLinesCountPerThread >= iLinesPerThread &&
                                       iCurentThreadpointer < threads - 1)
                                    {
                                        iCurentThreadpointer++;
                                        threadList.Add(new CalculationThread(verbouse, method));
                                        iLinesCountPerThread = 0;
                                    }
                                }
                            }
                        }

                        // Each worker's own object is passed as the thread argument, which the
                        // static DoCalculation casts back. All workers start before any is joined,
                        // so they run concurrently.
                        foreach (CalculationThread thread in threadList)
                        {
                            thread.Thread.Start(thread);
                        }

                        foreach (CalculationThread thread in threadList)
                        {
                            // Every worker is joined before CalculationStatus or FileList is read,
                            // so their writes are complete and visible.
                            thread.Thread.Join();
                        }

                        foreach (CalculationThread thread in threadList)
                        {
                            // One failed worker fails the whole run, and no output file is
                            // written.
                            if (thread.CalculationStatus == CalculationThread.Status.Fail)
                            {
                                if (verbouse)
                                    Console.WriteLine("Error during Calculation checksum");
                                iReturnCode = 1;
                                break;
                            }
                        }

                        //Write output
                        if (iReturnCode == 0)
                        {
                            // The same case-sensitive '.xml' test as for the input chooses XML
                            // output, whatever format the input had.
                            if (output.LastIndexOf(".xml") > 0)
                            {
                                if (data != null)
                                {
                                    //save results
                                    if (data.Tables[0].Columns.IndexOf("file_Text") == -1)
                                    {
                                        // If the first table lacks a 'file_Text' column, one is
                                        // added with SimpleContent mapping so the checksum is
                                        // written as the element's text rather than as a child
                                        // element.
                                        DataColumn dc = new DataColumn("file_Text");
                                        dc.ColumnMapping = MappingType.SimpleContent;
                                        data.Tables[0].Columns.Add(dc);
                                    }

                                    foreach (CalculationThread thread in threadList)
                                    {
                                        foreach (FileListItem item in thread.FileList)
                                        {
                                            // Item Id is the DataRow index recorded when the row
                                            // was queued, so each checksum lands in its own row;
                                            // rows with blank names keep their previous text.
                                            data.Tables[0].Rows[item.Id]["file_Text"] = item.Checksum;
                                        }
                                    }

                                    // IgnoreSchema writes only the data; if output names the input
                                    // file, the input is overwritten with the results.
                                    data.WriteXml(output, XmlWriteMode.IgnoreSchema);


                                }
                                else
                                {
                                    XmlWriterSettings settings = new XmlWriterSettings();
                                    settings.Encoding = Encoding.UTF8;

                                    using (XmlWriter xmlWriter = XmlWriter.Create(output, settings))
                                    {
                                        xmlWriter.WriteStartElement("root");

                                        foreach (CalculationThread thread in threadList)
                                        {
                                            foreach (FileListItem item in thread.FileList)
                                            {
                                                xmlWriter.WriteStartElement("file");
                                                xmlWriter.WriteAttributeString("id", item.Id.ToString());
                                                xmlWriter.WriteAttributeString("name", item.Filename);
                                                xmlWriter.WriteString(item.Checksum);
                                                xmlWriter.WriteEndElement();
                                            }
                                        }
                                        xmlWriter.WriteEndElement();
                                        xmlWriter.Flush();
                                        xmlWriter.Close();
                                    }
                                }
                            }
                            else //text
                            {
                                // Each line is the path, a tab and the checksum, in input order,
                                // because workers hold contiguous chunks and are written in
                                // sequence.
                                using (StreamWriter outfile = File.CreateText(output))
                                {
                                    foreach (CalculationThread thread in threadList)
                                    {
                                        foreach (FileListItem item in thread.FileList)
                                        {
                                            outfile.WriteLine(string.Format("{0}\t{1}", item.Filename, item.Checksum));
                                        }
                                    }

                                    outfile.Flush();
                                    outfile.Close();
                                }
                            }
                        }

                        if (verbouse)
                            Console.WriteLine(string.Format("Calculation time: {0} Minutes", (DateTime.Now - dtBegin).TotalMinutes.ToString("F3")));
                    }
                    catch (Exception error)
                    {
                        if (verbouse)
                            Console.WriteLine("Error during calculating checksum for BOM, exception : " + error.Message);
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
                    Console.WriteLine("File does not exist: " + filename);
                iReturnCode = 1;
            }
            return iReturnCode;
        }
        //=============================================================================
        public struct FileListItem
        {
            /// <summary>
            /// Index of the source DataRow for XML input, 0 for text input.
            /// </summary>
            public int Id;
            public string Filename;
            /// <summary>
            /// Empty until a worker computes it, and stays empty for items after a failure in the
            /// same worker.
            /// </summary>
            public string Checksum;
            public FileListItem(int id, string filename)
            {
                Id = id;
                Filename = filename;
                Checksum = "";
            }
        }

        //=============================================================================
        public class CalculationThread
        {
            /// <summary>
            /// Success is the initial state; Fail is set only on the worker thread, by
            /// DoCalculation or CalculateCheckSumForAllFiles.
            /// </summary>
            public enum Status
            {
                Success,
                Fail
            }

            /// <summary>
            /// Filled by AddFile before the thread starts and changed only by that worker's thread
            /// afterwards.
            /// </summary>
            private List<FileListItem> _fileList;
            private Thread _thread;
            private CmdLine.EChecksumMethod _method;
            private Status _status;
            private bool _verbouse;

            public List<FileListItem> FileList
            {
                get { return _fileList; }
            }

            public Thread Thread
            {
                get { return _thread; }
            }

            public Status CalculationStatus
            {
                get { return _status; }
            }

            public CalculationThread(bool verbouse, CmdLine.EChecksumMethod method)
            {
                _verbouse = verbouse;
                _method = method;
                _fileList = new List<FileListItem>();
                // The thread is created but not started; the caller starts it after all files are
                // added, passing this object as the argument.
                _thread = new Thread(DoCalculation);
                _status = Status.Success;
            }

            public void AddFile(int id, string filename)
            {
                _fileList.Add(new FileListItem(id, filename));
            }

            /// <summary>
            /// Thread entry point: any exception from the hashing loop is reported when verbose and
            /// recorded as Fail, instead of escaping the worker thread.
            /// </summary>
            public static void DoCalculation(object data)
            {
                CalculationThread calcThread = (CalculationThread)data;

                try
                {
                    calcThread.CalculateCheckSumForAllFiles();
                }
                catch (Exception error)
                {
                    if (calcThread._verbouse)
                        Console.WriteLine("Error during Calculation checksum: " + error.Message);
                    calcThread._status = Status.Fail;
                }
            }

            /// <summary>
            /// Hashes items in list order and stops at the first empty result, marking Fail;
            /// earlier items keep their checksums and later ones stay empty.
            /// </summary>
            private void CalculateCheckSumForAllFiles()
            {
                for (int i = 0; i < _fileList.Count; i++)
                {
                    FileListItem fliItem = _fileList[i];

                    // Applies the same separator normalisation as for single files, while Filename
                    // itself is left unchanged for output.
                    string strDestinationFilename = fliItem.Filename.Replace('/', Path.DirectorySeparatorChar);

                    switch (_method)
                    {
                        case CmdLine.EChecksumMethod.CRC32:
                            fliItem.Checksum = Tools.CalculateFileCrc32Hash(strDestinationFilename, _verbouse);
                            break;
                        case CmdLine.EChecksumMethod.MD5:
                            fliItem.Checksum = Tools.CalculateFileMD5Hash(strDestinationFilename, _verbouse);
                            break;
                        case CmdLine.EChecksumMethod.SHA1:
                            fliItem.Checksum = Tools.CalculateFileSHA1Hash(strDestinationFilename, _verbouse);
                            break;
                        case CmdLine.EChecksumMethod.SHA256:
                            fliItem.Checksum = Tools.CalculateFileSHA256Hash(strDestinationFilename, _verbouse);
                            break;
                    }

                    // FileListItem is a struct, so fliItem is a copy; without writing it back, the
                    // list entry would keep an empty Checksum.
                    _fileList[i] = fliItem;

                    if (fliItem.Checksum == string.Empty)
                    {
                        _status = Status.Fail;
                        return;
                    }
                }
            }
        }
    }
}
