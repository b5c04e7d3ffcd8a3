/*
 * Keeps the project's default wiring spare percentage in an Extensible Storage entity on
 * ProjectInformation, under a fixed schema GUID, as an invariant-culture string. Ler never throws
 * and falls back to 10.0, while Gravar clamps the value and writes it inside its own transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Globalization;

namespace EvviLin.Commands
{
    /// <summary>
    /// Armazena a sobra padrão de fiação dentro do próprio projeto.
    /// </summary>
    internal static class BelravelSobraFiacaoVerificarService
    {
        private static readonly Guid SchemaGuid = new Guid("A6F5D3B2-7C41-4D19-9E8A-5C2B6F7A1D30");
        private const string CampoSobra = "SobraPercentual";

        /// <summary>
        /// Returns 10.0 when the document, schema, entity or field is missing, when the text does
        /// not parse, when the value falls outside 0 to 100, or when any call throws.
        /// </summary>
        public static double Ler(Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null) return 10.0;
                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null) return 10.0;

                Entity entity = doc.ProjectInformation.GetEntity(schema);
                if (!entity.IsValid()) return 10.0;

                Field campo = schema.GetField(CampoSobra);
                if (campo == null) return 10.0;

                string texto = entity.Get<string>(campo) ?? string.Empty;
                // Invariant culture is tried first, which matches what Gravar writes; under a
                // culture with a comma decimal separator, the fallback reads "12,5" as 12.5.
                if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out double valor))
                {
                    if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out valor))
                        return 10.0;
                }

                return valor >= 0.0 && valor <= 100.0 ? valor : 10.0;
            }
            catch
            {
                return 10.0;
            }
        }

        public static void Gravar(Document doc, double sobraPercentual)
        {
            if (doc == null || doc.ProjectInformation == null)
                throw new InvalidOperationException("As informações do projeto não foram encontradas.");

            // Starts its own transaction, so the caller must not already have one open on this
            // document.
            using (Transaction t = new Transaction(doc, "BELRAVEL - Salvar Sobra De Fiação"))
            {
                t.Start();

                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null)
                {
                    SchemaBuilder builder = new SchemaBuilder(SchemaGuid);
                    builder.SetSchemaName("BELRAVEL_Configuracoes_Fiacao_Projeto");
                    builder.SetReadAccessLevel(AccessLevel.Public);
                    builder.SetWriteAccessLevel(AccessLevel.Public);
                    builder.AddSimpleField(CampoSobra, typeof(string));
                    schema = builder.Finish();
                }

                Entity entity = new Entity(schema);
                // Clamps to the 0 to 100 range, so 150 is saved as 100 and -5 as 0.
                double limitado = Math.Max(0.0, Math.Min(100.0, sobraPercentual));
                entity.Set(schema.GetField(CampoSobra), limitado.ToString("0.################", CultureInfo.InvariantCulture));
                doc.ProjectInformation.SetEntity(entity);

                t.Commit();
            }
        }
    }
}
