/*
 * Persists cascade rows as one string field of an Extensible Storage entity on Project
 * Information. Each row is one line of eight '|'-separated fields, written by Gravar and parsed
 * back by Ler. ImportarCsv turns a semicolon CSV into rows marked as designer-imported, which the
 * editor then saves through Gravar. LerComPadroesOficiais merges the official external base with
 * the project rows. ObterMelhorCombinacao picks the best row from that merged list, and
 * AplicarResultadoTabela writes the outcome into the cascade fields of a selectivity item. Text
 * encoding, number parsing and normalization are borrowed from BelravelTabelaSelectividadeService
 * so both table kinds share one format.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    /// <summary>
    /// Tabelas de cascata/backup: persistência na Project Information, importação CSV e consulta
    /// automática, no mesmo formato das tabelas de seletividade.
    /// </summary>
    internal static class BelravelTabelaCascataService
    {
        /// <summary>
        /// Ler looks the schema up by this GUID and Gravar creates it under the same GUID, so the
        /// two must agree; with a different value Ler would find no schema and return an empty list
        /// for projects already saved.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("25AF8567-931A-4505-BEE2-AE5897F1BFA3");
        private const string FieldName = "DadosTabelasCascata";

        /// <summary>
        /// Returns an empty collection when the document, its Project Information, the schema or
        /// the stored entity is missing. Every exception is swallowed, so a failure partway through
        /// returns the rows parsed before it instead of throwing.
        /// </summary>
        public static ObservableCollection<BelravelTabelaCascataItem> Ler(Document doc)
        {
            var lista = new ObservableCollection<BelravelTabelaCascataItem>();
            try
            {
                if (doc?.ProjectInformation == null) return lista;
                var schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return lista;
                var entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid()) return lista;
                var raw = entity.Get<string>(schema.GetField(FieldName)) ?? "";
                // Each stored line is one row; the trailing '\r' is trimmed because Gravar writes
                // with AppendLine, which ends lines with Environment.NewLine (\r\n on Windows).
                foreach (string line in raw.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var p = line.TrimEnd('\r').Split('|');
                    // Lines with fewer than eight fields are skipped silently; fields after the
                    // eighth are ignored.
                    if (p.Length < 8) continue;
                    // Only an eighth field equal to IMPORTADO_PROJETISTA, ignoring case, marks the
                    // row as designer-imported; OFICIAL_BELRAVEL or any other text leaves the flag
                    // false.
                    lista.Add(new BelravelTabelaCascataItem
                    {
                        Fabricante = BelravelTabelaSelectividadeService.Dec(p[0]),
                        ModeloMontante = BelravelTabelaSelectividadeService.Dec(p[1]),
                        ModeloJusante = BelravelTabelaSelectividadeService.Dec(p[2]),
                        TensaoV = BelravelTabelaSelectividadeService.Dbl(p[3]),
                        CapacidadeCombinadaKa = BelravelTabelaSelectividadeService.Dbl(p[4]),
                        Fonte = BelravelTabelaSelectividadeService.Dec(p[5]),
                        Observacao = BelravelTabelaSelectividadeService.Dec(p[6]),
                        ImportadaProjetista = string.Equals(BelravelTabelaSelectividadeService.Dec(p[7]), "IMPORTADO_PROJETISTA", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            catch { }
            return lista;
        }

        /// <summary>
        /// Replaces the whole stored table with the given items; a null sequence stores an empty
        /// string, which Ler reads back as no rows. Throws when the document or its Project
        /// Information is missing.
        /// </summary>
        public static void Gravar(Document doc, IEnumerable<BelravelTabelaCascataItem> itens)
        {
            if (doc?.ProjectInformation == null) throw new InvalidOperationException("Documento inválido.");
            var schema = Schema.Lookup(SchemaGuid);
            // On the first save the schema is created with public read and write and a single
            // string field.
            if (schema == null)
            {
                var builder = new SchemaBuilder(SchemaGuid);
                builder.SetSchemaName("BELRAVEL_Tabelas_Cascata");
                builder.SetReadAccessLevel(AccessLevel.Public);
                builder.SetWriteAccessLevel(AccessLevel.Public);
                builder.AddSimpleField(FieldName, typeof(string));
                schema = builder.Finish();
            }
            var sb = new StringBuilder();
            foreach (var i in itens ?? Enumerable.Empty<BelravelTabelaCascataItem>())
            {
                if (i == null) continue;
                // Numbers use the invariant culture with at most three decimals, so 220.12345 is
                // stored as 220.123 and 25 as 25. The field order here must match the indices Ler
                // reads.
                sb.AppendLine(string.Join("|", new[] {
                    BelravelTabelaSelectividadeService.Enc(i.Fabricante), BelravelTabelaSelectividadeService.Enc(i.ModeloMontante), BelravelTabelaSelectividadeService.Enc(i.ModeloJusante),
                    i.TensaoV.ToString("0.###", CultureInfo.InvariantCulture), i.CapacidadeCombinadaKa.ToString("0.###", CultureInfo.InvariantCulture),
                    BelravelTabelaSelectividadeService.Enc(i.Fonte), BelravelTabelaSelectividadeService.Enc(i.Observacao),
                    BelravelTabelaSelectividadeService.Enc(i.ImportadaProjetista ? "IMPORTADO_PROJETISTA" : "OFICIAL_BELRAVEL")
                }));
            }
            // A transaction is opened only when the document is not already modifiable; inside a
            // caller's open transaction the entity is written there and committing is left to the
            // caller.
            bool started = !doc.IsModifiable;
            Transaction t = null;
            try
            {
                if (started) { t = new Transaction(doc, "BELRAVEL - Tabelas de cascata"); t.Start(); }
                var e = new Entity(schema);
                e.Set<string>(schema.GetField(FieldName), sb.ToString());
                // SetEntity replaces any entity of this schema already on Project Information, so
                // earlier rows are overwritten, not merged.
                doc.ProjectInformation.SetEntity(e);
                if (started) t.Commit();
            }
            catch
            {
                // Only a transaction started here is rolled back, and only while it is still open;
                // the exception is rethrown either way.
                if (started && t != null && t.GetStatus() == TransactionStatus.Started) t.RollBack();
                throw;
            }
        }

        /// <summary>
        /// Lê um CSV separado por ';' com cabeçalho. As colunas são achadas pelo nome normalizado
        /// e, sem cabeçalho conhecido, pela posição: Fabricante; ModeloMontante; ModeloJusante;
        /// TensaoV; CapacidadeCombinada_kA; Fonte; Observacao.
        /// </summary>
        public static List<BelravelTabelaCascataItem> ImportarCsv(string caminho)
        {
            // The first line is always read as the header and never imported as a row; an empty
            // file gives an empty list.
            var linhas = File.ReadAllLines(caminho, Encoding.UTF8);
            var lista = new List<BelravelTabelaCascataItem>();
            if (linhas.Length == 0) return lista;
            var header = BelravelTabelaSelectividadeService.Split(linhas[0]);
            // Maps each normalized header name to its column index; when a header repeats, the
            // first column wins.
            var map = header.Select((x, i) => new { x = BelravelTabelaSelectividadeService.N(x), i }).GroupBy(x => x.x).ToDictionary(g => g.Key, g => g.First().i);
            for (int li = 1; li < linhas.Length; li++)
            {
                if (string.IsNullOrWhiteSpace(linhas[li])) continue;
                var c = BelravelTabelaSelectividadeService.Split(linhas[li]);
                // V uses the column found by header name when it exists in this row, otherwise the
                // column at position ix, otherwise an empty string. ix = -1 means no positional
                // fallback, as for TensaoTabela_V, CapacidadeCombinada_kA and FonteDocumento,
                // which are passed to Primeiro ahead of TensaoV, CapacidadeCombinadaKa and Fonte.
                string V(string k, int ix) => map.TryGetValue(BelravelTabelaSelectividadeService.N(k), out int i) && i >= 0 && i < c.Count ? c[i] : ix >= 0 && ix < c.Count ? c[ix] : "";
                // Every CSV row is marked as designer-imported, so Gravar later stores it as
                // IMPORTADO_PROJETISTA.
                lista.Add(new BelravelTabelaCascataItem
                {
                    Fabricante = V("Fabricante", 0),
                    ModeloMontante = V("ModeloMontante", 1),
                    ModeloJusante = V("ModeloJusante", 2),
                    TensaoV = BelravelTabelaSelectividadeService.DL(BelravelTabelaSelectividadeService.Primeiro(V("TensaoTabela_V", -1), V("TensaoV", 3))),
                    CapacidadeCombinadaKa = BelravelTabelaSelectividadeService.DL(BelravelTabelaSelectividadeService.Primeiro(V("CapacidadeCombinada_kA", -1), V("CapacidadeCombinadaKa", 4))),
                    Fonte = BelravelTabelaSelectividadeService.Primeiro(V("FonteDocumento", -1), V("Fonte", 5)),
                    Observacao = V("Observacao", 6),
                    ImportadaProjetista = true
                });
            }
            // Rows without an upstream or a downstream model are dropped.
            return lista.Where(x => !string.IsNullOrWhiteSpace(x.ModeloMontante) && !string.IsNullOrWhiteSpace(x.ModeloJusante)).ToList();
        }

        /// <summary>
        /// Tabelas do projeto somadas à base externa oficial; a base oficial prevalece quando a
        /// mesma combinação aparece nas duas.
        /// </summary>
        public static List<BelravelTabelaCascataItem> LerComPadroesOficiais(Document doc)
        {
            // Official rows are forced to ImportadaProjetista = false, so results built from them
            // name a manufacturer table.
            var oficiais = BelravelBaseProtecaoExterna.LerCascata().Where(x => x != null).ToList();
            foreach (var oficial in oficiais)
                oficial.ImportadaProjetista = false;

            var lista = new List<BelravelTabelaCascataItem>(oficiais);
            // Project rows are checked against the growing list, so a project row repeating an
            // earlier project row is dropped as well. MesmaCombinacao needs equal normalized
            // manufacturer and models and voltages within 0.001 V.
            foreach (var item in Ler(doc).Where(x => x != null))
            {
                bool repetida = lista.Any(o => BelravelTabelaSelectividadeService.MesmaCombinacao(
                    o.Fabricante, o.ModeloMontante, o.ModeloJusante, o.TensaoV,
                    item.Fabricante, item.ModeloMontante, item.ModeloJusante, item.TensaoV));
                if (!repetida) lista.Add(item);
            }
            return lista;
        }

        public static BelravelTabelaCascataItem ObterMelhorCombinacao(
            IEnumerable<BelravelTabelaCascataItem> tabelas,
            string fabricanteMontante, string modeloMontante,
            string fabricanteJusante, string modeloJusante,
            double tensaoCircuitoV)
        {
            // Same rule as the selectivity lookup: both models are required, a table without a
            // manufacturer matches any pair, and the closest compatible voltage wins.
            if (string.IsNullOrWhiteSpace(modeloMontante) || string.IsNullOrWhiteSpace(modeloJusante)) return null;
            // The inputs are normalized once with N, so each table row is compared under the same
            // normalization.
            string fm = BelravelTabelaSelectividadeService.N(fabricanteMontante), fj = BelravelTabelaSelectividadeService.N(fabricanteJusante);
            string mm = BelravelTabelaSelectividadeService.N(modeloMontante), mj = BelravelTabelaSelectividadeService.N(modeloJusante);
            // A table manufacturer may match either the upstream or the downstream manufacturer.
            // Rows without a positive voltage sort last (key 99999); the rest sort by distance
            // from TensaoReferenciaTabela. OrderBy is stable, so a tie keeps the earlier row,
            // which in the LerComPadroesOficiais list puts official rows first. Example: with a
            // 220 V reference, a compatible 220 V row (distance 0) beats a 230 V row (10).
            return (tabelas ?? Enumerable.Empty<BelravelTabelaCascataItem>())
                .Where(x => x != null && BelravelTabelaSelectividadeService.N(x.ModeloMontante) == mm && BelravelTabelaSelectividadeService.N(x.ModeloJusante) == mj)
                .Where(x => string.IsNullOrWhiteSpace(x.Fabricante) || BelravelTabelaSelectividadeService.N(x.Fabricante) == fm || BelravelTabelaSelectividadeService.N(x.Fabricante) == fj)
                .Where(x => BelravelTabelaSelectividadeService.TensaoTabelaCompativel(x.TensaoV, tensaoCircuitoV))
                .OrderBy(x => x.TensaoV <= 0 ? 99999 : Math.Abs(x.TensaoV - BelravelTabelaSelectividadeService.TensaoReferenciaTabela(tensaoCircuitoV)))
                .FirstOrDefault();
        }

        public static void AplicarResultadoTabela(IEnumerable<BelravelTabelaCascataItem> tabelas, BelravelSelectividadeItem item)
        {
            // A null item is left untouched.
            if (item == null) return;
            // Cascade fields are cleared first, so a previous match cannot survive a failed lookup.
            item.CascataFabricante = string.Empty; item.CascataModeloMontante = string.Empty; item.CascataModeloJusante = string.Empty;
            item.CascataTensaoV = 0; item.CascataCapacidadeCombinadaKa = 0; item.CascataFonte = string.Empty; item.CascataObservacao = string.Empty;
            item.CascataComprovada = false;
            if (string.IsNullOrWhiteSpace(item.ModeloMontante) || string.IsNullOrWhiteSpace(item.ModeloJusante))
            {
                item.ResultadoCascata = "Não avaliada — modelos associados ausentes";
                item.StatusCascata = "Tabela de cascata não consultada — modelos associados ausentes";
                return;
            }
            var t = ObterMelhorCombinacao(tabelas, item.FabricanteMontante, item.ModeloMontante, item.FabricanteJusante, item.ModeloJusante, item.TensaoCircuitoV);
            if (t == null)
            {
                item.ResultadoCascata = "Combinação não encontrada na tabela de cascata";
                item.StatusCascata = "Tabela de cascata consultada sem combinação";
                return;
            }
            // The matched row is copied before the capacity and Icc checks, so its data stays
            // visible even when the result is incomplete, pending or not proven.
            item.CascataFabricante = t.Fabricante ?? string.Empty;
            item.CascataModeloMontante = t.ModeloMontante ?? string.Empty;
            item.CascataModeloJusante = t.ModeloJusante ?? string.Empty;
            item.CascataTensaoV = t.TensaoV;
            item.CascataCapacidadeCombinadaKa = t.CapacidadeCombinadaKa;
            item.CascataFonte = t.Fonte ?? string.Empty;
            item.CascataObservacao = t.Observacao ?? string.Empty;
            string consultada = t.ImportadaProjetista ? "Tabela de cascata importada pelo projetista consultada" : "Tabela de cascata do fabricante consultada";
            // A row with zero or negative capacity is reported as incomplete and proves nothing.
            if (t.CapacidadeCombinadaKa <= 0)
            {
                item.ResultadoCascata = "Tabela de cascata sem capacidade combinada válida";
                item.StatusCascata = "Dados da tabela incompletos";
                return;
            }
            // Capacity and Icc are shown in the current culture, so 12.5 reads 12,5 kA in a
            // comma-decimal culture, unlike the invariant storage format.
            string capacidade = t.CapacidadeCombinadaKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA";
            // Without a positive local Icc the result stays pending but still reports the
            // capacity; CascataComprovada stays false.
            if (item.IccDisponivelKa <= 0)
            {
                item.ResultadoCascata = "Não avaliada — Icc local pendente; capacidade combinada " + capacidade;
                item.StatusCascata = consultada;
                return;
            }
            string icc = item.IccDisponivelKa.ToString("0.###", CultureInfo.CurrentCulture) + " kA";
            // The 0.0001 kA tolerance keeps an Icc equal to the combined capacity from failing.
            if (item.IccDisponivelKa <= t.CapacidadeCombinadaKa + 0.0001)
            {
                // Example: a capacity of 25 kA with an Icc of 18.5 kA lands here; an Icc of 30 kA
                // falls through to the not-proven text. Only this branch sets CascataComprovada.
                item.ResultadoCascata = (t.ImportadaProjetista ? "Comprovada por tabela importada pelo projetista — capacidade combinada " : "Cascata comprovada — capacidade combinada ")
                    + capacidade + "; Icc local = " + icc;
                item.StatusCascata = t.ImportadaProjetista ? "Comprovada por tabela importada pelo projetista" : "Comprovada por tabela do fabricante";
                item.CascataComprovada = true;
                return;
            }
            // Icc above the combined capacity; the status still names which table was consulted.
            item.ResultadoCascata = "Não comprovada — capacidade combinada " + capacidade + "; Icc local = " + icc + " → limite excedido";
            item.StatusCascata = consultada;
        }
    }
}
