/*
 * Records animated geometry frame by frame by sweeping a connected Number Slider from its minimum
 * to its maximum, then writes the recorded frames to an Alembic (.abc) file on a background task.
 * ToggleRun checks the slider, picks an output folder, clears the shared animation data and puts
 * the slider at its minimum. Each solution after that converts the inputs to meshes, merges the
 * pieces that share a material ID, stores one frame and schedules AdvanceSliderCallback, which
 * moves the slider one step so that the next solution records the next frame. After the last
 * frame, FinishRecording works out the target path and starts the export off the UI thread. While
 * _isExporting is set, RUN, Reset and recording are blocked.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;

namespace MotionExporter.Components
{
    /// <summary>
    /// State in this class is shared by four callers: the canvas UI handlers (ToggleRun, Reset),
    /// the solver (SolveInstance), the scheduler callback and the background export task.
    /// </summary>
    public class D5MotionExporterComponent : GH_Component
    {
        /// <summary>
        /// Set by a successful ToggleRun. Cleared by Stop, Reset, a disconnected slider, or the
        /// solution that stores the last frame. SolveInstance records only while it is set.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Index of the next frame to record. AdvanceSliderCallback also uses it as the offset from
        /// the slider minimum.
        /// </summary>
        private int _currentFrame;
        /// <summary>
        /// Last frame index, inclusive: a 0 → 60 slider gives 60 here and 61 recorded frames
        /// (0..60).
        /// </summary>
        private int _maxFrame;
        private MotionExporter.Core.AnimationData _animData;
        /// <summary>
        /// Set on the UI thread in FinishRecording and cleared in the background task's finally
        /// block. While it is true, ToggleRun and Reset return at once and SolveInstance only
        /// reports status.
        /// </summary>
        private bool _isExporting;
        private int _exportProgress;
        private Bitmap _icon;

        /// <summary>
        /// Read-only views of the recording state for other code in the same assembly.
        /// </summary>
        internal bool IsRunning => _isRunning;
        internal int CurrentFrame => _currentFrame;
        internal int MaxFrame => _maxFrame;

        private string _lastStatus = "Ready.  Connect geometry + slider → press ▶ RUN.";
        private string _lastAbcPath = "";
        /// <summary>
        /// Holds the Path input from the most recent solution. ToggleRun reads it to decide whether
        /// to show the dialog, and FinishRecording reads it to pick the target.
        /// </summary>
        private string _pendingPath = "";
        /// <summary>
        /// Folder chosen in the dialog. FinishRecording uses it only when _pendingPath is blank.
        /// </summary>
        private string _dialogPath  = "";
        /// <summary>
        /// Captured at frame 0. It becomes the file name when the target path is an existing
        /// directory.
        /// </summary>
        private string _baseObjectName = "Object";
        private int _pendingFps = 24;
        /// <summary>
        /// Union of the mesh boxes of the most recently stored frame. It stays Empty, and so
        /// invalid, until a frame with meshes is stored.
        /// </summary>
        private BoundingBox _previewBox = BoundingBox.Empty;

        public D5MotionExporterComponent()
            : base("ABC Exporter",
                   "ABCExport",
                   "Exports Grasshopper animations and geometries to Alembic (.abc)",
                   "ABC Exporter",
                   "Export")
        {
            // Starts at 24 fps. SolveInstance overwrites Fps with the FPS input on each solution
            // while no export is running.
            _animData = new MotionExporter.Core.AnimationData(24);
        }

        // ── Attributes / hit-rects ────────────────────────────────────────────
        public override void CreateAttributes()
        {
            // Installs D5ExporterAttributes in place of the default attributes. The ExpireLayout
            // calls in this class ask it to lay out again after a status change.
            m_attributes = new D5ExporterAttributes(this);
        }


        // ── Input / Output params ─────────────────────────────────────────────
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Inputs are read by position: 0 Geo, 1 Names, 2 FPS, 3 Path, 4 Sldr. ToggleRun and
            // GetConnectedSlider also use Params.Input[3] and [4], so reordering these
            // registrations breaks them.
            pManager.AddGeometryParameter(
                "Geometry", "Geo",
                "Animated geometry. Connect the OUTPUT of your Move / Rotate / Deform.\n" +
                "Supports: Box, Brep, Mesh, Surface, Extrusion.",
                GH_ParamAccess.list);

            pManager.AddTextParameter(
                "Object Names", "Names",
                "Optional names for each object.",
                GH_ParamAccess.list);
            // Missing or blank names fall back to generated names such as "Object_003".
            pManager[1].Optional = true;

            pManager.AddIntegerParameter(
                "FPS", "FPS",
                "Frames per second (default 24).",
                GH_ParamAccess.item, 24);

            pManager.AddTextParameter(
                "Output Path", "Path",
                "Base file path WITHOUT extension.\n" +
                "Example:  C:\\Projects\\box_anim\n" +
                "Leave empty → a folder dialog will appear when you press RUN.",
                GH_ParamAccess.item, "");
            // When this is left empty, ToggleRun shows a folder dialog.
            pManager[3].Optional = true;

            // The value read from this input is not used for recording. The code needs the wired
            // source to be a GH_NumberSlider so it can drive that slider directly.
            pManager.AddNumberParameter(
                "Slider", "Sldr",
                "Connect the Number Slider driving your animation.\n" +
                "The component sweeps it Min → Max automatically.\n" +
                "Tip: Integer mode, e.g.  0 → 60.",
                GH_ParamAccess.item, 0.0);
            pManager[4].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output 1 is the number of stored frames. Output 2 is _lastAbcPath, which holds the
            // full .abc file path after a successful export and is empty otherwise.
            pManager.AddTextParameter(
                "Status", "Status",
                "Recording / export log.",
                GH_ParamAccess.item);
            pManager.AddIntegerParameter(
                "Frames", "Frames",
                "Total frames recorded.",
                GH_ParamAccess.item);
            pManager.AddTextParameter(
                "Export Folder", "Folder",
                "Path to the folder containing OBJ sequence + JSON.",
                GH_ParamAccess.item);
        }

        // ── Run / Stop — called by the ▶ RUN button on the canvas ─────────────
        public void ToggleRun()
        {
            // Pressing during an export is ignored, because the background task is still reading
            // _animData.
            if (_isExporting) return;

            // A second press stops the recording. Frames recorded so far are kept but not
            // exported, and any pending AdvanceSliderCallback sees _isRunning false and does
            // nothing.
            if (_isRunning)
            {
                // STOP
                _isRunning = false;
                _lastStatus = $"⏹ Stopped at frame {_currentFrame}.";
                // Each early exit redraws the component and recomputes it, so the Status output
                // shows the new message.
                Attributes.ExpireLayout();
                ExpireSolution(true);
                return;
            }

            // Validate slider connection
            var slider = GetConnectedSlider();
            if (slider == null)
            {
                _lastStatus = "⚠ Connect a Number Slider to the 'Sldr' input first!";
                Attributes.ExpireLayout();
                ExpireSolution(true);
                return;
            }
            // Frame count comes from the slider range, floored: Min 0, Max 60 gives 60; Min 0, Max
            // 2.5 gives 2. Any range below 1 floors to 0 and is rejected below.
            int maxFrame = (int)Math.Floor(slider.Slider.Maximum - slider.Slider.Minimum);
            if (maxFrame <= 0)
            {
                _lastStatus = "⚠ Slider range is 0. Set slider Max > Min (e.g. 0 → 60).";
                Attributes.ExpireLayout();
                ExpireSolution(true);
                return;
            }

            // Pick output folder if Path input is not connected and no path given
            bool pathConnected = Params.Input[3].Sources.Count > 0;
            if (!pathConnected || string.IsNullOrWhiteSpace(_pendingPath))
            {
                // Cancelling returns before any recorded data or counters are touched.
                using (var dlg = new FolderBrowserDialog())
                {
                    dlg.Description = "Select output folder for animation export";
                    dlg.ShowNewFolderButton = true;
                    if (dlg.ShowDialog() != DialogResult.OK)
                    {
                        _lastStatus = "Cancelled. Select an output folder and try again.";
                        Attributes.ExpireLayout();
                        ExpireSolution(true);
                        return;
                    }
                    _dialogPath = dlg.SelectedPath;
                }
            }
            else
            {
                // Clears an earlier dialog choice so it cannot act as a stale fallback when a
                // wired path is used.
                _dialogPath = "";
            }

            // Reset and start
            _animData.Clear();
            // Data and counters are reset before _isRunning is set and before the slider moves.
            // The solution that follows records frame 0 straight away and must start from empty
            // data.
            _currentFrame = 0;
            _maxFrame = maxFrame;
            _lastAbcPath = "";
            _isRunning = true;

            // Frame 0 is captured at the slider minimum. Later frames are at Minimum + n, as set
            // by AdvanceSliderCallback.
            slider.SetSliderValue(slider.Slider.Minimum);
            _lastStatus = $"⏺ Starting...  0 / {_maxFrame}";
            Attributes.ExpireLayout();
            ExpireSolution(true);
        }

        /// <summary>
        /// Discards all recorded frames without exporting. It is ignored while an export runs.
        /// </summary>
        public void Reset()
        {
            if (_isExporting) return;
            _isRunning   = false;
            _currentFrame = 0;
            _maxFrame    = 0;
            _lastAbcPath = "";
            _dialogPath  = "";
            _animData.Clear();
            _lastStatus  = "↺ Reset. Ready to record.";
            Attributes.ExpireLayout();
            ExpireSolution(true);
        }

        // ── Solve ─────────────────────────────────────────────────────────────
        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // HasShownPopup is shared with SolveInstance, so the activation window appears at most
            // once, from whichever of the two runs first.
            if (!MotionExporter.Core.LicenseManager.IsActivated && !MotionExporter.Core.LicenseManager.HasShownPopup)
            {
                MotionExporter.Core.LicenseManager.HasShownPopup = true;
                // The window is created through InvokeOnUiThread so that it is built on Rhino's UI
                // thread.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => {
                    var popup = new ActivationWindow();
                    popup.Show();
                }));
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Without activation, the method returns before reading inputs. No frame is stored and
            // no slider advance is scheduled, even when _isRunning is set.
            if (!MotionExporter.Core.LicenseManager.IsActivated)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "License not activated. Please activate the plugin.");
                if (!MotionExporter.Core.LicenseManager.HasShownPopup)
                {
                    MotionExporter.Core.LicenseManager.HasShownPopup = true;
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() => {
                        var popup = new ActivationWindow();
                        popup.Show();
                    }));
                }
                return;
            }
            var inGeo   = new List<IGH_GeometricGoo>();
            var inNames = new List<string>();
            int inFps   = 24;
            string inPath = "";
            double inRaw = 0.0;

            // Return values are ignored, so empty inputs keep the defaults set above.
            DA.GetDataList(0, inGeo);
            DA.GetDataList(1, inNames);
            DA.GetData(2, ref inFps);
            DA.GetData(3, ref inPath);
            DA.GetData(4, ref inRaw);

            // FPS of zero or less falls back to 24. The data keeps its rate while the background
            // export reads it.
            if (inFps <= 0) inFps = 24;
            if (!_isExporting) _animData.Fps = inFps;
            // Updated on every solution, including during recording, so the path present when the
            // last frame is stored is the one used for export.
            _pendingPath = inPath;
            _pendingFps  = inFps;

            // ── Exporting is in progress — just wait ─────────────────────────
            if (_isExporting)
            {
                DA.SetData(0, _lastStatus);
                DA.SetData(1, CountFrames());
                DA.SetData(2, _lastAbcPath);
                return;
            }

            // ── Idle — player is controlling the slider, just output status ───
            if (!_isRunning)
            {
                // When idle, the component only reports. The slider can be moved by hand without
                // recording anything.
                DA.SetData(0, _lastStatus);
                DA.SetData(1, CountFrames());
                DA.SetData(2, _lastAbcPath);
                return;
            }

            // ── Recording frame N — capture + advance slider ──────────────────

            // ── Auto-compact: group *piece* geometry by material ID ─────────

            var outMeshes = new List<Mesh>();
            int skipped = 0;

            // Base name: use the first name from the Names input, or fallback to "Object"
            if (_currentFrame == 0)
            {
                // Read only on frame 0, so renaming the first object during recording does not
                // change the output file name.
                _baseObjectName = inNames.Count > 0 && !string.IsNullOrWhiteSpace(inNames[0])
                    ? inNames[0]
                    : "Object";
            }

            // ----- Aggregate by D5_MatID -----
            var matGroups = new Dictionary<string, Mesh>();
            // Objects without a material ID are kept separate and identified by their position in
            // the Geo list.
            var individuals = new List<Tuple<string, string, Mesh>>(); // (Uuid, Name, Mesh)

            for (int i = 0; i < inGeo.Count; i++)
            {
                var goo = inGeo[i];
                // Null items and items that cannot be meshed are skipped. Because identifiers come
                // from the list index, the items after them keep their identifiers.
                if (goo == null) { skipped++; continue; }

                Mesh baked = GooToMesh(goo);
                if (baked == null) { skipped++; continue; }

                // Check for Material User String
                var geoBase = GooToGeometryBase(goo);
                string matId = "";
                // The material ID is read from the source geometry's user dictionary and not from
                // the mesh, because the mesh from GooToMesh is a new object built from the source.
                if (geoBase != null && geoBase.UserDictionary.ContainsKey("D5_MatID"))
                {
                    matId = geoBase.UserDictionary.GetString("D5_MatID");
                }

                if (!string.IsNullOrEmpty(matId))
                {
                    // Meshes that share an ID are appended into one mesh per frame. For example,
                    // three pieces tagged "A" become the single object "matgroup_A", named "A".
                    if (!matGroups.ContainsKey(matId))
                        matGroups[matId] = new Mesh();
                    matGroups[matId].Append(baked);
                }
                else
                {
                    // Stable matchup via clone list index
                    string uuid = $"obj_{i:D3}";
                    // D3 pads the index to at least three digits: index 7 gives "obj_007" and,
                    // with no name, "Object_007"; index 1000 gives "obj_1000".
                    string name = (i < inNames.Count && !string.IsNullOrWhiteSpace(inNames[i]))
                        ? inNames[i]
                        : $"Object_{i:D3}";
                    individuals.Add(Tuple.Create(uuid, name, baked));
                }
            }

            // ----- Merge and Record all compacted pieces -----
            var sortedKeys = new List<string>(matGroups.Keys);
            // Sorting the IDs keeps grouped objects in the same order on every frame, whatever the
            // dictionary's enumeration order. Grouped objects come first, then individual objects
            // in input order.
            sortedKeys.Sort();
            foreach (var k in sortedKeys)
            {
                string uuid = "matgroup_" + k;
                // Called on every frame for every object, with the same uuid each time for the
                // same group or list index.
                _animData.RecordObject(uuid, k);
                outMeshes.Add(matGroups[k]);
            }

            foreach (var ind in individuals)
            {
                _animData.RecordObject(ind.Item1, ind.Item2);
                outMeshes.Add(ind.Item3);
            }

            if (outMeshes.Count > 0)
            {
                // A failed topology check only adds a warning. The frame is still stored below.
                var (valid, reason) = _animData.ValidateTopology(_currentFrame, outMeshes);
                if (!valid)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Frame {_currentFrame}: {reason}");

                _animData.StoreCompactFrame(_currentFrame, outMeshes, yUp: true);

                // Compute preview bounding box of all meshes in this frame
                BoundingBox combinedBox = BoundingBox.Empty;
                // Union onto an Empty box starts from the first mesh's box. GetBoundingBox(true)
                // requests the accurate box.
                foreach (var m in outMeshes)
                    combinedBox.Union(m.GetBoundingBox(true));
                _previewBox = combinedBox;
            }

            _lastStatus = $"⏺  Frame {_currentFrame} / {_maxFrame}  " +
                          $"({inGeo.Count} geo, {outMeshes.Count} meshes)";
            // The counter advances after the frame is stored. With _maxFrame 60, storing frame 60
            // makes it 61, and recording ends below.
            _currentFrame++;

            // Recording ends inside this solution. Because FinishRecording sets _lastStatus before
            // the outputs below are written, this solution already reports the export start or the
            // missing path.
            if (_currentFrame > _maxFrame)
            {
                _isRunning = false;
                FinishRecording();
                Attributes.ExpireLayout();
            }
            else
            {
                // Schedule slider advance inside SolveInstance's allowed document-change window.
                // We must NOT call SetSliderValue during SolveInstance (illegal Rhino API access).
                var doc = OnPingDocument();
                if (doc != null)
                {
                    // The callback runs before the scheduled solution, about 80 ms later. It moves
                    // the slider, and that solution records the next frame.
                    doc.ScheduleSolution(80, AdvanceSliderCallback);
                }
            }

            DA.SetData(0, _lastStatus);
            DA.SetData(1, CountFrames());
            DA.SetData(2, _lastAbcPath);
        }

        // ── Callback — invoked by GH scheduler ───────────────────────────────
        private void AdvanceSliderCallback(GH_Document doc)
        {
            // Callbacks scheduled before a Stop or Reset fall through here without moving the
            // slider.
            if (!_isRunning) return;

            var slider = GetConnectedSlider();
            // A slider disconnected mid-recording ends the recording. Frames stored so far are
            // kept and nothing is exported.
            if (slider == null) { _isRunning = false; return; }

            // The slider is set to Minimum plus the frame index, clamped to Maximum. For example,
            // Min 10 at frame 5 gives 15, and Min 0.5 with Max 3.0 gives 0.5, 1.5 and 2.5.
            decimal nextVal = slider.Slider.Minimum + _currentFrame;
            nextVal = Math.Max(slider.Slider.Minimum,
                               Math.Min(slider.Slider.Maximum, nextVal));
            slider.SetSliderValue(nextVal);
        }

        // ── Finish: launch background export with progress tracking ─────────
        private void FinishRecording()
        {
            // Both counts come from CompactFrames.Count. Frames with no convertible geometry are
            // never stored, so this can be lower than _maxFrame + 1.
            int totalFrames = CountFrames();
            int meshFrames = _animData.CompactFrames.Count;
            // A non-blank Path input takes priority over the folder picked in the dialog.
            string targetPath = !string.IsNullOrWhiteSpace(_pendingPath)
                ? _pendingPath
                : _dialogPath;

            // With no path, the recorded data is kept and only the status changes.
            if (string.IsNullOrWhiteSpace(targetPath))
            {
                _lastStatus = $"✔ Recorded {totalFrames} frames ({meshFrames} mesh frames).\n" +
                              $"  No path — set Path input or reset and pick folder.";
                return;
            }

            try
            {
                // An existing directory, such as the folder picked in the dialog, gets a file named
                // after the base object name, e.g. "C:\out" becomes "C:\out\Object". Any other
                // path is the base file path, e.g. "C:\Projects\box_anim".
                if (Directory.Exists(targetPath))
                {
                    targetPath = Path.Combine(targetPath, SanitizeFileName(_baseObjectName));
                }

                // Trailing known extensions are removed in the order .abc, .json, .csv. For
                // example, "C:\out\anim.abc" becomes "C:\out\anim", and "x.json.abc" loses ".abc"
                // and then ".json", leaving "x".
                foreach (var ext in new[] { ".abc", ".json", ".csv" })
                    if (targetPath.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                        targetPath = targetPath.Substring(0, targetPath.Length - ext.Length);

                string abcPath = targetPath + ".abc";

                // Set before the task starts, so any solution triggered during the export takes
                // the waiting branch and leaves _animData.Fps untouched.
                _isExporting = true;
                _exportProgress = 0;

                // The task reads _animData and writes _lastAbcPath and _isExporting from a pool
                // thread.
                System.Threading.Tasks.Task.Run(() =>
                {
                    string status = "";
                    try
                    {
                        // This Progress is created on a pool thread, so its callback does not run
                        // on the UI thread. Message and canvas updates are therefore marshalled
                        // with InvokeOnUiThread, and one that arrives after the export has ended
                        // is dropped.
                        var progress = new System.Progress<int>(p =>
                        {
                            _exportProgress = p;
                            Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                            {
                                if (!_isExporting) return;
                                this.Message = $"Exporting {p}%";
                                _lastStatus = $"Exporting {p}%";
                                Grasshopper.Instances.ActiveCanvas?.Refresh();
                            }));
                        });

                        MotionExporter.Core.AbcExporter.Export(_animData, abcPath, true, progress);
                        _lastAbcPath = abcPath;
                        status = $"✔ Exported {Path.GetFileNameWithoutExtension(abcPath)}.abc " +
                                 $"({totalFrames} frames, {_animData.Objects.Count} objects)\n" +
                                 $"  Path: {abcPath}\n" +
                                 $"  → D5 Render: Import → Animated Mesh → select {Path.GetFileNameWithoutExtension(abcPath)}.abc";
                    }
                    catch (Exception ex)
                    {
                        // On failure, the recorded frames stay in _animData and only the status
                        // reports the error.
                        status = $"⚠ {totalFrames} frames captured, {meshFrames} mesh frames — " +
                                 $"error: {ex.Message}";
                    }
                    finally
                    {
                        // Cleared before the final UI update is queued, so later progress
                        // callbacks see it false and drop their update. The final ExpireSolution
                        // makes the outputs show the new status and path.
                        _isExporting = false;
                        Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                        {
                            _lastStatus = status;
                            this.Message = "";
                            ExpireSolution(true);
                        }));
                    }
                });
            }
            catch (Exception ex)
            {
                // Catches exceptions raised while building the path or starting the task. Errors
                // inside the task are handled by the inner catch.
                _lastStatus = $"⚠ Setup error: {ex.Message}";
            }
        }

        private static string SanitizeFileName(string name)
        {
            // A blank name becomes "Object". Each invalid file-name character becomes an
            // underscore, so "a/b" becomes "a_b".
            if (string.IsNullOrWhiteSpace(name)) return "Object";
            char[] invalid = Path.GetInvalidFileNameChars();
            var sb = new System.Text.StringBuilder();
            foreach (char c in name)
                sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            return sb.ToString();
        }


        // ── Helpers ───────────────────────────────────────────────────────────
        private static Mesh GooToMesh(IGH_GeometricGoo goo)
        {
            // Conversions are tried in order: a copy of a mesh; a Brep meshed with FastRenderMesh
            // and joined into one compacted mesh; a surface; then a generic GeometryBase going
            // through the same cases plus Brep.TryConvertBrep. It returns null when none of these
            // produces a mesh.
            if (goo == null) return null;
            if (goo.CastTo(out Mesh mesh) && mesh != null) return mesh.DuplicateMesh();
            if (goo.CastTo(out Brep brep) && brep != null)
            {
                var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes != null && meshes.Length > 0)
                {
                    var m = new Mesh();
                    foreach (var sub in meshes) m.Append(sub);
                    m.Compact();
                    return m;
                }
            }
            if (goo.CastTo(out Surface surf) && surf != null)
                return Mesh.CreateFromSurface(surf, MeshingParameters.FastRenderMesh);
            if (goo.CastTo(out GeometryBase geom) && geom != null)
            {
                if (geom is Mesh m2) return m2.DuplicateMesh();
                if (geom is Brep b2)
                {
                    var meshes2 = Mesh.CreateFromBrep(b2, MeshingParameters.FastRenderMesh);
                    if (meshes2 != null && meshes2.Length > 0)
                    {
                        var m = new Mesh();
                        foreach (var sub in meshes2) m.Append(sub);
                        m.Compact();
                        return m;
                    }
                }
                if (geom is Surface s2)
                    return Mesh.CreateFromSurface(s2, MeshingParameters.FastRenderMesh);
                var brep2 = Brep.TryConvertBrep(geom);
                if (brep2 != null)
                {
                    var meshes3 = Mesh.CreateFromBrep(brep2, MeshingParameters.FastRenderMesh);
                    if (meshes3 != null && meshes3.Length > 0)
                    {
                        var m = new Mesh();
                        foreach (var sub in meshes3) m.Append(sub);
                        m.Compact();
                        return m;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Used only to reach the geometry's user dictionary for the material ID. It returns null
        /// when no cast succeeds.
        /// </summary>
        private static GeometryBase GooToGeometryBase(IGH_GeometricGoo goo)
        {
            if (goo == null) return null;
            if (goo.CastTo(out GeometryBase gb) && gb != null) return gb;
            if (goo.CastTo(out Brep brep) && brep != null) return brep;
            if (goo.CastTo(out Mesh mesh) && mesh != null) return mesh;
            if (goo.CastTo(out Surface surf) && surf != null) return surf;
            return null;
        }

        /// <summary>Finds the NumberSlider connected to the Sldr input.</summary>
        private GH_NumberSlider GetConnectedSlider()
        {
            // At least five inputs must exist. The first source that is a Number Slider is used,
            // and sources of any other type are ignored.
            if (Params.Input.Count <= 4) return null;
            var sliderParam = Params.Input[4];
            if (sliderParam == null || sliderParam.Sources.Count == 0) return null;
            foreach (var src in sliderParam.Sources)
                if (src is GH_NumberSlider slider) return slider;
            return null;
        }

        /// <summary>
        /// Counts stored frames, not requested ones.
        /// </summary>
        private int CountFrames()
        {
            return _animData.CompactFrames.Count;
        }

        // ── Preview ───────────────────────────────────────────────────────────
        public override BoundingBox ClippingBox
        {
            get
            {
                // Falls back to the default clipping box until a frame with meshes has been
                // stored.
                if (_previewBox.IsValid) return _previewBox;
                return base.ClippingBox;
            }
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            // The orange box around the latest frame is drawn only while recording or exporting.
            if (_isRunning || _isExporting)
            {
                if (_previewBox.IsValid)
                {
                    args.Display.DrawBox(_previewBox, Color.Orange, 2);
                }
            }
        }

        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.DrawViewportMeshes(args);
            if (_isRunning || _isExporting)
            {
                if (_previewBox.IsValid)
                {
                    args.Display.DrawBox(_previewBox, Color.Orange, 2);
                }
            }
        }

        // ── Icon ──────────────────────────────────────────────────────────────
        protected override Bitmap Icon
        {
            get
            {
                // The icon is decoded once and cached for later calls.
                if (_icon == null)
                {
                    const string b64 =
                        "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAGj0lEQVR4nL1VbVBU1xl+z7lnd++9i7BAhAGJig0CUkNsRKqNrqjLqksIqZI4nX6OKdWplYnTNCaaoG1ME00zaaYhjc10Jk4zzQTrEEPCqkSyoCkjuwK1UYkETLcQYDd87sfde+85p3PZhdG0mcmvvn/uuWfOed6v5z0PwJesurpaAABsrBECsDtc1fby+z/Z6KrypGZ/Y81t5+rqZs59LauLH567sMn5gPO+Ta4PVq0r5xu2VPF3mpr5gUPPqGsdrhPWjJzlXwoIfRUuMoCvXr2KGhoaqLGxfnOVXdPUJzgHJ3AAVVO5LElw7Egdnz//Djxw0w/vuc/oHZc63/B6rxxTp4d6jXt2u514PB4Dg9/mYHZR7qpeFVXC+3XGHjS2qa5ThDGjjBKrLKPfPLUfUpKTwUQIFYgg9N/0w/tnzkb+fsn7urf9wosAymf/M4OSNfZ7TKK8DyP8fco5orrGOQDDGAsYC6BpKsiSRI/UPSnYUlJA0zTgnPMkq5UyxsiN/pvwYXv7RE/3P+onwuN/8LW3DyewZzIhqWnpvphGceCLICRZZYoFAXMAARgfQwBXAaCEEJOFMcYThhFCKBQOE1EUeVHhUjo5MZH8+XDgSTYMKwBga6KXMw5wUWEBPnTgMVq29jvAKMfhcAQwoDHZKv5WtuAu0WI5ZjKb3EYfrFYrlmWJybJMjQw+6etjL9f/CfuHhvCuR35M09JSLQZoTU2N0fgZI5qu8wVZWcLeXT+FG45+3uRuwb7LXX06pjmmnPygHPx3ivrFYG9nz7XT315ZHGhtbVutU11SYlH2/plzpCAvj/1i104hqqg1uq5LBujx48e12RYQhACpsRjEVBWW5C6Gx/ftgd4b/eT5g78MTxVULPbnli8p6Hq180T9C0V/5MI4tqYHBWBjVFfnZWdkTvuHh8lahwv97a8njqSl2u4yUB2uqh+pK4vf9Bw+rMd5jxBgjEFRFIgqMSjMzweLxYKUyDQfn1btnbnf2z1R+8H8nBKHnIHDi2xmNLjtuxUNHCHRDMRWVJi/7OnDz84bHQkG7eUVb8dUPd0Ar6zckU0MShpc5ZwDMhwhBFElGqcBRxyp04xGp2U/S39odNXT/oXL+5pTzx/b0XL2w0cELLh1SgcAaJdOAVRd52aCAy3Np73rHZWlU7HQs2Q2AwN8jrs4MdAIgCODrwLlyhiNqpY7+9K+WbNg9xuv3FX/0EA4FFnEgIc5RfkcGFU1FakaktZudNUyYEjg5FdxB7cYYwwwSgwjB0DMoLsuIDldkERT/6KJruaUk0eTpyLhbIvFfI5wCHMOHfE4EceID599r9E3xyKjNPFyxL9WWQaNcmCMx2skJmOTyTyZbVKactvrRuinPolKyW/aN6372Oe9UqnGlDxO2WJd1yOiKJoiSjTT7nR1ZyTLR/v7+zE2gCmlIEkSiKII7R91wO/rXwVCBMCSFEubZ24pvf76a8kvbxr7zOsZH+HSv8anlaXvNjb/YGhwEI1NTirXP73Rc/TIoVhGZkam52zTw5JFGli2bBn3+XwaIYQwqyxjX3cPeNouQmZmBuzYVqXv9/rEtCuNoxb3c5HxSNi0s/aJ3tUlK8Y9bRdWaZpmwQJmwBjBWGClJd+yEJP5J5MTkxeNSrlPn3zLffpkvEShcBi/1XCKjgaDyOnYgIoKCzhCOO/BbQ80NJ5qXLBnz96pm/6h1ZnpKY+mp9rAUbYOsIDn3kw9kb2iKNxorFHtmpoa0+ywkctd3d1JSUn31P78Z0AEQR8NBLHZbE51btjwVMXmzdck0XJv4J0mMjkxycOhEI9Eo8ZTNEMGgQhG9nxkdJScO+9BU1NTlwzQrKysmad/pvGtra3k4K+f/+GihQsPVGx1LllRbGgJ1xUlRkwmE1jMZnj7VCNbmJODS0vuhelQyJgVnpSURCPRKGm72AHnzrde8HovHx4auNaSkIA5TSBlZWU6APz5IsDJj69f21taUvJopWtLWt6SxaBqmkYZIwgAczCYxbhVlinjjHR0XiZNze5eX1fPM33/9P7lFn25TXDmZG9u0MTUO9eUOV/Z9/gB7bznAv98aJg/98JLzOiT3z/IG99t5jt3144sX7nmMQCQExRHCen8b8G5dW2324U2j0c3QrBl5N5dXFx0sGKrc3soFEY2mw0CgcD0mZbW13wfdfwOIDJsBLV9+3ZhVm6/rmFDX2d/cpbevXm98/4r923c4p4VeyOqxJmvFPv/m/0HssAhIGUuw8gAAAAASUVORK5CYII=";
                    // GDI+ reads the stream for as long as the bitmap lives, so it stays open.
                    _icon = new Bitmap(new MemoryStream(Convert.FromBase64String(b64)));
                }
                return _icon;
            }
        }
        /// <summary>
        /// Grasshopper identifies this component type in saved documents by this GUID, so changing
        /// it stops existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("D5AE2001-CAFE-4848-BEEF-AABBCCDDEEFF");
    }
}
