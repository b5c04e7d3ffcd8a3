// Stands in for Autodesk's Revit API (RevitAPI.dll): element ids.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class ElementId : IEquatable<ElementId>, IComparable<ElementId>
    {
        private readonly long valor;

        public ElementId(long id) { valor = id; }
        public ElementId(int id) { valor = id; }
        public ElementId(BuiltInCategory id) { valor = (long)id; }
        public ElementId(BuiltInParameter id) { valor = (long)id; }

        public static ElementId InvalidElementId { get { return new ElementId(-1L); } }

        public long Value { get { return valor; } }

        [Obsolete("This property is deprecated in Revit 2024 and may be removed in a later version of Revit. Use the Value property instead.")]
        public int IntegerValue { get { return unchecked((int)valor); } }

        public bool Equals(ElementId other) { return !ReferenceEquals(other, null) && other.valor == valor; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return valor.GetHashCode(); }
        public int CompareTo(ElementId other) { return valor.CompareTo(other.valor); }
        public override string ToString() { return valor.ToString(CultureInfo.InvariantCulture); }

        public static bool operator ==(ElementId a, ElementId b)
        {
            if (ReferenceEquals(a, null)) return ReferenceEquals(b, null);
            return a.Equals(b);
        }

        public static bool operator !=(ElementId a, ElementId b) { return !(a == b); }
        public static bool operator <(ElementId a, ElementId b) { return a.valor < b.valor; }
        public static bool operator >(ElementId a, ElementId b) { return a.valor > b.valor; }
    }
}
