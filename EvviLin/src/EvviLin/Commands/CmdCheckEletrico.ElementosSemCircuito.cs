/*
 * Checks whether outlet and light fixtures in a Revit model belong to a real electrical circuit,
 * and can write a CSV showing the evidence behind that decision. The circuit check builds a set of
 * element ids from the model's electrical systems, keeping only those that pass
 * IsCircuitoVazioOuReserva's filter. For each fixture it then tests that set, the fixture's MEP
 * model and connectors, and a filled circuit parameter. Families with nested circuitable modules
 * are judged module by module instead of at the parent, and the check stops after 200 alerts. A
 * separate pass flags light fixtures without a command id, and the CSV export prints each evidence
 * source in its own column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        // ------------------------------------------------------------
        // Debug: gerar CSV com medições de elementos, conectores,
        // sistemas e parâmetros de circuito/painel/carga.
        // ------------------------------------------------------------
        private static string ExportarDebugTomadasECircuitos(Document doc)
        {
            // Writes one CSV row per outlet and light fixture and returns the file path. It
            // returns an empty string if the document is null or if anything outside the per-row
            // handlers throws. A row whose data fails to read is dropped instead of aborting the
            // whole file.
            try
            {
                if (doc == null)
                    return string.Empty;

                // The desktop is preferred. If that special folder resolves to blank or to a
                // folder that does not exist, the file goes to the Documents folder instead.
                string pastaDesktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrWhiteSpace(pastaDesktop) || !Directory.Exists(pastaDesktop))
                    pastaDesktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                // The timestamp in the name goes down to the second, so repeated exports get
                // separate files unless two run within the same second.
                string arquivo = Path.Combine(pastaDesktop, "BELRAVEL_Debug_Tomadas_Circuitos_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");

                // Uses the same system filter as CriarMapaIdsElementosEmCircuitosReais, so the
                // SIM/NAO column here agrees with what the check counts as a real circuit.
                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList();

                // Maps each member element id to a description of every circuit that lists it. An
                // element on two circuits gets two entries, which its row later joins with ' | '.
                Dictionary<int, List<string>> idsPorCircuito = new Dictionary<int, List<string>>();

                foreach (ElectricalSystem sistema in sistemas)
                {
                    // A failure while reading one system is swallowed, so the remaining systems
                    // still contribute to the map.
                    try
                    {
                        // The description is built once per system and shared by all of its member
                        // elements.
                        string info = BelravelDebugDescricaoCircuito(sistema);
                        ElementSet elementos = sistema.Elements;
                        if (elementos == null)
                            continue;

                        foreach (Element el in elementos)
                        {
                            if (el == null)
                                continue;

                            // Ids that come out zero or negative are never recorded, so such
                            // elements always report NAO in the via-Elements column.
                            int id = BelravelIdInt(el.Id);
                            if (id <= 0)
                                continue;

                            if (!idsPorCircuito.ContainsKey(id))
                                idsPorCircuito[id] = new List<string>();

                            idsPorCircuito[id].Add(info);
                        }
                    }
                    catch { }
                }

                // Outlets are collected before lights, and the Concat below keeps that order in
                // the file.
                List<Element> tomadas = ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures);
                List<Element> luminarias = ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures);

                StringBuilder csv = new StringBuilder();
                // The header has thirteen semicolon-separated columns. The row builder below
                // appends its cells in exactly this order, so adding a column means changing both
                // places together.
                csv.AppendLine("Categoria;Id;NomeElemento;Familia;Tipo;EstaEmSistemaElements;SistemasViaElements;MEP_GetElectricalSystems;MEP_GetAssignedElectricalSystems;MEP_PropElectricalSystems;Conectores;ParametroForte;ParametrosCircuitoPainelCarga");

                foreach (Element e in tomadas.Concat(luminarias))
                {
                    try
                    {
                        if (e == null)
                            continue;

                        int id = BelravelIdInt(e.Id);
                        // Elements without a category print an empty first cell.
                        string categoria = e.Category != null ? e.Category.Name : string.Empty;
                        string familia = string.Empty;
                        string tipo = string.Empty;

                        // Family and type names come from the instance's symbol. Each read has its
                        // own guard, so one failure still leaves the other filled. Elements that
                        // are not family instances keep both cells blank.
                        FamilyInstance fi = e as FamilyInstance;
                        if (fi != null)
                        {
                            try { familia = fi.Symbol != null && fi.Symbol.Family != null ? fi.Symbol.Family.Name : string.Empty; } catch { }
                            try { tipo = fi.Symbol != null ? fi.Symbol.Name : string.Empty; } catch { }
                        }

                        // Starts as an empty list, so elements absent from the map print NAO and
                        // an empty cell. When the element is present, the variable points at the
                        // map's own list, which is only read here.
                        List<string> viaSistemas = new List<string>();
                        if (id > 0 && idsPorCircuito.ContainsKey(id))
                            viaSistemas = idsPorCircuito[id];

                        // These three columns probe the MEP model the same three ways
                        // ElementoPossuiCircuitoDiretoNoMep does: a method by name, another method
                        // by name, and a property by name. Any disagreement between the sources is
                        // therefore visible per element.
                        string getElectricalSystems = BelravelDebugSistemasMep(e, "GetElectricalSystems");
                        string getAssigned = BelravelDebugSistemasMep(e, "GetAssignedElectricalSystems");
                        string mepProp = BelravelDebugSistemasMepProp(e, "ElectricalSystems");
                        string conectores = BelravelDebugConectores(e);
                        // SIM/NAO comes from the same parameter test the check uses as its last
                        // fallback.
                        string temForte = ElementoTemParametroDeCircuitoPreenchido(e) ? "SIM" : "NAO";
                        string parametros = BelravelDebugParametrosCircuitoPainelCarga(e);

                        // Every cell passes through the escaping helper, including the numeric id,
                        // so embedded separators, quotes and line breaks cannot split or shift the
                        // row.
                        csv.AppendLine(
                            BelravelCsv(categoria) + ";" +
                            BelravelCsv(id.ToString()) + ";" +
                            BelravelCsv(ObterNomeElemento(e)) + ";" +
                            BelravelCsv(familia) + ";" +
                            BelravelCsv(tipo) + ";" +
                            BelravelCsv(viaSistemas.Count > 0 ? "SIM" : "NAO") + ";" +
                            BelravelCsv(string.Join(" | ", viaSistemas)) + ";" +
                            BelravelCsv(getElectricalSystems) + ";" +
                            BelravelCsv(getAssigned) + ";" +
                            BelravelCsv(mepProp) + ";" +
                            BelravelCsv(conectores) + ";" +
                            BelravelCsv(temForte) + ";" +
                            BelravelCsv(parametros));
                    }
                    catch { }
                }

                // With Encoding.UTF8, WriteAllText writes a byte-order mark first. An existing
                // file at the same path is overwritten.
                File.WriteAllText(arquivo, csv.ToString(), Encoding.UTF8);
                return arquivo;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a one-line summary of a circuit: system id, number, panel, load name and system
        /// name. Each parameter is looked up by its English name first and, if that yields blank,
        /// by the Portuguese name, so either naming is accepted. Returns empty on null or on any
        /// exception.
        /// </summary>
        private static string BelravelDebugDescricaoCircuito(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return string.Empty;

                string num = ObterParametroTexto(sistema, "Circuit Number");
                if (string.IsNullOrWhiteSpace(num)) num = ObterParametroTexto(sistema, "Número do circuito");

                string painel = ObterParametroTexto(sistema, "Panel");
                if (string.IsNullOrWhiteSpace(painel)) painel = ObterParametroTexto(sistema, "Painel");

                string carga = ObterParametroTexto(sistema, "Load Name");
                if (string.IsNullOrWhiteSpace(carga)) carga = ObterParametroTexto(sistema, "Nome da carga");

                // The values are not escaped here; the caller runs the whole cell through
                // BelravelCsv.
                return "IdSistema=" + BelravelIdInt(sistema.Id) + " Num=" + num + " Painel=" + painel + " Carga=" + carga + " Nome=" + (sistema.Name ?? string.Empty);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Calls the named parameterless member on the fixture's MEP model through
        /// ChamarMetodoSemParametro and renders the result as circuit descriptions. Returns the
        /// marker SEM_MEP when the element is not a family instance or has no MEP model. On failure
        /// it returns ERRO plus the exception type name, so an empty-looking cell always says why.
        /// </summary>
        private static string BelravelDebugSistemasMep(Element e, string metodo)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null)
                    return "SEM_MEP";

                object r = ChamarMetodoSemParametro(fi.MEPModel, metodo);
                return BelravelDebugEnumerarSistemas(r);
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Same as BelravelDebugSistemasMep but reads a property, so the debug columns line up with
        /// the three checks in ElementoPossuiCircuitoDiretoNoMep.
        /// </summary>
        private static string BelravelDebugSistemasMepProp(Element e, string prop)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null)
                    return "SEM_MEP";

                object r = ObterPropriedade(fi.MEPModel, prop);
                return BelravelDebugEnumerarSistemas(r);
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Turns a collection of systems into text. A null value gives NULL, a non-collection gives
        /// NAO_ENUMERAVEL with its runtime type, and a collection with no non-null items gives
        /// VAZIO. Otherwise each item becomes one entry joined by ' | '. Items that are not
        /// electrical systems are shown by type name instead of dropped, so an unexpected return
        /// type stays visible.
        /// </summary>
        private static string BelravelDebugEnumerarSistemas(object obj)
        {
            try
            {
                if (obj == null)
                    return "NULL";

                IEnumerable enumerable = obj as IEnumerable;
                if (enumerable == null)
                    return "NAO_ENUMERAVEL:" + obj.GetType().FullName;

                List<string> lista = new List<string>();
                foreach (object item in enumerable)
                {
                    ElectricalSystem es = item as ElectricalSystem;
                    if (es != null)
                        lista.Add(BelravelDebugDescricaoCircuito(es));
                    else if (item != null)
                        lista.Add("ITEM:" + item.GetType().FullName);
                }

                return lista.Count > 0 ? string.Join(" | ", lista) : "VAZIO";
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Describes each connector as C plus its position, followed by its domain, the electrical
        /// system behind its MEPSystem property, and how many connectors it is joined to.
        /// </summary>
        private static string BelravelDebugConectores(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    return "SEM_CONNECTOR_MANAGER";

                ConnectorSet conns = fi.MEPModel.ConnectorManager.Connectors;
                if (conns == null)
                    return "CONNECTORS_NULL";

                List<string> info = new List<string>();
                int idx = 0;

                foreach (Connector c in conns)
                {
                    // The counter advances before the null check, so numbers reflect position in
                    // the set. A skipped null leaves a gap, for example C1 followed by C3.
                    idx++;
                    if (c == null)
                        continue;

                    string texto = "C" + idx + " Domain=" + c.Domain;

                    // The system read and the reference count are guarded separately, so a
                    // connector that fails one still reports the other.
                    try
                    {
                        object p = ObterPropriedade(c, "MEPSystem");
                        ElectricalSystem es = p as ElectricalSystem;
                        // Shows the circuit description when MEPSystem is an electrical system.
                        // Otherwise it shows the runtime type name of whatever other object it is,
                        // or NULL.
                        texto += " MEPSystem=" + (es != null ? BelravelDebugDescricaoCircuito(es) : (p != null ? p.GetType().Name : "NULL"));
                    }
                    catch { }

                    try
                    {
                        ConnectorSet refs = c.AllRefs;
                        // A null reference set is reported as zero connections.
                        int n = refs != null ? refs.Size : 0;
                        texto += " AllRefs=" + n;
                    }
                    catch { }

                    info.Add(texto);
                }

                // SEM_CONECTORES marks a manager that has no connectors, which is distinct from a
                // missing manager (SEM_CONNECTOR_MANAGER) or a null set (CONNECTORS_NULL).
                return info.Count > 0 ? string.Join(" | ", info) : "SEM_CONECTORES";
            }
            catch (Exception ex)
            {
                return "ERRO: " + ex.GetType().Name;
            }
        }

        /// <summary>
        /// Lists name=value for every parameter whose normalized name contains a circuit, panel,
        /// board, load or system keyword in Portuguese or English. Entries are joined by ' | '.
        /// Returns empty on null or on failure.
        /// </summary>
        private static string BelravelDebugParametrosCircuitoPainelCarga(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                List<string> info = new List<string>();

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string name = p.Definition.Name ?? string.Empty;
                        string n = NormalizarTextoCheck(name);

                        // This is a substring test on the normalized name. For example, a
                        // parameter named 'Nome da carga' passes on 'carga', while one named
                        // 'Comprimento' is skipped.
                        if (!(n.Contains("circuit") || n.Contains("circuito") || n.Contains("painel") || n.Contains("panel") ||
                              n.Contains("quadro") || n.Contains("carga") || n.Contains("load") || n.Contains("sistema") || n.Contains("system")))
                            continue;

                        string valor = string.Empty;
                        try
                        {
                            // Strings and integers are read raw. Doubles go through their display
                            // formatting, so the units the model shows are included. Element ids
                            // are printed as the integer id, and any other storage type falls back
                            // to the display string.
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
                            // A failing read still produces an entry, so the parameter's presence
                            // is recorded even when its value cannot be read.
                            valor = "<erro valor>";
                        }

                        info.Add(name + "=" + valor);
                    }
                    catch { }
                }

                return string.Join(" | ", info);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Escapes one CSV cell. Line breaks become spaces so each element stays on one line. A
        /// value containing a semicolon, double quote or comma is wrapped in quotes with inner
        /// quotes doubled; for example, a"b;c becomes "a""b;c". Null becomes empty.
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
        /// Adds an alert for each outlet or light fixture that no real circuit reaches, or for each
        /// nested circuitable module inside one. Elements rejected by
        /// DeveIgnorarElementoSemCircuito are skipped. The membership set is built once up front,
        /// so each element test starts with a hash lookup before the slower MEP and parameter
        /// probes. Returns silently on null input, stops after 200 alerts, and swallows any
        /// exception while keeping the alerts added so far.
        /// </summary>
        private static void VerificarElementosSemCircuito(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                HashSet<int> idsEmCircuitos = CriarMapaIdsElementosEmCircuitosReais(doc);

                List<Element> todos = new List<Element>();
                todos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                todos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));

                // The alert cap is shared by both branches. Reaching it returns from the whole
                // check, not just the current element, so later elements are never examined.
                int limite = 200;
                int alertasCriados = 0;

                foreach (Element e in todos)
                {
                    // Elements the ignore rule rejects get neither module checks nor parent
                    // checks.
                    if (e == null || DeveIgnorarElementoSemCircuito(e))
                        continue;

                    // Walks the family's nested subcomponents at any depth, excluding the element
                    // itself, and collects those that count as circuitable loads.
                    List<Element> filhosCircuitaveis = ColetarModulosCircuitaveisAninhados(e);

                    // Família de tomada/luminária com módulos internos: o pai pode não
                    // expor o circuito no MEPModel/conectores, mas a carga real está nos
                    // subcomponentes. Nesse caso, o check deve olhar o módulo interno.
                    if (filhosCircuitaveis.Count > 0)
                    {
                        // With exactly one nested load, no nested command module, and a circuit
                        // found on the parent, the parent's circuit is credited to that single
                        // module. Example: an outlet family with one inner socket and a circuited
                        // parent raises no alert, but with two inner sockets each one must have
                        // its own circuit.
                        List<Element> comandos = ColetarModulosComandoAninhados(e);
                        bool pareParaPotenciaNoComando = filhosCircuitaveis.Count == 1 &&
                                                         comandos.Count == 0 &&
                                                         ElementoPossuiCircuitoDiretoOuParametro(e, idsEmCircuitos);

                        foreach (Element filho in filhosCircuitaveis)
                        {
                            if (filho == null)
                                continue;

                            // Each module is tested against the same three sources as a standalone
                            // element, including the shared id set.
                            bool filhoTemCircuito = ElementoPossuiCircuitoDiretoOuParametro(filho, idsEmCircuitos);
                            if (!filhoTemCircuito && pareParaPotenciaNoComando)
                                filhoTemCircuito = true;

                            if (filhoTemCircuito)
                                continue;

                            // ElementIdValue is the parent's id; the module is named only in the
                            // Elemento text.
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Elemento sem circuito",
                                Elemento = ObterNomeElemento(e) + " | Módulo: " + ObterNomeElemento(filho),
                                ElementIdValue = BelravelIdInt(e.Id),
                                Descricao = "Um módulo interno de tomada/luminária da família não está associado a circuito real do Revit. Verifique o módulo aninhado sem circuito."
                            });

                            alertasCriados++;

                            if (alertasCriados >= limite)
                                return;
                        }

                        // Once nested modules exist, the parent is never tested on its own,
                        // whatever the module results were.
                        continue;
                    }

                    // Fixtures with no nested loads are judged directly.
                    if (!ElementoPossuiCircuitoDiretoOuParametro(e, idsEmCircuitos))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Elemento sem circuito",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "O elemento elétrico não está associado a nenhum circuito real do Revit. Verifique se a tomada/luminária foi removida do circuito ou ainda não foi circuitada."
                        });

                        alertasCriados++;

                        if (alertasCriados >= limite)
                            return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true at the first of three sources that shows a circuit: membership in the
        /// precomputed id set, a circuit found through the family instance's MEP model or
        /// connectors, or a filled circuit parameter. Any exception yields false, which the caller
        /// treats as uncircuited.
        /// </summary>
        private static bool ElementoPossuiCircuitoDiretoOuParametro(Element e, HashSet<int> idsEmCircuitos)
        {
            try
            {
                if (e == null)
                    return false;

                int id = BelravelIdInt(e.Id);
                // Cheapest test first: a hash lookup in the set built from every real circuit's
                // member list.
                if (id > 0 && idsEmCircuitos != null && idsEmCircuitos.Contains(id))
                    return true;

                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && ElementoPossuiCircuitoDiretoNoMep(fi))
                    return true;

                // Last resort, used when neither system membership nor the MEP and connector
                // probes show a circuit.
                if (ElementoTemParametroDeCircuitoPreenchido(e))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns the nested circuitable modules under a parent. An empty list, including one left
        /// by a failure, makes the caller fall back to testing the parent itself.
        /// </summary>
        private static List<Element> ColetarModulosCircuitaveisAninhados(Element pai)
        {
            List<Element> resultado = new List<Element>();

            try
            {
                HashSet<int> visitados = new HashSet<int>();
                ColetarModulosCircuitaveisAninhadosRec(pai, resultado, visitados, true);
            }
            catch { }

            return resultado;
        }

        /// <summary>
        /// Depth-first walk of subcomponents. The visited set stops a second visit to any id, while
        /// ids of zero or below are not tracked. The root is never added, because raiz is true only
        /// on the first call. Children keep recursing even after they are added, so a load nested
        /// inside another load is listed too.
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

                // Added before descending, so results come out in depth-first pre-order.
                if (!raiz && ElementoEhCargaCircuitavelParaCheck(e))
                    resultado.Add(e);

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                    return;

                ICollection<ElementId> filhos = fi.GetSubComponentIds();
                if (filhos == null || filhos.Count == 0)
                    return;

                foreach (ElementId subId in filhos)
                {
                    // A null from GetElement is handled by the null guard at the top of the next
                    // call.
                    Element filho = e.Document.GetElement(subId);
                    ColetarModulosCircuitaveisAninhadosRec(filho, resultado, visitados, false);
                }
            }
            catch { }
        }


        /// <summary>
        /// Same walk as the circuitable-module search, but it collects nested command or switch
        /// modules. The caller only uses the count.
        /// </summary>
        private static List<Element> ColetarModulosComandoAninhados(Element pai)
        {
            List<Element> resultado = new List<Element>();

            try
            {
                HashSet<int> visitados = new HashSet<int>();
                ColetarModulosComandoAninhadosRec(pai, resultado, visitados, true);
            }
            catch { }

            return resultado;
        }

        /// <summary>
        /// Mirrors ColetarModulosCircuitaveisAninhadosRec, differing only in the test applied to
        /// non-root elements.
        /// </summary>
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

                ICollection<ElementId> filhos = fi.GetSubComponentIds();
                if (filhos == null || filhos.Count == 0)
                    return;

                foreach (ElementId subId in filhos)
                {
                    Element filho = e.Document.GetElement(subId);
                    ColetarModulosComandoAninhadosRec(filho, resultado, visitados, false);
                }
            }
            catch { }
        }

        /// <summary>
        /// For this check, a load is a non-command element in the electrical-fixture or
        /// lighting-fixture category. The category is compared by converting its id into the
        /// built-in enum value. A switch modeled as an electrical fixture therefore does not count
        /// as a load.
        /// </summary>
        private static bool ElementoEhCargaCircuitavelParaCheck(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                    return false;

                if (ElementoEhComandoOuInterruptor(e))
                    return false;

                BuiltInCategory cat = (BuiltInCategory)BelravelIdInt(e.Category.Id);
                return cat == BuiltInCategory.OST_ElectricalFixtures || cat == BuiltInCategory.OST_LightingFixtures;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether an element is a command or switch, using a fixed order of rules. Light
        /// fixtures are never commands, and electrical fixtures whose search text names an outlet
        /// are not either. Lighting devices always are, and anything else is judged by switch
        /// keywords in the normalized search text. Example: an electrical fixture whose text
        /// contains both 'tomada' and 'interruptor' is not a command, because the outlet test runs
        /// first.
        /// </summary>
        private static bool ElementoEhComandoOuInterruptor(Element e)
        {
            try
            {
                if (e == null)
                    return false;

                BuiltInCategory catBic = BuiltInCategory.INVALID;
                bool categoriaValida = false;

                // If reading the category fails, all category rules are skipped and only the
                // keyword test decides.
                try
                {
                    if (e.Category != null)
                    {
                        catBic = (BuiltInCategory)BelravelIdInt(e.Category.Id);
                        categoriaValida = true;
                    }
                }
                catch
                {
                    categoriaValida = false;
                }

                // Luminária é carga circuitável, nunca um comando isolado/retorno.
                if (categoriaValida && catBic == BuiltInCategory.OST_LightingFixtures)
                    return false;

                string txt = NormalizarTextoCheck(GetElementSearchText(e));

                // The outlet words only exempt electrical fixtures. An element of another category
                // whose text contains 'tomada' is still tested against the switch keywords below.
                if (categoriaValida && catBic == BuiltInCategory.OST_ElectricalFixtures)
                {
                    if (txt.Contains("tomada") || txt.Contains("tug") || txt.Contains("tue") ||
                        txt.Contains("outlet") || txt.Contains("receptacle") || txt.Contains("plug"))
                        return false;
                }

                if (categoriaValida && catBic == BuiltInCategory.OST_LightingDevices)
                    return true;

                // The accented and unaccented forms of 'botão' are both listed.
                return txt.Contains("interruptor") ||
                       txt.Contains("tecla") ||
                       txt.Contains("comando") ||
                       txt.Contains("switch") ||
                       txt.Contains("lighting device") ||
                       txt.Contains("botoeira") ||
                       txt.Contains("botao") ||
                       txt.Contains("botão");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects the ids of every element listed by an electrical system that passes
        /// IsCircuitoVazioOuReserva's filter, leaving out ids of zero or below. A failure on one
        /// system skips only that system. Any wider failure returns whatever was gathered up to
        /// that point.
        /// </summary>
        private static HashSet<int> CriarMapaIdsElementosEmCircuitosReais(Document doc)
        {
            HashSet<int> ids = new HashSet<int>();

            try
            {
                if (doc == null)
                    return ids;

                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList();

                foreach (ElectricalSystem sistema in sistemas)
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
                            if (id > 0 && !ids.Contains(id))
                                ids.Add(id);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return ids;
        }

        /// <summary>
        /// Starts the recursive search with a fresh visited set and returns false on any failure.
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
        /// Returns true if this family instance, or any of its subcomponents at any depth, shows a
        /// circuit by the MEP and connector probes. It does not consult the id set or circuit
        /// parameters. Non-family elements and already-visited ids return false, and the search
        /// stops at the first hit.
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
                    // A revisit returns false. A shared subcomponent that had a circuit would
                    // already have returned true on its first visit and ended the search.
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
                    ICollection<ElementId> ids = fi.GetSubComponentIds();
                    if (ids != null)
                    {
                        foreach (ElementId subId in ids)
                        {
                            Element sub = e.Document.GetElement(subId);
                            if (sub != null && ElementoOuSubcomponentesPossuemCircuitoRealRevit(sub, visitados))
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
        /// Tries four independent sources in turn and returns true at the first one that
        /// ConjuntoTemCircuitoReal or the connector probe accepts. The sources are
        /// GetElectricalSystems called directly, GetAssignedElectricalSystems and the
        /// ElectricalSystems property reached by name, and then the connectors. Each source has its
        /// own guard, so an exception in one still lets the next run.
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
                catch { }

                try
                {
                    if (ConjuntoTemCircuitoReal(ChamarMetodoSemParametro(mep, "GetAssignedElectricalSystems")))
                        return true;
                }
                catch { }

                try
                {
                    if (ConjuntoTemCircuitoReal(ObterPropriedade(mep, "ElectricalSystems")))
                        return true;
                }
                catch { }

                // Connectors are checked last, after the three collection-based probes.
                if (ElementoPossuiCircuitoPorConectores(fi))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Looks for a circuit through the connectors. For each connector it reads its own
        /// MEPSystem and ElectricalSystem properties. Then, for every connector joined to it, it
        /// reads the same two properties and the joined connector's owner. Systems excluded by
        /// IsCircuitoVazioOuReserva do not count, and the first match returns true.
        /// </summary>
        private static bool ElementoPossuiCircuitoPorConectores(FamilyInstance fi)
        {
            try
            {
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                    return false;

                ConnectorSet conns = fi.MEPModel.ConnectorManager.Connectors;
                if (conns == null)
                    return false;

                foreach (Connector c in conns)
                {
                    if (c == null)
                        continue;

                    try
                    {
                        // The property is read by name. A value of another system type fails the
                        // cast and is ignored.
                        ElectricalSystem es = ObterPropriedade(c, "MEPSystem") as ElectricalSystem;
                        if (es != null && !IsCircuitoVazioOuReserva(es))
                            return true;
                    }
                    catch { }

                    try
                    {
                        ElectricalSystem es = ObterPropriedade(c, "ElectricalSystem") as ElectricalSystem;
                        if (es != null && !IsCircuitoVazioOuReserva(es))
                            return true;
                    }
                    catch { }

                    try
                    {
                        ConnectorSet refs = c.AllRefs;
                        // A null reference set moves on to the next connector; this continue
                        // applies to the outer loop.
                        if (refs == null)
                            continue;

                        foreach (Connector r in refs)
                        {
                            if (r == null)
                                continue;

                            try
                            {
                                ElectricalSystem es = ObterPropriedade(r, "MEPSystem") as ElectricalSystem;
                                if (es != null && !IsCircuitoVazioOuReserva(es))
                                    return true;
                            }
                            catch { }

                            try
                            {
                                ElectricalSystem es = ObterPropriedade(r, "ElectricalSystem") as ElectricalSystem;
                                if (es != null && !IsCircuitoVazioOuReserva(es))
                                    return true;
                            }
                            catch { }

                            try
                            {
                                // Also counts a joined connector whose owner is itself a
                                // qualifying electrical system.
                                ElectricalSystem es = r.Owner as ElectricalSystem;
                                if (es != null && !IsCircuitoVazioOuReserva(es))
                                    return true;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Adds an alert for each light fixture whose command id lookup returns blank, except those
        /// DeveIgnorarElementoSemCircuito rejects. Unlike the circuit check, this pass has no alert
        /// cap. Any exception ends the pass, and the alerts already added are kept.
        /// </summary>
        private static void VerificarLuminariasSemIdComando(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Element> luminarias = ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures);

                foreach (Element e in luminarias)
                {
                    if (e == null || DeveIgnorarElementoSemCircuito(e))
                        continue;

                    // A blank result also comes from any failure inside ObterIdComando, so an
                    // unreadable element gets the alert as well.
                    string idComando = ObterIdComando(e);
                    if (string.IsNullOrWhiteSpace(idComando))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Luminária sem ID de comando",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "A luminária não possui ID de comando preenchido. Isso pode impedir a identificação correta do retorno/interruptor."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds a light's command id, first through a fixed list of parameter names in list order
        /// and then by scanning every parameter. A value is accepted only if it is not blank, is
        /// not a lone '-', and does not contain the unnamed placeholder text; it is returned
        /// trimmed. Returns empty when nothing qualifies or on failure.
        /// </summary>
        private static string ObterIdComando(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                // Nomes diretos/comuns.
                string[] nomes = new string[]
                {
                    "ID do Comando", "ID do comando",
                    "Id do Comando", "Id do comando",
                    "ID Comando", "Id Comando",
                    "ID_COMANDO", "ID_Comando",
                    "BELRAVEL_ID_COMANDO", "BELRAVEL_Id_Comando",
                    "Comando",

                    "ID Interruptor", "Id Interruptor",
                    "Interruptor",

                    "Tecla", "ID da Tecla", "ID da tecla", "Id da Tecla", "Id da tecla",

                    "Switch ID", "Switch Id", "ID Switch",
                    "Switch Identifier", "Switch Code",
                    "Control ID", "Control Id", "ID Control",
                    "Control Identifier",
                    "Command ID", "Command Id", "ID Command",
                    "Command Identifier",
                    "Lighting Control ID", "Lighting Control Id"
                };

                // The first acceptable value wins, so earlier names take precedence when several
                // are filled.
                foreach (string nome in nomes)
                {
                    string valor = ObterParametroTexto(e, nome);
                    if (!string.IsNullOrWhiteSpace(valor) && valor.Trim() != "-" && !valor.Contains("<não nomeado>") && !valor.Contains("<unnamed>"))
                        return valor.Trim();
                }

                // Fallback por parâmetros cuja definição indique o conceito de comando/interruptor.
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        // Both tests are substring matches on the lowercased name: a parameter
                        // needs a command or switch word and also an id or code word. Example:
                        // 'Código Interruptor' qualifies on 'interruptor' and 'código', while
                        // 'Tipo de comando' fails the second test.
                        string nome = (p.Definition.Name ?? string.Empty).ToLowerInvariant();
                        bool candidatoComando =
                            nome.Contains("comando") ||
                            nome.Contains("interruptor") ||
                            nome.Contains("tecla") ||
                            nome.Contains("switch") ||
                            nome.Contains("control") ||
                            nome.Contains("command");

                        if (!candidatoComando)
                            continue;

                        bool candidatoId =
                            nome.Contains("id") ||
                            nome.Contains("ident") ||
                            nome.Contains("codigo") ||
                            nome.Contains("código") ||
                            nome.Contains("code");

                        if (!candidatoId)
                            continue;

                        // Non-string parameters are judged by their display text.
                        string valor = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                        if (!string.IsNullOrWhiteSpace(valor) && valor.Trim() != "-" && !valor.Contains("<não nomeado>") && !valor.Contains("<unnamed>"))
                            return valor.Trim();
                    }
                    catch { }
                }
            }
            catch { }

            return string.Empty;
        }
    }
}
