/*
 * Declares two private option enums for this command, one for a manual route's detour direction
 * and one for a preferred exit side, each with explicit integer values.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Nenhum is zero, so an unassigned field of this type means no detour.
        /// </summary>
        private enum ManualRouteDetourMode
        {
            Nenhum = 0,
            Acima = 1,
            Abaixo = 2
        }

        /// <summary>
        /// Superior is zero, so the default value of this type selects it.
        /// </summary>
        private enum QdcExitPreference
        {
            Superior = 0,
            Inferior = 1,
            Lateral = 2,
            AutomaticoCentral = 3
        }
    }
}
