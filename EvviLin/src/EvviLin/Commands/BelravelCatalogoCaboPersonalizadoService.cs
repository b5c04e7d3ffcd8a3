/*
 * Saves and loads user-defined cable catalogs as small text files in one folder under My
 * Documents, one BelravelCaboCatalogoItem per file. Salvar writes a header line and then key=value
 * lines, with the diameter tables packed as "key:value" pairs joined by ';'. Carregar reverses
 * this, and CarregarTodos gathers every file that passes validation. Escapar/Desescapar and
 * Numero/TentarNumero form matched pairs used on both sides, so a change to one must be mirrored
 * in the other.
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
    /// Lê/grava catálogos personalizados de cabos em arquivos .scecabo.
    /// </summary>
    internal static class BelravelCatalogoCaboPersonalizadoService
    {
        /// <summary>
        /// This must be the first line of every file; Carregar trims that line, compares it
        /// ignoring case and rejects any file without it.
        /// </summary>
        private const string Cabecalho = "BELRAVEL_CABO_PERSONALIZADO_V1";

        public static string PastaCatalogos => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "BELRAVEL Electric Tools",
            "Catalogos de Cabos");

        /// <summary>
        /// Only the top folder is scanned. An exception stops the scan, and whatever was loaded so
        /// far is still returned, sorted by Nome ignoring case.
        /// </summary>
        public static List<BelravelCaboCatalogoItem> CarregarTodos()
        {
            var resultado = new List<BelravelCaboCatalogoItem>();
            try
            {
                if (!Directory.Exists(PastaCatalogos)) return resultado;
                foreach (string arquivo in Directory.GetFiles(PastaCatalogos, "*.scecabo", SearchOption.TopDirectoryOnly))
                {
                    BelravelCaboCatalogoItem item = Carregar(arquivo);
                    if (item != null) resultado.Add(item);
                }
            }
            catch
            {
                // Catálogo personalizado não deve derrubar a janela.
            }

            return resultado
                .OrderBy(x => x.Nome, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static string Salvar(BelravelCaboCatalogoItem item)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            Directory.CreateDirectory(PastaCatalogos);

            // The file name depends only on manufacturer, product line and pole type, so saving
            // another item with the same three values overwrites the earlier file; for example
            // "F", "L" and unipolar give F_L_Unipolar.scecabo.
            string nomeBase = (item.Fabricante ?? "Fabricante") + "_" + (item.LinhaProduto ?? "Cabo") + "_" + (item.Multipolar ? "Multipolar" : "Unipolar");
            string arquivo = Path.Combine(PastaCatalogos, LimparNomeArquivo(nomeBase) + ".scecabo");

            var sb = new StringBuilder();
            sb.AppendLine(Cabecalho);
            sb.AppendLine("Fabricante=" + Escapar(item.Fabricante));
            sb.AppendLine("Linha=" + Escapar(item.LinhaProduto));
            sb.AppendLine("Isolacao=" + Escapar(item.MaterialIsolacao));
            sb.AppendLine("ClasseTensao=" + Escapar(item.ClasseTensao));
            sb.AppendLine("Multipolar=" + (item.Multipolar ? "1" : "0"));

            // Entries are sorted by key so the output is stable, and a null dictionary writes an
            // empty field. For example {2.5→7, 1.5→6.2} becomes "1.5:6.2;2.5:7".
            string secoes = item.DiametroExternoPorSecaoMm == null
                ? string.Empty
                : string.Join(";", item.DiametroExternoPorSecaoMm
                    .OrderBy(x => x.Key)
                    .Select(x => Numero(x.Key) + ":" + Numero(x.Value)));

            string formacoes = item.DiametroExternoMultipolarPorFormacaoMm == null
                ? string.Empty
                : string.Join(";", item.DiametroExternoMultipolarPorFormacaoMm
                    .OrderBy(x => x.Key)
                    .Select(x => Escapar(x.Key) + ":" + Numero(x.Value)));

            sb.AppendLine("Secoes=" + secoes);
            sb.AppendLine("Formacoes=" + formacoes);

            // Written as UTF-8 with a byte order mark, replacing any existing file of that name.
            File.WriteAllText(arquivo, sb.ToString(), new UTF8Encoding(true));
            return arquivo;
        }

        private static BelravelCaboCatalogoItem Carregar(string arquivo)
        {
            try
            {
                string[] linhas = File.ReadAllLines(arquivo, Encoding.UTF8);
                if (linhas.Length == 0 || !string.Equals(linhas[0].Trim(), Cabecalho, StringComparison.OrdinalIgnoreCase))
                    return null;

                // Each line is split at its first '=', because Escapar turns '=' inside values
                // into "\=" and keys never contain '='. A repeated key makes ToDictionary throw,
                // and the catch then returns null.
                var campos = linhas
                    .Skip(1)
                    .Where(x => x.Contains("="))
                    .Select(x => new { Pos = x.IndexOf('='), Texto = x })
                    .ToDictionary(
                        x => x.Texto.Substring(0, x.Pos).Trim(),
                        x => x.Texto.Substring(x.Pos + 1).Trim(),
                        StringComparer.OrdinalIgnoreCase);

                string fabricante = LerCampo(campos, "Fabricante");
                string linha = LerCampo(campos, "Linha");
                string isolacao = LerCampo(campos, "Isolacao");
                string classe = LerCampo(campos, "ClasseTensao");
                // Only the exact text "1" means multipolar; any other value, or a missing field,
                // reads as unipolar.
                bool multipolar = LerCampo(campos, "Multipolar") == "1";
                Dictionary<double, double> secoes = ParseSecoes(LerCampo(campos, "Secoes"));
                Dictionary<string, double> formacoes = ParseFormacoes(LerCampo(campos, "Formacoes"));

                // A unipolar cable needs at least one section diameter, and a multipolar one needs
                // a formation or a section entry; otherwise the file is ignored.
                if (!multipolar && secoes.Count == 0) return null;
                if (multipolar && formacoes.Count == 0 && secoes.Count == 0) return null;

                // Items from files carry InvalidElementId and a suffixed name, for example "F — L
                // — UN (Personalizado)".
                return new BelravelCaboCatalogoItem
                {
                    TipoRevitId = Autodesk.Revit.DB.ElementId.InvalidElementId,
                    Nome = fabricante + " — " + linha + (multipolar ? " — MP (Personalizado)" : " — UN (Personalizado)"),
                    Fabricante = fabricante,
                    LinhaProduto = linha,
                    MaterialIsolacao = isolacao,
                    ClasseTensao = classe,
                    Multipolar = multipolar,
                    Conservador = false,
                    FonteRevit = "Catálogo personalizado do usuário: " + arquivo,
                    DiametroExternoPorSecaoMm = secoes,
                    DiametroExternoMultipolarPorFormacaoMm = formacoes
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Each pair must split into exactly two parts at ':' with both numbers positive, or it is
        /// skipped; a repeated section keeps its last diameter. For example "1.5:6.2;0:5;x" yields
        /// only 1.5→6.2.
        /// </summary>
        private static Dictionary<double, double> ParseSecoes(string texto)
        {
            var resultado = new Dictionary<double, double>();
            foreach (string parte in (texto ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] v = parte.Split(':');
                if (v.Length != 2) continue;
                if (TentarNumero(v[0], out double secao) && TentarNumero(v[1], out double diametro) && secao > 0 && diametro > 0)
                    resultado[secao] = diametro;
            }
            return resultado;
        }

        private static Dictionary<string, double> ParseFormacoes(string texto)
        {
            var resultado = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (string parte in (texto ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting at the last ':' lets a formation name contain ':'; pos <= 0 rejects
                // parts with no ':' or with an empty name.
                int pos = parte.LastIndexOf(':');
                if (pos <= 0) continue;
                string formacao = Desescapar(parte.Substring(0, pos));
                string diametroTxt = parte.Substring(pos + 1);
                if (!string.IsNullOrWhiteSpace(formacao) && TentarNumero(diametroTxt, out double diametro) && diametro > 0)
                    resultado[formacao] = diametro;
            }
            return resultado;
        }

        private static bool TentarNumero(string texto, out double valor)
        {
            // Commas become dots before invariant parsing, so "2,5" and "2.5" both read as 2.5.
            return double.TryParse((texto ?? string.Empty).Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out valor);
        }

        private static string Numero(double valor)
        {
            // Invariant culture with up to 16 optional decimals, so 10 is written "10" and 2.5
            // "2.5", never with a comma.
            return valor.ToString("0.################", CultureInfo.InvariantCulture);
        }

        private static string LerCampo(IDictionary<string, string> campos, string nome)
        {
            return campos.TryGetValue(nome, out string valor) ? Desescapar(valor) : string.Empty;
        }

        private static string Escapar(string texto)
        {
            // Line breaks become spaces so a value stays on its own line; backslashes are doubled
            // and '=' becomes "\=", which Desescapar undoes.
            return (texto ?? string.Empty).Replace("\\", "\\\\").Replace("\r", " ").Replace("\n", " ").Replace("=", "\\=");
        }

        private static string Desescapar(string texto)
        {
            return (texto ?? string.Empty).Replace("\\=", "=").Replace("\\\\", "\\");
        }

        private static string LimparNomeArquivo(string nome)
        {
            string limpo = nome ?? "Catalogo";
            foreach (char c in Path.GetInvalidFileNameChars()) limpo = limpo.Replace(c, '_');
            return limpo;
        }
    }
}
