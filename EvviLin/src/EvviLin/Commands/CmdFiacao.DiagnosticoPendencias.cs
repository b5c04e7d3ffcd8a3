/*
 * Builds text diagnostics for conduits that ended up without stored wiring summaries, and for the
 * physical and electrical surroundings of an element. GravarDiagnosticoPendenciasFiacao is the
 * entry point: it keeps only distinct conduits that have no stored summaries and gives each one a
 * blocking rule and a set of yes/no checks. It then adds one row per conduit to a row list that is
 * passed to GravarCsvDiagnosticoGravacaoFiacao. The other methods make labelled strings (conduit
 * end details, conductor summaries, neighbourhood walks) or escape values for those rows. Nearly
 * every step catches its own exceptions, so a bad element gives an empty field or an error text
 * instead of stopping the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// For each end of the conduit's curve, lists up to eight nearby terminal devices and the
        /// nearest graph node, in the form "PontasDetalhe=P0[Node=..,DistNodeMm=..,Proximos=a // b]
        /// || P1[...]". Returns an empty string when the inputs are null or the element has no
        /// curve location, and "PontasDetalheErro=" plus the message if anything outside the inner
        /// guards throws.
        /// </summary>
        private string BelravelV284DetalharDispositivosProximosDasPontas(GraphBuildResult graph, Element eletroduto)
        {
            try
            {
                if (graph == null || eletroduto == null || eletroduto.Document == null) return "";
                LocationCurve lc = eletroduto.Location as LocationCurve;
                if (lc == null || lc.Curve == null) return "";
                Document doc = eletroduto.Document;
                // Index 0 and 1 become the P0 and P1 labels in the output, in curve parameter
                // order.
                List<XYZ> pontas = new List<XYZ>
                {
                    lc.Curve.GetEndPoint(0),
                    lc.Curve.GetEndPoint(1)
                };
                // Scans every non-type element in the document on each call, then keeps terminal
                // devices other than the conduit itself; an element whose check throws is simply
                // dropped.
                List<Element> dispositivos = new FilteredElementCollector(doc)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e =>
                    {
                        try
                        {
                            return e != null && e.Id != null && BelravelIdInt(e.Id) != BelravelIdInt(eletroduto.Id) && IsTerminalDevice(e);
                        }
                        catch { return false; }
                    })
                    .ToList();

                List<string> detalhes = new List<string>();
                for (int p = 0; p < pontas.Count; p++)
                {
                    XYZ ponta = pontas[p];
                    if (ponta == null) continue;
                    List<string> candidatos = new List<string>();
                    foreach (Element ze in dispositivos)
                    {
                        try
                        {
                            // When the device has no centre, both centre distances stay at
                            // double.MaxValue, so only connector points can bring it into range.
                            XYZ cz = GetElementCenter(ze);
                            double dCentro = double.MaxValue;
                            double zHoriz = double.MaxValue;
                            if (cz != null)
                            {
                                dCentro = ponta.DistanceTo(cz);
                                double rx = ponta.X - cz.X, ry = ponta.Y - cz.Y;
                                zHoriz = Math.Sqrt(rx * rx + ry * ry);
                            }
                            // Nearest connector point to this end; it stays at double.MaxValue if
                            // the device has no points or the lookup throws.
                            double dConn = double.MaxValue;
                            try
                            {
                                foreach (XYZ pc in GetElementConnectionPointsSafe(ze))
                                {
                                    if (pc == null) continue;
                                    double d = ponta.DistanceTo(pc);
                                    if (d < dConn) dConn = d;
                                }
                            }
                            catch { }
                            // diagnostico: considera dentro do attach 3D ou proximo em planta
                            double dBase = Math.Min(dCentro, dConn);
                            // A device is skipped only when it is farther than 1200 mm in 3D and
                            // also farther than 500 mm in plan. For example, a device 1500 mm
                            // straight below the end (100 mm horizontally) is kept. If both centre
                            // and connectors are missing, both distances are MaxValue and the
                            // device is skipped.
                            if (dBase > MmToFeet(1200.0) && zHoriz > MmToFeet(500.0)) continue;

                            List<DeviceCircuitInfo> infos = BuildDeviceCircuitInfos(doc, ze) ?? new List<DeviceCircuitInfo>();
                            // Only approved circuit infos count, written as "panel:label" and
                            // de-duplicated without regard to case; a null info list is treated as
                            // empty.
                            string circuito = string.Join(",", infos.Where(x => x != null && x.IsApproved).Select(x => SafeString(x.PanelName) + ":" + SafeString(x.Label)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
                            string nodes = "";
                            try
                            {
                                long zid = BelravelIdInt(ze.Id);
                                // Node keys come from the graph's element-to-node map keyed by the
                                // numeric id; a missing entry leaves "SEM_NODE" in the output.
                                if (graph.ElementNodes.ContainsKey(zid) && graph.ElementNodes[zid] != null)
                                    nodes = string.Join(",", graph.ElementNodes[zid].Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase));
                            }
                            catch { nodes = ""; }
                            string nivel = "";
                            try
                            {
                                ElementId lidZ = ze.LevelId;
                                if (lidZ != null && lidZ != ElementId.InvalidElementId)
                                {
                                    Element levZ = doc.GetElement(lidZ);
                                    if (levZ != null) nivel = SafeString(levZ.Name);
                                }
                            }
                            catch { nivel = ""; }
                            // Internal lengths are feet, so multiplying by 304.8 gives
                            // millimetres. Because of the filter above, D3D is always a real
                            // distance here, but D2D is -1 when the device has no centre.
                            double d3Dmm = dBase < double.MaxValue ? dBase * 304.8 : -1.0;
                            double d2Dmm = zHoriz < double.MaxValue ? zHoriz * 304.8 : -1.0;
                            // The threshold of 2.0 is in feet, about 609.6 mm, measured with the
                            // smaller of the centre and connector distances.
                            string tipoDist = dBase <= 2.0 ? "DENTRO_ATTACH_3D" : "FORA_ATTACH_3D";
                            candidatos.Add(BelravelIdInt(ze.Id).ToString(CultureInfo.InvariantCulture) + ":" + SafeCategory(ze) + ":" + SafeFamily(ze) + ":" + SafeType(ze) + ":Nivel=" + nivel + ":D3Dmm=" + d3Dmm.ToString("0.###", CultureInfo.InvariantCulture) + ":D2Dmm=" + d2Dmm.ToString("0.###", CultureInfo.InvariantCulture) + ":" + tipoDist + ":Nodes=" + (string.IsNullOrWhiteSpace(nodes) ? "SEM_NODE" : nodes) + ":Circ=" + (string.IsNullOrWhiteSpace(circuito) ? "SEM_CIRCUITO_APROVADO" : circuito));
                        }
                        catch { }
                    }
                    // Candidates are sorted by reading the D3Dmm value back out of each text line;
                    // a line that does not parse sorts last. Only the eight closest are kept.
                    candidatos = candidatos.OrderBy(x =>
                    {
                        try
                        {
                            System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(x, "D3Dmm=([0-9\\.,-]+)");
                            double val;
                            if (m.Success && double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out val)) return val;
                        }
                        catch { }
                        return double.MaxValue;
                    }).Take(8).ToList();
                    string nodePonta = "";
                    double distNode = double.MaxValue;
                    try
                    {
                        // Linear search over all graph nodes for the one closest to this end in
                        // 3D. Ties keep the first node met.
                        foreach (NodeInfo n in graph.Nodes.Values)
                        {
                            if (n == null || n.Position == null) continue;
                            double dmm = ponta.DistanceTo(n.Position) * 304.8;
                            if (dmm < distNode) { distNode = dmm; nodePonta = n.Key; }
                        }
                    }
                    catch { }
                    detalhes.Add("P" + p.ToString(CultureInfo.InvariantCulture) + "[Node=" + (string.IsNullOrWhiteSpace(nodePonta) ? "SEM_NODE" : nodePonta) + ",DistNodeMm=" + (distNode < double.MaxValue ? distNode.ToString("0.###", CultureInfo.InvariantCulture) : "-1") + ",Proximos=" + (candidatos.Count > 0 ? string.Join(" // ", candidatos) : "NENHUM") + "]");
                }
                return detalhes.Count > 0 ? "PontasDetalhe=" + string.Join(" || ", detalhes) : "";
            }
            catch (Exception ex) { return "PontasDetalheErro=" + ex.Message; }
        }

        /// <summary>
        /// Builds "DisplayLabel: F=2 N=1 T=1 S=... QDC=... QDC_ID=..." from a conductor summary.
        /// Counts of zero or less, and an empty section, panel name or panel id, are left out, so a
        /// summary with nothing set gives "Label: ". Returns "" for null or on any exception.
        /// </summary>
        private string ResumoCondutoresDiagnostico(ConductorSummary s)
        {
            try
            {
                if (s == null) return "";
                List<string> partes = new List<string>();
                if (s.Hot > 0) partes.Add("F=" + s.Hot.ToString(CultureInfo.InvariantCulture));
                if (s.Neutral > 0) partes.Add("N=" + s.Neutral.ToString(CultureInfo.InvariantCulture));
                if (s.Ground > 0) partes.Add("T=" + s.Ground.ToString(CultureInfo.InvariantCulture));
                if (s.Return > 0) partes.Add("R=" + s.Return.ToString(CultureInfo.InvariantCulture));
                if (s.Parallel > 0) partes.Add("P=" + s.Parallel.ToString(CultureInfo.InvariantCulture));
                // The cable size is shown only in the form returned by SimplifyCableSize, and only
                // when that result is not blank.
                string sec = SimplifyCableSize(s.CableSize);
                if (!string.IsNullOrWhiteSpace(sec)) partes.Add("S=" + sec);
                if (!string.IsNullOrWhiteSpace(SafeString(s.PanelName))) partes.Add("QDC=" + SafeString(s.PanelName));
                if (s.PanelElementId > 0L) partes.Add("QDC_ID=" + s.PanelElementId.ToString(CultureInfo.InvariantCulture));
                return SafeString(s.DisplayLabel) + ": " + string.Join(" ", partes);
            }
            catch { return ""; }
        }

        /// <summary>
        /// Does nothing unless BELRAVEL_GERAR_CSV_DIAGNOSTICO is set. Only conduits in the given
        /// elements that still have no stored conductor summaries produce rows, tagged with the
        /// caller's origem text.
        /// </summary>
        private void GravarDiagnosticoPendenciasFiacao(Document doc, View view, GraphBuildResult graph, IEnumerable<Element> elementos, string origem, bool usarLeaderAutomatico)
        {
            if (!BELRAVEL_GERAR_CSV_DIAGNOSTICO) return;
            if (doc == null || graph == null || elementos == null) return;

            // Conduits are picked by comparing the numeric category id with OST_Conduit. Grouping
            // by element id drops duplicates so each conduit is reported once.
            List<Element> eletrodutos = elementos
                .Where(x => x != null && x.Category != null && BelravelIdInt(x.Category.Id) == (int)BuiltInCategory.OST_Conduit)
                .GroupBy(x => BelravelIdInt(x.Id))
                .Select(g => g.First())
                .ToList();

            if (eletrodutos.Count == 0) return;

            List<string[]> linhas = CriarDiagnosticoGravacaoFiacao();
            foreach (Element c in eletrodutos)
            {
                try
                {
                    List<ConductorSummary> resumos = BelravelV293LerSummariesDoStorage(c);
                    // Conduits that already have stored summaries are not pending and are skipped
                    // without a row.
                    if (resumos != null && resumos.Count > 0) continue;

                    double comprimentoMm = ObterComprimentoEletrodutoMm(c);
                    bool permiteVisual = EletrodutoPermiteAnotacaoAutomatica(c, view, usarLeaderAutomatico);
                    bool sobreDispositivo = EletrodutoAutomaticoEstaSobreDispositivoEletrico(c, view);
                    bool pontaProxima = EletrodutoCurtoTemPontaProximaDeFamiliaVisivel(c, view);
                    bool ligaDoisDispositivos = EletrodutoLigaDoisDispositivosDistintosEmPlanta(c, view);
                    string regra;
                    // The length check comes before the visual rule, so a short conduit is
                    // reported as short even if the visual rule would also block it. A length of
                    // zero or less is not treated as short and falls through to the visual check.
                    if (comprimentoMm > 0.0 && comprimentoMm <= AUTO_COMPRIMENTO_MINIMO_ELETRODUTO_MM)
                        regra = "BLOQUEADO_COMPRIMENTO_CURTO";
                    else if (!permiteVisual)
                        regra = "BLOQUEADO_REGRA_VISUAL";
                    else
                        regra = "VISUAL_PERMITIDO_MAS_SEM_STORAGE";

                    // Fields are joined with " | " and end with the per-conduit detail from
                    // DetalharDiagnosticoEletroduto, so one text cell holds the whole explanation.
                    string extra = "ComprimentoMm=" + comprimentoMm.ToString("0.###", CultureInfo.InvariantCulture) +
                                   " | RegraVisual=" + regra +
                                   " | PermiteVisual=" + (permiteVisual ? "SIM" : "NAO") +
                                   " | CentroPertoDispositivo=" + (sobreDispositivo ? "SIM" : "NAO") +
                                   " | PontaPertoFamilia=" + (pontaProxima ? "SIM" : "NAO") +
                                   " | LigaDoisDispositivos=" + (ligaDoisDispositivos ? "SIM" : "NAO") +
                                   " | " + DetalharDiagnosticoEletroduto(graph, c);
                    AdicionarDiagnosticoGravacaoFiacao(linhas, "PENDENCIA_SEM_STORAGE_FINAL", origem, c, resumos, false, false, extra);
                }
                catch (Exception ex)
                {
                    // The error row has its own try so that a failure while recording it does not
                    // stop the loop over the remaining conduits.
                    try { AdicionarDiagnosticoGravacaoFiacao(linhas, "ERRO_DIAGNOSTICO_PENDENCIA", origem, c, null, false, false, ex.Message); } catch { }
                }
            }

            // Rows are handed over only when the list holds more than one entry. If
            // CriarDiagnosticoGravacaoFiacao starts the list with a single row, this means at
            // least one conduit added a row.
            if (linhas.Count > 1) GravarCsvDiagnosticoGravacaoFiacao(linhas);
        }

        private void GravarCsvDiagnosticoGravacaoFiacao(List<string[]> linhas)
        {
        }

        private void BelravelV292GravarCsvQdcInterruptores(List<string[]> linhas, string pasta)
        {
        }

        /// <summary>
        /// Breadth-first walk over connector links starting at origem. It gathers labelled
        /// neighbours, stored fiação text, terminal devices with their circuits and panels, and
        /// panel names, then picks a classification. The out values are set before the try, so a
        /// failure (for example a null origem) leaves empty strings and "INDEFINIDO".
        /// </summary>
        private void BelravelV292AnalisarVizinhancaFisica(Document doc, Element origem, int maxSaltos, out string vizinhos, out string storages, out string terminais, out string qdcs, out string classificacao)
        {
            vizinhos = ""; storages = ""; terminais = ""; qdcs = ""; classificacao = "INDEFINIDO";
            try
            {
                // vis holds the numeric ids already queued; the origin is added first so links
                // pointing back to it are never queued again.
                HashSet<long> vis = new HashSet<long>();
                Queue<Tuple<Element,int>> fila = new Queue<Tuple<Element,int>>();
                List<string> outV = new List<string>();
                List<string> outS = new List<string>();
                List<string> outT = new List<string>();
                HashSet<string> outQ = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                long oid = BelravelIdInt(origem.Id);
                vis.Add(oid);
                fila.Enqueue(Tuple.Create(origem, 0));

                while (fila.Count > 0)
                {
                    Tuple<Element,int> item = fila.Dequeue();
                    Element e = item.Item1; int s = item.Item2;
                    // Elements at depth maxSaltos or more are dequeued but not expanded. With
                    // maxSaltos=4, labels go from S1 to S4 and nothing at S4 is explored further.
                    if (e == null || s >= maxSaltos) continue;
                    ConnectorSet cs = null;
                    // Connectors come from the MEP curve's manager when it has one, otherwise from
                    // the family instance's MEP model. Elements with neither are skipped.
                    try { MEPCurve c = e as MEPCurve; if (c != null && c.ConnectorManager != null) cs = c.ConnectorManager.Connectors; FamilyInstance f = e as FamilyInstance; if (cs == null && f != null && f.MEPModel != null && f.MEPModel.ConnectorManager != null) cs = f.MEPModel.ConnectorManager.Connectors; } catch { }
                    if (cs == null) continue;
                    foreach (Connector k in cs)
                    {
                        if (k == null) continue;
                        ConnectorSet allRefs = null;
                        try { allRefs = k.AllRefs; } catch { }
                        if (allRefs == null) continue;
                        foreach (Connector ref0 in allRefs)
                        {
                            Element n = null;
                            try { n = ref0 != null ? ref0.Owner : null; } catch { }
                            if (n == null) continue;
                            long nid = BelravelIdInt(n.Id);
                            // Skips owners with non-positive ids and connectors that point back to
                            // the element being expanded.
                            if (nid <= 0 || nid == BelravelIdInt(e.Id)) continue;
                            string cat = SafeCategory(n); string fam = SafeFamily(n); string typ = SafeType(n); string name = SafeName(n);
                            string lab = "S" + (s + 1).ToString(CultureInfo.InvariantCulture) + ":" + nid.ToString(CultureInfo.InvariantCulture) + ":" + cat + ":" + fam + ":" + typ + ":" + name;
                            if (!outV.Contains(lab)) outV.Add(lab);
                            // Classification is a case-insensitive substring match on category,
                            // family, type and name together. Switches also count as devices, and
                            // a single element can be both a device and a panel.
                            string cl0 = (cat + " " + fam + " " + typ + " " + name).ToLowerInvariant();
                            bool intr = cl0.Contains("interrupt") || cl0.Contains("switch");
                            bool disp = intr || cl0.Contains("lumin") || cl0.Contains("tomada") || cl0.Contains("dispositivo") || cl0.Contains("fixture") || cl0.Contains("equipment");
                            bool qdc = cl0.Contains("qdc") || cl0.Contains("quadro") || cl0.Contains("panel");
                            if (disp)
                            {
                                string cnc = "";
                                string pnl = "";
                                try
                                {
                                    // For devices, collects distinct circuit numbers and the names
                                    // of each system's base equipment. Those equipment names also
                                    // feed the panel set used for classification.
                                    List<ElectricalSystem> escx = GetElectricalSystemsForElement(n);
                                    if (escx != null && escx.Count > 0)
                                    {
                                        List<string> cs2 = new List<string>();
                                        List<string> ps2 = new List<string>();
                                        foreach (ElectricalSystem scx in escx)
                                        {
                                            if (scx == null) continue;
                                            string cn2 = SafeString(scx.CircuitNumber);
                                            if (!string.IsNullOrWhiteSpace(cn2)) cs2.Add(cn2);
                                            try
                                            {
                                                Element be2 = ((MEPSystem)scx).BaseEquipment;
                                                if (be2 != null)
                                                {
                                                    string pn2 = SafeName(be2);
                                                    if (!string.IsNullOrWhiteSpace(pn2)) { ps2.Add(pn2); outQ.Add(pn2); }
                                                }
                                            }
                                            catch { }
                                        }
                                        cnc = string.Join(",", cs2.Distinct(StringComparer.OrdinalIgnoreCase));
                                        pnl = string.Join(",", ps2.Distinct(StringComparer.OrdinalIgnoreCase));
                                    }
                                }
                                catch { }
                                outT.Add(lab + ":Circuito=" + cnc + ":Painel=" + pnl + (intr ? ":INTERRUPTOR=SIM" : ""));
                            }
                            if (qdc) { outQ.Add(name); outT.Add(lab + ":QDC=SIM"); }
                            try
                            {
                                // Reads the fiação text stored on the neighbour, if the schema
                                // exists and the entity is valid. Line breaks are flattened and
                                // the listed copy is cut to 500 characters.
                                Schema schBat = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                                if (schBat != null)
                                {
                                    Field fldBat = schBat.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                                    Entity entTmp = n.GetEntity(schBat);
                                    if (entTmp.IsValid() && fldBat != null)
                                    {
                                        string txtBat = entTmp.Get<string>(fldBat) ?? "";
                                        if (!string.IsNullOrWhiteSpace(txtBat))
                                        {
                                            string txtClean = txtBat.Replace("\r", " ").Replace("\n", " | ");
                                            if (txtClean.Length > 500) txtClean = txtClean.Substring(0, 500);
                                            outS.Add("S" + (s + 1).ToString(CultureInfo.InvariantCulture) + ":" + nid.ToString(CultureInfo.InvariantCulture) + ":" + txtClean);
                                            // The pattern finds "QDC=", "QDC:", "QDC_ID=" and
                                            // similar entries in the full, untruncated text, and
                                            // takes the value up to the next |, ; or line break as
                                            // a panel reference.
                                            foreach (System.Text.RegularExpressions.Match mq0 in System.Text.RegularExpressions.Regex.Matches(txtBat, "QDC(?:_ID)?\\s*[=:]\\s*([^|;\\r\\n]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                            {
                                                if (mq0.Success && !string.IsNullOrWhiteSpace(mq0.Groups[1].Value)) outQ.Add(mq0.Groups[1].Value.Trim());
                                            }
                                        }
                                    }
                                }
                            }
                            catch { }
                            // HashSet.Add returns false for ids already seen, so each element is
                            // queued at most once, at the depth where it was first reached.
                            if (vis.Add(nid)) fila.Enqueue(Tuple.Create(n, s + 1));
                        }
                    }
                }

                // Output lists are capped at 120 neighbours and 80 storage or terminal entries.
                // Panel names are sorted and kept distinct without regard to case.
                vizinhos = string.Join(" | ", outV.Take(120));
                storages = string.Join(" | ", outS.Take(80));
                terminais = string.Join(" | ", outT.Take(80));
                qdcs = string.Join(" | ", outQ.OrderBy(x => x));
                bool temInt = terminais.IndexOf("INTERRUPTOR=SIM", StringComparison.OrdinalIgnoreCase) >= 0;
                bool q2 = qdcs.IndexOf("QDC - 02", StringComparison.OrdinalIgnoreCase) >= 0 || qdcs.IndexOf("QDC-02", StringComparison.OrdinalIgnoreCase) >= 0;
                bool q1 = qdcs.IndexOf("QDC - 01", StringComparison.OrdinalIgnoreCase) >= 0 || qdcs.IndexOf("QDC-01", StringComparison.OrdinalIgnoreCase) >= 0;
                // Priority order: a switch with QDC-02, then a switch with QDC-01, then a switch
                // alone, then QDC-02, then QDC-01. Both panel spellings, with and without spaces
                // around the dash, are matched case-insensitively.
                if (temInt && q2) classificacao = "DESCIDA/ROTA DE INTERRUPTOR - QDC-02";
                else if (temInt && q1) classificacao = "DESCIDA/ROTA DE INTERRUPTOR - QDC-01";
                else if (temInt) classificacao = "DESCIDA/ROTA DE INTERRUPTOR - QDC INDEFINIDO";
                else if (q2) classificacao = "ROTA QDC-02";
                else if (q1) classificacao = "ROTA QDC-01";
                else classificacao = "SEM QDC/INTERRUPTOR IDENTIFICADO EM 4 SALTOS";
            }
            catch { }
        }

        /// <summary>
        /// Turns a value into one CSV field. Null becomes empty, and carriage returns and line
        /// feeds become spaces. Values containing a semicolon, double quote or tab are wrapped in
        /// quotes with inner quotes doubled, so a"b;c becomes "a""b;c". Commas alone do not trigger
        /// quoting.
        /// </summary>
        private string EscapeCsvFiacaoDiagnostico(string valor)
        {
            string s = valor ?? string.Empty;
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Contains(";") || s.Contains("\"") || s.Contains("\t")) return "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }
    }
}
