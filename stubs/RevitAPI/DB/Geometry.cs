// Stands in for Autodesk's Revit API (RevitAPI.dll): points, vectors, transforms, curves and boxes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    public partial class XYZ
    {
        private readonly double x, y, z;

        public XYZ() { }

        public XYZ(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public double X { get { return x; } }
        public double Y { get { return y; } }
        public double Z { get { return z; } }

        public static XYZ Zero { get { return new XYZ(0, 0, 0); } }
        public static XYZ BasisX { get { return new XYZ(1, 0, 0); } }
        public static XYZ BasisY { get { return new XYZ(0, 1, 0); } }
        public static XYZ BasisZ { get { return new XYZ(0, 0, 1); } }

        public double DistanceTo(XYZ source) { return (this - source).GetLength(); }
        public double DotProduct(XYZ source) { return x * source.x + y * source.y + z * source.z; }
        public double GetLength() { return Math.Sqrt(x * x + y * y + z * z); }
        public XYZ Negate() { return new XYZ(-x, -y, -z); }

        public XYZ Normalize()
        {
            double l = GetLength();
            return l == 0 ? new XYZ(0, 0, 0) : new XYZ(x / l, y / l, z / l);
        }

        internal XYZ CrossProduct(XYZ o) { return new XYZ(y * o.z - z * o.y, z * o.x - x * o.z, x * o.y - y * o.x); }

        public static XYZ operator +(XYZ a, XYZ b) { return new XYZ(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static XYZ operator -(XYZ a, XYZ b) { return new XYZ(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static XYZ operator -(XYZ a) { return a.Negate(); }
        public static XYZ operator *(XYZ a, double v) { return new XYZ(a.x * v, a.y * v, a.z * v); }
        public static XYZ operator *(double v, XYZ a) { return a * v; }
        public static XYZ operator /(XYZ a, double v) { return new XYZ(a.x / v, a.y / v, a.z / v); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", x, y, z);
        }
    }

    public partial class Transform
    {
        public Transform(Transform source)
        {
            Origin = source.Origin;
            BasisX = source.BasisX;
            BasisY = source.BasisY;
            BasisZ = source.BasisZ;
        }

        internal Transform(XYZ origin, XYZ bx, XYZ by, XYZ bz)
        {
            Origin = origin;
            BasisX = bx;
            BasisY = by;
            BasisZ = bz;
        }

        public static Transform Identity { get { return new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ); } }

        internal XYZ Origin { get; set; }
        public XYZ BasisX { get; set; }
        internal XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }

        public XYZ OfPoint(XYZ point) { return Origin + OfVector(point); }

        internal XYZ OfVector(XYZ v) { return BasisX * v.X + BasisY * v.Y + BasisZ * v.Z; }
    }

    public partial class BoundingBoxXYZ
    {
        public BoundingBoxXYZ()
        {
            Min = XYZ.Zero;
            Max = XYZ.Zero;
        }

        internal BoundingBoxXYZ(XYZ min, XYZ max)
        {
            Min = min;
            Max = max;
        }

        public XYZ Min { get; set; }
        public XYZ Max { get; set; }

        internal static BoundingBoxXYZ DePontos(IEnumerable<XYZ> pontos)
        {
            XYZ min = null, max = null;
            foreach (XYZ p in pontos)
            {
                if (p == null) continue;
                min = min == null ? p : new XYZ(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = max == null ? p : new XYZ(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }
            return min == null ? null : new BoundingBoxXYZ(min, max);
        }
    }

    public abstract partial class GeometryObject
    {
    }

    public abstract partial class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract double Length { get; }
        public bool IsBound { get { return true; } }

        public double GetEndParameter(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException("index");
            return index == 0 ? 0.0 : Length;
        }

        public double ComputeNormalizedParameter(double rawParameter)
        {
            return Length == 0 ? 0.0 : rawParameter / Length;
        }

        public XYZ Evaluate(double parameter, bool normalized)
        {
            return PontoNoParametro(normalized ? parameter * Length : parameter);
        }

        public Transform ComputeDerivatives(double parameter, bool normalized)
        {
            double raw = normalized ? parameter * Length : parameter;
            XYZ d = TangenteNoParametro(raw);
            if (normalized) d = d * Length;
            return new Transform(PontoNoParametro(raw), d, XYZ.Zero, XYZ.Zero);
        }

        public IntersectionResult Project(XYZ point)
        {
            double raw = ParametroMaisProximo(point);
            XYZ p = PontoNoParametro(raw);
            return new IntersectionResult { XYZPoint = p, Parameter = raw, Distance = p.DistanceTo(point) };
        }

        internal abstract XYZ PontoNoParametro(double raw);
        internal abstract XYZ TangenteNoParametro(double raw);
        internal abstract double ParametroMaisProximo(XYZ point);
        internal abstract Curve Transformada(Transform t);
    }

    public partial class Line : Curve
    {
        private readonly XYZ p0, p1;

        private Line(XYZ p0, XYZ p1)
        {
            this.p0 = p0;
            this.p1 = p1;
        }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1 == null || endpoint2 == null) throw new ArgumentNullException(endpoint1 == null ? "endpoint1" : "endpoint2");
            if (endpoint1.DistanceTo(endpoint2) < 1.0 / 12.0 / 32.0) throw new ArgumentException("Curve length is too small for Revit's tolerance (as identified by Application.ShortCurveTolerance).");
            return new Line(endpoint1, endpoint2);
        }

        internal XYZ Direcao { get { return (p1 - p0).Normalize(); } }

        public override XYZ GetEndPoint(int index)
        {
            if (index != 0 && index != 1) throw new ArgumentOutOfRangeException("index");
            return index == 0 ? p0 : p1;
        }

        public override double Length { get { return p0.DistanceTo(p1); } }

        internal override XYZ PontoNoParametro(double raw) { return p0 + Direcao * raw; }
        internal override XYZ TangenteNoParametro(double raw) { return Direcao; }

        internal override double ParametroMaisProximo(XYZ point)
        {
            double t = (point - p0).DotProduct(Direcao);
            return Math.Max(0.0, Math.Min(Length, t));
        }

        internal override Curve Transformada(Transform t) { return new Line(t.OfPoint(p0), t.OfPoint(p1)); }
    }

    public partial class IntersectionResult
    {
        public XYZ XYZPoint { get; internal set; }
        public double Parameter { get; internal set; }
        internal double Distance { get; set; }
    }

    public partial class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curvas = new List<Curve>();

        public CurveLoop() { }

        public void Append(Curve curve)
        {
            if (curve == null) throw new ArgumentNullException("curve");
            if (curvas.Count > 0 && curvas[curvas.Count - 1].GetEndPoint(1).DistanceTo(curve.GetEndPoint(0)) > 1e-6)
                throw new ArgumentException("The input curve is not contiguous with the curves already in the loop.", "curve");
            curvas.Add(curve);
        }

        public IEnumerator<Curve> GetEnumerator() { return curvas.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return curvas.GetEnumerator(); }
    }

    /// <summary>A solid; this stand-in keeps its profile loops and extrusion, not a full boundary representation.</summary>
    public partial class Solid : GeometryObject
    {
        internal IList<CurveLoop> Perfis { get; set; }
        internal XYZ Direcao { get; set; }
        internal double Distancia { get; set; }
    }

    public static partial class GeometryCreationUtilities
    {
        public static Solid CreateExtrusionGeometry(IList<CurveLoop> profileLoops, XYZ extrusionDir, double extrusionDist)
        {
            if (profileLoops == null || profileLoops.Count == 0) throw new ArgumentException("No profile loops.", "profileLoops");
            if (extrusionDist <= 0) throw new ArgumentOutOfRangeException("extrusionDist");
            return new Solid { Perfis = profileLoops, Direcao = extrusionDir.Normalize(), Distancia = extrusionDist };
        }
    }

    public partial class BoundarySegment
    {
        private readonly Curve curva;

        internal BoundarySegment(Curve curva, ElementId elementId)
        {
            this.curva = curva;
            ElementId = elementId ?? ElementId.InvalidElementId;
        }

        internal ElementId ElementId { get; private set; }

        public Curve GetCurve() { return curva; }
    }

    public partial class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; set; }
        public byte Green { get; set; }
        public byte Blue { get; set; }
    }
}
