/*
 * Writes a semicolon-separated diagnostic CSV that sets wire lengths built from extensible-storage
 * records on conduits, conduit fittings, cable trays and tray fittings beside the per-circuit
 * lengths of the supplied items. For each element it reads one string field, splits it into lines
 * and writes a detail row for each line starting with "REG" and a tab. When the element also has a
 * meta line of the current storage version, element length times quantity is added into a circuit
 * → conductor map. Elements with no REG line get a single row. One summary row per circuit, taken
 * from either source, then compares the largest phase total with the item's total. The file goes
 * to the desktop or the temp folder, and its path is returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static class BelravelFiacaoComprimentoCsvDiagnostico
    {
        /// <summary>
        /// Identity of the storage schema looked up with Schema.Lookup. If the document has no such
        /// schema, the field stays null and every element is reported as having no storage.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("1E0FA5C5-2B5E-4E02-9E14-1A83F6134B20");
        private const string FieldName = "Dados";
        private const string Meta = "SCEMETA";
        /// <summary>
        /// A meta line counts as current only if it starts with Meta, a tab, this version and a
        /// tab. So "SCEMETA\t2\t..." matches and "SCEMETA\t1\t..." does not, which sets every
        /// contribution of that element to zero.
        /// </summary>
        private const string VersaoStorage = "2";

        /// <summary>
        /// Returns the full path of the CSV, or an empty string when doc is null. Exceptions from
        /// File.WriteAllLines are not caught here and reach the caller.
        /// </summary>
        public static string Exportar(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            if (doc == null)
            {
                return string.Empty;
            }

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            // Falls back to the user's temp folder when the desktop folder can't be resolved or
            // doesn't exist.
            if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
            {
                desktop = Path.GetTempPath();
            }

            // The timestamp has one-second resolution. WriteAllLines replaces any existing file
            // with the same name.
            string caminho = Path.Combine(
                desktop,
                "BELRAVEL_DIAGNOSTICO_COMPRIMENTOS_FIACAO_" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) +
                ".csv");

            List<string> linhas = new List<string>();

            // The header has 22 columns. Each row added below must keep exactly 22 fields in this
            // order, padding unused columns with empty strings.
            linhas.Add(
                "TIPO_LINHA;CIRCUITO;ELEMENTO_ID;CATEGORIA;CLASSE_ELEMENTO;CONDUTOR;SECAO;QUANTIDADE;" +
                "COMPRIMENTO_ELEMENTO_M;CONTRIBUICAO_M;TEM_STORAGE;META_ATUAL;REG_BRUTO;" +
                "TOTAL_FASE_A_M;TOTAL_FASE_B_M;TOTAL_FASE_C_M;MAIOR_FASE_M;" +
                "COMPRIMENTO_BELRAVEL_ITEM_M;COMPRIMENTO_REVIT_ITEM_M;ROTA_CRITICA_ITEM_M;TOTAL_EXIBIDO_ITEM_M;" +
                "OBSERVACAO");

            // Summed metres per circuit, then per conductor name. Both dictionary levels ignore
            // case.
            Dictionary<string, Dictionary<string, double>> mapaReais =
                new Dictionary<string, Dictionary<string, double>>(StringComparer.OrdinalIgnoreCase);

            Schema schema = Schema.Lookup(SchemaGuid);
            Field field = schema != null ? schema.GetField(FieldName) : null;

            List<Element> elementos = new List<Element>();

            // Each category is collected in its own try block, so a failure in one query still
            // lets the other three contribute. Errors are silently dropped.
            try
            {
                elementos.AddRange(
                    new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_Conduit)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(x => x != null));
            }
            catch
            {
            }

            try
            {
                elementos.AddRange(
                    new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_ConduitFitting)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(x => x != null));
            }
            catch
            {
            }

            try
            {
                elementos.AddRange(
                    new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_CableTray)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(x => x != null));
            }
            catch
            {
            }

            try
            {
                elementos.AddRange(
                    new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_CableTrayFitting)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(x => x != null));
            }
            catch
            {
            }

            // Removes duplicates by id value and sorts by id ascending, so elements appear once
            // and the CSV rows follow id order.
            elementos = elementos
                .GroupBy(x => RevitCompatibility.ObterValorId(x.Id))
                .Select(g => g.First())
                .OrderBy(x => RevitCompatibility.ObterValorId(x.Id))
                .ToList();

            foreach (Element el in elementos)
            {
                long elementoId = RevitCompatibility.ObterValorId(el.Id);

                string categoria = el.Category == null ? string.Empty : el.Category.Name ?? string.Empty;
                string classeElemento = el.GetType().Name ?? string.Empty;

                // Computed once per element and reused for every REG line of that element.
                double comprimentoElemento = ObterComprimentoElementoM(el);

                bool temStorage = false;
                bool temMetaAtual = false;
                string valorStorage = string.Empty;

                bool temRegAtual = false;

                // Any failure while reading the entity is treated the same as having no storage.
                try
                {
                    if (schema != null && field != null)
                    {
                        Entity entity = el.GetEntity(schema);
                        temStorage = entity.IsValid();

                        if (temStorage)
                        {
                            valorStorage = entity.Get<string>(field) ?? string.Empty;
                        }
                    }
                }
                catch
                {
                    temStorage = false;
                    valorStorage = string.Empty;
                }

                // Splitting on both CR and LF with RemoveEmptyEntries means CRLF-separated text
                // yields no blank lines.
                string[] linhasStorage = string.IsNullOrWhiteSpace(valorStorage)
                    ? Array.Empty<string>()
                    : valorStorage.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                // Checked over all lines before the REG loop, so the meta line may appear anywhere
                // in the stored text.
                temMetaAtual = linhasStorage.Any(x =>
                    x.StartsWith(Meta + "\t" + VersaoStorage + "\t", StringComparison.OrdinalIgnoreCase));

                temRegAtual = false;

                foreach (string linha in linhasStorage)
                {
                    if (string.IsNullOrWhiteSpace(linha) ||
                        !linha.StartsWith("REG\t", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    temRegAtual = true;

                    string[] dados = linha.Split('\t');

                    // The circuit is normalised, then letters that follow a digit at the end are
                    // removed: for example "12AB" becomes "12", while a value with no digit before
                    // the letters is kept. Item numbers on the summary side are normalised but not
                    // stripped this way.
                    string circuito = dados.Length > 1
                        ? Regex.Replace(
                            BelravelFiacaoDataService.NormalizarCircuito(dados[1]),
                            @"(?<=\d)[A-Z]+$",
                            string.Empty,
                            RegexOptions.IgnoreCase)
                        : string.Empty;

                    string condutor = dados.Length > 2 ? (dados[2] ?? string.Empty).Trim() : string.Empty;
                    string secao = dados.Length > 3 ? dados[3] ?? string.Empty : string.Empty;

                    int quantidade = 0;

                    if (dados.Length > 4)
                    {
                        // If the value fails to parse, TryParse leaves quantidade at 0. That line
                        // is then written but adds nothing.
                        int.TryParse(dados[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out quantidade);
                    }

                    // The contribution is length times quantity, e.g. 3.5 m × 3 = 10.5 m. Negative
                    // quantities are clamped to 0, and the contribution is 0 when no current meta
                    // line exists.
                    double contribuicao = temMetaAtual
                        ? comprimentoElemento * Math.Max(0, quantidade)
                        : 0d;

                    // Only lines with a current meta line, a non-blank circuit and a positive
                    // quantity are accumulated. The conductor key may be an empty string.
                    if (temMetaAtual &&
                        !string.IsNullOrWhiteSpace(circuito) &&
                        quantidade > 0)
                    {
                        if (!mapaReais.TryGetValue(circuito, out Dictionary<string, double> mapaTroncos))
                        {
                            mapaTroncos = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                            mapaReais[circuito] = mapaTroncos;
                        }

                        double atual = 0d;
                        mapaTroncos.TryGetValue(condutor, out atual);

                        // Adds onto earlier elements of the same circuit and conductor, so the map
                        // holds totals across the whole run.
                        mapaTroncos[condutor] = atual + contribuicao;
                    }

                    // One detail row per REG line, written whether or not it was accumulated. The
                    // raw stored line goes into REG_BRUTO.
                    linhas.Add(string.Join(";", new[]
                    {
                        "DETALHE_REG",
                        Csv(circuito),
                        elementoId.ToString(CultureInfo.InvariantCulture),
                        Csv(categoria),
                        Csv(classeElemento),
                        Csv(condutor),
                        Csv(secao),
                        quantidade.ToString(CultureInfo.InvariantCulture),
                        Num(comprimentoElemento),
                        Num(contribuicao),
                        temStorage ? "SIM" : "NAO",
                        temMetaAtual ? "SIM" : "NAO",
                        Csv(linha),
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        ""
                    }));
                }

                // Elements without any REG line still get one row. The observation column tells
                // apart storage that is present but has no REG line from no storage at all.
                if (!temRegAtual)
                {
                    linhas.Add(string.Join(";", new[]
                    {
                        "ELEMENTO_SEM_REG",
                        "",
                        elementoId.ToString(CultureInfo.InvariantCulture),
                        Csv(categoria),
                        Csv(classeElemento),
                        "",
                        "",
                        "",
                        Num(comprimentoElemento),
                        "",
                        temStorage ? "SIM" : "NAO",
                        temMetaAtual ? "SIM" : "NAO",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        "",
                        Csv(temStorage ? "Storage sem REG atual" : "Sem storage BELRAVEL")
                    }));
                }
            }

            // Items are keyed by normalised number. Null items and blank numbers are skipped, and
            // for duplicate numbers the first item is kept.
            Dictionary<string, CircuitoDimensionamentoItem> itensPorCircuito = (itens ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Numero))
                .GroupBy(x => BelravelFiacaoDataService.NormalizarCircuito(x.Numero), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // The union of circuits from storage and from items, so a circuit known to only one
            // side still gets a summary row.
            HashSet<string> circuitos = new HashSet<string>(mapaReais.Keys, StringComparer.OrdinalIgnoreCase);

            foreach (string circuitoItem in itensPorCircuito.Keys)
            {
                circuitos.Add(circuitoItem);
            }

            foreach (string circuito in circuitos.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                // A circuit that only appears in the items gets an empty map, so its phase totals
                // and maximum are 0.
                if (!mapaReais.TryGetValue(circuito, out Dictionary<string, double> mapa))
                {
                    mapa = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                }

                // Each phase value comes from SomarCondutor, matched by name ignoring accents,
                // case and surrounding spaces.
                double totalA = SomarCondutor(mapa, "FASE A");
                double totalB = SomarCondutor(mapa, "FASE B");
                double totalC = SomarCondutor(mapa, "FASE C");
                // The largest value among conductor keys that EhCondutorFase accepts.
                // DefaultIfEmpty makes this 0 instead of throwing when no phase conductor exists.
                double maior = mapa
                    .Where(kv => BelravelFiacaoDataService.EhCondutorFase(kv.Key))
                    .Select(kv => kv.Value)
                    .DefaultIfEmpty(0d)
                    .Max();

                CircuitoDimensionamentoItem item = null;
                itensPorCircuito.TryGetValue(circuito, out item);

                // Summary row. It says COINCIDE when the largest phase total and
                // ComprimentoTotalCircuitoM differ by at most 0.01, e.g. 42.305 vs 42.31 gives
                // 0.005 → COINCIDE. A missing item is compared as 0.
                linhas.Add(string.Join(";", new[]
                {
                    "RESUMO_CIRCUITO",
                    Csv(circuito),
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    "",
                    Num(totalA),
                    Num(totalB),
                    Num(totalC),
                    Num(maior),
                    Num(item != null ? item.ComprimentoBelravelM : 0d),
                    Num(item != null ? item.ComprimentoRevitM : 0d),
                    Num(item != null ? item.RotaCriticaBelravelM : 0d),
                    Num(item != null ? item.ComprimentoTotalCircuitoM : 0d),
                    Csv(Math.Abs(maior - (item != null ? item.ComprimentoTotalCircuitoM : 0d)) <= 0.01
                        ? "COINCIDE"
                        : "DIVERGE")
                }));
            }

            // Passing true makes the UTF-8 encoding write a byte-order mark at the start of the
            // file.
            File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));

            return caminho;
        }

        /// <summary>
        /// Returns the value of the first key that equals nome after both are accent-stripped,
        /// trimmed and upper-cased. A null map or no match gives 0.
        /// </summary>
        private static double SomarCondutor(Dictionary<string, double> mapa, string nome)
        {
            if (mapa == null)
            {
                return 0d;
            }

            foreach (KeyValuePair<string, double> kv in mapa)
            {
                string chave = RemoverAcentos(kv.Key).Trim().ToUpperInvariant();
                string comparar = RemoverAcentos(nome).Trim().ToUpperInvariant();

                if (string.Equals(chave, comparar, StringComparison.OrdinalIgnoreCase))
                {
                    return kv.Value;
                }
            }

            return 0d;
        }

        /// <summary>
        /// Prefers the curve length parameter, which is in Revit internal feet, converted to
        /// metres. If it is absent, not positive or fails, the longest side of the bounding box is
        /// used. Otherwise the result is 0.
        /// </summary>
        private static double ObterComprimentoElementoM(Element elemento)
        {
            try
            {
                if (elemento == null)
                {
                    return 0d;
                }

                Parameter pLen = elemento.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);

                if (pLen != null && pLen.HasValue && pLen.StorageType == StorageType.Double)
                {
                    double ft = pLen.AsDouble();

                    if (ft > 0)
                    {
                        return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters);
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Passing null asks for the model bounding box rather than a view-specific one.
                // For example, extents of 1.0 × 0.3 × 0.3 ft give 1.0 ft, which is 0.3048 m.
                BoundingBoxXYZ bb = elemento != null ? elemento.get_BoundingBox(null) : null;

                if (bb != null)
                {
                    double dx = Math.Abs(bb.Max.X - bb.Min.X);
                    double dy = Math.Abs(bb.Max.Y - bb.Min.Y);
                    double dz = Math.Abs(bb.Max.Z - bb.Min.Z);
                    double vaoFt = Math.Max(dx, Math.Max(dy, dz));

                    if (vaoFt > 0)
                    {
                        return UnitUtils.ConvertFromInternalUnits(vaoFt, UnitTypeId.Meters);
                    }
                }
            }
            catch
            {
            }

            return 0d;
        }

        /// <summary>
        /// Decomposes to FormD, drops non-spacing marks and recomposes, so "FASE Á" becomes "FASE
        /// A". Blank or null input returns an empty string.
        /// </summary>
        private static string RemoverAcentos(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
            {
                return string.Empty;
            }

            string normalizado = valor.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            foreach (char c in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }

            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Uses invariant culture, so the decimal point is always a dot. Prints up to 12 decimals
        /// without trailing zeros, e.g. 10.5 → "10.5" and 0 → "0".
        /// </summary>
        private static string Num(double valor)
        {
            return valor.ToString("0.############", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Quotes a field only if it contains a semicolon, a quote, CR or LF, and doubles any inner
        /// quotes: a"b;c becomes "a""b;c". Tabs in raw REG lines do not trigger quoting.
        /// </summary>
        private static string Csv(string valor)
        {
            string texto = valor ?? string.Empty;

            if (texto.Contains(";") || texto.Contains("\"") || texto.Contains("\r") || texto.Contains("\n"))
            {
                return "\"" + texto.Replace("\"", "\"\"") + "\"";
            }

            return texto;
        }
    }
}
