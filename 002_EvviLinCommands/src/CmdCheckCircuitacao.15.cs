using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
    }
}
