/*
 * Fills header parameters of a panel diagram element with breaker, residual-current, cable and
 * surge-protector data, picks the header family type names from pole and neutral information, and
 * computes the total apparent power shown for a panel. Writers try lists of alternative parameter
 * names, and some also scan the element's parameters by normalized name, swallowing per-parameter
 * errors so one failing write doesn't stop the rest. Type-name helpers take pole count and neutral
 * presence from the panel's feeder circuit, distribution-system texts or the circuit list, in that
 * priority. The power total walks a fallback chain from the feeder circuit's native load down to a
 * recursive sum over downstream panels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Writes the residual-current sensitivity in mA two ways: through the named candidate
        /// lists, and then to every writable parameter whose normalized name looks residual. The
        /// whole body sits in a try, so a null element or any exception leaves the element partly
        /// written without signalling the caller.
        /// </summary>
        private static void SetHeadIdrResidualParameters(Element e, double residualMa)
        {
            try
            {
                if (e == null) return;

                // Zero decimals and an empty suffix; this text is what string parameters receive
                // here and in the scan below.
                string text = FormatNumber(residualMa, 0, "");
                string trial = text;

                SetFirstWritableParameter(e, text, "Corrente Residual (mA)", "Corrente residual (mA)", "Corrente Residual", "Corrente residual", "Corrente Diferencial Residual", "Corrente diferencial residual", "Corrente Diferencial Residual (mA)", "IΔn", "Idn", "I_dn", "I∆n", "Residual Current (mA)", "Residual current (mA)", "Residual Current", "Residual current", "Differential Current", "mA", "Sensibilidade", "Sensitivity");
                SetFirstWritableParameter(e, trial, "Corrente Residual (mA)", "Corrente residual (mA)", "Corrente Residual", "Corrente residual", "Corrente Diferencial Residual", "Corrente diferencial residual", "Corrente Diferencial Residual (mA)", "IΔn", "Idn", "I_dn", "I∆n", "Residual Current (mA)", "Residual current (mA)", "Residual Current", "Residual current", "Differential Current", "mA", "Sensibilidade", "Sensitivity");

                // The scan is independent of the named calls above, so a parameter matched both by
                // name and by keyword can be written more than once, and every matching parameter
                // is written, not just the first.
                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        // Read-only and definition-less parameters are skipped; the inner try
                        // keeps one failing Set from aborting the loop.
                        if (p == null || p.IsReadOnly || p.Definition == null) continue;
                        string norm = NormalizeScheduleHeader(p.Definition.Name);
                        if (string.IsNullOrWhiteSpace(norm)) continue;
                        // A name counts if it contains RESIDUAL, SENSIBILIDADE, SENSITIVITY,
                        // DIFERENCIAL or one of the IDN spellings, or equals MA exactly; MA uses
                        // equality, so a name that merely contains those two letters is not
                        // caught.
                        bool looksResidual = norm.Contains("RESIDUAL") || norm.Contains("SENSIBILIDADE") ||
                                             norm.Contains("SENSITIVITY") || norm.Contains("DIFERENCIAL") ||
                                             norm == "MA" || norm.Contains("IDN") || norm.Contains("I∆N") ||
                                             norm.Contains("IΔN");
                        if (!looksResidual) continue;

                        // Each storage type gets its own form: the formatted text, the value
                        // rounded to an int, or the raw mA number with no unit conversion.
                        // Parameters of any other storage type are left untouched.
                        if (p.StorageType == StorageType.String)
                            p.Set(text);
                        else if (p.StorageType == StorageType.Integer)
                            p.Set((int)Math.Round(residualMa));
                        else if (p.StorageType == StorageType.Double)
                            p.Set(residualMa);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the residual-current device's rated current with no suffix. The two-decimal text
        /// is tried only when the zero-decimal call returns false, so a reported success stops the
        /// method there.
        /// </summary>
        private static void SetHeadIdrCurrentParameters(Element e, double currentA)
        {
            string amp = FormatNumber(currentA, 0, "");
            string dec = FormatNumber(currentA, 2, "");
            if (SetFirstWritableParameter(e, amp,
                    "Corrente Nominal do IDR",
                    "Corrente nominal do IDR",
                    "Corrente Nominal IDR",
                    "Corrente nominal IDR",
                    "In_Corrente Nominal do IDR",
                    "In_Corrente Nominal",
                    "In",
                    "Current"))
                return;

            SetFirstWritableParameter(e, dec,
                "Corrente Nominal do IDR",
                "Corrente nominal do IDR",
                "Corrente Nominal IDR",
                "Corrente nominal IDR",
                "In_Corrente Nominal do IDR",
                "In_Corrente Nominal",
                "In",
                "Current");
        }

        /// <summary>
        /// Writes the breaker rated current as text with an " A" suffix. Unlike the residual-device
        /// variant, the zero-decimal and the two-decimal texts are both passed, over the same
        /// candidate names, whatever the first call returns.
        /// </summary>
        private static void SetHeadCurrentParameters(Element e, double currentA)
        {
            string amp = FormatNumber(currentA, 0, " A");
            string dec = FormatNumber(currentA, 2, " A");
            SetFirstWritableParameter(e, amp,
                "In_Corrente Nominal do Disjuntor",
                "In_Corrente Nominal ...",
                "In_Corrente Nominal",
                "Corrente Nominal",
                "Corrente nominal",
                "In", "In:", "In (A)",
                "Corrente do Disjuntor",
                "Corrente do disjuntor",
                "RI_DI_Current",
                "Current");
            SetFirstWritableParameter(e, dec,
                "In_Corrente Nominal do Disjuntor",
                "In_Corrente Nominal ...",
                "In_Corrente Nominal",
                "Corrente Nominal",
                "Corrente nominal",
                "In", "In:", "In (A)",
                "Corrente do Disjuntor",
                "Corrente do disjuntor",
                "RI_DI_Current",
                "Current");
        }

        private static void SetHeadCableParameters(Element e, string section)
        {
            // NormalizeCableText runs before the blank check, so a section that normalizes to
            // empty, or a null element, writes nothing. The boolean results of the two writes
            // below are ignored.
            string clean = NormalizeCableText(section);
            if (string.IsNullOrWhiteSpace(clean) || e == null) return;

            // Grava a seção na instância e também no tipo, quando houver.
            string[] nomes = new[]
            {
                "Seção do condutor de Entrada", "Seção do Condutor de Entrada", "Secao do condutor de Entrada",
                "Secao do Condutor de Entrada", "Seção do Condutor de...", "Seção do condutor de...",
                "Seção do Condutor", "Secao do Condutor", "Seção", "Secao", "Cabo", "Cable", "Size", "Wire Size"
            };

            // For a FamilyInstance the same names and value also go to its type, and a type
            // parameter change applies to every instance sharing that type.
            TentarGravarSecaoCabecalho(e, clean, nomes);
            if (e is FamilyInstance fi && fi.Symbol != null)
                TentarGravarSecaoCabecalho(fi.Symbol, clean, nomes);
        }

        /// <summary>
        /// Writes the cable section to every writable parameter on the target whose normalized name
        /// equals a normalized candidate, or pairs a section/size word with a conductor/cable word.
        /// Returns true when at least one Set call succeeded.
        /// </summary>
        private static bool TentarGravarSecaoCabecalho(Element alvo, string clean, string[] candidateNames)
        {
            if (alvo == null || string.IsNullOrWhiteSpace(clean)) return false;
            double num;
            // The text must parse as a number even though string parameters receive the text
            // itself; text that TryParseDoubleLoose rejects writes nothing and returns false.
            if (!TryParseDoubleLoose(clean, out num)) return false;
            bool gravou = false;
            foreach (Parameter p in alvo.Parameters)
            {
                try
                {
                    if (p == null || p.IsReadOnly || p.Definition == null) continue;
                    string name = NormalizeScheduleHeader(p.Definition.Name);

                    bool exatoOuAlias = false;
                    if (candidateNames != null)
                    {
                        foreach (string nome in candidateNames)
                        {
                            if (string.IsNullOrWhiteSpace(nome)) continue;
                            // Both sides pass through NormalizeScheduleHeader, so candidate
                            // spellings that differ only in what that normalization removes match
                            // the same parameter.
                            if (name == NormalizeScheduleHeader(nome))
                            {
                                exatoOuAlias = true;
                                break;
                            }
                        }
                    }

                    // Both halves are required: a name with SECTION but no conductor/cable word,
                    // or CABLE but no section/size word, is skipped unless it matched a candidate
                    // above.
                    bool secoCondutor = (name.Contains("SECAO") || name.Contains("SECTION") ||
                                         name.Contains("SIZE"))
                                        && (name.Contains("CONDUTOR") || name.Contains("CONDUCTOR") ||
                                            name.Contains("CABO") || name.Contains("CABLE"));

                    if (!exatoOuAlias && !secoCondutor)
                        continue;

                    if (p.StorageType == StorageType.Double)
                    {
                        if (p.Set(num)) gravou = true;
                        continue;
                    }
                    if (p.StorageType == StorageType.Integer)
                    {
                        // Integer parameters get the number rounded half away from zero, so a
                        // section of 2.5 is stored as 3 while a double parameter keeps 2.5.
                        if (p.Set((int)Math.Round(num, MidpointRounding.AwayFromZero))) gravou = true;
                        continue;
                    }
                    // String parameters receive the normalized text rather than the parsed number,
                    // so whatever formatting NormalizeCableText kept is preserved.
                    if (p.StorageType == StorageType.String && p.Set(clean)) gravou = true;
                }
                catch { }
            }

            return gravou;
        }

        /// <summary>
        /// Writes surge-protector fields: type, maximum operating voltage, nominal discharge
        /// current and maximum discharge current. When not configured every field receives empty
        /// text; values at or below 0.0001 also become empty, so zero or negative inputs are never
        /// written as numbers.
        /// </summary>
        private static void SetHeadDpsParameters(Element e, bool configurado, string tipo, double ucV, double inKa, double imaxKa)
        {
            string nominal = configurado ? SafeText(tipo) : string.Empty;
            string troca = configurado && ucV > 0.0001 ? FormatNumber(ucV, 0, "") : string.Empty;
            // Both current fields carry a " kA" suffix with zero decimals; the voltage field has
            // no suffix.
            string corrNom = configurado && inKa > 0.0001 ? FormatNumber(inKa, 0, " kA") : string.Empty;
            string corrDescarga = configurado && imaxKa > 0.0001 ? FormatNumber(imaxKa, 0, " kA") : string.Empty;
            SetFirstWritableParameter(e, nominal, "DPS Tipo", "Tipo DPS", "Tipo do DPS", "DPS_Tipo", "Type");
            SetFirstWritableParameter(e, troca, "DPS Uc", "DPS_Uc", "DPS_Tensão Máxima de Operação", "DPS_Tensão Máxima ...", "DPS_Tensão Máxima", "DPS_Tensao Maxima de Operacao", "DPS_Tensao Maxima", "Tensão Máxima de Operação", "Tensão Máxima", "Tensao Maxima de Operacao", "Tensao Maxima", "DPS_Voltage", "Voltage");
            SetFirstWritableParameter(e, corrNom, "DPS In", "DPS_In", "Corrente nominal de descarga", "Corrente Nominal de Descarga", "Nominal Discharge Current");
            SetFirstWritableParameter(e, corrDescarga, "DPS Imax", "DPS_Imax", "DPS_Corrente de descarga Máxima", "DPS_Corrente de desc...", "DPS_Corrente de descarga Maxima", "DPS_Corrente de desc", "DPS_Corrente", "Corrente de descarga Máxima", "Corrente de descarga Maxima", "Corrente de descarga", "Corrente de desc", "DPS_Current", "Current kA", "Short Circuit");
        }

        /// <summary>
        /// v47 — grava a topologia do DPS no cabeçalho.
        /// O esquema "1+1" fica em "FNT" e "2+1" fica em "2FNT".
        /// Mantém a gravação do texto em parâmetros de ligação e
        /// também preenche parâmetros Sim/Não separadamente.
        /// </summary>
        private static void SetHeadDpsTopologyParameters(Element e, HeadSizingData data)
        {
            // Returning here writes nothing, so no Yes/No flag is touched when either argument is
            // null.
            if (e == null || data == null) return;

            // A null scheme becomes empty so the regex and comparisons below run safely; with
            // empty text no pattern matches and every Yes/No call below is passed false.
            string scheme = (data.DpsEsquemaLigacaoEfetivo ?? string.Empty).Trim();
            int poles = data.DpsPolosEfetivos;

            if (!string.IsNullOrWhiteSpace(scheme))
            {
                SetFirstWritableParameter(e, scheme,
                    "DPS Ligação", "DPS Ligacao", "Ligação DPS", "Ligacao DPS",
                    "Esquema de Ligação", "Esquema de Ligacao", "Esquema Ligação", "Esquema Ligacao",
                    "Ligação", "Ligacao", "DPS_Esquema_Ligacao", "Connection Scheme", "Connection");
            }

            // Poles are written only when positive, as invariant-culture digits.
            if (poles > 0)
            {
                SetFirstWritableParameter(e, poles.ToString(CultureInfo.InvariantCulture),
                    "DPS Polos", "DPS Pólos", "Polos DPS", "Pólos DPS",
                    "Polos", "Pólos", "DPS_Polos", "DPS_Poles", "Poles");
            }

            int schemePhases = 0;
            int schemeNeutral = 0;
            // Accepts "N+M" with optional spaces around the numbers and the plus; "2+1" gives 2
            // phases and 1 neutral. Any other text leaves both counts at zero.
            var schemeMatch = Regex.Match(scheme, @"^\s*(\d+)\s*\+\s*(\d+)\s*$");
            if (schemeMatch.Success)
            {
                int.TryParse(schemeMatch.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out schemePhases);
                int.TryParse(schemeMatch.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out schemeNeutral);
            }

            bool schemeHasNeutral = schemeNeutral > 0;
            // These exact comparisons use the trimmed text as is, so "2 + 1" still yields 2 phases
            // and 1 neutral from the regex but sets none of these flags and none of the
            // exact-scheme fields in the loop below.
            bool is1P1N = string.Equals(scheme, "1+1", StringComparison.OrdinalIgnoreCase);
            bool is2P0N = string.Equals(scheme, "2+0", StringComparison.OrdinalIgnoreCase);
            bool is2P1N = string.Equals(scheme, "2+1", StringComparison.OrdinalIgnoreCase);
            bool is3P0N = string.Equals(scheme, "3+0", StringComparison.OrdinalIgnoreCase);
            bool is3P1N = string.Equals(scheme, "3+1", StringComparison.OrdinalIgnoreCase);

            // Parâmetros do template BELRAVEL: FNT/2FT/2FNT/3FT/3FNT; 1+0 não entra.
            SetFirstWritableYesNoParameterInstanceOrType(e, is1P1N, "FNT");
            // For "2+1" only the 2FNT call is passed true and the other template flags false;
            // "1+0" and "4+0" pass false to all five.
            SetFirstWritableYesNoParameterInstanceOrType(e, is2P0N, "2FT");
            SetFirstWritableYesNoParameterInstanceOrType(e, is2P1N, "2FNT");
            SetFirstWritableYesNoParameterInstanceOrType(e, is3P0N, "3FT");
            SetFirstWritableYesNoParameterInstanceOrType(e, is3P1N, "3FNT");

            // Compatibilidade com versões antigas do template.
            SetFirstWritableYesNoParameterInstanceOrType(e,
                schemePhases == 1,
                "1P");
            // The legacy pole flags follow the regex phase count, not the exact string, so "1+0"
            // and "1+1" both set 1P and a four-phase count sets none of the three.
            SetFirstWritableYesNoParameterInstanceOrType(e,
                schemePhases == 2,
                "2P");
            SetFirstWritableYesNoParameterInstanceOrType(e,
                schemePhases == 3,
                "3P");
            // Phase-phase is true only with two or more phases and no neutral, as in "2+0", "3+0"
            // or "4+0"; phase-neutral is true whenever the neutral count is positive, as in "1+1",
            // "2+1" or "3+1". An unparsed scheme passes false to both.
            SetFirstWritableYesNoParameterInstanceOrType(e, !schemeHasNeutral && schemePhases >= 2, "Fase e Fase", "Fase-Fase", "Fase Fase", "Phase-Phase", "Phase Phase");
            SetFirstWritableYesNoParameterInstanceOrType(e, schemeHasNeutral, "Fase e Neutro", "Fase-Neutro", "Fase Neutro", "Phase-Neutral", "Phase Neutral");

            // Compatibilidade: grava também campos específicos em Sim/Não.
            // Sempre escreve todos os esquemas suportados: apenas o exato recebe Sim.
            string[] allSchemes = { "1+0", "1+1", "2+0", "2+1", "3+0", "3+1", "4+0" };
            // Each scheme is tried under five name forms, bare or prefixed by "DPS ", "Ligação ",
            // "Ligacao " or "Esquema "; a scheme outside the list, such as "1+2", makes all seven
            // calls pass false.
            foreach (string currentScheme in allSchemes)
            {
                bool exact = string.Equals(scheme, currentScheme, StringComparison.OrdinalIgnoreCase);
                SetFirstWritableYesNoParameterInstanceOrType(e, exact,
                    currentScheme,
                    "DPS " + currentScheme,
                    "Ligação " + currentScheme,
                    "Ligacao " + currentScheme,
                    "Esquema " + currentScheme);
            }
        }

        /// <summary>
        /// Picks the entry header type name from pole count and neutral presence. Meter-entrance
        /// panels take them from the best-scored feeder circuit in the list, else from the panel's
        /// own distribution text; other panels take the largest pole count among the feeding
        /// circuit's pole parameter, its distribution text and the panel's text, with the first
        /// non-null neutral answer winning. Remaining gaps fall back to the circuit list.
        /// </summary>
        private static string GetHeadEntryTypeName(Document doc, Element panel, List<CircuitData> circuits)
        {
            int poles = 0;
            bool? hasNeutral = null;

            // v67V67-L4: se o painel é de entrada com medição, o alimentador MED
            // prevalece sobre o cadastro local do painel. Nos demais painéis,
            // o circuito alimentador vem primeiro e os parâmetros do painel
            // servem de reforço/fallback.
            if (IsMeterEntrancePanel(panel))
            {
                CircuitData alimentadorMed = EncontrarAlimentadorMedParaTipoCabecalho(doc, circuits);
                if (alimentadorMed != null)
                {
                    // The text is the first non-empty of the circuit's stored distribution system,
                    // its electrical system's distribution text, or its phases string.
                    BelravelV67InterpretarSistemaDistribuicao(
                        FirstNonEmpty(alimentadorMed.DistributionSystem,
                                      alimentadorMed.System != null ? GetElectricalSystemDistributionText(alimentadorMed.System) : null,
                                      alimentadorMed.Phases),
                        out poles,
                        out hasNeutral);

                    // When the text yields no poles, the phases string and circuit number give the
                    // count instead; the neutral answer from the text is kept.
                    if (poles <= 0)
                        poles = GetPoleCountFromPhases(alimentadorMed.Phases, alimentadorMed.CircuitNumber);
                }

                // This second interpretation resets hasNeutral before parsing, so a neutral answer
                // found on the feeder is replaced whenever the feeder's pole count stayed at zero.
                if (poles <= 0)
                {
                    BelravelV67InterpretarSistemaDistribuicao(
                        FirstNonEmpty(
                            GetStringParameter(panel, "Sistema de distribuição"),
                            GetStringParameter(panel, "Sistema de distribuicao"),
                            GetStringParameter(panel, "Distribution System"),
                            GetStringParameter(panel, "Alimentação"),
                            GetStringParameter(panel, "Alimentacao")),
                        out poles,
                        out hasNeutral);
                }
            }
            else
            {
                try
                {
                    // The feeding circuit is read first: its number-of-poles parameter, then its
                    // distribution text, then the panel's own texts.
                    Autodesk.Revit.DB.Electrical.ElectricalSystem sistemaAlimentador = EncontrarCircuitoAlimentadorDoPainel(doc, panel);
                    if (sistemaAlimentador != null)
                    {
                        try
                        {
                            Autodesk.Revit.DB.Parameter p = sistemaAlimentador.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
                            if (p != null && p.StorageType == StorageType.Integer)
                            {
                                int polosPainel = p.AsInteger();
                                // Poles only grow in this branch: each source can raise the count
                                // but never lower it, so a 3-pole text outweighs a 2-pole
                                // parameter.
                                if (polosPainel > poles) poles = polosPainel;
                            }
                        }
                        catch { }

                        int polosAlimentador;
                        bool? temNeutroAlimentador;
                        BelravelV67InterpretarSistemaDistribuicao(GetElectricalSystemDistributionText(sistemaAlimentador), out polosAlimentador, out temNeutroAlimentador);
                        if (polosAlimentador > poles) poles = polosAlimentador;
                        // Neutral is first-answer-wins, so the feeding circuit's text takes
                        // precedence over the panel's.
                        if (hasNeutral == null && temNeutroAlimentador != null) hasNeutral = temNeutroAlimentador;
                    }

                    // Parâmetros locais do QDC apenas como fallback/reforço quando
                    // o circuito elétrico não informa polaridade utilizável.
                    string distribuicaoPainel = FirstNonEmpty(
                        GetStringParameter(panel, "Sistema de distribuição"),
                        GetStringParameter(panel, "Sistema de distribuicao"),
                        GetStringParameter(panel, "Distribution System"),
                        GetStringParameter(panel, "Alimentação"),
                        GetStringParameter(panel, "Alimentacao"));

                    int polosPainelTexto;
                    bool? temNeutroPainel;
                    BelravelV67InterpretarSistemaDistribuicao(distribuicaoPainel, out polosPainelTexto, out temNeutroPainel);
                    if (polosPainelTexto > poles) poles = polosPainelTexto;
                    if (hasNeutral == null && temNeutroPainel != null) hasNeutral = temNeutroPainel;
                }
                catch { }
            }

            // With no source giving poles, the highest count across the circuits is used, which is
            // at least 1.
            if (poles <= 0)
                poles = GetHeadPoleCount(circuits);

            // With no neutral answer from any text, GetHeadHasNeutral decides, and it returns
            // true.
            bool neutral = hasNeutral != null ? hasNeutral.Value : GetHeadHasNeutral(circuits);

            // One pole yields "1. FNT" whatever the neutral answer; two map to 2FNT or 2FT and
            // three or more to 3FNT or 3FT. Example: a 3-pole feeder text with no neutral token
            // gives neutral true and "5. 3FNT".
            if (poles <= 1)
                return neutral ? "1. FNT" : "1. FNT";
            if (poles == 2)
                return neutral ? "3. 2FNT" : "2. 2FT";
            return neutral ? "5. 3FNT" : "4. 3FT";
        }

        /// <summary>
        /// Scores each circuit: 300 if a downstream panel is found, 100 for a distribution system,
        /// 40 for phases, 80 if the normalized description contains QDC, QUADRO or ALIMENT. Ties
        /// keep the earlier circuit, and because the start score is int.MinValue the first non-null
        /// circuit is returned even at score 0. Example: downstream panel plus phases (340) beats
        /// distribution system plus matching description (180).
        /// </summary>
        private static CircuitData EncontrarAlimentadorMedParaTipoCabecalho(Document doc, List<CircuitData> circuits)
        {
            try
            {
                if (circuits == null) return null;
                CircuitData melhor = null;
                int melhorScore = int.MinValue;

                foreach (CircuitData c in circuits)
                {
                    if (c == null) continue;
                    int score = 0;

                    // A failing downstream lookup only loses those 300 points; scoring continues.
                    try { if (FindDownstreamPanelFromCircuitData(doc, c) != null) score += 300; } catch { }
                    if (!string.IsNullOrWhiteSpace(c.DistributionSystem)) score += 100;
                    if (!string.IsNullOrWhiteSpace(c.Phases)) score += 40;

                    string desc = Normalize(SafeText(c.Description));
                    if (desc.Contains("QDC") || desc.Contains("QUADRO") || desc.Contains("ALIMENT"))
                        score += 80;

                    if (score > melhorScore)
                    {
                        melhor = c;
                        melhorScore = score;
                    }
                }

                return melhor;
            }
            catch { return null; }
        }

        /// <summary>
        /// Tries the named text parameters in order, then a property named DistributionSystem read
        /// by reflection and turned into text with ToString; empty string when neither yields text
        /// or on any error.
        /// </summary>
        private static string GetElectricalSystemDistributionText(ElectricalSystem system)
        {
            try
            {
                if (system == null) return string.Empty;
                string txt = FirstNonEmpty(
                    GetStringParameter(system, "Sistema de distribuição"),
                    GetStringParameter(system, "Sistema de distribuicao"),
                    GetStringParameter(system, "Distribution System"),
                    GetStringParameter(system, "System Type"));
                if (!string.IsNullOrWhiteSpace(txt)) return txt;

                try
                {
                    // A runtime type without this property gives null here and falls through to
                    // the empty result.
                    var pi = system.GetType().GetProperty("DistributionSystem");
                    var val = pi != null ? pi.GetValue(system, null) : null;
                    if (val != null) return SafeText(val.ToString());
                }
                catch { }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Turns free distribution-system text into a pole count, 0 when unknown, and a neutral
        /// flag, null when unknown. The tokens below are compared against the Normalize output of
        /// the text.
        /// </summary>
        private static void BelravelV67InterpretarSistemaDistribuicao(string texto, out int poles, out bool? hasNeutral)
        {
            poles = 0;
            hasNeutral = null;
            try
            {
                string t = Normalize(SafeText(texto));
                if (string.IsNullOrWhiteSpace(t)) return;

                // Three-phase tokens are tested first, so text containing both a 3F and a 2F token
                // counts as 3 poles; the digit tokens are matched as plain substrings.
                if (t.Contains("3F") || t.Contains("TRIF") || t.Contains("THREEPHASE") || t.Contains("3PH") || t.Contains("380220") || t.Contains("2201273"))
                    poles = 3;
                else if (t.Contains("2F") || t.Contains("BIF") || t.Contains("TWOPHASE") || t.Contains("2PH") || t.Contains("220127") || t.Contains("127220"))
                    poles = 2;
                else if (t.Contains("1F") || t.Contains("MONOF") || t.Contains("SINGLEPHASE") || t.Contains("1PH"))
                    poles = 1;

                // The no-neutral test runs first because SEMNEUTRO also contains NEUTRO; 3FT and
                // 2FT likewise win over neutral tokens, while "3FNT" does not contain "3FT" and
                // reaches the neutral branch.
                if (t.Contains("SEMNEUTRO") || t.Contains("WITHOUTNEUTRAL") || t.Contains("3FT") || t.Contains("2FT"))
                    hasNeutral = false;
                else if (t.Contains("NEUTRO") || t.Contains("NEUTRAL") || t.Contains("FNT") || t.Contains("3FN") || t.Contains("2FN") || t.Contains("1FN") || t.Contains("4FIOS") || t.Contains("3P4W") || t.Contains("2P3W"))
                    hasNeutral = true;
            }
            catch
            {
                // Any failure reports the unknown state instead of a partial result.
                poles = 0;
                hasNeutral = null;
            }
        }

        /// <summary>
        /// Uses only the circuit list; since GetHeadHasNeutral returns true, two poles give "3.
        /// 2FNT" and three or more give "5. 3FNT" here.
        /// </summary>
        private static string GetHeadQdcTypeName(List<CircuitData> circuits)
        {
            int poles = GetHeadPoleCount(circuits);
            bool neutral = GetHeadHasNeutral(circuits);

            if (poles <= 1)
                return "1. FNT";
            if (poles == 2)
                return neutral ? "3. 2FNT" : "2. 2FT";
            return neutral ? "5. 3FNT" : "4. 3FT";
        }

        private static string GetHeadIdrTypeName(List<CircuitData> circuits)
        {
            // Three or more poles select the four-pole type; anything else, including the minimum
            // count of 1, selects bipolar.
            return GetHeadPoleCount(circuits) >= 3 ? "1. IDR Tetrapolar" : "2. IDR Bipolar";
        }

        /// <summary>
        /// Catalog poles decide first: 4 or more is four-pole, 1 to 2 is bipolar. A catalog count
        /// of 3, zero or negative falls to the required poles, and below 3 there, or with no data,
        /// to the circuit-based choice. Example: catalog 0 with required 3 gives four-pole; catalog
        /// 3 with required 2 lets the circuits decide.
        /// </summary>
        private static string GetHeadIdrPrincipalTypeName(IdrPrincipalPainelData idrPrincipal, List<CircuitData> circuits)
        {
            if (idrPrincipal != null)
            {
                if (idrPrincipal.PolosCatalogo >= 4)
                    return "1. IDR Tetrapolar";
                if (idrPrincipal.PolosCatalogo > 0 && idrPrincipal.PolosCatalogo <= 2)
                    return "2. IDR Bipolar";

                // Fallback defensivo caso algum tipo não exponha o número de polos.
                if (idrPrincipal.PolosRequeridos >= 3)
                    return "1. IDR Tetrapolar";
            }
            return GetHeadIdrTypeName(circuits);
        }

        /// <summary>
        /// Starts at 1, so an empty list yields 1; otherwise it is the largest count
        /// GetPoleCountFromPhases returns for any circuit.
        /// </summary>
        private static int GetHeadPoleCount(List<CircuitData> circuits)
        {
            int poles = 1;
            foreach (CircuitData c in circuits)
            {
                int p = GetPoleCountFromPhases(c.Phases, c.CircuitNumber);
                if (p > poles) poles = p;
            }
            return poles;
        }

        /// <summary>
        /// Ignores the list and returns true on every call, so every caller falling back here
        /// chooses a neutral variant.
        /// </summary>
        private static bool GetHeadHasNeutral(List<CircuitData> circuits)
        {
            // Trifásico com tensão tipicamente 380/220 V usa terminologia de neutro.
            // Bifásico típico também é 220/127 V; mantém o mesmo padrão.
            return true;
        }

        /// <summary>
        /// Keeps the largest breaker value TryParseDoubleLoose accepts; negative or unparsable
        /// values leave the maximum at zero. Example: breakers parsing to 32 and 63 give 63.
        /// </summary>
        private static double GetHeadNominalCurrent(List<CircuitData> circuits)
        {
            double maxIn = 0.0;
            foreach (CircuitData c in circuits)
            {
                double value;
                if (TryParseDoubleLoose(c.Breaker, out value))
                    maxIn = Math.Max(maxIn, value);
            }
            // When no breaker parses to a positive value, the current falls back to 70 A.
            if (maxIn <= 0.0) maxIn = 70.0;
            return maxIn;
        }

        /// <summary>
        /// Takes the first non-blank cable text in list order, not the largest section; "#"
        /// characters are removed, so "#10" gives "10". With no cable text the section is "16".
        /// </summary>
        private static string GetHeadCableSection(List<CircuitData> circuits)
        {
            string section = circuits.Select(c => c.Cable).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            if (string.IsNullOrWhiteSpace(section)) return "16";
            return section.Replace("#", "").Trim();
        }

        /// <summary>
        /// Returns the first positive total from a fixed chain: feeding circuit apparent load, the
        /// sum per the project load calculation method, the panel schedule total (only under
        /// SumApparentLoad), the recursive sum including downstream panels, and finally
        /// SumTotalVARobust. The 0.0001 thresholds treat tiny values as missing.
        /// </summary>
        private static double GetPanelDisplayTotalVa(Document doc, Element panel, List<CircuitData> circuits)
        {
            // v67V67-L4: prioriza a potência aparente do circuito que
            // alimenta o painel.
            double upstreamIdrVa = GetNativeCircuitApparentPowerVa(
                EncontrarCircuitoAlimentadorDoPainel(doc, panel));
            if (upstreamIdrVa > 0.0001)
                return upstreamIdrVa;

            // v67V67: em seguida, a soma dos circuitos conforme o método de
            // cálculo de carga configurado no Revit. Se vier zerada, seguem
            // os demais fallbacks.
            double visualTotalInternal = SumTotalVaConformeMetodoRevit(doc, circuits);
            if (visualTotalInternal > 0.0001)
                return visualTotalInternal;

            // Defaults to SumApparentLoad when settings are unavailable or reading them fails, so
            // the schedule total is still consulted then.
            Autodesk.Revit.DB.Electrical.CircuitLoadCalculationMethod loadMethod =
                Autodesk.Revit.DB.Electrical.CircuitLoadCalculationMethod.SumApparentLoad;
            try
            {
                Autodesk.Revit.DB.Electrical.ElectricalSetting settings =
                    doc != null ? Autodesk.Revit.DB.Electrical.ElectricalSetting.GetElectricalSettings(doc) : null;
                if (settings != null) loadMethod = settings.CircuitLoadCalculationMethod;
            }
            catch { }
            if (loadMethod == Autodesk.Revit.DB.Electrical.CircuitLoadCalculationMethod.SumApparentLoad)
            {
                double nativeSchedule = ReadNativeTotalPowerFromPanelSchedule(doc, panel);
                if (nativeSchedule > 0.0001)
                    return nativeSchedule;
            }

            // A fresh visited set per call keeps cycles between panels from recursing forever.
            double liveDownstream = SumTotalVaIncludingDownstreamPanels(doc, circuits, new HashSet<long>());
            if (liveDownstream > 0d)
                return liveDownstream;

            return SumTotalVARobust(circuits);
        }

        /// <summary>
        /// Returns 0 for a null or empty list. Under SumApparentLoad each circuit's VA, from the
        /// native load or else the parsed Power text, is added as a scalar; under any other method
        /// active and reactive parts are summed separately and combined.
        /// </summary>
        private static double SumTotalVaConformeMetodoRevit(Document doc, List<CircuitData> circuits)
        {
            // v67V67: alinha o cálculo ao método nativo:
            // SumApparentLoad soma escalarmente as potências aparentes dos circuitos;
            // SumTrueLoadAndReactiveLoad soma separadamente as potências ativa e reativa.
            if (circuits == null || circuits.Count == 0) return 0d;
            Autodesk.Revit.DB.Electrical.CircuitLoadCalculationMethod loadMethod =
                Autodesk.Revit.DB.Electrical.CircuitLoadCalculationMethod.SumApparentLoad;
            try
            {
                Autodesk.Revit.DB.Electrical.ElectricalSetting settings =
                    doc != null ? Autodesk.Revit.DB.Electrical.ElectricalSetting.GetElectricalSettings(doc) : null;
                if (settings != null) loadMethod = settings.CircuitLoadCalculationMethod;
            }
            catch { }

            if (loadMethod == Autodesk.Revit.DB.Electrical.CircuitLoadCalculationMethod.SumApparentLoad)
            {
                double total = 0d;
                foreach (CircuitData c in circuits)
                {
                    if (c == null) continue;
                    double va = GetNativeCircuitApparentPowerVa(c.System);
                    if (va <= 0.0001) va = ParseCircuitPowerToVa(c.Power);
                    if (va > 0.0001) total += va;
                }
                return total;
            }

            // Soma P e Q de cada circuito (Q com o sinal do fator de potência)
            // e devolve a potência aparente resultante.
            double somaP = 0d, somaQ = 0d; bool temCircuito = false;
            foreach (CircuitData cx in circuits)
            {
                if (cx == null) continue;
                double vax = GetNativeCircuitApparentPowerVa(cx.System);
                if (vax <= 0.0001) vax = ParseCircuitPowerToVa(cx.Power);
                if (vax <= 0.0001) continue;
                // Without a true power value, P is estimated as VA times the power factor capped
                // at 1, or taken as the full VA when no factor is found, which makes Q zero.
                double pwx = GetNativeCircuitTruePowerW(cx.System);
                if (pwx <= 0.0001)
                {
                    double fpx = GetNativeCircuitPowerFactor(cx.System);
                    pwx = fpx > 0.0001 ? vax * Math.Min(1d, fpx) : vax;
                }
                // Clamping keeps P between 0 and VA so the square root never sees a negative; 1000
                // VA at 800 W gives Q of 600 var.
                pwx = Math.Min(vax, Math.Max(0d, pwx));
                double qx = Math.Sqrt(Math.Max(0d, vax * vax - pwx * pwx));
                // Q takes its sign from the power-factor state. Example: two 1000 VA circuits at
                // 800 W with the same sign give P 1600, Q 1200 and 2000 VA; with opposite signs Q
                // cancels and the result is 1600 VA.
                somaP += pwx; somaQ += GetNativeCircuitReactiveSign(cx.System) * qx; temCircuito = true;
            }
            if (!temCircuito) return 0d;
            return Math.Sqrt(somaP * somaP + somaQ * somaQ);
        }

        /// <summary>
        /// Reads the circuit's ApparentLoad property and converts it from internal units to VA; a
        /// failed conversion returns the raw internal value. A non-positive or unreadable property
        /// falls back to the apparent-load built-in parameter, converted the same way.
        /// </summary>
        private static double GetNativeCircuitApparentPowerVa(ElectricalSystem circuito)
        {
            if (circuito == null) return 0d;
            try
            {
                double apparentInternal = circuito.ApparentLoad; // VA em unidade interna do Revit
                if (apparentInternal > 0d)
                {
                    try { return UnitUtils.ConvertFromInternalUnits(apparentInternal, UnitTypeId.VoltAmperes); }
                    catch { return apparentInternal; }
                }
            }
            catch { }
            return ReadCircuitPowerParameter(circuito, BuiltInParameter.RBS_ELEC_APPARENT_LOAD, UnitTypeId.VoltAmperes);
        }

        private static double GetNativeCircuitTruePowerW(ElectricalSystem circuito)
        {
            return ReadCircuitPowerParameter(circuito, BuiltInParameter.RBS_ELEC_TRUE_LOAD, UnitTypeId.Watts);
        }

        /// <summary>
        /// Only a positive double counts, clamped to at most 1; 0 means unknown to callers, which
        /// then use VA as P.
        /// </summary>
        private static double GetNativeCircuitPowerFactor(ElectricalSystem circuito)
        {
            try
            {
                Parameter p = ((Element)circuito)?.get_Parameter(BuiltInParameter.RBS_ELEC_POWER_FACTOR);
                if (p != null && p.StorageType == StorageType.Double && p.HasValue)
                {
                    double fp = p.AsDouble();
                    if (fp > 0.0001) return Math.Max(0d, Math.Min(1d, fp));
                }
            }
            catch { }
            return 0d;
        }

        /// <summary>
        /// A state value of 0 gives -1 and any other value +1; a missing or non-integer parameter
        /// also gives +1.
        /// </summary>
        private static double GetNativeCircuitReactiveSign(ElectricalSystem circuito)
        {
            try
            {
                Parameter p = ((Element)circuito)?.get_Parameter(BuiltInParameter.RBS_ELEC_POWER_FACTOR_STATE);
                if (p != null && p.StorageType == StorageType.Integer && p.HasValue)
                    return p.AsInteger() == 0 ? -1d : 1d;
            }
            catch { }
            return 1d;
        }

        /// <summary>
        /// Returns 0 for a null element, a missing or non-double parameter, one without a value, or
        /// a non-positive value; a failed unit conversion returns the value unconverted.
        /// </summary>
        private static double ReadCircuitPowerParameter(Element elemento, BuiltInParameter parametro, ForgeTypeId unidade)
        {
            try
            {
                Parameter p = elemento?.get_Parameter(parametro);
                if (p == null || p.StorageType != StorageType.Double || !p.HasValue)
                    return 0d;

                double internalValue = p.AsDouble();
                if (internalValue <= 0d)
                    return 0d;

                try { return UnitUtils.ConvertFromInternalUnits(internalValue, unidade); }
                catch { return internalValue; }
            }
            catch { return 0d; }
        }

        /// <summary>
        /// Sums VA over the circuits, replacing a circuit's own load with the total of the panel it
        /// feeds when that total is positive. The visited set is shared through the recursion so
        /// each downstream panel is expanded once; a panel met again, or one whose total is zero,
        /// contributes the feeding circuit's own VA instead.
        /// </summary>
        private static double SumTotalVaIncludingDownstreamPanels(Document doc, List<CircuitData> circuits, HashSet<long> visitedPanelIds)
        {
            if (circuits == null || circuits.Count == 0) return 0.0;
            double total = 0.0;

            foreach (CircuitData circuit in circuits)
            {
                if (circuit == null) continue;

                // Own VA comes only from the Power text, not from the native circuit load.
                double circuitOwnVa = ParseCircuitPowerToVa(circuit.Power);
                Element downstream = FindDownstreamPanelFromCircuitData(doc, circuit);

                if (downstream != null)
                {
                    long downstreamId = BelravelIdInt(downstream.Id);
                    // A null set is replaced by a new one that is then passed down, so cycle
                    // protection still holds below this call.
                    if (visitedPanelIds == null) visitedPanelIds = new HashSet<long>();

                    if (!visitedPanelIds.Contains(downstreamId))
                    {
                        visitedPanelIds.Add(downstreamId);
                        List<CircuitData> downstreamCircuits = GetPanelCircuits(doc, downstream);

                        // v67AD-L3: a potência do quadro a jusante substitui
                        // a do circuito que o alimenta.
                        double downstreamLive = SumTotalVaIncludingDownstreamPanels(doc, downstreamCircuits, visitedPanelIds);
                        // When the downstream circuits sum to nothing, the panel schedule total is
                        // tried before falling back to the feeding circuit. Example: a 5000 VA
                        // circuit feeding a panel whose circuits sum to 6200 VA adds 6200, not
                        // 5000.
                        if (downstreamLive <= 0.0)
                            downstreamLive = ReadNativeTotalPowerFromPanelSchedule(doc, downstream);

                        if (downstreamLive > 0.0)
                        {
                            total += downstreamLive;
                            // Skipping the own-VA step avoids counting the same load twice, once
                            // as the feeder and once as the downstream panel.
                            continue;
                        }
                    }
                }

                if (circuitOwnVa > 0.0) total += circuitOwnVa;
            }

            return total;
        }
    }
}
