/*
 * Builds the short text summaries shown for circuits, panels and feeders: breaker, main and
 * circuit IDR, DPS, conductors, cable and installation method, and description. It also builds the
 * read-only selectivity and cascade grids, and keeps the consolidated general-entry collection in
 * step with the feeder list. Each summary formatter gathers only the parts that have a usable
 * value, joins them with " | ", and falls back to "—" or a status word when nothing is left. The
 * consolidation reads _itensAlimentadores, groups the feeders by source panel and estimates each
 * group's power through a chain of fallbacks. It then updates _alimentadoresGeraisConsolidados in
 * place, reusing existing items, so a grid bound to it keeps its rows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Newtonsoft.Json;
using BelravelSeletividadeAnaliseItem = EvviLin.Commands.BelravelSelectividadeItem;
using BelravelCascataAnaliseItem = EvviLin.Commands.BelravelSelectividadeItem;

namespace EvviLin.Commands;

internal sealed partial class DimensionamentoCircuitosWindow : Window
{
    /// <summary>
    /// Finds the dimensioning row that matches a short-circuit row. It first tries an exact
    /// CircuitoId match, then falls back to panel name plus circuit number. Returns null when
    /// either input is null or nothing matches.
    /// </summary>
    private CircuitoDimensionamentoItem? EncontrarDimensionamento(BelravelCurtoCircuitoItem circuito)
    {
        if (circuito is null || _itens is null)
            return null;

        // The id match is tried only when both sides have an id, so a row without an id can only
        // be found by the name fallback below.
        CircuitoDimensionamentoItem? direto = _itens.FirstOrDefault(x =>
            x != null &&
            x.CircuitoId != null && circuito.CircuitoId != null &&
            x.CircuitoId.Equals(circuito.CircuitoId));
        if (direto is not null)
            return direto;

        // The fallback compares Painel to Painel and Numero to Circuito, ignoring case;
        // string.Equals treats two null values as equal. The first match in _itens wins.
        return _itens.FirstOrDefault(x =>
            x != null &&
            string.Equals(x.Painel, circuito.Painel, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.Numero, circuito.Circuito, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null name is treated as empty and gives false. The name matches when its trimmed form
    /// starts with "MED" or contains "MEDIDOR" or "ENTRADA" anywhere, ignoring case; for example
    /// "QD Entrada" matches and "QD1" does not.
    /// </summary>
    private static bool EhPainelMedidor(string? painel)
    {
        string nome = (painel ?? string.Empty).Trim();
        return nome.StartsWith("MED", StringComparison.OrdinalIgnoreCase)
            || nome.IndexOf("MEDIDOR", StringComparison.OrdinalIgnoreCase) >= 0
            || nome.IndexOf("ENTRADA", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Values at or below 0.0001 count as absent. For example, maker "A", model "B", 32 A, 3 poles,
    /// curve C and 6 kA give "A — B | 32 A | 3P | curva C | 6 kA". Numbers use "0.##" in the
    /// current culture, so 32.5 shows as "32,5" under a comma-decimal culture.
    /// </summary>
    private static string FormatarDisjuntorResumo(BelravelCurtoCircuitoItem? item)
    {
        if (item is null)
            return "—";

        List<string> partes = new List<string>();
        // Maker and model are trimmed and empty ones are dropped, so when only one is filled it
        // appears alone, without the " — " separator.
        string marcaModelo = string.Join(" — ", new[]
        {
            (item.FabricanteDisjuntor ?? string.Empty).Trim(),
            (item.ModeloDisjuntor ?? string.Empty).Trim()
        }.Where(x => x.Length > 0));

        if (marcaModelo.Length > 0)
            partes.Add(marcaModelo);

        if (item.DisjuntorNominalA > 0.0001)
            partes.Add(item.DisjuntorNominalA.ToString("0.##", CultureInfo.CurrentCulture) + " A");

        if (item.Polos > 0)
            partes.Add(item.Polos.ToString(CultureInfo.CurrentCulture) + "P");

        if (!string.IsNullOrWhiteSpace(item.CurvaDisjuntor))
            partes.Add("curva " + item.CurvaDisjuntor);

        if (item.CapacidadeInterrupcaoKa > 0.0001)
            partes.Add(item.CapacidadeInterrupcaoKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA");

        return partes.Count > 0
            ? string.Join(" | ", partes)
            : "—";
    }

    /// <summary>
    /// Returns "Não utilizado" when there is no panel or the main IDR is off. Returns "Configurado"
    /// when it is on but no field has a value to show.
    /// </summary>
    private static string FormatarIdrPrincipalResumo(BelravelDpsPainelItem? painel)
    {
        if (painel is null || !painel.UsarIdrPrincipal)
            return "Não utilizado";

        var partes = new List<string>();
        string fabricanteModelo = string.Join(" — ", new[]
        {
            (painel.FabricanteIdrCatalogo ?? string.Empty).Trim(),
            (painel.ModeloIdrCatalogo ?? string.Empty).Trim()
        }.Where(x => x.Length > 0));
        if (fabricanteModelo.Length > 0) partes.Add(fabricanteModelo);
        if (painel.CorrenteIdrPrincipalA > 0.0001) partes.Add(painel.CorrenteIdrPrincipalA.ToString("0.##", CultureInfo.CurrentCulture) + " A");
        if (painel.SensibilidadeIdrPrincipalMa > 0.0001) partes.Add(painel.SensibilidadeIdrPrincipalMa.ToString("0.##", CultureInfo.CurrentCulture) + " mA");
        // Catalogue poles take precedence, and the required pole count is used only when the
        // catalogue value is zero or negative; the class on the next lines follows the same
        // catalogue-first rule.
        int polos = painel.PolosIdrCatalogo > 0 ? painel.PolosIdrCatalogo : painel.PolosIdrNecessarios;
        if (polos > 0) partes.Add(polos.ToString(CultureInfo.CurrentCulture) + "P");
        string classe = !string.IsNullOrWhiteSpace(painel.ClasseIdrCatalogo) ? painel.ClasseIdrCatalogo : painel.ClasseIdrPrincipal;
        if (!string.IsNullOrWhiteSpace(classe)) partes.Add(classe);
        return partes.Count > 0 ? string.Join(" | ", partes) : "Configurado";
    }

    /// <summary>
    /// Uses the same pattern as the main IDR summary, for the panel's surge protector. The type
    /// prefers TipoDpsRequerido over Tipo, while poles and connection scheme prefer the catalogue
    /// values. Uc, In and Imax are each added only when above 0.0001.
    /// </summary>
    private static string FormatarDpsResumo(BelravelDpsPainelItem? painel)
    {
        if (painel is null || !painel.UsarDps)
            return "Não utilizado";

        var partes = new List<string>();
        string fabricanteModelo = string.Join(" — ", new[]
        {
            (painel.FabricanteDpsCatalogo ?? string.Empty).Trim(),
            (painel.ModeloDpsCatalogo ?? string.Empty).Trim()
        }.Where(x => x.Length > 0));
        if (fabricanteModelo.Length > 0) partes.Add(fabricanteModelo);
        string tipo = !string.IsNullOrWhiteSpace(painel.TipoDpsRequerido) ? painel.TipoDpsRequerido : painel.Tipo;
        if (!string.IsNullOrWhiteSpace(tipo)) partes.Add(tipo);
        if (painel.UcV > 0.0001) partes.Add("Uc " + painel.UcV.ToString("0.##", CultureInfo.CurrentCulture) + " V");
        if (painel.InKa > 0.0001) partes.Add("In " + painel.InKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA");
        if (painel.ImaxKa > 0.0001) partes.Add("Imax " + painel.ImaxKa.ToString("0.##", CultureInfo.CurrentCulture) + " kA");
        int polos = painel.PolosDpsCatalogo > 0 ? painel.PolosDpsCatalogo : painel.PolosDpsNecessarios;
        if (polos > 0) partes.Add(polos.ToString(CultureInfo.CurrentCulture) + "P");
        string esquema = !string.IsNullOrWhiteSpace(painel.EsquemaLigacaoDpsCatalogo) ? painel.EsquemaLigacaoDpsCatalogo : painel.EsquemaLigacaoDps;
        if (!string.IsNullOrWhiteSpace(esquema)) partes.Add(esquema);
        return partes.Count > 0 ? string.Join(" | ", partes) : "Configurado";
    }

    /// <summary>
    /// Instance method, because a protective feeder looks up its destination panel's settings in
    /// _configuracoesDps. For other circuits, a catalogue maker or model wins. Otherwise the text
    /// reflects the dimensioning state: no row gives "—", not configured gives "Pendente", and
    /// configured without IDR gives "Sem IDR".
    /// </summary>
    private string FormatarIdrCircuitoResumo(BelravelCurtoCircuitoItem? circuito, CircuitoDimensionamentoItem? dim)
    {
        if (circuito is null)
            return "—";

        if (circuito.EhAlimentadorProtecao)
        {
            // A null _configuracoesDps is replaced by an empty collection, so the result becomes
            // "Ver proteção do painel" and no exception is thrown. The panel match ignores case.
            var painelDestino = (_configuracoesDps ?? new ObservableCollection<BelravelDpsPainelItem>()).FirstOrDefault(x => x != null && string.Equals(x.Painel, circuito.PainelDestinoProtecao, StringComparison.OrdinalIgnoreCase));
            return painelDestino is null ? "Ver proteção do painel" : "Principal do destino: " + FormatarIdrPrincipalResumo(painelDestino);
        }

        string fabricanteModelo = string.Join(" — ", new[]
        {
            (circuito.FabricanteIdrCatalogo ?? string.Empty).Trim(),
            (circuito.ModeloIdrCatalogo ?? string.Empty).Trim()
        }.Where(x => x.Length > 0));

        if (fabricanteModelo.Length > 0)
        {
            // On the catalogue path the result is never empty because it starts with the
            // maker/model text. Current and sensitivity still come from the dimensioning row, and
            // the class comes from the catalogue.
            var partesSel = new List<string> { fabricanteModelo };
            if (dim is not null && dim.CorrenteIdrA > 0.0001) partesSel.Add(dim.CorrenteIdrA.ToString("0.##", CultureInfo.CurrentCulture) + " A");
            if (dim is not null && dim.SensibilidadeIdrMa > 0.0001) partesSel.Add(dim.SensibilidadeIdrMa.ToString("0.##", CultureInfo.CurrentCulture) + " mA");
            if (!string.IsNullOrWhiteSpace(circuito.ClasseIdrCatalogo)) partesSel.Add(circuito.ClasseIdrCatalogo);
            return string.Join(" | ", partesSel);
        }

        if (dim is null)
            return "—";

        // IdrConfigurado is checked before UsaIdr, so an unconfigured circuit shows "Pendente"
        // whatever UsaIdr holds.
        if (!dim.IdrConfigurado)
            return "Pendente";

        if (!dim.UsaIdr)
            return "Sem IDR";

        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(dim.ModoIdr)) partes.Add(dim.ModoIdr);
        if (dim.CorrenteIdrA > 0.0001) partes.Add(dim.CorrenteIdrA.ToString("0.##", CultureInfo.CurrentCulture) + " A");
        if (dim.SensibilidadeIdrMa > 0.0001) partes.Add(dim.SensibilidadeIdrMa.ToString("0.##", CultureInfo.CurrentCulture) + " mA");
        if (!string.IsNullOrWhiteSpace(dim.TipoIdr)) partes.Add("Tipo " + dim.TipoIdr);
        if (dim.PolosIdr > 0) partes.Add(dim.PolosIdr.ToString(CultureInfo.CurrentCulture) + "P");

        return partes.Count > 0 ? string.Join(" | ", partes) : "Configurado";
    }

    /// <summary>
    /// Phase, neutral and PE sections each need a value above 0.0001; neutral and PE also need
    /// their TemNeutro or TemPe flag. For example, 2.5 mm² on all three with 2 loaded conductors
    /// gives "F 2,5 mm² | N 2,5 mm² | PE 2,5 mm² | 2 carregados" under a comma-decimal culture.
    /// </summary>
    private static string FormatarCondutoresResumo(BelravelCurtoCircuitoItem? circuito, CircuitoDimensionamentoItem? dim)
    {
        if (circuito is null)
            return "—";

        var partes = new List<string>();

        if (circuito.SecaoMm2 > 0.0001)
            partes.Add("F " + circuito.SecaoMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²");

        if (circuito.TemNeutro && circuito.SecaoNeutroMm2 > 0.0001)
            partes.Add("N " + circuito.SecaoNeutroMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²");

        if (circuito.TemPe && circuito.SecaoPeMm2 > 0.0001)
            partes.Add("PE " + circuito.SecaoPeMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²");

        if (dim != null && dim.CondutoresCarregados > 0)
            partes.Add(dim.CondutoresCarregados.ToString(CultureInfo.CurrentCulture) + " carregados");

        return partes.Count > 0
            ? string.Join(" | ", partes)
            : "—";
    }

    /// <summary>
    /// Summarises the adopted conductor of a consolidated general entry. Parallel conductors are
    /// mentioned only when there are two or more per phase.
    /// </summary>
    private static string FormatarCondutorEntradaGeral(BelravelAlimentadorGeralConsolidadoItem? geral)
    {
        if (geral is null)
            return "—";

        var partes = new List<string>();
        if (geral.SecaoAdotadaMm2 > 0.0001)
            partes.Add("F " + geral.SecaoAdotadaMm2.ToString("0.##", CultureInfo.CurrentCulture) + " mm²");
        if (geral.CondutoresParalelosPorFase > 1)
            partes.Add(geral.CondutoresParalelosPorFase.ToString(CultureInfo.CurrentCulture) + " em paralelo/fase");
        if (!string.IsNullOrWhiteSpace(geral.TipoCaboTexto))
            partes.Add(geral.TipoCaboTexto);

        return partes.Count > 0 ? string.Join(" | ", partes) : "—";
    }

    /// <summary>
    /// Combines cable type and installation method from the dimensioning row, giving "—" when both
    /// are blank or the row is null.
    /// </summary>
    private static string FormatarCaboMetodoResumo(CircuitoDimensionamentoItem? dim)
    {
        if (dim is null)
            return "—";

        var partes = new List<string>();
        if (!string.IsNullOrWhiteSpace(dim.TipoCaboTexto))
            partes.Add(dim.TipoCaboTexto);
        if (!string.IsNullOrWhiteSpace(dim.MetodoInstalacao))
            partes.Add("Método " + dim.MetodoInstalacao);

        return partes.Count > 0
            ? string.Join(" | ", partes)
            : "—";
    }

    /// <summary>
    /// Merges the usage and the description, both trimmed. When the description already contains
    /// the usage (ignoring case) it is returned alone, to avoid repeating it. For example, usage
    /// "Iluminação" with "Iluminação sala" gives "Iluminação sala", with "Sala 1" gives "Iluminação
    /// — Sala 1", and with an empty description gives "Iluminação".
    /// </summary>
    private static string FormatarDescricaoResumo(BelravelCurtoCircuitoItem? circuito, CircuitoDimensionamentoItem? dim)
    {
        string descricao = circuito?.Descricao?.Trim() ?? string.Empty;
        string uso = dim?.Uso?.Trim() ?? string.Empty;

        if (descricao.Length == 0)
            return uso.Length > 0 ? uso : "—";

        if (uso.Length == 0 || descricao.IndexOf(uso, StringComparison.OrdinalIgnoreCase) >= 0)
            return descricao;

        return uso + " — " + descricao;
    }

    /// <summary>
    /// Starts from the shared grid factory, clears its default columns and adds the selectivity
    /// columns. The first three columns (level, panel, circuit) stay frozen while scrolling
    /// sideways. Bindings use nameof, so renaming a property on the item type shows up as a compile
    /// error instead of an empty column.
    /// </summary>
    private DataGrid CriarDataGridSeletividade()
    {
        DataGrid grid = CriarDataGridBelravel(false);
        grid.Columns.Clear();
        grid.FrozenColumnCount = 3;
        grid.IsReadOnly = true;

        grid.Columns.Add(CriarColunaCentralizada("Nível", nameof(BelravelSeletividadeAnaliseItem.NivelCoordenacao), 120));
        grid.Columns.Add(CriarColunaCentralizada("Painel", nameof(BelravelSeletividadeAnaliseItem.Painel), 125));
        grid.Columns.Add(CriarColunaCircuito("Circuito", nameof(BelravelSeletividadeAnaliseItem.Circuito), 80));
        grid.Columns.Add(CriarColunaComTooltip("Descrição", nameof(BelravelSeletividadeAnaliseItem.Descricao), 190));
        grid.Columns.Add(CriarColunaCentralizada("Fabricante montante", nameof(BelravelSeletividadeAnaliseItem.FabricanteMontante), 145));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Modelo montante", nameof(BelravelSeletividadeAnaliseItem.ModeloMontante), 220));
        grid.Columns.Add(CriarColunaCentralizada("Fabricante jusante", nameof(BelravelSeletividadeAnaliseItem.FabricanteJusante), 145));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Modelo jusante", nameof(BelravelSeletividadeAnaliseItem.ModeloJusante), 220));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Proteção a montante", nameof(BelravelSeletividadeAnaliseItem.ProtecaoMontante), 180));
        grid.Columns.Add(CriarColunaCentralizada("In montante", nameof(BelravelSeletividadeAnaliseItem.InMontanteTexto), 105));
        grid.Columns.Add(CriarColunaCentralizada("Curva montante", nameof(BelravelSeletividadeAnaliseItem.CurvaMontante), 105));
        grid.Columns.Add(CriarColunaCentralizada("In jusante", nameof(BelravelSeletividadeAnaliseItem.InJusanteTexto), 100));
        grid.Columns.Add(CriarColunaCentralizada("Curva jusante", nameof(BelravelSeletividadeAnaliseItem.CurvaJusante), 100));
        grid.Columns.Add(CriarColunaCentralizada("Relação In", nameof(BelravelSeletividadeAnaliseItem.RazaoTexto), 100));
        grid.Columns.Add(CriarColunaCentralizada("Magnético J/M", nameof(BelravelSeletividadeAnaliseItem.FaixaMagneticaTexto), 145));
        grid.Columns.Add(CriarColunaCentralizada("Icc no Barramento", nameof(BelravelSeletividadeAnaliseItem.IccTexto), 135));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Resultado final", nameof(BelravelSeletividadeAnaliseItem.Resultado), 390));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status", nameof(BelravelSeletividadeAnaliseItem.Status), 300));

        return grid;
    }

    /// <summary>
    /// Binds to the same item type as the selectivity grid, because both aliases name
    /// BelravelSelectividadeItem. It shows the cascade/backup properties instead of the selectivity
    /// ones, with the same frozen first three columns.
    /// </summary>
    private DataGrid CriarDataGridCascata()
    {
        DataGrid grid = CriarDataGridBelravel(false);
        grid.Columns.Clear();
        grid.FrozenColumnCount = 3;
        grid.IsReadOnly = true;

        grid.Columns.Add(CriarColunaCentralizada("Nível", nameof(BelravelCascataAnaliseItem.NivelCoordenacao), 120));
        grid.Columns.Add(CriarColunaCentralizada("Painel", nameof(BelravelCascataAnaliseItem.Painel), 125));
        grid.Columns.Add(CriarColunaCircuito("Circuito", nameof(BelravelCascataAnaliseItem.Circuito), 80));
        grid.Columns.Add(CriarColunaComTooltip("Descrição", nameof(BelravelCascataAnaliseItem.Descricao), 190));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Montante", nameof(BelravelCascataAnaliseItem.ModeloMontante), 210));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Jusante", nameof(BelravelCascataAnaliseItem.ModeloJusante), 210));
        grid.Columns.Add(CriarColunaCentralizada("Icn/Icu jusante", nameof(BelravelCascataAnaliseItem.IcnJusanteTexto), 125));
        grid.Columns.Add(CriarColunaCentralizada("Icc local", nameof(BelravelCascataAnaliseItem.IccTexto), 115));
        grid.Columns.Add(CriarColunaCentralizada("Capacidade combinada", nameof(BelravelCascataAnaliseItem.CapacidadeCombinadaCascataTexto), 160));
        grid.Columns.Add(CriarColunaCentralizada("Tensão tabela", nameof(BelravelCascataAnaliseItem.TensaoCascataTexto), 115));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Resultado cascata/backup", nameof(BelravelCascataAnaliseItem.ResultadoCascata), 470));
        grid.Columns.Add(CriarColunaCentralizadaComTooltip("Status", nameof(BelravelCascataAnaliseItem.StatusCascata), 260));
        grid.Columns.Add(CriarColunaComTooltip("Fonte / referência", nameof(BelravelCascataAnaliseItem.CascataFonte), 300));

        return grid;
    }

    /// <summary>
    /// Rebuilds the list of consolidated general entries from the feeder rows. It does nothing
    /// while _suspenderAtualizacaoMed is set or the target collection is null.
    /// </summary>
    private void AtualizarAlimentadoresGeraisConsolidados()
    {
        if (_alimentadoresGeraisConsolidados is null || _suspenderAtualizacaoMed)
            return;

        // Indexes the current entries by trimmed panel name, ignoring case. When names repeat,
        // only the first entry is kept, and the reuse below picks it.
        Dictionary<string, BelravelAlimentadorGeralConsolidadoItem> atuais = _alimentadoresGeraisConsolidados
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel))
            .GroupBy(x => x.Painel.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        List<BelravelAlimentadorGeralConsolidadoItem> atualizados = new List<BelravelAlimentadorGeralConsolidadoItem>();
        // Any panel that is the destination of some feeder is fed from upstream. Such panels are
        // excluded, so only top-level panels get a consolidated entry.
        HashSet<string> paineisComAlimentacaoMontante = new HashSet<string>(
            (_itensAlimentadores ?? new ObservableCollection<CircuitoDimensionamentoItem>())
                .Where(x => x != null && !string.IsNullOrWhiteSpace(x.PainelDestino))
                .Select(x => x.PainelDestino.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // A group needs at least two outgoing feeders to be consolidated. Groups are sorted by
        // panel name, and that order becomes the collection order.
        foreach (var grupo in (_itensAlimentadores ?? new ObservableCollection<CircuitoDimensionamentoItem>())
                     .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel))
                     .GroupBy(x => x.Painel.Trim(), StringComparer.OrdinalIgnoreCase)
                     .Where(g => g.Count() >= 2)
                     .Where(g => !paineisComAlimentacaoMontante.Contains(g.Key.Trim()))
                     .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
        {
            List<CircuitoDimensionamentoItem> saidas = grupo.ToList();
            double potenciaVA = 0.0;

            // Power is estimated in three steps, each used only when the previous one gives 0.0001
            // VA or less. First comes the aggregation service by panel name, then the service over
            // the Revit electrical systems behind the feeders' CircuitoId values. Last comes the
            // sum of each feeder's downstream installed power, or its own PotenciaVA clamped at
            // zero.
            potenciaVA = BelravelPotenciaAgregacaoService.ObterPotenciaTotalPainelPorNomeVA(_doc, grupo.Key);
            if (potenciaVA <= 0.0001)
            {
                List<Autodesk.Revit.DB.Electrical.ElectricalSystem> circuitosGrupo = saidas
                    .Select(x => x.CircuitoId is not null ? _doc.GetElement(x.CircuitoId) as Autodesk.Revit.DB.Electrical.ElectricalSystem : null)
                    .Where(x => x is not null)
                    .ToList();
                potenciaVA = BelravelPotenciaAgregacaoService.AgregarCircuitosVA(_doc, circuitosGrupo);
            }

            if (potenciaVA <= 0.0001)
                potenciaVA = saidas.Sum(x => x.PotenciaInstaladaJusanteVA > 0.0001 ? x.PotenciaInstaladaJusanteVA : Math.Max(0.0, x.PotenciaVA));

            // Voltage and poles take the largest positive value among the feeders, and are zero
            // when none has one.
            double tensaoV = saidas.Where(x => x.TensaoV > 0.0001).Select(x => x.TensaoV).DefaultIfEmpty(0.0).Max();
            int polos = saidas.Select(x => Math.Max(0, x.Polos)).DefaultIfEmpty(0).Max();
            double correnteNominalA = CalcularCorrenteConsolidada(potenciaVA, tensaoV, polos);
            // True only when the suggested breaker exceeds 500 A. A current of 500 A maps to 500
            // and gives false, while 500.1 A maps to 630 and gives true.
            bool exigeValidacaoPainel = SugerirDisjuntorEntradaGeral(correnteNominalA) > 500.0;
            // Mixed voltages, compared after rounding to two decimals, take priority over the
            // above-500 A warning. The plain "consolidando N saídas" text is used only when
            // neither applies.
            string observacao = saidas.Where(x => x.TensaoV > 0.0001).Select(x => Math.Round(x.TensaoV, 2)).Distinct().Count() > 1
                ? "Atenção: as saídas possuem tensões diferentes; revisar a entrada geral."
                : exigeValidacaoPainel
                    ? $"Entrada geral consolidada do {grupo.Key}. A corrente nominal instalada está acima de 500 A; revisar o modelo de proteção disponível no catálogo e os cabos em paralelo."
                    : $"Padrão de entrada {grupo.Key} consolidando {saidas.Count.ToString(CultureInfo.CurrentCulture)} saídas.";

            // An existing entry for the panel is reused, so the same object stays in the bound
            // collection; a new one is created only for a newly qualifying panel.
            if (!atuais.TryGetValue(grupo.Key, out BelravelAlimentadorGeralConsolidadoItem? consolidado))
                consolidado = new BelravelAlimentadorGeralConsolidadoItem();

            // The project cable types and sections are passed so the entry can work out its own
            // cable data together with the consolidated values.
            consolidado.AtualizarEstrutura(grupo.Key, saidas.Count, potenciaVA, tensaoV, polos, correnteNominalA, observacao, _tiposCaboProjeto, _secoesCaboProjeto);
            atualizados.Add(consolidado);
        }

        // Entries whose panel no longer qualifies are removed. The loop runs backwards so each
        // RemoveAt leaves the indices still to visit unchanged.
        HashSet<BelravelAlimentadorGeralConsolidadoItem> ativos = new HashSet<BelravelAlimentadorGeralConsolidadoItem>(atualizados);

        for (int i = _alimentadoresGeraisConsolidados.Count - 1; i >= 0; i--)
        {
            if (!ativos.Contains(_alimentadoresGeraisConsolidados[i]))
                _alimentadoresGeraisConsolidados.RemoveAt(i);
        }

        // After the removals, every remaining entry is in atualizados. Walking in order and
        // inserting or moving each item to index i fixes positions 0..i-1 one by one, so the
        // collection ends in sorted order without being cleared.
        for (int i = 0; i < atualizados.Count; i++)
        {
            BelravelAlimentadorGeralConsolidadoItem item = atualizados[i];
            int atual = _alimentadoresGeraisConsolidados.IndexOf(item);
            if (atual < 0)
                _alimentadoresGeraisConsolidados.Insert(i, item);
            else if (atual != i)
                _alimentadoresGeraisConsolidados.Move(atual, i);
        }

        // Any exception from refreshing the grid is ignored, so the update itself is not
        // interrupted by the view.
        try { _gridAlimentadoresGerais?.Items.Refresh(); } catch { }
    }

    /// <summary>
    /// Returns the smallest standard rating at or above the current, with a 0.0001 tolerance: 47 A
    /// gives 50, and zero or a negative value gives 2. Above 1600 A, FirstOrDefault yields 0, so
    /// the largest rating, 1600, is returned.
    /// </summary>
    private static double SugerirDisjuntorEntradaGeral(double correnteA)
    {
        double[] pradrao = new[] { 2.0, 4.0, 6.0, 10.0, 16.0, 20.0, 25.0, 32.0, 40.0, 50.0, 63.0, 80.0, 100.0, 125.0, 160.0, 200.0, 250.0, 315.0, 400.0, 500.0, 630.0, 800.0, 1000.0, 1250.0, 1600.0 };
        double escolhido = pradrao.FirstOrDefault(x => x + 0.0001 >= correnteA);
        return escolhido > 0.0001 ? escolhido : pradrao.Last();
    }
}
