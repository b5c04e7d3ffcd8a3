// Stands in for Autodesk's Revit API (RevitAPI.dll): Revit types whose simple names are also WPF names
// (Color and Binding are declared with their members elsewhere).
namespace Autodesk.Revit.DB
{
    public partial class Grid : Element
    {
        internal Grid() { }
    }

    public partial class Panel : FamilyInstance
    {
        internal Panel() { }
    }

    public partial class Point : GeometryObject
    {
        internal Point() { }
    }
}
