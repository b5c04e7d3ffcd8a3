using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal class NodeInfo
    {
        public string Key { get; set; } = "";
        public XYZ Position { get; set; } = XYZ.Zero;
    }
}
