/*
 * Builds the content of a Revit check-results window. It draws score gauge arcs and maps a score
 * to a color and a label, fills the group and type filter combos from the alerts, and narrows the
 * alert list by severity, group, type and free text. It shows the selected alert's details and can
 * select and zoom to that alert's element in the model. It can also copy or export the current
 * rows. `_resultado` holds the full result, and `_alertasFiltrados` holds the rows from the most
 * recent `AtualizarLista` run, which copy and export read. The combos must be filled before
 * `AtualizarLista` reads their selections, and most methods catch failures instead of letting them
 * escape the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;

namespace EvviLin.Commands;

public partial class CmdCheckCircuitacao : IExternalCommand
{

    private partial class CheckCircuitacaoWindow : Window
    {

        /// <summary>
        /// Draws an arc of radius `r` around (`cx`, `cy`) from `startDeg` to `endDeg`. It samples
        /// 25 points and joins each pair with a straight segment, giving 24 segments. For example,
        /// with `cx`=`cy`=120, `r`=100, start 180 and end 0, i=0 gives (20,120), i=12 gives angle
        /// 90 and point (120,20), and i=24 gives (220,120).
        /// </summary>
        private static void AdicionarSegmentoGauge(Canvas canvas, double cx, double cy, double r, double startDeg, double endDeg, Color color)
        {
            int passos = 24;
            double px = 0;
            double py = 0;

            for (int i = 0; i <= passos; i++)
            {
                // `t` runs from 0 to 1 in equal steps, so the angle moves linearly from `startDeg`
                // to `endDeg`, and the sweep may run either direction.
                double t = i / (double)passos;
                double angulo = startDeg + (endDeg - startDeg) * t;
                double rad = angulo * Math.PI / 180.0;

                double x = cx + Math.Cos(rad) * r;
                // The sine is subtracted because canvas Y grows downward, so increasing angles
                // turn counterclockwise on screen as in ordinary math axes.
                double y = cy - Math.Sin(rad) * r;

                // The first sample only seeds the previous point, because a segment needs two
                // ends.
                if (i > 0)
                {
                    // Round caps on the thick stroke overlap at each joint, hiding the gaps that
                    // would show between straight pieces along a curve. Each segment gets its own
                    // brush.
                    System.Windows.Shapes.Line seg = new System.Windows.Shapes.Line
                    {
                        X1 = px,
                        Y1 = py,
                        X2 = x,
                        Y2 = y,
                        StrokeThickness = 16,
                        Stroke = new SolidColorBrush(color),
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round
                    };

                    canvas.Children.Add(seg);
                }

                px = x;
                py = y;
            }
        }

        /// <summary>
        /// Maps a score to one of three colors using the same bands as `ObterTextoScore`, so color
        /// and label always agree. For example, 80 falls in the first band, 79 and 50 in the middle
        /// band, and 49 or any negative score in the last.
        /// </summary>
        private static Color ObterCorScore(int score)
        {
            if (score >= 80)
            {
                return Color.FromRgb(34, 197, 94);
            }

            if (score >= 50)
            {
                return Color.FromRgb(245, 158, 11);
            }

            return Color.FromRgb(220, 53, 69);
        }

        /// <summary>
        /// Returns the label for the score band, with thresholds checked from highest to lowest.
        /// </summary>
        private static string ObterTextoScore(int score)
        {
            if (score >= 80)
            {
                return "Boa saúde";
            }

            if (score >= 50)
            {
                return "Revisar pontos";
            }

            return "Atenção alta";
        }

        private void CarregarGrupos()
        {
            try
            {
                _filtroGrupo.Items.Clear();
                _filtroGrupo.Items.Add("Todos");

                // `Distinct` compares case-sensitively, so groups differing only by letter case
                // appear as separate entries, while `AtualizarLista` matches them
                // case-insensitively.
                foreach (string grupo in _resultado.Alertas
                    .Select(a => a.Grupo)
                    .Where(g => !string.IsNullOrWhiteSpace(g))
                    .Distinct()
                    .OrderBy(g => g))
                {
                    _filtroGrupo.Items.Add(grupo);
                }

                // Selecting index 0 resets the filter to the sentinel after every reload. If an
                // exception occurs, it is swallowed and the combo keeps whatever was added before
                // the failure.
                _filtroGrupo.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        private void CarregarTipos()
        {
            try
            {
                _filtroTipo.Items.Clear();
                _filtroTipo.Items.Add("Todos");

                foreach (string tipo in _resultado.Alertas
                    .Select(a => a.Tipo)
                    .Where(t => !string.IsNullOrWhiteSpace(t))
                    .Distinct()
                    .OrderBy(t => t))
                {
                    _filtroTipo.Items.Add(tipo);
                }

                _filtroTipo.SelectedIndex = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the visible rows from the full alert list by chaining up to four optional
        /// filters. The query stays lazy until `ToList`, so every filter is applied in one pass
        /// over the alerts.
        /// </summary>
        private void AtualizarLista()
        {
            try
            {
                IEnumerable<CheckCircuitacaoAlerta> q = _resultado.Alertas;

                string sev = _filtroSeveridade.SelectedItem as string;
                if (!string.IsNullOrWhiteSpace(sev) && sev != "Todas")
                {
                    q = q.Where(a => string.Equals(a.Severidade, sev, StringComparison.OrdinalIgnoreCase));
                }

                string grupo = _filtroGrupo.SelectedItem as string;
                if (!string.IsNullOrWhiteSpace(grupo) && grupo != "Todos")
                {
                    q = q.Where(a => string.Equals(a.Grupo, grupo, StringComparison.OrdinalIgnoreCase));
                }

                string tipo = _filtroTipo.SelectedItem as string;
                if (!string.IsNullOrWhiteSpace(tipo) && tipo != "Todos")
                {
                    q = q.Where(a => string.Equals(a.Tipo, tipo, StringComparison.OrdinalIgnoreCase));
                }

                string busca = _buscaText.Text;
                // Search is a case-insensitive substring match across six fields. For example,
                // typing "QDC" matches any alert whose group, severity, type, element, description
                // or id text contains "qdc". Null fields in the first five are treated as empty.
                if (!string.IsNullOrWhiteSpace(busca))
                {
                    busca = busca.ToLowerInvariant();
                    q = q.Where(a =>
                        (a.Grupo ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                        (a.Severidade ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                        (a.Tipo ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                        (a.Elemento ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                        (a.Descricao ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                        a.IdTexto.ToLowerInvariant().Contains(busca));
                }

                _alertasFiltrados = q.ToList();

                // Clearing `ItemsSource` first makes the list drop its old rows before binding the
                // new list.
                _lista.ItemsSource = null;
                _lista.ItemsSource = _alertasFiltrados;

                // Selecting the first row puts a non-empty result on show right away. With no rows
                // there is nothing to select, so the detail pane is refreshed directly to show its
                // empty-state message.
                if (_alertasFiltrados.Count > 0)
                {
                    _lista.SelectedIndex = 0;
                }
                else
                {
                    AtualizarDetalheSelecionado();
                }

                int nbrTotal = _resultado.Alertas.Count(a => a.Grupo == "NBR 5410");
                int nbrFiltrados = _alertasFiltrados.Count(a => a.Grupo == "NBR 5410");
                // The non-blocking attention counts use the same test on the filtered and full
                // lists, so the counter can show "filtered de total". The blocking-cause count
                // always uses the full list.
                int atencoesNaoBloqueantesFiltradas = _alertasFiltrados.Count(a => string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase) && AlertaNaoBloqueiaScore(a));
                int atencoesNaoBloqueantesTotais = _resultado.Alertas.Count(a => string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase) && AlertaNaoBloqueiaScore(a));
                int causasBloqueadasDeScore = ContarCausasRaizAtencoesBloqueantes(_resultado.Alertas);
                // The counter text has four bullet lines. The first shows the shown and total
                // alert counts, and `TotalCriticos` comes from the result, not from the filter.
                _contadorText.Text =
                    "• Alertas exibidos: " + _alertasFiltrados.Count + " de " + _resultado.Alertas.Count +
                    "\n• Itens críticos: " + _resultado.TotalCriticos +
                    "\n• Alertas não bloqueantes: " + atencoesNaoBloqueantesFiltradas + " de " + atencoesNaoBloqueantesTotais +
                    "\n• Causas bloqueantes no score: " + causasBloqueadasDeScore;
            }
            catch (Exception ex)
            {
                // Fallback after any filter failure: shows every non-null alert unfiltered and
                // puts the exception message into the counter text. An error raised here is
                // swallowed.
                try
                {
                    _alertasFiltrados = (_resultado.Alertas ?? new List<CheckCircuitacaoAlerta>())
                        .Where(a => a != null)
                        .ToList();

                    _lista.ItemsSource = null;
                    _lista.ItemsSource = _alertasFiltrados;

                    if (_alertasFiltrados.Count > 0)
                    {
                        _lista.SelectedIndex = 0;
                    }
                    else
                    {
                        AtualizarDetalheSelecionado();
                    }

                    // Here the "shown" and "total" counts are the same number, because no filter
                    // was applied.
                    _contadorText.Text =
                        "• Alertas exibidos: " + _alertasFiltrados.Count + " de " + _alertasFiltrados.Count +
                        "\n• Itens críticos: " + _resultado.TotalCriticos +
                        "\n• Falha de filtro: " + ex.Message;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fills the three detail texts from the selected alert. Each control is null-checked, so
        /// the method can run before the window's controls exist.
        /// </summary>
        private void AtualizarDetalheSelecionado()
        {
            try
            {
                CheckCircuitacaoAlerta alerta = _lista != null ? _lista.SelectedItem as CheckCircuitacaoAlerta : null;

                // With no selection, placeholders are written and the method returns early.
                if (alerta == null)
                {
                    if (_detalheMetaText != null)
                    {
                        _detalheMetaText.Text = "Nenhum alerta selecionado. Use os filtros acima ou selecione uma linha da lista.";
                    }

                    if (_detalheDescricaoText != null)
                    {
                        _detalheDescricaoText.Text = "—";
                    }

                    if (_detalheSugestaoText != null)
                    {
                        _detalheSugestaoText.Text = "—";
                    }

                    return;
                }

                if (_detalheMetaText != null)
                {
                    string idTexto = string.IsNullOrWhiteSpace(alerta.IdTexto) ? "—" : alerta.IdTexto;
                    // Builds one metadata line. For example, group "Circuitos", severity
                    // "Atenção", type "X" and id "123" give "Circuitos  •  Atenção  •  X  •  ID
                    // 123". Only null values get the "Sem ..." defaults, so an empty string shows
                    // as empty.
                    _detalheMetaText.Text =
                        (alerta.Grupo ?? "Sem grupo") +
                        "  •  " +
                        (alerta.Severidade ?? "Sem severidade") +
                        "  •  " +
                        (alerta.Tipo ?? "Sem tipo") +
                        "  •  ID " + idTexto;
                }

                if (_detalheDescricaoText != null)
                {
                    // Blank description and suggestion texts fall back to fixed messages. Other
                    // text is trimmed.
                    _detalheDescricaoText.Text = string.IsNullOrWhiteSpace(alerta.Descricao)
                        ? "Sem descrição adicional."
                        : alerta.Descricao.Trim();
                }

                if (_detalheSugestaoText != null)
                {
                    _detalheSugestaoText.Text = string.IsNullOrWhiteSpace(alerta.Sugestao)
                        ? "Revise tecnicamente o item indicado."
                        : alerta.Sugestao.Trim();
                }
            }
            catch
            {
                // On failure only the metadata line is replaced. The description and suggestion
                // texts keep whatever they held.
                if (_detalheMetaText != null)
                {
                    _detalheMetaText.Text = "Não foi possível exibir os detalhes do alerta selecionado.";
                }
            }
        }

        /// <summary>
        /// Selects and zooms to the model element of the selected alert. Alerts without a positive
        /// `ElementIdValue`, or a missing document, are skipped silently.
        /// </summary>
        private void SelecionarAlertaAtual()
        {
            try
            {
                CheckCircuitacaoAlerta alerta = _lista.SelectedItem as CheckCircuitacaoAlerta;

                if (alerta == null || alerta.ElementIdValue <= 0 || _uidoc == null || _uidoc.Document == null)
                {
                    return;
                }

                ElementId id = BelravelElementId(alerta.ElementIdValue);
                Element element = _uidoc.Document.GetElement(id);

                // An id whose element is gone from the current document is reported in a dialog
                // instead of being selected.
                if (element == null)
                {
                    TaskDialog.Show("BELRAVEL Check de Circuitação", "O elemento não foi encontrado no modelo atual.");
                    return;
                }

                // Replaces the whole current selection with this single element, then zooms to it.
                _uidoc.Selection.SetElementIds(new List<ElementId> { id });

                ZoomElementoComMargem(id);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("BELRAVEL Check de Circuitação", "Não foi possível selecionar/zoom no elemento:\n\n" + ex.Message);
            }
        }


        /// <summary>
        /// Zooms the active view to a cube around the element, padded so the area near the element
        /// stays visible. Whenever the box or the matching view cannot be found, it falls back to
        /// `ShowElements`.
        /// </summary>
        private void ZoomElementoComMargem(ElementId id)
        {
            try
            {
                if (_uidoc == null || _uidoc.Document == null || id == null)
                {
                    return;
                }

                Element element = _uidoc.Document.GetElement(id);
                if (element == null)
                {
                    _uidoc.ShowElements(id);
                    return;
                }

                View activeView = _uidoc.ActiveView;
                BoundingBoxXYZ bb = null;

                // The bounding box is tried in the active view first, then with a null view for
                // the model-wide box. Either call may return null or throw, and both outcomes lead
                // to the next fallback.
                try
                {
                    bb = element.get_BoundingBox(activeView);
                }
                catch
                {
                    bb = null;
                }

                if (bb == null)
                {
                    try
                    {
                        bb = element.get_BoundingBox(null);
                    }
                    catch
                    {
                        bb = null;
                    }
                }

                if (bb == null)
                {
                    _uidoc.ShowElements(id);
                    return;
                }

                XYZ min = bb.Min;
                XYZ max = bb.Max;

                double dx = Math.Abs(max.X - min.X);
                double dy = Math.Abs(max.Y - min.Y);
                double dz = Math.Abs(max.Z - min.Z);

                // The largest extent on any axis sizes the zoom box, so a long thin element still
                // gets room along its short sides.
                double maiorTamanho = Math.Max(dx, Math.Max(dy, dz));

                // Margem visual generosa para permitir percorrer a vizinhança.
                double margemMinimaPes = MmToFeetCheck(2500.0);
                // The margin is four times the largest extent, but never below the converted 2500
                // floor. For example, an element 3.0 units long gets a margin of 12.0 whenever
                // that exceeds the floor.
                double margem = Math.Max(maiorTamanho * 4.0, margemMinimaPes);

                XYZ centro = (min + max) / 2.0;

                // The same margin is used on X, Y and Z, making a cube centered on the box's
                // midpoint.
                XYZ minZoom = new XYZ(
                    centro.X - margem,
                    centro.Y - margem,
                    centro.Z - margem);

                XYZ maxZoom = new XYZ(
                    centro.X + margem,
                    centro.Y + margem,
                    centro.Z + margem);

                System.Collections.Generic.IList<UIView> views = _uidoc.GetOpenUIViews();
                UIView uiView = null;

                // Zooming needs the open `UIView` whose `ViewId` matches the active view, so the
                // open views are scanned for it.
                foreach (UIView v in views)
                {
                    if (v != null && v.ViewId == activeView.Id)
                    {
                        uiView = v;
                        break;
                    }
                }

                if (uiView != null)
                {
                    uiView.ZoomAndCenterRectangle(minZoom, maxZoom);
                }
                else
                {
                    _uidoc.ShowElements(id);
                }
            }
            catch
            {
                // Last resort after any error: tries `ShowElements`, and ignores a failure there
                // too.
                try
                {
                    _uidoc.ShowElements(id);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Copies a plain-text report to the clipboard: a title, the summary from
        /// `MontarResumoCurto`, then a block for each row currently in `_alertasFiltrados`. The
        /// report therefore follows the active filters.
        /// </summary>
        private void CopiarRelatorio()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("BELRAVEL Check de Circuitação");
                sb.AppendLine(MontarResumoCurto(_resultado));
                sb.AppendLine();

                foreach (CheckCircuitacaoAlerta a in _alertasFiltrados)
                {
                    sb.AppendLine("[" + a.Grupo + " / " + a.Severidade + "] " + a.Tipo);
                    sb.AppendLine("Elemento: " + a.Elemento);
                    sb.AppendLine("Id: " + a.IdTexto);
                    sb.AppendLine(a.Descricao);
                    sb.AppendLine("Sugestão: " + a.Sugestao);
                    sb.AppendLine();
                }

                // If the clipboard call fails, a generic failure dialog is shown.
                System.Windows.Clipboard.SetText(sb.ToString());
                TaskDialog.Show("BELRAVEL Check de Circuitação", "Relatório copiado para a área de transferência.");
            }
            catch
            {
                TaskDialog.Show("BELRAVEL Check de Circuitação", "Não foi possível copiar o relatório.");
            }
        }

        /// <summary>
        /// Exports the current filtered rows as semicolon-separated values, after the user picks a
        /// file. The "Pronto Para Entrega" column is written as "Sim" or "Não".
        /// </summary>
        private void ExportarCsv()
        {
            try
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Title = "Exportar relatório BELRAVEL Check de Circuitação";
                dlg.Filter = "Arquivo CSV (*.csv)|*.csv|Arquivo de texto (*.txt)|*.txt";
                dlg.FileName = "BELRAVEL_Check_Eletrico.csv";

                // `ShowDialog` returns a nullable bool, so comparing with true treats both cancel
                // and null as "do not export".
                if (dlg.ShowDialog() != true)
                {
                    return;
                }

                StringBuilder sb = new StringBuilder();
                // The header has eight columns, and the loop below must append its fields in this
                // exact order.
                sb.AppendLine("Grupo;Severidade;Pronto Para Entrega;Tipo;Elemento;Id;Descricao;Sugestao");

                foreach (CheckCircuitacaoAlerta a in _alertasFiltrados)
                {
                    sb.Append(CsvEscape(a.Grupo));
                    sb.Append(";");
                    sb.Append(CsvEscape(a.Severidade));
                    sb.Append(";");
                    sb.Append(CsvEscape(a.ProntoParaEntrega ? "Sim" : "Não"));
                    sb.Append(";");
                    sb.Append(CsvEscape(a.Tipo));
                    sb.Append(";");
                    sb.Append(CsvEscape(a.Elemento));
                    sb.Append(";");
                    sb.Append(CsvEscape(a.IdTexto));
                    sb.Append(";");
                    sb.Append(CsvEscape(a.Descricao));
                    sb.Append(";");
                    sb.Append(CsvEscape(a.Sugestao));
                    sb.AppendLine();
                }

                // `Encoding.UTF8` makes `WriteAllText` write a byte order mark, which helps
                // readers detect the encoding of accented text.
                File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
                TaskDialog.Show("BELRAVEL Check de Circuitação", "Relatório exportado com sucesso.");
            }
            catch (Exception ex)
            {
                TaskDialog.Show("BELRAVEL Check de Circuitação", "Não foi possível exportar o relatório:\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Makes one field safe for the semicolon format. Null becomes empty, and line breaks
        /// become spaces so each alert stays on one line. Fields containing a semicolon or a quote
        /// are wrapped in quotes, with inner quotes doubled. For example, `a;"b"` becomes
        /// `"a;""b"""`.
        /// </summary>
        private static string CsvEscape(string value)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            // Trimming happens after the line-break swap, so a trailing newline leaves no trailing
            // space.
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();

            if (value.Contains(";") || value.Contains("\""))
            {
                value = "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        /// <summary>
        /// Two-line summary of the model element counts held in the result.
        /// </summary>
        private static string MontarResumoModelo(CheckCircuitacaoResultado r)
        {
            return
                "Circuitos  " + r.TotalCircuitos +
                "    •    Painéis  " + r.TotalPaineis +
                "    •    Dispositivos  " + r.TotalDispositivos + "\n" +
                "Tomadas / pontos  " + r.TotalTomadas +
                "    •    Luminárias  " + r.TotalLuminarias +
                "    •    Eletrodutos  " + r.TotalEletrodutos;
        }

        /// <summary>
        /// Two-line alert summary. The totals by severity come from the result's fields, while the
        /// non-blocking and blocking-cause counts are computed from the alerts. A null alert list
        /// yields zeros.
        /// </summary>
        private static string MontarResumoAlertas(CheckCircuitacaoResultado r)
        {
            int total = r.Alertas != null ? r.Alertas.Count : 0;
            int criticos = r.TotalCriticos;
            int atencoes = r.TotalAtencoes;
            int informativos = r.TotalInformativos;
            int naoBloqueantes = r.Alertas != null ? r.Alertas.Count(a => string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase) && AlertaNaoBloqueiaScore(a)) : 0;
            int causasBloqueantes = r.Alertas != null ? ContarCausasRaizAtencoesBloqueantes(r.Alertas) : 0;

            return
                "Total  " + total +
                "    •    Críticos  " + criticos +
                "    •    Atenções  " + atencoes +
                "    •    Informativos  " + informativos + "\n" +
                "Não bloqueantes  " + naoBloqueantes +
                "    •    Causas bloqueantes no score  " + causasBloqueantes;
        }

        /// <summary>
        /// Counts alerts in seven fixed groups using exact, case-sensitive label matches, and lists
        /// only the groups with alerts. Groups with other labels are not counted.
        /// </summary>
        private static string MontarResumoCategorias(CheckCircuitacaoResultado r)
        {
            List<string> itens = new List<string>();

            int dimensionamento = r.Alertas != null ? r.Alertas.Count(a => a.Grupo == "Dimensionamento e Proteções") : 0;
            int nbr = r.Alertas != null ? r.Alertas.Count(a => a.Grupo == "NBR 5410") : 0;
            int circuitos = r.Alertas != null ? r.Alertas.Count(a => a.Grupo == "Circuitos") : 0;
            int eletrodutos = r.Alertas != null ? r.Alertas.Count(a => a.Grupo == "Eletrodutos") : 0;
            int qdcMed = r.Alertas != null ? r.Alertas.Count(a => a.Grupo == "QDC / MED") : 0;
            int padraoBelravel = r.Alertas != null ? r.Alertas.Count(a => a.Grupo == "Padrão BELRAVEL") : 0;
            int consistenciaBelravel = r.Alertas != null ? r.Alertas.Count(a => a.Grupo == "Consistência BELRAVEL") : 0;

            if (dimensionamento > 0) itens.Add("Dimensionamento e Proteções  " + dimensionamento);
            if (nbr > 0) itens.Add("NBR 5410  " + nbr);
            if (circuitos > 0) itens.Add("Circuitos  " + circuitos);
            if (eletrodutos > 0) itens.Add("Eletrodutos  " + eletrodutos);
            if (qdcMed > 0) itens.Add("QDC / MED  " + qdcMed);
            if (padraoBelravel > 0) itens.Add("Padrão BELRAVEL  " + padraoBelravel);
            if (consistenciaBelravel > 0) itens.Add("Consistência BELRAVEL  " + consistenciaBelravel);

            if (itens.Count == 0)
            {
                return "Nenhum alerta ativo nas categorias monitoradas pelo Check.";
            }

            // Splits the entries across two lines, with the first line taking the extra one. For
            // example, 5 entries give `metade` 3, so the lines hold 3 and 2. A single entry leaves
            // the second line empty and returns one line.
            int metade = (itens.Count + 1) / 2;
            string primeiraLinha = string.Join("    •    ", itens.Take(metade));
            string segundaLinha = string.Join("    •    ", itens.Skip(metade));

            if (!string.IsNullOrWhiteSpace(segundaLinha))
            {
                return primeiraLinha + "\n" + segundaLinha;
            }

            return primeiraLinha;
        }

        /// <summary>
        /// Joins the three summaries with line breaks. `CopiarRelatorio` uses it for its report
        /// header.
        /// </summary>
        private static string MontarResumoCurto(CheckCircuitacaoResultado r)
        {
            return MontarResumoModelo(r) + Environment.NewLine + MontarResumoAlertas(r) + Environment.NewLine + MontarResumoCategorias(r);
        }
    }
}
