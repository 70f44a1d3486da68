/*
 * Watches the connected UAV against the zones from AirspacesProvider and the mission's own
 * geo-fences. A one-second UI timer hands each check to the thread pool, one at a time: it
 * predicts where the UAV will be in _PredictionDuration_s plus a turnaround margin, reloads the
 * cached fences when the UAV moved over 500 m or the area selection changed, then shows, speaks
 * and logs any warning with a marker at the estimated crossing. A background thread each second
 * sets or questions the arm-authorization parameters and rebuilds the list of zones holding the
 * UAV, which GeoZones.AtVehicleProvider hands out. FenceFromZone turns each zone's text limits
 * into a fence altitude band.
 */
using AirspacesPlugin;
using gdGCS;
using gdGCS.GDMavlink;
using GMap.NET;
using GMap.NET.WindowsForms;
using Newtonsoft.Json;
using SpeechEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using gdGCS.Forms.Dialogs;
using Utilities;

namespace AirspacesPlugin
{
    /// <summary>
    /// Built with the map overlay for the warning marker and the airspace settings; the constructor
    /// starts both the timer and the background thread.
    /// </summary>
    class GeoAwareness
    {
        /// <summary>
        /// Receives the warning marker; with no warning all its markers are cleared.
        /// </summary>
        GMapOverlay _overlay;

        /// <summary>
        /// Fences of the zones around _geo_area, null until the first check reads them.
        /// </summary>
        List<gdGCS.MissionStorage.GeoFence> _geo_fences;
        Airspaces.AirspaceSettings _airspaces_settings;
        /// <summary>
        /// Where the fences were last read; moving over 500 m from it reloads them.
        /// </summary>
        PointLatLng _geo_area;
        System.Windows.Forms.Timer _timer_update_uav_pos;
        gdGCS.GDMap.GMapMarkers.GMapMarkerPlane _markerPlane;
        /// <summary>
        /// The active area-type filter as last taken by update(), passed to ReadRecords for the
        /// fences.
        /// </summary>
        string _airspaces_selected = "";

        /// <summary>
        /// The marker at the last estimated crossing; replaced on each warning.
        /// </summary>
        GMapMarker _markerWarning;

        /// <summary>
        /// The last check's result, read through isGeoWarning.
        /// </summary>
        bool _warning = false;
        // a check of the UAV position runs on the thread pool: one at a time
        volatile bool _checkRunning = false;
        /// <summary>
        /// Set by checkGeofenceAltitude to the estimated crossing point.
        /// </summary>
        PointLatLngAlt _warning_point;
        /// <summary>
        /// Height outside the fence band at the current position: positive above the top, negative
        /// below the floor, 0 inside.
        /// </summary>
        double _warning_dist_alt_m = 0;

        public bool isGeoWarning()
        {
            return _warning;
        }

        /// <summary>
        /// The same warning is spoken again only after this many seconds.
        /// </summary>
        private const int SPEECH_COOLDOWN_S = 30;

        /// <summary>
        /// Zones read around _zonesAroundVehicleCenter, cached by UpdateZonesAtVehicle.
        /// </summary>
        private List<GeoZone> _zonesAroundVehicle = null;
        private PointLatLngAlt _zonesAroundVehicleCenter = null;
        /// <summary>
        /// Set once the full parameter list has been checked, so messages and the dialog come once
        /// per connection; cleared on disconnect and when geo-awareness is toggled.
        /// </summary>
        private bool _armAuthorizationChecked = false;
        /// <summary>
        /// Geo-awareness state at the previous check, to notice toggling.
        /// </summary>
        private bool _geoAwarenessWasOn = false;

        public GeoAwareness(GMapOverlay overlay, Airspaces.AirspaceSettings settings)
        {
            _overlay = overlay;
            _airspaces_settings = settings;

            // Ticks on the UI thread; the work itself is queued to the thread pool.
            _timer_update_uav_pos = new System.Windows.Forms.Timer();
            _timer_update_uav_pos.Interval = 1000;
            _timer_update_uav_pos.Tick += _timer_update_uav_pos_Tick;
            _timer_update_uav_pos.Enabled = true;

            // other parts of gdGCS read the zones from here
            GeoZones.Provider = ZonesNear;
            // Each update assigns a new list rather than changing the old one, so a reader always
            // gets one whole list.
            GeoZones.AtVehicleProvider = () => _zonesAtVehicle;

            // keep the arm authorization parameters and the zones at the UAV up to date
            new Thread(delegate()
            {
                // A background thread, so it does not keep the application running; it never ends
                // otherwise.
                while (true)
                {
                    try
                    {
                        CheckArmAuthorizationParameters();
                        if (MainView.MavConnection != null && MainView.MavConnection.IsConnected)
                        {
                            UpdateZonesAtVehicle();
                        }
                        else
                        {
                            // Without a link no zone holds the UAV.
                            _zonesAtVehicle = new List<GeoZone>();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An error is logged and the loop tries again a second later.
                        MainView.log.Warning("Geo-awareness: arming check not updated.", ex);
                    }
                    Thread.Sleep(1000);
                }
            })
            { IsBackground = true, Name = "Geo-awareness arming check" }.Start();
        }

        /// <summary>
        /// The zones containing the UAV position: the zones around the UAV are read
        /// again when it moved by more than 500 meters, after 10 seconds or when the
        /// active area types changed
        /// </summary>
        private void UpdateZonesAtVehicle()
        {
            MAVCurrentState state = MainView.MavConnection.CurrentState;
            // No position, or one older than 3 seconds, gives no zone rather than stale ones.
            if (!state.HasVehiclePosition || (DateTime.Now - state.LastVehiclePositionUpdate).TotalSeconds >= 3)
            {
                _zonesAtVehicle = new List<GeoZone>();
                return;
            }
            PointLatLngAlt uavPosition = state.VehiclePositionOnTerrain;
            string settingsActive = Airspaces.getAreaTypeActive(_airspaces_settings);
            // Reads again on first use, after 500 m of travel, after 10 seconds or when the active
            // types change; otherwise only the cached zones are tested.
            if (_zonesAroundVehicle == null ||
                uavPosition.GetDistance(_zonesAroundVehicleCenter) > 500 ||
                (DateTime.Now - _zonesAroundVehicleRead).TotalSeconds > 10 ||
                settingsActive != _zonesAroundVehicleEffects)
            {
                _zonesAroundVehicle = ZonesNear((PointLatLng)uavPosition);
                _zonesAroundVehicleCenter = uavPosition;
                _zonesAroundVehicleRead = DateTime.Now;
                _zonesAroundVehicleEffects = settingsActive;
            }
            // A zone holds the UAV when its position lies inside the outline and within the
            // altitude band.
            _zonesAtVehicle = _zonesAroundVehicle
                .Where(zone => zone.Fence.CheckGeofenceViolation(uavPosition) && zone.Fence.AppliesAtAltitudeAmsl(uavPosition))
                .ToList();
        }

        /// <summary>
        /// When geo-awareness is on, the UAV is set to ask gdGCS before arming.
        /// When it is off and the UAV still asks, the pilot may switch the asking off.
        /// When the UAV has no COM_ARM_AUTH_REQ parameter the asking cannot be set, so
        /// the pilot is warned instead.
        /// </summary>
        private void CheckArmAuthorizationParameters()
        {
            // Runs each second from the background thread; every exit before the flag is set tries
            // again on the next call.
            MAVConnection connection = MainView.MavConnection;
            if (connection == null || !connection.IsConnected)
            {
                _armAuthorizationChecked = false;
                return;
            }
            // Geo-awareness counts as on when any zone effect is enabled.
            bool wantedEnabled = _airspaces_settings.uas_zone_effects_enabled.Any(x => x.Enabled);
            if (wantedEnabled != _geoAwarenessWasOn)
            {
                // toggling geo-awareness changes what the UAV must be asked: check again
                _armAuthorizationChecked = false;
            }
            _geoAwarenessWasOn = wantedEnabled;
            if (_armAuthorizationChecked)
            {
                return;
            }
            // Waits until every parameter has been received, so a missing COM_ARM_AUTH_REQ really
            // means the UAV lacks it.
            if (connection.ParamsCount <= 0 || connection.ParamList.Count < connection.ParamsCount)
            {
                // the parameter list is not fully read yet: check again at the next call
                return;
            }
            // Marked before acting, so the warning, the changes or the dialog below happen once
            // per connection or toggle.
            _armAuthorizationChecked = true;

            if (!connection.ParamList.ContainsKey("COM_ARM_AUTH_REQ"))
            {
                // cannot be set: arming by RC stick is not checked against restricted areas
                MessageColorManager.AddMessage("The UAV cannot ask gdGCS before arming: " +
                        "arming by RC is not checked against restricted areas", "GCS", "Warning", "DockMessages", false);
                return;
            }
            if (wantedEnabled)
            {
                // Values that make the UAV ask before arming, and whether each is sent as an
                // integer.
                List<(string param, double value, bool asInt)> wanted = new List<(string, double, bool)>
                {
                    ("COM_ARM_AUTH_REQ", 1, true),   // arming requires authorization
                    ("COM_ARM_AUTH_ID", 255, true),  // authorizer system ID
                    ("COM_ARM_AUTH_MET", 0, true),   // authorization method
                    ("COM_ARM_AUTH_TO", 2, false),   // authorization timeout
                };
                List<string> set = new List<string>();
                foreach (var item in wanted)
                {
                    // Only parameters the UAV has and that differ by 0.01 or more are sent; e.g.
                    // COM_ARM_AUTH_REQ at 0 is set to 1, and one already at 1 is left alone.
                    if (connection.ParamList.ContainsKey(item.param) &&
                        Math.Abs(connection.ParamList[item.param].GetValue() - item.value) >= 0.01)
                    {
                        if (item.asInt)
                        {
                            connection.SetParam(item.param, (int)item.value);
                        }
                        else
                        {
                            connection.SetParam(item.param, item.value);
                        }
                        set.Add(string.Format("{0} = {1}", item.param, item.value));
                    }
                }
                // Reported only when something was changed.
                if (set.Count > 0)
                {
                    MessageColorManager.AddMessage("Geo-awareness: the UAV asks gdGCS before arming (" +
                            string.Join(", ", set) + ")", "GCS", "", "DockMessages", false);
                    MainView.log.Info("Geo-awareness: arm authorization parameters set: " + string.Join(", ", set));
                }
                return;
            }
            // Off, and the UAV does not ask: nothing to do.
            if (connection.ParamList["COM_ARM_AUTH_REQ"].GetValue() != 1)
            {
                return;
            }
            // geo-awareness off, yet arming still waits for a gdGCS answer: let the pilot decide
            MainView.GetInstance().BeginInvoke((Action)delegate ()
            {
                // Runs on the UI thread through BeginInvoke, so the background loop does not wait
                // for the answer; "No" leaves the parameter, and the question comes again only
                // after a reconnect or toggle.
                DialogResult answer = new ConfirmationDialog("GEO-AWARENESS OFF",
                            "Geo-awareness is switched off, but the UAV still asks gdGCS before each arming " +
                            "(COM_ARM_AUTH_REQ = 1): without a gdGCS link it cannot be armed.\n" +
                            "Let the UAV arm without asking?", "Yes", "No", 0, 480).Result;
                if (answer == DialogResult.Yes)
                {
                    connection.SetParam("COM_ARM_AUTH_REQ", 0);
                    MessageColorManager.AddMessage("Geo-awareness off: the UAV arms without asking gdGCS (COM_ARM_AUTH_REQ = 0)",
                            "GCS", "", "DockMessages", false);
                    MainView.log.Info("Geo-awareness: COM_ARM_AUTH_REQ = 0 set by the pilot");
                }
            });
        }

        /// <summary>
        /// A geo-fence from a zone: its polygon, its name and its altitude band.
        /// Unreadable or inconsistent limits fall back to the default band.
        /// </summary>
        private static gdGCS.MissionStorage.GeoFence FenceFromZone(DataEntry entry, PointLatLngAlt reference)
        {
            // The fence is built around the given reference position; its outline follows the zone
            // points in order.
            gdGCS.MissionStorage.GeoFence fence = new gdGCS.MissionStorage.GeoFence(new Locationwp(reference, 5002, 0));
            foreach (PointLatLng point in entry.Polygons)
            {
                fence.Bounds.Add((PointLatLngAlt)point);
            }
            fence.Name = entry.AreaName;

            ZoneLimit lower = AirspacesProvider.ReadZoneLimit(entry.AreaLowest);
            ZoneLimit upper = AirspacesProvider.ReadZoneLimit(entry.AreaHighest);
            // Inverted limits are both dropped, so the fence gets the default band instead of an
            // empty one.
            if (AirspacesProvider.UpperBelowLower(lower, upper))
            {
                lower.Readable = false;
                upper.Readable = false;
            }
            // A ground or unlimited floor falls back to the default lower bound; a readable one is
            // truncated to whole meters, "FL 95" giving 2895.
            if (lower.Readable && !lower.Ground && !lower.Unlimited)
            {
                fence.alt_lower_bound_m = (int)lower.Meters;
                fence.alt_lower_above_ground = lower.AboveGround;
            }
            else
            {
                // no lower limit: the default lower bound
                fence.alt_lower_bound_m = gdGCS.MissionStorage.GeoFence.DEFAULT_ALT_LOWER_BOUND_M;
            }
            // A ground top is 0 m above ground, so the band ends at the terrain.
            if (upper.Readable && !upper.Unlimited)
            {
                fence.alt_upper_bound_m = (int)upper.Meters;
                fence.alt_upper_above_ground = upper.AboveGround || upper.Ground;
            }
            else
            {
                // no upper limit: the default upper bound
                fence.alt_upper_bound_m = gdGCS.MissionStorage.GeoFence.DEFAULT_ALT_UPPER_BOUND_M;
            }
            return fence;
        }

        /// <summary>
        /// The active zones within half a degree of a position
        /// </summary>
        private List<GeoZone> ZonesNear(PointLatLng point)
        {
            // Returns fences for the active zones around a point; any caller reads these through
            // GeoZones.Provider.
            List<GeoZone> zones = new List<GeoZone>();
            // No data: no zones, without querying.
            if (!AirspacesProvider.Instance.HasLoadedAirspaceData())
            {
                return zones;
            }
            // Half a degree each way makes a box of about one by one degree; zones overlapping it
            // by bounding box are returned.
            float r = 0.5f;
            List<DataEntry> records = AirspacesProvider.Instance.ReadRecords((float)point.Lat - r,
                        (float)point.Lat + r, (float)point.Lng - r, (float)point.Lng + r, Airspaces.getAreaTypeActive(_airspaces_settings));
            foreach (DataEntry entry in records)
            {
                GMapPolygon p = new GMapPolygon(entry.Polygons, entry.AreaName);
                // Zones this settings check rejects are left out.
                if (!Airspaces.isAreaTypeActive(entry, _airspaces_settings, ref p))
                {
                    continue;
                }
                // An outline needs three points to enclose anything.
                if (entry.Polygons == null || entry.Polygons.Count < 3)
                {
                    continue;
                }
                // Fences are built around the query point at altitude 0.
                gdGCS.MissionStorage.GeoFence fence = FenceFromZone(entry, new PointLatLngAlt(point.Lat, point.Lng, 0));
                // An empty effect is derived from the area type.
                string effect = string.IsNullOrWhiteSpace(entry.ZoneEffect) ? AirspacesProvider.NormalizeUasZoneEffect(entry.AreaType) : entry.ZoneEffect;
                // Only prohibited zones are marked as blocking.
                zones.Add(new GeoZone()
                {
                    Fence = fence,
                    Name = entry.AreaName,
                    Effect = effect,
                    Blocking = string.Equals(effect, Airspaces.UasZoneEffect.Prohibited.ToString(), StringComparison.OrdinalIgnoreCase)
                });
            }
            return zones;
        }

        /// <summary>
        /// Takes the current area selection; a change marks the fence cache for rebuilding at the
        /// next check, and |= keeps a pending rebuild set.
        /// </summary>
        public void update()
        {
            string selected = Airspaces.getAreaTypeActive(_airspaces_settings);
            _database_update_required |= !selected.Equals(_airspaces_selected);
            _airspaces_selected = selected;
        }

        /// <summary>
        /// Seconds of look-ahead for the predicted position.
        /// </summary>
        double _PredictionDuration_s = 10;
        /// <summary>
        /// Meters added ahead of the predicted position for turning away.
        /// </summary>
        double _distance_turnaround_m = 80;
        /// <summary>
        /// Starts true so the first check reads the fences.
        /// </summary>
        bool _database_update_required = true;

        private List<GeoZone> _zonesAtVehicle = new List<GeoZone>();
        private DateTime _zonesAroundVehicleRead = DateTime.MinValue;
        private string _zonesAroundVehicleEffects = "";

        /// <summary>
        /// The debug report gets a message only when its text changes.
        /// </summary>
        string lastWarningText = "";
        /// <summary>
        /// Zone name plus direction; the message list gets a warning when this key changes or after
        /// 180 seconds.
        /// </summary>
        string lastWarningKey = "";
        DateTime lastWarningDate = DateTime.MinValue;
        /// <summary>
        /// Each of these two alerts reaches the message list and debug report at most every 180
        /// seconds.
        /// </summary>
        DateTime lastNoDataWarningDate = DateTime.MinValue;
        DateTime lastInvalidPositionWarningDate = DateTime.MinValue;
        string _lastSpokenText = "";
        DateTime _lastSpeechDate = DateTime.MinValue;

        /// <summary>
        /// The map warning goes on each second: speak a warning only when it is new or
        /// it repeated past the cooldown, off the Timer thread
        /// </summary>
        private void SpeakWarning(string text)
        {
            // A different text is spoken at once; the same text waits for the cooldown.
            bool isNew = !string.Equals(text, _lastSpokenText, StringComparison.Ordinal);
            bool expired = (DateTime.Now - _lastSpeechDate).TotalSeconds >= SPEECH_COOLDOWN_S;
            if (!isNew && !expired)
            {
                return;
            }
            _lastSpokenText = text;
            _lastSpeechDate = DateTime.Now;
            // Speech runs on the thread pool so neither the check nor the UI waits for it.
            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                try
                {
                    SpeechEngine.SpeechEngine.GetInstance().Say(text);
                }
                catch
                {
                    // the voice is optional
                }
            });
        }

        private void _timer_update_uav_pos_Tick(object sender, EventArgs e)
        {
            bool warning = false;
            // The timer pauses while the tick runs and restarts at its end; the queued check is
            // not waited for, so _checkRunning keeps checks from overlapping.
            _timer_update_uav_pos.Enabled = false;
            // A tick that finds the earlier check still running is skipped, and _warning keeps its
            // value.
            if (_checkRunning)
            {
                // the check of an earlier tick still runs: it shares the fences and the warning
            }
            else if (MainView.MavConnection != null && MainView.MavConnection.IsConnected && _airspaces_settings.IsOverlayEnabled)
            {
                // Set before queuing so the next tick sees it.
                _checkRunning = true;
                ThreadPool.QueueUserWorkItem(delegate (object state)
                {
                    PointLatLngAlt current_position = MainView.MavConnection.CurrentState.VehiclePositionOnTerrain;
                    if (!MainView.MavConnection.CurrentState.HasVehiclePosition)
                    {
                        // Every early return clears _checkRunning so later ticks can check again.
                        ShowInvalidPositionWarning();
                        _checkRunning = false;
                        return;
                    }
                    if (!AirspacesProvider.Instance.HasLoadedAirspaceData())
                    {
                        ShowNoDataAvailableWarning();
                        _checkRunning = false;
                        return;
                    }
                    // A missing vertical speed counts as level flight.
                    float verticalSpeed = MainView.MavConnection.CurrentState.VerticalSpeed;
                    if (float.IsNaN(verticalSpeed))
                    {
                        verticalSpeed = 0.0f;
                    }
                    double groundSpeed = MainView.MavConnection.CurrentState.VehicleGroundSpeed;
                    // The prediction lies along the ground course, groundSpeed × 10 s + 80 m
                    // ahead: at 12 m/s that is 200 m; descending at 2 m/s lowers it by 20 m.
                    PointLatLngAlt predicted_position =
                        current_position.newpos(MainView.MavConnection.CurrentState.VehicleGroundCourse, groundSpeed * _PredictionDuration_s + _distance_turnaround_m);
                    predicted_position.Alt += verticalSpeed * _PredictionDuration_s;
                    // Fences are read again when none are cached, the UAV moved over 500 m from
                    // where they were read, or the selection changed.
                    if (_geo_fences == null || current_position.GetDistance((PointLatLngAlt)_geo_area) > 500 || _database_update_required)
                    {
                        const float range = 0.5f;
                        _geo_area = (PointLatLng)current_position;
                        // Uses the selection last taken by update(), which may differ from the
                        // settings until update() is called.
                        List<DataEntry> records = AirspacesProvider.Instance.ReadRecords((float)_geo_area.Lat - range,
                                (float)_geo_area.Lat + range, (float)_geo_area.Lng - range, (float)_geo_area.Lng + range, _airspaces_selected);
                        _geo_fences = new List<gdGCS.MissionStorage.GeoFence>();

                        foreach (DataEntry entry in records)
                        {
                            GMapPolygon p = new GMapPolygon(entry.Polygons, entry.AreaName);
                            if (Airspaces.isAreaTypeActive(entry, _airspaces_settings, ref p))
                            {
                                // Fences are referenced at the current UAV position.
                                _geo_fences.Add(FenceFromZone(entry, current_position));
                            }
                        }
                        _database_update_required = false;
                    }
                    string warning_text = "";
                    // Zone fences come first and the first crossing one wins, in the order the
                    // database returned them.
                    if (_geo_fences.Count > 0)
                    {
                        foreach (gdGCS.MissionStorage.GeoFence fence in _geo_fences)
                        {
                            if (checkGeofenceAltitude(fence, current_position, predicted_position))
                            {
                                warning = true;
                                warning_text = fence.Name;
                                break;
                            }
                        }
                    }
                    // Mission geo-fences are checked only when no zone warned.
                    if (!warning)
                    {
                        // also check any additional plane based geo-fences inside the mission
                        List<gdGCS.MissionStorage.GeoFence> fences = MainView.Mission.GetGeoFences();
                        if (fences.Count > 0)
                        {

                            foreach (gdGCS.MissionStorage.GeoFence fence in fences)
                            {
                                if (checkGeofenceAltitude(fence, current_position, predicted_position))
                                {
                                    warning = true;
                                    if (fence.Name != null)
                                    {
                                        warning_text = fence.Name;
                                    }
                                    else
                                    {
                                        // An unnamed fence is labeled by its 1-based position in
                                        // the mission list.
                                        warning_text = $"Geofence {fences.IndexOf(fence) + 1}";
                                    }

                                    break;
                                }
                            }
                        }
                    }
                    // Written from the thread pool and read through isGeoWarning.
                    _warning = warning;
                    if (warning)
                    {
                        if (_overlay.Markers.Contains(_markerWarning))
                        {
                            _overlay.Markers.Remove(_markerWarning);
                        }
                        // Ground distance to the crossing point set by checkGeofenceAltitude.
                        double distance = current_position.GetDistance(_warning_point);
                        string msg = "";
                        string targetText = "";
                        bool hasWarningPoint = false;
                        // More than 1 m above or below the band: the warning is about height.
                        if (Math.Abs(_warning_dist_alt_m) > 1)
                        {
                            int warning_time = 0;
                            if (Math.Abs(verticalSpeed) > 0.1)
                            {
                                // Seconds until the band is reached at the present climb rate: 30
                                // m above the top descending at 3 m/s gives 30 / 3 = 10 s; under
                                // 0.1 m/s it stays 0.
                                warning_time = (int)Math.Ceiling(_warning_dist_alt_m / -verticalSpeed);
                            }
                            if (_warning_dist_alt_m > 0)
                            {
                                msg = $"Restricted area breach in {warning_time}s in {Math.Ceiling(_warning_dist_alt_m)}m from above";
                                targetText = "from above";
                            }
                            else if (_warning_dist_alt_m < 0)
                            {
                                msg = $"Restricted area breach in {warning_time}s in {Math.Ceiling(-_warning_dist_alt_m)}m from below";
                                targetText = "from below";
                            }
                            hasWarningPoint = true;
                        }
                        else if (distance > 1)
                        {
                            // Seconds at the present ground speed, rounded up: 150 m at 12 m/s
                            // gives 13 s; 0 when not moving.
                            int warning_time = 0;
                            if (groundSpeed > 0)
                            {
                                warning_time = (int)Math.Ceiling(distance / groundSpeed);
                            }
                            msg = $"Restricted area breach in {warning_time}s in {Math.Ceiling(distance)}m";
                            targetText = "ahead";
                            hasWarningPoint = true;
                        }
                        else
                        {
                            // Within 1 m of the crossing and inside the band: the UAV is already
                            // in the zone.
                            msg = "Restricted area violation! " + warning_text;
                            targetText = "violation";
                        }
                        // The map message is renewed on every check, while speech, debug report
                        // and message list have their own limits.
                        MainView._dockMap.MessageCritical(msg);
                        SpeakWarning(msg);
                        if (lastWarningText != msg)
                        {
                            lastWarningText = msg;
                            MainView.ReportDebug($"{DateTime.Now} {msg}");
                        }
                        // Key of this zone and direction, for the message-list limit.
                        string key = warning_text + " " + targetText;
                        if (lastWarningKey != key || (DateTime.Now - lastWarningDate).TotalSeconds > 180)
                        {
                            lastWarningKey = key;
                            lastWarningDate = DateTime.Now;
                            MessageColorManager.AddMessage(msg, "GCS", "Critical", "DockMessages", false);
                        }
                        // A marker only for predicted crossings, not for a violation.
                        if (hasWarningPoint)
                        {
                            _markerWarning = new gdGCS.GDMap.GMapMarkers.GMapMarkerFootprint((PointLatLng)_warning_point);
                            if (!_overlay.Markers.Contains(_markerWarning))
                            {
                                _overlay.Markers.Add(_markerWarning);
                            }
                        }
                    }
                    else
                    {
                        // With no warning every marker on the overlay goes, and speech and message
                        // keys reset so the next warning is reported at once.
                        _overlay.Markers.Clear();
                        _lastSpokenText = "";
                        lastWarningKey = "";
                    }
                    // Cleared last, after the warning state is complete.
                    _checkRunning = false;
                });
            }
            else
            {
                // Without a link or with the overlay off there is no warning.
                _warning = warning;
            }
            _timer_update_uav_pos.Enabled = true;
        }

        /// <summary>
        /// Shown on the map at every check, while the message list and debug report get it at most
        /// every 180 seconds.
        /// </summary>
        private void ShowInvalidPositionWarning()
        {
            string msg = "Geo-awareness cannot function properly: invalid UAV position";
            MainView._dockMap.MessageCritical(msg);
            if ((DateTime.Now - lastInvalidPositionWarningDate).TotalSeconds > 180)
            {
                lastInvalidPositionWarningDate = DateTime.Now;
                MessageColorManager.AddMessage(msg, "GCS", "Alert", "DockMessages", false);
                MainView.ReportDebug($"{DateTime.Now} {msg}");
            }
        }

        /// <summary>
        /// Same throttling as the invalid position warning, with its own timer.
        /// </summary>
        private void ShowNoDataAvailableWarning()
        {
            string msg = "No UAS Geo-awareness data available";
            MainView._dockMap.MessageCritical(msg);
            if ((DateTime.Now - lastNoDataWarningDate).TotalSeconds > 180)
            {
                lastNoDataWarningDate = DateTime.Now;
                MessageColorManager.AddMessage(msg, "GCS", "Alert", "DockMessages", false);
                MainView.ReportDebug($"{DateTime.Now} {msg}");
            }
        }

        /// <summary>
        /// Besides the answer, sets _warning_point and _warning_dist_alt_m for the warning text.
        /// </summary>
        private bool checkGeofenceAltitude(gdGCS.MissionStorage.GeoFence fence, PointLatLngAlt p1, PointLatLngAlt p2)
        {
            // the crossing counts only where the fence altitude band covers the predicted position
            if (fence.CheckGeofenceViolationVector(p1, p2) && fence.AppliesAtAltitudeAmsl(p2))
            {
                _warning_point = getCrossingPoint(fence, p1, p2);
                _warning_dist_alt_m = 0;
                double bandLowerM, bandUpperM;
                // The fence band above mean sea level at the current position.
                fence.AltitudeBandAmslAt(p1.Lat, p1.Lng, out bandLowerM, out bandUpperM);

                // Band 100 to 150 m and UAV at 170 m gives +20, i.e. 20 m above; at 80 m it gives
                // -20.
                if (p1.Alt < bandLowerM)
                {
                    _warning_dist_alt_m = p1.Alt - bandLowerM;
                }
                if (p1.Alt > bandUpperM)
                {
                    _warning_dist_alt_m = p1.Alt - bandUpperM;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Steps back from 99% of the path in 5% steps, down to about 4%, and returns the first
        /// point whose shortened path no longer crosses inside the band, with the altitude
        /// interpolated along the way; when even the shortest step crosses, the UAV is at the edge
        /// or inside and p1 itself is returned.
        /// </summary>
        private static PointLatLngAlt getCrossingPoint(gdGCS.MissionStorage.GeoFence fence, PointLatLngAlt p1, PointLatLngAlt p2)
        {
            double bearing = p1.GetBearing(p2);
            double distance = p1.GetDistance(p2);
            for (double d = 0.99; d > 0; d -= 0.05)
            {
                PointLatLngAlt prediction = p1.newpos(bearing, distance * d);
                prediction.Alt = p1.Alt + (p2.Alt - p1.Alt) * d;

                if (!(fence.CheckGeofenceViolationVector(p1, prediction) && fence.AppliesAtAltitudeAmsl(prediction)))
                {
                    return prediction;
                }
            }
            return p1;
        }
    }
}
