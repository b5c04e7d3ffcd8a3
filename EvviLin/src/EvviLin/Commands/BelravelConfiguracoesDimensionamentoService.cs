/*
 * Keeps one project-wide set of sizing settings on the Revit project information element through
 * extensible storage: three voltage-drop limits in percent, ambient and soil temperatures, and
 * soil thermal resistivity. They are stored as a single tab-separated string that starts with a
 * marker. Gravar range-checks and serializes the values, creating the schema on first use and
 * opening its own transaction only when the document is not already modifiable. Ler looks the
 * schema up, checks the marker and parses the fields back. CriarPadraoComMigracao builds a set
 * from circuit items instead of storage, and all three paths run every value through the same
 * range checks and defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    /// <summary>
    /// Holds the six settings; the initial values match the defaults the service falls back to when
    /// a value is out of range.
    /// </summary>
    internal sealed class BelravelConfiguracoesDimensionamentoPersistidas
    {
        public double LimiteQuedaAlimentadorPercentual { get; set; } = 2.0;
        public double LimiteQuedaTerminalPercentual { get; set; } = 2.0;
        public double LimiteQuedaGlobalPercentual { get; set; } = 4.0;
        public double TemperaturaAmbienteC { get; set; } = 30.0;
        public double TemperaturaSoloC { get; set; } = 20.0;
        public double ResistividadeTermicaSolo { get; set; } = 2.5;
    }

    internal static class BelravelConfiguracoesDimensionamentoService
    {
        /// <summary>
        /// Ler and Gravar both find the schema by this GUID, so data written under one GUID is not
        /// found after it changes.
        /// </summary>
        private static readonly Guid SchemaGuid = new Guid("D8C7B4E2-632A-4E6A-94B1-1A8F54CC9307");
        private const string SchemaName = "BELRAVEL_ConfiguracoesDimensionamento";
        private const string FieldName = "DadosConfiguracoes";
        /// <summary>
        /// Written as the first tab-separated field; Ler rejects any payload whose first field
        /// differs, ignoring case.
        /// </summary>
        private const string Meta = "BELRAVEL_CONFIG_DIM_V1";

        /// <summary>
        /// Null items are dropped first, so an empty or null sequence yields every default.
        /// </summary>
        public static BelravelConfiguracoesDimensionamentoPersistidas CriarPadraoComMigracao(IEnumerable<CircuitoDimensionamentoItem> itens)
        {
            List<CircuitoDimensionamentoItem> lista = (itens ?? Enumerable.Empty<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
            CircuitoDimensionamentoItem primeiro = lista.FirstOrDefault();
            CircuitoDimensionamentoItem alimentador = lista.FirstOrDefault(x => x.EhAlimentadorDemanda);
            CircuitoDimensionamentoItem terminal = lista.FirstOrDefault(x => !x.EhAlimentadorDemanda);

            // A limit equal to 4.0 (within 0.0001) is treated as not set and becomes 2.0; for
            // example 3.0 is kept, 4.0 gives 2.0, and no matching item also gives 2.0. The
            // terminal limit follows the same rule using the first non-feeder item.
            double limAli = alimentador != null && Math.Abs(alimentador.LimiteQuedaTrechoPercentual - 4.0) > 0.0001
                ? alimentador.LimiteQuedaTrechoPercentual
                : 2.0;
            double limTerm = terminal != null && Math.Abs(terminal.LimiteQuedaTrechoPercentual - 4.0) > 0.0001
                ? terminal.LimiteQuedaTrechoPercentual
                : 2.0;

            // The global limit, temperatures and resistivity are taken from the first item,
            // whatever its kind.
            return new BelravelConfiguracoesDimensionamentoPersistidas
            {
                LimiteQuedaAlimentadorPercentual = NormalizarLimite(limAli, 2.0),
                LimiteQuedaTerminalPercentual = NormalizarLimite(limTerm, 2.0),
                LimiteQuedaGlobalPercentual = NormalizarLimite(primeiro != null ? primeiro.LimiteQuedaGlobalPercentual : 4.0, 4.0),
                TemperaturaAmbienteC = NormalizarTemperatura(primeiro != null ? primeiro.TemperaturaAmbienteC : 30.0, 30.0),
                TemperaturaSoloC = NormalizarTemperatura(primeiro != null ? primeiro.TemperaturaSoloC : 20.0, 20.0),
                ResistividadeTermicaSolo = NormalizarResistividade(primeiro != null ? primeiro.ResistividadeTermicaSolo : 2.5, 2.5)
            };
        }

        /// <summary>
        /// Returns null when the document, schema, entity or payload is missing or malformed, or
        /// when anything throws, so callers must treat null as "nothing usable stored".
        /// </summary>
        public static BelravelConfiguracoesDimensionamentoPersistidas Ler(Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null)
                    return null;

                Schema schema = Schema.Lookup(SchemaGuid);
                Field field = schema != null ? schema.GetField(FieldName) : null;
                if (schema == null || field == null)
                    return null;

                Entity entity = doc.ProjectInformation.GetEntity(schema);
                // GetEntity gives an invalid entity when this element holds no data for the
                // schema, which is the normal case for a project never saved with these settings.
                if (!entity.IsValid())
                    return null;

                string raw = entity.Get<string>(field);
                if (string.IsNullOrWhiteSpace(raw))
                    return null;

                string[] p = raw.Split('\t');
                // At least seven parts are required; any extra parts after the sixth value are
                // ignored.
                if (p.Length < 7 || !string.Equals(p[0], Meta, StringComparison.OrdinalIgnoreCase))
                    return null;

                // The invariant culture matches how Gravar formats the numbers. A field that fails
                // to parse leaves 0, and for the limits 0 is below 0.5, so it falls back to the
                // default.
                double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double limAli);
                double.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double limTerm);
                double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double limGlobal);
                double.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out double temperaturaAmbiente);
                double.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out double temperaturaSolo);
                double.TryParse(p[6], NumberStyles.Float, CultureInfo.InvariantCulture, out double resistividadeSolo);

                return new BelravelConfiguracoesDimensionamentoPersistidas
                {
                    LimiteQuedaAlimentadorPercentual = NormalizarLimite(limAli, 2.0),
                    LimiteQuedaTerminalPercentual = NormalizarLimite(limTerm, 2.0),
                    LimiteQuedaGlobalPercentual = NormalizarLimite(limGlobal, 4.0),
                    TemperaturaAmbienteC = NormalizarTemperatura(temperaturaAmbiente, 30.0),
                    TemperaturaSoloC = NormalizarTemperatura(temperaturaSolo, 20.0),
                    ResistividadeTermicaSolo = NormalizarResistividade(resistividadeSolo, 2.5)
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Silently does nothing when the document, its project information or the settings are
        /// null. Failures while writing are rethrown after any rollback of its own transaction.
        /// </summary>
        public static void Gravar(Document doc, BelravelConfiguracoesDimensionamentoPersistidas configuracoes)
        {
            if (doc == null || doc.ProjectInformation == null || configuracoes == null)
                return;

            Schema schema = ObterOuCriarSchema();
            Field field = schema != null ? schema.GetField(FieldName) : null;
            if (schema == null || field == null)
                return;

            string sep = "\t";
            // Values are range-checked again before formatting. "0.####" keeps up to four decimals
            // with a '.' separator, e.g. 1.23456 becomes "1.2346" and 2.0 becomes "2".
            string payload = string.Join(sep, new[]
            {
                Meta,
                NormalizarLimite(configuracoes.LimiteQuedaAlimentadorPercentual, 2.0).ToString("0.####", CultureInfo.InvariantCulture),
                NormalizarLimite(configuracoes.LimiteQuedaTerminalPercentual, 2.0).ToString("0.####", CultureInfo.InvariantCulture),
                NormalizarLimite(configuracoes.LimiteQuedaGlobalPercentual, 4.0).ToString("0.####", CultureInfo.InvariantCulture),
                NormalizarTemperatura(configuracoes.TemperaturaAmbienteC, 30.0).ToString("0.###", CultureInfo.InvariantCulture),
                NormalizarTemperatura(configuracoes.TemperaturaSoloC, 20.0).ToString("0.###", CultureInfo.InvariantCulture),
                NormalizarResistividade(configuracoes.ResistividadeTermicaSolo, 2.5).ToString("0.###", CultureInfo.InvariantCulture)
            });

            // Inside a caller's open transaction the entity is written directly; otherwise a local
            // transaction is needed, because Revit refuses modifications outside one.
            bool criarTransacao = !doc.IsModifiable;
            Transaction trans = null;
            try
            {
                if (criarTransacao)
                {
                    trans = new Transaction(doc, "BELRAVEL - Configurações do dimensionamento");
                    trans.Start();
                }

                Entity entity = new Entity(schema);
                entity.Set(field, payload);
                // Setting an entity replaces any earlier entity of the same schema on this
                // element, so only the latest settings are kept.
                doc.ProjectInformation.SetEntity(entity);

                if (criarTransacao)
                    trans.Commit();
            }
            catch
            {
                // Rolls back only a transaction this method started and that is still open, then
                // rethrows so the caller sees the original exception.
                if (criarTransacao && trans != null && trans.GetStatus() == TransactionStatus.Started)
                    trans.RollBack();
                throw;
            }
        }

        /// <summary>
        /// The schema has one string field and public read and write access; an existing one is
        /// reused so it is built once per GUID.
        /// </summary>
        private static Schema ObterOuCriarSchema()
        {
            Schema schema = Schema.Lookup(SchemaGuid);
            if (schema != null)
                return schema;

            SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
            builder.SetSchemaName(SchemaName);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.SetWriteAccessLevel(AccessLevel.Public);
            builder.AddSimpleField(FieldName, typeof(string));
            return builder.Finish();
        }

        /// <summary>
        /// Accepts limits from 0.5 to 10 inclusive; e.g. 12 or 0.2 becomes the given default, while
        /// NaN and infinities also fall back.
        /// </summary>
        private static double NormalizarLimite(double valor, double padrao)
        {
            if (double.IsNaN(valor) || double.IsInfinity(valor) || valor < 0.5 || valor > 10.0)
                return padrao;
            return valor;
        }

        /// <summary>
        /// Accepts temperatures from -50 to 150 °C inclusive, otherwise returns the default.
        /// </summary>
        private static double NormalizarTemperatura(double valor, double padrao)
        {
            if (double.IsNaN(valor) || double.IsInfinity(valor) || valor < -50.0 || valor > 150.0)
                return padrao;
            return valor;
        }

        private static double NormalizarResistividade(double valor, double padrao)
        {
            // Zero and negative values are rejected as well as anything above 20.
            if (double.IsNaN(valor) || double.IsInfinity(valor) || valor <= 0.0 || valor > 20.0)
                return padrao;
            return valor;
        }
    }
}
