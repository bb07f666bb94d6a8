/*
 * Draws a progress bar and two buttons under a Grasshopper component and sends left clicks on
 * those buttons to the owning component. Layout enlarges the base bounds and stores three
 * canvas-space rectangles. Render and RespondToMouseDown both read those rectangles, so they only
 * hold real positions after Layout has run. Render reads the owner's running flag and frame counts
 * on every draw, and the click handler calls the owner's toggle and reset methods, so all state
 * stays with the owner.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;

namespace MotionExporter.Components
{
    /// <summary>
    /// Custom canvas appearance: [Run] button, [Reset] button, and a progress bar
    /// rendered directly below the component box. No UI panel needed.
    /// </summary>
    public class D5ExporterAttributes : GH_ComponentAttributes
    {
        private const float PAD    = 4f;
        private const float PROG_H = 14f;
        private const float BTN_H  = 26f;
        /// <summary>
        /// EXTRA is the total height added under the base box: three gaps plus the bar and button
        /// rows, 4 + 14 + 4 + 26 + 4 = 52 units.
        /// </summary>
        private const float EXTRA  = PAD + PROG_H + PAD + BTN_H + PAD;

        /// <summary>
        /// These rectangles are recomputed on each Layout, and hit-testing uses the same values
        /// that drawing uses.
        /// </summary>
        private RectangleF _progressBg;
        private RectangleF _runBtn;
        private RectangleF _resetBtn;

        public D5ExporterAttributes(D5MotionExporterComponent owner) : base(owner) { }

        /// <summary>
        /// Hides the base Owner with a typed view; the cast holds because the constructor only
        /// accepts this component type.
        /// </summary>
        private new D5MotionExporterComponent Owner => (D5MotionExporterComponent)base.Owner;

        // ── Layout ────────────────────────────────────────────────────────────

        protected override void Layout()
        {
            base.Layout();
            // b is captured before Bounds is replaced, so every position below is measured from
            // the original box's bottom edge, not the enlarged one.
            var b = Bounds; // canvas-space bounding box from base layout

            // Grow the bounds downward to accommodate our extra rows
            Bounds = new RectangleF(b.X, b.Y, b.Width, b.Height + EXTRA);

            // With a base width of 120, innerW is 112 and each button is (112 - 4) / 2 = 54 wide.
            // The reset button starts at X + 62, which leaves 4-unit gaps between the buttons and
            // at both sides.
            float innerW = b.Width - PAD * 2;
            float botY   = b.Bottom + PAD;

            _progressBg = new RectangleF(b.X + PAD, botY, innerW, PROG_H);

            float btnY   = botY + PROG_H + PAD;
            float halfW  = (innerW - PAD) / 2f;
            _runBtn   = new RectangleF(b.X + PAD,         btnY, halfW, BTN_H);
            _resetBtn = new RectangleF(b.X + PAD * 2 + halfW, btnY, halfW, BTN_H);
        }

        // ── Render ────────────────────────────────────────────────────────────

        protected override void Render(GH_Canvas canvas, Graphics g, GH_CanvasChannel channel)
        {
            // The base draws the component box first, so the extras are painted on top of it.
            base.Render(canvas, g, channel);

            // Render runs once per canvas channel; drawing only on Objects keeps the extras from
            // being painted more than once per redraw.
            if (channel != GH_CanvasChannel.Objects) return;

            bool  running = Owner.IsRunning;
            int   cur     = Owner.CurrentFrame;
            int   max     = Owner.MaxFrame;
            // The ratio is clamped to 1 so a current frame past max cannot overrun the track, and
            // a max of zero or less gives 0 instead of dividing by zero. For example, cur 30 and
            // max 120 give 0.25, a quarter-width fill.
            float pct     = max > 0 ? Math.Min(1f, (float)cur / max) : 0f;

            g.SmoothingMode = SmoothingMode.AntiAlias;

            // ── Progress bar ──────────────────────────────────────────────────

            // Background track
            using (var bgBrush = new SolidBrush(Color.FromArgb(38, 38, 42)))
                g.FillRectangle(bgBrush, _progressBg);

            // Fill bar
            if (pct > 0f)
            {
                var fillRect = new RectangleF(
                    _progressBg.X, _progressBg.Y,
                    _progressBg.Width * pct, _progressBg.Height);

                // The fill colour shows state: green while the owner reports it is running, blue
                // otherwise.
                using (var fillBrush = new SolidBrush(
                    running
                        ? Color.FromArgb(24, 200, 100)   // green while playing
                        : Color.FromArgb(50, 120, 220))) // blue when stopped
                    g.FillRectangle(fillBrush, fillRect);
            }

            // Frame counter text (centred)
            string label = max > 0 ? $"{cur} / {max}" : "— / —";
            // The font and brushes are created and disposed on every draw rather than cached.
            using (var font  = new Font("Segoe UI", 6.5f, FontStyle.Bold, GraphicsUnit.Point))
            using (var tBrush = new SolidBrush(Color.White))
            {
                using var fmt = new StringFormat
                {
                    Alignment     = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                // The label is centred over the whole track, so it sits on top of the fill.
                g.DrawString(label, font, tBrush, _progressBg, fmt);
            }

            // Border
            using (var bPen = new Pen(Color.FromArgb(60, 60, 70), 1f))
                g.DrawRectangle(bPen,
                    _progressBg.X, _progressBg.Y,
                    _progressBg.Width, _progressBg.Height);

            // ── Buttons ───────────────────────────────────────────────────────

            string runLabel = running ? "■   STOP" : "▶   RUN";
            // The run button turns red and reads STOP while running, so the same rectangle acts as
            // a toggle.
            Color  runColor = running
                ? Color.FromArgb(185, 55,  55)
                : Color.FromArgb(30,  155, 75);
            DrawBtn(g, _runBtn,   runLabel,    runColor);
            DrawBtn(g, _resetBtn, "↺   RESET", Color.FromArgb(75, 75, 95));
        }

        /// <summary>
        /// Draws a flat button: the fill, a translucent white band over the top 40% as a highlight,
        /// a dark border, then the centred label. Every GDI object is disposed inside the call.
        /// </summary>
        private static void DrawBtn(Graphics g, RectangleF r, string label, Color fill)
        {
            // Body
            using (var fill_brush = new SolidBrush(fill))
                g.FillRectangle(fill_brush, r);

            // Top highlight (subtle glass effect)
            var hi = new RectangleF(r.X, r.Y, r.Width, r.Height * 0.4f);
            using (var hiBrush = new SolidBrush(Color.FromArgb(25, 255, 255, 255)))
                g.FillRectangle(hiBrush, hi);

            // Border
            using (var pen = new Pen(Color.FromArgb(15, 15, 20), 1.2f))
                g.DrawRectangle(pen, r.X, r.Y, r.Width, r.Height);

            // Label
            using (var font  = new Font("Segoe UI", 7.2f, FontStyle.Bold, GraphicsUnit.Point))
            using (var tb    = new SolidBrush(Color.White))
            {
                using var fmt = new StringFormat
                {
                    Alignment     = StringAlignment.Center,
                    LineAlignment = StringAlignment.Center
                };
                g.DrawString(label, font, tb, r, fmt);
            }
        }

        // ── Mouse handling ────────────────────────────────────────────────────

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            // Only left clicks over a button are consumed; anything else falls through to the base
            // so normal selection and dragging still work.
            if (e.Button == System.Windows.Forms.MouseButtons.Left)
            {
                // CanvasLocation is in canvas coordinates, the same space as the rectangles set in
                // Layout.
                if (_runBtn.Contains(e.CanvasLocation))
                {
                    Owner.ToggleRun();
                    return GH_ObjectResponse.Handled;
                }
                if (_resetBtn.Contains(e.CanvasLocation))
                {
                    Owner.Reset();
                    return GH_ObjectResponse.Handled;
                }
            }
            return base.RespondToMouseDown(sender, e);
        }
    }
}
