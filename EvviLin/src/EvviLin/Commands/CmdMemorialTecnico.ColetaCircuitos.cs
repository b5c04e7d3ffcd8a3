/*
 * Builds the data for a technical report from a Revit document. ColetarCircuitos turns each
 * electrical system into a CircuitoInfo. ColetarEletrodutos turns each conduit into an
 * EletrodutoInfo, adding stored tab-separated records from extensible storage. Values are read
 * through helpers that take lists of alternative parameter names, and numbers of zero or less
 * count as missing, so later fallbacks can fill them. CompletarRelacoesPaineis needs
 * dados.Circuitos and dados.Paineis both filled to link a circuit to its feeding and fed panels.
 * The diagnostic methods append CSV rows to dados.Diagnostico, and GerarPdfComNavegador prints a
 * finished HTML file to PDF with a headless Chromium browser.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        /// <summary>
        /// Only positive numbers from the stored record replace values already in info, so it can
        /// refine a parameter-based reading but never blank one. The catch swallows every
        /// exception, so a malformed entity or schema mismatch leaves info as it was.
        /// </summary>
        private static void LerMetadadosMemorialEletroduto(Element eletroduto, EletrodutoInfo info)
        {
            if (eletroduto == null || info == null) return;

            try
            {
                // Schema.Lookup returns null when no schema with this GUID is loaded in the
                // session; the null-conditional call and the check below then end the method
                // quietly.
                Schema schema = Schema.Lookup(new Guid("18AA8663-DDA3-4F70-8AAB-BFD7BD2A5627"));
                Field field = schema?.GetField("DadosMemorialEletroduto");
                if (schema == null || field == null) return;

                Entity entity = eletroduto.GetEntity(schema);
                // An entity is invalid when the element carries no data for this schema, which is
                // the usual case for conduits never processed.
                if (!entity.IsValid()) return;

                string bruto = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(bruto)) return;

                string[] p = bruto.Split('\t');
                // The stored value is a tab-separated record whose first field must be the tag
                // "BELRAVEL_MEM_CONDUIT_V1" (case-insensitive) followed by at least five numbers; any
                // other shape is ignored and the fields keep their prior values.
                if (p.Length < 6 || !string.Equals(p[0], "BELRAVEL_MEM_CONDUIT_V1", StringComparison.OrdinalIgnoreCase))
                    return;

                double diametroInterno;
                double areaInterna;
                double areaOcupada;
                double ocupacao;
                double limite;
                // A failed TryParse leaves the variable at 0, which the positive checks below
                // treat as absent. The invariant culture makes "20.4" parse the same on any
                // Windows locale.
                double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out diametroInterno);
                double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out areaInterna);
                double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out areaOcupada);
                double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out ocupacao);
                double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out limite);

                // Example: a record "BELRAVEL_MEM_CONDUIT_V1\t20.4\t0\tx\t31.2\t40" sets
                // DiametroInternoMm = 20.4, OcupacaoPct = 31.2 and LimiteOcupacaoPct = 40, and
                // leaves both areas untouched.
                if (diametroInterno > 0) info.DiametroInternoMm = diametroInterno;
                if (areaInterna > 0) info.AreaInternaMm2 = areaInterna;
                if (areaOcupada > 0) info.AreaOcupadaMm2 = areaOcupada;
                if (ocupacao > 0) info.OcupacaoPct = ocupacao;
                if (limite > 0) info.LimiteOcupacaoPct = limite;
            }
            catch { }
        }

        /// <summary>
        /// Each electrical system becomes one CircuitoInfo. Fields are read from named parameters,
        /// then from term searches, stored metadata and derived values, before the circuit is kept
        /// or skipped. The finished list is sorted by panel and circuit key.
        /// </summary>
        private static void ColetarCircuitos(Document doc, DadosMemorial dados)
        {
            List<ElectricalSystem> sistemas = ColetarSistemasEletricos(doc);
            AdicionarDiagnostico(dados, "COLETOR", "ElectricalSystem", sistemas.Count.ToString(CultureInfo.InvariantCulture));

            foreach (ElectricalSystem sistema in sistemas)
            {
                CircuitoInfo info = new CircuitoInfo();

                // The panel label comes from the base equipment's own parameters. It is empty when
                // the circuit has no base equipment, and the next check falls back to the
                // equipment's element name.
                info.Painel = sistema.BaseEquipment != null
                    ? PrimeiroTexto(sistema.BaseEquipment,
                        "Panel Name", "Nome do painel", "Nome do Painel",
                        "Marca", "Mark")
                    : "";

                if (string.IsNullOrWhiteSpace(info.Painel) && sistema.BaseEquipment != null)
                    info.Painel = sistema.BaseEquipment.Name;

                info.Numero = PrimeiroTexto(sistema,
                    "Circuit Number", "Número do circuito", "Número do Circuito");

                info.Descricao = PrimeiroTexto(sistema,
                    "Load Name", "Nome da carga", "Nome da Carga",
                    "Descrição", "Comments", "Comentários");

                info.Uso = PrimeiroTexto(sistema,
                    "Load Classification", "Classificação da carga", "Classificação de carga");

                info.TensaoTexto = PrimeiroTexto(sistema, "Voltage", "Tensão");
                // Voltage is read twice from the same parameters: as display text and as a number
                // used in the current fallback below.
                info.TensaoV = PrimeiroNumero(sistema, "Voltage", "Tensão");

                info.PotenciaVa = PrimeiroNumero(sistema,
                    "Apparent Load", "Carga aparente",
                    "Potência Total (VA)", "BELRAVEL — Potência Total (VA)");

                info.FatorPotencia = PrimeiroNumero(sistema,
                    "Power Factor", "Fator de potência", "FP");

                info.CorrenteNominalA = PrimeiroNumero(sistema,
                    "Current", "Corrente",
                    "Corrente Nominal (A)");

                info.Fca = PrimeiroNumero(sistema,
                    "BELRAVEL — FCA", "BELRAVEL - FCA");

                info.Fct = PrimeiroNumero(sistema,
                    "BELRAVEL — FCT", "BELRAVEL - FCT");

                info.QuantidadeAgrupada = PrimeiroNumero(sistema,
                    "BELRAVEL — Agrupamento", "BELRAVEL - Agrupamento",
                    "BELRAVEL — Quantidade de Circuitos Agrupados", "BELRAVEL - Quantidade de Circuitos Agrupados",
                    "Quantidade de circuitos agrupados");
                // The term-based search runs only when no named parameter gave a positive value,
                // so an exact parameter name always wins over a partial match.
                if (info.QuantidadeAgrupada <= 0) info.QuantidadeAgrupada = PrimeiroNumeroPorTermos(sistema, "AGRUP");

                info.TemperaturaAmbienteC = PrimeiroNumero(sistema,
                    "BELRAVEL — Temperatura Ambiente (°C)", "BELRAVEL - Temperatura Ambiente (°C)",
                    "Temperatura ambiente");
                if (info.TemperaturaAmbienteC <= 0) info.TemperaturaAmbienteC = PrimeiroNumeroPorTermos(sistema, "TEMPERATURA", "AMBIENTE");

                info.TemperaturaIsolacaoC = PrimeiroNumero(sistema,
                    "BELRAVEL — Temperatura de Isolação (°C)", "BELRAVEL - Temperatura de Isolação (°C)",
                    "Temperatura da isolação");
                if (info.TemperaturaIsolacaoC <= 0) info.TemperaturaIsolacaoC = PrimeiroNumeroPorTermos(sistema, "TEMPERATURA", "ISOL");

                info.DiametroExternoCaboMm = PrimeiroNumero(sistema,
                    "BELRAVEL — Diâmetro Externo do Cabo (mm)", "BELRAVEL - Diâmetro Externo do Cabo (mm)",
                    "Diâmetro externo do cabo");
                if (info.DiametroExternoCaboMm <= 0) info.DiametroExternoCaboMm = PrimeiroNumeroPorTermos(sistema, "DIAMETRO", "EXTERNO", "CABO");

                // These readers run after the direct parameter reads and before the checks on
                // FabricanteCondutor and AreaExternaCaboMm2. Any value they set for those two
                // fields is kept by those checks.
                LerMetadadosDimensionamento(sistema, info);
                LerMetadadosFca(sistema, info);
                LerMetadadosProtecaoIdr(sistema, info);
                LerMetadadosMemorialCircuito(sistema, info);
                LerMetadadosCurtoECoordenacao(sistema, info);

                if (string.IsNullOrWhiteSpace(info.FabricanteCondutor))
                {
                    info.FabricanteCondutor = PrimeiroTextoPorTermos(sistema, "FABRICANTE", "CONDUTOR");
                    if (string.IsNullOrWhiteSpace(info.FabricanteCondutor)) info.FabricanteCondutor = PrimeiroTextoPorTermos(sistema, "CRITERIO", "DIMENSIONAL");
                }

                // The cable cross-section is π·d²/4 from the outer diameter; for example 10 mm
                // gives about 78.54 mm². It stays 0 when no diameter was found.
                if (info.AreaExternaCaboMm2 <= 0)
                    info.AreaExternaCaboMm2 = info.DiametroExternoCaboMm > 0 ? Math.PI * Math.Pow(info.DiametroExternoCaboMm, 2) / 4.0 : 0;

                info.LimiteQuedaPct = PrimeiroNumero(sistema,
                    "BELRAVEL — Limite de Queda de Tensão (%)", "BELRAVEL - Limite de Queda de Tensão (%)",
                    "Limite de queda de tensão");

                // A missing or non-positive voltage drop limit defaults to 4 %.
                if (info.LimiteQuedaPct <= 0)
                    info.LimiteQuedaPct = 4.0;

                info.CriterioFca = PrimeiroTextoPorTermos(sistema, "BELRAVEL", "CRITERIO", "FCA");
                info.CriterioFct = PrimeiroTextoPorTermos(sistema, "BELRAVEL", "CRITERIO", "FCT");
                info.CriterioQueda = PrimeiroTextoPorTermos(sistema, "BELRAVEL", "CRITERIO", "QUEDA");

                info.CorrenteProjetoA = PrimeiroNumero(sistema,
                    "BELRAVEL — Corrente de Projeto Corrigida (A)", "BELRAVEL - Corrente de Projeto Corrigida (A)");

                info.DisjuntorA = PrimeiroNumero(sistema,
                    "BELRAVEL — Disjuntor Adotado (A)", "BELRAVEL - Disjuntor Adotado (A)",
                    "Rating", "Classificação");

                info.SecaoPreMm2 = PrimeiroNumero(sistema,
                    "BELRAVEL — Seção Pré-Dimensionada (mm²)", "BELRAVEL - Seção Pré-Dimensionada (mm²)");

                info.SecaoAdotadaMm2 = PrimeiroNumero(sistema,
                    "BELRAVEL — Seção do Condutor Adotado (mm²)", "BELRAVEL - Seção do Condutor Adotado (mm²)");

                info.ComprimentoAproxM = PrimeiroNumero(sistema,
                    "BELRAVEL — Comprimento Aproximado (m)", "BELRAVEL - Comprimento Aproximado (m)");

                info.ComprimentoConsideradoM = PrimeiroNumero(sistema,
                    "BELRAVEL — Comprimento Considerado (m)", "BELRAVEL - Comprimento Considerado (m)");

                info.QuedaTensaoPct = PrimeiroNumero(sistema,
                    "BELRAVEL — Queda de Tensão (%)", "BELRAVEL - Queda de Tensão (%)");

                info.TipoInstalacao = PrimeiroTexto(sistema,
                    "BELRAVEL — Tipo de Instalação", "BELRAVEL - Tipo de Instalação",
                    "Wire Type", "Tipo de fiação");

                info.Resultado = PrimeiroTexto(sistema,
                    "BELRAVEL — Resultado", "BELRAVEL - Resultado");

                // When no current was read, it is derived as apparent power over voltage; for
                // example 2200 VA / 220 V gives 10 A. It stays 0 if either input is missing.
                if (info.CorrenteNominalA <= 0 && info.PotenciaVa > 0 && info.TensaoV > 0)
                    info.CorrenteNominalA = info.PotenciaVa / info.TensaoV;

                CopiarParametrosBelravel(sistema, info.ParametrosBelravel);

                // A number that is blank or that contains "NAO NOMEADO" after Normalizar counts as
                // absent.
                bool semPainel = string.IsNullOrWhiteSpace(info.Painel);
                bool semNumero = string.IsNullOrWhiteSpace(info.Numero) ||
                                 Normalizar(info.Numero).Contains("NAO NOMEADO");

                // A circuit is dropped only when both panel and number are absent. One with a
                // panel but no number, or a number but no panel, is still kept.
                if (semPainel && semNumero) continue;

                // These fallbacks to the system name run after the skip test, so they cannot
                // rescue a circuit that has already been dropped.
                if (string.IsNullOrWhiteSpace(info.Numero)) info.Numero = sistema.Name;
                if (string.IsNullOrWhiteSpace(info.Descricao)) info.Descricao = sistema.Name;

                dados.Circuitos.Add(info);
            }

            // The sort compares panels case-insensitively in the current culture, then orders
            // circuits within a panel by the keys that ChaveCircuito builds from their numbers.
            dados.Circuitos.Sort((a, b) =>
            {
                int c = string.Compare(a.Painel, b.Painel, StringComparison.CurrentCultureIgnoreCase);
                if (c != 0) return c;
                return ChaveCircuito(a.Numero).CompareTo(ChaveCircuito(b.Numero));
            });
        }

        /// <summary>
        /// The category filter is tried first. If it yields nothing or throws, a scan of every
        /// instance element, keeping ElectricalSystem objects, is tried instead. Both failures are
        /// swallowed, so the result can be empty but is never null.
        /// </summary>
        private static List<ElectricalSystem> ColetarSistemasEletricos(Document doc)
        {
            List<ElectricalSystem> lista = new List<ElectricalSystem>();
            if (doc == null) return lista;

            try
            {
                lista.AddRange(new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalCircuit)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .OfType<ElectricalSystem>());
            }
            catch
            {
            }

            if (lista.Count == 0)
            {
                try
                {
                    lista.AddRange(new FilteredElementCollector(doc)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .OfType<ElectricalSystem>());
                }
                catch
                {
                }
            }

            // Grouping by the id value keeps one object per element id.
            return lista
                .GroupBy(x => ObterValorElementId(x.Id))
                .Select(x => x.First())
                .ToList();
        }

        /// <summary>
        /// For each circuit, a panel whose name equals the circuit's description (both through
        /// Normalizar) is treated as fed by it. The panel whose name equals the circuit's Painel is
        /// its context. Example: circuit "QD-1 / 3" with description "QD-2" makes QD-2 fed by QD-1
        /// and lets QD-1 take missing values from QD-2 or the circuit.
        /// </summary>
        private static void CompletarRelacoesPaineis(DadosMemorial dados)
        {
            foreach (CircuitoInfo info in dados.Circuitos)
            {
                // Both the panel name and the description are needed to match panels, so circuits
                // lacking either are skipped.
                if (string.IsNullOrWhiteSpace(info.Painel)) continue;
                if (string.IsNullOrWhiteSpace(info.Descricao)) continue;

                PainelInfo filho = dados.Paineis.FirstOrDefault(x =>
                    Normalizar(x.Nome) == Normalizar(info.Descricao));

                PainelInfo contexto = dados.Paineis.FirstOrDefault(x =>
                    Normalizar(x.Nome) == Normalizar(info.Painel));

                // AlimentadoPor is set only if still empty, so the first circuit in sort order
                // that feeds a panel wins.
                if (filho != null && string.IsNullOrWhiteSpace(filho.AlimentadoPor))
                    filho.AlimentadoPor = info.Painel;

                if (contexto != null)
                {
                    // A child's positive installed power fills the context panel's value only
                    // while it is still zero, like the other fields below.
                    if (filho != null && filho.PotenciaInstaladaVa > 0 && contexto.PotenciaInstaladaVa <= 0)
                        contexto.PotenciaInstaladaVa = filho.PotenciaInstaladaVa;
                    else if (contexto.PotenciaInstaladaVa <= 0)
                        contexto.PotenciaInstaladaVa = info.PotenciaVa;

                    if (filho != null && filho.PotenciaDemandadaVa > 0 && contexto.PotenciaDemandadaVa <= 0)
                        contexto.PotenciaDemandadaVa = filho.PotenciaDemandadaVa;

                    // Each context field is filled only while it is still zero or less. The first
                    // matching circuit in list order supplies it, and later circuits of the same
                    // panel do not overwrite it.
                    if (contexto.CorrenteProjetoA <= 0) contexto.CorrenteProjetoA = info.CorrenteProjetoA;
                    if (contexto.DisjuntorGeralA <= 0) contexto.DisjuntorGeralA = info.DisjuntorA;
                    if (contexto.SecaoAlimentadorMm2 <= 0) contexto.SecaoAlimentadorMm2 = info.SecaoAdotadaMm2;
                }
            }
        }

        /// <summary>
        /// Every conduit instance becomes an EletrodutoInfo, and its positive length is added to
        /// dados.ComprimentoEletrodutosM.
        /// </summary>
        private static void ColetarEletrodutos(Document doc, DadosMemorial dados)
        {
            // The category test compares the category id's numeric value with the OST_Conduit enum
            // converted to Int64, so the filter works on the raw id value.
            List<Element> eletrodutos = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .ToElements()
                .Where(e => e != null &&
                            e.Category != null &&
                            ObterValorElementId(e.Category.Id) == System.Convert.ToInt64(BuiltInCategory.OST_Conduit, CultureInfo.InvariantCulture))
                .ToList();

            AdicionarDiagnostico(dados, "COLETOR", "OST_Conduit", eletrodutos.Count.ToString(CultureInfo.InvariantCulture));

            foreach (Element ele in eletrodutos)
            {
                EletrodutoInfo info = new EletrodutoInfo();

                info.Tipo = ObterFamiliaTipo(ele);
                info.Nivel = PrimeiroTexto(ele, "Reference Level", "Nível de referência", "Level", "Nível");

                info.DiametroMm = LerDiametroMilimetros(ele);


                // Order matters: the named parameter sets the inner diameter first. The stored
                // record then overrides any of the five fields with positive numbers, and the
                // fallbacks below fill only fields still at zero or less.
                info.DiametroInternoMm = PrimeiroNumero(ele, "BELRAVEL — Diâmetro Interno (mm)", "BELRAVEL - Diâmetro Interno (mm)");
                LerMetadadosMemorialEletroduto(ele, info);
                if (info.AreaInternaMm2 <= 0)
                    info.AreaInternaMm2 = PrimeiroNumero(ele, "BELRAVEL — Área Interna do Eletroduto (mm²)", "BELRAVEL - Área Interna do Eletroduto (mm²)", "Área interna do eletroduto");

                // The inner area comes from the inner diameter as π·d²/4 only when neither the
                // record nor the parameters supplied it.
                if (info.AreaInternaMm2 <= 0 && info.DiametroInternoMm > 0)
                    info.AreaInternaMm2 = Math.PI * Math.Pow(info.DiametroInternoMm, 2) / 4.0;

                if (info.AreaOcupadaMm2 <= 0)
                    info.AreaOcupadaMm2 = PrimeiroNumero(ele, "BELRAVEL — Área Ocupada (mm²)", "BELRAVEL - Área Ocupada (mm²)", "Área ocupada");
                if (info.AreaOcupadaMm2 <= 0)
                    info.AreaOcupadaMm2 = PrimeiroNumeroPorTermos(ele, "AREA", "OCUPADA");

                // This assignment replaces any occupancy from the stored record. It is read from
                // parameters, then term searches, then computed.
                info.OcupacaoPct = PrimeiroNumero(ele, "BELRAVEL — Ocupação (%)", "BELRAVEL - Ocupação (%)", "Taxa de ocupação", "Ocupação");
                if (info.OcupacaoPct <= 0)
                    info.OcupacaoPct = PrimeiroNumeroPorTermos(ele, "OCUPACAO");

                // Occupancy is the occupied area over the inner area in percent; for example 120
                // mm² over 480 mm² gives 25 %.
                if (info.OcupacaoPct <= 0 && info.AreaInternaMm2 > 0 && info.AreaOcupadaMm2 > 0)
                    info.OcupacaoPct = info.AreaOcupadaMm2 / info.AreaInternaMm2 * 100.0;

                info.Circuitos = PrimeiroTextoPorTermos(ele, "CIRCUIT");
                info.CabosExternos = PrimeiroTextoPorTermos(ele, "DIAMETRO", "EXTERNO");
                info.ComprimentoM = LerComprimentoMetros(ele, "Length", "Comprimento");
                info.Diagnostico = PrimeiroTextoContendo(ele, "diagn");
                info.Ocupacao = PrimeiroTextoContendo(ele, "ocup");

                dados.Eletrodutos.Add(info);
                // Math.Max keeps negative lengths out of the document total.
                dados.ComprimentoEletrodutosM += Math.Max(0, info.ComprimentoM);
            }
        }

        /// <summary>
        /// Writes diagnostic rows describing the document. These include the instance count, up to
        /// 100 categories with the most elements, and up to 500 elements whose normalized category
        /// name contains ELETR, CONDU, CIRCU or EQUIP. Per-category counts for circuits, equipment
        /// and conduits follow.
        /// </summary>
        private static void DiagnosticarDocumento(Document doc, DadosMemorial dados)
        {
            try
            {
                List<Element> todos = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .ToList();

                AdicionarDiagnostico(dados, "DOCUMENTO", "TotalElementosInstancia", todos.Count.ToString(CultureInfo.InvariantCulture));

                // Categories are ranked by element count in descending order; Take(100) caps the
                // number of rows.
                foreach (var g in todos
                    .Where(x => x != null && x.Category != null)
                    .GroupBy(x => x.Category.Name)
                    .OrderByDescending(x => x.Count())
                    .Take(100))
                {
                    AdicionarDiagnostico(dados, "CATEGORIA", g.Key, g.Count().ToString(CultureInfo.InvariantCulture));
                }

                List<Element> suspeitos = todos
                    .Where(x => x != null && x.Category != null &&
                        (Normalizar(x.Category.Name).Contains("ELETR") ||
                         Normalizar(x.Category.Name).Contains("CONDU") ||
                         Normalizar(x.Category.Name).Contains("CIRCU") ||
                         Normalizar(x.Category.Name).Contains("EQUIP")))
                    .Take(500)
                    .ToList();

                foreach (Element e in suspeitos)
                {
                    AdicionarDiagnostico(
                        dados,
                        "ELEMENTO",
                        e.Category.Name,
                        (e.GetType().FullName) + " | " + e.Name + " | Id=" + ObterValorElementId(e.Id).ToString(CultureInfo.InvariantCulture));
                }
            }
            catch (Exception ex)
            {
                // The full exception text is recorded. The three category counts below still run,
                // because they sit outside this try block.
                AdicionarDiagnostico(dados, "ERRO", "DiagnosticarDocumento", ex.ToString());
            }

            DiagnosticarContagemCategoria(doc, dados, BuiltInCategory.OST_ElectricalCircuit, "OST_ElectricalCircuit");
            DiagnosticarContagemCategoria(doc, dados, BuiltInCategory.OST_ElectricalEquipment, "OST_ElectricalEquipment");
            DiagnosticarContagemCategoria(doc, dados, BuiltInCategory.OST_Conduit, "OST_Conduit");
        }

        /// <summary>
        /// Records how many instances the category filter finds. On failure it writes an ERRO row
        /// with the exception message, so a broken collector shows up in the diagnostics instead of
        /// stopping the report.
        /// </summary>
        private static void DiagnosticarContagemCategoria(Document doc, DadosMemorial dados, BuiltInCategory categoria, string nome)
        {
            try
            {
                int total = new FilteredElementCollector(doc)
                    .OfCategory(categoria)
                    .WhereElementIsNotElementType()
                    .GetElementCount();

                AdicionarDiagnostico(dados, "TESTE_COLETOR", nome, total.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                AdicionarDiagnostico(dados, "ERRO", nome, ex.Message);
            }
        }

        private static void AdicionarDiagnostico(DadosMemorial dados, string grupo, string item, string valor)
        {
            // A null dados makes the call a no-op, so diagnostic calls cannot throw for a missing
            // container.
            if (dados == null) return;
            dados.Diagnostico.Add(Csv(grupo, item, valor));
        }

        /// <summary>
        /// Throws InvalidOperationException when no browser is found, the process cannot start, or
        /// the PDF is missing or empty. It throws TimeoutException when printing takes more than
        /// 120 s.
        /// </summary>
        private static void GerarPdfComNavegador(string caminhoHtml, string caminhoPdf)
        {
            string navegador = LocalizarNavegadorChromium();
            if (string.IsNullOrWhiteSpace(navegador))
                throw new InvalidOperationException("Não foi encontrado o Microsoft Edge ou Google Chrome para gerar o PDF.");

            // A fresh profile folder with a GUID name keeps each run separate from other browser
            // sessions. The finally block deletes it whatever the outcome.
            string perfil = Path.Combine(Path.GetTempPath(), "BELRAVEL_PDF_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(perfil);

            try
            {
                // The HTML path is made absolute and turned into a file URI, so the browser
                // receives a valid address even for relative paths or paths with spaces.
                string uri = new Uri(Path.GetFullPath(caminhoHtml)).AbsoluteUri;
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = navegador;
                psi.Arguments =
                    "--headless --disable-gpu --disable-extensions --no-first-run --no-default-browser-check " +
                    "--no-pdf-header-footer --user-data-dir=\"" + perfil + "\" --print-to-pdf=\"" + caminhoPdf + "\" \"" + uri + "\"";
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;

                using (Process p = Process.Start(psi))
                {
                    if (p == null) throw new InvalidOperationException("O navegador não pôde ser iniciado.");
                    // WaitForExit takes milliseconds; 120000 is 120 s. On timeout the process is
                    // killed, ignoring any failure, before the exception is thrown.
                    if (!p.WaitForExit(120000))
                    {
                        try { p.Kill(); } catch { }
                        throw new TimeoutException("A geração do PDF excedeu 120 segundos.");
                    }
                }

                // After the browser exits, the file is checked every 250 ms for up to 10 seconds,
                // about forty checks, before being judged missing.
                DateTime limite = DateTime.Now.AddSeconds(10);
                while (!File.Exists(caminhoPdf) && DateTime.Now < limite)
                    Thread.Sleep(250);

                // A zero-length file is treated the same as no file.
                if (!File.Exists(caminhoPdf) || new FileInfo(caminhoPdf).Length == 0)
                    throw new InvalidOperationException("O navegador foi executado, mas o PDF não foi criado.");
            }
            finally
            {
                try { if (Directory.Exists(perfil)) Directory.Delete(perfil, true); } catch { }
            }
        }
    }
}
