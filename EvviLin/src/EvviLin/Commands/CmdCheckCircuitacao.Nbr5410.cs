/*
 * Runs NBR 5410-oriented data checks over a Revit document and appends each finding to
 * resultado.Alertas as a CheckCircuitacaoAlerta; none of this code changes the model.
 * VerificarNbr5410Basico runs five checks in a fixed order: circuit minimum data, residual-current
 * protection in wet or external areas, grounding, panel busbars and voltage-drop data. Each check
 * collects circuits or elements, reads values through lists of candidate parameter names, and
 * judges them with ValorEletricoParecePreenchido and keyword matches on GetElementSearchText.
 * Numeric comparisons take the first number found in the text, and a valid project sizing snapshot
 * in extensible storage turns the current/breaker/cable comparison off. Methods swallow their
 * exceptions, so a failing element or check yields fewer alerts rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCheckCircuitacao : IExternalCommand
    {
        /// <summary>
        /// Tells whether an element carries a parameter that looks like a switch/command
        /// identifier. It first tries an exact case-insensitive list of known names, then falls
        /// back to a substring test on the lowercased name that needs both a command-like word and
        /// an id-like word. For example, "Codigo da Tecla" has no exact match but contains "tecla"
        /// and "codigo", so it returns true. A parameter that throws while being read is skipped,
        /// and null or parameterless elements return false.
        /// </summary>
        private static bool ElementoPossuiParametroDeComando(Element e)
        {
            try
            {
                if (e == null)
                {
                    return false;
                }

                foreach (Parameter p in e.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                        {
                            continue;
                        }

                        string n = p.Definition.Name ?? string.Empty;
                        // Lowercased copy used only by the substring fallback; the exact list
                        // below compares the original name with OrdinalIgnoreCase.
                        string ln = n.ToLowerInvariant();

                        if (string.Equals(n, "ID do Comando", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "ID do comando", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "ID Comando", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "ID Interruptor", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "ID da Tecla", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "Switch ID", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "Switch Id", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "Control ID", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "Control Id", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "Command ID", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "Command Id", StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(n, "Lighting Control ID", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }

                        // Plain substring tests, so these words may also match when they sit
                        // inside longer words; both flags must be true for the same parameter
                        // name.
                        bool temPalavraComando =
                            ln.Contains("comando") ||
                            ln.Contains("interruptor") ||
                            ln.Contains("tecla") ||
                            ln.Contains("switch") ||
                            ln.Contains("control") ||
                            ln.Contains("command");

                        bool temPalavraId =
                            ln.Contains("id") ||
                            ln.Contains("ident") ||
                            ln.Contains("codigo") ||
                            ln.Contains("código") ||
                            ln.Contains("code");

                        if (temPalavraComando && temPalavraId)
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
        /// Compares the numeric value of the category id with the OST_LightingDevices enum value
        /// cast to long. A null element, a missing category or any exception gives false.
        /// </summary>
        private static bool IsLightingDeviceByCategory(Element e)
        {
            try
            {
                if (e == null || e.Category == null)
                {
                    return false;
                }

                return BelravelIdInt(e.Category.Id) == (long)BuiltInCategory.OST_LightingDevices;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs the five NBR checks one after another on the same result object, so alerts
        /// accumulate in this order. Each check has its own try/catch, so a failure inside one does
        /// not stop the later ones.
        /// </summary>
        private static void VerificarNbr5410Basico(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                VerificarNbrCircuitosDadosMinimos(doc, resultado);
                VerificarNbrProtecaoAreasCriticas(doc, resultado);
                VerificarNbrAterramentoBasico(doc, resultado);
                VerificarNbrQuadrosIdentificacaoProtecao(doc, resultado);
                VerificarNbrDadosParaQuedaTensao(doc, resultado);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flags circuits with no voltage or pole information. When no valid sizing snapshot
        /// exists, it also compares load current, breaker rating and conductor section read from
        /// parameters. Circuits excluded by DeveIgnorarCircuitoSemPainel are not checked.
        /// </summary>
        private static void VerificarNbrCircuitosDadosMinimos(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                // Evaluated once for the whole document; when it is true, the
                // current/breaker/cable comparison below is skipped for every circuit.
                bool snapshotDimensionamentoValido = ExisteSnapshotDimensionamentoProjetoValido(doc);

                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !DeveIgnorarCircuitoSemPainel(s))
                    .ToList();

                foreach (ElectricalSystem cir in circuitos)
                {
                    string nome = ObterNomeCircuito(cir);

                    // Candidate parameter names for the circuit voltage; the first filled value
                    // found is the one judged.
                    string tensao = ObterPrimeiroParametroPreenchido(cir,
                        "Voltage",
                        "Tensão",
                        "Tensao",
                        "V8_Tensao",
                        "V8C_Tensao_Comando");

                    if (!ValorEletricoParecePreenchido(tensao))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - tensão não informada",
                            Elemento = nome,
                            ElementIdValue = BelravelIdInt(cir.Id),
                            Descricao = "Para uma checagem normativa mais confiável, informe a tensão do circuito."
                        });
                    }

                    string fases = ObterPrimeiroParametroPreenchido(cir,
                        "Number of Poles",
                        "Poles",
                        "Número de polos",
                        "Numero de polos",
                        "Fases",
                        "Phase",
                        "V8_Fases");

                    if (!ValorEletricoParecePreenchido(fases))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - fases/polos não informados",
                            Elemento = nome,
                            ElementIdValue = BelravelIdInt(cir.Id),
                            Descricao = "O circuito não possui informação clara de fases/polos. Isso limita verificações de dimensionamento e proteção."
                        });
                    }

                    if (!snapshotDimensionamentoValido)
                    {
                        // The current, breaker and cable values are read only here, so they cost
                        // nothing when a snapshot exists. All three must look filled before any
                        // comparison is made.
                        string correnteCarga = ObterPrimeiroParametroPreenchido(cir,
                            "BELRAVEL_Corrente_A",
                            "BELRAVEL_Corrente",
                            "V8_Corrente",
                            "Current",
                            "Corrente",
                            "Corrente Nominal",
                            "Load Current",
                            "Corrente de carga",
                            "Corrente do Circuito",
                            "Circuit Current");

                        string disjuntor = ObterPrimeiroParametroPreenchido(cir,
                            "BELRAVEL_Disjuntor_A",
                            "BELRAVEL_DJ_A",
                            "V8_DJ_A",
                            "V8C_Dj_Label",
                            "Rating",
                            "Trip",
                            "Disjuntor",
                            "Disjuntor (A)",
                            "DJ",
                            "Disj.",
                            "Breaker",
                            "Breaker Size",
                            "Circuit Breaker",
                            "Proteção",
                            "Protecao",
                            "Proteção (A)",
                            "Corrente do Disjuntor",
                            "Corrente Nominal do Disjuntor",
                            "In",
                            "In Disjuntor");

                        string cabo = ObterPrimeiroParametroPreenchido(cir,
                            "BELRAVEL_Secao_mm2",
                            "BELRAVEL_Condutor_Adotado_mm2",
                            "BELRAVEL_Cabo_mm2",
                            "BELRAVEL_Bitola",
                            "V8_Cabo_mm2",
                            "V8C_Cabo_mm2",
                            "Wire Size",
                            "Cable Size",
                            "Conductor Size",
                            "Wire Gauge",
                            "AWG",
                            "Size",
                            "Seção",
                            "Secao",
                            "Seção Fase",
                            "Secao Fase",
                            "Seção Cabo",
                            "Secao Cabo",
                            "Seção do Condutor",
                            "Secao do Condutor",
                            "Seção do Condutor Adotado",
                            "Secao do Condutor Adotado",
                            "Tamanho do cabo",
                            "Tamanho Cabo",
                            "Cabo",
                            "Condutor",
                            "Bitola",
                            "Bitola Fase");

                        if (ValorEletricoParecePreenchido(correnteCarga) &&
                            ValorEletricoParecePreenchido(disjuntor) &&
                            ValorEletricoParecePreenchido(cabo))
                        {
                            // Text is reduced to its first number, e.g. "12,5 A" gives 12.5. A
                            // value with no digits gives 0, which the checks below treat as
                            // unknown because they require values above 0.
                            double dblCorrente = ExtrairPrimeiroNumero(correnteCarga);
                            double dblDisjuntor = ExtrairPrimeiroNumero(disjuntor);
                            double dblCabo = ExtrairPrimeiroNumero(cabo);

                            // Example: a current of 12.5 with a breaker of 10 gives 10 < 12.5, so
                            // an alert is added. An equal breaker and current give no alert.
                            if (dblCorrente > 0 && dblDisjuntor > 0 && dblDisjuntor < dblCorrente)
                            {
                                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                                {
                                    Severidade = "Atenção",
                                    Tipo = "NBR 5410 - disjuntor menor que corrente",
                                    Elemento = nome,
                                    ElementIdValue = BelravelIdInt(cir.Id),
                                    Descricao = "A corrente nominal do disjuntor parece menor que a corrente do circuito. Verifique o dimensionamento."
                                });
                            }

                            // Example: a breaker of 32 on a 2.5 mm² cable matches the 2.5/25 A
                            // rule and raises the suspicious-pair alert. Values such as "12 AWG"
                            // are read as the bare number 12, which is above every section limit
                            // and so is never flagged.
                            if (dblDisjuntor > 0 && dblCabo > 0 && DisjuntorMuitoAltoParaSecaoBasica(dblDisjuntor, dblCabo))
                            {
                                resultado.Alertas.Add(new CheckCircuitacaoAlerta
                                {
                                    Severidade = "Atenção",
                                    Tipo = "NBR 5410 - cabo/disjuntor suspeito",
                                    Elemento = nome,
                                    ElementIdValue = BelravelIdInt(cir.Id),
                                    Descricao = "A relação entre disjuntor e seção do condutor parece suspeita. Esta verificação é indicativa e deve considerar método de instalação, agrupamento, temperatura e tipo de cabo."
                                });
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tells whether the project holds usable sizing data. It returns true as soon as
        /// ExisteSnapshotMemorialDimensionamentoAtualValido does; otherwise it reads a text blob
        /// stored on ProjectInformation under the snapshot schema. The blob must start with one of
        /// two accepted header lines and then hold at least one tab-separated row of 17 or more
        /// columns whose first column parses as a positive integer id.
        /// </summary>
        private static bool ExisteSnapshotDimensionamentoProjetoValido(Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null)
                {
                    return false;
                }

                if (ExisteSnapshotMemorialDimensionamentoAtualValido(doc))
                {
                    return true;
                }

                // Schema.Lookup returns null when the schema is not registered in this session or
                // document, which means no snapshot was ever written.
                Schema schema = Schema.Lookup(SchemaSnapshotDimensionamentoProjetoGuid);
                if (schema == null)
                {
                    return false;
                }

                Field fieldDados = schema.GetField("DadosDimensionamentoProjeto");
                if (fieldDados == null)
                {
                    return false;
                }

                Entity en = doc.ProjectInformation.GetEntity(schema);
                // GetEntity returns an invalid entity when ProjectInformation has no data stored
                // for this schema.
                if (!en.IsValid())
                {
                    return false;
                }

                string dados = en.Get<string>(fieldDados);
                if (string.IsNullOrWhiteSpace(dados))
                {
                    return false;
                }

                // Carriage returns are removed first, so CRLF and LF text both split into the same
                // lines. A header with no rows after it is rejected.
                string[] linhas = dados.Replace("\r", string.Empty).Split('\n');
                if (linhas.Length < 2)
                {
                    return false;
                }

                string cabecalho = (linhas[0] ?? string.Empty).Trim();
                if (!string.Equals(cabecalho, "BELRAVEL_DIM_PROJ_V1", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(cabecalho, "BELRAVEL_DIM_PROJ_V2", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // Blank and short rows are skipped rather than rejected. For example, a header
                // followed by a blank line and then "1234\t" plus 16 more columns returns true at
                // that row, while a row whose first column is "0" or "abc" is passed over.
                for (int i = 1; i < linhas.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(linhas[i]))
                    {
                        continue;
                    }

                    string[] c = linhas[i].Split('\t');
                    if (c.Length < 17)
                    {
                        continue;
                    }

                    long circuitoId;
                    if (!long.TryParse(c[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out circuitoId) || circuitoId <= 0)
                    {
                        continue;
                    }

                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Looks only at electrical fixtures whose search text names a wet, service or external
        /// area. It alerts when no residual-current device shows up on the element, in the
        /// protection flag of any of its circuits, or in a DR-like parameter of a circuit.
        /// </summary>
        private static void VerificarNbrProtecaoAreasCriticas(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> tomadas = new List<Element>();
                tomadas.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));

                foreach (Element e in tomadas)
                {
                    if (e == null) continue;

                    string texto = GetElementSearchText(e);
                    // Keywords are lowercase stems such as "molhad" and "umid", so they cover
                    // several word endings. String.Contains is case-sensitive here, so a match
                    // depends on the casing of the text GetElementSearchText returns.
                    bool areaCritica = texto.Contains("banheiro") ||
                                       texto.Contains("cozinha") ||
                                       texto.Contains("área de serviço") ||
                                       texto.Contains("area de servico") ||
                                       texto.Contains("lavanderia") ||
                                       texto.Contains("extern") ||
                                       texto.Contains("molhad") ||
                                       texto.Contains("umid");

                    if (!areaCritica)
                    {
                        continue;
                    }

                    string dr = ObterPrimeiroParametroPreenchido(e,
                        "DR", "IDR", "Diferencial", "Residual");

                    string drCircuito = string.Empty;
                    bool temDrBelravelConfigurado = false;

                    // Walks the element's circuits and stops at the first one with the stored
                    // protection flag set or with a filled DR-like parameter. If none qualifies,
                    // drCircuito keeps the value read from the last circuit tried.
                    try
                    {
                        FamilyInstance fi = e as FamilyInstance;
                        if (fi != null && fi.MEPModel != null)
                        {
                            ISet<ElectricalSystem> circuitos = null;

                            try
                            {
                                // GetElectricalSystems can throw for some MEP models; that case is
                                // handled as having no circuits.
                                circuitos = fi.MEPModel.GetElectricalSystems();
                            }
                            catch
                            {
                                circuitos = null;
                            }

                            if (circuitos != null)
                            {
                                foreach (ElectricalSystem c in circuitos)
                                {
                                    if (CircuitoTemIdrBelravelConfigurado(c))
                                    {
                                        temDrBelravelConfigurado = true;
                                        break;
                                    }

                                    drCircuito = ObterPrimeiroParametroPreenchido(c,
                                        "DR", "IDR", "Diferencial", "Residual");

                                    if (ValorEletricoParecePreenchido(drCircuito))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }

                    // The alert needs all three sources to be empty, so any one of them is enough
                    // to silence it.
                    if (!ValorEletricoParecePreenchido(dr) && !temDrBelravelConfigurado && !ValorEletricoParecePreenchido(drCircuito))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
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
            catch
            {
            }
        }

        /// <summary>
        /// Reads a tab-separated string from the circuit's extensible-storage entity. The first
        /// field must equal the expected version tag, case-insensitively, and both the second and
        /// third fields must be exactly "1". For example, tag\t1\t1 returns true, and tag\t1\t0 or
        /// a string with fewer than three fields returns false.
        /// </summary>
        private static bool CircuitoTemIdrBelravelConfigurado(ElectricalSystem circuito)
        {
            try
            {
                if (circuito == null)
                {
                    return false;
                }

                // The schema is looked up on every call; when it or its field is absent, no
                // circuit can have the flag.
                Schema schemaIdr = Schema.Lookup(new Guid("7C2467E5-1D88-4F49-AC36-89E3A7A4E821"));
                Field fieldIdr = schemaIdr == null ? null : schemaIdr.GetField("DadosProtecaoIdr");
                if (schemaIdr == null || fieldIdr == null)
                {
                    return false;
                }

                Entity en = circuito.GetEntity(schemaIdr);
                if (!en.IsValid())
                {
                    return false;
                }

                string dados = en.Get<string>(fieldIdr) ?? string.Empty;
                string[] p = dados.Split('\t');
                if (p.Length < 3)
                {
                    return false;
                }

                if (!string.Equals(p[0], "BELRAVEL_IDR_V1", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return p[1] == "1" && p[2] == "1";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks electrical fixtures and equipment for a ground/PE value, but only elements whose
        /// search text names a socket, equipment or panel keyword. Elements without a circuit are
        /// skipped unless IsElectricalEquipmentLike accepts them.
        /// </summary>
        private static void VerificarNbrAterramentoBasico(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> itens = new List<Element>();
                itens.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                itens.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment));

                foreach (Element e in itens)
                {
                    if (e == null) continue;
                    if (DeveIgnorarElementoSemCircuito(e) && !IsElectricalEquipmentLike(e)) continue;

                    // Among the candidate names are "PE" and the single letter "T", so any
                    // parameter carrying exactly those names counts as a ground value.
                    string terra = ObterPrimeiroParametroPreenchido(e,
                        "Terra", "PE", "Ground", "Grounding", "Condutor Terra", "T", "V8_Terra", "V8_PE");

                    string texto = GetElementSearchText(e);
                    // The short keywords are substring tests and can also match inside longer
                    // words.
                    bool tomadaOuEquipamento = texto.Contains("tomada") ||
                                               texto.Contains("tug") ||
                                               texto.Contains("tue") ||
                                               texto.Contains("equip") ||
                                               texto.Contains("qdc") ||
                                               texto.Contains("quadro") ||
                                               texto.Contains("painel");

                    if (tomadaOuEquipamento && !ValorEletricoParecePreenchido(terra))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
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
            catch
            {
            }
        }

        /// <summary>
        /// For equipment whose text looks like a panel, it checks the ground busbar and the neutral
        /// busbar separately. One panel can therefore get two alerts. Elements recognised as meters
        /// or service-entrance assemblies are skipped first.
        /// </summary>
        private static void VerificarNbrQuadrosIdentificacaoProtecao(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Element> quadros = ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment);

                foreach (Element q in quadros)
                {
                    if (q == null) continue;

                    string texto = GetElementSearchText(q);

                    if (EhMedidorOuPadraoEntrada(q) || EhMedidorOuPadraoEntrada(q))
                    {
                        continue;
                    }

                    bool pareceQuadro = texto.Contains("qdc") ||
                                        texto.Contains("quadro") ||
                                        texto.Contains("qgbt") ||
                                        texto.Contains("painel");

                    if (!pareceQuadro) continue;

                    // Generic names such as "PE" and "Terra" are accepted alongside the explicit
                    // busbar names, so a plain ground parameter on the panel also satisfies this
                    // check.
                    string terraBarra = ObterPrimeiroParametroPreenchido(q,
                        "Barramento Terra", "Barramento PE", "PE", "Terra", "Ground");

                    string neutroBarra = ObterPrimeiroParametroPreenchido(q,
                        "Barramento Neutro", "Neutro", "Neutral", "N");

                    if (!ValorEletricoParecePreenchido(terraBarra))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - quadro sem barramento terra",
                            Elemento = ObterNomeElemento(q),
                            ElementIdValue = BelravelIdInt(q.Id),
                            Descricao = "Não foi encontrada informação de barramento de terra/PE no quadro."
                        });
                    }

                    if (!ValorEletricoParecePreenchido(neutroBarra))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - quadro sem barramento neutro",
                            Elemento = ObterNomeElemento(q),
                            ElementIdValue = BelravelIdInt(q.Id),
                            Descricao = "Não foi encontrada informação de barramento de neutro no quadro."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Alerts only when a circuit has neither a length nor a stated voltage drop; either one
        /// alone is enough to pass. It uses the same circuit filter as the minimum-data check.
        /// </summary>
        private static void VerificarNbrDadosParaQuedaTensao(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<ElectricalSystem> circuitos = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && !DeveIgnorarCircuitoSemPainel(s))
                    .ToList();

                foreach (ElectricalSystem cir in circuitos)
                {
                    string comprimento = ObterPrimeiroParametroPreenchido(cir,
                        "Length", "Comprimento", "Comprimento do circuito", "Distância", "Distancia", "V8_Comprimento");

                    string quedaInformada = ObterPrimeiroParametroPreenchido(cir,
                        "Queda de tensão", "Queda Tensao", "Voltage Drop", "Vd", "VD", "V8_Queda_Tensao");

                    if (!ValorEletricoParecePreenchido(comprimento) && !ValorEletricoParecePreenchido(quedaInformada))
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Informativo",
                            Tipo = "NBR 5410 - dados de queda de tensão ausentes",
                            Elemento = ObterNomeCircuito(cir),
                            ElementIdValue = BelravelIdInt(cir.Id),
                            Descricao = "Não foram encontrados dados de comprimento ou queda de tensão. O plugin não consegue verificar queda de tensão sem esses dados."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first signed decimal number in the text, or 0 when there is none or parsing
        /// fails. Commas are turned into dots first, so "2,5 mm²" gives 2.5. A grouped value like
        /// "1.500,5" becomes "1.500.5" and gives 1.5. Negative numbers come back as they are.
        /// </summary>
        private static double ExtrairPrimeiroNumero(string texto)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(texto))
                {
                    return 0;
                }

                string t = texto.Replace(",", ".");
                Match m = Regex.Match(t, @"[-+]?\d+(\.\d+)?");
                if (!m.Success)
                {
                    return 0;
                }

                double v;
                if (double.TryParse(m.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out v))
                {
                    return v;
                }
            }
            catch
            {
            }

            return 0;
        }

        /// <summary>
        /// Each rule pairs a maximum section with a breaker limit, and the first rule that matches
        /// returns true. Example: 4 mm² with 40 A fails the 1.5 and 2.5 rules, then matches 4.0/32.
        /// Sections above 10 mm² are never flagged, and neither are breakers within the limit, such
        /// as 1.5 mm² with 16 A.
        /// </summary>
        private static bool DisjuntorMuitoAltoParaSecaoBasica(double disjuntorA, double caboMm2)
        {
            try
            {
                // Checagem indicativa simples. Não substitui análise normativa completa:
                // temperatura, agrupamento, método de instalação podem alterar a capacidade.
                if (caboMm2 <= 1.5 && disjuntorA > 16) return true;
                if (caboMm2 <= 2.5 && disjuntorA > 25) return true;
                if (caboMm2 <= 4.0 && disjuntorA > 32) return true;
                if (caboMm2 <= 6.0 && disjuntorA > 50) return true;
                if (caboMm2 <= 10.0 && disjuntorA > 63) return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Counts the end connectors of each conduit that ConectorTemLigacaoValida rejects and adds
        /// one alert per conduit that has any, with the count in the message. For example, two
        /// loose ends give "possui 2 ponta(s)". Conduits with no end connectors are skipped.
        /// </summary>
        private static void VerificarEletrodutosSoltos(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Conduit> eletrodutos = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .ToList();

                foreach (Conduit c in eletrodutos)
                {
                    if (c == null) continue;

                    List<Connector> pontas = GetConduitEndConnectors(c);
                    if (pontas.Count == 0) continue;

                    int soltos = 0;
                    foreach (Connector cn in pontas)
                    {
                        if (!ConectorTemLigacaoValida(cn))
                        {
                            soltos++;
                        }
                    }

                    if (soltos > 0)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Eletroduto com ponta solta",
                            Elemento = ObterNomeElemento(c),
                            ElementIdValue = BelravelIdInt(c.Id),
                            Descricao = "O eletroduto possui " + soltos.ToString() + " ponta(s) sem conexão física válida."
                        });
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Flags circuited or equipment-like elements that have no conduit curve within the
        /// tolerance. The check considers electrical fixtures, lighting fixtures, lighting devices
        /// and electrical equipment.
        /// </summary>
        private static void VerificarElementosComCircuitoSemEletrodutoProximo(Document doc, CheckCircuitacaoResultado resultado)
        {
            try
            {
                List<Curve> curvasEletroduto = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Conduit)
                    .WhereElementIsNotElementType()
                    .OfType<Conduit>()
                    .Select(c => (c.Location as LocationCurve)?.Curve)
                    .Where(c => c != null)
                    .ToList();

                // With no conduit curves in the model, nothing can be near anything, so the check
                // adds no alerts at all rather than flagging every element.
                if (curvasEletroduto.Count == 0)
                {
                    return;
                }

                List<Element> elementos = new List<Element>();
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingFixtures));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_LightingDevices));
                elementos.AddRange(ColetarElementos(doc, BuiltInCategory.OST_ElectricalEquipment));

                double toleranciaMm = 600;
                // The tolerance is converted from millimetres before it is compared with curve
                // geometry, which Revit measures in feet; 600 mm is about 1.97 ft.
                double toleranciaInt = MmToFeetCheck(toleranciaMm);
                int maxAlertas = 120;
                int total = 0;

                foreach (Element el in elementos)
                {
                    if (el == null) continue;
                    if (DeveIgnorarElementoSemCircuito(el)) continue;

                    bool temCircuito = ElementoPossuiCircuito(el);
                    bool equipamentoEletrico = IsElectricalEquipmentLike(el);
                    if (!temCircuito && !equipamentoEletrico) continue;

                    bool proximo = ElementoTemEletrodutoProximoEmPlanta(el, curvasEletroduto, toleranciaInt);

                    if (!proximo)
                    {
                        resultado.Alertas.Add(new CheckCircuitacaoAlerta
                        {
                            Severidade = "Atenção",
                            Tipo = "Elemento sem eletroduto próximo",
                            Elemento = ObterNomeElemento(el),
                            ElementIdValue = BelravelIdInt(el.Id),
                            Descricao = "O elemento possui circuito ou é equipamento elétrico, mas não há eletroduto próximo dentro de aproximadamente 600 mm em planta."
                        });

                        total++;
                        // Stops after 120 alerts. Elements later in the list are left unchecked,
                        // and the list runs fixtures first and electrical equipment last.
                        if (total >= maxAlertas)
                        {
                            return;
                        }
                    }
                }
            }
            catch
            {
            }
        }
    }
}
