using System.Windows;
using System.Windows.Media;

namespace EvviLin.Commands
{
    internal static class WindowInputHelper
    {
        /// <summary>
        /// Visual parent when the element is a Visual or Visual3D; otherwise the logical parent,
        /// so a walk up from a Run or other content element does not stop early. Null ends the walk.
        /// </summary>
        public static DependencyObject ObterPaiVisualOuLogico(DependencyObject elemento)
        {
            if (elemento == null)
                return null;

            if (elemento is Visual || elemento is System.Windows.Media.Media3D.Visual3D)
                return VisualTreeHelper.GetParent(elemento) ?? LogicalTreeHelper.GetParent(elemento);

            return LogicalTreeHelper.GetParent(elemento);
        }
    }
}
