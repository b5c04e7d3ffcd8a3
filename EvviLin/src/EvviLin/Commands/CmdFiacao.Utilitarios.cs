/*
 * Shared helpers for the wiring command, falling into four groups. Tolerant readers and writers
 * for element name, category, family, type and parameters swallow exceptions and return an empty
 * string, false or an empty list. Category predicates sort elements into carriers, pass-through
 * nodes, panels and terminal devices. Label helpers split and rebuild circuit labels, and a
 * breadth-first search over a GraphBuildResult's Adjacency feeds the rules that add or remove
 * labels on a segment by checking panel-to-terminal paths. The rest places leader points on
 * conduits, sets the leader arrowhead, and collects carriers, route snapshots and panel schedules
 * from the document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Case-insensitive, and null counts as an empty string, so null equals "".
        /// </summary>
        private static bool StringEquals(string a, string b)
        {
            return string.Equals(a ?? string.Empty, b ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any exception while reading the name gives "".
        /// </summary>
        private static string SafeName(Element e)
        {
            try { return e != null ? (e.Name ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        private static string SafeCategory(Element e)
        {
            try { return e != null && e.Category != null ? (e.Category.Name ?? string.Empty) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Instances return their symbol's family and element types their own family; every other
        /// element gets "".
        /// </summary>
        private static string SafeFamily(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.Symbol != null) return fi.Symbol.FamilyName ?? string.Empty;
                ElementType tipo = e as ElementType;
                if (tipo != null) return tipo.FamilyName ?? string.Empty;
                // Eletrodutos e eletrocalhas não têm família carregável: a família de sistema do
                // tipo ("Conduit with Fittings") faria todo trecho parecer conexão pelo nome.
                return string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Instances use their symbol name. Other elements look up their type through GetTypeId,
        /// and when that lookup yields no element the result is "".
        /// </summary>
        private static string SafeType(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.Symbol != null) return fi.Symbol.Name ?? string.Empty;
                Element tipo = e != null ? e.Document.GetElement(e.GetTypeId()) : null;
                return tipo != null ? (tipo.Name ?? string.Empty) : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the first non-blank value among the named parameters, trimmed, or "".
        /// </summary>
        private string TryReadAnyParameter(Element e, params string[] nomes)
        {
            // Names are tried in the order given, and blank or whitespace-only values are skipped.
            // Example: with Mark blank and Marca " A1 ", the call returns "A1".
            if (e == null || nomes == null) return string.Empty;
            foreach (string nome in nomes)
            {
                string valor = ReadStringLikeParameter(e, nome);
                if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// The value is converted to the parameter's storage. Integer is set directly, Double as a
        /// number, and String as invariant digits (-5 gives "-5"). Any other storage, a read-only
        /// or missing parameter, or an exception gives false.
        /// </summary>
        private static bool TrySetIntParameter(Element e, string nome, int valor)
        {
            try
            {
                Parameter p = e != null ? e.LookupParameter(nome) : null;
                if (p == null || p.IsReadOnly) return false;
                if (p.StorageType == StorageType.Integer) return p.Set(valor);
                if (p.StorageType == StorageType.Double) return p.Set((double)valor);
                if (p.StorageType == StorageType.String) return p.Set(valor.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Only String parameters are written; a null value is stored as "".
        /// </summary>
        private static bool TrySetTextParameter(Element e, string nome, string valor)
        {
            try
            {
                Parameter p = e != null ? e.LookupParameter(nome) : null;
                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String) return false;
                return p.Set(valor ?? string.Empty);
            }
            catch { return false; }
        }

        private static bool PathContainsOwner(IEnumerable<long> ownerPath, long ownerId)
        {
            // A null path never contains an owner.
            return ownerPath != null && ownerPath.Contains(ownerId);
        }

        /// <summary>
        /// Curves use their own ConnectorManager, and family instances use the one on their
        /// MEPModel. Elements with neither give an empty list.
        /// </summary>
        private static List<Connector> GetConnectorList(Element e)
        {
            List<Connector> lista = new List<Connector>();
            try
            {
                ConnectorManager cm = null;
                MEPCurve curva = e as MEPCurve;
                if (curva != null) cm = curva.ConnectorManager;
                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null) cm = fi.MEPModel.ConnectorManager;
                if (cm == null || cm.Connectors == null) return lista;
                foreach (Connector c in cm.Connectors)
                {
                    if (c != null) lista.Add(c);
                }
            }
            catch { }
            // An exception partway through the loop returns the connectors already added.
            return lista;
        }

        /// <summary>
        /// Point location, else the middle of the location curve, else the bounding-box centre;
        /// null when the element has none of them.
        /// </summary>
        private static XYZ GetElementCenter(Element e)
        {
            // Tries a LocationPoint first, then the midpoint of the location curve at normalized
            // parameter 0.5, then the centre of the model bounding box (no view passed).
            try
            {
                if (e == null) return null;
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null && lp.Point != null) return lp.Point;
                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null) return lc.Curve.Evaluate(0.5, true);
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null && bb.Min != null && bb.Max != null) return (bb.Min + bb.Max) * 0.5;
            }
            catch { }
            return null;
        }

        private static bool EhCategoria(Element e, BuiltInCategory categoria)
        {
            // Compares the integer value of the category id with the enum value, and any exception
            // gives false.
            try { return e != null && e.Category != null && BelravelIdInt(e.Category.Id) == (int)categoria; }
            catch { return false; }
        }

        /// <summary>
        /// Eletrodutos e eletrocalhas (leitos e perfilados são eletrocalhas no Revit).
        /// </summary>
        private static bool IsRunCarrier(Element e)
        {
            return EhCategoria(e, BuiltInCategory.OST_Conduit) || EhCategoria(e, BuiltInCategory.OST_CableTray);
        }

        /// <summary>
        /// Conexões e curvas de eletroduto ou eletrocalha e caixas de passagem: ligam os portadores
        /// no grafo sem serem origem nem destino de circuito.
        /// </summary>
        private bool IsPassThroughNode(Element e)
        {
            // Carriers are excluded first, so a conduit or tray run never counts as a pass-through
            // even if the later name or box checks would match it.
            if (e == null || IsRunCarrier(e)) return false;
            return EhCategoria(e, BuiltInCategory.OST_ConduitFitting) ||
                   EhCategoria(e, BuiltInCategory.OST_CableTrayFitting) ||
                   EhConexaoOuCurvaEletroduto(e) ||
                   BelravelEhCaixaPassagemAlvoAlimentador(e);
        }

        private bool IsPanelLike(Element e)
        {
            // Boxes that are targets of a feeder pass-through live in the Electrical Equipment
            // category, so they are excluded here to keep them from being treated as panels.
            return e is FamilyInstance &&
                   EhCategoria(e, BuiltInCategory.OST_ElectricalEquipment) &&
                   !BelravelEhCaixaPassagemAlvoAlimentador(e);
        }

        /// <summary>
        /// Dispositivo de fim de circuito: tomadas, luminárias, interruptores e demais aparelhos
        /// elétricos, ou qualquer instância ligada a um circuito que não seja painel nem passagem.
        /// </summary>
        private bool IsTerminalDevice(Element e)
        {
            // Panels and pass-throughs are ruled out before any category test.
            // HasElectricalSystemInfo then admits instances of other categories.
            if (!(e is FamilyInstance) || IsPanelLike(e) || IsPassThroughNode(e)) return false;
            return EhCategoria(e, BuiltInCategory.OST_ElectricalFixtures) ||
                   EhCategoria(e, BuiltInCategory.OST_LightingFixtures) ||
                   EhCategoria(e, BuiltInCategory.OST_LightingDevices) ||
                   EhCategoria(e, BuiltInCategory.OST_DataDevices) ||
                   EhCategoria(e, BuiltInCategory.OST_CommunicationDevices) ||
                   EhCategoria(e, BuiltInCategory.OST_FireAlarmDevices) ||
                   EhCategoria(e, BuiltInCategory.OST_SecurityDevices) ||
                   EhCategoria(e, BuiltInCategory.OST_TelephoneDevices) ||
                   EhCategoria(e, BuiltInCategory.OST_NurseCallDevices) ||
                   HasElectricalSystemInfo(e);
        }

        private bool IsElectricalSymbol(Element e)
        {
            return e is IndependentTag || IsAnotacaoFiacao(e);
        }

        /// <summary>
        /// Parece conexão ou curva só pelo nome: a categoria não é de conexão de eletroduto.
        /// </summary>
        private bool EhNomeConexaoOuCurvaEletroduto(Element e)
        {
            // True only when the name-based check matches an element outside the conduit fitting
            // category.
            return !EhCategoria(e, BuiltInCategory.OST_ConduitFitting) && EhConexaoOuCurvaEletroduto(e);
        }

        private bool IsRealFiacaoSegmentOrDirectCircuit(Element e)
        {
            // Conduit fittings are counted with the carriers; cable tray fittings are not.
            return IsRunCarrier(e) || EhCategoria(e, BuiltInCategory.OST_ConduitFitting);
        }

        /// <summary>
        /// Circuito base do rótulo, sem a letra do comando: "3a" dá "3", "1,3,5" fica igual.
        /// </summary>
        private static string ExtractBaseCircuit(string label)
        {
            // The regex strips trailing letters and any whitespace before them. "3a" and "3 a"
            // give "3", "12ab" gives "12", and "L1" stays "L1" because it ends in a digit.
            string txt = SafeString(label).Trim();
            if (txt.Length == 0) return string.Empty;
            return Regex.Replace(txt, @"\s*[A-Za-z]+$", string.Empty).Trim();
        }

        /// <summary>
        /// Sem circuito base não há rótulo; o sufixo do comando vai logo após o número.
        /// </summary>
        private static string BuildFinalLabel(string baseCircuit, string commandSuffix)
        {
            // Both parts are trimmed before joining, so base "3" with suffix " a" gives "3a".
            string b = SafeString(baseCircuit).Trim();
            if (b.Length == 0) return string.Empty;
            return b + SafeString(commandSuffix).Trim();
        }

        private static List<string> CleanupAcceptedLabels(IEnumerable<string> labels)
        {
            // Drops blanks, trims, removes case-insensitive duplicates (the first spelling wins)
            // and orders the rest with NaturalLabelComparer.
            return (labels ?? Enumerable.Empty<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, new NaturalLabelComparer())
                .ToList();
        }

        private static string BuildOwnersPreview(IEnumerable<long> owners)
        {
            List<long> lista = (owners ?? Enumerable.Empty<long>()).ToList();
            // At most the first 12 ids are joined with " > ", and " > ..." is added when there are
            // more. With 13 owners, the 13th is replaced by the ellipsis.
            string texto = string.Join(" > ", lista.Take(12).Select(x => x.ToString(CultureInfo.InvariantCulture)));
            return lista.Count > 12 ? texto + " > ..." : texto;
        }

        /// <summary>
        /// Busca em largura pelos nós do grafo: o caminho com menos arestas. EdgeOwners guarda o dono
        /// de cada aresta, alinhado com os pares de NodePath; OwnerPath só os donos positivos.
        /// </summary>
        private PathSearchResult FindShortestPathOwners(GraphBuildResult graph, string startNode, string endNode)
        {
            PathSearchResult resultado = new PathSearchResult();
            // The result comes back untouched when an input is missing or either node is absent
            // from Adjacency.
            if (graph == null || string.IsNullOrWhiteSpace(startNode) || string.IsNullOrWhiteSpace(endNode)) return resultado;
            if (!graph.Adjacency.ContainsKey(startNode) || !graph.Adjacency.ContainsKey(endNode)) return resultado;

            // Maps each reached node to its predecessor and the owner of the edge used to reach
            // it. Keys ignore case, like the visited set.
            var anterior = new Dictionary<string, Tuple<string, long>>(StringComparer.OrdinalIgnoreCase);
            var visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { startNode };
            var fila = new Queue<string>();
            fila.Enqueue(startNode);

            // Stops once endNode is marked visited. In a breadth-first search the first discovery
            // already has the fewest edges.
            while (fila.Count > 0 && !visitados.Contains(endNode))
            {
                string atual = fila.Dequeue();
                List<AdjEdge> arestas;
                if (!graph.Adjacency.TryGetValue(atual, out arestas) || arestas == null) continue;
                foreach (AdjEdge aresta in arestas)
                {
                    // HashSet.Add returns false for a node already seen, so each node keeps only
                    // its first predecessor.
                    if (aresta == null || string.IsNullOrWhiteSpace(aresta.ToNode) || !visitados.Add(aresta.ToNode)) continue;
                    anterior[aresta.ToNode] = Tuple.Create(atual, aresta.OwnerElementId);
                    fila.Enqueue(aresta.ToNode);
                }
            }

            if (!visitados.Contains(endNode)) return resultado;

            // Walks back from the end through anterior and then reverses both lists. If start
            // equals end the loop does not run, giving NodePath [end] and no owners. Example: A–B
            // owned by 10 and B–C owned by 0 give NodePath A,B,C, EdgeOwners 10,0 and OwnerPath
            // 10.
            List<string> nos = new List<string> { endNode };
            List<long> donos = new List<long>();
            string cursor = endNode;
            while (!StringEquals(cursor, startNode))
            {
                Tuple<string, long> passo = anterior[cursor];
                donos.Add(passo.Item2);
                cursor = passo.Item1;
                nos.Add(cursor);
            }
            nos.Reverse();
            donos.Reverse();

            resultado.Found = true;
            resultado.NodePath = nos;
            resultado.EdgeOwners = donos;
            // Owners of zero or less are left out of OwnerPath but kept in EdgeOwners, which stays
            // aligned with NodePath.
            resultado.OwnerPath = donos.Where(x => x > 0).ToList();
            return resultado;
        }

        /// <summary>
        /// Quantos donos distintos separam os dois conjuntos de nós: 0 quando se tocam, -1 quando
        /// não há caminho.
        /// </summary>
        private int ShortestOwnerDistanceBetweenNodeSets(GraphBuildResult graph, IEnumerable<string> startNodes, IEnumerable<string> endNodes)
        {
            PathSearchResult caminho = FindShortestPathBetweenNodeSets(graph, startNodes, endNodes);
            // Distinct makes an owner that spans several edges count once.
            return caminho.Found ? caminho.OwnerPath.Distinct().Count() : -1;
        }

        private void AdicionarLabelFallbackSemPainel(GraphBuildResult graph, SegmentAnalysisResult result, List<string> labels, string label, string motivo, long ownerId)
        {
            if (result == null || labels == null || string.IsNullOrWhiteSpace(label)) return;
            // The label is added to the list only once, but an Accepted entry is added on every
            // call.
            if (!labels.Contains(label, StringComparer.OrdinalIgnoreCase)) labels.Add(label);

            // The first terminal whose trimmed label matches supplies the circuit, panel and
            // device data. Without one, the base circuit comes from the label and the ids are 0.
            TerminalAttachment terminal = graph != null
                ? graph.Terminals.FirstOrDefault(t => t != null && StringEquals(SafeString(t.Label).Trim(), label.Trim()))
                : null;
            result.Accepted.Add(new AcceptedLabelInfo
            {
                Label = label,
                BaseCircuit = terminal != null ? terminal.BaseCircuit : ExtractBaseCircuit(label),
                TerminalId = terminal != null ? terminal.TerminalId : 0,
                PanelName = terminal != null ? terminal.PanelName : string.Empty,
                PanelElementId = terminal != null ? terminal.PanelElementId : 0,
                DeviceName = terminal != null ? terminal.DeviceName : string.Empty,
                Reason = motivo ?? string.Empty
            });
            // Debug line in the form BELRAVEL_FALLBACK_SEM_PAINEL;Owner=…;Label=…;Motivo=….
            result.DebugLines.Add("BELRAVEL_FALLBACK_SEM_PAINEL;Owner=" + ownerId.ToString(CultureInfo.InvariantCulture) + ";Label=" + label + ";Motivo=" + motivo);
        }

        /// <summary>
        /// Rótulos de comando de iluminação (com letra) que o trecho carrega sem estar no caminho
        /// do painel: o trecho fica entre o comando e a luminária, ou entre luminárias do mesmo
        /// comando.
        /// </summary>
        private List<string> ApplyLightingSpecificLabelResolution(GraphBuildResult graph, Element start, List<string> labels)
        {
            // Starts from the cleaned list, which is also what comes back when the graph or the
            // segment is missing.
            List<string> saida = CleanupAcceptedLabels(labels);
            if (graph == null || start == null) return saida;

            // Candidates are lighting or control terminals whose label ends in a letter, each
            // label taken once.
            foreach (string label in graph.Terminals
                .Where(t => t != null && (t.IsLighting || t.IsControlDevice) && HasLetterSuffix(SafeString(t.Label).Trim()))
                .Select(t => t.Label.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList())
            {
                if (saida.Contains(label, StringComparer.OrdinalIgnoreCase)) continue;
                if (IsExactControlToLightPathSegment(graph, start, label) || IsExactLightToLightPathSegment(graph, start, label))
                    saida.Add(label);
            }

            // Cleaned again so the added labels are deduplicated and sorted with the rest.
            return CleanupAcceptedLabels(saida);
        }

        /// <summary>
        /// Um trecho redundante (suas pontas continuam ligadas sem ele) não leva rótulos cujos
        /// caminhos comprovados do painel ao terminal não passam por ele.
        /// </summary>
        private List<string> RemoveLabelsFromRedundantBypassSegment(GraphBuildResult graph, Element start, List<string> labels, SegmentAnalysisResult result)
        {
            List<string> saida = CleanupAcceptedLabels(labels);
            try
            {
                if (graph == null || start == null || saida.Count == 0) return saida;
                // The segment's element id is the owner key used by ElementNodes and by the path
                // owners.
                long ownerId = BelravelIdInt(start.Id);
                List<string> nos;
                // Needs at least two graph nodes for the segment (its ends); otherwise the labels
                // stay as they are.
                if (!graph.ElementNodes.TryGetValue(ownerId, out nos) || nos == null || nos.Count < 2) return saida;

                // The segment counts as a bypass only when every other node of it can still be
                // reached from its first node without using its own edges.
                HashSet<string> alcancaveis = CollectReachableNodesSkippingOwner(graph, nos[0], ownerId);
                if (!nos.Skip(1).All(n => alcancaveis.Contains(n))) return saida;

                // Iterates over a copy because labels are removed from saida inside the loop.
                foreach (string label in saida.ToList())
                {
                    // A label stays if any terminal carrying it has a found panel path that passes
                    // through this segment.
                    bool comprovado = graph.Terminals
                        .Where(t => t != null && StringEquals(SafeString(t.Label).Trim(), label))
                        .Any(t =>
                        {
                            PathSearchResult caminho = BelravelV277ObterCaminhoTerminalPainel(graph, t);
                            return caminho != null && caminho.Found && PathContainsOwner(caminho.OwnerPath, ownerId);
                        });
                    if (comprovado) continue;

                    saida.Remove(label);
                    if (result != null)
                        result.DebugLines.Add("BELRAVEL_REMOVE_BYPASS_REDUNDANTE;Owner=" + ownerId.ToString(CultureInfo.InvariantCulture) + ";Label=" + label);
                }
            }
            catch { }
            // After an exception, labels removed before it stay removed.
            return saida;
        }

        /// <summary>
        /// O trecho alimenta em comum as luminárias de dois ou mais rótulos do mesmo circuito
        /// base: está no caminho até o painel de pelo menos dois deles.
        /// </summary>
        private bool IsSharedLightingSupplySegmentForBase(GraphBuildResult graph, Element start, string baseCircuit, List<string> labels)
        {
            if (graph == null || start == null || labels == null) return false;
            long ownerId = BelravelIdInt(start.Id);
            // Counts the labels that have at least one lighting terminal of this base circuit
            // whose panel path runs through the segment. Example: "3a" and "3b" both passing gives
            // 2, so the result is true.
            int rotulosNoTrecho = 0;
            foreach (string label in labels)
            {
                bool passa = graph.Terminals
                    .Where(t => t != null && t.IsLighting && StringEquals(t.BaseCircuit, baseCircuit) && StringEquals(SafeString(t.Label).Trim(), label))
                    .Any(t =>
                    {
                        PathSearchResult caminho = BelravelV277ObterCaminhoTerminalPainel(graph, t);
                        return caminho != null && caminho.Found && PathContainsOwner(caminho.OwnerPath, ownerId);
                    });
                if (passa) rotulosNoTrecho++;
            }
            return rotulosNoTrecho >= 2;
        }

        /// <summary>
        /// Ponto do eixo do eletroduto mais próximo do ponto escolhido, afastado das pontas pelo
        /// recuo quando o trecho é longo o bastante.
        /// </summary>
        private XYZ GetLeaderAttachPointOnConduit(Element conduit, XYZ pickedPoint, View view, double pullback)
        {
            try
            {
                LocationCurve lc = conduit != null ? conduit.Location as LocationCurve : null;
                // Without a location curve, the picked point is used, or the element centre when
                // nothing was picked.
                if (lc == null || lc.Curve == null) return pickedPoint ?? GetElementCenter(conduit);
                Curve curva = lc.Curve;
                XYZ p0 = curva.GetEndPoint(0);
                XYZ p1 = curva.GetEndPoint(1);
                double comprimento = p0.DistanceTo(p1);
                // With no pick or a zero-length curve, the curve midpoint is used.
                if (pickedPoint == null || comprimento < 1e-9) return curva.Evaluate(0.5, true);

                XYZ eixo = (p1 - p0).Normalize();
                // Projects the pick onto the axis and clamps it to [0, length]. When the run is
                // longer than twice the pullback, t is also kept at least one pullback from each
                // end. Example: length 10, pullback 1, projection 0.3 gives t = 1.
                double t = Math.Max(0.0, Math.Min(comprimento, (pickedPoint - p0).DotProduct(eixo)));
                double recuo = Math.Max(0.0, pullback);
                if (comprimento > 2.0 * recuo) t = Math.Max(recuo, Math.Min(comprimento - recuo, t));
                return p0 + eixo * t;
            }
            catch { return pickedPoint; }
        }

        /// <summary>
        /// Usa sempre a mesma ponta de seta fixa do projeto na linha de chamada do tipo.
        /// </summary>
        private void ForceArrowheadOnType(Document doc, ElementType tipo)
        {
            try
            {
                if (doc == null || tipo == null) return;
                // Takes the first element type in the document whose name matches
                // FIXED_ARROWHEAD_NAME, ignoring case. If there is none, the type is left
                // unchanged.
                Element ponta = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElementType))
                    .ToElements()
                    .FirstOrDefault(x => StringEquals(SafeName(x), FIXED_ARROWHEAD_NAME));
                if (ponta == null) return;
                // The English and the Portuguese parameter names are tried in turn. The first
                // writable ElementId parameter is set only when it differs, and then the method
                // returns. Writing needs an open transaction; otherwise the exception is
                // swallowed.
                foreach (string nome in new[] { "Leader Arrowhead", "Ponta de seta da linha de chamada" })
                {
                    Parameter p = tipo.LookupParameter(nome);
                    if (p == null || p.IsReadOnly || p.StorageType != StorageType.ElementId) continue;
                    if (p.AsElementId() != ponta.Id) p.Set(ponta.Id);
                    return;
                }
            }
            catch { }
        }

        /// <summary>
        /// Nome completo antigo do medidor (ex.: CD_PE1) pela Marca ou pelos Comentários; nunca só
        /// a numeração.
        /// </summary>
        private string BelravelV321NomeCompletoLegadoDoMedidor(Element medidor, string labelBase)
        {
            // Parameters are tried in priority order, and values made only of digits are skipped.
            // Example: with labelBase "1", "CD_PE1" is returned while "1" and "CD_PE2" are passed
            // over. A blank labelBase accepts the first non-numeric value.
            foreach (string nome in new[] { "Mark", "Marca", "Comments", "Comentários" })
            {
                string valor = ReadStringLikeParameter(medidor, nome).Trim();
                if (valor.Length == 0 || Regex.IsMatch(valor, @"^\d+$")) continue;
                string numero = SafeString(labelBase).Trim();
                if (numero.Length == 0 || valor.EndsWith(numero, StringComparison.OrdinalIgnoreCase)) return valor;
            }
            return string.Empty;
        }

        /// <summary>
        /// Eletrocalhas, eletrodutos e suas conexões do modelo: os portadores que podem guardar rotas.
        /// </summary>
        private List<Element> BelravelV352ColetarPortadoresModelo(Document doc)
        {
            // A null document gives an empty list through the null-collector check.
            return BelravelV352ColetarPortadores(doc != null ? new FilteredElementCollector(doc) : null);
        }

        private HashSet<string> BelravelV352IdsPortadoresVista(Document doc, View view)
        {
            // Holds the ElementId.ToString() text of carriers collected in the view, for
            // membership tests.
            return new HashSet<string>(
                BelravelV352ColetarPortadores(doc != null && view != null ? new FilteredElementCollector(doc, view.Id) : null)
                    .Select(x => x.Id.ToString()),
                StringComparer.OrdinalIgnoreCase);
        }

        private List<Element> BelravelV352ColetarPortadores(FilteredElementCollector coletor)
        {
            try
            {
                if (coletor == null) return new List<Element>();
                // Keeps elements that pass BelravelV329EhEletrocalhaOuConexao, one per integer id.
                // Any exception yields an empty list.
                return coletor
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(BelravelV329EhEletrocalhaOuConexao)
                    .GroupBy(x => BelravelIdInt(x.Id))
                    .Select(g => g.First())
                    .ToList();
            }
            catch { return new List<Element>(); }
        }

        private List<BelravelV356RotaSnapshot> BelravelV356CapturarRotasAntesDaFiacao(Document doc)
        {
            List<BelravelV356RotaSnapshot> snapshots = new List<BelravelV356RotaSnapshot>();
            // Only carriers that already hold at least one route line are recorded, each with its
            // ElementId and its lines.
            foreach (Element portador in BelravelV352ColetarPortadoresModelo(doc))
            {
                List<string> linhas = BelravelV329LerLinhasRotaEletrocalha(portador);
                if (linhas.Count > 0)
                    snapshots.Add(new BelravelV356RotaSnapshot { ElementoId = portador.Id, LinhasRota = linhas });
            }
            return snapshots;
        }

        /// <summary>
        /// Tabela de painel ligada ao próprio painel; null quando o painel ainda não tem tabela.
        /// </summary>
        private PanelScheduleView EncontrarTabelaPainelFiacao(Document doc, Element painel)
        {
            try
            {
                if (doc == null || painel == null) return null;
                // The first schedule that is not a template and whose panel is this element.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(PanelScheduleView))
                    .Cast<PanelScheduleView>()
                    .FirstOrDefault(x => !x.IsPanelScheduleTemplate() && x.GetPanel() == painel.Id);
            }
            catch { return null; }
        }

        private List<PainelQdcItemFiacao> ColetarPaineisQdcFiacao(Document doc)
        {
            List<PainelQdcItemFiacao> itens = new List<PainelQdcItemFiacao>();
            try
            {
                // Takes Electrical Equipment instances that pass IsPanelLike. Each one gets its
                // schedule, which may be null, giving an empty table name.
                foreach (Element painel in new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(IsPanelLike))
                {
                    PanelScheduleView tabela = EncontrarTabelaPainelFiacao(doc, painel);
                    itens.Add(new PainelQdcItemFiacao
                    {
                        Painel = painel,
                        NomePainel = GetPanelName(painel),
                        Tabela = tabela,
                        NomeTabela = tabela != null ? SafeName(tabela) : string.Empty
                    });
                }
            }
            catch { }
            // After an exception, the panels gathered so far are still returned, sorted by panel
            // name with NaturalLabelComparer.
            return itens.OrderBy(x => x.NomePainel, new NaturalLabelComparer()).ToList();
        }
    }
}
