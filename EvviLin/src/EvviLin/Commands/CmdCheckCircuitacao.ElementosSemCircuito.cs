/*
 * Checks the electrical fixtures and devices of a Revit document for two things: whether they
 * belong to a circuit, and whether they carry a usable power value. It can also export both checks
 * to a debug CSV. VerificarElementosSemCircuito first builds a set of element ids taken from the
 * Elements of every electrical system that IsCircuitoVazioOuReserva does not exclude. It then
 * tests each element, or each nested module found by walking GetSubComponentIds, against that set,
 * the MEP model routes and circuit parameters, and appends alerts to resultado. The power checks
 * look at the instance and then its type, first by fixed parameter names and then by a name
 * pattern. Each method catches its own exceptions and returns false, an empty string, or a marker
 * text instead of throwing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace EvviLin.Commands
{
    /// <summary>
    /// Verifica problemas de circuitação no modelo aberto:
    /// elementos sem circuito e elementos sem potência.
    ///
    /// A verificação de elementos sem circuito considera:
    ///   1) associação real MEP/Electrical do Revit;
    ///   2) elementos internos/aninhados da Família quando a luminária contém módulos de tomada/comando;
    ///   3) parâmetros textuais de circuito, mas somente quando preenchidos com conteúdo útil.
    /// </summary>
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Returns true as soon as any parameter on the element itself has a power-like name,
        /// whatever its value. The type is not consulted, and a parameter that throws while being
        /// read is skipped, not treated as a failure.
        /// </summary>
        private static bool ElementoTemParametroDePotenciaNaInstancia(Element e)
        {
            try
            {
                if (e == null)
                    return false;

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string nome = p.Definition.Name ?? string.Empty;

                        if (NomeParametroParecePotenciaDispositivo(nome))
                            return true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Matches on the normalized name, so the result depends on what NormalizarTextoCheck
        /// produces. A null or blank name returns false.
        /// </summary>
        private static bool NomeParametroParecePotenciaDispositivo(string nomeParametro)
        {
            try
            {
                string n = NormalizarTextoCheck(nomeParametro ?? string.Empty);

                if (string.IsNullOrWhiteSpace(n))
                    return false;

                if (n.Contains("potencia") ||
                    n.Contains("power") ||
                    n.Contains("watt") ||
                    n.Contains("watts") ||
                    n.Contains("apparent load") ||
                    n.Contains("carga aparente") ||
                    n.Contains("carga eletrica") ||
                    n.Contains("electrical load"))
                    return true;

                // "va" counts only as the whole name, as a "_va" or " va" suffix, or as a spaced
                // word. A normalized name such as "carga va" matches, while one like "valvula"
                // does not.
                if (n == "va" || n.EndsWith("_va") || n.EndsWith(" va") || n.Contains(" va "))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The instance is checked first and its type second, so a power value kept only on the
        /// family type still counts. Either source with a valid value is enough.
        /// </summary>
        private static bool ElementoPossuiPotenciaEletricaValida(Element e)
        {
            try
            {
                if (ElementoPossuiPotenciaEletricaValidaNoElemento(e))
                    return true;

                // Muitas variáveis de Potência/Tomada ficam no FamilySymbol/Type.
                try
                {
                    if (e != null && e.Document != null)
                    {
                        // If the type lookup yields null, the inner check returns false for it,
                        // and the method ends with false.
                        Element tipo = e.Document.GetElement(e.GetTypeId());
                        if (ElementoPossuiPotenciaEletricaValidaNoElemento(tipo))
                            return true;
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
        /// Makes two passes and returns on the first parameter with a valid value. The first pass
        /// looks up a fixed list of names. The second pass scans every parameter whose name passes
        /// the power-name pattern.
        /// </summary>
        private static bool ElementoPossuiPotenciaEletricaValidaNoElemento(Element e)
        {
            try
            {
                if (e == null)
                    return false;

                // "Load" and "Carga" on their own do not pass
                // NomeParametroParecePotenciaDispositivo, so this list is the only route by which
                // parameters with exactly those names are considered.
                string[] nomesPotencia = new string[]
                {
                    "Apparent Load",
                    "Carga Aparente",
                    "Potência Aparente",
                    "Potencia Aparente",
                    "Load",
                    "Carga",
                    "Power",
                    "Tomada 1_Potência",
                    "Tomada 1_Potencia",
                    "Tomada 2_Potência",
                    "Tomada 2_Potencia",
                    "Potência",
                    "Potencia",
                    "Wattage",
                    "Watts",
                    "VA",
                    "V8_Potencia",
                    "V8_Potência",
                    "V8_Potencia_VA",
                    "BELRAVEL_Potencia",
                    "BELRAVEL_Potência"
                };

                foreach (string nome in nomesPotencia)
                {
                    try
                    {
                        Parameter p = e.LookupParameter(nome);
                        if (ParametroPotenciaPossuiValorValido(p))
                            return true;
                    }
                    catch
                    {
                    }
                }

                // LookupParameter returns one parameter per name, so this scan also reaches
                // power-like parameters that the fixed list misses or that share a name with one
                // already tried.
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string nome = p.Definition.Name ?? string.Empty;

                        if (!NomeParametroParecePotenciaDispositivo(nome))
                            continue;

                        if (ParametroPotenciaPossuiValorValido(p))
                            return true;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// A parameter that exists but holds zero is not enough. A Double must exceed 0.000001 in
        /// magnitude in its stored units, and an Integer must be non-zero. For example, a Double of
        /// 0.0 returns false even though the parameter is present.
        /// </summary>
        private static bool ParametroPotenciaPossuiValorValido(Parameter p)
        {
            try
            {
                if (p == null)
                    return false;

                // Se a potência foi escrita como número, não basta existir o parâmetro vazio.
                if (p.StorageType == StorageType.Double)
                    return Math.Abs(p.AsDouble()) > 0.000001;

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger() != 0;

                // String parameters use their raw text. ElementId and any other storage types use
                // the displayed value string before the text rule is applied.
                string texto = p.StorageType == StorageType.String
                    ? p.AsString()
                    : p.AsValueString();

                return TextoPotenciaPossuiValorValido(texto);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Text is rejected when it is blank, an exact zero or dash form, or contains a placeholder
        /// word. Otherwise only the first number extracted from the text decides the result. "0 W"
        /// becomes "0 w" and is rejected before any extraction, but "0.0 W" is not in the literal
        /// list and goes on to extraction.
        /// </summary>
        private static bool TextoPotenciaPossuiValorValido(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor))
                    return false;

                string limpo = valor.Trim().ToLowerInvariant();

                if (limpo == "-" || limpo == "0" || limpo == "0w" || limpo == "0 w" || limpo == "0va" || limpo == "0 va")
                    return false;

                // These are substring tests on the lowercased text, so any value that contains
                // "none" or "nenhum" anywhere is treated as empty.
                if (limpo.Contains("<não nomeado>") || limpo.Contains("<unnamed>") ||
                    limpo.Contains("none") || limpo.Contains("nenhum") ||
                    limpo.Contains("não definido") || limpo.Contains("nao definido"))
                    return false;

                double numero = ExtrairPrimeiroNumero(limpo);
                if (numero > 0.000001)
                    return true;
            }
            catch
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Writes a semicolon-separated diagnostic file with one row per electrical fixture and
        /// device. Each row shows every circuit-detection route side by side, so their answers can
        /// be compared. It returns the file path, or an empty string if the document is null or
        /// anything in the export throws.
        /// </summary>
        private static string ExportarDebugTomadasECircuitos(Document doc)
        {
            try
            {
                if (doc == null)
                    return string.Empty;

                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Falls back to My Documents when the desktop path is blank or does not exist.
                if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
                    desktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                // The timestamp has one-second resolution, so two exports within the same second
                // target the same file name, and the later write replaces the earlier one.
                string caminho = Path.Combine(desktop, "BELRAVEL_Debug_Tomadas_Circuitos_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");

                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList();

                // Maps an element id to one description per circuit that lists it. An element
                // listed by two circuits gets two entries, which are later joined with " | ".
                Dictionary<int, List<string>> circuitosPorElemento = new Dictionary<int, List<string>>();

                foreach (ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        string descricao = BelravelDebugDescricaoCircuito(sistema);

                        ElementSet elementos = sistema.Elements;
                        if (elementos == null)
                            continue;

                        foreach (Element e in elementos)
                        {
                            if (e == null)
                                continue;

                            // Elements whose id converts to zero or less are skipped, so they
                            // never appear in the map and their row shows NAO in
                            // EstaEmSistemaElements.
                            int id = BelravelIdInt(e.Id);
                            if (id <= 0)
                                continue;

                            if (!circuitosPorElemento.ContainsKey(id))
                                circuitosPorElemento[id] = new List<string>();

                            circuitosPorElemento[id].Add(descricao);
                        }
                    }
                    catch
                    {
                    }
                }

                List<Element> outletsFase2 = ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures);
                List<Element> devicesFase2 = ColetarElementos(doc, BuiltInCategory.OST_ElectricalDevices);

                StringBuilder sb = new StringBuilder();
                // The header has 13 columns. The concatenation below must emit fields in exactly
                // this order, or the columns shift.
                sb.AppendLine("Categoria;Id;NomeElemento;Familia;Tipo;EstaEmSistemaElements;SistemasViaElements;MEP_GetElectricalSystems;MEP_GetAssignedElectricalSystems;MEP_PropElectricalSystems;Conectores;ParametroForte;ParametrosCircuitoPainelCarga");

                foreach (Element e in outletsFase2.Concat(devicesFase2))
                {
                    try
                    {
                        if (e == null)
                            continue;

                        int id = BelravelIdInt(e.Id);
                        string categoria = e.Category != null ? e.Category.Name : string.Empty;
                        string familia = string.Empty;
                        string tipo = string.Empty;

                        FamilyInstance fi = e as FamilyInstance;
                        if (fi != null)
                        {
                            // Family and type names are read in separate guards, so a failure
                            // leaves only that column empty.
                            try { familia = fi.Symbol != null && fi.Symbol.Family != null ? fi.Symbol.Family.Name : string.Empty; } catch { }
                            try { tipo = fi.Symbol != null ? fi.Symbol.Name : string.Empty; } catch { }
                        }

                        // Stays empty when the element is absent from the map. The column then
                        // reads NAO and the following field is blank.
                        List<string> viaElements = new List<string>();
                        if (id > 0 && circuitosPorElemento.ContainsKey(id))
                            viaElements = circuitosPorElemento[id];

                        string viaMepGet = BelravelDebugSistemasMep(e, "GetElectricalSystems");
                        string viaMepAssigned = BelravelDebugSistemasMep(e, "GetAssignedElectricalSystems");
                        string viaMepProp = BelravelDebugSistemasMepProp(e, "ElectricalSystems");
                        string conectores = BelravelDebugConectores(e);
                        bool temParametroForte = ElementoTemParametroDeCircuitoPreenchido(e);
                        string parametrosCircuito = BelravelDebugParametrosCircuitoPainelCarga(e);

                        // Every field passes through BelravelCsv, so embedded semicolons, quotes
                        // or line breaks cannot break the row structure.
                        sb.AppendLine(BelravelCsv(categoria) + ";" +
                                      BelravelCsv(id.ToString()) + ";" +
                                      BelravelCsv(ObterNomeElemento(e)) + ";" +
                                      BelravelCsv(familia) + ";" +
                                      BelravelCsv(tipo) + ";" +
                                      BelravelCsv(viaElements.Count > 0 ? "SIM" : "NAO") + ";" +
                                      BelravelCsv(string.Join(" | ", viaElements)) + ";" +
                                      BelravelCsv(viaMepGet) + ";" +
                                      BelravelCsv(viaMepAssigned) + ";" +
                                      BelravelCsv(viaMepProp) + ";" +
                                      BelravelCsv(conectores) + ";" +
                                      BelravelCsv(temParametroForte ? "SIM" : "NAO") + ";" +
                                      BelravelCsv(parametrosCircuito));
                    }
                    catch
                    {
                    }
                }

                // Encoding.UTF8 writes a byte order mark at the start of the file, followed by the
                // accented Portuguese text.
                File.WriteAllText(caminho, sb.ToString(), Encoding.UTF8);
                return caminho;
            }
            catch
            {
                // Any failure, including an unwritable folder, yields an empty string and no path.
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a one-line label for a circuit, trying the English parameter name before the
        /// Portuguese one for number, panel and load. The result reads like "IdSistema=123 Num=5
        /// Painel=QD1 Carga=... Nome=...", with missing values left blank.
        /// </summary>
        private static string BelravelDebugDescricaoCircuito(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return string.Empty;

                string numero = ObterParametroTexto(sistema, "Circuit Number");
                if (string.IsNullOrWhiteSpace(numero))
                    numero = ObterParametroTexto(sistema, "Número do circuito");

                string painel = ObterParametroTexto(sistema, "Panel");
                if (string.IsNullOrWhiteSpace(painel))
                    painel = ObterParametroTexto(sistema, "Painel");

                string carga = ObterParametroTexto(sistema, "Load Name");
                if (string.IsNullOrWhiteSpace(carga))
                    carga = ObterParametroTexto(sistema, "Nome da carga");

                return "IdSistema=" + BelravelIdInt(sistema.Id) + " Num=" + numero + " Painel=" + painel + " Carga=" + carga + " Nome=" + (sistema.Name ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Calls the named method on the MEP model and lists any circuits it returns. It gives
        /// "SEM_MEP" when the element is not a FamilyInstance or has no MEPModel, and "ERRO: " plus
        /// the exception type name on failure.
        /// </summary>
        private static string BelravelDebugSistemasMep(Element e, string metodo)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null)
                    return "SEM_MEP";

                object obj = ChamarMetodoSemParametro(fi.MEPModel, metodo);
                return BelravelDebugEnumerarSistemas(obj);
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Same as the method variant but reads a named property of the MEP model, with the same
        /// SEM_MEP and ERRO markers.
        /// </summary>
        private static string BelravelDebugSistemasMepProp(Element e, string prop)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null)
                    return "SEM_MEP";

                object obj = ObterPropriedade(fi.MEPModel, prop);
                return BelravelDebugEnumerarSistemas(obj);
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Turns the returned object into text with distinct markers. NULL means no object,
        /// NAO_ENUMERAVEL plus a type name means not a collection, VAZIO means an empty collection,
        /// and ITEM plus a type name marks entries that are not electrical systems. Null entries
        /// are dropped silently.
        /// </summary>
        private static string BelravelDebugEnumerarSistemas(object obj)
        {
            try
            {
                if (obj == null)
                    return "NULL";

                IEnumerable en = obj as IEnumerable;
                if (en == null)
                    return "NAO_ENUMERAVEL:" + obj.GetType().FullName;

                List<string> itens = new List<string>();
                foreach (object o in en)
                {
                    ElectricalSystem sistema = o as ElectricalSystem;
                    if (sistema != null)
                        itens.Add(BelravelDebugDescricaoCircuito(sistema));
                    else if (o != null)
                        itens.Add("ITEM:" + o.GetType().FullName);
                }

                return itens.Count > 0 ? string.Join(" | ", itens) : "VAZIO";
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Describes each connector as, for example, "C1 Domain=DomainElectrical MEPSystem=NULL
        /// AllRefs=0". Connectors are joined with " | ", and marker texts distinguish a missing
        /// connector manager, a null set and an empty set.
        /// </summary>
        private static string BelravelDebugConectores(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    return "SEM_CONNECTOR_MANAGER";

                ConnectorSet conectores = fi.MEPModel.ConnectorManager.Connectors;
                if (conectores == null)
                    return "CONNECTORS_NULL";

                List<string> retorno = new List<string>();
                int idx = 0;

                foreach (Connector c in conectores)
                {
                    // The counter advances before the null check, so the labels keep each
                    // connector's position even when a null entry is skipped.
                    idx++;
                    if (c == null)
                        continue;

                    string linha = "C" + idx + " Domain=" + c.Domain.ToString();

                    try
                    {
                        object sistemaObj = ObterPropriedade(c, "MEPSystem");
                        ElectricalSystem sistema = sistemaObj as ElectricalSystem;

                        // Shows the circuit description for an electrical system, only the type
                        // name for any other system object, and NULL when there is none.
                        linha += " MEPSystem=" + (sistema != null ? BelravelDebugDescricaoCircuito(sistema) : sistemaObj != null ? sistemaObj.GetType().Name : "NULL");
                    }
                    catch
                    {
                    }

                    try
                    {
                        ConnectorSet refs = c.AllRefs;
                        int qtd = refs != null ? refs.Size : 0;
                        linha += " AllRefs=" + qtd;
                    }
                    catch
                    {
                    }

                    retorno.Add(linha);
                }

                return retorno.Count > 0 ? string.Join(" | ", retorno) : "SEM_CONECTORES";
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Lists as "name=value" every parameter whose normalized name contains a circuit, panel,
        /// load or system keyword. Doubles are shown as display strings, ElementIds as their
        /// integer, and a read failure as "&lt;erro valor&gt;" so the parameter still appears.
        /// </summary>
        private static string BelravelDebugParametrosCircuitoPainelCarga(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                List<string> itens = new List<string>();

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string nome = p.Definition.Name ?? string.Empty;
                        string n = NormalizarTextoCheck(nome);

                        if (!(n.Contains("circuit") ||
                              n.Contains("circuito") ||
                              n.Contains("painel") ||
                              n.Contains("panel") ||
                              n.Contains("quadro") ||
                              n.Contains("carga") ||
                              n.Contains("load") ||
                              n.Contains("sistema") ||
                              n.Contains("system")))
                            continue;

                        string valor = string.Empty;

                        try
                        {
                            if (p.StorageType == StorageType.String)
                                valor = p.AsString();
                            else if (p.StorageType == StorageType.Integer)
                                valor = p.AsInteger().ToString();
                            else if (p.StorageType == StorageType.Double)
                                valor = p.AsValueString();
                            else if (p.StorageType == StorageType.ElementId)
                                valor = "ElementId:" + BelravelIdInt(p.AsElementId());
                            else
                                valor = p.AsValueString();
                        }
                        catch
                        {
                            valor = "<erro valor>";
                        }

                        itens.Add(nome + "=" + valor);
                    }
                    catch
                    {
                    }
                }

                return string.Join(" | ", itens);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Line breaks become spaces so that each element stays on one CSV row. Values containing a
        /// semicolon, quote or comma are wrapped in quotes with inner quotes doubled, so ab"c;d
        /// becomes "ab""c;d".
        /// </summary>
        private static string BelravelCsv(string valor)
        {
            try
            {
                if (valor == null)
                    valor = string.Empty;

                valor = valor.Replace("\r", " ").Replace("\n", " ");

                if (valor.Contains(";") || valor.Contains("\"") || valor.Contains(","))
                    return "\"" + valor.Replace("\"", "\"\"") + "\"";

                return valor;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds at most 200 "Elemento sem circuito" alerts per call, counting both the module and
        /// the plain-element branch. When the limit is reached the method returns at once, so later
        /// elements are never examined. Alerts already in resultado do not count toward the limit.
        /// </summary>
        private static void VerificarElementosSemCircuito(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                // The circuit-membership set is built once, before the loop, and shared by every
                // element and module test.
                HashSet<int> idsEmCircuitos = CriarMapaIdsElementosEmCircuitosReais(doc);

                List<Element> elementos = new List<Element>();
                // Fixtures come before devices, so when the 200-alert limit is reached, fixtures
                // have used it first.
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalDevices));

                int limite = 200;
                int encontrados = 0;

                foreach (Element e in elementos)
                {
                    if (e == null || DeveIgnorarElementoSemCircuito(e))
                        continue;

                    // When the family nests circuitable modules, those modules are judged instead
                    // of the host. The host is never tested on its own in this branch.
                    List<Element> modulosCircuitaveis = ColetarModulosCircuitaveisAninhados(e);

                    if (modulosCircuitaveis.Count > 0)
                    {
                        // Luminárias/tomadas da família podem conter módulos internos de circuito.
                        // Quando existe apenas UM módulo circuitável, sem módulos de comando,
                        // e o pai está ligado, não acusamos o módulo como falso positivo.
                        List<Element> modulosComando = ColetarModulosComandoAninhados(e);
                        // Example: a host with one circuitable module, no command modules, and
                        // itself found in a circuit has that module treated as circuited. With two
                        // modules, or with any nested command, each module must be circuited on
                        // its own.
                        bool paiPossuiCircuitoComoConjunto = modulosCircuitaveis.Count == 1 &&
                                                            modulosComando.Count == 0 &&
                                                            ElementoPossuiCircuitoDiretoOuParametro(e, idsEmCircuitos);

                        foreach (Element m in modulosCircuitaveis)
                        {
                            if (m == null)
                                continue;

                            bool circuitado = ElementoPossuiCircuitoDiretoOuParametro(m, idsEmCircuitos);
                            if (!circuitado && paiPossuiCircuitoComoConjunto)
                                circuitado = true;

                            if (circuitado)
                                continue;

                            // The alert carries the host's id rather than the module's, and its
                            // text names both host and module.
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Elemento sem circuito",
                                Elemento = ObterNomeElemento(e) + " | Módulo: " + ObterNomeElemento(m),
                                ElementIdValue = BelravelIdInt(e.Id),
                                Descricao = "Um módulo interno de tomada/luminária da família não está associado a circuito real do Revit. Verifique o módulo aninhado sem circuito."
                            });

                            encontrados++;
                            if (encontrados >= limite)
                                return;
                        }

                        // Skips the plain check below, since the host's modules have already been
                        // judged.
                        continue;
                    }

                    // Applies when no circuitable modules are nested: the element itself must pass
                    // one of the circuit routes.
                    if (!ElementoPossuiCircuitoDiretoOuParametro(e, idsEmCircuitos))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Elemento sem circuito",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "O elemento elétrico não está associado a nenhum circuito real do Revit. Verifique se a tomada/luminária foi removida do circuito ou ainda não foi circuitada."
                        });

                        encontrados++;
                        if (encontrados >= limite)
                            return;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tries three routes in order and stops at the first success. They are the precomputed set
        /// of ids found in circuit Elements, the MEP model and connector routes for family
        /// instances, and a filled circuit parameter. A null element, or any exception, gives
        /// false.
        /// </summary>
        private static bool ElementoPossuiCircuitoDiretoOuParametro(Element e, HashSet<int> idsEmCircuitos)
        {
            try
            {
                if (e == null)
                    return false;

                int id = BelravelIdInt(e.Id);
                if (id > 0 && idsEmCircuitos != null && idsEmCircuitos.Contains(id))
                    return true;

                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && ElementoPossuiCircuitoDiretoNoMep(fi))
                    return true;

                if (ElementoTemParametroDeCircuitoPreenchido(e))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Gathers nested circuitable loads at any depth below the given element, never the element
        /// itself. A shared visited set stops any id from being processed twice.
        /// </summary>
        private static List<Element> ColetarModulosCircuitaveisAninhados(Element pai)
        {
            List<Element> resultado = new List<Element>();

            try
            {
                HashSet<int> visitados = new HashSet<int>();
                ColetarModulosCircuitaveisAninhadosRec(pai, resultado, visitados, true);
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Depth-first walk. Ids of zero or less are not tracked as visited. Descent stops at
        /// anything that is not a FamilyInstance or that has no sub-components.
        /// </summary>
        private static void ColetarModulosCircuitaveisAninhadosRec(Element e, List<Element> resultado, HashSet<int> visitados, bool raiz)
        {
            try
            {
                if (e == null || resultado == null || visitados == null)
                    return;

                int id = BelravelIdInt(e.Id);
                if (id > 0)
                {
                    if (visitados.Contains(id))
                        return;

                    visitados.Add(id);
                }

                // The root flag keeps the host out of the result, even when the host is itself a
                // fixture or device.
                if (!raiz && ElementoEhCargaCircuitavelParaCheck(e))
                    resultado.Add(e);

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                    return;

                ICollection<ElementId> subIds = fi.GetSubComponentIds();
                if (subIds == null || subIds.Count == 0)
                    return;

                foreach (ElementId subId in subIds)
                {
                    // A sub-component id that resolves to null is stopped by the null check at the
                    // top of the next call.
                    Element sub = e.Document.GetElement(subId);
                    ColetarModulosCircuitaveisAninhadosRec(sub, resultado, visitados, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same walk as the circuitable-module collection, but it gathers nested elements
        /// classified as commands or switches.
        /// </summary>
        private static List<Element> ColetarModulosComandoAninhados(Element pai)
        {
            List<Element> resultado = new List<Element>();

            try
            {
                HashSet<int> visitados = new HashSet<int>();
                ColetarModulosComandoAninhadosRec(pai, resultado, visitados, true);
            }
            catch
            {
            }

            return resultado;
        }

        private static void ColetarModulosComandoAninhadosRec(Element e, List<Element> resultado, HashSet<int> visitados, bool raiz)
        {
            try
            {
                if (e == null || resultado == null || visitados == null)
                    return;

                int id = BelravelIdInt(e.Id);
                if (id > 0)
                {
                    if (visitados.Contains(id))
                        return;

                    visitados.Add(id);
                }

                if (!raiz && ElementoEhComandoOuInterruptor(e))
                    resultado.Add(e);

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                    return;

                ICollection<ElementId> subIds = fi.GetSubComponentIds();
                if (subIds == null || subIds.Count == 0)
                    return;

                foreach (ElementId subId in subIds)
                {
                    Element sub = e.Document.GetElement(subId);
                    ColetarModulosComandoAninhadosRec(sub, resultado, visitados, false);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// A sub-element counts as a circuitable load when its category is electrical fixtures or
        /// electrical devices and it is not classed as a command. Because the command test returns
        /// false for electrical devices, every device-category sub-element qualifies.
        /// </summary>
        private static bool ElementoEhCargaCircuitavelParaCheck(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                if (ElementoEhComandoOuInterruptor(e))
                    return false;

                // The category id is converted to an int and cast to BuiltInCategory so that it
                // can be compared with the built-in values.
                BuiltInCategory cat = (BuiltInCategory)BelravelIdInt(e.Category.Id);

                return cat == BuiltInCategory.OST_ElectricalFixtures ||
                       cat == BuiltInCategory.OST_ElectricalDevices;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides in a fixed order. Electrical devices are never commands. Fixtures whose search
        /// text mentions an outlet word are not commands. Lighting devices always are. Everything
        /// else depends on switch or button keywords in the normalized search text, so a fixture
        /// whose text holds both "tomada" and "interruptor" is not a command.
        /// </summary>
        private static bool ElementoEhComandoOuInterruptor(Element e)
        {
            try
            {
                if (e == null)
                    return false;

                // Category stays INVALID with catOk false when it is missing or unreadable, which
                // disables every category rule and leaves only the keyword test.
                BuiltInCategory cat = BuiltInCategory.INVALID;
                bool catOk = false;

                try
                {
                    if (e.Category != null)
                    {
                        cat = (BuiltInCategory)BelravelIdInt(e.Category.Id);
                        catOk = true;
                    }
                }
                catch
                {
                    catOk = false;
                }

                if (catOk && cat == BuiltInCategory.OST_ElectricalDevices)
                    return false;

                string s = NormalizarTextoCheck(GetElementSearchText(e));

                // Tomada/luminária nunca é comando mesmo se a família carregar argumentos silenciosos.
                if (catOk && cat == BuiltInCategory.OST_ElectricalFixtures)
                {
                    // These are plain substring tests, so "tug", "tue" or "plug" inside a longer
                    // word also marks the fixture as not a command.
                    if (s.Contains("tomada") || s.Contains("tug") || s.Contains("tue") ||
                        s.Contains("outlet") || s.Contains("receptacle") || s.Contains("plug"))
                    {
                        return false;
                    }
                }

                // Reached only after the outlet rule, and this category never contains electrical
                // fixtures, so no fixture ends up here.
                if (catOk && cat == BuiltInCategory.OST_LightingDevices)
                    return true;

                // Both "botao" and "botão" are tested, so the accented form matches whether or not
                // NormalizarTextoCheck keeps accents.
                return s.Contains("interruptor") ||
                       s.Contains("tecla") ||
                       s.Contains("comando") ||
                       s.Contains("switch") ||
                       s.Contains("lighting device") ||
                       s.Contains("botoeira") ||
                       s.Contains("botao") ||
                       s.Contains("botão");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects ids of elements listed in the Elements of electrical systems that
        /// IsCircuitoVazioOuReserva does not exclude. An element listed by several circuits appears
        /// once, and a failing circuit is skipped without affecting the others.
        /// </summary>
        private static HashSet<int> CriarMapaIdsElementosEmCircuitosReais(Document doc)
        {
            HashSet<int> ids = new HashSet<int>();

            try
            {
                if (doc == null)
                    return ids;

                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList();

                foreach (ElectricalSystem sistema in circuitos)
                {
                    try
                    {
                        ElementSet elementos = sistema.Elements;
                        if (elementos == null)
                            continue;

                        foreach (Element e in elementos)
                        {
                            if (e == null)
                                continue;

                            int id = BelravelIdInt(e.Id);
                            if (id <= 0)
                                continue;

                            if (!ids.Contains(id))
                                ids.Add(id);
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

            return ids;
        }

        /// <summary>
        /// Entry point for a recursive check of the element and all its nested sub-components. It
        /// uses only the MEP model and connector routes, not the id set or parameters, and is true
        /// if any level is circuited.
        /// </summary>
        private static bool ElementoPossuiCircuitoRealRevit(Element e)
        {
            try
            {
                HashSet<int> visitados = new HashSet<int>();
                return ElementoOuSubcomponentesPossuemCircuitoRealRevit(e, visitados);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false for null elements, elements already visited and anything that is not a
        /// FamilyInstance. It stops at the first element or sub-component found circuited.
        /// </summary>
        private static bool ElementoOuSubcomponentesPossuemCircuitoRealRevit(Element e, HashSet<int> visitados)
        {
            try
            {
                if (e == null)
                    return false;

                int id = BelravelIdInt(e.Id);
                if (id > 0)
                {
                    if (visitados.Contains(id))
                        return false;

                    visitados.Add(id);
                }

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                    return false;

                if (ElementoPossuiCircuitoDiretoNoMep(fi))
                    return true;

                try
                {
                    ICollection<ElementId> subIds = fi.GetSubComponentIds();
                    if (subIds != null)
                    {
                        foreach (ElementId subId in subIds)
                        {
                            Element sub = e.Document.GetElement(subId);
                            if (sub != null && ElementoOuSubcomponentesPossuemCircuitoRealRevit(sub, visitados))
                                return true;
                        }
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
        /// Tries four routes in order, each in its own guard so that a failing route falls through
        /// to the next. They are GetElectricalSystems, the GetAssignedElectricalSystems method and
        /// the ElectricalSystems property called by name through helpers, and finally the
        /// connectors. A FamilyInstance without an MEPModel gives false.
        /// </summary>
        private static bool ElementoPossuiCircuitoDiretoNoMep(FamilyInstance fi)
        {
            try
            {
                if (fi == null || fi.MEPModel == null)
                    return false;

                MEPModel mep = fi.MEPModel;

                try
                {
                    if (ConjuntoTemCircuitoReal(mep.GetElectricalSystems()))
                        return true;
                }
                catch
                {
                }

                try
                {
                    if (ConjuntoTemCircuitoReal(ChamarMetodoSemParametro(mep, "GetAssignedElectricalSystems")))
                        return true;
                }
                catch
                {
                }

                try
                {
                    if (ConjuntoTemCircuitoReal(ObterPropriedade(mep, "ElectricalSystems")))
                        return true;
                }
                catch
                {
                }

                if (ElementoPossuiCircuitoPorConectores(fi))
                    return true;
            }
            catch
            {
            }

            return false;
        }
    }
}
