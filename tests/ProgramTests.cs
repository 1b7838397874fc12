/*
 * End-to-end tests that run the built program through the dotnet host on a fresh temporary folder
 * and check its output streams and exit code. The constructor creates a.txt, sub/b.txt and a
 * catalog describing both, so every test starts from a folder that passes; each test then deletes,
 * edits or adds files, or rewrites the catalog, before running. Line hashes a file's current
 * bytes, so it records whatever state the file has when called. Dispose deletes the folder with
 * everything in it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace IntegrityCheckTool.Tests
{
    /// <summary>
    /// Runs the built program as its users do, on a folder made by each test.
    /// </summary>
    public sealed class ProgramTests : IDisposable
    {
        private const int ErrorExitCode = 255; // -1, as Linux shows it

        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own unique folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "world");
            // Text files have no version resource, so empty versions make this first catalog pass.
            WriteCatalog(Line("a.txt", ""), Line("sub/b.txt", ""));
        }

        private string CatalogOption => $"-c={Path.Combine(folder, ".catalog.integrity.csv")}";

        public void Dispose() => Directory.Delete(folder, true);

        private string Line(string path, string version)
        {
            var bytes = File.ReadAllBytes(Path.Combine(folder, path));
            // Row format is path;size;version;Base64 SHA-256, e.g. "a.txt;5;;" followed by the
            // hash of "hello".
            return $"{path};{bytes.Length};{version};{Convert.ToBase64String(SHA256.HashData(bytes))}";
        }

        private void WriteCatalog(params string[] lines)
        {
            // A comment line and the header come before the rows; the header names are checked, as
            // the 'Bytes' case below shows.
            File.WriteAllText(Path.Combine(folder, ".catalog.integrity.csv"), $"# test data\nPath;Size;Version;Hash\n{string.Join("\n", lines)}\n");
        }

        private static (int ExitCode, string Out, string Err) Run(params string[] args)
        {
            // Both streams are redirected so tests can assert on normal output and errors
            // separately.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "IntegrityCheckTool.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);

            using (var process = Process.Start(start))
            {
                // Stderr is read asynchronously while stdout is read to the end, so a child that
                // fills one pipe cannot stall waiting on the other.
                var err = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, err.Result);
            }
        }

        [Fact]
        public void HelpPrintsOptionsAndCommandLineErrorsEndWithError()
        {
            var help = Run("-h");
            Assert.StartsWith("Catalog Integrity Check Tool v.", help.Out);
            Assert.Contains("Brarovo software", help.Out);
            Assert.Contains("-c=FILE", help.Out);
            // Even -h exits with the error code, because the required catalog path is absent; help
            // text goes to stdout and the error to stderr.
            Assert.StartsWith("Command line is invalid: Required path", help.Err);
            Assert.Equal(ErrorExitCode, help.ExitCode);

            var unknown = Run("-x");
            Assert.Contains("Unknown parameter(s) in command line: -x", unknown.Err);
            // Unknown parameters are reported only on stderr.
            Assert.DoesNotContain("Unknown parameter", unknown.Out);
            Assert.Equal(ErrorExitCode, unknown.ExitCode);
        }

        [Fact]
        public void IntactFolderPasses()
        {
            var result = Run(CatalogOption);
            Assert.Contains("PASSED", result.Out);
            Assert.Equal(0, result.ExitCode);
        }

        [Fact]
        public void MissingOrChangedFileFails()
        {
            File.Delete(Path.Combine(folder, "sub", "b.txt"));
            var missing = Run(CatalogOption);
            // The expected "sub/b.txt" uses '/', the separator Path.GetRelativePath gives on
            // Linux.
            Assert.Contains("Missing: sub/b.txt", missing.Out);
            // A failed check exits with 1, unlike the 255 of a command-line or data error.
            Assert.Equal(1, missing.ExitCode);

            // "jello" has the same length as "hello", so only the hash differs; sub/b.txt is still
            // missing, so this run fails on that too.
            File.WriteAllText(Path.Combine(folder, "a.txt"), "jello");
            var changed = Run(CatalogOption);
            Assert.Contains("Changed: a.txt (hash)", changed.Out);
            Assert.Equal(1, changed.ExitCode);

            // The row is taken while a.txt holds "jello" (5 bytes) with version "1.0"; writing
            // "hello!" (6 bytes) then changes the size and the hash, and the text file's empty
            // version differs from "1.0".
            WriteCatalog(Line("a.txt", "1.0"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hello!");
            Assert.Contains("Changed: a.txt (size, version, hash)", Run(CatalogOption).Out);
        }

        [Fact]
        public void UnexpectedFileFailsUnlessAnExcludeMaskMatches()
        {
            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            File.WriteAllText(Path.Combine(folder, "logs", "x.log"), "");
            File.WriteAllText(Path.Combine(folder, "Y.TMP"), "");

            var unexpected = Run(CatalogOption);
            Assert.Contains("Unexpected: logs/x.log", unexpected.Out);
            Assert.Contains("Unexpected: Y.TMP", unexpected.Out);
            Assert.Equal(1, unexpected.ExitCode);

            Assert.Equal(0, Run(CatalogOption, "-e=LOGS/*;*.tm?").ExitCode);
            // A backslash in a mask works like '/'.
            Assert.Equal(0, Run(CatalogOption, @"-e=logs\*;*.tmp").ExitCode);
        }

        [Fact]
        public void BadVerificationDataIsReported()
        {
            var notFound = Run($"-c={Path.Combine(folder, "none.csv")}");
            Assert.Contains("not found", notFound.Err);
            Assert.Equal(ErrorExitCode, notFound.ExitCode);

            // A header with 'Bytes' instead of 'Size' and no rows.
            File.WriteAllText(Path.Combine(folder, ".catalog.integrity.csv"), "Path;Bytes;Version;Hash\n");
            var badHeader = Run(CatalogOption);
            Assert.Contains("Unexpected header name: 'Bytes'", badHeader.Err);
            Assert.Equal(ErrorExitCode, badHeader.ExitCode);

            // A bad Base64 hash is reported as a parse error, yet the check still runs without
            // that row, so a.txt shows up as unexpected and the exit code is 1, not 255.
            WriteCatalog("a.txt;5;;not Base64", Line("sub/b.txt", ""));
            var badHash = Run(CatalogOption);
            Assert.Contains("Unexpected error while parsing data", badHash.Err);
            Assert.Contains("Unexpected: a.txt", badHash.Out);
            Assert.Equal(1, badHash.ExitCode);
        }

        [Fact]
        public void SystemInformationPingsHostAndStillChecks()
        {
            // Pings loopback with the 1472-byte payload; printing system information does not stop
            // the check from running.
            var result = Run("-i", "-p", "127.0.0.1", CatalogOption);
            Assert.Contains("Processors:", result.Out);
            Assert.Contains("Ping: 127.0.0.1 (MTU 1472): Success", result.Out);
            Assert.Contains("PASSED", result.Out);
            Assert.Equal(0, result.ExitCode);
        }
    }
}
