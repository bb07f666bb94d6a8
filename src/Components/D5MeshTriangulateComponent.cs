/*
 * Turns the geometry on its one input into a mesh made only of triangles and writes it to the one
 * output. A mesh input is copied, a Brep is meshed with fast render settings and its pieces are
 * appended into one mesh, and a surface is meshed directly; quads are then split into triangles.
 * Shared static license state gates the work: until activation, each solve stops with an error. A
 * shared flag means that once the activation window has been requested, neither placing a
 * component nor solving one requests it again.
 */
using System;
using System.Drawing;
using System.IO;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using MotionExporter.Core;
using Rhino.Geometry;

namespace MotionExporter.Components
{
    public class D5MeshTriangulateComponent : GH_Component
    {
        /// <summary>
        /// Base64-encoded image data for the component icon, decoded only when the Icon getter
        /// first needs it.
        /// </summary>
        private const string IconBase64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAYAAADgdz34AAAGVElEQVR4nL1Ve2yVZxl/nvd7v8s53zmn57SnPbSccR2btpGRwZKyTSi7MOviuLgeERddFmBbpG4uGBcTbU9iDFGjopiGaRYMC4NWB9EiMTJDK1MMAYlAaSm97ZTTy+k5bc/tu77va75GcMtIXEz0+evNm/x+z/33APyPDf9bYFtnp5JMJGwQAgFRbHnz3C6FkrNmLlOwgeyrr6v6zo9b1psf34EQ2NYO2AfXaFd7g/Ppn/a+Lnzh7XFrZAtT9JLhrxySXXvvO883HvcCR0Tuweh/Im3pAlJ/DUQSkScBBADY4D0O9BbdcsE99urW9Jc7zix2szNNJ1596mpCv6pY+ZsqCFH0sB/NoK2NbIQmUtPQJLoSyG5/7znUWXHLCNeYaqg+KhWu20a+rLtMsyTNNlwoiyiq60Qg25uzfuhDcfr3rzWf8nALDtraBDnbdJY0NTVxL9LbpE/s2V8R2LC5SclP01E3nJQqFzdgdqw79Mqjz77Q0uJ+f9Pnt05EtKPEsOS6Ev5kt6+urceYrz3S+vSNpzvOLFZUufkjGWzb/5s4jy/bRDS9WQlUbGKOEZoZHj1pxj61U8uMvhkX6e8aq9Z+XZ2aunXOvr7ciUZejE7nX7zy0hff8PCPHOxq4Ej8dajHbEVroAQANh84We+LLd+Mqt6Msvywr6IqgARBUnxQHrrSWWDq+ors2NvTSr8liZonq1W9lanSLt9MaeVKW935pTFf97H9xxrPvL7jfNnluwgV8omvfmYvB+jGDW/0XFh0z6oH5XCECAHArTJw12FAqBCO5WQG+rpdRo1UcMRv1S15dvHo+GMPFKX0TKSm3gxVP6cVp9+ZKQWWcS347Rp7ZMXvWremvaC3t3Uq0NDCyDhL14yXMgTKhuOU5hhzHOHNCvXplBfzf6qeuvErRibtSvWexjUT7tt+Z8lLN4L3PWVKJGgQEtOZfZEhfUFS9cs2U9Y0dHRuW3H4RH9qEXnIGxIiUdHTZ/WL/nQ/oUSRkCACIeiUi6KYy3D+0BN74qse2fGJ2OqAZKuFslaTELX1B9y8tqZ18NQ2bks8Cpnt7z1/byO1spMOxb2uQjTORNTrCdEceklVFBx0BuHa+BUgXAJKJTKZmsAZEf6cXF33jBKtDRi59F8mWOBJRQuk1bG//yCnTYiO4NojqXkI6XXxysSZzJg/vrpxZHfL46mdW5ctzYjTC2O6/uCvN4yE3B5XEsKxLYxLcaiBOpgr2CC4YNFFFRjxk8xE381zkr8yYuHwpdEI3wymEV9RvC/ncjwXj9JZbdHyjeM3LyxlVv7n77Um2hd2ElGQlQb2E5flBCIqiiwmzSnIzpaAUhkkmZL5OYPz1OAvBZ3Lv+8bCA1XsH1C868OMXpRMa2TlJVj6vzEH44+XrW2VEx9lhH1CCAIaG9fWAGUACH+i7culMK+ddwo8XChmlRLS8EVtpBkHdn85PAStXRwkrL7XYkVgkwMySino8ycNWOffEWNxh7Ip0ZOdz/34NfupjaUgQCZ41Wk0jriEB7kVYRTBhQUnDVSUFRzK4jc8CPBbJMwYZa0AJGLt046QhoOWKZfkbV7qV0a2thxfq9iF8cezv35VDLZ7tXH0y3wRhZUTi8DcPCbIVCpHxAI5K0ZyAbGwQqWwbBnBaGKxmU5zFwjKAmmFUOr2jOZsjAu9ewxDeOyq0Z+ZjOIJZNJ3tLStcB7R011Qv5BSgyCPEYIpZA3MzAdGAUiE+DAoSBl0e+GOGgKUUqzVyS3NI/sVq+CBet+3fzj+dHwZCg8sOP0a88c9xS4C/8tkgsOokrheiZbUQr4onrByIjpwCiihgAMgBACZXUerHIZVUY5h9zczUh+u08YvVWu871hfXW6p73BAcTjnhLDB8TyjoP46F/zM1W7i2W3qE/5RwBUAGReDQUAR85kVxSkPARMpeTw+UzApvv6X245PPAhmRcEkh8mv9ODsaqvbHFVrWaCXreFb6EqQkiIQpFR+DSJ6Dq1axXKnLl3/1aLX+h7OXGYe6fSi/i23YV8IQPRKaQ1qXe/MVWd9+RToYICOg4Q27UkYNMSYymKdNBHZgeD1DyKiQRbe+iQfBHR8W7e3Ug/aPjY/t82vx+w3+K6M6C40oCC0jWdY38ElaGNufD4t775aOFOx/6F+TjE/zf7J1FqDHc6/ONMAAAAAElFTkSuQmCC";

        /// <summary>
        /// Cached icon bitmap; it stays null until Icon is first read, then is reused by this
        /// instance.
        /// </summary>
        private Bitmap _icon;

        /// <summary>
        /// Arguments in order: display name, nickname, description, ribbon tab and panel group
        /// under which the component appears.
        /// </summary>
        public D5MeshTriangulateComponent() : base(
            "ABC Mesh Triangulate", 
            "Triangulate", 
            "Converts Brep/Mesh into a triangulated Mesh optimized for ABC Exporter.", 
            "ABC Exporter", 
            "Mesh") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Item access makes the solver call SolveInstance once per item, so each geometry
            // yields its own mesh.
            pManager.AddGeometryParameter("Geometry", "Geo", "Brep, Surface, or Mesh to triangulate.", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Mesh", "M", "Triangulated Mesh", GH_ParamAccess.item);
        }

        public override void AddedToDocument(GH_Document document)
        {
            base.AddedToDocument(document);
            // The flag is set before the window is queued, so another component added before the
            // window appears already sees it as shown and queues no second one.
            if (!LicenseManager.IsActivated && !LicenseManager.HasShownPopup)
            {
                LicenseManager.HasShownPopup = true;
                // Creating and showing the window is passed to Rhino's UI thread rather than done
                // on the calling thread.
                Rhino.RhinoApp.InvokeOnUiThread(new Action(() => 
                {
                    var win = new ActivationWindow();
                    win.Show();
                }));
            }
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            if (!LicenseManager.IsActivated)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "License not activated. Please activate the plugin.");
                if (!LicenseManager.HasShownPopup)
                {
                    LicenseManager.HasShownPopup = true;
                    Rhino.RhinoApp.InvokeOnUiThread(new Action(() => 
                    {
                        var win = new ActivationWindow();
                        win.Show();
                    }));
                }
                // Returning before any input is read leaves the output empty for this solve.
                return;
            }

            IGH_GeometricGoo raw = null;
            // With no data for this item, nothing is set and no message is added.
            if (!DA.GetData(0, ref raw)) return;

            Mesh resultMesh = null;

            // Extract Mesh
            if (raw.CastTo(out Mesh mesh) && mesh != null)
            {
                // The later quad split edits the mesh in place, so it works on a copy rather than
                // on the mesh from upstream.
                resultMesh = mesh.DuplicateMesh();
            }
            // Extract from Brep and join the render meshes
            else if (raw.CastTo(out Brep brep) && brep != null)
            {
                // Meshing may give several meshes; a box Brep, for example, can come back as six
                // face meshes that the loop merges into one.
                Mesh[] breakdown = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (breakdown != null && breakdown.Length > 0)
                {
                    resultMesh = new Mesh();
                    foreach(Mesh m in breakdown) resultMesh.Append(m);
                    // Compact drops vertices no face uses and invalid faces left by merging the
                    // pieces.
                    resultMesh.Compact();
                }
            }
            // Extract from Surface
            else if (raw.CastTo(out Surface srf) && srf != null)
            {
                resultMesh = Mesh.CreateFromSurface(srf, MeshingParameters.FastRenderMesh);
            }

            // Input matching none of the three casts, such as a curve, leaves the output empty
            // with no warning.
            if (resultMesh != null)
            {
                // Triangulate quads so the output holds only triangular faces.
                resultMesh.Faces.ConvertQuadsToTriangles(); 
                
                DA.SetData(0, resultMesh);
            }
        }

        /// <summary>
        /// This fixed id identifies the component in saved definitions, so changing it breaks
        /// loading of existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("F9B12345-CAFE-4848-BEEF-AABBCCDDEEFF");

        protected override Bitmap Icon
        {
            get
            {
                if (_icon == null)
                {
                    // GDI+ reads the stream for as long as the bitmap lives, so it stays open.
                    _icon = new Bitmap(new MemoryStream(Convert.FromBase64String(IconBase64)));
                }
                return _icon;
            }
        }
    }
}
