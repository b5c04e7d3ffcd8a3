using System;
using System.Globalization;
using System.Windows.Data;

namespace EvviLin.Commands
{
    /// <summary>
    /// Shows a circuit number in the grids following the project's representation preference: with
    /// the single-number option on, "1,3,5" is shown as "1"; otherwise the number is unchanged.
    /// </summary>
    internal sealed class BelravelCircuitDisplayValueConverter : IValueConverter
    {
        private readonly bool _usarNumeroUnico;

        public BelravelCircuitDisplayValueConverter(bool usarNumeroUnico)
        {
            _usarNumeroUnico = usarNumeroUnico;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string numero = value?.ToString() ?? string.Empty;
            return _usarNumeroUnico ? BelravelCircuitDisplayPreference.FormatRaw(numero) : numero;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
    }
}
