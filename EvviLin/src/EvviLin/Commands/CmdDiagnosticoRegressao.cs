/*
 * Routes this command to CmdCheckInfra.Execute and passes the message by reference so its text
 * comes back to the caller; the module diagnostic helpers do nothing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace EvviLin.Commands
{
    /// <summary>
    /// Executa o Check de Infraestrutura. As sessões de diagnóstico por módulo
    /// não capturam nada.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdDiagnosticoRegressao : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            return new CmdCheckInfra().Execute(commandData, ref message, elements);
        }

        /// <summary>
        /// This always returns null, so callers must accept a null session, and EndModuleDiagnostic
        /// ignores whatever it receives.
        /// </summary>
        internal static BelravelModuleDiagnosticSession BeginModuleDiagnostic(ExternalCommandData commandData, string module) => null;
        internal static void EndModuleDiagnostic(BelravelModuleDiagnosticSession session) { }

        internal sealed class BelravelModuleDiagnosticSession
        {
        }
    }
}
