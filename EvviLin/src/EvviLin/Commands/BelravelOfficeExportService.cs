/*
 * Builds a timestamped output path and writes a table report as a PDF file by emitting PDF syntax
 * directly. The service class picks a folder and forwards the table data to the writer. The writer
 * counts records by status and splits the rows across pages. It turns each page into a list of
 * drawing operators for summary cards, header bar, table and footer. GravarPdf then numbers these
 * as PDF objects, records their byte offsets and writes the cross-reference table and trailer that
 * readers use to find them. The status column and its keyword classification drive the card
 * totals, the row tints and a coloured status cell.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace EvviLin.Commands
{
    /// <summary>
    /// Entry points for callers: building an output path and passing table data to the PDF writer.
    /// </summary>
    internal static class BelravelOfficeExportService
    {
        /// <summary>
        /// Tries Desktop, then My Documents, then the temp folder, and takes the first that is
        /// non-blank and exists. The name is nomeBase, an underscore, local time as
        /// yyyyMMdd_HHmmss, then extensao appended verbatim, so the caller must include the dot.
        /// Two calls in the same second give the same path, and GravarPdf opens with
        /// FileMode.Create, so the later file replaces the earlier one.
        /// </summary>
        public static string CriarCaminho(string nomeBase, string extensao)
        {
            string pasta = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            {
                pasta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }
            if (string.IsNullOrWhiteSpace(pasta) || !Directory.Exists(pasta))
            {
                pasta = Path.GetTempPath();
            }
            return Path.Combine(pasta, nomeBase + "_" + DateTime.Now.ToString(
                "yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture) + extensao);
        }

        /// <summary>
        /// Passes every argument through as-is; all layout and status logic lives in
        /// BelravelPdfTabelaWriter.Gravar.
        /// </summary>
        public static void CriarPdfTabela(
            string caminho,
            string titulo,
            string subtitulo,
            IReadOnlyList<string> cabecalhos,
            IReadOnlyList<IReadOnlyList<string>> linhas,
            IReadOnlyList<double> largurasRelativas,
            string rodape)
        {
            BelravelPdfTabelaWriter.Gravar(
                caminho, titulo, subtitulo, cabecalhos, linhas, largurasRelativas, rodape);
        }
    }

    internal static class BelravelPdfTabelaWriter
    {
        /// <summary>
        /// Holds one page's content-stream operators, one per entry; GravarPdf joins them with
        /// newlines into that page's stream.
        /// </summary>
        private sealed class Pagina
        {
            public List<string> Comandos { get; } = new List<string>();
        }

        /// <summary>
        /// Coordinates are PDF points with the origin at the bottom-left, so y values decrease as
        /// the table goes down the page. cabecalhos sets the column count: rows with fewer cells
        /// get blank cells, and extra cells are not drawn.
        /// </summary>
        public static void Gravar(
            string caminho,
            string titulo,
            string subtitulo,
            IReadOnlyList<string> cabecalhos,
            IReadOnlyList<IReadOnlyList<string>> linhas,
            IReadOnlyList<double> largurasRelativas,
            string rodape)
        {
            // A null list becomes empty, which still produces one page with the header row and
            // zero totals.
            List<IReadOnlyList<string>> registros = linhas != null
                ? linhas.ToList()
                : new List<IReadOnlyList<string>>();

            // -1 when no header names a status; every record then classifies as empty text, which
            // counts as conforming.
            int indiceStatus = EncontrarIndiceStatus(cabecalhos);
            int totalExportado = registros.Count;
            int conformes = 0;
            int alerta = 0;
            int naoConformes = 0;

            foreach (IReadOnlyList<string> registro in registros)
            {
                string status = indiceStatus >= 0 && registro != null && indiceStatus < registro.Count
                    ? registro[indiceStatus] ?? string.Empty
                    : string.Empty;

                // 0 is not conforming, 1 is attention and 2 is conforming; anything unrecognised,
                // including empty text, lands in conformes. Totals cover all records before
                // paging, so every page shows the same cards.
                int classificacao = ClassificarStatus(status);
                if (classificacao == 0)
                {
                    naoConformes++;
                }
                else if (classificacao == 1)
                {
                    alerta++;
                }
                else
                {
                    conformes++;
                }
            }

            double margem = 26;
            double larguraPagina = 1190.55;
            double alturaPagina = 841.89;
            // 1190.55 - 2 × 26 = 1138.55 points shared by cards, table and rules.
            double larguraUtil = larguraPagina - (margem * 2);
            List<double> larguras = CalcularLarguras(larguraUtil, cabecalhos.Count, largurasRelativas);

            double topoTabela = 683.89;
            double rodapeTabela = margem + 24;
            double alturaCabecalho = 30;
            double alturaLinha = 28;
            double alturaDisponivel = topoTabela - rodapeTabela - alturaCabecalho;
            // 683.89 - 50 - 30 = 603.89, and 603.89 / 28 = 21.57, floored to 21 rows per page; Max
            // keeps at least one.
            int linhasPorPagina = Math.Max(1, (int)Math.Floor(alturaDisponivel / alturaLinha));
            // E.g. 50 records give ceil(50 / 21) = 3 pages; 0 records give 0, raised to 1 so a
            // page is still written.
            int paginas = Math.Max(1, (int)Math.Ceiling(registros.Count / (double)linhasPorPagina));
            List<Pagina> comandosPaginas = new List<Pagina>();

            for (int p = 0; p < paginas; p++)
            {
                Pagina pagina = new Pagina();
                // The first operator paints a white rectangle over the whole page, under
                // everything drawn after it.
                pagina.Comandos.Add("1 1 1 rg 0 0 " + F(larguraPagina) + " " + F(alturaPagina) + " re f");

                // Cabeçalho executivo: barra azul institucional + acento verde no topo.
                pagina.Comandos.Add("0.025 0.33 0.60 rg " + F(margem) + " " + F(757.89) + " " + F(larguraUtil) + " 58 re f");
                // This 5-point strip shares the bar's lower-left corner, so it covers the bar's
                // bottom edge.
                pagina.Comandos.Add("0.02 0.75 0.55 rg " + F(margem) + " " + F(757.89) + " " + F(larguraUtil) + " 5 re f");
                Texto(pagina, 42, 784.89, titulo, 18, true, "1 1 1");
                Texto(pagina, 42, 768.89, subtitulo, 8.5, false, "0.92 0.97 1");

                // KPIs executivos: visão geral, conformidade e não conformidade.
                double cardsX0 = margem;
                double cardsY = 693.89;
                // Four cards with three 10-point gaps: (1138.55 - 30) / 4 = 277.1375 points each,
                // filling the usable width exactly.
                double cardLargura = (larguraUtil - 30d) / 4d;
                double cardAltura = 54;

                Cartao(pagina, cardsX0, cardsY, cardLargura, cardAltura,
                    "TOTAL", totalExportado.ToString(CultureInfo.CurrentCulture),
                    "0.93 0.96 0.98", "0.07 0.19 0.29");
                Cartao(pagina, cardsX0 + cardLargura + 10, cardsY, cardLargura, cardAltura,
                    "CONFORMES", conformes.ToString(CultureInfo.CurrentCulture),
                    "0.88 0.97 0.91", "0.05 0.45 0.20");
                Cartao(pagina, cardsX0 + ((cardLargura + 10) * 2), cardsY, cardLargura, cardAltura,
                    "ATENÇÃO", alerta.ToString(CultureInfo.CurrentCulture),
                    "1.00 0.96 0.82", "0.63 0.38 0.00");
                Cartao(pagina, cardsX0 + ((cardLargura + 10) * 3), cardsY, cardLargura, cardAltura,
                    "NÃO CONFORMES", naoConformes.ToString(CultureInfo.CurrentCulture),
                    "1.00 0.88 0.88", "0.68 0.05 0.08");

                // The header row's bottom sits 10 points below the cards: 693.89 - 10 - 30 =
                // 653.89.
                double y = cardsY - 10 - alturaCabecalho;
                DesenharLinhaTabela(pagina, margem, y, alturaCabecalho, larguras, cabecalhos, true, -1, indiceStatus);

                // Slices the records for page p: at 21 per page, page index 1 draws records 21
                // through 41, and fim clamps the last page.
                int inicio = p * linhasPorPagina;
                int fim = Math.Min(registros.Count, inicio + linhasPorPagina);
                for (int i = inicio; i < fim; i++)
                {
                    // Row k on the page, counting from 1, has its bottom edge k × 28 below the
                    // header's bottom, so the first row is at 625.89.
                    double yLinha = y - (alturaLinha * (i - inicio + 1));
                    // Passes the global index i, so the striping alternates continuously across
                    // pages instead of restarting on each one.
                    DesenharLinhaTabela(
                        pagina,
                        margem,
                        yLinha,
                        alturaLinha,
                        larguras,
                        registros[i],
                        false,
                        i,
                        indiceStatus);
                }

                // A grey 0.5-point rule at y 38 between the margins separates the footer text,
                // which is drawn at y 25.
                pagina.Comandos.Add("0.85 0.89 0.92 RG 0.5 w " + F(margem) + " 38 m " + F(larguraPagina - margem) + " 38 l S");

                if (!string.IsNullOrWhiteSpace(rodape))
                {
                    Texto(pagina, margem, 25, rodape, 7.5, false, "0.35 0.43 0.50");
                }

                // The page number starts at a fixed 116 points from the right edge and is not
                // measured from its text width.
                Texto(pagina, larguraPagina - 116, 25, "Página " + (p + 1).ToString(CultureInfo.CurrentCulture) + " de " + paginas.ToString(CultureInfo.CurrentCulture), 7.5, false, "0.35 0.43 0.50");
                comandosPaginas.Add(pagina);
            }

            // The file is created only after every page has been built in memory.
            GravarPdf(caminho, comandosPaginas, larguraPagina, alturaPagina);
        }

        /// <summary>
        /// Returns the first header containing situação, situacao or resultado, ignoring case, so a
        /// later matching column is never used. Returns -1 when the headers are null or none match.
        /// </summary>
        private static int EncontrarIndiceStatus(IReadOnlyList<string> cabecalhos)
        {
            if (cabecalhos == null)
            {
                return -1;
            }

            for (int i = 0; i < cabecalhos.Count; i++)
            {
                string cabecalho = cabecalhos[i] ?? string.Empty;
                if (cabecalho.IndexOf("situação", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cabecalho.IndexOf("situacao", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cabecalho.IndexOf("resultado", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Accents are stripped and the text upper-cased, so "Não atende" matches "NAO ATENDE".
        /// Negative keywords are checked first, so text holding both "ERRO" and "ALERTA" gives 0.
        /// Matching is by substring, so "REPROV" covers REPROVADO and REPROVADA.
        /// </summary>
        private static int ClassificarStatus(string status)
        {
            string texto = RemoverAcentos(status ?? string.Empty).ToUpperInvariant();

            if (texto.Contains("NAO ATENDE") ||
                texto.Contains("NAO OK") ||
                texto.Contains("REPROV") ||
                texto.Contains("ERRO"))
            {
                return 0;
            }

            if (texto.Contains("ATENCAO") ||
                texto.Contains("PENDENTE") ||
                texto.Contains("ALERTA"))
            {
                return 1;
            }

            return 2;
        }

        /// <summary>
        /// Draws the fill, then a thin grey outline, then the label near the top and the value in
        /// 18-point bold near the bottom. The fill must come first because later operators paint
        /// over earlier ones.
        /// </summary>
        private static void Cartao(Pagina pagina, double x, double y, double largura, double altura, string rotulo, string valor, string fundo, string textoCor)
        {
            pagina.Comandos.Add(fundo + " rg " + F(x) + " " + F(y) + " " + F(largura) + " " + F(altura) + " re f");
            pagina.Comandos.Add("0.78 0.84 0.89 RG 0.6 w " + F(x) + " " + F(y) + " " + F(largura) + " " + F(altura) + " re S");
            Texto(pagina, x + 12, y + altura - 18, rotulo, 8, true, textoCor);
            Texto(pagina, x + 12, y + 13, valor, 18, true, textoCor);
        }

        private static void DesenharLinhaTabela(
            Pagina pagina,
            double xInicial,
            double y,
            double altura,
            List<double> larguras,
            IReadOnlyList<string> valores,
            bool cabecalho,
            int indice,
            int indiceStatus)
        {
            double x = xInicial;

            // Header rows, and rows whose status cell is missing, keep 2 and get plain striping.
            int classificacaoStatus = 2;
            if (!cabecalho && indiceStatus >= 0 && valores != null && indiceStatus < valores.Count)
            {
                classificacaoStatus = ClassificarStatus(valores[indiceStatus]);
            }

            // The status tint takes priority over striping: not-conforming rows are red, attention
            // rows amber, and the rest alternate by even or odd global index.
            string fundo = cabecalho
                ? "0.07 0.19 0.29"
                : classificacaoStatus == 0
                    ? "1.00 0.90 0.90"
                    : classificacaoStatus == 1
                        ? "1.00 0.97 0.86"
                        : (indice % 2 == 0 ? "0.96 0.98 0.99" : "0.91 0.95 0.97");

            // One rectangle spanning the full table width fills the row before the cells are
            // outlined, so borders and text stay on top.
            pagina.Comandos.Add(fundo + " rg " + F(xInicial) + " " + F(y) + " " + F(larguras.Sum()) + " " + F(altura) + " re f");
            for (int c = 0; c < larguras.Count; c++)
            {
                // Grade discreta: preserva o visual de tabela sem ficar pesada.
                pagina.Comandos.Add("0.58 0.67 0.74 RG 0.35 w " + F(x) + " " + F(y) + " " + F(larguras[c]) + " " + F(altura) + " re S");
                // Missing or null cells print blank; valores itself must be non-null here.
                string valor = c < valores.Count ? valores[c] ?? string.Empty : string.Empty;
                // Truncation uses the same font size as the drawing, so Encurtar's estimate
                // matches the centring estimate below.
                string texto = Encurtar(valor, larguras[c], cabecalho ? 9.2 : 8.5);

                // A coluna de situação recebe uma pílula colorida conforme o status.
                bool celulaStatus = !cabecalho && c == indiceStatus;
                if (celulaStatus)
                {
                    string corPilula = classificacaoStatus == 1
                        ? "0.78 0.47 0.00"
                        : classificacaoStatus == 0
                            ? "0.75 0.06 0.10"
                            : "0.05 0.45 0.20";

                    // The pill is inset 2 points left and right and 3 top and bottom inside the
                    // cell; its text is then drawn in bold white.
                    pagina.Comandos.Add(corPilula + " rg " + F(x + 2) + " " + F(y + 3) + " " + F(larguras[c] - 4) + " " + F(altura - 6) + " re f");
                }

                // Centralização estimada do texto no sistema de coordenadas da página.
                double larguraTextoEstimada = texto.Length * (cabecalho ? 9.2 : 8.5) * 0.50;
                // Centres horizontally, never closer than 3 points to the left border; 42.5 points
                // of text in a 100-point cell starts at x + 28.75.
                double xTexto = x + Math.Max(3, (larguras[c] - larguraTextoEstimada) / 2.0);
                // Centres the baseline roughly: (28 - 8.5) / 2 - 0.5 = 9.25 above a data row's
                // bottom, and 9.9 for the 30-point header, with a floor of 5.
                double yTexto = y + Math.Max(5, (altura - (cabecalho ? 9.2 : 8.5)) / 2.0 - 0.5);
                Texto(
                    pagina,
                    xTexto,
                    yTexto,
                    texto,
                    cabecalho ? 9.2 : 8.5,
                    cabecalho || celulaStatus,
                    cabecalho || celulaStatus ? "1 1 1" : "0.04 0.08 0.12");
                x += larguras[c];
            }
        }

        /// <summary>
        /// Missing or non-positive weights become 1, then the widths are scaled to sum to
        /// larguraUtil. E.g. 1138.55 with weights [2, 0, 1] becomes [2, 1, 1] with sum 4, giving
        /// 569.275, 284.6375 and 284.6375. With quantidade 0 the list is empty and no division
        /// runs.
        /// </summary>
        private static List<double> CalcularLarguras(double larguraUtil, int quantidade, IReadOnlyList<double> relativas)
        {
            List<double> brutas = new List<double>();
            for (int i = 0; i < quantidade; i++)
            {
                double valor = relativas != null && i < relativas.Count && relativas[i] > 0 ? relativas[i] : 1;
                brutas.Add(valor);
            }

            double soma = brutas.Sum();
            return brutas.Select(x => larguraUtil * x / soma).ToList();
        }

        /// <summary>
        /// Capacity is width / (font × 0.5) characters, at least 3; longer text keeps max - 1
        /// characters plus "...". E.g. 100 points at 8.5 gives 23, so a 30-character text becomes
        /// its first 22 characters plus "...".
        /// </summary>
        private static string Encurtar(string texto, double largura, double fonte)
        {
            if (string.IsNullOrWhiteSpace(texto))
            {
                return string.Empty;
            }

            int max = Math.Max(3, (int)Math.Floor(largura / (fonte * 0.50)));
            return texto.Length <= max ? texto : texto.Substring(0, Math.Max(1, max - 1)) + "...";
        }

        private static void Texto(Pagina pagina, double x, double y, string texto, double tamanho, bool negrito, string cor)
        {
            // F1 and F2 are the regular and bold Helvetica names that every page's resources map
            // to objects 3 and 4. Tm places the baseline start at x, y with no rotation or
            // scaling.
            pagina.Comandos.Add("BT " + cor + " rg /" + (negrito ? "F2" : "F1") + " " + F(tamanho) + " Tf 1 0 0 1 " + F(x) + " " + F(y) + " Tm (" + Pdf(texto) + ") Tj ET");
        }

        /// <summary>
        /// Object n is objetos[n - 1], so insertion order fixes the numbering: 1 catalog, 2 page
        /// tree, 3 and 4 fonts, then page i at 5 + 2i and its content at 6 + 2i. E.g. two pages
        /// give Kids "5 0 R 7 0 R", contents 6 and 8, and /Size 9.
        /// </summary>
        private static void GravarPdf(string caminho, List<Pagina> paginas, double largura, double altura)
        {
            List<byte[]> objetos = new List<byte[]>();
            objetos.Add(Bytes("<< /Type /Catalog /Pages 2 0 R >>"));
            StringBuilder kids = new StringBuilder();
            for (int i = 0; i < paginas.Count; i++)
            {
                kids.Append((5 + i * 2).ToString(CultureInfo.InvariantCulture) + " 0 R ");
            }
            objetos.Add(Bytes("<< /Type /Pages /Kids [" + kids + "] /Count " + paginas.Count.ToString(CultureInfo.InvariantCulture) + " >>"));
            objetos.Add(Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objetos.Add(Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));

            for (int i = 0; i < paginas.Count; i++)
            {
                int paginaObj = 5 + i * 2;
                int contentsObj = 6 + i * 2;
                objetos.Add(Bytes("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + F(largura) + " " + F(altura) + "] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents " + contentsObj.ToString(CultureInfo.InvariantCulture) + " 0 R >>"));
                // /Length comes from the encoded byte array, so it counts the bytes actually
                // written, not characters.
                byte[] conteudo = Bytes(string.Join("\n", paginas[i].Comandos));
                using (MemoryStream ms = new MemoryStream())
                {
                    byte[] header = Bytes("<< /Length " + conteudo.Length.ToString(CultureInfo.InvariantCulture) + " >>\nstream\n");
                    ms.Write(header, 0, header.Length);
                    ms.Write(conteudo, 0, conteudo.Length);
                    byte[] footer = Bytes("\nendstream");
                    ms.Write(footer, 0, footer.Length);
                    objetos.Add(ms.ToArray());
                }
            }

            using (FileStream fs = new FileStream(caminho, FileMode.Create, FileAccess.Write))
            {
                byte[] header = Encoding.ASCII.GetBytes("%PDF-1.4\n%SCE\n");
                fs.Write(header, 0, header.Length);
                // The leading 0 fills slot 0, so offsets[n] is object n's byte position; the xref
                // loop starts at 1 to skip it.
                List<long> offsets = new List<long> { 0 };
                for (int i = 0; i < objetos.Count; i++)
                {
                    // The position is recorded before "n 0 obj" because an xref entry must point
                    // at the object header.
                    offsets.Add(fs.Position);
                    byte[] objHeader = Encoding.ASCII.GetBytes((i + 1).ToString(CultureInfo.InvariantCulture) + " 0 obj\n");
                    fs.Write(objHeader, 0, objHeader.Length);
                    fs.Write(objetos[i], 0, objetos[i].Length);
                    byte[] objFooter = Encoding.ASCII.GetBytes("\nendobj\n");
                    fs.Write(objFooter, 0, objFooter.Length);
                }
                long xref = fs.Position;
                // Entry 0 is the required free-list head with generation 65535; it is included in
                // the count, hence objetos.Count + 1.
                byte[] xrefHeader = Encoding.ASCII.GetBytes("xref\n0 " + (objetos.Count + 1).ToString(CultureInfo.InvariantCulture) + "\n0000000000 65535 f \n");
                fs.Write(xrefHeader, 0, xrefHeader.Length);
                for (int i = 1; i < offsets.Count; i++)
                {
                    // Each entry is a 10-digit zero-padded offset, generation 00000 and "n",
                    // ending in a space and newline for 20 bytes in all.
                    byte[] linha = Encoding.ASCII.GetBytes(offsets[i].ToString("0000000000", CultureInfo.InvariantCulture) + " 00000 n \n");
                    fs.Write(linha, 0, linha.Length);
                }
                // startxref holds the byte position of the xref keyword, so readers can find the
                // table from the end of the file.
                byte[] trailer = Encoding.ASCII.GetBytes("trailer\n<< /Size " + (objetos.Count + 1).ToString(CultureInfo.InvariantCulture) + " /Root 1 0 R >>\nstartxref\n" + xref.ToString(CultureInfo.InvariantCulture) + "\n%%EOF");
                fs.Write(trailer, 0, trailer.Length);
            }
        }

        private static byte[] Bytes(string valor)
        {
            // Uses code page 1252 to match the fonts' WinAnsiEncoding; if that encoding cannot be
            // obtained, it falls back to ASCII of the accent-stripped text.
            try { return Encoding.GetEncoding(1252).GetBytes(valor ?? string.Empty); }
            catch { return Encoding.ASCII.GetBytes(RemoverAcentos(valor ?? string.Empty)); }
        }

        private static string Pdf(string valor)
        {
            if (string.IsNullOrEmpty(valor)) { return string.Empty; }
            // Backslash is escaped before the parentheses so the backslashes added for ( and ) are
            // not doubled. Line breaks become spaces because each string is a single Tj literal,
            // and a few symbols become ASCII look-alikes, such as "≤" to "<=".
            return valor.Replace("²", "2").Replace("Ø", "D").Replace("ρ", "p")
                .Replace("≤", "<=").Replace("≥", ">=").Replace("–", "-").Replace("—", "-")
                .Replace("\\", "\\\\").Replace("(", "\\(")
                .Replace(")", "\\)").Replace("\r", " ").Replace("\n", " ");
        }

        private static string RemoverAcentos(string texto)
        {
            // Decomposes to FormD, drops the non-spacing marks and recomposes, so "ç" becomes "c"
            // and "ã" becomes "a"; characters without a decomposition pass through unchanged.
            string formato = texto.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();
            foreach (char c in formato)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) { sb.Append(c); }
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        private static string F(double valor)
        {
            // Invariant culture forces "." as the decimal separator that PDF numbers need, even
            // where the culture uses a comma. Up to three decimals are kept and trailing zeros
            // dropped, so 26 becomes "26" and 1138.55 stays "1138.55".
            return valor.ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
