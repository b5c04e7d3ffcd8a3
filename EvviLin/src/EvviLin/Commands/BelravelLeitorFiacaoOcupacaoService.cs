/*
 * Reads the cable conductors routed through one Revit element from a tab-separated text stored in
 * extensible storage, and turns them into occupancy items. Parsing tries one layout at a time:
 * REG3 lines first, TRAYREG lines only when no REG3 line has content, and REG lines only when
 * nothing was produced yet. Unless some item is preliminary or lacks a section, the items are
 * merged into multicore cables where the circuit's catalogue entry says so, then consolidated. An
 * empty result or any exception switches to reading conductors from the element's own parameters,
 * whose names carry section and conductor type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    /// <summary>
    /// Stateless helper; every member is static and works only on its arguments and the constants
    /// below.
    /// </summary>
    internal static class BelravelLeitorFiacaoOcupacaoService
    {
        /// <summary>
        /// Identifies the storage schema; when no schema with this identifier is loaded,
        /// LerCondutores returns an empty list without trying the visible parameters.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("1E0FA5C5-2B5E-4E02-9E14-1A83F6134B20");
        /// <summary>
        /// Name of the string field holding the newline-separated, tab-delimited records.
        /// </summary>
        private const string FieldName = "Dados";
        /// <summary>
        /// Prefix of the marker line; stored data without a line starting with this prefix and a
        /// tab is ignored entirely.
        /// </summary>
        private const string Meta = "SCEMETA";

        /// <summary>
        /// Returns a non-null list in every path. catalogoPorCircuito is keyed by panel-qualified
        /// or base circuit keys and supplies cable diameters; catalogoFallbackVisivel is used only
        /// for the parameter-name fallback.
        /// </summary>
        public static List<BelravelCondutorOcupacaoItem> LerCondutores(Element eletroduto, IDictionary<string, BelravelCaboCatalogoItem> catalogoPorCircuito, BelravelCaboCatalogoItem catalogoFallbackVisivel)
        {
            var lista = new List<BelravelCondutorOcupacaoItem>();
            // A null element gives an empty list directly, with no fallback.
            if (eletroduto == null) return lista;

            try
            {
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return lista;

                var field = schema.GetField(FieldName);
                if (field == null) return lista;

                var entity = eletroduto.GetEntity(schema);
                // An element that never had data written for this schema yields an invalid entity
                // and an empty result.
                if (!entity.IsValid()) return lista;

                var dados = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(dados)) return lista;

                // Splitting on both CR and LF with empty entries removed handles CRLF text without
                // producing blank records.
                var linhas = dados.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                // Prefixes include the tab, so "REG\t" never matches a REG3 or TRAYREG line;
                // matching ignores case.
                var reg = linhas.Where(x => x.StartsWith("REG\t", StringComparison.OrdinalIgnoreCase)).ToList();
                var reg3 = linhas.Where(x => x.StartsWith("REG3\t", StringComparison.OrdinalIgnoreCase)).ToList();
                var tray = linhas.Where(x => x.StartsWith("TRAYREG\t", StringComparison.OrdinalIgnoreCase)).ToList();
                var temMeta = linhas.Any(x => x.StartsWith(Meta + "\t", StringComparison.OrdinalIgnoreCase));

                // This and the earlier early returns hand back an empty list, not the
                // visible-parameter fallback used further down.
                if (!temMeta) return lista;

                // REG3 layout after the tag: circuit, conductor, section, quantity, panel key,
                // panel circuit, dimensional source; lines with fewer than eight fields are
                // skipped.
                if (reg3.Any(x => !string.IsNullOrWhiteSpace(x)))
                {
                    foreach (var linha in reg3)
                    {
                        if (string.IsNullOrWhiteSpace(linha)) continue;

                        var s = linha.Split('\t');
                        if (s.Length < 8) continue;

                        var circuito = NormalizarCircuito(s[1]);
                        var condutor = (s[2] ?? string.Empty).Trim();
                        var secao = LerNumero(s[3]);
                        // A quantity that fails to parse stays 0 and the line is rejected below.
                        _ = int.TryParse(s[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantidade);
                        var chavePainel = (s[5] ?? string.Empty).Trim();
                        var circuitoPainel = (s[6] ?? string.Empty).Trim();
                        var fonteDimensional = (s[7] ?? string.Empty).Trim();
                        // Unlike REG lines, a zero or unreadable section is accepted here and
                        // marks the item as preliminary.
                        if (string.IsNullOrWhiteSpace(circuito) || string.IsNullOrWhiteSpace(condutor) || quantidade <= 0) continue;

                        // Panel key "QD1" with circuit "2a; 4" normalizes to "2a,4", base "2,4",
                        // and key "QD1::2,4".
                        var circuitoBase = NormalizarCircuitoBase(circuito);
                        var chaveFca = string.IsNullOrWhiteSpace(chavePainel)
                            ? circuitoBase
                            : chavePainel + "::" + circuitoBase;

                        // Diameter is looked up only for a positive section, trying the
                        // panel-qualified key before the base circuit.
                        lista.Add(new BelravelCondutorOcupacaoItem
                        {
                            Circuito = string.IsNullOrWhiteSpace(circuitoPainel) ? circuito : circuitoPainel + " / " + circuito,
                            ChaveFca = chaveFca,
                            Condutor = condutor,
                            SecaoMm2 = secao,
                            Quantidade = quantidade,
                            DiametroExternoMm = secao > 0 ? ObterDiametroPorCircuito(catalogoPorCircuito, chaveFca, circuitoBase, secao) : 0,
                            PreliminarSemSecao = string.Equals(fonteDimensional, "PRELIMINAR", StringComparison.OrdinalIgnoreCase) || secao <= 0
                        });
                    }
                }

                // TRAYREG records describe tray routes; they are read only when no REG3 line has
                // content, so the two layouts are never mixed.
                if (tray.Any(x => !string.IsNullOrWhiteSpace(x)) && !reg3.Any(x => !string.IsNullOrWhiteSpace(x)))
                {
                    foreach (var linha in tray)
                    {
                        if (string.IsNullOrWhiteSpace(linha)) continue;
                        if (!linha.StartsWith("TRAYREG\t", StringComparison.OrdinalIgnoreCase)) continue;

                        var s = linha.Split('\t');
                        // Fields used: 2 circuit, 3 panel key, 4 panel circuit, 6 section, 8 live
                        // conductor count, 9 neutral flag, 10 earth flag, 11 cores, 15 dimensional
                        // source; at least sixteen fields are required.
                        if (s.Length < 16) continue;

                        var circuito = NormalizarCircuito(s[2]);
                        var chavePainel = (s[3] ?? string.Empty).Trim();
                        var circuitoPainel = (s[4] ?? string.Empty).Trim();
                        var secao = LerNumero(s[6]);
                        _ = int.TryParse(s[8], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantidadeCorrente);
                        // A missing or zero live count is treated as one conductor; cores are
                        // clamped the same way.
                        quantidadeCorrente = Math.Max(1, quantidadeCorrente);
                        var temNeutro = string.Equals((s[9] ?? string.Empty).Trim(), "1", StringComparison.OrdinalIgnoreCase);
                        var temTerra = string.Equals((s[10] ?? string.Empty).Trim(), "1", StringComparison.OrdinalIgnoreCase);
                        _ = int.TryParse(s[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out var veias);
                        veias = Math.Max(1, veias);
                        var fonteDimensional = (s[15] ?? string.Empty).Trim();
                        if (string.IsNullOrWhiteSpace(circuito)) continue;

                        var circuitoBase = NormalizarCircuitoBase(circuito);
                        var chaveFca = string.IsNullOrWhiteSpace(chavePainel) ? circuitoBase : chavePainel + "::" + circuitoBase;
                        // Three live conductors of one core with neutral and earth flags set give
                        // 3 × 1 + 1 + 1 = 5 conductors.
                        var quantidadeCondutor = (quantidadeCorrente * veias) +
                                                 (temNeutro ? 1 : 0) +
                                                 (temTerra ? 1 : 0);

                        // Tray items carry no diameter and share one fixed conductor label, so
                        // consolidation merges them per circuit and section.
                        lista.Add(new BelravelCondutorOcupacaoItem
                        {
                            Circuito = string.IsNullOrWhiteSpace(circuitoPainel) ? circuito : circuitoPainel + " / " + circuito,
                            ChaveFca = chaveFca,
                            Condutor = "Rota de eletrocalha",
                            SecaoMm2 = secao,
                            Quantidade = Math.Max(1, quantidadeCondutor),
                            DiametroExternoMm = 0,
                            PreliminarSemSecao = string.Equals(fonteDimensional, "PRELIMINAR", StringComparison.OrdinalIgnoreCase) || secao <= 0
                        });
                    }
                }

                // REG lines are the last layout tried and are stricter: section and quantity must
                // both be positive, and no FCA key or preliminary flag is set.
                if (reg.Count > 0 && lista.Count == 0)
                {
                    foreach (var linha in reg)
                    {
                        if (string.IsNullOrWhiteSpace(linha)) continue;

                        var s = linha.Split('\t');
                        if (s.Length < 5) continue;

                        var circuito = NormalizarCircuito(s[1]);
                        var condutor = (s[2] ?? string.Empty).Trim();
                        var secao = LerNumero(s[3]);
                        _ = int.TryParse(s[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out var quantidade);

                        if (string.IsNullOrWhiteSpace(circuito)) continue;
                        if (string.IsNullOrWhiteSpace(condutor)) continue;
                        if (secao <= 0) continue;
                        if (quantidade <= 0) continue;

                        lista.Add(new BelravelCondutorOcupacaoItem
                        {
                            Circuito = circuito,
                            Condutor = condutor,
                            SecaoMm2 = secao,
                            Quantidade = quantidade,
                            DiametroExternoMm = ObterDiametroPorCircuito(catalogoPorCircuito, circuito, secao)
                        });
                    }
                }

                // When any item is preliminary or has no section, the list is returned exactly as
                // parsed; consolidation would otherwise drop the zero-section items.
                if (!(lista.Count > 0 && lista.Any(x => x.PreliminarSemSecao || x.SecaoMm2 <= 0)))
                {
                    lista = ConverterCircuitosMultipolares(lista, catalogoPorCircuito);
                    lista = Consolidar(lista);
                }

                // Also reached when every parsed line was rejected or consolidation removed all
                // items.
                if (lista.Count == 0)
                {
                    lista = LerCondutoresDosParametrosVisiveis(eletroduto, catalogoFallbackVisivel);
                }

                return lista;
            }
            catch
            {
                // Any exception during storage reading or parsing falls back to the visible
                // parameters, discarding items parsed so far.
                return LerCondutoresDosParametrosVisiveis(eletroduto, catalogoFallbackVisivel);
            }
        }

        /// <summary>
        /// Groups items by FCA key, or by base circuit when the key is empty, ignoring case. Groups
        /// whose catalogue entry is missing or not multicore pass through unchanged; the others are
        /// replaced, per section, by multicore cable items.
        /// </summary>
        private static List<BelravelCondutorOcupacaoItem> ConverterCircuitosMultipolares(List<BelravelCondutorOcupacaoItem> itens, IDictionary<string, BelravelCaboCatalogoItem> catalogoPorCircuito)
        {
            var convertidos = new List<BelravelCondutorOcupacaoItem>();
            foreach (var grupo in (itens ?? new List<BelravelCondutorOcupacaoItem>()).GroupBy(x => string.IsNullOrWhiteSpace(x.ChaveFca) ? NormalizarCircuitoBase(x.Circuito) : x.ChaveFca, StringComparer.OrdinalIgnoreCase))
            {
                var itensGrupo = grupo.ToList();
                var exemplo = itensGrupo.FirstOrDefault();
                BelravelCaboCatalogoItem catalogo = null;
                if (catalogoPorCircuito != null)
                {
                    // The lookup uses the dictionary's own comparer; a miss retries with the base
                    // circuit of the group's first item.
                    catalogoPorCircuito.TryGetValue(grupo.Key, out catalogo);
                    if (catalogo == null && exemplo != null)
                    {
                        var circuitoBase = NormalizarCircuitoBase(exemplo.Circuito);
                        if (!string.IsNullOrWhiteSpace(circuitoBase))
                        {
                            catalogoPorCircuito.TryGetValue(circuitoBase, out catalogo);
                        }
                    }
                }

                if (catalogo == null || !catalogo.Multipolar)
                {
                    convertidos.AddRange(itensGrupo);
                    continue;
                }

                foreach (var grupoSecao in itensGrupo.GroupBy(x => x.SecaoMm2))
                {
                    // Negative quantities count as zero; a single conductor of a section is left
                    // as it is.
                    var quantidadeTotal = grupoSecao.Sum(x => Math.Max(0, x.Quantidade));
                    if (quantidadeTotal < 2)
                    {
                        convertidos.AddRange(grupoSecao);
                        continue;
                    }

                    // Ceiling division by five: 12 conductors give (12 + 4) / 5 = 3 cables, and
                    // (12 + 2) / 3 = 4 cores each.
                    var quantidadeCabos = (quantidadeTotal + 4) / 5;
                    // Conductors are split evenly over as many cables of at most 5 cores as
                    // needed, with the core count clamped to 2..5; for example 7 conductors
                    // of 4 mm² become two 4-core cables.
                    var veias = Math.Max(2, Math.Min(5, (quantidadeTotal + quantidadeCabos - 1) / quantidadeCabos));
                    var exemploSecao = grupoSecao.FirstOrDefault() ?? exemplo;
                    // The new item replaces all conductors of that section, so its Quantidade is a
                    // cable count and the individual conductor names are dropped.
                    convertidos.Add(new BelravelCondutorOcupacaoItem
                    {
                        Circuito = exemploSecao != null ? exemploSecao.Circuito : grupo.Key,
                        ChaveFca = exemploSecao != null ? exemploSecao.ChaveFca : grupo.Key,
                        Condutor = "Cabo multipolar",
                        SecaoMm2 = grupoSecao.Key,
                        Quantidade = quantidadeCabos,
                        Multipolar = true,
                        NumeroVeias = veias,
                        FormacaoTexto = CriarChaveFormacaoLocal(veias, grupoSecao.Key),
                        DiametroExternoMm = BelravelCatalogoOcupacaoService.ObterDiametroExternoMultipolarMm(catalogo, veias, grupoSecao.Key)
                    });
                }
            }

            return convertidos;
        }

        /// <summary>
        /// Four cores of 2.5 mm² give "4x2.5", and of 10 mm² give "4x10", since trailing decimal
        /// zeros are omitted.
        /// </summary>
        private static string CriarChaveFormacaoLocal(int veias, double secao)
        {
            return veias.ToString(CultureInfo.InvariantCulture) + "x" + secao.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Used for REG lines, which have no panel key, so only the base circuit is looked up.
        /// </summary>
        private static double ObterDiametroPorCircuito(IDictionary<string, BelravelCaboCatalogoItem> catalogoPorCircuito, string circuito, double secaoMm2)
        {
            return ObterDiametroPorCircuito(catalogoPorCircuito, string.Empty, circuito, secaoMm2);
        }

        /// <summary>
        /// Tries the panel-qualified key first, then the base circuit; the resulting entry,
        /// possibly null, is passed to the catalogue service, and any exception yields a diameter
        /// of 0.
        /// </summary>
        private static double ObterDiametroPorCircuito(IDictionary<string, BelravelCaboCatalogoItem> catalogoPorCircuito, string chavePainelCircuito, string circuito, double secaoMm2)
        {
            try
            {
                var circuitoBase = NormalizarCircuitoBase(circuito);
                BelravelCaboCatalogoItem catalogo = null;
                if (catalogoPorCircuito != null)
                {
                    if (!string.IsNullOrWhiteSpace(chavePainelCircuito))
                    {
                        catalogoPorCircuito.TryGetValue(chavePainelCircuito, out catalogo);
                    }

                    if (catalogo == null && !string.IsNullOrWhiteSpace(circuitoBase))
                    {
                        catalogoPorCircuito.TryGetValue(circuitoBase, out catalogo);
                    }
                }

                return BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(catalogo, secaoMm2);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Fallback reader: every parameter whose name encodes a section and conductor type
        /// contributes its value as a quantity. All items share one circuit label and the single
        /// fallback catalogue, and a failure on one parameter only skips that parameter.
        /// </summary>
        private static List<BelravelCondutorOcupacaoItem> LerCondutoresDosParametrosVisiveis(Element eletroduto, BelravelCaboCatalogoItem catalogo)
        {
            var lista = new List<BelravelCondutorOcupacaoItem>();
            if (eletroduto == null) return lista;

            try
            {
                foreach (Parameter p in eletroduto.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null || !p.HasValue) continue;

                        // A parameter named "2,5 mm² - Neutro" with value 3 gives three Neutro
                        // conductors of 2.5 mm².
                        if (!TentarLerNomeParametroCondutor(p.Definition.Name, out var secao, out var condutor)) continue;

                        var quantidade = LerQuantidadeParametro(p);
                        if (quantidade <= 0) continue;

                        lista.Add(new BelravelCondutorOcupacaoItem
                        {
                            Circuito = "Dados visíveis",
                            Condutor = condutor,
                            SecaoMm2 = secao,
                            Quantidade = quantidade,
                            DiametroExternoMm = BelravelCatalogoOcupacaoService.ObterDiametroExternoMm(catalogo, secao)
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return Consolidar(lista);
        }

        /// <summary>
        /// The name must be a number with dot or comma decimals, an optional mm unit written as mm,
        /// mm², mm2 or mm^2, a separator of underscores, hyphens, dashes or spaces, and a conductor
        /// word; "10_L1" gives 10 and "Fase A". Returns true only for a positive section and
        /// non-empty conductor.
        /// </summary>
        private static bool TentarLerNomeParametroCondutor(string nomeParametro, out double secaoMm2, out string condutor)
        {
            secaoMm2 = 0;
            condutor = string.Empty;
            try
            {
                var nome = (nomeParametro ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(nome)) return false;

                var match = Regex.Match(nome, @"^\s*(?<secao>\d+(?:[\.,]\d+)?)\s*(?:mm\s*(?:²|2|\^2)?)?\s*[_\-–— ]+\s*(?<condutor>fase\s*[abc]?|phase\s*[abc]?|hot|l[123]|neutro|neutral|terra|ground|retorno|return|paralelo|parallel|traveller|traveler)\s*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!match.Success) return false;

                secaoMm2 = LerNumero(match.Groups["secao"].Value);
                condutor = NormalizarCondutor(match.Groups["condutor"].Value);
                return secaoMm2 > 0 && !string.IsNullOrWhiteSpace(condutor);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps Portuguese and English conductor words to canonical names; a bare "fase", "phase"
        /// or "hot" counts as phase A. A captured word like "fasea" with no space matches no branch
        /// and is returned trimmed as written.
        /// </summary>
        private static string NormalizarCondutor(string valor)
        {
            var s = (valor ?? string.Empty).Trim().ToUpperInvariant();
            if (s.StartsWith("FASE A") || s.StartsWith("PHASE A") || s == "L1" || s == "HOT") return "Fase A";
            if (s.StartsWith("FASE B") || s.StartsWith("PHASE B") || s == "L2") return "Fase B";
            if (s.StartsWith("FASE C") || s.StartsWith("PHASE C") || s == "L3") return "Fase C";
            if (s == "FASE" || s == "PHASE") return "Fase A";
            if (s == "NEUTRO" || s == "NEUTRAL") return "Neutro";
            if (s == "TERRA" || s == "GROUND") return "Terra";
            if (s == "RETORNO" || s == "RETURN") return "Retorno";
            if (s == "PARALELO" || s == "PARALLEL" || s == "TRAVELLER" || s == "TRAVELER") return "Paralelo";
            return valor?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Reads the quantity according to storage type; negatives become 0 and unreadable values
        /// give 0.
        /// </summary>
        private static int LerQuantidadeParametro(Parameter p)
        {
            try
            {
                if (p == null || !p.HasValue) return 0;

                if (p.StorageType == StorageType.Integer)
                    return Math.Max(0, p.AsInteger());

                // Doubles are rounded away from zero, so 2.5 becomes 3.
                if (p.StorageType == StorageType.Double)
                    return Math.Max(0, (int)Math.Round(p.AsDouble(), MidpointRounding.AwayFromZero));

                if (p.StorageType == StorageType.String)
                    return int.TryParse(p.AsString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var qInv) ? Math.Max(0, qInv) : 0;

                // Other storage types are parsed from the displayed value text in the current
                // culture.
                var valorTexto = p.AsValueString();
                return int.TryParse(valorTexto, NumberStyles.Integer, CultureInfo.CurrentCulture, out var qAtual) ? Math.Max(0, qAtual) : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Drops null items and those without positive section or quantity, then merges items that
        /// match case-insensitively on key, circuit, conductor, section rounded to three decimals
        /// and cable formation. Quantities are summed, the preliminary flag is set if any member
        /// has it, the remaining fields come from the first member, and the result is sorted by
        /// circuit, section and conductor.
        /// </summary>
        private static List<BelravelCondutorOcupacaoItem> Consolidar(IEnumerable<BelravelCondutorOcupacaoItem> itens)
        {
            return (itens ?? Enumerable.Empty<BelravelCondutorOcupacaoItem>())
                .Where(x => x != null && x.SecaoMm2 > 0 && x.Quantidade > 0)
                .GroupBy(x => new
                {
                    ChaveFca = (x.ChaveFca ?? string.Empty).ToUpperInvariant(),
                    Circuito = (x.Circuito ?? string.Empty).ToUpperInvariant(),
                    Condutor = (x.Condutor ?? string.Empty).ToUpperInvariant(),
                    SecaoMm2 = Math.Round(x.SecaoMm2, 3),
                    Multipolar = x.Multipolar,
                    NumeroVeias = x.NumeroVeias,
                    FormacaoTexto = (x.FormacaoTexto ?? string.Empty).ToUpperInvariant()
                })
                .Select(g => new BelravelCondutorOcupacaoItem
                {
                    Circuito = g.First().Circuito,
                    ChaveFca = g.First().ChaveFca,
                    PreliminarSemSecao = g.Any(x => x.PreliminarSemSecao),
                    Condutor = g.First().Condutor,
                    SecaoMm2 = g.First().SecaoMm2,
                    Quantidade = g.Sum(x => x.Quantidade),
                    DiametroExternoMm = g.First().DiametroExternoMm,
                    Multipolar = g.First().Multipolar,
                    NumeroVeias = g.First().NumeroVeias,
                    FormacaoTexto = g.First().FormacaoTexto,
                    CatalogoAplicado = g.First().CatalogoAplicado,
                    FonteDimensional = g.First().FonteDimensional
                })
                .OrderBy(x => x.Circuito, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.SecaoMm2)
                .ThenBy(x => x.Condutor, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Removes spaces, turns semicolons and dots into commas, collapses repeated commas and
        /// trims them from the ends: " 1; 3..5 " becomes "1,3,5".
        /// </summary>
        private static string NormalizarCircuito(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return string.Empty;

            var texto = valor
                .Trim()
                .Replace(" ", string.Empty)
                .Replace(";", ",")
                .Replace(".", ",");

            while (texto.Contains(",,")) texto = texto.Replace(",,", ",");

            return texto.Trim(',');
        }

        /// <summary>
        /// Keeps only the leading digits of each comma-separated part and drops parts without any:
        /// "2a,4b,N" becomes "2,4", and text with no digit-led part becomes empty.
        /// </summary>
        private static string NormalizarCircuitoBase(string valor)
        {
            var texto = NormalizarCircuito(valor);
            if (string.IsNullOrWhiteSpace(texto)) return string.Empty;

            var partes = texto.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var tokens = new List<string>();
            foreach (var parte in partes)
            {
                var m = Regex.Match(parte, @"^\d+");
                if (m.Success) tokens.Add(m.Value);
            }

            return string.Join(",", tokens);
        }

        /// <summary>
        /// Removes the unit suffixes "mm²" and "mm2" (case-sensitive), "#" and spaces, and reads a
        /// comma as the decimal point: "2,5 mm²" becomes 2.5. Text that still fails to parse, such
        /// as "1.234,5", gives 0.
        /// </summary>
        private static double LerNumero(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return 0;

            var texto = valor.Trim()
                .Replace("mm²", string.Empty)
                .Replace("mm2", string.Empty)
                .Replace("#", string.Empty)
                .Replace(" ", string.Empty)
                .Replace(",", ".");

            return double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        }
    }
}
