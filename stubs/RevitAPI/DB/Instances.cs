// Stands in for Autodesk's Revit API (RevitAPI.dll): families, instances, levels and other element classes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public partial class Family : Element
    {
        internal Family() { }

        public ISet<ElementId> GetFamilySymbolIds()
        {
            return new HashSet<ElementId>(Document.TodosElementos().OfType<FamilySymbol>().Where(s => s.FamiliaId == Id).Select(s => s.Id));
        }
    }

    public partial class FamilySymbol : ElementType
    {
        private bool ativo;

        internal FamilySymbol() { }

        internal ElementId FamiliaId { get; set; } = ElementId.InvalidElementId;

        /// <summary>Connectors of the family, relative to an instance's origin; each instance gets a copy.</summary>
        internal List<Connector.Modelo> ModelosConectores { get; set; } = new List<Connector.Modelo>();

        /// <summary>Categories a tag type can tag (null: not a tag type; empty: a multi-category tag).</summary>
        internal List<BuiltInCategory> CategoriasEtiquetadas { get; set; }

        public Family Family { get { return Document != null ? Document.GetElement(FamiliaId) as Family : null; } }

        public override string FamilyName { get { return Family != null ? Family.Name : base.FamilyName; } }

        public bool IsActive { get { return ativo; } internal set { ativo = value; } }

        public void Activate()
        {
            if (ativo) return;
            Alterar(() => ativo = false);
            ativo = true;
        }

        /// <summary>The stand-in's families carry no preview image.</summary>
        public System.Drawing.Bitmap GetPreviewImage(System.Drawing.Size size) { return null; }
    }

    public partial class Instance : Element
    {
        internal Instance() { }

        public virtual Transform GetTotalTransform() { return Transform.Identity; }
    }

    public partial class FamilyInstance : Instance
    {
        private MEPModel mep;

        internal FamilyInstance() { }

        internal ElementId HostId { get; set; } = ElementId.InvalidElementId;
        internal ElementId SuperId { get; set; } = ElementId.InvalidElementId;
        internal List<Connector> Conectores { get; set; } = new List<Connector>();

        public XYZ FacingOrientation { get; internal set; } = XYZ.BasisY;
        public XYZ HandOrientation { get; internal set; } = XYZ.BasisX;

        public FamilySymbol Symbol
        {
            get { return Document != null ? Document.GetElement(TipoId) as FamilySymbol : null; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                ChangeTypeId(value.Id);
            }
        }

        /// <summary>As in Revit, an instance reads with the name of its type.</summary>
        public override string Name
        {
            get { return Symbol != null ? Symbol.Name : base.Name; }
            set { base.Name = value; }
        }

        public Element Host { get { return Document != null ? Document.GetElement(HostId) : null; } }
        public FamilyInstance SuperComponent { get { return Document != null ? Document.GetElement(SuperId) as FamilyInstance : null; } }

        public ICollection<ElementId> GetSubComponentIds()
        {
            return Document.TodosElementos().OfType<FamilyInstance>().Where(f => f.SuperId == Id).Select(f => f.Id).ToList();
        }

        internal override bool DependeDe(Element outro) { return SuperId == outro.Id; }

        public MEPModel MEPModel
        {
            get
            {
                if (mep == null && (Conectores.Count > 0 || MEPModel.CategoriaMep(Category))) mep = new MEPModel(this);
                return mep;
            }
        }

        public override Transform GetTotalTransform()
        {
            var lp = Location as LocationPoint;
            XYZ o = lp != null ? lp.Point : XYZ.Zero;
            return new Transform(o, HandOrientation, FacingOrientation, XYZ.BasisZ);
        }

        internal override void CriarParametrosCalculados()
        {
            base.CriarParametrosCalculados();
            Action<object> nivel = v => DefinirNivel((ElementId)v);
            AdicionarCalculado(BuiltInParameter.FAMILY_LEVEL_PARAM, () => LevelId, nivel);
            AdicionarCalculado(BuiltInParameter.SCHEDULE_LEVEL_PARAM, () => LevelId, nivel);
            AdicionarCalculado(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, () => LevelId, nivel);
            if (Location is LocationPoint)
                AdicionarCalculado(BuiltInParameter.INSTANCE_ELEVATION_PARAM, () => ((LocationPoint)Location).Point.Z - ElevacaoDoNivel(), v =>
                {
                    XYZ p = ((LocationPoint)Location).Point;
                    ((LocationPoint)Location).Point = new XYZ(p.X, p.Y, ElevacaoDoNivel() + (double)v);
                });
            // as in Revit, an electrical element shows the number and the panel of the circuits it is in (read-only)
            if (Conectores.Any(c => c.Domain == Domain.DomainElectrical))
            {
                AdicionarCalculado(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER, () => DosCircuitos(s => s.CircuitNumber));
                AdicionarCalculado(BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM, () => DosCircuitos(s => s.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM).AsString()));
            }
        }

        private string DosCircuitos(Func<Electrical.ElectricalSystem, string> valor)
        {
            return string.Join(", ", Document.TodosElementos().OfType<Electrical.ElectricalSystem>().Where(s => s.Membros.Contains(Id))
                .OrderBy(s => s.Id.Value).Select(valor).Distinct());
        }

        internal double ElevacaoDoNivel()
        {
            Level n = Document != null ? Document.GetElement(LevelId) as Level : null;
            return n != null ? n.Elevation : 0.0;
        }

        internal override BoundingBoxXYZ CaixaCalculada()
        {
            var lp = Location as LocationPoint;
            if (lp == null) return base.CaixaCalculada();
            return BoundingBoxXYZ.DePontos(new[] { lp.Point }.Concat(Conectores.Select(c => c.Origin)));
        }
    }

    public partial class Level : Element
    {
        private double elevacao;

        internal Level() { }

        public double Elevation
        {
            get { return elevacao; }
            set
            {
                double antiga = elevacao;
                Alterar(() => elevacao = antiga);
                elevacao = value;
            }
        }
    }

    public partial class ProjectInfo : Element
    {
        internal ProjectInfo() { }
    }

    public partial class Wall : Element
    {
        internal Wall() { }
    }

    public partial class Phase : Element
    {
        internal Phase() { }
    }

    public partial class FillPatternElement : Element
    {
        internal FillPatternElement() { }
    }

    public partial class TextNote : Element
    {
        internal TextNote() { }
    }

    public partial class TextNoteType : ElementType
    {
        internal TextNoteType() { }
    }

    public partial class CurveElement : Element
    {
        internal CurveElement() { }
    }

    public partial class RevitLinkInstance : Instance
    {
        private Document vinculado;

        internal RevitLinkInstance() { }

        internal string Caminho { get; set; }
        internal Transform Transformacao { get; set; } = Transform.Identity;

        public Document GetLinkDocument()
        {
            if (vinculado == null && !string.IsNullOrEmpty(Caminho) && System.IO.File.Exists(Caminho))
                vinculado = Document.Application.OpenDocumentFile(Caminho);
            return vinculado;
        }

        public override Transform GetTotalTransform() { return new Transform(Transformacao); }
    }

    public partial class DirectShape : Element
    {
        private IList<GeometryObject> forma = new List<GeometryObject>();

        internal DirectShape() { }

        public string ApplicationId { get; set; } = string.Empty;
        public string ApplicationDataId { get; set; } = string.Empty;

        public static DirectShape CreateElement(Document document, ElementId categoryId)
        {
            Category c = Category.GetCategory(document, categoryId);
            if (c == null) throw new ArgumentException("The category id is not valid for a DirectShape.", "categoryId");
            return (DirectShape)document.Adicionar(new DirectShape { CategoriaInterna = c });
        }

        public void SetShape(IList<GeometryObject> shape)
        {
            if (shape == null) throw new ArgumentNullException("shape");
            IList<GeometryObject> antiga = forma;
            Alterar(() => forma = antiga);
            forma = shape.ToList();
        }

        internal override BoundingBoxXYZ CaixaCalculada()
        {
            var pontos = new List<XYZ>();
            foreach (Solid s in forma.OfType<Solid>())
                foreach (CurveLoop l in s.Perfis)
                    foreach (Curve c in l)
                        for (int i = 0; i < 2; i++)
                        {
                            pontos.Add(c.GetEndPoint(i));
                            pontos.Add(c.GetEndPoint(i) + s.Direcao * s.Distancia);
                        }
            return BoundingBoxXYZ.DePontos(pontos);
        }
    }

    public partial class IndependentTag : Element
    {
        private XYZ cabeca;
        private bool temChamada;
        private LeaderEndCondition fimChamada = LeaderEndCondition.Attached;
        private TagOrientation orientacao;
        internal List<Reference> Referencias = new List<Reference>();
        internal Dictionary<ElementId, XYZ> FinsChamada = new Dictionary<ElementId, XYZ>();
        internal Dictionary<ElementId, XYZ> CotovelosChamada = new Dictionary<ElementId, XYZ>();

        internal IndependentTag() { }

        public static IndependentTag Create(Document document, ElementId symbolId, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagOrientation tagOrientation, XYZ pnt)
        {
            FamilySymbol tipo = document.GetElement(symbolId) as FamilySymbol;
            if (tipo == null || tipo.CategoriasEtiquetadas == null) throw new ArgumentException("The symbol id is not a tag type.", "symbolId");
            return Criar(document, tipo, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader, TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            if (referenceToTag == null) throw new ArgumentNullException("referenceToTag");
            Element alvo = document.GetElement(referenceToTag.ElementId);
            if (alvo == null) throw new ArgumentException("The reference does not refer to an element of the document.", "referenceToTag");
            BuiltInCategory cat = alvo.Category != null ? alvo.Category.BuiltInCategory : BuiltInCategory.INVALID;
            FamilySymbol tipo = document.TodosElementos().OfType<FamilySymbol>().FirstOrDefault(s => s.CategoriasEtiquetadas != null
                && (tagMode == TagMode.TM_ADDBY_MULTICATEGORY ? s.CategoriasEtiquetadas.Count == 0 : s.CategoriasEtiquetadas.Contains(cat)));
            if (tipo == null) throw new InvalidOperationException("There is no tag type loaded for this element's category.");
            return Criar(document, tipo, ownerDBViewId, referenceToTag, addLeader, tagOrientation, pnt);
        }

        private static IndependentTag Criar(Document document, FamilySymbol tipo, ElementId vista, Reference referencia, bool chamada, TagOrientation orientacao, XYZ ponto)
        {
            if (referencia == null) throw new ArgumentNullException("referenceToTag");
            if (!(document.GetElement(vista) is View)) throw new ArgumentException("The owner view is not a view of the document.", "ownerDBViewId");
            if (document.GetElement(referencia.ElementId) == null) throw new ArgumentException("The reference does not refer to an element of the document.", "referenceToTag");
            var tag = new IndependentTag
            {
                TipoId = tipo.Id,
                CategoriaInterna = tipo.Category,
                VistaDonaId = vista,
                cabeca = ponto,
                temChamada = chamada,
                orientacao = orientacao,
            };
            tag.Referencias.Add(new Reference(referencia.ElementId, null));
            return (IndependentTag)document.Adicionar(tag);
        }

        internal override bool DependeDe(Element outro) { return Referencias.Any(r => r.ElementId == outro.Id); }

        public IList<Reference> GetTaggedReferences() { return Referencias.ToList(); }

        public XYZ TagHeadPosition
        {
            get { return cabeca; }
            set
            {
                XYZ antiga = cabeca;
                Alterar(() => cabeca = antiga);
                cabeca = value;
            }
        }

        public bool HasLeader
        {
            get { return temChamada; }
            set
            {
                bool antigo = temChamada;
                Alterar(() => temChamada = antigo);
                temChamada = value;
            }
        }

        public LeaderEndCondition LeaderEndCondition
        {
            get { return fimChamada; }
            set
            {
                if (!temChamada) throw new InvalidOperationException("The tag has no leader.");
                LeaderEndCondition antigo = fimChamada;
                Alterar(() => fimChamada = antigo);
                fimChamada = value;
            }
        }

        public TagOrientation TagOrientation
        {
            get { return orientacao; }
            set
            {
                TagOrientation antiga = orientacao;
                Alterar(() => orientacao = antiga);
                orientacao = value;
            }
        }

        public void SetLeaderEnd(Reference referenceTagged, XYZ pnt)
        {
            if (!temChamada || fimChamada != LeaderEndCondition.Free) throw new InvalidOperationException("The tag has no free leader end.");
            Ponto(FinsChamada, referenceTagged, pnt);
        }

        public void SetLeaderElbow(Reference referenceTagged, XYZ pnt)
        {
            if (!temChamada) throw new InvalidOperationException("The tag has no leader.");
            Ponto(CotovelosChamada, referenceTagged, pnt);
        }

        private void Ponto(Dictionary<ElementId, XYZ> mapa, Reference r, XYZ p)
        {
            if (r == null || !Referencias.Any(x => x.ElementId == r.ElementId)) throw new ArgumentException("The reference is not tagged by this tag.", "referenceTagged");
            XYZ antigo;
            bool tinha = mapa.TryGetValue(r.ElementId, out antigo);
            Alterar(() => { if (tinha) mapa[r.ElementId] = antigo; else mapa.Remove(r.ElementId); });
            mapa[r.ElementId] = p;
        }
    }

    public partial class SpatialElement : Element
    {
        internal SpatialElement() { }

        /// <summary>The boundary polygon of the space at its level, its height and its number.</summary>
        internal List<XYZ> Contorno { get; set; } = new List<XYZ>();
        internal double Altura { get; set; } = 3.0 / 0.3048;
        internal string Numero { get; set; } = string.Empty;
        internal string NomeProprio { get; set; } = string.Empty;

        public string Number { get { return Numero; } }

        /// <summary>As in Revit, the name of a room or space reads with its number.</summary>
        public override string Name
        {
            get { return (NomeProprio + " " + Numero).Trim(); }
            set
            {
                string antigo = NomeProprio;
                Alterar(() => NomeProprio = antigo);
                NomeProprio = value ?? string.Empty;
            }
        }

        public double Area
        {
            get
            {
                double a = 0;
                for (int i = 0; i < Contorno.Count; i++)
                {
                    XYZ p = Contorno[i], q = Contorno[(i + 1) % Contorno.Count];
                    a += p.X * q.Y - q.X * p.Y;
                }
                return Math.Abs(a) / 2.0;
            }
        }

        internal double Perimetro
        {
            get
            {
                double l = 0;
                for (int i = 0; i < Contorno.Count; i++) l += Contorno[i].DistanceTo(Contorno[(i + 1) % Contorno.Count]);
                return l;
            }
        }

        internal double ElevacaoBase
        {
            get
            {
                Level n = Document != null ? Document.GetElement(LevelId) as Level : null;
                return n != null ? n.Elevation : (Contorno.Count > 0 ? Contorno[0].Z : 0.0);
            }
        }

        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options)
        {
            var laco = new List<BoundarySegment>();
            double z = ElevacaoBase;
            for (int i = 0; i < Contorno.Count; i++)
            {
                XYZ p = Contorno[i], q = Contorno[(i + 1) % Contorno.Count];
                laco.Add(new BoundarySegment(Line.CreateBound(new XYZ(p.X, p.Y, z), new XYZ(q.X, q.Y, z)), ElementId.InvalidElementId));
            }
            return laco.Count == 0 ? new List<IList<BoundarySegment>>() : new List<IList<BoundarySegment>> { laco };
        }

        internal override void CriarParametrosCalculados()
        {
            base.CriarParametrosCalculados();
            AdicionarCalculado(BuiltInParameter.ROOM_NAME, () => NomeProprio, v => Name = (string)v);
            AdicionarCalculado(BuiltInParameter.ROOM_NUMBER, () => Numero, v =>
            {
                string antigo = Numero;
                Alterar(() => Numero = antigo);
                Numero = (string)v ?? string.Empty;
            });
            AdicionarCalculado(BuiltInParameter.ROOM_AREA, () => Area);
            AdicionarCalculado(BuiltInParameter.ROOM_PERIMETER, () => Perimetro);
            AdicionarCalculado(BuiltInParameter.ROOM_VOLUME, () => Area * Altura);
        }

        internal override BoundingBoxXYZ CaixaCalculada()
        {
            double z = ElevacaoBase;
            return BoundingBoxXYZ.DePontos(Contorno.Select(p => new XYZ(p.X, p.Y, z)).Concat(Contorno.Select(p => new XYZ(p.X, p.Y, z + Altura))));
        }

        internal bool ContemPonto(XYZ p)
        {
            double z = ElevacaoBase;
            if (p.Z < z - 1e-9 || p.Z > z + Altura + 1e-9 || Contorno.Count < 3) return false;
            bool dentro = false;
            for (int i = 0, j = Contorno.Count - 1; i < Contorno.Count; j = i++)
            {
                XYZ a = Contorno[i], b = Contorno[j];
                if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X) dentro = !dentro;
            }
            return dentro;
        }
    }

    public partial class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryOptions() { }

        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Space : SpatialElement
    {
        internal Space() { }

        public bool IsPointInSpace(XYZ point)
        {
            if (point == null) throw new ArgumentNullException("point");
            return ContemPonto(point);
        }
    }
}
