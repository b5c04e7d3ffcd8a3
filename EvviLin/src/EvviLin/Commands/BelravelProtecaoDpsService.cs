/*
 * Reads and writes surge protector (DPS) and main residual-current device (IDR) settings on
 * electrical equipment panels in a Revit document. Ler takes the distinct panel names from circuit
 * items and finds each panel's FamilyInstance. It fills one BelravelDpsPainelItem per panel, first
 * from named instance parameters and then from two Extensible Storage entities that hold
 * tab-separated payloads. Gravar does the reverse for each item inside a single transaction. Each
 * payload starts with a version marker. Writing uses the V3 marker, while reading also accepts the
 * V2 and V1 layouts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    internal static class BelravelProtecaoDpsService
    {
        /// <summary>
        /// Field name and version markers for the IDR payload. Only IdrPrincipalMeta is written;
        /// the V2 and V1 markers are recognised only when reading.
        /// </summary>
        private const string IdrPrincipalField = "DadosIdrPrincipal";
        private const string IdrPrincipalMeta = "BELRAVEL_IDR_PRINCIPAL_V3";
        private const string IdrPrincipalMetaV2 = "BELRAVEL_IDR_PRINCIPAL_V2";
        private const string IdrPrincipalMetaV1 = "BELRAVEL_IDR_PRINCIPAL_V1";

        /// <summary>
        /// Field name and version markers for the DPS payload. As with the IDR markers, only the V3
        /// constant is written.
        /// </summary>
        private const string DpsCompletoField = "DadosDpsCompleto";
        private const string DpsCompletoMeta = "BELRAVEL_DPS_COMPLETO_V3";
        private const string DpsCompletoMetaV2 = "BELRAVEL_DPS_COMPLETO_V2";
        private const string DpsCompletoMetaV1 = "BELRAVEL_DPS_COMPLETO_V1";
        /// <summary>
        /// Alternative parameter names, tried in order by Encontrar. The first name present on the
        /// element wins, so the em dash spelling, the hyphen spelling and the short spelling are
        /// all accepted.
        /// </summary>
        private static readonly string[] NomesTipo = new[] { "BELRAVEL — DPS Tipo", "BELRAVEL - DPS Tipo", "DPS Tipo" };
        private static readonly string[] NomesUc   = new[] { "BELRAVEL — DPS Uc (V)", "BELRAVEL - DPS Uc (V)", "DPS Uc (V)" };
        private static readonly string[] NomesIn = { "BELRAVEL — DPS In (kA)", "BELRAVEL - DPS In (kA)", "DPS In (kA)" };
        private static readonly string[] NomesImax = { "BELRAVEL — DPS Imax (kA)", "BELRAVEL - DPS Imax (kA)", "DPS Imax (kA)" };
        /// <summary>
        /// Schema.Lookup finds stored data by these GUIDs. If a GUID changed, existing entities
        /// would no longer be read, and a new schema would be built on the next save.
        /// </summary>
        private static readonly Guid IdrPrincipalSchemaGuid = new Guid("D2A9DAA1-0B58-4D52-8A2B-0EAC1F279B41");
        private static readonly Guid DpsCompletoSchemaGuid = new Guid("9C5C8B4E-6F3C-46A4-9E2B-39E82A4B738D");

        /// <summary>
        /// Returns one item per distinct panel name found in the circuits. A panel with no matching
        /// equipment still gets an item, with InvalidElementId, so it can still be shown. An empty
        /// collection is returned when doc is null.
        /// </summary>
        public static System.Collections.ObjectModel.ObservableCollection<BelravelDpsPainelItem> Ler(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            var sai = new System.Collections.ObjectModel.ObservableCollection<BelravelDpsPainelItem>();
            if (doc == null) return sai;
            // Names are trimmed and deduplicated case-insensitively. For example, "QD-1" and "
            // qd-1 " become a single "QD-1", the first spelling seen. The result is sorted with
            // the current culture.
            foreach (var painelNome in (itens ?? Enumerable.Empty<CircuitoDimensionamentoItem>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel))
                .Select(x => x.Painel.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase)
                .ToList())
            {
                // A full collector scan runs for each panel name, because EncontrarPainel does not
                // cache.
                var eq = EncontrarPainel(doc, painelNome);
                var item = new BelravelDpsPainelItem { Painel = painelNome, EquipamentoId = eq?.Id ?? ElementId.InvalidElementId };
                if (eq != null)
                {
                    var tipo = LerTexto(eq, NomesTipo);
                    var uc = LerNumero(eq, NomesUc);
                    var inKa = LerNumero(eq, NomesIn);
                    var imax = LerNumero(eq, NomesImax);
                    // DPS is considered in use when any of the four parameters has content. The
                    // 0.0001 threshold treats zero or near-zero readings as empty. Only present
                    // values replace the item's defaults.
                    item.UsarDps = !string.IsNullOrWhiteSpace(tipo) || uc > 0.0001 || inKa > 0.0001 || imax > 0.0001;
                    if (!string.IsNullOrWhiteSpace(tipo)) item.Tipo = tipo;
                    if (uc > 0.0001) item.UcV = uc;
                    if (inKa > 0.0001) item.InKa = inKa;
                    if (imax > 0.0001) item.ImaxKa = imax;
                    // The stored payloads are read after the parameters. A V3 or V2 DPS payload
                    // therefore overwrites UsarDps, Tipo and the three ratings taken from
                    // parameters; a V1 payload sets only the extended fields.
                    LerDpsCompleto(eq, item);
                    LerIdrPrincipal(eq, item);
                }
                sai.Add(item);
            }
            return sai;
        }

        /// <summary>
        /// Returns the number of panels where at least one parameter or storage write succeeded.
        /// Individual failures are swallowed, and the transaction is committed regardless. Returns
        /// 0 when doc or the list is null.
        /// </summary>
        public static int Gravar(Document doc, IEnumerable<BelravelDpsPainelItem> configuracoes)
        {
            if (doc == null || configuracoes == null) return 0;
            var gravados = 0;
            using (var t = new Transaction(doc, "BELRAVEL - Gravar proteção DPS"))
            {
                t.Start();
                foreach (var item in configuracoes.Where(x => x != null))
                {
                    FamilyInstance eq = null;
                    // The stored element id is preferred. The name lookup is the fallback, for
                    // example when the id is invalid or no longer resolves to a FamilyInstance.
                    // Items matching neither are skipped and not counted.
                    if (item.EquipamentoId != null && item.EquipamentoId != ElementId.InvalidElementId)
                        eq = doc.GetElement(item.EquipamentoId) as FamilyInstance;
                    if (eq == null) eq = EncontrarPainel(doc, item.Painel);
                    if (eq == null) continue;
                    bool ok = false;
                    if (item.UsarDps)
                    {
                        // A null Tipo is written as "Tipo 2"; the numeric ratings are written as
                        // they are.
                        ok |= GravarTexto(eq, NomesTipo, item.Tipo ?? "Tipo 2");
                        ok |= GravarNumero(eq, NomesUc, item.UcV);
                        ok |= GravarNumero(eq, NomesIn, item.InKa);
                        ok |= GravarNumero(eq, NomesImax, item.ImaxKa);
                    }
                    else
                    {
                        // Clearing touches only the parameters. The storage payload below is still
                        // written, with UsarDps as "0", so the extended values survive.
                        ok |= Limpar(eq, NomesTipo);
                        ok |= Limpar(eq, NomesUc);
                        ok |= Limpar(eq, NomesIn);
                        ok |= Limpar(eq, NomesImax);
                    }
                    // The non-short-circuit |= makes both storage writes run even when earlier
                    // writes already succeeded.
                    ok |= GravarDpsCompleto(eq, item);
                    ok |= GravarIdrPrincipal(eq, item);
                    if (ok) gravados++;
                }
                t.Commit();
            }
            return gravados;
        }

        /// <summary>
        /// Decodes the DPS payload according to its marker. The item is left untouched when the
        /// schema, field or entity is missing, the marker is unknown, or too few fields are
        /// present. Any exception is swallowed.
        /// </summary>
        private static void LerDpsCompleto(Element painel, BelravelDpsPainelItem item)
        {
            if (painel == null || item == null) return;
            try
            {
                var schema = Schema.Lookup(DpsCompletoSchemaGuid);
                var field = schema?.GetField(DpsCompletoField);
                if (schema == null || field == null) return;
                var entity = painel.GetEntity(schema);
                if (!entity.IsValid()) return;
                // Payloads are split on tab only. Text values containing a tab would shift every
                // later position.
                var dados = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                if (dados.Length == 0) return;
                if (string.Equals(dados[0], DpsCompletoMeta, StringComparison.OrdinalIgnoreCase))
                {
                    // V3 requires the first 13 fields (indices 0 to 12). Indices 13 to 23 are each
                    // optional, so a shorter V3 payload still loads its leading part.
                    if (dados.Length < 13) return;
                    item.UsarDps = dados[1] == "1";
                    item.Tipo = dados[2] ?? string.Empty;
                    // Numbers are parsed with the invariant culture, matching how
                    // GravarDpsCompleto formats them. If a parse fails, the value the item already
                    // had is kept.
                    if (double.TryParse(dados[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var ucV)) item.UcV = ucV;
                    if (double.TryParse(dados[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var inV)) item.InKa = inV;
                    if (double.TryParse(dados[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var imV)) item.ImaxKa = imV;
                    if (double.TryParse(dados[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var upReq)) item.UpMaximoRequeridoV = upReq;
                    if (int.TryParse(dados[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var polos)) item.PolosDpsNecessarios = polos;
                    item.EsquemaLigacaoDps = dados[8] ?? string.Empty;
                    item.TipoProtecaoRetaguarda = dados[9] ?? string.Empty;
                    if (double.TryParse(dados[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var retaguardaA)) item.ProtecaoRetaguardaA = retaguardaA;
                    if (double.TryParse(dados[11], NumberStyles.Float, CultureInfo.InvariantCulture, out var dist)) item.DistanciaEquipamentoM = dist;
                    item.TipoDpsRequerido = dados[12] ?? string.Empty;
                    if (dados.Length > 13) item.FabricanteDpsCatalogo = dados[13] ?? string.Empty;
                    if (dados.Length > 14) item.LinhaDpsCatalogo = dados[14] ?? string.Empty;
                    if (dados.Length > 15) item.ModeloDpsCatalogo = dados[15] ?? string.Empty;
                    if (dados.Length > 16) item.StatusCompatibilidadeDps = dados[16] ?? string.Empty;
                    if (dados.Length > 17) item.FonteDpsCatalogo = dados[17] ?? string.Empty;
                    if (dados.Length > 18) item.GrupoCoordenacaoDpsCatalogo = dados[18] ?? string.Empty;
                    if (dados.Length > 19) item.ResultadoCoordenacaoDps = dados[19] ?? string.Empty;
                    if (dados.Length > 20 && double.TryParse(dados[20], NumberStyles.Float, CultureInfo.InvariantCulture, out var upDps)) item.UpDpsCatalogoV = upDps;
                    if (dados.Length > 21 && int.TryParse(dados[21], NumberStyles.Integer, CultureInfo.InvariantCulture, out var polosDps)) item.PolosDpsCatalogo = polosDps;
                    if (dados.Length > 22) item.EsquemaLigacaoDpsCatalogo = dados[22] ?? string.Empty;
                    if (dados.Length > 23 && double.TryParse(dados[23], NumberStyles.Float, CultureInfo.InvariantCulture, out var retaguardaCatalogo)) item.ProtecaoRetaguardaMaxCatalogoA = retaguardaCatalogo;
                    return;
                }
                // V2 uses the same first 13 positions as V3 but has no catalog fields.
                if (string.Equals(dados[0], DpsCompletoMetaV2, StringComparison.OrdinalIgnoreCase))
                {
                    if (dados.Length < 13) return;
                    item.UsarDps = dados[1] == "1";
                    item.Tipo = dados[2] ?? string.Empty;
                    if (double.TryParse(dados[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var ucV)) item.UcV = ucV;
                    if (double.TryParse(dados[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var inV)) item.InKa = inV;
                    if (double.TryParse(dados[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var imV)) item.ImaxKa = imV;
                    if (double.TryParse(dados[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var upReq)) item.UpMaximoRequeridoV = upReq;
                    if (int.TryParse(dados[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var polos)) item.PolosDpsNecessarios = polos;
                    item.EsquemaLigacaoDps = dados[8] ?? string.Empty;
                    item.TipoProtecaoRetaguarda = dados[9] ?? string.Empty;
                    if (double.TryParse(dados[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var retaguardaA)) item.ProtecaoRetaguardaA = retaguardaA;
                    if (double.TryParse(dados[11], NumberStyles.Float, CultureInfo.InvariantCulture, out var dist)) item.DistanciaEquipamentoM = dist;
                    item.TipoDpsRequerido = dados[12] ?? string.Empty;
                    return;
                }
                // V1 has no UsarDps, Tipo or rating fields, so its positions are shifted. Index 1
                // is the maximum required Up and index 7 is the required DPS type, which leaves
                // the parameter-derived values in place.
                if (string.Equals(dados[0], DpsCompletoMetaV1, StringComparison.OrdinalIgnoreCase))
                {
                    if (dados.Length < 8) return;
                    if (double.TryParse(dados[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var upReq)) item.UpMaximoRequeridoV = upReq;
                    if (int.TryParse(dados[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var polos)) item.PolosDpsNecessarios = polos;
                    item.EsquemaLigacaoDps = dados[3] ?? string.Empty;
                    item.TipoProtecaoRetaguarda = dados[4] ?? string.Empty;
                    if (double.TryParse(dados[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var retaguardaA)) item.ProtecaoRetaguardaA = retaguardaA;
                    if (double.TryParse(dados[6], NumberStyles.Float, CultureInfo.InvariantCulture, out var dist)) item.DistanciaEquipamentoM = dist;
                    item.TipoDpsRequerido = dados[7] ?? string.Empty;
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds the DPS schema on first use, with public read and write access and one string
        /// field. It then stores the full V3 payload on the panel. Returns false if any step
        /// throws.
        /// </summary>
        private static bool GravarDpsCompleto(Element painel, BelravelDpsPainelItem item)
        {
            if (painel == null || item == null) return false;
            try
            {
                var schema = Schema.Lookup(DpsCompletoSchemaGuid);
                if (schema == null)
                {
                    var builder = new SchemaBuilder(DpsCompletoSchemaGuid);
                    builder.SetSchemaName("BELRAVEL_DPS_Completo_Painel");
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Public);
                    builder.AddSimpleField(DpsCompletoField, typeof(string));
                    schema = builder.Finish();
                }
                // Exactly 24 fields, in the index order LerDpsCompleto reads (marker at 0 up to
                // the catalog back-up protection at 23). Negative numbers are clamped to 0, and
                // required poles to at least 1. The "0.###" format rounds to three decimals and
                // drops trailing zeros, so 1.23456 becomes "1.235" and 275.0 becomes "275".
                var payload = string.Join("\t", new[]
                {
                    DpsCompletoMeta,
                    item.UsarDps ? "1" : "0",
                    item.Tipo ?? string.Empty,
                    Math.Max(0, item.UcV).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.InKa).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.ImaxKa).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.UpMaximoRequeridoV).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(1, item.PolosDpsNecessarios).ToString(CultureInfo.InvariantCulture),
                    item.EsquemaLigacaoDps ?? string.Empty,
                    item.TipoProtecaoRetaguarda ?? string.Empty,
                    Math.Max(0, item.ProtecaoRetaguardaA).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.DistanciaEquipamentoM).ToString("0.###", CultureInfo.InvariantCulture),
                    item.TipoDpsRequerido ?? string.Empty,
                    item.FabricanteDpsCatalogo ?? string.Empty,
                    item.LinhaDpsCatalogo ?? string.Empty,
                    item.ModeloDpsCatalogo ?? string.Empty,
                    item.StatusCompatibilidadeDps ?? string.Empty,
                    item.FonteDpsCatalogo ?? string.Empty,
                    item.GrupoCoordenacaoDpsCatalogo ?? string.Empty,
                    item.ResultadoCoordenacaoDps ?? string.Empty,
                    Math.Max(0, item.UpDpsCatalogoV).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.PolosDpsCatalogo).ToString(CultureInfo.InvariantCulture),
                    item.EsquemaLigacaoDpsCatalogo ?? string.Empty,
                    Math.Max(0, item.ProtecaoRetaguardaMaxCatalogoA).ToString("0.###", CultureInfo.InvariantCulture)
                });
                var entity = new Entity(schema);
                entity.Set(schema.GetField(DpsCompletoField), payload);
                // SetEntity replaces any entity of this schema already on the element, so each
                // save overwrites the whole payload.
                painel.SetEntity(entity);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// All three IDR versions share positions 0 to 3, so at least 4 fields are required.
        /// Current and sensitivity are applied only when positive; a stored 0 keeps the item's
        /// existing value.
        /// </summary>
        private static void LerIdrPrincipal(Element painel, BelravelDpsPainelItem item)
        {
            if (painel == null || item == null) return;
            try
            {
                var schema = Schema.Lookup(IdrPrincipalSchemaGuid);
                var field = schema?.GetField(IdrPrincipalField);
                if (schema == null || field == null) return;
                var entity = painel.GetEntity(schema);
                if (!entity.IsValid()) return;
                var dados = (entity.Get<string>(field) ?? string.Empty).Split('\t');
                if (dados.Length < 4) return;
                bool v3 = string.Equals(dados[0], IdrPrincipalMeta, StringComparison.OrdinalIgnoreCase);
                bool v2 = string.Equals(dados[0], IdrPrincipalMetaV2, StringComparison.OrdinalIgnoreCase);
                bool v1 = string.Equals(dados[0], IdrPrincipalMetaV1, StringComparison.OrdinalIgnoreCase);
                if (!v3 && !v2 && !v1) return;
                item.UsarIdrPrincipal = dados[1] == "1";
                if (double.TryParse(dados[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var corrente) && corrente > 0) item.CorrenteIdrPrincipalA = corrente;
                if (double.TryParse(dados[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var sensib) && sensib > 0) item.SensibilidadeIdrPrincipalMa = sensib;
                // The class at index 4 exists only in V2 and V3. An empty string here is kept as
                // empty and is not replaced by "Automático".
                if ((v3 || v2) && dados.Length >= 5) item.ClasseIdrPrincipal = dados[4] ?? "Automático";
                // Catalog fields 5 to 17 are read only for V3, each only when the payload is long
                // enough.
                if (v3)
                {
                    if (dados.Length > 5) item.FabricanteIdrCatalogo = dados[5] ?? string.Empty;
                    if (dados.Length > 6) item.LinhaIdrCatalogo = dados[6] ?? string.Empty;
                    if (dados.Length > 7) item.ModeloIdrCatalogo = dados[7] ?? string.Empty;
                    if (dados.Length > 8) item.StatusCompatibilidadeIdr = dados[8] ?? string.Empty;
                    if (dados.Length > 9) item.FonteIdrCatalogo = dados[9] ?? string.Empty;
                    if (dados.Length > 10 && double.TryParse(dados[10], NumberStyles.Float, CultureInfo.InvariantCulture, out var correnteCatalogo)) item.CorrenteIdrCatalogoA = correnteCatalogo;
                    if (dados.Length > 11 && int.TryParse(dados[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out var polosCatalogo)) item.PolosIdrCatalogo = polosCatalogo;
                    if (dados.Length > 12 && double.TryParse(dados[12], NumberStyles.Float, CultureInfo.InvariantCulture, out var tensaoCatalogo)) item.TensaoIdrCatalogoV = tensaoCatalogo;
                    if (dados.Length > 13) item.ClasseIdrCatalogo = dados[13] ?? string.Empty;
                    if (dados.Length > 14) item.TipoClasseIdrRequerida = dados[14] ?? string.Empty;
                    if (dados.Length > 15 && double.TryParse(dados[15], NumberStyles.Float, CultureInfo.InvariantCulture, out var protecaoAssociada)) item.CorrenteProtecaoAssociadaA = protecaoAssociada;
                    if (dados.Length > 16 && int.TryParse(dados[16], NumberStyles.Integer, CultureInfo.InvariantCulture, out var polosNecessarios)) item.PolosIdrNecessarios = polosNecessarios;
                    if (dados.Length > 17 && double.TryParse(dados[17], NumberStyles.Float, CultureInfo.InvariantCulture, out var tensaoAplicada)) item.TensaoIdrAplicadaV = tensaoAplicada;
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates the IDR schema if needed and stores an 18-field V3 payload. Its positions 0 to
        /// 17 match LerIdrPrincipal, and a null class is written as "Automático". Returns false on
        /// any exception.
        /// </summary>
        private static bool GravarIdrPrincipal(Element painel, BelravelDpsPainelItem item)
        {
            if (painel == null || item == null) return false;
            try
            {
                var schema = Schema.Lookup(IdrPrincipalSchemaGuid);
                if (schema == null)
                {
                    var builder = new SchemaBuilder(IdrPrincipalSchemaGuid);
                    builder.SetSchemaName("BELRAVEL_IDR_Principal_Painel");
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Public);
                    builder.AddSimpleField(IdrPrincipalField, typeof(string));
                    schema = builder.Finish();
                }
                var payload = string.Join("\t", new[]
                {
                    IdrPrincipalMeta,
                    item.UsarIdrPrincipal ? "1" : "0",
                    Math.Max(0, item.CorrenteIdrPrincipalA).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.SensibilidadeIdrPrincipalMa).ToString("0.###", CultureInfo.InvariantCulture),
                    item.ClasseIdrPrincipal ?? "Automático",
                    item.FabricanteIdrCatalogo ?? string.Empty,
                    item.LinhaIdrCatalogo ?? string.Empty,
                    item.ModeloIdrCatalogo ?? string.Empty,
                    item.StatusCompatibilidadeIdr ?? string.Empty,
                    item.FonteIdrCatalogo ?? string.Empty,
                    Math.Max(0, item.CorrenteIdrCatalogoA).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.PolosIdrCatalogo).ToString(CultureInfo.InvariantCulture),
                    Math.Max(0, item.TensaoIdrCatalogoV).ToString("0.###", CultureInfo.InvariantCulture),
                    item.ClasseIdrCatalogo ?? string.Empty,
                    item.TipoClasseIdrRequerida ?? string.Empty,
                    Math.Max(0, item.CorrenteProtecaoAssociadaA).ToString("0.###", CultureInfo.InvariantCulture),
                    Math.Max(0, item.PolosIdrNecessarios).ToString(CultureInfo.InvariantCulture),
                    Math.Max(0, item.TensaoIdrAplicadaV).ToString("0.###", CultureInfo.InvariantCulture)
                });
                var entity = new Entity(schema);
                entity.Set(schema.GetField(IdrPrincipalField), payload);
                painel.SetEntity(entity);
                return true;
            }
            catch { return false; }
        }


        /// <summary>
        /// Returns the first non-type electrical equipment instance whose normalized name, or whose
        /// normalized panel name or mark parameter, equals the normalized target. Returns null when
        /// nothing matches, or when doc or nome is empty.
        /// </summary>
        internal static FamilyInstance EncontrarPainel(Document doc, string nome)
        {
            if (doc == null || string.IsNullOrWhiteSpace(nome)) return null;
            var alvo = Normalizar(nome);
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .OfType<FamilyInstance>()
                .FirstOrDefault(fi =>
                {
                    // The element's own name is checked before the parameters. The parameter names
                    // are then tried in the listed order.
                    if (Normalizar(fi.Name) == alvo) return true;
                    foreach (var nomePar in new[] { "Nome do painel", "Nome do Painel", "Panel Name", "Marca", "Mark" })
                    {
                        var p = fi.LookupParameter(nomePar);
                        // AsValueString covers parameters that are not stored as strings, where
                        // AsString yields null.
                        if (p != null && Normalizar(p.AsString() ?? p.AsValueString()) == alvo) return true;
                    }
                    return false;
                });
        }
        /// <summary>
        /// Produces a comparison key. It trims, upper-cases with the invariant culture, decomposes
        /// accents and keeps only letters and digits. For example, "Quadro Elétrico-01 " becomes
        /// "QUADROELETRICO01", so "QD-1" and "QD 1" compare equal. Null or whitespace input gives
        /// an empty string.
        /// </summary>
        internal static string Normalizar(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            return new string(s.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c)).ToArray());
        }
        /// <summary>
        /// Returns the first parameter found, following the order of nomes, or null when none
        /// exists on the element.
        /// </summary>
        internal static Parameter Encontrar(Element e, IEnumerable<string> nomes)
        {
            foreach (var n in nomes)
            {
                var p = e.LookupParameter(n);
                if (p != null) return p;
            }
            return null;
        }
        /// <summary>
        /// Text reads fall back to the display string and then to an empty string, so callers never
        /// receive null.
        /// </summary>
        private static string LerTexto(Element e, IEnumerable<string> nomes)
        {
            var p = Encontrar(e, nomes);
            return p?.AsString() ?? p?.AsValueString() ?? string.Empty;
        }
        /// <summary>
        /// Double parameters return AsDouble in Revit's internal units, with no conversion here.
        /// Text values are parsed with the current culture, unlike the invariant storage payload,
        /// so "275,5" reads as 275.5 under a comma-decimal culture. A missing or unparsable value
        /// gives 0.
        /// </summary>
        private static double LerNumero(Element e, IEnumerable<string> nomes)
        {
            var p = Encontrar(e, nomes);
            if (p == null) return 0;
            if (p.StorageType == StorageType.Double) return p.AsDouble();
            return double.TryParse(p.AsString() ?? p.AsValueString(), NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : 0;
        }
        /// <summary>
        /// Returns false when the parameter is missing or read-only, or when Set throws. Otherwise
        /// it returns Set's own result.
        /// </summary>
        private static bool GravarTexto(Element e, IEnumerable<string> nomes, string valor)
        {
            var p = Encontrar(e, nomes);
            if (p == null || p.IsReadOnly) return false;
            try { return p.Set(valor ?? string.Empty); } catch { return false; }
        }
        /// <summary>
        /// The value is converted to the parameter's storage type. Integer parameters are rounded
        /// with Math.Round's default to-even rule, so 2.5 becomes 2 and 3.5 becomes 4. Text
        /// parameters get "0.###" in the current culture.
        /// </summary>
        private static bool GravarNumero(Element e, IEnumerable<string> nomes, double valor)
        {
            var p = Encontrar(e, nomes);
            if (p == null || p.IsReadOnly) return false;
            try
            {
                if (p.StorageType == StorageType.Double) return p.Set(valor);
                if (p.StorageType == StorageType.Integer) return p.Set((int)Math.Round(valor));
                return p.Set(valor.ToString("0.###", CultureInfo.CurrentCulture));
            }
            catch { return false; }
        }
        /// <summary>
        /// Resets the parameter to 0 for numeric storage and to an empty string otherwise. Like the
        /// other writers, it returns false when the parameter is missing or read-only, or when Set
        /// throws.
        /// </summary>
        private static bool Limpar(Element e, IEnumerable<string> nomes)
        {
            var p = Encontrar(e, nomes);
            if (p == null || p.IsReadOnly) return false;
            try
            {
                if (p.StorageType == StorageType.Double) return p.Set(0d);
                if (p.StorageType == StorageType.Integer) return p.Set(0);
                return p.Set(string.Empty);
            }
            catch { return false; }
        }
    }
}
