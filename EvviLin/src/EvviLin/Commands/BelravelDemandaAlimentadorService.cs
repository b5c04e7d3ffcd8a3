/*
 * Works out the demand power of a feeder circuit and passes it to the item through
 * AplicarEstruturaDemanda. Items that are not demand feeders just pass on their own PotenciaVA.
 * For a feeder, the code resolves the Revit circuit and finds the panel it supplies. It records
 * that panel's name, then tries up to three sources in order while the value stays near zero: the
 * aggregated circuits of the panel, the panel's native total, and a recursive sum of terminal
 * loads further down the panel tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    internal static class BelravelDemandaAlimentadorService
    {
        /// <summary>
        /// Values at or below 0.0001 VA count as zero throughout. Each later fallback runs only
        /// while the value is still zero, so the order of the three blocks decides which source
        /// wins.
        /// </summary>
        public static void Aplicar(
            Document doc,
            CircuitoDimensionamentoItem item,
            IList<ElectricalSystem> todosCircuitos)
        {
            if (item == null)
            {
                return;
            }

            // Items that are not demand feeders get their own power as the demand, with no panel
            // lookup.
            if (!item.EhAlimentadorDemanda)
            {
                item.AplicarEstruturaDemanda(item.PotenciaVA);
                return;
            }

            // Gives null when the document or the id is missing, or when the element is not an
            // ElectricalSystem. In that case there is no destination panel and every fallback
            // below is skipped.
            ElectricalSystem? circuitoBase =
                doc != null && item.CircuitoId != null
                    ? doc.GetElement(item.CircuitoId) as ElectricalSystem
                    : null;

            FamilyInstance? quadroDestino = EncontrarQuadroDestino(circuitoBase, todosCircuitos);
            item.PainelDestino = ObterNomePainelDestino(quadroDestino);

            double potenciaDemanda = item.PotenciaVA;

            if (potenciaDemanda <= 0.0001 && quadroDestino != null)
            {
                var circuitosDoQuadro = (todosCircuitos ?? new List<ElectricalSystem>())
                    .Where(c =>
                    {
                        // Reading BaseEquipment can throw for some circuits, so an exception
                        // counts as the circuit not belonging to this panel.
                        try
                        {
                            return c != null
                                && c.BaseEquipment != null
                                && c.BaseEquipment.Id == quadroDestino.Id;
                        }
                        catch
                        {
                            return false;
                        }
                    }).ToList();

                potenciaDemanda = BelravelPotenciaAgregacaoService.AgregarCircuitosVA(doc, circuitosDoQuadro);
            }

            // This fallback and the next one apply only when the aggregation service reports
            // apparent-power summation for this document.
            if (potenciaDemanda <= 0.0001
                && quadroDestino != null
                && BelravelPotenciaAgregacaoService.UsaSomaPotenciaAparente(doc))
            {
                potenciaDemanda = BelravelPotenciaAgregacaoService.ObterPotenciaTotalPainelNativaVA(quadroDestino);
            }

            if (potenciaDemanda <= 0.0001
                && quadroDestino != null
                && BelravelPotenciaAgregacaoService.UsaSomaPotenciaAparente(doc))
            {
                // Starts with an empty visited set, so each call walks the downstream tree from
                // scratch.
                potenciaDemanda = SomarPotenciaTerminalJusante(quadroDestino, todosCircuitos, new HashSet<long>());
            }

            // If every source stays near zero, the item's original PotenciaVA is used even if it
            // is zero. For example, 0 VA with no panel found stays at 0.
            item.AplicarEstruturaDemanda(potenciaDemanda > 0.0001 ? potenciaDemanda : item.PotenciaVA);
        }

        /// <summary>
        /// Returns the first FamilyInstance fed by the circuit that is itself the base equipment of
        /// any circuit in the list, meaning a downstream panel. When several qualify, the order of
        /// Elements decides. Any exception during the scan gives null.
        /// </summary>
        private static FamilyInstance? EncontrarQuadroDestino(
            ElectricalSystem? alimentador,
            IList<ElectricalSystem> todosCircuitos)
        {
            if (alimentador == null)
            {
                return null;
            }

            try
            {
                foreach (Element element in alimentador.Elements)
                {
                    FamilyInstance? candidato = element as FamilyInstance;
                    if (candidato == null)
                    {
                        continue;
                    }

                    bool comoBase = (todosCircuitos ?? new List<ElectricalSystem>()).Any(c =>
                    {
                        try
                        {
                            return c != null
                                && c.BaseEquipment != null
                                && c.BaseEquipment.Id == candidato.Id;
                        }
                        catch
                        {
                            return false;
                        }
                    });

                    if (comoBase)
                    {
                        return candidato;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Prefers the panel-name parameter, trimmed, then the element Name. It falls back to an
        /// empty string when both are blank or cannot be read.
        /// </summary>
        private static string ObterNomePainelDestino(FamilyInstance? quadroDestino)
        {
            if (quadroDestino == null)
            {
                return string.Empty;
            }

            try
            {
                string? mark =
                    quadroDestino.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME)?.AsString();

                if (!string.IsNullOrWhiteSpace(mark))
                {
                    return mark.Trim();
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrWhiteSpace(quadroDestino.Name))
                {
                    return quadroDestino.Name.Trim();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Depth-first walk over the panels below the given one. A circuit that feeds another panel
        /// is descended into instead of being counted, so only terminal circuits add their apparent
        /// power. For example, panel A feeding panel B (two 1000 VA circuits) plus a 500 VA circuit
        /// gives 2500.
        /// </summary>
        private static double SomarPotenciaTerminalJusante(
            FamilyInstance quadro,
            IList<ElectricalSystem> todosCircuitos,
            HashSet<long> visitados)
        {
            if (quadro == null)
            {
                return 0.0;
            }

            long quadroId = RevitCompatibility.ObterValorId(quadro.Id);
            // The visited set stops cycles and stops a panel reached twice from being counted
            // twice. Ids that are zero or negative are not walked.
            if (quadroId <= 0L || !visitados.Add(quadroId))
            {
                return 0.0;
            }

            double total = 0.0;

            foreach (ElectricalSystem circuito in todosCircuitos ?? new List<ElectricalSystem>())
            {
                bool pertenceAoQuadro = false;
                try
                {
                    pertenceAoQuadro = circuito != null
                        && circuito.BaseEquipment != null
                        && circuito.BaseEquipment.Id == quadro.Id;
                }
                catch
                {
                    pertenceAoQuadro = false;
                }

                if (!pertenceAoQuadro)
                {
                    continue;
                }

                FamilyInstance? quadroFilho = EncontrarQuadroDestino(circuito, todosCircuitos);
                if (quadroFilho != null)
                {
                    total += SomarPotenciaTerminalJusante(quadroFilho, todosCircuitos, visitados);
                    continue;
                }

                total += CircuitoDimensionamentoService.ObterPotenciaAparentePublica(quadro.Document, circuito);
            }

            return total;
        }
    }
}
