/*
 * Builds a summary of the conduit and cable catalogs for the open document and shows it in a Revit
 * task dialog. When the user asks, it saves custom copies of manufacturer cable catalogs that have
 * none yet. Execute checks the license, then calls MontarResumoCatalogos to collect the catalogs
 * and pending problems. DescreverResumo renders that summary as text, and the missing list goes to
 * CriarCatalogosAusentes only when the user picks the command link. The ResumoCatalogos object is
 * the only state passed between these steps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    /// <summary>
    /// Configura no mesmo comando os catálogos de eletrodutos (tamanhos do template) e de
    /// cabos (fabricantes, tipos do projeto e catálogos personalizados): valida o que falta,
    /// cria as cópias personalizadas ausentes dos catálogos dos fabricantes e mostra os diâmetros
    /// comerciais padronizados.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdGerarCatalogoEletrodutos : IExternalCommand
    {
        private const string TITULO = "BELRAVEL Electric Tools - Configurar Catálogos";

        /// <summary>
        /// Carries the collected catalogs, the pending messages and the missing custom catalogs
        /// from MontarResumoCatalogos to the dialog text and to the creation step.
        /// </summary>
        private class ResumoCatalogos
        {
            public List<BelravelEletrodutoCatalogoItem> Eletrodutos { get; set; } = new List<BelravelEletrodutoCatalogoItem>();
            public List<BelravelDiametroComercialItem> Diametros { get; set; } = new List<BelravelDiametroComercialItem>();
            public List<BelravelCaboCatalogoItem> Cabos { get; set; } = new List<BelravelCaboCatalogoItem>();
            public List<BelravelCaboCatalogoItem> Personalizados { get; set; } = new List<BelravelCaboCatalogoItem>();
            public List<BelravelCaboCatalogoItem> Ausentes { get; set; } = new List<BelravelCaboCatalogoItem>();
            public List<string> Pendencias { get; set; } = new List<string>();
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                // Without a license or trial the command ends as Cancelled before the document is
                // read.
                if (!LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                // With no active document the command cancels instead of failing.
                Document doc = commandData.Application.ActiveUIDocument != null ? commandData.Application.ActiveUIDocument.Document : null;

                if (doc == null)
                    return Result.Cancelled;

                ResumoCatalogos r = MontarResumoCatalogos(doc);

                TaskDialog dialogo = new TaskDialog(TITULO)
                {
                    MainInstruction = "Catálogos de eletrodutos e de cabos/fiação",
                    MainContent = DescreverResumo(r),
                    CommonButtons = TaskDialogCommonButtons.Close
                };

                // The create link is offered only when something is missing; otherwise the dialog
                // can only be closed, and Show then returns something other than CommandLink1.
                if (r.Ausentes.Count > 0)
                    dialogo.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Criar os catálogos personalizados ausentes (" + r.Ausentes.Count + ")");

                // Closing the dialog is a normal outcome: it returns Succeeded and creates
                // nothing.
                if (dialogo.Show() != TaskDialogResult.CommandLink1)
                    return Result.Succeeded;

                List<string> criados = CriarCatalogosAusentes(r.Ausentes);

                // Reports how many saves succeeded, which can be fewer than the count offered in
                // the link.
                TaskDialog.Show(TITULO, criados.Count + " catálogo(s) personalizado(s) criado(s) em:\n" + BelravelCatalogoCaboPersonalizadoService.PastaCatalogos);
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Pending messages are gathered in a fixed order: no conduit types, then conduit types
        /// with no catalog entry of the same ConduitTypeId, then no template diameters, then
        /// conservative cables tied to a Revit type.
        /// </summary>
        private static ResumoCatalogos MontarResumoCatalogos(Document doc)
        {
            ResumoCatalogos r = new ResumoCatalogos
            {
                Eletrodutos = BelravelCatalogoOcupacaoService.CriarCatalogosEletrodutos(doc),
                Diametros = BelravelCatalogoOcupacaoService.CriarTodosDiametrosDoTemplate(doc),
                Cabos = BelravelCatalogoOcupacaoService.CriarCatalogosCabos(doc),
                Personalizados = BelravelCatalogoCaboPersonalizadoService.CarregarTodos()
            };

            List<ConduitType> tipos = new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<ConduitType>().ToList();

            if (tipos.Count == 0)
                r.Pendencias.Add("Nenhum tipo de eletroduto no projeto.");

            foreach (ConduitType tipo in tipos.Where(t => !r.Eletrodutos.Any(c => c.ConduitTypeId == t.Id)))
                r.Pendencias.Add("O tipo de eletroduto \"" + tipo.Name + "\" não tem tamanhos cadastrados no template.");

            if (r.Diametros.Count == 0)
                r.Pendencias.Add("O template não tem diâmetros comerciais de eletroduto a partir de 20 mm.");

            // Only conservative entries with a valid Revit type id are reported; conservative
            // entries without one are neither reported nor offered for creation, because the
            // missing list requires non-conservative entries.
            foreach (BelravelCaboCatalogoItem cabo in r.Cabos.Where(c => c.Conservador && c.TipoRevitId != null && c.TipoRevitId != ElementId.InvalidElementId))
                r.Pendencias.Add("O tipo de cabo \"" + cabo.Nome + "\" não corresponde a nenhum fabricante cadastrado e usa o modo conservador.");

            // Catálogos dos fabricantes sem cópia personalizada do mesmo fabricante, linha e construção.
            r.Ausentes = r.Cabos
                .Where(c => !c.Conservador && (c.TipoRevitId == null || c.TipoRevitId == ElementId.InvalidElementId))
                .Where(c => !r.Personalizados.Any(p => ChaveCatalogo(p) == ChaveCatalogo(c)))
                .ToList();

            return r;
        }

        /// <summary>
        /// Key that pairs a custom catalog with a manufacturer catalog: normalized manufacturer,
        /// normalized product line, then MP for multi-core or UN otherwise. Multi-core and
        /// single-core catalogs of the same line get different keys, so each needs its own custom
        /// copy.
        /// </summary>
        private static string ChaveCatalogo(BelravelCaboCatalogoItem c)
        {
            return BelravelCatalogoOcupacaoService.NormalizarComparacao(c.Fabricante) + "|" +
                   BelravelCatalogoOcupacaoService.NormalizarComparacao(c.LinhaProduto) + "|" +
                   (c.Multipolar ? "MP" : "UN");
        }

        private static string DescreverResumo(ResumoCatalogos r)
        {
            List<string> linhas = new List<string>();

            linhas.Add("Eletrodutos: " + r.Eletrodutos.Count(c => !c.TodosOsTipos) + " tipo(s) com tamanhos do template.");
            // Invariant formatting with up to two decimals shows 20 as 20 and 25.4 as 25.4,
            // whatever the current culture.
            linhas.Add("Diâmetros comerciais padronizados: " + (r.Diametros.Count > 0 ? string.Join(", ", r.Diametros.Select(d => d.DiametroNominalMm.ToString("0.##", CultureInfo.InvariantCulture))) + " mm" : "nenhum"));
            linhas.Add("Cabos: " + r.Cabos.Count + " catálogo(s) (fabricantes, tipos do projeto e modo conservador).");
            linhas.Add("Catálogos personalizados: " + r.Personalizados.Count + ".");

            if (r.Pendencias.Count > 0)
                linhas.Add("\nPendências:\n- " + string.Join("\n- ", r.Pendencias));
            else
                linhas.Add("\nNenhuma pendência nos catálogos.");

            return string.Join("\n", linhas);
        }

        /// <summary>
        /// Collects what Salvar returns for each item. A null list counts as empty, and an item
        /// whose save throws is skipped, so the remaining items are still attempted.
        /// </summary>
        private static List<string> CriarCatalogosAusentes(List<BelravelCaboCatalogoItem> ausentes)
        {
            List<string> criados = new List<string>();

            foreach (BelravelCaboCatalogoItem item in ausentes ?? new List<BelravelCaboCatalogoItem>())
            {
                try
                {
                    criados.Add(BelravelCatalogoCaboPersonalizadoService.Salvar(item));
                }
                catch
                {
                }
            }

            return criados;
        }
    }
}
