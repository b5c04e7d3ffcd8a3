/*
 * Builds the quick grouping of devices in the room-circuiting window and gives the room groups
 * circuit numbers that are free on the panel. CriarGruposCircuitacaoRapida splits the window's
 * items by level and room into socket, specific-use, lighting, power-point and leftover groups,
 * then fills suggested data. AjustarCircuitosAreasMolhadasParaLivresNoQdc packs the non-lighting
 * groups of rooms that need DR separation into shared circuits. It avoids the numbers returned by
 * ObterCircuitosOcupadosNoQdcExcluindoSelecaoRapida, which reads the project's power systems and
 * caches its result in two window fields under a key built from the current groups. Exceptions are
 * swallowed throughout, so each method returns whatever it had built when a step failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Collects the positive circuit numbers used by power systems of the current panel. A
            /// system is ignored only when every element id it holds belongs to the current groups.
            /// The panel is taken from the panel text box and falls back to the selected panel's
            /// name.
            /// </summary>
            private HashSet<int> ObterCircuitosOcupadosNoQdcExcluindoSelecaoRapida(List<CircuitarGrupoRapido> gruposAtuais)
            {
                HashSet<int> circuitosOcupados = new HashSet<int>();
                // The key from the current groups decides whether the cached set can be reused. A
                // null key compares equal to an empty one.
                string chaveAtual = BelravelRapidoChaveSelecao(gruposAtuais);

                try
                {
                    // v27: cache interno. O agrupamento rápido completo pode chamar esta rotina
                    // muitas vezes ao criar muitos grupos. Como a busca varre sistemas elétricos
                    // do projeto, ela precisa usar cache para não fazer a janela demorar.
                    if (_belravelRapidoCircuitosOcupadosBaseCache != null &&
                        string.Equals(_belravelRapidoCircuitosOcupadosChaveCache ?? string.Empty,
                                      chaveAtual ?? string.Empty,
                                      StringComparison.Ordinal))
                    {
                        // A copy is returned, so callers that add numbers to the result, as the
                        // wet-area renumbering does, leave the cached base set unchanged.
                        return new HashSet<int>(_belravelRapidoCircuitosOcupadosBaseCache);
                    }

                    // This early return also skips the caching at the end, so nothing is stored
                    // while there is no document.
                    if (_doc == null)
                        return circuitosOcupados;

                    // Gathers the ids of the batch: each item's own id and its main element id,
                    // each with its subcomponents, and only when the id is positive. A failing
                    // item or group is skipped and the rest are still read.
                    HashSet<int> idsSelecaoAtualNiveis = new HashSet<int>();
                    try
                    {
                        if (gruposAtuais != null)
                        {
                            foreach (CircuitarGrupoRapido g in gruposAtuais)
                            {
                                try
                                {
                                    if (g == null || g.Itens == null)
                                        continue;

                                    foreach (CircuitarDispositivoItem it in g.Itens)
                                    {
                                        try
                                        {
                                            if (it == null) continue;
                                            if (it.ElementIdInt > 0)
                                                AdicionarElementoESubcomponentesNaSelecaoAtualV51(idsSelecaoAtualNiveis, it.ElementIdInt);
                                            if (it.ElementoPrincipalIdInt > 0)
                                                AdicionarElementoESubcomponentesNaSelecaoAtualV51(idsSelecaoAtualNiveis, it.ElementoPrincipalIdInt);
                                        }
                                        catch { }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    string nomePainel = string.Empty;
                    // A missing text box or any error reading it leaves the name empty, which then
                    // brings in the selected panel's name.
                    try { nomePainel = _txtQdc == null ? string.Empty : (_txtQdc.Text ?? string.Empty); } catch { nomePainel = string.Empty; }
                    if (string.IsNullOrWhiteSpace(nomePainel) && _qdcSelecionado != null)
                        nomePainel = ObterNomeElemento(_qdcSelecionado);

                    FamilyInstance qdcSelecionadoFi = _qdcSelecionado as FamilyInstance;

                    // Only systems that are power circuits and belong to this panel, matched by
                    // instance or by name, are read. A failure on one system skips only that
                    // system.
                    foreach (ElectricalSystem sistema in ObterSistemasPotenciaQdcRapidoCache())
                    {
                        try
                        {
                            if (!SistemaEhCircuitoDePotencia(sistema))
                                continue;

                            if (!SistemaPertenceAoPainel(sistema, qdcSelecionadoFi, nomePainel))
                                continue;

                            HashSet<int> ids = ObterIdsElementosDoSistema(sistema);
                            // Não descarta o circuito só porque algum filho pertence ao sistema.
                            // Se parte do circuito está na janela atual e parte em outro QDC/ambiente,
                            // os dois números devem ser respeitados antes de gerar um novo circuito.
                            bool ocorremIdsDoLote = false;
                            // Example: a system with elements {10, 11} where the batch holds 10
                            // and 11 is skipped. If the batch holds only 10, the system is
                            // counted. A system with no ids sets neither flag, so it is counted
                            // too.
                            bool existemIdsExtrasDoSistema = false;
                            if (ids != null && ids.Count > 0)
                            {
                                foreach (int idSis in ids)
                                {
                                    if (idsSelecaoAtualNiveis.Contains(idSis))
                                        ocorremIdsDoLote = true;
                                    else
                                        existemIdsExtrasDoSistema = true;
                                }
                            }

                            if (ocorremIdsDoLote && !existemIdsExtrasDoSistema)
                                continue;

                            // Several candidate parameter names are passed, so the number can be
                            // read under either Portuguese or English labels.
                            string numeroBruto = LerParametroTexto(
                                sistema,
                                "Número do Circuito",
                                "Numero do Circuito",
                                "Nº Circuito",
                                "N° Circuito",
                                "Circuit Number",
                                "Circuito",
                                "Circuit",
                                "Circuit Name",
                                "Number");

                            // One raw value can yield several numbers. Each positive number is
                            // marked as occupied, and zero or negative values are dropped.
                            foreach (int n in ExtrairNumerosCircuito(numeroBruto))
                            {
                                if (n > 0)
                                    circuitosOcupados.Add(n);
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // v28: guarda somente no cénario "QDC + grupos atuais". Não guarda o total bruto
                // do projeto, para não mascarar lixo/sistemas de outro painel fora da painel atual.
                _belravelRapidoCircuitosOcupadosChaveCache = chaveAtual;
                // Stores a copy under the current key, so the set returned below can be changed by
                // the caller without altering the cache.
                _belravelRapidoCircuitosOcupadosBaseCache = new HashSet<int>(circuitosOcupados);
                return circuitosOcupados;
            }

            /// <summary>
            /// Reassigns circuits only for groups whose room needs DR separation and that are not
            /// lighting. Compatible groups are packed into shared circuits whose numbers clash with
            /// neither the panel nor the other groups in the list.
            /// </summary>
            private void AjustarCircuitosAreasMolhadasParaLivresNoQdc(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // Sorting by type order, then room, then group name, gives the same assignment
                    // each time for the same input.
                    List<CircuitarGrupoRapido> gruposAmbiente = grupos
                        .Where(g => g != null)
                        .Where(g => GrupoRapidoAmbienteExigeSeparacaoDr(g))
                        .Where(g => TipoCompatibilidadeCircuitoRapido(g) != "ILUMINACAO")
                        .OrderBy(g => OrdemTipoGrupoRapido(g))
                        .ThenBy(g => g.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => g.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (gruposAmbiente.Count == 0)
                        return;

                    // All groups are passed, not only the ones being renumbered, so the cache key
                    // covers the whole current selection.
                    HashSet<int> ocupados = ObterCircuitosOcupadosNoQdcExcluindoSelecaoRapida(grupos);

                    // Reservas da própria planilha também não podem ser reaproveitadas por número.
                    foreach (CircuitarGrupoRapido g in grupos)
                    {
                        try
                        {
                            if (g == null)
                                continue;
                            // Groups that will be renumbered are skipped, so their old numbers
                            // stay available. Lighting groups and groups in rooms without DR
                            // separation keep their numbers reserved.
                            if (!string.Equals(TipoCompatibilidadeCircuitoRapido(g), "ILUMINACAO", StringComparison.OrdinalIgnoreCase) &&
                                GrupoRapidoAmbienteExigeSeparacaoDr(g))
                                continue;

                            foreach (int n in NumerosCircuitoRapido(g.Circuito))
                            {
                                if (n > 0)
                                    ocupados.Add(n);
                            }
                        }
                        catch { }
                    }

                    List<PacoteCircuitoRapido> pacotes = new List<PacoteCircuitoRapido>();
                    // The search start only grows, so new packages get increasing numbers.
                    int proximo = 1;

                    foreach (CircuitarGrupoRapido g in gruposAmbiente)
                    {
                        try
                        {
                            string tipo = TipoCompatibilidadeCircuitoRapido(g);
                            string classe = ClasseAmbienteCircuitoRapido(g);
                            int fases = ObterNumeroFasesGrupoRapido(g);
                            // Phases are clamped to 1..3. For example, 0 becomes 1 and 4 becomes
                            // 3.
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            double tensao = TensaoGrupoRapido(g);
                            double limite = LimiteCorrenteGrupoRapido(g);
                            double corrente = CorrenteGrupoRapido(g);
                            bool exclusivo = GrupoRapidoDeveSerExclusivo(g);

                            PacoteCircuitoRapido pacote = null;
                            if (!exclusivo)
                            {
                                // A group joins an existing package only when type, room class
                                // (null counts as COMUM), phases and voltage within 0.5 V match,
                                // and the summed current stays within the smaller of the two
                                // limits. The fullest package that fits is chosen. Example: a
                                // package at 10 A with limits 16 and 20 accepts a 5 A group (15 ≤
                                // 16), but then refuses a further 3 A group (18 > 16).
                                pacote = pacotes
                                    .Where(p => p != null)
                                    .Where(p => string.Equals(p.Tipo, tipo, StringComparison.OrdinalIgnoreCase))
                                    .Where(p => string.Equals(p.ClasseAmbiente ?? "COMUM", classe ?? "COMUM", StringComparison.OrdinalIgnoreCase))
                                    .Where(p => p.Fases == fases)
                                    .Where(p => Math.Abs(p.Tensao - tensao) < 0.5)
                                    .Where(p => (p.CorrenteA + corrente) <= Math.Min(p.LimiteA, limite))
                                    .OrderByDescending(p => p.CorrenteA)
                                    .FirstOrDefault();
                            }

                            // Exclusive groups always reach this branch, so each one gets its own
                            // package.
                            if (pacote == null)
                            {
                                pacote = new PacoteCircuitoRapido();
                                pacote.NivelIdInt = g.NivelIdInt;
                                pacote.Tipo = tipo;
                                pacote.ClasseAmbiente = classe;
                                pacote.Fases = fases;
                                pacote.Tensao = tensao;
                                pacote.LimiteA = limite;
                                pacote.CorrenteA = 0;
                                // The new number is generated from the current start, the phase
                                // count and the occupied set.
                                pacote.Circuito = GerarCircuitoLivreSemConflitoRapido(proximo, fases, ocupados);

                                // The new package's numbers are reserved at once, so later
                                // packages cannot take them.
                                foreach (int n in NumerosCircuitoRapido(pacote.Circuito))
                                {
                                    if (n > 0)
                                        ocupados.Add(n);
                                }

                                // Moves the start past the highest number just used. For example,
                                // a circuit covering 4 and 5 moves it to 6.
                                int maior = ObterMaiorNumeroCircuitoLocal(pacote.Circuito);
                                proximo = Math.Max(proximo, maior + 1);
                                pacotes.Add(pacote);
                            }

                            // The group takes the package's circuit, and its current is added to
                            // the package so later fits see the new load.
                            g.Circuito = pacote.Circuito;
                            pacote.CorrenteA += corrente;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Clusters the window's items by level and room, with a blank room becoming "Sem
            /// Ambiente". It classifies each cluster into group lists and then fills suggested
            /// data. An empty item list gives an empty result.
            /// </summary>
            private List<CircuitarGrupoRapido> CriarGruposCircuitacaoRapida()
            {
                List<CircuitarGrupoRapido> grupos = new List<CircuitarGrupoRapido>();

                try
                {
                    if (Itens == null || Itens.Count == 0)
                        return grupos;

                    foreach (var cluster in Itens.Where(i => i != null)
                        .GroupBy(i => new { NivelIdInt = i.NivelIdInt, Ambiente = string.IsNullOrWhiteSpace(i.Ambiente) ? "Sem Ambiente" : i.Ambiente.Trim() })
                        .OrderBy(g => g.Key.NivelIdInt)
                        .ThenBy(g => g.Key.Ambiente, StringComparer.OrdinalIgnoreCase)
                        .ToList())
                    {
                        string ambiente = cluster.Key.Ambiente;
                        List<CircuitarDispositivoItem> clusterItens = cluster.Where(i => i != null).ToList();

                        // Common and specific-use sockets are mutually exclusive. Lighting also
                        // takes lighting controls.
                        List<CircuitarDispositivoItem> comuns = clusterItens.Where(i => ItemEhTomada(i) && !ItemEhTomadaUsoEspecificoModoRapido(i)).ToList();
                        List<CircuitarDispositivoItem> usoEspecifico = clusterItens.Where(i => ItemEhTomada(i) && ItemEhTomadaUsoEspecificoModoRapido(i)).ToList();
                        List<CircuitarDispositivoItem> iluminacao = clusterItens.Where(i => ItemEhIluminacao(i) || ItemEhComandoDeIluminacao(i)).ToList();
                        // Power points exclude only items already taken as specific-use sockets.
                        List<CircuitarDispositivoItem> forcaGerais = clusterItens.Where(i => ItemEhPontoForcaModoRapido(i) && !usoEspecifico.Contains(i)).ToList();
                        List<CircuitarDispositivoItem> usados = comuns.Concat(usoEspecifico).Concat(iluminacao).Concat(forcaGerais).Where(i => i != null).Distinct().ToList();
                        // Anything matched by none of the four lists goes to the leftover group,
                        // so no item of the cluster is dropped.
                        List<CircuitarDispositivoItem> outros = clusterItens.Where(i => i != null && !usados.Contains(i)).ToList();

                        AdicionarGruposTomadasComunsRapido(grupos, ambiente, comuns);
                        // Uso específico não entra em grupo misturado: cada item vira um grupo próprio.
                        AdicionarGruposUsoEspecificoIndividualRapido(grupos, ambiente, "Tomada Uso Específico", "Força", usoEspecifico);
                        AdicionarGrupoRapidoSeExistir(grupos, ambiente, "Iluminação + Comandos", "Iluminação", iluminacao);
                        AdicionarGruposUsoEspecificoIndividualRapido(grupos, ambiente, "Ponto De Força", "Força", forcaGerais);
                        AdicionarGrupoRapidoSeExistir(grupos, ambiente, "Outros", "Outros", outros);
                    }

                    // Suggestions receive the command ids already used on the current panel, both
                    // overall and per panel and circuit.
                    SugerirDadosGruposRapidos(
                        grupos,
                        true,
                        ObterIdsComandoOcupadosNoQdcAtual(grupos),
                        ObterIdsComandoOcupadosPorQdcECircuitoAtualV58(grupos));
                    // Runs after the suggestions, so what it sets is not overwritten by them.
                    PreservarCircuitoOriginalDosItensRapido(grupos);
                }
                catch { }

                return grupos;
            }

            /// <summary>
            /// Sums common sockets of one room into a single group per power, voltage, phase and
            /// use. Missing values default to 100 VA, 127 V, phase "1" and "TUGs (Residencial)".
            /// Example: items at 100 VA and 0 VA share the group "Tomadas Comuns", while a 600 VA
            /// item goes to "Tomadas Comuns 600 VA". Higher powers come first.
            /// </summary>
            private static void AdicionarGruposTomadasComunsRapido(List<CircuitarAmbienteWindow.CircuitarGrupoRapido> grupos, string ambiente, List<CircuitarDispositivoItem> tomadasComuns)
            {
                try
                {
                    if (grupos == null || tomadasComuns == null || tomadasComuns.Count == 0)
                        return;

                    // v28: tomadas comuns do mesmo ambiente/potência/tensão/fase devem ficar somadas
                    // em um único grupo.
                    // Itens com potências diferentes continuam em grupos diferentes para não misturar
                    // circuitos de potências muito diferentes no mesmo painel/circuito.
                    foreach (var gruposPorConfigTUG in tomadasComuns.Where(i => i != null)
                        .GroupBy(i => new
                        {
                            Potencia = Math.Round(i.PotenciaVa > 0 ? i.PotenciaVa : 100.0, 2),
                            Tensao = Math.Round(i.Tensao > 0 ? i.Tensao : 127.0, 2),
                            Fase = string.IsNullOrWhiteSpace(i.Fase) ? "1" : i.Fase.Trim(),
                            Uso = Normalizar(string.IsNullOrWhiteSpace(i.Uso) ? "TUGs (Residencial)" : i.Uso)
                        })
                        .OrderByDescending(g => g.Key.Potencia)
                        .ThenBy(g => g.Key.Tensao)
                        .ThenBy(g => g.Key.Fase)
                        .ToList())
                    {
                        try
                        {
                            string nomeGrupoBase = "Tomadas Comuns";
                            // Only a power other than the default 100 VA is added to the name. It
                            // is formatted with the invariant culture so the decimal separator
                            // does not depend on locale.
                            if (Math.Abs(gruposPorConfigTUG.Key.Potencia - 100.0) > 0.01)
                                nomeGrupoBase += " " + gruposPorConfigTUG.Key.Potencia.ToString("0.##", CultureInfo.InvariantCulture) + " VA";

                            AdicionarGrupoRapidoSeExistir(
                                grupos,
                                ambiente,
                                nomeGrupoBase,
                                "Tomadas",
                                gruposPorConfigTUG.ToList());
                        }
                        catch { }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Creates one single-item group per device, copying the device's circuit, command,
            /// panel and phase data into the group.
            /// </summary>
            private static void AdicionarGruposUsoEspecificoIndividualRapido(List<CircuitarAmbienteWindow.CircuitarGrupoRapido> grupos, string ambiente, string prefixoNomeGrupo, string tipoGrupo, List<CircuitarDispositivoItem> itens)
            {
                try
                {
                    if (grupos == null || itens == null || itens.Count == 0)
                        return;

                    // Counts only groups actually added, because a failing item skips the
                    // increment.
                    int idx = 1;
                    foreach (CircuitarDispositivoItem item in itens.Where(i => i != null))
                    {
                        try
                        {
                            CircuitarGrupoRapido g = new CircuitarGrupoRapido();
                            g.Ambiente = ambiente ?? string.Empty;

                            // O nome do grupo deve identificar o uso específico real, não repetir
                            // sempre "Tomada Uso Específico 1".
                            string nomeUso = ExtrairNomeUsoEspecificoRapido(item);
                            // Falls back to the given prefix when no specific-use name can be
                            // extracted, and to "Uso Específico" when the prefix is null.
                            if (string.IsNullOrWhiteSpace(nomeUso))
                                nomeUso = prefixoNomeGrupo ?? "Uso Específico";

                            g.Grupo = nomeUso;
                            g.Tipo = tipoGrupo ?? "Força";
                            g.NivelIdInt = item.NivelIdInt;
                            g.Itens = new List<CircuitarDispositivoItem>() { item };
                            g.Qtd = 1;
                            g.Uso = !string.IsNullOrWhiteSpace(item.Uso) ? item.Uso : "TUEs (Residencial)";
                            // A non-positive power or voltage is stored as 0 instead of a default.
                            g.PotenciaVa = item.PotenciaVa > 0 ? item.PotenciaVa : 0;
                            g.Tensao = item.Tensao > 0 ? item.Tensao : 0;
                            g.Fase = item.Fase;
                            g.Circuito = item.Circuito;
                            g.IdComando = item.IdComando;
                            g.Qdc = item.Qdc;
                            // A load type is used as the description unless it is empty, "TUG" or
                            // "Outro TUE". Otherwise the item's own description is used, and if
                            // that is empty the running index is used. For example, the third
                            // added item with neither becomes "TUE individual 3".
                            g.Descricao = !string.IsNullOrWhiteSpace(item.TipoCargaBelravel) && !string.Equals(item.TipoCargaBelravel, "TUG", StringComparison.OrdinalIgnoreCase) && !string.Equals(item.TipoCargaBelravel, "Outro TUE", StringComparison.OrdinalIgnoreCase) ? item.TipoCargaBelravel.Trim() : item.Descricao;
                            if (string.IsNullOrWhiteSpace(g.Descricao))
                                g.Descricao = "TUE individual " + idx.ToString(CultureInfo.InvariantCulture);

                            grupos.Add(g);
                            idx++;
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }
    }
}
