/*
 * Reads the tab-separated wiring text kept in each element's extensible-storage entity and groups
 * its records into BelravelFiacaoCircuitoResumo objects keyed by normalized panel and circuit.
 * LerResumoPorCircuito gathers conduits, connected conduit fittings, cable trays and tray fittings
 * and takes each element's length in metres. It then passes every accepted REG3 or REG record,
 * with that length, to the summary for its key. Callers locate a summary with TentarObterResumo,
 * which builds the same key through CriarChavePainelCircuito and falls back to a unique circuit
 * match. The normalization helpers are shared by key building and lookup, so both sides produce
 * identical keys.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EvviLin.Commands
{
    /// <summary>
    /// Lê o storage de fiação gravado nos elementos e expõe
    /// resumos por QDC/circuito para painéis, quadros e verificação.
    /// Este serviço NÃO calcula bitola e não grava no modelo.
    /// </summary>
    internal static class BelravelFiacaoDataService
    {
        /// <summary>
        /// Name of the schema field whose string value holds the wiring text.
        /// </summary>
        private const string FieldName = "Dados";
        private const string Meta = "SCEMETA";
        private const string VersaoStorage = "2";

        // Deve permanecer idêntico ao schema usado na gravação da fiação.
        private static readonly Guid SchemaGuid =
            new Guid("1E0FA5C5-2B5E-4E02-9E14-1A83F6134B20");

        /// <summary>
        /// Returns an empty dictionary, with case-insensitive keys, when there is no document,
        /// Schema.Lookup finds no schema in the session, or the schema lacks the field. A failure
        /// on one element skips only that element.
        /// </summary>
        public static Dictionary<string, BelravelFiacaoCircuitoResumo>
            LerResumoPorCircuito(
                Autodesk.Revit.DB.Document doc)
        {
            var resultado =
                new Dictionary<string, BelravelFiacaoCircuitoResumo>(
                    StringComparer.OrdinalIgnoreCase);

            if (doc == null)
            {
                return resultado;
            }

            var schema =
                Autodesk.Revit.DB.ExtensibleStorage.Schema
                    .Lookup(SchemaGuid);

            if (schema == null)
            {
                return resultado;
            }

            Autodesk.Revit.DB.ExtensibleStorage.Field campoDados =
                schema.GetField(FieldName);

            if (campoDados == null)
            {
                return resultado;
            }

            List<Autodesk.Revit.DB.Element> elementos =
                ColetarElementosFiacaoQuantitativo(doc);

            foreach (Autodesk.Revit.DB.Element elemento in elementos)
            {
                try
                {
                    // An element with no data for this schema gives an invalid entity and is
                    // skipped.
                    Autodesk.Revit.DB.ExtensibleStorage.Entity entidade =
                        elemento.GetEntity(schema);

                    if (!entidade.IsValid())
                    {
                        continue;
                    }

                    string storage =
                        entidade.Get<string>(campoDados);

                    if (string.IsNullOrWhiteSpace(storage))
                    {
                        continue;
                    }

                    // CR and LF both split, and empty entries are removed, so CRLF text leaves no
                    // blank lines.
                    string[] linhas =
                        storage.Split(
                            new[] { '\r', '\n' },
                            StringSplitOptions.RemoveEmptyEntries);

                    // Only text with a line starting "SCEMETA", tab, "2", tab is read; otherwise
                    // the whole element is skipped.
                    bool versaoNova =
                        linhas.Any(l =>
                            l.StartsWith(
                                "SCEMETA\t2\t",
                                StringComparison.OrdinalIgnoreCase));

                    if (!versaoNova)
                    {
                        // Versão antiga não tem seção/entidade.
                        continue;
                    }

                    // Element-wide state: the second column of the first ESTADO line, or empty. It
                    // is the fallback state for every record of this element.
                    string estadoFiacaoElemento =
                        linhas
                            .Where(l =>
                                !string.IsNullOrWhiteSpace(l) &&
                                l.StartsWith(
                                    "ESTADO\t",
                                    StringComparison.OrdinalIgnoreCase))
                            .Select(l => l.Split('\t'))
                            .Where(c => c.Length >= 2)
                            .Select(c => c[1] ?? string.Empty)
                            .FirstOrDefault()
                        ?? string.Empty;

                    // One length per element: every record of the element gets this same value,
                    // and Adicionar multiplies it by the record's quantity.
                    double comprimentoElemento =
                        ObterComprimentoElementoM(elemento);

                    // Registros REG3 trazem o painel na própria linha;
                    // quando existem, prevalecem sobre as linhas QDC/REG.
                    var linhasRegComCircuitoOriginal =
                        linhas
                            .Where(l =>
                                !string.IsNullOrWhiteSpace(l) &&
                                l.StartsWith("REG3\t", StringComparison.OrdinalIgnoreCase))
                            .Select(l => l.Split('\t'))
                            .Where(c => c.Length >= 8)
                            .ToList();

                    // REG3 rows with fewer than 8 columns were discarded above; if none remain,
                    // the element goes on to the QDC/REG path.
                    if (linhasRegComCircuitoOriginal.Count > 0)
                    {
                        foreach (string[] r in linhasRegComCircuitoOriginal)
                        {
                            // The circuit is reduced to its base form, so "18R" and "18" fall into
                            // one summary.
                            string circuito =
                                NormalizarCircuitoBaseStorage(r[1]);

                            string condutor =
                                r[2]?.Trim() ?? string.Empty;

                            // Column 3 is the section; unreadable text gives 0.0, which the
                            // summary does not list.
                            double secaoTrecho =
                                r.Length > 3
                                    ? LerSecaoStorageMm2(r[3])
                                    : 0.0;

                            // The last column is taken as the state. If it contains neither FINAL
                            // nor PRELIM, the element's ESTADO value is used.
                            string estadoFiacao =
                                r.Length > 0
                                    ? r[r.Length - 1] ?? string.Empty
                                    : string.Empty;

                            if (!EhEstadoFiacao(estadoFiacao))
                            {
                                estadoFiacao = estadoFiacaoElemento;
                            }

                            // Layout depends on width. With 9 or more columns the quantity is at
                            // index 5 and the panel at 7; with exactly 8 they are at 4 and 6.
                            int quantidadeParalelos =
                                r.Length >= 9 ? 5 : 4;

                            int quantidade;

                            // An unparsable quantity becomes 0 and is rejected by the check below.
                            if (!int.TryParse(
                                    r[quantidadeParalelos],
                                    NumberStyles.Integer,
                                    CultureInfo.InvariantCulture,
                                    out quantidade))
                            {
                                quantidade = 0;
                            }

                            int indexPainel =
                                r.Length >= 9 ? 7 : 6;

                            // The panel is trimmed but kept as written; normalization happens only
                            // inside the key.
                            string painel =
                                indexPainel < r.Length && r[indexPainel] != null
                                    ? r[indexPainel].Trim()
                                    : string.Empty;

                            // Rows with an empty circuit or no positive quantity create no
                            // summary.
                            if (!string.IsNullOrWhiteSpace(circuito) &&
                                quantidade > 0)
                            {
                                string chaveResumoReg =
                                    CriarChavePainelCircuito(painel, circuito);

                                // The first row for a key creates the summary; later rows whose
                                // panel and circuit normalize to the same key reuse it, keeping
                                // the first row's panel spelling.
                                if (!resultado.TryGetValue(
                                        chaveResumoReg,
                                        out BelravelFiacaoCircuitoResumo resumoReg))
                                {
                                    resumoReg =
                                        new BelravelFiacaoCircuitoResumo
                                        {
                                            Circuito = circuito,
                                            Painel = painel
                                        };

                                    resultado[chaveResumoReg] = resumoReg;
                                }

                                resumoReg.Adicionar(
                                    RevitCompatibility.ObterValorId(elemento.Id),
                                    condutor,
                                    comprimentoElemento,
                                    quantidade,
                                    secaoTrecho,
                                    estadoFiacao);
                            }
                        }

                        // When REG3 rows exist, the element's QDC and REG lines are not read at
                        // all.
                        continue;
                    }

                    // For REG rows the panel comes from the first QDC line with at least two
                    // columns. Without one it stays empty, giving keys such as "|18".
                    string painelElemento =
                        string.Empty;

                    foreach (string linha in linhas)
                    {
                        if (string.IsNullOrWhiteSpace(linha) ||
                            !linha.StartsWith(
                                "QDC\t",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        string[] cols =
                            linha.Split('\t');

                        if (cols.Length >= 2)
                        {
                            painelElemento =
                                cols[1]?.Trim()
                                ?? string.Empty;

                            break;
                        }
                    }

                    foreach (string linha in linhas)
                    {
                        if (string.IsNullOrWhiteSpace(linha) ||
                            !linha.StartsWith(
                                "REG\t",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        string[] cols =
                            linha.Split('\t');

                        // REG rows need at least circuit, conductor, section and quantity in
                        // columns 1 to 4.
                        if (cols.Length < 5)
                        {
                            continue;
                        }

                        string circuito =
                            NormalizarCircuitoBaseStorage(cols[1]);

                        string condutor =
                            cols[2]?.Trim() ?? string.Empty;

                        double secaoTrecho =
                            cols.Length > 3
                                ? LerSecaoStorageMm2(cols[3])
                                : 0.0;

                        int quantidade;

                        if (!int.TryParse(
                                cols[4],
                                NumberStyles.Integer,
                                CultureInfo.InvariantCulture,
                                out quantidade))
                        {
                            quantidade = 0;
                        }

                        // Same rejection rule as for REG3 rows: empty circuit or non-positive
                        // quantity.
                        if (string.IsNullOrWhiteSpace(circuito) ||
                            quantidade <= 0)
                        {
                            continue;
                        }

                        string chaveResumo =
                            CriarChavePainelCircuito(painelElemento, circuito);

                        if (!resultado.TryGetValue(
                                chaveResumo,
                                out BelravelFiacaoCircuitoResumo resumo))
                        {
                            resumo =
                                new BelravelFiacaoCircuitoResumo
                                {
                                    Circuito = circuito,
                                    Painel = painelElemento
                                };

                            resultado[chaveResumo] = resumo;
                        }

                        // REG rows have no state column, so the element's ESTADO value is passed.
                        resumo.Adicionar(
                            RevitCompatibility.ObterValorId(elemento.Id),
                            condutor,
                            comprimentoElemento,
                            quantidade,
                            secaoTrecho,
                            estadoFiacaoElemento);
                    }
                }
                catch
                {
                    // Ignora um item corrompido e continua o levantamento.
                }
            }

            return resultado;
        }

        /// <summary>
        /// Tries the exact panel|circuit key first. Otherwise it collects summaries with the same
        /// base circuit whose panel is blank or normalizes to the requested one, and succeeds only
        /// when exactly one is found.
        /// </summary>
        public static bool TentarObterResumo(
            IDictionary<string, BelravelFiacaoCircuitoResumo> dados,
            string painel,
            string circuito,
            out BelravelFiacaoCircuitoResumo resumo)
        {
            resumo = null;

            if (dados == null)
            {
                return false;
            }

            string circuitoNormalizado =
                NormalizarCircuitoBaseStorage(circuito);

            string chaveCompleta =
                CriarChavePainelCircuito(painel, circuitoNormalizado);

            // A key mapped to a null value is treated as absent and goes on to the candidate
            // search.
            if (dados.TryGetValue(chaveCompleta, out resumo) &&
                resumo != null)
            {
                return true;
            }

            // E.g. a request for "QD-2", "18R" with stored keys "QD1|18" and "|18" misses the
            // exact key "QD2|18". Only the blank-panel summary qualifies, so it is returned.
            // Distinct removes repeats of the same object.
            List<BelravelFiacaoCircuitoResumo> candidatos =
                dados
                    .Values
                    .Where(x =>
                        x != null &&
                        string.Equals(
                            NormalizarCircuitoBaseStorage(x.Circuito),
                            circuitoNormalizado,
                            StringComparison.OrdinalIgnoreCase))
                    .Where(x =>
                        string.IsNullOrWhiteSpace(x.Painel) ||
                        string.Equals(
                            NormalizarPainel(x.Painel),
                            NormalizarPainel(painel),
                            StringComparison.OrdinalIgnoreCase))
                    .Distinct()
                    .ToList();

            // Zero or several candidates give false with resumo null.
            if (candidatos.Count == 1)
            {
                resumo = candidatos[0];
                return true;
            }

            resumo = null;
            return false;
        }

        /// <summary>
        /// E.g. panel "QD-1" and circuit "18R" give "QD1|18". A null or blank panel becomes empty,
        /// giving "|18".
        /// </summary>
        public static string CriarChavePainelCircuito(
            string painel,
            string circuito)
        {
            return
                NormalizarPainel(painel)
                + "|"
                + NormalizarCircuitoBaseStorage(circuito);
        }

        /// <summary>
        /// Removes accents, uppercases and keeps only letters and digits, so "Qd - 1" and "QD1"
        /// compare equal; null or blank gives empty.
        /// </summary>
        private static string NormalizarPainel(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            return new string(
                RemoverAcentos(valor)
                    .Trim()
                    .ToUpperInvariant()
                    .Where(char.IsLetterOrDigit)
                    .ToArray());
        }

        /// <summary>
        /// Collects conduits, then the conduit fittings joined to one of them, then all cable trays
        /// and tray fittings. Duplicates by id are removed, keeping the first. A failure part-way
        /// returns what was gathered up to that point.
        /// </summary>
        private static List<Autodesk.Revit.DB.Element> ColetarElementosFiacaoQuantitativo(
            Autodesk.Revit.DB.Document doc)
        {
            var encontrados =
                new List<Autodesk.Revit.DB.Element>();

            try
            {
                if (doc == null)
                {
                    return encontrados;
                }

                // Eletrodutos, sem consultar parâmetro por parâmetro.
                List<Autodesk.Revit.DB.Element> conduites =
                    new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(
                            Autodesk.Revit.DB.BuiltInCategory.OST_Conduit)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(e => e != null)
                        .ToList();

                encontrados.AddRange(conduites);

                // The conduit id set must exist before the fitting loop, since each fitting is
                // tested against it.
                var idsConduites =
                    new HashSet<long>(
                        conduites.Select(x =>
                            RevitCompatibility.ObterValorId(x.Id)));

                // Conexões de eletroduto só entram quando ligadas
                // diretamente a um eletroduto coletado.
                List<Autodesk.Revit.DB.Element> conexoesEletroduto =
                    new Autodesk.Revit.DB.FilteredElementCollector(doc)
                        .OfCategory(
                            Autodesk.Revit.DB.BuiltInCategory
                                .OST_ConduitFitting)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(e => e != null)
                        .ToList();

                foreach (Autodesk.Revit.DB.Element conexao
                         in conexoesEletroduto)
                {
                    // A fitting joined only to other fittings or to equipment is left out.
                    if (ConexaoLigadaAConduiteExistente(conexao, idsConduites))
                    {
                        encontrados.Add(conexao);
                    }
                }

                // Eletrocalhas e suas conexões.
                try
                {
                    encontrados.AddRange(
                        new Autodesk.Revit.DB.FilteredElementCollector(doc)
                            .OfCategory(
                                Autodesk.Revit.DB.BuiltInCategory
                                    .OST_CableTray)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e => e != null));
                }
                catch
                {
                    // Segurança extra para modelos ainda não regenerados.
                }

                try
                {
                    // Tray fittings are added without the connection test used for conduit
                    // fittings.
                    encontrados.AddRange(
                        new Autodesk.Revit.DB.FilteredElementCollector(doc)
                            .OfCategory(
                                Autodesk.Revit.DB.BuiltInCategory
                                    .OST_CableTrayFitting)
                            .WhereElementIsNotElementType()
                            .ToElements()
                            .Where(e => e != null));
                }
                catch
                {
                    // Segurança extra para modelos ainda não regenerados.
                }
            }
            catch
            {
                // Não interrompe painel/verificação por falha de coleta.
            }

            // Deduplicates by element id value, keeping the first occurrence.
            return
                encontrados
                    .Where(e => e != null)
                    .GroupBy(e => RevitCompatibility.ObterValorId(e.Id))
                    .Select(g => g.First())
                    .ToList();
        }

        /// <summary>
        /// True when any connector of the fitting's MEP model is joined to a connector owned by one
        /// of the given conduits. Elements that are not family instances, or have no connector
        /// manager, give false, as do an empty id set and any exception.
        /// </summary>
        private static bool ConexaoLigadaAConduiteExistente(
            Autodesk.Revit.DB.Element conexao,
            HashSet<long> idsConduites)
        {
            try
            {
                if (conexao == null ||
                    idsConduites == null ||
                    idsConduites.Count == 0)
                {
                    return false;
                }

                Autodesk.Revit.DB.ConnectorSet conectores = null;

                var famInst =
                    conexao as Autodesk.Revit.DB.FamilyInstance;

                if (famInst != null &&
                    famInst.MEPModel != null &&
                    famInst.MEPModel.ConnectorManager != null)
                {
                    conectores =
                        famInst.MEPModel.ConnectorManager.Connectors;
                }

                if (conectores == null)
                {
                    return false;
                }

                foreach (Autodesk.Revit.DB.Connector conector in conectores)
                {
                    if (conector == null)
                    {
                        continue;
                    }

                    // AllRefs holds the connectors joined to this one; each one's Owner is the
                    // neighbouring element.
                    Autodesk.Revit.DB.ConnectorSet refs =
                        conector.AllRefs;

                    if (refs == null)
                    {
                        continue;
                    }

                    foreach (Autodesk.Revit.DB.Connector r in refs)
                    {
                        Autodesk.Revit.DB.Element owner =
                            r?.Owner;

                        if (owner == null)
                        {
                            continue;
                        }

                        long ownerId =
                            RevitCompatibility.ObterValorId(owner.Id);

                        if (idsConduites.Contains(ownerId))
                        {
                            return true;
                        }
                    }
                }
            }
            catch
            {
                // Coleta é best-effort.
            }

            return false;
        }

        /// <summary>
        /// True when the text contains FINAL or PRELIM in any case, the same words Adicionar reads.
        /// </summary>
        private static bool EhEstadoFiacao(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return false;
            }

            string upper =
                valor.Trim().ToUpperInvariant();

            return upper.Contains("FINAL") ||
                   upper.Contains("PRELIM");
        }

        /// <summary>
        /// Takes the first number in the text after commas become dots. E.g. "2,5 mm²" gives 2.5
        /// and "16mm2" gives 16. Blank or numberless text gives 0.0.
        /// </summary>
        private static double LerSecaoStorageMm2(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return 0.0;
            }

            string limpo =
                valor.Replace(",", ".");

            var m =
                Regex.Match(
                    limpo,
                    @"[-+]?[0-9]*\.?[0-9]+");

            double secao;

            if (!m.Success ||
                !double.TryParse(
                    m.Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out secao))
            {
                return 0.0;
            }

            return secao;
        }

        /// <summary>
        /// Circuit form used in every key: NormalizarCircuito, then removal of letters that follow
        /// the final digit. E.g. " 18 R" becomes "18R", then "18"; "R18" is unchanged because the
        /// letters come first.
        /// </summary>
        private static string NormalizarCircuitoBaseStorage(string valor)
        {
            string normalizado =
                NormalizarCircuito(valor);

            if (string.IsNullOrWhiteSpace(normalizado))
            {
                return normalizado;
            }

            // Remove letras finais logo após o número (ex.: 18R vira 18),
            // para que o pareamento de circuitos seja robusto.
            return Regex.Replace(
                normalizado,
                @"(?<=\d)[A-Z]+$",
                string.Empty,
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Removes spaces, turns ';' and '.' into ',', collapses repeated commas and trims edge
        /// commas. E.g. " 1; 3. 5 " gives "1,3,5" and ",1,,3," gives "1,3"; null or blank gives
        /// empty.
        /// </summary>
        public static string NormalizarCircuito(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            string x =
                valor.Trim()
                    .Replace(" ", string.Empty)
                    .Replace(";", ",")
                    .Replace(".", ",");

            // One Replace pass can leave a pair behind: ",,," becomes ",," and needs a second
            // pass.
            while (x.Contains(",,"))
            {
                x = x.Replace(",,", ",");
            }

            return x.Trim(',');
        }

        /// <summary>
        /// Tested after removing accents and uppercasing: names starting with FASE, PHASE, L1, L2
        /// or L3, or exactly HOT. E.g. "Fase R" and "l2" count as phase; "Neutro" and "Terra" do
        /// not. The summary uses this same test for its phase totals.
        /// </summary>
        public static bool EhCondutorFase(string condutor)
        {
            if (string.IsNullOrWhiteSpace(condutor))
            {
                return false;
            }

            string c =
                RemoverAcentos(condutor)
                    .Trim()
                    .ToUpperInvariant();

            return c.StartsWith("FASE", StringComparison.Ordinal) ||
                   c.StartsWith("PHASE", StringComparison.Ordinal) ||
                   c == "HOT" ||
                   c.StartsWith("L1", StringComparison.Ordinal) ||
                   c.StartsWith("L2", StringComparison.Ordinal) ||
                   c.StartsWith("L3", StringComparison.Ordinal);
        }

        /// <summary>
        /// Decomposes to FormD, drops non-spacing marks and recomposes, so "Ç" becomes "C" and "ã"
        /// becomes "a"; null or blank gives empty.
        /// </summary>
        private static string RemoverAcentos(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            string normalizado =
                valor.Normalize(NormalizationForm.FormD);

            var sb =
                new System.Text.StringBuilder();

            foreach (char ch in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch)
                    != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Metres from the first source giving a positive value, in order: built-in curve length,
        /// the named parameters in list order, then the largest bounding-box side. If none gives
        /// one, or anything throws outside the inner guards, the result is 0.0.
        /// </summary>
        private static double ObterComprimentoElementoM(
            Autodesk.Revit.DB.Element elemento)
        {
            try
            {
                if (elemento == null)
                {
                    return 0.0;
                }

                try
                {
                    Autodesk.Revit.DB.Parameter pLength =
                        elemento.get_Parameter(
                            Autodesk.Revit.DB.BuiltInParameter.CURVE_ELEM_LENGTH);

                    if (pLength != null &&
                        pLength.HasValue &&
                        pLength.StorageType
                            == Autodesk.Revit.DB.StorageType.Double)
                    {
                        // Parâmetro built-in de comprimento da curva;
                        // não depende do idioma do Revit.
                        double raw = pLength.AsDouble();

                        if (raw > 0.0)
                        {
                            // Revit stores lengths internally in feet; this converts them to
                            // metres.
                            return
                                Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
                                    raw,
                                    Autodesk.Revit.DB.UnitTypeId.Meters);
                        }
                    }
                }
                catch
                {
                    // Continua no LookupParameter abaixo.
                }

                // Tried in this order; the first positive result wins, and a throwing lookup just
                // moves to the next name.
                string[] nomes =
                {
                    "Comprimento",
                    "Comprimento Real",
                    "Comprimento do Trecho",
                    "Length",
                    "Run Length",
                    "Curve Length",
                    "Centerline Length",
                    "Nominal Length"
                };

                foreach (string nome in nomes)
                {
                    try
                    {
                        double metros =
                            LerParametroComprimentoMetros(
                                elemento.LookupParameter(nome));

                        if (metros > 0.0)
                        {
                            return metros;
                        }
                    }
                    catch
                    {
                        // Campo best-effort.
                    }
                }

                // Usa BoundingBox como fallback.
                try
                {
                    // With a null view, get_BoundingBox gives the element's model box.
                    var bb =
                        elemento.get_BoundingBox(null);

                    if (bb != null)
                    {
                        double dx =
                            System.Math.Abs(
                                bb.Max.X - bb.Min.X);

                        double dy =
                            System.Math.Abs(
                                bb.Max.Y - bb.Min.Y);

                        double dz =
                            System.Math.Abs(
                                bb.Max.Z - bb.Min.Z);

                        // E.g. sides of 10, 1 and 0.5 ft give 10 ft, returned as 3.048 m.
                        double maior =
                            System.Math.Max(
                                dx,
                                System.Math.Max(
                                    dy,
                                    dz));

                        if (maior > 0.0)
                        {
                            return
                                Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
                                    maior,
                                    Autodesk.Revit.DB.UnitTypeId.Meters);
                        }
                    }
                }
                catch
                {
                    // BoundingBox é último recurso.
                    return 0.0;
                }

                return 0.0;
            }
            catch
            {
                return 0.0;
            }
        }

        /// <summary>
        /// Converts one parameter to metres. A positive double is read as internal units; otherwise
        /// the formatted text, or the raw string for text parameters, is parsed. Null, valueless or
        /// unreadable parameters give 0.0.
        /// </summary>
        private static double LerParametroComprimentoMetros(
            Autodesk.Revit.DB.Parameter parametro)
        {
            try
            {
                if (parametro == null || !parametro.HasValue)
                {
                    return 0.0;
                }

                if (parametro.StorageType ==
                    Autodesk.Revit.DB.StorageType.Double)
                {
                    // A zero or negative double does not return here but goes on to the text path
                    // below.
                    double raw = parametro.AsDouble();

                    if (raw > 0.0)
                    {
                        return
                            Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(
                                raw,
                                Autodesk.Revit.DB.UnitTypeId.Meters);
                    }
                }

                string texto = string.Empty;

                try
                {
                    texto =
                        parametro.AsValueString() ?? string.Empty;
                }
                catch
                {
                    texto = string.Empty;
                }

                // AsString is tried only for string parameters whose formatted text came back
                // empty.
                if (string.IsNullOrWhiteSpace(texto) &&
                    parametro.StorageType ==
                        Autodesk.Revit.DB.StorageType.String)
                {
                    try
                    {
                        texto =
                            parametro.AsString() ?? string.Empty;
                    }
                    catch
                    {
                        texto = string.Empty;
                    }
                }

                if (string.IsNullOrWhiteSpace(texto))
                {
                    return 0.0;
                }

                // Spaces are removed and commas become dots, e.g. "2 500,5 mm" becomes "2500.5mm"
                // before the number match.
                string limpo =
                    texto.Trim()
                        .Replace(" ", string.Empty)
                        .Replace(",", ".");

                var m =
                    System.Text.RegularExpressions.Regex.Match(
                        limpo,
                        @"[-+]?[0-9]*\.?[0-9]+");

                double numero;

                // A missing number, a failed parse or a non-positive value all give 0.0.
                if (!m.Success ||
                    !double.TryParse(
                        m.Value,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out numero) ||
                    numero <= 0.0)
                {
                    return 0.0;
                }

                // The unit is chosen by substring on the cleaned text: mm divides by 1000, cm by
                // 100, and ft or an apostrophe multiplies by 0.3048. E.g. "2500mm" gives 2.5 and
                // "12'" gives 3.6576.
                string upper =
                    limpo.ToLowerInvariant();

                // Conversão local para metros, sem depender de classes de unidade
                // que variam entre releases da API do Revit.
                if (upper.Contains("mm"))
                {
                    return numero / 1000.0;
                }

                if (upper.Contains("cm"))
                {
                    return numero / 100.0;
                }

                if (upper.Contains("ft") || upper.Contains("'"))
                {
                    return
                        numero * 0.3048;
                }

                // Sem unidade explícita, o valor é tratado como metros.
                return numero;
            }
            catch
            {
                return 0.0;
            }
        }
    }
}
