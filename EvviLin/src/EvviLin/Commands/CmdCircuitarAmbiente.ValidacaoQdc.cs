/*
 * Validates a Revit element chosen as a QDC/panel before circuits are created for it, and writes a
 * CSV diagnostic of that element to the Desktop. QdcSelecionadoValidoParaCriarCircuitos runs a
 * fixed chain of checks and returns at the first failure, with a Portuguese reason in its out
 * parameter. Its last check, QdcPossuiLigacaoEletricaDeForca, looks for a power circuit that feeds
 * the panel, using SistemaTemBaseEquipment to leave out circuits the panel itself feeds.
 * GerarDiagnosticoCsvQdcCompleto dumps parameters, connectors and related electrical systems,
 * using the parameter-name and value predicates below. InferirNumeroPolosDoSistema and
 * InferirNumeroFasesEntrada turn circuit data or text into a pole count from 1 to 3.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Returns true only when every check passes, in this order: document, selection,
        /// FamilyInstance, Electrical Equipment category, Location, MEPModel, name keywords,
        /// distribution-system parameter, then power supply. The first failing check sets motivo
        /// and returns false. Any exception is caught and becomes false, with the exception message
        /// added to motivo, so callers never see a throw from here.
        /// </summary>
        private static bool QdcSelecionadoValidoParaCriarCircuitos(Document doc, Element qdcSelecionado, out string motivo)
        {
            motivo = string.Empty;

            try
            {
                if (doc == null)
                {
                    motivo = "documento do Revit indisponível.";
                    return false;
                }

                if (qdcSelecionado == null)
                {
                    motivo = "nenhum QDC/Painel foi selecionado.";
                    return false;
                }

                // The cast result is kept because MEPModel and the supply check both need the
                // FamilyInstance view of the element.
                FamilyInstance fi = qdcSelecionado as FamilyInstance;
                if (fi == null)
                {
                    motivo = "o elemento selecionado não é uma instância de família de painel.";
                    return false;
                }

                // The category is compared as the integer from BelravelIdInt against the enum
                // value, so no ElementId comparison is needed.
                if (qdcSelecionado.Category == null || BelravelIdInt(qdcSelecionado.Category.Id) != (int)BuiltInCategory.OST_ElectricalEquipment)
                {
                    motivo = "o elemento selecionado não pertence à categoria Equipamentos elétricos.";
                    return false;
                }

                if (qdcSelecionado.Location == null)
                {
                    motivo = "o QDC/Painel não possui localização válida na planta/modelo.";
                    return false;
                }

                if (fi.MEPModel == null)
                {
                    motivo = "o QDC/Painel não possui MEPModel válido.";
                    return false;
                }

                // Element name, family/type and readable category are joined into one string, so a
                // keyword in any of the three is enough to pass the next check.
                string nomeFamiliaTipo = Normalizar(ObterNomeElemento(qdcSelecionado) + " " + ObterFamiliaTipo(qdcSelecionado) + " " + ObterCategoriaLegivel(qdcSelecionado));

                // The keywords are lowercase and matched as substrings of the normalized text; for
                // example, a type whose combined text contains "quadro" or "distribution board"
                // passes, and anything with none of the six keywords is rejected.
                if (!(nomeFamiliaTipo.Contains("qdc") || nomeFamiliaTipo.Contains("quadro") || nomeFamiliaTipo.Contains("painel") || nomeFamiliaTipo.Contains("panel") || nomeFamiliaTipo.Contains("switchboard") || nomeFamiliaTipo.Contains("distribution board")))
                {
                    motivo = "o elemento selecionado não parece ser um QDC/Painel elétrico.";
                    return false;
                }

                // Two flags tell "no distribution-system parameter exists" apart from "such a
                // parameter exists but holds no usable value", and each case has its own message
                // below.
                bool achouSistemaDistribuicao = false;
                bool temSistemaDistribuicao = false;

                foreach (Parameter p in qdcSelecionado.Parameters)
                {
                    // Each parameter is read inside its own try, so one parameter that throws is
                    // skipped and does not abort the scan.
                    try
                    {
                        if (p == null || p.Definition == null) continue;

                        string nomeParam = NormalizarNomeParametro(p.Definition.Name ?? string.Empty);

                        // This is the same keyword list that ParametroPareceSistemaDistribuicao
                        // uses; if one list changes, the other should match it.
                        if (!(nomeParam.Contains("sistema de distribuicao") || nomeParam.Contains("sistema distribuicao") || nomeParam.Contains("distribution system") || nomeParam.Contains("distribution sys") || nomeParam.Contains("sistema eletrico") || nomeParam.Contains("electrical system")))
                        {
                            continue;
                        }

                        achouSistemaDistribuicao = true;
                        string valorParam = Normalizar(ValorParametroComoTextoSimples(p));

                        // A value counts as defined unless it is blank, contains "nenhum", "none",
                        // "<" or "nao especificado", or equals "-1". The first matching parameter
                        // with such a value ends the loop.
                        if (!string.IsNullOrWhiteSpace(valorParam) && !valorParam.Contains("nenhum") && !valorParam.Contains("none") && !valorParam.Contains("<") && !valorParam.Contains("nao especificado") && !valorParam.Contains("não especificado") && !string.Equals(valorParam, "-1", StringComparison.OrdinalIgnoreCase))
                        {
                            temSistemaDistribuicao = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                // The order of these two checks matters: no matching parameter at all reports
                // "could not confirm", while matching parameters that are all empty report "not
                // defined".
                if (!achouSistemaDistribuicao)
                {
                    motivo = "não foi possível confirmar o Sistema de Distribuição/Alimentação do QDC/Painel.";
                    return false;
                }

                if (!temSistemaDistribuicao)
                {
                    motivo = "o QDC/Painel está sem Sistema de Distribuição/Alimentação definido.";
                    return false;
                }

                string motivoAlimentacao = string.Empty;
                // This runs only after every structural check has passed, because it scans all
                // electrical systems in the document and costs the most.
                if (!QdcPossuiLigacaoEletricaDeForca(fi, qdcSelecionado, out motivoAlimentacao))
                {
                    motivo = motivoAlimentacao;
                    return false;
                }

                motivo = "QDC/Painel válido.";
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from any step above, including Revit API calls, end up here as a
                // failed validation.
                motivo = "não foi possível validar o QDC/Painel: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true when some power circuit feeds this panel. The first pass scans every
        /// ElectricalSystem in the document. The fallback asks the panel's MEPModel for its
        /// systems. In both passes a circuit whose base equipment is this panel is skipped, because
        /// the panel is the source of that circuit, not the one fed by it.
        /// </summary>
        private static bool QdcPossuiLigacaoEletricaDeForca(FamilyInstance fi, Element qdcSelecionado, out string motivo)
        {
            motivo = string.Empty;

            try
            {
                if (fi == null || qdcSelecionado == null || qdcSelecionado.Document == null)
                {
                    motivo = "QDC/Painel inválido.";
                    return false;
                }

                Document doc = qdcSelecionado.Document;
                // The panel id is reduced to an int once, so it can be looked up in the integer id
                // sets returned by ObterIdsElementosDoSistema.
                int qdcIdInt = BelravelIdInt(qdcSelecionado.Id);

                // ToList materializes the collector before the loop, so the per-system calls below
                // work on a fixed list.
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList();

                foreach (ElectricalSystem sistemaAlimentador in sistemas)
                {
                    try
                    {
                        // Non-power systems are skipped first. Then systems based on this panel
                        // are skipped, which leaves only candidate feeder circuits.
                        if (!SistemaEhCircuitoDePotencia(sistemaAlimentador)) continue;
                        if (SistemaTemBaseEquipment(sistemaAlimentador, qdcSelecionado)) continue;

                        // A feeder circuit is taken as found when its element id set contains the
                        // panel. A null set is treated as no match.
                        HashSet<int> idsElementos = ObterIdsElementosDoSistema(sistemaAlimentador);
                        if (idsElementos != null && idsElementos.Contains(qdcIdInt))
                        {
                            string numeroCircuitoBase = LerParametroTexto(sistemaAlimentador, new string[] { "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number" });

                            motivo = "QDC/Painel válido.";
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }

                // Fallback para modelos em que o vínculo entre QDC e circuito de alimentação já existe no MEPModel,
                // mas a relação BaseEquipment não está preenchida por algum motivo local.
                try
                {
                    System.Collections.Generic.ICollection<ElectricalSystem> circuitosDoMepModel = null;
                    try
                    {
                        // GetElectricalSystems is looked up by reflection with no parameters. If
                        // the MEPModel type has no such method, mi is null and this fallback does
                        // nothing.
                        MethodInfo mi = fi.MEPModel.GetType().GetMethod("GetElectricalSystems", Type.EmptyTypes);
                        if (mi != null)
                            circuitosDoMepModel = mi.Invoke(fi.MEPModel, null) as System.Collections.Generic.ICollection<ElectricalSystem>;
                    }
                    catch
                    {
                        circuitosDoMepModel = null;
                    }

                    if (circuitosDoMepModel != null)
                    {
                        // The first non-null power system that is not based on this panel is
                        // accepted. Unlike the first pass, no membership test is needed, because
                        // these systems come from the panel's own MEPModel.
                        foreach (ElectricalSystem sistema in circuitosDoMepModel)
                        {
                            try
                            {
                                if (sistema == null) continue;
                                if (!SistemaEhCircuitoDePotencia(sistema)) continue;
                                if (SistemaTemBaseEquipment(sistema, qdcSelecionado)) continue;

                                motivo = "QDC/Painel válido.";
                                return true;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }

                // Reached when neither pass finds a qualifying circuit; exceptions from single
                // systems were swallowed inside the loops.
                motivo = "QDC/Painel sem Alimentação de força configurada.";
                return false;
            }
            catch (Exception ex)
            {
                motivo = "não foi possível verificar alimentação de força do QDC/Painel: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true only when a base equipment can be read and its id equals the panel id. The
        /// BaseEquipment property is tried first; if it yields a non-null Element, that comparison
        /// is final. Otherwise the BaseEquipmentId property is tried. When neither property exists,
        /// both are null, or reflection throws, the result is false, so a system with unknown base
        /// equipment is treated as not based on the panel.
        /// </summary>
        private static bool SistemaTemBaseEquipment(ElectricalSystem sistema, Element painel)
        {
            try
            {
                if (sistema == null || painel == null) return false;

                try
                {
                    // Reflection is used, so a missing property gives a null PropertyInfo instead
                    // of a compile-time dependency.
                    PropertyInfo pi = sistema.GetType().GetProperty("BaseEquipment");
                    if (pi != null)
                    {
                        Element baseEq = pi.GetValue(sistema, null) as Element;
                        if (baseEq != null)
                            return BelravelIdInt(baseEq.Id) == BelravelIdInt(painel.Id);
                    }
                }
                catch
                {
                }

                try
                {
                    PropertyInfo pi = sistema.GetType().GetProperty("BaseEquipmentId");
                    if (pi != null)
                    {
                        // InvalidElementId is excluded, so an unset id falls through to false
                        // rather than being compared.
                        ElementId baseEqId = pi.GetValue(sistema, null) as ElementId;
                        if (baseEqId != null && baseEqId != ElementId.InvalidElementId)
                            return BelravelIdInt(baseEqId) == BelravelIdInt(painel.Id);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Builds a 24-column CSV and writes it as UTF-8 to the Desktop. It returns the file path,
        /// or an empty string if anything outside the inner catches throws, so callers must check
        /// for an empty result. Rows are, in order: header, validation reason, general checks, one
        /// row per parameter, a parameter summary, one row per connector, then the electrical
        /// systems tied to the panel.
        /// </summary>
        private static string GerarDiagnosticoCsvQdcCompleto(Document doc, Element qdcSelecionado, string motivoValidacao)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                // Every later EscreverLinhaCsv call passes exactly 24 values in this column order.
                // Values are positional, so adding a column means padding every call.
                EscreverLinhaCsv(sb,
                    "Secao",
                    "Item",
                    "ElementId",
                    "Nome_Elemento",
                    "Categoria",
                    "Familia_Tipo",
                    "Parametro_Nome",
                    "Parametro_Normalizado",
                    "StorageType",
                    "ReadOnly",
                    "HasValue",
                    "AsString",
                    "AsValueString",
                    "AsInteger",
                    "AsDouble",
                    "AsElementId_Int",
                    "AsElementId_Nome",
                    "Valor_Simples",
                    "Candidato_Distribuicao",
                    "Candidato_Alimentacao",
                    "Candidato_Alimentacao_Conector",
                    "Valor_Util_Distribuicao",
                    "Valor_Util_Alimentacao",
                    "Observacao");

                // The id uses InvariantCulture, so the digits have no group separators in any
                // locale.
                string qdcId = qdcSelecionado == null ? string.Empty : BelravelIdInt(qdcSelecionado.Id).ToString(CultureInfo.InvariantCulture);
                string qdcNome = qdcSelecionado != null ? ObterNomeElemento(qdcSelecionado) : string.Empty;
                string qdcCategoria = qdcSelecionado != null ? ObterCategoriaLegivel(qdcSelecionado) : string.Empty;
                string qdcFamilia = qdcSelecionado != null ? ObterFamiliaTipo(qdcSelecionado) : string.Empty;

                // This row fills the six identity columns, 17 empties, and puts the validation
                // reason in Observacao, the 24th column.
                EscreverLinhaCsv(sb,
                    "RESUMO",
                    "Motivo validacao",
                    qdcId,
                    qdcNome,
                    qdcCategoria,
                    qdcFamilia,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    motivoValidacao == null ? string.Empty : motivoValidacao);

                // With no element there is nothing more to dump, so a file holding only the header
                // and the reason row is written and returned.
                if (qdcSelecionado == null)
                {
                    // The name carries a second-resolution timestamp; WriteAllText replaces an
                    // existing file, so two runs in the same second share one file.
                    string caminhoSemQdc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "BELRAVEL_Diagnostico_QDC_Alimentacao_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                    File.WriteAllText(caminhoSemQdc, sb.ToString(), Encoding.UTF8);
                    return caminhoSemQdc;
                }

                // fi may be null for non-family elements; every later use of fi checks for null
                // first.
                FamilyInstance fi = qdcSelecionado as FamilyInstance;

                EscreverLinhaCsv(sb,
                    "RESUMO",
                    "Checks gerais",
                    qdcId,
                    qdcNome,
                    qdcCategoria,
                    qdcFamilia,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    "Location=" + (qdcSelecionado.Location != null ? "OK" : "NULL") + " | FamilyInstance=" + (fi != null ? "sim" : "não") + " | MEPModel=" + (fi != null && fi.MEPModel != null ? "OK" : "NULL"));

                // These flags track, across all parameters, whether each kind of candidate exists
                // and whether any of them holds a usable value, for the summary row written after
                // the loop.
                bool achouDistribuicao = false;
                bool valorDistribuicao = false;
                bool achouAlimentacao = false;
                bool valorAlimentacao = false;
                bool achouAlimentacaoConector = false;
                bool valorAlimentacaoConector = false;

                foreach (Parameter p in qdcSelecionado.Parameters)
                {
                    try
                    {
                        // A null parameter or definition yields an empty name, so the predicates
                        // below return false and the row is still written.
                        string nomeOriginal = p == null || p.Definition == null ? string.Empty : (p.Definition.Name ?? string.Empty);
                        string nomeNormalizado = NormalizarNomeParametro(nomeOriginal);

                        bool candidatoDistribuicao = ParametroPareceSistemaDistribuicao(nomeOriginal);
                        bool candidatoAlimentacao = ParametroPareceAlimentacao(nomeOriginal);
                        bool candidatoAlimentacaoConector = ParametroPareceAlimentacaoConector(nomeOriginal);
                        bool valorUtilDistribuicao = candidatoDistribuicao && ParametroPossuiValorUtilDeTextoOuId(p);
                        // One usability test covers both supply kinds; the two flags below then
                        // credit it only to the kind the parameter's name matched.
                        bool valorUtilAlimentacao = (candidatoAlimentacao || candidatoAlimentacaoConector) && ParametroPossuiValorUtilDeAlimentacao(p);

                        if (candidatoDistribuicao) achouDistribuicao = true;
                        if (valorUtilDistribuicao) valorDistribuicao = true;
                        if (candidatoAlimentacao) achouAlimentacao = true;
                        if (valorUtilAlimentacao && candidatoAlimentacao) valorAlimentacao = true;
                        if (candidatoAlimentacaoConector) achouAlimentacaoConector = true;
                        if (valorUtilAlimentacao && candidatoAlimentacaoConector) valorAlimentacaoConector = true;

                        string asString = string.Empty;
                        string asValueString = string.Empty;
                        string asInteger = string.Empty;
                        string asDouble = string.Empty;
                        string asElementIdInt = string.Empty;
                        string asElementIdNome = string.Empty;

                        // Each accessor has its own try, so one that throws leaves only its column
                        // empty and the rest are still filled.
                        try { asString = p.AsString() ?? string.Empty; } catch { }
                        try { asValueString = p.AsValueString() ?? string.Empty; } catch { }
                        try { if (p.StorageType == StorageType.Integer) asInteger = p.AsInteger().ToString(CultureInfo.InvariantCulture); } catch { }
                        try { if (p.StorageType == StorageType.Double) asDouble = p.AsDouble().ToString(CultureInfo.InvariantCulture); } catch { }
                        try
                        {
                            // For ElementId parameters, the referenced element is looked up so its
                            // name can be shown next to the integer id; an invalid id is not
                            // looked up.
                            if (p.StorageType == StorageType.ElementId)
                            {
                                ElementId id = p.AsElementId();
                                asElementIdInt = id == null ? string.Empty : BelravelIdInt(id).ToString(CultureInfo.InvariantCulture);
                                Element el = null;
                                try { el = doc != null && id != null && id != ElementId.InvalidElementId ? doc.GetElement(id) : null; } catch { el = null; }
                                asElementIdNome = el != null ? ObterNomeElemento(el) : string.Empty;
                            }
                        }
                        catch
                        {
                        }

                        // Both Item and Parametro_Nome carry the original name; Valor_Simples
                        // shows the same fallback text the validation logic uses.
                        EscreverLinhaCsv(sb,
                            "PARAMETRO_QDC",
                            nomeOriginal,
                            qdcId,
                            qdcNome,
                            qdcCategoria,
                            qdcFamilia,
                            nomeOriginal,
                            nomeNormalizado,
                            p == null ? string.Empty : p.StorageType.ToString(),
                            p == null ? string.Empty : p.IsReadOnly.ToString(),
                            p == null ? string.Empty : p.HasValue.ToString(),
                            asString,
                            asValueString,
                            asInteger,
                            asDouble,
                            asElementIdInt,
                            asElementIdNome,
                            ValorParametroComoTextoSimples(p),
                            candidatoDistribuicao.ToString(),
                            candidatoAlimentacao.ToString(),
                            candidatoAlimentacaoConector.ToString(),
                            valorUtilDistribuicao.ToString(),
                            valorUtilAlimentacao.ToString(),
                            string.Empty);
                    }
                    catch (Exception exParam)
                    {
                        // A parameter that throws outside the guarded accessors still gets a row,
                        // with the exception message in Observacao.
                        EscreverLinhaCsv(sb,
                            "PARAMETRO_QDC_ERRO",
                            "Erro",
                            qdcId,
                            qdcNome,
                            qdcCategoria,
                            qdcFamilia,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            string.Empty,
                            exParam.Message);
                    }
                }

                // The two usable-value results go in the Valor_Util_Distribuicao and
                // Valor_Util_Alimentacao columns; the supply column is true when either plain or
                // connector supply has a usable value.
                EscreverLinhaCsv(sb,
                    "RESUMO",
                    "Resultado parametros",
                    qdcId,
                    qdcNome,
                    qdcCategoria,
                    qdcFamilia,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    valorDistribuicao.ToString(),
                    (valorAlimentacao || valorAlimentacaoConector).ToString(),
                    "AchouDistribuicao=" + achouDistribuicao + " | DistribuicaoOk=" + valorDistribuicao +
                    " | AchouAlimentacao=" + achouAlimentacao + " | AlimentacaoOk=" + valorAlimentacao +
                    " | AchouAlimConector=" + achouAlimentacaoConector + " | AlimConectorOk=" + valorAlimentacaoConector);

                try
                {
                    // Connectors are listed only when the FamilyInstance, its MEPModel and its
                    // ConnectorManager all exist.
                    if (fi != null && fi.MEPModel != null && fi.MEPModel.ConnectorManager != null)
                    {
                        ConnectorSet conds = fi.MEPModel.ConnectorManager.Connectors;
                        int indice = 0;

                        foreach (Connector c in conds)
                        {
                            // The 1-based counter goes up before the try, so an error row still
                            // carries the number of the connector that failed.
                            indice++;
                            try
                            {
                                string mepSystemNome = string.Empty;
                                string mepSystemTipo = string.Empty;

                                try
                                {
                                    // A connector may have no system; name and type then stay
                                    // empty rather than failing the row.
                                    if (c.MEPSystem != null)
                                    {
                                        mepSystemNome = c.MEPSystem.Name ?? string.Empty;
                                        mepSystemTipo = c.MEPSystem.GetType().Name;
                                    }
                                }
                                catch
                                {
                                }

                                EscreverLinhaCsv(sb,
                                    "CONECTOR",
                                    "Conector " + indice.ToString(CultureInfo.InvariantCulture),
                                    qdcId,
                                    qdcNome,
                                    qdcCategoria,
                                    qdcFamilia,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    "Domain=" + c.Domain
                                    + " | ConnectorType=" + c.ConnectorType
                                    + " | IsConnected=" + c.IsConnected
                                    + " | MEPSystem=" + mepSystemNome
                                    + " | MEPSystemType=" + mepSystemTipo);
                            }
                            catch (Exception ex)
                            {
                                // A connector whose properties throw still produces a
                                // CONECTOR_ERRO row with its number.
                                EscreverLinhaCsv(sb,
                                    "CONECTOR_ERRO",
                                    "Conector " + indice.ToString(CultureInfo.InvariantCulture),
                                    qdcId,
                                    qdcNome,
                                    qdcCategoria,
                                    qdcFamilia,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    string.Empty,
                                    ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure while getting the connector set itself gives one error row for all
                    // connectors.
                    EscreverLinhaCsv(sb,
                        "CONECTOR_ERRO",
                        "Conectores",
                        qdcId,
                        qdcNome,
                        qdcCategoria,
                        qdcFamilia,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        string.Empty,
                        ex.Message);
                }

                try
                {
                    // Every ElectricalSystem in the document is scanned again; each one is tested
                    // for a link to this panel independently.
                    foreach (ElectricalSystem sistema in new FilteredElementCollector(doc)
                        .OfClass(typeof(ElectricalSystem))
                        .Cast<ElectricalSystem>()
                        .Where(s => s != null)
                        .ToList())
                    {
                        try
                        {
                            bool relacionadoPorEquipment = false;
                            string painelParam = string.Empty;

                            // Each lookup has its own try, so a failure in one leaves its default
                            // (empty text or false) and the filter below still runs.
                            try { painelParam = LerParametroTexto(sistema, new string[] { "Painel", "Panel", "Panel Name", "QDC", "Quadro", "Source Panel" }); } catch { }
                            try { relacionadoPorEquipment = SistemaPertenceAoPainel(sistema, fi, qdcNome); } catch { relacionadoPorEquipment = false; }

                            // A system is kept when SistemaPertenceAoPainel says so, or when its
                            // panel parameter text equals the panel name after Normalizar on both
                            // sides, ignoring case.
                            if (!relacionadoPorEquipment && !string.Equals(Normalizar(painelParam), Normalizar(qdcNome), StringComparison.OrdinalIgnoreCase))
                                continue;

                            // For system rows the identity columns describe the system, not the
                            // panel: its id, its name, the literal "ElectricalSystem" as category
                            // and its runtime type name as family/type.
                            EscreverLinhaCsv(sb,
                                "SISTEMA_ELETRICO_DO_QDC",
                                sistema.Name ?? string.Empty,
                                BelravelIdInt(sistema.Id).ToString(CultureInfo.InvariantCulture),
                                sistema.Name ?? string.Empty,
                                "ElectricalSystem",
                                sistema.GetType().Name,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                string.Empty,
                                "SystemType=" + sistema.SystemType.ToString()
                                + " | PainelParam=" + painelParam
                                + " | Circuito=" + LerParametroTexto(sistema, new string[] { "Número do Circuito", "Numero do Circuito", "Circuit Number", "Circuito", "Circuit" }));
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }

                // Same Desktop folder and naming pattern as the early return above.
                string caminho = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "BELRAVEL_Diagnostico_QDC_Alimentacao_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
                File.WriteAllText(caminho, sb.ToString(), Encoding.UTF8);

                return caminho;
            }
            catch
            {
                // Any failure, including a failed write, gives an empty path instead of an
                // exception.
                return string.Empty;
            }
        }

        /// <summary>
        /// Matches the normalized name by substring against the same keyword list that the
        /// validation loop uses; an exception gives false.
        /// </summary>
        private static bool ParametroPareceSistemaDistribuicao(string nomeParametro)
        {
            try
            {
                string nome = NormalizarNomeParametro(nomeParametro ?? string.Empty);
                return
                    nome.Contains("sistema de distribuicao") ||
                    nome.Contains("sistema distribuicao") ||
                    nome.Contains("distribution system") ||
                    nome.Contains("distribution sys") ||
                    nome.Contains("sistema eletrico") ||
                    nome.Contains("electrical system");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the bare name "alimentacao" is an exact match; the other keywords are substrings.
        /// So a name normalized to "alimentacao atraves de conector eletrico" is not a plain supply
        /// parameter here and is picked up by ParametroPareceAlimentacaoConector instead.
        /// </summary>
        private static bool ParametroPareceAlimentacao(string nomeParametro)
        {
            try
            {
                string nome = NormalizarNomeParametro(nomeParametro ?? string.Empty);

                // O nome exato "Alimentação" aparece em alguns QDCs como parâmetro de vínculo/alimentação.
                return nome == "alimentacao" ||
                       nome.Contains("alimentado de") ||
                       nome.Contains("alimentado por") ||
                       nome.Contains("fed from") ||
                       nome.Contains("supply from") ||
                       nome.Contains("source panel") ||
                       nome.Contains("painel de origem") ||
                       nome.Contains("quadro de origem") ||
                       nome.Contains("painel alimentador") ||
                       nome.Contains("quadro alimentador");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Recognizes names for a supply through an electrical connector, in Portuguese and English
        /// phrasings, by substring on the normalized name.
        /// </summary>
        private static bool ParametroPareceAlimentacaoConector(string nomeParametro)
        {
            try
            {
                string nome = NormalizarNomeParametro(nomeParametro ?? string.Empty);

                return nome.Contains("alimentacao atraves de conector eletrico") ||
                       nome.Contains("alimentacao por conector eletrico") ||
                       nome.Contains("conector eletrico de alimentacao") ||
                       nome.Contains("electrical connector feed") ||
                       nome.Contains("feed through electrical connector") ||
                       nome.Contains("supply through electrical connector") ||
                       nome.Contains("electrical connector supply");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Usable means a simple text value that is not blank or a placeholder, or failing that, an
        /// ElementId with a positive integer value. A parameter with HasValue false is never
        /// usable.
        /// </summary>
        private static bool ParametroPossuiValorUtilDeTextoOuId(Parameter p)
        {
            try
            {
                if (p == null || !p.HasValue) return false;

                string texto = Normalizar(ValorParametroComoTextoSimples(p));
                // These are the same placeholder rules as in the validation loop; for example, a
                // text of "-1" is rejected here and then gets only the ElementId test.
                if (!string.IsNullOrWhiteSpace(texto) &&
                    !texto.Contains("nenhum") &&
                    !texto.Contains("none") &&
                    !texto.Contains("<") &&
                    !texto.Contains("nao especificado") &&
                    !texto.Contains("não especificado") &&
                    !string.Equals(texto, "-1", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // Reached when the text was rejected; only a valid id with a positive integer
                // value still counts.
                if (p.StorageType == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    return id != null && id != ElementId.InvalidElementId && BelravelIdInt(id) > 0;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Supply usability depends on storage type. Integers count when non-negative, so 0 passes
        /// and -1 fails. ElementIds count when valid and not negative. Doubles count when not zero
        /// within 1e-7. Strings count unless they match a placeholder or a zero-current/zero-power
        /// pattern.
        /// </summary>
        private static bool ParametroPossuiValorUtilDeAlimentacao(Parameter p)
        {
            try
            {
                if (p == null) return false;

                // No parâmetro "Alimentação" o QDC pode ficar com valor inteiro 0,
                // que não deve ser tratado como -1/None nem bloqueado automaticamente.
                if (!p.HasValue) return false;

                // Example: an integer 0 returns true and -1 returns false; this is the case the
                // comment above describes.
                if (p.StorageType == StorageType.Integer)
                {
                    int id = p.AsInteger();
                    return id >= 0;
                }

                // InvalidElementId and any id whose integer is negative are rejected; any other
                // id, including 0, is accepted.
                if (p.StorageType == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    if (id == null || id == ElementId.InvalidElementId) return false;
                    if (BelravelIdInt(id) < 0) return false;
                    return true;
                }

                // The 1e-7 tolerance makes an exact or near zero reading count as unset.
                if (p.StorageType == StorageType.Double)
                    return Math.Abs(p.AsDouble()) > 0.0000001;

                if (p.StorageType == StorageType.String)
                {
                    string textoString = p.AsString();
                    // When AsString is blank, the display text from AsValueString is used instead.
                    if (string.IsNullOrWhiteSpace(textoString))
                        textoString = p.AsValueString();

                    string semAcentoString = Normalizar(textoString);
                    // Besides the placeholders, any text containing "-1", "0 va", "0,00 a" or "0
                    // a" is rejected, as are the "nao especificado" forms.
                    if (string.IsNullOrWhiteSpace(semAcentoString) ||
                        semAcentoString.Contains("nenhum") ||
                        semAcentoString.Contains("none") ||
                        semAcentoString.Contains("<") ||
                        semAcentoString.Contains("-1") ||
                        semAcentoString.Contains("0 va") ||
                        semAcentoString.Contains("0,00 a") ||
                        semAcentoString.Contains("0 a") ||
                        semAcentoString.Contains("nao especificado") ||
                        semAcentoString.Contains("não especificado"))
                        return false;

                    return true;
                }

                // Other storage types are judged only by their display text, with the same
                // rejections except the "nao especificado" forms.
                string texto = p.AsValueString();
                if (string.IsNullOrWhiteSpace(texto)) return false;

                string semAcento = Normalizar(texto);
                return !string.IsNullOrWhiteSpace(semAcento) && !semAcento.Contains("nenhum") && !semAcento.Contains("none") && !semAcento.Contains("<") && !semAcento.Contains("-1") && !semAcento.Contains("0 va") && !semAcento.Contains("0,00 a") && !semAcento.Contains("0 a");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first non-blank of AsString and AsValueString. Failing both, it returns the
        /// raw Integer, Double or ElementId value formatted with InvariantCulture. It returns an
        /// empty string for a null parameter, another storage type, or any exception.
        /// </summary>
        private static string ValorParametroComoTextoSimples(Parameter p)
        {
            try
            {
                if (p == null) return string.Empty;

                string texto = string.Empty;

                try { texto = p.AsString(); }
                catch { texto = string.Empty; }

                // Whitespace-only text counts as blank and falls through to the next source.
                if (!string.IsNullOrWhiteSpace(texto)) return texto;

                string valor = string.Empty;

                try { valor = p.AsValueString(); }
                catch { valor = string.Empty; }

                if (!string.IsNullOrWhiteSpace(valor)) return valor;

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);

                // InvariantCulture gives a period as the decimal mark; for example, 0.5 becomes
                // "0.5" even on a Portuguese system.
                if (p.StorageType == StorageType.Double)
                    return p.AsDouble().ToString(CultureInfo.InvariantCulture);

                if (p.StorageType == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    return id == null ? string.Empty : BelravelIdInt(id).ToString(CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Uses the count of numbers in the circuit number first, then a poles/phases parameter of
        /// the system. Only results from 1 to 3 are accepted; anything else, or an exception, gives
        /// 1.
        /// </summary>
        private static int InferirNumeroPolosDoSistema(ElectricalSystem sistema, string numeroCircuito)
        {
            try
            {
                // More than one number means one pole per number, capped at 3; for example, 2
                // numbers give 2 and 4 numbers give 3. A single number or none falls through to
                // the parameter lookup.
                List<int> numerosCircuito = ExtrairNumerosCircuito(numeroCircuito);
                if (numerosCircuito.Count > 1)
                    return Math.Min(3, numerosCircuito.Count);

                // The names are tried through LerParametroNumeroOuTexto in Portuguese and English,
                // covering both the poles and phases wording.
                double valor = LerParametroNumeroOuTexto(sistema, new string[]
                {
                    "Número de Polos", "Numero de Polos", "Nº de Polos", "N° de Polos",
                    "Número de Fases", "Numero de Fases", "Nº de Fases", "N° de Fases",
                    "Number of Poles", "Number of Phases", "Poles", "Phases"
                });

                // Math.Round uses banker's rounding by default; for example, 2.6 gives 3, 2.5
                // gives 2, and 0.4 gives 0, which is out of range and ends at 1.
                int polos = (int)Math.Round(valor);
                if (polos >= 1 && polos <= 3) return polos;
            }
            catch
            {
            }

            return 1;
        }

        /// <summary>
        /// Maps a phase description to 1, 2 or 3. A number from 1 to 3 is used directly. Otherwise
        /// substring tests run from three phases down to one, and text matching nothing gives 1.
        /// </summary>
        private static int InferirNumeroFasesEntrada(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return 1;

                string t = Normalizar(texto);
                double numero;
                // A parse that gives a value outside 1 to 3 does not return here; for example, "4"
                // fails the range and then matches no substring, so the result is 1.
                if (TryParseDoubleBr(t, out numero))
                {
                    int polosNumero = (int)Math.Round(numero);
                    if (polosNumero >= 1 && polosNumero <= 3) return polosNumero;
                }

                // Three-phase markers are tested before two-phase ones because "abc" also contains
                // "ab" and "bc"; checking the other way round would give 2 for "abc".
                if (t.Contains("abc") || t.Contains("a,b,c") || t.Contains("a b c") || t.Contains("3") || t.Contains("tri")) return 3;
                if (t.Contains("ab") || t.Contains("bc") || t.Contains("ca") || t.Contains("a,b") || t.Contains("b,c") || t.Contains("c,a") || t.Contains("2") || t.Contains("bi")) return 2;
                // The single letters "a", "b" and "c" match almost any word, so this step returns
                // 1 for most remaining text.
                if (t.Contains("a") || t.Contains("b") || t.Contains("c") || t.Contains("mono") || t.Contains("1")) return 1;
            }
            catch
            {
            }

            // Also reached by the catch, so the default for anything unparseable is one phase.
            return 1;
        }
    }
}
