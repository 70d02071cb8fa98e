// Stand-in for RhinoCommon's Rhino.Geometry: the points, vectors, transforms and meshes the plug-in calls, with real math.
namespace Rhino.Geometry;

public struct Point3d : IEquatable<Point3d>
{
    public double X, Y, Z;
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Point3d Origin => new(0, 0, 0);

    public void Transform(Transform xform)
    {
        var w = xform.M30 * X + xform.M31 * Y + xform.M32 * Z + xform.M33;
        if (w == 0) w = 1;
        var x = (xform.M00 * X + xform.M01 * Y + xform.M02 * Z + xform.M03) / w;
        var y = (xform.M10 * X + xform.M11 * Y + xform.M12 * Z + xform.M13) / w;
        var z = (xform.M20 * X + xform.M21 * Y + xform.M22 * Z + xform.M23) / w;
        X = x; Y = y; Z = z;
    }

    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
    public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
    public static implicit operator Point3d(Point3f p) => new(p.X, p.Y, p.Z);
    public bool Equals(Point3d other) => X == other.X && Y == other.Y && Z == other.Z;
    public override bool Equals(object? obj) => obj is Point3d p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
}

public struct Point3f
{
    public float X, Y, Z;
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Point2f
{
    public float X, Y;
    public Point2f(float x, float y) { X = x; Y = y; }
}

public struct Vector3f
{
    public float X, Y, Z;
    public Vector3f(float x, float y, float z) { X = x; Y = y; Z = z; }
}

public struct Vector3d
{
    public double X, Y, Z;
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public static Vector3d ZAxis => new(0, 0, 1);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    /// <summary>Scales to length 1; false (unchanged) for a zero vector.</summary>
    public bool Unitize()
    {
        var length = Length;
        if (length <= 1e-300 || double.IsNaN(length)) return false;
        X /= length; Y /= length; Z /= length;
        return true;
    }

    /// <summary>Vectors take the linear part of the transform only.</summary>
    public void Transform(Transform xform)
    {
        var x = xform.M00 * X + xform.M01 * Y + xform.M02 * Z;
        var y = xform.M10 * X + xform.M11 * Y + xform.M12 * Z;
        var z = xform.M20 * X + xform.M21 * Y + xform.M22 * Z;
        X = x; Y = y; Z = z;
    }

    public static Vector3d CrossProduct(Vector3d a, Vector3d b) =>
        new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Vector3d operator -(Vector3d v) => new(-v.X, -v.Y, -v.Z);
    public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
}

/// <summary>A 4x4 matrix, row-major: M[row][column]; points are column vectors.</summary>
public struct Transform
{
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;

    public static Transform Identity => new() { M00 = 1, M11 = 1, M22 = 1, M33 = 1 };

    public static Transform Translation(Vector3d motion)
    {
        var t = Identity;
        t.M03 = motion.X; t.M13 = motion.Y; t.M23 = motion.Z;
        return t;
    }

    /// <summary>Counter-clockwise turn by angleRadians about the axis through center.</summary>
    public static Transform Rotation(double angleRadians, Vector3d axis, Point3d center)
    {
        axis.Unitize();
        double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
        double x = axis.X, y = axis.Y, z = axis.Z;
        var r = Identity;
        r.M00 = t * x * x + c; r.M01 = t * x * y - s * z; r.M02 = t * x * z + s * y;
        r.M10 = t * x * y + s * z; r.M11 = t * y * y + c; r.M12 = t * y * z - s * x;
        r.M20 = t * x * z - s * y; r.M21 = t * y * z + s * x; r.M22 = t * z * z + c;
        return Translation(center - Point3d.Origin) * r * Translation(Point3d.Origin - center);
    }

    public double this[int row, int column]
    {
        // A row or column outside 0 to 3 is not rejected in this stub: Get and Set send any index
        // past 14, and any negative one, to M33, so this[5, 0] reads M33, where RhinoCommon's
        // indexer throws an IndexOutOfRangeException.
        get => Get(row * 4 + column);
        set => Set(row * 4 + column, value);
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var m = new Transform();
        for (var i = 0; i < 4; i++)
            for (var j = 0; j < 4; j++)
            {
                double sum = 0;
                for (var k = 0; k < 4; k++) sum += a[i, k] * b[k, j];
                m[i, j] = sum;
            }
        return m;
    }

    double Get(int i) => i switch
    {
        0 => M00, 1 => M01, 2 => M02, 3 => M03, 4 => M10, 5 => M11, 6 => M12, 7 => M13,
        8 => M20, 9 => M21, 10 => M22, 11 => M23, 12 => M30, 13 => M31, 14 => M32, _ => M33,
    };

    void Set(int i, double v)
    {
        switch (i)
        {
            case 0: M00 = v; break; case 1: M01 = v; break; case 2: M02 = v; break; case 3: M03 = v; break;
            case 4: M10 = v; break; case 5: M11 = v; break; case 6: M12 = v; break; case 7: M13 = v; break;
            case 8: M20 = v; break; case 9: M21 = v; break; case 10: M22 = v; break; case 11: M23 = v; break;
            case 12: M30 = v; break; case 13: M31 = v; break; case 14: M32 = v; break; default: M33 = v; break;
        }
    }
}

public enum MeshType { Default, Render, Analysis, Preview, Any }

public sealed class MeshingParameters
{
    /// <summary>
    /// FastRenderMesh is a bare instance with no settings in this stub, whereas RhinoCommon's
    /// preset carries meshing values such as density and tolerances.
    /// </summary>
    public static MeshingParameters FastRenderMesh { get; } = new();
}

public struct MeshFace
{
    public int A, B, C, D;
    public MeshFace(int a, int b, int c) { A = a; B = b; C = c; D = c; }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public bool IsQuad => C != D;
}

public class Mesh
{
    public MeshVertexList Vertices { get; } = new();
    public MeshVertexNormalList Normals { get; }
    public MeshTextureCoordinateList TextureCoordinates { get; } = new();
    public MeshFaceList Faces { get; } = new();

    public Mesh() => Normals = new MeshVertexNormalList(this);
}

public class MeshVertexList : List<Point3f>
{
    /// <summary>
    /// Add gives back nothing in this stub, while RhinoCommon's Add(x, y, z) returns the index of
    /// the new vertex.
    /// </summary>
    public void Add(double x, double y, double z) => Add(new Point3f((float)x, (float)y, (float)z));
}

public class MeshTextureCoordinateList : List<Point2f>
{
}

public class MeshFaceList : List<MeshFace>
{
}

public class MeshVertexNormalList : List<Vector3f>
{
    readonly Mesh _mesh;
    internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

    /// <summary>Vertex normals as the area-weighted sum of the face normals around each vertex.</summary>
    public bool ComputeNormals()
    {
        var sums = new Vector3d[_mesh.Vertices.Count];
        foreach (var f in _mesh.Faces)
        {
            var corners = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
            Point3d a = _mesh.Vertices[f.A], b = _mesh.Vertices[f.B], c = _mesh.Vertices[f.C];
            var n = Vector3d.CrossProduct(b - a, c - a);
            if (f.IsQuad) n += Vector3d.CrossProduct(c - a, (Point3d)_mesh.Vertices[f.D] - a);
            foreach (var i in corners) sums[i] += n;
        }
        Clear();
        foreach (var s in sums)
        {
            var n = s;
            n.Unitize();
            Add(new Vector3f((float)n.X, (float)n.Y, (float)n.Z));
        }
        return true;
    }
}
