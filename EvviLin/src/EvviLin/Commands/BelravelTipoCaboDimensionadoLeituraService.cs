/*
 * Reads cable-type choices stored on a Revit document's electrical circuits through extensible
 * storage and resolves each one to a catalogue item. LerPorCircuito scans every ElectricalSystem
 * and parses a tab-separated record from one string field. It matches that record to a catalogue
 * item, first by type id and then by name, and stores the item under the normalized circuit number
 * and also under the base equipment id plus that number. ObterCatalogoUnicoParaFallback takes the
 * resulting map and returns an item only when every value shares one name. NormalizarCircuito and
 * ObterTextoSeguro build the keys, and a failing getter yields empty text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace EvviLin.Commands
{
    internal static class BelravelTipoCaboDimensionadoLeituraService
    {
        private static readonly Guid SchemaGuid = new Guid("2A9A3D87-1D7A-4E39-83F2-9D2EA9F84E61");
        private const string FieldName = "DadosTipoCabo";
        private const string Meta = "BELRAVEL_CABO_V1";

        public static Dictionary<string, BelravelCaboCatalogoItem> LerPorCircuito(
            Document doc,
            IList<BelravelCaboCatalogoItem> catalogos)
        {
            Dictionary<string, BelravelCaboCatalogoItem> resultado =
                new Dictionary<string, BelravelCaboCatalogoItem>(StringComparer.OrdinalIgnoreCase);

            if (doc == null)
                return resultado;

            Schema schema = Schema.Lookup(SchemaGuid);
            Field field = schema != null ? schema.GetField(FieldName) : null;
            // When the schema is not found or has no such field, no circuit is read and the empty
            // dictionary is returned.
            if (schema == null || field == null)
                return resultado;

            foreach (ElectricalSystem circuito in new FilteredElementCollector(doc)
                         .OfClass(typeof(ElectricalSystem))
                         .Cast<ElectricalSystem>()
                         .Where(x => x != null))
            {
                // Any exception while reading one circuit skips that circuit only, and the scan
                // goes on.
                try
                {
                    Entity entity = circuito.GetEntity(schema);
                    if (!entity.IsValid())
                        continue;

                    string raw = entity.Get<string>(field);
                    if (string.IsNullOrWhiteSpace(raw))
                        continue;

                    // The record layout is marker, type id, type name; at least four parts are
                    // required, but the fourth is not read here.
                    string[] partes = raw.Split('\t');
                    if (partes.Length < 4)
                        continue;

                    if (!string.Equals(partes[0], Meta, StringComparison.OrdinalIgnoreCase))
                        continue;

                    long tipoId;
                    // If parsing fails, tipoId stays 0, so the tipoId > 0 test rules out every id
                    // match and only the name match below can succeed.
                    long.TryParse(partes[1], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out tipoId);

                    string nomeTipo = partes.Length > 2 ? partes[2] : string.Empty;

                    // A null catalogue list is treated as empty; the first item whose type id
                    // value equals tipoId wins.
                    BelravelCaboCatalogoItem itemCatalogo = (catalogos ?? new List<BelravelCaboCatalogoItem>())
                        .FirstOrDefault(x => x != null
                            && x.TipoRevitId != null
                            && x.TipoRevitId != ElementId.InvalidElementId
                            && BelravelElementIdCompatibilidadeEletrodutos.ObterValor(x.TipoRevitId) == tipoId
                            && tipoId > 0L);

                    if (itemCatalogo == null)
                    {
                        // The name fallback compares case-insensitively, and with duplicate names
                        // the first one in the list is taken.
                        itemCatalogo = (catalogos ?? new List<BelravelCaboCatalogoItem>())
                            .FirstOrDefault(x => x != null
                                && string.Equals(x.Nome, nomeTipo, StringComparison.OrdinalIgnoreCase));
                    }

                    if (itemCatalogo == null)
                        continue;

                    string numero = NormalizarCircuito(ObterTextoSeguro(() => circuito.CircuitNumber));

                    if (!string.IsNullOrWhiteSpace(numero))
                    {
                        try
                        {
                            // The composite key separates equal circuit numbers on different
                            // equipment: id 12345 with number "1,3" gives "12345::1,3". If reading
                            // the equipment throws, the plain number key is still written below,
                            // and later circuits with the same key overwrite earlier ones.
                            FamilyInstance baseEquipment = circuito.BaseEquipment;
                            if (baseEquipment != null && baseEquipment.Id != null && baseEquipment.Id != ElementId.InvalidElementId)
                            {
                                long baseEquipmentId = BelravelElementIdCompatibilidadeEletrodutos.ObterValor(baseEquipment.Id);
                                if (baseEquipmentId > 0L)
                                    resultado[baseEquipmentId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "::" + numero] = itemCatalogo;
                            }
                        }
                        catch
                        {
                        }

                        resultado[numero] = itemCatalogo;
                    }
                }
                catch
                {
                }
            }

            return resultado;
        }

        public static BelravelCaboCatalogoItem ObterCatalogoUnicoParaFallback(
            IDictionary<string, BelravelCaboCatalogoItem> porCircuito)
        {
            if (porCircuito == null || porCircuito.Count == 0)
                return null;

            // Items are grouped by name case-insensitively, with a null name counted as empty, so
            // "A" and "a" form one group.
            List<BelravelCaboCatalogoItem> distintos = porCircuito.Values
                .Where(x => x != null)
                .GroupBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // Values named A, a and B make two groups, so the result is null; all values named A
            // return that single item.
            if (distintos.Count != 1)
                return null;

            return distintos[0];
        }

        private static string NormalizarCircuito(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            // Traced example: " 1;2. 3A" becomes "1;2.3A", then "1,2,3A", splits into "1", "2" and
            // "3A", keeps the leading digits "1", "2" and "3", and returns "1,2,3". Parts with no
            // leading digits are dropped.
            string texto = valor.Trim().Replace(" ", string.Empty).Replace(";", ",").Replace(".", ",");
            while (texto.Contains(",,"))
                texto = texto.Replace(",,", ",");
            texto = texto.Trim(',');

            string[] brutos = texto.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> normalizados = new List<string>();

            foreach (string bruto in brutos)
            {
                Match match = Regex.Match(bruto, @"^\d+");
                if (match.Success)
                    normalizados.Add(match.Value);
            }

            return string.Join(",", normalizados);
        }

        private static string ObterTextoSeguro(Func<string> getter)
        {
            try
            {
                // A null getter or a null result both give an empty string, as does an exception.
                return getter?.Invoke() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
