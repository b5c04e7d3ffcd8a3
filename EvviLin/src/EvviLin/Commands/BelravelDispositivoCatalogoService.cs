/*
 * Keeps per-document catalog preferences for breakers (DJ), terminal IDR, main IDR and DPS. It
 * holds them in in-memory dictionaries keyed by the document's hash code and persists them as
 * Extensible Storage entities on ProjectInformation. Reads first lazily load the stored entities,
 * once per document key, and fall back to the official catalog option when nothing is set;
 * GravarPreferenciasCatalogo writes the current values back. Each category's preference then
 * becomes a filter over catalog items, while a per-panel manufacturer map guarded by CoerenciaLock
 * and the current and curve checks support matching catalog devices to short-circuit items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    internal static partial class BelravelDispositivoCatalogoService
    {
        /// <summary>
        /// These three strings are matched case-insensitively against stored preferences, and
        /// OpcaoCatalogoImportado is also the OrigemDados marker for imported items. Any other
        /// preference value is treated as a manufacturer name.
        /// </summary>
        public const string OpcaoCatalogoCompleto = "Automático — catálogo completo";
        public const string OpcaoCatalogoOficial = "Automático — catálogo oficial BELRAVEL";
        public const string OpcaoCatalogoImportado = "Importado pelo projetista";

        /// <summary>
        /// Reads look fields up by these names and return empty when a name is absent, so they must
        /// stay equal to the names used by the schema builders below.
        /// </summary>
        private const string PreferenciasCatalogoSchemaName = "BELRAVEL_Preferencias_Catalogo_V1";
        private const string PreferenciaDjFieldName = "FabricanteDisjuntor";
        private const string PreferenciaIdrFieldName = "FabricanteIdr";
        private const string PreferenciaDpsFieldName = "FabricanteDps";
        private const string PreferenciaVersaoFieldName = "Versao";
        private const string PreferenciaIdrPrincipalSchemaName = "BELRAVEL_Preferencia_IDR_Principal_V1";
        private const string PreferenciaIdrPrincipalFieldName = "FabricanteIdrPrincipal";
        private const string FieldName = "DadosCatalogo";

        private static string ChaveDocumentoPreferencia(Document doc)
        {
            // A null document maps to the shared key "SEM_DOC". ChavePainel and
            // ResetarCoerenciaPorPainel build their prefix the same way, so all three must change
            // together.
            return doc != null ? doc.GetHashCode().ToString(CultureInfo.InvariantCulture) : "SEM_DOC";
        }

        private static Schema ObterOuCriarSchemaPreferenciasCatalogo()
        {
            // Reuses the schema already registered under this GUID instead of building a second
            // one with the same GUID.
            Schema existente = Schema.Lookup(PreferenciasCatalogoSchemaGuid);
            if (existente != null) return existente;

            SchemaBuilder builder = new SchemaBuilder(PreferenciasCatalogoSchemaGuid);
            builder.SetSchemaName(PreferenciasCatalogoSchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(PreferenciaDjFieldName, typeof(string));
            builder.AddSimpleField(PreferenciaIdrFieldName, typeof(string));
            builder.AddSimpleField(PreferenciaDpsFieldName, typeof(string));
            builder.AddSimpleField(PreferenciaVersaoFieldName, typeof(string));
            return builder.Finish();
        }

        private static string LerPreferenciaPersistida(Entity entity, Schema schema, string fieldName)
        {
            // Any missing piece (schema, valid entity, field name or field) yields an empty string
            // rather than an exception.
            if (schema == null || !entity.IsValid() || string.IsNullOrWhiteSpace(fieldName)) return string.Empty;
            Field campo = schema.GetField(fieldName);
            if (campo == null) return string.Empty;
            try
            {
                // A null stored value becomes empty, and a failing Get also ends as empty via the
                // catch; results are trimmed.
                return (entity.Get<string>(campo) ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The key is marked as loaded before reading, so an absent schema, invalid entity or
        /// failed read is not retried for this key. The persisted values then only seed the
        /// dictionaries.
        /// </summary>
        private static void CarregarPreferenciasCatalogoPersistidas(Document doc)
        {
            if (doc == null || doc.ProjectInformation == null) return;
            string chaveDoc = ChaveDocumentoPreferencia(doc);
            lock (CoerenciaLock)
            {
                // The check and the add happen under one lock, so among concurrent callers only
                // the first goes on to read storage.
                if (PreferenciasPersistentesCarregadas.Contains(chaveDoc)) return;
                PreferenciasPersistentesCarregadas.Add(chaveDoc);
            }

            // Any failure while reading is swallowed, leaving the dictionaries as they were, so
            // callers fall back to the official option.
            try
            {
                Schema schema = Schema.Lookup(PreferenciasCatalogoSchemaGuid);
                if (schema == null) return;
                Entity entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid()) return;

                string fabDj = LerPreferenciaPersistida(entity, schema, PreferenciaDjFieldName);
                string fabIdr = LerPreferenciaPersistida(entity, schema, PreferenciaIdrFieldName);
                string fabDps = LerPreferenciaPersistida(entity, schema, PreferenciaDpsFieldName);

                lock (CoerenciaLock)
                {
                    // Blank stored values leave the existing in-memory entry, or its absence and
                    // hence the default, untouched.
                    if (!string.IsNullOrWhiteSpace(fabDj)) PreferenciaCatalogoDisjuntorPorDocumento[chaveDoc] = fabDj;
                    if (!string.IsNullOrWhiteSpace(fabIdr)) PreferenciaCatalogoIdrPorDocumento[chaveDoc] = fabIdr;
                    if (!string.IsNullOrWhiteSpace(fabDps)) PreferenciaCatalogoDpsPorDocumento[chaveDoc] = fabDps;
                }
            }
            catch
            {
            }
        }

        private static Schema ObterOuCriarSchemaPreferenciaIdrPrincipal()
        {
            Schema existente = Schema.Lookup(PreferenciaIdrPrincipalSchemaGuid);
            if (existente != null) return existente;

            SchemaBuilder builder = new SchemaBuilder(PreferenciaIdrPrincipalSchemaGuid);
            builder.SetSchemaName(PreferenciaIdrPrincipalSchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(PreferenciaIdrPrincipalFieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Follows the same load-once pattern for the main IDR preference, tracked in its own set
        /// and stored under its own schema.
        /// </summary>
        private static void CarregarPreferenciaIdrPrincipalPersistida(Document doc)
        {
            if (doc == null || doc.ProjectInformation == null) return;
            string chaveDoc = ChaveDocumentoPreferencia(doc);
            lock (CoerenciaLock)
            {
                if (PreferenciaIdrPrincipalPersistidaCarregada.Contains(chaveDoc)) return;
                PreferenciaIdrPrincipalPersistidaCarregada.Add(chaveDoc);
            }

            try
            {
                Schema schema = Schema.Lookup(PreferenciaIdrPrincipalSchemaGuid);
                if (schema == null) return;
                Entity entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid()) return;
                Field campo = schema.GetField(PreferenciaIdrPrincipalFieldName);
                if (campo == null) return;

                string valor = (entity.Get<string>(campo) ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(valor))
                {
                    // The stored text "Mesmo do IDR Terminal" is translated to
                    // OpcaoCatalogoOficial before caching; other values are cached trimmed.
                    if (string.Equals(valor, "Mesmo do IDR Terminal", StringComparison.OrdinalIgnoreCase))
                        valor = OpcaoCatalogoOficial;
                    lock (CoerenciaLock)
                        PreferenciaCatalogoIdrPrincipalPorDocumento[chaveDoc] = valor;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Loads persisted values first, so categories never set in this session are written back
        /// with their stored values rather than the default.
        /// </summary>
        public static void GravarPreferenciasCatalogo(Document doc)
        {
            if (doc == null || doc.ProjectInformation == null) return;
            CarregarPreferenciasCatalogoPersistidas(doc);

            Schema schema = ObterOuCriarSchemaPreferenciasCatalogo();
            Field campoDj = schema.GetField(PreferenciaDjFieldName);
            Field campoIdr = schema.GetField(PreferenciaIdrFieldName);
            Field campoDps = schema.GetField(PreferenciaDpsFieldName);
            Field campoVersao = schema.GetField(PreferenciaVersaoFieldName);
            // If any expected field is absent, it returns without writing anything and without
            // raising an error.
            if (campoDj == null || campoIdr == null || campoDps == null || campoVersao == null) return;

            // When the caller already has the document open for changes, the entities are written
            // inside that transaction; otherwise a dedicated one is started here.
            bool abrirTransacao = !doc.IsModifiable;
            Transaction transacao = null;
            try
            {
                if (abrirTransacao)
                {
                    transacao = new Transaction(doc, "BELRAVEL - Preferências dos catálogos");
                    transacao.Start();
                }

                Entity entity = new Entity(schema);
                // These are effective values, so a category with no preference is stored as
                // OpcaoCatalogoOficial.
                entity.Set(campoDj, ObterPreferenciaCatalogoDisjuntor(doc));
                entity.Set(campoIdr, ObterPreferenciaCatalogoIdr(doc));
                entity.Set(campoDps, ObterPreferenciaCatalogoDps(doc));
                entity.Set(campoVersao, "BELRAVEL_PREFERENCIAS_CATALOGO_V1");
                doc.ProjectInformation.SetEntity(entity);

                // The main IDR preference lives in a separate schema but is set in the same
                // transaction, so both entities commit or roll back together.
                Schema schemaIdrPrincipal = ObterOuCriarSchemaPreferenciaIdrPrincipal();
                Field campoIdrPrincipal = schemaIdrPrincipal.GetField(PreferenciaIdrPrincipalFieldName);
                if (campoIdrPrincipal != null)
                {
                    Entity entityIdrPrincipal = new Entity(schemaIdrPrincipal);
                    entityIdrPrincipal.Set(campoIdrPrincipal, ObterPreferenciaCatalogoIdrPrincipal(doc));
                    doc.ProjectInformation.SetEntity(entityIdrPrincipal);
                }

                if (abrirTransacao)
                    transacao.Commit();
            }
            catch
            {
                // Only rolls back a transaction started here and still open; the exception is
                // rethrown, and a caller-owned transaction is left for the caller to handle.
                if (abrirTransacao && transacao != null && transacao.GetStatus() == TransactionStatus.Started)
                    transacao.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Example: if the dictionary has no entry for this document, or holds only whitespace, the
        /// result is OpcaoCatalogoOficial.
        /// </summary>
        private static string ObterPreferenciaCategoria(Document doc, IDictionary<string, string> preferencias)
        {
            CarregarPreferenciasCatalogoPersistidas(doc);
            string chaveDoc = ChaveDocumentoPreferencia(doc);
            string valor;
            return preferencias != null && preferencias.TryGetValue(chaveDoc, out valor) && !string.IsNullOrWhiteSpace(valor)
                ? valor
                : OpcaoCatalogoOficial;
        }

        /// <summary>
        /// Loading before writing matters: otherwise a later first read would run the loader and
        /// overwrite this value with the stored one. A null or blank value is stored as
        /// OpcaoCatalogoOficial.
        /// </summary>
        private static void DefinirPreferenciaCategoria(Document doc, string valor, IDictionary<string, string> preferencias)
        {
            if (preferencias == null) return;
            CarregarPreferenciasCatalogoPersistidas(doc);
            preferencias[ChaveDocumentoPreferencia(doc)] = string.IsNullOrWhiteSpace(valor)
                ? OpcaoCatalogoOficial
                : valor.Trim();
        }

        public static string ObterPreferenciaCatalogoDisjuntor(Document doc)
        {
            return ObterPreferenciaCategoria(doc, PreferenciaCatalogoDisjuntorPorDocumento);
        }

        public static string ObterPreferenciaCatalogoIdr(Document doc)
        {
            return ObterPreferenciaCategoria(doc, PreferenciaCatalogoIdrPorDocumento);
        }

        /// <summary>
        /// Applies the "Mesmo do IDR Terminal" mapping again here, because the setter stores values
        /// as given, only trimmed.
        /// </summary>
        public static string ObterPreferenciaCatalogoIdrPrincipal(Document doc)
        {
            CarregarPreferenciaIdrPrincipalPersistida(doc);
            string chaveDoc = ChaveDocumentoPreferencia(doc);
            string valor;
            if (PreferenciaCatalogoIdrPrincipalPorDocumento.TryGetValue(chaveDoc, out valor)
                && !string.IsNullOrWhiteSpace(valor))
            {
                if (string.Equals(valor.Trim(), "Mesmo do IDR Terminal", StringComparison.OrdinalIgnoreCase))
                    return OpcaoCatalogoOficial;
                return valor.Trim();
            }
            return OpcaoCatalogoOficial;
        }

        /// <summary>
        /// Returns exactly what ObterPreferenciaCatalogoIdrPrincipal returns.
        /// </summary>
        public static string ObterPreferenciaCatalogoIdrPrincipalEfetiva(Document doc)
        {
            return ObterPreferenciaCatalogoIdrPrincipal(doc);
        }

        public static string ObterPreferenciaCatalogoDps(Document doc)
        {
            return ObterPreferenciaCategoria(doc, PreferenciaCatalogoDpsPorDocumento);
        }

        public static void DefinirPreferenciaCatalogoDisjuntor(Document doc, string valor)
        {
            DefinirPreferenciaCategoria(doc, valor, PreferenciaCatalogoDisjuntorPorDocumento);
            // Only a breaker change clears this document's per-panel manufacturer choices, so
            // panels choose again under the new filter; the IDR and DPS setters do not clear them.
            ResetarCoerenciaPorPainel(doc);
        }

        public static void DefinirPreferenciaCatalogoIdr(Document doc, string valor)
        {
            DefinirPreferenciaCategoria(doc, valor, PreferenciaCatalogoIdrPorDocumento);
        }

        public static void DefinirPreferenciaCatalogoIdrPrincipal(Document doc, string valor)
        {
            // Loads first for the same reason as DefinirPreferenciaCategoria, so a stored value
            // cannot later replace this one.
            CarregarPreferenciaIdrPrincipalPersistida(doc);
            PreferenciaCatalogoIdrPrincipalPorDocumento[ChaveDocumentoPreferencia(doc)] =
                string.IsNullOrWhiteSpace(valor) ? OpcaoCatalogoOficial : valor.Trim();
        }

        public static void DefinirPreferenciaCatalogoDps(Document doc, string valor)
        {
            DefinirPreferenciaCategoria(doc, valor, PreferenciaCatalogoDpsPorDocumento);
        }

        /// <summary>
        /// Gets the generic catalog preference, which is the breaker preference.
        /// </summary>
        public static string ObterPreferenciaCatalogo(Document doc)
        {
            return ObterPreferenciaCatalogoDisjuntor(doc);
        }

        public static void DefinirPreferenciaCatalogo(Document doc, string valor)
        {
            DefinirPreferenciaCatalogoDisjuntor(doc, valor);
        }

        public static string ObterResumoPreferenciasCatalogo(Document doc)
        {
            // Example output: "DJ=Automático — catálogo oficial BELRAVEL | DPS=... | IDR
            // Terminal=... | IDR Principal=...".
            return $"DJ={ObterPreferenciaCatalogoDisjuntor(doc)} | DPS={ObterPreferenciaCatalogoDps(doc)} | IDR Terminal={ObterPreferenciaCatalogoIdr(doc)} | IDR Principal={ObterPreferenciaCatalogoIdrPrincipal(doc)}";
        }

        public static List<string> ObterOpcoesCatalogo(Document doc)
        {
            return ObterOpcoesCatalogoPorCategoria(doc, "Disjuntor");
        }

        public static List<string> ObterOpcoesCatalogoIdrPrincipal(Document doc)
        {
            // The main IDR offers manufacturers from catalog items of category "IDR".
            return ObterOpcoesCatalogoPorCategoria(doc, "IDR");
        }

        /// <summary>
        /// Puts the three fixed options first, then manufacturers gathered from Ler(doc), the
        /// external protection base and CriarCatalogosReais. A blank category skips the category
        /// filter, so manufacturers from all categories are listed.
        /// </summary>
        public static List<string> ObterOpcoesCatalogoPorCategoria(Document doc, string categoria)
        {
            var opcoes = new List<string> { OpcaoCatalogoOficial, OpcaoCatalogoCompleto, OpcaoCatalogoImportado };
            string categoriaNormalizada = (categoria ?? string.Empty).Trim();
            IEnumerable<BelravelDispositivoCatalogoItem> catalogo = Ler(doc)
                .Concat(BelravelBaseProtecaoExterna.LerDispositivos())
                .Concat(CriarCatalogosReais())
                .Where(x => x != null);
            if (!string.IsNullOrWhiteSpace(categoriaNormalizada))
                catalogo = catalogo.Where(x => string.Equals((x.Categoria ?? string.Empty).Trim(), categoriaNormalizada, StringComparison.OrdinalIgnoreCase));

            // Example: Fabricante values "ABB", " abb" and "Siemens" give "ABB" and "Siemens",
            // since Distinct keeps the first spelling seen and the sort ignores case.
            var fabricantes = catalogo
                .Where(x => !string.IsNullOrWhiteSpace(x.Fabricante))
                .Select(x => x.Fabricante.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();

            opcoes.AddRange(fabricantes);
            return opcoes;
        }

        /// <summary>
        /// "IDR Principal" is tested before "IDR", and any other category, including null, falls
        /// back to the breaker preference.
        /// </summary>
        private static string ObterPreferenciaPorCategoria(Document doc, string categoria)
        {
            string c = (categoria ?? string.Empty).Trim();
            if (string.Equals(c, "IDR Principal", StringComparison.OrdinalIgnoreCase))
                return ObterPreferenciaCatalogoIdrPrincipalEfetiva(doc);
            if (string.Equals(c, "IDR", StringComparison.OrdinalIgnoreCase))
                return ObterPreferenciaCatalogoIdr(doc);
            if (string.Equals(c, "DPS", StringComparison.OrdinalIgnoreCase))
                return ObterPreferenciaCatalogoDps(doc);
            return ObterPreferenciaCatalogoDisjuntor(doc);
        }

        /// <summary>
        /// The input is copied into a list without nulls. Official excludes only imported items, so
        /// items whose OrigemDados is null or anything else stay; Importado keeps only imported
        /// items; Completo keeps all.
        /// </summary>
        private static IEnumerable<BelravelDispositivoCatalogoItem> FiltrarPorPreferencia(Document doc, IEnumerable<BelravelDispositivoCatalogoItem> catalogo, string categoria)
        {
            var lista = (catalogo ?? Enumerable.Empty<BelravelDispositivoCatalogoItem>())
                .Where(x => x != null)
                .ToList();

            string pref = ObterPreferenciaPorCategoria(doc, categoria);

            if (string.Equals(pref, OpcaoCatalogoOficial, StringComparison.OrdinalIgnoreCase))
                return lista.Where(x => !string.Equals(x.OrigemDados, OpcaoCatalogoImportado, StringComparison.OrdinalIgnoreCase));

            if (string.Equals(pref, OpcaoCatalogoImportado, StringComparison.OrdinalIgnoreCase))
                return lista.Where(x => string.Equals(x.OrigemDados, OpcaoCatalogoImportado, StringComparison.OrdinalIgnoreCase));

            if (string.Equals(pref, OpcaoCatalogoCompleto, StringComparison.OrdinalIgnoreCase))
                return lista;

            // Any other preference is a manufacturer name. Example: "Siemens" keeps an item whose
            // Fabricante is " siemens", and a name matching no item gives an empty result.
            return lista.Where(x =>
                string.Equals((x.Fabricante ?? string.Empty).Trim(), pref, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<BelravelDispositivoCatalogoItem> FiltrarPorPreferencia(Document doc, IEnumerable<BelravelDispositivoCatalogoItem> catalogo)
        {
            // Uses the breaker preference to filter.
            return FiltrarPorPreferencia(doc, catalogo, "Disjuntor");
        }

        /// <summary>
        /// Example: an imported item with Fonte "Manual" gives "Importado pelo projetista —
        /// Manual". Every item not marked imported is labelled "Catálogo oficial BELRAVEL", with "
        /// — " and the Fonte added when Fonte is present.
        /// </summary>
        private static string FormatarFonteCatalogo(BelravelDispositivoCatalogoItem item)
        {
            if (item == null) return string.Empty;

            string origem = string.Equals(item.OrigemDados, OpcaoCatalogoImportado, StringComparison.OrdinalIgnoreCase)
                ? OpcaoCatalogoImportado
                : "Catálogo oficial BELRAVEL";

            string fonte = (item.Fonte ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(fonte))
                return origem + " — " + fonte;

            return origem;
        }

        /// <summary>
        /// Keys have the form "docHash|normalizedPanel", so different spellings that
        /// NormalizarCatalogo maps to the same text share one entry.
        /// </summary>
        private static string ChavePainel(Document doc, string painel)
        {
            string docId = doc != null ? doc.GetHashCode().ToString(CultureInfo.InvariantCulture) : "SEM_DOC";
            string painelNormalizado = NormalizarCatalogo(painel);
            return docId + "|" + painelNormalizado;
        }

        public static void ResetarCoerenciaPorPainel(Document doc)
        {
            // The trailing "|" stops document hash 12 from matching keys that belong to document
            // 123.
            string prefixo = (doc != null ? doc.GetHashCode().ToString(CultureInfo.InvariantCulture) : "SEM_DOC") + "|";

            lock (CoerenciaLock)
            {
                // Keys are copied with ToList before removal, since removing from a dictionary
                // while enumerating its keys throws.
                var chaves = FabricantePorPainel.Keys
                    .Where(x => x.StartsWith(prefixo, StringComparison.OrdinalIgnoreCase))
                    .ToList();

                foreach (var chave in chaves)
                    FabricantePorPainel.Remove(chave);
            }
        }

        private static string ObterFabricanteDoPainel(Document doc, string painel)
        {
            if (string.IsNullOrWhiteSpace(painel)) return string.Empty;

            lock (CoerenciaLock)
            {
                // An empty string means no entry for this panel or a stored null; a blank panel
                // name returns empty without taking the lock.
                return FabricantePorPainel.TryGetValue(ChavePainel(doc, painel), out string fabricante)
                    ? fabricante ?? string.Empty
                    : string.Empty;
            }
        }

        private static void RegistrarFabricanteDoPainel(Document doc, string painel, string fabricante)
        {
            // Blank panel or manufacturer names are ignored; otherwise the trimmed name replaces
            // any earlier choice for the panel.
            if (string.IsNullOrWhiteSpace(painel) || string.IsNullOrWhiteSpace(fabricante)) return;

            lock (CoerenciaLock)
            {
                FabricantePorPainel[ChavePainel(doc, painel)] = fabricante.Trim();
            }
        }

        /// <summary>
        /// A zero or negative rating on either side is incompatible. Otherwise ratings must match
        /// within 0.001, except for feeder-protection items, which may take a larger device up to
        /// nominal plus max(5 A, 2 %).
        /// </summary>
        private static bool CorrenteCatalogoCompativel(BelravelCurtoCircuitoItem item, BelravelDispositivoCatalogoItem dispositivo)
        {
            if (item == null || dispositivo == null || item.DisjuntorNominalA <= 0 || dispositivo.CorrenteA <= 0)
                return false;

            if (Math.Abs(dispositivo.CorrenteA - item.DisjuntorNominalA) <= 0.001)
                return true;

            if (!item.EhAlimentadorProtecao || dispositivo.CorrenteA + 0.001 < item.DisjuntorNominalA)
                return false;

            // Example: nominal 100 A gives a tolerance of 5, accepting 100 to 105 A; nominal 400 A
            // gives 8, accepting up to 408 A; smaller devices are always rejected.
            double toleranciaSobrecarga = Math.Max(5.0, item.DisjuntorNominalA * 0.02);
            return dispositivo.CorrenteA <= item.DisjuntorNominalA + toleranciaSobrecarga + 0.001;
        }

        private static bool CurvaCatalogoCompativel(BelravelCurtoCircuitoItem item, BelravelDispositivoCatalogoItem dispositivo)
        {
            if (item == null || dispositivo == null) return false;

            string curvaNecessaria = (item.CurvaBuscaCatalogo ?? string.Empty).Trim();
            string curvaDisponivel = (dispositivo.Curva ?? string.Empty).Trim();

            // With a curve change the device must carry a non-blank curve equal to the required
            // one, so a blank required curve matches nothing.
            if (item.TemAlteracaoCurva)
                return !string.IsNullOrWhiteSpace(curvaDisponivel)
                    && string.Equals(curvaDisponivel, curvaNecessaria, StringComparison.OrdinalIgnoreCase);

            // Without a curve change a blank curve on either side counts as a match; otherwise the
            // curves must be equal, ignoring case.
            return string.IsNullOrWhiteSpace(curvaDisponivel)
                || string.IsNullOrWhiteSpace(curvaNecessaria)
                || string.Equals(curvaDisponivel, curvaNecessaria, StringComparison.OrdinalIgnoreCase);
        }
    }
}
