// Stands in for Autodesk's Revit API (RevitAPI.dll): sub-namespaces the code imports, each with one of its real types.
namespace Autodesk.Revit.DB.Architecture
{
    public partial class Room : SpatialElement
    {
        internal Room() { }
    }
}

namespace Autodesk.Revit.DB.Events
{
    public partial class DocumentChangedEventArgs : System.EventArgs
    {
        internal DocumentChangedEventArgs() { }
    }
}

namespace Autodesk.Revit.DB.Lighting
{
    public partial class LightType
    {
        internal LightType() { }
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public partial class AnalysisDisplayStyle : Element
    {
        internal AnalysisDisplayStyle() { }
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public partial class ExternalServiceId
    {
        internal ExternalServiceId() { }
    }
}

namespace Autodesk.Revit.DB.Structure.StructuralSections
{
    public enum StructuralSectionShape
    {
        /// <summary>
        /// Only NotDefined is declared here; the Revit enum also lists the real section shapes.
        /// </summary>
        NotDefined = -1,
    }
}

namespace Autodesk.Revit.DB.IFC
{
    public partial class ExporterIFC
    {
        internal ExporterIFC() { }
    }
}
