// Stand-in for gdGCS's Utilities library and its SpeechEngine (gdGCS is served by no registry):
// the user folders, a position with real great-circle distance, bearing and projection, the units
// converter, and a voice that writes what it says to standard output.
using System;
using System.Collections.Generic;
using GMap.NET;

namespace Utilities
{
    public static class Dir
    {
        // the per-user data folder, made at start
        public static string UserData { get; set; }
        // the folder the plug-ins are loaded from: the host's own
        public static string UserPlugins { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
    }

    public class PointLatLngAlt
    {
        private const double EarthRadiusM = 6371000;

        public double Lat { get; set; }
        public double Lng { get; set; }
        public double Alt { get; set; }

        public PointLatLngAlt(double lat, double lng, double alt)
        {
            Lat = lat;
            Lng = lng;
            Alt = alt;
        }

        public static implicit operator PointLatLng(PointLatLngAlt p) => new PointLatLng(p.Lat, p.Lng);
        public static implicit operator PointLatLngAlt(PointLatLng p) => new PointLatLngAlt(p.Lat, p.Lng, 0);

        private static double Rad(double deg) => deg * Math.PI / 180;

        /// <summary>Great-circle distance in metres</summary>
        public double GetDistance(PointLatLngAlt other)
        {
            double dLat = Rad(other.Lat - Lat), dLng = Rad(other.Lng - Lng);
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(Lat)) * Math.Cos(Rad(other.Lat)) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 2 * EarthRadiusM * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>Initial bearing to another point, degrees from north</summary>
        public double GetBearing(PointLatLngAlt other)
        {
            double dLng = Rad(other.Lng - Lng);
            double y = Math.Sin(dLng) * Math.Cos(Rad(other.Lat));
            double x = Math.Cos(Rad(Lat)) * Math.Sin(Rad(other.Lat)) - Math.Sin(Rad(Lat)) * Math.Cos(Rad(other.Lat)) * Math.Cos(dLng);
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        /// <summary>The point at a distance in metres along a bearing in degrees</summary>
        public PointLatLngAlt newpos(double bearing, double distance)
        {
            double d = distance / EarthRadiusM, b = Rad(bearing), lat1 = Rad(Lat);
            double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(b));
            double lng2 = Rad(Lng) + Math.Atan2(Math.Sin(b) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
            return new PointLatLngAlt(lat2 * 180 / Math.PI, (lng2 * 180 / Math.PI + 540) % 360 - 180, Alt);
        }

        public override string ToString() => $"{Lat},{Lng},{Alt}";
    }

    public enum UNITS_TYPE
    {
        UNITS_TYPE_METRIC,
        UNITS_TYPE_IMPERIAL,
    }

    public enum MeasurementType
    {
        Height,
    }

    public class UnitsConverter
    {
        // unit name and the factor from metres
        public static Dictionary<MeasurementType, Tuple<string, double>> MeasurementTypeConvert =
            new Dictionary<MeasurementType, Tuple<string, double>> { { MeasurementType.Height, Tuple.Create("ft", 3.28084) } };

        public UNITS_TYPE GetUnitsType { get; set; } = UNITS_TYPE.UNITS_TYPE_METRIC;
    }
}

namespace SpeechEngine
{
    public class SpeechEngine
    {
        private static readonly SpeechEngine _instance = new SpeechEngine();

        public static SpeechEngine GetInstance() => _instance;

        public void Say(string text) => Console.WriteLine("[speech] " + text);
    }
}
