/*
 * WPF helpers for CmdPlanejarAmbienteEletrico's windows: a search for the ScrollViewer inside a
 * control, a dark color palette with a gradient header, and a recursive pass that colors texts,
 * text boxes and buttons that have no colors of their own. A modal dialog built in code serves
 * messages and yes/no confirmations. BelravelTechDialog depends on BelravelTechStyle: it takes its
 * banner from Header and styles the window before showing it. The brushes are static and shared by
 * every element they are assigned to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        /// <summary>
        /// Declares the GDI DeleteObject function, which frees a GDI handle such as a bitmap
        /// handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Depth-first search of the visual tree. It returns the element itself when that is a
        /// ScrollViewer, else the first one among its descendants, or null. A templated control has
        /// its inner parts in the visual tree only after its template is applied, so an earlier
        /// call returns null.
        /// </summary>
        private static ScrollViewer ObterScrollViewerInterno(DependencyObject elemento)
        {
            if (elemento == null)
                return null;

            if (elemento is ScrollViewer sv)
                return sv;

            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(elemento); i++)
            {
                ScrollViewer interno = ObterScrollViewerInterno(VisualTreeHelper.GetChild(elemento, i));

                if (interno != null)
                    return interno;
            }

            return null;
        }

        private partial class JanelaPontosPlanta : Window
        {
            private readonly List<ItemPlanejamento> _itens = new List<ItemPlanejamento>();

            /// <summary>
            /// Returns the list itself rather than a copy, so later changes to the list show
            /// through to callers.
            /// </summary>
            private IEnumerable<ItemPlanejamento> TodosItens()
            {
                return _itens;
            }
        }

        private static partial class BelravelTechStyle
        {
            public static readonly Brush Bg = new SolidColorBrush(Color.FromRgb(15, 23, 42));
            public static readonly Brush Text = new SolidColorBrush(Color.FromRgb(232, 241, 255));
            private static readonly Brush Campo = new SolidColorBrush(Color.FromRgb(51, 65, 85));
            private static readonly Brush Destaque = new SolidColorBrush(Color.FromRgb(14, 165, 233));

            /// <summary>
            /// Builds a rounded banner whose gradient runs left to right. A null title falls back
            /// to the product name, and a blank subtitle adds no second line.
            /// </summary>
            public static Border Header(string titulo, string subtitulo)
            {
                LinearGradientBrush fundo = new LinearGradientBrush();
                fundo.StartPoint = new Point(0, 0);
                fundo.EndPoint = new Point(1, 0);
                fundo.GradientStops.Add(new GradientStop(Color.FromRgb(0, 114, 255), 0));
                fundo.GradientStops.Add(new GradientStop(Color.FromRgb(0, 196, 154), 1));

                StackPanel pilha = new StackPanel { Orientation = Orientation.Vertical };
                pilha.Children.Add(new TextBlock
                {
                    Text = titulo ?? "BELRAVEL Electric Tools",
                    Foreground = Brushes.White,
                    FontSize = 20,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 0, 0, 4)
                });

                if (!string.IsNullOrWhiteSpace(subtitulo))
                {
                    pilha.Children.Add(new TextBlock
                    {
                        Text = subtitulo,
                        Foreground = new SolidColorBrush(Color.FromRgb(224, 242, 254)),
                        FontSize = 12,
                        TextWrapping = TextWrapping.Wrap
                    });
                }

                return new Border
                {
                    Background = fundo,
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16, 12, 16, 12),
                    Margin = new Thickness(0, 0, 0, 12),
                    Child = pilha
                };
            }

            /// <summary>
            /// Aplica as cores do tema aos textos e campos que não têm cor própria, descendo pela
            /// árvore lógica.
            /// </summary>
            public static void ApplyElement(DependencyObject elemento)
            {
                // Each recursive call has its own try, so an exception in one child's branch ends
                // only that branch and the remaining siblings are still styled.
                try
                {
                    if (elemento == null)
                        return;

                    // ReadLocalValue gives UnsetValue when no local value was set, so colors set
                    // in code or markup are kept, while values from a style or inherited ones are
                    // overridden.
                    if (elemento is TextBlock tb && tb.ReadLocalValue(TextBlock.ForegroundProperty) == DependencyProperty.UnsetValue)
                        tb.Foreground = Text;

                    // A text box or button with its own background keeps all three of its colors,
                    // even when its foreground or border is unset.
                    if (elemento is TextBox txt && txt.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                    {
                        txt.Background = Campo;
                        txt.Foreground = Text;
                        txt.BorderBrush = Destaque;
                    }

                    if (elemento is Button btn && btn.ReadLocalValue(Control.BackgroundProperty) == DependencyProperty.UnsetValue)
                    {
                        btn.Background = Campo;
                        btn.Foreground = Text;
                        btn.BorderBrush = Destaque;
                    }

                    // The children are copied to a list before recursing. The walk follows the
                    // logical tree, so parts created by control templates are not visited.
                    foreach (object filho in LogicalTreeHelper.GetChildren(elemento).Cast<object>().ToList())
                    {
                        if (filho is DependencyObject dep)
                            ApplyElement(dep);
                    }
                }
                catch
                {
                }
            }
        }

        private static class BelravelTechDialog
        {
            public static void ShowMessage(string titulo, string cabecalho, string mensagem)
            {
                Mostrar(titulo, cabecalho, mensagem, "OK", null);
            }

            public static bool ShowConfirm(string titulo, string cabecalho, string mensagem, string textoSim, string textoNao)
            {
                return Mostrar(titulo, cabecalho, mensagem, textoSim, textoNao);
            }

            /// <summary>
            /// Returns true only when the confirm button is clicked; closing with the second
            /// button, Escape or the title bar leaves confirmado false. ShowMessage discards the
            /// result.
            /// </summary>
            private static bool Mostrar(string titulo, string cabecalho, string mensagem, string textoSim, string textoNao)
            {
                Window janela = new Window
                {
                    Title = titulo,
                    Width = 520,
                    SizeToContent = SizeToContent.Height,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false
                };

                StackPanel raiz = new StackPanel { Margin = new Thickness(14) };
                raiz.Children.Add(BelravelTechStyle.Header(cabecalho, null));
                raiz.Children.Add(new TextBlock
                {
                    Text = mensagem ?? string.Empty,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 13,
                    Margin = new Thickness(0, 0, 0, 14)
                });

                StackPanel botoes = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right
                };

                // Captured by the Click handler and read after ShowDialog returns, since
                // ShowDialog blocks until the window closes.
                bool confirmado = false;

                // IsDefault makes Enter trigger this button.
                Button btnSim = new Button { Content = textoSim, MinWidth = 100, Height = 32, Margin = new Thickness(6, 0, 0, 0), IsDefault = true };
                btnSim.Click += (s, e) =>
                {
                    confirmado = true;
                    janela.Close();
                };
                botoes.Children.Add(btnSim);

                // With a blank textoNao no second button is added, so ShowConfirm then behaves as
                // a plain message.
                if (!string.IsNullOrWhiteSpace(textoNao))
                {
                    // IsCancel makes Escape close the window through this button.
                    Button btnNao = new Button { Content = textoNao, MinWidth = 100, Height = 32, Margin = new Thickness(6, 0, 0, 0), IsCancel = true };
                    btnNao.Click += (s, e) => janela.Close();
                    botoes.Children.Add(btnNao);
                }

                raiz.Children.Add(botoes);
                janela.Content = raiz;

                BelravelTechStyle.ApplyWindow(janela);
                janela.ShowDialog();

                return confirmado;
            }
        }
    }
}
