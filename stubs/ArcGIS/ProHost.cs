// Stands in for the ArcGIS Pro application behind the SDK: members that would need Pro throw this.
using System;

namespace ArcGIS
{
    internal static class ProHost
    {
        internal static NotSupportedException Absent => new NotSupportedException("ArcGIS Pro is not on this machine (compile-time stand-in of the SDK).");
    }
}

// ArcGIS.Desktop.Layouts: the graphic elements a graphics layer holds.
namespace ArcGIS.Desktop.Layouts { public class Element { } }

// Namespaces the add-in names in using lines only.
namespace ArcGIS.Desktop.Catalog { internal static class Anchor { } }
namespace ArcGIS.Core.Data.Exceptions { internal static class Anchor { } }
