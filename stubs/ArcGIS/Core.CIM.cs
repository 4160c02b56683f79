// Stands in for ArcGIS.Core.CIM (ArcGIS Pro SDK): the CIM classes part 006 builds, as plain property bags.
using System.Collections.Generic;

namespace ArcGIS.Core.CIM
{
    public abstract class CIMObject
    {
        /// <summary>
        /// Throws here; in ArcGIS Pro, ToJson serializes the CIM object to its JSON text.
        /// </summary>
        public string ToJson() => throw ProHost.Absent;
    }

    public enum MapType { Map }

    public class CIMStringMap : CIMObject
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class CIMBaseLayer : CIMObject
    {
        public CIMStringMap[] CustomProperties { get; set; }
    }

    public abstract class CIMDataConnection : CIMObject { }

    public class CIMInternetServerConnection : CIMObject
    {
        public string URL { get; set; }
        public bool HideUserProperty { get; set; }
    }

    public class CIMWMSServiceConnection : CIMDataConnection
    {
        public string LayerName { get; set; }
        public CIMInternetServerConnection ServerConnection { get; set; }
        public string Version { get; set; }
    }

    public class CIMWMTSServiceConnection : CIMWMSServiceConnection
    {
        public Dictionary<string, object> Dimensions { get; set; }
        public string ImageFormat { get; set; }
        public string Style { get; set; }
        public string TileMatrixSet { get; set; }
    }

    public abstract class CIMColor : CIMObject
    {
        /// <summary>
        /// Throws here, where Pro builds and returns a CIMRGBColor from the red, green, blue and
        /// alpha values.
        /// </summary>
        public static CIMColor CreateRGBColor(double r, double g, double b, double alpha = 100) => throw ProHost.Absent;
    }

    public class CIMRGBColor : CIMColor
    {
        public float R { get; set; }
        public float G { get; set; }
        public float B { get; set; }
    }

    public abstract class CIMSymbol : CIMObject
    {
        public CIMSymbolReference MakeSymbolReference() => new CIMSymbolReference { Symbol = this };
    }

    public class CIMStroke : CIMObject { }

    public class CIMPolygonSymbol : CIMSymbol { }

    public class CIMPointSymbol : CIMSymbol
    {
        public double HaloSize { get; set; }
        public CIMPolygonSymbol HaloSymbol { get; set; }
    }

    public class CIMSymbolReference : CIMObject
    {
        public CIMSymbol Symbol { get; set; }
    }

    public abstract class CIMGraphic : CIMObject { }

    public class CIMPictureGraphic : CIMGraphic
    {
        public string PictureURL { get; set; }
        public ArcGIS.Core.Geometry.Envelope Box { get; set; }
    }

    public abstract class CIMRenderer : CIMObject { }

    public class CIMSimpleRenderer : CIMRenderer
    {
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMUniqueValueRenderer : CIMRenderer
    {
        public string[] Fields { get; set; }
        public bool UseDefaultSymbol { get; set; }
        public CIMUniqueValueGroup[] Groups { get; set; }
    }

    public class CIMUniqueValueGroup : CIMObject
    {
        public string Heading { get; set; }
        public CIMUniqueValueClass[] Classes { get; set; }
    }

    public class CIMUniqueValueClass : CIMObject
    {
        public string Label { get; set; }
        public bool Editable { get; set; }
        public bool Visible { get; set; }
        public CIMUniqueValue[] Values { get; set; }
        public CIMSymbolReference Symbol { get; set; }
    }

    public class CIMUniqueValue : CIMObject
    {
        public string[] FieldValues { get; set; }
    }
}
