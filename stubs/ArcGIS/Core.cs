// Stands in for ArcGIS.Core.Events, ArcGIS.Core.Geometry, ArcGIS.Core.Data and ArcGIS.Core.Data.DDL
// (ArcGIS Pro SDK): the types part 006 names; geometry and geodatabase work needs Pro and throws.
using System;
using System.Collections.Generic;
using ArcGIS.Core.Geometry;

namespace ArcGIS.Core.Events
{
    public class SubscriptionToken { }
}

namespace ArcGIS.Core.Geometry
{
    public enum GeometryType { Unknown, Point, Polygon }

    public struct Coordinate2D
    {
        public Coordinate2D(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public class SpatialReference
    {
        /// <summary>
        /// Has no setter, so it is always 0 here; in Pro it gives the spatial reference's most
        /// recent well-known ID.
        /// </summary>
        public int LatestWkid { get; }
    }

    public static class SpatialReferenceBuilder
    {
        public static SpatialReference CreateSpatialReference(int wkid) => throw ProHost.Absent;
    }

    public static class SpatialReferences
    {
        public static SpatialReference WGS84 => throw ProHost.Absent;
    }

    public abstract class Geometry
    {
        /// <summary>
        /// Always null here; in Pro it returns the geometry's bounding envelope.
        /// </summary>
        public Envelope Extent { get; }
    }

    public sealed class Envelope : Geometry
    {
        /// <summary>
        /// These six values are always 0 here, as nothing sets them; in Pro they describe the
        /// envelope's bounds and size.
        /// </summary>
        public double XMin { get; }
        public double YMin { get; }
        public double XMax { get; }
        public double YMax { get; }
        public double Width { get; }
        public double Height { get; }
    }

    public sealed class MapPoint : Geometry { }

    public sealed class Polygon : Geometry { }

    public class GeometryEngine
    {
        public static GeometryEngine Instance => throw ProHost.Absent;
        public Geometry Project(Geometry geometry, SpatialReference outputSpatialReference) => throw ProHost.Absent;
    }

    public static class EnvelopeBuilderEx
    {
        public static Envelope CreateEnvelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference) => throw ProHost.Absent;
    }

    public static class MapPointBuilderEx
    {
        public static MapPoint CreateMapPoint(Coordinate2D coordinate) => throw ProHost.Absent;
        public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference) => throw ProHost.Absent;
    }

    public class PolygonBuilderEx
    {
        public PolygonBuilderEx(SpatialReference spatialReference) => throw ProHost.Absent;
        public static Polygon CreatePolygon(IEnumerable<Coordinate2D> coordinates) => throw ProHost.Absent;
        public void AddPart(IEnumerable<MapPoint> points) => throw ProHost.Absent;
        public Polygon ToGeometry() => throw ProHost.Absent;
    }
}

namespace ArcGIS.Core.Data
{
    public enum FieldType { String, Double, Date }

    public class FileGeodatabaseConnectionPath
    {
        /// <summary>
        /// The path is ignored here; Pro keeps it to find the file geodatabase to open.
        /// </summary>
        public FileGeodatabaseConnectionPath(Uri path) { }
    }

    public class Geodatabase : IDisposable
    {
        public Geodatabase(FileGeodatabaseConnectionPath connectionPath) => throw ProHost.Absent;
        public T OpenDataset<T>(string name) where T : Table => throw ProHost.Absent;
        public T GetDefinition<T>(string name) where T : TableDefinition => throw ProHost.Absent;
        public void ApplyEdits(Action action) => throw ProHost.Absent;
        public void Dispose() { }
    }

    public class Field
    {
        /// <summary>
        /// Always null here; in Pro it is the field's name.
        /// </summary>
        public string Name { get; }
    }

    public class TableDefinition : IDisposable
    {
        public IReadOnlyList<Field> GetFields() => throw ProHost.Absent;
        public int FindField(string name) => throw ProHost.Absent;
        public void Dispose() { }
    }

    public class FeatureClassDefinition : TableDefinition
    {
        public string GetShapeField() => throw ProHost.Absent;
    }

    public class QueryFilter { }

    public class Table : IDisposable
    {
        public TableDefinition GetDefinition() => throw ProHost.Absent;
        public RowBuffer CreateRowBuffer() => throw ProHost.Absent;
        public Row CreateRow(RowBuffer rowBuffer) => throw ProHost.Absent;
        public RowCursor Search(QueryFilter queryFilter, bool useRecyclingCursor) => throw ProHost.Absent;
        public void Dispose() { }
    }

    public class FeatureClass : Table
    {
        public new FeatureClassDefinition GetDefinition() => throw ProHost.Absent;
    }

    public class RowBuffer : IDisposable
    {
        public object this[string fieldName]
        {
            get => throw ProHost.Absent;
            set => throw ProHost.Absent;
        }

        public void Dispose() { }
    }

    public class Row : RowBuffer
    {
        public void Store() => throw ProHost.Absent;
    }

    public class Feature : Row { }

    public class RowCursor : IDisposable
    {
        public Row Current => throw ProHost.Absent;
        public bool MoveNext() => throw ProHost.Absent;
        public void Dispose() { }
    }
}

namespace ArcGIS.Core.Data.DDL
{
    using ArcGIS.Core.Data;

    public class FieldDescription
    {
        /// <summary>
        /// The name and type are dropped here; Pro keeps them for the schema the description
        /// builds.
        /// </summary>
        public FieldDescription(string name, FieldType fieldType) { }
        public static FieldDescription CreateObjectIDField() => throw ProHost.Absent;
        public static FieldDescription CreateStringField(string name, int length) => throw ProHost.Absent;
    }

    public class ShapeDescription
    {
        public ShapeDescription(GeometryType geometryType, SpatialReference spatialReference) { }
    }

    public class FeatureClassDescription
    {
        public FeatureClassDescription(FeatureClassDefinition definition) { }
        public FeatureClassDescription(string name, IEnumerable<FieldDescription> fieldDescriptions, ShapeDescription shapeDescription) { }
    }

    public class SchemaBuilder
    {
        public SchemaBuilder(Geodatabase geodatabase) => throw ProHost.Absent;
        public IReadOnlyList<string> ErrorMessages => throw ProHost.Absent;
        public void Create(FeatureClassDescription description) => throw ProHost.Absent;
        public void Delete(FeatureClassDescription description) => throw ProHost.Absent;
        public bool Build() => throw ProHost.Absent;
    }
}
