using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    /// <summary>
    /// Mostra os canais de suporte do BELRAVEL Electric Tools. Fica fora da licença para que a
    /// ajuda esteja sempre disponível.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdDuvidas : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            TaskDialog dialogo = new TaskDialog("BELRAVEL Electric Tools - Dúvidas?")
            {
                MainInstruction = "Canais de suporte do BELRAVEL Electric Tools",
                MainContent =
                    "• YouTube: vídeos com o uso de cada ferramenta.\n" +
                    "• Dúvidas frequentes: respostas às perguntas mais comuns.\n" +
                    "• Atendimento: fale com o suporte do BELRAVEL Electric Tools.\n\n" +
                    "Ativação, compra e período de teste ficam no botão Ativar / Comprar.",
                CommonButtons = TaskDialogCommonButtons.Close
            };

            dialogo.Show();
            return Result.Succeeded;
        }
    }
}
