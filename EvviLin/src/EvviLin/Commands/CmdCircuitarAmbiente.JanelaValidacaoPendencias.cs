/*
 * Validates and applies edits in the window's device grid. It checks that each lighting switch's
 * fixed pole count matches the number of phases a circuit asks for, and it does so both for quick
 * groups and for bulk or single-cell edits. It also copies quick-group values into grid rows and
 * builds the list of blank mandatory fields shown before the window closes or applies. Helper
 * parsers read digit runs out of circuit strings and convert typed numbers. Almost every method
 * catches all exceptions and falls back to a permissive result (true, 0, 1 or an empty list), so a
 * failure never blocks the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using DrawingColor  = System.Drawing.Color;
using DrawingBrushes = System.Drawing.Brushes;
using DrawingPen = System.Drawing.Pen;
using DrawingStringFormat = System.Drawing.StringFormat;
using DrawingStringAlignment = System.Drawing.StringAlignment;
using DrawingFontStyle = System.Drawing.FontStyle;
using DrawingDashStyle = System.Drawing.Drawing2D.DashStyle;
using DrawingSmoothingMode = System.Drawing.Drawing2D.SmoothingMode;
using DrawingTextRenderingHint = System.Drawing.Text.TextRenderingHint;
using DrawingFont = System.Drawing.Font;
using DrawingPoint = System.Drawing.Point;
using WpfRect = System.Windows.Rect;
using TextBox = System.Windows.Controls.TextBox;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        private partial class CircuitarAmbienteWindow : Window
        {
            /// <summary>
            /// Returns the first run of digits in the circuit text as a positive int, otherwise 1.
            /// For "C12-14" the digits "12" are collected, the '-' ends the run, and the result is
            /// 12. Text with no digits, a run of only zeros, or a run too long for int makes
            /// TryParse fail or give 0, so the result falls back to 1.
            /// </summary>
            private static int ObterPrimeiroNumeroCircuitoLocal(string circuito)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(circuito))
                        return 1;

                    string digits = string.Empty;

                    foreach (char ch in circuito)
                    {
                        if (char.IsDigit(ch))
                        {
                            // Digits are collected until the first non-digit that follows at least
                            // one digit. Leading letters such as the "C" in "C12" are skipped
                            // because at that point digits is still empty.
                            digits += ch;
                        }
                        else if (!string.IsNullOrWhiteSpace(digits))
                        {
                            break;
                        }
                    }

                    int numero;
                    if (int.TryParse(digits, out numero) && numero > 0)
                        return numero;
                }
                catch
                {
                }

                return 1;
            }

            /// <summary>
            /// Returns the largest number among all digit runs in the text, or 0 when there are
            /// none. For "3,5,7" the runs 3, 5 and 7 give 7, and for "12-4" the result is 12. A run
            /// too long for int fails TryParse and is ignored.
            /// </summary>
            private static int ObterMaiorNumeroCircuitoLocal(string circuito)
            {
                int maior = 0;

                try
                {
                    if (string.IsNullOrWhiteSpace(circuito))
                        return 0;

                    string digits = string.Empty;

                    foreach (char ch in circuito)
                    {
                        if (char.IsDigit(ch))
                        {
                            digits += ch;
                        }
                        else
                        {
                            int parcial;
                            if (int.TryParse(digits, out parcial))
                                maior = Math.Max(maior, parcial);

                            // The buffer is cleared at every non-digit so that separate runs are
                            // never concatenated into one number.
                            digits = string.Empty;
                        }
                    }

                    // The final run has no trailing separator, so it is only evaluated here, after
                    // the loop.
                    int ultimo;
                    if (int.TryParse(digits, out ultimo))
                        maior = Math.Max(maior, ultimo);
                }
                catch
                {
                }

                return maior;
            }

            /// <summary>
            /// Maps a zero-based index to a command letter. For example, 0 gives "A" and 25 gives
            /// "Z", while index 26 and above gives "A" plus the one-based index, so 26 gives "A27".
            /// Negative indexes are clamped to 0.
            /// </summary>
            private static string LetraComandoPorIndice(int idx)
            {
                try
                {
                    if (idx < 0)
                        idx = 0;

                    string letras = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";

                    if (idx < letras.Length)
                        return letras[idx].ToString();

                    return "A" + (idx + 1).ToString(CultureInfo.InvariantCulture);
                }
                catch
                {
                    return "A";
                }
            }

            /// <summary>
            /// Checks every lighting command inside the quick groups against the phase count its
            /// group asks for. It returns false and fills the message when at least one switch has
            /// an incompatible fixed pole count. It returns true when there is no document or no
            /// groups, and also on any exception, so the apply goes ahead in those cases.
            /// </summary>
            private bool ValidarCompatibilidadePolosComandosNosGruposRapidos(
                List<CircuitarGrupoRapido> grupos,
                out string mensagem)
            {
                mensagem = string.Empty;

                try
                {
                    if (_doc == null || grupos == null || grupos.Count == 0)
                        return true;

                    List<string> detalhes = new List<string>();
                    // Shared across all groups, so a command element that appears in several
                    // groups is checked only once, against the first group that lists it.
                    HashSet<int> comandosJaVerificados = new HashSet<int>();

                    foreach (CircuitarGrupoRapido g in grupos)
                    {
                        if (g == null || g.Itens == null)
                            continue;

                        // The group's circuit, phase and voltage decide the target phase count. A
                        // result of 0 or less means it could not be determined, and the group's
                        // switches are not checked.
                        int fasesDesejadas = ObterNumeroFasesDesejadoParaCircuitoComando(g.Circuito, g.Fase, g.Tensao);
                        if (fasesDesejadas <= 0)
                            continue;

                        foreach (CircuitarDispositivoItem item in g.Itens)
                        {
                            if (item == null || !ItemEhComandoDeIluminacao(item))
                                continue;

                            // Items without a positive element id are not deduplicated. The pole
                            // check then accepts them because no element can be looked up for
                            // them.
                            if (item.ElementIdInt > 0 && !comandosJaVerificados.Add(item.ElementIdInt))
                                continue;

                            string detalhe;
                            if (!ValidarPolosNativosDoComandoNaGrade(item, fasesDesejadas, g.Circuito, out detalhe))
                                detalhes.Add(detalhe);
                        }
                    }

                    if (detalhes.Count == 0)
                        return true;

                    // Only the first 8 mismatch details are listed, so the message stays readable
                    // when many switches fail.
                    mensagem =
                        "A Circuitação Rápida não foi aplicada porque existe interruptor/comando incompatível com o circuito escolhido." +
                        "\n\n" + string.Join("\n\n", detalhes.Take(8).ToArray()) +
                        "\n\nTroque o tipo/família do interruptor para a quantidade correta de polos ou escolha um circuito compatível." +
                        "\nNenhuma linha da tabela principal foi alterada.";

                    return false;
                }
                catch
                {
                    // An exception counts as compatible, so the calling apply is not blocked.
                    return true;
                }
            }

            /// <summary>
            /// Does the same pole check for a bulk edit of grid rows. A new circuit or phase
            /// replaces the row's own value only when it is not blank. The new voltage is used only
            /// when temTensaoNova is set and the value is positive; otherwise the row's current
            /// voltage is kept. Each switch is therefore judged by the values it would have after
            /// the edit.
            /// </summary>
            private bool ValidarCompatibilidadePolosComandosNosItensDaGrade(
                IEnumerable<CircuitarDispositivoItem> itens,
                string faseNova,
                string circuitoNovo,
                double tensaoNova,
                bool temTensaoNova,
                out string mensagem)
            {
                mensagem = string.Empty;

                try
                {
                    if (_doc == null || itens == null)
                        return true;

                    List<string> detalhes = new List<string>();
                    HashSet<int> comandosJaVerificados = new HashSet<int>();

                    foreach (CircuitarDispositivoItem item in itens)
                    {
                        if (item == null || !ItemEhComandoDeIluminacao(item))
                            continue;

                        if (item.ElementIdInt > 0 && !comandosJaVerificados.Add(item.ElementIdInt))
                            continue;

                        // When circuitoNovo is blank, the row's existing circuit is used. This
                        // lets a phase-only edit still be checked against the row's current
                        // circuit.
                        string circuitoFinal = string.IsNullOrWhiteSpace(circuitoNovo) ? (item.Circuito ?? string.Empty) : circuitoNovo;
                        string faseFinal = string.IsNullOrWhiteSpace(faseNova) ? (item.Fase ?? string.Empty) : faseNova;
                        double tensaoFinal = temTensaoNova && tensaoNova > 0 ? tensaoNova : item.Tensao;

                        int fasesDesejadas = ObterNumeroFasesDesejadoParaCircuitoComando(circuitoFinal, faseFinal, tensaoFinal);
                        if (fasesDesejadas <= 0)
                            continue;

                        string detalhe;
                        if (!ValidarPolosNativosDoComandoNaGrade(item, fasesDesejadas, circuitoFinal, out detalhe))
                            detalhes.Add(detalhe);
                    }

                    if (detalhes.Count == 0)
                        return true;

                    mensagem =
                        "Os valores não foram aplicados porque existe interruptor/comando incompatível com o número de fases solicitado." +
                        "\n\n" + string.Join("\n\n", detalhes.Take(8).ToArray());
                    return false;
                }
                catch
                {
                    // Like the quick-group variant, an exception lets the values be applied.
                    return true;
                }
            }

            /// <summary>
            /// Decides the phase count in priority order. First, the count of numbers extracted
            /// from the circuit is used when it is between 1 and 3. Next, an integer phase column
            /// value between 1 and 3 is used. Otherwise InferirNumeroFasesCircuito decides from
            /// phase and voltage. A circuit that yields four numbers therefore falls through to the
            /// phase column. An exception returns 0, which callers treat as "skip".
            /// </summary>
            private static int ObterNumeroFasesDesejadoParaCircuitoComando(string circuito, string fase, double tensao)
            {
                try
                {
                    List<int> numeros = ExtrairNumerosCircuito(circuito ?? string.Empty);
                    if (numeros != null && numeros.Count >= 1 && numeros.Count <= 3)
                        return numeros.Count;

                    int fasesPelaColuna;
                    if (int.TryParse((fase ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out fasesPelaColuna) &&
                        fasesPelaColuna >= 1 && fasesPelaColuna <= 3)
                        return fasesPelaColuna;

                    return InferirNumeroFasesCircuito(fase, tensao);
                }
                catch
                {
                    return 0;
                }
            }

            /// <summary>
            /// Compares the fixed pole count of the switch behind a grid row with the desired
            /// phases. It returns true when the row is not a lighting command, the target is
            /// outside 1 to 3, the element is missing, the pole count is unknown, or the switch
            /// lets distribution be configured per instance. When it returns false, detalhe holds a
            /// readable description of the mismatch.
            /// </summary>
            private bool ValidarPolosNativosDoComandoNaGrade(
                CircuitarDispositivoItem item,
                int fasesDesejadas,
                string circuito,
                out string detalhe)
            {
                detalhe = string.Empty;

                try
                {
                    if (_doc == null || item == null || !ItemEhComandoDeIluminacao(item))
                        return true;

                    if (fasesDesejadas < 1 || fasesDesejadas > 3)
                        return true;

                    // CriarElementIdCompat converts the stored int id into an ElementId for the
                    // lookup.
                    var el = item.ElementIdInt > 0 ? _doc.GetElement(CriarElementIdCompat(item.ElementIdInt)) : null;
                    if (el == null)
                        return true;

                    int polos = 0;
                    Element interruptorReferencia = el;

                    // The row's element may resolve to one or more switch ids. The first candidate
                    // that reports 1 to 3 poles becomes the reference switch. When no ids come
                    // back, the element itself is examined instead.
                    var idsInterruptor = ObterIdsInterruptorParaCircuitoNativo(_doc, el);
                    if (idsInterruptor != null && idsInterruptor.Count > 0)
                    {
                        foreach (ElementId idInterruptor in idsInterruptor)
                        {
                            // A candidate that throws is skipped, and the loop moves on to the
                            // next one.
                            try
                            {
                                Element cand = _doc.GetElement(idInterruptor);
                                if (cand == null)
                                    continue;

                                // A candidate whose distribution is configurable per instance
                                // makes the whole check pass at once, since its poles are not
                                // fixed.
                                if (InterruptorTemDistribuicaoConfiguravelPorInstancia(cand))
                                    return true;

                                int p = ObterNumeroPolosNativoInterruptor(cand);
                                if (p >= 1 && p <= 3)
                                {
                                    polos = p;
                                    interruptorReferencia = cand;
                                    break;
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    else
                    {
                        if (InterruptorTemDistribuicaoConfiguravelPorInstancia(el))
                            return true;

                        // In this branch the pole count is not range-checked, so any positive
                        // value is compared with the desired phases.
                        polos = ObterNumeroPolosNativoInterruptor(el);
                    }

                    // A pole count of 0 or less is unknown, and an unknown count never blocks the
                    // change.
                    if (polos <= 0)
                        return true;

                    if (polos == fasesDesejadas)
                        return true;

                    string ambiente = string.IsNullOrWhiteSpace(item.Ambiente) ? "Sem ambiente" : item.Ambiente.Trim();
                    // The family/type label comes from the reference switch first, then from the
                    // row's own FamiliaTipo, then from the row's element.
                    string familiaTipo = ObterFamiliaTipo(interruptorReferencia);
                    if (string.IsNullOrWhiteSpace(familiaTipo))
                        familiaTipo = string.IsNullOrWhiteSpace(item.FamiliaTipo) ? ObterFamiliaTipo(el) : item.FamiliaTipo.Trim();

                    string circuitoTexto = string.IsNullOrWhiteSpace(circuito) ? (item.Circuito ?? string.Empty) : circuito.Trim();

                    // Example: one pole against a circuit that yields two numbers reads "Polos
                    // fixos da família: 1 polo" and "(2 fases)".
                    detalhe =
                        "Ambiente: " + ambiente + "\n" +
                        "Interruptor: " + familiaTipo + "\n" +
                        "Polos fixos da família: " + polos.ToString(CultureInfo.InvariantCulture) + (polos == 1 ? " polo" : " polos") + "\n" +
                        "Circuito solicitado: " + circuitoTexto + " (" + fasesDesejadas.ToString(CultureInfo.InvariantCulture) + (fasesDesejadas == 1 ? " fase)" : " fases)");

                    return false;
                }
                catch
                {
                    return true;
                }
            }

            /// <summary>
            /// Copies each quick group's values onto its rows. Blank group fields leave row values
            /// unchanged. After all groups are done, it syncs sockets on the same physical device
            /// across the whole grid. The outer catch swallows failures, so rows already processed
            /// keep their new values.
            /// </summary>
            private void AplicarGruposRapidosNosItens(List<CircuitarGrupoRapido> grupos)
            {
                try
                {
                    if (grupos == null)
                        return;

                    var comandosRapidosAplicados = new List<CircuitarDispositivoItem>();

                    foreach (CircuitarGrupoRapido g in grupos)
                    {
                        if (g == null || g.Itens == null)
                            continue;

                        // True when the group's lighting commands span more than one distinct
                        // positive element id. For example, ids 101 and 205 give a distinct count
                        // of 2, so it is true. In that case the group's IdComando is not copied,
                        // and each command keeps its own id.
                        bool itensGrupoTemIdsComandoIguais = false;
                        try
                        {
                            itensGrupoTemIdsComandoIguais = g.Itens
                                .Where(i => i != null && ItemEhComandoDeIluminacao(i))
                                .Select(i => i.ElementIdInt)
                                .Where(id => id > 0)
                                .Distinct()
                                .Count() > 1;
                        }
                        catch
                        {
                            itensGrupoTemIdsComandoIguais = false;
                        }

                        string circuitoFinal;
                        string motivoCircuito;
                        // The phase count and the final circuit are computed once per group. A
                        // circuit that fails the sequential check for that phase count is replaced
                        // by an adjusted one, and every row in the group receives the same result.
                        int fasesGrupo = ObterNumeroFasesGrupoRapido(g);
                        if (!ValidarCircuitoSequencialParaFases(g.Circuito, fasesGrupo, out circuitoFinal, out motivoCircuito))
                            circuitoFinal = GerarCircuitoAjustadoParaFasesRapido(g.Circuito, fasesGrupo);

                        foreach (CircuitarDispositivoItem item in g.Itens)
                        {
                            if (item == null)
                                continue;

                            // Diagnostic records are written before and after each row is updated.
                            // This lets the IdComando transfer be compared between the two states.
                            BelravelDiagGrupoRapidoIdComandoV48("01_ANTES_APLICAR_GRUPO", g, item,
                                "Antes de copiar dados do grupo rápido para a linha");

                            if (!string.IsNullOrWhiteSpace(g.Uso))
                                item.Uso = g.Uso;

                            // Lighting and socket rows take the group's power even when it is 0 or
                            // less, so such a group clears their power. Other rows are only
                            // overwritten by a positive value.
                            if (g.PotenciaVa > 0 || ItemEhIluminacao(item) || ItemEhTomada(item))
                                item.PotenciaVa = g.PotenciaVa;

                            if (g.Tensao > 0)
                                item.Tensao = g.Tensao;

                            // The row's phase is set to the computed phase count, not to the
                            // group's phase text. This happens only when the group's phase is
                            // filled in.
                            if (!string.IsNullOrWhiteSpace(g.Fase))
                                item.Fase = fasesGrupo.ToString(CultureInfo.InvariantCulture);

                            // The row receives the possibly adjusted circuit, but only when the
                            // group specified a circuit.
                            if (!string.IsNullOrWhiteSpace(g.Circuito))
                                item.Circuito = circuitoFinal;

                            if (!string.IsNullOrWhiteSpace(g.Qdc))
                                item.Qdc = g.Qdc;

                            if (!string.IsNullOrWhiteSpace(g.Descricao))
                                item.Descricao = g.Descricao;

                            if (!itensGrupoTemIdsComandoIguais &&
                                !string.IsNullOrWhiteSpace(g.IdComando) &&
                                ItemEhComandoDeIluminacao(item))
                            {
                                item.IdComando = g.IdComando;
                            }

                            BelravelDiagGrupoRapidoIdComandoV48("02_DEPOIS_APLICAR_GRUPO", g, item,
                                "Depois de copiar dados do grupo rápido para a linha");

                            // Every non-null row of the group is added here, including rows that
                            // are not commands.
                            comandosRapidosAplicados.Add(item);
                        }
                    }


                    // A snapshot of all grid rows is passed along with the rows just updated. When
                    // Itens is null, an empty list is passed instead.
                    SincronizarTomadasDoMesmoDispositivoFisico(
                        Itens != null ? Itens.ToList() : new List<CircuitarDispositivoItem>(),
                        comandosRapidosAplicados);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Closes the window with a dialog result of true once the mandatory-field confirmation
            /// allows it. _fechamentoLiberado is set before Close is called. If an exception
            /// occurs, the window still closes the same way.
            /// </summary>
            private void FecharComValidacaoObrigatoria()
            {
                try
                {
                    if (!ConfirmarSaidaComPendenciasObrigatorias())
                        return;

                    _fechamentoLiberado = true;
                    DefinirDialogResultSeguro(true);
                    this.Close();
                }
                catch
                {
                    _fechamentoLiberado = true;
                    DefinirDialogResultSeguro(true);
                    this.Close();
                }
            }

            /// <summary>
            /// Pending cell edits are committed first, so values still being typed count as filled.
            /// Exit is allowed when nothing mandatory is blank. Otherwise the result of the
            /// confirmation dialog decides. An exception allows the exit.
            /// </summary>
            private bool ConfirmarSaidaComPendenciasObrigatorias()
            {
                try
                {
                    ConfirmarEdicoesPendentesNaGrade();

                    string resumoPendencias;
                    if (!ExistemPendenciasObrigatorias(out resumoPendencias))
                        return true;

                    return CmdCircuitarAmbiente.MostrarConfirmacaoTecnologica(
                        "BELRAVEL Electric Tools - Circuitar Ambiente",
                        "Itens obrigatórios pendentes",
                        "Existem itens obrigatórios sem preenchimento." +
                        "\n\n" +
                        resumoPendencias +
                        "\n\n" +
                        "Deseja sair sem finalizar os itens obrigatórios?",
                        "Sim",
                        "Não");
                }
                catch
                {
                    return true;
                }
            }

            /// <summary>
            /// Same flow as the exit confirmation, but the dialog asks whether to apply anyway.
            /// </summary>
            private bool ConfirmarAplicarComPendenciasObrigatorias()
            {
                try
                {
                    ConfirmarEdicoesPendentesNaGrade();

                    string resumoPendencias;
                    if (!ExistemPendenciasObrigatorias(out resumoPendencias))
                        return true;

                    return CmdCircuitarAmbiente.MostrarConfirmacaoTecnologica(
                        "BELRAVEL Electric Tools - Circuitar Ambiente",
                        "Itens obrigatórios pendentes",
                        "Existem itens obrigatórios sem preenchimento." +
                        "\n\n" +
                        resumoPendencias +
                        "\n\n" +
                        "Deseja aplicar mesmo assim?",
                        "Sim",
                        "Não");
                }
                catch
                {
                    return true;
                }
            }

            /// <summary>
            /// Builds the pending-field text from at most 10 lines and reports whether anything is
            /// pending. With 14 pending fields, the text has 10 lines plus "... e mais 4 campo(s)
            /// obrigatório(s) pendente(s)." An exception reports that nothing is pending.
            /// </summary>
            private bool ExistemPendenciasObrigatorias(out string resumoPendencias)
            {
                resumoPendencias = string.Empty;

                try
                {
                    int totalPendencias;
                    List<string> resumo = ObterResumoPendenciasObrigatorias(10, out totalPendencias);

                    if (totalPendencias <= 0)
                        return false;

                    string texto = string.Join("\n", resumo.ToArray());

                    if (totalPendencias > resumo.Count)
                    {
                        texto += "\n" +
                                 "... e mais " + (totalPendencias - resumo.Count).ToString(CultureInfo.InvariantCulture) +
                                 " campo(s) obrigatório(s) pendente(s).";
                    }

                    resumoPendencias = texto;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Counts every blank mandatory field across all rows, but lists only the first limite
            /// of them. The row label is item.Linha when it is positive, otherwise the row's
            /// one-based position.
            /// </summary>
            private List<string> ObterResumoPendenciasObrigatorias(int limite, out int totalPendencias)
            {
                List<string> lista = new List<string>();
                totalPendencias = 0;

                try
                {
                    if (Itens == null)
                        return lista;

                    int indexLinha = 0;

                    foreach (CircuitarDispositivoItem item in Itens)
                    {
                        // The position counter is incremented before the null check, so null
                        // entries still use up a row number.
                        indexLinha++;

                        if (item == null)
                            continue;

                        int linhaVisual = item.Linha > 0 ? item.Linha : indexLinha;
                        List<string> pendenciasDoItem = ObterCamposObrigatoriosPendentes(item);

                        if (pendenciasDoItem == null || pendenciasDoItem.Count == 0)
                            continue;

                        foreach (string coluna in pendenciasDoItem)
                        {
                            if (string.IsNullOrWhiteSpace(coluna))
                                continue;

                            totalPendencias++;

                            if (lista.Count < limite)
                            {
                                lista.Add(
                                    "• Linha " +
                                    linhaVisual.ToString(CultureInfo.InvariantCulture) +
                                    " | Coluna: " +
                                    coluna.Trim());
                            }
                        }
                    }
                }
                catch
                {
                }

                return lista;
            }

            /// <summary>
            /// For a lighting row, decides whether several switch keys will control its room. It
            /// counts the distinct sanitized IdComando values among lighting commands in the same
            /// room, where room names are trimmed and compared case-insensitively. A QDC matches
            /// when it is equal or when either side is blank. More than one distinct value means
            /// true, and exactly one means false.
            /// </summary>
            private bool LuminariaSeraAssociadaPeloFluxoNativoMultitecla(CircuitarDispositivoItem item)
            {
                try
                {
                    if (item == null || !ItemEhIluminacao(item) || Itens == null)
                        return false;

                    string ambiente = (item.Ambiente ?? string.Empty).Trim();
                    string qdc = (item.Qdc ?? string.Empty).Trim();

                    // Mais de um IDComando distinto na tabela para o mesmo ambiente/QDC
                    // indica fluxo multitecla.
                    int qtdComandosDistintosPlanilha = Itens
                        .Where(i => i != null && ItemEhComandoDeIluminacao(i))
                        .Where(i => string.Equals((i.Ambiente ?? string.Empty).Trim(), ambiente, StringComparison.OrdinalIgnoreCase))
                        .Where(i => string.IsNullOrWhiteSpace(qdc) ||
                                    string.IsNullOrWhiteSpace(i.Qdc) ||
                                    string.Equals((i.Qdc ?? string.Empty).Trim(), qdc, StringComparison.OrdinalIgnoreCase))
                        .Select(i => BelravelSanitizarIdComando(i.IdComando))
                        .Where(v => !string.IsNullOrWhiteSpace(v))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();

                    if (qtdComandosDistintosPlanilha > 1)
                        return true;

                    if (qtdComandosDistintosPlanilha == 1)
                        return false;

                    // Fallback para itens que ainda não tiveram IDComando distribuído.
                    return Itens
                        .Where(i => i != null && ItemEhComandoDeIluminacao(i))
                        .Where(i => string.IsNullOrWhiteSpace(qdc) ||
                                    string.IsNullOrWhiteSpace(i.Qdc) ||
                                    string.Equals((i.Qdc ?? string.Empty).Trim(), qdc, StringComparison.OrdinalIgnoreCase))
                        .Where(i => i.ElementIdInt > 0)
                        .GroupBy(i => i.ElementoPrincipalIdInt > 0 ? i.ElementoPrincipalIdInt : i.ElementIdInt)
                        .Any(g => g.Select(i => BelravelSanitizarIdComando(i.IdComando))
                                  .Where(v => !string.IsNullOrWhiteSpace(v))
                                  .Distinct(StringComparer.OrdinalIgnoreCase)
                                  .Count() > 1);
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Lists the mandatory column names left blank on a row. Rows that are a lighting
            /// command or a simple switch do not need Potência VA but do need ID Comando. Nº Fases
            /// counts as missing when it is blank or when no positive phase count can be inferred
            /// from it and the voltage.
            /// </summary>
            private List<string> ObterCamposObrigatoriosPendentes(CircuitarDispositivoItem item)
            {
                List<string> colunas = new List<string>();

                try
                {
                    if (item == null)
                        return colunas;

                    bool ehComando = ItemEhComandoDeIluminacao(item) || ItemEhInterruptorSimples(item);
                    ItemEhIluminacao(item);
                    bool ehPontoComComando = ehComando;

                    if (string.IsNullOrWhiteSpace(item.Uso))
                        colunas.Add("Tipo de Carga");

                    if (!ehComando && item.PotenciaVa <= 0)
                        colunas.Add("Potência VA");

                    if (item.Tensao <= 0)
                        colunas.Add("Tensão");

                    if (string.IsNullOrWhiteSpace(item.Fase) || InferirNumeroFasesCircuito(item.Fase, item.Tensao) <= 0)
                        colunas.Add("Nº Fases");

                    if (ehPontoComComando && string.IsNullOrWhiteSpace(item.IdComando))
                        colunas.Add("ID Comando");

                    if (string.IsNullOrWhiteSpace(item.Circuito))
                        colunas.Add("Circuito");

                    if (string.IsNullOrWhiteSpace(item.Qdc))
                        colunas.Add("QDC");
                }
                catch
                {
                }

                return colunas;
            }

            /// <summary>
            /// Restyles the text editor of a cell entering edit mode, giving it a dark background,
            /// white text, caret and selection text, and a blue border and selection. Editors that
            /// are not a TextBox are left unchanged.
            /// </summary>
            private void BelravelPrepararEdicaoDataGrid(object sender, DataGridPreparingCellForEditEventArgs e)
            {
                try
                {
                    TextBox tb = e.EditingElement as TextBox;
                    if (tb == null)
                        return;

                    tb.Background = BelravelBrush(51, 65, 85);
                    tb.Foreground = Brushes.White;
                    tb.BorderBrush = BelravelBrush(14, 165, 233);
                    tb.BorderThickness = new Thickness(1);
                    tb.CaretBrush = Brushes.White;
                    tb.SelectionBrush = BelravelBrush(14, 165, 233);
                    tb.SelectionTextBrush = Brushes.White;
                    tb.FontWeight = FontWeights.SemiBold;
                }
                catch
                {
                }
            }

            /// <summary>
            /// Writes the committed cell text into the row object. The matching column is found by
            /// its header text, compared case-insensitively. Headers with no match are ignored.
            /// </summary>
            private void BelravelGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
            {
                try
                {
                    var item = e != null && e.Row != null
                        ? e.Row.Item as CircuitarDispositivoItem
                        : null;

                    if (item == null || e == null || e.Column == null)
                        return;

                    TextBox editor = e.EditingElement as TextBox;
                    if (editor == null)
                        return;

                    string header = e.Column.Header != null ? e.Column.Header.ToString() : string.Empty;
                    string texto = editor.Text != null ? editor.Text.Trim() : string.Empty;

                    if (string.Equals(header, "Potência VA", StringComparison.OrdinalIgnoreCase))
                    {
                        // Numeric columns go through ConverterTextoParaDoubleOuZero, so text that
                        // cannot be parsed is stored as 0.
                        item.PotenciaVa = ConverterTextoParaDoubleOuZero(texto);
                    }
                    else if (string.Equals(header, "Tensão", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Tensao = ConverterTextoParaDoubleOuZero(texto);
                    }
                    else if (string.Equals(header, "FP", StringComparison.OrdinalIgnoreCase))
                    {
                        item.FatorPotencia = ConverterTextoParaDoubleOuZero(texto);
                    }
                    else if (string.Equals(header, "Nº Fases", StringComparison.OrdinalIgnoreCase))
                    {
                        int fasesDigitadas;
                        // Only a whole number from 1 to 3 typed on a lighting command triggers the
                        // pole check. Any other text is stored as typed.
                        if (int.TryParse(texto, NumberStyles.Integer, CultureInfo.InvariantCulture, out fasesDigitadas) &&
                            fasesDigitadas >= 1 && fasesDigitadas <= 3 &&
                            ItemEhComandoDeIluminacao(item))
                        {
                            string detalhe;
                            if (!ValidarPolosNativosDoComandoNaGrade(item, fasesDigitadas, item.Circuito, out detalhe))
                            {
                                // On a mismatch, the edit is cancelled and the editor text is
                                // reset to the stored phase. item.Fase is left unchanged and the
                                // user sees the mismatch detail.
                                try { e.Cancel = true; } catch { }
                                try { editor.Text = item.Fase ?? string.Empty; } catch { }

                                CmdCircuitarAmbiente.MostrarMensagemTecnologica(
                                    "BELRAVEL Electric Tools - Circuitar Ambiente",
                                    "Nº De Fases Incompatível",
                                    detalhe + "\n\nA alteração foi cancelada. Troque o tipo/família do interruptor ou use um circuito compatível.");
                                return;
                            }
                        }

                        item.Fase = texto;
                    }
                    else if (string.Equals(header, "Circuito", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Circuito = texto;
                    }
                    else if (string.Equals(header, "Uso", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Uso = texto;
                    }
                    else if (string.Equals(header, "ID Comando", StringComparison.OrdinalIgnoreCase))
                    {
                        item.IdComando = texto;
                    }
                    else if (string.Equals(header, "QDC", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Qdc = texto;
                    }
                    else if (string.Equals(header, "Descrição", StringComparison.OrdinalIgnoreCase))
                    {
                        item.Descricao = texto;
                    }
                }
                catch
                {
                }
            }

            /// <summary>
            /// Parses decimal text that may use either separator. Dots are turned into commas
            /// before the pt-BR parse, so "1.5" becomes "1,5" and gives 1.5. Text mixing both
            /// separators, such as "1.234,5", becomes "1,234,5", which neither parse accepts, so
            /// the result is 0. Blank text also gives 0.
            /// </summary>
            private static double ConverterTextoParaDoubleOuZero(string texto)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(texto))
                        return 0.0;

                    texto = texto.Trim().Replace(".", ",");

                    double valor;
                    if (double.TryParse(texto, NumberStyles.Any, new CultureInfo("pt-BR"), out valor))
                        return valor;

                    // As a second attempt, commas are turned back into dots and the text is parsed
                    // with the invariant culture.
                    if (double.TryParse(texto.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out valor))
                        return valor;
                }
                catch
                {
                }

                return 0.0;
            }

            /// <summary>
            /// Commits the cell first and then the row, leaving edit mode, so that a value still in
            /// the editor reaches the bound item. The mandatory-field check reads the items after
            /// this commit.
            /// </summary>
            private void ConfirmarEdicoesPendentesNaGrade()
            {
                try
                {
                    if (_grid == null)
                        return;

                    _grid.CommitEdit(DataGridEditingUnit.Cell, true);
                    _grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch
                {
                }
            }
        }
    }
}
