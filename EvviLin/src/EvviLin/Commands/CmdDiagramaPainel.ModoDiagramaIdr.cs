/*
 * Defines the three Idr diagram modes of the panel diagram command, numbered 0, 1 and 2.
 */
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        private enum IdrDiagramMode
        {
            IndividualPorCircuito = 0,
            ConjuntoCompartilhado = 1,
            MultiplosConjuntos = 2
        }
    }
}
