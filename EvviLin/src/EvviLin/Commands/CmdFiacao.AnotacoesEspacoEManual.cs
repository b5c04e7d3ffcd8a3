/*
 * Finds, classifies and places wiring annotations for conduits in the active Revit document.
 * Deletion starts in ColetarAnotacoesFiacaoParaApagar, which filters tags and family instances by
 * family name. When a space is given, AnotacaoFiacaoPertenceAoEspaco keeps only the annotations
 * tied to that space, checking in turn an extensible-storage mark written by
 * MarcarAnotacaoFiacaoComEspaco, the elements the annotation tags, and the annotation's own point.
 * Creation runs either as a manual loop that picks one conduit at a time or as a batch over picked
 * conduits. Both read the shared GraphBuildResult and call InserirFiacaoNoEletroduto. Collector
 * helpers gather conduits and fittings from a view or the whole document, and a confirmation
 * dialog runs before view-wide processing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ExtensibleStorage = Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns the ids of wiring annotations in the view that may be deleted, restricted to one
        /// space when space is non-null. Null doc or view gives an empty list. Every exception is
        /// swallowed, so a failure partway through returns whatever was gathered so far.
        /// </summary>
        private List<ElementId> ColetarAnotacoesFiacaoParaApagar(
            Document doc,
            View view,
            Space space)
        {
            List<ElementId> ids = new List<ElementId>();

            try
            {
                if (doc == null || view == null)
                    return ids;

                List<Element> candidatos = new List<Element>();

                // Each collector has its own try, so a failure while collecting tags does not stop
                // the family-instance collection.
                try
                {
                    // Passing view.Id limits the collector to elements visible in that view, so
                    // annotations in other views are never returned.
                    candidatos.AddRange(
                        new FilteredElementCollector(doc, view.Id)
                            .OfClass(typeof(IndependentTag))
                            .WhereElementIsNotElementType()
                            .Cast<Element>()
                    );
                }
                catch { }

                try
                {
                    candidatos.AddRange(
                        new FilteredElementCollector(doc, view.Id)
                            .OfClass(typeof(FamilyInstance))
                            .WhereElementIsNotElementType()
                            .Cast<Element>()
                    );
                }
                catch { }

                // Each candidate has its own try, so an exception on one element skips only that
                // element.
                foreach (Element e in candidatos)
                {
                    try
                    {
                        if (e == null || e.Id == ElementId.InvalidElementId)
                            continue;

                        if (!IsAnotacaoFiacao(e))
                            continue;

                        // With a null space every wiring annotation in the view is kept; otherwise
                        // only those that AnotacaoFiacaoPertenceAoEspaco accepts.
                        if (space != null && !AnotacaoFiacaoPertenceAoEspaco(doc, e, space))
                            continue;

                        // Duplicates are rejected by comparing BelravelIdInt values with a linear
                        // scan, so each id appears at most once in the result.
                        if (!ids.Any(id => BelravelIdInt(id) == BelravelIdInt(e.Id)))
                            ids.Add(e.Id);
                    }
                    catch { }
                }
            }
            catch { }

            return ids;
        }

        /// <summary>
        /// Matches a family name, after SafeString and trimming, against TARGET_FAMILY_NAME or
        /// LEGACY_FAMILY_NAME using StringEquals; for example " X " is compared as "X".
        /// </summary>
        private bool BelravelEhFamiliaAnotacaoFiacao(string familyName)
        {
            string fn = SafeString(familyName).Trim();

            return
                StringEquals(fn, TARGET_FAMILY_NAME) ||
                StringEquals(fn, LEGACY_FAMILY_NAME);
        }

        /// <summary>
        /// Decides whether an element is a wiring annotation. A family instance qualifies by its
        /// symbol's family name. A tag qualifies by its type's family name, by
        /// SYMBOL_FAMILY_NAME_PARAM, or by a type name containing either constant. Any exception
        /// gives false.
        /// </summary>
        private bool IsAnotacaoFiacao(Element e)
        {
            try
            {
                if (e == null)
                    return false;

                FamilyInstance fi = e as FamilyInstance;
                // A family instance whose family does not match falls through, fails the
                // IndependentTag cast, and ends with false.
                if (fi != null && fi.Symbol != null)
                {
                    if (BelravelEhFamiliaAnotacaoFiacao(SafeString(fi.Symbol.FamilyName)))
                        return true;
                }

                IndependentTag tag = e as IndependentTag;
                if (tag != null)
                {
                    // Without the tag's document the type element cannot be resolved, so a failure
                    // here gives false.
                    Document doc = null;

                    try
                    {
                        doc = tag.Document;
                    }
                    catch
                    {
                        doc = null;
                    }

                    if (doc == null)
                        return false;

                    Element typeElement = null;

                    try
                    {
                        // GetTypeId gives the tag's type; a failed lookup leaves typeElement null,
                        // and both checks below then skip.
                        typeElement = doc.GetElement(tag.GetTypeId());
                    }
                    catch
                    {
                        typeElement = null;
                    }

                    FamilySymbol symbol = typeElement as FamilySymbol;
                    if (symbol != null)
                    {
                        if (BelravelEhFamiliaAnotacaoFiacao(SafeString(symbol.FamilyName)))
                            return true;
                    }

                    // A FamilySymbol is also an ElementType, so a symbol whose family name did not
                    // match gets a second chance here through the parameter and type-name checks.
                    ElementType elementType = typeElement as ElementType;
                    if (elementType != null)
                    {
                        string typeName = SafeString(elementType.Name);
                        string familyName = string.Empty;

                        try
                        {
                            Parameter p = elementType.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM);
                            if (p != null)
                                familyName = SafeString(p.AsString());
                        }
                        catch { }

                        // The type-name test is a case-insensitive substring search, looser than
                        // the exact family-name equality. A type name that merely contains either
                        // constant anywhere is accepted.
                        if (BelravelEhFamiliaAnotacaoFiacao(familyName) ||
                            typeName.IndexOf(TARGET_FAMILY_NAME, StringComparison.OrdinalIgnoreCase) >= 0 ||
                            typeName.IndexOf(LEGACY_FAMILY_NAME, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }


        /// <summary>
        /// Checks whether an annotation belongs to a space, trying in order the stored space mark,
        /// the tagged elements, and the annotation point within 300 mm of the space. The first
        /// check that succeeds returns true. Null arguments or any exception give false.
        /// </summary>
        private bool AnotacaoFiacaoPertenceAoEspaco(
            Document doc,
            Element anotacao,
            Space space)
        {
            try
            {
                if (doc == null || anotacao == null || space == null)
                    return false;

                // 0) Caminho mais seguro: a anotação carrega a identificação do espaço
                // que a criou. Não depende de coordenada, centro, borda ou matching por elementos.
                if (AnotacaoFiacaoFoiCriadaPeloEspaco(anotacao, space))
                    return true;

                // 1) Caminho mais forte: elementos aos quais a anotação está presa.
                // Isso permite apagar anotação que foi arrastada para fora do eletroduto.
                IndependentTag tag = anotacao as IndependentTag;
                if (tag != null)
                {
                    try
                    {
                        // A tag belongs to the space if any one of its tagged elements is inside
                        // or near it; unresolved references are skipped.
                        IEnumerable<Reference> refs = tag.GetTaggedReferences();

                        if (refs != null)
                        {
                            foreach (Reference r in refs)
                            {
                                Element tagged = r != null ? doc.GetElement(r.ElementId) : null;

                                if (tagged == null)
                                    continue;

                                if (ElementoFiacaoPertenceAoEspacoOuLimite(tagged, space))
                                    return true;
                            }
                        }
                    }
                    catch { }

                    // Reached when no tagged element matched or reading the references failed; the
                    // tag head, or else its location point, is then tested with the same 300 mm
                    // tolerance.
                    XYZ tagPoint = GetAnnotationPoint(tag);

                    if (tagPoint != null && PontoEstaNoEspacoOuProximoDoLimite(space, tagPoint, 300.0))
                        return true;
                }

                // Family-instance annotations have no tagged references, so only the stored mark
                // and their insertion point can place them in the space.
                FamilyInstance fi = anotacao as FamilyInstance;
                if (fi != null)
                {
                    XYZ fiPoint = GetAnnotationPoint(fi);

                    if (fiPoint != null && PontoEstaNoEspacoOuProximoDoLimite(space, fiPoint, 300.0))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Used on the deletion path. An element counts when its center, five evenly spaced points
        /// along its location curve, or its endpoints fall inside the space or within 300 mm of it.
        /// Elements without a LocationCurve are judged by their center alone.
        /// </summary>
        private bool ElementoFiacaoPertenceAoEspacoOuLimite(Element elemento, Space space)
        {
            try
            {
                if (elemento == null || space == null)
                    return false;

                double tol = 300.0;

                XYZ center = GetElementCenter(elemento);

                if (center != null && PontoEstaNoEspacoOuProximoDoLimite(space, center, tol))
                    return true;

                LocationCurve lc = elemento.Location as LocationCurve;

                if (lc != null && lc.Curve != null)
                {
                    // With normalized set to true in Evaluate, 0.0 maps to the curve start and 1.0
                    // to its end, so a 4 m run is sampled every 1 m.
                    double[] ts = { 0.0, 0.25, 0.50, 0.75, 1.0 };

                    foreach (double t in ts)
                    {
                        try
                        {
                            XYZ p = lc.Curve.Evaluate(t, true);

                            if (p != null && PontoEstaNoEspacoOuProximoDoLimite(space, p, tol))
                                return true;
                        }
                        catch { }
                    }

                    // The endpoints are read separately, so a failed Evaluate above still leaves
                    // the two ends tested.
                    try
                    {
                        XYZ p0 = lc.Curve.GetEndPoint(0);
                        XYZ p1 = lc.Curve.GetEndPoint(1);

                        if (p0 != null && PontoEstaNoEspacoOuProximoDoLimite(space, p0, tol))
                            return true;

                        if (p1 != null && PontoEstaNoEspacoOuProximoDoLimite(space, p1, tol))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

          /// <summary>
          /// Same test as ElementoFiacaoPertenceAoEspacoOuLimite, used when creating annotations.
          /// It takes its tolerance from CRIAR_ESPACO_TOLERANCIA_PAREDE_MM and samples eleven
          /// points at 10% steps, so a 10 m run is probed every 1 m.
          /// </summary>
          private bool ElementoFiacaoPertenceAoEspacoParaCriar(Element elemento, Space space)
        {
            try
            {
                if (elemento == null || space == null)
                    return false;

                double tol = CRIAR_ESPACO_TOLERANCIA_PAREDE_MM;

                XYZ center = GetElementCenter(elemento);

                if (center != null && PontoEstaNoEspacoOuProximoDoLimite(space, center, tol))
                    return true;

                LocationCurve lc = elemento.Location as LocationCurve;

                if (lc != null && lc.Curve != null)
                {
                    double[] ts =
                    {
                        0.0, 0.10, 0.20, 0.30, 0.40, 0.50,
                        0.60, 0.70, 0.80, 0.90, 1.0
                    };

                    foreach (double t in ts)
                    {
                        try
                        {
                            XYZ p = lc.Curve.Evaluate(t, true);

                            if (p != null && PontoEstaNoEspacoOuProximoDoLimite(space, p, tol))
                                return true;
                        }
                        catch { }
                    }

                    try
                    {
                        XYZ p0 = lc.Curve.GetEndPoint(0);
                        XYZ p1 = lc.Curve.GetEndPoint(1);

                        if (p0 != null && PontoEstaNoEspacoOuProximoDoLimite(space, p0, tol))
                            return true;

                        if (p1 != null && PontoEstaNoEspacoOuProximoDoLimite(space, p1, tol))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Tests a point against a space. It first tries an exact PontoEstaNoEspaco check, then
        /// probes eight points around it at distance tol in X and Y, the diagonals lying tol times
        /// √2 away. All eight probes sit at the space's mid-height.
        /// </summary>
        private bool PontoEstaNoEspacoOuProximoDoLimite(Space space, XYZ ponto, double toleranciaMm)
        {
            try
            {
                if (space == null || ponto == null)
                    return false;

                if (PontoEstaNoEspaco(space, ponto))
                    return true;

                // With 300 mm, tol is about 0.984 ft, Revit's internal unit; a point at (10, 5)
                // then probes (10.984, 5), (9.016, 5), (10, 5.984) and so on.
                double tol = MmToFeet(toleranciaMm);

                // A zero or negative tolerance disables the ring of probes, leaving only the exact
                // test.
                if (tol <= 0)
                    return false;

                BoundingBoxXYZ bb = null;

                try
                {
                    bb = space.get_BoundingBox(null);
                }
                catch
                {
                    bb = null;
                }

                // Z is replaced by the middle of the space's bounding box, so a point whose
                // elevation lies outside the space's height can still hit it. For example, a box
                // from Z 0 to 3 probes at 1.5. Without a bounding box the point's own Z is kept.
                double z = ponto.Z;

                if (bb != null)
                    z = (bb.Min.Z + bb.Max.Z) / 2.0;

                XYZ[] pontos =
                {
                    new XYZ(ponto.X + tol, ponto.Y,       z),
                    new XYZ(ponto.X - tol, ponto.Y,       z),
                    new XYZ(ponto.X,       ponto.Y + tol, z),
                    new XYZ(ponto.X,       ponto.Y - tol, z),
                    new XYZ(ponto.X + tol, ponto.Y + tol, z),
                    new XYZ(ponto.X - tol, ponto.Y + tol, z),
                    new XYZ(ponto.X + tol, ponto.Y - tol, z),
                    new XYZ(ponto.X - tol, ponto.Y - tol, z)
                };

                foreach (XYZ p in pontos)
                {
                    try
                    {
                        // Each probe has its own try, so one failing IsPointInSpace call does not
                        // stop the others.
                        if (space.IsPointInSpace(p))
                            return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns the schema registered under BELRAVEL_FIACAO_ESPACO_SCHEMA_GUID, building it on
        /// first use with three fields and public read and write access. Any failure returns null,
        /// which makes the marking method do nothing.
        /// </summary>
        private ExtensibleStorage.Schema GetOrCreateFiacaoEspacoSchema()
        {
            try
            {
                ExtensibleStorage.Schema schema = ExtensibleStorage.Schema.Lookup(BELRAVEL_FIACAO_ESPACO_SCHEMA_GUID);

                if (schema != null)
                    return schema;

                ExtensibleStorage.SchemaBuilder builder =
                    new ExtensibleStorage.SchemaBuilder(BELRAVEL_FIACAO_ESPACO_SCHEMA_GUID);

                builder.SetSchemaName("BELRAVEL_Fiacao_Espaco_Origem");
                builder.SetReadAccessLevel(ExtensibleStorage.AccessLevel.Public);
                builder.SetWriteAccessLevel(ExtensibleStorage.AccessLevel.Public);

                // These field names and types must match the strings and generic types used by
                // MarcarAnotacaoFiacaoComEspaco and AnotacaoFiacaoFoiCriadaPeloEspaco; otherwise
                // Set and Get throw, and the callers swallow the error.
                builder.AddSimpleField("SpaceUniqueId", typeof(string));
                builder.AddSimpleField("SpaceId", typeof(int));
                builder.AddSimpleField("SpaceName", typeof(string));

                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the space's UniqueId, integer id and name onto the annotation so it can later be
        /// matched without geometry. SetEntity changes the element, so this must run inside an open
        /// transaction. Failures are silent.
        /// </summary>
        private void MarcarAnotacaoFiacaoComEspaco(Element anotacao, Space space)
        {
            try
            {
                if (anotacao == null || space == null)
                    return;

                ExtensibleStorage.Schema schema = GetOrCreateFiacaoEspacoSchema();

                if (schema == null)
                    return;

                ExtensibleStorage.Entity entity = new ExtensibleStorage.Entity(schema);

                entity.Set<string>("SpaceUniqueId", SafeString(space.UniqueId));
                entity.Set<int>("SpaceId", BelravelIdInt(space.Id));
                entity.Set<string>("SpaceName", SafeString(space.Name));

                // Setting an entity of the same schema replaces any earlier mark, so an annotation
                // records only the last space it was marked with.
                anotacao.SetEntity(entity);
            }
            catch { }
        }

        /// <summary>
        /// Reports whether the annotation carries the space mark for this space. It uses Lookup
        /// rather than GetOrCreateFiacaoEspacoSchema, so it never builds the schema, and an
        /// unregistered schema simply gives false.
        /// </summary>
        private bool AnotacaoFiacaoFoiCriadaPeloEspaco(Element anotacao, Space space)
        {
            try
            {
                if (anotacao == null || space == null)
                    return false;

                ExtensibleStorage.Schema schema = ExtensibleStorage.Schema.Lookup(BELRAVEL_FIACAO_ESPACO_SCHEMA_GUID);

                if (schema == null)
                    return false;

                ExtensibleStorage.Entity entity = anotacao.GetEntity(schema);

                if (entity == null || !entity.IsValid())
                    return false;

                string spaceUniqueId = string.Empty;
                // -1 is a sentinel that the spaceId > 0 guard below can never match, so an
                // unreadable id field cannot produce a match.
                int spaceId = -1;

                try
                {
                    spaceUniqueId = entity.Get<string>("SpaceUniqueId");
                }
                catch
                {
                    spaceUniqueId = string.Empty;
                }

                try
                {
                    spaceId = entity.Get<int>("SpaceId");
                }
                catch
                {
                    spaceId = -1;
                }

                if (!string.IsNullOrWhiteSpace(spaceUniqueId) &&
                    StringEquals(spaceUniqueId, SafeString(space.UniqueId)))
                {
                    return true;
                }

                // The integer id is checked whenever the UniqueId did not match, empty or not. For
                // example, a stored UniqueId that differs with SpaceId 12345 still matches a space
                // whose BelravelIdInt is 12345.
                if (spaceId > 0 && spaceId == BelravelIdInt(space.Id))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns a tag's head position, falling back to a LocationPoint for other elements or
        /// when the head cannot be read, and null when neither exists.
        /// </summary>
        private XYZ GetAnnotationPoint(Element e)
        {
            try
            {
                IndependentTag tag = e as IndependentTag;

                if (tag != null)
                {
                    try
                    {
                        XYZ head = tag.TagHeadPosition;

                        if (head != null)
                            return head;
                    }
                    catch { }
                }

                LocationPoint lp = e != null ? e.Location as LocationPoint : null;

                if (lp != null && lp.Point != null)
                    return lp.Point;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Manual mode: repeatedly picks one conduit and annotates it until ESC. Rejected picks
        /// show a message and continue the loop. Returns true if at least one insertion reported
        /// success; a Cancelar style returns false at once.
        /// </summary>
        private bool ExecutarFiacaoManual(
            UIDocument uidoc,
            Document doc,
            View view,
            GraphBuildResult graph,
            FiacaoEstiloAutomatico estiloManual)
        {
            bool criouAlgo = false;

            if (estiloManual == FiacaoEstiloAutomatico.Cancelar)
                return false;

            bool comLeader = (estiloManual == FiacaoEstiloAutomatico.ComLeader);
            // manualOffsetIndex counts every pick, rejected ones included. It chooses the prompt
            // text and is passed to InserirFiacaoNoEletroduto as the offset index.
            int manualOffsetIndex = 0;

            while (true)
            {
                Reference startRef = null;

                try
                {
                    string prompt = (manualOffsetIndex == 0)
                        ? "Selecione o eletroduto."
                        : "Selecione o próximo eletroduto ou ESC para sair.";

                    // ConduitSelectionFilter limits what can be picked; ESC throws
                    // OperationCanceledException, which ends the loop normally.
                    startRef = uidoc.Selection.PickObject(
                        ObjectType.Element,
                        new ConduitSelectionFilter(),
                        prompt);
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    break;
                }

                if (startRef == null)
                    break;

                Element startElement = doc.GetElement(startRef);

                if (startElement == null)
                {
                    // A missing element only skips this pick, and the loop asks again.
                    TaskDialog.Show("BELRAVEL Tools", "Elemento inicial não encontrado.");
                    manualOffsetIndex++;
                    continue;
                }

                if (!IsRunCarrier(startElement))
                {
                    TaskDialog.Show("BELRAVEL Tools", "O elemento selecionado não foi reconhecido como eletroduto válido.");
                    manualOffsetIndex++;
                    continue;
                }

                ConductorSummary belravelAlimentadorMedQdcTrecho;
                // A feeder between panels is resolved first; when found, its summary replaces the
                // graph's conductors for this segment.
                bool belravelHasAlimentadorMedQdcTrecho = BelravelV311TentarObterResumoAlimentadorMedQdcDoTrecho(
                    doc,
                    graph,
                    startElement,
                    out belravelAlimentadorMedQdcTrecho);

                // An unresolved segment that maps to more than one feeder is skipped with no
                // change, so it is not annotated with one arbitrary feeder.
                if (!belravelHasAlimentadorMedQdcTrecho &&
                    BelravelV311TrechoAlimentadorMedQdcAmbiguo(doc, graph, startElement))
                {
                    BelravelShowCompactMessage(
                        "BELRAVEL Electric Tools - Fiação Automática",
                        "Alimentador ambíguo",
                        "O mesmo trecho físico foi associado a mais de um alimentador entre painéis na topologia atual.\n\nNenhuma anotação ou gravação foi alterada. Revise o compartilhamento físico desse trecho.",
                        "Fechar");

                    manualOffsetIndex++;
                    continue;
                }

                // Stored data saying this conduit carries a feeder, while the path cannot be
                // confirmed, also blocks the insertion. Terminal-circuit conductors are therefore
                // never written over feeder data.
                if (!belravelHasAlimentadorMedQdcTrecho &&
                    BelravelV311StorageIndicaAlimentadorMedQdc(doc, startElement))
                {
                    BelravelShowCompactMessage(
                        "BELRAVEL Electric Tools - Fiação Automática",
                        "Alimentador não confirmado",
                        "Este eletroduto possui dados de um alimentador entre painéis, mas o caminho físico atual não pôde ser confirmado.\n\nPara evitar substituir fases, neutro, terra ou seção por dados de circuitos terminais, nenhuma alteração foi feita.\n\nRevise a conexão física entre a origem, caixas de passagem e o painel alimentado e execute novamente.",
                        "Fechar");

                    manualOffsetIndex++;
                    continue;
                }

                // The graph is queried for conductors only when no feeder summary was resolved.
                bool hasConductor =
                    !belravelHasAlimentadorMedQdcTrecho &&
                    EletrodutoPossuiCondutoresFiacao(graph, startElement);

                if (!belravelHasAlimentadorMedQdcTrecho && !hasConductor)
                {
                    BelravelShowCompactMessage(
                        "BELRAVEL Electric Tools - Fiação Automática",
                        "Nenhum condutor encontrado",
                        "Este eletroduto não foi identificado como caminho de nenhum condutor/circuito no grafo elétrico atual.\n\nVerifique se ele está conectado aos dispositivos/circuitos ou se realmente é um trecho vazio.",
                        "Fechar");

                    manualOffsetIndex++;
                    continue;
                }

                // The clicked point on the conduit is preferred, with the element center as
                // fallback.
                XYZ pickedPoint = GetPickedPointOnElement(startRef, startElement, view);

                if (pickedPoint == null)
                    pickedPoint = GetElementCenter(startElement);

                XYZ annotationPoint = null;

                if (!comLeader)
                {
                    // Sem Leader nunca pede ponto ao usuário: usa o ponto clicado no eletroduto.
                    annotationPoint = pickedPoint;

                    if (annotationPoint == null)
                        annotationPoint = GetElementCenter(startElement);
                }
                else
                {
                    // In ComLeader mode the user picks the annotation base point; ESC here ends
                    // the whole loop, not just this conduit.
                    try
                    {
                        annotationPoint = uidoc.Selection.PickPoint("Clique no ponto base das anotações ou ESC para sair.");
                    }
                    catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                    {
                        break;
                    }
                }

                // A null point, for example a conduit with no pick point and no center, also ends
                // the loop.
                if (annotationPoint == null)
                    break;

                bool ok = false;

                // Resolved feeders use their own insertion routine; every other conduit goes
                // through InserirFiacaoNoEletroduto with the graph.
                if (belravelHasAlimentadorMedQdcTrecho)
                {
                    ok = BelravelV311InserirManualAlimentadorMedQdcResolvido(
                        doc,
                        view,
                        startElement,
                        pickedPoint,
                        annotationPoint,
                        comLeader,
                        belravelAlimentadorMedQdcTrecho);
                }
                else
                {
                    ok = InserirFiacaoNoEletroduto(
                        doc,
                        view,
                        graph,
                        startElement,
                        pickedPoint,
                        annotationPoint,
                        comLeader,
                        manualOffsetIndex,
                        false,
                        null);
                }

                if (ok)
                    criouAlgo = true;

                // The index advances after every completed attempt, successful or not, so
                // successive annotations receive different offsets.
                manualOffsetIndex++;
            }

            return criouAlgo;
        }





        /// <summary>
        /// Batch mode over conduits the user picks. It records the technical wiring survey on each
        /// carrier, inserts automatic annotations where allowed, and writes a pending-issues
        /// diagnostic. Failures are counted into a completion message. Returns true if any
        /// annotation was created or any survey was recorded.
        /// </summary>
        private bool ExecutarFiacaoAutomaticaSelecionados(
            UIDocument uidoc,
            Document doc,
            View view,
            GraphBuildResult graph,
            FiacaoEstiloAutomatico estilo)
        {
            bool criouAlgo = false;

            if (estilo == FiacaoEstiloAutomatico.Cancelar)
                return false;

            bool comLeader = (estilo == FiacaoEstiloAutomatico.ComLeader);

            IList<Reference> refs = null;

            try
            {
                // PickObjects returns once the user confirms; cancelling returns false before
                // anything is written.
                refs = uidoc.Selection.PickObjects(
                    ObjectType.Element,
                    new ConduitSelectionFilter(),
                    "Selecione os eletrodutos que receberão anotação automática de fiação e clique em Concluir.");
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return false;
            }

            if (refs == null || refs.Count == 0)
                return false;

            int offsetIndex = 0;
            int falhas = 0;

            int diagnosticosGravados = 0;
            List<string[]> belravelLogLevantamentoManual = null;

            foreach (Reference r in refs)
            {
                try
                {
                    Element e = doc.GetElement(r);

                    // Unresolvable or non-carrier picks count as failures.
                    if (e == null || !IsRunCarrier(e))
                    {
                        falhas++;
                        continue;
                    }

                    // Diagnóstico técnico: grava o levantamento da fiação no eletroduto.
                    if (GravarLevantamentoFiacaoTecnicaNoEletroduto(
                        doc,
                        graph,
                        e,
                        belravelLogLevantamentoManual,
                        "Selecionados"))
                    {
                        // Recorded surveys are counted so the method can still report success when
                        // no annotation was created.
                        diagnosticosGravados++;
                    }

                    // Trechos que não permitem anotação automática são ignorados e não contam como falha.
                    if (!EletrodutoPermiteAnotacaoAutomatica(e, view, comLeader))
                        continue;

                    // The clicked point on this conduit is preferred, with the element center as
                    // fallback.
                    XYZ pickedPoint = GetPickedPointOnElement(r, e, view);

                    if (pickedPoint == null)
                        pickedPoint = GetElementCenter(e);

                    // The annotation point is derived from the conduit, the view, offsetIndex and
                    // the style; null counts as a failure.
                    XYZ annotationPoint = GetAutomaticAnnotationPointOnConduit(e, view, offsetIndex, comLeader);

                    if (annotationPoint == null)
                    {
                        falhas++;
                        continue;
                    }

                    // Passes false and null for the last two arguments, the same values used by
                    // the manual loop.
                    bool ok = InserirFiacaoNoEletroduto(
                        doc,
                        view,
                        graph,
                        e,
                        pickedPoint,
                        annotationPoint,
                        comLeader,
                        offsetIndex,
                        false,
                        null);

                    if (ok)
                        criouAlgo = true;
                    else
                        falhas++;

                    // offsetIndex advances only after an insertion attempt, so conduits skipped
                    // earlier do not use up an offset.
                    offsetIndex++;
                }
                catch
                {
                    // Any exception while processing one conduit counts as one failure, and the
                    // loop moves on to the next pick.
                    falhas++;
                }
            }

            // The progress update is sent before the diagnostic step, which may take time on large
            // selections.
            BelravelProgressUpdate(98, "Finalizando", "Aplicando as correções finais e consolidando os dados.");
            try
            {
                // All picked references are resolved again, including non-carriers; unresolvable
                // ones are dropped before the diagnostic.
                List<Element> belravelDiagElements =
                    refs
                    .Select(r =>
                    {
                        try { return doc.GetElement(r); }
                        catch { return null; }
                    })
                    .Where(x => x != null)
                    .ToList();

                GravarDiagnosticoPendenciasFiacao(
                    doc,
                    view,
                    graph,
                    belravelDiagElements,
                    "Selecionados",
                    comLeader);
            }
            catch
            {
                // O diagnóstico é auxiliar; falha nele não impede o processamento principal.
            }

            if (falhas > 0)
            {
                // The message is stored in a field for later display rather than shown now; with
                // zero failures this method leaves the field untouched.
                _belravelMensagemConclusaoAutomaticaPendente =
                    "Anotação automática concluída.\n\n" +
                    "Alguns eletrodutos não receberam anotação porque não foi possível identificar circuito/fiação neles.\n" +
                    "Falhas: " + falhas.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            if (!criouAlgo)
            {
                // Nesse modo, levantamento e auditoria da rede técnica também são resultados válidos,
                // mesmo quando nenhum eletroduto recebeu nova anotação visual.
                return diagnosticosGravados > 0;
            }

            return true;
        }

        /// <summary>
        /// Collects the conduits and conduit fittings visible in the view and keeps only those
        /// IsRunCarrier accepts. Duplicates are removed by id, keeping the first. The result is
        /// sorted by center Y, then X, with a missing center treated as 0. For example, centers
        /// (5,1), (2,1) and (0,3) come out as (2,1), (5,1), (0,3).
        /// </summary>
        private List<Element> ColetarPortadoresFiacaoDaVista(Document doc, View view)
        {
            List<Element> elementos = new List<Element>();

            try
            {
                if (doc == null || view == null)
                    return elementos;

                // Coleta os eletrodutos visíveis na vista atual.
                try
                {
                    // Conduits are collected by class here, while fittings below are collected by
                    // category.
                    elementos.AddRange(
                        new FilteredElementCollector(doc, view.Id)
                            .OfClass(typeof(Conduit))
                            .WhereElementIsNotElementType()
                            .Cast<Element>()
                            .Where(e => e != null)
                    );
                }
                catch { }

                // Complemento: conexões de eletroduto visíveis na vista.
                // Mesmo aqui, passamos por IsRunCarrier depois.
                try
                {
                    elementos.AddRange(
                        new FilteredElementCollector(doc, view.Id)
                            .OfCategory(BuiltInCategory.OST_ConduitFitting)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e => e != null)
                    );
                }
                catch { }

                // IsRunCarrier is applied after both collections, so fittings are kept only when
                // it accepts them.
                return elementos
                    .Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .OrderBy(e =>
                    {
                        // The center is computed once for each sort key, so every element's center
                        // is evaluated twice.
                        XYZ p = GetElementCenter(e);
                        return p == null ? 0.0 : p.Y;
                    })
                    .ThenBy(e =>
                    {
                        XYZ p = GetElementCenter(e);
                        return p == null ? 0.0 : p.X;
                    })
                    .ToList();
            }
            catch
            {
                // On an exception the raw list is returned, which may contain non-carriers,
                // duplicates and unsorted elements.
                return elementos;
            }
        }

        /// <summary>
        /// Document-wide counterpart of ColetarPortadoresFiacaoDaVista. It collects conduits by
        /// category rather than by class and returns them unsorted, deduplicated by BelravelIdInt.
        /// </summary>
        private List<Element> ColetarPortadoresFiacaoDocumento(Document doc)
        {
            List<Element> elementos = new List<Element>();

            try
            {
                if (doc == null)
                    return elementos;

                try
                {
                    elementos.AddRange(
                        new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_Conduit)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e => e != null)
                    );
                }
                catch { }

                try
                {
                    elementos.AddRange(
                        new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_ConduitFitting)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e => e != null)
                    );
                }
                catch { }

                return elementos
                    .Where(e => e != null && IsRunCarrier(e))
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();
            }
            catch
            {
                // As in the view version, a failure returns the raw list without filtering or
                // deduplication.
                return elementos;
            }
        }

        /// <summary>
        /// Asks for confirmation before the graph is built for view-wide processing. It returns
        /// true, meaning proceed, for a null doc or view, a failed count, zero visible carriers or
        /// any exception. Only a declined dialog returns false.
        /// </summary>
        private bool ConfirmarAutomaticoVistaAntesDoGrafo(Document doc, View view, FiacaoEstiloAutomatico estilo)
        {
            try
            {
                if (doc == null || view == null)
                    return true;

                int total = 0;

                try
                {
                    // The count reuses ColetarPortadoresFiacaoDaVista, so the sorting and the
                    // IsRunCarrier checks run here as well.
                    total = ColetarPortadoresFiacaoDaVista(doc, view).Count;
                }
                catch
                {
                    return true;
                }

                // Sem eletrodutos visíveis na vista atual, não há o que confirmar.
                if (total <= 0)
                    return true;

                // Every style other than ComLeader, Cancelar included, is shown as "Sem Leader".
                string estiloTxt = estilo == FiacaoEstiloAutomatico.ComLeader ? "Com Leader" : "Sem Leader";

                return BelravelConfirmCompactMessage(
                    "BELRAVEL Electric Tools - Fiação Automática",
                    "Confirmar Anotação Da Vista Atual",
                    "Modo: Vista Atual " + estiloTxt + "\n\n" +
                    "Eletrodutos visíveis encontrados: " + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n\n" +
                    "Esse modo pode demorar caso a vista seja muito grande, pois o plugin precisa analisar os eletrodutos e criar as anotações.\n\n" +
                    "Deseja continuar?",
                    "Sim",
                    "Não");
            }
            catch
            {
                return true;
            }
        }

    }
}
