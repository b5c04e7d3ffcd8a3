/*
 * Builds a landscape A4 PDF report of this window's sizing tables. The tables are first written as
 * one HTML document, which a headless browser then prints to PDF. ExportarTabelasPdfA4Paisagem
 * asks for the target path, calls MontarHtmlTabelasPdf for the markup and saves it to a uniquely
 * named temp file. It then runs the browser on that file and polls until the PDF appears.
 * MontarHtmlTabelasPdf reads the window's collections (_itens, _aterramento, _curtosCircuitos,
 * _configuracoesDps, _seletividades and the list from ObterCurtoCircuitosParaRelatorio) and splits
 * each table into sheets of a fixed row count. Failures are shown in a message window, and the
 * temp HTML file is deleted in the finally block whatever the outcome.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Application = Autodesk.Revit.ApplicationServices.Application;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Image = System.Windows.Controls.Image;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : System.Windows.Window
    {
#region Exportação das tabelas em PDF A4 paisagem

        /// <summary>
        /// Runs on the window's own thread, since the dialogs are owned by this. It blocks for up
        /// to 30 seconds while the browser prints and up to about 5 more while polling, so the
        /// window does not respond in that time.
        /// </summary>
        private void ExportarTabelasPdfA4Paisagem()
        {
            // Declared outside the try so the finally block can reach it. It stays null when the
            // user cancels, and the finally check then skips the delete.
            string tempHtmlPath = null;

            try
            {
                // The suggested name joins a fixed prefix with the document title passed through
                // SanitizarNomeArquivo. When no document is set, the word Projeto is used instead.
                SaveFileDialog saveDialog = new SaveFileDialog
                {
                    Title = "Exportar tabelas do dimensionamento",
                    Filter = "Arquivo PDF (*.pdf)|*.pdf",
                    DefaultExt = ".pdf",
                    AddExtension = true,
                    FileName = "BELRAVEL_Tabelas_Dimensionamento_" + SanitizarNomeArquivo(_doc != null
                        ? _doc.Title
                        : "Projeto") + ".pdf"
                };

                bool? resultado = saveDialog.ShowDialog(this);
                // ShowDialog returns false or null on cancel, and GetValueOrDefault turns null
                // into false. Either way the export ends before any file is written.
                if (!resultado.GetValueOrDefault() || string.IsNullOrWhiteSpace(saveDialog.FileName))
                {
                    return;
                }

                string pdfPath = saveDialog.FileName;
                // Temp files go into a dedicated folder under the user's temp path rather than
                // next to the chosen PDF.
                string tempDir = Path.Combine(
                    Path.GetTempPath(),
                    "BELRAVEL_Electric_Tools");

                // CreateDirectory does nothing when the folder already exists, so repeated exports
                // reuse it without error.
                Directory.CreateDirectory(tempDir);

                // The "N" format gives the GUID as 32 hex digits with no hyphens. Each export
                // therefore writes its own HTML file and does not overwrite one left by another
                // run.
                tempHtmlPath = Path.Combine(
                    tempDir,
                    "tabelas_dimensionamento_" + Guid.NewGuid().ToString("N") + ".html");

                // All table data is read and turned into markup here, in memory, before any
                // browser is looked up.
                string html = MontarHtmlTabelasPdf();

                // UTF8Encoding(true) writes a byte order mark. Together with the meta charset in
                // the markup, this keeps accented Portuguese labels such as Potência and Seção
                // intact when the browser reads the file.
                File.WriteAllText(
                    tempHtmlPath,
                    html,
                    new UTF8Encoding(true));

                // A null or blank path is taken to mean no browser is available, and the next
                // check ends the export.
                string browserPath = LocalizarNavegadorChromium();

                if (string.IsNullOrWhiteSpace(browserPath))
                {
                    BelravelMensagemWindow.Show(
                        this,
                        "Exportar tabelas em PDF",
                        "Não foi possível localizar Microsoft Edge ou Google Chrome para gerar o PDF.\n\n" +
                        "Nenhum cálculo ou dado do dimensionamento foi alterado.");

                    // Returning here still runs the finally block, so the temp HTML written above
                    // is removed.
                    return;
                }

                // Any older file at the chosen path is deleted first; otherwise the existence poll
                // below would find it and report success even if the browser wrote nothing. If the
                // file is locked, Delete throws and the catch reports the error.
                if (File.Exists(pdfPath))
                {
                    File.Delete(pdfPath);
                }

                string htmlUri = new Uri(tempHtmlPath).AbsoluteUri;

                // The PDF path and the file URI are quoted, so spaces in them stay inside one
                // argument. The header/footer switch keeps the browser's own date and URL lines
                // off the pages.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = browserPath,
                    Arguments = "--headless --disable-gpu --no-pdf-header-footer \"--print-to-pdf=" + pdfPath + "\" \"" + htmlUri + "\"",

                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Process.Start can return null without throwing. That case is turned into an
                // exception so the catch below reports it like any other failure.
                using (Process process = Process.Start(info))
                {
                    if (process == null)
                    {
                        throw new InvalidOperationException("O navegador não pôde ser iniciado para gerar o PDF.");
                    }

                    // Waits at most 30000 ms (30 seconds). The return value is not checked, so a
                    // browser still running after that is left alone and the code goes on to look
                    // for the file.
                    process.WaitForExit(30000);
                }

                // Polls up to 20 times at 250 ms, about 5 seconds more, because the PDF may reach
                // the disk shortly after the wait returns. The loop stops as soon as the file
                // exists.
                for (int i = 0; i < 20 && !File.Exists(pdfPath); i++)
                {
                    Thread.Sleep(250);
                }

                if (!File.Exists(pdfPath))
                {
                    throw new InvalidOperationException("O PDF não foi criado no local selecionado.");
                }

                BelravelMensagemWindow.Show(
                    this,
                    "Tabelas exportadas",
                    "PDF gerado com sucesso em:\n\n" + pdfPath);

            }
            catch (Exception ex)
            {
                // Any failure above ends here, whether from the dialog, file writes, deleting the
                // old PDF or starting the process. The message repeats the exception text and
                // states that no sizing data was changed.
                BelravelMensagemWindow.Show(
                    this,
                    "Exportar tabelas em PDF",
                    "Não foi possível gerar o PDF.\n\n" +
                    ex.Message +
                    "\n\nNenhum cálculo ou dado do dimensionamento foi alterado.");
            }
            finally
            {
                // Cleanup errors are swallowed, so a locked temp file cannot escape the finally
                // block or hide the message already shown.
                try
                {
                    if (!string.IsNullOrWhiteSpace(tempHtmlPath) && File.Exists(tempHtmlPath))
                    {
                        File.Delete(tempHtmlPath);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns one complete HTML document with a .page block per printed sheet, in a fixed
        /// order: sizing, grounding and disconnection, short circuit, protection devices, then
        /// selectivity. Each section pages its rows with Skip/Take by a fixed count and writes a
        /// row of dashes when its source is empty. The circuit IDR, panel DPS and main IDR tables
        /// are left out entirely when their lists are empty.
        /// </summary>
        private string MontarHtmlTabelasPdf()
        {
            // The initial capacity of 65536 characters cuts down reallocations while the long
            // style block and all table rows are appended.
            StringBuilder sb = new StringBuilder(65536);
            // The title, or Projeto when there is no document, is passed through Html once and
            // reused in every page header.
            string projeto = Html(_doc != null ? _doc.Title : "Projeto");
            // The custom pattern fixes the order day, month, year, hour, minute. In .NET, however,
            // the / and : in it are replaced by the current culture's date and time separators.
            string dataEmissao = DateTime.Now.ToString("dd/MM/yyyy HH:mm", CultureInfo.CurrentCulture);

            sb.Append("<!doctype html><html><head><meta charset='utf-8'><style>");
            // @page sets A4 landscape with 8 mm top and bottom margins and 7 mm side margins for
            // every printed sheet.
            sb.Append("@page{size:A4 landscape;margin:8mm 7mm 8mm 7mm;}");
            sb.Append("*{box-sizing:border-box;} body{font-family:'Segoe UI',Arial,Helvetica,sans-serif;color:#17324d;margin:0;font-size:8pt;line-height:1.28;background:#eef4f8;}");
            // Each .page is followed by a forced page break except the last, so every .page block
            // prints on its own sheet and no blank sheet trails the report.
            sb.Append(".page{page-break-after:always;background:#fff;border:1px solid #d8e3eb;border-radius:10px;overflow:hidden;} .page:last-child{page-break-after:auto;}");
            sb.Append(".header{padding:4.5mm 5mm 3mm;background:linear-gradient(90deg,#f6fbfd 0%,#eef9f7 100%);border-top:4px solid #11b8a5;border-bottom:1px solid #dce7ee;}");
            sb.Append(".brand{font-size:7pt;font-weight:700;letter-spacing:1.2px;text-transform:uppercase;color:#10a997;margin-bottom:1mm;}");
            sb.Append("h1{font-size:16pt;margin:0;color:#11334d;font-weight:700;} h2{font-size:10.3pt;margin:0 0 2mm 0;color:#0b6a8f;background:#f4fafc;border:1px solid #d9e8ef;border-left:4px solid #11b8a5;border-radius:6px;padding:2mm 2.5mm;font-weight:700;}");
            sb.Append(".meta{padding:2.5mm 5mm 0;display:flex;flex-wrap:wrap;gap:2mm 3mm;margin-bottom:3mm;}");
            sb.Append(".meta span{display:inline-block;padding:1.2mm 2.2mm;background:#f7fafc;border:1px solid #dde7ee;border-radius:999px;color:#4c667a;font-size:7.2pt;} .meta b{color:#17324d;}");
            sb.Append(".content{padding:0 5mm 4mm;}");
            // Setting thead to table-header-group repeats the header row if a table still
            // overflows a sheet. table-layout:fixed lets the colgroup percentages set column
            // widths whatever the cell content.
            sb.Append("table{width:100%;border-collapse:separate;border-spacing:0;table-layout:fixed;margin:0 0 2.5mm 0;border:1px solid #c9d6e1;border-radius:8px;overflow:hidden;} thead{display:table-header-group;}");
            sb.Append("th{background:#17324d;color:#fff;font-weight:700;padding:4px 3px;border-right:1px solid #33516f;border-bottom:1px solid #33516f;text-align:center;}");
            sb.Append("th:last-child{border-right:none;}");
            // overflow-wrap:anywhere lets long descriptions and model names break inside words
            // rather than widen the fixed columns.
            sb.Append("td{padding:3px 3px;border-right:1px solid #d8e2ea;border-bottom:1px solid #d8e2ea;vertical-align:middle;word-wrap:break-word;overflow-wrap:anywhere;text-align:center;}");
            sb.Append("tbody tr:nth-child(even){background:#f5f9fc;} tbody tr:nth-child(odd){background:#ffffff;} tbody tr:last-child td{border-bottom:none;} tbody td:last-child{border-right:none;} .c{text-align:center;} .l{text-align:left;} .small{font-size:7pt;}");
            sb.Append(".rodape{margin-top:2mm;padding:2mm 0 0;border-top:1px solid #dde6ed;font-size:6.9pt;color:#6b8294;display:flex;justify-content:space-between;align-items:center;} .rodape .marca{font-weight:700;color:#0b6a8f;}");
            sb.Append("</style></head><body>");

            // A null collection becomes an empty one and null entries are dropped, so the count
            // below covers only rows that can be printed.
            List<CircuitoDimensionamentoItem> circuitos = (_itens ?? new ObservableCollection<CircuitoDimensionamentoItem>())
                .Where(i => i != null)
                .ToList();

            // With no circuits a single sheet is still emitted with one placeholder row, so the
            // sizing section is always present.
            if (circuitos.Count == 0)
            {
                IniciarPaginaHtml(sb, "DIMENSIONAMENTO", projeto, dataEmissao);
                sb.Append("<table><colgroup><col style='width:8%'><col style='width:10%'><col style='width:24%'><col style='width:11%'><col style='width:9%'><col style='width:10%'><col style='width:13%'><col style='width:15%'></colgroup>");
                sb.Append("<thead><tr><th>Circuito</th><th>Painel</th><th>Uso</th><th>Potência</th><th>Tensão</th><th>Ib</th><th>Disjuntor</th><th>Seção adotada</th></tr></thead><tbody>");
                LinhaHtml(sb,
                    "—",
                    "—",
                    "Nenhum circuito encontrado",
                    "—",
                    "—",
                    "—",
                    "—",
                    "—");
                FinalizarTabelaPaginaHtml(sb);
            }
            else
            {
                // Fifteen rows per sheet. With 40 circuits the offsets are 0, 15 and 30, giving
                // sheets of 15, 15 and 10 rows.
                for (int offset = 0; offset < circuitos.Count; offset += 15)
                {
                    IniciarPaginaHtml(sb, "DIMENSIONAMENTO", projeto, dataEmissao);

                    // Only sheets after the first get the continuation heading; the first relies
                    // on the page title alone.
                    if (offset > 0)
                    {
                        sb.Append("<h2>Continuação da tabela de dimensionamento</h2>");
                    }

                    sb.Append("<table><colgroup><col style='width:8%'><col style='width:10%'><col style='width:24%'><col style='width:11%'><col style='width:9%'><col style='width:10%'><col style='width:13%'><col style='width:15%'></colgroup>");
                    sb.Append("<thead><tr><th>Circuito</th><th>Painel</th><th>Uso</th><th>Potência</th><th>Tensão</th><th>Ib</th><th>Disjuntor</th><th>Seção adotada</th></tr></thead><tbody>");

                    foreach (CircuitoDimensionamentoItem i in circuitos.Skip(offset).Take(15))
                    {
                        // Values are passed in the order of the eight header cells above. A
                        // voltage of 0 or less prints as a dash; 220 prints as "220 V" and 127.5
                        // as "127.5 V", or "127,5 V" under a culture with a decimal comma.
                        LinhaHtml(sb,
                            FormatarCircuitoExibicao(i.Numero),
                            i.Painel,
                            i.Uso,
                            i.PotenciaTexto,
                            i.TensaoV > 0
                                ? i.TensaoV.ToString("0.##", CultureInfo.CurrentCulture) + " V"
                                : "—",
                            i.CorrenteTexto,
                            i.DisjuntorAdotadoTexto,
                            i.SecaoAdotadaTexto);
                    }

                    FinalizarTabelaPaginaHtml(sb);
                }
            }

            // Same null handling as the circuit list: a missing collection or null entries yield
            // no rows.
            List<BelravelAterramentoItem> aterramentos = (_aterramento ?? new ObservableCollection<BelravelAterramentoItem>())
                .Where(i => i != null)
                .ToList();

            // Disconnection rows come from ObterCurtoCircuitosParaRelatorio. The short-circuit and
            // protection tables below use the same source, each taking its own list from a
            // separate call.
            List<BelravelCurtoCircuitoItem> linhasDesligamentoPdf = ObterCurtoCircuitosParaRelatorio()
                .ToList();

            // Grounding and the first part of the disconnection table share this sheet. The
            // grounding table is closed by hand after its rows, and the FinalizarTabelaPaginaHtml
            // call after the disconnection table is the one that matches this IniciarPaginaHtml.
            IniciarPaginaHtml(sb, "ATERRAMENTO E DESLIGAMENTO", projeto, dataEmissao);
            sb.Append("<h2>Esquema de aterramento</h2>");
            sb.Append("<table><colgroup><col style='width:12%'><col style='width:12%'><col style='width:10%'><col style='width:10%'><col style='width:56%'></colgroup>");
            sb.Append("<thead><tr><th>Painel origem</th><th>Painel destino</th><th>Esquema</th><th>U0</th><th>Resultado</th></tr></thead><tbody>");

            if (aterramentos.Count == 0)
            {
                LinhaHtml(sb,
                    "—",
                    "—",
                    "—",
                    "—",
                    "Nenhuma configuração de aterramento encontrada");
            }
            else
            {
                // Every grounding row goes on this one sheet; this table is not split into pages.
                foreach (BelravelAterramentoItem a in aterramentos)
                {
                    LinhaHtml(sb,
                        a.PainelOrigem,
                        a.PainelDestino,
                        a.Esquema,
                        a.U0V > 0
                            ? a.U0V.ToString("0.##", CultureInfo.CurrentCulture) + " V"
                            : "—",
                        a.Resultado);
                }
            }

            // Closes only the grounding table and adds a line break. The page stays open for the
            // disconnection table that follows.
            sb.Append("</tbody></table><br/>");

            sb.Append("<h2>Desligamento dos circuitos</h2>");
            sb.Append("<table><colgroup><col style='width:9%'><col style='width:8%'><col style='width:18%'><col style='width:9%'><col style='width:9%'><col style='width:9%'><col style='width:9%'><col style='width:10%'><col style='width:19%'></colgroup>");
            sb.Append("<thead><tr><th>Painel</th><th>Circuito</th><th>Descrição</th><th>Comprimento</th><th>Seção F</th><th>Seção N</th><th>Seção PE</th><th>Z total</th><th>Resultado</th></tr></thead><tbody>");

            if (linhasDesligamentoPdf.Count == 0)
            {
                LinhaHtml(sb,
                    "—",
                    "—",
                    "Nenhum circuito encontrado",
                    "—",
                    "—",
                    "—",
                    "—",
                    "—",
                    "—");
            }
            else
            {
                // Only the first 12 disconnection rows are placed under the grounding table,
                // leaving room on that shared sheet. The rest continue from offset 12 below.
                foreach (BelravelCurtoCircuitoItem c in linhasDesligamentoPdf.Take(12))
                {
                    LinhaHtml(sb,
                        c.Painel,
                        FormatarCircuitoExibicao(c.Circuito),
                        c.Descricao,
                        c.ComprimentoTexto,
                        c.SecaoTexto,
                        c.SecaoNeutroTexto,
                        c.SecaoPeTexto,
                        c.ZTotalTexto,
                        c.ResultadoTempoDesligamento);
                }
            }

            FinalizarTabelaPaginaHtml(sb);

            // Starts at 12, where the shared sheet stopped, then takes 15 rows per sheet. With 30
            // rows the offsets are 12 and 27, so the continuation sheets hold rows 12–26 and
            // 27–29. With 12 rows or fewer the loop does not run.
            for (int offset = 12; offset < linhasDesligamentoPdf.Count; offset += 15)
            {
                IniciarPaginaHtml(sb, "ATERRAMENTO E DESLIGAMENTO", projeto, dataEmissao);
                sb.Append("<h2>Desligamento dos circuitos — continuação</h2>");
                sb.Append("<table><colgroup><col style='width:9%'><col style='width:8%'><col style='width:18%'><col style='width:9%'><col style='width:9%'><col style='width:9%'><col style='width:9%'><col style='width:10%'><col style='width:19%'></colgroup>");
                sb.Append("<thead><tr><th>Painel</th><th>Circuito</th><th>Descrição</th><th>Comprimento</th><th>Seção F</th><th>Seção N</th><th>Seção PE</th><th>Z total</th><th>Resultado</th></tr></thead><tbody>");

                foreach (BelravelCurtoCircuitoItem c in linhasDesligamentoPdf.Skip(offset).Take(15))
                {
                    LinhaHtml(sb,
                        c.Painel,
                        FormatarCircuitoExibicao(c.Circuito),
                        c.Descricao,
                        c.ComprimentoTexto,
                        c.SecaoTexto,
                        c.SecaoNeutroTexto,
                        c.SecaoPeTexto,
                        c.ZTotalTexto,
                        c.ResultadoTempoDesligamento);
                }

                FinalizarTabelaPaginaHtml(sb);
            }

            // A fresh list from the same source feeds the short-circuit section.
            List<BelravelCurtoCircuitoItem> curtos = ObterCurtoCircuitosParaRelatorio()
                .ToList();

            // An empty list still produces one sheet with a placeholder row, matching the sizing
            // section's behaviour.
            if (curtos.Count == 0)
            {
                IniciarPaginaHtml(sb, "CURTO-CIRCUITO", projeto, dataEmissao);
                sb.Append("<table><colgroup><col style='width:9%'><col style='width:8%'><col style='width:22%'><col style='width:9%'><col style='width:13%'><col style='width:11%'><col style='width:10%'><col style='width:18%'></colgroup>");
                sb.Append("<thead><tr><th>Painel</th><th>Circuito</th><th>Descrição</th><th>Tensão</th><th>Icc máx. aplicável</th><th>Icc mín.</th><th>Icn/Icu</th><th>Resultado</th></tr></thead><tbody>");
                LinhaHtml(sb,
                    "—",
                    "—",
                    "Nenhum circuito encontrado",
                    "—",
                    "—",
                    "—",
                    "—",
                    "—");
                FinalizarTabelaPaginaHtml(sb);
            }
            else
            {
                // Fifteen rows per sheet, as for sizing; the continuation heading is added from
                // the second sheet on.
                for (int offset = 0; offset < curtos.Count; offset += 15)
                {
                    IniciarPaginaHtml(sb, "CURTO-CIRCUITO", projeto, dataEmissao);

                    if (offset > 0)
                    {
                        sb.Append("<h2>Continuação da tabela de curto-circuito</h2>");
                    }

                    sb.Append("<table><colgroup><col style='width:9%'><col style='width:8%'><col style='width:22%'><col style='width:9%'><col style='width:13%'><col style='width:11%'><col style='width:10%'><col style='width:18%'></colgroup>");
                    sb.Append("<thead><tr><th>Painel</th><th>Circuito</th><th>Descrição</th><th>Tensão</th><th>Icc máx. aplicável</th><th>Icc mín.</th><th>Icn/Icu</th><th>Resultado</th></tr></thead><tbody>");

                    foreach (BelravelCurtoCircuitoItem i in curtos.Skip(offset).Take(15))
                    {
                        // The column labelled Icc máx. aplicável shows IccCriticaInterrupcaoTexto,
                        // and the Resultado column shows ResultadoInterrupcao. Both come next to
                        // the breaking capacity shown as Icn/Icu.
                        LinhaHtml(sb,
                            i.Painel,
                            FormatarCircuitoExibicao(i.Circuito),
                            i.Descricao,
                            i.TensaoTexto,
                            i.IccCriticaInterrupcaoTexto,
                            i.IccMinimaTexto,
                            i.CapacidadeInterrupcaoTexto,
                            i.ResultadoInterrupcao);
                    }

                    FinalizarTabelaPaginaHtml(sb);
                }
            }

#region PDF — CATÁLOGO / PROTEÇÕES

            // The protection table again takes its own list from ObterCurtoCircuitosParaRelatorio,
            // one row per circuit breaker.
            List<BelravelCurtoCircuitoItem> protecoesPdf = ObterCurtoCircuitosParaRelatorio()
                .ToList();

            if (protecoesPdf.Count == 0)
            {
                IniciarPaginaHtml(sb, "PROTEÇÕES", projeto, dataEmissao);
                sb.Append("<h2>Disjuntores / proteção termomagnética</h2>");
                sb.Append("<table><colgroup><col style='width:9%'><col style='width:9%'><col style='width:8%'><col style='width:9%'><col style='width:8%'><col style='width:13%'><col style='width:22%'><col style='width:10%'><col style='width:12%'></colgroup>");
                sb.Append("<thead><tr><th>Tipo</th><th>Painel</th><th>Circuito</th><th>In</th><th>Curva</th><th>Fabricante</th><th>Modelo</th><th>Icn/Icu</th><th>Status</th></tr></thead><tbody>");

                LinhaHtml(sb,
                    "—",
                    "—",
                    "—",
                    "—",
                    "—",
                    "—",
                    "Nenhum disjuntor encontrado",
                    "—",
                    "—");

                FinalizarTabelaPaginaHtml(sb);
            }
            else
            {
                // Eleven rows per sheet here. With 23 devices the offsets are 0, 11 and 22, giving
                // 11, 11 and 1 rows.
                for (int offset = 0; offset < protecoesPdf.Count; offset += 11)
                {
                    IniciarPaginaHtml(sb, "PROTEÇÕES", projeto, dataEmissao);

                    sb.Append(offset == 0
                        ? "<h2>Disjuntores / proteção termomagnética</h2>"
                        : "<h2>Disjuntores / proteção termomagnética — continuação</h2>");

                    sb.Append("<table><colgroup><col style='width:9%'><col style='width:9%'><col style='width:8%'><col style='width:9%'><col style='width:8%'><col style='width:13%'><col style='width:22%'><col style='width:10%'><col style='width:12%'></colgroup>");
                    sb.Append("<thead><tr><th>Tipo</th><th>Painel</th><th>Circuito</th><th>In</th><th>Curva</th><th>Fabricante</th><th>Modelo</th><th>Icn/Icu</th><th>Status</th></tr></thead><tbody>");

                    foreach (BelravelCurtoCircuitoItem p in protecoesPdf.Skip(offset).Take(11))
                    {
                        // Blank curve, manufacturer or model text prints as a dash, so empty
                        // catalogue fields show as visibly empty cells.
                        LinhaHtml(sb,
                            p.TipoCircuitoProtecao,
                            p.Painel,
                            FormatarCircuitoExibicao(p.Circuito),
                            p.DisjuntorNominalTexto,
                            string.IsNullOrWhiteSpace(p.CurvaDisjuntor) ? "—" : p.CurvaDisjuntor,
                            string.IsNullOrWhiteSpace(p.FabricanteDisjuntor) ? "—" : p.FabricanteDisjuntor,
                            string.IsNullOrWhiteSpace(p.ModeloDisjuntorExibicao) ? "—" : p.ModeloDisjuntorExibicao,
                            p.CapacidadeInterrupcaoTexto,
                            p.StatusModeloProtecao);
                    }

                    FinalizarTabelaPaginaHtml(sb);
                }
            }

            // Reads _curtosCircuitos directly, not ObterCurtoCircuitosParaRelatorio, with null
            // entries dropped. When it is empty, neither the IDR table nor a placeholder is
            // printed.
            List<BelravelCurtoCircuitoItem> idrsCircuitosPdf = (_curtosCircuitos ?? new ObservableCollection<BelravelCurtoCircuitoItem>())
                .Where(i => i != null)
                .ToList();

            if (idrsCircuitosPdf.Count > 0)
            {
                // Ten rows per sheet. The first sheet gets the plain heading and later ones the
                // continuation heading.
                for (int offset = 0; offset < idrsCircuitosPdf.Count; offset += 10)
                {
                    IniciarPaginaHtml(sb, "PROTEÇÕES", projeto, dataEmissao);

                    sb.Append(offset == 0
                        ? "<h2>IDR dos circuitos terminais</h2>"
                        : "<h2>IDR dos circuitos terminais — continuação</h2>");

                    sb.Append("<table><colgroup><col style='width:10%'><col style='width:8%'><col style='width:18%'><col style='width:8%'><col style='width:12%'><col style='width:12%'><col style='width:10%'><col style='width:10%'><col style='width:12%'></colgroup>");
                    sb.Append("<thead><tr><th>Painel</th><th>Circuito</th><th>Descrição</th><th>Usar IDR</th><th>Modo / grupo</th><th>Corrente</th><th>Sensibilidade</th><th>Tipo / classe</th><th>Modelo</th></tr></thead><tbody>");

                    foreach (BelravelCurtoCircuitoItem i in idrsCircuitosPdf.Skip(offset).Take(10))
                    {
                        LinhaHtml(sb,
                            i.Painel,
                            FormatarCircuitoExibicao(i.Circuito),
                            i.Descricao,
                            i.IdrCircuitoUsoTexto,
                            i.IdrCircuitoModoTexto,
                            i.IdrCircuitoCorrenteRequeridaTexto,
                            i.IdrTtTexto,
                            i.IdrCircuitoClasseTexto,
                            i.IdrCircuitoModeloTexto);
                    }

                    FinalizarTabelaPaginaHtml(sb);
                }
            }

            // Panel-level DPS and main IDR data both come from _configuracoesDps, with nulls
            // dropped.
            List<BelravelDpsPainelItem> dpsPainelPdf = (_configuracoesDps ?? new ObservableCollection<BelravelDpsPainelItem>())
                .Where(i => i != null)
                .ToList();

            // The DPS table and the main IDR table both read this one list. They are therefore
            // both printed or both omitted, and both page at 10 panels per sheet.
            if (dpsPainelPdf.Count > 0)
            {
                for (int offset = 0; offset < dpsPainelPdf.Count; offset += 10)
                {
                    IniciarPaginaHtml(sb, "PROTEÇÕES", projeto, dataEmissao);

                    sb.Append(offset == 0
                        ? "<h2>DPS dos painéis</h2>"
                        : "<h2>DPS dos painéis — continuação</h2>");

                    sb.Append("<table><colgroup><col style='width:12%'><col style='width:8%'><col style='width:10%'><col style='width:10%'><col style='width:10%'><col style='width:10%'><col style='width:12%'><col style='width:14%'><col style='width:14%'></colgroup>");
                    sb.Append("<thead><tr><th>Painel</th><th>Usar DPS</th><th>Classe</th><th>Uc</th><th>In</th><th>Imax</th><th>Polos</th><th>Fabricante</th><th>Modelo</th></tr></thead><tbody>");

                    foreach (BelravelDpsPainelItem p in dpsPainelPdf.Skip(offset).Take(10))
                    {
                        LinhaHtml(sb,
                            p.Painel,
                            p.StatusTexto,
                            p.TipoTexto,
                            p.UcTexto,
                            p.InTexto,
                            p.ImaxTexto,
                            p.PolosDpsNecessariosTexto,
                            string.IsNullOrWhiteSpace(p.FabricanteDpsCatalogo) ? "—" : p.FabricanteDpsCatalogo,
                            string.IsNullOrWhiteSpace(p.ModeloDpsCatalogo) ? "—" : p.ModeloDpsCatalogo);
                    }

                    FinalizarTabelaPaginaHtml(sb);
                }

                // A second pass over the same panels starts a new run of sheets after all the DPS
                // sheets, so the two tables are never mixed on one sheet.
                for (int offset = 0; offset < dpsPainelPdf.Count; offset += 10)
                {
                    IniciarPaginaHtml(sb, "PROTEÇÕES", projeto, dataEmissao);

                    sb.Append(offset == 0
                        ? "<h2>IDR principal dos painéis</h2>"
                        : "<h2>IDR principal dos painéis — continuação</h2>");

                    sb.Append("<table><colgroup><col style='width:12%'><col style='width:9%'><col style='width:12%'><col style='width:12%'><col style='width:11%'><col style='width:12%'><col style='width:14%'><col style='width:18%'></colgroup>");
                    sb.Append("<thead><tr><th>Painel</th><th>Usar IDR</th><th>Corrente</th><th>Sensibilidade</th><th>Polos</th><th>Tipo / classe</th><th>Fabricante</th><th>Modelo</th></tr></thead><tbody>");

                    foreach (BelravelDpsPainelItem p in dpsPainelPdf.Skip(offset).Take(10))
                    {
                        // Blank IDR manufacturer text prints as a dash. The model column uses
                        // ModeloIdrCatalogoTexto as given, without that substitution.
                        LinhaHtml(sb,
                            p.Painel,
                            p.IdrPrincipalStatusTexto,
                            p.IdrPrincipalCorrenteTexto,
                            p.IdrPrincipalSensibilidadeTexto,
                            p.PolosIdrNecessariosTexto,
                            p.TipoClasseIdrRequeridaTexto,
                            string.IsNullOrWhiteSpace(p.FabricanteIdrCatalogo) ? "—" : p.FabricanteIdrCatalogo,
                            p.ModeloIdrCatalogoTexto);
                    }

                    FinalizarTabelaPaginaHtml(sb);
                }
            }

            #endregion

            #region PDF — TABELA DE SELETIVIDADE

            // Selectivity rows are read from _seletividades with null entries dropped; a null
            // collection counts as empty.
            List<BelravelSelectividadeItem> selRows = (_seletividades ?? new ObservableCollection<BelravelSelectividadeItem>())
                .Where(i => i != null)
                .ToList();
            if (selRows.Count == 0)
            {
                IniciarPaginaHtml(sb, "SELETIVIDADE", projeto, dataEmissao);
                sb.Append("<table><colgroup><col style='width:11%'><col style='width:9%'><col style='width:8%'><col style='width:17%'><col style='width:18%'><col style='width:18%'><col style='width:9%'><col style='width:10%'></colgroup>");
                sb.Append("<thead><tr><th>Nível</th><th>Painel</th><th>Circuito</th><th>Descrição</th><th>Modelo montante</th><th>Modelo jusante</th><th>Icc local</th><th>Resultado</th></tr></thead><tbody>");
                LinhaHtml(sb, "—", "—", "—", "Nenhum item de seletividade encontrado", "—", "—", "—", "—");
                FinalizarTabelaPaginaHtml(sb);
            }
            else
            {
                // Eight rows per sheet, fewer than the other tables. Seventeen items give offsets
                // 0, 8 and 16, that is 8, 8 and 1 rows.
                for (int offset = 0; offset < selRows.Count; offset += 8)
                {
                    IniciarPaginaHtml(sb, "SELETIVIDADE", projeto, dataEmissao);
                    if (offset > 0)
                    {
                        sb.Append("<h2>Continuação da tabela de seletividade</h2>");
                    }
                    sb.Append("<table><colgroup><col style='width:11%'><col style='width:9%'><col style='width:8%'><col style='width:17%'><col style='width:18%'><col style='width:18%'><col style='width:9%'><col style='width:10%'></colgroup>");
                    sb.Append("<thead><tr><th>Nível</th><th>Painel</th><th>Circuito</th><th>Descrição</th><th>Modelo montante</th><th>Modelo jusante</th><th>Icc local</th><th>Resultado</th></tr></thead><tbody>");
                    foreach (BelravelSelectividadeItem i in selRows.Skip(offset).Take(8))
                    {
                        // Null results become empty strings, so the trimming and normalization
                        // below do not fail on null.
                        string resultadoSeletividadePdf = i.Resultado ?? string.Empty;
                        string resultadoGenericoPdf = i.ResultadoGenerico ?? string.Empty;
                        // Trimming, invariant uppercasing, FormD decomposition and removing
                        // non-spacing marks strip accents. "Não conforme" therefore becomes "NAO
                        // CONFORME" and matches the prefix tested below.
                        string resultadoGenericoNormalizadoPdf = new string(resultadoGenericoPdf.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD).Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());
                        string resultadoSeletividadeNormalizadoPdf = resultadoSeletividadePdf.Trim().ToUpperInvariant().Normalize(NormalizationForm.FormD);
                        resultadoSeletividadeNormalizadoPdf = new string(resultadoSeletividadeNormalizadoPdf.Where(ch => CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark).ToArray());

                        // When the generic criterion fails but the selectivity result does not
                        // already say non-conforming, the generic result is appended so the
                        // failure shows in the printed row. For example, "Conforme" with generic
                        // "Não conforme" prints "Conforme | Critério genérico: Não conforme", and
                        // an empty result prints only the generic part. The unnormalized text is
                        // what gets printed.
                        if (resultadoGenericoNormalizadoPdf.StartsWith("NAO CONFORME") && !resultadoSeletividadeNormalizadoPdf.StartsWith("NAO CONFORME"))
                        {
                            resultadoSeletividadePdf = (string.IsNullOrWhiteSpace(resultadoSeletividadePdf) ? string.Empty : resultadoSeletividadePdf + " | ") + "Critério genérico: " + resultadoGenericoPdf;
                        }

                        LinhaHtml(sb,
                            i.NivelCoordenacao,
                            i.Painel,
                            FormatarCircuitoExibicao(i.Circuito),
                            i.Descricao,
                            string.IsNullOrWhiteSpace(i.ModeloMontante) ? "—" : i.ModeloMontante,
                            string.IsNullOrWhiteSpace(i.ModeloJusante) ? "—" : i.ModeloJusante,
                            i.IccTexto,
                            resultadoSeletividadePdf);
                    }
                    // Each selectivity sheet is closed before the next offset opens a new one.
                    FinalizarTabelaPaginaHtml(sb);
                }
            }

            #endregion

            // Closes the body and html opened at the start of the style block; the string is
            // complete only after this append.
            sb.Append("</body></html>");
            return sb.ToString();
        }

#endregion
    }
}
