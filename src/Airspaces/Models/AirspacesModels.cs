/*
 * Holds the outcome of an airspace parse, a loaded-record count plus warnings with a joined
 * summary, and one string-only row for a load log. Neither type does anything beyond its computed
 * properties.
 */
using DarkUI.Docking;
using DarkUI.Forms;
using GMap.NET;
using GMap.NET.WindowsForms;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO.Compression;
using System.Linq;
using System.Security;
using System.Windows.Forms;

namespace AirspacesPlugin
{
    public class AirspaceParseResult
    {
        public int RecordsLoaded { get; set; }
        /// <summary>
        /// Starts as an empty list, so a fresh result reports no warnings.
        /// </summary>
        public List<string> Warnings { get; set; } = new List<string>();
        public bool HasWarnings => Warnings.Count > 0;
        /// <summary>
        /// Warnings "a" and "b" give "a; b"; with no warnings this is an empty string.
        /// </summary>
        public string WarningSummary => HasWarnings ? string.Join("; ", Warnings) : "";
    }

    public class AirspaceLoadLogEntry
    {
        public string DateTimeUtc { get; set; }
        public string DateTimeLocal { get; set; }
        public string Scope { get; set; }
        public string FileName { get; set; }
        public string Source { get; set; }
        public string Status { get; set; }
        public string Details { get; set; }
    }
}
