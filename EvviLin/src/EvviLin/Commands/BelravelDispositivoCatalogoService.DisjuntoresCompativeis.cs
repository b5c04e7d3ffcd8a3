/*
 * Picks a circuit breaker for each short-circuit item from a merged catalogue of official and
 * user-registered breaker entries. It writes the chosen manufacturer, line, model, curve and
 * breaking capacity back onto the item, along with a diagnostic text.
 * AplicarDisjuntoresCompativeis builds the catalogue, reads the selectivity and cascade tables,
 * and then processes feeders before circuits. That way the breakers already chosen for feeders,
 * and the manufacturer each feeder records for its destination panel, are in place when downstream
 * circuits are evaluated. Candidates are filtered by current, poles, voltage, curve and breaking
 * capacity (their own or through cascade), then ranked by a long chain of criteria whose outcome
 * DiagnosticoHierarquiaAutomatica turns into a sentence.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Builds the automatic-hierarchy sentence: feeders get their downstream coverage counts
        /// and circuits get a text for their class 0 to 4. Integers are formatted with
        /// InvariantCulture. Example: Circuitos=3, Comprovados=2, Total=1, Parcial=1 yields
        /// "montante avaliado para 3 circuito(s) a jusante; seletividade comprovada em 2 (total=1,
        /// parcial=1)."
        /// </summary>
        private static string DiagnosticoHierarquiaAutomatica(
            BelravelCurtoCircuitoItem item,
            BelravelDispositivoCatalogoItem escolhido,
            int classeTerminal,
            BelravelCoberturaSeletividadeAutomatica coberturaMontante)
        {
            // With a manual protection preference the result reflects the user's choice, so no
            // automatic explanation is produced.
            if (item == null || escolhido == null || item.TemPreferenciaManualProtecao)
            {
                return string.Empty;
            }

            // A feeder whose coverage lists zero circuits falls through to the switch. The caller
            // passes class 9 for feeders, which hits default and yields an empty string.
            if (item.EhAlimentadorProtecao && coberturaMontante != null && coberturaMontante.Circuitos > 0)
            {
                return "Hierarquia automática: montante avaliado para " +
                    coberturaMontante.Circuitos.ToString(CultureInfo.InvariantCulture) +
                    " circuito(s) a jusante; seletividade comprovada em " +
                    coberturaMontante.Comprovados.ToString(CultureInfo.InvariantCulture) +
                    " (total=" + coberturaMontante.Total.ToString(CultureInfo.InvariantCulture) +
                    ", parcial=" + coberturaMontante.Parcial.ToString(CultureInfo.InvariantCulture) + ").";
            }

            // Lower class means a better-backed choice, matching the ascending ThenBy on the class
            // in the ranking below.
            switch (classeTerminal)
            {
                case 0:
                    return "Hierarquia automática: selecionado por seletividade total comprovada por tabela.";
                case 1:
                    return "Hierarquia automática: selecionado por seletividade parcial comprovada para a Icc local.";
                case 2:
                    return "Hierarquia automática: sem seletividade comprovada melhor; capacidade própria de interrupção suficiente.";
                case 3:
                    return "Hierarquia automática: capacidade suficiente somente por cascata/backup comprovada por tabela.";
                case 4:
                    return "Hierarquia automática: capacidade de interrupção pendente por ausência de Icn/Icu cadastrado.";
                default:
                    return string.Empty;
            }
        }

        public static void AplicarDisjuntoresCompativeis(Autodesk.Revit.DB.Document doc, IEnumerable<BelravelCurtoCircuitoItem> itens)
        {
            try
            {
                // Keeps only user-registered devices whose category, trimmed and compared
                // case-insensitively, is "Disjuntor".
                List<BelravelDispositivoCatalogoItem> personalizados = Ler(doc).Where(x =>
                    x != null && string.Equals((x.Categoria ?? string.Empty).Trim(), "Disjuntor", StringComparison.OrdinalIgnoreCase)).ToList();

                // Official entries are tagged with their origin before filtering; the Select
                // assigns OrigemDados on the objects returned by LerDispositivos.
                List<BelravelDispositivoCatalogoItem> oficiais = BelravelBaseProtecaoExterna.LerDispositivos()
                    .Select(x =>
                    {
                        if (x != null)
                        {
                            x.OrigemDados = "Catálogo oficial BELRAVEL";
                        }
                        return x;
                    })
                    .Where(x => x != null && string.Equals((x.Categoria ?? string.Empty).Trim(), "Disjuntor", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                List<BelravelDispositivoCatalogoItem> catalogos = new List<BelravelDispositivoCatalogoItem>();
                // When official data exist they take precedence. A user entry is added only if no
                // entry already matches it on manufacturer, line, poles, curve and current within
                // 0.001 A, so a user 32 A entry equal to an official 32.0005 A entry is treated as
                // a duplicate.
                if (oficiais.Count > 0)
                {
                    catalogos.AddRange(oficiais);
                    foreach (BelravelDispositivoCatalogoItem personalizado in personalizados)
                    {
                        if (!catalogos.Any(x =>
                            string.Equals((x.Fabricante ?? string.Empty).Trim(), (personalizado.Fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                            string.Equals((x.Linha ?? string.Empty).Trim(), (personalizado.Linha ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                            x.Polos == personalizado.Polos &&
                            Math.Abs(x.CorrenteA - personalizado.CorrenteA) <= 0.001 &&
                            string.Equals((x.Curva ?? string.Empty).Trim(), (personalizado.Curva ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)))
                        {
                            catalogos.Add(personalizado);
                        }
                    }
                }
                else
                {
                    // Without official data, user entries come first and built-in defaults fill
                    // the gaps. Here duplicates are judged on manufacturer, model, poles, current
                    // and voltage instead, so a default with the same model at 220 V is kept
                    // beside a 380 V user entry.
                    catalogos.AddRange(personalizados);
                    foreach (BelravelDispositivoCatalogoItem padrao in CriarCatalogosReais().Where(x =>
                        x != null && string.Equals((x.Categoria ?? string.Empty).Trim(), "Disjuntor", StringComparison.OrdinalIgnoreCase)))
                    {
                        if (!catalogos.Any(x =>
                            string.Equals((x.Fabricante ?? string.Empty).Trim(), (padrao.Fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                            string.Equals((x.Modelo ?? string.Empty).Trim(), (padrao.Modelo ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase) &&
                            x.Polos == padrao.Polos &&
                            Math.Abs(x.CorrenteA - padrao.CorrenteA) <= 0.001 &&
                            Math.Abs(x.TensaoV - padrao.TensaoV) <= 0.001))
                        {
                            catalogos.Add(padrao);
                        }
                    }
                }

                List<BelravelDispositivoCatalogoItem> catalogosValidosBase = catalogos.Where(x => x != null).ToList();
                // Candidates for every item come only from this preference-filtered list. The
                // unfiltered base feeds the preferred-manufacturer fallback and the selection
                // diagnostic.
                List<BelravelDispositivoCatalogoItem> catalogosFiltradosPreferencia = FiltrarPorPreferencia(doc, catalogosValidosBase, "Disjuntor").ToList();

                // With an empty catalogue the method returns before the per-item reset, so the
                // items keep whatever selection they already had.
                if (catalogosValidosBase.Count == 0)
                {
                    return;
                }

                List<BelravelTabelaSelectividadeItem> tabelas = BelravelTabelaSelectividadeService.LerComPadroesOficiais(doc);
                List<BelravelTabelaCascataItem> tabelasCascata = BelravelTabelaCascataService.LerComPadroesOficiais(doc);
                // If the preference filter removed everything, the preferred manufacturer is still
                // derived from the whole base.
                var fabricantePreferencialBase = catalogosFiltradosPreferencia.Count > 0 ? catalogosFiltradosPreferencia : catalogosValidosBase;
                string fabricantePreferencialCompleto = DeterminarFabricantePreferencialCompleto(
                    fabricantePreferencialBase,
                    tabelas,
                    tabelasCascata);
                // Collects every model named on either side of any selectivity or cascade row,
                // trimmed and case-insensitive. It is used as a late tie-breaker that favours
                // models the tables can back.
                HashSet<string> modelosComTabela = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (BelravelTabelaSelectividadeItem tabela in tabelas)
                {
                    if (tabela == null)
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(tabela.ModeloMontante))
                    {
                        modelosComTabela.Add(tabela.ModeloMontante.Trim());
                    }

                    if (!string.IsNullOrWhiteSpace(tabela.ModeloJusante))
                    {
                        modelosComTabela.Add(tabela.ModeloJusante.Trim());
                    }
                }

                foreach (BelravelTabelaCascataItem tabelaCascata in tabelasCascata)
                {
                    if (tabelaCascata == null)
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(tabelaCascata.ModeloMontante))
                    {
                        modelosComTabela.Add(tabelaCascata.ModeloMontante.Trim());
                    }

                    if (!string.IsNullOrWhiteSpace(tabelaCascata.ModeloJusante))
                    {
                        modelosComTabela.Add(tabelaCascata.ModeloJusante.Trim());
                    }
                }

                // The stable OrderBy puts feeders first in their input order, followed by
                // circuits. Later circuits rely on this, because they read the feeders'
                // already-written ModeloDisjuntor and FabricanteDisjuntor through listaItens.
                List<BelravelCurtoCircuitoItem> listaItens = (itens ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                    .Where(x => x != null)
                    .OrderBy(x => x.EhAlimentadorProtecao ? 0 : 1)
                    .ToList();

                foreach (BelravelCurtoCircuitoItem item in listaItens)
                {
                    // Items without a positive nominal current are skipped before the reset, so
                    // their previous values remain.
                    if (item == null || item.DisjuntorNominalA <= 0d)
                    {
                        continue;
                    }

                    string curvaAlvo = (item.CurvaBuscaCatalogo ?? string.Empty).Trim();
                    // A negative critical Icc is clamped to 0 kA.
                    double iccExigida = Math.Max(0d, item.IccCriticaInterrupcaoKa);

                    // Clears the previous result so that an item with no candidate ends with empty
                    // fields rather than a stale breaker. The curve keeps the user's requested
                    // curve when a curve override exists.
                    item.FabricanteDisjuntor = string.Empty;
                    item.LinhaDisjuntor = string.Empty;
                    item.ModeloDisjuntor = string.Empty;
                    item.OrigemDadosDisjuntor = string.Empty;
                    item.CapacidadeInterrupcaoKa = 0d;
                    item.CompativelPorCascata = false;
                    item.CapacidadeCombinadaCascataKa = 0d;
                    item.ModeloMontanteCascata = string.Empty;
                    item.FabricanteMontanteCascata = string.Empty;
                    item.FonteCascataSelecao = string.Empty;
                    item.CurvaDisjuntor = item.TemAlteracaoCurva ? curvaAlvo : string.Empty;

                    string fabricantePainel = ObterFabricanteDoPainel(doc, item.Painel);
                    // A manufacturer recorded for the item's panel, possibly by a feeder earlier
                    // in this same loop, wins over the project-wide preference.
                    string fabricantePreferidoItem = !string.IsNullOrWhiteSpace(fabricantePainel) ? fabricantePainel : fabricantePreferencialCompleto;

                    IEnumerable<BelravelDispositivoCatalogoItem> catalogoItem = catalogosFiltradosPreferencia;

                    // Unknown poles or voltage (zero or less) on either side pass their filters.
                    // For voltage, a 380 V catalogue entry passes a 380 V item through the 0.001
                    // tolerance, while 220 V fails. The last filter admits a candidate whose own
                    // capacity is admissible or that has a valid cascade with its upstream.
                    List<BelravelDispositivoCatalogoItem> opcoesAvaliadasItem = catalogoItem.Where(x => CorrenteCatalogoCompativel(item, x))
                        .Where(x => x.Polos <= 0 || item.Polos <= 0 || x.Polos == item.Polos)
                        .Where(x => x.TensaoV <= 0d || item.TensaoV <= 0d || x.TensaoV + 0.001 >= item.TensaoV)
                        .Where(x => CurvaCatalogoCompativel(item, x))
                        .Where(x => CapacidadePropriaAdmissivelNaSelecao(x, iccExigida) || ObterCascataValidaParaSelecao(item, x, listaItens, tabelasCascata) != null)
                        .ToList();

                    Dictionary<BelravelDispositivoCatalogoItem, BelravelCoberturaSeletividadeAutomatica> coberturaPorMontante =
                        new Dictionary<BelravelDispositivoCatalogoItem, BelravelCoberturaSeletividadeAutomatica>();
                    // Only one dictionary is filled per item: feeder candidates are scored by
                    // downstream coverage, and terminal candidates below by their class against
                    // the upstream already adopted.
                    if (item.EhAlimentadorProtecao)
                    {
                        foreach (BelravelDispositivoCatalogoItem candidatoMontante in opcoesAvaliadasItem)
                        {
                            coberturaPorMontante[candidatoMontante] = AvaliarCoberturaMontante(
                                item,
                                candidatoMontante,
                                listaItens,
                                catalogoItem,
                                tabelas,
                                tabelasCascata);
                        }
                    }

                    Dictionary<BelravelDispositivoCatalogoItem, int> classeTerminalPorCandidato =
                        new Dictionary<BelravelDispositivoCatalogoItem, int>();
                    if (!item.EhAlimentadorProtecao)
                    {
                        foreach (BelravelDispositivoCatalogoItem candidatoTerminal in opcoesAvaliadasItem)
                        {
                            classeTerminalPorCandidato[candidatoTerminal] = ClassificarCandidatoTerminalComMontanteAdotado(
                                item,
                                candidatoTerminal,
                                listaItens,
                                tabelas,
                                tabelasCascata);
                        }
                    }

                    // A fonte principal da seleção é a mesma lista exibida no dropdown DJ.
                    // Assim, se o usuário escolher Compact, por exemplo, o relatório não tenta
                    // completar o disjuntor com outro fabricante no modelo.
                    AtualizarOpcoes(item.OpcoesModeloProtecao, opcoesAvaliadasItem.Select(x => x.Modelo), "Automático");

                    IEnumerable<BelravelDispositivoCatalogoItem> candidatosOrdenados = opcoesAvaliadasItem;
                    // A model override narrows candidates to that model; if none match, escolhido
                    // becomes null.
                    if (item.TemAlteracaoModelo)
                    {
                        candidatosOrdenados = candidatosOrdenados
                            .Where(x => string.Equals((x.Modelo ?? string.Empty).Trim(), item.AlterarModelo.Trim(), StringComparison.OrdinalIgnoreCase));
                    }

                    // Ranks the candidates in this order: the overridden model first, then for
                    // feeders full proven coverage, then the Total, Parcial, Comprovados and
                    // Inviaveis counts. For circuits it then ranks by class, where a missing class
                    // counts as 9 and sorts last. Example: feeder A with all circuits proven and
                    // Total 2 beats feeder B with Total 5 but not all proven. Remaining ties go to
                    // own capacity, preferred manufacturer, exact current, calibre distance,
                    // matching poles, table-backed model and present curve, then fewer poles,
                    // lower Icn and lower voltage, with unknown values sorting last through
                    // MaxValue.
                    BelravelDispositivoCatalogoItem escolhido = candidatosOrdenados
                        .OrderByDescending(x => item.TemAlteracaoModelo && string.Equals((x.Modelo ?? string.Empty).Trim(), item.AlterarModelo.Trim(), StringComparison.OrdinalIgnoreCase))
                        .ThenByDescending(x => item.EhAlimentadorProtecao && coberturaPorMontante.TryGetValue(x, out BelravelCoberturaSeletividadeAutomatica cobertura) && cobertura.TodosComprovados)
                        .ThenByDescending(x => item.EhAlimentadorProtecao && coberturaPorMontante.TryGetValue(x, out BelravelCoberturaSeletividadeAutomatica cobertura) ? cobertura.Total : 0)
                        .ThenByDescending(x => item.EhAlimentadorProtecao && coberturaPorMontante.TryGetValue(x, out BelravelCoberturaSeletividadeAutomatica cobertura) ? cobertura.Parcial : 0)
                        .ThenByDescending(x => item.EhAlimentadorProtecao && coberturaPorMontante.TryGetValue(x, out BelravelCoberturaSeletividadeAutomatica cobertura) ? cobertura.Comprovados : 0)
                        .ThenByDescending(x => item.EhAlimentadorProtecao && coberturaPorMontante.TryGetValue(x, out BelravelCoberturaSeletividadeAutomatica cobertura) ? cobertura.Inviaveis : 0)
                        .ThenBy(x => !item.EhAlimentadorProtecao && classeTerminalPorCandidato.TryGetValue(x, out int classeTerminal) ? classeTerminal : 9)
                        .ThenByDescending(x => CapacidadePropriaSuficiente(x, iccExigida))
                        .ThenByDescending(x => !string.IsNullOrWhiteSpace(fabricantePreferidoItem) && string.Equals((x.Fabricante ?? string.Empty).Trim(), fabricantePreferidoItem, StringComparison.OrdinalIgnoreCase))
                        .ThenByDescending(x => Math.Abs(x.CorrenteA - item.DisjuntorNominalA) <= 0.001)
                        .ThenBy(x => DiferencaCalibreComercial(item, x))
                        .ThenByDescending(x => item.Polos > 0 && x.Polos == item.Polos)
                        .ThenByDescending(x => !string.IsNullOrWhiteSpace(x.Modelo) && modelosComTabela.Contains(x.Modelo.Trim()))
                        .ThenBy(x => string.IsNullOrWhiteSpace(x.Curva) ? 1 : 0)
                        .ThenBy(x => x.Polos <= 0 ? int.MaxValue : x.Polos)
                        .ThenBy(x => x.IcnKa <= 0d ? double.MaxValue : x.IcnKa)
                        .ThenBy(x => x.TensaoV <= 0d ? double.MaxValue : x.TensaoV)
                        .FirstOrDefault();

                    // Cascade data are looked up only when the chosen breaker's own capacity is
                    // insufficient for the required Icc.
                    bool precisaAvaliarCascata = escolhido != null && !CapacidadePropriaSuficiente(escolhido, iccExigida);
                    BelravelTabelaCascataItem tabelaCascataEscolhida = precisaAvaliarCascata
                        ? ObterCascataValidaParaSelecao(item, escolhido, listaItens, tabelasCascata)
                        : null;
                    if (tabelaCascataEscolhida != null)
                    {
                        // Prefers the upstream item's chosen model and manufacturer, which exist
                        // because feeders were processed first; the cascade table's values fill in
                        // when those are null.
                        BelravelCurtoCircuitoItem protecaoMontante = ObterProtecaoMontanteParaCascata(item, listaItens);
                        item.CompativelPorCascata = true;
                        item.CapacidadeCombinadaCascataKa = tabelaCascataEscolhida.CapacidadeCombinadaKa;
                        item.ModeloMontanteCascata = protecaoMontante?.ModeloDisjuntor ?? tabelaCascataEscolhida.ModeloMontante ?? string.Empty;
                        item.FabricanteMontanteCascata = protecaoMontante?.FabricanteDisjuntor ?? tabelaCascataEscolhida.Fabricante ?? string.Empty;
                        item.FonteCascataSelecao = tabelaCascataEscolhida.Fonte ?? string.Empty;
                    }

                    // The diagnostic is computed even when no breaker was chosen, so the branch at
                    // the null check below can prefix it.
                    item.DiagnosticoSelecaoDisjuntor = DiagnosticarSelecaoDisjuntor(
                        item,
                        catalogosValidosBase,
                        fabricantePreferidoItem,
                        escolhido);

                    if (escolhido != null && !item.TemPreferenciaManualProtecao)
                    {
                        // Feeders get class 9 here, so for them only the coverage message can
                        // apply.
                        int classeTerminalEscolhido = !item.EhAlimentadorProtecao && classeTerminalPorCandidato.TryGetValue(escolhido, out int valorClasse)
                            ? valorClasse
                            : 9;
                        BelravelCoberturaSeletividadeAutomatica coberturaEscolhida = null;
                        if (item.EhAlimentadorProtecao)
                        {
                            coberturaPorMontante.TryGetValue(escolhido, out coberturaEscolhida);
                        }
                        string diagnosticoHierarquia = DiagnosticoHierarquiaAutomatica(
                            item,
                            escolhido,
                            classeTerminalEscolhido,
                            coberturaEscolhida);
                        if (!string.IsNullOrWhiteSpace(diagnosticoHierarquia))
                        {
                            // The hierarchy sentence is appended to the trimmed diagnostic,
                            // separated by a single space only when there is existing text.
                            item.DiagnosticoSelecaoDisjuntor = (item.DiagnosticoSelecaoDisjuntor ?? string.Empty).Trim();
                            if (item.DiagnosticoSelecaoDisjuntor.Length > 0)
                            {
                                item.DiagnosticoSelecaoDisjuntor += " ";
                            }
                            item.DiagnosticoSelecaoDisjuntor += diagnosticoHierarquia;
                        }
                    }

                    if (escolhido == null)
                    {
                        // Under a manual preference, an empty result is explained by prefixing a
                        // hint to register a compatible device.
                        if (item.TemPreferenciaManualProtecao)
                        {
                            item.DiagnosticoSelecaoDisjuntor =
                                "Nenhum modelo compatível no catálogo/fabricante DJ do projeto para " + item.ResumoPreferenciaProtecao +
                                ". Cadastre um dispositivo compatível em Cadastros > Cadastro de dispositivos. " +
                                item.DiagnosticoSelecaoDisjuntor;
                        }
                        // The item is refreshed before being skipped, so its cleared fields and
                        // the diagnostic are reflected.
                        item.Atualizar();
                        continue;
                    }

                    item.FabricanteDisjuntor = escolhido.Fabricante ?? string.Empty;
                    item.LinhaDisjuntor = escolhido.Linha ?? string.Empty;
                    item.ModeloDisjuntor = escolhido.Modelo ?? string.Empty;
                    item.OrigemDadosDisjuntor = escolhido.OrigemDados ?? string.Empty;

                    // The feeder records its manufacturer on the destination panel, so circuits of
                    // that panel processed later in the loop prefer it at the panel lookup above.
                    if (item.EhAlimentadorProtecao && !string.IsNullOrWhiteSpace(item.PainelDestinoProtecao))
                    {
                        RegistrarFabricanteDoPainel(doc, item.PainelDestinoProtecao, escolhido.Fabricante);
                    }

                    item.CurvaDisjuntor = string.IsNullOrWhiteSpace(escolhido.Curva) ? string.Empty : escolhido.Curva;
                    // A non-positive Icn is stored as 0 kA rather than as a negative value.
                    item.CapacidadeInterrupcaoKa = escolhido.IcnKa > 0d ? escolhido.IcnKa : 0d;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Reaplica a exibição/seleção de disjuntores após recálculos pontuais.
        /// Alimentadores de proteção são sempre tratados antes dos circuitos, mesmo que alguma
        /// lista chegue fora de ordem de memória.
        /// </summary>
        public static void ReaplicarDisjuntoresCompativeis(
            Autodesk.Revit.DB.Document doc,
            IEnumerable<BelravelCurtoCircuitoItem> alimentadores,
            IEnumerable<BelravelCurtoCircuitoItem> circuitos)
        {
            // The per-panel state is reset before the pass, which reads and records panel
            // manufacturers through ObterFabricanteDoPainel and RegistrarFabricanteDoPainel.
            ResetarCoerenciaPorPainel(doc);

            // Null lists are treated as empty. The concatenation order does not need to be
            // correct, since AplicarDisjuntoresCompativeis re-sorts feeders ahead of circuits.
            IEnumerable<BelravelCurtoCircuitoItem> itens = (alimentadores ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                .Concat(circuitos ?? Enumerable.Empty<BelravelCurtoCircuitoItem>());

            AplicarDisjuntoresCompativeis(doc, itens);
        }
    }
}
