/*
 * Builds one short-circuit row per sizing row from the origin panel's short-circuit row, and
 * stores the rows on the Revit circuit elements. Calcular and CalcularAlimentadores both use
 * CalcularLista and differ only in whether terminal circuits or feeders are kept. For feeders, the
 * destination panel is resolved first. Each row gets its grounding scheme, then CalcularItem adds
 * the cable section to the panel impedance, then protection settings are read and Atualizar runs.
 * Gravar does not depend on the calculation: it takes any list of rows and writes each as one
 * tab-separated string in an extensible storage entity.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    /// <summary>
    /// Curto-circuito no fim de cada alimentador e de cada circuito terminal: parte da impedância
    /// acumulada no painel de origem (BelravelCurtoPainelService) e soma o trecho de cabo do
    /// circuito. Grava o registro BELRAVEL_CURTO_CIRCUITO_V5 lido pelo Check e pelo Diagrama; o Memorial
    /// lê só o layout V3 desse registro e o snapshot do Dimensionamento.
    /// </summary>
    internal static class BelravelCurtoCircuitoService
    {
        /// <summary>
        /// Schema.Lookup finds stored data only through this GUID, so a different value would no
        /// longer find entities written before.
        /// </summary>
        internal static readonly Guid SchemaGuid = new Guid("87B1EB93-F2CB-48D8-BC9C-FDD9B2465D45");
        /// <summary>
        /// The schema has only this one string field, and every value travels inside it.
        /// </summary>
        internal const string FieldName = "DadosCurtoCircuito";
        /// <summary>
        /// This is the first token of each record and names its layout.
        /// </summary>
        private const string Meta = "BELRAVEL_CURTO_CIRCUITO_V5";

        // Mesmas constantes do cálculo nos painéis, para que o fim de um alimentador coincida com
        // a Icc do barramento que ele alimenta.
        private const double RhoCobre20OhmMm2M = 0.0175;
        /// <summary>
        /// Copper at operating temperature has a higher resistance than at 20 °C, so this value
        /// gives the minimum Icc.
        /// </summary>
        private const double RhoCobreOperacaoOhmMm2M = 0.0225;
        /// <summary>
        /// Cable reactance per metre, used unchanged in both the maximum and the minimum
        /// calculation.
        /// </summary>
        private const double ReatanciaTipicaOhmPorM = 0.00008;

        /// <summary>
        /// Terminal circuits only; feeders go through CalcularAlimentadores.
        /// </summary>
        public static ObservableCollection<BelravelCurtoCircuitoItem> Calcular(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> circuitos,
            IEnumerable<BelravelCurtoPainelItem> curtosPaineis,
            IEnumerable<BelravelAterramentoItem> aterramentos)
        {
            return CalcularLista(doc, circuitos, curtosPaineis, aterramentos, false);
        }

        public static ObservableCollection<BelravelCurtoCircuitoItem> CalcularAlimentadores(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> circuitos,
            IEnumerable<BelravelCurtoPainelItem> curtosPaineis,
            IEnumerable<BelravelAterramentoItem> aterramentos)
        {
            return CalcularLista(doc, circuitos, curtosPaineis, aterramentos, true);
        }

        private static ObservableCollection<BelravelCurtoCircuitoItem> CalcularLista(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> circuitos,
            IEnumerable<BelravelCurtoPainelItem> curtosPaineis,
            IEnumerable<BelravelAterramentoItem> aterramentos,
            bool alimentadores)
        {
            // Null lists and null entries are dropped. A missing input then gives an empty result,
            // or rows with a pending status, rather than an exception.
            var paineis = (curtosPaineis ?? Enumerable.Empty<BelravelCurtoPainelItem>()).Where(x => x != null).ToList();
            var listaAterramentos = (aterramentos ?? Enumerable.Empty<BelravelAterramentoItem>()).Where(x => x != null).ToList();
            var resultado = new ObservableCollection<BelravelCurtoCircuitoItem>();

            // Rows whose feeder flag differs from the requested kind are skipped, so the two
            // public entry points return disjoint sets.
            foreach (var circuito in (circuitos ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.EhAlimentadorDemanda == alimentadores))
            {
                // Only feeders have a destination; terminal rows carry an empty one.
                string destino = alimentadores ? ObterDestino(circuito, paineis) : string.Empty;
                var item = new BelravelCurtoCircuitoItem
                {
                    CircuitoId = circuito.CircuitoId,
                    Painel = circuito.Painel,
                    Circuito = circuito.Numero,
                    // Para alimentadores a descrição é o painel de destino, como o aterramento lê.
                    Descricao = alimentadores ? destino : (string.IsNullOrWhiteSpace(circuito.DescricaoCargaQdc) ? circuito.Nome : circuito.DescricaoCargaQdc),
                    TipoCircuitoProtecao = alimentadores ? "Alimentador" : "Terminal",
                    PainelDestinoProtecao = destino,
                    TensaoV = circuito.TensaoV,
                    Polos = circuito.Polos,
                    PolosEfetivos = circuito.Polos,
                    PolosOriginaisRevit = circuito.Polos,
                    ComprimentoM = circuito.RotaUmSentidoM,
                    SecaoMm2 = circuito.SecaoAdotadaMm2,
                    DisjuntorNominalA = circuito.DisjuntorAdotadoA
                };
                // This runs after the item is filled, since the lookup receives the item itself.
                BelravelAterramentoItem aterramento = BelravelAterramentoService.ObterParaItem(listaAterramentos, item);
                // With no matching grounding row, the scheme is empty.
                item.EsquemaAterramento = aterramento?.Esquema ?? string.Empty;

                // Panels are matched on normalized names, so case, accents, spaces and punctuation
                // are ignored. With duplicates the first one wins. With no match, painel is null
                // and CalcularItem reports it as pending.
                var painel = paineis.FirstOrDefault(x => Normalizar(x.Painel) == Normalizar(circuito.Painel));
                CalcularItem(item, circuito, painel);
                // Protection settings are read after the Icc values are set, and Atualizar runs
                // last on the complete row.
                BelravelCurtoPainelService.LerConfiguracaoProtecao(doc, item);
                item.Atualizar();
                resultado.Add(item);
            }
            return resultado;
        }

        /// <summary>
        /// Soma o trecho do circuito à impedância do painel: trifásica U/(√3·|Z|), fase-fase
        /// U/(2·|Z|) e, com neutro ou PE, U0/|Z + Zretorno|, o retorno passando de novo pela
        /// impedância do painel (ZSD_N/ZSD_PE) e pelo condutor N ou PE do circuito. A mínima
        /// repete o cálculo com a impedância mínima do painel e o cobre em temperatura de operação.
        /// </summary>
        private static void CalcularItem(BelravelCurtoCircuitoItem item, CircuitoDimensionamentoItem circuito, BelravelCurtoPainelItem painel)
        {
            // Parallel conductors per phase count only for feeders, with at least one; terminals
            // always use 1. For example, a feeder with 2 parallels halves the cable resistance and
            // reactance.
            int paralelos = circuito.EhAlimentadorDemanda ? Math.Max(1, circuito.CondutoresParalelosPorFase) : 1;
            item.TemNeutro = circuito.TemNeutroDimensionado;
            // Sections below 0.0001 mm² count as absent.
            item.TemPe = circuito.SecaoPeSugeridaMm2 > 0.0001;
            // A neutral without its own suggested section takes the phase section.
            item.SecaoNeutroMm2 = item.TemNeutro ? (circuito.SecaoNeutroSugeridaMm2 > 0.0001 ? circuito.SecaoNeutroSugeridaMm2 : item.SecaoMm2) : 0.0;
            item.SecaoPeMm2 = item.TemPe ? circuito.SecaoPeSugeridaMm2 : 0.0;
            item.MotivoPolosEfetivos = "Polos do circuito no Revit";
            item.MotivoDeteccaoNeutro = item.TemNeutro ? "Neutro dimensionado no circuito" : "Circuito sem neutro dimensionado";
            item.MotivoDeteccaoPe = item.TemPe ? "PE automático pela seção da fase" : "PE sem seção definida";
            item.PremissaSecoesRetorno = "N e PE pelas seções sugeridas no dimensionamento";

            // This check comes before the length check, so a missing panel value hides any other
            // pending cause. On each early return the Icc fields are left unset.
            if (painel == null || painel.IccBarramentoKa <= 0 || painel.ImpedanciaAcumuladaOhm <= 0)
            {
                item.Status = "Icc do painel de origem pendente";
                return;
            }

            item.NivelEstudoFonte = painel.NivelEstudoFonte ?? "Simplificado";
            item.ImpedanciaPainelOhm = painel.ImpedanciaAcumuladaOhm;
            item.ResistenciaPainelOhm = painel.ResistenciaAcumuladaOhm;
            item.ReatanciaPainelOhm = painel.ReatanciaAcumuladaOhm;
            item.ImpedanciaPainelMinimaOhm = painel.ImpedanciaAcumuladaMinimaOhm;
            item.ResistenciaPainelMinimaOhm = painel.ResistenciaAcumuladaMinimaOhm;
            item.ReatanciaPainelMinimaOhm = painel.ReatanciaAcumuladaMinimaOhm;
            item.IccMinimaEhEstimativa = painel.IccMinimaEhEstimativa;
            item.IccMinimaRxNaoInformado = painel.IccMinimaRxNaoInformado;

            // The panel voltage is the line voltage used for its Icc; without it, a single-pole
            // circuit voltage is taken as phase-to-neutral and raised by √3.
            double tensaoLinha = painel.TensaoV > 0 ? painel.TensaoV : (circuito.Polos >= 2 ? circuito.TensaoV : circuito.TensaoV * Math.Sqrt(3.0));
            double u0 = tensaoLinha / Math.Sqrt(3.0);
            item.TensaoLinhaUsadaV = tensaoLinha;
            item.TensaoFaseUsadaV = u0;
            item.U0UsadoNoCalculoV = u0;
            // The source loop is twice the panel impedance: out and back through the upstream
            // path.
            item.ZFonteLacoOhm = 2.0 * painel.ImpedanciaAcumuladaOhm;

            double comprimento = item.ComprimentoM;
            if (comprimento <= 0.0001 || item.SecaoMm2 <= 0.0001 || tensaoLinha <= 0)
            {
                item.Status = comprimento <= 0.0001 ? "Comprimento do circuito pendente" : item.SecaoMm2 <= 0.0001 ? "Seção do circuito pendente" : "Tensão pendente";
                return;
            }

            // For example, 50 m of 10 mm² with one parallel gives rCabo = 0.0175·50/10 = 0.0875 Ω,
            // rCaboMin = 0.1125 Ω and xCabo = 0.004 Ω.
            double xCabo = ReatanciaTipicaOhmPorM * comprimento / paralelos;
            double rCabo = RhoCobre20OhmMm2M * comprimento / (item.SecaoMm2 * paralelos);
            double rCaboMin = RhoCobreOperacaoOhmMm2M * comprimento / (item.SecaoMm2 * paralelos);
            item.ResistenciaCircuitoOhm = rCabo;
            item.ReatanciaCircuitoOhm = xCabo;
            item.ImpedanciaCircuitoOhm = Modulo(rCabo, xCabo);

            // Resistance and reactance are summed separately before taking the modulus. The
            // minimum uses the panel's minimum values and hot copper, with the same reactance.
            double r = painel.ResistenciaAcumuladaOhm + rCabo, x = painel.ReatanciaAcumuladaOhm + xCabo;
            double rMin = painel.ResistenciaAcumuladaMinimaOhm + rCaboMin, xMin = painel.ReatanciaAcumuladaMinimaOhm + xCabo;
            item.ImpedanciaTotalOhm = Modulo(r, x);
            double zMin = Modulo(rMin, xMin);
            // The loop values count the panel's resistance and reactance a second time, matching
            // ZFonteLacoOhm; Laco then adds the circuit's return conductor.
            double rLaco = r + painel.ResistenciaAcumuladaOhm, xLaco = x + painel.ReatanciaAcumuladaOhm;
            double rLacoMin = rMin + painel.ResistenciaAcumuladaMinimaOhm, xLacoMin = xMin + painel.ReatanciaAcumuladaMinimaOhm;

            // Three-phase Icc is U0 over |Z|. For example, a 380 V line and |Z| = 0.1 Ω give
            // 219.4/0.1/1000 ≈ 2.19 kA.
            item.IccMaximaKa = KiloAmpere(tensaoLinha / Math.Sqrt(3.0), item.ImpedanciaTotalOhm);
            item.IccMinimaKa = KiloAmpere(tensaoLinha / Math.Sqrt(3.0), zMin);
            item.ZFfFimOhm = 2.0 * item.ImpedanciaTotalOhm;
            // Phase-to-phase values exist only for circuits with at least two poles; single-pole
            // rows leave them unset.
            if (circuito.Polos >= 2)
            {
                item.IccMaximaFfKa = KiloAmpere(tensaoLinha, 2.0 * item.ImpedanciaTotalOhm);
                item.IccMinimaFfKa = KiloAmpere(tensaoLinha, 2.0 * zMin);
            }
            if (item.TemNeutro)
            {
                // The neutral return is divided by the parallels, like the phases.
                item.ZFnFimOhm = Laco(rLaco, xLaco, item.SecaoNeutroMm2, comprimento, paralelos, RhoCobre20OhmMm2M);
                item.IccMaximaFnKa = KiloAmpere(u0, item.ZFnFimOhm);
                item.IccMinimaFnKa = KiloAmpere(u0, Laco(rLacoMin, xLacoMin, item.SecaoNeutroMm2, comprimento, paralelos, RhoCobreOperacaoOhmMm2M));
            }
            if (item.TemPe)
            {
                // A single PE conductor accompanies the circuit, so it is not divided by the
                // phase parallels.
                item.ZFpeFimOhm = Laco(rLaco, xLaco, item.SecaoPeMm2, comprimento, 1, RhoCobre20OhmMm2M);
                item.IccMaximaFpeKa = KiloAmpere(u0, item.ZFpeFimOhm);
                item.IccMinimaFpeKa = KiloAmpere(u0, Laco(rLacoMin, xLacoMin, item.SecaoPeMm2, comprimento, 1, RhoCobreOperacaoOhmMm2M));
            }
            item.Status = item.EhEstudoSimplificado ? "Calculado — nível de estudo simplificado" : "Calculado";
        }

        /// <summary>
        /// |Z| of the fault loop: the phase path and the panel's return path so far, plus the
        /// return conductor of the circuit.
        /// </summary>
        private static double Laco(double r, double x, double secaoRetornoMm2, double comprimentoM, int paralelos, double rho)
        {
            // A missing return section gives 0, which KiloAmpere turns into 0 kA instead of
            // dividing by zero.
            if (secaoRetornoMm2 <= 0.0001) return 0.0;
            // For example, a 6 mm² PE over 50 m with rho 0.0175 adds 0.0175·50/6 ≈ 0.146 Ω to the
            // loop resistance.
            double rRetorno = rho * comprimentoM / (secaoRetornoMm2 * paralelos);
            double xRetorno = ReatanciaTipicaOhmPorM * comprimentoM / paralelos;
            return Modulo(r + rRetorno, x + xRetorno);
        }

        private static double Modulo(double r, double x) => Math.Sqrt(r * r + x * x);

        private static double KiloAmpere(double tensaoV, double impedanciaOhm)
        {
            // Volts over ohms gives amperes, divided by 1000 for kA. A voltage or impedance of
            // zero or less gives 0.
            return tensaoV > 0 && impedanciaOhm > 0 ? tensaoV / impedanciaOhm / 1000.0 : 0.0;
        }

        /// <summary>
        /// The panel fed by the feeder is the one whose short-circuit row names this feeder's
        /// panel and number; otherwise the destination the sizing already holds.
        /// </summary>
        private static string ObterDestino(CircuitoDimensionamentoItem alimentador, IList<BelravelCurtoPainelItem> paineis)
        {
            // The feeding panel is matched by normalized name, and the feeder number by trimmed,
            // case-insensitive text. The first matching row wins.
            var painel = paineis.FirstOrDefault(x =>
                Normalizar(x.AlimentadoPor) == Normalizar(alimentador.Painel)
                && !string.IsNullOrWhiteSpace(x.CircuitoAlimentador)
                && string.Equals(x.CircuitoAlimentador.Trim(), (alimentador.Numero ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            return painel != null ? painel.Painel : (alimentador.PainelDestino ?? string.Empty).Trim();
        }

        public static void Gravar(Document doc, IEnumerable<BelravelCurtoCircuitoItem> itens)
        {
            // With no document, nothing is written and no error is raised.
            if (doc == null) return;
            var schema = Schema.Lookup(SchemaGuid);
            // The schema is created only when Lookup finds none; otherwise the existing one is
            // reused.
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("BELRAVEL_Curto_Circuito");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }

            // A transaction is opened only when none is already open. Inside the caller's
            // transaction, the writes join it and the caller commits.
            bool criarTransacao = !doc.IsModifiable;
            Transaction t = null;
            try
            {
                if (criarTransacao)
                {
                    t = new Transaction(doc, "BELRAVEL - Curto-circuito nos circuitos");
                    t.Start();
                }

                foreach (var item in itens ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                {
                    // Rows without a valid circuit id, or whose element no longer exists, are
                    // skipped without error.
                    if (item?.CircuitoId == null || item.CircuitoId == ElementId.InvalidElementId) continue;
                    var circuito = doc.GetElement(item.CircuitoId);
                    if (circuito == null) continue;
                    // Positions are the format read by the Check, Memorial and Diagram commands:
                    // 11/12 Icc, 14 curve, 15 breaking capacity, 17 breaker, 19 magnetic trip,
                    // 22..27 FF/FN/FPE, 31 and 33 the designer's curve and model.
                    var data = string.Join("\t", new[]
                    {
                        Meta,
                        item.Painel ?? "",
                        item.Circuito ?? "",
                        F(item.TensaoV),
                        F(item.ComprimentoM),
                        F(item.SecaoMm2),
                        F(item.ImpedanciaPainelOhm),
                        F(item.ResistenciaCircuitoOhm),
                        F(item.ReatanciaCircuitoOhm),
                        F(item.ImpedanciaCircuitoOhm),
                        F(item.ImpedanciaTotalOhm),
                        F(item.IccMaximaKa),
                        F(item.IccMinimaKa),
                        item.Status ?? "",
                        item.CurvaDisjuntor ?? "",
                        F(item.CapacidadeInterrupcaoKa),
                        item.ResultadoInterrupcao ?? "",
                        F(item.DisjuntorNominalA),
                        F(item.MultiploMagneticoConservador),
                        F(item.CorrenteAtuacaoMagneticaA),
                        F(item.RelacaoIccMinimaIn),
                        item.ResultadoDesligamento ?? "",
                        F(item.IccMaximaFfKa),
                        F(item.IccMinimaFfKa),
                        F(item.IccMaximaFnKa),
                        F(item.IccMinimaFnKa),
                        F(item.IccMaximaFpeKa),
                        F(item.IccMinimaFpeKa),
                        F(item.SecaoNeutroMm2),
                        F(item.SecaoPeMm2),
                        item.TipoCircuitoProtecao ?? "",
                        item.AlterarCurva ?? "",
                        item.AlterarFabricante ?? "",
                        item.AlterarModelo ?? ""
                    });
                    var e = new Entity(schema);
                    e.Set(schema.GetField(FieldName), data);
                    // SetEntity replaces any entity of this schema already on the element, so each
                    // save overwrites the previous record.
                    circuito.SetEntity(e);
                }

                if (criarTransacao) t.Commit();
            }
            catch
            {
                // Only a transaction started here is rolled back, and the exception is rethrown so
                // the caller still sees the failure.
                if (criarTransacao && t != null && t.HasStarted()) t.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Formatting is shared with the panel service, so both records write numbers the same way.
        /// </summary>
        private static string F(double v) => BelravelCurtoPainelService.F(v);

        private static string Normalizar(string texto)
        {
            // For example, "QD-Térreo 1" becomes "QDTERREO1": trimmed, uppercased, with accents
            // split off by FormD and dropped, and only letters and digits kept.
            return new string((texto ?? string.Empty).Trim().ToUpperInvariant()
                .Normalize(System.Text.NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
                .ToArray());
        }
    }
}
