/*
 * Produces the per-environment cable quantity rows, a logical circuit count and display strings
 * for the wiring table, and removes spurious Paralelo and short Terra records from wiring records.
 * MontarCabosPorAmbiente turns per-circuit rows into one row per conductor, colour and cable type
 * within each section, followed by a section total row, with a single running Ordem across all of
 * them. The two Remover methods change the list they receive in place. The methods wrap their work
 * in catch blocks and return an empty, partial or fallback value instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

using Microsoft.Win32;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao : IExternalCommand
    {
        /// <summary>
        /// Counts distinct logical circuit keys; blank, "Manual" and "Sem Circuito" circuits are
        /// not counted, and a record that throws is skipped. For example, normalized circuits "3",
        /// "3A", "1,3" and "Manual" give keys "3", "3" and "1,3", so the count is 2.
        /// </summary>
        private static int ContarCircuitosLogicos(IEnumerable<RegistroFiacaoNovo> registros)
        {
            try
            {
                if (registros == null) return 0;
                // The keys are already upper-cased, so the case-insensitive comparer only adds
                // safety; duplicates collapse into one entry.
                var chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in registros)
                {
                    try
                    {
                        if (r == null) continue;
                        string c = NormalizarCircuito(r.Circuito);
                        if (string.IsNullOrWhiteSpace(c) ||
                            string.Equals(c, "Manual", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(c, "Sem Circuito", StringComparison.OrdinalIgnoreCase)) continue;
                        string k = ChaveCircuitoLogicoParaResumo(c);
                        if (!string.IsNullOrWhiteSpace(k)) chaves.Add(k);
                    }
                    catch { }
                }
                return chaves.Count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Strips all whitespace and upper-cases the circuit. Labels joining circuits with ",", "/"
        /// or "+" become their sorted distinct numbers, so "3 + 1/3" gives "1,3". A number followed
        /// only by letters loses the letters, so "12a" gives "12". Any other text is returned
        /// compacted. The result is "" on blank input, and the raw input passed through Safe on an
        /// exception.
        /// </summary>
        private static string ChaveCircuitoLogicoParaResumo(string circuito)
        {
            try
            {
                string c = NormalizarCircuito(circuito);
                if (string.IsNullOrWhiteSpace(c)) return "";
                c = Regex.Replace(c, @"\s+", "").ToUpperInvariant();
                if (c.Contains(",") || c.Contains("/") || c.Contains("+"))
                {
                    // Numbers that parse to zero or less are dropped; if none remain, the
                    // compacted text itself is the key.
                    var nums = Regex.Matches(c, @"\d+").Cast<Match>().Select(m => ParseInt(m.Value)).Where(n => n > 0).Distinct().OrderBy(n => n).ToList();
                    if (nums.Count > 0) return string.Join(",", nums.Select(n => n.ToString(CultureInfo.InvariantCulture)));
                    return c;
                }
                // The pattern is anchored at both ends, so "A12" or "12A3" keep their letters and
                // are returned unchanged.
                var m2 = Regex.Match(c, @"^(\d+)[A-Z]+$");
                if (m2.Success) return m2.Groups[1].Value;
                return c;
            }
            catch { return Safe(circuito); }
        }

        /// <summary>
        /// Builds the "Quantidades Por Ambiente" rows from per-circuit rows, using default options
        /// when none are given. It returns an empty list for null or empty input.
        /// </summary>
        private static List<RegistroTabelaNovo> MontarCabosPorAmbiente(List<RegistroTabelaNovo> porCircuito, TabelaFiacaoOpcoes opcoes)
        {
            var resultado = new List<RegistroTabelaNovo>();

            try
            {
                if (porCircuito == null || porCircuito.Count == 0) return resultado;
                if (opcoes == null) opcoes = new TabelaFiacaoOpcoes();

                int ordem = 0;

                // The anonymous key compares its strings ordinally and case-sensitively, so values
                // differing only in case form separate groups. Groups are sorted by QDC, then
                // OrdemCircuito, then circuit text.
                foreach (var grupoQdc in porCircuito
                    .Where(r => r != null)
                    .GroupBy(r => new
                    {
                        Qdc = Safe(r.Qdc),
                        Ambiente = Safe(r.Ambiente),
                        Circuito = Safe(r.Circuito),
                        Descricao = Safe(r.Item)
                    })
                    .OrderBy(g => g.Key.Qdc, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(g => OrdemCircuito(g.Key.Circuito))
                    .ThenBy(g => g.Key.Circuito, StringComparer.OrdinalIgnoreCase))
                {
                    // Unlike the outer key, sections group case-insensitively and keep the first
                    // spelling seen. They are ordered by OrdemSecao, with the text as tie-breaker.
                    foreach (var grupoSecao in grupoQdc
                        .GroupBy(r => Safe(r.Secao), StringComparer.OrdinalIgnoreCase)
                        .OrderBy(g => OrdemSecao(g.Key))
                        .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        // Rows sharing conductor, colour and cable type are merged. Negative
                        // quantities and final lengths count as zero, while liquid lengths are
                        // summed as they are.
                        var itensCondutor = grupoSecao
                            .GroupBy(r => new
                            {
                                Condutor = Safe(r.Condutor),
                                Cor = Safe(r.Cor),
                                TipoCabo = Safe(r.TipoCabo)
                            })
                            .Select(g => new
                            {
                                Condutor = g.Key.Condutor,
                                Cor = g.Key.Cor,
                                TipoCabo = g.Key.TipoCabo,
                                Quantidade = g.Sum(x => Math.Max(0, x.Quantidade)),
                                Liquido = Arredondar2(g.Sum(x => x.LiquidoM)),
                                Final = Arredondar2(g.Sum(x => Math.Max(0, x.FinalM)))
                            })
                            .OrderBy(x => OrdemCondutor(x.Condutor))
                            .ThenBy(x => x.Condutor, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        foreach (var item in itensCondutor)
                        {
                            // The counter is shared by every group, so Ordem runs once through the
                            // whole result, with each section's conductor rows placed before its
                            // total row.
                            ordem++;

                            resultado.Add(new RegistroTabelaNovo
                            {
                                TabelaTipo = "Quantidades Por Ambiente",
                                Qdc = grupoQdc.Key.Qdc,
                                Ambiente = grupoQdc.Key.Ambiente,
                                Circuito = grupoQdc.Key.Circuito,
                                Item = grupoQdc.Key.Descricao,
                                Secao = grupoSecao.Key,

                                Condutor = item.Condutor,
                                Cor = item.Cor,
                                TipoCabo = item.TipoCabo,
                                Quantidade = item.Quantidade,

                                LiquidoM = item.Liquido,
                                SobraPercentual = opcoes.SobraPercentual,
                                FinalM = item.Final,

                                Bloco = "CONDUTORES " + Safe(grupoSecao.Key) + " mm²",
                                Origem = "Quantidades por ambiente - condutor",
                                Ordem = ordem
                            });
                        }

                        // The total liquid is rounded once from the raw section rows, but the
                        // total final adds the already rounded per-conductor finals. With two
                        // conductors of 1.004 m liquid each, the rows show 1.00 and 1.00 while the
                        // total shows 2.01.
                        double totalLiquido = grupoSecao.Sum(x => x.LiquidoM);
                        int totalQuantidade = itensCondutor.Sum(x => Math.Max(0, x.Quantidade));

                        ordem++;

                        // The total row leaves Cor, TipoCabo and Bloco unset or empty and names
                        // the section in Condutor.
                        resultado.Add(new RegistroTabelaNovo
                        {
                            TabelaTipo = "Quantidades Por Ambiente",
                            Qdc = grupoQdc.Key.Qdc,
                            Ambiente = grupoQdc.Key.Ambiente,
                            Circuito = grupoQdc.Key.Circuito,
                            Item = grupoQdc.Key.Descricao,
                            Secao = grupoSecao.Key,

                            Condutor = "TOTAL DA SEÇÃO TRANSVERSAL " + Safe(grupoSecao.Key) + " mm²",
                            Cor = "",
                            TipoCabo = "",
                            Quantidade = totalQuantidade,

                            LiquidoM = Arredondar2(totalLiquido),
                            SobraPercentual = opcoes.SobraPercentual,
                            FinalM = Arredondar2(itensCondutor.Sum(x => Math.Max(0, x.Final))),

                            Origem = "Quantidades por ambiente - total da seção transversal",
                            Ordem = ordem
                        });
                    }
                }
            }
            catch { }

            // If an exception occurs, the rows built before it are still returned.
            return resultado;
        }
        /// <summary>
        /// When the document prefers single numbers, rewrites each "CIRCUITO" followed by two or
        /// more comma-separated numbers and optional letters (for example "Circuito 1, 3A"). It
        /// passes "1, 3A" to FormatRaw and keeps the prefix as written. For a null document, the
        /// preference off, blank text or an exception, it returns the Safe text unchanged.
        /// </summary>
        private static string FormatarTextoCircuitoParaExibicao(Document doc, string texto)
        {
            string s = Safe(texto);
            try
            {
                if (doc == null || !BelravelCircuitDisplayPreference.UseSingleNumber(doc) || string.IsNullOrWhiteSpace(s)) return s;
                return Regex.Replace(s, @"(?i)(\bCIRCUITO\s+)(\d+(?:\s*,\s*\d+)+)([A-Za-z]*)", m =>
                {
                    // Group 3 always succeeds because [A-Za-z]* can match nothing, so the letters,
                    // if any, follow the numbers directly.
                    string sufixo = m.Groups[2].Value + (m.Groups[3].Success ? m.Groups[3].Value : string.Empty);
                    return m.Groups[1].Value + BelravelCircuitDisplayPreference.FormatRaw(sufixo);
                });
            }
            catch { return s; }
        }

        /// <summary>
        /// Trims the environment name, applies the circuit display formatting and upper-cases the
        /// result, returning "" when it is blank. The catch returns the variable, which may already
        /// hold the formatted text without upper-casing.
        /// </summary>
        private static string MontarTituloAmbienteDestaque(Document doc, string ambiente)
        {
            try
            {
                ambiente = FormatarTextoCircuitoParaExibicao(doc, Safe(ambiente).Trim());
                if (string.IsNullOrWhiteSpace(ambiente)) return "";
                return ambiente.ToUpperInvariant();
            }
            catch
            {
                return Safe(ambiente);
            }
        }

        /// <summary>
        /// Lists cable types trimmed and de-duplicated case-insensitively, drops those
        /// TipoCaboInvalido rejects, and sorts them alphabetically. For example, "PP", "pp " and
        /// "Flexível" give "Flexível / PP". It returns "" when none remain or on error.
        /// </summary>
        private static string MontarResumoTiposDeCabo(IEnumerable<RegistroTabelaNovo> listaCabos)
        {
            try
            {
                if (listaCabos == null) return "";

                var tipos = listaCabos
                    .Select(x => x != null ? Safe(x.TipoCabo).Trim() : "")
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Where(x => !TipoCaboInvalido(x))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (tipos.Count == 0) return "";
                if (tipos.Count == 1) return tipos[0];

                return string.Join(" / ", tipos);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Removes every record whose normalized conductor is "Paralelo". The count serves only as
        /// an early exit when there are none, and a record whose normalization throws is kept.
        /// </summary>
        private static void RemoverParaleloFantasmaV89(List<RegistroFiacaoNovo> registros)
        {
            try
            {
                if (registros == null || registros.Count == 0) return;

                int paralelos = registros.Where(r =>
                {
                    try { return r != null && string.Equals(NormalizarCondutorParametro(r.Condutor), "Paralelo", StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                }).Count();

                if (paralelos == 0) return;

                registros.RemoveAll(r =>
                {
                    try
                    {
                        return r != null && string.Equals(NormalizarCondutorParametro(r.Condutor), "Paralelo", StringComparison.OrdinalIgnoreCase);
                    }
                    catch { return false; }
                });
            }
            catch { }
        }

        /// <summary>
        /// Sums Terra and phase/return lengths per circuit and drops all Terra records of lighting
        /// circuits where the Terra run is negligible.
        /// </summary>
        private static void RemoverTerraFantasmaCurtoIluminacaoV110(List<RegistroFiacaoNovo> regs, Dictionary<string, string> mapaDescricoesQdc)
        {
            try
            {
                if (regs == null || regs.Count == 0) return;
                var porCircuito = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                var faseRetornoPorCircuito = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in regs)
                {
                    if (r == null) continue;
                    // Circuits are keyed after CircuitoAgrupadoPorDescricaoV109, so records of
                    // grouped circuits share one total. Negative lengths count as zero.
                    string circuito = NormalizarCircuito(CircuitoAgrupadoPorDescricaoV109(r.Circuito, mapaDescricoesQdc));
                    if (string.IsNullOrWhiteSpace(circuito)) continue;
                    string cond = NormalizarCondutorParametro(r.Condutor);
                    double liquido = Math.Max(0, r.LiquidoM);
                    if (string.Equals(cond, "Terra", StringComparison.OrdinalIgnoreCase))
                    {
                        porCircuito.TryGetValue(circuito, out var atual);
                        porCircuito[circuito] = atual + liquido;
                    }
                    else if (cond.StartsWith("Fase", StringComparison.OrdinalIgnoreCase) || string.Equals(cond, "Retorno", StringComparison.OrdinalIgnoreCase))
                    {
                        faseRetornoPorCircuito.TryGetValue(circuito, out var atualFase);
                        faseRetornoPorCircuito[circuito] = atualFase + liquido;
                    }
                }

                var removerTerraCircuitos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var par in porCircuito)
                {
                    string circuito = par.Key;
                    double terra = par.Value;
                    // Only circuits that have some Terra are examined, and only if their
                    // description, accent-free and upper-cased, contains "ILUMINACAO".
                    string descricao = RemoverAcentos(NormalizarDescricaoCircuito(ObterDescricaoCircuito(mapaDescricoesQdc, circuito))).ToUpperInvariant();
                    bool iluminacao = descricao.Contains("ILUMINACAO");
                    if (!iluminacao) continue;
                    faseRetornoPorCircuito.TryGetValue(circuito, out var fase);

                    // Caso clássico: até 2,5 m de Terra isolado numa iluminação.
                    bool terraMuitoCurto = terra > 0 && terra <= 2.5;

                    // O critério é conservador porque só remove quando o Terra é muito
                    // pequeno em relação à fase de iluminação.
                    bool terraCurtoComparado = terra > 0 && fase >= 10.0 && (terra / Math.Max(1.0, fase)) <= 0.08;

                    // Worked cases: 2 m of Terra is always removed. With 3 m of Terra and 50 m of
                    // phase the ratio is 0.06, so it is removed. With 3 m of Terra and 20 m of
                    // phase the ratio is 0.15, so it is kept.
                    if (terraMuitoCurto || terraCurtoComparado)
                        removerTerraCircuitos.Add(circuito);
                }
                if (removerTerraCircuitos.Count == 0) return;
                // The key is recomputed exactly as in the totals so the two match. An exception
                // while summing exits before any removal, leaving the list untouched.
                regs.RemoveAll(r =>
                {
                    try
                    {
                        if (r == null) return false;
                        if (!string.Equals(NormalizarCondutorParametro(r.Condutor), "Terra", StringComparison.OrdinalIgnoreCase)) return false;
                        string circuito = NormalizarCircuito(CircuitoAgrupadoPorDescricaoV109(r.Circuito, mapaDescricoesQdc));
                        return removerTerraCircuitos.Contains(circuito);
                    }
                    catch { return false; }
                });
            }
            catch { }
        }
    }
}
