// Stand-in for the Team Foundation Server: one team project collection kept in the
// tab-separated text file named by the environment variable TFS_COLLECTION_FILE.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Microsoft.TeamFoundation.VersionControl.Client")]

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    /// <summary>
    /// The collection file: a row a line, its cells separated by tabs, the first cell naming its kind
    /// </summary>
    internal static class CollectionFile
    {
        private static string FileName
        {
            get { return Environment.GetEnvironmentVariable("TFS_COLLECTION_FILE"); }
        }

        internal static List<string[]> Read()
        {
            return File.ReadAllLines(FileName).Select(line => line.Split('\t')).ToList();
        }

        internal static void Write(List<string[]> rows)
        {
            File.WriteAllLines(FileName, rows.Select(row => string.Join("\t", row)));
        }

        /// <summary>
        /// The id after the highest of the rows of a kind
        /// </summary>
        internal static int NextId(List<string[]> rows, string kind)
        {
            return rows.Where(row => row[0] == kind).Select(row => int.Parse(row[1])).DefaultIfEmpty().Max() + 1;
        }
    }
}
