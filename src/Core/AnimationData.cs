/*
 * Collects per-frame mesh snapshots for animation export. Each frame is a list of meshes whose
 * list position identifies the object. Frame 0 sets the reference topology: the vertex and face
 * counts per position. ValidateTopology compares later frames against it, so frame 0 must be
 * stored before any other frame validates. CompactMeshData.CreateFromMesh flattens each mesh into
 * float arrays, optionally remaps the axes to Y-up, and records a bounding box in those same axes.
 * Only frame 0 gets faces and UVs, because later frames are expected to keep that topology.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace MotionExporter.Core
{
    /// <summary>
    /// Stores animation data collected from Grasshopper for export.
    /// Uses compact vertex arrays for fast collection and export.
    /// </summary>
    public class AnimationData
    {
        public string Version { get; set; } = "1.0";
        public int Fps { get; set; } = 24;
        public int TotalFrames { get; set; } = 0;
        /// <summary>
        /// Duration in seconds is TotalFrames divided by Fps. For example, 48 frames at 24 fps give
        /// 2.0 s. A zero or negative Fps yields 0 instead of a division by zero.
        /// </summary>
        public double Duration => Fps > 0 ? TotalFrames / (double)Fps : 0;

        /// <summary>List of objects in the animation</summary>
        public List<ObjectAnimData> Objects { get; set; } = new List<ObjectAnimData>();

        /// <summary>
        /// Compact frame data: frame -> list of compact meshes per object.
        /// Key = frame index, Value = list of CompactMeshData for each object
        /// </summary>
        public Dictionary<int, List<CompactMeshData>> CompactFrames { get; private set; } = new
            Dictionary<int, List<CompactMeshData>>();

        /// <summary>Reference topology: face/vertex counts per object from frame 0</summary>
        public List<MeshTopology> ReferenceTopology { get; private set; } = new List<MeshTopology>();

        public AnimationData() { }
        public AnimationData(int fps) { Fps = fps; }

        /// <summary>
        /// The lookup is a linear search on Id. A duplicate id is ignored, so the first name
        /// recorded for an id is the one kept.
        /// </summary>
        public void RecordObject(string id, string name)
        {
            var existing = Objects.Find(o => o.Id == id);
            if (existing == null)
            {
                Objects.Add(new ObjectAnimData { Id = id, Name = name });
            }
        }

        /// <summary>
        /// Fps and Version keep their values. Only the collected objects, frames, reference
        /// topology and frame count are reset.
        /// </summary>
        public void Clear()
        {
            Objects.Clear();
            CompactFrames.Clear();
            ReferenceTopology.Clear();
            TotalFrames = 0;
        }

        /// <summary>
        /// Store compact frame data using raw vertex arrays.
        /// </summary>
        public void StoreCompactFrame(
            int frame,
            List<Mesh> meshes,
            bool yUp)
        {
            // Frame 0: store topology
            if (frame == 0)
            {
                // Storing frame 0 replaces the reference. A null mesh is recorded as 0 vertices
                // and 0 faces, so a later null at the same position still validates.
                ReferenceTopology.Clear();
                foreach (var mesh in meshes)
                {
                    ReferenceTopology.Add(new MeshTopology
                    {
                        VertexCount = mesh?.Vertices.Count ?? 0,
                        FaceCount = mesh?.Faces.Count ?? 0
                    });
                }
            }

            var compacts = new List<CompactMeshData>(meshes.Count);
            foreach (var mesh in meshes)
            {
                // A null or vertex-free mesh yields a null entry rather than being skipped. This
                // keeps each list index aligned with its object position.
                compacts.Add(CompactMeshData.CreateFromMesh(mesh, frame == 0, yUp));
            }

            // Storing the same frame number again overwrites the earlier list.
            CompactFrames[frame] = compacts;
            // TotalFrames tracks the highest stored frame plus one, not the count of stored
            // frames. Storing only frames 0 and 9 gives 10.
            if (frame + 1 > TotalFrames)
                TotalFrames = frame + 1;
        }

        /// <summary>Validate that topology matches reference (frame 0)</summary>
        public (bool Valid, string Error) ValidateTopology(int frame, List<Mesh> meshes)
        {
            // Frame 0 always passes because it is the frame that defines the reference.
            if (frame == 0) return (true, "");

            // If frame 0 was never stored, ReferenceTopology is empty, so any non-empty mesh list
            // fails here.
            if (meshes.Count != ReferenceTopology.Count)
            {
                return (false, $"Object count changed from {ReferenceTopology.Count} to {meshes.Count}");
            }

            // The loop stops at the first mismatching object. For example, a reference of 8v/6f
            // against a mesh with 10 vertices reports "Object 0 topology changed: 8v/6f ->
            // 10v/6f".
            for (int i = 0; i < meshes.Count; i++)
            {
                var refTopo = ReferenceTopology[i];
                var mesh = meshes[i];
                var vertCount = mesh?.Vertices.Count ?? 0;
                var faceCount = mesh?.Faces.Count ?? 0;

                if (vertCount != refTopo.VertexCount || faceCount != refTopo.FaceCount)
                {
                    return (false, $"Object {i} topology changed: {refTopo.VertexCount}v/{refTopo.FaceCount}f -> {vertCount}v/{faceCount}f");
                }
            }

            return (true, "");
        }

        public string GetSummary()
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== MOTION EXPORT DATA ===");
            sb.AppendLine($"  Version   : {Version}");
            sb.AppendLine($"  FPS       : {Fps}");
            sb.AppendLine($"  Frames    : {TotalFrames}");
            // F2 prints two decimals. For example, 2 seconds appear as "2.00s".
            sb.AppendLine($"  Duration  : {Duration:F2}s");
            sb.AppendLine($"  Objects   : {Objects.Count}");
            foreach (var obj in Objects)
            {
                sb.AppendLine($"    [{obj.Id}] {obj.Name}");
            }
            return sb.ToString();
        }

        public class MeshTopology
        {
            public int VertexCount { get; set; }
            public int FaceCount { get; set; }
        }
    }

    /// <summary>
    /// Metadata for an animated object
    /// </summary>
    public class ObjectAnimData
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "mesh";
    }

    /// <summary>
    /// Compact mesh data for fast collection and export.
    /// Converts Rhino meshes to flat vertex arrays directly.
    /// </summary>
    public class CompactMeshData
    {
        /// <summary>
        /// Vertices and Normals hold three floats per vertex, xyz interleaved. UVs holds two floats
        /// per vertex.
        /// </summary>
        public float[]? Vertices { get; set; }
        public float[]? Normals { get; set; }
        public float[]? UVs { get; set; }
        public int[]? FaceIndices { get; set; }
        /// <summary>
        /// FaceCounts gives 3 or 4 for each face, and FaceIndices holds all faces' indices back to
        /// back. For example, one triangle followed by one quad gives counts [3, 4] and 7 indices.
        /// </summary>
        public int[]? FaceCounts { get; set; }

        public bool HasVertices => Vertices != null && Vertices.Length > 0;

        /// <summary>Bounding box Min (yUp-adjusted)</summary>
        public double MinX { get; set; } = 1e30;
        /// <summary>
        /// The minimums start at 1e30 and the maximums at -1e30, so the first vertex replaces all
        /// six. A mesh without vertices never reaches the loop, because CreateFromMesh returns null
        /// first.
        /// </summary>
        public double MinY { get; set; } = 1e30;
        public double MinZ { get; set; } = 1e30;

        /// <summary>Bounding box Max (yUp-adjusted)</summary>
        public double MaxX { get; set; } = -1e30;
        public double MaxY { get; set; } = -1e30;
        public double MaxZ { get; set; } = -1e30;

        /// <summary>
        /// Create compact data directly from a Rhino Mesh.
        /// </summary>
        public static CompactMeshData? CreateFromMesh(Mesh mesh, bool isRestPose, bool yUp)
        {
            // A null or empty mesh produces null and no bounding box. The frame list stores that
            // null in place.
            if (mesh == null || mesh.Vertices.Count == 0) return null;

            var data = new CompactMeshData();
            int vertCount = mesh.Vertices.Count;

            // Vertices — track bounding box
            data.Vertices = new float[vertCount * 3];
            for (int i = 0; i < vertCount; i++)
            {
                var v = mesh.Vertices[i];
                // Y-up maps (x, y, z) to (x, z, -y). For example, (1, 2, 3) becomes (1, 3, -2).
                if (yUp)
                {
                    data.Vertices[i * 3] = v.X;
                    data.Vertices[i * 3 + 1] = v.Z;
                    data.Vertices[i * 3 + 2] = -v.Y;

                    // Track bbox in yUp space
                    if (v.X < data.MinX) data.MinX = v.X;
                    // The box is tracked on the remapped values, so it bounds the vertices exactly
                    // as they are stored.
                    if (v.Z < data.MinY) data.MinY = v.Z;
                    if ((-v.Y) < data.MinZ) data.MinZ = -v.Y;
                    if (v.X > data.MaxX) data.MaxX = v.X;
                    if (v.Z > data.MaxY) data.MaxY = v.Z;
                    if ((-v.Y) > data.MaxZ) data.MaxZ = -v.Y;
                }
                else
                {
                    data.Vertices[i * 3] = v.X;
                    data.Vertices[i * 3 + 1] = v.Y;
                    data.Vertices[i * 3 + 2] = v.Z;

                    // Track bbox in native space
                    if (v.X < data.MinX) data.MinX = v.X;
                    if (v.Y < data.MinY) data.MinY = v.Y;
                    if (v.Z < data.MinZ) data.MinZ = v.Z;
                    if (v.X > data.MaxX) data.MaxX = v.X;
                    if (v.Y > data.MaxY) data.MaxY = v.Y;
                    if (v.Z > data.MaxZ) data.MaxZ = v.Z;
                }
            }

            // Normals - Rhino MeshNormal may not match vertex count, compute if needed
            if (mesh.Normals.Count != vertCount)
            {
                // This recomputes and unitizes normals on the mesh that was passed in, not on a
                // copy. The caller's mesh changes as a side effect.
                mesh.Normals.ComputeNormals();
                mesh.Normals.UnitizeNormals();
            }

            data.Normals = new float[vertCount * 3];
            for (int i = 0; i < vertCount; i++)
            {
                // An index beyond Normals.Count falls back to (0, 0, 1), so the array is always
                // fully filled.
                var n = i < mesh.Normals.Count ? mesh.Normals[i] : new Vector3f(0, 0, 1);
                if (yUp)
                {
                    // Normals use the same remap as the vertices, so shading directions stay
                    // consistent with the positions.
                    data.Normals[i * 3] = n.X;
                    data.Normals[i * 3 + 1] = n.Z;
                    data.Normals[i * 3 + 2] = -n.Y;
                }
                else
                {
                    data.Normals[i * 3] = n.X;
                    data.Normals[i * 3 + 1] = n.Y;
                    data.Normals[i * 3 + 2] = n.Z;
                }
            }

            // Faces and UVs (only for rest pose - topology shouldn't change)
            if (isRestPose)
            {
                // The capacity of four per face is the upper bound, because each face adds three
                // or four indices.
                var indices = new List<int>(mesh.Faces.Count * 4);
                data.FaceCounts = new int[mesh.Faces.Count];

                for (int i = 0; i < mesh.Faces.Count; i++)
                {
                    var face = mesh.Faces[i];
                    indices.Add(face.A);
                    indices.Add(face.B);
                    indices.Add(face.C);
                    // A quad adds its fourth index D, and FaceCounts records how many indices each
                    // face used, so a reader can walk FaceIndices.
                    if (!face.IsTriangle) indices.Add(face.D);
                    data.FaceCounts[i] = face.IsTriangle ? 3 : 4;
                }
                data.FaceIndices = indices.ToArray();

                // UVs
                if (mesh.TextureCoordinates.Count == vertCount)
                {
                    // UVs are filled only when there is exactly one texture coordinate per vertex.
                    // Otherwise UVs stays null. UVs are not remapped for Y-up.
                    data.UVs = new float[vertCount * 2];
                    for (int i = 0; i < vertCount; i++)
                    {
                        var uv = mesh.TextureCoordinates[i];
                        data.UVs[i * 2] = uv.X;
                        data.UVs[i * 2 + 1] = uv.Y;
                    }
                }
            }

            return data;
        }
    }
}
