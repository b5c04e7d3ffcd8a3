/*
 * Builds a case-insensitive map from panel-and-circuit keys to the phase conductors ("Fase A",
 * "Fase B", "Fase C") each circuit uses in a Revit document. Panel schedule views are read first:
 * the header rows locate the circuit and phase columns, and each body row with a non-zero or
 * non-numeric phase cell records that phase. Electrical systems are then read as a fallback, from
 * per-phase apparent loads and phase labels. Each circuit is stored under an "ID:" key and a "NM:"
 * key, and again without trailing letters. Failures in any step are swallowed, so callers get
 * whatever was gathered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfClipboard = System.Windows.Clipboard;
using WpfColor = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;
using WpfButton = System.Windows.Controls.Button;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfApplication = System.Windows.Application;
using BitmapImage = System.Windows.Media.Imaging.BitmapImage;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.ApplicationServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Lighting;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Maps spelling variants of a conductor label to one canonical form. Case, accents and
        /// repeated spaces are ignored, so "fase  b" becomes "FASE B" and returns "Fase B". A bare
        /// "FASE" is read as "Fase A". Anything unrecognised comes back only trimmed, with its
        /// original case and accents.
        /// </summary>
        private string NormalizarCondutorParametroFiacao(string texto)
        {
            string txt = RemoverAcentosFiacaoParametro(SafeString(texto)).ToUpperInvariant().Trim();
            txt = Regex.Replace(txt, "\\s+", " ");

            if (txt == "FASE A" || txt == "FASEA" || txt == "A") return "Fase A";
            if (txt == "FASE B" || txt == "FASEB" || txt == "B") return "Fase B";
            if (txt == "FASE C" || txt == "FASEC" || txt == "C") return "Fase C";
            if (txt == "FASE") return "Fase A";
            if (txt == "NEUTRO") return "Neutro";
            if (txt == "TERRA") return "Terra";
            if (txt == "RETORNO") return "Retorno";
            if (txt == "PARALELO") return "Paralelo";

            return SafeString(texto).Trim();
        }

        /// <summary>
        /// Writes a conductor count into a parameter, whatever its storage type. Read-only or null
        /// parameters are left alone, negative counts become 0, and other storage types are not
        /// written. Any API exception is swallowed.
        /// </summary>
        private void SetQuantidadeParametroCondutorFiacao(Parameter p, int quantidade)
        {
            try
            {
                if (p == null || p.IsReadOnly) return;
                if (quantidade < 0) quantidade = 0;

                if (p.StorageType == StorageType.Integer)
                {
                    p.Set(quantidade);
                    return;
                }

                if (p.StorageType == StorageType.Double)
                {
                    p.Set((double)quantidade);
                    return;
                }

                if (p.StorageType == StorageType.String)
                {
                    // For text parameters a zero count is written as an empty string rather than
                    // "0".
                    p.Set(quantidade <= 0 ? string.Empty : quantidade.ToString(CultureInfo.InvariantCulture));
                }
            }
            catch { }
        }

        /// <summary>
        /// The returned map uses keys built by ChaveFasesQdcFiacao, such as "ID:123456|1,3" and
        /// "NM:QD-01|1,3". Schedule data has priority. A fallback key from the electrical systems
        /// is added only when no schedule produced that same key.
        /// </summary>
        private Dictionary<string, List<string>> LerFasesPorCircuitoDoQdcFiacao(Autodesk.Revit.DB.Document doc)
        {
            Dictionary<string, List<string>> mapa = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (doc == null) return mapa;

                // 1) Lê as tabelas de quadro (PanelScheduleView) pelas colunas de circuito e fases.
                // 2) Fallback pelos sistemas elétricos, sem perder o painel.

                foreach (PanelScheduleView tabela in new FilteredElementCollector(doc).OfClass(typeof(PanelScheduleView)).Cast<PanelScheduleView>())
                {
                    try
                    {
                        if (tabela == null) continue;
                        // Template schedules have no panel of their own, so they are skipped.
                        if (tabela.IsPanelScheduleTemplate()) continue;

                        ElementId painelId = tabela.GetPanel();
                        long painelElementId = BelravelIdInt(painelId);
                        // GetElement is called only for a valid id. Otherwise the panel name stays
                        // empty and only the id-based key can be built.
                        Element painelEl = painelId != null && painelId != ElementId.InvalidElementId ? doc.GetElement(painelId) : null;
                        string painelNome = painelEl != null ? SafeName(painelEl) : string.Empty;

                        LerFasesDeTabelaQdcFiacao(tabela, mapa, painelElementId, painelNome);
                    }
                    catch { }
                }

                // The fallback is collected in its own map so that it can be merged afterwards
                // without overwriting schedule results.
                Dictionary<string, List<string>> fallback = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                foreach (ElectricalSystem sistema in new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>())
                {
                    try
                    {
                        if (sistema == null) continue;

                        Element baseEl = null;
                        try { baseEl = sistema.BaseEquipment; } catch { }

                        // Systems without a base equipment get 0 here and are skipped on the next
                        // check. The fallback therefore requires a positive value.
                        long painelElementId = baseEl != null ? BelravelIdInt(baseEl.Id) : 0;
                        string painelNome = baseEl != null ? SafeName(baseEl) : string.Empty;
                        string circuitoSistema = SafeString(sistema.CircuitNumber).Trim();

                        if (painelElementId <= 0 || string.IsNullOrWhiteSpace(circuitoSistema)) continue;

                        List<string> fasesReais = LerFasesReaisElectricalSystemFiacao(sistema);
                        if (fasesReais.Count == 0) continue;

                        RegistrarFasesCircuitoQdcFiacao(fallback, circuitoSistema, fasesReais, painelElementId, painelNome);

                        // Registra também o circuito sem as letras finais.
                        string circuitoNorm = NormalizarCircuitoQdcFiacao(circuitoSistema);
                        // Removes only the trailing run of letters from the whole normalized
                        // string. "12A" becomes "12", and "1,2A" becomes "1,2". A circuit with no
                        // trailing letters is not registered twice.
                        string circuitoSemLetras = System.Text.RegularExpressions.Regex.Replace(circuitoNorm, @"[A-Z]+$", "");
                        if (!string.IsNullOrWhiteSpace(circuitoSemLetras) &&
                            !string.Equals(circuitoSemLetras, circuitoNorm, StringComparison.OrdinalIgnoreCase))
                        {
                            RegistrarFasesCircuitoQdcFiacao(fallback, circuitoSemLetras, fasesReais, painelElementId, painelNome);
                        }
                    }
                    catch { }
                }

                foreach (KeyValuePair<string, List<string>> kv in fallback)
                {
                    if (!mapa.ContainsKey(kv.Key) && kv.Value != null && kv.Value.Count > 0)
                    {
                        // Cleans each fallback list once more, dropping blanks and duplicates and
                        // sorting in conductor order, before it enters the result.
                        mapa[kv.Key] = kv.Value
                            .Where(x => !string.IsNullOrWhiteSpace(x))
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .OrderBy(x => OrdemCondutorFiacao(x))
                            .ToList();
                    }
                }
            }
            catch { }

            return mapa;
        }

        /// <summary>
        /// Derives a system's energised phases. Each phase whose apparent load is found and above
        /// 1e-9 counts, phases named in the phase label are added, and the list is cut to the pole
        /// count. For example, with 2 poles, loads on A and B and a label naming C, the list [A, B,
        /// C] is cut to [A, B].
        /// </summary>
        private List<string> LerFasesReaisElectricalSystemFiacao(ElectricalSystem sistema)
        {
            List<string> fases = new List<string>();

            try
            {
                if (sistema == null) return fases;

                // Cargas aparentes por fase: a fonte principal.
                foreach (string fase in new[] { "A", "B", "C" })
                {
                    double carga;
                    bool encontrou;
                    TentarLerCargaAparenteFaseElectricalSystemFiacao(sistema, fase, out carga, out encontrou);
                    // A load that was found but is zero, or a load that could not be parsed,
                    // leaves the phase out.
                    if (encontrou && carga > 1e-9)
                    {
                        fases.Add("Fase " + fase);
                    }
                }

                // Complemento pelos rótulos de fase (PhaseLabel).
                foreach (string faseLabel in LerFasesPhaseLabelElectricalSystemFiacao(sistema))
                {
                    if (!fases.Contains(faseLabel, StringComparer.OrdinalIgnoreCase))
                    {
                        fases.Add(faseLabel);
                    }
                }

                int polos = 0;
                // A pole count that cannot be read stays 0, which disables the trimming below.
                try { polos = Math.Max(0, sistema.PolesNumber); } catch { }

                fases = fases
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => OrdemCondutorFiacao(x))
                    .ToList();

                // The list is sorted first, so trimming keeps the lowest phases in A, B, C order.
                if (polos > 0 && fases.Count > polos)
                {
                    fases = fases.Take(polos).ToList();
                }
            }
            catch { }

            return fases;
        }

        /// <summary>
        /// Turns the system's PhaseLabel into phase conductors. It first matches the project's own
        /// circuit phase names from the electrical settings, which default to "A", "B" and "C".
        /// Only if none of those match does it accept the generic names.
        /// </summary>
        private List<string> LerFasesPhaseLabelElectricalSystemFiacao(ElectricalSystem sistema)
        {
            List<string> fases = new List<string>();

            try
            {
                if (sistema == null) return fases;

                string phaseLabel = string.Empty;
                try { phaseLabel = SafeString(sistema.PhaseLabel); } catch { }
                if (string.IsNullOrWhiteSpace(phaseLabel)) return fases;

                string nomeFaseA = "A";
                string nomeFaseB = "B";
                string nomeFaseC = "C";

                try
                {
                    ElectricalSetting setting = ElectricalSetting.GetElectricalSettings(sistema.Document);
                    if (setting != null)
                    {
                        if (!string.IsNullOrWhiteSpace(setting.CircuitNamePhaseA)) nomeFaseA = setting.CircuitNamePhaseA;
                        if (!string.IsNullOrWhiteSpace(setting.CircuitNamePhaseB)) nomeFaseB = setting.CircuitNamePhaseB;
                        if (!string.IsNullOrWhiteSpace(setting.CircuitNamePhaseC)) nomeFaseC = setting.CircuitNamePhaseC;
                    }
                }
                catch { }

                string normal = RemoverAcentosFiacaoParametro(phaseLabel).ToUpperInvariant().Trim();
                // Splits the label into alphanumeric tokens, so "A,B" gives [A, B] and "Fase A"
                // gives [FASE, A].
                List<string> tokens = Regex.Matches(normal, "[A-Z0-9]+").Cast<Match>().Select(m => m.Value).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();

                // Adds the phase when the project's name for it equals one token, or equals the
                // whole normalized label. The second case covers names that contain spaces or
                // punctuation and so never appear as a single token.
                Action<string, string> add = (rotuloProjeto, faseCondutor) =>
                {
                    string rp = RemoverAcentosFiacaoParametro(SafeString(rotuloProjeto)).ToUpperInvariant().Trim();
                    if (string.IsNullOrWhiteSpace(rp)) return;

                    bool existeNoLabel = tokens.Any(t => string.Equals(t, rp, StringComparison.OrdinalIgnoreCase));
                    if (!existeNoLabel && string.Equals(normal, rp, StringComparison.OrdinalIgnoreCase)) existeNoLabel = true;

                    if (existeNoLabel && !fases.Contains(faseCondutor, StringComparer.OrdinalIgnoreCase))
                    {
                        fases.Add(faseCondutor);
                    }
                };

                add(nomeFaseA, "Fase A");
                add(nomeFaseB, "Fase B");
                add(nomeFaseC, "Fase C");

                // Aceita rótulos genéricos (A/B/C, R/S/T, L1/L2/L3).
                if (fases.Count == 0)
                {
                    if (tokens.Contains("A") || tokens.Contains("R") || tokens.Contains("L1")) fases.Add("Fase A");
                    if (tokens.Contains("B") || tokens.Contains("S") || tokens.Contains("L2")) fases.Add("Fase B");
                    if (tokens.Contains("C") || tokens.Contains("T") || tokens.Contains("L3")) fases.Add("Fase C");
                }
            }
            catch { }

            return fases.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => OrdemCondutorFiacao(x)).ToList();
        }

        /// <summary>
        /// Tries up to three sources for one phase's apparent load, always as an absolute value.
        /// The first is the ElectricalSystem property, then the built-in parameter, then a
        /// parameter found by its localized name. Any phase other than A, B or C returns at once
        /// with encontrou false.
        /// </summary>
        private void TentarLerCargaAparenteFaseElectricalSystemFiacao(ElectricalSystem sistema, string fase, out double carga, out bool encontrou)
        {
            carga = 0;
            encontrou = false;

            try
            {
                if (sistema == null) return;

                string f = SafeString(fase).ToUpperInvariant().Trim();

                // Returns on every path when the property read succeeds. The later sources are
                // reached only when this property access throws.
                try
                {
                    if (f == "A") { carga = Math.Abs(sistema.ApparentLoadPhaseA); encontrou = true; return; }
                    if (f == "B") { carga = Math.Abs(sistema.ApparentLoadPhaseB); encontrou = true; return; }
                    if (f == "C") { carga = Math.Abs(sistema.ApparentLoadPhaseC); encontrou = true; return; }
                    return;
                }
                catch { }

                try
                {
                    BuiltInParameter bip = BuiltInParameter.INVALID;
                    if (f == "A") bip = BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA;
                    if (f == "B") bip = BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB;
                    if (f == "C") bip = BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC;

                    if (bip != BuiltInParameter.INVALID)
                    {
                        Parameter p = sistema.get_Parameter(bip);
                        if (p != null)
                        {
                            // A parameter that is present counts as found even when its storage
                            // type is neither Double nor Integer. In that case carga stays 0.
                            encontrou = true;
                            if (p.StorageType == StorageType.Double) { carga = Math.Abs(p.AsDouble()); return; }
                            if (p.StorageType == StorageType.Integer) { carga = Math.Abs((double)p.AsInteger()); return; }
                        }
                    }
                }
                catch { }

                // Parameter names are compared after accent removal and upper-casing, so "Potência
                // aparente fase A" matches the second entry.
                string[] nomes = new[]
                {
                    "CARGA APARENTE FASE " + f,
                    "POTENCIA APARENTE FASE " + f,
                    "POTENCIA APARENTE DA FASE " + f,
                    "APPARENT LOAD PHASE " + f,
                    "APPARENT POWER PHASE " + f
                };

                foreach (Parameter p in sistema.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;

                        string nome = RemoverAcentosFiacaoParametro(SafeString(p.Definition.Name)).ToUpperInvariant().Trim();
                        if (!nomes.Contains(nome, StringComparer.OrdinalIgnoreCase)) continue;

                        // The first parameter with a matching name ends the search, whether or not
                        // a value can be parsed from it.
                        encontrou = true;
                        if (p.StorageType == StorageType.Double) { carga = Math.Abs(p.AsDouble()); return; }
                        if (p.StorageType == StorageType.Integer) { carga = Math.Abs((double)p.AsInteger()); return; }

                        string txt = SafeString(p.AsValueString());
                        if (string.IsNullOrWhiteSpace(txt)) txt = SafeString(p.AsString());

                        // Reads a number written with dot thousands and comma decimals. "1.234,5
                        // VA" becomes "1234.5 VA" and then 1234.5. Text without digits leaves
                        // carga at 0.
                        Match m = Regex.Match(txt.Replace(".", "").Replace(",", "."), @"[-+]?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);
                        double v;
                        if (m.Success && double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                        {
                            carga = Math.Abs(v);
                            return;
                        }

                        return;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads only the body section of a schedule. Both GetTableData and GetSectionData are
        /// called by reflection, so a missing method yields null and the schedule is quietly
        /// skipped.
        /// </summary>
        private void LerFasesDeTabelaQdcFiacao(
            Element tabela,
            Dictionary<string, List<string>> mapa,
            long painelElementId,
            string painelNome)
        {
            try
            {
                if (tabela == null || mapa == null) return;

                object tableData = InvocarFiacao(tabela, "GetTableData");
                if (tableData == null) return;

                try
                {
                    object sectionDataObj = InvocarFiacao(tableData, "GetSectionData", SectionType.Body);
                    if (sectionDataObj != null)
                    {
                        LerFasesDeSecaoTabelaQdcFiacao(tabela, sectionDataObj, SectionType.Body, mapa, painelElementId, painelNome);
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Reads one schedule section in two passes. The first pass scans up to 31 header rows to
        /// find the circuit column and any phase columns. The second pass reads every row and
        /// records the phases whose cells look active.
        /// </summary>
        private void LerFasesDeSecaoTabelaQdcFiacao(
            Element tabela,
            object sectionData,
            SectionType sectionType,
            Dictionary<string, List<string>> mapa,
            long painelElementId,
            string painelNome)
        {
            try
            {
                if (sectionData == null || mapa == null) return;

                int firstRow = GetIntPropFiacao(sectionData, "FirstRowNumber", 0);
                // When the section has no LastRowNumber, the last row falls back to NumberOfRows -
                // 1. With neither property, lastRow is -1 and the section is rejected below.
                int lastRow = GetIntPropFiacao(sectionData, "LastRowNumber", GetIntPropFiacao(sectionData, "NumberOfRows", 0) - 1);
                int firstCol = GetIntPropFiacao(sectionData, "FirstColumnNumber", 0);
                int lastCol = GetIntPropFiacao(sectionData, "LastColumnNumber", GetIntPropFiacao(sectionData, "NumberOfColumns", 0) - 1);

                if (lastRow < firstRow || lastCol < firstCol) return;

                int colCircuito = -1;
                int colFaseA = -1;
                int colFaseB = -1;
                int colFaseC = -1;

                // The header scan stops at row firstRow + 30 or at the last row, whichever comes
                // first.
                int limiteHeader = Math.Min(lastRow, firstRow + 30);
                for (int r = firstRow; r <= limiteHeader; r++)
                {
                    for (int c = firstCol; c <= lastCol; c++)
                    {
                        string txt = TextoCelulaTabelaQdcFiacao(tabela, sectionData, sectionType, r, c);
                        string n = RemoverAcentosFiacaoParametro(txt).ToUpperInvariant().Trim();

                        // For each column type only the first matching column is kept, scanning
                        // left to right within a row.
                        if (colCircuito < 0 && EhCabecalhoCircuitoQdcFiacao(n)) colCircuito = c;
                        if (colFaseA < 0 && EhCabecalhoFaseQdcFiacao(n, "A")) colFaseA = c;
                        if (colFaseB < 0 && EhCabecalhoFaseQdcFiacao(n, "B")) colFaseB = c;
                        if (colFaseC < 0 && EhCabecalhoFaseQdcFiacao(n, "C")) colFaseC = c;
                    }

                    // Stops once the circuit column and at least one phase column are known.
                    // Columns not yet found stay at -1 and are ignored.
                    if (colCircuito >= 0 && (colFaseA >= 0 || colFaseB >= 0 || colFaseC >= 0)) break;
                }

                if (colCircuito < 0 || (colFaseA < 0 && colFaseB < 0 && colFaseC < 0)) return;

                // Header rows are read again here. They are dropped either because their circuit
                // cell has no digits, or by the header check below.
                for (int row = firstRow; row <= lastRow; row++)
                {
                    string circuitoTxt = TextoCelulaTabelaQdcFiacao(tabela, sectionData, sectionType, row, colCircuito);
                    string circuito = NormalizarCircuitoQdcFiacao(circuitoTxt);

                    if (string.IsNullOrWhiteSpace(circuito)) continue;
                    // Rejects rows whose circuit cell reads like a header, for example "Circuito
                    // 1". Such a cell still contains a digit and would otherwise pass
                    // normalization.
                    if (EhCabecalhoCircuitoQdcFiacao(RemoverAcentosFiacaoParametro(circuitoTxt).ToUpperInvariant())) continue;

                    List<string> fases = new List<string>();

                    if (colFaseA >= 0 && CelulaQdcIndicaFaseAtivaFiacao(TextoCelulaTabelaQdcFiacao(tabela, sectionData, sectionType, row, colFaseA)))
                        fases.Add("Fase A");

                    if (colFaseB >= 0 && CelulaQdcIndicaFaseAtivaFiacao(TextoCelulaTabelaQdcFiacao(tabela, sectionData, sectionType, row, colFaseB)))
                        fases.Add("Fase B");

                    if (colFaseC >= 0 && CelulaQdcIndicaFaseAtivaFiacao(TextoCelulaTabelaQdcFiacao(tabela, sectionData, sectionType, row, colFaseC)))
                        fases.Add("Fase C");

                    if (fases.Count == 0) continue;

                    RegistrarFasesCircuitoQdcFiacao(mapa, circuito, fases, painelElementId, painelNome);

                    // Circuit "5A" is also registered as "5", so a lookup by number alone still
                    // finds its phases.
                    string circuitoSemLetras = System.Text.RegularExpressions.Regex.Replace(circuito, @"[A-Z]+$", "");
                    if (!string.IsNullOrWhiteSpace(circuitoSemLetras) && !string.Equals(circuitoSemLetras, circuito, StringComparison.OrdinalIgnoreCase))
                    {
                        RegistrarFasesCircuitoQdcFiacao(mapa, circuitoSemLetras, fases, painelElementId, painelNome);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Calls the first public method whose name matches, ignoring case, and whose parameter
        /// count equals the number of arguments. Parameter types are not compared, so with
        /// overloads of the same count the first one listed is used. Any failure, including a
        /// missing method or an exception from the call, returns null.
        /// </summary>
        internal static object InvocarFiacao(object alvo, string metodo, params object[] args)
        {
            try
            {
                if (alvo == null || string.IsNullOrWhiteSpace(metodo)) return null;

                MethodInfo m = alvo.GetType().GetMethods()
                    .FirstOrDefault(x => string.Equals(x.Name, metodo, StringComparison.OrdinalIgnoreCase)
                                      && x.GetParameters().Length == (args == null ? 0 : args.Length));

                if (m == null) return null;
                return m.Invoke(alvo, args ?? new object[0]);
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads a public property and converts it to int with the invariant culture. A missing
        /// property, a null value or a failed conversion returns the given fallback.
        /// </summary>
        internal static int GetIntPropFiacao(object alvo, string prop, int fallback)
        {
            try
            {
                if (alvo == null || string.IsNullOrWhiteSpace(prop)) return fallback;
                PropertyInfo pi = alvo.GetType().GetProperty(prop);
                if (pi == null) return fallback;
                object v = pi.GetValue(alvo, null);
                if (v == null) return fallback;
                return Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Tries the section's GetCellText(row, col) first, then the view's GetCellText(section,
        /// row, col). Blank results fall through, and if both are blank the result is "".
        /// </summary>
        private string TextoCelulaTabelaQdcFiacao(Element tabela, object sectionData, SectionType sectionType, int row, int col)
        {
            try
            {
                string s = SafeString(Convert.ToString(InvocarFiacao(sectionData, "GetCellText", row, col), CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }

            try
            {
                string s = SafeString(Convert.ToString(InvocarFiacao(tabela, "GetCellText", sectionType, row, col), CultureInfo.InvariantCulture));
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            catch { }

            return "";
        }

        private bool EhCabecalhoCircuitoQdcFiacao(string n)
        {
            n = RemoverAcentosFiacaoParametro(SafeString(n)).ToUpperInvariant().Trim();

            // Matches exactly "CIR" or "CKT", or any text containing "CIRCUIT". "Circuito", "Nº do
            // circuito" and "Circuit Number" all qualify.
            return n == "CIR" || n == "CKT" || n == "CIRCUITO" || n == "CIRCUIT"
                || n.Contains("NUMERO DO CIRCUITO") || n.Contains("CIRCUITO") || n.Contains("CIRCUIT");
        }

        /// <summary>
        /// Accepts "A", "FASE A" and "PHASE A", and the aliases L1/R, L2/S and L3/T for phases A, B
        /// and C. Matches must be exact after normalization, so a header like "Fase A (VA)" does
        /// not qualify.
        /// </summary>
        private bool EhCabecalhoFaseQdcFiacao(string n, string fase)
        {
            try
            {
                n = RemoverAcentosFiacaoParametro(SafeString(n)).ToUpperInvariant().Trim();
                fase = SafeString(fase).ToUpperInvariant().Trim();

                if (string.IsNullOrWhiteSpace(n) || string.IsNullOrWhiteSpace(fase)) return false;

                if (n == fase) return true;
                if (n == "FASE " + fase || n == "PHASE " + fase) return true;

                if (fase == "A" && (n == "L1" || n == "R")) return true;
                if (fase == "B" && (n == "L2" || n == "S")) return true;
                if (fase == "C" && (n == "L3" || n == "T")) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// A cell marks its phase as used unless it is blank, a dash, a bare unit ("VA", "W"), an
        /// error text, or header text. A number must also be non-zero. "0 VA" is false, "1.200 VA"
        /// parses as 1200 and is true, and a non-numeric mark such as "X" is true.
        /// </summary>
        private bool CelulaQdcIndicaFaseAtivaFiacao(string valor)
        {
            try
            {
                string txt = SafeString(valor).Trim();
                if (string.IsNullOrWhiteSpace(txt)) return false;

                string n = RemoverAcentosFiacaoParametro(txt).ToUpperInvariant().Trim();
                if (n == "-" || n == "--" || n == "VA" || n == "W") return false;
                if (n.Contains("ERRO") || n.Contains("FASE") || n.Contains("PHASE") || n == "A" || n == "B" || n == "C") return false;

                // Uses the same number reading as the load parameters: dots are dropped and commas
                // become decimal points.
                Match m = Regex.Match(n.Replace(".", "").Replace(",", "."), @"[-+]?\d+(?:\.\d+)?", RegexOptions.CultureInvariant);
                double v;
                if (m.Success && double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                    return Math.Abs(v) > 1e-9;

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reduces circuit text to comma-joined tokens of digits with at most one letter,
        /// upper-cased. "1/3/5" becomes "1,3,5", "12 a" becomes "12A", "1-3" becomes "1,3", and
        /// "CKT" becomes "". The same circuit therefore gets the same key whether it comes from a
        /// schedule or from a system.
        /// </summary>
        private string NormalizarCircuitoQdcFiacao(string circuito)
        {
            try
            {
                string txt = SafeString(circuito).Trim();
                if (string.IsNullOrWhiteSpace(txt)) return "";

                txt = txt.Replace(";", ",").Replace("/", ",").Replace("+", ",");
                txt = System.Text.RegularExpressions.Regex.Replace(txt, @"\s+", "");

                MatchCollection ms = Regex.Matches(txt, @"\d+[A-Za-z]?");
                if (ms.Count == 0) return "";

                return string.Join(",", ms.Cast<Match>().Select(m => m.Value.ToUpperInvariant()));
            }
            catch { return SafeString(circuito); }
        }

        /// <summary>
        /// Panel names are compared after accent removal, upper-casing and collapsing whitespace,
        /// so "Qd  Térreo" and "QD TERREO" give the same key.
        /// </summary>
        private string NormalizarPainelQdcFiacao(string painelNome)
        {
            try
            {
                string nome = RemoverAcentosFiacaoParametro(SafeString(painelNome)).ToUpperInvariant().Trim();
                return Regex.Replace(nome, @"\s+", " ");
            }
            catch { return SafeString(painelNome).Trim().ToUpperInvariant(); }
        }

        /// <summary>
        /// Prefers the element id when it is positive and otherwise uses the panel name. For
        /// example, id 123456 with circuit "1/3" gives "ID:123456|1,3". The result is empty when
        /// the circuit has no digits, or when there is no id and the name is blank.
        /// </summary>
        private string ChaveFasesQdcFiacao(long painelElementId, string painelNome, string circuito)
        {
            string circ = NormalizarCircuitoQdcFiacao(circuito);
            if (string.IsNullOrWhiteSpace(circ)) return string.Empty;

            if (painelElementId > 0)
                return "ID:" + painelElementId.ToString(CultureInfo.InvariantCulture) + "|" + circ;

            string painel = NormalizarPainelQdcFiacao(painelNome);
            if (string.IsNullOrWhiteSpace(painel)) return string.Empty;

            return "NM:" + painel + "|" + circ;
        }

        /// <summary>
        /// Merges phases into the map under both the id key and the name key, so a lookup can use
        /// either. Conductors that are not phases are discarded. An existing list receives only the
        /// phases it lacks and is then sorted again into A, B, C order.
        /// </summary>
        private void RegistrarFasesCircuitoQdcFiacao(
            Dictionary<string, List<string>> mapa,
            string circuito,
            List<string> fases,
            long painelElementId,
            string painelNome)
        {
            try
            {
                if (mapa == null || fases == null || fases.Count == 0) return;

                List<string> fasesNormalizadas = fases
                    .Select(NormalizarCondutorParametroFiacao)
                    .Where(EhFaseCondutorQdcFiacao)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(x => OrdemCondutorFiacao(x))
                    .ToList();

                if (fasesNormalizadas.Count == 0) return;

                List<string> chaves = new List<string>();
                // Passing an empty name and then -1 as the id forces one key of each kind. Either
                // key is left out when its source is missing.
                string chaveId = ChaveFasesQdcFiacao(painelElementId, string.Empty, circuito);
                string chaveNome = ChaveFasesQdcFiacao(-1, painelNome, circuito);

                if (!string.IsNullOrWhiteSpace(chaveId)) chaves.Add(chaveId);
                if (!string.IsNullOrWhiteSpace(chaveNome)) chaves.Add(chaveNome);

                foreach (string chave in chaves.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    List<string> atual;
                    if (!mapa.TryGetValue(chave, out atual) || atual == null)
                    {
                        // A fresh copy is stored, so that lists under different keys do not share
                        // one instance.
                        mapa[chave] = new List<string>(fasesNormalizadas);
                        continue;
                    }

                    foreach (string fase in fasesNormalizadas)
                    {
                        if (!atual.Contains(fase, StringComparer.OrdinalIgnoreCase)) atual.Add(fase);
                    }

                    mapa[chave] = atual
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(x => OrdemCondutorFiacao(x))
                        .ToList();
                }
            }
            catch { }
        }

        /// <summary>
        /// Only the canonical phase labels pass. Neutral, earth, switched return and parallel
        /// conductors are excluded from phase sets.
        /// </summary>
        private bool EhFaseCondutorQdcFiacao(string condutor)
        {
            string n = RemoverAcentosFiacaoParametro(SafeString(condutor)).ToUpperInvariant().Trim();
            return n == "FASE A" || n == "FASE B" || n == "FASE C" || n == "FASE";
        }

        /// <summary>
        /// Sort rank for conductor labels: phases A, B and C first, then a generic phase, neutral,
        /// earth, return and parallel, with everything else at 99. The checks use substrings, so
        /// "FASE A" must be tested before "FASE", which it also contains.
        /// </summary>
        private int OrdemCondutorFiacao(string condutor)
        {
            string n = RemoverAcentosFiacaoParametro(SafeString(condutor)).ToUpperInvariant();
            if (n.Contains("FASE A")) return 1;
            if (n.Contains("FASE B")) return 2;
            if (n.Contains("FASE C")) return 3;
            if (n.Contains("FASE")) return 4;
            if (n.Contains("NEUTRO")) return 5;
            if (n.Contains("TERRA")) return 6;
            if (n.Contains("RETORNO")) return 7;
            if (n.Contains("PARALELO")) return 8;
            return 99;
        }
    }
}
