/*
 * Creates wiring annotations for a selected conduit or run in a Revit view, and keeps a per-run
 * lookup of panel-to-panel feeder summaries, here called MED-QDC. InserirFiacaoNoEletroduto first
 * tries to rebuild the annotation from data already saved on the element. When that does not
 * apply, it analyses the run in the graph, filters the circuit labels, and creates one annotation
 * per label inside a transaction. It then writes the collected summaries back to the conduit. The
 * feeder map lives in the _belravelV311 fields and is built lazily, only once, behind a flag; the
 * lookup methods call the preparer before reading it. The last two methods decide which wiring
 * annotations in a view belong to a run and delete them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns true when at least one annotation was created for the conduit. It returns false
        /// on null required inputs, when no label survives filtering, or on any exception, because
        /// the outer catch turns everything into false. pickedPointOnConduit may be null; the
        /// storage routes replace it with the element centre.
        /// </summary>
        private bool InserirFiacaoNoEletroduto(
            Document doc,
            View view,
            GraphBuildResult graph,
            Element start,
            XYZ pickedPointOnConduit,
            XYZ basePoint,
            bool usarLeader,
            int cycleIndex,
            bool leaderDiagonalAutomatico,
            Autodesk.Revit.DB.Mechanical.Space espacoOrigemAutomatico = null)
        {
            // Exceptions rethrown by the inner transaction block after rollback end up here and
            // become a false result, so callers never see an exception from this method.
            try
            {
                if (doc == null || view == null || start == null || basePoint == null)
                {
                    return false;
                }

                // Caminho prioritário pelo storage persistente: se a eletrocalha já tem rotas e
                // fiação gravadas e o storage não indica alimentador MED-QDC, a anotação é
                // reconstruída a partir dos resumos salvos.
                try
                {
                    List<CmdFiacao.BelravelV329TrayRoute> v33102BelravelV329StorageTagRoutes = BelravelV329LerRotasEletrocalha(start);
                    if (v33102BelravelV329StorageTagRoutes != null && v33102BelravelV329StorageTagRoutes.Count > 0 && !BelravelV311StorageIndicaAlimentadorMedQdc(doc, start))
                    {
                        // Both the stored summaries and the confirmation against the stored routes
                        // are required. If either fails, control falls through to the graph path
                        // instead of returning.
                        List<ConductorSummary> v33102BelravelV293TagSummaries = BelravelV293LerSummariesDoStorage(start);
                        if (v33102BelravelV293TagSummaries != null && v33102BelravelV293TagSummaries.Count > 0 &&
                            BelravelV330ConfirmarFiacaoGravadaNaEletrocalha(start, v33102BelravelV329StorageTagRoutes))
                        {
                            // This return bypasses the graph analysis entirely and opens no
                            // transaction here. The stored summaries are passed through, unlike
                            // the later storage fallbacks, which pass null.
                            return BelravelV341InserirFiacaoRotaMistaPorStorage(doc, view, start, pickedPointOnConduit ?? GetElementCenter(start), basePoint, usarLeader, v33102BelravelV293TagSummaries);
                        }
                    }
                }
                catch { }

                // Sem o trecho no grafo, a anotação é construída pelo storage.
                if (graph == null || !graph.ElementNodes.ContainsKey(BelravelIdInt(start.Id)) || graph.ElementNodes[BelravelIdInt(start.Id)] == null || graph.ElementNodes[BelravelIdInt(start.Id)].Count < 2)
                {
                    // The graph path needs the element id registered with at least two nodes. A
                    // missing key, a null list or a single node all send the request to the
                    // storage route with no summaries.
                    return BelravelV341InserirFiacaoRotaMistaPorStorage(doc, view, start, pickedPointOnConduit ?? GetElementCenter(start), basePoint, usarLeader, null);
                }

                // Each stopwatch in this method times one step, and its elapsed milliseconds are
                // passed with a step label to BelravelV272SomarTempo. The measured values never
                // influence the annotation logic.
                System.Diagnostics.Stopwatch swAnalisarTrecho = System.Diagnostics.Stopwatch.StartNew();
                SegmentAnalysisResult classificacao = AnalyzeSelectedSegmentStrict(graph, start);
                swAnalisarTrecho.Stop();
                BelravelV272SomarTempo("40 - Tag: análise estrita do trecho", swAnalisarTrecho.ElapsedMilliseconds);
                // An analysis that yields no final labels is treated like a run absent from the
                // graph and delegated to storage with null summaries.
                if (classificacao == null || classificacao.FinalLabels == null || classificacao.FinalLabels.Count == 0)
                {
                    return BelravelV341InserirFiacaoRotaMistaPorStorage(doc, view, start, pickedPointOnConduit ?? GetElementCenter(start), basePoint, usarLeader, null);
                }

                // V3.10.2.3 - a cópia total da anotação pela curva-fonte do QDC é o caminho
                // prioritário; sem curva-fonte, aplica-se o filtro seguro do QDC.
                long v31023CopiaTotalProximosOwnerId = -1L;
                Element v31023CopiaTotalProximosStart = null;
                List<string> v31023CopiaTotalProximosLabels = null;
                string v31023CopiaTotalProximosMotivo = "";
                List<string> labelsMantidos = null;
                Element fonteCopiaTotalStart = start;
                if (BELRAVEL_V204_QDC_VERTICAL_COPIA_100_CURVA_ATIVO && BelravelV204TentarObterCurvaFonteCopiaTotal(graph, start, classificacao.FinalLabels, "ANOTACAO", out v31023CopiaTotalProximosOwnerId, out v31023CopiaTotalProximosStart, out v31023CopiaTotalProximosLabels, out v31023CopiaTotalProximosMotivo))
                {
                    labelsMantidos = v31023CopiaTotalProximosLabels;
                    // When the source curve is found but its out element is null, start itself
                    // stays the source for the summaries built below.
                    fonteCopiaTotalStart = v31023CopiaTotalProximosStart ?? start;
                    BelravelV204DiagCopiaTotal("APLICOU_ANOTACAO", start, v31023CopiaTotalProximosStart, classificacao.FinalLabels, labelsMantidos, v31023CopiaTotalProximosMotivo);
                }
                else
                {
                    System.Diagnostics.Stopwatch swFiltroQdc = System.Diagnostics.Stopwatch.StartNew();
                    labelsMantidos = BelravelV194FiltrarLabelsQdcPorVizinhoSeguro(graph, start, classificacao.FinalLabels, "ANOTACAO");
                    swFiltroQdc.Stop();
                    BelravelV272SomarTempo("41 - Tag: filtro seguro do QDC", swFiltroQdc.ElapsedMilliseconds);
                }

                // V3.9.178 - CORRECAO QDC+MED.
                // O eletroduto pode conter a fiação que CHEGA ao QDC desde o MED e, no mesmo
                // eletroduto, a fiação que deixa o QDC seguindo para o quadro seguinte.
                // Mantêm-se apenas os comandos do ramo real.
                System.Diagnostics.Stopwatch swFiltrarRamo = System.Diagnostics.Stopwatch.StartNew();
                // Whichever branch chose the labels, the result always passes through this branch
                // filter. An empty result returns false before any transaction is opened, so
                // nothing is written to the model.
                labelsMantidos = FiltrarComandosPeloRamoReal(graph, start, labelsMantidos);
                swFiltrarRamo.Stop();
                BelravelV272SomarTempo("42 - Tag: filtrar comandos pelo ramo real", swFiltrarRamo.ElapsedMilliseconds);
                if (labelsMantidos == null || labelsMantidos.Count == 0)
                {
                    return false;
                }

                bool ok = false;
                // If a caller already holds an open transaction, no own transaction is created and
                // commit or rollback is left to that caller. Otherwise this method owns the
                // transaction and disposes of it in finally.
                Transaction? ownTx = doc.IsModifiable ? null : new Transaction(doc, "BELRAVEL - Inserir Fiação Automática");
                ownTx?.Start();
                try
                {
                    Reference reference = new Reference(start);

                    // Spacing values are multiplied by the view's annotation scale factor so that
                    // stacked tags keep the same printed spacing at any view scale; the gap, for
                    // example, is 0.5 ft times that factor.
                    double annotationScale = GetAnnotationScaleFactor(view);
                    double stackStepX = STACK_STEP_X_FT * annotationScale;
                    double gapDaTag = 0.5 * annotationScale;
                    double leaderPullback = LEADER_END_PULLBACK_FT * annotationScale;
                    double yOffsetSegundaFiacao = 0.0 * annotationScale;

                    // Collects every non-null summary from the loop for the single technical write
                    // on the conduit after all annotations are placed.
                    List<ConductorSummary> summaries = new List<ConductorSummary>();
                    // v3.10.2.3: quando a anotação foi copiada da curva-fonte, o resumo
                    // das fases também deve ser montado a partir dessa mesma curva.
                    Element fonteResumoStart = fonteCopiaTotalStart ?? BelravelV203ObterElementoFonteResumo(graph, start);
                    // The index i drives both the tag's position in the stack and, in leader
                    // modes, whether it becomes the hosted IndependentTag (i == 0) or a free
                    // family instance.
                    for (int i = 0; i < labelsMantidos.Count; i++)
                    {
                        string item = labelsMantidos[i];
                        System.Diagnostics.Stopwatch swResumoCond = System.Diagnostics.Stopwatch.StartNew();
                        ConductorSummary summary = BuildConductorSummaryForSegment(graph, fonteResumoStart ?? start, item);
                        swResumoCond.Stop();
                        BelravelV272SomarTempo("43 - Tag: montar ConductorSummary", swResumoCond.ElapsedMilliseconds);

                        // V3.10.2.3 - corrige viajantes que não seguem o caminho físico do trecho.
                        System.Diagnostics.Stopwatch swResumoCamFis = System.Diagnostics.Stopwatch.StartNew();
                        // The corrected summary may be null. It is then left out of the stored
                        // list but is still passed on to build the type name and set parameters.
                        summary = BelravelV257CorrigirViajantesForaDoCaminhoFisico(graph, fonteResumoStart ?? start, item, summary);
                        swResumoCamFis.Stop();
                        BelravelV272SomarTempo("44 - Tag: corrigir viajantes fora do caminho", swResumoCamFis.ElapsedMilliseconds);
                        if (summary != null)
                        {
                            summaries.Add(summary);
                        }

                        System.Diagnostics.Stopwatch swTipo = System.Diagnostics.Stopwatch.StartNew();
                        string typeName = BuildTypeNameFromLabelAndSummary(item, summary);
                        swTipo.Stop();
                        BelravelV272SomarTempo("45 - Tag: determinar tipo", swTipo.ElapsedMilliseconds);
                        System.Diagnostics.Stopwatch swTipoBase = System.Diagnostics.Stopwatch.StartNew();
                        FamilySymbol tipoBaseTag = GetOrLoadTargetAnnotationSymbol(doc, typeName);
                        swTipoBase.Stop();
                        BelravelV272SomarTempo("46 - Tag: localizar símbolo-base", swTipoBase.ElapsedMilliseconds);
                        if (tipoBaseTag == null)
                        {
                            // A label without a loadable base symbol is skipped silently; the
                            // other labels are still processed and ok is unaffected.
                            continue;
                        }

                        System.Diagnostics.Stopwatch swTipoGravavel = System.Diagnostics.Stopwatch.StartNew();
                        // The writable type is requested with the label, the summary, the
                        // conduit's integer id and the loop index, so each label can get its own
                        // configured type.
                        FamilySymbol tipo = EnsureWritableAnnotationSymbol(doc, tipoBaseTag, typeName, summary, item, BelravelIdInt(start.Id), i);
                        swTipoGravavel.Stop();
                        BelravelV272SomarTempo("47 - Tag: localizar/duplicar tipo gravável", swTipoGravavel.ElapsedMilliseconds);
                        if (tipo == null)
                        {
                            continue;
                        }

                        System.Diagnostics.Stopwatch swCfgTag = System.Diagnostics.Stopwatch.StartNew();
                        ForceArrowheadOnType(doc, tipo);
                        // In the Revit API a FamilySymbol must be active before instances of it
                        // are placed, so activation happens before any creation below.
                        if (!tipo.IsActive)
                        {
                            tipo.Activate();
                            // Regeneration runs immediately only when no batch visual transaction
                            // is set in _belravelV271TransacaoVisualLote; when that field is set,
                            // this call is skipped.
                            if (_belravelV271TransacaoVisualLote == null) { doc.Regenerate(); }
                        }

                        SetBestParameters(tipo, summary);
                        swCfgTag.Stop();
                        BelravelV272SomarTempo("48 - Tag: configurar tipo/parâmetros", swCfgTag.ElapsedMilliseconds);

                        // V3.9.133: sem leader, as anotações são distribuídas ao longo da direção
                        // do eletroduto, centradas no ponto-base. Com leader, empilham-se em X.
                        XYZ tagPos = null;
                        if (!usarLeader && !leaderDiagonalAutomatico)
                        {
                            // Falls back to the view's right direction when the conduit yields no
                            // usable 2D direction, meaning a null vector or one shorter than
                            // 0.0001.
                            XYZ direcaoPainelHorizontal = GetConduitDirection2D(start);
                            if (direcaoPainelHorizontal == null || direcaoPainelHorizontal.GetLength() < 0.0001)
                            {
                                direcaoPainelHorizontal = GetViewRightDirection2D(view);
                            }

                            // Flips the direction if needed so that text laid along it reads left
                            // to right relative to the view.
                            direcaoPainelHorizontal = OrientDirectionToReadableHorizontal(direcaoPainelHorizontal, GetViewRightDirection2D(view));

                            // Centres the row on basePoint. With 3 labels the offsets are -1, 0
                            // and +1 times stackStepX. With 4 labels they are -1.5, -0.5, 0.5 and
                            // 1.5 times stackStepX.
                            double deslocamentoPainelHorizontal = (i - (labelsMantidos.Count - 1) / 2.0) * stackStepX;
                            tagPos = new XYZ(
                                basePoint.X + direcaoPainelHorizontal.X * deslocamentoPainelHorizontal,
                                basePoint.Y + direcaoPainelHorizontal.Y * deslocamentoPainelHorizontal,
                                basePoint.Z);
                        }
                        else
                        {
                            // Leader modes stack to the right along world X only. For example, i =
                            // 2 places the head at basePoint.X + 2 * stackStepX with the same Y
                            // and Z.
                            tagPos = new XYZ(basePoint.X + i * stackStepX, basePoint.Y, basePoint.Z);
                        }

                        // Without any leader mode, every label becomes an unhosted family instance
                        // in the view. With a leader mode, only the first label is an
                        // IndependentTag referencing the conduit, and the rest are unhosted
                        // instances.
                        if (!usarLeader && !leaderDiagonalAutomatico)
                        {
                            FamilyInstance? novaAnotacaoSemLeader = null;
                            try
                            {
                                // V3.9.160 - criar sem referência/host do eletroduto e sem leader,
                                // respeitando o tipo de texto definido.
                                System.Diagnostics.Stopwatch __belravelSwCm0 = System.Diagnostics.Stopwatch.StartNew(); novaAnotacaoSemLeader = doc.Create.NewFamilyInstance(tagPos, tipo, view); __belravelSwCm0.Stop(); BelravelV272SomarTempo("49 - Tag: criar FamilyInstance sem leader", __belravelSwCm0.ElapsedMilliseconds);
                            }
                            catch
                            {
                                // A failed creation leaves this label without an annotation and ok
                                // unchanged, while the loop continues with the next label.
                                novaAnotacaoSemLeader = null;
                            }

                            if (novaAnotacaoSemLeader != null)
                            {
                                System.Diagnostics.Stopwatch __belravelSwCm1 = System.Diagnostics.Stopwatch.StartNew();
                                // Instance parameters are set after the type parameters configured
                                // above, so values that exist per instance are also filled in on
                                // the placed element.
                                SetBestParameters(novaAnotacaoSemLeader, summary);
                                __belravelSwCm1.Stop();
                                BelravelV272SomarTempo("50 - Tag: preencher parâmetros da instância", __belravelSwCm1.ElapsedMilliseconds);
                                // The diagnostic snapshots before and after the adjustment use the
                                // same tagPos and label, so the two records can be compared for
                                // the same annotation.
                                BelravelDiagSemLeaderMove(
                                    "01_CRIADA_ANTES_AJUSTE",
                                    doc,
                                    view,
                                    start,
                                    novaAnotacaoSemLeader,
                                    tagPos,
                                    item,
                                    "Criada antes do ajuste");

                            // v3.9.294 - ajusta a anotação sem leader em relação ao eletroduto,
                            // usando o ponto aplicado pelo próprio BELRAVEL (tagPos).
                            AjustarAnotacaoSemLeaderPorEletroduto(
                                doc,
                                novaAnotacaoSemLeader,
                                view,
                                start,
                                tagPos);

                                BelravelDiagSemLeaderMove(
                                    "04_DEPOIS_AJUSTE_FINAL",
                                    doc,
                                    view,
                                    start,
                                    novaAnotacaoSemLeader,
                                    tagPos,
                                    item,
                                    "Depois do ajuste final");

                                // Records the automatic origin space on the annotation, which may
                                // be null, before the label counts as successfully created.
                                MarcarAnotacaoFiacaoComEspaco(novaAnotacaoSemLeader, espacoOrigemAutomatico);
                                ok = true;
                            }
                        }
                        else if (i == 0)
                        {
                            // Reached only for the first label in leader modes; the reference
                            // built from the conduit hosts this tag.
                            IndependentTag novaAnotacao = null;
                            try
                            {
                                // The leader flag passed here is usarLeader alone. In diagonal
                                // automatic mode with usarLeader false, the tag is created without
                                // a leader and the whole leader block below is skipped.
                                novaAnotacao = IndependentTag.Create(
                                    doc,
                                    view.Id,
                                    reference,
                                    usarLeader,
                                    TagMode.TM_ADDBY_MULTICATEGORY,
                                    TagOrientation.Horizontal,
                                    tagPos);
                            }
                            catch
                            {
                                novaAnotacao = null;
                            }

                            if (novaAnotacao != null)
                            {
                                try
                                {
                                    // O tipo padrão criado pelo Revit pode vir com cabeçalho/flecha
                                    // vazio por instância. Definimos o tipo antes dos parâmetros para
                                    // que a própria anotação inicial use o mesmo tipo criado em modo
                                    // leader/manual, e não apenas as demais anotações.
                                    if (novaAnotacao.GetTypeId() != tipo.Id)
                                    {
                                        novaAnotacao.ChangeTypeId(tipo.Id);
                                        if (_belravelV271TransacaoVisualLote == null) { doc.Regenerate(); }
                                    }
                                }
                                catch { }

                                try
                                {
                                    novaAnotacao.TagOrientation = TagOrientation.Horizontal;
                                }
                                catch { }

                                try
                                {
                                    // Leader state and orientation are set again after the type
                                    // change, each in its own try, so a failure in one does not
                                    // stop the others.
                                    novaAnotacao.HasLeader = usarLeader;
                                }
                                catch { }

                                if (usarLeader)
                                {
                                    // SetLeaderEnd further down is only accepted by Revit when the
                                    // leader end condition is Free, so this must precede it.
                                    try { novaAnotacao.LeaderEndCondition = LeaderEndCondition.Free; } catch { }
                                }

                                System.Diagnostics.Stopwatch swParamIndep = System.Diagnostics.Stopwatch.StartNew();
                                SetBestParameters(novaAnotacao, summary);
                                swParamIndep.Stop();
                                BelravelV272SomarTempo("14 - Preencher parâmetros da tag", swParamIndep.ElapsedMilliseconds);

                                // Regeneration, when no batch transaction is set, happens after
                                // parameters are filled and before the head is moved and the tag
                                // is forced horizontal.
                                if (_belravelV271TransacaoVisualLote == null) { doc.Regenerate(); }
                                try { novaAnotacao.TagHeadPosition = tagPos; } catch { }
                                ForcarTagHorizontalNaVista(doc, novaAnotacao, view);

                                MarcarAnotacaoFiacaoComEspaco(novaAnotacao, espacoOrigemAutomatico);

                                if (usarLeader)
                                {
                                    try
                                    {
                                        // Only the first tagged reference is used to set the elbow
                                        // and end. A tag without references keeps its default
                                        // leader geometry.
                                        Reference leaderReference = novaAnotacao.GetTaggedReferences().FirstOrDefault();
                                        if (leaderReference != null)
                                        {
                                            // Ponto de anexacao do leader: projetado sobre a linha do eletroduto
                                            XYZ leaderEnd = GetLeaderAttachPointOnConduit(start, pickedPointOnConduit, view, leaderPullback);

                                            XYZ desiredElbow;

                                            if (leaderDiagonalAutomatico)
                                            {
                                                XYZ dirBoasVindasDireita = GetViewRightDirection2D(view);
                                                XYZ dirBoasVindasCima = GetViewUpDirection2D(view);

                                                // Z is flattened to the view origin so the end,
                                                // elbow and head all lie in the view plane.
                                                leaderEnd = new XYZ(leaderEnd.X, leaderEnd.Y, view.Origin.Z);

                                                // Elbow is the leader end moved right by
                                                // AUTO_COM_LEADER_DIREITA_MM and up by 300 mm along
                                                // the view axes. The 300 mm converts to about 0.984
                                                // ft through MmToFeet.
                                                desiredElbow = new XYZ(
                                                    leaderEnd.X + dirBoasVindasDireita.X * MmToFeet(AUTO_COM_LEADER_DIREITA_MM) + dirBoasVindasCima.X * MmToFeet(300.0),
                                                    leaderEnd.Y + dirBoasVindasDireita.Y * MmToFeet(AUTO_COM_LEADER_DIREITA_MM) + dirBoasVindasCima.Y * MmToFeet(300.0),
                                                    view.Origin.Z);

                                                // The head is moved onto the elbow. In this branch i
                                                // is always 0, so the stack offset adds nothing.
                                                tagPos = new XYZ(
                                                    desiredElbow.X + i * stackStepX,
                                                    desiredElbow.Y,
                                                    view.Origin.Z);

                                                try { novaAnotacao.TagHeadPosition = tagPos; } catch { }
                                                ForcarTagHorizontalNaVista(doc, novaAnotacao, view);
                                            }
                                            else
                                            {
                                                // Pushes the leader end 0.03 ft from the conduit
                                                // toward the head. When head and end nearly coincide
                                                // (length 0.0001 or less), the end is left as is,
                                                // because normalising would fail.
                                                XYZ leaderVec = tagPos - leaderEnd;
                                                if (leaderVec.GetLength() > 0.0001)
                                                {
                                                    leaderVec = leaderVec.Normalize();
                                                    leaderEnd = leaderEnd + leaderVec * 0.03;
                                                }

                                                // Sign of the side where the head lies relative to
                                                // the leader end; it decides which edge of the
                                                // stacked row gets the elbow.
                                                double direcaoX = tagPos.X >= leaderEnd.X ? 1.0 : -1.0;
                                                double largura = (labelsMantidos.Count - 1) * stackStepX;
                                                // Example with 3 labels, step s, basePoint.X = 10
                                                // and gap g: the width is 2s. A head to the right
                                                // puts the elbow at 10 - g, before the first tag; a
                                                // head to the left puts it at 10 + 2s + g, past the
                                                // last tag.
                                                double elboX = direcaoX > 0.0 ? basePoint.X - gapDaTag : basePoint.X + largura + gapDaTag;
                                                desiredElbow = new XYZ(elboX, tagPos.Y + yOffsetSegundaFiacao, view.Origin.Z);
                                            }

                                            // Elbow is set before end for the same reference. Any
                                            // exception in this leader block is swallowed, so the
                                            // tag keeps its default leader and still counts as
                                            // created.
                                            novaAnotacao.SetLeaderElbow(leaderReference, desiredElbow);
                                            novaAnotacao.SetLeaderEnd(leaderReference, leaderEnd);
                                            ForcarTagHorizontalNaVista(doc, novaAnotacao, view);
                                        }
                                    }
                                    catch { }
                                }

                                ok = true;
                            }
                        }
                        else
                        {
                            // Unlike the no-leader branch, this creation is not wrapped in its own
                            // try. A failure here reaches the catch below, rolls back an owned
                            // transaction and makes the whole method return false.
                            FamilyInstance? novaAnotacao = doc.Create.NewFamilyInstance(tagPos, tipo, view);
                            if (novaAnotacao != null)
                            {
                                // v3.10.2.3: as anotações seguintes da pilha tambem usam o
                                // mesmo tipo. Configurar a instancia aqui evita que elas
                                // herdem um tipo vazio com cabecalho/flecha ausentes.
                                SetBestParameters(novaAnotacao, summary);

                                // V3.9.130 - forçamos a anotação para o mesmo eixo horizontal das
                                // anotações criadas manualmente/leader.
                                ForcarAnotacaoHorizontalNaVista(doc, novaAnotacao, view);
                                MarcarAnotacaoFiacaoComEspaco(novaAnotacao, espacoOrigemAutomatico);
                                ok = true;
                            }
                        }
                    }

                    System.Diagnostics.Stopwatch swSummary = System.Diagnostics.Stopwatch.StartNew();
                    // The write happens even when ok is false, with whatever summaries were
                    // gathered, and inside the same transaction as the annotations.
                    GravarLevantamentoFiacaoNoEletroduto(start, summaries);
                    swSummary.Stop();
                    BelravelV272SomarTempo("15 - Gravação técnica no eletroduto", swSummary.ElapsedMilliseconds);

                    // Only a transaction opened by this method is committed; a caller's
                    // transaction is left open.
                    if (ownTx != null && ownTx.GetStatus() == TransactionStatus.Started)
                    {
                        ownTx.Commit();
                    }
                }
                catch
                {
                    // Rolls back only the owned transaction before rethrowing; the outer catch
                    // then converts the exception into false.
                    if (ownTx != null && ownTx.GetStatus() == TransactionStatus.Started)
                    {
                        try { ownTx.RollBack(); } catch { }
                    }
                    throw;
                }
                finally
                {
                    ownTx?.Dispose();
                }

                // v3.9.311 - registra o eletroduto cujas anotações foram criadas nesta execução.
                if (ok)
                {
                    try
                    {
                        // The conduit's id is registered only after a successful run and only when
                        // it is positive, so later code in the same execution can know annotations
                        // exist for it.
                        long anotOwnerIdV311 = BelravelIdInt(start.Id);
                        if (anotOwnerIdV311 > 0)
                        {
                            _belravelV308AnotacoesCriadasNestaExecucao.Add(anotOwnerIdV311);
                        }
                    }
                    catch { /* registro transacional não pode abortar a criação já confirmada */ }
                }

                return ok;
        }
        catch
        {
            return false;
        }
        }

        /// <summary>
        /// Returns true when any summary stored on the conduit points to a meter panel, or to a
        /// panel-like element with a system that feeds a QDC and whose circuit number equals the
        /// summary's display label. Missing data or any exception gives false.
        /// </summary>
        private bool BelravelV311StorageIndicaAlimentadorMedQdc(Document doc, Element eletroduto)
        {
            try
            {
                if (doc == null || eletroduto == null) { return false; }

                List<ConductorSummary> resumos = BelravelV293LerSummariesDoStorage(eletroduto);
                if (resumos == null || resumos.Count == 0) { return false; }

                // Reuses the cached system list when it has entries; otherwise collects every
                // ElectricalSystem in the document on each call.
                List<ElectricalSystem> sistemas = _belravelV271SistemasCache != null && _belravelV271SistemasCache.Count > 0
                    ? _belravelV271SistemasCache
                    : new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().Where(x => x != null).ToList();

                foreach (ConductorSummary resumo in resumos)
                {
                    try
                    {
                        // Summaries without a positive panel id cannot be resolved to an element
                        // and are ignored.
                        if (resumo == null || resumo.PanelElementId <= 0) { continue; }
                        Element painel = doc.GetElement(BelravelElementId(resumo.PanelElementId));
                        if (painel == null) { continue; }

                        // v3.10.2.3: painel medidor indica alimentador MED-QDC.
                        if (BelravelV264EhMedidor(painel)) { return true; }
                        // Non-meter elements must at least look like a panel before their systems
                        // are checked.
                        if (!IsPanelLike(painel)) { continue; }

                        string alvoTag = SafeString(resumo.DisplayLabel).Trim();
                        foreach (ElectricalSystem sistema in sistemas)
                        {
                            if (sistema == null) { continue; }
                            Element baseSistema = null;
                            try { baseSistema = sistema.BaseEquipment; } catch { }
                            // Only systems whose base equipment is this same panel, compared by
                            // integer id, are considered.
                            if (baseSistema == null || BelravelIdInt(baseSistema.Id) != BelravelIdInt(painel.Id)) { continue; }

                            Element qdc = BelravelV264EncontrarQdcAlimentado(sistema);
                            if (qdc == null) { continue; }

                            string ckt = SafeString(sistema.CircuitNumber).Trim();
                            // When CircuitNumber is blank, the first of several localised
                            // parameter names that yields a value supplies the circuit text.
                            if (string.IsNullOrWhiteSpace(ckt))
                            {
                                ckt = TryReadAnyParameter(sistema, new[] { "Circuit Number", "Número do Circuito", "Numero do Circuito", "Circuito" }).Trim();
                            }
                            // O circuito do sistema que alimenta o QDC deve casar com o rótulo salvo no resumo.
                            if (!string.IsNullOrWhiteSpace(alvoTag) && string.Equals(alvoTag, ckt, StringComparison.OrdinalIgnoreCase)) { return true; }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Builds the run-to-feeder maps once. The flag is set before any work, so an early return
        /// or an exception still marks the map as prepared and later calls return immediately. A
        /// failure leaves both maps empty.
        /// </summary>
        private void BelravelV311PrepararMapaAlimentadoresMedQdc(Document doc, GraphBuildResult graph)
        {
            if (_belravelV311MapaAlimentadoresPreparado) { return; }
            _belravelV311MapaAlimentadoresPreparado = true;
            _belravelV311ResumoAlimentadorPorTrecho.Clear();
            _belravelV311TrechosAlimentadorAmbiguos.Clear();

            try
            {
                // With fewer than two panel nodes no panel-to-panel feeder can exist, so the maps
                // stay empty for the rest of the execution.
                if (doc == null || graph == null || graph.PanelNodes == null || graph.PanelNodes.Count < 2) { return; }

                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(x => x != null)
                    .ToList();

                // The target-port mapping is prepared from the same system list before any feeder
                // runs are resolved, since resolution happens right after.
                BelravelV307PrepararMapeamentoPortasAlvoMedQdc(graph, sistemas);

                // Run id mapped to every (system id, feeder summary) pair whose feeder passes
                // through that run.
                Dictionary<long, List<Tuple<long, ConductorSummary>>> candidatosPorTrecho = new Dictionary<long, List<Tuple<long, ConductorSummary>>>();

                foreach (ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        Element baseEquipamento = null;
                        try { baseEquipamento = sistema.BaseEquipment; } catch { }
                        // Only systems supplied by panel-like base equipment and feeding a QDC are
                        // candidates.
                        if (baseEquipamento == null || !IsPanelLike(baseEquipamento)) { continue; }

                        Element qdc = BelravelV264EncontrarQdcAlimentado(sistema);
                        if (qdc == null) { continue; }

                        // v3.10.2.2: resolve os trechos do alimentador entre os dois quadros.
                        List<Element> trechosAlimentador = BelravelV312ResolverTrechosAlimentadorPainelPainel(graph, sistema, qdc, baseEquipamento);
                        if (trechosAlimentador == null || trechosAlimentador.Count == 0) { continue; }

                        // One summary is built per feeder system and shared by every run of that
                        // feeder.
                        ConductorSummary resumo = BelravelV264CriarResumoAlimentador(sistema, baseEquipamento, qdc);
                        if (resumo == null) { continue; }

                        long sistemaId = BelravelIdInt(sistema.Id);
                        foreach (Element trecho in trechosAlimentador)
                        {
                            // Elements that are not run carriers, and those without a positive id,
                            // are not recorded as runs.
                            if (trecho == null || !IsRunCarrier(trecho)) { continue; }
                            long trechoId = BelravelIdInt(trecho.Id);
                            if (trechoId <= 0) { continue; }

                            List<Tuple<long, ConductorSummary>> lista;
                            if (!candidatosPorTrecho.TryGetValue(trechoId, out lista))
                            {
                                lista = new List<Tuple<long, ConductorSummary>>();
                                candidatosPorTrecho[trechoId] = lista;
                            }
                            lista.Add(Tuple.Create(sistemaId, resumo));
                        }
                    }
                    catch { }
                }

                foreach (KeyValuePair<long, List<Tuple<long, ConductorSummary>>> kv in candidatosPorTrecho)
                {
                    // Um mesmo alimentador pode aparecer mais de uma vez se o mesmo trecho foi amostrado
                    // por rotas redundantes. Considerar igual quando o ElectricalSystem é o mesmo.
                    List<Tuple<long, ConductorSummary>> unicosPorSistema = (kv.Value ?? new List<Tuple<long, ConductorSummary>>())
                        .Where(x => x != null && x.Item2 != null)
                        .GroupBy(x => x.Item1)
                        .Select(g => g.First())
                        .ToList();

                    if (unicosPorSistema.Count == 1)
                    {
                        _belravelV311ResumoAlimentadorPorTrecho[kv.Key] = unicosPorSistema[0].Item2;
                    }
                    else if (unicosPorSistema.Count > 1)
                    {
                        _belravelV311TrechosAlimentadorAmbiguos.Add(kv.Key);
                    }
                }
            }
            catch
            {
                // Any failure empties both maps while the prepared flag stays true, so lookups
                // simply find nothing.
                _belravelV311ResumoAlimentadorPorTrecho.Clear();
                _belravelV311TrechosAlimentadorAmbiguos.Clear();
            }
        }

        /// <summary>
        /// Gives the feeder summary for a run only when exactly one feeder system passes through
        /// it. Because the preparer runs once, the map reflects the graph from the first call, and
        /// this method does not reset it.
        /// </summary>
        private bool BelravelV311TentarObterResumoAlimentadorMedQdcDoTrecho(Document doc, GraphBuildResult graph, Element eletroduto, out ConductorSummary resumo)
        {
            resumo = null;
            try
            {
                if (doc == null || graph == null || eletroduto == null) { return false; }
                BelravelV311PrepararMapaAlimentadoresMedQdc(doc, graph);

                long trechoId = BelravelIdInt(eletroduto.Id);
                // Ambiguous runs and non-positive ids are rejected before the dictionary lookup.
                if (trechoId <= 0 || _belravelV311TrechosAlimentadorAmbiguos.Contains(trechoId)) { return false; }

                return _belravelV311ResumoAlimentadorPorTrecho.TryGetValue(trechoId, out resumo) && resumo != null;
            }
            catch
            {
                resumo = null;
                return false;
            }
        }

        /// <summary>
        /// True when more than one distinct feeder system was found on this run. It uses the same
        /// lazily built state as the summary lookup.
        /// </summary>
        private bool BelravelV311TrechoAlimentadorMedQdcAmbiguo(Document doc, GraphBuildResult graph, Element eletroduto)
        {
            try
            {
                if (doc == null || graph == null || eletroduto == null) { return false; }
                BelravelV311PrepararMapaAlimentadoresMedQdc(doc, graph);
                long trechoId = BelravelIdInt(eletroduto.Id);
                return trechoId > 0 && _belravelV311TrechosAlimentadorAmbiguos.Contains(trechoId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Places a manual annotation for a feeder whose summary is already resolved. The single
        /// summary is written to the conduit and then the visual tag is created from it.
        /// </summary>
        private bool BelravelV311InserirManualAlimentadorMedQdcResolvido(Document doc, View view, Element eletroduto, XYZ pickedPointOnConduit, XYZ basePoint, bool usarLeader, ConductorSummary resumo)
        {
            try
            {
                if (doc == null || view == null || eletroduto == null || pickedPointOnConduit == null || basePoint == null || resumo == null) { return false; }

                // v3.10.2.3: o resumo do MED-QDC é gravado no proprio eletroduto.
                List<ConductorSummary> summaries = new List<ConductorSummary> { resumo };
                // The write and the tag creation always run together, write first, inside
                // whichever transaction is active.
                Func<bool> executar = () =>
                {
                    GravarLevantamentoFiacaoNoEletroduto(eletroduto, summaries);
                    return BelravelV308CriarTagVisualPorStorage(doc, view, eletroduto, pickedPointOnConduit, basePoint, usarLeader, summaries);
                };

                // Inside a caller's transaction the result is returned as is. Nothing is rolled
                // back on false and the owner id is not registered here.
                if (doc.IsModifiable)
                {
                    return executar();
                }

                using (Transaction tx = new Transaction(doc, "BELRAVEL - Inserir Fiação Manual MED-QDC"))
                {
                    tx.Start();
                    bool ok = executar();
                    // An owned transaction is committed only when tag creation succeeded, and the
                    // owner id is registered only after that commit; a false result rolls back the
                    // storage write too.
                    if (ok)
                    {
                        tx.Commit();
                        try
                        {
                            long anotchoId = BelravelIdInt(eletroduto.Id);
                            if (anotchoId > 0) { _belravelV308AnotacoesCriadasNestaExecucao.Add(anotchoId); }
                        }
                        catch { }
                    }
                    else
                    {
                        tx.RollBack();
                    }
                    return ok;
                }
            }
            catch
            {
                return false;
            }
        }

        // =========================================================================
        // v3.10.2.4 - VÍNCULO DE OWNER POR ANOTAÇÃO.
        // -------------------------------------------------------------------------
        // Uma anotação de fiação pertence ao trecho quando referencia o eletroduto
        // (Reference do IndependentTag) ou quando o nome do seu tipo embute o OwnerId.
        // -------------------------------------------------------------------------
        private bool BelravelV328AnotacaoFiacaoPertenceAoTrecho(Document doc, Element anotacao, long ownerId)
        {
            try
            {
                // Non-positive owner ids and elements that are not wiring annotations never belong
                // to a run.
                if (doc == null || anotacao == null || ownerId <= 0) { return false; }
                if (!IsAnotacaoFiacao(anotacao)) { return false; }

                // v3.10.2.7: Reference é a prova forte, mas não pode ser
                // a ÚNICA. Em algumas construções de sistema/símbolo/curva, a anotação
                // nasce com Reference indireta.
                IndependentTag tag = anotacao as IndependentTag;
                // Only IndependentTag carries tagged references. Unhosted family-instance
                // annotations can match only through the type-name marker below.
                if (tag != null)
                {
                    try
                    {
                        IEnumerable<Reference> refs = tag.GetTaggedReferences();
                        if (refs != null)
                        {
                            foreach (Reference r in refs)
                            {
                                try { if (r != null && BelravelIdInt(r.ElementId) == ownerId) { return true; } }
                                catch { }
                            }
                        }
                    }
                    catch { }
                }

                // Fallback pelo OwnerId embutido no nome do tipo.
                try
                {
                    ElementType et = doc.GetElement(anotacao.GetTypeId()) as ElementType;
                    if (et != null)
                    {
                        // Underscores bound the id. For example, owner 123456 gives "_123456_",
                        // which matches a type named "X_123456_2" but not "X_1234567_2".
                        string marcador = "_" + Convert.ToString(ownerId, CultureInfo.InvariantCulture) + "_";
                        if (SafeString(et.Name).IndexOf(marcador, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                    }
                }
                catch { }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Deletes the wiring annotations in the view that belong to the run and returns how many
        /// deletions succeeded. No transaction is opened here, so the document must already be
        /// modifiable; otherwise each delete fails and the count stays 0.
        /// </summary>
        private int BelravelV328RemoverAnotacoesFiacaoDoTrecho(Document doc, View view, Element trecho)
        {
            int removidos = 0;
            try
            {
                if (doc == null || view == null || trecho == null) { return 0; }
                long ownerId = BelravelIdInt(trecho.Id);
                if (ownerId <= 0) { return 0; }

                // v3.10.2.7: remove as anotações de fiação desta vista que pertencem
                // ao eletroduto de origem.
                foreach (ElementId id in new FilteredElementCollector(doc, view.Id)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(el => BelravelV328AnotacaoFiacaoPertenceAoTrecho(doc, el, ownerId))
                    .Select(el => el.Id)
                    .Where(idEl => idEl != null && idEl.IntegerValue > 0)
                    .GroupBy(idEl => idEl.IntegerValue)
                    .Select(g => g.First())
                    .ToList())
                {
                    // Ids are deduplicated by integer value before deletion. Each delete is tried
                    // on its own, so a failed one is skipped without stopping the rest.
                    try { doc.Delete(id); removidos++; } catch { }
                }
            }
            catch { }
            return removidos;
        }
    }
}
