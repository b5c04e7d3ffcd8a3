/*
 * Collects the electrical-equipment panels of a Revit document into the report data and decodes
 * the protection and sizing records that are stored on panels and circuits. ColetarPaineis fills
 * one PainelInfo per panel from named parameters, falls back to partial-name searches, merges the
 * panel's stored DPS and IDR records, and keeps only panels that feed a circuit or carry data,
 * sorted by name. The circuit readers take the same path on a CircuitoInfo: look up a schema by
 * GUID, fetch the entity, split its string field on tabs, and check a version tag and a minimum
 * field count before reading any index. Values land either in typed fields or, through
 * DefinirBelravel, as text entries in a ParametrosBelravel dictionary. A missing schema, an absent
 * entity or a wrong tag returns without changes, and exceptions are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        private static void ColetarPaineis(Document doc, DadosMemorial dados)
        {
            // Takes every element instance, never type, of the electrical-equipment category. It
            // logs the count as an invariant-culture diagnostic entry before any panel is
            // processed, so the count includes panels that are later filtered out.
            var paineis = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .ToElements()
                .ToList(); AdicionarDiagnostico(dados, "COLETOR", "OST_ElectricalEquipment", paineis.Count.ToString(CultureInfo.InvariantCulture)); foreach (var painel in paineis)
            {
                // A PainelInfo is built for every collected panel, but it reaches dados.Paineis
                // only if the test at the end of the loop passes.
                var info = new PainelInfo();
                // Candidate parameter names are passed in a fixed order, covering English and
                // Portuguese spellings and the mark; if the result is blank, the element's own
                // Name is used so that every kept panel has a name to sort on.
                info.Nome = PrimeiroTexto(painel, new[] { "Panel Name", "Nome do painel", "Nome do Painel", "Marca", "Mark" });
                if (string.IsNullOrWhiteSpace(info.Nome))
                    info.Nome = painel.Name;

                info.FamiliaTipo = ObterFamiliaTipo(painel);
                info.Sistema = PrimeiroTexto(painel, new[] { "Distribution System", "Sistema de distribuição", "Sistema de Distribuição" });
                info.AlimentadoPor = PrimeiroTexto(painel, new[] { "Alimentado por", "Fed From" });
                // The BELRAVEL shared parameters, with both dash variants, come before the built-in
                // load parameters. The BELRAVEL calculation therefore takes priority over the values
                // Revit computes.
                info.PotenciaInstaladaVa = PrimeiroNumero(painel, new[] { "BELRAVEL — Potência Instalada a Jusante (VA)", "BELRAVEL - Potência Instalada a Jusante (VA)", "Total Connected", "Carga conectada" });
                info.PotenciaDemandadaVa = PrimeiroNumero(painel, new[] { "BELRAVEL — Potência Demandada (VA)", "BELRAVEL - Potência Demandada (VA)", "Total Demand", "Demanda estimada" });
                // The demand factor and the fields down to the feeder section list only the
                // prefixed names, in em-dash, hyphen and "Entrada" variants, with no built-in
                // Revit parameter behind them; a panel without them reads as zero and goes to the
                // term fallbacks below.
                info.FatorDemanda = PrimeiroNumero(painel, new[] { "BELRAVEL — Fator de Demanda", "BELRAVEL - Fator de Demanda", "BELRAVEL — Entrada — Fator de Demanda" });
                info.CorrenteInstaladaA = PrimeiroNumero(painel, new[] { "BELRAVEL — Corrente Instalada do Alimentador (A)", "BELRAVEL - Corrente Instalada do Alimentador (A)", "BELRAVEL — Entrada — Corrente Instalada (A)" });
                info.CorrenteProjetoA = PrimeiroNumero(painel, new[] { "BELRAVEL — Corrente de Projeto do Alimentador (A)", "BELRAVEL - Corrente de Projeto do Alimentador (A)", "BELRAVEL — Entrada — Corrente de Projeto (A)" });
                info.DisjuntorGeralA = PrimeiroNumero(painel, new[] { "BELRAVEL — Disjuntor Geral Adotado (A)", "BELRAVEL - Disjuntor Geral Adotado (A)", "BELRAVEL — Entrada — Disjuntor Geral Adotado (A)" });
                info.SecaoAlimentadorMm2 = PrimeiroNumero(painel, new[] { "BELRAVEL — Seção do Alimentador Adotada (mm²)", "BELRAVEL - Seção do Alimentador Adotada (mm²)", "BELRAVEL — Entrada — Seção das Fases (mm²)" });

                // Exact utility parameter names are tried first. The broader search by the single
                // term is used only when all of them come back blank.
                info.Concessionaria = PrimeiroTexto(painel, new[] { "BELRAVEL — Entrada — Concessionária", "BELRAVEL - Entrada - Concessionária", "BELRAVEL — Concessionária", "BELRAVEL - Concessionária", "Concessionária", "Concessionaria" });
                if (string.IsNullOrWhiteSpace(info.Concessionaria))
                    info.Concessionaria = PrimeiroTextoPorTermos(painel, new[] { "CONCESSION" });
                info.RegraDemanda = PrimeiroTexto(painel, new[] { "BELRAVEL — Regra de Demanda", "BELRAVEL - Regra de Demanda", "BELRAVEL — Entrada — Regra" });

                // Se os parâmetros compartilhados estiverem vazios, tenta identificar
                // parâmetros de outra versão ou de outro arquivo por nomes parciais do BELRAVEL.
                if (info.PotenciaInstaladaVa <= 0)
                    info.PotenciaInstaladaVa = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "POTENCIA", "INSTAL" });
                // Each numeric fallback runs only when the value read so far is zero or negative,
                // so a negative parameter value is treated the same as a missing one.
                if (info.PotenciaDemandadaVa <= 0)
                    info.PotenciaDemandadaVa = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "POTENCIA", "DEMAND" });
                if (info.FatorDemanda <= 0)
                    info.FatorDemanda = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "FATOR", "DEMANDA" });
                if (info.CorrenteInstaladaA <= 0)
                    info.CorrenteInstaladaA = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "CORRENTE", "INSTAL" });
                if (info.CorrenteProjetoA <= 0)
                    info.CorrenteProjetoA = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "CORRENTE", "PROJETO" });
                if (info.DisjuntorGeralA <= 0)
                    info.DisjuntorGeralA = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "DISJUNTOR", "GERAL" });
                if (info.SecaoAlimentadorMm2 <= 0)
                {
                    // The feeder section gets two term searches: feeder terms first, then
                    // phase-section terms, matching the "Seção das Fases" name used by the
                    // entrance variant above.
                    info.SecaoAlimentadorMm2 = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "SECAO", "ALIMENTADOR" });
                    if (info.SecaoAlimentadorMm2 <= 0)
                        info.SecaoAlimentadorMm2 = PrimeiroNumeroPorTermos(painel, new[] { "BELRAVEL", "SECAO", "FASES" });
                }
                if (string.IsNullOrWhiteSpace(info.RegraDemanda))
                {
                    // The rule text gets the same two-stage search: prefix plus rule first, then
                    // rule plus demand without the prefix.
                    info.RegraDemanda = PrimeiroTextoPorTermos(painel, new[] { "BELRAVEL", "REGRA" });
                    if (string.IsNullOrWhiteSpace(info.RegraDemanda))
                        info.RegraDemanda = PrimeiroTextoPorTermos(painel, new[] { "REGRA", "DEMANDA" });
                }

                if (string.IsNullOrWhiteSpace(info.Concessionaria))
                {
                    // When no utility was found, the normalized rule text is tested against a
                    // chain of substring terms. The first match sets a fixed display name, so when
                    // the text contains several terms the earliest test wins. With no match,
                    // Concessionaria stays blank.
                    var regraCatalogo = Normalizar(info.RegraDemanda);
                    if (regraCatalogo.Contains("ENERGISA")) info.Concessionaria = "Grupo Energisa";
                    else if (regraCatalogo.Contains("NEOENERGIA")) info.Concessionaria = "Neoenergia";
                    else if (regraCatalogo.Contains("EQUATORIAL")) info.Concessionaria = "Equatorial Energia";
                    else if (regraCatalogo.Contains("CEMIG")) info.Concessionaria = "Cemig";
                    else if (regraCatalogo.Contains("COPEL")) info.Concessionaria = "Copel";
                    else if (regraCatalogo.Contains("CELESC")) info.Concessionaria = "Celesc";
                    else if (regraCatalogo.Contains("ENEL")) info.Concessionaria = "Enel";
                    else if (regraCatalogo.Contains("CPFL") || regraCatalogo.Contains("RGE")) info.Concessionaria = "CPFL/RGE";
                    else if (regraCatalogo.Contains("LIGHT")) info.Concessionaria = "Light";
                    else if (regraCatalogo.Contains("EDP")) info.Concessionaria = "EDP";
                }
                info.DpsTipo = PrimeiroTexto(painel, new[] { "BELRAVEL — DPS Tipo", "BELRAVEL - DPS Tipo", "DPS Tipo" });
                info.DpsUcV = PrimeiroNumero(painel, new[] { "BELRAVEL — DPS Uc (V)", "BELRAVEL - DPS Uc (V)", "DPS Uc (V)" });
                info.DpsInKa = PrimeiroNumero(painel, new[] { "BELRAVEL — DPS In (kA)", "BELRAVEL - DPS In (kA)", "DPS In (kA)" });
                info.DpsImaxKa = PrimeiroNumero(painel, new[] { "BELRAVEL — DPS Imax (kA)", "BELRAVEL - DPS Imax (kA)", "DPS Imax (kA)" });
                // This DPS flag is provisional. It needs a type plus at least one positive rating,
                // so a type with Uc 275 gives true, and a type with all three ratings at zero
                // gives false. The stored record read at the next call can replace it.
                info.UsaDps = !string.IsNullOrWhiteSpace(info.DpsTipo) && (info.DpsUcV > 0 || info.DpsInKa > 0 || info.DpsImaxKa > 0);
                // The generic BELRAVEL parameters are copied first, so that the values from the stored
                // protection records written next take precedence for the same keys.
                CopiarParametrosBelravel(painel, info.ParametrosBelravel);
                // Reads the stored DPS and IDR records. A valid DPS record overwrites the flag and
                // the four DPS values read from parameters above.
                LerMetadadosProtecoesPainel(painel, info);

                // O campo Alimentado por pode estar vazio mesmo quando o painel foi
                // usado nos circuitos. Portanto, o vínculo com circuitos também
                // inclui o painel no memorial.
                bool painelUsadoEmCircuito = TemCircuitoAssociado(doc, painel.Id);

                // Counts as panel data: system, feed, loads, currents, breaker, section, active
                // DPS, utility and rule. A name, family type, demand factor or DPS type alone does
                // not make a panel kept.
                bool temDadosBelravel = !string.IsNullOrWhiteSpace(info.Sistema)
                    || !string.IsNullOrWhiteSpace(info.AlimentadoPor)
                    || info.PotenciaInstaladaVa > 0
                    || info.PotenciaDemandadaVa > 0
                    || info.CorrenteInstaladaA > 0
                    || info.CorrenteProjetoA > 0
                    || info.DisjuntorGeralA > 0
                    || info.SecaoAlimentadorMm2 > 0
                    || info.UsaDps
                    || !string.IsNullOrWhiteSpace(info.Concessionaria)
                    || !string.IsNullOrWhiteSpace(info.RegraDemanda);

                // A panel is kept when a circuit uses it, even if every data field is empty, or
                // when it carries data without any circuit.
                if (painelUsadoEmCircuito || temDadosBelravel)
                    dados.Paineis.Add(info);
            }

            // Sorting runs once, after filtering, by name with current-culture case-insensitive
            // comparison, so "qd-1" and "QD-1" sort as equals.
            dados.Paineis.Sort((a, b) => string.Compare(a.Nome, b.Nome, StringComparison.CurrentCultureIgnoreCase));
        }

        private static bool TemCircuitoAssociado(Document doc, ElementId painelId)
        {
            try
            {
                // Each system is cast to MEPSystem and matched on its base equipment's id; systems
                // with no base equipment are skipped. The collection is queried again on every
                // call, and any exception, such as a failed cast, makes the panel count as unused.
                return ColetarSistemasEletricos(doc).Any(x => ((MEPSystem)x).BaseEquipment != null && ((MEPSystem)x).BaseEquipment.Id == painelId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the stored cable-sizing record of a circuit and copies only the insulation and
        /// ambient temperatures into the circuit info.
        /// </summary>
        private static void LerMetadadosDimensionamento(Element circuito, CircuitoInfo info)
        {
            if (circuito == null || info == null)
                return;

            try
            {
                // Schema.Lookup returns null when no schema with this GUID exists in the session.
                // The method then returns and the info keeps its current values.
                var schema = Schema.Lookup(new Guid("2A9A3D87-1D7A-4E39-83F2-9D2EA9F84E61"));
                var field = schema != null ? schema.GetField("DadosTipoCabo") : null;
                if (schema == null || field == null)
                    return;

                var entity = circuito.GetEntity(schema);
                // GetEntity returns an entity that is not valid when the element has no data under
                // this schema, so circuits never processed by the sizing step are skipped here.
                if (!entity.IsValid())
                    return;

                var valor = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(valor))
                    return;

                var partes = valor.Split('\t');
                // The record must start with its version tag (case-insensitive) and have at least
                // ten tab-separated fields; otherwise nothing is read.
                if (partes.Length < 10 || !string.Equals(partes[0], "BELRAVEL_CABO_V1", StringComparison.OrdinalIgnoreCase))
                    return;

                double temperaturaIsolacao = 0;
                double temperaturaAmbiente = 0;
                if (partes.Length > 6)
                    double.TryParse(partes[6], NumberStyles.Float, CultureInfo.InvariantCulture, out temperaturaIsolacao);
                if (partes.Length > 9)
                    double.TryParse(partes[9], NumberStyles.Float, CultureInfo.InvariantCulture, out temperaturaAmbiente);

                // Only positive parsed temperatures overwrite the info. For fields 6 and 9 holding
                // "70" and "30", insulation becomes 70 and ambient 30. A blank or unparseable
                // field parses as 0 and leaves the existing value in place.
                if (temperaturaAmbiente > 0)
                    info.TemperaturaAmbienteC = temperaturaAmbiente;
                if (temperaturaIsolacao > 0)
                    info.TemperaturaIsolacaoC = temperaturaIsolacao;
            }
            catch
            {
                // Metadado de versões antigas ausente; recuo preservado.
            }
        }

        /// <summary>
        /// Reads the stored grouping record of a circuit: the number of grouped circuits and the
        /// grouping factor.
        /// </summary>
        private static void LerMetadadosFca(Element circuito, CircuitoInfo info)
        {
            if (circuito == null || info == null)
                return;
            try
            {
                var schema = Schema.Lookup(new Guid("7C2AA52E-46D5-49ED-B5C0-4BB18C1D31A6"));
                var field = schema != null ? schema.GetField("DadosFca") : null;
                if (schema == null || field == null)
                    return;
                var entity = circuito.GetEntity(schema);
                if (!entity.IsValid())
                    return;
                var valor = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(valor))
                    return;
                var partes = valor.Split('\t');
                // At least three fields are needed, the tag plus the count at index 1 and the
                // factor at index 2. Further fields are ignored.
                if (partes.Length < 3 || !string.Equals(partes[0], "BELRAVEL_FCA_V1", StringComparison.OrdinalIgnoreCase))
                    return;
                int quantidade = 0;
                double fca = 0;
                int.TryParse(partes[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out quantidade);
                double.TryParse(partes[2], NumberStyles.Float, CultureInfo.InvariantCulture, out fca);
                // As with the temperatures, zero or unparseable values do not overwrite. A record
                // "tag\t4\t0.65" sets QuantidadeAgrupada 4 and Fca 0.65.
                if (quantidade > 0)
                    info.QuantidadeAgrupada = quantidade;
                if (fca > 0)
                    info.Fca = fca;
            }
            catch
            {
                // Metadado preservado; anexos antigos não possuem agrupamento salvo.
            }
        }

        /// <summary>
        /// Reads the stored residual-current protection record of a circuit into the IDR fields of
        /// the circuit info.
        /// </summary>
        private static void LerMetadadosProtecaoIdr(Element circuito, CircuitoInfo info)
        {
            if (circuito == null || info == null)
                return;
            try
            {
                var schema = Schema.Lookup(new Guid("7C2467E5-1D88-4F49-AC36-89E3A7A4E821"));
                var field = schema != null ? schema.GetField("DadosProtecaoIdr") : null;
                if (schema == null || field == null)
                    return;
                var entity = circuito.GetEntity(schema);
                if (!entity.IsValid())
                    return;
                // A null field value becomes an empty string, which splits into one part and fails
                // the length check below.
                var partes = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                // Nine fields are required, indexes 0 to 8. Indexes 9 to 11 are optional, so
                // shorter records of the same tag still load.
                if (partes.Length < 9 || !string.Equals(partes[0], "BELRAVEL_IDR_V1", StringComparison.OrdinalIgnoreCase))
                    return;
                // Flags are true only for the exact text "1"; "0", "true" or blank all give false.
                info.IdrConfigurado = partes[1] == "1";
                info.UsaIdr = partes[2] == "1";
                info.ModoIdr = partes[3];
                int grupo = 0;
                // Unlike the temperature and grouping readers, every numeric field here is
                // assigned even when parsing fails, so an unparseable group, current, sensitivity
                // or pole count overwrites the info with 0.
                int.TryParse(partes[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out grupo);
                info.GrupoIdr = grupo;
                double corrente = 0;
                double.TryParse(partes[5], NumberStyles.Float, CultureInfo.InvariantCulture, out corrente);
                info.CorrenteIdrA = corrente;
                double sensibilidade = 0;
                double.TryParse(partes[6], NumberStyles.Float, CultureInfo.InvariantCulture, out sensibilidade);
                info.SensibilidadeIdrMa = sensibilidade;
                info.TipoIdr = partes[7];
                int polos = 0;
                int.TryParse(partes[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out polos);
                info.PolosIdr = polos;
                double tensaoNominal = 0;
                // When index 9 is absent, the nominal voltage is written as 0, and when 10 or 11
                // is absent, origin and status are set to empty strings.
                if (partes.Length > 9)
                    double.TryParse(partes[9], NumberStyles.Float, CultureInfo.InvariantCulture, out tensaoNominal);
                info.TensaoNominalIdrV = tensaoNominal;
                info.OrigemIdr = partes.Length > 10 ? partes[10] : string.Empty;
                info.StatusIdr = partes.Length > 11 ? partes[11] : string.Empty;
            }
            catch
            {
                // Anexos antigos não possuem esta chave; comportamento preservado.
            }
        }

        /// <summary>
        /// Writes one entry into a parameter dictionary. A null dictionary or a blank key is
        /// ignored, a null value is stored as an empty string, and a later write to the same key
        /// replaces the earlier one.
        /// </summary>
        private static void DefinirBelravel(Dictionary<string, string> destino, string chave, string valor)
        {
            if (destino == null || string.IsNullOrWhiteSpace(chave)) return;
            destino[chave] = valor ?? string.Empty;
        }

        private static void DefinirBelravel(Dictionary<string, string> destino, string chave, double valor)
        {
            // Numbers are written in invariant culture with up to eight decimals and no trailing
            // zeros, so 12.5 becomes "12.5" and 3.0 becomes "3".
            DefinirBelravel(destino, chave, valor.ToString("0.########", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Decodes the panel's stored DPS record and main-IDR record. Typed DPS fields are set on
        /// the info, and everything else is added as text entries to its parameter dictionary.
        /// </summary>
        private static void LerMetadadosProtecoesPainel(Element painel, PainelInfo info)
        {
            if (painel == null || info == null) return;

            try
            {
                var schema = Schema.Lookup(new Guid("9C5C8B4E-6F3C-46A4-9E2B-39E82A4B738D"));
                var field = schema != null ? schema.GetField("DadosDpsCompleto") : null;
                var entity = schema != null && field != null ? painel.GetEntity(schema) : null;
                // The entity is null only when the schema or the field is missing, and those
                // conditions are tested first, so IsValid is never called on null.
                if (schema != null && field != null && entity.IsValid())
                {
                    var partes = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                    // Two layouts are accepted: the newer tag with at least 24 fields and the
                    // older tag with at least 13. Both share indexes 1 to 11.
                    bool ok24 = partes.Length >= 24 && string.Equals(partes[0], "BELRAVEL_DPS_COMPLETO_V3", StringComparison.OrdinalIgnoreCase);
                    bool ok13 = partes.Length >= 13 && string.Equals(partes[0], "BELRAVEL_DPS_COMPLETO_V2", StringComparison.OrdinalIgnoreCase);
                    if (ok24 || ok13)
                    {
                        info.UsaDps = partes[1] == "1";
                        info.DpsTipo = partes[2] ?? string.Empty;
                        // TryParse writes straight into the info fields and sets them to 0 on
                        // failure, so a blank rating in a valid record erases any value read from
                        // parameters.
                        double.TryParse(partes[3], NumberStyles.Float, CultureInfo.InvariantCulture, out info.DpsUcV);
                        double.TryParse(partes[4], NumberStyles.Float, CultureInfo.InvariantCulture, out info.DpsInKa);
                        double.TryParse(partes[5], NumberStyles.Float, CultureInfo.InvariantCulture, out info.DpsImaxKa);
                        // For the newer layout the four keys come from indexes 20 to 23. For the
                        // older one they come from 6, 7, 8 and 10, so a 13-field record maps Up to
                        // index 6 and the backup protection to index 10.
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_UP", partes.Length > 20 ? partes[20] : partes[6]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_POLOS", partes.Length > 21 ? partes[21] : partes[7]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_LIGACAO", partes.Length > 22 ? partes[22] : partes[8]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_RETAGUARDA", partes.Length > 23 ? partes[23] : partes[10]);
                        // The distance is taken from index 11 in both layouts.
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_DISTANCIA", partes[11]);
                        // Catalogue fields at indexes 13 to 19 exist only in the 24-field layout;
                        // index 12 is not copied in either layout.
                        if (ok24)
                        {
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_FABRICANTE", partes[13]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_LINHA", partes[14]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_MODELO", partes[15]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_STATUS", partes[16]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_FONTE", partes[17]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_GRUPO_COORDENACAO", partes[18]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_DPS_COORDENACAO", partes[19]);
                        }
                    }
                }
            }
            catch { }

            // This block has its own try, so a failure while decoding the DPS record does not stop
            // the IDR record from being read.
            try
            {
                var schema = Schema.Lookup(new Guid("D2A9DAA1-0B58-4D52-8A2B-0EAC1F279B41"));
                var field = schema != null ? schema.GetField("DadosIdrPrincipal") : null;
                var entity = schema != null && field != null ? painel.GetEntity(schema) : null;
                if (schema != null && field != null && entity.IsValid())
                {
                    var partes = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                    // The newer IDR layout needs 18 fields and the older one 5. Both carry use,
                    // current, sensitivity and class at indexes 1 to 4.
                    bool ok18 = partes.Length >= 18 && string.Equals(partes[0], "BELRAVEL_IDR_PRINCIPAL_V3", StringComparison.OrdinalIgnoreCase);
                    bool ok5 = partes.Length >= 5 && string.Equals(partes[0], "BELRAVEL_IDR_PRINCIPAL_V2", StringComparison.OrdinalIgnoreCase);
                    if (ok18 || ok5)
                    {
                        // Values are copied as raw text without parsing, so the dictionary keeps
                        // the stored formatting.
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_USAR_IDR", partes[1]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_CORRENTE", partes[2]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_SENSIBILIDADE", partes[3]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_CLASSE", partes[4]);
                        // Indexes 5 to 13 hold catalogue data and are read only from the 18-field
                        // layout; indexes 14 to 17 are not copied.
                        if (ok18)
                        {
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_FABRICANTE", partes[5]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_LINHA", partes[6]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_MODELO", partes[7]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_STATUS", partes[8]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_FONTE", partes[9]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_CORRENTE_CATALOGO", partes[10]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_POLOS", partes[11]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_TENSAO", partes[12]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_IDR_CLASSE_CATALOGO", partes[13]);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies a circuit's stored short-circuit and selectivity/cascade records into its
        /// parameter dictionary as text, each record inside its own try block.
        /// </summary>
        private static void LerMetadadosCurtoECoordenacao(Element circuito, CircuitoInfo info)
        {
            if (circuito == null || info == null) return;
            try
            {
                var schema = Schema.Lookup(new Guid("87B1EB93-F2CB-48D8-BC9C-FDD9B2465D45"));
                var field = schema != null ? schema.GetField("DadosCurtoCircuito") : null;
                var entity = schema != null && field != null ? circuito.GetEntity(schema) : null;
                if (schema != null && field != null && entity.IsValid())
                {
                    var partes = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                    // Only the newer short-circuit layout with at least 22 fields is accepted.
                    // Indexes 3 to 21 map one-to-one to the keys below, and indexes 1 and 2 are
                    // not copied.
                    if (partes.Length >= 22 && string.Equals(partes[0], "BELRAVEL_CURTO_CIRCUITO_V3", StringComparison.OrdinalIgnoreCase))
                    {
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_TENSAO", partes[3]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_COMPRIMENTO", partes[4]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_SECAO", partes[5]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_Z_PAINEL", partes[6]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_R_CIRCUITO", partes[7]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_X_CIRCUITO", partes[8]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_Z_CIRCUITO", partes[9]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_Z_TOTAL", partes[10]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_ICC_MAXIMA", partes[11]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_ICC_MINIMA", partes[12]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_STATUS", partes[13]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_CURVA", partes[14]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_ICN_ICU", partes[15]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_RESULTADO_INTERRUPCAO", partes[16]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_DISJUNTOR", partes[17]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_MULTIPLO_MAGNETICO", partes[18]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_IA_MAGNETICA", partes[19]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_RELACAO_ICC_IN", partes[20]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CURTO_RESULTADO_DESLIGAMENTO", partes[21]);
                    }
                }
            }
            catch { }

            // A failure in the short-circuit block is already swallowed, so this selectivity read
            // still runs.
            try
            {
                var schema = Schema.Lookup(new Guid("4D2F2C93-9C71-46ED-A358-BC70D53C87BB"));
                var field = schema != null ? schema.GetField("DadosSelectividade") : null;
                var entity = schema != null && field != null ? circuito.GetEntity(schema) : null;
                if (schema != null && field != null && entity.IsValid())
                {
                    var partes = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                    // The newer layout needs 37 fields and the older one 24. The older layout
                    // supplies indexes 12, 13 and 15 to 21, all below its minimum length.
                    bool okSel = partes.Length >= 37 && string.Equals(partes[0], "BELRAVEL_SELETIVIDADE_V3", StringComparison.OrdinalIgnoreCase);
                    bool okSelAntigo = partes.Length >= 24 && string.Equals(partes[0], "BELRAVEL_SELETIVIDADE_V2", StringComparison.OrdinalIgnoreCase);
                    if (okSel || okSelAntigo)
                    {
                        // Keys are filled out of index order: the upstream and downstream models
                        // come from 15 and 17, and the result and status from 12 and 13. Index 14,
                        // 16 and 22 to 23 are not copied.
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SEL_MODELO_MONTANTE", partes[15]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SEL_MODELO_JUSANTE", partes[17]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SELETIVIDADE_RESULTADO", partes[12]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SELETIVIDADE_STATUS", partes[13]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SEL_TENSAO_TABELA", partes[18]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SELETIVIDADE_TIPO", partes[19]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SELETIVIDADE_LIMITE", partes[20]);
                        DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SELETIVIDADE_FONTE", partes[21]);
                        // Cascade fields at indexes 24 to 34 exist only in the 37-field layout.
                        if (okSel)
                        {
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_SEL_TENSAO_CIRCUITO", partes[24]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_RESULTADO", partes[25]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_STATUS", partes[26]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_FABRICANTE", partes[27]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_MODELO_MONTANTE", partes[28]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_MODELO_JUSANTE", partes[29]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CAS_TENSAO_TABELA", partes[30]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_CAPACIDADE", partes[31]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_FONTE", partes[32]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_DIAGNOSTICO", partes[33]);
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CASCATA_COMPROVADA", partes[34]);
                            // This key is filled from the same position as BELRAVEL_SEL_TENSAO_CIRCUITO
                            // above.
                            DefinirBelravel(info.ParametrosBelravel, "BELRAVEL_CAS_TENSAO_CIRCUITO", partes[24]);
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the stored circuit-report record: the outer cable diameter, the outer area and, in
        /// the newer layout, the conductor manufacturer.
        /// </summary>
        private static void LerMetadadosMemorialCircuito(Element circuito, CircuitoInfo info)
        {
            if (circuito == null || info == null) return;
            try
            {
                var schema = Schema.Lookup(new Guid("E48C8C29-EBB8-45EA-A164-134AB5DA9C61"));
                var field = schema != null ? schema.GetField("DadosMemorialCircuito") : null;
                var entity = schema != null && field != null ? circuito.GetEntity(schema) : null;
                if (schema == null || field == null || !entity.IsValid()) return;
                var partes = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                // The tags differ, so at most one of the two flags is true. The newer layout needs
                // four fields and the older three.
                bool ok4 = partes.Length >= 4 && string.Equals(partes[0], "BELRAVEL_MEM_CIRCUIT_V2", StringComparison.OrdinalIgnoreCase);
                bool ok3 = partes.Length >= 3 && string.Equals(partes[0], "BELRAVEL_MEM_CIRCUIT_V1", StringComparison.OrdinalIgnoreCase);
                if (!ok3 && !ok4) return;
                // Zero or unparseable diameter and area leave the info unchanged. A record
                // "tag\t12.4\t120.8" sets 12.4 mm and 120.8 mm².
                double diametro = 0, area = 0;
                double.TryParse(partes[1], NumberStyles.Float, CultureInfo.InvariantCulture, out diametro);
                double.TryParse(partes[2], NumberStyles.Float, CultureInfo.InvariantCulture, out area);
                if (diametro > 0) info.DiametroExternoCaboMm = diametro;
                if (area > 0) info.AreaExternaCaboMm2 = area;
                // The manufacturer is taken only from the newer layout and only when index 3 is
                // not blank, so a blank field keeps any name already in the info.
                if (ok4 && !string.IsNullOrWhiteSpace(partes[3])) info.FabricanteCondutor = partes[3];
            }
            catch { }
        }
    }
}
