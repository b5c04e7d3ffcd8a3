/*
 * Audits the electrical circuiting of a Revit document and decides whether elements are really
 * attached to a circuit. The audit steps collect instances by category, filter out internal
 * modules and ignorable families, and append warnings to the shared result's Alertas list. Later
 * cleanup passes replace that list with a filtered copy. Circuit detection tries the MEP model's
 * system sets, then members looked up by name through reflection, then connector links, then
 * filled circuit or panel parameters. At each step, IsCircuitoVazioOuReserva discards spare, space
 * and empty systems. Nearly every step swallows exceptions and falls back to false, empty text or
 * an unchanged list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Detecta se uma instância elétrica ainda ficou conectada a um circuito, mesmo nas versões do Revit
        /// em que ElectricalSystems ou GetAssignedElectricalSystems não refletem a associação de forma confiável.
        /// </summary>
        private static bool ElementoPossuiCircuitoPorConectores(FamilyInstance fi)
        {
            // A failure anywhere outside the per-connector guards ends the scan and returns false,
            // as if no circuit were found.
            try
            {
                if (fi == null || fi.MEPModel == null || fi.MEPModel.ConnectorManager == null)
                {
                    return false;
                }

                ConnectorSet conectores = fi.MEPModel.ConnectorManager.Connectors;
                if (conectores == null)
                {
                    return false;
                }

                // Returns on the first real circuit found on any connector, so a single link is
                // enough.
                foreach (Connector conector in conectores)
                {
                    if (conector == null)
                    {
                        continue;
                    }

                    // Em algumas versões/casos, o próprio conector já expõe o sistema elétrico.
                    try
                    {
                        // MEPSystem is read by name through reflection; if the property is
                        // missing, null comes back and the next lookup runs instead of the code
                        // failing.
                        ElectricalSystem sistemaDireto = ObterPropriedade(conector, "MEPSystem") as ElectricalSystem;
                        if (sistemaDireto != null && !IsCircuitoVazioOuReserva(sistemaDireto))
                        {
                            return true;
                        }
                    }
                    catch { }

                    try
                    {
                        // Second probe on the same connector, using the ElectricalSystem property
                        // name in case MEPSystem gave nothing usable.
                        ElectricalSystem sistemaDireto = ObterPropriedade(conector, "ElectricalSystem") as ElectricalSystem;
                        if (sistemaDireto != null && !IsCircuitoVazioOuReserva(sistemaDireto))
                        {
                            return true;
                        }
                    }
                    catch { }

                    try
                    {
                        // AllRefs holds the connectors this one is joined to; the circuit often
                        // belongs to the other side of the link, so each partner gets the same
                        // three probes.
                        ConnectorSet refs = conector.AllRefs;
                        if (refs == null)
                        {
                            continue;
                        }

                        foreach (Connector refConector in refs)
                        {
                            if (refConector == null)
                            {
                                continue;
                            }

                            try
                            {
                                ElectricalSystem sistema = ObterPropriedade(refConector, "MEPSystem") as ElectricalSystem;
                                if (sistema != null && !IsCircuitoVazioOuReserva(sistema))
                                {
                                    return true;
                                }
                            }
                            catch { }

                            try
                            {
                                ElectricalSystem sistema = ObterPropriedade(refConector, "ElectricalSystem") as ElectricalSystem;
                                if (sistema != null && !IsCircuitoVazioOuReserva(sistema))
                                {
                                    return true;
                                }
                            }
                            catch { }

                            // Alguns sistemas de ponto/dado retornam o ElectricalSystem como owner do conector.
                            try
                            {
                                // Last probe for a partner connector: its owner element itself may
                                // be the circuit.
                                ElectricalSystem sistema = refConector.Owner as ElectricalSystem;
                                if (sistema != null && !IsCircuitoVazioOuReserva(sistema))
                                {
                                    return true;
                                }
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            // Reached when no connector, and no partner of any connector, leads to a circuit other
            // than spare, space or empty.
            return false;
        }

        /// <summary>
        /// Adds a "Luminária sem ID de comando" warning for each lighting fixture that survives the
        /// collection filters and the ignore rules and has no command id; any exception stops the
        /// scan and keeps the warnings added so far.
        /// </summary>
        private static void VerificarLuminariasSemIdComando(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> luminarias = ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures);

                foreach (Element elem in luminarias)
                {
                    if (elem == null)
                    {
                        continue;
                    }

                    // Internal modules and spare, empty or free-slot items are skipped here, so
                    // they never get this warning.
                    if (DeveIgnorarElementoSemCircuito(elem))
                    {
                        continue;
                    }

                    // A blank result means neither the fixed parameter names nor the name
                    // heuristic found a usable value.
                    string idComando = ObterIdComando(elem);
                    if (!string.IsNullOrWhiteSpace(idComando))
                    {
                        continue;
                    }

                    resultado.Alertas.Add(new CheckCircuitacaoAlerta
                    {
                        Severidade = "Atenção",
                        Tipo = "Luminária sem ID de comando",
                        Elemento = ObterNomeElemento(elem),
                        ElementIdValue = BelravelIdInt(elem.Id),
                        Descricao = "A luminária não possui ID de comando preenchido. Isso pode impedir a identificação correta do retorno/interruptor."
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the trimmed command id of an element, or an empty string; exact names are tried
        /// first, then a scan of all parameters by name pattern.
        /// </summary>
        private static string ObterIdComando(Element e)
        {
            try
            {
                if (e == null)
                {
                    return string.Empty;
                }

                // The order matters: the first name in this list with a usable value wins, so
                // earlier entries take priority when several are filled.
                string[] preferidos = new string[]
                {
                    "ID do Comando", "ID do comando", "Id do Comando", "Id do comando", "ID Comando", "Id Comando", "ID_COMANDO", "ID_Comando", "BELRAVEL_ID_COMANDO", "BELRAVEL_Id_Comando",

                    "Comando", "ID Interruptor", "Id Interruptor", "Interruptor", "Tecla", "ID da Tecla",
                    "ID da tecla", "Id da Tecla", "Id da tecla", "Switch ID", "Switch Id", "ID Switch",
                    "Switch Identifier", "Switch Code", "Control ID", "Control Id", "ID Control",
                    "Control Identifier", "Command ID", "Command Id", "ID Command", "Command Identifier",
                    "Lighting Control ID", "Lighting Control Id"
                };

                foreach (string nomeParametro in preferidos)
                {
                    string valor = ObterParametroTexto(e, nomeParametro);
                    // A dash or an unnamed placeholder counts as blank, so the search moves on to
                    // the next name rather than returning it.
                    if (string.IsNullOrWhiteSpace(valor) ||
                        valor.Trim() == "-" ||
                        valor.Contains("<não nomeado>") ||
                        valor.Contains("<unnamed>"))
                    {
                        continue;
                    }

                    return valor.Trim();
                }

                // Fallback pass over every parameter; the order follows the element's own
                // parameter enumeration.
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                        {
                            continue;
                        }

                        // Matching is plain substring on the lowercased name, so "id" also matches
                        // inside longer words; for example "Switch Code" passes both tests through
                        // "switch" and "code".
                        string nome = (p.Definition.Name ?? string.Empty).ToLowerInvariant();
                        bool pareceComando = nome.Contains("comando")
                                          || nome.Contains("interruptor")
                                          || nome.Contains("tecla")
                                          || nome.Contains("switch")
                                          || nome.Contains("control")
                                          || nome.Contains("command");

                        bool pareceId = nome.Contains("id")
                                     || nome.Contains("ident")
                                     || nome.Contains("codigo")
                                     || nome.Contains("código")
                                     || nome.Contains("code");

                        // Both conditions are needed, so a parameter named only "Comando" is
                        // rejected here, although the first pass accepts it by exact name.
                        if (!pareceComando || !pareceId)
                        {
                            continue;
                        }

                        // Non-text parameters are read as their formatted display value, so
                        // numeric ids come back as text.
                        string valor = p.StorageType == StorageType.String
                            ? p.AsString()
                            : p.AsValueString();

                        if (string.IsNullOrWhiteSpace(valor) ||
                            valor.Trim() == "-" ||
                            valor.Contains("<não nomeado>") ||
                            valor.Contains("<unnamed>"))
                        {
                            continue;
                        }

                        return valor.Trim();
                    }
                    catch { }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Warns about electrical equipment whose panel name is blank in both the English and
        /// Portuguese parameter and whose element Name is also blank.
        /// </summary>
        private static void VerificarPaineisSemNome(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> paineis = ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment);

                foreach (Element elem in paineis)
                {
                    if (elem == null)
                    {
                        continue;
                    }

                    string nomeElemento = elem.Name;
                    // English parameter name first, Portuguese one only when the first is missing
                    // or blank.
                    string nomePainel = ObterParametroTexto(elem, "Panel Name");

                    if (string.IsNullOrWhiteSpace(nomePainel))
                    {
                        nomePainel = ObterParametroTexto(elem, "Nome do painel");
                    }

                    // A non-empty element Name is enough to suppress the warning, even when the
                    // panel name parameter is empty.
                    if (string.IsNullOrWhiteSpace(nomePainel) && string.IsNullOrWhiteSpace(nomeElemento))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Painel sem nome",
                            Elemento = "Id " + BelravelIdInt(elem.Id).ToString(),
                            ElementIdValue = BelravelIdInt(elem.Id),
                            Descricao = "O painel/quadro não possui nome identificável."
                        });
                    }
                }
            }
            catch { }
        }


        /// <summary>
        /// Returns the instances, never the types, of one category, minus internal modules and
        /// ignored internal or spare families; on any failure it returns an empty list, so callers
        /// can iterate without null checks.
        /// </summary>
        private static List<Element> ColetarElementos(Document doc, BuiltInCategory categoria)
        {
            try
            {
                return new FilteredElementCollector(doc)
                    .OfCategory(categoria)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => !EhModuloInternoNaoListavel(e) && !DeveIgnorarFamiliaInternaOuReserva(e))
                    .ToList();
            }
            catch
            {
                return new List<Element>();
            }
        }

        /// <summary>
        /// Gathers lighting devices and electrical fixtures whose combined search text looks like a
        /// switch or control, with no duplicate ids; an empty list is returned on a null document.
        /// </summary>
        private static List<Element> ColetarComandosInterruptoresBelravel(Document doc)
        {
            List<Element> resultado = new List<Element>();

            try
            {
                if (doc == null)
                {
                    return resultado;
                }

                List<Element> candidatos = new List<Element>();

                try
                {
                    // Each category is collected in its own guard, so a failure in one still
                    // leaves the other's elements in the candidate list.
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_LightingDevices)
                            .WhereElementIsNotElementType()
                            .ToElements()
                    );
                }
                catch { }

                try
                {
                    candidatos.AddRange(
                        new FilteredElementCollector(doc)
                            .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                            .WhereElementIsNotElementType()
                            .ToElements()
                    );
                }
                catch { }

                foreach (Element e in candidatos)
                {
                    try
                    {
                        if (e == null)
                        {
                            continue;
                        }

                        // The search text covers names, type values and instance parameter names
                        // and values, so a keyword in any of them qualifies the element.
                        string tipo = NormalizarTextoCheck(GetElementSearchText(e));
                        // Checked against the normalized text: lowercase with common Portuguese
                        // accents removed, as in "Comando Bipolar Paralelo" becoming "comando
                        // bipolar paralelo".
                        bool pareceInterruptorOuComando =
                            tipo.Contains("interruptor")
                            || tipo.Contains("tecla")
                            || tipo.Contains("comando")
                            || tipo.Contains("switch")
                            || tipo.Contains("control")
                            || tipo.Contains("lighting device")
                            || tipo.Contains("bipolar simples")
                            || tipo.Contains("bipolar paralelo")
                            || tipo.Contains("paralelo")
                            || tipo.Contains("intermediario")
                            || tipo.Contains("intermediário")
                            || tipo.Contains("three way")
                            || tipo.Contains("three-way")
                            || tipo.Contains("two way")
                            || tipo.Contains("two-way")
                            || tipo.Contains("four way")
                            || tipo.Contains("four-way");

                        if (!pareceInterruptorOuComando)
                        {
                            continue;
                        }

                        // Duplicates are removed by a linear scan of the ids already kept, so the
                        // first occurrence is kept and later ones are dropped.
                        if (!resultado.Any(x => x != null && x.Id != null && x.Id.Equals(e.Id)))
                        {
                            resultado.Add(e);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return resultado;
        }

        /// <summary>
        /// True when a family instance has a real circuit, meaning one that is not spare, space or
        /// empty. The checks run from the most direct API to parameter values, and the first
        /// positive answer wins.
        /// </summary>
        private static bool ElementoPossuiCircuito(Element e)
        {
            try
            {
                if (e == null)
                {
                    return false;
                }

                FamilyInstance fi = e as FamilyInstance;
                if (fi == null)
                {
                    return false;
                }

                MEPModel mep = fi.MEPModel;
                if (mep == null)
                {
                    return false;
                }

                // Versões recentes da API podem retornar sistemas em conjuntos diferentes.
                try
                {
                    // Typed API call; if it throws or yields only spare, space or empty systems,
                    // the reflective lookups below still run.
                    ISet<ElectricalSystem> sistemas = mep.GetElectricalSystems();
                    if (sistemas != null)
                    {
                        foreach (ElectricalSystem sistema in sistemas)
                        {
                            if (sistema != null && !IsCircuitoVazioOuReserva(sistema))
                            {
                                return true;
                            }
                        }
                    }
                }
                catch { }

                try
                {
                    // Called by name with no arguments through reflection; if no such method
                    // exists, null is returned and ConjuntoTemCircuitoReal answers false.
                    object assigned = ChamarMetodoSemParametro(mep, "GetAssignedElectricalSystems");
                    if (ConjuntoTemCircuitoReal(assigned))
                    {
                        return true;
                    }
                }
                catch { }

                try
                {
                    // Same idea for a property named ElectricalSystems, read by name through
                    // reflection.
                    object propAssigned = ObterPropriedade(mep, "ElectricalSystems");
                    if (ConjuntoTemCircuitoReal(propAssigned))
                    {
                        return true;
                    }
                }
                catch { }

                // Final fallback: a filled circuit or panel parameter counts as a circuit, even
                // with no system object found.
                if (ElementoTemParametroDeCircuitoPreenchido(e))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True when the object enumerates at least one ElectricalSystem that is not spare, space
        /// or empty; items of other types are ignored, and a non-enumerable value gives false.
        /// </summary>
        private static bool ConjuntoTemCircuitoReal(object obj)
        {
            try
            {
                if (obj == null)
                {
                    return false;
                }

                IEnumerable enumerable = obj as IEnumerable;
                if (enumerable == null)
                {
                    return false;
                }

                foreach (object item in enumerable)
                {
                    ElectricalSystem sistema = item as ElectricalSystem;
                    if (sistema != null && !IsCircuitoVazioOuReserva(sistema))
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Recognises a spare circuit either by its native circuit type or by a notes value equal
        /// to the marker constant; the two tests are independent.
        /// </summary>
        private static bool EhCircuitoReservaNativoOuBelravel(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                {
                    return false;
                }

                // Regra principal: circuito nativo configurado como RESERVA.
                try
                {
                    // If reading CircuitType throws, the catch repeats the test through reflection
                    // and compares the enum's text with "Spare", ignoring case.
                    if (sistema.CircuitType == CircuitType.Spare)
                    {
                        return true;
                    }
                }
                catch
                {
                    try
                    {
                        PropertyInfo prop = sistema.GetType().GetProperty("CircuitType");
                        object valor = prop != null ? prop.GetValue(sistema, null) : null;
                        if (valor != null && string.Equals(valor.ToString(), "Spare", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch { }
                }

                // Marcador caso o circuito reserva tenha sido criado por fluxo antigo de nota.
                try
                {
                    // The notes value is trimmed and compared without case with the marker
                    // constant, so the marker followed by spaces still matches.
                    Parameter pNota = sistema.get_Parameter(BuiltInParameter.RBS_ELEC_NOTES_PARAM);
                    string nota = pNota != null ? (pNota.AsString() ?? pNota.AsValueString() ?? string.Empty) : string.Empty;
                    if (string.Equals(nota.Trim(), BELRAVEL_RESERVA_NATIVA_NOTA, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch { }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True only for circuits of type Space; unlike spare circuits there is no notes marker for
        /// this case.
        /// </summary>
        private static bool EhEspacoLivreNativo(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                {
                    return false;
                }

                // Espaço Livre deve ser preservado como circuito, porém não é pendência.
                try
                {
                    return sistema.CircuitType == CircuitType.Space;
                }
                catch
                {
                    // Reflective fallback used only when the typed read throws; the enum's name is
                    // compared with "Space" without case.
                    try
                    {
                        PropertyInfo prop = sistema.GetType().GetProperty("CircuitType");
                        object valor = prop != null ? prop.GetValue(sistema, null) : null;
                        return valor != null && string.Equals(valor.ToString(), "Space", StringComparison.OrdinalIgnoreCase);
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Decides whether a system should be treated as no circuit at all. Null, spare and space
        /// systems always count as such. Other systems count only when they have no elements, no
        /// name, no number and no load.
        /// </summary>
        private static bool IsCircuitoVazioOuReserva(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                {
                    return true;
                }

                // Spare and space systems return here, before any of their parameters are read.
                if (EhCircuitoReservaNativoOuBelravel(sistema) || EhEspacoLivreNativo(sistema))
                {
                    return true;
                }

                // The cast reaches the Element's Name; a missing value becomes empty so the tests
                // below never see null.
                string name = ((Element)sistema).Name ?? string.Empty;

                string numero = ObterParametroTexto(sistema, "Circuit Number");
                if (string.IsNullOrWhiteSpace(numero))
                {
                    numero = ObterParametroTexto(sistema, "Número do circuito");
                }

                string carga = ObterParametroTexto(sistema, "Load Name");
                if (string.IsNullOrWhiteSpace(carga))
                {
                    carga = ObterParametroTexto(sistema, "Nome da carga");
                }

                // The default name "Power Circuit" is handled like a missing name; for example, a
                // system named "Power Circuit" with no number, no load and zero elements returns
                // true.
                bool semNome = string.IsNullOrWhiteSpace(name) || name.Contains("<não nomeado>") || name.Equals("Power Circuit", StringComparison.OrdinalIgnoreCase);
                bool semNumero = string.IsNullOrWhiteSpace(numero) || numero.Contains("<não nomeado>");
                bool semCarga = string.IsNullOrWhiteSpace(carga) || carga.Contains("<não nomeado>");

                // If reading Elements throws, the system is treated as having no elements.
                bool semElementos = false;
                try
                {
                    ElementSet elementos = sistema.Elements;
                    semElementos = elementos == null || elementos.Size == 0;
                }
                catch
                {
                    semElementos = true;
                }

                // All four conditions must hold; a circuit with zero elements but a number such as
                // "5" still counts as a real circuit.
                if (semElementos && semNome && semNumero && semCarga)
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Replaces the alert list with a copy without alerts that point to spare circuits; alerts
        /// without an id, on other elements, or whose check throws are kept.
        /// </summary>
        private static void RemoverAlertasDeCircuitosReservaNativos(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null || resultado.Alertas == null || resultado.Alertas.Count == 0)
                {
                    return;
                }

                // The new list is assigned only after ToList finishes, so an exception during
                // filtering leaves the original list in place.
                resultado.Alertas = resultado.Alertas.Where(alerta =>
                {
                    // Ids of zero or less mean the alert is not tied to an element, so it is
                    // always kept.
                    if (alerta == null || alerta.ElementIdValue <= 0)
                    {
                        return true;
                    }

                    try
                    {
                        ElementId id = BelravelElementId(alerta.ElementIdValue);
                        ElectricalSystem sistema = doc.GetElement(id) as ElectricalSystem;
                        return sistema == null || !EhCircuitoReservaNativoOuBelravel(sistema);
                    }
                    catch
                    {
                        return true;
                    }
                }).ToList();
            }
            catch { }
        }

        /// <summary>
        /// Replaces the alert list with a copy without alerts whose element is an internal,
        /// non-listable module.
        /// </summary>
        private static void RemoverAlertasDeModulosInternosNaoListaveis(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null || resultado.Alertas == null || resultado.Alertas.Count == 0)
                {
                    return;
                }

                resultado.Alertas = resultado.Alertas.Where(a =>
                {
                    if (a == null || a.ElementIdValue <= 0)
                    {
                        return true;
                    }

                    // When the id no longer resolves, GetElement gives null, and
                    // EhModuloInternoNaoListavel returns true for null, so that alert is removed
                    // as well.
                    Element e = doc.GetElement(BelravelElementId(a.ElementIdValue));
                    return !EhModuloInternoNaoListavel(e);
                }).ToList();
            }
            catch { }
        }

        /// <summary>
        /// True for null elements and for elements whose normalized search text contains one of the
        /// internal-module markers, such as "modulo de tecla".
        /// </summary>
        private static bool EhModuloInternoNaoListavel(Element e)
        {
            try
            {
                if (e == null)
                {
                    return true;
                }

                string txt = NormalizarTextoCheck(GetElementSearchText(e));

                // The markers are written without accents because they are matched against
                // normalized text; "Módulo de Tomada" becomes "modulo de tomada" and matches.
                if (txt.Contains("nao listavel")
                    || txt.Contains("naolistavel")
                    || txt.Contains("x.modulo")
                    || txt.Contains("x modulo")
                    || txt.Contains("modulo de tomada")
                    || txt.Contains("modulo de tecla")
                    || txt.Contains("modulo de interruptor")
                    || txt.Contains("modulo interno"))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns the trimmed, lowercase text with common Portuguese accented vowels and "ç"
        /// replaced by their plain letters; blank input gives an empty string.
        /// </summary>
        private static string NormalizarTextoCheck(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto))
                {
                    return string.Empty;
                }

                // Only the listed characters are replaced, and only after lowercasing, so for
                // example "Intermediário" becomes "intermediario".
                return texto.Trim()
                    .ToLowerInvariant()
                    .Replace("ç", "c")
                    .Replace("ã", "a")
                    .Replace("á", "a")
                    .Replace("à", "a")
                    .Replace("â", "a")
                    .Replace("é", "e")
                    .Replace("ê", "e")
                    .Replace("í", "i")
                    .Replace("ó", "o")
                    .Replace("ô", "o")
                    .Replace("õ", "o")
                    .Replace("ú", "u");
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True when an element should stay out of the command-id check: null, an internal module,
        /// or text that marks a spare, empty or free position.
        /// </summary>
        private static bool DeveIgnorarElementoSemCircuito(Element e)
        {
            try
            {
                if (e == null)
                {
                    return true;
                }

                string txt = NormalizarTextoCheck(GetElementSearchText(e));

                // The module test is run first; the keyword list below only matters for elements
                // that are not modules.
                if (EhModuloInternoNaoListavel(e))
                {
                    return true;
                }

                // "Reserva" foi descontinuada como família física. Reserva agora é circuito nativo e não entra aqui.
                // A posição livre continua sendo ignorada nesta etapa de ID de comando quando vier como Posição Livre.
                if (txt.Contains("reserva")
                    || txt.Contains("spare")
                    || txt.Contains("vazio")
                    || txt.Contains("empty")
                    || txt.Contains("posicao livre")
                    || txt.Contains("posição livre")
                    || txt.Contains("slot livre")
                    || txt.Contains("empty slot"))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Verifica parâmetros estruturados que normalmente preenchem o vínculo com circuito.
        /// Usado apenas como suporte quando o parâmetro interno do MEP não responde de forma confiável.
        /// </summary>
        private static bool ElementoTemParametroDeCircuitoPreenchido(Element e)
        {
            try
            {
                if (e == null)
                {
                    return false;
                }

                // Tracked separately, but either flag alone is enough for the result to be true.
                bool itemTemCircuito = false;
                bool itemTemPainel = false;

                string[] nomesItemCircuito = new string[]
                {
                    // Parâmetro padrão/Número do circuito
                    "BELRAVEL_Circuito", 
                    "BELRAVEL_Numero_Circuito", 
                    "V8_Numero_Circuito", 
                    "Circuit Number", "Número do circuito", "Numero do circuito", "Número do Circuito", "Numero do Circuito", "Circuito", "Circuit",
                    "Circuit Name","Nº Circuito", "N° Circuito", "Nº do circuito",
                    "N° do circuito", "No. do circuito", "Number", "CIR", "Cir", "CKT", "CCT", "CIRC"
                };

                string[] nomesPainel = new string[]
                {
                    "Panel", "Panel Name", "Painel", "Nome do painel", "Quadro"
                };

                // LookupParameter looks up each name in turn, and the loop stops at the first one
                // holding a usable value.
                foreach (string nomeParam in nomesItemCircuito)
                {
                    Parameter p = e.LookupParameter(nomeParam);
                    if (ParametroCircuitoFortePareceValido(p))
                    {
                        itemTemCircuito = true;
                        break;
                    }
                }

                foreach (string nomeParam in nomesPainel)
                {
                    Parameter p = e.LookupParameter(nomeParam);
                    if (ParametroCircuitoFortePareceValido(p))
                    {
                        itemTemPainel = true;
                        break;
                    }
                }

                // A filled panel reference alone counts as connected, even if no circuit number
                // parameter was found.
                return itemTemCircuito || itemTemPainel;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Judges whether one parameter holds a usable circuit or panel value, using a different
        /// rule for each storage type.
        /// </summary>
        private static bool ParametroCircuitoFortePareceValido(Parameter p)
        {
            try
            {
                if (p == null || !p.HasValue)
                {
                    return false;
                }

                // Element references must point to a positive id, so an empty reference is
                // rejected.
                if (p.StorageType == StorageType.ElementId)
                {
                    return BelravelIdInt(p.AsElementId()) > 0;
                }

                if (p.StorageType == StorageType.Integer)
                {
                    return p.AsInteger() > 0;
                }

                // Doubles and remaining types fall through to their formatted display string and
                // the text rules.
                string valor = p.StorageType == StorageType.String
                    ? p.AsString()
                    : p.AsValueString();

                if (ValorParametroCircuitoPareceValido(valor))
                {
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Rejects blank, dash, zero and placeholder texts; for example "-", "0" and "None" fail,
        /// while "QD1-3" passes.
        /// </summary>
        private static bool ValorParametroCircuitoPareceValido(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor))
                {
                    return false;
                }

                string v = valor.Trim().ToLowerInvariant();

                // These tests are substring matches, so any value containing "none" or "nenhum"
                // anywhere is rejected.
                if (v == "-" ||
                    v == "0" ||
                    v.Contains("<não nomeado>") ||
                    v.Contains("<unnamed>") ||
                    v.Contains("none") ||
                    v.Contains("nenhum"))
                {
                    return false;
                }

                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Calls a public parameterless instance method by name through reflection; a missing
        /// method or any exception gives null.
        /// </summary>
        private static object ChamarMetodoSemParametro(object obj, string methodName)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(methodName))
                {
                    return null;
                }

                // Type.EmptyTypes selects only the overload that takes no arguments.
                MethodInfo m = obj.GetType().GetMethod(methodName, Type.EmptyTypes);
                if (m == null)
                {
                    return null;
                }

                return m.Invoke(obj, null);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Reads a public property by name through reflection, returning null when it is missing or
        /// when the lookup or the read throws.
        /// </summary>
        private static object ObterPropriedade(object obj, string propertyName)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propertyName))
                {
                    return null;
                }

                PropertyInfo p = obj.GetType().GetProperty(propertyName);
                if (p == null)
                {
                    return null;
                }

                return p.GetValue(obj, null);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// True when the object is a collection with a Count above zero, or an enumerable that
        /// yields at least one non-null item.
        /// </summary>
        private static bool ConjuntoTemItens(object obj)
        {
            try
            {
                if (obj == null)
                {
                    return false;
                }

                // ICollection is tested first, so a non-empty collection counts even if all of its
                // items are null.
                ICollection icoll = obj as ICollection;
                if (icoll != null)
                {
                    return icoll.Count > 0;
                }

                IEnumerable enumerable = obj as IEnumerable;
                if (enumerable != null)
                {
                    foreach (object o in enumerable)
                    {
                        if (o != null)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Builds the lowercase text searched by the keyword rules. It concatenates the instance
        /// name, the type name and values, and the instance parameter names and values, separated
        /// by spaces.
        /// </summary>
        private static string GetElementSearchText(Element e)
        {
            try
            {
                if (e == null)
                {
                    return string.Empty;
                }

                // Each source has its own guard, so a failure in one keeps whatever text was
                // gathered before it.
                string txt = string.Empty;

                try
                {
                    txt += " " + (e.Name ?? string.Empty);
                }
                catch { }

                try
                {
                    // Type values are added without their parameter names, so a type parameter's
                    // name never matches a keyword.
                    Element t = e.Document.GetElement(e.GetTypeId());
                    if (t != null)
                    {
                        txt += " " + (t.Name ?? string.Empty);

                        foreach (Parameter p in t.Parameters)
                        {
                            try
                            {
                                if (p == null || p.Definition == null)
                                {
                                    continue;
                                }

                                string val = p.StorageType == StorageType.String
                                    ? p.AsString()
                                    : p.AsValueString();

                                if (!string.IsNullOrWhiteSpace(val))
                                {
                                    txt += " " + val;
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                try
                {
                    // Instance parameter names are added even when their value is blank, so an
                    // element that has a parameter named with a keyword matches regardless of its
                    // value.
                    foreach (Parameter p in e.Parameters)
                    {
                        try
                        {
                            if (p == null || p.Definition == null)
                            {
                                continue;
                            }

                            txt += " " + p.Definition.Name;

                            string val = p.StorageType == StorageType.String
                                ? p.AsString()
                                : p.AsValueString();

                            if (!string.IsNullOrWhiteSpace(val))
                            {
                                txt += " " + val;
                            }
                        }
                        catch { }
                    }
                }
                catch { }

                // Only lowercased here; accent removal is left to NormalizarTextoCheck.
                return txt.ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }
        /// <summary>
        /// Builds a readable circuit label from its number, its name or load, and its id; for
        /// example number "3", name "Iluminação" and id 12345 give "3 - Iluminação | Id 12345".
        /// </summary>
        private static string ObterNomeCircuito(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                {
                    return "Circuito desconhecido";
                }

                string numero = ObterParametroTexto(sistema, "Circuit Number");
                if (string.IsNullOrWhiteSpace(numero))
                {
                    numero = ObterParametroTexto(sistema, "Número do circuito");
                }

                // An unnamed or blank circuit name is replaced by the English load name when one
                // exists; only the English load name is tried here.
                string nome = ((Element)sistema).Name;
                if (string.IsNullOrWhiteSpace(nome) || nome.Contains("<não nomeado>"))
                {
                    string carga = ObterParametroTexto(sistema, "Load Name");
                    if (!string.IsNullOrWhiteSpace(carga))
                    {
                        nome = carga;
                    }
                }

                string id = "Id " + BelravelIdInt(((Element)sistema).Id);

                // The format depends on what is present; with no number and no name the label is
                // "Circuito Id 12345".
                if (!string.IsNullOrWhiteSpace(numero) && !string.IsNullOrWhiteSpace(nome))
                {
                    return numero + " - " + nome + " | " + id;
                }

                if (!string.IsNullOrWhiteSpace(numero))
                {
                    return "Circuito " + numero + " | " + id;
                }

                if (!string.IsNullOrWhiteSpace(nome))
                {
                    return nome + " | " + id;
                }

                return "Circuito " + id;
            }
            catch
            {
                return "Circuito desconhecido";
            }
        }

        /// <summary>
        /// Builds an element label from its mark and name, for example "L1 - Luminária | Id 200";
        /// without a mark it is "Luminária | Id 200", and with neither only "Id 200".
        /// </summary>
        private static string ObterNomeElemento(Element e)
        {
            try
            {
                if (e == null)
                {
                    return "Elemento desconhecido";
                }

                // The English "Mark" parameter is tried first and the Portuguese "Marca" only when
                // it is blank.
                string nome = e.Name;
                string mark = ObterParametroTexto(e, "Mark");

                if (string.IsNullOrWhiteSpace(mark))
                {
                    mark = ObterParametroTexto(e, "Marca");
                }

                if (!string.IsNullOrWhiteSpace(mark) && !string.IsNullOrWhiteSpace(nome))
                {
                    return mark + " - " + nome + " | Id " + BelravelIdInt(e.Id);
                }

                if (!string.IsNullOrWhiteSpace(nome))
                {
                    return nome + " | Id " + BelravelIdInt(e.Id);
                }

                return "Id " + BelravelIdInt(e.Id);
            }
            catch
            {
                return "Elemento desconhecido";
            }
        }

        /// <summary>
        /// Returns a parameter's text by display name, or an empty string, never null, so callers
        /// can chain IsNullOrWhiteSpace checks.
        /// </summary>
        private static string ObterParametroTexto(Element e, string nomeParametro)
        {
            try
            {
                if (e == null || string.IsNullOrWhiteSpace(nomeParametro))
                {
                    return string.Empty;
                }

                // LookupParameter matches the display name, so the same value is reached under its
                // English or Portuguese name only when callers try both.
                Parameter p = e.LookupParameter(nomeParametro);
                if (p == null)
                {
                    return string.Empty;
                }

                // Text parameters give their raw string; other storage types give their formatted
                // value with units.
                if (p.StorageType == StorageType.String)
                {
                    return p.AsString() ?? string.Empty;
                }
                else
                {
                    return p.AsValueString() ?? string.Empty;
                }
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
