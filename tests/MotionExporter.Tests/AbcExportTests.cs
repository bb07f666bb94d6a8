/*
 * Builds small animations in AnimationData, exports them with AbcExporter.Export, and reads the
 * written file back with the nested Ogawa reader to check values at fixed byte offsets and child
 * indices. Quad and Triangle shift their vertices along Y by the frame number, so each frame's
 * points differ; AnimationDataTests reuses them through a static import. The reader treats the
 * file as groups of child offsets and length-prefixed streams, and Child follows a path of indices
 * down from a group. Further tests cover naming, locale-independent time sampling, refused input
 * and output paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using MotionExporter.Core;
using Rhino.Geometry;
using Xunit;

namespace MotionExporter.Tests
{
    public class AbcExportTests
    {
        /// <summary>
        /// Unit square in the Z = 0 plane with one four-sided face, moved along Y by shift; Quad(0)
        /// has vertices (0,0,0), (1,0,0), (1,1,0), (0,1,0).
        /// </summary>
        internal static Mesh Quad(float shift)
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(0, shift, 0);
            mesh.Vertices.Add(1, shift, 0);
            mesh.Vertices.Add(1, shift + 1, 0);
            mesh.Vertices.Add(0, shift + 1, 0);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }

        /// <summary>
        /// One triangle at Z = 2 and 3, with texture coordinates (i, 1 - i), that is (0,1), (1,0),
        /// (2,-1).
        /// </summary>
        internal static Mesh Triangle(float shift)
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(0, shift, 2);
            mesh.Vertices.Add(1, shift, 2);
            mesh.Vertices.Add(0, shift + 1, 3);
            mesh.Faces.AddFace(0, 1, 2);
            for (int i = 0; i < 3; i++) mesh.TextureCoordinates.Add(i, 1 - i);
            return mesh;
        }

        /// <summary>
        /// Each call names a new GUID folder under the temp directory without creating it, so every
        /// export must also create its folder.
        /// </summary>
        private static string TempPath(string name) => Path.Combine(Path.GetTempPath(), "abc-" + Guid.NewGuid().ToString("N"), name);

        [Fact]
        public void Export_writes_a_frozen_Ogawa_archive_of_the_recorded_frames()
        {
            var data = new AnimationData(24);
            data.RecordObject("obj_000", "Box A");
            data.RecordObject("obj_001", "Tri B");
            // The flag is true, and the points checked below come out mapped from (x, y, z) to (x,
            // z, -y).
            for (int frame = 0; frame < 3; frame++)
                data.StoreCompactFrame(frame, new List<Mesh> { Quad(frame), Triangle(frame) }, true);
            string path = TempPath("anim.abc");

            AbcExporter.Export(data, path);

            var file = new Ogawa(path);
            Assert.Equal("Ogawa", Encoding.ASCII.GetString(file.Bytes, 0, 5));
            Assert.Equal(0xFF, file.Bytes[5]);
            var root = file.Children(file.Root);
            // Of the six root children only index 2 is a group; the others are streams.
            Assert.Equal(new[] { false, false, true, false, false, false }, root.Select(c => !Ogawa.IsStream(c)));
            Assert.Equal(10708, BitConverter.ToInt32(file.Stream(root[1]), 0));
            Assert.Equal(new[] { "anim" }, file.Names(file.Child(root[2], 2)));
            // Spaces in recorded names become underscores, so Box A is written as Box_A.
            Assert.Equal(new[] { "Box_A", "Tri_B" }, file.Names(file.Child(root[2], 1, 3)));
            Assert.Equal(new[] { "Box_AShape" }, file.Names(file.Child(root[2], 1, 1, 2)));
            // Quad(0) vertex (1,1,0) becomes (1,0,-1); the first sample holds four points as
            // twelve floats.
            Assert.Equal(new float[] { 0, 0, 0, 1, 0, 0, 1, 0, -1, 0, 0, -1 }, file.Floats(FirstPoints(file, root, 1)));
            Assert.Equal(new float[] { 0, 2, 0, 1, 2, 0, 0, 3, -1 }, file.Floats(FirstPoints(file, root, 2)));
        }

        /// <summary>The first sample of P: archive, root transform, object transform, mesh, .geom, P.</summary>
        private static ulong FirstPoints(Ogawa file, ulong[] root, int obj) => file.Child(root[2], 1, obj, 1, 0, 0, 1, 0);

        [Fact]
        public void Objects_without_names_or_missing_from_frames_keep_default_names_their_first_points_and_a_mesh()
        {
            var data = new AnimationData(24);
            // No names are recorded, frame 0 has a third, empty mesh, and frame 1 holds only the
            // quad; the flag is false, so points keep their input axes.
            data.StoreCompactFrame(0, new List<Mesh> { Quad(0), Triangle(0), new Mesh() }, false);
            data.StoreCompactFrame(1, new List<Mesh> { Quad(1) }, false);
            string path = TempPath("gap.abc");

            AbcExporter.Export(data, path);

            var file = new Ogawa(path);
            var root = file.Children(file.Root);
            // Unnamed objects are called object_ plus a three-digit index; the names header sits
            // one past the objects, at 4 for three objects and at 3 for two.
            Assert.Equal(new[] { "object_000", "object_001", "object_002" }, file.Names(file.Child(root[2], 1, 4)));
            var triangle = file.Child(root[2], 1, 2, 1, 0, 0, 1);
            // The triangle is absent from frame 1, so its sample at child 2 repeats its frame 0
            // points at child 0.
            Assert.Equal(file.Floats(file.Child(triangle, 0)), file.Floats(file.Child(triangle, 2)));
            Assert.Equal(new float[] { 0, 0, 2, 1, 0, 2, 0, 1, 3 }, file.Floats(file.Child(triangle, 2)));
            var empty = file.Child(root[2], 1, 3, 1);
            // The empty mesh still gets a mesh with two children, and its points sample holds no
            // values.
            Assert.Equal(2, file.Children(empty).Length);
            Assert.Empty(file.Floats(file.Child(empty, 0, 0, 1, 0)));
        }

        [Fact]
        public void Objects_whose_names_clash_get_unique_names()
        {
            var data = new AnimationData(24);
            data.RecordObject("obj_000", "Box A");
            data.RecordObject("obj_001", "Box.A");
            data.StoreCompactFrame(0, new List<Mesh> { Quad(0), Triangle(0) }, true);
            string path = TempPath("clash.abc");

            AbcExporter.Export(data, path);

            var file = new Ogawa(path);
            // Box A and Box.A both become Box_A, so the second gets the suffix _1.
            Assert.Equal(new[] { "Box_A", "Box_A_1" }, file.Names(file.Child(file.Children(file.Root)[2], 1, 3)));
        }

        [Fact]
        public void Time_sampling_holds_the_frame_rate_and_frame_count_in_any_locale()
        {
            var data = new AnimationData(25);
            for (int frame = 0; frame < 3; frame++)
                data.StoreCompactFrame(frame, new List<Mesh> { Quad(frame) }, true);
            string path = TempPath("time.abc");
            var culture = CultureInfo.CurrentCulture;
            // German formatting writes decimals with a comma, so the export must format numbers
            // independently of the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try { AbcExporter.Export(data, path); }
            finally { CultureInfo.CurrentCulture = culture; }

            var file = new Ogawa(path);
            var root = file.Children(file.Root);
            Assert.StartsWith("FramesPerTimeUnit=25.000000;", Encoding.UTF8.GetString(file.Stream(root[3])));
            var sampling = file.Stream(root[4]);
            // The sampling stream holds the frame count 3 as a uint32 at byte 24 and 1/25 as a
            // double at byte 28.
            Assert.Equal(3u, BitConverter.ToUInt32(sampling, 24));
            Assert.Equal(1 / 25.0, BitConverter.ToDouble(sampling, 28));
        }

        [Fact]
        public void Export_refuses_missing_data_and_data_without_frames()
        {
            string path = TempPath("none.abc");
            Assert.Throws<ArgumentNullException>(() => AbcExporter.Export(null, path));
            // Data with no stored frames is refused with this message, and neither refusal leaves
            // a file at the path.
            var error = Assert.Throws<InvalidOperationException>(() => AbcExporter.Export(new AnimationData(), path));
            Assert.Equal("No mesh frames to export. Press RUN first.", error.Message);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public void Export_appends_the_extension_and_creates_the_missing_folder()
        {
            var data = new AnimationData();
            data.StoreCompactFrame(0, new List<Mesh> { Quad(0) }, true);
            // The path ends in new/out: no extension, inside a folder that does not yet exist.
            string path = TempPath(Path.Combine("new", "out"));

            AbcExporter.Export(data, path);

            Assert.True(File.Exists(path + ".abc"));
        }

        /// <summary>Reads an Ogawa file: groups of child offsets, streams of bytes.</summary>
        private sealed class Ogawa
        {
            /// <summary>
            /// The highest bit of a child offset marks a stream; the remaining bits give its byte
            /// offset.
            /// </summary>
            private const ulong StreamBit = 0x8000000000000000UL;

            public Ogawa(string path) { Bytes = File.ReadAllBytes(path); }

            public byte[] Bytes { get; }
            public ulong Root => BitConverter.ToUInt64(Bytes, 8);

            public static bool IsStream(ulong child) => (child & StreamBit) != 0;

            public ulong[] Children(ulong group)
            {
                if (group == 0) return new ulong[0];
                // A group is a uint64 child count followed by that many uint64 offsets, so child i
                // sits at group + 8 + 8 * i.
                int count = (int)BitConverter.ToUInt64(Bytes, (int)group);
                return Enumerable.Range(0, count).Select(i => BitConverter.ToUInt64(Bytes, (int)group + 8 + 8 * i)).ToArray();
            }

            public ulong Child(ulong group, params int[] path)
            {
                // Each index steps one level down; an index past the end throws
                // IndexOutOfRangeException.
                foreach (int index in path) group = Children(group)[index];
                return group;
            }

            public byte[] Stream(ulong child)
            {
                // Masking off the stream bit leaves the offset, and offset 0 stands for an empty
                // stream.
                int offset = (int)(child & ~StreamBit);
                if (offset == 0) return new byte[0];
                int length = (int)BitConverter.ToUInt64(Bytes, offset);
                return Bytes.Skip(offset + 8).Take(length).ToArray();
            }

            /// <summary>A data sample: a 16-byte key, then the values.</summary>
            public float[] Floats(ulong child)
            {
                var bytes = Stream(child);
                // Values are 4-byte floats after the key, so a 64-byte sample yields (64 - 16) / 4
                // = 12 floats.
                return Enumerable.Range(0, (bytes.Length - 16) / 4).Select(i => BitConverter.ToSingle(bytes, 16 + 4 * i)).ToArray();
            }

            /// <summary>An object header: each child's length-prefixed name and metadata byte, then 32 hash bytes.</summary>
            public string[] Names(ulong header)
            {
                var bytes = Stream(header);
                var names = new List<string>();
                // The loop stops before the trailing 32 hash bytes.
                for (int at = 0; at < bytes.Length - 32; )
                {
                    int length = BitConverter.ToInt32(bytes, at);
                    names.Add(Encoding.UTF8.GetString(bytes, at + 4, length));
                    // Skips the length field, the name and the metadata byte; Box_A takes 4 + 5 +
                    // 1 = 10 bytes.
                    at += 4 + length + 1;
                }
                return names.ToArray();
            }
        }
    }
}
