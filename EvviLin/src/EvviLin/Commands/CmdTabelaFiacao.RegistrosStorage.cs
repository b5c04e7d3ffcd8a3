/*
 * Reads conductor quantities that another command keeps on Revit elements as tab-separated text in
 * Extensible Storage, and turns them into RegistroFiacaoNovo records for the wiring table, plus
 * string-array rows for a diagnostic list. Cable tray elements are read from TRAYSEG spans: each
 * circuit gets the physical length times the covered fraction of the tray. Conduits are read from
 * REG lines or, when none exist, from eight-column rows that expand into phase, neutral, earth and
 * return conductors. Both readers need a line starting with "SCEMETA\t2\t" and take the panel name
 * from the preferred value, overridden by QDC or QDC_ID lines. In both readers, records are added
 * only through AdicionarRegistroStorage; the other helpers read conductor quantities from
 * parameter names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;
using RevitDocument = Autodesk.Revit.DB.Document;
using RevitUiApplication = Autodesk.Revit.UI.UIApplication;
using RevitUiDocument = Autodesk.Revit.UI.UIDocument;

namespace EvviLin.Commands
{
    public partial class CmdTabelaFiacao : IExternalCommand
    {
        private static void GravarCsvDiagnosticoParaleloV89(
            string etapa,
            Element elemento,
            string eletrodutoId,
            string qdc,
            string ambiente,
            string circuito,
            string secao,
            int quantidade,
            double comprimentoM,
            string origem,
            string rawLinha,
            string observacao)
        {
        }

        /// <summary>
        /// Returns false whenever the element is not a cable tray or has no usable storage, so the
        /// caller can try another source. Returns true once at least one valid TRAYSEG span exists,
        /// even if no circuit then matches a REG or REG3 line. Lengths are per circuit:
        /// comprimentoFisicoM times the union of that circuit's span fractions.
        /// </summary>
        private static bool ColetarRegistrosStorageSegmentadoCableTrayV111(
            Element elemento,
            List<RegistroFiacaoNovo> registros,
            List<string[]> diag,
            string elementoId,
            double comprimentoFisicoM,
            string qdcPreferencial,
            string ambientePreferencial)
        {
            // Any exception from the Revit API or parsing ends in the outer catch and reports
            // false, as if nothing was stored.
            try
            {
                if (elemento == null || registros == null || elemento.Category == null)
                    return false;

                // Categoria Cable Tray: -2008130.
                if (BelravelIdLong(elemento.Category.Id) != -2008130L)
                    return false;

                // If the schema is not registered in this session, Lookup returns null and the
                // element counts as having no storage.
                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null)
                    return false;

                Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (field == null)
                    return false;

                // An element that never received an entity of this schema gives an invalid entity,
                // which is filtered here.
                Entity entity = elemento.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                    return false;

                string stored = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(stored))
                    return false;

                // Splits on both CR and LF and drops blank pieces, so CRLF and LF text both give
                // one entry per non-empty line.
                string[] lines = stored.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(x => !string.IsNullOrWhiteSpace(Safe(x))).ToArray();
                // Without the header line the text is not in the expected format, and nothing on
                // this element is read.
                if (!lines.Any(l => Safe(l).StartsWith("SCEMETA\t2\t", StringComparison.OrdinalIgnoreCase)))
                    return false;

                // First pass: collects TRAYSEG lines as circuit spans, with c[2] the circuit and
                // c[4], c[5] the start and end as fractions of the tray length.
                List<BelravelTraySpanTabelaV111> spans = new List<BelravelTraySpanTabelaV111>();
                foreach (string raw in lines)
                {
                    try
                    {
                        // Each line sits in its own try, so one malformed line is skipped without
                        // dropping the others.
                        string[] c = Safe(raw).Split('\t');
                        if (c.Length < 6 || !string.Equals(Safe(c[0]), "TRAYSEG", StringComparison.OrdinalIgnoreCase))
                            continue;

                        string circuito = NormalizarCircuito(c[2]);
                        if (string.IsNullOrWhiteSpace(circuito))
                            continue;

                        double inicio;
                        double fim;
                        // Commas become dots before parsing with the invariant culture, so "0,25"
                        // and "0.25" both read as 0.25.
                        if (!double.TryParse(Safe(c[4]).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out inicio))
                            continue;
                        if (!double.TryParse(Safe(c[5]).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out fim))
                            continue;

                        // Clamps both ends to 0..1 and swaps them when reversed; for example start
                        // 1.3 and end 0.4 become 0.4..1.
                        inicio = Math.Max(0, Math.Min(1, inicio));
                        fim = Math.Max(0, Math.Min(1, fim));
                        if (fim < inicio)
                        {
                            var tmp = inicio;
                            inicio = fim;
                            fim = tmp;
                        }

                        // Spans of zero or near-zero width add no length and are discarded.
                        if (fim - inicio <= 0.00000001)
                            continue;

                        spans.Add(new BelravelTraySpanTabelaV111
                        {
                            Circuito = circuito,
                            Inicio = inicio,
                            Fim = fim
                        });
                    }
                    catch { }
                }

                if (spans.Count == 0)
                    return false;

                // The preferred panel and room are the defaults; the panel may be replaced by the
                // storage lines below.
                string qdc = NormalizarQdc(qdcPreferencial);
                string ambiente = NormalizarAmbiente(ambientePreferencial);

                // Second pass: QDC and QDC_ID lines are checked in file order, and each valid,
                // non-generic value overwrites the previous one, so the last such line wins.
                foreach (string raw in lines)
                {
                    try
                    {
                        string[] c = Safe(raw).Split('\t');
                        if (c.Length >= 2 && string.Equals(Safe(c[0]), "QDC", StringComparison.OrdinalIgnoreCase))
                        {
                            string v = NormalizarQdc(c[1]);
                            if (!string.IsNullOrWhiteSpace(v) && !EhQdcGenerico(v)) qdc = v;
                        }
                        if (c.Length >= 2 && string.Equals(Safe(c[0]), "QDC_ID", StringComparison.OrdinalIgnoreCase))
                        {
                            // QDC_ID holds an element id that is resolved to a panel name in the
                            // element's document.
                            string v = ResolverNomeQdcPorElementId(elemento.Document, c[1]);
                            if (!string.IsNullOrWhiteSpace(v) && !EhQdcGenerico(v)) qdc = v;
                        }
                    }
                    catch { }
                }

                // Third pass: REG lines give circuit (c[1]), conductor (c[2]), section (c[3]) and
                // quantity (c[4]); lines whose quantity is zero or unparsed are skipped.
                List<BelravelTrayRegTabelaV111> regs = new List<BelravelTrayRegTabelaV111>();
                foreach (string raw in lines)
                {
                    try
                    {
                        string[] c = Safe(raw).Split('\t');
                        if (c.Length < 5 || !string.Equals(Safe(c[0]), "REG", StringComparison.OrdinalIgnoreCase))
                            continue;

                        int q = ParseInt(c[4]);
                        if (q <= 0)
                            continue;

                        regs.Add(new BelravelTrayRegTabelaV111
                        {
                            Circuito = NormalizarCircuito(c[1]),
                            Condutor = NormalizarCondutorParametro(c[2]),
                            Secao = NormalizarSecao(c[3]),
                            Quantidade = q
                        });
                    }
                    catch { }
                }

                // V111: sem linhas REG, usa as linhas REG3 (preferindo as FINAL);
                // os parâmetros visíveis não são usados para evitar comprimentos integrais incorretos.
                if (regs.Count == 0)
                {
                    // REG3 lines need at least eight columns, because c[7] carries the FINAL
                    // marker.
                    var reg3 = lines
                        .Select(l => Safe(l).Split('\t'))
                        .Where(c => c != null && c.Length >= 8 && string.Equals(Safe(c[0]), "REG3", StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    // If any REG3 line is marked FINAL, only those are used; otherwise all REG3
                    // lines are taken.
                    var finais = reg3.Where(c => string.Equals(Safe(c[7]), "FINAL", StringComparison.OrdinalIgnoreCase)).ToList();
                    if (finais.Count > 0)
                        reg3 = finais;

                    foreach (string[] c in reg3)
                    {
                        try
                        {
                            int q = ParseInt(c[4]);
                            if (q <= 0)
                                continue;

                            regs.Add(new BelravelTrayRegTabelaV111
                            {
                                Circuito = NormalizarCircuito(c[1]),
                                Condutor = NormalizarCondutorParametro(c[2]),
                                Secao = NormalizarSecao(c[3]),
                                Quantidade = q
                            });
                        }
                        catch { }
                    }
                }

                // Spans are grouped by normalized circuit, ignoring case, so "c1" and "C1" add to
                // one circuit's coverage.
                foreach (var grupo in spans.GroupBy(x => NormalizarCircuito(x.Circuito), StringComparer.OrdinalIgnoreCase))
                {
                    string circuito = NormalizarCircuito(grupo.Key);
                    if (string.IsNullOrWhiteSpace(circuito))
                        continue;

                    // Example: spans 0.1–0.4, 0.3–0.6 and 0.8–0.9 give a fraction of 0.6; on a 10
                    // m tray the net length is 6 m.
                    double fracao = CalcularFracaoUniaoTraySegV111(grupo);
                    double liquido = comprimentoFisicoM * fracao;
                    // A circuit whose net length is almost zero gets neither records nor
                    // diagnostics.
                    if (liquido <= 0.000001)
                        continue;

                    var regsCircuito = regs
                        .Where(r => r != null && string.Equals(NormalizarCircuito(r.Circuito), circuito, StringComparison.OrdinalIgnoreCase))
                        .ToList();

                    // A circuit with spans but no REG or REG3 line gets only a diagnostic row,
                    // with the net length and a quantity of 0.
                    if (regsCircuito.Count == 0)
                    {
                        if (diag != null)
                        {
                            diag.Add(new[]
                            {
                                "TRAYSEG_SEM_REG_V111", Safe(elementoId), "CableTray/TRAYSEG", "", "", "", liquido.ToString("0.00", CultureInfo.InvariantCulture), "0", Safe(qdc), Safe(ambiente), circuito,
                                "TRAYSEG encontrado, mas não há REG/REG3 para o circuito. A tabela não usou parâmetros visíveis para evitar comprimento integral incorreto."
                            });
                        }
                        continue;
                    }

                    foreach (BelravelTrayRegTabelaV111 r in regsCircuito)
                    {
                        if (r == null || r.Quantidade <= 0)
                            continue;

                        // Each REG of the circuit becomes a record over the same net length; with
                        // 6 m and quantity 3, LiquidoM is 18.
                        AdicionarRegistroStorage(
                            registros,
                            diag,
                            elementoId,
                            qdc,
                            ambiente,
                            circuito,
                            r.Condutor,
                            r.Secao,
                            r.Quantidade,
                            liquido,
                            "LIDO_CABLETRAY_TRAYSEG_V111");
                    }

                    if (diag != null)
                    {
                        // Lists the circuit's raw spans in start order as "start-end" text, so the
                        // diagnostic shows both the overlaps and the merged fraction.
                        string[] trechos = grupo
                            .OrderBy(x => x.Inicio)
                            .ThenBy(x => x.Fim)
                            .Select(x => x.Inicio.ToString("0.######", CultureInfo.InvariantCulture) + "-" + x.Fim.ToString("0.######", CultureInfo.InvariantCulture))
                            .ToArray();
                        diag.Add(new[]
                        {
                            "TRAYSEG_COMPRIMENTO_V111", Safe(elementoId), "CableTray/TRAYSEG", "", "", regsCircuito.Sum(x => Math.Max(0, x.Quantidade)).ToString(CultureInfo.InvariantCulture), liquido.ToString("0.00", CultureInfo.InvariantCulture), "", Safe(qdc), Safe(ambiente), circuito,
                            "Fisico=" + comprimentoFisicoM.ToString("0.00", CultureInfo.InvariantCulture) + " m | Fracao=" + fracao.ToString("0.######", CultureInfo.InvariantCulture) + " | Intervalos=" + string.Join(" | ", trechos)
                        });
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Merges the sorted spans into disjoint intervals and sums their widths, so overlapping
        /// spans are counted once. The result is clamped to 0..1, and empty input, null input or an
        /// exception gives 0.
        /// </summary>
        private static double CalcularFracaoUniaoTraySegV111(IEnumerable<BelravelTraySpanTabelaV111> spans)
        {
            try
            {
                // Sorting by start and then end is what lets one linear sweep merge overlaps.
                var ordem = (spans ?? Enumerable.Empty<BelravelTraySpanTabelaV111>())
                    .Where(x => x != null && x.Fim - x.Inicio > 0.00000001)
                    .OrderBy(x => x.Inicio)
                    .ThenBy(x => x.Fim)
                    .ToList();

                if (ordem.Count == 0)
                    return 0;

                double total = 0;
                double atualInicio = ordem[0].Inicio;
                double atualFim = ordem[0].Fim;

                for (int i = 1; i < ordem.Count; i++)
                {
                    var sp = ordem[i];
                    // A span that starts at or within a tiny tolerance of the current end extends
                    // the current interval; for example 0.1–0.4 followed by 0.3–0.6 becomes
                    // 0.1–0.6.
                    if (sp.Inicio <= atualFim + 0.00000001)
                    {
                        atualFim = Math.Max(atualFim, sp.Fim);
                    }
                    else
                    {
                        // A gap closes the current interval: its width is added and the new span
                        // starts the next one.
                        total += Math.Max(0, atualFim - atualInicio);
                        atualInicio = sp.Inicio;
                        atualFim = sp.Fim;
                    }
                }

                // The last open interval is never closed inside the loop, so it is added here.
                total += Math.Max(0, atualFim - atualInicio);
                return Math.Max(0, Math.Min(1, total));
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns true once the stored text has the SCEMETA header, even if no record is added, so
        /// the caller can tell that storage exists. REG lines take priority; only when there are
        /// none are the eight-column rows read. Exceptions are swallowed, and the result is
        /// whatever encontrou held at that point.
        /// </summary>
        private static bool ColetarRegistrosStorageAtualDoEletroduto(Element eletroduto, List<RegistroFiacaoNovo> registros, List<string[]> diag, string eletrodutoId, double comprimentoM, string qdcPreferencial, string ambientePreferencial)
        {
            bool encontrou = false;
            try
            {
                if (eletroduto == null || registros == null)
                    return false;

                Schema schema = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (schema == null)
                    return false;

                Field field = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (field == null)
                    return false;

                Entity entity = eletroduto.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                    return false;

                string stored = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(stored))
                    return false;

                // Splits only on LF, and empty entries are dropped.
                string[] lines = stored.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (!lines.Any(l => Safe(l).StartsWith("SCEMETA\t2\t", StringComparison.OrdinalIgnoreCase)))
                    return false;

                // Set before any record is read, so from here on the method reports storage found.
                encontrou = true;

                string qdc = NormalizarQdc(qdcPreferencial);
                string ambiente = NormalizarAmbiente(ambientePreferencial);

                // The first valid, non-generic QDC line sets the panel and stops this loop.
                foreach (string raw in lines)
                {
                    try
                    {
                        string[] c = Safe(raw).Split('\t');
                        if (c.Length >= 2 && string.Equals(Safe(c[0]), "QDC", StringComparison.OrdinalIgnoreCase))
                        {
                            string qdcStorage = NormalizarQdc(c[1]);
                            if (!string.IsNullOrWhiteSpace(qdcStorage) && !EhQdcGenerico(qdcStorage))
                            {
                                qdc = qdcStorage;
                                break;
                            }
                        }
                    }
                    catch { }
                }

                // QDC_ID runs after QDC, so a resolvable QDC_ID replaces the name taken from a QDC
                // line.
                foreach (string raw in lines)
                {
                    try
                    {
                        string[] c = Safe(raw).Split('\t');
                        if (c.Length >= 2 && string.Equals(Safe(c[0]), "QDC_ID", StringComparison.OrdinalIgnoreCase))
                        {
                            string qdcId = ResolverNomeQdcPorElementId(eletroduto.Document, c[1]);
                            if (!string.IsNullOrWhiteSpace(qdcId) && !EhQdcGenerico(qdcId))
                            {
                                qdc = qdcId;
                                break;
                            }
                        }
                    }
                    catch { }
                }

                // Quando existem linhas REG, elas são a fonte principal.
                // Paralelo só aparece aqui se veio de REG explícito.
                var regStorageAtual = lines
                    .Where(l =>
                    {
                        try
                        {
                            string[] c = Safe(l).Split('\t');
                            return c.Length >= 5 && string.Equals(Safe(c[0]), "REG", StringComparison.OrdinalIgnoreCase);
                        }
                        catch
                        {
                            return false;
                        }
                    })
                    .ToList();

                // When REG lines exist, only they are read and the method returns, so eight-column
                // rows on the same element are not used.
                if (regStorageAtual.Count > 0)
                {
                    foreach (string raw in regStorageAtual)
                    {
                        try
                        {
                            string[] c = Safe(raw).Split('\t');
                            string circuito = NormalizarCircuito(c[1]);
                            string condutor = NormalizarCondutorParametro(c[2]);
                            string secao = NormalizarSecao(c[3]);
                            int quantidade = ParseInt(c[4]);

                            // A REG line with an empty circuit is still recorded, under "Sem
                            // Circuito".
                            if (string.IsNullOrWhiteSpace(circuito))
                                circuito = "Sem Circuito";

                            if (string.Equals(NormalizarCondutorParametro(condutor), "Paralelo", StringComparison.OrdinalIgnoreCase))
                            {
                                GravarCsvDiagnosticoParaleloV89(
                                    "PARALELO_REG_EXPLICITO_LIDO_V89",
                                    eletroduto,
                                    eletrodutoId,
                                    qdc,
                                    ambiente,
                                    circuito,
                                    secao,
                                    quantidade,
                                    comprimentoM,
                                    "REG explícito do storage atual",
                                    raw,
                                    "Mantido porque veio em linha REG explícita do CmdFiacao.");
                            }

                            // Quantities of zero or less, or a non-positive length, are dropped
                            // inside AdicionarRegistroStorage.
                            AdicionarRegistroStorage(registros, diag, eletrodutoId, qdc, ambiente, circuito, condutor, secao, quantidade, comprimentoM, "LIDO_STORAGE_REG_V65");
                        }
                        catch { }
                    }

                    return encontrou;
                }

                foreach (string raw in lines)
                {
                    try
                    {
                        // Fallback path: reached only when no REG line qualified above.
                        string line = Safe(raw);
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        // A linha SCEMETA informa qual formato veio do storage, mas não é cabo.
                        if (line.StartsWith("SCEMETA\t", StringComparison.OrdinalIgnoreCase))
                            continue;

                        string[] c = line.Split('\t');

                        // V62.2:
                        // A fonte principal do eletroduto passa a ser uma linha explícita:
                        // REG<TAB>Circuito<TAB>Condutor<TAB>Secao<TAB>Quantidade
                        // Isso preserva Fase A / Fase B / Fase C quando a tag original também usou essas fases,
                        // mesmo se dois condutores tiverem a mesma seção, como 10 mm² para Fase A e Trifásico.
                        if (c.Length >= 5 && string.Equals(Safe(c[0]), "REG", StringComparison.OrdinalIgnoreCase))
                        {
                            string circuitoReg = NormalizarCircuito(c[1]);
                            string condutorReg = NormalizarCondutorParametro(c[2]);
                            string secaoReg = NormalizarSecao(c[3]);
                            int quantidadeReg = ParseInt(c[4]);

                            if (string.IsNullOrWhiteSpace(circuitoReg))
                                circuitoReg = "Sem Circuito";

                            if (string.Equals(NormalizarCondutorParametro(condutorReg), "Paralelo", StringComparison.OrdinalIgnoreCase))
                            {
                                GravarCsvDiagnosticoParaleloV89(
                                    "PARALELO_REG_EXPLICITO_LIDO_V89",
                                    eletroduto,
                                    eletrodutoId,
                                    qdc,
                                    ambiente,
                                    circuitoReg,
                                    secaoReg,
                                    quantidadeReg,
                                    comprimentoM,
                                    "REG explícito do storage",
                                    raw,
                                    "Mantido porque veio em linha REG explícita do CmdFiacao.");
                            }

                            AdicionarRegistroStorage(registros, diag, eletrodutoId, qdc, ambiente, circuitoReg, condutorReg, secaoReg, quantidadeReg, comprimentoM, "LIDO_STORAGE_REG_V7");
                            continue;
                        }

                        // Compatibilidade antiga:
                        // Circuito	Fases	Neutro	Terra	Retorno	Paralelo	SecaoFaseRetorno	SecaoNeutroTerra
                        if (c.Length < 8)
                            continue;

                        // Se por acaso uma linha REG caiu aqui por shift de TAB, não reconstruímos circuito.
                        if (string.Equals(Safe(c[0]), "REG", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Eight-column row: circuit, phase count, neutral, earth, return, parallel
                        // count, phase/return section and neutral/earth section.
                        string circuito = NormalizarCircuito(c[0]);
                        // An empty circuit in this format is recorded as "Manual".
                        if (string.IsNullOrWhiteSpace(circuito))
                            circuito = "Manual";

                        int fases = ParseInt(c[1]);
                        int neutro = ParseInt(c[2]);
                        int terra = ParseInt(c[3]);
                        int retorno = ParseInt(c[4]);
                        int paralelo = ParseInt(c[5]);
                        string secaoFaseRetorno = NormalizarSecao(c[6]);
                        string secaoNeutroTerra = NormalizarSecao(c[7]);

                        // A blank phase section becomes "-", and a blank neutral/earth section
                        // falls back to the phase section.
                        if (string.IsNullOrWhiteSpace(secaoFaseRetorno))
                            secaoFaseRetorno = "-";
                        if (string.IsNullOrWhiteSpace(secaoNeutroTerra))
                            secaoNeutroTerra = secaoFaseRetorno;

                        // Each phase name becomes a separate record with quantity 1; for example
                        // circuit "4" with two phases gives "Fase A" and then "Fase B".
                        foreach (string fase in FasesDoCircuito(circuito, fases))
                        {
                            AdicionarRegistroStorage(registros, diag, eletrodutoId, qdc, ambiente, circuito, fase, secaoFaseRetorno, 1, comprimentoM, "LIDO_STORAGE_ATUAL");
                        }

                        AdicionarRegistroStorage(registros, diag, eletrodutoId, qdc, ambiente, circuito, "Neutro", secaoFaseRetorno, neutro, comprimentoM, "LIDO_STORAGE_ATUAL");
                        AdicionarRegistroStorage(registros, diag, eletrodutoId, qdc, ambiente, circuito, "Terra", secaoNeutroTerra, terra, comprimentoM, "LIDO_STORAGE_ATUAL");
                        AdicionarRegistroStorage(registros, diag, eletrodutoId, qdc, ambiente, circuito, "Retorno", secaoFaseRetorno, retorno, comprimentoM, "LIDO_STORAGE_ATUAL");

                        // The parallel count never becomes a record in registros; it only adds a
                        // diagnostic row showing the length it would have added.
                        if (paralelo > 0)
                        {
                            // Paralelo legado não entra na lista; apenas é registrado no diagnóstico.
                            diag.Add(new[]
                            {
                                "PARALELO_LEGADO_IGNORADO_V89",
                                eletrodutoId, "ExtensibleStorage legado 8 colunas", secaoFaseRetorno,
                                "Paralelo", paralelo.ToString(CultureInfo.InvariantCulture), comprimentoM.ToString("0.00", CultureInfo.InvariantCulture), (comprimentoM * paralelo).ToString("0.00", CultureInfo.InvariantCulture),
                                qdc, ambiente, circuito, "Ignorado: origem legado c[5]; paralelo agora só é aceito por REG explícito ou parâmetro visível."
                            });
                            GravarCsvDiagnosticoParaleloV89(
                                "PARALELO_LEGADO_IGNORADO_V89",
                                eletroduto,
                                eletrodutoId,
                                qdc,
                                ambiente,
                                circuito,
                                secaoFaseRetorno,
                                paralelo,
                                comprimentoM,
                                "Storage legado 8 colunas c[5]",
                                line,
                                "Ignorado para evitar cabo paralelo fantasma na Lista De Cabos.");
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return encontrou;
        }

        /// <summary>
        /// Adds one record for a conductor, with net length = comprimentoM × quantidade. Nothing is
        /// added for a null list, a quantity of zero or less, or a length of zero or less; for
        /// example 6 m × 3 gives LiquidoM 18. The diagnostic row, if diag is given, uses the
        /// unrounded values formatted with two decimals.
        /// </summary>
        private static void AdicionarRegistroStorage(List<RegistroFiacaoNovo> registros, List<string[]> diag, string eletrodutoId, string qdc, string ambiente, string circuito, string condutor, string secao, int quantidade, double comprimentoM, string etapa)
        {
            if (registros == null || quantidade <= 0 || comprimentoM <= 0)
                return;

            // Computed before rounding, so LiquidoM is the rounded product, not the product of
            // rounded values.
            double liq = comprimentoM * quantidade;
            registros.Add(new RegistroFiacaoNovo
            {
                Qdc = NormalizarQdc(qdc),
                Ambiente = NormalizarAmbiente(ambiente),
                Circuito = NormalizarCircuito(circuito),
                Condutor = Safe(condutor),
                Secao = NormalizarSecao(secao),
                Quantidade = quantidade,
                EletrodutoM = Arredondar2(comprimentoM),
                LiquidoM = Arredondar2(liq),
                EletrodutoId = Safe(eletrodutoId),
                TipoCabo = ""
            });

            if (diag != null)
            {
                diag.Add(new[]
                {
                    etapa, Safe(eletrodutoId), "ExtensibleStorage", Safe(secao), Safe(condutor), quantidade.ToString(CultureInfo.InvariantCulture), comprimentoM.ToString("0.00", CultureInfo.InvariantCulture), liq.ToString("0.00", CultureInfo.InvariantCulture), Safe(qdc), Safe(ambiente), Safe(circuito),
                    "Dividido por circuito pelo CmdFiacao"
                });
            }
        }

        /// <summary>
        /// Picks phase names first from the numbers in the circuit text, then fills the remaining
        /// ones from 1 upward. The list never holds a duplicate name. Example: "4-6" with three
        /// phases gives "Fase A" (4), "Fase C" (6), and then "Fase B" from the fill step.
        /// </summary>
        private static List<string> FasesDoCircuito(string circuito, int quantidadeFases)
        {
            List<string> fases = new List<string>();
            try
            {
                quantidadeFases = Math.Max(0, quantidadeFases);
                if (quantidadeFases <= 0)
                    return fases;

                // Takes each distinct positive number in the circuit text, in order; for "10,12"
                // these are 10 and 12.
                List<int> numeros = Regex.Matches(Safe(circuito), @"\d+")
                    .Cast<Match>()
                    .Select(m => ParseInt(m.Value))
                    .Where(n => n > 0)
                    .Distinct()
                    .ToList();

                foreach (int numero in numeros)
                {
                    string fase = FasePorNumeroCircuito(numero);
                    // Two numbers can map to the same phase (1 and 4 both give "Fase A"), so
                    // repeated names are skipped.
                    if (!fases.Contains(fase, StringComparer.OrdinalIgnoreCase))
                        fases.Add(fase);

                    if (fases.Count >= quantidadeFases)
                        break;
                }

                // Fills the missing phases starting from number 1.
                int seq = 1;
                while (fases.Count < quantidadeFases)
                {
                    string fase = FasePorNumeroCircuito(seq);
                    if (!fases.Contains(fase, StringComparer.OrdinalIgnoreCase))
                        fases.Add(fase);
                    seq++;
                    // There are only three phase names, so asking for more than three would never
                    // finish the loop; the cap stops it once seq passes 12.
                    if (seq > 12) break;
                }
            }
            catch { }
            return fases;
        }

        /// <summary>
        /// Maps circuit numbers to phases in a repeating cycle: 1→A, 2→B, 3→C, 4→A; for example 6
        /// gives (6−1)%3 = 2, "Fase C". Zero and negative numbers give "Fase A".
        /// </summary>
        private static string FasePorNumeroCircuito(int numero)
        {
            if (numero <= 0)
                return "Fase A";

            int r = (numero - 1) % 3;
            if (r == 0) return "Fase A";
            if (r == 1) return "Fase B";
            return "Fase C";
        }

        /// <summary>
        /// Collects every parameter whose name encodes a section and a conductor and whose quantity
        /// is positive. Parameters that fail to read are skipped one by one. The result is sorted
        /// by section order, then conductor order, then parameter name, so the order does not
        /// depend on the order of the parameters.
        /// </summary>
        private static List<ParametroCondutorLeitura> LerParametrosCondutoresDoEletroduto(Element eletroduto)
        {
            List<ParametroCondutorLeitura> leituras = new List<ParametroCondutorLeitura>();

            try
            {
                if (eletroduto == null)
                    return leituras;

                foreach (Parameter p in eletroduto.Parameters)
                {
                    try
                    {
                        if (p == null || p.Definition == null)
                            continue;

                        string nomeParametro = Safe(p.Definition.Name);
                        if (string.IsNullOrWhiteSpace(nomeParametro))
                            continue;

                        string secao;
                        string condutor;
                        // Only names matching the section-plus-conductor pattern are considered;
                        // other parameters are ignored.
                        if (!TentarLerNomeParametroCondutor(nomeParametro, out secao, out condutor))
                            continue;

                        int quantidade = LerQuantidadeParametroCondutor(p);
                        if (quantidade <= 0)
                            continue;

                        leituras.Add(new ParametroCondutorLeitura
                        {
                            NomeParametro = nomeParametro,
                            Secao = secao,
                            Condutor = condutor,
                            Quantidade = quantidade
                        });
                    }
                    catch { }
                }
            }
            catch { }

            return leituras
                .OrderBy(x => OrdemSecao(x.Secao))
                .ThenBy(x => OrdemCondutor(x.Condutor))
                .ThenBy(x => x.NomeParametro, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Accepts names such as "2,5 mm² - Fase A", "10mm2_Neutro" or "4 terra": a number with an
        /// optional decimal part, an optional mm unit, a separator of spaces, underscores, hyphens
        /// or dashes, then a conductor word. Both outputs start empty and are set only when the
        /// name matches.
        /// </summary>
        private static bool TentarLerNomeParametroCondutor(string nomeParametro, out string secao, out string condutor)
        {
            secao = "";
            condutor = "";

            try
            {
                string nome = Safe(nomeParametro).Trim();
                if (string.IsNullOrWhiteSpace(nome))
                    return false;

                Match m = Regex.Match(
                    nome,
                    @"^\s*(?<secao>\d+(?:[\.,]\d+)?)\s*(?:mm\s*(?:²|2|\^2)?)?\s*[_\-–— ]+\s*(?<condutor>fase\s*[abc]?|neutro|terra|retorno|paralelo)\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                if (!m.Success)
                    return false;

                secao = NormalizarSecao(m.Groups["secao"].Value);
                condutor = NormalizarCondutorParametro(m.Groups["condutor"].Value);
                // A match still fails if either normalized value comes out blank.
                return !string.IsNullOrWhiteSpace(secao) && !string.IsNullOrWhiteSpace(condutor);
            }
            catch
            {
                return false;
            }
        }
    }
}
