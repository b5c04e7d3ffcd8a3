// Stands in for Autodesk's Revit API (RevitAPI.dll): the Autodesk.Revit.DB.Electrical namespace.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB.Electrical
{
    public partial class ConduitType : ElementType
    {
        internal ConduitType() { }

        /// <summary>The diameter a new conduit of this type gets.</summary>
        internal double DiametroPadrao { get; set; }
    }

    public partial class Conduit : MEPCurve
    {
        internal Conduit() { }

        internal override Domain DominioConectores { get { return Domain.DomainCableTrayConduit; } }

        internal override void PrepararConector(Connector c)
        {
            c.Raio = () => Medida(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM) / 2.0;
            c.DefinirRaio = r => get_Parameter(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM).Set(2.0 * r);
        }

        public static Conduit Create(Document document, ElementId conduitTypeId, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            if (!(document.GetElement(conduitTypeId) is ConduitType)) throw new ArgumentException("The conduit type id is not a conduit type.", "conduitTypeId");
            Conduit c = Criar(document, new Conduit(), conduitTypeId, startPoint, endPoint, levelId);
            c.AdicionarParametro(ParametrosInternos.Definicao(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, document), StorageType.Double,
                ((ConduitType)document.GetElement(conduitTypeId)).DiametroPadrao);
            return c;
        }
    }

    public partial class CableTray : MEPCurve
    {
        internal CableTray() { }

        internal override Domain DominioConectores { get { return Domain.DomainCableTrayConduit; } }
        internal override ConnectorProfileType FormaConectores { get { return ConnectorProfileType.Rectangular; } }

        internal override void PrepararConector(Connector c)
        {
            c.Largura = () => Medida(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM);
            c.AlturaSecao = () => Medida(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM);
            c.DefinirLargura = v => get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(v);
            c.DefinirAltura = v => get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(v);
        }

        public static CableTray Create(Document document, ElementId cableTrayType, XYZ startPoint, XYZ endPoint, ElementId levelId)
        {
            ElementType tipo = document.GetElement(cableTrayType) as ElementType;
            if (tipo == null || tipo.Category == null || tipo.Category.BuiltInCategory != BuiltInCategory.OST_CableTray)
                throw new ArgumentException("The cable tray type id is not a cable tray type.", "cableTrayType");
            CableTray c = Criar(document, new CableTray(), cableTrayType, startPoint, endPoint, levelId);
            foreach (BuiltInParameter bip in new[] { BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM })
            {
                Parameter p = tipo.get_Parameter(bip);
                c.AdicionarParametro(ParametrosInternos.Definicao(bip, document), StorageType.Double, p != null ? p.AsDouble() : 0.0);
            }
            return c;
        }
    }

    public partial class ConduitSize
    {
        internal ConduitSize(double nominal, double interno, double externo)
        {
            NominalDiameter = nominal;
            InnerDiameter = interno;
            OuterDiameter = externo;
        }

        public double NominalDiameter { get; private set; }
        public double InnerDiameter { get; private set; }
        internal double OuterDiameter { get; private set; }
    }

    public partial class ConduitSizes : IEnumerable<ConduitSize>
    {
        internal readonly List<ConduitSize> itens = new List<ConduitSize>();

        internal ConduitSizes() { }

        public IEnumerator<ConduitSize> GetEnumerator() { return itens.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return itens.GetEnumerator(); }
    }

    /// <summary>Conduit sizes of the document, by standard name.</summary>
    public partial class ConduitSizeSettings : IEnumerable<KeyValuePair<string, ConduitSizes>>
    {
        internal readonly Dictionary<string, ConduitSizes> Padroes = new Dictionary<string, ConduitSizes>();

        internal ConduitSizeSettings() { }

        public static ConduitSizeSettings GetConduitSizeSettings(Document document) { return document.TamanhosEletroduto; }

        public IEnumerator<KeyValuePair<string, ConduitSizes>> GetEnumerator() { return Padroes.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return Padroes.GetEnumerator(); }
    }

    public partial class DistributionSysType : ElementType
    {
        internal DistributionSysType() { }
    }

    public partial class ElectricalSetting : Element
    {
        internal ElectricalSetting() { }

        public string CircuitNamePhaseA { get; set; } = "A";
        public string CircuitNamePhaseB { get; set; } = "B";
        public string CircuitNamePhaseC { get; set; } = "C";
        public CircuitLoadCalculationMethod CircuitLoadCalculationMethod { get; set; } = CircuitLoadCalculationMethod.SumTrueLoadAndReactiveLoad;

        public static ElectricalSetting GetElectricalSettings(Document document) { return document.ConfiguracaoEletrica; }
    }

    /// <summary>A circuit. When a panel is selected the circuit takes the next free slots of the panel,
    /// one per pole, numbered in sequence, and the phases run A, B, C, A, ... along the slots.</summary>
    public partial class ElectricalSystem : MEPSystem
    {
        private CircuitType tipoCircuito = CircuitType.Circuit;

        internal ElectricalSystem() { }

        internal int Slot { get; set; }
        internal int? PolosDeclarados { get; set; }

        public ElectricalSystemType SystemType { get; internal set; } = ElectricalSystemType.PowerCircuit;

        public CircuitType CircuitType
        {
            get { return tipoCircuito; }
            internal set { tipoCircuito = value; }
        }

        public override string Name
        {
            get { return CircuitNumber; }
            set { }
        }

        public int PolesNumber
        {
            get
            {
                if (PolosDeclarados.HasValue) return PolosDeclarados.Value;
                int polos = 0;
                foreach (ElementId id in Membros)
                {
                    Element e = Document != null ? Document.GetElement(id) : null;
                    Parameter p = e != null ? e.get_Parameter(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES) : null;
                    if (p != null && p.HasValue) polos = Math.Max(polos, p.AsInteger());
                }
                return Math.Max(1, polos);
            }
        }

        private IEnumerable<int> Slots { get { return Slot <= 0 ? new int[0] : Enumerable.Range(Slot, PolesNumber); } }

        public string CircuitNumber
        {
            get
            {
                if (BaseEquipment == null || Slot <= 0) return "<unnamed>";
                return string.Join(",", Slots.Select(s => s.ToString(CultureInfo.InvariantCulture)));
            }
        }

        private int[] Fases { get { return Slots.Select(s => (s - 1) % 3).Distinct().OrderBy(f => f).ToArray(); } }

        public string PhaseLabel
        {
            get
            {
                ElectricalSetting cfg = Document != null ? Document.ConfiguracaoEletrica : null;
                if (cfg == null) return string.Empty;
                string[] nomes = { cfg.CircuitNamePhaseA, cfg.CircuitNamePhaseB, cfg.CircuitNamePhaseC };
                return string.Join("", Fases.Select(f => nomes[f]));
            }
        }

        public double ApparentLoad
        {
            get
            {
                double soma = 0;
                foreach (ElementId id in Membros)
                {
                    Element e = Document != null ? Document.GetElement(id) : null;
                    Parameter p = e != null ? e.get_Parameter(BuiltInParameter.RBS_ELEC_APPARENT_LOAD) : null;
                    if (p != null && p.HasValue) soma += p.AsDouble();
                }
                return soma;
            }
        }

        private double CargaNaFase(int fase)
        {
            int[] f = Fases;
            return f.Contains(fase) ? ApparentLoad / f.Length : 0.0;
        }

        public double ApparentLoadPhaseA { get { return CargaNaFase(0); } }
        public double ApparentLoadPhaseB { get { return CargaNaFase(1); } }
        public double ApparentLoadPhaseC { get { return CargaNaFase(2); } }

        internal override void CriarParametrosCalculados()
        {
            base.CriarParametrosCalculados();
            AdicionarCalculado(BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM, () =>
            {
                FamilyInstance painel = BaseEquipment;
                if (painel == null) return string.Empty;
                Parameter n = painel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME);
                return n != null && n.HasValue ? n.AsString() : painel.Name;
            });
            AdicionarCalculado(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER, () => CircuitNumber);
            AdicionarCalculado(BuiltInParameter.RBS_ELEC_APPARENT_LOAD, () => ApparentLoad);
            AdicionarCalculado(BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA, () => ApparentLoadPhaseA);
            AdicionarCalculado(BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB, () => ApparentLoadPhaseB);
            AdicionarCalculado(BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC, () => ApparentLoadPhaseC);
            // as in Revit, only a spare or a space takes its number of poles from the user
            AdicionarCalculado(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, () => PolesNumber, v =>
            {
                int? antigos = PolosDeclarados;
                Alterar(() => PolosDeclarados = antigos);
                PolosDeclarados = (int)v;
            }).SomenteLeituraQuando = () => CircuitType == CircuitType.Circuit;
        }

        internal override bool DependeDe(Element outro) { return false; }

        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType electricalSystemType)
        {
            if (electricalComponents == null || electricalComponents.Count == 0) throw new ArgumentException("No electrical components were given.", "electricalComponents");
            foreach (ElementId id in electricalComponents) VerificarComponente(document, id, null);
            var s = new ElectricalSystem { SystemType = electricalSystemType };
            s.CategoriaInterna = document.Settings.Categories.get_Item(BuiltInCategory.OST_ElectricalCircuit);
            s.Membros.AddRange(electricalComponents.Distinct());
            return (ElectricalSystem)document.Adicionar(s);
        }

        private static void VerificarComponente(Document doc, ElementId id, ElectricalSystem proprio)
        {
            FamilyInstance fi = doc.GetElement(id) as FamilyInstance;
            if (fi == null || !fi.Conectores.Any(c => c.Domain == Domain.DomainElectrical))
                throw new ArgumentException("The element " + id + " has no electrical connector.", "electricalComponents");
            // This stub refuses an element that sits in any other power circuit, even if the
            // element has a second electrical connector that is still free. Revit lets each power
            // connector of a family belong to its own circuit.
            if (doc.TodosElementos().OfType<ElectricalSystem>().Any(s => s != proprio && s.SystemType == ElectricalSystemType.PowerCircuit && s.Membros.Contains(id)))
                throw new ArgumentException("The electrical connector of element " + id + " is already in use by another circuit.", "electricalComponents");
        }

        public void SelectPanel(FamilyInstance panel)
        {
            if (panel == null) throw new ArgumentNullException("panel");
            if (panel.Category == null || panel.Category.BuiltInCategory != BuiltInCategory.OST_ElectricalEquipment)
                throw new ArgumentException("The element is not a panel.", "panel");
            if (Membros.Contains(panel.Id)) throw new ArgumentException("A circuit cannot be fed by one of its own elements.", "panel");
            ElementId antigoPainel = PainelId;
            int antigoSlot = Slot;
            Alterar(() => { PainelId = antigoPainel; Slot = antigoSlot; });
            PainelId = panel.Id;
            Slot = 0;
            // ProximoSlotLivre has no upper bound, so a panel in this stub never runs out of
            // slots. In Revit, the circuits a panel can take are limited by its number of slots.
            Slot = ProximoSlotLivre(Document, panel.Id, PolesNumber);
        }

        internal static int ProximoSlotLivre(Document doc, ElementId painel, int polos)
        {
            var ocupados = new HashSet<int>(doc.TodosElementos().OfType<ElectricalSystem>().Where(s => s.PainelId == painel && s.Slot > 0).SelectMany(s => s.Slots));
            int slot = 1;
            while (Enumerable.Range(slot, polos).Any(ocupados.Contains)) slot++;
            return slot;
        }

        internal void RetirarApagado(ElementId id)
        {
            List<ElementId> antigos = Membros.ToList();
            ElementId antigoPainel = PainelId;
            Alterar(() => { Membros = antigos; PainelId = antigoPainel; });
            Membros = Membros.Where(x => x != id).ToList();
            if (PainelId == id) PainelId = ElementId.InvalidElementId;
        }

        public bool AddToCircuit(ElementSet components)
        {
            if (components == null) throw new ArgumentNullException("components");
            var novos = components.Cast<Element>().Select(e => e.Id).Where(id => !Membros.Contains(id)).ToList();
            foreach (ElementId id in novos) VerificarComponente(Document, id, this);
            List<ElementId> antigos = Membros.ToList();
            Alterar(() => Membros = antigos);
            Membros = Membros.Concat(novos).ToList();
            return true;
        }

        public void RemoveFromCircuit(ElementSet components)
        {
            if (components == null) throw new ArgumentNullException("components");
            var sair = new HashSet<ElementId>(components.Cast<Element>().Select(e => e.Id));
            if (Membros.All(sair.Contains)) throw new ArgumentException("A circuit cannot lose all its elements.", "components");
            List<ElementId> antigos = Membros.ToList();
            Alterar(() => Membros = antigos);
            Membros = Membros.Where(id => !sair.Contains(id)).ToList();
        }
    }
}
