using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;

namespace EvviLin.Commands
{
    public partial class CmdEletrodutoAutomatico
    {
        private partial class EletrodutoConfigWindow
        {
            /// <summary>
            /// Builds every control first, then wires the event handlers, then lays out the cards,
            /// and finally sets each group's enabled state. The handlers only react to later
            /// changes, so the three Update calls at the end are what set the starting state.
            /// </summary>
            public EletrodutoConfigWindow(List<ConduitType> conduitTypes, Document doc)
            {
                Title = "BELRAVEL Electric Tools - Eletroduto Automático";
                Width = 620;
                Height = 820;
                // The window asks for 820 pixels of height but is never taller than the work area
                // minus 40. The ScrollViewer around the cards takes up whatever does not fit.
                MaxHeight = SystemParameters.WorkArea.Height - 40;
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                ResizeMode = ResizeMode.NoResize;
                Background = BrushFromHex("#0D1420");

                List<LevelItem> niveis = ObterNiveis(doc);

                _tipoCombo = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 10) };
                // A null list gives an empty type combo with nothing selected. Pressing Continuar
                // then stops at the type warning in SaveAndClose.
                foreach (ConduitType tipo in conduitTypes ?? new List<ConduitType>())
                    _tipoCombo.Items.Add(new ConduitTypeItem { Type = tipo, Name = tipo.Name });
                if (_tipoCombo.Items.Count > 0) _tipoCombo.SelectedIndex = 0;

                // Os diâmetros vêm dos tamanhos de eletroduto cadastrados no template.
                _diametroCombo = new ComboBox { Height = 30 };
                foreach (BelravelDiametroComercialItem item in BelravelCatalogoOcupacaoService.CriarTodosDiametrosDoTemplate(doc))
                    _diametroCombo.Items.Add(item.DiametroNominalMm);
                // Selects the item within 0.01 mm of DIAMETRO_PADRAO_MM. The unboxing cast
                // (double)x needs every item to be a boxed double, or it throws.
                _diametroCombo.SelectedItem = _diametroCombo.Items.Cast<object>().FirstOrDefault(x => Math.Abs((double)x - DIAMETRO_PADRAO_MM) < 0.01);
                if (_diametroCombo.SelectedItem == null && _diametroCombo.Items.Count > 0) _diametroCombo.SelectedIndex = 0;

                // Superior starts checked. Its Checked event is raised before any handler is
                // attached, so it does not run UpdateFloorControlsState.
                _saidaSuperior = CreateRadio(GetPreferenceLabel(QdcExitPreference.Superior), true);
                _saidaInferior = CreateRadio(GetPreferenceLabel(QdcExitPreference.Inferior), false);
                _saidaLateral = CreateRadio(GetPreferenceLabel(QdcExitPreference.Lateral), false);
                _saidaAuto = CreateRadio(GetPreferenceLabel(QdcExitPreference.AutomaticoCentral), false);
                _nivelPisoCombo = CriarComboNiveis(niveis);
                // "100" matches the 100 mm default that SaveAndClose keeps when this text is
                // blank.
                _abaixoPisoText = CriarTexto("100");

                _rotaDiretaQdc = CriarCheck("Rota direta do dispositivo até o QDC/painel");
                _nivelRotaDiretaCombo = CriarComboNiveis(niveis);
                _folgaRotaDiretaText = CriarTexto("0");

                _rotaDispositivosPeloPiso = CriarCheck("Ligar dispositivos pelo piso");
                _rotaDispositivosPelaQuina = CriarCheck("Ligar dispositivos pela quina das paredes");
                _nivelDispositivosPisoCombo = CriarComboNiveis(niveis);
                _abaixoDispositivosPisoText = CriarTexto("100");

                foreach (ComboBox combo in new[] { _tipoCombo, _diametroCombo, _nivelPisoCombo, _nivelRotaDiretaCombo, _nivelDispositivosPisoCombo })
                    BelravelApplyComboBoxTemplate(combo);

                // All four radios share one group, so every change of exit ends with exactly one
                // of them checked. Handling Checked on each radio covers every change, and
                // Unchecked is not needed.
                foreach (RadioButton rb in new[] { _saidaSuperior, _saidaInferior, _saidaLateral, _saidaAuto })
                    rb.Checked += (s, e) => UpdateFloorControlsState();
                _rotaDiretaQdc.Checked += (s, e) => UpdateDirectRouteControlsState();
                _rotaDiretaQdc.Unchecked += (s, e) => UpdateDirectRouteControlsState();
                _rotaDispositivosPeloPiso.Checked += (s, e) => UpdateDeviceFloorControlsState();
                _rotaDispositivosPeloPiso.Unchecked += (s, e) => UpdateDeviceFloorControlsState();

                Border cardEletroduto = CreateCard("Eletroduto", "Tipo e diâmetro dos eletrodutos criados.");
                AdicionarAoCard(cardEletroduto, CreateLabel("Tipo de eletroduto"), _tipoCombo, CreateLabel("Diâmetro (mm)"), _diametroCombo);

                Border cardQdc = CreateCard("Saída do QDC / painel", "Lado por onde o eletroduto sai do quadro.");
                AdicionarAoCard(cardQdc, _saidaSuperior, _saidaInferior, _saidaLateral, _saidaAuto,
                    CreateLabel("Nível do piso"), _nivelPisoCombo, CreateLabel("Distância abaixo do piso (mm)"), _abaixoPisoText);

                Border cardRotaDireta = CreateCard("Dispositivo → QDC", "Rota direta num plano definido por um nível e uma folga.");
                AdicionarAoCard(cardRotaDireta, _rotaDiretaQdc, CreateLabel("Nível do plano da rota"), _nivelRotaDiretaCombo,
                    CreateLabel("Folga em relação ao nível (mm, positivo acima, negativo abaixo)"), _folgaRotaDiretaText);

                Border cardDispositivos = CreateCard("Dispositivo → dispositivo", "Regras de piso e de quina entre dispositivos.");
                AdicionarAoCard(cardDispositivos, _rotaDispositivosPeloPiso, CreateLabel("Nível do piso"), _nivelDispositivosPisoCombo,
                    CreateLabel("Distância abaixo do piso (mm)"), _abaixoDispositivosPisoText, _rotaDispositivosPelaQuina);

                var conteudo = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
                conteudo.Children.Add(cardEletroduto);
                conteudo.Children.Add(cardQdc);
                conteudo.Children.Add(cardRotaDireta);
                conteudo.Children.Add(cardDispositivos);

                Button cancelar = CreateFooterButton("Cancelar", false);
                cancelar.Margin = new Thickness(0, 0, 8, 0);
                // Cancel never assigns Config.
                cancelar.Click += (s, e) => { DialogResult = false; Close(); };
                Button ok = CreateFooterButton("Continuar", true);
                ok.Click += (s, e) => SaveAndClose();

                var rodape = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(14, 10, 14, 14)
                };
                rodape.Children.Add(cancelar);
                rodape.Children.Add(ok);

                var raiz = new DockPanel { LastChildFill = true };
                Border header = CreateHeader("Eletroduto Automático", "Configure o eletroduto e clique nos dispositivos em sequência. Esc cria a cadeia.");
                DockPanel.SetDock(header, Dock.Top);
                DockPanel.SetDock(rodape, Dock.Bottom);
                // The docked header and footer go in before the ScrollViewer. With LastChildFill
                // the last child takes the space left over, so the scroll area has to stay last.
                raiz.Children.Add(header);
                raiz.Children.Add(rodape);
                raiz.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = conteudo });
                Content = raiz;

                UpdateFloorControlsState();
                UpdateDirectRouteControlsState();
                UpdateDeviceFloorControlsState();
            }

            private static List<LevelItem> ObterNiveis(Document doc)
            {
                // Without a document every level combo stays empty. SaveAndClose then refuses the
                // direct-route and device floor modes.
                if (doc == null) return new List<LevelItem>();

                // Levels are sorted by ascending elevation, so every level combo starts on the
                // lowest level. ElevationFeet keeps Revit's internal unit of feet.
                return new FilteredElementCollector(doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(l => l.Elevation)
                    .Select(l => new LevelItem { Id = l.Id, Name = l.Name, ElevationFeet = l.Elevation })
                    .ToList();
            }

            private static ComboBox CriarComboNiveis(List<LevelItem> niveis)
            {
                var combo = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 10) };
                foreach (LevelItem nivel in niveis)
                    combo.Items.Add(nivel);
                if (combo.Items.Count > 0) combo.SelectedIndex = 0;
                return combo;
            }

            private static TextBox CriarTexto(string valor)
            {
                return new TextBox
                {
                    Text = valor,
                    Height = 28,
                    Margin = new Thickness(0, 0, 0, 10),
                    Background = BrushFromHex("#334155"),
                    Foreground = System.Windows.Media.Brushes.White,
                    BorderBrush = BrushFromHex("#0EA5E9")
                };
            }

            private static CheckBox CriarCheck(string texto)
            {
                return new CheckBox
                {
                    Content = texto,
                    Foreground = System.Windows.Media.Brushes.White,
                    Margin = new Thickness(0, 3, 0, 8)
                };
            }

            /// <summary>
            /// The card's Child must be the StackPanel made by CreateCard. Any other child makes
            /// this cast throw.
            /// </summary>
            private static void AdicionarAoCard(Border card, params UIElement[] elementos)
            {
                var painel = (StackPanel)card.Child;
                foreach (UIElement elemento in elementos)
                    painel.Children.Add(elemento);
            }
        }
    }
}
