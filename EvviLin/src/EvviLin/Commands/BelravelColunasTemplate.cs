using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    /// <summary>
    /// A Grid inside a control template takes no ColumnDefinition as a child, so the dark combo
    /// templates give theirs two columns once the Grid is loaded: the text takes the rest, and the
    /// arrow a fixed width.
    /// </summary>
    internal static class BelravelColunasTemplate
    {
        internal static void AdicionarAoCarregar(FrameworkElementFactory grade, double larguraSeta)
        {
            grade.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((s, e) =>
            {
                var g = s as Grid;
                if (g == null || g.ColumnDefinitions.Count > 0) return;
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(larguraSeta) });
            }));
        }
    }
}
