/*
 * Keeps each device's "Uso" and revised load type in one Extensible Storage string field on a
 * DataStorage element, stored as URL-escaped key=value lines joined by "\n". It also writes
 * informed uses onto matching native power circuits, pushes circuiting data onto elements, finds
 * the circuit numbers a panel already uses and suggests the next free run of numbers. Loading
 * parses that text into a dictionary. Each save loads the full dictionary, merges its own entries,
 * sorts by key and replaces the whole entity inside its own transaction. Keys come from
 * ChaveUsoItem, and load-type keys carry an extra prefix, so uses and load types share one map and
 * each save keeps the other's entries. Starting a Transaction while another is open on the
 * document throws, and the outer catch then drops that whole write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ExtensibleStorage = Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Writes each informed use onto the first power circuit that contains the item's element,
        /// and writes each circuit at most once. An item is used only when its key has a non-blank
        /// use, it is an outlet or a lighting item, and its element still exists. If two items fall
        /// in the same circuit, only the first one writes there; the second skips that circuit and
        /// keeps looking through the remaining ones.
        /// </summary>
        private static void RegravarUsosInformadosNosCircuitosNativos(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.List<CircuitarDispositivoItem> itens,
            System.Collections.Generic.Dictionary<string, string> usosInformados)
        {
            Transaction tRegravarUsos = null;
            try
            {
                // An empty map returns before any collector runs or any transaction opens.
                if (doc == null || itens == null || usosInformados == null || usosInformados.Count == 0)
                    return;

                // Collected once and reused for every item, so circuits created later in this call
                // are not seen.
                List<ElectricalSystem> sistemasAlvo = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null && SistemaEhCircuitoDePotencia(s))
                    .ToList();

                if (sistemasAlvo == null || sistemasAlvo.Count == 0)
                    return;

                // One transaction covers all items; per-item and per-circuit failures are
                // swallowed, so one bad item does not discard the writes already made.
                tRegravarUsos = new Transaction(doc, "BELRAVEL - Preservar Uso No Circuito Nativo");
                tRegravarUsos.Start();
                ConfigurarFalhasParaRollbackSeguro(tRegravarUsos);

                // Integer ids of circuits already written in this pass, checked before each
                // containment test.
                HashSet<int> sistemasAtualizados = new HashSet<int>();

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null || item.ElementIdInt <= 0)
                            continue;

                        string usoInformado;
                        // Uses the same ChaveUsoItem key as the save and apply methods, so
                        // informed and persisted uses line up.
                        if (!usosInformados.TryGetValue(ChaveUsoItem(item), out usoInformado) || string.IsNullOrWhiteSpace(usoInformado))
                            continue;

                        if (!ItemEhTomada(item) && !ItemEhIluminacao(item))
                            continue;

                        Element elemento = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                        if (elemento == null)
                            continue;

                        foreach (ElectricalSystem sistema in sistemasAlvo)
                        {
                            try
                            {
                                if (sistema == null)
                                    continue;

                                int sistemaId = BelravelIdInt(sistema.Id);
                                if (sistemasAtualizados.Contains(sistemaId))
                                    continue;

                                if (!SistemaContemItemLogicoOuSubcomponente(doc, sistema, elemento, item))
                                    continue;

                                // Candidate parameter names in Portuguese and English for the
                                // circuit number; the same list is used when reading occupied
                                // circuits.
                                string circuitoNativo = LerParametroTexto(
                                    sistema,
                                    "Número do Circuito",
                                    "Numero do Circuito",
                                    "Nº Circuito",
                                    "N° Circuito",
                                    "Circuit Number",
                                    "Circuito",
                                    "Circuit",
                                    "Circuit Name",
                                    "Number");

                                // The circuit numbers are compared only when both the item's
                                // circuit and the native one are valid names; if either is not,
                                // containment alone decides the match.
                                if (CircuitoNativoNomeadoValido(item.Circuito) && CircuitoNativoNomeadoValido(circuitoNativo))
                                {
                                    string circuitoItem = NormalizarCircuitoParaComparacao(item.Circuito);
                                    string circuitoSistema = NormalizarCircuitoParaComparacao(circuitoNativo);
                                    if (!string.Equals(circuitoItem, circuitoSistema, StringComparison.OrdinalIgnoreCase))
                                        continue;
                                }

                                // The counters are filled by the helpers but not read here.
                                int alterados = 0, erros = 0;
                                AplicarClassificacaoCarga(sistema, usoInformado, ref alterados, ref erros);
                                AplicarParametroTexto(
                                    sistema,
                                    new string[] { "BELRAVEL_Tipo_Carga", "V8_Tipo_Carga", "Tipo de Carga", "Tipo Carga", "Load Classification", "Load Type", "Uso", "Use" },
                                    usoInformado,
                                    ref alterados,
                                    ref erros);

                                // Recording the id and breaking means each item updates at most
                                // one circuit.
                                sistemasAtualizados.Add(sistemaId);
                                break;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                // Commits even when some items failed inside their own try blocks.
                tRegravarUsos.Commit();
            }
            catch
            {
                // HasStarted is false when the failure came before Start, so rollback is only
                // attempted on a transaction that is actually open.
                try { if (tRegravarUsos != null && tRegravarUsos.HasStarted() && !tRegravarUsos.HasEnded()) tRegravarUsos.RollBack(); } catch { }
            }
        }



        // =====================================================================
        // MEMÓRIA REAL DO PLUGIN - USO / GRUPO
        // Essas funções continuam gravando/lendo o Uso dos dispositivos.
        // Elas NÃO sincronizam mais o Uso no circuito elétrico nativo do Revit.
        // A sincronização nativa passou a existir apenas em Tipo de Carga.
        // =====================================================================
        private static ExtensibleStorage.Schema ObterOuCriarSchemaUsosPlugin()
        {
            // Schema.Lookup finds a schema already registered in the session, so the builder runs
            // only the first time. The schema has public read and write access and one string
            // field, "Dados". Any failure yields null, and callers then treat the store as absent.
            try
            {
                ExtensibleStorage.Schema schemaExistente = ExtensibleStorage.Schema.Lookup(BELRAVEL_USO_STORAGE_SCHEMA_GUID);
                if (schemaExistente != null)
                    return schemaExistente;

                var builder = new ExtensibleStorage.SchemaBuilder(BELRAVEL_USO_STORAGE_SCHEMA_GUID);
                builder.SetSchemaName(BELRAVEL_USO_STORAGE_SCHEMA_NAME);
                builder.SetReadAccessLevel(ExtensibleStorage.AccessLevel.Public);
                builder.SetWriteAccessLevel(ExtensibleStorage.AccessLevel.Public);
                // The field name must match the "Dados" strings used by Get and Set below.
                builder.AddSimpleField("Dados", typeof(string));
                return builder.Finish();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the first DataStorage whose entity for the schema is valid. When none exists, it
        /// creates a new, empty DataStorage only if asked. Creation needs an open transaction,
        /// which is why loading passes false and the save methods pass true inside their
        /// transactions. A new storage has no entity until SetEntity runs.
        /// </summary>
        private static ExtensibleStorage.DataStorage ObterDataStorageUsosPlugin(
            Autodesk.Revit.DB.Document doc,
            ExtensibleStorage.Schema schema,
            bool criarSeNaoExistir)
        {
            try
            {
                if (doc == null || schema == null)
                    return null;

                var existentes = new FilteredElementCollector(doc)
                    .OfClass(typeof(ExtensibleStorage.DataStorage))
                    .Cast<ExtensibleStorage.DataStorage>()
                    .Where(ds => ds != null && ds.GetEntity(schema) != null && ds.GetEntity(schema).IsValid())
                    .ToList();

                // If several storages carry the entity, the first in collector order is used and
                // the others are ignored.
                if (existentes.Count > 0)
                    return existentes[0];

                if (!criarSeNaoExistir)
                    return null;

                return ExtensibleStorage.DataStorage.Create(doc);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the stored text into a dictionary that is never null; it stays empty on any
        /// failure or when nothing is stored. Saving escapes both key and value, so the first '='
        /// on a line is the separator. For example, the line "Sala%201=Tomada" becomes the key
        /// "Sala 1" with the value "Tomada".
        /// </summary>
        private static System.Collections.Generic.Dictionary<string, string> CarregarUsosPersistidosDoPlugin(Autodesk.Revit.DB.Document doc)
        {
            var resultado = new System.Collections.Generic.Dictionary<string, string>();
            try
            {
                ExtensibleStorage.Schema schema = ObterOuCriarSchemaUsosPlugin();
                if (schema == null || doc == null)
                    return resultado;

                ExtensibleStorage.DataStorage storage = ObterDataStorageUsosPlugin(doc, schema, false);
                if (storage == null)
                    return resultado;

                ExtensibleStorage.Entity entity = storage.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                    return resultado;

                string conteudo = string.Empty;
                // A read failure is treated the same as empty content.
                try { conteudo = entity.Get<string>("Dados"); } catch { conteudo = string.Empty; }
                if (string.IsNullOrWhiteSpace(conteudo))
                    return resultado;

                string[] linhas = conteudo.Split(new string[] { "\n" }, System.StringSplitOptions.None);
                foreach (string linha in linhas)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(linha))
                            continue;

                        int idx = linha.IndexOf('=');
                        // Lines with no '=' (-1) or with an empty key (0) are skipped.
                        if (idx <= 0)
                            continue;

                        string chave = System.Uri.UnescapeDataString(linha.Substring(0, idx));
                        string valor = System.Uri.UnescapeDataString(linha.Substring(idx + 1));
                        // A repeated key keeps the last value read, and blank keys or values are
                        // dropped.
                        if (!string.IsNullOrWhiteSpace(chave) && !string.IsNullOrWhiteSpace(valor))
                            resultado[chave] = valor;
                    }
                    catch { }
                }
            }
            catch { }
            return resultado;
        }


        /// <summary>
        /// Load-type entries live in the same dictionary as uses and are told apart by this prefix.
        /// For example, the base key "K" becomes the prefix followed by "K". An empty base key
        /// yields an empty key, and callers skip it.
        /// </summary>
        private static string ChaveTipoCargaRevisao(CircuitarDispositivoItem item)
        {
            try
            {
                string chaveBase = ChaveUsoItem(item);
                if (string.IsNullOrWhiteSpace(chaveBase))
                    return string.Empty;
                return BELRAVEL_TIPO_CARGA_STORAGE_PREFIX + chaveBase;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Stores each item's trimmed TipoCargaBelravel under its prefixed key. The comparison is
        /// ordinal, so a change only in letter case still counts as a change. Nothing is written
        /// unless at least one entry changed.
        /// </summary>
        private static void SalvarTiposCargaRevisaoPersistidos(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.IEnumerable<CircuitarDispositivoItem> itens)
        {
            Autodesk.Revit.DB.Transaction t = null;
            try
            {
                if (doc == null || itens == null)
                    return;

                // The full map is loaded so that use entries stored under unprefixed keys survive
                // the rewrite.
                System.Collections.Generic.Dictionary<string, string> memoria = CarregarUsosPersistidosDoPlugin(doc);
                bool alterado = false;

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null)
                            continue;
                        if (string.IsNullOrWhiteSpace(item.TipoCargaBelravel))
                            continue;

                        string chave = ChaveTipoCargaRevisao(item);
                        if (string.IsNullOrWhiteSpace(chave))
                            continue;

                        string novoValor = item.TipoCargaBelravel.Trim();
                        string valorAtual;
                        if (!memoria.TryGetValue(chave, out valorAtual) ||
                            !string.Equals((valorAtual ?? string.Empty), novoValor, System.StringComparison.Ordinal))
                        {
                            memoria[chave] = novoValor;
                            alterado = true;
                        }
                    }
                    catch { }
                }

                // No transaction is opened when every value already matched.
                if (!alterado)
                    return;

                ExtensibleStorage.Schema schema = ObterOuCriarSchemaUsosPlugin();
                if (schema == null)
                    return;

                t = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Salvar tipos de carga revisados");
                t.Start();
                ConfigurarFalhasParaRollbackSeguro(t);

                ExtensibleStorage.DataStorage storage = ObterDataStorageUsosPlugin(doc, schema, true);
                if (storage != null)
                {
                    var linhas = new System.Collections.Generic.List<string>();
                    // Sorting by key makes the stored text the same for the same map; entries with
                    // a blank key or value are dropped here.
                    foreach (System.Collections.Generic.KeyValuePair<string, string> kvp in memoria.OrderBy(k => k.Key))
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                                continue;
                            linhas.Add(System.Uri.EscapeDataString(kvp.Key) + "=" + System.Uri.EscapeDataString(kvp.Value));
                        }
                        catch { }
                    }

                    // A new entity replaces the old one, so the text written must hold the
                    // complete map and not only the changed entries.
                    ExtensibleStorage.Entity entity = new ExtensibleStorage.Entity(schema);
                    entity.Set<string>("Dados", string.Join("\n", linhas.ToArray()));
                    storage.SetEntity(entity);
                }

                t.Commit();
            }
            catch
            {
                try { if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
            }
        }

        /// <summary>
        /// Copies saved uses back onto the items in memory. An item is overwritten only when its
        /// key is found with a non-blank value; other items keep their current Uso. No transaction
        /// is needed because only in-memory objects change.
        /// </summary>
        private static void AplicarUsosPersistidosDoPlugin(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.List<CircuitarDispositivoItem> itens)
        {
            try
            {
                if (doc == null || itens == null || itens.Count == 0)
                    return;

                System.Collections.Generic.Dictionary<string, string> memoria = CarregarUsosPersistidosDoPlugin(doc);
                if (memoria == null || memoria.Count == 0)
                    return;

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null)
                            continue;

                        string chave = ChaveUsoItem(item);
                        string usoSalvo;
                        if (memoria.TryGetValue(chave, out usoSalvo) && !string.IsNullOrWhiteSpace(usoSalvo))
                            item.Uso = usoSalvo;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Merges the trimmed informed uses into the stored map and rewrites it. Unlike the
        /// load-type save, it does not check whether anything changed, so it writes whenever the
        /// map is non-empty. For example, a stored {A=X} plus an informed {B=" Y "} is saved as the
        /// lines "A=X" and "B=Y".
        /// </summary>
        private static void SalvarUsosPersistidosDoPlugin(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.List<CircuitarDispositivoItem> itens,
            System.Collections.Generic.Dictionary<string, string> usosInformados)
        {
            Autodesk.Revit.DB.Transaction t = null;
            try
            {
                if (doc == null || itens == null || usosInformados == null || usosInformados.Count == 0)
                    return;

                System.Collections.Generic.Dictionary<string, string> memoria = CarregarUsosPersistidosDoPlugin(doc);

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null) continue;
                        string chave = ChaveUsoItem(item);
                        string usoNovo;
                        if (string.IsNullOrWhiteSpace(chave) || !usosInformados.TryGetValue(chave, out usoNovo) || string.IsNullOrWhiteSpace(usoNovo))
                            continue;

                        // Keys with the load-type prefix are never matched here, so those entries
                        // pass through unchanged.
                        memoria[chave] = usoNovo.Trim();
                    }
                    catch { }
                }

                // Empty only when nothing was stored and no item matched an informed use.
                if (memoria.Count == 0)
                    return;

                ExtensibleStorage.Schema schema = ObterOuCriarSchemaUsosPlugin();
                if (schema == null)
                    return;

                t = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Salvar Usos Do Circuitar Ambiente");
                t.Start();
                ConfigurarFalhasParaRollbackSeguro(t);

                ExtensibleStorage.DataStorage storage = ObterDataStorageUsosPlugin(doc, schema, true);
                if (storage != null)
                {
                    var linhas = new System.Collections.Generic.List<string>();
                    foreach (System.Collections.Generic.KeyValuePair<string, string> kvp in memoria.OrderBy(k => k.Key))
                    {
                        try
                        {
                            if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                                continue;
                            linhas.Add(System.Uri.EscapeDataString(kvp.Key) + "=" + System.Uri.EscapeDataString(kvp.Value));
                        }
                        catch { }
                    }

                    ExtensibleStorage.Entity entity = new ExtensibleStorage.Entity(schema);
                    entity.Set<string>("Dados", string.Join("\n", linhas.ToArray()));
                    storage.SetEntity(entity);
                }

                t.Commit();
            }
            catch
            {
                try { if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
            }
        }

        /// <summary>
        /// Applies each item's circuiting data to its element inside one transaction. Items with no
        /// positive id or with a missing element are skipped, and per-item failures are swallowed.
        /// The counters are discarded.
        /// </summary>
        private static void SincronizarDadosReaisNosElementos(
            Autodesk.Revit.DB.Document doc,
            System.Collections.Generic.List<CircuitarDispositivoItem> itens)
        {
            try
            {
                if (doc == null || itens == null || itens.Count == 0)
                    return;

                Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "BELRAVEL - Sincronizar Circuitos Reais");
                t.Start();
                ConfigurarFalhasParaRollbackSeguro(t);

                foreach (CircuitarDispositivoItem item in itens)
                {
                    try
                    {
                        if (item == null || item.ElementIdInt <= 0)
                            continue;

                        Element el = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                        if (el == null)
                            continue;

                        int alterados = 0, erros = 0;
                        AplicarDadosCircuitacaoNoElemento(el, item, ref alterados, ref erros);
                    }
                    catch { }
                }

                t.Commit();
            }
            catch { }
        }


        /// <summary>
        /// True when the element itself, or any subcomponent of a family instance, is among the
        /// circuit's elements. If GetSubComponentIds fails, the instance is treated as having no
        /// subcomponents.
        /// </summary>
        private static bool SistemaContemElementoOuSubcomponente(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            Autodesk.Revit.DB.Element elemento)
        {
            try
            {
                if (doc == null || sistema == null || elemento == null)
                    return false;

                HashSet<int> idsDoSistema = ObterIdsElementosDoSistema(sistema);
                if (idsDoSistema.Contains(BelravelIdInt(elemento.Id)))
                    return true;

                FamilyInstance fi = elemento as FamilyInstance;
                if (fi != null)
                {
                    ICollection<ElementId> subIds = null;
                    try { subIds = fi.GetSubComponentIds(); }
                    catch { subIds = null; }

                    if (subIds != null)
                    {
                        foreach (ElementId subId in subIds)
                        {
                            if (idsDoSistema.Contains(BelravelIdInt(subId)))
                                return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Collects the integer ids of the circuit's elements and never returns null. Elements is
        /// read directly and then again through reflection. The HashSet absorbs the repeats, and if
        /// one read fails the other can still fill the set.
        /// </summary>
        private static HashSet<int> ObterIdsElementosDoSistema(Autodesk.Revit.DB.Electrical.ElectricalSystem sistema)
        {
            HashSet<int> resultado = new HashSet<int>();
            try
            {
                if (sistema == null)
                    return resultado;

                try
                {
                    ElementSet elementos = sistema.Elements;
                    if (elementos != null)
                    {
                        foreach (Element e in elementos)
                        {
                            if (e != null)
                                resultado.Add(BelravelIdInt(e.Id));
                        }
                    }
                }
                catch { }

                try
                {
                    var prop = sistema.GetType().GetProperty("Elements");
                    if (prop != null)
                    {
                        object value = prop.GetValue(sistema, null);
                        System.Collections.IEnumerable en = value as System.Collections.IEnumerable;
                        if (en != null)
                        {
                            foreach (object item in en)
                            {
                                Element e = item as Element;
                                if (e != null)
                                    resultado.Add(BelravelIdInt(e.Id));
                            }
                        }
                    }
                }
                catch { }
            }
            catch { }

            return resultado;
        }

        /// <summary>
        /// Links lighting commands to a lighting circuit in memory. Each command gets the use
        /// "Comando" if it has none, and its power and power factor are set to zero. It then takes
        /// circuit, voltage, phase, panel and description from a lighting item, filling only fields
        /// that are blank or not positive, so values already set are kept.
        /// </summary>
        private static void VincularInterruptoresSimplesAoCircuitoDeIluminacao(System.Collections.Generic.List<CircuitarDispositivoItem> itens)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return;

                // Only lighting items that already have a circuit can be sources.
                var iluminacoesComCircuito = itens
                    .Where(i => i != null && ItemEhIluminacao(i) && !string.IsNullOrWhiteSpace(i.Circuito))
                    .ToList();

                foreach (var interruptor in itens.Where(i => ItemEhComandoDeIluminacao(i)))
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(interruptor.Uso))
                            interruptor.Uso = "Comando";

                        // Comando de iluminacao nao consome carga e nao deve alimentar centro de cargas.
                        interruptor.PotenciaVa = 0.0;
                        interruptor.FatorPotencia = 0.0;

                        // The first choice is the first lighting item in list order with the same
                        // Ambiente (case-insensitive, null read as empty) and the same positive
                        // level id.
                        CircuitarDispositivoItem alvo = iluminacoesComCircuito.FirstOrDefault(i =>
                            string.Equals(i.Ambiente ?? string.Empty, interruptor.Ambiente ?? string.Empty, StringComparison.OrdinalIgnoreCase) &&
                            i.NivelIdInt > 0 && interruptor.NivelIdInt > 0 && i.NivelIdInt == interruptor.NivelIdInt);

                        // The fallback is any lighting item on the same positive level. With no
                        // match, the command keeps only its use and its zeroed load.
                        if (alvo == null)
                            alvo = iluminacoesComCircuito.FirstOrDefault(i => i.NivelIdInt > 0 && interruptor.NivelIdInt > 0 && i.NivelIdInt == interruptor.NivelIdInt);

                        if (alvo == null)
                            continue;

                        if (string.IsNullOrWhiteSpace(interruptor.Circuito))
                            interruptor.Circuito = alvo.Circuito;
                        if (interruptor.Tensao <= 0)
                            interruptor.Tensao = alvo.Tensao;
                        if (string.IsNullOrWhiteSpace(interruptor.Fase))
                            interruptor.Fase = alvo.Fase;
                        if (string.IsNullOrWhiteSpace(interruptor.Qdc))
                            interruptor.Qdc = alvo.Qdc;
                        if (string.IsNullOrWhiteSpace(interruptor.Descricao))
                            interruptor.Descricao = alvo.Descricao;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Suggests the lowest run of free consecutive circuit numbers on a panel, one number per
        /// phase, with phases clamped to 1..3. For example, with occupied {1,2,4} and 2 phases:
        /// start 1 fails at 1, start 3 fails at 4, start 5 finds 5 and 6 free, so it returns "5,6".
        /// A single phase returns just the number. It returns empty when doc is null or nothing is
        /// found.
        /// </summary>
        private static string SugerirProximoCircuitoLivre(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Element qdcSelecionado,
            string qdcNome,
            int numeroFases)
        {
            try
            {
                if (doc == null)
                    return string.Empty;

                if (numeroFases < 1)
                    numeroFases = 1;
                if (numeroFases > 3)
                    numeroFases = 3;

                try
                {
                    // When the selected panel's normalized name differs from qdcNome, the element
                    // is dropped, and the search then relies on the name alone.
                    if (qdcSelecionado != null && !string.IsNullOrWhiteSpace(qdcNome))
                    {
                        string nomeSelecionado = NormalizarNomeParametro(ObterNomeElemento(qdcSelecionado));
                        string nomeAlvo = NormalizarNomeParametro(qdcNome);
                        if (!string.IsNullOrWhiteSpace(nomeSelecionado) &&
                            !string.IsNullOrWhiteSpace(nomeAlvo) &&
                            !string.Equals(nomeSelecionado, nomeAlvo, StringComparison.OrdinalIgnoreCase))
                        {
                            qdcSelecionado = null;
                        }
                    }
                }
                catch { }

                // The returned set is local, so adding reserves does not affect other callers.
                HashSet<int> ocupados = ObterCircuitosOcupadosDoPainel(doc, qdcSelecionado, qdcNome);

                if (qdcSelecionado != null)
                {
                    // Reserves are read only when a panel element remains, so name-only searches
                    // ignore reserves.
                    foreach (int n in NumerosReservasPainel(LerReservasPainel(qdcSelecionado)))
                        ocupados.Add(n);
                }

                const int maxCircuitos = 500;
                // Starts run from 1 to 500, and a three-phase run starting at 500 reaches 502.
                for (int inicio = 1; inicio <= maxCircuitos; inicio++)
                {
                    bool faixaLivre = true;
                    for (int k = 0; k < numeroFases; k++)
                    {
                        if (ocupados.Contains(inicio + k))
                        {
                            faixaLivre = false;
                            break;
                        }
                    }

                    if (faixaLivre)
                    {
                        if (numeroFases <= 1)
                            return inicio.ToString(System.Globalization.CultureInfo.InvariantCulture);

                        System.Collections.Generic.List<string> nums = new System.Collections.Generic.List<string>();
                        for (int k = 0; k < numeroFases; k++)
                            nums.Add((inicio + k).ToString(System.Globalization.CultureInfo.InvariantCulture));
                        return string.Join(",", nums.ToArray());
                    }
                }
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// Gathers the circuit numbers used by power circuits that belong to the panel. Every
        /// positive number parsed from the circuit text is added. When the text yields exactly one
        /// number and the circuit has more than one pole, the following numbers are filled in; for
        /// example, "7" with 3 poles adds 7, 8 and 9.
        /// </summary>
        private static HashSet<int> ObterCircuitosOcupadosDoPainel(
            Autodesk.Revit.DB.Document doc,
            Autodesk.Revit.DB.Element qdcSelecionado,
            string qdcNome)
        {
            HashSet<int> usados = new HashSet<int>();
            try
            {
                if (doc == null)
                    return usados;

                List<ElectricalSystem> sistemas = new FilteredElementCollector(doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(s => s != null)
                    .ToList();

                foreach (ElectricalSystem sistema in sistemas)
                {
                    try
                    {
                        if (!SistemaEhCircuitoDePotencia(sistema))
                            continue;

                        if (!SistemaPertenceAoPainel(sistema, qdcSelecionado, qdcNome))
                            continue;

                        string circuitoTexto = LerParametroTexto(
                            sistema,
                            "Número do Circuito",
                            "Numero do Circuito",
                            "Nº Circuito",
                            "N° Circuito",
                            "Circuit Number",
                            "Circuito",
                            "Circuit",
                            "Circuit Name",
                            "Number");

                        List<int> nums = ExtrairNumerosCircuito(circuitoTexto);
                        int polos = InferirNumeroPolosDoSistema(sistema, circuitoTexto);

                        if (nums.Count > 0)
                        {
                            foreach (int n in nums)
                            {
                                if (n > 0)
                                    usados.Add(n);
                            }

                            if (nums.Count == 1 && polos > 1)
                            {
                                int inicio = nums[0];
                                for (int k = 0; k < polos; k++)
                                    usados.Add(inicio + k);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return usados;
        }

        /// <summary>
        /// A null circuit is not a power circuit, but an exception while reading SystemType counts
        /// as one.
        /// </summary>
        private static bool SistemaEhCircuitoDePotencia(Autodesk.Revit.DB.Electrical.ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return false;

                return sistema.SystemType == ElectricalSystemType.PowerCircuit;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Decides whether a circuit belongs to the panel. With no element and no name it returns
        /// false. With an element, the BaseEquipment and BaseEquipmentId properties are read
        /// through reflection, and the first one that yields a valid value decides by id. If either
        /// property exists but yields nothing, the result is false with no name fallback. Only when
        /// neither property exists does it compare the panel-name parameter, normalized and
        /// case-insensitive.
        /// </summary>
        private static bool SistemaPertenceAoPainel(
            Autodesk.Revit.DB.Electrical.ElectricalSystem sistema,
            Autodesk.Revit.DB.Element qdcSelecionado,
            string qdcNome)
        {
            try
            {
                if (sistema == null)
                    return false;

                if (qdcSelecionado == null && string.IsNullOrWhiteSpace(qdcNome))
                    return false;

                bool algumVinculoConhecido = false;

                if (qdcSelecionado != null)
                {
                    try
                    {
                        var propBase = sistema.GetType().GetProperty("BaseEquipment");
                        if (propBase != null)
                        {
                            algumVinculoConhecido = true;
                            Element baseEquip = propBase.GetValue(sistema, null) as Element;
                            if (baseEquip != null)
                                return (BelravelIdInt(baseEquip.Id) == BelravelIdInt(qdcSelecionado.Id));
                        }
                    }
                    catch { }

                    try
                    {
                        var propBaseId = sistema.GetType().GetProperty("BaseEquipmentId");
                        if (propBaseId != null)
                        {
                            algumVinculoConhecido = true;
                            ElementId baseId = propBaseId.GetValue(sistema, null) as ElementId;
                            if (baseId != null && baseId != ElementId.InvalidElementId)
                                return (BelravelIdInt(baseId) == BelravelIdInt(qdcSelecionado.Id));
                        }
                    }
                    catch { }

                    if (algumVinculoConhecido)
                        return false;
                }

                string painel = LerParametroTexto(sistema,
                    "Painel",
                    "Panel",
                    "Panel Name",
                    "Nome do painel",
                    "Nome do Painel",
                    "QDC",
                    "Quadro",
                    "Quadro de Distribuição",
                    "Distribution Board",
                    "Board",
                    "Source Panel");

                // The target name is qdcNome when it is given; otherwise it is the selected
                // element's name.
                string destino = !string.IsNullOrWhiteSpace(qdcNome) ? qdcNome : ObterNomeElemento(qdcSelecionado);
                if (!string.IsNullOrWhiteSpace(painel) && !string.IsNullOrWhiteSpace(destino))
                {
                    string a = NormalizarNomeParametro(painel);
                    string b = NormalizarNomeParametro(destino);
                    return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch { }

            return false;
        }


        /// <summary>
        /// Trims the name and, when it has at least three words and the last two are equal ignoring
        /// case, drops the last one; for example, "Quarto 1 1" becomes "Quarto 1". Two words such
        /// as "Sala Sala" are kept. When a word is dropped, runs of spaces collapse to single
        /// spaces; otherwise the trimmed text is returned as is.
        /// </summary>
        private static string FormatarAmbienteParaExibicao(string ambiente)
        {
            try
            {
                string texto = (ambiente ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(texto))
                    return string.Empty;

                string[] partes = texto.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (partes != null && partes.Length >= 3)
                {
                    string ultima = partes[partes.Length - 1];
                    string penultima = partes[partes.Length - 2];
                    if (string.Equals(ultima, penultima, StringComparison.OrdinalIgnoreCase))
                        return string.Join(" ", partes.Take(partes.Length - 1).ToArray());
                }

                return texto;
            }
            catch
            {
                // On failure the original, untrimmed value is returned, with null read as empty.
                return ambiente ?? string.Empty;
            }
        }
    }
}
