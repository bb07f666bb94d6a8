/*
 * Checks the plugin inside Grasshopper: loading adds one ABC Exporter menu to the editor,
 * unlicensed components report an error and open the activation window once, a Material ID
 * component placed on a document gains a triangulator feeding its geometry input, and the
 * exporter's box grows to hold run and reset buttons. LicenseManager.HasShownPopup is static and
 * shared across tests, so each test that depends on it sets it first.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Example;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using MotionExporter.Components;
using MotionExporter.Core;
using Xunit;

namespace MotionExporter.Tests
{
    public class HostTests
    {
        [Fact]
        public void Loading_adds_one_ABC_Exporter_menu_to_the_editor()
        {
            Assert.Equal(GH_LoadingInstruction.Proceed, new PluginPriority().PriorityLoad());
            var editor = new GH_DocumentEditor();

            var menu = (ToolStripMenuItem)Assert.Single(editor.MainMenuStrip.Items);
            Assert.Equal("ABC Exporter", menu.Text);
            Assert.Equal(new[] { "License Info", "Activate License", "Deactivate License" }, menu.DropDownItems.Cast<ToolStripItem>().Select(i => i.Text));
            // Creating a canvas afterwards must not add a second copy of the menu.
            new GH_Canvas();
            Assert.Single(editor.MainMenuStrip.Items);
        }

        [Fact]
        public void Unlicensed_components_report_the_error_set_no_output_and_open_one_activation_window() => Setup.OnUiThread(() =>
        {
            // Cleared so the window may open here; only one window is expected although every
            // component solves.
            LicenseManager.HasShownPopup = false;
            var plugin = typeof(PluginPriority).Assembly;
            var document = Program.Load(plugin).Canvas.Document;
            Program.AddComponents(plugin, document);

            var components = document.Objects.OfType<GH_Component>().ToList();
            // Three distinct component types end up in the document.
            Assert.Equal(3, components.Select(c => c.GetType()).Distinct().Count());
            foreach (var component in components)
            {
                Assert.Equal(new[] { "License not activated. Please activate the plugin." }, component.RuntimeMessages(GH_RuntimeMessageLevel.Error));
                Assert.All(component.Params.Output, p => Assert.Empty(p.VolatileData));
            }
            var windows = Application.OpenForms.OfType<ActivationWindow>().ToList();
            Assert.Single(windows);
            windows.ForEach(w => w.Close());
        });

        [Fact]
        public void Material_ID_gets_a_triangulator_wired_into_its_geometry_input()
        {
            LicenseManager.HasShownPopup = true;
            var document = new GH_Document();
            var matId = new AssignMatIdComponent();
            matId.Attributes.Pivot = new PointF(400, 100);

            document.AddObject(matId, false);

            var triangulator = Assert.Single(document.Objects.OfType<D5MeshTriangulateComponent>());
            // The triangulator is placed 180 units left of and 11 above the Material ID pivot
            // (400, 100).
            Assert.Equal(new PointF(220, 89), triangulator.Attributes.Pivot);
            // Its first output becomes the only source of the Material ID's first input.
            Assert.Same(triangulator.Params.Output[0], Assert.Single(matId.Params.Input[0].Sources));
        }

        [Fact]
        public void Exporter_buttons_below_the_box_run_and_reset()
        {
            LicenseManager.HasShownPopup = true;
            var exporter = new D5MotionExporterComponent();
            new GH_Document().AddObject(exporter, false);
            exporter.Attributes.Pivot = new PointF(10, 20);
            var plain = new GH_ComponentAttributes(exporter) { Pivot = exporter.Attributes.Pivot };
            plain.PerformLayout();
            exporter.Attributes.PerformLayout();
            var box = exporter.Attributes.Bounds;
            // The box matches a plain component's layout at the same pivot, made 52 units taller
            // for the buttons.
            Assert.Equal(new RectangleF(10, 20, plain.Bounds.Width, plain.Bounds.Height + 52), box);

            // A point 10 units in from the left and 15 above the bottom hits run; the same point
            // 10 in from the right hits reset.
            var run = new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(box.X + 10, box.Bottom - 15));
            // A right click at the run button is ignored; only the left button acts.
            Assert.Equal(GH_ObjectResponse.Ignore, exporter.Attributes.RespondToMouseDown(null, new GH_CanvasMouseEvent(MouseButtons.Right, run.CanvasLocation)));
            Assert.Equal(GH_ObjectResponse.Handled, exporter.Attributes.RespondToMouseDown(null, run));
            Assert.False(exporter.IsRunning);

            var reset = new GH_CanvasMouseEvent(MouseButtons.Left, new PointF(box.Right - 10, box.Bottom - 15));
            Assert.Equal(GH_ObjectResponse.Handled, exporter.Attributes.RespondToMouseDown(null, reset));
            Assert.False(exporter.IsRunning);
            // Reset returns the frame counter to 0.
            Assert.Equal(0, exporter.CurrentFrame);
        }
    }
}
