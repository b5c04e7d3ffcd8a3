/*
 * Revit external command that opens the license activation dialog and, once it returns, always
 * reports Succeeded.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdLicenca : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            LicenseManager.ShowActivationDialog();
            return Result.Succeeded;
        }
    }
}
