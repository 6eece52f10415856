/*
 * Exercises the checksum command-line program end to end by invoking its assembly entry point with
 * argument arrays, then checking the exit code and captured console output. Each test instance
 * gets a fresh temporary folder holding a sub folder for input files, and the folder is deleted on
 * dispose. The tests cover help text, random GUID output, single-file hashes for several methods,
 * and folder listings to text or XML. They also cover hashing a listed set of files over threads
 * and exit code 1 on errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Intel.checksum;
using Xunit;

// The tests swap Console.Out, so they must not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Intel.checksum.Tests
{
    public class ChecksumTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each test instance its own folder, because xUnit creates a new
        /// instance for every test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "checksum-tests-" + Guid.NewGuid().ToString("N"));
        private readonly string _sub;

        public ChecksumTests()
        {
            // Listings run on the sub folder while output files go to its parent, so outputs never
            // appear in the listed files.
            _sub = Path.Combine(_dir, "sub");
            Directory.CreateDirectory(_sub);
        }

        public void Dispose()
        {
            // The recursive delete removes inputs and outputs together.
            Directory.Delete(_dir, true);
        }

        // Runs the program's Main as it starts, with the console captured.
        private static (int Code, string Output) Run(params string[] args)
        {
            TextWriter original = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Main is reached through the entry point of the assembly holding CmdLine, and the
                // cast requires it to return int. The args array is wrapped so it is passed as the
                // single parameter.
                int code = (int)typeof(CmdLine).Assembly.EntryPoint.Invoke(null, new object[] { args });
                return (code, output.ToString());
            }
            finally
            {
                // The console is restored even when Main throws, so later tests don't write into a
                // stale capture.
                Console.SetOut(original);
            }
        }

        /// <summary>
        /// A name with a folder part needs that folder to exist first.
        /// </summary>
        private string MakeFile(string name, byte[] content)
        {
            string path = Path.Combine(_sub, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void Help_IsPrintedOnRequestAndOnBadCommandLines()
        {
            var help = Run("-h");
            Assert.Equal(0, help.Code);
            Assert.Contains("Command lime format", help.Output);

            // Giving no arguments counts as a bad command line and returns 1.
            var none = Run();
            Assert.Equal(1, none.Code);
            Assert.Contains("Command lime format", none.Output);

            // The unknown switch is reported without its dash before the help text.
            var unknown = Run("-x");
            Assert.Equal(1, unknown.Code);
            Assert.StartsWith("Unknown switch: x", unknown.Output);
            Assert.Contains("Command lime format", unknown.Output);
        }

        [Fact]
        public void Random_PrintsANewGuidEachRun()
        {
            var first = Run("-r");
            var second = Run("-r");
            Assert.Equal(0, first.Code);
            Assert.Matches("^[0-9a-f]{32}$", first.Output.Trim());
            // The two runs must differ, so the value is generated afresh each time.
            Assert.NotEqual(first.Output, second.Output);
        }

        [Theory]
        [InlineData(null, "3421780262")]
        [InlineData("md5", "25f9e794323b453885f5181f1b624d0b")]
        [InlineData("sha1", "f7c3bc1d808e04732adf679965ccc34ca7ae3441")]
        [InlineData("sha256", "15e2b0d3c33891ebb0f1ef609ec419420c20e320ce94c65fbc8c3312448eb225")]
        public void File_PrintsChecksumOfAFileGivenByFullPath(string method, string expected)
        {
            string file = MakeFile("a.txt", Encoding.ASCII.GetBytes("123456789"));
            // Without -m, the default method prints a decimal number, and -v adds an exit-code
            // line after the checksum.
            var result = method == null ? Run("-f", file, "-v") : Run("-f", file, "-m", method, "-v");
            Assert.Equal(0, result.Code);
            Assert.Equal(expected + Environment.NewLine + "Exit code: 0" + Environment.NewLine, result.Output);
        }

        [Fact]
        public void File_AloneAsFirstTokenPrintsCrc32OverSeveralBlocks()
        {
            // The 200000 bytes need four 65536-byte reads, which checks that the CRC carries
            // across blocks.
            byte[] content = Enumerable.Range(0, 200000).Select(i => (byte)(i % 251)).ToArray();
            // A path given as the only argument is hashed like -f.
            var result = Run(MakeFile("big.bin", content));
            Assert.Equal(0, result.Code);
            Assert.Equal("2806366533", result.Output.Trim());
        }

        [Theory]
        [InlineData("list.txt")]
        [InlineData("list.xml")]
        public void Dir_WritesEveryFileUnderTheFolder(string output)
        {
            string a = MakeFile("a.txt", new byte[] { 1 });
            Directory.CreateDirectory(Path.Combine(_sub, "deep"));
            string b = MakeFile(Path.Combine("deep", "b.txt"), new byte[] { 2 });
            string list = Path.Combine(_dir, output);

            // The listing includes files in nested folders as full paths.
            Assert.Equal(0, Run("-d", _sub, "-o", list).Code);

            // XML listings hold each path in the name attribute of file elements under the root,
            // while text listings hold one path per line.
            IEnumerable<string> names = output.EndsWith(".xml")
                ? XDocument.Load(list).Root.Elements("file").Select(e => (string)e.Attribute("name"))
                : File.ReadAllLines(list);
            // Both sides are sorted because listing order is not asserted.
            Assert.Equal(new[] { a, b }.OrderBy(n => n), names.OrderBy(n => n));
        }

        [Theory]
        [InlineData("list.txt", "out.txt")]
        [InlineData("list.xml", "out.xml")]
        [InlineData("list.txt", "out.xml")]
        [InlineData("list.xml", "out.txt")]
        public void Bom_WritesEachListedFilesChecksumOverThreads(string input, string output)
        {
            var expected = new Dictionary<string, string>();
            for (int i = 0; i < 5; i++)
            {
                byte[] content = Encoding.ASCII.GetBytes("file" + i);
                // Expected values are lowercase hex MD5 strings keyed by full path.
                expected[MakeFile("f" + i + ".txt", content)] = Convert.ToHexString(MD5.HashData(content)).ToLower();
            }
            string list = Path.Combine(_dir, input);
            string result = Path.Combine(_dir, output);
            // The list is made by -d, so the four cases cover every pairing of list and result
            // formats.
            Assert.Equal(0, Run("-d", _sub, "-o", list).Code);

            Assert.Equal(0, Run("-b", list, "-o", result, "-t", "2", "-m", "md5").Code);

            // Results map path to checksum, as element text under a name attribute in XML or as
            // tab-separated lines in text.
            var actual = output.EndsWith(".xml")
                ? XDocument.Load(result).Root.Elements("file").ToDictionary(e => (string)e.Attribute("name"), e => e.Value)
                : File.ReadAllLines(result).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1]);
            Assert.Equal(expected.OrderBy(p => p.Key), actual.OrderBy(p => p.Key));
        }

        [Fact]
        public void Errors_GiveExitCodeOne()
        {
            string missing = Path.Combine(_sub, "missing.txt");
            var file = Run("-f", missing, "-v");
            Assert.Equal(1, file.Code);
            Assert.Contains("File does not exist: " + missing, file.Output);

            // Using -d without -o fails.
            Assert.Equal(1, Run("-d", _sub).Code);
            // A folder that doesn't exist fails.
            Assert.Equal(1, Run("-d", Path.Combine(_dir, "nope"), "-o", Path.Combine(_dir, "list.txt")).Code);

            string list = Path.Combine(_dir, "list.txt");
            File.WriteAllLines(list, new[] { MakeFile("a.txt", new byte[] { 1 }), missing });
            string output = Path.Combine(_dir, "out.txt");
            Assert.Equal(1, Run("-b", list, "-o", output).Code);
            // A failed -b run leaves no result file, not even one holding the good entry.
            Assert.False(File.Exists(output));
        }
    }
}
