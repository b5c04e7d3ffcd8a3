/*
 * Reassigns circuit labels on groups of devices during a quick circuiting pass and decides when
 * two groups may share one circuit. Sharing depends on compatibility type, phase count, voltage,
 * the exclusive flag and a class taken from a `CLASSE=` entry in the panel text or from the
 * group's descriptive fields. The routines move non-lighting groups off numbers held by lighting,
 * fold new groups into existing panel circuits that have spare current, and restore the original
 * outlet circuit of a group's items. They also map groups to direct-flow class names. They change
 * the `Circuito`, `PotenciaVa` and `Qtd` of the group objects passed in. Every routine catches
 * exceptions, so a group that fails is left as it was.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;

using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Moves each non-lighting group whose circuit numbers overlap a lighting group's
            /// numbers. It first tries the single original circuit its items shared, as returned by
            /// the sequential validation. That circuit is kept only if it avoids lighting numbers
            /// and clashes with no incompatible group. Otherwise the group gets a generated free
            /// circuit. Example: lighting holds 3 and an outlet group sits on "3" while all its
            /// items were on "7". If the validated form of "7" passes both checks, the group takes
            /// it; if not, it receives a free circuit.
            /// </summary>
            private static void CorrigirSobreposicaoFinalIluminacaoPotenciaRapido(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    // A null or empty list returns with no change.
                    if (grupos == null || grupos.Count == 0) return;
                    // Only groups with a non-blank circuit take part. Uncircuited groups neither
                    // reserve numbers nor get moved.
                    List<CircuitarGrupoRapido> finais = grupos
                        .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Circuito))
                        .ToList();
                    if (finais.Count == 0) return;

                    // Holds the numbers used by lighting groups. Zero and negative numbers are
                    // ignored here and in every later set.
                    HashSet<int> numerosIluminacao = new HashSet<int>();

                    foreach (CircuitarGrupoRapido g in finais.Where(g =>
                            string.Equals(TipoCompatibilidadeCircuitoRapido(g), "ILUMINACAO", StringComparison.OrdinalIgnoreCase)))
                    {
                        // A lighting group whose circuit can't be read is skipped, so it reserves
                        // nothing.
                        try
                        {
                            foreach (int n in NumerosCircuitoRapido(g.Circuito))
                                if (n > 0) numerosIluminacao.Add(n);
                        }
                        catch { }
                    }

                    // Without any lighting number nothing can conflict, so the method stops.
                    if (numerosIluminacao.Count == 0) return;

                    // Starts with every number of every final group, including the conflicting
                    // groups' own numbers. A moved group therefore never gets back any number
                    // already in use. The set grows as groups are reassigned, so two moved groups
                    // never get the same free number.
                    HashSet<int> ocupados = new HashSet<int>();
                    foreach (CircuitarGrupoRapido g in finais)
                    {
                        try
                        {
                            foreach (int n in NumerosCircuitoRapido(g.Circuito))
                                if (n > 0) ocupados.Add(n);
                        }
                        catch { }
                    }

                    // Lighting groups are never moved. The rest are handled by type order, then
                    // room, then group name, so the order is repeatable and earlier groups take
                    // the lower free numbers.
                    foreach (CircuitarGrupoRapido g in finais
                        .Where(x => !string.Equals(TipoCompatibilidadeCircuitoRapido(x), "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => OrdemTipoGrupoRapido(x))
                        .ThenBy(x => x.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(x => x.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                    {
                        try
                        {
                            List<int> numsAtuais = NumerosCircuitoRapido(g.Circuito);
                            if (numsAtuais == null || numsAtuais.Count == 0) continue;

                            // A single shared number is enough to move the group. For example, a
                            // group on "4,6" moves when lighting holds 6.
                            bool conflita = numsAtuais.Any(n => numerosIluminacao.Contains(n));
                            if (!conflita) continue;

                            bool mudouParaSequencial = false;

                            // The preserve attempt needs the items to agree, after trimming and
                            // ignoring case, on exactly one original circuit.
                            if (g.Itens != null && g.Itens.Count > 0)
                            {
                                List<string> circuitosOriginaisDosItens = g.Itens
                                    .Where(i => i != null)
                                    .Select(i => (i.Circuito ?? string.Empty).Trim())
                                    .Where(c => !string.IsNullOrWhiteSpace(c))
                                    .Distinct(StringComparer.OrdinalIgnoreCase)
                                    .ToList();

                                if (circuitosOriginaisDosItens.Count == 1)
                                {
                                    // Phase count is clamped to 1..3, for example 0 becomes 1 and
                                    // 4 becomes 3.
                                    int fases = ObterNumeroFasesGrupoRapido(g);
                                    if (fases < 1) fases = 1;
                                    if (fases > 3) fases = 3;

                                    string circuitoLivre;
                                    string anterior;
                                    if (ValidarCircuitoSequencialParaFases(circuitosOriginaisDosItens[0], fases, out circuitoLivre, out anterior))
                                    {
                                        List<int> numsPreservados = NumerosCircuitoRapido(circuitoLivre);
                                        bool preservaConflitaIluminacao = numsPreservados != null &&
                                            numsPreservados.Any(n => numerosIluminacao.Contains(n));

                                        if (!preservaConflitaIluminacao)
                                        {
                                            // Kept so the label can be rolled back if the
                                            // preserved circuit clashes.
                                            string circuitoOriginalAtual = g.Circuito;
                                            g.Circuito = circuitoLivre;

                                            // Preservar o circuito original pode colocar dois grupos
                                            // incompatíveis no mesmo número.
                                            // Se houver esse conflito, volta para sequencial livre.
                                            List<CircuitarGrupoRapido> outrosAceitosProvisorios = finais
                                                .Where(x => !ReferenceEquals(x, g))
                                                .ToList();

                                            // The check runs against every other final group,
                                            // lighting included. Groups not yet handled are
                                            // checked with their current circuits, which this loop
                                            // may still change later.
                                            if (!CircuitoRapidoConflitaComAceitos(g, outrosAceitosProvisorios))
                                            {
                                                mudouParaSequencial = true;

                                                // The preserved numbers become occupied so that
                                                // later fallback assignments avoid them.
                                                foreach (int n in numsPreservados)
                                                    if (n > 0) ocupados.Add(n);

                                                continue;
                                            }

                                            // Restores the old label before the fallback, so no
                                            // group is left on a rejected circuit.
                                            g.Circuito = circuitoOriginalAtual;
                                        }
                                    }
                                }
                            }

                            if (!mudouParaSequencial)
                            {
                                // Same 1..3 clamp as above; the group's phase count decides the
                                // shape of the generated circuit.
                                int fasesFallback = ObterNumeroFasesGrupoRapido(g);
                                if (fasesFallback < 1) fasesFallback = 1;
                                if (fasesFallback > 3) fasesFallback = 3;

                                // The generator gets 1, the phase count and the occupied set, so
                                // the result avoids every number recorded so far.
                                g.Circuito = GerarCircuitoLivreSemConflitoRapido(1, fasesFallback, ocupados);

                                // Records the new numbers at once so that later groups in this
                                // loop can't reuse them.
                                foreach (int n in NumerosCircuitoRapido(g.Circuito))
                                    if (n > 0) ocupados.Add(n);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
        
            /// <summary>
            /// Returns true when the group shares at least one circuit number with some accepted
            /// group it may not share with. Example: the group on "5" as TOMADA and another on "5"
            /// as ILUMINACAO give true. A null or empty list, or a group without numbers, gives
            /// false. An accepted group that throws is skipped, and a failure of the whole check
            /// also gives false.
            /// </summary>
            private static bool CircuitoRapidoConflitaComAceitos(
                CircuitarGrupoRapido grupo,
                List<CircuitarGrupoRapido> aceitos)
            {
                try
                {
                    if (grupo == null || aceitos == null || aceitos.Count == 0) return false;

                    List<int> nums = NumerosCircuitoRapido(grupo.Circuito);
                    if (nums == null || nums.Count == 0) return false;

                    foreach (CircuitarGrupoRapido outro in aceitos)
                    {
                        try
                        {
                            if (outro == null) continue;

                            List<int> numsOutro = NumerosCircuitoRapido(outro.Circuito);
                            if (numsOutro == null || numsOutro.Count == 0) continue;

                            // Groups on disjoint numbers never conflict, whatever their types.
                            bool mesmoNumero = nums.Any(n => numsOutro.Contains(n));
                            if (!mesmoNumero) continue;

                            if (!GruposRapidosPodemCompartilharCircuito(grupo, outro))
                                return true;
                        }
                        catch { }
                    }
                }
                catch { }

                return false;
            }

            /// <summary>
            /// Two groups may share only if all of these hold. Both are present and have the same
            /// type, ignoring case, and the same phase count. Their voltages differ by at most 0.5.
            /// Neither is exclusive. For TOMADA or FORCA their classes must also match. Any
            /// exception counts as not shareable.
            /// </summary>
            private static bool GruposRapidosPodemCompartilharCircuito(
                CircuitarGrupoRapido a,
                CircuitarGrupoRapido b)
            {
                try
                {
                    if (a == null || b == null) return false;

                    string ca = TipoCompatibilidadeCircuitoRapido(a);
                    string cb = TipoCompatibilidadeCircuitoRapido(b);
                    if (!string.Equals(ca, cb, StringComparison.OrdinalIgnoreCase))
                        return false;

                    int fa = ObterNumeroFasesGrupoRapido(a);
                    int fb = ObterNumeroFasesGrupoRapido(b);
                    if (fa != fb) return false;

                    // For example, 127 and 127.3 pass while 127 and 220 are rejected.
                    if (Math.Abs(TensaoGrupoRapido(a) - TensaoGrupoRapido(b)) > 0.5)
                        return false;

                    if (GrupoRapidoDeveSerExclusivo(a) || GrupoRapidoDeveSerExclusivo(b))
                        return false;

                    // The class check runs only when the type is exactly TOMADA or FORCA in
                    // capitals. A null class is compared as COMUM.
                    if (ca == "TOMADA" || ca == "FORCA")
                    {
                        string classeA = ClasseCompatibilidadeQdcRapido(a);
                        string classeB = ClasseCompatibilidadeQdcRapido(b);

                        if (!string.Equals(classeA ?? "COMUM", classeB ?? "COMUM", StringComparison.OrdinalIgnoreCase))
                            return false;
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Points new groups at existing panel circuits that can take their load. It only
            /// changes groups that already have a circuit, are not exclusive and are not OUTROS or
            /// MISTO. Each candidate must match type, phase count, voltage within 0.5 and class.
            /// The combined current must also stay within the smaller of the two limits. Among
            /// matches, the one with the highest current already is chosen.
            /// </summary>
            private static void AproveitarCircuitosExistentesQdcRapido(List<CircuitarGrupoRapido> grupos, List<CircuitarGrupoRapido> existentesQdc)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0) return;
                    if (existentesQdc == null || existentesQdc.Count == 0) return;

                    // Existing circuits without a label can't be reused, so they are dropped up
                    // front.
                    List<CircuitarGrupoRapido> existentes = existentesQdc.Where(g => g != null && !string.IsNullOrWhiteSpace(g.Circuito)).ToList();
                    if (existentes.Count == 0) return;

                    // Groups are handled by type order and then room, so earlier groups claim
                    // capacity first.
                    foreach (CircuitarGrupoRapido g in grupos.Where(x => x != null).OrderBy(x => OrdemTipoGrupoRapido(x)).ThenBy(x => x.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                    {
                        try
                        {
                            // A group needs a label here even though it will be replaced.
                            // Uncircuited groups are left to other steps.
                            if (g == null || string.IsNullOrWhiteSpace(g.Circuito)) continue;
                            if (GrupoRapidoDeveSerExclusivo(g)) continue;

                            string tipo = TipoCompatibilidadeCircuitoRapido(g);
                            if (string.Equals(tipo, "OUTROS", StringComparison.OrdinalIgnoreCase) || string.Equals(tipo, "MISTO", StringComparison.OrdinalIgnoreCase)) continue;

                            string classe = ClasseCompatibilidadeQdcRapido(g);
                            int fases = ObterNumeroFasesGrupoRapido(g);
                            double tensao = TensaoGrupoRapido(g);
                            double corrente = CorrenteGrupoRapido(g);
                            double limite = LimiteCorrenteGrupoRapido(g);

                            // Example: the existing circuit carries 10 A, the new group 6 A, and
                            // the limits are 16 A and 20 A. The sum of 16 A is not above the
                            // smaller limit of 16, so the circuit is accepted. Picking the highest
                            // current fills busy circuits before emptier ones.
                            CircuitarGrupoRapido compativel = existentes
                                .Where(e => e != null)
                                .Where(e => !GrupoRapidoDeveSerExclusivo(e))
                                .Where(e => !string.Equals(TipoCompatibilidadeCircuitoRapido(e), "OUTROS", StringComparison.OrdinalIgnoreCase))
                                .Where(e => !string.Equals(TipoCompatibilidadeCircuitoRapido(e), "MISTO", StringComparison.OrdinalIgnoreCase))
                                .Where(e => string.Equals(TipoCompatibilidadeCircuitoRapido(e), tipo, StringComparison.OrdinalIgnoreCase))
                                .Where(e => ObterNumeroFasesGrupoRapido(e) == fases)
                                .Where(e => Math.Abs(TensaoGrupoRapido(e) - tensao) < 0.5)
                                .Where(e => string.Equals(ClasseCompatibilidadeQdcRapido(e), classe, StringComparison.OrdinalIgnoreCase))
                                .Where(e => CorrenteGrupoRapido(e) + corrente <= Math.Min(LimiteCorrenteGrupoRapido(e), limite))
                                .OrderByDescending(e => CorrenteGrupoRapido(e))
                                .FirstOrDefault();

                            if (compativel == null) continue;

                            // Only the label is copied. The new group's own power and quantity
                            // stay unchanged.
                            g.Circuito = compativel.Circuito;

                            // Added load is the power per unit, with 100 VA when that power is not
                            // positive, times a quantity of at least 1. For example, 0 VA with Qtd
                            // 3 gives 300 VA.
                            double adicional = (g.PotenciaVa > 0 ? g.PotenciaVa : 100.0) * Math.Max(1, g.Qtd);
                            // Folds the existing circuit into one total, for example 200 VA × 2
                            // plus 300 gives 700 with Qtd 1. A later group merging here then adds
                            // onto the running total instead of multiplying it again.
                            compativel.PotenciaVa = Math.Max(0, compativel.PotenciaVa) * Math.Max(1, compativel.Qtd) + adicional;
                            compativel.Qtd = 1;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            /// <summary>
            /// Gives a group's sharing class. An explicit `CLASSE=` entry in the panel text wins.
            /// Otherwise the class comes from the helper applied to the group's descriptive text.
            /// An exception yields COMUM.
            /// </summary>
            private static string ClasseCompatibilidadeQdcRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    // Prioridade máxima: se o QDC trouxer CLASSE=..., usar exatamente isso.
                    if (g != null && !string.IsNullOrWhiteSpace(g.Qdc))
                    {
                        string q = g.Qdc.Trim();

                        // The prefix is matched ignoring case after trimming, so " classe= lab "
                        // yields "lab".
                        if (q.StartsWith("CLASSE=", StringComparison.OrdinalIgnoreCase))
                            return q.Substring("CLASSE=".Length).Trim();
                    }

                    string texto = string.Empty;

                    if (g != null)
                    {
                        // For a null group the text stays empty and still goes to the helper.
                        // Fields are joined by single spaces in a fixed order.
                        texto =
                            (g.Ambiente ?? string.Empty) + " " +
                            (g.Grupo ?? string.Empty) + " " +
                            (g.Uso ?? string.Empty) + " " +
                            (g.Descricao ?? string.Empty) + " " +
                            (g.Tipo ?? string.Empty);
                    }

                    return BelravelTextoClasseAmbienteRapido(texto);
                }
                catch
                {
                    return "COMUM";
                }
            }

            /// <summary>
            /// Puts TOMADA groups back on the one circuit all their items originally shared. That
            /// circuit must pass sequential validation for the group's phase count. It must also
            /// have no number in common with any lighting group's current circuit. Other TOMADA
            /// groups are not checked here.
            /// </summary>
            private static void PreservarCircuitoOriginalDosItensRapido(
                List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0) return;

                    foreach (CircuitarGrupoRapido g in grupos)
                    {
                        try
                        {
                            // Groups without items have no original circuit to restore, and
                            // exclusive groups keep what they were given.
                            if (g == null || g.Itens == null || g.Itens.Count == 0) continue;
                            if (GrupoRapidoDeveSerExclusivo(g)) continue;

                            // A preservação do circuito original só vale para circuitos de TOMADA.
                            if (!string.Equals(TipoCompatibilidadeCircuitoRapido(g), "TOMADA", StringComparison.OrdinalIgnoreCase))
                                continue;

                            List<string> circuitosOriginaisDosItens = g.Itens
                                .Where(i => i != null)
                                .Select(i => (i.Circuito ?? string.Empty).Trim())
                                .Where(c => !string.IsNullOrWhiteSpace(c))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // Só preserva se todos os dispositivos do grupo já estavam no mesmo circuito original.
                            if (circuitosOriginaisDosItens.Count != 1)
                                continue;

                            string candidatoOriginal = circuitosOriginaisDosItens[0];

                            if (string.IsNullOrWhiteSpace(candidatoOriginal)) continue;

                            // Same 1..3 clamp as in the lighting correction.
                            int fases = ObterNumeroFasesGrupoRapido(g);
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            string circuitoOriginalValido;
                            string circuitosAnteriores;

                            // The previous-circuits output is not used here. A candidate that
                            // fails validation leaves the group as it is.
                            if (!ValidarCircuitoSequencialParaFases(
                                    candidatoOriginal,
                                    fases,
                                    out circuitoOriginalValido,
                                    out circuitosAnteriores))
                            {
                                continue;
                            }

                            // Circuitos originais de TOMADA não podem repetir o número de um circuito de ILUMINAÇÃO.
                            List<int> numsOriginais = NumerosCircuitoRapido(circuitoOriginalValido);

                            // Only TOMADA groups are changed in this loop, so the lighting
                            // circuits checked stay the same whatever the list order.
                            bool circuitoOriginalContaminadoComIluminacao = grupos
                                .Where(outro => outro != null && !ReferenceEquals(outro, g))
                                .Where(outro => string.Equals(TipoCompatibilidadeCircuitoRapido(outro), "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                                .Any(outro =>
                                {
                                    List<int> numsOutro = NumerosCircuitoRapido(outro.Circuito);
                                    // A null number list counts as no overlap.
                                    return numsOriginais != null &&
                                           numsOutro != null &&
                                           numsOriginais.Any(n => numsOutro.Contains(n));
                                });

                            if (circuitoOriginalContaminadoComIluminacao)
                                continue;

                            g.Circuito = circuitoOriginalValido;
                        }
                        catch { }
                    }
                }
                catch { }
            }
        
            /// <summary>
            /// True when the class taken from the descriptive text is anything other than COMUM.
            /// Unlike the sharing class, it ignores a `CLASSE=` entry in the panel text. A null
            /// group or an exception gives false.
            /// </summary>
            private static bool GrupoRapidoEhAmbienteEspecial(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null) return false;

                    string classe = BelravelTextoClasseAmbienteRapido(
                        (g.Ambiente ?? string.Empty) + " " +
                        (g.Grupo ?? string.Empty) + " " +
                        (g.Uso ?? string.Empty) + " " +
                        (g.Descricao ?? string.Empty) + " " +
                        (g.Tipo ?? string.Empty));

                    return !string.Equals(classe ?? "COMUM", "COMUM", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Maps a group to its direct-flow class. ILUMINACAO stays ILUMINACAO and FORCA becomes
            /// TUE_EXCLUSIVA. TOMADA becomes TUG_COMUM or TUG_ESPECIAL plus the class, for example
            /// "TUG_ESPECIAL_LAB". Every other type, MISTO included, and any exception give OUTROS.
            /// </summary>
            private static string ClasseFluxoDiretoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    string tipoExato = TipoCompatibilidadeCircuitoRapido(g);

                    if (string.Equals(tipoExato, "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                        return "ILUMINACAO";

                    if (string.Equals(tipoExato, "FORCA", StringComparison.OrdinalIgnoreCase))
                        return "TUE_EXCLUSIVA";

                    if (string.Equals(tipoExato, "TOMADA", StringComparison.OrdinalIgnoreCase))
                    {
                        string classeTomada = ClasseCompatibilidadeQdcRapido(g);

                        if (!string.Equals(classeTomada ?? "COMUM", "COMUM", StringComparison.OrdinalIgnoreCase))
                            return "TUG_ESPECIAL_" + (classeTomada ?? "DESCONHECIDO");

                        return "TUG_COMUM";
                    }
                }
                catch { }

                return "OUTROS";
            }

            /// <summary>
            /// A group needs its own circuit when it maps to TUE_EXCLUSIVA (a FORCA group) or
            /// carries the exclusive flag. Errors give false.
            /// </summary>
            private static bool GrupoRapidoExigeCircuitoExclusivoFluxoDireto(CircuitarGrupoRapido g)
            {
                try
                {
                    return string.Equals(ClasseFluxoDiretoRapido(g), "TUE_EXCLUSIVA", StringComparison.OrdinalIgnoreCase) ||
                           GrupoRapidoDeveSerExclusivo(g);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Same mapping as for new groups, except that MISTO is kept as its own class instead
            /// of OUTROS. A null circuit gives OUTROS.
            /// </summary>
            private static string ClasseFluxoDiretoCircuitoExistenteRapido(CircuitarGrupoRapido existente)
            {
                try
                {
                    if (existente == null) return "OUTROS";

                    string tipo = TipoCompatibilidadeCircuitoRapido(existente);

                    if (string.Equals(tipo, "MISTO", StringComparison.OrdinalIgnoreCase))
                        return "MISTO";

                    if (string.Equals(tipo, "ILUMINACAO", StringComparison.OrdinalIgnoreCase))
                        return "ILUMINACAO";

                    if (string.Equals(tipo, "FORCA", StringComparison.OrdinalIgnoreCase))
                        return "TUE_EXCLUSIVA";

                    if (string.Equals(tipo, "TOMADA", StringComparison.OrdinalIgnoreCase))
                    {
                        string classeTomada = ClasseCompatibilidadeQdcRapido(existente);

                        if (!string.Equals(classeTomada ?? "COMUM", "COMUM", StringComparison.OrdinalIgnoreCase))
                            return "TUG_ESPECIAL_" + (classeTomada ?? "DESCONHECIDO");

                        return "TUG_COMUM";
                    }
                }
                catch { }

                return "OUTROS";
            }
        }
    }
}
