/*
 * Restores return conductor summaries that were set aside before feeder processing back into each
 * conduit's storage, then rebuilds the tag annotations for the affected conduits in the active
 * view. BelravelV318RestaurarRetornosPreservados fills _belravelV318TrechosRetornoRestaurado, and
 * BelravelV318RecriarTagsTrechosRestaurados later reads that set, so the two must run in that
 * order. Both tag passes delete a conduit's old tags by looking for "_<id>_" in the tag type name,
 * then create new tags from storage and record each tagged conduit in
 * _belravelV308AnotacoesCriadasNestaExecucao. The rest finds, loads or duplicates the annotation
 * family symbols, using the per-run caches _belravelV271SimboloBasePorTipo and
 * _belravelV271SimbolosFiacaoCache.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using WpfButton = System.Windows.Controls.Button;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using WpfControls = System.Windows.Controls;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// Returns how many conduits had their storage rewritten. For each preserved entry it keeps
        /// the summaries with Return &gt; 0 and a non-blank label and matches them by trimmed
        /// DisplayLabel against what storage holds now. A missing label is added, a null entry is
        /// replaced, and an entry with a smaller Return is replaced. Any exception, outside or
        /// inside the loop, is swallowed, so the count covers only entries that finished.
        /// </summary>
        private int BelravelV318RestaurarRetornosPreservados(Document doc)
        {
            int restaurados = 0;

            try
            {
                // The set is rebuilt on every call, even when nothing is restored, so
                // BelravelV318RecriarTagsTrechosRestaurados only re-tags conduits changed in this
                // run.
                _belravelV318TrechosRetornoRestaurado = new HashSet<long>();

                // The set has already been reset at this point, so an early return here still
                // leaves the later tag pass with nothing to do.
                if (doc == null || _belravelV318RetornosAntesAlimentadores == null || _belravelV318RetornosAntesAlimentadores.Count == 0)
                    return 0;

                // All storage writes share one transaction. It is committed even when some entries
                // threw, because per-entry failures are caught inside the loop.
                using (Transaction tReto = new Transaction(doc, "BELRAVEL - Restaurar retornos preservados"))
                {
                    tReto.Start();

                    foreach (KeyValuePair<long, List<ConductorSummary>> kv in _belravelV318RetornosAntesAlimentadores)
                    {
                        try
                        {
                            long retornoId = kv.Key;
                            Element retorno = doc.GetElement(BelravelElementId(retornoId));
                            // Entries whose element has since been deleted, or no longer passes
                            // IsRunCarrier, are skipped.
                            if (retorno == null || !IsRunCarrier(retorno))
                                continue;

                            List<ConductorSummary> antigos = kv.Value != null
                                ? ClonarSummariesFiacao(kv.Value)
                                : new List<ConductorSummary>();

                            // Only return conductors that have a label can be matched, so every
                            // other preserved summary is dropped here and never written back.
                            antigos = antigos
                                .Where(s => s != null &&
                                            s.Return > 0 &&
                                            !string.IsNullOrWhiteSpace(SafeString(s.DisplayLabel)))
                                .ToList();

                            if (antigos.Count == 0)
                                continue;

                            // When storage reads as null it is treated as empty, so every
                            // preserved summary becomes an addition.
                            List<ConductorSummary> atuais = BelravelV293LerSummariesDoStorage(retorno);
                            if (atuais == null)
                                atuais = new List<ConductorSummary>();

                            bool mudou = false;

                            foreach (ConductorSummary antigo in antigos)
                            {
                                string label = SafeString(antigo.DisplayLabel).Trim();
                                if (string.IsNullOrWhiteSpace(label))
                                    continue;

                                // Only the first summary with an equal trimmed label is compared.
                                // Any later duplicates in storage are left as they are.
                                int idx = atuais.FindIndex(s =>
                                    s != null &&
                                    StringEquals(SafeString(s.DisplayLabel).Trim(), label));

                                if (idx < 0)
                                {
                                    atuais.Add(ClonarSummariesFiacao(new List<ConductorSummary> { antigo }).First());
                                    mudou = true;
                                    continue;
                                }

                                ConductorSummary atual = atuais[idx];
                                if (atual == null)
                                {
                                    atuais[idx] = ClonarSummariesFiacao(new List<ConductorSummary> { antigo }).First();
                                    mudou = true;
                                    continue;
                                }

                                // The larger Return wins. For example, preserved "1a" with Return
                                // 2 against stored Return 1 is replaced, while a stored Return of
                                // 2 or 3 is kept untouched.
                                if (atual.Return < antigo.Return)
                                {
                                    atuais[idx] = ClonarSummariesFiacao(new List<ConductorSummary> { antigo }).First();
                                    mudou = true;
                                }
                            }

                            // A conduit that needed no change is neither rewritten nor added to
                            // the set, so the tag pass leaves its existing tags alone.
                            if (!mudou)
                                continue;

                            GravarLevantamentoFiacaoNoEletroduto(retorno, atuais);
                            _belravelV318TrechosRetornoRestaurado.Add(retornoId);
                            restaurados++;
                        }
                        catch
                        {
                        }
                    }

                    tReto.Commit();
                }
            }
            catch
            {
            }

            return restaurados;
        }

        /// <summary>
        /// Recreates tags only for conduits restored by BelravelV318RestaurarRetornosPreservados,
        /// so it must run after it in the same run. With style Cancelar, or with an empty set, it does
        /// nothing and returns 0.
        /// </summary>
        private int BelravelV318RecriarTagsTrechosRestaurados(
            Document doc,
            View view,
            GraphBuildResult graph,
            FiacaoEstiloAutomatico estilo)
        {
            int criadas = 0;

            try
            {
                if (doc == null || view == null || graph == null || estilo == FiacaoEstiloAutomatico.Cancelar)
                    return 0;

                if (_belravelV318TrechosRetornoRestaurado == null || _belravelV318TrechosRetornoRestaurado.Count == 0)
                    return 0;

                // Only ComLeader gives leaders. Every other style that gets past the Cancelar
                // check creates tags without one.
                bool criarComLeader = estilo == FiacaoEstiloAutomatico.ComLeader;

                using (Transaction tag = new Transaction(doc, "BELRAVEL - Sincronizar tags dos retornos preservados"))
                {
                    tag.Start();

                    // Ids are visited in ascending order, so tags are deleted and created in the
                    // same sequence on every run.
                    foreach (long trechoId in _belravelV318TrechosRetornoRestaurado.OrderBy(x => x))
                    {
                        try
                        {
                            Element trecho = doc.GetElement(BelravelElementId(trechoId));
                            if (trecho == null || !IsRunCarrier(trecho))
                                continue;

                            // Bends and fittings are never tagged. Only straight runs get an
                            // annotation.
                            if (EletrodutoEhCurvaOuConexaoDeEletroduto(trecho))
                                continue;

                            if (!EletrodutoPermiteAnotacaoAutomatica(trecho, view, criarComLeader))
                                continue;

                            // Storage is read again here, so the tag reflects the summaries just
                            // restored. If storage is empty, the conduit keeps whatever old tags
                            // it has.
                            List<ConductorSummary> summaries = BelravelV293LerSummariesDoStorage(trecho);
                            if (summaries == null || summaries.Count == 0)
                                continue;

                            // The underscores on both sides stop id 12 from matching a type name
                            // that holds 123. "X_123_0" contains "_123_" but not "_12_". The token
                            // has the same shape as the suffix that BuildUniqueAnnotationTypeName
                            // appends.
                            string token = "_" + trechoId.ToString(CultureInfo.InvariantCulture) + "_";

                            // Collects the instances in this view whose type belongs to the target
                            // or legacy family and whose type name carries this conduit's token.
                            // These are treated as the conduit's previous tags.
                            List<ElementId> antigas = new FilteredElementCollector(doc, view.Id)
                                .WhereElementIsNotElementType()
                                .ToElements()
                                .Where(e =>
                                {
                                    try
                                    {
                                        if (e == null)
                                            return false;

                                        ElementType et = doc.GetElement(e.GetTypeId()) as ElementType;
                                        if (et == null)
                                            return false;

                                        string fam = string.Empty;
                                        try
                                        {
                                            // Only FamilySymbol types have a family name. Other
                                            // types keep an empty name and are rejected by the
                                            // check below.
                                            if (et is FamilySymbol fs)
                                                fam = SafeString(fs.FamilyName);
                                        }
                                        catch
                                        {
                                            fam = string.Empty;
                                        }

                                        if (!StringEquals(fam, TARGET_FAMILY_NAME) &&
                                            !StringEquals(fam, LEGACY_FAMILY_NAME))
                                        {
                                            return false;
                                        }

                                        string typeName = SafeString(et.Name);
                                        return typeName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
                                    }
                                    catch
                                    {
                                        return false;
                                    }
                                })
                                .Select(e => e.Id)
                                .Where(id => id != null && id != ElementId.InvalidElementId)
                                .ToList();

                            if (antigas.Count > 0)
                            {
                                // If the old tags cannot be deleted, the conduit is skipped, so no
                                // second tag is stacked on top of the old one.
                                try { doc.Delete(antigas); }
                                catch { continue; }
                            }

                            XYZ center = GetElementCenter(trecho);
                            // Asks for the annotation point with index 0. Both the element center
                            // and this point are needed before a tag is attempted.
                            XYZ annotationPoint = GetAutomaticAnnotationPointOnConduit(trecho, view, 0, criarComLeader);
                            if (center == null || annotationPoint == null)
                                continue;

                            if (BelravelV308CriarTagVisualPorStorage(
                                doc,
                                view,
                                trecho,
                                center,
                                annotationPoint,
                                criarComLeader,
                                summaries))
                            {
                                // The conduit is recorded for this run only when the tag was
                                // created. The return value counts the same successes.
                                _belravelV308AnotacoesCriadasNestaExecucao.Add(trechoId);
                                criadas++;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Creation and deletion for all conduits are committed together. A conduit
                    // that threw simply has no new tag.
                    tag.Commit();
                }
            }
            catch
            {
            }

            return criadas;
        }

        // v3.1.7 — retorna o painel de destino quando o label aponta para um único painel.
        private long BelravelV317ResolverPainelExatoDoLabel(GraphBuildResult graph, string label)
        {
            // Returns the panel id only when every terminal with this trimmed label points to the
            // same positive panel. If terminals "1a" sit on panels 500 and 500, it returns 500. If
            // they sit on 500 and 600, or none match, it returns -1. Null input and exceptions
            // also give -1.
            try
            {
                if (graph == null || graph.Terminals == null || string.IsNullOrWhiteSpace(label))
                    return -1L;

                // Distinct collapses several terminals on the same panel to one id, so they do not
                // count as ambiguous.
                List<long> ids = graph.Terminals
                    .Where(t => t != null &&
                                t.PanelElementId > 0L &&
                                StringEquals(SafeString(t.Label).Trim(), SafeString(label).Trim()))
                    .Select(t => t.PanelElementId)
                    .Distinct()
                    .ToList();

                return ids.Count == 1 ? ids[0] : -1L;
            }
            catch
            {
                return -1L;
            }
        }

        /// <summary>
        /// Unlike the restore-based pass, this one does not use
        /// _belravelV318TrechosRetornoRestaurado. It scans every straight conduit carrier in the
        /// view. A conduit is re-tagged when its storage holds a return with a letter-suffixed
        /// label that BelravelV314TrechoRequerTransitoNoQdc flags as needing transit. It uses the
        /// same delete-then-create steps and returns the number of tags created.
        /// </summary>
        private int BelravelV317RecriarTagsTrechosRetornoAtravessandoQdc(
            Document doc,
            View view,
            GraphBuildResult graph,
            FiacaoEstiloAutomatico estilo)
        {
            int criadas = 0;

            try
            {
                if (doc == null || view == null || graph == null || estilo == FiacaoEstiloAutomatico.Cancelar)
                    return 0;

                bool criarComLeader = estilo == FiacaoEstiloAutomatico.ComLeader;
                // Curves and fittings are filtered out before the transaction starts. Sorting by
                // BelravelIdInt gives a stable processing order.
                List<Element> trechos = ColetarPortadoresFiacaoDaVista(doc, view)
                    .Where(e => e != null && !EletrodutoEhCurvaOuConexaoDeEletroduto(e))
                    .OrderBy(e => BelravelIdInt(e.Id))
                    .ToList();

                if (trechos.Count == 0)
                    return 0;

                using (Transaction tag = new Transaction(doc, "BELRAVEL - Sincronizar tags de retorno pelo QDC"))
                {
                    tag.Start();

                    foreach (Element trecho in trechos)
                    {
                        try
                        {
                            if (trecho == null)
                                continue;

                            long trechoId = BelravelIdInt(trecho.Id);
                            // Non-positive ids are skipped, because they cannot form a usable
                            // "_<id>_" token.
                            if (trechoId <= 0L)
                                continue;

                            List<ConductorSummary> summaries = BelravelV293LerSummariesDoStorage(trecho);
                            if (summaries == null || summaries.Count == 0)
                                continue;

                            // A single qualifying return is enough. A summary that throws during
                            // the checks counts as not qualifying, and the other summaries are
                            // still tested.
                            bool temRetornoQueAtravessaQdc = summaries.Any(s =>
                            {
                                try
                                {
                                    if (s == null || s.Return <= 0)
                                        return false;

                                    string label = SafeString(s.DisplayLabel).Trim();
                                    if (string.IsNullOrWhiteSpace(label))
                                        return false;

                                    // Labels without a letter suffix never trigger re-tagging,
                                    // whatever the graph says.
                                    if (!HasLetterSuffix(label))
                                        return false;

                                    return BelravelV314TrechoRequerTransitoNoQdc(graph, trecho, label);
                                }
                                catch
                                {
                                    return false;
                                }
                            });

                            if (!temRetornoQueAtravessaQdc)
                                continue;

                            // The view check runs only after storage shows a candidate return, so
                            // most conduits are rejected by the cheaper storage test first.
                            if (!EletrodutoPermiteAnotacaoAutomatica(trecho, view, criarComLeader))
                                continue;

                            // Same token shape as in the restore-based pass, so tags made by
                            // either pass are found and replaced by the other.
                            string token = "_" + trechoId.ToString(CultureInfo.InvariantCulture) + "_";

                            List<ElementId> antigas = new FilteredElementCollector(doc, view.Id)
                                .WhereElementIsNotElementType()
                                .ToElements()
                                .Where(e =>
                                {
                                    try
                                    {
                                        if (e == null)
                                            return false;

                                        ElementType et = doc.GetElement(e.GetTypeId()) as ElementType;
                                        if (et == null)
                                            return false;

                                        string fam = string.Empty;
                                        try
                                        {
                                            if (et is FamilySymbol fs)
                                                fam = SafeString(fs.FamilyName);
                                        }
                                        catch
                                        {
                                            fam = string.Empty;
                                        }

                                        if (!StringEquals(fam, TARGET_FAMILY_NAME) &&
                                            !StringEquals(fam, LEGACY_FAMILY_NAME))
                                        {
                                            return false;
                                        }

                                        string typeName = SafeString(et.Name);
                                        return typeName.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
                                    }
                                    catch
                                    {
                                        return false;
                                    }
                                })
                                .Select(e => e.Id)
                                .Where(id => id != null && id != ElementId.InvalidElementId)
                                .ToList();

                            if (antigas.Count > 0)
                            {
                                // A failed delete skips the conduit rather than creating a
                                // duplicate tag.
                                try { doc.Delete(antigas); }
                                catch { continue; }
                            }

                            XYZ center = GetElementCenter(trecho);
                            XYZ annotationPoint = GetAutomaticAnnotationPointOnConduit(trecho, view, 0, criarComLeader);
                            if (center == null || annotationPoint == null)
                                continue;

                            if (BelravelV308CriarTagVisualPorStorage(
                                doc,
                                view,
                                trecho,
                                center,
                                annotationPoint,
                                criarComLeader,
                                summaries))
                            {
                                // Both passes add to the same run set. A conduit tagged by both is
                                // counted in each method's return value.
                                _belravelV308AnotacoesCriadasNestaExecucao.Add(trechoId);
                                criadas++;
                            }
                        }
                        catch
                        {
                        }
                    }

                    tag.Commit();
                }
            }
            catch
            {
            }

            return criadas;
        }

        /// <summary>
        /// Turns the view scale into a size factor of scale/50, clamped to the range 0.5 to 6. A
        /// null view, a non-positive scale or an exception gives 1.0.
        /// </summary>
        private double GetAnnotationScaleFactor(View view)
        {
            try
            {
                if (view == null) return 1.0;
                int scale = view.Scale;
                if (scale <= 0) return 1.0;

                // Dividing by 50.0 keeps the fraction. A scale of 75 gives 1.5, a scale of 100
                // gives 2.0, and a scale of 20 gives 0.4, which is raised to 0.5. A scale of 500
                // would give 10 and is capped at 6.
                double factor = scale / 50.0;
                if (factor < 0.50) factor = 0.50;

                // v2.6.9: mantém anotações pequenas em vistas grandes.
                if (factor > 6.0) factor = 6.0;

                return factor;
            }
            catch
            {
                return 1.0;
            }
        }

        private string GetTargetFamilyPath()
        {
            return Path.Combine(GetAddinBaseFolder(), "families", TARGET_FAMILY_FILE_NAME);
        }

        /// <summary>
        /// Returns an empty string when the location has no directory part or cannot be read.
        /// </summary>
        private string GetAddinBaseFolder()
        {
            try
            {
                string dll = Assembly.GetExecutingAssembly().Location;
                string dir = Path.GetDirectoryName(dll);
                return string.IsNullOrWhiteSpace(dir) ? "" : dir;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Search order: the per-type cache keyed by BelravelV271ChaveTipo, then an exact or
        /// normalized match in the target family, then the fallback symbol, then loading the family
        /// file. A fallback stored under a type key is returned on later calls with that key
        /// without searching again. The result is null only if the file cannot be loaded and no
        /// symbol is found afterwards.
        /// </summary>
        private FamilySymbol GetOrLoadTargetAnnotationSymbol(Document doc, string typeName)
        {
            // v3.1.4 — reutiliza o símbolo carregado nesta execução.
            string cacheKey = BelravelV271ChaveTipo(typeName);
            if (_belravelV271SimboloBasePorTipo != null &&
                _belravelV271SimboloBasePorTipo.TryGetValue(cacheKey, out FamilySymbol cachedSymbol) &&
                cachedSymbol != null)
            {
                return cachedSymbol;
            }

            FamilySymbol symbol = FindAnnotationSymbol(doc, TARGET_FAMILY_NAME, typeName);
            if (symbol != null)
            {
                _belravelV271SimboloBasePorTipo[cacheKey] = symbol;
                return symbol;
            }

            symbol = FindFallbackAnnotationSymbol(doc);
            if (symbol != null)
            {
                _belravelV271SimboloBasePorTipo[cacheKey] = symbol;
                return symbol;
            }

            Family loaded = null;
            // When loading fails, for example because the file is missing, the method returns null
            // at once without searching again.
            if (!TryLoadFamily(doc, GetTargetFamilyPath(), out loaded))
            {
                return null;
            }

            if (loaded != null)
            {
                // A symbol found inside the family just loaded is returned directly.
                symbol = FindSymbolInsideLoadedFamily(doc, loaded, typeName);
                if (symbol != null) return symbol;
            }

            // Searches the document again in case the load gave no family object, or the loaded
            // family had no symbols.
            symbol = FindAnnotationSymbol(doc, TARGET_FAMILY_NAME, typeName);
            if (symbol != null)
            {
                return symbol;
            }

            symbol = FindFallbackAnnotationSymbol(doc);
            if (symbol != null)
            {
                _belravelV271SimboloBasePorTipo[cacheKey] = symbol;
            }

            return symbol;
        }

        /// <summary>
        /// Picks a symbol from the loaded family in this order: exact name, normalized name, a name
        /// containing the normalized default suffix, then the first name alphabetically. It returns
        /// null only for null input or a family with no symbols.
        /// </summary>
        private FamilySymbol FindSymbolInsideLoadedFamily(Document doc, Family family, string typeName)
        {
            if (doc == null || family == null) return null;

            List<FamilySymbol> symbols = family.GetFamilySymbolIds()
                .Select(id => doc.GetElement(id) as FamilySymbol)
                .Where(s => s != null)
                .ToList();

            if (symbols.Count == 0) return null;

            string targetTypeNormalized = NormalizeTypeName(typeName);

            FamilySymbol exact = symbols.FirstOrDefault(s => StringEquals(SafeString(s.Name), typeName));
            if (exact != null) return exact;

            FamilySymbol normalized = symbols.FirstOrDefault(s =>
                NormalizeTypeName(SafeString(s.Name)) == targetTypeNormalized);
            if (normalized != null) return normalized;

            FamilySymbol suffixMatch = symbols.FirstOrDefault(s =>
                NormalizeTypeName(SafeString(s.Name)).Contains(NormalizeTypeName(TARGET_TYPE_SUFFIX_DEFAULT)));
            if (suffixMatch != null) return suffixMatch;

            return symbols.OrderBy(s => SafeString(s.Name), StringComparer.OrdinalIgnoreCase).FirstOrDefault();
        }

        /// <summary>
        /// Loads the family with overwrite options. If LoadFamily reports false and gives no
        /// family, it looks for a family already in the document whose name equals or contains the
        /// file name. For "...\X.rfa", a family named "X 2" would match on containment.
        /// </summary>
        private bool TryLoadFamily(
            Document doc,
            string familyPath,
            out Family loadedFamily)
        {
            loadedFamily = null;

            try
            {
                if (doc == null || string.IsNullOrWhiteSpace(familyPath))
                    return false;

                // A missing file returns false straight away, so a family already present in the
                // document is not searched for in that case.
                if (!File.Exists(familyPath))
                    return false;

                IFamilyLoadOptions opts = new FamilyLoadOptionsAlwaysOverwrite();

                // A true result or a returned family counts as success. Otherwise the code falls
                // through to the name search below.
                bool ok2 = doc.LoadFamily(familyPath, opts, out loadedFamily);
                if (ok2)
                    return true;

                if (loadedFamily != null)
                    return true;

                string fileNameOnly = Path.GetFileNameWithoutExtension(familyPath);
                if (string.IsNullOrWhiteSpace(fileNameOnly))
                    return false;

                // When several families contain the file name, the first one in collector order
                // wins.
                Family fam = new FilteredElementCollector(doc)
                    .OfClass(typeof(Family))
                    .Cast<Family>()
                    .FirstOrDefault(f =>
                        StringEquals(SafeString(f.Name), fileNameOnly) ||
                        SafeString(f.Name).IndexOf(fileNameOnly, StringComparison.OrdinalIgnoreCase) >= 0);

                if (fam != null)
                {
                    loadedFamily = fam;
                    return true;
                }
            }
            catch { }

            return false;
        }

        private FamilySymbol FindAnnotationSymbol(Document doc, string familyName, string typeName)
        {
            // When the per-run cache is filled it is searched instead of the document, so symbols
            // created outside BelravelV271RegistrarSimbolo are not seen here.
            var symbols = _belravelV271SimbolosFiacaoCache != null && _belravelV271SimbolosFiacaoCache.Count > 0
                ? _belravelV271SimbolosFiacaoCache
                : new FilteredElementCollector(doc)
                    .OfClass(typeof(FamilySymbol))
                    .Cast<FamilySymbol>()
                    .ToList();

            // Makes two passes within the given family: an exact type name first, then the
            // normalized type name. Unlike the fallback lookup, it returns null when neither
            // matches.
            string targetTypeNormalized = NormalizeTypeName(typeName);

            FamilySymbol exact = symbols.FirstOrDefault(s =>
                StringEquals(SafeString(s.FamilyName), familyName) &&
                StringEquals(SafeString(s.Name), typeName));
            if (exact != null) return exact;

            FamilySymbol normalized = symbols.FirstOrDefault(s =>
                StringEquals(SafeString(s.FamilyName), familyName) &&
                NormalizeTypeName(SafeString(s.Name)) == targetTypeNormalized);
            if (normalized != null) return normalized;

            return null;
        }

        private FamilySymbol FindFallbackAnnotationSymbol(Document doc)
        {
            // The family-name filter applies only to the document query. Cached symbols are used
            // as they are. Either list is sorted by name, so the choice below does not depend on
            // collection order.
            var symbols = (_belravelV271SimbolosFiacaoCache != null && _belravelV271SimbolosFiacaoCache.Count > 0
                    ? _belravelV271SimbolosFiacaoCache
                    : new FilteredElementCollector(doc)
                        .OfClass(typeof(FamilySymbol))
                        .Cast<FamilySymbol>()
                        .Where(s => StringEquals(SafeString(s.FamilyName), TARGET_FAMILY_NAME))
                        .ToList())
                .OrderBy(s => SafeString(s.Name), StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A name containing the normalized default suffix is preferred. Otherwise the
            // alphabetically first symbol is used, or null when the list is empty.
            FamilySymbol preferred = symbols.FirstOrDefault(s =>
                NormalizeTypeName(SafeString(s.Name)).Contains(NormalizeTypeName(TARGET_TYPE_SUFFIX_DEFAULT)));
            if (preferred != null) return preferred;

            return symbols.FirstOrDefault();
        }

        /// <summary>
        /// Returns a type unique to this owner and index, with its parameters set from the summary.
        /// An existing type with the built name is reused, otherwise the base symbol is duplicated.
        /// If duplication fails, the parameters are written onto the base symbol itself, which
        /// every tag using it then shares.
        /// </summary>
        private FamilySymbol EnsureWritableAnnotationSymbol(
            Document doc,
            FamilySymbol baseSymbol,
            string targetTypeName,
            ConductorSummary summary,
            string label,
            long ownerId,
            int index)
        {
            if (baseSymbol == null)
                return null;

            string safeTypeName = BuildUniqueAnnotationTypeName(targetTypeName, label, ownerId, index);

            // This lookup goes through the per-run cache when it is filled. Registering new
            // duplicates below is what lets later calls in the same run find them.
            FamilySymbol existingDup = FindAnnotationSymbol(doc, TARGET_FAMILY_NAME, safeTypeName);
            if (existingDup != null)
            {
                SetBestParameters(existingDup, summary);
                return existingDup;
            }

            FamilySymbol duplicated = null;
            try
            {
                // Duplicate can throw, for example when the name is already taken. Such a failure
                // is absorbed, and the code falls back to the base symbol.
                duplicated = baseSymbol.Duplicate(safeTypeName) as FamilySymbol;
            }
            catch
            {
                duplicated = null;
            }

            if (duplicated != null)
            {
                SetBestParameters(duplicated, summary);
                // Adds the new type to the run cache, so FindAnnotationSymbol sees it even when it
                // searches only the cache.
                BelravelV271RegistrarSimbolo(duplicated);
                return duplicated;
            }

            SetBestParameters(baseSymbol, summary);
            return baseSymbol;
        }

        /// <summary>
        /// Builds "&lt;base&gt;_&lt;ownerId&gt;_&lt;index&gt;". For example, "Fiacao" with owner
        /// 123 and index 0 gives "Fiacao_123_0". An empty target name falls back to the label, then
        /// to TARGET_FAMILY_NAME. The 120-character limit applies to the whole result, so a very
        /// long base can cut part of the suffix off.
        /// </summary>
        private string BuildUniqueAnnotationTypeName(string targetTypeName, string label, long ownerId, int index)
        {
            string baseName = SafeString(targetTypeName).Trim();
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = SafeString(label).Trim();
            if (string.IsNullOrWhiteSpace(baseName))
                baseName = TARGET_FAMILY_NAME;

            string suffix = "_" + ownerId.ToString(CultureInfo.InvariantCulture) + "_" + index.ToString(CultureInfo.InvariantCulture);
            string combined = baseName + suffix;
            return SanitizeTypeName(combined, 120);
        }

        /// <summary>
        /// Keeps only letters, digits, space, underscore, hyphen, comma and parentheses, then
        /// collapses spaces, trims and cuts to maxLen. "QD-1: 1a/2b" becomes "QD-1 1a2b". If
        /// nothing survives, TARGET_FAMILY_NAME is returned.
        /// </summary>
        private string SanitizeTypeName(string input, int maxLen)
        {
            string s = SafeString(input);
            if (string.IsNullOrWhiteSpace(s))
                return TARGET_FAMILY_NAME;

            StringBuilder sb = new StringBuilder();
            foreach (char ch in s)
            {
                if (char.IsLetterOrDigit(ch) ||
                    ch == ' ' || ch == '_' || ch == '-' || ch == ',' || ch == '(' || ch == ')')
                {
                    sb.Append(ch);
                }
            }

            string clean = sb.ToString().Trim();
            // Repeats until no double space is left, so runs of any length end up as a single
            // space.
            while (clean.Contains("  "))
                clean = clean.Replace("  ", " ");

            // Trims again after cutting, so the limit cannot leave a trailing space.
            if (clean.Length > maxLen)
                clean = clean.Substring(0, maxLen).Trim();

            if (string.IsNullOrWhiteSpace(clean))
                clean = TARGET_FAMILY_NAME;

            return clean;
        }

        /// <summary>
        /// Gives the form used for loose type-name comparison: trimmed, spaces collapsed, the space
        /// after commas removed, and upper-cased. "  tag  1a, 2b " becomes "TAG 1A,2B".
        /// </summary>
        private string NormalizeTypeName(string s)
        {
            s = SafeString(s).Trim();
            while (s.Contains("  "))
                s = s.Replace("  ", " ");

            s = s.Replace(", ", ",");
            return s.ToUpperInvariant();
        }
    }
}
