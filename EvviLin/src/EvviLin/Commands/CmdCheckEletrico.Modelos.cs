/*
 * Holds the data types behind the electrical check command: inputs read per circuit for sizing,
 * short circuit and selectivity; the result that gathers totals, a score and the alert list; and
 * the alert type itself. Each alert derives its display group, its delivery flag and a suggested
 * action only from its Tipo, Severidade and Descricao strings, so rewording those strings changes
 * grouping and advice. The window class declares the state its list, summaries, details, filters
 * and search work on. The ComboBox and TextBox aliases bind those names to WPF controls, because
 * Autodesk.Revit.UI also defines types with those names.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ComboBox = System.Windows.Controls.ComboBox;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        private sealed partial class DadosDimensionamentoSalvoCheck
        {
            public double TensaoV { get; set; }
            public int Polos { get; set; }
            /// <summary>
            /// The drop values and their limits are all percentages, so each drop can be compared
            /// directly with its limit: the segment value with LimiteQuedaTrechoPercentual and the
            /// accumulated value with LimiteQuedaGlobalPercentual.
            /// </summary>
            public double QuedaTrechoPercentual { get; set; }
            public double QuedaAcumuladaPercentual { get; set; }
            public double LimiteQuedaTrechoPercentual { get; set; }
            public double LimiteQuedaGlobalPercentual { get; set; }
            public bool PossuiSnapshotCompleto { get; set; }
        }

        private sealed class DadosCurtoCheck
        {
            public double IccMaximaKa { get; set; }
            public double IccMinimaKa { get; set; }
            public double IccMaximaFfKa { get; set; }
            public double IccMinimaFfKa { get; set; }
            public double IccMaximaFnKa { get; set; }
            public double IccMinimaFnKa { get; set; }
            public double IccMaximaFpeKa { get; set; }
            public double IccMinimaFpeKa { get; set; }
            public double DisjuntorA { get; set; }
            public double CapacidadeInterrupcaoKa { get; set; }
            public double CorrenteAtuacaoMagneticaA { get; set; }

            /// <summary>
            /// Picks the largest positive value among the phase-phase, phase-neutral, phase-PE and
            /// generic maxima. Zero or negative entries are dropped first, and DefaultIfEmpty turns
            /// an all-unset record into 0 instead of letting Max throw. Example: Ff 0, Fn 3.2, Fpe
            /// 2.5, generic 0 gives 3.2.
            /// </summary>
            public double IccMaximaAplicavelKa =>
                new[]
                {
                    IccMaximaFfKa,
                    IccMaximaFnKa,
                    IccMaximaFpeKa,
                    IccMaximaKa
                }
                .Where(v => v > 0)
                .DefaultIfEmpty(0)
                .Max();

            /// <summary>
            /// Filters the same way as the maximum but takes Min, so an unset 0 can never become
            /// the minimum. Example: Ff 0, Fn 1.8, Fpe 0.9, generic 0 gives 0.9. If every value is
            /// 0 or below, the result is 0.
            /// </summary>
            public double IccMinimaAplicavelKa =>
                new[]
                {
                    IccMinimaFfKa,
                    IccMinimaFnKa,
                    IccMinimaFpeKa,
                    IccMinimaKa
                }
                .Where(v => v > 0)
                .DefaultIfEmpty(0)
                .Min();
        }

        private sealed class DadosSeletividadeCheck
        {
            public string Resultado { get; set; }
            public bool ComprovadaPorTabela { get; set; }
            public string ResultadoCascata { get; set; }
            public bool CascataComprovada { get; set; }
            public double CascataCapacidadeCombinadaKa { get; set; }
        }

        internal class CheckEletricoResultado
        {
            public int TotalCircuitos { get; set; }
            public int TotalPaineis { get; set; }
            public int TotalTomadas { get; set; }
            public int TotalLuminarias { get; set; }
            public int TotalDispositivos { get; set; }
            public int TotalEletrodutos { get; set; }
            public int TotalCriticos { get; set; }
            public int TotalAtencoes { get; set; }
            public int TotalInformativos { get; set; }
            public int TotalProntoEntrega { get; set; }
            /// <summary>
            /// The score starts at 100 and is never set in this class; any deductions must be
            /// applied to this property.
            /// </summary>
            public int ScoreProjeto { get; set; } = 100;
            /// <summary>
            /// The list is created empty so alerts can be added without a null check.
            /// </summary>
            public List<CheckEletricoAlerta> Alertas { get; set; } = new();
        }

        public class CheckEletricoAlerta
        {
            public long ElementIdValue { get; set; }
            public string Severidade { get; set; } = string.Empty;
            public string Tipo { get; set; } = string.Empty;
            public string Elemento { get; set; } = string.Empty;
            public string Descricao { get; set; } = string.Empty;

            /// <summary>
            /// Maps Tipo to a display group using ordered, case-insensitive prefix and substring
            /// tests, where the first match wins. A null Tipo is treated as empty text and falls
            /// through to the default group.
            /// </summary>
            public string Grupo
            {
                get
                {
                    string tipo = Tipo ?? string.Empty;

                    // Prefix tests run first, so "Dimensionamento - Eletroduto" lands in the
                    // sizing group even though it also contains "eletroduto".
                    if (tipo.StartsWith("Dimensionamento -", StringComparison.OrdinalIgnoreCase))
                        return "Dimensionamento e Proteções";

                    if (tipo.StartsWith("NBR 5410",
                        StringComparison.OrdinalIgnoreCase))
                        return "NBR 5410";

                    // This test comes before the "circuito" test, so "Eletroduto do circuito" is
                    // grouped under Eletrodutos.
                    if (tipo.IndexOf("eletroduto", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Eletrodutos";

                    if (tipo.IndexOf("circuito", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Circuitos";

                    // These are raw substrings, so short tokens such as "DR" and "MED" also match
                    // inside longer words. Any Tipo that contains them and was not caught above
                    // goes to this group.
                    if (tipo.IndexOf("QDC", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("MED", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("quadro", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("painel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("DR", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("DPS", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "QDC / MED";

                    // This test comes after the panel tokens, so a Tipo mentioning both a panel
                    // token and "ambiente" goes to QDC / MED.
                    if (tipo.IndexOf("ambiente", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Circuitos";

                    // The hyphenated "BELRAVEL -" form must be tested before the plain "BELRAVEL"
                    // test below. Otherwise every BELRAVEL type would fall into Padrão BELRAVEL.
                    if (tipo.IndexOf("BELRAVEL -", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Consistência BELRAVEL";

                    // Both accented and unaccented spellings are tested because these comparisons
                    // are ordinal and work on the raw Tipo, not on normalized text.
                    if (tipo.IndexOf("luminária", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("luminaria", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("comando", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("BELRAVEL", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("família", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        tipo.IndexOf("familia", StringComparison.OrdinalIgnoreCase) >= 0)
                        return "Padrão BELRAVEL";

                    // Any Tipo matching none of the tests, including an empty one, is placed under
                    // Circuitos.
                    return "Circuitos";
                }
            }

            /// <summary>
            /// Returns true for any alert whose severity equals "Crítico", ignoring case. For any
            /// other alert, the decision goes to TipoEhCriticoParaEntrega, with a null Tipo passed
            /// as an empty string.
            /// </summary>
            public bool ProntoParaEntrega
            {
                get
                {
                    if (string.Equals(
                            Severidade,
                            "Crítico",
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }

                    return TipoEhCriticoParaEntrega(
                        Tipo ?? string.Empty);
                }
            }

            public string Sugestao
            {
                get
                {
                    // Both strings are passed through NormalizarTextoCheck. The literals compared
                    // below are lowercase and mostly unaccented, such as "protecao" and "nao", so
                    // they must match that normalized form.
                    string tipoNormalizado = NormalizarTextoCheck(Tipo);
                    string descricaoNormalizada = NormalizarTextoCheck(Descricao);

                    // In the grounding branch, the TN tests win over the TT tests. For example, a
                    // description containing both "zs" and "esquema tt" gets the TN advice. If
                    // neither the TN nor the TT tokens match, control leaves the branch and
                    // reaches the later checks and the per-type fallback.
                    if (tipoNormalizado.Contains(
                            "dimensionamento - aterramento"))
                    {
                        // TN checks come before TT checks because TN-C-S feeders must not get the
                        // TT RA × IΔn hint. The short tokens "zs" and "ra" (below) are raw
                        // substrings, so they can also match inside longer words; "pen" must be a
                        // whole word.
                        if (descricaoNormalizada.Contains("tn-c-s") ||
                            descricaoNormalizada.Contains("esquema tn") ||
                            descricaoNormalizada.Contains("laco tn") ||
                            System.Text.RegularExpressions.Regex.IsMatch(descricaoNormalizada, @"\bpen\b") ||
                            descricaoNormalizada.Contains("curva tempo") ||
                            descricaoNormalizada.Contains("icc minima") ||
                            descricaoNormalizada.Contains("zs"))
                        {
                            // Within TN, a mention of the separation point or of the whole word
                            // "pen" produces the PEN-specific advice. Every other TN match gets
                            // the general TN advice.
                            if (descricaoNormalizada.Contains(
                                    "ponto de separacao") ||
                                System.Text.RegularExpressions.Regex.IsMatch(descricaoNormalizada, @"\bpen\b"))
                            {
                                return
                                    "No Dimensionamento > Aterramento, " +
                                    "confirme o ponto de separação " +
                                    "PEN → N + PE e os dados do PEN " +
                                    "deste alimentador. Para TN-C-S, " +
                                    "o Check usa as verificações TN; " +
                                    "não aplica o critério TT de RA × IΔn.";
                            }

                            return
                                "Revise no Dimensionamento > " +
                                "Aterramento somente a pendência TN " +
                                "indicada (Zs/atuação da proteção, " +
                                "curva tempo × corrente ou Icc " +
                                "mínima, conforme o diagnóstico). " +
                                "O critério TT de RA × IΔn não é " +
                                "aplicado ao alimentador TN-C-S.";
                        }

                        // "ra" is a raw substring like "zs", so any normalized description that
                        // contains those two letters anywhere reaches the TT advice, unless a TN
                        // token matched first.
                        if (descricaoNormalizada.Contains("esquema tt") ||
                            descricaoNormalizada.Contains("ra") ||
                            descricaoNormalizada.Contains("iδn") ||
                            descricaoNormalizada.Contains("idr"))
                        {
                            return
                                "No Dimensionamento > Aterramento, " +
                                "confirme RA e a sensibilidade IΔn " +
                                "do DR usado no seccionamento " +
                                "automático do esquema TT.";
                        }
                    }

                    // Only informative panel-protection alerts that state all three conditions get
                    // this "no action needed" text. This block runs before the broader informative
                    // DPS block below, so it takes precedence.
                    if (string.Equals(
                            Severidade,
                            "Informativo",
                            StringComparison.OrdinalIgnoreCase) &&
                        tipoNormalizado.Contains(
                            "dimensionamento - protecao do painel") &&
                        descricaoNormalizada.Contains(
                            "coordenacao entre dps") &&
                        descricaoNormalizada.Contains("nao aplicavel") &&
                        descricaoNormalizada.Contains(
                            "nao ha dps a montante"))
                    {
                        return
                            "Nenhuma ação é necessária apenas por " +
                            "esta condição. Se o projeto possuir um " +
                            "DPS a montante, cadastre-o no " +
                            "Dimensionamento para que a coordenação " +
                            "entre os dispositivos possa ser " +
                            "avaliada.";
                    }

                    // Informative panel-protection alerts that match neither this inner test nor
                    // the one above still reach ObterSugestaoPorTipo.
                    if (string.Equals(
                            Severidade,
                            "Informativo",
                            StringComparison.OrdinalIgnoreCase) &&
                        tipoNormalizado.Contains(
                            "dimensionamento - protecao do painel"))
                    {
                        // The alert must name DPS coordination or compatibility, or begin with
                        // "dps:", and must also say the point is unproven, needs confirming or was
                        // not evaluated. Both halves are required.
                        if ((descricaoNormalizada.Contains(
                                "coordenacao do dps") ||
                             descricaoNormalizada.Contains(
                                "compatibilidade do dps") ||
                             descricaoNormalizada.StartsWith(
                                "dps:")) &&
                            (descricaoNormalizada.Contains(
                                "nao comprov") ||
                             descricaoNormalizada.Contains(
                                "confirmar") ||
                             descricaoNormalizada.Contains(
                                "nao avaliad")))
                        {
                            return
                                "Verifique a documentação do " +
                                "fabricante quando for necessária " +
                                "comprovação formal. A ausência de " +
                                "combinação no catálogo BELRAVEL não " +
                                "implica, por si só, não " +
                                "conformidade da instalação.";
                        }
                    }

                    // The fallback suggestion comes only from Tipo. Descricao plays no part in it.
                    return ObterSugestaoPorTipo(Tipo);
                }
            }

            /// <summary>
            /// Ids of 0 or below are shown as "-". For example, 12345 is shown as "12345" and 0 is
            /// shown as "-".
            /// </summary>
            public string IdTexto => ElementIdValue <= 0 ? "-" : ElementIdValue.ToString();
        }

        private partial class CheckEletricoWindow : Window
        {
            /// <summary>
            /// All of these fields are readonly, so they can only be assigned in a constructor of
            /// this partial class. The window never switches to a different document, result or set
            /// of controls after it is built.
            /// </summary>
            private readonly UIDocument _uidoc;
            private readonly CheckEletricoResultado _resultado;

            private readonly ListView _lista;

            private readonly TextBlock _resumoText;
            private readonly TextBlock _resumoAlertasText;
            private readonly TextBlock _resumoCategoriasText;
            private readonly TextBlock _contadorText;

            private readonly TextBlock _detalheMetaText;
            private readonly TextBlock _detalheDescricaoText;
            private readonly TextBlock _detalheSugestaoText;

            /// <summary>
            /// The group filter works with the values produced by CheckEletricoAlerta.Grupo, while
            /// the type and severity filters work with the raw Tipo and Severidade strings.
            /// </summary>
            private readonly ComboBox _filtroGrupo;
            private readonly ComboBox _filtroTipo;
            private readonly ComboBox _filtroSeveridade;

            private readonly TextBox _buscaText;
        }
    }
}
