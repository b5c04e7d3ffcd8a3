/*
 * Chooses residual-current (IDR) devices from a device catalogue for short-circuit circuit items,
 * and reads and writes that catalogue as semicolon-separated CSV. AplicarIdrsCircuitosCompativeis
 * first copies panel-level IDR choices onto matching feeder items. For TT items it filters and
 * ranks the preferred catalogue entries, and may fall back to entries not marked as imported. When
 * nothing fits, DiagnosticarIdrSemModelo explains why, and that text goes in the item's source
 * field. ImportarCsv and ExportarModeloCsv share SepararCsv and Csv for quoting, and the import
 * uses DblLocal and IntLocal for tolerant number parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// Applies the same filters as the selection in AplicarIdrsCircuitosCompativeis, one after
        /// another: sensitivity, current, poles, voltage, then type/class. It returns the message
        /// for the first filter that leaves no candidate. The last message is returned only when
        /// every filter still has a survivor.
        /// </summary>
        private static string DiagnosticarIdrSemModelo(
            IEnumerable<BelravelDispositivoCatalogoItem> candidatos,
            double corrente,
            int polos,
            double tensao,
            string tipoClasse,
            double sensibilidadeMa)
        {
            // Sensitivity matches within 0.01 mA, so a 30.005 mA entry counts for 30 mA. An
            // adjustable Vigi entry also counts when it supports the requested value.
            List<BelravelDispositivoCatalogoItem> lista = (candidatos ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>())
                .Where(x => Math.Abs(x.SensibilidadeMa - sensibilidadeMa) <= 0.01 ||
                            (EhIdrVigiAjustavel(x) && SensibilidadeVigiSuportada(x, sensibilidadeMa)))
                .ToList();
            if (lista.Count == 0) return "Sem modelo com a sensibilidade configurada";
            // The 0.001 A tolerance absorbs rounding, so a 40 A entry still covers a requested
            // 40.0005 A.
            if (!lista.Any(x => x.CorrenteA + 0.001 >= corrente))
                return "Sem solução diferencial integrada compatível para " + corrente.ToString("0.##", CultureInfo.CurrentCulture) +
                       " A — avaliar MCCB com proteção residual ou relé diferencial com toróide";
            if (polos > 0 && !lista.Any(x => x.CorrenteA + 0.001 >= corrente && x.Polos >= polos)) return "Não conforme — polos insuficientes";
            if (tensao > 0 && !lista.Any(x => x.CorrenteA + 0.001 >= corrente && x.Polos >= polos && (x.TensaoV <= 0 || x.TensaoV + 0.001 >= tensao)))
                return "Não conforme — tensão nominal insuficiente";
            // Checks a zero or negative pole or voltage requirement, or a catalogue voltage of
            // zero, as "no limit". This matches the selection filter.
            return !lista.Any(x => x.CorrenteA + 0.001 >= corrente && (polos <= 0 || x.Polos >= polos) &&
                                      (tensao <= 0 || x.TensaoV <= 0 || x.TensaoV + 0.001 >= tensao) &&
                                      TipoClasseIdrCompativel(x.TipoClasse, tipoClasse))
                ? "Não conforme — tipo/classe incompatível" : "Catálogo sem modelo compatível";
        }

        /// <summary>
        /// Updates each item's IDR catalogue fields in place and calls Atualizar after each change.
        /// All exceptions are caught and ignored, so one failure ends the loop silently and leaves
        /// earlier items with their new values.
        /// </summary>
        public static void AplicarIdrsCircuitosCompativeis(Document doc, IEnumerable<BelravelCurtoCircuitoItem> itens, IEnumerable<BelravelDpsPainelItem> paineis = null)
        {
            try
            {
                List<BelravelDpsPainelItem> listaPaineis = (paineis ?? Enumerable.Empty<BelravelDpsPainelItem>()).Where(x => x != null).ToList();
                // Keeps only entries whose trimmed category is "IDR", ignoring case.
                var todosComRelacionamentoIdr = Ler(doc).Where(x => x != null && string.Equals((x.Categoria ?? string.Empty).Trim(), "IDR", StringComparison.OrdinalIgnoreCase)).ToList();
                var candidatosPreferidos = FiltrarPorPreferencia(doc, todosComRelacionamentoIdr, "IDR").Where(x => x != null).ToList();
                string preferencia = ObterPreferenciaCatalogoIdr(doc);
                // Fallback is allowed only when the stored preference is none of the official,
                // complete or imported options.
                bool podeFallbackOficial = !string.Equals(preferencia, OpcaoCatalogoOficial, StringComparison.OrdinalIgnoreCase) &&
                                          !string.Equals(preferencia, OpcaoCatalogoCompleto, StringComparison.OrdinalIgnoreCase) &&
                                          !string.Equals(preferencia, OpcaoCatalogoImportado, StringComparison.OrdinalIgnoreCase);
                // Excludes entries whose origin is the imported marker, which ImportarCsv sets on
                // every row it reads.
                var oficial = todosComRelacionamentoIdr.Where(x => !string.Equals(x.OrigemDados, OpcaoCatalogoImportado, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (BelravelCurtoCircuitoItem item in itens ?? Enumerable.Empty<BelravelCurtoCircuitoItem>())
                {
                    if (item == null) continue;
                    // A feeder item whose panel matches a panel entry takes that panel's IDR
                    // fields as they are and skips the catalogue search. Names are compared after
                    // NormalizarCatalogo, so "QD-01" and "qd 01" both become "QD01".
                    if (item.EhAlimentadorProtecao && listaPaineis.Count > 0)
                    {
                        string nomePainel = NormalizarCatalogo(item.Painel);
                        BelravelDpsPainelItem idrPainel = listaPaineis.FirstOrDefault(p => NormalizarCatalogo(p.Painel) == nomePainel);
                        if (idrPainel != null)
                        {
                            item.FabricanteIdrCatalogo = idrPainel.FabricanteIdrCatalogo ?? string.Empty;
                            item.LinhaIdrCatalogo = idrPainel.LinhaIdrCatalogo ?? string.Empty;
                            item.ModeloIdrCatalogo = idrPainel.ModeloIdrCatalogo ?? string.Empty;
                            item.ClasseIdrCatalogo = idrPainel.ClasseIdrCatalogo ?? string.Empty;
                            item.FonteIdrCatalogo = idrPainel.FonteIdrCatalogo ?? string.Empty;
                            item.Atualizar();
                            continue;
                        }
                    }
                    // Only items with the TT IDR flag and a positive sensitivity are searched; all
                    // others keep their current fields.
                    if (item.UsaIdrTt && item.SensibilidadeIdrTtMa > 0)
                    {
                        // Uses the configured IDR current when it is above 0.0001 A, otherwise the
                        // breaker rating, never below zero. For example, configured 0 with a 32 A
                        // breaker gives 32 A.
                        double correnteMinima = Math.Max(0.0, item.CorrenteIdrConfiguradaA > 0.0001 ? item.CorrenteIdrConfiguradaA : item.DisjuntorNominalA);
                        int polosMinimos = Math.Max(0, item.Polos);
                        // Ranks survivors in this order: exact sensitivity before adjustable Vigi,
                        // then Vigi manufacturer or line, then model "iID", then the smallest
                        // current, poles and sensitivity. For a 30 mA, 32 A request, a 40 A
                        // exact-sensitivity unit beats a 25 mA-adjustable Vigi of 32 A.
                        Func<IEnumerable<BelravelDispositivoCatalogoItem>, BelravelDispositivoCatalogoItem> selecionar = candidatos => candidatos
                            .Where(x => Math.Abs(x.SensibilidadeMa - item.SensibilidadeIdrTtMa) <= 0.01 ||
                                        (EhIdrVigiAjustavel(x) && SensibilidadeVigiSuportada(x, item.SensibilidadeIdrTtMa)))
                            .Where(x => x.CorrenteA + 0.001 >= correnteMinima)
                            .Where(x => polosMinimos <= 0 || x.Polos >= polosMinimos)
                            .Where(x => item.TensaoV <= 0 || x.TensaoV <= 0 || x.TensaoV + 0.001 >= item.TensaoV)
                            .Where(x => TipoClasseIdrCompativel(x.TipoClasse, item.ClasseIdrTt))
                            .OrderBy(x => x.SensibilidadeMa > 0 && Math.Abs(x.SensibilidadeMa - item.SensibilidadeIdrTtMa) <= 0.01 ? 0 : 1)
                            .ThenBy(x => (string.Equals(x.Fabricante, "Vigi", StringComparison.OrdinalIgnoreCase) || string.Equals(x.Linha, "Vigi", StringComparison.OrdinalIgnoreCase) ? 0 : 1))
                            .ThenBy(x => string.Equals(x.Modelo ?? string.Empty, "iID", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                            .ThenBy(x => x.CorrenteA)
                            .ThenBy(x => x.Polos)
                            .ThenBy(x => x.SensibilidadeMa)
                            .FirstOrDefault();
                        BelravelDispositivoCatalogoItem melhor = selecionar.Invoke(candidatosPreferidos);
                        bool usouFallback = false;
                        // The fallback search runs only after the preferred set yields nothing,
                        // and usouFallback records that so the source text can say so.
                        if (melhor == null && podeFallbackOficial)
                        {
                            melhor = selecionar.Invoke(oficial);
                            usouFallback = melhor != null;
                        }
                        if (melhor == null)
                        {
                            item.FabricanteIdrCatalogo = string.Empty;
                            item.LinhaIdrCatalogo = string.Empty;
                            item.ModeloIdrCatalogo = string.Empty;
                            item.ClasseIdrCatalogo = string.Empty;
                            // The diagnosis runs on the official list when fallback was allowed,
                            // because that list was the last one searched.
                            item.FonteIdrCatalogo = DiagnosticarIdrSemModelo(podeFallbackOficial ? oficial : candidatosPreferidos,
                                                                             correnteMinima, polosMinimos, item.TensaoV,
                                                                             item.ClasseIdrTt, item.SensibilidadeIdrTtMa);
                            item.Atualizar();
                            continue;
                        }
                        item.FabricanteIdrCatalogo = melhor.Fabricante ?? string.Empty;
                        item.LinhaIdrCatalogo = melhor.Linha ?? string.Empty;
                        item.ModeloIdrCatalogo = melhor.Modelo ?? string.Empty;
                        item.ClasseIdrCatalogo = melhor.TipoClasse ?? string.Empty;
                        // The fallback text names the preference that failed before the usual
                        // source description.
                        item.FonteIdrCatalogo = usouFallback
                            ? "Preferência " + preferencia + " sem modelo compatível; fallback oficial — " + FormatarFonteCatalogo(melhor)
                            : FormatarFonteCatalogo(melhor);
                        item.Atualizar();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Throws FileNotFoundException for a blank or missing path and returns an empty list for
        /// an empty file. Blank lines and rows with a blank category are skipped. Polos defaults to
        /// 2, and each numeric column becomes 0 when it cannot be parsed.
        /// </summary>
        public static List<BelravelDispositivoCatalogoItem> ImportarCsv(string caminho)
        {
            if (string.IsNullOrWhiteSpace(caminho) || !File.Exists(caminho)) throw new FileNotFoundException("Arquivo de catálogo não encontrado.", caminho);
            string[] linhas = File.ReadAllLines(caminho, Encoding.UTF8);
            List<BelravelDispositivoCatalogoItem> resultado = new List<BelravelDispositivoCatalogoItem>();
            if (linhas.Length == 0) return resultado;
            int inicio = 0; List<string> cab = SepararCsv(linhas[0]);
            // The first line is a header only if one of its cells is "Categoria" (case and spaces
            // ignored). Otherwise it is read as data.
            bool temCabecalho = cab.Any(x => string.Equals((x ?? "").Trim(), "Categoria", StringComparison.OrdinalIgnoreCase));
            Dictionary<string, int> mapa = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // With duplicate header names, the last column wins, because later indices overwrite
            // earlier ones.
            if (temCabecalho) { for (int i = 0; i < cab.Count; i++) mapa[(cab[i] ?? "").Trim()] = i; inicio = 1; }
            for (int l = inicio; l < linhas.Length; l++)
            {
                if (string.IsNullOrWhiteSpace(linhas[l])) continue;
                List<string> c = SepararCsv(linhas[l]);
                Func<string, int, string> v = (nome, pos) => {
                    int i;
                    // Looks a column up by header name first. When the name is missing or out of
                    // range for this row, it uses the fixed position, and an empty string when
                    // that is out of range too.
                    return temCabecalho && mapa.TryGetValue(nome, out i) && i >= 0 && i < c.Count ? c[i] : (pos >= 0 && pos < c.Count ? c[pos] : string.Empty);
                };
                string con = v("Categoria", 0).Trim(); if (string.IsNullOrWhiteSpace(con)) continue;
                resultado.Add(new BelravelDispositivoCatalogoItem
                {
                    Categoria = con,
                    Fabricante = v("Fabricante",1),
                    Linha = v("Linha",2),
                    Modelo = v("Modelo",3),
                    Polos = IntLocal(v("Polos",4),2),
                    CorrenteA = DblLocal(v("CorrenteA",5)),
                    Curva = v("Curva",6),
                    IcnKa = DblLocal(v("IcnKa",7)),
                    TensaoV = DblLocal(v("TensaoV",8)),
                    TipoClasse = v("TipoClasse",9),
                    SensibilidadeMa = DblLocal(v("SensibilidadeMa",10)),
                    UcV = DblLocal(v("UcV",11)),
                    InKa = DblLocal(v("InKa",12)),
                    ImaxKa = DblLocal(v("ImaxKa",13)),
                    Fonte = v("Fonte",14),
                    UpV = DblLocal(v("UpV",15)),
                    ProtecaoRetaguardaMaxA = DblLocal(v("ProtecaoRetaguardaMaxA",16)),
                    TipoProtecaoRetaguarda = v("TipoProtecaoRetaguarda",17),
                    EsquemaLigacao = v("EsquemaLigacao",18),
                    GrupoCoordenacao = v("GrupoCoordenacao",19),
                    EsquemasAterramento = v("EsquemasAterramento",20),
                    OrigemDados = OpcaoCatalogoImportado
                });
            }
            return resultado;
        }

        /// <summary>
        /// Writes a header followed by the CriarCatalogoTeste rows in the same column order as
        /// ImportarCsv's fixed positions, so the file imports again by name or by position. Numbers
        /// use invariant culture with up to three decimals, and the file starts with a UTF-8 byte
        /// order mark.
        /// </summary>
        public static void ExportarModeloCsv(string caminho)
        {
            List<string> linhas = new List<string>();
            linhas.Add("Categoria;Fabricante;Linha;Modelo;Polos;CorrenteA;Curva;IcnKa;TensaoV;TipoClasse;SensibilidadeMa;UcV;InKa;ImaxKa;Fonte;UpV;ProtecaoRetaguardaMaxA;TipoProtecaoRetaguarda;EsquemaLigacao;GrupoCoordenacao;EsquemasAterramento");
            foreach (BelravelDispositivoCatalogoItem item in CriarCatalogoTeste())
            {
                linhas.Add(string.Join(";", new string[] {
                    Csv(item.Categoria), Csv(item.Fabricante), Csv(item.Linha), Csv(item.Modelo), item.Polos.ToString(CultureInfo.InvariantCulture),
                    item.CorrenteA.ToString("0.###", CultureInfo.InvariantCulture), Csv(item.Curva), item.IcnKa.ToString("0.###", CultureInfo.InvariantCulture),
                    item.TensaoV.ToString("0.###", CultureInfo.InvariantCulture), Csv(item.TipoClasse), item.SensibilidadeMa.ToString("0.###", CultureInfo.InvariantCulture),
                    item.UcV.ToString("0.###", CultureInfo.InvariantCulture), item.InKa.ToString("0.###", CultureInfo.InvariantCulture), item.ImaxKa.ToString("0.###", CultureInfo.InvariantCulture),
                    Csv(item.Fonte), item.UpV.ToString("0.###", CultureInfo.InvariantCulture), item.ProtecaoRetaguardaMaxA.ToString("0.###", CultureInfo.InvariantCulture),
                    Csv(item.TipoProtecaoRetaguarda), Csv(item.EsquemaLigacao), Csv(item.GrupoCoordenacao), Csv(item.EsquemasAterramento)
                }));
            }
            File.WriteAllLines(caminho, linhas, new UTF8Encoding(true));
        }

        /// <summary>
        /// Splits on semicolons outside quotes. A quote toggles quoting, and a doubled quote inside
        /// quotes gives one literal quote. For example a;"b;c";"d""e" gives a, b;c and d"e. The
        /// final field is always added, so a null or empty line gives one empty field.
        /// </summary>
        private static List<string> SepararCsv(string linha)
        {
            List<string> r = new List<string>(); StringBuilder s = new StringBuilder(); bool q = false;
            for (int i = 0; i < (linha ?? string.Empty).Length; i++)
            {
                char ch = linha[i];
                if (ch == '"') { if (q && i + 1 < linha.Length && linha[i + 1] == '"') { s.Append('"'); i++; } else q = !q; }
                else if (ch == ';' && !q) { r.Add(s.ToString()); s.Clear(); }
                else s.Append(ch);
            }
            r.Add(s.ToString()); return r;
        }

        /// <summary>
        /// Quotes only when the text holds a semicolon, a quote or a line break, and doubles any
        /// inner quotes, the reverse of SepararCsv.
        /// </summary>
        private static string Csv(string v)
        {
            string s = v ?? string.Empty;
            if (s.IndexOfAny(new char[] { ';', '"', '\r', '\n' }) < 0) return s;
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Turns commas into dots before an invariant parse, so "1,5" gives 1.5. A value like
        /// "1.234,5" becomes "1.234.5", which fails and gives 0.
        /// </summary>
        private static double DblLocal(string s)
        {
            double r; return double.TryParse((s??"").Trim().Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out r) ? r : 0.0;
        }
        /// <summary>
        /// Returns padrao for blank or unparsable text.
        /// </summary>
        private static int IntLocal(string s, int padrao)
        {
            int r; return int.TryParse((s??"").Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out r) ? r : padrao;
        }

        /// <summary>
        /// Keeps only letters and digits, in upper case, so names match regardless of punctuation,
        /// spacing or case. Blank or null text gives an empty string.
        /// </summary>
        private static string NormalizarCatalogo(string texto)
        {
            return string.IsNullOrWhiteSpace(texto) ? string.Empty : new string(texto.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }
    }
}
