/*
 * Supports the device circuit window in two ways: it turns the current table rows into per-level,
 * per-room "node" groups and lets the user pick some, and it moves suggested quick circuits off
 * planned panel reserves. For the node mode, AbrirModoNosCircuitar builds groups with
 * CriarGruposModoNos and shows them in CircuitarModoNosWindow. The picked groups are merged into
 * one special filter that SelecionarGrupoModoNosNaTabela applies to the grid through
 * _idsFiltroEspecialAtivo, the filter combos and the grid selection. The reserve code reads
 * _reservasPlanejadas and the panel's occupied numbers and rewrites CircuitarGrupoRapido.Circuito
 * in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI; using Autodesk.Revit.UI.Events;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// WPF throws InvalidOperationException when DialogResult is set on a window that was
            /// not opened with ShowDialog, so the exception is swallowed and the call works whether
            /// the window is modal or not.
            /// </summary>
            private void DefinirDialogResultSeguro(bool valor)
            {
                try
                {
                    DialogResult = valor;
                }
                catch
                {
                }
            }
            /// <summary>
            /// If there are no groups, a message is shown and nothing else happens. Any exception,
            /// including one from the picker window, ends in an error message that carries the
            /// exception text rather than propagating.
            /// </summary>
            private void AbrirModoNosCircuitar()
            {
                try
                {
                    List<CircuitarNoGrupo> grupos = CriarGruposModoNos();
                    if (grupos == null || grupos.Count == 0)
                    {
                        MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Ambiente", "Circuitar Especial", "Nenhum grupo de dispositivos foi encontrado para montar o Circuitar Especial.");
                        return;
                    }

                    CircuitarModoNosWindow nosWindow = new CircuitarModoNosWindow(grupos);
                    BelravelApplyLayoutRecursive(nosWindow);
                    // The table is only changed when the picker returns true with at least one
                    // group selected; cancelling or closing it leaves the current filter and
                    // selection untouched.
                    bool? resultNos = nosWindow.ShowDialog();
                    if (resultNos == true && nosWindow.GruposSelecionados != null && nosWindow.GruposSelecionados.Count > 0)
                    {
                        SelecionarGruposModoNosNaTabela(nosWindow.GruposSelecionados);
                    }
                }
                catch (Exception ex)
                {
                    MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Ambiente", "Circuitar Especial", "Não foi possível abrir o Circuitar Especial.\n\n" + ex.Message);
                }
            }

            /// <summary>
            /// Returns an empty list, never null, when there are no items. Because of the outer
            /// catch, a failure part-way returns the groups built so far.
            /// </summary>
            private List<CircuitarNoGrupo> CriarGruposModoNos()
            {
                List<CircuitarNoGrupo> grupos = new List<CircuitarNoGrupo>();
                try
                {
                    if (Itens == null || Itens.Count == 0)
                    {
                        return grupos;
                    }

                    // O Modo Nós trabalha somente em cima dos itens da tabela atual.
                    // Cada grupo é um "nó" para selecionar na tabela.
                    foreach (var g in Itens
                        .Where(i => i != null)
                        .GroupBy(i => new
                        {
                            i.NivelIdInt,
                            Ambiente = string.IsNullOrWhiteSpace(i.Ambiente) ? "Sem Ambiente" : i.Ambiente.Trim()
                        })
                        .OrderBy(g => g.Key.NivelIdInt)
                        .ThenBy(g => g.Key.Ambiente, StringComparer.OrdinalIgnoreCase)
                        .ToList())
                    {
                        // The key is level plus trimmed room name, with blank names mapped to "Sem
                        // Ambiente". For example, " Sala " and "Sala" on one level share a group,
                        // while "Sala" on two different levels yields two separate sets of groups
                        // with the same room text.
                        string ambiente = g.Key.Ambiente;
                        List<CircuitarDispositivoItem> todos = g.Where(i => i != null).ToList();

                        AdicionarGrupoNoSeExistir(grupos, ambiente, "Todos Do Ambiente", "Ambiente", todos);
                        AdicionarGrupoNoSeExistir(grupos, ambiente, "Iluminação", "Luminárias", todos.Where(i => ItemEhIluminacao(i)).ToList());
                        AdicionarGrupoNoSeExistir(grupos, ambiente, "Comandos / Interruptores", "Interruptores", todos.Where(i => ItemEhComandoDeIluminacao(i)).ToList());
                        AdicionarGrupoNoSeExistir(grupos, ambiente, "Tomadas", "Tomadas", todos.Where(i => ItemEhTomada(i)).ToList());
                        AdicionarGrupoNoSeExistir(grupos, ambiente, "Pontos De Força", "Força", todos.Where(i => ItemEhPontoForcaModoNos(i)).ToList());
                    }
                }
                catch
                {
                }
                return grupos;
            }

            /// <summary>
            /// Adds a group only when the item list is non-empty; it does not look for an existing
            /// group with the same room and title. Null strings become empty, and the given list
            /// itself is stored as the group's items.
            /// </summary>
            private static void AdicionarGrupoNoSeExistir(List<CircuitarNoGrupo> grupos, string ambiente, string titulo, string tipo, List<CircuitarDispositivoItem> itens)
            {
                try
                {
                    if (grupos == null || itens == null || itens.Count == 0)
                    {
                        return;
                    }

                    grupos.Add(new CircuitarNoGrupo
                    {
                        Ambiente = ambiente ?? string.Empty,
                        Titulo = titulo ?? string.Empty,
                        Tipo = tipo ?? string.Empty,
                        Itens = itens
                    });
                }
                catch
                {
                }
            }

            /// <summary>
            /// Force points are a residual class. An item already counted as lighting, outlet or
            /// lighting command is never force, even if its text mentions a load or motor.
            /// </summary>
            private static bool ItemEhPontoForcaModoNos(CircuitarDispositivoItem item)
            {
                try
                {
                    if (item == null)
                    {
                        return false;
                    }

                    // Força aqui indica o que não é iluminação nem tomada nem comando.
                    if (ItemEhTomada(item) || ItemEhIluminacao(item) || ItemEhComandoDeIluminacao(item))
                    {
                        return false;
                    }

                    // Category, family/type, use and description are joined with spaces, so a
                    // keyword found in any of the four fields is enough. Both accented and
                    // unaccented spellings are tested.
                    string pacote = Normalizar((item.Categoria ?? string.Empty) + " " + (item.FamiliaTipo ?? string.Empty) + " " + (item.Uso ?? string.Empty) + " " + (item.Descricao ?? string.Empty));
                    return pacote.Contains("forca") || pacote.Contains("força") || pacote.Contains("ponto de forca") || pacote.Contains("ponto de força") ||
                           pacote.Contains("carga") || pacote.Contains("equipamento") || pacote.Contains("motor") || pacote.Contains("dispositivos eletricos") || pacote.Contains("dispositivos elétricos") ||
                           pacote.Contains("electrical fixture");
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Merges every picked group into one synthetic group so the table shows their union
            /// with a single filter pass.
            /// </summary>
            private void SelecionarGruposModoNosNaTabela(List<CircuitarNoGrupo> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0)
                    {
                        return;
                    }

                    List<CircuitarDispositivoItem> todos = new List<CircuitarDispositivoItem>();
                    foreach (CircuitarNoGrupo g in grupos)
                    {
                        try
                        {
                            if (g != null && g.Itens != null)
                            {
                                todos.AddRange(g.Itens.Where(i => i != null));
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Room and title texts are deduplicated and joined with " + ". For example,
                    // picking "Sala/Iluminação" and "Sala/Tomadas" gives Ambiente "Sala" and
                    // Titulo "Iluminação + Tomadas". Items are deduplicated by the item type's
                    // equality.
                    CircuitarNoGrupo grupoFiltro = new CircuitarNoGrupo
                    {
                        Ambiente = string.Join(" + ", grupos.Select(g => g != null ? g.Ambiente : string.Empty).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray()),
                        Titulo = string.Join(" + ", grupos.Select(g => g != null ? g.Titulo : string.Empty).Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray()),
                        Tipo = "Filtro Especial",
                        Itens = todos.Distinct().ToList()
                    };

                    SelecionarGrupoModoNosNaTabela(grupoFiltro);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Does nothing without items or a grid. Otherwise it makes the group's element ids the
            /// active special filter, clears the room and category filters, and selects the
            /// matching rows.
            /// </summary>
            private void SelecionarGrupoModoNosNaTabela(CircuitarNoGrupo grupo)
            {
                try
                {
                    if (grupo == null || grupo.Itens == null || grupo.Itens.Count == 0 || _grid == null)
                    {
                        return;
                    }

                    // Null items contribute -1 to the set; rows are later matched by ElementIdInt,
                    // not by object identity.
                    HashSet<int> ids = new HashSet<int>(grupo.Itens.Select(i => i != null ? i.ElementIdInt : -1));

                    // The field is assigned before the combos are reset and AtualizarFiltros runs,
                    // so the new id set is already in place for both.
                    _idsFiltroEspecialAtivo = ids;

                    if (_comboFiltroAmbiente != null)
                    {
                        // Index 0 puts each combo back on its first entry, so the ordinary room
                        // and category filters do not hide rows from the special filter.
                        _comboFiltroAmbiente.SelectedIndex = 0;
                    }

                    if (_comboFiltroCategoria != null)
                    {
                        _comboFiltroCategoria.SelectedIndex = 0;
                    }

                    AtualizarFiltros();
                    // The selection is rebuilt from scratch by scanning every row in Itens, so
                    // items left over from an earlier selection are dropped.
                    _grid.SelectedItems.Clear();

                    foreach (CircuitarDispositivoItem item in Itens)
                    {
                        try
                        {
                            if (item != null && ids.Contains(item.ElementIdInt))
                            {
                                _grid.SelectedItems.Add(item);
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Brings the first selected row into view and gives the grid focus, but only
                    // when at least one id matched a row.
                    if (_grid.SelectedItems.Count > 0)
                    {
                        _grid.ScrollIntoView(_grid.SelectedItems[0]);
                        _grid.Focus();
                    }

                    // Switches the window to apply the entered values to the selected rows, which
                    // are the rows just chosen by the filter.
                    _chkAplicarSelecionados.IsChecked = true;

                    _txtAvisoJanela.Text = "Filtro Especial: " + grupo.Ambiente + " > " + grupo.Titulo + " visível na tabela. Preencha os campos acima e clique em Aplicar valores.";
                    _txtAvisoJanela.Visibility = Visibility.Visible;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Returns immediately and ignores etapa, so callers get no CSV output.
            /// </summary>
            private void GerarDiagnosticoCsvJanelaRecircuitacao(string etapa)
            {
                // Diagnóstico DES 2.7 removido por desativação.
                return;
            }

            /// <summary>
            /// Keeps a value inside one field of a semicolon-separated line: line breaks become
            /// spaces and semicolons become commas. For example, "a;b\nc" becomes "a,b c", and null
            /// becomes an empty string.
            /// </summary>
            private static string BelravelCsvJanelaRecirc(string valor)
            {
                try
                {
                    valor = valor ?? string.Empty;
                    return valor.Replace("\r", " ").Replace("\n", " ").Replace(";", ",");
                }
                catch
                {
                    return string.Empty;
                }
            }

            /// <summary>
            /// Writes one log row per item, or one row with a null item for a group with no items.
            /// Null groups are skipped but still advance indiceGrupo, so logged indices match the
            /// 1-based positions in the list. The buffer is flushed once at the end, and any
            /// failure is logged as ERRO_LOG_GRUPOS.
            /// </summary>
            private void BelravelDiagCircuitarLogGrupos(List<CircuitarGrupoRapido> grupos, string etapa, string fonte)
            {
                try
                {
                    if (grupos == null)
                    {
                        BelravelDiagCircuitarLogEvento(etapa, "GRUPOS_NULL", fonte ?? string.Empty);
                        return;
                    }

                    int indiceGrupo = 0;
                    foreach (CircuitarGrupoRapido grupo in grupos)
                    {
                        indiceGrupo++;
                        if (grupo == null)
                        {
                            continue;
                        }

                        if (grupo.Itens == null || grupo.Itens.Count == 0)
                        {
                            BelravelDiagCircuitarLogGrupoItem(_doc, etapa, fonte, indiceGrupo, grupo.Ambiente, grupo.Grupo, grupo.Tipo, grupo.Uso, grupo.Circuito, grupo.Qdc, grupo.Tensao, grupo.Fase, grupo.PotenciaVa, grupo.IdComando, grupo.Descricao, null);
                        }
                        else
                        {
                            foreach (CircuitarDispositivoItem item in grupo.Itens)
                            {
                                BelravelDiagCircuitarLogGrupoItem(_doc, etapa, fonte, indiceGrupo, grupo.Ambiente, grupo.Grupo, grupo.Tipo, grupo.Uso, grupo.Circuito, grupo.Qdc, grupo.Tensao, grupo.Fase, grupo.PotenciaVa, grupo.IdComando, grupo.Descricao, item);
                            }
                        }
                    }

                    BelravelDiagCircuitarFlush();
                }
                catch (Exception ex)
                {
                    BelravelDiagCircuitarLogEvento(etapa, "ERRO_LOG_GRUPOS", ex.Message);
                }
            }

            /// <summary>
            /// Moves every circuit block that uses a planned reserve number to a free circuit with
            /// the same number of phases (1 to 3). It changes Circuito on the groups in place and
            /// returns early when there are no groups, no planned reserves or no reserve numbers.
            /// </summary>
            private void AjustarSugestoesContraReservasBelravel(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null || grupos.Count == 0 || _reservasPlanejadas == null || _reservasPlanejadas.Count == 0)
                    {
                        return;
                    }

                    HashSet<int> reservas = NumerosReservasPainel(_reservasPlanejadas);
                    if (reservas.Count == 0)
                    {
                        return;
                    }

                    // The occupied set starts with the panel's circuits, leaving out this quick
                    // selection, plus all reserve numbers, so no generated circuit can land on a
                    // reserve.
                    HashSet<int> ocupados = ObterCircuitosOcupadosNoQdcExcluindoSelecaoRapida(grupos);
                    foreach (int r in reservas)
                    {
                        ocupados.Add(r);
                    }

                    // Circuits of groups that do not touch a reserve are kept and marked occupied
                    // before any reassignment, so a new circuit never collides with one that is
                    // staying.
                    foreach (CircuitarGrupoRapido g in grupos.Where(x => x != null))
                    {
                        List<int> nums = NumerosCircuitoRapido(g.Circuito);
                        if (nums == null || nums.Count == 0)
                        {
                            continue;
                        }

                        bool conflita = nums.Any(n => reservas.Contains(n));
                        if (!conflita)
                        {
                            foreach (int n in nums)
                            {
                                if (n > 0)
                                {
                                    ocupados.Add(n);
                                }
                            }
                        }
                    }

                    // Groups are bundled by circuit text, trimmed and case-insensitive, so groups
                    // that shared a circuit still share one after being moved. For example, "3"
                    // and " 3" form one block and get one new circuit.
                    List<IGrouping<string, CircuitarGrupoRapido>> blocosAfetados = grupos
                        .Where(g => g != null && !string.IsNullOrWhiteSpace(g.Circuito))
                        .GroupBy(g => (g.Circuito ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    foreach (IGrouping<string, CircuitarGrupoRapido> blocoAtual in blocosAfetados)
                    {
                        List<int> nums = NumerosCircuitoRapido(blocoAtual.Key);
                        if (nums == null || nums.Count == 0)
                        {
                            continue;
                        }

                        bool blocoConflita = nums.Any(n => reservas.Contains(n));
                        if (!blocoConflita)
                        {
                            continue;
                        }

                        CircuitarGrupoRapido groupBase = blocoAtual.FirstOrDefault();
                        // The block's phase count comes from its first group, or from the count of
                        // parsed numbers if there is none, and is clamped to 1..3. For example, 4
                        // becomes 3 and 0 becomes 1.
                        int fasesBlocoAtual = groupBase != null ? ObterNumeroFasesGrupoRapido(groupBase) : nums.Count;
                        fasesBlocoAtual = Math.Max(1, Math.Min(3, fasesBlocoAtual));

                        string circuitoLivre = GerarCircuitoLivreSemConflitoRapido(1, fasesBlocoAtual, ocupados);
                        foreach (CircuitarGrupoRapido g in blocoAtual)
                        {
                            g.Circuito = circuitoLivre;
                        }

                        // The new circuit's numbers are marked occupied right away, so the next
                        // conflicting block gets a different circuit.
                        foreach (int n in NumerosCircuitoRapido(circuitoLivre))
                        {
                            if (n > 0)
                            {
                                ocupados.Add(n);
                            }
                        }
                    }
                }
                catch
                {
                    // A sugestão é auxiliar e não deve impedir a janela de abrir.
                }
            }

            /// <summary>
            /// Wraps the panel query so that any failure yields an empty set instead of an
            /// exception.
            /// </summary>
            private HashSet<int> ObterNumerosOcupadosParaJanelaReservas(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    return ObterCircuitosOcupadosNoQdcExcluindoSelecaoRapida(grupos);
                }
                catch
                {
                    return new HashSet<int>();
                }
            }
        }
    }
}
