/*
 * Works out, for one circuit, the distribution system text, phase count, neutral, ground and
 * conductor section that a ConductorSummary carries, and reads a circuit's adopted cable section
 * from element parameters or from Revit schedules. The system side picks a raw text from an
 * ordered list of sources (meter table, circuit parameters, panel parameters), finds phase and
 * neutral keywords in it, and falls back to the circuit's pole count. The section side tries the
 * panel schedule first, then any non-panel schedule tied to the panel by name. In each schedule it
 * finds a circuit column by its header and the matching row by a normalized circuit key. Schedule
 * results are cached per panel and circuit in a dictionary shared across calls, and most steps
 * swallow exceptions, returning empty text, zero or leaving fields as they were.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Fills the summary's distribution system, Hot, FasesExplicitas, Neutral, Ground, Return
        /// and Parallel for one circuit. Phases and neutral come first from the meter table when
        /// the element is a meter, then from keywords in the chosen system text, then (phases only)
        /// from the circuit's pole count. Example: a non-meter circuit whose chosen text normalizes
        /// to something containing 220380, with no neutral word, gets 3 phases and, unless the
        /// panel check already set it, Neutral = 1 through the 127/220-220/380 fallback.
        /// </summary>
        private void BelravelV266AplicarSistemaDistribuicaoAoResumo(
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            Autodesk.Revit.DB.Element medidor,
            Autodesk.Revit.DB.Element qdc,
            ConductorSummary resumo)
        {
            // Any exception abandons the remaining steps silently; fields already assigned to
            // resumo before the failure keep their new values.
            try
            {
                // A null summary means there is nothing to fill, so the method ends before reading
                // any Revit element.
                if (resumo == null)
                    return;

                // This test decides both whether the meter table is read and which priority order
                // picks the system text below.
                var medidorEhMedidor = BelravelV264EhMedidor(medidor);

                // V8.3.131: quando o circuito é de medidor, a tabela BELRAVEL_QDC_Medidor_Data é a fonte primária do sistema e das fases.
                var medidorSistema = medidorEhMedidor
                    ? BelravelV269LerSistemaDaTabelaDoMedidor(medidor)
                    : null;

                // Read from the panel element; in the meter order this value comes last, in the
                // other order first.
                var sistemaPainel = TryReadAnyParameter(qdc, new[]
                {
                    "Sistema de distribuição",
                    "Sistema de distribuicao",
                    "Distribution System",
                    "Sistema elétrico",
                    "Sistema eletrico",
                    "Electrical System",
                    "Alimentação",
                    "Alimentacao",
                    "Supply",
                    "Power Supply"
                });

                // The same name list read from the medidor element, used as a late fallback in
                // both orders.
                var sistemaCircuito = TryReadAnyParameter(medidor, new[]
                {
                    "Sistema de distribuição",
                    "Sistema de distribuicao",
                    "Distribution System",
                    "Sistema elétrico",
                    "Sistema eletrico",
                    "Electrical System",
                    "Alimentação",
                    "Alimentacao",
                    "Supply",
                    "Power Supply"
                });

                // Ordem de leitura:
                // medidor: tabela do medidor -> circuito -> alimentação do circuito -> elemento -> painel;
                // demais circuitos: painel -> circuito -> alimentação do circuito -> elemento.
                var sistemaBruto = medidorEhMedidor
                    ? FirstNonEmpty(new[]
                    {
                        medidorSistema != null ? medidorSistema.TextoSistema : string.Empty,
                        ReadDistributionSystemFromElectricalSystem(sistema),
                        TryReadAnyParameter(sistema, new[] { "Alimentação", "Alimentacao", "Supply", "Power Supply" }),
                        sistemaCircuito,
                        sistemaPainel
                    })
                    : FirstNonEmpty(new[]
                    {
                        sistemaPainel,
                        ReadDistributionSystemFromElectricalSystem(sistema),
                        TryReadAnyParameter(sistema, new[] { "Alimentação", "Alimentacao", "Supply", "Power Supply" }),
                        sistemaCircuito
                    });

                // Stored trimmed from whatever the chosen source returned, so an earlier
                // DistributionSystem value is always overwritten.
                resumo.DistributionSystem = SafeString(sistemaBruto).Trim();

                // Zero phases and a null neutral mean "not known yet"; meter table values, when
                // present, win over anything parsed from text.
                int belravelV266Fases = medidorSistema != null ? medidorSistema.Fases : 0;
                bool? belravelV266TemNeutro = medidorSistema != null ? medidorSistema.Neutro : null;

                // Text parsing runs only when at least one of the two is still unknown, and it
                // fills only the missing one, so a meter table that gives phases but no neutral
                // keeps its phase count.
                if (belravelV266Fases <= 0 || !belravelV266TemNeutro.HasValue)
                {
                    // Parses the same combined text that was stored, not the meter table text
                    // alone.
                    BelravelV266InterpretarSistemaDistribuicao(sistemaBruto, out int fasesTeoricas, out bool? neutroTeorico);

                    if (belravelV266Fases <= 0)
                        belravelV266Fases = fasesTeoricas;

                    if (!belravelV266TemNeutro.HasValue)
                        belravelV266TemNeutro = neutroTeorico;
                }

                // V8.3.132: circuito que não é de medidor e ficou sem neutro definido
                // passa a ter neutro quando o painel alimentado o exige.
                if (!medidorEhMedidor && !belravelV266TemNeutro.HasValue && BelravelV314PainelAlimentadoRequerNeutro(qdc))
                    belravelV266TemNeutro = true;

                // Sem fases definidas, usa o número de polos do circuito.
                if (belravelV266Fases <= 0)
                    belravelV266Fases = BelravelV266LerNumeroPolosSistema(sistema);

                // Zero here means no source gave a count; Hot and FasesExplicitas then keep
                // whatever the summary already held.
                if (belravelV266Fases > 0)
                {
                    // Clamps the count to 1..3, so a count of 4 would become 3. Phases are named
                    // in order from Fase A, e.g. 2 gives "Fase A|Fase B".
                    resumo.Hot = Math.Max(1, Math.Min(3, belravelV266Fases));

                        if (resumo.Hot == 1) resumo.FasesExplicitas = "Fase A";
                        else if (resumo.Hot == 2) resumo.FasesExplicitas = "Fase A|Fase B";
                        else resumo.FasesExplicitas = "Fase A|Fase B|Fase C";
                }

                // A known neutral always overwrites Neutral, including setting it to 0 for texts
                // marked as having no neutral.
                if (belravelV266TemNeutro.HasValue)
                {
                    resumo.Neutral = belravelV266TemNeutro.Value ? 1 : 0;
                }
                else
                {
                    // Fallback compatibilidade com textos tipo 127/220 ou 220/380.
                    var normalized = BelravelV265NormalizarTexto(sistemaBruto);

                    // Reached only when no source decided the neutral; if none of these four digit
                    // pairs appear, Neutral keeps its previous value.
                    if (normalized.Contains("127220") || normalized.Contains("220127")
                        || normalized.Contains("220380") || normalized.Contains("380220"))
                    {
                        resumo.Neutral = 1;
                    }
                }

                // V8.8: o terra/PE é DEFAULT_FIXED em toda verificação final de fiação.
                resumo.Ground = 1;

                // Retorno e paralelo são sempre zerados.
                resumo.Return = 0;
                resumo.Parallel = 0;
            }
            catch
            {
                // Fallback mantém valores da fiação.
            }
        }

        /// <summary>
        /// Derives phase count and neutral from free text by searching for keywords in its
        /// normalized form; 0 and null mean undecided. Phase tests run from three down to one, so a
        /// text holding both 3F and 2F counts as three phases, and 220380 outranks 127220. Example:
        /// "3FN" contains "3F", giving 3 phases, and matches "3FN" for neutral true; "3FT" gives 3
        /// phases and neutral false.
        /// </summary>
        private static void BelravelV266InterpretarSistemaDistribuicao(string texto, out int fases, out bool? neutro)
        {
            fases = 0;
            neutro = null;

            try
            {
                var normalized = BelravelV265NormalizarTexto(texto);

                // Empty or whitespace text leaves both outputs undecided.
                if (string.IsNullOrWhiteSpace(normalized))
                    return;

                if (normalized.Contains("3F") || normalized.Contains("TRIF") || normalized.Contains("THREEPHASE")
                    || normalized.Contains("3PH") || normalized.Contains("220380") || normalized.Contains("380220"))
                {
                    fases = 3;
                }
                else if (normalized.Contains("2F") || normalized.Contains("BIF") || normalized.Contains("TWOPHASE")
                    || normalized.Contains("2PH") || normalized.Contains("127220") || normalized.Contains("220127"))
                {
                    fases = 2;
                }
                else if (normalized.Contains("1F") || normalized.Contains("MONOF") || normalized.Contains("SINGLEPHASE")
                    || normalized.Contains("1PH"))
                {
                    fases = 1;
                }

                // V8.2.10:
                // "sem neutro" contém a palavra "neutro", então precisa ser
                // avaliado antes do atalho de neutro positivo.
                if (normalized.Contains("SEMNEUTRO")
                    || normalized.Contains("WITHOUTNEUTRAL")
                    || normalized.Contains("3FT")
                    || normalized.Contains("2FT"))
                {
                    neutro = false;
                }
                else if (normalized.Contains("NEUTRO") || normalized.Contains("NEUTRAL")
                    || normalized.Contains("FNT") || normalized.Contains("3FN") || normalized.Contains("2FN")
                    || normalized.Contains("1FN") || normalized.Contains("3P4W") || normalized.Contains("2P3W")
                    || normalized.Contains("4FIOS"))
                {
                    neutro = true;
                }
            }
            catch
            {
                // Resets both outputs so a half-filled result is not returned after a failure.
                fases = 0;
                neutro = null;
            }
        }

        /// <summary>
        /// Returns the circuit's pole count in 1..3, or 0 when none is found. It first tries public
        /// properties by name through reflection, then the first run of digits in the named
        /// parameters. Example: a parameter text "3 polos" gives 3; "12" is outside the range and
        /// gives 0.
        /// </summary>
        private int BelravelV266LerNumeroPolosSistema(Autodesk.Revit.DB.Electrical.ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return 0;

                // V8.2.15:
                // prioridade 1 = propriedade nativa do ElectricalSystem / API.
                // Se "Número de polos = 3" vier, o circuito é trifásico.
                string[] propriedades = { "NumberOfPoles", "Poles", "PoleCount" };

                // Each property is tried in its own try, so a missing property, or a value Convert
                // cannot turn into an int, moves on to the next name instead of ending the search.
                foreach (var nomePropriedade in propriedades)
                {
                    try
                    {
                        var prop = sistema.GetType().GetProperty(nomePropriedade);
                        var valor = prop != null ? prop.GetValue(sistema, null) : null;

                        if (valor == null)
                            continue;

                        int polosProp = Convert.ToInt32(valor, System.Globalization.CultureInfo.InvariantCulture);

                        // A value outside 1..3 does not stop the loop; the next property name, and
                        // then the parameters, still get a chance.
                        if (polosProp >= 1 && polosProp <= 3)
                            return polosProp;
                    }
                    catch
                    {
                    }
                }

                // Fallback: parâmetros comuns em alguns projetos/traduções.
                var textoPolos = TryReadAnyParameter(sistema, new[]
                {
                    "Número de polos",
                    "Numero de polos",
                    "Number of Poles",
                    "Polos"
                });

                // Only the first digit run is taken; a text without digits gives an empty string,
                // which int.TryParse rejects, so the method falls through to 0.
                var number = Regex.Match(SafeString(textoPolos), @"\d+").Value;

                if (int.TryParse(number, out int polos) && polos >= 1 && polos <= 3)
                    return polos;
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Returns the circuit's distribution system text, or "" when no source has one. Named
        /// parameters are tried first; only when they give blank text is a DistributionSystem
        /// property looked up by reflection and its ToString result used.
        /// </summary>
        private string ReadDistributionSystemFromElectricalSystem(Autodesk.Revit.DB.Electrical.ElectricalSystem sys)
        {
            if (sys == null) return "";

            // 1) Prioridade: V8_Sistema_distribuicao (parâmetro do circuito)
            var v8 = TryReadAnyParameter(sys, new[] { "V8_Sistema_distribuicao", "Sistema de distribuição", "Sistema de distribuicao", "Distribution System", "Sistema", "System Type" });
            if (!string.IsNullOrWhiteSpace(v8))
                return SafeString(v8).Trim();

            // 2) Propriedade nativa (se existir no Revit/ElectricalSystem)
            try
            {
                // Reflection lets the same code run whether or not the runtime type exposes this
                // property; a null PropertyInfo just yields a null value.
                var pi = sys.GetType().GetProperty("DistributionSystem");
                var v = pi?.GetValue(sys, null);
                if (v != null)
                {
                    var vs = SafeString(v.ToString()).Trim();
                    if (!string.IsNullOrWhiteSpace(vs))
                        return vs;
                }
            }
            catch { }

            return "";
        }

        /// <summary>
        /// Reads one parameter as text. String parameters return their trimmed value even when
        /// empty, without trying other forms. Other storage types try the formatted value string
        /// first, then the raw double or integer in invariant culture. A missing parameter, an
        /// exception, or another storage type with no value string gives "".
        /// </summary>
        private string ReadStringLikeParameter(Autodesk.Revit.DB.Element e, string parameterName)
        {
            if (e == null || string.IsNullOrWhiteSpace(parameterName)) return "";
            try
            {
                var p = e.LookupParameter(parameterName);
                if (p == null) return "";

                if (p.StorageType == StorageType.String)
                    return SafeString(p.AsString()).Trim();

                var text = SafeString(p.AsValueString()).Trim();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;

                // AsDouble is the raw value in Revit internal units, written without any unit
                // text.
                if (p.StorageType == StorageType.Double)
                    return p.AsDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);

                if (p.StorageType == StorageType.Integer)
                    return p.AsInteger().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return "";
        }

        // ============================== V8.1.12 Fiação — seção tabela | parâmetro BELRAVEL | projeto real ==============================





        private string TryReadCableSizeOnElement(Autodesk.Revit.DB.Element e)
        {
            // Null elements have no section. The lookup tries the named list in order, then any
            // parameter whose name resembles a cable or a size, and finally drops long all-digit
            // values.
            if (e == null) return "";

            // Parâmetros específicos BELRAVEL primeiro. Depois nomes comuns em projeto.
            var value = TryReadAnyParameter(e, new[]
            {
                "BELRAVEL_Secao_mm2",
                "BELRAVEL_Condutor_Adotado_mm2",
                "BELRAVEL_Cabo_mm2",
                "BELRAVEL_Bitola",
                "V8_Cabo_mm2",
                "V8C_Cabo_mm2",
                "Tamanho do cabo",
                "Tamanho Cabo",
                "Tamanho do Condutor",
                "Tamanho Condutor",
                "Bitola",
                "Bitola Fase",
                "Seção",
                "Secao",
                "Seção Fase",
                "Secao Fase",
                "Seção do condutor",
                "Seção do Condutor",
                "Secao do condutor",
                "Secao do Condutor",
                "Seção do Condutor Adotado",
                "Secao do Condutor Adotado",
                "Seção do Condutor Adotado (mm²)",
                "Secao do Condutor Adotado (mm²)",
                "Condutor",
                "Cabo",
                "Cabo Fase",
                "Conductor Size",
                "Cable Size",
                "Wire Size",
                "Wire Gauge",
                "AWG",
                "Size"
            });

            // When all named parameters are blank, the name scan runs and may pick up parameters
            // that are not in the list.
            if (string.IsNullOrWhiteSpace(value))
                value = FindLikelyCableSizeParameterValue(e);

            value = SafeString(value).Trim();

            if (string.IsNullOrWhiteSpace(value))
                return "";

            // V8.1.12: ignora IDs numéricos longos, que são chaves internas,
            // não seção real do cabo.
            if (value.All(char.IsDigit) && value.Length >= 6)
                return "";

            // For example, "123456" was dropped above, while "95" or "2,5 mm²" come through
            // unchanged.
            return value;
        }


        /// <summary>
        /// Scans every parameter of the element in the order Revit enumerates them and returns the
        /// first value that contains a digit and whose name looks like a cable or a size. Names are
        /// upper-cased invariantly, so "Seção" matches "SEÇÃO"; the value text comes from
        /// BelravelV316ValorParametro. Long all-digit values are kept here and dropped only by
        /// TryReadCableSizeOnElement.
        /// </summary>
        private string FindLikelyCableSizeParameterValue(Autodesk.Revit.DB.Element e)
        {
            if (e == null) return "";

            try
            {
                // V8.1.12: captura parâmetro de instância preenchido mesmo quando o nome varia
                // entre BELRAVEL_Secao_mm2, V8_Cabo_mm2, Cabo Fase, Secao do Condutor Adotado etc.
                foreach (Autodesk.Revit.DB.Parameter p in e.Parameters)
                {
                    if (p == null || p.Definition == null) continue;

                    var pName = SafeString(p.Definition.Name).Trim();
                    if (string.IsNullOrWhiteSpace(pName)) continue;

                    var upper = pName.ToUpperInvariant();
                    bool nomeParecidoCabo =
                        upper.Contains("CABO") ||
                        upper.Contains("CONDUTOR") ||
                        upper.Contains("WIRE");

                    bool nomeParecidoSecao =
                        upper.Contains("SEÇÃO") || upper.Contains("SECAO") ||
                        upper.Contains("TAMANHO") || upper.Contains("SIZE") ||
                        upper.Contains("MM2") || upper.Contains("MM²");

                    // Either hint is enough; a name holding only SIZE, for instance, still
                    // qualifies.
                    if (!nomeParecidoCabo && !nomeParecidoSecao)
                        continue;

                    var val = BelravelV316ValorParametro(p).Trim();
                    if (string.IsNullOrWhiteSpace(val)) continue;

                    // Ignora apenas valores sem nenhum dígito.
                    // V8.1.17: não descarta IDs numéricos antigos aqui.
                    if (val.Any(char.IsDigit))
                        return val;
                }
            }
            catch
            {
            }

            return "";
        }

        // ============================================================
        // V8.1.5 — TABELA DO QUADRO: CIRCUITO + SEÇÃO DO CABO ADOTADO
        // ============================================================
        private string BelravelV278ChaveTabelaCircuito(Autodesk.Revit.DB.Element panel, string circuitNumber)
        {
            // The cache key is the panel element id plus the normalized circuit, with -1 for a
            // missing panel. Example: if BelravelIdInt gives 4711 and the circuit is "27, 28-29",
            // the key is "4711|27,28-29".
            var panelId = panel != null ? BelravelIdInt(panel.Id) : -1L;
            var circuitKey = NormalizeCircuitKey(SafeString(circuitNumber));
            return panelId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + circuitKey;
        }

        /// <summary>
        /// Cached front for the schedule lookup. Blank results are stored too, so a circuit with no
        /// section found is not searched again for the same panel. Cache hits and real reads are
        /// timed under separate labels through BelravelV272SomarTempo. An exception returns ""
        /// without storing anything.
        /// </summary>
        private string ReadCircuitCableSizeFromSchedules(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element panel, string circuitNumber)
        {
            // V8.7.2: cache por quadro+circuito.
            try
            {
                var cacheKey = BelravelV278ChaveTabelaCircuito(panel, circuitNumber);
                if (_belravelV278SecaoTabelaPorPainelCircuito.TryGetValue(cacheKey, out var cached))
                {
                    BelravelV272SomarTempo("87 - Cache: seção da tabela reutilizada", 0, 1);
                    // A null stored entry is returned as an empty string.
                    return cached ?? string.Empty;
                }

                var sw = Stopwatch.StartNew();
                var value = ReadCircuitCableSizeFromSchedulesCore(doc, panel, circuitNumber);
                sw.Stop();

                _belravelV278SecaoTabelaPorPainelCircuito[cacheKey] = SafeString(value).Trim();
                BelravelV272SomarTempo("88 - Cache: leitura real da tabela QDC", sw.ElapsedMilliseconds, 1);
                // Returns the stored trimmed value, so a later cache hit yields exactly the same
                // string.
                return _belravelV278SecaoTabelaPorPainelCircuito[cacheKey];
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// An empty result from the panel schedule, including when no panel schedule is found,
        /// sends the search on to user schedules.
        /// </summary>
        private string ReadCircuitCableSizeFromSchedulesCore(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element panel, string circuitNumber)
        {
            // V8.1.8: tabela do painel é preferida.
            // V8.1.10: caso a tabela do próprio QDC não traga seção real, lê tabelas de usuário buscando o mesmo circuito do Revit.
            var fromPanel = ReadCircuitCableSizeFromPanelSchedule(doc, panel, circuitNumber);
            if (!string.IsNullOrWhiteSpace(fromPanel))
                return fromPanel;

            return ReadCircuitCableSizeFromAnyUserSchedule(doc, panel, circuitNumber);
        }

        /// <summary>
        /// Reads the section from this panel's schedule: the one EncontrarTabelaPainelFiacao finds,
        /// or else the first PanelScheduleView whose normalized name contains the normalized panel
        /// name. Body is searched before Header. In each, header cells in the first 26 rows select
        /// the circuit, pre-dimensioned and section columns, and every row whose circuit cell
        /// matches is tried, pre-dimensioned value before explicit section, until one yields a
        /// value.
        /// </summary>
        private string ReadCircuitCableSizeFromPanelSchedule(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element panel, string circuitNumber)
        {
            if (doc == null || panel == null || string.IsNullOrWhiteSpace(circuitNumber)) return "";

            try
            {
                // Tenta vincular a tabela ao próprio painel pelo nome.
                // Se o usuário criou várias tabelas, a correspondência por nome evita cruzar quadros diferentes.
                var panelSchedule = EncontrarTabelaPainelFiacao(doc, panel);

                if (panelSchedule == null)
                {
                    // When several names contain the panel name, collector order decides; e.g. a
                    // panel named "QDC1" also matches a schedule named "QDC10".
                    panelSchedule = new FilteredElementCollector(doc)
                        .OfClass(typeof(Autodesk.Revit.DB.Electrical.PanelScheduleView))
                        .Cast<Autodesk.Revit.DB.Electrical.PanelScheduleView>()
                        .FirstOrDefault(x =>
                        {
                            try
                            {
                                var name = NormalizeScheduleHeader(SafeString(x.Name));
                                var panelNorm = NormalizeScheduleHeader(GetPanelName(panel));
                                return !string.IsNullOrWhiteSpace(name)
                                    && !string.IsNullOrWhiteSpace(panelNorm)
                                    && name.Contains(panelNorm);
                            }
                            catch
                            {
                                return false;
                            }
                        });
                }

                if (panelSchedule == null) return "";

                var target = NormalizeCircuitKey(circuitNumber);
                // A circuit number with no digits or separators normalizes to "" and cannot match
                // any cell.
                if (string.IsNullOrWhiteSpace(target)) return "";

                foreach (var section in new[] { SectionType.Body, SectionType.Header })
                {
                    TableSectionData data = null;
                    try { data = panelSchedule.GetTableData().GetSectionData(section); }
                    catch { data = null; }
                    if (data == null) continue;

                    int colCircuit = -1;
                    int colSecaoPreDim = -1;
                    int colSecao = -1;

                    // Only the first 26 rows are searched for headers; if no header is found
                    // there, the section is skipped.
                    for (int r = data.FirstRowNumber; r <= Math.Min(data.LastRowNumber, data.FirstRowNumber + 25); r++)
                    {
                        for (int c = data.FirstColumnNumber; c <= data.LastColumnNumber; c++)
                        {
                            var raw = SafeString(panelSchedule.GetCellText(section, r, c));
                            var norm = NormalizeScheduleHeader(raw);
                            if (string.IsNullOrWhiteSpace(norm)) continue;

                            // The first matching cell, scanning row by row and then left to right,
                            // claims each column; later matches do not move it.
                            if (colCircuit < 0 && LooksLikeCircuitHeader(norm))
                                colCircuit = c;

                            // V8.1.15:
                            // a tabela real do painel usa "Condutor pré-dimensionado".
                            // Essa coluna traz o conjunto de condutores já calculado na Fiação
                            // (ex.: 2#70 + 50N), então a seção adotada = 70 mm².
                            if (colSecaoPreDim < 0 && LooksLikePreDimensionedCableHeader(norm))
                                colSecaoPreDim = c;

                            // Mantém suporte às tabelas antigas do BELRAVEL V8.1.2.
                            if (colSecao < 0 && LooksLikeCableSizeHeader(norm))
                                colSecao = c;
                        }
                    }

                    if (colCircuit < 0) continue;
                    // A section is searched only if it has a circuit column and at least one
                    // section column.
                    if (colSecaoPreDim < 0 && colSecao < 0) continue;

                    // Starts from the first row again, so header rows are compared too; a header
                    // such as "Circuito" has no digits, normalizes to "" and never matches.
                    for (int r = data.FirstRowNumber; r <= data.LastRowNumber; r++)
                    {
                        var rawCircuit = SafeString(panelSchedule.GetCellText(section, r, colCircuit));
                        if (!CircuitCellMatches(rawCircuit, target)) continue;

                        // Prioridade 1: condutor pré-dimensionado da Fiação -> extrai seção em mm².
                        if (colSecaoPreDim >= 0)
                        {
                            var rawPreDim = SafeString(panelSchedule.GetCellText(section, r, colSecaoPreDim)).Trim();
                            var secaoPreDim = ExtrairSecaoDoCondutorPreDimensionado(rawPreDim);
                            if (!string.IsNullOrWhiteSpace(secaoPreDim))
                                return secaoPreDim;
                        }

                        // Prioridade 2: colunas antigas já com seção explícita.
                        if (colSecao >= 0)
                        {
                            var rawSecao = SafeString(panelSchedule.GetCellText(section, r, colSecao)).Trim();
                            // Passing the circuit number lets LooksLikeRealCableSize reject a cell
                            // that only repeats it.
                            if (LooksLikeRealCableSize(rawSecao, circuitNumber))
                                return rawSecao;
                        }
                    }
                }
            }
            catch
            {
            }

            return "";
        }


        /// <summary>
        /// Finds the circuit's row in a user schedule tied to the panel, then reads the section
        /// from that row. Every pre-dimensioned column found in the first 26 body rows is tried,
        /// left to right, before any explicit section column; the first usable value wins, else "".
        /// </summary>
        private string ReadCircuitCableSizeFromAnyUserSchedule(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Element panel, string circuitNumber)
        {
            if (!TryFindCircuitRowInAnyUserSchedule(doc, panel, circuitNumber,
                out var schedule, out var body, out var row, out var firstCol, out var lastCol, out var colCircuit))
                return "";

            // Busca seção do cabo na mesma linha do circuito encontrado.
            // Ordem de prioridade: Condutor pré-dimensionado (#70N, #95) > Seção do Condutor mm².
            // Caso encontre pré-dimensionado, extrai o número da seção.
            var sectionCols   = new List<int>();
            var cableSizeCols = new List<int>();

            int startRow = body.FirstRowNumber;
            for (int r = startRow; r <= Math.Min(body.LastRowNumber, startRow + 25); r++)
            {
                for (int c = firstCol; c <= lastCol; c++)
                {
                    var raw  = SafeString(schedule.GetCellText(SectionType.Body, r, c));
                    var norm = NormalizeScheduleHeader(raw);

                    // The Contains checks keep each column once, even when several header rows
                    // name it.
                    if (LooksLikePreDimensionedCableHeader(norm) && !sectionCols.Contains(c))
                        sectionCols.Add(c);
                    if (LooksLikeCableSizeHeader(norm) && !cableSizeCols.Contains(c))
                        cableSizeCols.Add(c);
                }
            }

            // Prioridade 1: vem do Condutor pré-dimensionado (#70N, #95)
            foreach (var col in sectionCols)
            {
                // The row comes from the search above, and the columns come from header cells of
                // the same schedule body.
                var rawVal    = SafeString(schedule.GetCellText(SectionType.Body, row, col)).Trim();
                var extracted = ExtrairSecaoDoCondutorPreDimensionado(rawVal);
                if (!string.IsNullOrWhiteSpace(extracted))
                    return extracted;
            }

            // Prioridade 2: coluna "Seção do Condutor Adotado (mm²)"
            foreach (var col in cableSizeCols)
            {
                var rawVal = SafeString(schedule.GetCellText(SectionType.Body, row, col)).Trim();
                if (LooksLikeRealCableSize(rawVal, circuitNumber))
                    return rawVal;
            }

            return "";
        }


        /// <summary>
        /// Finds the first body row matching the circuit in any user schedule that belongs to the
        /// panel, excluding panel schedules and templates. On success, all out values describe that schedule.
        /// </summary>
        private bool TryFindCircuitRowInAnyUserSchedule(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Element panel,
            string circuitNumber,
            out Autodesk.Revit.DB.ViewSchedule schedule,
            out Autodesk.Revit.DB.TableSectionData body,
            out int row,
            out int firstCol,
            out int lastCol,
            out int colCircuit)
        {
            schedule = null;
            body = null;
            row = -1;
            firstCol = -1;
            lastCol = -1;
            colCircuit = -1;

            if (doc == null || panel == null || string.IsNullOrWhiteSpace(circuitNumber)) return false;

            var target = NormalizeCircuitKey(circuitNumber);
            if (string.IsNullOrWhiteSpace(target)) return false;

            // Only non-template, non-panel schedules that ScheduleLikelyBelongsToPanel accepts are
            // searched, in collector order; the first schedule with a matching row wins.
            var schedules = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.ViewSchedule))
                .Cast<Autodesk.Revit.DB.ViewSchedule>()
                .Where(vs => vs != null && !vs.IsTemplate)
                .Where(vs => !(vs is Autodesk.Revit.DB.Electrical.PanelScheduleView))
                .Where(vs => ScheduleLikelyBelongsToPanel(vs, panel))
                .ToList();

            foreach (var vs in schedules)
            {
                try
                {
                    var td = vs.GetTableData();
                    var bodyData = td.GetSectionData(SectionType.Body);
                    if (bodyData == null) continue;

                    int r1 = bodyData.FirstRowNumber;
                    int r2 = bodyData.LastRowNumber;
                    int c1 = bodyData.FirstColumnNumber;
                    int c2 = bodyData.LastColumnNumber;

                    int myCol = -1;
                    // The circuit column is the first cell, in row order within the first 26 rows,
                    // that LooksLikeCircuitHeader accepts; the outer loop stops as soon as a row
                    // yields it.
                    for (int r = r1; r <= Math.Min(r2, r1 + 25); r++)
                    {
                        for (int c = c1; c <= c2; c++)
                        {
                            var raw = SafeString(vs.GetCellText(SectionType.Body, r, c));
                            var norm = NormalizeScheduleHeader(raw);
                            if (LooksLikeCircuitHeader(norm))
                            {
                                myCol = c;
                                break;
                            }
                        }
                        if (myCol >= 0) break;
                    }

                    if (myCol >= 0)
                    {
                        for (int r = r1; r <= r2; r++)
                        {
                            var raw = SafeString(vs.GetCellText(SectionType.Body, r, myCol));
                            if (!CircuitCellMatches(raw, target)) continue;

                            schedule = vs;
                            body = bodyData;
                            row = r;
                            firstCol = c1;
                            lastCol = c2;
                            colCircuit = myCol;
                            return true;
                        }
                    }

                    // A schedule that has a circuit column but no matching row is abandoned here;
                    // the cell-by-cell scan below runs only for schedules with no circuit header.
                    if (myCol >= 0) continue;

                    // Fallback genérico dentro da própria tabela: varre todas as células
                    // e aceita célula cujo número bate com o circuito.
                    for (int r = r1; r <= r2; r++)
                    {
                        for (int c = c1; c <= c2; c++)
                        {
                            // Any cell whose digits match is accepted, and its column becomes
                            // colCircuit; e.g. target "5" matches a cell "5 A".
                            var raw = SafeString(vs.GetCellText(SectionType.Body, r, c));
                            if (!CircuitCellMatches(raw, target)) continue;

                            schedule = vs;
                            body = bodyData;
                            row = r;
                            firstCol = c1;
                            lastCol = c2;
                            colCircuit = c;
                            return true;
                        }
                    }
                }
                catch
                {
                }
            }

            // On failure every out value keeps its initial null or -1.
            return false;
        }

        /// <summary>
        /// Accepts a schedule whose normalized name contains the normalized panel name, or else one
        /// with any cell in its first nine body rows that contains it. A panel whose name
        /// normalizes to "" is never matched, so no user schedule is searched for it.
        /// </summary>
        private bool ScheduleLikelyBelongsToPanel(Autodesk.Revit.DB.ViewSchedule vs, Autodesk.Revit.DB.Element panel)
        {
            if (vs == null || panel == null) return false;
            var panelName = NormalizeScheduleHeader(GetPanelName(panel));
            if (string.IsNullOrWhiteSpace(panelName)) return false;

            try { if (NormalizeScheduleHeader(vs.Name).Contains(panelName)) return true; } catch { }

            try
            {
                var body = vs.GetTableData().GetSectionData(SectionType.Body);
                if (body == null) return false;
                for (int r = body.FirstRowNumber; r <= Math.Min(body.LastRowNumber, body.FirstRowNumber + 8); r++)
                {
                    for (int c = body.FirstColumnNumber; c <= body.LastColumnNumber; c++)
                    {
                        var raw = SafeString(vs.GetCellText(SectionType.Body, r, c));
                        if (NormalizeScheduleHeader(raw).Contains(panelName)) return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// The text is normalized again here, so raw cell text also works. Examples: "Circuito"
        /// becomes CIRCUITO and "Circuit Number" becomes CIRCUITNUMBER, both accepted through
        /// CIRCUIT; "Ckt." becomes CKT, accepted by exact match; "Circ." becomes CIRC and is
        /// rejected.
        /// </summary>
        private bool LooksLikeCircuitHeader(string norm)
        {
            norm = NormalizeScheduleHeader(norm);
            if (string.IsNullOrWhiteSpace(norm)) return false;

            return norm == "CIRCUITO"
                || norm == "NUMERODOCIRCUITO"
                || norm == "NRODOCIRCUITO"
                || norm == "CKT"
                || norm.Contains("CIRCUIT");
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the second test needs both PRE and DIMENSION
        /// anywhere in the text. Example: "Condutor Pré-Dimensionado" normalizes to
        /// CONDUTORPREDIMENSIONADO and is caught by the first test.
        /// </summary>
        private bool LooksLikePreDimensionedCableHeader(string norm)
        {
            norm = NormalizeScheduleHeader(norm);
            if (string.IsNullOrWhiteSpace(norm)) return false;

            // V8.1.15:
            // coluna real da tabela de painel:
            // "Condutor Pré-Dimensionado" → normaliza para CONDUTORPREDIMENSIONADO
            // e também pode aparecer como "Pré-Dimensionado/Pre-Dimensionado".
            return norm.Contains("PREDIMENSION")
                || norm.Contains("PRE") && norm.Contains("DIMENSION")
                || norm.Contains("PREDIMENSIONADO")
                || norm.Contains("PREDIMENSIONADA")
                || norm.Contains("CONDUTORPREDIMENSIONADO")
                || norm.Contains("PRE-DIMENSION")
                || norm.Contains("PRE_DIMENSION");
        }

        /// <summary>
        /// Returns the section as "#" plus the number, with a dot turned into a comma, or "" when
        /// no number is found. The first "#number" in the text wins, so "2#95 + 2#50 N" gives "#95"
        /// and "3#2.5" gives "#2,5". Only when there is no "#" is a number followed by "mm" used,
        /// e.g. "2.5 mm²" gives "#2,5".
        /// </summary>
        private string ExtrairSecaoDoCondutorPreDimensionado(string raw)
        {
            // V8.1.17:
            // Exemplos aceitos:
            // 2 # 70 N | 50 N  -> #70
            // 2#95 + 2#50 N     -> #95
            // 3 # 50 N          -> #50
            // 70 mm²            -> #70
            try
            {
                raw = SafeString(raw).Trim();
                if (string.IsNullOrWhiteSpace(raw)) return "";

                var mHash = Regex.Match(raw, @"#\s*(?<secao>\d+(?:[\.,]\d+)?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (mHash.Success)
                    return "#" + mHash.Groups["secao"].Value.Trim().Replace(".", ",");

                var mMm = Regex.Match(raw, @"(?<secao>\d+(?:[\.,]\d+)?)\s*mm\s*(?:²|2|\^2)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (mMm.Success)
                    return "#" + mMm.Groups["secao"].Value.Trim().Replace(".", ",");

                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Headers that look pre-dimensioned are rejected first, so a column is never claimed as
        /// both kinds. Example: "Seção do Condutor Adotado (mm²)" normalizes to a text starting
        /// with SECAODOCONDUTORADOTADO and is accepted.
        /// </summary>
        private bool LooksLikeCableSizeHeader(string norm)
        {
            norm = NormalizeScheduleHeader(norm);
            if (string.IsNullOrWhiteSpace(norm)) return false;

            // V8.1.15 hierarquia de prioridade da seção:
            // 1) Condutor pré-dimensionado: tratado em LooksLikePreDimensionedCableHeader.
            // 2) Seção do Condutor Adotado: secundária/validação.
            if (norm.Contains("PREDIMENSION")
                || norm.Contains("PRE") && norm.Contains("DIMENSION")
                || norm.Contains("PRE-DIMENSION")
                || norm.Contains("PRE_DIMENSION"))
                return false;

            return norm.Contains("SECAODOCONDUTORADOTADO")
                || norm.Contains("SECAODOCONDUTOR")
                || norm.Contains("SECAOCONDUTOR")
                || norm.Contains("CONDUTORADOTADO")
                || norm.Contains("TAMANHODOCABO")
                || norm.Contains("TAMANHOCABO")
                || norm.Contains("WIRESIZE")
                || norm.Contains("CABO") && norm.Contains("MM2")
                || norm.Contains("CONDUTOR") && (norm.Contains("SECAO") || norm.Contains("SIZE"));
        }

        /// <summary>
        /// Same check with no circuit number, so only the generic shape tests apply.
        /// </summary>
        private bool LooksLikeCableSizeValue(string raw)
        {
            return LooksLikeRealCableSize(raw, "");
        }

        /// <summary>
        /// Decides whether a cell holds a real section rather than a circuit number or a bare
        /// count. Traced examples: "#3" and "#70" are rejected because the part after # has at most
        /// two digits; "#120" passes as # with at least two digits; "70" fails as a short all-digit
        /// value; "120" fails for lacking mm2, comma, dot or #; "70 mm²" and "2,5" pass. With
        /// circuit "3", the texts "3" and "3B" are rejected as the circuit itself.
        /// </summary>
        private bool LooksLikeRealCableSize(string raw, string circuitNumber)
        {
            raw = SafeString(raw).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // V8.1.17: rejeita valores que são apenas o próprio número do circuito
            // (ex.: "3", "#3" ou "3A") para não tomá-los como seção.

            if (raw.StartsWith("#"))
            {
                var sec = raw.Substring(1).Trim();
                if (sec.All(char.IsDigit) && sec.Length <= 2) return false;
            }

            var upper = raw.ToUpperInvariant();
            var targetKey = NormalizeCircuitKey(circuitNumber);
            var compactRaw = upper.Replace(" ", "");
            var compactCircuit = SafeString(targetKey).ToUpperInvariant().Replace(" ", "");

            if (!string.IsNullOrWhiteSpace(compactCircuit))
            {
                if (compactRaw == compactCircuit) return false;
                if (compactRaw == "#" + compactCircuit) return false;
                if (compactRaw == compactCircuit + "A" || compactRaw == compactCircuit + "B" || compactRaw == compactCircuit + "C") return false;
            }

            var digitsOnly = new string(raw.Where(char.IsDigit).ToArray());
            if (raw.All(char.IsDigit) && digitsOnly.Length <= 2) return false;
            if (!raw.Any(char.IsDigit)) return false;

            return upper.Contains("MM2")
                || upper.Contains("MM²")
                || upper.Contains(",")
                || upper.Contains(".")
                || upper.StartsWith("#") && digitsOnly.Length >= 2;
        }

        /// <summary>
        /// Keeps only digits and the separators , ; - /, so letters, spaces and "#" vanish.
        /// Examples: "C-12 A" gives "-12", "27, 28-29" gives "27,28-29", "QDC" gives "".
        /// </summary>
        private string NormalizeCircuitKey(string raw)
        {
            raw = SafeString(raw);
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var sb = new StringBuilder();
            foreach (var ch in raw)
            {
                if (char.IsDigit(ch) || ch == ',' || ch == ';' || ch == '-' || ch == '/')
                    sb.Append(ch);
            }
            var s = sb.ToString().Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            return s;
        }

        /// <summary>
        /// The target is expected to be already passed through NormalizeCircuitKey; the cell is
        /// normalized here. After the exact comparison, all separators are turned into commas and
        /// doubled commas collapsed, so "27;28/29" matches "27,28-29". A shared digit is not
        /// enough: "15" never matches "5".
        /// </summary>
        private bool CircuitCellMatches(string rawCircuit, string target)
        {
            var raw = SafeString(rawCircuit);
            if (string.IsNullOrWhiteSpace(raw) || string.IsNullOrWhiteSpace(target)) return false;

            var normalized = NormalizeCircuitKey(raw);
            if (string.IsNullOrWhiteSpace(normalized)) return false;

            // Match exato.
            if (string.Equals(normalized, target, StringComparison.OrdinalIgnoreCase)) return true;

            // Aceita 5 / #5 / 5 A.
            var compact = normalized.Replace(" ", "");
            var compactTarget = target.Replace(" ", "");
            if (string.Equals(compact, compactTarget, StringComparison.OrdinalIgnoreCase)) return true;

            // Trecho/lista tipo 27,28-29 ou 130,131-132: compara normalizado sem espaços.
            var compactNormalizedList = compact.Replace("-", ",").Replace("/", ",").Replace(";", ",");
            while (compactNormalizedList.Contains(",,")) compactNormalizedList = compactNormalizedList.Replace(",,", ",");

            var compactTargetList = compactTarget.Replace("-", ",").Replace("/", ",").Replace(";", ",");
            while (compactTargetList.Contains(",,")) compactTargetList = compactTargetList.Replace(",,", ",");

            return string.Equals(compactNormalizedList, compactTargetList, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Upper-cases in the invariant culture, folds the listed accented capitals to plain
        /// letters and drops every character that is not a letter or digit. Examples: "Nro. do
        /// Circuito" gives NRODOCIRCUITO and "Seção" gives SECAO. Letters outside the list, such as
        /// Ñ, are kept as they are.
        /// </summary>
        private string NormalizeScheduleHeader(string s)
        {
            s = SafeString(s).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(s)) return "";

            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                switch (ch)
                {
                    // Lower-case accented letters reach this switch already upper-cased, so only
                    // capitals need listing.
                    case 'À':
                    case 'Á':
                    case 'Â':
                    case 'Ã':
                    case 'Ä':
                        sb.Append('A');
                        continue;
                    case 'È':
                    case 'É':
                    case 'Ê':
                    case 'Ë':
                        sb.Append('E');
                        continue;
                    case 'Ì':
                    case 'Í':
                    case 'Î':
                    case 'Ï':
                        sb.Append('I');
                        continue;
                    case 'Ò':
                    case 'Ó':
                    case 'Ô':
                    case 'Õ':
                    case 'Ö':
                        sb.Append('O');
                        continue;
                    case 'Ù':
                    case 'Ú':
                    case 'Û':
                    case 'Ü':
                        sb.Append('U');
                        continue;
                    case 'Ç':
                        sb.Append('C');
                        continue;
                }

                if (char.IsLetterOrDigit(ch) )
                    sb.Append(ch);
            }

            return sb.ToString();
        }
    }
}
