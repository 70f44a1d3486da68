/*
 * Imports zone files through the running host's update worker, then reads what the zone database
 * kept. The tests check that an import replaces only its own country's zones, that custom files
 * are flagged and ZIP archives unpacked, and that failed files are reported without touching
 * earlier data. Each test starts a fresh Host with a new user data folder and reads
 * AirspacesProvider.Instance and DirAirspace once Update has returned. OpenAir arcs and circles
 * and GeoJSON volumes are checked by distances and bearings from a known centre rather than by
 * exact coordinates.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Utilities;
using Xunit;

namespace AirspacesPlugin.Tests
{
    /// <summary>Import geo awareness file, and the OpenAir and GeoJSON readers behind it</summary>
    public class ImportTests
    {
        /// <summary>
        /// The whole globe with an empty effect filter, so every stored zone of every country comes
        /// back.
        /// </summary>
        private static List<DataEntry> All() => AirspacesProvider.Instance.ReadRecords(-90, 90, -180, 180, "");

        /// <summary>
        /// Single fails the test both when the name is missing and when two zones share it.
        /// </summary>
        private static DataEntry Zone(string name) => All().Single(z => z.AreaName == name);

        /// <summary>
        /// Each file is first written into the host's user data folder and the import gets their
        /// paths; only the country named Custom marks its zones as custom, which the CHARLIE check
        /// below relies on.
        /// </summary>
        private static void Import(Host host, string country, params (string name, string content)[] files)
        {
            host.Update(files.Select(f => Data.Write(host.UserData, f.name, f.content)).ToList(), country: country, isCustom: country == "Custom");
        }

        [Fact]
        public void Import_CountriesCustomAndZip_ReplacesACountry_AndReportsTheBrokenFile()
        {
            // One closed ring with no country property, so its zone ECHO takes the country of the
            // import, France.
            const string france = @"{ ""type"": ""Feature"", ""properties"": { ""name"": ""ECHO"", ""restriction"": ""PROHIBITED"" },
  ""geometry"": { ""type"": ""Polygon"", ""coordinates"": [[[2.3, 48.8], [2.4, 48.8], [2.4, 48.9], [2.3, 48.8]]] } }";
            using (var host = new Host())
            {
                // The broken GeoJSON stops after its opening bracket while the OpenAir file beside
                // it loads, so the failure dialog names only the broken file, prefixed by its
                // country.
                Import(host, "Switzerland", ("lausanne.txt", Data.OpenAir), ("broken.geojson", "{ \"features\": [ "));
                string failure = host.Answer("Geo Awareness update", "OK");
                Assert.Contains("Switzerland: broken.geojson", failure);
                Assert.DoesNotContain("lausanne.txt", failure);
                Import(host, "France", ("france.geojson", france));
                Import(host, "Custom", ("mine.json", Data.Ed269));

                string zip = Path.Combine(host.UserData, "swiss.zip");
                // The archive holds the renamed OpenAir text in a subfolder and a PDF that is no
                // zone file; the assertions below expect the subfolder entry to be read and the
                // PDF to raise no failure.
                using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    using (var writer = new StreamWriter(archive.CreateEntry("zones/delta.txt").Open()))
                        writer.Write(Data.OpenAir.Replace("ALPHA", "DELTA").Replace("BRAVO", "FOXTROT"));
                    using (var writer = new StreamWriter(archive.CreateEntry("readme.pdf").Open()))
                        writer.Write("not a zone file");
                }
                // Reimporting Switzerland replaces its ALPHA and BRAVO zones with DELTA and
                // FOXTROT and leaves France's ECHO and the custom CHARLIE as they were.
                host.Update(new List<string> { zip }, country: "Switzerland");

                Assert.Equal(new[] { "CHARLIE", "DELTA PROHIBITED", "ECHO", "FOXTROT RESTRICTED" }, All().Select(z => z.AreaName).OrderBy(n => n));
                Assert.True(Zone("CHARLIE").IsCustom);
                Assert.Equal(("France", false), (Zone("ECHO").Country, Zone("ECHO").IsCustom));
                // The earlier broken.geojson failure is gone, since the summary holds only the
                // latest import's failures.
                Assert.Equal("", AirspacesProvider.Instance.GetLoadFailureSummary());
                // lausanne.txt left Switzerland's kept sources together with the zones it gave.
                Assert.Equal(new[] { "swiss.zip" }, Directory.GetFiles(Path.Combine(AirspacesProvider.DirAirspace, "sources", "Switzerland")).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void OpenAir_ArcsAndCircles_BecomePolygonPoints()
        {
            // DA takes a radius in nautical miles and start and end bearings, so 2 gives 3704 m; V
            // D=- turns the next arc counter-clockwise; DB gives start and end points, here one
            // minute of latitude north (1852 m) and 1'26.4" of longitude east (about 1856 m at
            // 46°); DC 1 is a one-mile circle. Both the minute-decimal and the seconds forms of
            // coordinates are used.
            const string arcs = @"AC R
AN CLOCKWISE
V X=46:00.000 N 006:00.000 E
DP 46:00:00 N 006:00:00 E
DA 2,0,90
AC R
AN COUNTERCLOCKWISE
V D=-
V X=46:00.000 N 006:00.000 E
DP 46:00:00 N 006:00:00 E
DA 2,0,90
AC R
AN BETWEEN
V X=46:00:00 N 006:00:00 E
DP 46:00:00 N 006:00:00 E
DB 46:01.000 N 006:00.000 E, 46:00:00.0 N 006:01:26.4 E
AC Q
AN CIRCLE
V X=46:00:00 N 006:00:00 E
DC 1
";
            using (var host = new Host())
            {
                Import(host, "Switzerland", ("arcs.txt", arcs));
                var center = new PointLatLngAlt(46, 6, 0);
                List<double> Bearings(string name, double radius)
                {
                    // Points within 1 m of the centre are the DP points placed on it; dropping
                    // them leaves only arc points, each allowed 5 m off the radius.
                    List<PointLatLngAlt> arc = Zone(name).Polygons.Select(p => (PointLatLngAlt)p).Where(p => p.GetDistance(center) > 1).ToList();
                    Assert.All(arc, p => Assert.InRange(p.GetDistance(center), radius - 5, radius + 5));
                    return arc.Select(p => center.GetBearing(p)).ToList();
                }
                // A clockwise arc from 0 to 90 stays in that quarter; the half-degree margin and
                // values above 359.5 allow for rounding near north.
                Assert.All(Bearings("CLOCKWISE", 3704), b => Assert.True(b <= 90.5 || b > 359.5));
                // Counter-clockwise from 0 to 90 sweeps through the other three quarters, so a
                // bearing near 225 must appear.
                Assert.Contains(Bearings("COUNTERCLOCKWISE", 3704), b => b > 220 && b < 230);
                Assert.All(Bearings("BETWEEN", 1852), b => Assert.True(b <= 90.5 || b > 359.5));
                // More than 36 points means the circle is drawn finer than one point per 10
                // degrees.
                Assert.True(Bearings("CIRCLE", 1852).Count > 36);
                // Class Q maps to WarningOnly, as NormalizeUasZoneEffect does in the rules tests.
                Assert.Equal("WarningOnly", Zone("CIRCLE").ZoneEffect);
            }
        }

        [Fact]
        public void GeoJson_Ed269VolumesAndPlainFeatures_AreRead()
        {
            const string plain = @"{ ""type"": ""FeatureCollection"", ""description"": ""Plain test zones"", ""features"": [ { ""type"": ""Feature"",
  ""properties"": { ""name"": ""GOLF"", ""restriction"": ""CONDITIONAL"", ""reason"": ""NATURE"", ""lowerLimit"": 0, ""lowerVerticalReference"": ""AGL"",
    ""upperLimit"": 400, ""upperVerticalReference"": ""AMSL"", ""uomDimensions"": ""FT"" },
  ""geometry"": { ""type"": ""MultiPolygon"", ""coordinates"": [ [[[7.0, 46.0], [7.1, 46.0], [7.1, 46.1], [7.0, 46.0]]], [[[8.0, 47.0], [8.1, 47.0], [8.1, 47.1], [8.0, 47.0]]] ] } } ] }";
            using (var host = new Host())
            {
                Import(host, "Switzerland", ("ed269.json", Data.Ed269), ("plain.geojson", plain));
                DataEntry charlie = Zone("CHARLIE");
                // Type, reason and country come from the file itself (CHE, not the import's
                // Switzerland), while the restriction becomes the effect.
                Assert.Equal(("REQ_AUTHORISATION", "PriorAuthorizationRequired", "AIR_TRAFFIC", "CHE", "GND", "120 M AGL"),
                    (charlie.AreaType, charlie.ZoneEffect, charlie.ZoneReason, charlie.Country, charlie.AreaLowest, charlie.AreaHighest));
                var center = new PointLatLngAlt(46.3, 6.9, 0);
                // Every point lies about 1000 m from the centre, so the volume is a circle turned
                // into polygon points.
                Assert.All(charlie.Polygons, p => Assert.InRange(((PointLatLngAlt)p).GetDistance(center), 995, 1005));

                List<DataEntry> golf = All().Where(z => z.AreaName == "GOLF").ToList();
                // Each part of the MultiPolygon becomes a zone of its own under the same name.
                Assert.Equal(2, golf.Count);
                // With no country in the file the import's country is used; a lower limit of 0
                // becomes GND and the upper limit keeps its unit and reference.
                Assert.Equal(("OperationalConditions", "NATURE", "Switzerland", "GND", "400 FT AMSL"),
                    (golf[0].ZoneEffect, golf[0].ZoneReason, golf[0].Country, golf[0].AreaLowest, golf[0].AreaHighest));
                // 400 ft × 0.3048 = 121.92 m, checked to two decimals.
                Assert.Equal(121.92, AirspacesProvider.ReadZoneLimit(golf[0].AreaHighest).Meters, 2);
                Assert.Contains("Plain test zones", AirspacesProvider.Instance.ReadComments());
            }
        }

        [Fact]
        public void FailedFiles_ChangeNothingForTheirCountry_AndAreListed()
        {
            using (var host = new Host())
            {
                Import(host, "Switzerland", ("lausanne.txt", Data.OpenAir));
                // Neither file gives a zone: comments.txt has an AC P zone with no points and
                // missing.txt holds a single x.
                Import(host, "Switzerland", ("comments.txt", "* only a comment\nAC P\nAN NO POINTS\n"), ("missing.txt", "x"));
                host.Answer("Geo Awareness update", "OK");
                // One line per failed file, with comments.txt first.
                string[] failures = AirspacesProvider.Instance.GetLoadFailureSummary().Split('\n');
                Assert.Equal(2, failures.Length);
                Assert.Contains("comments.txt", failures[0]);
                Assert.Contains("fewer than three points", failures[0]);
                // Still the two zones of lausanne.txt: a country whose import fails keeps its
                // zones and its stored source.
                Assert.Equal(2, All().Count);
                Assert.True(File.Exists(Path.Combine(AirspacesProvider.DirAirspace, "sources", "Switzerland", "lausanne.txt")));
            }
        }
    }
}
