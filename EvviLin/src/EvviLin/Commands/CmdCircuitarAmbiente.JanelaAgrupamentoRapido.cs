/*
 * Reassigns circuit labels in place on a list of grouped electrical loads, where a label such as
 * "5" or "5,6,7" takes one number per phase. Keyword classifiers sort each group into lighting,
 * outlet, force, mixed or other, and current comes from apparent power, quantity and voltage.
 * ReagruparIluminacaoCompativelRapida packs lighting groups into fresh circuits under a 10 A cap,
 * skipping numbers held by other groups. OtimizarCircuitosPequenosCompativeisRapido moves small
 * loads into nearby compatible circuits, then renumbers everything consecutively. Every method
 * catches all exceptions and returns early or with a fallback, so a failure keeps the assignments
 * already made.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : System.Windows.Window
        {
            /// <summary>
            /// Rebuilds the circuit labels of every lighting group and leaves all other groups
            /// untouched. Their numbers are reserved first so the new lighting circuits never reuse
            /// them.
            /// </summary>
            private static void ReagruparIluminacaoCompativelRapida(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                    {
                        return;
                    }

                    // Sorting by voltage, phase count and room name sets the order in which groups
                    // fill each circuit. GroupBy below keeps this order inside each block.
                    var ilum = grupos
                        .Where(g => g != null)
                        .Where(g => TipoCompatibilidadeCircuitoRapido(g) == "ILUMINACAO")
                        .OrderBy(g => TensaoGrupoRapido(g))
                        .ThenBy(g => ObterNumeroFasesGrupoRapido(g))
                        .ThenBy(g => g.Ambiente ?? string.Empty, System.StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (ilum.Count == 0)
                    {
                        return;
                    }

                    // Collects every number used by non-lighting groups, so that "3,4" reserves
                    // both 3 and 4. A group whose label cannot be parsed reserves nothing and does
                    // not stop the loop.
                    var reservados = new HashSet<int>();
                    foreach (var g in grupos)
                    {
                        try
                        {
                            if (g == null) continue;
                            if (TipoCompatibilidadeCircuitoRapido(g) == "ILUMINACAO") continue;
                            foreach (var n in NumerosCircuitoRapido(g.Circuito))
                            {
                                reservados.Add(n);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Lowest number the next search may start from. It only grows, so later blocks
                    // get higher numbers than earlier ones.
                    int inicio = 1;
                    // Groups sharing level, voltage rounded to whole volts, phase count and room
                    // class share circuits. For lighting the class is always "COMUM", so in
                    // practice the key is level, voltage and phases.
                    foreach (var bloco in ilum
                        .GroupBy(g => new
                        {
                            NivelIdInt = g.NivelIdInt,
                            Tensao = System.Math.Round(TensaoGrupoRapido(g), 0),
                            Fases = ObterNumeroFasesGrupoRapido(g),
                            Classe = ClasseAmbienteCircuitoRapido(g)
                        })
                        .OrderBy(grp => grp.Key.NivelIdInt)
                        .ThenBy(grp => grp.Key.Tensao)
                        .ThenBy(grp => grp.Key.Fases))
                    {
                        // Reset for each block, so every block opens at least one new circuit and
                        // no circuit spans two blocks.
                        string circuito = string.Empty;
                        double corrente = 0.0;
                        // Clamped to 1..3 so the label always has one to three numbers.
                        int fases = System.Math.Max(1, System.Math.Min(3, bloco.Key.Fases));
                        double limiteCorrenteBloco = 10.0;

                        foreach (var g in bloco)
                        {
                            double corrGrupo = CorrenteGrupoRapido(g);
                            // Opens a new circuit for the first group of a block or when adding
                            // this group would pass 10 A. Example at 127 V with 600 VA groups,
                            // about 4.72 A each: the first two reach about 9.45 A, and the third
                            // would make about 14.17 A, so it gets a new circuit. A single group
                            // over 10 A still gets its own circuit.
                            if (string.IsNullOrWhiteSpace(circuito) || (corrente + corrGrupo) > limiteCorrenteBloco)
                            {
                                circuito = GerarCircuitoLivreSemConflitoRapido(inicio, fases, reservados);
                                // Reserves the new numbers at once, so the next block's search
                                // skips them even when inicio has not yet passed them.
                                foreach (var n in NumerosCircuitoRapido(circuito))
                                {
                                    reservados.Add(n);
                                }

                                {
                                    int maiorNumero = ObterMaiorNumeroCircuitoLocal(circuito);
                                    // Moves the search start past the largest number of the
                                    // circuit just made, keeping numbers ascending within the
                                    // pass.
                                    inicio = System.Math.Max(inicio, maiorNumero + 1);
                                    corrente = 0.0;
                                }
                            }

                            // Every group in the block is assigned the current circuit, whether it
                            // opened it or joined it.
                            g.Circuito = circuito;
                            corrente += corrGrupo;
                        }
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Finds the lowest start from inicio upward whose fases consecutive numbers are all
            /// unreserved, and formats it as a label. Example with reserved {1,2,4}, fases 2 and
            /// inicio 1: starts 1, 2, 3 and 4 each hit a reserved number, so 5 wins and "5,6" is
            /// returned. A null set counts as nothing reserved.
            /// </summary>
            private static string GerarCircuitoLivreSemConflitoRapido(int inicio, int fases, HashSet<int> reservados)
            {
                try
                {
                    if (inicio <= 0) inicio = 1;
                    if (fases < 1) fases = 1;
                    if (fases > 3) fases = 3;

                    // The search stops at start 499. If nothing is free by then, the label
                    // starting at inicio is returned whether or not its numbers are reserved.
                    for (int candidato = inicio; candidato < 500; candidato++)
                    {
                        bool conflito = false;
                        for (int off = 0; off < fases; off++)
                        {
                            if (reservados != null && reservados.Contains(candidato + off))
                            {
                                conflito = true;
                                break;
                            }
                        }

                        if (!conflito)
                        {
                            return GerarCircuitoRapido(candidato, fases);
                        }
                    }

                    return GerarCircuitoRapido(inicio, fases);
                }
                catch
                {
                    return GerarCircuitoRapido(inicio, fases);
                }
            }

            /// <summary>
            /// Pulls every positive integer out of a label by splitting on any non-digit character.
            /// "5,6,7" gives [5,6,7] and "A12-3" gives [12,3]. Zeros are dropped, and a digit run
            /// too long for int fails TryParse and is skipped. Null or blank input gives an empty
            /// list.
            /// </summary>
            private static List<int> NumerosCircuitoRapido(string circuito)
            {
                var lista = new List<int>();
                try
                {
                    if (string.IsNullOrWhiteSpace(circuito))
                    {
                        return lista;
                    }

                    var atual = string.Empty;
                    foreach (char c in circuito)
                    {
                        if (char.IsDigit(c))
                        {
                            atual += c;
                        }
                        else
                        {
                            int n;
                            if (int.TryParse(atual, out n) && n > 0) lista.Add(n);
                            atual = string.Empty;
                        }
                    }

                    // Flushes the digits still pending after the last character, since a label
                    // usually ends with a digit and not a separator.
                    int ultimo;
                    if (int.TryParse(atual, out ultimo) && ultimo > 0) lista.Add(ultimo);
                }
                catch
                {
                }
                return lista;
            }

            /// <summary>
            /// Moves each small group into an existing circuit that can take its current, then
            /// renumbers all circuits. Groups are handled from lowest to highest current. Candidate
            /// totals are recomputed for each group, so earlier moves count against later ones.
            /// </summary>
            private static void OtimizarCircuitosPequenosCompativeisRapido(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                    {
                        return;
                    }

                    // Only groups with a circuit and a positive level id can be moved.
                    var pequenos = grupos
                        .Where(g => g != null)
                        .Where(g => !string.IsNullOrWhiteSpace(g.Circuito))
                        .Where(g => !string.IsNullOrWhiteSpace(g.NivelId))
                        .Where(g => g.NivelIdInt > 0)
                        .OrderBy(CorrenteGrupoRapido)
                        .ToList();

                    foreach (var pequeno in pequenos)
                    {
                        try
                        {
                            var tipo = TipoCompatibilidadeCircuitoRapido(pequeno);
                            // Force loads always stay where they are.
                            if (tipo == "FORCA")
                            {
                                continue;
                            }

                            double corrPequeno = CorrenteGrupoRapido(pequeno);
                            if (corrPequeno <= 0.0)
                            {
                                continue;
                            }

                            // Only loads above 0 A and at most 3 A are moved. Example: 300 VA at
                            // 127 V is about 2.36 A and qualifies, while 500 VA at about 3.94 A
                            // stays.
                            if (corrPequeno > 3.0)
                            {
                                continue;
                            }

                            string circuitoAtual = ObterPrimeiroNumeroCircuitoLocal(pequeno.Circuito).ToString(System.Globalization.CultureInfo.InvariantCulture);

                            // A target circuit must be on the same level, have the same type and
                            // phase count, hold no exclusive group, and start within 8 numbers of
                            // this group's first number. The group's own circuit is excluded.
                            // Totals are taken per circuit label.
                            var candidatos = grupos
                                .Where(g => g != null)
                                .Where(g => !ReferenceEquals(g, pequeno))
                                .Where(g => string.Equals(g.NivelId, pequeno.NivelId, System.StringComparison.Ordinal))
                                .Where(g => g.NivelIdInt == pequeno.NivelIdInt)
                                .Where(g => !string.IsNullOrWhiteSpace(g.Circuito))
                                .Where(g => TipoCompatibilidadeCircuitoRapido(g) == tipo)
                                .Where(g => ObterNumeroFasesGrupoRapido(g) == ObterNumeroFasesGrupoRapido(pequeno))
                                .Where(g => !GrupoRapidoDeveSerExclusivo(g))
                                .Where(g => System.Math.Abs(ObterPrimeiroNumeroCircuitoLocal(g.Circuito) - ObterPrimeiroNumeroCircuitoLocal(pequeno.Circuito)) <= 8)
                                .Where(g => string.Equals(g.Circuito, pequeno.Circuito, System.StringComparison.Ordinal) == false)
                                .GroupBy(g => g.Circuito ?? string.Empty)
                                .Select(grp => new
                                {
                                    Circuito = grp.Key,
                                    Corrente = grp.Sum(CorrenteGrupoRapido),
                                    Itens = grp.Sum(x => x.Qtd),
                                    NumeroCircuitoLocal = ObterPrimeiroNumeroCircuitoLocal(grp.Key)
                                })
                                .Where(x => x.Itens <= 40)
                                .Where(x => x.NumeroCircuitoLocal > 0)
                                .OrderByDescending(x => x.NumeroCircuitoLocal)
                                .ToList();

                            foreach (var destino in candidatos)
                            {
                                // The cap is the moving group's type limit. Example for lighting:
                                // a 2 A load joins a circuit already at 7.5 A, since 9.5 ≤ 10, but
                                // not one at 8.5 A.
                                double limiteDestino = LimiteCorrenteGrupoRapido(pequeno);
                                if ((destino.Corrente + corrPequeno) <= limiteDestino)
                                {
                                    pequeno.Circuito = destino.Circuito;
                                    break;
                                }
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Moves can leave numbers unused, so all labels are packed again afterwards.
                    CompactarNumeracaoCircuitosRapidos(grupos);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Renumbers circuits from 1 in order of their first number, advancing by each
            /// circuit's phase count. Example: "3", "7,8", "7,8", "12" with phases 1, 2, 2, 1
            /// become "1", "2,3", "2,3", "4". Blank circuits are left as they are.
            /// </summary>
            private static void CompactarNumeracaoCircuitosRapidos(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                    {
                        return;
                    }

                    var mapa = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                    int numero = 1;

                    // OrderBy is stable, so groups with the same first number keep their list
                    // order.
                    foreach (var g in grupos.Where(x => x != null).OrderBy(x => ObterPrimeiroNumeroCircuitoLocal(x.Circuito)))
                    {
                        try
                        {
                            // The key is the first number only. Groups whose labels start with the
                            // same number share one new label, and the phase count comes from the
                            // first of them reached.
                            string original = ObterPrimeiroNumeroCircuitoLocal(g.Circuito).ToString(System.Globalization.CultureInfo.InvariantCulture);
                            if (string.IsNullOrWhiteSpace(g.Circuito))
                            {
                                continue;
                            }

                            if (mapa.ContainsKey(original))
                            {
                                g.Circuito = mapa[original];
                                continue;
                            }

                            int fases = ObterNumeroFasesGrupoRapido(g);
                            if (fases < 1) fases = 1;
                            if (fases > 3) fases = 3;

                            string novo = GerarCircuitoRapido(numero, fases);
                            mapa[original] = novo;
                            g.Circuito = novo;
                            numero += fases;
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

            /// <summary>
            /// Returns true when any text of the group or its items contains one of the listed room
            /// or appliance terms, and false on null, empty text or failure. Matching is by
            /// substring, so a term inside a longer word also counts.
            /// </summary>
            private static bool GrupoRapidoAmbienteExigeSeparacaoDr(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null)
                    {
                        return false;
                    }

                    string raw = (g.Ambiente ?? string.Empty) + " " + (g.Grupo ?? string.Empty) + " " + (g.Tipo ?? string.Empty) + " " + (g.Uso ?? string.Empty) + " " + (g.Descricao ?? string.Empty);
                    if (g.Itens != null)
                    {
                        foreach (var it in g.Itens)
                        {
                            try
                            {
                                if (it == null) continue;
                                raw += " " + (it.Ambiente ?? string.Empty) + " " + (it.Uso ?? string.Empty) + " " + (it.Descricao ?? string.Empty) + " " + (it.FamiliaTipo ?? string.Empty);
                            }
                            catch
                            {
                            }
                        }
                    }

                    string texto = CmdCircuitarAmbiente.Normalizar(raw);
                    if (string.IsNullOrWhiteSpace(texto))
                    {
                        return false;
                    }

                    // The compact form drops spaces, hyphens, underscores and slashes, so text
                    // such as "area de servico" can still match "areadeservico".
                    string compacto = texto
                        .Replace(" ", "")
                        .Replace("-", "")
                        .Replace("_", "")
                        .Replace("/", "");

                    string[] termos = new string[]
                    {
                        // Português
                        "banheiro",
                        "lavabo",
                        "wc",
                        "cozinha",
                        "copa",
                        "copacozinha",
                        "areadeservico",
                        "areaservico",
                        "servico",
                        "serviço",
                        "lavanderia",
                        "areaexterna",
                        "externa",
                        "externo",
                        "varanda",
                        "garagem",
                        "jardim",
                        "chuveiro",
                        "torneiraeletrica",
                        "maquinadelavar",
                        "tomadaexterna",
                        "tomadasexternas",
                        // English
                        "bathroom",
                        "restroom",
                        "washroom",
                        "toilet",
                        "kitchen",
                        "pantry",
                        "servicearea",
                        "utilityroom",
                        "utility",
                        "laundry",
                        "laundryroom",
                        "outdoor",
                        "external",
                        "exterior",
                        "outside",
                        "externalarea",
                        "balcony",
                        "veranda",
                        "porch",
                        "garage",
                        "garden",
                        "yard",
                        "shower",
                        "electricfaucet",
                        "electrictap",
                        "washingmachine",
                        "washer",
                        "outdooroutlet",
                        "outdooroutlets",
                        "outdoorreceptacle",
                        "externaloutlet",
                        "externaloutlets",
                        "externalreceptacle"
                    };

                    foreach (var termo in termos)
                    {
                        try
                        {
                            // Each term is normalized the same way as the text, then checked
                            // against both the spaced and the compact form.
                            string t = CmdCircuitarAmbiente.Normalizar(termo);
                            string tc = t.Replace(" ", "").Replace("-", "").Replace("_", "").Replace("/", "");
                            if (!string.IsNullOrWhiteSpace(t) && texto.Contains(t))
                            {
                                return true;
                            }
                            if (!string.IsNullOrWhiteSpace(tc) && compacto.Contains(tc))
                            {
                                return true;
                            }
                        }
                        catch
                        {
                        }
                    }

                    return false;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Lighting always maps to "COMUM". Any other group is classified from its room, group,
            /// type, use and description text, and a failure also gives "COMUM".
            /// </summary>
            private static string ClasseAmbienteCircuitoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    string tipoCompat = TipoCompatibilidadeCircuitoRapido(g);
                    if (tipoCompat == "ILUMINACAO")
                    {
                        return "COMUM";
                    }

                    string raw = string.Empty;
                    if (g != null)
                    {
                        raw = (g.Ambiente ?? string.Empty) + " " + (g.Grupo ?? string.Empty) + " " + (g.Tipo ?? string.Empty) + " " + (g.Uso ?? string.Empty) + " " + (g.Descricao ?? string.Empty);
                    }

                    return BelravelTextoClasseAmbienteRapido(raw);
                }
                catch
                {
                    return "COMUM";
                }
            }

            /// <summary>
            /// Gives a sort rank by type: outlet 1, lighting 2, force 3, anything else 9.
            /// </summary>
            private static int OrdemTipoGrupoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    var tipo = TipoCompatibilidadeCircuitoRapido(g);
                    if (tipo == "TOMADA")
                    {
                        return 1;
                    }

                    if (tipo == "ILUMINACAO")
                    {
                        return 2;
                    }

                    if (tipo == "FORCA")
                    {
                        return 3;
                    }

                    return 9;
                }
                catch
                {
                    return 9;
                }
            }

            /// <summary>
            /// Classifies from type, group and use text first and reads the description only when
            /// that text decides nothing. Force keywords win over the others. Lighting-only or
            /// outlet-only words give that type, and both together give "MISTO". Example:
            /// normalized text with "tomada" and no lighting word gives "TOMADA". Null concatenates
            /// as empty, so missing fields do not throw.
            /// </summary>
            private static string TipoCompatibilidadeCircuitoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null)
                    {
                        return "OUTROS";
                    }

                    string raw = CmdCircuitarAmbiente.Normalizar((g.Tipo + " " + g.Grupo + " " + g.Uso));
                    bool temIlum = raw.Contains("ilumin") || raw.Contains("comando") || raw.Contains("lighting");
                    bool temTom = raw.Contains("tomada") || raw.Contains("tug") || raw.Contains("outlet") || raw.Contains("socket") || raw.Contains("receptacle");
                    if (raw.Contains("forca") || raw.Contains("força") || raw.Contains("tue") || raw.Contains("uso especifico") || raw.Contains("uso específico") || raw.Contains("chuveiro") || raw.Contains("forno") || raw.Contains("cooktop") || raw.Contains("motor") || raw.Contains("bomba"))
                    {
                        return "FORCA";
                    }

                    if (temTom && !temIlum)
                    {
                        return "TOMADA";
                    }

                    if (temIlum && !temTom)
                    {
                        return "ILUMINACAO";
                    }

                    if (temIlum && temTom)
                    {
                        return "MISTO";
                    }

                    string desc = CmdCircuitarAmbiente.Normalizar(g.Descricao ?? string.Empty);
                    bool temIlumDesc = desc.Contains("ilumin") || desc.Contains("comando") || desc.Contains("lighting");
                    bool temTomDesc = desc.Contains("tomada") || desc.Contains("tug") || desc.Contains("outlet") || desc.Contains("socket") || desc.Contains("receptacle");
                    if (desc.Contains("forca") || desc.Contains("força") || desc.Contains("tue") || desc.Contains("uso especifico") || desc.Contains("uso específico") || desc.Contains("chuveiro") || desc.Contains("forno") || desc.Contains("cooktop") || desc.Contains("motor") || desc.Contains("bomba"))
                    {
                        return "FORCA";
                    }

                    if (temTomDesc && !temIlumDesc)
                    {
                        return "TOMADA";
                    }

                    if (temIlumDesc && !temTomDesc)
                    {
                        return "ILUMINACAO";
                    }

                    if (temIlumDesc && temTomDesc)
                    {
                        return "MISTO";
                    }

                    return "OUTROS";
                }
                catch
                {
                    return "OUTROS";
                }
            }

            /// <summary>
            /// Marks groups that must keep a circuit to themselves. Such groups are never chosen as
            /// merge targets in OtimizarCircuitosPequenosCompativeisRapido. Unlike the classifier,
            /// this check includes the description and also matches air-conditioning terms.
            /// </summary>
            private static bool GrupoRapidoDeveSerExclusivo(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null)
                    {
                        return false;
                    }

                    if (TipoCompatibilidadeCircuitoRapido(g) == "FORCA")
                    {
                        return true;
                    }

                    string raw = CmdCircuitarAmbiente.Normalizar((g.Tipo + " " + g.Grupo + " " + g.Uso + " " + g.Descricao));
                    if (raw.Contains("tue") || raw.Contains("uso especifico") || raw.Contains("uso específico") || raw.Contains("ponto de forca") || raw.Contains("ponto de força") || raw.Contains("tomada uso especifico") || raw.Contains("tomada uso específico"))
                    {
                        return true;
                    }

                    return raw.Contains("chuveiro") || raw.Contains("ar condicionado") || raw.Contains("ar-condicionado") || raw.Contains("forno") || raw.Contains("cooktop") || raw.Contains("bomba") || raw.Contains("motor");
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Current cap in amperes by type: 10 for lighting and outlets, 20 for force, and 16
            /// for mixed, other or failure.
            /// </summary>
            private static double LimiteCorrenteGrupoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    string tipo = TipoCompatibilidadeCircuitoRapido(g);
                    if (tipo == "ILUMINACAO")
                    {
                        return 10.0;
                    }

                    if (tipo == "TOMADA")
                    {
                        return 10.0;
                    }

                    if (tipo == "FORCA")
                    {
                        return 20.0;
                    }

                    return 16.0;
                }
                catch
                {
                    return 16.0;
                }
            }

            /// <summary>
            /// Current is power times quantity divided by voltage, with quantity 0 or below counted
            /// as 1. Example: 1200 VA, Qtd 0, 127 V gives 1200 / 127 ≈ 9.45 A. A negative result is
            /// clamped to 0.
            /// </summary>
            private static double CorrenteGrupoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null)
                    {
                        return 0.0;
                    }

                    double volts = TensaoGrupoRapido(g);
                    if (volts <= 0.0)
                    {
                        return 0.0;
                    }

                    double corrente = (g.PotenciaVa * System.Math.Max(1, g.Qtd)) / volts;
                    if (corrente < 0.0) corrente = 0.0;
                    return corrente;
                }
                catch
                {
                    return 0.0;
                }
            }

            /// <summary>
            /// Any voltage of zero or below, or a null group, falls back to 127 V.
            /// </summary>
            private static double TensaoGrupoRapido(CircuitarGrupoRapido g)
            {
                try
                {
                    if (g == null || g.Tensao <= 0.0)
                    {
                        return 127.0;
                    }

                    return g.Tensao;
                }
                catch
                {
                    return 127.0;
                }
            }


            /// <summary>
            /// Builds a label of fases consecutive numbers from inicio: (5, 1) gives "5" and (5, 3)
            /// gives "5,6,7". The start is raised to at least 1 and the phase count is clamped to
            /// 1..3.
            /// </summary>
            private static string GerarCircuitoRapido(int inicio, int fases)
            {
                try
                {
                    if (inicio <= 0) inicio = 1;
                    if (fases < 1) fases = 1;
                    if (fases > 3) fases = 3;

                    if (fases == 1)
                    {
                        return inicio.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    var partes = new List<string>();
                    for (int i = 0; i < fases; i++)
                    {
                        partes.Add((inicio + i).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }

                    return string.Join(",", partes.ToArray());
                }
                catch
                {
                    return inicio.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Keeps the first number of a label and rebuilds it for the given phase count: "7"
            /// with 3 phases becomes "7,8,9". A missing or non-positive first number starts at 1.
            /// On failure the input is returned, or empty when it is null.
            /// </summary>
            private static string AjustarCircuitoParaFasesRapido(string circuitoAtual, int fases)
            {
                try
                {
                    if (fases < 1) fases = 1;
                    if (fases > 3) fases = 3;

                    int inicioBase = ObterPrimeiroNumeroCircuitoLocal(circuitoAtual);
                    if (inicioBase <= 0) inicioBase = 1;

                    if (fases <= 1)
                    {
                        return inicioBase.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }

                    var partes = new List<string>();
                    for (int i = 0; i < fases; i++)
                    {
                        partes.Add((inicioBase + i).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }

                    return string.Join(",", partes.ToArray());
                }
                catch
                {
                    return circuitoAtual ?? string.Empty;
                }
            }
        }
    }
}
