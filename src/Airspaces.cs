/*
 * Adds a Geo Awareness menu to the ground station and draws UAS geographical zones from
 * AirspacesProvider onto a GMap overlay. It also stores per-effect display toggles and an altitude
 * limit as XML in the user data folder. RunOnStart loads the settings and the country URL list,
 * builds the menus, and hooks map mouse-up and zoom events to UpdateAirspacesPolygons, which
 * queries the visible area on a thread-pool job, filtered by the enabled zone effects. Downloads
 * and imports run through BeginAirspaceUpdate on a BackgroundWorker, and IsCollectionUpdating
 * blocks redraws and second updates until it completes. RunOnClose saves the settings.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using System;
using System.Drawing;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SQLite;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Text;
using Microsoft.Win32;
using gdGCS;
using gdGCS.GDCommon;
using gdGCS.Forms.Dialogs;
using AirspacesPlugin.Properties;
using Utilities;
using Brushes = System.Drawing.Brushes;
using Pen = System.Drawing.Pen;
using SpeechEngine;
using DarkUI.Docking;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using System.Globalization;
using System.Threading;

namespace AirspacesPlugin
{
    public class Airspaces : GDPlugin.IPlugin
    {
        /// <summary>
        /// Carries one update job into DataParsingAsync_DoWork as the worker argument: a file
        /// import sets Files, ImportCountry and IsCustom, while a download sets only
        /// CountriesToDownload.
        /// </summary>
        private class AirspaceDataParsingRequest
        {
            public List<string> Files { get; set; }
            /// <summary>
            /// Names here are keys of AirspacesProvider._airspaces_URL, as picked in
            /// ShowCountryUpdateDialog.
            /// </summary>
            public List<string> CountriesToDownload { get; set; }
            /// <summary>
            /// True only when the user picked the "Custom" entry that ShowCountrySelectionDialog
            /// appends after the sorted country names.
            /// </summary>
            public bool IsCustom { get; set; }
            public string ImportCountry { get; set; } = "";
        }

        /// <summary>
        /// Persisted with XmlSerializer, so the public fields below are what is written to and read
        /// from AirspacesSettings.xml.
        /// </summary>
        public class AirspaceSettings
        {
            /// <summary>
            /// Zones whose lower limit is not GND are dropped in UpdateAirspacesPolygons when their
            /// converted upper limit exceeds this value; BtnSetAltitudeLimit changes it.
            /// </summary>
            public int MSL_LIMIT_METERS = 1000;
            public bool IsOverlayEnabled = true;
            /// <summary>
            /// Overwritten from the provider on every load and save, so a stored value never
            /// survives a load.
            /// </summary>
            public List<string> area_types = new List<string>();
            /// <summary>
            /// On load every area type that has no entry is appended here as enabled; existing
            /// entries keep their flag.
            /// </summary>
            public List<(string, bool)> area_types_enabled = new List<(string, bool)>();
            /// <summary>
            /// The list that drawing filters by; entries are matched to zone effects by name,
            /// case-insensitively, and missing effects are added as enabled by
            /// EnsureUasZoneEffectSettings.
            /// </summary>
            public List<UasZoneEffectSetting> uas_zone_effects_enabled = new List<UasZoneEffectSetting>();
            public List<(string, string)> airspace_url = new List<(string, string)>();

            /// <summary>
            /// With a filename, the XML goes to that file, overwriting it; without one, it is
            /// written into a StringWriter whose text is returned.
            /// </summary>
            public string ToXML(string filename = null)
            {
                TextWriter textWriter = new StringWriter();

                if (filename != null)
                    textWriter = new StreamWriter(filename, false);

                // CloseOutput makes closing the XmlWriter close the underlying text writer as
                // well, which is what releases the file when a filename was given.
                var xmlWriterSettings = new XmlWriterSettings()
                {
                    OmitXmlDeclaration = true,
                    Indent = true,
                    CloseOutput = true,
                    NewLineOnAttributes = false,
                };
                var xmlWriter = XmlWriter.Create(textWriter, xmlWriterSettings);

                var xs = new XmlSerializer(this.GetType());
                xs.Serialize(xmlWriter, this);

                // Closing flushes the serialized XML; a StringWriter's text can still be read
                // after it is closed.
                xmlWriter.Close();
                return textWriter.ToString();
            }

            /// <summary>
            /// Accepts either XML text or a file path. If the argument names an existing file, that
            /// file is read; otherwise the string itself is parsed as XML. Any failure returns a
            /// fresh default instance, so LoadSettings on a first run, passing a path that does not
            /// exist yet, gets defaults because the path text is not valid XML.
            /// </summary>
            public static AirspaceSettings FromXml(string xml)
            {
                AirspaceSettings result;
                try
                {
                    TextReader txtReader = new StringReader(xml);

                    // The StringReader made above is replaced here, and the using below disposes
                    // whichever reader is finally used.
                    if (File.Exists(xml))
                        txtReader = new StreamReader(xml);

                    using (txtReader)
                    using (XmlReader xml_reader = XmlReader.Create(txtReader))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(AirspaceSettings));
                        result = serializer.Deserialize(xml_reader) as AirspaceSettings;
                    }
                }
                catch (Exception)
                {
                    // Covers a missing file, malformed XML and a root element that does not match,
                    // all ending in the field initializers' defaults.
                    result = new AirspaceSettings();
                }

                return result;
            }
        }
        /// <summary>
        /// One display toggle per zone effect name. The name is kept as a string so that effects
        /// reported by the provider but absent from the enum can also be toggled.
        /// </summary>
        public class UasZoneEffectSetting
        {
            public string Effect { get; set; }
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Only the member names are used: EnsureUasZoneEffectSettings adds every name as a toggle,
        /// so each one has a menu entry even when the provider reports none.
        /// </summary>
        public enum UasZoneEffect
        {
            Unknown = 0,
            Prohibited = 1,
            OperationalConditions = 2,
            PriorAuthorizationRequired = 3,
            EnvironmentalStandardsRequired = 4,
            UasClassRestricted = 5,
            TechnicalFeatureRequired = 6,
            OpenCategoryRequirementRelaxed = 7,
            InformationOnly = 8,
            WarningOnly = 9,
            ManualReviewRequired = 10,
        }

        private ToolStripMenuItem tsButton;
        private ToolStripMenuItem btnUpdate;
        private ToolStripMenuItem btnCleanDatabase;
        private ToolStripMenuItem btnParseFile;
        private ToolStripMenuItem btnSetAltitudeLimit;
        private ToolStripMenuItem btnView;
        private ToolStripMenuItem btnToggleOverlay;
        private ToolStripMenuItem btnInfo;
        private ToolStripMenuItem btnDownloadHistory;
        /// <summary>
        /// The single overlay holding drawn zones. RunOnStart adds it to the map once and also
        /// hands it to GeoAwareness.
        /// </summary>
        protected GMapOverlay RestrictedAreasOverlay = new GMapOverlay("RestrictedAreasOverlay");
        /// <summary>
        /// Shown to the user who tries to start another update while one runs; BeginAirspaceUpdate
        /// sets it and clears it on completion.
        /// </summary>
        private string AirspaceUpdateStatus { get; set; } = "";

        /// <summary>
        /// Top-left corner of the map view at the last refresh; together with _map_zoom it lets an
        /// unchanged view skip a redraw unless forced.
        /// </summary>
        private PointLatLng _map_view_position;
        private float _map_zoom;
        private AirspaceSettings _airspaceSettings = new AirspaceSettings();
        private const string SETTINGS_FILENAME = "AirspacesSettings.xml";
        private GeoAwareness _geoAwareness;
        /// <summary>
        /// Taken by the thread-pool refresh job and by the zoom-out clear, so a clear cannot
        /// interleave with a refill.
        /// </summary>
        private readonly object _polygonsLock = new object();

        public DarkToolWindow pluginUI { get; set; }
        public bool isWidget { get { return false; } }
        public string Name { get { return "Airspaces Overlay"; } }
        public string InsertAfter { get { return ""; } }
        public string MenuPath { get { return ""; } }
        public string gcsVersion { get { return "1.9.7.x"; } }
        public bool isLicenseValidated { get; set; }
        /// <summary>
        /// True from BeginAirspaceUpdate until its worker completes; while set, redraws return
        /// early and new updates are refused.
        /// </summary>
        private bool IsCollectionUpdating { get; set; }
        /// <summary>
        /// Stops CheckGeoJsonAutoUpdateOnStart from starting a second check while one is running.
        /// </summary>
        private bool IsGeoJsonAutoUpdateCheckRunning { get; set; }
        /// <summary>
        /// Returns its argument unchanged; every user-facing string passes through it.
        /// </summary>
        private static string Text(string value)
        {
            return value;
        }
        private string getSettingsPath(string filename)
        {
            return Path.Combine(Dir.UserData, filename);
        }

        /// <summary>
        /// Refreshes area types from the provider and fills in missing effect toggles before
        /// writing, so the saved file lists the current types and every known effect. The whole
        /// settings object is written, including the altitude limit and the overlay flag.
        /// </summary>
        private void SaveSettings(AirspaceSettings settings)
        {
            string path = getSettingsPath(SETTINGS_FILENAME);
            settings.area_types = AirspacesProvider.Instance.GetAreaTypes();
            EnsureUasZoneEffectSettings(settings);
            settings.ToXML(path);
        }

        /// <summary>
        /// Replaces the caller's instance through ref. Order: deserialize or take defaults, refresh
        /// area types, append new types as enabled, fill effect toggles, then read two values again
        /// straight from the XML.
        /// </summary>
        private void LoadSettings(ref AirspaceSettings settings)
        {
            string path = getSettingsPath(SETTINGS_FILENAME);

            settings = AirspaceSettings.FromXml(path);
            settings.area_types = AirspacesProvider.Instance.GetAreaTypes();
            
            // Example: the stored types are A and B, and the provider now reports A, B and C; only
            // (C, true) is appended, and A and B keep their stored flags.
            foreach (var area in settings.area_types)
            {
                if (!settings.area_types_enabled.Exists(x => x.Item1 == area))
                    settings.area_types_enabled.Add((area, true));
            }
            EnsureUasZoneEffectSettings(settings);

            // On a first run there is no file, so the defaults with the appended entries stand.
            if (!File.Exists(path)) return;
            // a malformed file keeps the settings read above, as FromXml does
            try
            {
                using (XmlReader reader = XmlReader.Create(path))
                {
                    while (reader.Read())
                    {
                        if (reader.IsStartElement())
                        {
                            if (reader.Name.Equals("draw_overlay")) 
                            {
                                // Moves from the start tag to its text node, whose Value is then
                                // parsed; an empty element leaves no text to parse and ends up in
                                // the catch.
                                reader.Read();
                                settings.IsOverlayEnabled = bool.Parse(reader.Value);
                            }
                            else if (reader.Name.Equals("MSL_LIMIT_METERS"))
                            {
                                reader.Read();
                                settings.MSL_LIMIT_METERS = Int32.Parse(reader.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Merges the provider's effect names with every enum name, removes duplicates and sorts
        /// them. It appends each missing name as enabled, keeps the flag of entries that already
        /// exist, and never removes any. Example: the stored list has Prohibited=false and the
        /// provider reports Prohibited and X; Prohibited stays false, and X plus every missing enum
        /// name are added as true.
        /// </summary>
        private static void EnsureUasZoneEffectSettings(AirspaceSettings settings)
        {
            // A list that deserializes as null would otherwise break the Exists call below.
            if (settings.uas_zone_effects_enabled == null)
                settings.uas_zone_effects_enabled = new List<UasZoneEffectSetting>();

            var availableEffects = AirspacesProvider.Instance.GetZoneEffects();
            // Enum names are appended to the list the provider returned, so toggles exist even
            // with an empty database.
            foreach (UasZoneEffect effect in Enum.GetValues(typeof(UasZoneEffect)))
            {
                if (!availableEffects.Contains(effect.ToString()))
                    availableEffects.Add(effect.ToString());
            }

            foreach (var effect in availableEffects.Distinct().OrderBy(x => x))
            {
                // The comparison ignores case, so "prohibited" from one source and "Prohibited"
                // from the enum share one toggle.
                if (!settings.uas_zone_effects_enabled.Exists(x => x.Effect.Equals(effect, StringComparison.OrdinalIgnoreCase)))
                    settings.uas_zone_effects_enabled.Add(new UasZoneEffectSetting { Effect = effect, Enabled = true });
            }
        }

        /// <summary>
        /// An effect with no matching entry counts as enabled, so zones with an unlisted effect
        /// name are still drawn. Example: the effect "Z" is not in the list, so the result is true.
        /// </summary>
        private static bool IsUasZoneEffectEnabled(AirspaceSettings settings, string effect)
        {
            if (settings.uas_zone_effects_enabled == null)
                settings.uas_zone_effects_enabled = new List<UasZoneEffectSetting>();

            var item = settings.uas_zone_effects_enabled.FirstOrDefault(x => x.Effect.Equals(effect, StringComparison.OrdinalIgnoreCase));
            return item == null || item.Enabled;
        }

        /// <summary>
        /// Wraps a value in single quotes and doubles any quote inside it for an SQL literal.
        /// Example: O'Neil becomes 'O''Neil'.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return "'" + value.Replace("'", "''") + "'";
        }

        /// <summary>
        /// Builds the comma-separated list of quoted, enabled effect names that ReadRecords
        /// receives as its filter. Example: only Prohibited and WarningOnly enabled gives
        /// "'Prohibited','WarningOnly'". With nothing enabled the result is an empty string.
        /// </summary>
        public static string getAreaTypeActive(AirspaceSettings settings)
        {
            EnsureUasZoneEffectSettings(settings);
            var values = new List<string>();
            foreach (var item in settings.uas_zone_effects_enabled)
            {
                if (item.Enabled)
                    values.Add(SqlQuote(item.Effect));
            }

            return string.Join(",", values);
        }

        /// <summary>
        /// Short labels for the first tooltip line; any other effect name is shown as it is.
        /// </summary>
        private static string FormatZoneEffect(string effect)
        {
            switch (effect)
            {
                case "Prohibited":
                    return "Prohibited";
                case "PriorAuthorizationRequired":
                    return "Prior Auth Required";
                case "OperationalConditions":
                    return "Conditional";
                case "WarningOnly":
                    return "Warning";
                case "InformationOnly":
                    return "Info";
                default:
                    return effect;
            }
        }

        /// <summary>
        /// Turns an MSL band into above-ground values by subtracting the terrain height, scaling by
        /// the height conversion factor in imperial mode; the int casts truncate toward zero.
        /// Example in metric: lower 300, upper 450, ground 250 gives "AGL 50 – 200 m (MSL 300 – 450
        /// m)".
        /// </summary>
        private static string FormatAltitudeBand(float lowerMsl, float upperMsl, float groundLevel)
        {
            // A missing units converter counts as metric, with a factor of 1.
            bool isImperial = gdGCS.MainView.UnitsConverter != null && gdGCS.MainView.UnitsConverter.GetUnitsType == UNITS_TYPE.UNITS_TYPE_IMPERIAL;
            double factor = isImperial ? Utilities.UnitsConverter.MeasurementTypeConvert[MeasurementType.Height].Item2 : 1.0;
            string unit = isImperial ? "ft" : "m";
            int lowerAgl = (int)((lowerMsl - groundLevel) * factor);
            int upperAgl = (int)((upperMsl - groundLevel) * factor);
            int lowerMslUnits = (int)(lowerMsl * factor);
            int upperMslUnits = (int)(upperMsl * factor);
            return $"AGL {lowerAgl} – {upperAgl} {unit} (MSL {lowerMslUnits} – {upperMslUnits} {unit})";
        }

        /// <summary>
        /// Decides whether a zone is drawn and styles it. The effect comes from ZoneEffect, or when
        /// that is blank it is normalized from AreaType. A disabled effect returns false before the
        /// polygon is touched. Otherwise the tooltip and colours are set and every branch returns
        /// true.
        /// </summary>
        public static bool isAreaTypeActive(DataEntry entry, AirspaceSettings settings, ref GMapPolygon poly)
        {
            string zoneEffect = string.IsNullOrWhiteSpace(entry.ZoneEffect) ? AirspacesProvider.NormalizeUasZoneEffect(entry.AreaType) : entry.ZoneEffect;
            if (!IsUasZoneEffectEnabled(settings, zoneEffect)) return false;
            poly.ToolTipText = $"{FormatZoneEffect(zoneEffect)}\n{entry.AreaType}\n{entry.AreaName}";

            switch (zoneEffect)
            {
                case "Prohibited":
                    // Alpha 0x1e is 30 of 255, so the fill stays mostly transparent while the
                    // 2-pixel stroke in the same colour marks the edge.
                    poly.Fill = new SolidBrush(Color.FromArgb(0x1e, Color.Magenta));
                    poly.Stroke = new Pen(Color.Magenta, 2);
                    poly.ToolTipFill = new SolidBrush(Color.Magenta);
                    return true;
                case "PriorAuthorizationRequired":
                    poly.Fill = new SolidBrush(Color.FromArgb(0x1e, Color.Red));
                    poly.Stroke = new Pen(Color.Red, 2);
                    poly.ToolTipFill = new SolidBrush(Color.Red);
                    return true;
                case "OperationalConditions":
                    poly.Fill = new SolidBrush(Color.FromArgb(0x1e, Color.Orange));
                    poly.Stroke = new Pen(Color.Orange, 2);
                    poly.ToolTipFill = new SolidBrush(Color.Orange);
                    return true;
                case "WarningOnly":
                    poly.Fill = new SolidBrush(Color.FromArgb(0x1e, Color.Blue));
                    poly.Stroke = new Pen(Color.Blue, 2);
                    poly.ToolTipFill = new SolidBrush(Color.Blue);
                    return true;
                default:
                    // Every effect not listed above, such as InformationOnly or Unknown, is drawn
                    // in white.
                    poly.Fill = new SolidBrush(Color.FromArgb(0x1e, Color.White));
                    poly.Stroke = new Pen(Color.White, 2);
                    poly.ToolTipFill = new SolidBrush(Color.White);
                    return true;
            }
        }

        /// <summary>
        /// Returns at once when the overlay is off or an update runs. At zoom 7 or less it clears
        /// the polygons on the calling thread. Otherwise it queues the refresh on the thread pool
        /// and calls GeoAwareness.update without waiting for that job.
        /// </summary>
        private void UpdateAirspacesPolygons(bool force_update = false)
        {
            
            if (!_airspaceSettings.IsOverlayEnabled) return;
            if (this.IsCollectionUpdating) return;
            // restricted airspace zones are visible on higher zoom levels
            if (gdGCS.MainView._dockMap.MainMap.Zoom <= 7)
            {
                // Caching the low zoom here means the first refresh after zooming back in sees a
                // different zoom and is not skipped.
                _map_zoom = (float)gdGCS.MainView._dockMap.MainMap.Zoom;
                lock (_polygonsLock) RestrictedAreasOverlay.Polygons.Clear();
                return;
            }

            // The lock statement's body is the whole try block, so a return inside it leaves the
            // lock, and any exception is caught before the lock is released.
            ThreadPool.QueueUserWorkItem(state =>
            {
                // one refresh at a time: each clears and refills the overlay
                lock (_polygonsLock)
                try
                {
                    // Capture current map values
                    PointLatLng point = gdGCS.MainView._dockMap.GDMap.MapControl.FromLocalToLatLng(0, 0);
                    // The two screen corners give the geographic bounds of the view: (0,0) is the
                    // top-left and (Width, Height) the bottom-right.
                    PointLatLng point_inv = gdGCS.MainView._dockMap.GDMap.MapControl.FromLocalToLatLng(
                        gdGCS.MainView._dockMap.MainMap.Width, gdGCS.MainView._dockMap.MainMap.Height);
                    // This zoom and the top-left corner are compared with the cached values; only
                    // when both match and force_update is false is the refresh skipped.
                    float currentZoom = (float)gdGCS.MainView._dockMap.MainMap.Zoom;

                    // Check if we need to update the data
                    if (_map_view_position == point && _map_zoom == currentZoom && !force_update)
                        return;

                    // Update the cached values
                    _map_view_position = point;
                    _map_zoom = currentZoom;

                    // Widens the query only above zoom 10, by zoom/16 degrees: zoom 12 gives 0.75,
                    // zoom 16 gives 1.0, and zoom 10 gives 0.
                    float offset = currentZoom > 10f ? currentZoom / 16f : 0f;
                    // The last argument restricts the records to the enabled effects. The clear
                    // and refill that follow run on this pool thread while the lock is held.
                    var data_entries = AirspacesProvider.Instance.ReadRecords(
                        (float)point.Lat - offset,
                        (float)point_inv.Lat + offset,
                        (float)point.Lng - offset,
                        (float)point_inv.Lng + offset,
                        getAreaTypeActive(this._airspaceSettings));

                    // Clear existing polygons
                    RestrictedAreasOverlay.Polygons.Clear();

                    // Add new polygons
                    foreach (var entry in data_entries)
                    {
                        // Fewer than three vertices cannot enclose an area, so such entries are
                        // skipped.
                        if (entry.Polygons.Count > 2)
                        {
                            GMapPolygon poly = new GMapPolygon(entry.Polygons, entry.AreaName);
                            // Tooltips are shown only above zoom 10, the same threshold that turns
                            // on the query offset.
                            poly.ShowToolTip = currentZoom > 10f;
                            if (isAreaTypeActive(entry, this._airspaceSettings, ref poly))
                            {
                                float ground_level = 0;
                                // Only zones whose lower limit is not GND (trimmed, any case) are
                                // checked against MSL_LIMIT_METERS; GND-based zones are never
                                // dropped by the limit. Example: limit 1000 and an upper limit
                                // converting to 1200 skips the zone.
                                if (!entry.AreaLowest.Trim().ToUpper().Equals("GND"))
                                {
                                    TerrainHeight terrainAtPolygon = Terrain.At(entry.Polygons[0].Lat, entry.Polygons[0].Lng);
                                    // Unknown terrain counts as 0 m for this check, so the upper
                                    // limit is converted as if the ground were at sea level.
                                    ground_level = terrainAtPolygon.IsKnown ? (float)terrainAtPolygon.Amsl : 0;
                                    float altH_upper = AirspacesProvider.ConvertHeight(entry.AreaHighest, ground_level);

                                    if (altH_upper > this._airspaceSettings.MSL_LIMIT_METERS) continue;
                                }
                                // Terrain is sampled again at the first vertex for the tooltip
                                // band, and its Amsl is taken without checking IsKnown; IsKnown
                                // only decides the tooltip case below.
                                TerrainHeight terrain = Terrain.At(entry.Polygons[0].Lat, entry.Polygons[0].Lng);
                                ground_level = (float)terrain.Amsl;

                                // An empty limit text yields 0 rather than being converted.
                                float altL = entry.AreaLowest.Length > 0 ? AirspacesProvider.ConvertHeight(entry.AreaLowest, ground_level) : 0;
                                float altU = entry.AreaHighest.Length > 0 ? AirspacesProvider.ConvertHeight(entry.AreaHighest, ground_level) : 0;
                                // A computed band needs both limit texts to be readable; otherwise
                                // the raw text is shown instead.
                                bool canComputeRealAltitude = AirspacesProvider.ReadZoneLimit(entry.AreaLowest).Readable && AirspacesProvider.ReadZoneLimit(entry.AreaHighest).Readable;

                                // With both limits empty nothing is appended. Otherwise there are
                                // three cases: unreadable limits, known terrain (shown as an
                                // AGL/MSL band) or missing terrain (shown as raw text).
                                if (entry.AreaHighest.Length > 0 || entry.AreaLowest.Length > 0)
                                {
                                    if (!canComputeRealAltitude)
                                    {
                                        poly.ToolTipText += "\n" + entry.AreaLowest + " - " + entry.AreaHighest + " (altitude not readable, not used)";
                                    }
                                    else if (terrain.IsKnown)
                                    {
                                        poly.ToolTipText += "\n" + FormatAltitudeBand(altL, altU, ground_level);
                                    }
                                    else
                                    {
                                        poly.ToolTipText += "\n" + entry.AreaLowest + " - " + entry.AreaHighest + " (terrain data missing)";
                                    }
                                }
                                RestrictedAreasOverlay.Polygons.Add(poly);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors inside the pool job are reported as a warning message instead of
                    // escaping the thread-pool thread.
                    MessageColorManager.AddMessage("Geo awareness zones could not be drawn: " + ex.Message, "GCS", "Warning", "DockMessages", false);
                }
            });
            // Runs on the calling thread right after queueing, so it may run before the job has
            // refilled the overlay.
            if (_geoAwareness != null)
            {
                _geoAwareness.update();
            }
        }

        /// <summary>
        /// Looks for Menu_Map_Tools anywhere in the top menu and, when found, appends a separator
        /// and a Geo Awareness item that has no click handler.
        /// </summary>
        private void InitializeMenu()
        {
            var plan_menu = gdGCS.MainView.GetInstance().TopMenuToolStrip.Items.Find("Menu_Map_Tools", true);
            
            if (plan_menu.Length > 0)
            {
                var tool_menu_item = new ToolStripMenuItem { ForeColor = Color.FromArgb(220, 220, 220), Name = "mainMenuAirspaces", Text = Text("Geo Awareness"), Size = new Size(180, 22) };
                AddMenuItems(plan_menu[0], new ToolStripItem[] { new ToolStripSeparator(), tool_menu_item });
            }
        }

        /// <summary>
        /// Only drop-down items can take children; any other parent leaves the items unadded,
        /// without an error.
        /// </summary>
        private void AddMenuItems(ToolStripItem parentMenuItem, ToolStripItem[] items)
        {
            ToolStripDropDownItem parentDropDown = parentMenuItem as ToolStripDropDownItem;
            if (parentDropDown != null)
            {
                parentDropDown.DropDownItems.AddRange(items);
            }
        }

        /// <summary>
        /// Replaces the provider's static country-to-URL dictionary from a JSON file; a read or
        /// parse error returns false and leaves the previous dictionary in place.
        /// </summary>
        public bool ReadAirspacesURLs(string airspacesURLsWork)
        {

            try
            {
                AirspacesProvider._airspaces_URL = gdGCS.JsonFile.Read<Dictionary<string, string>>(airspacesURLsWork);
                return (true);
            }
            catch (System.Exception)
            {
                return (false);
            }
        }
 
        /// <summary>
        /// On first use the bundled file is copied from the plugins folder to user data; after that
        /// only the user-data copy is read, so edits made there persist. A failed copy returns
        /// false without reading.
        /// </summary>
        public bool LoadAirspacesURLs()
        {
            string airspacesURLs = Path.Combine(Dir.UserPlugins, "airspaces_URLs.json");
            string airspacesURLsWork = Path.Combine(Dir.UserData, "airspaces_URLs.json");

            if (!File.Exists(airspacesURLsWork))
            {
                try
                {
                    File.Copy(airspacesURLs, airspacesURLsWork);
                }
                catch (System.Exception)
                {
                    return (false);
                }
            }

            return (ReadAirspacesURLs(airspacesURLsWork));
        }

        /// <summary>
        /// Settings must load before btnToggleOverlay.Checked and SetupViewTogglerButtons, which
        /// read them, and the URL list must load before the country dialogs read its keys. btnView
        /// and its first items exist before SetupViewTogglerButtons appends the effect toggles to
        /// it.
        /// </summary>
        public void RunOnStart()
        {
            LoadSettings(ref _airspaceSettings);
            LoadAirspacesURLs();

            tsButton = new ToolStripMenuItem { ForeColor = Color.FromArgb(220, 220, 220), Name = "Airspaces_Overlay", Text = "Geo Awareness", Image = Resources.topMenuIcon, ImageScaling = ToolStripItemImageScaling.None, ImageTransparentColor = Color.Magenta };
            // Starts with no update running, so the first redraw below is not blocked.
            this.IsCollectionUpdating = false;

            btnUpdate = new ToolStripMenuItem();
            btnUpdate.Name = "btnUpdate";
            btnUpdate.Text = Text("Download geo awareness data");
            btnUpdate.Click += BtnUpdate_Click;

            btnCleanDatabase = new ToolStripMenuItem();
            btnCleanDatabase.Name = "btnCleanDatabase";
            btnCleanDatabase.Text = Text("Clean geo awareness database");
            btnCleanDatabase.Click += BtnCleanDatabase_Click;

            btnParseFile = new ToolStripMenuItem();
            btnParseFile.Name = "btnParseFile";
            btnParseFile.Text = Text("Import geo awareness file");
            btnParseFile.Click += BtnParseFile_Click;

            btnSetAltitudeLimit = new ToolStripMenuItem();
            btnSetAltitudeLimit.Name = "btnSetLimits";
            btnSetAltitudeLimit.Text = Text("Set max displayed altitude (MSL)");
            btnSetAltitudeLimit.Click += BtnSetAltitudeLimit_Click;
            
            btnToggleOverlay = new ToolStripMenuItem();
            btnToggleOverlay.Name = "btnToggleOverlay";
            btnToggleOverlay.Text = Text("Show geo awareness zones");
            btnToggleOverlay.Click += BtnToggleOverlay_Click;
            // Reflects the loaded overlay flag; BtnToggleOverlay_Click keeps this check mark in
            // step afterwards.
            btnToggleOverlay.Checked = this._airspaceSettings.IsOverlayEnabled;

            btnView = new ToolStripMenuItem();
            btnView.Name = "btnView";
            btnView.Text = Text("View");
            // Keeps the View menu open while several effect toggles are clicked; CloseViewMenu is
            // what closes it.
            btnView.DropDown.AutoClose = false;

            btnInfo = new ToolStripMenuItem();
            btnInfo.Name = "btnInfo";
            btnInfo.Text = Text("Database Info");
            btnInfo.Click += AirspaceDatabaseInfo;
            btnView.DropDownItems.Add(btnInfo);

            btnDownloadHistory = new ToolStripMenuItem();
            btnDownloadHistory.Name = "btnDownloadHistory";
            btnDownloadHistory.Text = Text("Download History");
            btnDownloadHistory.Click += AirspaceDownloadHistory;
            btnView.DropDownItems.Add(btnDownloadHistory);

            SetupViewTogglerButtons();

            ToolStripItem[] collection = new ToolStripItem[] { btnToggleOverlay, btnView, btnSetAltitudeLimit, btnUpdate, btnCleanDatabase, btnParseFile };
           
            tsButton.DropDownItems.AddRange(collection);
            //Define icon menu location
            var mainform = gdGCS.MainView.GetInstance();
            var toolsSubmenu = mainform.TopMenuToolStrip.Items.Find("Menu_Tools", false);
            var mapToolsMenuItems = mainform.TopMenuToolStrip.Items.Find("Menu_Map_Tools", true);
            //Insert after map tools menu
            if (toolsSubmenu.Length > 0 && toolsSubmenu[0] is ToolStripDropDownItem parentMenu)
            {
                // Inserts right after Map Tools when both are found. If Map Tools is not a direct
                // child, IndexOf gives -1, so the index becomes 0 and the item goes to the top; if
                // Map Tools is not found at all, the item is appended.
                int insertIndex = mapToolsMenuItems.Length > 0
                    ? parentMenu.DropDownItems.IndexOf(mapToolsMenuItems[0]) + 1
                    : parentMenu.DropDownItems.Count;
                parentMenu.DropDownItems.Insert(insertIndex, tsButton);
            }
            // Prevents a second copy of the overlay when the start routine runs again on the same
            // map.
            if (!gdGCS.MainView._dockMap.GDMap.MapControl.Overlays.Contains(RestrictedAreasOverlay))
            {
                gdGCS.MainView._dockMap.GDMap.MapControl.Overlays.Add(RestrictedAreasOverlay);
            }
            //Calculate the restricted airspaces
            gdGCS.MainView._dockMap.MainMap.MouseUp += (sender, e) => { UpdateAirspacesPolygons(); };
            // Mouse-up, which ends a pan, and zoom changes both redraw; the cached view makes a
            // redraw of an unchanged view return early.
            gdGCS.MainView._dockMap.MainMap.OnMapZoomChanged += () => { UpdateAirspacesPolygons();};

            gdGCS.MainView.ColorModeSwitched += (s, e) =>
            {
                // Swaps to the dark icon variant when leaving day mode.
                if (gdGCS.MainView.isDayMode) { tsButton.Image = Resources.topMenuIcon; } else { tsButton.Image = Resources.topMenuIcon_b; }
            };

            // Receives the same overlay and settings object that drawing uses;
            // UpdateAirspacesPolygons calls its update after each redraw request.
            _geoAwareness = new GeoAwareness(RestrictedAreasOverlay, _airspaceSettings);
            gdGCS.MainView.Connected += delegate (object s, EventArgs e)
            {
                if (gdGCS.MainView.MavConnection != null)
                {
                    gdGCS.MainView.MavConnection.OnArmingStateChanged -= OnArmingStateChanged;
                    // Removing before adding leaves a single handler however often Connected
                    // fires.
                    gdGCS.MainView.MavConnection.OnArmingStateChanged += OnArmingStateChanged;
                }
            };
            gdGCS.MainView.Disconnected += delegate (object s, EventArgs e)
            {
                if (gdGCS.MainView.MavConnection != null)
                {
                    gdGCS.MainView.MavConnection.OnArmingStateChanged -= OnArmingStateChanged;
                }
            };
            // Covers a link that is already up when the plugin starts.
            if (gdGCS.MainView.MavConnection != null && gdGCS.MainView.MavConnection.IsConnected)
            {
                gdGCS.MainView.MavConnection.OnArmingStateChanged -= OnArmingStateChanged;
                gdGCS.MainView.MavConnection.OnArmingStateChanged += OnArmingStateChanged;
            }

            // Initial draw for the current view, then a background check for newer GeoJSON data.
            UpdateAirspacesPolygons();
            CheckGeoJsonAutoUpdateOnStart();
        }

        /// <summary>
        /// Only tells the user about newer data and does not download it. It is skipped when
        /// offline, when no GeoJSON sources exist or when a check is already running. The worker's
        /// result is the reason text, or empty when there is nothing new.
        /// </summary>
        private void CheckGeoJsonAutoUpdateOnStart()
        {
            if (!gdGCS.MainView.isNetworkAvailable)
                return;

            if (!AirspacesProvider.Instance.HasGeoJsonSources())
                return;

            if (IsGeoJsonAutoUpdateCheckRunning)
                return;

            IsGeoJsonAutoUpdateCheckRunning = true;

            var checkWorker = new BackgroundWorker();
            checkWorker.DoWork += (sender, e) =>
            {
                string reason;
                e.Result = AirspacesProvider.Instance.CheckGeoJsonSourcesForUpdates(out reason) ? reason : "";
            };

            checkWorker.RunWorkerCompleted += (sender, e) =>
            {
                string reason = e.Result as string;
                if (string.IsNullOrWhiteSpace(reason))
                {
                    IsGeoJsonAutoUpdateCheckRunning = false;
                    return;
                }

                // The message box is posted to the main form, after which the running flag is
                // cleared for this and the empty-reason path alike.
                gdGCS.MainView.GetInstance().BeginInvoke(new Action(() =>
                {
                    DarkUI.Forms.DarkMessageBox.ShowInformation(
                        "Geo awareness data update is available: " + reason + ". Use '" + Text("Download geo awareness data") + "' to import it manually.",
                        Text("Geo Awareness update"));
                }));
                IsGeoJsonAutoUpdateCheckRunning = false;
            };

            checkWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Offers the current limit, replaced by 500 when it is negative or int.MaxValue. The entry
        /// is parsed with the invariant culture and forces a redraw; it is written to disk at the
        /// next SaveSettings, for example on close or on an effect toggle.
        /// </summary>
        private void BtnSetAltitudeLimit_Click(object sender, EventArgs e)
        {
            int val = this._airspaceSettings.MSL_LIMIT_METERS;
            if (val >= Int32.MaxValue || val < 0) val = 500;
            var inputDialog = new ValueInputDialog(Text("Enter max displayed altitude MSL (m):"), val.ToString(), 0, int.MaxValue, true, false, Text("Apply"), Text("Cancel"));
            if (inputDialog.Result == DialogResult.OK)
            {
                try
                {
                    // NumberStyles.Any with the invariant culture accepts group separators, so
                    // "1,500" parses as 1500; text that does not parse lands in the catch below.
                    int new_val = Int32.Parse(inputDialog.Value, NumberStyles.Any, CultureInfo.InvariantCulture);
                    this._airspaceSettings.MSL_LIMIT_METERS = new_val;
                    UpdateAirspacesPolygons(true);
                } catch  
                {
                    DarkUI.Forms.DarkMessageBox.ShowError(
                        Text("Unable to change MSL limit. Please enter valid number MSL in meters [0+]."), Text("Value is not allowed"), DarkUI.Forms.DarkDialogButton.OkCancel);
                }
            }
        }
   
        /// <summary>
        /// Builds the View menu: select-all, deselect-all, one checkable item per effect with its
        /// name in Tag, and an OK item. Every change updates the settings, saves them, forces a
        /// redraw and, after deselection, announces if nothing is left enabled.
        /// </summary>
        private void SetupViewTogglerButtons()
        {
            EnsureUasZoneEffectSettings(_airspaceSettings);
            // Sorting here fixes the menu order, because the loop below walks this list.
            _airspaceSettings.uas_zone_effects_enabled = _airspaceSettings.uas_zone_effects_enabled.OrderBy(x => x.Effect).ToList();

            var btn_show_all = new ToolStripMenuItem();
            btn_show_all.Name = "btn_SelectAllUasZoneEffects";
            btn_show_all.Text = Text("Select all UAS zone effects");
            btn_show_all.Click += (sender, e) =>
            {
                foreach (var item in _airspaceSettings.uas_zone_effects_enabled)
                    item.Enabled = true;
                // Select-all changes the settings directly, so the check marks are resynced from
                // them.
                RefreshUasZoneEffectMenuChecks();
                SaveSettings(_airspaceSettings);
                UpdateAirspacesPolygons(true);
            };
            btnView.DropDownItems.Add(btn_show_all);

            var btn_hide_all = new ToolStripMenuItem();
            btn_hide_all.Name = "btn_ClearAllUasZoneEffects";
            btn_hide_all.Text = Text("Deselect all UAS zone effects");
            btn_hide_all.Click += (sender, e) =>
            {
                foreach (var item in _airspaceSettings.uas_zone_effects_enabled)
                    item.Enabled = false;
                RefreshUasZoneEffectMenuChecks();
                SaveSettings(_airspaceSettings);
                UpdateAirspacesPolygons(true);
                AnnounceGeoAwarenessOffIfNeeded();
            };
            btnView.DropDownItems.Add(btn_hide_all);
            btnView.DropDownItems.Add(new ToolStripSeparator());

            for (int i = 0; i < _airspaceSettings.uas_zone_effects_enabled.Count; i++)
            {
                var item = _airspaceSettings.uas_zone_effects_enabled[i];
                var toggle_btn = new ToolStripMenuItem();
                // Tag holds the effect name; RefreshUasZoneEffectMenuChecks treats any item with a
                // Tag as an effect toggle, and only these items have one.
                toggle_btn.Name = $"btn_DrawUasZoneEffect_{item.Effect}";
                toggle_btn.Text = Text(item.Effect);
                toggle_btn.Tag = item.Effect;
                // With CheckOnClick the item flips its check before Click is raised, so the
                // handler reads the new state.
                toggle_btn.CheckOnClick = true;
                toggle_btn.Checked = item.Enabled;
                toggle_btn.ToolTipText = GetUasZoneEffectTooltip(item.Effect);
                toggle_btn.Click += (sender, e) =>
                {
                    var toggle_item = (ToolStripMenuItem)sender;
                    var effect = toggle_item.Tag.ToString();
                    var setting = _airspaceSettings.uas_zone_effects_enabled.FirstOrDefault(x => x.Effect.Equals(effect, StringComparison.OrdinalIgnoreCase));
                    if (setting != null)
                        setting.Enabled = toggle_item.Checked;
                    SaveSettings(_airspaceSettings);
                    UpdateAirspacesPolygons(true);
                    AnnounceGeoAwarenessOffIfNeeded();
                };
                btnView.DropDownItems.Add(toggle_btn);
            }

            btnView.DropDownItems.Add(new ToolStripSeparator());
            var btn_ok = new ToolStripMenuItem();
            btn_ok.Name = "btn_UasZoneEffectsOk";
            btn_ok.Text = Text("OK");
            btn_ok.Click += (sender, e) =>
            {
                CloseViewMenu();
            };
            btnView.DropDownItems.Add(btn_ok);
        }

        /// <summary>
        /// Close has no effect while AutoClose is false, so it is enabled just for the close. The
        /// finally restores false so the View menu stays open again next time, even if a close
        /// throws.
        /// </summary>
        private void CloseViewMenu()
        {
            try
            {
                if (btnView != null && btnView.DropDown != null)
                {
                    btnView.DropDown.AutoClose = true;
                    btnView.DropDown.Close(ToolStripDropDownCloseReason.CloseCalled);
                }

                if (tsButton != null && tsButton.DropDown != null)
                {
                    tsButton.DropDown.Close(ToolStripDropDownCloseReason.CloseCalled);
                }
            }
            finally
            {
                if (btnView != null && btnView.DropDown != null)
                {
                    btnView.DropDown.AutoClose = false;
                }
            }
        }

        /// <summary>
        /// Copies each setting's Enabled flag onto the menu item whose Tag names that effect; the
        /// buttons and separators without a Tag are skipped.
        /// </summary>
        private void RefreshUasZoneEffectMenuChecks()
        {
            foreach (var entry in btnView.DropDownItems)
            {
                var item = entry as ToolStripMenuItem;
                if (item?.Tag == null)
                    continue;

                var effect = item.Tag.ToString();
                var setting = _airspaceSettings.uas_zone_effects_enabled.FirstOrDefault(x => x.Effect.Equals(effect, StringComparison.OrdinalIgnoreCase));
                if (setting != null)
                    item.Checked = setting.Enabled;
            }
        }

        /// <summary>
        /// Hover text for each effect toggle; any name outside the enum falls to the generic text.
        /// </summary>
        private string GetUasZoneEffectTooltip(string effect)
        {
            switch (effect)
            {
                case "Prohibited":
                    return "Operations are prohibited in this UAS geographical zone.";
                case "OperationalConditions":
                    return "Operations are allowed only when published conditions are satisfied.";
                case "PriorAuthorizationRequired":
                    return "Operations require prior authorization from the responsible authority.";
                case "EnvironmentalStandardsRequired":
                    return "Operations are constrained by environmental requirements.";
                case "UasClassRestricted":
                    return "Operations are constrained to specified UAS classes.";
                case "TechnicalFeatureRequired":
                    return "Operations require specified UAS technical capabilities.";
                case "OpenCategoryRequirementRelaxed":
                    return "The zone relaxes one or more Open Category requirements.";
                case "InformationOnly":
                    return "The zone provides geo-awareness information without a hard restriction.";
                case "WarningOnly":
                    return "The zone should be presented as a warning.";
                case "ManualReviewRequired":
                    return "The source value could not be mapped with confidence and needs pilot review.";
                default:
                    return "Unknown or unmapped UAS geographical zone effect.";
            }
        }

        /// <summary>
        /// Flips the overlay flag. Turning it off clears the polygons directly, while turning it on
        /// forces a redraw, which works only because the flag is already true when
        /// UpdateAirspacesPolygons checks it. The flag is saved at the next SaveSettings.
        /// </summary>
        private void BtnToggleOverlay_Click(object sender, EventArgs e)
        {
            _airspaceSettings.IsOverlayEnabled = !_airspaceSettings.IsOverlayEnabled;
            
            if (!_airspaceSettings.IsOverlayEnabled) { 
                this.RestrictedAreasOverlay.Polygons.Clear();
                
            } else {
                UpdateAirspacesPolygons(true);
            }
            
            btnToggleOverlay.Checked = _airspaceSettings.IsOverlayEnabled;
        }

        /// <summary>
        /// Arming state has been changed
        /// </summary>
        /// <param name="armed">the arming state</param>
        private void OnArmingStateChanged(object sender, bool armed)
        {
            // Only arming triggers the check; disarming does nothing.
            if (armed)
            {
                AnnounceGeoAwarenessOffIfNeeded();
            }
        }

        /// <summary>
        /// Warns by map flash and speech when no effect is enabled. EnsureUasZoneEffectSettings
        /// runs first, so an empty list is filled with enabled entries and then triggers no
        /// warning. Failures of the flash or speech call are logged and never raised.
        /// </summary>
        private void AnnounceGeoAwarenessOffIfNeeded()
        {
            EnsureUasZoneEffectSettings(_airspaceSettings);
            if (_airspaceSettings.uas_zone_effects_enabled.Any(x => x.Enabled))
            {
                return;
            }

            try
            {
                gdGCS.MainView._dockMap.FlashMessage("Geo awareness control is switched off", 2, Color.Orange);
                SpeechEngine.SpeechEngine.GetInstance().Say("Geo awareness control is switched off");
            }
            catch (Exception ex)
            {
                gdGCS.MainView.log.Warning("Announcing the geo awareness state failed.", ex);
            }
        }

        /// <summary>
        /// Modal list of every country key, sorted and all checked. Returns null on Cancel and the
        /// checked names on Download, which may be an empty list.
        /// </summary>
        private List<string> ShowCountryUpdateDialog()
        {
            using (var form = new Form())
            using (var countryList = new CheckedListBox())
            using (var btnSelectAll = new Button())
            using (var btnClear = new Button())
            using (var btnDownload = new Button())
            using (var btnCancel = new Button())
            {
                form.Text = Text("Download geo awareness data");
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ClientSize = new Size(420, 520);

                countryList.CheckOnClick = true;
                countryList.Location = new Point(12, 12);
                countryList.Size = new Size(396, 420);
                foreach (var country in AirspacesProvider._airspaces_URL.OrderBy(x => x.Key))
                {
                    countryList.Items.Add(country.Key, true);
                }

                btnSelectAll.Text = Text("Select all");
                btnSelectAll.Location = new Point(12, 444);
                btnSelectAll.Size = new Size(90, 28);
                btnSelectAll.Click += (sender, e) =>
                {
                    for (int i = 0; i < countryList.Items.Count; i++)
                    {
                        countryList.SetItemChecked(i, true);
                    }
                };

                btnClear.Text = Text("Clear");
                btnClear.Location = new Point(108, 444);
                btnClear.Size = new Size(90, 28);
                btnClear.Click += (sender, e) =>
                {
                    for (int i = 0; i < countryList.Items.Count; i++)
                    {
                        countryList.SetItemChecked(i, false);
                    }
                };

                btnDownload.Text = Text("Download");
                btnDownload.Location = new Point(222, 480);
                btnDownload.Size = new Size(90, 28);
                // The DialogResult set on these buttons closes the modal form and sets the
                // ShowDialog result.
                btnDownload.DialogResult = DialogResult.OK;

                btnCancel.Text = Text("Cancel");
                btnCancel.Location = new Point(318, 480);
                btnCancel.Size = new Size(90, 28);
                btnCancel.DialogResult = DialogResult.Cancel;

                form.Controls.AddRange(new Control[] { countryList, btnSelectAll, btnClear, btnDownload, btnCancel });
                form.AcceptButton = btnDownload;
                form.CancelButton = btnCancel;

                if (form.ShowDialog() != DialogResult.OK)
                    return null;

                var selected = new List<string>();
                foreach (var item in countryList.CheckedItems)
                {
                    selected.Add(item.ToString());
                }

                return selected;
            }
        }

        /// <summary>
        /// Checks for a network and for a running update, asks for countries and a confirmation,
        /// then starts the download with restoreOverlay set, so the overlay comes back on when the
        /// update completes.
        /// </summary>
        private void BtnUpdate_Click(object sender, EventArgs e)
        {
            if (!gdGCS.MainView.isNetworkAvailable)
            {
                DarkUI.Forms.DarkMessageBox.ShowInformation(
                    Text("Network is not available. Please import a manually downloaded geo awareness file."), Text("Geo Awareness update"));
                return;
            }

            if (this.IsCollectionUpdating)
            {
                DarkUI.Forms.DarkMessageBox.ShowInformation(AirspaceUpdateStatus, Text("Geo Awareness update"));
                return;
            }

            var selectedCountries = ShowCountryUpdateDialog();
            // Null means the dialog was cancelled; an empty list means no country was checked.
            if (selectedCountries == null)
                return;

            if (selectedCountries.Count == 0)
            {
                DarkUI.Forms.DarkMessageBox.ShowWarning(
                    Text("Please select at least one country to download."), Text("Geo Awareness update"));
                return;
            }

            var result = DarkUI.Forms.DarkMessageBox.ShowWarning(
                Text("This operation will rebuild your geo awareness database. Selected countries will be downloaded; unselected countries will be kept from existing local files when available. Proceed?"), Text("Geo Awareness update"), DarkUI.Forms.DarkDialogButton.YesNo);
            // Only an explicit No cancels; any other result proceeds.
            if (result == DialogResult.No)
                return;

            // The flag is set directly, without clearing polygons or the check mark; on completion
            // PerformClick flips it back to true and redraws.
            _airspaceSettings.IsOverlayEnabled = false;
            BeginAirspaceUpdate(new AirspaceDataParsingRequest
            {
                CountriesToDownload = selectedCountries
            }, Text("Geo awareness update is in progress. Downloading selected countries..."), true);
        }

        /// <summary>
        /// Lets the user pick several files, keeps those that exist on disk, then asks which
        /// country they belong to; choosing "Custom" sets IsCustom.
        /// </summary>
        private void BtnParseFile_Click(object sender, EventArgs e)
        {
            List<string> files = new List<string>();
            using (OpenFileDialog fileDialog = new OpenFileDialog())
            {
                fileDialog.Filter = "Geo awareness files|*.txt;*.geojson;*.json;*.zip|OpenAir Text files|*.txt|GeoJSON files|*.geojson;*.json;*.zip";
                fileDialog.Multiselect = true;
                if (fileDialog.ShowDialog() == DialogResult.Cancel)
                    return;

                foreach (var file_name in fileDialog.FileNames)
                {
                    if (File.Exists(file_name))
                        files.Add(file_name);
                }
            }
                        
            // Nothing is imported when none of the chosen paths exist.
            if (files.Count == 0) return;

            string selectedCountry = ShowCountrySelectionDialog();
            if (selectedCountry == null) return;

            bool isCustom = selectedCountry == "Custom";

            BeginAirspaceUpdate(new AirspaceDataParsingRequest
            {
                Files = files,
                ImportCountry = selectedCountry,
                IsCustom = isCustom
            }, Text("Geo awareness update is in progress. Importing selected files..."), true);
        }

        /// <summary>
        /// Erases the local database after a Yes and empties the overlay. During an update this
        /// button is disabled by UpdateAirspaceUpdateStatus.
        /// </summary>
        private void BtnCleanDatabase_Click(object sender, EventArgs e)
        {
            var result = DarkUI.Forms.DarkMessageBox.ShowWarning(
                Text("This will erase all geo awareness data from the local database. You will need to download or import data again afterwards. Proceed?"), Text("Clean geo awareness database"), DarkUI.Forms.DarkDialogButton.YesNo);
            if (result != DialogResult.Yes)
                return;

            try
            {
                AirspacesProvider.Instance.ResetDatabase();
                this.RestrictedAreasOverlay.Polygons.Clear();
                DarkUI.Forms.DarkMessageBox.ShowInformation(Text("Geo awareness database has been cleared."), Text("Clean geo awareness database"));
            }
            catch (Exception ex)
            {
                DarkUI.Forms.DarkMessageBox.ShowError(Text("Failed to clean the database: ") + ex.Message, Text("Clean geo awareness database"));
            }
        }

        /// <summary>
        /// Lists the sorted country keys with "Custom" last and preselects the first entry; with an
        /// empty dictionary only "Custom" is offered, so index 0 is still valid. Returns null when
        /// cancelled.
        /// </summary>
        private string ShowCountrySelectionDialog()
        {
            List<string> countries = new List<string>(AirspacesProvider._airspaces_URL.Keys);
            countries.Sort();
            countries.Add("Custom");

            Form form = new Form
            {
                Text = "Select country for imported data",
                Width = 340,
                Height = 150,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false
            };

            ComboBox comboBox = new ComboBox
            {
                Left = 12,
                Top = 12,
                Width = 300,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            comboBox.Items.AddRange(countries.ToArray());
            comboBox.SelectedIndex = 0;

            Button okButton = new Button { Text = "OK", Left = 140, Top = 60, Width = 80, DialogResult = DialogResult.OK };
            Button cancelButton = new Button { Text = "Cancel", Left = 230, Top = 60, Width = 80, DialogResult = DialogResult.Cancel };

            form.Controls.AddRange(new Control[] { comboBox, okButton, cancelButton });
            form.AcceptButton = okButton;
            form.CancelButton = cancelButton;

            // Disposing the form also disposes the combo box and buttons added to it.
            using (form)
                return form.ShowDialog() == DialogResult.OK ? comboBox.SelectedItem?.ToString() : null;
        }

        /// <summary>
        /// Refuses a second job while one runs. It sets the status and busy flag, updates the menu,
        /// and runs the parse on a BackgroundWorker. On completion it clears the flag and status,
        /// then either restores the overlay or redraws it, and finally reports any load failures.
        /// </summary>
        private void BeginAirspaceUpdate(AirspaceDataParsingRequest request, string status, bool restoreOverlay)
        {
            if (this.IsCollectionUpdating)
            {
                DarkUI.Forms.DarkMessageBox.ShowInformation(AirspaceUpdateStatus, Text("Geo Awareness update"));
                return;
            }

            AirspaceUpdateStatus = status;
            IsCollectionUpdating = true;
            UpdateAirspaceUpdateStatus();

            var worker = new BackgroundWorker();
            worker.DoWork += DataParsingAsync_DoWork;
            worker.RunWorkerCompleted += (s, eh) =>
            {
                IsCollectionUpdating = false;
                AirspaceUpdateStatus = "";
                UpdateAirspaceUpdateStatus();

                if (restoreOverlay)
                {
                    // PerformClick goes through BtnToggleOverlay_Click, turning the overlay on and
                    // redrawing; when it is already on, a forced redraw is enough.
                    if (this._airspaceSettings.IsOverlayEnabled == false)
                        btnToggleOverlay.PerformClick();
                    else
                        UpdateAirspacesPolygons(true);
                }
                else if (this._airspaceSettings.IsOverlayEnabled)
                {
                    UpdateAirspacesPolygons(true);
                }

                ShowAirspaceLoadFailures();
            };
            worker.RunWorkerAsync(request);
        }

        /// <summary>
        /// Shows the provider's failure summary, posted to the main form, only when it has text.
        /// </summary>
        private void ShowAirspaceLoadFailures()
        {
            string failures = AirspacesProvider.Instance.GetLoadFailureSummary();
            if (string.IsNullOrWhiteSpace(failures))
                return;

            gdGCS.MainView.GetInstance().BeginInvoke(new Action(() =>
            {
                DarkUI.Forms.DarkMessageBox.ShowWarning(
                    Text("Some geo awareness data could not be uploaded.") + Environment.NewLine + Environment.NewLine + failures,
                    Text("Geo Awareness update"));
            }));
        }

        /// <summary>
        /// While an update runs, the download, clean and import items are disabled and the menu
        /// shows an idle icon; afterwards the day or night icon returns.
        /// </summary>
        private void UpdateAirspaceUpdateStatus()
        {
            var updating = this.IsCollectionUpdating;
            btnUpdate.Enabled = !updating;
            btnCleanDatabase.Enabled = !updating;
            btnParseFile.Enabled = !updating;
            btnInfo.Text = updating ? Text("Database Info (update in progress)") : Text("Database Info");
            btnUpdate.Text = updating ? Text("Updating geo awareness data...") : Text("Download geo awareness data");
            tsButton.Text = updating ? Text("Geo Awareness (updating...)") : "Geo Awareness";
            tsButton.Image = updating ? Resources.idle_circle : gdGCS.MainView.isDayMode ? Resources.topMenuIcon : Resources.topMenuIcon_b;
        }

        /// <summary>
        /// Unpacks the request into the four values the provider needs. A plain List&lt;string&gt;
        /// argument is also accepted as a file list, and any other argument leaves files and
        /// countries null. The sender is passed on as the worker.
        /// </summary>
        private void DataParsingAsync_DoWork(object sender, DoWorkEventArgs e)
        {
            List<string> files = null;
            List<string> countriesToDownload = null;
            var importCountry = "";
            var isCustom = false;
            if (e != null)
            {
                var request = e.Argument as AirspaceDataParsingRequest;
                if (request != null)
                {
                    files = request.Files;
                    countriesToDownload = request.CountriesToDownload;
                    importCountry = request.ImportCountry ?? "";
                    isCustom = request.IsCustom;
                }
                else
                {
                    try
                    {
                        // A failed cast is swallowed, leaving files null.
                        files = (List<string>)e.Argument;
                    }
                    catch
                    {
                    }
                }
            }

            var worker = sender as System.ComponentModel.BackgroundWorker;
            AirspacesProvider.Instance.ParseDataSetToDataBase(worker, files, countriesToDownload, importCountry, isCustom);
        }

        /// <summary>
        /// Closes the View menu, then writes the provider's load history as UTF-8 text into the
        /// airspace folder on a pool thread, replacing any older file, and opens it with
        /// Process.Start; errors are shown on the main form.
        /// </summary>
        private void AirspaceDownloadHistory(object sender, EventArgs e)
        {
            CloseViewMenu();
            ThreadPool.QueueUserWorkItem(state =>
            {
                var file_target = Path.Combine(AirspacesProvider.DirAirspace, "airspace_download_history.txt");
                try
                {
                    if (File.Exists(file_target)) File.Delete(file_target);
                    var history = AirspacesProvider.Instance.ReadLoadHistory();
                    using (FileStream fileStream = new FileStream(file_target, FileMode.Create, System.IO.FileAccess.Write))
                    {
                        byte[] info = new UTF8Encoding(true).GetBytes(history);
                        fileStream.Write(info, 0, info.Length);
                    }
                    System.Diagnostics.Process.Start(file_target);
                }
                catch (Exception ex)
                {
                    ShowInfoFileError(file_target, ex, Text("Download History"));
                }
            });
        }

        /// <summary>
        /// Same flow as AirspaceDownloadHistory but with the provider's comments, and it is refused
        /// while an update runs.
        /// </summary>
        private void AirspaceDatabaseInfo(object sender, EventArgs e)
        {
            CloseViewMenu();

            if (this.IsCollectionUpdating)
            {
                DarkUI.Forms.DarkMessageBox.ShowInformation(
                    AirspaceUpdateStatus, Text("Geo Awareness update"));
                return;
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                var file_target = Path.Combine(AirspacesProvider.DirAirspace, "airspace_database_info.txt");
                try
                {
                    if (File.Exists(file_target)) File.Delete(file_target);
                    var comments = AirspacesProvider.Instance.ReadComments();
                    using (FileStream fileStream = new FileStream(file_target, FileMode.Create, System.IO.FileAccess.Write))
                    {
                        byte[] info = new UTF8Encoding(true).GetBytes(comments);
                        fileStream.Write(info, 0, info.Length);
                    }
                    System.Diagnostics.Process.Start(file_target);
                   }
                    catch (Exception ex)
                    {
                        ShowInfoFileError(file_target, ex, Text("Database Info"));
                    }
            });
        }

        /// <summary>
        /// Called from pool threads, so the error box is posted to the main form instead of being
        /// shown directly.
        /// </summary>
        private void ShowInfoFileError(string file_target, Exception ex, string title)
        {
            gdGCS.MainView.GetInstance().BeginInvoke(new Action(() =>
            {
                DarkUI.Forms.DarkMessageBox.ShowError(Text("Unable to write or open ") + file_target + ": " + ex.Message, title);
            }));
        }

        public void Run()
        {
        }

        /// <summary>
        /// Persists the current settings, then clears both GeoZones provider references.
        /// </summary>
        public void RunOnClose()
        {
            SaveSettings(_airspaceSettings);
            gdGCS.GDMavlink.GeoZones.Provider = null;
            gdGCS.GDMavlink.GeoZones.AtVehicleProvider = null;
        }
    }
}
