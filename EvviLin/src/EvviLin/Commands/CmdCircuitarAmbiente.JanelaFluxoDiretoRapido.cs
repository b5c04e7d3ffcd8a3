/*
 * Assigns circuit identifiers to quick-circuiting groups on the direct-flow path and decides which
 * groups may share a circuit. Two predicates test whether a new group can join another new group
 * or an existing panel circuit. To pass, both must have the same type and class, the same phase
 * count and voltages within 0.5 of each other, with combined current under the smaller of the two
 * limits, and for lighting the same positive level. A separate check reports whether every group
 * already has a sequence-valid circuit and no lighting circuit spans two levels.
 * ResolverCircuitosRapidosFluxoDireto changes Circuito, PotenciaVa and Qtd in place over two
 * passes: it keeps consistent original circuits, then places each remaining group on an existing
 * circuit, an earlier new circuit or a free number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        #region Classe Interna: Janela WPF e Lógica

        private partial class CircuitarAmbienteWindow : Window
        {
            #region Métodos Auxiliares de Agrupamento Rápido

            /// <summary>
            /// Verifica se um grupo novo pode ser agrupado em um grupo novo rápido.
            /// </summary>
            private static bool GrupoNovoPodeAgruparComGrupoNovoRapido(CircuitarGrupoRapido existenteLocal, CircuitarGrupoRapido novo)
            {
                // Any exception from the helper calls returns false, so a group whose values
                // cannot be computed is treated as not combinable.
                try
                {
                    if (existenteLocal == null || novo == null)
                        return false;

                    // The accumulated group must already hold a circuit, because the caller copies
                    // that circuit onto the incoming group when this returns true.
                    if (string.IsNullOrWhiteSpace(existenteLocal.Circuito))
                        return false;

                    // A group flagged as exclusive never shares, whichever side it is on.
                    if (GrupoRapidoDeveSerExclusivo(existenteLocal) || GrupoRapidoDeveSerExclusivo(novo))
                        return false;

                    string tipoLocal = TipoCompatibilidadeCircuitoRapido(existenteLocal);
                    string tipoNovo = TipoCompatibilidadeCircuitoRapido(novo);

                    // MISTO and OUTROS groups are rejected even when both sides have the same
                    // type, so they always end up alone on a circuit.
                    if (string.Equals(tipoLocal, "MISTO", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tipoNovo, "MISTO", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tipoLocal, "OUTROS", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(tipoNovo, "OUTROS", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    if (!string.Equals(tipoLocal, tipoNovo, StringComparison.OrdinalIgnoreCase))
                        return false;

                    // For lighting, both level ids must be positive and equal: levels 5 and 5
                    // pass, while 5 and 0 or 5 and 7 fail.
                    if (string.Equals(tipoNovo, "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                    {
                        if (existenteLocal.NivelIdInt <= 0 || novo.NivelIdInt <= 0 ||
                            existenteLocal.NivelIdInt != novo.NivelIdInt)
                        {
                            return false;
                        }
                    }

                    string classeLocal = ClasseFluxoDiretoRapido(existenteLocal);
                    string classeNovo = ClasseFluxoDiretoRapido(novo);

                    if (!string.Equals(classeLocal, classeNovo, StringComparison.OrdinalIgnoreCase))
                        return false;

                    int fasesLocal = ObterNumeroFasesGrupoRapido(existenteLocal);
                    int fasesNovo = ObterNumeroFasesGrupoRapido(novo);

                    if (fasesLocal != fasesNovo)
                        return false;

                    double tensaoLocal = TensaoGrupoRapido(existenteLocal);
                    double tensaoNovo = TensaoGrupoRapido(novo);

                    // Voltages count as equal within 0.5, so 127 and 127.4 match but 127 and 220
                    // do not.
                    if (Math.Abs(tensaoLocal - tensaoNovo) > 0.5)
                        return false;

                    double correnteLocal = CorrenteGrupoRapido(existenteLocal);
                    double correnteNovo = CorrenteGrupoRapido(novo);
                    // The smaller limit of the two applies, so the sum must fit the stricter
                    // group. For example, currents 6 and 7 with limits 16 and 10 give 13 > 10,
                    // which is rejected.
                    double limite = Math.Min(LimiteCorrenteGrupoRapido(existenteLocal), LimiteCorrenteGrupoRapido(novo));

                    if ((correnteLocal + correnteNovo) > limite)
                        return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Verifica se um circuito existente pode receber um grupo rápido.
            /// </summary>
            private static bool CircuitoExistentePodeReceberGrupoRapido(CircuitarGrupoRapido existente, CircuitarGrupoRapido novo)
            {
                // Follows the same rule set as the new-to-new predicate, but only the incoming
                // group is tested for exclusivity, and the existing side's class comes from a
                // helper specific to existing circuits.
                try
                {
                    if (existente == null || novo == null)
                        return false;

                    if (string.IsNullOrWhiteSpace(existente.Circuito))
                        return false;

                    // Only the incoming group's exclusivity is checked here; the existing circuit
                    // is not tested with GrupoRapidoDeveSerExclusivo as in the other predicate.
                    if (GrupoRapidoExigeCircuitoExclusivoFluxoDireto(novo))
                        return false;

                    string classeNovo = ClasseFluxoDiretoRapido(novo);
                    string classeExistente = ClasseFluxoDiretoCircuitoExistenteRapido(existente);

                    if (string.Equals(classeNovo, "OUTROS", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(classeExistente, "OUTROS", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    // Only the existing side is tested for MISTO here; the incoming side is
                    // filtered by class just above.
                    if (string.Equals(TipoCompatibilidadeCircuitoRapido(existente), "MISTO", StringComparison.OrdinalIgnoreCase))
                        return false;

                    if (!string.Equals(classeExistente, classeNovo, StringComparison.OrdinalIgnoreCase))
                        return false;

                    // The lighting level rule is keyed on the class here, whereas the other
                    // predicate keys it on the compatibility type.
                    if (string.Equals(classeNovo, "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                    {
                        if (existente.NivelIdInt <= 0 || novo.NivelIdInt <= 0 ||
                            existente.NivelIdInt != novo.NivelIdInt)
                        {
                            return false;
                        }
                    }

                    int fasesExistente = ObterNumeroFasesGrupoRapido(existente);
                    int fasesNovo = ObterNumeroFasesGrupoRapido(novo);

                    if (fasesExistente != fasesNovo)
                        return false;

                    if (Math.Abs(TensaoGrupoRapido(existente) - TensaoGrupoRapido(novo)) > 0.5)
                        return false;

                    double correnteExistente = CorrenteGrupoRapido(existente);
                    double correnteNovo = CorrenteGrupoRapido(novo);
                    // Example: an existing circuit at 9 A and a group at 4 A, with limits 16 and
                    // 20, give 13 ≤ 16 and are accepted.
                    double limite = Math.Min(LimiteCorrenteGrupoRapido(existente), LimiteCorrenteGrupoRapido(novo));

                    if ((correnteExistente + correnteNovo) > limite)
                        return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Verifica se os circuitos dos grupos rápidos já estão válidos para aplicar.
            /// </summary>
            private static bool CircuitosRapidosJaEstaoValidosParaAplicar(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    // A null or empty list returns false, so an empty selection is never reported
                    // as ready to apply.
                    if (grupos == null || grupos.Count == 0)
                        return false;

                    foreach (CircuitarGrupoRapido grupo in grupos)
                    {
                        try
                        {
                            // Null entries are skipped, but a blank circuit on any non-null group
                            // fails the whole list.
                            if (grupo == null)
                                continue;

                            if (string.IsNullOrWhiteSpace(grupo.Circuito))
                                return false;

                            int fases = ObterNumeroFasesGrupoRapido(grupo);
                            // The phase count is clamped to 1..3 before validation, so 0 becomes 1
                            // and 4 becomes 3.
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            string normalizado;
                            string erro;

                            if (!ValidarCircuitoSequencialParaFases(grupo.Circuito, fases, out normalizado, out erro))
                                return false;
                        }
                        catch
                        {
                            return false;
                        }
                    }

                    // Lighting groups are bucketed by normalized circuit. A bucket whose positive
                    // level ids have more than one distinct value means one circuit is used on two
                    // levels, for example circuit 3 on levels 10 and 12, and that fails the check.
                    var conflitosQdc = grupos
                        .Where(g => g != null)
                        .Where(g => string.Equals(TipoCompatibilidadeCircuitoRapido(g), "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                        .Where(g => !string.IsNullOrWhiteSpace(g.Circuito))
                        .GroupBy(g => NormalizarCircuitoParaComparacao(g.Circuito), StringComparer.OrdinalIgnoreCase)
                        .Where(grp => grp.Select(g => g.NivelIdInt).Where(n => n > 0).Distinct().Count() > 1)
                        .ToList();

                    if (conflitosQdc.Any())
                        return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            #endregion

            #region Métodos Auxiliares de Resolução de Circuitos Rápidos

            /// <summary>
            /// Resolve os circuitos dos grupos rápidos para fluxo direto.
            /// </summary>
            private static void ResolverCircuitosRapidosFluxoDireto(
                List<CircuitarGrupoRapido> grupos,
                List<CircuitarGrupoRapido> existentesQdc)
            {
                // Any failure in the outer block is swallowed, and groups already processed keep
                // the circuits assigned to them up to that point.
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // Collects every positive circuit number already taken, first from existing
                    // circuits and then from each assignment below, so that generated circuits
                    // never reuse a number.
                    HashSet<int> ocupados = new HashSet<int>();
                    List<CircuitarGrupoRapido> existentes = new List<CircuitarGrupoRapido>();

                    if (existentesQdc != null)
                    {
                        foreach (CircuitarGrupoRapido existente in existentesQdc)
                        {
                            try
                            {
                                // Existing entries with a blank circuit are ignored both for
                                // occupancy and as candidate receivers.
                                if (existente == null || string.IsNullOrWhiteSpace(existente.Circuito))
                                    continue;

                                existentes.Add(existente);

                                foreach (int n in NumerosCircuitoRapido(existente.Circuito))
                                {
                                    if (n > 0)
                                        ocupados.Add(n);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }

                    // novosAcumulados holds copies of groups that got a fresh circuit in this run,
                    // and later groups may merge into them. preservados holds groups that keep
                    // their original circuit.
                    List<CircuitarGrupoRapido> novosAcumulados = new List<CircuitarGrupoRapido>();
                    List<CircuitarGrupoRapido> preservados = new List<CircuitarGrupoRapido>();

                    // First pass: a group keeps its circuit only if it has items, is not
                    // exclusive, its items agree on a single circuit, and that circuit validates
                    // for the group's phase count.
                    foreach (CircuitarGrupoRapido grupo in grupos.Where(x => x != null).ToList())
                    {
                        try
                        {
                            if (grupo.Itens == null || grupo.Itens.Count == 0)
                                continue;

                            if (GrupoRapidoExigeCircuitoExclusivoFluxoDireto(grupo))
                                continue;

                            // Item circuits are trimmed, blanks are dropped and duplicates are
                            // collapsed case-insensitively, so "2" and " 2 " count as one circuit.
                            List<string> circuitosOriginais = grupo.Itens
                                .Where(i => i != null)
                                .Select(i => (i.Circuito ?? string.Empty).Trim())
                                .Where(c => !string.IsNullOrWhiteSpace(c))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // Zero or several distinct circuits send the group to the second pass.
                            // Items "2" and "2" are preserved, while "2" and "4" are not.
                            if (circuitosOriginais.Count != 1)
                                continue;

                            int fases = ObterNumeroFasesGrupoRapido(grupo);

                            string normalizado;
                            string erro;

                            if (!ValidarCircuitoSequencialParaFases(circuitosOriginais[0], fases, out normalizado, out erro))
                                continue;

                            // A lighting group is not preserved when its level is unknown or when
                            // another lighting group on a different positive level has an item on
                            // the same normalized circuit. This prevents the cross-level conflict
                            // that the validity check rejects.
                            if (string.Equals(TipoCompatibilidadeCircuitoRapido(grupo), "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                            {
                                if (grupo.NivelIdInt <= 0)
                                    continue;

                                bool existeOutroQdcIncompativel = grupos.Any(outro =>
                                    outro != null &&
                                    !ReferenceEquals(outro, grupo) &&
                                    string.Equals(TipoCompatibilidadeCircuitoRapido(outro), "ILUMINACAO", StringComparison.OrdinalIgnoreCase) &&
                                    outro.NivelIdInt > 0 &&
                                    outro.NivelIdInt != grupo.NivelIdInt &&
                                    outro.Itens != null &&
                                    outro.Itens
                                        .Where(i => i != null)
                                        .Select(i => (i.Circuito ?? string.Empty).Trim())
                                        .Any(c => string.Equals(NormalizarCircuitoParaComparacao(c),
                                            NormalizarCircuitoParaComparacao(normalizado), StringComparison.OrdinalIgnoreCase)));

                                if (existeOutroQdcIncompativel)
                                    continue;
                            }

                            // The normalized form returned by validation is stored, and its
                            // numbers are marked as occupied before any generation happens.
                            grupo.Circuito = normalizado;
                            preservados.Add(grupo);

                            foreach (int n in NumerosCircuitoRapido(normalizado))
                            {
                                if (n > 0)
                                    ocupados.Add(n);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Every group not preserved, including those skipped above, is handled in a
                    // fixed order: by type, then by environment, then by group name,
                    // case-insensitively.
                    var restantes = grupos
                        .Where(g => g != null)
                        .Where(g => !preservados.Contains(g))
                        .OrderBy(g => OrdemTipoGrupoRapido(g))
                        .ThenBy(g => g.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => g.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    foreach (CircuitarGrupoRapido grupo in restantes)
                    {
                        try
                        {
                            string classeGrupo = ClasseFluxoDiretoRapido(grupo);
                            string compatibilidade = TipoCompatibilidadeCircuitoRapido(grupo);

                            // Groups of class OUTROS or type MISTO are left with whatever Circuito
                            // they already had.
                            if (string.Equals(classeGrupo, "OUTROS", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(compatibilidade, "MISTO", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            int fases = ObterNumeroFasesGrupoRapido(grupo);
                            // Clamped to 1..3 here as well before the phase count reaches the
                            // circuit generator.
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            CircuitarGrupoRapido compatExistente = null;

                            // Exclusive groups skip both sharing options and always receive a
                            // freshly generated circuit.
                            if (!GrupoRapidoExigeCircuitoExclusivoFluxoDireto(grupo))
                            {
                                // Picks the least-loaded compatible existing circuit, breaking
                                // ties by its lowest first circuit number.
                                compatExistente = existentes
                                    .Where(e => CircuitoExistentePodeReceberGrupoRapido(e, grupo))
                                    .OrderBy(e => CorrenteGrupoRapido(e))
                                    .ThenBy(e => ObterPrimeiroNumeroCircuitoLocal(e.Circuito))
                                    .FirstOrDefault();
                            }

                            if (compatExistente != null)
                            {
                                grupo.Circuito = compatExistente.Circuito;

                                // The group's power is PotenciaVa, or 100 VA when that is not
                                // positive, times Qtd (at least 1): 60 VA × 3 gives 180 and 0 VA ×
                                // 2 gives 200. The existing circuit's own total is added, and Qtd
                                // is reset to 1 so that PotenciaVa alone carries the sum for later
                                // checks in this loop.
                                double potenciaGrupoOriginal = (grupo.PotenciaVa > 0 ? grupo.PotenciaVa : 100d) * Math.Max(1, grupo.Qtd);
                                compatExistente.PotenciaVa = Math.Max(0, compatExistente.PotenciaVa) * Math.Max(1, compatExistente.Qtd) + potenciaGrupoOriginal;
                                compatExistente.Qtd = 1;

                                // These numbers were already collected from the existing circuits,
                                // and adding them again to the set has no effect.
                                foreach (int n in NumerosCircuitoRapido(grupo.Circuito))
                                {
                                    if (n > 0) ocupados.Add(n);
                                }

                                continue;
                            }

                            CircuitarGrupoRapido compatNovo = null;

                            if (!GrupoRapidoExigeCircuitoExclusivoFluxoDireto(grupo))
                            {
                                // Same selection rule as for existing circuits, applied to the
                                // circuits created earlier in this pass.
                                compatNovo = novosAcumulados
                                    .Where(n => GrupoNovoPodeAgruparComGrupoNovoRapido(n, grupo))
                                    .OrderBy(n => CorrenteGrupoRapido(n))
                                    .ThenBy(n => ObterPrimeiroNumeroCircuitoLocal(n.Circuito))
                                    .FirstOrDefault();
                            }

                            if (compatNovo != null)
                            {
                                grupo.Circuito = compatNovo.Circuito;

                                double potenciaGrupoOriginal = (grupo.PotenciaVa > 0 ? grupo.PotenciaVa : 100d) * Math.Max(1, grupo.Qtd);
                                // Accumulated copies already have Qtd 1, so only the incoming
                                // group's power is added to PotenciaVa.
                                compatNovo.PotenciaVa = Math.Max(0, compatNovo.PotenciaVa) + potenciaGrupoOriginal;
                                compatNovo.Qtd = 1;

                                continue;
                            }

                            // No sharing was possible, so a free circuit is generated starting
                            // from 1 for this phase count, avoiding the occupied numbers. Its
                            // numbers are then marked as taken so later groups do not reuse them.
                            grupo.Circuito = GerarCircuitoLivreSemConflitoRapido(1, fases, ocupados);

                            foreach (int n in NumerosCircuitoRapido(grupo.Circuito))
                            {
                                if (n > 0)
                                    ocupados.Add(n);
                            }

                            // A copy is accumulated instead of the group itself, so later merges
                            // grow the copy's power and leave the original group's PotenciaVa and
                            // Qtd unchanged.
                            CircuitarGrupoRapido novoGrupo = new CircuitarGrupoRapido();
                            novoGrupo.NivelIdInt = grupo.NivelIdInt;
                            novoGrupo.Ambiente = grupo.Ambiente;
                            novoGrupo.Grupo = grupo.Grupo;
                            novoGrupo.Tipo = grupo.Tipo;
                            novoGrupo.Uso = grupo.Uso;
                            // The copy starts with the group's total power and Qtd 1, for example
                            // 150 VA × 2 gives PotenciaVa 300.
                            novoGrupo.PotenciaVa = (grupo.PotenciaVa > 0 ? grupo.PotenciaVa : 100d) * Math.Max(1, grupo.Qtd);
                            novoGrupo.Qtd = 1;
                            novoGrupo.Tensao = grupo.Tensao;
                            novoGrupo.Fase = grupo.Fase;
                            novoGrupo.Circuito = grupo.Circuito;
                            novoGrupo.Qdc = grupo.Qdc;
                            novoGrupo.Descricao = grupo.Descricao;

                            novosAcumulados.Add(novoGrupo);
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

            #endregion
        }

        #endregion
    }
}
