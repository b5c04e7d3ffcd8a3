/*
 * Audits the electrical content of the active Revit model and shows the findings in a modeless
 * window. Execute checks the license, opens a progress window and calls ExecutarVerificacoes.
 * ExecutarVerificacoes fills one shared CheckEletricoResultado: it first stores element totals,
 * then runs each Verificar step, and each step appends to resultado.Alertas. After that, cleanup
 * steps filter, merge and re-grade the alerts, and a score is computed from the final severities
 * and totals. Because of this, the cleanup must keep its order: removals, then consolidation, then
 * severity normalization, then scoring, then sorting. The reflection helpers read and build
 * ElementId values through whichever constructor or property the loaded Revit API exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;


namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdCheckEletrico : IExternalCommand
    {
        private const string BELRAVEL_RESERVA_NATIVA_NOTA = "BELRAVEL_RESERVA_V1";
        private const string CampoMemorialDimensionamentoAtual = "DadosMemorialDimensionamento";
        private const string MetaMemorialDimensionamentoAtual = "BELRAVEL_MEMORIAL_DIM_V1";
        private const string CampoModuloCheck = "Dados";

        /// <summary>
        /// Returns the numeric value of an ElementId, or -1 when the id is null or invalid, or when
        /// neither property can be read. It tries the "Value" property first and then
        /// "IntegerValue", so it works with either API shape. If "Value" holds a long beyond the
        /// Int32 range, Convert.ToInt32 throws, the inner catch swallows it, and the "IntegerValue"
        /// attempt runs next.
        /// </summary>
        private static int BelravelIdInt(ElementId id)
        {
            try
            {
                // Invalid ids are rejected before any reflection, so the -1 result for them never
                // depends on the property read.
                if (id == null || id == ElementId.InvalidElementId) return -1;

                try
                {
                    var p = typeof(ElementId).GetProperty("Value");
                    if (p != null)
                    {
                        var v = p.GetValue(id, null);
                        if (v != null) return Convert.ToInt32(v);
                    }
                }
                catch { }

                try
                {
                    var p = typeof(ElementId).GetProperty("IntegerValue");
                    if (p != null)
                    {
                        var v = p.GetValue(id, null);
                        if (v != null) return Convert.ToInt32(v);
                    }
                }
                catch { }
            }
            catch { }

            // -1 is the shared "no id" result for every failure path, including exceptions from
            // the outer block.
            return -1;
        }

        /// <summary>
        /// Builds an ElementId from a number, preferring a constructor that takes long and falling
        /// back to one that takes int. When the int constructor is used and the value exceeds the
        /// Int32 range, the conversion throws, the exception is caught, and the result is
        /// InvalidElementId.
        /// </summary>
        private static ElementId BelravelElementId(long value)
        {
            try
            {
                // Zero and negative inputs, for example 0 or -5, return InvalidElementId without
                // touching reflection.
                if (value <= 0L) return ElementId.InvalidElementId;

                try
                {
                    var ctorLong = typeof(ElementId).GetConstructor(new Type[] { typeof(long) });

                    if (ctorLong != null)
                        return (ElementId)ctorLong.Invoke(new object[] { value });
                }
                catch { }

                try
                {
                    var ctorInt = typeof(ElementId).GetConstructor(new Type[] { typeof(int) });

                    if (ctorInt != null)
                        return (ElementId)ctorInt.Invoke(new object[] { Convert.ToInt32(value) });
                }
                catch { }
            }
            catch { }

            return ElementId.InvalidElementId;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The diagnostic session is opened before anything else and closed in the outer
            // finally, so every exit path ends it, including the license cancel and the error
            // return.
            var diagnosticSession = CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "CheckEletrico");
            try
            {

                
       
            // Without a license or trial, the command stops here, before it reads the document or
            // opens any window.
            if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                return Result.Cancelled;
            UIDocument uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc?.Document;
            // Declared outside the inner try so the catch block can still close the progress
            // window if verification throws.
            BelravelCheckLoadingWindow check_loading = null;

            if (uidoc == null || doc == null)
                return Result.Cancelled;

            try
            {
                // When no application is available, the progress window gets IntPtr.Zero as its
                // owner.
                IntPtr owner_handle = commandData.Application != null
                    ? commandData.Application.MainWindowHandle
                    : IntPtr.Zero;
                check_loading = BelravelCheckLoadingWindow.Abrir(owner_handle, "Executando o BELRAVEL Check Elétrico");
                check_loading?.Atualizar(6.0, "Iniciando a auditoria elétrica...", "Preparando a leitura técnica do modelo ativo.");
                // Adapts the window's Atualizar method into a plain callback, so
                // ExecutarVerificacoes can report progress without depending on the window type.
                // It is null when the window did not open, and every progress call in
                // ExecutarVerificacoes checks for null first.
                Action<double, string, string> atualizar_loading = check_loading != null
                    ? new Action<double, string, string>(check_loading.Atualizar)
                    : null;
                // Progress runs 6 here, then 14, 30, 48, 64, 78 and 90 inside the checks, then 96
                // and 100 below.
                CheckEletricoResultado resultado = ExecutarVerificacoes(doc, atualizar_loading);
                check_loading?.Atualizar(96.0, "Consolidando o diagnóstico...", "Organizando alertas, severidades e indicadores do projeto.");
                CheckEletricoWindow window = new CheckEletricoWindow(uidoc, resultado);
                check_loading?.Atualizar(100.0, "Auditoria concluída", "Abrindo o painel do BELRAVEL Check Elétrico.");
                // The loading window is closed and the variable is cleared before the result
                // window is shown, so a later exception in the catch block cannot close it a
                // second time.
                check_loading?.FecharSeguro();
                check_loading = null;
                // Show opens the result window modeless, so the command returns Succeeded while
                // the window stays open.
                window.Show();
                return Result.Succeeded;
            }
            catch (Exception ex)
            {
                // On any failure, the progress window is closed, the message is passed back to
                // Revit through the ref parameter, and the error is also shown in a dialog.
                check_loading?.FecharSeguro();
                message = ex.Message;
                TaskDialog.Show(
                    "Erro - BELRAVEL Check Elétrico",
                    "Erro ao executar o check elétrico:\n\n" + ex.Message);
                return Result.Failed;
            }

            }
            finally { CmdDiagnosticoRegressao.EndModuleDiagnostic(diagnosticSession); }
}

        /// <summary>
        /// Runs the whole audit as a fixed pipeline and returns a filled result; a null document
        /// gives an empty result. Totals are stored first because later steps and
        /// CalcularScoreProjeto read them from resultado. Every Verificar step appends alerts to
        /// the same list, and the final block removes, merges, re-grades and sorts that list. The
        /// progress callback is optional and receives a percentage, a title and a detail line.
        /// </summary>
        internal static CheckEletricoResultado ExecutarVerificacoes(Document doc, Action<double, string, string> progresso)
        {
            var resultado = new CheckEletricoResultado();

            if (doc == null)
                return resultado;

            if (progresso != null) progresso(14.0, "Varrendo o projeto completo...", "Contabilizando circuitos, painéis, pontos e equipamentos elétricos.");
            // These totals only feed the summary and the completeness part of the score; the
            // checks below collect their own elements.
            resultado.TotalCircuitos = ContarCircuitos(doc);
            resultado.TotalPaineis = ContarPaineis(doc);
            resultado.TotalTomadas = ContarPorCategoria(doc, BuiltInCategory.OST_ElectricalFixtures);
            resultado.TotalLuminarias = ContarPorCategoria(doc, BuiltInCategory.OST_LightingFixtures);
            resultado.TotalDispositivos = ContarDispositivosEletricos(doc);
            resultado.TotalEletrodutos = ContarPorCategoria(doc, BuiltInCategory.OST_Conduit);

            if (progresso != null) progresso(30.0, "Conferindo circuitos e equipamentos...", "Verificando alimentação, cargas, identificação e associação dos elementos.");
            VerificarCircuitosSemPainel(doc, resultado);
            VerificarCircuitosSemNomeOuCarga(doc, resultado);
            VerificarCircuitosComPotenciaZerada(doc, resultado);
            VerificarCircuitosSemDisjuntor(doc, resultado);
            VerificarCircuitosSemCaboOuSecao(doc, resultado);
            VerificarCircuitosDuplicados(doc, resultado);
            VerificarElementosSemCircuito(doc, resultado);
            VerificarDispositivosSemPotenciaInstanciaRobusto(doc, resultado);

            if (progresso != null) progresso(48.0, "Analisando quadros e proteções...", "Conferindo painéis, alimentadores, disjuntores, DR, DPS e dados obrigatórios.");
            VerificarPaineisSemNome(doc, resultado);
            VerificarQdcMedAlimentadorIncompleto(doc, resultado);
            VerificarPaineisSemDrOuDps(doc, resultado);

            VerificarLuminariasSemIdComando(doc, resultado);
            VerificarComandosSemLuminariaAssociada(doc, resultado);

            if (progresso != null) progresso(64.0, "Validando o fluxo BELRAVEL...", "Relacionando famílias, comandos, luminárias e parâmetros técnicos do projeto.");
            VerificarParametrosBelravelObrigatorios(doc, resultado);
            VerificarFamiliasForaPadraoBelravel(doc, resultado);
            VerificarConsistenciaFluxoBelravel(doc, resultado);
            if (progresso != null) progresso(78.0, "Aplicando as conferências elétricas...", "Revisando dimensionamento, proteções, curto-circuito e critérios NBR 5410.");
            VerificarNbr5410Basico(doc, resultado);
            VerificarDimensionamentoEProtecoesBelravel(doc, resultado);
            if (progresso != null) progresso(90.0, "Classificando as ocorrências...", "Removendo falsos positivos e consolidando os alertas relevantes.");
            // The order matters here. Removals run before consolidation so dropped types are never
            // merged. Normalization runs after consolidation so promoted severities are final.
            // Scoring runs last because it counts alerts by severity.
            RemoverAlertasDeModulosInternosNaoListaveis(doc, resultado);
            RemoverAlertasDeCircuitosReservaNativos(doc, resultado);
            RemoverAlertasTecnicosReservadosAoMemorial(resultado);
            ConsolidarAlertasDimensionamentoDuplicados(resultado);
            NormalizarSeveridadesESugestoes(resultado);
            CalcularScoreProjeto(resultado);

            // Sorts by group order, then by severity (Crítico first), then alphabetically by type
            // and element. For example, a Crítico alert in "NBR 5410" comes before a Crítico alert
            // in "Circuitos", and within one group a Crítico alert comes before an Atenção alert.
            resultado.Alertas = resultado.Alertas
                .OrderBy(a => GrupoPeso(a.Grupo))
                .ThenBy(a => SeveridadePeso(a.Severidade))
                .ThenBy(a => a.Tipo)
                .ThenBy(a => a.Elemento)
                .ToList();

            return resultado;
        }


        /// <summary>
        /// Drops every alert whose normalized type contains one of the four listed dimensioning
        /// topics, and drops null alerts too. If anything throws, the catch leaves the list
        /// unchanged, because the reassignment happens only after the query succeeds.
        /// </summary>
        private static void RemoverAlertasTecnicosReservadosAoMemorial(CheckEletricoResultado resultado)
        {
            try
            {
                if (resultado == null || resultado.Alertas == null) return;

                resultado.Alertas = resultado.Alertas
                    .Where(a => a != null)
                    .Where(a =>
                    {
                        string t = NormalizarTextoCheck(a.Tipo);
                        return !t.Contains("dimensionamento - cascata/backup")
                            && !t.Contains("dimensionamento - aterramento")
                            && !t.Contains("dimensionamento - seletividade")
                            && !t.Contains("dimensionamento - fonte de curto-circuito");
                    })
                    .ToList();
            }
            catch { }
        }

        /// <summary>
        /// Merges repeated dimensioning alerts. All demand alerts share one key, all grounding
        /// alerts share one key, and panel-protection alerts get one key per element. For each key
        /// it keeps the most severe alert, and on a tie it keeps the one with the longer
        /// description; when both tie, the first one seen stays. For example, for two demand
        /// alerts, one Atenção and one Crítico, only the Crítico alert survives.
        /// </summary>
        private static void ConsolidarAlertasDimensionamentoDuplicados(CheckEletricoResultado resultado)
        {
            try
            {
                // With zero or one alert there is nothing to merge.
                if (resultado == null || resultado.Alertas == null || resultado.Alertas.Count <= 1) return;

                var outros = new List<CheckEletricoAlerta>();
                var dimensionamento = new Dictionary<string, CheckEletricoAlerta>(StringComparer.OrdinalIgnoreCase);

                foreach (var alerta in resultado.Alertas)
                {
                    if (alerta == null) continue;

                    string tipo = NormalizarTextoCheck(alerta.Tipo ?? string.Empty);
                    string chave = string.Empty;

                    if (tipo.Contains("dimensionamento - demanda"))
                        chave = "DIM|DEMANDA";
                    else if (tipo.Contains("dimensionamento - aterramento"))
                        chave = "DIM|ATERRAMENTO";
                    else if (tipo.Contains("dimensionamento - protecao do painel"))
                        chave = "DIM|PROTECAO|" + NormalizarTextoCheck(alerta.Elemento ?? string.Empty);

                    if (string.IsNullOrWhiteSpace(chave))
                    {
                        // Alerts of any other type pass through unchanged and keep their relative
                        // order.
                        outros.Add(alerta);
                        continue;
                    }

                    CheckEletricoAlerta existente;
                    if (!dimensionamento.TryGetValue(chave, out existente))
                    {
                        dimensionamento[chave] = alerta;
                        continue;
                    }

                    int pesoAtual = SeveridadePeso(alerta.Severidade);
                    int pesoExistente = SeveridadePeso(existente.Severidade);
                    int tamanhoAtual = (alerta.Descricao ?? string.Empty).Length;
                    int tamanhoExistente = (existente.Descricao ?? string.Empty).Length;
                    // A lower weight means more severe, so the first test replaces the kept alert
                    // when the new one is more severe.
                    if (pesoAtual < pesoExistente || (pesoAtual == pesoExistente && tamanhoAtual > tamanhoExistente))
                        dimensionamento[chave] = alerta;
                }

                // The kept dimensioning alerts are appended after all other alerts; their final
                // position is set later by the sort in ExecutarVerificacoes.
                outros.AddRange(dimensionamento.Values);
                resultado.Alertas = outros;
            }
            catch { }
        }


        /// <summary>
        /// Maps a severity to a sort weight: Crítico 0, Atenção 1, and anything else, including
        /// Informativo, null or an unknown text, 2. Lower means more severe, both in the sort and
        /// in consolidation.
        /// </summary>
        private static int SeveridadePeso(string severidade)
        {
            if (string.Equals(severidade, "Crítico", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(severidade, "Atenção", StringComparison.OrdinalIgnoreCase)) return 1;
            return 2;
        }

        /// <summary>
        /// Fixes the display order of alert groups; any group not listed, or null, gets 7 and sorts
        /// last.
        /// </summary>
        private static int GrupoPeso(string grupo)
        {
            if (string.Equals(grupo, "NBR 5410", StringComparison.OrdinalIgnoreCase)) return 0;
            if (string.Equals(grupo, "Dimensionamento e Proteções", StringComparison.OrdinalIgnoreCase)) return 1;
            if (string.Equals(grupo, "Circuitos", StringComparison.OrdinalIgnoreCase)) return 2;
            if (string.Equals(grupo, "Eletrodutos", StringComparison.OrdinalIgnoreCase)) return 3;
            if (string.Equals(grupo, "QDC / MED", StringComparison.OrdinalIgnoreCase)) return 4;
            if (string.Equals(grupo, "Padrão BELRAVEL", StringComparison.OrdinalIgnoreCase)) return 5;
            if (string.Equals(grupo, "Consistência BELRAVEL", StringComparison.OrdinalIgnoreCase)) return 6;
            return 7;
        }

        /// <summary>
        /// Raises every alert whose type is in the delivery-critical list to Crítico, whatever its
        /// previous severity, even Informativo. It fills a blank severity with Atenção and leaves
        /// all other severities untouched.
        /// </summary>
        private static void NormalizarSeveridadesESugestoes(CheckEletricoResultado resultado)
        {
            try
            {
                if (resultado == null || resultado.Alertas == null) return;

                foreach (var alerta in resultado.Alertas)
                {
                    if (alerta == null) continue;
                    if (TipoEhCriticoParaEntrega(alerta.Tipo ?? string.Empty))
                        alerta.Severidade = "Crítico";
                    else if (string.IsNullOrWhiteSpace(alerta.Severidade))
                        alerta.Severidade = "Atenção";
                }
            }
            catch { }
        }

        /// <summary>
        /// Decides by substring match on the lower-cased type. Because this method only lower-cases
        /// and does not strip accents, most phrases are listed with and without accents. For
        /// example, "Circuito sem disjuntor - QDC1" contains "circuito sem disjuntor" and returns
        /// true. A null or blank type returns false.
        /// </summary>
        private static bool TipoEhCriticoParaEntrega(string tipo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tipo)) return false;
                string t = tipo.ToLowerInvariant();
                return t.Contains("circuito sem disjuntor")
                    || t.Contains("circuito sem cabo")
                    || t.Contains("circuito duplicado")
                    || t.Contains("circuito com potência zerada")
                    || t.Contains("circuito com potencia zerada")
                    || t.Contains("elemento sem circuito")
                    || t.Contains("qdc/med sem alimentador")
                    || t.Contains("nenhum eletroduto lançado")
                    || t.Contains("nenhum eletroduto lancado")
                    || t.Contains("eletroduto com ponta solta")
                    || t.Contains("cruzamento de eletrodutos")
                    || t.Contains("sobreposição de eletrodutos")
                    || t.Contains("sobreposicao de eletrodutos")
                    || t.Contains("eletroduto rígido em diagonal")
                    || t.Contains("eletroduto rigido em diagonal")
                    || t.Contains("luminária sem id de comando")
                    || t.Contains("luminaria sem id de comando")
                    || t.Contains("comando sem luminária associada")
                    || t.Contains("comando sem luminaria associada")
                    || t.Contains("dimensionamento - proteção incompatível")
                    || t.Contains("dimensionamento - secao adotada insuficiente")
                    || t.Contains("dimensionamento - seção adotada insuficiente")
                    || t.Contains("dimensionamento - capacidade de interrupção insuficiente")
                    || t.Contains("dimensionamento - capacidade de interrupcao insuficiente")
                    || t.Contains("dimensionamento - atuação magnética não assegurada")
                    || t.Contains("dimensionamento - atuacao magnetica nao assegurada");
            }
            catch { return false; }
        }

        
        /// <summary>
        /// Returns true for alerts that must not reduce the attention part of the score: null
        /// alerts, Informativo alerts, and the seletividade case described below. Crítico alerts
        /// return false here, but they are deducted separately by their own count.
        /// </summary>
        private static bool AlertaNaoBloqueiaScore(CheckEletricoAlerta alerta)
        {
            if (alerta == null) return true;
            if (string.Equals(alerta.Severidade, "Informativo", StringComparison.OrdinalIgnoreCase)) return true;
            // Apenas o item de seletividade sem não conformidade fica como observação
            // para decisão profissional; os demais achados de atenção contam para pontuação.
            if (string.Equals(alerta.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase))
            {
                string tipo = NormalizarTextoCheck(alerta.Tipo);
                string desc = NormalizarTextoCheck(alerta.Descricao);
                if (tipo.Contains("dimensionamento - seletividade")
                    && !(desc.Contains("nao conforme") || desc.Contains("não conforme")))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Counts distinct root causes among the Atenção alerts that do reduce the score. Alerts
        /// that are identical in type, element, id and description collapse into one key. When an
        /// alert about an estimated or unconfirmed minimum Icc exists, those Icc alerts and the TN
        /// grounding alerts all share one key. For example, an Icc-mínima-estimada alert, a TN-S
        /// grounding alert and one circuit alert count as 2 causes.
        /// </summary>
        private static int ContarCausasRaizAtencoesBloqueantes(IEnumerable<CheckEletricoAlerta> alertas)
        {
            try
            {
                var atencoes = (alertas ?? Enumerable.Empty<CheckEletricoAlerta>())
                    .Where(a => a != null
                        && string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase)
                        && !AlertaNaoBloqueiaScore(a))
                    .ToList();

                // Returns early so an empty list never builds the key set.
                if (atencoes.Count == 0) return 0;

                // A cadeia de Icc no MED é tratada como uma única causa raiz
                // quando o aterramento TN-C/TN-S depende da confirmação da corrente mínima.
                bool existeIccMinima = atencoes.Any(a =>
                {
                    string tipoLocal = NormalizarTextoCheck(a.Tipo);
                    string descLocal = NormalizarTextoCheck(a.Descricao);
                    return tipoLocal.Contains("dimensionamento - fonte de curto-circuito")
                        && descLocal.Contains("icc minima")
                        && (descLocal.Contains("estimad") || descLocal.Contains("confirm"));
                });

                // The set ignores case, so keys that differ only in letter case count once.
                var chaves = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var alerta in atencoes)
                {
                    string tipo = NormalizarTextoCheck(alerta.Tipo);
                    string elemento = NormalizarTextoCheck(alerta.Elemento);
                    string desc = NormalizarTextoCheck(alerta.Descricao);

                    bool depende_do_mesmo_icc_estimado = existeIccMinima
                        && ((tipo.Contains("dimensionamento - aterramento")
                            && (elemento.Contains("tn") || desc.Contains("tn-c") || desc.Contains("tn-s")))
                            || (tipo.Contains("dimensionamento - fonte de curto-circuito")
                                && desc.Contains("icc minima")
                                && (desc.Contains("estimad") || desc.Contains("confirm"))));

                    if (depende_do_mesmo_icc_estimado)
                    {
                        chaves.Add("DIM|ICC_MINIMA_ORIGEM");
                    }
                    else
                    {
                        // The id is formatted with the invariant culture so the key does not
                        // depend on the user's regional settings.
                        chaves.Add("ALERTA|" + tipo + "|" + elemento + "|" + alerta.ElementIdValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + desc);
                    }
                }

                return chaves.Count;
            }
            catch
            {
                // If key building fails, it falls back to the raw count of blocking Atenção
                // alerts, with no merging of root causes.
                return (alertas ?? Enumerable.Empty<CheckEletricoAlerta>())
                    .Count(a => a != null
                        && string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase)
                        && !AlertaNaoBloqueiaScore(a));
            }
        }


        /// <summary>
        /// Stores the per-severity totals and a 0–100 project score. The base is 10, plus
        /// completeness bonuses for circuits, panels, points, devices, and circuits together with
        /// points, which reaches 100 at most. It then subtracts 2 per Crítico alert, up to 50, and
        /// 1 per Atenção root cause, up to 25. For example, a complete model with 4 Crítico alerts
        /// and 3 causes scores 100 − 8 − 3 = 89. Any exception sets the score to 0.
        /// </summary>
        private static void CalcularScoreProjeto(CheckEletricoResultado resultado)
        {
            try
            {
                if (resultado == null || resultado.Alertas == null) return;

                resultado.TotalCriticos = resultado.Alertas.Count(a => string.Equals(a.Severidade, "Crítico", StringComparison.OrdinalIgnoreCase));
                resultado.TotalAtencoes = resultado.Alertas.Count(a => string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase));
                resultado.TotalInformativos = resultado.Alertas.Count(a => string.Equals(a.Severidade, "Informativo", StringComparison.OrdinalIgnoreCase));
                resultado.TotalProntoEntrega = resultado.Alertas.Count(a => a.ProntoParaEntrega);

                int score = 10;
                if (resultado.TotalCircuitos > 0) score += 20;
                if (resultado.TotalPaineis > 0) score += 15;
                // Outlets and luminaires share one bonus, so a model with only one of the two
                // still earns the full 15.
                if ((resultado.TotalTomadas + resultado.TotalLuminarias) > 0) score += 15;
                if (resultado.TotalDispositivos > 0) score += 10;
                if (resultado.TotalCircuitos > 0 && (resultado.TotalTomadas + resultado.TotalLuminarias + resultado.TotalDispositivos) > 0) score += 30;

                if (score > 100) score = 100;

                int causasRaizAtencoesBloqueantes = ContarCausasRaizAtencoesBloqueantes(resultado.Alertas);

                // Crítico reduz mais o score porque afeta entrega, memorial e proteção.
                // Atenção desconta por causa raiz, para que alertas em cascata do mesmo motivo
                // física não derrubem o score mais de uma vez.
                decimal descontoCriticos = Math.Min(50m, resultado.TotalCriticos * 2m);
                decimal descontoAtencoes = Math.Min(25m, causasRaizAtencoesBloqueantes * 1m);

                // Both deductions are whole numbers, so the rounding never changes the value; the
                // clamps keep the result between 0 and 100. For example, an empty model with 6
                // Crítico alerts gives 10 − 12 = −2, which is clamped to 0.
                int scoreFinal = (int)Math.Round(score - descontoCriticos - descontoAtencoes);
                if (scoreFinal < 0) scoreFinal = 0;
                if (scoreFinal > 100) scoreFinal = 100;
                resultado.ScoreProjeto = scoreFinal;
            }
            catch
            {
                resultado.ScoreProjeto = 0;
            }
        }

        /// <summary>
        /// Counts every ElectricalSystem in the document, with none of the internal or reserve
        /// filtering that ContarPorCategoria applies; it returns 0 on failure.
        /// </summary>
        private static int ContarCircuitos(Document doc)
        {
            try
            {
                var circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>();

                return circuitos.Count();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts all electrical equipment instances without the filters used in
        /// ContarPorCategoria, so TotalPaineis can be higher than the equipment part of
        /// TotalDispositivos.
        /// </summary>
        private static int ContarPaineis(Document doc)
        {
            try
            {
                var paineis = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType();

                return paineis.Count();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts instances of one category, skipping elements that either exclusion predicate
        /// flags. Any exception makes the count 0, which can remove completeness bonuses from the
        /// score.
        /// </summary>
        private static int ContarPorCategoria(Document doc, BuiltInCategory categoria)
        {
            try
            {
                var lista = new FilteredElementCollector(doc)
                    .OfCategory(categoria)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => !DeveIgnorarFamiliaInternaOuReserva(e) && !EhModuloInternoNaoListavel(e));

                return lista.Count();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Adds four filtered category counts, so outlets and luminaires are counted again here on
        /// top of TotalTomadas and TotalLuminarias. Each call runs its own collector over the
        /// document.
        /// </summary>
        private static int ContarDispositivosEletricos(Document doc)
        {
            try
            {
                int tomadas = ContarPorCategoria(doc, BuiltInCategory.OST_ElectricalFixtures);
                int luminarias = ContarPorCategoria(doc, BuiltInCategory.OST_LightingFixtures);
                int equipamentos = ContarPorCategoria(doc, BuiltInCategory.OST_ElectricalEquipment);
                int dispositivosIluminacao = ContarPorCategoria(doc, BuiltInCategory.OST_LightingDevices);

                return tomadas + luminarias + equipamentos + dispositivosIluminacao;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads the totals already stored on resultado, so it gives a correct answer only after
        /// the counting step. It adds one model-level alert with ElementIdValue 0 when there are
        /// points but no conduit. Its type is in the delivery-critical list, so normalization later
        /// raises it to Crítico.
        /// </summary>
        private static void VerificarAusenciaEletrodutos(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null) return;

                int eletrodutos = resultado.TotalEletrodutos;
                int pontosEletricos = resultado.TotalTomadas + resultado.TotalLuminarias;

                if (pontosEletricos > 0 && eletrodutos == 0)
                {
                    resultado.Alertas.Add(new CheckEletricoAlerta
                    {
                        Severidade = "Atenção",
                        Tipo = "Nenhum eletroduto lançado",
                        Elemento = "Modelo elétrico",
                        ElementIdValue = 0,
                        Descricao = "O modelo possui pontos elétricos/luminárias, mas não possui eletrodutos lançados."
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Compares every pair of conduits that has usable geometry; for example, 100 conduits give
        /// 4,950 pairs. Pairs that share an end are treated as a connected run and skipped. Overlap
        /// is tested before crossing, so one pair produces at most one alert. The alert points at
        /// the first conduit's id, and both alert types are later raised to Crítico by
        /// normalization.
        /// </summary>
        private static void VerificarConflitosEntreEletrodutos(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null) return;

                var conduits = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Select(c => CriarConduitInfo(c))
                    .Where(c => c != null)
                    .ToList();

                // With fewer than two conduits there is no pair to test.
                if (conduits.Count < 2) return;

                int alertas = 0;
                int limite = 80;

                for (int i = 0; i < conduits.Count - 1; i++)
                {
                    for (int j = i + 1; j < conduits.Count; j++)
                    {
                        var a = conduits[i];
                        var b = conduits[j];

                        if (a == null || b == null) continue;
                        if (CompartilhamExtremidade(a, b)) continue;

                        if (SaoSobrepostosEmPlantaMesmoNivel(a, b))
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Sobreposição de eletrodutos",
                                Elemento = "Eletrodutos Id " + BelravelIdInt(a.Id).ToString() + " e " + BelravelIdInt(b.Id).ToString(),
                                ElementIdValue = BelravelIdInt(a.Id),
                                Descricao = "Dois eletrodutos parecem estar sobrepostos no mesmo eixo e em altura semelhante."
                            });

                            alertas++;
                        }
                        else if (SeCruzamEmPlantaMesmoNivel(a, b))
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Cruzamento de eletrodutos",
                                Elemento = "Eletrodutos Id " + BelravelIdInt(a.Id).ToString() + " e " + BelravelIdInt(b.Id).ToString(),
                                ElementIdValue = BelravelIdInt(a.Id),
                                Descricao = "Dois eletrodutos parecem se cruzar em planta na mesma altura. Verifique se existe desnível real ou se há interferência."
                            });

                            alertas++;
                        }

                        // The return leaves both loops once 80 alerts have been added, which caps
                        // the output on dense models.
                        if (alertas >= limite) return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Captures a conduit's end points and mean height for the pair tests. It returns null for
        /// conduits without a curve location and for segments shorter than MmToFeetCheck(20), so
        /// very short pieces never take part in the conflict checks.
        /// </summary>
        private static ConduitInfo CriarConduitInfo(Conduit conduit)
        {
            try
            {
                if (conduit == null) return null;

                var locationCurve = conduit.Location as LocationCurve;
                if (locationCurve == null || locationCurve.Curve == null) return null;

                XYZ p0 = locationCurve.Curve.GetEndPoint(0);
                XYZ p1 = locationCurve.Curve.GetEndPoint(1);

                if (p0 == null || p1 == null) return null;
                if (p0.DistanceTo(p1) < MmToFeetCheck(20)) return null;

                return new ConduitInfo
                {
                    Id = conduit.Id,
                    P0 = p0,
                    P1 = p1,
                    ZMedio = (p0.Z + p1.Z) / 2.0
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Treats two conduits as joined when any of the four end-to-end distances is within
        /// MmToFeetCheck(30). If this throws, it returns false, so the pair still goes through the
        /// overlap and crossing tests.
        /// </summary>
        private static bool CompartilhamExtremidade(ConduitInfo a, ConduitInfo b)
        {
            try
            {
                double tolerancia = MmToFeetCheck(30);

                return a.P0.DistanceTo(b.P0) <= tolerancia
                    || a.P0.DistanceTo(b.P1) <= tolerancia
                    || a.P1.DistanceTo(b.P0) <= tolerancia
                    || a.P1.DistanceTo(b.P1) <= tolerancia;
            }
            catch
            {
                return false;
            }
        }
    }
}
