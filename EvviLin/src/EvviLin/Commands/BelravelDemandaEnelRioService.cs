/*
 * Estimates residential feeder demand in a Revit electrical model by sorting the feeder's
 * downstream terminal loads by their panel description and use text. Both public methods get the
 * loads from an external service and normalize the text. Lighting, general-socket and shower
 * circuits go into room sets, keyed by the room name with load words stripped, and every other
 * load goes into a heating, air-conditioning or other-special group. When at least one bedroom and
 * a kitchen are found, a base demand is built from fixed kVA modules per room and a divisor that
 * depends on the bedroom count; otherwise all lighting, socket and shower loads are taken at full
 * value. The special groups are then added, the largest at 100% and the rest at 70%, and the
 * result carries installed VA, demanded VA, an unclassified flag and a text memo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    internal static class BelravelDemandaEnelRioService
    {
        /// <summary>
        /// Label for the demand rule these methods apply; the memo writes its own heading text
        /// rather than reading this constant.
        /// </summary>
        public const string NomeRegra = "Enel Rio - Residencial - IT 263 v1 (2018)";

        /// <summary>
        /// Computes demand for one feeder item; an empty result is returned when the document or
        /// item is null, when the item is not flagged as a demand feeder, or when no terminal loads
        /// are found below it.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencial(Document doc, CircuitoDimensionamentoItem item, IList<ElectricalSystem> todosCircuitos)
        {
            var res = new BelravelDemandaEnergisaResultado();
            if (doc == null || item == null || !item.EhAlimentadorDemanda)
                return res;
            // A null circuit id, or an element that is not an ElectricalSystem, leaves the target
            // null; what the load service then returns is up to that service.
            var alvo = item.CircuitoId != null
                ? doc.GetElement(item.CircuitoId) as ElectricalSystem
                : null;
            var cargas = BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(alvo, todosCircuitos);
            if (cargas.Count == 0) return res;

            // Each set holds room keys, so two circuits of the same room (its lighting and its
            // sockets) count as one module.
            var quartos = new HashSet<string>();
            var salas = new HashSet<string>();
            var ban = new HashSet<string>();
            var lavabos = new HashSet<string>();
            var area = new HashSet<string>();
            var coz = new HashSet<string>();
            var outros = new HashSet<string>();
            // Watts from lighting or socket circuits whose room matches no known category.
            double outrosLivres = 0;
            double aquecimentoInferior = 0, aquecimentoSuperior = 0, climatizacao = 0, outrasEspeciais = 0;
            // Appliance counts for the two heating groups; they pick the demand factor, not the
            // power sums.
            int qI = 0, qS = 0;

            foreach (var c in cargas)
            {
                string desc = Normalizar(c.DescricaoCargaQdc ?? "");
                string uso = Normalizar(c.Uso ?? "");
                string txt = desc + " " + uso;
                // Negative powers are clamped to zero and a count below one is treated as one, so
                // the per-appliance power below never divides by zero.
                double pot = Math.Max(0, c.PotenciaVA);
                int qt = Math.Max(1, c.QuantidadeAparelhos);
                double indiv = pot / qt;
                bool iluminacaoOuTug = EhIluminacaoOuTug(txt);

                // Only lighting, general-socket and shower circuits define rooms; all other loads
                // fall through to the special groups below.
                if (iluminacaoOuTug || txt.Contains("CHUVEIR"))
                {
                    // The room key comes from the description when present, because the use text
                    // alone usually names only the load type.
                    string base2 = desc.Length > 0 ? desc : uso;
                    var chave = ChaveComodo(base2);
                    // The checks run in this order and stop at the first match, so a text naming
                    // both a bedroom and a living room counts as a bedroom.
                    if (txt.Contains("QUARTO") || txt.Contains("DORMITOR"))
                    { quartos.Add(chave); continue; }
                    // A suite counts as a bedroom only when no bathroom or shower word appears, so
                    // the suite's bathroom circuits reach the bathroom branch instead.
                    if ((txt.Contains("SUITE") || txt.Contains("SUÍTE")) && !txt.Contains("WC") && !txt.Contains("BANHEIR") && !txt.Contains("CHUVEIR"))
                    { quartos.Add(chave); continue; }
                    if (txt.Contains("SALA"))
                    { salas.Add(chave); continue; }
                    if (txt.Contains("BANHEIR") || txt.Contains(" WC") || txt.StartsWith("WC") || txt.Contains("LAVABO"))
                    {
                        // A bathroom counts as a full bathroom module only when a shower is named
                        // on one of its circuits. Otherwise it gets the lighter lavabo module.
                        if (txt.Contains("CHUVEIR") || txt.Contains("DUCHA")) { ban.Add(chave); lavabos.Remove(chave); } else if (!ban.Contains(chave)) lavabos.Add(chave);
                        continue;
                    }
                    if (txt.Contains("AREA DE SERVICO") || txt.Contains("LAVANDER"))
                    { area.Add(chave); continue; }
                    if (txt.Contains("COZINHA"))
                    { coz.Add(chave); continue; }
                    if (txt.Contains("GARAGEM") || txt.Contains("VARANDA") || txt.Contains("CIRCULAC") || txt.Contains("CORREDOR") || txt.Contains("LAZER") || txt.Contains("DEPOSITO"))
                    { outros.Add(chave); continue; }
                    // In module mode these watts only raise the unclassified flag; the fallback
                    // base below sums every lighting, socket and shower load again.
                    outrosLivres += pot;
                    continue;
                }

                // Sauna is checked first so it always lands in other-special power, whatever other
                // words the text holds.
                if (txt.Contains("SAUNA"))
                    outrasEspeciais += pot;
                else if (txt.Contains("HIDROMASS") || txt.Contains("FOGAO") || txt.Contains("FORNO") || txt.Contains("FRITADEIRA") || txt.Contains("AQUECEDOR"))
                {
                    // The split uses power per appliance, not the circuit total: a circuit of 8000
                    // VA with 2 ovens gives 4000 VA each and goes to the upper group; the 0.01
                    // margin keeps exactly 3500 VA in the lower group.
                    if (indiv <= 3500.01) { aquecimentoInferior += pot; qI += qt; }
                    else { aquecimentoSuperior += pot; qS += qt; }
                }
                else if (txt.Contains("AR CONDICIONADO") || txt.Contains("AR-CONDICIONADO") || txt.Contains("CLIMATIZ"))
                    climatizacao += pot;
                else
                    outrasEspeciais += pot;
            }

            int nQuartos = quartos.Count;
            // A bedroom and a kitchen must both be present before the modules are trusted;
            // otherwise the conservative full-value base is used.
            bool modulosConclusivos = nQuartos > 0 && coz.Count > 0;
            double somaKva = 0;
            if (modulosConclusivos)
            {
                // Worked example: 2 bedrooms (3.0), 1 living room (1.6), 1 bathroom with shower
                // (2.3), 1 service area (1.9) and the kitchen for up to 2 bedrooms (1.5) give 10.3
                // kVA.
                somaKva += nQuartos * 1.5;
                somaKva += salas.Count * 1.6;
                somaKva += ban.Count * 2.3;
                somaKva += (lavabos.Count + outros.Count) * 0.35;
                somaKva += area.Count * 1.9;
                // The kitchen adds one fixed module picked by bedroom count, no matter how many
                // kitchen keys were found.
                somaKva += (nQuartos <= 2 ? 1.5 : 2.1);
            }
            // Continuing the example, 2 bedrooms use 1.2, so the base is 10.3 / 1.2 * 1000 ≈ 8583
            // W; the 1.0 case applies only when there are no bedrooms, which already means
            // fallback mode.
            double divisor = nQuartos == 1 ? 1.4 : (nQuartos >= 2 ? 1.2 : 1.0);
            double baseW = modulosConclusivos
                ? somaKva / divisor * 1000.0
                : outrosLivres;
            if (!modulosConclusivos)
            {
                // Fallback base: description and use are joined before normalizing (string
                // concatenation treats a null as empty), and every matching load is summed at
                // 100%.
                baseW = cargas
                    .Where(x => EhIluminacaoOuTug(Normalizar((x.DescricaoCargaQdc + " " + x.Uso).Trim())) || Normalizar((x.DescricaoCargaQdc + " " + x.Uso).Trim()).Contains("CHUVEIR"))
                    .Sum(x => Math.Max(0, x.PotenciaVA));
            }

            // Each heating group gets its factor from its own appliance count, so 3 appliances in
            // the lower group take the table's value at index 3.
            double fdInf = FatorAquecimento(qI, false);
            double fdSup = FatorAquecimento(qS, true);
            double aquWatts = aquecimentoInferior * fdInf + aquecimentoSuperior * fdSup;
            double manter = aquWatts;
            double parciais = climatizacao;
            double outras = outrasEspeciais;
            double major = Math.Max(manter, Math.Max(parciais, outras));
            // The largest special group counts in full and the others at 70%: heating 4000, air
            // conditioning 3000 and other 1000 W give 4000 + 0.7 * 4000 = 6800 W.
            double parcial = major + 0.7 * (manter + parciais + outras - major);

            res.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0, x.PotenciaVA));
            res.PotenciaDemandadaVA = baseW + parcial;
            // The flag is set in fallback mode, or when some room circuit matched no category.
            res.TemCargaNaoClassificada = !modulosConclusivos || outrosLivres > 0;
            // The memo prints values in kVA with the current culture's decimal separator; the
            // heating line shows the effective factor, heating demand divided by heating
            // installed, and the other two lines show 1 whenever they carry load.
            res.MemoriaResumo = "Enel Rio - IT 263 v1 (02/03/2018)" + Environment.NewLine
                + (modulosConclusivos
                    ? "Módulos: quartos=" + nQuartos + ", salas=" + salas.Count + ", banheiros c/chuveiro=" + ban.Count + ", área serviço=" + area.Count + ", cozinha=" + (nQuartos <= 2 ? "tipo 1" : "tipo 2")
                      + ", outros=" + (lavabos.Count + outros.Count) + " | soma=" + somaKva.ToString("0.###", CultureInfo.CurrentCulture) + " kVA | divisor=" + divisor.ToString("0.00", CultureInfo.CurrentCulture)
                      + " | fator localização=1,00 | demanda base=" + (baseW / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kVA"
                    : "Módulos residenciais insuficientes nas descrições do QDC; iluminação/TUG/chuveiros mantidos a 100% (modo conservador).") + Environment.NewLine
                + Formatar("b", "Aquecimento especial", aquecimentoInferior + aquecimentoSuperior, (aquecimentoInferior + aquecimentoSuperior) > 0.0001 ? aquWatts / (aquecimentoInferior + aquecimentoSuperior) : 0, aquWatts) + Environment.NewLine
                + Formatar("c", "Refrigeração/ar-condicionado", climatizacao, climatizacao > 0 ? 1 : 0, parciais) + Environment.NewLine
                + Formatar("d", "Outras potências especiais", outrasEspeciais, outrasEspeciais > 0 ? 1 : 0, outras) + Environment.NewLine
                + "Composição: demanda base + 100% da maior parcela especial + 70% das demais.";
            return res;
        }

        /// <summary>
        /// Pools the terminal loads of several feeders into one set and applies the same
        /// classification and formulas as the single-feeder method; null items, and items not
        /// flagged as demand feeders, are skipped.
        /// </summary>
        public static BelravelDemandaEnergisaResultado CalcularResidencialConsolidado(Document doc, IEnumerable<CircuitoDimensionamentoItem> alimentadores, IList<ElectricalSystem> todosCircuitos)
        {
            var res = new BelravelDemandaEnergisaResultado();
            if (doc == null)
                return res;

            var cargas = new List<BelravelDemandaCargaTerminalItem>();
            // A null feeder list is treated as empty, which leads to the empty result below.
            foreach (var item in alimentadores ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
            {
                if (item == null || !item.EhAlimentadorDemanda)
                    continue;

                var alvo = item.CircuitoId != null
                    ? doc.GetElement(item.CircuitoId) as ElectricalSystem
                    : null;
                cargas.AddRange(BelravelDemandaEnergisaMsService.ObterCargasTerminaisJusante(alvo, todosCircuitos));
            }

            // Loads with no circuit are dropped, and a circuit reached through more than one
            // feeder is kept once (the first seen), so its power is not counted twice.
            cargas = cargas
                .Where(x => x != null && x.Circuito != null)
                .GroupBy(x => RevitCompatibility.ObterValorId(x.Circuito.Id))
                .Select(g => g.First())
                .ToList();

            if (cargas.Count == 0) return res;

            // From here on the steps match the single-feeder method, working on the pooled,
            // de-duplicated loads.
            var quartos = new HashSet<string>();
            var salas = new HashSet<string>();
            var ban = new HashSet<string>();
            var lavabos = new HashSet<string>();
            var area = new HashSet<string>();
            var coz = new HashSet<string>();
            var outros = new HashSet<string>();

            double outrosLivres = 0;
            double aquecimentoInferior = 0, aquecimentoSuperior = 0, climatizacao = 0, outrasEspeciais = 0;
            int qI = 0, qS = 0;

            foreach (var c in cargas)
            {
                string desc = Normalizar(c.DescricaoCargaQdc ?? "");
                string uso = Normalizar(c.Uso ?? "");
                string txt = desc + " " + uso;
                double pot = Math.Max(0, c.PotenciaVA);
                int qt = Math.Max(1, c.QuantidadeAparelhos);
                double indiv = pot / qt;
                bool iluminacaoOuTug = EhIluminacaoOuTug(txt);

                if (iluminacaoOuTug || txt.Contains("CHUVEIR"))
                {
                    string base2 = desc.Length > 0 ? desc : uso;
                    var chave = ChaveComodo(base2);
                    if (txt.Contains("QUARTO") || txt.Contains("DORMITOR"))
                    { quartos.Add(chave); continue; }
                    if ((txt.Contains("SUITE") || txt.Contains("SUÍTE")) && !txt.Contains("WC") && !txt.Contains("BANHEIR") && !txt.Contains("CHUVEIR"))
                    { quartos.Add(chave); continue; }
                    if (txt.Contains("SALA"))
                    { salas.Add(chave); continue; }
                    if (txt.Contains("BANHEIR") || txt.Contains(" WC") || txt.StartsWith("WC") || txt.Contains("LAVABO"))
                    {
                        // Whatever the order in which a room's circuits arrive, a room with a
                        // shower ends up only in the bathroom set, never also in the lavabo set.
                        if (txt.Contains("CHUVEIR") || txt.Contains("DUCHA")) { ban.Add(chave); lavabos.Remove(chave); } else if (!ban.Contains(chave)) lavabos.Add(chave);
                        continue;
                    }
                    if (txt.Contains("AREA DE SERVICO") || txt.Contains("LAVANDER"))
                    { area.Add(chave); continue; }
                    if (txt.Contains("COZINHA"))
                    { coz.Add(chave); continue; }
                    if (txt.Contains("GARAGEM") || txt.Contains("VARANDA") || txt.Contains("CIRCULAC") || txt.Contains("CORREDOR") || txt.Contains("LAZER") || txt.Contains("DEPOSITO"))
                    { outros.Add(chave); continue; }
                    outrosLivres += pot;
                    continue;
                }

                if (txt.Contains("SAUNA"))
                    outrasEspeciais += pot;
                else if (txt.Contains("HIDROMASS") || txt.Contains("FOGAO") || txt.Contains("FORNO") || txt.Contains("FRITADEIRA") || txt.Contains("AQUECEDOR"))
                {
                    if (indiv <= 3500.01) { aquecimentoInferior += pot; qI += qt; }
                    else { aquecimentoSuperior += pot; qS += qt; }
                }
                else if (txt.Contains("AR CONDICIONADO") || txt.Contains("AR-CONDICIONADO") || txt.Contains("CLIMATIZ"))
                    climatizacao += pot;
                else
                    outrasEspeciais += pot;
            }

            int nQuartos = quartos.Count;
            bool modulosConclusivos = nQuartos > 0 && coz.Count > 0;
            double somaKva = 0;
            if (modulosConclusivos)
            {
                somaKva += nQuartos * 1.5;
                somaKva += salas.Count * 1.6;
                somaKva += ban.Count * 2.3;
                somaKva += (lavabos.Count + outros.Count) * 0.35;
                somaKva += area.Count * 1.9;
                somaKva += (nQuartos <= 2 ? 1.5 : 2.1);
            }
            double divisor = nQuartos == 1 ? 1.4 : (nQuartos >= 2 ? 1.2 : 1.0);
            double baseW = modulosConclusivos
                ? somaKva / divisor * 1000.0
                : outrosLivres;
            if (!modulosConclusivos)
            {
                baseW = cargas
                    .Where(x => EhIluminacaoOuTug(Normalizar((x.DescricaoCargaQdc + " " + x.Uso).Trim())) || Normalizar((x.DescricaoCargaQdc + " " + x.Uso).Trim()).Contains("CHUVEIR"))
                    .Sum(x => Math.Max(0, x.PotenciaVA));
            }

            double fdInf = FatorAquecimento(qI, false);
            double fdSup = FatorAquecimento(qS, true);
            double aquWatts = aquecimentoInferior * fdInf + aquecimentoSuperior * fdSup;
            double manter = aquWatts;
            double parciais = climatizacao;
            double outras = outrasEspeciais;
            double major = Math.Max(manter, Math.Max(parciais, outras));
            double parcial = major + 0.7 * (manter + parciais + outras - major);

            res.PotenciaInstaladaVA = cargas.Sum(x => Math.Max(0, x.PotenciaVA));
            res.PotenciaDemandadaVA = baseW + parcial;
            res.TemCargaNaoClassificada = !modulosConclusivos || outrosLivres > 0;
            res.MemoriaResumo = "Enel Rio - IT 263 v1 (02/03/2018)" + Environment.NewLine
                + (modulosConclusivos
                    ? "Módulos: quartos=" + nQuartos + ", salas=" + salas.Count + ", banheiros c/chuveiro=" + ban.Count + ", área serviço=" + area.Count + ", cozinha=" + (nQuartos <= 2 ? "tipo 1" : "tipo 2")
                      + ", outros=" + (lavabos.Count + outros.Count) + " | soma=" + somaKva.ToString("0.###", CultureInfo.CurrentCulture) + " kVA | divisor=" + divisor.ToString("0.00", CultureInfo.CurrentCulture)
                      + " | fator localização=1,00 | demanda base=" + (baseW / 1000.0).ToString("0.###", CultureInfo.CurrentCulture) + " kVA"
                    : "Módulos residenciais insuficientes nas descrições do QDC; iluminação/TUG/chuveiros mantidos a 100% (modo conservador).") + Environment.NewLine
                + Formatar("b", "Aquecimento especial", aquecimentoInferior + aquecimentoSuperior, (aquecimentoInferior + aquecimentoSuperior) > 0.0001 ? aquWatts / (aquecimentoInferior + aquecimentoSuperior) : 0, aquWatts) + Environment.NewLine
                + Formatar("c", "Refrigeração/ar-condicionado", climatizacao, climatizacao > 0 ? 1 : 0, parciais) + Environment.NewLine
                + Formatar("d", "Outras potências especiais", outrasEspeciais, outrasEspeciais > 0 ? 1 : 0, outras) + Environment.NewLine
                + "Composição: demanda base + 100% da maior parcela especial + 70% das demais.";
            return res;
        }

        /// <summary>
        /// Returns the demand factor for n heating appliances: zero for none, a table entry for 1
        /// to 25, then a fixed value for the lower group or a value that steps down by count for
        /// the upper group.
        /// </summary>
        private static double FatorAquecimento(int n, bool acima)
        {
            if (n <= 0) return 0;
            // Index 0 is never read, because n <= 0 has already returned, so each entry lines up
            // directly with the appliance count.
            double[] inf = { 0,0.8,0.75,0.7,0.66,0.62,0.59,0.56,0.53,0.51,0.49,0.47,0.45,0.43,0.41,0.40,0.39,0.38,0.37,0.36,0.35,0.34,0.33,0.32,0.31,0.3 };
            double[] sup = { 0,0.8,0.65,0.55,0.50,0.45,0.43,0.40,0.36,0.35,0.34,0.32,0.32,0.32,0.32,0.32,0.28,0.28,0.28,0.28,0.28,0.26,0.26,0.26,0.26,0.26 };
            if (n <= 25) return acima ? sup[n] : inf[n];
            // Above 25 appliances the lower group stays at 0.30; for example, the upper group with
            // 35 appliances gets 0.22.
            if (!acima) return 0.30;
            if (n <= 30) return 0.24; if (n <= 40) return 0.22; if (n <= 50) return 0.20; if (n <= 60) return 0.18; return 0.16;
        }
        /// <summary>
        /// The text must already be normalized, because the match is on uppercase words without
        /// accents.
        /// </summary>
        private static bool EhIluminacaoOuTug(string t)
            => t.Contains("ILUMIN") || t.Contains("TUG") || t.Contains("TOMADA DE USO GERAL") || t.Contains("TOMADAS DE USO GERAL");
        /// <summary>
        /// Turns a room description into a key shared by all of that room's circuits; for example,
        /// "Iluminação Quarto 1" and "TUG Quarto 1" both become "QUARTO 1".
        /// </summary>
        private static string ChaveComodo(string s)
        {
            string t = Normalizar(s);
            // Longer words are removed before their prefixes ("ILUMINACAO" before "ILUM", "TUGS"
            // before "TUG") so no leftover fragment such as "INACAO" or "S" stays in the key.
            foreach (var r in new[]{ "ILUMINACAO", "ILUM", "TUGS", "TUG", "TUES", "TUE", "CHUVEIRO", "DUCHA", "RESIDENCIAL", "COMUNS", "GERAL", "CIRCUITO" })
                t = t.Replace(r, " ");
            // Spaces left by the removals are collapsed so keys that differ only in spacing
            // compare equal.
            return Regex.Replace(t, "\\s+", " ").Trim();
        }

        /// <summary>
        /// Formats one special-group line; an installed value at or below 0.0001 prints as "no
        /// load" with a dash for the factor, and other values are divided by 1000 to show kVA.
        /// </summary>
        private static string Formatar(string cod, string nome, double inst, double fd, double dem)
            => inst <= 0.0001
                ? (cod + " — " + nome + ": sem carga | FD=— | Demandada=0 kVA")
                : (cod + " — " + nome + ": instalada=" + (inst / 1000).ToString("0.###", CultureInfo.CurrentCulture)
                   + " kVA | FD=" + fd.ToString("0.000", CultureInfo.CurrentCulture)
                   + " | Demandada=" + (dem / 1000).ToString("0.###", CultureInfo.CurrentCulture) + " kVA");

        /// <summary>
        /// Uppercases text and strips accents so the keyword checks ignore case and diacritics; for
        /// example, "Área de serviço" becomes "AREA DE SERVICO". Null or whitespace-only input
        /// gives an empty string.
        /// </summary>
        private static string Normalizar(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
            // Decomposition to FormD splits each accented letter into a base letter plus a
            // non-spacing mark, and the loop drops those marks.
            string t = valor.Normalize(NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder();
            foreach (var c in t)
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }
    }
}
