/*
 * Builds the message shown after circuit sizing, telling the user whether the Final Wiring still
 * has to be run or already matches the sized sections. The input items are first checked for FCA.
 * The document is then read once for persisted per-circuit wiring summaries. Each item is matched
 * to its summary by panel and number, and tallied as preliminary, missing or recalculated. A fixed
 * priority then picks one message: empty input, missing FCA, no wiring at all, preliminary wiring,
 * missing summaries, recalculated sections, and finally compatible.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace EvviLin.Commands
{
    /// <summary>
    /// Garante que o dimensionamento de circuitos nunca seja apresentado como se a Fiação Final
    /// já estivesse pronta.
    /// </summary>
    internal static class BelravelFluxoPosDimensionamentoService
    {
        /// <summary>
        /// Returns an empty string only when no non-null items are given. Every other path returns
        /// a titled message, and the first unmet step in the priority order is the one reported.
        /// </summary>
        public static string CriarOrientacao(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            // A null collection and null entries are dropped, so every count below covers only
            // real items.
            var lista = (itens ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
            if (lista.Count == 0)
            {
                return string.Empty;
            }

            // Any item without FCA ends the check before the document is read. For example, 3 such
            // items produce "3 circuito(s) ainda não possuem FCA calculado."
            int semFca = lista.Count(x => !x.FcaDeterminado);
            if (semFca > 0)
            {
                return "FCA AINDA NÃO CALCULADO\n\n" +
                    semFca.ToString(CultureInfo.CurrentCulture) + " circuito(s) ainda não possuem FCA calculado.\n\n" +
                    "Execute: Fiação Preliminar → Verificar Eletrodutos → Dimensionar Circuitos.";
            }

            // An empty summary set means no wiring exists at all, and this is reported ahead of
            // any per-circuit comparison.
            var resumos = BelravelFiacaoDataService.LerResumoPorCircuito(doc);
            if (resumos.Count == 0)
            {
                return "FIAÇÃO AINDA NÃO EXECUTADA\n\n" +
                    "Não foi localizada Fiação BELRAVEL para validar o dimensionamento.\n\n" +
                    "Execute: Fiação Preliminar → Verificar Eletrodutos → Dimensionar Circuitos.";
            }

            int usandoPreliminar = 0;
            int usandoPreliminarEFinal = 0;
            int fiacaoSincronizada = 0;
            int semResumoPersistido = 0;
            // Keyed by panel name ignoring case, so "QD1" and "qd1" collect into one list.
            var atualizados = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in lista)
            {
                // Circuits with no matching summary are counted and skipped, so they are never
                // treated as compatible.
                if (!BelravelFiacaoDataService.TentarObterResumo(resumos, item.Painel, item.Numero, out var resumo) || resumo == null)
                {
                    semResumoPersistido++;
                    continue;
                }

                // A circuit with both states counts only in the combined tally, while a final-only
                // circuit counts in neither tally.
                if (resumo.TemEstadoPreliminar && resumo.TemEstadoFinal) usandoPreliminarEFinal++;
                else if (resumo.TemEstadoPreliminar) usandoPreliminar++;

                // Earlier phase sections are reduced to distinct values above 0.0001 in ascending
                // order, which drops zero and near-zero entries.
                var secoesAnteriores = (resumo.SecoesFaseMm2 ?? Array.Empty<double>())
                    .Where(x => x > 0.0001)
                    .Distinct()
                    .OrderBy(x => x)
                    .ToList();

                // Counts as changed only with a final state, a positive adopted section and at
                // least one earlier section, where some earlier section differs from the adopted
                // one by 0.0001 or more. For example, earlier {2.5, 4} with 4 adopted counts as
                // changed because 2.5 differs.
                bool existiaSecaoDiferente = resumo.TemEstadoFinal &&
                    item.SecaoAdotadaMm2 > 0.0001 &&
                    secoesAnteriores.Count > 0 &&
                    !secoesAnteriores.All(x => Math.Abs(x - item.SecaoAdotadaMm2) < 0.0001);

                if (existiaSecaoDiferente)
                {
                    fiacaoSincronizada++;
                    string painel = string.IsNullOrWhiteSpace(item.Painel) ? "Painel não identificado" : item.Painel.Trim();
                    if (!atualizados.TryGetValue(painel, out var lista2))
                    {
                        lista2 = new List<string>();
                        atualizados[painel] = lista2;
                    }

                    // Produces entries such as "3 (2.5/4 → 6 mm²)". A blank number shows as "?".
                    lista2.Add((string.IsNullOrWhiteSpace(item.Numero) ? "?" : item.Numero) + " (" + string.Join("/", secoesAnteriores.Select(FormatarSecao)) + " → " + FormatarSecao(item.SecaoAdotadaMm2) + " mm²)");
                }
            }

            // Preliminary use outranks both missing summaries and changed sections, so those are
            // not reported while any circuit still used the preliminary state.
            if (usandoPreliminar > 0 || usandoPreliminarEFinal > 0)
            {
                return "DIMENSIONAMENTO COM FIAÇÃO PRELIMINAR\n\n" +
                    "Os cálculos utilizaram a Fiação Preliminar.\n\n" +
                    "Para concluir:\n" +
                    "1. Execute a Fiação Final para gravar as seções dimensionadas.\n" +
                    "2. Execute o Verificar Eletrodutos para atualizar e conferir a ocupação.";
            }

            if (semResumoPersistido > 0)
            {
                return "ATUALIZAÇÃO DA FIAÇÃO NECESSÁRIA\n\n" +
                    "Não foi possível confirmar a Fiação Final de " + semResumoPersistido.ToString(CultureInfo.CurrentCulture) + " circuito(s).\n\n" +
                    "Execute a Fiação Final e, em seguida, o Verificar Eletrodutos.";
            }

            if (fiacaoSincronizada > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("ATUALIZAÇÃO DA FIAÇÃO NECESSÁRIA");
                sb.AppendLine();

                sb.Append(fiacaoSincronizada.ToString(CultureInfo.CurrentCulture));
                sb.AppendLine(fiacaoSincronizada == 1 ? " circuito teve a seção recalculada." : " circuitos tiveram a seção recalculada.");

                sb.AppendLine("Execute a Fiação Final e, em seguida, o Verificar Eletrodutos para atualizar a ocupação.");

                sb.AppendLine();
                sb.AppendLine("Circuitos com seções recalculadas:");
                int linhas = 0;
                // Panels are listed in case-insensitive order, at most 6 lines with at most 8
                // entries each. With 11 entries a line shows 8 followed by "e mais 3". Panels
                // beyond the sixth are left out without any note.
                foreach (var kv in atualizados.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                {
                    if (linhas >= 6) break;
                    var itensLista = kv.Value.Take(8).ToList();
                    sb.Append(kv.Key);
                    sb.Append(": ");
                    sb.Append(string.Join(", ", itensLista));
                    if (kv.Value.Count > itensLista.Count)
                    {
                        sb.Append(" e mais ");
                        sb.Append((kv.Value.Count - itensLista.Count).ToString(CultureInfo.CurrentCulture));
                    }
                    sb.AppendLine();
                    linhas++;
                }

                // TrimEnd removes the trailing line break left by the last AppendLine.
                return sb.ToString().TrimEnd();
            }

            // Reached only when every item had a summary, none relied on the preliminary state and
            // no section changed.
            return "FIAÇÃO FINAL COMPATÍVEL\n\n" +
                "A Fiação Final está atualizada com as seções do dimensionamento atual.\n\n" +
                "Nenhuma nova execução de Fiação ou Verificar Eletrodutos é necessária por causa deste dimensionamento.";
        }

        private static string FormatarSecao(double valor)
        {
            // "0.##" keeps at most two decimals and drops trailing zeros: 10 gives "10" and 1.234
            // gives "1.23". The decimal separator follows the current culture.
            return valor.ToString("0.##", CultureInfo.CurrentCulture);
        }
    }
}
