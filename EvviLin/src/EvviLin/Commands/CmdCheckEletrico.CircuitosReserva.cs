/*
 * Decides which electrical elements and circuits in a Revit model count as real, spare, empty or
 * internal modules, and builds display names and fix suggestions for the electrical check's
 * alerts. Elements are gathered by category and first filtered through the internal-module and
 * reserve checks, then matched against their electrical systems, with parameter-name fallbacks in
 * English and Portuguese. Two post-passes rewrite resultado.Alertas in place, dropping alerts that
 * point at spare circuits or non-listable modules, so they must run after the alerts are produced.
 * Nearly every helper swallows exceptions and falls back to false, null or an empty value, so a
 * model or API failure shows up as "nothing found" rather than as an error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Application = Autodesk.Revit.ApplicationServices.Application;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        /// <summary>
        /// Adds a "Painel sem nome" alert only when the element's Name and both the English and
        /// Portuguese panel-name parameters are blank; any one of them filled is enough to skip the
        /// panel.
        /// </summary>
        private static void VerificarPaineisSemNome(Document doc, CheckEletricoResultado resultado)
        {
            // The try wraps the whole loop, so one failing panel stops the check for every panel
            // after it without any alert or message.
            try
            {
                foreach (var p in ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment))
                {
                    if (p == null) continue;
                    string nomeElemento = p.Name;
                    string nomeParametro = ObterParametroTexto(p, "Panel Name");
                    // The Portuguese parameter name is only tried when the English one is missing
                    // or blank, so models in either language are covered.
                    if (string.IsNullOrWhiteSpace(nomeParametro)) nomeParametro = ObterParametroTexto(p, "Nome do painel");
                    if (!string.IsNullOrWhiteSpace(nomeParametro) || !string.IsNullOrWhiteSpace(nomeElemento)) continue;
                    resultado.Alertas.Add(new CheckEletricoAlerta { Severidade = "Atenção", Tipo = "Painel sem nome", Elemento = "Id " + BelravelIdInt(p.Id), ElementIdValue = BelravelIdInt(p.Id), Descricao = "O painel/quadro não possui nome identificável." });
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns instances only, never types, of the given category with internal modules and
        /// ignored families removed; any collector failure yields an empty list, so callers cannot
        /// tell an error from an empty model.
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
        /// Gathers switch-like devices from lighting devices and electrical fixtures that carry a
        /// command id and whose search text contains one of the switch keywords. The result is
        /// empty on a null document, and each category query and each element is guarded on its
        /// own, so one failure does not drop the other category or the remaining elements.
        /// </summary>
        private static List<Element> ColetarComandosInterruptoresBelravel(Document doc)
        {
            var comandos = new List<Element>();

            try
            {
                if (doc == null) return comandos;

                var candidatos = new List<Element>();

                try
                {
                    candidatos.AddRange(new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_LightingDevices)
                        .WhereElementIsNotElementType()
                        .ToElements());
                }
                catch { }

                try
                {
                    candidatos.AddRange(new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_ElectricalFixtures)
                        .WhereElementIsNotElementType()
                        .ToElements());
                }
                catch { }

                foreach (var e in candidatos)
                {
                    try
                    {
                        if (e == null) continue;

                        // Elements without a command id are skipped before the more expensive text
                        // build, since only devices that can be paired to a luminaire are of
                        // interest.
                        string idComandoEncontrado = ObterIdComando(e);
                        if (string.IsNullOrWhiteSpace(idComandoEncontrado))
                            continue;

                        // After normalization the text is lowercase and unaccented, so
                        // "Interruptor Intermediário" becomes "interruptor intermediario" and
                        // matches the plain keywords.
                        string texto = NormalizarTextoCheck(GetElementSearchText(e));

                        bool pareceComando =
                            texto.Contains("interruptor") ||
                            texto.Contains("tecla") ||
                            texto.Contains("comando") ||
                            texto.Contains("switch") ||
                            texto.Contains("control") ||
                            texto.Contains("lighting device") ||
                            texto.Contains("bipolar simples") ||
                            texto.Contains("bipolar paralelo") ||
                            texto.Contains("paralelo") ||
                            texto.Contains("intermediario") ||
                            texto.Contains("intermediário") ||
                            texto.Contains("three way") ||
                            texto.Contains("three-way") ||
                            texto.Contains("two way") ||
                            texto.Contains("two-way") ||
                            texto.Contains("four way") ||
                            texto.Contains("four-way");

                        if (!pareceComando)
                            continue;

                        // Keeps each element id at most once by a linear scan of the list already
                        // collected, so the first occurrence wins and the order of the candidates
                        // is kept.
                        if (!comandos.Any(c =>
                                c != null &&
                                c.Id != null &&
                                c.Id.Equals(e.Id)))
                        {
                            comandos.Add(e);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return comandos;
        }

        /// <summary>
        /// Answers whether a family instance is tied to a real circuit, trying in order the native
        /// electrical systems, two members looked up by reflection, and finally the circuit and
        /// panel parameters. Non-family-instance elements and instances without an MEP model return
        /// false, and spare, space or empty circuits never count.
        /// </summary>
        private static bool ElementoPossuiCircuito(Element e)
        {
            try
            {
                if (e == null) return false;

                var fi = e as FamilyInstance;
                if (fi == null) return false;

                MEPModel mm = fi.MEPModel;
                if (mm == null) return false;

                try
                {
                    // The first source with any real circuit ends the search; spare and empty
                    // systems are skipped so an element sitting only on a reserve still falls
                    // through to the later checks.
                    var sistemas = mm.GetElectricalSystems();
                    if (sistemas != null)
                    {
                        foreach (var s in sistemas)
                        {
                            if (s != null && !IsCircuitoVazioOuReserva(s)) return true;
                        }
                    }
                }
                catch { }

                try
                {
                    // The method is found by name through reflection, so when the runtime MEP
                    // model has no such parameterless method the call returns null and this step
                    // counts as no circuit.
                    if (ConjuntoTemCircuitoReal(ChamarMetodoSemParametro(mm, "GetAssignedElectricalSystems"))) return true;
                }
                catch { }

                try
                {
                    if (ConjuntoTemCircuitoReal(ObterPropriedade(mm, "ElectricalSystems"))) return true;
                }
                catch { }

                // The parameter check is the last fallback, letting an element whose circuit is
                // only written in a text or id parameter still count as circuited.
                if (ElementoTemParametroDeCircuitoPreenchido(e)) return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks any enumerable and returns true at the first item that is an ElectricalSystem and
        /// not empty or spare; non-enumerable input, null and items of other types all give false.
        /// </summary>
        private static bool ConjuntoTemCircuitoReal(object obj)
        {
            try
            {
                if (obj == null) return false;

                var lista = obj as IEnumerable;
                if (lista == null) return false;

                foreach (var item in lista)
                {
                    var sistema = item as ElectricalSystem;
                    if (sistema != null && !IsCircuitoVazioOuReserva(sistema))
                        return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A circuit is a reserve either when its native CircuitType is Spare or when its circuit
        /// notes, trimmed, equal BELRAVEL_RESERVA_NATIVA_NOTA ignoring case; either test alone is
        /// enough.
        /// </summary>
        private static bool EhCircuitoReservaNativoOuBelravel(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null) return false;

                try
                {
                    if (sistema.CircuitType == CircuitType.Spare) return true;
                }
                catch
                {
                    // If reading CircuitType directly throws, the same property is read through
                    // reflection and its enum name compared as text, so the Spare test still works
                    // when the typed read fails.
                    try
                    {
                        var pi = sistema.GetType().GetProperty("CircuitType");
                        var v = pi != null ? pi.GetValue(sistema, null) : null;
                        if (v != null && string.Equals(v.ToString(), "Spare", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }

                try
                {
                    var p = sistema.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES);
                    // AsString is tried before AsValueString, and a missing parameter or null
                    // value becomes an empty string so the comparison below never sees null.
                    string nota = p == null ? string.Empty : (p.AsString() ?? p.AsValueString() ?? string.Empty);

                    if (string.Equals(nota.Trim(), BELRAVEL_RESERVA_NATIVA_NOTA, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True only for a native Space circuit, which marks a free panel slot; the reflection
        /// fallback mirrors the one used for Spare, and any failure gives false.
        /// </summary>
        private static bool EhEspacoLivreNativo(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null) return false;

                try
                {
                    return sistema.CircuitType == CircuitType.Space;
                }
                catch
                {
                    try
                    {
                        var pi = sistema.GetType().GetProperty("CircuitType");
                        var v = pi != null ? pi.GetValue(sistema, null) : null;
                        return v != null && string.Equals(v.ToString(), "Space", StringComparison.OrdinalIgnoreCase);
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Treats null, spare and space circuits as empty, and otherwise counts a circuit as empty
        /// only when it has no elements and its name, number and load all look blank.
        /// </summary>
        private static bool IsCircuitoVazioOuReserva(ElectricalSystem sistema)
        {
            try
            {
                // Null counts as empty here, so callers such as ConjuntoTemCircuitoReal never
                // treat a missing system as a real circuit.
                if (sistema == null) return true;
                if (EhCircuitoReservaNativoOuBelravel(sistema) || EhEspacoLivreNativo(sistema)) return true;

                string nome = sistema.Name ?? string.Empty;
                string numero = ObterParametroTexto(sistema, "Circuit Number");
                if (string.IsNullOrWhiteSpace(numero)) numero = ObterParametroTexto(sistema, "Número do circuito");

                string carga = ObterParametroTexto(sistema, "Load Name");
                if (string.IsNullOrWhiteSpace(carga)) carga = ObterParametroTexto(sistema, "Nome da carga");

                // A name of exactly "Power Circuit", case ignored, or one containing "<não
                // nomeado>" is treated like a blank name, so a default-named circuit can still be
                // judged empty.
                bool nomeVazio = string.IsNullOrWhiteSpace(nome) || nome.Contains("<não nomeado>") || nome.Equals("Power Circuit", StringComparison.OrdinalIgnoreCase);
                bool numeroVazio = string.IsNullOrWhiteSpace(numero) || numero.Contains("<não nomeado>");
                bool cargaVazia = string.IsNullOrWhiteSpace(carga) || carga.Contains("<não nomeado>");

                bool semElementosAtribuidos = false;
                try
                {
                    var elementos = sistema.Elements;
                    // The flag is true when the circuit has at least one element; a failed read
                    // leaves it false, which then lets the blank-text test alone decide.
                    semElementosAtribuidos = elementos != null && elementos.Size > 0;
                }
                catch { semElementosAtribuidos = false; }

                // Example: a circuit with no elements, name "Power Circuit", no number and no load
                // name returns true; the same circuit with one connected device returns false.
                if (!semElementosAtribuidos && nomeVazio && numeroVazio && cargaVazia) return true;
            }
            catch { }

            return false;
        }


        /// <summary>
        /// Rebuilds resultado.Alertas without alerts whose element id resolves to a spare or
        /// notes-marked reserve circuit. Alerts with no id, id zero or below, an id that is not an
        /// electrical system, or a lookup that throws are kept.
        /// </summary>
        private static void RemoverAlertasDeCircuitosReservaNativos(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                // Returns early on a null document, null result or empty list, leaving
                // resultado.Alertas untouched rather than replacing it.
                if (doc == null || resultado == null || resultado.Alertas == null || resultado.Alertas.Count == 0) return;

                // The filter produces a new list assigned back to resultado.Alertas, keeping the
                // order of the alerts that survive.
                resultado.Alertas = resultado.Alertas
                    .Where(alerta =>
                    {
                        if (alerta == null || alerta.ElementIdValue <= 0) return true;

                        try
                        {
                            var e = doc.GetElement(BelravelElementId(alerta.ElementIdValue)) as ElectricalSystem;
                            if (e == null) return true;

                            // Reserva/Nova Reserva nativo NÃO deve aparecer nos itens do check.
                            return !EhCircuitoReservaNativoOuBelravel(e);
                        }
                        catch
                        {
                            return true;
                        }
                    })
                    .ToList();
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds resultado.Alertas without alerts that point at internal non-listable modules;
        /// alerts without a positive id are kept.
        /// </summary>
        private static void RemoverAlertasDeModulosInternosNaoListaveis(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null || resultado.Alertas == null || resultado.Alertas.Count == 0) return;

                resultado.Alertas = resultado.Alertas
                    .Where(a =>
                    {
                        if (a == null || a.ElementIdValue <= 0) return true;

                        // When the lookup yields no element the alert is dropped, because a null
                        // element counts as non-listable in EhModuloInternoNaoListavel. Any
                        // exception here aborts the whole filter and leaves the list as it was.
                        var e = doc.GetElement(BelravelElementId(a.ElementIdValue));
                        return !EhModuloInternoNaoListavel(e);
                    })
                    .ToList();
            }
            catch { }
        }

        /// <summary>
        /// Matches internal module markers in the element's normalized search text; null returns
        /// true, while a failure while reading the text returns false.
        /// </summary>
        private static bool EhModuloInternoNaoListavel(Element e)
        {
            try
            {
                if (e == null) return true;
                string texto = NormalizarTextoCheck(GetElementSearchText(e));

                if (texto.Contains("nao listavel") ||
                    texto.Contains("naolistavel") ||
                    texto.Contains("x.modulo") ||
                    texto.Contains("x modulo") ||
                    texto.Contains("modulo de tomada") ||
                    texto.Contains("modulo de tecla") ||
                    texto.Contains("modulo de interruptor") ||
                    texto.Contains("modulo interno"))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Trims, lowercases with the invariant culture and replaces the listed Portuguese accented
        /// vowels and ç with plain letters; blank input and any failure give an empty string.
        /// Example: " Posição Livre " becomes "posicao livre".
        /// </summary>
        private static string NormalizarTextoCheck(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return string.Empty;
                return texto
                    .Trim()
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
            catch { return string.Empty; }
        }

        /// <summary>
        /// Decides that an element lacking a circuit should not raise an alert: null, internal
        /// modules, and anything whose search text mentions reserve, spare, empty or a free slot.
        /// </summary>
        private static bool DeveIgnorarElementoSemCircuito(Element e)
        {
            try
            {
                if (e == null) return true;
                string texto = NormalizarTextoCheck(GetElementSearchText(e));
                if (EhModuloInternoNaoListavel(e)) return true;

                // Reserva/Spare/Vazio/Empty Slot não são falta real de circuito:
                // se estão no DB, devem ser tratadas como reserva técnica pela tabela/nativo.
                if (texto.Contains("reserva") ||
                    texto.Contains("spare") ||
                    texto.Contains("vazio") ||
                    texto.Contains("empty") ||
                    texto.Contains("posicao livre") ||
                    texto.Contains("posição livre") ||
                    texto.Contains("slot livre") ||
                    texto.Contains("empty slot"))
                    return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// True when any of the listed circuit-number parameters or any listed panel parameter
        /// holds a value that looks real; panel alone is enough. Broad names such as "Number" count
        /// too, so a positive integer in such a parameter is accepted as a circuit.
        /// </summary>
        private static bool ElementoTemParametroDeCircuitoPreenchido(Element e)
        {
            try
            {
                if (e == null) return false;

                bool temCircuitoReal = false;
                bool temPainelReal = false;

                string[] circuitoParams = new[]
                {
                    "BELRAVEL_Circuito", "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito",
                    "Circuit Number", "Número do circuito", "Numero do circuito",
                    "Número do Circuito", "Numero do Circuito", "Circuito", "Circuit",
                    "Circuit Name", "Nº Circuito", "N° Circuito", "Nº do circuito",
                    "N° do circuito", "No. do circuito", "Number", "CIR", "Cir", "CKT", "CCT", "CIRC"
                };

                string[] painelParams = new[]
                {
                    "Panel", "Panel Name", "Painel", "Nome do painel", "Quadro"
                };

                // Names are tried in list order and the first valid one stops the loop;
                // LookupParameter returns null for names the element lacks, which
                // ParametroCircuitoFortePareceValido treats as invalid.
                foreach (var nome in circuitoParams)
                {
                    if (ParametroCircuitoFortePareceValido(e.LookupParameter(nome)))
                    {
                        temCircuitoReal = true;
                        break;
                    }
                }

                foreach (var nome in painelParams)
                {
                    if (ParametroCircuitoFortePareceValido(e.LookupParameter(nome)))
                    {
                        temPainelReal = true;
                        break;
                    }
                }

                return temCircuitoReal || temPainelReal;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Judges one parameter by its storage type: an element id must be above zero, an integer
        /// must be above zero, and string or other values go through the text check. A missing
        /// parameter or one without a value is invalid.
        /// </summary>
        private static bool ParametroCircuitoFortePareceValido(Parameter p)
        {
            try
            {
                if (p == null) return false;
                if (!p.HasValue) return false;

                if (p.StorageType == StorageType.ElementId)
                    return BelravelIdInt(p.AsElementId()) > 0;

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger() > 0;

                // Non-string storage, such as a double, is read as its formatted display text, so
                // units in that text take part in the check.
                string txt = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                return ValorParametroCircuitoPareceValido(txt);
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Rejects blank text, "-", "0" and anything containing unnamed, none or nenhum markers
        /// after trimming and lowercasing. Example: "C3" is valid, "0" is not, and " None " is not.
        /// </summary>
        private static bool ValorParametroCircuitoPareceValido(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor)) return false;

                string v = valor.Trim().ToLowerInvariant();

                if (v == "-" || v == "0") return false;
                if (v.Contains("<não nomeado>") || v.Contains("<unnamed>") || v.Contains("none") || v.Contains("nenhum"))
                    return false;

                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Invokes a public parameterless instance method by name through reflection; a missing
        /// method, a null target or an exception inside the call all return null.
        /// </summary>
        private static object ChamarMetodoSemParametro(object obj, string methodName)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(methodName)) return null;
                var metodo = obj.GetType().GetMethod(methodName, Type.EmptyTypes);
                if (metodo == null) return null;
                return metodo.Invoke(obj, null);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Reads a public property by name through reflection; GetProperty throws on ambiguous
        /// matches, and that, like a missing property, ends in null.
        /// </summary>
        private static object ObterPropriedade(object obj, string propertyName)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propertyName)) return null;
                var prop = obj.GetType().GetProperty(propertyName);
                if (prop == null) return null;
                return prop.GetValue(obj, null);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// An ICollection is judged by its Count, which also counts null entries; other enumerables
        /// return true only at the first non-null item.
        /// </summary>
        private static bool ConjuntoTemItens(object obj)
        {
            try
            {
                if (obj == null) return false;

                var col = obj as ICollection;
                if (col != null) return col.Count > 0;

                var lista = obj as IEnumerable;
                if (lista != null)
                {
                    foreach (var item in lista)
                    {
                        if (item != null) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Builds one lowercase string for keyword searches from the instance name, the type name,
        /// every type parameter value and every instance parameter name and value. Instance
        /// parameter names are included but type parameter names are not, so a keyword present only
        /// as a type parameter name will not match.
        /// </summary>
        private static string GetElementSearchText(Element e)
        {
            try
            {
                if (e == null) return string.Empty;

                string texto = string.Empty;

                // Each part is appended with a leading space so words from different sources never
                // run together; a failing part is skipped and the rest still contribute.
                try { texto += " " + (e.Name ?? string.Empty); } catch { }

                try
                {
                    var tipo = e.Document.GetElement(e.GetTypeId());
                    if (tipo != null)
                    {
                        texto += " " + (tipo.Name ?? string.Empty);

                        foreach (Parameter p in tipo.Parameters)
                        {
                            try
                            {
                                if (p == null || p.Definition == null) continue;
                                // String parameters use their raw text; others use the formatted
                                // display value, and blank values are left out.
                                string valor = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                                if (!string.IsNullOrWhiteSpace(valor)) texto += " " + valor;
                            }
                            catch { }
                        }
                    }
                }
                catch { }

                try
                {
                    foreach (Parameter p in e.Parameters)
                    {
                        try
                        {
                            if (p == null || p.Definition == null) continue;
                            texto += " " + p.Definition.Name;
                            string valor = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                            if (!string.IsNullOrWhiteSpace(valor)) texto += " " + valor;
                        }
                        catch { }
                    }
                }
                catch { }

                return texto.ToLowerInvariant();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Builds a label from the circuit number, name and id, falling back step by step. Example:
        /// number "3", name "Iluminação" and id 1234 give "3 - Iluminação | Id 1234"; with no
        /// number it is "Iluminação | Id 1234", and with neither it is "Circuito Id 1234".
        /// </summary>
        private static string ObterNomeCircuito(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null) return "Circuito desconhecido";

                string numero = ObterParametroTexto(sistema, "Circuit Number");
                if (string.IsNullOrWhiteSpace(numero)) numero = ObterParametroTexto(sistema, "Número do circuito");

                string nome = sistema.Name;
                // A blank or unnamed name is replaced by the English "Load Name" parameter when
                // that has text; there is no Portuguese fallback here, unlike the number.
                if (string.IsNullOrWhiteSpace(nome) || nome.Contains("<não nomeado>"))
                {
                    string carga = ObterParametroTexto(sistema, "Load Name");
                    if (!string.IsNullOrWhiteSpace(carga)) nome = carga;
                }

                string id = "Id " + BelravelIdInt(sistema.Id);

                if (!string.IsNullOrWhiteSpace(numero) && !string.IsNullOrWhiteSpace(nome))
                    return numero + " - " + nome + " | " + id;

                if (!string.IsNullOrWhiteSpace(numero))
                    return "Circuito " + numero + " | " + id;

                if (!string.IsNullOrWhiteSpace(nome))
                    return nome + " | " + id;

                return "Circuito " + id;
            }
            catch { return "Circuito desconhecido"; }
        }

        /// <summary>
        /// Labels an element as mark, name and id, or name and id when no mark is set, or the id
        /// alone; the English "Mark" parameter is tried before "Marca".
        /// </summary>
        private static string ObterNomeElemento(Element e)
        {
            try
            {
                if (e == null) return "Elemento desconhecido";

                string nome = e.Name;

                string marca = ObterParametroTexto(e, "Mark");
                if (string.IsNullOrWhiteSpace(marca)) marca = ObterParametroTexto(e, "Marca");

                if (!string.IsNullOrWhiteSpace(marca) && !string.IsNullOrWhiteSpace(nome))
                    return marca + " - " + nome + " | Id " + BelravelIdInt(e.Id);

                if (!string.IsNullOrWhiteSpace(nome))
                    return nome + " | Id " + BelravelIdInt(e.Id);

                return "Id " + BelravelIdInt(e.Id);
            }
            catch { return "Elemento desconhecido"; }
        }

        /// <summary>
        /// Returns a parameter's text by name, or an empty string when the element, name, parameter
        /// or value is missing or reading fails. LookupParameter takes the first parameter with
        /// that name, and non-string values come back as their formatted display text.
        /// </summary>
        private static string ObterParametroTexto(Element e, string nomeParametro)
        {
            try
            {
                if (e == null || string.IsNullOrWhiteSpace(nomeParametro)) return string.Empty;
                Parameter p = e.LookupParameter(nomeParametro);
                if (p == null) return string.Empty;
                if (p.StorageType == StorageType.String) return p.AsString() ?? string.Empty;
                return p.AsValueString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Maps an alert type to a fix suggestion by substring tests in order, so the first
        /// matching phrase wins and later ones are never reached for that type.
        /// </summary>
        private static string ObterSugestaoPorTipo(string tipo)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tipo)) return "Revise o item indicado.";
                // Only lowercasing is applied, with no accent removal, which is why several tests
                // list both accented and unaccented spellings of the same phrase.
                string t = tipo.ToLowerInvariant();

                if (t.Contains("nenhum eletroduto"))
                    return "Use o comando Eletroduto Automático para conectar os pontos elétricos antes da entrega.";

                if (t.Contains("eletroduto com ponta solta"))
                    return "Selecione o item, verifique as conexões/fittings e reconecte a ponta solta ao dispositivo, curva, caixa ou outro eletroduto.";

                if (t.Contains("cruzamento de eletrodutos"))
                    return "Verifique se há desnível real. Se estiverem no mesmo nível, ajuste a rota, use salto/desvio ou altere a altura.";

                if (t.Contains("sobreposição de eletrodutos"))
                    return "Remova duplicidades ou ajuste uma das rotas para evitar eletrodutos sobrepostos no mesmo eixo.";

                // Both words must appear, so a rigid-conduit alert that is not about diagonal runs
                // falls through to later tests.
                if (t.Contains("eletroduto rígido") && t.Contains("diagonal"))
                    return "Para eletroduto rígido/roscável, redesenhe com trechos ortogonais e curvas de 90°.";

                if (t.Contains("elemento sem eletroduto próximo"))
                    return "Lance ou conecte um eletroduto próximo ao elemento, ou revise se o ponto realmente deve fazer parte da infraestrutura.";

                if (t.Contains("eletrodutos desconectados") || t.Contains("continuidade de eletroduto"))
                    return "Verifique a rota do circuito e reconecte o trecho de eletroduto ausente/interrompido.";

                if (t.Contains("elemento sem circuito"))
                    return "Associe o elemento a um circuito elétrico no Revit ou revise se ele é apenas simbólico/reserva.";

                if (t.Contains("circuito sem painel"))
                    return "Atribua o circuito ao QDC/painel correto ou marque/renomeie como reserva quando aplicável.";

                if (t.Contains("circuito sem disjuntor"))
                    return "Preencha o disjuntor/rating do circuito no parâmetro usado pelo template ou na tabela do painel.";

                if (t.Contains("circuito sem cabo") || t.Contains("sem cabo/seção"))
                    return "Preencha a seção do condutor/cabo do circuito, preferencialmente usando o parâmetro padrão do template BELRAVEL.";

                if (t.Contains("circuito duplicado"))
                    return "Revise a numeração dos circuitos no mesmo painel e corrija duplicidades.";

                if (t.Contains("dispositivo sem potência") || t.Contains("dispositivo sem potencia"))
                    return "Preencha a potência/carga elétrica do dispositivo ou mova-o para um circuito reserva quando for apenas previsão.";

                if (t.Contains("potência zerada") || t.Contains("potencia zerada"))
                    return "Revise a carga conectada ao circuito e atualize potência/VA antes de gerar diagrama ou relatório.";

                if (t.Contains("qdc/med sem alimentador"))
                    return "Preencha a seção do alimentador do QDC/MED. Para MED→QDC, use o valor de origem do MED como referência.";

                if (t.Contains("quadro sem dr"))
                    return "Confirme se DR/IDR é aplicável. Se existir, preencha o parâmetro ou posição do quadro com o dispositivo.";

                if (t.Contains("quadro sem dps"))
                    return "Confirme se DPS é aplicável. Se existir, preencha o parâmetro ou posição do quadro com o dispositivo.";

                if (t.Contains("luminária sem id") || t.Contains("luminaria sem id"))
                    return "Preencha o ID de comando da luminária com o mesmo identificador do interruptor/comando correspondente.";

                if (t.Contains("comando sem luminária") || t.Contains("comando sem luminaria"))
                    return "Verifique se há luminária com o mesmo ID do comando ou corrija o identificador em um dos elementos.";

                if (t.Contains("família sem conector") || t.Contains("familia sem conector"))
                    return "Confira se a família é apenas simbólica ou se realmente precisa ser circuitável. Se precisar receber circuito/eletroduto, adicione conector elétrico real.";

                if (t.Contains("família fora do padrão") || t.Contains("familia fora do padrão"))
                    return "Atualize a família para o padrão BELRAVEL, incluindo parâmetros de comando, circuito e conectores necessários.";

                if (t.Contains("belravel - luminária sem comando") || t.Contains("belravel - luminaria sem comando"))
                    return "Preencha o mesmo ID de comando na luminária e no interruptor correspondente, ou corrija o ID divergente.";

                if (t.Contains("belravel - id de comando repetido"))
                    return "Se for interruptor paralelo/intermediário, pode estar correto. Caso contrário, use IDs únicos para comandos diferentes.";

                if (t.Contains("belravel - fluxo incompleto"))
                    return "Finalize o fluxo BELRAVEL lançando eletrodutos/fiação e depois rode o check novamente.";

                if (t.Contains("ambiente sem tomada"))
                    return "Verifique se o ambiente exige tomada e se as famílias estão realmente dentro dos limites do Room.";

                if (t.Contains("ambiente sem luminária") || t.Contains("ambiente sem luminaria"))
                    return "Verifique se o ambiente exige ponto de luz e se a luminária está posicionada dentro do Room.";

                if (t.Contains("ambiente crítico") || t.Contains("ambiente critico"))
                    return "Confirme a proteção DR/IDR aplicável ao ponto, circuito ou quadro associado.";

                // These two tests match only at the start of the type text, unlike the others,
                // which match anywhere.
                if (t.StartsWith("dimensionamento -"))
                    return "Abra o Dimensionamento, revise o circuito indicado e grave novamente os resultados técnicos no modelo.";

                if (t.StartsWith("nbr 5410"))
                    return "Revise tecnicamente o item conforme a NBR 5410. Este check é indicativo e depende dos dados modelados.";

                // Any type that matches none of the phrases gets this generic suggestion, while
                // blank input or an exception gets the shorter default.
                return "Revise o elemento selecionado e corrija o dado ou conexão indicado.";
            }
            catch { return "Revise o item indicado."; }
        }
    }
}
