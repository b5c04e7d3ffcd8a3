/*
 * Reads an ElementId's number as a long through reflection, trying the Value property first and
 * IntegerValue second. Reflection avoids any compile-time reference to either property. The result
 * is -1 for a null or invalid id, or when neither property can be read.
 */
using System;
using System.Globalization;
using System.Reflection;
using Autodesk.Revit.DB;

namespace EvviLin.Commands
{
    internal static class BelravelElementIdCompatibilidadeEletrodutos
    {
        public static long ObterValor(ElementId id)
        {
            // Null and InvalidElementId are caught before reflection, so both give -1 and never
            // reach the property lookups.
            if (id == null || id == ElementId.InvalidElementId)
                return -1;

            try
            {
                // Any reflection or conversion exception is swallowed so the IntegerValue attempt
                // below still runs.
                PropertyInfo valueProperty = typeof(ElementId).GetProperty("Value");

                if (valueProperty != null)
                {
                    object rawValue = valueProperty.GetValue(id, null);

                    if (rawValue != null)
                        return Convert.ToInt64(rawValue, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            try
            {
                PropertyInfo integerValueProperty = typeof(ElementId).GetProperty("IntegerValue");

                if (integerValueProperty != null)
                {
                    object rawValue = integerValueProperty.GetValue(id, null);

                    if (rawValue != null)
                        return Convert.ToInt64(rawValue, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            // -1 is the shared "no usable id" result, which callers can tell apart from real
            // positive ids.
            return -1;
        }
    }
}
