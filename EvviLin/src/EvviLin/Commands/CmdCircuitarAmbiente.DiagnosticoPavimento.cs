/*
 * Builds a semicolon-separated diagnostic CSV that sets the spaces and devices found in the model
 * beside the items the circuiting window collected, so a maintainer can see why a device was left
 * out. The main method writes five sections in order (summary, selected spaces, all model spaces,
 * collected items, model candidates) into one StringBuilder and saves it to disk only at the end.
 * The helpers below format cells, convert Revit internal units to metres and read parameters by
 * several Portuguese and English names, and each one falls back to an empty string or zero instead
 * of throwing. The last three methods read or reset diagnostic state shared through static fields,
 * always under one lock object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        // ============================================================
        // DIAGNÓSTICO CIRCUITAR POR PAVIMENTO
        // Objetivo: comparar, no modelo real, o que existe em cada
        // pavimento e o que a versão original atual está coletando.
        // Gera CSV separado na Área de Trabalho.
        // ============================================================
        private static string GerarDiagnosticoCircuitarPavimentoCsv(
            Document doc,
            View view,
            List<Space> spacesSelecionados,
            Element qdcSelecionado,
            string qdcNome,
            List<CircuitarDispositivoItem> itensColetados)
        {
            // Any failure not caught further in makes the method return an empty string, so the
            // caller gets either the full path of the written file or empty, never an exception.
            try
            {
                if (doc == null)
                    return string.Empty;

                // If the desktop folder cannot be resolved or does not exist, the file goes to the
                // user's Documents folder instead.
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (string.IsNullOrWhiteSpace(desktop) || !Directory.Exists(desktop))
                    desktop = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

                // The timestamp is only precise to the second, so two runs in the same second
                // produce the same name and the later write overwrites the earlier file.
                string path = Path.Combine(
                    desktop,
                    "BELRAVEL_Circuitar_Diagnostico_Pavimento_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".csv");

                // A null selection becomes an empty list and null entries are dropped, so the
                // summary count and the space lookups use only usable spaces.
                var spaces = spacesSelecionados != null
                    ? spacesSelecionados.Where(s => s != null).ToList()
                    : new List<Space>();

                var todosSpaces = new List<Space>();
                try
                {
                    // If the collector throws, the list stays empty: the all-spaces section then
                    // has only its header, and every model-space lookup for candidates finds
                    // nothing.
                    todosSpaces = new FilteredElementCollector(doc)
                        .OfCategory(BuiltInCategory.OST_MEPSpaces)
                        .WhereElementIsNotElementType()
                        .Cast<Space>()
                        .Where(s => s != null)
                        .ToList();
                }
                catch
                {
                    todosSpaces = new List<Space>();
                }

                // Holds the ids of everything the window collected, used to mark each candidate as
                // included or not.
                var ids = new HashSet<int>();
                if (itensColetados != null)
                {
                    foreach (var item in itensColetados)
                    {
                        try
                        {
                            if (item == null) continue;
                            // Both the item's own id and its main element id are added, so a
                            // candidate counts as included if it matches either one; ids of zero
                            // or below are skipped.
                            if (item.ElementIdInt > 0) ids.Add(item.ElementIdInt);
                            if (item.ElementoPrincipalIdInt > 0) ids.Add(item.ElementoPrincipalIdInt);
                        }
                        catch { }
                    }
                }

                // The whole report is built in memory first, so nothing reaches the disk unless
                // every section has been built.
                var sb = new System.Text.StringBuilder();

                // ---------------------------------------------
                // RESUMO
                // ---------------------------------------------
                sb.AppendLine("Resumo");
                // Each section follows the same layout: a title line, a header line, the rows,
                // then a blank line; text cells pass through CsvDiag so they cannot break the
                // column layout.
                sb.AppendLine("Campo;Valor");
                sb.AppendLine("Documento;" + CsvDiag(doc.Title));
                sb.AppendLine("Vista Ativa;" + CsvDiag(view != null ? view.Name : string.Empty));
                sb.AppendLine("Vista Id;" + CsvDiag(view != null ? BelravelIdInt(view.Id).ToString(CultureInfo.InvariantCulture) : string.Empty));
                sb.AppendLine("QDC Selecionado;" + CsvDiag(qdcNome));
                sb.AppendLine("QDC Id;" + CsvDiag(qdcSelecionado != null ? BelravelIdInt(qdcSelecionado.Id).ToString(CultureInfo.InvariantCulture) : string.Empty));
                sb.AppendLine("QDC Categoria;" + CsvDiag(qdcSelecionado != null ? ObterCategoriaLegivel(qdcSelecionado) : string.Empty));
                sb.AppendLine("QDC Familia/Tipo;" + CsvDiag(qdcSelecionado != null ? ObterFamiliaTipo(qdcSelecionado) : string.Empty));
                sb.AppendLine("Ambientes Selecionados;" + spaces.Count.ToString(CultureInfo.InvariantCulture));
                // This counts the raw list, null entries included, while the items section below
                // skips nulls, so it can list fewer rows than this number.
                sb.AppendLine("Itens Coletados Pela Janela;" + (itensColetados != null ? itensColetados.Count : 0).ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();

                // ---------------------------------------------
                // SPACES SELECIONADOS
                // ---------------------------------------------
                sb.AppendLine("Ambientes Selecionados");
                // Same 16 columns as the all-spaces header below, because both sections write
                // their rows through EscreverLinhaSpaceDiag.
                sb.AppendLine("SpaceId;Nome;Numero;NivelId;NivelNome;Elevation_m;BaseOffset_m;LimitOffset_m;Area_m2;Volume_m3;BB_MinZ_m;BB_MaxZ_m;BB_MinX_m;BB_MaxX_m;BB_MinY_m;BB_MaxY_m");

                foreach (Space sp in spaces)
                {
                    EscreverLinhaSpaceDiag(sb, sp, view);
                }

                sb.AppendLine();

                // ---------------------------------------------
                // TODOS OS SPACES DO MODELO
                // ---------------------------------------------
                sb.AppendLine("Todos Os Spaces Do Modelo");
                sb.AppendLine("SpaceId;Nome;Numero;NivelId;NivelNome;Elevation_m;BaseOffset_m;LimitOffset_m;Area_m2;Volume_m3;BB_MinZ_m;BB_MaxZ_m;BB_MinX_m;BB_MaxX_m;BB_MinY_m;BB_MaxY_m");

                // Rows are sorted by name, ignoring case; the key goes through NomeSeguroSpaceDiag
                // so a space whose name cannot be read sorts as empty instead of stopping the
                // sort.
                foreach (Space sp in todosSpaces.OrderBy(s => NomeSeguroSpaceDiag(s), StringComparer.OrdinalIgnoreCase))
                {
                    EscreverLinhaSpaceDiag(sb, sp, view);
                }

                sb.AppendLine();

                // ---------------------------------------------
                // ITENS COLETADOS PELA JANELA
                // ---------------------------------------------
                sb.AppendLine("Itens Coletados Para A Janela");
                // Fourteen columns, matching the fourteen entries of the row array below in the
                // same order; ids are written as plain integers and numbers through NumeroDiag.
                sb.AppendLine("ElementId;PrincipalId;Ambiente;Categoria;FamiliaTipo;Circuito;Uso;Fase;QDC;PotenciaVA;Tensao;FuncaoCircuito;Descricao;IdComando");

                if (itensColetados != null)
                {
                    foreach (var it in itensColetados)
                    {
                        if (it == null) continue;

                        sb.AppendLine(string.Join(";", new[]
                        {
                            it.ElementIdInt.ToString(CultureInfo.InvariantCulture),
                            it.ElementoPrincipalIdInt.ToString(CultureInfo.InvariantCulture),
                            CsvDiag(it.Ambiente),
                            CsvDiag(it.Categoria),
                            CsvDiag(it.FamiliaTipo),
                            CsvDiag(it.Circuito),
                            CsvDiag(it.Uso),
                            CsvDiag(it.Fase),
                            CsvDiag(it.Qdc),
                            NumeroDiag(it.PotenciaVa),
                            NumeroDiag(it.Tensao),
                            CsvDiag(it.FuncaoCircuito),
                            CsvDiag(it.Descricao),
                            CsvDiag(it.IdComando)
                        }));
                    }
                }

                // ---------------------------------------------
                // CANDIDATOS DO MODELO
                // Aqui está o ponto principal do diagnóstico.
                // Mostra elementos que APARECEM no Revit, mas NÃO entraram.
                // ---------------------------------------------
                var candidatos = ColetarCandidatosDispositivosDiagnostico(doc);

                // No blank line is written after the items section, so this one separates it from
                // the candidates section.
                sb.AppendLine();
                sb.AppendLine("Candidatos Do Modelo");
                // Twenty-five columns; the row array below has the same twenty-five entries in
                // this order, so any added column must be added in both places at the same
                // position.
                sb.AppendLine("ElementId;IncluidoNaJanela;MotivoProvavel;Categoria;FamiliaTipo;Nome;NivelId;NivelNome;X_m;Y_m;Z_m;SpaceSelecionadoDetectado;SpaceSelecionadoId;SpaceModeloDetectado;SpaceModeloId;ZCompativelComSpaceSelecionado;QDC_Param;Circuito_Param;Uso_Param;Fase_Param;Potencia_Param;Tensao_Param;EhQDC;EhInternoNaoListavel;ParametrosChave");

                foreach (Element e in candidatos)
                {
                    // Each candidate has its own try, so one element that throws becomes an error
                    // row and the loop moves on to the next.
                    try
                    {
                        if (e == null) continue;

                        XYZ p = ObterPontoElemento(e);

                        // The same lookup runs against the selected spaces and then against every
                        // space in the model; comparing the two shows whether an element lies in a
                        // space that simply was not selected.
                        Space selected = EncontrarSpaceDoElemento(spaces, e);
                        Space modelSpace = EncontrarSpaceDoElemento(todosSpaces, e);

                        // Whether a candidate is included depends only on id membership, not on
                        // any of the reasons worked out below.
                        bool incluido = ids.Contains(BelravelIdInt(e.Id));
                        bool qdc = false;
                        bool interno = false;

                        // A failing check counts as false, so the element moves on down the chain
                        // of reasons instead of being dropped.
                        try { qdc = IsQdcOuPainel(e); } catch { qdc = false; }
                        try { interno = DispositivoInternoNaoListavel(e); } catch { interno = false; }

                        // The first matching reason wins, in this order. Example: an element whose
                        // id is in the set reads "Incluido na janela" even if it is also a panel;
                        // one not included, not a panel or internal device, with no selected space
                        // but a model space named Cozinha reads "Fora dos ambientes selecionados;
                        // detectado no modelo em Cozinha".
                        string motivo = "";
                        if (incluido)
                            motivo = "Incluido na janela";
                        else if (qdc)
                            motivo = "Rejeitado: e QDC/Painel";
                        else if (interno)
                            motivo = "Rejeitado: dispositivo interno nao listavel";
                        else if (selected == null && modelSpace != null)
                            motivo = "Fora dos ambientes selecionados; detectado no modelo em " + ObterNomeSpace(modelSpace);
                        else if (selected == null)
                            motivo = "Sem Space selecionado detectado";
                        else
                            motivo = "Space selecionado detectado, mas nao entrou por filtro posterior";

                        // Stays empty when there is no selected space or no point, which tells
                        // "not checked" apart from a failed check ("Nao").
                        string zOk = string.Empty;
                        if (selected != null && p != null)
                            zOk = PontoCompativelComNivelDoSpace(selected, p) ? "Sim" : "Nao";

                        // Each parameter column passes a list of alternative names, Portuguese and
                        // English, to LerParametroTexto, and the cell holds whatever that call
                        // returns for the list.
                        sb.AppendLine(string.Join(";", new[]
                        {
                            BelravelIdInt(e.Id).ToString(CultureInfo.InvariantCulture),
                            incluido ? "Sim" : "Nao",
                            CsvDiag(motivo),
                            CsvDiag(ObterCategoriaLegivel(e)),
                            CsvDiag(ObterFamiliaTipo(e)),
                            CsvDiag(e.Name ?? string.Empty),
                            CsvDiag(ObterNivelIdElementoDiag(e)),
                            CsvDiag(ObterNivelNomeElementoDiag(e)),
                            PontoCoordDiag(p, 0),
                            PontoCoordDiag(p, 1),
                            PontoCoordDiag(p, 2),
                            CsvDiag(selected != null ? ObterNomeSpace(selected) : string.Empty),
                            CsvDiag(selected != null ? BelravelIdInt(selected.Id).ToString(CultureInfo.InvariantCulture) : string.Empty),
                            CsvDiag(modelSpace != null ? ObterNomeSpace(modelSpace) : string.Empty),
                            CsvDiag(modelSpace != null ? BelravelIdInt(modelSpace.Id).ToString(CultureInfo.InvariantCulture) : string.Empty),
                            CsvDiag(zOk),
                            CsvDiag(LerParametroTexto(e, new[]
                            {
                                "BELRAVEL_QDC","V8_QDC","QDC","Quadro","Quadro de Distribuição","Quadro de Distribuicao",
                                "Painel","Panel","Panel Name","Distribution Board","Board","Source Panel"
                            })),
                            CsvDiag(LerParametroTexto(e, new[]
                            {
                                "BELRAVEL_Numero_Circuito","V8_Numero_Circuito","Número do Circuito","Numero do Circuito",
                                "Nº Circuito","N° Circuito","Circuit Number","Circuit","Circuito",
                                "Circuit Name","Number"
                            })),
                            CsvDiag(LerParametroTexto(e, new[]
                            {
                                "BELRAVEL_Tipo_Carga","V8_Tipo_Carga","Tipo de Carga","Tipo Carga","Tipo da Carga",
                                "Load Type","Load Classification","Uso","Use","Utilização","Utilizacao","Service Type"
                            })),
                            CsvDiag(LerParametroTexto(e, new[]
                            {
                                "BELRAVEL_Fase","V8_Fase","Fase","Fases","Phase","Phases","Poles"
                            })),
                            CsvDiag(LerParametroTexto(e, new[]
                            {
                                "BELRAVEL_Potencia_VA","V8_Potencia_VA","Potência VA","Potencia VA","Potência aparente","Potencia aparente","Carga aparente",
                                "Potência","Potencia","Power VA","Apparent Load","Apparent Power",
                                "Load","Power","Wattage","VA"
                            })),
                            CsvDiag(LerParametroTexto(e, new[]
                            {
                                "BELRAVEL_Tensao","V8_Tensao","Tensão","Tensao","Voltagem","Voltage","Volts","V"
                            })),
                            qdc ? "Sim" : "Nao",
                            interno ? "Sim" : "Nao",
                            CsvDiag(ListarParametrosChaveDiagnostico(e))
                        }));
                    }
                    catch (Exception ex)
                    {
                        // The error row has only two cells under the candidates header, with the
                        // exception message quoted if needed.
                        sb.AppendLine("Erro;" + CsvDiag(ex.Message));
                    }
                }

                // UTF8Encoding(true) writes a byte order mark, so programs that look for it read
                // the accented text as UTF-8.
                File.WriteAllText(path, sb.ToString(), new System.Text.UTF8Encoding(true));
                return path;
            }
            catch
            {
                // Covers failures such as a folder that cannot be written; the caller only sees
                // the empty path.
                return string.Empty;
            }
        }

        // ------------------------------------------------------------
        // HELPERS DO DIAGNÓSTICO
        // ------------------------------------------------------------
        private static void EscreverLinhaSpaceDiag(System.Text.StringBuilder sb, Space sp, View view)
        {
            // Any exception drops the whole row without writing anything, so a section can hold
            // fewer rows than there are spaces.
            try
            {
                if (sb == null || sp == null) return;

                BoundingBoxXYZ bb = null;
                // Tries the bounding box in the given view first; if that is null or throws, the
                // model bounding box (null view) is tried. If both fail, the six box columns are
                // left empty.
                try { bb = sp.get_BoundingBox(view); } catch { bb = null; }
                if (bb == null)
                {
                    try { bb = sp.get_BoundingBox(null); } catch { bb = null; }
                }

                // Values are converted from Revit internal units: an elevation of 10 ft becomes
                // 3.048, an area of 100 sq ft becomes 9.290304 and is written as "9.29". Offsets
                // that are not found come back as 0 and show as "0", not empty.
                sb.AppendLine(string.Join(";", new[]
                {
                    BelravelIdInt(sp.Id).ToString(CultureInfo.InvariantCulture),
                    CsvDiag(ObterNomeSpace(sp)),
                    CsvDiag(LerParametroTexto(sp, new[] { "Número", "Numero", "Number" })),
                    CsvDiag(ObterNivelIdElementoDiag(sp)),
                    CsvDiag(ObterNivelNomeElementoDiag(sp)),
                    NumeroDiag(UnitUtils.ConvertFromInternalUnits(ObterElevationSpace(sp), UnitTypeId.Meters)),
                    NumeroDiag(UnitUtils.ConvertFromInternalUnits(ObterOffsetBaseSpaceDiag(sp), UnitTypeId.Meters)),
                    NumeroDiag(UnitUtils.ConvertFromInternalUnits(ObterOffsetSuperiorSpaceDiag(sp), UnitTypeId.Meters)),
                    NumeroDiag(UnitUtils.ConvertFromInternalUnits(LerParametroDoubleInternoDiag(sp, BuiltInParameter.ROOM_AREA), UnitTypeId.SquareMeters)),
                    NumeroDiag(UnitUtils.ConvertFromInternalUnits(LerParametroDoubleInternoDiag(sp, BuiltInParameter.ROOM_VOLUME), UnitTypeId.CubicMeters)),
                    bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Min.Z, UnitTypeId.Meters)) : "",
                    bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Max.Z, UnitTypeId.Meters)) : "",
                    bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Min.X, UnitTypeId.Meters)) : "",
                    bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Max.X, UnitTypeId.Meters)) : "",
                    bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Min.Y, UnitTypeId.Meters)) : "",
                    bb != null ? NumeroDiag(UnitUtils.ConvertFromInternalUnits(bb.Max.Y, UnitTypeId.Meters)) : ""
                }));
            }
            catch { }
        }

        /// <summary>
        /// Turns line breaks into spaces and trims, so a cell never spans lines; example: the text
        /// a;b "c" becomes "a;b ""c""" with quotes doubled inside quotes. Null becomes empty.
        /// </summary>
        private static string CsvDiag(string value)
        {
            if (value == null) value = string.Empty;
            value = value.Replace("\r", " ").Replace("\n", " ").Trim();
            // Only semicolons and quotes trigger quoting, because the semicolon is the separator;
            // commas are left bare.
            if (value.Contains(";") || value.Contains("\""))
                value = "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        private static string NumeroDiag(double value)
        {
            try
            {
                // NaN and infinities give an empty cell. The "0.###" format keeps at most three
                // decimals and drops trailing zeros: 1.23456 gives "1.235" and 3.0 gives "3". The
                // invariant culture always uses a dot, which cannot clash with the semicolon
                // separator.
                if (double.IsNaN(value) || double.IsInfinity(value)) return string.Empty;
                return value.ToString("0.###", CultureInfo.InvariantCulture);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Index 0 gives X and 1 gives Y; any other index, not just 2, gives Z. All three are
        /// converted to metres, and a null point gives an empty cell.
        /// </summary>
        private static string PontoCoordDiag(XYZ p, int index)
        {
            try
            {
                if (p == null) return string.Empty;
                double m;
                switch (index)
                {
                    case 0: m = UnitUtils.ConvertFromInternalUnits(p.X, UnitTypeId.Meters); break;
                    case 1: m = UnitUtils.ConvertFromInternalUnits(p.Y, UnitTypeId.Meters); break;
                    default: m = UnitUtils.ConvertFromInternalUnits(p.Z, UnitTypeId.Meters); break;
                }
                return NumeroDiag(m);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Used as the sort key for the all-spaces section, so a name read that throws sorts as
        /// empty instead of stopping the sort.
        /// </summary>
        private static string NomeSeguroSpaceDiag(Space sp)
        {
            try { return sp != null ? ObterNomeSpace(sp) : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Uses the element's LevelId first and falls back to the schedule level parameter when
        /// that is invalid; returns empty, not -1, when neither gives a level.
        /// </summary>
        private static string ObterNivelIdElementoDiag(Element e)
        {
            try
            {
                if (e == null) return string.Empty;
                ElementId levelId = ElementId.InvalidElementId;
                try { levelId = e.LevelId; } catch { levelId = ElementId.InvalidElementId; }
                if (levelId == null || levelId == ElementId.InvalidElementId)
                {
                    Parameter p = e.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                    if (p != null && p.StorageType == StorageType.ElementId) levelId = p.AsElementId();
                }
                if (levelId == null || levelId == ElementId.InvalidElementId) return string.Empty;
                return BelravelIdInt(levelId).ToString(CultureInfo.InvariantCulture);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Finds the level the same way as ObterNivelIdElementoDiag and then returns that level
        /// element's name, so a change to how the level is found must be made in both methods.
        /// </summary>
        private static string ObterNivelNomeElementoDiag(Element e)
        {
            try
            {
                if (e == null || e.Document == null) return string.Empty;
                ElementId levelId = ElementId.InvalidElementId;
                try { levelId = e.LevelId; } catch { levelId = ElementId.InvalidElementId; }
                if (levelId == null || levelId == ElementId.InvalidElementId)
                {
                    Parameter p = e.get_Parameter(BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                    if (p != null && p.StorageType == StorageType.ElementId) levelId = p.AsElementId();
                }
                if (levelId == null || levelId == ElementId.InvalidElementId) return string.Empty;
                Element le = e.Document.GetElement(levelId);
                return le != null ? le.Name : string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Tries Portuguese and English names for the base offset; the first name found with Double
        /// storage gives the value.
        /// </summary>
        private static double ObterOffsetBaseSpaceDiag(Space sp)
        {
            return LerParametroDoublePorNomesDiag(sp, new[] { "Deslocamento da base", "Offset da base", "Base Offset", "Lower Offset" });
        }

        /// <summary>
        /// Same lookup as the base offset, with the names used for the upper limit offset.
        /// </summary>
        private static double ObterOffsetSuperiorSpaceDiag(Space sp)
        {
            return LerParametroDoublePorNomesDiag(sp, new[] { "Deslocamento superior", "Offset superior", "Limit Offset", "Upper Offset", "Upper Limit Offset" });
        }

        /// <summary>
        /// Names are tried in order with LookupParameter; a name whose parameter stores anything
        /// other than a double is skipped. With no match the result is 0, which cannot be told
        /// apart from a real zero offset.
        /// </summary>
        private static double LerParametroDoublePorNomesDiag(Element e, string[] nomes)
        {
            try
            {
                if (e == null || nomes == null) return 0;
                foreach (string n in nomes)
                {
                    try
                    {
                        Parameter p = e.LookupParameter(n);
                        if (p != null && p.StorageType == StorageType.Double)
                            return p.AsDouble();
                    }
                    catch { }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// A null element throws inside the try and ends as 0, the same as a missing parameter or
        /// one that does not store a double.
        /// </summary>
        private static double LerParametroDoubleInternoDiag(Element e, BuiltInParameter bip)
        {
            try
            {
                Parameter p = e.get_Parameter(bip);
                if (p != null && p.StorageType == StorageType.Double)
                    return p.AsDouble();
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Covers names for the panel, circuit, room, load type and phase. Reading one name at a
        /// time shows every alias that has a value, which helps when several aliases are filled in
        /// at once with different values.
        /// </summary>
        private static string ListarParametrosChaveDiagnostico(Element e)
        {
            try
            {
                if (e == null) return string.Empty;

                // Each name is read on its own, and only non-blank values are kept, written as
                // name=value pairs joined by " | ". For example: BELRAVEL_QDC=QDC-1 | Fase=A.
                string[] nomes = new[]
                {
                    "BELRAVEL_QDC","V8_QDC","QDC","Quadro","Painel","Panel",
                    "BELRAVEL_Numero_Circuito","V8_Numero_Circuito","Número do Circuito","Circuit Number","Circuit","Circuito",
                    "BELRAVEL_Ambiente","V8_Ambiente","Ambiente","Room","Space","Espaço","Espaco",
                    "BELRAVEL_Tipo_Carga","V8_Tipo_Carga","Tipo de Carga","Load Classification","Uso",
                    "BELRAVEL_Fase","V8_Fase","Fase","Fases","Phase","Poles"
                };

                var list = new List<string>();
                foreach (string n in nomes)
                {
                    try
                    {
                        string v = LerParametroTexto(e, new[] { n });
                        if (!string.IsNullOrWhiteSpace(v))
                            list.Add(n + "=" + v);
                    }
                    catch { }
                }

                // Gives an empty string when no name has a value.
                return string.Join(" | ", list);
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Takes the same lock as the other shared-state methods, so it never reads the path while
        /// it is being reset; a null path comes back as empty.
        /// </summary>
        private static string BelravelDiagCircuitarCaminhoAtual()
        {
            lock (_belravelDiagCircuitarLock)
            {
                return _belravelDiagCircuitarPath ?? string.Empty;
            }
        }

        /// <summary>
        /// Clears all shared diagnostic state in one locked block, so no other locked reader sees
        /// it half reset. Afterwards the path is null, so BelravelDiagCircuitarCaminhoAtual returns
        /// empty, and the stopwatch is null, so elapsed time reads 0 until they are set again.
        /// </summary>
        private static void BelravelDiagCircuitarIniciar(Document doc, Element qdcSelecionado, string qdcNome, IEnumerable<CircuitarDispositivoItem> itens)
        {
            lock (_belravelDiagCircuitarLock)
            {
                _belravelDiagCircuitarPath = null;
                _belravelDiagCircuitarSessao = string.Empty;
                _belravelDiagCircuitarCronometro = null;
                _belravelDiagCircuitarSeq = 0;
                _belravelDiagCircuitarUltimosEstados.Clear();
                _belravelDiagCircuitarBuffer.Clear();
            }
        }

        /// <summary>
        /// Returns 0 both when no stopwatch has been set and when anything throws, so callers
        /// cannot tell a fresh session from a failure.
        /// </summary>
        private static long BelravelDiagCircuitarElapsedMs()
        {
            try
            {
                lock (_belravelDiagCircuitarLock)
                {
                    return _belravelDiagCircuitarCronometro != null ? _belravelDiagCircuitarCronometro.ElapsedMilliseconds : 0;
                }
            }
            catch
            {
                return 0;
            }
        }
    }
}
