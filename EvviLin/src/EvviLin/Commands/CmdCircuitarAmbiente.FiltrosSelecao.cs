/*
 * Two Revit selection filters nested in the command limit what the user can pick interactively.
 * One accepts only MEP spaces. The other accepts electrical equipment, or any element whose
 * lowercased name contains a panel-like word. Both reject references, so only whole elements can
 * be chosen.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using Autodesk.Revit.DB;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private class SpaceSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                return elem is Autodesk.Revit.DB.Mechanical.Space;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Returning false blocks picking faces, edges or points, so only whole elements
                // can pass through AllowElement.
                return false;
            }
        }

        private class QdcSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                try
                {
                    // A null element or category is rejected here, before its category id is read.
                    if (elem == null || elem.Category == null) return false;

                    // Prioridade: Category = Electrical Equipment
                    if (BelravelIdInt(elem.Category.Id) == (int)BuiltInCategory.OST_ElectricalEquipment)
                        return true;

                    // Fallback: nome do elemento/tipo parece QDC
                    string n = (elem.Name ?? string.Empty).ToLowerInvariant();
                    // Lowercasing makes the match case-insensitive, so names such as "QDC-01" or
                    // "Painel Geral" pass.
                    return n.Contains("qdc") || n.Contains("quadro") || n.Contains("painel") || n.Contains("panel");
                }
                catch
                {
                    // Any exception while reading the category or the name rejects the element
                    // instead of interrupting the pick.
                    return false;
                }
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                return false;
            }
        }
    }
}
