// Stands in for Autodesk's Revit API (RevitAPI.dll): parameters and their definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public abstract partial class Definition
    {
        public string Name { get; internal set; }
        internal ForgeTypeId Spec { get; set; }
        internal ForgeTypeId Grupo { get; set; }

        public ForgeTypeId GetDataType() { return Spec ?? new ForgeTypeId(); }
        public ForgeTypeId GetGroupTypeId() { return Grupo ?? new ForgeTypeId(); }
    }

    public partial class InternalDefinition : Definition
    {
        public ElementId Id { get; internal set; }
        internal BuiltInParameter BuiltInParameter { get; set; } = BuiltInParameter.INVALID;
        internal Guid? GuidCompartilhado { get; set; }
    }

    public partial class ExternalDefinition : Definition
    {
        internal Guid GUID { get; set; }
        internal bool Visible { get; set; }
        internal bool UserModifiable { get; set; }
        internal string Description { get; set; }
        internal DefinitionGroup OwnerGroup { get; set; }
    }

    public partial class Parameter
    {
        private object valor;
        private bool temValor;

        internal Parameter(Element dono, InternalDefinition definicao, StorageType tipo)
        {
            Element = dono;
            Definition = definicao;
            StorageType = tipo;
        }

        internal Element Element { get; private set; }
        internal Func<object> Calculo { get; set; }
        internal Action<object> AoDefinir { get; set; }
        internal ForgeTypeId UnidadeExibicao { get; set; }
        internal bool SomenteLeitura { get; set; }

        public Definition Definition { get; private set; }
        public StorageType StorageType { get; private set; }
        internal Func<bool> SomenteLeituraQuando { get; set; }
        public bool IsReadOnly { get { return SomenteLeitura || (Calculo != null && AoDefinir == null) || (SomenteLeituraQuando != null && SomenteLeituraQuando()); } }

        private InternalDefinition Interna { get { return (InternalDefinition)Definition; } }

        public bool IsShared { get { return Interna.GuidCompartilhado.HasValue; } }

        public Guid GUID
        {
            get
            {
                if (!IsShared) throw new InvalidOperationException("The parameter is not a shared parameter.");
                return Interna.GuidCompartilhado.Value;
            }
        }

        public ElementId Id { get { return Interna.Id; } }

        internal object ValorBruto
        {
            get { return Calculo != null ? Calculo() : (temValor ? valor : null); }
        }

        public bool HasValue { get { return ValorBruto != null; } }

        public double AsDouble() { object v = ValorBruto; return StorageType == StorageType.Double && v != null ? (double)v : 0.0; }
        public int AsInteger() { object v = ValorBruto; return StorageType == StorageType.Integer && v != null ? (int)v : 0; }

        public string AsString()
        {
            if (StorageType != StorageType.String) return null;
            return ValorBruto as string;
        }

        public ElementId AsElementId()
        {
            if (StorageType != StorageType.ElementId) return ElementId.InvalidElementId;
            return ValorBruto as ElementId ?? ElementId.InvalidElementId;
        }

        public string AsValueString()
        {
            object v = ValorBruto;
            switch (StorageType)
            {
                case StorageType.Double:
                    if (v == null) return null;
                    ForgeTypeId u = UnidadeExibicao ?? UnitUtils.UnidadeDeExibicao(Definition.Spec);
                    if (u == null) return ((double)v).ToString("0.##", CultureInfo.InvariantCulture);
                    // Always two decimals at most, invariant culture and one fixed symbol per
                    // unit: 1.234 in the display unit gives "1.23" and the symbol. Revit formats
                    // with the document's unit settings, rounding and symbol choice.
                    return UnitUtils.ConvertFromInternalUnits((double)v, u).ToString("0.##", CultureInfo.InvariantCulture) + " " + UnitUtils.Simbolos[u.TypeId];
                case StorageType.Integer:
                    return v == null ? null : ((int)v).ToString(CultureInfo.InvariantCulture);
                case StorageType.String:
                    return v as string;
                case StorageType.ElementId:
                    ElementId id = v as ElementId;
                    Element e = id != null && Element != null ? Element.Document.GetElement(id) : null;
                    return e != null ? e.Name : (id == null ? null : "");
            }
            return null;
        }

        public bool Set(double value) { return Gravar(StorageType.Double, value); }
        public bool Set(int value) { return Gravar(StorageType.Integer, value); }
        public bool Set(string value) { return Gravar(StorageType.String, value); }
        public bool Set(ElementId value) { return Gravar(StorageType.ElementId, value); }

        public bool SetValueString(string valueString)
        {
            if (StorageType == StorageType.String) return Set(valueString);
            string texto = (valueString ?? string.Empty).Trim();
            int fim = 0;
            while (fim < texto.Length && (char.IsDigit(texto[fim]) || texto[fim] == '.' || texto[fim] == ',' || texto[fim] == '-' || texto[fim] == '+')) fim++;
            double numero;
            if (!double.TryParse(texto.Substring(0, fim).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out numero)) return false;
            if (StorageType == StorageType.Integer) return Set((int)Math.Round(numero));
            if (StorageType != StorageType.Double) return false;
            ForgeTypeId u = UnidadeExibicao ?? UnitUtils.UnidadeDeExibicao(Definition.Spec);
            return Set(u == null ? numero : UnitUtils.ConvertToInternalUnits(numero, u));
        }

        private bool Gravar(StorageType tipo, object novo)
        {
            if (IsReadOnly) throw new InvalidOperationException("The parameter is read-only.");
            if (tipo != StorageType) return false;
            if (Element != null && Element.Document != null) Element.Document.RegistrarAlteracao(Restaurador());
            if (AoDefinir != null) AoDefinir(novo);
            else DefinirInterno(novo);
            return true;
        }

        private Action Restaurador()
        {
            if (AoDefinir != null)
            {
                object antigo = ValorBruto;
                Action<object> definir = AoDefinir;
                return () => definir(antigo);
            }
            object v = valor;
            bool t = temValor;
            return () => { valor = v; temValor = t; };
        }

        internal void DefinirInterno(object novo)
        {
            valor = novo;
            temValor = novo != null;
        }
    }

    public partial class ParameterSet : IEnumerable
    {
        private readonly List<Parameter> itens;

        internal ParameterSet(List<Parameter> itens) { this.itens = itens; }

        internal int Size { get { return itens.Count; } }

        public IEnumerator GetEnumerator() { return itens.GetEnumerator(); }
    }

    public partial class ParameterElement : Element
    {
        internal InternalDefinition Definicao { get; set; }

        public InternalDefinition GetDefinition() { return Definicao; }

        public override string Name
        {
            get { return Definicao != null ? Definicao.Name : base.Name; }
            set { base.Name = value; }
        }
    }

    public partial class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get { return Definicao.GuidCompartilhado.Value; } }
    }

    /// <summary>What the stand-in knows of each built-in parameter the code reads: its English name, storage and spec.</summary>
    internal static class ParametrosInternos
    {
        internal sealed class Info
        {
            internal string Nome;
            internal StorageType Tipo;
            internal ForgeTypeId Spec;
        }

        private static readonly Dictionary<BuiltInParameter, Info> tabela = new Dictionary<BuiltInParameter, Info>();

        private static void D(BuiltInParameter p, string nome, StorageType tipo, ForgeTypeId spec = null)
        {
            tabela[p] = new Info { Nome = nome, Tipo = tipo, Spec = spec ?? (tipo == StorageType.String ? SpecTypeId.String.Text : tipo == StorageType.Integer ? SpecTypeId.Int.Integer : tipo == StorageType.Double ? SpecTypeId.Number : null) };
        }

        static ParametrosInternos()
        {
            D(BuiltInParameter.CURVE_ELEM_LENGTH, "Length", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.ELEC_POLECONFIG_PARAM, "Poles", StorageType.Integer);
            D(BuiltInParameter.ELEM_PARAM_CONTROLLED_ID, "Controlled Element", StorageType.ElementId);
            D(BuiltInParameter.FAMILY_LEVEL_PARAM, "Level", StorageType.ElementId);
            D(BuiltInParameter.FAMILY_SWITCH_ID_NUMBER, "Switch ID", StorageType.String);
            D(BuiltInParameter.INSTANCE_ELEVATION_PARAM, "Elevation from Level", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM, "Offset from Host", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, "Reference Level", StorageType.ElementId);
            D(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM, "Height", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM, "Width", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.RBS_CALCULATED_SIZE, "Size", StorageType.String);
            D(BuiltInParameter.RBS_CONDUIT_DIAMETER_PARAM, "Diameter(Trade Size)", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM, "Height", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.RBS_CURVE_WIDTH_PARAM, "Width", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.RBS_DUCT_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId);
            D(BuiltInParameter.RBS_ELECTRICAL_DATA, "Electrical Data", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_APPARENT_LOAD, "Apparent Load", StorageType.Double, SpecTypeId.ApparentPower);
            D(BuiltInParameter.RBS_ELEC_CIRCUIT_COMMENTS_PARAM, "Comments", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA, "Apparent Load Phase A", StorageType.Double, SpecTypeId.ApparentPower);
            D(BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB, "Apparent Load Phase B", StorageType.Double, SpecTypeId.ApparentPower);
            D(BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC, "Apparent Load Phase C", StorageType.Double, SpecTypeId.ApparentPower);
            D(BuiltInParameter.RBS_ELEC_CIRCUIT_NAME, "Load Name", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES, "Circuit Notes", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_CIRCUIT_NOTES_PARAM, "Circuit Notes", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER, "Circuit Number", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_CIRCUIT_PANEL_PARAM, "Panel", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM, "Rating", StorageType.Double, new ForgeTypeId("autodesk.spec.aec.electrical:current-2.0.0"));
            D(BuiltInParameter.RBS_ELEC_LOAD_SWITCH_ID, "Switch ID", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_NOTES_PARAM, "Notes", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES, "Number of Poles", StorageType.Integer);
            D(BuiltInParameter.RBS_ELEC_PANEL_NAME, "Panel Name", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_PANEL_TOTALLOAD_PARAM, "Total Connected", StorageType.Double, SpecTypeId.ApparentPower);
            D(BuiltInParameter.RBS_ELEC_POWER_FACTOR, "Power Factor", StorageType.Double);
            D(BuiltInParameter.RBS_ELEC_POWER_FACTOR_STATE, "Power Factor State", StorageType.Integer);
            D(BuiltInParameter.RBS_ELEC_SWITCH_ID_PARAM, "Switch ID", StorageType.String);
            D(BuiltInParameter.RBS_ELEC_TRUE_LOAD, "True Load", StorageType.Double, SpecTypeId.ElectricalPower);
            D(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, "Diameter", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM, "System Type", StorageType.ElementId);
            D(BuiltInParameter.RBS_START_LEVEL_PARAM, "Reference Level", StorageType.ElementId);
            D(BuiltInParameter.ROOM_AREA, "Area", StorageType.Double, new ForgeTypeId("autodesk.spec.aec:area-2.0.0"));
            D(BuiltInParameter.ROOM_NAME, "Name", StorageType.String);
            D(BuiltInParameter.ROOM_NUMBER, "Number", StorageType.String);
            D(BuiltInParameter.ROOM_PERIMETER, "Perimeter", StorageType.Double, SpecTypeId.Length);
            D(BuiltInParameter.ROOM_VOLUME, "Volume", StorageType.Double, new ForgeTypeId("autodesk.spec.aec:volume-2.0.0"));
            D(BuiltInParameter.SCHEDULE_LEVEL_PARAM, "Level", StorageType.ElementId);
            D(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, "Family Name", StorageType.String);
            D(BuiltInParameter.TEXT_SIZE, "Text Size", StorageType.Double, SpecTypeId.Length);
        }

        internal static Info Obter(BuiltInParameter p)
        {
            Info i;
            return tabela.TryGetValue(p, out i) ? i : null;
        }

        /// <summary>The definition of a built-in parameter, named in the document's language when its model names it.</summary>
        internal static InternalDefinition Definicao(BuiltInParameter p, Document doc = null)
        {
            Info i = Obter(p);
            // A built-in parameter missing from the table above throws here, whereas Revit knows
            // every built-in parameter.
            if (i == null) throw new ArgumentException("The built-in parameter " + p + " is not known to this stand-in.");
            string nome;
            if (doc == null || !doc.NomesParametrosInternos.TryGetValue(p, out nome)) nome = i.Nome;
            return new InternalDefinition { Name = nome, Spec = i.Spec, BuiltInParameter = p, Id = new ElementId(p) };
        }
    }
}
