// Stand-in for Grasshopper's editor window and canvas, where this plug-in's components are drawn
// and clicked. It holds only the members the plug-in calls, plus the few a host needs to show it.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(MouseButtons button, PointF canvasLocation) { Button = button; CanvasLocation = canvasLocation; }

        public MouseButtons Button { get; }
        public PointF CanvasLocation { get; }
    }

    /// <summary>The editor window: its menu strip above the canvas.</summary>
    public class GH_DocumentEditor : Form
    {
        public GH_DocumentEditor()
        {
            Size = new Size(1100, 520);
            MainMenuStrip = new MenuStrip();
            Instances.DocumentEditor = this;
            Canvas = new GH_Canvas { Dock = DockStyle.Fill };
            Controls.Add(Canvas);
            Controls.Add(MainMenuStrip);
        }

        public GH_Canvas Canvas { get; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Objects }
    public enum GH_ObjectResponse { Ignore, Handled }

    /// <summary>
    /// Paints the document's objects through their attributes and hands a mouse-down to the
    /// attributes under it. Canvas coordinates are those of the control: it neither pans nor zooms.
    /// </summary>
    public class GH_Canvas : Control
    {
        public GH_Canvas()
        {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(210, 210, 210);
            Instances.ActiveCanvas = this;
            Instances.OnCanvasCreated(this);
        }

        public GH_Document Document { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (Document == null) return;
            foreach (var obj in Document.Objects) obj.Attributes.LayoutIfExpired();
            using (var wire = new Pen(Color.FromArgb(90, 90, 90), 2f))
                foreach (var component in Document.Objects.OfType<GH_Component>())
                    for (int i = 0; i < component.Params.Input.Count; i++)
                        foreach (var source in component.Params.Input[i].Sources)
                        {
                            var from = source.Owner.Attributes.Bounds;
                            var to = component.Attributes.Bounds;
                            e.Graphics.DrawLine(wire, from.Right, from.Y + from.Height / 2, to.X, to.Y + 10 + 20 * i);
                        }
            foreach (var obj in Document.Objects) obj.Attributes.RenderObjects(this, e.Graphics);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            var hit = Document?.Objects.LastOrDefault(o => o.Attributes.Bounds.Contains(e.Location));
            if (hit?.Attributes.RespondToMouseDown(this, new GH_CanvasMouseEvent(e.Button, e.Location)) == GH_ObjectResponse.Handled)
                Invalidate();
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes
    {
        private bool _layoutExpired = true;

        public GH_ComponentAttributes(GH_DocumentObject owner) { Owner = owner; }

        public GH_DocumentObject Owner { get; }
        public PointF Pivot { get; set; }
        public RectangleF Bounds { get; set; }

        /// <summary>The layout is redone before the next paint.</summary>
        public void ExpireLayout() => _layoutExpired = true;

        public void PerformLayout()
        {
            Layout();
            _layoutExpired = false;
        }

        internal void LayoutIfExpired()
        {
            if (_layoutExpired) PerformLayout();
        }

        internal void RenderObjects(GH_Canvas canvas, Graphics graphics) => Render(canvas, graphics, GH_CanvasChannel.Objects);

        /// <summary>A box at the pivot, 100 wide and 20 high for each row of parameters, two rows at least.</summary>
        protected virtual void Layout()
        {
            int rows = Owner is GH_Component c ? Math.Max(c.Params.Input.Count, c.Params.Output.Count) : 1;
            Bounds = new RectangleF(Pivot.X, Pivot.Y, 100, 20 * Math.Max(2, rows));
        }

        /// <summary>The box, red while the component carries an error, with its icon, name and message.</summary>
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            var component = Owner as GH_Component;
            bool failed = component != null && component.RuntimeMessages(GH_RuntimeMessageLevel.Error).Count > 0;
            using (var fill = new SolidBrush(failed ? Color.FromArgb(200, 80, 70) : Color.FromArgb(150, 150, 150)))
                graphics.FillRectangle(fill, Bounds);
            graphics.DrawRectangle(Pens.Black, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
            var icon = Owner.Icon;
            if (icon != null) graphics.DrawImage(icon, Bounds.X + 4, Bounds.Y + 4, 24, 24);
            string label = Owner is GH_NumberSlider slider ? $"{Owner.Name} = {slider.Slider.Value}" : Owner.Name;
            using (var font = new Font(FontFamily.GenericSansSerif, 7f))
            {
                graphics.DrawString(label, font, Brushes.Black, new RectangleF(Bounds.X + 30, Bounds.Y + 4, Bounds.Width - 32, 36));
                if (!string.IsNullOrEmpty(component?.Message))
                    graphics.DrawString(component.Message, font, Brushes.Black, Bounds.X, Bounds.Bottom + 2);
            }
        }

        /// <summary>Not handled here.</summary>
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }
}
