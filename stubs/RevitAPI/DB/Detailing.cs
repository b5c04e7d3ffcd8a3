// Stands in for Autodesk's Revit API (RevitAPI.dll): detail lines, arcs, text notes and filled regions drawn in a view,
// the owner view of an element and the family placement type.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum FamilyPlacementType
    {
        OneLevelBased = 0,
        OneLevelBasedHosted = 1,
        TwoLevelsBased = 2,
        ViewBased = 3,
        WorkPlaneBased = 4,
        CurveBased = 5,
        CurveBasedDetail = 6,
        CurveDrivenStructural = 7,
        Adaptive = 8,
        Invalid = -1
    }

    public partial class Element
    {
        /// <summary>The view that owns a view-specific element (annotation, detail line); invalid for model elements.</summary>
        public ElementId OwnerViewId { get { return VistaDonaId; } }
    }

    public partial class Family
    {
        /// <summary>The stand-in's model file names no family template: annotation families (generic annotations and
        /// tags) are view based, the others one-level based.</summary>
        public FamilyPlacementType FamilyPlacementType
        {
            get
            {
                Category c = Category;
                if (c == null) return FamilyPlacementType.Invalid;
                return c.BuiltInCategory == BuiltInCategory.OST_GenericAnnotation || c.Name.EndsWith("Tags", StringComparison.Ordinal)
                    ? FamilyPlacementType.ViewBased
                    : FamilyPlacementType.OneLevelBased;
            }
        }
    }

    public partial class CurveElement
    {
        public Curve GeometryCurve { get; internal set; }
    }

    public partial class DetailCurve : CurveElement
    {
        internal DetailCurve() { }
    }

    public partial class TextNote
    {
        public string Text { get; internal set; }
        public double Width { get; internal set; }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, ElementId typeId)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (position == null) throw new ArgumentNullException("position");
            if (!(document.GetElement(viewId) is View)) throw new ArgumentException("The view id is not a view of the document.", "viewId");
            if (!(document.GetElement(typeId) is TextNoteType)) throw new ArgumentException("The type id is not a text note type.", "typeId");
            if (string.IsNullOrEmpty(text)) throw new ArgumentException("The text is empty.", "text");
            if (width <= 0) throw new ArgumentOutOfRangeException("width");
            var nota = new TextNote { Text = text, Width = width, TipoId = typeId, VistaDonaId = viewId };
            nota.Location = new LocationPoint(position);
            return (TextNote)document.Adicionar(nota);
        }
    }

    public partial class FilledRegionType : ElementType
    {
        internal FilledRegionType() { }
    }

    public partial class FilledRegion : Element
    {
        internal FilledRegion() { }

        internal IList<CurveLoop> Contornos { get; set; }

        public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (!(document.GetElement(typeId) is FilledRegionType)) throw new ArgumentException("The type id is not a filled region type.", "typeId");
            if (!(document.GetElement(viewId) is View)) throw new ArgumentException("The view id is not a view of the document.", "viewId");
            // This stub refuses only a null or empty list. Revit also requires the loops to be
            // closed and not to intersect, and throws otherwise.
            if (boundaries == null || boundaries.Count == 0) throw new ArgumentException("No boundary was given.", "boundaries");
            var regiao = new FilledRegion { Contornos = boundaries.ToList(), TipoId = typeId, VistaDonaId = viewId };
            return (FilledRegion)document.Adicionar(regiao);
        }
    }

    public partial class Arc : Curve
    {
        private readonly XYZ centro, eixoX, eixoY;
        private readonly double raio, inicio, fim;

        private Arc(XYZ centro, double raio, double inicio, double fim, XYZ eixoX, XYZ eixoY)
        {
            this.centro = centro;
            this.raio = raio;
            this.inicio = inicio;
            this.fim = fim;
            this.eixoX = eixoX.Normalize();
            this.eixoY = eixoY.Normalize();
        }

        /// <summary>An arc from startAngle to endAngle (radians), counter-clockwise in the plane of xAxis and yAxis.</summary>
        public static Arc Create(XYZ center, double radius, double startAngle, double endAngle, XYZ xAxis, XYZ yAxis)
        {
            if (center == null || xAxis == null || yAxis == null) throw new ArgumentNullException(center == null ? "center" : xAxis == null ? "xAxis" : "yAxis");
            if (radius <= 0) throw new ArgumentOutOfRangeException("radius");
            if (endAngle <= startAngle) throw new ArgumentException("The end angle must be greater than the start angle.", "endAngle");
            // Axes of any length pass this stub and are normalized in the constructor. Revit
            // throws unless xAxis and yAxis are unit vectors.
            if (Math.Abs(xAxis.Normalize().DotProduct(yAxis.Normalize())) > 1e-9) throw new ArgumentException("The axes are not perpendicular.", "yAxis");
            return new Arc(center, radius, startAngle, endAngle, xAxis, yAxis);
        }

        public XYZ Center { get { return centro; } }
        public double Radius { get { return raio; } }

        public override XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException("index");
            return PontoNoAngulo(index == 0 ? inicio : fim);
        }

        public override double Length { get { return raio * (fim - inicio); } }

        private XYZ PontoNoAngulo(double a) { return centro + eixoX * (raio * Math.Cos(a)) + eixoY * (raio * Math.Sin(a)); }

        internal override XYZ PontoNoParametro(double raw) { return PontoNoAngulo(inicio + raw / raio); }

        internal override XYZ TangenteNoParametro(double raw)
        {
            double a = inicio + raw / raio;
            return eixoX * -Math.Sin(a) + eixoY * Math.Cos(a);
        }

        internal override double ParametroMaisProximo(XYZ point)
        {
            XYZ v = point - centro;
            double a = Math.Atan2(v.DotProduct(eixoY), v.DotProduct(eixoX));
            while (a < inicio) a += 2 * Math.PI;
            if (a > fim)
                return point.DistanceTo(GetEndPoint(0)) <= point.DistanceTo(GetEndPoint(1)) ? 0.0 : Length;
            return (a - inicio) * raio;
        }

        internal override Curve Transformada(Transform t)
        {
            return new Arc(t.OfPoint(centro), raio, inicio, fim, t.OfVector(eixoX), t.OfVector(eixoY));
        }
    }
}
