using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// One terminal circuit found below a feeder, with the texts used for classification, its
    /// apparent power and the number of family instances it feeds.
    /// </summary>
    internal sealed class BelravelDemandaCargaTerminalItem
    {
        public ElectricalSystem Circuito { get; set; } = null!;
        public string Uso { get; set; } = string.Empty;
        public string DescricaoCargaQdc { get; set; } = string.Empty;
        public double PotenciaVA { get; set; }
        public int QuantidadeAparelhos { get; set; }
    }

    /// <summary>
    /// Left at zeros and an empty summary when there are no loads or the input is rejected.
    /// </summary>
    internal sealed class BelravelDemandaEnergisaResultado
    {
        public double PotenciaInstaladaVA { get; set; }
        public double PotenciaDemandadaVA { get; set; }
        public string MemoriaResumo { get; set; } = string.Empty;
        public bool TemCargaNaoClassificada { get; set; }
    }

    internal static class BelravelDemandaEnergisaMsService
    {
        public const string NomeRegra = "Grupo Energisa - Residencial - NDU 001 v7.0";

        /// <summary>
        /// Returns an empty result when the document or item is null, or the item is not a demand
        /// feeder. Otherwise it classifies the loads below that feeder's destination panel.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencial(
            Document doc,
            CircuitoDimensionamentoItem item,
            IList<ElectricalSystem> todosCircuitos)
        {
            var resultado = new BelravelDemandaEnergisaResultado();
            if (doc == null || item == null || !item.EhAlimentadorDemanda)
            {
                return resultado;
            }

            ElectricalSystem? circuitoBase =
                item.CircuitoId != null
                    ? doc.GetElement(item.CircuitoId) as ElectricalSystem
                    : null;

            var cargas = ObterCargasTerminaisJusante(circuitoBase, todosCircuitos);
            return CalcularComCargas(cargas);
        }

        /// <summary>
        /// Gathers loads from every demand feeder into one pool so the factors apply to the
        /// combined counts. A null document leaves every feeder without a circuit, so the result is
        /// empty.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencialConsolidado(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> alimentadores,
            IList<ElectricalSystem> todosCircuitos)
        {
            var cargasConsolidadas = new List<BelravelDemandaCargaTerminalItem>();

            foreach (CircuitoDimensionamentoItem item in alimentadores ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
            {
                if (item == null || !item.EhAlimentadorDemanda)
                {
                    continue;
                }

                ElectricalSystem? circuitoBase =
                    item.CircuitoId != null
                        ? doc?.GetElement(item.CircuitoId) as ElectricalSystem
                        : null;

                cargasConsolidadas.AddRange(ObterCargasTerminaisJusante(circuitoBase, todosCircuitos));
            }

            // Each feeder is walked with its own visited set, so a circuit reachable from two
            // feeders arrives twice. Grouping by element id keeps only the first copy.
            cargasConsolidadas = cargasConsolidadas
                .Where(x => x != null && x.Circuito != null)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.Circuito.Id))
                .Select(g => g.First())
                .ToList();

            return CalcularComCargas(cargasConsolidadas);
        }

        /// <summary>
        /// Sums power per group and counts devices for d2–d5, then applies each group's factor. The
        /// demand total is the sum of the reduced groups plus the "other" loads at full value.
        /// </summary>
        private static BelravelDemandaEnergisaResultado CalcularComCargas(IList<BelravelDemandaCargaTerminalItem> cargas)
        {
            var resultado = new BelravelDemandaEnergisaResultado();
            if (cargas == null || cargas.Count == 0)
            {
                return resultado;
            }

            double grupo1 = 0.0;
            double grupo2 = 0.0;
            double grupo3 = 0.0;
            double grupo4 = 0.0;
            double grupo5 = 0.0;
            double outras = 0.0;

            int qtdGrupo2 = 0;
            int qtdGrupo3 = 0;
            int qtdGrupo4 = 0;
            int qtdGrupo5 = 0;

            foreach (BelravelDemandaCargaTerminalItem carga in cargas)
            {
                string categoria = ClassificarCategoria(carga.DescricaoCargaQdc, carga.Uso);
                // Negative power is clamped to zero, and the device count is at least 1, so every
                // classified circuit adds at least one device to its group's count.
                double potencia = Math.Max(0.0, carga.PotenciaVA);
                int quantidade = Math.Max(1, carga.QuantidadeAparelhos);

                // No count is kept for d1, because its reduction depends on total power rather
                // than on the number of devices.
                if (string.Equals(categoria, "d1", StringComparison.OrdinalIgnoreCase))
                {
                    grupo1 += potencia;
                }
                else if (string.Equals(categoria, "d2", StringComparison.OrdinalIgnoreCase))
                {
                    grupo2 += potencia;
                    qtdGrupo2 += quantidade;
                }
                else if (string.Equals(categoria, "d3", StringComparison.OrdinalIgnoreCase))
                {
                    grupo3 += potencia;
                    qtdGrupo3 += quantidade;
                }
                else if (string.Equals(categoria, "d4", StringComparison.OrdinalIgnoreCase))
                {
                    grupo4 += potencia;
                    qtdGrupo4 += quantidade;
                }
                else if (string.Equals(categoria, "d5", StringComparison.OrdinalIgnoreCase))
                {
                    grupo5 += potencia;
                    qtdGrupo5 += quantidade;
                }
                else
                {
                    outras += potencia;
                }
            }

            // A count of zero gives a factor of 0, but that group's power is also zero then, so
            // nothing is lost.
            double fd2 = FatorTabela6(qtdGrupo2);
            double fd3 = FatorTabela7(qtdGrupo3);
            double fd4 = FatorTabela8(qtdGrupo4);
            double fd5 = FatorTabela10(qtdGrupo5);

            double grupo1Demandada = CalcularIluminacaoTomadasResidencial(grupo1);
            double grupo2Demandada = grupo2 * fd2;
            double grupo3Demandada = grupo3 * fd3;
            double grupo4Demandada = grupo4 * fd4;
            double grupo5Demandada = grupo5 * fd5;

            // The d1 factor is derived afterwards, for the summary only. For example, 3000 VA is
            // reduced to 2270, so fd1 is 2270/3000 ≈ 0.757.
            double fd1 = grupo1 > 0.0001 ? grupo1Demandada / grupo1 : 0.0;
            double demandaTotal = grupo1Demandada + grupo2Demandada + grupo3Demandada + grupo4Demandada + grupo5Demandada + outras;

            // Installed power covers every load, including unclassified ones, using the same clamp
            // as the loop.
            resultado.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0.0, x.PotenciaVA));
            resultado.PotenciaDemandadaVA = demandaTotal;
            resultado.TemCargaNaoClassificada = outras > 0.0001;
            // Numbers follow the current culture's decimal separator. One line is always written
            // for each of d1–d5, and the "other" line is added only when such load exists.
            resultado.MemoriaResumo = "Grupo Energisa - NDU 001 v7.0 (nov/2024)"
                + System.Environment.NewLine + FormatarGrupoDemanda("d1", grupo1, grupo1Demandada, fd1)
                + System.Environment.NewLine + FormatarGrupoDemanda("d2", grupo2, grupo2Demandada, fd2)
                + System.Environment.NewLine + FormatarGrupoDemanda("d3", grupo3, grupo3Demandada, fd3)
                + System.Environment.NewLine + FormatarGrupoDemanda("d4", grupo4, grupo4Demandada, fd4)
                + System.Environment.NewLine + FormatarGrupoDemanda("d5", grupo5, grupo5Demandada, fd5)
                + (outras > 0.0001
                    ? System.Environment.NewLine + "Outras cargas: " + (outras / 1000.0).ToString("0.###", CultureInfo.CurrentCulture)
                      + " kW | FD=1,000 | Demandada=" + (outras / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kW"
                    : string.Empty);

            return resultado;
        }

        /// <summary>
        /// Divides by 1000 and shows up to three decimals. A group with no installed power prints a
        /// fixed "sem carga" line instead of a factor.
        /// </summary>
        private static string FormatarGrupoDemanda(string grupo, double potenciaInstaladaW, double potenciaDemandadaW, double fator)
        {
            if (potenciaInstaladaW <= 0.0001)
            {
                return grupo + ": sem carga | FD=— | Demandada=0 kW";
            }

            return grupo + ": instalada=" + (potenciaInstaladaW / 1000.0).ToString("0.###", CultureInfo.CurrentCulture)
                + " kW | FD=" + fator.ToString("0.000", CultureInfo.CurrentCulture)
                + " | Demandada=" + (potenciaDemandadaW / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kW";
        }

        /// <summary>
        /// Returns an empty list when the feeder is null or no downstream panel is found for it.
        /// </summary>
        internal static List<BelravelDemandaCargaTerminalItem> ObterCargasTerminaisJusante(
            ElectricalSystem? alimentador,
            IList<ElectricalSystem> todosCircuitos)
        {
            var saida = new List<BelravelDemandaCargaTerminalItem>();
            FamilyInstance? quadro = EncontrarQuadroDestino(alimentador, todosCircuitos);
            if (quadro == null)
            {
                return saida;
            }

            ColetarCargas(quadro, todosCircuitos, new HashSet<long>(), saida);
            return saida;
        }

        /// <summary>
        /// Appends to destino in walk order. Circuits that feed a child panel are followed into
        /// that panel and never recorded themselves, so only circuits with no further panel become
        /// items.
        /// </summary>
        private static void ColetarCargas(
            FamilyInstance quadro,
            IList<ElectricalSystem> todosCircuitos,
            HashSet<long> quadrosVisitados,
            IList<BelravelDemandaCargaTerminalItem> destino)
        {
            if (quadro == null)
            {
                return;
            }

            long quadroId = RevitCompatibility.ObterValorId(quadro.Id);
            // The visited set shared across the recursion stops cycles and stops a panel reached
            // twice from being collected twice within one walk.
            if (quadroId <= 0L || !quadrosVisitados.Add(quadroId))
            {
                return;
            }

            foreach (ElectricalSystem circuito in todosCircuitos ?? new List<ElectricalSystem>())
            {
                bool pertenceAoQuadro;
                try
                {
                    pertenceAoQuadro = circuito != null
                        && circuito.BaseEquipment != null
                        && circuito.BaseEquipment.Id == quadro.Id;
                }
                catch
                {
                    pertenceAoQuadro = false;
                }

                if (!pertenceAoQuadro)
                {
                    continue;
                }

                FamilyInstance? quadroFilho = EncontrarQuadroDestino(circuito, todosCircuitos);
                if (quadroFilho != null)
                {
                    ColetarCargas(quadroFilho, todosCircuitos, quadrosVisitados, destino);
                    continue;
                }

                destino.Add(new BelravelDemandaCargaTerminalItem
                {
                    Circuito = circuito,
                    Uso = ObterUsoSeguro(circuito),
                    DescricaoCargaQdc = ObterDescricaoCargaQdcSeguro(circuito),
                    PotenciaVA = CircuitoDimensionamentoService.ObterPotenciaAparentePublica(quadro.Document, circuito),
                    QuantidadeAparelhos = ObterQuantidadeAparelhos(circuito)
                });
            }
        }

        /// <summary>
        /// Same lookup as in the alimentador service: the first FamilyInstance on the circuit that
        /// is the base equipment of any listed circuit. Exceptions give null.
        /// </summary>
        private static FamilyInstance? EncontrarQuadroDestino(
            ElectricalSystem? circuito,
            IList<ElectricalSystem> todosCircuitos)
        {
            if (circuito == null)
            {
                return null;
            }

            try
            {
                foreach (Element element in circuito.Elements)
                {
                    FamilyInstance? candidato = element as FamilyInstance;
                    if (candidato == null)
                    {
                        continue;
                    }

                    bool comoBase = (todosCircuitos ?? new List<ElectricalSystem>()).Any(c =>
                    {
                        try
                        {
                            return c != null
                                && c.BaseEquipment != null
                                && c.BaseEquipment.Id == candidato.Id;
                        }
                        catch
                        {
                            return false;
                        }
                    });

                    if (comoBase)
                    {
                        return candidato;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        private static string ObterUsoSeguro(ElectricalSystem circuito)
        {
            return CircuitoDimensionamentoService.ObterUsoCircuitoPublico(circuito);
        }

        private static string ObterDescricaoCargaQdcSeguro(ElectricalSystem circuito)
        {
            return CircuitoDimensionamentoService.ObterDescricaoCargaQdcPublica(circuito);
        }

        /// <summary>
        /// Turns the internal group code into a display label. An empty classification falls to the
        /// default label for other loads.
        /// </summary>
        internal static string ObterCategoriaPublica(string descricaoCargaQdc, string uso)
        {
            switch (ClassificarCategoria(descricaoCargaQdc, uso))
            {
                case "d1":
                    return "d1 — Iluminação/TUG";
                case "d2":
                    return "d2 — Chuveiro/aquecimento de água";
                case "d3":
                    return "d3 — Micro-ondas/lava-louças/secador/hidromassagem";
                case "d4":
                    return "d4 — Fogão/forno elétrico";
                case "d5":
                    return "d5 — Ar-condicionado";
                default:
                    return "Outras cargas — 100%";
            }
        }

        /// <summary>
        /// The load description takes precedence. The use text is consulted only when the
        /// description matches no group.
        /// </summary>
        private static string ClassificarCategoria(string descricaoCargaQdc, string uso)
        {
            string primario = ClassificarTexto(Normalizar(descricaoCargaQdc));
            if (!string.IsNullOrWhiteSpace(primario))
            {
                return primario;
            }

            return ClassificarTexto(Normalizar(uso));
        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. Text containing both
        /// "CHUVEIRO" and "TUG" becomes d2, and "FORNO MICRO-ONDAS" becomes d3 before the oven
        /// check runs.
        /// </summary>
        private static string ClassificarTexto(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }

            if (EhAquecimentoAgua(texto))
            {
                return "d2";
            }

            if (EhGrupoTabela7(texto))
            {
                return "d3";
            }

            if (EhFogaoOuForno(texto))
            {
                return "d4";
            }

            if (EhArCondicionado(texto))
            {
                return "d5";
            }

            if (EhIluminacaoOuTug(texto))
            {
                return "d1";
            }

            return string.Empty;
        }

        /// <summary>
        /// Counts the FamilyInstance elements on the circuit with a minimum of 1. A null circuit or
        /// a failed read also gives 1.
        /// </summary>
        private static int ObterQuantidadeAparelhos(ElectricalSystem circuito)
        {
            try
            {
                int qtd = circuito?.Elements?.Cast<Element>().Count(x => x is FamilyInstance) ?? 0;
                return Math.Max(1, qtd);
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Takes the first 10 kW in 1 kW slices, each with its own falling factor. The next slice
        /// of up to 65 kW is taken at 0.24, and anything above that at 1.0. For example, 12.5 kW
        /// gives 5.16 from the ten slices plus 2.5 × 0.24 = 0.6, so 5760 W.
        /// </summary>
        private static double CalcularIluminacaoTomadasResidencial(double potenciaW)
        {
            if (potenciaW <= 0.0)
            {
                return 0.0;
            }

            double restanteKw = potenciaW / 1000.0;
            double demandadaKw = 0.0;

            double[] fatoresPrimeiros = { 0.86, 0.75, 0.66, 0.59, 0.52, 0.45, 0.40, 0.35, 0.31, 0.27 };
            for (int i = 0; i < fatoresPrimeiros.Length && restanteKw > 0.0; i++)
            {
                // A partial last slice is weighted as it is, so 0.4 kW gives 0.4 × 0.86 = 0.344
                // kW.
                double baseKw = Math.Min(1.0, restanteKw);
                demandadaKw += baseKw * fatoresPrimeiros[i];
                restanteKw -= baseKw;
            }

            if (restanteKw > 0.0)
            {
                double baseKw = Math.Min(65.0, restanteKw);
                demandadaKw += baseKw * 0.24;
                restanteKw -= baseKw;
            }

            if (restanteKw > 0.0)
            {
                demandadaKw += restanteKw;
            }

            return demandadaKw * 1000.0;
        }

        /// <summary>
        /// Counts 1–24 index the array at n−1, so n = 3 gives 0.70. Counts above 24 give 0.30.
        /// </summary>
        private static double FatorTabela6(int n)
        {
            if (n <= 0) return 0.0;
            int[] valores = { 100, 75, 70, 66, 62, 59, 56, 53, 51, 49, 47, 45, 43, 41, 40, 39, 38, 37, 36, 35, 34, 33, 32, 31 };
            if (n > 24) return 0.30;
            return valores[n - 1] / 100.0;
        }

        /// <summary>
        /// Stepped brackets: 1 gives 1.0, 2–4 give 0.7, 5–6 give 0.6, 7–9 give 0.5, and 10 or more
        /// give 0.45.
        /// </summary>
        private static double FatorTabela7(int n)
        {
            if (n <= 0) return 0.0;
            if (n == 1) return 1.0;
            if (n <= 4) return 0.7;
            if (n <= 6) return 0.6;
            if (n <= 9) return 0.5;
            return 0.45;
        }

        /// <summary>
        /// Exact factors up to 9 devices, then ranges, with 0.25 from 26 devices up.
        /// </summary>
        private static double FatorTabela8(int n)
        {
            if (n <= 0) return 0.0;
            if (n == 1) return 1.0;
            if (n == 2) return 0.6;
            if (n == 3) return 0.48;
            if (n == 4) return 0.40;
            if (n == 5) return 0.37;
            if (n == 6) return 0.35;
            if (n == 7) return 0.33;
            if (n == 8) return 0.32;
            if (n == 9) return 0.31;
            if (n <= 11) return 0.30;
            if (n <= 15) return 0.28;
            if (n <= 20) return 0.27;
            if (n <= 25) return 0.26;
            return 0.25;
        }

        /// <summary>
        /// Exact factors up to 8 devices, then ranges, with 0.62 above 50.
        /// </summary>
        private static double FatorTabela10(int n)
        {
            if (n <= 0) return 0.0;
            if (n == 1) return 1.0;
            if (n == 2) return 0.88;
            if (n == 3) return 0.82;
            if (n == 4) return 0.78;
            if (n == 5) return 0.76;
            if (n == 6) return 0.74;
            if (n == 7) return 0.72;
            if (n == 8) return 0.71;
            if (n <= 11) return 0.70;
            if (n <= 14) return 0.68;
            if (n <= 16) return 0.67;
            if (n <= 22) return 0.66;
            if (n <= 30) return 0.65;
            if (n <= 50) return 0.64;
            return 0.62;
        }

        /// <summary>
        /// These keyword tests expect text already put through Normalizar, which makes it uppercase
        /// without accents. They use substring matching, so "ILUMIN" covers every word beginning
        /// with it.
        /// </summary>
        private static bool EhIluminacaoOuTug(string uso)
        {
            return uso.Contains("ILUMIN") || uso.Contains("TUG") || uso.Contains("TOMADA DE USO GERAL") || uso.Contains("TOMADAS DE USO GERAL");
        }

        private static bool EhAquecimentoAgua(string uso)
        {
            return uso.Contains("CHUVEIR")
                || uso.Contains("AQUECEDOR DE AGUA")
                || uso.Contains("AQUECIMENTO DE AGUA")
                || uso.Contains("TORNEIRA ELETR");
        }

        private static bool EhGrupoTabela7(string uso)
        {
            return uso.Contains("SECADOR")
                || uso.Contains("MICROOND")
                || uso.Contains("MICRO-OND")
                || uso.Contains("LAVA LOUCA")
                || uso.Contains("LAVA-LOUCA")
                || uso.Contains("HIDROMASS");
        }

        private static bool EhFogaoOuForno(string uso)
        {
            // "FORNO" counts only when "MICRO" is absent, so microwave descriptions that slip past
            // the d3 check still do not land in d4.
            return uso.Contains("FOGAO")
                || (uso.Contains("FORNO") && !uso.Contains("MICRO"));
        }

        private static bool EhArCondicionado(string uso)
        {
            return uso.Contains("AR CONDICIONADO")
                || uso.Contains("AR-CONDICIONADO")
                || uso.Contains("CLIMATIZ");
        }

        /// <summary>
        /// Decomposes the text to FormD, drops the combining marks and uppercases with the
        /// invariant culture, so "Fogão" becomes "FOGAO" and matches the keyword lists. Blank input
        /// gives an empty string, which classifies as no group.
        /// </summary>
        private static string Normalizar(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            string normalizado = valor.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char c in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    _ = sb.Append(char.ToUpperInvariant(c));
                }
            }

            return sb.ToString();
        }
    }
}
