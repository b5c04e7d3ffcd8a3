/*
 * Builds the rows of a protection-coordination report for an electrical project and stores them on
 * circuit elements. Calcular indexes short-circuit results by circuit id and panel busbar Icc by
 * normalized panel name. It then builds a main protection per panel from feeder short-circuit rows
 * and root-panel data. With these it emits panel-to-panel rows for demand feeders and
 * panel-to-circuit rows for every other circuit. Each row gets a generic B/C/D verdict, then the
 * selectivity and cascade table services overlay their results. Gravar serializes rows into an
 * extensible-storage string field, and Normalizar is the shared key function that makes panel
 * names match across case, accents and spacing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands;

internal static class BelravelSelectividadeService
{
    /// <summary>
    /// Id of the extensible-storage schema that Gravar looks up or creates; with a different value,
    /// Lookup finds no schema under which earlier rows were stored.
    /// </summary>
    private static readonly Guid SchemaGuid = new("4D2F2C93-9C71-46ED-A358-BC70D53C87BB");
    /// <summary>
    /// Name of the single string field holding a serialized row; GetField finds it by this exact
    /// name, so it must match the name the schema was built with.
    /// </summary>
    private const string FieldName = "DadosSelectividade";

    /// <summary>
    /// Returns a new collection with all feeder rows first and then all circuit rows, each in input
    /// order; the two optional sources may be null and are treated as empty.
    /// </summary>
    public static ObservableCollection<BelravelSelectividadeItem> Calcular(
        Document doc,
        IEnumerable<CircuitoDimensionamentoItem> circuitos,
        IEnumerable<BelravelCurtoCircuitoItem> curtos,
        IEnumerable<BelravelAlimentadorGeralConsolidadoItem>? paineisRaiz = null,
        IEnumerable<BelravelCurtoPainelItem>? curtosPaineis = null)
    {
        var resultado = new ObservableCollection<BelravelSelectividadeItem>();
        // Null sequences become empty lists and null entries are dropped, so the loops below never
        // dereference a null item.
        var lista = (circuitos ?? []).Where(x => x is not null).ToList();
        var curtosLista = (curtos ?? []).Where(x => x is not null).ToList();
        // Both table sets are read once here and reused for every row built below.
        var tabelasSelectividade = BelravelTabelaSelectividadeService.LerComPadroesOficiais(doc);
        var tabelasCascata = BelravelTabelaCascataService.LerComPadroesOficiais(doc);
        // Short-circuit rows without a valid circuit id can't be matched and are dropped; when
        // several share an id, only the first one is kept.
        var curtoPorCircuito = curtosLista
            .Where(x => x.CircuitoId != null && x.CircuitoId != ElementId.InvalidElementId)
            .GroupBy(x => RevitCompatibility.ObterValorId(x.CircuitoId))
            .ToDictionary(g => g.Key, g => g.First());

        // Keyed by normalized panel name; maps a panel to the protection feeding it, which becomes
        // the upstream device of every feeder leaving that panel.
        var protecoesPrincipaisPorPainel = CriarProtecoesPrincipaisPaineis(
            doc,
            lista.Where(x => x.EhAlimentadorDemanda),
            curtosLista.Where(x => x.EhAlimentadorProtecao),
            paineisRaiz,
            curtosPaineis);
        // Busbar Icc per destination panel, keyed the same way as protecoesPrincipaisPorPainel;
        // for duplicate names the first entry wins.
        var curtosPaineisPorNome = (curtosPaineis ?? [])
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Painel))
            .GroupBy(x => Normalizar(x.Painel), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        foreach (var alimentador in lista.Where(x => x.EhAlimentadorDemanda))
        {
            // A feeder without its own short-circuit row yields no row at all, unlike the circuit
            // pass below, which still emits a row when data is missing.
            if (alimentador.CircuitoId == null
                || alimentador.CircuitoId == ElementId.InvalidElementId
                || !curtoPorCircuito.TryGetValue(RevitCompatibility.ObterValorId(alimentador.CircuitoId), out var montante))
            {
                continue;
            }

            // The feeder's own panel is the origin; looking it up finds the protection feeding
            // that panel, i.e. the device upstream of this feeder.
            var chavePainelAlimentado = Normalizar(alimentador.Painel);
            // Destination name fallback: the short-circuit row's protection destination, then the
            // feeder's PainelDestino, then its load description; for example, with the first two
            // blank, a description "QD-2" is used.
            var painelDestino = !string.IsNullOrWhiteSpace(montante.PainelDestinoProtecao)
                ? montante.PainelDestinoProtecao
                : (!string.IsNullOrWhiteSpace(alimentador.PainelDestino)
                    ? alimentador.PainelDestino
                    : alimentador.DescricaoCargaQdc);
            var painelOrigem = string.IsNullOrWhiteSpace(alimentador.Painel)
                ? "Painel de origem"
                : alimentador.Painel;

            // In this row the feeder's own breaker is the downstream device: its rating comes from
            // the sizing item, while curve, maker, model, Icn and voltage come from its
            // short-circuit row. Upstream fields stay empty unless a main protection is found
            // below.
            var item = new BelravelSelectividadeItem
            {
                CircuitoId = alimentador.CircuitoId,
                Painel = alimentador.Painel,
                Circuito = alimentador.Numero,
                Descricao = $"Coordenação {painelOrigem} → {(string.IsNullOrWhiteSpace(painelDestino) ? "Painel de destino" : painelDestino)}",
                NivelCoordenacao = "Painel → Painel",
                ProtecaoMontante = $"{painelOrigem} / proteção principal",
                InJusanteA = alimentador.DisjuntorAdotadoA,
                CurvaJusante = montante.CurvaDisjuntor,
                FabricanteJusante = montante.FabricanteDisjuntor,
                ModeloJusante = montante.ModeloDisjuntor,
                OrigemJusante = montante.OrigemDadosDisjuntor,
                IcnJusanteKa = montante.CapacidadeInterrupcaoKa,
                TensaoCircuitoV = montante.TensaoV,
                Status = "Coordenação entre a proteção principal do painel de origem e a proteção do alimentador"
            };

            // Without a main protection for the origin panel, the upstream maker and model stay
            // empty and AvaliarCoordenacaoEntrePaineis reports the row as not evaluated.
            if (protecoesPrincipaisPorPainel.TryGetValue(chavePainelAlimentado, out var protecaoPrincipal))
            {
                // True when the protection found is this very feeder, which happens when its
                // short-circuit row names its own panel as destination; the upstream fields are
                // then left empty instead of comparing the breaker with itself.
                var mesmaChaveCalculo = protecaoPrincipal.CircuitoId != null
                    && protecaoPrincipal.CircuitoId != ElementId.InvalidElementId
                    && alimentador.CircuitoId != null
                    && alimentador.CircuitoId != ElementId.InvalidElementId
                    && RevitCompatibility.ObterValorId(protecaoPrincipal.CircuitoId) == RevitCompatibility.ObterValorId(alimentador.CircuitoId);

                if (!mesmaChaveCalculo)
                {
                    item.InMontanteA = protecaoPrincipal.DisjuntorNominalA;
                    item.CurvaMontante = protecaoPrincipal.CurvaDisjuntor;
                    item.FabricanteMontante = protecaoPrincipal.FabricanteDisjuntor;
                    item.ModeloMontante = protecaoPrincipal.ModeloDisjuntor;
                    item.OrigemMontante = protecaoPrincipal.OrigemDadosDisjuntor;
                    item.IcnMontanteKa = protecaoPrincipal.CapacidadeInterrupcaoKa;

                    // Entries synthesized for root panels carry InvalidElementId, so they are
                    // labelled as the general breaker; entries from feeder rows name their panel
                    // and circuit.
                    if (protecaoPrincipal.CircuitoId != null && protecaoPrincipal.CircuitoId != ElementId.InvalidElementId)
                    {
                        var painelMontante = string.IsNullOrWhiteSpace(protecaoPrincipal.Painel)
                            ? painelOrigem
                            : protecaoPrincipal.Painel;
                        item.ProtecaoMontante = $"{painelMontante} / circuito {(string.IsNullOrWhiteSpace(protecaoPrincipal.Circuito) ? "—" : protecaoPrincipal.Circuito)}";
                    }
                    else
                    {
                        item.ProtecaoMontante = $"{painelOrigem} / disjuntor geral";
                    }
                }
            }

            if (!string.IsNullOrWhiteSpace(painelDestino)
                && curtosPaineisPorNome.TryGetValue(Normalizar(painelDestino), out var iccDestino))
            {
                // Effective pole count is preferred when positive; the result picks how the
                // three-phase busbar Icc is reduced, e.g. 2 poles gives about 86.6 percent of it.
                var polos = montante.PolosEfetivos > 0 ? montante.PolosEfetivos : montante.Polos;
                item.IccDisponivelKa = CalcularIccAplicavelNoPainel(iccDestino.IccBarramentoKa, polos);
            }

            // Covers a destination without Icc data and a busbar Icc of zero or less, since
            // CalcularIccAplicavelNoPainel then returns 0; the feeder's own critical Icc replaces
            // it and Status says so.
            if (item.IccDisponivelKa <= 0)
            {
                item.IccDisponivelKa = montante.IccCriticaInterrupcaoKa;
                item.Status = "Icc do painel de destino indisponível — usada Icc conservadora da origem do alimentador";
            }

            // Runs only after ratings, devices and Icc are all set, because the verdict chain
            // reads every one of them.
            AvaliarCoordenacaoEntrePaineis(doc, item, tabelasSelectividade, tabelasCascata);
            resultado.Add(item);
        }

        // Panel-to-circuit pass: each non-feeder item produces exactly one row, whether or not its
        // upstream is found.
        foreach (var circuito in lista.Where(x => !x.EhAlimentadorDemanda))
        {
            var item = new BelravelSelectividadeItem
            {
                CircuitoId = circuito.CircuitoId,
                Painel = circuito.Painel,
                Circuito = circuito.Numero,
                Descricao = circuito.DescricaoCargaQdc,
                NivelCoordenacao = "Painel → Circuito",
                InJusanteA = circuito.DisjuntorAdotadoA,
                CurvaJusante = string.Empty,
                Status = "Critério genérico B/C/D — validar catálogo do fabricante"
            };

            // Downstream data comes from the circuit's own short-circuit row; the Icc used here is
            // that row's critical interruption Icc, not the panel busbar value.
            if (circuito.CircuitoId != null
                && circuito.CircuitoId != ElementId.InvalidElementId
                && curtoPorCircuito.TryGetValue(RevitCompatibility.ObterValorId(circuito.CircuitoId), out var jusante))
            {
                item.CurvaJusante = jusante.CurvaDisjuntor;
                item.IccDisponivelKa = jusante.IccCriticaInterrupcaoKa;
                item.FabricanteJusante = jusante.FabricanteDisjuntor;
                item.ModeloJusante = jusante.ModeloDisjuntor;
                item.OrigemJusante = jusante.OrigemDadosDisjuntor;
                item.IcnJusanteKa = jusante.CapacidadeInterrupcaoKa;
                item.TensaoCircuitoV = jusante.TensaoV;
            }

            // Upstream is the first demand feeder whose destination or load description normalizes
            // to this circuit's panel; for example, PainelDestino " qd-1 " matches Painel "QD-1",
            // and list order decides among several matches.
            var montante = lista.FirstOrDefault(x => x.EhAlimentadorDemanda
                && (Normalizar(x.PainelDestino) == Normalizar(circuito.Painel)
                    || Normalizar(x.DescricaoCargaQdc) == Normalizar(circuito.Painel)));

            if (montante == null)
            {
                item.Resultado = "Proteção a montante não identificada";
                resultado.Add(item);
                continue;
            }

            item.ProtecaoMontante = $"{(string.IsNullOrWhiteSpace(montante.Painel) ? "Painel a montante" : montante.Painel)} / circuito {(string.IsNullOrWhiteSpace(montante.Numero) ? "—" : montante.Numero)}";
            item.InMontanteA = montante.DisjuntorAdotadoA;
            // The upstream curve is read from the feeder element's stored short-circuit data
            // rather than from curtoPorCircuito, and is empty when nothing is stored.
            item.CurvaMontante = LerCurva(doc, montante.CircuitoId, string.Empty);

            if (montante.CircuitoId != null
                && montante.CircuitoId != ElementId.InvalidElementId
                && curtoPorCircuito.TryGetValue(RevitCompatibility.ObterValorId(montante.CircuitoId), out var curtoMontante))
            {
                item.FabricanteMontante = curtoMontante.FabricanteDisjuntor;
                item.ModeloMontante = curtoMontante.ModeloDisjuntor;
                item.OrigemMontante = curtoMontante.OrigemDadosDisjuntor;
                item.IcnMontanteKa = curtoMontante.CapacidadeInterrupcaoKa;
            }

            // Both sides need a maker and a model to be compared; otherwise every selectivity and
            // cascade column is set to a neutral value so the whole row reads as not evaluated.
            var montanteComDispositivoSelecionado = !string.IsNullOrWhiteSpace(item.FabricanteMontante)
                && !string.IsNullOrWhiteSpace(item.ModeloMontante);
            var jusanteComDispositivoSelecionado = !string.IsNullOrWhiteSpace(item.FabricanteJusante)
                && !string.IsNullOrWhiteSpace(item.ModeloJusante);

            if (!montanteComDispositivoSelecionado || !jusanteComDispositivoSelecionado)
            {
                item.Resultado = "Não avaliada — dispositivos montante/jusante não selecionados";
                item.ResultadoGenerico = item.Resultado;
                item.ComprovadaPorTabela = false;
                item.TipoSelectividadeTabela = string.Empty;
                item.LimiteSelectividadeTabelaKa = 0;
                item.TensaoTabelaV = 0;
                item.FonteTabelaSelectividade = string.Empty;
                item.ResultadoCascata = "Não avaliada — dispositivos montante/jusante não selecionados";
                item.StatusCascata = "Coordenação não avaliada";
                item.CascataComprovada = false;
                item.CascataCapacidadeCombinadaKa = 0;
                item.CascataTensaoV = 0;
                item.CascataFonte = string.Empty;
                item.CascataObservacao = string.Empty;
                resultado.Add(item);
                continue;
            }

            // The first matching branch decides the generic verdict. The 0.001 margin makes equal
            // ratings fail: 32 A over 32 A gives 32 ≤ 32.001, so non-conforming. Icc is converted
            // from kA to A: with Icc 2 kA and a magnetic start of 2000 A, 2000 ≥ 1999.999 marks it
            // as not proven.
            if (item.InMontanteA <= 0 || item.InJusanteA <= 0)
            {
                item.Resultado = "Disjuntor pendente";
            }
            else if (item.InMontanteA <= item.InJusanteA + 0.001)
            {
                item.Resultado = "Não conforme — In montante ≤ In jusante";
            }
            else if (!item.TemCriterioMagneticoBcd)
            {
                item.Resultado = "Não avaliada pelo critério genérico B/C/D — característica do disparador não classificada B/C/D; consultar tabela do fabricante";
            }
            else if (item.IccDisponivelKa * 1000 >= item.InicioMagneticoMontanteA - 0.001)
            {
                item.Resultado = "Não comprovada — Icc alcança a zona magnética do montante";
            }
            else if (item.RazaoCorrentes >= 1.6 && item.InicioMagneticoMontanteA > item.LimiteMagneticoJusanteA + 0.001)
            {
                item.Resultado = "Seletividade parcial provável — confirmar em tabela do fabricante";
            }
            else if (item.RazaoCorrentes >= 1.3)
            {
                item.Resultado = "Não comprovada — zonas magnéticas sobrepostas";
            }
            else
            {
                item.Resultado = "Não comprovada — baixa relação entre correntes";
            }

            // Keeps the generic verdict before the table services may replace Resultado; the
            // imported-data message below quotes it. The order matters: selectivity table, cascade
            // table, then the rule that gives table proof priority.
            item.ResultadoGenerico = item.Resultado;
            BelravelTabelaSelectividadeService.AplicarResultadoTabela(tabelasSelectividade, item);
            BelravelTabelaCascataService.AplicarResultadoTabela(tabelasCascata, item);
            BelravelTabelaSelectividadeService.GarantirPrioridadeResultadoTabela(item);

            // Only an origin text equal to this literal, ignoring case, marks a device as
            // imported.
            var existeOrigemImportadaParaTabela = string.Equals(item.OrigemMontante, "Importado pelo projetista", StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.OrigemJusante, "Importado pelo projetista", StringComparison.OrdinalIgnoreCase);

            // An imported device with no table proof gets a notice, and the generic verdict is
            // kept only as an indicative suffix.
            if (existeOrigemImportadaParaTabela && !item.ComprovadaPorTabela)
            {
                var resultadoCalculado = string.IsNullOrWhiteSpace(item.ResultadoGenerico)
                    ? "Resultado calculado não disponível"
                    : item.ResultadoGenerico;
                item.Resultado = "Não comprovada por tabela — dados de coordenação do projetista não importados. Resultado calculado indicativo: " + resultadoCalculado;
                item.FonteTabelaSelectividade = "Nenhuma tabela de seletividade importada pelo projetista";
            }

            if (existeOrigemImportadaParaTabela && !item.CascataComprovada)
            {
                // Cascade isn't needed when the downstream breaking capacity covers the local Icc;
                // with Icn 6 kA, an Icc of 5.99 or 6.00005 kA passes because of the 0.0001 margin.
                if (item.IcnJusanteKa > 0 && item.IccDisponivelKa > 0 && item.IccDisponivelKa <= item.IcnJusanteKa + 0.0001)
                {
                    item.ResultadoCascata = "Capacidade própria suficiente — cascata não necessária. Nenhuma tabela de cascata importada pelo projetista";
                    item.StatusCascata = "Icn/Icu jusante ≥ Icc local; sem comprovação por tabela de cascata";
                }
                else
                {
                    item.ResultadoCascata = "Não comprovada por tabela — dados de cascata do projetista não importados";
                    item.StatusCascata = "Tabela de cascata importada não encontrada";
                }
                item.CascataFonte = "Nenhuma tabela de cascata importada pelo projetista";
            }

            resultado.Add(item);
        }

        return resultado;
    }

    /// <summary>
    /// Two sources fill the map. Feeder short-circuit rows are keyed by destination panel, first
    /// per key. Then, for each root panel that holds at least one feeder, a synthesized general
    /// breaker replaces any entry with that key. Only the synthesized entries go to the catalog
    /// service.
    /// </summary>
    private static Dictionary<string, BelravelCurtoCircuitoItem> CriarProtecoesPrincipaisPaineis(
        Document doc,
        IEnumerable<CircuitoDimensionamentoItem> alimentadores,
        IEnumerable<BelravelCurtoCircuitoItem> curtosAlimentadores,
        IEnumerable<BelravelAlimentadorGeralConsolidadoItem>? paineisRaiz,
        IEnumerable<BelravelCurtoPainelItem>? curtosPaineis)
    {
        var protecoes = new Dictionary<string, BelravelCurtoCircuitoItem>(StringComparer.OrdinalIgnoreCase);
        var listaAlimentadores = (alimentadores ?? [])
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Painel))
            .ToList();
        var curtosAlimentadoresLista = (curtosAlimentadores ?? [])
            .Where(x => x is not null)
            .ToList();

        // Rows without a destination are skipped; if two feeders name the same destination, the
        // first one seen is kept.
        foreach (var curtoAlimentador in curtosAlimentadoresLista)
        {
            if (string.IsNullOrWhiteSpace(curtoAlimentador.PainelDestinoProtecao))
                continue;

            var chave = Normalizar(curtoAlimentador.PainelDestinoProtecao);
            if (!string.IsNullOrWhiteSpace(chave) && !protecoes.ContainsKey(chave))
                protecoes[chave] = curtoAlimentador;
        }

        var paineisRaizPorPainel = (paineisRaiz ?? [])
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Painel))
            .GroupBy(x => Normalizar(x.Painel), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        var curtosPaineisPorPainel = (curtosPaineis ?? [])
            .Where(x => x is not null && !string.IsNullOrWhiteSpace(x.Painel))
            .GroupBy(x => Normalizar(x.Painel), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var protecoesCriadas = new List<BelravelCurtoCircuitoItem>();
        // Root panels with no feeder in the list are skipped, so they get no synthesized
        // protection.
        foreach (var (chave, painelRaiz) in paineisRaizPorPainel.Select(x => (x.Key, x.Value)))
        {
            var alimentadoresDoPainel = listaAlimentadores
                .Where(x => Normalizar(x.Painel) == chave)
                .ToList();

            if (alimentadoresDoPainel.Count == 0)
                continue;

            // A missing panel entry leaves curtoPainel null and the busbar Icc 0, which sets the
            // pending status below.
            curtosPaineisPorPainel.TryGetValue(chave, out var curtoPainel);

            // Voltage falls back to the highest positive feeder voltage on the panel, or 0 when
            // none is positive.
            var tensao = painelRaiz != null && painelRaiz.TensaoV > 0
                ? painelRaiz.TensaoV
                : alimentadoresDoPainel.Where(x => x.TensaoV > 0).Select(x => x.TensaoV).DefaultIfEmpty(0).Max();
            // Highest pole count among this panel's feeder short-circuit rows, with the effective
            // count preferred and at least 1; e.g. rows with (0 effective, 3 poles) and (1
            // effective) give 3, and no rows give 1.
            var polosBase = curtosAlimentadoresLista
                .Where(x => x is not null && Normalizar(x.Painel) == chave)
                .Select(x => Math.Max(1, x.PolosEfetivos > 0 ? x.PolosEfetivos : x.Polos))
                .DefaultIfEmpty(1)
                .Max();
            // A positive pole count on the root-panel data wins; otherwise the larger of the
            // short-circuit and sizing counts is used.
            var polos = painelRaiz != null && painelRaiz.Polos > 0
                ? painelRaiz.Polos
                : Math.Max(polosBase, alimentadoresDoPainel.Select(x => Math.Max(1, x.Polos)).DefaultIfEmpty(1).Max());
            // Negative currents are clamped to zero before summing; e.g. 20 A and 35 A give 55 A,
            // which SugerirDisjuntorComercial turns into 63 A when no rating is given.
            var correnteCalculo = alimentadoresDoPainel.Sum(x => Math.Max(0, x.CorrenteA));
            var disjuntorGeral = painelRaiz != null && painelRaiz.DisjuntorAdotadoA > 0
                ? painelRaiz.DisjuntorAdotadoA
                : SugerirDisjuntorComercial(correnteCalculo);
            var temNeutro = curtosAlimentadoresLista.Any(x => x is not null && Normalizar(x.Painel) == chave && x.TemNeutro);
            var temPe = curtosAlimentadoresLista.Any(x => x is not null && Normalizar(x.Painel) == chave && x.TemPe);
            var iccBarramento = curtoPainel != null ? Math.Max(0, curtoPainel.IccBarramentoKa) : 0;

            // InvalidElementId marks the entry as synthesized. Phase-to-phase Icc uses the 2-pole
            // conversion; phase-neutral and phase-PE use the 1-pole conversion only when some
            // feeder on the panel reports neutral or PE.
            var protecaoPainel = new BelravelCurtoCircuitoItem
            {
                CircuitoId = ElementId.InvalidElementId,
                Painel = painelRaiz!.Painel,
                Circuito = "GERAL",
                Descricao = "Disjuntor geral do painel raiz / padrão de entrada",
                TensaoV = tensao,
                Polos = polos,
                PolosEfetivos = polos,
                DisjuntorNominalA = disjuntorGeral,
                TipoCircuitoProtecao = "Alimentador",
                CurvaDisjuntor = string.Empty,
                IccMaximaKa = iccBarramento,
                IccMaximaFfKa = polos >= 2 ? CalcularIccAplicavelNoPainel(iccBarramento, 2) : 0,
                IccMaximaFnKa = temNeutro ? CalcularIccAplicavelNoPainel(iccBarramento, 1) : 0,
                IccMaximaFpeKa = temPe ? CalcularIccAplicavelNoPainel(iccBarramento, 1) : 0,
                TemNeutro = temNeutro,
                TemPe = temPe,
                Status = iccBarramento > 0
                    ? "Proteção geral do painel raiz preparada para coordenação"
                    : "Icc da origem pendente"
            };

            protecoesCriadas.Add(protecaoPainel);
            protecoes[chave] = protecaoPainel;
        }

        // Called once, after the loop, with every synthesized protection, so catalog devices are
        // applied to all of them together.
        BelravelDispositivoCatalogoService.AplicarDisjuntoresCompativeis(doc, protecoesCriadas);

        return protecoes;
    }

    /// <summary>
    /// Converts a three-phase fault current for the pole count: 3 or more keep it, 2 multiply by
    /// √3/2 (10 kA gives about 8.66 kA), fewer give half (10 kA gives 5 kA); zero or negative input
    /// gives 0.
    /// </summary>
    private static double CalcularIccAplicavelNoPainel(double iccTrifasicaKa, int polos)
    {
        if (iccTrifasicaKa <= 0)
            return 0;

        if (polos >= 3)
            return iccTrifasicaKa;

        if (polos == 2)
            return iccTrifasicaKa * Math.Sqrt(3) / 2.0;

        return iccTrifasicaKa / 2.0;
    }

    /// <summary>
    /// Picks the smallest rating at or above the current, with a 0.0001 tolerance: 55 A gives 63 A
    /// and zero or less gives 2 A. Above 1600 A, FirstOrDefault yields 0, which the next check
    /// turns into the largest rating, 1600 A.
    /// </summary>
    internal static double SugerirDisjuntorComercial(double correnteA)
    {
        double[] catalogo = [2, 4, 6, 10, 16, 20, 25, 32, 40, 50, 63, 80, 100, 125, 160, 200, 250, 315, 400, 500, 630, 800, 1000, 1250, 1600];
        var selecionado = catalogo.FirstOrDefault(x => x + 0.0001 >= correnteA);
        return selecionado <= 0.0001 ? catalogo.Last() : selecionado;
    }

    /// <summary>
    /// Panel-to-panel counterpart of the circuit chain in Calcular; it adds an explicit pending-Icc
    /// branch before the B/C/D check and words its messages for panels.
    /// </summary>
    private static void AvaliarCoordenacaoEntrePaineis(
        Document doc,
        BelravelSelectividadeItem item,
        IEnumerable<BelravelTabelaSelectividadeItem> tabelasSelectividade,
        IEnumerable<BelravelTabelaCascataItem> tabelasCascata)
    {
        if (item == null)
            return;

        var montanteComDispositivoSelecionado = !string.IsNullOrWhiteSpace(item.FabricanteMontante)
            && !string.IsNullOrWhiteSpace(item.ModeloMontante);
        var jusanteComDispositivoSelecionado = !string.IsNullOrWhiteSpace(item.FabricanteJusante)
            && !string.IsNullOrWhiteSpace(item.ModeloJusante);

        if (!montanteComDispositivoSelecionado || !jusanteComDispositivoSelecionado)
        {
            item.Resultado = "Não avaliada — dispositivos montante/jusante não selecionados";
            item.ResultadoGenerico = item.Resultado;
            item.ComprovadaPorTabela = false;
            item.TipoSelectividadeTabela = string.Empty;
            item.LimiteSelectividadeTabelaKa = 0;
            item.TensaoTabelaV = 0;
            item.FonteTabelaSelectividade = string.Empty;
            item.ResultadoCascata = "Não avaliada — dispositivos montante/jusante não selecionados";
            item.StatusCascata = "Coordenação entre painéis não avaliada";
            item.CascataComprovada = false;
            item.CascataCapacidadeCombinadaKa = 0;
            item.CascataTensaoV = 0;
            item.CascataFonte = string.Empty;
            item.CascataObservacao = string.Empty;
            return;
        }

        if (item.InMontanteA <= 0 || item.InJusanteA <= 0)
            item.Resultado = "Disjuntor montante ou jusante pendente";
        else if (item.InMontanteA <= item.InJusanteA + 0.001)
            item.Resultado = "Não comprovada — In montante ≤ In jusante";
        else if (item.IccDisponivelKa <= 0)
            item.Resultado = "Não avaliada — Icc no painel de destino pendente";
        else if (!item.TemCriterioMagneticoBcd)
            item.Resultado = "Não avaliada pelo critério genérico B/C/D — característica do disparador não classificada B/C/D; consultar tabela do fabricante";
        else if (item.IccDisponivelKa * 1000 >= item.InicioMagneticoMontanteA - 0.001)
            item.Resultado = "Não comprovada — Icc no destino alcança a zona magnética do dispositivo montante";
        else if (item.RazaoCorrentes >= 1.6 && item.InicioMagneticoMontanteA > item.LimiteMagneticoJusanteA + 0.001)
            item.Resultado = "Seletividade parcial provável — confirmar em tabela do fabricante";
        else if (item.RazaoCorrentes >= 1.3)
            item.Resultado = "Não comprovada — zonas magnéticas montante/jusante sobrepostas";
        else
            item.Resultado = "Não comprovada — baixa relação entre os dispositivos montante e jusante";

        // Same order as in Calcular: keep the generic verdict, overlay both table results, then
        // apply table priority.
        item.ResultadoGenerico = item.Resultado;
        BelravelTabelaSelectividadeService.AplicarResultadoTabela(tabelasSelectividade, item);
        BelravelTabelaCascataService.AplicarResultadoTabela(tabelasCascata, item);
        BelravelTabelaSelectividadeService.GarantirPrioridadeResultadoTabela(item);

        var existeOrigemImportadaParaTabela = string.Equals(item.OrigemMontante, "Importado pelo projetista", StringComparison.OrdinalIgnoreCase)
            || string.Equals(item.OrigemJusante, "Importado pelo projetista", StringComparison.OrdinalIgnoreCase);

        if (existeOrigemImportadaParaTabela && !item.ComprovadaPorTabela)
        {
            var resultadoCalculado = string.IsNullOrWhiteSpace(item.ResultadoGenerico)
                ? "Resultado calculado não disponível"
                : item.ResultadoGenerico;
            item.Resultado = "Não comprovada por tabela — dados de coordenação do projetista não importados. Resultado calculado indicativo: " + resultadoCalculado;
            item.FonteTabelaSelectividade = "Nenhuma tabela de seletividade importada pelo projetista";
        }

        if (existeOrigemImportadaParaTabela && !item.CascataComprovada)
        {
            // Same test as in the circuit pass, written with the margin on the Icn side; it passes
            // when Icc ≤ Icn + 0.0001.
            if (item.IcnJusanteKa > 0 && item.IccDisponivelKa > 0 && item.IcnJusanteKa + 0.0001 >= item.IccDisponivelKa)
            {
                item.ResultadoCascata = "Não necessária para capacidade de interrupção; Icn/Icu jusante ≥ Icc local. Sem comprovação por tabela de cascata";
                item.StatusCascata = "Icn/Icu jusante ≥ Icc local; sem comprovação por tabela de cascata";
            }
            else
            {
                item.ResultadoCascata = "Não comprovada por tabela — dados de cascata do projetista não importados";
                item.StatusCascata = "Tabela de cascata importada não encontrada";
            }
            item.CascataFonte = "Nenhuma tabela de cascata importada pelo projetista";
        }
    }

    /// <summary>
    /// Reads the curve from the tab-separated text another schema stores on the element: the value
    /// at index 14, trimmed and upper-cased. Any missing piece, short text or exception returns
    /// padrao.
    /// </summary>
    private static string LerCurva(Document doc, ElementId id, string padrao)
    {
        try
        {
            if (doc == null || id == null || id == ElementId.InvalidElementId)
                return padrao;

            var schemaCurto = Schema.Lookup(new Guid("87B1EB93-F2CB-48D8-BC9C-FDD9B2465D45"));
            var fieldCurto = schemaCurto?.GetField("DadosCurtoCircuito");
            var element = doc.GetElement(id);
            if (schemaCurto == null || fieldCurto == null || element == null)
                return padrao;

            var entity = element.GetEntity(schemaCurto);
            // An element with no data under that schema gives an invalid entity, which is treated
            // as no curve.
            if (!entity.IsValid())
                return padrao;

            var valores = (entity.Get<string>(fieldCurto) ?? string.Empty).Split('\t');
            return valores.Length > 14 && !string.IsNullOrWhiteSpace(valores[14])
                ? valores[14].Trim().ToUpperInvariant()
                : padrao;
        }
        catch
        {
            // Every exception, Revit or parsing, falls back to the default, so a bad stored value
            // never stops the calculation.
            return padrao;
        }
    }

    /// <summary>
    /// Writes one entity per row onto the row's circuit element, replacing that element's earlier
    /// entity of this schema; rows without a valid id or whose element no longer exists are
    /// skipped.
    /// </summary>
    public static void Gravar(Document doc, IEnumerable<BelravelSelectividadeItem> itens)
    {
        if (doc == null) return;
        Transaction? transacao = null;
        var transacaoCriadaAqui = false;

        try
        {
            // A transaction is opened only when the caller isn't already inside one; an enclosing
            // transaction stays the caller's to commit or roll back.
            if (!doc.IsModifiable)
            {
                transacao = new Transaction(doc, "BELRAVEL - Gravar seletividade preliminar");
                transacao.Start();
                transacaoCriadaAqui = true;
            }

            // The schema is built on first use, with public read and write access and a single
            // string field.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("BELRAVEL_Selectividade_Preliminar");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }

            var field = schema.GetField(FieldName);

            // Invariant culture with up to eight decimals keeps stored text independent of the
            // user's locale: 1.5 gives "1.5" and 2 gives "2".
            static string F(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);
            foreach (var item in itens ?? [])
            {
                if (item?.CircuitoId == null || item.CircuitoId == ElementId.InvalidElementId)
                    continue;

                // Table priority is applied again just before serializing, so the stored Resultado
                // follows that rule.
                BelravelTabelaSelectividadeService.GarantirPrioridadeResultadoTabela(item);

                var element = doc.GetElement(item.CircuitoId);
                if (element == null) continue;

                // The position of each value is the stored format: a version tag followed by 37
                // values, with nulls as empty text and flags as "1" or "0". A reader splitting on
                // tabs depends on this order, so new values belong at the end.
                var texto = string.Join("\t", new[]
                {
                    "BELRAVEL_SELETIVIDADE_V3",
                    item.Painel ?? "",
                    item.Circuito ?? "",
                    item.ProtecaoMontante ?? "",
                    F(item.InMontanteA),
                    item.CurvaMontante ?? "",
                    F(item.InJusanteA),
                    item.CurvaJusante ?? "",
                    F(item.IccDisponivelKa),
                    F(item.RazaoCorrentes),
                    F(item.LimiteMagneticoJusanteA),
                    F(item.InicioMagneticoMontanteA),
                    item.Resultado ?? "",
                    item.Status ?? "",
                    item.FabricanteMontante ?? "",
                    item.ModeloMontante ?? "",
                    item.FabricanteJusante ?? "",
                    item.ModeloJusante ?? "",
                    F(item.TensaoTabelaV),
                    item.TipoSelectividadeTabela ?? "",
                    F(item.LimiteSelectividadeTabelaKa),
                    item.FonteTabelaSelectividade ?? "",
                    item.ResultadoGenerico ?? "",
                    item.ComprovadaPorTabela ? "1" : "0",
                    F(item.TensaoCircuitoV),
                    item.ResultadoCascata ?? "",
                    item.StatusCascata ?? "",
                    item.CascataFabricante ?? "",
                    item.CascataModeloMontante ?? "",
                    item.CascataModeloJusante ?? "",
                    F(item.CascataTensaoV),
                    F(item.CascataCapacidadeCombinadaKa),
                    item.CascataFonte ?? "",
                    item.CascataObservacao ?? "",
                    item.CascataComprovada ? "1" : "0",
                    F(item.IcnMontanteKa),
                    F(item.IcnJusanteKa),
                    item.NivelCoordenacao ?? ""
                });

                // A fresh entity is built for every row, so no field leaks from one element's data
                // into another's.
                var entity = new Entity(schema);
                entity.Set(field, texto);
                element.SetEntity(entity);
            }

            // Only a transaction opened here is committed here.
            if (transacaoCriadaAqui)
                transacao!.Commit();
        }
        catch
        {
            // Rolls back only its own transaction, and only while it is still started, then
            // rethrows so the caller still sees the error.
            if (transacaoCriadaAqui && transacao != null && transacao.GetStatus() == TransactionStatus.Started)
                transacao.RollBack();
            throw;
        }
    }

    /// <summary>
    /// Builds the matching key: trims, upper-cases, decomposes accented letters and drops their
    /// marks, then collapses whitespace; " Quadro  Elétrico " becomes "QUADRO ELETRICO", and null
    /// becomes an empty string.
    /// </summary>
    private static string Normalizar(string? valor)
    {
        var texto = new string((valor ?? string.Empty).Trim().ToUpperInvariant()
            .Normalize(System.Text.NormalizationForm.FormD)
            .Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
        return System.Text.RegularExpressions.Regex.Replace(texto, "\\s+", " ").Trim();
    }
}
