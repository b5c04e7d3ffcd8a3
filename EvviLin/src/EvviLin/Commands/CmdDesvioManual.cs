/*
 * Replaces a straight conduit, cable tray, pipe or duct run with a chain of new segments of the
 * same type that step aside by a user-given distance between two clicked points, either above or
 * below in model Z or to the left or right relative to the active view. Execute drives the flow:
 * dialogs and picks, projection of the clicks onto the run's line, a size-based space check, then
 * one transaction in which the point path is built, one segment is created per leg of at least 20
 * mm, non-geometric parameters are copied, the original is disconnected and deleted, adjacent legs
 * are joined with elbows and the original's neighbours are reconnected. Order inside the
 * transaction matters: neighbours are recorded before the original is disconnected, and the
 * original is deleted only after every new segment exists. Most helpers swallow exceptions and
 * return a neutral value (null, 0, -1, false, an empty list), leaving the caller to decide whether
 * to cancel.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    /// <summary>
    /// Manual mode lets Execute start, roll back and commit its own Transaction; every model change
    /// of the command happens inside the single "Desvio Manual" transaction below.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CmdDesvioManual : IExternalCommand
    {
        /// <summary>
        /// Minimum gap between consecutive path points and minimum length of a created segment,
        /// about 0.0656 ft after MmToFeet; shared by AddPoint, both point-filtering helpers and the
        /// segment loop in CriarDesvioManual.
        /// </summary>
        private const double MIN_SEGMENT_MM = 20.0;

        // Helper: obtém o Id inteiro de um ElementId de forma segura em diferentes versões da API
        private static int BelravelIdInt(ElementId id)
        {
            // Reads the id as an int via reflection, first through a Value property and then
            // through IntegerValue, so the same code runs whichever of the two the loaded
            // ElementId type exposes. Convert.ToInt32 throws OverflowException for a value outside
            // int range; that is caught and the next property is tried. Null, InvalidElementId or
            // both reads failing give -1. Used to compare element ids and to turn a category id
            // into a BuiltInCategory.
            try
            {
                if (id == null || id == ElementId.InvalidElementId) return -1;
                // tentar propriedade Value
            try
            {
                var prop = typeof(ElementId).GetProperty("Value");
                if (prop != null)
                {
                    var val = prop.GetValue(id, null);
                    if (val != null) return Convert.ToInt32(val);
                }
            }
            catch { }
            // tentar IntegerValue
            try
            {
                var prop2 = typeof(ElementId).GetProperty("IntegerValue");
                if (prop2 != null)
                {
                    var val = prop2.GetValue(id, null);
                    if (val != null) return Convert.ToInt32(val);
                }
            }
            catch { }
            }
            catch { }
            return -1;
        }

        /// <summary>
        /// Returns Cancelled for a license failure, no active document, any dialog not confirmed, a
        /// cancelled pick or rejected input; Failed when segment creation or removal of the
        /// original fails or an unexpected exception occurs (message then holds ex.Message);
        /// Succeeded only after the transaction commits.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // The diagnostic begun here is closed in the outer finally, so it ends on every early
            // return and on exceptions as well.
            var diag = EvviLin.Commands.CmdDiagnosticoRegressao.BeginModuleDiagnostic(commandData, "DesvioManual");
            try
            {
                if (!EvviLin.Licensing.LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc?.Document;
                if (uidoc == null || doc == null)
                    return Result.Cancelled;

                try
                {
                    // The infrastructure window only gates the flow: anything but an explicit true
                    // result cancels before any pick is made.
                    var infraWindow = new SelecionarInfraestruturaWindow();
                    bool? infraResult = infraWindow.ShowDialog();
                    if (infraResult != true)
                        return Result.Cancelled;

                    // InfraSelectionFilter limits this pick to curve-located conduit, cable tray,
                    // pipe or duct elements; pressing Esc throws OperationCanceledException, which
                    // the catch below turns into Cancelled.
                    Reference picked = uidoc.Selection.PickObject(
                        ObjectType.Element,
                        new InfraSelectionFilter(),
                        "BELRAVEL - Selecione o eletroduto, duto, tubulação, eletrocalha ou leito que receberá o desvio manual.");

                    if (picked == null)
                        return Result.Cancelled;

                    Element infra = doc.GetElement(picked);
                    if (infra == null)
                        return Result.Cancelled;

                    LocationCurve lc = infra.Location as LocationCurve;
                    if (lc == null || lc.Curve == null)
                    {
                        TaskDialog.Show("BELRAVEL Electric Tools",
                            "O elemento selecionado não possui eixo/linha válido para aplicar desvio manual.");
                        return Result.Cancelled;
                    }

                    // Only Line curves pass; CriarDesvioManual, GetCurveParameter01 and the offset
                    // direction all treat the run as straight between its two end points.
                    Curve originalCurve = lc.Curve;
                    if (!(originalCurve is Line))
                    {
                        TaskDialog.Show("BELRAVEL Electric Tools",
                            "Nesta primeira versão, o Desvio Manual trabalha com trechos retos.\n\nSelecione um trecho linear de infraestrutura.");
                        return Result.Cancelled;
                    }

                    OrientarPontosDesvioWindow orientarWindow = new OrientarPontosDesvioWindow();
                    bool? orientarResult = orientarWindow.ShowDialog();
                    if (orientarResult != true)
                        return Result.Cancelled;

                    // IMPORTANTE:
                    // Os cliques dos dois pontos devem ocorrer DEPOIS da janela de orientação.
                    XYZ p1 = PickPointOnSelectedInfrastructure(uidoc, infra.Id,
                        "BELRAVEL - Clique no ponto inicial do desvio sobre o trecho selecionado.");

                    XYZ p2 = PickPointOnSelectedInfrastructure(uidoc, infra.Id,
                        "BELRAVEL - Clique no ponto final do desvio sobre o trecho selecionado.");

                    // Snaps both clicks onto the run's line; needed because
                    // PickPointOnSelectedInfrastructure can fall back to a free PickPoint whose
                    // result may lie off the element, and because the path in CriarDesvioManual is
                    // built from points on the axis.
                    XYZ p1Proj = ProjectPointOnCurve(originalCurve, p1);
                    XYZ p2Proj = ProjectPointOnCurve(originalCurve, p2);

                    if (p1Proj == null || p2Proj == null)
                    {
                        TaskDialog.Show("BELRAVEL Electric Tools",
                            "Não foi possível projetar os pontos no trecho selecionado.");
                        return Result.Cancelled;
                    }

                    // 100 mm is about 0.328 ft; a closer pair is refused before the settings
                    // dialog opens. ValidarEspacoMinimoParaDesvio later applies a larger,
                    // size-based span minimum of at least 250 mm.
                    if (p1Proj.DistanceTo(p2Proj) < MmToFeet(100.0))
                    {
                        TaskDialog.Show("BELRAVEL Electric Tools",
                            "Os dois pontos do desvio estão muito próximos. Informe um vão maior para o desvio.");
                        return Result.Cancelled;
                    }

                    DesvioManualWindow win = new DesvioManualWindow();
                    bool? result = win.ShowDialog();

                    // A null Config is also treated as cancelled, so cfg below is never null.
                    if (result != true || win.Config == null)
                        return Result.Cancelled;

                    DesvioManualConfig cfg = win.Config;

                    // Only a positive distance is accepted; the side of the offset comes from
                    // cfg.Direcao, not from the sign of the distance.
                    if (cfg.DistanciaMm <= 0.0)
                    {
                        TaskDialog.Show("BELRAVEL Electric Tools",
                            "Informe uma distância de desvio maior que zero.");
                        return Result.Cancelled;
                    }
                    string motivoEspacoInvalido;
                    // The space check runs before any transaction opens, so a rejected deviation
                    // leaves the model untouched.
                    if (!ValidarEspacoMinimoParaDesvio(infra, p1Proj, p2Proj, cfg, out motivoEspacoInvalido))
                    {
                        // The window only shows the message built by the check; its result is
                        // ignored and the command cancels either way.
                        var validacao = new ValidacaoDesvioWindow(motivoEspacoInvalido);
                        validacao.ShowDialog();
                        return Result.Cancelled;
                    }

                    // New segments are created while the original still exists, and removal of the
                    // original, elbows and neighbour connections all follow in this same
                    // transaction, so a rollback at any step discards everything.
                    using (Transaction tx = new Transaction(doc, "BELRAVEL - Desvio Manual"))
                    {
                        tx.Start();

                        // NÃO recriar infraestrutura com DWG/linhas de apoio.
                        // Esta versão cria os próprios trechos MEP/BIM e os conecta diretamente.
                        List<Element> criados = CriarDesvioManual(
                            doc,
                            uidoc.ActiveView,
                            infra,
                            originalCurve,
                            p1Proj,
                            p2Proj,
                            cfg);

                        // CriarDesvioManual returns an empty list when any segment fails, even if
                        // earlier ones were created; RollBack discards those partial segments.
                        if (criados == null || criados.Count == 0)
                        {
                            tx.RollBack();

                            TaskDialog.Show("BELRAVEL Electric Tools",
                                "Não foi possível criar o desvio manual para o elemento selecionado.\n\nVerifique se os dois pontos foram clicados no mesmo trecho reto e se existe espaço para o Revit criar as curvas/conexões.\n\nAcima/Abaixo usam Z real do modelo. Direita/Esquerda criam desvio lateral pela vista.");

                            return Result.Failed;
                        }

                        // Primeiro remove o original apenas depois que todos os segmentos novos existem.
                        // IMPORTANTE: antes do Delete, remove as conexões do elemento original.
                        var vizinhos = ObterVizinhosExternos(infra);
                        try
                        {
                            DesconectarElementoDaRede(infra);
                            // Regenerating between disconnecting and deleting lets the delete act
                            // on a model where the connections are already gone.
                            doc.Regenerate();
                            doc.Delete(infra.Id);
                        }
                        catch
                        {
                            // A failure while disconnecting or deleting discards everything,
                            // including the newly created segments.
                            tx.RollBack();

                            TaskDialog.Show("BELRAVEL Electric Tools",
                                "O desvio foi calculado, mas o trecho original não pôde ser removido.\n\nNenhuma alteração foi mantida.");

                            return Result.Failed;
                        }

                        // Regenerating after the delete makes the new segments' connectors and
                        // locations current before elbows are placed.
                        doc.Regenerate();

                        // Depois cria as conexões internas entre os segmentos — devem estar dentro da mesma transação
                        ConectarSegmentosComCurvas(doc, criados);
                        // Runs after the internal elbows; ReconectarVizinhos skips a segment
                        // connector that is already connected, so only the free end connectors of
                        // the first or last segment get joined to neighbours.
                        ReconectarVizinhos(doc, criados, vizinhos);

                        doc.Regenerate();
                        tx.Commit();
                    }

                    return Result.Succeeded;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    // Usuário cancelou a seleção do ponto
                    return Result.Cancelled;
                }
                catch (Exception ex)
                {
                    message = ex.Message;

                    TaskDialog.Show("Erro - BELRAVEL Electric Tools",
                        "Erro ao executar Desvio Manual:\n\n" + ex.Message);

                    return Result.Failed;
                }
            }
            finally
            {
                EvviLin.Commands.CmdDiagnosticoRegressao.EndModuleDiagnostic(diag);
            }
        }


        // -------------------------------------------------------------------
        // Validação de espaço mínimo para desvios.
        //
        // Evita criar raios/curvas forçadas quando a distância informada e o vão
        // entre os dois pontos são menores que a infraestrutura. O mínimo pensado
        // para o dia a dia é:
        // - eletroduto rígido: 8x o diâmetro; flexível: 4x o diâmetro;
        // - eletrocalha/leito: 4x a largura/altura principal + trecho reto;
        // - tubulação: 8x o diâmetro; duto: 3x a dimensão principal.
        //
        // Se faltar espaço, nenhuma transação MEP é criada e a tela pede ajuste.
        // -------------------------------------------------------------------
        private static bool ValidarEspacoMinimoParaDesvio(
            Element infra,
            XYZ p1,
            XYZ p2,
            DesvioManualConfig cfg,
            out string mensagem)
        {
            // mensagem is never null; it is filled only when the method returns false.
            mensagem = string.Empty;

            try
            {
                // Missing inputs return true, as does any exception through the catch below, so
                // the deviation proceeds without this check in those cases.
                if (infra == null || p1 == null || p2 == null || cfg == null)
                    return true;

                double dimMm = ObterDimensaoPrincipalInfraMm(infra);

                // When no size can be read, 25 mm is assumed so the minimums still scale with
                // something.
                if (dimMm <= 0.0)
                    dimMm = 25.0;

                bool flexivel = InfraestruturaPareceFlexivel(infra);
                // 8x for rigid conduit and pipe, 4x when the names look flexible; cable tray and
                // duct override this factor regardless of flexibility.
                double raioFatorDesvio = flexivel ? 4.0 : 8.0;

                if (infra is CableTray)
                    raioFatorDesvio = 4.0;
                else if (infra is Duct)
                    raioFatorDesvio = 3.0;

                // Floor for the deviation distance: 150 mm by default, raised to 600 mm for cable
                // tray and 450 mm for duct.
                double minDistanciaDesvioMm = 150.0;

                if (infra is CableTray)
                {
                    minDistanciaDesvioMm = 600.0;
                }
                else if (infra is Duct)
                {
                    minDistanciaDesvioMm = 450.0;
                }

                // Example: a rigid 25 mm conduit gives max(150, 25 × 8 = 200) = 200 mm minimum
                // distance, and then max(250, 200 × 1.5 = 300) = 300 mm minimum span between the
                // clicks.
                double minDistanciaMm = Math.Max(
                    minDistanciaDesvioMm,
                    dimMm * raioFatorDesvio);
                
                // Feet to millimetres (1 ft = 304.8 mm); p1 and p2 are the clicks already
                // projected onto the line.
                double vaoMm = p1.DistanceTo(p2) * 304.8;
                double minVaoMm = Math.Max(250.0, minDistanciaMm * 1.50);

                if (infra is CableTray)
                {
                    // Example: a 300 mm tray gives minDistancia max(600, 300 × 4 = 1200) = 1200 mm
                    // and minVao max(1200, 2400 + 600) = 3000 mm.
                    minVaoMm = Math.Max(1200.0, minDistanciaMm * 2.0 + dimMm * 2.0);
                }
                else if (infra is Duct)
                {
                    // Example: a 400 mm duct gives minDistancia max(450, 400 × 3 = 1200) = 1200 mm
                    // and minVao max(900, 2100 + 400) = 2500 mm.
                    minVaoMm = Math.Max(900.0, minDistanciaMm * 1.75 + dimMm);
                }

                // The 0.001 mm tolerance lets a value equal to the minimum pass despite
                // floating-point noise, such as a typed 200 against a computed 200.0000001.
                bool distanciaPequena = cfg.DistanciaMm + 0.001 < minDistanciaMm;
                bool vaoPequeno = vaoMm + 0.001 < minVaoMm;

                if (!distanciaPequena && !vaoPequeno)
                    return true;

                // The message lists the detected type, size, given distance and span and both
                // minimums, then one hint for each test that failed.
                string tipo = ObterTipoInfraestruturaTexto(infra);

                var sb = new StringBuilder();
                sb.AppendLine("A distância ou o vão informado é pequeno demais para essa infraestrutura.");
                sb.AppendLine();
                sb.AppendLine("Tipo: " + tipo);
                sb.AppendLine("Dimensão/diâmetro identificado: " + FormatarMm(dimMm));
                sb.AppendLine("Distância informada: " + FormatarMm(cfg.DistanciaMm));
                sb.AppendLine("Vão entre os pontos clicados: " + FormatarMm(vaoMm));
                sb.AppendLine();
                sb.AppendLine("Mínimo recomendado para a distância do desvio: " + FormatarMm(minDistanciaMm));
                sb.AppendLine("Mínimo recomendado entre os dois pontos: " + FormatarMm(minVaoMm));

                if (infra is CableTray)
                {
                    sb.AppendLine();
                    sb.AppendLine("Observação: para eletrocalha/leito/bandeja, o mínimo é maior porque o Revit precisa criar quatro conexões e manter um trecho reto central entre elas.");
                }

                sb.AppendLine();

                if (distanciaPequena)
                    sb.AppendLine("• Aumente a distância do desvio.");

                if (vaoPequeno)
                    sb.AppendLine("• Clique os dois pontos com um vão maior no trecho.");

                sb.AppendLine();
                sb.AppendLine("Isso evita erro do Revit ao criar curvas/conexões com raio ou espaço insuficiente.");

                mensagem = sb.ToString();
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Label used only in the space-check message; conduit is split into rigid and flexible
        /// through InfraestruturaPareceFlexivel, and any other class or an exception gives the
        /// generic label.
        /// </summary>
        private static string ObterTipoInfraestruturaTexto(Element e)
        {
            try
            {
                if (e is Conduit)
                {
                    return InfraestruturaPareceFlexivel(e)
                        ? "Eletroduto flexível/corrugado"
                        : "Eletroduto rígido";
                }

                if (e is CableTray)
                    return "Eletrocalha / leito / bandeja";

                if (e is Pipe)
                    return "Tubulação";

                if (e is Duct)
                    return "Duto";
            }
            catch
            {
            }

            return "Infraestrutura MEP";
        }

        /// <summary>
        /// Whole millimetres with invariant culture; Math.Round uses banker's rounding by default,
        /// so 249.6 gives "250 mm" and 2.5 gives "2 mm".
        /// </summary>
        private static string FormatarMm(double valor)
        {
            try
            {
                double arred = Math.Round(valor, 0);
                return arred.ToString("0", CultureInfo.InvariantCulture) + " mm";
            }
            catch
            {
                return valor.ToString("0", CultureInfo.InvariantCulture) + " mm";
            }
        }

        // -------------------------------------------------------------------
        // Detecção de eletroduto flexível (corrugado)
        //
        // O fator de raio do conduíte rígido (8× diâmetro) é excessivo para
        // flexíveis, que são usados justamente para curvas apertadas.
        // Flexíveis usam fator reduzido (4×DN) para não bloquear uso legítimo.
        // -------------------------------------------------------------------
        private static bool InfraestruturaPareceFlexivel(Element e)
        {
            // Builds one lowercase string from the instance name and its type name and reports
            // flexible when any listed keyword occurs in it; a null element, missing type or
            // exception gives false, which means rigid. Example: a type named "Eletroduto Flexível
            // 25" contributes "eletroduto flexível 25", which contains "flex".
            try
            {
                string texto = string.Empty;

                if (e != null)
                    texto += " " + (e.Name ?? string.Empty);

                Document doc = e?.Document;

                // The type lookup is skipped when the element has no valid type id, leaving only
                // the instance name to test.
                Element et = doc != null && e != null && e.GetTypeId() != ElementId.InvalidElementId
                    ? doc.GetElement(e.GetTypeId())
                    : null;

                if (et != null)
                    texto += " " + (et.Name ?? string.Empty);

                texto = texto.ToLowerInvariant();

                return texto.Contains("flex") ||
                       texto.Contains("corrug") ||
                       texto.Contains("corrugado") ||
                       texto.Contains("mangueira") ||
                       texto.Contains("sealtubo") ||
                       texto.Contains("conduíte flex") ||
                       texto.Contains("conduite flex");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries, in order, conduit diameter, pipe diameter, the larger of cable tray width and
        /// height, the larger of curve width and height, then size-like parameters by name; the
        /// first positive value wins and 0 means nothing usable was found. Each built-in lookup
        /// also falls back to its listed names when that built-in parameter is absent on the
        /// element.
        /// </summary>
        private static double ObterDimensaoPrincipalInfraMm(Element e)
        {
            try
            {
                if (e == null) return 0.0;

                // RBS_CONDUIT_DIAMETER_PARAM — diâmetro comercial de eletrodutos (tubos/conduítes).
                double diamRbs = ObterParametroDoubleMm(e,
                    BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM,
                    "Diameter", "Diâmetro", "Diametro", "Nominal Diameter", "Diâmetro nominal", "Diametro nominal");

                if (diamRbs > 0.0) return diamRbs;

                // Diâmetro de tubulação.
                double diamCalc = ObterParametroDoubleMm(e,
                    BuiltInParameter.RBS_PIPE_DIAMETER_PARAM,
                    "Diameter", "Diâmetro", "Diametro", "Nominal Diameter", "Diâmetro nominal", "Diametro nominal");

                if (diamCalc > 0.0) return diamCalc;

                // Parâmetros próprios de eletrocalha/duto.
                double larguraMm = ObterParametroDoubleMm(e,
                    BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM,
                    "Width", "Largura");

                double alturaMm = ObterParametroDoubleMm(e,
                    BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM,
                    "Height", "Altura");

                // Example: a 300 × 100 mm tray yields 300.
                double dimMm = Math.Max(larguraMm, alturaMm);
                if (dimMm > 0.0) return dimMm;

                double ductLargMm = ObterParametroDoubleMm(e,
                    BuiltInParameter.RBS_CURVE_WIDTH_PARAM,
                    "Width", "Largura");

                double ductAltMm = ObterParametroDoubleMm(e,
                    BuiltInParameter.RBS_CURVE_HEIGHT_PARAM,
                    "Height", "Altura");

                dimMm = Math.Max(ductLargMm, ductAltMm);
                if (dimMm > 0.0) return dimMm;

                // Fallback por parâmetros de tamanho/bitola procurados pelo nome.
                dimMm = ObterParametroDoubleMm(e,
                    null,
                    "Size", "Tamanho", "Trade Size", "Tamanho comercial", "Nominal Size", "Bitola");
                if (dimMm > 0.0) return dimMm;
            }
            catch { }

            return 0.0;
        }

        // Lê o valor (em mm) do parâmetro built-in ou do primeiro parâmetro encontrado pelos nomes, ou 0 se ausente.
        private static double ObterParametroDoubleMm(Element e, BuiltInParameter? bip, params string[] nomes)
        {
            // The built-in parameter is used whenever the element has it, even if its value is
            // empty; otherwise names are tried in order and the first match stops the search. A
            // null bip goes straight to the names, as in the size fallback above.
            try
            {
                Parameter p = null;

                if (e != null && bip.HasValue)
                {
                    try { p = e.get_Parameter(bip.Value); }
                    catch { p = null; }
                }

                if (p == null && nomes != null)
                {
                    foreach (string nome in nomes)
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(nome)) continue;
                            p = e.LookupParameter(nome);
                            if (p != null) break;
                        }
                        catch { }
                    }
                }

                if (p == null)
                    return 0.0;

                // Parâmetros Double do Revit normalmente vêm em pés.
                if (p.StorageType == StorageType.Double)
                    return p.AsDouble() * 304.8;

                // Parâmetros de texto: usa o primeiro número encontrado.
                string txt = p.AsValueString();
                // AsValueString gives the formatted display text; the raw string value is read
                // only when that is empty. Example: a display text "25 mm" yields 25 through
                // ExtrairPrimeiroNumero.
                if (string.IsNullOrWhiteSpace(txt))
                    txt = p.AsString();

                if (string.IsNullOrWhiteSpace(txt))
                    return 0.0;

                double valor = ExtrairPrimeiroNumero(txt);
                // A zero or negative number read from text is reported as 0, the same as a missing
                // parameter.
                return valor > 0.0 ? valor : 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Commas become dots before matching, so "1,5" reads as 1.5; only the first numeric run
        /// counts, so "25,4 x 12,7" gives 25.4. Empty text, no match or a parse failure gives 0.
        /// </summary>
        private static double ExtrairPrimeiroNumero(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto))
                    return 0.0;

                string normalizado = texto.Replace(",", ".");
                Match m = Regex.Match(normalizado, @"[-+]?\d+(\.\d+)?");

                if (!m.Success)
                    return 0.0;

                double v;
                if (double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                    return v;
            }
            catch { }

            return 0.0;
        }

        /// <summary>
        /// Builds the path p0 → p1 → offset p1 → offset p2 → p2 → p3, where p0 and p3 are the run's
        /// end points, then creates one segment of the original's class and type for each leg of at
        /// least 20 mm and copies editable parameters onto it. The segments come back in path order
        /// from the original's start to its end, which ConectarSegmentosComCurvas and
        /// ReconectarVizinhos rely on; any failed segment or exception yields an empty list.
        /// </summary>
        private static List<Element> CriarDesvioManual(
            Document doc,
            View view,
            Element infra,
            Curve originalCurve,
            XYZ p1,
            XYZ p2,
            DesvioManualConfig cfg)
        {
            List<Element> criados = new List<Element>();

            try
            {
                if (doc == null ||
                    infra == null ||
                    originalCurve == null ||
                    p1 == null ||
                    p2 == null ||
                    cfg == null)
                    return criados;

                XYZ p0 = originalCurve.GetEndPoint(0);
                XYZ p3 = originalCurve.GetEndPoint(1);

                // Positions along the line, clamped to 0..1, decide which click comes first;
                // swapping makes p1 the one nearer the start so the path never doubles back.
                // Example: clicks at t = 0.7 and t = 0.3 are swapped so the path visits 0.3 first.
                double t1 = GetCurveParameter01(originalCurve, p1);
                double t2 = GetCurveParameter01(originalCurve, p2);

                if (t2 < t1)
                {
                    XYZ tmp = p1;
                    p1 = p2;
                    p2 = tmp;

                    double tt = t1;
                    t1 = t2;
                    t2 = tt;
                }

                // Offset in feet; for example 300 mm becomes about 0.984 ft.
                double rise = MmToFeet(cfg.DistanciaMm);

                List<XYZ> points;

                if (cfg.Direcao == DesvioDirecao.Acima ||
                    cfg.Direcao == DesvioDirecao.Abaixo)
                {
                    // The vertical case is a pure change of Z: Acima raises and Abaixo lowers both
                    // intermediate points by the same amount, so the offset leg stays parallel to
                    // the original.
                    double offsetZ = cfg.Direcao == DesvioDirecao.Acima
                        ? rise
                        : -rise;

                    XYZ upP1 = new XYZ(p1.X, p1.Y, p1.Z + offsetZ);
                    XYZ upP2 = new XYZ(p2.X, p2.Y, p2.Z + offsetZ);

                    // AddPoint drops a point within 20 mm of the previous one; a click on the
                    // run's start point therefore leaves p1 out, and the path rises straight from
                    // p0.
                    points = new List<XYZ>();
                    AddPoint(points, p0);
                    AddPoint(points, p1);
                    AddPoint(points, upP1);
                    AddPoint(points, upP2);
                    AddPoint(points, p2);
                    AddPoint(points, p3);

                    // Remove apenas pontos duplicados reais. NÃO remove pontos colineares,
                    // porque no desvio em Z eles viram p1 e p2 fundamentais para criar as 4 conexões.
                    points = RemoverSomentePontosDuplicados(points);
                }
                else
                {
                    // Lateral no espaço da vista: Direita/Esquerda seguem RightDirection da vista.
                    XYZ offsetDir = ObterDirecaoDesvio(view, originalCurve, cfg);

                    // Returning the empty list here makes Execute roll back and report that the
                    // deviation could not be created.
                    if (offsetDir == null || offsetDir.GetLength() < 0.0001)
                        return criados;

                    // Both offset points move by the same vector, so the middle leg runs parallel
                    // to the original at distance rise when offsetDir is perpendicular to the run.
                    XYZ offsetP1 = p1 + offsetDir.Normalize() * rise;
                    XYZ offsetP2 = p2 + offsetDir.Normalize() * rise;

                    points = new List<XYZ>();
                    AddPoint(points, p0);
                    AddPoint(points, p1);
                    AddPoint(points, offsetP1);
                    AddPoint(points, offsetP2);
                    AddPoint(points, p2);
                    AddPoint(points, p3);

                    // The lateral path also loses points lying in line with their neighbours; the
                    // vertical path above only drops near-duplicates.
                    points = RemoverPontosDuplicadosEColineares(points);
                }

                // Fewer than two points leaves no leg to create, so the empty list is returned.
                if (points.Count < 2)
                    return criados;

                // Preferir o nível do elemento original; cair para o nível mais próximo no ponto de origem.
                ElementId levelId = ObterLevelId(doc, infra, p0);
                // Every new segment reuses the original's type id.
                ElementId sourceTypeId = infra.GetTypeId();
                for (int i = 0; i < points.Count - 1; i++)
                {
                    XYZ a = points[i];
                    XYZ b = points[i + 1];

                    if (a == null || b == null)
                        continue;

                    // A leg shorter than 20 mm is skipped without creating anything; the following
                    // leg still starts at its own point.
                    if (a.DistanceTo(b) < MmToFeet(MIN_SEGMENT_MM))
                        continue;

                    Element el = CriarSegmentoMesmoTipo(doc, infra, sourceTypeId, levelId, a, b);

                    // One failed creation discards the list; segments already made in this loop
                    // stay in the document until Execute rolls the transaction back.
                    if (el == null)
                        return new List<Element>();

                    // Parameters are copied right after each creation, before any connection or
                    // fitting exists.
                    CopiarParametrosEditaveis(infra, el);
                    criados.Add(el);
                }
            }
            catch
            {
                // On exception the list is cleared so Execute sees an empty result and rolls back.
                criados.Clear();
            }

            return criados;
        }

        /// <summary>
        /// Creates one straight segment of the original's class between start and end. Conduit and
        /// cable tray need only type and level; pipe and duct also need a system type from
        /// ObterSystemTypeId and return null without one. Any other class, a null input or an
        /// exception returns null, which CriarDesvioManual treats as failure of the whole
        /// deviation.
        /// </summary>
        private static Element CriarSegmentoMesmoTipo(
            Document doc,
            Element original,
            ElementId typeId,
            ElementId levelId,
            XYZ start,
            XYZ end)
        {
            try
            {
                if (doc == null || original == null || start == null || end == null)
                    return null;

                // An invalid level passed in is derived again from the segment's start point.
                if (levelId == ElementId.InvalidElementId)
                    levelId = ObterLevelId(doc, original, start);

                // MEP only: nunca criar PolyLine/DirectShape como substituto. Conduit
                // usa o mesmo tipo; CableTray usa o mesmo tipo; Duct/Pipe mantêm o
                // SystemTypeId original e o TypeId original no novo segmento.
                if (original is Conduit)
                    return Conduit.Create(doc, typeId, start, end, levelId);

                if (original is CableTray)
                    return CableTray.Create(doc, typeId, start, end, levelId);

                if (original is Pipe originalPipe)
                {
                    ElementId systemTypeId = ObterSystemTypeId(originalPipe);

                    if (systemTypeId != ElementId.InvalidElementId)
                        return Pipe.Create(doc, systemTypeId, typeId, levelId, start, end);

                    return null;
                }

                if (original is Duct originalDuct)
                {
                    ElementId systemTypeId = ObterSystemTypeId(originalDuct);

                    if (systemTypeId != ElementId.InvalidElementId)
                        return Duct.Create(doc, systemTypeId, typeId, levelId, start, end);

                    return null;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Tries the piping system type parameter, then the duct system type parameter, then the
        /// type of the curve's MEP system; the first valid id wins, and each step is guarded
        /// separately so a failure in one still lets the next run. InvalidElementId when none
        /// yields a value.
        /// </summary>
        private static ElementId ObterSystemTypeId(MEPCurve curve)
        {
            try
            {
                if (curve == null) return ElementId.InvalidElementId;

                // Tipo de sistema da tubulação.
                Parameter p = curve.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);

                if (p != null && p.AsElementId() != ElementId.InvalidElementId)
                    return p.AsElementId();
            }
            catch { }

            try
            {
                Parameter p2 = curve.get_Parameter(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM);

                if (p2 != null && p2.AsElementId() != ElementId.InvalidElementId)
                    return p2.AsElementId();
            }
            catch { }

            try
            {
                MEPSystem sys = curve.MEPSystem;

                if (sys != null && sys.GetTypeId() != ElementId.InvalidElementId)
                    return sys.GetTypeId();
            }
            catch { }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Breaks every connection between e and other elements. Pairs are collected first and
        /// disconnected in a second pass, so AllRefs is not altered while it is being enumerated.
        /// Handles MEP curves and family instances with an MEP model; other elements are left
        /// untouched. A failed disconnect is ignored and the remaining pairs still run.
        /// </summary>
        private static void DesconectarElementoDaRede(Element e)
        {
            try
            {
                ConnectorSet set = null;

                if (e is MEPCurve mep && mep.ConnectorManager != null)
                    set = mep.ConnectorManager.Connectors;

                if (set == null && e is FamilyInstance fi && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                    set = fi.MEPModel.ConnectorManager.Connectors;

                if (set == null)
                    return;

                var pares = new List<Tuple<Connector, Connector>>();

                foreach (Connector c in set)
                {
                    if (c == null || c.AllRefs == null) continue;

                    foreach (Connector r in c.AllRefs)
                    {
                        try
                        {
                            if (r == null || r.Owner == null || c.Owner == null)
                                continue;

                            // References owned by e itself are skipped, compared as ints through
                            // BelravelIdInt.
                            if (BelravelIdInt(r.Owner.Id) == BelravelIdInt(c.Owner.Id))
                                continue;

                            pares.Add(new Tuple<Connector, Connector>(c, r));
                        }
                        catch { }
                    }
                }

                foreach (Tuple<Connector, Connector> par in pares)
                {
                    try { par.Item1.DisconnectFrom(par.Item2); }
                    catch { }
                }
            }
            catch { }
        }

        // Records the owner and origin of each physical connector on other elements linked to e.
        private static List<Tuple<ElementId, XYZ>> ObterVizinhosExternos(Element e)
        {
            // Only MEP curves are read; any other element yields an empty list. Logical
            // references, such as those to a system, fail the Physical flag test below and are not
            // recorded.
            var lista = new List<Tuple<ElementId, XYZ>>();

            try
            {
                MEPCurve mep = e as MEPCurve;
                if (mep == null || mep.ConnectorManager == null)
                    return lista;

                foreach (Connector c in mep.ConnectorManager.Connectors)
                {
                    if (c == null || c.AllRefs == null) continue;

                    foreach (Connector r in c.AllRefs)
                    {
                        try
                        {
                            if (r == null || r.Owner == null || r.Owner.Id == e.Id)
                                continue;

                            if ((r.ConnectorType & ConnectorType.Physical) == 0)
                                continue;

                            lista.Add(Tuple.Create(r.Owner.Id, r.Origin));
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return lista;
        }

        // Connects the chain's end segments to the recorded neighbour connectors.
        private static void ReconectarVizinhos(Document doc, List<Element> segmentos, List<Tuple<ElementId, XYZ>> vizinhos)
        {
            // For each recorded neighbour, the neighbour connector nearest the stored origin is
            // paired with whichever of the first or last segment's nearest connectors lies closer
            // to that origin. Example: a fitting that sat on the original's end point p3 is nearer
            // the last segment's end than anything on the first segment, so it joins the last
            // segment. A failure for one neighbour does not stop the others.
            if (doc == null || segmentos == null || segmentos.Count == 0 || vizinhos == null)
                return;

            foreach (Tuple<ElementId, XYZ> v in vizinhos)
            {
                try
                {
                    Connector cv = ObterConectorMaisProximo(doc.GetElement(v.Item1), v.Item2);
                    Connector cs = ObterConectorMaisProximo(segmentos[0], v.Item2);
                    Connector cl = ObterConectorMaisProximo(segmentos[segmentos.Count - 1], v.Item2);

                    // The first segment's connector is replaced by the last segment's when that
                    // one is closer, or when the first segment has none.
                    if (cs == null || (cl != null && cl.Origin.DistanceTo(v.Item2) < cs.Origin.DistanceTo(v.Item2)))
                        cs = cl;

                    if (cv == null || cs == null || cs.IsConnected)
                        continue;

                    cs.ConnectTo(cv);
                }
                catch { }
            }
        }

        // -------------------------------------------------------------------
        // Cria conexões reais entre segmentos adjacentes de um desvio.
        // Para cada par de segmentos usa o ponto compartilhado entre eles e
        // liga os conectores mais próximos com uma curva (elbow); se a curva
        // falhar, conecta os conectores diretamente.
        // -------------------------------------------------------------------
        private static void ConectarSegmentosComCurvas(Document doc, List<Element> segmentos)
        {
            // Walks consecutive pairs in list order, which CriarDesvioManual makes the path order,
            // and joins each pair at the connectors nearest their shared end point. Pairs without
            // a shared point, without connectors or already linked are skipped.
            try
            {
                if (doc == null || segmentos == null || segmentos.Count < 2)
                    return;

                for (int i = 0; i < segmentos.Count - 1; i++)
                {
                    Element a = segmentos[i];
                    Element b = segmentos[i + 1];

                    if (a == null || b == null)
                        continue;

                    XYZ pontoCompartilhado = ObterPontoCompartilhado(a, b);

                    Connector ca = ObterConectorMaisProximo(a, pontoCompartilhado);
                    Connector cb = ObterConectorMaisProximo(b, pontoCompartilhado);

                    if (ca == null || cb == null)
                        continue;

                    // Já conectados? Não refaz.
                    try
                    {
                        if (JaConectados(ca, cb))
                            continue;
                    }
                    catch { }

                    try
                    {
                        // When the elbow cannot be placed and the call throws, the two connectors
                        // are joined directly without a fitting.
                        doc.Create.NewElbowFitting(ca, cb);
                    }
                    catch
                    {
                        // Fallback: conexão direta entre os conectores.
                        try { ca.ConnectTo(cb); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // Ponto de junção entre dois elementos: ponto médio entre os extremos
        // mais próximos das curvas de cada um.
        private static XYZ ObterPontoCompartilhado(Element a, Element b)
        {
            // Compares all four end-point pairs and keeps the midpoint of the closest pair; for
            // example, ends at (5,0,0) and (5,0,0.01) give (5,0,0.005). Returns null when either
            // element has no curve location, which makes both connector lookups return null so the
            // pair is skipped.
            try
            {
                List<XYZ> pa = ObterExtremos(a);
                List<XYZ> pb = ObterExtremos(b);

                XYZ melhor = null;
                double menorDist = double.MaxValue;

                foreach (var x in pa)
                {
                    foreach (var y in pb)
                    {
                        double d = x.DistanceTo(y);

                        if (d < menorDist)
                        {
                            menorDist = d;
                            melhor = new XYZ((x.X + y.X) / 2.0, (x.Y + y.Y) / 2.0, (x.Z + y.Z) / 2.0);
                        }
                    }
                }

                return melhor;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Two end points for a curve-located element, an empty list for anything else.
        /// </summary>
        private static List<XYZ> ObterExtremos(Element e)
        {
            var pts = new List<XYZ>();

            try
            {
                LocationCurve lc = e != null ? e.Location as LocationCurve : null;

                if (lc != null && lc.Curve != null)
                {
                    pts.Add(lc.Curve.GetEndPoint(0));
                    pts.Add(lc.Curve.GetEndPoint(1));
                }
            }
            catch { }

            return pts;
        }

        /// <summary>
        /// Nearest connector of e to p by straight distance, taken from a MEP curve's or an MEP
        /// family instance's connector manager; null for other elements, a null point or an
        /// exception. Serves both the internal joints and relocating neighbour connectors.
        /// </summary>
        private static Connector ObterConectorMaisProximo(Element e, XYZ p)
        {
            try
            {
                if (e == null || p == null)
                    return null;

                ConnectorSet set = null;

                if (e is MEPCurve mep && mep.ConnectorManager != null)
                    set = mep.ConnectorManager.Connectors;

                if (set == null && e is FamilyInstance fi && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                    set = fi.MEPModel.ConnectorManager.Connectors;

                if (set == null)
                    return null;

                Connector melhor = null;
                double menorDist = double.MaxValue;

                foreach (Connector c in set)
                {
                    if (c == null) continue;

                    double d = c.Origin.DistanceTo(p);

                    if (d < menorDist)
                    {
                        menorDist = d;
                        melhor = c;
                    }
                }

                return melhor;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True when any connector referenced by a belongs to b's owner element, not necessarily to
        /// b itself.
        /// </summary>
        private static bool JaConectados(Connector a, Connector b)
        {
            try
            {
                if (a == null || b == null || a.AllRefs == null)
                    return false;

                foreach (Connector r in a.AllRefs)
                {
                    if (r != null && r.Owner != null && b.Owner != null && r.Owner.Id == b.Owner.Id)
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Copies each parameter of origem onto the same-named parameter of destino when that
        /// target exists, is writable, is not geometric or positional according to
        /// ParametroGeometricoOuPosicionamento, and has the same storage type. A null string is
        /// written as empty; an ElementId is written only when valid. A failure on one parameter is
        /// ignored so the others still copy.
        /// </summary>
        private static void CopiarParametrosEditaveis(Element origem, Element destino)
        {
            try
            {
                if (origem == null || destino == null) return;

                foreach (Parameter p in origem.Parameters)
                {
                    try
                    {
                        // Parâmetros geométricos/de posicionamento são específicos de cada trecho
                        // e não são copiados do elemento original.
                        if (p == null || p.Definition == null)
                            continue;

                        string nome = p.Definition.Name;

                        if (string.IsNullOrWhiteSpace(nome))
                            continue;

                        if (ParametroGeometricoOuPosicionamento(nome))
                            continue;

                        // LookupParameter returns the first parameter with that name on destino.
                        Parameter alvo = destino.LookupParameter(nome);

                        if (alvo == null || alvo.IsReadOnly)
                            continue;

                        if (p.StorageType != alvo.StorageType)
                            continue;

                        switch (p.StorageType)
                        {
                            case StorageType.Double:
                                alvo.Set(p.AsDouble());
                                break;

                            case StorageType.Integer:
                                alvo.Set(p.AsInteger());
                                break;

                            case StorageType.String:
                                alvo.Set(p.AsString() ?? string.Empty);
                                break;

                            case StorageType.ElementId:
                                ElementId id = p.AsElementId();

                                if (id != null && id != ElementId.InvalidElementId)
                                    alvo.Set(id);

                                break;
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        // Parâmetros geométricos/de posicionamento que devem ficar INDEPENDENTES entre o elemento
        // original e seus trechos de desvio — o desvio é, por natureza, geometricamente diferente.
        // Inclui nomes padrão do Revit (PT-BR e EN), exatos e por substring.
        private static bool ParametroGeometricoOuPosicionamento(string nome)
        {
            try
            {
                // Blank names count as geometric, so they are never copied.
                if (string.IsNullOrWhiteSpace(nome))
                    return true;

                // Comparisons use the trimmed lowercase name; "  Start Offset " becomes "start
                // offset".
                string n = nome.Trim().ToLowerInvariant();

                // Nomes exatos (fast path).
                if (n == "offset" || n == "deslocamento" ||
                    n == "start offset" || n == "end offset" ||
                    n == "middle elevation" ||
                    n == "reference level" || n == "schedule level" || n == "level" ||
                    n == "base level" || n == "top level" ||
                    n == "nível" || n == "nivel" ||
                    n == "nível de referência" || n == "nivel de referencia" ||
                    n == "nível de base" || n == "nivel de base" ||
                    n == "nível superior" || n == "nivel superior" ||
                    n == "elevação" || n == "elevacao" ||
                    n == "elevação do ponto" || n == "elevacao do ponto" ||
                    n == "elevation" || n == "elevation from level" ||
                    n == "comprimento" || n == "length")
                    return true;

                // Substrings por palavra-chave (cobre variantes de versionamento/locale).
                bool offset = n.Contains("offset") || n.Contains("deslocamento");
                // Any name containing offset/deslocamento, level/nível/nivel or
                // elevation/elevação/elevacao is excluded, such as "Top Elevation"; "length" and
                // "comprimento" are excluded only as exact names.
                bool level  = n.Contains("level") || n.Contains("nível") || n.Contains("nivel");
                bool elev   = n.Contains("elevation") || n.Contains("elevação") || n.Contains("elevacao");

                if (offset || level || elev)
                    return true;
            }
            catch
            {
                // Conservador: se não der para avaliar, trata como geométrico para nunca corromper posições.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a unit offset vector. Acima and Abaixo give world +Z and -Z. Direita and
        /// Esquerda start from the view's right direction, negated for Esquerda, and remove its
        /// component along the run, so the offset is perpendicular to the run yet points to that
        /// side of the screen; a run along Y in a plan with right = X yields X for Direita and -X
        /// for Esquerda. A null cfg or an exception gives world X.
        /// </summary>
        private static XYZ ObterDirecaoDesvio(View view, Curve eixo, DesvioManualConfig cfg)
        {
            try
            {
                if (cfg == null)
                    return XYZ.BasisX;

                // Run direction from the curve's end points; a degenerate curve keeps world X.
                XYZ eixoDir = XYZ.BasisX;

                try
                {
                    if (eixo != null)
                    {
                        XYZ p0 = eixo.GetEndPoint(0);
                        XYZ p1 = eixo.GetEndPoint(1);
                        XYZ d = p1 - p0;

                        if (d != null && d.GetLength() > 0.0001)
                            eixoDir = d.Normalize();
                    }
                }
                catch
                {
                    eixoDir = XYZ.BasisX;
                }

                if (cfg.Direcao == DesvioDirecao.Acima)
                    return XYZ.BasisZ;

                if (cfg.Direcao == DesvioDirecao.Abaixo)
                    return XYZ.BasisZ.Negate();

                // RightDirection é a direção real do eixo X na tela/visualização do Revit.
                XYZ rightDir = GetViewRightSafe(view);

                if (cfg.Direcao == DesvioDirecao.Esquerda)
                    rightDir = rightDir.Negate();

                XYZ offsetBase = ProjetarDirecaoPerpendicularAoEixo(rightDir, eixoDir);

                if (offsetBase != null && offsetBase.GetLength() > 0.0001)
                    return offsetBase.Normalize();

                // Fallback para linhas verticais em planta: o offset deve correr pelo eixo global X/Y, nunca pelo eixo Z.
                XYZ horizontalAxis = new XYZ(eixoDir.X, eixoDir.Y, 0.0);

                // Reached when the view's right direction lies along the run and the projection
                // vanished; the in-plan perpendicular (-y, x, 0) replaces it.
                if (horizontalAxis.GetLength() > 0.0001)
                {
                    horizontalAxis = horizontalAxis.Normalize();
                    XYZ perpHoriz = new XYZ(-horizontalAxis.Y, horizontalAxis.X, 0.0);

                    // The plan perpendicular is flipped when needed so that Right still means
                    // toward the view's right side, or toward the view's up side when the run
                    // lies along the view's right.
                    XYZ refDir = rightDir;
                    // Example: a run along X in a plan with right = X and up = Y gives perp
                    // (0,1,0); for Direita the reference is up, the dot is 1 and (0,1,0) stays;
                    // for Esquerda the reference is -up, the dot is -1 and the result becomes
                    // (0,-1,0).
                    if (refDir != null && Math.Abs(perpHoriz.DotProduct(refDir)) < 0.0001)
                        refDir = cfg.Direcao == DesvioDirecao.Esquerda ? GetViewUpSafe(view).Negate() : GetViewUpSafe(view);
                    if (refDir != null && perpHoriz.DotProduct(refDir) < 0.0)
                        perpHoriz = perpHoriz.Negate();

                    return perpHoriz.Normalize();
                }

                // Reached only for a run with no horizontal component whose direction the view's
                // right direction also follows.
                if (rightDir != null && rightDir.GetLength() > 0.0001)
                    return rightDir.Normalize();

                return XYZ.BasisX;
            }
            catch
            {
                return XYZ.BasisX;
            }
        }

        /// <summary>
        /// Normalised view up direction, or world Y when the view is null or its up direction is
        /// missing or zero.
        /// </summary>
        private static XYZ GetViewUpSafe(View view)
        {
            try
            {
                if (view != null && view.UpDirection != null && view.UpDirection.GetLength() > 0.0001)
                    return view.UpDirection.Normalize();
            }
            catch { }

            // BasisY é o fallback canônico em plantas, que é o caso mais comum na prática.
            return XYZ.BasisY;
        }

        /// <summary>
        /// Normalised view right direction, or world X when the view is null or its right direction
        /// is missing or zero.
        /// </summary>
        private static XYZ GetViewRightSafe(View view)
        {
            try
            {
                if (view != null && view.RightDirection != null && view.RightDirection.GetLength() > 0.0001)
                    return view.RightDirection.Normalize();
            }
            catch { }

            return XYZ.BasisX;
        }

        /// <summary>
        /// Removes the component of direcao along eixoDir (d − e·(d·e)) and normalises; direcao
        /// (1,1,0) with axis (1,0,0) gives (0,1,0). Null when direcao is zero or parallel to the
        /// axis; direcao itself, normalised, when the axis is zero.
        /// </summary>
        private static XYZ ProjetarDirecaoPerpendicularAoEixo(XYZ direcao, XYZ eixoDir)
        {
            try
            {
                if (direcao == null || direcao.GetLength() < 0.0001)
                    return null;

                if (eixoDir == null || eixoDir.GetLength() < 0.0001)
                    return direcao.Normalize();

                XYZ e = eixoDir.Normalize();
                XYZ d = direcao.Normalize();

                XYZ proj = d - e * d.DotProduct(e);

                if (proj != null && proj.GetLength() > 0.0001)
                    return proj.Normalize();
            }
            catch { }

            return null;
        }

        // -------------------------------------------------------------------
        // Pick de ponto preso ao mesmo elemento escolhido antes.
        //
        // PickPoint() direto pode capturar cliques em outros elementos (pilares,
        // paredes, linhas MEP de fundo) e gerar desvio errado. Aqui o
        // usuário só pode clicar sobre o eletroduto/duto/tubulação já selecionado.
        // Se PointOnElement falhar (raro), fallback seguro para PickPoint comum.
        // -------------------------------------------------------------------
        private static XYZ PickPointOnSelectedInfrastructure(UIDocument uidoc, ElementId infraId, string prompt)
        {
            // The filter admits only the chosen element, and PointOnElement puts the clicked point
            // on its geometry in GlobalPoint. Esc is rethrown so Execute returns Cancelled; any
            // other failure, or a reference without a point, falls through to a free PickPoint,
            // whose point Execute later projects onto the line.
            try
            {
                // Without a usable element id the free pick is used straight away; a null uidoc
                // returns null.
                if (uidoc == null || infraId == null || infraId == ElementId.InvalidElementId)
                    return uidoc != null ? uidoc.Selection.PickPoint(prompt) : null;

                Reference r = uidoc.Selection.PickObject(
                    ObjectType.PointOnElement,
                    new SameElementPointSelectionFilter(infraId),
                    prompt + "\n\nDica: clique diretamente no elemento selecionado para maior precisão.");

                if (r != null && r.GlobalPoint != null)
                    return r.GlobalPoint;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                throw;
            }
            catch
            {
                // Em ambiente com views especiais/3D/documento travado, cai para snap livre.
            }

            return uidoc.Selection.PickPoint(prompt);
        }

        /// <summary>
        /// Accepts only the element with the given id, compared through BelravelIdInt. Any
        /// reference on that element is allowed.
        /// </summary>
        private class SameElementPointSelectionFilter : ISelectionFilter
        {
            /// <summary>
            /// Id of the element chosen in the first pick; compared as an int through
            /// BelravelIdInt.
            /// </summary>
            private readonly ElementId _id;

            public SameElementPointSelectionFilter(ElementId id)
            {
                _id = id;
            }

            public bool AllowElement(Element elem)
            {
                try
                {
                    return elem != null &&
                           elem.Id != null &&
                           BelravelIdInt(elem.Id) == BelravelIdInt(_id);
                }
                catch { return false; }
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Any face, edge or point on the admitted element is accepted.
                return true;
            }
        }

        /// <summary>
        /// Curve.Project gives the closest point on the curve; a null curve, point or result, or an
        /// exception, gives null, which Execute reports as a projection failure.
        /// </summary>
        private static XYZ ProjectPointOnCurve(Curve curve, XYZ point)
        {
            try
            {
                if (curve == null || point == null)
                    return null;

                IntersectionResult ir = curve.Project(point);

                if (ir != null)
                    return ir.XYZPoint;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Normalised position of p along the segment from end 0 to end 1, clamped to [0,1]; on
        /// (0,0,0)-(10,0,0), p = (2.5,1,0) gives 0.25 and p = (-3,0,0) gives 0. A segment shorter
        /// than about 3e-5 ft (den &lt; 1e-9) or an exception gives 0.
        /// </summary>
        private static double GetCurveParameter01(Curve curve, XYZ p)
        {
            try
            {
                XYZ a = curve.GetEndPoint(0);
                XYZ b = curve.GetEndPoint(1);
                XYZ v = b - a;

                double den = v.DotProduct(v);

                if (den < 1e-9)
                    return 0.0;

                double t = (p - a).DotProduct(v) / den;

                if (t < 0.0) t = 0.0;
                if (t > 1.0) t = 1.0;

                return t;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// First parameter found by LookupParameter in the given name order; blank names are
        /// skipped, and null comes back when none match.
        /// </summary>
        private static Parameter GetParameterByNames(Element e, params string[] names)
        {
            try
            {
                if (e == null || names == null)
                    return null;

                foreach (string n in names)
                {
                    if (string.IsNullOrWhiteSpace(n))
                        continue;

                    Parameter p = e.LookupParameter(n);

                    if (p != null)
                        return p;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Level for a new segment, taken in order from the element's LevelId, its start level
        /// parameter, a reference level parameter found by name, and finally the document level
        /// whose elevation is nearest the point's Z; with levels at 0 and 12 ft and Z = 10 ft the
        /// 12 ft level wins. InvalidElementId only when every step fails or finds nothing.
        /// </summary>
        private static ElementId ObterLevelId(Document doc, Element e, XYZ ponto)
        {
            try
            {
                if (e != null && e.LevelId != ElementId.InvalidElementId)
                    return e.LevelId;
            }
            catch { }

            try
            {
                Parameter p = e != null
                    ? e.get_Parameter(BuiltInParameter.RBS_START_LEVEL_PARAM)
                    : null;

                if (p != null && p.AsElementId() != ElementId.InvalidElementId)
                    return p.AsElementId();
            }
            catch { }

            try
            {
                Parameter p = e != null
                    ? GetParameterByNames(e, "Reference Level", "Nível de referência", "Nivel de referencia")
                    : null;

                if (p != null && p.AsElementId() != ElementId.InvalidElementId)
                    return p.AsElementId();
            }
            catch { }

            try
            {
                // A null point is measured against Z = 0.
                double z = ponto != null ? ponto.Z : 0.0;

                var levelMaisProximo = new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => Math.Abs(l.Elevation - z))
                    .FirstOrDefault();

                if (levelMaisProximo != null)
                    return levelMaisProximo.Id;
            }
            catch { }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Appends p unless it lies within MIN_SEGMENT_MM of the last point; only the last point is
        /// compared, so a repeat of an earlier, non-adjacent point is kept. Null lists and points
        /// are ignored.
        /// </summary>
        private static void AddPoint(List<XYZ> pts, XYZ p)
        {
            try
            {
                if (pts == null || p == null) return;

                double minDist = MmToFeet(MIN_SEGMENT_MM);

                // Distância 3D: no desvio vertical, pontos horizontalmente coincidentes
                // mas com Z diferente precisam existir como dois pontos.
                if (pts.Count == 0 || pts.Last().DistanceTo(p) >= minDist)
                    pts.Add(p);
            }
            catch { }
        }

        // Remove APENAS pontos repetidos. Não remove pontos em reta, porque em desvios
        // verticais, laterais, rampas e derivações alguns pontos de referência precisam
        // continuar existindo para as conexões serem geradas corretamente.
        private static List<XYZ> RemoverSomentePontosDuplicados(List<XYZ> pts)
        {
            // Applies the same 20 mm rule as AddPoint into a new list and skips nulls; an
            // exception returns the input list unchanged.
            List<XYZ> resultado = new List<XYZ>();

            try
            {
                if (pts == null)
                    return resultado;

                double minDist = MmToFeet(MIN_SEGMENT_MM);

                foreach (XYZ p in pts)
                {
                    if (p == null)
                        continue;

                    if (resultado.Count == 0 || resultado.Last().DistanceTo(p) >= minDist)
                        resultado.Add(p);
                }
            }
            catch
            {
                return pts ?? new List<XYZ>();
            }

            return resultado;
        }

        /// <summary>
        /// Filters near-duplicates with AddPoint, then repeatedly removes a middle point whose
        /// adjacent legs are 5 mm or shorter or lie along one line, restarting the scan after each
        /// removal until a full pass changes nothing. Lists of fewer than three points come back as
        /// they are, and the first and last points are never removed.
        /// </summary>
        private static List<XYZ> RemoverPontosDuplicadosEColineares(List<XYZ> pts)
        {
            try
            {
                if (pts == null || pts.Count < 3)
                    return pts ?? new List<XYZ>();

                List<XYZ> resultado = new List<XYZ>();

                foreach (XYZ p in pts)
                    AddPoint(resultado, p);

                // Segmentos de até 5 mm são descartados.
                double minLen = MmToFeet(5.0);

                bool mudou = true;
                while (mudou && resultado.Count >= 3)
                {
                    mudou = false;

                    for (int i = 1; i < resultado.Count - 1; i++)
                    {
                        XYZ a = resultado[i - 1];
                        XYZ b = resultado[i];
                        XYZ c = resultado[i + 1];

                        XYZ v1 = b - a;
                        XYZ v2 = c - b;

                        if (v1.GetLength() <= minLen || v2.GetLength() <= minLen)
                        {
                            resultado.RemoveAt(i);
                            mudou = true;
                            break;
                        }

                        XYZ n1 = v1.Normalize();
                        XYZ n2 = v2.Normalize();

                        // Qualquer quebra angular válida do trecho precisa ser mantida.
                        double dot = Math.Abs(n1.DotProduct(n2));

                        // |dot| ≥ 0.999 means the legs are within about 2.6° of each other or of
                        // an exact reversal, so a point on a straight run or where the path turns
                        // back on itself is removed; (0,0,0), (5,0,0), (10,0,0) loses (5,0,0).
                        if (dot >= 0.999)
                        {
                            resultado.RemoveAt(i);
                            mudou = true;
                            break;
                        }
                    }
                }

                return resultado;
            }
            catch
            {
                return pts ?? new List<XYZ>();
            }
        }

        /// <summary>
        /// Revit internal lengths are in feet and a foot is 304.8 mm, so 100 mm is about 0.328 ft.
        /// </summary>
        private static double MmToFeet(double mm)
        {
            return mm / 304.8;
        }

        /// <summary>
        /// Admits only elements with a curve location that are conduits, cable trays, pipes or
        /// ducts, either by class or, failing that, by category.
        /// </summary>
        private class InfraSelectionFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                try
                {
                    if (elem == null || elem.Location == null)
                        return false;

                    if (!(elem.Location is LocationCurve))
                        return false;

                    if (elem is Conduit)
                        return true;

                    if (elem is CableTray)
                        return true;

                    if (elem is Pipe)
                        return true;

                    if (elem is Duct)
                        return true;

                    if (elem.Category != null)
                    {
                        // The category id as an int is cast to BuiltInCategory; a -1 from
                        // BelravelIdInt matches none of the four accepted categories.
                        BuiltInCategory bic =
                            (BuiltInCategory)BelravelIdInt(elem.Category.Id);

                        return bic == BuiltInCategory.OST_Conduit ||
                               bic == BuiltInCategory.OST_CableTray ||
                               bic == BuiltInCategory.OST_PipeCurves ||
                               bic == BuiltInCategory.OST_DuctCurves;
                    }
                }
                catch { }

                return false;
            }

            public bool AllowReference(Reference reference, XYZ position)
            {
                // Any reference on an admitted element is accepted.
                return true;
            }
        }
    }
}
