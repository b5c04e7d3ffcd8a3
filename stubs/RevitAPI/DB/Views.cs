// Stands in for Autodesk's Revit API (RevitAPI.dll): views, schedules and their tables.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class View : Element
    {
        internal View() { }

        /// <summary>As in Revit, two views of one kind can't share a name.</summary>
        public override string Name
        {
            get { return base.Name; }
            set
            {
                if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("The name of a view can't be empty.", "value");
                if (Document != null && Document.TodosElementos().OfType<View>().Any(v => v != this && v.GetType() == GetType() && v.Name == value))
                    throw new ArgumentException("The name \"" + value + "\" is already in use by another view.", "value");
                base.Name = value;
            }
        }

        public Level GenLevel { get { return Document != null ? Document.GetElement(NivelGeradorId) as Level : null; } }
        internal ElementId NivelGeradorId { get; set; } = ElementId.InvalidElementId;
        public bool IsTemplate { get; internal set; }
        public XYZ Origin { get; internal set; } = XYZ.Zero;
        public XYZ RightDirection { get; internal set; } = XYZ.BasisX;
        public XYZ UpDirection { get; internal set; } = XYZ.BasisY;
        public XYZ ViewDirection { get; internal set; } = XYZ.BasisZ;

        private int escala = 100;

        public int Scale
        {
            get { return escala; }
            set
            {
                if (value < 1 || value > 24000) throw new ArgumentOutOfRangeException("value");
                int antiga = escala;
                Alterar(() => escala = antiga);
                escala = value;
            }
        }
    }

    public partial class ViewPlan : View
    {
        internal ViewPlan() { }
    }

    public partial class ViewDrafting : View
    {
        internal ViewDrafting() { }

        public static ViewDrafting Create(Document document, ElementId viewFamilyTypeId)
        {
            ViewFamilyType t = document.GetElement(viewFamilyTypeId) as ViewFamilyType;
            if (t == null || t.ViewFamily != ViewFamily.Drafting) throw new ArgumentException("The view family type is not a drafting view type.", "viewFamilyTypeId");
            int n = 0;
            string nome;
            do nome = "Drafting " + (++n).ToString(CultureInfo.InvariantCulture);
            while (document.TodosElementos().OfType<View>().Any(v => v.Name == nome));
            return (ViewDrafting)document.Adicionar(new ViewDrafting { TipoId = viewFamilyTypeId, Name = nome, ViewDirection = XYZ.BasisZ });
        }
    }

    public partial class ViewFamilyType : ElementType
    {
        internal ViewFamilyType() { }

        public ViewFamily ViewFamily { get; internal set; }
    }

    public partial class TableView : View
    {
        internal TableView() { }

        public TableData GetTableData() { return new TableData(this); }

        internal virtual List<List<string>> Celulas(SectionType secao) { return new List<List<string>>(); }

        public string GetCellText(SectionType sectionType, int row, int column)
        {
            List<List<string>> c = Celulas(sectionType);
            if (row < 0 || row >= c.Count) throw new ArgumentOutOfRangeException("row");
            if (column < 0 || column >= c[row].Count) throw new ArgumentOutOfRangeException("column");
            return c[row][column] ?? string.Empty;
        }
    }

    public partial class TableData
    {
        private readonly TableView vista;

        internal TableData(TableView vista) { this.vista = vista; }

        public TableSectionData GetSectionData(SectionType sectionType) { return new TableSectionData(vista.Celulas(sectionType)); }
    }

    public partial class TableSectionData
    {
        private readonly List<List<string>> celulas;

        internal TableSectionData(List<List<string>> celulas) { this.celulas = celulas; }

        public int FirstRowNumber { get { return 0; } }
        public int LastRowNumber { get { return celulas.Count - 1; } }
        public int FirstColumnNumber { get { return 0; } }
        public int LastColumnNumber { get { return celulas.Count == 0 ? -1 : celulas.Max(r => r.Count) - 1; } }
    }

    public partial class TableCellStyle
    {
        public TableCellStyle() { }
    }

    public partial class TableCellStyleOverrideOptions
    {
        public TableCellStyleOverrideOptions() { }
    }

    /// <summary>A schedule of one category: one row per element that passes the filters, one column per shown field.</summary>
    public partial class ViewSchedule : TableView
    {
        internal ViewSchedule() { }

        public ScheduleDefinition Definition { get; private set; }

        public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
        {
            Category c = Category.GetCategory(document, categoryId);
            if (c == null) throw new ArgumentException("The category cannot be scheduled.", "categoryId");
            int n = 0;
            string nome;
            do nome = c.Name + " Schedule" + (n++ == 0 ? string.Empty : " " + n.ToString(CultureInfo.InvariantCulture));
            while (document.TodosElementos().OfType<ViewSchedule>().Any(v => v.Name == nome));
            var vs = new ViewSchedule { Name = nome };
            vs.Definition = new ScheduleDefinition(vs, categoryId);
            return (ViewSchedule)document.Adicionar(vs);
        }

        internal override List<List<string>> Celulas(SectionType secao)
        {
            var linhas = new List<List<string>>();
            if (secao == SectionType.Header)
            {
                linhas.Add(new List<string> { Name });
                return linhas;
            }
            if (secao != SectionType.Body) return linhas;
            List<ScheduleField> campos = Definition.Campos.Where(f => !f.IsHidden).ToList();
            if (Definition.ShowHeaders) linhas.Add(campos.Select(f => f.ColumnHeading).ToList());
            IEnumerable<Element> elementos = Document.TodosElementos()
                .Where(e => !(e is ElementType) && e.Category != null && e.Category.Id == Definition.CategoriaId)
                .Where(e => Definition.Filtros.All(f => f.Aceita(Definition, e)))
                .OrderBy(e => e.Id.Value);
            // This gives a multi-key sort: keys run from last to first, and OrderBy is stable, so
            // the first sort field decides last and wins ties. Each key compares shown text
            // ordinally and only ascending, so "10" comes before "9". Revit sorts numeric fields
            // by value and can sort in descending order.
            foreach (ScheduleSortGroupField s in Enumerable.Reverse(Definition.Ordenacao))
            {
                ScheduleField f = Definition.Campos.First(x => x.FieldId.Indice == s.FieldId.Indice);
                elementos = elementos.OrderBy(e => f.Texto(e), StringComparer.Ordinal).ToList();
            }
            foreach (Element e in elementos) linhas.Add(campos.Select(f => f.Texto(e)).ToList());
            return linhas;
        }
    }

    public partial class ScheduleDefinition
    {
        private readonly ViewSchedule vista;
        internal readonly List<ScheduleField> Campos = new List<ScheduleField>();
        internal readonly List<ScheduleFilter> Filtros = new List<ScheduleFilter>();
        internal readonly List<ScheduleSortGroupField> Ordenacao = new List<ScheduleSortGroupField>();
        private int proximoCampo;

        internal ScheduleDefinition(ViewSchedule vista, ElementId categoria)
        {
            this.vista = vista;
            CategoriaId = categoria;
        }

        internal ElementId CategoriaId { get; private set; }
        /// <summary>
        /// The stub never reads IsItemized, so the body always has one row per element. Revit, when
        /// it is false, merges elements whose sort and group values are equal into one row.
        /// </summary>
        public bool IsItemized { get; set; } = true;
        public bool ShowHeaders { get; set; } = true;

        public int GetFieldCount() { return Campos.Count; }

        public ScheduleField GetField(int index)
        {
            if (index < 0 || index >= Campos.Count) throw new ArgumentOutOfRangeException("index");
            return Campos[index];
        }

        public ScheduleField GetField(ScheduleFieldId fieldId)
        {
            ScheduleField f = Campos.FirstOrDefault(x => x.FieldId.Indice == fieldId.Indice);
            if (f == null) throw new ArgumentException("The field id is not a field of the schedule.", "fieldId");
            return f;
        }

        /// <summary>The parameters the elements of the category carry, and the parameters bound to the category.</summary>
        public IList<SchedulableField> GetSchedulableFields()
        {
            Document doc = vista.Document;
            var defs = new List<InternalDefinition>();
            foreach (Element e in doc.TodosElementos().Where(x => !(x is ElementType) && x.Category != null && x.Category.Id == CategoriaId))
                foreach (Parameter p in e.TodosParametros())
                    if (!defs.Any(d => d.Id == p.Id)) defs.Add((InternalDefinition)p.Definition);
            foreach (var kv in doc.ParameterBindings.itens)
                if (kv.Value is InstanceBinding && ((ElementBinding)kv.Value).Categories.itens.Any(c => c.Id == CategoriaId) && !defs.Any(d => d.Id == kv.Key.Id))
                    defs.Add(kv.Key);
            return defs.Select(d => new SchedulableField(d)).ToList();
        }

        public ScheduleField AddField(SchedulableField schedulableField)
        {
            if (schedulableField == null) throw new ArgumentNullException("schedulableField");
            var f = new ScheduleField(new ScheduleFieldId(proximoCampo++), schedulableField.Definicao);
            vista.Alterar(() => Campos.Remove(f));
            Campos.Add(f);
            return f;
        }

        public void AddFilter(ScheduleFilter filter)
        {
            if (filter == null) throw new ArgumentNullException("filter");
            GetField(filter.FieldId);
            vista.Alterar(() => Filtros.Remove(filter));
            Filtros.Add(filter);
        }

        public void AddSortGroupField(ScheduleSortGroupField sortGroupField)
        {
            if (sortGroupField == null) throw new ArgumentNullException("sortGroupField");
            GetField(sortGroupField.FieldId);
            vista.Alterar(() => Ordenacao.Remove(sortGroupField));
            Ordenacao.Add(sortGroupField);
        }
    }

    public partial class SchedulableField
    {
        internal SchedulableField(InternalDefinition definicao) { Definicao = definicao; }

        internal InternalDefinition Definicao { get; private set; }

        public ElementId ParameterId { get { return Definicao.Id; } }

        public string GetName(Document document) { return Definicao.Name; }
    }

    public partial class ScheduleFieldId
    {
        internal ScheduleFieldId(int indice) { Indice = indice; }

        internal int Indice { get; private set; }
    }

    public partial class ScheduleField
    {
        internal ScheduleField(ScheduleFieldId id, InternalDefinition definicao)
        {
            FieldId = id;
            Definicao = definicao;
            ColumnHeading = definicao.Name;
        }

        internal InternalDefinition Definicao { get; private set; }

        public ScheduleFieldId FieldId { get; private set; }
        public ElementId ParameterId { get { return Definicao.Id; } }
        public bool IsHidden { get; set; }
        public string ColumnHeading { get; set; }

        internal string Texto(Element e)
        {
            Parameter p = e.TodosParametros().FirstOrDefault(x => x.Id == Definicao.Id);
            return p == null ? string.Empty : (p.AsValueString() ?? string.Empty);
        }
    }

    public partial class ScheduleFilter
    {
        private readonly string valor;

        public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value)
        {
            if (fieldId == null) throw new ArgumentNullException("fieldId");
            FieldId = fieldId;
            Tipo = filterType;
            valor = value;
        }

        internal ScheduleFieldId FieldId { get; private set; }
        internal ScheduleFilterType Tipo { get; private set; }

        /// <summary>
        /// The stub ignores the filter type and always tests the field's shown text for exact
        /// ordinal equality with the value. Revit applies the chosen ScheduleFilterType, such as
        /// greater than, contains or not equal.
        /// </summary>
        internal bool Aceita(ScheduleDefinition def, Element e)
        {
            return string.Equals(def.GetField(FieldId).Texto(e), valor ?? string.Empty, StringComparison.Ordinal);
        }
    }

    public partial class ScheduleSortGroupField
    {
        public ScheduleSortGroupField(ScheduleFieldId fieldId)
        {
            if (fieldId == null) throw new ArgumentNullException("fieldId");
            FieldId = fieldId;
        }

        internal ScheduleFieldId FieldId { get; private set; }
        /// <summary>
        /// The stub stores ShowHeader and ShowBlankLine but never reads them, so the body gets no
        /// group header rows and no blank rows. Revit adds those rows around each group when they
        /// are set.
        /// </summary>
        public bool ShowHeader { get; set; }
        public bool ShowBlankLine { get; set; }
    }
}

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>The schedule of a panel: a header row, then one row per slot; the columns are those its template
    /// (in the model file) names, each showing a value of the circuit in that slot.</summary>
    public partial class PanelScheduleView : TableView
    {
        internal PanelScheduleView() { }

        internal ElementId PainelId { get; set; } = ElementId.InvalidElementId;
        internal bool Modelo { get; set; }
        internal int NumeroSlots { get; set; }
        internal List<KeyValuePair<string, string>> Colunas { get; set; } = new List<KeyValuePair<string, string>>();

        public ElementId GetPanel() { return PainelId; }
        public bool IsPanelScheduleTemplate() { return Modelo; }

        public TableSectionData GetSectionData(SectionType sectionType) { return GetTableData().GetSectionData(sectionType); }

        private IEnumerable<ElectricalSystem> Circuitos
        {
            get { return Document.TodosElementos().OfType<ElectricalSystem>().Where(s => s.PainelId == PainelId && s.Slot > 0); }
        }

        private int Slots { get { return Math.Max(NumeroSlots, Circuitos.Select(s => s.Slot + s.PolesNumber - 1).DefaultIfEmpty(0).Max()); } }

        private ElectricalSystem CircuitoNoSlot(int slot)
        {
            return Circuitos.FirstOrDefault(s => slot >= s.Slot && slot < s.Slot + s.PolesNumber);
        }

        internal override List<List<string>> Celulas(SectionType secao)
        {
            var linhas = new List<List<string>>();
            if (secao == SectionType.Header)
            {
                FamilyInstance painel = Document.GetElement(PainelId) as FamilyInstance;
                Parameter nome = painel != null ? painel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME) : null;
                linhas.Add(new List<string> { nome != null && nome.HasValue ? nome.AsString() : (painel != null ? painel.Name : string.Empty) });
            }
            if (secao != SectionType.Body) return linhas;
            linhas.Add(Colunas.Select(c => c.Key).ToList());
            for (int slot = 1; slot <= Slots; slot++)
            {
                ElectricalSystem s = CircuitoNoSlot(slot);
                linhas.Add(Colunas.Select(c => s == null || s.Slot != slot ? string.Empty : Valor(s, c.Value)).ToList());
            }
            return linhas;
        }

        private static string Valor(ElectricalSystem s, string fonte)
        {
            switch (fonte)
            {
                case "CircuitNumber": return s.CircuitNumber;
                case "PhaseLabel": return s.PhaseLabel;
                case "Poles": return s.PolesNumber.ToString(CultureInfo.InvariantCulture);
                case "CircuitType": return s.CircuitType == CircuitType.Circuit ? string.Empty : s.CircuitType.ToString();
            }
            Parameter p = s.LookupParameter(fonte);
            return p == null ? string.Empty : (p.AsValueString() ?? string.Empty);
        }

        private int SlotDaLinha(int row, int column)
        {
            if (row < 1 || row > Slots) throw new ArgumentException("The cell is not a circuit cell.", "row");
            if (column < 0 || column >= Colunas.Count) throw new ArgumentException("The cell is not a circuit cell.", "column");
            return row;
        }

        public ElementId GetCircuitIdByCell(int row, int column)
        {
            ElectricalSystem s = CircuitoNoSlot(SlotDaLinha(row, column));
            return s != null ? s.Id : ElementId.InvalidElementId;
        }

        public ElectricalSystem GetCircuitByCell(int row, int column) { return CircuitoNoSlot(SlotDaLinha(row, column)); }

        public void GetCellsBySlotNumber(int slotNumber, out IList<int> rowNumbers, out IList<int> columnNumbers)
        {
            rowNumbers = new List<int>();
            columnNumbers = new List<int>();
            if (slotNumber < 1 || slotNumber > Slots || Colunas.Count == 0) return;
            rowNumbers.Add(slotNumber);
            columnNumbers.Add(0);
        }

        public void AddSpare(int row, int column)
        {
            int slot = SlotDaLinha(row, column);
            if (CircuitoNoSlot(slot) != null) throw new InvalidOperationException("The slot is not free.");
            var s = new ElectricalSystem { CircuitType = CircuitType.Spare, PainelId = PainelId, Slot = slot, PolosDeclarados = 1 };
            s.CategoriaInterna = Document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalCircuit);
            Document.Adicionar(s);
        }
    }
}
