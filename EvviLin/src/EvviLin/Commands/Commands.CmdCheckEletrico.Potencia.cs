/*
 * Checks power for the electrical audit command. It flags circuits whose apparent load reads zero,
 * and electrical or lighting fixtures whose instance has no usable power or load value. Each
 * finding becomes a CheckEletricoAlerta with severity "Atenção" added to resultado.Alertas. The
 * fixture checks first drop elements that are not circuitable loads, internal modules, or spare by
 * their own text or by all their circuits. Parameters are chosen by normalised name and read by
 * storage type. Exceptions are swallowed at every level, so a failing element or parameter is
 * skipped and a failing whole check adds nothing further.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        /// <summary>
        /// Adds one alert per non-spare circuit whose built-in apparent load parameter exists as a
        /// double and is zero within 1e-6. Circuits where that parameter is missing or has another
        /// storage type are not flagged.
        /// </summary>
        private static void VerificarCircuitosComPotenciaZerada(Document doc, CheckEletricoResultado resultado)
        {
            // Any exception while collecting or iterating ends the check silently and keeps the
            // alerts already added.
            try
            {
                // Collects every ElectricalSystem in the document, not only those visible in the
                // active view.
                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList();

                foreach (ElectricalSystem c in circuitos)
                {
                    if (c == null) continue;
                    // Empty or spare circuits are skipped before any parameter is read, so they
                    // never produce a zero-load alert.
                    if (IsCircuitoVazioOuReserva(c)) continue;

                    string circuitName = ObterNomeCircuito(c);
                    double apparentLoad = 0.0;
                    bool hasApparentLoad = false;

                    // hasApparentLoad tells a missing parameter apart from a real zero; without it
                    // a circuit lacking the parameter would read as 0.0 and be flagged.
                    try
                    {
                        Parameter p = c.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);
                        if (p != null && p.StorageType == StorageType.Double)
                        {
                            apparentLoad = p.AsDouble();
                            hasApparentLoad = true;
                        }
                    }
                    catch
                    {
                    }

                    // Math.Abs with a 1e-6 tolerance treats tiny floating-point residues of either
                    // sign as zero. For example, 0.0000004 is flagged while 0.002 is not.
                    if (hasApparentLoad && Math.Abs(apparentLoad) < 0.000001)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito com potência zerada",
                            Elemento = circuitName,
                            ElementIdValue = BelravelIdInt(c.Id),
                            Descricao = "O circuito possui carga aparente zerada."
                        });
                    }
                }
            }
            catch
            {
            }
        }



        /// <summary>
        /// Flags fixtures whose power parameters are absent or zero. When parameter names carry a
        /// module number, each module is compared on its own. After 300 alerts the method returns
        /// and later elements go unchecked.
        /// </summary>
        private static void VerificarDispositivosSemPotenciaInstanciaRobusto(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null) return;

                // Electrical fixtures come first, then lighting fixtures, so if the cap is reached
                // early the lighting fixtures may never be examined.
                List<Element> elementos = new List<Element>();
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));

                // Holds the ids already alerted, so an element that appears twice in the combined
                // list raises only one alert.
                HashSet<int> jaSinalizados = new HashSet<int>();
                int maximo = 300;
                int contador = 0;

                foreach (Element e in elementos)
                {
                    try
                    {
                        if (e == null) continue;

                        int idInt = BelravelIdInt(e.Id);
                        // Elements whose id does not convert to a positive integer are skipped,
                        // since that integer is both the duplicate key and the alert target.
                        if (idInt <= 0) continue;
                        if (jaSinalizados.Contains(idInt)) continue;

                        // Non-loads and internal modules are rejected before the circuit lookup
                        // below, which scans every circuit in the document for each element.
                        if (!ElementoEhCargaCircuitavelParaCheck(e)) continue;
                        if (EhModuloInternoNaoListavel(e)) continue;

                        List<ElectricalSystem> circuitos = ObterCircuitosDoElementoIncluindoReserva(e, doc);
                        // Spare detection uses both the element's own text and all its circuits
                        // including spares, so a fixture fed only by spare or empty circuits is
                        // ignored.
                        if (ElementoOuCircuitoEhReservaParaCheckPotencia(e, circuitos)) continue;

                        List<ParametroPotenciaInstanciaInfo> parametros = ObterParametrosPotenciaInstancia(e);

                        // No parameter name passed the power test at all. This raises the "no
                        // parameter" wording, which differs from the zero-value wording further
                        // down.
                        if (parametros.Count <= 0)
                        {
                            resultado.Alertas.Add(new CheckEletricoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Dispositivo sem potência",
                                Elemento = ObterNomeElemento(e),
                                ElementIdValue = idInt,
                                Descricao = "O dispositivo não possui parâmetro identificável de potência/carga preenchido na instância. Circuitos reserva são ignorados por esta verificação."
                            });

                            jaSinalizados.Add(idInt);
                            contador++;

                            // Reaching the cap returns from the whole method, not just from this
                            // iteration.
                            if (contador >= maximo) return;
                            continue;
                        }

                        // Parameters whose name yields a module key are judged one by one instead
                        // of collectively. For example, a normalised "tomada 1 potencia" gives the
                        // key "tomada_1".
                        List<ParametroPotenciaInstanciaInfo> parametrosPorModulo = parametros
                            .Where(p => p != null && !string.IsNullOrWhiteSpace(ObterChaveModuloPotenciaDispositivo(p.Nome)))
                            .ToList();

                        List<ParametroPotenciaInstanciaInfo> parametrosZerados;

                        // With module parameters, one zero module is enough to alert even if other
                        // modules have power. For example, Tomada 1 = 600 and Tomada 2 = 0 raises
                        // an alert listing only Tomada 2.
                        if (parametrosPorModulo.Count > 0)
                        {
                            parametrosZerados = parametrosPorModulo
                                .Where(p => p == null || p.ValorNumerico <= 0.000001)
                                .ToList();

                            // Every module has power, so the element passes; parameters without a
                            // module key are not consulted in this branch.
                            if (parametrosZerados.Count == 0)
                            {
                                continue;
                            }
                        }
                        else
                        {
                            // Without module parameters, any single positive value clears the
                            // element. For example, Power = 0 with Apparent Load = 1200 passes,
                            // while both at zero raises an alert.
                            bool existePosicaoComPotenciaValida = parametros.Any(p => p != null && p.ValorNumerico > 0.000001);
                            if (existePosicaoComPotenciaValida) continue;

                            parametrosZerados = parametros
                                .Where(p => p == null || p.ValorNumerico <= 0.000001)
                                .ToList();
                        }

                        // The summary lists at most eight name=value pairs. It prefers the zero
                        // parameters and falls back to all parameters only when the zero list is
                        // empty.
                        string resumo = parametrosZerados.Count > 0
                            ? string.Join(", ", parametrosZerados.Select(p => p.Nome + "=" + p.ValorDisplay).Take(8))
                            : string.Join(", ", parametros.Select(p => p.Nome + "=" + p.ValorDisplay).Take(8));

                        // The message wording follows which branch decided the outcome: module by
                        // module or whole element.
                        string descricao = parametrosPorModulo.Count > 0
                            ? "O dispositivo possui múltiplos módulos/posições de carga e pelo menos um módulo está com potência/carga vazia ou zerada. Parâmetros zerados: " + resumo + ". Circuitos reserva são ignorados por esta verificação."
                            : "O dispositivo possui parâmetro de potência/carga na instância, mas o valor está vazio ou zerado. Parâmetros verificados: " + resumo + ". Circuitos reserva são ignorados por esta verificação.";

                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Dispositivo sem potência",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = idInt,
                            Descricao = descricao
                        });

                        // Recorded after the alert, so a repeated id later in the list is not
                        // alerted again.
                        jaSinalizados.Add(idInt);
                        contador++;

                        if (contador >= maximo) return;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Derives a module key from a power parameter name, or returns an empty string when the
        /// name is not power-like or has no usable number. Trace: a normalised "tomada 2 potencia"
        /// contains "potencia", the first pattern matches "tomada" then "2", and the key is
        /// "tomada_2".
        /// </summary>
        private static string ObterChaveModuloPotenciaDispositivo(string nomeParametro)
        {
            try
            {
                string n = NormalizarTextoCheck(nomeParametro ?? string.Empty);
                if (string.IsNullOrWhiteSpace(n)) return string.Empty;

                // The name must mention a power-related token first. "va" is tested as a bare
                // substring, so any name containing those two letters passes this gate.
                if (!n.Contains("potencia") &&
                    !n.Contains("power") &&
                    !n.Contains("load") &&
                    !n.Contains("carga") &&
                    !n.Contains("va") &&
                    !n.Contains("watt"))
                {
                    return string.Empty;
                }

                // The first pattern looks for a module word, optional spaces, underscores or
                // dashes, then a number that is not followed by a letter or digit. For example,
                // "saida-3" yields "saida_3", while "modulo 3a" does not match because "a" follows
                // the digit.
                var m = System.Text.RegularExpressions.Regex.Match(
                    n,
                    @"\b(tomada|modulo|modulo|ponto|saida|carga|load|outlet|receptacle)\s*[_\-\s]*(\d+)(?![a-z0-9])",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (m.Success)
                {
                    return m.Groups[1].Value + "_" + m.Groups[2].Value;
                }

                // As a fallback, any standalone number becomes "modulo_N". For example, "potencia
                // 3" gives "modulo_3", but "potencia_3" gives nothing because the underscore and
                // the digit leave no word boundary between them.
                m = System.Text.RegularExpressions.Regex.Match(
                    n,
                    @"\b(\d+)\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (m.Success)
                {
                    return "modulo_" + m.Groups[1].Value;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Gathers each instance parameter whose name passes the strict power test, keeping a
        /// display string for messages and a non-negative number for comparisons. Returns an empty
        /// list for a null element or on failure.
        /// </summary>
        private static List<ParametroPotenciaInstanciaInfo> ObterParametrosPotenciaInstancia(Element e)
        {
            List<ParametroPotenciaInstanciaInfo> resultado = new List<ParametroPotenciaInstanciaInfo>();

            try
            {
                if (e == null) return resultado;

                // e.Parameters holds the element's own parameters, so values defined only on the
                // family type are not seen on this path.
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;

                        string nome = p.Definition.Name ?? string.Empty;
                        if (!NomeParametroEhPotenciaCargaDispositivoRobusto(nome)) continue;

                        string display = ObterValorParametroParaDebug(p);
                        double numero = ObterValorNumericoParametroPotencia(p);

                        resultado.Add(new ParametroPotenciaInstanciaInfo
                        {
                            Nome = nome,
                            ValorDisplay = display,
                            ValorNumerico = numero
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// A stricter name test than NomeParametroParecePotenciaDispositivo. Exclusions are checked
        /// before inclusions, so "fator de potencia" is rejected by "fator" even though it contains
        /// "potencia".
        /// </summary>
        private static bool NomeParametroEhPotenciaCargaDispositivoRobusto(string nomeParametro)
        {
            try
            {
                string n = NormalizarTextoCheck(nomeParametro ?? string.Empty);
                if (string.IsNullOrWhiteSpace(n)) return false;

                // Rejects names about factor, voltage, current, number, type, scale, phase or
                // poles. Such names can contain a power word yet hold another quantity, for
                // example "tensao da carga".
                if (n.Contains("fator") ||
                    n.Contains("factor") ||
                    n.Contains("tensao") ||
                    n.Contains("voltage") ||
                    n.Contains("corrente") ||
                    n.Contains("current") ||
                    n.Contains("numero") ||
                    n.Contains("number") ||
                    n.Contains("tipo") ||
                    n.Contains("type") ||
                    n.Contains("escala") ||
                    n.Contains("scale") ||
                    n.Contains("fase") ||
                    n.Contains("phase") ||
                    n.Contains("polo") ||
                    n.Contains("pole"))
                {
                    return false;
                }

                if (n.Contains("potencia")) return true;
                if (n.Contains("apparent load") || n.Contains("carga aparente") || n.Contains("electrical load") || n.Contains("carga eletrica")) return true;

                // Generic matches: "load" or "connected load" pass through the suffix and " load"
                // checks, but a bare "carga" fails every test in this method.
                if (n == "power" || n.EndsWith("_power") || n.Contains(" load") || n.EndsWith("load") || n.Contains("watt") || n.Contains("watts") || n == "va" || n.EndsWith("_va") || n.EndsWith(" va"))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Produces a human-readable value for alert text. Doubles prefer Revit's formatted string
        /// with units and fall back to the raw number in invariant culture.
        /// </summary>
        private static string ObterValorParametroParaDebug(Parameter p)
        {
            try
            {
                if (p == null) return string.Empty;

                if (p.StorageType == StorageType.Double)
                {
                    string d = p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(d)) return d;
                    return p.AsDouble().ToString(CultureInfo.InvariantCulture);
                }

                if (p.StorageType == StorageType.Integer)
                {
                    return p.AsInteger().ToString();
                }

                if (p.StorageType == StorageType.String)
                {
                    return p.AsString() ?? string.Empty;
                }

                // Other storage types, such as element ids, use the formatted value string.
                return p.AsValueString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the numeric value used for zero comparisons. Taking the absolute value makes
        /// negative entries count as present power. Text values go through ExtrairPrimeiroNumero,
        /// and any failure yields 0.0, which callers treat as zero power.
        /// </summary>
        private static double ObterValorNumericoParametroPotencia(Parameter p)
        {
            try
            {
                if (p == null) return 0.0;

                if (p.StorageType == StorageType.Double)
                {
                    // AsDouble returns the internal-unit value, which is enough here because only
                    // the comparison with zero matters.
                    return Math.Abs(p.AsDouble());
                }

                if (p.StorageType == StorageType.Integer)
                {
                    return Math.Abs((double)p.AsInteger());
                }

                string txt = p.StorageType == StorageType.String
                    ? p.AsString()
                    : p.AsValueString();

                if (txt == null) txt = string.Empty;

                return Math.Abs(ExtrairPrimeiroNumero(txt));
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Flags fixtures that have no valid power on the instance, using the broad name test and
        /// per-parameter validity instead of module keys. It stops after 200 alerts. No set of
        /// flagged ids is kept, so an element listed twice is alerted twice.
        /// </summary>
        private static void VerificarDispositivosComPotenciaZerada(Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null) return;

                List<Element> elementos = new List<Element>();
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));

                int maximo = 200;
                int contador = 0;

                foreach (Element e in elementos)
                {
                    try
                    {
                        if (e == null) continue;
                        if (EhModuloInternoNaoListavel(e)) continue;
                        if (!ElementoEhCargaCircuitavelParaCheck(e)) continue;

                        List<ElectricalSystem> circuitosIncluindoReserva = ObterCircuitosDoElementoIncluindoReserva(e, doc);
                        if (ElementoOuCircuitoEhReservaParaCheckPotencia(e, circuitosIncluindoReserva)) continue;

                        // Computed before the validity test only to choose the message: a
                        // parameter that is present but zero, versus no recognisable parameter at
                        // all.
                        bool temParametroPotencia = ElementoTemParametroDePotenciaNaInstancia(e);
                        // Only the instance is checked here. A power value set on the family type
                        // does not clear the element, unlike in
                        // ElementoPossuiPotenciaEletricaValida.
                        if (ElementoPossuiPotenciaEletricaValidaNoElemento(e)) continue;

                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Dispositivo sem potência",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = (temParametroPotencia
                                ? "O dispositivo/ponto elétrico possui parâmetro de potência/carga na instância, mas o valor está vazio ou zerado. "
                                : "O dispositivo/ponto elétrico não possui parâmetro identificável de potência/carga preenchido na instância. ") + "Circuitos reserva são ignorados por esta verificação."
                        });

                        contador++;
                        if (contador >= maximo) return;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Finds every circuit containing the element, spare or not, by merging three sources.
        /// These are a scan of each circuit's Elements by integer id,
        /// MEPModel.GetElectricalSystems, and two members reached by name through helpers. Each
        /// source is tried separately, so one failing does not lose the others.
        /// </summary>
        private static List<ElectricalSystem> ObterCircuitosDoElementoIncluindoReserva(Element e, Document doc)
        {
            List<ElectricalSystem> resultado = new List<ElectricalSystem>();

            try
            {
                if (e == null || doc == null) return resultado;

                // Circuit members are matched by integer id rather than by object identity.
                int idBase = BelravelIdInt(e.Id);

                // Scans all circuits in the document on every call, so the cost grows with the
                // number of circuits times the number of elements checked.
                List<ElectricalSystem> todos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList();

                foreach (ElectricalSystem sys in todos)
                {
                    try
                    {
                        ElementSet set = sys.Elements;
                        if (set == null) continue;

                        foreach (Element x in set)
                        {
                            if (x == null) continue;
                            if (BelravelIdInt(x.Id) != idBase) continue;
                            // List.Contains keeps each circuit once even if it lists the element
                            // repeatedly.
                            if (!resultado.Contains(sys)) resultado.Add(sys);
                        }
                    }
                    catch
                    {
                    }
                }

                FamilyInstance fi = e as FamilyInstance;
                if (fi != null && fi.MEPModel != null)
                {
                    try
                    {
                        ISet<ElectricalSystem> set1 = fi.MEPModel.GetElectricalSystems();
                        AdicionarCircuitosIncluindoReserva(resultado, set1);
                    }
                    catch
                    {
                    }

                    try
                    {
                        // GetAssignedElectricalSystems and ElectricalSystems are reached by name
                        // through helpers; if either is absent on a given MEPModel, the failure is
                        // caught and that source is skipped.
                        object set2 = ChamarMetodoSemParametro(fi.MEPModel, "GetAssignedElectricalSystems");
                        AdicionarCircuitosIncluindoReserva(resultado, set2);
                    }
                    catch
                    {
                    }

                    try
                    {
                        object set3 = ObterPropriedade(fi.MEPModel, "ElectricalSystems");
                        AdicionarCircuitosIncluindoReserva(resultado, set3);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Appends each ElectricalSystem from any enumerable, ignoring non-circuit items and ones
        /// already present. Null or non-enumerable input adds nothing.
        /// </summary>
        private static void AdicionarCircuitosIncluindoReserva(List<ElectricalSystem> destino, object origem)
        {
            try
            {
                if (destino == null || origem == null) return;
                IEnumerable en = origem as IEnumerable;
                if (en == null) return;

                foreach (object item in en)
                {
                    ElectricalSystem sys = item as ElectricalSystem;
                    if (sys == null) continue;
                    if (!destino.Contains(sys))
                    {
                        destino.Add(sys);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when the element is spare by its own searchable text, or when every
        /// non-null circuit feeding it is empty or spare. An element with no circuits is not spare
        /// by the second rule.
        /// </summary>
        private static bool ElementoOuCircuitoEhReservaParaCheckPotencia(Element e, List<ElectricalSystem> circuitos)
        {
            try
            {
                if (e != null)
                {
                    string textoElemento = NormalizarTextoCheck(GetElementSearchText(e));
                    // These are plain substring tests, so text containing "empty" or "vazio"
                    // anywhere marks the element as spare.
                    if (textoElemento.Contains("reserva") ||
                        textoElemento.Contains("spare") ||
                        textoElemento.Contains("vazio") ||
                        textoElemento.Contains("empty") ||
                        textoElemento.Contains("posicao livre") ||
                        textoElemento.Contains("posição livre") ||
                        textoElemento.Contains("slot livre") ||
                        textoElemento.Contains("empty slot"))
                    {
                        return true;
                    }
                }

                if (circuitos != null && circuitos.Count > 0)
                {
                    // The flag starts true and is cleared by the first real circuit, so a list
                    // holding only null entries counts as all spare.
                    bool todosReservaOuVazios = true;
                    foreach (ElectricalSystem c in circuitos)
                    {
                        if (c == null) continue;
                        if (!IsCircuitoVazioOuReserva(c)) { todosReservaOuVazios = false; break; }
                    }
                    if (todosReservaOuVazios) return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Builds a map from integer element id to the non-spare circuits that list it, so repeated
        /// lookups avoid scanning every circuit per element. Members with non-positive ids are left
        /// out.
        /// </summary>
        private static Dictionary<int, List<ElectricalSystem>> CriarMapaCircuitosReaisPorElemento(Document doc)
        {
            Dictionary<int, List<ElectricalSystem>> mapa = new Dictionary<int, List<ElectricalSystem>>();

            try
            {
                if (doc == null) return mapa;

                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList();

                foreach (ElectricalSystem sys in circuitos)
                {
                    try
                    {
                        ElementSet set = sys.Elements;
                        if (set == null) continue;

                        foreach (Element x in set)
                        {
                            if (x == null) continue;

                            int idInt = BelravelIdInt(x.Id);
                            if (idInt <= 0) continue;

                            if (!mapa.ContainsKey(idInt))
                            {
                                mapa[idInt] = new List<ElectricalSystem>();
                            }

                            if (!mapa[idInt].Contains(sys))
                            {
                                mapa[idInt].Add(sys);
                            }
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

            return mapa;
        }


        /// <summary>
        /// Returns an element's non-spare circuits. It reads the prebuilt map first, then merges
        /// the same MEPModel sources as ObterCircuitosDoElementoIncluindoReserva, filtered through
        /// AdicionarCircuitosReais.
        /// </summary>
        private static List<ElectricalSystem> ObterCircuitosReaisDoElemento(
            Element e,
            Dictionary<int, List<ElectricalSystem>> circuitosPorElemento)
        {
            List<ElectricalSystem> resultado = new List<ElectricalSystem>();

            try
            {
                if (e == null) return resultado;

                int idInt = BelravelIdInt(e.Id);
                if (idInt > 0 && circuitosPorElemento != null && circuitosPorElemento.ContainsKey(idInt))
                {
                    foreach (ElectricalSystem sys in circuitosPorElemento[idInt])
                    {
                        if (sys == null) continue;
                        // Map entries are filtered again, so only non-spare circuits come out even
                        // if the map holds others.
                        if (IsCircuitoVazioOuReserva(sys)) continue;
                        if (!resultado.Contains(sys)) resultado.Add(sys);
                    }
                }

                FamilyInstance fi = e as FamilyInstance;
                // A non-family-instance, or one without an MEP model, returns only the map result.
                if (fi == null || fi.MEPModel == null) return resultado;

                try
                {
                    ISet<ElectricalSystem> set1 = fi.MEPModel.GetElectricalSystems();
                    AdicionarCircuitosReais(resultado, set1);
                }
                catch
                {
                }

                try
                {
                    object set2 = ChamarMetodoSemParametro(fi.MEPModel, "GetAssignedElectricalSystems");
                    AdicionarCircuitosReais(resultado, set2);
                }
                catch
                {
                }

                try
                {
                    object set3 = ObterPropriedade(fi.MEPModel, "ElectricalSystems");
                    AdicionarCircuitosReais(resultado, set3);
                }
                catch
                {
                }
            }
            catch
            {
            }

            return resultado;
        }

        /// <summary>
        /// Works like AdicionarCircuitosIncluindoReserva but also drops empty or spare circuits.
        /// </summary>
        private static void AdicionarCircuitosReais(List<ElectricalSystem> destino, object origem)
        {
            try
            {
                if (destino == null || origem == null) return;
                IEnumerable en = origem as IEnumerable;
                if (en == null) return;

                foreach (object item in en)
                {
                    ElectricalSystem sys = item as ElectricalSystem;
                    if (sys == null) continue;
                    if (IsCircuitoVazioOuReserva(sys)) continue;
                    if (!destino.Contains(sys))
                    {
                        destino.Add(sys);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true when any instance parameter's name passes the broad test in
        /// NomeParametroParecePotenciaDispositivo, whatever its value.
        /// </summary>
        private static bool ElementoTemParametroDePotenciaNaInstancia(Element e)
        {
            try
            {
                if (e == null) return false;

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;
                        string n = p.Definition.Name;
                        if (NomeParametroParecePotenciaDispositivo(n))
                        {
                            return true;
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

            return false;
        }

        /// <summary>
        /// A broad name test with no exclusions, so "fator de potencia" or "power factor" count as
        /// power names here, unlike in the strict variant. "va" counts only as the whole name, a
        /// suffix, or a space-delimited word.
        /// </summary>
        private static bool NomeParametroParecePotenciaDispositivo(string nomeParametro)
        {
            try
            {
                string n = NormalizarTextoCheck(nomeParametro ?? string.Empty);
                if (string.IsNullOrWhiteSpace(n)) return false;

                if (n.Contains("potencia") || n.Contains("power") || n.Contains("watt") || n.Contains("watts") ||
                    n.Contains("apparent load") || n.Contains("carga aparente") || n.Contains("carga eletrica") || n.Contains("electrical load"))
                {
                    return true;
                }

                if (n == "va" || n.EndsWith("_va") || n.EndsWith(" va") || n.Contains(" va "))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Accepts power found on the instance first, then on its family type through GetTypeId.
        /// </summary>
        private static bool ElementoPossuiPotenciaEletricaValida(Element e)
        {
            try
            {
                if (ElementoPossuiPotenciaEletricaValidaNoElemento(e)) return true;

                if (e != null && e.Document != null)
                {
                    // GetElement returns null for an invalid type id, and the callee then returns
                    // false.
                    Element tipo = e.Document.GetElement(e.GetTypeId());
                    if (ElementoPossuiPotenciaEletricaValidaNoElemento(tipo)) return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool ElementoPossuiPotenciaEletricaValidaNoElemento(Element e)
        {
            try
            {
                if (e == null) return false;

                // Explicit names are tried first with LookupParameter, which finds a parameter by
                // exact name; the generic scan below covers any other names.
                string[] nomesComuns = new[]
                {
                    "Apparent Load", "Carga Aparente", "Potência Aparente", "Potencia Aparente",
                    "Load", "Carga", "Power", "Tomada 1_Potência", "Tomada 1_Potencia", "Tomada 2_Potência", "Tomada 2_Potencia",
                    "Potência", "Potencia", "Wattage", "Watts", "VA",
                    "V8_Potencia", "V8_Potência", "V8_Potencia_VA", "BELRAVEL_Potencia", "BELRAVEL_Potência"
                };

                foreach (string nome in nomesComuns)
                {
                    try
                    {
                        Parameter p = e.LookupParameter(nome);
                        if (ParametroPotenciaPossuiValorValido(p)) return true;
                    }
                    catch
                    {
                    }
                }

                // The fallback scan checks all parameters with the broad name test, and the first
                // valid value ends the search.
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;
                        if (!NomeParametroParecePotenciaDispositivo(p.Definition.Name)) continue;
                        if (ParametroPotenciaPossuiValorValido(p)) return true;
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
        /// A value is valid when it is non-zero: a double beyond 1e-6 in magnitude, any non-zero
        /// integer, or text accepted by TextoPotenciaPossuiValorValido. Negative numbers stored as
        /// doubles or integers also count as valid.
        /// </summary>
        private static bool ParametroPotenciaPossuiValorValido(Parameter p)
        {
            try
            {
                if (p == null) return false;

                if (p.StorageType == StorageType.Double)
                {
                    double d = p.AsDouble();
                    return Math.Abs(d) > 0.000001;
                }

                if (p.StorageType == StorageType.Integer)
                {
                    return p.AsInteger() != 0;
                }

                // Storage that is neither string nor numeric falls back to the formatted value
                // string.
                string txt = p.StorageType == StorageType.String
                    ? p.AsString()
                    : p.AsValueString();

                return TextoPotenciaPossuiValorValido(txt);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Rejects empty text, explicit zero spellings and placeholders such as "&lt;unnamed&gt;"
        /// or "none". It then requires the first number to be above 1e-6. For example, "0 VA"
        /// fails, while "150 W" passes if ExtrairPrimeiroNumero returns 150.
        /// </summary>
        private static bool TextoPotenciaPossuiValorValido(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor)) return false;

                string v = valor.Trim().ToLowerInvariant();
                if (v == "-" || v == "0" || v == "0w" || v == "0 w" || v == "0va" || v == "0 va") return false;
                // Placeholders are compared after trimming and lower-casing, so "<Unnamed>" is
                // rejected as well.
                if (v.Contains("<não nomeado>") || v.Contains("<unnamed>")) return false;
                if (v.Contains("none") || v.Contains("nenhum") || v.Contains("não definido") || v.Contains("nao definido")) return false;

                // No Math.Abs is applied here, unlike in ObterValorNumericoParametroPotencia, so
                // any negative result from ExtrairPrimeiroNumero is not valid.
                double n = ExtrairPrimeiroNumero(v);
                if (n > 0.000001) return true;

                return false;
            }
            catch
            {
            }

            return false;
        }
    }
}
