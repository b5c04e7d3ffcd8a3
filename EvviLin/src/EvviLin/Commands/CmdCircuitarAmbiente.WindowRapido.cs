/*
 * Builds suggestions and helpers for the quick association of devices to circuits. One routine
 * scans circuit summaries for small lighting loads. For each one it picks the heaviest compatible
 * lighting circuit with the same voltage and phase count whose combined load stays under a
 * reference ceiling, then writes suggestion text on both summaries. The other helpers support
 * automatic correction: cloning a group onto another circuit, collecting circuit numbers already
 * in use, generating a free circuit sized to a group's phase count, and deciding whether two
 * groups may share a circuit. Summaries are matched to groups by comparing each group's normalized
 * circuit key with the summary's circuit text, ignoring case. Most steps sit inside try/catch
 * blocks that swallow exceptions, so a failing entry is skipped instead of aborting the pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            #region Associação rápida por circuitos
            private partial class CircuitarRapidaWindow : Window
            {
                #region Sugestões Automaticas de Circuitos

                #region Sugestões Automaticas de Associações
                /// <summary>
                /// Sugere agrupar circuitos residuais de iluminação (até 250 VA) no circuito de iluminação mais carregado
                /// de mesma tensão e mesmo número de fases, mesmo que isso passe levemente do teto da sugestão principal.
                /// </summary>
                private static void AplicarSugestaoAgruparResidualIluminacaoRapida(
                    List<ResumoCircuitoRapido> resumos,
                    List<CircuitarGrupoRapido> grupos)
                {
                    // The outer catch swallows any exception and returns silently, keeping
                    // whatever suggestions were already written.
                    try
                    {
                        if (resumos == null || grupos == null || resumos.Count == 0 || grupos.Count == 0)
                            return;

                        // Each summary is tested in turn as a possible residual, iterating over a
                        // copy of the list; the inner loop scans the live list for destinations.
                        foreach (var residual in resumos.ToList())
                        {
                            try
                            {
                                if (residual == null || string.IsNullOrWhiteSpace(residual.Circuito))
                                    continue;

                                // Only loads above 0 VA and up to 250 VA qualify: 180 VA passes,
                                // while 0 VA or 260 VA is skipped.
                                if (residual.PotenciaTotalVa <= 0 || residual.PotenciaTotalVa > 250.0)
                                    continue;

                                // A group belongs to this summary when its circuit, normalized by
                                // ChaveCircuitoResumoCompletoRapido, equals the summary's circuit
                                // text ignoring case.
                                var itensResidual = grupos
                                    .Where(g => g != null)
                                    .Where(g => string.Equals(ChaveCircuitoResumoCompletoRapido(g.Circuito), residual.Circuito, StringComparison.OrdinalIgnoreCase))
                                    .ToList();

                                if (itensResidual.Count == 0)
                                    continue;

                                // Every group on the circuit must classify as lighting, so a
                                // circuit that also carries any other class is never treated as
                                // residual.
                                if (!itensResidual.All(g => TipoCompatibilidadeCircuitoRapido(g) == "ILUMINACAO"))
                                    continue;

                                // Only the first group's voltage and phase count are read to
                                // represent the whole circuit.
                                var grupoResidual = itensResidual.FirstOrDefault();
                                if (grupoResidual == null)
                                    continue;

                                double tensaoResidual = TensaoGrupoRapido(grupoResidual);
                                int fasesResidual = ObterNumeroFasesGrupoRapido(grupoResidual);

                                // Holds the heaviest eligible destination found so far; it stays
                                // null when none fits.
                                ResumoCircuitoRapido melhorDestino = null;
                                double maiorPotenciaDestino = 0.0;

                                foreach (var destino in resumos)
                                {
                                    try
                                    {
                                        // The reference comparison keeps a circuit from being
                                        // suggested as a destination for itself.
                                        if (destino == null || ReferenceEquals(destino, residual))
                                            continue;

                                        if (string.IsNullOrWhiteSpace(destino.Circuito))
                                            continue;

                                        var itensDestino = grupos
                                            .Where(g => g != null)
                                            .Where(g => string.Equals(ChaveCircuitoResumoCompletoRapido(g.Circuito), destino.Circuito, StringComparison.OrdinalIgnoreCase))
                                            .ToList();

                                        if (itensDestino.Count == 0)
                                            continue;

                                        if (!itensDestino.All(g => TipoCompatibilidadeCircuitoRapido(g) == "ILUMINACAO"))
                                            continue;

                                        var grupoDestino = itensDestino.FirstOrDefault();
                                        if (grupoDestino == null)
                                            continue;

                                        // Voltages within 0.5 V of each other count as equal,
                                        // which tolerates small rounding differences.
                                        if (Math.Abs(TensaoGrupoRapido(grupoDestino) - tensaoResidual) > 0.5)
                                            continue;

                                        if (ObterNumeroFasesGrupoRapido(grupoDestino) != fasesResidual)
                                            continue;

                                        // The ceiling is voltage times 10 plus a 300 VA margin. At
                                        // 127 V the reference is 1270 VA, so a merge is allowed up
                                        // to 1570 VA combined. For example, a 1200 VA destination
                                        // plus a 200 VA residual gives 1400 VA and passes.
                                        double tetoReferencia = tensaoResidual * 10.0;
                                        if (destino.PotenciaTotalVa + residual.PotenciaTotalVa <= (tetoReferencia + 300.0))
                                        {
                                            // The strict comparison keeps the first destination in
                                            // list order when several have the same load.
                                            if (melhorDestino == null || destino.PotenciaTotalVa > maiorPotenciaDestino)
                                            {
                                                melhorDestino = destino;
                                                maiorPotenciaDestino = destino.PotenciaTotalVa;
                                            }
                                        }
                                    }
                                    catch { }
                                }

                                // Nothing is written when no destination fits. The limit shown in
                                // the text omits the 300 VA margin, so the reported new load can
                                // exceed the printed limit.
                                if (melhorDestino != null)
                                {
                                    double novaPotenciaEstimada =
                                        melhorDestino.PotenciaTotalVa + residual.PotenciaTotalVa;
                                    double tetoRefAviso = tensaoResidual * 10.0;


                                    residual.Status = "Residual";
                                    residual.Sugestao =
                                        "Carga pequena isolada. Pode agrupar no circuito " + melhorDestino.Circuito +
                                        " mesmo ultrapassando levemente a regra de sugestão. Nova carga estimada: " +
                                        novaPotenciaEstimada.ToString("0", CultureInfo.InvariantCulture) +
                                        " VA. Limite de referência: " +
                                        tetoRefAviso.ToString("0", CultureInfo.InvariantCulture) + " VA.";

                                    // This overwrites the destination's existing suggestion, so
                                    // when several residuals choose the same destination, only the
                                    // last one's text remains.
                                    melhorDestino.Sugestao =
                                        "Receber circuito residual " + residual.Circuito +
                                        " é aceitável se o projetista optar por reduzir quantidade de circuitos. Nova carga estimada: " +
                                        novaPotenciaEstimada.ToString("0", CultureInfo.InvariantCulture) + " VA.";
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                /// <summary>
                /// Copies the source group's descriptive fields into a new group on
                /// circuitoDestino. The given items, with nulls removed, replace the source's
                /// items. Returns null when there is no source.
                /// </summary>
                private static CircuitarGrupoRapido ClonarGrupoRapidoParaCorrecao(
                    CircuitarGrupoRapido origem,
                    List<CircuitarDispositivoItem> itens,
                    string circuitoDestino)
                {
                    if (origem == null)
                        return null;

                    var clone = new CircuitarGrupoRapido
                    {
                        NivelIdInt = origem.NivelIdInt,
                        Ambiente = origem.Ambiente,
                        Grupo = origem.Grupo,
                        Tipo = origem.Tipo,
                        Uso = origem.Uso,
                        PotenciaVa = origem.PotenciaVa,
                        Tensao = origem.Tensao,
                        Fase = origem.Fase,
                        Circuito = circuitoDestino,
                        IdComando = origem.IdComando,
                        Qdc = origem.Qdc,
                        Descricao = origem.Descricao,
                        Itens = itens != null ? itens.Where(i => i != null).ToList() : new List<CircuitarDispositivoItem>()
                    };

                    // Quantity follows the item count when there are items. Otherwise it keeps the
                    // source quantity, raised to at least 1, so 0 becomes 1.
                    clone.Qtd = clone.Itens != null && clone.Itens.Count > 0 ? clone.Itens.Count : Math.Max(1, origem.Qtd);
                    return clone;
                }

                /// <summary>
                /// Collects every positive circuit number used by the groups; a single group may
                /// contribute several numbers. A null sequence yields an empty set.
                /// </summary>
                private static HashSet<int> NumerosCircuitosOcupadosCorrecao(IEnumerable<CircuitarGrupoRapido> grupos)
                {
                    var ocupados = new HashSet<int>();

                    foreach (var grupo in grupos ?? Enumerable.Empty<CircuitarGrupoRapido>())
                    {
                        // A group whose circuit numbers cannot be read is skipped, so its numbers
                        // are not reserved.
                        try
                        {
                            if (grupo == null)
                                continue;

                            foreach (var numero in NumerosCircuitoRapido(grupo.Circuito))
                            {
                                if (numero > 0)
                                    ocupados.Add(numero);
                            }
                        }
                        catch { }
                    }

                    return ocupados;
                }

                private static string GerarNovoCircuitoCorrecao(
                    IEnumerable<CircuitarGrupoRapido> grupos,
                    CircuitarGrupoRapido referencia)
                {
                    // A null reference defaults to one phase, and the count is clamped to the
                    // range 1 to 3, so 0 becomes 1 and 4 becomes 3.
                    int fases = referencia != null ? ObterNumeroFasesGrupoRapido(referencia) : 1;
                    if (fases < 1)
                        fases = 1;
                    if (fases > 3)
                        fases = 3;

                    // Numbers already used by any group are passed on so the generated circuit
                    // does not reuse them; the search starts from 1.
                    var ocupados = NumerosCircuitosOcupadosCorrecao(grupos);

                    // Gera o próximo número de circuito livre sem conflitar com os já ocupados.
                    return GerarCircuitoLivreSemConflitoRapido(1, fases, ocupados);
                }

                /// <summary>
                /// Decides whether correction may merge two groups onto one circuit. Both must
                /// share the same compatibility class ignoring case, and neither may require an
                /// exclusive circuit. The final check is delegated to
                /// GruposRapidosPodemCompartilharCircuito. Any null input or exception yields
                /// false.
                /// </summary>
                private static bool CorrecaoAutomaticaPodeMisturar(
                CircuitarGrupoRapido destino,
                CircuitarGrupoRapido origem)
                {
                    try
                    {
                        if (destino == null || origem == null)
                            return false;

                        string classeDestino = TipoCompatibilidadeCircuitoRapido(destino);
                        string classeOrigem = TipoCompatibilidadeCircuitoRapido(origem);

                        if (!string.Equals(classeDestino, classeOrigem, StringComparison.OrdinalIgnoreCase))
                            return false;

                        if (GrupoRapidoDeveSerExclusivo(destino) || GrupoRapidoDeveSerExclusivo(origem))
                            return false;

                        // Only outlet-class groups must also match their QDC compatibility class.
                        // A null class counts as "COMUM", so two groups without a class are
                        // treated as matching.
                        if (string.Equals(classeOrigem, "TOMADA", StringComparison.OrdinalIgnoreCase))
                        {
                            string qdcEsp1 = ClasseCompatibilidadeQdcRapido(destino) ?? "COMUM";
                            string qdcEsp2 = ClasseCompatibilidadeQdcRapido(origem) ?? "COMUM";

                            if (!string.Equals(qdcEsp1, qdcEsp2, StringComparison.OrdinalIgnoreCase))
                                return false;
                        }

                        return GruposRapidosPodemCompartilharCircuito(destino, origem);
                    }
                    catch
                    {
                        return false;
                    }
                }
                #endregion

                #endregion


            }
            #endregion

        }
    }
}
