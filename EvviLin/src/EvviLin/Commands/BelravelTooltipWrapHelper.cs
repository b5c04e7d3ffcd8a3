#nullable enable
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Data;

namespace EvviLin.Commands
{
    /// <summary>
    /// Utilitário de binding que re-quebra o texto do tooltip a cada 90 caracteres,
    /// garantindo que nenhuma linha exceda esse tamanho.
    /// </summary>
    internal static class BelravelTooltipWrapHelper
    {
        /// <summary>
        /// One shared instance serves every binding; the converter keeps no state between calls.
        /// </summary>
        private static readonly IValueConverter _conversor = new BelravelTooltipWrapConverter();

        /// <summary>
        /// Cria um Binding que aplica a re-quebra em 90 chars automaticamente, preservando
        /// as quebras de linha originais do texto.
        /// </summary>
        public static Binding CriarBinding(string caminho) =>
            new(caminho) { Converter = _conversor };

        /// <summary>
        /// Cria um Binding com StringFormat (ex.: "{0}%")
        /// que reaplica o StringFormat após a re-quebra.
        /// </summary>
        public static Binding CriarBindingFormatada(string caminho, string stringFormat) =>
            new(caminho) { Converter = _conversor, StringFormat = stringFormat };

        private sealed class BelravelTooltipWrapConverter : IValueConverter
        {
            private const int LimiteCaracteresPorLinha = 90;

            /// <summary>
            /// WPF applies the binding's StringFormat to this converter's output, so formats such
            /// as "{0}%" act on the already wrapped string.
            /// </summary>
            public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
            {
                string texto = value == null ? string.Empty : value.ToString()!;
                // Null becomes an empty string, and whitespace-only text is returned as-is without
                // splitting.
                if (string.IsNullOrWhiteSpace(texto)) return texto;

                // Normaliza o texto do binding em linhas lógicas; cada linha pode exceder o
                // limite e será re-quebrada em chunks de até 90 chars (preservando a linha original).
                var paragrafos = texto.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
                var resultado = new StringBuilder();
                for (int i = 0; i < paragrafos.Length; i++)
                {
                    // AppendLine writes Environment.NewLine, so breaks that came in as "\n" or
                    // "\r" go out as the platform newline.
                    if (i > 0) resultado.AppendLine();
                    resultado.Append(QuebrarParagrafo(paragrafos[i], LimiteCaracteresPorLinha));
                }
                return resultado.ToString();
            }

            /// <summary>
            /// Returns the wrapped text unchanged, inserted line breaks included.
            /// </summary>
            public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture) => value!;

            /// <summary>Quebra um parágrafo longo em chunks não-vazios de até <paramref name="limite"/> chars,
            /// priorizando palavras inteiras. Palavras que excedam o limite são
            /// divididas em múltiplas linhas completas de 90 chars cada para garantir que nenhuma linha
            /// exceda o limite.</summary>
            private static string QuebrarParagrafo(string texto, int limite)
            {
                // Short or blank paragraphs come back untouched, including leading spaces. Only
                // paragraphs over the limit are trimmed and have their runs of whitespace
                // collapsed to single spaces.
                if (string.IsNullOrWhiteSpace(texto) || texto.Length <= limite) return texto;

                // Divide por espaços e rejunta, priorizando manter palavras inteiras.
                var palavras = Regex.Split(texto.Trim(), @"\s+");
                var linhas = new StringBuilder();
                int linhaAtual = 0;

                foreach (var palavra in palavras)
                {
                    string p = palavra ?? string.Empty;
                    // Splitting trimmed, non-blank text yields no empty pieces, so this guard only
                    // skips null or empty entries.
                    if (p.Length == 0) continue;

                    if (p.Length > limite)
                    {
                        // Palavra sozinha maior que o limite: força quebra completa de 90 chars
                        // para garantir que nenhuma linha exceda o limite, só fecha a linha
                        // atual se houver conteúdo nela.
                        if (linhaAtual > 0)
                        {
                            linhas.AppendLine();
                            linhaAtual = 0;
                        }

                        // Segmenta em chunks de até `limite` caracteres, um por linha,
                        // em vez de fazer uma única linha longa.
                        int idx = 0;
                        while (idx < p.Length)
                        {
                            int tam = Math.Min(limite, p.Length - idx);
                            linhas.Append(p.Substring(idx, tam));
                            idx += tam;
                            if (idx < p.Length) linhas.AppendLine();
                        }
                        // The column after chunking is the length of the last chunk, so the next
                        // word can share its line. For 200 characters at limit 90 the chunks are
                        // 90, 90 and 20, giving 20; for 180 the remainder is 0, so it becomes 90
                        // and the next word starts a new line.
                        linhaAtual = p.Length % limite == 0 ? limite : p.Length % limite;
                        continue;
                    }

                    int tamAposAcrescimo = linhaAtual == 0 ? p.Length : p.Length + 1; // +1 para o espaço antes da palavra
                    // The cost counts the separating space. At column 85, a 5-letter word needs 91
                    // > 90, so it moves to a new line.
                    if (linhaAtual > 0 && linhaAtual + tamAposAcrescimo > limite)
                    {
                        linhas.AppendLine();
                        linhas.Append(p);
                        linhaAtual = p.Length;
                        continue;
                    }

                    if (linhaAtual > 0)
                    {
                        linhas.Append(' ');
                        linhaAtual++;
                    }
                    linhas.Append(p);
                    linhaAtual += p.Length;
                }

                return linhas.ToString();
            }
        }
    }
}
