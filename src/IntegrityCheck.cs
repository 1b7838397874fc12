/*
 * Compares a folder with a list of expected files and sorts every mismatch into missing, changed
 * or unexpected paths. A Context is built from the verification file's path, which fixes the
 * target folder and turns the exclude patterns into case-insensitive regular expressions. Validate
 * first checks each listed entry for existence, size, file version and SHA-256 hash, then walks
 * every file under the folder to find ones that are neither listed nor excluded.
 * FormatSummaryReport turns the Result into the text shown to the user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace IntegrityCheckTool
{
    /// <summary>
    /// Checks that a folder's files match their integrity validation data:
    /// nothing missing, nothing changed, nothing unexpected.
    /// </summary>
    internal static class IntegrityCheck
    {
        public sealed class Context
        {
            private readonly Regex[] excludeMasks;

            /// <summary>
            /// Masks use '*' for any run of characters and '?' for one; case and '/' or '\' do not matter.
            /// </summary>
            private Context(string targetDir, string[] excludePatterns)
            {
                TargetDir = targetDir;
                ExcludePatterns = excludePatterns;
                // Each mask gets '/' separators and is regex-escaped, then the escaped '\*' and
                // '\?' become '.*' and '.', anchored at both ends; e.g. "*.tm?" becomes ^.*\.tm.$,
                // which matches "Y.TMP" under IgnoreCase, while a literal '.' stays escaped.
                excludeMasks = excludePatterns
                    .Select(mask => new Regex("^" + Regex.Escape(mask.Replace('\\', '/')).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase))
                    .ToArray();
            }

            public string TargetDir { get; }
            public string[] ExcludePatterns { get; }

            /// <summary>
            /// Target folder is the folder of the verification file; the file itself is excluded.
            /// </summary>
            public static Context CreateFromFile(string integrityFilePath, string[] excludes)
            {
                if (!File.Exists(integrityFilePath))
                    throw new FileNotFoundException($"Integrity validation data file not found: {integrityFilePath}", integrityFilePath);

                var fullPath = Path.GetFullPath(integrityFilePath);
                // The verification file's own name is added as a mask so it is never reported as
                // unexpected; a null exclude list is treated as empty.
                var patterns = (excludes ?? new string[0]).Append(Path.GetFileName(fullPath)).ToArray();
                return new Context(Path.GetDirectoryName(fullPath), patterns);
            }

            public bool IsExcluded(string relativePath)
            {
                // Backslashes become '/' so a relative path with either separator is tested
                // against the same '/'-based masks.
                return excludeMasks.Any(mask => mask.IsMatch(relativePath.Replace('\\', '/')));
            }
        }

        public sealed class Result
        {
            public int CheckedCount { get; set; }
            public List<string> Missing { get; } = new List<string>();
            public List<string> Changed { get; } = new List<string>();
            public List<string> Unexpected { get; } = new List<string>();

            /// <summary>
            /// CheckedCount plays no part; success only needs all three lists to be empty.
            /// </summary>
            public bool IsSuccess => Missing.Count == 0 && Changed.Count == 0 && Unexpected.Count == 0;
        }

        public static Result Validate(Context context, IEnumerable<FileIntegrityInfo> content)
        {
            var result = new Result();
            // Full paths of the listed entries, compared without case, which the second pass uses
            // to tell listed files from unexpected ones.
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var info in content)
            {
                // GetFullPath resolves a relative entry path against the process's current
                // directory, not against TargetDir.
                var fullPath = Path.GetFullPath(info.Path);
                var relativePath = Path.GetRelativePath(context.TargetDir, fullPath);
                listed.Add(fullPath);
                // Counted before the existence check, so missing entries are included in
                // CheckedCount.
                result.CheckedCount++;

                if (!File.Exists(fullPath))
                {
                    result.Missing.Add(relativePath);
                    continue;
                }

                var differences = new List<string>();
                // All three checks run even after one fails, so the Changed entry names every
                // difference, e.g. "a.txt (size, version, hash)".
                if (new FileInfo(fullPath).Length != info.Size)
                    differences.Add("size");
                // A null FileVersion is mapped to "" so it equals an entry whose version is empty.
                if ((FileVersionInfo.GetVersionInfo(fullPath).FileVersion ?? "") != info.Version)
                    differences.Add("version");
                using (var stream = File.OpenRead(fullPath))
                {
                    // The hash is computed from a stream, so the file is not read into memory
                    // first.
                    if (!SHA256.HashData(stream).SequenceEqual(info.Hash))
                        differences.Add("hash");
                }

                if (differences.Count != 0)
                    result.Changed.Add($"{relativePath} ({string.Join(", ", differences)})");
            }

            // Second pass: every file in every subfolder is unexpected unless its full path was
            // listed or an exclude mask matches its relative path.
            foreach (var file in Directory.EnumerateFiles(context.TargetDir, "*", SearchOption.AllDirectories))
            {
                var relativePath = Path.GetRelativePath(context.TargetDir, file);
                if (!listed.Contains(file) && !context.IsExcluded(relativePath))
                    result.Unexpected.Add(relativePath);
            }

            return result;
        }

        public static string FormatSummaryReport(Result result, TimeSpan elapsed)
        {
            var report = new StringBuilder();
            report.AppendLine($"Checked: {result.CheckedCount} file(s); missing: {result.Missing.Count}, changed: {result.Changed.Count}, unexpected: {result.Unexpected.Count}");
            result.Missing.ForEach(path => report.AppendLine($"   Missing: {path}"));
            result.Changed.ForEach(path => report.AppendLine($"   Changed: {path}"));
            result.Unexpected.ForEach(path => report.AppendLine($"Unexpected: {path}"));
            report.AppendLine($"Elapsed: {elapsed}");
            // The final line carries the words PASSED or FAILED.
            report.Append(result.IsSuccess ? "Result: PASSED, the folder matches its verification data." : "Result: FAILED, the folder does not match its verification data.");
            return report.ToString();
        }
    }
}
