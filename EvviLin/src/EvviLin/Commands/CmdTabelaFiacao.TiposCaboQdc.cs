/*
 * Reads the installation or cable type of each circuit from a Revit project's panel schedules,
 * other schedules and electrical circuits, and builds a map keyed by circuit number.
 * LerTiposDeCaboPorCircuitoDoQdc gathers candidate tables, ranks them with PrioridadeTabelaQdc,
 * and reads each one through reflection. It then lets the electrical circuits overwrite entries
 * for the chosen panel. LerFasesPorCircuitoDoQdc repeats the same gathering and ranking for
 * phases. Two other helpers prune phantom single circuits from the wiring records and compose
 * circuit titles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao : IExternalCommand
    {
        // V109: remove circuitos singulares sem cabeamento real cuja descrição
        // repete a de um circuito pareado vizinho (n,n+1 ou n-1,n).
        private static void RemoverCircuitosSingularesFantasmasV109(List<RegistroFiacaoNovo> regs, Dictionary<string, string> mapaDescricoesQdc)
        {
            try
            {
                if (regs == null || regs.Count == 0) return;

                // Totals LiquidoM per normalized circuit, with negative values counted as zero, so
                // records split across several entries are judged together; for example entries of
                // 0.4, -2 and 0.5 for circuit 7 total 0.9.
                var somaPorCircuito = regs
                    .GroupBy(r => NormalizarCircuito(r.Circuito))
                    .ToDictionary(
                        g => g.Key,
                        g => g.Sum(x => Math.Max(0.0, x.LiquidoM)),
                        StringComparer.OrdinalIgnoreCase);

                // Only normalized circuit keys that contain a comma, such as "5,6", count as
                // paired circuits that a single circuit can be checked against.
                var circuitosPareadosPresentes = new HashSet<string>(
                    somaPorCircuito.Keys.Where(k => !string.IsNullOrWhiteSpace(k) && k.Contains(",")),
                    StringComparer.OrdinalIgnoreCase);

                // The predicate returns true only for a record that is judged a phantom duplicate;
                // every other path returns false and keeps the record.
                regs.RemoveAll(r =>
                {
                    string circ = NormalizarCircuito(r.Circuito);
                    int n;
                    // Only plain positive integers are considered, so keys such as "3,4", "0" or a
                    // value with a letter suffix are never removed here.
                    if (!int.TryParse(circ, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) || n <= 0)
                        return false;

                    double soma;
                    // The lookup uses the same NormalizarCircuito key as the grouping, so the 0.0
                    // fallback only applies when that key is missing.
                    if (!somaPorCircuito.TryGetValue(circ, out soma)) soma = 0.0;

                    // A circuit whose summed LiquidoM exceeds 1.0 has real cabling and is kept;
                    // 1.0 itself still counts as phantom.
                    if (soma > 1.0) return false;

                    string descricao = ObterDescricaoCircuito(mapaDescricoesQdc, circ);
                    // Without a usable description there is nothing to match against a paired
                    // circuit, so the record is kept.
                    if (string.IsNullOrWhiteSpace(descricao) || descricao.Equals("Sem descrição no QDC", StringComparison.OrdinalIgnoreCase))
                        return false;

                    // Builds the neighbouring pair keys in invariant culture so they match the
                    // comma form of the paired keys. For n = 5 they are "5,6" and "4,5"; for n = 1
                    // only "1,2" is built.
                    var candidatos = new List<string>();
                    candidatos.Add(n.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + (n + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (n > 1) candidatos.Add((n - 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + n.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    foreach (string key in candidatos)
                    {
                        if (!circuitosPareadosPresentes.Contains(key)) continue;

                        // The pair's description is fetched with the exact lookup variant rather
                        // than ObterDescricaoCircuito, which is used for the single circuit.
                        string descricaoPar = ObterDescricaoCircuitoExataV112(mapaDescricoesQdc, key);
                        if (string.IsNullOrWhiteSpace(descricaoPar)) continue;

                        // The first candidate pair whose description matches marks the single
                        // record for removal.
                        if (DescricaoIgualV109(descricao, descricaoPar))
                            return true;
                    }

                    return false;
                });
            }
            catch { }
        }

        /// <summary>
        /// Builds a heading such as "CIRCUITO 3 - ILUMINACAO", or "CIRCUITO 3" alone when the
        /// description is blank or is the QDC placeholder text. If anything throws, it falls back
        /// to the raw circuit passed through Safe.
        /// </summary>
        private static string MontarTituloCircuitoDescricao(string circuito, string descricao)
        {
            try
            {
                string c = NormalizarCircuito(circuito);
                string d = NormalizarDescricaoCircuito(descricao);

                if (string.IsNullOrWhiteSpace(d) ||
                    string.Equals(d, "Sem descrição no QDC", StringComparison.OrdinalIgnoreCase))
                    return "CIRCUITO " + c;

                return "CIRCUITO " + c + " - " + d;
            }
            catch { return "CIRCUITO " + Safe(circuito); }
        }

        // ============================================================
        // BELRAVEL / QDC — leitura do campo nativo "Tipo de Instalação".
        //
        // PRIORIDADES:
        // 1) Tabela nativa QDC: Circuito + Tipo de Instalação.
        // 2) Campos técnicos dos circuitos elétricos do QDC.
        // ============================================================
        private static Dictionary<string, string> LerTiposDeCaboPorCircuitoDoQdc(Document doc, string qdcSelecionado)
        {
            // The map ignores case in circuit keys. It is returned even when reading fails
            // partway, so callers may receive a partial or empty map.
            var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (doc == null) return mapa;
                string qdcAlvo = NormalizarQdc(qdcSelecionado);

                var candidatos = new List<Element>();

                try
                {
                    // Each collector sits in its own try block, so a failure to collect one class
                    // of views does not discard the candidates already gathered.
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(PanelScheduleView))
                            .Cast<Element>()
                            .Where(e => e != null));
                }
                catch { }

                try
                {
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(ViewSchedule))
                            .Cast<Element>()
                            .Where(e => e != null));
                }
                catch { }

                // Algumas tabelas de painel/QDC podem aparecer como View/Schedule conforme versão do Revit.
                try
                {
                    // In the Revit API PanelScheduleView and ViewSchedule derive from View. A
                    // panel-like name here can therefore add an element that was already collected
                    // above, and templates are excluded.
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(View))
                            .Cast<Element>()
                            .Where(e =>
                            {
                                try
                                {
                                    if (e == null) return false;
                                    View v = e as View;
                                    if (v == null) return false;
                                    if (v.IsTemplate) return false;

                                    string n = RemoverAcentos(Safe(v.Name)).ToUpperInvariant();
                                    return n.Contains("QDC") || n.Contains("QUADRO") || n.Contains("PAINEL") ||
                                           n.Contains("PANEL") || n.Contains("DISTRIBUTION");
                                }
                                catch { return false; }
                            }));
                }
                catch { }

                // Removes duplicates by element id, keeping the first copy. It then orders by
                // priority, highest first, and by name, so higher-ranked tables are read first.
                candidatos = candidatos
                    .Where(e => e != null)
                    .GroupBy(e => BelravelIdLong(e.Id))
                    .Select(g => g.First())
                    .OrderByDescending(e => PrioridadeTabelaQdc(doc, e, qdcAlvo))
                    .ThenBy(e => Safe(e.Name), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (Element tabela in candidatos)
                {
                    try
                    {
                        // Scores are computed again per table. With a specific panel chosen, only
                        // scores of 100 or 120 pass. A blank target or BELRAVEL_QDC_TODOS lets
                        // every table through, including those scored -1.
                        int prio = PrioridadeTabelaQdc(doc, tabela, qdcAlvo);

                        // Quando o usuário escolhe um QDC, tabela com prioridade muito baixa costuma ser de outro painel.
                        if (!string.IsNullOrWhiteSpace(qdcAlvo) && !string.Equals(qdcAlvo, BELRAVEL_QDC_TODOS, StringComparison.OrdinalIgnoreCase) && prio < 100)
                            continue;

                        // Table reads only fill keys that are still missing, so the value from the
                        // earliest table in the sorted order wins.
                        LerTipoCaboDeTabelaPorReflexao(tabela, mapa);
                    }
                    catch { }
                }

                // Alguns modelos têm Tipo de Instalação no próprio circuito elétrico.
                LerTipoCaboDeCircuitosEletricosDoQdc(doc, qdcAlvo, mapa);
            }
            catch { }

            return mapa;
        }

        private static bool TabelaPainelPertenceAoQdcSelecionado(Document doc, PanelScheduleView psv, string qdcAlvo)
        {
            try
            {
                if (doc == null || psv == null) return false;
                // With no specific panel selected, every panel schedule counts as belonging.
                if (string.IsNullOrWhiteSpace(qdcAlvo) || string.Equals(qdcAlvo, BELRAVEL_QDC_TODOS, StringComparison.OrdinalIgnoreCase)) return true;

                // A schedule with no valid panel id cannot be tied to the target panel, so it is
                // rejected.
                ElementId panelId = psv.GetPanel();
                if (panelId == null || panelId == ElementId.InvalidElementId) return false;

                Element panel = doc.GetElement(panelId);
                if (panel == null) return false;

                // Takes the panel name from the first parameter in this list that yields text, and
                // falls back to the element's own Name when none do.
                string nomePainel = NormalizarQdc(PrimeiroTexto(panel, new string[] {
                    "BELRAVEL_QDC", "BELRAVEL_Painel", "BELRAVEL_Quadro", "QDC", "Quadro", "Painel", "Panel",
                    "Panel Name", "Nome do Painel", "Nome Do Painel", "Nome do Quadro", "Nome Do Quadro", "Name", "Nome"
                }));

                if (string.IsNullOrWhiteSpace(nomePainel))
                    nomePainel = NormalizarQdc(panel.Name);

                // Both sides are compared through ChaveComparacaoQdc inside
                // NomesPainelQdcEquivalentes rather than as raw strings.
                return NomesPainelQdcEquivalentes(nomePainel, qdcAlvo);
            }
            catch { return false; }
        }

        private static bool NomesPainelQdcEquivalentes(string nomeA, string nomeB)
        {
            try
            {
                string x = ChaveComparacaoQdc(nomeA);
                string y = ChaveComparacaoQdc(nomeB);
                // Two names are equivalent only when both comparison keys are non-blank and equal
                // ignoring case, so two blank names never match.
                return !string.IsNullOrWhiteSpace(x) && !string.IsNullOrWhiteSpace(y) && string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static bool EhTabelaFiacaoBelravelGerada(Element tabela)
        {
            try
            {
                // Matches the prefixes of the tables this command generates, after accents are
                // removed and the name is upper-cased. These tables are then scored -1 and are not
                // read back as source data.
                string n = RemoverAcentos(Safe(tabela != null ? tabela.Name : "")).ToUpperInvariant().Trim();
                return n.StartsWith("BELRAVEL - FIACAO POR CIRCUITO", StringComparison.OrdinalIgnoreCase) ||
                       n.StartsWith("BELRAVEL - QUANTIDADES POR CIRCUITO", StringComparison.OrdinalIgnoreCase) ||
                       n.StartsWith("BELRAVEL - LISTA DE CABOS", StringComparison.OrdinalIgnoreCase) ||
                       n.StartsWith("BELRAVEL - RESUMO DE FIACAO", StringComparison.OrdinalIgnoreCase) ||
                       n.StartsWith("BELRAVEL - FIACAO DETALHADA", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Scores a candidate table. 120 means a panel schedule of the chosen panel, 100 a name
        /// match to the chosen panel, 80 a panel schedule when no single panel is chosen, 50 a
        /// panel-like name, 0 anything else, and -1 a generated BELRAVEL table or another panel's
        /// schedule.
        /// </summary>
        private static int PrioridadeTabelaQdc(Document doc, Element tabela, string qdcAlvo)
        {
            try
            {
                // A null element scores 0 rather than -1.
                if (tabela == null) return 0;

                // Nunca usar a própria tabela de fiação BELRAVEL como fonte de QDC/painel.
                if (EhTabelaFiacaoBelravelGerada(tabela)) return -1;

                // Both the table name and the target are accent-stripped and upper-cased so the
                // containment and equivalence tests below compare like with like.
                string n = RemoverAcentos(Safe(tabela.Name)).ToUpperInvariant();
                string q = RemoverAcentos(NormalizarQdc(qdcAlvo)).ToUpperInvariant();

                try
                {
                    PanelScheduleView psv = tabela as PanelScheduleView;
                    if (psv != null)
                    {
                        // A panel schedule gets 120 only when its panel resolves to the chosen
                        // target, and -1 otherwise. Those schedules are then skipped by the score
                        // filter in the callers.
                        if (!string.IsNullOrWhiteSpace(q) && !string.Equals(qdcAlvo, BELRAVEL_QDC_TODOS, StringComparison.OrdinalIgnoreCase))
                            return TabelaPainelPertenceAoQdcSelecionado(doc, psv, qdcAlvo) ? 120 : -1;

                        return 80;
                    }
                }
                catch { }

                // For non-panel tables a specific target earns 100, either through an equivalent
                // name key or when the table name contains the target text.
                if (!string.IsNullOrWhiteSpace(q) && !string.Equals(qdcAlvo, BELRAVEL_QDC_TODOS, StringComparison.OrdinalIgnoreCase) && NomesPainelQdcEquivalentes(n, q)) return 100;
                if (!string.IsNullOrWhiteSpace(q) && !string.Equals(qdcAlvo, BELRAVEL_QDC_TODOS, StringComparison.OrdinalIgnoreCase) && n.Contains(q)) return 100;
                // Without a target match, a table whose name looks panel-like still scores 50.
                // This ranks it for the all-panels case, but it falls below the 100 cutoff when a
                // panel is chosen.
                if (n.Contains("QDC") || n.Contains("QUADRO") || n.Contains("PAINEL") || n.Contains("PANEL") || n.Contains("DISTRIBUTION")) return 50;
                return 0;
            }
            catch { return 0; }
        }

        private static bool PareceNomeQdc(string s)
        {
            s = RemoverAcentos(Safe(s)).ToUpperInvariant();
            return s.Contains("QDC") || s.Contains("QUADRO") || s.Contains("PAINEL") || s.Contains("PANEL") || s.Contains("DISTRIBUTION");
        }

        private static void LerTipoCaboDeTabelaPorReflexao(Element tabela, Dictionary<string, string> mapa)
        {
            try
            {
                if (tabela == null || mapa == null) return;

                // Table data is reached by method name through Invocar, so any element exposing
                // GetTableData can be read the same way.
                object tableData = Invocar(tabela, "GetTableData");
                if (tableData == null) return;

                try
                {
                    // The body section is read before the header. Because later reads never
                    // overwrite existing keys, body values win over header values for the same
                    // circuit.
                    object body = Invocar(tableData, "GetSectionData", SectionType.Body);
                    if (body != null) LerTipoCaboDeSecaoTabela(tabela, body, SectionType.Body, mapa);
                }
                catch { }

                try
                {
                    object hdr = Invocar(tableData, "GetSectionData", SectionType.Header);
                    if (hdr != null) LerTipoCaboDeSecaoTabela(tabela, hdr, SectionType.Header, mapa);
                }
                catch { }
            }
            catch { }
        }

        private static void LerTipoCaboDeSecaoTabela(Element tabela, object body, SectionType sectionType, Dictionary<string, string> mapa)
        {
            try
            {
                if (body == null || mapa == null) return;

                // Bounds come from reflected properties, with count-based fallbacks. For example,
                // with no LastRowNumber and NumberOfRows = 10, rows 0 to 9 are read.
                int firstRow = GetIntProp(body, "FirstRowNumber", 0);
                int lastRow = GetIntProp(body, "LastRowNumber", GetIntProp(body, "NumberOfRows", 0) - 1);
                int firstCol = GetIntProp(body, "FirstColumnNumber", 0);
                int lastCol = GetIntProp(body, "LastColumnNumber", GetIntProp(body, "NumberOfColumns", 0) - 1);
                // When neither the last-row nor the row-count property is found, lastRow becomes
                // -1 and the section is skipped. The same happens for columns.
                if (lastRow < firstRow || lastCol < firstCol) return;

                int colCircuito = -1;
                int colTipo = -1;

                // Header detection scans at most 26 rows, from firstRow to firstRow + 25, clipped
                // to the section's last row.
                int lastHeaderRowToScan = Math.Min(lastRow, firstRow + 25);
                for (int r = firstRow; r <= lastHeaderRowToScan; r++)
                {
                    for (int c = firstCol; c <= lastCol; c++)
                    {
                        string h = RemoverAcentos(TextoCelulaTabela(tabela, body, sectionType, r, c)).ToUpperInvariant().Trim();
                        // The first column found for each header is kept, scanning row by row and
                        // left to right within a row.
                        if (colCircuito < 0 && EhCabecalhoCircuito(h)) colCircuito = c;
                        if (colTipo < 0 && EhCabecalhoTipoInstalacaoOuCabo(h)) colTipo = c;
                    }
                    // Scanning stops at the first row by which both headers have been found.
                    if (colCircuito >= 0 && colTipo >= 0) break;
                }

                // A section lacking either the circuit or the type column contributes nothing.
                if (colCircuito < 0 || colTipo < 0) return;

                // Data rows are read from the first row again, so header rows are visited too and
                // must be filtered out by the checks below.
                for (int r = firstRow; r <= lastRow; r++)
                {
                    string rawC = TextoCelulaTabela(tabela, body, sectionType, r, colCircuito);
                    string rawTipo = TextoCelulaTabela(tabela, body, sectionType, r, colTipo);
                    string c = NormalizarCircuito(rawC);
                    string tipoTab = NormalizarTipoCabo(rawTipo);
                    if (string.IsNullOrWhiteSpace(c) || string.IsNullOrWhiteSpace(tipoTab)) continue;
                    // Any circuit cell containing CIRCUIT, for example "CIRCUITO 3", is treated as
                    // header text and its row is skipped.
                    if (EhCabecalhoCircuito(RemoverAcentos(rawC).ToUpperInvariant())) continue;
                    if (EhCabecalhoTipoInstalacaoOuCabo(RemoverAcentos(rawTipo).ToUpperInvariant())) continue;

                    // Existing keys are never overwritten here, which keeps the first table's
                    // value for each circuit.
                    if (!mapa.ContainsKey(c)) mapa[c] = tipoTab;
                    // Also stores the circuit without its trailing capital letters, so "12A" also
                    // fills "12" if that key is empty. A key made only of capital letters strips
                    // to "" and is not stored.
                    string semSufixo = System.Text.RegularExpressions.Regex.Replace(c, "[A-Z]+$", "");
                    if (!string.IsNullOrWhiteSpace(semSufixo) && !mapa.ContainsKey(semSufixo)) mapa[semSufixo] = tipoTab;
                }
            }
            catch { }
        }

        private static string TextoCelulaTabela(Element tabela, object sectionData, SectionType sectionType, int row, int col)
        {
            try
            {
                // Reads the cell text first through the section data's GetCellText(row, col), then
                // through the view's GetCellText(sectionType, row, col). A blank result or an
                // exception moves on to the next source.
                string s = Safe(Invocar(sectionData, "GetCellText", row, col));
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }
            try
            {
                string s = Safe(Invocar(tabela, "GetCellText", sectionType, row, col));
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }
            // Returns "" rather than null when both reads fail, so callers can normalize the text
            // without null checks.
            return "";
        }

        private static void LerTipoCaboDeCircuitosEletricosDoQdc(Document doc, string qdcAlvo, Dictionary<string, string> mapa)
        {
            try
            {
                if (doc == null || mapa == null) return;

                var circuitos = new List<Element>();
                try
                {
                    // Reads every electrical circuit in the project. Panel filtering happens per
                    // circuit further below.
                    circuitos = new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .OfClass(typeof(ElectricalSystem))
                        .ToElements()
                        .ToList();
                }
                catch { circuitos = new List<Element>(); }

                foreach (Element elc in circuitos)
                {
                    try
                    {
                        ElectricalSystem es = elc as ElectricalSystem;
                        if (es == null) continue;

                        // The circuit number comes from the first of these parameters that yields
                        // text, and the CircuitNumber property is tried only when that normalizes
                        // to blank.
                        string circuito = NormalizarCircuito(PrimeiroTexto(es, new string[] {
                            "Número do Circuito", "Numero do Circuito", "Circuit Number", "Circuito", "Circuit",
                            "BELRAVEL_Circuito"
                        }));
                        if (string.IsNullOrWhiteSpace(circuito))
                        {
                            try { circuito = NormalizarCircuito(Safe(es.CircuitNumber)); } catch { }
                        }
                        if (string.IsNullOrWhiteSpace(circuito)) continue;

                        // Takes the first non-empty value among these parameter names. It is
                        // passed through NormalizarTipoCabo so placeholders and header words
                        // become "".
                        string tipo = NormalizarTipoCabo(PrimeiroTexto(es, new string[] {
                            "BELRAVEL — Tipo de Instalação", "BELRAVEL - Tipo de Instalacao", "Tipo de Instalação", "Tipo De Instalação",
                            "Tipo Instalação", "Tipo de Instalacao", "Tipo De Instalacao", "Tipo Instalacao",
                            "Tipo de Cabo", "Tipo Do Cabo", "Cabo", "Método de Instalação", "Metodo de Instalacao",
                            "Instalação", "Instalacao", "Installation Type", "Installation Method", "Cable Type", "Wiring Type"
                        }));

                        // The type is checked before panel membership, so circuits without a type
                        // are skipped without resolving their panel.
                        if (string.IsNullOrWhiteSpace(tipo))
                            continue;

                        if (!CircuitoPertenceAoQdcSelecionado(doc, es, qdcAlvo)) continue;

                        // Unlike the table reader, this overwrites existing keys, and a later
                        // circuit with the same number replaces an earlier one.
                        mapa[circuito] = tipo;
                        string semSufixo = System.Text.RegularExpressions.Regex.Replace(circuito, @"[A-Z]+$", "");
                        // Stores the same type under the key with trailing capital letters
                        // stripped, again overwriting, so "5B" also sets "5".
                        if (!string.IsNullOrWhiteSpace(semSufixo)) mapa[semSufixo] = tipo;
                    }
                    catch { }
                }
            }
            catch { }
        }

        private static bool CircuitoPertenceAoQdcSelecionado(Document doc, ElectricalSystem es, string qdcAlvo)
        {
            // Unlike the panel schedule check, this test accepts when in doubt. A blank target,
            // the all-panels value, an unresolved panel name or any exception each return true.
            try
            {
                if (string.IsNullOrWhiteSpace(RemoverAcentos(NormalizarQdc(qdcAlvo)).ToUpperInvariant()) || string.Equals(qdcAlvo, BELRAVEL_QDC_TODOS, StringComparison.OrdinalIgnoreCase)) return true;

                Element baseEq = null;
                // Reads BaseEquipment directly, then through reflection if that gave nothing, so a
                // failure in the direct read still leaves a second path.
                try { baseEq = es.BaseEquipment; } catch { }
                if (baseEq == null)
                {
                    try
                    {
                        var prop = es.GetType().GetProperty("BaseEquipment");
                        baseEq = prop != null ? prop.GetValue(es, null) as Element : null;
                    }
                    catch { }
                }

                string painel = NormalizarQdc(PrimeiroTexto(baseEq, new string[] {
                    "BELRAVEL_QDC", "BELRAVEL_Painel", "BELRAVEL_Quadro", "QDC", "Quadro", "Painel", "Panel",
                    "Panel Name", "Nome do Painel", "Nome Do Painel", "Nome do Quadro", "Nome Do Quadro", "Name", "Nome"
                }));
                // The element's Name is used only when no listed parameter gives a panel name and
                // a base equipment exists.
                if (string.IsNullOrWhiteSpace(painel) && baseEq != null) painel = NormalizarQdc(baseEq.Name);
                // A circuit whose panel name cannot be determined is counted as belonging to the
                // chosen panel.
                if (string.IsNullOrWhiteSpace(RemoverAcentos(painel).ToUpperInvariant())) return true;
                return NomesPainelQdcEquivalentes(painel, qdcAlvo);
            }
            catch { return true; }
        }

        private static bool TipoCaboInvalido(string s)
        {
            // Treats blanks, "-", "--", "N/A" and names containing placeholder words as no value.
            // Any text containing VARIA, such as "VARIAVEL", is rejected as well.
            string n = RemoverAcentos(Safe(s)).ToUpperInvariant().Trim();
            return string.IsNullOrWhiteSpace(n) || n == "-" || n == "--" || n == "N/A" ||
                   n.Contains("VARIA") || n.Contains("NAO NOMEADO") || n.Contains("NÃO NOMEADO") ||
                   n.Contains("NONAME") || n.Contains("UNNAMED");
        }

        private static bool EhCabecalhoCircuito(string n)
        {
            n = RemoverAcentos(Safe(n)).ToUpperInvariant().Trim();
            // Exact short forms such as CKT are accepted, and so is any text containing CIRCUIT,
            // which also covers CIRCUITO.
            return n == "CIR" || n == "CKT" || n == "CIRCUITO" || n == "CIRCUIT" ||
                   n.Contains("NUMERO DO CIRCUITO") || n.Contains("NÚMERO DO CIRCUITO") ||
                   n.Contains("CIRCUITO") || n.Contains("CIRCUIT");
        }

        private static bool EhCabecalhoTipoInstalacaoOuCabo(string n)
        {
            n = RemoverAcentos(Safe(n)).ToUpperInvariant().Trim();
            // Most labels match as substrings after accents are removed. The bare word CABO
            // matches only as the whole cell, so values that merely contain CABO are not taken for
            // headers.
            return n.Contains("TIPO DE INSTALACAO") || n.Contains("TIPO DE INSTALAÇÃO") ||
                   n.Contains("TIPO INSTALACAO") || n.Contains("TIPO INSTALAÇÃO") ||
                   n.Contains("TIPO DA INSTALACAO") || n.Contains("TIPO DA INSTALAÇÃO") ||
                   n.Contains("METODO DE INSTALACAO") || n.Contains("MÉTODO DE INSTALAÇÃO") ||
                   n.Contains("METODO INSTALACAO") || n.Contains("MÉTODO INSTALAÇÃO") ||
                   n.Contains("TIPO DE CABO") || n.Contains("TIPO DO CABO") ||
                   n == "CABO" ||
                   n.Contains("INSTALLATION TYPE") || n.Contains("INSTALLATION METHOD") ||
                   n.Contains("METHOD OF INSTALLATION") || n.Contains("CABLE TYPE") || n.Contains("WIRING TYPE");
        }

        private static string NormalizarTipoCabo(string s)
        {
            // Campo nativo final:
            // retorna exatamente o valor do "Tipo de Instalação".
            // Não completa, não monta, não usa Cu, não usa metodo, não usa leque.
            s = Safe(s).Trim();
            // A value that is itself header text, or a placeholder rejected by TipoCaboInvalido,
            // becomes "" so callers can skip it with a blank check.
            if (string.IsNullOrWhiteSpace(s)) return "";
            if (EhCabecalhoTipoInstalacaoOuCabo(RemoverAcentos(s).ToUpperInvariant())) return "";
            if (TipoCaboInvalido(s)) return "";
            return s;
        }

        private static void AcrescentarDiagnosticoTipoCabo(Dictionary<string, string> mapa, List<RegistroFiacaoNovo> registros, string qdcSelecionado)
        {
        }

        // Fases reais por circuito lidas da própria tabela/QDC.
        private static Dictionary<string, List<string>> LerFasesPorCircuitoDoQdc(Document doc, string qdcSelecionado)
        {
            // Each circuit key maps to a list of phases, and keys ignore case. The map is returned
            // even if reading stops early on an exception.
            var mapa = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (doc == null) return mapa;
                string qdcAlvo = NormalizarQdc(qdcSelecionado);

                var candidatos = new List<Element>();
                try
                {
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(PanelScheduleView))
                            .Cast<Element>()
                            .Where(e => e != null));
                }
                catch { }

                try
                {
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(ViewSchedule))
                            .Cast<Element>()
                            .Where(e => e != null));
                }
                catch { }

                // Algumas tabelas de painel/QDC podem aparecer como View/Schedule conforme versão do Revit.
                // Mantemos o mesmo universo usado pela leitura de Tipo de Instalação.
                try
                {
                    // Adds panel-like named views the same way as the cable-type reader. Elements
                    // already collected above can appear again and are removed by the id grouping
                    // below.
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .WhereElementIsNotElementType()
                            .OfClass(typeof(View))
                            .Cast<Element>()
                            .Where(e =>
                            {
                                try
                                {
                                    if (e == null) return false;
                                    View v = e as View;
                                    if (v == null) return false;
                                    if (v.IsTemplate) return false;

                                    string n = RemoverAcentos(Safe(v.Name)).ToUpperInvariant();
                                    return n.Contains("QDC") || n.Contains("QUADRO") || n.Contains("PAINEL") ||
                                           n.Contains("PANEL") || n.Contains("DISTRIBUTION");
                                }
                                catch { return false; }
                            }));
                }
                catch { }

                // Uses the same deduplication and priority ordering as the cable-type reader, so
                // the highest-scored tables are read first.
                candidatos = candidatos
                    .Where(e => e != null)
                    .GroupBy(e => BelravelIdLong(e.Id))
                    .Select(g => g.First())
                    .OrderByDescending(e => PrioridadeTabelaQdc(doc, e, qdcAlvo))
                    .ThenBy(e => Safe(e.Name), StringComparer.OrdinalIgnoreCase)
                    .ToList();

                foreach (Element tabela in candidatos)
                {
                    try
                    {
                        int prio = PrioridadeTabelaQdc(doc, tabela, qdcAlvo);
                        // Applies the same 100-point cutoff when a specific panel is chosen, which
                        // leaves only matching panel schedules and tables with matching names.
                        if (!string.IsNullOrWhiteSpace(qdcAlvo) && !string.Equals(qdcAlvo, BELRAVEL_QDC_TODOS, StringComparison.OrdinalIgnoreCase) && prio < 100)
                            continue;

                        // Phases come only from tables here; unlike the cable-type reader, no
                        // electrical circuit pass follows.
                        LerFasesDeTabelaPorReflexao(tabela, mapa);
                    }
                    catch { }
                }
            }
            catch { }

            // Returns the map even when no table matched, so callers get an empty map rather than
            // null.
            return mapa;
        }
    }
}
