/*
 * Checks how AnimationData keeps frames, using the Quad and Triangle meshes from AbcExportTests:
 * StoreCompactFrame keeps faces, UVs and reference topology only with frame 0, ValidateTopology
 * compares later mesh lists against that reference, and RecordObject ignores a repeated id.
 */
using System.Collections.Generic;
using MotionExporter.Core;
using Rhino.Geometry;
using Xunit;
using static MotionExporter.Tests.AbcExportTests;

namespace MotionExporter.Tests
{
    public class AnimationDataTests
    {
        [Fact]
        public void Frame_zero_stores_topology_faces_and_uvs_and_later_frames_only_points()
        {
            var data = new AnimationData();
            data.StoreCompactFrame(0, new List<Mesh> { Quad(0), Triangle(0) }, true);
            data.StoreCompactFrame(1, new List<Mesh> { Quad(1), Triangle(1) }, false);

            var quad = data.CompactFrames[0][0];
            Assert.Equal(new[] { 0, 1, 2, 3 }, quad.FaceIndices);
            Assert.Equal(new[] { 4 }, quad.FaceCounts);
            Assert.Equal(new[] { 3 }, data.CompactFrames[0][1].FaceCounts);
            // The triangle's (i, 1 - i) texture coordinates, flattened in vertex order.
            Assert.Equal(new float[] { 0, 1, 1, 0, 2, -1 }, data.CompactFrames[0][1].UVs);
            // With the flag true the first normal reads (0, 1, 0), the quad's Z-facing normal in
            // (x, z, -y) form.
            Assert.Equal(new float[] { 0, 1, 0 }, new[] { quad.Normals[0], quad.Normals[1], quad.Normals[2] });
            Assert.Equal((4, 1), (data.ReferenceTopology[0].VertexCount, data.ReferenceTopology[0].FaceCount));

            var later = data.CompactFrames[1][0];
            Assert.Null(later.FaceIndices);
            Assert.Null(later.UVs);
            // Frame 1 was stored with the flag false, so Quad(1)'s first vertex stays (0, 1, 0).
            Assert.Equal(new float[] { 0, 1, 0 }, new[] { later.Vertices[0], later.Vertices[1], later.Vertices[2] });
            Assert.Equal(2, data.TotalFrames);
        }

        [Fact]
        public void ValidateTopology_reports_a_changed_object_count_and_vertex_count()
        {
            var data = new AnimationData();
            data.StoreCompactFrame(0, new List<Mesh> { Quad(0) }, true);

            // Frame 0 passes even with an empty list; later frames are compared with the reference
            // topology.
            Assert.True(data.ValidateTopology(0, new List<Mesh>()).Valid);
            Assert.True(data.ValidateTopology(1, new List<Mesh> { Quad(1) }).Valid);
            Assert.Equal((false, "Object count changed from 1 to 2"), data.ValidateTopology(1, new List<Mesh> { Quad(1), Quad(2) }));
            // Counts appear as vertices v and faces f, old before new.
            Assert.Equal((false, "Object 0 topology changed: 4v/1f -> 3v/1f"), data.ValidateTopology(1, new List<Mesh> { Triangle(1) }));
        }

        [Fact]
        public void RecordObject_keeps_one_entry_per_id()
        {
            var data = new AnimationData();
            data.RecordObject("obj_000", "First");
            data.RecordObject("obj_000", "Second");
            data.RecordObject("obj_001", "Other");

            // The first name recorded for an id is kept and the later one dropped.
            Assert.Equal(new[] { "First", "Other" }, data.Objects.ConvertAll(o => o.Name));
        }
    }
}
