/*
 * Gathers the data for the technical memorial from a Revit document and turns it into a list of
 * pending issues. ColetarDados fills a DadosMemorial in a fixed sequence: document diagnostics,
 * the stored dimensioning snapshot, panels, circuits and their links, conduits, and final-wiring
 * records, then element counts and installed and demand power totals. Those totals fall back
 * through several sources and are replaced by snapshot values when the snapshot is available.
 * Circuit and panel checks add entries to Pendencias, and AdicionarPendenciasSnapshot then appends
 * the snapshot's own unresolved results. ColetarPresencaPeFiacaoFinal reads wiring records stored
 * on conduits and fittings to mark which circuits have final wiring and a protective conductor.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        /// <summary>
        /// Turns the snapshot's open results into readable Pendencias entries, grouped by topic:
        /// dimensioning, voltage-drop excess, missing source Icc, grounding, main protections, DPS
        /// coordination, selectivity and breaking capacity. It does nothing when there is no usable
        /// snapshot.
        /// </summary>
        private static void AdicionarPendenciasSnapshot(DadosMemorial dados)
        {
            if (dados == null || dados.Snapshot == null || !dados.Snapshot.Disponivel) return;

            // Each row flagged by TextoNaoConforme on S(r, 67) gets its own entry. The text after
            // the dash is S(item, 68) when that is non-blank, and S(item, 67) otherwise.
            var dimensionInadequadas = dados.Snapshot.Circuitos.Where(r => TextoNaoConforme(S(r, 67))).ToList();
            foreach (var item in dimensionInadequadas)
            {
                string complemento = S(item, 68);
                dados.Pendencias.Add("Dimensionamento: " + S(item, 4) + " / circuito " + S(item, 5) + " — " + (string.IsNullOrWhiteSpace(complemento) ? S(item, 67) : complemento));
            }
            // Fallback defensivo: um resultado BELRAVEL que permanece aberto ("REVISAR"/"N/D")
            // nunca pode sair do memorial como conformidade.
            foreach (var item in dados.Snapshot.Circuitos.Where(r => !string.IsNullOrWhiteSpace(Normalizar(S(r, 67)).Trim()) && !Normalizar(S(r, 67)).Trim().StartsWith("OK") && !TextoNaoConforme(S(r, 67))).ToList())
            {
                // Uses the same message format as the loop above. The filter keeps only rows that
                // are non-blank, do not start with OK and are not already nonconforming, so no row
                // is listed twice.
                string complemento = S(item, 68);
                dados.Pendencias.Add("Dimensionamento: " + S(item, 4) + " / circuito " + S(item, 5) + " — " + (string.IsNullOrWhiteSpace(complemento) ? S(item, 67) : complemento));
            }

            // Counts rows where N(r, 54) exceeds a positive N(r, 55) by more than 0.0001. Rows
            // with N(r, 55) at or below 0.0001 never count. The summary entry is added only when
            // no per-circuit dimensioning entry came from the first loop.
            int excedentes = dados.Snapshot.Circuitos.Count(r => N(r, 55) > 0.0001 && N(r, 54) > N(r, 55) + 0.0001);
            if (excedentes > 0 && dimensionInadequadas.Count == 0)
            {
                dados.Pendencias.Add(excedentes + " circuito(s)/alimentador(es) excedem o limite global de queda de tensão gravado pelo Dimensionamento.");
            }

            // Every source row where NB(r, 19) is true adds one to the count in the single Icc
            // message.
            int iccPendente = dados.Snapshot.FontesCurto.Count(r => NB(r, 19));
            if (iccPendente > 0)
            {
                dados.Pendencias.Add("Icc mínima da origem não informada em " + iccPendente + " fonte(s); verificações de desligamento/aterramento permanecem estimativas até confirmação da concessionária ou estudo da fonte.");
            }

            int aterConforme, aterNao, aterPend;
            // Conforming results are counted but produce no entry. Only the nonzero parts are
            // joined with "; ", so counts of 2 and 0 give "Aterramento: 2 resultado(s) oficial(is)
            // não conforme(s)."
            ContarAterramentoOficial(dados, out aterConforme, out aterNao, out aterPend);
            if (aterNao > 0 || aterPend > 0)
            {
                var partes = new List<string>();
                if (aterNao > 0) partes.Add(aterNao + " resultado(s) oficial(is) não conforme(s)");
                if (aterPend > 0) partes.Add(aterPend + " resultado(s) oficial(is) pendente(s)");
                dados.Pendencias.Add("Aterramento: " + string.Join("; ", partes) + ".");
            }

            int protNao, protPend;
            ContarProtecoesPrincipaisOficiais(dados, out protNao, out protPend);
            if (protNao > 0 || protPend > 0)
            {
                var partes = new List<string>();
                if (protNao > 0) partes.Add(protNao + " não conforme(s)");
                if (protPend > 0) partes.Add(protPend + " pendente(s)");
                dados.Pendencias.Add("Proteções principais (IDR/DPS): " + string.Join("; ", partes) + ".");
            }

            int dpsNao, dpsPend;
            // Only the nonconforming count produces an entry here.
            ContarCoordenacaoDpsOficial(dados, out dpsNao, out dpsPend);
            if (dpsNao > 0) dados.Pendencias.Add("Coordenação de DPS: " + dpsNao + " não conforme(s).");

            // Only rows classified as NaoConforme are reported. Other selectivity states add
            // nothing.
            int selNao = dados.Snapshot.Seletividades.Count(r => ClassificarSeletividade(r) == EstadoSeletividadeMemorial.NaoConforme);
            if (selNao > 0) dados.Pendencias.Add("Coordenação: seletividade — " + selNao + " não conforme(s).");

            int curNao = dados.Snapshot.Curtos.Count(r => TextoNaoConforme(S(r, 49)));
            // A row counts as pending when its normalized S(r, 49) text is non-blank and starts
            // with neither CONFORME nor NAO CONFORME. Blank text is never pending.
            int curPend = dados.Snapshot.Curtos.Count(r => { string e = Normalizar(S(r, 49)); return !string.IsNullOrWhiteSpace(e) && !e.StartsWith("CONFORME") && !e.StartsWith("NAO CONFORME"); });
            if (curNao > 0 || curPend > 0)
            {
                var partes = new List<string>();
                if (curNao > 0) partes.Add(curNao + " não conforme(s)");
                if (curPend > 0) partes.Add(curPend + " pendente(s)");
                dados.Pendencias.Add("Curto-circuito/capacidade de interrupção: " + string.Join("; ", partes) + ".");
            }
        }

        /// <summary>
        /// Builds the complete DadosMemorial for one document. Without a snapshot, the totals and
        /// pending issues come only from the collected panels and circuits.
        /// </summary>
        private static DadosMemorial ColetarDados(Document doc)
        {
            var dados = new DadosMemorial();
            dados.ExibirCircuitosMultipolaresComUmNumero = BelravelCircuitDisplayPreference.UseSingleNumber(doc);
            AdicionarDiagnostico(dados, "DOCUMENTO", "Titulo", doc.Title);
            AdicionarDiagnostico(dados, "DOCUMENTO", "Caminho", doc.PathName);
            AdicionarDiagnostico(dados, "DOCUMENTO", "EhFamilia", doc.IsFamilyDocument.ToString());
            DiagnosticarDocumento(doc, dados);

            // The snapshot is read before collection starts. Its availability later decides
            // whether AplicarSnapshotNosDados runs, whether the snapshot overrides the power
            // totals, and whether snapshot pending issues are added.
            dados.Snapshot = SnapshotMemorialDimensionamentoReader.Ler(doc);
            AdicionarDiagnostico(dados, "SNAPSHOT", dados.Snapshot.Disponivel ? "BELRAVEL_MEMORIAL_DIM_V1" : "FALLBACK", dados.Snapshot.Diagnostico);
            ColetarPaineis(doc, dados);
            ColetarCircuitos(doc, dados);
            CompletarRelacoesPaineis(dados);
            if (dados.Snapshot.Disponivel) AplicarSnapshotNosDados(dados);
            ColetarEletrodutos(doc, dados);
            ColetarPresencaPeFiacaoFinal(doc, dados);
            // Both counts include only instances, because element types are excluded.
            dados.QuantidadeEquipamentos = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ElectricalFixtures).WhereElementIsNotElementType().GetElementCount();
            dados.QuantidadeEspacos = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_MEPSpaces).WhereElementIsNotElementType().GetElementCount();

            List<CircuitoInfo> circuitosTerminais = ObterCircuitosTerminais(dados);
            List<PainelInfo> paineisFolha = ObterPaineisFolha(dados);
            // Installed power comes from the first source whose sum is above zero: unfed panels
            // with positive power, then leaf panels, then terminal circuits, then every panel. For
            // example, if no unfed panel has positive power but two leaf panels have 10000 and
            // 5000 VA, the total is 15000 VA.
            List<PainelInfo> paineisGeraisExplicitos = dados.Paineis.Where(x => x != null && x.PotenciaInstaladaVa > 0 && string.IsNullOrWhiteSpace(x.AlimentadoPor)).ToList();
            dados.PotenciaInstaladaTotal = paineisGeraisExplicitos.Sum(x => x.PotenciaInstaladaVa);
            if (dados.PotenciaInstaladaTotal <= 0) dados.PotenciaInstaladaTotal = paineisFolha.Where(x => x.PotenciaInstaladaVa > 0).Sum(x => x.PotenciaInstaladaVa);
            if (dados.PotenciaInstaladaTotal <= 0) dados.PotenciaInstaladaTotal = circuitosTerminais.Where(x => x.PotenciaVa > 0).Sum(x => x.PotenciaVa);
            if (dados.PotenciaInstaladaTotal <= 0) dados.PotenciaInstaladaTotal = dados.Paineis.Where(x => x.PotenciaInstaladaVa > 0).Sum(x => x.PotenciaInstaladaVa);
            // Demand falls back from leaf panels to all panels, and finally to the installed
            // total, so it is not left at zero while installed power is positive.
            dados.PotenciaDemandadaTotal = paineisFolha.Where(x => x.PotenciaDemandadaVa > 0).Sum(x => x.PotenciaDemandadaVa);
            if (dados.PotenciaDemandadaTotal <= 0) dados.PotenciaDemandadaTotal = dados.Paineis.Where(x => x.PotenciaDemandadaVa > 0).Sum(x => x.PotenciaDemandadaVa);
            if (dados.PotenciaDemandadaTotal <= 0) dados.PotenciaDemandadaTotal = dados.PotenciaInstaladaTotal;

            if (dados.Snapshot != null && dados.Snapshot.Disponivel)
            {
                // Fonte de verdade para o resumo geral: BELRAVEL_MEMORIAL_DIM_V1 > EntradasGerais.
                // Fallback para somatório de circuitos só quando o snapshot não traz entradas formais.
                if (dados.Snapshot.EntradasGerais.Count > 0)
                {
                    // Negative values are clamped to zero before summing. Each total is replaced
                    // only when its sum is positive, so zero snapshot demand keeps the earlier
                    // panel-based demand.
                    double instG = dados.Snapshot.EntradasGerais.Sum(x => Math.Max(0.0, N(x, 4)));
                    double demG = dados.Snapshot.EntradasGerais.Sum(x => Math.Max(0.0, N(x, 8)));
                    if (instG > 0) dados.PotenciaInstaladaTotal = instG;
                    if (demG > 0) dados.PotenciaDemandadaTotal = demG;
                }
                else
                {
                    // Leaf rows are those passing NB(x, 3) whose normalized S(x, 4) matches no
                    // destination in the case-insensitive set. If every row matches some
                    // destination, all the rows are summed instead.
                    var snapshotCircuitos = dados.Snapshot.Circuitos.Where(x => NB(x, 3)).ToList();
                    var destinos = new HashSet<string>(
                        snapshotCircuitos.Select(x => Normalizar(DestinoSnapshotCircuito(x))).Where(x => !string.IsNullOrWhiteSpace(x)),
                        StringComparer.OrdinalIgnoreCase);
                    var folhas = snapshotCircuitos
                        .Where(x => !destinos.Contains(Normalizar(S(x, 4))))
                        .ToList();
                    if (folhas.Count == 0) folhas = snapshotCircuitos;

                    double instS = folhas.Sum(x => Math.Max(0.0, N(x, 10)));
                    double demS = folhas.Sum(x => Math.Max(0.0, N(x, 14)));
                    if (instS > 0) dados.PotenciaInstaladaTotal = instS;
                    if (demS > 0) dados.PotenciaDemandadaTotal = demS;
                }
            }

            foreach (CircuitoInfo c in dados.Circuitos)
            {
                if (c.SecaoAdotadaMm2 <= 0) dados.Pendencias.Add("Circuito " + c.Numero + " do painel " + c.Painel + " sem seção adotada.");
                if (c.DisjuntorA <= 0) dados.Pendencias.Add("Circuito " + c.Numero + " do painel " + c.Painel + " sem disjuntor adotado.");
                // Ib × In é reconferido no momento da documentação.
                double ibDoc = ObterIbDimensionamento(c, dados);
                // Ib is flagged only when it exceeds In by more than 0.01 A: 32.005 A against a 32
                // A breaker passes, while 32.02 A is reported. A nonpositive Ib or breaker skips
                // the check.
                if (ibDoc > 0 && c.DisjuntorA > 0 && ibDoc > c.DisjuntorA + 0.01)
                {
                    dados.Pendencias.Add("Circuito " + c.Numero + " do painel " + c.Painel + ": corrente de projeto Ib (" + Formatar(ibDoc, 2) + " A) superior ao disjuntor adotado (" + Formatar(c.DisjuntorA, 0) + " A). Verificar o critério Ib ≤ In.");
                }
                // Without a stored limit above 0.0001, the circuit is checked against 4.0 %. For
                // example, a 4.2 % drop with no stored limit exceeds 4.0001 and is reported.
                double limiteQuedaDoc = c.LimiteQuedaPct > 0.0001 ? c.LimiteQuedaPct : 4.0;
                if (c.QuedaTensaoPct > limiteQuedaDoc + 0.0001)
                {
                    dados.Pendencias.Add("Circuito " + c.Numero + " com queda de tensão de " + Formatar(c.QuedaTensaoPct, 2) + "%.");
                }
            }
            foreach (CircuitoInfo c in dados.Circuitos)
            {
                // These checks run only when the IDR is both configured and used. A missing rating
                // or sensitivity is reported as incomplete and skips the breaker comparison.
                // Otherwise, an IDR rated more than 0.01 A below the breaker is flagged.
                if (c.IdrConfigurado && c.UsaIdr)
                {
                    if (c.CorrenteIdrA <= 0 || c.SensibilidadeIdrMa <= 0)
                        dados.Pendencias.Add("Circuito " + c.Numero + " do painel " + c.Painel + ": configuração de IDR incompleta.");
                    else if (c.DisjuntorA > 0 && c.CorrenteIdrA + 0.01 < c.DisjuntorA)
                        dados.Pendencias.Add("Circuito " + c.Numero + " do painel " + c.Painel + ": corrente nominal do IDR inferior ao disjuntor adotado.");
                }
            }
            foreach (PainelInfo p in dados.Paineis.Where(x => x.UsaDps))
            {
                // A DPS with a blank type, or with a nonpositive Uc, In or Imax, is reported once
                // as incomplete and skips the Imax/In comparison. Otherwise, an Imax below In by
                // more than 0.001 kA is flagged.
                if (string.IsNullOrWhiteSpace(p.DpsTipo) || p.DpsUcV <= 0 || p.DpsInKa <= 0 || p.DpsImaxKa <= 0)
                {
                    dados.Pendencias.Add("Painel " + p.Nome + ": configuração de DPS incompleta.");
                    continue;
                }
                if (p.DpsImaxKa + 0.001 < p.DpsInKa)
                    dados.Pendencias.Add("Painel " + p.Nome + ": Imax do DPS inferior a In.");
            }
            // Snapshot pending issues are appended after the model-based ones, so they come last
            // in Pendencias.
            if (dados.Snapshot != null && dados.Snapshot.Disponivel) AdicionarPendenciasSnapshot(dados);
            AdicionarDiagnostico(dados, "RESULTADO", "PaineisColetados", dados.Paineis.Count.ToString(CultureInfo.InvariantCulture));
            AdicionarDiagnostico(dados, "RESULTADO", "CircuitosColetados", dados.Circuitos.Count.ToString(CultureInfo.InvariantCulture));
            AdicionarDiagnostico(dados, "RESULTADO", "EletrodutosColetados", dados.Eletrodutos.Count.ToString(CultureInfo.InvariantCulture));
            return dados;
        }


        /// <summary>
        /// Marks circuits with final wiring, and those whose final wiring includes an earth
        /// conductor, by reading tab-separated text from an extensible-storage field on conduits
        /// and conduit fittings. An exception outside the per-element handling ends the scan
        /// silently and keeps whatever was added so far.
        /// </summary>
        private static void ColetarPresencaPeFiacaoFinal(Document doc, DadosMemorial dados)
        {
            if (doc == null || dados == null) return;
            try
            {
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                Field field = schema != null ? schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD) : null;
                // Sem schema/campo não há fiação final a conferir: essa conferência é opcional
                // e percorrer os elementos custa tempo sem melhorar o memorial.
                if (schema == null || field == null) return;

                List<Element> elementos = new List<Element>();
                // Each category is collected in its own try, so a failure in one still lets the
                // other be scanned.
                try { elementos.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Conduit).WhereElementIsNotElementType().ToElements()); } catch { }
                try { elementos.AddRange(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_ConduitFitting).WhereElementIsNotElementType().ToElements()); } catch { }

                foreach (Element e in elementos.Where(x => x != null))
                {
                    try
                    {
                        // Elements without a valid entity for this schema are skipped. A failure
                        // on a single element is swallowed so the remaining elements are still
                        // read.
                        Entity ent = e.GetEntity(schema);
                        if (!ent.IsValid()) continue;
                        string payload = ent.Get<string>(field) ?? string.Empty;
                        // Only payloads containing SCEMETA, ignoring case, are parsed. They are
                        // split into lines on newline after carriage returns are removed.
                        if (string.IsNullOrWhiteSpace(payload) || payload.IndexOf("SCEMETA", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        foreach (string linha in payload.Replace("\r", string.Empty).Split(new char[]{'\n'}, StringSplitOptions.RemoveEmptyEntries))
                        {
                            string[] p = (linha ?? string.Empty).Split('\t');
                            // A usable line has at least 8 tab-separated fields, with REG3 in the
                            // first and FINAL in the eighth. ChaveFiacaoFinal builds the key from
                            // the seventh and second fields, and blank keys are dropped.
                            if (p.Length < 8 || !string.Equals(p[0], "REG3", StringComparison.OrdinalIgnoreCase)) continue;
                            if (!string.Equals(p[7], "FINAL", StringComparison.OrdinalIgnoreCase)) continue;
                            string chave = ChaveFiacaoFinal(p[6], p[1]);
                            if (string.IsNullOrWhiteSpace(chave)) continue;
                            dados.CircuitosComFiacaoFinal.Add(chave);
                            // A line marks the protective conductor only when its normalized third
                            // field equals TERRA and its fifth field parses as a positive integer.
                            // An unparsable quantity stays 0 and does not count.
                            string tipo = Normalizar(p[2]).Trim();
                            int qtd = 0;
                            int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out qtd);
                            if (tipo == "TERRA" && qtd > 0) dados.CircuitosComPeFiacaoFinal.Add(chave);
                        }
                    }
                    catch { }
                }
                // These counts are recorded only when the scan finishes without an outer
                // exception.
                AdicionarDiagnostico(dados, "FIACAO_FINAL", "CircuitosComDados", dados.CircuitosComFiacaoFinal.Count.ToString(CultureInfo.InvariantCulture));
                AdicionarDiagnostico(dados, "FIACAO_FINAL", "CircuitosComPE", dados.CircuitosComPeFiacaoFinal.Count.ToString(CultureInfo.InvariantCulture));
            }
            catch { }
        }
    }
}
