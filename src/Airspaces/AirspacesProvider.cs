using System;
using System.Collections.Generic;
using GMap.NET;

namespace AirspacesPlugin
{
    public struct DataEntry
    {
        public string AreaType;
        // The UAS zone effect as given in the data
        public string ZoneEffect;
        // The reason of the zone
        public string ZoneReason;
        public string AreaName;
        public string AreaHighest;
        public string AreaLowest;
        public List<PointLatLng> Polygons;
        // The applicability country when known
        public string Country;
        // Installed by the operator rather than read from the data
        public bool IsCustom;
    }

    public struct AreaVariable
    {
        public int Direction;
        public string Type;
        public PointLatLng Coordinate;
    }

    /// <summary>
    /// A zone limit, in meters
    /// </summary>
    public struct ZoneLimit
    {
        // The limit could be read
        public bool Readable;
        // GND: the ground itself
        public bool Ground;
        // UNL: no limit
        public bool Unlimited;
        public double Meters;
        // Above Ground Level: the meters are relative to the ground under the zone
        public bool AboveGround;
    }
}
