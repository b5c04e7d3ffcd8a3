/*
 * Shows the results of an electrical check of a Revit model in a WPF window and lets the user act
 * on them. The window reads the check result held in _resultado to do several jobs: draw score
 * gauge arcs with a color and label for the score, fill the group and type filter boxes, and
 * rebuild the filtered alert list with its counter and detail pane. It can also select and zoom to
 * the element behind an alert. The filtered list is kept in _alertasFiltrados, and both the
 * clipboard report and the CSV export read from it, so they hold only what the current filters
 * show. Text summaries of model totals, alert counts and categories are built from the same result
 * object.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;

namespace EvviLin.Commands
{
    public partial class CmdCheckEletrico : IExternalCommand
    {
        private partial class CheckEletricoWindow : Window
        {
            /// <summary>
            /// Draws an arc as 24 short straight lines between 25 points. Angles are in degrees and
            /// are turned to radians. y is subtracted from cy because WPF's y axis points down, so
            /// angles run counterclockwise on screen. Example: startDeg 180 and endDeg 0 give t =
            /// 0.5 at i = 12, which is 90°, the point (cx, cy - r) at the top of the arc.
            /// </summary>
            private static void AdicionarSegmentoGauge(
                Canvas canvas,
                double cx,
                double cy,
                double r,
                double startDeg,
                double endDeg,
                WpfColor color)
            {
                int segments = 24;
                double lastX = 0;
                double lastY = 0;

                // The loop uses <= so both end angles are reached. Point 0 only seeds lastX/lastY,
                // and each later point closes one segment.
                for (int i = 0; i <= segments; i++)
                {
                    double t = i / (double)segments;
                    double ang = (startDeg + (endDeg - startDeg) * t) * Math.PI / 180.0;
                    double x = cx + Math.Cos(ang) * r;
                    double y = cy - Math.Sin(ang) * r;

                    if (i > 0)
                    {
                        // The wide stroke with round caps makes neighbouring segments overlap, so
                        // they read as one smooth band instead of a broken line.
                        var line = new System.Windows.Shapes.Line
                        {
                            X1 = lastX,
                            Y1 = lastY,
                            X2 = x,
                            Y2 = y,
                            StrokeThickness = 16,
                            Stroke = new SolidColorBrush(color),
                            StrokeStartLineCap = PenLineCap.Round,
                            StrokeEndLineCap = PenLineCap.Round
                        };

                        canvas.Children.Add(line);
                    }

                    lastX = x;
                    lastY = y;
                }
            }

            /// <summary>
            /// Picks the score color with the same thresholds that ObterTextoScore uses, so the two
            /// must be changed together. 80 and above takes the first color, 50 to 79 takes the
            /// second, and anything lower, including negatives, takes the third.
            /// </summary>
            private static WpfColor ObterCorScore(int score)
            {
                if (score >= 80)
                    return WpfColor.FromRgb(34, 197, 94);

                if (score >= 50)
                    return WpfColor.FromRgb(245, 158, 11);

                return WpfColor.FromRgb(220, 53, 69);
            }

            /// <summary>
            /// Gives the label that matches ObterCorScore's bands. For example, 80 gives the first
            /// text, 79 the second, and 49 the third.
            /// </summary>
            private static string ObterTextoScore(int score)
            {
                if (score >= 80)
                    return "Boa saúde";

                if (score >= 50)
                    return "Revisar pontos";

                return "Atenção alta";
            }

            private void CarregarGrupos()
            {
                try
                {
                    _filtroGrupo.Items.Clear();
                    _filtroGrupo.Items.Add("Todos");

                    // Distinct is case-sensitive, so groups that differ only by case show up as
                    // separate entries, even though the filter later compares them ignoring case.
                    foreach (string grupo in _resultado.Alertas
                        .Select(a => a.Grupo)
                        .Where(g => !string.IsNullOrWhiteSpace(g))
                        .Distinct()
                        .OrderBy(g => g))
                    {
                        _filtroGrupo.Items.Add(grupo);
                    }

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
            /// Rebuilds the visible alert list from all alerts by chaining up to four filters:
            /// severity, group, type and free-text search. Each filter is skipped when its control
            /// is blank or holds the sentinel. The Where calls stay lazy until ToList, so the whole
            /// chain runs once over the alerts.
            /// </summary>
            private void AtualizarLista()
            {
                try
                {
                    IEnumerable<CheckEletricoAlerta> filtrado = _resultado.Alertas;

                    string sev = _filtroSeveridade.SelectedItem as string;
                    if (!string.IsNullOrWhiteSpace(sev) && sev != "Todas")
                    {
                        filtrado = filtrado.Where(a =>
                            string.Equals(a.Severidade, sev, StringComparison.OrdinalIgnoreCase));
                    }

                    string grupo = _filtroGrupo.SelectedItem as string;
                    if (!string.IsNullOrWhiteSpace(grupo) && grupo != "Todos")
                    {
                        filtrado = filtrado.Where(a =>
                            string.Equals(a.Grupo, grupo, StringComparison.OrdinalIgnoreCase));
                    }

                    string tipo = _filtroTipo.SelectedItem as string;
                    if (!string.IsNullOrWhiteSpace(tipo) && tipo != "Todos")
                    {
                        filtrado = filtrado.Where(a =>
                            string.Equals(a.Tipo, tipo, StringComparison.OrdinalIgnoreCase));
                    }

                    string busca = _buscaText.Text;
                    if (!string.IsNullOrWhiteSpace(busca))
                    {
                        // The search is a lower-case substring match across six fields. Null
                        // fields are treated as empty, so "qdc" matches any alert whose group,
                        // severity, type, element, description or ID text contains it.
                        busca = busca.ToLowerInvariant();

                        filtrado = filtrado.Where(a =>
                            (a.Grupo ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                            (a.Severidade ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                            (a.Tipo ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                            (a.Elemento ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                            (a.Descricao ?? string.Empty).ToLowerInvariant().Contains(busca) ||
                            a.IdTexto.ToLowerInvariant().Contains(busca));
                    }

                    _alertasFiltrados = filtrado.ToList();

                    // Clearing ItemsSource before assigning the new list makes the control drop
                    // the old binding and rebuild its rows.
                    _lista.ItemsSource = null;
                    _lista.ItemsSource = _alertasFiltrados;

                    if (_alertasFiltrados.Count > 0)
                    {
                        _lista.SelectedIndex = 0;
                    }
                    else
                    {
                        // With no rows there is no selection, so the detail pane is reset here to
                        // its empty-state texts.
                        AtualizarDetalheSelecionado();
                    }

                    // Counts non-blocking "Atenção" alerts among the visible rows. The next count
                    // does the same over all alerts, and the counter line shows both as "x de y".
                    int atencoesNaoBloqueantes = _alertasFiltrados.Count(a =>
                        string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase) &&
                        AlertaNaoBloqueiaScore(a));

                    int atencoesNaoBloqueantesAtuais = _resultado.Alertas.Count(a =>
                        string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase) &&
                        AlertaNaoBloqueiaScore(a));

                    int causasBloqueantes = ContarCausasRaizAtencoesBloqueantes(_resultado.Alertas);

                    _contadorText.Text =
                        "• Alertas exibidos: " +
                        _alertasFiltrados.Count + " de " + _resultado.Alertas.Count + "\n" +

                        "• Itens críticos: " +
                        _resultado.TotalCriticos + "\n" +

                        "• Alertas não bloqueantes: " +
                        atencoesNaoBloqueantes + " de " + atencoesNaoBloqueantesAtuais + "\n" +

                        "• Causas bloqueantes no score: " +
                        causasBloqueantes;
                }
                catch (Exception ex)
                {
                    // If filtering throws, this shows every non-null alert unfiltered and puts the
                    // exception message in the counter. Any second failure is swallowed so the
                    // window stays open.
                    try
                    {
                        _alertasFiltrados =
                            (_resultado.Alertas ?? new List<CheckEletricoAlerta>())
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

                        _contadorText.Text =
                            "• Alertas exibidos: " +
                            _alertasFiltrados.Count + " de " + _alertasFiltrados.Count + "\n" +

                            "• Itens críticos: " +
                            _resultado.TotalCriticos + "\n" +

                            "• Falha de filtro: " +
                            ex.Message;
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Fills the three detail text blocks from the selected alert. Every control is
            /// null-checked, so this can run before those controls exist. Blank fields get fixed
            /// fallback texts, and description and suggestion are trimmed.
            /// </summary>
            private void AtualizarDetalheSelecionado()
            {
                try
                {
                    var alerta = _lista != null
                        ? _lista.SelectedItem as CheckEletricoAlerta
                        : null;

                    if (alerta == null)
                    {
                        if (_detalheMetaText != null)
                            _detalheMetaText.Text = "Nenhum alerta selecionado. Use os filtros acima ou selecione uma linha da lista.";

                        if (_detalheDescricaoText != null)
                            _detalheDescricaoText.Text = "—";

                        if (_detalheSugestaoText != null)
                            _detalheSugestaoText.Text = "—";

                        return;
                    }

                    if (_detalheMetaText != null)
                    {
                        string id = string.IsNullOrWhiteSpace(alerta.IdTexto)
                            ? "—"
                            : alerta.IdTexto;

                        _detalheMetaText.Text =
                            (alerta.Grupo ?? "Sem grupo") +
                            "  •  " +
                            (alerta.Severidade ?? "Sem severidade") +
                            "  •  " +
                            (alerta.Tipo ?? "Sem tipo") +
                            "  •  ID " +
                            id;
                    }

                    if (_detalheDescricaoText != null)
                    {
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
                    // Only the meta line reports the failure. Description and suggestion keep
                    // whatever they last showed.
                    if (_detalheMetaText != null)
                        _detalheMetaText.Text = "Não foi possível exibir os detalhes do alerta selecionado.";
                }
            }

            /// <summary>
            /// Selects in Revit the element behind the current alert and zooms to it. Alerts with
            /// an ElementIdValue of zero or below, and a missing document, are ignored silently. An
            /// ID that no longer resolves in the model gets a dialog.
            /// </summary>
            private void SelecionarAlertaAtual()
            {
                try
                {
                    var alerta = _lista.SelectedItem as CheckEletricoAlerta;

                    if (alerta == null ||
                        alerta.ElementIdValue <= 0 ||
                        _uidoc == null ||
                        _uidoc.Document == null)
                    {
                        return;
                    }

                    var id = BelravelElementId(alerta.ElementIdValue);

                    var elemento = _uidoc.Document.GetElement(id);

                    if (elemento == null)
                    {
                        TaskDialog.Show(
                            "BELRAVEL Check Elétrico",
                            "O elemento não foi encontrado no modelo atual.");
                        return;
                    }

                    // This replaces the whole current Revit selection with this one element before
                    // the zoom.
                    _uidoc.Selection.SetElementIds(new List<ElementId> { id });

                    ZoomElementoComMargem(id);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show(
                        "BELRAVEL Check Elétrico",
                        "Não foi possível selecionar/zoom no elemento:\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// Zooms the view to a cube around the element. It tries the element's bounding box in
            /// the active view first, then its model bounding box, and falls back to ShowElements
            /// when neither is available.
            /// </summary>
            private void ZoomElementoComMargem(ElementId id)
            {
                try
                {
                    if (_uidoc == null ||
                        _uidoc.Document == null ||
                        id == null)
                    {
                        return;
                    }

                    var elemento = _uidoc.Document.GetElement(id);

                    if (elemento == null)
                    {
                        _uidoc.ShowElements(id);
                        return;
                    }

                    var view = _uidoc.ActiveView;

                    BoundingBoxXYZ bb = null;

                    try
                    {
                        bb = elemento.get_BoundingBox(view);
                    }
                    catch
                    {
                        bb = null;
                    }

                    if (bb == null)
                    {
                        try
                        {
                            bb = elemento.get_BoundingBox(null);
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

                    // Despite its name, this holds the largest of the three extents. It is the
                    // size that sets the zoom.
                    double menorDimensao = Math.Max(dx, Math.Max(dy, dz));

                    // Margem ao redor do elemento selecionado
                    double margem = MmToFeetCheck(2500);

                    // Half the side of the zoom cube is four times the largest extent, with the
                    // margin as a floor. For example, extents of 1, 0.5 and 0.2 give 4 when the
                    // margin is smaller, so the view spans centro ± 4 on every axis. A tiny
                    // element uses the margin instead.
                    double tamanhoVisualizacao = Math.Max(
                        menorDimensao * 4.0,
                        margem);

                    XYZ centro = (min + max) / 2.0;

                    XYZ visMin = new XYZ(
                        centro.X - tamanhoVisualizacao,
                        centro.Y - tamanhoVisualizacao,
                        centro.Z - tamanhoVisualizacao);

                    XYZ visMax = new XYZ(
                        centro.X + tamanhoVisualizacao,
                        centro.Y + tamanhoVisualizacao,
                        centro.Z + tamanhoVisualizacao);

                    // Tenta aplicar zoom direto na view se ela estiver aberta
                    var openViews = _uidoc.GetOpenUIViews();

                    UIView uiViewAtiva = null;

                    // ZoomAndCenterRectangle needs the UIView of the active view, so the open
                    // views are searched for the one whose ViewId matches.
                    foreach (var v in openViews)
                    {
                        if (v != null && v.ViewId == view.Id)
                        {
                            uiViewAtiva = v;
                            break;
                        }
                    }

                    if (uiViewAtiva != null)
                    {
                        uiViewAtiva.ZoomAndCenterRectangle(visMin, visMax);
                    }
                    else
                    {
                        // If the active view has no open UIView, the element is shown instead of
                        // zoomed to an exact rectangle.
                        _uidoc.ShowElements(id);
                    }
                }
                catch
                {
                    // Any failure above falls back to plain ShowElements. If that fails too, the
                    // error is ignored.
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
            /// Builds a plain-text report from the title, the short model summary and a blank line,
            /// followed by one block for each filtered alert, and puts it on the clipboard. Both
            /// success and failure are reported in a dialog.
            /// </summary>
            private void CopiarRelatorio()
            {
                try
                {
                    StringBuilder sb = new StringBuilder();

                    sb.AppendLine(_titulo);
                    sb.AppendLine(MontarResumoCurto(_resultado));
                    sb.AppendLine();

                    foreach (var a in _alertasFiltrados)
                    {
                        sb.AppendLine(
                            "[" +
                            a.Grupo +
                            " / " +
                            a.Severidade +
                            "] " +
                            a.Tipo);

                        sb.AppendLine("Elemento: " + a.Elemento);
                        sb.AppendLine("Id: " + a.IdTexto);
                        sb.AppendLine(a.Descricao);
                        sb.AppendLine("Sugestão: " + a.Sugestao);
                        sb.AppendLine();
                    }

                    System.Windows.Clipboard.SetText(sb.ToString());

                    TaskDialog.Show(
                        _titulo,
                        "Relatório copiado para a área de transferência.");
                }
                catch
                {
                    TaskDialog.Show(
                        _titulo,
                        "Não foi possível copiar o relatório.");
                }
            }

            /// <summary>
            /// Writes the filtered alerts to a semicolon-separated file chosen by the user. If the
            /// dialog is cancelled, nothing is written.
            /// </summary>
            private void ExportarCsv()
            {
                try
                {
                    SaveFileDialog sfd = new SaveFileDialog();
                    sfd.Title = "Exportar relatório " + _titulo;
                    sfd.Filter = "Arquivo CSV (*.csv)|*.csv|Arquivo de texto (*.txt)|*.txt";
                    // O título sem acentos e com "_" nos espaços: BELRAVEL_Check_Eletrico.csv.
                    sfd.FileName = new string(_titulo.Normalize(NormalizationForm.FormD)
                        .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                        .ToArray()).Replace(' ', '_') + ".csv";

                    bool? ok = sfd.ShowDialog();

                    // ShowDialog returns a nullable bool, so only an explicit true continues. Both
                    // false and null mean cancel.
                    if (ok != true)
                        return;

                    StringBuilder sb = new StringBuilder();

                    // The header has eight columns. The Append sequence below must keep this exact
                    // order, with ";" between fields and no separator after the last.
                    sb.AppendLine(
                        "Grupo;Severidade;Pronto Para Entrega;Tipo;Elemento;Id;Descricao;Sugestao");

                    foreach (var a in _alertasFiltrados)
                    {
                        sb.Append(CsvEscape(a.Grupo));
                        sb.Append(";");

                        sb.Append(CsvEscape(a.Severidade));
                        sb.Append(";");

                        // The boolean flag is written as "Sim" or "Não" rather than True/False.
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

                    // Encoding.UTF8 writes a byte-order mark, which helps spreadsheet programs
                    // read the accented text. The content is the same CSV even when the user picks
                    // the .txt filter.
                    File.WriteAllText(
                        sfd.FileName,
                        sb.ToString(),
                        Encoding.UTF8);

                    TaskDialog.Show(
                        _titulo,
                        "Relatório exportado com sucesso.");
                }
                catch (Exception ex)
                {
                    TaskDialog.Show(
                        _titulo,
                        "Não foi possível exportar o relatório:\n\n" +
                        ex.Message);
                }
            }

            /// <summary>
            /// Prepares one CSV field for a ";" separator. Null becomes empty, line breaks become
            /// spaces, and the value is trimmed. A value holding ";" or a quote is wrapped in
            /// quotes with inner quotes doubled. For example, a;b becomes "a;b", and say "hi"
            /// becomes "say ""hi""". Commas are left alone because they are not the separator.
            /// </summary>
            private static string CsvEscape(string value)
            {
                if (value == null)
                    value = string.Empty;

                value = value
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Trim();

                if (value.Contains(";") || value.Contains("\""))
                {
                    value = "\"" +
                        value.Replace("\"", "\"\"") +
                        "\"";
                }

                return value;
            }

            /// <summary>
            /// Returns two fixed lines of model totals joined by "\n".
            /// </summary>
            private static string MontarResumoModelo(CheckEletricoResultado r)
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
            /// Combines the stored severity totals with two counts worked out here. Each of those
            /// two counts is zero when Alertas is null.
            /// </summary>
            private static string MontarResumoAlertas(CheckEletricoResultado r)
            {
                int total = r.Alertas?.Count ?? 0;
                int criticos = r.TotalCriticos;
                int atencoes = r.TotalAtencoes;
                int informativos = r.TotalInformativos;

                // The same non-blocking count is used in AtualizarLista, but here it runs over all
                // alerts, not just the filtered ones.
                int atencoesNaoBloqueantes = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a =>
                        string.Equals(a.Severidade, "Atenção", StringComparison.OrdinalIgnoreCase) &&
                        AlertaNaoBloqueiaScore(a));

                int causasBloqueantes = r.Alertas == null
                    ? 0
                    : ContarCausasRaizAtencoesBloqueantes(r.Alertas);

                return
                    "Total  " + total +
                    "    •    Críticos  " + criticos +
                    "    •    Atenções  " + atencoes +
                    "    •    Informativos  " + informativos + "\n" +

                    "Não bloqueantes  " + atencoesNaoBloqueantes +
                    "    •    Causas bloqueantes no score  " + causasBloqueantes;
            }

            /// <summary>
            /// Counts alerts in seven fixed groups by exact, case-sensitive name, and skips groups
            /// with zero alerts. The rest are split over two lines, with the extra item on the
            /// first. For example, 5 categories give meio = 3, so 3 go on the first line and 2 on
            /// the second. A single category gives an empty second line, so only one line is
            /// returned.
            /// </summary>
            private static string MontarResumoCategorias(CheckEletricoResultado r)
            {
                var categorias = new List<string>();

                int dimensionamento = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a => a.Grupo == "Dimensionamento e Proteções");

                int nbr = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a => a.Grupo == "NBR 5410");

                int circuitos = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a => a.Grupo == "Circuitos");

                int eletrodutos = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a => a.Grupo == "Eletrodutos");

                int qdc = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a => a.Grupo == "QDC / MED");

                int padrao = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a => a.Grupo == "Padrão BELRAVEL");

                int consistencia = r.Alertas == null
                    ? 0
                    : r.Alertas.Count(a => a.Grupo == "Consistência BELRAVEL");

                if (dimensionamento > 0)
                    categorias.Add("Dimensionamento e Proteções  " + dimensionamento);

                if (nbr > 0)
                    categorias.Add("NBR 5410  " + nbr);

                if (circuitos > 0)
                    categorias.Add("Circuitos  " + circuitos);

                if (eletrodutos > 0)
                    categorias.Add("Eletrodutos  " + eletrodutos);

                if (qdc > 0)
                    categorias.Add("QDC / MED  " + qdc);

                if (padrao > 0)
                    categorias.Add("Padrão BELRAVEL  " + padrao);

                if (consistencia > 0)
                    categorias.Add("Consistência BELRAVEL  " + consistencia);

                // This text is returned when no alert falls in any of the seven groups, including
                // when Alertas is null or empty.
                if (categorias.Count == 0)
                    return "Nenhum alerta ativo nas categorias monitoradas pelo Check.";

                int meio = (categorias.Count + 1) / 2;

                string linha1 = string.Join(
                    "    •    ",
                    categorias.Take(meio));

                string linha2 = string.Join(
                    "    •    ",
                    categorias.Skip(meio));

                return string.IsNullOrWhiteSpace(linha2)
                    ? linha1
                    : linha1 + "\n" + linha2;
            }

            /// <summary>
            /// Joins the model, alert and category summaries with Environment.NewLine. Each part
            /// still uses "\n" inside, so the report can mix both line endings.
            /// </summary>
            private static string MontarResumoCurto(CheckEletricoResultado r)
            {
                return
                    MontarResumoModelo(r) +
                    Environment.NewLine +
                    MontarResumoAlertas(r) +
                    Environment.NewLine +
                    MontarResumoCategorias(r);
            }
        }
    }
}
