// Stands in for GeoJSON.Net's geometry types (GeoJSON.Net is not served here): positions,
// LineString, Polygon and MultiPolygon, read from GeoJSON "coordinates" arrays by GeometryConverter.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GeoJSON.Net.Geometry
{
    public interface IGeometryObject
    {
    }

    public interface IPosition
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    public class Position : IPosition
    {
        /// <summary>
        /// Here a position takes no altitude and ReadLineString drops any third value, unlike
        /// GeoJSON.Net, whose Position keeps the altitude.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class LineString : IGeometryObject
    {
        public LineString(IEnumerable<IPosition> coordinates)
        {
            // Here the count of positions goes unchecked, unlike GeoJSON.Net, which throws for a
            // LineString with fewer than two positions.
            Coordinates = new ReadOnlyCollection<IPosition>(coordinates.ToList());
        }

        public ReadOnlyCollection<IPosition> Coordinates { get; }
    }

    public class Polygon : IGeometryObject
    {
        public Polygon(IEnumerable<LineString> coordinates)
        {
            // Here rings are not checked for being closed, unlike GeoJSON.Net, which throws for a
            // ring whose first and last positions differ.
            Coordinates = new ReadOnlyCollection<LineString>(coordinates.ToList());
        }

        public ReadOnlyCollection<LineString> Coordinates { get; }
    }

    public class MultiPolygon : IGeometryObject
    {
        public MultiPolygon(IEnumerable<Polygon> polygons)
        {
            Coordinates = new ReadOnlyCollection<Polygon>(polygons.ToList());
        }

        public ReadOnlyCollection<Polygon> Coordinates { get; }
    }

    // Reads a GeoJSON geometry object by its "type"; geometry types the add-in does not use read as null.
    public class GeometryConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => typeof(IGeometryObject).IsAssignableFrom(objectType);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return null;
            JObject geometry = JObject.Load(reader);
            JToken coordinates = geometry["coordinates"];
            switch ((string)geometry["type"])
            {
                case "LineString":
                    return ReadLineString(coordinates);
                case "Polygon":
                    return ReadPolygon(coordinates);
                case "MultiPolygon":
                    return new MultiPolygon(coordinates.Select(ReadPolygon));
                default:
                    return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        // GeoJSON positions are [longitude, latitude(, altitude)].
        private static LineString ReadLineString(JToken positions) =>
            new LineString(positions.Select(p => (IPosition)new Position((double)p[1], (double)p[0])));

        private static Polygon ReadPolygon(JToken rings) => new Polygon(rings.Select(ReadLineString));
    }
}
