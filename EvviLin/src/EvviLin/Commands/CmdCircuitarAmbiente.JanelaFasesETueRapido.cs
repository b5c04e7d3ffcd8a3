/*
 * Reassigns the circuit identifiers of quick-circuit groups in place, through four passes plus a
 * small reserved-number check and a phase-adjusting helper. The passes cover reusing existing
 * panel socket circuits, giving fresh numbers to groups that must be exclusive, renumbering so
 * each circuit fits its phase count, and packing groups into shared circuits by current. Several
 * passes track occupied numbers in a HashSet<int> and advance a running next-number counter.
 * Exceptions are caught per group and per method, so a failing group keeps its old circuit while
 * the rest are still processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            private static void RestaurarTugComumParaCircuitoQdcRapido(List<CircuitarGrupoRapido> grupos, List<CircuitarGrupoRapido> existentesQdc)
            {
                try
                {
                    // With no groups or no existing panel entries there is nothing to match
                    // against, so no group is touched.
                    if (grupos == null || grupos.Count == 0 || existentesQdc == null || existentesQdc.Count == 0)
                        return;

                    // Candidate circuits are existing entries that have a circuit name, are
                    // classed "TOMADA" and are not exclusive; exclusive groups never share a
                    // circuit here.
                    var tugComum = existentesQdc
                        .Where(e => e != null)
                        .Where(e => !string.IsNullOrWhiteSpace(e.Circuito))
                        .Where(e => string.Equals(TipoCompatibilidadeCircuitoRapido(e), "TOMADA", StringComparison.OrdinalIgnoreCase))
                        .Where(e => !GrupoRapidoDeveSerExclusivo(e))
                        .ToList();

                    if (tugComum.Count == 0)
                        return;

                    // Current already added to each existing circuit during this pass, keyed
                    // case-insensitively by circuit name, so several groups attached to one
                    // circuit are summed.
                    var acrescimo = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

                    foreach (var g in grupos)
                    {
                        try
                        {
                            if (g == null)
                                continue;
                            // Only non-exclusive "TOMADA" groups are candidates for reuse; every
                            // other group keeps its current circuit.
                            if (!string.Equals(TipoCompatibilidadeCircuitoRapido(g), "TOMADA", StringComparison.OrdinalIgnoreCase))
                                continue;
                            if (GrupoRapidoDeveSerExclusivo(g))
                                continue;

                            string classe = ClasseCompatibilidadeQdcRapido(g);
                            int fases = ObterNumeroFasesGrupoRapido(g);
                            double tensao = TensaoGrupoRapido(g);
                            double corrente = CorrenteGrupoRapido(g);

                            // The candidate must match the group's class, phase count and voltage
                            // within 0.5 V.
                            var best = tugComum
                                .Where(e => string.Equals(ClasseCompatibilidadeQdcRapido(e), classe, StringComparison.OrdinalIgnoreCase))
                                .Where(e => ObterNumeroFasesGrupoRapido(e) == fases)
                                .Where(e => Math.Abs(TensaoGrupoRapido(e) - tensao) < 0.5)
                                .Where(e => !string.Equals((classe ?? "COMUM"), "COMUM", StringComparison.OrdinalIgnoreCase)
                                            || string.Equals((ClasseCompatibilidadeQdcRapido(e) ?? "COMUM"), "COMUM", StringComparison.OrdinalIgnoreCase))
                                .Where(e => CorrenteGrupoRapido(e) + (acrescimo.TryGetValue(e.Circuito, out var ja) ? ja : 0) + corrente <= Math.Min(LimiteCorrenteGrupoRapido(e), LimiteCorrenteGrupoRapido(g)))
                                .OrderBy(e => ObterPrimeiroNumeroCircuitoLocal(e.Circuito))
                                .FirstOrDefault();

                            if (best == null)
                                continue;

                            // Only the circuit name is copied; the added current is tracked per
                            // circuit so later groups are checked against the combined load.
                            g.Circuito = best.Circuito;
                            acrescimo[best.Circuito] = (acrescimo.TryGetValue(best.Circuito, out var soma) ? soma : 0) + corrente;
                        }
                        catch { }
                    }
                }
                catch { }
            }
            /// <summary>
            /// Gives every exclusive group its own circuit whose numbers collide with neither
            /// existing panel circuits nor circuits already held by non-exclusive groups.
            /// </summary>
            private static void ForcarCircuitosExclusivosTueRapido(List<CircuitarGrupoRapido> grupos, List<CircuitarGrupoRapido> existentesQdc)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // The reserved set collects positive numbers from existing entries and
                    // non-exclusive groups; exclusive groups are left out because their current
                    // numbers are about to be replaced.
                    var reservados = new HashSet<int>();

                    if (existentesQdc != null)
                    {
                        foreach (var e in existentesQdc)
                        {
                            try
                            {
                                if (e == null)
                                    continue;
                                foreach (int c in NumerosCircuitoRapido(e.Circuito))
                                {
                                    if (c > 0)
                                        reservados.Add(c);
                                }
                            }
                            catch { }
                        }
                    }

                    foreach (var g in grupos)
                    {
                        try
                        {
                            if (g == null || GrupoRapidoDeveSerExclusivo(g))
                                continue;
                            foreach (int c in NumerosCircuitoRapido(g.Circuito))
                            {
                                if (c > 0)
                                    reservados.Add(c);
                            }
                        }
                        catch { }
                    }

                    // Sorting by environment, group and description makes the numbers handed out
                    // repeatable across runs.
                    var exclusivos = grupos.Where(x => x != null && GrupoRapidoDeveSerExclusivo(x))
                        .OrderBy(x => x.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(x => x.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(x => x.Descricao ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    foreach (var g in exclusivos)
                    {
                        try
                        {
                            int fases = ObterNumeroFasesGrupoRapido(g);
                            // Phase count is clamped to 1..3, so 0 becomes 1 and 4 becomes 3.
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            // The search starts at 1 each time; the reserved set is what pushes
                            // each group past numbers already taken.
                            g.Circuito = GerarCircuitoLivreSemConflitoRapido(1, fases, reservados);
                            // The new numbers are reserved right away so the next exclusive group
                            // cannot receive them.
                            foreach (int c in NumerosCircuitoRapido(g.Circuito))
                            {
                                if (c > 0)
                                    reservados.Add(c);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Renumbers circuits so each one is a valid sequence for its phase count and no two
            /// groups share a number.
            /// </summary>
            private static void AjustarCircuitosParaFasesRapido(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    var reservados = new HashSet<int>();
                    int proximo = 1;

                    // Groups are visited in order of their current first circuit number, so valid
                    // existing numbering tends to be kept and only conflicting or invalid circuits
                    // move.
                    foreach (var g in grupos
                        .Where(g => g != null)
                        .OrderBy(g => ObterPrimeiroNumeroCircuitoLocal(g.Circuito))
                        .ThenBy(g => OrdemTipoGrupoRapido(g))
                        .ThenBy(g => g.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => g.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList())
                    {
                        try
                        {
                            if (g == null)
                                continue;

                            int fases = ObterNumeroFasesGrupoRapido(g);
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            // The normalized form is used both for the conflict test and, when
                            // acceptable, as the stored circuit.
                            bool circuitoValido = CmdCircuitarAmbiente.ValidarCircuitoSequencialParaFases(g.Circuito, fases, out var circuitoNormalizado, out _);
                            bool usaReservado = CircuitoUsaNumerosReservadosRapido(circuitoNormalizado, reservados);

                            // A circuit is replaced when it fails validation, overlaps numbers
                            // reserved by earlier groups, or normalizes to blank.
                            if (!circuitoValido || usaReservado || string.IsNullOrWhiteSpace(circuitoNormalizado))
                            {
                                int baseCircuito = ObterPrimeiroNumeroCircuitoLocal(g.Circuito);
                                // A first number of zero or less, or exactly 9999, is treated as
                                // giving no usable base, and the running counter is used instead.
                                if (baseCircuito <= 0 || baseCircuito == 9999)
                                    baseCircuito = proximo;

                                // The generator receives a copy, so nothing it does to the set
                                // changes the real reserved set used in the loop check below.
                                var reservadosTemp = new HashSet<int>(reservados);
                                string candidato = GerarCircuitoLivreSemConflitoRapido(Math.Max(baseCircuito, proximo), fases, reservadosTemp);

                                int guard = 0;
                                // Retries from ever higher starting numbers until the candidate
                                // avoids all reserved numbers; after 200 tries the last candidate
                                // is kept even if it still overlaps.
                                while (CircuitoUsaNumerosReservadosRapido(candidato, reservados) && guard < 200)
                                {
                                    proximo++;
                                    candidato = GerarCircuitoLivreSemConflitoRapido(proximo, fases, reservadosTemp);
                                    guard++;
                                }

                                g.Circuito = candidato;
                            }
                            else
                            {
                                g.Circuito = circuitoNormalizado;
                            }

                            // Whichever circuit was kept is reserved so later groups in the order
                            // must avoid it.
                            foreach (int c in NumerosCircuitoRapido(g.Circuito))
                            {
                                if (c > 0)
                                    reservados.Add(c);
                            }

                            // The counter moves past the highest number used; if that number is 7
                            // and the counter is 5, it becomes 8.
                            int maior = ObterMaiorNumeroCircuitoLocal(g.Circuito);
                            if (maior >= proximo)
                                proximo = maior + 1;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Returns true as soon as any number of the circuit is in the set; an empty or null
            /// set, or an exception while parsing, yields false.
            /// </summary>
            private static bool CircuitoUsaNumerosReservadosRapido(string circuito, HashSet<int> reservados)
            {
                try
                {
                    if (reservados == null || reservados.Count == 0)
                        return false;

                    foreach (int c in NumerosCircuitoRapido(circuito))
                    {
                        if (reservados.Contains(c))
                            return true;
                    }
                }
                catch { }
                return false;
            }

            /// <summary>
            /// Rebuilds a circuit from its first number with the clamped phase count, using 1 when
            /// that number is not positive or is 9999; on an exception the input is returned
            /// unchanged, with null becoming an empty string.
            /// </summary>
            private static string GerarCircuitoAjustadoParaFasesRapido(string circuito, int fases)
            {
                try
                {
                    if (fases < 1) fases = 1;
                    if (fases > 3) fases = 3;

                    int baseCircuito = ObterPrimeiroNumeroCircuitoLocal(circuito);
                    if (baseCircuito <= 0 || baseCircuito == 9999)
                        baseCircuito = 1;

                    return GerarCircuitoRapido(baseCircuito, fases);
                }
                catch
                {
                    return circuito ?? string.Empty;
                }
            }

            private static void RecalcularCircuitosSequenciaisGruposRapidos(List<CircuitarGrupoRapido> grupos)
            {
            }
            /// <summary>
            /// Packs groups into shared circuits by current, opening a new circuit with fresh
            /// numbers when no open one can take the group.
            /// </summary>
            private static void AplicarSugestaoCircuitosPorCorrenteRapida(List<CircuitarGrupoRapido> grupos, bool sobrescreverCircuitos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // When existing circuits are kept, groups that already have one come first, so
                    // the counter has moved past all their numbers before any new circuit is
                    // numbered.
                    var ordem = grupos
                        .Where(g => g != null)
                        .OrderBy(g => (!sobrescreverCircuitos && !string.IsNullOrWhiteSpace(g.Circuito)) ? 0 : 1)
                        .ThenBy(g => OrdemTipoGrupoRapido(g))
                        .ThenBy(g => g.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(g => g.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    int proximo = 1;
                    var pacotes = new List<PacoteCircuitoRapido>();

                    foreach (var g in ordem)
                    {
                        try
                        {
                            if (g == null)
                                continue;

                            if (!sobrescreverCircuitos && !string.IsNullOrWhiteSpace(g.Circuito))
                            {
                                // Example: a kept circuit whose highest number is 3 moves the
                                // counter to 4.
                                int maiorJa = ObterMaiorNumeroCircuitoLocal(g.Circuito);
                                if (maiorJa >= proximo)
                                    proximo = maiorJa + 1;
                                continue;
                            }

                            string tipo = TipoCompatibilidadeCircuitoRapido(g);
                            string classeAmbiente = ClasseAmbienteCircuitoRapido(g);
                            int fases = ObterNumeroFasesGrupoRapido(g);
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            // Lighting groups get 127 V and a phase value equal to their phase
                            // count when these are missing; this runs before the voltage is read
                            // for matching below.
                            if (tipo == "ILUMINACAO")
                            {
                                if (g.Tensao <= 0)
                                    g.Tensao = 127;
                                if (string.IsNullOrWhiteSpace(g.Fase))
                                    g.Fase = fases.ToString(CultureInfo.InvariantCulture);
                            }

                            double limiteA = LimiteCorrenteGrupoRapido(g);
                            double correnteGrupoA = CorrenteGrupoRapido(g);
                            bool circuitoExclusivo = GrupoRapidoDeveSerExclusivo(g);

                            PacoteCircuitoRapido pacote = null;

                            if (!circuitoExclusivo)
                            {
                                // A shared circuit must match type, environment class (null
                                // counted as "COMUM"), phase count and voltage within 0.5 V, and
                                // must still have room under the tighter limit. Lighting also
                                // requires both to be on the same positive level id. The least
                                // loaded match is chosen.
                                pacote = pacotes
                                    .Where(p => p != null)
                                    .Where(p => string.Equals(p.Tipo, tipo, StringComparison.OrdinalIgnoreCase))
                                    .Where(p => !string.Equals(tipo, "ILUMINACAO", StringComparison.OrdinalIgnoreCase) || (p.NivelIdInt > 0 && g.NivelIdInt > 0 && p.NivelIdInt == g.NivelIdInt))
                                    .Where(p => string.Equals(p.ClasseAmbiente ?? "COMUM", classeAmbiente ?? "COMUM", StringComparison.OrdinalIgnoreCase))
                                    .Where(p => p.Fases == fases)
                                    .Where(p => Math.Abs(p.Tensao - TensaoGrupoRapido(g)) < 0.5)
                                    .Where(p => (p.CorrenteA + correnteGrupoA) <= Math.Min(p.LimiteA, limiteA))
                                    .OrderBy(p => p.CorrenteA)
                                    .FirstOrDefault();
                            }

                            // Exclusive groups always reach this branch, so each one gets a
                            // circuit of its own.
                            if (pacote == null)
                            {
                                pacote = new PacoteCircuitoRapido();
                                pacote.Tipo = tipo;
                                pacote.ClasseAmbiente = classeAmbiente;
                                pacote.Fases = fases;
                                pacote.Tensao = TensaoGrupoRapido(g);
                                pacote.LimiteA = limiteA;
                                pacote.Circuito = GerarCircuitoRapido(proximo, fases);
                                pacote.CorrenteA = 0;
                                // The counter skips one number per phase; a 3-phase circuit opened
                                // at 4 leaves the counter at 7.
                                proximo += Math.Max(1, fases);
                                pacotes.Add(pacote);
                            }

                            // The group's current is added after the fit check, so later groups
                            // see the updated load.
                            pacote.CorrenteA += correnteGrupoA;
                            g.Circuito = pacote.Circuito;
                        }
                        catch { }
                    }

                    // Runs over the full list, including groups whose circuits were kept, once
                    // every group has a circuit.
                    ReagruparIluminacaoCompativelRapida(grupos);
                }
                catch { }
            }
        }
    }
}
