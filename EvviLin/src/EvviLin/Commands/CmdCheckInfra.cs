/*
 * Revit command that runs the infrastructure audit and opens its results window. It checks the
 * license, opens a progress window, and hands that window's Atualizar method to
 * ExecutarVerificacoesInfra as the progress callback. It then builds the results window, closes
 * the progress window and shows the results modelessly. Any exception closes the progress window,
 * is reported in a dialog and in message, and ends the command as failed.
 */
using System;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    /// <summary>
    /// Check de Infraestrutura: roda as verificações de eletrodutos do Check Elétrico e mostra o
    /// resultado no mesmo painel, com score e exportação CSV.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdCheckInfra : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // License or trial comes first; without it the command ends as Cancelled before
            // touching the document.
            if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            BelravelCheckInfraLoadingWindow loading = null;

            if (uidoc == null || doc == null)
                return Result.Cancelled;

            try
            {
                // The progress window is owned by Revit's main window handle, or by no window
                // (IntPtr.Zero) when the application is null; it may come back null, which every
                // later call allows for.
                loading = BelravelCheckInfraLoadingWindow.Abrir(
                    commandData.Application != null ? commandData.Application.MainWindowHandle : IntPtr.Zero,
                    "Executando o BELRAVEL Check de Infraestrutura");
                loading?.Atualizar(6.0, "Iniciando o check de infraestrutura...", "Preparando a leitura dos eletrodutos do modelo ativo.");
                // With no progress window the callback is null, and ExecutarVerificacoesInfra then
                // skips its progress reports.
                Action<double, string, string> progresso = loading != null
                    ? new Action<double, string, string>(loading.Atualizar)
                    : null;

                var resultado = CmdCheckEletrico.ExecutarVerificacoesInfra(doc, progresso);
                loading?.Atualizar(96.0, "Consolidando o diagnóstico...", "Organizando as ocorrências de infraestrutura encontradas.");
                Window window = CmdCheckEletrico.CriarJanelaCheckInfra(uidoc, resultado);
                loading?.Atualizar(100.0, "Check concluído", "Abrindo o painel do BELRAVEL Check de Infraestrutura.");
                // Closed and set to null before showing the results, so if Show throws the catch
                // block does not close it a second time.
                loading?.FecharSeguro();
                loading = null;
                // Show is modeless: the command returns Succeeded while the results window stays
                // open.
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The error text goes both to the dialog and to message, which Revit receives with
                // the Failed result.
                loading?.FecharSeguro();
                message = ex.Message;
                TaskDialog.Show(
                    "Erro - BELRAVEL Check de Infraestrutura",
                    "Erro ao executar o check de infraestrutura:\n\n" + ex.Message);
                return Result.Failed;
            }
        }
    }
}
