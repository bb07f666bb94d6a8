/*
 * Writes mesh animation to an Alembic archive laid out in the Ogawa container format: each object
 * becomes an Xform with one PolyMesh child, and all object Xforms sit under a single root Xform
 * named after the file. BuildAndWrite regroups the per-frame mesh lists into per-object frame
 * lists, then builds the tree bottom-up through OgawaBuilder. Each AddStream or AddGroup call
 * returns an entry index, and later groups use that index as a child reference. One MetaDataMap is
 * shared by every builder, so an identical metadata string gets a single index, and its table is
 * serialized only after every index has been requested. WriteToFile then lays the entries out in
 * the order they were added and writes the root group last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace MotionExporter.Core
{
public static class AbcExporter
{
    /// <summary>
    /// Property type codes; MakeCompoundHeader packs them into the low two bits of each property
    /// header word.
    /// </summary>
    private const uint  PT_COMPOUND    = 0;
    private const uint  PT_SCALAR      = 1;
    private const uint  PT_ARRAY       = 2;
    /// <summary>
    /// Plain-old-data type codes, shifted into bits 4 to 7 of a non-compound property header word.
    /// </summary>
    private const uint  POD_BOOLEAN    = 0;
    private const uint  POD_UINT8      = 1;
    private const uint  POD_INT8       = 2;
    private const uint  POD_INT32      = 6;
    private const uint  POD_FLOAT32    = 10;
    private const uint  POD_FLOAT64    = 11;

    /// <summary>
    /// Adds the ".abc" extension when it is missing and creates the target folder before building.
    /// A null data object or an empty frame map throws before any file is opened. Example:
    /// "out/run" is written as "out/run.abc".
    /// </summary>
    public static void Export(AnimationData data, string filePath, bool yUp = true,
        IProgress<int> progress = null)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (data.CompactFrames == null || data.CompactFrames.Count == 0)
            throw new InvalidOperationException("No mesh frames to export. Press RUN first.");
        if (!filePath.EndsWith(".abc", StringComparison.OrdinalIgnoreCase)) filePath += ".abc";
        string? dir = Path.GetDirectoryName(filePath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        BuildAndWrite(data, filePath, yUp, progress);
    }

    private static void BuildAndWrite(AnimationData data, string filePath, bool yUp,
        IProgress<int> progress = null)
    {
        // A frame rate below 1 is clamped to 1, so dt is at most one second; 24 fps gives a dt of
        // about 0.041667.
        int    fps      = Math.Max(1, data.Fps);
        double dt       = 1.0 / fps;
        // Frame keys are sorted, so sample i of every property is the i-th smallest frame number,
        // whatever the dictionary order or any gaps in the numbering.
        var sortedKeys  = data.CompactFrames.Keys.OrderBy(f => f).ToList();
        int    numFrames = sortedKeys.Count;
        // The object count is the length of the longest per-frame list, and list position is what
        // identifies an object across frames.
        int    numObjs   = data.CompactFrames.Values.Max(ml => ml.Count);

        var objFrames   = new List<CompactMeshData>[numObjs];
        var objNames    = new string[numObjs];
        for (int oi = 0; oi < numObjs; oi++)
        {
            objFrames[oi] = new List<CompactMeshData>(numFrames);
            foreach (int f in sortedKeys)
            {
                var ml = data.CompactFrames[f];
                // An object missing from a shorter frame list gets a null slot, which
                // BuildPolyMeshObjectGroup fills with that object's first mesh that has vertices.
                // Example: frames {0:[a,b], 1:[a]} give numObjs 2 and objFrames[1] = [b, null].
                objFrames[oi].Add(oi < ml.Count ? ml[oi] : null!);
            }
            // Names are taken from data.Objects at the same position; a position past the end of
            // that list gets a name such as "object_003".
            objNames[oi] = oi < data.Objects.Count
                ? SanitizeName(data.Objects[oi].Name) : $"object_{oi:D3}";
            // Sibling transforms must have unique names, so a name already taken gets a number:
            // "Box A" and "Box.A" become "Box_A" and "Box_A_1".
            string baseName = objNames[oi];
            // The suffix is always applied to the base name rather than to the previous attempt,
            // so a second clash gives "Box_A_2" rather than "Box_A_1_1". Only earlier slots are
            // searched.
            for (int n = 1; Array.IndexOf(objNames, objNames[oi], 0, oi) >= 0; n++)
                objNames[oi] = $"{baseName}_{n}";
        }

        var builder = new OgawaBuilder();
        var metaMap = new MetaDataMap();

        // Indexed metadata
        double fpt = dt > 1e-6 ? 1.0 / dt : 24.0;
        // FramesPerTimeUnit is the inverse of dt, formatted with six decimals in the invariant
        // culture, so 30 fps is written as 30.000000 whatever the machine's locale.
        string indexedMeta =
            $"FramesPerTimeUnit={fpt.ToString("F6", CultureInfo.InvariantCulture)};" +
            $"_ai_AlembicVersion=Alembic 1.8.3 (built May  9 2023 12:37:10);" +
            $"_ai_Application=D5MotionExporter;" +
            $"_ai_DateWritten={DateTime.Now:ddd MMM dd HH:mm:ss yyyy};" +
            $"_ai_Description=D5MotionExporter";
        // This stream is added before any object, but it is referenced only by the archive's
        // top-level children at the end.
        int tokIndexedMeta = builder.AddStream(Encoding.UTF8.GetBytes(indexedMeta));

        var objGroupIdxs = new List<int>();
        var objIsGroups = new List<bool>();
        var childXformIdxs = new List<int>();   // grp idx of each inner Xform
        var childXformNames = new List<string>();
        var childXformMetas = new List<uint>();

        // This is the first metadata request, so this Xform string takes index 1 in the shared
        // table; later requests for the same string return 1 again.
        uint metaXform = metaMap.GetIndex("schema=AbcGeom_Xform_v3;schemaObjTitle=AbcGeom_Xform_v3:.xform");

        for (int oi = 0; oi < numObjs; oi++)
        {
            // Reports 0 to 90 percent across the object loop. With 4 objects it reports 0, 22, 45
            // and 67.
            progress?.Report((int)((float)oi / numObjs * 90));
            string objName = objNames[oi];

            // PolyMesh + Shape
            string shapeName = objName + "Shape";
            // The mesh group is built first because the Xform group needs its entry index as a
            // child. The mesh's selfBnds group index comes back through the out parameter.
            int meshGrp = BuildPolyMeshObjectGroup(builder, metaMap, shapeName, objFrames[oi],
                numFrames, yUp, out int meshSelfBnds);

            // Inner Xform (Transform + Shape)
            int   xformGrp = BuildXformObjectGroup(builder, metaMap, objName, meshGrp, shapeName,
                numFrames, meshSelfBnds);
            // These three lists are filled at the same position, so the root wrapper's header
            // names and metadata line up with its child groups.
            childXformIdxs.Add(xformGrp);
            childXformNames.Add(objName);
            childXformMetas.Add(metaXform);
        }

        // ── Build & Setup Root wrapper Xform ──────────────────────────────────
        string archiveName = Path.GetFileNameWithoutExtension(filePath);
        // A path such as ".abc" has an empty name without its extension, so the root falls back to
        // "Root".
        if (string.IsNullOrWhiteSpace(archiveName)) archiveName = "Root";

        // Root wrapper containing ALL object Xforms
        int rootWrapperGrp = BuildRootXformObjectGroup(builder, metaMap, archiveName,
            childXformIdxs.ToArray(), childXformNames.ToArray(), childXformMetas.ToArray());
        objGroupIdxs.Add(rootWrapperGrp);
        objIsGroups.Add(true);

        // Archive-level child bounds over all objects and frames
        double rootMinX = 1e30, rootMinY = 1e30, rootMinZ = 1e30;
        double rootMaxX = -1e30, rootMaxY = -1e30, rootMaxZ = -1e30;
        bool hasRootBounds = false;
        for (int f = 0; f < numFrames; f++)
        {
            for (int oi = 0; oi < numObjs; oi++)
            {
                var mesh = f < objFrames[oi].Count ? objFrames[oi][f] : null;
                if (mesh != null && mesh.HasVertices)
                {
                    if (mesh.MinX < rootMinX) rootMinX = mesh.MinX;
                    if (mesh.MinY < rootMinY) rootMinY = mesh.MinY;
                    if (mesh.MinZ < rootMinZ) rootMinZ = mesh.MinZ;
                    if (mesh.MaxX > rootMaxX) rootMaxX = mesh.MaxX;
                    if (mesh.MaxY > rootMaxY) rootMaxY = mesh.MaxY;
                    if (mesh.MaxZ > rootMaxZ) rootMaxZ = mesh.MaxZ;
                    hasRootBounds = true;
                }
            }
        }
        // With no vertices in any object or frame, the bounds default to a cube from -1 to 1.
        if (!hasRootBounds) { rootMinX=-1; rootMinY=-1; rootMinZ=-1; rootMaxX=1; rootMaxY=1; rootMaxZ=1; }

        // Six doubles in argument order (min x, y, z, then max x, y, z) behind the 16-byte prefix
        // added by WithKey.
        int tokChildBnds = builder.AddStream(WithKey(MeshEncoder.EncodeBox3d(rootMinX, rootMinY, rootMinZ, rootMaxX, rootMaxY, rootMaxZ)));
        int childBndsGrp = builder.AddGroup([tokChildBnds]);
        uint metaChildBnds = metaMap.GetIndex("interpretation=box");
        // One scalar float64 property of extent 6 whose first and last are both 0, which sets the
        // 0x800 flag in its header word.
        byte[] childBndsHeader = MakeCompoundHeader(new[]
        {
            new PropDef(".childBnds", PT_SCALAR, POD_FLOAT64, 6, 1, (uint)numFrames, 0u,0u, metaChildBnds),
        });
        int tokChildBndsHdr = builder.AddStream(childBndsHeader);
        // A compound group lists its child groups first and its header stream last; the archive
        // root group below has the same shape.
        int archivePropsGrp = builder.AddGroup([childBndsGrp, tokChildBndsHdr], [true, false]);

        var rootChildGrps = new List<int> { archivePropsGrp };
        var rootChildIsGroups = new List<bool> { true };
        rootChildGrps.AddRange(objGroupIdxs);
        rootChildIsGroups.AddRange(objIsGroups);

        // Object header stream
        uint metaRootXform = metaMap.GetIndex("schema=AbcGeom_Xform_v3;schemaObjTitle=AbcGeom_Xform_v3:.xform");
        // The archive root's object header names only the wrapper Xform as its child.
        int tokRootHdr = builder.AddStream(BuildObjectHeaderStream(new[] { archiveName }, new[] { metaRootXform }));
        rootChildGrps.Add(tokRootHdr); rootChildIsGroups.Add(false);

        int rootGrpIdx = builder.AddGroup(rootChildGrps.ToArray(), rootChildIsGroups.ToArray());
        // ── Time sampling ──────────────────────────────────────────────────────
        int tokTimeSampling = builder.AddStream(BuildTimeSamplingStream(numFrames, dt));

        // ── Alembic version, API version, archive metadata ───────────────────
        int tokLibVersion = builder.AddStream(new byte[4]);                     // Alembic lib version = 0
        int tokApiVersion = builder.AddStream(BitConverter.GetBytes(10708));   // API version
        // Serialized after every GetIndex call in the builders, so the table holds each index
        // written into a header. With the current calls it holds seven strings.
        int tokMetaTable = builder.AddStream(metaMap.Serialize());

        // The six top-level children in their fixed order; only the root object group is a group,
        // and the rest are streams.
        builder.SetRootChildren(
            [tokLibVersion, tokApiVersion, rootGrpIdx, tokIndexedMeta, tokTimeSampling, tokMetaTable],
            [false, false, true,     false,false,  false]);

        // Offsets are computed and the file is written only now; nothing reaches disk before this
        // call.
        builder.WriteToFile(filePath);
    }

    // ── PolyMesh object group ──────────────────────────────────────────────────

    private static int BuildPolyMeshObjectGroup(OgawaBuilder b, MetaDataMap metaMap, string objName,
        List<CompactMeshData> frames, int numFrames, bool yUp, out int selfBndsGrp)
    {
        // Topology, UVs and the replacement for null frames all come from this first frame that
        // has vertices.
        var first = frames.FirstOrDefault(m => m != null && m.HasVertices);
        // An object with no vertices in any frame is written as a polymesh with no points, faces or
        // normals, so it has the same .geom compound and header as the polymesh its parent lists.
        if (first == null) first = new CompactMeshData();

        double meshMinX = 1e30, meshMinY = 1e30, meshMinZ = 1e30;
        double meshMaxX = -1e30, meshMaxY = -1e30, meshMaxZ = -1e30;
        bool hasBounds = false;
        // Through frames[f] ?? first, a null slot contributes the bounds of the first mesh.
        for (int f = 0; f < frames.Count; f++)
        {
            var mesh = frames[f] ?? first;
            if (mesh != null && mesh.HasVertices)
            {
                if (mesh.MinX < meshMinX) meshMinX = mesh.MinX;
                if (mesh.MinY < meshMinY) meshMinY = mesh.MinY;
                if (mesh.MinZ < meshMinZ) meshMinZ = mesh.MinZ;
                if (mesh.MaxX > meshMaxX) meshMaxX = mesh.MaxX;
                if (mesh.MaxY > meshMaxY) meshMaxY = mesh.MaxY;
                if (mesh.MaxZ > meshMaxZ) meshMaxZ = mesh.MaxZ;
                hasBounds = true;
            }
        }
        if (!hasBounds) { meshMinX=-1; meshMinY=-1; meshMinZ=-1; meshMaxX=1; meshMaxY=1; meshMaxZ=1; }

        int tokSelfBnds = b.AddStream(WithKey(MeshEncoder.EncodeBox3d(meshMinX, meshMinY, meshMinZ, meshMaxX, meshMaxY, meshMaxZ)));
        // selfBnds holds a single stream, however many frames there are.
        selfBndsGrp      = b.AddGroup([tokSelfBnds]);

        // P sampled triples
        int[] pTokens = new int[numFrames * 2];
        for (int f = 0; f < frames.Count; f++)
        {
            var m         = frames[f] ?? first;
            pTokens[f * 2]     = b.AddStream(WithKey(MeshEncoder.EncodeFloatArray(m.Vertices)));
            pTokens[f * 2 + 1] = b.AddStream([]);
        }
        int pSampledGrp = b.AddGroup(pTokens, AllFalse(numFrames * 2));

        // Face indices and face counts are stored once, from the first mesh with vertices; later
        // frames supply only positions and normals.
        int tokPI = b.AddStream(WithKey(MeshEncoder.EncodeIntArray(first.FaceIndices)));
        int tokPIDim = b.AddStream([]);
        int faceIndicesGrp = b.AddGroup([tokPI, tokPIDim], [false, false]);

        int tokPC = b.AddStream(WithKey(MeshEncoder.EncodeIntArray(first.FaceCounts)));
        int tokPCDim = b.AddStream([]);
        int faceCountsGrp = b.AddGroup([tokPC, tokPCDim], [false, false]);

        // .geom
        int tokMeshType = b.AddStream(WithKey([1]));
        int tokMTGrp    = b.AddGroup([tokMeshType]);
        var geomProps = new[] { new PropDef("meshtype", PT_SCALAR, POD_BOOLEAN, 1, 0, 1, 0, 0) };
        int tokGeomHdr  = b.AddStream(MakeCompoundHeader(geomProps));
        int geomGrp     = b.AddGroup([tokMTGrp, tokGeomHdr], [true, false]);

        // .userProperties compound group (empty)
        int userPropsGrp = b.AddGroup([], []);

        // N sampled
        int[] nTokens = new int[numFrames * 2];
        for (int f = 0; f < frames.Count; f++)
        {
            var m         = frames[f] ?? first;
            nTokens[f * 2]     = b.AddStream(WithKey(MeshEncoder.EncodeFloatArray(m.Normals)));
            nTokens[f * 2 + 1] = b.AddStream([]);
        }
        int nSampledGrp = b.AddGroup(nTokens, AllFalse(numFrames * 2));

        // UVs are optional and, like the topology, are written once from the first mesh.
        bool    hasUVs = first.UVs != null && first.UVs.Length > 0;
        int uvSampledGrp = -1;
        if (hasUVs)
        {
            int tokUV   = b.AddStream(WithKey(MeshEncoder.EncodeFloatArray(first.UVs!)));
            int tokUVDim= b.AddStream([]);
            uvSampledGrp = b.AddGroup([tokUV, tokUVDim], [false, false]);
        }

        // Metadata for PolyMesh / Geom params
        uint metaSelfBnds = metaMap.GetIndex("interpretation=box");
        uint metaPoint    = metaMap.GetIndex("interpretation=point");
        uint metaNormal   = metaMap.GetIndex("interpretation=normal;isGeomParam=true;podExtent=3;podName=float32_t");
        uint metaUV       = metaMap.GetIndex("isGeomParam=true;podExtent=2;podName=float32_t");

        // P and N declare first 1 and last numFrames-1, which MakeCompoundHeader treats as its
        // default range, so no explicit pair is written. The compound entries declare no samples.
        var allProps = new List<PropDef> {
            new(".selfBnds",    PT_SCALAR, POD_FLOAT64, 6,  1, (uint)numFrames, 0u,0u, metaSelfBnds),
            new("P",            PT_ARRAY,  POD_FLOAT32, 3,  1, (uint)numFrames, 1u, (uint)(numFrames-1), metaPoint),
            new(".faceIndices", PT_ARRAY,  POD_INT32,   1,  1, (uint)numFrames, 0u,0u,  0),
            new(".faceCounts",  PT_ARRAY,  POD_INT32,   1,  1, (uint)numFrames, 0u,0u,  0),
            new(".userProperties", PT_COMPOUND, 0,      0,  0, 0,              0u,0u,  0),
            new(".arbGeomParams", PT_COMPOUND, 0,       0,  0, 0,              0u,0u,  0),
            new("N",            PT_ARRAY,  POD_FLOAT32, 3,  1, (uint)numFrames, 1u, (uint)(numFrames-1), metaNormal),
        };
        // Seven child groups here match the seven header entries above; the uv group adds one to
        // each list, and the header stream goes last.
        var allKids    = new List<int> { selfBndsGrp, pSampledGrp, faceIndicesGrp, faceCountsGrp, geomGrp, userPropsGrp, nSampledGrp };
        var allIsGrp   = new List<bool> { true, true, true, true, true, true, true };
        if (hasUVs)
        {
            allProps.Add(new PropDef("uv", PT_ARRAY, POD_FLOAT32, 2, 1, (uint)numFrames, 0u,0u, metaUV));
            allKids.Add(uvSampledGrp); allIsGrp.Add(true);
        }
        // The header is built after the optional uv entry is added, so its property count matches
        // the child list.
        int tokPropsHdr = b.AddStream(MakeCompoundHeader(allProps.ToArray()));
        allKids.Add(tokPropsHdr); allIsGrp.Add(false);
        int propsGrp = b.AddGroup(allKids.ToArray(), allIsGrp.ToArray());

        // PolyMesh object
        uint metaPolyMesh = metaMap.GetIndex("schema=AbcGeom_PolyMesh_v1;schemaBaseType=AbcGeom_GeomBase_v1");
        var polyObjProps = new[]
        {
            new PropDef(".geom", PT_COMPOUND, 0, 0, 0, 0, 0u,0u, metaPolyMesh),
        };
        int tokPolyMeshHdr = b.AddStream(MakeCompoundHeader(polyObjProps));
        int polyMeshObjGrp = b.AddGroup([propsGrp, tokPolyMeshHdr], [true, false]);

        // Object header (PolyMesh has no children)
        int tokObjHdr = b.AddStream(BuildObjectHeaderStream(null, null));
        // An object group is [properties compound, object header stream]; the Xform builders add
        // child object groups between the two.
        return b.AddGroup([polyMeshObjGrp, tokObjHdr], [true, false]);
    }

    // ── Xform object group ─────────────────────────────────────────────────────

    // Build an "Xform" object group that wraps a PolyMesh
    private static int BuildXformObjectGroup(OgawaBuilder b, MetaDataMap metaMap, string xformName,
        int childMeshGrpIdx, string childMeshName, int numFrames, int childBndsGrpIdx)
    {
        // Each of these is a single-sample scalar behind the 16-byte prefix.
        int tokInherits = b.AddStream(WithKey([1]));                // inherits=true
        int inheritsGrp = b.AddGroup([tokInherits]);
        int tokOps = b.AddStream(WithKey([0x30]));                  // ops: matrix
        int opsGrp = b.AddGroup([tokOps]);

        // Identity 4×4
        var ident = new byte[128];
        // The matrix is 16 doubles (128 bytes). 1.0 is copied at byte offsets 0, 40, 80 and 120,
        // which is the diagonal.
        for (int i = 0; i < 4; i++) Array.Copy(BitConverter.GetBytes(1.0), 0, ident, (i*4+i)*8, 8);
        int tokVals = b.AddStream(WithKey(ident));
        int valsGrp = b.AddGroup([tokVals]);

        // .ops has a time-sampling index of 0, so its header word gets no 0x100 flag and no index
        // is written after the sample count.
        var props = new[]
        {
            new PropDef(".inherits",  PT_SCALAR, POD_BOOLEAN, 1, 1, 1, 0u,0u, 0),
            new PropDef(".ops",       PT_SCALAR, POD_UINT8,   1, 0, 1, 0u,0u, 0),
            new PropDef(".vals",      PT_SCALAR, POD_FLOAT64, 16, 1, 1, 0u,0u, 0),
        };
        int tokPropsHdr = b.AddStream(MakeCompoundHeader(props));
        int propsGrp = b.AddGroup([inheritsGrp, opsGrp, valsGrp, tokPropsHdr],
                                  [true, true, true, false]);

        // .xform + .visible
        uint metaXform = metaMap.GetIndex("schema=AbcGeom_Xform_v3;schemaObjTitle=AbcGeom_Xform_v3:.xform");
        int tokVisible = b.AddStream(WithKey([1]));
        int visibleGrp = b.AddGroup([tokVisible]);
        var xformProps = new[]
        {
            new PropDef(".xform",   PT_COMPOUND, 0,  0, 0, 0, 0u,0u, metaXform),
            new PropDef("visible",  PT_SCALAR,   POD_INT8, 1, 1, 1, 0u,0u, 0),
        };
        int tokXformHdr = b.AddStream(MakeCompoundHeader(xformProps));
        int xformGrp= b.AddGroup([propsGrp, visibleGrp, tokXformHdr], [true, true, false]);

        // Object header — points to the child mesh shape
        uint metaPolyMeshGeom = metaMap.GetIndex("schema=AbcGeom_PolyMesh_v1;schemaBaseType=AbcGeom_GeomBase_v1;schemaObjTitle=AbcGeom_PolyMesh_v1:.geom");
        // The header names the PolyMesh child with its own metadata, in the same position as
        // childMeshGrpIdx among the object children.
        int tokObjHdr = b.AddStream(BuildObjectHeaderStream([childMeshName], [metaPolyMeshGeom]));
        // The children run: properties, the child mesh object, then the header stream.
        return b.AddGroup([xformGrp, childMeshGrpIdx, tokObjHdr], [true, true, false]);
    }

    /// <summary>
    /// Has the same property layout as BuildXformObjectGroup, but its header and child list hold
    /// every object Xform, in the order the arrays give.
    /// </summary>
    private static int BuildRootXformObjectGroup(OgawaBuilder b, MetaDataMap metaMap, string xformName,
        int[] childGrpIdxs, string[] childNames, uint[] childMetas)
    {
        int tokInherits = b.AddStream(WithKey([1]));                // inherits=true
        int inheritsGrp = b.AddGroup([tokInherits]);
        int tokOps = b.AddStream(WithKey([0x30]));                  // ops: matrix
        int opsGrp = b.AddGroup([tokOps]);

        // Identity 4×4
        var ident = new byte[128];
        for (int i = 0; i < 4; i++) Array.Copy(BitConverter.GetBytes(1.0), 0, ident, (i*4+i)*8, 8);
        int tokVals = b.AddStream(WithKey(ident));
        int valsGrp = b.AddGroup([tokVals]);

        var props = new[]
        {
            new PropDef(".inherits",  PT_SCALAR, POD_BOOLEAN, 1, 1, 1, 0u,0u, 0),
            new PropDef(".ops",       PT_SCALAR, POD_UINT8,   1, 0, 1, 0u,0u, 0),
            new PropDef(".vals",      PT_SCALAR, POD_FLOAT64, 16, 1, 1, 0u,0u, 0),
        };
        int tokPropsHdr = b.AddStream(MakeCompoundHeader(props));
        int propsGrp = b.AddGroup([inheritsGrp, opsGrp, valsGrp, tokPropsHdr],
                                  [true, true, true, false]);

        // .xform + .visible
        uint metaXform = metaMap.GetIndex("schema=AbcGeom_Xform_v3;schemaObjTitle=AbcGeom_Xform_v3:.xform");
        int tokVisible = b.AddStream(WithKey([1]));
        int visibleGrp = b.AddGroup([tokVisible]);
        var xformProps = new[]
        {
            new PropDef(".xform",   PT_COMPOUND, 0,  0, 0, 0, 0u,0u, metaXform),
            new PropDef("visible",  PT_SCALAR,   POD_INT8, 1, 1, 1, 0u,0u, 0),
        };
        int tokXformHdr = b.AddStream(MakeCompoundHeader(xformProps));
        int xformGrp= b.AddGroup([propsGrp, visibleGrp, tokXformHdr], [true, true, false]);

        // Object header - The root wrapper HAS child Xforms under it!
        int tokObjHdr = b.AddStream(BuildObjectHeaderStream(childNames, childMetas));

        // GroupIDs for children: [xformGrp(isGroup=true), child1, child2, ..., Header(isGroup=false)]
        var grpIds = new List<int> { xformGrp };
        var isGroups = new List<bool> { true };
        grpIds.AddRange(childGrpIdxs);
        for (int i = 0; i < childGrpIdxs.Length; i++) isGroups.Add(true);
        grpIds.Add(tokObjHdr);
        isGroups.Add(false);

        return b.AddGroup(grpIds.ToArray(), isGroups.ToArray());
    }

    // ── Utility ────────────────────────────────────────────────────────────────

    /// <summary>Wrap payload in a 16-byte key prefix.</summary>
    private static byte[] WithKey(byte[] payload)
    {
        // A null payload gives just the 16-byte prefix; a 4-byte payload gives 20 bytes, with the
        // payload starting at offset 16.
        var r = new byte[16 + (payload?.Length ?? 0)];
        if (payload is { Length: > 0 })
            Buffer.BlockCopy(payload, 0, r, 16, payload.Length);
        return r;
    }

    /// <summary>
    /// Each child entry is a UTF-8 length-prefixed name followed by one byte of metadata index; a
    /// missing index becomes 0, and the byte cast keeps the low eight bits.
    /// </summary>
    private static byte[] BuildObjectHeaderStream(string[]? childNames, uint[]? childMetaIndices)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        if (childNames != null && childNames.Length > 0)
        {
            for (int i = 0; i < childNames.Length; i++)
            {
                WriteLPS(bw, childNames[i] ?? "");
                bw.Write((byte)(childMetaIndices != null && i < childMetaIndices.Length ? childMetaIndices[i] : 0u));
            }
        }
        // These 32 zero bytes end the stream in every case, including when there are no children.
        bw.Write(new byte[32]);
        return ms.ToArray();
    }

    /// <summary>
    /// Each property becomes a uint32 info word. For non-compound types it is followed by the
    /// sample count, an optional first/last pair and an optional time-sampling index, and every
    /// property ends with its length-prefixed name.
    /// </summary>
    private static byte[] MakeCompoundHeader(PropDef[] props)
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        foreach (var p in props)
        {
            // Bit layout: type in bits 0-1, bit 3 always set, POD in bits 4-7, extent in bits
            // 12-19, metadata index in bits 20-27.
            uint info = p.PType & 0x3u;
            info |= 0x8u;
            // Example: .selfBnds (scalar, float64, extent 6, time sampling 1, first and last 0,
            // metadata 2) gives 0x2069B9.
            info |= 0x0FF00000u & (p.MetaIdx << 20);
            bool writeFirstLast = false;
            if (p.PType != PT_COMPOUND)
            {
                info |= 0xF0u & (p.Pod << 4);
                if (p.TsIdx != 0) info |= 0x100u;
                // First and last both 0 set 0x800. First 1 with last NumSamp-1 sets no flag. Any
                // other pair sets 0x200 and writes the pair explicitly.
                if (p.First == 0 && p.Last == 0)
                    info |= 0x800u;
                else if (p.First != 1 || p.Last != p.NumSamp - 1)
                {
                    info |= 0x200u;
                    writeFirstLast = true;
                }
                info |= 0xFF000u & (p.Extent << 12);
                if (p.PType == PT_ARRAY) info |= 0x400u;
                bw.Write(info);
                bw.Write(p.NumSamp);
                if (writeFirstLast)
                {
                    bw.Write(p.First);
                    bw.Write(p.Last);
                }
                if (p.TsIdx != 0) bw.Write(p.TsIdx);
            }
            else
            {
                bw.Write(info);
            }
            WriteLPS(bw, p.Name);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Two samplings are written, each as max-samples, time-per-cycle, sample count, start time.
    /// The first is the identity sampling (cycle 1.0, start 0); the second uses cycle dt and holds
    /// up to numFrames samples, so index 1 in the property headers selects the frame rate.
    /// Example: 24 fps gives dt of about 0.041667.
    /// </summary>
    private static byte[] BuildTimeSamplingStream(int numFrames, double dt)
    {
        // Two samplings of 4 + 8 + 4 + 8 bytes make 48 bytes.
        using var ms = new MemoryStream(48);
        using var bw = new BinaryWriter(ms);
        bw.Write(1u);
        bw.Write(1.0);
        bw.Write(1u);
        bw.Write(0.0);
        bw.Write((uint)numFrames);
        bw.Write(dt);
        bw.Write(1u);
        bw.Write(0.0);
        return ms.ToArray();
    }

    /// <summary>
    /// The prefix is the uint32 UTF-8 byte count, not the character count; "é" gets length 2.
    /// </summary>
    private static void WriteLPS(BinaryWriter bw, string s)
    {
        var bytes = Encoding.UTF8.GetBytes(s ?? "");
        bw.Write((uint)bytes.Length);
        if (bytes.Length > 0) bw.Write(bytes);
    }

    /// <summary>
    /// Describes one property for MakeCompoundHeader. NumSamp counts samples, and First and Last
    /// choose the header flag as described there.
    /// </summary>
    private struct PropDef
    {
        public string Name;
        public uint PType, Pod, Extent, TsIdx, NumSamp;
        public uint First, Last, MetaIdx;
        public PropDef(string n, uint pt, uint pod, uint ext, uint ts, uint ns,
                       uint first, uint last, uint metaIdx = 0)
        {
            Name = n; PType=pt; Pod=pod; Extent=ext; TsIdx=ts;
            NumSamp=ns; First=first; Last=last; MetaIdx=metaIdx;
        }
    }

    /// <summary>
    /// A new bool array defaults to false, which marks every child as a stream.
    /// </summary>
    private static bool[] AllFalse(int n) => new bool[n];

    private static string SanitizeName(string name)
    {
        // A null or empty name becomes "object".
        if (string.IsNullOrEmpty(name)) return "object";
        var sb = new StringBuilder();
        // Anything other than a letter, digit or underscore becomes an underscore, so "Box 1.a"
        // becomes "Box_1_a". Different names can map to the same result, which the caller makes
        // unique.
        foreach (char c in name) sb.Append(char.IsLetterOrDigit(c) || c == '_' ? c : '_');
        return sb.ToString();
    }
}


// ── MetaDataMap ───────────────────────────────────────────────────────────────

internal sealed class MetaDataMap
{
    /// <summary>
    /// _strings keeps insertion order for Serialize, and _map gives lookup by string; index k is
    /// stored at _strings[k-1].
    /// </summary>
    private readonly List<string>              _strings = [];
    private readonly Dictionary<string, uint>  _map     = new();

    // Returns 1-based index, 0 means no metadata
    public uint GetIndex(string metaStr)
    {
        // An empty string maps to 0 and adds no entry.
        if (string.IsNullOrEmpty(metaStr)) return 0;
        if (_map.TryGetValue(metaStr, out uint idx)) return idx;
        // Example: the first new string gets 1, a repeat returns 1, and the next new string gets
        // 2.
        idx = (uint)(_strings.Count + 1);
        _strings.Add(metaStr);
        _map[metaStr] = idx;
        return idx;
    }

    /// <summary>
    /// Strings are written in index order, each preceded by a single byte holding its UTF-8 length.
    /// </summary>
    public byte[] Serialize()
    {
        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        foreach (var s in _strings)
        {
            var bytes = Encoding.UTF8.GetBytes(s);
            bw.Write((byte)bytes.Length);
            bw.Write(bytes);
        }
        return ms.ToArray();
    }
}


// ── OgawaBuilder ──────────────────────────────────────────────────────────────

internal sealed class OgawaBuilder
{
    /// <summary>
    /// Set on a child reference to mark it as a stream rather than a group.
    /// </summary>
    private const ulong STREAM_BIT = 0x8000000000000000UL;

    /// <summary>
    /// An entry's index is the handle returned to callers, and the order of adds is also the order
    /// in the file.
    /// </summary>
    private readonly List<Entry> _entries = [];
    private int[]  _rootChildren;
    private bool[] _rootChildIsGroup;

    private struct Entry
    {
        public bool    IsGroup;
        public byte[]? StreamData;
        public int[]   Children;
        public bool[]  ChildIsGroup;
    }

    /// <summary>
    /// The array is kept by reference and read only when WriteToFile runs.
    /// </summary>
    public int AddStream(byte[] data)
    {
        int idx = _entries.Count;
        _entries.Add(new Entry { IsGroup = false, StreamData = data });
        return idx;
    }

    /// <summary>
    /// A null childIsGroup marks every child as a stream.
    /// </summary>
    public int AddGroup(int[] children, bool[]? childIsGroup = null)
    {
        childIsGroup ??= new bool[children.Length];
        int idx = _entries.Count;
        _entries.Add(new Entry { IsGroup = true, Children = children, ChildIsGroup = childIsGroup });
        return idx;
    }

    /// <summary>
    /// This must be called before WriteToFile, which reads both arrays.
    /// </summary>
    public void SetRootChildren(int[] children, bool[] childIsGroup)
    {
        _rootChildren     = children;
        _rootChildIsGroup = childIsGroup;
    }

    public void WriteToFile(string path)
    {
        int rootN  = _rootChildren.Length;
        // The first entry starts after the 16-byte header.
        long writeOff = 16; // first entry after the 16-byte header
        var offsets   = new long[_entries.Count];

        // Turns an entry index into the 64-bit reference stored in a group: the file offset, with
        // STREAM_BIT added for streams.
        ulong ResolveChild(int childIdx, bool isGroup)
        {
            long off = offsets[childIdx];
            if (off == -1) return STREAM_BIT; // Empty Stream
            if (off == -2) return 0;          // Empty Group
            ulong raw = (ulong)off;
            if (!isGroup) raw |= STREAM_BIT;
            return raw;
        }

        // The first pass assigns every offset before anything is written, so a group may refer to
        // any entry. Example: a 10-byte stream at 16 takes 18 bytes, so the next entry starts at
        // 34; a group of 3 children takes 32 bytes.
        for (int i = 0; i < _entries.Count; i++)
        {
            if (!_entries[i].IsGroup && _entries[i].StreamData!.Length == 0)
            {
                offsets[i] = -1; // Mark as empty stream
                continue;
            }
            if (_entries[i].IsGroup && (_entries[i].Children == null || _entries[i].Children.Length == 0))
            {
                offsets[i] = -2; // Mark as empty group
                continue;
            }

            offsets[i] = writeOff;
            if (!_entries[i].IsGroup) writeOff += 8 + _entries[i].StreamData!.Length;
            else                      writeOff += 8 + 8 * _entries[i].Children.Length;
        }

        // The root group goes after all entries, and the header stores its offset.
        long rootOff = writeOff;

        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var bw = new BinaryWriter(fs);

        // 5 + 1 + 2 + 8 bytes make the 16-byte header that writeOff starts after.
        bw.Write("Ogawa"u8.ToArray());
        bw.Write((byte)0xFF);
        bw.Write(new byte[] { 0x00, 0x01 });
        bw.Write((ulong)rootOff);

        for (int i = 0; i < _entries.Count; i++)
        {
            var e = _entries[i];
            // These skips must match the first pass exactly, or the written positions would drift
            // from the computed offsets.
            if (!e.IsGroup && e.StreamData!.Length == 0) continue;
            if (e.IsGroup && (e.Children == null || e.Children.Length == 0)) continue;

            if (!e.IsGroup)
            {
                bw.Write((ulong)e.StreamData!.Length);
                bw.Write(e.StreamData);
            }
            else
            {
                bw.Write((ulong)e.Children.Length);
                for (int c = 0; c < e.Children.Length; c++)
                    bw.Write(ResolveChild(e.Children[c], e.ChildIsGroup[c]));
            }
        }

        // The root group has no entry of its own; it is written as a child count followed by the
        // resolved child references.
        bw.Write((ulong)rootN);
        for (int c = 0; c < rootN; c++)
            bw.Write(ResolveChild(_rootChildren[c], _rootChildIsGroup[c]));
    }
}


}
