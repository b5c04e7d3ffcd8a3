/*
 * Reads and writes a semicolon-separated table of upstream/downstream breaker selectivity limits.
 * ImportarCsv splits each line with Split and finds each column by its header name, normalized
 * through N, falling back to a fixed column position. It parses numbers with DL and IL and keeps
 * only rows that name both models. ExportarModeloCsv writes the same header names followed by the
 * rows from CriarTeste, with text quoted by Q so Split can read the file back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EvviLin.Commands
{
    internal static partial class BelravelTabelaSelectividadeService
    {
        private static readonly Guid SchemaGuid = new Guid("7F06162E-8408-4BA9-AC8D-CAD071AA1C21");

        public static List<BelravelTabelaSelectividadeItem> ImportarCsv(string caminho)
        {
            var linhas = File.ReadAllLines(caminho, Encoding.UTF8);
            var lista = new List<BelravelTabelaSelectividadeItem>();
            if (linhas.Length == 0) return lista;
            var header = Split(linhas[0]);
            // Maps each normalized header name to its column index. If two headers normalize the
            // same way, such as "Corrente Montante (A)" and "CorrenteMontante_A", the first column
            // wins.
            var map = header.Select((x, i) => new { x = N(x), i }).GroupBy(x => x.x).ToDictionary(g => g.Key, g => g.First().i);
            for (int li = 1; li < linhas.Length; li++)
            {
                if (string.IsNullOrWhiteSpace(linhas[li])) continue;
                var c = Split(linhas[li]);
                // Looks up a named column first; if the header lacks that name, or the row is too
                // short for it, it uses position ix instead. An ix of -1, or a position past the
                // row's end, yields "".
                string V(string k, int ix) => map.TryGetValue(N(k), out int i) && i >= 0 && i < c.Count ? c[i] : ix >= 0 && ix < c.Count ? c[ix] : "";
                // For tension, limit and source, the newer header name is tried first through
                // Primeiro. The older name only gets its positional fallback when the newer header
                // is absent, so that position is not read as the wrong field.
                lista.Add(new BelravelTabelaSelectividadeItem
                {
                    Fabricante = V("Fabricante", 0),
                    FamiliaMontante = V("FamiliaMontante", -1),
                    ModeloMontante = V("ModeloMontante", 1),
                    CorrenteMontanteA = DL(V("CorrenteMontante_A", -1)),
                    PolosMontante = IL(V("PolosMontante", -1)),
                    FamiliaJusante = V("FamiliaJusante", -1),
                    ModeloJusante = V("ModeloJusante", 2),
                    CorrenteJusanteA = DL(V("CorrenteJusante_A", -1)),
                    PolosJusante = IL(V("PolosJusante", -1)),
                    CurvaJusante = V("CurvaJusante", -1),
                    TensaoV = DL(Primeiro(V("TensaoTabela_V", -1), V("TensaoV", map.ContainsKey(N("TensaoTabela_V")) ? -1 : 3))),
                    TipoResultado = V("TipoResultado", 4),
                    LimiteKa = DL(Primeiro(V("LimiteSeletividade_kA", -1), V("LimiteKa", map.ContainsKey(N("LimiteSeletividade_kA")) ? -1 : 5))),
                    Fonte = Primeiro(V("FonteDocumento", -1), V("Fonte", map.ContainsKey(N("FonteDocumento")) ? -1 : 6)),
                    Edicao = V("Edicao", -1),
                    Pagina = Primeiro(V("PaginaPDF", -1), V("Pagina", -1)),
                    Condicoes = V("Condicoes", -1),
                    Observacao = V("Observacao", 7),
                    ImportadaProjetista = true
                });
            }
            // Drops rows that lack either model after parsing, so the result can be shorter than
            // the number of data lines.
            return lista.Where(x => !string.IsNullOrWhiteSpace(x.ModeloMontante) && !string.IsNullOrWhiteSpace(x.ModeloJusante)).ToList();
        }
        public static void ExportarModeloCsv(string caminho)
        {
            var linhas = new List<string> { "Fabricante;FamiliaMontante;ModeloMontante;CorrenteMontante_A;PolosMontante;FamiliaJusante;ModeloJusante;CorrenteJusante_A;PolosJusante;CurvaJusante;TensaoTabela_V;TipoResultado;LimiteSeletividade_kA;FonteDocumento;Edicao;PaginaPDF;Condicoes;Observacao" };
            // Numbers use the invariant culture with up to three decimals, so 1.23456 becomes
            // "1.235" and 2 becomes "2".
            linhas.AddRange(CriarTeste().Select(x => string.Join(";", new[] { Q(x.Fabricante), Q(x.FamiliaMontante), Q(x.ModeloMontante), x.CorrenteMontanteA.ToString("0.###", CultureInfo.InvariantCulture), x.PolosMontante.ToString(CultureInfo.InvariantCulture), Q(x.FamiliaJusante), Q(x.ModeloJusante), x.CorrenteJusanteA.ToString("0.###", CultureInfo.InvariantCulture), x.PolosJusante.ToString(CultureInfo.InvariantCulture), Q(x.CurvaJusante), x.TensaoV.ToString("0.###", CultureInfo.InvariantCulture), Q(x.TipoResultado), x.LimiteKa.ToString("0.###", CultureInfo.InvariantCulture), Q(x.Fonte), Q(x.Edicao), Q(x.Pagina), Q(x.Condicoes), Q(x.Observacao) })));
            // Writes a UTF-8 byte order mark; ReadAllLines in ImportarCsv strips it, so the first
            // header still matches "Fabricante".
            File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
        }
        internal static List<string> Split(string linha)
        {
            var o = new List<string>(); var b = new StringBuilder(); bool q = false;
            for (int i = 0; i < (linha ?? "").Length; i++)
            {
                char ch = linha![i];
                // Inside quotes, a doubled quote becomes one literal quote; any other quote
                // toggles quoted mode. For example, a;"b;c";"d""e" gives a, b;c and d"e.
                if (ch == '"') { if (q && i + 1 < linha.Length && linha[i + 1] == '"') { b.Append('"'); i++; } else q = !q; }
                else if (ch == ';' && !q) { o.Add(b.ToString()); b.Clear(); }
                else b.Append(ch);
            }
            // The last field is always added, so "a;" gives two fields and a null or empty line
            // gives one empty field.
            o.Add(b.ToString()); return o;
        }
        /// <summary>
        /// Quotes a value only when it holds a separator, a quote or a line break, doubling any
        /// inner quotes.
        /// </summary>
        private static string Q(string? v) { var s = v ?? ""; return s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
        /// <summary>
        /// Uppercases the text, splits accented letters and drops the accents and every
        /// non-alphanumeric character, so "Tensão_V" becomes "TENSAOV".
        /// </summary>
        internal static string N(string? v) => string.IsNullOrWhiteSpace(v) ? "" : new string(v!.ToUpperInvariant().Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)).ToArray());
        internal static string Enc(string? v) => Convert.ToBase64String(Encoding.UTF8.GetBytes(v ?? ""));
        /// <summary>
        /// Returns "" when the input is not valid base64.
        /// </summary>
        internal static string Dec(string? v) { try { return Encoding.UTF8.GetString(Convert.FromBase64String(v ?? "")); } catch { return ""; } }
        internal static double Dbl(string? v) { return double.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0; }
        private static int Int(string? v) { return int.TryParse(v, NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : 0; }
        /// <summary>
        /// Turns commas into points before parsing, so "1,5" gives 1.5; text that still fails to
        /// parse gives 0.
        /// </summary>
        internal static double DL(string? v) => double.TryParse((v ?? "").Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0;
        private static int IL(string? v) => int.TryParse((v ?? "").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var i) ? i : 0;
        /// <summary>
        /// Returns b, or "" when b is null, whenever a is null, empty or whitespace.
        /// </summary>
        internal static string Primeiro(string? a, string? b) => !string.IsNullOrWhiteSpace(a) ? a! : b ?? "";
    }
}
