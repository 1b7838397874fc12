/*
 * Entry point of a command-line tool that parses options, sets up console tracing and checks a
 * folder against a semicolon-delimited verification file. ExecuteCheck builds the check context
 * from the file path, loads records through PlainFileReader, and passes them to IntegrityCheck for
 * validation and a timed summary. Main turns option errors and the listed file and data exceptions
 * into traced errors, and returns a ToolExitCode value as the process exit code.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IntegrityCheckTool
{
    internal static class Program
    {
        /// <summary>
        /// -1 means the run could not complete, 0 that validation passed, and 1 that the check ran
        /// but reported failure.
        /// </summary>
        public enum ToolExitCode
        {
            Error = -1,
            Success = 0,
            Failed = 1
        }

        /// <summary>
        /// Column names of the verification file; they are both the allowed header set and the keys
        /// the record factory reads.
        /// </summary>
        private static class IntegrityFileFieldNames
        {
            public const string Path = "Path";
            public const string Size = "Size";
            public const string Version = "Version";
            public const string Hash = "Hash";
        }

        /// <summary>
        /// Gives a year span when the current year is later than the start year, otherwise only the
        /// current year.
        /// </summary>
        private static string GetCopyrightString()
        {
            int startYear = 2024;
            int curYear = DateTime.Today.Year;

            var dateStr = startYear < curYear ? $"{startYear}-{curYear}" : $"{curYear}";
            return $"© {dateStr} Brarovo software, inc.";
        }

        public static int Main(string[] args)
        {
            // With no arguments help is printed, but the missing -c path still ends the run with a
            // command-line error.
            bool showHelp = args.Length == 0;
            string targetPath = null;
            string serverHost = null;
            bool showSystemInfo = false;
            string[] excludesPatterns = null;

            // The excludes option takes an optional value: given without one, the patterns stay
            // null, and "a;;b" yields two patterns because empty entries are removed. The ping
            // host is used only when system information is requested.
            var options = new Mono.Options.OptionSet
            {
                { "Usage:" },
                { "c=", "Check folder integrity. {FILE} - path to file with verification data located in target folder. If the parameter value contains spaces, it must be enclosed in double quotes. Example: -c=\"%programfiles%\\BRAND_NAME\\RMS\\Front.Net\\.catalog.integrity.csv\". Required.", v => targetPath = v },
                { "i|info", "Show system information. Optional.", v => showSystemInfo = v != null },
                { "p|ping=", "Server {Host} for ping with MTU 1472. Optional.", v => serverHost = v },
                { "e|excludes:", "Semicolon separated list of file path masks to skip when reading target directory content. Optional.", v => excludesPatterns = v?.Split(new [] { ';' }, StringSplitOptions.RemoveEmptyEntries) },
                { "h|?|help", "how this message and exit", v => showHelp = v != null },
            };

            // Verbose with the Error bits removed keeps Warning, Information and Verbose, while
            // the second filter passes Critical and Error, so each event passes exactly one of the
            // two filters.
            Trace.Listeners.Add(new CustomConsoleTraceListener { Filter = new EventTypeFilter(SourceLevels.Verbose & ~SourceLevels.Error) });
            Trace.Listeners.Add(new CustomConsoleTraceListener(throwToStderr: true) { Filter = new EventTypeFilter(SourceLevels.Error) });

            Trace.TraceInformation("Catalog Integrity Check Tool v.1.0.18+cfc0856301");
            Trace.TraceInformation(GetCopyrightString() + Environment.NewLine);

            // Stays Error unless ExecuteCheck returns, so every caught exception below yields exit
            // code -1.
            var result = ToolExitCode.Error;

            try
            {
                var extras = options.Parse(args);

                // Unknown arguments are reported and help is printed, yet the check still runs if
                // a target path was given.
                if (extras.Count != 0)
                {
                    Trace.TraceError($"Unknown parameter(s) in command line: {string.Join(" ", extras)}");
                }

                if (extras.Count != 0 || showHelp)
                {
                    options.WriteOptionDescriptions(Console.Out);
                }

                if (string.IsNullOrEmpty(targetPath))
                {
                    throw new Mono.Options.OptionException("Required path to verification data file. Use option '-c' to specify.", "");
                }

                if (showSystemInfo)
                {
                    Trace.TraceInformation(HardwareInfo.Get(serverHost));
                }

                // Exceptions of types not caught below leave Main unhandled.
                result = ExecuteCheck(targetPath, excludesPatterns) ? ToolExitCode.Success : ToolExitCode.Failed;
            }
            catch (Mono.Options.OptionException e)
            {
                Trace.TraceError($"Command line is invalid: {e.Message}");
            }
            catch (FileNotFoundException e)
            {
                Trace.TraceError(e.Message);
            }
            catch (NotSupportedException e)
            {
                Trace.TraceError(e.Message);
            }
            catch (InvalidDataException e)
            {
                Trace.TraceError(e.Message);
            }
            catch (DirectoryNotFoundException e)
            {
                Trace.TraceError(e.Message);
            }
            catch (UnauthorizedAccessException e)
            {
                Trace.TraceError(e.Message);
            }

            return (int)result;
        }


        private static bool ExecuteCheck(string targetPath, string[] excludes)
        {
            var integrityContext = IntegrityCheck.Context.CreateFromFile(targetPath, excludes);
            // The target directory gets a trailing separator before it is shown and combined with
            // each record path.
            var rootDir = $"{integrityContext.TargetDir}{Path.DirectorySeparatorChar}";

            Trace.TraceInformation($"Data source: {targetPath}");
            Trace.TraceInformation($" Target dir: {rootDir}");
            Trace.TraceInformation($"   Excludes: {string.Join(", ", integrityContext.ExcludePatterns)}{Environment.NewLine}");

            var stopwatch = Stopwatch.StartNew();

            Trace.TraceInformation($"Loading integrity validation data...");

            // With explicitHeaders true, the first non-comment line of the file supplies the
            // column order; lines starting with "#" are skipped.
            var reader = new PlainFileReader<FileIntegrityInfo>(explicitHeaders: true, delimiter: ";", "#",
                new[]
                {
                    IntegrityFileFieldNames.Path,
                    IntegrityFileFieldNames.Size,
                    IntegrityFileFieldNames.Version,
                    IntegrityFileFieldNames.Hash
                });
            var integrityInfoContent = reader.Read(targetPath, record =>
            {
                // Path.Combine returns the record path alone when it is rooted, so only relative
                // entries resolve under the target directory.
                var path = Path.Combine(rootDir, record[IntegrityFileFieldNames.Path]);
                // A size that is not a valid int becomes 0 and the record is kept, while an
                // invalid Base64 hash throws and the reader drops that line with a traced error.
                var size = int.TryParse(record[IntegrityFileFieldNames.Size], out var parsedSize) ? parsedSize : 0;
                var version = record[IntegrityFileFieldNames.Version];
                var hashBase64String = record[IntegrityFileFieldNames.Hash];
                return new FileIntegrityInfo(path, size, version, Convert.FromBase64String(hashBase64String));
            });

            // Read returns a filled list, so the stopwatch covers both loading and validation.
            var checkResult = IntegrityCheck.Validate(integrityContext, integrityInfoContent);

            stopwatch.Stop();
            Trace.TraceInformation($"Complete.");
            Trace.TraceInformation(IntegrityCheck.FormatSummaryReport(checkResult, stopwatch.Elapsed));

            return checkResult.IsSuccess;
        }
    }
}
