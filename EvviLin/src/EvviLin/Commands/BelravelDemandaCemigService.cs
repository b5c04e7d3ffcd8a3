/*
 * Estimates residential maximum demand for electrical feeder circuits in a Revit model. Each
 * public entry point gathers the terminal loads downstream of one or more feeders through
 * ObterCargasTerminaisJusante. It normalizes each load's description and use text, then sorts its
 * VA into lighting/general outlets, one of six appliance groups by purpose, or an unclassified
 * bucket. Lighting gets a factor stepped by installed kVA (FatorTabela10), each appliance group
 * gets a factor stepped by its appliance count (FatorTabela13), and unclassified loads pass at
 * full value. The totals and a per-group text breakdown from Formatar go into a new result object,
 * and the class keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    /// <summary>
    /// Both entry points repeat the same keyword classification and factor steps, so a change to
    /// keywords or tables has to be made in both bodies for single and consolidated results to
    /// agree.
    /// </summary>
    internal static class BelravelDemandaCemigService
    {
        public const string NomeRegra = "Cemig - Residencial - ND-5.1 (2025)";

        /// <summary>
        /// Computes demand for one feeder item. It returns the freshly constructed result untouched
        /// when the document or item is null, when the item is not flagged as a demand feeder, or
        /// when no downstream loads are found.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencial(
            Autodesk.Revit.DB.Document doc,
            CircuitoDimensionamentoItem item,
            IList<ElectricalSystem> todosCircuitos)
        {
            var resultado = new BelravelDemandaEnergisaResultado();

            if (doc == null || item == null || !item.EhAlimentadorDemanda)
                return resultado;

            // A null CircuitoId, or an id that does not resolve to an ElectricalSystem, leaves
            // circuito null, and it is still passed on; the empty-load check below ends the call
            // if no loads come back.
            ElectricalSystem circuito = item.CircuitoId != null
                ? doc.GetElement(item.CircuitoId) as ElectricalSystem
                : null;

            var cargas = BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(circuito, todosCircuitos);

            if (cargas.Count == 0)
                return resultado;

            // Installed VA per group. Lighting/outlets has no counter because its factor depends
            // on total kVA rather than item count, and unclassified loads have none because they
            // are not factored.
            double instIlumTug = 0;
            double instChuveiroMaisc = 0;
            double instBoiler = 0;
            double instFogao = 0;
            double instLavagem = 0;
            double instDemais = 0;
            double instAr = 0;
            double outras = 0;

            // Appliance counts per group are the inputs to FatorTabela13.
            int nChuveiroMaisc = 0;
            int nBoiler = 0;
            int nFogao = 0;
            int nLavagem = 0;
            int nDemais = 0;
            int nAr = 0;

            foreach (var c in cargas)
            {
                // Description and use are joined so a keyword in either field classifies the load,
                // and Normalizar strips accents and upper-cases, so "Fogão" matches "FOGAO".
                string texto = Normalizar((c.DescricaoCargaQdc ?? "") + " " + (c.Uso ?? ""));
                // Negative power is clamped to zero and a quantity below one counts as one
                // appliance, so every classified load adds at least one to its group count.
                double va = Math.Max(0, c.PotenciaVA);
                int n = Math.Max(1, c.QuantidadeAparelhos);

                // Branches are tested in order and the first match wins: text with both "TUG" and
                // "CHUVEIRO" goes to lighting, and "chuveiro com aquecedor" counts as a shower,
                // not a heater.
                if (EhIluminacaoOuTug(texto))
                {
                    instIlumTug += va;
                }
                else if (texto.Contains("CHUVEIR") || texto.Contains("TORNEIRA ELETR") || texto.Contains("CAFETEIRA"))
                {
                    instChuveiroMaisc += va;
                    nChuveiroMaisc += n;
                }
                else if (texto.Contains("BOILER") || texto.Contains("AQUECEDOR"))
                {
                    instBoiler += va;
                    nBoiler += n;
                }
                else if (texto.Contains("FOGAO") || texto.Contains("FORNO") || texto.Contains("GRILL"))
                {
                    instFogao += va;
                    nFogao += n;
                }
                else if (texto.Contains("LAVADORA") || texto.Contains("MAQUINA DE LAVAR") || texto.Contains("SECADOR") || texto.Contains("LAVA LOUCA") || texto.Contains("LAVA-LOUCA") || texto.Contains("FERRO ELETR"))
                {
                    instLavagem += va;
                    nLavagem += n;
                }
                else if (texto.Contains("AR CONDICIONADO") || texto.Contains("AR-CONDICIONADO") || texto.Contains("CLIMATIZ"))
                {
                    instAr += va;
                    nAr += n;
                }
                else if (texto.Contains("GELADEIRA") || texto.Contains("FREEZER") || texto.Contains("TORRADEIRA") || texto.Contains("LIQUIDIFICADOR") || texto.Contains("BATEDEIRA") || texto.Contains("EXAUSTOR") || texto.Contains("VENTILADOR") || texto.Contains("TELEVISAO") || texto.Contains("TV "))
                {
                    instDemais += va;
                    nDemais += n;
                }
                else
                {
                    // Anything unmatched is summed here, later added to demand at factor 1 and
                    // reported through TemCargaNaoClassificada.
                    outras += va;
                }
            }

            // Example: lighting loads totaling 4500 VA are 4.5 kVA, fall in the band up to 5 kVA,
            // get 0.68 and yield 3060 VA of demand.
            double fdIlumTug = FatorTabela10(instIlumTug);
            // Example: three showers of 5400 VA each give 16200 VA installed and a count of 3, so
            // the factor is 0.84 and demand is 13608 VA.
            double fdChuveiroMaisc = FatorTabela13(nChuveiroMaisc);
            double fdBoiler = FatorTabela13(nBoiler);
            double fdFogao = FatorTabela13(nFogao);
            double fdLavagem = FatorTabela13(nLavagem);
            double fdDemais = FatorTabela13(nDemais);
            double fdAr = FatorTabela13(nAr);

            // Alínea a: demanda máxima é a instalada multiplicada pelo FD da Tabela 10.
            double demIlumTug = instIlumTug * fdIlumTug;
            // Alíneas b1 a c: aparelhos de mesma finalidade são somados e multiplicados pelo FD da Tabela 13.
            double demChuveiroMaisc = instChuveiroMaisc * fdChuveiroMaisc;
            double demBoiler = instBoiler * fdBoiler;
            double demFogao = instFogao * fdFogao;
            double demLavagem = instLavagem * fdLavagem;
            double demDemais = instDemais * fdDemais;
            double demAr = instAr * fdAr;

            // Installed total is summed again from the raw list with the same clamping, so it
            // equals every group plus the unclassified VA.
            resultado.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0, x.PotenciaVA));
            resultado.PotenciaDemandadaVA = demIlumTug + demChuveiroMaisc + demBoiler + demFogao + demLavagem + demDemais + demAr + outras;
            // The 0.0001 VA threshold keeps rounding residue from setting the flag; because all
            // inputs are clamped non-negative, any real unclassified load exceeds it.
            resultado.TemCargaNaoClassificada = outras > 0.0001;

            // Lists one line per group in a fixed order and appends the unclassified line only
            // when the flag condition holds, showing its installed and demanded kVA as equal.
            resultado.MemoriaResumo =
                "Cemig - ND-5.1 (2025)" + Environment.NewLine +
                Formatar("a", "Iluminação/TUG", instIlumTug, fdIlumTug, demIlumTug) + Environment.NewLine +
                Formatar("b1", "Chuveiros/torneiras/cafeteiras", instChuveiroMaisc, fdChuveiroMaisc, demChuveiroMaisc) + Environment.NewLine +
                Formatar("b2", "Aquecedores/boiler", instBoiler, fdBoiler, demBoiler) + Environment.NewLine +
                Formatar("b3", "Fornos/fogões/grill", instFogao, fdFogao, demFogao) + Environment.NewLine +
                Formatar("b4", "Lavagem/secagem/ferro", instLavagem, fdLavagem, demLavagem) + Environment.NewLine +
                Formatar("b5", "Demais eletrodomésticos", instDemais, fdDemais, demDemais) + Environment.NewLine +
                Formatar("c", "Condicionadores de ar", instAr, fdAr, demAr) +
                (outras > 0.0001 ? Environment.NewLine + "Outras cargas: instalada=" + (outras / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kVA | FD=1,000 | Demandada=" + (outras / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kVA" : "");

            return resultado;
        }

        /// <summary>
        /// Pools the loads of several feeders and applies the factors once to the union, so counts
        /// and lighting kVA from different feeders share one factor band. A null sequence is
        /// treated as empty, and null entries and items not flagged as demand feeders are skipped.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencialConsolidado(
            Autodesk.Revit.DB.Document doc,
            IEnumerable<CircuitoDimensionamentoItem> alimentadores,
            IList<ElectricalSystem> todosCircuitos)
        {
            var resultado = new BelravelDemandaEnergisaResultado();

            if (doc == null)
                return resultado;

            var cargas = new List<BelravelDemandaCargaTerminalItem>();

            foreach (var alimentador in alimentadores ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
            {
                if (alimentador == null || !alimentador.EhAlimentadorDemanda)
                    continue;

                ElectricalSystem circuito = alimentador.CircuitoId != null
                    ? doc.GetElement(alimentador.CircuitoId) as ElectricalSystem
                    : null;

                cargas.AddRange(BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(circuito, todosCircuitos));
            }

            // Drops null loads and loads without a circuit, then keeps the first load per circuit
            // id, so a terminal circuit reached through two feeders counts once; loads on circuits
            // 101, 102 and 101 reduce to two entries.
            cargas = cargas
                .Where(x => x != null && x.Circuito != null)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.Circuito.Id))
                .Select(g => g.First())
                .ToList();

            // Returns the untouched result when no feeder contributed a load.
            if (cargas.Count == 0)
                return resultado;

            double instIlumTug = 0;
            double instChuveiroMaisc = 0;
            double instBoiler = 0;
            double instFogao = 0;
            double instLavagem = 0;
            double instDemais = 0;
            double instAr = 0;
            double outras = 0;

            int nChuveiroMaisc = 0;
            int nBoiler = 0;
            int nFogao = 0;
            int nLavagem = 0;
            int nDemais = 0;
            int nAr = 0;

            foreach (var c in cargas)
            {
                // Same normalization and clamping as the single-feeder method, and keyword order
                // decides the group here as well.
                string texto = Normalizar((c.DescricaoCargaQdc ?? "") + " " + (c.Uso ?? ""));
                double va = Math.Max(0, c.PotenciaVA);
                int n = Math.Max(1, c.QuantidadeAparelhos);

                if (EhIluminacaoOuTug(texto))
                {
                    instIlumTug += va;
                }
                else if (texto.Contains("CHUVEIR") || texto.Contains("TORNEIRA ELETR") || texto.Contains("CAFETEIRA"))
                {
                    instChuveiroMaisc += va;
                    nChuveiroMaisc += n;
                }
                else if (texto.Contains("BOILER") || texto.Contains("AQUECEDOR"))
                {
                    instBoiler += va;
                    nBoiler += n;
                }
                else if (texto.Contains("FOGAO") || texto.Contains("FORNO") || texto.Contains("GRILL"))
                {
                    instFogao += va;
                    nFogao += n;
                }
                else if (texto.Contains("LAVADORA") || texto.Contains("MAQUINA DE LAVAR") || texto.Contains("SECADOR") || texto.Contains("LAVA LOUCA") || texto.Contains("LAVA-LOUCA") || texto.Contains("FERRO ELETR"))
                {
                    instLavagem += va;
                    nLavagem += n;
                }
                else if (texto.Contains("AR CONDICIONADO") || texto.Contains("AR-CONDICIONADO") || texto.Contains("CLIMATIZ"))
                {
                    instAr += va;
                    nAr += n;
                }
                else if (texto.Contains("GELADEIRA") || texto.Contains("FREEZER") || texto.Contains("TORRADEIRA") || texto.Contains("LIQUIDIFICADOR") || texto.Contains("BATEDEIRA") || texto.Contains("EXAUSTOR") || texto.Contains("VENTILADOR") || texto.Contains("TELEVISAO") || texto.Contains("TV "))
                {
                    instDemais += va;
                    nDemais += n;
                }
                else
                {
                    outras += va;
                }
            }

            // Factors come from the pooled totals: two feeders with 2 showers each give a count of
            // 4 and a factor of 0.76, instead of 0.92 on each feeder.
            double fdIlumTug = FatorTabela10(instIlumTug);
            double fdChuveiroMaisc = FatorTabela13(nChuveiroMaisc);
            double fdBoiler = FatorTabela13(nBoiler);
            double fdFogao = FatorTabela13(nFogao);
            double fdLavagem = FatorTabela13(nLavagem);
            double fdDemais = FatorTabela13(nDemais);
            double fdAr = FatorTabela13(nAr);

            double demIlumTug = instIlumTug * fdIlumTug;
            double demChuveiroMaisc = instChuveiroMaisc * fdChuveiroMaisc;
            double demBoiler = instBoiler * fdBoiler;
            double demFogao = instFogao * fdFogao;
            double demLavagem = instLavagem * fdLavagem;
            double demDemais = instDemais * fdDemais;
            double demAr = instAr * fdAr;

            resultado.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0, x.PotenciaVA));
            resultado.PotenciaDemandadaVA = demIlumTug + demChuveiroMaisc + demBoiler + demFogao + demLavagem + demDemais + demAr + outras;
            resultado.TemCargaNaoClassificada = outras > 0.0001;

            resultado.MemoriaResumo =
                "Cemig - ND-5.1 (2025)" + Environment.NewLine +
                Formatar("a", "Iluminação/TUG", instIlumTug, fdIlumTug, demIlumTug) + Environment.NewLine +
                Formatar("b1", "Chuveiros/torneiras/cafeteiras", instChuveiroMaisc, fdChuveiroMaisc, demChuveiroMaisc) + Environment.NewLine +
                Formatar("b2", "Aquecedores/boiler", instBoiler, fdBoiler, demBoiler) + Environment.NewLine +
                Formatar("b3", "Fornos/fogões/grill", instFogao, fdFogao, demFogao) + Environment.NewLine +
                Formatar("b4", "Lavagem/secagem/ferro", instLavagem, fdLavagem, demLavagem) + Environment.NewLine +
                Formatar("b5", "Demais eletrodomésticos", instDemais, fdDemais, demDemais) + Environment.NewLine +
                Formatar("c", "Condicionadores de ar", instAr, fdAr, demAr) +
                (outras > 0.0001 ? Environment.NewLine + "Outras cargas: instalada=" + (outras / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kVA | FD=1,000 | Demandada=" + (outras / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kVA" : "");

            return resultado;
        }

        // Tabela 10 — Cemig ND-5.1 — Instalações residenciais/condomínios.
        // FD aplicado sobre a carga instalada de iluminação + tomadas.
        private static double FatorTabela10(double va)
        {
            // Negative input is clamped, and zero load returns 0 so an empty group adds nothing.
            // Each band includes its upper bound: 1000 VA gets 0.86 and 1001 VA gets 0.81. Above
            // 10 kVA, 0.45 applies to the whole load, not only the excess.
            double kva = Math.Max(0, va) / 1000.0;

            if (kva <= 0) return 0.0;
            if (kva <= 1) return 0.86;
            if (kva <= 2) return 0.81;
            if (kva <= 3) return 0.76;
            if (kva <= 4) return 0.72;
            if (kva <= 5) return 0.68;
            if (kva <= 6) return 0.64;
            if (kva <= 7) return 0.60;
            if (kva <= 8) return 0.57;
            if (kva <= 9) return 0.54;
            if (kva <= 10) return 0.52;

            return 0.45;
        }

        // Tabela 13 — Cemig ND-5.1 — Instalações residenciais/condomínios e coletividades.
        // FD aplicado sobre cada grupo por finalidade: chuveiros/torneiras/cafeteiras,
        // aquecedores/boilers, fornos/fogões/grill, lavagem/secagem/ferro, demais
        // eletrodomésticos e condicionadores de ar.
        private static double FatorTabela13(int n)
        {
            // Zero or negative counts return 0, so empty groups add no demand.
            if (n <= 0) return 0.0;

            // The index equals the appliance count, and the 0.00 at index 0 only keeps that
            // alignment because a count of zero returns earlier; n = 5 reads 0.70.
            var fatores = new[]
            {
                0.00, 1.00, 0.92, 0.84, 0.76, 0.70, 0.65, 0.60, 0.57, 0.54,
                0.52, 0.49, 0.48, 0.46, 0.45, 0.44, 0.43, 0.42, 0.41, 0.40,
                0.40, 0.39, 0.39, 0.39, 0.38, 0.38
            };

            // Counts 1 to 25 read the array directly, and larger counts fall into bands: 35
            // appliances give 0.36 and anything over 60 gives 0.33.
            if (n <= 25) return fatores[n];
            if (n <= 30) return 0.37;
            if (n <= 40) return 0.36;
            if (n <= 50) return 0.35;
            if (n <= 60) return 0.34;
            return 0.33;
        }

        /// <summary>
        /// Works on already-normalized text. Singular and plural long forms are both listed because
        /// "TOMADA DE USO GERAL" is not a substring of "TOMADAS DE USO GERAL".
        /// </summary>
        private static bool EhIluminacaoOuTug(string t)
            => t.Contains("ILUMIN") || t.Contains("TUG") || t.Contains("TOMADA DE USO GERAL") || t.Contains("TOMADAS DE USO GERAL");

        /// <summary>
        /// Near-zero installed load prints "sem carga" with a dash for the factor. Otherwise VA
        /// becomes kVA with up to three decimals and the factor shows exactly three, in the current
        /// culture, so 16200 VA, 0.84 and 13608 VA print as 16,2, 0,840 and 13,608 under a
        /// comma-decimal culture.
        /// </summary>
        private static string Formatar(string cod, string nome, double inst, double fd, double dem)
            => inst <= 0.0001
                ? cod + " — " + nome + ": sem carga | FD=— | Demandada=0 kVA"
                : cod + " — " + nome + ": instalada=" + (inst / 1000.0).ToString("0.###", CultureInfo.CurrentCulture)
                    + " kVA | FD=" + fd.ToString("0.000", CultureInfo.CurrentCulture)
                    + " | Demandada=" + (dem / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kVA";

        private static string Normalizar(string valor)
        {
            // Null, empty or whitespace-only input returns an empty string, which matches no
            // keyword.
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            // Decomposition splits an accented letter into a base letter plus combining marks, and
            // skipping NonSpacingMark drops those marks, so "ç" becomes "C" and "ã" becomes "A"
            // after upper-casing.
            string normalized = valor.Normalize(NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();

            foreach (char ch in normalized)
            {
                var cat = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(ch));
            }

            return sb.ToString();
        }
    }
}
