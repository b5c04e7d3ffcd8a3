// Stands in for Autodesk's Revit API (RevitAPI.dll): type ids of specs, units and parameter groups.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public partial class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId() { TypeId = string.Empty; }
        public ForgeTypeId(string typeId) { TypeId = typeId ?? string.Empty; }

        public string TypeId { get; private set; }

        public bool Equals(ForgeTypeId other) { return !ReferenceEquals(other, null) && other.TypeId == TypeId; }
        public override bool Equals(object obj) { return Equals(obj as ForgeTypeId); }
        public override int GetHashCode() { return TypeId.GetHashCode(); }
        public override string ToString() { return TypeId; }

        public static bool operator ==(ForgeTypeId a, ForgeTypeId b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) { return !(a == b); }
    }

    public static partial class SpecTypeId
    {
        public static ForgeTypeId ApparentPower { get { return new ForgeTypeId("autodesk.spec.aec.electrical:apparentPower-2.0.0"); } }
        public static ForgeTypeId ElectricalPotential { get { return new ForgeTypeId("autodesk.spec.aec.electrical:electricalPotential-2.0.0"); } }
        public static ForgeTypeId ElectricalPower { get { return new ForgeTypeId("autodesk.spec.aec.electrical:electricalPower-2.0.0"); } }
        public static ForgeTypeId Length { get { return new ForgeTypeId("autodesk.spec.aec:length-2.0.0"); } }
        public static ForgeTypeId Number { get { return new ForgeTypeId("autodesk.spec.aec:number-2.0.0"); } }

        public static partial class Int
        {
            public static ForgeTypeId Integer { get { return new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"); } }
        }

        public static partial class String
        {
            public static ForgeTypeId Text { get { return new ForgeTypeId("autodesk.spec:spec.string-2.0.0"); } }
        }

        internal static StorageType ArmazenamentoDe(ForgeTypeId spec)
        {
            if (spec == null) return StorageType.None;
            if (spec == String.Text) return StorageType.String;
            if (spec == Int.Integer) return StorageType.Integer;
            return StorageType.Double;
        }
    }

    public static partial class GroupTypeId
    {
        public static ForgeTypeId Data { get { return new ForgeTypeId("autodesk.parameter.group:data-2.0.0"); } }
        public static ForgeTypeId Electrical { get { return new ForgeTypeId("autodesk.parameter.group:electrical-2.0.0"); } }
    }

    public static partial class UnitTypeId
    {
        public static ForgeTypeId Amperes { get { return new ForgeTypeId("autodesk.unit.unit:amperes-1.0.1"); } }
        public static ForgeTypeId CubicMeters { get { return new ForgeTypeId("autodesk.unit.unit:cubicMeters-1.0.1"); } }
        public static ForgeTypeId Meters { get { return new ForgeTypeId("autodesk.unit.unit:meters-1.0.1"); } }
        public static ForgeTypeId Millimeters { get { return new ForgeTypeId("autodesk.unit.unit:millimeters-1.0.1"); } }
        public static ForgeTypeId SquareMeters { get { return new ForgeTypeId("autodesk.unit.unit:squareMeters-1.0.1"); } }
        public static ForgeTypeId SquareMillimeters { get { return new ForgeTypeId("autodesk.unit.unit:squareMillimeters-1.0.1"); } }
        public static ForgeTypeId VoltAmperes { get { return new ForgeTypeId("autodesk.unit.unit:voltAmperes-1.0.1"); } }
        public static ForgeTypeId Volts { get { return new ForgeTypeId("autodesk.unit.unit:volts-1.0.1"); } }
        public static ForgeTypeId Watts { get { return new ForgeTypeId("autodesk.unit.unit:watts-1.0.1"); } }
    }

    /// <summary>Revit keeps values in feet, kilograms, seconds and amperes: a volt or a watt is
    /// kg·ft²/s³ based, so one of them is 1/0.3048² internal units.</summary>
    public static partial class UnitUtils
    {
        private const double Pe = 0.3048;

        // display value = internal value × factor
        private static readonly Dictionary<string, double> Fatores = new Dictionary<string, double>
        {
            { UnitTypeId.Amperes.TypeId, 1.0 },
            { UnitTypeId.CubicMeters.TypeId, Pe * Pe * Pe },
            { UnitTypeId.Meters.TypeId, Pe },
            { UnitTypeId.Millimeters.TypeId, Pe * 1000.0 },
            { UnitTypeId.SquareMeters.TypeId, Pe * Pe },
            { UnitTypeId.SquareMillimeters.TypeId, Pe * Pe * 1.0e6 },
            { UnitTypeId.VoltAmperes.TypeId, Pe * Pe },
            { UnitTypeId.Volts.TypeId, Pe * Pe },
            { UnitTypeId.Watts.TypeId, Pe * Pe },
        };

        internal static readonly Dictionary<string, string> Simbolos = new Dictionary<string, string>
        {
            { UnitTypeId.Amperes.TypeId, "A" },
            { UnitTypeId.CubicMeters.TypeId, "m³" },
            { UnitTypeId.Meters.TypeId, "m" },
            { UnitTypeId.Millimeters.TypeId, "mm" },
            { UnitTypeId.SquareMeters.TypeId, "m²" },
            { UnitTypeId.SquareMillimeters.TypeId, "mm²" },
            { UnitTypeId.VoltAmperes.TypeId, "VA" },
            { UnitTypeId.Volts.TypeId, "V" },
            { UnitTypeId.Watts.TypeId, "W" },
        };

        private static double Fator(ForgeTypeId unitTypeId)
        {
            double f;
            if (unitTypeId == null || !Fatores.TryGetValue(unitTypeId.TypeId, out f))
                throw new ArgumentException("unitTypeId is not a measurable unit.", "unitTypeId");
            return f;
        }

        /// <summary>
        /// Only the nine units in Fatores convert in this stub, and any other unit or a null id
        /// throws ArgumentException, for ConvertToInternalUnits as well; Revit converts every
        /// measurable unit and throws only for units that can't be measured.
        /// </summary>
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unitTypeId) { return value * Fator(unitTypeId); }
        public static double ConvertToInternalUnits(double value, ForgeTypeId unitTypeId) { return value / Fator(unitTypeId); }

        internal static ForgeTypeId UnidadePorNome(string nome)
        {
            foreach (var p in typeof(UnitTypeId).GetProperties())
                if (string.Equals(p.Name, nome, StringComparison.OrdinalIgnoreCase)) return (ForgeTypeId)p.GetValue(null);
            throw new ArgumentException("Unknown unit: " + nome);
        }

        /// <summary>Display unit of a spec: the unit a metric project shows its values in.</summary>
        internal static ForgeTypeId UnidadeDeExibicao(ForgeTypeId spec)
        {
            if (spec == null) return null;
            if (spec == SpecTypeId.Length) return UnitTypeId.Millimeters;
            if (spec == SpecTypeId.ApparentPower) return UnitTypeId.VoltAmperes;
            if (spec == SpecTypeId.ElectricalPower) return UnitTypeId.Watts;
            if (spec == SpecTypeId.ElectricalPotential) return UnitTypeId.Volts;
            return null;
        }
    }
}
