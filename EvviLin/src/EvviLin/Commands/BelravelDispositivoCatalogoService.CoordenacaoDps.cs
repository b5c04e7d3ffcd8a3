/*
 * Ranks catalog manufacturers by how their models pair in selectivity and cascade tables, and
 * judges surge-protection device (DPS) coordination between each panel and the panel upstream of
 * it. A panel counts as an origin when its normalized name contains one of four keywords.
 * Otherwise its upstream panel comes from the longest demand feeder whose destination, load
 * description or name matches it. When no demand feeder exists at all, one upstream panel is
 * shared by every panel instead. The priority helpers return small integers where lower means a
 * closer match, and the public entry point writes a text verdict into each panel's
 * ResultadoCoordenacaoDps, changing the items it is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Keeps only manufacturers that have a 160 A model used as the upstream side of some pair
        /// and at least one model from 1 to 63 A used as the downstream side. It ranks them by the
        /// smallest downstream breaking capacity, then by more downstream items, then by more
        /// pairs, then by name. It returns an empty string when no manufacturer qualifies.
        /// </summary>
        private static string DeterminarFabricantePreferencialCompleto(
            IEnumerable<BelravelDispositivoCatalogoItem> catalogo,
            IEnumerable<BelravelTabelaSelectividadeItem> seletividade,
            IEnumerable<BelravelTabelaCascataItem> cascata)
        {
            // Items without a manufacturer or model are dropped here because the grouping and
            // matching below call Trim on both.
            var lista = (catalogo ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Fabricante) && !string.IsNullOrWhiteSpace(x.Modelo))
                .ToList();

            // Each tuple holds manufacturer, upstream model and downstream model. Selectivity and
            // cascade rows go into one list with duplicates kept, so a pair listed in both tables
            // counts twice in QuantidadePares.
            var pares = new List<Tuple<string, string, string>>();
            foreach (var item in seletividade ?? Enumerable.Empty<BelravelTabelaSelectividadeItem>())
            {
                if (item == null) continue;
                if (string.IsNullOrWhiteSpace(item.Fabricante) || string.IsNullOrWhiteSpace(item.ModeloMontante) || string.IsNullOrWhiteSpace(item.ModeloJusante)) continue;
                pares.Add(Tuple.Create(item.Fabricante.Trim(), item.ModeloMontante.Trim(), item.ModeloJusante.Trim()));
            }

            foreach (var item in cascata ?? Enumerable.Empty<BelravelTabelaCascataItem>())
            {
                if (item == null) continue;
                if (string.IsNullOrWhiteSpace(item.Fabricante) || string.IsNullOrWhiteSpace(item.ModeloMontante) || string.IsNullOrWhiteSpace(item.ModeloJusante)) continue;
                pares.Add(Tuple.Create(item.Fabricante.Trim(), item.ModeloMontante.Trim(), item.ModeloJusante.Trim()));
            }

            // Grouping ignores case on the trimmed manufacturer, and g.Key keeps the spelling of
            // the first item seen in the group.
            var ranking = (lista
                .GroupBy(x => x.Fabricante.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g =>
                {
                    var modelosFab = new HashSet<string>(g.Select(x => x.Modelo.Trim()), StringComparer.OrdinalIgnoreCase);
                    var paresFab = pares.Where(p => string.Equals(p.Item1, g.Key, StringComparison.OrdinalIgnoreCase)).ToList();
                    // The 160 A test allows ±0.001 A, so 160.0005 qualifies and 159.9 does not.
                    // The model must also appear as the upstream model of one of this
                    // manufacturer's pairs.
                    bool tem160 = g.Any(x => Math.Abs(x.CorrenteA - 160.0) <= 0.001 && paresFab.Any(p => string.Equals(p.Item2, x.Modelo.Trim(), StringComparison.OrdinalIgnoreCase)));
                    // Counts catalog items, not distinct models, so two catalog rows with the same
                    // 40 A model that appears downstream in a pair add 2.
                    int jusantesReais = g.Count(x => x.CorrenteA > 0 && x.CorrenteA <= 63 && paresFab.Any(p => string.Equals(p.Item3, x.Modelo.Trim(), StringComparison.OrdinalIgnoreCase)));
                    // When every qualifying downstream item has IcnKa of 0 or less, the minimum
                    // falls back to double.MaxValue. That manufacturer still passes the filter but
                    // sorts after any manufacturer that has a real value.
                    double menorIcnTerminal = g
                        .Where(x => x.CorrenteA > 0 && x.CorrenteA <= 63 && x.IcnKa > 0 && paresFab.Any(p => string.Equals(p.Item3, x.Modelo.Trim(), StringComparison.OrdinalIgnoreCase)))
                        .Select(x => x.IcnKa)
                        .DefaultIfEmpty(double.MaxValue)
                        .Min();
                    return new
                    {
                        Fabricante = g.Key,
                        TemMontante160 = tem160,
                        JusantesReais = jusantesReais,
                        MenorIcnTerminal = menorIcnTerminal,
                        QuantidadePares = paresFab.Count
                    };
                }))
                .Where(x => x.TemMontante160 && x.JusantesReais > 0)
                .OrderBy(x => x.MenorIcnTerminal)
                .ThenByDescending(x => x.JusantesReais)
                .ThenByDescending(x => x.QuantidadePares)
                .ThenBy(x => x.Fabricante, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();

            // The empty string is the "no preferred manufacturer" result.
            return ranking != null ? ranking.Fabricante : string.Empty;
        }


        /// <summary>
        /// Matching is by substring on the normalized name, so a name that holds a keyword inside a
        /// longer word also counts as an origin.
        /// </summary>
        private static bool EhPainelOrigemDps(BelravelDpsPainelItem painel)
        {
            if (painel == null) return false;
            var painelNome = NormalizarCatalogo(painel.Painel);
            return painelNome.Contains("MED") || painelNome.Contains("QGBT") || painelNome.Contains("GERAL") || painelNome.Contains("ENTRADA");
        }

        /// <summary>
        /// Builds a key that compares two DPS families while ignoring their type markers. It uses
        /// the group when that normalizes to something non-empty, and otherwise manufacturer plus
        /// line joined with no separator.
        /// </summary>
        private static string ChaveFamiliaCoordenacaoDps(string grupo, string fabricante, string linha)
        {
            string baseChave = NormalizarCatalogo(grupo);
            if (baseChave.Length == 0)
                baseChave = NormalizarCatalogo((fabricante ?? string.Empty) + (linha ?? string.Empty));
            // Longer markers come first. "TIPO1MAIS2" must go before "TIPO1", which would
            // otherwise leave "MAIS2" behind, and "T1T2" before "T1" and "T2". Replace removes
            // every occurrence, even inside other words.
            string[] ruidos = new[] { "TIPO1MAIS2", "TIPO12", "T1T2", "T12", "TIPO2", "T2", "TIPO1", "T1" };
            foreach (var ruido in ruidos)
                baseChave = baseChave.Replace(ruido, string.Empty);
            return baseChave;
        }

        /// <summary>
        /// Returns 0 when the candidate's type fits the required type and 1 when it does not.
        /// Returns int.MaxValue for null input and 0 when no type is required.
        /// </summary>
        private static int PrioridadeTipoExatoDps(BelravelDispositivoCatalogoItem candidato, BelravelDpsPainelItem painel)
        {
            if (candidato == null || painel == null) return int.MaxValue;
            string tipoCandidato = NormalizarCatalogo(candidato.TipoClasse);
            string tipoRequerido = NormalizarCatalogo(painel.TipoDpsRequerido);
            if (string.IsNullOrWhiteSpace(tipoRequerido))
                return 0;
            // "TIPO12" is tested first because it also contains "TIPO1". For the same reason, a
            // candidate of "TIPO12" is excluded from the single-type branches: a required "TIPO1"
            // with candidate "TIPO12" gives 1.
            if (tipoRequerido.Contains("TIPO12"))
                return tipoCandidato.Contains("TIPO12") ? 0 : 1;
            if (tipoRequerido.Contains("TIPO2"))
                return tipoCandidato.Contains("TIPO2") && !tipoCandidato.Contains("TIPO12") ? 0 : 1;
            if (tipoRequerido.Contains("TIPO1"))
                return tipoCandidato.Contains("TIPO1") && !tipoCandidato.Contains("TIPO12") ? 0 : 1;
            return string.Equals(tipoCandidato, tipoRequerido, StringComparison.OrdinalIgnoreCase) ? 0 : 1;
        }

        /// <summary>
        /// Returns 0 for the same coordination group, 1 for the same line or stage family, 2 for
        /// the same manufacturer only, 3 for no match, and int.MaxValue for a null candidate. Line
        /// and family matches require the same manufacturer; a group match does not.
        /// </summary>
        private static int PrioridadeCoordenacaoDps(BelravelDispositivoCatalogoItem candidato, BelravelDpsPainelItem painel, BelravelDpsPainelItem painelMontante)
        {
            if (candidato == null) return int.MaxValue;
            // With no distinct upstream panel there is nothing to coordinate with. A Type 1+2
            // requirement then favours one fixed manufacturer string, and every other case scores
            // 1.
            if (painelMontante == null || object.ReferenceEquals(painel, painelMontante))
                return NormalizarCatalogo(painel != null ? painel.TipoDpsRequerido : string.Empty).Contains("TIPO12") &&
                       string.Equals((candidato.Fabricante ?? string.Empty).Trim(), "Clamper", StringComparison.OrdinalIgnoreCase)
                    ? 0
                    : 1;

            string fabricanteNecessario = (painelMontante.FabricanteDpsCatalogo ?? string.Empty).Trim();
            string linhaNecessaria = (painelMontante.LinhaDpsCatalogo ?? string.Empty).Trim();
            string grupoNecessario = (painelMontante.GrupoCoordenacaoDpsCatalogo ?? string.Empty).Trim();

            bool mesmoFabricante = fabricanteNecessario.Length > 0 &&
                string.Equals(fabricanteNecessario, (candidato.Fabricante ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            bool mesmaLinha = mesmoFabricante &&
                linhaNecessaria.Length > 0 &&
                string.Equals(linhaNecessaria, (candidato.Linha ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            bool mesmoGrupo = grupoNecessario.Length > 0 &&
                string.Equals(grupoNecessario, (candidato.GrupoCoordenacao ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);
            // Because the type markers are stripped, an upstream group and a candidate group that
            // differ only by stage marker produce the same key and score 1. An empty key never
            // counts as a match here.
            bool mesmaFamiliaEstagio = mesmoFabricante &&
                ChaveFamiliaCoordenacaoDps(grupoNecessario, fabricanteNecessario, linhaNecessaria).Length > 0 &&
                string.Equals(ChaveFamiliaCoordenacaoDps(grupoNecessario, fabricanteNecessario, linhaNecessaria),
                              ChaveFamiliaCoordenacaoDps(candidato.GrupoCoordenacao, candidato.Fabricante, candidato.Linha),
                              StringComparison.OrdinalIgnoreCase);

            if (mesmoGrupo) return 0;
            if (mesmaLinha || mesmaFamiliaEstagio) return 1;
            if (mesmoFabricante) return 2;
            return 3;
        }

        /// <summary>
        /// Returns the one-way route length of the longest matching demand feeder. Returns 0 when
        /// the panel is null, no feeder matches, or the route is negative.
        /// </summary>
        private static double ObterDistanciaAlimentadorPainel(BelravelDpsPainelItem painel, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            if (painel == null) return 0.0;
            string nome = NormalizarCatalogo(painel.Painel);
            var alimentador = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null)
                .Where(x => x.EhAlimentadorDemanda)
                .Where(x => NormalizarCatalogo(x.PainelDestino) == nome ||
                            NormalizarCatalogo(x.DescricaoCargaQdc) == nome ||
                            NormalizarCatalogo(x.Nome) == nome)
                .OrderByDescending(x => x.RotaUmSentidoM > 0.0 ? x.RotaUmSentidoM : 0.0)
                .FirstOrDefault();
            if (alimentador == null) return 0.0;
            return Math.Max(0.0, alimentador.RotaUmSentidoM);
        }

        /// <summary>
        /// True only when the normalized manufacturer and line of the panel's chosen catalog DPS
        /// both contain fixed keywords.
        /// </summary>
        private static bool EhClamperFront(BelravelDpsPainelItem painel)
        {
            if (painel == null) return false;
            return NormalizarCatalogo(painel.FabricanteDpsCatalogo).Contains("CLAMPER") &&
                   NormalizarCatalogo(painel.LinhaDpsCatalogo).Contains("FRONT");
        }

        /// <summary>
        /// Only the codes "T1T2" and "T2" can return true; any other code gives false. For "T2",
        /// combined markers are excluded so that a Type 1+2 text is not read as Type 2. "CLASSEIII"
        /// is excluded too because it contains "CLASSEII".
        /// </summary>
        private static bool TipoDpsEh(string texto, string codigo)
        {
            string tipo = NormalizarCatalogo(texto);
            if (codigo == "T1T2")
                return tipo.Contains("TIPO12") || tipo.Contains("T1T2") || tipo.Contains("CLASSEIII");
            return codigo == "T2" && (tipo.Contains("TIPO2") || tipo.Contains("CLASSEII")) &&
                   !tipo.Contains("TIPO12") && !tipo.Contains("T1T2") && !tipo.Contains("CLASSEIII");
        }

        /// <summary>
        /// Goes up only one step. The source panel of the longest matching feeder must itself have
        /// UsarDps set, or the result is null and no higher panel is tried. Origin panels are
        /// returned as their own upstream.
        /// </summary>
        private static BelravelDpsPainelItem ObterDpsMontanteDoRamo(BelravelDpsPainelItem painel, IEnumerable<BelravelDpsPainelItem> paineis, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            if (painel == null) return null;
            // The list is built before the origin shortcut, though it is only read at the final
            // lookup.
            var listaPaineis = (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null).ToList();
            if (EhPainelOrigemDps(painel)) return painel;
            string painelAtual = NormalizarCatalogo(painel.Painel);
            var alimentador = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && x.EhAlimentadorDemanda)
                .Where(x => NormalizarCatalogo(x.PainelDestino) == painelAtual ||
                            NormalizarCatalogo(x.DescricaoCargaQdc) == painelAtual ||
                            NormalizarCatalogo(x.Nome) == painelAtual)
                .OrderByDescending(x => x.RotaUmSentidoM > 0.0 ? x.RotaUmSentidoM : 0.0)
                .FirstOrDefault();
            if (alimentador == null) return null;
            string origem = NormalizarCatalogo(alimentador.Painel);
            return listaPaineis.FirstOrDefault(x => x.UsarDps && NormalizarCatalogo(x.Painel) == origem);
        }

        /// <summary>
        /// Without dimensioning data, every panel is compared with the single shared upstream
        /// panel.
        /// </summary>
        public static void AtualizarResultadosCoordenacaoDps(IEnumerable<BelravelDpsPainelItem> paineis)
        {
            AtualizarResultadosCoordenacaoDps(paineis, null);
        }

        public static void AtualizarResultadosCoordenacaoDps(IEnumerable<BelravelDpsPainelItem> paineis, IEnumerable<CircuitoDimensionamentoItem> dimensionamento)
        {
            var lista = (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null).ToList();
            // The shared upstream panel is the first DPS-enabled origin panel, or else the first
            // DPS-enabled panel in list order.
            var montante = lista.FirstOrDefault(x => x.UsarDps && EhPainelOrigemDps(x))
                        ?? lista.FirstOrDefault(x => x.UsarDps);
            // If any demand feeder exists anywhere, every panel uses the per-branch lookup. A
            // panel with no matching feeder then gets null, and the shared panel is never used for
            // it.
            bool existeAlimentadorPorGrafo = (dimensionamento ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Any(x => x != null && x.EhAlimentadorDemanda);

            foreach (var painel in lista)
            {
                if (!painel.UsarDps)
                {
                    painel.ResultadoCoordenacaoDps = "Não aplicável";
                    continue;
                }

                var montantePainel = existeAlimentadorPorGrafo
                    ? ObterDpsMontanteDoRamo(painel, lista, dimensionamento)
                    : montante;

                // The origin check runs before the null check, so an origin panel never gets the
                // "not configured" verdict even when its lookup found nothing.
                if (EhPainelOrigemDps(painel))
                {
                    painel.ResultadoCoordenacaoDps = "DPS montante/origem do próprio alimentador";
                    continue;
                }

                if (montantePainel == null)
                {
                    painel.ResultadoCoordenacaoDps = "Não comprovada — DPS montante do alimentador não configurado";
                    continue;
                }

                // Reached when the shared fallback picked this same non-origin panel, for example
                // when no origin panel has DPS enabled.
                if (object.ReferenceEquals(painel, montantePainel))
                {
                    painel.ResultadoCoordenacaoDps = "DPS montante/origem";
                    continue;
                }

                if (string.IsNullOrWhiteSpace(montantePainel.ModeloDpsCatalogo) ||
                    string.IsNullOrWhiteSpace(painel.ModeloDpsCatalogo))
                {
                    painel.ResultadoCoordenacaoDps = "Não comprovada — modelo de catálogo ausente";
                    continue;
                }

                bool mesmoFabricante = string.Equals((montantePainel.FabricanteDpsCatalogo ?? string.Empty).Trim(),
                                                     (painel.FabricanteDpsCatalogo ?? string.Empty).Trim(),
                                                     StringComparison.OrdinalIgnoreCase);
                bool mesmaLinha = mesmoFabricante &&
                                  string.Equals((montantePainel.LinhaDpsCatalogo ?? string.Empty).Trim(),
                                                (painel.LinhaDpsCatalogo ?? string.Empty).Trim(),
                                                StringComparison.OrdinalIgnoreCase);
                // Unlike the line and family checks, a group match does not require the same
                // manufacturer. An empty upstream group never matches.
                bool mesmoGrupo = !string.IsNullOrWhiteSpace(montantePainel.GrupoCoordenacaoDpsCatalogo) &&
                                  string.Equals(montantePainel.GrupoCoordenacaoDpsCatalogo.Trim(),
                                                (painel.GrupoCoordenacaoDpsCatalogo ?? string.Empty).Trim(),
                                                StringComparison.OrdinalIgnoreCase);
                // Unlike PrioridadeCoordenacaoDps, this check does not require a non-empty key.
                // Two panels with the same manufacturer whose keys are both empty count as the
                // same family.
                bool mesmaFamiliaEstagio = mesmoFabricante &&
                    string.Equals(ChaveFamiliaCoordenacaoDps(montantePainel.GrupoCoordenacaoDpsCatalogo, montantePainel.FabricanteDpsCatalogo, montantePainel.LinhaDpsCatalogo),
                                  ChaveFamiliaCoordenacaoDps(painel.GrupoCoordenacaoDpsCatalogo, painel.FabricanteDpsCatalogo, painel.LinhaDpsCatalogo),
                                  StringComparison.OrdinalIgnoreCase);
                // The two-stage case needs both panels to use the fixed manufacturer and line,
                // with Type 1+2 required upstream and Type 2 downstream. It is tested before the
                // group and manufacturer cases, so it takes precedence over them.
                bool clamperFrontEmDuasPortas = EhClamperFront(montantePainel) &&
                                                EhClamperFront(painel) &&
                                                TipoDpsEh(montantePainel.TipoDpsRequerido, "T1T2") &&
                                                TipoDpsEh(painel.TipoDpsRequerido, "T2");
                // Null panel names are replaced by placeholders so the label is always complete.
                string nomePares = (montantePainel.Painel ?? "Montante") + " → " + (painel.Painel ?? "Jusante");
                // The distance picks the verdict: 12 m goes to the first branch, 10 m or 4 m to
                // the second, and 0 or a negative value to the third, which asks for the distance.
                // "0.##" with the current culture prints 12.345 as 12.35, using that culture's
                // decimal separator.
                if (clamperFrontEmDuasPortas && painel.DistanciaEquipamentoM > 10.0)
                    painel.ResultadoCoordenacaoDps = nomePares + ": atendida pelo critério de aplicação oficial CLAMPER Front — Tipo 1+2 na origem e Tipo 2 no quadro secundário a " + painel.DistanciaEquipamentoM.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " m (> 10 m)";
                else if (clamperFrontEmDuasPortas && painel.DistanciaEquipamentoM > 0.0)
                    painel.ResultadoCoordenacaoDps = nomePares + ": aplicação CLAMPER Front compatível — distância de " + painel.DistanciaEquipamentoM.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " m; DPS Tipo 2 adicional não é exigido pelo critério de distância > 10 m";
                else if (clamperFrontEmDuasPortas)
                    painel.ResultadoCoordenacaoDps = nomePares + ": aplicação CLAMPER Front compatível por estágios — informar a distância entre os quadros para concluir o critério de 10 m";
                else if (mesmoGrupo) painel.ResultadoCoordenacaoDps = nomePares + ": mesmo fabricante/grupo — coordenação ainda não comprovada por tabela";
                else if (mesmaLinha || mesmaFamiliaEstagio) painel.ResultadoCoordenacaoDps = nomePares + ": priorizado mesmo fabricante/linha — confirmar coordenação na tabela do fabricante";
                else if (mesmoFabricante) painel.ResultadoCoordenacaoDps = nomePares + ": mesmo fabricante — coordenação específica ainda não comprovada";
                else painel.ResultadoCoordenacaoDps = nomePares + ": não comprovada — fabricantes/grupos diferentes";
            }
        }
    }
}
