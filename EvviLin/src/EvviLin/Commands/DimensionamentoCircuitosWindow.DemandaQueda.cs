/*
 * Part of the circuit-sizing window that turns the selected demand rule into demand values for
 * feeder items and for consolidated panel feeders, copies voltage-drop and thermal settings onto
 * every circuit item and stores them, and chains voltage drops from the origin through the feeders
 * down to the terminal circuits. The rule name, the combo selections and the shared item
 * collections are read from window fields. Results are written back onto the items, and the grids
 * and summary are then refreshed. While the demand flow writes many items in a row, a shared flag
 * holds back the updates that depend on it. The drop accumulation uses a second flag so that it
 * cannot re-enter itself. A few small helpers sit alongside: the banner, the limit combos, the
 * detail-column toggle and a sort key for circuit numbers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using ComboBox = System.Windows.Controls.ComboBox;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : Window
    {
        /// <summary>
        /// Builds the banner at the top of the window. It is a rounded border with a horizontal
        /// gradient background (angle 0) between two colors, holding the title and a one-line hint
        /// that lists the tabs in working order.
        /// </summary>
        private Border CriarCabecalhoBelravel()
        {
            var header = new LinearGradientBrush(
                Color.FromRgb(10, 143, 232),
                Color.FromRgb(8, 209, 154),
                0);

            var stack = new StackPanel
            {
                Margin = new Thickness(18, 14, 18, 14)
            };

            stack.Children.Add(new TextBlock
            {
                Text = "Dimensionamento de Circuitos",
                Foreground = Brushes.White,
                FontSize = 22,
                FontWeight = FontWeights.Bold
            });

            stack.Children.Add(new TextBlock
            {
                Text = "Trabalhe por etapas nas abas: dimensionamento, proteções, curto-circuito, seletividade e aterramento.",
                Foreground = BelravelBrush(239, 246, 255),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0)
            });

            var border = new Border
            {
                Margin = new Thickness(14, 14, 14, 0),
                Padding = new Thickness(2),
                Background = header,
                CornerRadius = new CornerRadius(14),
                Child = stack
            };

            return border;
        }

        /// <summary>
        /// Sort key for circuit numbers in the PDF, taken from the first run of digits in the text:
        /// "C12-3" gives 12 and "QD2-05" gives 2. Blank text, text with no digits, or a digit run
        /// too long for a long all return long.MaxValue, which puts those circuits at the end of an
        /// ascending sort.
        /// </summary>
        private static long ObterNumeroCircuitoOrdenacaoPdf(string numero)
        {
            if (string.IsNullOrWhiteSpace(numero))
                return long.MaxValue;

            var match = System.Text.RegularExpressions.Regex.Match(numero, @"\d+");
            if (!match.Success)
                return long.MaxValue;

            return long.TryParse(match.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var valor)
                ? valor
                : long.MaxValue;
        }
/// <summary>
/// Shows the reference text for the chosen demand rule. Most rules are matched by their full name,
/// ignoring case. Three families are matched only by the prefix before " -", so any variant under
/// those prefixes gets the same text. Any other value, including null (treated as empty), falls
/// through to the manual-demand text. The full names must stay identical to the ones tested in
/// AplicarRegraDemandaSelecionada, or a calculated rule would be labelled as manual. Errors are
/// swallowed, so a label update never interrupts the caller.
/// </summary>
private void AtualizarTextoNormaDemanda(string regra)
        {
            try
            {
                // The label may not exist yet while the window is still being built; in that case
                // nothing is written.
                if (_textoNormaDemanda == null) return;
                string sel = regra ?? string.Empty;

                if (string.Equals(sel, "Grupo Energisa - Residencial - NDU 001 v7.0", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "NDU 001 v7.0 - novembro/2024 - aplicação residencial";
                else if (string.Equals(sel, "Neoenergia - Residencial - DIS-NOR-030 Rev.07", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "DIS-NOR-030 Rev.07 - 17/04/2026 - aplicação residencial trifásica";
                else if (string.Equals(sel, "Equatorial - Residencial - NT.00001.EQTL Rev.09", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "NT.00001.EQTL Rev.09 - 22/05/2025 - aplicação residencial";
                else if (string.Equals(sel, "Cemig - Residencial - ND-5.1 (2025)", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "ND-5.1 - edição 2025 - aplicação residencial";
                else if (string.Equals(sel, "CPFL/RGE - Residencial - GED 13 v46.0 (2026)", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "GED 13 v46.0 - 19/03/2026 - aplicação residencial CPFL/RGE";
                else if (string.Equals(sel, "Enel Rio - Residencial - IT 263 v1 (2018)", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "IT 263 v1 - 02/03/2018 - Enel Rio; módulos por cômodo, localização 1,00";
                else if (string.Equals(sel, "Light - Residencial - RECON-BT 2026 - Fascículo 06", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "RECON-BT 2026 - Fascículo 06 - aplicação residencial";
                else if (string.Equals(sel, "Amazonas Energia - Residencial - NDEE-02 v02 (2024)", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "NDEE-02 v02 - vigência 17/10/2024 - aplicação residencial";
                else if (sel.StartsWith("Celesc -", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "Celesc N-321.0001 (2025) - estudo de demanda sob responsabilidade do projetista";
                else if (sel.StartsWith("Copel -", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "Copel NTC 901100 - estudo de demanda pelo projetista";
                else if (string.Equals(sel, "EDP São Paulo - Residencial - PT.DT.PDN.00068 v9 (2026)", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "PT.DT.PDN.00068 v9 - vigência 14/04/2026 - EDP São Paulo residencial";
                else if (sel.StartsWith("EDP Espírito Santo -", StringComparison.OrdinalIgnoreCase))
                    _textoNormaDemanda.Text = "PT.DT.PDN.00061 v13 - EDP Espírito Santo dimensiona o padrão pela carga instalada";
                else
                    _textoNormaDemanda.Text = "Demanda adotada manualmente pelo projetista";
            }
            catch { }
        }

        /// <summary>
        /// Calculates and applies demand for every feeder item and every consolidated panel feeder
        /// using one rule. A non-blank regraForcada wins over the combo; otherwise the selected
        /// combo item is used, falling back to the first residential rule when nothing is selected.
        /// forcarAdocao is passed through to the items, which decide with it whether the new value
        /// replaces the adopted one. With atualizarInterfaceECalculos false, the grids and summary
        /// are left alone, so a caller can batch changes and refresh once. Any exception clears the
        /// suspend flag and is shown in a Revit task dialog instead of propagating.
        /// </summary>
        private void AplicarRegraDemandaSelecionada(bool forcarAdocao, string regraForcada = null, bool atualizarInterfaceECalculos = true)
        {
            try
            {
                string sel = string.IsNullOrWhiteSpace(regraForcada)
                    ? _comboRegraDemanda?.SelectedItem as string ?? "Grupo Energisa - Residencial - NDU 001 v7.0"
                    : regraForcada;
                // Each flag compares the exact rule name ignoring case; the names all differ, so
                // at most one flag is true.
                bool residencialEnergisa = string.Equals(sel, "Grupo Energisa - Residencial - NDU 001 v7.0", StringComparison.OrdinalIgnoreCase);
                bool residencialNeoenergia = string.Equals(sel, "Neoenergia - Residencial - DIS-NOR-030 Rev.07", StringComparison.OrdinalIgnoreCase);
                bool residencialEquatorial = string.Equals(sel, "Equatorial - Residencial - NT.00001.EQTL Rev.09", StringComparison.OrdinalIgnoreCase);
                bool residencialCemig = string.Equals(sel, "Cemig - Residencial - ND-5.1 (2025)", StringComparison.OrdinalIgnoreCase);
                bool residencialCpfl = string.Equals(sel, "CPFL/RGE - Residencial - GED 13 v46.0 (2026)", StringComparison.OrdinalIgnoreCase);
                bool residencialEnelRio = string.Equals(sel, "Enel Rio - Residencial - IT 263 v1 (2018)", StringComparison.OrdinalIgnoreCase);
                bool residencialLight = string.Equals(sel, "Light - Residencial - RECON-BT 2026 - Fascículo 06", StringComparison.OrdinalIgnoreCase);
                bool residencialAmazonas = string.Equals(sel, "Amazonas Energia - Residencial - NDEE-02 v02 (2024)", StringComparison.OrdinalIgnoreCase);
                bool residencialEdpSp = string.Equals(sel, "EDP São Paulo - Residencial - PT.DT.PDN.00068 v9 (2026)", StringComparison.OrdinalIgnoreCase);

                // The label is updated before branching, so both the manual path and the
                // calculated path show the right text.
                AtualizarTextoNormaDemanda(sel);

                // && binds tighter than ||, so this path runs when the name is none of the nine
                // calculated rules, or when there is no document to read loads from even if the
                // rule is known. Every feeder is then tagged with the rule and switched to manual
                // demand.
                if (!residencialEnergisa && !residencialNeoenergia && !residencialEquatorial && !residencialCemig && !residencialCpfl && !residencialEdpSp && !residencialEnelRio && !residencialLight && !residencialAmazonas || _doc == null)
                {
                    foreach (var item in _itens)
                    {
                        if (item != null && item.EhAlimentadorDemanda)
                        {
                            item.DefinirRegraDemandaSelecionada(sel, true);
                            item.AtivarDemandaManual();
                        }
                    }

                    // A null consolidated collection is replaced by an empty one, so this loop
                    // simply does nothing.
                    foreach (var geral in _alimentadoresGeraisConsolidados ?? new ObservableCollection<BelravelAlimentadorGeralConsolidadoItem>())
                        geral?.AtivarDemandaManual(sel);

                    if (atualizarInterfaceECalculos)
                    {
                        AtualizarGrades();
                        AtualizarResumo();
                    }
                    return;
                }

                // All electrical systems in the model are collected once and handed to every
                // calculation, instead of being queried again for each item.
                var electricSystems = new FilteredElementCollector(_doc)
                    .OfClass(typeof(ElectricalSystem))
                    .Cast<ElectricalSystem>()
                    .Where(x => x != null)
                    .ToList();

                // Holds back the updates that check this flag while many items change in a row; it
                // is cleared after the loop and also in the catch.
                _suspenderAtualizacaoMed = true;

                foreach (var item in _itens)
                {
                    if (item == null || !item.EhAlimentadorDemanda)
                        continue;

                    // Here exactly one of the nine flags is true, so the final untested branch is
                    // reached only for the one rule left over.
                    var resultado = residencialEnergisa
                        ? BelravelDemandaEnergisaMsService.CalcularResidencial(_doc, item, electricSystems)
                        : residencialNeoenergia
                            ? BelravelDemandaNeoenergiaService.CalcularResidencial(_doc, item, electricSystems)
                            : residencialEquatorial
                                ? BelravelDemandaEquatorialService.CalcularResidencial(_doc, item, electricSystems)
                            : residencialCemig
                                ? BelravelDemandaCemigService.CalcularResidencial(_doc, item, electricSystems)
                                : residencialCpfl
                                    ? BelravelDemandaCpflService.CalcularResidencial(_doc, item, electricSystems)
                                    : residencialEdpSp
                                        ? BelravelDemandaEdpSpService.CalcularResidencial(_doc, item, electricSystems)
                                        : residencialEnelRio
                                            ? BelravelDemandaEnelRioService.CalcularResidencial(_doc, item, electricSystems)
                                            : residencialLight
                                                ? BelravelDemandaLightService.CalcularResidencial(_doc, item, electricSystems)
                                    : BelravelDemandaAmazonasService.CalcularResidencial(_doc, item, electricSystems);

                    // A demand at or below 0.0001 VA means the rule produced nothing for this
                    // feeder; the item keeps its previous rule and values.
                    if (resultado.PotenciaDemandadaVA <= 0.0001)
                        continue;

                    string memoria = resultado.MemoriaResumo;
                    // Loads the rule could not classify were counted at full power, and the memory
                    // text records that.
                    if (resultado.TemCargaNaoClassificada)
                        memoria += " | Cargas não classificadas mantidas a 100%.";

                    // The rule is set with the manual flag false before the value is applied,
                    // which marks the item as calculated rather than manual.
                    item.DefinirRegraDemandaSelecionada(sel, false);
                    item.AplicarDemandaNormativa(resultado.PotenciaDemandadaVA, memoria, forcarAdocao);
                }

                _suspenderAtualizacaoMed = false;
                // Consolidated feeders are rebuilt only after the individual demands are set and
                // the flag is cleared, so they start from the updated feeders.
                AtualizarAlimentadoresGeraisConsolidados();

                if (_alimentadoresGeraisConsolidados != null)
                {
                    // Feeders are grouped by panel name, trimmed and ignoring case, and only
                    // panels with two or more feeders get a consolidated calculation. For example,
                    // feeders on " QGBT" and "qgbt" form a single group of two.
                    foreach (var grupo in _itensAlimentadores
                        .Where(x => x != null && !string.IsNullOrWhiteSpace(x.Painel))
                        .GroupBy(x => x.Painel.Trim(), StringComparer.OrdinalIgnoreCase)
                        .Where(g => g.Count() >= 2))
                    {
                        // Unlike the per-feeder chain, this chain ends in null, so a group that
                        // matches no rule is skipped.
                        var resultado = residencialEnergisa
                            ? BelravelDemandaEnergisaMsService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                            : residencialNeoenergia
                                ? BelravelDemandaNeoenergiaService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                : residencialEquatorial
                                    ? BelravelDemandaEquatorialService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                : residencialCemig
                                    ? BelravelDemandaCemigService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                    : residencialCpfl
                                        ? BelravelDemandaCpflService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                        : residencialEdpSp
                                            ? BelravelDemandaEdpSpService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                            : residencialEnelRio
                                                ? BelravelDemandaEnelRioService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                                : residencialLight
                                                    ? BelravelDemandaLightService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                        : residencialAmazonas
                                            ? BelravelDemandaAmazonasService.CalcularResidencialConsolidado(_doc, grupo, electricSystems)
                                            : null;

                        if (resultado == null)
                            continue;

                        var geral = _alimentadoresGeraisConsolidados.FirstOrDefault(x =>
                            string.Equals(x.Painel, grupo.Key, StringComparison.OrdinalIgnoreCase));

                        // A group is left untouched when there is no consolidated item for the
                        // panel, or when the rule returns no installed power or no demanded power.
                        if (geral == null || resultado.PotenciaInstaladaVA <= 0.0001 || resultado.PotenciaDemandadaVA <= 0.0001)
                            continue;

                        // The suggested factor divides the rule's demand by the consolidated
                        // item's own installed power, which is the Revit-method value, not by the
                        // rule's installed power. For example, 30,000 VA demanded over 50,000 VA
                        // installed gives 0.600. A zero installed power gives 0.
                        double fdEquivalente = geral.PotenciaInstaladaVA > 0.0001
                            ? resultado.PotenciaDemandadaVA / geral.PotenciaInstaladaVA
                            : 0.0;

                        string memoria = resultado.MemoriaResumo
                            + (resultado.TemCargaNaoClassificada ? " | Cargas não classificadas mantidas a 100%." : string.Empty);

                        // The note uses the current culture: installed power with thousands
                        // separators and no decimals, and the factor with three decimals.
                        geral.Observacao = "Demanda TOTAL calculada sobre as cargas terminais consolidadas do " + grupo.Key
                            + " pela regra " + sel
                            + ". Potência instalada equivalente do painel, conforme o método do Revit = "
                            + geral.PotenciaInstaladaVA.ToString("N0", CultureInfo.CurrentCulture)
                            + " VA. FD equivalente sugerido = "
                            + fdEquivalente.ToString("0.000", CultureInfo.CurrentCulture) + ".";

                        geral.AplicarDemandaAutomatica(
                            resultado.PotenciaInstaladaVA,
                            resultado.PotenciaDemandadaVA,
                            sel,
                            memoria,
                            forcarAdocao);
                    }
                }

                if (atualizarInterfaceECalculos)
                {
                    AtualizarGrades();
                    AtualizarResumo();
                }
            }
            catch (Exception ex)
            {
                _suspenderAtualizacaoMed = false;
                TaskDialog.Show("BELRAVEL - Demanda", "Não foi possível aplicar a regra de demanda.\n\n" + ex.Message);
            }
        }

        /// <summary>
        /// Shows the technical-detail columns in the feeder and terminal grids only when the
        /// checkbox exists and is checked; otherwise they are collapsed. Columns are found by
        /// header text, ignoring case, so a header renamed elsewhere without updating this set
        /// drops out of the toggle. Columns with other headers are never touched, and errors are
        /// swallowed.
        /// </summary>
        private void AtualizarVisibilidadeDetalhesTecnicos()
        {
            try
            {
                if (_gridAlimentadores == null && _gridCircuitosTerminais == null)
                    return;

                bool mostrar = _chkDetalhesTecnicos != null && _chkDetalhesTecnicos.IsChecked == true;

                var colunasDetalhe = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "Tipo", "Descrição da carga", "Categoria demanda", "Regra demanda", "Polos",
                    "FCT", "Fρ solo", "FCT×FCA", "Seção térmica", "Seção queda", "Seção N", "Seção PE",
                    "Método", "Cond. carreg.", "Iz0 seção", "Iz corrigida", "Térmico",
                    "Temp. condutor", "Diagnóstico", "Tipo IDR", "Polos IDR", "Tensão IDR", "Origem IDR", "Status IDR"
                };

                foreach (var grid in new[] { _gridAlimentadores, _gridCircuitosTerminais })
                {
                    if (grid == null)
                        continue;

                    foreach (var columnBase in grid.Columns)
                    {
                        var header = columnBase?.Header != null ? columnBase.Header.ToString() : string.Empty;
                        if (!colunasDetalhe.Contains(header))
                            continue;

                        columnBase.Visibility = mostrar ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a small combo for a voltage-drop limit in percent. The initial value is the
        /// option within 0.0001 of selecionado, otherwise padrao. With the terminal options, a
        /// stored 2.2 selects 2.0, while 3.0 selects 3.0. The matching element from the array is
        /// used, so the selection is one of the listed items. A null array gives an empty option
        /// list.
        /// </summary>
        private static ComboBox CriarComboLimiteQuedaBase(double selecionado, double[] opcoes, double padrao, string tooltip)
        {
            var cleanOptions = opcoes ?? new double[0];

            double selected = cleanOptions.Any(x => Math.Abs(x - selecionado) < 0.0001)
                ? cleanOptions.First(x => Math.Abs(x - selecionado) < 0.0001)
                : padrao;

            var combo = new ComboBox
            {
                Width = 58,
                Height = 26,
                ItemsSource = cleanOptions,
                SelectedItem = selected,
                Background = Brushes.White,
                Foreground = Brushes.Black,
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(4, 0, 2, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                ToolTip = tooltip
            };
            return combo;
        }

        /// <summary>
        /// Feeder limits run from 0.5% to 7% in steps of 0.5, with a default of 2%.
        /// </summary>
        private static ComboBox CriarComboLimiteQuedaAlimentador(double selecionado)
        {
            return CriarComboLimiteQuedaBase(
                selecionado,
                new double[] { 0.5, 1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 4.5, 5.0, 5.5, 6.0, 6.5, 7.0 },
                2.0,
                "Limite de projeto para o trecho alimentador entre painéis. A conformidade final também é controlada pelo limite global.");
        }

        /// <summary>
        /// Terminal limits stop at 4%, so a stored value such as 5 is not among the options and
        /// falls back to 2.
        /// </summary>
        private static ComboBox CriarComboLimiteQuedaTerminal(double selecionado)
        {
            return CriarComboLimiteQuedaBase(
                selecionado,
                new double[] { 0.5, 1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0 },
                2.0,
                "Circuito terminal: limite máximo de 4% para a queda de tensão do próprio circuito.");
        }

        /// <summary>
        /// Global limits run from 0.5% to 5% in steps of 0.5, plus 7%, with a default of 4%; a
        /// stored 6 falls back to 4.
        /// </summary>
        private static ComboBox CriarComboLimiteQuedaGlobal(double selecionado)
        {
            return CriarComboLimiteQuedaBase(
                selecionado,
                new double[] { 0.5, 1.0, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0, 4.5, 5.0, 7.0 },
                4.0,
                "Limite global até o ponto de utilização. Os valores de 5% e 7% dependem da origem e das condições da instalação.");
        }

        /// <summary>
        /// Copies the three limits onto every item: feeders get the feeder limit, terminals the
        /// terminal limit, and all items get the global limit. A combo with no selection yields
        /// null from the as double? cast, so the defaults 2, 2 and 4 apply. Only a light grid
        /// refresh follows, and the calculations are then marked as pending.
        /// </summary>
        private void AplicarLimitesQuedaConfigurados()
        {
            double limiteAlimentador = (_comboLimiteQuedaAlimentador?.SelectedItem as double?) ?? 2.0;
            double limiteTerminal = (_comboLimiteQuedaTerminal?.SelectedItem as double?) ?? 2.0;
            double limiteGlobal = (_comboLimiteQuedaGlobal?.SelectedItem as double?) ?? 4.0;

            foreach (var item in _itens)
            {
                if (item == null)
                    continue;

                item.LimiteQuedaTrechoPercentual = item.EhAlimentadorDemanda ? limiteAlimentador : limiteTerminal;
                item.LimiteQuedaGlobalPercentual = limiteGlobal;
            }

            AtualizarGradesLeve();
            MarcarCalculosPendentes(false);
        }

        /// <summary>
        /// Copies the same three limits, plus ambient temperature, soil temperature and soil
        /// thermal resistivity (defaults 30, 20 and 2.5), onto every item. It then hands all six
        /// values, together with the document, to the settings service. Unlike
        /// AplicarLimitesQuedaConfigurados, it neither refreshes the grids nor marks calculations
        /// as pending.
        /// </summary>
        private void GravarConfiguracoesGeraisPersistentes()
        {
            double limiteAlimentador = (_comboLimiteQuedaAlimentador?.SelectedItem as double?) ?? 2.0;
            double limiteTerminal = (_comboLimiteQuedaTerminal?.SelectedItem as double?) ?? 2.0;
            double limiteGlobal = (_comboLimiteQuedaGlobal?.SelectedItem as double?) ?? 4.0;
            double temperaturaAmbiente = (_comboTemperaturaAmbiente?.SelectedItem as double?) ?? 30.0;
            double temperaturaSolo = (_comboTemperaturaSolo?.SelectedItem as double?) ?? 20.0;
            double resistividadeSolo = (_comboResistividadeSolo?.SelectedItem as double?) ?? 2.5;

            foreach (var item in _itens)
            {
                if (item == null)
                    continue;

                item.LimiteQuedaTrechoPercentual = item.EhAlimentadorDemanda ? limiteAlimentador : limiteTerminal;
                item.LimiteQuedaGlobalPercentual = limiteGlobal;
                item.TemperaturaAmbienteC = temperaturaAmbiente;
                item.TemperaturaSoloC = temperaturaSolo;
                item.ResistividadeTermicaSolo = resistividadeSolo;
            }

            BelravelConfiguracoesDimensionamentoService.Gravar(_doc, new BelravelConfiguracoesDimensionamentoPersistidas
            {
                LimiteQuedaAlimentadorPercentual = limiteAlimentador,
                LimiteQuedaTerminalPercentual = limiteTerminal,
                LimiteQuedaGlobalPercentual = limiteGlobal,
                TemperaturaAmbienteC = temperaturaAmbiente,
                TemperaturaSoloC = temperaturaSolo,
                ResistividadeTermicaSolo = resistividadeSolo
            });
        }

        /// <summary>
        /// Builds the key used to match panel names between feeders and terminals. It decomposes
        /// accented letters, drops the accent marks, and keeps only letters and digits in upper
        /// case. For example, "Qd-01 Térreo" and "QD01 TERREO" both become "QD01TERREO". Null or
        /// blank input gives an empty key.
        /// </summary>
        private static string NormalizarChavePainelQueda(string valor)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return string.Empty;

            var normalizado = valor.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();
            foreach (var ch in normalizado)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                    continue;
                if (char.IsLetterOrDigit(ch))
                    sb.Append(char.ToUpperInvariant(ch));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Computes each feeder's drop accumulated from the origin, then each terminal's drop up to
        /// its point of use. A feeder's upstream feeder is another feeder whose destination key
        /// equals this feeder's panel key; its accumulated drop becomes this feeder's previous
        /// drop. For example, QGBT→QD1 at 1.2% and QD1→QD2 at 1.5% accumulate to 1.2% and 2.7%. A
        /// terminal on QD2 at 2.0% then reaches 4.7%.
        /// </summary>
        private void AtualizarQuedasAcumuladas()
        {
            // A call made while a run is already in progress returns at once; the finally block
            // clears the flag even after an error.
            if (_atualizandoQuedasAcumuladas)
                return;

            _atualizandoQuedasAcumuladas = true;
            try
            {
                var alimentadores = (_itensAlimentadores ?? new ObservableCollection<CircuitoDimensionamentoItem>()).Where(x => x != null).ToList();
                // Visit state for this run only: absent means not visited, 1 means in progress, 2
                // means done. Finished feeders are reused within the run, and every new run
                // recomputes from scratch.
                var estado = new Dictionary<CircuitoDimensionamentoItem, int>();
                // Declared as null first so that the delegate can call itself recursively.
                Func<CircuitoDimensionamentoItem, double> calcularAcumulada = null;
                calcularAcumulada = delegate (CircuitoDimensionamentoItem alimentador)
                {
                    if (alimentador == null)
                        return 0.0;

                    int status;
                    if (estado.TryGetValue(alimentador, out status))
                    {
                        if (status == 2)
                            return alimentador.QuedaAcumuladaPercentual;
                        // Reaching a feeder that is still in progress means the destination chain
                        // loops back on itself (A feeds B, B feeds A). The repeated step counts as
                        // 0, so the recursion ends.
                        if (status == 1)
                            return 0.0;
                    }

                    estado[alimentador] = 1;

                    string painelOrigem = NormalizarChavePainelQueda(alimentador.Painel);
                    // When several feeders deliver to the same panel, the first one in list order
                    // is taken as upstream.
                    var anterior = alimentadores.FirstOrDefault(a => a != alimentador
                        && !string.IsNullOrWhiteSpace(a.PainelDestino)
                        && NormalizarChavePainelQueda(a.PainelDestino) == painelOrigem);

                    // A feeder with no upstream feeder starts from 0, so its accumulated drop
                    // equals its own drop.
                    double anteriorQueda = anterior != null ? calcularAcumulada(anterior) : 0.0;
                    alimentador.QuedaAnteriorPercentual = anteriorQueda;
                    alimentador.QuedaAcumuladaPercentual = anteriorQueda + alimentador.QuedaTensaoPercentual;
                    // The path label names the destination panel, falling back to the load
                    // description and then to a generic text.
                    string painelDestinoTexto = !string.IsNullOrWhiteSpace(alimentador.PainelDestino)
                        ? alimentador.PainelDestino
                        : (!string.IsNullOrWhiteSpace(alimentador.DescricaoCargaQdc)
                            ? alimentador.DescricaoCargaQdc
                            : "Painel de destino");

                    alimentador.OrigemQuedaAcumulada = anterior != null
                        ? "Caminho a montante + " + alimentador.Painel + " → " + painelDestinoTexto
                        : "Origem → " + painelDestinoTexto;

                    estado[alimentador] = 2;
                    return alimentador.QuedaAcumuladaPercentual;
                };

                foreach (var alimentador in alimentadores)
                    calcularAcumulada(alimentador);

                foreach (var terminal in (_itensCircuitosTerminais ?? new ObservableCollection<CircuitoDimensionamentoItem>()))
                {
                    if (terminal == null)
                        continue;

                    string painelTerminal = NormalizarChavePainelQueda(terminal.Painel);
                    // A terminal is tied to the feeder that delivers to its panel, compared by
                    // normalized key.
                    var associado = alimentadores.FirstOrDefault(a =>
                        !string.IsNullOrWhiteSpace(a.PainelDestino)
                        && NormalizarChavePainelQueda(a.PainelDestino) == painelTerminal);

                    if (associado == null)
                    {
                        // When no feeder delivers to that panel, a feeder whose load description
                        // or name has the same key is used instead.
                        associado = alimentadores.FirstOrDefault(a =>
                            NormalizarChavePainelQueda(a.DescricaoCargaQdc) == painelTerminal
                            || NormalizarChavePainelQueda(a.Nome) == painelTerminal);
                    }

                    // A terminal with no associated feeder gets a previous drop of 0, so its
                    // accumulated drop is only its own drop.
                    double anteriorQueda = associado != null ? calcularAcumulada(associado) : 0.0;
                    terminal.QuedaAnteriorPercentual = anteriorQueda;
                    terminal.QuedaAcumuladaPercentual = anteriorQueda + terminal.QuedaTensaoPercentual;
                    terminal.OrigemQuedaAcumulada = associado != null
                        ? "Caminho a montante até " + terminal.Painel + " + circuito " + terminal.Numero
                        : "Circuito terminal sem alimentador associado";
                }
            }
            finally
            {
                _atualizandoQuedasAcumuladas = false;
            }
        }
    }
}
