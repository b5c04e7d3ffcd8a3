/*
 * Reads a percentage stored as text in an extensible storage field on the project information
 * element. A missing document, schema, entity or field, unparsable text, a value outside 0 to 100,
 * or an exception each yield 10.0.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Globalization;

namespace EvviLin.Commands
{
    internal static class BelravelSobraFiacaoDimensionamentoService
    {
        private const string CampoSobra = "SobraPercentual";
        private static readonly System.Guid SchemaGuid = new System.Guid("A6F5D3B2-7C41-4D19-9E8A-5C2B6F7A1D30");

        public static double Ler(Document doc)
        {
            try
            {
                if (doc == null || doc.ProjectInformation == null)
                    return 10.0;

                Schema schema = Schema.Lookup(SchemaGuid);
                if (schema == null)
                    return 10.0;

                Entity entidade = doc.ProjectInformation.GetEntity(schema);
                if (entidade == null || !entidade.IsValid())
                    return 10.0;

                Field campo = schema.GetField(CampoSobra);
                if (campo == null)
                    return 10.0;

                string texto = entidade.Get<string>(campo) ?? string.Empty;
                double valor;
                // The invariant culture is tried first, so 12.5 always parses. 12,5 fails there
                // and is then read with the current culture, giving 12.5 where comma is the
                // decimal separator.
                if (!double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out valor) &&
                    !double.TryParse(texto, NumberStyles.Float, CultureInfo.CurrentCulture, out valor))
                    return 10.0;

                // Bounds are inclusive: 0 and 100 are kept, while 150 falls back to 10.0.
                return valor >= 0.0 && valor <= 100.0 ? valor : 10.0;
            }
            catch
            {
                return 10.0;
            }
        }
    }
}
