/*
 * Two nested windows of the circuiting command are extended here: the load review window, and the
 * room circuiting window's quick-mode helpers and caches. The load review window can select and
 * zoom to the chosen grid row. It also validates the edited rows before writing them back to the
 * document and closing. The circuiting window builds its power-system list and element-to-circuit
 * map lazily, keeps them until BelravelRapidoLimparCachesAbertura resets them, and offers static
 * helpers that read command ids, circuit numbers and QDC names from parameters by exact name. Most
 * failures are swallowed and turned into empty results rather than raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Newtonsoft.Json;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class RevisarCargasWindow : Window
        {
            /// <summary>
            /// Choices for a TUE row's specific use. Choosing "Outros" still leaves the row pending
            /// in SalvarContinuar's check, so the user must pick a concrete entry.
            /// </summary>
            private static readonly string[] TIPOS_TUE = new[] { "Ar-condicionado", "Chuveiro", "Torneira elétrica", "Forno elétrico", "Cooktop", "Micro-ondas", "Máquina de lavar", "Secadora", "Lava-louças", "Bomba", "Motor", "Aquecedor", "Geladeira", "Freezer", "Outros" };

            /// <summary>
            /// Selects the grid's current row in the model and zooms to it. It does nothing when no
            /// CircuitarDispositivoItem is selected or no element can be resolved.
            /// </summary>
            private void LocalizarSelecionado()
            {
                try
                {
                    var item = _grid.SelectedItem as CircuitarDispositivoItem;
                    if (item == null) return;
                    // Prefers the row's own element id and uses the main element id only when the
                    // own id is not positive. For example, ElementIdInt 0 and
                    // ElementoPrincipalIdInt 4521 target 4521.
                    int alvoId = item.ElementIdInt > 0 ? item.ElementIdInt : item.ElementoPrincipalIdInt;
                    Element element = _doc.GetElement(CmdCircuitarAmbiente.CriarElementIdCompat(alvoId));
                    // If the preferred id no longer resolves, for example because the element was
                    // deleted, it retries with the main element before giving up.
                    if (element == null && item.ElementoPrincipalIdInt > 0) element = _doc.GetElement(CmdCircuitarAmbiente.CriarElementIdCompat(item.ElementoPrincipalIdInt));
                    if (element == null) return;
                    // Replaces the whole current selection with this one element, so the user sees
                    // exactly the row they chose highlighted.
                    _uidoc.Selection.SetElementIds(new List<ElementId> { element.Id });
                    CmdCircuitarAmbiente.ZoomElementoNaVistaComMargem(_uidoc, _doc, element.Id, 900.0);
                    // Any failure in the lookup, selection or zoom is swallowed, leaving the
                    // window open and unchanged.
                    _uidoc.RefreshActiveView();
                }
                catch { }
            }

            /// <summary>
            /// Validates all rows and, only if none are pending, writes them to the document and
            /// closes with Confirmado set. Otherwise the reason is shown in the status text and the
            /// window stays open.
            /// </summary>
            private void SalvarContinuar()
            {
                try
                {
                    // Commits the cell editor and then the row, so a value still being typed
                    // reaches the bound item before validation reads it.
                    _grid.CommitEdit(DataGridEditingUnit.Cell, true);
                    _grid.CommitEdit(DataGridEditingUnit.Row, true);
                    // A row is pending if it is null, has negative power, or is classified TUE
                    // with a blank type or a generic type ("Outro TUE", "Outros", "TUG").
                    // Comparisons ignore case. Zero power passes, and a TUE row with type
                    // "Chuveiro" passes.
                    var pendentes = _itens.Where(i => i == null || i.PotenciaVa < 0 || (string.Equals(i.ClassificacaoCargaBelravel, "TUE", StringComparison.OrdinalIgnoreCase) &&
                        (string.IsNullOrWhiteSpace(i.TipoCargaBelravel) || string.Equals(i.TipoCargaBelravel, "Outro TUE", StringComparison.OrdinalIgnoreCase) || string.Equals(i.TipoCargaBelravel, "Outros", StringComparison.OrdinalIgnoreCase) || string.Equals(i.TipoCargaBelravel, "TUG", StringComparison.OrdinalIgnoreCase)))).ToList();
                    if (pendentes.Count > 0) { _status.Text = pendentes.Count + " TUE(s) ainda precisam de um Uso específico válido."; return; }
                    // Items are written first and their load types persisted second. If either
                    // throws, Confirmado stays false and the exception message is shown instead of
                    // closing.
                    CmdCircuitarAmbiente.GravarItensRevisaoCarga(_doc, _itens);
                    CmdCircuitarAmbiente.SalvarTiposCargaRevisaoPersistidos(_doc, _itens);
                    Confirmado = true;
                    Close();
                }
                catch (Exception ex) { _status.Text = "Não foi possível salvar: " + ex.Message; }
            }
        }


        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Fields below are set once elsewhere in this partial class. The quick-mode cache
            /// fields further down stay null until first use or after a reset.
            /// </summary>
            private readonly DataGrid _grid;
            private readonly TextBox _txtQdc;
            private readonly ComboBox _comboUso;
            private readonly ComboBox _comboFiltroAmbiente;
            private readonly ComboBox _comboFiltroCategoria;
            private readonly ICollectionView _viewItens;
            private readonly TextBox _txtCircuito;
            private readonly TextBox _txtTensao;
            private readonly TextBox _txtPotencia;
            private readonly TextBox _txtFase;
            private readonly TextBox _txtDescricao;
            private readonly TextBox _txtIdComando;
            private readonly CheckBox _chkAplicarSelecionados;
            private readonly CheckBox _chkCriarCircuitoNativoIluminacao;
            private readonly CheckBox _chkCriarCircuitoNativoTomadasTeste;
            private readonly TextBlock _txtAvisoJanela;
            private readonly UIDocument _uidoc;
            private readonly Document _doc;
            private readonly Element _qdcSelecionado;
            /// <summary>
            /// Called with the item list, two flags and the planned reservations, and returns a
            /// bool. Its body is supplied by whoever builds the window.
            /// </summary>
            private readonly Func<List<CircuitarDispositivoItem>, bool, bool, List<CmdCircuitarAmbiente.BelravelReservaCircuito>, bool> _aplicarCallback;
            private HashSet<int> _idsFiltroEspecialAtivo;
            private bool _fechamentoLiberado;
            private bool _aplicacaoConcluida;
            private List<CmdCircuitarAmbiente.BelravelReservaCircuito> _reservasPlanejadas;
            private readonly CmdCircuitarAmbiente.BelravelAssociacaoMultiteclaExternalEventHandler _associacaoMultiteclaHandler;
            private readonly Autodesk.Revit.UI.ExternalEvent _associacaoMultiteclaExternalEvent;
            private bool _associacaoMultiteclaEmAndamento;
            /// <summary>
            /// Lazy cache of the power systems that match the selected QDC, filled by
            /// ObterSistemasPotenciaQdcRapidoCache.
            /// </summary>
            private List<ElectricalSystem> _belravelRapidoSistemasQdcCache;
            /// <summary>
            /// Lazy map from element id to circuit number, filled by
            /// ObterCircuitoPorElementoQdcRapidoCache from the system cache above.
            /// </summary>
            private Dictionary<int, string> _belravelRapidoCircuitoPorElementoCache;
            private List<Element> _belravelRapidoElementosComandoCache;
            /// <summary>
            /// Each Base cache below is paired with a Chave string.
            /// BelravelRapidoLimparCachesAbertura clears a cache and its string together.
            /// </summary>
            private HashSet<string> _belravelRapidoIdsComandoOcupadosBaseCache;
            private string _belravelRapidoIdsComandoOcupadosChaveCache;
            private Dictionary<string, HashSet<string>> _belravelRapidoIdsComandoPorCircuitoBaseCache;
            private string _belravelRapidoIdsComandoPorCircuitoChaveCache;
            private List<CircuitarGrupoRapido> _belravelRapidoGruposExistentesBaseCache;
            private string _belravelRapidoGruposExistentesChaveCache;
            private HashSet<int> _belravelRapidoCircuitosOcupadosBaseCache;
            private string _belravelRapidoCircuitosOcupadosChaveCache;

            /// <summary>
            /// Drops every quick-mode cache so the next request rereads the document. It must run
            /// whenever the model or the QDC filter may have changed, or stale systems and circuit
            /// numbers are reused.
            /// </summary>
            private void BelravelRapidoLimparCachesAbertura()
            {
                _belravelRapidoSistemasQdcCache = null;
                _belravelRapidoCircuitoPorElementoCache = null;
                _belravelRapidoElementosComandoCache = null;
                _belravelRapidoIdsComandoOcupadosBaseCache = null;
                _belravelRapidoIdsComandoOcupadosChaveCache = null;
                _belravelRapidoIdsComandoPorCircuitoBaseCache = null;
                _belravelRapidoIdsComandoPorCircuitoChaveCache = null;
                _belravelRapidoGruposExistentesBaseCache = null;
                _belravelRapidoGruposExistentesChaveCache = null;
                _belravelRapidoCircuitosOcupadosBaseCache = null;
                _belravelRapidoCircuitosOcupadosChaveCache = null;
            }

            /// <summary>
            /// Builds an order-independent key for a set of groups. It takes every positive own and
            /// main element id from all items, removes duplicates, sorts them ascending and joins
            /// them with commas. Items (12, main 5) and (5, main 0) give "5,12" whatever the group
            /// order. Null or empty input, or any exception, gives an empty string.
            /// </summary>
            private static string BelravelRapidoChaveSelecao(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0) return string.Empty;
                    HashSet<int> ids = new HashSet<int>();
                    foreach (CircuitarGrupoRapido g in grupos)
                    {
                        if (g == null || g.Itens == null) continue;
                        foreach (CircuitarDispositivoItem it in g.Itens)
                        {
                            if (it == null) continue;
                            if (it.ElementIdInt > 0) ids.Add(it.ElementIdInt);
                            if (it.ElementoPrincipalIdInt > 0) ids.Add(it.ElementoPrincipalIdInt);
                        }
                    }
                    return string.Join(",", ids.OrderBy(x => x).Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray());
                }
                catch { return string.Empty; }
            }

            /// <summary>
            /// Deep-copies a command-id map into a case-insensitive dictionary whose sets are also
            /// new and case-insensitive, so changes to the copy never touch the source.
            /// </summary>
            private static Dictionary<string, HashSet<string>> BelravelRapidoClonarMapaIdsComando(Dictionary<string, HashSet<string>> origem)
            {
                Dictionary<string, HashSet<string>> destino = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    if (origem == null) return destino;
                    foreach (KeyValuePair<string, HashSet<string>> kv in origem)
                    {
                        // A null set becomes an empty set. If the source compares
                        // case-sensitively, keys that differ only by case merge here and the last
                        // one enumerated wins.
                        destino[kv.Key] = kv.Value != null ? new HashSet<string>(kv.Value, StringComparer.OrdinalIgnoreCase) : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    }
                }
                catch { }
                return destino;
            }

            /// <summary>
            /// Copies a group's scalar fields and gives it a new Itens list. The list holds the
            /// same CircuitarDispositivoItem objects, so editing an item is still visible through
            /// the original group. A null Itens becomes an empty list.
            /// </summary>
            private static CircuitarGrupoRapido BelravelRapidoClonarGrupoExistente(CircuitarGrupoRapido g)
            {
                if (g == null) return null;
                return new CircuitarGrupoRapido
                {
                    NivelIdInt = g.NivelIdInt,
                    Ambiente = g.Ambiente,
                    Grupo = g.Grupo,
                    Tipo = g.Tipo,
                    Qtd = g.Qtd,
                    Uso = g.Uso,
                    PotenciaVa = g.PotenciaVa,
                    Tensao = g.Tensao,
                    Fase = g.Fase,
                    Circuito = g.Circuito,
                    Qdc = g.Qdc,
                    Descricao = g.Descricao,
                    IdComando = g.IdComando,
                    Itens = g.Itens != null ? new List<CircuitarDispositivoItem>(g.Itens) : new List<CircuitarDispositivoItem>()
                };
            }

            /// <summary>
            /// Clones each group in order and drops null entries. If an exception occurs, the
            /// groups copied so far are returned.
            /// </summary>
            private static List<CircuitarGrupoRapido> BelravelRapidoClonarGruposExistentes(List<CircuitarGrupoRapido> origem)
            {
                List<CircuitarGrupoRapido> destino = new List<CircuitarGrupoRapido>();
                try
                {
                    if (origem == null) return destino;
                    foreach (CircuitarGrupoRapido g in origem)
                    {
                        CircuitarGrupoRapido c = BelravelRapidoClonarGrupoExistente(g);
                        if (c != null) destino.Add(c);
                    }
                }
                catch { }
                return destino;
            }

            /// <summary>
            /// Returns the first non-blank value among the given parameter names, tried in array
            /// order with exact-name LookupParameter. String storage uses AsString, then the
            /// display string. Integers fall back to the raw number. Doubles fall back to "0.##"
            /// invariant formatting, so 3.14159 gives "3.14". A name that yields nothing moves on
            /// to the next name, and if none do the result is an empty string.
            /// </summary>
            private static string BelravelRapidoLerParametroTextoExato(Element e, string[] nomes)
            {
                try
                {
                    if (e == null || nomes == null) return string.Empty;
                    foreach (string nome in nomes)
                    {
                        if (string.IsNullOrWhiteSpace(nome)) continue;
                        Parameter p = null;
                        try { p = e.LookupParameter(nome); } catch { p = null; }
                        if (p == null || !p.HasValue) continue;
                        if (p.StorageType == StorageType.String)
                        {
                            string sv = p.AsString();
                            if (!string.IsNullOrWhiteSpace(sv)) return sv.Trim();
                        }
                        string vs = null;
                        try { vs = p.AsValueString(); } catch { vs = null; }
                        if (!string.IsNullOrWhiteSpace(vs)) return vs.Trim();
                        // Reached only when the display string is blank. An ElementId or an empty
                        // string parameter produces nothing here, and the loop tries the next
                        // name.
                        if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                        if (p.StorageType == StorageType.Double) return p.AsDouble().ToString("0.##", CultureInfo.InvariantCulture);
                    }
                }
                catch { }
                return string.Empty;
            }

            /// <summary>
            /// Looks for a command id in a fixed order: the instance, then its type, then its
            /// SuperComponent, then each of its sub-components. Each candidate passes through
            /// BelravelSanitizarIdComando, and the first non-blank sanitized value wins. Exceptions
            /// and a null element give an empty string.
            /// </summary>
            private static string BelravelRapidoLerIdComandoExato(Element e)
            {
                try
                {
                    if (e == null) return string.Empty;
                    string id = CmdCircuitarAmbiente.BelravelSanitizarIdComando(BelravelRapidoLerParametroTextoExato(e, CmdCircuitarAmbiente.NomesParametroIdComando()));
                    if (!string.IsNullOrWhiteSpace(id)) return id;

                    ElementId tid = ElementId.InvalidElementId;
                    try { tid = e.GetTypeId(); } catch { tid = ElementId.InvalidElementId; }
                    if (tid != null && tid != ElementId.InvalidElementId && e.Document != null)
                    {
                        Element typeEl = null;
                        try { typeEl = e.Document.GetElement(tid); } catch { typeEl = null; }
                        id = CmdCircuitarAmbiente.BelravelSanitizarIdComando(BelravelRapidoLerParametroTextoExato(typeEl, CmdCircuitarAmbiente.NomesParametroIdComando()));
                        if (!string.IsNullOrWhiteSpace(id)) return id;
                    }

                    FamilyInstance fi = e as FamilyInstance;
                    if (fi != null)
                    {
                        FamilyInstance super = null;
                        try { super = fi.SuperComponent as FamilyInstance; } catch { super = null; }
                        if (super != null)
                        {
                            id = CmdCircuitarAmbiente.BelravelSanitizarIdComando(BelravelRapidoLerParametroTextoExato(super, CmdCircuitarAmbiente.NomesParametroIdComando()));
                            if (!string.IsNullOrWhiteSpace(id)) return id;
                        }
                        // Sub-components are visited in the order GetSubComponentIds returns them,
                        // so with several nested parts the first one carrying an id decides.
                        ICollection<ElementId> subIds = null;
                        try { subIds = fi.GetSubComponentIds(); } catch { subIds = null; }
                        if (subIds != null && e.Document != null)
                        {
                            foreach (ElementId sid in subIds)
                            {
                                Element sub = null;
                                try { sub = e.Document.GetElement(sid); } catch { sub = null; }
                                id = CmdCircuitarAmbiente.BelravelSanitizarIdComando(BelravelRapidoLerParametroTextoExato(sub, CmdCircuitarAmbiente.NomesParametroIdComando()));
                                if (!string.IsNullOrWhiteSpace(id)) return id;
                            }
                        }
                    }
                }
                catch { }
                return string.Empty;
            }

            /// <summary>
            /// Reads the circuit number from the element, and only if that is blank from its
            /// SuperComponent. Unlike the command-id lookup, neither the type nor the
            /// sub-components are consulted. Prefixed names come before generic ones, so
            /// "Interruptor_Circuito" beats "Circuito" on the same element.
            /// </summary>
            private static string BelravelRapidoLerCircuitoExato(Element e)
            {
                string[] nomes = new[] { "Interruptor_Número do Circuito", "Interruptor_Numero do Circuito", "Interruptor_Circuito", "Interruptor_Circuit Number", "Interruptor_Circuit", "Luminaria_Número do Circuito", "Luminaria_Numero do Circuito", "Luminária_Número do Circuito", "Luminária_Numero do Circuito", "Luminaria_Circuito", "Luminária_Circuito", "Luminaria_Circuit Number", "Luminária_Circuit Number", "Luminaria_Circuit", "Luminária_Circuit", "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito", "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number" };
                string circuito = BelravelRapidoLerParametroTextoExato(e, nomes);
                if (!string.IsNullOrWhiteSpace(circuito)) return circuito.Trim();

                FamilyInstance fi = e as FamilyInstance;
                FamilyInstance super = null;
                try { super = fi != null ? fi.SuperComponent as FamilyInstance : null; } catch { super = null; }
                circuito = BelravelRapidoLerParametroTextoExato(super, nomes);
                // A null or non-family element has no SuperComponent, so the second read returns
                // an empty string.
                return circuito == null ? string.Empty : circuito.Trim();
            }

            /// <summary>
            /// Same order as the circuit lookup; any found name is normalized by
            /// BelravelV59LimparNomeQdc before it is returned.
            /// </summary>
            private static string BelravelRapidoLerQdcExato(Element e)
            {
                string[] nomes = new[] { "Interruptor_QDC", "Interruptor_Quadro", "Interruptor_Painel", "Interruptor_Panel", "Luminaria_QDC", "Luminária_QDC", "Luminaria_Quadro", "Luminária_Quadro", "Luminaria_Painel", "Luminária_Painel", "Luminaria_Panel", "Luminária_Panel", "BELRAVEL_QDC", "V8_QDC", "QDC", "Quadro", "Quadro de Distribuição", "Quadro de Distribuicao", "Painel", "Panel", "Panel Name", "Distribution Board", "Board", "Source Panel" };
                string qdc = BelravelRapidoLerParametroTextoExato(e, nomes);
                if (!string.IsNullOrWhiteSpace(qdc)) return BelravelV59LimparNomeQdc(qdc);

                FamilyInstance fi = e as FamilyInstance;
                FamilyInstance super = null;
                try { super = fi != null ? fi.SuperComponent as FamilyInstance : null; } catch { super = null; }
                qdc = BelravelRapidoLerParametroTextoExato(super, nomes);
                // A blank result is returned as an empty string, so BelravelV59LimparNomeQdc only
                // ever receives a non-blank name.
                if (string.IsNullOrWhiteSpace(qdc)) return string.Empty;
                return BelravelV59LimparNomeQdc(qdc);
            }

            /// <summary>
            /// Collects, once per cache lifetime, the electrical systems that
            /// SistemaEhCircuitoDePotencia and SistemaPertenceAoPainel accept for the current QDC.
            /// </summary>
            private List<ElectricalSystem> ObterSistemasPotenciaQdcRapidoCache()
            {
                if (_belravelRapidoSistemasQdcCache != null) return _belravelRapidoSistemasQdcCache;
                // The empty list is stored before it is filled. A failure therefore leaves a
                // partial or empty list cached, and it is not retried until the caches are
                // cleared.
                _belravelRapidoSistemasQdcCache = new List<ElectricalSystem>();
                try
                {
                    if (_doc == null) return _belravelRapidoSistemasQdcCache;
                    string qdcFiltro = string.Empty;
                    // The QDC filter is read from the text box when it has text, otherwise from
                    // the selected QDC element's name. It is captured only on the first call, so
                    // later edits to the box take effect only after
                    // BelravelRapidoLimparCachesAbertura.
                    try { qdcFiltro = _txtQdc != null ? (_txtQdc.Text ?? string.Empty) : string.Empty; } catch { qdcFiltro = string.Empty; }
                    if (string.IsNullOrWhiteSpace(qdcFiltro) && _qdcSelecionado != null) qdcFiltro = CmdCircuitarAmbiente.ObterNomeElemento(_qdcSelecionado);

                    List<ElectricalSystem> sistemas = new FilteredElementCollector(_doc)
                        .OfClass(typeof(ElectricalSystem))
                        .Cast<ElectricalSystem>()
                        .Where(s => s != null).ToList();

                    foreach (ElectricalSystem sistema in sistemas)
                    {
                        try
                        {
                            // Each system is checked on its own, so one that throws is skipped
                            // without losing the others.
                            if (!CmdCircuitarAmbiente.SistemaEhCircuitoDePotencia(sistema)) continue;
                            if (!CmdCircuitarAmbiente.SistemaPertenceAoPainel(sistema, _qdcSelecionado as FamilyInstance, qdcFiltro)) continue;
                            _belravelRapidoSistemasQdcCache.Add(sistema);
                        }
                        catch { }
                    }
                }
                catch { }
                return _belravelRapidoSistemasQdcCache;
            }

            /// <summary>
            /// Maps each element id served by the cached QDC power systems to that system's circuit
            /// number. It is built once and reuses ObterSistemasPotenciaQdcRapidoCache.
            /// </summary>
            private Dictionary<int, string> ObterCircuitoPorElementoQdcRapidoCache()
            {
                if (_belravelRapidoCircuitoPorElementoCache != null) return _belravelRapidoCircuitoPorElementoCache;
                _belravelRapidoCircuitoPorElementoCache = new Dictionary<int, string>();
                try
                {
                    foreach (ElectricalSystem sistema in ObterSistemasPotenciaQdcRapidoCache())
                    {
                        try
                        {
                            string circuito = CmdCircuitarAmbiente.LerParametroTexto(sistema, new[] { "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number" });
                            // Systems without a readable circuit number contribute no entries, so
                            // their elements stay absent from the map.
                            if (string.IsNullOrWhiteSpace(circuito)) continue;
                            HashSet<int> ids = CmdCircuitarAmbiente.ObterIdsElementosDoSistema(sistema);
                            if (ids == null) continue;
                            foreach (int id in ids)
                            {
                                if (id <= 0) continue;
                                // When an element belongs to several systems, the first system in
                                // collector order keeps the entry and later ones are ignored.
                                if (!_belravelRapidoCircuitoPorElementoCache.ContainsKey(id)) _belravelRapidoCircuitoPorElementoCache[id] = circuito;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
                return _belravelRapidoCircuitoPorElementoCache;
            }
            public ObservableCollection<CircuitarDispositivoItem> Itens { get; private set; }
            public bool CriarCircuitoNativoIluminacao { get { return true; } }
            public bool CriarCircuitoNativoTomadasTeste { get { return true; } }

            // Atualiza a coluna Nº somente na grade da janela.
            private void AtualizarNumeracaoDasLinhas()
            {
                try
                {
                    // Numbering starts at 1 in collection order. A null item is skipped but still
                    // uses up its number, so [a, null, b] numbers a as 1 and b as 3.
                    if (Itens == null) return;
                    int linha = 1;
                    foreach (CircuitarDispositivoItem item in Itens)
                    {
                        try { if (item != null) item.Linha = linha; } catch { }
                        linha++;
                    }
                }
                catch { }
            }
        }
    }
}
