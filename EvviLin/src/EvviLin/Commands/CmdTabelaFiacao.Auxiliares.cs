/*
 * Helpers for the wiring-table command. They read and write element parameters by name with
 * lenient type conversion, normalize and rank conductor, section and circuit labels, and find the
 * real panel (QDC) names so wiring records can be filtered to one panel's scope. They also look up
 * each circuit's description on its panel, find the space that holds an element and shape the
 * generated schedules. Almost every helper catches its own exceptions and falls back to "", 0,
 * null or doing nothing, so one bad element or API call does not stop table generation. Matching
 * between spellings goes through normalized keys without accents, case or separators. Some
 * schedule styling is reached through reflection helpers that return null on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao
    {
        // Mesmo schema de fiação gravado pelas Eletrocalhas e pela Fiação Automática.
        private static readonly Guid BELRAVEL_FIACAO_QUANT_SCHEMA_GUID = CmdEletrocalhas.BELRAVEL_FIACAO_QUANT_SCHEMA_GUID;

        private static readonly string[] ParametrosTexto = new string[]
        {
            "BELRAVEL_Registro_Tipo", "BELRAVEL_Tabela_Tipo", "BELRAVEL_QDC", "BELRAVEL_Ambiente", "BELRAVEL_Ambiente_Titulo",
            "BELRAVEL_Circuito", "BELRAVEL_Condutor", "BELRAVEL_Secao_mm2", "BELRAVEL_Tipo_Cabo", "BELRAVEL_Cor",
            "BELRAVEL_Item", "BELRAVEL_Valor", "BELRAVEL_Bloco", "BELRAVEL_Origem", "BELRAVEL_Eletroduto_Id"
        };

        private static readonly string[] ParametrosNumero = new string[]
        {
            "BELRAVEL_Qtd_Condutores", "BELRAVEL_Sobra_Percentual", "BELRAVEL_Ordem",
            "BELRAVEL_Eletroduto_m_Num", "BELRAVEL_Liquido_m_Num", "BELRAVEL_Final_m_Num"
        };

        // Os comprimentos vão em metros como número (*_m_Num); nenhum campo usa a unidade de
        // comprimento do Revit, que guardaria pés.
        private static readonly string[] ParametrosComprimento = new string[0];

        /// <summary>
        /// Forwards to the shared compact message box so both commands show the same dialog.
        /// </summary>
        private static void BelravelShowCompactMessage(string title, string headerTitle, string message, string okText)
        {
            CmdEletrocalhas.BelravelShowCompactMessage(title, headerTitle, message, okText);
        }

        // -------------------------------------------------------------
        // Parâmetros e reflexão
        // -------------------------------------------------------------

        private static string LerTextoParametro(Element e, string nome)
        {
            // Missing element, blank name, absent parameter or any exception all yield "".
            try
            {
                if (e == null || string.IsNullOrWhiteSpace(nome))
                    return "";

                Parameter p = e.LookupParameter(nome);
                if (p == null)
                    return "";

                // String storage is read first; for other storage types, or an empty string, the
                // display text is used, so a numeric parameter comes back formatted with its
                // units.
                string texto = p.StorageType == StorageType.String ? p.AsString() : "";
                if (string.IsNullOrWhiteSpace(texto))
                    texto = p.AsValueString();

                return Safe(texto);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// O primeiro parâmetro da lista com texto preenchido vence; sem elemento ou sem valor,
        /// devolve "".
        /// </summary>
        private static string PrimeiroTexto(Element e, string[] nomes)
        {
            if (e == null || nomes == null)
                return "";

            foreach (string nome in nomes)
            {
                string v = LerTextoParametro(e, nome);
                if (!string.IsNullOrWhiteSpace(v))
                    return v;
            }

            return "";
        }

        /// <summary>
        /// Converts any storage type to a non-negative count, 0 when there is no value: a double of
        /// 2.5 rounds away from zero to 3, text such as "4 fios" reads as 4, and negatives clamp to
        /// 0.
        /// </summary>
        private static int LerQuantidadeParametroCondutor(Parameter p)
        {
            try
            {
                if (p == null || !p.HasValue)
                    return 0;

                if (p.StorageType == StorageType.Integer)
                    return Math.Max(0, p.AsInteger());

                if (p.StorageType == StorageType.Double)
                    return Math.Max(0, (int)Math.Round(p.AsDouble(), MidpointRounding.AwayFromZero));

                string txt = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                double v;
                return TryParseDoubleBelravel(txt, out v) ? Math.Max(0, (int)Math.Round(v, MidpointRounding.AwayFromZero)) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Text parameters get the cleaned string. Numeric ones parse the first number in the text
        /// and go through the double overload, e.g. "2,5" sets an integer parameter to 3.
        /// Unparseable text and other storage types leave the parameter unchanged.
        /// </summary>
        private static void SetParam(Element e, string nome, string valor)
        {
            try
            {
                Parameter p = e != null ? e.LookupParameter(nome) : null;
                if (p == null || p.IsReadOnly) return;

                if (p.StorageType == StorageType.String)
                    p.Set(Safe(valor));
                else if (p.StorageType == StorageType.Integer || p.StorageType == StorageType.Double)
                {
                    double v;
                    if (TryParseDoubleBelravel(valor, out v))
                        SetParam(e, nome, v);
                }
            }
            catch { }
        }

        /// <summary>
        /// The value is stored in whichever storage type the parameter has; for text it is written
        /// with invariant digits.
        /// </summary>
        private static void SetParam(Element e, string nome, int valor)
        {
            try
            {
                Parameter p = e != null ? e.LookupParameter(nome) : null;
                if (p == null || p.IsReadOnly) return;

                if (p.StorageType == StorageType.Integer)
                    p.Set(valor);
                else if (p.StorageType == StorageType.Double)
                    p.Set((double)valor);
                else if (p.StorageType == StorageType.String)
                    p.Set(valor.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// Text parameters get at most two decimals with a comma separator: 2.456 becomes "2,46"
        /// and 3.0 becomes "3". Integer parameters round away from zero.
        /// </summary>
        private static void SetParam(Element e, string nome, double valor)
        {
            try
            {
                Parameter p = e != null ? e.LookupParameter(nome) : null;
                if (p == null || p.IsReadOnly) return;

                if (p.StorageType == StorageType.Double)
                    p.Set(valor);
                else if (p.StorageType == StorageType.Integer)
                    p.Set((int)Math.Round(valor, MidpointRounding.AwayFromZero));
                else if (p.StorageType == StorageType.String)
                    p.Set(valor.ToString("0.##", CultureInfo.InvariantCulture).Replace(".", ","));
            }
            catch { }
        }

        /// <summary>Chama por reflexão um método pelo nome (CmdFiacao.InvocarFiacao); qualquer falha devolve null.</summary>
        private static object Invocar(object alvo, string metodo, params object[] args)
        {
            return CmdFiacao.InvocarFiacao(alvo, metodo, args);
        }

        private static int GetIntProp(object alvo, string prop, int fallback)
        {
            return CmdFiacao.GetIntPropFiacao(alvo, prop, fallback);
        }

        /// <summary>
        /// Does nothing unless the property exists, is writable, is an enum and has a member whose
        /// name matches valorEnum exactly, case included.
        /// </summary>
        private static void SetEnumPropByReflection(object obj, string propName, string valorEnum)
        {
            try
            {
                if (obj == null) return;
                PropertyInfo pi = obj.GetType().GetProperty(propName);
                if (pi == null || !pi.CanWrite || !pi.PropertyType.IsEnum) return;
                if (!Enum.GetNames(pi.PropertyType).Contains(valorEnum)) return;
                pi.SetValue(obj, Enum.Parse(pi.PropertyType, valorEnum), null);
            }
            catch { }
        }

        /// <summary>
        /// Aceita vírgula ou ponto decimal e lê só o primeiro número do texto: "2,5 m" dá 2.5.
        /// </summary>
        private static bool TryParseDoubleBelravel(string texto, out double valor)
        {
            // valor stays 0 whenever the result is false.
            valor = 0;
            // The pattern takes digits with an optional comma or dot fraction and ignores any text
            // around them, so "seção 2,5 mm²" gives "2,5", which becomes 2.5 once the comma is
            // turned into a dot.
            Match m = Regex.Match(Safe(texto), @"[-+]?\d+(?:[\.,]\d+)?");
            if (!m.Success)
                return false;

            return double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        // -------------------------------------------------------------
        // Condutores, seções e circuitos
        // -------------------------------------------------------------

        /// <summary>
        /// Nome canônico do condutor: "Fase A/B/C", "Fase" (fase genérica, sem letra), "Neutro",
        /// "Terra", "Retorno" ou "Paralelo"; acentos, caixa e espaços repetidos são ignorados. Texto
        /// não reconhecido volta apenas aparado.
        /// </summary>
        private static string NormalizarCondutorParametro(string texto)
        {
            // Accents are removed, the text is upper-cased and runs of spaces collapse, so "fase
            // á" and "FASEA" both map to "Fase A"; a bare letter A, B or C also counts as that
            // phase.
            string txt = Regex.Replace(RemoverAcentos(Safe(texto)).ToUpperInvariant(), @"\s+", " ").Trim();

            if (txt == "FASE A" || txt == "FASEA" || txt == "A") return "Fase A";
            if (txt == "FASE B" || txt == "FASEB" || txt == "B") return "Fase B";
            if (txt == "FASE C" || txt == "FASEC" || txt == "C") return "Fase C";
            if (txt == "FASE") return "Fase";
            if (txt == "NEUTRO") return "Neutro";
            if (txt == "TERRA") return "Terra";
            if (txt == "RETORNO") return "Retorno";
            if (txt == "PARALELO") return "Paralelo";

            // The fallback is the original text, not the upper-cased form.
            return Safe(texto);
        }

        private static int OrdemCondutor(string condutor)
        {
            // Fases com letra vêm antes da fase genérica; o que não é reconhecido fica por último.
            string n = RemoverAcentos(Safe(condutor)).ToUpperInvariant();
            // The checks use Contains and run in order, so the lettered phases must be tested
            // before the plain "FASE" test, which would otherwise catch them all.
            if (n.Contains("FASE A")) return 1;
            if (n.Contains("FASE B")) return 2;
            if (n.Contains("FASE C")) return 3;
            if (n.Contains("FASE")) return 4;
            if (n.Contains("NEUTRO")) return 5;
            if (n.Contains("TERRA")) return 6;
            if (n.Contains("RETORNO")) return 7;
            if (n.Contains("PARALELO")) return 8;
            return 99;
        }

        /// <summary>
        /// Ranks sections numerically, so "2,5" sorts before "10"; a section with no number gets
        /// MaxValue and goes last.
        /// </summary>
        private static double OrdemSecao(string secao)
        {
            double v;
            return TryParseDoubleBelravel(NormalizarSecao(secao), out v) ? v : double.MaxValue;
        }

        /// <summary>
        /// Ordena pelo primeiro número do circuito ("12A" fica logo depois de "12"); circuitos sem
        /// número, como "Manual", vão para o fim.
        /// </summary>
        private static double OrdemCircuito(string circuito)
        {
            string c = NormalizarCircuito(circuito);
            // The pattern skips leading non-digits, then takes the first run of digits and at most
            // one upper-case letter right after it; "12,13" ranks by 12 alone.
            Match m = Regex.Match(c, @"^\D*(\d+)([A-Z]?)");
            if (!m.Success)
                return double.MaxValue;

            double n = ParseInt(m.Groups[1].Value);
            // The letter group always succeeds, possibly empty, so the length decides: "12A" gives
            // 12.01 and "12B" gives 12.02.
            if (m.Groups[2].Success && m.Groups[2].Value.Length == 1)
                n += (m.Groups[2].Value[0] - 'A' + 1) / 100.0;
            return n;
        }

        /// <summary>
        /// Cores usuais dos condutores (NBR 5410: neutro azul-claro, proteção verde-amarelo).
        /// </summary>
        private static string CorCondutor(string condutor)
        {
            // Anything that does not normalize to one of the listed conductors gets an empty
            // colour.
            string c = NormalizarCondutorParametro(condutor);
            switch (c)
            {
                case "Fase A": return "Vermelho";
                case "Fase B": return "Preto";
                case "Fase C": return "Branco";
                case "Fase": return "Vermelho";
                case "Paralelo": return "Vermelho";
                case "Neutro": return "Azul Claro";
                case "Terra": return "Verde-Amarelo";
                case "Retorno": return "Amarelo";
            }
            return "";
        }

        // -------------------------------------------------------------
        // QDC
        // -------------------------------------------------------------

        private static bool EhTodosQdcsSelecionados(string qdc)
        {
            string v = RemoverAcentos(Safe(qdc)).ToUpperInvariant();
            return string.IsNullOrWhiteSpace(v) ||
                   string.Equals(v, RemoverAcentos(BELRAVEL_QDC_TODOS).ToUpperInvariant(), StringComparison.OrdinalIgnoreCase) ||
                   v.StartsWith("TODOS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chave de comparação de QDC: sem acentos, sem caixa e sem espaços, hífens, sublinhados e
        /// pontos, então "QDC-01" e "qdc 01" têm a mesma chave.
        /// </summary>
        private static string ChaveComparacaoQdc(string qdc)
        {
            return Regex.Replace(RemoverAcentos(NormalizarQdc(qdc)).ToUpperInvariant(), @"[\s\-_\.]+", "");
        }

        /// <summary>
        /// Panel-name parameters are tried in the listed order, English and Portuguese spellings
        /// included; only when all are blank does the element name stand in.
        /// </summary>
        private static string NomeQdcDoPainel(Element painel)
        {
            if (painel == null)
                return "";

            string nome = NormalizarQdc(PrimeiroTexto(painel, new string[] {
                "BELRAVEL_QDC", "BELRAVEL_Painel", "BELRAVEL_Quadro", "Panel Name", "Nome do Painel", "Nome Do Painel",
                "Nome do Quadro", "Nome Do Quadro"
            }));

            if (string.IsNullOrWhiteSpace(nome))
                nome = NormalizarQdc(painel.Name);

            return nome;
        }

        /// <summary>
        /// Painéis que alimentam circuitos no modelo, mais os equipamentos elétricos com nome de
        /// quadro; nomes genéricos ficam de fora e cada QDC aparece uma vez.
        /// </summary>
        private static List<string> ObterQdcsReaisDoDocumento(Document doc)
        {
            List<string> nomes = new List<string>();

            try
            {
                if (doc == null)
                    return nomes;

                // Every circuit's feeding equipment is taken without a name check; a circuit
                // without one yields "" and is dropped in the filter below.
                foreach (ElectricalSystem es in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
                {
                    try
                    {
                        nomes.Add(NomeQdcDoPainel(es.BaseEquipment));
                    }
                    catch { }
                }

                // Loose electrical equipment enters only when its name looks like a panel name, so
                // plain devices stay out.
                foreach (Element eq in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalEquipment).OfClass(typeof(FamilyInstance)))
                {
                    string nome = NomeQdcDoPainel(eq);
                    if (PareceNomeQdc(nome))
                        nomes.Add(nome);
                }
            }
            catch { }

            // Blank and generic names are dropped, and duplicates by comparison key keep the first
            // spelling met, so "QDC-01" and "qdc 01" leave one entry; the result is sorted
            // case-insensitively.
            List<string> resultado = new List<string>();
            foreach (string n in nomes)
            {
                if (string.IsNullOrWhiteSpace(n) || EhQdcGenerico(n))
                    continue;
                if (!resultado.Any(x => string.Equals(ChaveComparacaoQdc(x), ChaveComparacaoQdc(n), StringComparison.OrdinalIgnoreCase)))
                    resultado.Add(n);
            }

            return resultado.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Copies the listed options with only the selected panel replaced; null options start from
        /// a new default instance.
        /// </summary>
        private static TabelaFiacaoOpcoes ClonarOpcoesParaQdc(TabelaFiacaoOpcoes opcoes, string qdc)
        {
            TabelaFiacaoOpcoes o = opcoes ?? new TabelaFiacaoOpcoes();
            return new TabelaFiacaoOpcoes
            {
                QdcSelecionado = NormalizarQdc(qdc),
                SobraPercentual = o.SobraPercentual,
                ArredondamentoM = o.ArredondamentoM,
                GerarDetalhada = o.GerarDetalhada,
                GerarResumoCabos = o.GerarResumoCabos,
                GerarPorCircuito = o.GerarPorCircuito,
                GerarCabosPorAmbiente = o.GerarCabosPorAmbiente,
                GerarListaCabos = o.GerarListaCabos,
                GerarResumoFiacao = o.GerarResumoFiacao,
                ProjetoNome = o.ProjetoNome,
                VistaBaseNome = o.VistaBaseNome
            };
        }

        /// <summary>
        /// Registros do QDC do escopo, comparados pela chave de QDC; registros sem QDC ou com QDC
        /// genérico não entram em nenhum escopo.
        /// </summary>
        private static List<RegistroFiacaoNovo> PrepararRegistrosParaEscopoQdc(
            List<RegistroFiacaoNovo> registros,
            string qdcEscopo,
            List<string> qdcsReais,
            string qdcSolicitado,
            List<string[]> diag)
        {
            // The caller's records are changed in place: matched records get their Qdc renamed to
            // the scope name.
            List<RegistroFiacaoNovo> resultado = new List<RegistroFiacaoNovo>();
            if (registros == null)
                return resultado;

            string chaveEscopo = ChaveComparacaoQdc(qdcEscopo);
            int semQdc = 0;

            foreach (RegistroFiacaoNovo r in registros)
            {
                if (r == null)
                    continue;

                // Records of other real panels are skipped without a diagnostic; only records with
                // no panel, or a generic one, are counted.
                string q = NormalizarQdc(r.Qdc);
                if (string.IsNullOrWhiteSpace(q) || EhQdcGenerico(q))
                {
                    semQdc++;
                    continue;
                }

                if (string.Equals(ChaveComparacaoQdc(q), chaveEscopo, StringComparison.OrdinalIgnoreCase))
                {
                    // Grafias equivalentes ("QDC 01") passam a usar o nome do escopo, que é o valor
                    // do filtro de QDC dos schedules.
                    r.Qdc = NormalizarQdc(qdcEscopo);
                    resultado.Add(r);
                }
            }

            // One diagnostic row sums every record left without a panel and lists the real panel
            // names for comparison.
            if (semQdc > 0)
                AddDiagTabelaQdcs(diag, "SEM_QDC_FORA_DO_ESCOPO", qdcSolicitado, qdcEscopo, semQdc, 0, "",
                    "Registros sem QDC identificado. QDCs reais: " + string.Join(" | ", qdcsReais ?? new List<string>()));

            return resultado;
        }

        /// <summary>
        /// One diagnostic row per normalized panel name, records with a blank panel forming their
        /// own group, each listing its distinct circuits.
        /// </summary>
        private static void DiagnosticarDistribuicaoRegistrosPorQdc(List<string[]> diag, List<RegistroFiacaoNovo> registros, string qdcSolicitado)
        {
            if (diag == null || registros == null)
                return;

            foreach (var g in registros
                .Where(r => r != null)
                .GroupBy(r => NormalizarQdc(r.Qdc), StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                AddDiagTabelaQdcs(diag, "DISTRIBUICAO_QDC", qdcSolicitado, g.Key, g.Count(), 0, "",
                    "Circuitos: " + string.Join(" | ", g.Select(x => NormalizarCircuito(x.Circuito)).Distinct(StringComparer.OrdinalIgnoreCase)));
            }
        }

        private static void AdicionarResumoFasesAoDiagnostico(List<string[]> diag, List<RegistroFiacaoNovo> registros)
        {
            if (diag == null || registros == null)
                return;

            // Groups by panel and circuit, so the same circuit number on two panels stays
            // separate.
            foreach (var g in registros
                .Where(r => r != null)
                .GroupBy(r => NormalizarQdc(r.Qdc) + "|" + NormalizarCircuito(r.Circuito), StringComparer.OrdinalIgnoreCase))
            {
                RegistroFiacaoNovo primeiro = g.First();
                // Only conductors that count as phases are listed, distinct and in conductor rank,
                // e.g. "Fase A + Fase B".
                List<string> fases = g.Select(x => NormalizarCondutorParametro(x.Condutor))
                    .Where(EhFaseCondutor)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(OrdemCondutor)
                    .ToList();

                // Twelve-column row: the phase list sits in the fifth column, the panel in the
                // ninth, the circuit in the eleventh and the record count in the last.
                diag.Add(new[]
                {
                    "RESUMO_FASES", "", "", "", string.Join(" + ", fases), "", "", "",
                    Safe(primeiro.Qdc), "", NormalizarCircuito(primeiro.Circuito), "Registros: " + g.Count().ToString(CultureInfo.InvariantCulture)
                });
            }
        }

        private static void GravarCsvDiagnosticoTabelaFiacaoNova(List<string[]> diag)
        {
        }

        // -------------------------------------------------------------
        // Descrições dos circuitos no QDC
        // -------------------------------------------------------------

        /// <summary>
        /// Descrição (nome da carga) de cada circuito do QDC, pela chave normalizada do circuito.
        /// </summary>
        private static Dictionary<string, string> LerDescricoesPorCircuitoDoQdc(Document doc, string qdc)
        {
            // Keys compare case-insensitively; the lookup helpers below normalize the circuit the
            // same way before searching.
            var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (doc == null)
                    return mapa;

                foreach (ElectricalSystem es in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
                {
                    try
                    {
                        if (!CircuitoPertenceAoQdcSelecionado(doc, es, qdc))
                            continue;

                        string circuito = "";
                        // The circuit number property is tried first; the parameter names are only
                        // a fallback when it is blank or throws.
                        try { circuito = NormalizarCircuito(es.CircuitNumber); } catch { }
                        if (string.IsNullOrWhiteSpace(circuito))
                            circuito = NormalizarCircuito(PrimeiroTexto(es, new[] { "Circuit Number", "Número do Circuito", "Numero do Circuito" }));
                        if (string.IsNullOrWhiteSpace(circuito))
                            continue;

                        string descricao = NormalizarDescricaoCircuito(PrimeiroTexto(es, new[]
                        {
                            "BELRAVEL_Descricao", "Descrição", "Descricao", "Nome da carga", "Nome da Carga", "Load Name"
                        }));

                        // The first non-blank description found for a circuit wins; later systems
                        // with the same number do not overwrite it.
                        if (!string.IsNullOrWhiteSpace(descricao) && !mapa.ContainsKey(circuito))
                            mapa[circuito] = descricao;
                    }
                    catch { }
                }
            }
            catch { }

            return mapa;
        }

        private static string NormalizarDescricaoCircuito(string descricao)
        {
            // Collapses any run of whitespace, line breaks included, into one space.
            return Regex.Replace(Safe(descricao), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Exact lookup only, after normalizing the circuit; "" when absent.
        /// </summary>
        private static string ObterDescricaoCircuitoExataV112(Dictionary<string, string> mapa, string circuito)
        {
            string d;
            if (mapa != null && mapa.TryGetValue(NormalizarCircuito(circuito), out d))
                return NormalizarDescricaoCircuito(d);
            return "";
        }

        /// <summary>
        /// Busca a descrição pelo circuito exato, depois sem sufixo de letra, depois por um dos
        /// números do circuito (ou por um circuito do QDC que contenha esse número). Sem nada,
        /// devolve "Sem descrição no QDC".
        /// </summary>
        private static string ObterDescricaoCircuito(Dictionary<string, string> mapa, string circuito)
        {
            const string semDescricao = "Sem descrição no QDC";
            if (mapa == null || mapa.Count == 0)
                return semDescricao;

            // For "12A" with only "12" in the map, the exact lookup fails and the letter-stripped
            // lookup finds "12". For "12,14" each number is tried alone, and the key scan below is
            // skipped because there are two numbers.
            string c = NormalizarCircuito(circuito);
            string d = ObterDescricaoCircuitoExataV112(mapa, c);
            if (!string.IsNullOrWhiteSpace(d)) return d;

            d = ObterDescricaoCircuitoExataV112(mapa, Regex.Replace(c, "[A-Z]+$", ""));
            if (!string.IsNullOrWhiteSpace(d)) return d;

            List<string> numeros = Regex.Matches(c, @"\d+").Cast<Match>().Select(m => m.Value).ToList();
            foreach (string n in numeros)
            {
                d = ObterDescricaoCircuitoExataV112(mapa, n);
                if (!string.IsNullOrWhiteSpace(d)) return d;
            }

            if (numeros.Count == 1)
            {
                // A key matches only on a whole number, so "7" finds "7,9" but not "17"; with
                // several matches the lowest-ranked circuit wins.
                string chave = mapa.Keys
                    .Where(k => Regex.Matches(k, @"\d+").Cast<Match>().Any(m => m.Value == numeros[0]))
                    .OrderBy(OrdemCircuito)
                    .FirstOrDefault();
                if (chave != null)
                    return ObterDescricaoCircuitoExataV112(mapa, chave);
            }

            return semDescricao;
        }

        private static bool DescricaoIgualV109(string a, string b)
        {
            // Only letters and digits are compared, after removing accents and case, so "Chuveiro
            // - Banho" equals "CHUVEIRO BANHO"; an empty description never equals anything.
            string x = Regex.Replace(RemoverAcentos(NormalizarDescricaoCircuito(a)).ToUpperInvariant(), @"[^A-Z0-9]+", "");
            string y = Regex.Replace(RemoverAcentos(NormalizarDescricaoCircuito(b)).ToUpperInvariant(), @"[^A-Z0-9]+", "");
            return !string.IsNullOrWhiteSpace(x) && string.Equals(x, y, StringComparison.Ordinal);
        }

        /// <summary>
        /// Um circuito simples que o QDC não tem, mas cuja descrição é a de um circuito pareado
        /// vizinho ("n,n+1" ou "n-1,n"), é agrupado nesse par; os demais ficam como estão.
        /// </summary>
        private static string CircuitoAgrupadoPorDescricaoV109(string circuito, Dictionary<string, string> mapa)
        {
            // Only plain positive integers missing from the map are candidates; "5A", "5,6" and
            // known circuits come back unchanged.
            string c = NormalizarCircuito(circuito);
            int n;
            if (mapa == null || mapa.Count == 0 || mapa.ContainsKey(c) ||
                !int.TryParse(c, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) || n <= 0)
                return c;

            // The description may itself come from a paired key containing n, through the
            // whole-number match in ObterDescricaoCircuito.
            string descricao = ObterDescricaoCircuito(mapa, c);
            // "n,n+1" is tried before "n-1,n": for circuit 5 the order is "5,6" then "4,5", and
            // circuit 1 tries only "1,2".
            var candidatos = new List<string> { n.ToString(CultureInfo.InvariantCulture) + "," + (n + 1).ToString(CultureInfo.InvariantCulture) };
            if (n > 1) candidatos.Add((n - 1).ToString(CultureInfo.InvariantCulture) + "," + n.ToString(CultureInfo.InvariantCulture));

            foreach (string par in candidatos)
            {
                if (mapa.ContainsKey(par) && DescricaoIgualV109(descricao, ObterDescricaoCircuitoExataV112(mapa, par)))
                    return par;
            }

            return c;
        }

        // -------------------------------------------------------------
        // Ambiente do elemento
        // -------------------------------------------------------------

        /// <summary>
        /// Nome do espaço (Space) que contém o meio do elemento, à sua altura ou à meia-altura do espaço
        /// (como na Fiação), ou "" quando nenhum o contém.
        /// </summary>
        private static string ObterAmbientePorElemento(Document doc, Element e)
        {
            try
            {
                if (doc == null || e == null)
                    return "";

                // A curve-based element is located at its midpoint and a point-based one at its
                // point; other elements have no point and get "".
                XYZ ponto = null;
                LocationCurve lc = e.Location as LocationCurve;
                LocationPoint lp = e.Location as LocationPoint;
                if (lc != null && lc.Curve != null)
                    ponto = lc.Curve.Evaluate(0.5, true);
                else if (lp != null)
                    ponto = lp.Point;
                if (ponto == null)
                    return "";

                // Every space of the document, on any level, is tested on each call, and the first
                // one that holds the point gives the name.
                foreach (Space s in new FilteredElementCollector(doc).OfClass(typeof(SpatialElement)).OfType<Space>())
                {
                    try
                    {
                        if (CmdFiacao.PontoEstaNoEspaco(s, ponto))
                            return Safe(s.Name);
                    }
                    catch { }
                }
            }
            catch { }

            return "";
        }

        // -------------------------------------------------------------
        // Schedules
        // -------------------------------------------------------------

        /// <summary>
        /// Acrescenta ao schedule o campo do parâmetro com o título dado; null quando o parâmetro
        /// não está entre os campos agendáveis.
        /// </summary>
        private static ScheduleField AdicionarCampo(ScheduleDefinition def, Dictionary<string, SchedulableField> mapa, string parametro, string titulo, Document doc)
        {
            try
            {
                SchedulableField sf;
                // The parameter name is trimmed before lookup, so the map must be keyed by trimmed
                // names.
                if (def == null || mapa == null || string.IsNullOrWhiteSpace(parametro) || !mapa.TryGetValue(parametro.Trim(), out sf) || sf == null)
                    return null;

                ScheduleField campo = def.AddField(sf);
                if (campo != null && !string.IsNullOrWhiteSpace(titulo))
                    campo.ColumnHeading = titulo;
                return campo;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Largura da coluna em milímetros de papel, convertida para pés; campo ausente é ignorado.
        /// </summary>
        private static void AjustarLarguraCampo(Dictionary<string, ScheduleField> campos, string parametro, double larguraMm)
        {
            // 70 mm of paper is 70 / 304.8 ≈ 0.23 ft. A field that was not created is skipped
            // silently.
            ScheduleField sf;
            if (campos != null && campos.TryGetValue(parametro, out sf) && sf != null)
                SetPropByReflection(sf, "GridColumnWidth", larguraMm / 304.8);
        }

        private static void AjustarLarguraResumoFiacao(Dictionary<string, ScheduleField> campos)
        {
            // Only these columns get fixed widths; the remaining columns keep the widths they
            // already have.
            AjustarLarguraCampo(campos, "BELRAVEL_Item", 70.0);
            AjustarLarguraCampo(campos, "BELRAVEL_Valor", 55.0);
        }

        private static void AjustarLarguraQuantidadesPorAmbienteLimpa(Dictionary<string, ScheduleField> campos)
        {
            AjustarLarguraCampo(campos, "BELRAVEL_Item", 45.0);
            AjustarLarguraCampo(campos, "BELRAVEL_Condutor", 55.0);
            AjustarLarguraCampo(campos, "BELRAVEL_Cor", 22.0);
            AjustarLarguraCampo(campos, "BELRAVEL_Qtd_Condutores", 12.0);
        }

        private static void AjustarLarguraTabelasDeCabos(Dictionary<string, ScheduleField> campos)
        {
            AjustarLarguraCampo(campos, "BELRAVEL_Tipo_Cabo", 50.0);
            AjustarLarguraCampo(campos, "BELRAVEL_Condutor", 25.0);
            AjustarLarguraCampo(campos, "BELRAVEL_Cor", 22.0);
        }

        /// <summary>
        /// Corpo verde-claro (#EBF8EB), texto preto e centralizado em cada coluna criada.
        /// </summary>
        private static void AplicarCorpoVerdeClaroNosCampos(Dictionary<string, ScheduleField> campos)
        {
            if (campos == null)
                return;

            // Hidden fields are skipped; each visible field gets its own new style object, and a
            // failed reflective SetStyle is ignored.
            foreach (ScheduleField sf in campos.Values)
            {
                try
                {
                    if (sf == null || sf.IsHidden) continue;
                    TableCellStyle estilo = CriarEstiloVisualCelula(new Color(235, 248, 235), new Color(0, 0, 0), false);
                    DefinirAlinhamentoCentralTableCellStyle(estilo);
                    Invocar(sf, "SetStyle", estilo);
                }
                catch { }
            }
        }

        /// <summary>
        /// Depois da regeneração, com as linhas já preenchidas, aplica às tabelas geradas as linhas
        /// listradas nativas e o fundo das linhas de dados.
        /// </summary>
        private static void OrganizarAberturaSchedules(Document doc, TabelaFiacaoOpcoes opcoes)
        {
            try
            {
                if (doc == null || opcoes == null)
                    return;

                // Only schedules whose names match the tables generated for these options,
                // ignoring case, are touched; other schedules in the model are left as they are.
                HashSet<string> nomes = new HashSet<string>(NomesTabelasGeradasParaOpcoes(opcoes), StringComparer.OrdinalIgnoreCase);

                foreach (ViewSchedule vs in new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>())
                {
                    try
                    {
                        if (vs == null || !nomes.Contains(vs.Name)) continue;

                        AplicarZebradoNativoSchedule(vs);

                        // Table data and the body section are reached by reflection; if either
                        // comes back null, only the native banding above is applied.
                        object tableData = Invocar(vs, "GetTableData");
                        object corpo = tableData != null ? Invocar(tableData, "GetSectionData", SectionType.Body) : null;
                        if (corpo != null)
                            AplicarEstiloZebradoLinhasSchedule(vs, corpo, Safe(vs.Name));
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
