// Stands in for ArcGIS.Desktop.Mapping and ArcGIS.Desktop.Mapping.Events (ArcGIS Pro SDK): the map view,
// map, layers (with the graphics layer's elements), layer and symbol factories, the map tool and the map events that part 006 uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Layouts;

namespace ArcGIS.Desktop.Mapping
{
    public enum MapViewingMode { Map }

    public enum Basemap { Gray }

    public enum LayerCacheType { None }

    public enum SimpleLineStyle { Solid }

    public enum SimpleFillStyle { Solid, Null, Cross }

    public interface ILayerContainer { }

    public class Camera
    {
        /// <summary>
        /// Nothing sets these, so X, Y and Scale are always 0 here; in Pro they give the view
        /// camera's position and scale.
        /// </summary>
        public double X { get; }
        public double Y { get; }
        public double Scale { get; }
    }

    public class MapView
    {
        // No map view is active without ArcGIS Pro.
        public static MapView Active => null;
        public Map Map => throw ProHost.Absent;
        public Envelope Extent => throw ProHost.Absent;
        public Camera Camera => throw ProHost.Absent;
        public IReadOnlyList<Layer> GetSelectedLayers() => throw ProHost.Absent;
        public MapPoint ClientToMap(System.Windows.Point clientPoint) => throw ProHost.Absent;
        public bool ZoomTo(Layer layer) => throw ProHost.Absent;
        public bool ZoomTo(Geometry geometry) => throw ProHost.Absent;
        public System.Windows.Size GetViewSize() => throw ProHost.Absent;
        public Task<bool> ZoomToAsync(Geometry geometry) => throw ProHost.Absent;
    }

    public class Map : ILayerContainer
    {
        public IReadOnlyList<Layer> Layers => throw ProHost.Absent;
        public SpatialReference SpatialReference => throw ProHost.Absent;
        public IReadOnlyList<Layer> GetLayersAsFlattenedList() => throw ProHost.Absent;
        public void RemoveLayer(Layer layer) => throw ProHost.Absent;
        public void RemoveLayers(IEnumerable<Layer> layers) => throw ProHost.Absent;
        public void MoveLayer(Layer layer, CompositeLayer targetLayer, int index) => throw ProHost.Absent;
        public void SetSpatialReference(SpatialReference spatialReference) => throw ProHost.Absent;
    }

    public class MapFactory
    {
        public static MapFactory Instance => throw ProHost.Absent;
        public Map CreateMap(string name, MapType mapType, MapViewingMode defaultViewingMode, Basemap basemap) => throw ProHost.Absent;
    }

    public abstract class Layer
    {
        /// <summary>
        /// Every Layer member throws here; Pro reads and changes the layer's name, visibility,
        /// definition and other settings.
        /// </summary>
        public string Name => throw ProHost.Absent;
        public bool IsVisible => throw ProHost.Absent;
        public ILayerContainer Parent => throw ProHost.Absent;
        public void SetName(string name) => throw ProHost.Absent;
        public void SetVisibility(bool visibility) => throw ProHost.Absent;
        public void SetExpanded(bool expand) => throw ProHost.Absent;
        public CIMBaseLayer GetDefinition() => throw ProHost.Absent;
        public void SetDefinition(CIMBaseLayer definition) => throw ProHost.Absent;
        public CIMDataConnection GetDataConnection() => throw ProHost.Absent;
        public void SetCacheOptions(LayerCacheType cacheType) => throw ProHost.Absent;
    }

    public class CompositeLayer : Layer, ILayerContainer
    {
        public IReadOnlyList<Layer> Layers => throw ProHost.Absent;
    }

    public class GroupLayer : CompositeLayer
    {
        public void MoveLayer(Layer layer, int index) => throw ProHost.Absent;
        public void RemoveLayers(IEnumerable<Layer> layers) => throw ProHost.Absent;
    }

    public class WMSLayer : CompositeLayer
    {
        public string URL => throw ProHost.Absent;
    }

    public class TiledServiceLayer : Layer
    {
        public string URL => throw ProHost.Absent;
    }

    public class FeatureLayer : Layer
    {
        public Table GetTable() => throw ProHost.Absent;
        public FeatureClass GetFeatureClass() => throw ProHost.Absent;
        public void SetRenderer(CIMRenderer renderer) => throw ProHost.Absent;
    }

    public class RasterLayer : Layer { }

    public class GraphicsLayer : Layer
    {
        public IReadOnlyList<Element> GetElements() => throw ProHost.Absent;
        public void RemoveElements(IEnumerable<Element> elements) => throw ProHost.Absent;
        public void AddElement(CIMGraphic graphic) => throw ProHost.Absent;
    }

    public class SimpleRendererDefinition
    {
        public CIMSymbolReference SymbolTemplate { get; set; }
    }

    public class LayerCreationParams
    {
        /// <summary>
        /// The data connection is ignored here; Pro uses it as the source of the layer it creates.
        /// </summary>
        public LayerCreationParams(CIMDataConnection dataConnection) { }
        protected LayerCreationParams() { }
        public string Name { get; set; }
        public bool IsVisible { get; set; }
        public Dictionary<string, string> ServiceCustomParameters { get; set; }
    }

    public class GraphicsLayerCreationParams : LayerCreationParams { }

    public class FeatureLayerCreationParams : LayerCreationParams
    {
        /// <summary>
        /// The URI is ignored here; Pro uses it as the data source of the new feature layer.
        /// </summary>
        public FeatureLayerCreationParams(Uri uri) { }
        public SimpleRendererDefinition RendererDefinition { get; set; }
    }

    public class LayerFactory
    {
        public static LayerFactory Instance => throw ProHost.Absent;
        public GroupLayer CreateGroupLayer(ILayerContainer container, int index, string layerName) => throw ProHost.Absent;
        public T CreateLayer<T>(LayerCreationParams layerParams, ILayerContainer container) where T : Layer => throw ProHost.Absent;
        public Layer CreateLayer(Uri dataUri, ILayerContainer container, int index = -1, string layerName = null) => throw ProHost.Absent;
    }

    public class ColorFactory
    {
        public static ColorFactory Instance => throw ProHost.Absent;
        public CIMColor WhiteRGB => throw ProHost.Absent;
        public CIMColor BlueRGB => throw ProHost.Absent;
        public CIMColor CreateRGBColor(double red, double green, double blue, double alpha = 100) => throw ProHost.Absent;
    }

    public class SymbolFactory
    {
        public static SymbolFactory Instance => throw ProHost.Absent;
        public CIMStroke ConstructStroke(CIMColor color, double width, SimpleLineStyle lineStyle) => throw ProHost.Absent;
        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor color, SimpleFillStyle fillStyle, CIMStroke outline) => throw ProHost.Absent;
        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size) => throw ProHost.Absent;
    }

    public class MapViewMouseButtonEventArgs : EventArgs
    {
        /// <summary>
        /// ChangedButton and ClientPoint have no setter and stay default here; Pro fills them from
        /// the mouse event.
        /// </summary>
        public MouseButton ChangedButton { get; }
        public System.Windows.Point ClientPoint { get; }
        public bool Handled { get; set; }
    }

    public abstract class MapTool : PlugIn
    {
        protected virtual void OnToolMouseDown(MapViewMouseButtonEventArgs e) { }
        protected virtual Task HandleMouseDownAsync(MapViewMouseButtonEventArgs e) => Task.CompletedTask;
    }
}

namespace ArcGIS.Desktop.Mapping.Events
{
    using ArcGIS.Core.Events;

    public class MapViewEventArgs : EventArgs
    {
        /// <summary>
        /// Always null here; in Pro it is the map view that raised the event.
        /// </summary>
        public MapView MapView { get; }
    }

    public class MapViewCameraChangedEventArgs : MapViewEventArgs { }

    public static class MapViewCameraChangedEvent
    {
        /// <summary>
        /// Throws here, as do the other Subscribe and Unsubscribe methods; Pro registers the action
        /// and returns a token to unsubscribe with.
        /// </summary>
        public static SubscriptionToken Subscribe(Action<MapViewCameraChangedEventArgs> action, bool keepSubscriberAlive = false) => throw ProHost.Absent;
        public static void Unsubscribe(SubscriptionToken token) => throw ProHost.Absent;
    }

    public static class DrawCompleteEvent
    {
        public static SubscriptionToken Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive = false) => throw ProHost.Absent;
        public static void Unsubscribe(SubscriptionToken token) => throw ProHost.Absent;
    }

    public static class TOCSelectionChangedEvent
    {
        public static SubscriptionToken Subscribe(Action<MapViewEventArgs> action, bool keepSubscriberAlive = false) => throw ProHost.Absent;
        public static void Unsubscribe(SubscriptionToken token) => throw ProHost.Absent;
    }
}
