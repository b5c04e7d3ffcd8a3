/*
 * Saves the cable type chosen for each panel's general entrance feeder and restores it later. The
 * data lives in a single string field of an extensible-storage entity on the project information
 * element. Gravar turns the items that have both a panel and an adopted type into a header line
 * followed by one tab-separated line per panel, and writes it in its own transaction. Aplicar
 * reads this text back through Ler into a map keyed by trimmed panel name, ignoring case. It then
 * resolves each saved record against the available types, first by id and then by name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static class BelravelEntradaGeralTipoCaboPersistenciaService
    {
        /// <summary>
        /// Both reading and writing find the schema by this fixed GUID, so changing it makes
        /// previously saved data unreachable.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("34743C4F-219D-468A-B7D7-7B3E5C607C67");
        private const string SchemaName = "BELRAVEL_EntradaGeral_TipoCabo";
        private const string FieldName = "DadosTipoCaboEntradaGeral";
        /// <summary>
        /// Header that must be the first stored line; Ler discards the whole payload if it differs,
        /// with case ignored.
        /// </summary>
        private const string Meta = "BELRAVEL_ENTRADA_GERAL_CABO_V1";

        /// <summary>
        /// One decoded stored line; TipoId64 stays 0 when the saved id text did not parse.
        /// </summary>
        private sealed class Registro
        {
            public string Painel { get; set; } = string.Empty;
            public long TipoId64 { get; set; }
            public string TipoNome { get; set; } = string.Empty;
        }

        /// <summary>
        /// Only sets TipoCaboAdotado on items whose panel has a saved record and a matching
        /// available type; every other item keeps its current value.
        /// </summary>
        public static void Aplicar(Document doc, IEnumerable<BelravelAlimentadorGeralConsolidadoItem>? itens, IList<BelravelTipoCaboProjetoItem>? tiposDisponiveis)
        {
            if (doc == null || itens == null)
                return;

            Dictionary<string, Registro> mapa = Ler(doc);
            if (mapa.Count == 0)
                return;

            List<BelravelTipoCaboProjetoItem> tipos = (tiposDisponiveis ?? new List<BelravelTipoCaboProjetoItem>()).Where(x => x != null).ToList();
            foreach (BelravelAlimentadorGeralConsolidadoItem item in itens)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Painel))
                    continue;

                // The map ignores case and the key is trimmed, so " QD1 " and "qd1" reach the same
                // record.
                if (!mapa.TryGetValue(item.Painel.Trim(), out Registro? registro) || registro == null)
                    continue;

                BelravelTipoCaboProjetoItem? match = null;
                // Ids of 0 or below skip the id search; name matching is the fallback when there
                // is no usable id or the id is no longer among the available types.
                if (registro.TipoId64 > 0)
                    match = tipos.FirstOrDefault(x => x != null && x.TipoId64 == registro.TipoId64);

                if (match == null && !string.IsNullOrWhiteSpace(registro.TipoNome))
                    match = tipos.FirstOrDefault(x => x != null && string.Equals(x.Nome, registro.TipoNome, StringComparison.OrdinalIgnoreCase));

                if (match != null)
                    item.TipoCaboAdotado = match;
            }
        }

        /// <summary>
        /// Returns how many items were written, or 0 when none qualified or the schema or field
        /// could not be obtained. Since the new entity replaces the previous one, panels left out
        /// of this call lose their saved type.
        /// </summary>
        public static int Gravar(Document doc, IEnumerable<BelravelAlimentadorGeralConsolidadoItem>? itens)
        {
            if (doc == null || doc.ProjectInformation == null || itens == null)
                return 0;

            List<BelravelAlimentadorGeralConsolidadoItem> atuais = itens
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel) && x.TipoCaboAdotado != null)
                .ToList();

            // Nothing is written here, so whatever was stored before stays as it was.
            if (atuais.Count == 0)
                return 0;

            Schema? schema = ObterOuCriarSchema();
            Field? field = schema?.GetField(FieldName);
            if (schema == null || field == null)
                return 0;

            List<string> linhas = new List<string> { Meta };
            foreach (BelravelAlimentadorGeralConsolidadoItem item in atuais)
            {
                BelravelTipoCaboProjetoItem tipo = item.TipoCaboAdotado!;
                // Panel and name are Base64-encoded so tabs or line breaks inside them cannot
                // break the line and field layout. The id uses invariant culture so Ler parses it
                // the same way under any locale.
                linhas.Add(string.Join("\t", new[]
                {
                    Codificar(item.Painel.Trim()),
                    tipo.TipoId64.ToString(CultureInfo.InvariantCulture),
                    Codificar(tipo.Nome ?? string.Empty)
                }));
            }

            string dados = string.Join("\n", linhas);

            using (Transaction t = new Transaction(doc, "BELRAVEL - Gravar cabo da entrada geral"))
            {
                t.Start();
                Entity entity = new Entity(schema);
                entity.Set(field, dados);
                doc.ProjectInformation.SetEntity(entity);
                t.Commit();
            }

            return atuais.Count;
        }

        /// <summary>
        /// Any exception is swallowed and yields an empty or partial map, which Aplicar treats as
        /// nothing saved. If a panel appears on several lines, the last line wins.
        /// </summary>
        private static Dictionary<string, Registro> Ler(Document doc)
        {
            Dictionary<string, Registro> result = new Dictionary<string, Registro>(StringComparer.OrdinalIgnoreCase);

            try
            {
                if (doc == null || doc.ProjectInformation == null)
                    return result;

                // Only looks the schema up and never creates it, so reading registers nothing.
                Schema? schema = Schema.Lookup(SchemaGuid);
                Field? field = schema?.GetField(FieldName);
                if (schema == null || field == null)
                    return result;

                Entity entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid())
                    return result;

                string dados = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(dados))
                    return result;

                // Carriage returns are removed so text with CRLF line endings splits the same as
                // LF.
                string[] linhas = dados.Replace("\r", string.Empty).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                if (linhas.Length == 0 || !string.Equals(linhas[0].Trim(), Meta, StringComparison.OrdinalIgnoreCase))
                    return result;

                for (int i = 1; i < linhas.Length; i++)
                {
                    string[] p = linhas[i].Split('\t');
                    if (p.Length < 3)
                        continue;

                    string painel = Decodificar(p[0]);
                    if (string.IsNullOrWhiteSpace(painel))
                        continue;

                    long id64 = 0;
                    // A non-numeric id leaves id64 at 0, which sends Aplicar straight to the name
                    // match.
                    long.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out id64);
                    string nome = Decodificar(p[2]);

                    result[painel.Trim()] = new Registro
                    {
                        Painel = painel.Trim(),
                        TipoId64 = id64,
                        TipoNome = nome
                    };
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Builds a schema with one string field and public read and write access; Finish registers
        /// it so later Lookup calls find it.
        /// </summary>
        private static Schema? ObterOuCriarSchema()
        {
            Schema? existing = Schema.Lookup(SchemaGuid);
            if (existing != null)
                return existing;

            SchemaBuilder sb = new SchemaBuilder(SchemaGuid);
            sb.SetSchemaName(SchemaName);
            sb.SetReadAccessLevel(AccessLevel.Public);
            sb.SetWriteAccessLevel(AccessLevel.Public);
            sb.AddSimpleField(FieldName, typeof(string));
            return sb.Finish();
        }

        private static string Codificar(string valor)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(valor ?? string.Empty));
        }

        /// <summary>
        /// Blank or invalid Base64 gives an empty string instead of throwing, so a damaged panel
        /// field makes Ler skip that line.
        /// </summary>
        private static string Decodificar(string? valor)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(valor))
                    return string.Empty;
                return Encoding.UTF8.GetString(Convert.FromBase64String(valor));
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
