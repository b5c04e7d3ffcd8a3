/*
 * Selects the QDC scopes that wiring tables are generated for, and builds the scoped table names,
 * the diagnostic rows and the closing summary message. It also sets final cable lengths per
 * section so that rounded values still add up to a rounded total. It gathers conduit, conduit
 * fitting, cable tray and cable tray fitting elements from the document and reads each one's
 * length in metres. PadronizarArredondamentoFinalPorSecao calls DistribuirAlvoEmGrupos twice:
 * first across QDC + circuit groups, then across each group's records. The second call uses the
 * Alocado value set by the first, so the order matters. Shared helpers (Safe, NormalizarQdc,
 * RemoverAcentos, BelravelIdLong) trim text, drop accents and turn ElementId into a long.
 */
using Autodesk.Revit.Attributes;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Electrical;
    using Autodesk.Revit.UI;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Brush = System.Windows.Media.Brush;
    using Brushes = System.Windows.Media.Brushes;
    using Color = System.Windows.Media.Color;
    using FontFamily = System.Windows.Media.FontFamily;
    using HorizontalAlignment = System.Windows.HorizontalAlignment;
    using MessageBox = System.Windows.MessageBox;
    using MessageBoxButton = System.Windows.MessageBoxButton;
    using MessageBoxImage = System.Windows.MessageBoxImage;
    using MessageBoxResult = System.Windows.MessageBoxResult;
    using Orientation = System.Windows.Controls.Orientation;
    using Grid = System.Windows.Controls.Grid;
    using Point = System.Windows.Point;
    using ColumnDefinition = System.Windows.Controls.ColumnDefinition;
    using ComboBox = System.Windows.Controls.ComboBox;
    using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
    using Size = System.Windows.Size;


    namespace EvviLin.Commands
    {
        public partial class CmdTabelaFiacao : IExternalCommand
        {
            /// <summary>
            /// With a single QDC selected, returns only that normalized name. Otherwise it collects
            /// names from the records and then from qdcsReais, skipping blank and generic names and
            /// dropping repeats by ChaveComparacaoQdc key, then sorts the list. Any exception
            /// returns whatever was gathered so far.
            /// </summary>
            private static List<string> ObterEscoposQdcParaGerar(
                List<RegistroFiacaoNovo> registros,
                List<string> qdcsReais,
                string qdcSelecionado)
            {
                List<string> result = new List<string>();

                try
                {
                    // A specific selection ends here, so neither the records nor qdcsReais are
                    // read.
                    if (!EhTodosQdcsSelecionados(qdcSelecionado))
                    {
                        result.Add(NormalizarQdc(qdcSelecionado));
                        return result;
                    }

                    if (registros != null)
                    {
                        foreach (RegistroFiacaoNovo r in registros)
                        {
                            try
                            {
                                // A null record is treated as a blank QDC and skipped by the next
                                // check.
                                string q = NormalizarQdc(r != null ? r.Qdc : "");

                                if (string.IsNullOrWhiteSpace(q))
                                    continue;

                                if (EhQdcGenerico(q))
                                    continue;

                                // Duplicates are found by comparing ChaveComparacaoQdc keys
                                // without regard to case. The first spelling met is kept, and
                                // record names are met before qdcsReais names.
                                if (!result.Any(x =>
                                    string.Equals(ChaveComparacaoQdc(x), ChaveComparacaoQdc(q), StringComparison.OrdinalIgnoreCase)))
                                {
                                    result.Add(q);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // QDCs that appear only in qdcsReais and in no record are still added, so they
                    // get a scope too.
                    if (qdcsReais != null)
                    {
                        foreach (string rq in qdcsReais)
                        {
                            try
                            {
                                string q = NormalizarQdc(rq);

                                if (string.IsNullOrWhiteSpace(q))
                                    continue;

                                if (EhQdcGenerico(q))
                                    continue;

                                if (!result.Any(x =>
                                    string.Equals(ChaveComparacaoQdc(x), ChaveComparacaoQdc(q), StringComparison.OrdinalIgnoreCase)))
                                {
                                    result.Add(q);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // Final pass with ordinal, case-insensitive distinct and sort. Because the
                    // sort is ordinal, "QDC-10" comes before "QDC-2".
                    result = result
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch
                {
                }

                return result;
            }

            /// <summary>
            /// Appends " - " and the selected QDC to the base name. For example, base "T" with QDC
            /// "QD1" gives "T - QD1". Null options, a blank selection or an exception keep the base
            /// name. Any non-blank QdcSelecionado value is appended as it stands.
            /// </summary>
            private static string NomeTabelaEscopada(string nomeBase, TabelaFiacaoOpcoes opcoes)
            {
                try
                {
                    string q = NormalizarQdc(opcoes != null ? opcoes.QdcSelecionado : "");

                    if (string.IsNullOrWhiteSpace(q))
                        return nomeBase;

                    return nomeBase + " - " + q;
                }
                catch
                {
                    return nomeBase;
                }
            }

            /// <summary>
            /// Adds one scoped name for each enabled Gerar* flag, always in the order shown. Null
            /// options give an empty list.
            /// </summary>
            private static List<string> NomesTabelasGeradasParaOpcoes(TabelaFiacaoOpcoes op)
            {
                List<string> nomes = new List<string>();

                if (op == null)
                    return nomes;

                if (op.GerarDetalhada)
                    nomes.Add(NomeTabelaEscopada(BELRAVEL_TABELA_DETALHADA, op));

                if (op.GerarPorCircuito)
                    nomes.Add(NomeTabelaEscopada(BELRAVEL_TABELA_POR_CIRCUITO, op));

                if (op.GerarCabosPorAmbiente)
                    nomes.Add(NomeTabelaEscopada(BELRAVEL_TABELA_CABOS_AMBIENTE, op));

                if (op.GerarListaCabos)
                    nomes.Add(NomeTabelaEscopada(BELRAVEL_TABELA_LISTA_CABOS, op));

                if (op.GerarResumoCabos)
                    nomes.Add(NomeTabelaEscopada(BELRAVEL_TABELA_RESUMO_CABOS, op));

                if (op.GerarResumoFiacao)
                    nomes.Add(NomeTabelaEscopada(BELRAVEL_TABELA_RESUMO_FIACAO, op));

                return nomes;
            }

            /// <summary>
            /// Returns a list holding only the seven-column header row. Rows added by
            /// AddDiagTabelaQdcs must follow this column order.
            /// </summary>
            private static List<string[]> CriarDiagnosticoTabelaQdcs()
            {
                List<string[]> linhas = new List<string[]>();
                linhas.Add(new string[]
                {
                    "Etapa",
                    "QdcSolicitado",
                    "QdcEscopo",
                    "RegistrosBaseOuFiltrados",
                    "RegistrosSchedule",
                    "Tabela",
                    "Observacao"
                });
                return linhas;
            }

            /// <summary>
            /// Adds one row in header order. Text fields go through Safe, so null becomes empty and
            /// values are trimmed, and counts use the invariant culture. A null list is ignored,
            /// and errors are swallowed.
            /// </summary>
            private static void AddDiagTabelaQdcs(
                List<string[]> linhas,
                string etapa,
                string qdcSolicitado,
                string qdcEscopo,
                int registros,
                int registrosSchedule,
                string tabela,
                string observacao)
            {
                try
                {
                    if (linhas == null)
                        return;

                    linhas.Add(new string[]
                    {
                        Safe(etapa),
                        Safe(qdcSolicitado),
                        Safe(qdcEscopo),
                        registros.ToString(CultureInfo.InvariantCulture),
                        registrosSchedule.ToString(CultureInfo.InvariantCulture),
                        Safe(tabela),
                        Safe(observacao)
                    });
                }
                catch
                {
                }
            }

            private static void GravarCsvDiagnosticoTabelaQdcs(List<string[]> linhas)
            {
            }

            /// <summary>
            /// The first line depends on whether all QDCs were selected. Then come the counts, then
            /// each table name once (case-insensitive) in ordinal case-insensitive order, each with
            /// a "- " prefix.
            /// </summary>
            private static string MontarMensagemFinal(
                TabelaFiacaoOpcoes op,
                int totalQdcs,
                int totalRegistros,
                List<string> nomesTabelas)
            {
                StringBuilder sb = new StringBuilder();

                if (EhTodosQdcsSelecionados(op != null ? op.QdcSelecionado : ""))
                    sb.AppendLine("Foram geradas tabelas separadas por QDC.");
                else
                    sb.AppendLine("Foi atualizada somente a tabela do QDC selecionado.");

                sb.AppendLine();
                sb.AppendLine("QDCs gerados: " + totalQdcs.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("Registros criados: " + totalRegistros.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();

                if (nomesTabelas != null)
                {
                    foreach (string n in nomesTabelas.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                        sb.AppendLine("- " + n);
                }

                return sb.ToString();
            }

            /// <summary>
            /// Color.FromRgb sets alpha to 255, so the brush is always opaque.
            /// </summary>
            private static SolidColorBrush BelravelBrush(byte r, byte g, byte b)
            {
                return new SolidColorBrush(Color.FromRgb(r, g, b));
            }

            /// <summary>
            /// Reads the id through reflection. The Value property is tried first and IntegerValue
            /// second, so the code does not depend on which of the two the ElementId type exposes.
            /// Null, InvalidElementId, or both reads failing give -1.
            /// </summary>
            private static long BelravelIdLong(ElementId id)
            {
                try
                {
                    if (id == null || id == ElementId.InvalidElementId)
                        return -1;

                    try
                    {
                        PropertyInfo pv = typeof(ElementId).GetProperty("Value");

                        if (pv != null)
                            return Convert.ToInt64(pv.GetValue(id, null), CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }

                    try
                    {
                        PropertyInfo pi = typeof(ElementId).GetProperty("IntegerValue");

                        if (pi != null)
                            return Convert.ToInt64(pi.GetValue(id, null), CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

                return -1;
            }

            /// <summary>
            /// Null gives an empty string, otherwise ToString() trimmed. An exception thrown by
            /// ToString also gives an empty string.
            /// </summary>
            private static string Safe(object o)
            {
                try { return o == null ? string.Empty : o.ToString().Trim(); }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Invariant culture with NumberStyles.Any. Unparseable or null input returns 0 rather
            /// than failing.
            /// </summary>
            private static int ParseInt(string s)
            {
                int i;
                return int.TryParse(Safe(s), NumberStyles.Any, CultureInfo.InvariantCulture, out i) ? i : 0;
            }

            /// <summary>
            /// Commas become dots before the invariant parse, so "2,5" gives 2.5. Text such as
            /// "1.234,5" turns into "1.234.5", fails, and returns padrao.
            /// </summary>
            private static double ParseDoubleUi(string s, double padrao)
            {
                try
                {
                    double d;
                    if (double.TryParse(Safe(s).Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                        return d;
                }
                catch
                {
                }
                return padrao;
            }

            /// <summary>
            /// Sets FinalM on every record, section by section. A null option set uses defaults.
            /// fatorSobra turns the extra-length percentage into a multiplier, for example 10 gives
            /// 1.1, and negative percentages are clamped to 0. Sections are grouped
            /// case-insensitively by their trimmed Secao text.
            /// </summary>
            private static void PadronizarArredondamentoFinalPorSecao(List<RegistroTabelaNovo> porCircuito, TabelaFiacaoOpcoes opcoes)
            {
                try
                {
                    if (porCircuito == null || porCircuito.Count == 0)
                        return;

                    if (opcoes == null)
                        opcoes = new TabelaFiacaoOpcoes();

                    double fatorSobra = 1.0 + Math.Max(0.0, opcoes.SobraPercentual) / 100.0;
                    double arredM = opcoes.ArredondamentoM;

                    var grupos = porCircuito
                        .Where(x => x != null)
                        .GroupBy(x => Safe(x.Secao), StringComparer.OrdinalIgnoreCase);

                    foreach (var grupo in grupos)
                    {
                        List<RegistroTabelaNovo> itensSecao = grupo.ToList();

                        // A zero rounding step skips distribution: each record gets LiquidoM ×
                        // fatorSobra rounded to two decimals. For example, 12.345 m × 1.1 gives
                        // 13.58.
                        if (arredM <= 0.0000001)
                        {
                            foreach (RegistroTabelaNovo r in itensSecao)
                                r.FinalM = Arredondar2(Math.Max(0.0, r.LiquidoM) * fatorSobra);

                            continue;
                        }

                        // Etapa 1:
                        // O total da seção é arredondado uma vez e distribuído
                        // entre os grupos QDC + Circuito.
                        List<GrupoArredondamentoBelravel> gruposCircuitoCondutor = itensSecao
                            .GroupBy(r => new
                            {
                                Qdc = Safe(r.Qdc),
                                Circuito = Safe(r.Circuito)
                            })
                            .Select(g => new GrupoArredondamentoBelravel
                            {
                                Chave = Safe(g.Key.Qdc) + "|" + Safe(g.Key.Circuito),
                                Ordem = OrdemCircuito(g.Key.Circuito),
                                Registros = g.ToList(),
                                Bruto = g.Sum(x => Math.Max(0.0, x.LiquidoM)) * fatorSobra
                            })
                            .OrderBy(x => x.Ordem)
                            .ThenBy(x => x.Chave, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        // The section target is the section's raw total rounded up to a multiple
                        // of the step. With step 5 and groups of 12.3 and 8.1, 20.4 becomes 25.
                        double alvoTotalSecao = ArredondarFinal(
                            gruposCircuitoCondutor.Sum(x => x.Bruto),
                            arredM);

                        // Example with that target: the floors are 10 and 5 (sum 15), so two steps
                        // are missing. The 8.1 group has the larger remainder (3.1), so it gets 5
                        // first and the 12.3 group gets the next 5. The result is 15 + 10 = 25.
                        DistribuirAlvoEmGrupos(gruposCircuitoCondutor, alvoTotalSecao, arredM);

                        // Etapa 2:
                        // O valor alocado a cada circuito é distribuído entre os seus registros,
                        // ordenados por condutor.
                        foreach (GrupoArredondamentoBelravel grupoCC in gruposCircuitoCondutor)
                        {
                            // Each record becomes its own item keyed by conductor, ordered by
                            // OrdemCondutor and then by name. Registro is set so the allocation
                            // can be written back.
                            List<GrupoArredondamentoBelravel> trechosReal = grupoCC.Registros
                                .Select(r => new GrupoArredondamentoBelravel
                                {
                                    Chave = Safe(r.Condutor),
                                    Ordem = OrdemCondutor(r.Condutor),
                                    Registro = r,
                                    Bruto = Math.Max(0.0, r.LiquidoM) * fatorSobra
                                })
                                .OrderBy(x => x.Ordem)
                                .ThenBy(x => x.Chave, StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // The circuit's Alocado from the first pass is the target, so the
                            // records of one circuit add up to exactly that value in step-sized
                            // pieces.
                            DistribuirAlvoEmGrupos(trechosReal, grupoCC.Alocado, arredM);

                            foreach (GrupoArredondamentoBelravel gt in trechosReal)
                            {
                                // Items without a Registro are skipped, and negative allocations
                                // are clamped to zero.
                                if (gt.Registro != null)
                                    gt.Registro.FinalM = Arredondar2(Math.Max(0.0, gt.Alocado));
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Largest-remainder split. Each item first gets its Bruto floored to a multiple of
            /// passo. The steps still missing to reach alvo then go to the items with the largest
            /// remainders. Alocado and Resto are written on each item.
            /// </summary>
            private static void DistribuirAlvoEmGrupos(List<GrupoArredondamentoBelravel> grupos, double alvo, double passo)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // Quando Arredondamento = 0, não arredonda e não mexe no alvo:
                    // o Finalizado continua sendo o bruto ajustado por sobra.
                    if (passo <= 0.0000001)
                    {
                        foreach (GrupoArredondamentoBelravel g in grupos)
                            g.Alocado = Arredondar2(g.Bruto);

                        return;
                    }

                    foreach (GrupoArredondamentoBelravel g in grupos)
                    {
                        double bruto = Math.Max(0.0, g.Bruto);
                        // The tiny epsilon keeps exact multiples from losing a step to
                        // floating-point error. For 0.3 / 0.1 = 2.9999999999999996, the floor is 2
                        // without it and 3 with it.
                        g.Alocado = Math.Floor((bruto / passo) + 0.000000001) * passo;
                        g.Resto = bruto - g.Alocado;
                    }

                    double somaBase = grupos.Sum(x => x.Alocado);
                    // The number of whole steps still needed, rounded to absorb floating-point
                    // noise. When alvo is below the sum of the floors, the result is clamped to 0,
                    // so nothing is taken away.
                    int faltam = Math.Max(0, (int)Math.Round((alvo - somaBase) / passo, MidpointRounding.AwayFromZero));
                    // Ties in remainder are broken by Ordem and then by Chave, so repeated runs
                    // give the same allocation.
                    List<GrupoArredondamentoBelravel> ordenadosPorResto = grupos
                        .OrderByDescending(x => x.Resto)
                        .ThenBy(x => x.Ordem)
                        .ThenBy(x => x.Chave, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    // If more steps are missing than there are items, the modulo wraps around and
                    // hands out further steps in the same order.
                    for (int i = 0; i < faltam; i++)
                        ordenadosPorResto[i % ordenadosPorResto.Count].Alocado += passo;

                    // Rounding to two decimals clears the floating-point drift from the repeated
                    // additions of passo.
                    foreach (GrupoArredondamentoBelravel g in grupos)
                        g.Alocado = Arredondar2(g.Alocado);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Midpoints round away from zero, so 0.125 becomes 0.13 and -0.125 becomes -0.13.
            /// </summary>
            private static double Arredondar2(double v)
            {
                return Math.Round(v, 2, MidpointRounding.AwayFromZero);
            }

            /// <summary>
            /// Rounds up to the next multiple of arredM. With a step of 5, 20.4 gives 25 and 20.0
            /// stays 20. A non-positive step or an exception gives only two-decimal rounding.
            /// </summary>
            private static double ArredondarFinal(double valor, double arredM)
            {
                try
                {
                    if (arredM <= 0.0)
                        return Arredondar2(valor);

                    return Arredondar2(Math.Ceiling(valor / arredM) * arredM);
                }
                catch
                {
                    return Arredondar2(valor);
                }
            }

            // ============================================================
            // GERAÇÃO / ATUALIZAÇÃO DOS PARÂMETROS DE FAMÍLIA DA FIAÇÃO EXTERNA
            // ============================================================

            private static double ObterComprimentoMetros(Element e)
            {
                // Tries three sources in order and returns the first positive result, in metres.
                // Internal lengths are in feet and are converted with 0.3048. Null elements, or
                // elements with no usable source, give 0.
                try
                {
                    if (e == null)
                        return 0;

                    // 1) Comprimento nativo da curva.
                    try
                    {
                        // The built-in curve length parameter holds the length of conduit and
                        // cable tray runs in feet.
                        Parameter p = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);

                        if (p != null && p.HasValue)
                        {
                            double om = p.AsDouble();

                            if (om > 0)
                                return om * 0.3048;
                        }
                    }
                    catch
                    {
                    }

                    // 2) Nomes comuns pt-BR/en-US.
                    string[] lengthParams = new string[]
                    {
                        "Comprimento",
                        "Comprimento Real",
                        "Comprimento do Trecho",
                        "Length",
                        "Run Length",
                        "Curve Length",
                        "Centerline Length",
                        "Nominal Length"
                    };

                    // The names are tried in the listed order through
                    // LerParametroComprimentoMetros. A name that is missing or gives zero moves on
                    // to the next one.
                    foreach (string name in lengthParams)
                    {
                        try
                        {
                            Parameter p = e.LookupParameter(name);
                            double val = LerParametroComprimentoMetros(p);

                            if (val > 0)
                                return val;
                        }
                        catch
                        {
                        }
                    }

                    // 3) Fallback de emergência pela maior dimensão da caixa envolvente.
                    try
                    {
                        // The largest axis extent of the bounding box is only an approximation. A
                        // straight run 3 ft along X and 4 ft along Y yields 4 ft (1.2192 m), not 5
                        // ft.
                        BoundingBoxXYZ bb = e.get_BoundingBox(null);

                        if (bb != null)
                        {
                            double dx = Math.Abs(bb.Max.X - bb.Min.X);
                            double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
                            double dz = Math.Abs(bb.Max.Z - bb.Min.Z);
                            double major = Math.Max(dx, Math.Max(dy, dz));

                            if (major > 0)
                                return major * 0.3048;
                        }
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }

                return 0;
            }

            /// <summary>
            /// Double parameters are taken as feet. Otherwise the displayed or stored text is
            /// parsed and scaled by the unit it names. A missing value, unparseable text or a
            /// non-positive number returns 0.
            /// </summary>
            private static double LerParametroComprimentoMetros(Parameter p)
            {
                try
                {
                    if (p == null || !p.HasValue)
                        return 0;

                    // Comprimento nativo do Revit é armazenado em pés.
                    if (p.StorageType == StorageType.Double)
                    {
                        double ft = p.AsDouble();
                        if (ft > 0)
                            return ft * 0.3048;
                    }

                    string txt = "";

                    try
                    {
                        // AsValueString gives the formatted display text, which may include a unit
                        // suffix. AsString is only used below when that text is blank and the
                        // parameter stores a string.
                        txt = Safe(p.AsValueString());
                    }
                    catch
                    {
                        txt = "";
                    }

                    if (string.IsNullOrWhiteSpace(txt) && p.StorageType == StorageType.String)
                    {
                        try
                        {
                            txt = Safe(p.AsString());
                        }
                        catch
                        {
                            txt = "";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(txt))
                        return 0;

                    double val;
                    if (!TryParseDoubleBelravel(txt, out val) || val <= 0)
                        return 0;

                    // Units are found by substring in lowercase, accent-free text. "mm" is checked
                    // first because "10 mm" also contains " m" and would otherwise be read as
                    // metres.
                    string baixo = RemoverAcentos(txt).ToLowerInvariant();

                    // Se veio com unidade explícita.
                    if (baixo.Contains("mm"))
                        return val / 1000.0;

                    if (baixo.Contains("cm"))
                        return val / 100.0;

                    // The space is required, so "12 m" gives 12. "120m" falls through to the
                    // unitless rule and gives 0.12.
                    if (baixo.Contains(" m"))
                        return val;

                    // String sem unidade: valores acima de 50 são tratados como mm.
                    if (val > 50)
                        return val / 1000.0;

                    return val;
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Collects conduits, conduit fittings linked to those conduits, cable trays and cable
            /// tray fittings. Each category has its own try block, so a failure in one still lets
            /// the others through. A null document gives an empty list.
            /// </summary>
            private static List<Element> ColetarElementosFiacaoQuantitativo(Document doc)
            {
                List<Element> res = new List<Element>();

                try
                {
                    if (doc == null)
                        return res;

                    // Eletrodutos e seus acessórios normalmente indicam caminho elétrico instalado.
                    List<Element> conds = new List<Element>();

                    try
                    {
                        conds = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Conduit)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e => e != null)
                            .ToList();

                        res.AddRange(conds);
                    }
                    catch
                    {
                        conds = new List<Element>();
                    }

                    // Fittings are checked against this set, so it has to be filled with every
                    // collected conduit id before the fitting loop runs.
                    HashSet<long> idsConduitesExistentes = new HashSet<long>();

                    try
                    {
                        foreach (Element c in conds)
                        {
                            if (c != null)
                                idsConduitesExistentes.Add(BelravelIdLong(c.Id));
                        }
                    }
                    catch
                    {
                    }

                    // As conexões de conduite também precisam entrar na quantidade de fiação externa,
                    // mas SOMENTE quando estiverem conectadas fisicamente a um conduite existente.
                    // Isso evita pegar conexões soltas/perdidas dentro do modelo.
                    try
                    {
                        var conexoesConduit = new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_ConduitFitting)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e => e != null)
                            .ToList();

                        foreach (Element conexao in conexoesConduit)
                        {
                            try
                            {
                                if (ConexaoConduitEstaLigadaAConduiteExistente(conexao, idsConduitesExistentes))
                                    res.Add(conexao);
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    // Leitos e acessórios de leito também podem receber lançamento elétrico.
                    try
                    {
                        res.AddRange(
                            new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_CableTray)
                                .WhereElementIsNotElementType()
                                .ToElements()
                                .Where(e => e != null)
                        );
                    }
                    catch
                    {
                    }

                    try
                    {
                        res.AddRange(
                            new FilteredElementCollector(doc)
                                .OfCategory(BuiltInCategory.OST_CableTrayFitting)
                                .WhereElementIsNotElementType()
                                .ToElements()
                                .Where(e => e != null)
                        );
                    }
                    catch
                    {
                    }

                    // Keeps the first element for each id so that no element appears twice.
                    return res
                        .Where(e => e != null)
                        .GroupBy(e => BelravelIdLong(e.Id))
                        .Select(g => g.First())
                        .ToList();
                }
                catch
                {
                    return res;
                }
            }

            /// <summary>
            /// Looks at each connector of a FamilyInstance fitting and at everything that connector
            /// is linked to. Returns true as soon as a linked owner's id is in the conduit set.
            /// Elements without an MEPModel connector manager, or an empty set, give false.
            /// </summary>
            private static bool ConexaoConduitEstaLigadaAConduiteExistente(Element conexao, HashSet<long> idsConduitesExistentes)
            {
                try
                {
                    if (conexao == null || idsConduitesExistentes == null || idsConduitesExistentes.Count == 0)
                        return false;

                    ConnectorSet conns = null;

                    try
                    {
                        FamilyInstance fi = conexao as FamilyInstance;

                        if (fi != null && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                            conns = fi.MEPModel.ConnectorManager.Connectors;
                    }
                    catch
                    {
                        conns = null;
                    }

                    if (conns == null)
                        return false;

                    foreach (Connector c in conns)
                    {
                        try
                        {
                            if (c == null)
                                continue;

                            ConnectorSet refs = c.AllRefs;

                            if (refs == null)
                                continue;

                            foreach (Connector r in refs)
                            {
                                try
                                {
                                    if (r == null || r.Owner == null)
                                        continue;

                                    Element o = r.Owner;

                                    if (o.Id == null || o.Id == ElementId.InvalidElementId)
                                        continue;

                                    // Se a conexão encosta em qualquer elemento já considerado conduite.
                                    if (idsConduitesExistentes.Contains(BelravelIdLong(o.Id)))
                                        return true;

                                    // Segurança extra: se o owner for conduite real, também aceita.
                                    if (o is Conduit && idsConduitesExistentes.Contains(BelravelIdLong(o.Id)))
                                        return true;
                                }
                                catch
                                {
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                return false;
            }

            private static string NormalizarCircuito(string s)
            {
                // Unifies circuit separators and drops spaces, then upper-cases the text. "1 /
                // 3-5" becomes "1,3,5".
                s = Safe(s).Replace(";", ",").Replace("/", ",").Replace("-", ",").Replace(" ", "").ToUpperInvariant();
                return s;
            }

            private static string NormalizarSecao(string s)
            {
                // Strips the listed unit marks and symbols, then turns dots into commas. "2.5 mm²"
                // becomes "2,5".
                s = Safe(s).Replace("mm²", "").Replace("mm2", "").Replace("MM²", "").Replace("MM2", "").Replace("#", "").Replace("Ø", "").Trim();
                s = s.Replace(".", ",");
                return s;
            }

            private static string NormalizarAmbiente(string s)
            {
                // Safe already trims, so the result is the trimmed text, or empty for null or
                // blank input.
                s = Safe(s);
                if (string.IsNullOrWhiteSpace(s))
                    return "";
                return s.Trim();
            }

            private static string NormalizarQdc(string s)
            {
                // Same trimming as NormalizarAmbiente: null or whitespace becomes an empty string.
                s = Safe(s);
                if (string.IsNullOrWhiteSpace(s))
                    return "";
                return s.Trim();
            }

            private static bool EhQdcGenerico(string qdc)
            {
                // Compared after removing accents and upper-casing. Blank or null counts as
                // generic, so such names are excluded from scopes.
                string v = RemoverAcentos(Safe(qdc)).ToUpperInvariant().Trim();
                return string.IsNullOrWhiteSpace(v) ||
                    v == "QDC" ||
                    v == "QD" ||
                    v == "PAINEL" ||
                    v == "PANEL" ||
                    v == "QUADRO" ||
                    v == "QDC NAO IDENTIFICADO" ||
                    v == "QDC NÃO IDENTIFICADO" ||
                    v == "NAO IDENTIFICADO" ||
                    v == "NÃO IDENTIFICADO";
            }

            private static string RemoverAcentos(string texto)
            {
                try
                {
                    // FormD splits accented letters into base letter plus combining mark. The
                    // marks are dropped and the text is recomposed, so "Não" becomes "Nao". Null
                    // gives an empty string, and an exception returns the input unchanged.
                    string normalized = (texto ?? string.Empty).Normalize(NormalizationForm.FormD);
                    StringBuilder sb = new StringBuilder();

                    foreach (char c in normalized)
                    {
                        if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                            sb.Append(c);
                    }

                    return sb.ToString().Normalize(NormalizationForm.FormC);
                }
                catch
                {
                    return texto ?? string.Empty;
                }
            }
        }
    }
