/*
 * Merges lighting circuits of a room-circuiting command that can share a circuit, flags text that
 * names wet, service or outdoor places, and checks that lighting on different levels does not
 * share a circuit. The merge builds one group per circuit name, buckets the groups by a key of
 * panel, level, use, phases and voltage, and then walks each bucket in circuit-number order. While
 * the summed power stays within the voltage limit, it rewrites the Circuito of the items in the
 * caller's list. Almost every step swallows its exceptions, so a failure gives a default result
 * instead of throwing.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WFButton = System.Windows.Controls.Button;
using WFComboBox = System.Windows.Controls.ComboBox;
using WFHorizontalAlignment = System.Windows.HorizontalAlignment;
using WFKeyEventArgs = System.Windows.Input.KeyEventArgs;
using WFKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WFKey = System.Windows.Input.Key;
using WFResizeMode = System.Windows.ResizeMode;
using WFWindowStartupLocation = System.Windows.WindowStartupLocation;
using WFWindowState = System.Windows.WindowState;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Returns true when the normalized text contains any marker word for bathrooms, kitchens,
        /// service or laundry areas, outdoor spaces or related appliances, in Portuguese or
        /// English. Null, empty or whitespace-only text returns false.
        /// </summary>
        private static bool BelravelFinalTextoExigeSeparacaoDr(string texto)
        {
            try
            {
                texto = Normalizar(texto ?? string.Empty);
                if (string.IsNullOrWhiteSpace(texto))
                    return false;

                // A second copy with spaces, hyphens, underscores and slashes removed, so compound
                // markers written as one word can still match text whose words are separated.
                var compacto = texto.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("/", "");

                var marcadores = new[]
                {
                    "banheiro", "lavabo", "wc",
                    "cozinha", "copa", "copacozinha", "areadeservico", "areaservico",
                    "servico", "serviço", "lavanderia", "areaexterna", "externa", "externo",
                    "sacada", "varanda", "garagem", "jardim",
                    "chuveiro", "torneiraeletrica", "maquinadelavar", "tomadaexterna", "tomadasexternas",

                    "bathroom", "restroom", "washroom", "toilet",
                    "kitchen", "pantry", "servicearea", "utilityroom", "utility", "laundry", "laundryroom",
                    "outdoor", "external", "exterior", "outside", "externalarea", "balcony", "veranda",
                    "porch", "garage", "garden", "yard", "shower", "electricfaucet", "electrictap",
                    "washingmachine", "washer", "outdooroutlet", "outdooroutlets", "outdoorreceptacle",
                    "externaloutlet", "externaloutlets", "externalreceptacle"
                };

                foreach (var marc in marcadores)
                {
                    try
                    {
                        // Each marker goes through the same Normalizar call as the text, so both
                        // sides of the substring test use the same form.
                        var m = Normalizar(marc);
                        var mc = m.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("/", "");

                        // The first test runs on the text as normalized, and the second runs on
                        // both sides with separators removed. A match in either one returns true
                        // at once.
                        if (!string.IsNullOrWhiteSpace(m) && texto.Contains(m))
                            return true;

                        if (!string.IsNullOrWhiteSpace(mc) && compacto.Contains(mc))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }


        /// <summary>
        /// Changes items in place and returns nothing. Items are moved only between lighting
        /// circuits whose groups share the same key.
        /// </summary>
        private static void CompactarIluminacaoCompativelAteLimite(
            Document doc,
            Element qdcSelecionado,
            List<CircuitarDispositivoItem> itens)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return;

                // Only items that already have a circuit and are lighting or lighting-command
                // items take part. Command items move together with their circuit but add no
                // power.
                var itensIluminacao = itens
                    .Where(i => i != null)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Circuito))
                    .Where(i => ItemEhIluminacao(i) || ItemEhComandoDeIluminacao(i))
                    .ToList();

                if (itensIluminacao.Count == 0)
                    return;

                string qdcNome = qdcSelecionado != null ? ObterNomeElemento(qdcSelecionado) : string.Empty;

                // Circuit names are trimmed and compared without case. A group for which
                // CriarGrupoIluminacaoCompactacao returns null is dropped. Groups with a positive
                // first circuit number come first, in that order, and the rest sort last by name.
                var grupos = itensIluminacao
                    .GroupBy(i => (i.Circuito ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => CriarGrupoIluminacaoCompactacao(g.Key, g.ToList(), qdcNome))
                    .Where(g => g != null && g.Itens != null && g.Itens.Count > 0)
                    .OrderBy(g => g.Ordem > 0 ? g.Ordem : int.MaxValue)
                    .ThenBy(g => g.Circuito ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // With fewer than two circuits there is nothing to merge.
                if (grupos.Count <= 1)
                    return;

                grupos = grupos
                    .Where(g => g.Itens.Any(i => ItemEhIluminacao(i)))
                    .ToList();

                if (grupos.Count <= 1)
                    return;

                // Circuits merge only inside a bucket whose key matches, that is the same panel,
                // level marker, use, phase count and rounded voltage.
                var gruposPorChave = grupos
                    .GroupBy(g => g.Chave ?? string.Empty, StringComparer.OrdinalIgnoreCase);

                foreach (var grupoChave in gruposPorChave)
                {
                    try
                    {
                        var gruposOrdenados = grupoChave
                            .Where(g => g != null)
                            .OrderBy(g => g.Ordem > 0 ? g.Ordem : int.MaxValue)
                            .ThenBy(g => g.Circuito ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                            .ToList();

                        if (gruposOrdenados.Count <= 1)
                            continue;

                        // The destination is the circuit that groups are currently being merged
                        // into, tracked together with the power it has reached so far and its
                        // limit.
                        BelravelGrupoIluminacaoCompactacao grupoDestino = null;
                        double potenciaDestino = 0.0;
                        double limiteDestino = 0.0;

                        foreach (var grupo in gruposOrdenados)
                        {
                            try
                            {
                                if (grupo == null)
                                    continue;

                                double limite = ObterLimiteIluminacaoVa(grupo.Tensao);
                                if (limite <= 0.0)
                                    continue;

                                // A group that already exceeds its own limit stays as it is. It
                                // also clears the destination, so no later group merges into a
                                // circuit that comes before it. The 0.001 allows for
                                // floating-point error.
                                if (grupo.PotenciaVa > (limite + 0.001))
                                {
                                    grupoDestino = null;
                                    potenciaDestino = 0.0;
                                    limiteDestino = 0.0;
                                    continue;
                                }

                                // Worked example at 220 V, where the limit is 2200: circuits 1, 2
                                // and 3 carry 1000, 800 and 600 VA. Circuit 1 becomes the
                                // destination. Circuit 2 makes 1800, which fits, so its items move
                                // to circuit 1. Circuit 3 would make 2400, so it becomes the new
                                // destination.
                                bool podeCompactar =
                                    grupoDestino != null &&
                                    limiteDestino > 0.0 &&
                                    (potenciaDestino + grupo.PotenciaVa) <= (limiteDestino + 0.001);

                                if (!podeCompactar)
                                {
                                    grupoDestino = grupo;
                                    potenciaDestino = grupo.PotenciaVa;
                                    limiteDestino = limite;
                                    continue;
                                }

                                string circuitoDestino = grupoDestino.Circuito;
                                if (string.IsNullOrWhiteSpace(circuitoDestino))
                                    continue;

                                // Only the items' Circuito changes. The merged group object keeps
                                // its own values.
                                foreach (var item in grupo.Itens)
                                {
                                    try
                                    {
                                        if (item != null)
                                            item.Circuito = circuitoDestino;
                                    }
                                    catch { }
                                }

                                // Counts the merged power, so the next group is checked against
                                // the running total.
                                potenciaDestino += grupo.PotenciaVa;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the summary for one circuit. It returns null when there are no items, when no
        /// lighting item has positive power, or when an exception occurs.
        /// </summary>
        private static BelravelGrupoIluminacaoCompactacao CriarGrupoIluminacaoCompactacao(
            string circuito,
            List<CircuitarDispositivoItem> itens,
            string qdcNomePadrao)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return null;

                // The panel, use, voltage and phase count are taken from the first lighting item,
                // or from the first non-null item if there is no lighting item.
                var referencia = itens.FirstOrDefault(i => i != null && ItemEhIluminacao(i)) ?? itens.FirstOrDefault(i => i != null);
                if (referencia == null)
                    return null;

                // A missing or non-positive voltage defaults to 220. Otherwise the voltage is
                // rounded to whole volts, so the key and the limit see the same value.
                double tensao = referencia.Tensao > 0 ? Math.Round(referencia.Tensao, 0) : 220.0;

                // If the item gives no phase count, the count of numbers extracted from the
                // circuit name is used instead, with at least 1. The result is then clamped to the
                // range 1 to 3.
                int fases = FasesItemFinal(referencia);
                if (fases < 1)
                    fases = Math.Max(1, ExtrairNumerosCircuito(circuito).Count);
                if (fases < 1)
                    fases = 1;
                if (fases > 3)
                    fases = 3;

                string qdc = !string.IsNullOrWhiteSpace(referencia.Qdc)
                    ? referencia.Qdc.Trim()
                    : (qdcNomePadrao ?? string.Empty).Trim();

                string uso = !string.IsNullOrWhiteSpace(referencia.Uso)
                    ? referencia.Uso.Trim()
                    : "Iluminação";

                // Only lighting items with positive VA add to the power.
                double potencia = 0.0;
                foreach (var item in itens)
                {
                    try
                    {
                        if (item == null || !ItemEhIluminacao(item))
                            continue;

                        if (item.PotenciaVa > 0)
                            potencia += item.PotenciaVa;
                    }
                    catch { }
                }

                if (potencia <= 0.0)
                    return null;

                // Levels: a single distinct positive level id is used as is, several distinct ids
                // give -2, and none gives -1. A mixed-level circuit can therefore match only other
                // groups whose key also says -2.
                var niveis = new HashSet<int>(
                    itens
                    .Where(i => i != null && i.NivelIdInt > 0)
                    .Select(i => i.NivelIdInt));

                int nivelIdGrupo = niveis.Count == 1
                    ? niveis.First()
                    : niveis.Count > 1 ? -2 : -1;

                return new BelravelGrupoIluminacaoCompactacao
                {
                    NivelIdInt = nivelIdGrupo,
                    Circuito = (circuito ?? string.Empty).Trim(),
                    Qdc = qdc,
                    Uso = uso,
                    Fases = fases,
                    Tensao = tensao,
                    PotenciaVa = potencia,
                    Ordem = ObterPrimeiroNumeroCircuito(circuito),
                    Chave =
                        Normalizar(qdc) + "|NIVEL=" + nivelIdGrupo.ToString(CultureInfo.InvariantCulture) + "|" +
                        Normalizar(uso) + "|" +
                        fases.ToString(CultureInfo.InvariantCulture) + "|" +
                        tensao.ToString("0", CultureInfo.InvariantCulture)
                };
            }
            catch
            {
                return null;
            }
        }

        private static double ObterLimiteIluminacaoVa(double tensao)
        {
            try
            {
                // The voltage is rounded before the comparison. 127 V gives a limit of 1270 VA,
                // and 199.6 V rounds to 200 and gives 2200 VA.
                return Math.Round(tensao, 0) >= 200.0 ? 2200.0 : 1270.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Returns false and sets erro when any lighting circuit on one panel holds items from more
        /// than one level. An empty or null list, or an exception, returns true with an empty
        /// message.
        /// </summary>
        private static bool ValidarIluminacaoSeparadaPorPavimentoFinal(
            List<CircuitarDispositivoItem> itens,
            out string erro)
        {
            erro = string.Empty;

            try
            {
                if (itens == null || itens.Count == 0)
                    return true;

                // Items without a positive level id are skipped. Panel and circuit are normalized,
                // so names written in different ways count as the same circuit.
                var circuitosConflitantes = itens
                    .Where(i => i != null)
                    .Where(i => ItemEhIluminacao(i))
                    .Where(i => i.NivelIdInt > 0)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Circuito))
                    .GroupBy(i => new
                    {
                        Qdc = Normalizar(i.Qdc ?? string.Empty),
                        Circuito = NormalizarCircuitoParaComparacao(i.Circuito)
                    })
                    .Where(g =>
                        g.Select(i => i.NivelIdInt)
                         .Distinct()
                         .Count() > 1)
                    .ToList();

                if (circuitosConflitantes.Count == 0)
                    return true;

                // Lists each conflicting circuit once, ignoring case, and shows "-" when the
                // normalized name is blank.
                var lista = circuitosConflitantes
                    .Select(g => string.IsNullOrWhiteSpace(g.Key.Circuito) ? "-" : g.Key.Circuito)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // The message is shown to the user in Portuguese, with the conflicting circuits
                // separated by commas.
                erro =
                    "A iluminação de pavimentos diferentes não pode compartilhar o mesmo circuito.\n\n" +
                    "Circuito(s) em conflito: " + string.Join(", ", lista) + ".\n\n" +
                    "O BELRAVEL separa automaticamente a iluminação por pavimento na Circuitação Rápida. " +
                    "Revise qualquer edição manual de circuito antes de aplicar.";

                return false;
            }
            catch
            {
                return true;
            }
        }

    }
}
