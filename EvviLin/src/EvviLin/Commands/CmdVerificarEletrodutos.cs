/*
 * Opens a modal conduit-verification window over the active Revit project after a license-or-trial
 * check. The whole run sits inside a module diagnostic session, which the finally block ends on
 * every path. A missing document and any exception are reported in a TaskDialog and returned as
 * Cancelled or Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Interop;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public class CmdVerificarEletrodutos : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The session starts before the license check, so even a cancelled or failed run is
            // ended in the finally block below.
            CmdDiagnosticoRegressao.BelravelModuleDiagnosticSession diagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(
                commandData,
                "VerificarEletrodutos");

            try
            {
                // A failed check returns Cancelled without showing a dialog here.
                if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                try
                {
                    UIApplication uiApp = commandData?.Application;
                    UIDocument uiDoc = uiApp?.ActiveUIDocument;
                    Document doc = uiDoc?.Document;

                    // The null-conditional chain above brings any missing link, such as no open UI
                    // document, to this check.
                    if (doc == null)
                    {
                        TaskDialog.Show(
                            "BELRAVEL Electric Tools - Verificar Eletrodutos",
                            "Nenhum projeto ativo foi encontrado.");

                        return Result.Cancelled;
                    }

                    VerificarEletrodutosWindow window = new VerificarEletrodutosWindow(uiApp, uiDoc, doc);

                    // Setting the owner is best-effort: any failure is swallowed and the window
                    // still opens, just without Revit as its parent.
                    try
                    {
                        IntPtr revitMainHandle = uiApp.MainWindowHandle;

                        if (revitMainHandle != IntPtr.Zero)
                        {
                            new WindowInteropHelper(window).Owner = revitMainHandle;
                        }
                    }
                    catch
                    {
                    }

                    // This call blocks until the user closes the window, and Succeeded is returned
                    // whatever was done in it.
                    window.ShowDialog();

                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // The full exception text goes to Revit's message output, while the dialog
                    // shows only the short message.
                    message = ex.ToString();

                    TaskDialog.Show(
                        "BELRAVEL Electric Tools - Verificar Eletrodutos",
                        "Não foi possível abrir o comando.\n\n" + ex.Message);

                    return Result.Failed;
                }
            }
            finally
            {
                CmdDiagnosticoRegressao.EndModuleDiagnostic(diagnosticSession);
            }
        }
    }
}
