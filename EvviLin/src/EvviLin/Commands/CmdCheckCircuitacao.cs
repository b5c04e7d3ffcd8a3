/*
 * Runs a circuiting check on the active Revit model and shows the findings in a window. Execute
 * checks the license, opens a loading window and calls ExecutarVerificacoes, which reports
 * progress through an optional callback. ExecutarVerificacoes fills one shared
 * CheckCircuitacaoResultado: it stores element counts first, runs check passes that append alerts,
 * removes alerts that do not belong to circuiting, normalizes severities, computes a score and
 * sorts the list. The ElementId helpers use reflection to read and build ids through either a
 * long-based or an int-based API. The conduit helpers reduce conduits to endpoint data and compare
 * them in pairs.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using EvviLin.Licensing;
using WpfColor = System.Windows.Media.Color;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        private const string BELRAVEL_RESERVA_NATIVA_NOTA = "BELRAVEL_RESERVA_V1";
        private const string CampoMemorialDimensionamentoAtual = "DadosMemorialDimensionamento";
        private const string MetaMemorialDimensionamentoAtual = "BELRAVEL_MEMORIAL_DIM_V1";
        private const string CampoModuloCheck = "Dados";

        /// <summary>
        /// Returns the numeric id as an int, or -1 for a null or invalid id or when no read
        /// succeeds. It tries the Value property first and then IntegerValue. If Value holds a long
        /// outside the int range, Convert.ToInt32 throws OverflowException; the catch swallows it
        /// and the IntegerValue attempt runs. For example, an id whose Value is 12345 returns
        /// 12345.
        /// </summary>
        private static int BelravelIdInt(ElementId id)
        {
            try
            {
                if (id == null || id == ElementId.InvalidElementId)
                    return -1;

                try
                {
                    // Looked up by name at runtime so the same code works whether ElementId
                    // exposes Value, IntegerValue or both.
                    PropertyInfo p = typeof(ElementId).GetProperty("Value");
                    if (p != null)
                    {
                        object v = p.GetValue(id, null);
                        if (v != null)
                            return Convert.ToInt32(v);
                    }
                }
                catch { }

                try
                {
                    PropertyInfo p = typeof(ElementId).GetProperty("IntegerValue");
                    if (p != null)
                    {
                        object v = p.GetValue(id, null);
                        if (v != null)
                            return Convert.ToInt32(v);
                    }
                }
                catch { }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// Builds an ElementId from a number, or returns InvalidElementId for zero, negative values
        /// or a failed construction. The long constructor is tried first. The int constructor is
        /// the fallback, and Convert.ToInt32 throws for values beyond the int range, which ends in
        /// InvalidElementId. For example, 42 gives an id of 42 through whichever constructor
        /// exists.
        /// </summary>
        private static ElementId BelravelElementId(long value)
        {
            try
            {
                if (value <= 0)
                    return ElementId.InvalidElementId;

                try
                {
                    ConstructorInfo ctor = typeof(ElementId).GetConstructor(new Type[] { typeof(long) });
                    if (ctor != null)
                        return (ElementId)ctor.Invoke(new object[] { value });
                }
                catch { }

                try
                {
                    ConstructorInfo ctor = typeof(ElementId).GetConstructor(new Type[] { typeof(int) });
                    if (ctor != null)
                        return (ElementId)ctor.Invoke(new object[] { Convert.ToInt32(value) });
                }
                catch { }
            }
            catch { }

            return ElementId.InvalidElementId;
        }
        /// <summary>
        /// Revit entry point. It returns Cancelled when the license check fails or there is no
        /// active document, Failed after showing an error dialog, and Succeeded once the results
        /// window is shown.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // The diagnostic session is closed in the outer finally, so it ends on every return
            // path, including the license and no-document cancellations.
            CmdDiagnosticoRegressao.BelravelModuleDiagnosticSession _belravelDiagSession =
                CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "CheckCircuitacao");
            try
            {
                if (!LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;
                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc != null ? uidoc.Document : null;
                BelravelCheckCircuitacaoLoadingWindow loading = null;

                if (uidoc == null || doc == null)
                    return Result.Cancelled;

                try
                {
                    // The loading window is given Revit's main window handle, or IntPtr.Zero when
                    // the application object is null.
                    loading = BelravelCheckCircuitacaoLoadingWindow.Abrir(
                        commandData.Application != null ? commandData.Application.MainWindowHandle : IntPtr.Zero,
                        "Executando o BELRAVEL Check de Circuitação");

                    loading?.Atualizar(
                        6,
                        "Iniciando o check de circuitação...",
                        "Preparando a leitura dos circuitos e dispositivos do modelo ativo.");

                    // When no loading window exists the callback stays null, and
                    // ExecutarVerificacoes then skips every progress report.
                    Action<double, string, string> progresso =
                        loading != null
                            ? (Action<double, string, string>)loading.Atualizar
                            : null;

                    CheckCircuitacaoResultado resultado = ExecutarVerificacoes(doc, progresso);

                    loading?.Atualizar(
                        96,
                        "Consolidando o check...",
                        "Organizando inconsistências de circuitação encontradas.");

                    CheckCircuitacaoWindow window = new CheckCircuitacaoWindow(uidoc, resultado);

                    loading?.Atualizar(
                        100,
                        "Check concluído",
                        "Abrindo o painel do BELRAVEL Check de Circuitação.");

                    // The loading window is closed before the results window is shown. Clearing
                    // the variable keeps the catch block from closing it a second time if Show
                    // throws.
                    loading?.FecharSeguro();
                    loading = null;

                    // The command returns Succeeded right after Show. The window keeps the
                    // UIDocument and the result it was given.
                    window.Show();

                    return Result.Succeeded;
                }
                catch (Exception ex)
                {
                    // On any exception the loading window is closed, the text goes to Revit's
                    // message out parameter and is also shown in a dialog.
                    if (loading != null)
                        loading.FecharSeguro();

                    message = ex.Message;

                    TaskDialog.Show(
                        "Erro - BELRAVEL Check de Circuitação",
                        "Erro ao executar o check de circuitação:\n\n" + ex.Message);

                    return Result.Failed;
                }
            }
            finally
            {
                CmdDiagnosticoRegressao.EndModuleDiagnostic(_belravelDiagSession);
            }
        }

        /// <summary>
        /// Runs every check against one result object and returns it. A null document yields an
        /// empty result. The progress values 14 to 92 leave room for the caller's own 96 and 100
        /// steps. Counts are stored before the checks because CalcularScoreProjeto scores from
        /// them.
        /// </summary>
        internal static CheckCircuitacaoResultado ExecutarVerificacoes(Document doc, Action<double, string, string> progresso)
        {
            CheckCircuitacaoResultado resultado = new CheckCircuitacaoResultado();

            if (doc == null)
                return resultado;

            if (progresso != null)
                progresso(14, "Varrendo a circuitação...", "Contabilizando circuitos, quadros, tomadas, luminárias e comandos.");

            resultado.TotalCircuitos = ContarCircuitos(doc);
            resultado.TotalPaineis = ContarPaineis(doc);
            resultado.TotalTomadas = ContarPorCategoria(doc, BuiltInCategory.OST_ElectricalFixtures);
            resultado.TotalLuminarias = ContarPorCategoria(doc, BuiltInCategory.OST_LightingFixtures);
            resultado.TotalDispositivos = ContarDispositivosEletricos(doc);
            resultado.TotalEletrodutos = 0;

            if (progresso != null)
                progresso(34, "Conferindo circuitos...", "Verificando circuitos sem painel, sem identificação e dispositivos sem circuito.");

            VerificarCircuitosSemPainel(doc, resultado);
            VerificarCircuitosSemNomeOuCarga(doc, resultado);
            VerificarElementosSemCircuito(doc, resultado);

            if (progresso != null)
                progresso(52, "Conferindo cargas...", "Verificando pontos circuitáveis sem potência, ignorando reservas nativas.");

            VerificarDispositivosSemPotenciaInstanciaRobusto(doc, resultado);

            if (progresso != null)
                progresso(68, "Conferindo comandos de iluminação...", "Verificando IDs de comando e associação entre interruptores e luminárias.");

            VerificarLuminariasSemIdComando(doc, resultado);
            VerificarInterruptoresSemIdComandoCircuitacao(doc, resultado);
            VerificarComandosSemLuminariaAssociada(doc, resultado);
            VerificarConsistenciaFluxoBelravel(doc, resultado);

            if (progresso != null)
                progresso(82, "Conferindo quadros...", "Verificando identificação e presença de circuito alimentador a montante.");

            VerificarPaineisSemNome(doc, resultado);
            VerificarQdcSemAlimentadorCircuitacao(doc, resultado);

            if (progresso != null)
                progresso(92, "Classificando as ocorrências...", "Removendo reservas e módulos internos que não pertencem à circuitação.");

            // Removal happens before normalization and scoring, so severities, totals and the
            // score reflect only the alerts that remain.
            RemoverAlertasDeModulosInternosNaoListaveis(doc, resultado);
            RemoverAlertasDeCircuitosReservaNativos(doc, resultado);
            // Severities are normalized before scoring, so alerts promoted to Crítico are counted
            // and penalized as critical.
            NormalizarSeveridadesESugestoes(resultado);
            CalcularScoreProjeto(resultado);

            // Sorts by group weight, then severity weight, then Tipo and Elemento. For example, a
            // "NBR 5410" Atenção alert comes before any "Circuitos" alert, and within one group
            // Crítico comes before Atenção.
            resultado.Alertas =
                resultado.Alertas
                    .OrderBy(a => GrupoPeso(a.Grupo))
                    .ThenBy(a => SeveridadePeso(a.Severidade))
                    .ThenBy(a => a.Tipo)
                    .ThenBy(a => a.Elemento)
                    .ToList();

            return resultado;
        }

        /// <summary>
        /// Drops null alerts and alerts whose normalized Tipo contains one of four dimensioning
        /// phrases. The keys are written in lowercase, so matching depends on the form
        /// NormalizarTextoCheck returns. Alertas is replaced only after ToList finishes, so an
        /// exception leaves the original list in place.
        /// </summary>
        private static void RemoverAlertasTecnicosReservadosAoMemorial(CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (resultado == null || resultado.Alertas == null)
                    return;

                resultado.Alertas = resultado.Alertas
                    .Where(a =>
                    {
                        if (a == null)
                            return false;

                        string tipo = NormalizarTextoCheck(a.Tipo);

                        return !tipo.Contains("dimensionamento - cascata/backup")
                            && !tipo.Contains("dimensionamento - aterramento")
                            && !tipo.Contains("dimensionamento - seletividade")
                            && !tipo.Contains("dimensionamento - fonte de curto-circuito");
                    })
                    .ToList();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Merges repeated dimensioning alerts. Demand alerts across the whole model collapse into
        /// one, grounding alerts into one, and panel protection alerts into one per normalized
        /// Elemento. For each key it keeps the most severe alert and breaks ties with the longer
        /// Descricao. Alerts without a key keep their relative order. Null alerts are dropped.
        /// </summary>
        private static void ConsolidarAlertasDimensionamentoDuplicados(CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (resultado == null || resultado.Alertas == null || resultado.Alertas.Count <= 1)
                    return;

                List<CheckCircuitacaoAlerta> consolidados = new List<CheckCircuitacaoAlerta>();
                Dictionary<string, CheckCircuitacaoAlerta> painelScB =
                    new Dictionary<string, CheckCircuitacaoAlerta>(StringComparer.OrdinalIgnoreCase);

                foreach (CheckCircuitacaoAlerta alerta in resultado.Alertas)
                {
                    if (alerta == null)
                        continue;

                    string tipoNorm = NormalizarTextoCheck(alerta.Tipo ?? string.Empty);
                    string chave = string.Empty;

                    if (tipoNorm.Contains("dimensionamento - demanda"))
                        chave = "DIM|DEMANDA";
                    else if (tipoNorm.Contains("dimensionamento - aterramento"))
                        chave = "DIM|ATERRAMENTO";
                    else if (tipoNorm.Contains("dimensionamento - protecao do painel"))
                        chave = "DIM|PROTECAO|" + NormalizarTextoCheck(alerta.Elemento ?? string.Empty);

                    if (string.IsNullOrWhiteSpace(chave))
                    {
                        consolidados.Add(alerta);
                        continue;
                    }

                    CheckCircuitacaoAlerta atual;
                    if (!painelScB.TryGetValue(chave, out atual))
                    {
                        painelScB[chave] = alerta;
                        continue;
                    }

                    int sevNova = SeveridadePeso(alerta.Severidade);
                    int sevAtual = SeveridadePeso(atual.Severidade);
                    int descNova = (alerta.Descricao ?? string.Empty).Length;
                    int descAtual = (atual.Descricao ?? string.Empty).Length;

                    // A lower weight means more severe. For example, a stored Atenção (1) is
                    // replaced by a new Crítico (0). Two Atenção alerts keep whichever has the
                    // longer description.
                    if ((sevNova < sevAtual) || ((sevNova == sevAtual) && (descNova > descAtual)))
                        painelScB[chave] = alerta;
                }

                // Merged alerts are appended after all unkeyed ones, so their position in the list
                // changes. The final sort in ExecutarVerificacoes restores ordering.
                consolidados.AddRange(painelScB.Values);
                resultado.Alertas = consolidados;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps Crítico to 0 and Atenção to 1. Anything else, including Informativo and null, maps
        /// to 2. The comparison ignores case but not accents.
        /// </summary>
        private static int SeveridadePeso(string severidade)
        {
            if (string.Equals(severidade, "Crítico", StringComparison.OrdinalIgnoreCase))
                return 0;

            if (string.Equals(severidade, "Atenção", StringComparison.OrdinalIgnoreCase))
                return 1;

            return 2;
        }

        /// <summary>
        /// Fixed display order of alert groups. Null or unknown group names get 7 and sort last.
        /// </summary>
        private static int GrupoPeso(string grupo)
        {
            if (string.Equals(grupo, "NBR 5410", StringComparison.OrdinalIgnoreCase))
                return 0;

            if (string.Equals(grupo, "Dimensionamento e Proteções", StringComparison.OrdinalIgnoreCase))
                return 1;

            if (string.Equals(grupo, "Circuitos", StringComparison.OrdinalIgnoreCase))
                return 2;

            if (string.Equals(grupo, "Eletrodutos", StringComparison.OrdinalIgnoreCase))
                return 3;

            if (string.Equals(grupo, "QDC / MED", StringComparison.OrdinalIgnoreCase))
                return 4;

            if (string.Equals(grupo, "Padrão BELRAVEL", StringComparison.OrdinalIgnoreCase))
                return 5;

            if (string.Equals(grupo, "Consistência BELRAVEL", StringComparison.OrdinalIgnoreCase))
                return 6;

            return 7;
        }

        /// <summary>
        /// Forces Crítico on every alert whose Tipo is listed as critical for delivery, whatever
        /// severity it had. A blank severity becomes Atenção. Other severities are left unchanged.
        /// </summary>
        private static void NormalizarSeveridadesESugestoes(CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (resultado == null || resultado.Alertas == null)
                    return;

                foreach (CheckCircuitacaoAlerta alerta in resultado.Alertas)
                {
                    if (alerta == null)
                        continue;

                    if (TipoEhCriticoParaEntrega(alerta.Tipo ?? string.Empty))
                    {
                        alerta.Severidade = "Crítico";
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(alerta.Severidade))
                        alerta.Severidade = "Atenção";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Matches by substring on the invariant-lowercased Tipo, so longer type texts that contain
        /// a phrase also match. No accent stripping happens here, which is why accented and
        /// unaccented spellings are both listed.
        /// </summary>
        private static bool TipoEhCriticoParaEntrega(string tipo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tipo))
                    return false;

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
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true for alerts that must not reduce the score: null alerts, Informativo alerts,
        /// and Atenção selectivity alerts whose description does not say "não conforme". Crítico
        /// and other severities return false. Critical alerts are penalized separately in
        /// CalcularScoreProjeto.
        /// </summary>
        private static bool AlertaNaoBloqueiaScore(CheckCircuitacaoAlerta alerta)
        {
            if (alerta == null)
                return true;

            if (string.Equals(alerta.Severidade, "Informativo", StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.Equals(alerta.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase))
                return false;

            string tipo = NormalizarTextoCheck(alerta.Tipo);
            string descricao = NormalizarTextoCheck(alerta.Descricao);

            if (tipo.Contains("dimensionamento - seletividade"))
            {
                if (!(descricao.Contains("nao conforme") || descricao.Contains("não conforme")))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts distinct root causes among Atenção alerts that block the score. Every alert about
        /// a minimum short-circuit current at the source collapses into a single cause. TN
        /// grounding alerts join that cause only when such a source alert exists. Every other alert
        /// counts once per unique combination of type, element, id and description. For example,
        /// three source alerts, two TN grounding alerts and one unrelated alert count as 2.
        /// </summary>
        private static int ContarCausasRaizAtencoesBloqueantes(IEnumerable<CheckCircuitacaoAlerta> alertas)
        {
            try
            {
                List<CheckCircuitacaoAlerta> candidatos = (alertas ?? Enumerable.Empty<CheckCircuitacaoAlerta>())
                    .Where(a => a != null
                        && string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase)
                        && !AlertaNaoBloqueiaScore(a))
                    .ToList();

                if (candidatos.Count == 0)
                    return 0;

                // The existence check runs before the loop because TN grounding alerts may appear
                // in the list before the source alert they depend on.
                bool existeIccMinimaOrigem = candidatos.Any(a =>
                {
                    string tipo = NormalizarTextoCheck(a.Tipo);
                    string descricao = NormalizarTextoCheck(a.Descricao);

                    return tipo.Contains("dimensionamento - fonte de curto-circuito")
                        && descricao.Contains("icc minima")
                        && (descricao.Contains("estimad") || descricao.Contains("confirm"));
                });

                HashSet<string> causas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (CheckCircuitacaoAlerta a in candidatos)
                {
                    string tipo = NormalizarTextoCheck(a.Tipo);
                    string elem = NormalizarTextoCheck(a.Elemento);
                    string desc = NormalizarTextoCheck(a.Descricao);

                    bool ehOrigemIccMinima = tipo.Contains("dimensionamento - fonte de curto-circuito")
                        && desc.Contains("icc minima")
                        && (desc.Contains("estimad") || desc.Contains("confirm"));

                    bool ehTnCDependenteDaIcc = existeIccMinimaOrigem
                        && tipo.Contains("dimensionamento - aterramento")
                        && (elem.Contains("tn") || desc.Contains("tn-c") || desc.Contains("tn-s"));

                    if (ehOrigemIccMinima || ehTnCDependenteDaIcc)
                    {
                        causas.Add("DIM|ICC_MINIMA_ORIGEM");
                        continue;
                    }

                    // Alerts that are identical in all four key fields count as one cause.
                    causas.Add("ALERTA|" + tipo + "|" + elem + "|" + a.ElementIdValue.ToString(CultureInfo.InvariantCulture) + "|" + desc);
                }

                return causas.Count;
            }
            catch
            {
                // If grouping fails, every blocking Atenção alert counts as its own cause.
                return (alertas ?? Enumerable.Empty<CheckCircuitacaoAlerta>())
                    .Count(a => a != null
                        && string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase)
                        && !AlertaNaoBloqueiaScore(a));
            }
        }

        /// <summary>
        /// Fills the severity totals and a 0-100 score. Presence points start at 10 and can add up
        /// to exactly 100. Each critical alert costs 2 points, capped at 50. Each Atenção root
        /// cause costs 1 point, capped at 25. Any failure sets the score to 0.
        /// </summary>
        private static void CalcularScoreProjeto(CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (resultado == null || resultado.Alertas == null)
                    return;

                resultado.TotalCriticos = resultado.Alertas.Count(a => string.Equals(a.Severidade, "Crítico", StringComparison.OrdinalIgnoreCase));
                resultado.TotalAtencoes = resultado.Alertas.Count(a => string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase));
                resultado.TotalInformativos = resultado.Alertas.Count(a => string.Equals(a.Severidade, "Informativo", StringComparison.OrdinalIgnoreCase));
                resultado.TotalProntoEntrega = resultado.Alertas.Count(a => a.ProntoParaEntrega);

                int score = 10;

                if (resultado.TotalCircuitos > 0)
                    score += 20;

                if (resultado.TotalPaineis > 0)
                    score += 15;

                if ((resultado.TotalTomadas + resultado.TotalLuminarias) > 0)
                    score += 15;

                if (resultado.TotalDispositivos > 0)
                    score += 10;

                // The largest bonus requires circuits and at least one circuitable element
                // together.
                if (resultado.TotalCircuitos > 0
                    && ((resultado.TotalTomadas + resultado.TotalLuminarias + resultado.TotalDispositivos) > 0))
                    score += 30;

                if (score > 100)
                    score = 100;

                int causasAtencao = ContarCausasRaizAtencoesBloqueantes(resultado.Alertas);

                // For example, a fully populated model with 4 critical alerts and 3 causes scores
                // 100 - 8 - 3 = 89. An empty model starts at 10, so 6 critical alerts give -2,
                // which is clamped to 0.
                double penalidadeCriticos = Math.Min(50, resultado.TotalCriticos * 2.0);
                double penalidadeAtencoes = Math.Min(25, causasAtencao * 1.0);

                int finalScore = (int)Math.Round(score - penalidadeCriticos - penalidadeAtencoes);

                if (finalScore < 0)
                    finalScore = 0;

                if (finalScore > 100)
                    finalScore = 100;

                resultado.ScoreProjeto = finalScore;
            }
            catch
            {
                resultado.ScoreProjeto = 0;
            }
        }

        /// <summary>
        /// Counts every ElectricalSystem instance regardless of system type. Returns 0 if the
        /// collector throws.
        /// </summary>
        private static int ContarCircuitos(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>().Count();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts all electrical equipment instances with no internal-family or reserve filtering,
        /// unlike ContarPorCategoria.
        /// </summary>
        private static int ContarPaineis(Document doc)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                    .WhereElementIsNotElementType()
                    .Count();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Counts instances of one category, excluding elements for which
        /// DeveIgnorarFamiliaInternaOuReserva or EhModuloInternoNaoListavel returns true. Returns 0
        /// on failure.
        /// </summary>
        private static int ContarPorCategoria(Document doc, BuiltInCategory categoria)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(categoria)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Count(e => !DeveIgnorarFamiliaInternaOuReserva(e) && !EhModuloInternoNaoListavel(e));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Sums four filtered categories. Receptacles and luminaires are therefore counted both
        /// here and in their own totals. Equipment is filtered here but not in ContarPaineis, so
        /// the two equipment figures can differ.
        /// </summary>
        private static int ContarDispositivosEletricos(Document doc)
        {
            try
            {
                int tomadas = ContarPorCategoria(doc, BuiltInCategory.OST_ElectricalFixtures);
                int luminarias = ContarPorCategoria(doc, BuiltInCategory.OST_LightingFixtures);
                int equipamentos = ContarPorCategoria(doc, BuiltInCategory.OST_ElectricalEquipment);
                int dispositivos = ContarPorCategoria(doc, BuiltInCategory.OST_LightingDevices);

                return tomadas + luminarias + equipamentos + dispositivos;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads its numbers from the result, so it must run after the counts are stored. It adds
        /// one model-level alert when receptacles or luminaires exist but the conduit total is
        /// zero. Its Tipo is on the critical list, so normalization later raises it to Crítico.
        /// </summary>
        private static void VerificarAusenciaEletrodutos(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                int totalEletrodutos = resultado.TotalEletrodutos;
                int dispositivosEletricos = resultado.TotalTomadas + resultado.TotalLuminarias;

                if (dispositivosEletricos > 0 && totalEletrodutos == 0)
                {
                    resultado.Alertas.Add(new CheckCircuitacaoAlerta
                    {
                        Severidade = "Atenção",
                        Tipo = "Nenhum eletroduto lançado",
                        Elemento = "Modelo elétrico",
                        ElementIdValue = 0,
                        Descricao =
                            "O modelo possui pontos elétricos/luminárias, mas não possui eletrodutos lançados."
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Compares every pair of usable conduits, which grows quadratically with the conduit
        /// count. Pairs that touch at an endpoint are skipped. A pair can get an overlap alert or a
        /// crossing alert, never both, because the overlap test runs first. The method stops after
        /// 80 alerts. The alert carries the first conduit's id.
        /// </summary>
        private static void VerificarConflitosEntreEletrodutos(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                List<ConduitInfo> conduites =
                    new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Conduit)
                        .WhereElementIsNotElementType()
                        .OfType<Conduit>()
                        .Select(c => CriarConduitInfo(c))
                        .Where(c => c != null)
                        .ToList();

                if (conduites.Count < 2)
                    return;

                int encontrados = 0;
                const int limiteAlertas = 80;

                for (int i = 0; i < conduites.Count - 1; i++)
                {
                    for (int j = i + 1; j < conduites.Count; j++)
                    {
                        ConduitInfo a = conduites[i];
                        ConduitInfo b = conduites[j];

                        if (a == null || b == null)
                            continue;

                        // Connected conduits meet at endpoints by design, so they are not
                        // reported.
                        if (CompartilhamExtremidade(a, b))
                            continue;

                        if (SaoSobrepostosEmPlantaMesmoNivel(a, b))
                        {
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Sobreposição de eletrodutos",
                                Elemento = "Eletrodutos Id " + BelravelIdInt(a.Id) + " e " + BelravelIdInt(b.Id),
                                ElementIdValue = BelravelIdInt(a.Id),
                                Descricao =
                                    "Dois eletrodutos parecem estar sobrepostos no mesmo eixo e em altura semelhante."
                            });

                            encontrados++;
                        }
                        else if (SeCruzamEmPlantaMesmoNivel(a, b))
                        {
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Cruzamento de eletrodutos",
                                Elemento = "Eletrodutos Id " + BelravelIdInt(a.Id) + " e " + BelravelIdInt(b.Id),
                                ElementIdValue = BelravelIdInt(a.Id),
                                Descricao =
                                    "Dois eletrodutos parecem se cruzar em planta na mesma altura. Verifique se existe desnível real ou se há interferência."
                            });

                            encontrados++;
                        }

                        // The limit is checked after every pair, so the method returns as soon as
                        // the 80th alert is added.
                        if (encontrados >= limiteAlertas)
                            return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for a missing conduit, a location that is not a curve, or a curve shorter
        /// than MmToFeetCheck(20); such conduits drop out of the comparison. ZMedio is the average
        /// Z of the two endpoints.
        /// </summary>
        private static ConduitInfo CriarConduitInfo(Conduit conduit)
        {
            try
            {
                if (conduit == null)
                    return null;

                LocationCurve lc = conduit.Location as LocationCurve;

                if (lc == null || lc.Curve == null)
                    return null;

                XYZ p0 = lc.Curve.GetEndPoint(0);
                XYZ p1 = lc.Curve.GetEndPoint(1);

                if (p0 == null || p1 == null)
                    return null;

                double compFt = p0.DistanceTo(p1);
                if (compFt < MmToFeetCheck(20))
                    return null;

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
        /// True when any of the four endpoint pairings lie within MmToFeetCheck(30) of each other.
        /// On an exception it returns false, so the pair still goes through the overlap and
        /// crossing tests.
        /// </summary>
        private static bool CompartilhamExtremidade(ConduitInfo a, ConduitInfo b)
        {
            try
            {
                double tolFt = MmToFeetCheck(30);

                return a.P0.DistanceTo(b.P0) <= tolFt
                    || a.P0.DistanceTo(b.P1) <= tolFt
                    || a.P1.DistanceTo(b.P0) <= tolFt
                    || a.P1.DistanceTo(b.P1) <= tolFt;
            }
            catch
            {
                return false;
            }
        }
    }
}
