/*
 * Immutable label and value pair; a null label is stored as an empty string.
 */
namespace EvviLin.Commands
{
    internal sealed class ChartItem
    {
        public ChartItem(string label, double value)
        {
            Label = label ?? string.Empty;
            Value = value;
        }

        public string Label { get; }

        public double Value { get; }
    }
}
