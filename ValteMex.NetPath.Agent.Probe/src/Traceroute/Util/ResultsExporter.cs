/*
 * Writes traceroute results as text files into a fixed folder under the common application data
 * directory. There is one file per prefix, endpoint, target address and local date, opened for
 * append, so repeated runs on the same day add to the same file. ExportFullResults turns each hop
 * into a row of string fields and builds one composite format string whose column widths come from
 * the longest value in each column. It then writes every row through that format. ExportPaths
 * writes each path of the job on its own line behind a timestamp, and both methods create the
 * folder first and open the file with read sharing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ValteMex.NetPath.Agent.Probe.Traceroute.Jobs;

namespace ValteMex.NetPath.Agent.Probe.Traceroute.Util
{
    internal sealed class ResultsExporter
    {
        public static readonly ResultsExporter Default = new ResultsExporter();

        /// <summary>
        /// Its length fixes the number of columns in every row and in the format string; a true
        /// entry yields a negative width in getFormat, so that column is padded on the right
        /// (left-aligned).
        /// </summary>
        private static readonly bool[] PrintColumnLeftAligned = new[] {true, true, true, true, true, true, true};

        private static readonly string LogFolderName = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\\\ValteMex\\\\Logs\\\\NetPath\\\\FullResults\\\\";

        private ResultsExporter()
        {
        }

        public void ExportFullResults(ITracerouteJob job, IList<HopInfo> hops)
        {
            var rows = GetRows(hops);
            // The widths depend on every row, so all hops are turned into rows before the first
            // line is written; the format applies only to the rows of this call, so widths can
            // differ between blocks appended by separate calls.
            var format = this.getFormat(GetRows(hops));
            Directory.CreateDirectory(LogFolderName);
            // A missing target address is written as "unknown" in the file name.
            using (var logStream = new FileStream(LogFolderName + "Full_" + job.JobSettings.Endpoint + "_" + (job.TargetIp?.ToString() ?? "unknown") + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(logStream, Encoding.Unicode))
            {
                foreach (var row in rows)
                {
                    // Each row supplies exactly one argument per placeholder, since GetRows and
                    // getFormat both size themselves by the length of PrintColumnLeftAligned.
                    writer.Write($"{format}\r\n", row.Cast<object>().ToArray());
                }
            }
        }

        private IEnumerable<string[]> GetRows(IEnumerable<HopInfo> hops)
        {
            // For each hop, joins the column indexes 0 to PrintColumnLeftAligned.Length - 1 with
            // the FormatFields values by position. A null value becomes an empty string, an index
            // with no value also becomes an empty string, and values past the last index are
            // dropped; with six fields and seven indexes, index 6 of every row is empty.
            return hops.Select(hop => Enumerable.Range(0, PrintColumnLeftAligned.Length)
                    .GroupJoin(this.FormatFields(hop)
                            .Select((value, i) => new { Index = i, Value = value ?? string.Empty }),
                        i => i, f => f.Index,
                        (i, fg) => new { Index = i, fg })
                    .Select(a => new { a, f = a.fg.SingleOrDefault() })
                    .Select(a => a.f != null ? a.f.Value : string.Empty)
                    .ToArray())
                .ToArray();
        }

        /// <summary>
        /// Produces the text of each column in order: TTL with invariant digits, then response time
        /// with an " ms" suffix (12 gives "12 ms", no value gives "N/A ms"), then host name,
        /// address, ICMP extension (empty when None) and the message, which may stay null.
        /// </summary>
        public string[] FormatFields(HopInfo hop)
        {
            return new[]
            {
                hop.Ttl.ToString(CultureInfo.InvariantCulture),
                (hop.Responsetime.HasValue ? hop.Responsetime.ToString() : "N/A") + " ms",
                hop.Fqdn ?? string.Empty,
                hop.Ipaddr?.ToString() ?? string.Empty,
                hop.IcmpExtension == IcmpExtension.None ? string.Empty : hop.IcmpExtension.ToString(),
                hop.Msg
            };
        }

        private string getFormat(IEnumerable<string[]> rows)
        {
            // Builds one placeholder per column from its index and width, joined by two spaces; a
            // width is the longest value in that column, or 0 when there are no rows. Example:
            // column 0 values "1" and "12" with column 1 values "5 ms" and "N/A ms" give "{0,-2}
            // {1,-6}" as the first two placeholders.
            return string.Join("  ", Enumerable.Range(0, PrintColumnLeftAligned.Length)
                .Select(i => new
                {
                    i,
                    colWidth = rows.Where(row => row[i] != null)
                        .Select(row => row[i].Length)
                        .Aggregate(0, Math.Max)
                })
                .Select(a => string.Format(CultureInfo.InvariantCulture, "{{{0},{1}}}", a.i,
                    PrintColumnLeftAligned[a.i] ? -a.colWidth : a.colWidth)));
        }

        public void ExportPaths(ITracerouteJob job, bool isConsolidatedPath, string tagetsiteIp)
        {
            // Read once, so every line written by this call carries the same time.
            string currentTime = DateTime.Now.ToLongTimeString();
            Directory.CreateDirectory(LogFolderName);
            string filepre = isConsolidatedPath ? "ConsolidatedPath_" : "Path_";
            using (var logStream = new FileStream(LogFolderName + filepre + job.JobSettings.Endpoint + "_" + (job.TargetIp?.ToString() ?? "unknown") + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt", FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(logStream, Encoding.Unicode))
            {
                // With no paths nothing is written, but the folder and the file are still created.
                if (job.Paths.Count > 0)
                {
                    writer.WriteLine(string.Join(Environment.NewLine, job.Paths.Select(x => currentTime + "\t" + x)));
                }
            }
        }
    }
}
