/*
 * Helpers for the quick mode of the room-circuiting window: they decide whether a device is a
 * dedicated-use or force load, bundle devices into CircuitarGrupoRapido groups, and rewrite group
 * descriptions per circuit. Groups built by AdicionarGrupoRapidoSeExistir start with a blank
 * description. RecalcularDescricoesRapidasPorCircuito then fills it, grouping on the digit key
 * from ChaveCircuitoResumoCompletoRapido and summarizing uses through the cleaning helpers. A
 * separate path reads the Revit document through _doc to gather command ids already held on the
 * selected panel, caching the result per selection key in two shared fields. Nearly all the work
 * is wrapped in catch blocks that fall back to an empty, false or generic value instead of
 * throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : System.Windows.Window
        {
            /// <summary>
            /// Builds a receptacle label for a dedicated-use item by searching the joined
            /// TipoCargaBelravel, Descricao, FamiliaTipo and Uso text for the first known appliance
            /// name. LimparUsoGenericoTueDescricaoRapida can strip the "Tomada Uso Específico - "
            /// prefix again. A null item, no match and any exception all yield the plain "Tomada
            /// Uso Específico".
            /// </summary>
            private static string ExtrairNomeUsoEspecificoRapido(CircuitarDispositivoItem item)
            {
                try
                {
                    if (item == null) return "Tomada Uso Específico";

                    // Null fields become empty so the join never fails. For example, Descricao
                    // "Chuveiro 5500W" with the other fields null gives " Chuveiro 5500W  " before
                    // Trim and Normalizar.
                    string texto = Normalizar(
                        ((item.TipoCargaBelravel ?? string.Empty) + " " +
                        (item.Descricao ?? string.Empty) + " " +
                        (item.FamiliaTipo ?? string.Empty) + " " +
                        (item.Uso ?? string.Empty)).Trim()
                    );

                    // Order matters: the first entry whose normalized form appears in the text
                    // wins. An item mentioning both "forno" and "microondas" is named Forno, and
                    // the broad "equipamento" comes last, so it only names items that matched
                    // nothing more specific. Accented and unaccented spellings are both listed.
                    string[] usos = new string[]
                    {
                        "chuveiro",
                        "torneira eletrica",
                        "torneira elétrica",
                        "forno",
                        "cooktop",
                        "microondas",
                        "micro-ondas",
                        "ar condicionado",
                        "ar-condicionado",
                        "maquina de lavar",
                        "máquina de lavar",
                        "lava louca",
                        "lava-louca",
                        "lava louça",
                        "lava-louça",
                        "secadora",
                        "bomba",
                        "motor",
                        "aquecedor",
                        "freezer",
                        "geladeira",
                        "equipamento"
                    };

                    foreach (string uso in usos)
                    {
                        try
                        {
                            // Each entry goes through the same Normalizar as the text, so both
                            // sides are compared in the same form. Entries that normalize to blank
                            // are skipped, since an empty substring would match any text.
                            string usoNorm = Normalizar(uso);
                            if (string.IsNullOrWhiteSpace(usoNorm))
                                continue;

                            if (texto.Contains(usoNorm))
                            {
                                // The label comes from the list entry, not from the item's own
                                // spelling: "ar condicionado" becomes "Ar Condicionado" under the
                                // current culture's title casing.
                                string nome = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(uso.ToLowerInvariant());
                                return "Tomada Uso Específico - " + nome;
                            }
                        }
                        catch
                        {
                        }
                    }

                    return "Tomada Uso Específico";
                }
                catch
                {
                    return "Tomada Uso Específico";
                }
            }

            /// <summary>
            /// Turns one set of items into a quick-mode group and appends it. It does nothing when
            /// the list is null or the items are null or empty, so callers can pass every candidate
            /// bucket without checking. The item list is stored by reference, not copied. Any
            /// exception leaves grupos without the new group.
            /// </summary>
            private static void AdicionarGrupoRapidoSeExistir(
                List<CircuitarGrupoRapido> grupos,
                string ambiente,
                string nomeGrupo,
                string tipoGrupo,
                List<CircuitarDispositivoItem> itens)
            {
                try
                {
                    if (grupos == null || itens == null || itens.Count == 0)
                        return;

                    CircuitarGrupoRapido grupo = new CircuitarGrupoRapido();
                    grupo.Ambiente = ambiente ?? string.Empty;
                    grupo.Grupo = nomeGrupo ?? string.Empty;
                    grupo.Tipo = tipoGrupo ?? string.Empty;
                    grupo.Itens = itens;
                    grupo.Qtd = itens.Count;

                    // The first non-null item supplies the level, use, voltage, phase, circuit,
                    // command id and panel for the whole group. If every item is null, those
                    // fields keep their defaults.
                    CircuitarDispositivoItem medida = itens.FirstOrDefault(i => i != null);
                    if (medida != null)
                    {
                        grupo.NivelIdInt = medida.NivelIdInt;
                        grupo.Uso = medida.Uso;
                        // Power is the largest positive PotenciaVa among the items, not their sum.
                        // Items of 600, 1200 and 0 VA give 1200; all zero or negative gives 0
                        // through DefaultIfEmpty.
                        double maior = itens
                            .Where(i => i != null)
                            .Select(i => i.PotenciaVa)
                            .Where(v => v > 0.0)
                            .DefaultIfEmpty(0.0)
                            .Max();
                        grupo.PotenciaVa = maior > 0.0 ? maior : 0.0;
                        grupo.Tensao = medida.Tensao > 0.0 ? medida.Tensao : 0.0;
                        grupo.Fase = medida.Fase;
                        grupo.Circuito = medida.Circuito;
                        grupo.IdComando = medida.IdComando;
                        grupo.Qdc = medida.Qdc;
                        // Description is left blank here; RecalcularDescricoesRapidasPorCircuito
                        // fills it once all groups exist.
                        grupo.Descricao = string.Empty;
                    }

                    grupos.Add(grupo);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Reduces a circuit label to its digit runs joined by commas, used as a grouping key
            /// so labels that differ only in prefix or separators land together. Example: "C-03 /
            /// 05" yields runs "03" and "05", parsed to 3 and 5, giving "3,5". Text with no digits
            /// is returned trimmed, and blank input gives empty.
            /// </summary>
            private static string ChaveCircuitoResumoCompletoRapido(string circuito)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(circuito))
                        return string.Empty;

                    List<int> numeros = new List<int>();
                    string atual = string.Empty;

                    foreach (char ch in circuito)
                    {
                        // Consecutive digits accumulate in atual; any non-digit closes the current
                        // run.
                        if (char.IsDigit(ch))
                        {
                            atual += ch;
                        }
                        else
                        {
                            int valor;
                            // TryParse on an empty run fails and adds nothing, so repeated
                            // separators are harmless. A run too long for int also fails and is
                            // dropped.
                            if (int.TryParse(atual, out valor))
                                numeros.Add(valor);

                            atual = string.Empty;
                        }
                    }

                    int finalNumero;
                    // The last run has no trailing separator to close it, so it is flushed here;
                    // "12" alone yields "12".
                    if (int.TryParse(atual, out finalNumero))
                        numeros.Add(finalNumero);

                    if (numeros.Count == 0)
                        return circuito.Trim();

                    // Leading zeros vanish through parsing and order is kept, so "3,5" and "5,3"
                    // are distinct keys.
                    return string.Join(",", numeros.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray());
                }
                catch
                {
                    return circuito ?? string.Empty;
                }
            }

            /// <summary>
            /// Rewrites Descricao of every group sharing a circuit key with one common text: load
            /// summary, em dash, room list, e.g. "Chuveiro + Forno — Cozinha + Área". Groups with a
            /// blank Circuito are left untouched. A failure in one circuit is caught inside the
            /// loop, so the other circuits are still rewritten.
            /// </summary>
            private static void RecalcularDescricoesRapidasPorCircuito(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                        return;

                    // Grouping uses ChaveCircuitoResumoCompletoRapido with case-insensitive
                    // comparison. ToList materializes the groups before any description is
                    // written.
                    foreach (var gruposDoCircuito in grupos
                        .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Circuito))
                        .GroupBy(g => ChaveCircuitoResumoCompletoRapido(g.Circuito), StringComparer.OrdinalIgnoreCase)
                        .ToList())
                    {
                        try
                        {
                            var grupos2 = gruposDoCircuito.Where(g => g != null).ToList();
                            if (grupos2.Count == 0)
                                continue;

                            // Rooms are cleaned, then "Sem Ambiente" and blanks are dropped.
                            // Duplicates are removed ignoring case, keeping the first spelling
                            // seen in group order.
                            var ambientes = grupos2
                                .Select(g => LimparTextoDescricaoRapida(g.Ambiente))
                                .Where(a => !string.IsNullOrWhiteSpace(a) && !string.Equals(a, "Sem Ambiente", StringComparison.OrdinalIgnoreCase))
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .ToList();

                            // The three flags read each group's compatibility type. A single force
                            // group is enough to make the whole circuit a TUE summary.
                            bool temForca = grupos2.Any(g => string.Equals(
                                TipoCompatibilidadeCircuitoRapido(g),
                                "FORCA",
                                StringComparison.OrdinalIgnoreCase));

                            bool temIluminacao = grupos2.Any(g => string.Equals(
                                TipoCompatibilidadeCircuitoRapido(g),
                                "ILUMINACAO",
                                StringComparison.OrdinalIgnoreCase));

                            bool temTomada = grupos2.Any(g => string.Equals(
                                TipoCompatibilidadeCircuitoRapido(g),
                                "TOMADA",
                                StringComparison.OrdinalIgnoreCase));

                            string resumoCarga;
                            // Precedence: force beats everything, and lighting alone gives
                            // "Iluminação". Any other mix, including lighting with receptacles or
                            // no recognized type at all, falls to "TUGs".
                            if (temForca)
                            {
                                var usosTue = new List<string>();

                                // Uses come from each group's items first, then from its
                                // Descricao, or from its Grupo name when that is generic or blank.
                                // Duplicates are skipped ignoring case, so a group "Tomada Uso
                                // Específico - Chuveiro" whose item already gave "Chuveiro" adds
                                // nothing.
                                foreach (CircuitarGrupoRapido g in grupos2)
                                {
                                    if (g == null)
                                        continue;

                                    if (g.Itens != null)
                                    {
                                        foreach (CircuitarDispositivoItem item in g.Itens.Where(i => i != null))
                                        {
                                            string usoItem = ObterUsoEspecificoDescricaoRapida(item);
                                            if (!string.IsNullOrWhiteSpace(usoItem) &&
                                                !usosTue.Contains(usoItem, StringComparer.OrdinalIgnoreCase))
                                            {
                                                usosTue.Add(usoItem);
                                            }
                                        }
                                    }

                                    string usoGrupo = LimparUsoGenericoTueDescricaoRapida(g.Descricao);
                                    if (string.IsNullOrWhiteSpace(usoGrupo))
                                        usoGrupo = LimparUsoGenericoTueDescricaoRapida(g.Grupo);

                                    if (!string.IsNullOrWhiteSpace(usoGrupo) &&
                                        !usosTue.Contains(usoGrupo, StringComparer.OrdinalIgnoreCase))
                                    {
                                        usosTue.Add(usoGrupo);
                                    }
                                }

                                // When every use was generic (TUE, Força and similar), the list is
                                // empty and the summary is just "TUE".
                                resumoCarga = usosTue.Count > 0
                                    ? string.Join(" + ", usosTue.ToArray())
                                    : "TUE";
                            }
                            else if (temIluminacao && !temTomada)
                            {
                                resumoCarga = "Iluminação";
                            }
                            else
                            {
                                resumoCarga = "TUGs";
                            }

                            string novaDescricao = resumoCarga;

                            // The em dash separator is added only when at least one named room
                            // survived filtering; otherwise the description is the summary alone.
                            if (ambientes.Count > 0)
                                novaDescricao = novaDescricao + " — " + string.Join(" + ", ambientes.ToArray());

                            foreach (CircuitarGrupoRapido g in gruposDoCircuito)
                                g.Descricao = novaDescricao;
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
            /// Returns the first non-generic use among TipoCargaBelravel, Uso and Descricao, in
            /// that order. A load type such as "Forno" therefore wins over a Uso of "TUE". All
            /// generic or blank gives empty.
            /// </summary>
            private static string ObterUsoEspecificoDescricaoRapida(CircuitarDispositivoItem item)
            {
                try
                {
                    if (item == null) return string.Empty;

                    string[] candidatos = new string[]
                    {
                        item.TipoCargaBelravel,
                        item.Uso,
                        item.Descricao
                    };

                    foreach (string candidato in candidatos)
                    {
                        string limpo = LimparUsoGenericoTueDescricaoRapida(candidato);
                        if (!string.IsNullOrWhiteSpace(limpo))
                            return limpo;
                    }
                }
                catch
                {
                }

                return string.Empty;
            }

            /// <summary>
            /// Cleans a use label and blanks it when it names only the generic category rather than
            /// an appliance. "Tomada Uso Específico - Chuveiro" loses its prefix and gives
            /// "Chuveiro", while "TUE", "Força" or "TUEs Residencial" return empty, so they never
            /// appear in a summary.
            /// </summary>
            private static string LimparUsoGenericoTueDescricaoRapida(string texto)
            {
                try
                {
                    string limpo = LimparTextoDescricaoRapida(texto);
                    if (string.IsNullOrWhiteSpace(limpo))
                        return string.Empty;

                    string norm = Normalizar(limpo);

                    if (norm.StartsWith("tomada uso especifico - "))
                    {
                        // The prefix itself has no hyphen, so the first '-' is the separator and
                        // hyphenated names survive: "... - Ar-Condicionado" keeps
                        // "Ar-Condicionado".
                        limpo = limpo.Substring(limpo.IndexOf('-') + 1).Trim();
                        norm = Normalizar(limpo);
                    }

                    // Exact matches catch bare labels, and Contains catches longer generic
                    // phrases. The check runs after prefix removal, so a remaining generic phrase
                    // still blanks the result.
                    if (norm == "tue" || norm == "tues" ||
                        norm.Contains("tues residencial") ||
                        norm.Contains("tue residencial") ||
                        norm.Contains("tomada uso especifico") ||
                        norm.Contains("tomada de uso especifico") ||
                        norm == "forca" || norm == "força")
                    {
                        return string.Empty;
                    }

                    return limpo;
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Trims, collapses runs of spaces to one, then strips spaces, hyphens, em dashes and
            /// plus signs from both ends, removing leftovers of the " — " and " + " joiners. For
            /// example, "  - Cozinha  + " becomes "Cozinha". Blank input gives empty.
            /// </summary>
            private static string LimparTextoDescricaoRapida(string texto)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(texto))
                        return string.Empty;

                    string limpo = texto.Trim();
                    // The replacement repeats because one pass turns four spaces into two, not
                    // one.
                    while (limpo.Contains("  "))
                        limpo = limpo.Replace("  ", " ");

                    return limpo.Trim(' ', '-', '—', '+');
                }
                catch
                {
                    return texto ?? string.Empty;
                }
            }
            /// <summary>
            /// Decides whether an item counts as a dedicated-use receptacle by substring search
            /// over Categoria, FamiliaTipo, Uso and Descricao after Normalizar. Matching is by
            /// fragment, so any text containing "tue" or "maquina" anywhere qualifies. A null item
            /// or a failure yields false.
            /// </summary>
            private static bool ItemEhTomadaUsoEspecificoModoRapido(CircuitarDispositivoItem item)
            {
                try
                {
                    if (item == null)
                        return false;

                    string cat = Normalizar(
                        (item.Categoria ?? string.Empty) + " " +
                        (item.FamiliaTipo ?? string.Empty) + " " +
                        (item.Uso ?? string.Empty) + " " +
                        (item.Descricao ?? string.Empty));

                    if (cat.Contains("tue") ||
                        cat.Contains("uso especifico") ||
                        cat.Contains("uso específico") ||
                        cat.Contains("forca") ||
                        cat.Contains("força") ||
                        cat.Contains("equipamento") ||
                        cat.Contains("motor") ||
                        cat.Contains("chuveiro") ||
                        cat.Contains("ar condicionado") ||
                        cat.Contains("ar-condicionado") ||
                        cat.Contains("maquina") ||
                        cat.Contains("máquina") ||
                        cat.Contains("forno") ||
                        cat.Contains("cooktop") ||
                        cat.Contains("bomba"))
                    {
                        return true;
                    }

                    // Como fallback, carga a partir de 1000 VA costuma ser TUE/força.
                    if (item.PotenciaVa >= 1000.0)
                        return true;

                    // With no keyword, an item under the threshold, e.g. 999 VA, is not treated as
                    // dedicated use, while 1000 VA is.
                    return false;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Classifies remaining electrical points as force points. Items recognized as
            /// receptacle, lighting or lighting control are excluded first, so the keyword list
            /// only decides among everything else. "ponto" and "carga" are broad fragments, and
            /// category names such as "electrical fixture" match too. A null item or a failure
            /// yields false.
            /// </summary>
            private static bool ItemEhPontoForcaModoRapido(CircuitarDispositivoItem item)
            {
                try
                {
                    if (item == null)
                        return false;

                    // Primeiro exclui categorias conhecidas.
                    if (ItemEhTomada(item) || ItemEhIluminacao(item) || ItemEhComandoDeIluminacao(item))
                        return false;

                    string cat = Normalizar(
                        (item.Categoria ?? string.Empty) + " " +
                        (item.FamiliaTipo ?? string.Empty) + " " +
                        (item.Uso ?? string.Empty) + " " +
                        (item.Descricao ?? string.Empty));

                    // Qualquer ponto elétrico que não seja tomada/iluminação/comando pode ser circuitado como TUE/força.
                    return cat.Contains("forca") ||
                           cat.Contains("força") ||
                           cat.Contains("carga") ||
                           cat.Contains("equipamento") ||
                           cat.Contains("motor") ||
                           cat.Contains("ponto") ||
                           cat.Contains("electrical fixture") ||
                           cat.Contains("dispositivos eletricos") ||
                           cat.Contains("dispositivos elétricos");
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Adds an element id plus its family relatives to the set. When the element is nested
            /// in another family instance, the parent and all the parent's subcomponents are added,
            /// and the element's own subcomponents are added too. Only one level up and one level
            /// down is followed. Nothing is added when the set or _doc is null or the id is not
            /// positive.
            /// </summary>
            private void AdicionarElementoESubcomponentesNaSelecaoAtualV51(
                HashSet<int> idsSelecaoAtual,
                int idInt)
            {
                try
                {
                    if (idsSelecaoAtual == null || _doc == null || idInt <= 0)
                        return;

                    // The id is added before lookup, so it stays in the set even when no element
                    // with that id is found in the document.
                    idsSelecaoAtual.Add(idInt);

                    Element e = _doc.GetElement(CriarElementIdCompat(idInt));
                    if (e == null)
                        return;

                    // Se este elemento é subcomponente, adiciona o superior e os subcomponentes dele.
                    try
                    {
                        FamilyInstance fiAtual = e as FamilyInstance;
                        FamilyInstance superior = fiAtual != null ? fiAtual.SuperComponent as FamilyInstance : null;

                        if (superior != null)
                        {
                            int hostIdInt = BelravelIdInt(superior.Id);
                            if (hostIdInt > 0)
                                idsSelecaoAtual.Add(hostIdInt);

                            // Separate try blocks mean a failure reading siblings does not lose
                            // the parent id, and a failure in the parent branch does not stop the
                            // own-children branch below.
                            try
                            {
                                foreach (ElementId subId in superior.GetSubComponentIds())
                                {
                                    int subIdInt = BelravelIdInt(subId);
                                    if (subIdInt > 0)
                                        idsSelecaoAtual.Add(subIdInt);
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }

                    // Também adiciona diretamente filhos do elemento atual, caso ele seja superior.
                    try
                    {
                        FamilyInstance fiAtual = e as FamilyInstance;
                        if (fiAtual != null)
                        {
                            try
                            {
                                foreach (ElementId subId in fiAtual.GetSubComponentIds())
                                {
                                    int subIdInt = BelravelIdInt(subId);
                                    if (subIdInt > 0)
                                        idsSelecaoAtual.Add(subIdInt);
                                }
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
                catch
                {
                }
            }

            /// <summary>
            /// Collects the command ids already used by other elements on the current panel's power
            /// circuits. Elements belonging to the current preview groups are excluded. The result
            /// is cached per selection key, and callers get a fresh copy each time, so changes to
            /// the returned set never touch the cache.
            /// </summary>
            private HashSet<string> ObterIdsComandoOcupadosNoQdcAtual(List<CircuitarGrupoRapido> gruposAtuais)
            {
                HashSet<string> ocupados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // The key is computed from the current groups before the cache check; a matching
                // key returns the copy without reading the document.
                string chaveCache = BelravelRapidoChaveSelecao(gruposAtuais);

                try
                {
                    if (_belravelRapidoIdsComandoOcupadosBaseCache != null &&
                        string.Equals(_belravelRapidoIdsComandoOcupadosChaveCache ?? string.Empty, chaveCache ?? string.Empty, StringComparison.Ordinal))
                    {
                        return new HashSet<string>(_belravelRapidoIdsComandoOcupadosBaseCache, StringComparer.OrdinalIgnoreCase);
                    }

                    if (_doc == null)
                        return ocupados;

                    // Both the item's own id and its main element id are recorded, so a nested
                    // part and its host both count as part of the preview.
                    HashSet<int> idsSelecaoAtual = new HashSet<int>();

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

                                    foreach (CircuitarDispositivoItem item in g.Itens)
                                    {
                                        try
                                        {
                                            if (item == null)
                                                continue;

                                            if (item.ElementIdInt > 0)
                                                idsSelecaoAtual.Add(item.ElementIdInt);

                                            if (item.ElementoPrincipalIdInt > 0)
                                                idsSelecaoAtual.Add(item.ElementoPrincipalIdInt);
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
                        }
                    }
                    catch
                    {
                    }

                    string nomeQdcAtual = string.Empty;
                    try
                    {
                        // The panel name typed in the window takes priority; the selected panel's
                        // name is used only when the text is blank.
                        nomeQdcAtual = (_txtQdc == null) ? string.Empty : (_txtQdc.Text ?? string.Empty);
                    }
                    catch
                    {
                        nomeQdcAtual = string.Empty;
                    }

                    if (string.IsNullOrWhiteSpace(nomeQdcAtual) && _qdcSelecionado != null)
                        nomeQdcAtual = EvviLin.Commands.CmdCircuitarAmbiente.ObterNomeElemento(_qdcSelecionado);

                    // Systems come from a cached list. Each one is kept only if it is a power
                    // circuit that belongs to the panel, matched through the selected instance and
                    // the name.
                    IEnumerable<ElectricalSystem> sistemasCache = ObterSistemasPotenciaQdcRapidoCache();

                    foreach (ElectricalSystem sistema in sistemasCache)
                    {
                        try
                        {
                            if (!EvviLin.Commands.CmdCircuitarAmbiente.SistemaEhCircuitoDePotencia(sistema))
                                continue;

                            if (!EvviLin.Commands.CmdCircuitarAmbiente.SistemaPertenceAoPainel(
                                sistema,
                                _qdcSelecionado as FamilyInstance,
                                nomeQdcAtual))
                            {
                                continue;
                            }

                            HashSet<int> idsSistema = EvviLin.Commands.CmdCircuitarAmbiente.ObterIdsElementosDoSistema(sistema);
                            if (idsSistema == null || idsSistema.Count == 0)
                                continue;

                            foreach (int idInt in idsSistema)
                            {
                                try
                                {
                                    if (idInt <= 0)
                                        continue;

                                    // Ignora elementos que pertencem ao preview atual.
                                    if (idsSelecaoAtual.Contains(idInt))
                                        continue;

                                    ElementId eid = CriarElementIdCompat(idInt);
                                    Element e = _doc.GetElement(eid);
                                    if (e == null)
                                        continue;

                                    // Se for subcomponente de algum elemento que pertence ao circuito atual, ignora.
                                    try
                                    {
                                        // Elements nested under a host that is in the preview are
                                        // skipped, even when their own id was not listed.
                                        FamilyInstance fiTeste = e as FamilyInstance;
                                        FamilyInstance superior = fiTeste != null ? fiTeste.SuperComponent as FamilyInstance : null;
                                        if (superior != null && idsSelecaoAtual.Contains(BelravelIdInt(superior.Id)))
                                            continue;
                                    }
                                    catch
                                    {
                                    }

                                    // Only ids that pass BelravelIdComandoValido are kept,
                                    // trimmed. The set ignores case, so " C1" and "c1" count once.
                                    string cmd = LerIdComando(e);
                                    if (!string.IsNullOrWhiteSpace(cmd) && BelravelIdComandoValido(cmd))
                                        ocupados.Add(cmd.Trim());

                                    FamilyInstance fi = e as FamilyInstance;
                                    if (fi == null)
                                        continue;

                                    // Subcomponents of an occupying element are read too, since
                                    // nested parts can carry their own command id. A failure
                                    // reading them skips only that element's children.
                                    ICollection<ElementId> subs = null;
                                    try
                                    {
                                        subs = fi.GetSubComponentIds();
                                    }
                                    catch
                                    {
                                        subs = null;
                                    }

                                    if (subs == null)
                                        continue;

                                    foreach (ElementId sid in subs)
                                    {
                                        try
                                        {
                                            int sidInt = BelravelIdInt(sid);
                                            if (sidInt <= 0 || idsSelecaoAtual.Contains(sidInt))
                                                continue;

                                            Element se = _doc.GetElement(sid);
                                            if (se == null)
                                                continue;

                                            string subCmd = LerIdComando(se);
                                            if (!string.IsNullOrWhiteSpace(subCmd) && BelravelIdComandoValido(subCmd))
                                                ocupados.Add(subCmd.Trim());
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
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                // The cache is written after the scan, also when the outer catch absorbed an
                // exception. The earlier return when _doc is null skips this step, so nothing is
                // cached in that case.
                _belravelRapidoIdsComandoOcupadosChaveCache = chaveCache;
                _belravelRapidoIdsComandoOcupadosBaseCache = new HashSet<string>(ocupados, StringComparer.OrdinalIgnoreCase);

                return ocupados;
            }
        }
    }
}
