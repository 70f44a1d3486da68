using System.Collections.Generic;
using System.Linq;
using gdGCS;
using gdGCS.GDMavlink;
using GMap.NET;
using Utilities;
using Xunit;

namespace AirspacesPlugin.Tests
{
    /// <summary>Warnings in flight, arm authorization, the zones for gdGCS, the arming announcement</summary>
    public class FlightTests
    {
        /// <summary>
        /// The host is disposed before Prepared returns. Only its user data folder is passed on,
        /// and with effectsOff later runs rely on the switched-off effects being kept there.
        /// </summary>
        private static string Prepared(bool effectsOff = false)
        {
            using (var host = new Host())
            {
                host.Update(new List<string> { Data.Write(host.UserData, "lausanne.txt", Data.OpenAir) }, country: "Switzerland");
                if (effectsOff)
                {
                    host.Click("btn_ClearAllUasZoneEffects");
                    // Waits for the switch-off to be reported before the host is disposed.
                    Host.Until(() => host.Output.Contains("switched off"));
                }
                return host.UserData;
            }
        }

        /// <summary>
        /// Vertical speed stays 0, so a vehicle built here moves only horizontally.
        /// </summary>
        private static MAVConnection Vehicle(double lat, double lng, double alt, double course = 0, double speed = 0)
        {
            var vehicle = new MAVConnection();
            vehicle.CurrentState.Held = new PointLatLngAlt(lat, lng, alt);
            vehicle.CurrentState.VehicleGroundCourse = course;
            vehicle.CurrentState.VehicleGroundSpeed = speed;
            return vehicle;
        }

        [Fact]
        public void Flight_WarnsOfABreachAhead_SpeaksIt_AndMarksItOnTheMap()
        {
            using (var host = new Host(Prepared()))
            {
                // 111 m south of ALPHA, flying north at 10 m/s
                host.Ui(() => MainView.Connect(Vehicle(46.499, 6.6, 100, 0, 10)));
                // At 10 m/s, 107 m take 10.7 s, reported as 11 s; the same warning must also be
                // spoken.
                Host.Until(() => host.Output.Contains("[message Critical] GCS: Restricted area breach in 11s in 107m"));
                Assert.Contains("[speech] Restricted area breach in 11s in 107m", host.Output);
                // Exactly one marker, a GMapMarkerFootprint ring, must appear on the overlay.
                Assert.IsType<gdGCS.GDMap.GMapMarkers.GMapMarkerFootprint>(Host.Until(() => host.Overlay.Markers.SingleOrDefault()));
            }
        }

        /// <summary>
        /// The first vehicle is inside ALPHA's outline at 200 m, above its 500 ft (152.4 m)
        /// ceiling, with vertical speed -10, which must read as from above. The second is at
        /// BRAVO's centre at 250 m, under its 1000 ft (304.8 m) floor, with +10. The third is
        /// inside ALPHA at 100 m, already under its ceiling, so it is a violation rather than a
        /// prediction.
        /// </summary>
        [Theory]
        [InlineData("--uav 46.55,6.6,200,0,0,-10", "Restricted area breach in 5s in 48m from above")]
        [InlineData("--uav 46.4,6.6,250,0,0,10", "Restricted area breach in 6s in 54m from below")]
        [InlineData("--uav 46.55,6.6,100", "Restricted area violation! ALPHA PROHIBITED")]
        public void Flight_WarningDirection(string arguments, string warning)
        {
            Assert.Contains(warning, Pilot.Run(Prepared(), arguments, warning));
        }

        [Fact]
        public void Flight_WarnsOfNoData_AndOfAnInvalidPosition()
        {
            string empty = Host.NewUserData();
            // With an empty user data folder no zones are loaded, and this is reported as
            // critical.
            Assert.Contains("[critical] No UAS Geo-awareness data available", Pilot.Run(empty, "--uav 46.5,6.6,100", "No UAS Geo-awareness data"));
            using (var host = new Host(empty))
            {
                // A new MAVConnection holds no position, so HasVehiclePosition is false.
                host.Ui(() => MainView.Connect(new MAVConnection()));
                Host.Until(() => host.Output.Contains("[critical] Geo-awareness cannot function properly: invalid UAV position"));
            }
        }

        [Fact]
        public void ArmAuthorization_IsSet_WarnedOf_OrAskedFor()
        {
            // The vehicle at 46.0 N, 6.0 E is outside ALPHA and BRAVO. The run waits until
            // COM_ARM_AUTH_TO is set to 2; REQ must become 1 and ID 255, while COM_ARM_AUTH_MET,
            // given as 0, must not be written.
            string output = Pilot.Run(Prepared(), "--uav 46.0,6.0,100 --param COM_ARM_AUTH_REQ=0 --param COM_ARM_AUTH_ID=0 --param COM_ARM_AUTH_MET=0 --param COM_ARM_AUTH_TO=5", "COM_ARM_AUTH_TO = 2");
            Assert.Contains("[param] COM_ARM_AUTH_REQ = 1", output);
            Assert.Contains("[param] COM_ARM_AUTH_ID = 255", output);
            Assert.DoesNotContain("[param] COM_ARM_AUTH_MET", output);

            // With only SYS_AUTOSTART given and no COM_ARM_AUTH parameters, the pilot must be told
            // that the UAV cannot ask before arming.
            Assert.Contains("The UAV cannot ask gdGCS before arming", Pilot.Run(Prepared(), "--uav 46.0,6.0,100 --param SYS_AUTOSTART=1", "cannot ask"));

            // With every effect off, a vehicle that requires arm authorization must bring up the
            // GEO-AWARENESS OFF dialog.
            Assert.Contains("[dialog] GEO-AWARENESS OFF", Pilot.Run(Prepared(effectsOff: true), "--uav 46.0,6.0,100 --param COM_ARM_AUTH_REQ=1", "GEO-AWARENESS OFF"));
        }

        [Fact]
        public void Arming_WithEveryEffectOff_IsAnnounced()
        {
            // --armed raises the arming event after the connection; with every effect off, the
            // announcement goes both to the flash message and to speech.
            string output = Pilot.Run(Prepared(effectsOff: true), "--uav 46.0,6.0,100 --armed", "[speech] Geo awareness control is switched off");
            Assert.Contains("[flash] Geo awareness control is switched off", output);
            Assert.Contains("[speech] Geo awareness control is switched off", output);
            // With the effects left on, arming must announce nothing of the kind.
            Assert.DoesNotContain("switched off", Pilot.Run(Prepared(), "--uav 46.0,6.0,100 --armed", "switched off", 6));
        }

        [Fact]
        public void ZonesForGdGcs_NearAPoint_AndAtTheVehicle()
        {
            using (var host = new Host(Prepared()))
            {
                // A point inside ALPHA must return both ALPHA and BRAVO, even though BRAVO's
                // centre lies about 16.7 km south.
                List<GeoZone> near = GeoZones.Provider(new PointLatLng(46.55, 6.6));
                Assert.Equal(new[] { "ALPHA PROHIBITED", "BRAVO RESTRICTED" }, near.Select(z => z.Name).OrderBy(n => n));
                // The prohibited zone blocks, and the restricted one needs prior authorization.
                Assert.True(near.Single(z => z.Name == "ALPHA PROHIBITED").Blocking);
                Assert.Equal("PriorAuthorizationRequired", near.Single(z => z.Name == "BRAVO RESTRICTED").Effect);

                host.Ui(() => MainView.Connect(Vehicle(46.55, 6.6, 100)));
                // At 100 m the vehicle is under ALPHA's 500 ft ceiling, so it is in ALPHA only.
                Assert.Equal("ALPHA PROHIBITED", Host.Until(() => GeoZones.AtVehicleProvider().SingleOrDefault())?.Name);
                // above ALPHA's 500 ft: in no zone
                MainView.MavConnection.CurrentState.Held = new PointLatLngAlt(46.55, 6.6, 400);
                // Held is changed on the connection already given, and the zone list must follow
                // it without a reconnection.
                Host.Until(() => GeoZones.AtVehicleProvider().Count == 0);
            }
        }

        [Fact]
        public void FenceAltitudeBand_FollowsTheZoneLimits_OrFallsBackToTheDefaults()
        {
            // All four zones share one triangle over 46.55 N, 6.6 E and differ only in their
            // limits.
            const string limits = @"AC P
AN AGL BAND
AL 100ft AGL
AH 400 FT AGL
DP 46:30:00 N 006:30:00 E
DP 46:36:00 N 006:30:00 E
DP 46:36:00 N 006:42:00 E
AC P
AN UNREADABLE
AL somewhere
AH 400 FT AGL
DP 46:30:00 N 006:30:00 E
DP 46:36:00 N 006:30:00 E
DP 46:36:00 N 006:42:00 E
AC P
AN UPSIDE DOWN
AL 2000ft MSL
AH 1000ft MSL
DP 46:30:00 N 006:30:00 E
DP 46:36:00 N 006:30:00 E
DP 46:36:00 N 006:42:00 E
AC P
AN GROUND TO UNLIMITED
AL GND
AH UNL
DP 46:30:00 N 006:30:00 E
DP 46:36:00 N 006:30:00 E
DP 46:36:00 N 006:42:00 E
";
            using (var host = new Host())
            {
                host.Update(new List<string> { Data.Write(host.UserData, "limits.txt", limits) }, country: "Switzerland");
                // Set after loading, because AltitudeBandAmslAt reads the terrain each time it is
                // called.
                gdGCS.GDCommon.Terrain.Ground = 500;
                var bands = GeoZones.Provider(new PointLatLng(46.55, 6.6)).ToDictionary(z => z.Name, z =>
                {
                    z.Fence.AltitudeBandAmslAt(46.55, 6.6, out double lower, out double upper);
                    return (lower, upper);
                });
                const double low = gdGCS.MissionStorage.GeoFence.DEFAULT_ALT_LOWER_BOUND_M, high = gdGCS.MissionStorage.GeoFence.DEFAULT_ALT_UPPER_BOUND_M;
                // the fence holds whole metres: 30 m and 121 m above the ground at 500 m
                Assert.Equal((530.0, 621.0), bands["AGL BAND"]);
                // An unreadable lower limit falls back to the default with no ground height added,
                // while the upper limit is kept.
                Assert.Equal((low, 621.0), bands["UNREADABLE"]);
                // A floor above the ceiling drops both limits to the defaults.
                Assert.Equal((low, high), bands["UPSIDE DOWN"]);
                // GND and UNL give the defaults, not the ground height.
                Assert.Equal((low, high), bands["GROUND TO UNLIMITED"]);
            }
        }
    }
}
