/*
 * Builds the list of MEP spaces offered for electrical planning, lets the user confirm or rename
 * spaces in a dialog before planning, and copies a planning configuration from one space to
 * another space. The copy can rescale the general-use outlet count and the luminaire count for the
 * target space. Space data (name, number, area, perimeter and a room type guessed from the name)
 * is read through shared helpers. The picker list, the cloning code and the data reader all use
 * those helpers. All members are static and keep no state between calls. Almost every step is
 * wrapped in try/catch, so failures produce empty or default results instead of exceptions.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EvviLin.Commands
{
    public partial class CmdPlanejarAmbienteEletrico : IExternalCommand
    {
        #region Regra existente dos espaços

        /// <summary>
        /// Gathers every space that passes SpaceValidoParaPlanejamento and narrows them to the
        /// active plan's level. It attaches any saved group name, matched by the BelravelIdInt of
        /// the space id, and builds the display text. Duplicates are then removed and the list is
        /// sorted. The result is never null. If the outer block throws, the items built so far are
        /// still deduplicated, sorted and returned.
        /// </summary>
        private static List<SpaceEscolhaPlanejamentoItem> ColetarSpacesParaPlanejamento(Document doc, View view)
        {
            List<SpaceEscolhaPlanejamentoItem> itens = new List<SpaceEscolhaPlanejamentoItem>();

            try
            {
                if (doc == null)
                    return itens;

                List<Autodesk.Revit.DB.Mechanical.Space> spaces =
                    new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_MEPSpaces)
                    .WhereElementIsNotElementType()
                    .Cast<Autodesk.Revit.DB.Mechanical.Space>()
                    .Where(s => SpaceValidoParaPlanejamento(s))
                    .ToList();

                // An invalid id means no level filter. Views that are not ViewPlan, or plans
                // without a GenLevel, keep every valid space.
                ElementId nivelVista = ElementId.InvalidElementId;

                try
                {
                    ViewPlan viewPlan = view as ViewPlan;

                    if (viewPlan != null && viewPlan.GenLevel != null)
                        nivelVista = viewPlan.GenLevel.Id;
                }
                catch
                {
                    nivelVista = ElementId.InvalidElementId;
                }

                // The level filter is applied only when it leaves at least one space. A plan whose
                // level has no spaces falls back to the spaces of the whole document instead of
                // showing an empty list.
                if (nivelVista != null && nivelVista != ElementId.InvalidElementId)
                {
                    List<Autodesk.Revit.DB.Mechanical.Space> spacesDoNivel =
                        spaces
                        .Where(s => s != null && BelravelIdInt(s.LevelId) == BelravelIdInt(nivelVista))
                        .ToList();

                    if (spacesDoNivel.Count > 0)
                        spaces = spacesDoNivel;
                }

                // Saved group names keyed by the integer space id. A space without an entry gets
                // an empty group.
                Dictionary<int, string> gruposDosSpaces = CarregarGruposSpacesPlanejamento(doc);

                foreach (Autodesk.Revit.DB.Mechanical.Space space in spaces)
                {
                    // Each space has its own try block, so a space that throws is skipped and the
                    // rest are still listed.
                    try
                    {
                        string nome = ObterNomeSpace(space);
                        string nivel = string.Empty;
                        string grupo = string.Empty;

                        try
                        {
                            Element lv = doc.GetElement(space.LevelId);

                            if (lv != null)
                                nivel = lv.Name;
                        }
                        catch
                        {
                            nivel = string.Empty;
                        }

                        try
                        {
                            if (gruposDosSpaces != null)
                            {
                                string grupoSalvo;

                                if (gruposDosSpaces.TryGetValue(BelravelIdInt(space.Id), out grupoSalvo))
                                    grupo = (grupoSalvo ?? string.Empty).Trim();
                            }
                        }
                        catch
                        {
                            grupo = string.Empty;
                        }

                        // Example: group "A", name "Sala" and level "Térreo" give "A — Sala
                        // (Térreo)". With no group the text is "Sala (Térreo)", and with no level
                        // it is just "Sala".
                        string texto = nome;

                        if (!string.IsNullOrWhiteSpace(grupo))
                            texto = grupo + " — " + nome;

                        if (!string.IsNullOrWhiteSpace(nivel))
                            texto += " (" + nivel + ")";

                        itens.Add(new SpaceEscolhaPlanejamentoItem()
                        {
                            Space = space,
                            Grupo = grupo,
                            Nome = nome,
                            Nivel = nivel,
                            Texto = texto
                        });
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Keeps the first item for each space id and drops items with no space or blank text,
            // so each space appears once.
            List<SpaceEscolhaPlanejamentoItem> unicos = itens
                .Where(x => x != null && x.Space != null && !string.IsNullOrWhiteSpace(x.Texto))
                .GroupBy(x => BelravelIdInt(x.Space.Id))
                .Select(g => g.First())
                .ToList();

            // When any space has a group, grouped items come first, sorted by group and then by
            // name, both case-insensitive. Ungrouped items go last. Without groups the list is
            // sorted by the full display text.
            if (unicos.Any(x => !string.IsNullOrWhiteSpace(x.Grupo)))
            {
                return unicos
                    .OrderBy(x => string.IsNullOrWhiteSpace(x.Grupo) ? 1 : 0)
                    .ThenBy(x => x.Grupo ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(x => x.Nome ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            return unicos
                .OrderBy(x => x.Texto, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Accepts a space only if its area is positive and it has a point location. Unplaced or
        /// unenclosed spaces fail one of these checks and are excluded. An exception while reading
        /// counts as invalid.
        /// </summary>
        private static bool SpaceValidoParaPlanejamento(Autodesk.Revit.DB.Mechanical.Space space)
        {
            try
            {
                if (space == null)
                    return false;

                if (space.Area <= 0.0)
                    return false;

                LocationPoint lp = space.Location as LocationPoint;

                if (lp == null || lp.Point == null)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Validação e renomeação dos Spaces antes do planejamento

        /// <summary>
        /// Returns true when planning may continue and false when it must stop. With zero or one
        /// space no dialog is shown. Closing the dialog without confirming returns false. Confirmed
        /// names, keyed by the integer space id, are applied in a single transaction. A rename that
        /// fails for one space is swallowed, and the others are still committed. Any other
        /// exception, including a failure to start the transaction, returns false.
        /// </summary>
        private static bool ValidarNomesSpacesAntesDoPlanejamento(Document doc, List<Autodesk.Revit.DB.Mechanical.Space> spaces)
        {
            try
            {
                if (doc == null || spaces == null || spaces.Count <= 1)
                    return true;

                ValidarEspacosWindow janela = new ValidarEspacosWindow(spaces);
                bool? r = janela.ShowDialog();

                if (r != true)
                    return false;

                Dictionary<int, string> novosNomes = janela.NovosNomesPorId;

                // A confirmed dialog with no changed names needs no transaction.
                if (novosNomes == null || novosNomes.Count == 0)
                    return true;

                using (Transaction tx = new Transaction(doc, "BELRAVEL - Validar Nomes dos Espaços"))
                {
                    tx.Start();

                    foreach (Autodesk.Revit.DB.Mechanical.Space space in spaces)
                    {
                        try
                        {
                            if (space == null)
                                continue;

                            int id = BelravelIdInt(space.Id);
                            string novoNome;

                            // Spaces the dialog did not rename keep their current name. Blank new
                            // names are ignored rather than clearing the name.
                            if (!novosNomes.TryGetValue(id, out novoNome))
                                continue;

                            if (string.IsNullOrWhiteSpace(novoNome))
                                continue;

                            AplicarNomeSpace(space, novoNome.Trim());
                        }
                        catch
                        {
                        }
                    }

                    // All renames become visible in the model together when this commit succeeds.
                    tx.Commit();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Clonagem entre Spaces do mesmo grupo

        /// <summary>
        /// Builds a new configuration for the target space. Name, room type and minimum outlet
        /// count come from dadosDestino, or from the source when dadosDestino is null. Insertion
        /// mode and the create flags are copied unchanged, and the item lists are copied without
        /// manual points. The optional steps run only when their flag is set and both the data and
        /// the item list are present. If origem is null, an empty default configuration is
        /// returned.
        /// </summary>
        private static PlanejarAmbienteConfig ClonarConfiguracaoParaOutroSpace(
            PlanejarAmbienteConfig origem,
            DadosAmbiente dadosOrigem,
            DadosAmbiente dadosDestino,
            bool recalcularTomadas,
            bool ajustarLuminariasPorArea)
        {
            PlanejarAmbienteConfig novaConfig = new PlanejarAmbienteConfig();

            try
            {
                if (origem == null)
                    return novaConfig;

                novaConfig.NomeEspaco = dadosDestino != null ? dadosDestino.Nome : origem.NomeEspaco;
                novaConfig.TipoAmbiente = dadosDestino != null ? dadosDestino.TipoAmbiente : origem.TipoAmbiente;
                novaConfig.QuantidadeMinimaTomadas = dadosDestino != null ? dadosDestino.QuantidadeMinimaTomadas : origem.QuantidadeMinimaTomadas;

                novaConfig.ModoInsercao = origem.ModoInsercao;
                novaConfig.CriarTomadas = origem.CriarTomadas;
                novaConfig.CriarInterruptores = origem.CriarInterruptores;
                novaConfig.CriarLuminarias = origem.CriarLuminarias;
                novaConfig.CentralizarLuminariasNoManual = origem.CentralizarLuminariasNoManual;

                novaConfig.Tomadas = ClonarItensPlanejamento(origem.Tomadas);
                novaConfig.Interruptores = ClonarItensPlanejamento(origem.Interruptores);
                novaConfig.Luminarias = ClonarItensPlanejamento(origem.Luminarias);

                // Only the general-use outlets are rescaled to the target's minimum. Special-use
                // items keep their source quantity. A negative minimum is treated as zero.
                if (recalcularTomadas && novaConfig.CriarTomadas && novaConfig.Tomadas != null && novaConfig.Tomadas.Count > 0 && dadosDestino != null)
                    AjustarQuantidadeTomadasEmLotePreservandoTues(novaConfig.Tomadas, Math.Max(0, dadosDestino.QuantidadeMinimaTomadas));

                if (ajustarLuminariasPorArea && novaConfig.CriarLuminarias && novaConfig.Luminarias != null && novaConfig.Luminarias.Count > 0 &&
                    dadosOrigem != null && dadosDestino != null)
                {
                    // Null items and negative quantities count as zero in the source total.
                    int totalLuminariasOrigem = novaConfig.Luminarias.Sum(i => i != null ? Math.Max(0, i.Quantidade) : 0);

                    if (totalLuminariasOrigem > 0 && dadosOrigem.AreaM2 > 0.01 && dadosDestino.AreaM2 > 0.01)
                    {
                        // The total scales with the area ratio and never drops below one. Example:
                        // 4 luminaires going from 10 m² to 15 m² gives round(4 × 1.5) = 6. Going
                        // to 2 m² gives round(0.8) = 1.
                        int totalLuminariasDestino = Math.Max(1, (int)Math.Round(totalLuminariasOrigem * (dadosDestino.AreaM2 / dadosOrigem.AreaM2)));
                        AjustarQuantidadeTotalItens(novaConfig.Luminarias, totalLuminariasDestino);
                    }
                }

                // Leaves every item with a null PontoManual and an empty, non-null PontosManuais
                // list, so no manual position from the source space is carried to the target.
                LimparPontosManuaisItens(novaConfig.Tomadas);
                LimparPontosManuaisItens(novaConfig.Interruptores);
                LimparPontosManuaisItens(novaConfig.Luminarias);
            }
            catch
            {
            }

            return novaConfig;
        }

        /// <summary>
        /// Copies category, type, quantity and height into new item objects with no manual points.
        /// Null entries are dropped, so the copy can be shorter than the source. A null list gives
        /// an empty list.
        /// </summary>
        private static List<ItemPlanejamento> ClonarItensPlanejamento(List<ItemPlanejamento> itens)
        {
            List<ItemPlanejamento> clones = new List<ItemPlanejamento>();

            try
            {
                if (itens == null)
                    return clones;

                foreach (ItemPlanejamento item in itens)
                {
                    if (item == null)
                        continue;

                    clones.Add(new ItemPlanejamento()
                    {
                        Categoria = item.Categoria,
                        Tipo = item.Tipo,
                        Quantidade = item.Quantidade,
                        AlturaMm = item.AlturaMm,
                        PontoManual = null,
                        PontosManuais = new List<XYZ>()
                    });
                }
            }
            catch
            {
            }

            return clones;
        }

        /// <summary>
        /// Resets manual placement in place. A null point list is replaced with an empty one rather
        /// than left null.
        /// </summary>
        private static void LimparPontosManuaisItens(List<ItemPlanejamento> itens)
        {
            try
            {
                if (itens == null)
                    return;

                foreach (ItemPlanejamento item in itens)
                {
                    if (item == null)
                        continue;

                    item.PontoManual = null;

                    if (item.PontosManuais == null)
                        item.PontosManuais = new List<XYZ>();
                    else
                        item.PontosManuais.Clear();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Splits the items into special-use ones, which are left untouched, and the rest, which
        /// are redistributed to the desired total. The filtered list holds the same objects, so the
        /// quantities change in the caller's list. If every item is special-use, nothing changes.
        /// </summary>
        private static void AjustarQuantidadeTomadasEmLotePreservandoTues(
            List<ItemPlanejamento> itens,
            int totalTugDesejado)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return;

                List<ItemPlanejamento> itensTug = itens
                    .Where(i => i != null && !ItemEhTueOuPontoDeForca(i))
                    .ToList();

                if (itensTug.Count == 0)
                    return;

                AjustarQuantidadeTotalItens(
                    itensTug,
                    Math.Max(0, totalTugDesejado));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Classifies an item as special-use or power point by searching a phrase built from
        /// category, family name and type name. Items without a type or symbol return false, so
        /// they are treated as general-use.
        /// </summary>
        private static bool ItemEhTueOuPontoDeForca(ItemPlanejamento item)
        {
            try
            {
                if (item == null || item.Tipo == null || item.Tipo.Symbol == null)
                    return false;

                FamilySymbol symbol = item.Tipo.Symbol;

                string nomeFamilia = symbol.Family != null ? (symbol.Family.Name ?? string.Empty) : string.Empty;
                string nomeTipo = symbol.Name ?? string.Empty;

                string texto = Normalizar((item.Categoria ?? string.Empty) + " " + nomeFamilia + " " + nomeTipo);
                // Separators become spaces and the text is padded on both sides, so each keyword
                // matches only as a whole word. For example, "x_tue_y" matches " tue ", but a word
                // that merely starts with "tue" does not.
                texto = " " + texto.Replace("_", " ").Replace("-", " ").Replace("/", " ").Replace("\\", " ") + " ";

                if (texto.Contains(" ponto de forca ") ||
                    texto.Contains(" ponto forca ") ||
                    texto.Contains(" tomada de uso especifico ") ||
                    texto.Contains(" tomada uso especifico ") ||
                    texto.Contains(" uso especifico ") ||
                    texto.Contains(" tue "))
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Redistributes quantities in proportion to the current ones so that they sum to
        /// totalDesejado. Every item except the last gets round(target × share). An item with a
        /// positive quantity gets at least 1 when the target is at least the item count. The last
        /// item takes the remainder, and two correction loops then fix any over- or
        /// under-allocation. Example: quantities 1,1,1 with target 2 give round(0.67) = 1, 1 and a
        /// remainder of 0, so the result is 1,1,0.
        /// </summary>
        private static void AjustarQuantidadeTotalItens(List<ItemPlanejamento> itens, int totalDesejado)
        {
            try
            {
                if (itens == null || itens.Count == 0)
                    return;

                if (totalDesejado < 0)
                    totalDesejado = 0;

                int totalAtual = itens.Sum(i => i != null ? Math.Max(0, i.Quantidade) : 0);

                // When every current quantity is zero or negative there is no share to use, so the
                // whole target goes to the first item.
                if (totalAtual <= 0)
                {
                    itens[0].Quantidade = totalDesejado;
                    return;
                }

                int acumulado = 0;
                List<int> novas = new List<int>();

                for (int i = 0; i < itens.Count; i++)
                {
                    ItemPlanejamento item = itens[i];
                    int nova = 0;

                    if (item != null)
                    {
                        if (i == itens.Count - 1)
                        {
                            nova = Math.Max(0, totalDesejado - acumulado);
                        }
                        else
                        {
                            double proporcao = (double)Math.Max(0, item.Quantidade) / totalAtual;
                            nova = (int)Math.Round(totalDesejado * proporcao);

                            // The minimum of one is skipped when the target is smaller than the
                            // item count. Otherwise the items would sum to more than the target.
                            if (item.Quantidade > 0 && totalDesejado >= itens.Count)
                                nova = Math.Max(1, nova);
                        }
                    }

                    novas.Add(nova);
                    acumulado += nova;
                }

                // Rounding can push the sum over the target. Example: quantities 1,1,0 with target
                // 3 give round(1.5) = 2 twice, a sum of 4 and a last item of 0. This loop then
                // lowers the last positive entry, giving 2,1,0.
                while (acumulado > totalDesejado && novas.Count > 0)
                {
                    int idxRemover = novas.Count - 1;

                    while (idxRemover >= 0 && novas[idxRemover] <= 0)
                        idxRemover--;

                    if (idxRemover < 0)
                        break;

                    novas[idxRemover]--;
                    acumulado--;
                }

                // Any remaining shortfall is added to the last entry.
                while (acumulado < totalDesejado && novas.Count > 0)
                {
                    novas[novas.Count - 1]++;
                    acumulado++;
                }

                // Writes the new quantities back and never sets a negative value. Null items are
                // left as they are.
                for (int i = 0; i < itens.Count && i < novas.Count; i++)
                {
                    if (itens[i] != null)
                        itens[i].Quantidade = Math.Max(0, novas[i]);
                }
            }
            catch
            {
            }
        }

        #endregion

        #region Seleção, dados e inserção de elementos

        /// <summary>
        /// Uses the first Space found in the current selection. If there is none, it asks the user
        /// to pick one through SpaceSelectionFilter. Cancelling the pick raises an exception in
        /// Revit, which is caught and returned as null.
        /// </summary>
        private static Autodesk.Revit.DB.Mechanical.Space ObterSpaceSelecionado(UIDocument uidoc, Document doc)
        {
            try
            {
                ICollection<ElementId> selecionados = uidoc.Selection.GetElementIds();

                if (selecionados != null && selecionados.Count > 0)
                {
                    foreach (ElementId id in selecionados)
                    {
                        Autodesk.Revit.DB.Mechanical.Space s = doc.GetElement(id) as Autodesk.Revit.DB.Mechanical.Space;

                        if (s != null)
                            return s;
                    }
                }

                Reference refObj = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new SpaceSelectionFilter(),
                    "Selecione um espaço para planejar tomadas, interruptores e luminárias.");

                if (refObj == null)
                    return null;

                return doc.GetElement(refObj.ElementId) as Autodesk.Revit.DB.Mechanical.Space;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the space's own level and falls back to the level of the plan view. Returns null
        /// when neither is available.
        /// </summary>
        private static Autodesk.Revit.DB.Level ObterNivelDoSpace(Document doc, Autodesk.Revit.DB.Mechanical.Space space, ViewPlan viewPlan)
        {
            try
            {
                if (space != null && space.LevelId != ElementId.InvalidElementId)
                {
                    Autodesk.Revit.DB.Level lvl = doc.GetElement(space.LevelId) as Autodesk.Revit.DB.Level;

                    if (lvl != null)
                        return lvl;
                }

                if (viewPlan != null && viewPlan.GenLevel != null)
                    return viewPlan.GenLevel;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Reads name, area and perimeter from the built-in room parameters, which Revit stores in
        /// feet-based internal units. The values go through Feet2ToM2 and FeetToM, and negative
        /// results are clamped to zero. The room type is then guessed from the name and the minimum
        /// outlet count is computed from type, area and perimeter, in that order. If a step throws,
        /// the partly filled object is returned.
        /// </summary>
        private static DadosAmbiente LerDadosDoSpace(Autodesk.Revit.DB.Mechanical.Space space)
        {
            DadosAmbiente dados = new DadosAmbiente();

            try
            {
                dados.Nome = ObterNomeSpace(space);
                // A missing parameter reads as 0.0, so the area and perimeter become zero rather
                // than failing.
                dados.AreaM2 = Feet2ToM2(ObterParametroDouble(space, BuiltInParameter.ROOM_AREA));
                dados.PerimetroM = FeetToM(ObterParametroDouble(space, BuiltInParameter.ROOM_PERIMETER));

                if (dados.AreaM2 < 0)
                    dados.AreaM2 = 0;

                if (dados.PerimetroM < 0)
                    dados.PerimetroM = 0;

                dados.TipoAmbiente = InferirTipoAmbiente(dados.Nome);
                dados.QuantidadeMinimaTomadas = CalcularTomadasMinimasIndicativas(dados.TipoAmbiente, dados.AreaM2, dados.PerimetroM);
            }
            catch
            {
            }

            return dados;
        }

        /// <summary>
        /// Tries the element's Name first, then the listed parameters in order. The space number is
        /// stripped from the end of whichever name is found. Returns "Espaço" when the space is
        /// null or has no usable name.
        /// </summary>
        private static string ObterNomeSpace(Autodesk.Revit.DB.Mechanical.Space space)
        {
            try
            {
                if (space == null)
                    return "Espaço";

                string numeroSpace = ObterNumeroSpace(space);

                string nomeElemento = space.Name;

                if (!string.IsNullOrWhiteSpace(nomeElemento))
                    return RemoverNumeroFinalNomeAmbiente(nomeElemento, numeroSpace);

                string[] nomes = new string[]
                {
                    "Nome",
                    "Name",
                    "Nome do espaço",
                    "Space Name"
                };

                foreach (string n in nomes)
                {
                    Parameter p = space.LookupParameter(n);

                    if (p != null && p.HasValue)
                    {
                        string s = p.AsString();

                        if (!string.IsNullOrWhiteSpace(s))
                            return RemoverNumeroFinalNomeAmbiente(s, numeroSpace);
                    }
                }
            }
            catch
            {
            }

            return "Espaço";
        }

        /// <summary>
        /// Looks through the listed number parameters in order. For each one it takes AsString and
        /// falls back to AsValueString when the string is blank. After that it tries the built-in
        /// ROOM_NUMBER parameter. The first non-blank value is returned trimmed, and an empty
        /// string means no number was found.
        /// </summary>
        private static string ObterNumeroSpace(Autodesk.Revit.DB.Mechanical.Space space)
        {
            try
            {
                if (space == null)
                    return string.Empty;

                string[] nomes = new string[]
                {
                    "Número",
                    "Numero",
                    "Number",
                    "Nº",
                    "N°"
                };

                foreach (string n in nomes)
                {
                    Parameter p = space.LookupParameter(n);

                    if (p != null && p.HasValue)
                    {
                        string s = string.Empty;

                        try
                        {
                            s = p.AsString();
                        }
                        catch
                        {
                            s = string.Empty;
                        }

                        if (string.IsNullOrWhiteSpace(s))
                        {
                            try
                            {
                                s = p.AsValueString();
                            }
                            catch
                            {
                                s = string.Empty;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(s))
                            return s.Trim();
                    }
                }

                Parameter pNumerico = space.get_Parameter(BuiltInParameter.ROOM_NUMBER);

                if (pNumerico != null && pNumerico.HasValue)
                {
                    string s = pNumerico.AsString();

                    if (string.IsNullOrWhiteSpace(s))
                        s = pNumerico.AsValueString();

                    if (!string.IsNullOrWhiteSpace(s))
                        return s.Trim();
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Removes the space number from the end of a name, together with separators on either side
        /// of it. Example: "Sala - 101" with number "101" becomes "Sala -" and then "Sala". A name
        /// that is only the number, such as "101", is returned unchanged because nothing would
        /// remain. The comparison ignores case.
        /// </summary>
        private static string RemoverNumeroFinalNomeAmbiente(string nome, string numeroSpace)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(nome))
                    return "Espaço";

                string nomeLimpo = nome.Trim();
                string numeroLimpo = (numeroSpace ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(numeroLimpo))
                    return nomeLimpo;

                // Trailing "-", "_" and spaces are trimmed before the comparison, so "Quarto 02_"
                // with number "02" still ends with the number.
                while (nomeLimpo.EndsWith("-", StringComparison.Ordinal) ||
                       nomeLimpo.EndsWith("_", StringComparison.Ordinal) ||
                       nomeLimpo.EndsWith(" ", StringComparison.Ordinal))
                {
                    nomeLimpo = nomeLimpo.Substring(0, nomeLimpo.Length - 1).TrimEnd();
                }

                if (nomeLimpo.EndsWith(numeroLimpo, StringComparison.OrdinalIgnoreCase))
                {
                    string semNumero = nomeLimpo.Substring(0, nomeLimpo.Length - numeroLimpo.Length).TrimEnd();

                    while (semNumero.EndsWith("-", StringComparison.Ordinal) ||
                           semNumero.EndsWith("_", StringComparison.Ordinal) ||
                           semNumero.EndsWith(".", StringComparison.Ordinal) ||
                           semNumero.EndsWith("/", StringComparison.Ordinal))
                    {
                        semNumero = semNumero.Substring(0, semNumero.Length - 1).TrimEnd();
                    }

                    if (!string.IsNullOrWhiteSpace(semNumero))
                        return semNumero.Trim();
                }

                return nomeLimpo;
            }
            catch
            {
                return string.IsNullOrWhiteSpace(nome) ? "Espaço" : nome.Trim();
            }
        }

        /// <summary>
        /// Writes the name to the first writable parameter among the listed ones and stops there.
        /// Only if none is writable does it set the built-in ROOM_NAME. Revit requires an open
        /// transaction for this, as in ValidarNomesSpacesAntesDoPlanejamento.
        /// </summary>
        private static void AplicarNomeSpace(Autodesk.Revit.DB.Mechanical.Space space, string nome)
        {
            try
            {
                if (space == null || string.IsNullOrWhiteSpace(nome))
                    return;

                string[] nomes = new string[]
                {
                    "Nome",
                    "Name",
                    "Nome do espaço",
                    "Space Name"
                };

                foreach (string n in nomes)
                {
                    Parameter p = space.LookupParameter(n);

                    if (p != null && !p.IsReadOnly)
                    {
                        p.Set(nome.Trim());
                        return;
                    }
                }

                Parameter pNomeIntegrado = space.get_Parameter(BuiltInParameter.ROOM_NAME);

                if (pNomeIntegrado != null && !pNomeIntegrado.IsReadOnly)
                    pNomeIntegrado.Set(nome.Trim());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns 0.0 for a missing, empty or unreadable parameter, so callers cannot tell a
        /// missing value from a real zero.
        /// </summary>
        private static double ObterParametroDouble(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);

                if (p != null && p.HasValue)
                    return p.AsDouble();
            }
            catch
            {
            }

            return 0.0;
        }

        /// <summary>
        /// Maps a name to a room type by searching for substrings in the normalized name. The
        /// checks run in a fixed order and the first match wins. For example, a name containing
        /// both "banheiro" and "quarto" yields "Banheiro". Names that match nothing become "Geral".
        /// </summary>
        private static string InferirTipoAmbiente(string nome)
        {
            string n = Normalizar(nome);

            // "wc" counts only as the whole name or as its first or last word, so longer words
            // that merely contain those letters are not taken for a bathroom.
            if (n.Contains("banheiro") ||
                n.Contains("banho") ||
                n.Contains("lavabo") ||
                n.Contains("toalete") ||
                n.Contains("sanitario") ||

                n.Contains("bathroom") ||
                n.Contains("bath room") ||
                n.Contains("restroom") ||
                n.Contains("rest room") ||
                n.Contains("toilet") ||
                n.Contains("washroom") ||
                n.Contains("wash room") ||
                n.Contains("lavatory") ||
                n.Contains("powder room") ||
                n == "wc" ||
                n.StartsWith("wc ") ||
                n.EndsWith(" wc"))
            {
                return "Banheiro";
            }

            if (n.Contains("cozinha") ||
                n.Contains("copa") ||

                n.Contains("kitchen") ||
                n.Contains("kitchenette"))
            {
                return "Cozinha";
            }

            // "servico" and "service" on their own must be the entire name. Longer phrases are
            // caught by the substring checks above them.
            if (n.Contains("lavanderia") ||
                n.Contains("lavandaria") ||
                n.Contains("area de servico") ||
                n.Contains("area servico") ||
                n.Contains("area de servicos") ||

                n.Contains("laundry") ||
                n.Contains("laundry room") ||
                n.Contains("laundry area") ||
                n.Contains("service area") ||
                n.Contains("service room") ||
                n.Contains("utility room") ||
                n.Contains("utility area") ||
                n.Contains("wash area") ||
                n == "servico" ||
                n == "service")
            {
                return "Área de Serviço";
            }

            // These are plain substring checks, so any name containing "sala", "estar" or "jantar"
            // anywhere is classed as Sala, unless a bathroom, kitchen or laundry check already
            // matched.
            if (n.Contains("sala") ||
                n.Contains("estar") ||
                n.Contains("jantar") ||

                n.Contains("living room") ||
                n == "living" ||
                n.Contains("dining room") ||
                n == "dining" ||
                n.Contains("family room") ||
                n.Contains("lounge"))
            {
                return "Sala";
            }

            if (n.Contains("quarto") ||
                n.Contains("dormitorio") ||
                n.Contains("suite") ||

                n.Contains("bedroom") ||
                n.Contains("bed room") ||
                n.Contains("dormitory") ||
                n.Contains("guest room"))
            {
                return "Quarto";
            }

            // "hall" counts only as the whole name or as its first or last word, unlike the other
            // corridor terms, which match anywhere in the name.
            if (n.Contains("circulacao") ||
                n.Contains("corredor") ||

                n.Contains("hallway") ||
                n.Contains("corridor") ||
                n.Contains("circulation") ||
                n.Contains("foyer") ||
                n.Contains("vestibule") ||
                n.Contains("passage") ||
                n == "hall" ||
                n.StartsWith("hall ") ||
                n.EndsWith(" hall"))
            {
                return "Circulação";
            }

            return "Geral";
        }

        #endregion
    }
}
