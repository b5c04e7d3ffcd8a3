/*
 * Traces each labelled lighting control to the luminaires that share its label and base circuit,
 * finds a graph path between them, and records which cable tray elements that path crosses, with
 * one return-only conductor summary per tray and command and the edge segments confirmed on each
 * tray. These results go into three shared dictionaries that BelravelV381CapturarRetornos clears
 * and refills, so it must run before BelravelV381PreservarRetornosValidados, which reads them when
 * a tray's conductor list is built. There it adds the stored returns and can reset a duplicated
 * return count to 1 when only one control is confirmed on that tray. Other helpers build panel and
 * circuit keys and write quoted CSV lines. They also find a single validated tray root for a panel
 * and circuit and search the shortest owner path from its nearest graph nodes, otherwise using the
 * panel path search.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json;

namespace EvviLin.Commands
{
    public partial class CmdFiacao : IExternalCommand
    {
        /// <summary>
        /// For each control, the panel comes from its label and then from the control itself. Each
        /// matching luminaire gets a path, which an anchor point on the luminaire's carrier may
        /// replace. Every cable tray owner on the final route gets a return summary, plus its
        /// confirmed segments when the route has any for that owner. Diagnostic rows are written
        /// along the way when the CSV is on.
        /// </summary>
        private void BelravelV381CapturarRetornos(
    Document doc,
    GraphBuildResult graph)
        {
            // All three registers are cleared before any early return, so a call with a null
            // document or graph leaves them empty rather than holding results from an earlier
            // call.
            _belravelV381RetornosPorElemento.Clear();
            _belravelV381RetornosPorFaixa.Clear();
            _belravelV387ControlesPorPortador.Clear();
            // Resetting the path first means that, if the CSV is off or its creation fails, the
            // path stays empty for this run.
            _belravelV381Arquivo = string.Empty;
            // When the diagnostic CSV is off, the file path stays empty and BelravelV381Log is
            // expected to write nothing. Any failure while creating the folder or file is
            // swallowed, so logging problems never stop the tracing.
            if (BELRAVEL_GERAR_CSV_DIAGNOSTICO)
            {
                try
                {
                    // The folder sits under the user's Documents folder and is created if missing;
                    // CreateDirectory does nothing when it already exists.
                    string pastaDiagnostico = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "BELRAVEL Electric Tools",
                        "Diagnosticos",
                        "Fiacao");
                    Directory.CreateDirectory(pastaDiagnostico);
                    _belravelV381Arquivo = Path.Combine(
                        pastaDiagnostico,
                        "BELRAVEL_V381_RetornosPerfilados.csv");
                    // This overwrites any previous log, writing a UTF-8 BOM and a
                    // semicolon-separated header whose nine columns match the arguments of each
                    // BelravelV381Log call.
                    File.WriteAllText(
                        _belravelV381Arquivo,
                        "Circuito;Painel;Controle;Luminaria;Resultado;Portador;Inicio;Fim;Detalhe\r\n",
                        new UTF8Encoding(true));
                }
                catch
                {
                }
            }

            // This check comes after the CSV header is written, so a run with no graph still
            // leaves a header-only file.
            if (doc == null || graph == null || graph.Terminals == null)
                return;

            // V386: diferencia comando com mesmo rotulo em paineis distintos.
            foreach (TerminalAttachment control in graph.Terminals
                .Where(
                    t => t != null
                         && t.IsControlDevice
                         && !t.IsParallelControl
                         && t.NodeKeys != null
                         && t.NodeKeys.Count > 0
                         && Regex.IsMatch(SafeString(t.Label).Trim(), @"^\d+[A-Za-z]+$")
                )
                .GroupBy(t => t.TerminalId)
                .Select(g => g.First())
                .ToList()
            )
            {
                // Controls reach here only after the filter above: a label of digits followed by
                // letters (for example "12B" passes, "B12" and "12" do not), not a parallel
                // control, at least one graph node, and only the first terminal per TerminalId.
                string controleLabel = SafeString(control.Label).Trim();
                string controleBase = SafeString(control.BaseCircuit).Trim();
                // The panel found from the label takes priority; the control's own PanelElementId
                // is used only when that lookup gives zero or a negative id.
                long controlePainelId = ResolverPainelAlvoDoLabelParaControle(
                    graph,
                    control,
                    controleLabel
                );

                if (controlePainelId <= 0L)
                    controlePainelId = control.PanelElementId;

                // Without a positive panel id or a base circuit, no luminaire can be matched to
                // this control, so it is skipped entirely.
                if (controlePainelId <= 0L || string.IsNullOrEmpty(controleBase))
                    continue;

                // A luminaire matches on trimmed label and base circuit, and on panel only when it
                // has one: a luminaire with PanelElementId 0 is accepted for a control on any
                // panel, while one on panel 7 is rejected for a control on panel 9.
                foreach (TerminalAttachment lighting in graph.Terminals
                    .Where(
                        t => t != null
                             && t.IsLighting
                             && StringEquals(
                                 SafeString(t.Label).Trim(),
                                 controleLabel
                             )
                             && StringEquals(
                                 SafeString(t.BaseCircuit).Trim(),
                                 controleBase
                             )
                             && (
                                 t.PanelElementId <= 0L
                                 || t.PanelElementId == controlePainelId
                             )
                             && t.NodeKeys != null
                             && t.NodeKeys.Count > 0
                    )
                    .GroupBy(t => t.TerminalId)
                    .Select(g => g.First())
                    .ToList()
                )
                {
                    // V386 não muda o cascateamento/soma: reutiliza o caminho já validado pelo início da V320.
                    PathSearchResult path = BelravelV320EncontrarCaminhoControleLuzPreferido(
                        graph,
                        control,
                        lighting,
                        controleLabel
                    );
                    // The anchor, when returned, gives a graph node (No) on a carrier element
                    // (Owner) plus two parameters (TNo, TLuz) that are only logged here.
                    BelravelV386Ancoragem ancoragemSuplementar =
                        BelravelV386AncorarLuminaria(doc, graph, control, lighting);

                    if (ancoragemSuplementar != null)
                    {
                        // A rota original da V320 e mantida integralmente; a ponta
                        // operacional so e aberta quando a rota principal nao chega
                        // ao portador necessario (sem caminho ou nao atravessa o
                        // owner da luminaria).
                        bool rotaJaAteEletroduto =
                            path != null
                            && path.Found
                            && path.OwnerPath != null
                            && path.OwnerPath.Contains(ancoragemSuplementar.Owner);

                        // When the first route already passes through the anchor's owner, the
                        // anchor is kept and the first route is used unchanged.
                        if (!rotaJaAteEletroduto)
                        {
                            // Usa no interno como origem do caminho SEM alterar Terminal.NodeKeys.
                            TerminalAttachment lightingAncorada =
                                new TerminalAttachment
                                {
                                    TerminalId = lighting.TerminalId,
                                    NodeKeys = new List<string>
                                    {
                                        ancoragemSuplementar.No
                                    },
                                    Label = lighting.Label,
                                    BaseCircuit = lighting.BaseCircuit,
                                    CommandSuffix = lighting.CommandSuffix,
                                    PanelElementId = controlePainelId,
                                    PanelName = lighting.PanelName,
                                    DeviceName = lighting.DeviceName,
                                    IsLighting = true,
                                    CableSize = lighting.CableSize,
                                    GroundCableSize = lighting.GroundCableSize,
                                    DistributionSystem = lighting.DistributionSystem
                                };

                            PathSearchResult caminhoSuplementar =
                                BelravelV320EncontrarCaminhoControleLuzPreferido(
                                    graph,
                                    control,
                                    lightingAncorada,
                                    controleLabel
                                );

                            // The new route is accepted only if its last node is exactly the
                            // anchor node, compared without case; a route that is found but ends
                            // elsewhere counts as a failure.
                            if (caminhoSuplementar != null
                                && caminhoSuplementar.Found
                                && caminhoSuplementar.NodePath != null
                                && caminhoSuplementar.NodePath.Count > 0
                                && string.Equals(
                                    caminhoSuplementar.NodePath[
                                        caminhoSuplementar.NodePath.Count - 1
                                    ],
                                    ancoragemSuplementar.No,
                                    StringComparison.OrdinalIgnoreCase
                                ))
                            {
                                // From here on the anchored route replaces the first one for
                                // segments, owners and logging.
                                path = caminhoSuplementar;
                            }
                            else
                            {
                                // Sem caminho ate o no ancorado: descarta a ancoragem
                                // e segue com a rota original.
                                ancoragemSuplementar = null;
                            }
                        }
                    }

                    // A luminaire without a usable route adds nothing to any register; only a
                    // SEM_CAMINHO row is logged.
                    if (path == null
                        || !path.Found
                        || path.OwnerPath == null)
                    {
                        BelravelV381Log(
                            controleLabel,
                            controlePainelId,
                            control.TerminalId,
                            lighting.TerminalId,
                            "SEM_CAMINHO",
                            "",
                            "",
                            "",
                            "Nada gravado"
                        );

                        continue;
                    }

                    if (ancoragemSuplementar != null)
                    {
                        // Numbers are written with up to six decimals in invariant culture, so 1.5
                        // becomes "1.5" and 0.12345678 becomes "0.123457", whatever the user's
                        // locale.
                        BelravelV381Log(
                            controleLabel,
                            controlePainelId,
                            control.TerminalId,
                            lighting.TerminalId,
                            "V386_ANCORAGEM",
                            ancoragemSuplementar.Owner,
                            ancoragemSuplementar.TNo.ToString(
                                "0.######",
                                CultureInfo.InvariantCulture),
                            ancoragemSuplementar.TLuz.ToString(
                                "0.######",
                                CultureInfo.InvariantCulture),
                            "No=" + ancoragemSuplementar.No
                            + " | PontaConfirmada="
                            + BelravelV386TemPonta(path, ancoragemSuplementar).ToString()
                            + " | DonoNoCaminho="
                            + path.OwnerPath.Contains(
                                ancoragemSuplementar.Owner).ToString());
                    }

                    // Segments are keyed by owner element id. BelravelV386AdicionarPonta may add
                    // the open end segment on the anchor owner.
                    Dictionary<long, List<BelravelV381Faixa>> faixasPorElemento =
                        BelravelV381FaixasDeRota(graph, path);

                    // This runs even when the anchor was discarded and is null.
                    BelravelV386AdicionarPonta(
                        faixasPorElemento,
                        path,
                        ancoragemSuplementar);

                    // Owner ids of zero or less never reach the registers.
                    IEnumerable<long> elementosDaRota = path.OwnerPath
                        .Where(id => id > 0L);

                    // The anchor owner is added only when the open end is confirmed, so its tray
                    // can be recorded even when it is not on OwnerPath; Distinct below stops an
                    // owner that is in both from being handled twice.
                    if (BelravelV386TemPonta(path, ancoragemSuplementar))
                    {
                        elementosDaRota = elementosDaRota.Concat(
                            new[] { ancoragemSuplementar.Owner });
                    }

                    foreach (long ownerId in elementosDaRota.Distinct())
                    {
                        // Owners not loaded in graph.Elements, or without a category, are skipped
                        // silently with no log row.
                        if (!graph.Elements.TryGetValue(ownerId, out Element element)
                            || element == null
                            || element.Category == null)
                        {
                            continue;
                        }

                        int categoriaId = BelravelIdInt(element.Category.Id);

                        // Somente eletrocalha e conexao de eletrocalha.
                        if (categoriaId != -2008130
                            && categoriaId != -2008126)
                        {
                            continue;
                        }

                        // Each tray keeps one list, holding at most one summary per command label
                        // and panel, as the lookup below enforces.
                        if (!_belravelV381RetornosPorElemento.ContainsKey(ownerId))
                        {
                            _belravelV381RetornosPorElemento[ownerId] =
                                new List<ConductorSummary>();
                        }

                        List<ConductorSummary> lista =
                            _belravelV381RetornosPorElemento[ownerId];

                        // Reusing an existing summary means further luminaires of the same
                        // control, or another control with the same label on the same panel, do
                        // not add more entries or raise the return count.
                        ConductorSummary existente = lista.FirstOrDefault(
                            x => x != null
                                 && StringEquals(
                                     SafeString(x.DisplayLabel).Trim(),
                                     controleLabel
                                 )
                                 && x.PanelElementId == controlePainelId
                        );

                        if (existente == null)
                        {
                            // If no summary can be built for the label, the tray is skipped here,
                            // and no segments or control are registered for it either.
                            existente = BuildConductorSummaryForSingleLabel(controleLabel);

                            if (existente == null)
                                continue;

                            existente.DisplayLabel = controleLabel;
                            existente.PanelElementId = controlePainelId;
                            existente.PanelName = SafeString(control.PanelName);
                            // Every conductor kind except the return is zeroed, so the stored
                            // summary carries only return wires.
                            existente.Hot = 0;
                            existente.Neutral = 0;
                            existente.Ground = 0;
                            existente.GroundCableSize = string.Empty;
                            existente.Parallel = 0;
                            existente.PowerParallelPerPhase = 1;
                            existente.PreferirFaseComandoPorLetra = false;
                            existente.FasesExplicitas = string.Empty;

                            // A label that IsBiphasicLightingCommandLabel accepts gets two
                            // returns; any other gets one.
                            existente.Return =
                                IsBiphasicLightingCommandLabel(controleLabel)
                                    ? 2
                                    : 1;

                            // Cable size is set only when the summary is first created, so it
                            // comes from the first matching luminaire, and later luminaires do not
                            // change it.
                            if (!string.IsNullOrWhiteSpace(lighting.CableSize))
                            {
                                existente.CableSize = lighting.CableSize;
                            }

                            lista.Add(existente);
                        }

                        // The same key names this command in both the segment register and the
                        // control register, so BelravelV381PreservarRetornosValidados can rebuild
                        // it from a summary's panel id and label.
                        string chaveComando = BelravelV381ChaveComando(
                            controlePainelId,
                            controleLabel
                        );

                        // When the route has no segments for this owner, the summary added above
                        // stays registered, but no segments or control are recorded; the
                        // REG3_SEM_FAIXA row below notes this.
                        if (faixasPorElemento.TryGetValue(
                                ownerId,
                                out List<BelravelV381Faixa> faixas))
                        {
                            // A control is registered for this tray only when at least one segment
                            // has real length, above 1e-7. BelravelV387UnicoControle reads this
                            // register.
                            if (faixas.Any(
                                    f => f != null
                                         && f.Fim - f.Inicio > 1e-07))
                            {
                                // Keys are compared without case, and each set holds distinct
                                // control TerminalIds, so the same control reached through several
                                // luminaires is counted once.
                                if (!_belravelV387ControlesPorPortador.ContainsKey(ownerId))
                                {
                                    _belravelV387ControlesPorPortador[ownerId] =
                                        new Dictionary<string, HashSet<long>>(
                                            StringComparer.OrdinalIgnoreCase);
                                }

                                if (!_belravelV387ControlesPorPortador[ownerId]
                                    .ContainsKey(chaveComando))
                                {
                                    _belravelV387ControlesPorPortador[ownerId][chaveComando] =
                                        new HashSet<long>();
                                }

                                _belravelV387ControlesPorPortador[ownerId][chaveComando]
                                    .Add(control.TerminalId);
                            }

                            if (!_belravelV381RetornosPorFaixa.ContainsKey(ownerId))
                            {
                                _belravelV381RetornosPorFaixa[ownerId] =
                                    new Dictionary<string, List<BelravelV381Faixa>>(
                                        StringComparer.OrdinalIgnoreCase);
                            }

                            Dictionary<string, List<BelravelV381Faixa>> porComando =
                                _belravelV381RetornosPorFaixa[ownerId];

                            if (!porComando.ContainsKey(chaveComando))
                            {
                                porComando[chaveComando] =
                                    new List<BelravelV381Faixa>();
                            }

                            // Segments from every luminaire path of the command are appended as
                            // they come, so ranges from several luminaires are all kept with no
                            // merging.
                            porComando[chaveComando].AddRange(faixas);

                            foreach (BelravelV381Faixa faixa in faixas)
                            {
                                BelravelV381Log(
                                    controleLabel,
                                    controlePainelId,
                                    control.TerminalId,
                                    lighting.TerminalId,
                                    "FAIXA_CONFIRMADA",
                                    ownerId,
                                    faixa.Inicio.ToString(
                                        "0.######",
                                        CultureInfo.InvariantCulture),
                                    faixa.Fim.ToString(
                                        "0.######",
                                        CultureInfo.InvariantCulture),
                                    "Rota por aresta"
                                );
                            }
                        }
                        else
                        {
                            BelravelV381Log(
                                controleLabel,
                                controlePainelId,
                                control.TerminalId,
                                lighting.TerminalId,
                                "REG3_SEM_FAIXA",
                                ownerId,
                                "",
                                "",
                                "Sem coordenadas por aresta; nao incluir TRAYSEGDATA"
                            );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the same list it receives, changed in place: captured returns missing from it
        /// are appended, and a matching entry's Return may be lowered. A null list, an element that
        /// is not a cable tray or fitting, or a tray with no captured returns gives the input back
        /// unchanged.
        /// </summary>
        private List<ConductorSummary> BelravelV381PreservarRetornosValidados(
            Element element,
            List<ConductorSummary> resumos)
        {
            if (element == null
                || element.Category == null
                || resumos == null)
            {
                return resumos;
            }

            int categoriaId = BelravelIdInt(element.Category.Id);

            if (categoriaId != -2008130
                && categoriaId != -2008126)
            {
                return resumos;
            }

            // The id goes through the same BelravelIdInt conversion as the owner ids used as keys
            // during capture, so both sides look up the same tray.
            long ownerId = BelravelIdInt(element.Id);

            if (!_belravelV381RetornosPorElemento.TryGetValue(
                    ownerId,
                    out List<ConductorSummary> retornos))
            {
                return resumos;
            }

            // Only summaries with a positive return count are considered; those built during
            // capture always hold 1 or 2.
            foreach (ConductorSummary cmd in retornos
                .Where(x => x != null && x.Return > 0))
            {
                string rotuloCmd = SafeString(cmd.DisplayLabel).Trim();
                string comandoCmd = BelravelV381ChaveComando(
                    cmd.PanelElementId,
                    rotuloCmd
                );

                // True only when this exact panel and label key has at least one segment on this
                // tray longer than 1e-7.
                bool temFaixaConfirmada = _belravelV381RetornosPorFaixa.TryGetValue(
                        ownerId,
                        out Dictionary<string, List<BelravelV381Faixa>> porComando)
                    && porComando != null
                    && porComando.TryGetValue(
                        comandoCmd,
                        out List<BelravelV381Faixa> faixasCmd)
                    && faixasCmd != null
                    && faixasCmd.Any(
                        f => f != null
                             && f.Fim - f.Inicio > 1e-07);

                // Compara somente o mesmo comando exato, nunca o nome do circuito.
                List<ConductorSummary> existentesMesmoComando = resumos.Where(
                    x => x != null
                         && x.PanelElementId == cmd.PanelElementId
                         && StringEquals(
                             SafeString(x.DisplayLabel).Trim(),
                             rotuloCmd
                         )
                ).ToList();

                // A command already in the list is never added again. Example: captured Return 1,
                // a single existing entry with Return 3, label "5A" that is not biphasic, a
                // confirmed segment, and one control registered on the tray: the entry is set to 1
                // and logged as Antes=3 | Depois=1. Two controls, or two existing entries, leave
                // it as it is.
                if (existentesMesmoComando.Count > 0)
                {
                    // V387: com um unico controle confirmado no portador,
                    // o retorno do mesmo comando e normalizado para 1.
                    if (temFaixaConfirmada
                        && BelravelV387UnicoControle(
                            ownerId,
                            comandoCmd)
                        && existentesMesmoComando.Count == 1
                        && Regex.IsMatch(
                            rotuloCmd,
                            @"^\d+[A-Za-z]+$")
                        && !IsBiphasicLightingCommandLabel(
                            rotuloCmd)
                        && cmd.Return == 1
                        && existentesMesmoComando[0].Return > 1)
                    {
                        int retornoOriginal =
                            existentesMesmoComando[0].Return;

                        existentesMesmoComando[0].Return = 1;

                        BelravelV381Log(
                            rotuloCmd,
                            cmd.PanelElementId,
                            "",
                            "",
                            "V387_REG3_NORMALIZADO",
                            ownerId,
                            "",
                            "",
                            "Antes=" + retornoOriginal.ToString()
                            + " | Depois=1"
                        );
                    }

                    // Whether normalised or not, a present command skips the append below.
                    continue;
                }

                // The captured summary object itself is appended, so this list and the register
                // share it.
                resumos.Add(cmd);
            }

            return resumos;
        }


        /// <summary>
        /// Builds a key from the panel id in invariant culture and the circuit trimmed and
        /// upper-cased; for example 123 and " l1 " give "123|L1".
        /// </summary>
        private static string BelravelV379Chave(long painel, string circuito)
        {
            return painel.ToString(CultureInfo.InvariantCulture)
                + "|" + SafeCircuitoV379(circuito);
        }

        /// <summary>
        /// A null circuit becomes an empty string, so keys never contain "null".
        /// </summary>
        private static string SafeCircuitoV379(string circuito)
        {
            return (circuito ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Each value is written in double quotes, inner quotes doubled and line breaks turned into
        /// spaces, joined by semicolons; a value a"b becomes "a""b". Nothing is written when the
        /// path is blank, and write failures are ignored.
        /// </summary>
        private void BelravelV379Log(params object[] valores)
        {
            if (string.IsNullOrWhiteSpace(_belravelV379Arquivo))
                return;

            try
            {
                File.AppendAllText(
                    _belravelV379Arquivo,
                    string.Join(";", valores.Select(v =>
                        "\"" + (Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty)
                            .Replace("\"", "\"\"")
                            .Replace("\r", " ")
                            .Replace("\n", " ") + "\""))
                        + "\r\n",
                    new UTF8Encoding(true));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gathers the tray routes of every graph element for the given panel and circuit and keeps
        /// their distinct root points. Only when exactly one root exists does it return that root
        /// owner's graph nodes closest to the point; otherwise the list is empty. Motivo explains
        /// the outcome in every case.
        /// </summary>
        private List<string> BelravelV380NosOrigemValidados(
            GraphBuildResult graph,
            long painelId,
            string circuito,
            out string motivo)
        {
            List<string> saida = new List<string>();
            // This reason stays when the graph is incomplete or no route has a positive root owner
            // and a root point.
            motivo = "SEM_TRAYROOT_V380";

            if (graph == null || graph.Elements == null || graph.ElementNodes == null)
                return saida;

            Dictionary<string, Tuple<long, XYZ>> raizes =
                new Dictionary<string, Tuple<long, XYZ>>(StringComparer.OrdinalIgnoreCase);

            foreach (Element element in graph.Elements.Values)
            {
                if (element == null)
                    continue;

                foreach (BelravelV329TrayRoute route in BelravelV329LerRotasEletrocalha(element))
                {
                    if (route == null
                        || route.PainelId != painelId
                        || !StringEquals(SafeString(route.Circuito).Trim(), circuito)
                        || route.OwnerRaizV380 <= 0L
                        || route.PontoRaizV380 == null)
                    {
                        continue;
                    }

                    // Coordinates are rounded to three decimals before keying, so root points that
                    // differ only beyond that count as one root; x 1.23456 is keyed as "1.235".
                    string chave = route.OwnerRaizV380.ToString(CultureInfo.InvariantCulture)
                        + "|" + Math.Round(route.PontoRaizV380.X, 3).ToString("R", CultureInfo.InvariantCulture)
                        + "|" + Math.Round(route.PontoRaizV380.Y, 3).ToString("R", CultureInfo.InvariantCulture)
                        + "|" + Math.Round(route.PontoRaizV380.Z, 3).ToString("R", CultureInfo.InvariantCulture);

                    if (!raizes.ContainsKey(chave))
                        raizes.Add(chave, Tuple.Create(route.OwnerRaizV380, route.PontoRaizV380));
                }
            }

            if (raizes.Count == 0)
                return saida;

            // Several distinct roots are treated as ambiguous rather than picking one; with two
            // roots the reason reads ORIGENS_MULTIPLAS_2.
            if (raizes.Count != 1)
            {
                motivo = "ORIGENS_MULTIPLAS_" + raizes.Count.ToString(CultureInfo.InvariantCulture);
                return saida;
            }

            Tuple<long, XYZ> raiz = raizes.Values.First();

            // The root owner must have nodes in the graph; otherwise there is nothing to start a
            // path from.
            if (!graph.ElementNodes.TryGetValue(raiz.Item1, out List<string> nosOwner)
                || nosOwner == null
                || nosOwner.Count == 0)
            {
                motivo = "OWNER_ORIGEM_AUSENTE_NO_GRAFO_" + raiz.Item1.ToString();
                return saida;
            }

            // Only keys that exist in graph.Nodes and have a position are kept, ordered from
            // nearest to farthest from the root point.
            var candidatos = nosOwner
                .Where(k => !string.IsNullOrWhiteSpace(k)
                            && graph.Nodes.ContainsKey(k)
                            && graph.Nodes[k].Position != null)
                .Select(k => new
                {
                    No = k,
                    Dist = graph.Nodes[k].Position.DistanceTo(raiz.Item2)
                })
                .OrderBy(x => x.Dist)
                .ToList();

            // Revit measures length in feet, so this is 0.15 m, about 0.492 ft; the nearest node
            // must lie within it.
            double dMax = 0.15d / 0.3048d;

            if (candidatos.Count == 0 || candidatos[0].Dist > dMax)
            {
                motivo = "ORIGEM_SEM_NO_EQUIVALENTE_" + raiz.Item1.ToString();
                return saida;
            }

            motivo = "ORIGEM_VALIDADA_" + raiz.Item1.ToString();

            // Every node within 0.005 m (about 0.0164 ft) of the nearest distance is returned.
            // With a nearest node at 0.100 ft, a node at 0.110 ft is kept and one at 0.130 ft is
            // dropped.
            return candidatos
                .Where(x => x.Dist <= candidatos[0].Dist + (0.005d / 0.3048d))
                .Select(x => x.No)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// With a non-empty origin list, tries every origin and destination pair through
        /// FindShortestPathOwners and keeps the result with the fewest owners. If no pair succeeds,
        /// it returns an empty PathSearchResult instead of using the panel search. Only a null
        /// graph or destination, or a null or empty origin list, leads to
        /// BelravelV284EncontrarCaminhoAtePainelReal.
        /// </summary>
        private PathSearchResult BelravelV380CaminhoAteOrigem(
            GraphBuildResult graph,
            IEnumerable<string> destino,
            long painelId,
            IList<string> origemV380)
        {
            if (graph != null && destino != null && origemV380 != null && origemV380.Count > 0)
            {
                PathSearchResult melhor = null;
                int melhorTamanho = int.MaxValue;

                foreach (string origem in origemV380)
                {
                    foreach (string alvo in destino)
                    {
                        if (string.IsNullOrWhiteSpace(origem)
                            || string.IsNullOrWhiteSpace(alvo))
                        {
                            continue;
                        }

                        // Busca generica real no mesmo grafo; sem caminho artificial.
                        PathSearchResult caminho = FindShortestPathOwners(
                            graph,
                            origem,
                            alvo);

                        // Pairs with no path or an empty owner list are skipped, so they cannot be
                        // chosen as the best result.
                        if (caminho == null
                            || !caminho.Found
                            || caminho.OwnerPath == null
                            || caminho.OwnerPath.Count == 0)
                        {
                            continue;
                        }

                        int tamanho = caminho.OwnerPath.Count;

                        // A strict comparison means that, when two paths have the same owner
                        // count, the first pair found is kept.
                        if (tamanho < melhorTamanho)
                        {
                            melhorTamanho = tamanho;
                            melhor = caminho;
                        }
                    }
                }

                // Reached when origins were given but none connected; a new PathSearchResult is
                // returned so callers get an object rather than null.
                return melhor ?? new PathSearchResult();
            }

            return BelravelV284EncontrarCaminhoAtePainelReal(graph, destino, painelId);
        }
    }
}
