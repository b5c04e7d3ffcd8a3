/*
 * CriarItem reads a circuit through helpers that swallow Revit exceptions and fall back to empty
 * text or zero, so a bad parameter degrades the row instead of aborting it. From the read power,
 * voltage and poles it derives the design current. It then classifies the circuit as feeder or
 * terminal and fills the lengths through AplicarComprimentos. Finally it seeds the breaker and
 * initial section on the item through InicializarDimensionamento. The public helpers expose the
 * breaker, section, power, voltage-drop and text rules to other callers. The only shared state is
 * the constant copper resistivity and reference cable.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Lê um circuito do Revit e monta a linha de dimensionamento: potência, tensão, polos, uso,
    /// comprimentos (Revit, Fiação BELRAVEL e rota crítica), pré-dimensionamento do disjuntor e
    /// da seção inicial. Os critérios térmicos e de queda ficam em CircuitoDimensionamentoItem.
    /// </summary>
    internal static class CircuitoDimensionamentoService
    {
        // Resistividade do cobre a 20 °C (Ω·mm²/m), a mesma das demais quedas e do curto.
        private const double ResistividadeCobre20 = 0.0175;

        // Cabo de referência das seções iniciais: cobre/PVC no método B1, dois condutores carregados.
        private static readonly BelravelTipoCaboProjetoItem CaboReferencia = new BelravelTipoCaboProjetoItem
        {
            Nome = "Cobre PVC 70 °C",
            Material = "Cu",
            Isolacao = "PVC",
            TemperaturaC = 70
        };

        /// <summary>
        /// Order matters: the current must exist before AplicarComprimentos, which passes it to the
        /// lighting and branch route calculations. Sizing is seeded last, from the status decided
        /// here. A null circuit still returns an item, marked invalid with zero breaker and zero
        /// section.
        /// </summary>
        public static CircuitoDimensionamentoItem CriarItem(
            Document doc,
            ElectricalSystem circuito,
            IDictionary<string, BelravelFiacaoCircuitoResumo> fiacaoResumo,
            GraphBuildResult graph)
        {
            var item = new CircuitoDimensionamentoItem();
            if (circuito == null)
            {
                item.Status = "Circuito inválido";
                item.InicializarDimensionamento(0.0, 0.0, item.Status);
                return item;
            }

            item.CircuitoId = circuito.Id;
            item.CircuitoId64 = RevitCompatibility.ObterValorId(circuito.Id);
            item.Numero = LerTexto(() => circuito.CircuitNumber);
            item.NumeroExibicao = item.Numero;
            // The circuit name parameter is preferred; the element Name is used only when that
            // parameter is blank.
            item.Nome = PrimeiroTexto(LerParametroTexto(circuito, BuiltInParameter.RBS_ELEC_CIRCUIT_NAME), LerTexto(() => circuito.Name));
            item.Painel = ObterNomePainel(LerBase(circuito));
            item.Uso = ObterUsoCircuitoPublico(circuito);
            item.DescricaoCargaQdc = ObterDescricaoCargaQdcPublica(circuito);
            item.PotenciaVA = ObterPotenciaAparentePublica(doc, circuito);
            item.TensaoV = LerNumero(circuito, "Tensão", "Tensao", "Voltage");
            // Poles are never below 1, so a failed read still counts as single-phase.
            item.Polos = Math.Max(1, LerPolos(circuito));
            // Without a phase label the text is built from the poles, e.g. 3 poles gives "3F".
            item.Fases = PrimeiroTexto(LerTexto(() => circuito.PhaseLabel), item.Polos.ToString(CultureInfo.InvariantCulture) + "F");

            // A circuit that feeds another panel is a feeder; any other circuit, including one
            // whose search failed, is terminal.
            FamilyInstance quadroDestino = EncontrarQuadroDestino(doc, circuito);
            item.TipoCircuito = quadroDestino != null ? "Alimentador" : "Terminal";
            item.PainelDestino = ObterNomePainel(quadroDestino);
            // Lighting is detected by "ilumin" in the normalized use, so "Iluminação" and
            // "ILUMINACAO" both give a 1.5 mm² minimum; every other use gets 2.5 mm².
            item.SecaoMinimaUsoMm2 = NormalizarTextoPublico(item.Uso).Contains("ilumin") ? 1.5 : 2.5;

            // Example: 2200 VA at 220 V on 1 pole gives 10 A; 10000 VA at 380 V on 3 poles gives
            // 10000 / (1.732 · 380) ≈ 15.19 A.
            item.CorrenteA = CalcularCorrente(item.PotenciaVA, item.TensaoV, item.Polos);
            AplicarComprimentos(doc, circuito, item, fiacaoResumo, graph);

            // A demand feeder passes without power, but every circuit needs a positive voltage;
            // the justification reports voltage first when both are missing.
            bool leituraOk = item.TensaoV > 0.0001 && (item.PotenciaVA > 0.0001 || item.EhAlimentadorDemanda);
            item.Status = leituraOk ? "Leitura OK" : "Dados incompletos";
            item.Justificativa = leituraOk
                ? "Disjuntor padronizado pela corrente de projeto; seção inicial pela capacidade do cobre/PVC no método B1."
                : (item.TensaoV <= 0.0001 ? "Tensão do circuito não encontrada." : "Potência do circuito não encontrada.");

            // Current leads to breaker and breaker leads to section. With no current there is no
            // breaker, and the section falls back to the use minimum, 1.5 or 2.5 mm².
            double disjuntor = item.CorrenteA > 0.0001 ? SugerirDisjuntorPadraoPublico(item.CorrenteA) : 0.0;
            double secaoInicial = disjuntor > 0.0001 ? SugerirSecaoInicialPublica(disjuntor) : item.SecaoMinimaUsoMm2;
            item.InicializarDimensionamento(disjuntor, secaoInicial, leituraOk ? "Pré-dimensionado" : "Aguardando dados");
            return item;
        }

        /// <summary>
        /// Smallest standard rating at or above the current, from the same catalogue the
        /// selectivity check uses. Example: 18.2 A gives 20 A.
        /// </summary>
        public static double SugerirDisjuntorPadraoPublico(double correnteA)
        {
            return BelravelSelectividadeService.SugerirDisjuntorComercial(correnteA);
        }

        /// <summary>
        /// Smallest section whose copper/PVC capacity in method B1 with two loaded conductors
        /// reaches the breaker rating (In ≤ Iz). Example: 20 A gives 2.5 mm² (24 A); above the
        /// 240 mm² capacity, 240 mm² is returned and parallels take over.
        /// </summary>
        public static double SugerirSecaoInicialPublica(double disjuntorA)
        {
            // A zero or negative rating returns 0 rather than a section.
            if (disjuntorA <= 0.0001) return 0.0;
            double secao = BelravelCapacidadeConducaoService.ObterMenorSecaoQueAtende("B1", 2, disjuntorA, CaboReferencia);
            return secao > 0.0001 ? secao : 240.0;
        }

        public static double ObterPotenciaAparentePublica(Document doc, ElectricalSystem circuito)
        {
            if (circuito == null) return 0.0;
            // The circuit's native apparent power is used when positive; otherwise the connected
            // elements are aggregated, and any exception during aggregation gives 0 VA.
            double va = BelravelPotenciaAgregacaoService.ObterPotenciaAparenteCircuitoNativaVA(circuito);
            if (va > 0.0001) return va;
            // Without a native total, the connected elements are summed by the project's method.
            try
            {
                return BelravelPotenciaAgregacaoService.AgregarElementosVA(doc, circuito.Elements.Cast<Element>());
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Queda em volts pelo laço elétrico, cobre a 20 °C (a correção de temperatura fica com o
        /// chamador). Monofásico/bifásico: ΔV = ρ · L_laço · I / S, com o laço já em ida e volta.
        /// Trifásico: ΔV = √3 · ρ · L · I / S, com a rota de um sentido. Exemplo: 20 A em 30 m de
        /// laço e 2,5 mm² dá 0,0175 · 30 · 20 / 2,5 = 4,2 V.
        /// </summary>
        public static double CalcularQuedaPorLacoEletrico(
            double correnteA,
            double rotaUmSentidoM,
            double comprimentoLacoM,
            double secaoMm2,
            int polos)
        {
            // Zero current or section gives no drop, and negative lengths are clamped to 0.
            // Three-phase example: 20 A over a 30 m one-way route on 2.5 mm² gives 1.732 · 0.0175
            // · 30 · 20 / 2.5 ≈ 7.27 V.
            if (correnteA <= 0.0001 || secaoMm2 <= 0.0001) return 0.0;
            if (polos >= 3)
                return Math.Sqrt(3.0) * ResistividadeCobre20 * Math.Max(0.0, rotaUmSentidoM) * correnteA / secaoMm2;
            return ResistividadeCobre20 * Math.Max(0.0, comprimentoLacoM) * correnteA / secaoMm2;
        }

        public static string ObterUsoCircuitoPublico(ElectricalSystem circuito)
        {
            // Names are tried in this order and the first non-blank value wins, so the BELRAVEL
            // parameter overrides the generic ones.
            return LerPrimeiroParametroTexto(circuito,
                "BELRAVEL_Tipo_Carga", "V8_Tipo_Carga", "Tipo de Carga", "Tipo Carga", "Tipo da Carga",
                "Uso", "Use", "Load Classification", "Load Type");
        }

        public static string ObterDescricaoCargaQdcPublica(ElectricalSystem circuito)
        {
            return LerPrimeiroParametroTexto(circuito,
                "BELRAVEL_Descricao_Circuito", "V8_Descricao_Circuito", "Descrição", "Descricao", "Description",
                "Circuit Description", "Load Description", "Descrição da Carga", "Descricao da Carga",
                "Nome da Carga", "Nome Carga", "Load Name");
        }

        /// <summary>
        /// Lower case, no accents, single spaces: " Iluminação  Sala " gives "iluminacao sala".
        /// </summary>
        public static string NormalizarTextoPublico(string texto)
        {
            return BelravelConferenciaCurtoSelectividadeCsv.NormalizarTexto(texto).ToLowerInvariant();
        }

        private static void AplicarComprimentos(
            Document doc,
            ElectricalSystem circuito,
            CircuitoDimensionamentoItem item,
            IDictionary<string, BelravelFiacaoCircuitoResumo> fiacaoResumo,
            GraphBuildResult graph)
        {
            // The Revit length is always read, even when a route is found later, so both values
            // stay available for display.
            item.ComprimentoRevitM = LerComprimentoRevitM(circuito);

            BelravelFiacaoCircuitoResumo resumo;
            // The wiring summary is looked up by panel name and circuit number, so an empty panel
            // name or number can leave resumo null.
            BelravelFiacaoDataService.TentarObterResumo(fiacaoResumo, item.Painel, item.Numero, out resumo);
            if (resumo != null)
            {
                item.ComprimentoBelravelM = resumo.ComprimentoFaseMaximoM;
                item.TrechosBelravel = resumo.QuantidadeTrechos;
            }

            // The shared wiring graph is tried first; the stored wiring runs of the circuit are
            // the fallback when the graph is missing or does not reach the loads.
            BelravelRotaCriticaResultado rota = graph != null ? BelravelRotaCriticaGrafoFiacaoService.Calcular(doc, circuito, graph) : null;
            if (rota == null || !rota.Encontrada)
            {
                var rotaFiacao = BelravelRotaCriticaService.Calcular(doc, circuito, resumo);
                // When the graph produced a result that failed and the stored-wiring fallback also
                // fails, the graph result and its diagnostic are kept; with no graph at all, the
                // fallback result is used whatever it says.
                if (rota == null || rotaFiacao.Encontrada) rota = rotaFiacao;
            }
            // A route counts only when it was found and has a positive length; otherwise its
            // length is stored as 0.
            item.RotaCriticaBelravelValida = rota.Encontrada && rota.ComprimentoM > 0.0001;
            item.RotaCriticaBelravelM = item.RotaCriticaBelravelValida ? rota.ComprimentoM : 0.0;
            item.TerminaisRotaBelravel = rota.TerminaisAlcancados;
            item.DiagnosticoRotaBelravel = rota.Diagnostico;
            // The length source text follows the same precedence: the critical route, then the
            // Revit length, then none.
            item.OrigemComprimento = item.RotaCriticaBelravelValida
                ? "Rota crítica BELRAVEL"
                : (item.ComprimentoRevitM > 0.0001 ? "Comprimento do circuito no Revit" : "Sem comprimento");

            // Demand feeders and runs without a graph stop here, leaving the lighting and branch
            // fields at their defaults.
            if (item.EhAlimentadorDemanda || graph == null) return;

            if (NormalizarTextoPublico(item.Uso).Contains("ilumin"))
            {
                var iluminacao = BelravelRotaCriticaGrafoFiacaoService.CalcularIluminacaoSimples(doc, circuito, graph, item.CorrenteA);
                item.IluminacaoSimplesValida = iluminacao.Encontrada && iluminacao.ComprimentoM > 0.0001;
                item.LacoIluminacaoSimplesM = iluminacao.ComprimentoM;
                item.DiagnosticoIluminacao = iluminacao.Diagnostico;
                item.ReferenciaCriticaIluminacao = iluminacao.ReferenciaCritica;
                item.QdcAteInterruptorM = iluminacao.QdcAteInterruptorM;
                item.InterruptorAteLuminariaM = iluminacao.InterruptorAteLuminariaM;
                item.LuminariaAteQdcM = iluminacao.LuminariaAteQdcM;
                item.MomentoEletricoIluminacaoAm = iluminacao.MomentoEletricoAm;
                item.TopologiaCircuitoTexto = iluminacao.TopologiaCircuitoTexto;
                item.ComandosIluminacaoDiagnostico = iluminacao.ComandosDiagnostico;
                // Builds text such as "S1: 12.34 m; S2: 8.00 m", in the current culture with two
                // decimals; null entries are skipped and a null command shows as "-".
                item.DiagnosticoComandosTexto = string.Join("; ", (iluminacao.ComandosDiagnostico ?? new List<BelravelComandoIluminacaoDiagnostico>())
                    .Where(x => x != null)
                    .Select(x => (x.Comando ?? "-") + ": " + x.LacoGeometricoM.ToString("N2", CultureInfo.CurrentCulture) + " m"));
                return;
            }

            // Every non-lighting circuit goes through the per-branch calculation, which also uses
            // the current and poles.
            var ramos = BelravelRotaCriticaGrafoFiacaoService.CalcularTugTuePorRamos(doc, circuito, graph, item.CorrenteA, item.Polos);
            item.TugTueRamosValido = ramos.Encontrado && ramos.RotaCriticaM > 0.0001;
            item.MomentoEletricoTugTueAm = ramos.MomentoEletricoAm;
            item.RotaCriticaTugTueM = ramos.RotaCriticaM;
            item.ReferenciaCriticaTugTue = ramos.ReferenciaCritica;
        }

        private static double CalcularCorrente(double potenciaVA, double tensaoV, int polos)
        {
            if (potenciaVA <= 0.0001 || tensaoV <= 0.0001) return 0.0;
            // Three or more poles use the line-to-line formula S / (√3 · V); one or two poles
            // divide by V.
            return polos >= 3 ? potenciaVA / (Math.Sqrt(3.0) * tensaoV) : potenciaVA / tensaoV;
        }

        /// <summary>
        /// The destination panel is the first element of the circuit that is itself the base
        /// equipment of another circuit, the same rule the demand service uses.
        /// </summary>
        private static FamilyInstance EncontrarQuadroDestino(Document doc, ElectricalSystem circuito)
        {
            // Any exception here returns null, so the circuit is treated as terminal.
            if (doc == null || circuito == null) return null;
            try
            {
                // Every call collects all circuits of the document to build the set of panel ids
                // that serve as base equipment.
                var bases = new HashSet<long>(new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Select(LerBase)
                    .Where(x => x != null)
                    .Select(x => RevitCompatibility.ObterValorId(x.Id)));
                foreach (Element elemento in circuito.Elements)
                {
                    if (elemento is FamilyInstance candidato && bases.Contains(RevitCompatibility.ObterValorId(candidato.Id)))
                        return candidato;
                }
            }
            catch
            {
            }
            return null;
        }

        private static FamilyInstance LerBase(ElectricalSystem circuito)
        {
            // BaseEquipment may throw on some circuits, and that case is read as no panel.
            try { return circuito?.BaseEquipment; } catch { return null; }
        }

        private static string ObterNomePainel(FamilyInstance quadro)
        {
            if (quadro == null) return string.Empty;
            // The panel name parameter is preferred over the element Name.
            return PrimeiroTexto(LerParametroTexto(quadro, BuiltInParameter.RBS_ELEC_PANEL_NAME), LerTexto(() => quadro.Name));
        }

        private static int LerPolos(ElectricalSystem circuito)
        {
            // PolesNumber is tried first, then the poles parameter; if both fail the result is 1.
            try { return circuito.PolesNumber; } catch { }
            try
            {
                Parameter p = circuito.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);
                if (p != null && p.HasValue) return p.AsInteger();
            }
            catch { }
            return 1;
        }

        private static double LerComprimentoRevitM(ElectricalSystem circuito)
        {
            // Only a positive Double parameter counts, and it is converted from Revit internal
            // units to meters; "Comprimento" is tried before "Length".
            foreach (string nome in new[] { "Comprimento", "Length" })
            {
                try
                {
                    Parameter p = circuito.LookupParameter(nome);
                    if (p != null && p.StorageType == StorageType.Double && p.AsDouble() > 0.0)
                        return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Meters);
                }
                catch { }
            }
            return 0.0;
        }

        /// <summary>
        /// The displayed text is parsed first ("220 V" gives 220), since the raw double of an
        /// electrical parameter is kept in internal units.
        /// </summary>
        private static double LerNumero(Element elemento, params string[] nomes)
        {
            foreach (string nome in nomes)
            {
                try
                {
                    Parameter p = elemento.LookupParameter(nome);
                    if (p == null || !p.HasValue) continue;
                    // The first number in the displayed text is taken, with a comma or point
                    // decimal: "220 V" gives 220 and "127,5 V" gives 127.5. A zero or unparsable
                    // value falls back to the raw double converted to volts, and then to the next
                    // name.
                    Match m = Regex.Match(p.AsValueString() ?? p.AsString() ?? string.Empty, @"\d+(?:[\.,]\d+)?");
                    if (m.Success && double.TryParse(m.Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double valor) && valor > 0.0)
                        return valor;
                    if (p.StorageType == StorageType.Double && p.AsDouble() > 0.0)
                        return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), UnitTypeId.Volts);
                }
                catch { }
            }
            return 0.0;
        }

        private static string LerPrimeiroParametroTexto(Element elemento, params string[] nomes)
        {
            if (elemento == null) return string.Empty;
            foreach (string nome in nomes)
            {
                try
                {
                    Parameter p = elemento.LookupParameter(nome);
                    if (p == null) continue;
                    // String parameters are read raw; any other storage type uses its displayed
                    // text, units included.
                    string valor = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();
                    if (!string.IsNullOrWhiteSpace(valor)) return valor.Trim();
                }
                catch { }
            }
            return string.Empty;
        }

        private static string LerParametroTexto(Element elemento, BuiltInParameter parametro)
        {
            // A missing element, missing parameter or failed read gives an empty string.
            try { return elemento?.get_Parameter(parametro)?.AsString() ?? string.Empty; } catch { return string.Empty; }
        }

        private static string LerTexto(Func<string> leitura)
        {
            // A throwing or null read gives an empty string; other results are trimmed.
            try { return (leitura() ?? string.Empty).Trim(); } catch { return string.Empty; }
        }

        private static string PrimeiroTexto(params string[] valores)
        {
            // Returns the first value that is not blank, trimmed, or an empty string when all are
            // blank.
            return (valores.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty).Trim();
        }
    }
}
