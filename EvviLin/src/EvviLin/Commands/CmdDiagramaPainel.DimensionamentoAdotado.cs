/*
 * Reads the tab-separated records that the Dimensionamento step stores in extensible storage on
 * circuits and folds them into the diagram's CircuitData: the adopted breaker and cable section,
 * IDR settings and breaker interrupting capacity. Each record is accepted only when its first
 * field matches the expected marker and it has enough fields. LerRegistroBelravel is the shared
 * reader, and NumeroInvariante turns a missing or unparseable field into 0, which the Aplicar
 * methods treat as keeping the current value. The per-circuit IDR fields then drive
 * BuildIdrOptionsFromDimensionamento, which chooses how IDR devices are drawn. The same code
 * builds the pre-generation report for one panel and lists batch panels whose drafting view
 * already holds a drawing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        // ------------------------------------------------------------
        // Leitura direta do que o Dimensionamento gravou (FASE 2E.1)
        // ------------------------------------------------------------

        /// <summary>
        /// Campos separados por tabulação gravados pelo Dimensionamento no circuito: o texto cru,
        /// ou null quando não há esquema, registro ou marcador aceito.
        /// </summary>
        private static string[] LerRegistroBelravel(Element elemento, Guid schemaGuid, string fieldName)
        {
            // Any exception in the storage lookup, including one thrown by the Revit API, becomes
            // null, the same result as a missing record, so callers only have to test for null.
            try
            {
                if (elemento == null)
                    return null;

                // Lookup yields null when no schema with this GUID is available, and GetField is
                // only called on a schema that was found.
                Schema schema = Schema.Lookup(schemaGuid);
                Field field = schema != null ? schema.GetField(fieldName) : null;
                if (schema == null || field == null)
                    return null;

                Entity entity = elemento.GetEntity(schema);
                // An element with no data stored under this schema gives an invalid entity rather
                // than null.
                if (!entity.IsValid())
                    return null;

                string raw = entity.Get<string>(field);
                // Split keeps empty fields, so positions stay fixed: the text A, tab, tab, 3 gives
                // three parts with an empty middle one, and indexes such as 7 or 15 keep their
                // meaning.
                return string.IsNullOrWhiteSpace(raw) ? null : raw.Split('\t');
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns 0 when the array is null, is too short for the index, or the text is not a
        /// number in invariant culture (dot decimal separator), so a stored 0 and a missing field
        /// look the same to callers.
        /// </summary>
        private static double NumeroInvariante(string[] partes, int indice)
        {
            double valor;
            return partes != null && partes.Length > indice &&
                   double.TryParse(partes[indice], NumberStyles.Float, CultureInfo.InvariantCulture, out valor)
                ? valor
                : 0.0;
        }

        /// <summary>
        /// Disjuntor (campo 7) e seção (campo 8) adotados no registro BELRAVEL_CABO_V1.
        /// </summary>
        private static BelravelDimensionamentoAdotado LerDimensionamentoAdotado(Element circuito)
        {
            string[] partes = LerRegistroBelravel(circuito, BELRAVEL_DIMENSIONAMENTO_SCHEMA_GUID, BELRAVEL_DIMENSIONAMENTO_FIELD);
            // Only four fields are required even though fields 7 and 8 are read; a shorter record
            // yields 0 for both, which AplicarDimensionamentoAdotado ignores. The marker
            // comparison ignores case.
            if (partes == null || partes.Length < 4 ||
                !string.Equals(partes[0], BELRAVEL_DIMENSIONAMENTO_META, StringComparison.OrdinalIgnoreCase))
                return null;

            return new BelravelDimensionamentoAdotado
            {
                DisjuntorA = NumeroInvariante(partes, 7),
                SecaoMm2 = NumeroInvariante(partes, 8)
            };
        }

        /// <summary>
        /// The pt-BR culture gives a comma separator, and 0.## keeps at most two decimals and drops
        /// trailing zeros, so 1.5 becomes 1,5 and 16.0 becomes 16.
        /// </summary>
        private static string FormatarSecaoDimensionamento(double secaoMm2)
        {
            // Mesmo formato das seções do diagrama: "2,5", "10".
            return secaoMm2.ToString("0.##", new CultureInfo("pt-BR"));
        }

        /// <summary>
        /// O circuito de outro equipamento que tem este painel entre os seus elementos.
        /// </summary>
        private static ElectricalSystem EncontrarCircuitoAlimentadorDoPainel(Document doc, Element painel)
        {
            if (doc == null || painel == null)
                return null;

            // Scans every electrical system in the document and returns the first match in
            // collector order, so a panel listed by several systems yields only one of them.
            foreach (ElectricalSystem sys in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
            {
                // A system whose properties cannot be read is skipped, and the scan goes on to the
                // next one.
                try
                {
                    // A system whose base equipment is this panel is one of the panel's own
                    // outgoing circuits, not its feeder, so it is skipped before its members are
                    // checked.
                    Element baseEq = GetPropertyValue(sys, "BaseEquipment") as Element;
                    if (baseEq != null && baseEq.Id == painel.Id)
                        continue;

                    var elements = GetPropertyValue(sys, "Elements") as System.Collections.IEnumerable;
                    if (elements == null)
                        continue;

                    // Members are compared by element id, so the panel is found as a load on
                    // another equipment's circuit.
                    foreach (object obj in elements)
                    {
                        Element child = obj as Element;
                        if (child != null && child.Id == painel.Id)
                            return sys;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Registro BELRAVEL_IDR_V1 do circuito (mesmos campos que o Dimensionamento grava). Sem
        /// registro, o circuito fica com IdrConfigurado = false.
        /// </summary>
        private static void LerProtecaoIdrDimensionada(ElectricalSystem es, CircuitData cd)
        {
            if (cd == null)
                return;

            string[] partes = LerRegistroBelravel(es, BELRAVEL_IDR_SCHEMA_GUID, BELRAVEL_IDR_FIELD);
            // Fields 1 to 8 are indexed directly below, so at least nine parts are required; with
            // fewer parts or another marker, every IDR value on the CircuitData is left untouched.
            if (partes == null || partes.Length < 9 ||
                !string.Equals(partes[0], BELRAVEL_IDR_META, StringComparison.OrdinalIgnoreCase))
                return;

            int inteiro;
            // The flags are true only for the exact text 1; any other value, including a blank,
            // reads as false.
            cd.IdrConfigurado = partes[1] == "1";
            cd.UsaIdr = partes[2] == "1";
            cd.ModoIdr = (partes[3] ?? string.Empty).Trim();
            // An unparseable group becomes 0, which BuildIdrOptionsFromDimensionamento later
            // treats as group 1.
            cd.GrupoIdr = int.TryParse(partes[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out inteiro) ? inteiro : 0;
            cd.CorrenteIdrA = NumeroInvariante(partes, 5);
            // A zero, negative or unparseable sensitivity also falls back to 30.
            double sensibilidade = NumeroInvariante(partes, 6);
            // Sensibilidade ausente vale 30 mA, como no Dimensionamento.
            cd.SensibilidadeIdrMa = sensibilidade > 0 ? sensibilidade : 30.0;
            cd.TipoIdr = (partes[7] ?? string.Empty).Trim();
            // The pole count is 0 when the field is not an integer.
            cd.PolosIdr = int.TryParse(partes[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out inteiro) ? inteiro : 0;
        }

        /// <summary>
        /// O disjuntor e a seção adotados no Dimensionamento prevalecem sobre os parâmetros e tabelas.
        /// </summary>
        private static void AplicarDimensionamentoAdotado(CircuitData cd)
        {
            if (cd == null)
                return;

            // The record is read from cd.System, so the CircuitData must already hold its
            // electrical system.
            BelravelDimensionamentoAdotado dim = LerDimensionamentoAdotado(cd.System);
            if (dim == null)
                return;

            // The 1e-4 threshold screens out the 0 that NumeroInvariante returns for missing
            // fields, so a record without an adopted breaker keeps the label already set. The new
            // label wraps the formatted current in a fixed C prefix and a fixed 3 kA suffix.
            if (dim.DisjuntorA > 1e-4)
                cd.Breaker = "C " + FormatNumber(dim.DisjuntorA, 0, " A") + " - 3 kA";

            // The same rule applies to the section: 2.5 becomes the cable text 2,5, while 0 keeps
            // the current cable text.
            if (dim.SecaoMm2 > 1e-4)
                cd.Cable = FormatarSecaoDimensionamento(dim.SecaoMm2);
        }

        /// <summary>
        /// Capacidade de interrupção (campo 15) do registro de curto-circuito V2 a V5.
        /// </summary>
        private static void AplicarProtecaoCurtoDimensionada(CircuitData cd)
        {
            if (cd == null)
                return;

            string[] partes = LerRegistroBelravel(cd.System, BELRAVEL_CURTO_CIRCUITO_SCHEMA_GUID, BELRAVEL_CURTO_CIRCUITO_FIELD);
            if (partes == null)
                return;

            // Split always yields at least one part, so field 0 exists whenever partes is not
            // null.
            string meta = partes[0];
            // Each version has its own minimum count, and all four share field 15, so the smallest
            // accepted count is 16. Example: a V3 marker with 17 fields is rejected, while a V2
            // marker with 16 fields is accepted.
            bool aceito =
                (partes.Length >= 34 && string.Equals(meta, BELRAVEL_CURTO_CIRCUITO_META_V5, StringComparison.OrdinalIgnoreCase)) ||
                (partes.Length >= 32 && string.Equals(meta, BELRAVEL_CURTO_CIRCUITO_META_V4, StringComparison.OrdinalIgnoreCase)) ||
                (partes.Length >= 18 && string.Equals(meta, BELRAVEL_CURTO_CIRCUITO_META_V3, StringComparison.OrdinalIgnoreCase)) ||
                (partes.Length >= 16 && string.Equals(meta, BELRAVEL_CURTO_CIRCUITO_META_V2, StringComparison.OrdinalIgnoreCase));
            if (!aceito)
                return;

            double icn = NumeroInvariante(partes, 15);
            // A value of 0 or an unparseable value keeps the interrupting capacity already set on
            // the circuit.
            if (icn > 0)
                cd.CapacidadeInterrupcaoDisjuntorKa = icn;
        }

        /// <summary>
        /// Modo do desenho dos IDR a partir do que o Dimensionamento gravou: sem circuito em IDR
        /// compartilhado, cada circuito com IDR leva o seu; todos num só grupo compartilhado formam
        /// um conjunto; grupos diferentes (ou mistura com IDR individual) formam vários conjuntos.
        /// </summary>
        private static IdrDiagramOptions BuildIdrOptionsFromDimensionamento(List<CircuitData> circuits)
        {
            // Only circuits accepted by CircuitNeedsDr30mA count; a null list behaves as empty and
            // ends in individual mode.
            List<CircuitData> comIdr = (circuits ?? new List<CircuitData>()).Where(CircuitNeedsDr30mA).ToList();
            List<CircuitData> compartilhados = comIdr
                .Where(c => string.Equals(c.ModoIdr, "Compartilhado", StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (compartilhados.Count == 0)
                return new IdrDiagramOptions { Mode = IdrDiagramMode.IndividualPorCircuito };

            // Grupo 0 ou negativo conta como grupo 1, como no Dimensionamento.
            Dictionary<string, int> grupos = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Keys are circuit numbers compared ignoring case, and a repeated number overwrites
            // the earlier group, so the last one wins.
            foreach (CircuitData c in compartilhados)
                grupos[SafeText(c.CircuitNumber)] = Math.Max(1, c.GrupoIdr);

            // Example: circuits 1 and 2 shared with groups 0 and 1 both map to group 1, but if
            // circuit 3 has an individual IDR the counts differ (2 against 3) and the mode is
            // MultiplosConjuntos; without circuit 3 the mode would be ConjuntoCompartilhado.
            bool umConjunto = grupos.Values.Distinct().Count() == 1 && compartilhados.Count == comIdr.Count;
            return new IdrDiagramOptions
            {
                Mode = umConjunto ? IdrDiagramMode.ConjuntoCompartilhado : IdrDiagramMode.MultiplosConjuntos,
                GrupoPorCircuito = grupos
            };
        }

        // ------------------------------------------------------------
        // Verificação prévia e lote
        // ------------------------------------------------------------
        private static PreflightReport BuildPreflightReport(Document doc, Element panel, List<CircuitData> circuits)
        {
            // Builds what the confirmation window shows, with Pendencias and Avisos kept as
            // separate lists for FormatarPreflight. Null circuits are dropped before counting.
            List<CircuitData> lista = (circuits ?? new List<CircuitData>()).Where(c => c != null).ToList();
            string panelName = GetPanelName(panel);
            // A blank name falls back to PAINEL, the same fallback
            // ColetarUnifilaresExistentesDoLote uses, so both derive the same view name.
            if (string.IsNullOrWhiteSpace(panelName))
                panelName = "PAINEL";

            PreflightReport report = new PreflightReport
            {
                PanelName = panelName,
                ViewName = BuildSafeDraftingViewName(panelName),
                CircuitCount = lista.Count,
                ReservaCount = LerReservasPainel(panel).Count
            };
            // ViewExists only records whether a drafting view with this name exists; it does not
            // check whether the view has elements.
            report.ViewExists = FindExistingDraftingViewByName(doc, report.ViewName) != null;

            if (lista.Count == 0 && report.ReservaCount == 0)
                report.Pendencias.Add("Nenhum circuito ou reserva encontrado no painel.");

            // Alimentadores de outro painel e o medidor de entrada não exigem IDR gravado.
            if (!IsMeterEntrancePanel(panel))
            {
                // Repeated circuit numbers are listed once, compared ignoring case.
                string[] semIdr = lista
                    .Where(c => !c.IdrConfigurado && FindDownstreamPanelFromCircuitData(doc, c) == null)
                    .Select(c => SafeText(c.CircuitNumber))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                if (semIdr.Length > 0)
                    report.Pendencias.Add("Circuitos sem IDR gravado pelo Dimensionamento: " + string.Join(", ", semIdr));
            }

            // Unlike the IDR list, this list is not de-duplicated, and circuits without a breaker
            // go to Avisos rather than Pendencias.
            string[] semDisjuntor = lista
                .Where(c => !HasUsefulBreakerLabel(c.Breaker))
                .Select(c => SafeText(c.CircuitNumber))
                .ToArray();
            if (semDisjuntor.Length > 0)
                report.Avisos.Add("Circuitos sem disjuntor definido: " + string.Join(", ", semDisjuntor));

            // Fiação e DPS do medidor são opcionais no desenho; as demais famílias são exigidas.
            string[][] familias =
            {
                new[] { FAMILY_DI_NAME, FAMILY_DI_FILE_NAME, "1" },
                new[] { FAMILY_ENTRY_NAME, FAMILY_ENTRY_FILE_NAME, "1" },
                new[] { FAMILY_QDC_HEAD_NAME, FAMILY_QDC_HEAD_FILE_NAME, "1" },
                new[] { FAMILY_IDR_NAME, FAMILY_IDR_FILE_NAME, "1" },
                new[] { FAMILY_IDR_PRINCIPAL_NAME, FAMILY_IDR_PRINCIPAL_FILE_NAME, "1" },
                new[] { FAMILY_WIRE_NAME, FAMILY_WIRE_FILE_NAME, "0" },
                new[] { FAMILY_MED_DPS_NAME, FAMILY_MED_DPS_FILE_NAME, "0" }
            };

            // Each row holds a display name, a file name and a required flag of 1 or 0. A family
            // already loaded in the project is skipped; otherwise the file on disk decides. A
            // present file gives a warning that it will be loaded, and an absent one gives a
            // pending item when required and a warning when optional. With doc null, every family
            // is checked on disk.
            foreach (string[] familia in familias)
            {
                if (doc != null && FindFamilySymbols(doc, familia[0]).Count > 0)
                    continue;

                string caminho = GetFamilyDiagramPath(familia[1]);
                if (File.Exists(caminho))
                    report.Avisos.Add("Família '" + familia[0] + "' será carregada de: " + caminho);
                else if (familia[2] == "1")
                    report.Pendencias.Add("Família '" + familia[0] + "' não está no projeto nem em: " + caminho);
                else
                    report.Avisos.Add("Família '" + familia[0] + "' não está no projeto nem em: " + caminho);
            }

            return report;
        }

        /// <summary>
        /// Painéis do lote cuja vista UNIFILAR_* já existe com elementos desenhados.
        /// </summary>
        private static List<BelravelBatchExistingUnifilarItem> ColetarUnifilaresExistentesDoLote(Document doc, List<Element> panels)
        {
            List<BelravelBatchExistingUnifilarItem> itens = new List<BelravelBatchExistingUnifilarItem>();
            foreach (Element panel in panels ?? new List<Element>())
            {
                if (panel == null)
                    continue;

                // This uses the same name fallback and view-name builder as BuildPreflightReport,
                // so both refer to the same view.
                string panelName = GetPanelName(panel);
                if (string.IsNullOrWhiteSpace(panelName))
                    panelName = "PAINEL";

                string viewName = BuildSafeDraftingViewName(panelName);
                ViewDrafting existing = FindExistingDraftingViewByName(doc, viewName);
                // An existing view with no drawn elements is left out and is not offered for
                // overwrite.
                if (existing == null || !DraftingViewHasElements(doc, existing))
                    continue;

                // PanelId is the integer form of the element id, which
                // ShowBatchAtualizarUnifilaresWindow puts in each checkbox Tag and returns in its
                // set.
                itens.Add(new BelravelBatchExistingUnifilarItem
                {
                    PanelId = BelravelIdInt(panel.Id),
                    PanelName = panelName,
                    ViewName = viewName
                });
            }

            return itens;
        }
    }
}
