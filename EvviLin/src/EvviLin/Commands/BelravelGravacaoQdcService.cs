/*
 * Writes the adopted circuit sizing results from CircuitoDimensionamentoItem objects into BELRAVEL
 * parameters of Revit elements, inside a single Revit transaction, and returns counters of what
 * happened. GravarInterno first walks every item and writes its circuit through GravarCircuito.
 * When panels are included, it then writes each distinct fed panel once through GravarQuadro.
 * Numero and Texto locate each parameter through Acessar, which counts names that are missing or
 * read-only, and convert the value to the parameter's storage type. Each Gravar* method detects
 * whether it wrote anything by comparing counter totals before and after.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Writes the adopted sizing results into the BELRAVEL parameters that the panel schedules, the
    /// Memorial and the Diagrama read: circuit values on each circuit and, for feeders, the demand
    /// and protection of the panel they feed. A parameter the project does not have is counted as
    /// not found and skipped; nothing is created.
    /// </summary>
    internal static class BelravelGravacaoQdcService
    {
        /// <summary>
        /// Each array holds the spellings of one parameter name, with an em dash and with a hyphen;
        /// NomesSecaoPre adds a third spelling. The whole array goes to
        /// BelravelProtecaoDpsService.Encontrar, so whichever spelling the project uses can be
        /// found.
        /// </summary>
        private static readonly string[] NomesFca = { "BELRAVEL — FCA", "BELRAVEL - FCA" };
        private static readonly string[] NomesFct = { "BELRAVEL — FCT", "BELRAVEL - FCT" };
        private static readonly string[] NomesIbCorrigida = { "BELRAVEL — Corrente de Projeto Corrigida (A)", "BELRAVEL - Corrente de Projeto Corrigida (A)" };
        private static readonly string[] NomesDisjuntor = { "BELRAVEL — Disjuntor Adotado (A)", "BELRAVEL - Disjuntor Adotado (A)" };
        private static readonly string[] NomesTipoInstalacao = { "BELRAVEL — Tipo de Instalação", "BELRAVEL - Tipo de Instalação" };
        private static readonly string[] NomesSecaoPre = { "BELRAVEL — Seção Pré-Dimensionada (mm²)", "BELRAVEL - Seção Pré-Dimensionada (mm²)", "BELRAVEL — Seção Pré Dimensionada (mm²)" };
        private static readonly string[] NomesSecao = { "BELRAVEL — Seção do Condutor Adotado (mm²)", "BELRAVEL - Seção do Condutor Adotado (mm²)" };
        private static readonly string[] NomesComprimentoAprox = { "BELRAVEL — Comprimento Aproximado (m)", "BELRAVEL - Comprimento Aproximado (m)" };
        private static readonly string[] NomesComprimentoConsiderado = { "BELRAVEL — Comprimento Considerado (m)", "BELRAVEL - Comprimento Considerado (m)" };
        private static readonly string[] NomesQueda = { "BELRAVEL — Queda de Tensão (%)", "BELRAVEL - Queda de Tensão (%)" };
        private static readonly string[] NomesCorrenteIdr = { "BELRAVEL — Corrente do IDR (A)", "BELRAVEL - Corrente do IDR (A)" };
        private static readonly string[] NomesSensibilidadeIdr = { "BELRAVEL — Sensibilidade do IDR (mA)", "BELRAVEL - Sensibilidade do IDR (mA)" };

        /// <summary>
        /// Panel-level names, used only by GravarQuadro on the panel a feeder supplies.
        /// </summary>
        private static readonly string[] NomesPotenciaJusante = { "BELRAVEL — Potência Instalada a Jusante (VA)", "BELRAVEL - Potência Instalada a Jusante (VA)" };
        private static readonly string[] NomesFatorDemanda = { "BELRAVEL — Fator de Demanda", "BELRAVEL - Fator de Demanda" };
        private static readonly string[] NomesPotenciaDemandada = { "BELRAVEL — Potência Demandada (VA)", "BELRAVEL - Potência Demandada (VA)" };
        private static readonly string[] NomesCorrenteInstalada = { "BELRAVEL — Corrente Instalada do Alimentador (A)", "BELRAVEL - Corrente Instalada do Alimentador (A)" };
        private static readonly string[] NomesCorrenteProjeto = { "BELRAVEL — Corrente de Projeto do Alimentador (A)", "BELRAVEL - Corrente de Projeto do Alimentador (A)" };
        private static readonly string[] NomesRegraDemanda = { "BELRAVEL — Regra de Demanda", "BELRAVEL - Regra de Demanda" };
        private static readonly string[] NomesDisjuntorGeral = { "BELRAVEL — Disjuntor Geral Adotado (A)", "BELRAVEL - Disjuntor Geral Adotado (A)" };
        private static readonly string[] NomesSecaoAlimentador = { "BELRAVEL — Seção do Alimentador Adotada (mm²)", "BELRAVEL - Seção do Alimentador Adotada (mm²)" };

        /// <summary>
        /// Circuits and the panels fed by the feeders, in one transaction.
        /// </summary>
        public static BelravelGravacaoQdcResultado Gravar(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            // Passes true so the feeder pass runs after the circuit pass, in the same transaction.
            return GravarInterno(doc, itens, true, "BELRAVEL - Gravar nas tabelas dos painéis");
        }

        /// <summary>
        /// Circuit parameters only; the panels are left as they are.
        /// </summary>
        public static BelravelGravacaoQdcResultado GravarResultadosCircuitos(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            // Same circuit pass as Gravar, but under a different transaction name and without the
            // feeder pass.
            return GravarInterno(doc, itens, false, "BELRAVEL - Gravar resultados nos circuitos");
        }

        /// <summary>
        /// The transaction name is the text Revit shows for this change, for example in the undo
        /// list.
        /// </summary>
        private static BelravelGravacaoQdcResultado GravarInterno(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens, bool incluirQuadros, string nomeTransacao)
        {
            var resultado = new BelravelGravacaoQdcResultado();
            // With a null document or list, all counters stay zero and no transaction is opened.
            if (doc == null || itens == null)
                return resultado;

            // The list is materialised once because it is walked twice, once for circuits and once
            // for the feeder grouping; a lazy source would otherwise be enumerated twice.
            var lista = itens.Where(x => x != null).ToList();
            using (var t = new Transaction(doc, nomeTransacao))
            {
                t.Start();
                foreach (var item in lista)
                {
                    // An invalid id, or an id with no element in the document, is skipped without
                    // being counted, so CircuitosProcessados counts only circuits that were found.
                    Element circuito = item.CircuitoId != null && item.CircuitoId != ElementId.InvalidElementId
                        ? doc.GetElement(item.CircuitoId)
                        : null;
                    if (circuito == null)
                        continue;

                    resultado.CircuitosProcessados++;
                    // A throw from one circuit only increments Erros and the loop goes on.
                    // Parameters set before the throw stay set and are committed with the rest.
                    try
                    {
                        if (GravarCircuito(circuito, item, resultado))
                            resultado.CircuitosComAlgumaGravacao++;
                    }
                    catch
                    {
                        resultado.Erros++;
                    }
                }

                // Panels are written after all circuits, so both passes end up in the same Commit.
                if (incluirQuadros)
                {
                    // Each fed panel is written once, from the first feeder that names it.
                    foreach (var alimentador in lista
                        .Where(x => x.EhAlimentadorDemanda && !string.IsNullOrWhiteSpace(x.PainelDestino))
                        .GroupBy(x => BelravelProtecaoDpsService.Normalizar(x.PainelDestino))
                        .Select(g => g.First()))
                    {
                        // A name that finds no panel is skipped and does not count toward
                        // QuadrosProcessados.
                        FamilyInstance quadro = BelravelProtecaoDpsService.EncontrarPainel(doc, alimentador.PainelDestino);
                        if (quadro == null)
                            continue;

                        resultado.QuadrosProcessados++;
                        try
                        {
                            if (GravarQuadro(quadro, alimentador, resultado))
                                resultado.QuadrosComAlgumaGravacao++;
                        }
                        catch
                        {
                            resultado.Erros++;
                        }
                    }
                }

                // There is one Commit for the whole run. If an exception escapes outside the
                // per-item try blocks, the using disposes the transaction uncommitted and Revit
                // rolls back every write.
                t.Commit();
            }

            return resultado;
        }

        private static bool GravarCircuito(Element circuito, CircuitoDimensionamentoItem item, BelravelGravacaoQdcResultado r)
        {
            // Counters only ever grow, so comparing the sum before and after tells whether this
            // circuit wrote anything. For example, a total of 40 before and 3 writes here gives 43
            // > 40, so the result is true.
            int antes = TotalCircuito(r);

            r.FcaGravados += Numero(circuito, NomesFca, item.FatorCorrecaoAgrupamento, r);
            r.FctGravados += Numero(circuito, NomesFct, item.FatorCorrecaoTemperatura, r);
            // The corrected design current parameter receives CorrenteTabeladaMinimaRequeridaA.
            r.CorrentesProjetoGravadas += Numero(circuito, NomesIbCorrigida, item.CorrenteTabeladaMinimaRequeridaA, r);
            r.DisjuntoresGravados += Numero(circuito, NomesDisjuntor, item.DisjuntorAdotadoA, r);
            r.TiposInstalacaoGravados += Texto(circuito, NomesTipoInstalacao, item.MetodoInstalacao, r);
            r.SecoesPreDimensionadasGravadas += Numero(circuito, NomesSecaoPre, item.SecaoSugeridaMm2, r);
            r.SecoesGravadas += Numero(circuito, NomesSecao, item.SecaoAdotadaMm2, r);
            r.ComprimentosAproximadosGravados += Numero(circuito, NomesComprimentoAprox, item.ComprimentoTotalCircuitoM, r);
            r.ComprimentosConsideradosGravados += Numero(circuito, NomesComprimentoConsiderado, item.ComprimentoTotalConsideradoM, r);
            r.QuedasTensaoGravadas += Numero(circuito, NomesQueda, item.QuedaTensaoPercentual, r);

            // Feeders carry no circuit IDR. A circuit without an active IDR has its IDR fields
            // cleared, so an old value is not left in the schedule.
            if (!item.EhAlimentadorDemanda)
            {
                // IDR values are written only when both flags are true; if either is false, the
                // fields are cleared instead.
                if (item.IdrConfigurado && item.UsaIdr)
                {
                    r.CorrentesIdrGravadas += Numero(circuito, NomesCorrenteIdr, item.CorrenteIdrA, r);
                    r.SensibilidadesIdrGravadas += Numero(circuito, NomesSensibilidadeIdr, item.SensibilidadeIdrMa, r);
                }
                else
                {
                    // Clears are added to DadosIdrLimpos, which TotalCircuito includes, so a
                    // circuit whose only change was a clear still counts in
                    // CircuitosComAlgumaGravacao.
                    r.DadosIdrLimpos += Limpar(circuito, NomesCorrenteIdr) + Limpar(circuito, NomesSensibilidadeIdr);
                }
            }

            return TotalCircuito(r) > antes;
        }

        private static int TotalCircuito(BelravelGravacaoQdcResultado r)
        {
            // Every circuit counter must appear in this sum; a counter left out would not make
            // GravarCircuito return true.
            return r.FcaGravados + r.FctGravados + r.CorrentesProjetoGravadas + r.DisjuntoresGravados + r.TiposInstalacaoGravados
                + r.SecoesPreDimensionadasGravadas + r.SecoesGravadas + r.ComprimentosAproximadosGravados
                + r.ComprimentosConsideradosGravados + r.QuedasTensaoGravadas + r.CorrentesIdrGravadas
                + r.SensibilidadesIdrGravadas + r.DadosIdrLimpos;
        }

        /// <summary>
        /// Uses the same before-and-after total technique as GravarCircuito. The feeder's adopted
        /// breaker and section go to the panel's general breaker and feeder section parameters.
        /// </summary>
        private static bool GravarQuadro(Element quadro, CircuitoDimensionamentoItem alimentador, BelravelGravacaoQdcResultado r)
        {
            int antes = TotalQuadro(r);

            r.PotenciasJusanteGravadas += Numero(quadro, NomesPotenciaJusante, alimentador.PotenciaInstaladaJusanteVA, r);
            r.FatoresDemandaGravados += Numero(quadro, NomesFatorDemanda, alimentador.FatorDemandaAdotado, r);
            r.PotenciasDemandadasGravadas += Numero(quadro, NomesPotenciaDemandada, alimentador.PotenciaDemandadaAdotadaVA, r);
            r.CorrentesInstaladasAlimentadorGravadas += Numero(quadro, NomesCorrenteInstalada, alimentador.CorrenteInstaladaA, r);
            r.CorrentesProjetoAlimentadorGravadas += Numero(quadro, NomesCorrenteProjeto, alimentador.CorrenteA, r);
            r.RegrasDemandaGravadas += Texto(quadro, NomesRegraDemanda, alimentador.RegraDemandaSelecionada, r);
            r.DisjuntoresGeraisGravados += Numero(quadro, NomesDisjuntorGeral, alimentador.DisjuntorAdotadoA, r);
            r.SecoesAlimentadorGravadas += Numero(quadro, NomesSecaoAlimentador, alimentador.SecaoAdotadaMm2, r);

            return TotalQuadro(r) > antes;
        }

        private static int TotalQuadro(BelravelGravacaoQdcResultado r)
        {
            // Includes only the panel counters, so circuit writes made earlier in the run do not
            // affect the result of GravarQuadro.
            return r.PotenciasJusanteGravadas + r.FatoresDemandaGravados + r.PotenciasDemandadasGravadas
                + r.CorrentesInstaladasAlimentadorGravadas + r.CorrentesProjetoAlimentadorGravadas + r.RegrasDemandaGravadas
                + r.DisjuntoresGeraisGravados + r.SecoesAlimentadorGravadas;
        }

        /// <summary>
        /// Returns 1 when written. Doubles take the value as is, integers rounded, text the current
        /// culture's format, the same habits as the other BELRAVEL writers.
        /// </summary>
        private static int Numero(Element e, IEnumerable<string> nomes, double valor, BelravelGravacaoQdcResultado r)
        {
            // A missing or read-only parameter has already been counted in Acessar and contributes
            // 0 here.
            Parameter p = Acessar(e, nomes, r);
            if (p == null)
                return 0;

            // Parameter.Set returns false when Revit refuses the value, and that case contributes
            // 0.
            if (p.StorageType == StorageType.Double)
                return p.Set(valor) ? 1 : 0;
            // Math.Round uses banker's rounding by default: 12.5 gives 12, 13.5 gives 14 and 12.6
            // gives 13.
            if (p.StorageType == StorageType.Integer)
                return p.Set((int)Math.Round(valor)) ? 1 : 0;
            // Any other storage type receives text with up to three decimals in the current
            // culture. For example, 1.23456 becomes "1,235" under a comma-decimal culture, and 2.0
            // becomes "2".
            return p.Set(valor.ToString("0.###", CultureInfo.CurrentCulture)) ? 1 : 0;
        }

        private static int Texto(Element e, IEnumerable<string> nomes, string valor, BelravelGravacaoQdcResultado r)
        {
            Parameter p = Acessar(e, nomes, r);
            // A parameter that exists but does not store strings returns 0 without being counted
            // as missing or read-only.
            if (p == null || p.StorageType != StorageType.String)
                return 0;
            // A null value is written as an empty string.
            return p.Set(valor ?? string.Empty) ? 1 : 0;
        }

        private static int Limpar(Element e, IEnumerable<string> nomes)
        {
            // Limpar calls Encontrar directly rather than Acessar, so missing or read-only IDR
            // fields are not added to ParametrosNaoEncontrados or ParametrosSomenteLeitura. It
            // writes 0 to double and integer storage and an empty string to any other type.
            Parameter p = BelravelProtecaoDpsService.Encontrar(e, nomes);
            if (p == null || p.IsReadOnly)
                return 0;
            if (p.StorageType == StorageType.Double)
                return p.Set(0d) ? 1 : 0;
            if (p.StorageType == StorageType.Integer)
                return p.Set(0) ? 1 : 0;
            return p.Set(string.Empty) ? 1 : 0;
        }

        private static Parameter Acessar(Element e, IEnumerable<string> nomes, BelravelGravacaoQdcResultado r)
        {
            // Acessar is the only place these two counters grow. A project lacking a parameter
            // adds one for each element tried, so 30 circuits give 30.
            Parameter p = BelravelProtecaoDpsService.Encontrar(e, nomes);
            if (p == null)
            {
                r.ParametrosNaoEncontrados++;
                return null;
            }

            if (p.IsReadOnly)
            {
                r.ParametrosSomenteLeitura++;
                return null;
            }

            return p;
        }
    }
}
