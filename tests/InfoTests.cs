/*
 * Writes the Database Info and Download History reports through their menu items and reads the
 * text files the plug-in puts under DirAirspace, after one good and one failed Switzerland import,
 * and checks the dialog shown when the info file cannot be written.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace AirspacesPlugin.Tests
{
    /// <summary>View > Database Info and View > Download History</summary>
    public class InfoTests
    {
        /// <summary>
        /// broken.txt holds a zone with no points, so the import ends with an error dialog that
        /// must be answered before the test goes on.
        /// </summary>
        private static Host Imported()
        {
            var host = new Host();
            host.Update(new List<string> { Data.Write(host.UserData, "lausanne.txt", Data.OpenAir), Data.Write(host.UserData, "broken.txt", "AC P\n") }, country: "Switzerland");
            host.Answer("Geo Awareness update", "OK");
            return host;
        }

        /// <summary>
        /// Click does not wait, so the report is read once its file exists and is not empty; null
        /// keeps Until polling for up to 20 s.
        /// </summary>
        private static string Written(Host host, string item, string file)
        {
            string path = Path.Combine(AirspacesProvider.DirAirspace, file);
            host.Click(item);
            return Host.Until(() => File.Exists(path) && new FileInfo(path).Length > 0 ? File.ReadAllText(path) : null);
        }

        [Fact]
        public void DatabaseInfo_ListsTheSourcesTheirCommentsAndTheZonesByEffect()
        {
            using (var host = Imported())
            {
                string info = Written(host, "btnInfo", "airspace_database_info.txt");
                Assert.Contains("lausanne.txt", info);
                Assert.Contains("country: Switzerland", info);
                Assert.Contains("zones: 2", info);
                Assert.Contains("Test zones of Lausanne", info);
                // Class R maps to PriorAuthorizationRequired, so each of the two zones counts
                // under a different effect.
                Assert.Contains("Prohibited: 1", info);
                Assert.Contains("PriorAuthorizationRequired: 1", info);
                Assert.DoesNotContain("broken.txt", info);
            }
        }

        [Fact]
        public void DownloadHistory_ListsEveryLoad_AndStaysWhenTheDatabaseIsCleaned()
        {
            using (var host = Imported())
            {
                // The history survives the reset, listing the failed load beside the good one,
                // while the database reports itself empty.
                AirspacesProvider.Instance.ResetDatabase();
                string history = Written(host, "btnDownloadHistory", "airspace_download_history.txt");
                Assert.Contains("| Switzerland | lausanne.txt |", history);
                Assert.Contains("| loaded | 2 zones", history);
                Assert.Contains("| Switzerland | broken.txt |", history);
                Assert.Contains("| failed | no zone found", history);
                Assert.Equal("The geo awareness database is empty.", AirspacesProvider.Instance.ReadComments());
            }
        }

        [Fact]
        public void DatabaseInfo_SaysWhenItsFileCannotBeWritten()
        {
            using (var host = new Host())
            {
                // A folder with the report's name makes the write fail, so the plug-in shows a
                // dialog instead of a file.
                Directory.CreateDirectory(Path.Combine(AirspacesProvider.DirAirspace, "airspace_database_info.txt"));
                host.Click("btnInfo");
                Assert.StartsWith("Unable to write or open", host.Answer("Database Info", "OK"));
            }
        }
    }
}
