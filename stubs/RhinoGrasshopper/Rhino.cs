// Stand-in for Rhino (RhinoCommon), the CAD system that hosts Grasshopper and this plug-in.
// It holds only the members the plug-in calls, plus the few a host needs to hand it geometry.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Collections;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>
        /// Marshalled to the open editor window when called from another thread, else run at once.
        /// </summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            var editor = Grasshopper.Instances.DocumentEditor;
            if (editor != null && editor.IsHandleCreated && editor.InvokeRequired) editor.BeginInvoke(method, args);
            else method.DynamicInvoke(args);
        }
    }
}

namespace Rhino.Collections
{
    public class ArchivableDictionary
    {
        internal readonly Dictionary<string, string> Items = new Dictionary<string, string>();

        public bool ContainsKey(string key) => Items.ContainsKey(key);
        public string GetString(string key) => Items.TryGetValue(key, out var value) ? value : null;
        public void Set(string key, string value) => Items[key] = value;
    }
}

namespace Rhino.Runtime
{
    public abstract class CommonObject
    {
        public ArchivableDictionary UserDictionary { get; } = new ArchivableDictionary();
    }
}

namespace Rhino.Display
{
    /// <summary>The stand-in has no viewport, so nothing is drawn.</summary>
    public class DisplayPipeline
    {
        public void DrawBox(BoundingBox box, Color color, int thickness) { }
    }
}

namespace Rhino.Geometry
{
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

    /// <summary>A triangle repeats its third index as the fourth.</summary>
    public struct MeshFace
    {
        public int A, B, C, D;
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public bool IsTriangle => C == D;
    }

    public struct BoundingBox
    {
        private Point3f _min, _max;

        public BoundingBox(Point3f min, Point3f max) { _min = min; _max = max; }

        /// <summary>Its minimum lies above its maximum, so it is not valid and a union replaces it.</summary>
        public static BoundingBox Empty => new BoundingBox(new Point3f(1, 0, 0), new Point3f(-1, 0, 0));

        public bool IsValid => _min.X <= _max.X && _min.Y <= _max.Y && _min.Z <= _max.Z;

        public void Union(BoundingBox other)
        {
            if (!other.IsValid) return;
            if (!IsValid) { this = other; return; }
            _min = new Point3f(Math.Min(_min.X, other._min.X), Math.Min(_min.Y, other._min.Y), Math.Min(_min.Z, other._min.Z));
            _max = new Point3f(Math.Max(_max.X, other._max.X), Math.Max(_max.Y, other._max.Y), Math.Max(_max.Z, other._max.Z));
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh { get; } = new MeshingParameters();
    }

    public abstract class GeometryBase : Runtime.CommonObject
    {
        /// <summary>A deep copy, user dictionary included.</summary>
        public GeometryBase Duplicate()
        {
            var copy = DuplicateShape();
            foreach (var item in UserDictionary.Items) copy.UserDictionary.Set(item.Key, item.Value);
            return copy;
        }

        private protected abstract GeometryBase DuplicateShape();
    }

    /// <summary>A bilinear patch through four corners given in order around it.</summary>
    public class Surface : GeometryBase
    {
        internal readonly Point3f[] Corners;

        public Surface(Point3f a, Point3f b, Point3f c, Point3f d) { Corners = new[] { a, b, c, d }; }

        private protected override GeometryBase DuplicateShape() => new Surface(Corners[0], Corners[1], Corners[2], Corners[3]);
    }

    public class Brep : GeometryBase
    {
        internal readonly Surface[] Faces;

        public Brep(params Surface[] faces) { Faces = faces; }

        public static Brep TryConvertBrep(GeometryBase geometry) => geometry as Brep ?? (geometry is Surface s ? new Brep(s) : null);

        private protected override GeometryBase DuplicateShape() => new Brep(Faces.Select(f => (Surface)f.Duplicate()).ToArray());
    }

    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            Normals = new MeshVertexNormalList(this);
            TextureCoordinates = new MeshTextureCoordinateList();
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }

        /// <summary>One quad through the surface's corners, with texture coordinates from 0 to 1.</summary>
        public static Mesh CreateFromSurface(Surface surface, MeshingParameters parameters)
        {
            // The parameters argument is ignored and the mesh gets no vertex normals. Rhino's
            // mesher sets its density from the meshing parameters and returns meshes with normals.
            var mesh = new Mesh();
            foreach (var c in surface.Corners) mesh.Vertices.Add(c.X, c.Y, c.Z);
            mesh.TextureCoordinates.Add(0, 0);
            mesh.TextureCoordinates.Add(1, 0);
            mesh.TextureCoordinates.Add(1, 1);
            mesh.TextureCoordinates.Add(0, 1);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }

        /// <summary>One mesh a face.</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters parameters)
            => brep.Faces.Select(f => CreateFromSurface(f, parameters)).ToArray();

        /// <summary>Normals and texture coordinates are kept only where both meshes have one per vertex.</summary>
        public void Append(Mesh other)
        {
            int offset = Vertices.Count;
            bool keepNormals = Normals.Count == offset && other.Normals.Count == other.Vertices.Count;
            bool keepUVs = TextureCoordinates.Count == offset && other.TextureCoordinates.Count == other.Vertices.Count;
            Vertices.Items.AddRange(other.Vertices.Items);
            Faces.Items.AddRange(other.Faces.Items.Select(f => new MeshFace(f.A + offset, f.B + offset, f.C + offset, f.D + offset)));
            if (keepNormals) Normals.Items.AddRange(other.Normals.Items); else Normals.Items.Clear();
            if (keepUVs) TextureCoordinates.Items.AddRange(other.TextureCoordinates.Items); else TextureCoordinates.Items.Clear();
        }

        /// <summary>Drops the vertices no face uses and renumbers the faces.</summary>
        public bool Compact()
        {
            int count = Vertices.Count;
            var map = Enumerable.Repeat(-1, count).ToArray();
            foreach (var f in Faces.Items) map[f.A] = map[f.B] = map[f.C] = map[f.D] = 0;
            int next = 0;
            for (int i = 0; i < count; i++) if (map[i] == 0) map[i] = next++;
            Keep(Vertices.Items, map);
            if (Normals.Count == count) Keep(Normals.Items, map);
            if (TextureCoordinates.Count == count) Keep(TextureCoordinates.Items, map);
            for (int i = 0; i < Faces.Count; i++)
            {
                var f = Faces[i];
                Faces.Items[i] = new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D]);
            }
            return true;
        }

        private static void Keep<T>(List<T> items, int[] map)
        {
            var kept = items.Where((_, i) => map[i] >= 0).ToList();
            items.Clear();
            items.AddRange(kept);
        }

        public Mesh DuplicateMesh() => (Mesh)Duplicate();

        private protected override GeometryBase DuplicateShape()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Empty;
            foreach (var v in Vertices.Items) box.Union(new BoundingBox(v, v));
            return box;
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public abstract class MeshItemList<T>
    {
        internal readonly List<T> Items = new List<T>();

        public int Count => Items.Count;
        public T this[int index] => Items[index];
    }

    public class MeshVertexList : MeshItemList<Point3f>
    {
        public int Add(float x, float y, float z) { Items.Add(new Point3f(x, y, z)); return Count - 1; }
    }

    public class MeshTextureCoordinateList : MeshItemList<Point2f>
    {
        public int Add(float u, float v) { Items.Add(new Point2f(u, v)); return Count - 1; }
    }

    public class MeshFaceList : MeshItemList<MeshFace>
    {
        public int AddFace(int a, int b, int c) { Items.Add(new MeshFace(a, b, c)); return Count - 1; }
        public int AddFace(int a, int b, int c, int d) { Items.Add(new MeshFace(a, b, c, d)); return Count - 1; }

        /// <summary>Each quad A B C D becomes the triangles A B C and A C D.</summary>
        public bool ConvertQuadsToTriangles()
        {
            var triangles = Items.SelectMany(f => f.IsTriangle ? new[] { f } : new[] { new MeshFace(f.A, f.B, f.C), new MeshFace(f.A, f.C, f.D) }).ToList();
            bool changed = triangles.Count != Count;
            Items.Clear();
            Items.AddRange(triangles);
            return changed;
        }
    }

    public class MeshVertexNormalList : MeshItemList<Vector3f>
    {
        private readonly Mesh _mesh;

        internal MeshVertexNormalList(Mesh mesh) { _mesh = mesh; }

        /// <summary>
        /// Each vertex gets the sum of the normals of the faces around it, each face's normal being
        /// the cross product of its diagonals (of two edges, for a triangle).
        /// </summary>
        public bool ComputeNormals()
        {
            var p = _mesh.Vertices.Items;
            var sums = new Vector3f[p.Count];
            foreach (var f in _mesh.Faces.Items)
            {
                Point3f a = p[f.A], b = p[f.B], c = p[f.C], d = p[f.D];
                float ux = c.X - a.X, uy = c.Y - a.Y, uz = c.Z - a.Z;
                float vx = d.X - b.X, vy = d.Y - b.Y, vz = d.Z - b.Z;
                var n = new Vector3f(uy * vz - uz * vy, uz * vx - ux * vz, ux * vy - uy * vx);
                foreach (int i in new[] { f.A, f.B, f.C, f.D }.Distinct())
                    sums[i] = new Vector3f(sums[i].X + n.X, sums[i].Y + n.Y, sums[i].Z + n.Z);
            }
            // These are raw sums of unnormalised face normals and stay that way until
            // UnitizeNormals is called. RhinoCommon's ComputeNormals leaves unit-length vertex
            // normals by itself.
            Items.Clear();
            Items.AddRange(sums);
            return true;
        }

        public bool UnitizeNormals()
        {
            for (int i = 0; i < Count; i++)
            {
                var n = Items[i];
                float length = (float)Math.Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
                if (length > 0) Items[i] = new Vector3f(n.X / length, n.Y / length, n.Z / length);
            }
            return true;
        }
    }
}
