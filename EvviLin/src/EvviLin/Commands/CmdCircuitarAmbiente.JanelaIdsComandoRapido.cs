/*
 * Works out which command letters (IdComando) are already taken on the current distribution board
 * (QDC) in the quick circuiting window, grouped by board and circuit, and fills in suggested group
 * data and new letters from that. ObterIdsComandoOcupadosPorQdcECircuitoAtualV58 reads three
 * sources: loaded items, elements of the board's power systems, and command elements. It skips
 * anything belonging to the groups being recalculated and caches the map under a key for the
 * current selection. The helpers clean and compare board names, build "QDC|circuit" keys, and read
 * board and circuit parameters from an element or its parent instance. SugerirDadosGruposRapidos
 * fills blank group fields and hands out letters per room with ProximoIdComandoLivreRapido, then
 * runs circuit suggestion, conflict correction and command reorganization in that order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;


namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Returns a map from a "QDC|circuit" key to the upper-cased command IDs already used
            /// by elements outside the current groups. SugerirDadosGruposRapidos takes a map of
            /// this shape as its last argument and passes it on to
            /// ReorganizarIdsComandoPorCircuitoRapido. Nearly every step is wrapped in its own try,
            /// so a failing item, system or element is dropped and the rest are still read.
            /// </summary>
            private Dictionary<string, HashSet<string>> ObterIdsComandoOcupadosPorQdcECircuitoAtualV58(List<CircuitarGrupoRapido> gruposAtuais)
            {
                // Keys compare case-insensitively, so two keys that differ only in letter case
                // share one set.
                Dictionary<string, HashSet<string>> mapa = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

                // A chave é QDC + Circuito; somente comandos do QDC atual são considerados.
                string b = BelravelRapidoChaveSelecao(gruposAtuais);

                try
                {
                    // On a cache hit the model is not read again. Null and empty keys count as
                    // equal, but the key comparison is ordinal, so a change in letter case misses
                    // the cache. The hit returns the result of BelravelRapidoClonarMapaIdsComando
                    // rather than the stored field itself.
                    if (_belravelRapidoIdsComandoPorCircuitoBaseCache != null &&
                        string.Equals(_belravelRapidoIdsComandoPorCircuitoChaveCache ?? string.Empty, b ?? string.Empty, StringComparison.Ordinal))
                    {
                        return BelravelRapidoClonarMapaIdsComando(_belravelRapidoIdsComandoPorCircuitoBaseCache);
                    }

                    // With no document the empty map is returned without touching the cache, so a
                    // later call that has a document still computes the map.
                    if (_doc == null)
                    {
                        return mapa;
                    }

                    // Conjunto dos ElementIds/ComponentIds da cena Rápida atual.
                    // Esses elementos estão sendo recalculados agora e seus IdComando serão reescritos
                    // pela sugestão automática do Revit, então aqui eles só servem para identificar
                    // a cena atual, não como recurso ocupado externo.
                    HashSet<int> idsSelecaoAtual = new HashSet<int>();
                    if (gruposAtuais != null)
                    {
                        foreach (CircuitarGrupoRapido g in gruposAtuais)
                        {
                            try
                            {
                                // A null group or an item list that throws is skipped; the other
                                // groups are still collected.
                                if (g == null || g.Itens == null) continue;
                                foreach (CircuitarDispositivoItem i in g.Itens)
                                {
                                    try
                                    {
                                        if (i == null) continue;
                                        // Both the item's own id and its principal id go to
                                        // AdicionarElementoESubcomponentesNaSelecaoAtualV51. An
                                        // item read as a subcomponent therefore also marks its
                                        // host as part of the current scene.
                                        if (i.ElementIdInt > 0) AdicionarElementoESubcomponentesNaSelecaoAtualV51(idsSelecaoAtual, i.ElementIdInt);
                                        if (i.ElementoPrincipalIdInt > 0) AdicionarElementoESubcomponentesNaSelecaoAtualV51(idsSelecaoAtual, i.ElementoPrincipalIdInt);
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }

                    string qdcNomeAtual = string.Empty;
                    try
                    {
                        // The text typed in the board field takes priority. Any exception while
                        // reading the control leaves the name empty.
                        qdcNomeAtual = _txtQdc == null ? string.Empty : (_txtQdc.Text ?? string.Empty);
                    }
                    catch { qdcNomeAtual = string.Empty; }
                    // The selected board element's name is used only when the typed text is blank.
                    if (string.IsNullOrWhiteSpace(qdcNomeAtual) && _qdcSelecionado != null)
                        qdcNomeAtual = CmdCircuitarAmbiente.ObterNomeElemento(_qdcSelecionado);
                    // Cleaning keeps only the part after the first colon. For example,
                    // "Interruptor_X:QDC 1" becomes "QDC 1", so later comparisons use the real
                    // board name.
                    qdcNomeAtual = BelravelV59LimparNomeQdc(qdcNomeAtual);

                    // registrarOcupado drops blank or invalid IDs and blank circuits. A source
                    // with a blank board inherits the current board, and a source whose normalized
                    // board differs from the current one is ignored. The key is always built from
                    // qdcNomeAtual, never from the source's own board text, so spelling variants
                    // of the same board end up in one set.
                    Action<string, string, string> registrarOcupado = delegate (string qdc, string circuito, string idCmd)
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(idCmd)) return;
                            if (!CmdCircuitarAmbiente.BelravelIdComandoValido(idCmd)) return;

                            // QDC vazio herda o QDC atual; comandos de outro QDC são ignorados.
                            string qdcFonte = BelravelV59LimparNomeQdc(qdc);
                            if (string.IsNullOrWhiteSpace(qdcFonte))
                                qdcFonte = qdcNomeAtual;
                            // The board filter applies only when both names are non-blank. With no
                            // current board name known, commands from any board are accepted and
                            // keyed under "QDC_ATUAL".
                            if (!string.IsNullOrWhiteSpace(qdcNomeAtual) && !string.IsNullOrWhiteSpace(qdcFonte) &&
                                !string.Equals(BelravelV59NormalizarQdc(qdcFonte), BelravelV59NormalizarQdc(qdcNomeAtual), StringComparison.OrdinalIgnoreCase))
                                return;

                            string circuitoLocal = CmdCircuitarAmbiente.NormalizarCircuitoParaComparacao(circuito);
                            if (string.IsNullOrWhiteSpace(circuitoLocal)) return;

                            string chave = BelravelV59ChaveQdcCircuito(qdcNomeAtual, circuitoLocal);
                            if (string.IsNullOrWhiteSpace(chave)) return;

                            HashSet<string> ids;
                            // The set is created on first use; a null entry already in the map is
                            // replaced too.
                            if (!mapa.TryGetValue(chave, out ids) || ids == null)
                            {
                                ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                                mapa[chave] = ids;
                            }

                            // IDs are stored trimmed and upper-cased, so " a " is recorded as "A".
                            ids.Add(idCmd.Trim().ToUpperInvariant());
                        }
                        catch { }
                    };

                    // 1) Itens carregados no QDC ativo
                    try
                    {
                        if (Itens != null)
                        {
                            foreach (CircuitarDispositivoItem item in Itens)
                            {
                                try
                                {
                                    if (item == null) continue;

                                    // An item belongs to the current scene if either its own id or
                                    // its principal id was collected above. Its letter is then
                                    // about to be rewritten, so it must not block itself.
                                    bool pertenceSelecaoAtual = false;
                                    try
                                    {
                                        if (item.ElementIdInt > 0 && idsSelecaoAtual.Contains(item.ElementIdInt)) pertenceSelecaoAtual = true;
                                        if (item.ElementoPrincipalIdInt > 0 && idsSelecaoAtual.Contains(item.ElementoPrincipalIdInt)) pertenceSelecaoAtual = true;
                                    }
                                    catch { }
                                    if (pertenceSelecaoAtual) continue;

                                    // Only lighting items and lighting command items can hold a
                                    // command letter worth reserving.
                                    if (!CmdCircuitarAmbiente.ItemEhIluminacao(item) && !CmdCircuitarAmbiente.ItemEhComandoDeIluminacao(item)) continue;

                                    string idCmd = item.IdComando;
                                    if (string.IsNullOrWhiteSpace(idCmd) || !CmdCircuitarAmbiente.BelravelIdComandoValido(idCmd)) continue;

                                    string circuito = item.Circuito;
                                    if (string.IsNullOrWhiteSpace(circuito)) continue;

                                    string qdc = item.Qdc;
                                    // An item with a blank board is treated as part of the current
                                    // board.
                                    if (string.IsNullOrWhiteSpace(qdc))
                                        qdc = qdcNomeAtual;

                                    registrarOcupado(qdc, circuito, idCmd);
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    // 2) Elementos elétricos dos sistemas do QDC
                    try
                    {
                        // Source 2 walks the board's cached power systems. Each one must be a
                        // power circuit and belong to the selected board (or the board name)
                        // before its elements are read.
                        foreach (ElectricalSystem sistema in ObterSistemasPotenciaQdcRapidoCache())
                        {
                            try
                            {
                                if (!CmdCircuitarAmbiente.SistemaEhCircuitoDePotencia(sistema)) continue;
                                if (!CmdCircuitarAmbiente.SistemaPertenceAoPainel(sistema, _qdcSelecionado as FamilyInstance, qdcNomeAtual)) continue;

                                // The circuit number comes from the first of these parameter names
                                // that yields text, tried in list order.
                                string circuito = CmdCircuitarAmbiente.NormalizarCircuitoParaComparacao(CmdCircuitarAmbiente.LerParametroTexto(sistema, new string[] {
                                    "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number"
                                }));
                                if (string.IsNullOrWhiteSpace(circuito)) continue;

                                HashSet<int> idsElementos = CmdCircuitarAmbiente.ObterIdsElementosDoSistema(sistema);
                                if (idsElementos == null || idsElementos.Count == 0) continue;

                                // Each element of the system is registered under that system's
                                // circuit unless it, or its parent, belongs to the current scene.
                                foreach (int idRaw in idsElementos)
                                {
                                    try
                                    {
                                        if (idRaw <= 0) continue;
                                        if (idsSelecaoAtual.Contains(idRaw)) continue;

                                        Element el = _doc.GetElement(CmdCircuitarAmbiente.CriarElementIdCompat(idRaw));
                                        if (el == null)
                                            continue;
                                        if (BelravelV59ElementoPertenceSelecaoAtual(el, idsSelecaoAtual))
                                            continue;

                                        // LerIdComando may return nothing; registrarOcupado
                                        // discards blank or invalid IDs, so such elements add no
                                        // entry.
                                        registrarOcupado(qdcNomeAtual, circuito, CmdCircuitarAmbiente.LerIdComando(el));

                                        FamilyInstance famInst = el as FamilyInstance;
                                        if (famInst == null) continue;
                                        ICollection<ElementId> subIds = null;
                                        try { subIds = famInst.GetSubComponentIds(); }
                                        catch { subIds = null; }
                                        if (subIds == null) continue;
                                        // Subcomponents of a system element inherit the element's
                                        // circuit. Each is still checked on its own, and through
                                        // its parent, against the current scene.
                                        foreach (ElementId sidRaw in subIds)
                                        {
                                            try
                                            {
                                                int sidInt = CmdCircuitarAmbiente.BelravelIdInt(sidRaw);
                                                if (sidInt <= 0) continue;
                                                if (idsSelecaoAtual.Contains(sidInt)) continue;
                                                Element sub = _doc.GetElement(sidRaw);
                                                if (sub == null)
                                                    continue;
                                                if (BelravelV59ElementoPertenceSelecaoAtual(sub, idsSelecaoAtual))
                                                    continue;
                                                registrarOcupado(qdcNomeAtual, circuito, CmdCircuitarAmbiente.LerIdComando(sub));
                                            }
                                            catch { }
                                        }
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }

                    // 3) Parâmetros dos comandos no Revit v58/v56.
                    try
                    {
                        // Source 3 reads the cached command elements directly, catching commands
                        // whose board and circuit are stored only as parameters on the element.
                        foreach (Element el in ObterElementosComandoRapidoCache())
                        {
                            try
                            {
                                int idInt = CmdCircuitarAmbiente.BelravelIdInt(el.Id);
                                if (idInt <= 0) continue;
                                if (idsSelecaoAtual.Contains(idInt)) continue;
                                if (BelravelV59ElementoPertenceSelecaoAtual(el, idsSelecaoAtual)) continue;

                                // The exact readers run first; their board and circuit may still
                                // be blank.
                                string idCmd = BelravelRapidoLerIdComandoExato(el);
                                if (string.IsNullOrWhiteSpace(idCmd) || !CmdCircuitarAmbiente.BelravelIdComandoValido(idCmd)) continue;

                                string qdc = BelravelRapidoLerQdcExato(el);
                                string circuito = BelravelRapidoLerCircuitoExato(el);

                                // When either value is missing, the board's element-to-circuit map
                                // is consulted. It only fills the values that are still blank and
                                // never overwrites one read exactly.
                                if (string.IsNullOrWhiteSpace(qdc) || string.IsNullOrWhiteSpace(circuito))
                                {
                                    string qdcSistema;
                                    string circuitoSistema;
                                    if (BelravelV60TentarLerQdcCircuitoPeloSistema(el, qdcNomeAtual, out qdcSistema, out circuitoSistema))
                                    {
                                        if (string.IsNullOrWhiteSpace(qdc)) qdc = qdcSistema;
                                        if (string.IsNullOrWhiteSpace(circuito)) circuito = circuitoSistema;
                                    }
                                }

                                // Parameter-name fallbacks on the element, then on its parent, are
                                // the last resort.
                                if (string.IsNullOrWhiteSpace(qdc))
                                    qdc = BelravelV59LerQdcElementoComFallback(el);
                                if (string.IsNullOrWhiteSpace(circuito))
                                    circuito = BelravelV59LerCircuitoElementoComFallback(el);
                                if (string.IsNullOrWhiteSpace(qdc)) continue;
                                // Elements whose normalized board differs from the current board
                                // are skipped here, before registrarOcupado, which keys them under
                                // the current board anyway.
                                if (!string.Equals(BelravelV59NormalizarQdc(qdc), BelravelV59NormalizarQdc(qdcNomeAtual), StringComparison.OrdinalIgnoreCase)) continue;
                                if (string.IsNullOrWhiteSpace(circuito)) continue;
                                registrarOcupado(qdc, circuito, idCmd);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
                catch { }

                // The key b is stored together with the map. This point is also reached after the
                // outer try caught an exception, in which case whatever was collected up to then
                // is what gets cached.
                _belravelRapidoIdsComandoPorCircuitoChaveCache = b;
                _belravelRapidoIdsComandoPorCircuitoBaseCache = BelravelRapidoClonarMapaIdsComando(mapa);
                return mapa;
            }

            /// <summary>
            /// Looks up a circuit for an element through the board's element-to-circuit map. It
            /// tries the element's own id, its parent's id and its subcomponents' ids. On a match
            /// it returns true with the current board name and that circuit; otherwise both out
            /// values stay empty.
            /// </summary>
            private bool BelravelV60TentarLerQdcCircuitoPeloSistema(Element e, string qdcNomeAtual, out string qdcSistema, out string circuitoSistema)
            {
                qdcSistema = string.Empty;
                circuitoSistema = string.Empty;
                try
                {
                    if (_doc == null || e == null) return false;

                    // A set is used so that a parent or subcomponent id equal to one already added
                    // is looked up only once.
                    HashSet<int> ids = new HashSet<int>();
                    int idDireto = CmdCircuitarAmbiente.BelravelIdInt(e.Id);
                    if (idDireto > 0) ids.Add(idDireto);

                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null)
                    {
                        try
                        {
                            FamilyInstance pai = fi.SuperComponent as FamilyInstance;
                            if (pai != null)
                            {
                                int idPai = CmdCircuitarAmbiente.BelravelIdInt(pai.Id);
                                if (idPai > 0) ids.Add(idPai);
                            }
                        }
                        catch { }

                        try
                        {
                            ICollection<ElementId> subIds = fi.GetSubComponentIds();
                            if (subIds != null)
                            {
                                foreach (ElementId sid in subIds)
                                {
                                    int idSub = CmdCircuitarAmbiente.BelravelIdInt(sid);
                                    if (idSub > 0) ids.Add(idSub);
                                }
                            }
                        }
                        catch { }
                    }

                    if (ids.Count == 0) return false;

                    // The first id the set yields that maps to a non-blank circuit decides the
                    // result; later ids are not checked.
                    Dictionary<int, string> mapaCircuito = ObterCircuitoPorElementoQdcRapidoCache();
                    foreach (int id in ids)
                    {
                        string c;
                        if (mapaCircuito != null && mapaCircuito.TryGetValue(id, out c) && !string.IsNullOrWhiteSpace(c))
                        {
                            // The board comes from the current name, or from the selected board
                            // element when that name is blank. The map holds only this board's
                            // circuits, so the element's own board is never read.
                            qdcSistema = !string.IsNullOrWhiteSpace(qdcNomeAtual)
                                ? qdcNomeAtual
                                : (_qdcSelecionado != null ? CmdCircuitarAmbiente.ObterNomeElemento(_qdcSelecionado) : string.Empty);
                            circuitoSistema = c;
                            return true;
                        }
                    }
                }
                catch { }
                // Exceptions end here too, with both out values still the empty strings set before
                // the try.
                return false;
            }

            /// <summary>
            /// Builds the dictionary key from a normalized board and circuit. A blank board becomes
            /// "QDC_ATUAL", so if the circuit normalizes to "3", a blank board gives "QDC_ATUAL|3".
            /// A blank circuit returns an empty key, which callers treat as "do not register".
            /// </summary>
            private static string BelravelV59ChaveQdcCircuito(string qdc, string circuito)
            {
                try
                {
                    string q = BelravelV59NormalizarQdc(qdc);
                    string c = CmdCircuitarAmbiente.NormalizarCircuitoParaComparacao(circuito);
                    if (string.IsNullOrWhiteSpace(q)) q = "QDC_ATUAL";
                    if (string.IsNullOrWhiteSpace(c)) return string.Empty;
                    return q + "|" + c;
                }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Trims the name and drops everything up to and including the first colon, unless
            /// nothing but whitespace follows it. For example, "A:B:C" becomes "B:C". If an
            /// exception occurs, the raw input (or an empty string for null) is returned.
            /// </summary>
            private static string BelravelV59LimparNomeQdc(string qdc)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(qdc)) return string.Empty;
                    string q = qdc.Trim();

                    // Corrige leituras antigas do helper que podiam retornar
                    // "Interruptor_NomeDoPainel:Painel_Quadro_de_Distribuicao_QDC".
                    // Para o agrupamento do Circuitar Ambiente interessa o nome real do QDC.
                    int pos = q.IndexOf(":", StringComparison.OrdinalIgnoreCase);
                    // A trailing colon is kept as is: "Painel:" has nothing after the colon and is
                    // returned unchanged.
                    if (pos >= 0 && pos + 1 < q.Length)
                    {
                        string depoisDoPrefixo = q.Substring(pos + 1).Trim();
                        if (!string.IsNullOrWhiteSpace(depoisDoPrefixo))
                            q = depoisDoPrefixo;
                    }

                    return q.Trim();
                }
                catch { return qdc ?? string.Empty; }
            }

            /// <summary>
            /// Produces the form used for every board comparison. Spaces, hyphens, underscores,
            /// slashes and dots are removed after Normalizar runs. Names that Normalizar returns
            /// differing only in those characters, such as "QDC-01" and "QDC 01", therefore compare
            /// equal.
            /// </summary>
            private static string BelravelV59NormalizarQdc(string qdc)
            {
                try
                {
                    // Normaliza também variações comuns de separador para evitar falso conflito entre
                    // repetições do mesmo nome/código do painel.
                    return CmdCircuitarAmbiente.Normalizar(BelravelV59LimparNomeQdc(qdc))
                        .Replace(" ", "")
                        .Replace("-", "")
                        .Replace("_", "")
                        .Replace("/", "")
                        .Replace(".", "")
                        .Trim();
                }
                catch { return CmdCircuitarAmbiente.Normalizar(qdc ?? string.Empty); }
            }

            /// <summary>
            /// True when the element's id, or its direct parent instance's id, is in the current
            /// scene set. Only one parent level is checked, and an empty or null set always gives
            /// false.
            /// </summary>
            private static bool BelravelV59ElementoPertenceSelecaoAtual(Element e, HashSet<int> idsSelecaoAtual)
            {
                try
                {
                    if (e == null || idsSelecaoAtual == null || idsSelecaoAtual.Count == 0) return false;
                    int id = CmdCircuitarAmbiente.BelravelIdInt(e.Id);
                    if (id > 0 && idsSelecaoAtual.Contains(id)) return true;

                    // Subcomponente da cena atual: se o pai está no QDC/circuito sendo recalculado,
                    // o seu IdComando também é recurso da mesma cena e não deve conflitar consigo mesmo.
                    FamilyInstance fi = e as FamilyInstance;
                    // Non-family elements have no parent to check, so only their own id counts.
                    if (fi == null) return false;
                    FamilyInstance pai = null;
                    try { pai = fi.SuperComponent as FamilyInstance; } catch { pai = null; }
                    if (pai != null)
                    {
                        int idPai = CmdCircuitarAmbiente.BelravelIdInt(pai.Id);
                        if (idPai > 0 && idsSelecaoAtual.Contains(idPai)) return true;
                    }
                }
                catch { }
                return false;
            }

            private static string BelravelV59LerCircuitoElementoComFallback(Element e)
            {
                try
                {
                    if (e == null) return string.Empty;
                    // The names are tried in list order: the Interruptor and Luminaria prefixed
                    // ones, then the BELRAVEL and V8 ones, then the generic names.
                    string circuito = CmdCircuitarAmbiente.LerParametroTexto(e, new string[] {
                        "Interruptor_Número do Circuito", "Interruptor_Numero do Circuito", "Interruptor_Circuito", "Interruptor_Circuit Number", "Interruptor_Circuit",
                        "Luminaria_Número do Circuito", "Luminaria_Numero do Circuito", "Luminária_Número do Circuito", "Luminária_Numero do Circuito", "Luminaria_Circuito", "Luminária_Circuito", "Luminaria_Circuit Number", "Luminária_Circuit Number", "Luminaria_Circuit", "Luminária_Circuit",
                        "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito",
                        "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number"
                    });
                    // The value found is returned trimmed. The parent is read only when the
                    // element's own parameters give nothing.
                    if (!string.IsNullOrWhiteSpace(circuito)) return circuito.Trim();

                    // Only the direct parent is consulted; a deeper ancestor is never read.
                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null)
                    {
                        FamilyInstance pai = null;
                        try { pai = fi.SuperComponent as FamilyInstance; } catch { pai = null; }
                        if (pai != null)
                        {
                            circuito = CmdCircuitarAmbiente.LerParametroTexto(pai, new string[] {
                                "Interruptor_Número do Circuito", "Interruptor_Numero do Circuito", "Interruptor_Circuito", "Interruptor_Circuit Number", "Interruptor_Circuit",
                                "Luminaria_Número do Circuito", "Luminaria_Numero do Circuito", "Luminária_Número do Circuito", "Luminária_Numero do Circuito", "Luminaria_Circuito", "Luminária_Circuito", "Luminaria_Circuit Number", "Luminária_Circuit Number", "Luminaria_Circuit", "Luminária_Circuit",
                                "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito",
                                "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number"
                            });
                            if (!string.IsNullOrWhiteSpace(circuito)) return circuito.Trim();
                        }
                    }
                }
                catch { }
                return string.Empty;
            }

            /// <summary>
            /// Reads a board name from the element's parameters, or from its direct parent when
            /// those are blank, and cleans it with BelravelV59LimparNomeQdc. Returns an empty
            /// string for null input, when nothing is found, or when an exception occurs.
            /// </summary>
            private static string BelravelV59LerQdcElementoComFallback(Element e)
            {
                try
                {
                    if (e == null) return string.Empty;
                    string qdc = CmdCircuitarAmbiente.LerParametroTexto(e, new string[] {
                        // Prioridade alta: QDC original gravado pelos comandos da cena Rápida/Circuitar Ambiente.
                        "Interruptor_QDC", "Interruptor_Quadro", "Interruptor_Painel", "Interruptor_Panel",
                        "Luminaria_QDC", "Luminária_QDC", "Luminaria_Quadro", "Luminária_Quadro", "Luminaria_Painel", "Luminária_Painel", "Luminaria_Panel", "Luminária_Panel",
                        "BELRAVEL_QDC", "V8_QDC",

                        // Fallbacks antigos, mantidos por compatibilidade.
                        "QDC", "Quadro", "Quadro de Distribuição", "Quadro de Distribuicao",
                        "Painel", "Panel", "Panel Name", "Distribution Board", "Board", "Source Panel"
                    });
                    // Cleaning strips a "prefix:" part, so a name read in that form is compared by
                    // its board name alone.
                    if (!string.IsNullOrWhiteSpace(qdc)) return BelravelV59LimparNomeQdc(qdc);

                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null)
                    {
                        FamilyInstance pai = null;
                        try { pai = fi.SuperComponent as FamilyInstance; } catch { pai = null; }
                        if (pai != null)
                        {
                            qdc = CmdCircuitarAmbiente.LerParametroTexto(pai, new string[] {
                                // Prioridade alta: QDC original gravado pelos comandos da cena Rápida/Circuitar Ambiente.
                                "Interruptor_QDC", "Interruptor_Quadro", "Interruptor_Painel", "Interruptor_Panel",
                                "Luminaria_QDC", "Luminária_QDC", "Luminaria_Quadro", "Luminária_Quadro", "Luminaria_Painel", "Luminária_Painel", "Luminaria_Panel", "Luminária_Panel",
                                "BELRAVEL_QDC", "V8_QDC",

                                // Fallbacks antigos, mantidos por compatibilidade.
                                "QDC", "Quadro", "Quadro de Distribuição", "Quadro de Distribuicao",
                                "Painel", "Panel", "Panel Name", "Distribution Board", "Board", "Source Panel"
                            });
                            if (!string.IsNullOrWhiteSpace(qdc)) return BelravelV59LimparNomeQdc(qdc);
                        }
                    }
                }
                catch { }
                return string.Empty;
            }

            /// <summary>
            /// Returns the letter for the first index from indice onward that is not in ocupados,
            /// and reserves it by adding it to ocupados. indice ends just past the letter returned.
            /// For example, if index 0's letter is taken and index 1's is free, index 1's letter is
            /// returned and indice becomes 2.
            /// </summary>
            private static string ProximoIdComandoLivreRapido(HashSet<string> ocupados, ref int indice)
            {
                try
                {
                    // A negative starting index is reset to 0.
                    if (indice < 0) indice = 0;
                    // The search is capped at 200 indices so a full set or a letter source that
                    // keeps giving blanks cannot loop forever.
                    for (int guard = 0; guard < 200; guard++)
                    {
                        string letra = LetraComandoPorIndice(indice);
                        indice++;
                        // A blank letter still consumes its index, so the next attempt moves on.
                        if (string.IsNullOrWhiteSpace(letra)) continue;
                        if (ocupados == null || !ocupados.Contains(letra))
                        {
                            // With a null set nothing is reserved, so repeated calls only differ
                            // through indice.
                            if (ocupados != null) ocupados.Add(letra);
                            return letra;
                        }
                    }
                }
                catch { }
                // Reached after 200 misses or an exception. It returns the letter at the current
                // index whether or not it is taken, and advances indice.
                return LetraComandoPorIndice(indice++);
            }

            /// <summary>
            /// Fills blank or generic fields of each quick group in list order, then runs circuit
            /// suggestion, conflict correction and command reorganization. With recalcularTudo set,
            /// use, power, command letter and board are reassigned even when they already hold
            /// values.
            /// </summary>
            private static void SugerirDadosGruposRapidos(List<CircuitarGrupoRapido> grupos, bool recalcularTudo, HashSet<string> idsComandoOcupadosNoQdc, Dictionary<string, HashSet<string>> idsComandoOcupadosPorQdcECircuitoV58)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0) return;
                    // A null set of taken letters is treated as empty, so the copy below and the
                    // later reorganization get a real set.
                    if (idsComandoOcupadosNoQdc == null)
                        idsComandoOcupadosNoQdc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Cópia local que acumula as letras sugeridas nesta rodada, para que grupos
                    // seguintes não recebam a mesma letra.
                    HashSet<string> ocupadosCenaAtual = new HashSet<string>(idsComandoOcupadosNoQdc, StringComparer.OrdinalIgnoreCase);

                    // Letters for lighting command groups are shared per room. The first group in
                    // a room reserves a letter, and later groups in that room reuse it.
                    Dictionary<string, string> letraPorAmbiente = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    int indLetra = 0;

                    foreach (CircuitarGrupoRapido g in grupos)
                    {
                        if (g == null) continue;

                        // The type is detected by substring on the normalized type plus group
                        // text. Lighting is checked first, so a group that mentions both lighting
                        // and outlets gets the lighting use.
                        string tipoNorm = CmdCircuitarAmbiente.Normalizar(g.Tipo + " " + g.Grupo);
                        bool ilum = tipoNorm.Contains("ilumin");
                        bool tomada = tipoNorm.Contains("tomada");
                        bool forca = tipoNorm.Contains("forca") || tipoNorm.Contains("força");

                        int fasesGrupo = ObterNumeroFasesGrupoRapido(g);
                        // A phase count of zero or less is treated as one; it is written to Fase
                        // only when Fase is blank.
                        if (fasesGrupo <= 0) fasesGrupo = 1;

                        if (string.IsNullOrWhiteSpace(g.Fase))
                            g.Fase = fasesGrupo.ToString(CultureInfo.InvariantCulture);

                        if (recalcularTudo || string.IsNullOrWhiteSpace(g.Uso) || UsoRapidoGenerico(g.Uso))
                        {
                            if (ilum) g.Uso = "Iluminação (Residencial)";
                            else if (forca) g.Uso = "TUEs (Residencial)";
                            else if (tomada) g.Uso = "TUGs (Residencial)";
                        }

                        // A missing voltage defaults to 127 V for lighting and 220 V for
                        // everything else.
                        if (g.Tensao <= 0)
                            g.Tensao = ilum ? 127 : 220;

                        // Power groups below 1000 VA are also recalculated. For example, a power
                        // group at 800 VA gets the probable power from
                        // ObterPotenciaProvavelForcaRapida, or 5000 VA when that returns zero or
                        // less.
                        if (recalcularTudo || g.PotenciaVa <= 0 || (forca && g.PotenciaVa < 1000))
                        {
                            if (ilum)
                            {
                                // Lighting keeps any positive power even when recalcularTudo is
                                // set; only zero or negative becomes 100 VA.
                                if (g.PotenciaVa <= 0) g.PotenciaVa = 100;
                            }
                            else if (forca)
                            {
                                double provavelForca = ObterPotenciaProvavelForcaRapida(g);
                                g.PotenciaVa = provavelForca > 0 ? provavelForca : 5000;
                            }
                            else if (tomada && g.PotenciaVa <= 0)
                            {
                                g.PotenciaVa = 100;
                            }
                        }

                        if (ilum)
                        {
                            if (recalcularTudo || string.IsNullOrWhiteSpace(g.IdComando))
                            {
                                // Despite its name, this flag is set when at least one item in the
                                // group is a lighting command.
                                bool grupoSomenteComandoIluminacao = false;
                                try
                                {
                                    grupoSomenteComandoIluminacao = (g.Itens ?? new List<CircuitarDispositivoItem>())
                                        .Any(i => i != null && CmdCircuitarAmbiente.ItemEhComandoDeIluminacao(i));
                                }
                                catch { grupoSomenteComandoIluminacao = false; }

                                if (grupoSomenteComandoIluminacao)
                                {
                                    // Groups with no room share the "Sem Ambiente" entry, and so
                                    // share one letter.
                                    string ambienteComando = string.IsNullOrWhiteSpace(g.Ambiente) ? "Sem Ambiente" : g.Ambiente.Trim();
                                    string letraComando;
                                    if (!letraPorAmbiente.TryGetValue(ambienteComando, out letraComando))
                                    {
                                        letraComando = ProximoIdComandoLivreRapido(ocupadosCenaAtual, ref indLetra);
                                        letraPorAmbiente[ambienteComando] = letraComando;
                                    }
                                    g.IdComando = letraComando;
                                }
                                else
                                {
                                    // Concatena os IdComando únicos das luminárias do grupo, separados por ", ".
                                    List<string> idsCmd = (g.Itens ?? new List<CircuitarDispositivoItem>())
                                        .Where(i => i != null && CmdCircuitarAmbiente.ItemEhIluminacao(i))
                                        .Select(i => CmdCircuitarAmbiente.BelravelSanitizarIdComando(i.IdComando))
                                        .Where(id => !string.IsNullOrWhiteSpace(id))
                                        .Distinct(StringComparer.OrdinalIgnoreCase)
                                        .ToList();
                                    // The sanitized IDs of the group's lighting items are
                                    // deduplicated case-insensitively, keeping the first one seen.
                                    // If sanitizing yields "A", "a" and "B", the result is "A, B";
                                    // with none, IdComando becomes an empty string.
                                    g.IdComando = string.Join(", ", idsCmd.ToArray());
                                }
                            }
                        }

                        // The board is cleared when recalculating and otherwise left as is; a
                        // blank board is only normalized to an empty string.
                        if (recalcularTudo || string.IsNullOrWhiteSpace(g.Qdc))
                            g.Qdc = string.Empty;
                    }

                    // Circuits must be suggested and conflicts corrected before command IDs are
                    // reorganized. The reorganization receives the caller's original set, not the
                    // per-room copy used above.
                    AplicarSugestaoCircuitosPorCorrenteRapida(grupos, recalcularTudo);
                    CorrigirConflitosCircuitacaoRapida(grupos);
                    ReorganizarIdsComandoPorCircuitoRapido(grupos, idsComandoOcupadosNoQdc, idsComandoOcupadosPorQdcECircuitoV58);
                }
                catch { }
            }

            /// <summary>
            /// True when the item's normalized category, family type, description or circuit
            /// function mentions a parallel, intermediate, three-way or four-way switch. Such
            /// commands may share one letter within a lighting circuit. Null input or an exception
            /// gives false.
            /// </summary>
            private static bool BelravelComandoPermiteIdCompartilhadoRapido(CircuitarDispositivoItem item)
            {
                try
                {
                    if (item == null) return false;
                    string texto = CmdCircuitarAmbiente.Normalizar(
                        (item.Categoria ?? string.Empty) + " " +
                        (item.FamiliaTipo ?? string.Empty) + " " +
                        (item.Descricao ?? string.Empty) + " " +
                        (item.FuncaoCircuito ?? string.Empty));

                    // Paralelo/Intermediário/Three-way/Four-way podem compartilhar a mesma letra
                    // quando forem comandos de loop/ramal do mesmo circuito de iluminação.
                    return texto.Contains("paralel") ||
                           texto.Contains("intermedi") ||
                           texto.Contains("three way") || texto.Contains("three-way") || texto.Contains("3 way") || texto.Contains("3-way") ||
                           texto.Contains("four way") || texto.Contains("four-way") || texto.Contains("4 way") || texto.Contains("4-way");
                }
                catch { return false; }
            }

            /// <summary>
            /// Returns the element that physically holds the command: the principal element id when
            /// the item came in as a subcomponent, otherwise its own id. Returns -1 for a null
            /// item.
            /// </summary>
            private static int BelravelHostFisicoComandoRapido(CircuitarDispositivoItem item)
            {
                if (item == null) return -1;

                // Se veio como subcomponente/módulo, o host físico é o elemento principal.
                if (item.ElementoPrincipalIdInt > 0)
                    return item.ElementoPrincipalIdInt;

                return item.ElementIdInt;
            }
        }
    }
}
