using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
    }
}
