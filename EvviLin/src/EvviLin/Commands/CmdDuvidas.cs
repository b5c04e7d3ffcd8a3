using System;
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    /// <summary>
    /// Abre os canais de suporte do BELRAVEL Electric Tools. Fica fora da licença para que a
    /// ajuda esteja sempre disponível.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdDuvidas : IExternalCommand
    {
        private const string Titulo = "BELRAVEL Electric Tools - Dúvidas?";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Enter picks the first link, so the default action opens the video channel instead of
            // closing the dialog.
            TaskDialog dialogo = new TaskDialog(Titulo)
            {
                MainInstruction = "Canais de suporte do BELRAVEL Electric Tools",
                MainContent = "Ativação, compra e período de teste ficam no botão Ativar / Comprar.",
                CommonButtons = TaskDialogCommonButtons.Close,
                DefaultButton = TaskDialogResult.CommandLink1
            };
            dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "YouTube: vídeos com o uso de cada ferramenta");
            dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Dúvidas frequentes: respostas às perguntas mais comuns");
            dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Atendimento: fale com o suporte do BELRAVEL Electric Tools");

            // Close or dismissing the dialog matches none of the links below, so nothing is
            // opened.
            TaskDialogResult escolha = dialogo.Show();
            if (escolha == TaskDialogResult.CommandLink1)
                AbrirCanal("YouTubeUrl", "do YouTube");
            else if (escolha == TaskDialogResult.CommandLink2)
                AbrirCanal("FaqUrl", "das dúvidas frequentes");
            else if (escolha == TaskDialogResult.CommandLink3)
                AbrirCanal("SupportUrl", "do atendimento");

            // Always Succeeded: problems opening a channel are shown to the user instead of
            // failing the command.
            return Result.Succeeded;
        }

        private static void AbrirCanal(string chave, string nome)
        {
            string endereco = LicenseManager.ObterEnderecoConfigurado(chave);

            // A blank address tells the user where to set it instead of starting a process with no
            // target.
            if (string.IsNullOrWhiteSpace(endereco))
            {
                TaskDialog.Show(
                    Titulo,
                    "O endereço " + nome + " não está configurado neste computador. Informe-o em \"" + chave + "\" no arquivo " +
                    RemoteLicenseClientOptions.GetConfigPath() + " ou entre em contato com o suporte do BELRAVEL Electric Tools.");
                return;
            }

            try
            {
                // Shell execution opens the address in its default handler instead of running it
                // as a program.
                Process.Start(new ProcessStartInfo(endereco) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                TaskDialog.Show(Titulo, "Não foi possível abrir o endereço " + nome + ": " + ex.Message);
            }
        }
    }
}
