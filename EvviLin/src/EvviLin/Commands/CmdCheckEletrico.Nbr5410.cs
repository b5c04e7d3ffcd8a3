/*
 * Runs basic electrical checks in the spirit of NBR 5410 over a Revit document and appends
 * informational or attention alerts to the Alertas list of a shared CheckEletricoResultado.
 * VerificarNbr5410Basico calls five checks in a fixed order over circuits, fixtures and equipment.
 * Each check reads the first filled parameter from a list of candidate names and raises an alert
 * when data are missing or look inconsistent. Extensible-storage records can stand in for
 * parameters: a valid project sizing snapshot turns off the current/breaker/cable comparison, and
 * a BELRAVEL IDR record on a circuit counts as residual-current protection. Two further checks
 * look for conduit ends with no valid connection and for circuited elements with no conduit nearby
 * in plan. Every method catches its own exceptions, so a failure in one check keeps the alerts
 * already added.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using DrawingPixelFormat = System.Drawing.Imaging.PixelFormat;
using DrawingImageLockMode = System.Drawing.Imaging.ImageLockMode;
using MsgPadding = System.Windows.Thickness;
using MsgHAlign = System.Windows.HorizontalAlignment;
using MsgCornerRadius = System.Windows.CornerRadius;
using DrawingSystemIcons = System.Drawing.SystemIcons;
using DrawingImage = System.Drawing.Image;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : Autodesk.Revit.UI.IExternalCommand
    {
        #region LÓGICA DO CHECK ELÉTRICO

        #region NBR 5410 BÁSICO - CHECAGENS ESTRUTURAIS E PREPARAÇÃO PARA QUEDA DE TENSÃO

        /// <summary>
        /// Returns true when any parameter name looks like a control or switch identifier. An
        /// exact, case-insensitive match against a fixed list is tried first. Failing that, the
        /// lowercased name must contain both a control word and an identifier word, so "Código do
        /// Interruptor" matches through "interruptor" plus "código". A null element, or an
        /// exception while listing parameters, gives false.
        /// </summary>
        private static bool ElementoPossuiParametroDeComando(Autodesk.Revit.DB.Element e)
        {
            try
            {
                if (e == null) return false;

                foreach (Autodesk.Revit.DB.Parameter p in e.Parameters)
                {
                    try
                    {
                        // Parameters without a definition have no name to test and are skipped. An
                        // exception on a single parameter only skips that parameter, and the scan
                        // goes on.
                        if (p == null || p.Definition == null) continue;

                        string nome = p.Definition.Name ?? string.Empty;
                        // The exact comparisons use the original name with case ignored, while the
                        // keyword tests below use this lowercased copy because Contains is
                        // case-sensitive.
                        string n = nome.ToLowerInvariant();

                        if (
                            string.Equals(nome, "ID do Comando", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "ID do comando", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "ID Comando", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "ID Interruptor", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "ID da Tecla", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "Switch ID", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "Switch Id", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "Control ID", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "Control Id", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "Command ID", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "Command Id", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(nome, "Lighting Control ID", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        // Both flags must be true, so a name with only "switch" or only "id" is
                        // not enough.
                        bool temPalavraComando =
                            n.Contains("comando") ||
                            n.Contains("interruptor") ||
                            n.Contains("tecla") ||
                            n.Contains("switch") ||
                            n.Contains("control") ||
                            n.Contains("command");

                        bool temPalavraId =
                            n.Contains("id") ||
                            n.Contains("ident") ||
                            n.Contains("codigo") ||
                            n.Contains("código") ||
                            n.Contains("code");

                        if (temPalavraComando && temPalavraId)
                        {
                            return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Built-in categories carry an ElementId equal to their BuiltInCategory value, so
        /// comparing the numeric id identifies the Lighting Devices category. A missing category
        /// gives false.
        /// </summary>
        private static bool IsLightingDeviceByCategory(Autodesk.Revit.DB.Element e)
        {
            try
            {
                if (e == null || e.Category == null) return false;

                long catId = BelravelIdInt(e.Category.Id);

                return catId == (long)BuiltInCategory.OST_LightingDevices;
            }
            catch { return false; }
        }

        /// <summary>
        /// Runs the five structural checks in this order, and they all write into the same
        /// resultado.Alertas, so alerts appear grouped by check. Each check also has its own
        /// try/catch, so one that fails does not stop the ones after it.
        /// </summary>
        private static void VerificarNbr5410Basico(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                VerificarNbrCircuitosDadosMinimos(doc, resultado);
                VerificarNbrProtecaoAreasCriticas(doc, resultado);
                VerificarNbrAterramentoBasico(doc, resultado);
                VerificarNbrQuadrosIdentificacaoProtecao(doc, resultado);
                VerificarNbrDadosParaQuedaTensao(doc, resultado);
            }
            catch { }
        }

        /// <summary>
        /// Covers every circuit that DeveIgnorarCircuitoSemPainel does not exclude. It checks that
        /// voltage and poles are present and, only when no sizing snapshot exists, compares
        /// current, breaker and cable values taken from parameters.
        /// </summary>
        private static void VerificarNbrCircuitosDadosMinimos(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                // Evaluated once for the whole document. When it is true, the sizing comparison
                // below is skipped for every circuit, but the voltage and poles alerts are still
                // raised.
                bool temMemorialAtual = ExisteSnapshotDimensionamentoProjetoValido(doc);

                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !DeveIgnorarCircuitoSemPainel(s))
                    .ToList();

                foreach (ElectricalSystem circuito in circuitos)
                {
                    string nomeCircuito = ObterNomeCircuito(circuito);

                    // Candidate names are tried left to right and the first one judged filled is
                    // returned, so "Voltage" wins over "Tensão" when both hold a value.
                    string tensao = ObterPrimeiroParametroPreenchido(
                        circuito,
                        "Voltage", "Tensão", "Tensao", "V8_Tensao", "V8C_Tensao_Comando"
                    );

                    // A missing voltage only yields an informational alert and does not stop the
                    // remaining checks on this circuit.
                    if (!ValorEletricoParecePreenchido(tensao))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - tensão não informada",
                            Elemento = nomeCircuito,
                            ElementIdValue = BelravelIdInt(circuito.Id),
                            Descricao = "Para uma checagem normativa mais confiável, informe a tensão do circuito."
                        });
                    }

                    string fases = ObterPrimeiroParametroPreenchido(
                        circuito,
                        "Number of Poles", "Poles", "Número de polos", "Numero de polos", "Fases", "Phase", "V8_Fases"
                    );

                    if (!ValorEletricoParecePreenchido(fases))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - fases/polos não informados",
                            Elemento = nomeCircuito,
                            ElementIdValue = BelravelIdInt(circuito.Id),
                            Descricao = "O circuito não possui informação clara de fases/polos. Isso limita verificações de dimensionamento e proteção."
                        });
                    }

                    // Verificações indicativas de corrente/disjuntor/cabo.
                    // Prioriza os campos BELRAVEL_Corrente_A, BELRAVEL_Disjuntor_A e BELRAVEL_Secao_mm2.
                    // Os demais campos ficam apenas como compatibilidade com modelos antigos/projetos de terceiros.
                    if (!temMemorialAtual)
                    {
                        // The lists are searched in order and the first filled parameter wins, so
                        // the BELRAVEL_ names take priority over older names that hold the same
                        // data.
                        string corrente = ObterPrimeiroParametroPreenchido(
                            circuito,
                            "BELRAVEL_Corrente_A", "BELRAVEL_Corrente", "V8_Corrente", "Current", "Corrente", "Corrente Nominal", "Load Current", "Corrente de carga", "Corrente do Circuito", "Circuit Current"
                        );

                        string disjuntor = ObterPrimeiroParametroPreenchido(
                            circuito,
                            "BELRAVEL_Disjuntor_A", "BELRAVEL_DJ_A", "V8_DJ_A", "V8C_Dj_Label", "Rating", "Trip", "Disjuntor", "Disjuntor (A)", "DJ", "Disj.", "Breaker", "Breaker Size", "Circuit Breaker", "Proteção", "Protecao", "Proteção (A)", "Corrente do Disjuntor", "Corrente Nominal do Disjuntor", "In", "In Disjuntor"
                        );

                        string cabo = ObterPrimeiroParametroPreenchido(
                            circuito,
                            "BELRAVEL_Secao_mm2", "BELRAVEL_Condutor_Adotado_mm2", "BELRAVEL_Cabo_mm2", "BELRAVEL_Bitola", "V8_Cabo_mm2", "V8C_Cabo_mm2", "Wire Size", "Cable Size", "Conductor Size", "Wire Gauge", "AWG", "Size", "Seção", "Secao", "Seção Fase", "Secao Fase", "Seção Cabo", "Secao Cabo", "Seção do Condutor", "Secao do Condutor", "Seção do Condutor Adotado", "Secao do Condutor Adotado", "Tamanho do cabo", "Tamanho Cabo", "Cabo", "Condutor", "Bitola", "Bitola Fase"
                        );

                        // All three values must look filled before any comparison is made, so a
                        // circuit missing any one of them produces no sizing alert here.
                        if (ValorEletricoParecePreenchido(corrente) && ValorEletricoParecePreenchido(disjuntor) && ValorEletricoParecePreenchido(cabo))
                        {
                            // Each value is reduced to its first number, so a text such as "16A"
                            // becomes 16 and "2,5 mm²" becomes 2.5.
                            double correnteA = ExtrairPrimeiroNumero(corrente);
                            double disjuntorA = ExtrairPrimeiroNumero(disjuntor);
                            double caboMm2 = ExtrairPrimeiroNumero(cabo);

                            // A zero means no number was found, so it disables the comparison.
                            // Example: current 20 and breaker 16 raise the alert, while current 20
                            // and breaker 25 do not.
                            if (correnteA > 0 && disjuntorA > 0 && disjuntorA < correnteA)
                            {
                                resultado.Alertas.Add(new CheckEletricoAlerta
                                {
                                    Severidade = "Atenção",
                                    Tipo = "NBR 5410 - disjuntor menor que corrente",
                                    Elemento = nomeCircuito,
                                    ElementIdValue = BelravelIdInt(circuito.Id),
                                    Descricao = "A corrente nominal do disjuntor parece menor que a corrente do circuito. Verifique o dimensionamento."
                                });
                            }

                            // Example: breaker 32 on a 2.5 mm² cable exceeds that band's limit of
                            // 25 A, so the suspicious-pair alert is added.
                            if (disjuntorA > 0 && caboMm2 > 0 && DisjuntorMuitoAltoParaSecaoBasica(disjuntorA, caboMm2))
                            {
                                resultado.Alertas.Add(new CheckEletricoAlerta
                                {
                                    Severidade = "Atenção",
                                    Tipo = "NBR 5410 - cabo/disjuntor suspeito",
                                    Elemento = nomeCircuito,
                                    ElementIdValue = BelravelIdInt(circuito.Id),
                                    Descricao = "A relação entre disjuntor e seção do condutor parece suspeita. Esta verificação é indicativa e deve considerar método de instalação, agrupamento, temperatura e tipo de cabo."
                                });
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True when the project holds sizing data. The memorial snapshot is checked first through
        /// ExisteSnapshotMemorialDimensionamentoAtualValido. Otherwise the method reads the text
        /// field DadosDimensionamentoProjeto stored on ProjectInformation under
        /// SchemaSnapshotDimensionamentoProjetoGuid.
        /// </summary>
        private static bool ExisteSnapshotDimensionamentoProjetoValido(Autodesk.Revit.DB.Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null) return false;

                if (ExisteSnapshotMemorialDimensionamentoAtualValido(doc)) return true;

                // Lookup returns null when the schema is not registered in the session, and in
                // that case there can be no stored snapshot.
                Autodesk.Revit.DB.ExtensibleStorage.Schema schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaSnapshotDimensionamentoProjetoGuid);
                if (schema == null) return false;

                Autodesk.Revit.DB.ExtensibleStorage.Field fld = schema.GetField("DadosDimensionamentoProjeto");
                if (fld == null) return false;

                Autodesk.Revit.DB.ExtensibleStorage.Entity ent = doc.ProjectInformation.GetEntity(schema);
                // An entity is invalid when nothing was ever stored on ProjectInformation for this
                // schema.
                if (!ent.IsValid()) return false;

                string c = ent.Get<string>(fld);
                if (string.IsNullOrWhiteSpace(c)) return false;

                // Carriage returns are removed so both CRLF and LF text split the same way. The
                // first line is a version tag and each later line is a tab-separated record.
                string[] linhas = c.Replace("\r", string.Empty).Split(new char[] { '\n' });
                if (linhas.Length < 2) return false;

                string versao = (linhas[0] ?? string.Empty).Trim();
                // Only the V1 and V2 tags are accepted, with case ignored. Any other header makes
                // the whole snapshot count as absent.
                if (!string.Equals(versao, "BELRAVEL_DIM_PROJ_V1", StringComparison.OrdinalIgnoreCase) && !string.Equals(versao, "BELRAVEL_DIM_PROJ_V2", StringComparison.OrdinalIgnoreCase)) return false;

                // The first record that has at least 17 fields and a positive integer id in its
                // first field makes the snapshot valid. Example: "12345" followed by 16 more
                // tab-separated fields returns true. Blank lines, shorter rows, and ids of 0 or
                // non-numeric ids are skipped.
                for (int i = 1; i < linhas.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(linhas[i])) continue;
                    string[] campos = linhas[i].Split(new char[] { '\t' });
                    if (campos.Length < 17) continue;

                    long id;
                    if (long.TryParse(campos[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) && id > 0)
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Only electrical fixtures are examined. A fixture counts as being in a wet, critical or
        /// outdoor area when its search text contains one of the keywords. It then needs DR data
        /// from its own parameters, a BELRAVEL IDR record on a connected circuit, or DR parameters
        /// on a connected circuit.
        /// </summary>
        private static void VerificarNbrProtecaoAreasCriticas(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Element> equipamentos = new List<Element>();
                equipamentos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));

                foreach (Element e in equipamentos)
                {
                    if (e == null) continue;

                    string texto = GetElementSearchText(e);

                    // The keywords are lowercase and Contains is case-sensitive, so matching
                    // depends on the casing of the text returned by GetElementSearchText. Stems
                    // such as "extern" and "molhad" match any word that contains them.
                    bool areaCritica =
                        texto.Contains("banheiro") ||
                        texto.Contains("cozinha") ||
                        texto.Contains("área de serviço") ||
                        texto.Contains("area de servico") ||
                        texto.Contains("lavanderia") ||
                        texto.Contains("extern") ||
                        texto.Contains("molhad") ||
                        texto.Contains("umid");

                    if (!areaCritica) continue;

                    // Primeiro: parâmetros preenchidos do próprio elemento.
                    string dr = ObterPrimeiroParametroPreenchido(e, "DR", "IDR", "Diferencial", "Residual");

                    // Segundo: verifica os circuitos ligados ao elemento.
                    string drEmSistema = string.Empty;
                    // Set when any connected circuit carries a BELRAVEL IDR record with both flags
                    // on. In that case the circuit DR parameters are not needed.
                    bool drConfiguradoPelaBelravel = false;

                    try
                    {
                        // Only family instances that have an MEP model can report their electrical
                        // systems. Other elements depend on their own parameters alone.
                        Autodesk.Revit.DB.FamilyInstance fi = e as Autodesk.Revit.DB.FamilyInstance;
                        if (fi != null && fi.MEPModel != null)
                        {
                            ISet<ElectricalSystem> sistemas = fi.MEPModel.GetElectricalSystems();
                            if (sistemas != null)
                            {
                                foreach (ElectricalSystem circuito in sistemas)
                                {
                                    // A BELRAVEL IDR configuration on any connected circuit is
                                    // enough, and the loop stops there without reading that
                                    // circuit's DR parameters.
                                    if (CircuitoTemIdrBelravelConfigurado(circuito))
                                    {
                                        drConfiguradoPelaBelravel = true;
                                        break;
                                    }

                                    // This value is overwritten for each circuit, so the loop ends
                                    // either at the first circuit with filled DR data or with the
                                    // last circuit's empty value. The check below reads the same
                                    // in both cases.
                                    drEmSistema = ObterPrimeiroParametroPreenchido(circuito, "DR", "IDR", "Diferencial", "Residual");
                                    if (ValorEletricoParecePreenchido(drEmSistema)) break;
                                }
                            }
                        }
                    }
                    catch { }

                    // The alert is raised only when the element's own parameters, the BELRAVEL
                    // configuration and the circuit parameters all lack DR data.
                    if (!ValorEletricoParecePreenchido(dr) && !drConfiguradoPelaBelravel && !ValorEletricoParecePreenchido(drEmSistema))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - verificar DR",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Elemento em área crítica/úmida/externa sem indicação clara de DR/IDR. Verifique a proteção diferencial conforme aplicabilidade."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True only when the circuit stores a BELRAVEL IDR record under the fixed schema in the
        /// field DadosProtecaoIdr. Null input, a missing schema or field, an invalid entity, or any
        /// exception all give false.
        /// </summary>
        private static bool CircuitoTemIdrBelravelConfigurado(Autodesk.Revit.DB.Electrical.ElectricalSystem circuito)
        {
            try
            {
                if (circuito == null) return false;

                Guid schemaGuid = new Guid("7C2467E5-1D88-4F49-AC36-89E3A7A4E821");
                // Lookup returns null when the schema is not loaded in the session, and then
                // neither the field nor the entity can be read.
                Autodesk.Revit.DB.ExtensibleStorage.Schema schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(schemaGuid);
                Autodesk.Revit.DB.ExtensibleStorage.Field fld = schema != null ? schema.GetField("DadosProtecaoIdr") : null;

                if (schema == null || fld == null) return false;

                Autodesk.Revit.DB.ExtensibleStorage.Entity entity = circuito.GetEntity(schema);
                if (!entity.IsValid()) return false;

                string raw = entity.Get<string>(fld) ?? string.Empty;
                // Expected layout: tag BELRAVEL_IDR_V1, then two flags. The circuit counts as
                // protected only when both flags are exactly "1"; any other text, including
                // "true", counts as not configured.
                string[] parts = raw.Split(new[] { '\t' }, StringSplitOptions.None);
                if (parts.Length < 3) return false;
                // The tag comparison ignores case, so a lowercase tag is also accepted, and any
                // fields after the third are ignored.
                if (!string.Equals(parts[0], "BELRAVEL_IDR_V1", StringComparison.OrdinalIgnoreCase)) return false;

                // Example: "BELRAVEL_IDR_V1", "1", "1" returns true, while "BELRAVEL_IDR_V1", "1",
                // "0" returns false.
                return parts[1] == "1" && parts[2] == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks fixtures and equipment for ground-conductor data. An alert is raised only when
        /// the element's search text names an outlet, equipment or panel and none of the ground
        /// parameters are filled.
        /// </summary>
        private static void VerificarNbrAterramentoBasico(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Element> elementos = new List<Element>();
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment));

                foreach (Element e in elementos)
                {
                    if (e == null) continue;

                    // Em tomadas e iluminação, o PE costuma ficar no parâmetro do circuito.
                    // Se o elemento não tem circuito válido, o check de terra gerava alerta indevido.
                    if (DeveIgnorarElementoSemCircuito(e) && !IsElectricalEquipmentLike(e)) continue;

                    // Candidate names are tried in order and the first filled one is used. The
                    // one-letter name "T" is also accepted as a ground value.
                    string terra = ObterPrimeiroParametroPreenchido(
                        e,
                        "Terra", "PE", "Ground", "Grounding", "Condutor Terra", "T", "V8_Terra", "V8_PE"
                    );

                    string texto = GetElementSearchText(e);

                    // Elements whose text matches none of these keywords never raise the alert,
                    // even when no ground parameter is filled.
                    bool ehPontoOuEquipamento =
                        texto.Contains("tomada") ||
                        texto.Contains("tug") ||
                        texto.Contains("tue") ||
                        texto.Contains("equip") ||
                        texto.Contains("qdc") ||
                        texto.Contains("quadro") ||
                        texto.Contains("painel");

                    if (ehPontoOuEquipamento && !ValorEletricoParecePreenchido(terra))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - terra não informado",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Não foi encontrada informação clara de condutor de proteção/terra para este elemento. Verifique se o dado está modelado em outro parâmetro."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// For electrical equipment recognised as a panel by keyword, and not a meter or
        /// service-entry assembly, checks for ground-bus and neutral-bus data. A single panel can
        /// raise both alerts, one for each missing bus.
        /// </summary>
        private static void VerificarNbrQuadrosIdentificacaoProtecao(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Element> equipamentos = ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment);

                foreach (Element e in equipamentos)
                {
                    if (e == null) continue;

                    string texto = GetElementSearchText(e);

                    // Meters and service-entry assemblies are skipped before the keyword test, so
                    // they raise no bus alerts even when their text contains "quadro" or "painel".
                    if (EhMedidorOuPadraoEntrada(e))
                        continue;

                    if (EhMedidorOuPadraoEntrada(e))
                        continue;

                    bool ehQuadro =
                        texto.Contains("qdc") ||
                        texto.Contains("quadro") ||
                        texto.Contains("qgbt") ||
                        texto.Contains("painel");

                    if (!ehQuadro) continue;

                    // The ground and neutral lookups are independent. Generic names such as "PE"
                    // or "N" also count, so any value in them suppresses the matching alert.
                    string barraTerra = ObterPrimeiroParametroPreenchido(e, "Barramento Terra", "Barramento PE", "PE", "Terra", "Ground");
                    string barraNeutro = ObterPrimeiroParametroPreenchido(e, "Barramento Neutro", "Neutro", "Neutral", "N");

                    if (!ValorEletricoParecePreenchido(barraTerra))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - quadro sem barramento terra",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Não foi encontrada informação de barramento de terra/PE no quadro."
                        });
                    }

                    if (!ValorEletricoParecePreenchido(barraNeutro))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - quadro sem barramento neutro",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "Não foi encontrada informação de barramento de neutro no quadro."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Uses the same circuit filter as the minimum-data check. It raises an alert only when
        /// neither a length nor a voltage-drop value is found, since either one is enough to
        /// proceed.
        /// </summary>
        private static void VerificarNbrDadosParaQuedaTensao(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !DeveIgnorarCircuitoSemPainel(s))
                    .ToList();

                foreach (ElectricalSystem circuito in circuitos)
                {
                    string comprimento = ObterPrimeiroParametroPreenchido(
                        circuito,
                        "Length", "Comprimento", "Comprimento do circuito", "Distância", "Distancia", "V8_Comprimento"
                    );

                    string queda = ObterPrimeiroParametroPreenchido(
                        circuito,
                        "Queda de tensão", "Queda Tensao", "Voltage Drop", "Vd", "VD", "V8_Queda_Tensao"
                    );

                    // Both values must be missing, so a circuit with only a length filled raises
                    // no alert here.
                    if (!ValorEletricoParecePreenchido(comprimento) && !ValorEletricoParecePreenchido(queda))
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - dados de queda de tensão ausentes",
                            Elemento = ObterNomeCircuito(circuito),
                            ElementIdValue = BelravelIdInt(circuito.Id),
                            Descricao = "Não foram encontrados dados de comprimento ou queda de tensão. O plugin não consegue verificar queda de tensão sem esses dados."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns the first signed decimal number in the text, or 0 when the text is null, blank
        /// or has no digits. Commas become dots first, so "2,5 mm²" gives 2.5. Callers treat 0 as
        /// "no value" through their greater-than-zero checks.
        /// </summary>
        private static double ExtrairPrimeiroNumero(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto)) return 0;

                string t = texto.Replace(",", ".");
                Match m = Regex.Match(t, @"[-+]?\d+(\.\d+)?");
                if (!m.Success) return 0;

                double v;
                // Parsing with the invariant culture keeps the dot as the decimal separator
                // whatever the user's locale.
                if (double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return v;
            }
            catch { }

            return 0;
        }

        /// <summary>
        /// The limits rise with the section, so the result equals "breaker above the limit of the
        /// smallest band that contains the section". Example: 2.5 mm² with 30 A fails the 25 A band
        /// and returns true, while 2.5 mm² with 20 A passes every band. Sections above 10 mm² are
        /// never flagged.
        /// </summary>
        private static bool DisjuntorMuitoAltoParaSecaoBasica(double disjuntorA, double caboMm2)
        {
            try
            {
                // Regra prática indicativa, não substitui NBR 5410.
                if (caboMm2 <= 1.5 && disjuntorA > 16) return true;
                if (caboMm2 <= 2.5 && disjuntorA > 25) return true;
                if (caboMm2 <= 4 && disjuntorA > 32) return true;
                if (caboMm2 <= 6 && disjuntorA > 50) return true;
                if (caboMm2 <= 10 && disjuntorA > 63) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Adds one alert per conduit whose end connectors include at least one that
        /// ConectorTemLigacaoValida rejects, and reports how many ends are loose.
        /// </summary>
        private static void VerificarEletrodutosSoltos(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Conduit> eletrodutos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .ToList();

                foreach (Conduit conduit in eletrodutos)
                {
                    if (conduit == null) continue;

                    List<Connector> pontas = GetConduitEndConnectors(conduit);
                    // A conduit with no end connectors returned is skipped and raises no alert.
                    if (pontas.Count == 0) continue;

                    int soltas = 0;
                    foreach (Connector p in pontas)
                    {
                        if (!ConectorTemLigacaoValida(p)) soltas++;
                    }

                    if (soltas > 0)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Eletroduto com ponta solta",
                            Elemento = ObterNomeElemento(conduit),
                            ElementIdValue = BelravelIdInt(conduit.Id),
                            Descricao = "O eletroduto possui " + soltas.ToString() + " ponta(s) sem conexão física válida."
                        });
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Flags circuited elements and electrical equipment that have no conduit curve within
        /// about 600 mm in plan. A document with no conduit curves produces no alerts here at all.
        /// </summary>
        private static void VerificarElementosComCircuitoSemEletrodutoProximo(Autodesk.Revit.DB.Document doc, CheckEletricoResultado resultado)
        {
            try
            {
                List<Curve> curvasEletrodutos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Select(c => GetElementCurve(c))
                    .Where(c => c != null)
                    .ToList();

                if (curvasEletrodutos.Count == 0) return;

                List<Element> elementos = new List<Element>();
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingDevices));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment));

                // The tolerance is converted from millimetres to feet because Revit geometry uses
                // feet internally.
                double tol = MmToFeetCheck(600.0);

                // Caps this check at 120 alerts. After the 120th alert the method returns, and the
                // remaining elements are not examined.
                int maxAlertasAdicionalEletroduto = 120;
                int alertasAdicionalEletroduto = 0;

                foreach (Element e in elementos)
                {
                    if (e == null) continue;
                    // Elements that DeveIgnorarElementoSemCircuito excludes are skipped before the
                    // circuit test, even when they are electrical equipment.
                    if (DeveIgnorarElementoSemCircuito(e)) continue;

                    bool temCircuito = ElementoPossuiCircuito(e);
                    bool ehEquipamentoEletrico = IsElectricalEquipmentLike(e);

                    // An element is checked when it has a circuit or looks like electrical
                    // equipment, so a panel without a circuit is still tested for a nearby
                    // conduit.
                    if (!temCircuito && !ehEquipamentoEletrico)
                        continue;

                    bool temEletrodutoProximo = ElementoTemEletrodutoProximoEmPlanta(e, curvasEletrodutos, tol);

                    if (!temEletrodutoProximo)
                    {
                        resultado.Alertas.Add(new CheckEletricoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Elemento sem eletroduto próximo",
                            Elemento = ObterNomeElemento(e),
                            ElementIdValue = BelravelIdInt(e.Id),
                            Descricao = "O elemento possui circuito ou é equipamento elétrico, mas não há eletroduto próximo dentro de aproximadamente 600 mm em planta."
                        });

                        alertasAdicionalEletroduto++;
                        if (alertasAdicionalEletroduto >= maxAlertasAdicionalEletroduto)
                            return;
                    }
                }
            }
            catch { }
        }

        #endregion

        #endregion
    }
}
