/*
 * Runs circuit and power checks over a Revit model's electrical systems and electrical fixtures
 * and equipment, adding "Atenção" alerts to a CheckCircuitacaoResultado. The circuit checks walk
 * every ElectricalSystem and flag three cases: no base equipment (except meter or utility-entrance
 * circuits), no load description, or a zero apparent load. The device checks gather fixtures and
 * equipment and skip spare or non-circuitable ones. They then read power-like instance parameters
 * by name and alert when none is filled or when a numbered module is zero. The circuit lookup
 * helpers collect an element's circuits from each system's member list and from its MEPModel,
 * either keeping spares or dropping them through IsCircuitoVazioOuReserva. Nearly every step sits
 * in its own empty catch, so a failure silently skips that piece instead of aborting the check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Decides whether the panel check should skip a circuit. It returns true for null, for
        /// spare or empty circuits, and for panel-less circuits whose name, number or load text
        /// looks like metering or a utility entrance. A circuit with base equipment gets false, and
        /// any unexpected exception also yields false, so the circuit is still checked.
        /// </summary>
        private static bool DeveIgnorarCircuitoSemPainel(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return true;

                if (IsCircuitoVazioOuReserva(sistema))
                    return true;

                Element baseEquip = null;
                // BaseEquipment is read inside its own try; if the read throws, baseEquip stays
                // null and the circuit is treated as panel-less.
                try
                {
                    baseEquip = sistema.BaseEquipment;
                }
                catch
                {
                }

                // Meter wording is only considered for circuits without base equipment; a circuit
                // with a panel skips this block and ends up returning false.
                if (baseEquip == null)
                {
                    // Builds one text from the name and the English and Portuguese circuit-number
                    // and load-name parameters. Each piece gets a leading space so adjacent values
                    // stay separate tokens, and each read has its own try, so one missing
                    // parameter doesn't drop the rest.
                    string searchText = string.Empty;

                    try
                    {
                        searchText += " " + (sistema.Name ?? string.Empty);
                    }
                    catch
                    {
                    }

                    try
                    {
                        searchText += " " + ObterParametroTexto(sistema, "Circuit Number");
                    }
                    catch
                    {
                    }

                    try
                    {
                        searchText += " " + ObterParametroTexto(sistema, "Número do circuito");
                    }
                    catch
                    {
                    }

                    try
                    {
                        searchText += " " + ObterParametroTexto(sistema, "Load Name");
                    }
                    catch
                    {
                    }

                    try
                    {
                        searchText += " " + ObterParametroTexto(sistema, "Nome da carga");
                    }
                    catch
                    {
                    }

                    // The patterns below are lowercase and unaccented, so they match only as far
                    // as NormalizarTextoCheck yields text in that form.
                    var texto = NormalizarTextoCheck(searchText);

                    // Matches "med" only as a whole token bounded by the start, the end or a
                    // non-alphanumeric character: "qd med 01" matches, while "medio" or "comedor"
                    // do not.
                    if (Regex.IsMatch(texto, "(^|[^a-z0-9])med([^a-z0-9]|$)"))
                        return true;

                    // These substring checks catch longer meter and utility-entrance wording that
                    // the token regex misses, such as "medidor" or "padrao de entrada".
                    if (texto.Contains("medidor"))
                        return true;

                    if (texto.Contains("medicao"))
                        return true;

                    if (texto.Contains("padrao de entrada"))
                        return true;

                    if (texto.Contains("entrada concessionaria"))
                        return true;
                }
            }
            catch
            {
            }

            // Reached when the circuit has base equipment, when no meter wording was found, or
            // when an exception was swallowed.
            return false;
        }

       /// <summary>
       /// Builds a lowercase search text for a circuit from its name, number, load and panel
       /// parameters in English and Portuguese. It also appends the search text of each member
       /// element from GetElementSearchText. Pieces are space-separated and each read is guarded on
       /// its own, so a failing piece is left out and the rest are kept. Null input or an outer
       /// failure gives an empty string.
       /// </summary>
       private static string GetElectricalSystemSearchText(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return string.Empty;

                var texto = string.Empty;

                try
                {
                    texto += " " + (sistema.Name ?? string.Empty);
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Circuit Number");
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Número do circuito");
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Load Name");
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Nome da carga");
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Panel");
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Panel Name");
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Painel");
                }
                catch
                {
                }

                try
                {
                    texto += " " + ObterParametroTexto(sistema, "Quadro");
                }
                catch
                {
                }

                // Member elements come last, so the text carries both the circuit's own labels and
                // those of the elements it lists.
                try
                {
                    var elementos = sistema.Elements;

                    if (elementos != null)
                    {
                        foreach (Element e in elementos)
                        {
                            try
                            {
                                texto += " " + GetElementSearchText(e);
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

                // The text is only lowercased here, not passed through NormalizarTextoCheck, so
                // accents in the parameter values remain.
                return texto.ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Adds a "Circuito sem painel" alert for each circuit with no base equipment that
        /// DeveIgnorarCircuitoSemPainel doesn't skip. An exception not caught inside the loop ends
        /// the whole pass but keeps the alerts already added.
        /// </summary>
        private static void VerificarCircuitosSemPainel(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                // ToList materializes the collector before iterating, so the loop works on a fixed
                // snapshot of every ElectricalSystem in the document.
                foreach (ElectricalSystem sistema in new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList())
                {
                    if (sistema == null)
                        continue;

                    if (DeveIgnorarCircuitoSemPainel(sistema))
                        continue;

                    var nomeCircuito = ObterNomeCircuito(sistema);

                    // BaseEquipment is read again because DeveIgnorarCircuitoSemPainel returns
                    // false both for circuits that have a panel and for panel-less ones without
                    // meter wording; only the second kind gets the alert.
                    Element baseEquip = null;

                    try
                    {
                        baseEquip = sistema.BaseEquipment;
                    }
                    catch
                    {
                        baseEquip = null;
                    }

                    if (baseEquip == null)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem painel",
                            Elemento = nomeCircuito,
                            ElementIdValue = BelravelIdInt(sistema.Id),
                            Descricao = "O circuito não possui painel/base equipment associado."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flags non-spare circuits whose load description is blank. The lookup falls back from
        /// "Load Name" to "Nome da carga" to "Nome", so a circuit is flagged only when all three
        /// are blank or when the first non-blank one contains "&lt;não nomeado&gt;".
        /// </summary>
        private static void VerificarCircuitosSemNomeOuCarga(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                foreach (ElectricalSystem sistema in new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList())
                {
                    if (sistema == null)
                        continue;

                    if (IsCircuitoVazioOuReserva(sistema))
                        continue;

                    string nomeCircuito = ObterNomeCircuito(sistema);
                    string loadName = ObterParametroTexto(sistema, "Load Name");

                    if (string.IsNullOrWhiteSpace(loadName))
                        loadName = ObterParametroTexto(sistema, "Nome da carga");

                    if (string.IsNullOrWhiteSpace(loadName))
                        loadName = ObterParametroTexto(sistema, "Nome");

                    // Contains is ordinal and case-sensitive, so the placeholder must appear
                    // exactly as "<não nomeado>" to count.
                    if (string.IsNullOrWhiteSpace(loadName) || loadName.Contains("<não nomeado>"))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito sem descrição de carga",
                            Elemento = nomeCircuito,
                            ElementIdValue = BelravelIdInt(sistema.Id),
                            Descricao = "O circuito parece estar sem nome/descrição de carga."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flags non-spare circuits whose built-in apparent load reads as zero.
        /// </summary>
        private static void VerificarCircuitosComPotenciaZerada(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                foreach (ElectricalSystem sistema in new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .ToList())
                {
                    if (sistema == null)
                        continue;

                    if (IsCircuitoVazioOuReserva(sistema))
                        continue;

                    string nomeCircuito = ObterNomeCircuito(sistema);

                    double aparente = 0.0;
                    // encontrou stays false when the parameter is missing, isn't stored as a
                    // double, or throws, so such circuits are never flagged; only an actual zero
                    // reading counts.
                    bool encontrou = false;

                    try
                    {
                        // The StorageType test keeps AsDouble from being called on a parameter
                        // stored in another form.
                        var pAparente = sistema.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD);
                        if (pAparente != null && pAparente.StorageType == StorageType.Double)
                        {
                            aparente = pAparente.AsDouble();
                            encontrou = true;
                        }
                    }
                    catch
                    {
                    }

                    // AsDouble returns Revit's internal units, but the test only separates zero
                    // from non-zero, so the unit doesn't matter. Math.Abs with 1e-6 treats tiny
                    // leftovers of either sign, such as -3e-9, as zero.
                    if (encontrou && Math.Abs(aparente) < 1e-6)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Circuito com potência zerada",
                            Elemento = nomeCircuito,
                            ElementIdValue = BelravelIdInt(sistema.Id),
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
        /// Checks fixtures and equipment for filled power parameters on the instance and adds at
        /// most 300 "Dispositivo sem potência" alerts. Elements that aren't circuitable loads, that
        /// are internal modules, or that are spare by text or by all their circuits are skipped
        /// before any parameter is read.
        /// </summary>
        private static void VerificarDispositivosSemPotenciaInstanciaRobusto(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                var dispositivos = new List<Element>();
                dispositivos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                dispositivos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment));

                // jaAlertados keeps an id from being alerted twice if the same element reaches the
                // loop again. Ids at or below zero from BelravelIdInt are skipped outright.
                var jaAlertados = new HashSet<int>();
                var limite = 300;
                var contador = 0;

                foreach (var e in dispositivos)
                {
                    try
                    {
                        if (e == null)
                            continue;

                        var id = BelravelIdInt(e.Id);
                        if (id <= 0 || jaAlertados.Contains(id))
                            continue;

                        if (!ElementoEhCargaCircuitavelParaCheck(e))
                            continue;

                        if (EhModuloInternoNaoListavel(e))
                            continue;

                        // The circuit list keeps spare circuits because
                        // ElementoOuCircuitoEhReservaParaCheckPotencia needs them to tell that
                        // every circuit of the element is spare.
                        var circuitos = ObterCircuitosDoElementoIncluindoReserva(e, doc);

                        if (ElementoOuCircuitoEhReservaParaCheckPotencia(e, circuitos))
                            continue;

                        var parametrosPotencia = ObterParametrosPotenciaInstancia(e);

                        // Having no power-like parameter name at all is its own case with its own
                        // message, and it counts toward the 300 limit like any other alert.
                        if (parametrosPotencia.Count <= 0)
                        {
                            resultado.Alertas.Add(new CheckCircuitacaoAlerta
                            {
                                Severidade = "Atenção",
                                Tipo = "Dispositivo sem potência",
                                Elemento = ObterNomeElemento(e),
                                ElementIdValue = id,
                                Descricao = "O dispositivo não possui parâmetro identificável de potência/carga preenchido na instância. Circuitos reserva são ignorados por esta verificação."
                            });

                            jaAlertados.Add(id);
                            contador++;

                            // The method returns instead of breaking, so reaching the cap ends the
                            // whole pass; alerts from other checks don't count toward it.
                            if (contador >= limite)
                                return;

                            continue;
                        }

                        // Parameters whose names yield a module key from
                        // ObterChaveModuloPotenciaDispositivo are each judged alone, so one zero
                        // module triggers an alert even if others are filled. Example: "potencia
                        // tomada 1"=100 and "potencia tomada 2"=0 give zerados = [tomada 2] and an
                        // alert.
                        var parametrosPorModulo = parametrosPotencia
                            .Where(p => p != null && !string.IsNullOrWhiteSpace(ObterChaveModuloPotenciaDispositivo(p.Nome)))
                            .ToList();

                        List<ParametroPotenciaInstanciaInfo> zerados;

                        if (parametrosPorModulo.Count > 0)
                        {
                            zerados = parametrosPorModulo
                                .Where(p => p == null || p.ValorNumerico <= 0.000001)
                                .ToList();

                            if (zerados.Count <= 0)
                                continue;
                        }
                        else
                        {
                            // Without module keys, the device passes if any power parameter is
                            // above 1e-6. For example, "potencia aparente"=0 with "carga
                            // aparente"=1500 gives no alert. Only when every parameter is zero or
                            // empty are all of them taken as zerados.
                            var algumPreenchido = parametrosPotencia.Any(p => p != null && p.ValorNumerico > 0.000001);

                            if (algumPreenchido)
                                continue;

                            zerados = parametrosPotencia
                                .Where(p => p == null || p.ValorNumerico <= 0.000001)
                                .ToList();
                        }

                        // The summary lists name=display-value pairs for at most 8 parameters,
                        // using the zero ones when there are any.
                        var resumo = zerados.Count > 0
                            ? string.Join(", ", zerados.Select(p => $"{p.Nome}={p.ValorDisplay}").Take(8))
                            : string.Join(", ", parametrosPotencia.Select(p => $"{p.Nome}={p.ValorDisplay}").Take(8));

                        // The wording follows the branch that chose zerados: the multi-module
                        // message when any module key was found, and the single-value message
                        // otherwise.
                        var descricao = parametrosPorModulo.Count > 0
                    ? "O dispositivo possui múltiplos módulos/posições de carga e pelo menos um módulo está com potência/carga vazia ou zerada. Parâmetros zerados: " + resumo + ". Circuitos reserva são ignorados por esta verificação."
                    : "O dispositivo possui parâmetro de potência/carga na instância, mas o valor está vazio ou zerado. Parâmetros verificados: " + resumo + ". Circuitos reserva são ignorados por esta verificação.";

                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Dispositivo sem potência",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = id,
                            Descricao = descricao
                        });

                        jaAlertados.Add(id);
                        contador++;

                        if (contador >= limite)
                            return;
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
        /// Returns a key naming the load module a power parameter belongs to, or an empty string
        /// when the name isn't power-related or holds no usable number. The name must first contain
        /// a power word. Then a prefix word followed by a number gives "prefix_number"; failing
        /// that, a standalone number gives "modulo_number".
        /// </summary>
        private static string ObterChaveModuloPotenciaDispositivo(string nomeParametro)
        {
            try
            {
                var nome = NormalizarTextoCheck(nomeParametro ?? string.Empty);

                if (string.IsNullOrWhiteSpace(nome))
                    return string.Empty;

                // This gate is a loose substring test. In
                // VerificarDispositivosSemPotenciaInstanciaRobusto, the names that reach it have
                // already passed NomeParametroEhPotenciaCargaDispositivoRobusto.
                if (!nome.Contains("potencia") &&
                    !nome.Contains("power") &&
                    !nome.Contains("load") &&
                    !nome.Contains("carga") &&
                    !nome.Contains("va") &&
                    !nome.Contains("watt"))
                    return string.Empty;

                // The pattern is a prefix word, optional spaces, underscores or hyphens, then
                // digits; the lookahead rejects digits followed by a letter. Example: "potencia
                // tomada 2" gives "tomada_2" and "load-3" gives "load_3", while "tomada 2a" fails
                // here.
                var matchComPrefixo = System.Text.RegularExpressions.Regex.Match(
                    nome,
                    @"\b(tomada|modulo|modulo|ponto|saida|carga|load|outlet|receptacle)\s*[_\-\s]*(\d+)(?![a-z0-9])",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (matchComPrefixo.Success)
                {
                    var tipo = matchComPrefixo.Groups[1].Value;
                    var numero = matchComPrefixo.Groups[2].Value;
                    return tipo + "_" + numero;
                }

                // This is the fallback when no prefix word precedes the number: "potencia 1" gives
                // "modulo_1". The word boundaries require the digits to stand alone, so "2a"
                // yields nothing and the method returns an empty key.
                var matchNumero = System.Text.RegularExpressions.Regex.Match(
                    nome,
                    @"\b(\d+)\b",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                if (matchNumero.Success)
                {
                    var numero = matchNumero.Groups[1].Value;
                    return "modulo_" + numero;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Collects every parameter of the element whose name
        /// NomeParametroEhPotenciaCargaDispositivoRobusto accepts, with its display text and
        /// numeric value. It reads e.Parameters, the element's own set, and skips any parameter
        /// that fails to read. An empty list means no power-like name was found, not that the
        /// values are zero.
        /// </summary>
        private static List<ParametroPotenciaInstanciaInfo> ObterParametrosPotenciaInstancia(Element e)
        {
            var resultado = new List<ParametroPotenciaInstanciaInfo>();

            try
            {
                if (e == null)
                    return resultado;

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        var nome = p.Definition.Name ?? string.Empty;

                        if (!NomeParametroEhPotenciaCargaDispositivoRobusto(nome))
                            continue;

                        var preview = ObterValorParametroParaDebug(p);
                        var numero = ObterValorNumericoParametroPotencia(p);

                        resultado.Add(new ParametroPotenciaInstanciaInfo
                        {
                            Nome = nome,
                            ValorDisplay = preview,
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
        /// Decides from the name alone whether a parameter holds device power or load. Exclusion
        /// words are tested first and win over everything, so "fator de potencia" or "tensao de
        /// carga" give false even though they contain power words.
        /// </summary>
        private static bool NomeParametroEhPotenciaCargaDispositivoRobusto(string nomeParametro)
        {
            try
            {
                var nome = NormalizarTextoCheck(nomeParametro ?? string.Empty);

                if (string.IsNullOrWhiteSpace(nome))
                    return false;

                if (nome.Contains("fator") ||
                    nome.Contains("factor") ||
                    nome.Contains("tensao") ||
                    nome.Contains("voltage") ||
                    nome.Contains("corrente") ||
                    nome.Contains("current") ||
                    nome.Contains("numero") ||
                    nome.Contains("number") ||
                    nome.Contains("tipo") ||
                    nome.Contains("type") ||
                    nome.Contains("escala") ||
                    nome.Contains("scale") ||
                    nome.Contains("fase") ||
                    nome.Contains("phase") ||
                    nome.Contains("polo") ||
                    nome.Contains("pole"))
                    return false;

                // After the exclusions, matches run from broad to narrow: any "potencia", then
                // full load phrases, then power, load and watt forms, then the VA forms.
                if (nome.Contains("potencia"))
                    return true;

                if (nome.Contains("apparent load") ||
                    nome.Contains("carga aparente") ||
                    nome.Contains("electrical load") ||
                    nome.Contains("carga eletrica"))
                    return true;

                // "power" must be the whole name or end in "_power", and "load" must end the name
                // or follow a space, so "load" and "total load" pass while a bare "carga" falls
                // through to false.
                if (nome == "power" ||
                    nome.EndsWith("_power") ||
                    nome.Contains(" load") ||
                    nome.EndsWith("load") ||
                    nome.Contains("watt") ||
                    nome.Contains("watts"))
                    return true;

                // VA is accepted only as the whole name or as a final token after a space or
                // underscore, such as "va" or "carga_va"; a name like "valor" doesn't match.
                if (nome == "va" ||
                    nome.EndsWith("_va") ||
                    nome.EndsWith(" va"))
                    return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Produces the text shown in alert summaries. For doubles it prefers AsValueString, which
        /// formats in the document's units, and falls back to the raw internal value in invariant
        /// culture when that is blank. Integers and strings are printed as stored, other storage
        /// types go through AsValueString, and any failure yields an empty string.
        /// </summary>
        private static string ObterValorParametroParaDebug(Parameter p)
        {
            try
            {
                if (p == null)
                    return string.Empty;

                if (p.StorageType == StorageType.Double)
                {
                    var s = p.AsValueString();

                    if (!string.IsNullOrWhiteSpace(s))
                        return s;

                    return p.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                }

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger().ToString();

                if (p.StorageType == StorageType.String)
                    return p.AsString() ?? string.Empty;

                return p.AsValueString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns a parameter into a non-negative number for the zero test. Doubles and integers are
        /// taken directly, while strings and other types are parsed by ExtrairPrimeiroNumero from
        /// their text. Math.Abs means a negative entry such as -200 counts as filled (200), and any
        /// failure returns 0, which counts as empty.
        /// </summary>
        private static double ObterValorNumericoParametroPotencia(Parameter p)
        {
            try
            {
                if (p == null)
                    return 0.0;

                if (p.StorageType == StorageType.Double)
                    return Math.Abs(p.AsDouble());

                if (p.StorageType == StorageType.Integer)
                    return Math.Abs((double)p.AsInteger());

                var texto = p.StorageType == StorageType.String
                    ? (p.AsString() ?? string.Empty)
                    : (p.AsValueString() ?? string.Empty);

                return Math.Abs(ExtrairPrimeiroNumero(texto));
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Second device pass, capped at 200 alerts. It skips the same kinds of elements as
        /// VerificarDispositivosSemPotenciaInstanciaRobusto, but leaves the validity decision to
        /// ElementoPossuiPotenciaEletricaValidaNoElemento and keeps no set of ids already alerted.
        /// </summary>
        private static void VerificarDispositivosComPotenciaZerada(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                if (doc == null || resultado == null)
                    return;

                var dispositivos = new List<Element>();
                dispositivos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                dispositivos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment));

                var limite = 200;
                var contador = 0;

                foreach (var e in dispositivos)
                {
                    try
                    {
                        if (e == null)
                            continue;

                        if (EhModuloInternoNaoListavel(e))
                            continue;

                        if (!ElementoEhCargaCircuitavelParaCheck(e))
                            continue;

                        var circuitos = ObterCircuitosDoElementoIncluindoReserva(e, doc);

                        if (ElementoOuCircuitoEhReservaParaCheckPotencia(e, circuitos))
                            continue;

                        // Read before the validity test because it only picks the alert wording:
                        // "has a parameter but it is empty or zero" versus "has no identifiable
                        // parameter".
                        bool temParametroNaInstancia = ElementoTemParametroDePotenciaNaInstancia(e);

                        if (ElementoPossuiPotenciaEletricaValidaNoElemento(e))
                            continue;

                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Dispositivo sem potência",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = temParametroNaInstancia
                                ? "O dispositivo/ponto elétrico possui parâmetro de potência/carga na instância, mas o valor está vazio ou zerado. Circuitos reserva são ignorados por esta verificação."
                                : "O dispositivo/ponto elétrico não possui parâmetro identificável de potência/carga preenchido na instância. Circuitos reserva são ignorados por esta verificação."
                        });

                        contador++;

                        if (contador >= limite)
                            return;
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
        /// Gathers every circuit the element belongs to, spares included, from two sides: each
        /// ElectricalSystem's member list, matched by the integer from BelravelIdInt, and the
        /// element's MEPModel. Each call scans all circuits in the document, so the cost grows with
        /// circuits times members for every element checked.
        /// </summary>
        private static List<ElectricalSystem> ObterCircuitosDoElementoIncluindoReserva(Element e, Document doc)
        {
            var resultado = new List<ElectricalSystem>();

            try
            {
                if (e == null || doc == null)
                    return resultado;

                int id = BelravelIdInt(e.Id);

                // Null systems are filtered out, and members are matched by their integer id
                // rather than by object identity.
                foreach (var sistema in new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList())
                {
                    try
                    {
                        var elementos = sistema.Elements;

                        if (elementos == null)
                            continue;

                        foreach (Element elemento in elementos)
                        {
                            if (elemento == null)
                                continue;

                            if (BelravelIdInt(elemento.Id) != id)
                                continue;

                            // List.Contains keeps a circuit from being added twice when it lists
                            // the element more than once.
                            if (!resultado.Contains(sistema))
                                resultado.Add(sistema);
                        }
                    }
                    catch
                    {
                    }
                }

                // The three MEPModel sources are tried in turn, each in its own try, and all merge
                // into the same list, so a source that throws or returns null leaves the others'
                // results in place. The second and third are looked up by name through
                // ChamarMetodoSemParametro and ObterPropriedade.
                var fi = e as FamilyInstance;

                if (fi != null && fi.MEPModel != null)
                {
                    try
                    {
                        ISet<ElectricalSystem> sistemas = fi.MEPModel.GetElectricalSystems();
                        AdicionarCircuitosIncluindoReserva(resultado, sistemas);
                    }
                    catch
                    {
                    }

                    try
                    {
                        var sistemasObj = ChamarMetodoSemParametro(fi.MEPModel, "GetAssignedElectricalSystems");
                        AdicionarCircuitosIncluindoReserva(resultado, sistemasObj);
                    }
                    catch
                    {
                    }

                    try
                    {
                        var prop = ObterPropriedade(fi.MEPModel, "ElectricalSystems");
                        AdicionarCircuitosIncluindoReserva(resultado, prop);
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
        /// Merges any enumerable of ElectricalSystem into destino, ignoring items of other types
        /// and ones already present; a null or non-enumerable origem adds nothing. Taking object
        /// lets the typed ISet and the untyped results share one path.
        /// </summary>
        private static void AdicionarCircuitosIncluindoReserva(List<ElectricalSystem> destino, object origem)
        {
            try
            {
                if (destino == null || origem == null)
                    return;

                var enumerable = origem as System.Collections.IEnumerable;

                if (enumerable == null)
                    return;

                foreach (var item in enumerable)
                {
                    var sistema = item as ElectricalSystem;

                    if (sistema == null)
                        continue;

                    if (!destino.Contains(sistema))
                        destino.Add(sistema);
                }
            }
            catch
            {
            }
        }

        private static bool ElementoOuCircuitoEhReservaParaCheckPotencia(Element e, List<ElectricalSystem> circuitos)
        {
            try
            {
                if (e != null)
                {
                    var texto = NormalizarTextoCheck(GetElementSearchText(e));

                    // Both "posicao livre" and "posição livre" are tested, so the match holds
                    // whether or not NormalizarTextoCheck keeps the accent.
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

                if (circuitos != null && circuitos.Count > 0)
                {
                    bool todosReservaOuVazios = true;

                    foreach (var sistema in circuitos)
                    {
                        if (sistema == null)
                            continue;

                        // One real circuit is enough to make the device count, so the loop stops
                        // at the first non-spare circuit.
                        if (!IsCircuitoVazioOuReserva(sistema))
                        {
                            todosReservaOuVazios = false;
                            break;
                        }
                    }

                    if (todosReservaOuVazios)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Builds a map from each element's integer id to the non-spare circuits that list it, in a
        /// single pass over all circuits. Ids at or below zero are left out, and each list holds a
        /// circuit once even if the circuit names the element repeatedly.
        /// </summary>
        private static Dictionary<int, List<ElectricalSystem>> CriarMapaCircuitosReaisPorElemento(Document doc)
        {
            var mapa = new Dictionary<int, List<ElectricalSystem>>();

            try
            {
                if (doc == null)
                    return mapa;

                // Spares are excluded up front, so an element fed only by spare circuits gets no
                // entry in the map.
                foreach (var sistema in new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !IsCircuitoVazioOuReserva(s))
                    .ToList())
                {
                    try
                    {
                        var elementos = sistema.Elements;

                        if (elementos == null)
                            continue;

                        foreach (Element e in elementos)
                        {
                            if (e == null)
                                continue;

                            int id = BelravelIdInt(e.Id);

                            if (id <= 0)
                                continue;

                            if (!mapa.ContainsKey(id))
                                mapa[id] = new List<ElectricalSystem>();

                            if (!mapa[id].Contains(sistema))
                                mapa[id].Add(sistema);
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
        /// Returns an element's non-spare circuits, first from the map made by
        /// CriarMapaCircuitosReaisPorElemento and then from its MEPModel. A null or incomplete map
        /// still lets the MEPModel sources fill the list, while an element that isn't a
        /// FamilyInstance, or has no MEPModel, gets only the map's entries.
        /// </summary>
        private static List<ElectricalSystem> ObterCircuitosReaisDoElemento(Element e, Dictionary<int, List<ElectricalSystem>> circuitosPorElemento)
        {
            var resultado = new List<ElectricalSystem>();

            try
            {
                if (e == null)
                    return resultado;

                int id = BelravelIdInt(e.Id);

                if (id > 0 && circuitosPorElemento != null && circuitosPorElemento.ContainsKey(id))
                {
                    foreach (var sistema in circuitosPorElemento[id])
                    {
                        if (sistema == null)
                            continue;

                        // Spares are filtered here as well, so they are dropped even if the map
                        // passed in holds spare circuits.
                        if (IsCircuitoVazioOuReserva(sistema))
                            continue;

                        if (!resultado.Contains(sistema))
                            resultado.Add(sistema);
                    }
                }

                var fi = e as FamilyInstance;

                if (fi == null || fi.MEPModel == null)
                    return resultado;

                // Uses the same three MEPModel sources as
                // ObterCircuitosDoElementoIncluindoReserva, each guarded on its own, but merges
                // them through AdicionarCircuitosReais so spares are dropped.
                try
                {
                    ISet<ElectricalSystem> sistemas = fi.MEPModel.GetElectricalSystems();
                    AdicionarCircuitosReais(resultado, sistemas);
                }
                catch
                {
                }

                try
                {
                    var sistemasObj = ChamarMetodoSemParametro(fi.MEPModel, "GetAssignedElectricalSystems");
                    AdicionarCircuitosReais(resultado, sistemasObj);
                }
                catch
                {
                }

                try
                {
                    var prop = ObterPropriedade(fi.MEPModel, "ElectricalSystems");
                    AdicionarCircuitosReais(resultado, prop);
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
        /// Works like AdicionarCircuitosIncluindoReserva, except that it skips circuits
        /// IsCircuitoVazioOuReserva reports as spare or empty.
        /// </summary>
        private static void AdicionarCircuitosReais(List<ElectricalSystem> destino, object origem)
        {
            try
            {
                if (destino == null || origem == null)
                    return;

                var enumerable = origem as System.Collections.IEnumerable;

                if (enumerable == null)
                    return;

                foreach (var item in enumerable)
                {
                    var sistema = item as ElectricalSystem;

                    if (sistema == null)
                        continue;

                    if (IsCircuitoVazioOuReserva(sistema))
                        continue;

                    if (!destino.Contains(sistema))
                        destino.Add(sistema);
                }
            }
            catch
            {
            }
        }
    }
}
