// Stands in for Autodesk's Revit API (RevitAPI.dll): elements, categories and locations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        private string nome = string.Empty;
        private Location local;
        private ElementId nivel = ElementId.InvalidElementId;
        private bool calculadosCriados;
        internal List<Parameter> parametros = new List<Parameter>();
        internal Dictionary<Guid, Entity> entidades = new Dictionary<Guid, Entity>();

        internal Element() { }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; internal set; } = string.Empty;
        public Document Document { get; internal set; }

        internal Category CategoriaInterna { get; set; }
        internal ElementId TipoId { get; set; } = ElementId.InvalidElementId;
        internal ElementId VistaDonaId { get; set; } = ElementId.InvalidElementId;
        internal BoundingBoxXYZ CaixaDeclarada { get; set; }

        public virtual string Name
        {
            get { return nome; }
            set
            {
                string antigo = nome;
                Alterar(() => nome = antigo);
                nome = value ?? string.Empty;
            }
        }

        public virtual Category Category { get { return CategoriaInterna; } }

        public ElementId LevelId
        {
            get { return nivel; }
            internal set { nivel = value ?? ElementId.InvalidElementId; }
        }

        public Location Location
        {
            get { return local; }
            internal set
            {
                local = value;
                if (value != null) value.Dono = this;
            }
        }

        internal void Alterar(Action desfazer)
        {
            if (Document != null) Document.RegistrarAlteracao(desfazer);
        }

        internal void DefinirNivel(ElementId novo)
        {
            ElementId antigo = nivel;
            Alterar(() => nivel = antigo);
            LevelId = novo;
        }

        // ---- parameters ----

        internal List<Parameter> TodosParametros()
        {
            if (!calculadosCriados && Document != null)
            {
                calculadosCriados = true;
                CriarParametrosCalculados();
            }
            if (Document != null) Document.ParameterBindings.CompletarParametros(this);
            return parametros;
        }

        /// <summary>Built-in parameters whose value Revit derives from the element itself.</summary>
        internal virtual void CriarParametrosCalculados()
        {
            if (Location is LocationCurve)
                AdicionarCalculado(BuiltInParameter.CURVE_ELEM_LENGTH, () => ((LocationCurve)Location).Curve.Length);
        }

        internal Parameter AdicionarCalculado(BuiltInParameter bip, Func<object> calculo, Action<object> definir = null)
        {
            parametros.RemoveAll(x => ((InternalDefinition)x.Definition).BuiltInParameter == bip);
            var info = ParametrosInternos.Obter(bip);
            var p = new Parameter(this, ParametrosInternos.Definicao(bip, Document), info.Tipo) { Calculo = calculo, AoDefinir = definir };
            parametros.Add(p);
            return p;
        }

        internal Parameter AdicionarParametro(InternalDefinition definicao, StorageType tipo, object valor, bool somenteLeitura = false)
        {
            TodosParametros();
            Parameter p = parametros.FirstOrDefault(x => MesmaDefinicao(x.Definition, definicao));
            if (p == null)
            {
                p = new Parameter(this, definicao, tipo) { SomenteLeitura = somenteLeitura };
                parametros.Add(p);
            }
            if (p.AoDefinir != null) p.AoDefinir(valor);
            else if (p.Calculo == null) p.DefinirInterno(valor);
            return p;
        }

        internal static bool MesmaDefinicao(Definition a, Definition b)
        {
            if (ReferenceEquals(a, b)) return true;
            var ia = a as InternalDefinition;
            var ib = b as InternalDefinition;
            if (ia != null && ib != null)
            {
                if (ia.GuidCompartilhado.HasValue || ib.GuidCompartilhado.HasValue) return ia.GuidCompartilhado == ib.GuidCompartilhado;
                if (ia.BuiltInParameter != BuiltInParameter.INVALID || ib.BuiltInParameter != BuiltInParameter.INVALID) return ia.BuiltInParameter == ib.BuiltInParameter;
                return ia.Id == ib.Id && ia.Name == ib.Name;
            }
            var ea = a as ExternalDefinition ?? b as ExternalDefinition;
            var oi = (ia ?? ib);
            return ea != null && oi != null && oi.GuidCompartilhado == ea.GUID;
        }

        public ParameterSet Parameters { get { return new ParameterSet(TodosParametros().ToList()); } }

        public Parameter LookupParameter(string name)
        {
            return TodosParametros().FirstOrDefault(p => p.Definition.Name == name);
        }

        public IList<Parameter> GetParameters(string name)
        {
            return TodosParametros().Where(p => p.Definition.Name == name).ToList();
        }

        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            return TodosParametros().FirstOrDefault(p => ((InternalDefinition)p.Definition).BuiltInParameter == parameterId
                && parameterId != BuiltInParameter.INVALID);
        }

        public Parameter get_Parameter(Guid guid)
        {
            return TodosParametros().FirstOrDefault(p => ((InternalDefinition)p.Definition).GuidCompartilhado == guid);
        }

        public Parameter get_Parameter(Definition parameterDefinition)
        {
            if (parameterDefinition == null) throw new ArgumentNullException("parameterDefinition");
            return TodosParametros().FirstOrDefault(p => MesmaDefinicao(p.Definition, parameterDefinition));
        }

        // ---- type ----

        public ElementId GetTypeId() { return TipoId; }

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            Element tipo = Document.GetElement(typeId);
            if (!(tipo is ElementType)) throw new ArgumentException("The element type id is not valid.", "typeId");
            ElementId antigo = TipoId;
            Alterar(() => TipoId = antigo);
            TipoId = typeId;
            return Id;
        }

        public IList<ElementId> GetDependentElements(ElementFilter filter)
        {
            var ids = new List<ElementId>();
            foreach (Element e in Document.TodosElementos())
                if (e.DependeDe(this) && (filter == null || filter.Aceita(e))) ids.Add(e.Id);
            return ids;
        }

        internal virtual bool DependeDe(Element outro) { return false; }

        // ---- extensible storage ----

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new ArgumentNullException("schema");
            Entity e;
            return entidades.TryGetValue(schema.GUID, out e) ? e.Copiar() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new ArgumentException("The entity is not valid.", "entity");
            Guid g = entity.Schema.GUID;
            Entity antiga;
            bool tinha = entidades.TryGetValue(g, out antiga);
            Alterar(() => { if (tinha) entidades[g] = antiga; else entidades.Remove(g); });
            entidades[g] = entity.Copiar();
        }

        public bool DeleteEntity(Schema schema)
        {
            Entity antiga;
            if (schema == null || !entidades.TryGetValue(schema.GUID, out antiga)) return false;
            Guid g = schema.GUID;
            Alterar(() => entidades[g] = antiga);
            return entidades.Remove(g);
        }

        // ---- geometry ----

        public BoundingBoxXYZ get_BoundingBox(View view)
        {
            // The view argument is ignored here. Without a declared box, the result comes only
            // from the location's end points or its single point, which gives a flat or zero-size
            // box. Revit bounds the element's whole geometry and can answer differently, or with
            // null, for a given view.
            BoundingBoxXYZ b = CaixaDeclarada ?? CaixaCalculada();
            return b == null ? null : new BoundingBoxXYZ(b.Min, b.Max);
        }

        internal virtual BoundingBoxXYZ CaixaCalculada()
        {
            var lc = Location as LocationCurve;
            if (lc != null) return BoundingBoxXYZ.DePontos(new[] { lc.Curve.GetEndPoint(0), lc.Curve.GetEndPoint(1) });
            var lp = Location as LocationPoint;
            if (lp != null) return new BoundingBoxXYZ(lp.Point, lp.Point);
            return null;
        }

        internal virtual Element CopiarParaTipo()
        {
            var c = (Element)MemberwiseClone();
            c.Id = ElementId.InvalidElementId;
            c.Document = null;
            c.calculadosCriados = false;
            c.parametros = new List<Parameter>();
            foreach (Parameter p in parametros.Where(x => x.Calculo == null))
                c.AdicionarParametro((InternalDefinition)p.Definition, p.StorageType, p.ValorBruto, p.SomenteLeitura);
            c.entidades = entidades.ToDictionary(kv => kv.Key, kv => kv.Value.Copiar());
            return c;
        }
    }

    public partial class ElementType : Element
    {
        internal ElementType() { }

        internal string NomeFamilia { get; set; } = string.Empty;

        public virtual string FamilyName { get { return NomeFamilia; } }

        internal override void CriarParametrosCalculados()
        {
            base.CriarParametrosCalculados();
            AdicionarCalculado(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, () => FamilyName);
        }

        public ElementType Duplicate(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("The name is empty.", "name");
            if (Document.TodosElementos().OfType<ElementType>().Any(t => t.GetType() == GetType() && t.FamilyName == FamilyName && t.Name == name))
                throw new ArgumentException("The name \"" + name + "\" is already in use.", "name");
            var copia = (ElementType)CopiarParaTipo();
            copia.Name = name;
            return (ElementType)Document.Adicionar(copia);
        }
    }

    // ---- categories ----

    public partial class Category
    {
        internal Category(BuiltInCategory bic, string nome)
        {
            BuiltInCategory = bic;
            Name = nome;
            Id = new ElementId(bic);
        }

        internal BuiltInCategory BuiltInCategory { get; private set; }
        public ElementId Id { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Every category answers true in this stub, while Revit reports false for categories that
        /// cannot take bound parameters.
        /// </summary>
        public bool AllowsBoundParameters { get { return true; } }

        public static Category GetCategory(Document document, BuiltInCategory categoryId)
        {
            return document.Settings.Categories.get_Item(categoryId);
        }

        public static Category GetCategory(Document document, ElementId categoryId)
        {
            if (categoryId == null) return null;
            return document.Settings.Categories.get_Item((BuiltInCategory)categoryId.Value);
        }

        /// <summary>
        /// Only the categories listed here exist in this stub, so asking for any other built-in
        /// category gives null, while a Revit document holds many more categories.
        /// </summary>
        internal static readonly Dictionary<BuiltInCategory, string> Nomes = new Dictionary<BuiltInCategory, string>
        {
            { BuiltInCategory.OST_CableTray, "Cable Trays" },
            { BuiltInCategory.OST_CableTrayFitting, "Cable Tray Fittings" },
            { BuiltInCategory.OST_CommunicationDevices, "Communication Devices" },
            { BuiltInCategory.OST_Conduit, "Conduits" },
            { BuiltInCategory.OST_ConduitFitting, "Conduit Fittings" },
            { BuiltInCategory.OST_ConduitTags, "Conduit Tags" },
            { BuiltInCategory.OST_DataDevices, "Data Devices" },
            { BuiltInCategory.OST_Doors, "Doors" },
            { BuiltInCategory.OST_DuctCurves, "Ducts" },
            { BuiltInCategory.OST_ElectricalCircuit, "Electrical Circuits" },
            { BuiltInCategory.OST_ElectricalDevices, "Electrical Devices" },
            { BuiltInCategory.OST_ElectricalEquipment, "Electrical Equipment" },
            { BuiltInCategory.OST_ElectricalFixtures, "Electrical Fixtures" },
            { BuiltInCategory.OST_FabricationContainmentTags, "MEP Fabrication Containment Tags" },
            { BuiltInCategory.OST_FabricationHangerTags, "MEP Fabrication Hanger Tags" },
            { BuiltInCategory.OST_FireAlarmDevices, "Fire Alarm Devices" },
            { BuiltInCategory.OST_GenericAnnotation, "Generic Annotations" },
            { BuiltInCategory.OST_GenericModel, "Generic Models" },
            { BuiltInCategory.OST_LightingDevices, "Lighting Devices" },
            { BuiltInCategory.OST_LightingFixtures, "Lighting Fixtures" },
            { BuiltInCategory.OST_MEPSpaces, "Spaces" },
            { BuiltInCategory.OST_NurseCallDevices, "Nurse Call Devices" },
            { BuiltInCategory.OST_PipeCurves, "Pipes" },
            { BuiltInCategory.OST_Rooms, "Rooms" },
            { BuiltInCategory.OST_SecurityDevices, "Security Devices" },
            { BuiltInCategory.OST_SwitchSystem, "Switch System" },
            { BuiltInCategory.OST_TelephoneDevices, "Telephone Devices" },
            { BuiltInCategory.OST_Windows, "Windows" },
        };
    }

    public partial class Categories : IEnumerable
    {
        private readonly Dictionary<BuiltInCategory, Category> itens = new Dictionary<BuiltInCategory, Category>();

        internal Categories()
        {
            foreach (var kv in Category.Nomes) itens[kv.Key] = new Category(kv.Key, kv.Value);
        }

        public Category get_Item(BuiltInCategory categoryId)
        {
            Category c;
            return itens.TryGetValue(categoryId, out c) ? c : null;
        }

        public Category get_Item(string name)
        {
            return itens.Values.FirstOrDefault(c => c.Name == name);
        }

        public IEnumerator GetEnumerator() { return itens.Values.GetEnumerator(); }
    }

    public partial class Settings
    {
        internal Settings() { Categories = new Categories(); }

        public Categories Categories { get; private set; }
    }

    public partial class CategorySet : IEnumerable
    {
        internal readonly List<Category> itens = new List<Category>();

        internal CategorySet() { }

        public int Size { get { return itens.Count; } }

        public bool Insert(Category item)
        {
            if (item == null || itens.Any(c => c.Id == item.Id)) return false;
            itens.Add(item);
            return true;
        }

        internal bool Contem(Category c) { return c != null && itens.Any(x => x.Id == c.Id); }

        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
    }

    public partial class ElementSet : IEnumerable
    {
        private readonly List<Element> itens = new List<Element>();

        public ElementSet() { }

        public bool IsEmpty { get { return itens.Count == 0; } }
        public int Size { get { return itens.Count; } }

        public bool Insert(Element item)
        {
            if (item == null || itens.Any(e => e.Id == item.Id)) return false;
            itens.Add(item);
            return true;
        }

        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
    }

    public partial class Reference
    {
        public Reference(Element element)
        {
            if (element == null) throw new ArgumentNullException("element");
            ElementId = element.Id;
        }

        internal Reference(ElementId id, XYZ ponto)
        {
            ElementId = id;
            GlobalPoint = ponto;
        }

        public ElementId ElementId { get; private set; }
        public XYZ GlobalPoint { get; private set; }
    }

    // ---- locations ----

    public partial class Location
    {
        internal Location() { }

        internal Element Dono { get; set; }

        public virtual bool Rotate(Line axis, double angle) { return false; }

        /// <summary>
        /// Turns the point about a vertical line through the axis's first end point, in the XY
        /// plane only, whatever direction the axis has. Revit rotates about the axis as given.
        /// </summary>
        internal static XYZ Girar(XYZ p, Line eixo, double angulo)
        {
            XYZ o = eixo.GetEndPoint(0);
            XYZ v = p - o;
            double c = Math.Cos(angulo), s = Math.Sin(angulo);
            return o + new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }

        internal static XYZ GirarVetor(XYZ v, double angulo)
        {
            double c = Math.Cos(angulo), s = Math.Sin(angulo);
            return new XYZ(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
        }
    }

    public partial class LocationPoint : Location
    {
        private XYZ ponto;

        internal LocationPoint(XYZ ponto) { this.ponto = ponto; }

        public XYZ Point
        {
            get { return ponto; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                XYZ antigo = ponto;
                if (Dono != null) Dono.Alterar(() => ponto = antigo);
                ponto = value;
            }
        }

        public double Rotation { get; internal set; }

        public override bool Rotate(Line axis, double angle)
        {
            XYZ antigo = ponto;
            double rot = Rotation;
            var fi = Dono as FamilyInstance;
            XYZ mao = fi != null ? fi.HandOrientation : null, frente = fi != null ? fi.FacingOrientation : null;
            if (Dono != null) Dono.Alterar(() =>
            {
                ponto = antigo;
                Rotation = rot;
                if (fi != null) { fi.HandOrientation = mao; fi.FacingOrientation = frente; }
            });
            ponto = Girar(ponto, axis, angle);
            Rotation = rot + angle;
            if (fi != null)
            {
                fi.HandOrientation = GirarVetor(mao, angle);
                fi.FacingOrientation = GirarVetor(frente, angle);
            }
            return true;
        }
    }

    public partial class LocationCurve : Location
    {
        private Curve curva;

        internal LocationCurve(Curve curva) { this.curva = curva; }

        public Curve Curve
        {
            get { return curva; }
            set
            {
                if (value == null) throw new ArgumentNullException("value");
                Curve antiga = curva;
                if (Dono != null) Dono.Alterar(() => curva = antiga);
                curva = value;
            }
        }

        public override bool Rotate(Line axis, double angle)
        {
            // The rotated location is always rebuilt as a straight Line through the two turned end
            // points, so an arc or other curve loses its shape, unlike Revit.
            Curve = Line.CreateBound(Girar(curva.GetEndPoint(0), axis, angle), Girar(curva.GetEndPoint(1), axis, angle));
            return true;
        }
    }

    public static partial class ElementTransformUtils
    {
        public static void MoveElement(Document document, ElementId elementToMove, XYZ translation)
        {
            Element e = document.GetElement(elementToMove);
            if (e == null) throw new ArgumentException("The element does not exist in the document.", "elementToMove");
            // Only point- and curve-located elements can move here. A curve comes back as a
            // straight Line between its shifted end points, so an arc loses its shape, while Revit
            // moves the element's geometry intact.
            var lp = e.Location as LocationPoint;
            var lc = e.Location as LocationCurve;
            if (lp != null) lp.Point = lp.Point + translation;
            else if (lc != null) lc.Curve = Line.CreateBound(lc.Curve.GetEndPoint(0) + translation, lc.Curve.GetEndPoint(1) + translation);
            else throw new ArgumentException("The element cannot be moved.", "elementToMove");
        }

        public static void RotateElement(Document document, ElementId elementToRotate, Line axis, double angle)
        {
            Element e = document.GetElement(elementToRotate);
            if (e == null) throw new ArgumentException("The element does not exist in the document.", "elementToRotate");
            if (e.Location == null || !e.Location.Rotate(axis, angle)) throw new ArgumentException("The element cannot be rotated.", "elementToRotate");
        }
    }
}
