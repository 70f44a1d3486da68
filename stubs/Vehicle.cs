// Stand-in for gdGCS's MAVLink link (GDMavlink), its mission geofences (MissionStorage) and its
// terrain (GDCommon): gdGCS is served by no registry. The vehicle is a device: a plain stand-in that
// reports the state given at start. The geofence geometry is real.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GMap.NET;
using Utilities;

namespace gdGCS.GDMavlink
{
    public class MAVParam
    {
        private readonly double _value;

        public MAVParam(double value)
        {
            _value = value;
        }

        public double GetValue() => _value;
    }

    public class MAVCurrentState
    {
        // the position held by the stand-in vehicle, reported as fresh; null: no position
        public PointLatLngAlt Held { get; set; }
        public bool HasVehiclePosition => Held != null;
        public DateTime LastVehiclePositionUpdate => Held != null ? DateTime.Now : DateTime.MinValue;
        public PointLatLngAlt VehiclePositionOnTerrain => Held == null ? new PointLatLngAlt(0, 0, 0) : new PointLatLngAlt(Held.Lat, Held.Lng, Held.Alt);
        public float VerticalSpeed { get; set; }
        public double VehicleGroundSpeed { get; set; }
        public double VehicleGroundCourse { get; set; }
    }

    public class MAVConnection
    {
        public bool IsConnected { get; set; } = true;
        public MAVCurrentState CurrentState { get; } = new MAVCurrentState();
        public int ParamsCount { get; set; }
        public ConcurrentDictionary<string, MAVParam> ParamList { get; } = new ConcurrentDictionary<string, MAVParam>();
        public event EventHandler<bool> OnArmingStateChanged;

        public void SetParam(string name, int value) => SetParam(name, (double)value);

        public void SetParam(string name, double value)
        {
            ParamList[name] = new MAVParam(value);
            Console.WriteLine($"[param] {name} = {value}");
        }

        public void RaiseArmingStateChanged(bool armed) => OnArmingStateChanged?.Invoke(this, armed);
    }

    public class GeoZone
    {
        public gdGCS.MissionStorage.GeoFence Fence { get; set; }
        public string Name { get; set; }
        public string Effect { get; set; }
        public bool Blocking { get; set; }
    }

    /// <summary>Where the rest of gdGCS reads the zones from</summary>
    public static class GeoZones
    {
        public static Func<PointLatLng, List<GeoZone>> Provider;
        public static Func<List<GeoZone>> AtVehicleProvider;
    }

    public class Locationwp
    {
        public double lat, lng, alt;
        public int id;
        public float p1;

        public Locationwp(PointLatLngAlt point, int command, float param1)
        {
            lat = point.Lat;
            lng = point.Lng;
            alt = point.Alt;
            id = command;
            p1 = param1;
        }
    }
}

namespace gdGCS.MissionStorage
{
    public class GeoFence
    {
        public const int DEFAULT_ALT_LOWER_BOUND_M = -500;
        public const int DEFAULT_ALT_UPPER_BOUND_M = 100000;

        public gdGCS.GDMavlink.Locationwp Reference { get; }
        public List<PointLatLngAlt> Bounds { get; } = new List<PointLatLngAlt>();
        public string Name { get; set; }
        public int alt_lower_bound_m = DEFAULT_ALT_LOWER_BOUND_M;
        public int alt_upper_bound_m = DEFAULT_ALT_UPPER_BOUND_M;
        public bool alt_lower_above_ground;
        public bool alt_upper_above_ground;

        public GeoFence(gdGCS.GDMavlink.Locationwp reference)
        {
            Reference = reference;
        }

        /// <summary>The point lies inside the polygon</summary>
        public bool CheckGeofenceViolation(PointLatLngAlt p)
        {
            bool inside = false;
            for (int i = 0, j = Bounds.Count - 1; i < Bounds.Count; j = i++)
            {
                PointLatLngAlt a = Bounds[i], b = Bounds[j];
                if ((a.Lat > p.Lat) != (b.Lat > p.Lat) &&
                    p.Lng < (b.Lng - a.Lng) * (p.Lat - a.Lat) / (b.Lat - a.Lat) + a.Lng)
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>The segment from p1 to p2 reaches inside the polygon</summary>
        public bool CheckGeofenceViolationVector(PointLatLngAlt p1, PointLatLngAlt p2)
        {
            if (CheckGeofenceViolation(p1) || CheckGeofenceViolation(p2)) return true;
            for (int i = 0, j = Bounds.Count - 1; i < Bounds.Count; j = i++)
            {
                if (Crosses(p1, p2, Bounds[j], Bounds[i])) return true;
            }
            return false;
        }

        private static double Side(PointLatLngAlt a, PointLatLngAlt b, PointLatLngAlt c) =>
            (b.Lng - a.Lng) * (c.Lat - a.Lat) - (b.Lat - a.Lat) * (c.Lng - a.Lng);

        private static bool Crosses(PointLatLngAlt a, PointLatLngAlt b, PointLatLngAlt c, PointLatLngAlt d) =>
            Side(a, b, c) * Side(a, b, d) < 0 && Side(c, d, a) * Side(c, d, b) < 0;

        /// <summary>The altitude band in metres above mean sea level at a point</summary>
        public void AltitudeBandAmslAt(double lat, double lng, out double lower, out double upper)
        {
            gdGCS.GDCommon.TerrainHeight terrain = gdGCS.GDCommon.Terrain.At(lat, lng);
            double ground = terrain.IsKnown ? terrain.Amsl : 0;
            lower = alt_lower_bound_m + (alt_lower_above_ground ? ground : 0);
            upper = alt_upper_bound_m + (alt_upper_above_ground ? ground : 0);
        }

        public bool AppliesAtAltitudeAmsl(PointLatLngAlt p)
        {
            AltitudeBandAmslAt(p.Lat, p.Lng, out double lower, out double upper);
            return p.Alt >= lower && p.Alt <= upper;
        }
    }

    public class Mission
    {
        // the stand-in host plans no mission: no geofences
        public List<GeoFence> GetGeoFences() => new List<GeoFence>();
    }
}

namespace gdGCS.GDCommon
{
    public struct TerrainHeight
    {
        public bool IsKnown;
        public double Amsl;
    }

    public static class Terrain
    {
        // flat ground at this height when given (--ground), else unknown everywhere
        public static double? Ground { get; set; }

        public static TerrainHeight At(double lat, double lng) =>
            new TerrainHeight { IsKnown = Ground.HasValue, Amsl = Ground ?? 0 };
    }
}
