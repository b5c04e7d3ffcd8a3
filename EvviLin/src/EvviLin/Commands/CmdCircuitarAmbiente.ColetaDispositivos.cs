/*
 * Gathers the lighting and electrical devices that sit inside user-chosen MEP spaces into editable
 * rows, and later writes the edited rows back to the model. SelecionarAmbientesPorLista shows a
 * modal list of spaces; ColetarDispositivosDosAmbientes collects candidates through
 * ColetarCandidatosDispositivosDiagnostico and turns each one into a row with
 * CriarItemDispositivoCircuitar. AplicarCircuitacaoNaJanela takes those same row objects after
 * editing, completes and validates them, creates native circuits and records the data. When it is
 * blocked, it restores the rows from a snapshot taken at its start. The remaining helpers classify
 * rows for the native-link assistant, look up a space name from static space caches, and rebuild a
 * panel schedule by reflection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Categorias em que o Circuitar Ambiente procura dispositivos; os QDCs (Electrical
        /// Equipment) entram aqui e são descartados depois por IsQdcOuPainel.
        /// </summary>
        private static readonly BuiltInCategory[] CATEGORIAS_DISPOSITIVOS_CIRCUITAR = new BuiltInCategory[]
        {
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_ElectricalEquipment
        };

        /// <summary>
        /// Aplica no Revit a circuitação editada na janela: completa os comandos pela iluminação,
        /// separa misturas de circuito, valida, cria os circuitos nativos e grava os dados nos
        /// elementos. Um bloqueio devolve as linhas da janela ao estado em que chegaram.
        /// </summary>
        private static ResultadoAplicacaoCircuitacao AplicarCircuitacaoNaJanela(
            UIDocument uidoc,
            Document doc,
            Element qdcSelecionado,
            int totalAmbientes,
            int totalDispositivosColetados,
            List<CircuitarDispositivoItem> itensJanela,
            bool criarCircuitoNativoIluminacao,
            bool criarCircuitoNativoTomadasTeste)
        {
            // The assistant group list starts empty so callers can read its Count even on the
            // early returns below.
            ResultadoAplicacaoCircuitacao resultado = new ResultadoAplicacaoCircuitacao
            {
                GruposAssistenteNativo = new List<AssistenteGrupoVinculoNativo>()
            };

            // Null rows are dropped, but the list holds the window's own objects, so every later
            // step edits the rows the window shows.
            List<CircuitarDispositivoItem> itens = itensJanela != null
                ? itensJanela.Where(i => i != null).ToList()
                : new List<CircuitarDispositivoItem>();

            // This early return leaves Bloqueado false; only the report text tells the caller that
            // nothing was applied.
            if (doc == null || itens.Count == 0)
            {
                resultado.Relatorio = "Nenhum dispositivo para aplicar.";
                return resultado;
            }

            // As linhas são as mesmas da janela; o snapshot devolve os valores digitados quando a
            // aplicação é bloqueada e a janela continua aberta.
            Dictionary<int, BelravelSnapshotCircuitacaoJanela> snapshot = CapturarSnapshotCircuitacaoJanela(itens);

            try
            {
                // With no panel chosen the name stays empty, and the report below prints "-" in
                // its place.
                string qdcNome = qdcSelecionado != null ? ObterNomeElemento(qdcSelecionado) : string.Empty;

                // These three steps change the rows in place before validation, so the checks
                // below see the completed and separated circuits. This is also why a blocked run
                // has to restore the snapshot.
                CompletarComandoUnicoPelaIluminacaoDoAmbiente(itens);
                VincularInterruptoresSimplesAoCircuitoDeIluminacao(itens);
                SanearCircuitosItensJanelaContraMisturas(doc, qdcSelecionado, itens);

                string erro;
                // The checks short-circuit: phase compatibility runs only when the per-floor
                // lighting check passed, and erro carries the message of the first check that
                // failed.
                if (!ValidarIluminacaoSeparadaPorPavimentoFinal(itens, out erro) ||
                    !ValidarCompatibilidadeFasesComandosAntesDeCriarCircuitos(doc, itens, out erro))
                {
                    // Restoring here undoes the in-place completion and separation done above, so
                    // the window shows exactly what the user had typed.
                    RestaurarSnapshotCircuitacaoJanela(itens, snapshot);
                    resultado.Bloqueado = true;
                    resultado.Relatorio = erro;
                    return resultado;
                }

                // O uso digitado na janela vale sobre o que o Revit devolver dos circuitos nativos.
                Dictionary<string, string> usosInformados = new Dictionary<string, string>();
                // When two rows give the same key, the later row overwrites the earlier one. For
                // example, uses "A" then "B" under one key keep "B".
                foreach (CircuitarDispositivoItem item in itens)
                {
                    string chave = ChaveUsoItem(item);
                    if (!string.IsNullOrWhiteSpace(chave) && !string.IsNullOrWhiteSpace(item.Uso))
                        usosInformados[chave] = item.Uso.Trim();
                }

                // Existing electrical systems of the selection are cleared before recreation. The
                // two flags are passed on so the helper knows which kinds will be rebuilt.
                PreLimparElectricalSystemsDaSelecaoAntesRecriar(doc, qdcSelecionado, itens, criarCircuitoNativoIluminacao, criarCircuitoNativoTomadasTeste);

                // A counter stays at zero when its creation flag is off, and its report line is
                // then skipped.
                int iluminacaoCriados = 0, iluminacaoFalhas = 0, tomadasCriados = 0, tomadasFalhas = 0;
                if (criarCircuitoNativoIluminacao)
                    CriarCircuitosNativosIluminacaoDoRevit(doc, qdcSelecionado, itens, out iluminacaoCriados, out iluminacaoFalhas);
                if (criarCircuitoNativoTomadasTeste)
                    CriarCircuitosNativosTomadasDoRevit(doc, qdcSelecionado, itens, out tomadasCriados, out tomadasFalhas);

                // Rows first read back the circuits the model now holds. The typed uses captured
                // earlier are then written again to elements, native circuits and the plugin
                // store, so they prevail over whatever the read-back brought.
                AtualizarItensComCircuitosNativosDoRevit(doc, itens, qdcNome);
                SincronizarDadosReaisNosElementos(doc, itens);
                RegravarUsosInformadosNosElementos(doc, itens, usosInformados);
                RegravarUsosInformadosNosCircuitosNativos(doc, itens, usosInformados);
                SalvarUsosPersistidosDoPlugin(doc, itens, usosInformados);
                AtualizarDescricoesAutomaticasDosCircuitos(doc, qdcSelecionado, itens);

                // Assistant groups are built only after all writes, from the final row values.
                resultado.GruposAssistenteNativo = CriarGruposAssistenteVinculoNativoRevit(doc, itens);

                // Circuits are counted after normalization, and names that differ only in case
                // count once. For example, "c1" and "C1" give a count of 1 when normalization
                // leaves them like that.
                int circuitos = itens
                    .Where(i => !string.IsNullOrWhiteSpace(i.Circuito))
                    .Select(i => NormalizarCircuitoParaComparacao(i.Circuito))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Circuitação aplicada no QDC/Painel " + (string.IsNullOrWhiteSpace(qdcNome) ? "-" : qdcNome) + ".");
                sb.AppendLine();
                sb.AppendLine("Ambientes: " + totalAmbientes.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("Dispositivos coletados: " + totalDispositivosColetados.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("Dispositivos aplicados: " + itens.Count.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("Circuitos na tabela: " + circuitos.ToString(CultureInfo.InvariantCulture));
                // The failure count is appended only when it is above zero, as in "Circuitos de
                // iluminação criados: 3 (falhas: 1)".
                if (criarCircuitoNativoIluminacao)
                    sb.AppendLine("Circuitos de iluminação criados: " + iluminacaoCriados.ToString(CultureInfo.InvariantCulture) +
                        (iluminacaoFalhas > 0 ? " (falhas: " + iluminacaoFalhas.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty));
                if (criarCircuitoNativoTomadasTeste)
                    sb.AppendLine("Circuitos de tomadas criados: " + tomadasCriados.ToString(CultureInfo.InvariantCulture) +
                        (tomadasFalhas > 0 ? " (falhas: " + tomadasFalhas.ToString(CultureInfo.InvariantCulture) + ")" : string.Empty));
                if (resultado.GruposAssistenteNativo.Count > 0)
                    sb.AppendLine("Comandos para vínculo nativo de interruptores: " + resultado.GruposAssistenteNativo.Count.ToString(CultureInfo.InvariantCulture));

                // TrimEnd drops the line break that the last AppendLine leaves.
                resultado.Relatorio = sb.ToString().TrimEnd();
            }
            catch (Exception ex)
            {
                // An exception anywhere in the steps also restores the rows and marks the result
                // as blocked, and the report carries only the exception message.
                RestaurarSnapshotCircuitacaoJanela(itens, snapshot);
                resultado.Bloqueado = true;
                resultado.Relatorio = "Não foi possível aplicar a circuitação:\n\n" + ex.Message;
            }

            return resultado;
        }

        /// <summary>
        /// Lista os dispositivos dos ambientes escolhidos: um item por elemento, ou um item por
        /// módulo de tomada/interruptor quando o elemento os contém. Módulos cujo hospedeiro também
        /// é candidato entram pelo hospedeiro.
        /// </summary>
        private static List<CircuitarDispositivoItem> ColetarDispositivosDosAmbientes(
            Document doc,
            List<Space> spaces,
            string nomeQdc)
        {
            // The outer catch returns whatever rows were gathered before a failure, so callers
            // always get a list, possibly empty.
            List<CircuitarDispositivoItem> itens = new List<CircuitarDispositivoItem>();

            try
            {
                if (doc == null || spaces == null)
                    return itens;

                List<Space> selecionados = spaces.Where(s => s != null).ToList();
                if (selecionados.Count == 0)
                    return itens;

                List<Element> candidatos = ColetarCandidatosDispositivosDiagnostico(doc);
                // The candidate ids let a nested instance be recognized when its parent is also a
                // candidate.
                HashSet<int> idsCandidatos = new HashSet<int>(candidatos.Select(e => BelravelIdInt(e.Id)));

                foreach (Element e in candidatos)
                {
                    try
                    {
                        FamilyInstance fi = e as FamilyInstance;
                        // A nested instance whose parent is a candidate is skipped, so the device
                        // is listed once, through its parent.
                        if (fi != null && fi.SuperComponent != null && idsCandidatos.Contains(BelravelIdInt(fi.SuperComponent.Id)))
                            continue;

                        // The level test runs before the search for the containing space; an
                        // element failing it never reaches that search.
                        if (!ElementoCompativelComNiveisDosSpacesSelecionados(e, selecionados))
                            continue;

                        Space space = EncontrarSpaceDoElemento(selecionados, e);
                        if (space == null || DispositivoInternoNaoListavel(e) || IsQdcOuPainel(e))
                            continue;

                        CircuitarDispositivoItem itemBase = CriarItemDispositivoCircuitar(e, space, nomeQdc);
                        // When the element expands into module rows, the helper adds them and
                        // returns true, and the base row is discarded. Otherwise the single base
                        // row is used.
                        if (!AdicionarItensPorModulosTomadaInterruptor(doc, e, space, nomeQdc, itemBase, itens))
                            itens.Add(itemBase);
                    }
                    catch { }
                }

                // Persisted uses are applied after every row exists, so they can override uses
                // read from parameters or suggested.
                AplicarUsosPersistidosDoPlugin(doc, itens);

                // Rows are numbered from 1 in collection order, which follows category order and
                // then collector order.
                int linha = 1;
                foreach (CircuitarDispositivoItem item in itens)
                    item.Linha = linha++;
            }
            catch { }

            return itens;
        }

        private static CircuitarDispositivoItem CriarItemDispositivoCircuitar(Element e, Space space, string nomeQdc)
        {
            CircuitarDispositivoItem item = new CircuitarDispositivoItem();
            item.ElementIdInt = BelravelIdInt(e.Id);
            // The element's own level comes first; a value of 0 or less falls back to the level of
            // the containing space.
            item.NivelIdInt = ObterNivelIdConfiavelElementoCircuitar(e);
            if (item.NivelIdInt <= 0 && space != null)
                item.NivelIdInt = BelravelIdInt(space.LevelId);
            item.Ambiente = ObterNomeSpace(space);
            item.Categoria = ObterCategoriaLegivel(e);
            item.FamiliaTipo = ObterFamiliaTipo(e);

            // Each field gets a list of candidate parameter names: custom names first, then
            // Portuguese and English labels.
            item.PotenciaVa = LerParametroNumeroOuTexto(e,
                "BELRAVEL_Potencia_VA", "V8_Potencia_VA", "Potência VA", "Potencia VA", "Potência aparente", "Potencia aparente",
                "Carga aparente", "Potência Aparente (VA)", "Potencia Aparente (VA)", "Power VA", "Apparent Load", "Apparent Power", "VA");
            item.Tensao = LerParametroNumeroOuTexto(e,
                "BELRAVEL_Tensao", "V8_Tensao", "Tensão", "Tensao", "Voltagem", "Voltage", "Volts", "V");
            item.FatorPotencia = LerParametroNumeroOuTexto(e,
                "BELRAVEL_Fator_Potencia", "V8_Fator_Potencia", "Fator de Potência", "Fator de Potencia", "FP", "Power Factor", "PF");
            item.Circuito = LerParametroTexto(e,
                "BELRAVEL_Numero_Circuito", "V8_Numero_Circuito", "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito",
                "Circuit Number", "Circuit", "Circuito", "Circuit Name", "Number");
            // A circuit text that is not a valid native circuit name is blanked, so the row starts
            // with no circuit.
            if (!CircuitoNativoNomeadoValido(item.Circuito))
                item.Circuito = string.Empty;
            item.Uso = LerParametroTexto(e,
                "BELRAVEL_Tipo_Carga", "V8_Tipo_Carga", "Tipo de Carga", "Tipo Carga", "Tipo da Carga", "Load Type", "Load Classification",
                "Uso", "Use", "Utilização", "Utilizacao", "Service Type");
            // With no use parameter found, the use comes from SugerirUso for this element.
            if (string.IsNullOrWhiteSpace(item.Uso))
                item.Uso = SugerirUso(e);
            item.Fase = LerParametroTexto(e,
                "BELRAVEL_Fase", "V8_Fase", "Nº de Fases", "N° de Fases", "Número de Fases", "Numero de Fases", "Fase", "Fases", "Phase", "Phases", "Poles");
            item.Qdc = LerParametroTexto(e,
                "BELRAVEL_QDC", "V8_QDC", "QDC", "Quadro", "Quadro de Distribuição", "Quadro de Distribuicao", "Painel", "Panel", "Panel Name",
                "Distribution Board", "Board", "Source Panel");
            // A row with no panel parameter takes the panel name passed in, or an empty string
            // when that is null.
            if (string.IsNullOrWhiteSpace(item.Qdc))
                item.Qdc = nomeQdc ?? string.Empty;
            item.Descricao = LerParametroTexto(e,
                "BELRAVEL_Descricao_Circuito", "V8_Descricao_Circuito", "Descrição do Circuito", "Descricao do Circuito", "Circuit Description",
                "Descrição", "Descricao", "Description", "Comments", "Comentários", "Comentarios", "Observação", "Observacao", "Notes");
            item.IdComando = LerIdComando(e);

            // Comando de iluminação não consome carga.
            if (ItemEhComandoDeIluminacao(item))
            {
                item.PotenciaVa = 0.0;
                item.FatorPotencia = 0.0;
            }

            return item;
        }

        /// <summary>
        /// Instâncias das categorias de dispositivos do Circuitar Ambiente, sem tipos.
        /// </summary>
        private static List<Element> ColetarCandidatosDispositivosDiagnostico(Document doc)
        {
            List<Element> candidatos = new List<Element>();

            try
            {
                if (doc == null)
                    return candidatos;

                // Ids already added are skipped, so no instance is listed twice.
                HashSet<int> vistos = new HashSet<int>();
                foreach (BuiltInCategory bic in CATEGORIAS_DISPOSITIVOS_CIRCUITAR)
                {
                    // Each category has its own try, so a failing category does not stop the
                    // others.
                    try
                    {
                        foreach (Element e in new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType())
                        {
                            // Only family instances are kept.
                            if (e is FamilyInstance && vistos.Add(BelravelIdInt(e.Id)))
                                candidatos.Add(e);
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return candidatos;
        }

        /// <summary>
        /// Mostra a lista de espaços MEP (do nível da vista ativa, quando houver) para o usuário
        /// escolher. Fecha a janela de carregamento recebida antes de abrir a lista. Cancelar
        /// lança OperationCanceledException.
        /// </summary>
        private static List<Space> SelecionarAmbientesPorLista(
            UIDocument uidoc,
            Document doc,
            BelravelCircuitarLoadingWindow loadingInicial)
        {
            // With no UI document the active view is null, and the list is built without that
            // view.
            List<Space> disponiveis = ColetarAmbientesParaLista(doc, uidoc != null ? uidoc.ActiveView : null);

            // The loading window is closed before any message or list appears, so it never stays
            // on top of them.
            if (loadingInicial != null)
                loadingInicial.FecharSeguro();

            if (disponiveis.Count == 0)
            {
                MostrarMensagemTecnologica(
                    "BELRAVEL Electric Tools - Circuitar Ambiente",
                    "Nenhum ambiente encontrado",
                    "Nenhum espaço MEP com área e ponto de localização foi encontrado no projeto.\n\nCrie ou posicione os espaços e tente novamente.");
                // No spaces yields an empty list after the message, not an exception; only a
                // cancelled list throws.
                return new List<Space>();
            }

            List<Space> escolhidos = MostrarListaAmbientesCircuitar(disponiveis);
            // The list returns null only on cancel. An empty choice cannot come back, because
            // Continuar refuses to close without a selection.
            if (escolhidos == null)
                throw new Autodesk.Revit.Exceptions.OperationCanceledException("Seleção de ambientes cancelada.");

            return escolhidos;
        }

        /// <summary>
        /// Janela de escolha dos ambientes. Devolve null quando o usuário cancela.
        /// </summary>
        private static List<Space> MostrarListaAmbientesCircuitar(List<Space> disponiveis)
        {
            // This stays null unless Continuar sets it, so closing by the title bar or by Cancelar
            // reports a cancel.
            List<Space> escolhidos = null;

            var janela = new System.Windows.Window();
            BelravelConfigurarJanelaTech(janela, "BELRAVEL Electric Tools - Circuitar Ambiente", 520, 640);
            var raiz = BelravelRaizComCabecalho("Selecionar ambientes", "Escolha os espaços MEP que serão circuitados. Use Ctrl ou Shift para selecionar mais de um.");

            // Extended mode allows Ctrl and Shift multi-selection.
            var lista = new System.Windows.Controls.ListBox
            {
                ItemsSource = disponiveis,
                SelectionMode = System.Windows.Controls.SelectionMode.Extended,
                ItemTemplate = CriarTemplateTextoAmbienteCircuitar(),
                ItemContainerStyle = CriarEstiloItemAmbienteCircuitar(),
                Background = BelravelBrush(31, 41, 55),
                BorderThickness = new System.Windows.Thickness(0)
            };

            var botoes = BelravelCriarRodapeBotoes();
            System.Windows.Controls.DockPanel.SetDock(botoes, System.Windows.Controls.Dock.Bottom);

            var btnTodos = new System.Windows.Controls.Button { Content = "Selecionar todos", MinWidth = 130, Height = 32, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
            var btnContinuar = new System.Windows.Controls.Button { Content = "Continuar", MinWidth = 110, Height = 32, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
            var btnCancelar = new System.Windows.Controls.Button { Content = "Cancelar", MinWidth = 110, Height = 32, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
            btnTodos.Click += (s, e) => lista.SelectAll();
            btnContinuar.Click += (s, e) =>
            {
                if (lista.SelectedItems.Count == 0)
                {
                    MostrarMensagemTecnologica("BELRAVEL Electric Tools - Circuitar Ambiente", "Nenhum ambiente selecionado", "Selecione pelo menos um ambiente para continuar.");
                    return;
                }

                // A ordem devolvida é a da lista, não a ordem dos cliques.
                escolhidos = disponiveis.Where(sp => lista.SelectedItems.Contains(sp)).ToList();
                janela.Close();
            };
            btnCancelar.Click += (s, e) => janela.Close();
            botoes.Children.Add(btnTodos);
            botoes.Children.Add(btnContinuar);
            botoes.Children.Add(btnCancelar);
            raiz.Children.Add(botoes);

            raiz.Children.Add(BelravelTechCard(lista, new System.Windows.Thickness(14, 0, 14, 10)));

            janela.Content = raiz;
            // Styling runs before ShowDialog, on the fully built tree.
            BelravelApplyLayoutRecursive(janela);
            // ShowDialog blocks until the window closes, so escolhidos already holds its final
            // value at the return.
            janela.ShowDialog();
            return escolhidos;
        }

        /// <summary>
        /// Recria a tabela de painel do QDC para que ela volte sem as reservas antigas. Sem o
        /// CreateInstanceView na API carregada, as reservas são apenas limpas na tabela atual.
        /// </summary>
        private static void RecriarTabelaPainelDoQdcParaRemoverReservas(Document doc, Element painel)
        {
            FamilyInstance painelInst = painel as FamilyInstance;
            if (doc == null || painelInst == null)
                return;

            // Reflection looks for a static CreateInstanceView(Document, ElementId) and gets null
            // when the loaded API does not have it.
            MethodInfo criar = typeof(PanelScheduleView).GetMethod("CreateInstanceView", new Type[] { typeof(Document), typeof(ElementId) });
            if (criar == null)
            {
                LimparReservasAutomaticasDaTabelaDoPainel(doc, painelInst);
                return;
            }

            Transaction t = null;
            try
            {
                PanelScheduleView tabela = EncontrarTabelaPainelDoQdc(doc, painelInst);

                t = new Transaction(doc, "BELRAVEL - Recriar Tabela Do Painel");
                t.Start();
                ConfigurarFalhasParaRollbackSeguro(t);

                // The old schedule is deleted before the new one is created inside the same
                // transaction, so a failure rolls back both steps together.
                if (tabela != null)
                    doc.Delete(tabela.Id);
                // The target is null because the method is static.
                criar.Invoke(null, new object[] { doc, painelInst.Id });

                t.Commit();
            }
            catch
            {
                // The rollback runs only for a transaction that started and has not ended. Any
                // error is swallowed, so the method never throws out of this block.
                try { if (t != null && t.HasStarted() && !t.HasEnded()) t.RollBack(); } catch { }
            }
        }

        /// <summary>
        /// Nome do ambiente de um elemento de circuito existente: o espaço que o contém, ou vazio.
        /// Usa o cache de espaços preparado no início do comando.
        /// </summary>
        private static string ObterTextoAmbienteElementoParaCircuitoExistenteRapido(Element e)
        {
            try
            {
                if (e == null)
                    return string.Empty;

                List<Space> spaces = null;
                // The per-level cache is used when the element has a positive level with an entry;
                // otherwise the search covers every cached space.
                int nivel = ObterNivelIdConfiavelElementoCircuitar(e);
                if (nivel <= 0 || _belravelSpaceCachePorNivel == null || !_belravelSpaceCachePorNivel.TryGetValue(nivel, out spaces))
                    spaces = _belravelSpaceCacheTodos;

                Space space = EncontrarSpaceDoElemento(spaces, e);
                return space != null ? ObterNomeSpace(space) : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Sistemas elétricos que não são de potência (por exemplo, Switch Systems) ligados ao
        /// elemento, por id do sistema.
        /// </summary>
        private static Dictionary<int, ElectricalSystem> BelravelV6135ObterSistemasNaoPotenciaDoElemento(Document doc, ElementId elementoId)
        {
            var sistemas = new Dictionary<int, ElectricalSystem>();
            try
            {
                // An invalid or null id returns the empty dictionary without reading the model.
                if (doc == null || elementoId == null || elementoId == ElementId.InvalidElementId)
                    return sistemas;

                // The helper fills the dictionary keyed by system id. An exception keeps whatever
                // it had added so far.
                BelravelAdicionarSistemasNaoPotenciaDoMEPModel(doc, doc.GetElement(elementoId), sistemas);
            }
            catch { }
            return sistemas;
        }

        /// <summary>
        /// Só luminárias e comandos de iluminação existentes no modelo entram no assistente de
        /// vínculo nativo.
        /// </summary>
        private static bool CircuitarDispositivo_EhParaAssistente(CircuitarDispositivoItem item)
        {
            try
            {
                // ElementIdInt > 0 excludes rows with no model element, even when they look like
                // lighting.
                return item != null && item.ElementIdInt > 0 && (ItemEhIluminacao(item) || ItemEhComandoDeIluminacao(item));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Módulos de uma mesma placa pertencem ao elemento principal; os demais itens são o
        /// próprio host. -1 para item nulo.
        /// </summary>
        private static int BelravelHostFisicoComandoAssistente(CircuitarDispositivoItem item)
        {
            if (item == null) return -1;
            // A module row returns the id of the plate that holds it. For example, a key row with
            // ElementoPrincipalIdInt 812 gives 812, while a plain row gives its own ElementIdInt.
            if (item.ElementoPrincipalIdInt > 0) return item.ElementoPrincipalIdInt;
            return item.ElementIdInt;
        }

        /// <summary>
        /// Paralelo, intermediário, three-way e four-way comandam as mesmas luminárias de mais de
        /// um ponto.
        /// </summary>
        private static bool BelravelItemEhComandoParaleloOuIntermediario(CircuitarDispositivoItem item)
        {
            try
            {
                if (item == null) return false;
                // The four text fields are joined with spaces and normalized, and a keyword
                // anywhere in that text marks the row.
                string texto = Normalizar(
                    (item.Categoria ?? string.Empty) + " " +
                    (item.FamiliaTipo ?? string.Empty) + " " +
                    (item.Descricao ?? string.Empty) + " " +
                    (item.FuncaoCircuito ?? string.Empty));

                return texto.Contains("paralel") ||
                       texto.Contains("intermedi") ||
                       texto.Contains("three way") || texto.Contains("three-way") || texto.Contains("3 way") || texto.Contains("3-way") ||
                       texto.Contains("four way") || texto.Contains("four-way") || texto.Contains("4 way") || texto.Contains("4-way");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Luminária para o fluxo do botão simples: pela família/categoria ou pelo uso de
        /// iluminação, nunca comando nem tomada. A luminária real é conferida depois no modelo.
        /// </summary>
        private static bool BotaoSimples_ItemEhIluminacao(CircuitarDispositivoItem item)
        {
            try
            {
                // Switches and outlets are rejected first, so a switch whose use text mentions
                // lighting is never taken as a luminaire.
                if (item == null || ItemEhComandoDeIluminacao(item) || ItemEhTomada(item))
                    return false;

                // Either test is enough: a row with a generic category but a use containing
                // "ilumin" still counts.
                return ItemEhIluminacao(item) || Normalizar(item.Uso).Contains("ilumin");
            }
            catch
            {
                return false;
            }
        }
    }
}
