/*
 * Provides the diagnostic and clean-up helpers a circuiting command uses to link lighting fixtures
 * to the switch systems and devices that control them. Diagnostic rows describe one parameter on
 * one target element: its metadata, its value before and after a write, and whether a write was
 * tried; the rows are escaped and joined with semicolons into a StringBuilder. Switch system
 * discovery first checks each system's dependent elements, then probes by overwriting every
 * editable device Switch ID with a per-device token, deleting each remaining system inside a
 * rolled-back subtransaction and watching whether target fixtures lose their token. The token
 * writes are shared state: apply, read, probe and restore must run in that order inside an open
 * transaction. The clearing helpers walk from an element up to its host and down through its
 * nested subcomponents, and blank the Switch ID and the configured named parameters on each one.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Builds one 31-column diagnostic row. The columns are positional: timestamp, document
        /// title, nine work-item fields, five target-element fields, six parameter metadata fields,
        /// three "before" values, the candidate/attempt/result trio and three "after" values.
        /// Inserting a column shifts every later column for whatever reads the file. A null item,
        /// target or parameter yields empty cells instead of an exception.
        /// </summary>
        private static string[] CriarLinhaDiagnosticoCsv(
            Document doc,
            CircuitarDispositivoItem item,
            string nomeAlvo,
            Element alvo,
            Parameter p,
            bool candidato,
            bool tentouSet,
            string resultadoSet,
            string antesAsString,
            string antesAsValueString,
            string antesRaw,
            string depoisAsString,
            string depoisAsValueString,
            string depoisRaw)
        {
            string nomePara = string.Empty;
            string nomeNormalizado = string.Empty;
            string storageType = string.Empty;
            string readOnly = string.Empty;
            string isShared = string.Empty;
            string guid = string.Empty;

            // The metadata reads share one try block, so a failure partway keeps the fields
            // already read. For example, if IsReadOnly throws, the name, normalized name and
            // storage type stay filled and read-only, shared and GUID stay empty.
            try
            {
                if (p != null && p.Definition != null)
                {
                    nomePara = p.Definition.Name ?? string.Empty;
                    nomeNormalizado = NomeParametroNormalizado(p);
                    storageType = p.StorageType.ToString();
                    readOnly = p.IsReadOnly.ToString();
                    isShared = ParametroIsSharedSeguro(p);
                    guid = ParametroGuidSeguro(p);
                }
            }
            catch
            {
            }

            // The timestamp uses local time with a fixed pattern. Numeric ids use the invariant
            // culture so the cells do not change with the user's regional settings.
            string[] linha = new[]
            {
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                doc == null ? string.Empty : doc.Title ?? string.Empty,

                item == null ? string.Empty : item.ElementIdInt.ToString(CultureInfo.InvariantCulture),
                item == null ? string.Empty : item.Ambiente ?? string.Empty,
                item == null ? string.Empty : item.Categoria ?? string.Empty,
                item == null ? string.Empty : item.FamiliaTipo ?? string.Empty,
                item == null ? string.Empty : item.FuncaoCircuito ?? string.Empty,
                item == null ? string.Empty : item.Uso ?? string.Empty,
                item == null ? string.Empty : item.Circuito ?? string.Empty,
                item == null ? string.Empty : item.Qdc ?? string.Empty,
                item == null ? string.Empty : item.IdComando ?? string.Empty,

                nomeAlvo ?? string.Empty,
                alvo == null ? string.Empty : BelravelIdInt(alvo.Id).ToString(CultureInfo.InvariantCulture),
                ObterCategoriaLegivel(alvo),
                ObterFamiliaElemento(alvo),
                ObterTipoElemento(alvo),

                nomePara,
                nomeNormalizado,
                storageType,
                readOnly,
                isShared,
                guid,

                antesAsString ?? string.Empty,
                antesAsValueString ?? string.Empty,
                antesRaw ?? string.Empty,

                candidato ? "SIM" : "NÃO",
                tentouSet ? "SIM" : "NÃO",
                resultadoSet ?? string.Empty,

                depoisAsString ?? string.Empty,
                depoisAsValueString ?? string.Empty,
                depoisRaw ?? string.Empty
            };

            return linha;
        }

        /// <summary>
        /// Returns true when the parameter's normalized name matches either name heuristic, or
        /// equals any configured parameter name after the same normalization. Blank configured
        /// names are skipped, so an empty normalized name never counts as a match. Any exception
        /// also gives false.
        /// </summary>
        private static bool ParametroEhCandidatoIdComandoParaDiagnostico(Parameter p)
        {
            try
            {
                if (p == null || p.Definition == null)
                    return false;

                string nome = NomeParametroNormalizado(p);

                if (NomePareceIdComandoDeLuminaria(nome) || NomePareceIdComando(nome))
                    return true;

                foreach (string nomeParam in NomesParametroIdComando())
                {
                    string nomeCfgNormalizado = NormalizarNomeParametro(nomeParam);

                    if (!string.IsNullOrWhiteSpace(nomeCfgNormalizado) && nome == nomeCfgNormalizado)
                        return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Reads text only from String-storage parameters. Integer, double and element-id
        /// parameters give an empty cell here and are covered by the raw reader instead.
        /// </summary>
        private static string ValorParametroAsStringSeguro(Parameter p)
        {
            try
            {
                if (p == null)
                    return string.Empty;

                if (p.StorageType == StorageType.String)
                {
                    string v = p.AsString();
                    return v ?? string.Empty;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// AsValueString formats the value with the document's display units, so it can differ from
        /// the raw value. For example, a length stored in feet can show in millimetres here.
        /// </summary>
        private static string ValorParametroAsValueStringSeguro(Parameter p)
        {
            try
            {
                if (p == null)
                    return string.Empty;

                string v = p.AsValueString();
                return v ?? string.Empty;
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Renders the stored value by storage type, with no unit formatting. Storage types not
        /// handled below, and any exception, give an empty string.
        /// </summary>
        private static string ValorParametroRawSeguro(Document doc, Parameter p)
        {
            try
            {
                if (p == null)
                    return string.Empty;

                if (p.StorageType == StorageType.String)
                {
                    return p.AsString() ?? string.Empty;
                }

                if (p.StorageType == StorageType.Integer)
                {
                    return p.AsInteger().ToString(CultureInfo.InvariantCulture);
                }

                if (p.StorageType == StorageType.Double)
                {
                    // Doubles are internal Revit units, written with up to ten decimals, trailing
                    // zeros dropped and a dot separator. For example, 2.5 gives "2.5" and one
                    // third gives "0.3333333333".
                    return p.AsDouble().ToString("0.##########", CultureInfo.InvariantCulture);
                }

                // Element-id values are written as "id | name" when the referenced element
                // resolves and has a name, otherwise as the bare id. The name lookup has its own
                // try block, so a failed lookup still leaves the id.
                if (p.StorageType == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    int idInt = BelravelIdInt(id);

                    string nomeElemento = string.Empty;

                    try
                    {
                        if (doc != null && id != null && id != ElementId.InvalidElementId)
                        {
                            Element eRef = doc.GetElement(id);
                            if (eRef != null)
                                nomeElemento = ObterNomeElemento(eRef);
                        }
                    }
                    catch
                    {
                    }

                    if (string.IsNullOrWhiteSpace(nomeElemento))
                        return idInt.ToString(CultureInfo.InvariantCulture);

                    return idInt.ToString(CultureInfo.InvariantCulture) + " | " + nomeElemento;
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns "True" or "False" as text, or empty for a null parameter or a failed read, so
        /// the result fits directly into a CSV cell.
        /// </summary>
        private static string ParametroIsSharedSeguro(Parameter p)
        {
            try
            {
                if (p == null)
                    return string.Empty;

                return p.IsShared.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ParametroGuidSeguro(Parameter p)
        {
            try
            {
                // The GUID is read only for shared parameters, since only those carry one; every
                // other case gives an empty cell.
                if (p != null && p.IsShared)
                {
                    Guid g = p.GUID;
                    return g.ToString();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Each value is escaped on its own before joining, so a semicolon inside a value cannot
        /// split it into two columns. A null builder or value array writes nothing.
        /// </summary>
        private static void EscreverLinhaCsv(StringBuilder sb, params string[] valores)
        {
            try
            {
                if (sb == null || valores == null)
                    return;

                sb.AppendLine(string.Join(";", valores.Select(v => EscaparCsv(v)).ToArray()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Newlines become spaces first, so every row stays on one physical line. Quoting is then
        /// triggered by a semicolon or a double quote. For example, a;"b becomes "a;""b".
        /// </summary>
        private static string EscaparCsv(string valor)
        {
            if (valor == null)
                valor = string.Empty;

            valor = valor.Replace("\r", " ").Replace("\n", " ");

            bool precisaAspas = valor.Contains(";") || valor.Contains("\"") || valor.Contains("\n") || valor.Contains("\r");

            // Embedded quotes are doubled whether or not the value ends up wrapped.
            valor = valor.Replace("\"", "\"\"");

            if (!precisaAspas)
                return valor;

            return "\"" + valor + "\"";
        }
        // ==========================================================
        // BELRAVEL_V6.14.1 - SWITCH SYSTEMS / LUMINÁRIAS VINCULADAS POR ID COMANDO
        // ==========================================================
        // Substitui temporariamente o Switch ID das teclas por token único para
        // identificar quais Switch Systems controlam as luminárias e restaura
        // o ID original em seguida.

        private static List<Element> BelravelV6141ColetarSwitchSystemsNativos(Document doc)
        {
            // Returns switch-system instances with duplicate ids collapsed to the first one. A
            // null document or a failed collection gives an empty list instead of an exception.
            try
            {
                if (doc == null)
                    return new List<Element>();

                return new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_SwitchSystem)
                    .WhereElementIsNotElementType()
                    .ToElements()
                    .Where(e => e != null)
                    .GroupBy(e => BelravelIdInt(e.Id))
                    .Select(g => g.First())
                    .ToList();
            }
            catch
            {
                return new List<Element>();
            }
        }

        /// <summary>
        /// Collects the lighting-device instances, plus any nested subcomponents reached from them,
        /// whose built-in Switch ID is a writable string. These are exactly the elements the token
        /// methods can overwrite and restore.
        /// </summary>
        private static List<Element> BelravelV6141ColetarTeclasComSwitchIdEditavel(Document doc)
        {
            // Keyed by integer id so an element reached both directly and as a subcomponent is
            // kept once.
            Dictionary<int, Element> encontrados = new Dictionary<int, Element>();

            try
            {
                if (doc == null)
                    return encontrados.Values.ToList();

                // Coleta os dispositivos de iluminação (teclas) do projeto.
                Queue<Element> fila = new Queue<Element>(
                    new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_LightingDevices)
                        .WhereElementIsNotElementType()
                        .ToElements()
                        .Where(e => e != null)
                        .ToList());

                // Breadth-first walk. The id check below stops a subcomponent that is also a
                // top-level device from being processed twice. Elements without an editable Switch
                // ID are still expanded, so a host without one can still contribute editable
                // nested devices.
                while (fila.Count > 0)
                {
                    Element atual = fila.Dequeue();
                    if (atual == null)
                        continue;

                    int id = BelravelIdInt(atual.Id);
                    if (id <= 0 || encontrados.ContainsKey(id))
                        continue;

                    bool switchEditavel = false;
                    try
                    {
                        Parameter p = atual.get_Parameter(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM);
                        switchEditavel = p != null && !p.IsReadOnly && p.StorageType == StorageType.String;
                    }
                    catch
                    {
                        switchEditavel = false;
                    }

                    if (switchEditavel)
                        encontrados[id] = atual;

                    // Expande subcomponentes aninhados.
                    FamilyInstance fi = atual as FamilyInstance;
                    if (fi != null)
                    {
                        try
                        {
                            ICollection<ElementId> subIds = fi.GetSubComponentIds();
                            if (subIds != null)
                            {
                                foreach (ElementId sid in subIds)
                                {
                                    try
                                    {
                                        Element sub = doc.GetElement(sid);
                                        if (sub != null)
                                            fila.Enqueue(sub);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return encontrados.Values.ToList();
        }

        /// <summary>
        /// The token uses the device's own element id, for example id 1234 gives BELRAVEL_TMP_1234.
        /// The prefix must match the StartsWith checks in the two detection methods.
        /// </summary>
        private static string BelravelV6141TokenSwitch(int id)
        {
            return "BELRAVEL_TMP_" + id.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Overwrites each device's Switch ID with its own token and returns the previous values
        /// keyed by device id, which the restore step needs. The writes need an open transaction.
        /// Devices that are skipped or fail are left out of the map.
        /// </summary>
        private static Dictionary<int, string> BelravelV6141AplicarTokensTemporarios(Document doc, IEnumerable<Element> teclas)
        {
            Dictionary<int, string> originais = new Dictionary<int, string>();

            try
            {
                foreach (Element tecla in teclas ?? Enumerable.Empty<Element>())
                {
                    try
                    {
                        if (tecla == null)
                            continue;

                        int id = BelravelIdInt(tecla.Id);
                        if (id <= 0)
                            continue;

                        Parameter p = tecla.get_Parameter(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM);
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                            continue;

                        string atual = string.Empty;
                        try { atual = p.AsString() ?? string.Empty; } catch { atual = string.Empty; }

                        // The original is recorded before the write. A device whose Set then
                        // throws is therefore still in the map and will be restored to the same
                        // value.
                        originais[id] = atual;
                        p.Set(BelravelV6141TokenSwitch(id));
                    }
                    catch
                    {
                    }
                }

                // Regenerating lets the tokens reach the fixtures before their Switch ID values
                // are read.
                try { doc.Regenerate(); } catch { }
            }
            catch
            {
            }

            return originais;
        }

        /// <summary>
        /// Writes back the value saved for each device. A device missing from the map gets an empty
        /// Switch ID, not its current token.
        /// </summary>
        private static void BelravelV6141RestaurarTokensTemporarios(Document doc, IEnumerable<Element> teclas, Dictionary<int, string> originais)
        {
            try
            {
                foreach (Element tecla in teclas ?? Enumerable.Empty<Element>())
                {
                    try
                    {
                        if (tecla == null)
                            continue;

                        int id = BelravelIdInt(tecla.Id);
                        if (id <= 0)
                            continue;

                        Parameter p = tecla.get_Parameter(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM);
                        if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                            continue;

                        string restaurar = string.Empty;
                        if (originais != null && originais.ContainsKey(id))
                            restaurar = originais[id] ?? string.Empty;

                        p.Set(restaurar);
                    }
                    catch
                    {
                    }
                }

                try { doc.Regenerate(); } catch { }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps each positive fixture id to its trimmed Switch ID as read by the native reader. Ids
        /// that do not resolve to an element get no entry, so callers cannot assume one key per
        /// input id.
        /// </summary>
        private static Dictionary<int, string> BelravelV6141LerSwitchIdsLuminarias(Document doc, IEnumerable<int> idsLuminarias)
        {
            Dictionary<int, string> mapa = new Dictionary<int, string>();

            try
            {
                foreach (int idInt in idsLuminarias ?? Enumerable.Empty<int>())
                {
                    try
                    {
                        if (idInt <= 0)
                            continue;

                        Element e = doc.GetElement(CriarElementIdCompat(idInt));
                        if (e == null)
                            continue;

                        string valor = string.Empty;
                        try { valor = LerIdComandoNativoRevit(e) ?? string.Empty; } catch { valor = string.Empty; }
                        mapa[idInt] = (valor ?? string.Empty).Trim();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return mapa;
        }

        /// <summary>
        /// Returns the ids of the switch systems that control any of the target fixtures, or of
        /// every switch system when the delete-all flag is set. The out count is the number of
        /// switch systems in the project, whether or not they match. The probing phase deletes
        /// elements, so it must run inside an open transaction.
        /// </summary>
        private static List<ElementId> BelravelV6141EncontrarSwitchSystemsDosAlvos(Document doc, HashSet<int> idsLuminariasAlvo, bool apagarTodosDoProjeto, out int totalEncontrados)
        {
            List<ElementId> ids = new List<ElementId>();
            totalEncontrados = 0;

            try
            {
                if (doc == null)
                    return ids;

                List<Element> switches = BelravelV6141ColetarSwitchSystemsNativos(doc);
                totalEncontrados = switches.Count;

                if (switches.Count == 0)
                    return ids;

                if (apagarTodosDoProjeto)
                {
                    return switches
                        .Select(s => s.Id)
                        .Where(id => id != null && id != ElementId.InvalidElementId)
                        .ToList();
                }

                // With no target fixtures there is nothing to match, so an empty list is returned
                // even though switch systems exist.
                HashSet<int> alvos = idsLuminariasAlvo ?? new HashSet<int>();
                if (alvos.Count == 0)
                    return ids;

                // 1) Relação direta pelos elementos dependentes do Switch System.
                HashSet<int> idsSwitchAdicionados = new HashSet<int>();
                foreach (Element sw in switches)
                {
                    try
                    {
                        ICollection<ElementId> dependentes = sw.GetDependentElements(null);
                        if (dependentes == null)
                            continue;

                        // A system is taken directly when any of its dependent element ids is a
                        // target fixture. Those systems are skipped by the slower probe below.
                        if (dependentes.Any(depId => alvos.Contains(BelravelIdInt(depId))))
                        {
                            int idSw = BelravelIdInt(sw.Id);
                            if (idSw > 0 && idsSwitchAdicionados.Add(idSw))
                                ids.Add(sw.Id);
                        }
                    }
                    catch
                    {
                    }
                }

                // 2) Fallback: troca temporariamente o Switch ID das teclas por token único,
                // apaga cada Switch System em subtransação com rollback e verifica se o
                // Switch ID das luminárias alvo mudou.
                List<Element> teclasComSwitch = BelravelV6141ColetarTeclasComSwitchIdEditavel(doc);
                if (teclasComSwitch.Count == 0)
                    return ids;

                // After this, fixtures that draw their Switch ID from a device show that device's
                // token, while unlinked fixtures keep their own value.
                Dictionary<int, string> originais = BelravelV6141AplicarTokensTemporarios(doc, teclasComSwitch);
                Dictionary<int, string> switchIdsLuminarias = BelravelV6141LerSwitchIdsLuminarias(doc, alvos);

                // Only fixtures that picked up a token can reveal a link, so only they are checked
                // after each deletion. If none did, no system is probed, but the tokens are still
                // restored below.
                List<int> tokensAtivos = switchIdsLuminarias
                    .Where(kv => !string.IsNullOrWhiteSpace(kv.Value) && kv.Value.StartsWith("BELRAVEL_TMP_", StringComparison.OrdinalIgnoreCase))
                    .Select(kv => kv.Key)
                    .ToList();

                if (tokensAtivos.Count > 0)
                {
                    foreach (Element sw in switches)
                    {
                        int idSw = BelravelIdInt(sw.Id);
                        if (idSw <= 0)
                            continue;

                        if (idsSwitchAdicionados.Contains(idSw))
                            continue;

                        // A subtransaction lets each deletion be undone on its own while the token
                        // writes in the enclosing transaction stay in place for the next system.
                        SubTransaction st = new SubTransaction(doc);
                        bool afetou = false;

                        try
                        {
                            st.Start();

                            doc.Delete(sw.Id);
                            try { doc.Regenerate(); } catch { }

                            foreach (int lumId in tokensAtivos)
                            {
                                string antes = switchIdsLuminarias.ContainsKey(lumId) ? switchIdsLuminarias[lumId] : string.Empty;
                                Element lum = doc.GetElement(CriarElementIdCompat(lumId));
                                string depois = lum != null ? (LerIdComandoNativoRevit(lum) ?? string.Empty).Trim() : string.Empty;

                                // Before deletion, every fixture in tokensAtivos carried a
                                // BELRAVEL_TMP_ token. If deleting this switch system changes that
                                // value, the system was what linked the fixture to a device. One
                                // changed fixture is enough to mark the system, so the loop stops
                                // there.
                                if (!string.Equals(antes, depois, StringComparison.OrdinalIgnoreCase))
                                {
                                    afetou = true;
                                    break;
                                }
                            }

                            // Rolling back brings the switch system back, so every later system is
                            // tested against the same starting model.
                            st.RollBack();
                        }
                        catch
                        {
                            // On an exception the subtransaction is closed only if it is still
                            // open, so one failed probe does not leave the document
                            // mid-subtransaction.
                            try { if (st.HasStarted() && !st.HasEnded()) st.RollBack(); } catch { }
                        }

                        // Regenerating after the rollback refreshes the fixtures' Switch ID values
                        // before the next system is deleted.
                        try { doc.Regenerate(); } catch { }

                        if (afetou && idsSwitchAdicionados.Add(idSw))
                            ids.Add(sw.Id);
                    }
                }

                // Restores the original device Switch IDs after every system has been probed, once
                // the collection step has returned some devices.
                BelravelV6141RestaurarTokensTemporarios(doc, teclasComSwitch, originais);
            }
            catch
            {
            }

            // Drops invalid ids and collapses duplicates by integer id before returning.
            return ids
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .GroupBy(id => BelravelIdInt(id))
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Lists, in ascending order, the target fixtures that still take a Switch ID from some
        /// device. The check applies the tokens and looks for them on the fixtures. The method
        /// starts and rolls back its own transaction, so it must be called with no transaction
        /// open, and the document ends up unchanged.
        /// </summary>
        private static List<int> BelravelV6141DetectarVinculosOcultosRestantes(Document doc, IEnumerable<int> idsLuminariasAlvo)
        {
            HashSet<int> invalidas = new HashSet<int>();
            Transaction t = null;

            try
            {
                if (doc == null)
                    return invalidas.ToList();

                // Non-positive ids are dropped and repeats merged before any work is done.
                HashSet<int> ids = new HashSet<int>((idsLuminariasAlvo ?? Enumerable.Empty<int>()).Where(x => x > 0));
                if (ids.Count == 0)
                    return invalidas.ToList();

                // Varredura dedicada das teclas com Switch ID editável.
                List<Element> teclasParaDiagnostico = BelravelV6141ColetarTeclasComSwitchIdEditavel(doc);
                if (teclasParaDiagnostico.Count == 0)
                    return invalidas.ToList();

                t = new Transaction(doc, "BELRAVEL - Validar Switch Systems Ocultos");
                t.Start();
                // The saved originals are not needed because the rollback below discards every
                // token write.
                BelravelV6141AplicarTokensTemporarios(doc, teclasParaDiagnostico);

                Dictionary<int, string> switchIdsLuminarias = BelravelV6141LerSwitchIdsLuminarias(doc, ids);
                foreach (KeyValuePair<int, string> kv in switchIdsLuminarias)
                {
                    // A fixture that shows a token is still linked to a device. For example, a
                    // fixture reading "BELRAVEL_TMP_1234" is still driven by device 1234.
                    if (!string.IsNullOrWhiteSpace(kv.Value) && kv.Value.StartsWith("BELRAVEL_TMP_", StringComparison.OrdinalIgnoreCase))
                        invalidas.Add(kv.Key);
                }

                t.RollBack();
            }
            catch
            {
                // Rolls back only a transaction that started and has not ended, so an exception
                // before Start does not cause a second error.
                try { if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
            }

            try { doc.Regenerate(); } catch { }
            return invalidas.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Returns the element itself, its chain of host family instances and all nested
        /// subcomponents reachable from any of them, each element once. For example, starting at a
        /// nested light inside a host family with two nested parts gives the light, the host and
        /// the other part.
        /// </summary>
        private static List<Element> BelravelV6139ExpandirHostESubcomponentes(Document doc, Element origem)
        {
            List<Element> lista = new List<Element>();

            try
            {
                if (doc == null || origem == null)
                    return lista;

                // The id dictionary both removes duplicates and stops the walk from looping.
                // Without it, a host would queue its subcomponent and the subcomponent would queue
                // its host again and again.
                Dictionary<int, Element> porId = new Dictionary<int, Element>();
                Queue<Element> fila = new Queue<Element>();
                fila.Enqueue(origem);

                while (fila.Count > 0)
                {
                    Element atual = fila.Dequeue();
                    if (atual == null)
                        continue;

                    int idAtual = BelravelIdInt(atual.Id);
                    if (idAtual <= 0 || porId.ContainsKey(idAtual))
                        continue;

                    porId[idAtual] = atual;

                    FamilyInstance fi = atual as FamilyInstance;
                    if (fi != null)
                    {
                        // Sobe para o dispositivo hospedeiro, preservando o elemento atual.
                        try
                        {
                            // Moving up to the host is needed because the host may hold the Switch
                            // ID or sibling parts that the starting element cannot reach on its
                            // own.
                            FamilyInstance superComp = fi.SuperComponent as FamilyInstance;
                            if (superComp != null)
                                fila.Enqueue(superComp);
                        }
                        catch
                        {
                        }

                        // Desce para subcomponentes.
                        try
                        {
                            ICollection<ElementId> subIds = fi.GetSubComponentIds();
                            if (subIds != null)
                            {
                                foreach (ElementId sid in subIds)
                                {
                                    try
                                    {
                                        Element sub = doc.GetElement(sid);
                                        if (sub != null)
                                            fila.Enqueue(sub);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // The order of the returned elements comes from dictionary enumeration and is not
                // meant to be relied on.
                lista = porId.Values.Where(x => x != null).ToList();
            }
            catch
            {
            }

            return lista;
        }

        /// <summary>
        /// Blanks the native Switch ID and every configured named text parameter that currently
        /// holds a non-blank value. The ref counters add one per parameter cleared, and the return
        /// value says whether anything changed. The writes need an open transaction.
        /// </summary>
        private static bool BelravelV6139LimparIdComandoEmElemento(
            Element e,
            ref int idsNativosLimpos,
            ref int idsNomeadosLimpos)
        {
            bool alterou = false;

            try
            {
                if (e == null)
                    return false;

                // 1) Parâmetro nativo Switch ID do Revit.
                try
                {
                    Parameter pSwitch = e.get_Parameter(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM);
                    if (pSwitch != null && !pSwitch.IsReadOnly && pSwitch.StorageType == StorageType.String)
                    {
                        string atual = string.Empty;
                        try { atual = pSwitch.AsString() ?? string.Empty; } catch { atual = string.Empty; }

                        // Blank values are left alone, so the counters count only real changes.
                        if (!string.IsNullOrWhiteSpace(atual))
                        {
                            pSwitch.Set(string.Empty);
                            idsNativosLimpos++;
                            alterou = true;
                        }
                    }
                }
                catch
                {
                }

                // 2) Parâmetros nomeados configurados na ferramenta.
                foreach (string nomeParam in NomesParametroIdComando())
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nomeParam))
                            continue;

                        // The lookup by name can return several parameters with the same name, and
                        // each writable text one that holds a value is cleared and counted.
                        IList<Parameter> ps = e.GetParameters(nomeParam);
                        if (ps == null || ps.Count == 0)
                            continue;

                        foreach (Parameter p in ps)
                        {
                            try
                            {
                                if (p == null || p.IsReadOnly || p.StorageType != StorageType.String)
                                    continue;

                                string atual = p.AsString() ?? string.Empty;
                                if (string.IsNullOrWhiteSpace(atual))
                                    continue;

                                p.Set(string.Empty);
                                idsNomeadosLimpos++;
                                alterou = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return alterou;
        }

        /// <summary>
        /// Applies the clear to the element and every host and subcomponent related to it. The
        /// result counts elements changed, not parameters. For example, a host with a Switch ID and
        /// one named value plus a subcomponent with one named value gives 2 changed elements, 1
        /// native clear and 2 named clears.
        /// </summary>
        private static int BelravelV6139LimparIdComandoRecursivo(
            Document doc,
            Element origem,
            ref int idsNativosLimpos,
            ref int idsNomeadosLimpos)
        {
            int afetados = 0;

            try
            {
                List<Element> relacionados = BelravelV6139ExpandirHostESubcomponentes(doc, origem);

                foreach (Element ligado in relacionados)
                {
                    try
                    {
                        // A failure on one related element is skipped so the remaining elements
                        // are still cleared.
                        if (BelravelV6139LimparIdComandoEmElemento(ligado, ref idsNativosLimpos, ref idsNomeadosLimpos))
                            afetados++;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return afetados;
        }
    }
}
