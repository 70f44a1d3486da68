using System.IO;

namespace AirspacesPlugin.Tests
{
    /// <summary>Zone files written for the tests, near Lausanne (46.5 N, 6.6 E)</summary>
    public static class Data
    {
        // ALPHA: prohibited, ground to 500 ft AGL; BRAVO: restricted circle of 2 NM, 1000 ft MSL to FL 95
        public const string OpenAir = @"* Test zones of Lausanne
AC P
AN ALPHA PROHIBITED
AL GND
AH 500ft AGL
DP 46:30:00 N 006:30:00 E
DP 46:36:00 N 006:30:00 E
DP 46:36:00 N 006:42:00 E
DP 46:30:00 N 006:42:00 E
AC R
AN BRAVO RESTRICTED
AL 1000ft MSL
AH FL95
V X=46:24:00 N 006:36:00 E
DC 2
";

        // an ED-269 file: CHARLIE, a circle of 1000 m that needs an authorization, 0-120 m AGL
        public const string Ed269 = @"{ ""title"": ""Test UAS zones"", ""features"": [ {
  ""name"": ""CHARLIE"", ""restriction"": ""REQ_AUTHORISATION"", ""reason"": [""AIR_TRAFFIC""], ""country"": ""CHE"",
  ""geometry"": [ { ""uomDimensions"": ""M"", ""lowerLimit"": 0, ""lowerVerticalReference"": ""AGL"",
    ""upperLimit"": 120, ""upperVerticalReference"": ""AGL"",
    ""horizontalProjection"": { ""type"": ""Circle"", ""center"": [6.9, 46.3], ""radius"": 1000 } } ] } ] }";

        /// <summary>
        /// Creates the folder first, since a test may write into a user data folder that no Host
        /// has made yet. Returns the full path, which Host.Update takes as a file to import.
        /// </summary>
        public static string Write(string folder, string name, string content)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            // An existing file of the same name is overwritten.
            File.WriteAllText(path, content);
            return path;
        }
    }
}
