/*
 * Copies a conductor line count from cable tray runs into the tags that annotate them, either for
 * every such tag in the active view or only for the selected ones. Execute checks the licence and
 * then always runs the whole-view action, while ExecutarAcaoIntegrada also accepts the selection
 * action. It resolves the active document and view, optionally takes the current selection, calls
 * SincronizarTagsEletrocalhas and reports the counts. The sync first pairs each tag in the view
 * with the tray or tray fitting it references. It then writes the integer parameter in one
 * transaction, touching only tags whose value differs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    /// <summary>
    /// Sincroniza as tags de eletrocalhas, leitos e perfilados: lê BELRAVEL_Linhas_Condutores_Tag
    /// no trecho identificado pela tag e grava o mesmo valor na instância da tag, para que a
    /// fórmula BELRAVEL_Altura_tag ajuste a altura da tag completa.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdTagsEletrocalhas : IExternalCommand
    {
        internal const string ACAO_VISTA = "VISTA";
        internal const string ACAO_SELECAO = "SELECAO";
        /// <summary>
        /// The same parameter name is looked up on both the tray element (source) and the tag
        /// instance (destination).
        /// </summary>
        internal const string PARAMETRO_LINHAS = "BELRAVEL_Linhas_Condutores_Tag";
        private const string TITULO = "BELRAVEL Electric Tools - Tags de Eletrocalhas";

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Without a licence or trial the command stops before reading the document.
            if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                return Result.Cancelled;

            // The standalone command always runs the whole-view action.
            return ExecutarAcaoIntegrada(commandData, ref message, elements, ACAO_VISTA);
        }

        /// <summary>
        /// Ação escolhida na Fiação Automática: ACAO_VISTA sincroniza todas as tags de eletrocalha
        /// da vista ativa; ACAO_SELECAO só as selecionadas ou as dos trechos selecionados.
        /// </summary>
        internal Result ExecutarAcaoIntegrada(ExternalCommandData commandData, ref string message, ElementSet elements, string acao)
        {
            try
            {
                UIDocument uidoc = commandData?.Application?.ActiveUIDocument;
                Document doc = uidoc?.Document;
                View view = doc?.ActiveView;
                if (uidoc == null || doc == null || view == null)
                    return Result.Cancelled;

                ICollection<ElementId> selecao = null;
                // Compared without case; any other value, including null, leaves selecao null and
                // processes the whole view.
                if (string.Equals(acao, ACAO_SELECAO, StringComparison.OrdinalIgnoreCase))
                {
                    selecao = uidoc.Selection.GetElementIds();
                    // An empty selection stops here, before any collection or transaction.
                    if (selecao == null || selecao.Count == 0)
                    {
                        TaskDialog.Show(TITULO, "Selecione as tags ou os trechos de eletrocalha, leito ou perfilado antes de sincronizar.");
                        return Result.Cancelled;
                    }
                }

                int encontradas;
                // encontradas counts matched tags even when none needed a change, so it can exceed
                // the returned count.
                int atualizadas = SincronizarTagsEletrocalhas(doc, view, selecao, out encontradas);
                if (encontradas == 0)
                {
                    TaskDialog.Show(TITULO, "Nenhuma tag de eletrocalha, leito ou perfilado foi encontrada na vista.");
                    return Result.Cancelled;
                }

                TaskDialog.Show(TITULO,
                    "Tags de eletrocalha encontradas: " + encontradas.ToString(CultureInfo.InvariantCulture) +
                    "\nTags atualizadas: " + atualizadas.ToString(CultureInfo.InvariantCulture));
                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Other errors are passed back to Revit through the ref message together with
                // Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Grava, em cada tag de eletrocalha da vista, o BELRAVEL_Linhas_Condutores_Tag do trecho
        /// que ela identifica. Devolve quantas tags mudaram de valor.
        /// </summary>
        internal static int SincronizarTagsEletrocalhas(Document doc, View view, ICollection<ElementId> selecao, out int tagsEncontradas)
        {
            tagsEncontradas = 0;
            if (doc == null || view == null) return 0;

            // A null selection means no filter; otherwise a HashSet gives constant-time lookups
            // for both tag and tray ids.
            HashSet<ElementId> selecionados = selecao != null ? new HashSet<ElementId>(selecao) : null;
            var pares = new List<Tuple<IndependentTag, Element>>();
            // The collector is scoped to the view id, so only tags in that view are considered.
            foreach (IndependentTag tag in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(IndependentTag))
                .WhereElementIsNotElementType()
                .Cast<IndependentTag>())
            {
                Element trecho = ObterTrechoDaTag(doc, tag);
                if (trecho == null) continue;
                // A tag passes if either the tag itself or its tray is selected, so selecting one
                // tray picks up every tag on it in the view.
                if (selecionados != null && !selecionados.Contains(tag.Id) && !selecionados.Contains(trecho.Id)) continue;
                pares.Add(Tuple.Create(tag, trecho));
            }

            tagsEncontradas = pares.Count;
            // No transaction is opened when nothing matched.
            if (pares.Count == 0) return 0;

            int atualizadas = 0;
            using (Transaction t = new Transaction(doc, "BELRAVEL - Sincronizar tags de eletrocalhas"))
            {
                t.Start();
                foreach (var par in pares)
                {
                    try
                    {
                        Parameter origem = par.Item2.LookupParameter(PARAMETRO_LINHAS);
                        Parameter destino = par.Item1.LookupParameter(PARAMETRO_LINHAS);
                        // Pairs where either side lacks the parameter, or the tag's copy is
                        // read-only, are skipped silently.
                        if (origem == null || destino == null || destino.IsReadOnly) continue;

                        // A source with no value is written as 0.
                        int linhas = origem.HasValue ? origem.AsInteger() : 0;
                        // Unchanged values are skipped so they don't count: tray 4 and tag 4 is
                        // skipped, while tray 4 and tag 3 sets the tag to 4 and adds one.
                        if (destino.HasValue && destino.AsInteger() == linhas) continue;
                        if (destino.Set(linhas)) atualizadas++;
                    }
                    catch { }
                }
                // All changes are committed together in one transaction.
                t.Commit();
            }
            return atualizadas;
        }

        /// <summary>
        /// Returns the first tagged reference whose element is a cable tray or fitting; any
        /// exception while reading references yields null, which makes the caller skip the tag.
        /// </summary>
        private static Element ObterTrechoDaTag(Document doc, IndependentTag tag)
        {
            try
            {
                foreach (Reference referencia in tag.GetTaggedReferences())
                {
                    Element elemento = referencia != null ? doc.GetElement(referencia.ElementId) : null;
                    if (EhEletrocalha(elemento)) return elemento;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Only the Cable Tray and Cable Tray Fitting categories qualify; a null element or an
        /// element without a category returns false.
        /// </summary>
        private static bool EhEletrocalha(Element elemento)
        {
            if (elemento == null || elemento.Category == null) return false;
            ElementId categoria = elemento.Category.Id;
            return categoria == new ElementId(BuiltInCategory.OST_CableTray) ||
                   categoria == new ElementId(BuiltInCategory.OST_CableTrayFitting);
        }
    }
}
