/*
 * Helpers for CmdCircuitarAmbiente that check, before and during circuit creation, whether
 * luminaires, switches and existing Revit ElectricalSystem circuits fit together. Items and
 * elements are classified as luminaires or switches by category, normalized text and electrical
 * connectors. A switch's pole count is read from a chain of parameter sources, and
 * ValidarCompatibilidadeFasesComandosAntesDeCriarCircuitos compares it with the circuit's phase
 * count, blocking the run with a message on any mismatch. Existing circuits are found by number,
 * then vetted by voltage, phases and load type before reuse, and luminaires are added to them
 * inside a transaction that rolls back on failure. Almost every method swallows exceptions and
 * returns a neutral value (false, 0, null or an empty list), so callers cannot tell "not found"
 * from "failed".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Returns true as soon as any connector of the instance's MEP model is in the electrical
        /// domain. It returns false for a null instance, a missing MEP model, a connector set that
        /// cannot be read, or any exception.
        /// </summary>
        private static bool FamiliaTemConectorEletrico(FamilyInstance fi)
        {
            try
            {
                if (fi == null || fi.MEPModel == null) return false;

                ConnectorSet conns = null;
                // The inner catch also absorbs a null ConnectorManager, so that case becomes a
                // plain false instead of reaching the outer catch.
                try { conns = fi.MEPModel.ConnectorManager.Connectors; } catch { conns = null; }
                if (conns == null) return false;

                foreach (Connector c in conns)
                {
                    // Each connector has its own try, so one connector that throws on Domain is
                    // skipped and a later electrical connector can still be found.
                    try
                    {
                        if (c == null) continue;
                        if (c.Domain == Domain.DomainElectrical) return true;
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Classifies a plan item by text only: its category and family/type are joined with a
        /// space and passed through Normalizar before the keyword tests. Null fields count as
        /// empty, and any exception gives false.
        /// </summary>
        private static bool ItemEhIluminacao(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return false;
                string txt = Normalizar((item.Categoria ?? string.Empty) + " " + (item.FamiliaTipo ?? string.Empty));

                // The switch and outlet vetoes run before the luminaire test, so a text holding
                // both a switch word and "lumin" is not treated as lighting.
                bool interruptor = txt.Contains("interruptor") || txt.Contains("tecla") || txt.Contains("switch");
                bool tomada = txt.Contains("tomada") || txt.Contains("outlet") || txt.Contains("socket") || txt.Contains("receptacle");
                if (interruptor || tomada) return false;

                return txt.Contains("lumin") || txt.Contains("lighting fixture") || txt.Contains("lightingfixtures");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unlike ItemEhIluminacao, this check uses no text: only a FamilyInstance with an MEP
        /// model in the Lighting Fixtures category qualifies. That keeps other categories out of a
        /// native lighting circuit even when their names sound like luminaires.
        /// </summary>
        private static bool ElementoPodeEntrarCircuitoNativoIluminacao(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || e.Category == null) return false;

                // Category ids are compared through BelravelIdInt against the integer value of the
                // BuiltInCategory enum.
                int catId = BelravelIdInt(e.Category.Id);
                if (catId == (int)BuiltInCategory.OST_LightingFixtures)
                    return true;

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A native switch must pass three checks in this order: the Lighting Devices category, a
        /// switch or command word in its name plus family/type, and at least one electrical
        /// connector. The cheap category test comes first, and a failing or throwing step gives
        /// false.
        /// </summary>
        private static bool ElementoPodeEntrarCircuitoNativoInterruptor(Element e)
        {
            try
            {
                FamilyInstance fi = e as FamilyInstance;
                if (fi == null || fi.MEPModel == null || e.Category == null) return false;

                int catId = BelravelIdInt(e.Category.Id);
                if (catId != (int)BuiltInCategory.OST_LightingDevices) return false;

                string txt = Normalizar(ObterNomeElemento(e) + " " + ObterFamiliaTipo(e));
                bool pareceInterruptor =
                    txt.Contains("interruptor") ||
                    txt.Contains("tecla") ||
                    txt.Contains("switch") ||
                    txt.Contains("comando") ||
                    txt.Contains("command");

                if (!pareceInterruptor) return false;
                return FamiliaTemConectorEletrico(fi);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a pole count from 1 to 3, or 0 when none is found. Sources are tried in order:
        /// the instance's RBS_ELEC_NUMBER_OF_POLES, the same parameter on the type, the electrical
        /// data text, then named phase or pole parameters. The first value from 1 to 3 wins, and
        /// values such as 0 or 4 fall through to the next source.
        /// </summary>
        private static int ObterNumeroPolosNativoInterruptor(Element e)
        {
            try
            {
                if (e == null) return 0;

                Parameter p = null;
                try { p = e.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES); } catch { p = null; }

                int v = LerInteiroParametroNativoPolos(p);
                // Out-of-range integers are not clamped. They are ignored, so a bad instance value
                // does not hide a valid type value.
                if (v >= 1 && v <= 3) return v;

                // Se a instância não traz o número de polos, o tipo da família passa a ser a fonte.
                try
                {
                    ElementId typeId = e.GetTypeId();
                    if (typeId != null && typeId != ElementId.InvalidElementId)
                    {
                        Element typeElem = e.Document != null ? e.Document.GetElement(typeId) : null;
                        if (typeElem != null)
                        {
                            p = null;
                            try { p = typeElem.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES); } catch { p = null; }

                            v = LerInteiroParametroNativoPolos(p);
                            if (v >= 1 && v <= 3) return v;
                        }
                    }
                }
                catch { }

                v = ObterNumeroPolosPorDadosEletricos(e);
                if (v >= 1 && v <= 3) return v;

                // Phase names and pole names share one lookup, so a "Number of Phases" value also
                // counts as the pole count here.
                double n = LerParametroNumeroOuTexto(e,
                    "Nº de Fases", "N° de Fases", "Número de Fases", "Numero de Fases", "Number of Phases",
                    "Nº de Polos", "N° de Polos", "Número de Polos", "Numero de Polos", "Number of Poles", "Poles");

                if (n > 0)
                {
                    // Math.Round uses banker's rounding, so 1.6 gives 2 and 2.5 gives 2, not 3.
                    v = Convert.ToInt32(Math.Round(n));
                    if (v >= 1 && v <= 3) return v;
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Reads the pole count out of the free-text electrical data. The built-in
        /// RBS_ELECTRICAL_DATA is tried first, and only when it is blank are parameters looked up
        /// by their Portuguese and English names. Returns 0 when no text is found or neither
        /// pattern matches.
        /// </summary>
        private static int ObterNumeroPolosPorDadosEletricos(Element e)
        {
            try
            {
                if (e == null) return 0;

                Parameter p = null;
                try
                {
                    p = e.get_Parameter(BuiltInParameter.RBS_ELECTRICAL_DATA);
                }
                catch
                {
                    p = null;
                }

                string txt = ValorParametroComoTextoSimples(p);
                if (string.IsNullOrWhiteSpace(txt))
                {
                    try
                    {
                        txt = ValorParametroComoTextoSimples(
                            e.LookupParameter("Dados elétricos") ??
                            e.LookupParameter("Dados eletricos") ??
                            e.LookupParameter("Electrical Data"));
                    }
                    catch
                    {
                        txt = string.Empty;
                    }
                }

                if (string.IsNullOrWhiteSpace(txt)) return 0;

                // Exemplos: DF, 30A / 1 - 50/60Hz, 2 - 50/60Hz, 3 - 50/60Hz
                Match m = Regex.Match(txt, @"/\s*([123])(?=\s*(?:[-–—:]|\s|$))");
                int v;
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 1 && v <= 3)
                    return v;

                // The fallback accepts forms such as "2 polos" or "3 Poles", case-insensitive,
                // with word boundaries so that "12 poles" does not yield 2.
                m = Regex.Match(txt, @"\b([123])\s*(?:polo|polos|pole|poles)\b", RegexOptions.IgnoreCase);
                if (m.Success && int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) && v >= 1 && v <= 3)
                    return v;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Returns true when some phase or pole name exists on the instance as a read-only
        /// parameter and the type has no parameter of that name. Names are checked in array order
        /// and the first such hit decides. The validator skips switches for which this returns
        /// true.
        /// </summary>
        private static bool InterruptorTemDistribuicaoConfiguravelPorInstancia(Element e)
        {
            try
            {
                if (e == null) return false;

                Element typeElem = null;
                try
                {
                    ElementId typeId = e.GetTypeId();
                    if (typeId != null && typeId != ElementId.InvalidElementId && e.Document != null)
                        typeElem = e.Document.GetElement(typeId);
                }
                catch { typeElem = null; }

                string[] nomes = new string[]
                {
                    "Nº de Fases", "N° de Fases", "Número de Fases", "Numero de Fases", "Number of Phases",
                    "Nº de Polos", "N° de Polos", "Número de Polos", "Numero de Polos", "Number of Poles", "Poles"
                };

                foreach (string nome in nomes)
                {
                    Parameter pInst = null;
                    Parameter pType = null;

                    try { pInst = e.LookupParameter(nome); } catch { pInst = null; }
                    // A name missing on the instance never decides the result, whatever the type
                    // holds.
                    if (pInst == null) continue;

                    try { pType = typeElem != null ? typeElem.LookupParameter(nome) : null; } catch { pType = null; }
                    if (pInst.IsReadOnly && pType == null)
                        return true;
                }
            }
            catch { }

            return false;
        }


        /// <summary>
        /// Converts a pole parameter to an int, returning 0 when the parameter is null, has no
        /// value or cannot be parsed. Integer storage is returned unchanged and is not
        /// range-checked here, so callers must test for 1 to 3.
        /// </summary>
        private static int LerInteiroParametroNativoPolos(Parameter p)
        {
            try
            {
                if (p == null || !p.HasValue) return 0;

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger();

                // Any non-integer storage goes through the display string first and the raw string
                // second, then TryParseDoubleBr and rounding.
                string raw = string.Empty;
                try { raw = p.AsValueString(); } catch { raw = string.Empty; }
                if (string.IsNullOrWhiteSpace(raw))
                {
                    try { raw = p.AsString(); } catch { raw = string.Empty; }
                }

                double d;
                if (TryParseDoubleBr(raw, out d))
                    return Convert.ToInt32(Math.Round(d));
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Runs before any circuit is created. For each item that ItemEhComandoDeIluminacao accepts
        /// and that has a circuit, it compares the circuit's phase count with the pole count of
        /// each switch tied to the item's element. It returns false with a message when at least
        /// one mismatch is found, and true when none is found, when the input is empty, or when an
        /// unexpected error occurs, so a crash in the check never blocks the run.
        /// </summary>
        private static bool ValidarCompatibilidadeFasesComandosAntesDeCriarCircuitos(
            Document doc,
            List<CircuitarDispositivoItem> itens,
            out string mensagem)
        {
            mensagem = string.Empty;

            try
            {
                if (doc == null || itens == null || itens.Count == 0) return true;

                List<string> problemas = new List<string>();
                HashSet<string> jaVerificados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null || !ItemEhComandoDeIluminacao(item)) continue;

                        string circuito = (item.Circuito ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(circuito)) continue;

                        int fasesCircuito = 0;
                        // The phase count is the number of values ExtrairNumerosCircuito returns,
                        // used only when that number is 1 to 3. Otherwise FasesItemFinal decides,
                        // and the result is clamped to 1 to 3. For example, a circuit yielding [1,
                        // 3] counts as 2 phases.
                        List<int> fasesCircuitoLista = ExtrairNumerosCircuito(circuito);
                        if (fasesCircuitoLista != null && fasesCircuitoLista.Count >= 1 && fasesCircuitoLista.Count <= 3)
                            fasesCircuito = fasesCircuitoLista.Count;

                        if (fasesCircuito <= 0)
                            fasesCircuito = FasesItemFinal(item);

                        if (fasesCircuito < 1) fasesCircuito = 1;
                        if (fasesCircuito > 3) fasesCircuito = 3;

                        Element elemQueGerouCircuito = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                        if (elemQueGerouCircuito == null) continue;

                        // When no qualifying switch is found on the element, its parent or its
                        // subcomponents, the element itself is validated.
                        List<ElementId> idsParaValidar = ObterIdsInterruptorParaCircuitoNativo(doc, elemQueGerouCircuito);
                        if (idsParaValidar == null || idsParaValidar.Count == 0)
                            idsParaValidar = new List<ElementId> { elemQueGerouCircuito.Id };

                        foreach (ElementId idInterruptor in idsParaValidar)
                        {
                            try
                            {
                                if (idInterruptor == null || idInterruptor == ElementId.InvalidElementId) continue;
                                Element interruptor = doc.GetElement(idInterruptor);
                                if (interruptor == null) continue;

                                if (InterruptorTemDistribuicaoConfiguravelPorInstancia(interruptor))
                                    continue;

                                // An unknown pole count (0) is never reported as a mismatch.
                                int polos = ObterNumeroPolosNativoInterruptor(interruptor);
                                if (polos <= 0) continue;

                                if (polos == fasesCircuito) continue;

                                int interruptorIdInt = BelravelIdInt(idInterruptor);
                                // The key joins the switch id and the circuit text, compared
                                // case-insensitively. A switch reached through several items on
                                // the same circuit is therefore reported only once.
                                string chaveVerificacao = interruptorIdInt.ToString(CultureInfo.InvariantCulture) + "|" + circuito;
                                if (!jaVerificados.Add(chaveVerificacao)) continue;

                                // Each problem line shows the room, or a placeholder when it is
                                // blank, then the switch type, falling back to the item's
                                // family/type, then both counts with singular or plural wording.
                                string ambiente = string.IsNullOrWhiteSpace(item.Ambiente) ? "Sem ambiente" : item.Ambiente.Trim();
                                string tipo = ObterFamiliaTipo(interruptor);
                                if (string.IsNullOrWhiteSpace(tipo)) tipo = item.FamiliaTipo ?? string.Empty;

                                string textoPolos = polos == 1 ? "fase" : "fases";
                                string textoCircuito = fasesCircuito == 1 ? "fase" : "fases";

                                problemas.Add(
                                    "• " + ambiente +
                                    " | " + tipo +
                                    " | interruptor: " + polos.ToString(CultureInfo.InvariantCulture) + " " + textoPolos +
                                    " | circuito " + circuito + ": " + fasesCircuito.ToString(CultureInfo.InvariantCulture) + " " + textoCircuito);
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                if (problemas.Count == 0)
                    return true;

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Circuitação não aplicada.");
                sb.AppendLine();
                sb.AppendLine("Existe interruptor/comando incompatível com o número de fases do circuito de iluminação:");
                sb.AppendLine();

                // At most 12 problems are listed. With 15 problems, 12 lines are shown followed by
                // a "... e mais 3" line.
                foreach (string linha in problemas.Take(12))
                    sb.AppendLine(linha);

                if (problemas.Count > 12)
                    sb.AppendLine("• ... e mais " + (problemas.Count - 12).ToString(CultureInfo.InvariantCulture) + " incompatibilidade(s).");

                sb.AppendLine();
                sb.AppendLine("Troque o tipo/família do interruptor por um dispositivo com o mesmo número de fases do circuito, ou ajuste o circuito antes de aplicar.");
                sb.AppendLine("Nenhum ElectricalSystem foi recriado.");

                mensagem = sb.ToString().Trim();
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Returns false only when a phase or pole value is found and its rounded value differs
        /// from the circuit's phase count, clamped to 1 to 3. A missing value or an exception
        /// returns true.
        /// </summary>
        private static bool ElementoCompativelComNumeroDeFases(Element e, int fasesCircuito)
        {
            try
            {
                if (e == null) return false;
                if (fasesCircuito < 1) fasesCircuito = 1;
                if (fasesCircuito > 3) fasesCircuito = 3;

                double polos = LerParametroNumeroOuTexto(e,
                    "Nº de Fases", "N° de Fases", "Número de Fases", "Numero de Fases", "Number of Phases",
                    "Nº de Polos", "N° de Polos", "Número de Polos", "Numero de Polos", "Poles");

                if (polos <= 0) return true;

                int polosInt = Convert.ToInt32(Math.Round(polos));
                return polosInt == fasesCircuito;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Picks the switch element or elements that stand for e in a native circuit. If e is
        /// nested in a parent, e itself is returned when it qualifies, otherwise the parent, and
        /// either case returns right away with one id. If neither qualifies, or e has no parent, e
        /// is added when it qualifies, followed by every qualifying subcomponent. The list may be
        /// empty.
        /// </summary>
        private static List<ElementId> ObterIdsInterruptorParaCircuitoNativo(Document doc, Element e)
        {
            List<ElementId> ids = new List<ElementId>();
            try
            {
                if (doc == null || e == null) return ids;

                FamilyInstance fiBase = e as FamilyInstance;
                FamilyInstance super = null;
                try { super = fiBase != null ? fiBase.SuperComponent as FamilyInstance : null; } catch { super = null; }

                if (super != null)
                {
                    if (ElementoPodeEntrarCircuitoNativoInterruptor(e))
                    {
                        ids.Add(e.Id);
                        return ids;
                    }
                    if (ElementoPodeEntrarCircuitoNativoInterruptor(super))
                    {
                        ids.Add(super.Id);
                        return ids;
                    }
                }

                if (ElementoPodeEntrarCircuitoNativoInterruptor(e))
                    ids.Add(e.Id);

                FamilyInstance fi = e as FamilyInstance;
                if (fi != null)
                {
                    ICollection<ElementId> subIds = null;
                    try { subIds = fi.GetSubComponentIds(); } catch { subIds = null; }
                    if (subIds != null)
                    {
                        foreach (ElementId sid in subIds)
                        {
                            try
                            {
                                Element sub = doc.GetElement(sid);
                                if (ElementoPodeEntrarCircuitoNativoInterruptor(sub))
                                {
                                    // Duplicates are found by comparing ids through BelravelIdInt,
                                    // since ElementId values are compared here as integers.
                                    if (!ids.Any(x => BelravelIdInt(x) == BelravelIdInt(sid)))
                                        ids.Add(sid);
                                }
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            return ids;
        }

        /// <summary>
        /// Decides whether an existing circuit may take the item on circuitoAlvo. It rejects a
        /// different normalized circuit number, a voltage gap above 1 V after rounding, a different
        /// phase count, or a different final load type. A value missing on either side skips that
        /// test, and any exception returns false, so the circuit is not reused.
        /// </summary>
        private static bool SistemaNativoCompativelComItemAtual(
            ElectricalSystem sistema,
            CircuitarDispositivoItem item,
            string circuitoAlvo)
        {
            try
            {
                if (sistema == null || item == null) return false;

                // Nunca reutilizar um circuito nativo pelo número quando a carga/tensão/fase
                // não combina. Exemplo: comando/tomada 127 V não pode anexar no circuito 11
                // que já existe para iluminação 220 V. O Revit lança ArgumentException porque
                // um circuito não pode misturar voltagens.
                string circuitoSistema = LerParametroTexto(sistema,
                    "BELRAVEL_Numero_Circuito",
                    "V8_Numero_Circuito",
                    "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito",
                    "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number");

                // Both sides are normalized the same way, so "1, 3" and "1,3" match whenever
                // ExtrairNumerosCircuito yields the same numbers for both.
                string circuitoSistemaNorm = NormalizarCircuitoParaComparacao(circuitoSistema);
                string circuitoAlvoNorm = NormalizarCircuitoParaComparacao(circuitoAlvo);
                if (!string.IsNullOrWhiteSpace(circuitoAlvoNorm) &&
                    !string.IsNullOrWhiteSpace(circuitoSistemaNorm) &&
                    !string.Equals(circuitoSistemaNorm, circuitoAlvoNorm, StringComparison.OrdinalIgnoreCase))
                    return false;

                // An item without a positive voltage is treated as 127 V. For example, a 220 V
                // system against a 127 V target gives a gap of 93 and is rejected, while 126.6
                // rounds to 127 and matches.
                double tensaoAlvo = item.Tensao > 0 ? item.Tensao : 127d;
                tensaoAlvo = Math.Round(tensaoAlvo, 0);

                double tensaoSistema = ObterTensaoSistemaOuElementos(sistema);
                if (tensaoSistema > 0.5 && tensaoAlvo > 0.5)
                {
                    if (Math.Abs(Math.Round(tensaoSistema, 0) - tensaoAlvo) > 1.0)
                        return false;
                }

                int fasesAlvo = FasesItemFinal(item);
                // After clamping, fasesAlvo is always from 1 to 3, so the phase test depends only
                // on whether a system phase count was found.
                if (fasesAlvo < 1) fasesAlvo = 1;
                if (fasesAlvo > 3) fasesAlvo = 3;

                int fasesSistema = ObterFasesSistemaOuCircuito(sistema, circuitoSistema);
                if (fasesSistema > 0 && fasesAlvo > 0 && fasesSistema != fasesAlvo)
                    return false;

                string tipoAlvo = TipoCompatibilidadeItemFinal(item);
                string tipoSistema = Normalizar(LerParametroTexto(sistema,
                    "BELRAVEL_Tipo_Carga", "V8_Tipo_Carga",
                    "Tipo de Carga", "Tipo Carga", "Tipo da Carga",
                    "Uso", "Use", "Load Classification", "Load Type",
                    "Classificação de Carga", "Classificacao de Carga"));

                // OUTROS on either side acts as a wildcard, and a blank system load type skips the
                // type test entirely.
                if (!string.IsNullOrWhiteSpace(tipoSistema))
                {
                    string tipoSistemaFinal = BelravelFinalTipoCircuitoPorTexto(tipoSistema);
                    if (!string.IsNullOrWhiteSpace(tipoSistemaFinal)
                        && !string.Equals(tipoSistemaFinal, "OUTROS", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(tipoAlvo, "OUTROS", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(tipoSistemaFinal, tipoAlvo, StringComparison.OrdinalIgnoreCase))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds a circuit's voltage in this order: named parameters on the system, then its
        /// Voltage property read by reflection, then the first member element with a voltage
        /// parameter. Only values above 0.5 are accepted, and 0 means unknown.
        /// </summary>
        private static double ObterTensaoSistemaOuElementos(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null) return 0;

                double t = LerParametroNumeroOuTexto(sistema,
                    "BELRAVEL_Tensao",
                    "V8_Tensao",
                    "Tensão", "Tensao", "Tensão (V)", "Tensao (V)", "Voltage", "Volts", "V");
                if (t > 0.5) return t;

                try
                {
                    // The property is read by reflection and converted with the invariant culture.
                    // A missing property or a failed conversion simply falls through to the member
                    // elements.
                    PropertyInfo vp = sistema.GetType().GetProperty("Voltage");
                    if (vp != null)
                    {
                        object vo = vp.GetValue(sistema, null);
                        if (vo != null)
                        {
                            double vd = Convert.ToDouble(vo, CultureInfo.InvariantCulture);
                            if (vd > 0.5) return vd;
                        }
                    }
                }
                catch { }

                HashSet<int> ids = ObterIdsElementosDoSistema(sistema);
                if (ids != null && ids.Count > 0)
                {
                    // Members are visited in HashSet order, so when members disagree the voltage
                    // returned depends on that enumeration order.
                    foreach (int id in ids)
                    {
                        try
                        {
                            Element e = sistema.Document.GetElement(CriarElementIdCompat(id));
                            if (e == null) continue;

                            t = LerParametroNumeroOuTexto(e,
                                "BELRAVEL_Tensao", "V8_Tensao",
                                "Tensão", "Tensao", "Tensão (V)", "Tensao (V)", "Voltage", "Volts",
                                "Tomada 1_Tensão", "Tomada 1_Tensao",
                                "Tomada 2_Tensão", "Tomada 2_Tensao");
                            if (t > 0.5) return t;
                        }
                        catch { }
                    }
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Gets the phase count from the system's named parameters, rounded and accepted only from
        /// 1 to 3. Otherwise it uses how many numbers ExtrairNumerosCircuito finds in the circuit
        /// text, for example 3 when it yields three numbers. Returns 0 when both fail.
        /// </summary>
        private static int ObterFasesSistemaOuCircuito(ElectricalSystem sistema, string circuitoSistema)
        {
            try
            {
                if (sistema != null)
                {
                    double fases = LerParametroNumeroOuTexto(sistema,
                        "BELRAVEL_Numero_Fases", "V8_Numero_Fases",
                        "Nº Fases", "N° Fases", "Numero de Fases", "Número de Fases",
                        "Number of Poles", "Poles", "Phases");

                    if (fases > 0.5)
                    {
                        int n = Convert.ToInt32(Math.Round(fases, 0));
                        if (n >= 1 && n <= 3) return n;
                    }
                }

                List<int> nums = ExtrairNumerosCircuito(circuitoSistema);
                if (nums != null && nums.Count > 0)
                {
                    int n = nums.Count;
                    if (n >= 1 && n <= 3) return n;
                }
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// Scans every ElectricalSystem in the document and returns the first power circuit, on
        /// painel when one is given, whose number matches circuito. A match is either an equal
        /// normalized number or at least one shared number, so a target yielding [3] matches a
        /// system yielding [1, 3, 5]. Returns null when nothing matches or on error.
        /// </summary>
        private static ElectricalSystem EncontrarSistemaExistentePorCircuito(Document doc, FamilyInstance painel, string circuito)
        {
            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(circuito)) return null;

                string alvo = NormalizarCircuitoParaComparacao(circuito);
                if (string.IsNullOrWhiteSpace(alvo)) return null;
                List<int> numsAlvo = ExtrairNumerosCircuito(circuito);

                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList();

                foreach (ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        if (!SistemaEhCircuitoDePotencia(sistema)) continue;
                        if (painel != null && !SistemaPertenceAoPainel(sistema, painel, ObterNomeElemento(painel))) continue;

                        HashSet<int> ids = ObterIdsElementosDoSistema(sistema);
                        double aparente = LerParametroNumeroOuTexto(sistema,
                            "Potência Total (VA)", "Potencia Total (VA)", "Potência Aparente", "Potencia Aparente",
                            "Apparent Load", "Apparent Power", "True Load", "Carga Aparente", "VA");

                        // Systems with no member elements and an apparent load of 0.01 or less are
                        // never returned.
                        if ((ids == null || ids.Count == 0) && aparente <= 0.01) continue;

                        string num = LerParametroTexto(sistema,
                            "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito",
                            "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number");

                        if (NormalizarCircuitoParaComparacao(num) == alvo)
                            return sistema;

                        List<int> numsSistema = ExtrairNumerosCircuito(num);
                        if (numsAlvo != null && numsAlvo.Count > 0
                            && numsSistema != null && numsSistema.Count > 0
                            && numsAlvo.Any(n => numsSistema.Contains(n)))
                            return sistema;
                    }
                    catch { }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Produces the comparison form of a circuit number: the extracted numbers joined by commas
        /// in the invariant culture, so [1, 3] gives "1,3". Text without numbers is only trimmed,
        /// and null gives an empty string.
        /// </summary>
        private static string NormalizarCircuitoParaComparacao(string texto)
        {
            try
            {
                List<int> nums = ExtrairNumerosCircuito(texto);
                if (nums != null && nums.Count > 0)
                    return string.Join(",", nums.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray());
                return (texto ?? string.Empty).Trim();
            }
            catch { return (texto ?? string.Empty).Trim(); }
        }

        /// <summary>
        /// Writes the item's data onto an existing circuit through AplicarDadosNoCircuitoNativo in
        /// its own transaction. Revit will not start a Transaction while another is open, so this
        /// must be called outside one. That failure, like every other, is rolled back and swallowed
        /// without any signal to the caller.
        /// </summary>
        private static void TentarAtualizarDescricaoCircuitoExistente(
            Document doc,
            ElectricalSystem sistema,
            CircuitarDispositivoItem item,
            FamilyInstance painel)
        {
            Transaction trAtualiza = null;
            try
            {
                if (doc == null || sistema == null || item == null) return;

                trAtualiza = new Transaction(doc, "BELRAVEL - Atualizar Descrição Do Circuito");
                trAtualiza.Start();
                // Failure handling is configured right after Start and before any change, so it
                // covers the whole edit.
                ConfigurarFalhasParaRollbackSeguro(trAtualiza);

                AplicarDadosNoCircuitoNativo(sistema, item, painel);

                trAtualiza.Commit();
            }
            catch
            {
                try
                {
                    // The rollback is guarded because the failure may come before Start or after
                    // Commit has already ended the transaction.
                    if (trAtualiza != null && trAtualiza.HasStarted() && !trAtualiza.HasEnded())
                        trAtualiza.RollBack();
                }
                catch { }
            }
        }

        /// <summary>
        /// Adds to an existing lighting circuit only the items that pass both the text check and
        /// the category check and that are not yet members, without duplicates. When nothing
        /// remains to add, no transaction is opened.
        /// </summary>
        private static void TentarAdicionarLuminariasAoCircuitoIluminacaoExistente(
            Document doc,
            ElectricalSystem sistema,
            FamilyInstance painel,
            IEnumerable<CircuitarDispositivoItem> grupo)
        {
            Transaction trAdd = null;
            try
            {
                if (doc == null || sistema == null || grupo == null) return;

                HashSet<int> antes = ObterIdsElementosDoSistema(sistema);
                List<ElementId> idsParaAdicionar = new List<ElementId>();

                // IMPORTANTE:
                // Nada que não seja luminária pode ser jogado em circuito de iluminação.
                foreach (CircuitarDispositivoItem item in grupo)
                {
                    try
                    {
                        if (item == null || !ItemEhIluminacao(item)) continue;

                        // Ids are rebuilt from the item's stored integer and checked again against
                        // the live document, so deleted elements are dropped.
                        ElementId idForm = CriarElementIdCompat(item.ElementIdInt);
                        if (idForm == null || idForm == ElementId.InvalidElementId) continue;

                        if (!ElementoPodeEntrarCircuitoNativoIluminacao(doc.GetElement(idForm))) continue;
                        if (antes.Contains(BelravelIdInt(idForm))) continue;
                        if (!idsParaAdicionar.Any(x => BelravelIdInt(x) == BelravelIdInt(idForm)))
                            idsParaAdicionar.Add(idForm);
                    }
                    catch { }
                }

                if (idsParaAdicionar.Count == 0) return;

                trAdd = new Transaction(doc, "BELRAVEL - Adicionar Luminárias ao Circuito Existente");
                trAdd.Start();
                ConfigurarFalhasParaRollbackSeguro(trAdd);

                // The panel is set again after the members change, and only when one is given, in
                // the same transaction.
                TentarAdicionarElementosAoCircuito(sistema, idsParaAdicionar, doc);
                if (painel != null)
                    TentarSelecionarPainel(sistema, painel);

                trAdd.Commit();
            }
            catch
            {
                try
                {
                    if (trAdd != null && trAdd.HasStarted() && !trAdd.HasEnded())
                        trAdd.RollBack();
                }
                catch { }
            }
        }

        /// <summary>
        /// Compares circuit membership before and after an edit and returns new ids that are
        /// positive, resolve to an element with a category, and are neither Lighting Fixtures nor
        /// Lighting Devices. These are the non-lighting elements that joined the circuit as a side
        /// effect. A null antes treats every id as new, and the order follows HashSet enumeration.
        /// </summary>
        private static List<int> ObterIdsEntradaColateralNoCircuitoIluminacao(
            Document doc,
            HashSet<int> antes,
            HashSet<int> depois)
        {
            List<int> ids = new List<int>();
            try
            {
                if (doc == null || depois == null || depois.Count == 0) return ids;

                foreach (int idAfter in depois)
                {
                    try
                    {
                        if (idAfter <= 0) continue;
                        if (antes != null && antes.Contains(idAfter)) continue;

                        Element e = doc.GetElement(CriarElementIdCompat(idAfter));
                        if (e == null || e.Category == null) continue;

                        int cat = BelravelIdInt(e.Category.Id);
                        if (cat == (int)BuiltInCategory.OST_LightingFixtures ||
                            cat == (int)BuiltInCategory.OST_LightingDevices)
                            continue;

                        if (!ids.Contains(idAfter)) ids.Add(idAfter);
                    }
                    catch { }
                }
            }
            catch { }
            return ids;
        }
    }
}
