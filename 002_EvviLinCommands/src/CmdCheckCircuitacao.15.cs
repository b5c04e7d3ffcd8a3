using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
    }
}
