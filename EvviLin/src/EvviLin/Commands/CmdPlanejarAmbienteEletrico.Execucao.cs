/*
 * Plans the electrical devices of one or more MEP spaces. The user picks spaces and their names
 * are checked. Then, for each space, a planning window produces a configuration that is turned
 * into switches, outlets and light fixtures inside that space's own transaction. The loop carries
 * the previous space's configuration and data forward, so a following space of the same room type
 * opens with a clone adjusted to its area and perimeter. Outlets are placed against an alignment
 * list of points already placed, so later outlets can line up with earlier ones. A separate helper
 * collects nearby doors, windows and air-conditioning families as perimeter obstacles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using EvviLin.Licensing;

namespace EvviLin.Commands
{
    [Transaction(TransactionMode.Manual)]
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        /// <summary>
        /// Millimetres to feet (1/304.8), since Revit stores lengths in feet; for example 400 mm ×
        /// this is about 1.312 ft.
        /// </summary>
        private const double MM_TO_FEET = 0.0032808398950131233;

        // Margem máxima das luminárias até a parede, conforme a largura da linha:
        // até 3,2 m, até 5,2 m e acima disso.
        private const double LUMINARIA_MARGEM_PEQUENA_MM = 400.0;
        private const double LUMINARIA_MARGEM_MEDIA_MM = 600.0;
        private const double LUMINARIA_MARGEM_GRANDE_MM = 800.0;

        // Mesmo registro de grupos de espaços lido pelo Circuitar Ambiente.
        private const string BELRAVEL_GRUPOS_SPACES_FIELD = CmdCircuitarAmbiente.BELRAVEL_GRUPOS_SPACES_FIELD;

        /// <summary>
        /// Returns Cancelled when the license check fails, no document is open, no space is chosen,
        /// the name check rejects, or no space ends up planned. Returns Failed with the exception
        /// text for any other error.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            try
            {
                if (!LicenseManager.EnsureLicenseOrTrial())
                    return Result.Cancelled;

                UIDocument uidoc = commandData.Application.ActiveUIDocument;
                Document doc = uidoc != null ? uidoc.Document : null;

                if (uidoc == null || doc == null)
                    return Result.Cancelled;

                List<Space> spaces = SelecionarSpacesParaPlanejar(uidoc, doc);

                if (spaces.Count == 0)
                    return Result.Cancelled;

                if (!ValidarNomesSpacesAntesDoPlanejamento(doc, spaces))
                    return Result.Cancelled;

                // The active view may not be a plan, in which case viewPlan is null and the level
                // lookup below has to work without it.
                ViewPlan viewPlan = doc.ActiveView as ViewPlan;

                // Family types are collected once, before the loop, so every space's window is
                // offered the same three lists.
                List<TipoFamiliaItem> tiposTomada = ColetarTipos(doc, BuiltInCategory.OST_ElectricalFixtures);
                List<TipoFamiliaItem> tiposInterruptor = ColetarTipos(doc, BuiltInCategory.OST_LightingDevices);
                List<TipoFamiliaItem> tiposLuminaria = ColetarTipos(doc, BuiltInCategory.OST_LightingFixtures);

                PlanejarAmbienteConfig cfgAnterior = null;
                DadosAmbiente dadosAnterior = null;
                int espacosPlanejados = 0;
                int criados = 0;

                foreach (Space space in spaces)
                {
                    Level level = ObterNivelDoSpace(doc, space, viewPlan);

                    // A space with no resolvable level is skipped silently; it neither counts as
                    // planned nor becomes the base for the next space.
                    if (level == null)
                        continue;

                    DadosAmbiente dados = LerDadosDoSpace(space);

                    // Espaços do mesmo tipo abrem com o planejamento do anterior, ajustado à área e ao perímetro.
                    PlanejarAmbienteConfig cfgBase = null;

                    // A clone is offered only when the previous planned space has the same room
                    // type; otherwise the window opens without a base.
                    if (cfgAnterior != null && dadosAnterior != null && dadosAnterior.TipoAmbiente == dados.TipoAmbiente)
                        cfgBase = ClonarConfiguracaoParaOutroSpace(cfgAnterior, dadosAnterior, dados, true, true);

                    PlanejarAmbienteConfig cfg = MostrarJanelaPlanejamento(dados, space, level, tiposTomada, tiposInterruptor, tiposLuminaria, cfgBase);

                    // Closing or cancelling the window ends the whole run, but spaces already
                    // committed in earlier iterations stay in the model.
                    if (cfg == null)
                        break;

                    // The mode is matched against this exact literal; any other value is handled
                    // as automatic insertion.
                    if (cfg.ModoInsercao == "Manual na planta")
                    {
                        // A false return from manual point picking stops the run before this
                        // space's transaction starts, so nothing is written for it.
                        if (!ColetarPontosManuaisNaPlanta(uidoc, level, cfg, cfg.NomeEspaco))
                            break;
                    }
                    else
                    {
                        // Sem clique nos interruptores, valem as posições junto às portas.
                        ColetarPontosManuaisInterruptoresAutomatico(uidoc, level, cfg, cfg.NomeEspaco);
                    }

                    // One transaction per space: the rename and all devices of a space are
                    // committed together before the next window opens.
                    using (Transaction tx = new Transaction(doc, "BELRAVEL - Planejar Ambiente"))
                    {
                        tx.Start();

                        // The space is renamed only when the window returned a non-blank name that
                        // differs from the one read from the space.
                        if (!string.IsNullOrWhiteSpace(cfg.NomeEspaco) && cfg.NomeEspaco != dados.Nome)
                            AplicarNomeSpace(space, cfg.NomeEspaco);

                        criados += CriarDispositivosPlanejados(doc, space, level, cfg);
                        tx.Commit();
                    }

                    // Only spaces that reach this point become the base for cloning into the next
                    // space.
                    espacosPlanejados++;
                    cfgAnterior = cfg;
                    dadosAnterior = dados;
                }

                if (espacosPlanejados == 0)
                    return Result.Cancelled;

                BelravelTechDialog.ShowMessage(
                    "BELRAVEL Electric Tools - Planejar Ambiente",
                    "Planejamento concluído",
                    criados + " elemento(s) criado(s) em " + espacosPlanejados + " espaço(s).");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Revit raises this when the user aborts a pick with Esc; it is reported as a
                // cancel, not a failure, and earlier commits remain.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Revit shows this message to the user when the command returns Failed.
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Pergunta se os espaços vêm da lista ou da planta. Pela planta vale o espaço já
        /// selecionado ou o clicado.
        /// </summary>
        private static List<Space> SelecionarSpacesParaPlanejar(UIDocument uidoc, Document doc)
        {
            // A true result means the "Lista" button was chosen; "Planta" falls through to the
            // selection-or-click path.
            bool porLista = BelravelTechDialog.ShowConfirm(
                "BELRAVEL Electric Tools - Planejar Ambiente",
                "Selecionar espaços",
                "Como deseja escolher os espaços?\n\nLista: escolha um ou mais espaços MEP, organizados por grupo/unidade ou nome.\nPlanta: use o espaço selecionado ou clique em um espaço na planta.",
                "Lista",
                "Planta");

            if (porLista)
                return SelecionarSpacesPlanejamentoPorLista(uidoc, doc);

            List<Space> spaces = new List<Space>();
            Space space = ObterSpaceSelecionado(uidoc, doc);

            // An empty list is returned when no space was selected or clicked, and Execute treats
            // that as a cancel.
            if (space != null)
                spaces.Add(space);

            return spaces;
        }

        /// <summary>
        /// Opens the planning window, preloads the cloned base configuration when there is one, and
        /// returns null unless ShowDialog reports true.
        /// </summary>
        private static PlanejarAmbienteConfig MostrarJanelaPlanejamento(
            DadosAmbiente dados,
            Space space,
            Level level,
            List<TipoFamiliaItem> tiposTomada,
            List<TipoFamiliaItem> tiposInterruptor,
            List<TipoFamiliaItem> tiposLuminaria,
            PlanejarAmbienteConfig cfgBase)
        {
            PlanejarAmbienteWindow janela = new PlanejarAmbienteWindow(dados, space, level, tiposTomada, tiposInterruptor, tiposLuminaria);

            if (cfgBase != null)
                janela.AplicarConfiguracaoBase(cfgBase);

            if (janela.ShowDialog() != true)
                return null;

            return janela.Configuracao;
        }

        /// <summary>
        /// Cria os interruptores, as tomadas e as luminárias do planejamento no espaço. Precisa de
        /// uma transação aberta. Devolve quantos elementos foram criados.
        /// </summary>
        private static int CriarDispositivosPlanejados(Document doc, Space space, Level level, PlanejarAmbienteConfig cfg)
        {
            int criados = 0;

            try
            {
                // Missing inputs create nothing and return zero, so the caller's running total is
                // unchanged.
                if (doc == null || space == null || level == null || cfg == null)
                    return 0;

                bool manual = cfg.ModoInsercao == "Manual na planta";
                List<PontoDispositivo> alinhamento = new List<PontoDispositivo>();

                // Fixed anchors for automatic switches are seeded into the alignment list before
                // any outlet is placed, so outlets can align with them.
                RegistrarAncorasFixasDeInterruptoresAutomaticos(space, level, cfg, alinhamento);

                if (cfg.CriarInterruptores)
                {
                    // In manual mode only items carrying clicked points are expanded; in automatic
                    // mode one door-adjacent point is computed per expanded item.
                    List<ItemPlanejamento> itens = manual ? ExpandirItensComPontos(cfg.Interruptores) : ExpandirItens(cfg.Interruptores);
                    List<PontoDispositivo> pontosPorta = manual ? new List<PontoDispositivo>() : CalcularPontosInterruptoresProximosPorta(space, level, itens.Count);

                    // Item i takes automatic point i. If fewer points than items were computed,
                    // the surplus items get no point and are not created.
                    for (int i = 0; i < itens.Count; i++)
                    {
                        PontoDispositivo pd = ObterPontoDoItem(space, level, itens[i], pontosPorta, i);

                        if (CriarDispositivoNoPonto(doc, space, level, itens[i], pd))
                            criados++;
                    }
                }

                if (cfg.CriarTomadas)
                {
                    List<ItemPlanejamento> itens = manual ? ExpandirItensComPontos(cfg.Tomadas) : ExpandirItens(cfg.Tomadas);
                    // Outlets paired with a switch are placed at door points and plain outlets
                    // along the perimeter, each group with its own point list. For example, items
                    // [A paired, B, C paired] give C door point 1 and B perimeter point 0.
                    List<ItemPlanejamento> comInterruptor = itens.Where(x => ItemEhTomadaComInterruptor(x)).ToList();
                    List<ItemPlanejamento> simples = itens.Where(x => !ItemEhTomadaComInterruptor(x)).ToList();

                    List<PontoDispositivo> pontosPorta = manual ? new List<PontoDispositivo>() : CalcularPontosInterruptoresProximosPorta(space, level, comInterruptor.Count);
                    List<PontoDispositivo> pontosPerimetro = manual ? new List<PontoDispositivo>() : CalcularPontosTomadasNoPerimetro(space, level, simples.Count);

                    for (int i = 0; i < itens.Count; i++)
                    {
                        ItemPlanejamento item = itens[i];
                        bool junto = ItemEhTomadaComInterruptor(item);
                        int indice = junto ? comInterruptor.IndexOf(item) : simples.IndexOf(item);

                        PontoDispositivo pd = ObterPontoDoItem(space, level, item, junto ? pontosPorta : pontosPerimetro, indice);

                        if (pd == null)
                            continue;

                        // The item's height is stored on the point before alignment, and only
                        // outlets actually created are registered. Later outlets therefore align
                        // only to placed ones.
                        pd.AlturaMm = item.AlturaMm;
                        pd = AlinharPontoDispositivoComProximos(pd, alinhamento);

                        if (CriarDispositivoNoPonto(doc, space, level, item, pd))
                        {
                            RegistrarPontoDispositivoAlinhamento(alinhamento, pd);
                            criados++;
                        }
                    }
                }

                if (cfg.CriarLuminarias)
                {
                    // Light fixtures are positioned automatically unless the mode is manual and
                    // centering was not requested; only then are the clicked points used.
                    bool automaticas = !manual || cfg.CentralizarLuminariasNoManual;
                    List<ItemPlanejamento> itens = automaticas ? ExpandirItens(cfg.Luminarias) : ExpandirItensComPontos(cfg.Luminarias);
                    List<XYZ> pontos = automaticas ? CalcularPontosLuminarias(space, level, itens.Count, 0.0) : new List<XYZ>();

                    for (int i = 0; i < itens.Count; i++)
                    {
                        // Extra items beyond the computed points, or manual items without a point,
                        // get null and are skipped.
                        XYZ ponto = automaticas ? (i < pontos.Count ? pontos[i] : null) : itens[i].PontoManual;

                        if (ponto == null || itens[i].Tipo == null)
                            continue;

                        FamilyInstance fi = CriarInstancia(doc, itens[i].Tipo.Symbol, ponto, level);

                        if (fi == null)
                            continue;

                        // Light fixtures only get their height; unlike switches and outlets they
                        // are not oriented toward the room interior.
                        AplicarAltura(fi, itens[i].AlturaMm);
                        criados++;
                    }
                }
            }
            catch
            {
            }

            // An exception above stops further creation but still returns the count reached, and
            // Execute then commits whatever was created.
            return criados;
        }

        /// <summary>
        /// Um ponto manual é levado à parede mais próxima; sem ele vale o ponto automático do
        /// mesmo índice.
        /// </summary>
        private static PontoDispositivo ObterPontoDoItem(Space space, Level level, ItemPlanejamento item, List<PontoDispositivo> automaticos, int indice)
        {
            // A null item yields no point, which makes the caller skip it.
            if (item == null)
                return null;

            if (item.PontoManual != null)
            {
                PontoDispositivo ajustado = AjustarPontoManualParaPerimetro(space, level, item.PontoManual);
                // If snapping to the perimeter fails, the raw clicked point is used without an
                // inward direction, so orientation falls back to the space-based method.
                return ajustado ?? new PontoDispositivo { Ponto = item.PontoManual };
            }

            if (automaticos != null && indice >= 0 && indice < automaticos.Count)
                return automaticos[indice];

            return null;
        }

        /// <summary>
        /// Returns true only when an instance was created. An explicit inward direction from the
        /// point takes priority over orientation computed from the space.
        /// </summary>
        private static bool CriarDispositivoNoPonto(Document doc, Space space, Level level, ItemPlanejamento item, PontoDispositivo pd)
        {
            if (item == null || item.Tipo == null || pd == null || pd.Ponto == null)
                return false;

            FamilyInstance fi = CriarInstancia(doc, item.Tipo.Symbol, pd.Ponto, level);

            if (fi == null)
                return false;

            AplicarAltura(fi, item.AlturaMm);

            if (pd.DirecaoParaDentro != null)
                OrientarFamiliaParaDirecao(fi, pd.DirecaoParaDentro);
            else
                OrientarFamiliaParaDentro(fi, pd.Ponto, space, level);

            return true;
        }

        /// <summary>
        /// Null, invalid or unconvertible ids all map to -1; an id outside the int range makes
        /// Convert.ToInt32 throw, which is also caught and returns -1.
        /// </summary>
        private static int BelravelIdInt(ElementId id)
        {
            try
            {
                if (id == null || id == ElementId.InvalidElementId)
                    return -1;

                return Convert.ToInt32(RevitCompatibility.ObterValorId(id));
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Portas, janelas e famílias de ar-condicionado do documento (do modelo atual ou de um
        /// vínculo, pela transformação dada) próximas ao espaço.
        /// </summary>
        private static void AddObstaculosDocumento(
            Document doc,
            Transform transform,
            BoundingBoxXYZ bbSpace,
            double inflate,
            List<ObstaculoPerimetro> resultado)
        {
            if (doc == null || resultado == null)
                return;

            // Each door and window bounding box is passed through the given transform and tagged
            // with its category name, then kept only if it lies near the space within the inflate
            // margin.
            foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_Doors, BuiltInCategory.OST_Windows })
            {
                try
                {
                    foreach (Element e in new FilteredElementCollector(doc)
                        .OfCategory(bic)
                        .WhereElementIsNotElementType()
                        .ToElements())
                    {
                        try
                        {
                            ObstaculoPerimetro o = CriarObstaculoDeBoundingBox(e.get_BoundingBox(null), transform, bic.ToString());

                            if (o == null || !ObstaculoInteressaAoAmbiente(o, bbSpace, inflate))
                                continue;

                            // Doors additionally record their real opening width.
                            if (bic == BuiltInCategory.OST_Doors)
                                o.LarguraRealFeet = ObterLarguraRealPorta(e);

                            resultado.Add(o);
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // Famílias de ar-condicionado, de qualquer categoria e nível, pelo nome da família ou do tipo.
            try
            {
                foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
                {
                    try
                    {
                        // Family and type names are joined, hyphens become spaces and the result
                        // is normalized before matching, so a hyphenated name can still match "ar
                        // condicionado".
                        string nome = Normalizar((fi.Symbol != null ? fi.Symbol.FamilyName + " " + fi.Symbol.Name : fi.Name).Replace("-", " "));

                        if (!nome.Contains("ar condicionado") && !nome.Contains("split"))
                            continue;

                        ObstaculoPerimetro o = CriarObstaculoDeBoundingBox(fi.get_BoundingBox(null), transform, "ArCondicionado");

                        if (o != null && ObstaculoInteressaAoAmbiente(o, bbSpace, inflate))
                            resultado.Add(o);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// "Grupo / Unidade" põe os espaços com grupo primeiro, por grupo e nome; "Nome do
        /// Ambiente" ordena pelo nome, depois grupo e nível. A ordem é aplicada na própria lista.
        /// </summary>
        private static List<SpaceEscolhaPlanejamentoItem> OrganizarItensSelecaoPlanejamento(List<SpaceEscolhaPlanejamentoItem> itens, string criterio)
        {
            // A null input returns a new empty list instead of throwing.
            if (itens == null)
                return new List<SpaceEscolhaPlanejamentoItem>();

            List<SpaceEscolhaPlanejamentoItem> ordenados;

            if (criterio == "Nome do Ambiente")
            {
                ordenados = itens
                    .OrderBy(x => x != null ? x.Nome ?? string.Empty : string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x != null ? x.Grupo ?? string.Empty : string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x != null ? x.Nivel ?? string.Empty : string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            else
            {
                // Spaces with a group sort first (key 0 before 1), then by group and name; for
                // example, a space with group "B", a space with group "A" and a space with no
                // group end up in the order A, B, then the ungrouped one.
                ordenados = itens
                    .OrderBy(x => x == null || string.IsNullOrWhiteSpace(x.Grupo) ? 1 : 0)
                    .ThenBy(x => x != null ? x.Grupo ?? string.Empty : string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x != null ? x.Nome ?? string.Empty : string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            // The sorted copy is materialized by ToList before Clear, so clearing does not empty
            // the sequence being sorted. The caller's list instance is reordered in place and
            // returned.
            itens.Clear();
            itens.AddRange(ordenados);
            return itens;
        }
    }
}
