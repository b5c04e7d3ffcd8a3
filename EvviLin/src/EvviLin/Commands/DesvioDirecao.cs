/*
 * Declares a four-valued direction enum with implicit values 0 to 3, in the order Acima, Abaixo,
 * Direita, Esquerda.
 */
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    internal enum DesvioDirecao
    {
        Acima,
        Abaixo,
        Direita,
        Esquerda
    }
}
