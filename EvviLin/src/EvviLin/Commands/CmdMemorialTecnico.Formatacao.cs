/*
 * Formatting helpers for the technical report. They cover escaping text for HTML, stripping
 * accents for phrase comparisons, writing and reading numbers in the current culture, and
 * shortening text. Others build circuit sort keys, quote CSV fields, clean file names and find an
 * installed Edge or Chrome executable. The methods are independent statics. Formatar and
 * ParseLabelNumber form a pair: the parser reads back the leading number of a label written with
 * the same culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdMemorialTecnico : IExternalCommand
    {
        // Mesmo schema (e GUID) da fiação gravada pelo CmdFiação e lida pelo CmdEletrocalhas.
        private static readonly Guid BELRAVEL_FIACAO_QUANT_SCHEMA_GUID = CmdEletrocalhas.BELRAVEL_FIACAO_QUANT_SCHEMA_GUID;

        private static string H(string texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return string.Empty;
            }

            // The ampersand is replaced first so the entities added afterwards are not escaped
            // again: a<b becomes a&lt;b, not a&amp;lt;b.
            return texto.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }

        private static string Normalizar(string texto)
        {
            // Maiúsculas sem acentos; os espaços ficam, pois os textos são comparados por frases ("NAO CONFORME").
            string decomposto = (texto ?? string.Empty).ToUpperInvariant().Normalize(System.Text.NormalizationForm.FormD);
            // After upper-casing, FormD splits a letter such as Ã into A plus a combining tilde;
            // dropping the non-spacing marks and recomposing turns "ção" into CAO.
            return new string(decomposto.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray())
                .Normalize(System.Text.NormalizationForm.FormC);
        }

        /// <summary>
        /// The panel a feeder feeds: its destination panel, or its description when that is empty.
        /// </summary>
        private static string PainelAlimentado(CircuitoInfo c)
        {
            return !string.IsNullOrWhiteSpace(c.PainelDestino) ? c.PainelDestino : c.Descricao;
        }

        private static string Formatar(double valor, int casas)
        {
            // The N format adds group separators, so under a Brazilian culture 1234.5 with two
            // places gives 1.234,50.
            return valor.ToString("N" + casas.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
        }

        private static string Num(double valor, int casas)
        {
            // Sem zeros à direita: 0,8 e não 0,800.
            return valor.ToString(casas > 0 ? "0." + new string('#', casas) : "0", CultureInfo.CurrentCulture);
        }

        private static string NumUnidade(double valor, string unidade, int casas)
        {
            return Formatar(valor, casas) + " " + unidade;
        }

        private static string FormatarPotencia(double va)
        {
            // The threshold uses the absolute value, so negative powers switch units too; under a
            // Brazilian culture 1500 gives 1,50 kVA and 999 gives 999 VA.
            if (Math.Abs(va) >= 1000.0)
            {
                return Formatar(va / 1000.0, 2) + " kVA";
            }

            return Formatar(va, 0) + " VA";
        }

        private static double ParseLabelNumber(string rotulo)
        {
            // Lê o número no início do rótulo montado por Formatar, por exemplo "2,50 mm²".
            string numero = (rotulo ?? string.Empty).Trim().Split(' ')[0];
            double valor;
            // NumberStyles.Number accepts the group separators Formatar writes; an empty or
            // unparsable first word yields 0.
            if (double.TryParse(numero, NumberStyles.Number, CultureInfo.CurrentCulture, out valor))
            {
                return valor;
            }

            return 0;
        }

        private static string Resumir(string texto, int maximo)
        {
            string t = (texto ?? string.Empty).Trim();
            if (t.Length <= maximo)
            {
                return t;
            }

            // Keeps maximo minus one characters so the ellipsis brings the length to at most
            // maximo: with maximo 10, a 15-character text keeps 9 characters plus the ellipsis.
            return t.Substring(0, Math.Max(0, maximo - 1)).TrimEnd() + "…";
        }

        private static string SistemaParaExibicao(string sistema)
        {
            // Collapses any run of spaces, tabs or line breaks into one space.
            return Regex.Replace(sistema ?? string.Empty, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Example: 12A becomes 00000012A and 1,3 becomes 00000001,00000003.
        /// </summary>
        private static string ChaveCircuito(string numero)
        {
            // Números com zeros à esquerda ordenam 2 antes de 10 e mantêm "1,3" e "12A" juntos do seu número.
            return Regex.Replace((numero ?? string.Empty).Trim().ToUpperInvariant(), @"\d+", m => m.Value.PadLeft(8, '0'));
        }

        private static string Csv(params string[] valores)
        {
            // Fields are separated by semicolons and always quoted, with inner quotes doubled: a"b
            // is written as "a""b", and null as an empty quoted field.
            return string.Join(";", valores.Select(s => "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\""));
        }

        private static string LimparNomeArquivo(string nome)
        {
            string limpo = (nome ?? string.Empty).Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                limpo = limpo.Replace(c, '_');
            }

            // Invalid characters are replaced one for one, so the length is kept; a name that is
            // blank after trimming falls back to Projeto.
            return string.IsNullOrWhiteSpace(limpo) ? "Projeto" : limpo;
        }

        private static string LocalizarNavegadorChromium()
        {
            // Edge is looked up in the x86 Program Files folder first, Chrome in the other Program
            // Files folder first.
            var candidatos = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe")
            };

            // Edge antes do Chrome; null quando nenhum está instalado.
            return candidatos.FirstOrDefault(File.Exists);
        }

        private static string ObterFamiliaTipo(Element e)
        {
            return CmdCircuitarAmbiente.ObterFamiliaTipo(e);
        }
    }
}
