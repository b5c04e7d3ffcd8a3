/*
 * Stores and restores per-circuit IDR protection settings on Revit elements through extensible
 * storage, as one tab-separated string in a single field of a schema with a fixed GUID. Gravar
 * serializes each eligible item into that string inside one transaction, and LerAplicar parses it
 * back onto the items, filling defaults for missing or unparsable fields. Recalcular derives the
 * IDR current from adopted breaker ratings, either per circuit or summed per panel and group.
 * SincronizarCatalogoSelecionado copies catalog choices from short-circuit items matched by
 * circuit id. Every public method skips items flagged EhAlimentadorDemanda.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static class BelravelProtecaoIdrService
    {
        /// <summary>
        /// Schema.Lookup finds stored data by this GUID, so changing it would leave data already
        /// saved in documents unreachable.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("7C2467E5-1D88-4F49-AC36-89E3A7A4E821");
        private const string FieldName = "DadosProtecaoIdr";
        /// <summary>
        /// Written as the first token of every stored string; LerAplicar ignores entries whose
        /// first token does not match, compared case-insensitively.
        /// </summary>
        private const string Meta = "BELRAVEL_IDR_V1";

        public static void LerAplicar(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            if (doc == null || itens == null) return;
            // Only looks the schema up and never creates it, so a document that has never been
            // written to returns with the items untouched.
            Schema schema = Schema.Lookup(SchemaGuid);
            Field field = schema?.GetField(FieldName);
            if (schema == null || field == null) return;
            foreach (CircuitoDimensionamentoItem item in itens)
            {
                try
                {
                    if (item == null || item.EhAlimentadorDemanda || item.CircuitoId == null || item.CircuitoId == ElementId.InvalidElementId) continue;
                    Element elem = doc.GetElement(item.CircuitoId);
                    if (elem == null) continue;
                    Entity entity = elem.GetEntity(schema);
                    // GetEntity returns an invalid entity when the element carries no data for
                    // this schema.
                    if (!entity.IsValid()) continue;
                    string raw = entity.Get<string>(field) ?? string.Empty;
                    string[] parts = raw.Split('\t');
                    // At least 9 tokens are required (the tag plus indexes 1 to 8); any later
                    // tokens that are missing fall back to the defaults below.
                    if (parts.Length < 9 || !string.Equals(parts[0], Meta, StringComparison.OrdinalIgnoreCase)) continue;
                    item.IdrConfigurado = parts[1] == "1";
                    item.UsaIdr = parts[2] == "1";
                    item.ModoIdr = parts[3];
                    // A failed parse leaves grupo at 0, so a non-numeric group is read as 0.
                    int.TryParse(parts[4], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int grupo);
                    item.GrupoIdr = grupo;
                    double.TryParse(parts[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double corrente);
                    item.CorrenteIdrA = corrente;
                    double.TryParse(parts[6], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double sensibilidade);
                    // A zero, negative or unparsable sensitivity falls back to 30 mA.
                    item.SensibilidadeIdrMa = sensibilidade > 0 ? sensibilidade : 30.0;
                    item.TipoIdr = parts[7];
                    int.TryParse(parts[8], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int polos);
                    // Example: stored "0" with item.Polos 1 gives 2, and with item.Polos 3 gives
                    // 3.
                    item.PolosIdr = polos > 0 ? polos : Math.Max(2, item.Polos);
                    double tensao = 0;
                    if (parts.Length > 9) double.TryParse(parts[9], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tensao);
                    // A missing or non-positive voltage falls back to the circuit's own TensaoV.
                    item.TensaoNominalIdrV = tensao > 0 ? tensao : item.TensaoV;
                    item.OrigemIdr = parts.Length > 10 ? parts[10] : "Dimensionamento";
                    item.StatusIdr = parts.Length > 11 ? parts[11] : (item.IdrConfigurado ? "Configurado" : "Pendente");
                    // Index 12 holds the circuit number written by Gravar and is not read back, so
                    // the catalog fields start at 13.
                    item.FabricanteIdrCatalogoCircuito = parts.Length > 13 ? parts[13] : string.Empty;
                    item.LinhaIdrCatalogoCircuito = parts.Length > 14 ? parts[14] : string.Empty;
                    item.ModeloIdrCatalogoCircuito = parts.Length > 15 ? parts[15] : string.Empty;
                    item.ClasseIdrCatalogoCircuito = parts.Length > 16 ? parts[16] : string.Empty;
                    item.FonteIdrCatalogoCircuito = parts.Length > 17 ? parts[17] : string.Empty;
                }
                catch { }
            }
        }

        public static int Gravar(Document doc, IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            if (doc == null || itens == null) return 0;
            // Unlike reading, writing creates the schema when the document does not have it yet.
            Schema schema = ObterOuCriarSchema();
            Field field = schema?.GetField(FieldName);
            if (schema == null || field == null) return 0;
            int n = 0;
            // All items are written in one transaction; n counts only the items whose entity was
            // actually set.
            using (Transaction t = new Transaction(doc, "BELRAVEL - Gravar proteção IDR"))
            {
                t.Start();
                foreach (CircuitoDimensionamentoItem item in itens)
                {
                    try
                    {
                        if (item == null || item.EhAlimentadorDemanda || item.CircuitoId == null || item.CircuitoId == ElementId.InvalidElementId) continue;
                        Element elem = doc.GetElement(item.CircuitoId);
                        if (elem == null) continue;
                        string sep = "\t";
                        // The field order must match the indexes parsed in LerAplicar. Limpar
                        // keeps text values from adding tabs or line breaks that would shift later
                        // indexes. Numbers use the invariant culture with "0.###", so 12.3456 is
                        // stored as "12.346".
                        string raw = string.Join(sep,
                            Meta,
                            item.IdrConfigurado ? "1" : "0",
                            item.UsaIdr ? "1" : "0",
                            Limpar(item.ModoIdr),
                            item.GrupoIdr.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            item.CorrenteIdrA.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                            item.SensibilidadeIdrMa.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                            Limpar(item.TipoIdr),
                            item.PolosIdr.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            item.TensaoNominalIdrV.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                            Limpar(item.OrigemIdr),
                            Limpar(item.StatusIdr),
                            item.Numero ?? string.Empty,
                            Limpar(item.FabricanteIdrCatalogoCircuito),
                            Limpar(item.LinhaIdrCatalogoCircuito),
                            Limpar(item.ModeloIdrCatalogoCircuito),
                            Limpar(item.ClasseIdrCatalogoCircuito),
                            Limpar(item.FonteIdrCatalogoCircuito));
                        // A new Entity replaces any entity this schema already holds on the
                        // element.
                        Entity entity = new Entity(schema);
                        entity.Set(field, raw);
                        elem.SetEntity(entity);
                        n++;
                    }
                    catch { }
                }
                // Each item's exceptions are swallowed, so one failing element does not stop the
                // others from being committed.
                t.Commit();
            }
            return n;
        }

        public static void Recalcular(IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            // A null sequence is treated as empty.
            var lista = (itens ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x=>x!=null && !x.EhAlimentadorDemanda).ToList();
            foreach (CircuitoDimensionamentoItem item in lista)
            {
                // Circuits without configured or enabled IDR get current 0 and their catalog
                // selection cleared.
                if (!item.IdrConfigurado || !item.UsaIdr) { item.CorrenteIdrA = 0; item.FabricanteIdrCatalogoCircuito=string.Empty; item.LinhaIdrCatalogoCircuito=string.Empty; item.ModeloIdrCatalogoCircuito=string.Empty; item.ClasseIdrCatalogoCircuito=string.Empty; item.FonteIdrCatalogoCircuito=string.Empty; continue; }
                // Example: an adopted breaker of 32 A gives an IDR of 40 A.
                if (string.Equals(item.ModoIdr, "Individual", StringComparison.OrdinalIgnoreCase))
                    item.CorrenteIdrA = ProximoValorComercial(item.DisjuntorAdotadoA);
            }
            // Shared-mode circuits are grouped by trimmed, upper-cased panel name and group
            // number, with groups below 1 merged into group 1. Modes other than Individual or
            // Compartilhado keep their current unchanged.
            var grupos = lista.Where(x=>x.IdrConfigurado && x.UsaIdr && string.Equals(x.ModoIdr,"Compartilhado",StringComparison.OrdinalIgnoreCase))
                .GroupBy(x=>((x.Painel??string.Empty).Trim().ToUpperInvariant(), Math.Max(1,x.GrupoIdr)));
            foreach (var grp in grupos)
            {
                // Example: breakers of 20, 25 and 32 A sum to 77, so every member gets 80 A.
                // Negative ratings count as 0.
                double corrente = ProximoValorComercial(grp.Sum(x=>Math.Max(0,x.DisjuntorAdotadoA)));
                foreach (var x in grp) x.CorrenteIdrA = corrente;
            }
        }

        public static void SincronizarCatalogoSelecionado(IEnumerable<CircuitoDimensionamentoItem> itens, IEnumerable<BelravelCurtoCircuitoItem> curtos)
        {
            // Keyed by numeric element id; when several short-circuit items share a circuit, only
            // the first is used.
            var porCircuito=(curtos??Enumerable.Empty<BelravelCurtoCircuitoItem>()).Where(x=>x!=null && x.CircuitoId!=null && x.CircuitoId!=ElementId.InvalidElementId).GroupBy(x=>RevitCompatibility.ObterValorId(x.CircuitoId)).ToDictionary(g=>g.Key,g=>g.First());
            foreach(var item in itens??Enumerable.Empty<CircuitoDimensionamentoItem>()){
                if(item==null || item.EhAlimentadorDemanda) continue;
                // Items with no matching short-circuit entry keep their existing catalog values.
                if(!porCircuito.TryGetValue(item.CircuitoId64,out var fonte) || fonte==null) continue;
                item.FabricanteIdrCatalogoCircuito=fonte.FabricanteIdrCatalogo;
                item.LinhaIdrCatalogoCircuito=fonte.LinhaIdrCatalogo;
                item.ModeloIdrCatalogoCircuito=fonte.ModeloIdrCatalogo;
                item.ClasseIdrCatalogoCircuito=fonte.ClasseIdrCatalogo;
                item.FonteIdrCatalogoCircuito=fonte.FonteIdrCatalogo;
            }
        }

        private static double ProximoValorComercial(double corrente)
        {
            double[] comerciais = { 25, 40, 63, 80, 100, 125, 160, 200, 250 };
            // The 0.0001 tolerance lets 63.00005 still map to 63. Any value up to 25, including 0,
            // returns 25.
            foreach (double c in comerciais) if (c + 0.0001 >= corrente) return c;
            // Above 250 the value rounds up to the next multiple of 50, so 260 becomes 300.
            return Math.Ceiling(corrente / 50.0) * 50.0;
        }

        private static Schema ObterOuCriarSchema()
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null) return schema;
            // One public string field, readable and writable by any add-in.
            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName("BELRAVEL_ProtecaoIdrCircuito");
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Replaces tabs and line breaks with spaces and trims; null becomes an empty string.
        /// </summary>
        private static string Limpar(string s) => (s ?? string.Empty).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
    }
}
