/*
 * Drives the grid inside the Circuitar Ambiente window and links it to the Revit model. Selecting
 * a row selects and zooms to its element in the active view, and the ambient, category and special
 * id filters decide which rows the collection view shows. Several steps fill or check the editable
 * fields: generic Uso values are swapped for specific options, fields are cleared, and free
 * circuits are suggested. AplicarEFechar commits pending edits, validates circuits against phases
 * and panel reserves, then hands the rows to the apply callback. Multi-key switch association
 * hides the window while its handler runs, and ConcluirAssociacaoMultitecla shows it again;
 * _associacaoMultiteclaEmAndamento blocks a second start in the meantime.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Binding = System.Windows.Data.Binding;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {

 private partial class CircuitarAmbienteWindow : Window
 {
     /// <summary>
     /// Selects and zooms to the element of the selected row, but only when exactly one row is
     /// selected; any failure is silently ignored so the grid keeps working.
     /// </summary>
     private void SelecionarElementoNaPlantaQuandoLinhaUnica()
     {
         try
         {
             if (_uidoc == null || _grid == null) return;
             // With several rows selected the method does nothing, so a multi-row selection never
             // moves the Revit view.
             if (_grid.SelectedItems == null || _grid.SelectedItems.Count != 1) return;

             CircuitarDispositivoItem item = _grid.SelectedItem as CircuitarDispositivoItem;
             // Ids of zero or below are treated as rows without an element and are skipped before
             // any ElementId is built.
             if (item == null || item.ElementIdInt <= 0) return;

             ElementId eid = CriarElementIdCompat(item.ElementIdInt);
             if (eid == ElementId.InvalidElementId) return;

             Element element = _doc != null ? _doc.GetElement(eid) : null;
             if (element == null) return;

             // The element is selected in Revit before zooming, so it stays highlighted even if
             // the zoom step fails.
             _uidoc.Selection.SetElementIds(new List<ElementId> { eid });
             ZoomSuaveElementoNaVista(_uidoc, element);

             try
             {
                 // Refresh failures are swallowed separately so a selection and zoom that already
                 // happened are kept.
                 _uidoc.RefreshActiveView();
             }
             catch
             {
             }
         }
         catch
         {
         }
     }

     /// <summary>
     /// Builds a rectangle around the element's bounding box with a fixed margin and zooms the open
     /// UIView that shows the active view to it; if no box or matching view is found it falls back
     /// to ShowElements.
     /// </summary>
     private static void ZoomSuaveElementoNaVista(Autodesk.Revit.UI.UIDocument uidoc, Element elemento)
     {
         try
         {
             if (uidoc == null || elemento == null || uidoc.Document == null) return;

             View activeView = uidoc.Document.ActiveView;
             if (activeView == null) return;

             BoundingBoxXYZ bb = null;

             try
             {
                 // The box is asked for the active view first, so the extent matches what that
                 // view actually displays.
                 bb = elemento.get_BoundingBox(activeView);
             }
             catch
             {
                 bb = null;
             }

             if (bb == null)
             {
                 try
                 {
                     // A null view gives the model bounding box, used when the element has no box
                     // in the active view.
                     bb = elemento.get_BoundingBox(null);
                 }
                 catch
                 {
                     bb = null;
                 }
             }

             if (bb == null)
             {
                 try
                 {
                     // Without any bounding box there is nothing to measure, so Revit's own
                     // ShowElements does the framing instead.
                     uidoc.ShowElements(elemento.Id);
                 }
                 catch
                 {
                 }
                 return;
             }

             // The midpoint of the box on each axis is the centre of the zoom rectangle.
             XYZ center = new XYZ(
                 (bb.Min.X + bb.Max.X) / 2.0,
                 (bb.Min.Y + bb.Max.Y) / 2.0,
                 (bb.Min.Z + bb.Max.Z) / 2.0);

             // Zoom claro, mas sem grudar demais no componente.
             const double margemMinimaFixa = 29.52755905511811; // 9 m em pés
             // Each half-extent is half the box size plus the 9 m margin; for a box 2 ft wide in
             // X, dx = 1 + 29.53 = 30.53 ft, so the rectangle spans about 61 ft. Math.Max keeps
             // the half-extent at least the margin even if Min exceeds Max.
             double dx = Math.Max((bb.Max.X - bb.Min.X) / 2.0 + margemMinimaFixa, margemMinimaFixa);
             double dy = Math.Max((bb.Max.Y - bb.Min.Y) / 2.0 + margemMinimaFixa, margemMinimaFixa);
             double dz = Math.Max((bb.Max.Z - bb.Min.Z) / 2.0 + margemMinimaFixa, margemMinimaFixa);

             XYZ min = new XYZ(center.X - dx, center.Y - dy, center.Z - dz);
             XYZ max = new XYZ(center.X + dx, center.Y + dy, center.Z + dz);

             // ZoomAndCenterRectangle works on a UIView, so the open views are searched for the
             // one whose view id equals the active view's id.
             IList<UIView> openViews = uidoc.GetOpenUIViews();
             if (openViews != null)
             {
                 foreach (UIView uiView in openViews)
                 {
                     try
                     {
                         // Ids are compared through BelravelIdInt rather than as ElementId
                         // objects; an exception on one view only skips that view.
                         if (uiView != null && BelravelIdInt(uiView.ViewId) == BelravelIdInt(activeView.Id))
                         {
                             uiView.ZoomAndCenterRectangle(min, max);
                             return;
                         }
                     }
                     catch
                     {
                     }
                 }
             }

             // Reached when no open UIView matches the active view or every zoom attempt threw.
             try
             {
                 uidoc.ShowElements(elemento.Id);
             }
             catch
             {
             }
         }
         catch
         {
         }
     }

     /// <summary>
     /// Adds a text column bound to the given property path; read-only columns bind OneWay,
     /// editable ones TwoWay with updates on every keystroke.
     /// </summary>
     private void AdicionarColuna(string header, string binding, double width, bool readOnly)
     {
         // A negative width means star sizing, so for example -1 makes the column take the
         // remaining grid width; any other value is a fixed pixel width.
         var col = new DataGridTextColumn
         {
             Header = header,
             Binding = new Binding(binding)
             {
                 Mode = readOnly ? BindingMode.OneWay : BindingMode.TwoWay,
                 UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
             },
             Width = width < 0 ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
             IsReadOnly = readOnly
         };
         // Estilo de edição real para Descrição/DiâmetroConduite/Ambiente e demais campos editáveis.
         col.EditingElementStyle = BelravelDataGridEditingTextBoxStyle();
         _grid.PreviewMouseWheel += BelravelGridPreviewMouseWheel;

         _grid.Columns.Add(col);
     }

     /// <summary>
     /// Replaces the grid's wheel scrolling with one LineDown or LineUp per wheel event, based only
     /// on the sign of Delta, so the table scrolls while the pointer is over it.
     /// </summary>
     private void BelravelGridPreviewMouseWheel(object sender, MouseWheelEventArgs e)
     {
         try
         {
             DataGrid grid = sender as DataGrid;
             if (grid == null) return;

             ScrollViewer sv = EncontrarFilhoVisual<ScrollViewer>(grid);
             if (sv == null) return;

             // WheelDelta = 120 no padrão Windows.
             // Mantemos a rolagem posicional: passa por cima da tabela e ela desce/sobe.
             if (e.Delta < 0)
                 sv.LineDown();
             else
                 sv.LineUp();

             // Marking the event handled stops the default wheel scrolling from also running and
             // scrolling twice.
             e.Handled = true;
         }
         catch
         {
         }
     }



     /// <summary>
     /// Selects and zooms to the element of the current row with ZoomElementoNaVistaComMargem;
     /// unlike the single-row method it uses SelectedItem even when several rows are selected.
     /// </summary>
     private void ZoomLinhaSelecionadaNoRevit()
     {
         try
         {
             if (_uidoc == null || _doc == null) return;

             CircuitarDispositivoItem item = null;
             try
             {
                 if (_grid != null)
                     item = _grid.SelectedItem as CircuitarDispositivoItem;
             }
             catch
             {
                 item = null;
             }

             // Rows without a positive element id or without a matching element in the document
             // end the method quietly.
             if (item == null || item.ElementIdInt <= 0) return;

             ElementId eid = CriarElementIdCompat(item.ElementIdInt);
             Element elemento = _doc.GetElement(eid);
             if (elemento == null) return;

             try
             {
                 // A failed selection is ignored so the zoom still runs.
                 _uidoc.Selection.SetElementIds(new List<ElementId> { eid });
             }
             catch
             {
             }

             // Zoom mais amplo, com folga ao redor do elemento.
      ZoomElementoNaVistaComMargem(_uidoc, _doc, eid, 1200.0);
         }
         catch
         {
         }
     }

     /// <summary>
     /// Rebuilds the collection view filter from the two combo boxes and the special id set, then
     /// refreshes it so the grid shows only matching rows.
     /// </summary>
     private void AtualizarFiltros()
     {
         try
         {
             if (_viewItens == null) return;

             string filtroAmbiente = _comboFiltroAmbiente != null ? _comboFiltroAmbiente.SelectedItem as string : "Todos";
             string filtroCategoria = _comboFiltroCategoria != null ? _comboFiltroCategoria.SelectedItem as string : "Todos";

             _viewItens.Filter = obj =>
             {
                 CircuitarDispositivoItem item = obj as CircuitarDispositivoItem;
                 if (item == null) return false;

                 bool okAmbiente = string.IsNullOrWhiteSpace(filtroAmbiente) ||
                                   filtroAmbiente == "Todos" ||
                                   string.Equals(item.Ambiente ?? string.Empty,
                                   filtroAmbiente,
                                   StringComparison.OrdinalIgnoreCase);

                 bool okCategoria = string.IsNullOrWhiteSpace(filtroCategoria) ||
                                    filtroCategoria == "Todos" ||
                                    string.Equals(item.Categoria ?? string.Empty,
                                    filtroCategoria,
                                    StringComparison.OrdinalIgnoreCase);

                 bool okEspecial = true;
                 // _idsFiltroEspecialAtivo is read when each row is tested, not when the filter is
                 // built; a null or empty set places no limit on rows.
                 if (_idsFiltroEspecialAtivo != null && _idsFiltroEspecialAtivo.Count > 0)
                 {
                     okEspecial = _idsFiltroEspecialAtivo.Contains(item.ElementIdInt);
                 }

                 return okAmbiente && okCategoria && okEspecial;
             };

             // Setting Filter alone is not enough here, since Refresh re-evaluates the rows
             // against the new predicate.
             _viewItens.Refresh();
         }
         catch
         {
         }
     }

     /// <summary>
     /// Returns the rows currently passing the filter in view order; with no view, or if
     /// enumeration throws, it returns every item of Itens instead.
     /// </summary>
     private List<CircuitarDispositivoItem> ObterItensVisiveisNoFiltro()
     {
         List<CircuitarDispositivoItem> lista = new List<CircuitarDispositivoItem>();

         try
         {
             if (_viewItens == null)
             {
                 lista.AddRange(Itens);
                 return lista;
             }

             foreach (object obj in _viewItens)
             {
                 CircuitarDispositivoItem item = obj as CircuitarDispositivoItem;
                 if (item != null)
                     lista.Add(item);
             }
         }
         catch
         {
             // Partial results are dropped before the fallback so the list never mixes filtered
             // and unfiltered rows.
             lista.Clear();
             lista.AddRange(Itens);
         }

         return lista;
     }

     /// <summary>
     /// Shows a message in the window's warning text; a null, empty or whitespace message hides the
     /// text block.
     /// </summary>
     private void MostrarAvisoNaJanela(string mensagem)
     {
         try
         {
             if (_txtAvisoJanela != null)
             {
                 _txtAvisoJanela.Text = mensagem ?? string.Empty;
                 _txtAvisoJanela.Visibility = string.IsNullOrWhiteSpace(mensagem)
                     ? Visibility.Collapsed
                     : Visibility.Visible;
             }
         }
         catch
         {
         }
     }

     /// <summary>
     /// Makes each given text box select all its text on keyboard focus and take focus with the
     /// first click; null boxes are skipped.
     /// </summary>
     private void ConfigurarSelecionarTextoAoEntrar(params TextBox[] caixas)
     {
         try
         {
             if (caixas == null) return;

             foreach (TextBox caixa in caixas)
             {
                 try
                 {
                     if (caixa == null) continue;

                     // Seleciona o texto quando a caixa recebe foco por teclado/Tab.
                     caixa.GotKeyboardFocus += (s, e) =>
                     {
                         // Selecting all on focus lets typing replace the old value directly.
                         try
                         {
                             TextBox tb = s as TextBox;
                             if (tb != null) tb.SelectAll();
                         }
                         catch
                         {
                         }
                     };

                     // Recebe o clique inicial sem precisar de dois cliques:
                     // trata o clique antes de posicionar o cursor e dá foco à caixa.
                     caixa.PreviewMouseLeftButtonDown += (s, e) =>
                     {
                         try
                         {
                             TextBox tb = s as TextBox;
                             if (tb == null) return;

                             // When the box is not yet focused the click is marked handled, so the
                             // caret placement it would cause cannot undo SelectAll, and Focus
                             // then raises GotKeyboardFocus which selects the text; later clicks
                             // pass through normally.
                             if (!tb.IsKeyboardFocusWithin)
                             {
                                 e.Handled = true;
                                 tb.Focus();
                             }
                         }
                         catch
                         {
                         }
                     };
                 }
                 catch
                 {
                 }
             }
         }
         catch
         {
         }
     }

     /// <summary>
     /// Replaces empty or generic Uso values with a more specific option from opcoesUso, by device
     /// kind, then refreshes the default view of Itens so the grid shows the new values.
     /// </summary>
     private void AplicarPadraoUsoEspecificoQuandoGenerico(List<string> opcoesUso)
     {
         try
         {
             if (Itens == null || Itens.Count == 0) return;

             foreach (CircuitarDispositivoItem item in Itens)
             {
                 try
                 {
                     if (item == null) continue;

                     string atual = item.Uso ?? string.Empty;
                     string atualNorm = Normalizar(atual);

                     // Command items are handled first and then skipped with continue, so a
                     // command is never treated as an outlet or luminaire below.
                     if (ItemEhComandoDeIluminacao(item) || Normalizar(item.FuncaoCircuito) == "comando")
                     {
                         if (string.IsNullOrWhiteSpace(atual) ||
                             atualNorm == "iluminacao" ||
                             atualNorm == "lighting" ||
                             atualNorm == "comando")
                         {
                             string preferidaComando = EscolherOpcaoUsoPreferida(opcoesUso, "comando", string.Empty);
                             // Commands fall back to the literal "Comando" when no option contains
                             // "comando"; outlets and lighting keep their value when no option
                             // matches.
                             item.Uso = string.IsNullOrWhiteSpace(preferidaComando) ? "Comando" : preferidaComando;
                         }
                         continue;
                     }

                     // Only empty values or the generic words listed are replaced, so a Uso the
                     // user already set to something specific is kept.
                     if (ItemEhTomada(item))
                     {
                         if (string.IsNullOrWhiteSpace(atual) || atualNorm == "tug" || atualNorm == "tomada" || atualNorm == "outlet")
                         {
                             string preferida = EscolherOpcaoUsoPreferida(opcoesUso, "tug", "residencial");
                             if (!string.IsNullOrWhiteSpace(preferida))
                                 item.Uso = preferida;
                         }
                     }
                     else if (ItemEhIluminacao(item))
                     {
                         if (string.IsNullOrWhiteSpace(atual) || atualNorm == "iluminacao" || atualNorm == "lighting")
                         {
                             string preferida = EscolherOpcaoUsoPreferida(opcoesUso, "ilumin", "residencial");
                             if (!string.IsNullOrWhiteSpace(preferida))
                                 item.Uso = preferida;
                         }
                     }
                 }
                 catch
                 {
                 }
             }

             try
             {
                 ICollectionView view = CollectionViewSource.GetDefaultView(Itens);
                 if (view != null) view.Refresh();
             }
             catch
             {
             }
         }
         catch
         {
         }
     }

     /// <summary>
     /// Picks one entry of opcoesUso whose Normalizar form contains the main term, preferring ones
     /// that also contain the preferred term; returns an empty string when there are no options, no
     /// main term, no match or an error.
     /// </summary>
     private static string EscolherOpcaoUsoPreferida(List<string> opcoesUso, string termoPrincipal, string termoPreferencial)
     {
         try
         {
             if (opcoesUso == null || opcoesUso.Count == 0 || string.IsNullOrWhiteSpace(termoPrincipal))
                 return string.Empty;

             string principalNorm = Normalizar(termoPrincipal);
             string preferencialNorm = Normalizar(termoPreferencial);

             // Blank options are removed before matching so they can never be chosen.
             List<string> candidatos = opcoesUso
                 .Where(x => !string.IsNullOrWhiteSpace(x))
                 .Where(x => Normalizar(x).Contains(principalNorm))
                 .ToList();

             if (candidatos.Count == 0) return string.Empty;

             if (!string.IsNullOrWhiteSpace(preferencialNorm))
             {
                 // Among matches containing the preferred term, names with "(" come first, then
                 // shorter names; for "X Residencial" and "X Residencial (a)", the longer one with
                 // a parenthesis wins.
                 string comEspecifico = candidatos
                     .Where(x => Normalizar(x).Contains(preferencialNorm))
                     .OrderByDescending(x => x.Contains("("))
                     .ThenBy(x => x.Length)
                     .FirstOrDefault();

                 if (!string.IsNullOrWhiteSpace(comEspecifico))
                     return comEspecifico;
             }

             // Without a preferred match the shortest candidate wins; OrderBy is stable, so equal
             // lengths keep the order of opcoesUso.
             return candidatos.OrderBy(x => x.Length).FirstOrDefault() ?? string.Empty;
         }
         catch
         {
             return string.Empty;
         }
     }

     /// <summary>
     /// Clears the special id filter, the warning and the quick-entry fields, but leaves Ambiente
     /// and the selected QDC object as they are.
     /// </summary>
     private void LimparCamposDados()
     {
         // Reaproveita a própria tela/janela Circuitar Ambiente.
         // Este botão apenas zera os campos digitáveis que alimentam os botões de ação.
         try
         {
             // The special set is cleared before AtualizarFiltros so the rebuilt filter shows
             // every row again.
             _idsFiltroEspecialAtivo = null;
             AtualizarFiltros();
             MostrarAvisoNaJanela(string.Empty);

             // Não limpar Ambiente: ele pode estar sendo usado como filtro de seleção/busca.
             if (_comboUso != null) _comboUso.Text = string.Empty;
             if (_txtCircuito != null) _txtCircuito.Text = string.Empty;
             if (_txtPotencia != null) _txtPotencia.Text = string.Empty;
             if (_txtTensao != null) _txtTensao.Text = string.Empty;
             if (_txtFase != null) _txtFase.Text = string.Empty;
             if (_txtIdComando != null) _txtIdComando.Text = string.Empty;

             // Não zera o QDC selecionado no início do comando; apenas limpa o texto do campo, se ele ainda existir na tela.
             if (_txtQdc != null) _txtQdc.Text = string.Empty;

             if (_txtDescricao != null) _txtDescricao.Text = string.Empty;
         }
         catch
         {
         }
     }

     /// <summary>
     /// Starts the multi-key switch association when groups are still pending; returns false only
     /// when no pending group exists, and true when an association is running, the user cancels, it
     /// starts, or preparing it fails.
     /// </summary>
     private bool IniciarAssociacaoMultiteclaSeNecessario()
     {
         try
         {
             // A running association returns true at once, so a second start cannot prepare the
             // handler again.
             if (_associacaoMultiteclaEmAndamento) return true;

             List<BelravelGrupoAssociacaoMultitecla> grupos = CriarGruposAssociacaoMultiteclaPendentes(
                 Itens != null ? Itens.ToList() : new List<CircuitarDispositivoItem>());

             if (grupos == null || grupos.Count == 0) return false;

             // Counts distinct sanitized command ids across all groups, ignoring case and blanks;
             // A and a in two groups count once.
             int comandos = grupos
                 .Where(g => g != null && g.Comandos != null)
                 .SelectMany(g => g.Comandos)
                 .Where(c => c != null)
                 .Select(c => BelravelSanitizarIdComando(c.IdComando))
                 .Where(v => !string.IsNullOrWhiteSpace(v))
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .Count();

             // A luminaire is pending when its sanitized IdComando is blank or matches no command
             // of its own group; with commands A and B and luminaires A, blank and C, two are
             // pending.
             int pendentes = 0;
             foreach (BelravelGrupoAssociacaoMultitecla g in grupos)
             {
                 if (g != null && g.Luminarias != null && g.Comandos != null)
                 {
                     HashSet<string> ids = new HashSet<string>(
                         g.Comandos.Select(c => c != null ? BelravelSanitizarIdComando(c.IdComando) : string.Empty)
                           .Where(v => !string.IsNullOrWhiteSpace(v)),
                         StringComparer.OrdinalIgnoreCase);

                     pendentes += g.Luminarias.Count(l =>
                     {
                         if (l == null) return false;
                         string id = BelravelSanitizarIdComando(l.IdComando);
                         return string.IsNullOrWhiteSpace(id) || !ids.Contains(id);
                     });
                 }
             }

             bool confirmar = MostrarConfirmacaoTecnologica(
                 "BELRAVEL Electric Tools - Circuitar Ambiente",
                 "Associar teclas e luminárias",
                 "Foi detectado interruptor com duas ou mais teclas.\n\n" +
                 "O BELRAVEL preservou os comandos A/B/C individualmente, mas precisa saber quais luminárias cada tecla aciona.\n\n" +
                 "Grupos multitecla: " + grupos.Count.ToString(CultureInfo.InvariantCulture) + "\n" +
                 "Comandos detectados: " + comandos.ToString(CultureInfo.InvariantCulture) + "\n" +
                 "Luminárias ainda pendentes: " + pendentes.ToString(CultureInfo.InvariantCulture) + "\n\n" +
                 "Ao continuar, o BELRAVEL destacará cada tecla e pedirá que você selecione as luminárias correspondentes no Revit.",
                 "Associar agora",
                 "Cancelar");

             // Cancelling still returns true, so the caller sees the same result as when the
             // association starts.
             if (!confirmar)
                 return true;

             // The flag is set before hiding and running the handler, so any call made while the
             // window is hidden returns early.
             _associacaoMultiteclaEmAndamento = true;
             MostrarAvisoNaJanela("Associação multitecla em andamento. Siga as instruções na área gráfica do Revit.");

             // A janela fica oculta enquanto o handler da associação executa e
             // volta a ser exibida ao término/cancelamento da associação.
             try
             {
                 // Hiding the window frees the Revit drawing area for the selections the handler
                 // asks for.
                 Hide();
             }
             catch
             {
             }

             // Preparar must receive the groups before Execute runs, because Execute takes no
             // groups itself.
             _associacaoMultiteclaHandler.Preparar(grupos);
             _associacaoMultiteclaHandler.Execute(null);

             return true;
         }
         catch (Exception ex)
         {
             // On failure the flag is reset and the window shown again so the user is not left
             // with a hidden window and a blocked association.
             _associacaoMultiteclaEmAndamento = false;
             try
             {
                 Show();
                 Activate();
             }
             catch
             {
             }
             MostrarAvisoNaJanela("Erro ao preparar associação multitecla: " + ex.Message);
             return true;
         }
     }

     /// <summary>
     /// Called when the association ends: resets the flag, shows and activates the window again,
     /// refreshes the rows and shows the given message.
     /// </summary>
     public void ConcluirAssociacaoMultitecla(bool sucesso, string mensagem)
     {
         try
         {
             _associacaoMultiteclaEmAndamento = false;

             // A janela foi ocultada durante a associação multitecla;
             // volta a ser exibida quando o handler encerra e chama esta conclusão.
             try
             {
                 if (!IsVisible)
                     Show();

                 Activate();
             }
             catch
             {
             }

             // Both the collection view and the grid items are refreshed so values the handler
             // wrote into the rows become visible.
             try
             {
                 if (_viewItens != null)
                     _viewItens.Refresh();

                 if (_grid != null)
                     _grid.Items.Refresh();
             }
             catch
             {
             }

             // A null message is replaced by a default text chosen by sucesso; an empty message is
             // shown as is, which hides the warning.
             MostrarAvisoNaJanela(mensagem ?? (sucesso
                 ? "Associação multitecla concluída."
                 : "Associação multitecla não concluída."));
         }
         catch
         {
         }
     }

     /// <summary>
     /// Commits edits, applies pending quick values, validates, confirms open requirements and runs
     /// the apply callback; the window closes only when all steps succeed.
     /// </summary>
     private void AplicarEFechar()
     {
      try
      {
          // Mantém a janela ativa para atualizar a própria tabela durante a aplicação.
          // Não fecha antes de preencher as colunas.

          // Confirma qualquer edição pendente e aplica
          // automaticamente os campos rápidos da janela ao preencher os dados.
          ConfirmarEdicoesPendentesNaGrade();

          // Quick values are applied only when some are pending, and edits are committed again
          // afterwards so the grid and the rows agree before validation.
          if (ExistemValoresRapidosPendentesParaAplicar())
          {
              AplicarValoresRapidos();
              ConfirmarEdicoesPendentesNaGrade();
          }

          string mensagemErro;
          // Validation runs after the quick values so circuits typed in the quick fields are
          // checked too; a failure leaves the window open with the reason shown.
          if (!ValidarCircuitosDaTabelaAntesDeAplicar(out mensagemErro))
          {
              MostrarAvisoNaJanela(mensagemErro);
              return;
          }

          if (!ConfirmarAplicarComPendenciasObrigatorias())
          {
              return;
          }

          // Limpa o aviso da janela apenas depois da confirmação final
          MostrarAvisoNaJanela(string.Empty);

          bool aplicou = true;
          // Without a callback the apply step counts as successful and the window closes.
          if (_aplicarCallback != null)
          {
              // The callback receives a new list of the rows, the two circuit creation methods and
              // a clone of the planned reserves, so replacing entries in these lists does not
              // change the window's own lists.
              aplicou = _aplicarCallback(
                  Itens != null ? Itens.ToList() : new List<CircuitarDispositivoItem>(),
                  CriarCircuitoNativoIluminacao,
                  CriarCircuitoNativoTomadasTeste,
                  ClonarReservasPainel(_reservasPlanejadas));
          }
          if (!aplicou)
          {
              return;
          }

          // These flags are set before Close, and DefinirDialogResultSeguro(true) marks the dialog
          // result as success.
          _aplicacaoConcluida = true;
          _fechamentoLiberado = true;
          DefinirDialogResultSeguro(true);
          Close();
      }
      catch (Exception ex)
      {
          // Any exception keeps the window open and is reported in a Revit TaskDialog.
          TaskDialog.Show("BELRAVEL Electric Tools - Circuitar Ambiente", "Erro ao aplicar dados:\n\n" + ex.Message);
      }
     }

     // Salvaguarda final: o bloqueio de valores inválidos no campo Circuito
     // acontece antes do Revit criar qualquer circuito.
     private bool ValidarCircuitosDaTabelaAntesDeAplicar(out string mensagemErro)
     {
         // Checks each row's circuit against its inferred phase count, then against the panel
         // reserves; it stops at the first failing row, so rows checked before it may already have
         // been changed.
         mensagemErro = string.Empty;

         try
         {
             if (Itens == null) return true;

             foreach (CircuitarDispositivoItem item in Itens)
             {
                 if (item == null) continue;

                 // The phase count comes from Fase and Tensao together and drives both the circuit
                 // check and the value written back to Fase.
                 int fases = InferirNumeroFasesCircuito(item.Fase, item.Tensao);

                 string numeroLimpo;
                 string erroFase;
                 bool validoFaseErrada = ValidarCircuitoSequencialParaFases(
                     item.Circuito,
                     fases,
                     out numeroLimpo,
                     out erroFase);

                 if (!validoFaseErrada)
                 {
                     mensagemErro =
                         "Corrija o circuito antes de aplicar.\n\n" +
                         "Ambiente: " + (item.Ambiente ?? string.Empty) + "\n" +
                         "Família/Tipo: " + (item.FamiliaTipo ?? string.Empty) + "\n\n" +
                         erroFase;
                     return false;
                 }

                 // Only a non-blank circuit is replaced by the cleaned number, while Fase is
                 // overwritten on every row that passes.
                 if (!string.IsNullOrWhiteSpace(item.Circuito))
                     item.Circuito = numeroLimpo;

                 // Mantém/atualiza a coluna Fase com o número de fases realmente aplicado.
                 item.Fase = fases.ToString(CultureInfo.InvariantCulture);
             }

             // The reserve check runs only after every row passed the phase check, and only when
             // there are reserved positions.
             HashSet<int> numerosReserva = NumerosReservasPainel(_reservasPlanejadas);
             if (numerosReserva.Count > 0)
             {
                 foreach (CircuitarDispositivoItem item in Itens.Where(x => x != null))
                 {
                     // FirstOrDefault gives 0 when no number is reserved, hence the > 0 test; with
                     // reserves {5} and a circuit whose extracted numbers are 5 and 7, position 5
                     // is reported.
                     int conflito = ExtrairNumerosCircuito(item.Circuito).FirstOrDefault(n => numerosReserva.Contains(n));
                     if (conflito > 0)
                     {
                         mensagemErro =
                             "O circuito " + (item.Circuito ?? string.Empty) + " utiliza a posição " + conflito.ToString(CultureInfo.InvariantCulture) + ", que está reservada no QDC/Painel.\n\n" +
                             "Remova a reserva na Circuitação Rápida ou escolha outro circuito para a carga.";
                         return false;
                     }
                 }
             }

             return true;
         }
         catch
         {
             // Se algum item não tiver os campos esperados, segue sem bloquear.
             return true;
         }
     }

     /// <summary>
     /// Suggests the next free circuit for the chosen QDC and the phase count inferred from the
     /// quick fields, and writes it into the Circuito field.
     /// </summary>
     private void SugerirCircuitoLivreNaJanela()
     {
         try
         {
             if (_doc == null)
             {
                 TaskDialog.Show("BELRAVEL Electric Tools - Circuitar Ambiente", "Não foi possível acessar o documento para sugerir circuito.");
                 return;
             }

             string qdcTexto = _txtQdc != null ? _txtQdc.Text : string.Empty;
             // A suggestion needs either the QDC chosen at command start or typed QDC text; with
             // neither the user is told and nothing changes.
             if (_qdcSelecionado == null && string.IsNullOrWhiteSpace(qdcTexto))
             {
                 TaskDialog.Show("BELRAVEL Electric Tools - Circuitar Ambiente", "Selecione um QDC/Painel no início do comando ou preencha o campo QDC antes de sugerir circuito.");
                 return;
             }

             double tensao = 0;
             TryParseDoubleBr(_txtTensao != null ? _txtTensao.Text : string.Empty, out tensao);
             // Voltage text is parsed with TryParseDoubleBr so the phase count can be inferred
             // from Fase and voltage together.
             int fases = InferirNumeroFasesCircuito(_txtFase != null ? _txtFase.Text : string.Empty, tensao);

             // The selected panel object and the typed text are both passed on; an empty result
             // means no compatible free position was found.
             string sugerido = SugerirProximoCircuitoLivre(_doc, _qdcSelecionado, qdcTexto, fases);
             if (string.IsNullOrWhiteSpace(sugerido))
             {
                 TaskDialog.Show(
                     "BELRAVEL Electric Tools - Circuitar Ambiente",
                     "Não foi possível encontrar um circuito livre compatível para " + fases.ToString(CultureInfo.InvariantCulture) + " fase(s).\n\nVerifique se o QDC/Painel foi selecionado e se existem posições disponíveis.");
                 return;
             }

             // The suggestion is focused and selected so the user can accept it or type over it at
             // once.
             if (_txtCircuito != null)
             {
                 _txtCircuito.Text = sugerido;
                 _txtCircuito.Focus();
                 _txtCircuito.SelectAll();
             }

             // O BELRAVEL grava Fase como número de fases/polos: 1, 2 ou 3.
             if (_txtFase != null)
             {
                 // Fase is rewritten with the phase count used for the search, so the field
                 // matches the suggested circuit.
                 _txtFase.Text = fases.ToString(CultureInfo.InvariantCulture);
             }
         }
         catch (Exception ex)
         {
             TaskDialog.Show("BELRAVEL Electric Tools - Circuitar Ambiente", "Erro ao sugerir circuito livre:\n\n" + ex.Message);
         }
     }

 }

    }
}
