/*
 * Reads tab-separated route records stored on cable trays and conduits, turns them into conductor
 * summaries, and writes wiring plus a visual tag for a picked conduit. It also works out which
 * parameter ranges of each cable tray a graph path covers. Route lines are parsed into route
 * objects and reduced to one per system, or per panel and circuit. Each route then becomes a
 * summary whose cable size is filled from a chain of fallbacks. Separately, path edges owned by
 * cable trays are projected onto the tray axis as 0–1 ranges, and a lighting fixture's anchor can
 * add a last stretch from the final node to the fixture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using DbElement = Autodesk.Revit.DB.Element;

namespace EvviLin.Commands
{
    public partial class CmdFiacao
    {
        /// <summary>
        /// Keeps only lines whose first tab field is TRAYREG and that have at least 12 fields.
        /// Fields 1–11 hold the system id, circuit, panel id, panel name, phase and ground
        /// sections, phase count, neutral and ground flags and parallels per phase. Fields 16–20
        /// may carry an optional root owner and root point.
        /// </summary>
        private List<BelravelV329TrayRoute> BelravelV329LerRotasEletrocalha(DbElement elemento)
        {
            var rotas = new List<BelravelV329TrayRoute>();
            try
            {
                foreach (var linha in BelravelV329LerLinhasRotaEletrocalha(elemento))
                {
                    var partes = linha.Split('\t');
                    // Short or foreign lines are skipped silently rather than failing the whole
                    // read.
                    if (partes.Length < 12) continue;
                    if (!string.Equals(partes[0], "TRAYREG", StringComparison.OrdinalIgnoreCase)) continue;

                    // A failed TryParse writes 0 into its out variable, so each of these defaults
                    // is overwritten whenever its field is unparsable.
                    long systemId = 0L;
                    long painelId = 0L;
                    double secaoFase = 0;
                    double secaoTerra = 0;
                    int qtdFases = 0;
                    int paralelos = 1;
                    long.TryParse(SafeString(partes[1]), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out systemId);
                    long.TryParse(SafeString(partes[3]), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out painelId);
                    double.TryParse(SafeString(partes[6]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out secaoFase);
                    double.TryParse(SafeString(partes[7]), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out secaoTerra);
                    int.TryParse(SafeString(partes[8]), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out qtdFases);
                    // Example: an empty parallels field makes paralelos 0, not 1; the Math.Max(1,
                    // …) below restores it to 1.
                    int.TryParse(SafeString(partes[11]), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out paralelos);

                    string circuito = SafeString(partes[2]).Trim();
                    // A record without a circuit label is dropped even when its system id parsed.
                    if (string.IsNullOrWhiteSpace(circuito)) continue;

                    long ownerRaiz = 0L;
                    XYZ pontoRaiz = null;
                    // The root point is accepted only if there are 21 or more fields, field 16 is
                    // the root marker, the owner is positive, and all three coordinates are finite
                    // numbers. Otherwise pontoRaiz stays null.
                    if (partes.Length >= 21 &&
                        string.Equals(partes[16], "BELRAVEL_ROOT_V380", StringComparison.OrdinalIgnoreCase) &&
                        long.TryParse(partes[17], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ownerRaiz) &&
                        ownerRaiz > 0 &&
                        double.TryParse(partes[18], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rootX) &&
                        double.TryParse(partes[19], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rootY) &&
                        double.TryParse(partes[20], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double rootZ) &&
                        !double.IsNaN(rootX) && !double.IsNaN(rootY) && !double.IsNaN(rootZ) &&
                        !double.IsInfinity(rootX) && !double.IsInfinity(rootY) && !double.IsInfinity(rootZ))
                    {
                        pontoRaiz = new XYZ(rootX, rootY, rootZ);
                    }

                    // The flags are true only for the exact text "1" after trimming, so "true" or
                    // "yes" read as false. The root owner is stored only when a root point was
                    // accepted, which keeps the two values consistent.
                    rotas.Add(new BelravelV329TrayRoute
                    {
                        SystemId = systemId,
                        Circuito = circuito,
                        PainelId = painelId,
                        PainelNome = SafeString(partes[4]).Trim(),
                        SecaoFaseMm2 = secaoFase,
                        SecaoTerraMm2 = secaoTerra,
                        QuantidadeFases = Math.Max(0, qtdFases),
                        TemNeutroConfirmado = SafeString(partes[9]).Trim() == "1",
                        TemTerraConfirmado = SafeString(partes[10]).Trim() == "1",
                        ParalelosPorFase = Math.Max(1, paralelos),
                        OwnerRaizV380 = pontoRaiz != null ? ownerRaiz : 0L,
                        PontoRaizV380 = pontoRaiz
                    });
                }
            }
            catch { }

            // Deduplicates with a case-insensitive key and keeps the first record of each group.
            // Example: two lines with system 15 both map to "SYS:15". With system 0, panel 42 and
            // circuit "3", the key is "42|" plus the normalized circuit.
            return rotas
                .GroupBy(x => x.SystemId > 0
                    ? "SYS:" + x.SystemId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : x.PainelId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + NormalizeCircuitKey(x.Circuito), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Gathers cable trays, cable tray fittings, conduits and conduit fittings, keeping one
        /// entry per element id. Only elements that have at least one stored route line are
        /// returned.
        /// </summary>
        private List<DbElement> BelravelV329ColetarEletrocalhasRoteadasNaVista(Document doc, View view)
        {
            var resultado = new List<DbElement>();
            try
            {
                if (doc == null) return resultado;

                Func<BuiltInCategory, IEnumerable<DbElement>> colher = categoria =>
                {
                    try
                    {
                        // A null view or a view template falls back to collecting from the whole
                        // document, because a template cannot scope a collector.
                        var col = view != null && !view.IsTemplate
                            ? new FilteredElementCollector(doc, view.Id)
                            : new FilteredElementCollector(doc);
                        return col.OfCategory(categoria)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(x => x != null)
                            .ToList();
                    }
                    catch { return new List<DbElement>(); }
                };

                // Eletrocalhas, eletrodutos e suas conexões.
                resultado.AddRange(colher(BuiltInCategory.OST_CableTray));
                resultado.AddRange(colher(BuiltInCategory.OST_CableTrayFitting));
                resultado.AddRange(colher(BuiltInCategory.OST_Conduit));
                resultado.AddRange(colher(BuiltInCategory.OST_ConduitFitting));

                // The final filter reads every element's route lines, so the cost grows with the
                // number of candidate elements.
                return resultado
                    .Where(x => x != null)
                    .GroupBy(x => BelravelIdInt(x.Id))
                    .Select(g => g.First())
                    .Where(x => BelravelV329LerLinhasRotaEletrocalha(x).Count > 0)
                    .ToList();
            }
            catch { return resultado; }
        }

        /// <summary>
        /// Exceptions report false, which treats the view as having no routed trays.
        /// </summary>
        private bool BelravelV329ExisteEletrocalhaRoteadaNaVista(Document doc, View view)
        {
            try
            {
                return BelravelV329ColetarEletrocalhasRoteadasNaVista(doc, view).Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Builds one summary per route read from the element, then applies route data and sizing
        /// fallbacks. The result keeps the first summary for each trimmed label, compared
        /// case-insensitively.
        /// </summary>
        private List<ConductorSummary> BelravelV341MontarSummariesRotaMista(Document doc, DbElement elemento)
        {
            var lista = new List<ConductorSummary>();
            try
            {
                if (doc == null || elemento == null) return lista;

                var rotas = BelravelV329LerRotasEletrocalha(elemento);
                if (rotas == null || rotas.Count == 0) return lista;

                foreach (var rota in rotas)
                {
                    try
                    {
                        if (rota == null || string.IsNullOrWhiteSpace(rota.Circuito)) continue;

                        // The base summary comes from the circuit label alone; a null result drops
                        // that route.
                        var resumo = BuildConductorSummaryForSingleLabel(rota.Circuito);
                        if (resumo == null) continue;

                        resumo.DisplayLabel = rota.Circuito;
                        resumo.PanelElementId = rota.PainelId;
                        resumo.PanelName = rota.PainelNome;
                        resumo.PowerParallelPerPhase = Math.Max(1, rota.ParalelosPorFase);

                        // A stored phase count replaces the one derived from the label only when
                        // it is positive.
                        if (rota.QuantidadeFases > 0)
                            resumo.Hot = rota.QuantidadeFases;

                        if (rota.TemNeutroConfirmado)
                            resumo.Neutral = Math.Max(1, resumo.Neutral);

                        // Labels with a letter suffix, such as "12A", never keep a ground
                        // conductor. The block below also clears the ground size for them,
                        // whatever the stored ground flag says.
                        if (rota.TemTerraConfirmado && !HasLetterSuffix(rota.Circuito))
                            resumo.Ground = Math.Max(1, resumo.Ground);

                        if (HasLetterSuffix(rota.Circuito))
                        {
                            resumo.Ground = 0;
                            resumo.GroundCableSize = string.Empty;
                        }

                        // Uses the element's own document rather than the doc argument to check
                        // for lighting-only circuits.
                        BelravelV374RespeitarTerraIluminacao(elemento.Document, resumo, rota.Circuito);

                        // Preliminary mode leaves both sizes blank and skips every sizing step.
                        if (_belravelV286ModoPreliminar)
                        {
                            resumo.CableSize = string.Empty;
                            resumo.GroundCableSize = string.Empty;
                        }
                        else
                        {
                            // Sizing fallbacks run in order and each later step applies only if
                            // the size is still blank. The order is the sizing routine, the stored
                            // phase section, the QDC table, the default size, then a snapshot.
                            BelravelV264AplicarDimensionamentoAoResumo(null, elemento, rota.Circuito, resumo);

                            // The stored section is formatted with up to three decimals. Example:
                            // 2.5 becomes "2.5" and 4.0 becomes "4"; sections of 0.0001 or less
                            // are ignored.
                            if (string.IsNullOrWhiteSpace(SimplifyCableSize(resumo.CableSize)) && rota.SecaoFaseMm2 > 0.0001)
                                resumo.CableSize = rota.SecaoFaseMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

                            GarantirSecaoPorTabelaQdcSeVazia(null, elemento, resumo, rota.Circuito);
                            GarantirSecaoPadraoResumoFiacao(resumo, rota.Circuito);

                            if (string.IsNullOrWhiteSpace(SimplifyCableSize(resumo.CableSize)))
                                BelravelV335AplicarSnapshotAoResumoSeNecessario(doc, rota.Circuito, resumo, null);

                            // A needed but unsized ground takes the stored ground section first
                            // and otherwise copies the phase size.
                            if (resumo.Ground > 0 && string.IsNullOrWhiteSpace(SimplifyCableSize(resumo.GroundCableSize)))
                            {
                                if (rota.SecaoTerraMm2 > 0.0001)
                                    resumo.GroundCableSize = rota.SecaoTerraMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                                else
                                    resumo.GroundCableSize = resumo.CableSize;
                            }
                        }

                        lista.Add(resumo);
                    }
                    catch { }
                }

                return lista
                    .Where(x => x != null && !string.IsNullOrWhiteSpace(x.DisplayLabel))
                    .GroupBy(x => SafeString(x.DisplayLabel).Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
            }
            catch { return lista; }
        }

        /// <summary>
        /// Returns true when the wiring was confirmed in storage or a tag was created. Any missing
        /// argument or exception returns false.
        /// </summary>
        private bool BelravelV341InserirFiacaoRotaMistaPorStorage(
            Document doc,
            View view,
            DbElement eletroduto,
            XYZ pickedPointOnConduit,
            XYZ basePoint,
            bool usarLeader,
            List<ConductorSummary> summariesConhecidos = null)
        {
            try
            {
                if (doc == null || view == null || eletroduto == null || pickedPointOnConduit == null || basePoint == null)
                    return false;

                // Usa os resumos informados ou os reconstrói a partir das rotas gravadas na eletrocalha.
                var todos = summariesConhecidos != null && summariesConhecidos.Count > 0
                    ? summariesConhecidos
                    : BelravelV341MontarSummariesRotaMista(doc, eletroduto);

                // Given summaries are used as they are; they are not rebuilt or filtered here.
                var summaries = todos;

                if (summaries == null || summaries.Count == 0)
                    return false;

                // Writes the survey to the element first, then rereads its routes to confirm that
                // the wiring is stored, and finally creates the tag.
                Func<bool> executar = () =>
                {
                    GravarLevantamentoFiacaoNoEletroduto(eletroduto, summaries);

                    bool gravouStorage = false;
                    try
                    {
                        var rotasRecord = BelravelV329LerRotasEletrocalha(eletroduto);
                        gravouStorage = rotasRecord != null && rotasRecord.Count > 0 &&
                                        BelravelV330ConfirmarFiacaoGravadaNaEletrocalha(eletroduto, rotasRecord);
                    }
                    catch { }

                    bool criouLabel = BelravelV308CriarTagVisualPorStorage(
                        doc,
                        view,
                        eletroduto,
                        pickedPointOnConduit,
                        basePoint,
                        usarLeader,
                        summaries);

                    // Basta que a fiação tenha sido gravada ou que a etiqueta tenha sido criada.
                    return gravouStorage || criouLabel;
                };

                // When the document is already inside an open transaction, the work runs directly.
                // In that case the caller decides commit or rollback and the element id is not
                // recorded.
                if (doc.IsModifiable)
                {
                    return executar();
                }

                // Otherwise a local transaction is committed only on success and rolled back on
                // failure, discarding partial writes.
                using (var tx = new Transaction(doc, "BELRAVEL - Fiação em rota mista"))
                {
                    tx.Start();
                    bool ok = executar();
                    if (ok)
                    {
                        tx.Commit();
                        try
                        {
                            // The id is recorded only after a successful commit, so rolled-back
                            // attempts are not counted as annotations created in this run.
                            long eid = BelravelIdInt(eletroduto.Id);
                            if (eid > 0)
                                _belravelV308AnotacoesCriadasNestaExecucao.Add(eid);
                        }
                        catch { }
                    }
                    else tx.RollBack();
                    return ok;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Mutates and returns the list it is given; a null list is replaced by a new one. Elements
        /// that are not conduits return the calculated list unchanged.
        /// </summary>
        private List<ConductorSummary> BelravelV360PreservarComandosDoConduit(
            DbElement elemento,
            List<ConductorSummary> calculados)
        {
            if (calculados == null) calculados = new List<ConductorSummary>();

            try
            {
                if (elemento == null || elemento.Category == null ||
                    BelravelIdInt(elemento.Category.Id) != (int)BuiltInCategory.OST_Conduit)
                    return calculados;

                // Comandos gravados no eletroduto (rótulos como "12A") que ainda não
                // constam dos resumos calculados são acrescentados a eles.
                System.Collections.Generic.List<ConductorSummary> comandosDoConduit =
                    BelravelV293LerSummariesDoStorage(elemento);

                if (comandosDoConduit == null || comandosDoConduit.Count == 0)
                    return calculados;

                foreach (var cmd in comandosDoConduit)
                {
                    // Only stored summaries with a positive Return count are considered.
                    if (cmd == null || cmd.Return <= 0) continue;
                    var rotulo = SafeString(cmd.DisplayLabel).Trim();
                    // Matches digits followed by letters only. "12A" passes, while "12", "A12" and
                    // "12A1" do not.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(
                            rotulo, "^\\d+[A-Za-z]+$")) continue;

                    // A label already present among the calculated summaries is not added again,
                    // so the calculated entry takes precedence.
                    bool jaExiste = calculados.Any(x =>
                        x != null &&
                        StringEquals(SafeString(x.DisplayLabel).Trim(), rotulo));

                    if (!jaExiste) calculados.Add(cmd);
                }
            }
            catch { }

            return calculados;
        }

        /// <summary>
        /// True only when some electrical system has this base circuit number and every element of
        /// every such system is a lighting fixture or lighting device. At least one of those
        /// elements must be a fixture.
        /// </summary>
        private bool BelravelV374EhCircuitoExclusivoIluminacao(Document doc, string rotulo)
        {
            try
            {
                string circuito = ExtractBaseCircuit(SafeString(rotulo));
                // Circuits with a letter suffix are never treated as lighting-only here.
                if (doc == null || string.IsNullOrWhiteSpace(circuito) || HasLetterSuffix(circuito)) return false;

                bool encontrado = false;
                bool encontrouLuminaria = false;
                foreach (ElectricalSystem sistema in new FilteredElementCollector(doc)
                             .OfClass(typeof(ElectricalSystem))
                             .Cast<ElectricalSystem>())
                {
                    if (sistema == null || !StringEquals(SafeString(sistema.CircuitNumber).Trim(), circuito)) continue;

                    encontrado = true;
                    ElementSet itens = sistema.Elements;
                    // An empty system, or an element without a category, disqualifies the whole
                    // circuit immediately.
                    if (itens == null || itens.IsEmpty) return false;

                    foreach (DbElement item in itens)
                    {
                        if (item == null || item.Category == null) return false;
                        int categoria = BelravelIdInt(item.Category.Id);
                        if (categoria == (int)BuiltInCategory.OST_LightingFixtures) encontrouLuminaria = true;
                        else if (categoria != (int)BuiltInCategory.OST_LightingDevices) return false;
                    }
                }

                return encontrado && encontrouLuminaria;
            }
            catch { return false; }
        }

        /// <summary>
        /// Drops the ground conductor and its size for lighting-only circuits; every other summary
        /// is left untouched.
        /// </summary>
        private void BelravelV374RespeitarTerraIluminacao(Document doc, ConductorSummary resumo, string rotulo)
        {
            if (resumo == null || !BelravelV374EhCircuitoExclusivoIluminacao(doc, rotulo)) return;
            resumo.Ground = 0;
            resumo.GroundCableSize = string.Empty;
        }

        /// <summary>
        /// True only when the carrier has an entry for this command key holding exactly one control
        /// id. A missing entry or several controls return false.
        /// </summary>
        private bool BelravelV387UnicoControle(long portador, string comandoChave)
        {
            Dictionary<string, HashSet<long>> porComando;
            HashSet<long> controles;
            return _belravelV387ControlesPorPortador.TryGetValue(portador, out porComando) &&
                   porComando != null &&
                   porComando.TryGetValue(comandoChave, out controles) &&
                   controles != null && controles.Count == 1;
        }

        /// <summary>
        /// Appends one CSV-style line when a log path is set. Each value is quoted, inner quotes
        /// are doubled and CR or LF become spaces. Example: a"b is written as "a""b". Write errors
        /// are ignored.
        /// </summary>
        private void BelravelV381Log(params object[] valores)
        {
            if (string.IsNullOrWhiteSpace(_belravelV381Arquivo)) return;
            try
            {
                File.AppendAllText(_belravelV381Arquivo,
                    string.Join(";", valores.Select(v => "\"" + (Convert.ToString(v, CultureInfo.InvariantCulture) ?? "")
                        .Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"")) + "\r\n",
                    new System.Text.UTF8Encoding(true));
            }
            catch { }
        }

        /// <summary>
        /// Example: panel 42 and label " 12a " give "42|12A", so the key ignores case and
        /// surrounding spaces.
        /// </summary>
        private static string BelravelV381ChaveComando(long painelId, string rotulo)
        {
            return painelId.ToString(CultureInfo.InvariantCulture) + "|" + (rotulo ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Bounds are inclusive with a 1e-6 tolerance, so a parameter at 1.0000005 still counts as
        /// inside a range ending at 1.
        /// </summary>
        private static bool BelravelV381FaixaContem(List<BelravelV381Faixa> faixas, double t)
        {
            return faixas != null && faixas.Any(f => f != null && t >= f.Inicio - 1e-6 && t <= f.Fim + 1e-6);
        }

        /// <summary>
        /// Edge i of the path joins nodes i and i+1, which is why the node count must be exactly
        /// one more than the edge count. Only edges owned by cable trays produce ranges, and ranges
        /// from repeated owners accumulate per owner.
        /// </summary>
        private Dictionary<long, List<BelravelV381Faixa>> BelravelV381FaixasDeRota(GraphBuildResult graph, PathSearchResult caminho)
        {
            var faixas = new Dictionary<long, List<BelravelV381Faixa>>();
            if (graph == null || caminho == null || !caminho.Found || caminho.NodePath == null ||
                caminho.EdgeOwners == null || caminho.NodePath.Count != caminho.EdgeOwners.Count + 1)
                return faixas;

            for (int i = 0; i < caminho.EdgeOwners.Count; i++)
            {
                long owner = caminho.EdgeOwners[i];
                if (owner <= 0 || !graph.Elements.TryGetValue(owner, out var conduit) || conduit == null ||
                    conduit.Category == null || BelravelIdInt(conduit.Category.Id) != (int)BuiltInCategory.OST_CableTray ||
                    !graph.Nodes.TryGetValue(caminho.NodePath[i], out var origem) ||
                    !graph.Nodes.TryGetValue(caminho.NodePath[i + 1], out var destino) ||
                    origem == null || destino == null || origem.Position == null || destino.Position == null)
                    continue;

                // Uses the straight line between the curve's end points as the tray axis; curves
                // of near-zero length are skipped.
                if (!(conduit.Location is LocationCurve loc) || loc.Curve == null) continue;
                XYZ p0 = loc.Curve.GetEndPoint(0);
                XYZ direcao = loc.Curve.GetEndPoint(1) - p0;
                double comprimento2 = direcao.DotProduct(direcao);
                if (comprimento2 < 1e-10) continue;

                // Each node is projected to a 0–1 parameter along the axis. Example: for a tray
                // from (0,0,0) to (10,0,0) with nodes at x=2 and x=7, a is 0.2 and b is 0.7,
                // giving the range [0.2, 0.7].
                double a = (origem.Position - p0).DotProduct(direcao) / comprimento2;
                double b = (destino.Position - p0).DotProduct(direcao) / comprimento2;
                XYZ extremidadeA = p0 + direcao * a;
                XYZ extremidadeB = p0 + direcao * b;

                // O trecho da rota precisa estar sobre o eixo da eletrocalha; projeções
                // distantes ou fora do segmento são descartadas.
                if (extremidadeA.DistanceTo(origem.Position) > 0.49212598425196846 ||
                    extremidadeB.DistanceTo(destino.Position) > 0.49212598425196846 ||
                    a < -0.01 || b < -0.01 || a > 1.01 || b > 1.01)
                    continue;

                // Min and max make the range independent of travel direction. Clamping absorbs the
                // allowed 0.01 overshoot beyond either end.
                double inicio = Math.Max(0, Math.Min(1, Math.Min(a, b)));
                double fim = Math.Max(0, Math.Min(1, Math.Max(a, b)));
                // A range shorter than 1e-7 is skipped, so a node pair that projects to the same
                // point adds nothing.
                if (fim - inicio < 1e-7) continue;
                if (!faixas.ContainsKey(owner)) faixas[owner] = new List<BelravelV381Faixa>();
                faixas[owner].Add(new BelravelV381Faixa { Inicio = inicio, Fim = fim });
            }
            return faixas;
        }

        // Chave do par controle/luminária.
        private static string BelravelV386Chave(TerminalAttachment controle, TerminalAttachment luz)
        {
            // A null terminal contributes 0 to the key.
            return (controle == null ? 0L : controle.TerminalId).ToString(CultureInfo.InvariantCulture) + "|" +
                   (luz == null ? 0L : luz.TerminalId).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Picks the node near the fixture that lies on the proximate tray segment and is closest
        /// along the axis to the fixture's projection. It returns null when any step fails.
        /// </summary>
        private BelravelV386Ancoragem BelravelV386AncorarLuminaria(Document doc, GraphBuildResult grafo,
            TerminalAttachment controle, TerminalAttachment luz)
        {
            if (doc == null || grafo == null || controle == null || luz == null) return null;
            string chave = BelravelV386Chave(controle, luz);
            // Clears this pair's entry so only an entry made during the proximity-node call below
            // can be read afterwards.
            _belravelV386PerfiladosProximos.Remove(chave);

            List<string> nos = BelravelV364NosIluminacaoPorProximidade(doc, grafo, controle, luz);
            if (nos == null || nos.Count == 0 || !_belravelV386PerfiladosProximos.TryGetValue(chave, out long idConduto))
                return null;

            Element conduto;
            if (!grafo.Elements.TryGetValue(idConduto, out conduto) || conduto == null) return null;
            Element instalacao = doc.GetElement(BelravelElementId(luz.TerminalId));
            if (instalacao == null) return null;

            BoundingBoxXYZ caixa = null;
            // The bounding box is taken without a view; a failure leaves it null and ends the
            // anchoring.
            try { caixa = instalacao.get_BoundingBox(null); } catch { }
            if (!(conduto.Location is LocationCurve loc) || loc.Curve == null || caixa == null) return null;

            XYZ p0 = loc.Curve.GetEndPoint(0);
            XYZ d = loc.Curve.GetEndPoint(1) - p0;
            double c2 = d.DotProduct(d);
            if (c2 < 1e-10) return null;

            // Projeta o centro da caixa da luminária sobre o eixo do perfilado.
            XYZ pontoLuz = (caixa.Min + caixa.Max) / 2.0;
            // Example: for a tray from x=0 to x=10 with a fixture centre at x=8.3, ponto is 0.83.
            // Projections past the ends clamp to 0 or 1.
            double ponto = Math.Max(0, Math.Min(1, (pontoLuz - p0).DotProduct(d) / c2));
            // Entre os nós próximos que estão sobre o perfilado, escolhe o mais próximo dessa projeção.
            string noPorta = null;
            double diferencaPorta = double.MaxValue;
            double parametroPorta = 0;
            // Node ids are compared case-insensitively, so ids that differ only in case are tried
            // once.
            foreach (var noIdPerfilado in nos.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!grafo.Nodes.TryGetValue(noIdPerfilado, out var noPerfilado) ||
                    noPerfilado == null || noPerfilado.Position == null) continue;
                double tLinha = (noPerfilado.Position - p0).DotProduct(d) / c2;
                // The same off-axis distance and 0.01 overshoot limits as the route ranges decide
                // which nodes count as lying on the tray.
                if (tLinha < -0.01 || tLinha > 1.01)
                    continue;
                if ((p0 + d * tLinha).DistanceTo(noPerfilado.Position) > 0.49212598425196846)
                    continue;

                double diferenca = Math.Abs(tLinha - ponto);
                // Strict comparison keeps the first node found on a tie. Example: with ponto 0.83
                // and nodes at 0.5 and 0.8, the node at 0.8 wins.
                if (diferenca < diferencaPorta)
                {
                    diferencaPorta = diferenca;
                    noPorta = noIdPerfilado;
                    parametroPorta = Math.Max(0, Math.Min(1, tLinha));
                }
            }
            if (string.IsNullOrWhiteSpace(noPorta)) return null;

            // TNo is the chosen node's clamped parameter and TLuz is the fixture's; the stretch
            // between them is the tail added to the route.
            return new BelravelV386Ancoragem { Owner = idConduto, No = noPorta, TNo = parametroPorta, TLuz = ponto };
        }

        /// <summary>
        /// Adds the stretch between the anchor node and the fixture projection, but only when the
        /// route ends at the anchor node. Example: TNo 0.8 and TLuz 0.83 add the range [0.8, 0.83]
        /// to the owner's list.
        /// </summary>
        private static void BelravelV386AdicionarPonta(Dictionary<long, List<BelravelV381Faixa>> faixas,
            PathSearchResult rota, BelravelV386Ancoragem ancora)
        {
            if (faixas == null || rota == null || !rota.Found || ancora == null ||
                rota.NodePath == null || rota.NodePath.Count == 0 ||
                !string.Equals(rota.NodePath[rota.NodePath.Count - 1], ancora.No, StringComparison.OrdinalIgnoreCase)) return;
            double a = Math.Min(ancora.TNo, ancora.TLuz), b = Math.Max(ancora.TNo, ancora.TLuz);
            // If the fixture projects onto the node itself, nothing is added; BelravelV386TemPonta
            // uses the same 1e-7 threshold.
            if (b - a < 1e-7) return;
            if (!faixas.TryGetValue(ancora.Owner, out var lista)) faixas[ancora.Owner] = lista = new List<BelravelV381Faixa>();
            lista.Add(new BelravelV381Faixa { Inicio = a, Fim = b });
        }

        /// <summary>
        /// Applies the same conditions as BelravelV386AdicionarPonta, so it predicts whether that
        /// method would add a stretch.
        /// </summary>
        private static bool BelravelV386TemPonta(PathSearchResult rota, BelravelV386Ancoragem ancora)
        {
            return ancora != null && rota != null && rota.Found && rota.NodePath != null && rota.NodePath.Count > 0 &&
                   string.Equals(rota.NodePath[rota.NodePath.Count - 1], ancora.No, StringComparison.OrdinalIgnoreCase) &&
                   Math.Abs(ancora.TNo - ancora.TLuz) > 1e-7;
        }

        /// <summary>
        /// Appends each owner's ranges to the destination without merging them. Overlapping ranges
        /// are harmless because BelravelV381FaixaContem only checks for any match.
        /// </summary>
        private void BelravelV381AcumularFaixas(GraphBuildResult graph, PathSearchResult rota,
            Dictionary<long, List<BelravelV381Faixa>> destino)
        {
            foreach (var par in BelravelV381FaixasDeRota(graph, rota))
            {
                if (!destino.ContainsKey(par.Key)) destino[par.Key] = new List<BelravelV381Faixa>();
                destino[par.Key].AddRange(par.Value);
            }
        }
    }
}
