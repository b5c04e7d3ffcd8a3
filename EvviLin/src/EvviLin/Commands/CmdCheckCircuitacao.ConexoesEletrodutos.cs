/*
 * Runs circuiting checks on a Revit model and appends "Atenção" alerts to a shared result object,
 * alongside geometric and text helpers for those checks. Each check method collects elements by
 * category and filters them with shared predicates. It then reports an element when it lacks a
 * command id, an upstream feeding system, a fixture with a matching id or a filled BELRAVEL id.
 * The conduit helpers decide whether a connector is joined, first through its connector references
 * and then by nearness to other conduits, connectors or bounding boxes. Text helpers pick filled
 * parameters, build panel grouping keys and normalize command ids so that "001A" and "A" compare
 * equal. Exceptions are caught throughout and replaced by a neutral result such as false, empty
 * text, double.MaxValue or "SEM_QDC".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Adds one alert for each collected switch or command element whose command id is blank
        /// after normalization. Internal, reserve and non-listable module families are skipped
        /// before the id is read.
        /// </summary>
        private static void VerificarInterruptoresSemIdComandoCircuitacao(
            Document doc,
            CheckCircuitacaoResultado resultado)
        {
            try
            {
                // With a missing document or result there is nowhere to read from or report to, so
                // the method returns without adding anything.
                if (doc == null || resultado == null)
                    return;

                foreach (Element cmd in ColetarComandosInterruptoresBelravel(doc))
                {
                    // The inner try isolates one element: an exception from any helper on it skips
                    // only that element, and the loop goes on with the next.
                    try
                    {
                        if (cmd == null)
                            continue;

                        if (DeveIgnorarFamiliaInternaOuReserva(cmd))
                            continue;

                        if (EhModuloInternoNaoListavel(cmd))
                            continue;

                        string idComando = ObterIdComando(cmd);
                        // Normalization keeps ids that have no letter suffix, so "12" stays "12"
                        // and counts as filled. Only empty or whitespace-only values reach the
                        // alert.
                        string idNormalizado = NormalizarIdComando(idComando);

                        // Any non-blank normalized id counts as present, even if no fixture
                        // carries it; that mismatch is reported by
                        // VerificarComandosSemLuminariaAssociada.
                        if (!string.IsNullOrWhiteSpace(idNormalizado))
                            continue;

                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Interruptor sem ID de comando",
                            Elemento = ObterNomeElemento(cmd),
                            ElementIdValue = BelravelIdInt(cmd.Id),
                            Descricao = "O interruptor/comando não possui ID de comando preenchido. Revise a associação com a luminária antes de seguir para a fiação."
                        });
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
        /// Warns about panel-like electrical equipment that has no upstream electrical system,
        /// using two passes that are tried in order.
        /// </summary>
        private static void VerificarQdcSemAlimentadorCircuitacao(
            Document doc,
            CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                // Equipment is collected once here, and every electrical system in the document is
                // collected once below. The fallback pass reuses that system list for every panel,
                // so its worst-case cost is equipment count times system count.
                List<Element> equipamentos = ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment);

                /*
                 * Observação importante:
                 * "Alimentador" não significa necessariamente cabo fisicamente conectado ao quadro.
                 * No Revit, em muitos projetos, o alimentador PN300/... existe como ElectricalSystem
                 * associado ao QDC através da base equipment, mesmo quando o cabo físico atravessa/pula
                 * conectores.
                 *
                 * Por isso, aqui a verificação é de continuidade do sistema elétrico:
                 *   1. Primeiro consideramos válido se o QDC tem algum ElectricalSystem a montante
                 *      associado pela base equipment.
                 *   2. Se não encontrar por esse caminho, tentamos outro:
                 *      ElectricalSystem onde o QDC aparece participando como elemento.
                 *   3. Não avaliamos bitola, seção, dados do fio, cabo ligado ou não ligado.
                 */

                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList();

                // Each panel is checked inside its own try, so a failure on one panel only drops
                // that panel's possible alert.
                foreach (Element qdcBase in equipamentos)
                {
                    try
                    {
                        if (qdcBase == null)
                            continue;

                        // These are the same exclusion filters as in the switch check, and they
                        // run before the name test.
                        if (DeveIgnorarFamiliaInternaOuReserva(qdcBase))
                            continue;

                        if (EhModuloInternoNaoListavel(qdcBase))
                            continue;

                        /*
                         * Evita falso positivo em medidor/padrão de entrada/CELESC.
                         * O medidor normalmente fica depois da SE/CELESC e antes dos QDPs.
                         * Nesse ponto pode não existir alimentador montante ainda, porque
                         * ele é o início da cadeia de alimentação.
                         */
                        if (EhMedidorOuPadraoEntrada(qdcBase))
                            continue;

                        // The markers below are lowercase, so a match depends on the search text
                        // containing them in lowercase.
                        string nomeCheck = GetElementSearchText(qdcBase);

                        // Only equipment whose search text contains one of these four markers is
                        // treated as a panel. Equipment without any of them is never reported,
                        // whatever its wiring.
                        bool pareceQdc =
                            nomeCheck.Contains("qdc") ||
                            nomeCheck.Contains("quadro") ||
                            nomeCheck.Contains("qgbt") ||
                            nomeCheck.Contains("painel");

                        if (!pareceQdc)
                            continue;

                        // Either pass can set this flag, and once it is true the panel produces no
                        // alert.
                        bool temAlimentadorMontante = false;

                        FamilyInstance fi = qdcBase as FamilyInstance;

                        // First pass, over the systems the panel's own MEP model belongs to. A
                        // system counts as the feeder when it is not empty or reserve and its
                        // BaseEquipment is a different element, meaning the panel is a load on
                        // that system rather than its source.
                        if (fi != null && fi.MEPModel != null)
                        {
                            try
                            {
                                ISet<ElectricalSystem> sistemasEquip =
                                    fi.MEPModel.GetElectricalSystems();

                                if (sistemasEquip != null)
                                {
                                    foreach (ElectricalSystem sEquip in sistemasEquip)
                                    {
                                        if (sEquip == null)
                                            continue;

                                        if (IsCircuitoVazioOuReserva(sEquip))
                                            continue;

                                        Element baseEquip = null;

                                        try
                                        {
                                            // A failing BaseEquipment read leaves baseEquip null,
                                            // so that system is skipped instead of ending the
                                            // pass.
                                            baseEquip = sEquip.BaseEquipment;
                                        }
                                        catch
                                        {
                                        }

                                        if (baseEquip == null)
                                            continue;

                                        // A system whose base is this same panel is one of the
                                        // panel's outgoing circuits and cannot be its feeder.
                                        if (baseEquip.Id == qdcBase.Id)
                                            continue;

                                        temAlimentadorMontante = true;
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        // Second pass, run only when the first found nothing. It scans every
                        // system in the document for one that is based on another element and
                        // lists this panel among its Elements.
                        if (!temAlimentadorMontante)
                        {
                            foreach (ElectricalSystem sistema in sistemas)
                            {
                                if (sistema == null)
                                    continue;

                                if (IsCircuitoVazioOuReserva(sistema))
                                    continue;

                                Element baseEquip = null;

                                try
                                {
                                    baseEquip = sistema.BaseEquipment;
                                }
                                catch
                                {
                                }

                                if (baseEquip == null)
                                    continue;

                                // As in the first pass, systems sourced by the panel itself are
                                // excluded before the costlier membership scan.
                                if (baseEquip.Id == qdcBase.Id)
                                    continue;

                                bool qdcParticipaSistema = false;

                                try
                                {
                                    ElementSet elementosSistema = sistema.Elements;

                                    if (elementosSistema != null)
                                    {
                                        // Membership is decided by comparing element ids; the
                                        // first match ends the scan.
                                        foreach (Element e in elementosSistema)
                                        {
                                            if (e == null)
                                                continue;

                                            if (e.Id == qdcBase.Id)
                                            {
                                                qdcParticipaSistema = true;
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch
                                {
                                }

                                // A system based elsewhere that does not contain this panel says
                                // nothing about it, so the search moves to the next system.
                                if (!qdcParticipaSistema)
                                    continue;

                                temAlimentadorMontante = true;
                                break;
                            }
                        }

                        // Panels with a feeder found by either pass end here; only the rest reach
                        // the alert.
                        if (temAlimentadorMontante)
                            continue;

                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "QDC sem alimentador",
                            Elemento = ObterNomeElemento(qdcBase),
                            ElementIdValue = BelravelIdInt(qdcBase.Id),
                            Descricao = "O QDC/quadro não possui circuito alimentador a montante identificado no Revit. Este check verifica a associação elétrica do alimentador, não seção de cabo nem dados de dimensionamento."
                        });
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
        /// Reports commands whose normalized id matches no lighting fixture's normalized id.
        /// Commands with a blank id are skipped here, so they produce no alert from this check.
        /// </summary>
        private static void VerificarComandosSemLuminariaAssociada(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                // The set holds normalized fixture ids, so "001A" on a fixture and "A" on a switch
                // both become "a" and match. Blank fixture ids are left out, so they can never
                // satisfy a command.
                HashSet<string> idsLuminaria = new HashSet<string>(
                    ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures)
                        .Select(l => NormalizarIdComando(ObterIdComando(l)))
                        .Where(v => !string.IsNullOrWhiteSpace(v)));

                // This loop has no per-element try. An exception on one command ends the loop
                // through the outer catch, and alerts already added stay in the result.
                foreach (Element cmd in ColetarComandosInterruptoresBelravel(doc))
                {
                    if (cmd == null)
                        continue;

                    string id = NormalizarIdComando(ObterIdComando(cmd));

                    if (string.IsNullOrWhiteSpace(id))
                        continue;

                    if (idsLuminaria.Contains(id))
                        continue;

                    resultado.Alertas.Add(new CheckCircuitacaoAlerta
                    {
                        Severidade = "Atenção",
                        Tipo = "Comando sem luminária associada",
                        Elemento = ObterNomeElemento(cmd),
                        ElementIdValue = BelravelIdInt(cmd.Id),
                        Descricao = "O comando/interruptor possui ID, mas nenhuma luminária com o mesmo ID foi encontrada."
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Alerts on lighting elements in the BELRAVEL/V8/wiring flow that have no command id.
        /// Electrical fixtures and lighting devices are also collected, but only items in the
        /// lighting-fixtures category can pass the filter.
        /// </summary>
        private static void VerificarParametrosBelravelObrigatorios(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                // Collecting three categories does not widen the check, because
                // IsLightingElementByCategory below admits only lighting fixtures.
                List<Element> itens = new List<Element>();
                itens.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                itens.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));
                itens.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingDevices));

                foreach (Element e in itens)
                {
                    if (e == null) continue;

                    string flat = GetElementSearchText(e);
                    // Both conditions must hold: one of the flow keywords appears in the element's
                    // search text, and the category is lighting fixtures.
                    bool pareceLuminariaBelravelOuCircuitacao =
                        (flat.Contains("belravel") || flat.Contains("v8") || flat.Contains("fiacao") || flat.Contains("fiação")) &&
                        IsLightingElementByCategory(e);

                    if (!pareceLuminariaBelravelOuCircuitacao)
                        continue;

                    // Unlike the command checks, the raw id is tested without normalization, so
                    // any non-blank value counts as filled.
                    string id = ObterIdComando(e);

                    if (!string.IsNullOrWhiteSpace(id))
                        continue;

                    resultado.Alertas.Add(new CheckCircuitacaoAlerta
                    {
                        Severidade = "Atenção",
                        Tipo = "Parâmetro BELRAVEL vazio",
                        Elemento = ObterNomeElemento(e),
                        ElementIdValue = BelravelIdInt(e.Id),
                        Descricao = "Luminária do fluxo BELRAVEL/V8 sem ID de comando preenchido."
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects every non-null connector of the conduit, with no filter on connector type or
        /// position. A null conduit or manager gives an empty list, and connectors gathered before
        /// an exception are kept.
        /// </summary>
        private static List<Connector> GetConduitEndConnectors(Conduit conduit)
        {
            List<Connector> conns = new List<Connector>();

            try
            {
                if (conduit == null || conduit.ConnectorManager == null)
                    return conns;

                ConnectorSet set = conduit.ConnectorManager.Connectors;
                if (set == null)
                    return conns;

                foreach (Connector connector in set)
                {
                    if (connector == null)
                        continue;

                    conns.Add(connector);
                }
            }
            catch
            {
            }

            return conns;
        }

        /// <summary>
        /// Decides whether a conduit connector is connected. It returns true at the first entry in
        /// AllRefs that is owned by a different element. Otherwise, for a connector owned by a
        /// conduit, it returns the geometric test at the connector origin. Any other owner with no
        /// foreign reference gives false.
        /// </summary>
        private static bool ConectorTemLigacaoValida(Connector c)
        {
            try
            {
                if (c == null)
                    return false;

                /*
                 * Caso ideal: o conector está oficialmente conectado a outro conector.
                 * Isso vale bem para eletrodutos que realmente encostaram na caixa/conduíte.
                 */
                ConnectorSet refs = c.AllRefs;

                if (refs != null)
                {
                    foreach (Connector other in refs)
                    {
                        if (other == null)
                            continue;

                        // A reference whose owner cannot be read cannot be compared, so it is not
                        // counted as a link.
                        if (other.Owner == null || c.Owner == null)
                            continue;

                        // References back to the same element, such as the conduit's other end, do
                        // not count as a link to something else.
                        if (other.Owner.Id == c.Owner.Id)
                            continue;

                        return true;
                    }
                }

                Element owner = c.Owner;
                // The document comes from the owner, so a connector with no owner cannot reach the
                // geometric fallback and returns false.
                Document doc = owner != null ? owner.Document : null;
                Conduit conduit = owner as Conduit;

                /*
                 * Caso de export massivo: alguns conectores de ponta ficam disponíveis,
                 * mas o eletroduto visualmente termina dentro/encostado na caixa/equipamento próximo.
                 * Nesse caso, em vez de chutar nome do parâmetro, validamos geometria:
                 *   - endpoint próximo de conector de caixa/luminária/switch/equipamento;
                 *   - endpoint próximo de outro eletroduto;
                 *   - endpoint dentro da bounding box de caixa/luminária/switch/equipamento.
                 */
                if (doc != null && conduit != null)
                {
                    // This is reached only when no foreign reference exists, and the geometry
                    // result is returned as is.
                    return PontaEletrodutoTemConexaoGeometrica(doc, conduit, c.Origin);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Tests a conduit end point in three ways and returns at the first hit. It accepts an
        /// endpoint of another conduit within the connector margin, then a connector of a
        /// target-category family instance within that margin, then that element's bounding box
        /// grown by the larger margin. It returns false on null input or any exception.
        /// </summary>
        private static bool PontaEletrodutoTemConexaoGeometrica(Document doc, Conduit conduit, XYZ ponto)
        {
            try
            {
                if (doc == null || conduit == null || ponto == null)
                    return false;

                /*
                 * Tolerâncias pensadas para projeto elétrico real.
                 * Unidade interna do Revit: pés.
                 * 90 mm corrige diferença de nível/caixa sem aceitar eletroduto longe.
                 */
                double tolConector = MmToFeetCheck(90.0);
                // The box margin is larger than the connector margin, so the box test also accepts
                // ends that lie somewhat outside an element's extents on each axis.
                double tolBBox = MmToFeetCheck(120.0);

                /*
                 * Outro eletroduto próximo.
                 */
                List<Conduit> outrosEletrodutos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Where(e => e != null && e.Id != conduit.Id)
                    .ToList();

                // Only the two curve endpoints of each other conduit are compared, not points
                // along it. An end that touches the middle of another conduit is therefore not
                // found by this loop. Every call collects all conduits again, so the cost grows
                // with the conduit count for each connector tested.
                foreach (Conduit outro in outrosEletrodutos)
                {
                    LocationCurve lc = outro.Location as LocationCurve;

                    if (lc == null || lc.Curve == null)
                        continue;

                    XYZ outroP0 = lc.Curve.GetEndPoint(0);
                    XYZ outroP1 = lc.Curve.GetEndPoint(1);

                    if (outroP0 != null && outroP0.DistanceTo(ponto) <= tolConector)
                        return true;

                    if (outroP1 != null && outroP1.DistanceTo(ponto) <= tolConector)
                        return true;
                }

                /*
                 * Conexão de eletroduto, caixa, luminária, comando/switch, equipamento e modelo genérico.
                 * Primeiro procura conector próximo; se não achar, aceita ponto tocando
                 * bounding box do equipamento com tolerância maior.
                 */
                List<BuiltInCategory> categoriasAlvo = new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_ConduitFitting,
                    BuiltInCategory.OST_ElectricalFixtures,
                    BuiltInCategory.OST_LightingFixtures,
                    BuiltInCategory.OST_LightingDevices,
                    BuiltInCategory.OST_ElectricalEquipment,
                    BuiltInCategory.OST_GenericModel
                };

                // Categories are tested in list order and each is collected anew on every call.
                // Within a category, each element gets the connector test before the box test.
                foreach (BuiltInCategory cat in categoriasAlvo)
                {
                    List<Element> elems = new FilteredElementCollector(doc)
                        .OfCategory(cat)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(e => e != null)
                        .ToList();

                    foreach (Element e in elems)
                    {
                        if (ElementoTemConectorProximo(e, ponto, tolConector))
                            return true;

                        // The box test covers every element in these categories, including ones
                        // without MEP connectors, such as generic models.
                        if (PontoTocaBoundingBoxElemento(e, ponto, tolBBox))
                            return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true when any connector of the element's MEP model lies within the tolerance as
        /// a 3D distance. Elements that are not family instances, or that lack an MEP model or
        /// connector manager, give false.
        /// </summary>
        private static bool ElementoTemConectorProximo(Element e, XYZ ponto, double tolerancia)
        {
            try
            {
                if (e == null || ponto == null)
                    return false;

                FamilyInstance fi = e as FamilyInstance;

                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    return false;

                ConnectorSet conns = fi.MEPModel.ConnectorManager.Connectors;

                if (conns == null)
                    return false;

                foreach (Connector cc in conns)
                {
                    if (cc == null || cc.Origin == null)
                        continue;

                    if (cc.Origin.DistanceTo(ponto) <= tolerancia)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Uses the model-space box (null view) grown by the tolerance on all six sides; the point
        /// must lie inside on all three axes. For example, a box spanning X from 0 to 1 ft with
        /// tolerance 0.2 ft accepts X from -0.2 to 1.2 ft.
        /// </summary>
        private static bool PontoTocaBoundingBoxElemento(Element e, XYZ ponto, double tolerancia)
        {
            try
            {
                if (e == null || ponto == null)
                    return false;

                BoundingBoxXYZ bb = e.get_BoundingBox(null);

                if (bb == null)
                    return false;

                return
                    ponto.X >= bb.Min.X - tolerancia && ponto.X <= bb.Max.X + tolerancia &&
                    ponto.Y >= bb.Min.Y - tolerancia && ponto.Y <= bb.Max.Y + tolerancia &&
                    ponto.Z >= bb.Min.Z - tolerancia && ponto.Z <= bb.Max.Z + tolerancia;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when any reference point of the element lies within the tolerance of any
        /// curve, measured in plan without Z. A null or empty curve list, or an element with no
        /// reference points, gives false.
        /// </summary>
        private static bool ElementoTemEletrodutoProximoEmPlanta(Element e, List<Curve> eletrodutos, double tolerancia)
        {
            try
            {
                if (e == null || eletrodutos == null || eletrodutos.Count == 0)
                    return false;

                // The candidate points come from ObterPontosReferenciaElemento: location,
                // connector origins, box center and four box corners.
                List<XYZ> pontos = ObterPontosReferenciaElemento(e);

                if (pontos.Count == 0)
                    return false;

                foreach (XYZ p in pontos)
                {
                    if (p == null)
                        continue;

                    foreach (Curve c in eletrodutos)
                    {
                        if (c == null)
                            continue;

                        // Curves are treated as straight segments between their endpoints here, so
                        // an arc is measured by its chord.
                        double dist = DistanciaPontoCurvaEmPlanta(p, c);

                        if (dist <= tolerancia)
                            return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Gathers candidate points: the location or center from GetElementCenterOrLocation, each
        /// MEP connector origin, then the bounding-box center and its four plan corners. Duplicates
        /// are not removed, so the center can appear twice. A null element or an early exception
        /// gives an empty list or the points found so far.
        /// </summary>
        private static List<XYZ> ObterPontosReferenciaElemento(Element e)
        {
            List<XYZ> pontos = new List<XYZ>();

            try
            {
                if (e == null)
                    return pontos;

                XYZ centro = GetElementCenterOrLocation(e);

                if (centro != null)
                    pontos.Add(centro);

                FamilyInstance fi = e as FamilyInstance;

                if (fi != null && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                {
                    ConnectorSet conns = fi.MEPModel.ConnectorManager.Connectors;

                    if (conns != null)
                    {
                        foreach (Connector c in conns)
                        {
                            if (c == null || c.Origin == null)
                                continue;

                            pontos.Add(c.Origin);
                        }
                    }
                }

                BoundingBoxXYZ bb = e.get_BoundingBox(null);

                if (bb != null)
                {
                    // All five box points use the mid Z of the box, so only X and Y differ between
                    // them. Plan distances ignore Z in any case.
                    pontos.Add(new XYZ((bb.Min.X + bb.Max.X) / 2.0, (bb.Min.Y + bb.Max.Y) / 2.0, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Min.X, bb.Min.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Min.X, bb.Max.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Max.X, bb.Min.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                    pontos.Add(new XYZ(bb.Max.X, bb.Max.Y, (bb.Min.Z + bb.Max.Z) / 2.0));
                }
            }
            catch
            {
            }

            return pontos;
        }

        /// <summary>
        /// Returns the plan distance from p to the straight segment between the curve's endpoints,
        /// dropping Z from every point. It returns double.MaxValue for null input, missing
        /// endpoints or any exception.
        /// </summary>
        private static double DistanciaPontoCurvaEmPlanta(XYZ p, Curve c)
        {
            try
            {
                if (p == null || c == null)
                    return double.MaxValue;

                XYZ a = c.GetEndPoint(0);
                XYZ b = c.GetEndPoint(1);

                if (a == null || b == null)
                    return double.MaxValue;

                XYZ ap = new XYZ(p.X - a.X, p.Y - a.Y, 0);
                XYZ ab = new XYZ(b.X - a.X, b.Y - a.Y, 0);

                // This is the squared plan length of the segment, compared without a square root.
                double ab2 = ab.X * ab.X + ab.Y * ab.Y;

                // A segment that collapses in plan, for example a vertical conduit whose ends
                // share X and Y, falls back to the distance from p to its start point.
                if (ab2 < 1e-12)
                    return Math.Sqrt(ap.X * ap.X + ap.Y * ap.Y);

                // t is where p projects onto the segment line, as a fraction from a to b. Clamping
                // it to 0..1 keeps the nearest point on the segment. With a=(0,0), b=(10,0) and
                // p=(15,3), t=1.5 is clamped to 1, the nearest point is (10,0) and the distance is
                // √34 ≈ 5.83.
                double t = (ap.X * ab.X + ap.Y * ab.Y) / ab2;

                if (t < 0)
                    t = 0;

                if (t > 1)
                    t = 1;

                double x = a.X + ab.X * t;
                double y = a.Y + ab.Y * t;

                double dx = p.X - x;
                double dy = p.Y - y;

                return Math.Sqrt(dx * dx + dy * dy);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// Picks one representative point: the LocationPoint, then the midpoint of the location
        /// curve's endpoints, then the bounding-box center. It returns null when none is available.
        /// A null element throws inside the try and also returns null.
        /// </summary>
        private static XYZ GetElementCenterOrLocation(Element e)
        {
            try
            {
                LocationPoint lp = e.Location as LocationPoint;

                if (lp != null)
                    return lp.Point;

                LocationCurve lc = e.Location as LocationCurve;

                // This is the midpoint of the two endpoints, so for an arc it lies on the chord
                // rather than on the curve.
                if (lc != null && lc.Curve != null)
                    return (lc.Curve.GetEndPoint(0) + lc.Curve.GetEndPoint(1)) / 2.0;

                BoundingBoxXYZ bb = e.get_BoundingBox(null);

                if (bb != null)
                    return (bb.Min + bb.Max) / 2.0;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the 3D distance from p to the point that Curve.Project gives on the curve. A
        /// null input, an empty projection or an exception gives double.MaxValue.
        /// </summary>
        private static double DistanciaPontoCurva(XYZ p, Curve c)
        {
            try
            {
                if (p == null || c == null)
                    return double.MaxValue;

                IntersectionResult ir = c.Project(p);

                if (ir == null || ir.XYZPoint == null)
                    return double.MaxValue;

                return p.DistanceTo(ir.XYZPoint);
            }
            catch
            {
                return double.MaxValue;
            }
        }

        /// <summary>
        /// True only when the element's category id, through BelravelIdInt, equals the
        /// OST_ElectricalEquipment enum value. A missing category or an exception gives false.
        /// </summary>
        private static bool IsElectricalEquipmentLike(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                return BelravelIdInt(e.Category.Id) == (long)BuiltInCategory.OST_ElectricalEquipment;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Classifies a conduit type name by lowercase substrings, and null is read as empty,
        /// giving false. Flexible markers are tested first and win, so "PVC flexível" returns false
        /// even though it contains "pvc". Names matching neither list are treated as not rigid.
        /// </summary>
        private static bool TipoEletrodutoEhRigido(string nomeTipo)
        {
            try
            {
                string s = (nomeTipo ?? string.Empty).ToLowerInvariant();

                if (
                    s.Contains("flex") ||
                    s.Contains("corrug") ||
                    s.Contains("corrugado") ||
                    s.Contains("mangueira"))
                {
                    return false;
                }

                return
                    s.Contains("rígido") ||
                    s.Contains("rigido") ||
                    s.Contains("rosc") ||
                    s.Contains("pvc") ||
                    s.Contains("galvan") ||
                    s.Contains("emt") ||
                    s.Contains("imc") ||
                    s.Contains("rigid");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first value that ValorEletricoParecePreenchido accepts, or empty text. The
        /// first pass reads each exact name through ObterParametroTexto in the given order. The
        /// second pass walks every parameter of the element and accepts any whose lowercased name
        /// contains one of the names.
        /// </summary>
        private static string ObterPrimeiroParametroPreenchido(Element e, params IEnumerable<string> nomes)
        {
            try
            {
                if (e == null || nomes == null)
                    return string.Empty;

                foreach (string nome in nomes)
                {
                    string val = ObterParametroTexto(e, nome);

                    if (ValorEletricoParecePreenchido(val))
                        return val;
                }

                /*
                 * Busca tolerante por nome parcial. Alguns projetos salvam como:
                 * Panel, Panel Name, Sistema, Circuito, Diagrama etc.
                 */
                foreach (Parameter p in e.Parameters)
                {
                    // Each parameter is read inside its own try, so one unreadable parameter does
                    // not stop the loose search.
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string defName = (p.Definition.Name ?? string.Empty).ToLowerInvariant();

                        // In the loose pass the order of e.Parameters decides the winner, not the
                        // order of the names. Any parameter whose name merely contains "qdc" or
                        // "panel" can match.
                        foreach (string nome in nomes)
                        {
                            string alvo = (nome ?? string.Empty).ToLowerInvariant();

                            if (string.IsNullOrWhiteSpace(alvo))
                                continue;

                            if (!defName.Contains(alvo))
                                continue;

                            // Non-string parameters are read as their display text, so numeric or
                            // id parameters can also match if that text passes the filter.
                            string val = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();

                            if (ValorEletricoParecePreenchido(val))
                                return val;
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

            return string.Empty;
        }

        /// <summary>
        /// Treats blank text and placeholder values as not filled. The dash and zero forms must
        /// match exactly. The unnamed, "none" and "not defined" markers are substring tests, so any
        /// value merely containing "none" or "nenhum" is also rejected.
        /// </summary>
        private static bool ValorEletricoParecePreenchido(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor))
                    return false;

                // Trimming and lowercasing first let " 0 MM " match "0 mm" and "<Unnamed>" match
                // "<unnamed>".
                string s = valor.Trim().ToLowerInvariant();

                if (
                    s == "-" ||
                    s == "0" ||
                    s == "0 a" ||
                    s == "0mm" ||
                    s == "0 mm" ||
                    s.Contains("<não nomeado>") ||
                    s.Contains("<unnamed>") ||
                    s.Contains("none") ||
                    s.Contains("nenhum") ||
                    s.Contains("não definido") ||
                    s.Contains("nao definido"))
                {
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
        /// True only when the element's category id, through BelravelIdInt, equals the
        /// OST_LightingFixtures enum value. Lighting devices and electrical fixtures give false.
        /// </summary>
        private static bool IsLightingElementByCategory(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                return BelravelIdInt(e.Category.Id) == (long)BuiltInCategory.OST_LightingFixtures;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a grouping key. If any electrical system has a base, the key is
        /// "PANEL_ID_&lt;id&gt;" from the first one found. Otherwise it is the normalized panel text;
        /// without panel text, the reference level id and the position in plan are joined to it.
        /// </summary>
        private static string ObterChaveQdcOuPainelUnicaDoElemento(Element e)
        {
            try
            {
                if (e == null)
                    return "SEM_QDC";

                /*
                 * Preferência de grupo elétrico:
                 * se o elemento participa de ElectricalSystem, usar o ElectricalSystem.BaseEquipment.Id.
                 */
                if (e is FamilyInstance fi && fi.MEPModel != null)
                {
                    ISet<ElectricalSystem> sistemasEquip = null;

                    try
                    {
                        sistemasEquip = fi.MEPModel.GetElectricalSystems();
                    }
                    catch
                    {
                        sistemasEquip = null;
                    }

                    // The first system with a valid base wins. Which system that is depends on the
                    // set's iteration order when the element belongs to several.
                    if (sistemasEquip != null)
                    {
                        foreach (ElectricalSystem sEquip in sistemasEquip)
                        {
                            if (sEquip == null)
                                continue;

                            try
                            {
                                Element baseEquip = sEquip.BaseEquipment;

                                // Base equipment with an invalid id is skipped, letting the next
                                // system or the text-based key apply.
                                if (baseEquip != null && baseEquip.Id != ElementId.InvalidElementId)
                                    return "PANEL_ID_" + BelravelIdInt(baseEquip.Id);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                /*
                 * Caso contrário, a chave é o texto normalizado do QDC/Painel.
                 */
                string qdc = NormalizarChaveQdcCheck(ObterQdcOuPainelDoElemento(e));

                /*
                 * Complementa com o nível de referência.
                 */
                string nivelKey = string.Empty;

                try
                {
                    // The level part comes from the instance reference level. Elements without
                    // that parameter, or with an invalid id, get no level suffix.
                    Parameter pLevel = e.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM);

                    if (pLevel != null)
                    {
                        ElementId lideId = pLevel.AsElementId();

                        if (lideId != null && lideId != ElementId.InvalidElementId)
                            nivelKey = "_NIVEL_" + BelravelIdInt(lideId);
                    }
                }
                catch
                {
                }

                /*
                 * Complementa com a posição em planta, arredondada.
                 */
                XYZ centro = GetElementCenterOrLocation(e);

                string locKey = string.Empty;

                if (centro != null)
                {
                    // Feet are multiplied by 0.3048 and rounded, so positions are bucketed to
                    // whole meters. For example, X = 10 ft → 3.048 → 3.
                    int x = (int)Math.Round(centro.X * 0.3048);
                    int y = (int)Math.Round(centro.Y * 0.3048);

                    locKey = "_LOC_" + x + "_" + y;
                }

                // With no panel text the prefix is "sem_qdc" ("semqdc" when the fallback
                // "SEM_QDC" is normalized), so panel-less elements are split only by level and
                // position; elements with panel text are grouped by it alone.
                bool semQdc = qdc == "semqdc" || qdc == "sem_qdc";
                return semQdc ? qdc + nivelKey + locKey : qdc;
            }
            catch
            {
                // Any exception yields the same bucket as an element with no panel, so failing
                // elements are grouped together.
                return "SEM_QDC";
            }
        }

        /// <summary>
        /// Finds a panel label in order: exact or loose matches of the panel names on the element,
        /// then for each of its electrical systems the base equipment's name and then panel-like
        /// parameters on the system itself. When nothing is found it returns "SEM_QDC".
        /// </summary>
        private static string ObterQdcOuPainelDoElemento(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                string direto = ObterPrimeiroParametroPreenchido(
                    e,
                    new[]
                    {
                        "QDC",
                        "Qdc",
                        "Quadro",
                        "Painel",
                        "Panel",
                        "Panel Name",
                        "Nome do Painel",
                        "Nome do painel",
                        "QDC / Painel",
                        "QDC/Painel",
                        "V8_QDC",
                        "V8_Painel",
                        "V8C_QDC",
                        "V8C_Painel"
                    });

                // Values are trimmed before they are returned; the normalizer trims again and
                // removes inner separators.
                if (!string.IsNullOrWhiteSpace(direto))
                    return direto.Trim();

                /*
                 * Se existir sistema elétrico, tenta Panel/Painel/BaseEquipment no sistema.
                 * Alguns QDCs ficam no parâmetro do sistema e não no elemento.
                 */
                if (e is FamilyInstance fi && fi.MEPModel != null)
                {
                    ISet<ElectricalSystem> sistemas = null;

                    try
                    {
                        sistemas = fi.MEPModel.GetElectricalSystems();
                    }
                    catch
                    {
                        sistemas = null;
                    }

                    if (sistemas != null)
                    {
                        // Each system is tried completely, first its base name and then its own
                        // parameters, before the next system is considered.
                        foreach (ElectricalSystem sist in sistemas)
                        {
                            if (sist == null)
                                continue;

                            try
                            {
                                Element baseEquip = sist.BaseEquipment;

                                if (baseEquip != null)
                                {
                                    string nomeBase = ObterNomeElemento(baseEquip);

                                    // When a base exists and has a name, its name wins over any
                                    // panel parameter on the system.
                                    if (!string.IsNullOrWhiteSpace(nomeBase))
                                        return nomeBase.Trim();
                                }
                            }
                            catch
                            {
                            }

                            string vSistema = ObterPrimeiroParametroPreenchido(
                                sist,
                                new[]
                                {
                                    "Panel",
                                    "Panel Name",
                                    "Painel",
                                    "Nome do Painel",
                                    "QDC",
                                    "Quadro"
                                });

                            if (!string.IsNullOrWhiteSpace(vSistema))
                                return vSistema.Trim();
                        }
                    }
                }
            }
            catch
            {
            }

            // This fallback is also reached when an exception escapes any step above.
            return "SEM_QDC";
        }

        /// <summary>
        /// Builds a comparable panel key by trimming, lowercasing and removing spaces, hyphens,
        /// underscores, slashes and backslashes. For example, "QDC-01 / Térreo" becomes
        /// "qdc01térreo". Blank input, or input made only of separators, yields "sem_qdc".
        /// </summary>
        private static string NormalizarChaveQdcCheck(string qdc)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(qdc))
                    return "sem_qdc";

                string s = qdc.Trim().ToLowerInvariant();

                s = s.Replace(" ", "");
                s = s.Replace("-", "");
                s = s.Replace("_", "");
                s = s.Replace("/", "");
                s = s.Replace("\\", "");

                if (string.IsNullOrWhiteSpace(s))
                    return "sem_qdc";

                return s;
            }
            catch
            {
                return "sem_qdc";
            }
        }

        /// <summary>
        /// Normalizes a command id so that ids differing only in a numeric prefix compare equal.
        /// "001A" matches the letter suffix "A" with the prefix "001" and becomes "a". "A1" has no
        /// letter suffix and stays "a1". "L1A" keeps its prefix because "L1" contains a letter,
        /// becoming "l1a".
        /// </summary>
        private static string NormalizarIdComando(string id)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(id))
                    return string.Empty;

                string s = id.Trim();

                if (string.IsNullOrWhiteSpace(s))
                    return string.Empty;

                /*
                 * Equivalência para o check:
                 * um prefixo formado só por numeração é descartado, ficando apenas as letras finais.
                 *
                 * Exemplos:
                 * 001A == A
                 * 5A   == A
                 * A    == A
                 */
                s = s.Replace(" ", string.Empty)
                     .Replace(";", ",")
                     .Replace("/", ",");

                /*
                 * Caso simples: apenas números + letra.
                 * Remove o prefixo numérico, mantendo o sufixo alfabético.
                 */
                var m = System.Text.RegularExpressions.Regex.Match(s, "([A-Za-z]+)$");

                // Without a trailing run of letters the id is kept whole and only lowercased, so
                // purely numeric ids such as "12" stay as they are.
                if (m.Success)
                {
                    // The prefix is everything before the final letter run, which is empty for an
                    // id made only of letters.
                    string prefixo = s.Substring(0, m.Index);

                    // The prefix may hold only digits, commas, dots, hyphens and whitespace.
                    // Because ";" and "/" were turned into commas, "1/2A" becomes "1,2A" and then
                    // "a".
                    if (System.Text.RegularExpressions.Regex.IsMatch(prefixo, "^[0-9,\\.\\-\\s]*$"))
                    {
                        s = m.Groups[1].Value;
                    }
                }

                // Lowercasing makes the comparison in VerificarComandosSemLuminariaAssociada
                // independent of case, since both sides pass through this method.
                s = s.Trim().ToLowerInvariant();
                return s;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
