/*
 * Builds the overview tab of the circuit sizing window. AtualizarVisaoGeral clears and refills two
 * lists from the window's DPS settings, short-circuit rows, sizing items and consolidated general
 * feeders: one summary per panel and one per circuit. It then calls AtualizarCardsVisaoGeral,
 * which turns those lists into indicator cards and per-panel cards. Last, it refreshes the two
 * grids bound to the same lists. The static helpers only build WPF element trees with fixed
 * colours from BelravelBrush. Missing text is shown as "—" throughout.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace EvviLin.Commands
{
    internal sealed partial class DimensionamentoCircuitosWindow : Window
    {
        /// <summary>
        /// Builds an indicator card: a thin coloured stripe on the left and a stack on the right
        /// holding a small title, a large value and an optional detail line. Width defaults to 220;
        /// the caller passes 260 or 350 for cards with longer detail text. A blank value is drawn
        /// as "—".
        /// </summary>
        private static Border CriarCardIndicadorVisaoGeral(
            string titulo,
            string valor,
            string detalhe,
            double largura = 220)
        {
            Border card = new Border
            {
                Width = largura,
                MinHeight = 86,
                Margin = new Thickness(4),
                Padding = new Thickness(12, 10, 12, 10),
                Background = BelravelBrush(21, 32, 49),
                BorderBrush = BelravelBrush(46, 72, 94),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9)
            };

            // Column 0 is a fixed 4 px strip for the accent bar, and the star column takes the
            // rest of the card width for the text.
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border accent = new Border
            {
                Background = BelravelBrush(0, 188, 212),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 1, 0, 1)
            };
            Grid.SetColumn(accent, 0);
            grid.Children.Add(accent);

            StackPanel painel = new StackPanel
            {
                Margin = new Thickness(11, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            painel.Children.Add(new TextBlock
            {
                Text = titulo,
                Foreground = BelravelBrush(148, 163, 184),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            painel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(valor) ? "—" : valor,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 20,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new Thickness(0, 2, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap
            });

            // A blank detail adds no third line at all, rather than a dash, so the card falls back
            // to its 86 px minimum height.
            if (!string.IsNullOrWhiteSpace(detalhe))
            {
                painel.Children.Add(new TextBlock
                {
                    Text = detalhe,
                    Foreground = BelravelBrush(188, 211, 229),
                    FontSize = 10,
                    Margin = new Thickness(0, 3, 0, 0),
                    TextWrapping = System.Windows.TextWrapping.Wrap
                });
            }

            Grid.SetColumn(painel, 1);
            grid.Children.Add(painel);
            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Builds one label/value field in a small bordered box. The 7 px bottom margin spaces
        /// fields that are stacked in a StackPanel. It returns the Border, so a caller can replace
        /// the margin when it places the field elsewhere, as the conductor field does.
        /// </summary>
        private static Border CriarCampoCardVisaoGeral(string rotulo, string valor)
        {
            StackPanel painel = new StackPanel();
            painel.Children.Add(new TextBlock
            {
                Text = rotulo,
                Foreground = BelravelBrush(34, 211, 238),
                FontSize = 9,
                FontWeight = System.Windows.FontWeights.SemiBold
            });
            painel.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(valor) ? "—" : valor,
                Foreground = BelravelBrush(239, 246, 255),
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0)
            });

            return new Border
            {
                Background = BelravelBrush(25, 37, 54),
                BorderBrush = BelravelBrush(48, 64, 84),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(9, 7, 9, 7),
                Margin = new Thickness(0, 0, 0, 7),
                Child = painel
            };
        }

        /// <summary>
        /// Builds the large card for one panel summary; a null item is swapped for a fresh default
        /// instance. medidor is true when Tipo contains "Medidor" (ignoring case), which matches
        /// the "Medidor / entrada" label that AtualizarVisaoGeral writes. That flag picks the
        /// colours of the border, header and badge and the subtitle text.
        /// </summary>
        private Border CriarCardPainelVisaoGeral(BelravelVisaoGeralPainelItem item)
        {
            item = item ?? new BelravelVisaoGeralPainelItem();
            bool medidor = item.Tipo.IndexOf("Medidor", StringComparison.OrdinalIgnoreCase) >= 0;

            // Meters get a cyan border and distribution boards a green one. The header underline
            // and badge background repeat the same choice, so each card keeps one colour.
            Border card = new Border
            {
                Width = 665,
                MinHeight = 280,
                Margin = new Thickness(4),
                Background = BelravelBrush(19, 29, 45),
                BorderBrush = medidor ? BelravelBrush(0, 188, 212) : BelravelBrush(74, 222, 128),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10)
            };

            // Three auto-height rows: the header, the two-column body, and the full-width feeder
            // conductor field.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Only the top corners are rounded, at 9 against the outer card's 10 and its 1 px
            // border, so the header fills the card's rounded top without a gap.
            Border header = new Border
            {
                Background = BelravelBrush(14, 23, 38),
                BorderBrush = medidor ? BelravelBrush(0, 188, 212) : BelravelBrush(74, 222, 128),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(9, 9, 0, 0),
                Padding = new Thickness(13, 10, 13, 10)
            };

            Grid headerGrid = new Grid();
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel identificacao = new StackPanel();
            identificacao.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(item.Painel) ? "PAINEL" : item.Painel,
                Foreground = System.Windows.Media.Brushes.White,
                FontSize = 17,
                FontWeight = System.Windows.FontWeights.Bold
            });
            identificacao.Children.Add(new TextBlock
            {
                Text = medidor ? "Entrada principal do projeto" : "Quadro de distribuição",
                Foreground = BelravelBrush(148, 163, 184),
                FontSize = 10,
                Margin = new Thickness(0, 2, 0, 0)
            });
            identificacao.Children.Add(new TextBlock
            {
                Text = "Potência instalada: " + (string.IsNullOrWhiteSpace(item.PotenciaInstalada) ? "—" : item.PotenciaInstalada),
                Foreground = BelravelBrush(125, 211, 252),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 0)
            });
            Grid.SetColumn(identificacao, 0);
            headerGrid.Children.Add(identificacao);

            // The badge repeats Tipo in capitals, so "Medidor / entrada" shows as "MEDIDOR /
            // ENTRADA". A blank Tipo falls back to "PAINEL".
            Border badge = new Border
            {
                Background = medidor ? BelravelBrush(0, 118, 160) : BelravelBrush(33, 115, 75),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(11, 4, 11, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = string.IsNullOrWhiteSpace(item.Tipo) ? "PAINEL" : item.Tipo.ToUpperInvariant(),
                    Foreground = System.Windows.Media.Brushes.White,
                    FontSize = 9,
                    FontWeight = System.Windows.FontWeights.Bold
                }
            };
            Grid.SetColumn(badge, 1);
            headerGrid.Children.Add(badge);

            header.Child = headerGrid;
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            Grid body = new Grid { Margin = new Thickness(12, 11, 12, 4) };
            // After the 10 px gutter, the width is split 0.85 to 1.35. On the 665 px card, about
            // 39 % goes to connection data and 61 % to the longer protection texts.
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.85, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.35, GridUnitType.Star) });

            StackPanel esquerda = new StackPanel();
            esquerda.Children.Add(new TextBlock
            {
                Text = "CONEXÃO",
                Foreground = BelravelBrush(148, 163, 184),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            esquerda.Children.Add(CriarCampoCardVisaoGeral("ALIMENTADO POR", item.AlimentadoPor));
            esquerda.Children.Add(CriarCampoCardVisaoGeral("CIRCUITO DE ALIMENTAÇÃO", FormatarCircuitoExibicao(item.CircuitoAlimentacao)));
            // The two values are joined into one field, so it is never blank and never falls back
            // to its own dash. Because AtualizarVisaoGeral stores "—" for missing parts, it reads
            // like "220 V  |  —".
            esquerda.Children.Add(CriarCampoCardVisaoGeral("TENSÃO / ATERRAMENTO", item.Tensao + "  |  " + item.Aterramento));
            Grid.SetColumn(esquerda, 0);
            body.Children.Add(esquerda);

            StackPanel direita = new StackPanel();
            direita.Children.Add(new TextBlock
            {
                Text = "PROTEÇÕES",
                Foreground = BelravelBrush(148, 163, 184),
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 6)
            });
            direita.Children.Add(CriarCampoCardVisaoGeral("DISJUNTOR", item.Disjuntor));
            direita.Children.Add(CriarCampoCardVisaoGeral("IDR PRINCIPAL", item.IdrPrincipal));
            direita.Children.Add(CriarCampoCardVisaoGeral("DPS", item.Dps));
            Grid.SetColumn(direita, 2);
            body.Children.Add(direita);

            Grid.SetRow(body, 1);
            root.Children.Add(body);

            // The conductor field sits alone in row 2, spanning the card. Its margin is replaced
            // to line up with the body's 12 px sides and to leave space above the card's bottom
            // edge.
            Border condutorBorda = CriarCampoCardVisaoGeral("CONDUTOR DE ALIMENTAÇÃO", item.CondutorAlimentador);
            condutorBorda.Margin = new Thickness(12, 0, 12, 12);
            Grid.SetRow(condutorBorda, 2);
            root.Children.Add(condutorBorda);

            card.Child = root;
            return card;
        }

        /// <summary>
        /// Rebuilds both card panels from the summary lists. It returns silently until both
        /// container panels exist. It reads _visaoGeralPaineis and _visaoGeralCircuitos, so it
        /// gives current numbers only after AtualizarVisaoGeral has refilled them, which is why
        /// that method calls it last.
        /// </summary>
        private void AtualizarCardsVisaoGeral()
        {
            if (_cardsResumoVisaoGeral == null || _cardsPaineisVisaoGeral == null)
                return;

            _cardsResumoVisaoGeral.Children.Clear();
            _cardsPaineisVisaoGeral.Children.Clear();

            // Meters are the panel summaries whose Tipo contains "Medidor"; every other entry
            // counts as a QDC. For example, 5 summaries with 1 meter give 4 QDCs.
            int quantidadeMedidores = System.Linq.Enumerable.Count(_visaoGeralPaineis,
                x => x != null && x.Tipo.IndexOf("Medidor", StringComparison.OrdinalIgnoreCase) >= 0);
            int quantidadePaineis = _visaoGeralPaineis.Count - quantidadeMedidores;
            // Feeders and terminals are counted from the "Alimentador"/"Terminal" labels that
            // AtualizarVisaoGeral assigns to each circuit summary.
            int quantidadeAlimentadores = System.Linq.Enumerable.Count(_visaoGeralCircuitos,
                x => x != null && string.Equals(x.Tipo, "Alimentador", StringComparison.OrdinalIgnoreCase));
            int quantidadeTerminais = System.Linq.Enumerable.Count(_visaoGeralCircuitos,
                x => x != null && string.Equals(x.Tipo, "Terminal", StringComparison.OrdinalIgnoreCase));
            // Sums PotenciaVA over the raw sizing items rather than the summaries. Items typed
            // Alimentador are excluded, and so are items whose panel name contains "MED"; a null
            // panel name is kept. For example, terminals of 1500 VA and 2000 VA plus a 3500 VA
            // feeder total 3500 VA.
            double potenciaTerminais = System.Linq.Enumerable.Sum(
                System.Linq.Enumerable.Where(_itens ?? new System.Collections.ObjectModel.ObservableCollection<CircuitoDimensionamentoItem>(),
                    x => x != null
                         && !string.Equals(x.TipoCircuito, "Alimentador", StringComparison.OrdinalIgnoreCase)
                         && (x.Painel == null || x.Painel.IndexOf("MED", StringComparison.OrdinalIgnoreCase) < 0)),
                x => x.PotenciaVA);

            // Collects the trimmed grounding schemes of all panels and removes duplicates ignoring
            // case (the first spelling met is kept). They are joined with ", " for the power
            // card's detail line.
            string aterramentos = string.Join(", ", System.Linq.Enumerable.Distinct(
                System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Where(_visaoGeralPaineis, x => x != null && !string.IsNullOrWhiteSpace(x.Aterramento)),
                    x => x.Aterramento.Trim()),
                StringComparer.OrdinalIgnoreCase));

            // Manufacturer preferences are read from the catalogue service for the current
            // document; a blank result is shown as "Automático".
            string fabricantes = BelravelDispositivoCatalogoService.ObterResumoPreferenciasCatalogo(_doc);

            _cardsResumoVisaoGeral.Children.Add(CriarCardIndicadorVisaoGeral(
                "MEDIDORES / ENTRADAS", quantidadeMedidores.ToString(System.Globalization.CultureInfo.CurrentCulture), "Pontos de entrada identificados"));
            _cardsResumoVisaoGeral.Children.Add(CriarCardIndicadorVisaoGeral(
                "QDCS", quantidadePaineis.ToString(System.Globalization.CultureInfo.CurrentCulture), "Quadros de distribuição"));
            _cardsResumoVisaoGeral.Children.Add(CriarCardIndicadorVisaoGeral(
                "ALIMENTADORES", quantidadeAlimentadores.ToString(System.Globalization.CultureInfo.CurrentCulture), "Ligações entre painéis"));
            _cardsResumoVisaoGeral.Children.Add(CriarCardIndicadorVisaoGeral(
                "CIRCUITOS TERMINAIS", quantidadeTerminais.ToString(System.Globalization.CultureInfo.CurrentCulture), "Saídas para as cargas"));
            _cardsResumoVisaoGeral.Children.Add(CriarCardIndicadorVisaoGeral(
                "POTÊNCIA APARENTE",
                potenciaTerminais.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " VA",
                string.IsNullOrWhiteSpace(aterramentos) ? "Esquema de aterramento não informado" : "Aterramento: " + aterramentos,
                largura: 260));
            _cardsResumoVisaoGeral.Children.Add(CriarCardIndicadorVisaoGeral(
                "FABRICANTES ADOTADOS",
                "DJ / IDR / DPS",
                string.IsNullOrWhiteSpace(fabricantes) ? "Automático" : fabricantes,
                largura: 350));

            // One panel card is added per summary, in list order, which AtualizarVisaoGeral has
            // already sorted with meters first.
            foreach (BelravelVisaoGeralPainelItem painel in _visaoGeralPaineis)
            {
                _cardsPaineisVisaoGeral.Children.Add(CriarCardPainelVisaoGeral(painel));
            }
        }

        /// <summary>
        /// Rebuilds both overview lists and then the cards and grids. It returns until both
        /// collections exist. The lists are cleared first and filled in place, so bound grids keep
        /// the same collection instances.
        /// </summary>
        private void AtualizarVisaoGeral()
        {
            if (_visaoGeralPaineis == null || _visaoGeralCircuitos == null)
                return;

            _visaoGeralPaineis.Clear();
            _visaoGeralCircuitos.Clear();

            // The panel list comes from DPS settings entries with a non-blank name. Meters sort
            // first (key 0 before 1), then names sort ignoring case. Duplicate names are not
            // merged, so each entry yields its own summary.
            var paineis = System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(_configuracoesDps ?? new System.Collections.ObjectModel.ObservableCollection<BelravelDpsPainelItem>(),
                            x => x != null && !string.IsNullOrWhiteSpace(x.Painel)),
                        x => EhPainelMedidor(x.Painel) ? 0 : 1),
                    x => x.Painel,
                    StringComparer.OrdinalIgnoreCase));

            foreach (BelravelDpsPainelItem painel in paineis)
            {
                bool ehMedidor = EhPainelMedidor(painel.Painel);
                // These are the feeder short-circuit rows that leave this panel. The meter
                // branches use them to tell one outgoing feeder from several.
                var curtosPainel = System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Where(
                        _curtosAlimentadores ?? new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoCircuitoItem>(),
                        x => x != null && string.Equals(x.Painel, painel.Painel, StringComparison.OrdinalIgnoreCase)));

                // For a meter, its protection is the outgoing feeder only when exactly one exists;
                // with none or several, it stays null here. For a QDC, it is the first feeder row
                // whose protected destination is this panel.
                BelravelCurtoCircuitoItem alimentadorProtecao = ehMedidor
                    ? (curtosPainel.Count == 1 ? curtosPainel[0] : null)
                    : System.Linq.Enumerable.FirstOrDefault(
                        _curtosAlimentadores ?? new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoCircuitoItem>(),
                        x => x != null && string.Equals(x.PainelDestinoProtecao, painel.Painel, StringComparison.OrdinalIgnoreCase));

                // Fallback for a QDC with no direct match: find the sizing feeder whose
                // destination is this panel, then its short-circuit row. The row matches by equal
                // CircuitoId, or else by the same source panel and circuit number.
                if (!ehMedidor && alimentadorProtecao == null)
                {
                    CircuitoDimensionamentoItem alimentadorDim =
                        System.Linq.Enumerable.FirstOrDefault(
                            _itensAlimentadores ?? new System.Collections.ObjectModel.ObservableCollection<CircuitoDimensionamentoItem>(),
                            x => x != null && string.Equals(x.PainelDestino, painel.Painel, StringComparison.OrdinalIgnoreCase));

                    if (alimentadorDim != null)
                    {
                        alimentadorProtecao = System.Linq.Enumerable.FirstOrDefault(
                            _curtosAlimentadores ?? new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoCircuitoItem>(),
                            x => x != null && (
                                   (x.CircuitoId != null && alimentadorDim.CircuitoId != null && x.CircuitoId.Equals(alimentadorDim.CircuitoId)) ||
                                   (string.Equals(x.Painel, alimentadorDim.Painel, StringComparison.OrdinalIgnoreCase) &&
                                    string.Equals(x.Circuito, alimentadorDim.Numero, StringComparison.OrdinalIgnoreCase))));
                    }
                }

                // The consolidated general feeder for this panel name. It is used for meters with
                // several outputs, and as the last source when no feeder protection was found.
                BelravelAlimentadorGeralConsolidadoItem geral =
                    System.Linq.Enumerable.FirstOrDefault(
                        _alimentadoresGeraisConsolidados ?? new System.Collections.ObjectModel.ObservableCollection<BelravelAlimentadorGeralConsolidadoItem>(),
                        x => x != null && string.Equals(x.Painel, painel.Painel, StringComparison.OrdinalIgnoreCase));

                // Defaults stay "—" unless a branch below fills them; only meters get a
                // supplier-side source label up front.
                string circuitoAlimentacao = "—";
                string alimentadoPor = ehMedidor ? "Fonte / concessionária" : "—";
                string disjuntor = "—";
                string condutorAlimentador = "—";
                // Starting voltage is the DPS entry's applied IDR voltage, counted only above
                // 0.0001. "0.##" drops trailing zeros, so 220 gives "220 V" and 127.5 gives "127.5
                // V", with the culture's decimal mark.
                string tensaoResumo = painel.TensaoIdrAplicadaV > 0.0001
                    ? painel.TensaoIdrAplicadaV.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture) + " V"
                    : "—";
                string potenciaResumo = "—";

                // Three cases, in priority order: a meter with several feeders; any panel with a
                // matched protecting feeder; then a general consolidated feeder. A meter with
                // exactly one feeder takes the second branch. A panel matching none keeps every
                // placeholder.
                if (ehMedidor && curtosPainel.Count > 1)
                {
                    circuitoAlimentacao = "Vários alimentadores";
                    disjuntor = "Ver alimentadores na relação abaixo";
                    condutorAlimentador = "Ver alimentadores na relação abaixo";

                    // Without a general item, the "see list" texts remain. With one, its breaker
                    // and conductor replace them, and voltage and power are overwritten only when
                    // they are positive.
                    if (geral != null)
                    {
                        disjuntor = "Geral " + geral.DisjuntorAdotadoTexto;
                        condutorAlimentador = FormatarCondutorEntradaGeral(geral);
                        if (geral.TensaoV > 0.0001)
                            tensaoResumo = geral.TensaoTexto;
                        if (geral.PotenciaInstaladaVA > 0.0001)
                            potenciaResumo = geral.PotenciaInstaladaVA.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " VA";
                    }
                }
                else if (alimentadorProtecao != null)
                {
                    // For a QDC, the source panel is the feeder row's own Painel. A meter keeps
                    // the supplier label even on this branch.
                    circuitoAlimentacao = string.IsNullOrWhiteSpace(alimentadorProtecao.Circuito)
                        ? "—"
                        : alimentadorProtecao.Circuito;
                    alimentadoPor = ehMedidor
                        ? "Fonte / concessionária"
                        : string.IsNullOrWhiteSpace(alimentadorProtecao.Painel)
                            ? "—"
                            : alimentadorProtecao.Painel;
                    disjuntor = FormatarDisjuntorResumo(alimentadorProtecao);
                    CircuitoDimensionamentoItem alimentadorDim = EncontrarDimensionamento(alimentadorProtecao);
                    condutorAlimentador = FormatarCondutoresResumo(alimentadorProtecao, alimentadorDim);
                    if (alimentadorProtecao.TensaoV > 0.0001)
                        tensaoResumo = alimentadorProtecao.TensaoTexto;
                    if (alimentadorDim != null)
                    {
                        // Downstream installed power is preferred, falling back to the feeder's
                        // own PotenciaVA. For example, 0 downstream and 4500 VA own power show
                        // "4,500 VA". Nothing is written when both are zero.
                        double pot = alimentadorDim.PotenciaInstaladaJusanteVA > 0.0001
                            ? alimentadorDim.PotenciaInstaladaJusanteVA
                            : alimentadorDim.PotenciaVA;
                        if (pot > 0.0001)
                            potenciaResumo = pot.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " VA";
                    }
                }
                else if (geral != null)
                {
                    circuitoAlimentacao = "GERAL";
                    disjuntor = "Geral " + geral.DisjuntorAdotadoTexto;
                    condutorAlimentador = FormatarCondutorEntradaGeral(geral);
                    // Unlike the other branches, voltage here is taken from the general item
                    // without a positive check.
                    tensaoResumo = geral.TensaoTexto;
                    if (geral.PotenciaInstaladaVA > 0.0001)
                        potenciaResumo = geral.PotenciaInstaladaVA.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " VA";
                }

                // Meters are labelled "Medidor / entrada" because the card and counter code detect
                // meters by the substring "Medidor" in this label.
                _visaoGeralPaineis.Add(new BelravelVisaoGeralPainelItem
                {
                    Tipo = ehMedidor ? "Medidor / entrada" : "QDC",
                    Painel = painel.Painel ?? string.Empty,
                    AlimentadoPor = alimentadoPor,
                    CircuitoAlimentacao = circuitoAlimentacao,
                    Tensao = tensaoResumo,
                    PotenciaInstalada = potenciaResumo,
                    Disjuntor = disjuntor,
                    IdrPrincipal = FormatarIdrPrincipalResumo(painel),
                    Dps = FormatarDpsResumo(painel),
                    CondutorAlimentador = condutorAlimentador,
                    Aterramento = string.IsNullOrWhiteSpace(painel.EsquemaAterramentoProjeto)
                        ? "—"
                        : painel.EsquemaAterramentoProjeto
                });
            }

            // Feeder rows and terminal rows are joined and nulls dropped. They are sorted feeders
            // first, then by panel, then by circuit, using ordinal text comparison ignoring case,
            // so circuit "10" sorts before "2".
            var todosCircuitos = System.Linq.Enumerable.ThenBy(
                System.Linq.Enumerable.ThenBy(
                    System.Linq.Enumerable.OrderBy(
                        System.Linq.Enumerable.Where(
                            System.Linq.Enumerable.Concat(
                                _curtosAlimentadores ?? new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoCircuitoItem>(),
                                _curtosCircuitos ?? new System.Collections.ObjectModel.ObservableCollection<BelravelCurtoCircuitoItem>()),
                            x => x != null),
                        x => x.EhAlimentadorProtecao ? 0 : 1),
                    x => x.Painel,
                    StringComparer.OrdinalIgnoreCase),
                x => x.Circuito,
                StringComparer.OrdinalIgnoreCase);

            foreach (BelravelCurtoCircuitoItem circuito in todosCircuitos)
            {
                // The matching sizing item supplies the description, IDR, conductor and
                // cable-method texts. Each formatter is handed it directly, null included.
                CircuitoDimensionamentoItem dimensionamento = EncontrarDimensionamento(circuito);
                _visaoGeralCircuitos.Add(new BelravelVisaoGeralCircuitoItem
                {
                    Tipo = circuito.EhAlimentadorProtecao ? "Alimentador" : "Terminal",
                    Painel = circuito.Painel ?? string.Empty,
                    Destino = circuito.EhAlimentadorProtecao && !string.IsNullOrWhiteSpace(circuito.PainelDestinoProtecao)
                        ? circuito.PainelDestinoProtecao
                        : "—",
                    Circuito = circuito.Circuito ?? string.Empty,
                    Descricao = FormatarDescricaoResumo(circuito, dimensionamento),
                    Tensao = circuito.TensaoTexto,
                    Disjuntor = FormatarDisjuntorResumo(circuito),
                    Idr = FormatarIdrCircuitoResumo(circuito, dimensionamento),
                    Condutores = FormatarCondutoresResumo(circuito, dimensionamento),
                    CaboMetodo = FormatarCaboMetodoResumo(dimensionamento),
                    Comprimento = circuito.ComprimentoTexto
                });
            }

            // Cards are rebuilt only after both lists are complete, since the counters read them.
            AtualizarCardsVisaoGeral();

            // Items.Refresh makes each grid re-read its rows. An exception, such as the one WPF
            // raises while a grid is in an edit transaction, is swallowed so the rest of the
            // overview still updates.
            try { _gridVisaoGeralPaineis?.Items.Refresh(); } catch { }
            try { _gridVisaoGeralCircuitos?.Items.Refresh(); } catch { }
        }
    }
}
