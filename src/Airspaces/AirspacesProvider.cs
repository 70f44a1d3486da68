/*
 * Keeps a local SQLite database of UAS geographical zones and fills it from OpenAir text, GeoJSON
 * files (plain or ED-269 style) and zip archives holding them. Operator files go through
 * ImportFiles, and country files go through Download to a kept local copy that Rebuild then reads
 * back. Both paths parse with ReadFile into a ParsedFile, record the outcome in load_log through
 * ReadLogged, and write with Store, which saves each outline as text beside its bounding box. The
 * map and the geo-awareness checks read zones back by bounding box through ReadRecords. Each
 * database access in this class holds _dbLock on a fresh connection, and the schema is created on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using GMap.NET;
using Newtonsoft.Json.Linq;
using Utilities;

namespace AirspacesPlugin
{
    /// <summary>
    /// One zone as stored and read back: the text fields keep the source's own wording, and only
    /// ZoneEffect is normalized.
    /// </summary>
    public struct DataEntry
    {
        /// <summary>
        /// The source's class or restriction as given: the OpenAir AC value or the GeoJSON
        /// restriction property.
        /// </summary>
        public string AreaType;
        // The UAS zone effect as given in the data
        public string ZoneEffect;
        // The reason of the zone
        public string ZoneReason;
        /// <summary>
        /// OpenAir records with a blank name are dropped by the reader with a warning.
        /// </summary>
        public string AreaName;
        /// <summary>
        /// Upper limit as text that ReadZoneLimit reads; for GeoJSON it is built by LimitText, e.g.
        /// "120 M AGL".
        /// </summary>
        public string AreaHighest;
        public string AreaLowest;
        /// <summary>
        /// One outline; the readers keep only outlines of three or more points, and Store needs at
        /// least one point to work out the bounding box.
        /// </summary>
        public List<PointLatLng> Polygons;
        // The applicability country when known
        public string Country;
        // Installed by the operator rather than read from the data
        public bool IsCustom;
    }

    /// <summary>
    /// State of the OpenAir reader between a V line and the DA, DB or DC lines that use it; reset
    /// at each AC record.
    /// </summary>
    public struct AreaVariable
    {
        /// <summary>
        /// +1 draws arcs clockwise (the start value and "V D=+"), -1 after "V D=-".
        /// </summary>
        public int Direction;
        /// <summary>
        /// The name of the last V variable, upper-cased; only X and D change anything.
        /// </summary>
        public string Type;
        /// <summary>
        /// The arc center set by "V X=", used by every later arc of the same record.
        /// </summary>
        public PointLatLng Coordinate;
    }

    /// <summary>
    /// A zone limit, in meters
    /// </summary>
    public struct ZoneLimit
    {
        // The limit could be read
        public bool Readable;
        // GND: the ground itself
        public bool Ground;
        // UNL: no limit
        public bool Unlimited;
        /// <summary>
        /// The limit's value in meters; it stays 0 for GND, UNL and unreadable text.
        /// </summary>
        public double Meters;
        // Above Ground Level: the meters are relative to the ground under the zone
        public bool AboveGround;
    }

    /// <summary>
    /// The local database of UAS geographical zones: read from OpenAir and GeoJSON files, imported
    /// or downloaded per country, and queried by the map and the geo-awareness checks
    /// </summary>
    public class AirspacesProvider
    {
        /// <summary>
        /// The one shared provider, used by GeoAwareness for every zone query.
        /// </summary>
        public static AirspacesProvider Instance { get; } = new AirspacesProvider();
        // country name -> URL of its published geo awareness file
        public static Dictionary<string, string> _airspaces_URL = new Dictionary<string, string>();

        // an unlimited upper limit: above any display limit, yet printable
        private const float UNLIMITED_METERS = 500000000f;
        /// <summary>
        /// Meters per foot, used for feet heights and flight levels.
        /// </summary>
        private const double FEET = 0.3048;
        /// <summary>
        /// Meters per nautical mile; OpenAir arc and circle radii are given in nautical miles.
        /// </summary>
        private const double NAUTICAL_MILE = 1852;
        /// <summary>
        /// The scope and sources.country of operator-installed zones; these get no local copy, so
        /// Rebuild never touches them.
        /// </summary>
        private const string CUSTOM = "Custom";
        // the database is used from the UI, the update worker, the map and the geo-awareness threads
        private static readonly object _dbLock = new object();
        /// <summary>
        /// Failures of the current ParseDataSetToDataBase run only, kept in memory for
        /// GetLoadFailureSummary; the lasting history is the load_log table.
        /// </summary>
        private readonly List<AirspaceLoadLogEntry> _failures = new List<AirspaceLoadLogEntry>();

        /// <summary>
        /// The min and max columns hold each zone's bounding box so ReadRecords can filter by
        /// overlap without parsing polygons. zones.source_id points to the sources row written just
        /// before them by Store. ResetDatabase leaves load_log untouched.
        /// </summary>
        private const string SCHEMA = @"
CREATE TABLE IF NOT EXISTS zones (id INTEGER PRIMARY KEY, source_id INTEGER, area_type TEXT, zone_effect TEXT,
  zone_reason TEXT, area_name TEXT, area_highest TEXT, area_lowest TEXT, polygon TEXT, country TEXT, is_custom INTEGER,
  min_lat REAL, max_lat REAL, min_lng REAL, max_lng REAL);
CREATE TABLE IF NOT EXISTS sources (id INTEGER PRIMARY KEY, name TEXT, country TEXT, is_custom INTEGER,
  loaded TEXT, zones INTEGER, comments TEXT);
CREATE TABLE IF NOT EXISTS load_log (id INTEGER PRIMARY KEY, utc TEXT, local TEXT, scope TEXT, file_name TEXT,
  source TEXT, status TEXT, details TEXT);";

        /// <summary>
        /// The folder is created on every read, so callers can write into it straight away.
        /// </summary>
        public static string DirAirspace
        {
            get
            {
                string dir = Path.Combine(Dir.UserData, "Airspaces");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        // the countries' local copies of their files, kept for rebuilds
        private static string DirSources => Path.Combine(DirAirspace, "sources");

        /// <summary>
        /// Characters not allowed in file names become '_', e.g. "A/B" gives folder "A_B". Rebuild
        /// takes the folder name back as the country, so such a country returns as "A_B", and two
        /// names that differ only in these characters share one folder.
        /// </summary>
        private static string CountryFolder(string country)
        {
            foreach (char c in Path.GetInvalidFileNameChars())
                country = country.Replace(c, '_');
            return Path.Combine(DirSources, country);
        }

        /// <summary>Makes these files a country's local copy, in place of the earlier one</summary>
        private static void ReplaceLocalCopy(string country, IEnumerable<(string name, byte[] data)> files)
        {
            // The whole folder goes first so files of an earlier copy with other names are not
            // read again by Rebuild.
            string folder = CountryFolder(country);
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            foreach (var file in files)
                File.WriteAllBytes(Path.Combine(folder, file.name), file.data);
        }

        // the database whose schema is known to exist
        private static string _schemaReady;

        /// <summary>
        /// A new connection per call; callers dispose it. The schema script runs when this path was
        /// not checked yet or the file has disappeared, so a deleted database is recreated; running
        /// it twice is harmless because every statement is CREATE TABLE IF NOT EXISTS.
        /// </summary>
        private static SQLiteConnection Open()
        {
            string path = Path.Combine(DirAirspace, "airspaces.sqlite");
            bool ready = _schemaReady == path && File.Exists(path);
            var connection = new SQLiteConnection("Data Source=" + path);
            connection.Open();
            if (!ready)
            {
                Execute(connection, SCHEMA);
                _schemaReady = path;
            }
            return connection;
        }

        /// <summary>
        /// Returns the affected row count; the SQL may hold several statements separated by ';', as
        /// ResetDatabase and ImportFiles use.
        /// </summary>
        private static int Execute(SQLiteConnection connection, string sql, params object[] values)
        {
            using (var command = Command(connection, sql, values))
                return command.ExecuteNonQuery();
        }

        private static SQLiteCommand Command(SQLiteConnection connection, string sql, params object[] values)
        {
            var command = new SQLiteCommand(sql, connection);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        /// <summary>Runs a query; before any data or database exists the answer is empty</summary>
        private static List<T> Query<T>(string sql, Func<SQLiteDataReader, T> read, params object[] values)
        {
            var result = new List<T>();
            try
            {
                // The lock covers the whole read, and all rows are copied into the list before the
                // connection closes, so callers get plain objects.
                lock (_dbLock)
                using (var connection = Open())
                using (var command = Command(connection, sql, values))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        result.Add(read(reader));
                }
            }
            catch (Exception)
            {
            }
            // Any exception, including one thrown by the read delegate on a malformed polygon,
            // ends the read; rows collected before it are still returned, and a missing table or
            // file gives an empty list.
            return result;
        }

        /// <summary>
        /// NULL becomes "", and other values become invariant-culture text, so numeric columns such
        /// as counts can be shown as text.
        /// </summary>
        private static string Text(SQLiteDataReader reader, int column) => reader.IsDBNull(column) ? "" : Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture);

        /// <summary>
        /// Returns zones whose bounding box overlaps the query box, not only zones inside it: for
        /// lat 47.5 to 48.5, a zone with min_lat 48.4 and max_lat 49 matches because 49 &gt;= 47.5
        /// and 48.4 &lt;= 48.5. The corners may come in either order, because min and max are taken
        /// below.
        /// </summary>
        public List<DataEntry> ReadRecords(float latA, float latB, float lngA, float lngB, string effects)
        {
            string sql = "SELECT area_type, zone_effect, zone_reason, area_name, area_highest, area_lowest, polygon, country, is_custom FROM zones " +
                "WHERE max_lat >= @p0 AND min_lat <= @p1 AND max_lng >= @p2 AND min_lng <= @p3";
            // When effects is not blank it is placed as is inside IN (...), so it must already be
            // a comma-separated list of quoted SQL values.
            if (!string.IsNullOrWhiteSpace(effects))
                sql += " AND zone_effect IN (" + effects + ")";
            // Column positions in the reader follow the SELECT list above; is_custom is stored as
            // 0 or 1.
            return Query(sql, reader => new DataEntry
            {
                AreaType = Text(reader, 0),
                ZoneEffect = Text(reader, 1),
                ZoneReason = Text(reader, 2),
                AreaName = Text(reader, 3),
                AreaHighest = Text(reader, 4),
                AreaLowest = Text(reader, 5),
                Polygons = ParsePolygon(Text(reader, 6)),
                Country = Text(reader, 7),
                IsCustom = reader.GetInt64(8) != 0,
            }, Math.Min(latA, latB), Math.Max(latA, latB), Math.Min(lngA, lngB), Math.Max(lngA, lngB));
        }

        /// <summary>
        /// Distinct values in sort order, for the selection lists; an empty database gives empty
        /// lists.
        /// </summary>
        public List<string> GetAreaTypes() => Query("SELECT DISTINCT area_type FROM zones ORDER BY area_type", reader => Text(reader, 0));

        public List<string> GetZoneEffects() => Query("SELECT DISTINCT zone_effect FROM zones ORDER BY zone_effect", reader => Text(reader, 0));

        /// <summary>
        /// True once any zone row exists; also false when the database cannot be opened, since
        /// Query then answers empty.
        /// </summary>
        public bool HasLoadedAirspaceData() => Query("SELECT 1 FROM zones LIMIT 1", reader => true).Count > 0;

        /// <summary>Erases every zone, the sources and their kept files; the load history stays</summary>
        public void ResetDatabase()
        {
            // Zones, sources and the local copies go under one lock, so no reader sees zones
            // without their sources. Without deleting the copies, the next Rebuild after a
            // download would bring the erased countries back.
            lock (_dbLock)
            {
                using (var connection = Open())
                {
                    Execute(connection, "DELETE FROM zones; DELETE FROM sources;");
                }
                if (Directory.Exists(DirSources))
                    Directory.Delete(DirSources, true);
            }
        }

        /// <summary>
        /// Writes "lat,lng;lat,lng" with invariant culture and round-trip ("R") formatting so
        /// ParsePolygon gets the same doubles back; (47.1, 8.25) becomes "47.1,8.25".
        /// </summary>
        private static string FormatPolygon(List<PointLatLng> points) =>
            string.Join(";", points.Select(p => p.Lat.ToString("R", CultureInfo.InvariantCulture) + "," + p.Lng.ToString("R", CultureInfo.InvariantCulture)));

        /// <summary>
        /// Empty text gives an empty list; a malformed pair throws, which inside Query ends that
        /// read.
        /// </summary>
        private static List<PointLatLng> ParsePolygon(string text)
        {
            var points = new List<PointLatLng>();
            foreach (string pair in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(',');
                points.Add(new PointLatLng(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture)));
            }
            return points;
        }

        /// <summary>
        /// The text is upper-cased with runs of spaces made single, then tried in order as ground,
        /// unlimited, flight level, and number with unit and optional reference; anything else
        /// stays Readable false. "FL 95" gives 95 × 100 × 0.3048 = 2895.6 m; "1500 ft  agl" gives
        /// 457.2 m above ground.
        /// </summary>
        public static ZoneLimit ReadZoneLimit(string limit)
        {
            var result = new ZoneLimit();
            string text = Regex.Replace((limit ?? "").Trim().ToUpperInvariant(), @"\s+", " ");
            if (text == "GND" || text == "SFC")
            {
                result.Readable = result.Ground = true;
                return result;
            }
            if (text == "UNL" || text == "UNLIM" || text == "UNLIMITED")
            {
                result.Readable = result.Unlimited = true;
                return result;
            }
            Match fl = Regex.Match(text, @"^FL ?(\d+)$");
            if (fl.Success)
            {
                result.Readable = true;
                // A flight level is hundreds of feet and is never above ground.
                result.Meters = int.Parse(fl.Groups[1].Value, CultureInfo.InvariantCulture) * 100 * FEET;
                return result;
            }
            // "F" counts as feet too, a negative value is allowed, and a number with no reference
            // counts as above mean sea level, so "150 M" gives 150 m with AboveGround false.
            Match height = Regex.Match(text, @"^(-?\d+(?:\.\d+)?) ?(FT|F|M) ?(AMSL|MSL|AGL|ASFC|SFC)?$");
            if (height.Success)
            {
                double value = double.Parse(height.Groups[1].Value, CultureInfo.InvariantCulture);
                result.Readable = true;
                result.Meters = height.Groups[2].Value == "M" ? value : value * FEET;
                string reference = height.Groups[3].Value;
                // SFC alone means the ground itself, but after a number it marks the height as
                // above ground.
                result.AboveGround = reference == "AGL" || reference == "ASFC" || reference == "SFC";
            }
            return result;
        }

        /// <summary>The upper limit lies below the lower one, where the two can be compared</summary>
        public static bool UpperBelowLower(ZoneLimit lower, ZoneLimit upper)
        {
            // Limits that cannot be read, a ground floor or an unlimited top can never be
            // inverted.
            if (!lower.Readable || !upper.Readable || lower.Ground || upper.Unlimited)
                return false;
            // Once both are readable, a top at the ground or a floor without limit is always
            // inverted.
            if (upper.Ground || lower.Unlimited)
                return true;
            // Numbers are compared only when both use the same reference, since AGL against AMSL
            // depends on the terrain: a floor of 300 M AMSL under a top of 150 M AMSL is inverted.
            return lower.AboveGround == upper.AboveGround && upper.Meters < lower.Meters;
        }

        /// <summary>The limit in meters above mean sea level, over ground at groundLevel</summary>
        public static float ConvertHeight(string limit, float groundLevel)
        {
            // "500 FT AGL" over ground at 400 m gives 152.4 + 400 = 552.4 m; unreadable text gives
            // 0 and GND gives the ground level itself.
            ZoneLimit zone_limit = ReadZoneLimit(limit);
            if (!zone_limit.Readable)
                return 0;
            if (zone_limit.Ground)
                return groundLevel;
            if (zone_limit.Unlimited)
                return UNLIMITED_METERS;
            return (float)zone_limit.Meters + (zone_limit.AboveGround ? groundLevel : 0);
        }

        /// <summary>
        /// Fallback names for values that are not names of Airspaces.UasZoneEffect, compared
        /// without regard to case; each key matches the whole trimmed value, so "CTR CLASS: D" is
        /// its own entry.
        /// </summary>
        private static readonly Dictionary<string, Airspaces.UasZoneEffect> _effects = new Dictionary<string, Airspaces.UasZoneEffect>(StringComparer.OrdinalIgnoreCase)
        {
            // ED-269 restrictions
            { "PROHIBITED", Airspaces.UasZoneEffect.Prohibited },
            { "REQ_AUTHORISATION", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "REQ_AUTHORIZATION", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "CONDITIONAL", Airspaces.UasZoneEffect.OperationalConditions },
            { "NO_RESTRICTION", Airspaces.UasZoneEffect.InformationOnly },
            // OpenAir classes
            { "P", Airspaces.UasZoneEffect.Prohibited },
            { "R", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "Q", Airspaces.UasZoneEffect.WarningOnly },
            { "CTR", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "CTR CLASS: D", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "A", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "B", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "C", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "D", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "TSA", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "TRA", Airspaces.UasZoneEffect.PriorAuthorizationRequired },
            { "TMZ", Airspaces.UasZoneEffect.OperationalConditions },
            { "RMZ", Airspaces.UasZoneEffect.OperationalConditions },
            { "E", Airspaces.UasZoneEffect.InformationOnly },
            { "F", Airspaces.UasZoneEffect.InformationOnly },
            { "G", Airspaces.UasZoneEffect.InformationOnly },
            { "W", Airspaces.UasZoneEffect.InformationOnly },
            { "RAS", Airspaces.UasZoneEffect.InformationOnly },
        };

        /// <summary>The UAS zone effect of a source value: a name of Airspaces.UasZoneEffect</summary>
        public static string NormalizeUasZoneEffect(string value)
        {
            // A blank or null value gives Unknown.
            string text = (value ?? "").Trim();
            if (text.Length == 0)
                return Airspaces.UasZoneEffect.Unknown.ToString();
            Airspaces.UasZoneEffect effect;
            // Enum.TryParse also accepts numbers, so a value such as "7" would become an arbitrary
            // effect; values starting with a digit skip it. "prohibited" becomes "Prohibited"
            // here.
            if (!Regex.IsMatch(text, @"^\d") && Enum.TryParse(text, true, out effect))
                return effect.ToString();
            // Source words like "REQ_AUTHORISATION" or the OpenAir class "R" are mapped by the
            // table.
            if (_effects.TryGetValue(text, out effect))
                return effect.ToString();
            // Any other value, e.g. a misspelled restriction, is kept for manual review.
            return Airspaces.UasZoneEffect.ManualReviewRequired.ToString();
        }

        // ------------------------------------------------------------------ file readers

        /// <summary>What one file gave: its zones and its comments</summary>
        private class ParsedFile
        {
            /// <summary>
            /// Zones in file order; ReadFile fills in each zone's country where the data gives
            /// none.
            /// </summary>
            public List<DataEntry> Zones = new List<DataEntry>();
            public List<string> Comments = new List<string>();
            /// <summary>
            /// Warnings collected while reading; RecordsLoaded is set afterwards by ReadLogged.
            /// </summary>
            public AirspaceParseResult Result = new AirspaceParseResult();
        }

        /// <summary>
        /// Degrees with optional minutes and seconds joined by colons, a hemisphere letter, an
        /// optional comma, then the longitude in the same form: groups 1–4 are latitude and N/S,
        /// groups 5–8 longitude and E/W, e.g. "47:30:00 N 008:15:00 E".
        /// </summary>
        private static readonly Regex _coordinate = new Regex(
            @"(\d+(?:\.\d+)?)(?::(\d+(?:\.\d+)?))?(?::(\d+(?:\.\d+)?))?\s*([NS])\s*,?\s*(\d+(?:\.\d+)?)(?::(\d+(?:\.\d+)?))?(?::(\d+(?:\.\d+)?))?\s*([EW])",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Adds the three groups from the given index with divisors 1, 60 and 3600, skipping absent
        /// ones: 47:30:36 gives 47 + 0.5 + 0.01 = 47.51.
        /// </summary>
        private static double Degrees(Match m, int group)
        {
            double value = 0, scale = 1;
            for (int i = group; i < group + 3; i++, scale *= 60)
            {
                if (m.Groups[i].Success)
                    value += double.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture) / scale;
            }
            return value;
        }

        /// <summary>
        /// Returns every coordinate found in the text in order; text without one gives an empty
        /// list, and callers that then take element [0] throw, which the OpenAir reader turns into
        /// a warning for that line.
        /// </summary>
        private static List<PointLatLng> ReadCoordinates(string text)
        {
            var points = new List<PointLatLng>();
            foreach (Match m in _coordinate.Matches(text))
            {
                // South and west make the value negative.
                double lat = Degrees(m, 1) * (m.Groups[4].Value.ToUpperInvariant() == "S" ? -1 : 1);
                double lng = Degrees(m, 5) * (m.Groups[8].Value.ToUpperInvariant() == "W" ? -1 : 1);
                points.Add(new PointLatLng(lat, lng));
            }
            return points;
        }

        /// <summary>Points of an arc around a center, from one bearing to another, clockwise or not</summary>
        private static void AddArc(List<PointLatLng> points, PointLatLng center, double radiusM, double from, double to, bool clockwise)
        {
            // Clockwise sweeps are positive and counter-clockwise ones negative: clockwise from
            // 350 to 10 gives (10 - 350 + 360) % 360 = 20, counter-clockwise from 10 to 350 gives
            // -20.
            double sweep = clockwise ? (to - from + 360) % 360 : -((from - to + 360) % 360);
            // Equal start and end bearings mean a full circle in the chosen direction.
            if (sweep == 0)
                sweep = clockwise ? 360 : -360;
            // About one step per 5 degrees and never fewer than 2; a 20° sweep gives 4 steps and 5
            // points, a full circle 72 steps with the first point repeated at the end.
            int steps = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / 5));
            // Each point is placed from the center at the step's bearing and radiusM meters away.
            var origin = new PointLatLngAlt(center.Lat, center.Lng, 0);
            for (int i = 0; i <= steps; i++)
                points.Add(origin.newpos(from + sweep * i / steps, radiusM));
        }

        /// <summary>
        /// Reads line by line: an AC line closes the previous record and opens a new one, AN, AH
        /// and AL fill its name and limits, DP adds one point, V sets the arc center or direction,
        /// and DA, DB and DC add arc points. A line that fails adds a warning and the rest of the
        /// record is still read.
        /// </summary>
        private static ParsedFile ReadOpenAir(string text)
        {
            var file = new ParsedFile();
            DataEntry entry = new DataEntry();
            AreaVariable variable = new AreaVariable { Direction = 1 };
            bool open = false;
            // Keeps or drops the open record; it runs at each AC and once after the last line, so
            // the final record is not lost.
            Action close = () =>
            {
                if (!open) return;
                open = false;
                // A record needs a name and at least three points to be kept.
                if (string.IsNullOrWhiteSpace(entry.AreaName) || entry.Polygons.Count < 3)
                    file.Result.Warnings.Add($"record '{entry.AreaName}' ({entry.AreaType}) skipped: no name or fewer than three points");
                else
                    file.Zones.Add(entry);
            };
            // Trimming each line also removes the '\r' of Windows line ends.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // "*" lines anywhere in the file become the file's comments, shown by
                // ReadComments.
                if (line.StartsWith("*"))
                {
                    string comment = line.TrimStart('*').Trim();
                    if (comment.Length > 0) file.Comments.Add(comment);
                    continue;
                }
                // Lines without a space carry no value and are skipped, blank lines included.
                int space = line.IndexOf(' ');
                if (space < 0) continue;
                string key = line.Substring(0, space).ToUpperInvariant();
                string value = line.Substring(space + 1).Trim();
                if (key == "AC")
                {
                    close();
                    open = true;
                    // Each record starts with empty strings and its own point list; its effect is
                    // derived from the AC class.
                    entry = new DataEntry { AreaType = value, ZoneEffect = NormalizeUasZoneEffect(value), ZoneReason = "", AreaName = "", AreaHighest = "", AreaLowest = "", Country = "", Polygons = new List<PointLatLng>() };
                    // Direction returns to clockwise and the arc center is cleared for every
                    // record.
                    variable = new AreaVariable { Direction = 1 };
                    continue;
                }
                // Lines before the first AC are ignored.
                if (!open) continue;
                try
                {
                    switch (key)
                    {
                        case "AN": entry.AreaName = value; break;
                        case "AH": entry.AreaHighest = value; break;
                        case "AL": entry.AreaLowest = value; break;
                        // Only the first coordinate on a DP line is used.
                        case "DP": entry.Polygons.AddRange(ReadCoordinates(value).Take(1)); break;
                        case "V":
                            // Split at the first '=' only; a V line without '=' naming X or D
                            // throws on assignment[1] and becomes a warning.
                            string[] assignment = value.Split(new[] { '=' }, 2);
                            variable.Type = assignment[0].Trim().ToUpperInvariant();
                            if (variable.Type == "X")
                                variable.Coordinate = ReadCoordinates(assignment[1])[0];
                            else if (variable.Type == "D")
                                variable.Direction = assignment[1].Trim() == "-" ? -1 : 1;
                            break;
                        case "DA":
                            // Radius in nautical miles, then start and end bearings: "DA 2,90,180"
                            // clockwise gives a 3704 m arc sweeping 90° in 18 steps.
                            double[] arc = value.Split(',').Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                            AddArc(entry.Polygons, variable.Coordinate, arc[0] * NAUTICAL_MILE, arc[1], arc[2], variable.Direction > 0);
                            break;
                        case "DB":
                            List<PointLatLng> ends = ReadCoordinates(value);
                            var center = new PointLatLngAlt(variable.Coordinate.Lat, variable.Coordinate.Lng, 0);
                            // The radius is the distance to the first end point, and the arc runs
                            // from that point's bearing to the second one's; the second point is
                            // reached at the first one's radius.
                            AddArc(entry.Polygons, variable.Coordinate, center.GetDistance(ends[0]),
                                center.GetBearing(ends[0]), center.GetBearing(ends[1]), variable.Direction > 0);
                            break;
                        case "DC":
                            // A full clockwise circle; the V D direction plays no part here.
                            AddArc(entry.Polygons, variable.Coordinate, double.Parse(value, CultureInfo.InvariantCulture) * NAUTICAL_MILE, 0, 360, true);
                            break;
                    }
                }
                catch (Exception)
                {
                    // The warning names the record; points the line added before it failed stay in
                    // the record.
                    file.Result.Warnings.Add($"line not read in '{entry.AreaName}': {line}");
                }
            }
            // Closes the last record.
            close();
            return file;
        }

        /// <summary>
        /// Null gives "", arrays are joined with ", " with empty items left out (nested arrays
        /// recursively), and other tokens give their trimmed text.
        /// </summary>
        private static string JsonText(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
                return "";
            // A list value such as several reasons becomes one line, e.g. "AIR_TRAFFIC,
            // SENSITIVE".
            if (token is JArray array)
                return string.Join(", ", array.Select(JsonText).Where(x => x.Length > 0));
            return token.ToString().Trim();
        }

        /// <summary>A GeoJSON limit as text that ReadZoneLimit reads back</summary>
        private static string LimitText(JToken value, JToken reference, JToken uom)
        {
            // A missing or empty value gives "", which ReadZoneLimit reads as unreadable.
            string text = JsonText(value);
            if (text.Length == 0)
                return "";
            double number;
            // Text that is not a number, e.g. "FL95" or "GND", passes through for ReadZoneLimit to
            // read.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return text;
            // Every reference other than AGL counts as above mean sea level.
            string above = JsonText(reference).ToUpperInvariant() == "AGL" ? "AGL" : "AMSL";
            // Zero above ground is the ground itself.
            if (number == 0 && above == "AGL")
                return "GND";
            // Any unit starting with F is feet, anything else meters: 120, "AGL", "M" gives "120 M
            // AGL", which ReadZoneLimit reads as 120 m above ground.
            string unit = JsonText(uom).ToUpperInvariant().StartsWith("F") ? "FT" : "M";
            return number.ToString(CultureInfo.InvariantCulture) + " " + unit + " " + above;
        }

        /// <summary>
        /// GeoJSON positions are [longitude, latitude], so index 1 is the latitude; the closing
        /// point is kept as given.
        /// </summary>
        private static List<PointLatLng> Ring(JToken ring) =>
            ring.Select(p => new PointLatLng((double)p[1], (double)p[0])).ToList();

        /// <summary>
        /// Only the outer ring of each polygon is used, so holes are not represented. A Circle
        /// geometry carries a center as [longitude, latitude] and a radius passed to AddArc as
        /// meters.
        /// </summary>
        private static List<List<PointLatLng>> Shapes(JToken geometry)
        {
            var shapes = new List<List<PointLatLng>>();
            // A null geometry or any other type gives no shape.
            string type = JsonText(geometry?["type"]);
            if (type == "Polygon")
                shapes.Add(Ring(geometry["coordinates"][0]));
            else if (type == "MultiPolygon")
                shapes.AddRange(geometry["coordinates"].Select(polygon => Ring(polygon[0])));
            else if (type == "Circle")
            {
                var circle = new List<PointLatLng>();
                var center = new PointLatLng((double)geometry["center"][1], (double)geometry["center"][0]);
                AddArc(circle, center, (double)geometry["radius"], 0, 360, true);
                shapes.Add(circle);
            }
            return shapes;
        }

        /// <summary>
        /// Accepts a FeatureCollection or a single feature. Each shape of each volume becomes one
        /// zone sharing the feature's name, restriction, reason and country, with that volume's
        /// limits.
        /// </summary>
        private static ParsedFile ReadGeoJson(string text, string country)
        {
            var file = new ParsedFile();
            JToken root = JToken.Parse(text);
            // The collection's title, name and description become the file's comments.
            foreach (string key in new[] { "title", "name", "description" })
            {
                string comment = JsonText(root[key]);
                if (comment.Length > 0) file.Comments.Add(comment);
            }
            // Without a features array the root itself is read as one feature.
            IEnumerable<JToken> features = root["features"] is JArray list ? list : (IEnumerable<JToken>)new[] { root };
            foreach (JToken feature in features)
            {
                // Features without a properties object are read from their own top-level fields.
                JToken properties = feature["properties"] is JObject p ? p : feature;
                // ED-269: a list of volumes; plain GeoJSON: one geometry with the limits in its properties
                IEnumerable<JToken> volumes = feature["geometry"] is JArray v ? v : (IEnumerable<JToken>)new[] { properties };
                string name = JsonText(properties["name"]);
                string restriction = JsonText(properties["restriction"]);
                // The zone count before this feature tells whether it gave any zone.
                int before = file.Zones.Count;
                foreach (JToken volume in volumes)
                {
                    // ED-269 volumes each carry their own horizontalProjection; a plain feature
                    // uses its geometry, with limits taken from its properties.
                    JToken projection = feature["geometry"] is JArray ? volume["horizontalProjection"] : feature["geometry"];
                    foreach (List<PointLatLng> shape in Shapes(projection))
                    {
                        // Shapes with fewer than three points are dropped quietly; only a feature
                        // giving no zone at all is warned about.
                        if (shape.Count < 3) continue;
                        // The feature's own country wins over the one the caller gives.
                        string zoneCountry = JsonText(properties["country"]);
                        file.Zones.Add(new DataEntry
                        {
                            AreaType = restriction,
                            ZoneEffect = NormalizeUasZoneEffect(restriction),
                            ZoneReason = JsonText(properties["reason"]),
                            AreaName = name,
                            AreaLowest = LimitText(volume["lowerLimit"], volume["lowerVerticalReference"], volume["uomDimensions"]),
                            AreaHighest = LimitText(volume["upperLimit"], volume["upperVerticalReference"], volume["uomDimensions"]),
                            Polygons = shape,
                            Country = zoneCountry.Length > 0 ? zoneCountry : country,
                        });
                    }
                }
                if (file.Zones.Count == before)
                    file.Result.Warnings.Add($"feature '{name}' skipped: no polygon or circle");
            }
            return file;
        }

        /// <summary>
        /// The extension alone decides, without regard to case.
        /// </summary>
        private static bool IsGeoJsonName(string name)
        {
            string extension = Path.GetExtension(name).ToLowerInvariant();
            return extension == ".geojson" || extension == ".json";
        }

        /// <summary>Reads one file by its name, or its content where the name tells nothing</summary>
        private static ParsedFile ReadFile(string name, byte[] data, string country)
        {
            // Decides by extension first and content second: .zip and files starting with "PK" are
            // archives, .geojson and .json or text starting with '{' are GeoJSON, and the rest
            // OpenAir.
            string extension = Path.GetExtension(name).ToLowerInvariant();
            // A .txt or GeoJSON name is never treated as zip even if it starts with "PK".
            bool zip = extension == ".zip" || (extension != ".txt" && !IsGeoJsonName(name) && data.Length > 1 && data[0] == 'P' && data[1] == 'K');
            if (zip)
            {
                var merged = new ParsedFile();
                using (var archive = new ZipArchive(new MemoryStream(data)))
                {
                    // Empty entries, such as folders, are passed over.
                    foreach (ZipArchiveEntry item in archive.Entries.Where(x => x.Length > 0))
                    {
                        string itemExtension = Path.GetExtension(item.Name).ToLowerInvariant();
                        // Entries other than .txt and GeoJSON, nested zips included, are left out
                        // with a warning.
                        if (itemExtension != ".txt" && !IsGeoJsonName(item.Name))
                        {
                            merged.Result.Warnings.Add($"{item.FullName} passed: not an OpenAir or GeoJSON file");
                            continue;
                        }
                        using (var stream = item.Open())
                        using (var copy = new MemoryStream())
                        {
                            stream.CopyTo(copy);
                            // Each entry is read by its own name, so inside a zip the extension
                            // decides between OpenAir and GeoJSON; its warnings get the entry path
                            // in front.
                            ParsedFile part = ReadFile(item.Name, copy.ToArray(), country);
                            merged.Zones.AddRange(part.Zones);
                            merged.Comments.AddRange(part.Comments);
                            merged.Result.Warnings.AddRange(part.Result.Warnings.Select(w => item.FullName + ": " + w));
                        }
                    }
                }
                return merged;
            }
            // A UTF-8 byte order mark would hide the '{' and the first OpenAir key, so it is
            // removed.
            string text = Encoding.UTF8.GetString(data).TrimStart('\uFEFF');
            // Without a telling extension, text starting with '{' is GeoJSON; a .txt file is
            // always OpenAir.
            bool json = IsGeoJsonName(name) || (extension != ".txt" && text.TrimStart().StartsWith("{"));
            ParsedFile file = json ? ReadGeoJson(text, country) : ReadOpenAir(text);
            // Zones without a country get the caller's; with an empty caller country, as for
            // custom imports, they stay empty.
            for (int i = 0; i < file.Zones.Count; i++)
            {
                DataEntry zone = file.Zones[i];
                zone.Country = string.IsNullOrEmpty(zone.Country) ? country : zone.Country;
                file.Zones[i] = zone;
            }
            return file;
        }

        // ------------------------------------------------------------------ loading

        private void Log(string scope, string fileName, string source, string status, string details)
        {
            // Local and UTC times come from one clock reading so the two columns agree.
            DateTime now = DateTime.Now;
            var entry = new AirspaceLoadLogEntry
            {
                DateTimeUtc = now.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                DateTimeLocal = now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                Scope = scope,
                FileName = fileName,
                Source = source,
                Status = status,
                Details = details,
            };
            // Only failures are kept in memory for this run's summary.
            if (status == "failed")
                _failures.Add(entry);
            // Every entry, failures included, is written to load_log and survives ResetDatabase.
            lock (_dbLock)
            using (var connection = Open())
            {
                Execute(connection, "INSERT INTO load_log (utc, local, scope, file_name, source, status, details) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                    entry.DateTimeUtc, entry.DateTimeLocal, entry.Scope, entry.FileName, entry.Source, entry.Status, entry.Details);
            }
        }

        /// <summary>Reads a file and logs how it went; null when it failed</summary>
        private ParsedFile ReadLogged(string scope, string fileName, string source, byte[] data, string country)
        {
            ParsedFile file;
            try
            {
                // Any read error, such as broken JSON or a damaged zip, is logged as failed and
                // the file is left out.
                file = ReadFile(fileName, data, country);
            }
            catch (Exception ex)
            {
                Log(scope, fileName, source, "failed", "cannot be read: " + ex.Message);
                return null;
            }
            file.Result.RecordsLoaded = file.Zones.Count;
            // A file without a single zone counts as failed, its warnings added to the details.
            if (file.Zones.Count == 0)
            {
                Log(scope, fileName, source, "failed", "no zone found" + (file.Result.HasWarnings ? ": " + file.Result.WarningSummary : ""));
                return null;
            }
            // The status shows whether warnings came up; details give the zone count and the
            // warning summary.
            Log(scope, fileName, source, file.Result.HasWarnings ? "loaded with warnings" : "loaded",
                $"{file.Result.RecordsLoaded} zones" + (file.Result.HasWarnings ? "; " + file.Result.WarningSummary : ""));
            return file;
        }

        /// <summary>
        /// Must run on the caller's connection and transaction: the zones take the new sources
        /// row's id from LastInsertRowId, so no other insert may come between. Min and Max of the
        /// points give the bounding box and throw on an empty outline.
        /// </summary>
        private static void Store(SQLiteConnection connection, string name, string country, bool isCustom, ParsedFile file)
        {
            Execute(connection, "INSERT INTO sources (name, country, is_custom, loaded, zones, comments) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                name, country, isCustom ? 1 : 0, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), file.Zones.Count, string.Join(Environment.NewLine, file.Comments));
            // The id of the sources row just inserted.
            long source = connection.LastInsertRowId;
            foreach (DataEntry zone in file.Zones)
            {
                // Custom status is stored per zone too, so deletes can keep custom zones without
                // joining sources.
                Execute(connection, "INSERT INTO zones (source_id, area_type, zone_effect, zone_reason, area_name, area_highest, area_lowest, polygon, country, is_custom, min_lat, max_lat, min_lng, max_lng) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)",
                    source, zone.AreaType ?? "", zone.ZoneEffect ?? "", zone.ZoneReason ?? "", zone.AreaName ?? "", zone.AreaHighest ?? "", zone.AreaLowest ?? "",
                    FormatPolygon(zone.Polygons), zone.Country ?? "", isCustom ? 1 : 0,
                    zone.Polygons.Min(p => p.Lat), zone.Polygons.Max(p => p.Lat), zone.Polygons.Min(p => p.Lng), zone.Polygons.Max(p => p.Lng));
            }
        }

        /// <summary>
        /// Imports files (for a country, replacing its zones and local copy, or as Custom zones beside
        /// all others), or downloads the selected countries and rebuilds the database from every
        /// country's local copy
        /// </summary>
        public void ParseDataSetToDataBase(BackgroundWorker worker, List<string> files, List<string> countriesToDownload, string importCountry, bool isCustom)
        {
            // Failures are collected per run.
            _failures.Clear();
            if (files != null)
                ImportFiles(files, isCustom ? CUSTOM : importCountry, isCustom);
            // Each selected country is downloaded to its local copy, and a single Rebuild then
            // reloads every kept country, so countries not selected now keep their zones and a
            // failed download leaves the earlier one in place.
            if (countriesToDownload != null)
            {
                foreach (string country in countriesToDownload)
                    Download(country);
                Rebuild();
            }
        }

        /// <summary>
        /// Reads and parses all files outside the lock, then stores them in one transaction; when
        /// no file yields zones nothing is changed.
        /// </summary>
        private void ImportFiles(List<string> files, string country, bool isCustom)
        {
            var loaded = new List<(string name, byte[] data, ParsedFile file)>();
            foreach (string path in files)
            {
                byte[] data;
                try
                {
                    data = File.ReadAllBytes(path);
                }
                catch (Exception ex)
                {
                    Log(country, Path.GetFileName(path), path, "failed", "cannot be read: " + ex.Message);
                    continue;
                }
                // Custom files get no default country, so their zones carry only a country found
                // in the data.
                ParsedFile file = ReadLogged(country, Path.GetFileName(path), path, data, isCustom ? "" : country);
                if (file != null)
                    loaded.Add((Path.GetFileName(path), data, file));
            }
            // Earlier zones stay when nothing new could be read.
            if (loaded.Count == 0)
                return;
            lock (_dbLock)
            {
                using (var connection = Open())
                using (var transaction = connection.BeginTransaction())
                {
                    // For a country, its earlier non-custom zones and sources go before the new
                    // ones are stored, so importing replaces that country; custom files are added
                    // beside what is there.
                    if (!isCustom)
                        Execute(connection, "DELETE FROM zones WHERE is_custom = 0 AND source_id IN (SELECT id FROM sources WHERE country = @p0); DELETE FROM sources WHERE is_custom = 0 AND country = @p0", country);
                    foreach (var item in loaded)
                        Store(connection, item.name, country, isCustom, item.file);
                    transaction.Commit();
                }
                // After the commit the imported files become the country's local copy, so later
                // Rebuilds keep them; custom files get no copy.
                if (!isCustom)
                    ReplaceLocalCopy(country, loaded.Select(item => (item.name, item.data)));
            }
        }

        /// <summary>
        /// A new client per request, disposed after it, with a 60-second limit.
        /// </summary>
        private static HttpClient NewClient() => new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>Fetches a URL: the file's name and its content</summary>
        private static (string name, byte[] data) Fetch(string url)
        {
            // Blocking calls: this runs on the caller's worker thread.
            using (var client = NewClient())
            using (HttpResponseMessage response = client.GetAsync(url).GetAwaiter().GetResult())
            {
                // Error statuses throw, and each caller catches and logs them.
                response.EnsureSuccessStatusCode();
                // the server's file name, without any folder, so that it stays in the country's folder
                string name = Path.GetFileName(response.Content.Headers.ContentDisposition?.FileName?.Trim('"'));
                // Without a server name the last part of the URL path is used, and "download" when
                // that is empty too.
                if (string.IsNullOrWhiteSpace(name))
                    name = Path.GetFileName(new Uri(url).AbsolutePath);
                if (string.IsNullOrWhiteSpace(name))
                    name = "download";
                return (name, response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
            }
        }

        /// <summary>Downloads a country's file into its local copy; a failure keeps the earlier copy</summary>
        private void Download(string country)
        {
            // The URL table is keyed by the country name exactly as the caller gives it.
            string url;
            if (!_airspaces_URL.TryGetValue(country, out url))
            {
                Log(country, "", "", "failed", "no URL configured for this country");
                return;
            }
            (string name, byte[] data) download;
            try
            {
                download = Fetch(url);
            }
            catch (Exception ex)
            {
                // The inner exception's message, when there is one, is logged.
                Log(country, Path.GetFileName(url), url, "failed", "download failed, local copy kept: " + (ex.InnerException ?? ex).Message);
                return;
            }
            // The file is parsed here only to check it: an unreadable file or one without zones is
            // not kept, so the earlier local copy stays; Rebuild stores the zones.
            if (ReadLogged(country, download.name, url, download.data, country) == null)
                return;
            // Under the lock so Rebuild or ResetDatabase never meet a half-written folder.
            lock (_dbLock)
                ReplaceLocalCopy(country, new[] { download });
        }

        /// <summary>Replaces every zone that is not custom by those of each country's local copy</summary>
        private void Rebuild()
        {
            // Every kept country is parsed before the lock is taken, so readers are not held up by
            // parsing.
            string sources = DirSources;
            var countries = new List<(string country, string name, ParsedFile file)>();
            if (Directory.Exists(sources))
            {
                foreach (string folder in Directory.GetDirectories(sources))
                {
                    // The folder name stands for the country, as CountryFolder made it.
                    string country = Path.GetFileName(folder);
                    foreach (string path in Directory.GetFiles(folder))
                    {
                        try
                        {
                            // Files without zones are left out without a log entry, while
                            // unreadable ones are logged.
                            ParsedFile file = ReadFile(path, File.ReadAllBytes(path), country);
                            if (file.Zones.Count > 0)
                                countries.Add((country, Path.GetFileName(path), file));
                        }
                        catch (Exception ex)
                        {
                            Log(country, Path.GetFileName(path), path, "failed", "local copy cannot be read: " + ex.Message);
                        }
                    }
                }
            }
            lock (_dbLock)
            using (var connection = Open())
            using (var transaction = connection.BeginTransaction())
            {
                // All non-custom zones and sources are replaced in one transaction, under the same
                // lock readers take, so a query never sees a partial rebuild; custom zones stay.
                Execute(connection, "DELETE FROM zones WHERE is_custom = 0; DELETE FROM sources WHERE is_custom = 0");
                foreach (var item in countries)
                    Store(connection, item.name, item.country, false, item.file);
                transaction.Commit();
            }
        }

        /// <summary>
        /// One line per failure of the last run; an empty string when none failed.
        /// </summary>
        public string GetLoadFailureSummary() =>
            string.Join(Environment.NewLine, _failures.Select(f => $"{f.Scope}: {f.FileName} ({f.Source}): {f.Details}"));

        /// <summary>
        /// All entries oldest first by id, with a fixed text when the log is empty or unreadable.
        /// </summary>
        public string ReadLoadHistory()
        {
            List<string> lines = Query("SELECT utc, local, scope, file_name, source, status, details FROM load_log ORDER BY id",
                reader => $"{Text(reader, 0)} UTC | {Text(reader, 1)} local | {Text(reader, 2)} | {Text(reader, 3)} | {Text(reader, 4)} | {Text(reader, 5)} | {Text(reader, 6)}");
            return lines.Count == 0 ? "No geo awareness data has been loaded yet." : string.Join(Environment.NewLine, lines);
        }

        public string ReadComments()
        {
            // Sources by country then name, each with its comments indented by two spaces under
            // it.
            List<string> sources = Query("SELECT name, country, is_custom, loaded, zones, comments FROM sources ORDER BY country, name",
                reader => $"{Text(reader, 0)}{Environment.NewLine}  country: {Text(reader, 1)}{(reader.GetInt64(2) != 0 ? " (custom)" : "")}, loaded: {Text(reader, 3)}, zones: {Text(reader, 4)}" +
                    (Text(reader, 5).Length > 0 ? Environment.NewLine + "  " + Text(reader, 5).Replace(Environment.NewLine, Environment.NewLine + "  ") : ""));
            if (sources.Count == 0)
                return "The geo awareness database is empty.";
            // Zone counts per effect, for the same report.
            List<string> effects = Query("SELECT zone_effect, COUNT(*) FROM zones GROUP BY zone_effect ORDER BY zone_effect",
                reader => $"  {Text(reader, 0)}: {Text(reader, 1)}");
            return "Sources:" + Environment.NewLine + string.Join(Environment.NewLine, sources) + Environment.NewLine + Environment.NewLine +
                "Zones by effect:" + Environment.NewLine + string.Join(Environment.NewLine, effects);
        }

        // ------------------------------------------------------------------ GeoJSON updates

        private static IEnumerable<KeyValuePair<string, string>> GeoJsonSources() =>
            _airspaces_URL.Where(x => Uri.TryCreate(x.Value, UriKind.Absolute, out Uri uri) && IsGeoJsonName(uri.AbsolutePath));

        /// <summary>
        /// True when any configured URL path ends in .geojson or .json.
        /// </summary>
        public bool HasGeoJsonSources() => GeoJsonSources().Any();

        /// <summary>Asks each GeoJSON source with a local copy whether its file now differs from it</summary>
        public bool CheckGeoJsonSourcesForUpdates(out string reason)
        {
            // Countries never downloaded have nothing to compare and are skipped; a source that
            // cannot be fetched counts as unchanged.
            var changed = new List<string>();
            foreach (var source in GeoJsonSources().ToList())
            {
                string folder = CountryFolder(source.Key);
                // Only countries with a kept file are compared.
                if (!Directory.Exists(folder) || Directory.GetFiles(folder).Length == 0)
                    continue;
                try
                {
                    byte[] remote = Fetch(source.Value).data;
                    // The fetched bytes are compared with each kept file; a country counts as
                    // changed only if no file matches byte for byte.
                    if (!Directory.GetFiles(folder).Any(path => File.ReadAllBytes(path).SequenceEqual(remote)))
                        changed.Add(source.Key);
                }
                catch (Exception)
                {
                    // no answer: nothing known
                }
            }
            // The changed country names joined by ", ", or an empty string.
            reason = string.Join(", ", changed);
            return changed.Count > 0;
        }
    }
}
