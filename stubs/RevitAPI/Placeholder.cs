// Stand-in for Autodesk's Revit API (RevitAPI.dll and RevitAPIUI.dll): see README.
namespace Autodesk.Revit.DB
{
}
