/*
 * Tests how geo awareness data is downloaded, using an HTTP server on this machine that serves one
 * file whose content a test can swap. The first test sets two country sources, one of which cannot
 * be reached, and loads France from a local file. It then updates both countries and checks the
 * failure report, the rebuilt zone list and the stored copy. Next it changes the served content,
 * and the update check must name Switzerland, both when asked and in a new host started on the
 * same user data. The second test checks where a file name proposed by the server is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace AirspacesPlugin.Tests
{
    /// <summary>Download geo awareness data, and the update check at start, against a server on this machine</summary>
    public class DownloadTests
    {
        /// <summary>An HTTP server on 127.0.0.1 that serves one file</summary>
        private sealed class Server : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public string Content { get; set; }
            public string FileName { get; set; }
            public string Url { get; }

            public Server(string content)
            {
                // Binding a TCP listener to port 0 lets the system pick a free port, which is read
                // back and released so HttpListener can take it.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                Content = content;
                // The path ends in switzerland.geojson, the name the first test expects the stored
                // copy to have when no Content-Disposition header is sent.
                Url = $"http://127.0.0.1:{port}/switzerland.geojson";
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                // The thread answers one request at a time, and IsBackground keeps it from holding
                // the test process open.
                new Thread(() =>
                {
                    while (_listener.IsListening)
                    {
                        // Closing the listener in Dispose makes GetContext throw; the empty catch
                        // swallows that, and IsListening, now false, ends the loop.
                        try
                        {
                            HttpListenerContext context = _listener.GetContext();
                            // Content is read at each request, so changing it changes what the
                            // next download returns, as the update check relies on.
                            byte[] body = Encoding.UTF8.GetBytes(Content);
                            // A file name is proposed only when FileName is set; the second test
                            // expects it to be used instead of the URL's.
                            if (FileName != null) context.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{FileName}\"");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }) { IsBackground = true }.Start();
            }

            public void Dispose() => _listener.Close();
        }

        /// <summary>
        /// Queries the whole globe and sorts the names, so the asserts do not depend on the order
        /// in which zones are stored.
        /// </summary>
        private static List<string> Names() =>
            AirspacesProvider.Instance.ReadRecords(-90, 90, -180, 180, "").Select(z => z.AreaName).OrderBy(n => n).ToList();

        [Fact]
        public void Download_RebuildsFromTheSelectedCountries_KeepingTheLocalCopyOfAFailedOne_AndChecksForUpdates()
        {
            using (var server = new Server(Data.Ed269))
            {
                string userData = Host.NewUserData();
                // France's source does not answer
                Data.Write(userData, "airspaces_URLs.json", $"{{ \"Switzerland\": \"{server.Url}\", \"France\": \"http://127.0.0.1:1/france.txt\" }}");
                using (var host = new Host(userData))
                {
                    // Both countries in airspaces_URLs.json are read when the host starts.
                    Assert.Equal(new[] { "France", "Switzerland" }, AirspacesProvider._airspaces_URL.Keys.OrderBy(k => k));
                    // Loading France from a local file first gives it a copy, which the failed
                    // download must leave in place.
                    host.Update(new List<string> { Data.Write(userData, "france.txt", Data.OpenAir) }, country: "France");
                    host.Update(countries: new List<string> { "Switzerland", "France" });
                    // The update report, answered with OK, must name the failed country, its file
                    // and its URL.
                    Assert.Contains("France: france.txt (http://127.0.0.1:1/france.txt): download failed", host.Answer("Geo Awareness update", "OK"));
                    // ALPHA and BRAVO still come from France's local copy, and CHARLIE from the
                    // Switzerland download.
                    Assert.Equal(new[] { "ALPHA PROHIBITED", "BRAVO RESTRICTED", "CHARLIE" }, Names());
                    Assert.True(File.Exists(Path.Combine(AirspacesProvider.DirAirspace, "sources", "Switzerland", "switzerland.geojson")));

                    Assert.True(AirspacesProvider.Instance.HasGeoJsonSources());
                    // The served file is unchanged, so no update is found and the reason is empty.
                    Assert.False(AirspacesProvider.Instance.CheckGeoJsonSourcesForUpdates(out string reason));
                    Assert.Equal("", reason);
                    server.Content = Data.Ed269.Replace("CHARLIE", "HOTEL");
                    // With HOTEL in place of CHARLIE, the served file differs from the stored one,
                    // and the reason names the country.
                    Assert.True(AirspacesProvider.Instance.CheckGeoJsonSourcesForUpdates(out reason));
                    Assert.Equal("Switzerland", reason);
                    // The check only reports: the loaded zones stay as they were.
                    Assert.Equal(new[] { "ALPHA PROHIBITED", "BRAVO RESTRICTED", "CHARLIE" }, Names());
                }
                // the check at start tells the pilot
                using (var host = new Host(userData))
                {
                    // A new host on the same user data runs the check at start, while the server
                    // still serves the changed file.
                    Assert.Contains("Geo awareness data update is available: Switzerland", host.Answer("Geo Awareness update", "OK"));
                }
            }
        }

        [Fact]
        public void Download_KeepsTheServersFileNameInTheCountrysFolder()
        {
            // A name with parent-folder parts checks that only its last part is used.
            using (var server = new Server(Data.Ed269) { FileName = "../../zones.geojson" })
            {
                string userData = Host.NewUserData();
                Data.Write(userData, "airspaces_URLs.json", $"{{ \"Switzerland\": \"{server.Url}\" }}");
                using (var host = new Host(userData))
                {
                    host.Update(countries: new List<string> { "Switzerland" });
                    Assert.True(File.Exists(Path.Combine(AirspacesProvider.DirAirspace, "sources", "Switzerland", "zones.geojson")));
                    // Nothing may be written outside the country's folder.
                    Assert.False(File.Exists(Path.Combine(AirspacesProvider.DirAirspace, "zones.geojson")));
                    Assert.Equal(new[] { "CHARLIE" }, Names());
                }
            }
        }
    }
}
