/*
 * Writes a semicolon-separated diagnostic CSV after circuiting has been applied, and finds groups
 * of lighting items that still need a multi-key switch association.
 * GerarDiagnosticoCircuitarPosAplicacaoCsv gathers the selected spaces, every MEP space in the
 * model, and the ids of the items shown in the window. It then writes four sections: a summary,
 * one row per window item, one row per power circuit of the chosen panel, and one row per selected
 * space. ObterBaseEquipmentNomeDiag supplies the panel column of the circuit section.
 * CriarGruposAssociacaoMultiteclaPendentes works on its own: it groups items by level, space name
 * and normalized circuit, and returns the blocks whose lights and switch ids do not yet match one
 * to one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Returns the full path of the written file. It returns an empty string when doc is null
        /// or when anything throws outside the per-row try blocks. Null lists, panel or view only
        /// leave fields or sections empty.
        /// </summary>
        private static string GerarDiagnosticoCircuitarPosAplicacaoCsv(
            Document doc,
            View view,
            List<Space> spacesSelecionados,
            Element qdcSelecionado,
            string qdcNome,
            List<CircuitarDispositivoItem> itensJanela,
            ResultadoAplicacaoCircuitacao resultado)
        {
            try
            {
                if (doc == null)
                    return string.Empty;

                // If the desktop path is blank or does not exist, the file goes to the Documents
                // folder instead.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

                if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
                    desktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                // The timestamp has one-second resolution and uses the invariant culture. Two runs
                // in the same second produce the same name, and File.WriteAllText then replaces
                // the earlier file.
                string path = Path.Combine(
                    desktop,
                    "BELRAVEL_Circuitar_Diagnostico_PosAplicacao_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");

                // Null entries are dropped here so that the space lookups and the last section
                // never see a null Space. A null list becomes empty.
                List<Space> spacesSelecionadosLista = spacesSelecionados != null
                    ? spacesSelecionados.Where(s => s != null).ToList()
                    : new List<Space>();

                List<Space> spacesDoModelo = new List<Space>();

                try
                {
                    // Collects every space in the document, not just the selection, so an element
                    // outside the selected spaces can still get a space name. If the collector
                    // fails, the list stays empty and the SpaceModeloDetectado column is blank.
                    spacesDoModelo = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_MEPSpaces)
                        .WhereElementIsNotElementType()
                        .Cast<Space>()
                        .Where(s => s != null)
                        .ToList();
                }
                catch
                {
                    spacesDoModelo = new List<Space>();
                }

                // Gathers both the element id and the principal id of each item, keeping only
                // positive values. An item with ElementIdInt 501 and ElementoPrincipalIdInt 480
                // adds both, so a circuit member 480 is later counted as NaJanela.
                HashSet<int> idsJanela = new HashSet<int>();

                if (itensJanela != null)
                {
                    foreach (CircuitarDispositivoItem item in itensJanela)
                    {
                        try
                        {
                            if (item == null)
                                continue;

                            if (item.ElementIdInt > 0)
                                idsJanela.Add(item.ElementIdInt);

                            if (item.ElementoPrincipalIdInt > 0)
                                idsJanela.Add(item.ElementoPrincipalIdInt);
                        }
                        catch
                        {
                        }
                    }
                }

                // Each section is a title line, then a header line, then data rows, and a blank
                // line separates the sections.
                StringBuilder csv = new StringBuilder();

                csv.AppendLine("Resumo");
                csv.AppendLine("Campo;Valor");
                csv.AppendLine("Documento;" + CsvDiag(doc.Title));
                csv.AppendLine("Vista Ativa;" + CsvDiag(view != null ? view.Name : string.Empty));
                csv.AppendLine("Vista Id;" + CsvDiag(view != null ? BelravelIdInt(view.Id).ToString(CultureInfo.InvariantCulture) : string.Empty));
                csv.AppendLine("QDC Selecionado;" + CsvDiag(qdcNome));
                csv.AppendLine("QDC Id;" + CsvDiag(qdcSelecionado != null ? BelravelIdInt(qdcSelecionado.Id).ToString(CultureInfo.InvariantCulture) : string.Empty));
                csv.AppendLine("QDC Categoria;" + CsvDiag(qdcSelecionado != null ? ObterCategoriaLegivel(qdcSelecionado) : string.Empty));
                csv.AppendLine("QDC Familia/Tipo;" + CsvDiag(qdcSelecionado != null ? ObterFamiliaTipo(qdcSelecionado) : string.Empty));
                // Counts are written without CsvDiag because invariant-culture integers contain no
                // separator characters.
                csv.AppendLine("Ambientes Selecionados;" + spacesSelecionadosLista.Count.ToString(CultureInfo.InvariantCulture));
                csv.AppendLine("Itens Na Janela Pos-Aplicacao;" + (itensJanela != null ? itensJanela.Count : 0).ToString(CultureInfo.InvariantCulture));
                csv.AppendLine("Relatorio Aplicacao;" + CsvDiag(resultado != null ? resultado.Relatorio : string.Empty));
                csv.AppendLine();

                csv.AppendLine("Itens Da Janela Pos-Aplicacao");
                // The header lists 20 columns in the same order as the array written for each item
                // below, so the two must be changed together.
                csv.AppendLine("ElementId;PrincipalId;Ambiente;Categoria;FamiliaTipo;Circuito;Uso;Fase;QDC;PotenciaVA;Tensao;FuncaoCircuito;Descricao;IdComando;NivelElemento;SpaceSelecionadoDetectado;SpaceModeloDetectado;X_m;Y_m;Z_m");

                if (itensJanela != null)
                {
                    foreach (CircuitarDispositivoItem item in itensJanela)
                    {
                        try
                        {
                            if (item == null)
                                continue;

                            Element el = null;

                            try
                            {
                                // If the lookup throws or finds nothing, el stays null. The row is
                                // still written from the item's own fields, but level, both space
                                // columns and the coordinates are left blank.
                                el = doc.GetElement(CriarElementIdCompat(item.ElementIdInt));
                            }
                            catch
                            {
                                el = null;
                            }

                            XYZ ponto = el != null ? ObterPontoElemento(el) : null;
                            // The selection-only lookup and the whole-model lookup are written
                            // side by side, which shows when an element lies in a space that was
                            // not selected.
                            Space spaceSelecionado = el != null ? EncontrarSpaceDoElemento(spacesSelecionadosLista, el) : null;
                            Space spaceModelo = el != null ? EncontrarSpaceDoElemento(spacesDoModelo, el) : null;

                            // Each row has its own try, so an exception in any column drops only
                            // that item's row, silently.
                            csv.AppendLine(string.Join(";", new[]
                            {
                                item.ElementIdInt.ToString(CultureInfo.InvariantCulture),
                                item.ElementoPrincipalIdInt.ToString(CultureInfo.InvariantCulture),
                                CsvDiag(item.Ambiente),
                                CsvDiag(item.Categoria),
                                CsvDiag(item.FamiliaTipo),
                                CsvDiag(item.Circuito),
                                CsvDiag(item.Uso),
                                CsvDiag(item.Fase),
                                CsvDiag(item.Qdc),
                                NumeroDiag(item.PotenciaVa),
                                NumeroDiag(item.Tensao),
                                CsvDiag(item.FuncaoCircuito),
                                CsvDiag(item.Descricao),
                                CsvDiag(item.IdComando),
                                CsvDiag(el != null ? ObterNivelNomeElementoDiag(el) : string.Empty),
                                CsvDiag(spaceSelecionado != null ? ObterNomeSpace(spaceSelecionado) : string.Empty),
                                CsvDiag(spaceModelo != null ? ObterNomeSpace(spaceModelo) : string.Empty),
                                PontoCoordDiag(ponto, 0),
                                PontoCoordDiag(ponto, 1),
                                PontoCoordDiag(ponto, 2)
                            }));
                        }
                        catch
                        {
                        }
                    }
                }

                List<ElectricalSystem> circuitosNativos = new List<ElectricalSystem>();

                try
                {
                    // Keeps only systems that SistemaEhCircuitoDePotencia accepts and that
                    // SistemaPertenceAoPainel links to the chosen panel element or its name. A
                    // failure anywhere in the query leaves this section with headers only.
                    circuitosNativos = new FilteredElementCollector(doc)
                        .OfClass(typeof(ElectricalSystem))
                        .Cast<ElectricalSystem>()
                        .Where(s => s != null)
                        .Where(s => SistemaEhCircuitoDePotencia(s))
                        .Where(s => SistemaPertenceAoPainel(s, qdcSelecionado, qdcNome))
                        .ToList();
                }
                catch
                {
                    circuitosNativos = new List<ElectricalSystem>();
                }

                csv.AppendLine();
                csv.AppendLine("Circuitos Nativos Do QDC Pos-Aplicacao");
                csv.AppendLine("SystemId;Circuito;NomeSistema;TipoCarga;Tensao;PotenciaVA;BaseEquipment;QtdElementos;QtdElementosDaJanela;QtdElementosForaDaJanela;AmbientesDetectados;PossivelMisturaPavimento;Elementos");

                foreach (ElectricalSystem sistema in circuitosNativos)
                {
                    try
                    {
                        if (sistema == null)
                            continue;

                        // Each reader receives candidate parameter names in Portuguese and
                        // English, and the helper reads from that list to produce the value.
                        string numeroCircuito = LerParametroTexto(sistema, new[] { "Número do Circuito", "Numero do Circuito", "Nº Circuito", "N° Circuito", "Circuit Number", "Circuito", "Circuit", "Circuit Name", "Number" });
                        string tipoCarga = LerParametroTexto(sistema, new[] { "Tipo de Carga", "Tipo Carga", "Tipo da Carga", "Uso", "Use", "Load Classification", "Load Type", "Classificação de Carga", "Classificacao de Carga" });
                        double tensao = LerParametroNumeroOuTexto(sistema, new[] { "Tensão", "Tensao", "Voltage", "Volts", "V" });
                        double potencia = LerParametroNumeroOuTexto(sistema, new[] { "Potência Total (VA)", "Potencia Total (VA)", "Potência Aparente", "Potencia Aparente", "Apparent Load", "Apparent Power", "True Load", "Carga Aparente", "VA" });

                        // A null result is replaced by an empty set so that the Count column and
                        // the loop stay valid.
                        HashSet<int> idsElementosSistema = ObterIdsElementosDoSistema(sistema);
                        if (idsElementosSistema == null)
                            idsElementosSistema = new HashSet<int>();

                        int qtdQueParecemDaJanela = 0;
                        int qtdForaJanela = 0;
                        List<string> ambientesDetectados = new List<string>();
                        List<string> elementosDiag = new List<string>();
                        bool possivelMisturaPavimento = false;

                        // Ids are walked in ascending order so that the Elementos column comes out
                        // in a stable order between runs.
                        foreach (int idElemento in idsElementosSistema.OrderBy(x => x))
                        {
                            try
                            {
                                // Members are counted before the element is fetched, so the two
                                // counts add up to QtdElementos even for ids that no longer
                                // resolve. For example, members {10, 11, 12} with window ids {10,
                                // 12} give 2 NaJanela and 1 ForaDaJanela.
                                bool parecePertencerAoProjeto = idsJanela.Contains(idElemento);

                                if (parecePertencerAoProjeto)
                                    qtdQueParecemDaJanela++;
                                else
                                    qtdForaJanela++;

                                Element el = doc.GetElement(CriarElementIdCompat(idElemento));
                                if (el == null)
                                    continue;

                                Space spaceSelecionado = EncontrarSpaceDoElemento(spacesSelecionadosLista, el);
                                Space spaceModelo = EncontrarSpaceDoElemento(spacesDoModelo, el);

                                // Uses the selected space's name first, then the model space's
                                // name, and otherwise an empty string.
                                string ambiente = spaceSelecionado != null
                                    ? ObterNomeSpace(spaceSelecionado)
                                    : (spaceModelo != null ? ObterNomeSpace(spaceModelo) : string.Empty);

                                // Duplicates are ignored case-insensitively, so "Sala" and "SALA"
                                // are listed once, keeping the first spelling seen.
                                if (!string.IsNullOrWhiteSpace(ambiente)
                                    && !ambientesDetectados.Contains(ambiente, StringComparer.OrdinalIgnoreCase))
                                {
                                    ambientesDetectados.Add(ambiente);
                                }

                                // Only members that resolved to an element reach this point. A
                                // missing element outside the window counts in qtdForaJanela but
                                // does not set this flag.
                                if (!parecePertencerAoProjeto)
                                    possivelMisturaPavimento = true;

                                // Each member becomes id|window status|space origin|space
                                // name|category|family-type. An empty space name leaves two pipes
                                // side by side, and members are later joined with " || ".
                                elementosDiag.Add(
                                    idElemento.ToString(CultureInfo.InvariantCulture) +
                                    "|" +
                                    (parecePertencerAoProjeto ? "NaJanela" : "ForaDaJanela") + "|" +
                                    (spaceSelecionado != null ? "SpaceSelecionado" : "OutroSpace") + "|" +
                                    ambiente + "|" +
                                    ObterCategoriaLegivel(el) + "|" +
                                    ObterFamiliaTipo(el));
                            }
                            catch
                            {
                            }
                        }

                        // Writes the 13 columns in header order. Space names are sorted
                        // case-insensitively, and the mixed-level flag is written as Sim or Nao.
                        csv.AppendLine(string.Join(";", new[]
                        {
                            BelravelIdInt(sistema.Id).ToString(CultureInfo.InvariantCulture),
                            CsvDiag(numeroCircuito),
                            CsvDiag(sistema.Name ?? string.Empty),
                            CsvDiag(tipoCarga),
                            NumeroDiag(tensao),
                            NumeroDiag(potencia),
                            CsvDiag(ObterBaseEquipmentNomeDiag(sistema)),
                            idsElementosSistema.Count.ToString(CultureInfo.InvariantCulture),
                            qtdQueParecemDaJanela.ToString(CultureInfo.InvariantCulture),
                            qtdForaJanela.ToString(CultureInfo.InvariantCulture),
                            CsvDiag(string.Join(" | ", ambientesDetectados.OrderBy(a => a, StringComparer.OrdinalIgnoreCase).ToArray())),
                            possivelMisturaPavimento ? "Sim" : "Nao",
                            CsvDiag(string.Join(" || ", elementosDiag.ToArray()))
                        }));
                    }
                    catch
                    {
                    }
                }

                csv.AppendLine();
                csv.AppendLine("Ambientes Selecionados");
                csv.AppendLine("SpaceId;Nome;Numero;NivelId;NivelNome;Elevation_m;BaseOffset_m;LimitOffset_m;Area_m2;Volume_m3;BB_MinZ_m;BB_MaxZ_m;BB_MinX_m;BB_MaxX_m;BB_MinY_m;BB_MaxY_m");

                // One row per selected space; the view is passed along to the row writer.
                foreach (Space sp in spacesSelecionadosLista)
                {
                    EscreverLinhaSpaceDiag(csv, sp, view);
                }

                // Encoding.UTF8 writes a byte-order mark ahead of the text, so accented names keep
                // their encoding when the file is opened.
                File.WriteAllText(path, csv.ToString(), Encoding.UTF8);
                return path;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads BaseEquipment by reflection. If the runtime type has the property and it holds an
        /// Element, returns "name [id]". Otherwise, or on any exception, falls back to the first
        /// matching panel-name parameter, or an empty string.
        /// </summary>
        private static string ObterBaseEquipmentNomeDiag(ElectricalSystem sistema)
        {
            try
            {
                if (sistema == null)
                    return string.Empty;

                PropertyInfo prop = sistema.GetType().GetProperty("BaseEquipment");

                if (prop != null)
                {
                    Element equipamento = prop.GetValue(sistema, null) as Element;

                    if (equipamento != null)
                        return ObterNomeElemento(equipamento) + " [" + BelravelIdInt(equipamento.Id).ToString(CultureInfo.InvariantCulture) + "]";
                }
            }
            catch
            {
            }

            try
            {
                return LerParametroTexto(sistema, new[] { "Panel", "Painel", "Panel Name", "Nome do Painel", "Distribution Panel" });
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds a key shaped as "level|SPACE|CIRCUIT". Level 12345 with space " Sala " gives
        /// "12345|SALA|" followed by the normalized circuit, trimmed and upper-cased, or nothing if
        /// normalization returns null.
        /// </summary>
        private static string BelravelChaveGrupoComando(int nivelIdInt, string ambiente, string circuito)
        {
            return nivelIdInt.ToString(CultureInfo.InvariantCulture) + "|" +
                   (ambiente ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                   (NormalizarCircuitoParaComparacao(circuito) ?? string.Empty).Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Returns groups where at least two distinct valid switch ids share a block with at least
        /// one light, and the lights and ids do not pair up. A group is returned when some light
        /// has no valid id from the block, or when some id has no light. Returns an empty list for
        /// null or empty input.
        /// </summary>
        private static List<BelravelGrupoAssociacaoMultitecla> CriarGruposAssociacaoMultiteclaPendentes(List<CircuitarDispositivoItem> itens)
        {
            List<BelravelGrupoAssociacaoMultitecla> grupos = new List<BelravelGrupoAssociacaoMultitecla>();

            try
            {
                if (itens == null || itens.Count == 0)
                    return grupos;

                // The anonymous-type key compares exact strings. The space name is trimmed but its
                // case is kept, so "Sala" and "SALA" form separate blocks, unlike the upper-cased
                // key built above.
                var blocos = (from item in itens.Where(i => i != null)
                              group item by new
                              {
                                  item.NivelIdInt,
                                  Ambiente = (item.Ambiente ?? string.Empty).Trim(),
                                  Circuito = NormalizarCircuitoParaComparacao(item.Circuito)
                              }).ToList();

                foreach (var bloco in blocos)
                {
                    try
                    {
                        // Keeps lighting-switch items whose IdComando passes validation, one per
                        // ElementIdInt, so the same element listed twice counts once.
                        List<CircuitarDispositivoItem> comandos = (bloco.Where(i => i != null).Where(i => ItemEhComandoDeIluminacao(i)).Where(i => BelravelIdComandoValido(i.IdComando)).GroupBy(i => i.ElementIdInt).Select(g => g.First()).ToList());

                        // Sanitizes the ids, drops blanks, then removes case-insensitive
                        // duplicates and sorts them, so "a" and "A" count as one id.
                        List<string> idsComandosDoBloco = (from c in comandos
                                                           let id = BelravelSanitizarIdComando(c.IdComando)
                                                           where !string.IsNullOrWhiteSpace(id)
                                                           select id).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(v => v, StringComparer.OrdinalIgnoreCase).ToList();

                        // Fewer than two distinct ids means there is nothing multi-key to
                        // associate in this block.
                        if (idsComandosDoBloco.Count <= 1)
                            continue;

                        // Lights are also deduplicated by element id, and a block without lights
                        // is skipped.
                        List<CircuitarDispositivoItem> luminarias = (bloco.Where(i => i != null).Where(i => ItemEhIluminacao(i)).GroupBy(i => i.ElementIdInt).Select(g => g.First()).ToList());

                        if (luminarias.Count == 0)
                            continue;

                        HashSet<string> idsValidosGrupo = new HashSet<string>(
                            idsComandosDoBloco,
                            StringComparer.OrdinalIgnoreCase);

                        // A light whose id cannot be sanitized is treated as lacking a valid id,
                        // which makes the block pending.
                        bool possuiLuminariaSemIdComandoValido = luminarias.Any(l =>
                        {
                            try
                            {
                                string id = BelravelSanitizarIdComando(l.IdComando);
                                return string.IsNullOrWhiteSpace(id) || !idsValidosGrupo.Contains(id);
                            }
                            catch
                            {
                                return true;
                            }
                        });

                        // Even when every light has a valid id, the block is still pending if some
                        // switch id has no light. With ids A and B and all lights on A, B is
                        // uncovered and a group is created. With lights on both A and B, the block
                        // is skipped.
                        if (!possuiLuminariaSemIdComandoValido)
                        {
                            bool gerarGrupoDesmarcado = false;

                            foreach (string id in idsComandosDoBloco)
                            {
                                bool temLuminariaNesseId = luminarias.Any(l =>
                                    string.Equals(
                                        BelravelSanitizarIdComando(l.IdComando),
                                        id,
                                        StringComparison.OrdinalIgnoreCase));

                                if (!temLuminariaNesseId)
                                {
                                    gerarGrupoDesmarcado = true;
                                    break;
                                }
                            }

                            if (!gerarGrupoDesmarcado)
                                continue;
                        }

                        // The group takes its level, space and circuit from the block key, and
                        // holds the deduplicated switch and light lists.
                        BelravelGrupoAssociacaoMultitecla grupo = new BelravelGrupoAssociacaoMultitecla
                        {
                            NivelIdInt = bloco.Key.NivelIdInt,
                            Ambiente = bloco.Key.Ambiente,
                            Circuito = bloco.Key.Circuito,
                            Comandos = comandos,
                            Luminarias = luminarias
                        };

                        grupos.Add(grupo);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            // Sorted by level, then space, then circuit, both case-insensitively. An exception in
            // the outer try still returns the groups found so far, in this order.
            return grupos
                .OrderBy(g => g.NivelIdInt)
                .ThenBy(g => g.Ambiente ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(g => g.Circuito ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
