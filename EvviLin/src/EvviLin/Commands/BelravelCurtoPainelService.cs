/*
 * Computes a simplified three-phase short-circuit current at each panel bus and stores the results
 * on the panel elements through Revit extensible storage. It walks outward from each configured
 * source over feeder circuits, adding each feeder's resistance and reactance to the running
 * totals. The multi-source Calcular filters and deduplicates the sources, runs the single-source
 * walk for each one, and keeps the first reached row for each panel. The single-source walk starts
 * from a level-0 row built from the source's impedances, then adds a panel once the panel feeding
 * it has been reached. Normalizar is the shared key for matching panel names everywhere. Gravar
 * writes the rows, and LerConfiguracaoProtecao reads breaker settings from a circuit record kept
 * under another service's schema.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviLin.Commands
{
    /// <summary>
    /// Curto-circuito trifásico simplificado nos painéis. O cabo do próprio alimentador é somado
    /// antes de avaliar se o curto existe no barramento do painel relacionado.
    /// </summary>
    internal sealed class BelravelCurtoPainelItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Calcular fills the values: impedances in ohms and currents in kA. Plain fields use
        /// copper at 20 °C for the maximum current, and the ...Minima fields use the
        /// operating-temperature resistivity for the minimum current.
        /// </summary>
        public string Painel { get; set; }
        public ElementId EquipamentoId { get; set; }
        public string AlimentadoPor { get; set; }
        public string CircuitoAlimentador { get; set; }
        public double TensaoV { get; set; }
        public double ComprimentoAlimentadorM { get; set; }
        public double SecaoAlimentadorMm2 { get; set; }
        public double ResistenciaTrechoOhm { get; set; }
        public double ReatanciaTrechoOhm { get; set; }
        public double ImpedanciaTrechoOhm { get; set; }
        public double ResistenciaAcumuladaOhm { get; set; }
        public double ReatanciaAcumuladaOhm { get; set; }
        public double ImpedanciaAcumuladaOhm { get; set; }
        public double IccBarramentoKa { get; set; }
        public double ResistenciaTrechoMinimaOhm { get; set; }
        public double ReatanciaTrechoMinimaOhm { get; set; }
        public double ImpedanciaTrechoMinimaOhm { get; set; }
        public double ResistenciaAcumuladaMinimaOhm { get; set; }
        public double ReatanciaAcumuladaMinimaOhm { get; set; }
        public double ImpedanciaAcumuladaMinimaOhm { get; set; }
        public double IccMinimaBarramentoKa { get; set; }
        public bool IccMinimaEhEstimativa { get; set; }
        public bool IccMinimaRxNaoInformado { get; set; }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this reads as "blank, or containing neither
        /// form of the word". So "Avançado" or "avancado" gives false, while null, "" and
        /// "Simplificado" give true.
        /// </summary>
        public bool EhEstudoSimplificado
        {
            get
            {
                return string.IsNullOrWhiteSpace(NivelEstudoFonte) ||
                        NivelEstudoFonte.IndexOf("avanç", StringComparison.OrdinalIgnoreCase) < 0 &&
                        NivelEstudoFonte.IndexOf("avanc", StringComparison.OrdinalIgnoreCase) < 0;
            }
        }
        /// <summary>
        /// Rows start as a simplified study until Calcular copies the source's level into them.
        /// </summary>
        public string NivelEstudoFonte { get; set; } = "Simplificado";
        public int Nivel { get; set; }
        public string Status { get; set; }

        public string AlimentadoPorTexto
        {
            // An empty AlimentadoPor marks the level-0 source row, which has no feeder upstream.
            get { return string.IsNullOrWhiteSpace(AlimentadoPor) ? "Fonte" : AlimentadoPor; }
        }
        public string TensaoTexto
        {
            get
            {
                return TensaoV <= 0 ? "—" : TensaoV.ToString("0.##", CultureInfo.CurrentCulture) + " V";
            }
        }
        public string ComprimentoTexto
        {
            get
            {
                // A zero length on the source row (Nivel 0) shows a dash because that row has no
                // feeder. On downstream rows a zero length means the data is missing, so it shows
                // "Pendente".
                return ComprimentoAlimentadorM <= 0 ? (Nivel == 0 ? "—" : "Pendente") :
                    ComprimentoAlimentadorM.ToString("0.##", CultureInfo.CurrentCulture) + " m";
            }
        }
        public string SecaoTexto
        {
            get
            {
                return SecaoAlimentadorMm2 <= 0 ? (Nivel == 0 ? "—" : "Pendente") :
                    SecaoAlimentadorMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²";
            }
        }
        public string ZTrechoTexto
        {
            get
            {
                // The source row has no feeder segment, so it shows a dash even if a value were
                // set.
                return Nivel == 0 || ImpedanciaTrechoOhm <= 0 ? "—" : ImpedanciaTrechoOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω";
            }
        }
        public string RAcumuladaTexto
        {
            get
            {
                // The test !(x >= 0) also sends NaN to the dash. Zero is displayed as "0 Ω",
                // unlike ZAcumuladaTexto, which hides zero.
                return !(ResistenciaAcumuladaOhm >= 0) ? "—" : ResistenciaAcumuladaOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω";
            }
        }
        public string XAcumuladaTexto
        {
            get
            {
                return !(ReatanciaAcumuladaOhm >= 0) ? "—" : ReatanciaAcumuladaOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω";
            }
        }
        public string ZAcumuladaTexto
        {
            get
            {
                // Rows that were never computed keep the default 0, so zero shows as a dash rather
                // than as a real impedance.
                return ImpedanciaAcumuladaOhm <= 0 ? "—" : ImpedanciaAcumuladaOhm.ToString("0.######", CultureInfo.CurrentCulture) + " Ω";
            }
        }
        public string IccTexto
        {
            get
            {
                return IccBarramentoKa <= 0 ? "—" : IccBarramentoKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA";
            }
        }
        public string IccMinimaTexto
        {
            get { return IccMinimaBarramentoKa <= 0 ? "—" : IccMinimaBarramentoKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA"; }
        }
        public string QualidadeMinimaTexto
        {
            // The checks run in order, so a simplified study hides the estimate and X/R flags.
            // Those flags are only reported for advanced sources.
            get
            {
                if (IccMinimaBarramentoKa <= 0) return "—";
                if (EhEstudoSimplificado) return "Nível de estudo simplificado";
                if (IccMinimaEhEstimativa) return "Estimativa — Icc mínima da origem não informada";
                if (IccMinimaRxNaoInformado) return "Fonte mínima informada; X/R não informado";
                return "Fonte mínima + X/R informados";
            }
        }
        public string StatusTexto { get { return string.IsNullOrWhiteSpace(Status) ? "Pendente" : Status; } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters do not raise notifications, so callers invoke this after changing values. An
        /// empty property name tells bindings that every property may have changed.
        /// </summary>
        public void Atualizar()
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot leave it null.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(string.Empty));
        }
    }

    internal static class BelravelCurtoPainelService
    {
        private const string FieldName = "DadosCurtoPainel";
        /// <summary>
        /// Identifies the storage schema on panel elements. A different GUID would create a new
        /// schema, and records already stored under this one would no longer be read here.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("5F84711C-A2D4-4AD6-920E-7300A5341D72");
        /// <summary>
        /// Copper resistivity in Ω·mm²/m at 20 °C. The lower resistance gives the higher, maximum
        /// short-circuit current.
        /// </summary>
        private const double RhoCobre20OhmMm2M = 0.0175;
        // Cobre em operação para estimativa conservadora da Icc mínima. A Icc máxima
        // continua calculada a 20 °C; a mudança aqui afeta apenas a resistência mínima.
        private const double RhoCobreOperacaoOhmMm2M = 0.0225;
        /// <summary>
        /// Reactance per metre for one conductor set. Parallel sets divide it.
        /// </summary>
        private const double ReatanciaTipicaOhmPorM = 0.00008; // 0,08 mΩ/m usado como estimativa conservadora

        public static System.Collections.ObjectModel.ObservableCollection<BelravelCurtoPainelItem> Calcular(Document doc,
            IEnumerable<BelravelDpsPainelItem> paineis, IEnumerable<CircuitoDimensionamentoItem> circuitos,
            IEnumerable<BelravelFonteCurtoItem> fontes)
        {
            // Only sources with a positive initial Icc and a positive equivalent impedance are
            // kept. Duplicates are keyed by element id when it is valid, otherwise by the trimmed
            // upper-case panel name, and the first one wins. The "ID:"/"PN:" prefixes stop the two
            // kinds of key from colliding.
            var fontesValidas = (fontes ?? Enumerable.Empty<BelravelFonteCurtoItem>())
                .Where(x => x != null && x.IccInicialKa > 0 && x.ImpedanciaEquivalenteOhm > 0)
                .GroupBy(x => x.EquipamentoId != null && x.EquipamentoId != ElementId.InvalidElementId
                    ? "ID:" + RevitCompatibility.ObterValorId(x.EquipamentoId).ToString(CultureInfo.InvariantCulture)
                    : "PN:" + (x.Painel ?? string.Empty).Trim().ToUpperInvariant())
                .Select(g => g.First())
                .ToList();

            var resultado = new Dictionary<string, BelravelCurtoPainelItem>(StringComparer.OrdinalIgnoreCase);

            foreach (var fonte in fontesValidas)
            {
                // Sources are processed in list order, so when two sources reach the same panel,
                // the first source's values are kept and the later ones are discarded without
                // comparison.
                foreach (var item in Calcular(doc, paineis, circuitos, fonte))
                {
                    // Unreached rows from one source are skipped so they cannot occupy a key
                    // before another source reaches that panel.
                    if (item == null || string.IsNullOrWhiteSpace(item.Painel) || string.Equals(item.Status, "Sem caminho elétrico a partir da fonte", StringComparison.OrdinalIgnoreCase)) continue;
                    var key = Normalizar(item.Painel);
                    if (!resultado.ContainsKey(key)) resultado[key] = item;
                }
            }

            // Panels that no source reached get a placeholder row. Its status tells whether no
            // valid source existed at all or whether the configured sources simply have no path to
            // it.
            foreach (var p in (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel)).GroupBy(x => Normalizar(x.Painel)).Select(g => g.First()))
            {
                var key = Normalizar(p.Painel);
                if (resultado.ContainsKey(key)) continue;
                resultado[key] = new BelravelCurtoPainelItem
                {
                    Painel = p.Painel,
                    EquipamentoId = p.EquipamentoId,
                    Status = fontesValidas.Count == 0 ? "Fonte de curto-circuito pendente" : "Sem caminho elétrico a partir das fontes configuradas"
                };
            }

            // Placeholders keep Nivel 0, so they are sorted together with the source rows ahead of
            // the downstream levels.
            return new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoPainelItem>(resultado.Values.OrderBy(x => x.Nivel).ThenBy(x => x.Painel, StringComparer.CurrentCultureIgnoreCase));
        }

        public static System.Collections.ObjectModel.ObservableCollection<BelravelCurtoPainelItem> Calcular(Document doc,
            IEnumerable<BelravelDpsPainelItem> paineis, IEnumerable<CircuitoDimensionamentoItem> circuitos,
            BelravelFonteCurtoItem fonte)
        {
            var lista = new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoPainelItem>();
            // An invalid source yields an empty list, without even the unreached rows. The
            // multi-source overload already filters such sources out.
            if (fonte == null || fonte.IccInicialKa <= 0 || fonte.ImpedanciaEquivalenteOhm <= 0) return lista;

            // Panels are deduplicated by normalized name and the first entry is kept. This list
            // supplies element ids and the candidate names for ObterDestino.
            var baseGeral = (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel))
                .GroupBy(x => Normalizar(x.Painel))
                .Select(g => g.First())
                .ToList();
            // Only circuits flagged EhAlimentadorDemanda act as edges between panels. All other
            // circuits are ignored by the walk.
            var alimentadores = (circuitos ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.EhAlimentadorDemanda)
                .ToList();
            var origemNorm = Normalizar(fonte.Painel);
            var painelOrigem = baseGeral.FirstOrDefault(x => Normalizar(x.Painel) == origemNorm);
            // The level-0 row copies the source's maximum and minimum impedances and currents. It
            // prefers the matching panel's element id so Gravar writes to the panel element, and
            // its status wording follows the same precedence as QualidadeMinimaTexto.
            lista.Add(new BelravelCurtoPainelItem
            {
                Painel = fonte.Painel,
                EquipamentoId = painelOrigem?.EquipamentoId ?? fonte.EquipamentoId,
                AlimentadoPor = string.Empty,
                TensaoV = fonte.TensaoV,
                ResistenciaAcumuladaOhm = fonte.ResistenciaFonteOhm,
                ReatanciaAcumuladaOhm = fonte.ReatanciaFonteOhm,
                ImpedanciaAcumuladaOhm = fonte.ImpedanciaEquivalenteOhm,
                IccBarramentoKa = fonte.IccInicialKa,
                ResistenciaAcumuladaMinimaOhm = fonte.ResistenciaFonteMinimaOhm,
                ReatanciaAcumuladaMinimaOhm = fonte.ReatanciaFonteMinimaOhm,
                ImpedanciaAcumuladaMinimaOhm = fonte.ImpedanciaEquivalenteMinimaOhm,
                IccMinimaBarramentoKa = fonte.IccMinimaFonteKa,
                IccMinimaEhEstimativa = fonte.IccMinimaEhEstimativa,
                IccMinimaRxNaoInformado = fonte.IccMinimaRxNaoInformado,
                NivelEstudoFonte = fonte.NivelEstudo ?? "Simplificado",
                Nivel = 0,
                Status = !fonte.EhAvancado ? "Fonte configurada — nível de estudo simplificado" :
                    fonte.IccMinimaEhEstimativa ? "Fonte configurada — Icc mínima estimada" :
                    fonte.IccMinimaRxNaoInformado ? "Fonte configurada — Icc mínima informada; X/R não informado" : "Fonte configurada — Icc mínima + X/R informados"
            });

            // Maps each normalized panel name to its row. Presence in this map means the panel is
            // reached. Each panel is reached only once, by the first feeder scanned that leads to
            // it, so alternative paths are never compared.
            var vistos = new Dictionary<string, BelravelCurtoPainelItem>(StringComparer.OrdinalIgnoreCase)
            {
                [origemNorm] = lista[0]
            };
            // Repeated passes are needed because the feeders are not ordered by depth. With
            // [QD2→QD3, QGBT→QD2], pass 1 adds only QD2, pass 2 adds QD3, and pass 3 adds nothing
            // and stops. The cap bounds the loop at no fewer than 4 passes.
            int maximo = Math.Max(4, baseGeral.Count + alimentadores.Count + 2);
            for (int iteracao = 0; iteracao < maximo; iteracao++)
            {
                bool avancou = false;
                foreach (var al in alimentadores)
                {
                    var origemAlim = Normalizar(al.Painel);
                    var destino = ObterDestino(al, baseGeral);
                    var destinoNorm = Normalizar(destino);
                    BelravelCurtoPainelItem origemItem;
                    // A feeder is skipped when its origin or destination cannot be resolved, when
                    // the destination is already reached, or when the origin has not been reached
                    // yet; in that last case a later pass may pick it up.
                    if (string.IsNullOrWhiteSpace(origemAlim) || string.IsNullOrWhiteSpace(destinoNorm) || vistos.ContainsKey(destinoNorm) || !vistos.TryGetValue(origemAlim, out origemItem)) continue;

                    var lBase = al.RotaUmSentidoM;
                    var secao = al.SecaoAdotadaMm2;
                    // At least one conductor per phase is assumed. secaoTotal is the total copper
                    // section per phase.
                    var paralelos = Math.Max(1, al.CondutoresParalelosPorFase);
                    var secaoTotal = secao * paralelos;
                    // A feeder without its own voltage inherits the upstream row's voltage.
                    var tensao = al.TensaoV > 0 ? al.TensaoV : origemItem.TensaoV;
                    // ObterDestino may return a name that is not in baseGeral. Such a row gets
                    // InvalidElementId and Gravar skips it.
                    var destinoPainel = baseGeral.FirstOrDefault(x => Normalizar(x.Painel) == destinoNorm);
                    var item = new BelravelCurtoPainelItem
                    {
                        Painel = destino,
                        EquipamentoId = destinoPainel?.EquipamentoId ?? ElementId.InvalidElementId,
                        AlimentadoPor = al.Painel,
                        CircuitoAlimentador = al.Numero,
                        TensaoV = tensao,
                        ComprimentoAlimentadorM = lBase,
                        SecaoAlimentadorMm2 = secao,
                        NivelEstudoFonte = origemItem.NivelEstudoFonte ?? "Simplificado",
                        Nivel = origemItem.Nivel + 1
                    };

                    // With missing length or section, or without the upstream accumulated
                    // impedance, no impedance is added and Icc stays zero.
                    // The panel is still registered as reached below, so the feeders that leave it
                    // are still evaluated.
                    if (lBase <= 0.0001 || secao <= 0.0001 || origemItem.ImpedanciaAcumuladaOhm <= 0)
                    {
                        // Missing length is reported first, then missing section, and otherwise
                        // the missing upstream impedance. Panels fed from such a row then also end
                        // as "Dados insuficientes", because this row's accumulated impedance stays
                        // 0.
                        item.Status = lBase <= 0.0001 ? "Comprimento do alimentador pendente" :
                            secao <= 0.0001 ? "Seção do alimentador pendente" : "Dados insuficientes";
                    }
                    else
                    {
                        // R = ρ·L/S_total. For 50 m with 2×35 mm²: 0.0175·50/70 = 0.0125 Ω.
                        item.ResistenciaTrechoOhm = RhoCobre20OhmMm2M * lBase / Math.Max(0.0001, secaoTotal);
                        // X = 0.00008·50/2 = 0.002 Ω for the same feeder. The Z of the segment is
                        // then √(0.0125² + 0.002²) ≈ 0.01266 Ω.
                        item.ReatanciaTrechoOhm = ReatanciaTipicaOhmPorM * lBase / paralelos;
                        item.ImpedanciaTrechoOhm = Math.Sqrt(item.ResistenciaTrechoOhm * item.ResistenciaTrechoOhm + item.ReatanciaTrechoOhm * item.ReatanciaTrechoOhm);
                        // R and X are accumulated separately and combined only at the end. Adding
                        // segment magnitudes would overstate the total when R/X differs between
                        // segments.
                        item.ResistenciaAcumuladaOhm = origemItem.ResistenciaAcumuladaOhm + item.ResistenciaTrechoOhm;
                        item.ReatanciaAcumuladaOhm = origemItem.ReatanciaAcumuladaOhm + item.ReatanciaTrechoOhm;
                        item.ImpedanciaAcumuladaOhm = Math.Sqrt(item.ResistenciaAcumuladaOhm * item.ResistenciaAcumuladaOhm + item.ReatanciaAcumuladaOhm * item.ReatanciaAcumuladaOhm);
                        // Icc = V/(√3·Z) in amperes, then divided by 1000 to get kA. For 380 V and
                        // Z = 0.02 Ω: 380/0.034641 ≈ 10970 A, so 10.97 kA.
                        item.IccBarramentoKa = tensao > 0 && item.ImpedanciaAcumuladaOhm > 0
                            ? (tensao / (Math.Sqrt(3.0) * item.ImpedanciaAcumuladaOhm)) / 1000.0
                            : 0.0;

                        // Resistência do cabo em operação/final para estimativa conservadora da Icc mínima.
                        item.ResistenciaTrechoMinimaOhm = RhoCobreOperacaoOhmMm2M * lBase / Math.Max(0.0001, secaoTotal);
                        // Reactance does not depend on conductor temperature, so the minimum case
                        // reuses the segment reactance of the maximum case.
                        item.ReatanciaTrechoMinimaOhm = item.ReatanciaTrechoOhm;
                        item.ImpedanciaTrechoMinimaOhm = Math.Sqrt(item.ResistenciaTrechoMinimaOhm * item.ResistenciaTrechoMinimaOhm + item.ReatanciaTrechoMinimaOhm * item.ReatanciaTrechoMinimaOhm);
                        // With the same 50 m and 70 mm², the operating resistivity gives
                        // 0.0225·50/70 ≈ 0.01607 Ω, against 0.0125 Ω for the maximum case. That
                        // added resistance lowers the minimum current.
                        item.ResistenciaAcumuladaMinimaOhm = origemItem.ResistenciaAcumuladaMinimaOhm + item.ResistenciaTrechoMinimaOhm;
                        item.ReatanciaAcumuladaMinimaOhm = origemItem.ReatanciaAcumuladaMinimaOhm + item.ReatanciaTrechoMinimaOhm;
                        item.ImpedanciaAcumuladaMinimaOhm = Math.Sqrt(item.ResistenciaAcumuladaMinimaOhm * item.ResistenciaAcumuladaMinimaOhm + item.ReatanciaAcumuladaMinimaOhm * item.ReatanciaAcumuladaMinimaOhm);
                        // This is the same formula as the maximum current, applied to the
                        // minimum-case accumulated impedance.
                        item.IccMinimaBarramentoKa = tensao > 0 && item.ImpedanciaAcumuladaMinimaOhm > 0
                            ? (tensao / (Math.Sqrt(3.0) * item.ImpedanciaAcumuladaMinimaOhm)) / 1000.0
                            : 0.0;
                        // The quality flags pass down unchanged from the row upstream, so every
                        // downstream row reports the source's data quality.
                        item.IccMinimaEhEstimativa = origemItem.IccMinimaEhEstimativa;
                        item.IccMinimaRxNaoInformado = origemItem.IccMinimaRxNaoInformado;
                        // A zero Icc here only happens when both the feeder and the upstream row
                        // lack a voltage. That case is reported as "Dados insuficientes".
                        item.Status = item.IccBarramentoKa > 0
                            ? (item.EhEstudoSimplificado ? "Calculado — nível de estudo simplificado" :
                               item.IccMinimaEhEstimativa ? "Calculado — Icc mínima estimada" :
                               item.IccMinimaRxNaoInformado ? "Calculado — Icc mínima informada; X/R não informado" : "Calculado — Icc mínima + X/R informados")
                            : "Dados insuficientes";
                    }

                    vistos[destinoNorm] = item;
                    lista.Add(item);
                    // Incomplete rows also count as progress, so another pass runs and can reach
                    // the panels below them.
                    avancou = true;
                }
                // A pass that adds nothing means no remaining feeder can connect, so further
                // passes would change nothing.
                if (!avancou) break;
            }

            // Panels the walk never reached get a status that the multi-source overload recognises
            // and skips.
            foreach (var p in baseGeral)
            {
                var key = Normalizar(p.Painel);
                if (!vistos.ContainsKey(key))
                {
                    lista.Add(new BelravelCurtoPainelItem
                    {
                        Painel = p.Painel,
                        EquipamentoId = p.EquipamentoId,
                        Status = "Sem caminho elétrico a partir da fonte"
                    });
                }
            }

            return new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoPainelItem>(lista.OrderBy(x => x.Nivel).ThenBy(x => x.Painel, StringComparer.CurrentCultureIgnoreCase));
        }

        public static void Gravar(Document doc, IEnumerable<BelravelCurtoPainelItem> itens)
        {
            if (doc == null) return;
            // The schema is reused if it is already registered in the session. Otherwise it is
            // built with a single string field and public read and write access.
            var schema = Schema.Lookup(SchemaGuid);
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("BELRAVEL_Curto_Circuito_Paineis");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }

            // When the caller already has a transaction open, the writes join it and committing or
            // rolling back is left to the caller.
            bool criarTransacao = !doc.IsModifiable;
            Transaction t = null;
            try
            {
                if (criarTransacao)
                {
                    t = new Transaction(doc, "BELRAVEL - Curto-circuito nos painéis");
                    t.Start();
                }

                foreach (var item in itens ?? Enumerable.Empty<BelravelCurtoPainelItem>())
                {
                    // Rows without a valid element id, or whose element no longer exists, cannot
                    // carry an entity and are skipped.
                    if (item?.EquipamentoId == null || item.EquipamentoId == ElementId.InvalidElementId) continue;
                    var painel = doc.GetElement(item.EquipamentoId);
                    if (painel == null) continue;
                    // A tab-separated record: the version tag, then 22 values. Index 4 is voltage,
                    // 13 is the maximum Icc, 14 is the status, 15–21 are the minimum-case values,
                    // and 22 is the estimate flag as "1"/"0". Positions are the layout, so the
                    // order matters to anything that parses the record.
                    var data = string.Join("\t", new[]
                    {
                        "BELRAVEL_CC_PAINEL_V3",
                        item.Painel ?? "",
                        item.AlimentadoPor ?? "",
                        item.CircuitoAlimentador ?? "",
                        F(item.TensaoV),
                        F(item.ComprimentoAlimentadorM),
                        F(item.SecaoAlimentadorMm2),
                        F(item.ResistenciaTrechoOhm),
                        F(item.ReatanciaTrechoOhm),
                        F(item.ImpedanciaTrechoOhm),
                        F(item.ResistenciaAcumuladaOhm),
                        F(item.ReatanciaAcumuladaOhm),
                        F(item.ImpedanciaAcumuladaOhm),
                        F(item.IccBarramentoKa),
                        item.Status ?? "",
                        F(item.ResistenciaTrechoMinimaOhm),
                        F(item.ReatanciaTrechoMinimaOhm),
                        F(item.ImpedanciaTrechoMinimaOhm),
                        F(item.ResistenciaAcumuladaMinimaOhm),
                        F(item.ReatanciaAcumuladaMinimaOhm),
                        F(item.ImpedanciaAcumuladaMinimaOhm),
                        F(item.IccMinimaBarramentoKa),
                        item.IccMinimaEhEstimativa ? "1" : "0"
                    });
                    var e = new Entity(schema);
                    e.Set(schema.GetField(FieldName), data);
                    // SetEntity replaces any earlier entity of this schema on the element, so each
                    // save overwrites the panel's previous record.
                    painel.SetEntity(e);
                }

                if (criarTransacao) t.Commit();
            }
            catch
            {
                // Only a transaction this method started is rolled back. The exception is then
                // rethrown to the caller.
                if (criarTransacao && t != null && t.HasStarted()) t.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Resolves the panel a feeder leads to. An explicit PainelDestino is tried first and
        /// mapped to the official panel name when one matches, otherwise it is returned trimmed.
        /// Next comes an exact normalized match on description, name and use, in that order. Last
        /// comes a substring match in either direction, so "QUADRO QD 01 TERREO" matches panel "QD
        /// 01". The first panel in list order wins, and an empty string means no destination.
        /// </summary>
        private static string ObterDestino(CircuitoDimensionamentoItem alimentador, IList<BelravelDpsPainelItem> paineis)
        {
            if (alimentador == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(alimentador.PainelDestino))
            {
                var destinoEstrutural = Normalizar(alimentador.PainelDestino);
                var oficialEstrutural = (paineis ?? new List<BelravelDpsPainelItem>()).FirstOrDefault(x => x != null && Normalizar(x.Painel) == destinoEstrutural);
                return oficialEstrutural != null ? oficialEstrutural.Painel : alimentador.PainelDestino.Trim();
            }
            var candidatos = new[] { alimentador.DescricaoCargaQdc, alimentador.Nome, alimentador.Uso };
            foreach (var c in candidatos)
            {
                var norm = Normalizar(c);
                var painel = paineis.FirstOrDefault(x => Normalizar(x.Painel) == norm);
                if (painel != null) return painel.Painel;
            }
            foreach (var c in candidatos)
            {
                var norm = Normalizar(c);
                // Blank candidates are skipped here because an empty string is contained in every
                // name and would match the first panel.
                if (string.IsNullOrWhiteSpace(norm)) continue;
                var painel = paineis.FirstOrDefault(x => norm.Contains(Normalizar(x.Painel)) || Normalizar(x.Painel).Contains(norm));
                if (painel != null) return painel.Painel;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the comparison key: trim, upper-case, decompose and drop combining marks, turn
        /// non-alphanumerics into spaces, and collapse runs of spaces. For example "Qd-Térreo  01"
        /// becomes "QD TERREO 01". Empty and null inputs both give "".
        /// </summary>
        private static string Normalizar(string texto)
        {
            var s = (texto ?? string.Empty).Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (uc != UnicodeCategory.NonSpacingMark) sb.Append(char.IsLetterOrDigit(ch) ? ch : ' ');
            }
            return Regex.Replace(sb.ToString(), "\\s+", " ").Trim();
        }


        /// <summary>
        /// Reads breaker curve, breaking capacity and the user's choices from the circuit's record
        /// under the circuit short-circuit schema. A version tag together with a minimum field
        /// count is required before any index is read. Any exception is swallowed, so fields
        /// assigned before the failure keep their new values.
        /// </summary>
        internal static void LerConfiguracaoProtecao(Document doc, BelravelCurtoCircuitoItem item)
        {
            if (doc == null || item == null || item.CircuitoId == null || item.CircuitoId == ElementId.InvalidElementId) return;
            try
            {
                // The protection record lives on the circuit, under the circuit short-circuit schema.
                var schema = Schema.Lookup(BelravelCurtoCircuitoService.SchemaGuid);
                var field = schema?.GetField(BelravelCurtoCircuitoService.FieldName);
                var c = doc.GetElement(item.CircuitoId);
                if (schema == null || field == null || c == null) return;
                var entity = c.GetEntity(schema);
                // An invalid entity means the element holds no data for this schema, and the item
                // is left unchanged.
                if (!entity.IsValid()) return;
                var parts = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                // V2 a V5 compartilham os campos de curva e capacidade de interrupção.
                // V4 e V5 persistem também a escolha do usuário para a curva; V5 também para o modelo.
                bool pV2 = parts.Length >= 16 && string.Equals(parts[0], "BELRAVEL_CURTO_CIRCUITO_V2", StringComparison.OrdinalIgnoreCase);
                bool pV3 = parts.Length >= 18 && string.Equals(parts[0], "BELRAVEL_CURTO_CIRCUITO_V3", StringComparison.OrdinalIgnoreCase);
                bool pV4 = parts.Length >= 32 && string.Equals(parts[0], "BELRAVEL_CURTO_CIRCUITO_V4", StringComparison.OrdinalIgnoreCase);
                bool pV5 = parts.Length >= 34 && string.Equals(parts[0], "BELRAVEL_CURTO_CIRCUITO_V5", StringComparison.OrdinalIgnoreCase);
                if (pV2 || pV3 || pV4 || pV5)
                {
                    item.CurvaDisjuntor = string.IsNullOrWhiteSpace(parts[14]) ? string.Empty : parts[14];
                    // Parsing uses the invariant culture to match the writer's "." separator. A
                    // value that is unparsable, zero or negative leaves the existing capacity in
                    // place.
                    if (double.TryParse(parts[15], NumberStyles.Float, CultureInfo.InvariantCulture, out var icc) && icc > 0)
                        item.CapacidadeInterrupcaoKa = icc;
                    if (pV5)
                    {
                        // V5 keeps the user's curve choice at index 31 and the model choice at
                        // index 33. The manufacturer always resets to "Automático".
                        item.AlterarCurva = parts[31];
                        item.AlterarFabricante = "Automático";
                        item.AlterarModelo = parts[33];
                    }
                    else if (pV4)
                    {
                        item.AlterarCurva = parts[31];
                        item.AlterarFabricante = "Automático";
                        item.AlterarModelo = "Automático";
                    }
                    else
                    {
                        // Older records hold no user choice, so the stored curve is promoted to
                        // the choice only when it is B or D. Any other curve falls back to
                        // "Automático".
                        string curvaAntiga = (parts[14] ?? string.Empty).Trim().ToUpperInvariant();
                        item.AlterarCurva = (curvaAntiga == "B" || curvaAntiga == "D") ? curvaAntiga : "Automático";
                        item.AlterarFabricante = "Automático";
                        item.AlterarModelo = "Automático";
                    }
                }
            }
            catch
            {
                // O registro de proteção nos painéis é opcional para este diagnóstico.
            }
        }

        /// <summary>
        /// Invariant formatting keeps "." as the decimal separator whatever the user's locale, with
        /// up to 8 decimals. So 0.0125 gives "0.0125" and 0 gives "0".
        /// </summary>
        internal static string F(double v) => v.ToString("0.########", CultureInfo.InvariantCulture);

    }
}
