// Stands in for Autodesk's Revit API (RevitAPI.dll): the Autodesk.Revit.Creation namespace.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    public partial class Application
    {
        internal Application() { }

        public CategorySet NewCategorySet() { return new CategorySet(); }

        public InstanceBinding NewInstanceBinding(CategorySet categorySet) { return new InstanceBinding(categorySet); }

        public TypeBinding NewTypeBinding(CategorySet categorySet) { return new TypeBinding(categorySet); }
    }

    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document doc;

        internal Document(Autodesk.Revit.DB.Document doc) { this.doc = doc; }

        /// <summary>A view-specific instance (detail item or annotation) placed in the view.</summary>
        public FamilyInstance NewFamilyInstance(XYZ origin, FamilySymbol symbol, View specView)
        {
            if (specView == null) throw new ArgumentNullException("specView");
            FamilyInstance fi = Nova(origin, symbol, ElementId.InvalidElementId);
            fi.VistaDonaId = specView.Id;
            return (FamilyInstance)doc.Adicionar(fi);
        }

        /// <summary>A detail curve owned by the view.</summary>
        public DetailCurve NewDetailCurve(View view, Curve geometryCurve)
        {
            if (view == null) throw new ArgumentNullException("view");
            if (geometryCurve == null) throw new ArgumentNullException("geometryCurve");
            if (view is ViewSchedule || view.IsTemplate) throw new ArgumentException("Detail curves can't be drawn in this view.", "view");
            var curva = new DetailCurve { GeometryCurve = geometryCurve, VistaDonaId = view.Id };
            curva.Location = new LocationCurve(geometryCurve);
            return (DetailCurve)doc.Adicionar(curva);
        }

        /// <summary>
        /// In this stub, structuralType is ignored and the instance gets no level. Revit uses the
        /// argument to set the instance's structural type.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType)
        {
            return (FamilyInstance)doc.Adicionar(Nova(location, symbol, ElementId.InvalidElementId));
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            if (level == null) throw new ArgumentNullException("level");
            return (FamilyInstance)doc.Adicionar(Nova(location, symbol, level.Id));
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType)
        {
            if (host == null) throw new ArgumentNullException("host");
            FamilyInstance fi = Nova(location, symbol, host.LevelId);
            fi.HostId = host.Id;
            return (FamilyInstance)doc.Adicionar(fi);
        }

        private FamilyInstance Nova(XYZ local, FamilySymbol simbolo, ElementId nivel)
        {
            if (local == null) throw new ArgumentNullException("location");
            if (simbolo == null) throw new ArgumentNullException("symbol");
            if (simbolo.Document != doc) throw new ArgumentException("The symbol does not belong to the document.", "symbol");
            if (!simbolo.IsActive) throw new ArgumentException("The symbol is not active.", "symbol");
            var fi = new FamilyInstance
            {
                TipoId = simbolo.Id,
                CategoriaInterna = simbolo.Category,
                LevelId = nivel,
                Location = new LocationPoint(local),
            };
            fi.Name = simbolo.Name;
            foreach (Connector.Modelo m in simbolo.ModelosConectores) Carregador.AdicionarConector(fi, m);
            return fi;
        }

        /// <summary>An elbow of the first fitting type of the curves' category where the two connectors meet, connected to both.</summary>
        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2)
        {
            if (connector1 == null || connector2 == null) throw new ArgumentNullException(connector1 == null ? "connector1" : "connector2");
            if (connector1.IsConnected || connector2.IsConnected) throw new InvalidOperationException("The connectors are already connected.");
            // Here any curve other than a cable tray gets a conduit fitting, using the first
            // loaded type of that category. Revit takes the elbow type from the curves' own type
            // settings and gives ducts and pipes their own fittings.
            BuiltInCategory cat = connector1.Owner.Category != null && connector1.Owner.Category.BuiltInCategory == BuiltInCategory.OST_CableTray
                ? BuiltInCategory.OST_CableTrayFitting : BuiltInCategory.OST_ConduitFitting;
            FamilySymbol tipo = doc.TodosElementos().OfType<FamilySymbol>().FirstOrDefault(s => s.Category != null && s.Category.BuiltInCategory == cat);
            if (tipo == null) throw new InvalidOperationException("Failed to insert elbow: no fitting type is loaded.");
            // The stub puts the elbow at the midpoint of the two connector origins and leaves both
            // curves at their length. Revit places the elbow where the curves meet and trims them
            // to its ends.
            XYZ ponto = (connector1.Origin + connector2.Origin) / 2.0;
            var fi = new FamilyInstance
            {
                TipoId = tipo.Id,
                CategoriaInterna = tipo.Category,
                LevelId = connector1.Owner.LevelId,
                Location = new LocationPoint(ponto),
                Name = tipo.Name,
            };
            foreach (Connector c in new[] { connector1, connector2 })
                Carregador.AdicionarConector(fi, new Connector.Modelo { Dominio = c.Domain, Forma = c.Shape, Origem = c.Origin - ponto, Direcao = c.CoordinateSystem.BasisZ.Negate() });
            doc.Adicionar(fi);
            fi.Conectores[0].ConnectTo(connector1);
            fi.Conectores[1].ConnectTo(connector2);
            return fi;
        }

        public ModelCurveArray NewSpaceBoundaryLines(SketchPlane sketchPlane, CurveArray curves, View view)
        {
            if (sketchPlane == null || doc.GetElement(sketchPlane.Id) != sketchPlane) throw new ArgumentException("The sketch plane does not exist in the given document.", "sketchPlane");
            if (view == null || doc.GetElement(view.Id) != view) throw new ArgumentException("The view does not exist in the given document.", "view");
            if (curves == null) throw new ArgumentNullException("curves");
            var resultado = new ModelCurveArray();
            foreach (Curve c in curves)
            {
                var linha = new ModelCurve { GeometryCurve = c, SketchPlane = sketchPlane };
                linha.Location = new LocationCurve(c);
                resultado.Append((ModelCurve)doc.Adicionar(linha));
            }
            return resultado;
        }

        /// <summary>A space whose boundary is the smallest closed loop of space separation lines, drawn on its level,
        /// around its point; with none it is placed but not enclosed (no area), as in Revit.</summary>
        public Space NewSpace(Level level, UV point)
        {
            if (level == null) throw new ArgumentNullException("level");
            if (point == null) throw new ArgumentNullException("point");
            var espaco = new Space();
            espaco.Numero = (doc.TodosElementos().Count(x => x is Space) + 1).ToString();
            espaco.NomeProprio = "Space";
            espaco.LevelId = level.Id;
            espaco.CategoriaInterna = doc.Settings.Categories.get_Item(BuiltInCategory.OST_MEPSpaces);
            espaco.Location = new LocationPoint(new XYZ(point.U, point.V, level.Elevation));
            // In this stub only separation lines at the level's elevation can bound the space.
            // Revit also bounds spaces by walls and other room-bounding elements.
            espaco.Contorno = ContornoEm(level.Elevation, point) ?? new List<XYZ>();
            doc.Adicionar(espaco);
            return espaco;
        }

        /// <summary>The smallest closed loop, among all the separation lines on that level, that holds the point.</summary>
        private List<XYZ> ContornoEm(double elevacao, UV ponto)
        {
            List<XYZ> melhor = null;
            double melhorArea = double.MaxValue;
            List<Curve> curvas = doc.TodosElementos().OfType<ModelCurve>()
                .Where(m => m.SketchPlane != null && Math.Abs(m.SketchPlane.GetPlane().Origin.Z - elevacao) < 1e-6)
                .Select(m => m.GeometryCurve).ToList();
            foreach (List<XYZ> laco in Lacos(curvas))
            {
                if (!Contem(laco, ponto)) continue;
                double area = Area(laco);
                if (area < melhorArea)
                {
                    melhorArea = area;
                    melhor = laco;
                }
            }
            return melhor;
        }

        /// <summary>The faces of the plan graph the lines make: from each directed line, take at its end the first line met
        /// turning counter-clockwise from the way back (the way back itself only at a dead end), until back at the start.</summary>
        private static List<List<XYZ>> Lacos(List<Curve> curvas)
        {
            var nos = new List<XYZ>();
            Func<XYZ, int> no = p =>
            {
                int k = nos.FindIndex(q => q.DistanceTo(p) < 1e-6);
                if (k < 0) { nos.Add(p); k = nos.Count - 1; }
                return k;
            };
            var arestas = curvas.Select(c => Tuple.Create(no(c.GetEndPoint(0)), no(c.GetEndPoint(1))))
                .SelectMany(a => new[] { a, Tuple.Create(a.Item2, a.Item1) }).Distinct().ToList();
            var usadas = new HashSet<Tuple<int, int>>();
            var lacos = new List<List<XYZ>>();
            foreach (var inicio in arestas)
            {
                var laco = new List<XYZ>();
                var e = inicio;
                while (e != null && usadas.Add(e))
                {
                    laco.Add(nos[e.Item1]);
                    XYZ u = nos[e.Item1], v = nos[e.Item2];
                    double volta = Math.Atan2(u.Y - v.Y, u.X - v.X);
                    Tuple<int, int> proxima = null;
                    double menor = double.MaxValue;
                    foreach (var f in arestas.Where(f => f.Item1 == e.Item2))
                    {
                        double d = Math.Atan2(nos[f.Item2].Y - v.Y, nos[f.Item2].X - v.X) - volta;
                        while (d <= 0) d += 2 * Math.PI;
                        if (d < menor) { menor = d; proxima = f; }
                    }
                    e = proxima;
                }
                if (e != null && e.Equals(inicio) && laco.Count >= 3) lacos.Add(laco);
            }
            return lacos;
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
