// Stands in for Autodesk's Revit API (RevitAPI.dll): members the space separation command (issue 14) uses —
// sketch planes, room and space separation lines, new rooms, spaces and space tags. A new room or space takes
// as its boundary the smallest closed loop of separation lines of its kind, drawn on its level, around its point;
// with none it is placed but not enclosed (no area), as in Revit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;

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

        /// <summary>What the line separates (rooms or spaces) and the call that drew it with its neighbours.</summary>
        internal bool SeparaEspacos { get; set; }
        internal int Lote { get; set; }

        public SketchPlane SketchPlane { get; internal set; }
    }

    public partial class SpatialElementTag : Element
    {
        internal SpatialElementTag() { }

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

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        private int lotesSeparacao;

        public ModelCurveArray NewSpaceBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            return LinhasDeSeparacao(sketchPlane, curves, view, true);
        }

        public ModelCurveArray NewRoomBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            return LinhasDeSeparacao(sketchPlane, curves, view, false);
        }

        private ModelCurveArray LinhasDeSeparacao(SketchPlane plano, CurveArray curvas, View vista, bool espacos)
        {
            if (plano == null || doc.GetElement(plano.Id) != plano) throw new ArgumentException("The sketch plane does not exist in the given document.", "sketchPlane");
            if (vista == null || doc.GetElement(vista.Id) != vista) throw new ArgumentException("The view does not exist in the given document.", "view");
            if (curvas == null) throw new ArgumentNullException("curves");
            int lote = ++lotesSeparacao;
            var resultado = new ModelCurveArray();
            foreach (Curve c in curvas)
            {
                var linha = new ModelCurve { GeometryCurve = c, SketchPlane = plano, SeparaEspacos = espacos, Lote = lote };
                linha.Location = new LocationCurve(c);
                resultado.Append((ModelCurve)doc.Adicionar(linha));
            }
            return resultado;
        }

        public Space NewSpace(Level level, UV point)
        {
            var espaco = new Space();
            Colocar(espaco, level, point, true);
            return espaco;
        }

        public Room NewRoom(Level level, UV point)
        {
            var ambiente = new Room();
            Colocar(ambiente, level, point, false);
            return ambiente;
        }

        private void Colocar(SpatialElement e, Level nivel, UV ponto, bool espaco)
        {
            if (nivel == null) throw new ArgumentNullException("level");
            if (ponto == null) throw new ArgumentNullException("point");
            int numero = doc.TodosElementos().Count(x => espaco ? x is Space : x is Room) + 1;
            e.Numero = numero.ToString();
            e.NomeProprio = espaco ? "Space" : "Room";
            e.LevelId = nivel.Id;
            e.CategoriaInterna = doc.Settings.Categories.get_Item(espaco ? BuiltInCategory.OST_MEPSpaces : BuiltInCategory.OST_Rooms);
            e.Location = new LocationPoint(new XYZ(ponto.U, ponto.V, nivel.Elevation));
            e.Contorno = ContornoEm(nivel.Elevation, ponto, espaco) ?? new List<XYZ>();
            doc.Adicionar(e);
        }

        /// <summary>The smallest closed loop, among the lines drawn together on that level, that holds the point.</summary>
        private List<XYZ> ContornoEm(double elevacao, UV ponto, bool espacos)
        {
            List<XYZ> melhor = null;
            double melhorArea = double.MaxValue;
            var lotes = doc.TodosElementos().OfType<ModelCurve>()
                .Where(m => m.SeparaEspacos == espacos && m.SketchPlane != null && Math.Abs(m.SketchPlane.GetPlane().Origin.Z - elevacao) < 1e-6)
                .GroupBy(m => m.Lote);
            foreach (var lote in lotes)
            {
                List<XYZ> laco = Encadear(lote.Select(m => m.GeometryCurve).ToList());
                if (laco == null || !Contem(laco, ponto)) continue;
                double area = Area(laco);
                if (area < melhorArea)
                {
                    melhorArea = area;
                    melhor = laco;
                }
            }
            return melhor;
        }

        private static List<XYZ> Encadear(List<Curve> curvas)
        {
            if (curvas.Count < 3) return null;
            var restantes = curvas.ToList();
            var pontos = new List<XYZ> { restantes[0].GetEndPoint(0) };
            XYZ atual = restantes[0].GetEndPoint(1);
            restantes.RemoveAt(0);
            while (restantes.Count > 0)
            {
                int i = restantes.FindIndex(c => c.GetEndPoint(0).DistanceTo(atual) < 1e-6 || c.GetEndPoint(1).DistanceTo(atual) < 1e-6);
                if (i < 0) return null;
                Curve c2 = restantes[i];
                restantes.RemoveAt(i);
                pontos.Add(atual);
                atual = c2.GetEndPoint(0).DistanceTo(atual) < 1e-6 ? c2.GetEndPoint(1) : c2.GetEndPoint(0);
            }
            return atual.DistanceTo(pontos[0]) < 1e-6 ? pontos : null;
        }

        private static bool Contem(List<XYZ> laco, UV p)
        {
            bool dentro = false;
            for (int i = 0, j = laco.Count - 1; i < laco.Count; j = i++)
            {
                XYZ a = laco[i], b = laco[j];
                if ((a.Y > p.V) != (b.Y > p.V) && p.U < (b.X - a.X) * (p.V - a.Y) / (b.Y - a.Y) + a.X) dentro = !dentro;
            }
            return dentro;
        }

        private static double Area(List<XYZ> laco)
        {
            double a = 0;
            for (int i = 0; i < laco.Count; i++)
            {
                XYZ p = laco[i], q = laco[(i + 1) % laco.Count];
                a += p.X * q.Y - q.X * p.Y;
            }
            return Math.Abs(a) / 2.0;
        }

        /// <summary>A tag of the first space tag type loaded; null when none is loaded, as Revit answers.</summary>
        public SpaceTag NewSpaceTag(Space space, UV point, View view)
        {
            if (space == null || doc.GetElement(space.Id) != space) throw new ArgumentException("The space does not exist in the given document.", "space");
            if (view == null || doc.GetElement(view.Id) != view) throw new ArgumentException("The view does not exist in the given document.", "view");
            if (point == null) throw new ArgumentNullException("point");
            FamilySymbol tipo = doc.TodosElementos().OfType<FamilySymbol>()
                .FirstOrDefault(s => s.CategoriasEtiquetadas != null && s.CategoriasEtiquetadas.Contains(BuiltInCategory.OST_MEPSpaces));
            if (tipo == null) return null;
            Level nivel = doc.GetElement(space.LevelId) as Level;
            var tag = new SpaceTag { EspacoId = space.Id, TipoId = tipo.Id, CategoriaInterna = tipo.Category, VistaDonaId = view.Id };
            tag.Location = new LocationPoint(new XYZ(point.U, point.V, nivel != null ? nivel.Elevation : 0.0));
            return (SpaceTag)doc.Adicionar(tag);
        }
    }
}
