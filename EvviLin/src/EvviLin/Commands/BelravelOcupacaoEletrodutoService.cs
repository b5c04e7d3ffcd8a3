/*
 * Checks how full the conduits and cable trays in a Revit document or view are, and can resize the
 * chosen conduits together with their fittings. Analisar collects the elements and reads each
 * one's wiring through BelravelLeitorFiacaoOcupacaoService. It resolves a cable catalog row per
 * conductor, compares cable area with the internal area, suggests the smallest allowed size that
 * meets the fill limit, and builds one result row per element with status, diagnosis and grouping
 * factor (FCA). ObterDiametrosPermitidosPorTipo finds each conduit type's accepted sizes by trial
 * writes that it rolls back. AplicarDiametros takes the rows marked Selecionado, writes their
 * chosen sizes in one committed transaction, and passes each new size on to the fittings connected
 * to that conduit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    /// <summary>
    /// Holds no state: every method works only on its arguments. Analisar leaves the model
    /// unchanged because its trial transaction is rolled back. AplicarDiametros is the only method
    /// that commits changes.
    /// </summary>
    internal static class BelravelOcupacaoEletrodutoService
    {
        /// <summary>
        /// Builds a text form that ignores accents and case for keyword matching. It trims,
        /// upper-cases with the invariant culture, decomposes, drops combining marks and
        /// recomposes. For example, "  Método de instalação" becomes "METODO DE INSTALACAO". Null,
        /// empty or whitespace input gives an empty string.
        /// </summary>
        private static string NormalizarTextoInfraFca(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            string texto = valor.Trim().ToUpperInvariant();
            // FormD splits a letter such as "É" into "E" plus a combining accent, so the loop
            // below can drop the accent and keep the base letter.
            texto = texto.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();

            foreach (char c in texto)
            {
                var categoria = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                // Only NonSpacingMark characters are removed, so letters, digits, spaces and
                // punctuation all stay.
                if (categoria != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            // Recomposing to FormC turns any remaining decomposed sequences back into single
            // characters before the Contains checks.
            return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// Returns the first non-blank value among the parameter names, tried in the order given. A
        /// name with no parameter, a blank value or a thrown exception is skipped, so one failing
        /// name never stops the search. Returns an empty string when the element or the name list
        /// is null, or when no name yields a value.
        /// </summary>
        private static string LerParametroInfraFca(Element elemento, params string[] nomes)
        {
            if (elemento == null || nomes == null)
                return string.Empty;

            foreach (string nome in nomes)
            {
                if (string.IsNullOrWhiteSpace(nome))
                    continue;

                try
                {
                    Parameter parametro = elemento.LookupParameter(nome);
                    if (parametro == null)
                        continue;

                    // The formatted display value is tried first. When it is blank, as it can be
                    // for text parameters, the raw AsString value is used instead.
                    string valor = parametro.AsValueString();
                    if (string.IsNullOrWhiteSpace(valor))
                        valor = parametro.AsString();

                    if (!string.IsNullOrWhiteSpace(valor))
                        return valor.Trim();
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Result of ClassificarInfraestruturaParaFca. Analisar copies the four text fields into
        /// the row for display, and the flag decides whether the automatic grouping factor is
        /// computed.
        /// </summary>
        private sealed class BelravelClassificacaoInfraFca
        {
            public string Classe { get; set; } = "";
            public string MetodoReferencia { get; set; } = "";
            public string Origem { get; set; } = "";
            public string StatusTabela { get; set; } = "";
            /// <summary>
            /// When false, Analisar reports the element as "Não processado", skips the fill check
            /// and sets the grouping factor to 1.0.
            /// </summary>
            public bool UsarTabelaMesmoEletroduto { get; set; }
        }

        /// <summary>
        /// Classifies the element by keywords in one normalized string. The string joins the
        /// category name, family name, type name and the method and installation-type parameters.
        /// Checks run in a fixed order (tray/ladder, then underground, then free air) and the first
        /// match wins. Anything else keeps the default same-conduit class. For example, a Cable
        /// Tray element whose category normalizes to "CABLE TRAYS" contains "TRAY" and lands in the
        /// first branch.
        /// </summary>
        private static BelravelClassificacaoInfraFca ClassificarInfraestruturaParaFca(Element infraestrutura)
        {
            // The default is the same-conduit grouping table. It is returned unchanged for null
            // input and for text that matches no keyword.
            var resultado = new BelravelClassificacaoInfraFca
            {
                Classe = "Mesmo eletroduto",
                MetodoReferencia = "Tabela geral de agrupamento",
                Origem = "Tabela geral — circuitos no mesmo eletroduto",
                StatusTabela = "Aplicável",
                UsarTabelaMesmoEletroduto = true
            };

            if (infraestrutura == null)
                return resultado;

            string categoria = "";
            string nomeSimboloOuTipo = "";
            string nomeFamilia = "";

            // Category and type are read in separate try blocks, so a failure leaves that part
            // blank while the rest of the text still counts.
            try { categoria = infraestrutura.Category != null ? infraestrutura.Category.Name : ""; } catch { }
            try
            {
                ElementType tipo = infraestrutura.Document.GetElement(infraestrutura.GetTypeId()) as ElementType;
                if (tipo != null)
                {
                    nomeSimboloOuTipo = tipo.Name ?? "";
                    var simbolo = tipo as FamilySymbol;
                    if (simbolo != null)
                        nomeFamilia = simbolo.FamilyName ?? "";
                }
            }
            catch { }

            // Portuguese spellings with and without accents and English names are all tried. The
            // first one with a value is used.
            string metodo = LerParametroInfraFca(infraestrutura,
                "Método de instalação", "Metodo de instalacao", "Installation Method", "Método", "Metodo", "Method");
            string tipoInstalacao = LerParametroInfraFca(infraestrutura,
                "Tipo de instalação", "Tipo de instalacao", "Installation Type", "Tipo de infraestrutura", "Infrastructure Type");

            // Blank parts only add extra spaces, which do not affect the substring checks below.
            string texto = NormalizarTextoInfraFca(string.Join(" ",
                categoria, nomeFamilia, nomeSimboloOuTipo, metodo, tipoInstalacao));

            // Trays stay on the same-conduit table, which marks them as a conservative provisional
            // case. Because this check comes first, text holding both a tray word and "GROUND"
            // counts as a tray.
            if (texto.Contains("BANDEJA") || texto.Contains("TRAY") || texto.Contains("LEITO") ||
                texto.Contains("LADDER") || texto.Contains("ELETROCALHA") || texto.Contains("CABLE TRAY"))
            {
                resultado.Classe = "Bandeja/leito/eletrocalha";
                resultado.MetodoReferencia = string.IsNullOrWhiteSpace(metodo) ? "E/F/GH/GV — conforme disposição" : metodo;
                resultado.Origem = "Tabela geral de agrupamento — modo conservador para bandeja/leito";
                resultado.StatusTabela = "FCA preliminar habilitado em modo conservador. A ocupação e as tabelas específicas por disposição E/F/G permanecem independentes nesta versão.";
                resultado.UsarTabelaMesmoEletroduto = true;
                return resultado;
            }

            // These are plain substring checks, so "GROUND" also matches inside words such as
            // "UNDERGROUND". Underground matches disable the automatic factor.
            if (texto.Contains("ENTERR") || texto.Contains("SUBTERR") || texto.Contains("UNDERGROUND") ||
                texto.Contains("BURIED") || texto.Contains("SOLO") || texto.Contains("GROUND"))
            {
                resultado.Classe = "Instalação subterrânea";
                resultado.MetodoReferencia = string.IsNullOrWhiteSpace(metodo) ? "D — espaçamento entre cabos/eletrodutos" : metodo;
                resultado.Origem = "Tabela específica de agrupamento subterrâneo";
                resultado.StatusTabela = "Não processado nesta atualização. O cálculo automático para eletrocalhas, leitos, cabos ao ar e agrupamentos enterrados será disponibilizado futuramente.";
                resultado.UsarTabelaMesmoEletroduto = false;
                return resultado;
            }

            // Free-air matches also set UsarTabelaMesmoEletroduto to false, so these elements
            // appear as not processed in Analisar.
            if (texto.Contains("AO AR") || texto.Contains("FREE AIR") || texto.Contains("OPEN AIR") ||
                texto.Contains("CABO APARENTE") || texto.Contains("EXPOSED CABLE"))
            {
                resultado.Classe = "Cabos agrupados ao ar";
                resultado.MetodoReferencia = string.IsNullOrWhiteSpace(metodo) ? "E/F/GH/GV — conforme disposição" : metodo;
                resultado.Origem = "Tabela específica de agrupamento ao ar";
                resultado.StatusTabela = "Não processado nesta atualização. O cálculo automático para eletrocalhas, leitos, cabos ao ar e agrupamentos enterrados será disponibilizado futuramente.";
                resultado.UsarTabelaMesmoEletroduto = false;
                return resultado;
            }

            // In the default case only the reference method changes, and only when the element has
            // a method parameter value.
            if (!string.IsNullOrWhiteSpace(metodo))
                resultado.MetodoReferencia = metodo;

            return resultado;
        }



        /// <summary>
        /// Reduces a circuit label to its numeric base parts so that suffixes do not count as
        /// separate circuits. Spaces are removed, ';' and '.' become ',', repeated and edge commas
        /// are dropped, and each part keeps only its leading digits. Trace: "12A; 14.3B" becomes
        /// "12A,14,3B", giving parts "12A", "14", "3B" and the result "12,14,3". A label with no
        /// leading digits, such as "C1", gives an empty string.
        /// </summary>
        private static string NormalizarCircuitoBaseFca(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            string bruto = valor.Trim().Replace(" ", string.Empty).Replace(";", ",").Replace(".", ",");
            // Repeats until no double comma is left, so runs such as ",,," also shrink to one
            // comma.
            while (bruto.Contains(",,"))
                bruto = bruto.Replace(",,", ",");
            bruto = bruto.Trim(',');

            string[] partes = bruto.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var lista = new List<string>();

            foreach (string parte in partes)
            {
                // Only a leading digit run counts. Parts that start with a letter are dropped, and
                // "12A" and "12B" both give "12".
                Match m = Regex.Match(parte ?? string.Empty, @"^\d+");
                if (m.Success)
                    lista.Add(m.Value);
            }

            return string.Join(",", lista);
        }

        /// <summary>
        /// Builds one occupancy row per conduit or cable tray and returns the rows sorted. It
        /// collects elements, works out allowed sizes per conduit type once, then for each element
        /// reads the conductors and computes internal area, fill, limit, suggested size, status
        /// text and grouping factor. A null document gives an empty list. Because
        /// ObterDiametrosPermitidosPorTipo starts a transaction, this must be called where the
        /// document allows one to be started.
        /// </summary>
        public static List<BelravelEletrodutoOcupacaoItem> Analisar(
            Document doc,
            View vista,
            bool somenteVista,
            IDictionary<string, BelravelCaboCatalogoItem> catalogoPorCircuito,
            BelravelCaboCatalogoItem catalogoFallbackVisivel,
            BelravelEletrodutoCatalogoItem catalogoEletroduto,
            IList<BelravelDiametroComercialItem> diametros)
        {
            var resultado = new List<BelravelEletrodutoOcupacaoItem>();
            if (doc == null)
                return resultado;

            // Scopes the search to the view only when somenteVista is set and the view exists and
            // is not a template. Otherwise the whole document is searched. Element types and null
            // entries are excluded.
            Func<BuiltInCategory, List<Element>> coletar = categoria =>
            {
                var collector = somenteVista && vista != null && !vista.IsTemplate
                    ? new FilteredElementCollector(doc, vista.Id)
                    : new FilteredElementCollector(doc);
                return collector
                    .OfCategory(categoria)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(x => x != null)
                    .ToList();
            };

            // All conduits are kept when there is no catalog, it covers all types, or it has no
            // valid type id. Otherwise only instances of the catalog's conduit type are kept.
            List<Element> eletrodutos = coletar(BuiltInCategory.OST_Conduit)
                .Where(x => catalogoEletroduto == null
                            || catalogoEletroduto.TodosOsTipos
                            || catalogoEletroduto.ConduitTypeId == null
                            || catalogoEletroduto.ConduitTypeId == ElementId.InvalidElementId
                            || x.GetTypeId() == catalogoEletroduto.ConduitTypeId)
                .ToList();
            // Cable trays are collected only under those same "any type" conditions. Choosing a
            // specific conduit type therefore leaves all trays out of the analysis.
            List<Element> eletrocalhas = catalogoEletroduto == null
                                || catalogoEletroduto.TodosOsTipos
                                || catalogoEletroduto.ConduitTypeId == null
                                || catalogoEletroduto.ConduitTypeId == ElementId.InvalidElementId
                ? coletar(BuiltInCategory.OST_CableTray)
                : new List<Element>();

            // Grouping on the numeric id keeps the first copy of any element that appears more
            // than once, so each gets one row.
            List<Element> infraestruturas = eletrodutos
                .Concat(eletrocalhas)
                .GroupBy(x => BelravelElementIdCompatibilidadeEletrodutos.ObterValor(x.Id))
                .Select(g => g.First())
                .ToList();
            // Template sizes act as the fallback candidates when a type has no compatible size
            // group in the catalog service.
            List<BelravelDiametroComercialItem> candidatosDiametroTemplate = BelravelCatalogoOcupacaoService.CriarTodosDiametrosDoTemplate(doc);
            // Only conduits are passed in, so trays never get allowed sizes. The lists are
            // computed once per type here and shared by every element of that type.
            Dictionary<long, List<BelravelDiametroComercialItem>> diametrosPermitidosPorTipo = ObterDiametrosPermitidosPorTipo(doc, eletrodutos, candidatosDiametroTemplate);

            foreach (Element eletroduto in infraestruturas)
            {
                // Any exception inside this block drops the whole element from the results through
                // the empty catch at the end of the loop.
                try
                {
                    bool ehEletrocalha = EhEletrocalhaNativa(eletroduto);
                    List<BelravelCondutorOcupacaoItem> condutores = BelravelLeitorFiacaoOcupacaoService.LerCondutores(eletroduto, catalogoPorCircuito, catalogoFallbackVisivel);
                    foreach (BelravelCondutorOcupacaoItem cond in condutores)
                    {
                        if (cond == null)
                            continue;

                        // Each conductor's catalog row is looked up first by its ChaveFca, then by
                        // the normalized base circuit, and finally taken from the visible
                        // fallback. For example, an empty ChaveFca with circuit "7A" looks up "7".
                        // With no row found, the labels "Não definido" and "-" are used.
                        BelravelCaboCatalogoItem linhaResolvidaFca = null;
                        string chaveResolvidaFca = (cond.ChaveFca ?? string.Empty).Trim();
                        string chaveBaseFca = NormalizarCircuitoBaseFca(cond.Circuito);

                        if (catalogoPorCircuito != null)
                        {
                            if (!string.IsNullOrWhiteSpace(chaveResolvidaFca))
                                catalogoPorCircuito.TryGetValue(chaveResolvidaFca, out linhaResolvidaFca);

                            if (linhaResolvidaFca == null && !string.IsNullOrWhiteSpace(chaveBaseFca))
                                catalogoPorCircuito.TryGetValue(chaveBaseFca, out linhaResolvidaFca);
                        }

                        if (linhaResolvidaFca == null)
                            linhaResolvidaFca = catalogoFallbackVisivel;

                        cond.CatalogoAplicado = linhaResolvidaFca != null ? linhaResolvidaFca.Nome : "Não definido";
                        cond.FonteDimensional = linhaResolvidaFca != null ? linhaResolvidaFca.FonteRevit : "-";
                    }

                    // Trays have no round diameter, so they use 0 here and later take their area
                    // from width times height.
                    double diametroAtualMm = ehEletrocalha ? 0.0 : ObterDiametroEletrodutoMm(eletroduto);
                    // Elements without a valid type use key -1. ObterDiametrosPermitidosPorTipo
                    // skips such elements, so they end up with an empty size list.
                    long key = (eletroduto.GetTypeId() != null && eletroduto.GetTypeId() != ElementId.InvalidElementId)
                        ? BelravelElementIdCompatibilidadeEletrodutos.ObterValor(eletroduto.GetTypeId())
                        : -1;
                    List<BelravelDiametroComercialItem> diametrosDisponiveis;
                    // Trays, and conduit types with no computed entry, get an empty list. A
                    // conduit with complete wiring then reaches the "Sem tamanhos aplicáveis"
                    // status.
                    if (ehEletrocalha || !diametrosPermitidosPorTipo.TryGetValue(key, out diametrosDisponiveis))
                        diametrosDisponiveis = new List<BelravelDiametroComercialItem>();

                    // Fills in each size's internal diameter: the catalog value when a specific
                    // catalog gives one above zero, otherwise the stored value, and the nominal
                    // diameter as the last resort. These item objects belong to the shared
                    // per-type lists, so the values set here stay in place for later elements of
                    // the same type.
                    foreach (BelravelDiametroComercialItem item in diametrosDisponiveis)
                    {
                        if (item == null)
                            continue;

                        double diInternoCatalogo = 0.0;
                        if (catalogoEletroduto != null && !catalogoEletroduto.TodosOsTipos)
                            diInternoCatalogo = catalogoEletroduto.ObterDiametroInternoMm(item.DiametroNominalMm);

                        if (diInternoCatalogo > 0.0)
                            item.DiametroInternoMm = diInternoCatalogo;
                        else if (item.DiametroInternoMm <= 0.0)
                            item.DiametroInternoMm = item.DiametroNominalMm;
                    }

                    // With a specific catalog, the internal diameter comes from the catalog for
                    // the current nominal size. Otherwise it comes from the available size whose
                    // nominal value is within 0.05 mm of the current one.
                    double diInternoAtualMm = 0.0;
                    if (catalogoEletroduto != null && !catalogoEletroduto.TodosOsTipos)
                    {
                        diInternoAtualMm = catalogoEletroduto.ObterDiametroInternoMm(diametroAtualMm);
                    }
                    else
                    {
                        BelravelDiametroComercialItem atual = diametrosDisponiveis.FirstOrDefault(x =>
                            x != null && Math.Abs(x.DiametroNominalMm - diametroAtualMm) < 0.05);
                        if (atual != null)
                            diInternoAtualMm = atual.DiametroInternoMm;
                    }

                    // If nothing matched, a conduit uses its nominal diameter as the internal one,
                    // so a readable size still gives a non-zero area.
                    if (!ehEletrocalha && diInternoAtualMm <= 0.0)
                        diInternoAtualMm = diametroAtualMm;

                    // Conduit area is π·d²/4; for example, an internal 25 mm gives about 490.9
                    // mm². Trays use the rectangular area, and an unreadable diameter gives 0.
                    double areaInternaMm2 = !ehEletrocalha && diInternoAtualMm > 0.0
                        ? Math.PI * diInternoAtualMm * diInternoAtualMm / 4.0
                        : (ehEletrocalha ? ObterAreaGeometricaEletrocalhaMm2(eletroduto) : 0.0);
                    double areaCabosMm2 = condutores.Sum(x => x.AreaTotalMm2);
                    // Negative quantities count as zero in the conductor total.
                    int qtdCabos = condutores.Sum(x => Math.Max(0, x.Quantidade));
                    // This list is only shown as text. The circuit count comes from
                    // circuitosBaseUnicos below.
                    List<string> circuitosUnicos = condutores
                        .Select(x => (x.Circuito ?? string.Empty).Trim())
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // Each conductor uses its ChaveFca when set, otherwise its normalized base
                    // circuit. Entries are de-duplicated ignoring case, so "12A" and "12B" give
                    // one circuit "12".
                    List<string> circuitosBaseUnicos = condutores
                        .Select(x => string.IsNullOrWhiteSpace(x.ChaveFca) ? NormalizarCircuitoBaseFca(x.Circuito) : x.ChaveFca)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    // This base-circuit count is the value passed to
                    // BelravelFcaAgrupamentoService.Calcular.
                    int qtdCircuitos = circuitosBaseUnicos.Count;

                    BelravelClassificacaoInfraFca classificacaoInfraFca = ClassificarInfraestruturaParaFca(eletroduto);
                    bool fcaAutoDisponivel = classificacaoInfraFca.UsarTabelaMesmoEletroduto;
                    // The fill check applies only to conduits, and only when the classification
                    // uses the same-conduit table.
                    bool avaliacaoOcupacaoAplicavel = !ehEletrocalha && fcaAutoDisponivel;

                    // True only when there is at least one conductor and every conductor has a
                    // positive external diameter. An empty list gives false.
                    bool diametroExternoCompleto = condutores.Count > 0 && condutores.All(x => x.DiametroExternoMm > 0.0);
                    // The limit depends on the number of conductors, not circuits: 0 or 1 gives
                    // 53%, 2 gives 31%, 3 or more gives 40%. Trays get 0 because no limit is
                    // applied to them.
                    double limite = ehEletrocalha
                        ? 0.0
                        : (qtdCabos <= 1 ? 53.0 : (qtdCabos == 2 ? 31.0 : 40.0));
                    bool temFiacaoEletrocalhaReconhecida = condutores.Count > 0 &&
                        !condutores.Any(x => x.PreliminarSemSecao || x.SecaoMm2 <= 0.0);
                    // A tray gets a geometric fill value only when every conductor has a section,
                    // the rectangle area is known and all external diameters are present.
                    bool podeCalcularEletrocalha = ehEletrocalha && temFiacaoEletrocalhaReconhecida && areaInternaMm2 > 0.0 && diametroExternoCompleto;
                    // Fill percentage is cable area over internal area. For example, 150 mm² in a
                    // 490.9 mm² conduit gives about 30.6%. Without complete data the value is 0.
                    double ocupacao = (avaliacaoOcupacaoAplicavel || podeCalcularEletrocalha) && areaInternaMm2 > 0.0 && diametroExternoCompleto
                        ? areaCabosMm2 / areaInternaMm2 * 100.0
                        : 0.0;
                    // A size is suggested only for conduits that get the fill check. For trays and
                    // unprocessed classes it stays null.
                    BelravelDiametroComercialItem sugerido = avaliacaoOcupacaoAplicavel ? SugerirDiametro(condutores, catalogoEletroduto, diametrosDisponiveis) : null;
                    bool possuiFiacao = condutores.Count > 0;
                    // The 0.0001 margin lets a fill exactly at the limit pass despite
                    // floating-point rounding. An unread diameter (0) never passes.
                    bool atende = avaliacaoOcupacaoAplicavel && possuiFiacao && diametroExternoCompleto && diametroAtualMm > 0.0 && ocupacao <= limite + 0.0001;

                    string status;
                    string diagnostico;

                    // The checks below run in order and the first one that holds sets the message.
                    // Trays never reach "Atende": they show either missing data or "FCA
                    // disponível".
                    if (ehEletrocalha)
                    {
                        if (!possuiFiacao)
                        {
                            status = "Sem dados BELRAVEL";
                            diagnostico = "Execute Eletrocalhas / Leitos para gravar os circuitos que percorrem este trecho.";
                        }
                        else if (condutores.Any(x => x.PreliminarSemSecao || x.SecaoMm2 <= 0.0))
                        {
                            status = "FCA disponível";
                            diagnostico = "Circuitos reconhecidos na eletrocalha. O FCA preliminar conservador pode ser salvo nos circuitos antes do Dimensionamento.";
                        }
                        else if (!diametroExternoCompleto)
                        {
                            status = "FCA disponível";
                            diagnostico = "Fiação Final reconhecida, porém um ou mais diâmetros externos não foram encontrados no catálogo adotado. O FCA permanece disponível.";
                        }
                        else
                        {
                            status = "FCA disponível";
                            diagnostico = "FCA reconhecido. Ocupação geométrica da eletrocalha: " + ocupacao.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "%. O critério normativo específico por disposição E/F/G ainda não é usado para aprovação/reprovação.";
                        }
                    }
                    else if (!fcaAutoDisponivel)
                    {
                        // Underground and free-air elements stop here, before any wiring or
                        // diameter check.
                        status = "Não processado";
                        diagnostico = "Esta infraestrutura ainda não possui cálculo automático de FCA nesta atualização.";
                    }
                    else if (!possuiFiacao)
                    {
                        // No conductors were read for this conduit.
                        status = "Sem dados BELRAVEL";
                        diagnostico = "Execute a Fiação Automática neste eletroduto.";
                    }
                    else if (!diametroExternoCompleto)
                    {
                        // Splits incomplete external diameters into two cases. Preliminary wiring
                        // without a section still allows the factor to be computed. Otherwise the
                        // cable type is missing, and conductors labelled "Dados visíveis" get
                        // their own explanation.
                        bool temPreliminarSemSecao = condutores.Any(x => x.PreliminarSemSecao);
                        status = temPreliminarSemSecao ? "Fiação preliminar — FCA disponível" : "Tipo de cabo não definido";
                        diagnostico = temPreliminarSemSecao
                            ? "Circuitos reconhecidos para cálculo do FCA. Execute o Dimensionamento e depois a Fiação Final para calcular ocupação e diâmetro."
                            : (condutores.Any(x => string.Equals(x.Circuito, "Dados visíveis", StringComparison.OrdinalIgnoreCase))
                                ? "Os parâmetros visíveis não identificam o circuito de cada condutor. Execute novamente a Fiação Automática após salvar os tipos de cabo no Dimensionamento."
                                : "Um ou mais circuitos deste trecho não possuem tipo de cabo gravado no Dimensionamento.");
                    }
                    else if (diametroAtualMm <= 0.0)
                    {
                        // Wiring is complete but the conduit's diameter parameter gave no positive
                        // value.
                        status = "Diâmetro não lido";
                        diagnostico = "O parâmetro de diâmetro do eletroduto não pôde ser lido.";
                    }
                    else if (diametrosDisponiveis.Count == 0)
                    {
                        // The type has no accepted sizes, so the row cannot offer a change.
                        status = "Sem tamanhos aplicáveis";
                        diagnostico = "O tipo deste eletroduto não possui tamanhos aplicáveis no template atual. O plugin manteve o diâmetro existente e não fará alteração automática.";
                    }
                    else if (!atende && sugerido == null)
                    {
                        // The current size fails and SugerirDiametro found no allowed size within
                        // the limit.
                        status = "Sem tamanho que atenda";
                        diagnostico = "Nenhum dos tamanhos permitidos para este tipo atende ao limite de ocupação.";
                    }
                    else if (atende)
                    {
                        // Fill is within the limit for the cable count.
                        status = "Atende";
                        diagnostico = "Ocupação dentro do limite configurado.";
                    }
                    else
                    {
                        // The current size fails but a larger allowed size was suggested.
                        status = "Não atende";
                        diagnostico = "Ocupação acima do limite de " + limite.ToString("0", System.Globalization.CultureInfo.CurrentCulture) + "%.";
                    }

                    // The collection holds the same size objects as the type's shared list. The
                    // chosen size is the suggestion, or else the available size nearest the
                    // current diameter. It is null when the list is empty.
                    var diametrosObs = new System.Collections.ObjectModel.ObservableCollection<BelravelDiametroComercialItem>(diametrosDisponiveis);
                    BelravelDiametroComercialItem escolhido = (sugerido ?? diametrosObs
                        .OrderBy(x => Math.Abs(x.DiametroNominalMm - diametroAtualMm))
                        .FirstOrDefault());

                    // Builds the row. The grouping factor is 1.0 when the automatic table does not
                    // apply. Selecionado is pre-set only for failing conduits that have full data,
                    // at least one size and a suggestion. Only selected rows are written by
                    // AplicarDiametros.
                    resultado.Add(new BelravelEletrodutoOcupacaoItem
                    {
                        ElementId = eletroduto.Id,
                        ElementId64 = BelravelElementIdCompatibilidadeEletrodutos.ObterValor(eletroduto.Id),
                        TipoNome = ObterNomeTipo(eletroduto),
                        Nivel = ObterNivel(eletroduto),
                        ComprimentoM = ObterComprimentoM(eletroduto),
                        DiametroAtualMm = diametroAtualMm,
                        DiametroInternoConsideradoMm = diInternoAtualMm,
                        AreaInternaMm2 = areaInternaMm2,
                        AreaCabosMm2 = areaCabosMm2,
                        OcupacaoPercentual = ocupacao,
                        LimitePercentual = limite,
                        QuantidadeCondutores = qtdCabos,
                        QuantidadeCircuitos = qtdCircuitos,
                        FatorCorrecaoAgrupamento = fcaAutoDisponivel ? BelravelFcaAgrupamentoService.Calcular(qtdCircuitos) : 1.0,
                        CircuitosTexto = string.Join(", ", circuitosUnicos),
                        CircuitosNormalizadosTexto = string.Join(", ", circuitosBaseUnicos),
                        ClasseInfraestruturaFca = classificacaoInfraFca.Classe,
                        MetodoReferenciaFca = classificacaoInfraFca.MetodoReferencia,
                        OrigemFca = classificacaoInfraFca.Origem,
                        StatusTabelaFca = classificacaoInfraFca.StatusTabela,
                        RegraContagemFca = fcaAutoDisponivel
                            ? (ehEletrocalha
                                ? "Circuito elétrico-base; bifásico/trifásico = 1; FCA conservador provisório para Cable Tray"
                                : "Circuito elétrico-base; bifásico/trifásico = 1; sufixos de comando não somam")
                            : "Não processado nesta atualização.",
                        CabosTexto = MontarResumoCabos(condutores),
                        CatalogosAplicadosTexto = string.Join(" | ", condutores
                            .Select(x => x.CatalogoAplicado)
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)),
                        FontesDimensionaisTexto = string.Join(" | ", condutores
                            .Select(x => x.FonteDimensional)
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)),
                        Status = status,
                        Diagnostico = diagnostico,
                        TemDadosFiacao = possuiFiacao,
                        Atende = atende,
                        EhEletrocalha = ehEletrocalha,
                        FcaAutomaticoDisponivel = fcaAutoDisponivel,
                        AvaliacaoOcupacaoAplicavel = avaliacaoOcupacaoAplicavel,
                        PermiteAplicarDiametro = avaliacaoOcupacaoAplicavel,
                        DiametroExternoCompleto = diametroExternoCompleto,
                        DiametroSugerido = sugerido,
                        DiametrosDisponiveis = diametrosObs,
                        DiametroEscolhido = escolhido,
                        Condutores = condutores,
                        Selecionado = avaliacaoOcupacaoAplicavel && !atende && possuiFiacao && diametroExternoCompleto && sugerido != null && diametrosDisponiveis.Count > 0
                    });
                }
                catch
                {
                    // Ignora eletroduto inválido.
                }
            }

            // Failing rows come first, including trays and unprocessed elements, whose Atende is
            // always false. Then rows go by highest fill, then by element id so ties keep a stable
            // order.
            return resultado
                .OrderBy(x => x.Atende ? 1 : 0)
                .ThenByDescending(x => x.OcupacaoPercentual)
                .ThenBy(x => x.ElementId64)
                .ToList();
        }

        /// <summary>
        /// Returns width times height in mm². For example, 300 by 100 gives 30000 mm². It returns 0
        /// when either dimension is missing or not positive, and Analisar then leaves the tray's
        /// fill at 0.
        /// </summary>
        private static double ObterAreaGeometricaEletrocalhaMm2(Element elemento)
        {
            if (elemento == null)
                return 0.0;

            double largura = LerDimensaoInfraestruturaMm(elemento, "Width", "Largura");
            double altura = LerDimensaoInfraestruturaMm(elemento, "Height", "Altura");

            if (largura <= 0.0 || altura <= 0.0)
                return 0.0;

            return largura * altura;
        }

        /// <summary>
        /// Reads a positive dimension in millimetres from the first name that yields one. Double
        /// parameters are converted from internal units. Otherwise the first number in the display
        /// string is taken as-is, with a comma read as the decimal point, so "300 mm" gives 300.
        /// Returns 0 when no name works.
        /// </summary>
        private static double LerDimensaoInfraestruturaMm(Element elemento, params string[] nomes)
        {
            if (elemento == null)
                return 0.0;

            foreach (string nome in nomes ?? new string[] { })
            {
                try
                {
                    Parameter p = elemento.LookupParameter(nome);
                    if (p == null)
                        continue;

                    if (p.StorageType == StorageType.Double)
                    {
                        double mm = UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
                        if (mm > 0.0)
                            return mm;
                    }

                    string vs = p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(vs))
                    {
                        // The display number is parsed with the invariant culture after swapping
                        // ',' for '.'. No unit conversion is applied to it.
                        Match m = Regex.Match(vs.Replace(',', '.'), @"[-+]?\d+(?:\.\d+)?");
                        if (m.Success && double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm) && mm > 0.0)
                            return mm;
                    }
                }
                catch
                {
                }
            }

            return 0.0;
        }

        /// <summary>
        /// Matches only elements whose category is OST_CableTray. A null element, a missing
        /// category or an exception gives false.
        /// </summary>
        private static bool EhEletrocalhaNativa(Element elemento)
        {
            try { return elemento != null && elemento.Category != null && elemento.Category.Id == new ElementId(BuiltInCategory.OST_CableTray); }
            catch { return false; }
        }

        /// <summary>
        /// MEP curves such as conduits and trays expose connectors directly, while fittings expose
        /// them through MEPModel. Any other element, or an exception, gives null, and callers skip
        /// those elements.
        /// </summary>
        private static ConnectorManager ObterConnectorManager(Element elemento)
        {
            try
            {
                if (elemento is MEPCurve curva)
                    return curva.ConnectorManager;
                if (elemento is FamilyInstance instance && instance.MEPModel != null)
                    return instance.MEPModel.ConnectorManager;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Accepts only elements in the OST_ConduitFitting category, which limits the connection
        /// search to fittings.
        /// </summary>
        private static bool EhConexaoDeEletroduto(Element elemento)
        {
            if (elemento == null || elemento.Category == null)
                return false;

            try
            {
                return elemento.Category.Id == new ElementId(BuiltInCategory.OST_ConduitFitting);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Public entry point for the fitting search, for callers that need the fittings attached
        /// to a set of conduits, for example to show them with the conduits.
        /// </summary>
        public static HashSet<ElementId> ObterConexoesDeEletrodutosAssociadasParaVista(
            Document doc,
            IEnumerable<ElementId> idsEletrodutos)
        {
            return ObterConexoesDeEletrodutosAssociadas(doc, idsEletrodutos);
        }

        /// <summary>
        /// Breadth-first walk from the given conduits through connector references. Only conduit
        /// fittings are added and walked further, so the result holds fitting chains directly
        /// attached to the conduits and leaves out the conduits themselves. Example: conduit A,
        /// elbow E1, coupling E2, conduit B gives {E1, E2}. B is reached but not added, and the
        /// walk does not continue past it. Null or invalid ids are ignored.
        /// </summary>
        private static HashSet<ElementId> ObterConexoesDeEletrodutosAssociadas(Document doc, IEnumerable<ElementId> idsEletrodutos)
        {
            var conexoes = new HashSet<ElementId>();
            if (doc == null || idsEletrodutos == null)
                return conexoes;

            var fila = new Queue<ElementId>(idsEletrodutos.Where(x => x != null && x != ElementId.InvalidElementId).Distinct());
            var visitadosLogicos = new HashSet<ElementId>();

            while (fila.Count > 0)
            {
                ElementId atual = fila.Dequeue();
                // Guards against walking the same element twice when fittings form loops.
                if (!visitadosLogicos.Add(atual))
                    continue;

                ConnectorManager cm = ObterConnectorManager(doc.GetElement(atual));
                if (cm == null)
                    continue;

                foreach (Connector conector in cm.Connectors)
                {
                    if (conector == null)
                        continue;

                    ConnectorSet refs = null;
                    try { refs = conector.AllRefs; } catch { }
                    if (refs == null)
                        continue;

                    foreach (Connector outroConector in refs)
                    {
                        Element owner = outroConector?.Owner;
                        // A connector's references can point back to its own owner, so those are
                        // skipped.
                        if (owner == null || owner.Id == atual)
                            continue;

                        if (!EhConexaoDeEletroduto(owner))
                            continue;

                        // Only ids added for the first time are queued, so each fitting enters the
                        // queue once.
                        if (conexoes.Add(owner.Id))
                            fila.Enqueue(owner.Id);
                    }
                }
            }

            return conexoes;
        }

        /// <summary>
        /// Writes a size onto a fitting in three independent ways, each in its own try: connector
        /// radius or width and height, the built-in conduit diameter parameter, then named
        /// parameters. AplicarDiametros passes a nominal size in Revit internal units. Returns true
        /// if any step wrote a value. It returns false at once for a null fitting or a value of
        /// zero or less.
        /// </summary>
        private static bool TentarAplicarDiametroNaConexao(Element conexao, double diametroInterno)
        {
            if (conexao == null || diametroInterno <= 0.0)
                return false;

            bool alterou = false;

            try
            {
                ConnectorManager cm = ObterConnectorManager(conexao);
                if (cm != null)
                {
                    foreach (Connector conector in cm.Connectors)
                    {
                        if (conector == null)
                            continue;

                        try
                        {
                            // Round connectors take the radius, which is half the value. Other
                            // shapes get both width and height set to the full value.
                            if (conector.Shape == ConnectorProfileType.Round)
                            {
                                double novoRaio = diametroInterno / 2.0;
                                // Values already equal within 1e-9 are not rewritten, so alterou
                                // reflects real changes only.
                                if (Math.Abs(conector.Radius - novoRaio) > 0.000000001)
                                {
                                    conector.Radius = novoRaio;
                                    alterou = true;
                                }
                            }
                            else
                            {
                                if (Math.Abs(conector.Width - diametroInterno) > 0.000000001)
                                {
                                    conector.Width = diametroInterno;
                                    alterou = true;
                                }
                                if (Math.Abs(conector.Height - diametroInterno) > 0.000000001)
                                {
                                    conector.Height = diametroInterno;
                                    alterou = true;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                Parameter pDiamConexao = conexao.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (pDiamConexao != null && !pDiamConexao.IsReadOnly && pDiamConexao.StorageType == StorageType.Double)
                {
                    pDiamConexao.Set(diametroInterno);
                    alterou = true;
                }
            }
            catch
            {
            }

            // Every writable double parameter with one of these names is set, not just the first
            // one found.
            string[] nomes = new[]
            {
                "Diâmetro nominal",
                "Diametro nominal",
                "Nominal Diameter",
                "Diâmetro",
                "Diametro",
                "Diameter",
                "Tamanho",
                "Size",
                "Raio",
                "Radius"
            };

            foreach (string nome in nomes)
            {
                try
                {
                    Parameter p = conexao.LookupParameter(nome);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                        continue;

                    // Names containing "raio" or "radius" get half the value, and all other names
                    // get the full value.
                    bool ehRaio = nome.IndexOf("raio", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  nome.IndexOf("radius", StringComparison.OrdinalIgnoreCase) >= 0;

                    double valor = ehRaio ? (diametroInterno / 2.0) : diametroInterno;
                    p.Set(valor);
                    alterou = true;
                }
                catch
                {
                }
            }

            return alterou;
        }

        /// <summary>
        /// Writes the chosen sizes to the selected conduits and their fittings in one transaction,
        /// and returns how many conduits were set; fittings are not counted. If no row qualifies it
        /// returns 0 without opening a transaction. After the conduits are written, the document is
        /// regenerated, the attached fittings are found, and each gets the largest size among its
        /// neighbours before a final regenerate and commit.
        /// </summary>
        public static int AplicarDiametros(Document doc, IEnumerable<BelravelEletrodutoOcupacaoItem> itens)
        {
            if (doc == null || itens == null)
                return 0;

            List<BelravelEletrodutoOcupacaoItem> selecionados = itens
                .Where(x => x != null
                    && x.Selecionado
                    && x.PermiteAplicarDiametro
                    && x.DiametroEscolhido != null
                    && x.DiametrosDisponiveis != null
                    && x.DiametrosDisponiveis.Any(d => d != null && Math.Abs(d.DiametroNominalMm - x.DiametroEscolhido.DiametroNominalMm) < 0.05)
                    && x.ElementId != null
                    && x.ElementId != ElementId.InvalidElementId)
                .ToList();

            if (selecionados.Count == 0)
                return 0;

            int alterados = 0;

            // One value per element: the first selected row wins if an id repeats. Values are in
            // internal units, so 25 mm becomes about 0.082 feet.
            Dictionary<ElementId, double> diametrosPorEletroduto = selecionados
                .GroupBy(x => x.ElementId)
                .ToDictionary(g => g.Key, g => UnitUtils.ConvertToInternalUnits(g.First().DiametroEscolhido.DiametroNominalMm, UnitTypeId.Millimeters));

            using (Transaction trans = new Transaction(doc, "BELRAVEL - Ajustar diâmetros de eletrodutos e conexões"))
            {
                trans.Start();

                foreach (KeyValuePair<ElementId, double> kv in diametrosPorEletroduto)
                {
                    try
                    {
                        Element eletroduto = doc.GetElement(kv.Key);
                        if (eletroduto == null)
                            continue;

                        Parameter p = eletroduto.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                        // Conduits without a writable double diameter parameter are skipped and
                        // not counted.
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                            continue;

                        p.Set(kv.Value);
                        alterados++;
                    }
                    catch
                    {
                    }
                }

                // Regenerating before the fitting search lets the model reflect the new conduit
                // sizes before connectors are read.
                doc.Regenerate();

                HashSet<ElementId> conexoesAfetadas = ObterConexoesDeEletrodutosAssociadas(doc, diametrosPorEletroduto.Keys);
                var diametroPorConexao = new Dictionary<ElementId, double>();

                foreach (ElementId idConexao in conexoesAfetadas)
                {
                    ConnectorManager cm = ObterConnectorManager(doc.GetElement(idConexao));
                    if (cm == null)
                        continue;

                    // A fitting touching resized conduits takes the largest of their new sizes.
                    // For example, one between a 25 mm and a 32 mm conduit gets 32 mm.
                    double maiorDiametroAdjacente = 0.0;
                    foreach (Connector conector in cm.Connectors)
                    {
                        ConnectorSet refs = null;
                        try { refs = conector.AllRefs; } catch { }
                        if (refs == null)
                            continue;

                        foreach (Connector outroConector in refs)
                        {
                            Element owner = outroConector?.Owner;
                            if (owner == null)
                                continue;

                            if (diametrosPorEletroduto.TryGetValue(owner.Id, out double diaInterno))
                                maiorDiametroAdjacente = Math.Max(maiorDiametroAdjacente, diaInterno);
                        }
                    }

                    if (maiorDiametroAdjacente > 0.0)
                        diametroPorConexao[idConexao] = maiorDiametroAdjacente;
                }

                // Fittings with no resized conduit next to them take the largest size among
                // neighbouring fittings that already have one. Passes repeat until one adds
                // nothing, and at most 12 run. Each pass moves at least one step further along a
                // chain, so fittings far down a long chain can stay unassigned.
                bool propagou = true;
                int guarda = 0;
                while (propagou && guarda < 12)
                {
                    propagou = false;
                    guarda++;

                    foreach (ElementId idConexao in conexoesAfetadas)
                    {
                        if (diametroPorConexao.ContainsKey(idConexao))
                            continue;

                        ConnectorManager cm = ObterConnectorManager(doc.GetElement(idConexao));
                        if (cm == null)
                            continue;

                        double maiorDiametro = 0.0;
                        foreach (Connector conector in cm.Connectors)
                        {
                            ConnectorSet refs = null;
                            try { refs = conector.AllRefs; } catch { }
                            if (refs == null)
                                continue;

                            foreach (Connector outroConector in refs)
                            {
                                Element owner = outroConector?.Owner;
                                if (owner == null)
                                    continue;

                                if (diametroPorConexao.TryGetValue(owner.Id, out double dia))
                                    maiorDiametro = Math.Max(maiorDiametro, dia);
                            }
                        }

                        if (maiorDiametro > 0.0)
                        {
                            diametroPorConexao[idConexao] = maiorDiametro;
                            propagou = true;
                        }
                    }
                }

                // A fitting whose write fails is skipped without stopping the others.
                foreach (KeyValuePair<ElementId, double> kv in diametroPorConexao)
                {
                    try
                    {
                        Element conexao = doc.GetElement(kv.Key);
                        if (conexao != null)
                            TentarAplicarDiametroNaConexao(conexao, kv.Value);
                    }
                    catch
                    {
                    }
                }

                // A final regenerate before commit applies the fitting changes together with the
                // conduit changes.
                doc.Regenerate();
                trans.Commit();
            }

            return alterados;
        }

        /// <summary>
        /// Finds, for each conduit type, which sizes of 20 mm and up the model accepts. It writes
        /// each candidate onto one representative instance and reads it back. The group from the
        /// catalog service is used when available, otherwise the template candidates. All writes
        /// happen inside a transaction that is rolled back, so the model is left as it was. The map
        /// is keyed by the type id's numeric value.
        /// </summary>
        private static Dictionary<long, List<BelravelDiametroComercialItem>> ObterDiametrosPermitidosPorTipo(Document doc, IEnumerable<Element> eletrodutos, IList<BelravelDiametroComercialItem> candidatos)
        {
            var resultado = new Dictionary<long, List<BelravelDiametroComercialItem>>();
            if (doc == null || eletrodutos == null)
                return resultado;

            // One representative instance per type is enough, because sizes are checked against
            // that instance's parameter.
            Dictionary<long, Element> tipos = eletrodutos
                .Where(x => x != null && x.GetTypeId() != null && x.GetTypeId() != ElementId.InvalidElementId)
                .GroupBy(x => BelravelElementIdCompatibilidadeEletrodutos.ObterValor(x.GetTypeId()))
                .ToDictionary(g => g.Key, g => g.First());

            // 19.99 rather than 20 lets a stored 20 mm that reads as 19.999… still qualify.
            List<BelravelDiametroComercialItem> candidatosOrdenados = (candidatos ?? new List<BelravelDiametroComercialItem>())
                .Where(x => x != null && x.DiametroNominalMm >= 19.99)
                .OrderBy(x => x.DiametroNominalMm)
                .ToList();

            // Returns before starting a transaction when no conduit has a valid type.
            if (tipos.Count == 0)
                return resultado;

            using (Transaction trans = new Transaction(doc, "BELRAVEL - Verificar tamanhos permitidos"))
            {
                trans.Start();

                foreach (KeyValuePair<long, Element> kv in tipos)
                {
                    var permitidos = new List<BelravelDiametroComercialItem>();
                    Element tipo = kv.Value;
                    Parameter p = tipo != null ? tipo.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) : null;
                    // The representative's current size is read before any trial write and is used
                    // below to keep that size in the list.
                    double valorInterno = p != null && p.StorageType == StorageType.Double ? p.AsDouble() : 0.0;
                    double atualMm = valorInterno > 0.0 ? UnitUtils.ConvertFromInternalUnits(valorInterno, UnitTypeId.Millimeters) : 0.0;

                    Dictionary<double, double> tamanhosDoGrupo = BelravelCatalogoOcupacaoService.ObterTamanhosDoGrupoMaisCompativelComTipo(doc, tipo);
                    List<BelravelDiametroComercialItem> ordenados = tamanhosDoGrupo != null && tamanhosDoGrupo.Count > 0
                        ? tamanhosDoGrupo
                            .Where(x => x.Key >= 19.99)
                            .OrderBy(x => x.Key)
                            .Select(x => new BelravelDiametroComercialItem
                            {
                                DiametroNominalMm = x.Key,
                                DiametroInternoMm = x.Value
                            })
                            .ToList()
                        : candidatosOrdenados;

                    // If the diameter parameter is missing, read-only or not a double, no trials
                    // run. The list can then only hold the current size.
                    foreach (BelravelDiametroComercialItem item in ordenados)
                    {
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.Double)
                            break;

                        bool aceito = false;
                        using (SubTransaction sub = new SubTransaction(doc))
                        {
                            try
                            {
                                sub.Start();
                                double valorTentado = UnitUtils.ConvertToInternalUnits(item.DiametroNominalMm, UnitTypeId.Millimeters);
                                if (p.Set(valorTentado))
                                {
                                    doc.Regenerate();
                                    // A size is accepted only if the value read back after
                                    // regenerating is within 0.05 mm of the tried one. A write
                                    // that ends up as a different size is rejected.
                                    aceito = Math.Abs(UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters) - item.DiametroNominalMm) < 0.05;
                                }
                            }
                            catch
                            {
                                aceito = false;
                            }
                            finally
                            {
                                // Rolling back each sub-transaction puts the original value back,
                                // so every trial starts from the real current size.
                                try { if (sub.GetStatus() == TransactionStatus.Started) sub.RollBack(); } catch { }
                            }
                        }

                        if (aceito)
                        {
                            permitidos.Add(new BelravelDiametroComercialItem
                            {
                                DiametroNominalMm = item.DiametroNominalMm,
                                DiametroInternoMm = item.DiametroInternoMm > 0.0 ? item.DiametroInternoMm : item.DiametroNominalMm
                            });
                        }
                    }

                    // The current size is always added if it is at least 20 mm, even if its trial
                    // failed. The group's item is used when present so its internal diameter is
                    // kept, otherwise a rounded item is created.
                    if (atualMm >= 19.99 && !permitidos.Any(x => Math.Abs(x.DiametroNominalMm - atualMm) < 0.05))
                        permitidos.Add(ordenados.FirstOrDefault(x => Math.Abs(x.DiametroNominalMm - atualMm) < 0.05) ?? new BelravelDiametroComercialItem
                        {
                            DiametroNominalMm = Math.Round(atualMm, 3),
                            DiametroInternoMm = Math.Round(atualMm, 3)
                        });

                    // Sizes equal to three decimals are merged and the list is sorted ascending,
                    // the order SugerirDiametro relies on.
                    resultado[kv.Key] = permitidos
                        .GroupBy(x => Math.Round(x.DiametroNominalMm, 3))
                        .Select(g => g.First())
                        .OrderBy(x => x.DiametroNominalMm)
                        .ToList();
                }

                // Rolling back the outer transaction discards every trial write.
                trans.RollBack();
            }

            return resultado;
        }

        /// <summary>
        /// Returns the smallest allowed size whose fill stays within the limit, or null. Null also
        /// comes back when there are no conductors, no sizes, or any unknown external diameter. The
        /// limit uses the summed conductor quantity with the same 53/31/40 rule as Analisar.
        /// Example: 200 mm² of cable and 3 conductors (40%) would reject an internal 21 mm (346.4
        /// mm², 57.7%) and accept an internal 27 mm (572.6 mm², 34.9%).
        /// </summary>
        private static BelravelDiametroComercialItem SugerirDiametro(IList<BelravelCondutorOcupacaoItem> condutores, BelravelEletrodutoCatalogoItem catalogoEletroduto, IList<BelravelDiametroComercialItem> diametros)
        {
            if (condutores == null || condutores.Count == 0)
                return null;

            if (diametros == null || diametros.Count == 0)
                return null;

            // Para a ocupação cabos/eletroduto, todos os condutores enfiados
            // devem ter seu diâmetro externo conhecido.
            // Não estimar seção/diâmetro para planilhas antigas ou condutores incompletos.
            if (condutores.Any(x => x.DiametroExternoMm <= 0.0))
                return null;

            int qtdCircuitos = condutores.Sum(x => Math.Max(0, x.Quantidade));
            double limite = qtdCircuitos <= 1 ? 53.0 : (qtdCircuitos == 2 ? 31.0 : 40.0);
            double areaCabos = condutores.Sum(x => x.AreaTotalMm2);

            foreach (BelravelDiametroComercialItem diametro in diametros.OrderBy(x => x.DiametroNominalMm))
            {
                if (diametro == null)
                    continue;

                // A specific catalog's internal diameter takes priority. The size item's own value
                // is used when the catalog gives zero or less, and sizes still without a positive
                // value are skipped.
                double diInterno = catalogoEletroduto != null && !catalogoEletroduto.TodosOsTipos
                    ? catalogoEletroduto.ObterDiametroInternoMm(diametro.DiametroNominalMm)
                    : diametro.DiametroInternoMm;

                if (diInterno <= 0.0)
                    diInterno = diametro.DiametroInternoMm;

                if (diInterno <= 0.0)
                    continue;

                double area = Math.PI * diInterno * diInterno / 4.0;
                double ocup = area > 0.0 ? areaCabos / area * 100.0 : double.PositiveInfinity;
                // Sizes are tried in ascending order, so the first one that passes is the smallest
                // that meets the limit.
                if (ocup <= limite + 0.0001)
                    return diametro;
            }

            return null;
        }

        /// <summary>
        /// Reads the conduit diameter in millimetres. A missing parameter, one without a value, a
        /// non-double or an exception gives 0, which Analisar reports as "Diâmetro não lido".
        /// </summary>
        private static double ObterDiametroEletrodutoMm(Element eletroduto)
        {
            try
            {
                Parameter p = eletroduto.get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Millimeters);
            }
            catch
            {
            }
            return 0.0;
        }

        /// <summary>
        /// Length in metres from the curve length parameter. Elements without one, such as
        /// fittings, give 0.
        /// </summary>
        private static double ObterComprimentoM(Element eletroduto)
        {
            try
            {
                Parameter p = eletroduto.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double)
                    return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters);
            }
            catch
            {
            }
            return 0.0;
        }

        /// <summary>
        /// Prefers the type's name and falls back to the element's own name. If that fails too, it
        /// returns "-" for a null element.
        /// </summary>
        private static string ObterNomeTipo(Element e)
        {
            try
            {
                Element tipo = e.Document.GetElement(e.GetTypeId());
                return tipo != null ? tipo.Name : e.Name;
            }
            catch
            {
                return e?.Name ?? "-";
            }
        }

        /// <summary>
        /// Tries the instance reference level first, then the MEP start level. It returns "-" when
        /// neither gives an existing level element.
        /// </summary>
        private static string ObterNivel(Element e)
        {
            try
            {
                Parameter pLevel = e.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);
                if (pLevel != null && pLevel.StorageType == StorageType.ElementId)
                {
                    Element lvl = e.Document.GetElement(pLevel.AsElementId());
                    if (lvl != null)
                        return lvl.Name;
                }
            }
            catch
            {
            }

            try
            {
                Parameter pLevelConduit = e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM);
                if (pLevelConduit != null && pLevelConduit.StorageType == StorageType.ElementId)
                {
                    Element lvl = e.Document.GetElement(pLevelConduit.AsElementId());
                    if (lvl != null)
                        return lvl.Name;
                }
            }
            catch
            {
            }

            return "-";
        }

        /// <summary>
        /// Joins each conductor's Resumo with " | ". An empty or null list gives "-".
        /// </summary>
        private static string MontarResumoCabos(IList<BelravelCondutorOcupacaoItem> condutores)
        {
            if (condutores == null || condutores.Count == 0)
                return "-";
            return string.Join(" | ", condutores.Select(x => x.Resumo));
        }
    }
}
