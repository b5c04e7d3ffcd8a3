// Stands in for Autodesk's Revit API (RevitAPI.dll): UV points, planes and sketch planes, curve arrays, transformed
// curves and translations, model curves (the space separation lines) and space tags.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; private set; }
        public double V { get; private set; }
    }

    public abstract partial class Curve
    {
        public Curve CreateTransformed(Transform transform)
        {
            if (transform == null) throw new ArgumentNullException("transform");
            return Transformada(transform);
        }
    }

    public partial class Transform
    {
        public static Transform CreateTranslation(XYZ vector)
        {
            if (vector == null) throw new ArgumentNullException("vector");
            return new Transform(vector, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
        }
    }

    public partial class CurveArray : IEnumerable
    {
        private readonly List<Curve> itens = new List<Curve>();

        public CurveArray() { }

        public int Size { get { return itens.Count; } }
        public bool IsEmpty { get { return itens.Count == 0; } }

        public void Append(Curve item)
        {
            if (item == null) throw new ArgumentNullException("item");
            itens.Add(item);
        }

        public Curve get_Item(int index) { return itens[index]; }

        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
    }

    public partial class ModelCurveArray : IEnumerable
    {
        private readonly List<ModelCurve> itens = new List<ModelCurve>();

        public ModelCurveArray() { }

        public int Size { get { return itens.Count; } }
        public bool IsEmpty { get { return itens.Count == 0; } }

        public void Append(ModelCurve item) { itens.Add(item); }

        public ModelCurve get_Item(int index) { return itens[index]; }

        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
    }

    public partial class Plane
    {
        private Plane() { }

        public XYZ Normal { get; private set; }
        public XYZ Origin { get; private set; }

        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin)
        {
            if (normal == null) throw new ArgumentNullException("normal");
            if (origin == null) throw new ArgumentNullException("origin");
            if (normal.GetLength() < 1e-9) throw new ArgumentException("The normal is a zero vector.", "normal");
            return new Plane { Normal = normal.Normalize(), Origin = origin };
        }
    }

    public partial class SketchPlane : Element
    {
        private Plane plano;

        internal SketchPlane() { }

        public static SketchPlane Create(Document document, Plane plane)
        {
            if (document == null) throw new ArgumentNullException("document");
            if (plane == null) throw new ArgumentNullException("plane");
            return (SketchPlane)document.Adicionar(new SketchPlane { plano = plane });
        }

        public Plane GetPlane() { return plano; }
    }

    public partial class ModelCurve : CurveElement
    {
        internal ModelCurve() { }

        public SketchPlane SketchPlane { get; internal set; }
    }

    public partial class SpatialElementTag : Element
    {
        internal SpatialElementTag() { }

        /// <summary>
        /// The tag head position is read-only here and is always the tag's location point, so a tag
        /// whose Location is not a LocationPoint throws. Revit's SpatialElementTag lets
        /// TagHeadPosition be set as well.
        /// </summary>
        public XYZ TagHeadPosition { get { return ((LocationPoint)Location).Point; } }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class SpaceTag : SpatialElementTag
    {
        internal SpaceTag() { }

        internal ElementId EspacoId { get; set; }

        public Space Space { get { return Document != null ? Document.GetElement(EspacoId) as Space : null; } }

        internal override bool DependeDe(Element outro) { return outro.Id == EspacoId; }
    }
}
