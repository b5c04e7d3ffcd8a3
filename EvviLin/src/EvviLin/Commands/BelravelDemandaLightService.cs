/*
 * Computes a residential demand estimate for a feeder circuit under the Light rule, or for several
 * feeders consolidated, starting from the terminal loads downstream of each feeder. Each load's
 * description and use text is normalised and matched against keyword groups in a fixed order,
 * which puts it into one bucket: D1 to D6 or unclassified. Only D1, D2 and D3 get reduction
 * factors, taken from step tables. The bucket demands are summed with the unclassified load to
 * give the demanded power, and the same figures are written into a line-by-line calculation memo
 * in kVA.
 */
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
    /// Motor de demanda Light serviço residencial com gating por subcategorias.
    /// Norma: RECON-BT 2026 | Fascículo 06
    /// </summary>
    internal static class BelravelDemandaLightService
    {
        /// <summary>
        /// Rule label exposed to callers; the memo header written below repeats only the part after
        /// the first dash.
        /// </summary>
        public const string NomeRegra = "Light - Residencial - RECON-BT 2026 - Fascículo 06";

        /// <summary>
        /// Returns an empty result, with nothing filled in, when the document or item is null, when
        /// the item is not a demand feeder, or when no downstream loads are found.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencial(
            Document doc,
            CircuitoDimensionamentoItem item,
            IList<ElectricalSystem> todosCircuitos)
        {
            var resultado = new BelravelDemandaEnergisaResultado();
            if (doc == null || item == null || !item.EhAlimentadorDemanda)
                return resultado;

            ElectricalSystem circuitoBase = item.CircuitoId != null
                ? doc.GetElement(item.CircuitoId) as ElectricalSystem
                : null;

            // If the item has no circuit id, circuitoBase is null and the downstream lookup
            // decides what that yields; an empty list ends the calculation.
            var cargas = BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(circuitoBase, todosCircuitos);
            if (cargas.Count == 0)
                return resultado;

            // Acumula por gating fiel à RECON-BT 2026
            double d1_il = 0, d2_ac = 0, d3_ar = 0, d4_cc = 0, d5_mo = 0, d6_st = 0, outrasClass = 0;
            int d2_cont = 0, d3_cont = 0;

            foreach (var carga in cargas)
            {
                // Description and use are joined with a space so that a keyword in either field
                // matches. If both are blank, the text normalises to empty, matches no group and
                // falls into unclassified.
                string uso = Normalizar((carga.DescricaoCargaQdc ?? string.Empty) + " " + (carga.Uso ?? string.Empty));
                double potencia = Math.Max(0.0, carga.PotenciaVA);
                // Counts are floored at 1 so that a load with zero or negative quantity still
                // counts as one appliance toward the D2 and D3 factors.
                int qtd = Math.Max(1, carga.QuantidadeAparelhos);

                // The first match wins, so the order sets the precedence. Anything mentioning
                // lighting or TUG goes to D1 even if it also names a shower. D6, D5 and D4 are
                // checked before the factor-bearing D3 and D2 groups.
                if (EhIluminacaoOuTug(uso))         { d1_il += potencia; continue; }
                if (EhD6(uso))                      { d6_st += potencia; continue; }
                if (EhD5(uso))                      { d5_mo += potencia; continue; }
                if (EhD4(uso))                      { d4_cc += potencia; continue; }
                if (EhD3(uso))                      { d3_ar += potencia; d3_cont += qtd; continue; }
                if (EhD2(uso))                      { d2_ac += potencia; d2_cont += qtd; continue; }
                outrasClass += potencia;
            }

            // D1: FD residencial RECON-BT 2026
            double fatorD1 = FatorD1Residencial(d1_il / 1000.0);
            // D2 and D3 factors depend on how many appliances there are, not on their power. For
            // example, three showers of 5500 VA each give 16500 × 0.70 = 11550 VA.
            double fatorD2 = FatorD2(d2_cont);
            double fatorD3 = FatorD3Residencial(d3_cont);

            double demD1 = d1_il  * fatorD1;
            double demD2 = d2_ac  * fatorD2;
            double demD3 = d3_ar  * fatorD3;
            double demD4 = d4_cc;      // fator 1,0 (100%)
            double demD5 = d5_mo;      // fator 1,0 (100%)
            double demD6 = d6_st;      // fator 1,0 (100%)

            double totalDem = demD1 + demD2 + demD3 + demD4 + demD5 + demD6 + outrasClass;

            // Powers are clamped exactly as in the loop, so the installed total equals the sum of
            // all seven buckets.
            resultado.PotenciaInstaladaVA       = cargas.Sum(c => Math.Max(0.0, c.PotenciaVA));
            resultado.PotenciaDemandadaVA       = totalDem;
            // The 0.0001 VA threshold means only a positive unclassified load sets the flag and
            // adds the "Outras" memo line.
            resultado.TemCargaNaoClassificada   = outrasClass > 0.0001;
            resultado.MemoriaResumo =
                "Light - RECON-BT 2026 - Fascículo 06" + Environment.NewLine +
                Formatar("D1", "Iluminação/TUG",         d1_il,  fatorD1, demD1) + Environment.NewLine +
                Formatar("D2", "Aquecimento",            d2_ac,  fatorD2, demD2) + Environment.NewLine +
                Formatar("D3", "Ar-condicionado residencial", d3_ar, fatorD3, demD3) + Environment.NewLine +
                Formatar("D4", "Condicionamento central", d4_cc,  d4_cc > 0 ? 1.0 : 0.0, demD4) + Environment.NewLine +
                Formatar("D5", "Motores",               d5_mo,  d5_mo > 0 ? 1.0 : 0.0, demD5) + Environment.NewLine +
                Formatar("D6", "Solda/equipamentos médicos", d6_st, d6_st > 0 ? 1.0 : 0.0, demD6) +
                (outrasClass > 0.0001 ? Environment.NewLine + Formatar("Outras", "Não classificadas", outrasClass, 1.0, outrasClass) : string.Empty) +
                Environment.NewLine + "D4, D5, D6 e cargas não classificadas permanecem a 100% quando faltam dados específicos.";
            return resultado;
        }


        /// <summary>
        /// Same calculation as CalcularResidencial, but over the union of the loads of several
        /// feeders. A null sequence counts as empty, and null or non-feeder entries are skipped.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencialConsolidado(
            Document doc,
            IEnumerable<CircuitoDimensionamentoItem> alimentadores,
            IList<ElectricalSystem> todosCircuitos)
        {
            var resultado = new BelravelDemandaEnergisaResultado();
            if (doc == null)
                return resultado;

            // Deduplica por circuito para evitar soma dupla quando mais de um tronco
            // compartilha os mesmos sub-ramais
            var cargas = new List<BelravelDemandaCargaTerminalItem>();
            foreach (var alimentador in alimentadores ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
            {
                if (alimentador == null || !alimentador.EhAlimentadorDemanda)
                    continue;
                ElectricalSystem circuitoBase = alimentador.CircuitoId != null
                    ? doc.GetElement(alimentador.CircuitoId) as ElectricalSystem
                    : null;
                // Loads from every feeder are gathered first, so a circuit reachable from two
                // feeders appears twice until the grouping below removes it.
                cargas.AddRange(BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(circuitoBase, todosCircuitos));
            }

            // Remove duplicatas por ElementId do circuito de carga
            cargas = cargas
                .Where(x => x != null && x.Circuito != null)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.Circuito.Id))
                .Select(g => g.First())
                .ToList();

            // Loads with no circuit are dropped here, unlike in the single-feeder path. Each
            // circuit id keeps only its first occurrence, in feeder order.
            if (cargas.Count == 0)
                return resultado;

            double d1_il = 0, d2_ac = 0, d3_ar = 0, d4_cc = 0, d5_mo = 0, d6_st = 0, outrasClass = 0;
            int d2_cont = 0, d3_cont = 0;

            foreach (var carga in cargas)
            {
                string uso       = Normalizar((carga.DescricaoCargaQdc ?? string.Empty) + " " + (carga.Uso ?? string.Empty));
                double potencia  = Math.Max(0.0, carga.PotenciaVA);
                int qtd          = Math.Max(1, carga.QuantidadeAparelhos);

                if (EhIluminacaoOuTug(uso))         { d1_il += potencia; continue; }
                if (EhD6(uso))                      { d6_st += potencia; continue; }
                if (EhD5(uso))                      { d5_mo += potencia; continue; }
                if (EhD4(uso))                      { d4_cc += potencia; continue; }
                if (EhD3(uso))                      { d3_ar += potencia; d3_cont += qtd; continue; }
                if (EhD2(uso))                      { d2_ac += potencia; d2_cont += qtd; continue; }
                outrasClass += potencia;
            }

            double fatorD1 = FatorD1Residencial(d1_il / 1000.0);
            double fatorD2 = FatorD2(d2_cont);
            double fatorD3 = FatorD3Residencial(d3_cont);

            double demD1 = d1_il * fatorD1;
            double demD2 = d2_ac * fatorD2;
            double demD3 = d3_ar * fatorD3;
            double demD4 = d4_cc;
            double demD5 = d5_mo;
            double demD6 = d6_st;
            double totalDem = demD1 + demD2 + demD3 + demD4 + demD5 + demD6 + outrasClass;

            resultado.PotenciaInstaladaVA     = cargas.Sum(x => Math.Max(0.0, x.PotenciaVA));
            resultado.PotenciaDemandadaVA     = totalDem;
            resultado.TemCargaNaoClassificada = outrasClass > 0.0001;
            resultado.MemoriaResumo =
                "Light - RECON-BT 2026 - Fascículo 06" + Environment.NewLine +
                Formatar("D1", "Iluminação/TUG",             d1_il,  fatorD1, demD1) + Environment.NewLine +
                Formatar("D2", "Aquecimento",                d2_ac,  fatorD2, demD2) + Environment.NewLine +
                Formatar("D3", "Ar-condicionado residencial", d3_ar, fatorD3, demD3) + Environment.NewLine +
                Formatar("D4", "Condicionamento central",    d4_cc,  d4_cc > 0 ? 1.0 : 0.0, demD4) + Environment.NewLine +
                Formatar("D5", "Motores",                    d5_mo,  d5_mo > 0 ? 1.0 : 0.0, demD5) + Environment.NewLine +
                Formatar("D6", "Solda/equipamentos médicos", d6_st,  d6_st > 0 ? 1.0 : 0.0, demD6) +
                (outrasClass > 0.0001 ? Environment.NewLine + Formatar("Outras", "Não classificadas", outrasClass, 1.0, outrasClass) : string.Empty) +
                Environment.NewLine + "D4, D5, D6 e cargas não classificadas permanecem a 100% quando faltam dados específicos.";
            return resultado;
        }

        // ── Fatores Light RECON-BT 2026 ──────────────────────────────────────
        private static double FatorD1Residencial(double kva)
        {
            // Zero or negative kVA gives factor 0, so an empty D1 contributes nothing. Upper
            // bounds are inclusive: exactly 1.0 kVA still gets 0.80, and anything above 10 kVA
            // gets 0.24.
            if (kva <= 0) return 0.0;
            if (kva <= 1.0)  return 0.80;
            if (kva <= 2.0)  return 0.75;
            if (kva <= 3.0)  return 0.65;
            if (kva <= 4.0)  return 0.60;
            if (kva <= 5.0)  return 0.50;
            if (kva <= 6.0)  return 0.45;
            if (kva <= 7.0)  return 0.40;
            if (kva <= 8.0)  return 0.35;
            if (kva <= 9.0)  return 0.30;
            if (kva <= 10.0) return 0.27;
            return 0.24; // >10 kVA
        }

        // D2: Aquecimento RECON-BT 2026
        private static double FatorD2(int n)
        {
            // The table is indexed directly by appliance count; slot 0 is never read because n <=
            // 0 returns first. For example, n = 4 gives 0.66, and from 26 appliances on the factor
            // stays at 0.30.
            if (n <= 0) return 0.0;
            var tabela = new double[] { 0.0, 1.0, 0.75, 0.70, 0.66, 0.62, 0.59, 0.56, 0.53, 0.51,
                                             0.49, 0.47, 0.45, 0.43, 0.41, 0.40, 0.39, 0.38, 0.37, 0.36,
                                             0.35, 0.34, 0.33, 0.32, 0.31, 0.30 };
            return n <= 25 ? tabela[n] : 0.30;
        }

        // D3: Ar-condicionado residencial Light 2026 tabela escalonada
        private static double FatorD3Residencial(int n)
        {
            // Up to four units are not reduced; five to ten get 0.70, and more than fifty get
            // 0.50.
            if (n <= 0)  return 0.0;
            if (n <= 4)  return 1.00;
            if (n <= 10) return 0.70;
            if (n <= 20) return 0.60;
            if (n <= 30) return 0.55;
            if (n <= 40) return 0.53;
            if (n <= 50) return 0.52;
            return 0.50;
        }

        // ── Classificadores por gating de subcategoria ───────────────────────
        private static bool EhIluminacaoOuTug(string t)
        {
            // Matching is by substring on already normalised uppercase text, so accents and case
            // do not matter. "ILUMIN" also covers "ILUMINAÇÃO" after accent stripping.
            return t.Contains("ILUMIN")
                || t.Contains("TUG")
                || t.Contains("TOMADA DE USO GERAL")
                || t.Contains("TOMADAS DE USO GERAL");
        }

        private static bool EhD2(string t)
        {
            return t.Contains("CHUVEIR") || t.Contains("DUCHA")
                || t.Contains("AQUECEDOR") || t.Contains("TORNEIRA ELETR")
                || t.Contains("BOILER") || t.Contains("FERRO ELETR");
        }

        private static bool EhD3(string t)
        {
            // Excluding D4 matches keeps a central system from landing in D3 even if the
            // precedence in the loop were changed.
            return (t.Contains("AR CONDICIONADO") || t.Contains("AR-CONDICIONADO")
                 || t.Contains("CLIMATIZ") || t.Contains("SPLIT")
                 || t.Contains("CASSETE") || t.Contains("FAN COIL"))
                && !EhD4(t);
        }

        private static bool EhD4(string t)
        {
            return t.Contains("SELF CONTAINED") || t.Contains("CENTRAL DE AR") || t.Contains("AR CENTRAL");
        }

        private static bool EhD5(string t)
        {
            return t.Contains("MOTOR") || t.Contains("BOMBA")
                || t.Contains("HIDROMASS") || t.Contains("SOLDA MOTOR");
        }

        private static bool EhD6(string t)
        {
            return t.Contains("RAIO X") || t.Contains("RAIOS X")
                || t.Contains("TOMOGRAF") || t.Contains("MAMOGRAF")
                || t.Contains("SOLDA TRANSFORMADOR");
        }

        private static string Formatar(string cod, string nome, double inst, double fd, double dem)
        {
            // Values come in VA and are shown in kVA with up to three decimals in the current
            // culture, so the decimal separator follows the user's locale. A bucket at or below
            // 0.0001 VA is printed as having no load.
            return inst <= 0.0001
                ? $"{cod} — {nome}: sem carga | FD=— | Demandada=0 kVA"
                : $"{cod} — {nome}: instalada={(inst/1000.0).ToString("0.###", CultureInfo.CurrentCulture)} kVA " +
                  $"| FD={fd.ToString("0.000", CultureInfo.CurrentCulture)} " +
                  $"| Demandada={(dem/1000.0).ToString("0.###", CultureInfo.CurrentCulture)} kVA";
        }

        private static string Normalizar(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;
            // FormD splits accented letters into a base letter plus combining marks. Dropping the
            // non-spacing marks and uppercasing turns "Iluminação" into "ILUMINACAO", the form the
            // keyword checks expect.
            string norm = valor.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (char c in norm)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
