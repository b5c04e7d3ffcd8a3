/*
 * Computes a residential demand estimate for electrical feeders in a Revit model. Each downstream
 * terminal load is classified from its normalized QDC description plus use text into one of four
 * buckets: lighting/general outlets, appliances up to 3.5 kW per unit, appliances above that, or
 * other loads. Lighting goes through a tiered kW reduction, each appliance bucket gets a
 * count-based factor from a table, and other loads are kept at 100%. The result holds installed
 * and demanded VA, an unclassified-load flag and a multi-line calculation summary. The two public
 * entry points share this logic and differ only in whether one feeder or a deduplicated set of
 * feeders supplies the loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    internal static class BelravelDemandaEquatorialService
    {
        /// <summary>
        /// Used as the rule identifier and, with its fixed prefix stripped, as the first line of
        /// every calculation summary.
        /// </summary>
        public const string NomeRegra = "Equatorial - Residencial - NT.00001.EQTL Rev.09";

        /// <summary>
        /// Returns a default result when the document or item is null, when the item is not a
        /// demand feeder, or when no downstream terminal loads are found, so callers must handle an
        /// empty result.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencial(Document doc, CircuitoDimensionamentoItem item, IList<ElectricalSystem> todosCircuitos)
        {
            BelravelDemandaEnergisaResultado r = new BelravelDemandaEnergisaResultado();
            if (doc == null || item == null || !item.EhAlimentadorDemanda) return r;

            ElectricalSystem circuito = item.CircuitoId == null ? null : doc.GetElement(item.CircuitoId) as ElectricalSystem;
            List<BelravelDemandaCargaTerminalItem> cargas = BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(circuito, todosCircuitos);
            if (cargas.Count == 0) return r;

            // Each accumulator holds the total VA for one demand group, and each counter holds the
            // total appliance units that select that group's table factor.
            double iluminacaoTugVA = 0.0, ateVA = 0.0, acimaVA = 0.0, outrasVA = 0.0;
            int aparelhoAte = 0, aparelhoAcima = 0;

            foreach (BelravelDemandaCargaTerminalItem c in cargas)
            {
                // Description and use are joined and normalized so that keyword matching ignores
                // accents and case; for example, "Iluminação" becomes "ILUMINACAO".
                string t = Normalizar((c.DescricaoCargaQdc ?? string.Empty) + " " + (c.Uso ?? string.Empty));
                // Negative powers are clamped to zero, and the quantity is forced to at least 1 so
                // the per-unit division below can never divide by zero.
                double vaCarga = Math.Max(0.0, c.PotenciaVA);
                int n = Math.Max(1, c.QuantidadeAparelhos);

                // Lighting/outlet matching runs first, so a text that also names an appliance,
                // such as "TUG CHUVEIRO", is counted as lighting.
                if (EhIluminacaoOuTug(t))
                {
                    iluminacaoTugVA += vaCarga;
                    continue;
                }

                if (EhAparelhoTabela4(t))
                {
                    // The split is made per unit, not per load. For example, 7000 VA with 2 units
                    // gives 3500 VA each and falls in the up-to-3.5 kW group, adding 2 to its
                    // count. The small tolerance keeps exactly 3500 VA on that side.
                    double vaUnitario = vaCarga / n;
                    if (vaUnitario <= 3500.01)
                    {
                        ateVA += vaCarga;
                        aparelhoAte += n;
                    }
                    else
                    {
                        acimaVA += vaCarga;
                        aparelhoAcima += n;
                    }
                    continue;
                }

                // Anything not matched by either keyword test is demanded at 100% and raises the
                // unclassified flag below.
                outrasVA += vaCarga;
            }

            double d1VA = CalcularD1Residencial(iluminacaoTugVA);
            // The effective lighting factor is used only for display. For example, 15000 VA
            // demanded as 11750 VA shows 0.783. It is zero when there is no lighting, which avoids
            // dividing by zero.
            double fd1 = iluminacaoTugVA > 0.0001 ? d1VA / iluminacaoTugVA : 0.0;

            // Each factor is chosen by the total unit count of its group, not per load, so adding
            // one appliance can lower the factor for every appliance in that group.
            double fAte = FatorTabela4(aparelhoAte, false);
            double fAcima = FatorTabela4(aparelhoAcima, true);
            double d2 = ateVA * fAte;
            double d3 = acimaVA * fAcima;

            // Installed power adds every clamped load, including the other-loads group, so it can
            // be compared directly with the demanded total.
            r.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0.0, x.PotenciaVA));
            r.PotenciaDemandadaVA = d1VA + d2 + d3 + outrasVA;
            r.TemCargaNaoClassificada = outrasVA > 0.0001;
            // The summary always has the header plus lines for the three demand groups; the
            // other-loads line is appended only when that group has power.
            r.MemoriaResumo =
                "Equatorial - " + NomeRegra.Replace("Equatorial - Residencial - ", "") + " (22/05/2025)" + System.Environment.NewLine +
                Formatar("d1", "Iluminação/TUG residencial", iluminacaoTugVA, fd1, d1VA) + System.Environment.NewLine +
                Formatar("d2", "Aparelhos até 3,5 kW", ateVA, fAte, d2) + System.Environment.NewLine +
                Formatar("d3", "Aparelhos acima de 3,5 kW", acimaVA, fAcima, d3) +
                (outrasVA > 0.0001 ? System.Environment.NewLine + "Outras cargas: instalada=" + (outrasVA / 1000.0).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " kVA | FD=1,000 | Demandada=" + (outrasVA / 1000.0).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " kVA" : string.Empty);
            return r;
        }

        /// <summary>
        /// Gathers the downstream loads of every demand feeder in the sequence, skipping null and
        /// non-feeder items. A null sequence or a null document yields an empty result.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencialConsolidado(Document doc, IEnumerable<CircuitoDimensionamentoItem> alimentadores, IList<ElectricalSystem> todosCircuitos)
        {
            BelravelDemandaEnergisaResultado r = new BelravelDemandaEnergisaResultado();
            if (doc == null) return r;

            List<BelravelDemandaCargaTerminalItem> cargas = new List<BelravelDemandaCargaTerminalItem>();
            foreach (CircuitoDimensionamentoItem item in alimentadores ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
            {
                if (item == null || !item.EhAlimentadorDemanda) continue;
                ElectricalSystem circuito = item.CircuitoId == null ? null : doc.GetElement(item.CircuitoId) as ElectricalSystem;
                cargas.AddRange(BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(circuito, todosCircuitos));
            }

            // Evita dupla contagem quando dois alimentadores enxergam a mesma carga terminal.
            cargas = cargas
                .Where(x => x != null && x.Circuito != null)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.Circuito.Id))
                .Select(g => g.First())
                .ToList();

            // Deduplication drops loads with no circuit and keeps the first load for each circuit
            // id. If nothing remains, the empty result is returned.
            if (cargas.Count == 0) return r;

            // The classification and factor steps from here to the return are the same as in the
            // single-feeder calculation, so any change to them must be made in both methods.
            double iluminacaoTugVA = 0.0, ateVA = 0.0, acimaVA = 0.0, outrasVA = 0.0;
            int aparelhoAte = 0, aparelhoAcima = 0;
            foreach (BelravelDemandaCargaTerminalItem c in cargas)
            {
                string t = Normalizar((c.DescricaoCargaQdc ?? string.Empty) + " " + (c.Uso ?? string.Empty));
                double vaCarga = Math.Max(0.0, c.PotenciaVA);
                int n = Math.Max(1, c.QuantidadeAparelhos);

                if (EhIluminacaoOuTug(t))
                {
                    iluminacaoTugVA += vaCarga;
                    continue;
                }

                if (EhAparelhoTabela4(t))
                {
                    double vaUnitario = vaCarga / n;
                    if (vaUnitario <= 3500.01)
                    {
                        ateVA += vaCarga;
                        aparelhoAte += n;
                    }
                    else
                    {
                        acimaVA += vaCarga;
                        aparelhoAcima += n;
                    }
                    continue;
                }

                outrasVA += vaCarga;
            }

            double d1VA = CalcularD1Residencial(iluminacaoTugVA);
            double fd1 = iluminacaoTugVA > 0.0001 ? d1VA / iluminacaoTugVA : 0.0;
            double fAte = FatorTabela4(aparelhoAte, false);
            double fAcima = FatorTabela4(aparelhoAcima, true);
            double d2 = ateVA * fAte;
            double d3 = acimaVA * fAcima;

            r.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0.0, x.PotenciaVA));
            r.PotenciaDemandadaVA = d1VA + d2 + d3 + outrasVA;
            r.TemCargaNaoClassificada = outrasVA > 0.0001;
            r.MemoriaResumo =
                "Equatorial - " + NomeRegra.Replace("Equatorial - Residencial - ", "") + " (22/05/2025)" + System.Environment.NewLine +
                Formatar("d1", "Iluminação/TUG residencial", iluminacaoTugVA, fd1, d1VA) + System.Environment.NewLine +
                Formatar("d2", "Aparelhos até 3,5 kW", ateVA, fAte, d2) + System.Environment.NewLine +
                Formatar("d3", "Aparelhos acima de 3,5 kW", acimaVA, fAcima, d3) +
                (outrasVA > 0.0001 ? System.Environment.NewLine + "Outras cargas: instalada=" + (outrasVA / 1000.0).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " kVA | FD=1,000 | Demandada=" + (outrasVA / 1000.0).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " kVA" : string.Empty);
            return r;
        }

        /// <summary>
        /// Matches substrings in the normalized uppercase text, so "TUG" is found anywhere,
        /// including inside longer words.
        /// </summary>
        private static bool EhIluminacaoOuTug(string texto)
        {
            return texto.Contains("ILUMIN") || texto.Contains("TUG") || texto.Contains("TOMADA DE USO GERAL") || texto.Contains("TOMADAS DE USO GERAL");
        }

        /// <summary>
        /// Recognizes appliances through keyword prefixes and spelling variants, for example both
        /// "LAVA LOUCA" and "LAVA-LOUCA", since the input has already had its accents removed.
        /// </summary>
        private static bool EhAparelhoTabela4(string texto)
        {
            return texto.Contains("CHUVEIR") || texto.Contains("TORNEIRA ELETR") || texto.Contains("AQUECEDOR") || texto.Contains("BOILER") ||
                   texto.Contains("FERRO ELETR") || texto.Contains("SECADOR") || texto.Contains("LAVADORA") || texto.Contains("MAQUINA DE LAVAR") ||
                   texto.Contains("LAVA LOUCA") || texto.Contains("LAVA-LOUCA") || texto.Contains("MICROOND") || texto.Contains("MICRO-OND") ||
                   texto.Contains("FOGAO") || texto.Contains("FORNO") || texto.Contains("GRILL") || texto.Contains("AR CONDICIONADO") ||
                   texto.Contains("AR-CONDICIONADO") || texto.Contains("CLIMATIZ") || texto.Contains("GELADEIRA") || texto.Contains("FREEZER");
        }

        /// <summary>
        /// The first 10 kW count in full, the next 110 kW at 0.35, and the rest at 0.25. For
        /// example, 15 kW gives 10 + 5×0.35 = 11.75 kW, and 130 kW gives 10 + 38.5 + 2.5 = 51 kW.
        /// </summary>
        private static double CalcularD1Residencial(double instaladaVA)
        {
            double kW = Math.Max(0.0, instaladaVA) / 1000.0;
            double dKw = Math.Min(kW, 10.0);
            if (kW > 10.0) dKw += Math.Min(kW - 10.0, 110.0) * 0.35;
            if (kW > 120.0) dKw += (kW - 120.0) * 0.25;
            return dKw * 1000.0;
        }

        /// <summary>
        /// Indexes the table directly by unit count, with zero or fewer units giving 0. For
        /// example, 3 units give 0.70 in the up-to group, while 30 units above 3.5 kW give 0.24.
        /// </summary>
        private static double FatorTabela4(int n, bool acima35)
        {
            if (n <= 0) return 0.0;
            if (!acima35)
            {
                double[] v = {0, .80,.75,.70,.66,.62,.59,.56,.53,.51,.49,.47,.45,.43,.41,.40,.39,.38,.37,.36,.35,.34,.33,.31,.30,.30};
                if (n <= 25) return v[n];
                if (n <= 30) return 0.30;
                if (n <= 40) return 0.30;
                if (n <= 50) return 0.30;
                return 0.30;
            }
            else
            {
                double[] v = {0, .80,.65,.55,.50,.45,.43,.40,.36,.35,.34,.32,.32,.32,.32,.32,.28,.28,.28,.28,.28,.26,.26,.26,.26,.26};
                if (n <= 25) return v[n];
                if (n <= 30) return 0.24;
                if (n <= 40) return 0.22;
                if (n <= 50) return 0.20;
                if (n <= 60) return 0.18;
                return 0.16;
            }
        }

        /// <summary>
        /// A group with no installed power prints a placeholder factor and zero demand instead of a
        /// computed factor. Values are shown in kVA using the current culture's decimal separator.
        /// </summary>
        private static string Formatar(string codigo, string nome, double inst, double fd, double dem)
        {
            if (inst <= 0.0001) return codigo + " — " + nome + ": sem carga | FD=— | Demandada=0 kVA";
            return codigo + " — " + nome + ": instalada=" + (inst / 1000.0).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) +
                   " kVA | FD=" + fd.ToString("0.000", System.Globalization.CultureInfo.CurrentCulture) +
                   " | Demandada=" + (dem / 1000.0).ToString("0.###", System.Globalization.CultureInfo.CurrentCulture) + " kVA";
        }

        /// <summary>
        /// FormD decomposition separates each accent into its own combining mark, which is then
        /// dropped, and the remaining characters are upper-cased. Null or whitespace input returns
        /// an empty string, which matches no keyword and so ends up among the other loads.
        /// </summary>
        private static string Normalizar(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
            string semAcento = valor.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (char c in semAcento)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
    }
}
