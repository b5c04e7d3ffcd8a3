/*
 * Builds, per panel and base circuit, a checked map of which graph owners carry the phase route to
 * each switch and the neutral route to each luminaire. It then uses that map, or cuts in a
 * diagnostic graph, to remove redundant phase, neutral or ground conductors from each element's
 * conductor summaries. PrepararFluxos must run first: it refills the shared flow dictionary and
 * can recreate the CSV header. ReconciliarCircuitoBase reads those flows and adds to the
 * corrected-segment set. The two Ajustar methods use the separate diagnostic graph field and
 * report their decision as a return code or flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;

namespace EvviLin.Commands;

public partial class CmdFiacao : IExternalCommand
{
	private void BelravelV379PrepararFluxos(Document doc, GraphBuildResult graph)
	{
		// Both collections and the file path are cleared first, so results from an earlier run
		// never carry over, even when the method returns early on null input.
		_belravelV379Fluxos.Clear();
		_belravelV379TrechosCorrigidos.Clear();
		_belravelV379Arquivo = string.Empty;
		if (BELRAVEL_GERAR_CSV_DIAGNOSTICO)
		try
		{
			// A failure while creating the folder or writing the header leaves the path empty, so
			// diagnostics are turned off and the command keeps running. The header line overwrites
			// any earlier file and is written as UTF-8 with a byte order mark.
			string pasta=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"BELRAVEL Electric Tools","Diagnosticos","Fiacao");
			Directory.CreateDirectory(pasta);
			_belravelV379Arquivo=Path.Combine(pasta,"BELRAVEL_V380_FluxosIluminacao.csv");
			File.WriteAllText(_belravelV379Arquivo,"Tipo;ElementoId;PainelId;Circuito;FaseRota;NeutroRota;FaseAntes;NeutroAntes;Comandos;Decisao;Detalhe\r\n",new UTF8Encoding(true));
		}
		catch { _belravelV379Arquivo=string.Empty; }
		if(doc==null||graph==null||graph.Terminals==null||graph.PanelNodes==null)return;
		// Terminals are grouped case-insensitively by a key built from panel id and base circuit.
		// Terminals with a panel id of zero or less, or a blank base circuit, are left out.
		foreach(IGrouping<string,TerminalAttachment> g in graph.Terminals.Where(t=>t!=null&&t.PanelElementId>0&&!string.IsNullOrWhiteSpace(t.BaseCircuit)).GroupBy(t=>BelravelV379Chave(t.PanelElementId,t.BaseCircuit),StringComparer.OrdinalIgnoreCase).ToList())
		{
			TerminalAttachment ab=g.FirstOrDefault();if(ab==null)continue;string circuito=SafeString(ab.BaseCircuit).Trim();long painelId=ab.PanelElementId;
			// Only non-parallel controls with a lettered label and at least one graph node
			// qualify. For example, 3a passes, while 3 and 3a1 do not. Repeated TerminalIds
			// collapse to their first entry.
			var controles=g.Where(t=>t.IsControlDevice&&!t.IsParallelControl&&Regex.IsMatch(SafeString(t.Label).Trim(),@"^\d+[A-Za-z]+$")&&t.NodeKeys!=null&&t.NodeKeys.Count>0).GroupBy(t=>t.TerminalId).Select(x=>x.First()).ToList();
			var luzes=g.Where(t=>t.IsLighting&&Regex.IsMatch(SafeString(t.Label).Trim(),@"^\d+[A-Za-z]+$")&&t.NodeKeys!=null&&t.NodeKeys.Count>0).GroupBy(t=>t.TerminalId).Select(x=>x.First()).ToList();
			if(controles.Count==0||luzes.Count==0)continue;
			// The circuit is skipped if any parallel control exists. It is also skipped if some
			// lighting terminal failed the label or node filter, which shows up as the distinct
			// lighting ids outnumbering the accepted luminaires.
			if(g.Any(t=>t.IsParallelControl)||g.Where(t=>t.IsLighting).Select(t=>t.TerminalId).Distinct().Count()!=luzes.Count)
			{
				BelravelV379Log("CIRCUITO",0,painelId,circuito,"","","","",controles.Count+"/"+luzes.Count,"IGNORADO","COMANDOS_PARALELOS_OU_LUZES_SEM_IDENTIFICACAO");
				continue;
			}
			var fluxo=new BelravelV379Fluxo{Circuito=circuito,PainelId=painelId,Controles=controles.Count,Luminarias=luzes.Count};
			// The flow is stored before the checks below, so circuits rejected later still keep an
			// entry with a Motivo.
			_belravelV379Fluxos[g.Key]=fluxo;
			if(!BelravelV374EhCircuitoExclusivoIluminacao(doc,circuito)){fluxo.Motivo="CIRCUITO_NAO_EXCLUSIVO_ILUMINACAO";BelravelV379Log("CIRCUITO",0,painelId,circuito,"","","","",controles.Count,"IGNORADO",fluxo.Motivo);continue;}
			string origemDecisao;
			List<string> raizesConfirmadas=BelravelV380NosOrigemValidados(graph,painelId,circuito,out origemDecisao);
			BelravelV379Log("RAIZ_V380",0,painelId,circuito,raizesConfirmadas.Count,"","","",controles.Count,raizesConfirmadas.Count>0?"OK":"SEM_ORIGEM",origemDecisao);
			// The circuit is abandoned here only when both possible origins are missing: no
			// confirmed root and no panel node in the graph.
			if(raizesConfirmadas.Count==0 && !graph.PanelNodes.ContainsKey(painelId)){fluxo.Motivo="PAINEL_AUSENTE_GRAFO_E_"+origemDecisao;BelravelV379Log("CIRCUITO",0,painelId,circuito,"","","","",controles.Count,"IGNORADO",fluxo.Motivo);continue;}
			bool tudo=true;
			// Every switch must reach the origin. The owners along each path form the phase route,
			// and the first failure stops the loop with a motive that names that terminal.
			foreach(TerminalAttachment c in controles)
			{
				PathSearchResult r=BelravelV380CaminhoAteOrigem(graph,c.NodeKeys,painelId,raizesConfirmadas);
				if(r==null||!r.Found||r.OwnerPath==null||r.OwnerPath.Count==0){tudo=false;fluxo.Motivo="SEM_ROTA_FASE_CONTROLE_"+c.TerminalId+"_"+origemDecisao;break;}
				foreach(long id in r.OwnerPath.Where(id=>id>0))fluxo.FaseOwners.Add(id);
				BelravelV381AcumularFaixas(graph,r,fluxo.FaseFaixas);
			}
			if(tudo)
			{
				foreach(TerminalAttachment luz in luzes)
				{
					PathSearchResult n=BelravelV380CaminhoAteOrigem(graph,luz.NodeKeys,painelId,raizesConfirmadas);
					BelravelV386Ancoragem ancoragemNeutro=null;
					// A luminaire is paired with the switch whose trimmed label matches its own,
					// so a 3a luminaire pairs with the 3a switch.
					TerminalAttachment controleRelacionado=controles.FirstOrDefault(c=>StringEquals(SafeString(c.Label).Trim(),SafeString(luz.Label).Trim()));
					if(controleRelacionado!=null)
					{
						ancoragemNeutro=BelravelV386AncorarLuminaria(doc,graph,controleRelacionado,luz);
						// The anchor is tried only when the direct neutral path misses the
						// anchor's owner. A path from the anchor node replaces it only if its last
						// node equals that node, ignoring case. Otherwise the anchor is dropped
						// and the original result stays.
						if(ancoragemNeutro!=null && (n==null||!n.Found||n.OwnerPath==null||!n.OwnerPath.Contains(ancoragemNeutro.Owner)))
						{
							PathSearchResult aposPonta=BelravelV380CaminhoAteOrigem(graph,new[]{ancoragemNeutro.No},painelId,raizesConfirmadas);
							if(aposPonta!=null&&aposPonta.Found&&aposPonta.NodePath!=null&&aposPonta.NodePath.Count>0
								&&string.Equals(aposPonta.NodePath[aposPonta.NodePath.Count-1],ancoragemNeutro.No,StringComparison.OrdinalIgnoreCase))
							{
								n=aposPonta;
							}
							else
							{
								ancoragemNeutro=null;
							}
						}
					}
					if(n==null||!n.Found||n.OwnerPath==null||n.OwnerPath.Count==0){tudo=false;fluxo.Motivo="SEM_ROTA_NEUTRO_LUMINARIA_"+luz.TerminalId+"_"+origemDecisao;break;}
					foreach(long id in n.OwnerPath.Where(id=>id>0))fluxo.NeutroOwners.Add(id);
					BelravelV381AcumularFaixas(graph,n,fluxo.NeutroFaixas);
					// When the accepted path has the anchor tip, the anchor owner and its extra
					// range are added on top of the path's own owners.
					if(BelravelV386TemPonta(n,ancoragemNeutro)){fluxo.NeutroOwners.Add(ancoragemNeutro.Owner);BelravelV386AdicionarPonta(fluxo.NeutroFaixas,n,ancoragemNeutro);}
				}
			}
			fluxo.Completo=tudo;
			// A partial route is never kept: any failure empties all four owner and range
			// collections.
			if(!tudo){fluxo.FaseOwners.Clear();fluxo.NeutroOwners.Clear();fluxo.FaseFaixas.Clear();fluxo.NeutroFaixas.Clear();}
			else fluxo.Motivo="ROTAS_FASE_E_NEUTRO_CONFIRMADAS";
			BelravelV379Log("CIRCUITO",0,painelId,circuito,fluxo.FaseOwners.Count,fluxo.NeutroOwners.Count,"","",controles.Count.ToString()+"/"+luzes.Count.ToString(),fluxo.Completo?"MAPA_VALIDADO":"IGNORADO",fluxo.Motivo);
		}
	}

	/// <summary>
	/// For each plain numeric base label whose flow is complete, this keeps phase or neutral only
	/// where the element lies on that route. It needs lettered return branches on the same panel.
	/// Example: element on the phase route only, base 1F/1N, one branch 3a. Neutral is removed from
	/// base and branch, the branch takes the base's first phase, and base phase becomes 0. The base
	/// is then removed if its ground, return and parallel counts are also zero.
	/// </summary>
	private bool BelravelV379ReconciliarCircuitoBase(Element elemento,List<ConductorSummary> summaries)
	{
		// Only elements of one fixed category id are handled; all others return false unchanged.
		if(elemento==null||summaries==null||summaries.Count==0||elemento.Category==null||BelravelIdInt(elemento.Category.Id)!=-2008132)return false;
		long eid=BelravelIdInt(elemento.Id);bool alterado=false;
		// A copy is iterated because an emptied base summary is removed from the live list inside
		// the loop.
		foreach(ConductorSummary baseResumo in summaries.ToList())
		{
			if(baseResumo==null||HasLetterSuffix(SafeString(baseResumo.DisplayLabel).Trim()))continue;
			if(!Regex.IsMatch(SafeString(baseResumo.DisplayLabel).Trim(),@"^\d+$"))continue;
			string circuito=SafeString(baseResumo.DisplayLabel).Trim();string key=BelravelV379Chave(baseResumo.PanelElementId,circuito);BelravelV379Fluxo fluxo;
			if(!_belravelV379Fluxos.TryGetValue(key,out fluxo)||!fluxo.Completo)continue;
			List<ConductorSummary> ramais=summaries.Where(s=>s!=null&&s.Return>0&&HasLetterSuffix(SafeString(s.DisplayLabel).Trim())&&StringEquals(ExtractBaseCircuit(SafeString(s.DisplayLabel).Trim()),circuito)&&s.PanelElementId==baseResumo.PanelElementId).ToList();
			if(ramais.Count==0)continue;
			bool fase=fluxo.FaseOwners.Contains(eid);bool neutro=fluxo.NeutroOwners.Contains(eid);
			int hAntes=baseResumo.Hot,nAntes=baseResumo.Neutral;
			// Only the formation of exactly one phase and one neutral, with no parallel
			// conductors, is rewritten. Others are logged and left as they are.
			if(baseResumo.Hot!=1||baseResumo.Neutral!=1||baseResumo.Parallel>0||ramais.Any(s=>s.Parallel>0)){BelravelV379Log("ELEMENTO",eid,fluxo.PainelId,circuito,fase,neutro,hAntes,nAntes,ramais.Count,"IGNORADO","FORMACAO_NAO_1F_1N");continue;}
			string motivo="SEM_RAMAL_EXCLUSIVO";
			if(fase&&!neutro)
			{
				baseResumo.Neutral=0;foreach(ConductorSummary ramal in ramais)ramal.Neutral=0;
				if(ramais.Count==1){List<string> fasesBase=ResolverFasesDoResumoFiacao(baseResumo);if(fasesBase!=null&&fasesBase.Count>0){ramais[0].FasesExplicitas=string.Join("|",fasesBase.Take(1));ramais[0].PreferirFaseComandoPorLetra=false;}ramais[0].Hot=Math.Max(1,ramais[0].Hot);baseResumo.Hot=0;}
				else foreach(ConductorSummary ramal in ramais)ramal.Hot=0;
				motivo="RAMAL_INTERRUPTOR_FASE_RETORNOS";alterado=true;
			}
			else if(!fase&&neutro)
			{
				baseResumo.Hot=0;foreach(ConductorSummary ramal in ramais)ramal.Hot=0;
				if(ramais.Count==1){ramais[0].Neutral=Math.Max(1,ramais[0].Neutral);baseResumo.Neutral=0;}
				else foreach(ConductorSummary ramal in ramais)ramal.Neutral=0;
				motivo="RAMAL_LUMINARIA_NEUTRO_RETORNO";alterado=true;
			}
			else if(fase&&neutro){foreach(ConductorSummary ramal in ramais){ramal.Hot=0;ramal.Neutral=0;}motivo="TRONCO_COMPARTILHADO_SEM_DUPLICACAO";alterado=true;}
			if(alterado&&baseResumo.Hot==0&&baseResumo.Neutral==0&&baseResumo.Ground==0&&baseResumo.Return==0&&baseResumo.Parallel==0)summaries.Remove(baseResumo);
			// On neither route, motivo stays SEM_RAMAL_EXCLUSIVO, nothing changes for this base
			// and the element is not marked as corrected.
			if(motivo!="SEM_RAMAL_EXCLUSIVO")_belravelV379TrechosCorrigidos.Add(eid);
			BelravelV379Log("ELEMENTO",eid,fluxo.PainelId,circuito,fase,neutro,hAntes,nAntes,ramais.Count,motivo,"ANTES="+hAntes.ToString()+"F/"+nAntes.ToString()+"N APOS="+baseResumo.Hot.ToString()+"F/"+baseResumo.Neutral.ToString()+"N");
		}
		return alterado;
	}

	/// <summary>
	/// Decides from graph cuts alone. For each pair of the element's nodes, it collects what each
	/// node reaches while skipping this element. Disjoint, non-empty sets mean the element
	/// separates two sides. The result is a code naming the change or why none was made. Any
	/// exception becomes EXCECAO_ followed by the type name.
	/// </summary>
	private string BelravelV375AjustarDerivacaoIluminacao(Element elemento, List<ConductorSummary> summaries)
	{
		try
		{
			if(elemento==null||summaries==null||_belravelV283DiagGraph==null||elemento.Category==null||BelravelIdInt(elemento.Category.Id)!=-2008132)return "SEM_GRAFO_OU_NAO_CONDUIT";
			List<ConductorSummary> comandos=summaries.Where(x=>x!=null&&x.Return>0&&Regex.IsMatch(SafeString(x.DisplayLabel).Trim(),@"^\d+[A-Za-z]+$")).ToList();
			if(comandos.Count==0)return "SEM_COMANDOS";
			string baseCircuito=ExtractBaseCircuit(SafeString(comandos[0].DisplayLabel).Trim());
			// All lettered return summaries must share one base circuit. Exactly one summary must
			// carry that bare base label, and it must be an exclusive lighting circuit.
			if(comandos.Any(x=>!StringEquals(ExtractBaseCircuit(SafeString(x.DisplayLabel).Trim()),baseCircuito)))return "BASES_MISTURADAS";
			List<ConductorSummary> basesOriginais=summaries.Where(x=>x!=null&&StringEquals(SafeString(x.DisplayLabel).Trim(),baseCircuito)).ToList();
			if(basesOriginais.Count!=1||!BelravelV374EhCircuitoExclusivoIluminacao(elemento.Document,baseCircuito))return "BASE_NAO_CONFIRMADA_COMO_ILUMINACAO";
			ConductorSummary basePrincipal=basesOriginais[0];
			if(basePrincipal.Hot<1||comandos.Any(x=>x.Parallel>0))return "CONFIGURACAO_NAO_SUPORTADA_H"+basePrincipal.Hot.ToString(CultureInfo.InvariantCulture)+"_N"+basePrincipal.Neutral.ToString(CultureInfo.InvariantCulture);
			GraphBuildResult graph=_belravelV283DiagGraph;
			if(!graph.ElementNodes.TryGetValue(BelravelIdInt(elemento.Id),out List<string> originais)||originais==null||originais.Count<2)return "SEM_NOS_PARA_CORTE";
			bool fluxoFase=false,fluxoNeutro=false;
			List<string> nos=originais.Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
			for(int i=0;i<nos.Count;i++)
			{
				for(int j=i+1;j<nos.Count;j++)
				{
					HashSet<string> ladoA=CollectReachableNodesSkippingOwner(graph,nos[i],BelravelIdInt(elemento.Id));
					HashSet<string> ladoB=CollectReachableNodesSkippingOwner(graph,nos[j],BelravelIdInt(elemento.Id));
					if(ladoA.Count==0||ladoB.Count==0||ladoA.Overlaps(ladoB))continue;
					bool comandoA=comandos.Any(x=>ComponentHasExactControlLabel(graph,ladoA,x.DisplayLabel));
					bool comandoB=comandos.Any(x=>ComponentHasExactControlLabel(graph,ladoB,x.DisplayLabel));
					bool luminariaA=comandos.Any(x=>ComponentHasExactLightingLabel(graph,ladoA,x.DisplayLabel));
					bool luminariaB=comandos.Any(x=>ComponentHasExactLightingLabel(graph,ladoB,x.DisplayLabel));
					bool painelA=ComponentHasAnyPanel(graph,ladoA);
					bool painelB=ComponentHasAnyPanel(graph,ladoB);
					bool outraLuzA=ComponentHasAnyLighting(graph,ladoA);
					bool outraLuzB=ComponentHasAnyLighting(graph,ladoB);
					// Phase flow: one side has a matching switch but no panel and no lighting,
					// while the other side has no switch and holds the panel or a matching
					// luminaire.
					if(comandoA&&!painelA&&!outraLuzA&&!comandoB&&(painelB||luminariaB))fluxoFase=true;
					if(comandoB&&!painelB&&!outraLuzB&&!comandoA&&(painelA||luminariaA))fluxoFase=true;
					// Neutral flow mirrors the phase test: one side has a matching luminaire with
					// neither panel nor switch, and the opposite side has the panel or a switch.
					if(luminariaA&&!painelA&&!comandoA&&!luminariaB&&(painelB||comandoB))fluxoNeutro=true;
					if(luminariaB&&!painelB&&!comandoB&&!luminariaA&&(painelA||comandoA))fluxoNeutro=true;
				}
			}
			// Different node pairs can set both flags; then the element is left unchanged.
			if(fluxoFase&&fluxoNeutro)return "AMBIGUO_SEM_ALTERACAO";
			if(fluxoFase)
			{
				basePrincipal.Neutral=0;foreach(ConductorSummary comando in comandos)comando.Neutral=0;
				return "V376_RAMAL_INTERRUPTOR_FASE_RETORNOS";
			}
			if(fluxoNeutro)
			{
				// Phase may only be removed from a base with exactly one phase and at least one
				// neutral. The base keeps its neutral while the returns lose theirs.
				if(basePrincipal.Hot!=1||basePrincipal.Neutral<1)return "V376_LUZ_FASES_NAO_COMPROVADAS_H"+basePrincipal.Hot.ToString(CultureInfo.InvariantCulture)+"_N"+basePrincipal.Neutral.ToString(CultureInfo.InvariantCulture);
				basePrincipal.Hot=0;foreach(ConductorSummary comando in comandos)comando.Neutral=0;
				return "V376_RAMAL_LUMINARIA_NEUTRO_RETORNO";
			}
			return "V376_TOPOLOGIA_INCONCLUSIVA_H"+basePrincipal.Hot.ToString(CultureInfo.InvariantCulture)+"_N"+basePrincipal.Neutral.ToString(CultureInfo.InvariantCulture)+"_COMANDOS"+comandos.Count.ToString(CultureInfo.InvariantCulture);
		}
		catch(Exception ex){return "EXCECAO_"+ex.GetType().Name;}
	}

	/// <summary>
	/// Handles one narrow case: exactly two summaries. One is a base with one phase and at least
	/// one neutral; the other is a lettered command with one return and no phase or parallel. If
	/// the segment is classed as control-to-light and is off the panel-to-control path for that
	/// label, the base's phase and both grounds are cleared and true is returned. Any exception
	/// yields false.
	/// </summary>
	private bool BelravelV372AjustarBaseRamalTerminalIluminacao(Element elemento, List<ConductorSummary> summaries)
	{
		try
		{
			if(elemento==null||summaries==null||_belravelV283DiagGraph==null||elemento.Category==null||BelravelIdInt(elemento.Category.Id)!=-2008132)return false;
			List<ConductorSummary> comandos=summaries.Where(x=>x!=null&&Regex.IsMatch(SafeString(x.DisplayLabel).Trim(),@"^\d+[A-Za-z]+$")&&x.Return==1).ToList();
			if(comandos.Count!=1)return false;
			ConductorSummary comando=comandos[0];string comandoLabel=SafeString(comando.DisplayLabel).Trim();string baseCircuito=ExtractBaseCircuit(comandoLabel);
			// The base label must count as exactly one circuit part, so labels that
			// CountCircuitParts splits into several parts are rejected.
			if(CountCircuitParts(baseCircuito)!=1)return false;
			List<ConductorSummary> bases=summaries.Where(x=>x!=null&&StringEquals(SafeString(x.DisplayLabel).Trim(),baseCircuito)).ToList();
			if(bases.Count!=1||summaries.Count!=2)return false;
			ConductorSummary basePrincipal=bases[0];
			if(basePrincipal.Hot!=1||basePrincipal.Neutral<1||comando.Parallel>0||comando.Hot>0)return false;
			if(ClassifyLightingSegmentKind(_belravelV283DiagGraph,elemento,comandoLabel)!=LightingSegmentKind.ControlToLight||IsSegmentOnPanelToControlPathForLabel(_belravelV283DiagGraph,elemento,comandoLabel))return false;
			basePrincipal.Hot=0;basePrincipal.Ground=0;basePrincipal.GroundCableSize=string.Empty;comando.Ground=0;comando.GroundCableSize=string.Empty;
			return true;
		}catch{return false;}
	}
}
