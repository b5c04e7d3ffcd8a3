// Stands in for Autodesk's Revit API (RevitAPI.dll): FilteredElementCollector and element filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        private IEnumerable<Element> atual;

        public FilteredElementCollector(Document document)
        {
            if (document == null) throw new ArgumentNullException("document");
            atual = document.TodosElementos().OrderBy(e => e.Id.Value);
        }

        /// <summary>Elements of a view: those it owns and the model elements, but a drafting view shows only its own (the stand-in keeps no visibility per view).</summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            if (document == null) throw new ArgumentNullException("document");
            View vista = document.GetElement(viewId) as View;
            if (vista == null) throw new ArgumentException("The view id is not a view of the document.", "viewId");
            atual = document.TodosElementos().OrderBy(e => e.Id.Value)
                .Where(e => !(e is ElementType) && !(e is View) && (e.VistaDonaId == viewId || (!(vista is ViewDrafting) && e.VistaDonaId == ElementId.InvalidElementId)));
        }

        public FilteredElementCollector(Document document, ICollection<ElementId> elementIds)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (elementIds == null) throw new ArgumentNullException("elementIds");
            atual = elementIds.Select(document.GetElement).Where(e => e != null).ToList();
        }

        private FilteredElementCollector Filtrar(Func<Element, bool> f)
        {
            atual = atual.Where(f).ToList();
            return this;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            if (type == null) throw new ArgumentNullException("type");
            // Any type is accepted here, unlike Revit, whose class filter rejects some API types:
            // rooms, for example, have to be collected through SpatialElement instead.
            return Filtrar(type.IsInstanceOfType);
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            // As Revit's category filter, it passes no Family: a family only names the category of its types.
            return Filtrar(e => !(e is Family) && e.Category != null && e.Category.BuiltInCategory == category);
        }

        public FilteredElementCollector WhereElementIsNotElementType() { return Filtrar(e => !(e is ElementType)); }
        public FilteredElementCollector WhereElementIsElementType() { return Filtrar(e => e is ElementType); }

        public FilteredElementCollector WherePasses(ElementFilter filter)
        {
            if (filter == null) throw new ArgumentNullException("filter");
            return Filtrar(filter.Aceita);
        }

        /// <summary>
        /// ToElements, GetElementCount and enumeration all work here on a collector that has no
        /// filter applied. Revit instead throws an InvalidOperationException until at least one
        /// filter has been applied.
        /// </summary>
        public IList<Element> ToElements() { return atual.ToList(); }
        public int GetElementCount() { return atual.Count(); }

        public IEnumerator<Element> GetEnumerator() { return atual.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        /// <summary>
        /// Dispose frees nothing in this stub. In Revit it releases the native resources the
        /// collector holds.
        /// </summary>
        public void Dispose() { }
    }

    public abstract partial class ElementFilter
    {
        internal ElementFilter() { }

        internal abstract bool Aceita(Element e);
    }

    public partial class LogicalAndFilter : ElementFilter
    {
        private readonly List<ElementFilter> filtros;

        public LogicalAndFilter(IList<ElementFilter> filters) { filtros = filters.ToList(); }

        public IList<ElementFilter> GetFilters() { return filtros.ToList(); }

        internal override bool Aceita(Element e) { return filtros.All(f => f.Aceita(e)); }
    }

    public partial class LogicalOrFilter : ElementFilter
    {
        private readonly List<ElementFilter> filtros;

        public LogicalOrFilter(IList<ElementFilter> filters) { filtros = filters.ToList(); }

        public IList<ElementFilter> GetFilters() { return filtros.ToList(); }

        internal override bool Aceita(Element e) { return filtros.Any(f => f.Aceita(e)); }
    }

    public abstract partial class FilterRule
    {
        internal FilterRule(ElementId parametro) { Parametro = parametro; }

        internal ElementId Parametro { get; private set; }

        public ElementId GetRuleParameter() { return Parametro; }

        internal abstract bool Aceita(Parameter p);
    }

    /// <summary>A rule that a parameter equals a string (the kind a view filter of the model holds).</summary>
    internal sealed class RegraTextoIgual : FilterRule
    {
        private readonly string valor;

        internal RegraTextoIgual(ElementId parametro, string valor) : base(parametro) { this.valor = valor; }

        internal override bool Aceita(Parameter p) { return p != null && string.Equals(p.AsString() ?? p.AsValueString(), valor, StringComparison.Ordinal); }
    }

    public partial class ElementParameterFilter : ElementFilter
    {
        private readonly List<FilterRule> regras;

        internal ElementParameterFilter(IList<FilterRule> regras) { this.regras = regras.ToList(); }

        public IList<FilterRule> GetRules() { return regras.ToList(); }

        internal override bool Aceita(Element e)
        {
            return regras.All(r => r.Aceita(e.TodosParametros().FirstOrDefault(p => p.Id == r.Parametro)));
        }
    }

    /// <summary>Intersection of the elements' bounding boxes, with a conduit or tray widened by its section (the stand-in holds no solids).</summary>
    public partial class ElementIntersectsElementFilter : ElementFilter
    {
        private readonly Element alvo;

        public ElementIntersectsElementFilter(Element element)
        {
            if (element == null) throw new ArgumentNullException("element");
            alvo = element;
        }

        internal override bool Aceita(Element e)
        {
            if (e.Id == alvo.Id) return false;
            BoundingBoxXYZ a = Caixa(alvo), b = Caixa(e);
            if (a == null || b == null) return false;
            return a.Min.X <= b.Max.X && b.Min.X <= a.Max.X && a.Min.Y <= b.Max.Y && b.Min.Y <= a.Max.Y && a.Min.Z <= b.Max.Z && b.Min.Z <= a.Max.Z;
        }

        private static BoundingBoxXYZ Caixa(Element e)
        {
            BoundingBoxXYZ b = e.get_BoundingBox(null);
            var curva = e as MEPCurve;
            if (b == null || curva == null) return b;
            double r = Math.Max(curva.Medida(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM), Math.Max(curva.Medida(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM), curva.Medida(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM))) / 2.0;
            XYZ d = new XYZ(r, r, r);
            return new BoundingBoxXYZ(b.Min - d, b.Max + d);
        }
    }

    public partial class FilterElement : Element
    {
        internal FilterElement() { }
    }

    public partial class ParameterFilterElement : FilterElement
    {
        internal ElementFilter Filtro { get; set; }

        internal ParameterFilterElement() { }

        public ElementFilter GetElementFilter() { return Filtro; }
    }
}
