using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using WpfWindow = System.Windows.Window;
using WpfThickness = System.Windows.Thickness;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdFiacao : IExternalCommand
    {
        private bool _belravelV311MapaAlimentadoresPreparado = false;
        private const bool BELRAVEL_V306_TRACE_DETALHADO = false;
        private Document _belravelV283DiagDoc = null;
        private GraphBuildResult _belravelV283DiagGraph = null;
        private Stopwatch _belravelV272Total;
        private bool _belravelV277IndiceTerminaisPreparado = false;
        private Transaction _belravelV271TransacaoVisualLote = null;
        /// <summary>
        /// Set by BelravelProgressStart on the window's own thread and read from the calling thread
        /// by BelravelProgressUpdate and BelravelProgressClose; both fields go back to null on
        /// close, and a null window is how Update knows there is nothing to draw on.
        /// </summary>
        private BelravelProgressWindow _belravelProgressWindow = null;
        private Thread _belravelProgressThread = null;
        private bool _belravelV195DiagFiltroQdcHeaderPendente = false;
        private int _belravelV352ParametrosEncontrados = 0;
        private int _belravelV333ParametrosCriados = 0;
        private int _belravelV331ParametrosCandidatos = 0;
        private int _belravelV331ParametrosReinsertidos = 0;
        private int _belravelV331ParametrosFallback = 0;
        private int _belravelV331ParametrosNoTray = 0;
        private int _belravelV331ParametrosComValorNoTray = 0;

        /// <summary>
        /// Quotes one value as a CSV field: inner quotes are doubled, CR becomes a space and LF
        /// becomes " | ", so each record stays on one physical line. For example, a"b followed by
        /// CR LF and c becomes "a""b  | c". A null value comes out as an empty quoted field.
        /// </summary>
        private static string BelravelV359Campo(object obj)
        {
            string s = Convert.ToString(obj, CultureInfo.InvariantCulture) ?? string.Empty;
            return "\"" + s.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " | ") + "\"";
        }

        /// <summary>
        /// Fields are joined with ';'. Passing new UTF8Encoding(true) to AppendAllText writes a BOM
        /// only when the file is created, and BelravelV359Iniciar already creates it. I/O errors
        /// are swallowed, so diagnostics never stop the command.
        /// </summary>
        private void BelravelV359Linha(params object[] campos)
        {
            // An empty path means BelravelV359Iniciar either found the diagnostic switch off or
            // failed to create the file, so every write becomes a no-op.
            if (string.IsNullOrWhiteSpace(_belravelV359Arquivo)) return;
            try
            {
                File.AppendAllText(_belravelV359Arquivo, string.Join(";", campos.Select(BelravelV359Campo)) + "\r\n", new UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Starts a fresh CSV under My Documents and writes a header with seven columns. These
        /// match the seven fields that BelravelV359Grafo and BelravelV359Resumos pass to each row.
        /// </summary>
        private void BelravelV359Iniciar()
        {
            // The path is cleared before anything else, so a disabled or failed start never
            // appends to an earlier file.
            _belravelV359Arquivo = string.Empty;
            // When the switch is off, the path stays empty and BelravelV359Grafo,
            // BelravelV359Resumos and BelravelV359Linha all return at once.
            if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO) return;
            try
            {
                string pasta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    "BELRAVEL Electric Tools",
                    "Diagnosticos",
                    "Fiacao");
                Directory.CreateDirectory(pasta);
                // The timestamp goes down to milliseconds in the yyyyMMdd_HHmmss_fff format, so
                // each start gets its own file and the names sort by creation time.
                _belravelV359Arquivo = Path.Combine(
                    pasta,
                    "BELRAVEL_V359_Grafo_5266145_6675917_" +
                    DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".csv");
                // WriteAllText creates or overwrites the file and puts the BOM before the header,
                // which is why appended rows never add another.
                File.WriteAllText(
                    _belravelV359Arquivo,
                    "Etapa;ElementoId;Tipo;Info;Detalhes;Parametros;Storage\r\n",
                    new UTF8Encoding(true));
            }
            catch { _belravelV359Arquivo = string.Empty; }
        }

        /// <summary>
        /// Dumps the graph around each id in _belravelV359Ids. For each one it writes the element
        /// row with its node keys, then up to 60 adjacency edges per node, then the matching
        /// terminals. Nothing is written unless a CSV was started and both the document and graph
        /// exist.
        /// </summary>
        private void BelravelV359Grafo(Document doc, GraphBuildResult grafo)
        {
            if (grafo == null || doc == null || string.IsNullOrEmpty(_belravelV359Arquivo)) return;
            foreach (long id in _belravelV359Ids)
            {
                try
                {
                    // Non-positive ids become InvalidElementId, so GetElement yields no element
                    // and the row is recorded as ERRO instead of throwing.
                    Element elem = doc.GetElement(BelravelElementId(id));
                    if (elem == null)
                    {
                        BelravelV359Linha("GRAFO", id, "ERRO", "Elemento inexistente", "", "", "");
                        continue;
                    }
                    List<string> chaves;
                    // TryGetValue leaves chaves null for an element with no graph nodes. The next
                    // line swaps in an empty list so the Join, the edge loop and the Contains
                    // check below still work.
                    grafo.ElementNodes.TryGetValue(id, out chaves);
                    chaves = chaves ?? new List<string>();
                    BelravelV359Linha("GRAFO", id, "ELEMENTO", SafeCategory(elem) + " | " + SafeName(elem),
                        "RunCarrier=" + IsRunCarrier(elem) + " | ContemNoGrafo=" + grafo.Elements.ContainsKey(id) + " | Nos=" + string.Join(",", chaves),
                        BelravelV316ParametrosRelevantes(elem), BelravelV316StorageRaw(elem));
                    foreach (string key in chaves)
                    {
                        List<AdjEdge> edges;
                        grafo.Adjacency.TryGetValue(key, out edges);
                        // Take(60) caps the edges per node, so one heavily connected node cannot
                        // flood the file.
                        foreach (AdjEdge edge in (edges ?? new List<AdjEdge>()).Take(60))
                        {
                            Element other;
                            // An edge whose owner is not in grafo.Elements is still written,
                            // labelled "sem owner".
                            grafo.Elements.TryGetValue(edge.OwnerElementId, out other);
                            BelravelV359Linha("GRAFO", id, "ARESTA", key + " -> " + edge.ToNode,
                                "Owner=" + edge.OwnerElementId + " | " + (other != null ? SafeCategory(other) + " | " + SafeName(other) : "sem owner"),
                                "", "");
                        }
                    }
                    // The terminal filter does not depend on id, so the same terminals are listed
                    // under every inspected element. Only NoCompartilhado changes: it is true when
                    // one of the terminal's node keys is also a node key of this element.
                    foreach (TerminalAttachment term in grafo.Terminals.Where(t => t != null &&
                        (t.BaseCircuit == "7" || t.BaseCircuit == "8" || (t.Label ?? "").StartsWith("8", StringComparison.OrdinalIgnoreCase))))
                    {
                        bool daRaiz = term.NodeKeys != null && term.NodeKeys.Any(n => chaves.Contains(n));
                        BelravelV359Linha("GRAFO", id, "TERMINAL", term.TerminalId + " | " + term.Label + " | " + term.DeviceName,
                            "Circuito=" + term.BaseCircuit + " | Comando=" + term.CommandSuffix + " | Painel=" + term.PanelElementId + " | NoCompartilhado=" + daRaiz + " | Nos=" + string.Join(",", term.NodeKeys ?? new List<string>()),
                            "", "");
                    }
                }
                catch (Exception ex) { BelravelV359Linha("GRAFO", id, "EXCECAO", ex.Message, "", "", ""); }
            }
        }

        /// <summary>
        /// Writes the conductor summaries computed for one element at the stage named by etapa.
        /// Elements whose id is not in _belravelV359Ids are skipped.
        /// </summary>
        private void BelravelV359Resumos(Element elem, string etapa, List<ConductorSummary> resumos)
        {
            if (elem == null || string.IsNullOrEmpty(_belravelV359Arquivo)) return;
            long id;
            // Reads ElementId.Value through reflection. If the property is absent, the null result
            // falls back to -1. Any failure in the conversion ends the method without writing.
            try { id = Convert.ToInt64(elem.Id.GetType().GetProperty("Value")?.GetValue(elem.Id, null) ?? -1L, CultureInfo.InvariantCulture); }
            catch { return; }
            // Only ids listed in _belravelV359Ids are written, which keeps the CSV limited to the
            // elements under inspection.
            if (!_belravelV359Ids.Contains(id)) return;
            try
            {
                // A null or empty list still produces one RESUMO_VAZIO row, so missing summaries
                // stay visible; the loop below then writes nothing.
                if (resumos == null || resumos.Count == 0)
                    BelravelV359Linha(etapa, id, "RESUMO_VAZIO", "", "", BelravelV316ParametrosRelevantes(elem), BelravelV316StorageRaw(elem));
                foreach (ConductorSummary r in resumos ?? new List<ConductorSummary>())
                {
                    if (r == null) continue;
                    // For example, Hot=2, Neutral=1, Ground=1, Return=0 and Parallel=1 give "F=2
                    // N=1 PE=1 R=0 P=1 | Sec=" followed by CableSize and FasesExplicitas.
                    BelravelV359Linha(etapa, id, "RESUMO", r.DisplayLabel,
                        "F=" + r.Hot + " N=" + r.Neutral + " PE=" + r.Ground + " R=" + r.Return + " P=" + r.Parallel +
                        " | Sec=" + r.CableSize + " | Fases=" + r.FasesExplicitas,
                        BelravelV316ParametrosRelevantes(elem), BelravelV316StorageRaw(elem));
                }
            }
            catch { }
        }

        /// <summary>
        /// These tolerances are in feet, Revit's internal length unit: 0.25 ft is 76.2 mm and 2.0
        /// ft is 609.6 mm.
        /// </summary>
        private const double NODE_MERGE_TOL_FT = 0.25;
        private const double ATTACH_TOL_FT = 2.0;
        // V1.5: o motor passou a se chamar BELRAVEL_FiacaoAuto.
        // A fam?lia f?sica ? recriada do zero em Mixed Units para eliminar o conflito de formato .rvt/.rfa.
        private const string TARGET_FAMILY_NAME = "BELRAVEL_FiacaoAuto";
        private const string TARGET_FAMILY_FILE_NAME = "BELRAVEL_FiacaoAuto.rfa";
        private const string LEGACY_FAMILY_NAME = "FiacaoAuto";
        private const string TARGET_TYPE_SUFFIX_DEFAULT = "FNT (QDC)";
        // V2.0.2: ponta-tabela da leader ? um ?nico arrowhead triangular FIXO, cheio, compartilhado no projeto.
        // Mudan?a de visual: a ponta "princesa" antiga (Hexagonal Princess) mudou de c?lculo/comprimento a cada trecho,
        // e os cab?os do conector (Two Segment Connector) ficavam numa tipologia do projeto. Todo a??o (auto,
        // comando, apagar leader) passa a usar ESTA ponta: cria uma vez se n?o existir, e reutiliza ? nunca mais muda.
        private const string FIXED_ARROWHEAD_NAME = "Arrow Filled 15 Degree";
        /// <summary>
        /// Also in feet. For example, 0.8 ft is 243.84 mm and 0.35 ft is 106.68 mm.
        /// </summary>
        private const double STACK_STEP_X_FT = 0.8;
        private const double LEADER_ELBOW_OFFSET_FT = 0.5;
        private const double LEADER_DROP_FT = 0.0;
        private const double LEADER_END_PULLBACK_FT = 0.35;
        // Padr?o elogiado no comando manual: sa?da metade da largura do bloco + afastamento,
        // altura fixa acima do bloco. Largura padr?o de s?mbolos de fia??o: 200 mm * 1,8 = 360 mm.
        // V1.6: ajuste fino validado pelo usu?rio. Sem = 26 cm; com = 42 cm direita e 30 cm acima.
        private const double AUTO_SEM_LEADER_AO_LONGO_MM = 260.0;
        private const double AUTO_SEM_LEADER_AFASTAMENTO_PERP_MM = 0.0;
        private const double AUTO_SEM_LEADER_VERTICAL_SOBE_MM = 200.0;
        private const double AUTO_COM_LEADER_DIREITA_MM = 420.0;
        private const double AUTO_COM_LEADER_ACIMA_MM = 300.0;
        // Regra original aceita pelo usu?rio: lacre diagonal barra folgada, de 8 a 80 cm.
        // Lacre vertical usado para correntes pr?ximas/emendas: n?o pode ficar excessivamente curto.
        private const double AUTO_COMPRIMENTO_MINIMO_ELETRODUTO_MM = 800.0;
        private const double AUTO_DISTANCIA_MINIMA_DISPOSITIVO_MM = 180.0;
        private const double AUTO_COMPRIMENTO_MAXIMO_BLOQUEIO_DISPOSITIVO_MM = 2200.0;
        // V288: halos configur?veis em mil?metros.
        // Apagar espa?o tem toler?ncia uniforme de 30 cm por padr?o, como pedido pelo usu?rio.
        // Criar espa?o exige 30 cm em eletrodutos/perfuradoras e 9 cm em paredes/colunas/pilares.
        private const double APAGAR_ESPACO_TOLERANCIA_PAREDE_MM = 300.0;
        private const double CRIAR_ESPACO_TOLERANCIA_PAREDE_MM = 90.0;
        private const string BELRAVEL_FIACAO_QUANT_FIELD = "Dados";
        private const string BELRAVEL_FIACAO_QUANT_META = "SCEMETA";
        private const string BELRAVEL_FIACAO_QUANT_VERSAO = "2";
        private const string BELRAVEL_DIMENSIONAMENTO_FIELD = "DadosTipoCabo";
        private const string BELRAVEL_DIMENSIONAMENTO_META = "BELRAVEL_CABO_V1";
        private const string BELRAVEL_DIMENSIONAMENTO_SNAPSHOT_FIELD = "DadosDimensionamentoProjeto";
        private const string BELRAVEL_DIMENSIONAMENTO_SNAPSHOT_META = "BELRAVEL_DIM_PROJ_V2";

        /// <summary>
        /// Divides by 304.8, the exact number of millimetres in an international foot. For example,
        /// 420 mm becomes about 1.378 ft.
        /// </summary>
        private static double MmToFeet(double mm) { return mm / 304.8; }

        private static void BelravelDiagSemLeaderMove(string etapa, Document doc, View view,
            Element conduit, FamilyInstance fi, XYZ pontoDesejado, string label, string motivo)
        {
            // V1.5: debug detalhado desativado na vers?o limpa de distribui??o.
        }


        /// <summary>
        /// Rebuilds the per-document lookups. It replaces every cache dictionary with an empty one,
        /// collects all ElectricalSystem elements, indexes them by panel and base circuit, and
        /// gathers the FamilySymbols of TARGET_FAMILY_NAME. Calling it throws away whatever the
        /// caches held before, so nothing from another document or run is reused.
        /// </summary>
        private void BelravelV271PrepararCaches(Document doc)
        {
            _belravelV274SummariesDiretos = new Dictionary<long, List<ConductorSummary>>();
            _belravelV274SummariesDiretosCalculados = new HashSet<long>();
            // The OrdinalIgnoreCase comparers make keys that differ only in letter case land on
            // the same entry.
            _belravelV274SummaryPorTrechoLabel = new Dictionary<string, ConductorSummary>(System.StringComparer.OrdinalIgnoreCase);
            _belravelV274PontosConexao = new Dictionary<long, List<XYZ>>();
            _belravelV277TerminaisPorLabel = new Dictionary<string, List<TerminalAttachment>>(System.StringComparer.OrdinalIgnoreCase);
            _belravelV277CaminhoPainelPorTerminal = new Dictionary<TerminalAttachment, PathSearchResult>();
            // Clearing the flag forces the terminal index to be rebuilt against the new, empty
            // dictionaries.
            _belravelV277IndiceTerminaisPreparado = false;
            _belravelV278SecaoTabelaPorPainelCircuito = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            _belravelEscopoComandoSemCircuitoCache = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            _belravelPainelAlvoComandoCache = new Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
            _belravelParallelZoneMapCache = new Dictionary<string, BelravelParallelZoneMap>(System.StringComparer.OrdinalIgnoreCase);

            try
            {
                _belravelV271SistemasCache = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(x => x != null)
                    .ToList();
            }
            catch
            {
                // If collection fails, the cache is an empty list, so the indexing loop below runs
                // zero times instead of throwing.
                _belravelV271SistemasCache = new List<ElectricalSystem>();
            }

            _belravelV271CircuitoPorChave = new Dictionary<string, ElectricalSystem>(System.StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (ElectricalSystem es in _belravelV271SistemasCache)
                {
                    string circuit = SafeString(es.CircuitNumber);
                    // When CircuitNumber is blank, the circuit number is read from the first
                    // matching parameter name, in English or Portuguese.
                    if (string.IsNullOrWhiteSpace(circuit)) circuit = TryReadAnyParameter(es, new[] { "Circuit Number", "Número do Circuito", "Numero do Circuito", "Circuito" });
                    string circuitBase = NormalizeCircuitKey(ExtractBaseCircuit(circuit));

                    Element baseEquip = null;
                    try { baseEquip = es.BaseEquipment; } catch { }
                    // Systems without base equipment use "-1" as the panel id, so they all share
                    // keys of the form "-1|circuit".
                    string eidBase = baseEquip != null ? BelravelIdInt(baseEquip.Id).ToString(CultureInfo.InvariantCulture) : "-1";
                    string painelNome = baseEquip != null ? BelravelV265NormalizarTexto(SafeString(baseEquip.Name)) : "";

                    // Each system gets up to two keys: panel id with base circuit, such as
                    // "12345|3", and normalized panel name with base circuit. The first system to
                    // claim a key keeps it, and later duplicates are ignored. The name key is
                    // skipped when the name is blank, so a bare "|3" is never stored.
                    string porId = eidBase + "|" + circuitBase;
                    string porNome = painelNome + "|" + circuitBase;
                    if (!_belravelV271CircuitoPorChave.ContainsKey(porId)) _belravelV271CircuitoPorChave[porId] = es;
                    if (!string.IsNullOrWhiteSpace(painelNome) && !_belravelV271CircuitoPorChave.ContainsKey(porNome)) _belravelV271CircuitoPorChave[porNome] = es;
                }
            }
            catch { }

            try
            {
                // Only symbols whose family name matches TARGET_FAMILY_NAME through StringEquals
                // are kept, so other families never enter the symbol cache.
                _belravelV271SimbolosFiacaoCache = new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .Where(s => s != null && StringEquals(SafeString(s.FamilyName), TARGET_FAMILY_NAME))
                    .ToList();
            }
            catch
            {
                _belravelV271SimbolosFiacaoCache = new List<FamilySymbol>();
            }

            // The per-type symbol map starts empty here and is filled only when something adds to
            // it later.
            _belravelV271SimboloBasePorTipo = new Dictionary<string, FamilySymbol>(System.StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The key is just the normalized type name, so type names that normalize to the same text
        /// share one key.
        /// </summary>
        private string BelravelV271ChaveTipo(string typeName)
        {
            string baseKey = NormalizeTypeName(SafeString(typeName));
            return baseKey;
        }

        /// <summary>
        /// Adds a symbol unless one with the same integer id is already cached, so registering a
        /// symbol again keeps one entry. The list is created here if the caches were never
        /// prepared.
        /// </summary>
        private void BelravelV271RegistrarSimbolo(FamilySymbol symbol)
        {
            try
            {
                if (symbol == null) return;
                if (_belravelV271SimbolosFiacaoCache == null) _belravelV271SimbolosFiacaoCache = new List<FamilySymbol>();
                long sid = BelravelIdInt(symbol.Id);
                if (!_belravelV271SimbolosFiacaoCache.Any(x => x != null && BelravelIdInt(x.Id) == sid))
                    _belravelV271SimbolosFiacaoCache.Add(symbol);
            }
            catch { }
        }


        // V2.8.3E: telemetria removida do caminho de execu??o.
        // Mantido apenas como compat?vel vazio para n?o interromper c?digo legado.
        private void BelravelV272ResetarDiagnostico()
        {
        }

        private void BelravelV272SomarTempo(string etapa, long milissegundos, int quantidade = 0)
        {
        }

        private string BelravelV272GravarCsvDesempenho()
        {
            return string.Empty;
        }

        /// <summary>
        /// Closes any previous window, then starts a dedicated STA thread. That thread builds the
        /// WPF progress window and runs its own dispatcher loop, so the window keeps repainting
        /// while the calling thread is busy.
        /// </summary>
        private void BelravelProgressStart(string titulo, string etapa)
        {
            try
            {
                BelravelProgressClose();
                // The event is set once the window has been shown. If construction throws, the
                // catch sets it anyway, so the caller does not sit out the full timeout.
                ManualResetEvent pronto = new ManualResetEvent(false);
                _belravelProgressThread = new Thread(() =>
                {
                    try
                    {
                        BelravelProgressWindow jan = new BelravelProgressWindow(titulo);
                        _belravelProgressWindow = jan;
                        jan.Show();
                        pronto.Set();
                        // Dispatcher.Run blocks this thread pumping messages until
                        // BelravelProgressClose asks the dispatcher to shut down.
                        System.Windows.Threading.Dispatcher.Run();
                    }
                    catch { try { pronto.Set(); } catch { } }
                });
                // As a background thread it cannot keep the process alive. WPF windows also
                // require the STA apartment.
                _belravelProgressThread.IsBackground = true;
                _belravelProgressThread.SetApartmentState(ApartmentState.STA);
                _belravelProgressThread.Start();
                // After 800 ms the caller goes on whether or not the window is ready. Until the
                // field is set, BelravelProgressUpdate simply returns.
                try { pronto.WaitOne(800); } catch { }
                BelravelProgressUpdate(1, etapa, "Preparando...");
            }
            catch { _belravelProgressWindow = null; _belravelProgressThread = null; }
        }

        /// <summary>
        /// Clamps the percentage to 0..100, so 130 becomes 100 and -5 becomes 0, and turns null
        /// texts into empty strings before handing them to the window.
        /// </summary>
        private void BelravelProgressUpdate(int percentual, string etapa, string detalhe)
        {
            try
            {
                BelravelProgressWindow jan = _belravelProgressWindow;
                if (jan == null) return;
                if (percentual < 0) percentual = 0;
                if (percentual > 100) percentual = 100;
                jan.BelravelUpdate(percentual, etapa ?? "", detalhe ?? "");
            }
            catch { }
        }

        /// <summary>
        /// The fields are cleared before the window is closed, so a concurrent
        /// BelravelProgressUpdate sees null and returns instead of touching a closing window.
        /// </summary>
        private void BelravelProgressClose()
        {
            // The thread is captured before the fields are cleared, so it can still be joined at
            // the end.
            Thread dispatcherThread = null;
            try
            {
                BelravelProgressWindow win = _belravelProgressWindow;
                dispatcherThread = _belravelProgressThread;
                _belravelProgressWindow = null;
                _belravelProgressThread = null;
                if (win != null)
                {
                    try
                    {
                        // This runs on the window's own thread, where CurrentDispatcher is the
                        // window's dispatcher. Shutting it down ends Dispatcher.Run and lets the
                        // progress thread exit.
                        Action fechar = new Action(delegate
                        {
                            try { win.Close(); } catch { }
                            try { System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background); } catch { }
                        });
                        // Invoke marshals the close onto the window's thread when called from
                        // elsewhere; on that thread it runs directly.
                        if (win.Dispatcher != null && !win.Dispatcher.CheckAccess())
                            win.Dispatcher.Invoke(fechar);
                        else
                            fechar.Invoke();
                    }
                    catch { try { win.Close(); } catch { } }
                }
            }
            catch { _belravelProgressWindow = null; _belravelProgressThread = null; }
            try
            {
                // Waits up to 700 ms for the progress thread to finish. This is skipped when
                // running on that thread, because a thread cannot join itself.
                if (dispatcherThread != null && dispatcherThread.IsAlive && Thread.CurrentThread.ManagedThreadId != dispatcherThread.ManagedThreadId)
                    dispatcherThread.Join(700);
            }
            catch { }
        }
        /// <summary>
        /// Returns the id as an int by trying the Value property first and IntegerValue second,
        /// both through reflection. It gives -1 for null, InvalidElementId, or when neither works.
        /// A Value too large for an int makes Convert.ToInt32 throw, and the catch moves on to
        /// IntegerValue.
        /// </summary>
        private static int BelravelIdInt(ElementId id)
        {
            try
            {
                if (id == null || id == ElementId.InvalidElementId) return -1;
                try
                {
                    PropertyInfo p = typeof(ElementId).GetProperty("Value");
                    if (p != null)
                    {
                        object v = p.GetValue(id, null);
                        if (v != null) return Convert.ToInt32(v);
                    }
                }
                catch { }
                try
                {
                    PropertyInfo p = typeof(ElementId).GetProperty("IntegerValue");
                    if (p != null)
                    {
                        object v = p.GetValue(id, null);
                        if (v != null) return Convert.ToInt32(v);
                    }
                }
                catch { }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Builds an ElementId from a number, preferring a long constructor and falling back to an
        /// int one. Zero and negative values give InvalidElementId at once. A value beyond int
        /// range makes Convert.ToInt32 throw, which also ends in InvalidElementId.
        /// </summary>
        private static ElementId BelravelElementId(long value)
        {
            try
            {
                if (value <= 0) return ElementId.InvalidElementId;
                try
                {
                    ConstructorInfo ctor64 = typeof(ElementId).GetConstructor(new[] { typeof(long) });
                    if (ctor64 != null) return (ElementId)ctor64.Invoke(new object[] { value });
                }
                catch { }
                try
                {
                    ConstructorInfo ctor = typeof(ElementId).GetConstructor(new[] { typeof(int) });
                    if (ctor != null) return (ElementId)ctor.Invoke(new object[] { Convert.ToInt32(value) });
                }
                catch { }
            }
            catch { }
            return ElementId.InvalidElementId;
        }

    }
}
