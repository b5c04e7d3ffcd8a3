/*
 * Tags electrical family instances in the active view, all inside one transaction after a license
 * check, then reports the counts in a dialog. Execute validates the view and calls
 * AnotarElementos. That method collects candidates from the selection or the whole view, skips
 * those already tagged in this view, and places each new tag at the point PontoDoElemento returns.
 * Failed categories are gathered by name in ResultadoAnotacao for the final message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    /// <summary>
    /// Cria tags nos elementos elétricos ainda sem tag da vista ativa, ou da seleção, com os tipos
    /// de tag carregados no projeto para a categoria de cada elemento.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdAnotacaoAutomatica : IExternalCommand
    {
        private const string TITULO = "BELRAVEL Electric Tools - Anotação Automática";

        // Tomadas, interruptores, luminárias, quadros e medidores, e os demais dispositivos tagueáveis.
        private static readonly BuiltInCategory[] CATEGORIAS_ANOTADAS =
        {
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_CommunicationDevices,
            BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_FireAlarmDevices,
            BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_NurseCallDevices,
            BuiltInCategory.OST_TelephoneDevices
        };

        /// <summary>
        /// Accumulates what AnotarElementos did; the sorted, case-insensitive set lists category
        /// names alphabetically in the dialog, with no duplicates that differ only in case.
        /// </summary>
        private class ResultadoAnotacao
        {
            public int Anotados { get; set; }
            public int JaAnotados { get; set; }
            public SortedSet<string> CategoriasSemTipo { get; } = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Runs before the document is read; a refused license ends the command as
                // Cancelled, with no dialog shown here.
                if (!LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                // The null checks chain, so having no open document ends in a null view, which the
                // next test answers with the same message as a template or a schedule.
                Document doc = uidoc != null ? uidoc.Document : null;
                View vista = doc != null ? doc.ActiveView : null;

                if (vista == null || vista.IsTemplate || vista is ViewSchedule)
                {
                    TaskDialog.Show(TITULO, "Abra uma planta ou vista de projeto para anotar os elementos.");
                    return Result.Cancelled;
                }

                ResultadoAnotacao r;

                // All tags go into one transaction; if anything throws before Commit, disposing
                // the uncommitted transaction rolls every tag back and the catch reports the
                // error.
                using (Transaction tx = new Transaction(doc, "BELRAVEL - Anotação Automática"))
                {
                    tx.Start();
                    r = AnotarElementos(doc, vista, uidoc.Selection.GetElementIds());
                    tx.Commit();
                }

                string texto = r.Anotados + " elemento(s) anotado(s) na vista " + vista.Name + ".";

                if (r.JaAnotados > 0)
                    texto += "\n" + r.JaAnotados + " elemento(s) já tinham tag.";

                if (r.CategoriasSemTipo.Count > 0)
                    texto += "\n\nCategorias sem tipo de tag carregado no projeto:\n- " + string.Join("\n- ", r.CategoriasSemTipo);

                TaskDialog.Show(TITULO, texto);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // The exception text goes back to Revit through message, together with Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Anota os elementos elétricos da seleção, ou da vista quando a seleção está vazia.
        /// Precisa de uma transação aberta.
        /// </summary>
        private static ResultadoAnotacao AnotarElementos(Document doc, View vista, ICollection<ElementId> selecao)
        {
            ResultadoAnotacao r = new ResultadoAnotacao();

            // A non-empty selection is searched on its own, not limited to what the view shows;
            // otherwise only elements visible in the active view are considered.
            FilteredElementCollector coletor = selecao != null && selecao.Count > 0
                ? new FilteredElementCollector(doc, selecao)
                : new FilteredElementCollector(doc, vista.Id);

            // Category ids are compared as long values through ObterValorId, so the built-in enum
            // values are cast to long to match.
            HashSet<long> categorias = new HashSet<long>(CATEGORIAS_ANOTADAS.Select(c => (long)c));

            // Only FamilyInstance elements of the listed categories remain; other element classes
            // in those categories and elements with no category are dropped.
            List<Element> candidatos = coletor
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e => e is FamilyInstance && e.Category != null && categorias.Contains(RevitCompatibility.ObterValorId(e.Category.Id)))
                .ToList();

            // Only tags already in this view count, so an element tagged in another view gets
            // tagged again here; null references returned by tags are ignored.
            HashSet<long> jaAnotados = new HashSet<long>(new FilteredElementCollector(doc, vista.Id)
                .OfClass(typeof(IndependentTag))
                .Cast<IndependentTag>()
                .SelectMany(t => t.GetTaggedReferences())
                .Where(x => x != null)
                .Select(x => RevitCompatibility.ObterValorId(x.ElementId)));

            HashSet<string> categoriasComTag = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Element e in candidatos)
            {
                string categoria = e.Category.Name;

                if (jaAnotados.Contains(RevitCompatibility.ObterValorId(e.Id)))
                {
                    r.JaAnotados++;
                    continue;
                }

                // An element with neither a location point nor a bounding box in this view is
                // skipped and counted in neither total.
                XYZ ponto = PontoDoElemento(e, vista);

                if (ponto == null)
                    continue;

                try
                {
                    // No leader is added; TM_ADDBY_CATEGORY uses the tag type loaded for the
                    // element's category.
                    IndependentTag.Create(doc, vista.Id, new Reference(e), false, TagMode.TM_ADDBY_CATEGORY, TagOrientation.Horizontal, ponto);
                    r.Anotados++;
                    categoriasComTag.Add(categoria);
                    // Removing the category cancels an earlier failure in the same category, so a
                    // category is listed only if none of its elements got a tag.
                    r.CategoriasSemTipo.Remove(categoria);
                }
                catch
                {
                    // Sem tipo de tag carregado, o Revit recusa a tag de todos os elementos da categoria;
                    // quando outro elemento dela recebeu tag, só este fica sem tag.
                    if (!categoriasComTag.Contains(categoria))
                        r.CategoriasSemTipo.Add(categoria);
                }
            }

            return r;
        }

        /// <summary>
        /// Uses the insertion point of point-based elements, otherwise the centre of the element's
        /// bounding box in the view; for Min (0,0,0) and Max (2,4,0) that is (1,2,0). Returns null
        /// when neither exists.
        /// </summary>
        private static XYZ PontoDoElemento(Element e, View vista)
        {
            LocationPoint lp = e.Location as LocationPoint;

            if (lp != null)
                return lp.Point;

            BoundingBoxXYZ bb = e.get_BoundingBox(vista);
            return bb != null ? (bb.Min + bb.Max) / 2.0 : null;
        }
    }
}
