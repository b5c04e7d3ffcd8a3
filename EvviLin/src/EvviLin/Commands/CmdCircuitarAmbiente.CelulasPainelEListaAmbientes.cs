/*
 * Writes diagnostics and changes models for the room-circuiting command: panel schedule cells,
 * circuit spares, spaces and nested switch modules. A reflection probe walks each panel schedule
 * section and writes semicolon-separated CSV rows into a caller's StringBuilder, keeping only
 * cells whose text holds circuit keywords; BelravelLinhaCsvReserva and BelravelCsvReserva fix that
 * row layout. Other helpers clear automatic spares on every panel schedule in one transaction,
 * find a circuit's feeding panel, and build the WPF look of the space list.
 * ColetarAmbientesParaLista loads space groups from extensible storage into the shared static
 * dictionary, which ObterGrupoSpaceCircuitar then reads while the list is sorted.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace EvviLin.Commands
{
    public partial class CmdCircuitarAmbiente : IExternalCommand
    {
        /// <summary>
        /// Each outcome becomes one CSV row, and every early exit writes its own marker row first,
        /// so the log shows where the probe stopped. Any exception that escapes the per-section
        /// handlers becomes a single CELULA_ERRO row.
        /// </summary>
        private static void GerarCsvDiagnosticoCelulasPainel(
            PanelScheduleView tabela,
            StringBuilder sb,
            string etapa,
            string nomeTabela,
            int tabelaId,
            ElementId painelId,
            string painelNome)
        {
            try
            {
                // A null target or buffer writes nothing at all, not even an error row, because
                // there is nowhere to write it.
                if (tabela == null || sb == null)
                    return;

                // The method is looked up on the runtime type and must take no parameters; an
                // overload with arguments is not picked.
                MethodInfo getTableData = tabela.GetType().GetMethod(
                    "GetTableData",
                    Type.EmptyTypes);

                if (getTableData == null)
                {
                    sb.AppendLine(BelravelLinhaCsvReserva(
                        etapa,
                        "CELULA_SEM_GETTABLEDATA",
                        nomeTabela,
                        tabelaId,
                        painelId,
                        painelNome,
                        "",
                        "",
                        "",
                        null,
                        ""));

                    return;
                }

                object tableData = getTableData.Invoke(tabela, null);

                if (tableData == null)
                {
                    sb.AppendLine(BelravelLinhaCsvReserva(
                        etapa,
                        "CELULA_TABLEDATA_NULL",
                        nomeTabela,
                        tabelaId,
                        painelId,
                        painelNome,
                        "",
                        "",
                        "",
                        null,
                        ""));

                    return;
                }

                // The first public method named GetSectionData with exactly one parameter is
                // taken; the section enum value is passed to it below.
                MethodInfo getSectionData = tableData.GetType()
                    .GetMethods()
                    .FirstOrDefault(m => m.Name == "GetSectionData" && m.GetParameters().Length == 1);

                if (getSectionData == null)
                {
                    sb.AppendLine(BelravelLinhaCsvReserva(
                        etapa,
                        "CELULA_SEM_GETSECTIONDATA",
                        nomeTabela,
                        tabelaId,
                        painelId,
                        painelNome,
                        "",
                        "",
                        "",
                        null,
                        ""));

                    return;
                }

                // Every SectionType value is tried. A section that throws or returns null is
                // skipped silently, so one bad section does not stop the others.
                foreach (object secao in Enum.GetValues(typeof(SectionType)))
                {
                    try
                    {
                        object sectionData = getSectionData.Invoke(
                            tableData,
                            new object[] { secao });

                        if (sectionData == null)
                            continue;

                        // Bounds default to 0 when a property is missing or unreadable, so a
                        // broken section logs Rows=0-0 Cols=0-0 rather than failing.
                        int primeiraLinha = BelravelGetIntProp(sectionData, "FirstRowNumber", 0);
                        int ultimaLinha = BelravelGetIntProp(sectionData, "LastRowNumber", 0);
                        int primeiraColuna = BelravelGetIntProp(sectionData, "FirstColumnNumber", 0);
                        int ultimaColuna = BelravelGetIntProp(sectionData, "LastColumnNumber", 0);

                        sb.AppendLine(BelravelLinhaCsvReserva(
                            etapa,
                            "SECAO",
                            nomeTabela,
                            tabelaId,
                            painelId,
                            painelNome,
                            secao.ToString(),
                            "",
                            "",
                            null,
                            "Rows=" + primeiraLinha + "-" + ultimaLinha + " Cols=" + primeiraColuna + "-" + ultimaColuna));

                        // GetCellText is looked up again for each section and must take three
                        // arguments (section, row, column). If it is absent, the section still
                        // gets its SECAO row but no cell rows.
                        MethodInfo getCellText = tabela.GetType()
                            .GetMethods()
                            .FirstOrDefault(m =>
                            {
                                try
                                {
                                    if (m.Name != "GetCellText")
                                        return false;

                                    return m.GetParameters().Length == 3;
                                }
                                catch
                                {
                                    return false;
                                }
                            });

                        if (getCellText == null)
                            continue;

                        // Caps the scan at 61 rows and 13 columns from the section's first cell.
                        // For example, rows 0 to 100 and columns 0 to 20 are read only as rows 0
                        // to 60 and columns 0 to 12.
                        int maxRow = Math.Min(ultimaLinha, primeiraLinha + 60);
                        int maxCol = Math.Min(ultimaColuna, primeiraColuna + 12);

                        for (int r = primeiraLinha; r <= maxRow; r++)
                        {
                            for (int c = primeiraColuna; c <= maxCol; c++)
                            {
                                try
                                {
                                    object obj = getCellText.Invoke(
                                        tabela,
                                        new object[] { (SectionType)secao, r, c });

                                    string txt = obj != null
                                        ? obj.ToString()
                                        : "";

                                    if (string.IsNullOrWhiteSpace(txt))
                                        continue;

                                    // Matching is case-insensitive substring search, so any cell
                                    // containing one of these fragments anywhere in its text is
                                    // logged; all other non-blank text is dropped.
                                    bool parece =
                                        txt.IndexOf("Reserva", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        txt.IndexOf("Spare", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        txt.IndexOf("TUE", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        txt.IndexOf("TUG", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        txt.IndexOf("Ilum", StringComparison.OrdinalIgnoreCase) >= 0;

                                    if (!parece)
                                        continue;

                                    sb.AppendLine(BelravelLinhaCsvReserva(
                                        etapa,
                                        "CELULA",
                                        nomeTabela,
                                        tabelaId,
                                        painelId,
                                        painelNome,
                                        secao.ToString(),
                                        r.ToString(CultureInfo.InvariantCulture),
                                        c.ToString(CultureInfo.InvariantCulture),
                                        null,
                                        txt));
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception passes through the row builder, which reports the inner exception
                // when it is a reflection wrapper.
                sb.AppendLine(BelravelLinhaCsvReserva(
                    etapa,
                    "CELULA_ERRO",
                    nomeTabela,
                    tabelaId,
                    painelId,
                    painelNome,
                    "",
                    "",
                    "",
                    ex,
                    ""));
            }
        }
        /// <summary>
        /// Returns an int property read by name through reflection. The fallback covers a null
        /// object, a blank name, a missing property, an unreadable property, or a value that
        /// neither is an int nor parses as one.
        /// </summary>
        private static int BelravelGetIntProp(object obj, string propName, int fallback)
        {
            try
            {
                if (obj == null || string.IsNullOrWhiteSpace(propName))
                    return fallback;

                var p = obj.GetType().GetProperty(propName);
                if (p == null)
                    return fallback;

                object v = p.GetValue(obj, null);

                // Values that are not int are parsed from their text. A long 5 gives "5" and then
                // 5, while a value that is too big for int or is not numeric falls back.
                if (v is int)
                    return (int)v;

                int parsed;
                if (v != null && int.TryParse(v.ToString(), out parsed))
                    return parsed;
            }
            catch
            {
            }

            return fallback;
        }
        /// <summary>
        /// Builds one 12-column row: time, stage, record type, table name, table id, panel id,
        /// panel name, method, slot, result, exception type, and detail. Each field is escaped by
        /// BelravelCsvReserva, so the separator never appears inside a field.
        /// </summary>
        private static string BelravelLinhaCsvReserva(
            string etapa,
            string tipoRegistro,
            string tabelaNome,
            int tabelaId,
            ElementId painelId,
            string painelNome,
            string metodo,
            string slot,
            string resultado,
            Exception ex,
            string detalhe = "")
        {
            string exType = "";
            string exMsg = "";
            if (ex != null)
            {
                exType = ex.GetType().Name;
                exMsg = ex.Message;

                try
                {
                    // MethodInfo.Invoke wraps errors from the called member in
                    // TargetInvocationException, so the inner exception's type and message are
                    // logged instead, because they name the real cause.
                    if (ex is System.Reflection.TargetInvocationException tie && tie.InnerException != null)
                    {
                        exType = tie.InnerException.GetType().Name;
                        exMsg = tie.InnerException.Message;
                    }
                }
                catch
                {
                }
            }

            // The timestamp uses local time in a fixed invariant format.
            return
                BelravelCsvReserva(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)) + ";" +
                BelravelCsvReserva(etapa) + ";" +
                BelravelCsvReserva(tipoRegistro) + ";" +
                BelravelCsvReserva(tabelaNome) + ";" +
                BelravelCsvReserva(tabelaId.ToString(CultureInfo.InvariantCulture)) + ";" +
                BelravelCsvReserva(painelId != null && painelId != ElementId.InvalidElementId ? BelravelIdInt(painelId).ToString(CultureInfo.InvariantCulture) : "") + ";" +
                BelravelCsvReserva(painelNome) + ";" +
                BelravelCsvReserva(metodo) + ";" +
                BelravelCsvReserva(slot) + ";" +
                BelravelCsvReserva(resultado) + ";" +
                BelravelCsvReserva(exType) + ";" +
                BelravelCsvReserva(string.IsNullOrWhiteSpace(detalhe) ? exMsg : detalhe);
        }

        /// <summary>
        /// Makes a value fit one CSV field: null becomes empty, line breaks become spaces, and
        /// semicolons become commas. For example, "a;b\nc" becomes "a,b c".
        /// </summary>
        private static string BelravelCsvReserva(string valor)
        {
            try
            {
                valor = valor ?? "";

                return valor
                    .Replace("\r", " ")
                    .Replace("\n", " ")
                    .Replace(";", ",");
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the sum of the counts from LimparReservasAutomaticasDaTabelaPorReflexao over
        /// every panel schedule view in the document. All tables are handled inside one
        /// transaction, so the model gets a single undo step.
        /// </summary>
        private static int LimparReservasAutomaticasDeTodasTabelasPainel(Document doc)
        {
            int total = 0;
            Transaction t = null;

            try
            {
                if (doc == null)
                    return 0;

                var tabelas = new FilteredElementCollector(doc)
                    .OfClass(typeof(PanelScheduleView))
                    .Cast<PanelScheduleView>()
                    .Where(v => v != null)
                    .ToList();

                if (tabelas.Count == 0)
                    return 0;

                // Failure handling is set up right after Start, before any table is changed.
                t = new Transaction(doc, "BELRAVEL - Limpar Reservas Das Tabelas De Painel");
                t.Start();
                ConfigurarFalhasParaRollbackSeguro(t);

                foreach (PanelScheduleView tabela in tabelas)
                {
                    try
                    {
                        // A table that throws adds nothing and the loop goes on to the next one,
                        // so a single table cannot abort the commit.
                        total += LimparReservasAutomaticasDaTabelaPorReflexao(tabela);
                    }
                    catch
                    {
                    }
                }

                t.Commit();

                try
                {
                    // Regenerate runs only after a successful commit, and its errors are ignored
                    // because the changes are already saved.
                    doc.Regenerate();
                }
                catch
                {
                }
            }
            catch
            {
                try
                {
                    // Rolls back only a transaction that is still open. The returned total keeps
                    // whatever was summed before the exception.
                    if (t != null && t.HasStarted() && !t.HasEnded())
                        t.RollBack();
                }
                catch
                {
                }
            }

            return total;
        }
        /// <summary>
        /// Finds the panel that feeds a circuit. It first reads a BaseEquipment property through
        /// reflection and then falls back to a BaseEquipmentId property resolved through the
        /// document; null means neither gave a usable element.
        /// </summary>
        private static Element ObterPainelBaseDoElectricalSystem(Document doc, ElectricalSystem sistema)
        {
            try
            {
                if (doc == null || sistema == null)
                    return null;

                try
                {
                    var propBaseEquipment = sistema.GetType().GetProperty("BaseEquipment");

                    if (propBaseEquipment != null)
                    {
                        object obj = propBaseEquipment.GetValue(sistema, null);
                        // A value that is not an Element, such as null, moves on to the id-based
                        // lookup instead of returning.
                        Element e = obj as Element;

                        if (e != null)
                            return e;
                    }
                }
                catch
                {
                }

                try
                {
                    var propBaseEquipmentId = sistema.GetType().GetProperty("BaseEquipmentId");

                    if (propBaseEquipmentId != null)
                    {
                        object obj = propBaseEquipmentId.GetValue(sistema, null);
                        ElementId id = obj as ElementId;

                        // A null id or InvalidElementId returns null without calling GetElement.
                        if (id != null && id != ElementId.InvalidElementId)
                            return doc.GetElement(id);
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Sets the value on every listed parameter name that the element has, is writable and
        /// stores text, not only on the first match. It returns true when at least one was set, and
        /// a null value is written as an empty string.
        /// </summary>
        private static bool TentarSetarParametroTexto(Element el, string valor, params string[] nomes)
        {
            bool set = false;
            try
            {
                if (el == null || nomes == null)
                    return false;

                // Errors are handled per name, so an exception on one parameter, such as a Set
                // call made outside an open transaction, skips only that name.
                foreach (var nome in nomes)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nome))
                            continue;

                        var p = el.LookupParameter(nome);

                        if (p == null || p.IsReadOnly)
                            continue;

                        // Parameters with non-text storage are skipped quietly and do not count as
                        // set.
                        if (p.StorageType == StorageType.String)
                        {
                            p.Set(valor ?? "");
                            set = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return set;
        }
        /// <summary>
        /// Builds the item template for the space list: a rounded border around a wrapping white
        /// text block.
        /// </summary>
        private static DataTemplate CriarTemplateTextoAmbienteCircuitar()
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            border.SetValue(Border.PaddingProperty, new Thickness(10, 6, 10, 6));
            border.SetValue(Border.MarginProperty, new Thickness(0, 2, 0, 2));
            border.SetValue(Border.BackgroundProperty, BelravelBrush(31, 41, 55));
            border.SetValue(Border.BorderBrushProperty, BelravelBrush(55, 65, 81));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));

            var text = new FrameworkElementFactory(typeof(TextBlock));
            // The binding path "." hands the whole bound item to SpaceTextoCircuitarConverter,
            // which produces the text shown.
            text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(".")
            {
                Converter = new SpaceTextoCircuitarConverter()
            });
            text.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White);
            text.SetValue(TextBlock.FontSizeProperty, 13.0);
            text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);

            border.AppendChild(text);

            return new DataTemplate
            {
                VisualTree = border
            };
        }

        /// <summary>
        /// Builds the list item style with base colours plus selected and hover triggers.
        /// </summary>
        private static Style CriarEstiloItemAmbienteCircuitar()
        {
            var style = new Style(typeof(ListBoxItem));
            style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0, 2, 0, 2)));
            style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, System.Windows.HorizontalAlignment.Stretch));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(55, 65, 81)));
            style.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(31, 41, 55)));
            style.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));

            var selectedTrigger = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true
            };

            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(14, 165, 233)));
            selectedTrigger.Setters.Add(new Setter(Control.BorderBrushProperty, BelravelBrush(14, 165, 233)));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, System.Windows.Media.Brushes.White));

            var hoverTrigger = new Trigger
            {
                Property = ListBoxItem.IsMouseOverProperty,
                Value = true
            };

            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, BelravelBrush(30, 64, 105)));

            // Triggers later in the collection win when both are active, so a selected item under
            // the mouse shows the hover background while keeping the selected border.
            style.Triggers.Add(selectedTrigger);
            style.Triggers.Add(hoverTrigger);

            return style;
        }
        /// <summary>
        /// Reads the space-to-group map from the first DataStorage that holds an entity of the
        /// group schema. An empty map is returned when the document, schema, field, storage or data
        /// is missing, or when anything throws.
        /// </summary>
        private static Dictionary<int, string> CarregarGruposSpacesCircuitar(Document doc)
        {
            var dict = new Dictionary<int, string>();

            try
            {
                if (doc == null)
                    return dict;

                var schema = Schema.Lookup(BELRAVEL_GRUPOS_SPACES_SCHEMA_GUID);
                if (schema == null)
                    return dict;

                var field = schema.GetField("Dados");
                if (field == null)
                    return dict;

                DataStorage target = null;

                foreach (var ds in new FilteredElementCollector(doc).OfClass(typeof(DataStorage)).Cast<DataStorage>())
                {
                    try
                    {
                        // Only the first matching DataStorage is read; any others with the same
                        // schema are ignored.
                        if (ds != null && ds.GetEntity(schema).IsValid())
                        {
                            target = ds;
                            break;
                        }
                    }
                    catch
                    {
                    }
                }

                if (target == null)
                    return dict;

                Entity entity = target.GetEntity(schema);
                if (!entity.IsValid())
                    return dict;

                string dados = entity.Get<string>(field);

                if (string.IsNullOrWhiteSpace(dados))
                    return dict;

                // Each line has the form id|group, where the group is URI-escaped. For example,
                // "42|Cozinha%20A" maps id 42 to "Cozinha A". Lines with no bar, a bar at the
                // start, or a non-numeric id are skipped.
                foreach (var linha in dados.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    try
                    {
                        int sep = linha.IndexOf('|');
                        if (sep <= 0)
                            continue;

                        int spaceId;
                        if (!int.TryParse(linha.Substring(0, sep), out spaceId))
                            continue;

                        string grupo = Uri.UnescapeDataString(linha.Substring(sep + 1) ?? "").Trim();

                        // Ids of zero or less and blank groups are dropped. A repeated id keeps
                        // the last line's group.
                        if (spaceId > 0 && !string.IsNullOrWhiteSpace(grupo))
                            dict[spaceId] = grupo;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return dict;
        }

        /// <summary>
        /// Looks the space up by its integer id in the static map filled by the last
        /// ColetarAmbientesParaLista call, so it returns "" until that call has run or when the
        /// space has no group.
        /// </summary>
        private static string ObterGrupoSpaceCircuitar(Space space)
        {
            try
            {
                if (space == null)
                    return "";

                string grupo;

                if (_belravelGruposSpacesListaAtual != null &&
                    _belravelGruposSpacesListaAtual.TryGetValue(BelravelIdInt(space.Id), out grupo))
                {
                    return (grupo ?? "").Trim();
                }
            }
            catch
            {
            }

            return "";
        }
        /// <summary>
        /// Returns valid MEP spaces, narrowed to the view's level when possible, de-duplicated by
        /// id and sorted for the list. It also replaces the shared group map as a side effect.
        /// </summary>
        private static List<Space> ColetarAmbientesParaLista(Document doc, View view)
        {
            var lista = new List<Space>();

            try
            {
                if (doc == null)
                    return lista;

                List<Space> spaces = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_MEPSpaces)
                    .WhereElementIsNotElementType()
                    .Cast<Space>()
                    .Where(s => SpaceValidoParaLista(s))
                    .ToList();

                // Only a plan view with an associated level narrows the list; any other view, or a
                // failure while reading the level, keeps spaces from all levels.
                ElementId nivelVista = ElementId.InvalidElementId;

                try
                {
                    ViewPlan vp = view as ViewPlan;
                    if (vp != null && vp.GenLevel != null)
                        nivelVista = vp.GenLevel.Id;
                }
                catch
                {
                    nivelVista = ElementId.InvalidElementId;
                }

                if (nivelVista != null && nivelVista != ElementId.InvalidElementId)
                {
                    List<Space> daVista = spaces
                        .Where(s => s != null && BelravelIdInt(s.LevelId) == BelravelIdInt(nivelVista))
                        .ToList();

                    // When no valid space sits on the view's level, the full list is kept so the
                    // list is never emptied by the level filter alone.
                    if (daVista.Count > 0)
                        spaces = daVista;
                }

                // The group map must be loaded here, before the Any and OrderBy calls below,
                // because ObterGrupoSpaceCircuitar reads it.
                _belravelGruposSpacesListaAtual = CarregarGruposSpacesCircuitar(doc);

                // Keeps the first space for each integer id.
                List<Space> unicos = spaces
                    .GroupBy(s => BelravelIdInt(s.Id))
                    .Select(g => g.First())
                    .ToList();

                bool existeGrupo = unicos.Any(s => !string.IsNullOrWhiteSpace(ObterGrupoSpaceCircuitar(s)));

                if (existeGrupo)
                {
                    // Spaces with a group come first, sorted by group and then by name without
                    // regard to case; ungrouped spaces follow, sorted by name. With no group
                    // anywhere, the list is sorted by name alone.
                    lista = unicos
                        .OrderBy(s => string.IsNullOrWhiteSpace(ObterGrupoSpaceCircuitar(s)) ? 1 : 0)
                        .ThenBy(s => ObterGrupoSpaceCircuitar(s), StringComparer.OrdinalIgnoreCase)
                        .ThenBy(s => ObterNomeSpace(s), StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                else
                {
                    lista = unicos
                        .OrderBy(s => ObterNomeSpace(s), StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
            }
            catch
            {
            }

            return lista;
        }
        /// <summary>
        /// Keeps only spaces that have positive area and a point location, so spaces without area
        /// or without a point location stay out of the list.
        /// </summary>
        private static bool SpaceValidoParaLista(Space space)
        {
            try
            {
                if (space == null)
                    return false;

                if (space.Area <= 0)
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
        /// <summary>
        /// Asks the user to pick one element allowed by QdcSelectionFilter. Cancelling the pick
        /// makes Revit throw, which is caught here, so both a cancel and any other failure return
        /// null.
        /// </summary>
        private static Element SelecionarQdc(UIDocument uidoc, Document doc)
        {
            try
            {
                Reference r = uidoc.Selection.PickObject(
                    ObjectType.Element,
                    new QdcSelectionFilter(),
                    "Selecione o QDC/Painel que alimenta o(s) ambiente(s).");

                if (r == null)
                    return null;

                return doc.GetElement(r.ElementId);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Counts the nested subcomponents of a family instance that look like switch modules,
        /// judging by keywords in their name, family/type and category text after Normalizar.
        /// Elements that are not family instances, or that have no subcomponents, give 0.
        /// </summary>
        private static int ContarModulosComandoAninhados(Document doc, Element elementoPrincipal)
        {
            try
            {
                if (doc == null || elementoPrincipal == null)
                    return 0;

                var fi = elementoPrincipal as FamilyInstance;
                if (fi == null)
                    return 0;

                ICollection<ElementId> ids = null;

                try
                {
                    ids = fi.GetSubComponentIds();
                }
                catch
                {
                    ids = null;
                }

                if (ids == null || ids.Count == 0)
                    return 0;

                int count = 0;

                // Only direct subcomponent ids are read. An element that cannot be resolved or
                // that throws is skipped and not counted.
                foreach (ElementId id in ids)
                {
                    try
                    {
                        Element e = doc.GetElement(id);
                        if (e == null)
                            continue;

                        string txt = Normalizar(
                            ObterNomeElemento(e) + " " +
                            ObterFamiliaTipo(e) + " " +
                            ObterCategoriaLegivel(e));

                        // The keyword tests are plain substring matches on the normalized text,
                        // and accented and unaccented forms are listed separately.
                        bool tomada =
                            txt.Contains("tomada") ||
                            txt.Contains("outlet") ||
                            txt.Contains("socket") ||
                            txt.Contains("receptacle") ||
                            txt.Contains("tug") ||
                            txt.Contains("tue");

                        bool interruptor =
                            txt.Contains("interruptor") ||
                            txt.Contains("tecla") ||
                            txt.Contains("switch") ||
                            txt.Contains("command") ||
                            txt.Contains("comando");

                        bool moduloTeclaExplicito =
                            txt.Contains("modulo de tecla") ||
                            txt.Contains("módulo de tecla") ||
                            txt.Contains("modulo interruptor") ||
                            txt.Contains("módulo interruptor") ||
                            txt.Contains("modulo de interruptor") ||
                            txt.Contains("módulo de interruptor");

                        bool moduloTomadaExplicito =
                            txt.Contains("modulo de tomada") ||
                            txt.Contains("módulo de tomada") ||
                            txt.Contains("tomada nao listavel") ||
                            txt.Contains("tomada não listavel") ||
                            txt.Contains("tomada nao listável") ||
                            txt.Contains("tomada não listável");

                        bool moduloInterruptor = false;

                        // Explicit switch-module wording wins first and explicit socket-module
                        // wording second; otherwise switch words count only when no socket word is
                        // present. For example, "interruptor simples" is counted but "tomada com
                        // interruptor" is not.
                        if (moduloTeclaExplicito)
                            moduloInterruptor = true;
                        else if (moduloTomadaExplicito)
                            moduloInterruptor = false;
                        else
                            moduloInterruptor = !tomada && interruptor;

                        if (moduloInterruptor)
                            count++;
                    }
                    catch
                    {
                    }
                }

                return count;
            }
            catch
            {
                return 0;
            }
        }
    }
}
