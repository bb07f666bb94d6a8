/*
 * Copies incoming geometry and writes the given material ID string into the copy's user dictionary
 * under "D5_MatID", so later code can group objects by that value. When an instance is added to a
 * document without first going through Read, it also places a D5MeshTriangulateComponent to its
 * left and wires that component's first output into its own geometry input. Both AddedToDocument
 * and SolveInstance check LicenseManager. While the plugin is not activated, they open an
 * ActivationWindow on the UI thread, and only while the shared HasShownPopup flag is still false.
 * SolveInstance also stops with an error and no output.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Runtime;
using MotionExporter.Core;
using Rhino;

namespace MotionExporter.Components
{
    public class AssignMatIdComponent : GH_Component
    {
        public AssignMatIdComponent()
            : base("ABC Material ID", "MatID",
                "Assigns a Material ID to geometry so that the exporter can group them.",
                "ABC Exporter", "Export")
        {
        }

        /// <summary>
        /// Read sets this to true, and so does AddedToDocument after its first injection. As a
        /// result, AddedToDocument adds the triangulate component at most once per instance, and
        /// never for an instance restored through Read.
        /// </summary>
        private bool _isDeserialized = false;

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geo", "Geometry to assign Material ID to.", GH_ParamAccess.item);
            pManager.AddTextParameter("Material ID", "MatID", "The Material ID/Name. Objects with the same MatID will be grouped together.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "Geo", "Geometry with Material ID assigned.", GH_ParamAccess.item);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            // The flag is set before base.Read so that a later AddedToDocument call skips the
            // triangulate injection for instances restored this way.
            _isDeserialized = true;
            return base.Read(reader);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // HasShownPopup is static and shared with SolveInstance and LicenseManager. It is set
            // before the window is queued, so other components added in the same pass see it as
            // true and do not open a second window.
            if (!LicenseManager.IsActivated && !LicenseManager.HasShownPopup)
            {
                LicenseManager.HasShownPopup = true;
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    new MotionExporter.Components.ActivationWindow().Show();
                }));
            }

            // Inject a Mesh Triangulate component before newly placed instances
            if (!_isDeserialized && document != null)
            {
                // The flag is set at once, so a repeated AddedToDocument call on this instance
                // cannot create another triangulate component.
                _isDeserialized = true;
                var triComponent = new D5MeshTriangulateComponent();
                triComponent.CreateAttributes();
                // The new component sits 180 units left of this one and 11 units higher. For
                // example, a pivot of (500, 300) places it at (320, 289).
                triComponent.Attributes.Pivot = new PointF(this.Attributes.Pivot.X - 180, this.Attributes.Pivot.Y - 11);

                Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    // The work runs later on the UI thread. This check skips the add and the
                    // wiring if this component has already left the document by the time the
                    // callback runs.
                    if (document.Objects.Contains(this))
                    {
                        document.AddObject(triComponent, false);
                        // The triangulate component's first output becomes a source of the
                        // Geometry input, so its result feeds this component.
                        this.Params.Input[0].AddSource(triComponent.Params.Output[0]);
                    }
                }));
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // While not activated, the component reports an error and returns before reading any
            // input, so it produces no output at all.
            if (!LicenseManager.IsActivated)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "License not activated. Please activate the plugin.");
                if (!LicenseManager.HasShownPopup)
                {
                    LicenseManager.HasShownPopup = true;
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
                    {
                        new MotionExporter.Components.ActivationWindow().Show();
                    }));
                }
                return;
            }

            IGH_GeometricGoo geo = null;
            string matId = "";

            // GetData returns false when an input has no usable value. In that case the component
            // sets no output.
            if (!DA.GetData(0, ref geo)) return;
            if (!DA.GetData(1, ref matId)) return;

            if (geo == null) return;

            // The ID is written to a duplicate, so the geometry held by the upstream component
            // does not gain the key.
            var output = geo.DuplicateGeometry();

            // Goo that cannot be cast to GeometryBase is passed on unchanged, without any material
            // ID.
            if (output.CastTo(out GeometryBase gb) && gb != null)
            {
                // Set replaces any value already stored under this key. Geometry that passes
                // through two of these components keeps only the later ID.
                gb.UserDictionary.Set("D5_MatID", matId);
            }

            DA.SetData(0, output);
        }

        private Bitmap _icon;

        protected override Bitmap Icon
        {
            // The icon is decoded from the embedded string on first access and cached in _icon for
            // all later calls.
            get
            {
                // Embedded 24x24 icon
                if (_icon == null)
                {
                    string b64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAFPklEQVR4nJVWW0xURxj+ZmZvh4WwVtCCCBUk9ZK0WAgYu8uqSUlMakNt4QGeGh4MlvZBbFKlLbHS1Iem2kYxTYhPxURI2iqNoSHAUnDXbm1MrQsqoCBENMVFQLq3M2eaObCbXZRe/s05Z8/MP9/33+afA6wgTqfTQCmNvtrqDhxoOnXq1GRdXV2TfJeDcr6xsdGA/yMVFRVMCEGWXs3V1dUHmpubR9wet/D5fMLtdovm06dHqqqq3gVgiRLJdc/CiwLpCm1tbYIQosnx8vLy6lJn6eGS4pItaWlp+CsQ0CLhMDEajUJRFOr3+3HFe2XIc3ng8/b2774FIIQQtLKykrS3t/MEgsbGRnr06FEJjLKystd37drZUFxSsj0zIxOhUIiHQiHKGCOEEGiaJi9hNps1s9nMpqam8KvX+0uvy/VZZ2dnx3K8mAe7d+92OByOj4uLi1/LzctFOBzm4VBYzlMJHDNHLP4VQshLkkgydufOHVy9erXL5XId6+np6U/woKLi7e/37n2j3OFwYH5+XgsEAqCMLgKLRODlIok0TdMsioKUlBTqcbtx8eIPP5w/3/6mnh95s9sd5UajER6PhweDQZqUlEQloNCi5q4AvvSTOQmHQtTtvswfP36Ml18qKI/q6AQ2Wyo3GAwyLMzr9WJ4eBiS0GQy6TF/FrAmtJjO6Ogo+vr6MDs7y/Lz85GcksITCDRNsM7OTthsNtjtdszNzWFgoB+Tk5OwWCxgjMWI5JMxAyxmCx5MTaG3pxcTExOQwPkb83WdSCQSK1l9k1BGsWfPHshyVDnHtqIizPj9GL59C+Pj49i0aRPS09MRUSMwm82Ynp7G4OAggsEgcnJydMPC4bCsOH2e0FjtLBFQCqPRgPkn80i32cCDQWSmpmJVyXb8+fABbt68ibGxMeTl5WFkdASPph8hKytLJ1W5qhPJgohe8TnTCcLhCPKyc3C+vx/HH/lhs1pRmJSEt1avxqrVabDb1+qedHV1ITc3FwUFBXr1SItjoHFVFS96DrimIUVRtOQtm/HbjesXe+bmf/rk4UN0zc5qyQAWgkFkZ2cjIzMDGRkZMsZ6uOKBEyRueLFREQKhqnQGBIEXNzusQhgp19Awfo/mmM3IVyx4EgqBR7gOLpNO4lGeLrNED+QtAOBVxYJUxlbNcZ5MhcAC5zh4dwzznMPCKAQRK1u9gugEcklI07DRouD4+vWCyX4j3aMMdwMBfDQ+keD7v3OIZQSEcAqhzagqdqWmkoNZ66Cpqq5oYAzd09P40T+DFLkf9ET+A7QQmsRLIADAFCWJWoxGdTocFjVr1qB8TTpUVdX3xTvrMlFms+EJ5/qCZ4VJdlhKqSrbBiEkcaP19va+v7CwcGjHjh3ZyVarrBrekJnJ7gdDcNpSsf/5tZhVeczx+FJc3NmMK4rCIpGIYWBg4J7P5/siOh9vynO1tfs/KCnZ/t62VwqtjEAEgyHNRAgLCqEreq54sOGFDWCMyvaih9ZoMult1zfoW/jj+u9ft7ScleD+hBDJc5UQ4j9z5pvD9fWHCs+1trYO3bpNFKuVcYOBi2gjEtH2LDSTyaRbfW98nHR0dLSe+PJEYUvL2SMSZ6VzmsRP2O12Z1NTU193d7cYGhoS165d4ye/OikuXbrEXS6XkMfrkSMf/ux0OndG1yytT0jQU9mSx93WrVtJZWWlXgn79u2rKi0tbSgqKtri891AWlq67E1DXq+36cKFC+ekTltbG5MfBNFj8j/Jsq8La23t/k/r6+vv19TUHAMgO4gMF1npayIqfwORYnbCQntdpwAAAABJRU5ErkJggg==";
                    // GDI+ reads the stream for as long as the bitmap lives, so it stays open.
                    _icon = new Bitmap(new System.IO.MemoryStream(Convert.FromBase64String(b64)));
                }
                return _icon;
            }
        }
        /// <summary>
        /// Grasshopper uses this fixed GUID to match saved instances to this type. Changing it
        /// would stop existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("E5A12345-CAFE-4848-BEEF-AABBCCDDEEFF");
    }
}
