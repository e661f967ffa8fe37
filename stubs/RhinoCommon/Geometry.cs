// Stand-in for the host, Rhino (a CAD program): not Rhino, only the types and members that the
// plug-in, the example and the tests call, as plain data given by whoever builds the document.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum MeshType { Render }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X, Y, Z;
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X, Y, Z;
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
        public float X, Y, Z;
    }

    public struct Point2f
    {
        public Point2f(float x, float y) { X = x; Y = y; }
        public float X, Y;
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0, T1;
        public double this[int index] => index == 0 ? T0 : T1;
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
    }

    /// <summary>A 4x4 matrix, indexed [row, column].</summary>
    public class Transform
    {
        private readonly double[,] m = new double[4, 4];

        public static Transform Identity
        {
            get
            {
                var t = new Transform();
                for (int i = 0; i < 4; i++) t[i, i] = 1;
                return t;
            }
        }

        public double this[int row, int column]
        {
            get => m[row, column];
            set => m[row, column] = value;
        }

        /// <summary>The 16 entries row after row, or column after column.</summary>
        public float[] ToFloatArray(bool rowDominant)
        {
            var result = new float[16];
            for (int r = 0; r < 4; r++)
                for (int c = 0; c < 4; c++)
                    result[rowDominant ? r * 4 + c : c * 4 + r] = (float)m[r, c];
            return result;
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters Default => new MeshingParameters();
    }

    /// <summary>A triangle has C equal to D.</summary>
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A, B, C, D;
        public bool IsQuad => C != D;
    }

    public class Mesh
    {
        public MeshVertexList Vertices { get; } = new MeshVertexList();
        public List<MeshFace> Faces { get; } = new List<MeshFace>();
        public List<Vector3f> Normals { get; } = new List<Vector3f>();
        public List<Point2f> TextureCoordinates { get; } = new List<Point2f>();
    }

    public struct ControlPoint
    {
        public ControlPoint(double x, double y, double z) : this(x, y, z, 1) { }
        public ControlPoint(double x, double y, double z, double weight) { Location = new Point3d(x, y, z); Weight = weight; }
        public Point3d Location;
        public double Weight;
    }

    /// <summary>Knots as Rhino keeps them: order + point count - 2 of them.</summary>
    public class NurbsCurve
    {
        public NurbsCurve(int order) { Order = order; }
        public int Order { get; }
        public KnotList Knots { get; } = new KnotList();
        public List<ControlPoint> Points { get; } = new List<ControlPoint>();
        public Interval Domain => Knots.Domain(Order);
    }

    /// <summary>Knots as Rhino keeps them: order + point count - 2 in each direction.</summary>
    public class NurbsSurface
    {
        public NurbsSurface(int orderU, int orderV, int pointCountU, int pointCountV)
        {
            OrderU = orderU;
            OrderV = orderV;
            Points = new NurbsSurfacePointList(pointCountU, pointCountV);
        }

        public int OrderU { get; }
        public int OrderV { get; }
        public KnotList KnotsU { get; } = new KnotList();
        public KnotList KnotsV { get; } = new KnotList();
        public NurbsSurfacePointList Points { get; }

        /// <summary>Every control point already holds its weight, so there is nothing to change.</summary>
        public bool MakeRational()
        {
            return true;
        }

        /// <summary>direction 0 is U, 1 is V.</summary>
        public Interval Domain(int direction)
        {
            return direction == 0 ? KnotsU.Domain(OrderU) : KnotsV.Domain(OrderV);
        }
    }

    public enum BrepLoopType { Outer, Inner }

    public class BrepTrim
    {
        private readonly NurbsCurve curve;
        public BrepTrim(NurbsCurve curve) { this.curve = curve; }
        public NurbsCurve ToNurbsCurve() => curve;
    }

    public class BrepLoop
    {
        public BrepLoopType LoopType { get; set; }
        public List<BrepTrim> Trims { get; } = new List<BrepTrim>();
    }

    public class BrepFace
    {
        private readonly NurbsSurface surface;
        public BrepFace(NurbsSurface surface) { this.surface = surface; }
        public List<BrepLoop> Loops { get; } = new List<BrepLoop>();
        public NurbsSurface ToNurbsSurface() => surface;
    }

    public class Brep
    {
        public List<BrepFace> Faces { get; } = new List<BrepFace>();

        public static Brep TryConvertBrep(object geometry)
        {
            return geometry as Brep ?? (geometry as Extrusion)?.ToBrep();
        }
    }

    /// <summary>An extrusion with the brep that it forms.</summary>
    public class Extrusion
    {
        private readonly Brep brepForm;
        public Extrusion(Brep brepForm) { this.brepForm = brepForm; }
        public bool HasBrepForm => brepForm != null;
        public Brep ToBrep() => brepForm;
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList : List<Point3d>
    {
        /// <summary>x, y, z of each vertex in turn.</summary>
        public float[] ToFloatArray()
        {
            return this.SelectMany(p => new[] { (float)p.X, (float)p.Y, (float)p.Z }).ToArray();
        }
    }

    public class KnotList : List<double>
    {
        /// <summary>The knot beyond the start or the end that Rhino does not keep: the end knot repeated.</summary>
        public double SuperfluousKnot(bool start)
        {
            return start ? this[0] : this[Count - 1];
        }

        /// <summary>The parameters between the knots that a curve of that order leaves in play.</summary>
        internal Interval Domain(int order)
        {
            return new Interval(this[order - 2], this[Count - order + 1]);
        }
    }

    public class NurbsSurfacePointList
    {
        private readonly ControlPoint[,] points;

        public NurbsSurfacePointList(int countU, int countV)
        {
            points = new ControlPoint[countU, countV];
        }

        public int CountU => points.GetLength(0);
        public int CountV => points.GetLength(1);
        public ControlPoint GetControlPoint(int u, int v) => points[u, v];

        public bool SetControlPoint(int u, int v, ControlPoint cp)
        {
            points[u, v] = cp;
            return true;
        }
    }
}
