/*
 * Reads and writes wiring records stored as tab-separated lines in one extensible storage string
 * field on route elements. LerFiacaoDaRota gathers a circuit's REG3 lines from the elements of a
 * route, keeps FINAL records over PRELIMINAR ones and reduces them to one entry per conductor
 * name. AplicarFiacaoDaRotaAoCircuito then copies that result into CircuitTechnicalData, sorting
 * conductors into phase, neutral and ground, and for FINAL data sums cable area from resolved
 * diameters. Separately, a graph path is turned into normalized spans on each cable tray, and
 * overlapping spans are merged. Those spans are written back as TRAYSEG lines for one electrical
 * system, followed by a recalculation of that tray's segmented data.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        /// <summary>
        /// Returns an empty FiacaoRotaData when inputs are null, the schema is not registered, or
        /// no line matches; it never creates the schema, so reading has no side effects on the
        /// document.
        /// </summary>
        private static FiacaoRotaData LerFiacaoDaRota(IEnumerable<Element> elementos, CircuitTechnicalData d)
        {
            FiacaoRotaData resultado = new FiacaoRotaData();
            if (elementos == null || d == null) return resultado;

            List<FiacaoCondutorRota> itens = new List<FiacaoCondutorRota>();
            string circ = NormalizarCircuitoBaseLocal(d.CircuitNumber);
            Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
            Field field = schema != null ? schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD) : null;
            if (schema == null || field == null) return resultado;

            // Each element is handled inside its own try block, so a failing element only drops
            // its own lines and the loop continues with the next one.
            foreach (Element e in elementos.Where(x => x != null))
            {
                try
                {
                    Entity ent = e.GetEntity(schema);
                    if (!ent.IsValid()) continue;
                    string raw = ent.Get<string>(field);
                    if (string.IsNullOrWhiteSpace(raw)) continue;

                    foreach (string linha in SepararLinhas(raw))
                    {
                        // Field layout used here: 0 tag, 1 circuit, 2 conductor, 3 section, 4
                        // quantity, 5 panel id, 7 state; lines with fewer than 8 fields are
                        // ignored.
                        string[] p = linha.Split('\t');
                        if (p.Length < 8) continue;
                        if (!string.Equals(p[0], "REG3", StringComparison.OrdinalIgnoreCase)) continue;
                        if (!string.Equals(NormalizarCircuitoBaseLocal(p[1]), circ, StringComparison.OrdinalIgnoreCase)) continue;

                        long painelId = -1;
                        // A failed parse leaves painelId at 0, so a record with no readable panel
                        // id is still accepted; the panel filter only rejects when both ids are
                        // positive and differ.
                        long.TryParse(Safe(p[5]), NumberStyles.Integer, CultureInfo.InvariantCulture, out painelId);
                        if (d.PanelElementId > 0 && painelId > 0 && painelId != d.PanelElementId) continue;

                        double secao = ExtrairPrimeiroNumero(Safe(p[3]));
                        int quantidade = 0;
                        int.TryParse(Safe(p[4]), NumberStyles.Integer, CultureInfo.InvariantCulture, out quantidade);
                        // Zero, negative or unparsable quantities drop the line, so every kept
                        // item has Quantidade of at least 1.
                        if (quantidade <= 0) continue;

                        string estado = Safe(p[7]).Trim().ToUpperInvariant();
                        if (estado != "FINAL" && estado != "PRELIMINAR") continue;

                        itens.Add(new FiacaoCondutorRota
                        {
                            Condutor = Safe(p[2]).Trim(),
                            SecaoMm2 = secao,
                            Quantidade = quantidade,
                            Estado = estado,
                            ElementId = IdLong(e.Id)
                        });
                    }
                }
                catch { }
            }

            if (itens.Count == 0) return resultado;

            // One FINAL record anywhere on the route discards all PRELIMINAR ones; for example,
            // two PRELIMINAR trays and one FINAL tray yield only the FINAL tray's conductors.
            string estadoEscolhido = itens.Any(x => x.Estado == "FINAL") ? "FINAL" : "PRELIMINAR";
            List<FiacaoCondutorRota> filtrados = itens.Where(x => x.Estado == estadoEscolhido).ToList();

            // Grouping uses the normalized name, so spellings that normalize to the same text are
            // combined into one conductor.
            resultado.Condutores = filtrados
                .GroupBy(x => NormalizarTexto(x.Condutor), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    // The entry with the largest section, then the largest quantity, supplies the
                    // name and ElementId. Section and quantity are maximized independently, so
                    // FASE 10 mm² x1 plus FASE 6 mm² x3 becomes FASE 10 mm² x3.
                    FiacaoCondutorRota principal = g
                        .OrderByDescending(x => x.SecaoMm2)
                        .ThenByDescending(x => x.Quantidade)
                        .First();

                    return new FiacaoCondutorRota
                    {
                        Condutor = principal.Condutor,
                        SecaoMm2 = g.Max(x => x.SecaoMm2),
                        Quantidade = g.Max(x => x.Quantidade),
                        Estado = estadoEscolhido,
                        ElementId = principal.ElementId
                    };
                })
                .ToList();

            resultado.Found = resultado.Condutores.Count > 0;
            resultado.Estado = estadoEscolhido;
            // Counts distinct positive element ids among records in the chosen state; an element
            // with several matching lines counts once.
            resultado.ElementosComRegistro = filtrados
                .Select(x => x.ElementId)
                .Where(x => x > 0)
                .Distinct()
                .Count();

            return resultado;
        }

        /// <summary>
        /// Mutates d in place; it does nothing unless fiacao.Found is true.
        /// </summary>
        private static void AplicarFiacaoDaRotaAoCircuito(Document doc, CircuitTechnicalData d, FiacaoRotaData fiacao)
        {
            if (d == null || fiacao == null || !fiacao.Found) return;

            d.FiacaoState = fiacao.Estado;
            // Produces text such as "REG3 FINAL em 3 trecho(s)", built from the state and the
            // element count.
            d.FiacaoSource = "REG3 " + fiacao.Estado + " em " + fiacao.ElementosComRegistro.ToString(CultureInfo.InvariantCulture) + " trecho(s)";
            d.State = fiacao.Estado;

            // The three classifiers are independent: a name can land in more than one list, and a
            // name matching none is not used for phase, neutral or ground data.
            List<FiacaoCondutorRota> fases = fiacao.Condutores.Where(x => EhCondutorFaseRota(x.Condutor)).ToList();
            List<FiacaoCondutorRota> neutros = fiacao.Condutores.Where(x => EhCondutorNeutroRota(x.Condutor)).ToList();
            List<FiacaoCondutorRota> terras = fiacao.Condutores.Where(x => EhCondutorTerraRota(x.Condutor)).ToList();

            // Phase labels, parallel count and section are only overwritten when phase conductors
            // exist; otherwise the values already in d remain.
            if (fases.Count > 0)
            {
                d.PhaseLabels = fases.Select(x => x.Condutor).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                d.PowerParallelPerPhase = Math.Max(1, fases.Max(x => x.Quantidade));
                double maxSec = fases.Max(x => x.SecaoMm2);
                // Sections at or below 0.0001 are treated as unknown and leave the previous
                // PhaseSectionMm2 in place.
                if (maxSec > 0.0001) d.PhaseSectionMm2 = maxSec;
            }

            // Unlike the phase fields, neutral and ground flags and quantities are always
            // overwritten, becoming false and 0 when no such conductor was found.
            d.HasNeutral = neutros.Count > 0;
            d.NeutralQuantity = neutros.Count > 0 ? Math.Max(1, neutros.Max(x => x.Quantidade)) : 0;

            d.HasGround = terras.Count > 0;
            d.GroundQuantity = terras.Count > 0 ? Math.Max(1, terras.Max(x => x.Quantidade)) : 0;
            if (terras.Count > 0)
            {
                // Without a usable ground section, the phase section is copied into
                // GroundSectionMm2 if it is positive.
                double terraSec = terras.Max(x => x.SecaoMm2);
                if (terraSec > 0.0001) d.GroundSectionMm2 = terraSec;
                else if (d.PhaseSectionMm2 > 0.0001) d.GroundSectionMm2 = d.PhaseSectionMm2;
            }

            // Runs before the FINAL-only area step, so a positive area computed below is the value
            // left in CableAreaMm2.
            RecalcularDadosGeometricosCircuito(doc, d);

            if (fiacao.Estado == "FINAL")
            {
                double area = 0;
                List<string> fontes = new List<string>();
                foreach (FiacaoCondutorRota item in fiacao.Condutores)
                {
                    if (item == null || item.SecaoMm2 <= 0.0001 || item.Quantidade <= 0) continue;
                    string fonte;
                    // Conductors whose diameter cannot be resolved, or has no positive section,
                    // are left out of the sum instead of failing the whole area.
                    double di = ResolverDiametroExternoCaboMm(doc, d.PanelElementId, d.CircuitNumber, d.CableTypeName, item.SecaoMm2, out fonte);
                    if (di <= 0) continue;
                    // Adds quantity times the circle area π·d²/4; for example 3 cables of 10 mm
                    // diameter add 3 × 78.54 ≈ 235.6 mm².
                    area += item.Quantidade * Math.PI * di * di / 4.0;
                    if (!string.IsNullOrWhiteSpace(fonte)) fontes.Add(fonte);
                }
                if (area > 0)
                {
                    d.CableAreaMm2 = area;
                }
                if (fontes.Count > 0)
                    d.ExternalDiameterSource = string.Join(" | ", fontes.Distinct(StringComparer.OrdinalIgnoreCase));
            }

            // Built last so the description reflects every field set above.
            d.ConductorDescription = MontarDescricaoCondutores(d);
        }

        /// <summary>
        /// Matches names containing FASE, the exact text F, L1 to L3, or PHASE followed by A, B, C
        /// or 1 to 3.
        /// </summary>
        private static bool EhCondutorFaseRota(string condutor)
        {
            string t = NormalizarTexto(condutor);
            if (string.IsNullOrWhiteSpace(t)) return false;
            return t.Contains("FASE") || t == "F" || Regex.IsMatch(t, @"^L[123]$") || Regex.IsMatch(t, @"^PHASE [ABC123]$");
        }

        private static bool EhCondutorNeutroRota(string condutor)
        {
            string t = NormalizarTexto(condutor);
            return t.Contains("NEUTR") || t == "N";
        }

        private static bool EhCondutorTerraRota(string condutor)
        {
            string t = NormalizarTexto(condutor);
            return t.Contains("TERRA") || t.Contains("GROUND") || t.Contains("PROTECAO") || t == "PE";
        }

        /// <summary>
        /// Maps each path step owned by a cable tray to the part of that tray's curve between its
        /// two nodes, as a 0 to 1 range; steps on other elements or with missing nodes are skipped.
        /// </summary>
        private static List<RouteSegmentSpan> ExtrairSegmentosCableTrayDoCaminho(TrayGraph graph, PathResult path)
        {
            List<RouteSegmentSpan> spans = new List<RouteSegmentSpan>();
            if (graph == null || path == null || !path.Found || path.Steps == null) return spans;

            foreach (PathStep step in path.Steps)
            {
                if (step == null || step.OwnerElementId <= 0) continue;

                Element elemento;
                if (!graph.Elements.TryGetValue(step.OwnerElementId, out elemento)) continue;
                if (!EhTrechoCableTray(elemento)) continue;

                RouteNode nodeFrom;
                RouteNode nodeTo;
                if (!graph.Nodes.TryGetValue(step.FromNode, out nodeFrom)) continue;
                if (!graph.Nodes.TryGetValue(step.ToNode, out nodeTo)) continue;
                if (nodeFrom == null || nodeTo == null || nodeFrom.Point == null || nodeTo.Point == null) continue;

                double tFrom;
                double tTo;
                if (!TentarObterParametroNormalizadoNoTrecho(elemento, nodeFrom.Point, out tFrom)) continue;
                if (!TentarObterParametroNormalizadoNoTrecho(elemento, nodeTo.Point, out tTo)) continue;

                // Ordering the two parameters makes the span independent of the direction the path
                // crosses the tray.
                double start = Math.Min(tFrom, tTo);
                double end = Math.Max(tFrom, tTo);
                // Steps whose nodes project to almost the same parameter give no usable length and
                // are dropped.
                if ((end - start) < 1e-8) continue;

                spans.Add(new RouteSegmentSpan
                {
                    ElementId = step.OwnerElementId,
                    Start = start,
                    End = end
                });
            }

            return MesclarSegmentos(spans);
        }

        /// <summary>
        /// Projects the point onto the element's location curve and rescales the parameter between
        /// the end parameters; with ends 2 and 6 and a projection at 3, t is 0.25.
        /// </summary>
        private static bool TentarObterParametroNormalizadoNoTrecho(Element elemento, XYZ ponto, out double t)
        {
            t = 0.0;
            if (elemento == null || ponto == null) return false;

            try
            {
                LocationCurve lc = elemento.Location as LocationCurve;
                Curve curve = lc != null ? lc.Curve : null;
                // Unbound curves and non-curve locations give false, so such elements produce no
                // span.
                if (curve == null || !curve.IsBound) return false;

                IntersectionResult proj = curve.Project(ponto);
                if (proj == null) return false;

                double p0 = curve.GetEndParameter(0);
                double p1 = curve.GetEndParameter(1);
                double denom = (p1 - p0);
                if (Math.Abs(denom) < 1e-12) return false;

                t = (proj.Parameter - p0) / denom;
                // Points projecting beyond an end are clamped to 0 or 1.
                t = Math.Max(0.0, Math.Min(1.0, t));
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Per element, spans sorted by start are merged when the next one begins within 1e-7 of
        /// the current end; [0,0.4], [0.35,0.7], [0.8,1] become [0,0.7] and [0.8,1].
        /// </summary>
        private static List<RouteSegmentSpan> MesclarSegmentos(IList<RouteSegmentSpan> spans)
        {
            List<RouteSegmentSpan> merged = new List<RouteSegmentSpan>();
            if (spans == null || spans.Count == 0) return merged;

            foreach (IGrouping<long, RouteSegmentSpan> byElement in spans.Where(x => x != null && x.ElementId > 0).GroupBy(x => x.ElementId))
            {
                List<RouteSegmentSpan> ordered = byElement.OrderBy(x => x.Start).ThenBy(x => x.End).ToList();
                RouteSegmentSpan current = null;

                foreach (RouteSegmentSpan span in ordered)
                {
                    // Inputs are clamped and reordered again so spans from callers that are not
                    // normalized still merge correctly.
                    double a = Math.Max(0.0, Math.Min(1.0, span.Start));
                    double b = Math.Max(0.0, Math.Min(1.0, span.End));
                    if (b < a)
                    {
                        double tmp = a;
                        a = b;
                        b = tmp;
                    }

                    if (current == null)
                    {
                        current = new RouteSegmentSpan { ElementId = byElement.Key, Start = a, End = b };
                        continue;
                    }

                    if (a <= current.End + 1e-7)
                    {
                        current.End = Math.Max(current.End, b);
                    }
                    else
                    {
                        merged.Add(current);
                        current = new RouteSegmentSpan { ElementId = byElement.Key, Start = a, End = b };
                    }
                }

                if (current != null)
                    merged.Add(current);
            }

            return merged;
        }

        /// <summary>
        /// Unlike the reader, this obtains or creates the schema, because it must be able to write
        /// to elements that have no entity yet.
        /// </summary>
        private static void GravarSegmentosCircuitoNoTrecho(Element elemento, ElectricalSystem sistema, Element painel, CircuitTechnicalData d, IList<RouteSegmentSpan> spans)
        {
            if (elemento == null || sistema == null || painel == null || d == null) return;
            if (!EhTrechoCableTray(elemento)) return;

            Schema schema = ObterOuCriarSchemaFiacao();
            if (schema == null) return;
            Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
            if (field == null) return;

            List<string> linhas = new List<string>();
            try
            {
                Entity ent = elemento.GetEntity(schema);
                if (ent.IsValid())
                {
                    string raw = ent.Get<string>(field);
                    if (!string.IsNullOrWhiteSpace(raw)) linhas = SepararLinhas(raw);
                }
            }
            catch { }

            long sid = IdLong(sistema.Id);
            long painelId = IdLong(painel.Id);

            string sys = sid.ToString(CultureInfo.InvariantCulture);
            // Only this system's TRAYSEG lines are replaced; REG3 lines and other systems' TRAYSEG
            // lines stay in the stored text.
            linhas.RemoveAll(l =>
            {
                string[] p = (l ?? string.Empty).Split('\t');
                return p.Length >= 2 && string.Equals(p[0], "TRAYSEG", StringComparison.OrdinalIgnoreCase) && string.Equals(p[1], sys, StringComparison.OrdinalIgnoreCase);
            });
            // Every TRAYSEGDATA line is removed whatever system it belongs to.
            linhas.RemoveAll(l => (l ?? string.Empty).StartsWith("TRAYSEGDATA\t", StringComparison.OrdinalIgnoreCase));

            // Spans are merged here again, so callers may pass overlapping ones; null or empty
            // spans write nothing, which removes this system's segments from the tray.
            foreach (RouteSegmentSpan span in MesclarSegmentos(spans != null ? spans.ToList() : new List<RouteSegmentSpan>()))
            {
                linhas.Add(string.Join("\t", new string[] {
                    "TRAYSEG",
                    sys,
                    LimparCampo(d.CircuitNumber),
                    painelId.ToString(CultureInfo.InvariantCulture),
                    span.Start.ToString("0.######", CultureInfo.InvariantCulture),
                    span.End.ToString("0.######", CultureInfo.InvariantCulture)
                }));
            }

            // The lines are saved before the recalculation so it reads the updated TRAYSEG
            // records.
            SalvarLinhasStorage(elemento, schema, field, linhas);
            RecalcularDadosSegmentadosDoTrecho(elemento);
        }
    }
}
