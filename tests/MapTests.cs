/*
 * Drives the running host as a pilot would: where the menu lands at start, which zones are drawn
 * for a map view at a given zoom and altitude limit, the View menu's effect filters and their
 * saving, cleaning the database, and closing. Drawing is checked by counting the overlay's
 * polygons, waiting each time because redraws run off the UI thread.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using gdGCS.GDMavlink;
using GMap.NET.WindowsForms;
using Xunit;

namespace AirspacesPlugin.Tests
{
    /// <summary>The start, the map, the altitude limit, the View menu, cleaning and closing</summary>
    public class MapTests
    {
        /// <summary>
        /// Each wait times out after 20 s, so a count that never settles fails the test.
        /// </summary>
        private static List<GMapPolygon> Drawn(Host host, int count)
        {
            // the plug-in redraws on the thread pool: let a redraw still under way end, then look again
            Host.Until(() => host.Overlay.Polygons.Count() == count);
            Thread.Sleep(1000);
            Host.Until(() => host.Overlay.Polygons.Count() == count);
            return host.Overlay.Polygons.ToList();
        }

        /// <summary>
        /// Switzerland from lausanne.txt, giving ALPHA PROHIBITED and BRAVO RESTRICTED; no failure
        /// dialog is expected.
        /// </summary>
        private static Host Loaded()
        {
            var host = new Host();
            host.Update(new List<string> { Data.Write(host.UserData, "lausanne.txt", Data.OpenAir) }, country: "Switzerland");
            return host;
        }

        [Fact]
        public void Start_AddsTheMenuAfterMapTools_TheOverlay_AndTheZoneProviders()
        {
            using (var host = new Host())
            {
                ToolStripMenuItem tools = (ToolStripMenuItem)host.Item("Menu_Tools");
                // The plug-in's item follows Menu_Map_Tools directly and is the last item of the
                // Tools menu.
                Assert.Equal(new[] { "Menu_Map_Tools", "Airspaces_Overlay" }, host.Ui(() => tools.DropDownItems.Cast<ToolStripItem>().Select(i => i.Name).ToArray()));
                Assert.NotNull(host.Overlay);
                Assert.NotNull(GeoZones.Provider);
                Assert.True(File.Exists(Path.Combine(host.UserData, "airspaces_URLs.json")));
            }
        }

        [Fact]
        public void Start_WithAMalformedSettingsFile_StillAddsTheMenu()
        {
            string userData = Host.NewUserData();
            // An unclosed root and a non-numeric limit: start-up must get past both and still add
            // the menu.
            Data.Write(userData, "AirspacesSettings.xml", "<AirspaceSettings><MSL_LIMIT_METERS>high</MSL_LIMIT_METERS>");
            using (var host = new Host(userData))
                Assert.NotNull(host.Item("Airspaces_Overlay"));
        }

        [Fact]
        public void Zones_AreDrawnForTheView_ColouredByEffect_NoneAtZoom7_AndToggled()
        {
            using (var host = Loaded())
            {
                // Only ALPHA is drawn here; BRAVO appears once the altitude limit is raised, as
                // the next test shows.
                host.Pan(46.55, 6.6, 11);
                GMapPolygon alpha = Drawn(host, 1).Single();
                Assert.Equal(Color.Magenta, alpha.Stroke.Color);
                // The tooltip lines are the effect, the OpenAir class, the name and the limits.
                Assert.StartsWith("Prohibited\nP\nALPHA PROHIBITED\nGND - 500ft AGL", alpha.ToolTipText);

                // Zoom 7 draws nothing, though ALPHA is still in view.
                host.Pan(46.55, 6.6, 7);
                Drawn(host, 0);

                host.Pan(46.55, 6.6, 11);
                Drawn(host, 1);
                host.Click("btnToggleOverlay");
                Drawn(host, 0);
                host.Click("btnToggleOverlay");
                Drawn(host, 1);
            }
        }

        [Fact]
        public void MaxDisplayedAltitude_ShowsHigherZones_AndRefusesABadValue()
        {
            using (var host = Loaded())
            {
                host.Pan(46.45, 6.6, 10);
                Drawn(host, 1);
                host.Click("btnSetLimits");
                // A limit of 3000 m MSL lets BRAVO into the drawing.
                host.Answer("Enter max displayed altitude MSL (m):", "Apply", "3000");
                Assert.Contains("BRAVO RESTRICTED", Drawn(host, 2).Select(p => p.Name));

                host.Click("btnSetLimits");
                host.Answer("Enter max displayed altitude MSL (m):", "Apply", "high");
                Assert.StartsWith("Unable to change MSL limit", host.Answer("Value is not allowed", "OK"));
            }
        }

        [Fact]
        public void ViewMenu_SelectsEffects_SavesThem_AndAnnouncesSwitchedOff()
        {
            string userData;
            using (var host = Loaded())
            {
                userData = host.UserData;
                host.Pan(46.55, 6.6, 11);
                Drawn(host, 1);
                // With no effect selected nothing is drawn, and the plug-in announces it on the
                // console as flash and speech, which Host captures.
                host.Click("btn_ClearAllUasZoneEffects");
                Drawn(host, 0);
                Host.Until(() => host.Output.Contains("[flash] Geo awareness control is switched off"));
                Assert.Contains("[speech] Geo awareness control is switched off", host.Output);
                host.Click("btn_DrawUasZoneEffect_Prohibited");
                Drawn(host, 1);
                // Ok, then Dispose closes the forms, so a second host on the same folder reads the
                // saved selection.
                host.Click("btn_UasZoneEffectsOk");
            }
            using (var host = new Host(userData))
            {
                Assert.True(host.Ui(() => ((ToolStripMenuItem)host.Item("btn_DrawUasZoneEffect_Prohibited")).Checked));
                Assert.False(host.Ui(() => ((ToolStripMenuItem)host.Item("btn_DrawUasZoneEffect_WarningOnly")).Checked));
            }
        }

        [Fact]
        public void Clean_ErasesTheZonesFromDatabaseAndMap()
        {
            using (var host = Loaded())
            {
                host.Pan(46.55, 6.6, 11);
                Drawn(host, 1);
                host.Click("btnCleanDatabase");
                // Yes confirms, then a second dialog of the same title reports the result.
                host.Answer("Clean geo awareness database", "Yes");
                Assert.Equal("Geo awareness database has been cleared.", host.Answer("Clean geo awareness database", "OK"));
                Assert.Empty(host.Overlay.Polygons);
                Assert.False(AirspacesProvider.Instance.HasLoadedAirspaceData());
                // The stored sources are removed with the zones.
                Assert.False(Directory.Exists(Path.Combine(AirspacesProvider.DirAirspace, "sources")));
            }
        }

        [Fact]
        public void Close_SavesTheSettings_AndDetachesTheZoneProviders()
        {
            var host = new Host();
            // Dispose closes every form, which runs the plug-in's close handling: settings written
            // and both zone providers detached.
            host.Dispose();
            Assert.True(File.Exists(Path.Combine(host.UserData, "AirspacesSettings.xml")));
            Assert.Null(GeoZones.Provider);
            Assert.Null(GeoZones.AtVehicleProvider);
        }
    }
}
