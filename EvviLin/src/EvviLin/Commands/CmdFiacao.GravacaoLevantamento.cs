/*
 * Builds a wiring take-off for a conduit element and stores it twice: as tab-separated text lines
 * in a Revit extensible-storage entity, and as per-size conductor counts in the element's own
 * parameters. GravarLevantamentoFiacaoNoEletroduto drives the flow. It reads the route lines
 * already stored and zeroes the visible count parameters. It then turns each ConductorSummary into
 * REG, REG3 and metadata lines, appends old lines not yet present, writes panel parameters and
 * counts, saves the entity, and passes the same text to cable-tray sync. The shared flag
 * _belravelV286ModoPreliminar marks lines PRELIMINAR or FINAL and, when set, blocks all parameter
 * writes and cable-tray sync after the initial reset. Nearly every method catches its own
 * exceptions, so a failing step is skipped silently and writes already made stay in place.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Autodesk.Revit.UI;
using System.Text.RegularExpressions;
using System.Windows;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Reads the stored text without ever creating the schema, since it uses Schema.Lookup
        /// only. It keeps the lines whose prefix is "REG" plus a tab, compared case-insensitively,
        /// so REG3 lines are excluded. Tabs are shown as a literal backslash-t and the lines are
        /// joined with " || ". A null element, a missing schema, field or entity, blank text or any
        /// exception gives "".
        /// </summary>
        private static string BelravelV187StorageReg(Element e)
        {
            try
            {
                if (e == null) return "";
                Schema s = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (s == null) return "";
                Field f = s.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (f == null) return "";
                Entity en = e.GetEntity(s);
                if (en == null || !en.IsValid()) return "";
                string raw = en.Get<string>(f);
                if (string.IsNullOrWhiteSpace(raw)) return "";
                // Carriage returns are removed before splitting on '\n', so text stored with CRLF
                // breaks still yields clean lines and the prefix test still matches.
                List<string> regs = raw.Replace("\r", "").Split('\n')
                    .Where(xL => xL.StartsWith("REG\t", StringComparison.OrdinalIgnoreCase))
                    .Select(xL => xL.Replace("\t", "\\t")).ToList();
                return string.Join(" || ", regs);
            }
            catch { return ""; }
        }
        /// <summary>
        /// Collects tag words for the current element. Two tags come straight from the flags. Two
        /// more are added when labels or parameters differ from the neighbour's values, with null
        /// treated as empty and case ignored. The tags are joined with " | ", and the result is ""
        /// when nothing applies. For example, tocaPainel true with labels "A" and vlabels "a" gives
        /// only ELEMENTO_ATUAL_TOCA_QDC.
        /// </summary>
        private static string BelravelV187Obs(bool tocaPainel, bool curva, string labels, string vlabels, string pv, string vpv)
        {
            try
            {
                List<string> o = new List<string>();
                if (tocaPainel) o.Add("ELEMENTO_ATUAL_TOCA_QDC");
                if (curva) o.Add("ELEMENTO_ATUAL_PARECE_CURVA_CONEXAO");
                if (!string.Equals(labels ?? "", vlabels ?? "", StringComparison.OrdinalIgnoreCase)) o.Add("LABELS_DIFERENTES_DO_VIZINHO");
                if (!string.Equals(pv ?? "", vpv ?? "", StringComparison.OrdinalIgnoreCase)) o.Add("PARAMETROS_DIFERENTES_DO_VIZINHO");
                return string.Join(" | ", o);
            }
            catch { return ""; }
        }

        private void BelravelDiagFiacaoLevantamentoV147(Element eletroduto, List<ConductorSummary> summaries, List<string> linhasStorage, string etapa)
        {
        }

        /// <summary>
        /// Makes a value fit for a semicolon-separated line. Null becomes empty and line breaks
        /// become spaces. The value is then quoted only if it contains ';', '"' or a tab, with
        /// inner quotes doubled. For example, a;"b" becomes "a;""b""".
        /// </summary>
        private static string EscapeCsvBelravelFiacaoV147(string valor)
        {
            string v = valor ?? string.Empty;
            v = v.Replace("\r", " ").Replace("\n", " ");
            if (v.Contains(";") || v.Contains("\"") || v.Contains("\t"))
                return "\"" + v.Replace("\"", "\"\"") + "\"";
            return v;
        }


        /// <summary>
        /// Grava no eletroduto um quantitativo canônico da rota.
        /// Linhas antigas da rota são preservadas.
        /// </summary>
        private void GravarLevantamentoFiacaoNoEletroduto(Element eletroduto, List<ConductorSummary> summaries)
        {
            try
            {
                if (eletroduto == null) return;

                // The old route lines are read before anything is written, because they are needed
                // twice: as the whole content when there are no summaries, and as lines appended
                // after the new ones.
                List<string> linhasAntigasPreservadas = BelravelV329LerLinhasRotaEletrocalha(eletroduto);

                // Every per-size count field that holds a value is reset to zero first, so sizes
                // no longer in the route do not keep stale counts. This also runs when summaries
                // is empty and the method returns early. In preliminary mode with summaries the
                // fields are not rewritten below, so they are left as they are.
                if (!_belravelV286ModoPreliminar || summaries == null || summaries.Count == 0)
                    ZerarParametrosCondutoresFiacaoVisiveis(eletroduto);

                // This branch handles an empty rebuild. With old lines, the entity is rewritten as
                // a fresh header plus those lines, and the method returns. Without old lines, or
                // if that write fails, the entity is deleted.
                if (summaries == null || summaries.Count == 0)
                {
                    // V9.100: não apaga mais a rota quando rebuild vem vazio.
                    if (linhasAntigasPreservadas != null && linhasAntigasPreservadas.Count > 0)
                    {
                        try
                        {
                            Schema sch = ObterOuCriarSchemaLevantamentoFiacao();
                            Field fld = sch != null ? sch.GetField(BELRAVEL_FIACAO_QUANT_FIELD) : null;
                            if (sch != null && fld != null)
                            {
                                List<string> manter = new List<string>();
                                // The header holds the local time as yyyyMMddHHmmss in invariant
                                // culture, so every write gets a new timestamp even when the rest
                                // of the content is unchanged.
                                manter.Add("SCEMETA\t2\t" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                                foreach (string lAntiga in linhasAntigasPreservadas)
                                {
                                    if (string.IsNullOrWhiteSpace(lAntiga)) continue;
                                    // The LINQ Contains with an OrdinalIgnoreCase comparer drops
                                    // blank lines and lines that repeat an earlier one apart from
                                    // letter case. The first spelling wins.
                                    if (manter.Contains(lAntiga, StringComparer.OrdinalIgnoreCase)) continue;
                                    manter.Add(lAntiga);
                                }
                                Entity ent = new Entity(sch);
                                ent.Set<string>(fld, string.Join("\n", manter));
                                // SetEntity replaces the entity for this schema as a whole, so
                                // after this call the field holds exactly the lines in manter.
                                eletroduto.SetEntity(ent);
                                BelravelDiagFiacaoLevantamentoV147(eletroduto, summaries, manter, "SEM_SUMMARY_ROTA_MISTA_PRESERVADA_V341");
                                return;
                            }
                        }
                        catch { }
                    }

                    // Reached when there were no old lines, or when the preserving write failed or
                    // the schema was unavailable. Lookup is used here so the schema is never
                    // created only in order to delete it.
                    try
                    {
                        Schema sch = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                        if (sch != null)
                        {
                            // DeleteEntity(Schema) is found by reflection and invoked only if
                            // present. If the method is not found, the old entity stays on the
                            // element, and any exception from the call is ignored.
                            MethodInfo mi = eletroduto.GetType().GetMethod("DeleteEntity", new Type[] { typeof(Schema) });
                            if (mi != null) mi.Invoke(eletroduto, new object[] { sch });
                        }
                    }
                    catch { }
                    BelravelDiagFiacaoLevantamentoV147(eletroduto, summaries, new List<string>(), "SEM_SUMMARY_APOS_LIMPEZA_V147");
                    return;
                }

                // From here summaries is known to be non-empty. In final mode the visible count
                // parameters have already been zeroed, so returning now leaves them at zero with
                // no stored lines rewritten.
                Schema schema = ObterOuCriarSchemaLevantamentoFiacao();
                if (schema == null) return;

                Field campo = schema.GetField(BELRAVEL_FIACAO_QUANT_FIELD);
                if (campo == null) return;

                List<string> linhas = new List<string>();
                linhas.Add("SCEMETA\t2\t" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
                linhas.Add("ESTADO\t" + (_belravelV286ModoPreliminar ? "PRELIMINAR" : "FINAL"));

                // The name and the id are chosen separately, each by majority, so they can come
                // from different summaries when the votes differ.
                string qdcPrincipal = ObterQdcPainelMaisProvavelDosSummaries(summaries);
                string qdcIdPrincipal = ObterQdcPainelIdMaisProvavelDosSummaries(summaries);
                if (!string.IsNullOrWhiteSpace(qdcPrincipal))
                    linhas.Add("QDC\t" + LimparCampoLevantamento(qdcPrincipal));
                if (!string.IsNullOrWhiteSpace(qdcIdPrincipal))
                    linhas.Add("QDC_ID\t" + LimparCampoLevantamento(qdcIdPrincipal));

                foreach (ConductorSummary s in summaries)
                {
                    // A summary that throws midway keeps whatever lines it had already added to
                    // linhas. Processing then moves on to the next summary.
                    try
                    {
                        if (s == null) continue;
                        // Negative counts are clamped to 0 before summing. A summary whose total
                        // is 0 writes no REG, REG3 or metadata line at all. For example, Hot 2,
                        // Neutral -1 and Ground 1 give a total of 3.
                        int totalContagem = Math.Max(0, s.Hot) + Math.Max(0, s.Neutral) + Math.Max(0, s.Ground) + Math.Max(0, s.Return) + Math.Max(0, s.Parallel);
                        if (totalContagem <= 0) continue;

                        // V149: se o resumo chegar sem seção nominal, mas contiver contagem,
                        // resolve a seção padrão antes de escrever o REG.
                        GarantirSecaoPadraoResumoFiacao(s, s.DisplayLabel);

                        string displayLabel = LimparCampoLevantamento(s.DisplayLabel);
                        // Sections pass through SimplifyCableSize and then the tab/newline
                        // cleaner. When the ground section is blank it falls back to the phase
                        // section.
                        string secaoFase = LimparCampoLevantamento(SimplifyCableSize(s.CableSize));
                        string secaoTerra = LimparCampoLevantamento(SimplifyCableSize(s.GroundCableSize));
                        if (string.IsNullOrWhiteSpace(secaoTerra)) secaoTerra = secaoFase;
                        // The factor is at least 1 and becomes the quantity on every phase line. A
                        // PowerParallelPerPhase of 0 writes "1", and 3 writes "3" on each phase.
                        int fator = Math.Max(1, s.PowerParallelPerPhase);
                        string fatorTxt = fator.ToString(CultureInfo.InvariantCulture);

                        // V266: o REG3 acrescenta ao REG: PainelId + PainelNome + Estado.
                        foreach (string faseCanonica in ResolverFasesDoResumoFiacao(s))
                        {
                            // Each phase from ResolverFasesDoResumoFiacao gets one REG and one
                            // REG3 line. The phase quantity is the parallel factor, not the Hot
                            // count. REG fields are the tag, label, phase, section and quantity.
                            linhas.Add(string.Join("\t", new string[] { "REG", displayLabel, LimparCampoLevantamento(faseCanonica), secaoFase, fatorTxt }));
                            linhas.Add(string.Join("\t", new string[] { "REG3", displayLabel, LimparCampoLevantamento(faseCanonica), secaoFase, fatorTxt, s.PanelElementId.ToString(CultureInfo.InvariantCulture), LimparCampoLevantamento(s.PanelName), (_belravelV286ModoPreliminar ? "PRELIMINAR" : "FINAL") }));
                        }

                        // Neutral, return and parallel lines use the phase section with their own
                        // clamped count. Only the ground line uses the ground section. Each kind
                        // is written only when its count is above 0.
                        if (Math.Max(0, s.Neutral) > 0)
                        {
                            string v = Math.Max(0, s.Neutral).ToString(CultureInfo.InvariantCulture);
                            linhas.Add(string.Join("\t", new string[] { "REG", displayLabel, "Neutro", secaoFase, v }));
                            linhas.Add(string.Join("\t", new string[] { "REG3", displayLabel, "Neutro", secaoFase, v, s.PanelElementId.ToString(CultureInfo.InvariantCulture), LimparCampoLevantamento(s.PanelName), (_belravelV286ModoPreliminar ? "PRELIMINAR" : "FINAL") }));
                        }
                        if (Math.Max(0, s.Ground) > 0)
                        {
                            string v = Math.Max(0, s.Ground).ToString(CultureInfo.InvariantCulture);
                            linhas.Add(string.Join("\t", new string[] { "REG", displayLabel, "Terra", secaoTerra, v }));
                            linhas.Add(string.Join("\t", new string[] { "REG3", displayLabel, "Terra", secaoTerra, v, s.PanelElementId.ToString(CultureInfo.InvariantCulture), LimparCampoLevantamento(s.PanelName), (_belravelV286ModoPreliminar ? "PRELIMINAR" : "FINAL") }));
                        }
                        if (Math.Max(0, s.Return) > 0)
                        {
                            string v = Math.Max(0, s.Return).ToString(CultureInfo.InvariantCulture);
                            linhas.Add(string.Join("\t", new string[] { "REG", displayLabel, "Retorno", secaoFase, v }));
                            linhas.Add(string.Join("\t", new string[] { "REG3", displayLabel, "Retorno", secaoFase, v, s.PanelElementId.ToString(CultureInfo.InvariantCulture), LimparCampoLevantamento(s.PanelName), (_belravelV286ModoPreliminar ? "PRELIMINAR" : "FINAL") }));
                        }
                        if (Math.Max(0, s.Parallel) > 0)
                        {
                            string v = Math.Max(0, s.Parallel).ToString(CultureInfo.InvariantCulture);
                            linhas.Add(string.Join("\t", new string[] { "REG", displayLabel, "Paralelo", secaoFase, v }));
                            linhas.Add(string.Join("\t", new string[] { "REG3", displayLabel, "Paralelo", secaoFase, v, s.PanelElementId.ToString(CultureInfo.InvariantCulture), LimparCampoLevantamento(s.PanelName), (_belravelV286ModoPreliminar ? "PRELIMINAR" : "FINAL") }));
                        }

                        // The metadata line has no tag word. It holds nine tab-separated fields:
                        // the label, the five clamped counts (Hot, Neutral, Ground, Return,
                        // Parallel), the phase section, the ground section and the distribution
                        // system. Because every text is cleaned of tabs, the field count stays
                        // fixed.
                        List<string> meta = new List<string>()
                    {
                        LimparCampoLevantamento(s.DisplayLabel),
                        Math.Max(0, s.Hot).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, s.Neutral).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, s.Ground).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, s.Return).ToString(CultureInfo.InvariantCulture),
                        Math.Max(0, s.Parallel).ToString(CultureInfo.InvariantCulture),
                        secaoFase,
                        secaoTerra,
                        LimparCampoLevantamento(s.DistributionSystem)
                    };
                        linhas.Add(string.Join("\t", meta));
                    }
                    catch { }
                }

                // V9.400: as linhas antigas da rota que ainda não constam ficam preservadas.
                if (linhasAntigasPreservadas != null && linhasAntigasPreservadas.Count > 0)
                {
                    foreach (string lAntiga in linhasAntigasPreservadas)
                    {
                        if (string.IsNullOrWhiteSpace(lAntiga)) continue;
                        // Old lines go after the new ones and are skipped only on a
                        // case-insensitive exact match. An old line that differs in any field,
                        // such as the quantity, is kept beside the new one.
                        if (linhas.Contains(lAntiga, StringComparer.OrdinalIgnoreCase)) continue;
                        linhas.Add(lAntiga);
                    }
                }

                if (linhas.Count == 0) return;

                // V263: grava no eletroduto o QDC mais provável e o id do painel.
                GravarQdcPainelFiacaoNoEletroduto(eletroduto, summaries);

                // V265: os parâmetros de seção/condutor recebem a QUANTIDADE dos condutores.
                // Em preliminar nunca escreve.
                if (!_belravelV286ModoPreliminar)
                    GravarParametrosCondutoresFiacaoVisiveis(eletroduto, summaries);

                // The entity is saved after the parameter writes. The same newline-joined text is
                // then handed to both cable-tray sync calls, so they read what was just stored.
                Entity entity = new Entity(schema);
                string storage = string.Join("\n", linhas);
                entity.Set<string>(campo, storage);
                eletroduto.SetEntity(entity);
                if (!_belravelV286ModoPreliminar)
                    BelravelV340SincronizarSegmentosVirtuaisCableTray(eletroduto, storage);

                // V9.334: o Schema é a fonte para a sincronização da eletrocalha.
                if (!_belravelV286ModoPreliminar)
                    BelravelV334SincronizarParametrosCableTrayDeReg3(eletroduto, storage);
                if (!_belravelV286ModoPreliminar)
                    BelravelV337SincronizarResumoCableTray(eletroduto, storage);
                BelravelDiagFiacaoLevantamentoV147(eletroduto, summaries, linhas, "GRAVADO_LEVANTAMENTO_V147");
            }
            catch { }
        }

        /// <summary>
        /// Returns the registered schema for the GUID if one exists. Otherwise it builds a schema
        /// with public read and write access and a single string field, and Finish registers it.
        /// Any exception returns null, which makes the callers skip their write.
        /// </summary>
        private Schema ObterOuCriarSchemaLevantamentoFiacao()
        {
            try
            {
                Schema sch = Schema.Lookup(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                if (sch != null) return sch;

                SchemaBuilder builder = new SchemaBuilder(BELRAVEL_FIACAO_QUANT_SCHEMA_GUID);
                builder.SetSchemaName("BELRAVEL_Fiacao_Quantitativo");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(BELRAVEL_FIACAO_QUANT_FIELD, typeof(string));
                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tabs and line breaks are the field and record separators of the stored text, so they are
        /// turned into spaces and the result is trimmed. Null or whitespace gives "". For example,
        /// " QDC\t1 " becomes "QDC 1".
        /// </summary>
        private string LimparCampoLevantamento(string valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor)) return string.Empty;
                return valor.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Only parameters that are writable, whose names parse as a section and conductor, and
        /// that already hold a value are set to 0. Parameters with no value are left untouched.
        /// </summary>
        private void ZerarParametrosCondutoresFiacaoVisiveis(Element eletroduto)
        {
            try
            {
                if (eletroduto == null) return;
                foreach (Parameter p in eletroduto.Parameters)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly || p.Definition == null) continue;
                        string secao, condutor;
                        if (!TentarLerParametroCondutorFiacaoVisivel(p.Definition.Name, out secao, out condutor)) continue;
                        if (!BelravelParametroCondutorFiacaoTemValor(p))
                            continue;
                        SetQuantidadeParametroCondutorFiacao(p, 0);
                    }
                    catch { }
                }
            }
            catch { }
        }


        /// <summary>
        /// Picks the most frequent panel name, grouping with case ignored, and breaks ties by
        /// alphabetical key. The group key is the first spelling seen. For example, ["QDC-1",
        /// "qdc-1", "QDC-2"] gives "QDC-1".
        /// </summary>
        private string ObterQdcPainelMaisProvavelDosSummaries(List<ConductorSummary> summaries)
        {
            try
            {
                if (summaries == null || summaries.Count == 0) return "";
                return summaries
                    .Where(s => s != null)
                    .Select(s => SafeString(s.PanelName).Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Key)
                    .FirstOrDefault() ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Only positive ids vote. Ties go to the smallest id, and when no id qualifies
        /// FirstOrDefault yields 0, which returns "". For example, [5, 7, 7] gives "7".
        /// </summary>
        private string ObterQdcPainelIdMaisProvavelDosSummaries(List<ConductorSummary> summaries)
        {
            try
            {
                if (summaries == null || summaries.Count == 0) return "";
                long id = summaries
                    .Where(s => s != null && s.PanelElementId > 0)
                    .Select(s => s.PanelElementId)
                    .GroupBy(x => x)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key)
                    .Select(g => g.Key)
                    .FirstOrDefault();
                return id > 0 ? id.ToString(CultureInfo.InvariantCulture) : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The panel name is chosen by the same majority rule as
        /// ObterQdcPainelMaisProvavelDosSummaries. It is written to each listed parameter that
        /// exists, is writable and has String storage. The id is written as text or, for Integer
        /// parameters, only if it parses as int, so an id above int range such as 3000000000 skips
        /// those parameters.
        /// </summary>
        private void GravarQdcPainelFiacaoNoEletroduto(Element eletroduto, List<ConductorSummary> summaries)
        {
            try
            {
                if (eletroduto == null || summaries == null || summaries.Count == 0) return;
                string qdc = summaries
                    .Where(s => s != null)
                    .Select(s => SafeString(s.PanelName).Trim())
                    .Where(s => !string.IsNullOrWhiteSpace(s))
                    .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
                    .OrderByDescending(g => g.Count())
                    .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.Key)
                    .FirstOrDefault();
                qdc = SafeString(qdc).Trim();
                if (string.IsNullOrWhiteSpace(qdc)) return;

                string qdcId = ObterQdcPainelIdMaisProvavelDosSummaries(summaries);

                string[] namesQdc = { "BELRAVEL_QDC", "BELRAVEL_Painel", "BELRAVEL_Quadro", "QDC", "Painel", "Quadro", "Panel", "Panel Name" };
                foreach (string pn in namesQdc)
                {
                    try
                    {
                        Parameter p = eletroduto.LookupParameter(pn);
                        if (p == null || p.IsReadOnly) continue;
                        if (p.StorageType == StorageType.String) p.Set(qdc);
                    }
                    catch { }
                }
                if (!string.IsNullOrWhiteSpace(qdcId))
                {
                    string[] namesId = { "BELRAVEL_QDC_ID", "BELRAVEL_QDC_Id", "BELRAVEL_Painel_ID", "BELRAVEL_Painel_Id", "QDC_ID", "Panel Id", "PanelId" };
                    foreach (string pn in namesId)
                    {
                        try
                        {
                            Parameter p = eletroduto.LookupParameter(pn);
                            if (p == null || p.IsReadOnly) continue;
                            if (p.StorageType == StorageType.String) p.Set(qdcId);
                            else if (p.StorageType == StorageType.Integer)
                            {
                                int idNum = 0;
                                if (int.TryParse(qdcId, out idNum)) p.Set(idNum);
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Works in three passes. It sums the counts per section and conductor, sets every matching
        /// visible parameter to its sum or to 0, and finally writes each sum again by building the
        /// parameter name directly.
        /// </summary>
        private void GravarParametrosCondutoresFiacaoVisiveis(Element eletroduto, List<ConductorSummary> summaries)
        {
            try
            {
                if (eletroduto == null || summaries == null || summaries.Count == 0) return;

                Dictionary<string, int> acumulado = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                foreach (ConductorSummary s in summaries)
                {
                    try
                    {
                        if (s == null) continue;
                        GarantirSecaoPadraoResumoFiacao(s, s.DisplayLabel);
                        string secaoFase = NormalizarSecaoParametroFiacao(SimplifyCableSize(s.CableSize));
                        string secaoTerra = NormalizarSecaoParametroFiacao(SimplifyCableSize(s.GroundCableSize));
                        if (string.IsNullOrWhiteSpace(secaoTerra)) secaoTerra = secaoFase;

                        // A blank phase section drops the phase, neutral, return and parallel
                        // counts of that summary, while ground is still counted under its own
                        // section. For example, three phases with factor 2 on section 10 add 2 to
                        // each of the three phase keys.
                        if (!string.IsNullOrWhiteSpace(secaoFase))
                        {
                            int fator = Math.Max(1, s.PowerParallelPerPhase);
                            foreach (string faseCanonica in ResolverFasesDoResumoFiacao(s))
                                AcumularParametroCondutor(acumulado, secaoFase, faseCanonica, fator);
                            AcumularParametroCondutor(acumulado, secaoFase, "Neutro", Math.Max(0, s.Neutral));
                            AcumularParametroCondutor(acumulado, secaoFase, "Retorno", Math.Max(0, s.Return));
                            AcumularParametroCondutor(acumulado, secaoFase, "Paralelo", Math.Max(0, s.Parallel));
                        }

                        if (!string.IsNullOrWhiteSpace(secaoTerra))
                        {
                            AcumularParametroCondutor(acumulado, secaoTerra, "Terra", Math.Max(0, s.Ground));
                        }
                    }
                    catch { }
                }

                // When nothing was accumulated the parameters are left alone. In final mode the
                // caller has already zeroed them.
                if (acumulado.Count == 0) return;

                // Aplica a quantidade acumulada (ou zero) aos parâmetros visíveis que o padrão identifica.
                foreach (Parameter p in eletroduto.Parameters)
                {
                    try
                    {
                        if (p == null || p.IsReadOnly || p.Definition == null) continue;
                        string secao, condutor;
                        if (!TentarLerParametroCondutorFiacaoVisivel(p.Definition.Name, out secao, out condutor)) continue;
                        string chave = ChaveParametroCondutor(secao, condutor);
                        int quantidade;
                        // A parameter whose key is not in the sums is set to 0, which clears sizes
                        // and conductors that are no longer in the route.
                        if (!acumulado.TryGetValue(chave, out quantidade)) quantidade = 0;
                        SetQuantidadeParametroCondutorFiacao(p, quantidade);
                    }
                    catch { }
                }

                // Fallback direto: grava também por nome, caso o parâmetro não surja no foreach.
                foreach (KeyValuePair<string, int> kv in acumulado)
                {
                    try
                    {
                        // Each key is split back at '|' into section and conductor. A normalized
                        // section holds only digits and commas, so a valid key splits into exactly
                        // two parts.
                        string[] partes = (kv.Key ?? "").Split('|');
                        if (partes.Length != 2) continue;
                        GravarParametroCondutorPorNomeDireto(eletroduto, partes[0], partes[1], kv.Value);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds up to eight parameter names from the section written with a comma and with a dot,
        /// "mm²" or "mm2", with or without a space, followed by "_" and the conductor. Distinct
        /// removes repeats, so a whole section like "4" gives only four names. Each name that
        /// exists and is writable gets the quantity.
        /// </summary>
        private void GravarParametroCondutorPorNomeDireto(Element eletroduto, string secao, string condutor, int quantidade)
        {
            try
            {
                if (eletroduto == null) return;

                secao = NormalizarSecaoParametroFiacao(secao);
                condutor = NormalizarCondutorParametroFiacao(condutor);
                if (string.IsNullOrWhiteSpace(secao) || string.IsNullOrWhiteSpace(condutor)) return;

                List<string> candidatos = new List<string>();
                string secaoPonto = secao.Replace(',', '.');
                string secaoVirgula = secao.Replace('.', ',');

                candidatos.Add(secaoVirgula + "mm²_" + condutor);
                candidatos.Add(secaoVirgula + "mm2_" + condutor);
                candidatos.Add(secaoVirgula + " mm²_" + condutor);
                candidatos.Add(secaoVirgula + " mm2_" + condutor);
                candidatos.Add(secaoPonto + "mm²_" + condutor);
                candidatos.Add(secaoPonto + "mm2_" + condutor);
                candidatos.Add(secaoPonto + " mm²_" + condutor);
                candidatos.Add(secaoPonto + " mm2_" + condutor);

                foreach (string nome in candidatos.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        Parameter p = eletroduto.LookupParameter(nome);
                        if (p == null || p.IsReadOnly) continue;
                        SetQuantidadeParametroCondutorFiacao(p, quantidade);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Quantities of 0 or less are ignored, and a missing key starts at 0 through TryGetValue.
        /// For example, neutral counts of 1 and 2 from two summaries on the same section add up to
        /// 3.
        /// </summary>
        private void AcumularParametroCondutor(Dictionary<string, int> acumulado, string secao, string condutor, int quantidade)
        {
            try
            {
                if (acumulado == null || quantidade <= 0) return;
                secao = NormalizarSecaoParametroFiacao(secao);
                condutor = NormalizarCondutorParametroFiacao(condutor);
                if (string.IsNullOrWhiteSpace(secao) || string.IsNullOrWhiteSpace(condutor)) return;
                string chave = ChaveParametroCondutor(secao, condutor);
                int atual;
                acumulado.TryGetValue(chave, out atual);
                acumulado[chave] = atual + quantidade;
            }
            catch { }
        }

        /// <summary>
        /// Both parts are normalized, so keys built from parameter names and from summaries match
        /// whether the section was written "2.5" or "2,5".
        /// </summary>
        private string ChaveParametroCondutor(string secao, string condutor)
        {
            return NormalizarSecaoParametroFiacao(secao) + "|" + NormalizarCondutorParametroFiacao(condutor);
        }

        /// <summary>
        /// The anchored, case-insensitive pattern takes a number with an optional decimal part (dot
        /// or comma), then an optional "mm", "mm²", "mm2" or "mm^2", then a separator of
        /// underscores, hyphens, dashes or spaces, then fase with an optional a, b or c, neutro,
        /// terra, retorno or paralelo. "2,5mm²_Neutro" and "2.5 mm2 - Fase A" match, while
        /// "Neutro_2,5" does not.
        /// </summary>
        private bool TentarLerParametroCondutorFiacaoVisivel(string nomeParametro, out string secao, out string condutor)
        {
            secao = "";
            condutor = "";
            try
            {
                string nome = SafeString(nomeParametro).Trim();
                if (string.IsNullOrWhiteSpace(nome)) return false;

                Match m = Regex.Match(nome,
                    @"^\s*(?<secao>\d+(?:[\.,]\d+)?)\s*(?:mm\s*(?:²|2|\^2)?)?\s*[_\-–— ]+\s*(?<condutor>fase\s*[abc]?|neutro|terra|retorno|paralelo)\s*$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (!m.Success) return false;

                secao = NormalizarSecaoParametroFiacao(m.Groups["secao"].Value);
                condutor = NormalizarCondutorParametroFiacao(m.Groups["condutor"].Value);
                return !string.IsNullOrWhiteSpace(secao) && !string.IsNullOrWhiteSpace(condutor);
            }
            catch { return false; }
        }

        /// <summary>
        /// The mm markers are removed before the character filter because the "2" of "mm2" is a
        /// digit and would otherwise remain, so "2.5mm2" would become "2.52". The value is then
        /// parsed in invariant culture and formatted with at most two decimals and a comma. For
        /// example, "2.50 mm²" gives "2,5". Text that fails to parse, such as "1.2.3", is returned
        /// with its dots turned into commas.
        /// </summary>
        private string NormalizarSecaoParametroFiacao(string valor)
        {
            try
            {
                string s = SafeString(valor).Trim();
                if (string.IsNullOrWhiteSpace(s)) return "";
                s = s.Replace("mm²", "").Replace("mm2", "").Replace("MM²", "").Replace("MM2", "").Replace("#", "").Trim();
                s = new string(s.Where(c => char.IsDigit(c) || c == ',' || c == '.').ToArray()).Trim();
                if (string.IsNullOrWhiteSpace(s)) return "";
                s = s.Replace(',', '.');
                double d;
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                    return d.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
                return s.Replace('.', ',');
            }
            catch { return ""; }
        }

    }
}
