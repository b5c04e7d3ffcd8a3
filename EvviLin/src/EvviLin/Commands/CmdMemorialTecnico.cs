/*
 * Revit command that turns the open project's electrical data into a PDF technical memorial.
 * Execute validates the license and the document, shows a data-entry window, collects the data,
 * writes generated HTML to a temporary file and converts it to PDF. The helpers read snapshot
 * records stored as string arrays by fixed field position. S, N, NI and NB read those fields
 * safely, and the other helpers classify circuits, follow panel supply chains and count conformity
 * results. AplicarSnapshotNosDados copies snapshot values over the circuits and panels matched in
 * the collected data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        private const string BELRAVEL_FIACAO_QUANT_FIELD = "Dados";

        /// <summary>
        /// Reads the numeric id through reflection so the code binds to neither property at compile
        /// time: "Value" is tried first, then "IntegerValue". Returns -1 for a null or invalid id,
        /// or when both reads fail or throw.
        /// </summary>
        private static long ObterValorElementId(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId)
            {
                return -1;
            }

            try
            {
                var valueProperty = typeof(ElementId).GetProperty("Value");
                if (valueProperty != null)
                {
                    var raw = valueProperty.GetValue(id, null);
                    if (raw != null)
                    {
                        // Convert.ToInt64 accepts both an int and a long result, so either
                        // property yields the same type.
                        return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch
            {
            }

            try
            {
                var integerProperty = typeof(ElementId).GetProperty("IntegerValue");
                if (integerProperty != null)
                {
                    var raw = integerProperty.GetValue(id, null);
                    if (raw != null)
                    {
                        return Convert.ToInt64(raw, CultureInfo.InvariantCulture);
                    }
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Steps run in a fixed order: diagnostic session, license, active document, data window,
        /// collection, empty-data check, save dialog, HTML, PDF, result window. Every return,
        /// including the cancellations, passes through the outer finally that closes the diagnostic
        /// session.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The session opens before any check so the closing call in the finally always has a
            // session to end.
            var diagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "MemorialTecnico");

            try
            {
            // Without a license or trial the command cancels, and this method shows no message of
            // its own.
            if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
            {
                return Result.Cancelled;
            }

            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc == null || uiDoc.Document == null)
            {
                TaskDialog.Show("BELRAVEL - Memorial Técnico", "Abra um projeto antes de gerar o memorial.");
                return Result.Cancelled;
            }

            Document doc = uiDoc.Document;
            var janela = new JanelaMemorialTecnico(doc);
            // ShowDialog returns a nullable bool, so closing the window counts as cancelling, the
            // same as an explicit false.
            if (janela.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            DadosMemorial dados;
            try
            {
                dados = ColetarDados(doc);
            }
            catch (Exception ex)
            {
                // The full exception text goes into message for Revit, and the dialog shows only
                // the short text.
                message = ex.ToString();
                TaskDialog.Show("BELRAVEL - Memorial Técnico", "Não foi possível analisar os dados elétricos do projeto.\n\n" + ex.Message);
                return Result.Failed;
            }

            // With neither panels nor circuits there is nothing to describe. The dialog gets the
            // title and the conduit count, and the command ends as Cancelled, not Failed.
            if (dados.Paineis.Count == 0 && dados.Circuitos.Count == 0)
            {
                var janelaSemDados = new JanelaSemDadosMemorial(doc.Title, dados.Eletrodutos.Count);
                janelaSemDados.ShowDialog();
                return Result.Cancelled;
            }

            // The suggested file name uses the project name typed in the window when it is not
            // blank, otherwise the document title, after LimparNomeArquivo.
            var saveDialog = new SaveFileDialog
            {
                Title = "Salvar Memorial Técnico BELRAVEL em PDF",
                Filter = "Documento PDF (*.pdf)|*.pdf",
                FileName = "BELRAVEL_Memorial_Tecnico_" + LimparNomeArquivo(janela.DadosDoEmpreendimento != null && !string.IsNullOrWhiteSpace(janela.DadosDoEmpreendimento.Projeto) ? janela.DadosDoEmpreendimento.Projeto : doc.Title) + ".pdf",
                AddExtension = true,
                DefaultExt = ".pdf"
            };

            if (saveDialog.ShowDialog() != true)
            {
                return Result.Cancelled;
            }

            try
            {
                string html = GerarHtml(doc, dados, janela);
                string caminhoPdf = saveDialog.FileName;

                // A GUID in the name keeps separate runs from overwriting each other's temporary
                // HTML.
                string tempHtmlPath = Path.Combine(Path.GetTempPath(), "BELRAVEL_Memorial_" + Guid.NewGuid().ToString("N") + ".html");
                try
                {
                    // UTF8Encoding(true) writes a byte-order mark so the accented Portuguese text
                    // is read as UTF-8 during conversion.
                    File.WriteAllText(tempHtmlPath, html, new UTF8Encoding(true));
                    GerarPdfComNavegador(tempHtmlPath, caminhoPdf);
                }
                finally
                {
                    // Cleanup errors are swallowed so that a locked temporary file neither hides
                    // the exception from PDF generation nor turns a finished PDF into a failure.
                    try
                    {
                        if (File.Exists(tempHtmlPath))
                        {
                            File.Delete(tempHtmlPath);
                        }
                    }
                    catch
                    {
                    }
                }

                // Reached only if HTML writing and PDF conversion did not throw.
                var janelaResultado = new JanelaResultadoMemorial(caminhoPdf, dados);
                janelaResultado.ShowDialog();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                message = ex.ToString();
                TaskDialog.Show("BELRAVEL - Memorial Técnico", "Não foi possível gerar o memorial.\n\n" + ex.Message);
                return Result.Failed;
            }
            }
            finally
            {
                CmdDiagnosticoRegressao.EndModuleDiagnostic(diagnosticSession);
            }
        }

        
        /// <summary>
        /// Safe positional read that never returns null. A null array, a negative or too-large
        /// index, or a null entry all give an empty string. N, NI and NB build on it.
        /// </summary>
        private static string S(string[] campos, int indice)
        {
            if (campos == null || indice < 0 || indice >= campos.Length)
            {
                return string.Empty;
            }

            return campos[indice] ?? string.Empty;
        }

        /// <summary>
        /// Invariant culture is tried first, then the current culture. "2.5" parses on the first
        /// try. NumberStyles.Float allows no group separator, so "2,5" fails the invariant parse
        /// and parses as 2.5 under a culture with a decimal comma. Empty or unparseable text gives
        /// 0.0, the same as a real zero.
        /// </summary>
        private static double N(string[] campos, int indice)
        {
            string raw = S(campos, indice);
            double value;

            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return value;
            }

            return 0.0;
        }

        /// <summary>
        /// A plain integer parses directly. Otherwise the decimal value from N is rounded with
        /// Math.Round's default to-even rule: "2.6" gives 3, "2.5" gives 2, and blank gives 0.
        /// </summary>
        private static int NI(string[] campos, int indice)
        {
            int value;
            if (int.TryParse(S(campos, indice), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return (int)Math.Round(N(campos, indice));
        }

        /// <summary>
        /// After trimming, only "1", "SIM" or "TRUE" (case-insensitive) count as true. Every other
        /// value, including empty, is false.
        /// </summary>
        private static bool NB(string[] campos, int indice)
        {
            string raw = S(campos, indice).Trim();
            return raw == "1" || raw.Equals("SIM", StringComparison.OrdinalIgnoreCase) || raw.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matching the stem "SIMPLIFIC" accepts any word that starts with it after normalization.
        /// </summary>
        private static bool NivelEstudoEhSimplificado(string nivel)
        {
            return Normalizar(nivel ?? string.Empty).Contains("SIMPLIFIC");
        }

        /// <summary>
        /// Walks upstream from a panel until it reaches a short-circuit source, and returns that
        /// source's field 3. A source is matched by field 1. A non-source panel is looked up in
        /// CurtosPaineis and its feeder name in field 2 becomes the next step. Example: QD2 fed by
        /// QGBT, where QGBT is a source with "Simplificado", returns that text on the second pass.
        /// </summary>
        private static string ObterNivelEstudoDoPainel(DadosMemorial dados, string painel)
        {
            if (dados == null || dados.Snapshot == null)
            {
                return string.Empty;
            }

            string atual = (painel ?? string.Empty).Trim();
            // The case-insensitive visited set stops loops such as A fed by B fed by A. The depth
            // limit of 32 caps very long chains.
            var visitados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int profundidade = 0; profundidade < 32 && !string.IsNullOrWhiteSpace(atual); profundidade++)
            {
                if (!visitados.Add(atual))
                {
                    break;
                }

                string[] fonte = dados.Snapshot.FontesCurto.FirstOrDefault(f => Normalizar(S(f, 1)) == Normalizar(atual));
                if (fonte != null)
                {
                    return S(fonte, 3);
                }

                string[] painelMontado = dados.Snapshot.CurtosPaineis.FirstOrDefault(p => Normalizar(S(p, 1)) == Normalizar(atual));
                if (painelMontado == null)
                {
                    break;
                }

                string alimentadoPor = S(painelMontado, 2).Trim();
                // A blank feeder name or "FONTE" ends the walk without finding a source, so the
                // fallback below decides.
                if (string.IsNullOrWhiteSpace(alimentadoPor) || Normalizar(alimentadoPor) == "FONTE")
                {
                    break;
                }

                atual = alimentadoPor;
            }

            // If the walk fails and exactly one source exists, that source's level is used. With
            // zero or several sources the result is empty, which NivelEstudoEhSimplificado treats
            // as not simplified.
            if (dados.Snapshot.FontesCurto.Count == 1)
            {
                return S(dados.Snapshot.FontesCurto[0], 3);
            }

            return string.Empty;
        }

        private static bool CurtoEhEstudoSimplificado(DadosMemorial dados, string[] curto)
        {
            // Field 3 of a short-circuit record holds the panel name that starts the upstream
            // walk.
            return NivelEstudoEhSimplificado(ObterNivelEstudoDoPainel(dados, S(curto, 3)));
        }

        /// <summary>
        /// Needs at least one source, because All on an empty list would return true and mark a
        /// snapshot with no sources as simplified.
        /// </summary>
        private static bool SnapshotInteiramenteSimplificado(DadosMemorial dados)
        {
            return dados?.Snapshot != null
                && dados.Snapshot.FontesCurto.Count > 0
                && dados.Snapshot.FontesCurto.All(f => NivelEstudoEhSimplificado(S(f, 3)));
        }

        /// <summary>
        /// Matches the normalized panel (field 4) and circuit number (field 5) and returns the
        /// first hit. Returns null when the snapshot is absent or not Disponivel.
        /// </summary>
        private static string[] ObterRegistroSnapshotCircuito(DadosMemorial dados, CircuitoInfo circuito)
        {
            if (dados == null || circuito == null || dados.Snapshot == null || !dados.Snapshot.Disponivel)
            {
                return null;
            }

            return dados.Snapshot.Circuitos.FirstOrDefault(r =>
                Normalizar(S(r, 4)) == Normalizar(circuito.Painel)
                && Normalizar(S(r, 5)) == Normalizar(circuito.Numero));
        }

        /// <summary>
        /// Field 70 (destination panel) wins over field 8 (description). Both are trimmed, and a
        /// null record gives empty.
        /// </summary>
        private static string DestinoSnapshotCircuito(string[] registro)
        {
            if (registro == null)
            {
                return string.Empty;
            }

            string destino = S(registro, 70);
            if (!string.IsNullOrWhiteSpace(destino))
            {
                return destino.Trim();
            }

            return S(registro, 8).Trim();
        }

        /// <summary>
        /// "NAO CONFORME" must start the text, while the other markers may appear anywhere. So a
        /// text that merely starts with "CONFORME" is not non-conforming.
        /// </summary>
        private static bool TextoNaoConforme(string texto)
        {
            string t = Normalizar(texto ?? string.Empty);
            return t.Contains("NAO OK")
                || t.StartsWith("NAO CONFORME")
                || t.Contains("NAO ATENDE")
                || t.Contains("INCOMPATIVEL");
        }

        private static bool TextoPendente(string texto)
        {
            string t = Normalizar(texto ?? string.Empty);
            return t.Contains("PENDENTE")
                || t.Contains("VERIFICAR")
                || t.Contains("ESTIMATIVA")
                || t.Contains("NAO COMPROVADA")
                || t.Contains("A CONFIRMAR");
        }

        /// <summary>
        /// Strips trailing letters so lettered variants share one key: "12A" becomes "12", "5ab"
        /// becomes "5", and a blank circuit gives empty.
        /// </summary>
        private static string CircuitoBaseFiacao(string circuito)
        {
            string c = (circuito ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(c))
            {
                return string.Empty;
            }

            return Regex.Replace(c, "[A-Za-z]+$", string.Empty).Trim();
        }

        /// <summary>
        /// Example key: panel "QD1" and circuit "12B" give the normalized "QD1" joined by "|" to
        /// "12".
        /// </summary>
        private static string ChaveFiacaoFinal(string painel, string circuito)
        {
            return Normalizar((painel ?? string.Empty).Trim()) + "|" + Normalizar(CircuitoBaseFiacao(circuito));
        }

        /// <summary>
        /// Returns false when no final wiring is recorded for the circuit's key. In that case temPe
        /// stays false and callers keep the snapshot value. When wiring is recorded, it returns
        /// true and temPe says whether that wiring includes a PE.
        /// </summary>
        private static bool TentarObterPresencaPeFiacaoFinal(DadosMemorial dados, string painel, string circuito, out bool temPe)
        {
            temPe = false;
            if (dados == null)
            {
                return false;
            }

            string chave = ChaveFiacaoFinal(painel, circuito);
            if (string.IsNullOrWhiteSpace(chave) || !dados.CircuitosComFiacaoFinal.Contains(chave))
            {
                return false;
            }

            temPe = dados.CircuitosComPeFiacaoFinal.Contains(chave);
            return true;
        }

        /// <summary>
        /// Shows "—" only when recorded wiring lacks a PE. Otherwise it shows the PE section from
        /// field 32 in mm² with two decimals.
        /// </summary>
        private static string PeExibicaoSnapshot(DadosMemorial dados, string[] r)
        {
            bool temPe;
            if (TentarObterPresencaPeFiacaoFinal(dados, S(r, 4), S(r, 5), out temPe) && !temPe)
            {
                return "—";
            }

            return NumUnidade(N(r, 32), "mm²", 2);
        }

        /// <summary>
        /// Same test as PeExibicaoSnapshot, but it returns the criterion text, normally field 34.
        /// </summary>
        private static string CriterioPeExibicaoSnapshot(DadosMemorial dados, string[] r)
        {
            bool temPe;
            if (TentarObterPresencaPeFiacaoFinal(dados, S(r, 4), S(r, 5), out temPe) && !temPe)
            {
                return "Sem PE na fiação final gravada pelo CmdFiação";
            }

            return ValorOuNaoInformado(S(r, 34));
        }

        /// <summary>
        /// Each grounding record adds to exactly one counter, so the three totals sum to the record
        /// count. Field 21 decides first: a non-empty value that starts with neither "NAO CONFORME"
        /// nor "CONFORME" counts as pending. Only an empty field 21 falls back to field 9, where
        /// anything else, including empty, is also pending.
        /// </summary>
        private static void ContarAterramentoOficial(DadosMemorial dados, out int conformes, out int naoConformes, out int pendentes)
        {
            conformes = 0;
            naoConformes = 0;
            pendentes = 0;

            if (dados == null || dados.Snapshot == null)
            {
                return;
            }

            foreach (string[] ground in dados.Snapshot.Aterramentos)
            {
                string criterio = Normalizar(S(ground, 21)).Trim();
                if (criterio.StartsWith("NAO CONFORME"))
                {
                    naoConformes++;
                }
                else if (criterio.StartsWith("CONFORME"))
                {
                    conformes++;
                }
                else if (!string.IsNullOrWhiteSpace(criterio))
                {
                    pendentes++;
                }
                else
                {
                    string rmt = Normalizar(S(ground, 9)).Trim();
                    if (rmt.StartsWith("NAO CONFORME"))
                    {
                        naoConformes++;
                    }
                    else if (rmt.StartsWith("CONFORME"))
                    {
                        conformes++;
                    }
                    else
                    {
                        pendentes++;
                    }
                }
            }
        }

        /// <summary>
        /// Each panel record can add up to two results: the main check (flag in field 2, text in
        /// field 26) and a second check (flag in field 28, text in field 44). Non-conformity is
        /// tested first. A text that starts with "COMPATIVEL" is never pending, even if it also
        /// says "VERIFICAR". Records with neither flag add nothing.
        /// </summary>
        private static void ContarProtecoesPrincipaisOficiais(DadosMemorial dados, out int naoConformes, out int pendentes)
        {
            naoConformes = 0;
            pendentes = 0;

            if (dados == null || dados.Snapshot == null)
            {
                return;
            }

            foreach (string[] c in dados.Snapshot.ProtecoesPaineis)
            {
                if (NB(c, 2))
                {
                    string t = S(c, 26);
                    string texto = Normalizar(t).Trim();
                    if (TextoNaoConforme(t))
                    {
                        naoConformes++;
                    }
                    else if (!texto.StartsWith("COMPATIVEL") && TextoPendente(t))
                    {
                        pendentes++;
                    }
                }

                if (NB(c, 28))
                {
                    string td = S(c, 44);
                    string texto = Normalizar(td).Trim();
                    if (TextoNaoConforme(td))
                    {
                        naoConformes++;
                    }
                    else if (!texto.StartsWith("COMPATIVEL") && TextoPendente(td))
                    {
                        pendentes++;
                    }
                }
            }
        }

        /// <summary>
        /// Only records flagged in field 2 are checked, using the text in field 27. Blank, "NAO
        /// APLICAVEL" and "ORIGEM DO PROPRIO ALIMENTADOR" texts are skipped. Any other text that is
        /// not non-conforming counts as pending, unless it starts with "CONFORME" or says
        /// "COORDENACAO COMPROVADA".
        /// </summary>
        private static void ContarCoordenacaoDpsOficial(DadosMemorial dados, out int naoConformes, out int pendentes)
        {
            naoConformes = 0;
            pendentes = 0;

            if (dados == null || dados.Snapshot == null)
            {
                return;
            }

            foreach (string[] c in dados.Snapshot.ProtecoesPaineis.Where(x => NB(x, 2)))
            {
                string t = S(c, 27);
                string txt = Normalizar(t).Trim();
                if (!string.IsNullOrWhiteSpace(txt)
                    && txt.Contains("NAO APLICAVEL") == false
                    && txt.Contains("ORIGEM DO PROPRIO ALIMENTADOR") == false)
                {
                    if (TextoNaoConforme(t))
                    {
                        naoConformes++;
                    }
                    else if (!txt.StartsWith("CONFORME")
                             && !txt.Contains("COORDENACAO COMPROVADA"))
                    {
                        pendentes++;
                    }
                }
            }
        }

        /// <summary>
        /// A circuit counts as a feeder if any of these holds, in order: the snapshot flag, a
        /// destination panel, or a description equal to the normalized name of a known panel.
        /// </summary>
        private static bool EhCircuitoAlimentador(CircuitoInfo circuito, DadosMemorial dados)
        {
            if (circuito == null)
            {
                return false;
            }

            if (circuito.EhAlimentadorSnapshot)
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(circuito.PainelDestino))
            {
                return true;
            }

            if (string.IsNullOrWhiteSpace(circuito.Descricao) || dados == null)
            {
                return false;
            }

            return dados.Paineis.Any(x => Normalizar(x.Nome) == Normalizar(circuito.Descricao));
        }

        /// <summary>
        /// Chooses the current used for sizing. A feeder with a positive design current uses it.
        /// Otherwise the order is nominal current, then design current, then power divided by
        /// voltage, else 0. Example: a terminal circuit with no currents, 1200 VA and 127 V gives
        /// about 9.45 A.
        /// </summary>
        private static double ObterIbDimensionamento(CircuitoInfo circuito, DadosMemorial dados)
        {
            if (circuito == null)
            {
                return 0;
            }

            if (dados != null && EhCircuitoAlimentador(circuito, dados) && circuito.CorrenteProjetoA > 0)
            {
                return circuito.CorrenteProjetoA;
            }

            if (circuito.CorrenteNominalA > 0)
            {
                return circuito.CorrenteNominalA;
            }

            if (circuito.CorrenteProjetoA > 0)
            {
                return circuito.CorrenteProjetoA;
            }

            if (circuito.PotenciaVa > 0 && circuito.TensaoV > 0)
            {
                return circuito.PotenciaVa / circuito.TensaoV;
            }

            return 0;
        }

        /// <summary>
        /// Three-phase if "TRIFAS" appears in the use, description or voltage text. Otherwise the
        /// phase count is looked up under the keyword pair NUMERO/FASES, then N/FASES, and must be
        /// exactly "3".
        /// </summary>
        private static bool EhSistemaTrifasico(CircuitoInfo circuito)
        {
            if (circuito == null)
            {
                return false;
            }

            string texto = Normalizar((circuito.Uso ?? string.Empty) + " " + (circuito.Descricao ?? string.Empty) + " " + (circuito.TensaoTexto ?? string.Empty));
            if (texto.Contains("TRIFAS"))
            {
                return true;
            }

            string fases = ValorBelravel(circuito.ParametrosBelravel, new[] { "NUMERO", "FASES" });
            if (string.IsNullOrWhiteSpace(fases))
            {
                fases = ValorBelravel(circuito.ParametrosBelravel, new[] { "N", "FASES" });
            }

            return fases == "3";
        }

        private static string FormulaCorrente(CircuitoInfo circuito)
        {
            // Only chooses the formula label. It computes nothing.
            return EhSistemaTrifasico(circuito) ? "Ib = S / (√3 × V)" : "Ib = S / V";
        }

        /// <summary>
        /// Feeders take the demanded power of the panel they feed, then that of their origin panel,
        /// then Ib times voltage. Terminal circuits, and feeders where all three are missing, use
        /// the circuit's own PotenciaVa.
        /// </summary>
        private static double ObterPotenciaBaseIb(CircuitoInfo circuito, DadosMemorial dados, double ib)
        {
            if (circuito == null)
            {
                return 0;
            }

            if (dados != null && EhCircuitoAlimentador(circuito, dados))
            {
                var painelAlimentado = dados.Paineis.FirstOrDefault(x => Normalizar(x.Nome) == Normalizar(PainelAlimentado(circuito)));
                if (painelAlimentado != null && painelAlimentado.PotenciaDemandadaVa > 0)
                {
                    return painelAlimentado.PotenciaDemandadaVa;
                }

                var painelOrigem = dados.Paineis.FirstOrDefault(x => Normalizar(x.Nome) == Normalizar(circuito.Painel));
                if (painelOrigem != null && painelOrigem.PotenciaDemandadaVa > 0)
                {
                    return painelOrigem.PotenciaDemandadaVa;
                }

                if (ib > 0 && circuito.TensaoV > 0)
                {
                    return ib * circuito.TensaoV;
                }
            }

            return circuito.PotenciaVa;
        }

        private static List<CircuitoInfo> ObterCircuitosTerminais(DadosMemorial dados)
        {
            // Uses the same predicate as ObterCircuitosAlimentadores, negated, so each circuit
            // lands in exactly one of the two lists.
            return dados.Circuitos.Where(x => !EhCircuitoAlimentador(x, dados)).ToList();
        }

        private static List<CircuitoInfo> ObterCircuitosAlimentadores(DadosMemorial dados)
        {
            return dados.Circuitos.Where(x => EhCircuitoAlimentador(x, dados)).ToList();
        }

     
        /// <summary>
        /// Leaf panels are those that are not the origin of any feeder. Example: if QGBT feeds QD1
        /// and QD1 feeds nothing, QD1 is kept and QGBT is dropped. Blank origin names never enter
        /// the exclusion set.
        /// </summary>
        private static List<PainelInfo> ObterPaineisFolha(DadosMemorial dados)
        {
            var paineisAlimentadores = new HashSet<string>(ObterCircuitosAlimentadores(dados).Select(x => Normalizar(x.Painel)).Where(x => !string.IsNullOrWhiteSpace(x)));
            return dados.Paineis.Where(x => !paineisAlimentadores.Contains(Normalizar(x.Nome))).ToList();
        }

        /// <summary>
        /// Runs three passes: circuit values, panel totals from EntradasGerais, then feeder totals
        /// pushed onto panels. Snapshot circuits or panels with no match in the collected data are
        /// skipped, and no new entries are created.
        /// </summary>
        private static void AplicarSnapshotNosDados(DadosMemorial dados)
        {
            if (dados == null || dados.Snapshot == null || !dados.Snapshot.Disponivel)
            {
                return;
            }

            foreach (string[] c in dados.Snapshot.Circuitos)
            {
                string painel = S(c, 4);
                string numero = S(c, 5);
                var alvo = dados.Circuitos.FirstOrDefault(x => Normalizar(x.Painel) == Normalizar(painel) && Normalizar(x.Numero) == Normalizar(numero));
                if (alvo == null)
                {
                    continue;
                }

                // Matching was normalized, so the snapshot's exact spelling of panel and number
                // replaces the collected one.
                alvo.Painel = painel;
                alvo.Numero = numero;
                alvo.EhAlimentadorSnapshot = NB(c, 3);
                alvo.PainelDestino = !string.IsNullOrWhiteSpace(S(c, 70)) ? S(c, 70) : string.Empty;
                // Description, use, voltage, power and nominal current change only when the
                // snapshot has a value. The fields after them are overwritten unconditionally, so
                // a blank field becomes 0 or empty.
                if (!string.IsNullOrWhiteSpace(S(c, 8))) alvo.Descricao = S(c, 8);
                if (!string.IsNullOrWhiteSpace(S(c, 7))) alvo.Uso = S(c, 7);
                if (N(c, 18) > 0) alvo.TensaoV = N(c, 18);
                if (N(c, 9) > 0) alvo.PotenciaVa = N(c, 9);
                if (N(c, 21) > 0) alvo.CorrenteNominalA = N(c, 21);
                alvo.CorrenteProjetoA = N(c, 22);
                alvo.DisjuntorA = N(c, 24);
                alvo.SecaoPreMm2 = N(c, 26);
                alvo.SecaoFinalSugeridaMm2 = N(c, 29);
                alvo.SecaoAdotadaMm2 = N(c, 30);
                alvo.Fct = N(c, 41);
                alvo.Fca = N(c, 42);
                alvo.Frho = N(c, 43);
                alvo.FatorCorrecaoTotal = N(c, 44);
                alvo.QuantidadeAgrupada = N(c, 45);
                alvo.IzTabeladaA = N(c, 46);
                // At least one conductor per phase, even when field 69 is blank or 0.
                alvo.CondutoresParalelosPorFase = Math.Max(1, NI(c, 69));
                // When field 71 is missing or near zero, Iz per conductor is tabulated Iz times
                // the total factor. Example: 32 A × 0.8 gives 25.6 A.
                alvo.IzCorrigidaPorCondutorA = N(c, 71) > 0.0001 ? N(c, 71) : N(c, 46) * N(c, 44);
                alvo.IzCorrigidaA = N(c, 72) > 0.0001 ? N(c, 72) : N(c, 47);
                alvo.TemperaturaAmbienteC = N(c, 38);
                alvo.ComprimentoAproxM = N(c, 48);
                // The length from field 50 wins over field 49. The collected length stays unless
                // one of them is positive.
                double comprimentoConsiderado = N(c, 50) > 0 ? N(c, 50) : N(c, 49);
                if (comprimentoConsiderado > 0) alvo.ComprimentoConsideradoM = comprimentoConsiderado;
                alvo.QuedaTensaoPct = N(c, 51);
                alvo.LimiteQuedaPct = N(c, 52);
                alvo.QuedaAnteriorPct = N(c, 53);
                alvo.QuedaAcumuladaPct = N(c, 54);
                alvo.LimiteQuedaGlobalPct = N(c, 55);
                alvo.OrigemQuedaAcumulada = S(c, 56);
                if (!string.IsNullOrWhiteSpace(S(c, 35))) alvo.TipoInstalacao = S(c, 35);
                alvo.Resultado = S(c, 67);
                alvo.IdrConfigurado = NB(c, 57);
                alvo.UsaIdr = NB(c, 58);
                alvo.ModoIdr = S(c, 59);
                alvo.GrupoIdr = NI(c, 60);
                alvo.CorrenteIdrA = N(c, 61);
                alvo.SensibilidadeIdrMa = N(c, 62);
                alvo.TipoIdr = S(c, 63);
                alvo.PolosIdr = NI(c, 64);
                alvo.TensaoNominalIdrV = N(c, 65);
                alvo.StatusIdr = S(c, 66);
            }

            // Panel totals come from general-entry records matched by the name in field 1.
            foreach (string[] p in dados.Snapshot.EntradasGerais)
            {
                string nome = S(p, 1);
                var alvo = dados.Paineis.FirstOrDefault(x => Normalizar(x.Nome) == Normalizar(nome));
                if (alvo == null)
                {
                    continue;
                }

                alvo.PotenciaInstaladaVa = N(p, 4);
                alvo.FatorDemanda = N(p, 6);
                alvo.PotenciaDemandadaVa = N(p, 8);
                alvo.CorrenteInstaladaA = N(p, 14);
                alvo.CorrenteProjetoA = N(p, 15);
                alvo.DisjuntorGeralA = N(p, 17);
                alvo.SecaoAlimentadorMm2 = N(p, 19);
                alvo.RegraDemanda = S(p, 9);
            }

            // Feeder records set AlimentadoPor on the destination panel and copy the feeder's load
            // and sizing onto it. When several feeders reach the same panel, the last one
            // processed wins.
            foreach (string[] c in dados.Snapshot.Circuitos.Where(x => NB(x, 3)))
            {
                string origemNome = S(c, 4);
                string destinoNome = DestinoSnapshotCircuito(c);
                // The origin panel receives these values only when it is neither a general entry,
                // which already got totals above, nor the destination of another feeder, whose own
                // record fills it. Example: a QGBT absent from EntradasGerais and fed by no feeder
                // takes the QGBT→QD1 feeder's totals.
                bool origemEhTambemTrecho = dados.Snapshot.EntradasGerais.Any(m => Normalizar(S(m, 1)) == Normalizar(origemNome));
                // The reference comparison leaves out the current record, so a feeder does not
                // count as feeding its own origin.
                bool destinoEhTrechoIntermediario = dados.Snapshot.Circuitos.Where(x => NB(x, 3) && x != c).Any(x => Normalizar(DestinoSnapshotCircuito(x)) == Normalizar(origemNome));
                Action<PainelInfo> aplicarCargaCurta = p =>
                {
                    if (p == null)
                    {
                        return;
                    }

                    p.PotenciaInstaladaVa = N(c, 10);
                    p.FatorDemanda = N(c, 12);
                    p.PotenciaDemandadaVa = N(c, 14);
                    p.CorrenteInstaladaA = N(c, 21);
                    p.CorrenteProjetoA = N(c, 22);
                    p.DisjuntorGeralA = N(c, 24);
                    p.SecaoAlimentadorMm2 = N(c, 30);
                    p.CondutoresParalelosPorFase = Math.Max(1, NI(c, 69));
                    p.RegraDemanda = S(c, 15);
                };

                var painelOrigem = dados.Paineis.FirstOrDefault(x => Normalizar(x.Nome) == Normalizar(origemNome));
                if (!origemEhTambemTrecho && !destinoEhTrechoIntermediario)
                {
                    aplicarCargaCurta(painelOrigem);
                }

                var destino = dados.Paineis.FirstOrDefault(x => Normalizar(x.Nome) == Normalizar(destinoNome));
                if (destino != null)
                {
                    destino.AlimentadoPor = origemNome;
                }
                // A missing destination panel reaches the lambda as null and is ignored.
                aplicarCargaCurta(destino);
            }
        }
    }
}
