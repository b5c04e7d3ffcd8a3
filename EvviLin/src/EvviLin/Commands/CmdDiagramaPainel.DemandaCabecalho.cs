/*
 * Works out the incoming ("head") protection for a panel diagram: the demanded current, breaker,
 * cable section and surge-protector data, plus stored residual-current settings and whether the
 * panel is a meter entrance. BuildQdcHeadSizingData is the entry point. It calls
 * BuildQdcHeadSizingDiagnostic, which gathers every candidate current (schedule labels, demanded
 * power, upstream feeder breaker, installed power) and keeps the first positive one in a fixed
 * priority order. The schedule readers scan table cells for a label and take the first positive
 * number to its right. The voltage helpers turn the panel's supply text into the voltages that the
 * power-to-current estimates divide by. Stored records are tab-separated strings in Revit
 * extensible storage whose first field is a format marker.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Returns a default IdrPrincipalPainelData, never null, when the panel is null, the schema
        /// or field is not registered, the entity is absent, the record is malformed or any step
        /// throws. Because the catch is empty, fields assigned before an exception keep their
        /// values.
        /// </summary>
        private static IdrPrincipalPainelData LerIdrPrincipalDoPainel(Element painel)
        {
            // Created before the null check so that every exit, including the catch path, returns
            // an object rather than null.
            IdrPrincipalPainelData data = new IdrPrincipalPainelData();
            if (painel == null)
            {
                return data;
            }

            try
            {
                // Both the schema and its field must resolve before the entity can be read; a null
                // schema short-circuits the GetField call.
                Schema schema = Schema.Lookup(BELRAVEL_IDR_PRINCIPAL_SCHEMA_GUID);
                Field field = schema != null ? schema.GetField(BELRAVEL_IDR_PRINCIPAL_FIELD) : null;
                if (schema == null || field == null)
                {
                    return data;
                }

                Entity entity = painel.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return data;
                }

                // A missing stored string becomes empty, which splits into one part and is then
                // rejected by the length check. At least four fields are needed because indices 1
                // to 3 are read without further bounds checks.
                string[] parts = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                if (parts.Length < 4)
                {
                    return data;
                }

                // Any of the three format markers is accepted, compared case-insensitively. All
                // three share the layout of the first four fields; the marker values are not used
                // after this check.
                bool hasV3 = string.Equals(parts[0], BELRAVEL_IDR_PRINCIPAL_META, StringComparison.OrdinalIgnoreCase);
                bool hasV2 = string.Equals(parts[0], BELRAVEL_IDR_PRINCIPAL_META_V2, StringComparison.OrdinalIgnoreCase);
                bool hasV1 = string.Equals(parts[0], BELRAVEL_IDR_PRINCIPAL_META_V1, StringComparison.OrdinalIgnoreCase);
                if (!hasV3 && !hasV2 && !hasV1)
                {
                    return data;
                }

                // Only the exact text "1" enables the device. Any other flag text leaves Usar
                // false.
                data.Usar = parts[1] == "1";
                double parsedCurrent;
                // The TryParse results are ignored on purpose, since a failed parse sets the out
                // value to 0. Invariant culture means the decimal point must be '.'. For example,
                // a record with a valid marker, then "1", "40" and "30" gives Usar true, CorrenteA
                // 40, SensibilidadeMa 30 and both pole counts 0.
                double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedCurrent);
                double parsedResidual;
                double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedResidual);
                data.CorrenteA = parsedCurrent;
                data.SensibilidadeMa = parsedResidual;

                // The catalog pole count is read only from records with at least 12 fields;
                // shorter or unparseable ones leave it at 0.
                int catalogPoleCount = 0;
                if (parts.Length > 11)
                {
                    int.TryParse(parts[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out catalogPoleCount);
                }
                data.PolosCatalogo = catalogPoleCount;

                // The required pole count sits at index 16, so it needs at least 17 fields;
                // otherwise it stays 0.
                int requiredPoleCount = 0;
                if (parts.Length > 16)
                {
                    int.TryParse(parts[16], NumberStyles.Integer, CultureInfo.InvariantCulture, out requiredPoleCount);
                }
                data.PolosRequeridos = requiredPoleCount;
            }
            catch
            {
            }

            return data;
        }

        /// <summary>
        /// Writes the residual sensitivity, formatted by FormatNumber, to the first parameter that
        /// SetFirstWritableParameter accepts among three spellings. When none of them succeeds, it
        /// falls back to SetHeadIdrResidualParameters. Exceptions are swallowed, so a failed write
        /// leaves the element unchanged without signalling the caller.
        /// </summary>
        private static void SetHeadIdrPrincipalResidualParameters(Element e, double residualMa)
        {
            if (e == null)
            {
                return;
            }

            try
            {
                string value = FormatNumber(residualMa, 0, "");
                bool ok = SetFirstWritableParameter(e, value,
                    "Sensibilidade do IDR Principal",
                    "Sensibilidade IDR Principal",
                    "Sensibilidade do IDR principal");

                // The fallback runs only when no principal-specific parameter took the value, so a
                // panel never gets both sets written by this call.
                if (!ok)
                {
                    SetHeadIdrResidualParameters(e, residualMa);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tests run from strongest evidence to weakest: filled-in entrance parameters, then
        /// circuit topology, then name patterns. The first positive test wins. Any exception
        /// reports the panel as not being an entrance.
        /// </summary>
        private static bool IsMeterEntrancePanel(Element panel)
        {
            try
            {
                if (panel == null)
                {
                    return false;
                }

                Document doc = panel.Document;
                // Explicit entrance data overrides topology, so a panel that both feeds and is fed
                // still counts as an entrance if any entrance parameter is filled.
                if (TemDadosBelravelDeEntrada(panel))
                {
                    return true;
                }

                // Each of these calls scans every electrical system in the document, so this
                // method costs two full passes per panel.
                bool feedsAnotherPanel = PainelAlimentaOutroPainel(doc, panel);
                bool receivesFromAnotherPanel = PainelRecebeDeOutroPainel(doc, panel);

                // Só trata como entrada de medição se for alimentador puro:
                // alimenta outro painel, mas não recebe de outro painel.
                if (feedsAnotherPanel && !receivesFromAnotherPanel)
                {
                    return true;
                }

                // Panel name and display name are joined with a space so the name test can match
                // either one.
                string name = Normalize(GetPanelName(panel) + " " + GetElementDisplayName(panel));
                // The regex matches MED only as a whole word, optionally followed by a separator
                // and digits, for example "QD MED", "MED-1", "MED 02" or "MED01", but not "MEDIO".
                // The Contains tests are case- and accent-sensitive, so they match only when
                // Normalize yields upper-case, unaccented text.
                return Regex.IsMatch(name, @"(^|\s)MED(?:\s*[-_.]?\s*\d+)?($|\s)", RegexOptions.IgnoreCase)
                    || name.Contains("MEDIDOR")
                    || name.Contains("MEDICAO")
                    || name.Contains("PADRAO DE ENTRADA")
                    || name.Contains("PADRAO ENTRADA");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether the panel carries any filled-in entrance parameter. A value counts only
        /// if it is non-blank and not a lone "-", which treats that dash as an empty placeholder.
        /// </summary>
        private static bool TemDadosBelravelDeEntrada(Element painel)
        {
            try
            {
                if (painel == null)
                {
                    return false;
                }

                // Each parameter is listed in two spellings, one with long dashes and accents and
                // one in plain ASCII, so either form of the shared parameter is detected.
                string[] names = new[]
                {
                    "BELRAVEL — Entrada — Concessionária",
                    "BELRAVEL - Entrada - Concessionaria",
                    "BELRAVEL — Entrada — Tipo de Medição",
                    "BELRAVEL - Entrada - Tipo de Medicao",
                    "BELRAVEL — Entrada — Categoria de Atendimento",
                    "BELRAVEL - Entrada - Categoria de Atendimento",
                    "BELRAVEL — Entrada — Quadro Atendido",
                    "BELRAVEL - Entrada - Quadro Atendido"
                };

                for (int i = 0; i < names.Length; i++)
                {
                    string value = GetStringParameter(painel, names[i]);
                    // The first non-placeholder value ends the search. A lookup that throws aborts
                    // the whole loop and reports false.
                    if (!string.IsNullOrWhiteSpace(value) && value.Trim() != "-")
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns true when some electrical system whose base equipment is this panel includes
        /// another element in the Electrical Equipment category, meaning the panel feeds a
        /// downstream panel. Circuits to ordinary loads do not count.
        /// </summary>
        private static bool PainelAlimentaOutroPainel(Document doc, Element painel)
        {
            try
            {
                if (doc == null || painel == null)
                {
                    return false;
                }

                // Every electrical system in the document is visited, because the downstream
                // direction is found by filtering on base equipment rather than by asking the
                // panel.
                var systems = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>();

                foreach (ElectricalSystem sys in systems)
                {
                    try
                    {
                        // Base equipment and member elements are read by property name through
                        // GetPropertyValue. A system whose value is missing or of another type is
                        // skipped.
                        Element baseEq = GetPropertyValue(sys, "BaseEquipment") as Element;
                        if (baseEq == null || baseEq.Id != painel.Id)
                        {
                            continue;
                        }

                        // The panel itself is skipped among the members so that it cannot count as
                        // its own downstream panel.
                        var elements = GetPropertyValue(sys, "Elements") as System.Collections.IEnumerable;
                        if (elements == null)
                        {
                            continue;
                        }

                        foreach (object obj in elements)
                        {
                            Element child = obj as Element;
                            if (child == null || child.Id == painel.Id)
                            {
                                continue;
                            }

                            Category childCat = child.Category;
                            // The category is compared by its integer id against the built-in
                            // Electrical Equipment category. A failure inside one system only
                            // skips that system.
                            if (childCat != null && BelravelIdInt(childCat.Id) == (int)BuiltInCategory.OST_ElectricalEquipment)
                            {
                                return true;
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

            return false;
        }

        /// <summary>
        /// Mirror of PainelAlimentaOutroPainel: returns true when the panel is a member of a system
        /// whose base equipment is some other element, meaning it is fed from upstream. Systems
        /// with no base equipment are ignored, so a panel on such a system is not seen as fed.
        /// </summary>
        private static bool PainelRecebeDeOutroPainel(Document doc, Element painel)
        {
            try
            {
                if (doc == null || painel == null)
                {
                    return false;
                }

                var systems = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>();

                foreach (ElectricalSystem sys in systems)
                {
                    try
                    {
                        Element baseEq = GetPropertyValue(sys, "BaseEquipment") as Element;
                        // Systems based on this panel are skipped. Those list the panel's own
                        // outgoing circuits, not its supply.
                        if (baseEq == null || baseEq.Id == painel.Id)
                        {
                            continue;
                        }

                        var elements = GetPropertyValue(sys, "Elements") as System.Collections.IEnumerable;
                        if (elements == null)
                        {
                            continue;
                        }

                        foreach (object obj in elements)
                        {
                            Element child = obj as Element;
                            if (child == null)
                            {
                                continue;
                            }

                            // Any member match is enough; the upstream element's category is not
                            // checked.
                            if (child.Id == painel.Id)
                            {
                                return true;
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

            return false;
        }

        /// <summary>
        /// Matching is a substring test on normalized names: the schedule qualifies when its name
        /// contains the panel name. A panel named "QD1" therefore also matches a schedule named
        /// "QD10".
        /// </summary>
        private static bool ScheduleLikelyBelongsToPanelForDemand(ViewSchedule vs, Element panel)
        {
            if (vs == null || panel == null)
            {
                return false;
            }

            string panelName = Normalize(GetPanelName(panel));
            // A blank panel name is rejected here because every string contains the empty string,
            // so otherwise all schedules would match.
            if (string.IsNullOrWhiteSpace(panelName))
            {
                return false;
            }

            try
            {
                string scheduleName = Normalize(vs.Name);
                // An exception while reading the schedule name is treated as no match.
                if (scheduleName.Contains(panelName))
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
        /// Prefers the panel's own panel schedule. User schedules are searched only when the first
        /// source gives no positive value, so 0 from both means "not found".
        /// </summary>
        private static double ReadDemandedCurrentFromSchedules(Document doc, Element panel)
        {
            double direct = ReadDemandedCurrentFromPanelSchedule(doc, panel);
            if (direct > 0)
            {
                return direct;
            }

            return ReadDemandedCurrentFromAnyUserSchedule(doc, panel);
        }

        /// <summary>
        /// Same fallback order as the current reader: panel schedule first, then any matching user
        /// schedule. The result is in whatever unit the schedule cell shows, and the estimators
        /// treat it as VA.
        /// </summary>
        private static double ReadDemandedPowerFromSchedules(Document doc, Element panel)
        {
            double direct = ReadDemandedPowerFromPanelSchedule(doc, panel);
            if (direct > 0)
            {
                return direct;
            }

            return ReadDemandedPowerFromAnyUserSchedule(doc, panel);
        }

        /// <summary>
        /// Finds the panel schedule view for the panel and returns the first positive number to the
        /// right of a demanded-power label, or 0. A missing view or an unreadable section yields 0
        /// or moves on to the next section.
        /// </summary>
        private static double ReadDemandedPowerFromPanelSchedule(Document doc, Element panel)
        {
            PanelScheduleView view = FindPanelScheduleViewForPanel(doc, panel);
            if (view == null)
            {
                return 0;
            }

            // Sections are tried in this order, so a label in the summary wins over the same label
            // in the body.
            SectionType[] sectionsToTry = new[]
            {
                SectionType.Summary,
                SectionType.Footer,
                SectionType.Header,
                SectionType.Body
            };

            foreach (SectionType section in sectionsToTry)
            {
                try
                {
                    TableSectionData data = view.GetSectionData(section);
                    if (data == null)
                    {
                        continue;
                    }

                    for (int r = data.FirstRowNumber; r <= data.LastRowNumber; r++)
                    {
                        for (int c = data.FirstColumnNumber; c <= data.LastColumnNumber; c++)
                        {
                            // Every non-blank cell is normalized with NormalizeScheduleHeader
                            // before keyword matching. The keywords contain no spaces, so matches
                            // depend on the form that method produces.
                            string header = NormalizeScheduleHeader(SafeString(view.GetCellText(section, r, c)));
                            if (string.IsNullOrWhiteSpace(header))
                            {
                                continue;
                            }

                            // Portuguese and English labels are accepted. A cell qualifies when
                            // its normalized text contains any of these fragments anywhere, not
                            // only when it equals one.
                            bool isPowerDemand =
                                header.Contains("POTENCIADEMANDADA") ||
                                header.Contains("CARGADEMANDADA") ||
                                header.Contains("DEMANDEDLOAD") ||
                                header.Contains("DEMANDLOAD") ||
                                header.Contains("TOTALDEMANDADA");

                            if (!isPowerDemand)
                            {
                                continue;
                            }

                            // The value is searched only in the same row to the right of the
                            // label, skipping blanks and non-numbers until a positive parse. For
                            // example, a row "Potência demandada | (empty) | 12000" returns 12000
                            // if TryParseDoubleLoose reads that cell as 12000.
                            for (int cc = c + 1; cc <= data.LastColumnNumber; cc++)
                            {
                                string value = SafeString(view.GetCellText(section, r, cc));
                                double parsed;
                                if (TryParseDoubleLoose(value, out parsed) && parsed > 0)
                                {
                                    return parsed;
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the first positive number to the right of a demanded-current label in any
        /// qualifying schedule, or 0. Schedules are visited in collector order and the first hit
        /// across all of them wins.
        /// </summary>
        private static double ReadDemandedCurrentFromAnyUserSchedule(Document doc, Element panel)
        {
            if (doc == null || panel == null)
            {
                return 0;
            }

            // Headed, non-template schedules whose name contains the panel name are searched.
            // Schedules of other panels cannot supply the value.
            var schedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => vs != null && !vs.IsTemplate)
                .Where(vs => vs.Definition != null && vs.Definition.ShowHeaders)
                .Where(vs => ScheduleLikelyBelongsToPanelForDemand(vs, panel))
                .OrderByDescending(vs => ScheduleLikelyBelongsToPanelForDemand(vs, panel))
                .ToList();

            // User schedules are read in the body first and then the header; summary and footer
            // sections are not searched here.
            SectionType[] sectionsToTry = new[]
            {
                SectionType.Body,
                SectionType.Header
            };

            foreach (ViewSchedule vs in schedules)
            {
                foreach (SectionType section in sectionsToTry)
                {
                    try
                    {
                        // Ordinary schedules expose their sections through GetTableData. An
                        // exception in one section moves on to the next section without abandoning
                        // the schedule.
                        TableSectionData data = vs.GetTableData().GetSectionData(section);
                        if (data == null)
                        {
                            continue;
                        }

                        for (int r = data.FirstRowNumber; r <= data.LastRowNumber; r++)
                        {
                            for (int c = data.FirstColumnNumber; c <= data.LastColumnNumber; c++)
                            {
                                string header = NormalizeScheduleHeader(SafeString(vs.GetCellText(section, r, c)));
                                if (string.IsNullOrWhiteSpace(header))
                                {
                                    continue;
                                }

                                // Current labels in Portuguese and English. As with the power
                                // labels, matching is by substring of the normalized cell text.
                                bool isAnyDemandedCurrent =
                                    header.Contains("CORRENTETOTALDEMANDADA") ||
                                    header.Contains("CORRENTEDEMANDADA") ||
                                    header.Contains("DEMANDEDCURRENT") ||
                                    header.Contains("CURRENTDEMAND") ||
                                    header.Contains("CURRENTDEMANDED");

                                if (!isAnyDemandedCurrent)
                                {
                                    continue;
                                }

                                // The value must lie to the right of the label in the same row. A
                                // label in the last column can never yield a value.
                                for (int cc = c + 1; cc <= data.LastColumnNumber; cc++)
                                {
                                    string value = SafeString(vs.GetCellText(section, r, cc));
                                    double parsed;
                                    if (TryParseDoubleLoose(value, out parsed) && parsed > 0)
                                    {
                                        return parsed;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Same scan as the current reader, but over demanded-power labels. It is the second source
        /// used by ReadDemandedPowerFromSchedules.
        /// </summary>
        private static double ReadDemandedPowerFromAnyUserSchedule(Document doc, Element panel)
        {
            if (doc == null || panel == null)
            {
                return 0;
            }

            var schedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => vs != null && !vs.IsTemplate)
                .Where(vs => vs.Definition != null && vs.Definition.ShowHeaders)
                .Where(vs => ScheduleLikelyBelongsToPanelForDemand(vs, panel))
                .OrderByDescending(vs => ScheduleLikelyBelongsToPanelForDemand(vs, panel))
                .ToList();

            SectionType[] sectionsToTry = new[]
            {
                SectionType.Body,
                SectionType.Header
            };

            foreach (ViewSchedule vs in schedules)
            {
                foreach (SectionType section in sectionsToTry)
                {
                    try
                    {
                        TableSectionData data = vs.GetTableData().GetSectionData(section);
                        if (data == null)
                        {
                            continue;
                        }

                        for (int r = data.FirstRowNumber; r <= data.LastRowNumber; r++)
                        {
                            for (int c = data.FirstColumnNumber; c <= data.LastColumnNumber; c++)
                            {
                                string header = NormalizeScheduleHeader(SafeString(vs.GetCellText(section, r, c)));
                                if (string.IsNullOrWhiteSpace(header))
                                {
                                    continue;
                                }

                                // These power keywords match those used for panel schedules, so
                                // both sources recognise the same labels.
                                bool isPowerDemand =
                                    header.Contains("POTENCIADEMANDADA") ||
                                    header.Contains("CARGADEMANDADA") ||
                                    header.Contains("DEMANDEDLOAD") ||
                                    header.Contains("DEMANDLOAD") ||
                                    header.Contains("TOTALDEMANDADA");

                                if (!isPowerDemand)
                                {
                                    continue;
                                }

                                for (int cc = c + 1; cc <= data.LastColumnNumber; cc++)
                                {
                                    string value = SafeString(vs.GetCellText(section, r, cc));
                                    double parsed;
                                    if (TryParseDoubleLoose(value, out parsed) && parsed > 0)
                                    {
                                        return parsed;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Converts the demanded power from the schedules into a current. It uses I = S / (√3 · V)
        /// for three or more head poles and I = S / V otherwise, where V comes from the supply
        /// text. It returns 0 when no positive demanded power is found.
        /// </summary>
        private static double EstimateDemandedCurrentFromDemandedPower(Document doc, Element panel, List<CircuitData> circuits)
        {
            double demandedPowerVa = ReadDemandedPowerFromSchedules(doc, panel);
            if (demandedPowerVa <= 0)
            {
                return 0;
            }

            // The supply description comes from the panel's "Alimentação" parameter in either
            // spelling, and otherwise from the first circuit's distribution system, as chosen by
            // FirstNonEmpty.
            string supplyText = FirstNonEmpty(
                GetStringParameter(panel, "Alimentação"),
                GetStringParameter(panel, "Alimentacao"),
                circuits != null && circuits.Count > 0 ? circuits[0].DistributionSystem : null);

            // The head pole count drives both the voltage choice and the formula.
            int poles = GetHeadPoleCount(circuits);
            double voltageV = InferPanelNominalVoltageForCurrent(supplyText, poles);
            if (voltageV <= 0)
            {
                return 0;
            }

            // For example, 30000 VA on three poles with "220/380" uses 380 V: 30000 / (1.732 ×
            // 380) ≈ 45.6 A. With two poles, 4400 VA gives 4400 / 220 = 20 A.
            return poles >= 3
                ? demandedPowerVa / (Math.Sqrt(3.0) * voltageV)
                : demandedPowerVa / voltageV;
        }

        /// <summary>
        /// Only the upstream feeder's breaker rating is used, not a measured current. A missing
        /// feeder or a non-positive rating gives 0.
        /// </summary>
        private static double ReadUpstreamFeederCurrentOrBreaker(Document doc, Element panel)
        {
            UpstreamFeederData upstream = ReadUpstreamFeederData(doc, panel);
            if (upstream != null && upstream.BreakerCurrentA > 0)
            {
                return upstream.BreakerCurrentA;
            }

            return 0;
        }

        /// <summary>
        /// Every candidate source is computed and recorded, even those that are not chosen, so the
        /// diagnostic shows all the alternatives. Some readers run more than once here, because
        /// EstimateDemandedCurrentFromDemandedPower reads the schedules again.
        /// </summary>
        private static HeadSizingDiagnostic BuildQdcHeadSizingDiagnostic(Document doc, Element panel, List<CircuitData> circuits)
        {
            HeadSizingDiagnostic diagnostic = new HeadSizingDiagnostic();

            // Stored separately from the estimates so the diagnostic can show the raw table values
            // next to the derived currents.
            diagnostic.DemandedCurrentFromTablesA = ReadDemandedCurrentFromSchedules(doc, panel);
            diagnostic.DemandedPowerFromTablesVa = ReadDemandedPowerFromSchedules(doc, panel);
            diagnostic.EstimatedCurrentFromDemandedPowerA = EstimateDemandedCurrentFromDemandedPower(doc, panel, circuits);
            diagnostic.UpstreamFeederCurrentA = ReadUpstreamFeederCurrentOrBreaker(doc, panel);
            // Installed power prefers the panel schedule's own total. The sum of circuit VA is
            // used only when that total is not positive.
            diagnostic.InstalledPowerVa = ReadNativeTotalPowerFromPanelSchedule(doc, panel);
            if (diagnostic.InstalledPowerVa <= 0)
            {
                diagnostic.InstalledPowerVa = SumTotalVARobust(circuits);
            }

            diagnostic.SupplyText = FirstNonEmpty(
                GetStringParameter(panel, "Alimentação"),
                GetStringParameter(panel, "Alimentacao"),
                circuits != null && circuits.Count > 0 ? circuits[0].DistributionSystem : null);
            diagnostic.Poles = GetHeadPoleCount(circuits);
            diagnostic.NominalVoltageUsedV = InferPanelNominalVoltageForCurrent(diagnostic.SupplyText, diagnostic.Poles);
            diagnostic.EstimatedCurrentFromInstalledPowerA = EstimateDemandedCurrentFromPanelPower(doc, panel, circuits);

            // Priority order: table current, then current from demanded power, then upstream
            // breaker, then installed-power estimate. A source counts only if positive, so the
            // last branch can leave the selected current at 0.
            if (diagnostic.DemandedCurrentFromTablesA > 0)
            {
                diagnostic.SelectedInputCurrentA = diagnostic.DemandedCurrentFromTablesA;
                diagnostic.SelectedSource = "Corrente total demandada da tabela";
            }
            else if (diagnostic.EstimatedCurrentFromDemandedPowerA > 0)
            {
                diagnostic.SelectedInputCurrentA = diagnostic.EstimatedCurrentFromDemandedPowerA;
                diagnostic.SelectedSource = "Potência demandada / carga demandada";
            }
            else if (diagnostic.UpstreamFeederCurrentA > 0)
            {
                diagnostic.SelectedInputCurrentA = diagnostic.UpstreamFeederCurrentA;
                diagnostic.SelectedSource = "Alimentador a montante";
            }
            else
            {
                diagnostic.SelectedInputCurrentA = diagnostic.EstimatedCurrentFromInstalledPowerA;
                diagnostic.SelectedSource = "Potência total instalada";
            }

            // NominalVoltageUsedV matches the power-based estimates. The installed-power current
            // may instead come from the per-phase sum, which uses the line voltages inferred
            // separately.
            diagnostic.FinalBreakerA = SelectStandardBreaker(diagnostic.SelectedInputCurrentA);
            return diagnostic;
        }

        /// <summary>
        /// Tries the names in order and returns the trimmed text of the first parameter that exists
        /// and has non-blank text. It returns an empty string for a null element or name list, or
        /// when nothing matches.
        /// </summary>
        private static string LerPrimeiroTextoParametro(Element elemento, IEnumerable<string> nomes)
        {
            if (elemento == null || nomes == null) return string.Empty;
            foreach (string nome in nomes)
            {
                try
                {
                    Parameter p = elemento.LookupParameter(nome);
                    if (p == null) continue;
                    // String parameters give their raw text. Other storage types return null from
                    // AsString, so their formatted display value is used instead.
                    string valor = p.AsString() ?? p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
                }
                catch { }
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the number from the first listed parameter that yields one, or 0.
        /// </summary>
        private static double LerPrimeiroNumeroParametro(Element elemento, IEnumerable<string> nomes)
        {
            if (elemento == null || nomes == null) return 0;
            foreach (string nome in nomes)
            {
                try
                {
                    Parameter p = elemento.LookupParameter(nome);
                    if (p == null) continue;
                    // A double parameter returns at once, even when its value is 0, so later names
                    // are not tried. AsDouble gives Revit's internal units rather than the
                    // displayed ones.
                    if (p.StorageType == StorageType.Double) return p.AsDouble();
                    string txt = p.AsString() ?? p.AsValueString();
                    double valor;
                    // Text and integer parameters are parsed from their string or display value.
                    // An unparseable value moves on to the next name.
                    if (TryParseDoubleLoose(txt, out valor)) return valor;
                }
                catch { }
            }
            return 0;
        }

        /// <summary>
        /// Builds the head data from the diagnostic, but the existing upstream feeder overrides
        /// both the breaker and the cable. Computed values fill in only what the feeder does not
        /// supply.
        /// </summary>
        private static HeadSizingData BuildQdcHeadSizingData(Document doc, Element panel, List<CircuitData> circuits)
        {
            HeadSizingDiagnostic diagnostic = BuildQdcHeadSizingDiagnostic(doc, panel, circuits);
            UpstreamFeederData upstream = ReadUpstreamFeederData(doc, panel);

            HeadSizingData data = new HeadSizingData();
            data.DemandedCurrentA = diagnostic.SelectedInputCurrentA;
            // A breaker rating above 0.0001 A counts as present. Otherwise the standard breaker
            // chosen from the selected current is used.
            data.BreakerCurrentA = upstream != null && upstream.BreakerCurrentA > 0.0001
                ? upstream.BreakerCurrentA
                : diagnostic.FinalBreakerA;
            // The cable section from the selected breaker is used only when the feeder has no
            // cable text. This keeps cable and breaker consistent for computed values.
            data.CableSection = upstream != null && !string.IsNullOrWhiteSpace(upstream.CableSection)
                ? upstream.CableSection
                : SelectCableSectionForBreaker(data.BreakerCurrentA);

            // The complete stored surge-protector record wins. Individual parameters are read only
            // when that record is missing or unreadable, and then the pole and connection fields
            // keep their defaults.
            if (!TryLerDpsCompletoDoPainel(panel, data))
            {
                data.DpsTipo = LerPrimeiroTextoParametro(panel, BELRAVEL_DPS_TIPO_NAMES);
                data.DpsVoltageV = LerPrimeiroNumeroParametro(panel, BELRAVEL_DPS_UC_NAMES);
                data.DpsInKa = LerPrimeiroNumeroParametro(panel, BELRAVEL_DPS_IN_NAMES);
                data.DpsCurrentKa = LerPrimeiroNumeroParametro(panel, BELRAVEL_DPS_IMAX_NAMES);
                // In the fallback, the protector counts as configured when any of the four values
                // is present, since there is no stored flag.
                data.DpsConfigurado = !string.IsNullOrWhiteSpace(data.DpsTipo) ||
                                      data.DpsVoltageV > 0.0001 ||
                                      data.DpsInKa > 0.0001 ||
                                      data.DpsCurrentKa > 0.0001;
            }

            return data;
        }

        /// <summary>
        /// Fills the surge-protector fields of data from the stored record and returns true, or
        /// returns false without writing when the record is missing or unrecognised. It returns
        /// true even when the stored flag says not configured, which stops the caller's parameter
        /// fallback.
        /// </summary>
        private static bool TryLerDpsCompletoDoPainel(Element painel, HeadSizingData data)
        {
            if (painel == null || data == null)
            {
                return false;
            }

            try
            {
                Schema schema = Schema.Lookup(BELRAVEL_DPS_COMPLETO_SCHEMA_GUID);
                Field field = schema != null ? schema.GetField(BELRAVEL_DPS_COMPLETO_FIELD) : null;
                if (schema == null || field == null)
                {
                    return false;
                }

                Entity entity = painel.GetEntity(schema);
                if (!entity.IsValid())
                {
                    return false;
                }

                string[] parts = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                // The format is chosen by marker and minimum field count: the newer marker needs
                // 24 fields and the older needs 13. A marker with too few fields is rejected.
                bool hasV3 = parts.Length >= 24 && string.Equals(parts[0], BELRAVEL_DPS_COMPLETO_META_V3, StringComparison.OrdinalIgnoreCase);
                bool hasV2 = parts.Length >= 13 && string.Equals(parts[0], BELRAVEL_DPS_COMPLETO_META_V2, StringComparison.OrdinalIgnoreCase);
                if (!hasV3 && !hasV2)
                {
                    return false;
                }

                // Field layout: 1 is the flag ("1" means configured), 2 the type, 3 the voltage, 4
                // the nominal current, 5 the maximum current, 7 the required poles and 8 the
                // connection scheme. Field 6 is not read.
                data.DpsConfigurado = parts[1] == "1";
                data.DpsTipo = parts[2] ?? string.Empty;

                double parsedVoltage;
                // A value that fails to parse becomes 0 instead of aborting the record. Invariant
                // culture requires '.' as the decimal separator.
                data.DpsVoltageV = double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedVoltage) ? parsedVoltage : 0;

                double parsedIn;
                data.DpsInKa = double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedIn) ? parsedIn : 0;

                double parsedCurrent;
                data.DpsCurrentKa = double.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out parsedCurrent) ? parsedCurrent : 0;

                int parsedPoles;
                // parsedPoles is reused for the catalog pole count below. Each assignment depends
                // only on its own TryParse.
                data.DpsPolosNecessarios = parts.Length > 7 && int.TryParse(parts[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPoles) ? parsedPoles : 0;
                data.DpsEsquemaLigacao = parts.Length > 8 ? (parts[8] ?? string.Empty).Trim() : string.Empty;

                // Only the newer format carries catalog poles and the catalog connection scheme,
                // at indices 21 and 22. Older records leave those fields at their defaults.
                if (hasV3)
                {
                    data.DpsPolosCatalogo = parts.Length > 21 && int.TryParse(parts[21], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPoles) ? parsedPoles : 0;
                    data.DpsEsquemaLigacaoCatalogo = parts.Length > 22 ? (parts[22] ?? string.Empty).Trim() : string.Empty;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Prefers the heaviest phase current from the individual circuits. It falls back to total
        /// power, native total first and then the circuit sum, divided with the same three-pole or
        /// single-voltage rule as the demanded-power estimate.
        /// </summary>
        private static double EstimateDemandedCurrentFromPanelPower(Document doc, Element panel, List<CircuitData> circuits)
        {
            // The per-phase result already reflects imbalance between phases, so it is returned as
            // is and the total-power path is used only when no circuit has positive power.
            double maxPhaseCurrentA = EstimateMaxPhaseCurrentFromCircuits(doc, panel, circuits);
            if (maxPhaseCurrentA > 0)
            {
                return maxPhaseCurrentA;
            }

            // The native panel-schedule total takes precedence over summing circuits, mirroring
            // the installed-power rule in the diagnostic.
            double totalVA = ReadNativeTotalPowerFromPanelSchedule(doc, panel);
            if (totalVA <= 0)
            {
                totalVA = SumTotalVARobust(circuits);
            }

            if (totalVA <= 0)
            {
                return 0;
            }

            string supplyText = FirstNonEmpty(
                GetStringParameter(panel, "Alimentação"),
                GetStringParameter(panel, "Alimentacao"),
                circuits != null && circuits.Count > 0 ? circuits[0].DistributionSystem : null);

            int poles = GetHeadPoleCount(circuits);
            double voltageV = InferPanelNominalVoltageForCurrent(supplyText, poles);
            if (voltageV <= 0)
            {
                return 0;
            }

            // For example, 19000 VA on a three-pole "220/380" panel gives 19000 / (1.732 × 380) ≈
            // 28.9 A.
            return poles >= 3 ? totalVA / (Math.Sqrt(3.0) * voltageV) : totalVA / voltageV;
        }

        /// <summary>
        /// Distributes each circuit's current onto phases A, B and C and returns the largest phase
        /// total, or 0 when no circuit has positive power. Three-phase loads use √3 × line-to-line
        /// voltage, two-phase loads use line-to-line voltage, and single-phase loads use
        /// line-to-neutral voltage.
        /// </summary>
        private static double EstimateMaxPhaseCurrentFromCircuits(Document doc, Element panel, List<CircuitData> circuits)
        {
            if (circuits == null || circuits.Count == 0)
            {
                return 0;
            }

            string supplyText = FirstNonEmpty(
                GetStringParameter(panel, "Alimentação"),
                GetStringParameter(panel, "Alimentacao"),
                circuits.Count > 0 ? circuits[0].DistributionSystem : null);

            // For "127/220" the inferred voltages are 127 V line-to-neutral and 220 V
            // line-to-line. The 220 and 380 defaults below apply only if an inference returns a
            // non-positive value.
            double lineToNeutralV = InferLineNeutralVoltageForPanel(supplyText);
            double lineToLineV = InferLineLineVoltageForPanel(supplyText);
            if (lineToNeutralV <= 0) lineToNeutralV = 220;
            if (lineToLineV <= 0) lineToLineV = 380;

            double currentA = 0;
            double currentB = 0;
            double currentC = 0;
            bool any = false;

            foreach (CircuitData circuito in circuits)
            {
                if (circuito == null)
                {
                    continue;
                }

                double powerVA = ParseCircuitPowerToVa(circuito.Power);
                if (powerVA <= 0)
                {
                    continue;
                }

                // Phase letters come from the normalized phase text and the pole count from the
                // phases and circuit number. Either one can classify the circuit.
                string phaseText = NormalizePhaseValue(circuito.Phases) ?? string.Empty;
                int poles = GetPoleCountFromPhases(circuito.Phases, circuito.CircuitNumber);

                bool hasA = phaseText.Contains("A");
                bool hasB = phaseText.Contains("B");
                bool hasC = phaseText.Contains("C");

                // Three-phase wins when the text has "ABC", the pole count is at least 3 or all
                // three letters appear. Two-phase needs exactly two poles or exactly two letters.
                bool trifasico = phaseText.Contains("ABC") || poles >= 3 || (hasA && hasB && hasC);
                bool bifasico = poles == 2 || CountTrue(hasA, hasB, hasC) == 2;

                if (trifasico)
                {
                    // A balanced three-phase load adds the same line current to all three phases.
                    double lineCurrent = powerVA / (Math.Sqrt(3.0) * lineToLineV);
                    currentA += lineCurrent;
                    currentB += lineCurrent;
                    currentC += lineCurrent;
                    any = true;
                    continue;
                }

                if (bifasico)
                {
                    // When a two-pole circuit names fewer than two phases, it is placed on A and B
                    // so that its current is still counted.
                    if (CountTrue(hasA, hasB, hasC) < 2)
                    {
                        hasA = true;
                        hasB = true;
                        hasC = false;
                    }

                    // The full line-to-line current is added to each of the two phases the circuit
                    // uses.
                    double lineCurrent = powerVA / lineToLineV;
                    if (hasA) currentA += lineCurrent;
                    if (hasB) currentB += lineCurrent;
                    if (hasC) currentC += lineCurrent;
                    any = true;
                    continue;
                }

                // A single-phase circuit with no recognisable letter is charged to phase A. With
                // one letter it goes to that phase only.
                if (!hasA && !hasB && !hasC)
                {
                    hasA = true;
                }

                // Worked example on "127/220": 1270 VA on A gives 10 A; 2200 VA on AB gives 10 A
                // on A and B; 6600 VA three-phase gives 17.32 A on each phase. The totals are A
                // 37.32, B 27.32 and C 17.32.
                double phaseCurrent = powerVA / lineToNeutralV;
                if (hasA) currentA += phaseCurrent;
                else if (hasB) currentB += phaseCurrent;
                else if (hasC) currentC += phaseCurrent;
                any = true;
            }

            if (!any)
            {
                return 0;
            }

            // The heaviest phase sizes the head, so with the totals in the example above the
            // result is 37.32 A.
            return Math.Max(currentA, Math.Max(currentB, currentC));
        }

        /// <summary>
        /// Counts true values; a null array counts as 0.
        /// </summary>
        private static int CountTrue(params bool[] values)
        {
            if (values == null)
            {
                return 0;
            }

            int count = 0;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i]) count++;
            }

            return count;
        }

        /// <summary>
        /// Line-to-neutral voltage from the supply text. Any mention of 380 gives 220, a mention of
        /// 127 gives 127, another mention of 220 gives 220, and anything else gives 127.
        /// </summary>
        private static double InferLineNeutralVoltageForPanel(string supplyText)
        {
            string t = Normalize(supplyText);
            // 380 is tested before 127 and 220, so "220/380" gives 220 and is not mistaken for a
            // 127 system.
            if (t.Contains("220/380") || t.Contains("380")) return 220;
            if (t.Contains("127/220") || t.Contains("127")) return 127;
            if (t.Contains("220")) return 220;
            return 127;
        }

        /// <summary>
        /// Line-to-line voltage from the supply text: 380 when the text mentions 380, and 220 for
        /// every other text, including blank.
        /// </summary>
        private static double InferLineLineVoltageForPanel(string supplyText)
        {
            string t = Normalize(supplyText);
            if (t.Contains("220/380") || t.Contains("380")) return 380;
            if (t.Contains("127/220") || t.Contains("220")) return 220;
            return 220;
        }

        /// <summary>
        /// Single voltage used to turn total power into current. It depends on the pole count as
        /// well as the supply text, and the Contains tests are case-sensitive on the normalized
        /// text.
        /// </summary>
        private static double InferPanelNominalVoltageForCurrent(string supplyText, int poles)
        {
            string t = Normalize(supplyText);
            // Three or more poles use line-to-line voltage: 380 for a 380 mention, 220 for a 220
            // mention such as "127/220", and 380 by default.
            if (poles >= 3)
            {
                if (t.Contains("220/380") || t.Contains("380")) return 380;
                if (t.Contains("127/220") || t.Contains("220")) return 220;
                return 380;
            }

            // Two-pole panels get 220 V whatever the supply text says.
            if (poles == 2)
            {
                if (t.Contains("127/220")) return 220;
                if (t.Contains("220/380")) return 220;
                if (t.Contains("220")) return 220;
                return 220;
            }

            // For single-pole panels, "127" is checked first, so "127/220" yields 127. A text
            // that mentions 220 otherwise (including "220/380") yields 220.
            if (t.Contains("127")) return 127;
            if (t.Contains("220")) return 220;
            if (t.Contains("F+N")) return 220;
            if (t.Contains("FN")) return 220;
            return 127;
        }
    }
}
