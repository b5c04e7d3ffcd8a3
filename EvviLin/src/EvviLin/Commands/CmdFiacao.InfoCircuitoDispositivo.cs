/*
 * Collects per-device circuit data for a Revit wiring command: the element's connection points,
 * circuit number, panel, phase and ground cable sizes, distribution system, and a final label with
 * an approval flag. Values are read first from the element's ElectricalSystem objects, then from
 * lists of parameter names on the system and on the element. The panel schedule can replace the
 * cable size unless a full sizing result was already read. The shared flag
 * _belravelV286ModoPreliminar blanks cable sizes and skips every sizing lookup. Other helpers read
 * the meter's panel schedule for system, phases and neutral, and turn parameters, extensible
 * storage and graph neighbours into diagnostic text.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.Exceptions;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        // Descobre todos os pontos de conexão reais do elemento.
        // Se o MEP model estiver indisponível, usa apenas a localização
        // como fallback. Não monta mais módulos artificiais.
        private List<XYZ> GetElementConnectionPointsSafe(Element e)
        {
            List<XYZ> pts = new List<XYZ>();

            // A connector whose origin cannot be read is skipped, so one bad connector does not
            // drop the points of the others.
            foreach (Connector c in GetConnectorList(e))
            {
                if (TryGetConnectorPointSafe(c, out XYZ cp))
                {
                    pts.Add(cp);
                }
            }

            // The element center is used only when no connector origin was read at all. If
            // GetElementCenter also gives null, the result is an empty list.
            if (pts.Count == 0)
            {
                XYZ center = GetElementCenter(e);
                if (center != null)
                    pts.Add(center);
            }

            return pts;
        }

        /// <summary>
        /// Any exception raised while reading Origin is caught and reported as false with a null
        /// point, so callers only need to check the return value.
        /// </summary>
        private bool TryGetConnectorPointSafe(Connector c, out XYZ point)
        {
            point = null;
            if (c == null) return false;
            try
            {
                point = c.Origin;
                return point != null;
            }
            catch
            {
                return false;
            }
        }

        // Retorna true se o elemento tem pelo menos um ponto de conexão MEP.
        private bool HasMepConnectionPoints(Element e)
        {
            // GetElementConnectionPointsSafe falls back to the element center. This therefore also
            // returns true for an element with no readable connector, as long as GetElementCenter
            // yields a point.
            return GetElementConnectionPointsSafe(e).Count > 0;
        }

        /// <summary>
        /// Builds a single info from the element's primary ElectricalSystem, then fills any gaps
        /// from the element's own parameters. Cable size is taken from the first of these that
        /// gives a value: the full sizing result, system parameters, element parameters. When the
        /// sizing result was not used, a non-empty panel schedule value then replaces it. The label
        /// and the command suffix are derived last, because both depend on the final raw circuit
        /// number.
        /// </summary>
        private DeviceCircuitInfo BuildDeviceCircuitInfo(Document doc, Element e)
        {
            DeviceCircuitInfo info = new DeviceCircuitInfo();
            info.ElementId = e.Id;
            info.ElementName = SafeName(e);
            info.CategoryName = SafeCategory(e);
            info.IsLighting = IsLightingElement(e);
            info.IsControlDevice = IsControlDevice(e);
            info.IsParallelControl = IsParallelControlDevice(e);

            ElectricalSystem primarySys = GetPrimaryElectricalSystem(e);
            // Set only when the cable size came from a valid sizing result. The element-parameter
            // and schedule lookups below test it, so they can never overwrite that size.
            bool belravelV265UsouDimensionamentoCompleto = false;

            if (primarySys != null)
            {
                info.Source = "ElectricalSystem";

                // The circuit number is looked up in this order: the "Circuit Number" parameter
                // string, then the list of alternative parameter names, then the system's
                // CircuitNumber property. Each later step runs only while the value is still
                // blank.
                info.CircuitNumberRaw = SafeString(primarySys.LookupParameter("Circuit Number")?.AsString());

                if (string.IsNullOrWhiteSpace(info.CircuitNumberRaw))
                {
                    info.CircuitNumberRaw = TryReadAnyParameter(primarySys, new[] {
                    "BELRAVEL_Circuito", "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito",
                    "Circuit Number", "Número do Circuito", "Numero do Circuito",
                    "Nº Circuito", "N° Circuito", "Nº do Circuito", "N° do Circuito",
                    "Circuito", "Circuit", "Circuit Name", "Number",
                    "CIR","Cir","CKT","CCT","CIRC"
                });
                }

                if (string.IsNullOrWhiteSpace(info.CircuitNumberRaw))
                {
                    info.CircuitNumberRaw = TryReadAnyParameter(primarySys, new[] {
                    "BELRAVEL_Circuito", "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito",
                    "Circuit Number", "Número do Circuito", "Numero do Circuito",
                    "Nº Circuito", "N° Circuito", "Nº do Circuito", "N° do Circuito",
                    "Circuito", "Circuit", "Circuit Name", "Number",
                    "CIR","Cir","CKT","CCT","CIRC"
                });
                }

                if (string.IsNullOrWhiteSpace(info.CircuitNumberRaw))
                {
                    info.CircuitNumberRaw = SafeString(primarySys.CircuitNumber);
                }

                // If reading BaseEquipment throws, the panel fields keep their initial values. The
                // later schedule lookup needs PanelElementId > 0, so in that case it is skipped.
                try
                {
                    if (primarySys.BaseEquipment != null)
                    {
                        info.PanelName = SafeString(primarySys.BaseEquipment.Name);
                        info.PanelElementId = BelravelIdInt(primarySys.BaseEquipment.Id);
                    }
                }
                catch { }

                // In preliminary mode both cable sizes are left empty, but the distribution system
                // is still read below.
                if (_belravelV286ModoPreliminar)
                {
                    info.CableSize = string.Empty;
                    info.GroundCableSize = string.Empty;
                }
                else
                {
                    var dimensionamento = BelravelV264LerDimensionamento(primarySys);

                    // A section at or below 0.0001 mm² counts as missing, so a zero result falls
                    // back to the system parameters. The "0.###" invariant format gives at most
                    // three decimals with a dot: 2.5 becomes "2.5", 10.0 becomes "10" and 1.23456
                    // becomes "1.235".
                    if (dimensionamento.Valido && dimensionamento.SecaoAdotadaMm2 > 0.0001)
                    {
                        info.CableSize = dimensionamento.SecaoAdotadaMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                        belravelV265UsouDimensionamentoCompleto = true;
                    }
                    else
                    {
                        info.CableSize = ReadCableSizeFromElectricalSystem(primarySys);
                    }

                    info.GroundCableSize = ReadGroundCableSizeFromElectricalSystem(primarySys);
                }

                info.DistributionSystem = ReadDistributionSystemFromElectricalSystem(primarySys);
            }

            // This element-level lookup also covers elements that have no primary system at all.
            // In that case it is the only source of the circuit number.
            if (string.IsNullOrWhiteSpace(info.CircuitNumberRaw))
            {
                info.CircuitNumberRaw = TryReadAnyParameter(e, new[] {
                "BELRAVEL_Circuito", "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito",
                "Circuit Number", "Número do Circuito", "Numero do Circuito", "Número do circuito", "Numero do circuito",
                "Nº Circuito", "N° Circuito", "Nº do Circuito", "N° do Circuito",
                "Circuito", "Circuit", "Circuit Name", "Number",
                "CIR","Cir","CKT","CCT","CIRC","CIRCUITO"
            });
            }

            if (string.IsNullOrWhiteSpace(info.PanelName))
            {
                info.PanelName = TryReadAnyParameter(e, new[] { "Panel", "Painel", "PANEL", "PAINEL" });
            }

            // The cable size is read from the element only outside preliminary mode, only when no
            // sizing result was used, and only when the system gave nothing.
            if (!_belravelV286ModoPreliminar && !belravelV265UsouDimensionamentoCompleto && string.IsNullOrWhiteSpace(info.CableSize))
            {
                info.CableSize = TryReadCableSizeOnElement(e);
            }

            string baseCircuit = ExtractBaseCircuit(info.CircuitNumberRaw);
            info.BaseCircuit = baseCircuit;

            // Whenever the panel schedule has a non-empty value for this circuit, it replaces the
            // cable size read from system or element parameters.
            if (!_belravelV286ModoPreliminar && !belravelV265UsouDimensionamentoCompleto && info.PanelElementId > 0 && !string.IsNullOrWhiteSpace(info.CircuitNumberRaw))
            {
                Element paSch = doc.GetElement(BelravelElementId(info.PanelElementId));
                string tabValue = ReadCircuitCableSizeFromSchedules(doc, paSch, info.CircuitNumberRaw);
                if (!string.IsNullOrWhiteSpace(tabValue))
                    info.CableSize = tabValue;
            }

            // Sufixo só para iluminação/comando.
            string cmdSuffix = "";
            // Only lighting and control devices get a suffix. It comes first from the element
            // itself, then is parsed out of the raw circuit label.
            if (info.IsLighting || info.IsControlDevice)
            {
                cmdSuffix = TryResolveCommandSuffix(e);
            }

            if (string.IsNullOrWhiteSpace(cmdSuffix))
            {
                if (info.IsLighting || info.IsControlDevice)
                {
                    cmdSuffix = ExtractCommandSuffixFromLabel(info.CircuitNumberRaw);
                }
            }

            info.CommandSuffix = cmdSuffix;
            info.Label = BuildFinalLabel(baseCircuit, cmdSuffix);
            // An element is approved when its label is non-empty. A control device is also
            // approved when its label is empty but it has a command suffix.
            info.IsApproved = !string.IsNullOrWhiteSpace(info.Label)
                              || (info.IsControlDevice && !string.IsNullOrWhiteSpace(info.CommandSuffix));

            return info;
        }

        // v2.6.20: constrói UMA DeviceCircuitInfo por ElectricalSystem do elemento.
        private List<DeviceCircuitInfo> BuildDeviceCircuitInfos(Document doc, Element e)
        {
            var list = new List<DeviceCircuitInfo>();
            bool isLight = IsLightingElement(e);
            bool isCtrl = IsControlDevice(e);

            var systems = GetElectricalSystemsForElement(e);

            // With no system, exactly one info is returned. Its circuit and panel come from
            // element parameters, its cable and distribution fields are empty, and Source is left
            // unset.
            if (systems.Count == 0)
            {
                // Sem sistema elétrico: cria 1 info mínima
                var info = new DeviceCircuitInfo();
                info.ElementId = e.Id;
                info.ElementName = SafeName(e);
                info.CategoryName = SafeCategory(e);
                info.IsLighting = isLight;
                info.IsControlDevice = isCtrl;
                info.IsParallelControl = IsParallelControlDevice(e);

                info.CircuitNumberRaw = TryReadAnyParameter(e, new[] {
                "BELRAVEL_Circuito", "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito",
                "Circuit Number", "Número do Circuito", "Numero do Circuito", "Número do circuito", "Numero do circuito",
                "Nº Circuito", "N° Circuito", "Nº do Circuito", "N° do Circuito",
                "Circuito", "Circuit", "Circuit Name", "Number",
                "CIR","Cir","CKT","CCT","CIRC","CIRCUITO"
            });
                info.PanelName = TryReadAnyParameter(e, new[] { "Panel", "Painel", "PANEL", "PAINEL" });

                info.CableSize = "";
                info.GroundCableSize = "";
                info.DistributionSystem = "";

                string baseCircuit0 = ExtractBaseCircuit(info.CircuitNumberRaw);
                info.BaseCircuit = baseCircuit0;

                string cmdSuffix0 = "";
                if (info.IsLighting || info.IsControlDevice) cmdSuffix0 = TryResolveCommandSuffix(e);
                if (string.IsNullOrWhiteSpace(cmdSuffix0)) if (info.IsLighting || info.IsControlDevice) cmdSuffix0 = ExtractCommandSuffixFromLabel(info.CircuitNumberRaw);
                info.CommandSuffix = cmdSuffix0;

                info.Label = BuildFinalLabel(baseCircuit0, cmdSuffix0);
                info.IsApproved = !string.IsNullOrWhiteSpace(info.Label)
                                  || (info.IsControlDevice && !string.IsNullOrWhiteSpace(info.CommandSuffix));
                list.Add(info);
                return list;
            }

            // Null systems are skipped. If every entry were null, the result would be an empty
            // list rather than the minimal info above.
            foreach (var sys in systems)
            {
                if (sys == null) continue;

                var info = new DeviceCircuitInfo();
                info.ElementId = e.Id;
                info.ElementName = SafeName(e);
                info.CategoryName = SafeCategory(e);
                info.Source = "ElectricalSystem";
                info.CircuitNumberRaw = SafeString(sys.LookupParameter("Circuit Number")?.AsString());


                if (string.IsNullOrWhiteSpace(info.CircuitNumberRaw))
                {
                    info.CircuitNumberRaw = SafeString(sys.CircuitNumber);
                }

                try
                {
                    if (sys.BaseEquipment != null)
                    {
                        info.PanelName = SafeString(sys.BaseEquipment.Name);
                        info.PanelElementId = BelravelIdInt(sys.BaseEquipment.Id);
                    }
                }
                catch { }

                // This flag is declared per system, so a sizing result on one circuit does not
                // block the schedule lookup for another.
                bool belravelV265UsouDimensionamentoCompleto = false;
                if (_belravelV286ModoPreliminar)
                {
                    info.CableSize = string.Empty;
                    info.GroundCableSize = string.Empty;
                }
                else
                {
                    var dimensionamento = BelravelV264LerDimensionamento(sys);

                    if (dimensionamento.Valido && dimensionamento.SecaoAdotadaMm2 > 0.0001)
                    {
                        info.CableSize = dimensionamento.SecaoAdotadaMm2.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
                        belravelV265UsouDimensionamentoCompleto = true;
                    }
                    else
                    {
                        info.CableSize = ReadCableSizeFromElectricalSystem(sys);
                    }

                    info.GroundCableSize = ReadGroundCableSizeFromElectricalSystem(sys);
                }
                // The distribution system is read even in preliminary mode, just as in
                // BuildDeviceCircuitInfo.
                info.DistributionSystem = ReadDistributionSystemFromElectricalSystem(sys);

                info.BaseCircuit = ExtractBaseCircuit(info.CircuitNumberRaw);

                if (!_belravelV286ModoPreliminar && !belravelV265UsouDimensionamentoCompleto && info.PanelElementId > 0 && !string.IsNullOrWhiteSpace(info.CircuitNumberRaw))
                {
                    var paSch = doc.GetElement(BelravelElementId(info.PanelElementId));
                    string tabVal = ReadCircuitCableSizeFromSchedules(doc, paSch, info.CircuitNumberRaw);
                    if (!string.IsNullOrWhiteSpace(tabVal))
                        info.CableSize = tabVal;
                }

                // Lighting and control flags are computed once per element, so every info for the
                // same element shares them and gets the same command suffix source.
                info.IsLighting = isLight;
                info.IsControlDevice = isCtrl;
                info.IsParallelControl = IsParallelControlDevice(e);

                string cmdSuffix = "";
                if (info.IsControlDevice || info.IsLighting)
                    cmdSuffix = TryResolveCommandSuffix(e);

                if (string.IsNullOrWhiteSpace(cmdSuffix))
                    if (info.IsLighting || info.IsControlDevice)
                        cmdSuffix = ExtractCommandSuffixFromLabel(info.CircuitNumberRaw);

                info.CommandSuffix = cmdSuffix;
                info.Label = BuildFinalLabel(info.BaseCircuit, cmdSuffix);
                info.IsApproved = !string.IsNullOrWhiteSpace(info.Label)
                                  || (info.IsControlDevice && !string.IsNullOrWhiteSpace(info.CommandSuffix));
                list.Add(info);
            }

            return list;
        }

        // Retorna TODOS os ElectricalSystems do elemento (MEPModel.GetElectricalSystems).
        // Uma luminária dupla alimentada por L1 e L2, por exemplo, devolve 2 itens.
        private List<ElectricalSystem> GetElectricalSystemsForElement(Element e)
        {
            var list = new List<ElectricalSystem>();
            try
            {
                if (e is FamilyInstance fi && fi.MEPModel != null)
                {
                    var systems = fi.MEPModel.GetElectricalSystems();
                    if (systems != null)
                    {
                        list = systems
                            .Where(x => x != null)
                            .OrderBy(x => SafeString(x.CircuitNumber), new NaturalLabelComparer())
                            .ToList();
                    }
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Takes the first value found among the name list, then tries
        /// FindLikelyCableSizeParameterValue. The trimmed text is accepted only if it passes
        /// LooksLikeRealCableSize and is not a long run of digits; otherwise the result is empty.
        /// </summary>
        private string ReadCableSizeFromElectricalSystem(ElectricalSystem sys)
        {
            if (sys == null) return "";

            // v5.1.9: prioriza os parâmetros de dimensionamento BELRAVEL
            // (BELRAVEL_Secao_mm2, V8_Cabo_mm2, Secao, Bitola...) antes dos nomes
            // ConductorSize/Size/Wire Size.
            string belravelOrTextCable = TryReadAnyParameter(sys, new[] {
            "BELRAVEL_Secao_mm2", "BELRAVEL_Condutor_Adotado_mm2", "BELRAVEL_Cabo_mm2", "BELRAVEL_Bitola",
            "V8_Cabo_mm2", "V8C_Cabo_mm2", "Tamanho do cabo", "Tamanho Cabo", "Tamanho do Condutor", "Tamanho Condutor",
            "Bitola", "Bitola Fase", "Seção", "Secao", "Seção Fase", "Secao Fase",
            "Seção do condutor", "Seção do Condutor", "Secao do condutor", "Secao do Condutor",
            "Seção do Condutor Adotado", "Secao do Condutor Adotado",
            "Seção do Condutor Adotado (mm²)", "Secao do Condutor Adotado (mm²)",
            "Condutor", "Cabo", "Cabo Fase",
            "Conductor Size", "Cable Size", "Wire Size", "Wire Gauge", "AWG", "Size"
        });

            // Se um nome comum não existir, procura um parâmetro
            // que represente a seção/bitola do condutor.
            if (string.IsNullOrWhiteSpace(belravelOrTextCable))
            {
                belravelOrTextCable = FindLikelyCableSizeParameterValue(sys);
            }

            string s = SafeString(belravelOrTextCable).Trim();
            if (string.IsNullOrWhiteSpace(s)) return "";

            // Valida que é uma bitola/seção de cabo plausível antes de aceitar.
            if (!LooksLikeRealCableSize(s, "")) return "";

            // Número inteiro longo que não seja uma bitola real: descarta.
            if (s.All(char.IsDigit) && s.Length >= 6) return "";

            return s;
        }

        // v2.1.0: V8_Terra_PE_mm2 — seção do condutor de terra real (ex: "6", "10").
        // Retorna vazio se não houver parâmetro ou valor inválido.
        private string ReadGroundCableSizeFromElectricalSystem(ElectricalSystem sys)
        {
            if (sys == null) return "";

            string v = ReadStringLikeParameter(sys, "V8_Terra_PE_mm2");
            v = SafeString(v).Trim();
            if (string.IsNullOrWhiteSpace(v)) return "";

            if (!LooksLikeRealCableSize(v, "")) return "";
            if (v.All(char.IsDigit) && v.Length >= 6) return "";

            return v;
        }

        // v2.8.10: lê a tabela do MED para obter sistema, fases e neutro.
        private BelravelV269DadosSistemaMed BelravelV269LerSistemaDaTabelaDoMedidor(Element medidor)
        {
            var dados = new BelravelV269DadosSistemaMed();
            try
            {
                if (medidor == null || medidor.Document == null) return dados;
                Autodesk.Revit.DB.Electrical.PanelScheduleView tabela = EncontrarTabelaPainelFiacao(medidor.Document, medidor);
                if (tabela == null) return dados;

                // The order of these sections decides which one wins when several carry the same
                // field. Summary is read first and Body last.
                SectionType[] secoes = new[] { SectionType.Summary, SectionType.Footer, SectionType.Header, SectionType.Body };
                foreach (SectionType secao in secoes)
                {
                    TableSectionData data = null;
                    try { data = tabela.GetSectionData(secao); } catch { }
                    if (data == null) continue;

                    for (int row = data.FirstRowNumber; row <= data.LastRowNumber; row++)
                    {
                        for (int col = data.FirstColumnNumber; col <= data.LastColumnNumber; col++)
                        {
                            string raw = BelravelV269TextoCelulaTabela(tabela, secao, row, col);
                            string n = BelravelV265NormalizarTexto(raw);
                            if (string.IsNullOrWhiteSpace(n)) continue;

                            // The keys are compared against the normalized cell text, so they are
                            // written without spaces or accents and in upper case. The short words
                            // must match the whole cell, while the longer phrases may appear
                            // anywhere in it.
                            bool campoSistema = n.Contains("SISTEMADEDISTRIBUICAO")
                                             || n.Contains("DISTRIBUTIONSYSTEM")
                                             || n.Contains("SISTEMAELETRICO")
                                             || n.Contains("ELECTRICALSYSTEM")
                                             || n == "ALIMENTACAO"
                                             || n.Contains("POWERSUPPLY")
                                             || n == "SUPPLY";
                            bool campoFases = n.Contains("NUMERODEFASES")
                                           || n.Contains("QUANTIDADEDEFASES")
                                           || n.Contains("NUMBEROFPHASES")
                                           || n == "FASES"
                                           || n == "PHASES"
                                           || n == "POLOS"
                                           || n == "POLES";
                            bool campoNeutro = n == "NEUTRO" || n == "NEUTRAL" || n.Contains("CONDUTORNEUTRO") || n.Contains("NEUTRALCONDUCTOR");

                            // Cells that are not one of the three labels are ignored, so value
                            // cells are never taken as labels themselves.
                            if (!(campoSistema || campoFases || campoNeutro)) continue;

                            string valor = BelravelV269LerValorVizinhoTabela(tabela, secao, data, row, col);
                            if (string.IsNullOrWhiteSpace(valor)) continue;

                            if (campoSistema && string.IsNullOrWhiteSpace(dados.TextoSistema))
                            {
                                dados.TextoSistema = valor;
                                dados.Origem = "Tabela do MED / Meter panel schedule";
                            }
                            if (campoFases && dados.Fases <= 0)
                            {
                                Match mFase = System.Text.RegularExpressions.Regex.Match(valor, "[1-3]");
                                // The first digit from 1 to 3 in the value sets the phase count,
                                // so "3F+N" gives 3. With no such digit, the value is parsed as a
                                // distribution system text. That parse can also set the neutral if
                                // it is still unknown.
                                if (mFase.Success && int.TryParse(mFase.Value, out int fTab) && fTab >= 1 && fTab <= 3) dados.Fases = fTab;
                                else { int f; bool? nn; BelravelV266InterpretarSistemaDistribuicao(valor, out f, out nn); if (f > 0) dados.Fases = f; if (!dados.Neutro.HasValue && nn.HasValue) dados.Neutro = nn; }
                            }
                            if (campoNeutro)
                            {
                                if (!dados.Neutro.HasValue)
                                {
                                    string nv = BelravelV265NormalizarTexto(valor);
                                    // Yes and no words, and "with/without neutral" phrases, decide
                                    // the neutral. Unrecognized text leaves it null, so a later
                                    // cell or the system text can still set it.
                                    if (nv == "SIM" || nv == "YES" || nv == "TRUE" || nv == "1" || nv.Contains("COMNEUTRO") || nv.Contains("WITHNEUTRAL")) dados.Neutro = true;
                                    else if (nv == "NAO" || nv == "NO" || nv == "FALSE" || nv == "0" || nv.Contains("SEMNEUTRO") || nv.Contains("WITHOUTNEUTRAL")) dados.Neutro = false;
                                }
                            }
                        }
                    }
                }

                // Phases and neutral found directly in the table take priority. The system text
                // only fills the ones that are still unset.
                if (!string.IsNullOrWhiteSpace(dados.TextoSistema))
                {
                    int fases; bool? neutro;
                    BelravelV266InterpretarSistemaDistribuicao(dados.TextoSistema, out fases, out neutro);
                    if (dados.Fases <= 0) dados.Fases = fases;
                    if (!dados.Neutro.HasValue) dados.Neutro = neutro;
                }
            }
            catch { }
            return dados;
        }

        /// <summary>
        /// Any exception from GetCellText, such as an out-of-range cell, becomes an empty string.
        /// The text is trimmed so that whitespace-only cells count as blank.
        /// </summary>
        private static string BelravelV269TextoCelulaTabela(Autodesk.Revit.DB.Electrical.PanelScheduleView tabela, SectionType secao, int linha, int coluna)
        {
            try
            {
                if (tabela == null) return string.Empty;
                return SafeString(tabela.GetCellText(secao, linha, coluna)).Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Turns null into an empty string, so the Trim, Contains and IsNullOrWhiteSpace calls in
        /// this class never receive null.
        /// </summary>
        private static string SafeString(string valor) => valor ?? string.Empty;

        /// <summary>
        /// Searches up to four cells to the right, then up to two cells below, each limited by the
        /// section's last column or row. The first non-blank text is returned. For a label at row
        /// 5, column 1, with last column 10, it checks columns 2 to 5 of row 5, then rows 6 and 7
        /// of column 1.
        /// </summary>
        private static string BelravelV269LerValorVizinhoTabela(Autodesk.Revit.DB.Electrical.PanelScheduleView tabela, SectionType secao, TableSectionData dados, int linha, int coluna)
        {
            try
            {
                // Primeiro tenta a célula vizinha à direita (formato comum: Rótulo | Valor).
                for (int c = coluna + 1; c <= Math.Min(dados.LastColumnNumber, coluna + 4); c++)
                {
                    string val = BelravelV269TextoCelulaTabela(tabela, secao, linha, c);
                    if (!string.IsNullOrWhiteSpace(val)) return val;
                }
                // Depois tenta abaixo.
                for (int r = linha + 1; r <= Math.Min(dados.LastRowNumber, linha + 2); r++)
                {
                    string val = BelravelV269TextoCelulaTabela(tabela, secao, r, coluna);
                    if (!string.IsNullOrWhiteSpace(val)) return val;
                }
            }
            catch { }
            return string.Empty;
        }

        // Formata um valor como campo CSV entre aspas.
        private static string BelravelV316Csv(string valor)
        {
            string s = valor ?? string.Empty;
            return "\"" + s.Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";
        }

        /// <summary>
        /// Uses the formatted AsValueString text first. When that is blank, it falls back to the
        /// raw stored value: doubles in internal units with up to eight decimals, and element ids
        /// as integers. A parameter with no storage type, or any exception, yields an empty string.
        /// </summary>
        private string BelravelV316ValorParametro(Autodesk.Revit.DB.Parameter p)
        {
            try
            {
                if (p == null) return string.Empty;
                string txt = string.Empty;
                try { txt = p.AsValueString(); } catch { }
                if (!string.IsNullOrWhiteSpace(txt)) return txt;
                if (p.StorageType == StorageType.String) return SafeString(p.AsString());
                if (p.StorageType == StorageType.Integer) return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (p.StorageType == StorageType.Double) return p.AsDouble().ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
                if (p.StorageType == StorageType.ElementId) { ElementId id = p.AsElementId(); return id != null ? BelravelIdInt(id).ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty; }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Keeps only parameters whose lower-cased name contains one of the keywords, written as
        /// "name=value". Entries with a blank value are dropped. Duplicate entries are removed
        /// case-insensitively before they are joined with " | ".
        /// </summary>
        private string BelravelV316ParametrosRelevantes(Element e)
        {
            if (e == null) return string.Empty;
            var ps = new List<string>();
            try
            {
                foreach (Autodesk.Revit.DB.Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null) continue;
                        string name = SafeString(p.Definition.Name);
                        string n = name.ToLowerInvariant();
                        bool relevante = n.Contains("mm²") || n.Contains("mm2") || n.Contains("belravel") ||
                                         n.Contains("circuit") || n.Contains("circuito") || n.Contains("fase") ||
                                         n.Contains("neut") || n.Contains("terra") || n.Contains("retorno") ||
                                         n.Contains("paral") || n.Contains("qdc") || n.Contains("painel") ||
                                         n.Contains("panel") || n.Contains("sistema") || n.Contains("distribution");
                        if (!relevante) continue;
                        string val = BelravelV316ValorParametro(p);
                        if (!string.IsNullOrWhiteSpace(val)) ps.Add(name + "=" + val);
                    }
                    catch { }
                }
            }
            catch { }
            return string.Join(" | ", ps.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the string field of this class's extensible storage schema from the element. A
        /// missing schema, field or entity, or any exception, gives an empty string.
        /// </summary>
        private string BelravelV316StorageRaw(Element e)
        {
            try
            {
                if (e == null) return string.Empty;
                var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null) return string.Empty;
                var field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (field == null) return string.Empty;
                var entity = e.GetEntity(schema);
                if (!entity.IsValid()) return string.Empty;
                return SafeString(entity.Get<string>(field));
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Lists the graph node keys recorded for the element, with duplicates removed and joined
        /// by "|". An element absent from ElementNodes gives an empty string.
        /// </summary>
        private string BelravelV316NosDoElemento(GraphBuildResult graph, Element e)
        {
            try
            {
                if (graph == null || e == null) return string.Empty;
                List<string> nos;
                if (!graph.ElementNodes.TryGetValue(BelravelIdInt(e.Id), out nos) || nos == null) return string.Empty;
                return string.Join("|", nos.Distinct(StringComparer.OrdinalIgnoreCase));
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Collects the owners of every edge that touches any of the element's nodes. The element
        /// itself and owner ids of 0 or less are left out. Ids are sorted ascending and written as
        /// "id:name/category", or "id:?" when the id is not in graph.Elements.
        /// </summary>
        private string BelravelV316VizinhosDoElemento(GraphBuildResult graph, Element e)
        {
            try
            {
                if (graph == null || e == null) return string.Empty;
                List<string> nos;
                if (!graph.ElementNodes.TryGetValue(BelravelIdInt(e.Id), out nos) || nos == null) return string.Empty;
                var ids = new HashSet<long>();
                foreach (string nd in nos)
                {
                    List<AdjEdge> arestas;
                    if (string.IsNullOrWhiteSpace(nd) || !graph.Adjacency.TryGetValue(nd, out arestas) || arestas == null) continue;
                    foreach (AdjEdge a in arestas)
                    {
                        if (a != null && a.OwnerElementId > 0 && a.OwnerElementId != BelravelIdInt(e.Id)) ids.Add(a.OwnerElementId);
                    }
                }
                var outList = new List<string>();
                foreach (long id in ids.OrderBy(x => x))
                {
                    Element ve = null;
                    try { graph.Elements.TryGetValue(id, out ve); } catch { }
                    outList.Add(id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + (ve != null ? SafeName(ve) + "/" + SafeCategory(ve) : "?"));
                }
                return string.Join(" | ", outList);
            }
            catch { return string.Empty; }
        }

        private void BelravelV316EscreverLinha(params string[] cols)
        {
        }

        private void BelravelV316IniciarDiagnosticoCompleto(Document doc, View view, GraphBuildResult graph)
        {
            _belravelV316DiagCompletoPath = string.Empty;
        }
    }
}
