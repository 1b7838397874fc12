/*
 * Parses a delimited text file line by line into objects built by a caller-supplied factory, with
 * each column mapped to a header name. The column order comes either from the constructor's header
 * list or from the first non-comment line. Each data line fills a name-to-value dictionary that is
 * handed to the factory. Lines whose column count differs from the configured header count are
 * skipped, factory failures are traced and dropped, and header errors stop the read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace IntegrityCheckTool
{
    /// <summary>
    /// Reader for plain text file with (key-value pair) values in lines.
    /// </summary>
    /// <remarks>
    /// This reader is highly inflexible in nature, being originally intended
    /// for parsing .csv-formatted (comma-separated value) file
    /// containing only one single line type.
    /// </remarks>
    internal sealed class PlainFileReader<T>
    {
        /// <summary>
        /// When true, the first non-comment line of the file gives the column order; when false,
        /// the constructor's header list does.
        /// </summary>
        private readonly bool explicitHeaders;
        private readonly string delimiter;
        private readonly string commentLineMarker;
        private readonly string[] headers;

        public PlainFileReader(
            bool explicitHeaders, 
            string delimiter, 
            string commentLineMarker, 
            IEnumerable<string> headers)
        {
            this.explicitHeaders = explicitHeaders;
            this.delimiter = delimiter;
            this.commentLineMarker = commentLineMarker;
            this.headers = headers.ToArray();
        }

        public IEnumerable<T> Read(string path, Func<Dictionary<string, string>, T> factory)
        {
            // One dictionary is reused for every line and overwritten in place, so the factory
            // must copy what it needs rather than keep the instance.
            var fields = new Dictionary<string, string>();
            // A null map means the header row has not been read yet.
            var headersMap = explicitHeaders ? null : GetHeadersOrder(headers);
            var result = new List<T>();

            foreach (var line in File.ReadLines(path))
            {
                // skip comment line
                if (line.StartsWith(commentLineMarker))
                    continue;

                var splitted = line.Split(new[] { delimiter }, StringSplitOptions.None);
                if (headersMap is null)
                {
                    headersMap = GetHeadersOrder(splitted);
                }
                // Empty line at end of file gives one empty ("") entry in array - do not process it as is.
                else if(splitted.Length == headers.Length)  
                {
                    foreach (var item in headersMap)
                        fields[item.Key] = splitted[item.Value];

                    // A factory exception skips only this line: it is traced with path and
                    // content, and reading continues.
                    ExecuteSafe(() =>
                    {
                        var item = factory(fields);
                        result.Add(item);

                    }, exception => Trace.TraceError(
                        $"Unexpected error while parsing data from file:{Environment.NewLine}" +
                        $"\tPath: {path}{Environment.NewLine}" +
                        $"\tContent line: {line}{Environment.NewLine}" +
                        $"\tError: {exception}"));
                }
            }

            return result;
        }

        /// <summary>
        /// Maps each header name to its column index, e.g. "Size;Path;Hash;Version" gives Size 0,
        /// Path 1, Hash 2, Version 3. Unknown or repeated names throw InvalidDataException, which
        /// escapes Read.
        /// </summary>
        private Dictionary<string, int> GetHeadersOrder(IEnumerable<string> documentHeaders)
        {
            var headerOrder = new Dictionary<string, int>();

            int order = 0;
            foreach (var h in documentHeaders)
            {
                if (!headers.Contains(h))
                    throw new InvalidDataException($"Unexpected header name: '{h}'");

                if (headerOrder.ContainsKey(h))
                    throw new InvalidDataException($"Duplicate header name: '{h}'");

                headerOrder[h] = order++;
            }
            return headerOrder;
        }

        private static void ExecuteSafe(Action action, Action<Exception> onError)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }
    }
}
