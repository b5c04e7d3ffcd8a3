/*
 * Provides a WPF progress window and a modal message dialog for a Revit external command, plus
 * static helpers that read geometry, parameters and ids from Revit elements and normalize or
 * format text. The progress window owns a 120 ms DispatcherTimer that cycles a spinner label.
 * Callers push progress through BelravelUpdate, which applies the change on the window's
 * dispatcher whichever thread calls it. Closing the window stops the timer and shuts that
 * dispatcher down. The element helpers try several sources in a fixed order and, with most Revit
 * calls wrapped in empty catch blocks, fall back to 0, -1, null or an empty string rather than
 * throwing. ExtrairPrimeiroNumero turns parameter text into numbers, NormalizarTexto and
 * NormalizarCircuito build accent-free upper-case keys, and the Formatar methods turn millimetre
 * and mm² values back into display or storage strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;

namespace EvviLin.Commands
{
    public partial class CmdEletrocalhas : IExternalCommand
    {
        private class BelravelProgressWindow : Window
        {
            /// <summary>
            /// Controls are built in the constructor and updated by BelravelUpdate, which
            /// null-checks each one before writing to it.
            /// </summary>
            private ProgressBar _bar;
            private TextBlock _txtEtapa;
            private TextBlock _txtDetalhe;
            private TextBlock _txtPercentual;
            private TextBlock _txtAnimacao;

            /// <summary>
            /// Ticks on the dispatcher of the thread that constructs the window, so its handler can
            /// touch the controls directly; OnClosed stops it and drops the reference.
            /// </summary>
            private DispatcherTimer _belravelAnimTimer;
            /// <summary>
            /// Tick counter; its remainder modulo the frame count picks the spinner text.
            /// </summary>
            private int _belravelAnimFrame = 0;
            /// <summary>
            /// Keeps the last step text given to BelravelUpdate, with null stored as an empty
            /// string.
            /// </summary>
            private string _belravelEtapaAtual = "Preparando...";

            /// <summary>
            /// Returns a new opaque brush built from the RGB bytes on every call.
            /// </summary>
            private static System.Windows.Media.SolidColorBrush BelravelV383ProgressBrush(byte r, byte g, byte b)
            {
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(r, g, b));
            }

            /// <summary>
            /// Builds the whole layout in code as a vertical stack: title, step line, 0–100 bar, a
            /// row holding the percent and the spinner, a wrapping detail line and a footer. It
            /// then starts the spinner timer.
            /// </summary>
            public BelravelProgressWindow(string titulo)
            {
                // A null or blank title falls back to the fixed product caption.
                Title = string.IsNullOrWhiteSpace(titulo) ? "BELRAVEL Electric Tools" : titulo;

                // Fixed size with resizing off; Topmost keeps the window above other windows while
                // work runs, and it gets no taskbar entry.
                Width = 620;
                Height = 255;
                MinWidth = 620;
                MinHeight = 255;
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
                ResizeMode = System.Windows.ResizeMode.NoResize;
                Topmost = true;

                ShowInTaskbar = false;
                Background = BelravelV383ProgressBrush(15, 23, 42);

                var border = new Border
                {
                    Padding = new Thickness(22),
                    Background = BelravelV383ProgressBrush(15, 23, 42)
                };

                var stack = new StackPanel();
            stack.Orientation = System.Windows.Controls.Orientation.Vertical;
                border.Child = stack;

                var txtTitulo = new TextBlock
                {
                    Text = "Processando eletrocalhas",
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 0, 0, 12)
                };
                stack.Children.Add(txtTitulo);

                _txtEtapa = new TextBlock
                {
                    Text = "Preparando...",
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                stack.Children.Add(_txtEtapa);

                _bar = new ProgressBar
                {
                    Minimum = 0,
                    Maximum = 100,
                    Height = 20,
                    Value = 0,
                    Margin = new Thickness(0, 2, 0, 10)
                };
                stack.Children.Add(_bar);

                var linhaPercentual = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 10)
                };
                stack.Children.Add(linhaPercentual);

                // The fixed width keeps the spinner from shifting sideways as the text grows from
                // "0%" to "100%".
                _txtPercentual = new TextBlock
                {
                    Text = "0%",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = BelravelV383ProgressBrush(186, 230, 253),
                    Width = 58,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                linhaPercentual.Children.Add(_txtPercentual);

                _txtAnimacao = new TextBlock
                {
                    Text = "Carregando  ⠋",
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = BelravelV383ProgressBrush(56, 189, 248),
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                linhaPercentual.Children.Add(_txtAnimacao);

                // MinHeight reserves space so the footer does not move when detail text appears or
                // is cleared.
                _txtDetalhe = new TextBlock
                {
                    Text = "",
                    FontSize = 12,
                    Foreground = BelravelV383ProgressBrush(203, 213, 225),
                    TextWrapping = TextWrapping.Wrap,
                    MinHeight = 42
                };
                stack.Children.Add(_txtDetalhe);

                var rodape = new TextBlock
                {
                    Text = "Não feche o Revit. O tempo de processamento depende da quantidade de circuitos e elementos da rede.",
                    FontSize = 11,
                    Foreground = BelravelV383ProgressBrush(148, 163, 184),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 8, 0, 0)
                };
                stack.Children.Add(rodape);

                Content = border;

                // BELRAVEL: animação leve no texto "Carregando" para o operador perceber que o processo continua ativo.
                try
                {
                    // Any failure creating or starting the timer is swallowed, so the window still
                    // shows, just without the animated label.
                    _belravelAnimTimer = new System.Windows.Threading.DispatcherTimer();
                    _belravelAnimTimer.Interval = TimeSpan.FromMilliseconds(120);
                    _belravelAnimTimer.Tick += delegate
                    {
                        BelravelAnimarIndicador();
                    };
                    _belravelAnimTimer.Start();
                }
                catch
                {
                }
            }

            protected override void OnClosed(EventArgs e)
            {
                // Stopping the timer first means no tick can write to the label after the window
                // has closed.
                try
                {
                    // BELRAVEL: garante que nenhum dispatcher/timer da barra siga vivo após fechar.
                    if (_belravelAnimTimer != null)
                    {
                        _belravelAnimTimer.Stop();
                        _belravelAnimTimer = null;
                    }
                }
                catch
                {
                }

                try
                {
                    // Asks this window's dispatcher to shut down once pending Background-priority
                    // work has run, ending the message loop that is driving the window.
                    Dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                }
                catch
                {
                }

                base.OnClosed(e);
            }

            /// <summary>
            /// Advances the spinner one frame per tick. The constructor shows frame 0, the first
            /// tick shows frame 1, and the tenth tick gives 10 % 10 = 0, wrapping back to frame 0.
            /// </summary>
            private void BelravelAnimarIndicador()
            {
                try
                {
                    if (_txtAnimacao == null)
                        return;

                    string[] frames = new string[]
                    {
                        "Carregando  ⠋",
                        "Carregando  ⠙",
                        "Carregando  ⠹",
                        "Carregando  ⠸",
                        "Carregando  ⠼",
                        "Carregando  ⠴",
                        "Carregando  ⠦",
                        "Carregando  ⠧",
                        "Carregando  ⠇",
                        "Carregando  ⠏"
                    };

                    // After int.MaxValue ticks the increment wraps to a negative value, and the
                    // check below resets it so the modulo index can never be negative.
                    _belravelAnimFrame++;

                    if (_belravelAnimFrame < 0)
                        _belravelAnimFrame = 0;

                    _txtAnimacao.Text = frames[_belravelAnimFrame % frames.Length];
                }
                catch
                {
                }
            }

            /// <summary>
            /// Updates the bar, step, detail and percent text together. The value is not clamped:
            /// WPF coerces the bar into 0–100, but the label shows the raw number, so 120 gives a
            /// full bar and "120%".
            /// </summary>
            public void BelravelUpdate(int percentual, string etapa, string detalhe)
            {
                try
                {
                    // All control writes are packed into one delegate so they run together on the
                    // window's thread.
                    Action act = new Action(delegate
                    {
                        try
                        {
                            if (_bar != null)
                                _bar.Value = percentual;

                            if (_txtEtapa != null)
                            {
                                // Null step or detail text is shown as empty instead of leaving
                                // the previous text in place.
                                _belravelEtapaAtual = etapa ?? "";
                                _txtEtapa.Text = _belravelEtapaAtual;
                            }

                            if (_txtDetalhe != null)
                                _txtDetalhe.Text = detalhe ?? "";

                            // Invariant culture keeps the percent label free of culture-specific
                            // digit formatting.
                            if (_txtPercentual != null)
                                _txtPercentual.Text = percentual.ToString(CultureInfo.InvariantCulture) + "%";
                        }
                        catch
                        {
                        }
                    });

                    // Runs at once when already on the window's thread. Otherwise it queues the
                    // update asynchronously, so the caller does not wait for it to be applied.
                    if (Dispatcher.CheckAccess())
                        act();
                    else
                        Dispatcher.BeginInvoke(act);
                }
                catch
                {
                }
            }
        }

        private static readonly bool BELRAVEL_GERAR_CSV_DIAGNOSTICO = false;
        internal static readonly Guid BELRAVEL_FIACAO_QUANT_SCHEMA_GUID = new Guid("1E0FA5C5-2B5E-4E02-9E14-1A83F6134B20");
        internal static readonly Guid BELRAVEL_DIMENSIONAMENTO_SCHEMA_GUID = new Guid("2A9A3D87-1D7A-4E39-83F2-9D2EA9F84E61");

        /// <summary>
        /// Compares the element's category id, read as a long through IdLong, with the built-in
        /// conduit category. A null element or a null category gives false.
        /// </summary>
        private static bool EhTrechoConduit(Element e)
        {
            if (e == null || e.Category == null) return false;
            long catId = IdLong(e.Category.Id);

            return catId == (long)BuiltInCategory.OST_Conduit;
        }

        /// <summary>
        /// True when either the cable-tray check or the conduit check accepts the element; the
        /// conduit check is skipped when the first one matches.
        /// </summary>
        private static bool EhTrechoInfraLinear(Element e)
        {
            return EhTrechoCableTray(e) || EhTrechoConduit(e);
        }

        /// <summary>
        /// Returns a length in feet, Revit's internal unit. It prefers the location curve's length
        /// and otherwise falls back to the largest distance between any two connector origins.
        /// </summary>
        private static double ObterComprimentoElementoFt(Element e)
        {
            if (e == null) return 0;

            try
            {
                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    return Math.Max(0, lc.Curve.Length);
            }
            catch
            {
            }

            // Fallback when there is no location curve, or reading it failed. With origins at
            // (0,0,0), (3,0,0) and (0,4,0), the pair distances are 3, 4 and 5, so the result is 5.
            List<Connector> conns = ObterConectoresFisicos(e);
            double maior = 0;

            for (int i = 0; i < conns.Count; i++)
            {
                XYZ oi;
                // Connectors whose origin cannot be read are skipped, so fewer than two readable
                // origins leave the result at 0.
                if (!TentarObterOrigem(conns[i], out oi))
                    continue;

                // Starting j at i + 1 visits each unordered pair once.
                for (int j = i + 1; j < conns.Count; j++)
                {
                    XYZ oj;
                    if (!TentarObterOrigem(conns[j], out oj))
                        continue;

                    maior = Math.Max(maior, oi.DistanceTo(oj));
                }
            }

            return maior;
        }

        /// <summary>
        /// Tries the insertion point first, then the curve midpoint, then the centre of the model
        /// bounding box, and returns null when all three fail.
        /// </summary>
        private static XYZ ObterCentroElemento(Element e)
        {
            if (e == null) return null;

            try
            {
                LocationPoint lp = e.Location as LocationPoint;
                if (lp != null && lp.Point != null)
                    return lp.Point;
            }
            catch
            {
            }

            try
            {
                LocationCurve lc = e.Location as LocationCurve;
                if (lc != null && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, true);
            }
            catch
            {
            }

            try
            {
                // Passing null as the view asks for the model bounding box rather than a
                // view-specific one.
                BoundingBoxXYZ bb = e.get_BoundingBox(null);
                if (bb != null && bb.Min != null && bb.Max != null)
                    return (bb.Min + bb.Max) * 0.5;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the first usable value among the named parameters, in the order given, in
        /// millimetres; 0 when none gives a value.
        /// </summary>
        private static double LerDimensaoElementoMm(Element e, params string[] nomes)
        {
            if (e == null) return 0;

            foreach (string nome in nomes ?? new string[0])
            {
                try
                {
                    Parameter p = e.LookupParameter(nome);
                    if (p == null) continue;

                    // A Double parameter is converted from internal feet with MM_PER_FOOT and
                    // returned even when it is 0, which stops the search at that name.
                    if (p.StorageType == StorageType.Double)
                        return p.AsDouble() * MM_PER_FOOT;

                    // Other storage types are parsed from their display text, and only a positive
                    // number ends the search; "150 mm" gives 150.
                    double n = ExtrairPrimeiroNumero(p.AsValueString());
                    if (n > 0) return n;
                }
                catch
                {
                }
            }

            return 0;
        }

        /// <summary>
        /// Reads a cross-section number from the first named parameter that yields a positive
        /// value, returning 0 otherwise.
        /// </summary>
        private static double LerNumeroParametroMm2(Element e, params string[] nomes)
        {
            if (e == null) return 0;

            foreach (string nome in nomes ?? new string[0])
            {
                try
                {
                    Parameter p = e.LookupParameter(nome);
                    if (p == null) continue;

                    string texto = string.Empty;
                    // String parameters are read as stored, others by their display text.
                    if (p.StorageType == StorageType.String)
                        texto = p.AsString();
                    else
                        texto = p.AsValueString();

                    // With no display text, a Double's raw value is accepted only when it lies
                    // strictly between 0 and 1000, and it is used without any unit conversion.
                    if (string.IsNullOrWhiteSpace(texto) && p.StorageType == StorageType.Double)
                    {
                        double dbl = p.AsDouble();
                        if (dbl > 0 && dbl < 1000)
                            return dbl;
                    }

                    // For example, "2,5 mm²" parses to 2.5.
                    double valor = ExtrairPrimeiroNumero(texto);
                    if (valor > 0) return valor;
                }
                catch
                {
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the first non-blank text among the named parameters, trimmed, or an empty string
        /// when none has any.
        /// </summary>
        private static string LerTextoParametro(Element e, params string[] nomes)
        {
            if (e == null) return string.Empty;

            foreach (string nome in nomes ?? new string[0])
            {
                try
                {
                    Parameter p = e.LookupParameter(nome);
                    if (p == null) continue;

                    string texto = string.Empty;
                    // The stored string is preferred, and the display text is used when the
                    // parameter is not a string or its string is blank.
                    if (p.StorageType == StorageType.String)
                        texto = p.AsString();

                    if (string.IsNullOrWhiteSpace(texto))
                        texto = p.AsValueString();

                    if (!string.IsNullOrWhiteSpace(texto))
                        return texto.Trim();
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses only the first number in the text, accepting either '.' or ',' as the decimal
        /// mark; "3x2,5" gives 3, not 2.5.
        /// </summary>
        private static double ExtrairPrimeiroNumero(string texto)
        {
            if (string.IsNullOrWhiteSpace(texto)) return 0;

            // An optional sign, digits, then at most one decimal part, so a leading minus sign
            // makes the result negative.
            Match m = Regex.Match(texto, @"[-+]?\d+(?:[\.,]\d+)?");
            if (!m.Success) return 0;

            double valor;
            // The comma is swapped for a dot before an invariant parse, so the result does not
            // depend on the user's culture.
            if (double.TryParse(
                m.Value.Replace(',', '.'),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out valor))
                return valor;

            return 0;
        }

        /// <summary>
        /// Reads the circuit number from the API property, then from the parameter named "Circuit
        /// Number", and returns an empty string if both are blank or fail.
        /// </summary>
        private static string SafeCircuitNumber(ElectricalSystem sys)
        {
            if (sys == null) return string.Empty;

            try
            {
                string n = sys.CircuitNumber;
                if (!string.IsNullOrWhiteSpace(n))
                    return n.Trim();
            }
            catch
            {
            }

            try
            {
                Parameter p = sys.LookupParameter("Circuit Number");
                string n = p != null ? p.AsString() : string.Empty;
                if (!string.IsNullOrWhiteSpace(n))
                    return n.Trim();
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Reads an ElementId as a long through reflection, trying the Value property and then
        /// IntegerValue, so the code works with whichever one the loaded API exposes. Null, invalid
        /// or unreadable ids give -1.
        /// </summary>
        private static long IdLong(ElementId id)
        {
            if (id == null || id == ElementId.InvalidElementId) return -1;

            try
            {
                PropertyInfo p = typeof(ElementId).GetProperty("Value");
                if (p != null)
                {
                    object v = p.GetValue(id, null);
                    if (v != null) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            try
            {
                PropertyInfo p = typeof(ElementId).GetProperty("IntegerValue");
                if (p != null)
                {
                    object v = p.GetValue(id, null);
                    if (v != null) return Convert.ToInt64(v, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }

            return -1;
        }

        /// <summary>
        /// Picks a display name: the element's Name, then "family - type" for family instances,
        /// then "ID n"; a null element gives "-".
        /// </summary>
        private static string NomeElemento(Element e)
        {
            if (e == null) return "-";

            try
            {
                if (!string.IsNullOrWhiteSpace(e.Name))
                    return e.Name;
            }
            catch
            {
            }

            try
            {
                FamilyInstance fi = e as FamilyInstance;
                // The trim removes the dangling separator when one part is empty: family "" with
                // type "X" gives " - X", then "X".
                if (fi != null && fi.Symbol != null)
                    return (Safe(fi.Symbol.FamilyName) + " - " + Safe(fi.Symbol.Name)).Trim(' ', '-');
            }
            catch
            {
            }

            return "ID " + IdLong(e.Id).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds a comparison key: removes accents, upper-cases letters and digits, turns every
        /// other character into a space and collapses runs of spaces. "Iluminação-1" gives
        /// "ILUMINACAO 1".
        /// </summary>
        private static string NormalizarTexto(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;

            // FormD splits accented letters into a base letter plus combining marks, and the loop
            // below drops those marks.
            string txt = s.Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder();

            foreach (char c in txt)
            {
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.NonSpacingMark) continue;

                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToUpperInvariant(c));
                else
                    sb.Append(' ');
            }

            return Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        /// <summary>
        /// Same key with all spaces removed, so "Iluminação-1" gives "ILUMINACAO1".
        /// </summary>
        private static string NormalizarCircuito(string s)
        {
            return Regex.Replace(NormalizarTexto(s), @"\s+", string.Empty);
        }

        /// <summary>
        /// Turns a null into an empty string and replaces tabs and line breaks with spaces so the
        /// value stays on one line.
        /// </summary>
        private static string LimparCampo(string s)
        {
            return Safe(s).Replace("\t", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        }

        private static string Safe(string s)
        {
            return s ?? string.Empty;
        }

        /// <summary>
        /// Display form in the current culture, trimmed to at most three decimals; values up to
        /// 0.0001 show as "-".
        /// </summary>
        private static string FormatarSecao(double mm2)
        {
            if (mm2 <= 0.0001) return "-";
            return mm2.ToString("0.###", CultureInfo.CurrentCulture) + " mm²";
        }

        /// <summary>
        /// Storage form with an invariant '.' decimal mark. Non-positive values, tiny ones and NaN
        /// all fail the test and give an empty string.
        /// </summary>
        private static string FormatarSecaoStorage(double mm2)
        {
            if (!(mm2 > 0.0001)) return string.Empty;
            return mm2.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rounds to whole millimetres in the current culture, so 152.6 gives "153 mm".
        /// </summary>
        private static string FormatarMm(double mm)
        {
            // Infinity, NaN and double.MaxValue are treated as "no value found" and get the fixed
            // Portuguese label.
            if (double.IsInfinity(mm) || double.IsNaN(mm) || mm == double.MaxValue)
                return "não encontrada";

            return mm.ToString("0", CultureInfo.CurrentCulture) + " mm";
        }

        /// <summary>
        /// Sort key from the first run of digits: "L12A" gives 12. Text with no digits, or digits
        /// too large for an int, gives int.MaxValue so it sorts last.
        /// </summary>
        private static int NaturalCircuitSortKey(string s)
        {
            Match num = Regex.Match(Safe(s), "\\d+");
            int n;
            if (num.Success && int.TryParse(num.Value, out n)) return n;
            return int.MaxValue;
        }


        /// <summary>
        /// BELRAVEL: janela premium padrão BELRAVEL Electric Tools para mensagens informativas e de conclusão.
        /// </summary>
        internal static void BelravelShowCompactMessage(
            string title,
            string headerTitle,
            string message,
            string okText)
        {
            // Any exception while building or showing the WPF window falls through to a plain
            // TaskDialog with the same title and message.
            try
            {
                // SizeToContent on height lets the window grow with the message, while the width
                // stays fixed.
                Window win = new Window
                {
                    Title = string.IsNullOrWhiteSpace(title) ? "BELRAVEL Electric Tools" : title,
                    Width = 650,
                    MinWidth = 540,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    ResizeMode = System.Windows.ResizeMode.NoResize,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(13, 20, 32)),
                    ShowInTaskbar = false,
                    SizeToContent = System.Windows.SizeToContent.Height
                };

                System.Windows.Controls.Grid root = new System.Windows.Controls.Grid
                {
                    Margin = new Thickness(14)
                };

                // Three auto rows: the header gradient in row 0 (the default row), the message
                // body in row 1 and the OK button in row 2.
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var header = new System.Windows.Media.LinearGradientBrush();
                header.StartPoint = new System.Windows.Point(0, 0);
                header.EndPoint = new System.Windows.Point(1, 0);
                header.GradientStops.Add(new System.Windows.Media.GradientStop(
                    System.Windows.Media.Color.FromRgb(10, 143, 232), 0));
                header.GradientStops.Add(new System.Windows.Media.GradientStop(
                    System.Windows.Media.Color.FromRgb(8, 209, 154), 1));

                var headerBorder = new System.Windows.Controls.Border
                {
                    Background = header,
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(16, 14, 16, 14),
                    Margin = new Thickness(0, 0, 0, 12)
                };

                headerBorder.Child = new TextBlock
                {
                    Text = headerTitle,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 18,
                    FontWeight = FontWeights.Bold,
                    TextWrapping = System.Windows.TextWrapping.Wrap
                };

                root.Children.Add(headerBorder);

                var body = new System.Windows.Controls.Border
                {
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(31, 41, 55)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(14, 165, 233)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(12),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 12)
                };

                body.Child = new TextBlock
                {
                    Text = message ?? string.Empty,
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 13,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    LineHeight = 19
                };

                System.Windows.Controls.Grid.SetRow(body, 1);
                root.Children.Add(body);

                Button ok = new Button
                {
                    Content = string.IsNullOrWhiteSpace(okText) ? "OK" : okText,
                    MinWidth = 120,
                    Height = 34,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Foreground = System.Windows.Media.Brushes.White,
                    Background = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(37, 99, 235)),
                    BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(56, 189, 248))
                };

                // Setting DialogResult on a window opened with ShowDialog already closes it, and
                // the Close call follows after that.
                ok.Click += delegate
                {
                    win.DialogResult = true;
                    win.Close();
                };

                System.Windows.Controls.Grid.SetRow(ok, 2);
                root.Children.Add(ok);

                win.Content = root;
                // Blocks the caller until the dialog is closed, whether by OK or by the title bar.
                win.ShowDialog();
            }
            catch
            {
                TaskDialog.Show(title ?? "BELRAVEL Electric Tools", message ?? string.Empty);
            }
        }

        // ======================================
        // BELRAVEL: JANELA PROFISSIONAL — LICENÇA EM TESTE
        // ======================================
        private sealed partial class BelravelJanelaFerramentaEmTeste : Window
        {
            /// <summary>
            /// Readonly fields, so they can be assigned only during construction.
            /// </summary>
            private readonly PasswordBox _campoSenha;
            private readonly TextBlock _avisoErro;

            /// <summary>
            /// Returns a new opaque brush built from the RGB bytes on every call.
            /// </summary>
            private static System.Windows.Media.SolidColorBrush Cor(byte r, byte g, byte b)
            {
                return new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(r, g, b));
            }
        }
    }
}
