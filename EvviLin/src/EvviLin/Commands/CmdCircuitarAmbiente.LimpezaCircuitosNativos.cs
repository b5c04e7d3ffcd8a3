/*
 * Deletes the native Revit electrical power circuits that reach the devices in a set of spaces
 * and, if the user opts in, also clears the lighting command ids on luminaires and on lighting
 * control devices. It then fills a result object with counts and a report text. It first gathers
 * the devices of the spaces and widens their ids with hosts and one level of subcomponents. It
 * then looks up the power systems that contain those ids and stops early if there are none, after
 * which optional confirmation dialogs decide the scope. A single transaction does every deletion
 * and parameter edit; after commit the method checks what is left, may run a second transaction on
 * lighting control devices, rebuilds the affected panel schedules and writes the report. The order
 * matters: panels and old ids are read while the systems still exist, and each stage adds to the
 * same result object that the later stages and the report read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using System.Xml.Serialization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Data;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Architecture;
using Microsoft.Win32;



namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// When confirmar is false no dialog is shown and limparIdsLuminarias stays false, so only
        /// power circuits, the circuit and panel text parameters and the panel reservations are
        /// handled. Every return path, including the outer catch, sets Relatorio, and counters that
        /// were not reached keep the values the result object starts with.
        /// </summary>
        private static ResultadoLimpezaCircuitosAmbiente LimparCircuitosNativosDosAmbientesSelecionados(
            Document doc,
            List<Space> spaces,
            bool confirmar)
        {
            // Created outside the try so the outer catch can still write the error text into it
            // and the final return hands it back.
            ResultadoLimpezaCircuitosAmbiente resultado = new ResultadoLimpezaCircuitosAmbiente();

            try
            {
                // A null document, a null list or an empty list all end here before anything is
                // read or changed.
                if (doc == null || spaces == null || spaces.Count == 0)
                {
                    resultado.Relatorio = "Nenhum ambiente selecionado.";
                    return resultado;
                }

                resultado.Ambientes = spaces.Count;

                // The third argument is passed as an empty string, and null entries are dropped so
                // the Count used for Dispositivos matches the items the later loops work on.
                List<CircuitarDispositivoItem> dispositivos = ColetarDispositivosDosAmbientes(doc, spaces, string.Empty)
                    .Where(i => i != null)
                    .ToList();

                resultado.Dispositivos = dispositivos.Count;

                if (dispositivos.Count == 0)
                {
                    resultado.Relatorio = "Nenhum dispositivo elétrico foi encontrado nos ambientes selecionados.";
                    return resultado;
                }

                // A HashSet keeps each integer id once. For example, a device whose ElementIdInt
                // and ElementoPrincipalIdInt are both 101 adds 101 only once, while ids of zero or
                // below are treated as absent and never added.
                HashSet<int> idsParaPesquisa = new HashSet<int>();

                foreach (CircuitarDispositivoItem item in dispositivos)
                {
                    try
                    {
                        if (item.ElementIdInt > 0)
                            idsParaPesquisa.Add(item.ElementIdInt);

                        if (item.ElementoPrincipalIdInt > 0)
                            idsParaPesquisa.Add(item.ElementoPrincipalIdInt);
                    }
                    catch { }
                }

                // The loop walks a ToList snapshot because it adds subcomponent ids to the same
                // set, and changing a HashSet while it is being enumerated throws. Because of the
                // snapshot, the children that get added are not expanded again, so only one level
                // of subcomponents is gathered.
                foreach (int hostId in idsParaPesquisa.ToList())
                {
                    try
                    {
                        // Only FamilyInstance elements have subcomponents here; any other element
                        // type, or an id that no longer resolves, is skipped.
                        FamilyInstance host = doc.GetElement(CriarElementIdCompat(hostId)) as FamilyInstance;

                        if (host == null)
                            continue;

                        ICollection<ElementId> childIds = host.GetSubComponentIds();

                        if (childIds == null)
                            continue;

                        foreach (ElementId childId in childIds)
                        {
                            int childIdInt = BelravelIdInt(childId);

                            if (childIdInt > 0)
                                idsParaPesquisa.Add(childIdInt);
                        }
                    }
                    catch { }
                }

                // Turns the integer ids back into ElementId values and drops any that come out
                // null or as InvalidElementId before the power system lookup.
                List<ElementId> idsUnicos = idsParaPesquisa
                    .Where(id => id > 0)
                    .Select(id => CriarElementIdCompat(id))
                    .Where(id =>
                        id != null &&
                        id != ElementId.InvalidElementId)
                    .ToList();

                IEnumerable<ElectricalSystem> sistemasBase =
                    EncontrarSistemasDePotenciaContendoIds(doc, idsUnicos)
                    .Where(s => s != null);

                // Grouping by integer id and keeping the first of each group removes duplicates
                // when the same system is returned for several device ids.
                List<ElectricalSystem> sistemasEncontrados = sistemasBase
                    .GroupBy(s => BelravelIdInt(s.Id))
                    .Select(g => g.First())
                    .ToList();

                resultado.SistemasEncontrados = sistemasEncontrados.Count;

                // Diagnóstico antes da limpeza.
                foreach (CircuitarDispositivoItem itemCircuitoAntigo in dispositivos)
                {
                    try
                    {
                        // Diagnostics before the cleanup are written only for lighting items and
                        // lighting control items; every other device is skipped.
                        if (itemCircuitoAntigo == null || (!ItemEhIluminacao(itemCircuitoAntigo) && !ItemEhComandoDeIluminacao(itemCircuitoAntigo)))
                            continue;

                        Element circuitoElement = itemCircuitoAntigo.ElementIdInt > 0
                            ? doc.GetElement(CriarElementIdCompat(itemCircuitoAntigo.ElementIdInt))
                            : null;

                        // This runs before any dialog, so the log records the state and the number
                        // of power systems found even when the user later cancels.
                        BelravelDiagIdComandoV48("REFAZER_ANTES", doc, circuitoElement, itemCircuitoAntigo, "SistemasPotenciaEncontrados=" + sistemasEncontrados.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));

                        // The host gets its own diagnostic entry only when it is a different
                        // element from the device itself.
                        if (itemCircuitoAntigo.ElementoPrincipalIdInt > 0 && itemCircuitoAntigo.ElementoPrincipalIdInt != itemCircuitoAntigo.ElementIdInt)
                        {
                            Element elementoPrincipal = doc.GetElement(CriarElementIdCompat(itemCircuitoAntigo.ElementoPrincipalIdInt));
                            BelravelDiagIdComandoV48("REFAZER_ANTES_PRINCIPAL", doc, elementoPrincipal, itemCircuitoAntigo, "Host/principal antes da limpeza.");
                        }
                    }
                    catch { }
                }

                // With no power system found the method returns here. No dialog is shown, no
                // transaction is opened, and command ids are left as they are even if they exist.
                if (sistemasEncontrados.Count == 0)
                {
                    // Only the first collected device is used for this abort diagnostic, and its
                    // element lookup may be null.
                    CircuitarDispositivoItem itemDiagAbort = dispositivos.FirstOrDefault();
                    Element elementDiagAbort = null;

                    try
                    {
                        if (itemDiagAbort != null && itemDiagAbort.ElementIdInt > 0)
                            elementDiagAbort = doc.GetElement(CriarElementIdCompat(itemDiagAbort.ElementIdInt));
                    }
                    catch { }

                    BelravelDiagIdComandoV48(
                        "REFAZER_ABORTOU_SEM_POWER_SYSTEM",
                        doc,
                        elementDiagAbort,
                        itemDiagAbort,
                        "IMPORTANTE: a rotina retorna aqui antes de perguntar/limpar IDs de comando.");

                    resultado.Relatorio =
                        "Foram encontrados " + resultado.Dispositivos.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        " dispositivos, mas nenhum circuito nativo vinculado aos ambientes selecionados.";

                    return resultado;
                }

                // Stays false unless the second dialog sets it, which also keeps every later block
                // guarded by this flag from running.
                bool limparIdsLuminarias = false;

                // The two dialogs are asked in sequence. Declining the first returns with nothing
                // changed. The boolean answer of the second becomes limparIdsLuminarias and
                // decides whether command ids are cleared as well as circuits.
                if (confirmar)
                {
                    bool continuar = MostrarConfirmacaoTecnologica(
                        "BELRAVEL Electric Tools - Circuitar Ambiente",
                        "Apagar circuitos dos ambientes",
                        "Deseja apagar os circuitos de potência dos ambientes selecionados?",
                        "Continuar",
                        "Cancelar");

                    if (!continuar)
                    {
                        resultado.Relatorio = "Atualização cancelada.";
                        return resultado;
                    }

                    limparIdsLuminarias = MostrarConfirmacaoTecnologica(
                        "BELRAVEL Electric Tools - Refazer Circuitação",
                        "IDs de comando das luminárias",
                        "Além dos circuitos de potência, deseja apagar também os IDs de comando da iluminação nos ambientes selecionados?\n\nApagar IDs: limpa os IDs das luminárias E dos módulos/interruptores de comando selecionados.\nSomente Circuitos: preserva os IDs atuais.",
                        "Apagar IDs",
                        "Somente Circuitos");
                }

                try
                {
                    // Logs the chosen option against the first device so the diagnostics show
                    // which path the cleanup took.
                    CircuitarDispositivoItem itemDiagOpcao = dispositivos.FirstOrDefault();
                    Element elementDiagOpcao = itemDiagOpcao != null && itemDiagOpcao.ElementIdInt > 0
                        ? doc.GetElement(CriarElementIdCompat(itemDiagOpcao.ElementIdInt))
                        : null;

                    BelravelDiagIdComandoV48(
                        "REFAZER_OPCAO",
                        doc,
                        elementDiagOpcao,
                        itemDiagOpcao,
                        "limparIdsLuminarias=" + limparIdsLuminarias.ToString());
                }
                catch { }

                // Runs before the panels are gathered and is called again after the panel
                // schedules are rebuilt at the end.
                int parametrosReservaAutomaticaLimpos = LimparReservasAutomaticasDeTodasTabelasPainel(doc);

                // Panels are gathered before the cleanup transaction because a deleted
                // ElectricalSystem can no longer be read, so its panel would be lost. The Any
                // check keeps one entry per integer id when several circuits share a panel.
                List<Element> paineisDaCircuitacao = new List<Element>();

                foreach (ElectricalSystem sistemaBase in sistemasEncontrados)
                {
                    try
                    {
                        Element painelSistema = ObterPainelBaseDoElectricalSystem(doc, sistemaBase);

                        if (painelSistema == null)
                            continue;

                        bool jaExiste = paineisDaCircuitacao.Any(p =>
                            p != null &&
                            BelravelIdInt(p.Id) == BelravelIdInt(painelSistema.Id));

                        if (!jaExiste)
                            paineisDaCircuitacao.Add(painelSistema);
                    }
                    catch { }
                }

                // All three collections stay empty unless the id option was chosen, and the later
                // blocks that read them are guarded by the same flag.
                HashSet<int> idsDispositivosLimpar = new HashSet<int>();
                List<ElectricalSystem> sistemasComandoLuminariasEncontrados = new List<ElectricalSystem>();
                Dictionary<int, string> idsComandoLuminarias = new Dictionary<int, string>();

                if (limparIdsLuminarias)
                {
                    foreach (CircuitarDispositivoItem item in dispositivos)
                    {
                        try
                        {
                            // v6.1.23: a opção "Apagar IDs" deve limpar somente
                            // LUMINÁRIAS/dispositivos de iluminação. Tomadas,
                            // QTA/QTI, expressos de tomada, controles de ar,
                            // hidráulica, sistemas de incêndio e outros ativos
                            // não devem entrar nessa limpeza.
                            if (item == null || !ItemEhIluminacao(item))
                                continue;

                            // Both the device and its principal host go into idsDispositivosLimpar
                            // so that systems attached to either are found. The old command id of
                            // each is read through the native read, extract and sanitize chain and
                            // kept per element id only when it is not blank.
                            if (item.ElementIdInt > 0)
                            {
                                idsDispositivosLimpar.Add(item.ElementIdInt);

                                try
                                {
                                    Element ledElement = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                                    string ledV411OLD = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(ledElement)));

                                    if (!string.IsNullOrWhiteSpace(ledV411OLD))
                                        idsComandoLuminarias[item.ElementIdInt] = ledV411OLD;
                                }
                                catch { }
                            }

                            if (item.ElementoPrincipalIdInt > 0)
                            {
                                idsDispositivosLimpar.Add(item.ElementoPrincipalIdInt);

                                try
                                {
                                    Element ledElementHost = doc.GetElement(CriarElementIdCompat(item.ElementoPrincipalIdInt));
                                    string hostV411OLD = BelravelSanitizarIdComando(BelravelExtrairIdComandoLogicoDoSwitchIdNativo(LerIdComandoNativoRevit(ledElementHost)));

                                    if (!string.IsNullOrWhiteSpace(hostV411OLD))
                                        idsComandoLuminarias[item.ElementoPrincipalIdInt] = hostV411OLD;
                                }
                                catch { }
                            }
                        }
                        catch { }
                    }

                    // v6.1.28: localiza os sistemas que não são de potência
                    // vinculados aos IDs das luminárias.
                    sistemasComandoLuminariasEncontrados =
                        EncontrarSistemasNaoPotenciaContendoIds(doc, idsDispositivosLimpar);
                }

                // One transaction covers the switch system deletion, the circuit deletion, the
                // command system deletion and all parameter edits, and the failure handling is
                // configured right after Start, before any change is made.
                Transaction limpezaTransacao = new Transaction(doc, "BELRAVEL - Limpar Circuitos Dos Ambientes");
                limpezaTransacao.Start();
                ConfigurarFalhasParaRollbackSeguro(limpezaTransacao);

                if (limparIdsLuminarias)
                {
                    try
                    {
                        // v6.1.40: nunca apagar de forma ampla quando o botão foi chamado por ambiente.
                        // Se a coleta por Space perder ambientes (ambiente duplicado/arquivado/vazio),
                        // isso evita apagar Switch Systems de luminárias de outros ambientes.
                        int totalAmbientesSelecionadosCompatAmb = 0;
                        // Counts the distinct spaces that collection returns for the active view.
                        // Any exception leaves the count at zero.
                        try
                        {
                            totalAmbientesSelecionadosCompatAmb = ColetarAmbientesParaLista(doc, doc.ActiveView)
                                .Where(x => x != null)
                                .GroupBy(x => BelravelIdInt(x.Id))
                                .Count();
                        }
                        catch
                        {
                            totalAmbientesSelecionadosCompatAmb = 0;
                        }

                        // True only when the view count is positive and the distinct selected
                        // spaces are at least that many. For example, 5 found in the view with 5
                        // selected gives true, 3 selected gives false, and 0 found gives false.
                        // The flag is passed to the switch system search.
                        bool confiarAmbientesColetados = totalAmbientesSelecionadosCompatAmb > 0 &&
                            spaces.Where(x => x != null).GroupBy(x => BelravelIdInt(x.Id)).Count() >= totalAmbientesSelecionadosCompatAmb;

                        int switchSystemsEncontradosCompat = 0;
                        // The out argument receives the number of switch systems found, which is
                        // stored separately from the number actually deleted below.
                        List<ElementId> idsSwitchSystemsCompat =
                            BelravelV6141EncontrarSwitchSystemsDosAlvos(doc, idsDispositivosLimpar, confiarAmbientesColetados, out switchSystemsEncontradosCompat);

                        resultado.SwitchSystemsNativosEncontrados = switchSystemsEncontradosCompat;

                        HashSet<int> switchSystemsApagados = new HashSet<int>();

                        foreach (ElementId idSysCompat in idsSwitchSystemsCompat)
                        {
                            try
                            {
                                if (idSysCompat == null || idSysCompat == ElementId.InvalidElementId)
                                    continue;

                                int idSysInt = BelravelIdInt(idSysCompat);

                                // Add returns false for an id that is already in the set, so each
                                // switch system id is deleted at most once.
                                if (idSysInt <= 0 || !switchSystemsApagados.Add(idSysInt))
                                    continue;

                                doc.Delete(idSysCompat);
                            }
                            catch { }
                        }

                        resultado.SwitchSystemsNativosApagados = switchSystemsApagados.Count;

                        // Regenerating after the switch system deletions lets the later lookups in
                        // the same transaction see the updated model.
                        try { doc.Regenerate(); } catch { }
                    }
                    catch { }
                }

                // An id goes into circuitosApagados only after its Delete call returns, so
                // SistemasApagados counts the deletions that went through.
                HashSet<int> circuitosApagados = new HashSet<int>();

                foreach (ElectricalSystem sistema in sistemasEncontrados)
                {
                    try
                    {
                        if (sistema == null)
                            continue;

                        int idInt = BelravelIdInt(sistema.Id);

                        if (idInt <= 0 || circuitosApagados.Contains(idInt))
                            continue;

                        doc.Delete(sistema.Id);
                        circuitosApagados.Add(idInt);
                    }
                    catch { }
                }

                resultado.SistemasApagados = circuitosApagados.Count;

                // Runs only when the option is on and at least one non-power system was found
                // before the transaction started.
                if (limparIdsLuminarias && sistemasComandoLuminariasEncontrados.Count > 0)
                {
                    HashSet<int> comandosApagados = new HashSet<int>();

                    foreach (ElectricalSystem sistemaComando in sistemasComandoLuminariasEncontrados)
                    {
                        try
                        {
                            if (sistemaComando == null)
                                continue;

                            int idComandoInt = BelravelIdInt(sistemaComando.Id);

                            if (idComandoInt <= 0 || comandosApagados.Contains(idComandoInt))
                                continue;

                            doc.Delete(sistemaComando.Id);
                            comandosApagados.Add(idComandoInt);
                        }
                        catch { }
                    }

                    try { doc.Regenerate(); } catch { }

                    // Segunda passada: pega Switch Systems que ficaram órfãos
                    // após apagar os circuitos/jumpers e exclui pelo ID puro.
                    try
                    {
                        // Searches again with the same device ids after the regenerate, picking up
                        // systems that are found only once the circuits are gone. Ids already in
                        // comandosApagados are skipped, so nothing is deleted twice and the count
                        // stays per system.
                        foreach (ElectricalSystem sistemaComando in EncontrarSistemasNaoPotenciaContendoIds(doc, idsDispositivosLimpar))
                        {
                            try
                            {
                                if (sistemaComando == null)
                                    continue;

                                int idComandoInt = BelravelIdInt(sistemaComando.Id);

                                if (idComandoInt <= 0 || comandosApagados.Contains(idComandoInt))
                                    continue;

                                doc.Delete(sistemaComando.Id);
                                comandosApagados.Add(idComandoInt);
                            }
                            catch { }
                        }
                    }
                    catch { }

                    resultado.SistemasComandoLuminariasApagados = comandosApagados.Count;

                    try { doc.Regenerate(); } catch { }
                }

                // Goes over every id gathered at the start, hosts and subcomponents included, and
                // blanks the circuit number and panel text parameters under any of the listed
                // names.
                foreach (int idInicial in idsParaPesquisa)
                {
                    try
                    {
                        Element elementoReservaPainel = doc.GetElement(CriarElementIdCompat(idInicial));

                        if (elementoReservaPainel == null)
                            continue;

                        // The single | makes both calls run even when the first one succeeds. An
                        // element counts once in ElementosLimpos if either group had a parameter
                        // set; for example, a circuit number that was set with no panel parameter
                        // present still adds 1.
                        if (TentarSetarParametroTexto(
                            elementoReservaPainel,
                            string.Empty,
                            new[]
                            {
                                "BELRAVEL_Circuito", "BELRAVEL_Numero_Circuito",
                                "V8_Numero_Circuito", "Número do Circuito",
                                "Numero do Circuito", "Nº Circuito", "N° Circuito",
                                "Circuit Number", "Circuito", "Circuit",
                                "Circuit Name", "Number"
                            }) |
                            TentarSetarParametroTexto(
                            elementoReservaPainel,
                            string.Empty,
                            new[]
                            {
                                "BELRAVEL_QDC", "V8_QDC", "QDC",
                                "Quadro", "Painel", "Panel", "Panel Name"
                            }))
                        {
                            resultado.ElementosLimpos++;
                        }
                    }
                    catch { }
                }

                // Luminaire pass: only lighting items are touched, and each element is counted at
                // most once through idsLedJaTratados, even when several items share a host.
                if (limparIdsLuminarias)
                {
                    HashSet<int> idsLedJaTratados = new HashSet<int>();

                    foreach (CircuitarDispositivoItem item in dispositivos)
                    {
                        try
                        {
                            // v6.1.23: segurança extra — "Apagar IDs" nunca
                            // limpa/cria IDs em tomadas ou outros dispositivos
                            // não-iluminação.
                            if (item == null || !ItemEhIluminacao(item))
                                continue;

                            // The in-memory item is cleared as well, so later code that reads
                            // IdComando from these items sees an empty value.
                            item.IdComando = string.Empty;

                            // Holds the device and its host without repeats, so an item whose host
                            // id equals its own id is handled once.
                            List<int> idsDaLed = new List<int>();

                            if (item.ElementIdInt > 0)
                                idsDaLed.Add(item.ElementIdInt);

                            if (item.ElementoPrincipalIdInt > 0 &&
                                !idsDaLed.Contains(item.ElementoPrincipalIdInt))
                            {
                                idsDaLed.Add(item.ElementoPrincipalIdInt);
                            }

                            foreach (int idLed in idsDaLed)
                            {
                                if (idLed <= 0 || idsLedJaTratados.Contains(idLed))
                                    continue;

                                Element ledElement = doc.GetElement(CriarElementIdCompat(idLed));

                                if (ledElement == null)
                                    continue;

                                bool ledTratado = false;

                                // Apaga os IDs antigos, mas não cria IDs novos.
                                // Limpa o Switch ID nativo da luminária.
                                try
                                {
                                    // The native Switch ID is written only when the parameter
                                    // exists, is writable, stores a string and currently holds a
                                    // non-blank value, so empty ids are not counted in
                                    // IdsNativosLuminariasLimpos.
                                    Parameter switchIdParam = ledElement.get_Parameter(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM);

                                    if (switchIdParam != null &&
                                        !switchIdParam.IsReadOnly &&
                                        switchIdParam.StorageType == StorageType.String)
                                    {
                                        string switchIdAtual = string.Empty;

                                        try { switchIdAtual = switchIdParam.AsString(); }
                                        catch { switchIdAtual = string.Empty; }

                                        if (!string.IsNullOrWhiteSpace(switchIdAtual))
                                        {
                                            switchIdParam.Set(string.Empty);
                                            resultado.IdsNativosLuminariasLimpos++;
                                            ledTratado = true;
                                        }
                                    }
                                }
                                catch { }

                                // Limpa também parâmetros de comando em texto, se existirem.
                                try
                                {
                                    // The text command parameters are tried under every name
                                    // NomesParametroIdComando returns, and any success marks the
                                    // element as handled.
                                    if (TentarSetarParametroTexto(ledElement, string.Empty, NomesParametroIdComando()))
                                        ledTratado = true;
                                }
                                catch { }

                                // Limpa recursivamente o comando em parâmetros de subcomponentes.
                                try
                                {
                                    // A positive return from the subcomponent cleanup also marks
                                    // the element as handled, covering ids that sit on nested
                                    // parts instead of the luminaire itself.
                                    if (LimparIdComandoEmSubcomponentes(ledElement) > 0)
                                        ledTratado = true;
                                }
                                catch { }

                                // IdsLuminariasLimpos counts elements, not items, so a luminaire
                                // and its separate host that both had something cleared add 2.
                                if (ledTratado)
                                    resultado.IdsLuminariasLimpos++;

                                // The id is marked even when nothing was cleared, so another item
                                // with the same element or host skips it.
                                idsLedJaTratados.Add(idLed);
                            }
                        }
                        catch { }
                    }
                }

                // Lighting control pass: only items recognized as lighting command devices enter,
                // with their own set of ids already handled.
                if (limparIdsLuminarias)
                {
                    HashSet<int> idsComandoSwitchJaTratados = new HashSet<int>();

                    foreach (CircuitarDispositivoItem item in dispositivos)
                    {
                        try
                        {
                            // Só itens de comando de iluminação entram aqui.
                            if (item == null || !ItemEhComandoDeIluminacao(item))
                                continue;

                            item.IdComando = string.Empty;

                            List<int> idsDoComandoSwitch = new List<int>();

                            if (item.ElementIdInt > 0)
                                idsDoComandoSwitch.Add(item.ElementIdInt);

                            if (item.ElementoPrincipalIdInt > 0 &&
                                !idsDoComandoSwitch.Contains(item.ElementoPrincipalIdInt))
                            {
                                idsDoComandoSwitch.Add(item.ElementoPrincipalIdInt);
                            }

                            foreach (int idSw in idsDoComandoSwitch)
                            {
                                if (idSw <= 0 || idsComandoSwitchJaTratados.Contains(idSw))
                                    continue;

                                Element swElement = doc.GetElement(CriarElementIdCompat(idSw));

                                if (swElement == null)
                                    continue;

                                bool tinhaIdComando = false;

                                // The id is read before clearing, so an element that had an id
                                // still counts even if the recursive cleanup reports no change.
                                try { tinhaIdComando = !string.IsNullOrWhiteSpace(LerIdComando(swElement)); }
                                catch { tinhaIdComando = false; }

                                bool swTratado = false;
                                int trocados = 0;
                                int vazios = 0;

                                try
                                {
                                    // Handled means the recursive call returned a positive number
                                    // or either ref counter moved; an exception leaves it false.
                                    swTratado = BelravelV6139LimparIdComandoRecursivo(doc, swElement, ref trocados, ref vazios) > 0 ||
                                        trocados > 0 ||
                                        vazios > 0;
                                }
                                catch { }

                                // Both values are already computed, so | only combines them; the
                                // counter grows once per element that had an id or was changed.
                                if (tinhaIdComando | swTratado)
                                    resultado.ComandosInterruptoresIdsLimpos++;

                                idsComandoSwitchJaTratados.Add(idSw);
                            }
                        }
                        catch { }
                    }
                }

                // Everything in the first stage is committed together here, before the checks that
                // follow read the model.
                limpezaTransacao.Commit();

                // Regenera depois do commit para os parâmetros limpos aparecerem no Revit.
                try { doc.Regenerate(); } catch { }

                // Diagnóstico depois da limpeza, para confirmar se o Switch ID ficou vazio.
                if (limparIdsLuminarias)
                {
                    // Counts luminaire elements whose native Switch ID is still non-blank after
                    // sanitizing, visiting each element or host once.
                    HashSet<int> idsDepoisCerto = new HashSet<int>();

                    foreach (CircuitarDispositivoItem itemDepois in dispositivos)
                    {
                        try
                        {
                            if (itemDepois == null || !ItemEhIluminacao(itemDepois))
                                continue;

                            List<int> idsDepoisColetar = new List<int>();

                            if (itemDepois.ElementIdInt > 0)
                                idsDepoisColetar.Add(itemDepois.ElementIdInt);

                            if (itemDepois.ElementoPrincipalIdInt > 0 &&
                                !idsDepoisColetar.Contains(itemDepois.ElementoPrincipalIdInt))
                            {
                                idsDepoisColetar.Add(itemDepois.ElementoPrincipalIdInt);
                            }

                            foreach (int idD in idsDepoisColetar)
                            {
                                if (idD <= 0 || idsDepoisCerto.Contains(idD))
                                    continue;

                                idsDepoisCerto.Add(idD);

                                Element el = doc.GetElement(CriarElementIdCompat(idD));

                                if (el == null)
                                    continue;

                                string idNativoDepois = LerIdComandoNativoRevit(el);

                                if (!string.IsNullOrWhiteSpace(BelravelSanitizarIdComando(idNativoDepois)))
                                    resultado.IdsNativosLuminariasRestantes++;
                            }
                        }
                        catch { }
                    }
                }

                if (limparIdsLuminarias)
                {
                    // A second transaction is opened only when lighting control devices still
                    // carry command ids after the first commit.
                    List<int> idsComandoRestantesAntesSegunda = BelravelV6139ObterIdsComandoRestantes(doc, dispositivos);

                    if (idsComandoRestantesAntesSegunda.Count > 0)
                    {

                        Transaction segundaLimpezaTx = new Transaction(doc, "BELRAVEL - Segunda Limpeza IDs De Comando");

                        try
                        {
                            segundaLimpezaTx.Start();

                            HashSet<int> idsSegundaLimpezaJaTratados = new HashSet<int>();

                            foreach (CircuitarDispositivoItem item in dispositivos)
                            {
                                try
                                {
                                    // The second pass reruns the recursive cleanup on lighting
                                    // control items only. The ref counters are local and are not
                                    // added to the result.
                                    if (item == null || !ItemEhComandoDeIluminacao(item))
                                        continue;

                                    List<int> idsDoItem = new List<int>();

                                    if (item.ElementIdInt > 0)
                                        idsDoItem.Add(item.ElementIdInt);

                                    if (item.ElementoPrincipalIdInt > 0 && !idsDoItem.Contains(item.ElementoPrincipalIdInt))
                                        idsDoItem.Add(item.ElementoPrincipalIdInt);

                                    foreach (int idComandoBase in idsDoItem)
                                    {
                                        if (idComandoBase <= 0 || idsSegundaLimpezaJaTratados.Contains(idComandoBase))
                                            continue;

                                        idsSegundaLimpezaJaTratados.Add(idComandoBase);

                                        Element cmdElement = doc.GetElement(CriarElementIdCompat(idComandoBase));

                                        if (cmdElement == null)
                                            continue;

                                        int trocadosSegunda = 0;
                                        int vazios2 = 0;

                                        BelravelV6139LimparIdComandoRecursivo(doc, cmdElement, ref trocadosSegunda, ref vazios2);
                                    }
                                }
                                catch { }
                            }

                            try { doc.Regenerate(); } catch { }
                            segundaLimpezaTx.Commit();
                        }
                        catch
                        {
                            // On any exception the second transaction is rolled back if it started
                            // and has not ended. The exception is not passed on, so the method
                            // goes on to the final checks.
                            try
                            {
                                if (segundaLimpezaTx.HasStarted() && !segundaLimpezaTx.HasEnded())
                                    segundaLimpezaTx.RollBack();
                            }
                            catch { }
                        }

                        try { doc.Regenerate(); } catch { }
                    }
                    // The final state is read after both transactions: control devices still
                    // holding ids, luminaires still holding a Switch ID, and hidden links among
                    // the cleared device ids.
                    List<int> comandosRestantesDepoisFinal = BelravelV6139ObterIdsComandoRestantes(doc, dispositivos);

                    // Reset so that only the final lookup below decides the luminaire count shown
                    // in the report.
                    resultado.IdsNativosLuminariasRestantes = 0;

                    List<int> switchSysRestantes = BelravelV6139ObterSwitchIdsLuminariasRestantes(doc, dispositivos);
                    resultado.IdsNativosInterruptoresRestantes = comandosRestantesDepoisFinal.Count;
                    resultado.IdsNativosLuminariasRestantes = switchSysRestantes.Count;

                    List<int> ocultosRestantesDepois = BelravelV6141DetectarVinculosOcultosRestantes(doc, idsDispositivosLimpar);
                    resultado.VinculosOcultosRestantes = ocultosRestantesDepois.Count;

                    // Any one of the three remaining lists being non-empty marks the result as
                    // blocked and selects the report with pending items.
                    resultado.BloqueadoPorSwitchSystemAntigo =
                        comandosRestantesDepoisFinal.Count > 0 ||
                        switchSysRestantes.Count > 0 ||
                        ocultosRestantesDepois.Count > 0;

                    // Merges the three lists into ascending distinct positive ids. For example,
                    // [12, 5], [5] and an empty list give [5, 12].
                    resultado.LuminariasSwitchSystemSuspeito =
                        comandosRestantesDepoisFinal
                            .Concat(switchSysRestantes)
                            .Concat(ocultosRestantesDepois)
                            .Where(id => id > 0)
                            .Distinct()
                            .OrderBy(id => id)
                            .ToList();
                }

                // Diagnóstico depois da limpeza.
                foreach (CircuitarDispositivoItem itemDepois in dispositivos)
                {
                    try
                    {
                        // Diagnostics after the cleanup cover the same kinds of items as before it
                        // and include the final counters in the text.
                        if (itemDepois == null || (!ItemEhIluminacao(itemDepois) && !ItemEhComandoDeIluminacao(itemDepois)))
                            continue;

                        Element elementDepois = itemDepois.ElementIdInt > 0
                            ? doc.GetElement(CriarElementIdCompat(itemDepois.ElementIdInt))
                            : null;

                        BelravelDiagIdComandoV48(
                            "REFAZER_DEPOIS",
                            doc,
                            elementDepois,
                            itemDepois,
                            "limparIdsLuminarias=" + limparIdsLuminarias +
                            " | SistemasComandoApagados=" + resultado.SistemasComandoLuminariasApagados.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " | LuminariasIdsLimpos=" + resultado.IdsLuminariasLimpos.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " | InterruptoresIdsLimpos=" + resultado.ComandosInterruptoresIdsLimpos.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " | SwitchSystemsOSTEncontrados=" + resultado.SwitchSystemsNativosEncontrados.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " | SwitchSystemsOSTApagados=" + resultado.SwitchSystemsNativosApagados.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                            " | VinculosOcultosRestantes=" + resultado.VinculosOcultosRestantes.ToString(System.Globalization.CultureInfo.InvariantCulture));

                        // As before the cleanup, the host gets a separate entry only when it
                        // differs from the device.
                        if (itemDepois.ElementoPrincipalIdInt > 0 && itemDepois.ElementoPrincipalIdInt != itemDepois.ElementIdInt)
                        {
                            Element elementDepoisPrincipal = doc.GetElement(CriarElementIdCompat(itemDepois.ElementoPrincipalIdInt));
                            BelravelDiagIdComandoV48("REFAZER_DEPOIS_PRINCIPAL", doc, elementDepoisPrincipal, itemDepois, "Host/principal após limpeza.");
                        }
                    }
                    catch { }
                }

                // Recria as tabelas dos painéis para remover reservas.
                foreach (Element padrao in paineisDaCircuitacao)
                {
                    try
                    {
                        // Each panel gathered before the deletions has its schedule rebuilt, and
                        // one failing panel does not stop the others.
                        RecriarTabelaPainelDoQdcParaRemoverReservas(doc, padrao);
                    }
                    catch { }
                }

                // The reservation cleanup runs again after the schedules are rebuilt.
                int parametrosReservaAutomaticaLimpos2 = LimparReservasAutomaticasDeTodasTabelasPainel(doc);

                // The blocked report lists what is still attached and asks for corrections. The
                // other report lists circuits, switch systems and lighting control devices
                // cleared. The counts use invariant culture, so they have no group separators.
                resultado.Relatorio =
                    resultado.BloqueadoPorSwitchSystemAntigo
                        ? "Atualização concluída com pendências.\n\n" +
                          "Circuitos apagados: " + resultado.SistemasApagados.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                          "Switch Systems apagados: " + resultado.SwitchSystemsNativosApagados.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                          "Interruptores/teclas ainda com ID: " + resultado.IdsNativosInterruptoresRestantes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                          "Luminárias ainda com Switch ID: " + resultado.IdsNativosLuminariasRestantes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                          "Vínculos ocultos restantes: " + resultado.VinculosOcultosRestantes.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n\n" +
                          "Corrija as pendências antes de continuar."
                        : "Atualização concluída.\n\n" +
                          "Circuitos apagados: " + resultado.SistemasApagados.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                          "Switch Systems apagados: " + resultado.SwitchSystemsNativosApagados.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n" +
                          "Interruptores/teclas limpos: " + resultado.ComandosInterruptoresIdsLimpos.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n\n" +
                          "Limpeza nativa confirmada. Você pode continuar.";
            }
            catch (Exception ex)
            {
                // Any exception that escapes the stages above, including one from starting or
                // committing the first transaction, ends up here. It replaces the report with the
                // message, while the counters set so far stay in the result.
                resultado.Relatorio = "Erro ao atualizar circuitos:\n\n" + ex.Message;
            }

            return resultado;
        }

    
private static void GerarCsvDiagnosticoReservasPainel(Document doc, string etapa)
{
}

}
}
