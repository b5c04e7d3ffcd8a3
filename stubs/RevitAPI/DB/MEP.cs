// Stands in for Autodesk's Revit API (RevitAPI.dll): connectors, MEP curves and systems.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Electrical;

namespace Autodesk.Revit.DB
{
    public partial class Connector
    {
        /// <summary>A connector as a family defines it, relative to the instance's origin and orientation.</summary>
        internal sealed class Modelo
        {
            internal Domain Dominio;
            internal ConnectorProfileType Forma = ConnectorProfileType.Round;
            internal XYZ Origem = XYZ.Zero;
            internal XYZ Direcao = XYZ.BasisZ;
            internal double Raio, Largura, Altura;
        }

        private readonly List<Connector> ligados = new List<Connector>();
        private readonly Func<XYZ> origem;
        private readonly Func<XYZ> direcao;

        internal Connector(Element dono, int indice, Domain dominio, ConnectorProfileType forma, Func<XYZ> origem, Func<XYZ> direcao)
        {
            Owner = dono;
            Indice = indice;
            Domain = dominio;
            Shape = forma;
            this.origem = origem;
            this.direcao = direcao;
        }

        internal int Indice { get; private set; }
        internal Func<double> Raio { get; set; }
        internal Func<double> Largura { get; set; }
        internal Func<double> AlturaSecao { get; set; }
        internal Action<double> DefinirRaio { get; set; }
        internal Action<double> DefinirLargura { get; set; }
        internal Action<double> DefinirAltura { get; set; }

        public Element Owner { get; private set; }
        public Domain Domain { get; private set; }
        public ConnectorProfileType Shape { get; private set; }
        /// <summary>
        /// Every connector reports End in this stub; Revit reports each connector's actual kind,
        /// which can also be Curve, Logical and the others.
        /// </summary>
        public ConnectorType ConnectorType { get { return ConnectorType.End; } }
        public XYZ Origin { get { return origem(); } }

        public Transform CoordinateSystem
        {
            get
            {
                XYZ z = direcao().Normalize();
                XYZ x = Math.Abs(z.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(z).Normalize();
                return new Transform(Origin, x, z.CrossProduct(x), z);
            }
        }

        public ElectricalSystemType ElectricalSystemType
        {
            get
            {
                if (Domain != Domain.DomainElectrical) throw new InvalidOperationException("The connector is not in the electrical domain.");
                // Any electrical connector reads as PowerCircuit here; Revit returns the system
                // type set on the connector, which can also be data, telephone, fire alarm and the
                // other electrical system types.
                return ElectricalSystemType.PowerCircuit;
            }
        }

        public double Radius
        {
            get
            {
                if (Shape != ConnectorProfileType.Round || Raio == null) throw new InvalidOperationException("The connector is not round.");
                return Raio();
            }
            set
            {
                if (Shape != ConnectorProfileType.Round || Raio == null || DefinirRaio == null) throw new InvalidOperationException("The connector is not round.");
                DefinirRaio(value);
            }
        }

        public double Width
        {
            get
            {
                if (Shape == ConnectorProfileType.Round || Largura == null) throw new InvalidOperationException("The connector is round.");
                return Largura();
            }
            set
            {
                if (Shape == ConnectorProfileType.Round || Largura == null || DefinirLargura == null) throw new InvalidOperationException("The connector is round.");
                DefinirLargura(value);
            }
        }

        public double Height
        {
            get
            {
                if (Shape == ConnectorProfileType.Round || AlturaSecao == null) throw new InvalidOperationException("The connector is round.");
                return AlturaSecao();
            }
            set
            {
                if (Shape == ConnectorProfileType.Round || AlturaSecao == null || DefinirAltura == null) throw new InvalidOperationException("The connector is round.");
                DefinirAltura(value);
            }
        }

        public ConnectorSet AllRefs
        {
            get
            {
                var s = new ConnectorSet();
                foreach (Connector c in ligados.Where(x => x.Owner.Document != null && x.Owner.Document.GetElement(x.Owner.Id) == x.Owner)) s.Inserir(c);
                return s;
            }
        }

        public bool IsConnected { get { return !AllRefs.IsEmpty; } }

        public MEPSystem MEPSystem
        {
            get
            {
                if (Domain == Domain.DomainElectrical && Owner.Document != null)
                    return Owner.Document.TodosElementos().OfType<ElectricalSystem>().FirstOrDefault(s => s.Membros.Contains(Owner.Id));
                var curva = Owner as MEPCurve;
                return curva != null ? curva.MEPSystem : null;
            }
        }

        public void ConnectTo(Connector connector)
        {
            if (connector == null) throw new ArgumentNullException("connector");
            if (connector == this || ligados.Contains(connector)) throw new InvalidOperationException("The connectors are already connected.");
            if (connector.Domain != Domain) throw new InvalidOperationException("The connectors are in different domains.");
            Owner.Alterar(() => { ligados.Remove(connector); connector.ligados.Remove(this); });
            ligados.Add(connector);
            connector.ligados.Add(this);
        }

        public void DisconnectFrom(Connector connector)
        {
            if (connector == null) throw new ArgumentNullException("connector");
            if (!ligados.Contains(connector)) throw new InvalidOperationException("The connectors are not connected.");
            Owner.Alterar(() => { ligados.Add(connector); connector.ligados.Add(this); });
            ligados.Remove(connector);
            connector.ligados.Remove(this);
        }

        internal void ReligarSemDesfazer(Connector c)
        {
            ligados.Add(c);
            c.ligados.Add(this);
        }

        internal void DesligarTodos()
        {
            foreach (Connector c in ligados.ToList()) c.ligados.Remove(this);
            ligados.Clear();
        }
    }

    public partial class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> itens = new List<Connector>();

        internal ConnectorSet() { }

        internal ConnectorSet(IEnumerable<Connector> conectores) { itens.AddRange(conectores); }

        public int Size { get { return itens.Count; } }
        internal bool IsEmpty { get { return itens.Count == 0; } }

        internal void Inserir(Connector c) { if (!itens.Contains(c)) itens.Add(c); }

        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
    }

    public partial class ConnectorManager
    {
        private readonly Func<IEnumerable<Connector>> fonte;

        internal ConnectorManager(Func<IEnumerable<Connector>> fonte) { this.fonte = fonte; }

        public ConnectorSet Connectors { get { return new ConnectorSet(fonte()); } }
    }

    public partial class MEPModel
    {
        private readonly FamilyInstance dono;

        internal MEPModel(FamilyInstance dono) { this.dono = dono; }

        internal static bool CategoriaMep(Category c)
        {
            if (c == null) return false;
            switch (c.BuiltInCategory)
            {
                case BuiltInCategory.OST_ElectricalEquipment:
                case BuiltInCategory.OST_ElectricalFixtures:
                case BuiltInCategory.OST_ElectricalDevices:
                case BuiltInCategory.OST_LightingFixtures:
                case BuiltInCategory.OST_LightingDevices:
                case BuiltInCategory.OST_CommunicationDevices:
                case BuiltInCategory.OST_DataDevices:
                case BuiltInCategory.OST_FireAlarmDevices:
                case BuiltInCategory.OST_NurseCallDevices:
                case BuiltInCategory.OST_SecurityDevices:
                case BuiltInCategory.OST_TelephoneDevices:
                case BuiltInCategory.OST_ConduitFitting:
                case BuiltInCategory.OST_CableTrayFitting:
                    return true;
            }
            return false;
        }

        public ConnectorManager ConnectorManager { get { return new ConnectorManager(() => dono.Conectores); } }

        /// <summary>The circuits the element belongs to and, for a panel, the circuits it feeds.</summary>
        public ISet<ElectricalSystem> GetElectricalSystems()
        {
            if (dono.Document == null) return new HashSet<ElectricalSystem>();
            return new HashSet<ElectricalSystem>(dono.Document.TodosElementos().OfType<ElectricalSystem>()
                .Where(s => s.Membros.Contains(dono.Id) || s.PainelId == dono.Id));
        }
    }

    public partial class MEPCurve : Element
    {
        private List<Connector> conectores;

        internal MEPCurve() { }

        internal Curve Curva { get { return ((LocationCurve)Location).Curve; } }

        /// <summary>As in Revit, a conduit or tray reads with the name of its type.</summary>
        public override string Name
        {
            get
            {
                Element tipo = Document != null ? Document.GetElement(TipoId) : null;
                return tipo != null ? tipo.Name : base.Name;
            }
            set { base.Name = value; }
        }

        internal List<Connector> Conectores
        {
            get
            {
                if (conectores == null)
                {
                    conectores = new List<Connector>();
                    for (int i = 0; i < 2; i++)
                    {
                        int ponta = i;
                        var c = new Connector(this, i, DominioConectores, FormaConectores,
                            () => Curva.GetEndPoint(ponta),
                            () => ponta == 0 ? Curva.GetEndPoint(0) - Curva.GetEndPoint(1) : Curva.GetEndPoint(1) - Curva.GetEndPoint(0));
                        PrepararConector(c);
                        conectores.Add(c);
                    }
                }
                return conectores;
            }
        }

        internal virtual Domain DominioConectores { get { return Domain.DomainUndefined; } }
        internal virtual ConnectorProfileType FormaConectores { get { return ConnectorProfileType.Round; } }
        internal virtual void PrepararConector(Connector c) { }

        internal double Medida(BuiltInParameter bip)
        {
            Parameter p = get_Parameter(bip);
            return p != null ? p.AsDouble() : 0.0;
        }

        public ConnectorManager ConnectorManager { get { return new ConnectorManager(() => Conectores); } }

        /// <summary>
        /// Always null in this stub, so Connector.MEPSystem on a duct or pipe is null too; Revit
        /// returns the system the duct or pipe is assigned to.
        /// </summary>
        public MEPSystem MEPSystem { get { return null; } }

        internal override void CriarParametrosCalculados()
        {
            base.CriarParametrosCalculados();
            AdicionarCalculado(BuiltInParameter.RBS_START_LEVEL_PARAM, () => LevelId, v => DefinirNivel((ElementId)v));
        }

        internal static T Criar<T>(Document doc, T curva, ElementId tipoId, XYZ inicio, XYZ fim, ElementId nivelId) where T : MEPCurve
        {
            if (!(doc.GetElement(tipoId) is ElementType)) throw new ArgumentException("The type id is not a valid MEP curve type.", "typeId");
            if (!(doc.GetElement(nivelId) is Level)) throw new ArgumentException("The level id is not a level of the document.", "levelId");
            curva.TipoId = tipoId;
            curva.LevelId = nivelId;
            curva.CategoriaInterna = doc.GetElement(tipoId).Category;
            curva.Location = new LocationCurve(Line.CreateBound(inicio, fim));
            return (T)doc.Adicionar(curva);
        }
    }

    public partial class MEPSystem : Element
    {
        internal MEPSystem() { }

        internal List<ElementId> Membros { get; set; } = new List<ElementId>();
        internal ElementId PainelId { get; set; } = ElementId.InvalidElementId;

        public FamilyInstance BaseEquipment { get { return Document != null ? Document.GetElement(PainelId) as FamilyInstance : null; } }

        public ElementSet Elements
        {
            get
            {
                var s = new ElementSet();
                foreach (ElementId id in Membros)
                {
                    Element e = Document.GetElement(id);
                    if (e != null) s.Insert(e);
                }
                return s;
            }
        }

        internal override bool DependeDe(Element outro) { return false; }
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public partial class Duct : MEPCurve
    {
        internal Duct() { }

        internal override Domain DominioConectores { get { return Domain.DomainHvac; } }

        public static Duct Create(Document document, ElementId systemTypeId, ElementId ductTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            Duct d = Criar(document, new Duct(), ductTypeId, startPoint, endPoint, levelId);
            // The system type id is stored without checking that it names a duct system type;
            // Revit's Duct.Create throws ArgumentException for an id that is not one.
            d.AdicionarParametro(ParametrosInternos.Definicao(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, document), StorageType.ElementId, systemTypeId);
            return d;
        }
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public partial class Pipe : MEPCurve
    {
        internal Pipe() { }

        internal override Domain DominioConectores { get { return Domain.DomainPiping; } }

        public static Pipe Create(Document document, ElementId systemTypeId, ElementId pipeTypeId, ElementId levelId, XYZ startPoint, XYZ endPoint)
        {
            Pipe p = Criar(document, new Pipe(), pipeTypeId, startPoint, endPoint, levelId);
            // As with Duct.Create, the piping system type id is stored unchecked here, where Revit
            // rejects an id that is not a piping system type.
            p.AdicionarParametro(ParametrosInternos.Definicao(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, document), StorageType.ElementId, systemTypeId);
            return p;
        }
    }
}
