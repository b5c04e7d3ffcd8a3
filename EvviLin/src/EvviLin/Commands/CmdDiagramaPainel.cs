/*
 * Part of a manual-transaction Revit command class that supplies shared pieces for drawing panel
 * single-line diagrams: constants for family names, extensible-storage field names and row tags,
 * and millimetre layout positions; a helper that reads an element id as an int; a progress window;
 * and the handling of spare circuits. The progress window runs on its own STA thread.
 * BelravelUnifilarProgressStart creates it, BelravelUnifilarProgressUpdate feeds it and
 * BelravelUnifilarProgressClose tears it down; the three share the window and thread fields. Spare
 * circuits flow from LerReservasPainel, which reads them from the panel's storage, into
 * MesclarCircuitosComReservas, which merges them with the real circuits for the diagram only.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdDiagramaPainel : IExternalCommand
    {
        /// <summary>
        /// Multiply a millimetre value by this to get feet, Revit's internal length unit; for
        /// example 304.8 mm gives 1.0 ft.
        /// </summary>
        private const double MM_TO_FT = 1.0 / 304.8;

        private const string DRAFTING_VIEW_PREFIX = "UNIFILAR_";

        /// <summary>
        /// Each family name below has a file-name constant that is the same text plus ".rfa", so
        /// the two lists must be edited together.
        /// </summary>
        private const string FAMILY_DI_NAME = "BELRAVEL_Diagrama";
        private const string FAMILY_WIRE_NAME = "BELRAVELFiacao";
        private const string FAMILY_ENTRY_NAME = "Unifilar_Medidor de Entrada Principal(BELRAVEL)";
        private const string FAMILY_QDC_HEAD_NAME = "Unifilar_QDC_BELRAVEL";
        private const string FAMILY_IDR_NAME = "Unifilar_IDR_BELRAVEL";
        private const string FAMILY_IDR_PRINCIPAL_NAME = "Unifilar_IDR_Principal_BELRAVEL";
        private const string FAMILY_MED_DPS_NAME = "DPS_BELRAVEL";

        private const string FAMILY_DI_FILE_NAME    = "BELRAVEL_Diagrama.rfa";
        private const string FAMILY_WIRE_FILE_NAME  = "BELRAVELFiacao.rfa";
        private const string FAMILY_ENTRY_FILE_NAME = "Unifilar_Medidor de Entrada Principal(BELRAVEL).rfa";
        private const string FAMILY_QDC_HEAD_FILE_NAME = "Unifilar_QDC_BELRAVEL.rfa";
        private const string FAMILY_IDR_FILE_NAME      = "Unifilar_IDR_BELRAVEL.rfa";
        private const string FAMILY_IDR_PRINCIPAL_FILE_NAME = "Unifilar_IDR_Principal_BELRAVEL.rfa";
        private const string FAMILY_MED_DPS_FILE_NAME  = "DPS_BELRAVEL.rfa";

        private const string BELRAVEL_DIMENSIONAMENTO_FIELD = "DadosTipoCabo";
        private const string BELRAVEL_DIMENSIONAMENTO_META = "BELRAVEL_CABO_V1";
        /// <summary>
        /// Rows in this field are newline-separated and pipe-delimited, and each row starts with
        /// the tag below; LerReservasPainel skips rows carrying any other tag.
        /// </summary>
        private const string BELRAVEL_RESERVAS_PAINEL_FIELD = "Dados";
        private const string BELRAVEL_RESERVAS_PAINEL_META = "BELRAVEL_RESERVAS_V1";
        private const string BELRAVEL_RESERVA_NATIVA_NOTA = "BELRAVEL_RESERVA_V1";
        private const string BELRAVEL_CURTO_CIRCUITO_FIELD = "DadosCurtoCircuito";
        private const string BELRAVEL_CURTO_CIRCUITO_META_V5 = "BELRAVEL_CURTO_CIRCUITO_V5";
        private const string BELRAVEL_CURTO_CIRCUITO_META_V4 = "BELRAVEL_CURTO_CIRCUITO_V4";
        private const string BELRAVEL_CURTO_CIRCUITO_META_V3 = "BELRAVEL_CURTO_CIRCUITO_V3";
        private const string BELRAVEL_CURTO_CIRCUITO_META_V2 = "BELRAVEL_CURTO_CIRCUITO_V2";
        private const string BELRAVEL_IDR_FIELD = "DadosProtecaoIdr";
        private const string BELRAVEL_IDR_META = "BELRAVEL_IDR_V1";
        private const string BELRAVEL_IDR_PRINCIPAL_FIELD = "DadosIdrPrincipal";
        private const string BELRAVEL_IDR_PRINCIPAL_META = "BELRAVEL_IDR_PRINCIPAL_V3";
        private const string BELRAVEL_IDR_PRINCIPAL_META_V2 = "BELRAVEL_IDR_PRINCIPAL_V2";
        private const string BELRAVEL_IDR_PRINCIPAL_META_V1 = "BELRAVEL_IDR_PRINCIPAL_V1";
        private const string BELRAVEL_DPS_COMPLETO_FIELD = "DadosDpsCompleto";
        private const string BELRAVEL_DPS_COMPLETO_META_V3 = "BELRAVEL_DPS_COMPLETO_V3";
        private const string BELRAVEL_DPS_COMPLETO_META_V2 = "BELRAVEL_DPS_COMPLETO_V2";
        
        // Layout base do unifilar, em milímetros.
        private const double ORIGIN_Y_MM = 430.0;
        private const double ROW_STEP_MM = 150.0;
        private const double SHARED_BLOCK_VERTICAL_GAP_MM = 75.0;

        private const double FRAME_LEFT_MM = 0.0;
        private const double FRAME_TOP_MM = 505.0;
        private const double FRAME_RIGHT_MM = 980.0;
        private const double FRAME_BOTTOM_EXTRA_MM = 40.0;

        private const double TITLE_X_MM = 70.0;
        private const double TITLE_Y_MM = 580.0;
        private const double SUBTITLE_Y_MM = 540.0;

        private const double X_HEAD_BASE_MM = -902.0;
        private const double X_ENTRY_HEAD_MM = 155.0;
        private const double X_QDC_HEAD_MM = -184.0;
        private const double X_IDR_HEAD_MM = -148.0;
        private const double X_IDR_BYPASS_START_MM = -184.0;
        private const double X_IDR_BYPASS_END_MM = 27.0;
        private const double Y_HEAD_MM = 424.0;
        private const double MED_DPS_OFFSET_FROM_ENTRY_MAX_X_MM = 135.0;
        private const double MED_IDR_OFFSET_FROM_ENTRY_MAX_X_MM = 23.0;
        private const double X_BUS_MM = 27.0;
        private const double X_DJ_TEXT_MM = 18.0;
        private const double DJ_RAMAL_OFFSET_X_MM = 0.0;
        private const double X_LINE_START_MM = 27.0;
        private const double X_LINE_END_MM = 690.0;
        private const double X_CIRCUIT_NO_MM = 500.0;
        private const double X_PHASE_BAR_MM = 478.0;
        private const double X_CABLE_MM = 480.0;
        private const double X_POWER_MM = 550.0;
        private const double X_PHASE_TEXT_MM = 620.0;
        private const double X_DESC_BOX_MM = 690.0;
        private const double DESC_BOX_WIDTH_MM = 720.0;
        private const double DESC_BOX_HEIGHT_MM = 35.0;
        private const double X_DESC_TEXT_MM = 720.0;
        private const double DESC_TEXT_WIDTH_MM = 250.0;

        // Lote sequencial: evita que vários UNIFILAR_* sejam
        // iniciados/atualizados ao mesmo tempo pelo botão Gerar BELRAVEL.
        private bool _belravelBatchRunning;

        // Lote sequencial: pergunta uma única vez no próprio lote
        // se as famílias BELRAVEL devem ser atualizadas antes dos unifilares.
        private bool _belravelBatchPreflightApproved;
        private bool _belravelBatchUpdateDecisionReady;

        // Progresso técnico do Gerar BELRAVEL em uma janela separada.
        // Guardada como object: um campo de tipo WPF impede carregar a classe onde não há WPF.
        private object _belravelUnifilarProgressWindow;
        /// <summary>
        /// The thread that owns the progress window's Dispatcher loop; Start sets it and Close
        /// clears it.
        /// </summary>
        private System.Threading.Thread _belravelUnifilarProgressThread;

        // Compatível com Revit 2024 e 2026: algumas APIs retornam ElementId.Value (Int64),
        // outras retornam ElementId.IntegerValue. Não usar .IntegerValue direto em código
        // que possa compilar no 2026.
        private static int BelravelIdInt(ElementId id)
        {
            // Any failure inside, including the outer null check, ends at the shared return of -1.
            try
            {
                if (id == null || id == ElementId.InvalidElementId)
                    return -1;

                try
                {
                    // Value is tried first. For an id above int.MaxValue, Convert.ToInt32 throws
                    // OverflowException; that is swallowed and the IntegerValue route is tried
                    // next, and if that also fails the result is -1. Example: a Value of 12345L
                    // returns 12345.
                    var pValue = typeof(ElementId).GetProperty("Value");
                    if (pValue != null)
                    {
                        var valueObj = pValue.GetValue(id, null);
                        if (valueObj != null)
                            return Convert.ToInt32(valueObj);
                    }
                }
                catch { }

                try
                {
                    var pIntegerValue = typeof(ElementId).GetProperty("IntegerValue");
                    if (pIntegerValue != null)
                    {
                        var valueObj = pIntegerValue.GetValue(id, null);
                        if (valueObj != null)
                            return Convert.ToInt32(valueObj);
                    }
                }
                catch { }
            }
            catch { }

            return -1;
        }

        private void BelravelUnifilarProgressStart(string etapa, string detalhe)
        {
            try
            {
                // Closing first means a second Start never leaves an earlier window and thread
                // running unreferenced.
                BelravelUnifilarProgressClose();

                // Signalled by the window thread once the window is shown, or on failure, so the
                // caller never waits on a thread that died.
                System.Threading.ManualResetEvent ready = new System.Threading.ManualResetEvent(false);

                // A janela é criada dentro do seu próprio Dispatcher, em uma thread STA separada.
                _belravelUnifilarProgressThread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        BelravelUnifilarProgressWindow win = new BelravelUnifilarProgressWindow();
                        // Assigned from the window thread, so the calling thread only sees it
                        // after the wait below; if that wait times out, later updates find null
                        // and do nothing.
                        _belravelUnifilarProgressWindow = win;
                        win.Show();
                        ready.Set();
                        // Runs the message loop that keeps the window alive and responsive; it
                        // returns only when Close shuts this Dispatcher down.
                        System.Windows.Threading.Dispatcher.Run();
                    }
                    catch
                    {
                        try { ready.Set(); } catch { }
                    }
                });

                _belravelUnifilarProgressThread.IsBackground = true;
                // WPF windows need a single-threaded apartment, and this must be set before Start.
                _belravelUnifilarProgressThread.SetApartmentState(System.Threading.ApartmentState.STA);
                _belravelUnifilarProgressThread.Start();

                // Waits at most 800 ms, so a window that is slow or fails to appear delays Revit
                // only briefly.
                try { ready.WaitOne(800); } catch { }

                // The window opens at 1% with the caller's stage texts.
                BelravelUnifilarProgressUpdate(1, etapa, detalhe);
            }
            catch
            {
                _belravelUnifilarProgressWindow = null;
                _belravelUnifilarProgressThread = null;
            }
        }

        private void BelravelUnifilarProgressUpdate(int percentual, string etapa, string detalhe)
        {
            try
            {
                BelravelUnifilarProgressWindow win = _belravelUnifilarProgressWindow as BelravelUnifilarProgressWindow;
                if (win == null)
                    return;

                // Clamps the value, so 150 becomes 100 and -5 becomes 0; null texts are passed on
                // as empty strings.
                percentual = Math.Max(0, Math.Min(100, percentual));
                win.BelravelUpdate(percentual, etapa ?? string.Empty, detalhe ?? string.Empty);
            }
            catch
            {
                // Se a janela auxiliar falhar, o Revit deve continuar o processamento normalmente.
            }
        }

        private void BelravelUnifilarProgressClose()
        {
            // Holds the thread outside the try so the join below still runs after a failure while
            // closing the window.
            System.Threading.Thread threadRef = null;
            try
            {
                BelravelUnifilarProgressWindow win = _belravelUnifilarProgressWindow as BelravelUnifilarProgressWindow;
                threadRef = _belravelUnifilarProgressThread;
                // Both fields are cleared before closing, so Update calls made during or after
                // shutdown find no window and return.
                _belravelUnifilarProgressWindow = null;
                _belravelUnifilarProgressThread = null;

                if (win != null)
                {
                    Action closeAction = () =>
                    {
                        try { win.Close(); } catch { }
                        try
                        {
                            // When run through win.Dispatcher.Invoke, CurrentDispatcher is the
                            // window thread's own Dispatcher. Shutting it down ends
                            // Dispatcher.Run, and the thread can then finish.
                            System.Windows.Threading.Dispatcher.CurrentDispatcher
                                .BeginInvokeShutdown(System.Windows.Threading.DispatcherPriority.Background);
                        }
                        catch { }
                    };

                    try
                    {
                        // Closing must happen on the window's own thread; from any other thread
                        // the action is marshalled there.
                        if (win.Dispatcher != null && !win.Dispatcher.CheckAccess())
                            win.Dispatcher.Invoke(closeAction);
                        else
                            closeAction();
                    }
                    catch
                    {
                        try { win.Close(); } catch { }
                    }
                }
            }
            catch
            {
                _belravelUnifilarProgressWindow = null;
                _belravelUnifilarProgressThread = null;
            }

            try
            {
                // A thread that joined itself would never return, so the join is skipped when
                // Close runs on the window thread. Elsewhere it waits up to 700 ms for the thread
                // to end.
                if (threadRef != null && threadRef.IsAlive
                    && System.Threading.Thread.CurrentThread.ManagedThreadId != threadRef.ManagedThreadId)
                {
                    threadRef.Join(700);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lê reservas gravadas no campo Dados do armazenamento estendido do quadro.
        /// Não altera o quadro. Em caso de falha, retorna lista vazia.
        /// </summary>
        private static List<BelravelReservaCircuito> LerReservasPainel(Element panel)
        {
            List<BelravelReservaCircuito> result = new List<BelravelReservaCircuito>();
            try
            {
                if (panel == null)
                    return result;

                // No schema, no entity, or an empty field all give an empty list rather than an
                // error.
                Schema schema = Schema.Lookup(BELRAVEL_RESERVAS_PAINEL_SCHEMA_GUID);
                if (schema == null)
                    return result;

                Entity entity = panel.GetEntity(schema);
                if (entity == null || !entity.IsValid())
                    return result;

                string raw = string.Empty;
                try { raw = entity.Get<string>(BELRAVEL_RESERVAS_PAINEL_FIELD); }
                catch { raw = string.Empty; }

                if (string.IsNullOrWhiteSpace(raw))
                    return result;

                // Row layout is tag|circuit|poles|amps|escaped description. Example:
                // "BELRAVEL_RESERVAS_V1|12|2|20|RESERVA%20A" gives circuit "12", 2 poles, 20 A and
                // description "RESERVA A". Rows with fewer than five fields are skipped, and extra
                // fields are ignored.
                string[] rows = raw.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string row0 in rows)
                {
                    // A bad row is skipped on its own without dropping the rows already read.
                    try
                    {
                        string[] p = row0.Split('|');
                        if (p.Length < 5)
                            continue;
                        if (!string.Equals(p[0], BELRAVEL_RESERVAS_PAINEL_META, StringComparison.OrdinalIgnoreCase))
                            continue;

                        int polos;
                        // An unparsable pole count becomes 1 and unparsable amps become 0; the
                        // pole count is then clamped to 1–3, so 5 becomes 3 and 0 becomes 1.
                        if (!int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out polos))
                            polos = 1;

                        double amp;
                        if (!double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out amp))
                            amp = 0.0;

                        string desc = "RESERVA";
                        // The description is stored URI-escaped because it may contain the pipe
                        // delimiter. A failed unescape or a blank result falls back to "RESERVA".
                        try { desc = Uri.UnescapeDataString(p[4] ?? string.Empty); } catch { }
                        if (string.IsNullOrWhiteSpace(desc)) desc = "RESERVA";

                        result.Add(new BelravelReservaCircuito
                        {
                            Circuito = (p[1] ?? string.Empty).Trim(),
                            Polos = Math.Max(1, Math.Min(3, polos)),
                            DisjuntorA = amp,
                            Descricao = desc.Trim()
                        });
                    }
                    catch { }
                }
            }
            catch { }

            // Sorted by the two parts of ParseCircuitNumberKey, the same key that
            // MesclarCircuitosComReservas uses.
            return result
                .OrderBy(r => ParseCircuitNumberKey(r.Circuito).Item1)
                .ThenBy(r => ParseCircuitNumberKey(r.Circuito).Item2)
                .ToList();
        }

        private static bool SistemaEhReservaBelravelNativa(ElectricalSystem es)
        {
            try
            {
                if (es == null)
                    return false;

                // A failure reading CircuitType is ignored, and the check falls through to the
                // notes test.
                try
                {
                    if (es.CircuitType == CircuitType.Spare)
                        return true;
                }
                catch { }

                Parameter pNotes = es.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM);
                if (pNotes != null)
                {
                    // Notes are read as text when stored as a string, and otherwise as the
                    // parameter's formatted value. A match is a case-insensitive substring, so the
                    // tag may sit anywhere inside longer notes.
                    string notes = pNotes.StorageType == StorageType.String
                        ? pNotes.AsString()
                        : pNotes.AsValueString();

                    if (!string.IsNullOrWhiteSpace(notes) &&
                        notes.IndexOf(BELRAVEL_RESERVA_NATIVA_NOTA, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            catch { }

            return false;
        }

        private static string FasesTextoReserva(int polos)
        {
            // Pole counts above 3 still give "ABC", and 1, 0 or negatives give "A".
            if (polos >= 3) return "ABC";
            if (polos == 2) return "AB";
            return "A";
        }

        /// <summary>
        /// Mantém ordenação numérica dos reais e insere reservas apenas para o diagrama.
        /// Não cria eletrodutos/Conductors e não altera a carga elétrica.
        /// </summary>
        private static List<CircuitData> MesclarCircuitosComReservas(List<CircuitData> circuitosReais, IEnumerable<BelravelReservaCircuito> reservas)
        {
            List<CircuitData> all = new List<CircuitData>();
            try
            {
                // Null real circuits are dropped. Spares with a blank circuit number are skipped,
                // because they could not be placed in the ordering.
                if (circuitosReais != null)
                    all.AddRange(circuitosReais.Where(c => c != null));

                foreach (BelravelReservaCircuito r in (reservas ?? Enumerable.Empty<BelravelReservaCircuito>()))
                {
                    if (r == null || string.IsNullOrWhiteSpace(r.Circuito))
                        continue;

                    // Spares get a null System and IsReserva set to true, which is what separates
                    // them from real circuits. They have no cable, power or distribution text.
                    // IdrConfigurado is true with UsaIdr false, so no IDR is shown for them.
                    all.Add(new CircuitData
                    {
                        System = null,
                        CircuitNumber = r.Circuito.Trim(),
                        Description = string.IsNullOrWhiteSpace(r.Descricao) ? "RESERVA" : r.Descricao.Trim(),
                        Breaker = r.DisjuntorA > 0.0001
                            ? ("C " + r.DisjuntorA.ToString("0.##", CultureInfo.CurrentCulture) + " A - 3 kA")
                            : "-",
                        Cable = string.Empty,
                        GroundCable = string.Empty,
                        DistributionSystem = string.Empty,
                        Power = string.Empty,
                        Phases = FasesTextoReserva(r.Polos),
                        IsReserva = true,
                        ReservaPolos = Math.Max(1, Math.Min(3, r.Polos)),
                        ReservaDisjuntorA = r.DisjuntorA,
                        IdrConfigurado = true,
                        UsaIdr = false
                    });
                }
            }
            catch { }

            // The raw circuit text breaks ties when both key parts are equal, so equal keys still
            // come out in a stable order. If an exception stops the merge, the entries already
            // added are still sorted and returned.
            return all
                .OrderBy(c => ParseCircuitNumberKey(c != null ? c.CircuitNumber : string.Empty).Item1)
                .ThenBy(c => ParseCircuitNumberKey(c != null ? c.CircuitNumber : string.Empty).Item2)
                .ThenBy(c => c != null ? c.CircuitNumber ?? string.Empty : string.Empty)
                .ToList();
        }
    }
}
