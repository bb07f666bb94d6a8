/*
 * Builds the plugin's labelled toolbar icons, registers the assembly with Grasshopper, and adds a
 * license menu to the Grasshopper editor. At load, PluginPriority subscribes to the
 * canvas-creation event. The first time that event fires, it unsubscribes, attaches a menu with
 * license info, activation and deactivation items, and starts the online license check. License
 * state and actions all come from Core.LicenseManager.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace MotionExporter
{
    public static class Icons
    {
        /// <summary>
        /// Draws a 24x24 bitmap. The 22x22 fill starts at (1,1), so a one-pixel transparent border
        /// stays around the square. The label is drawn in 6pt bold Arial, centred over the full
        /// 24x24 area. The caller owns the returned bitmap.
        /// </summary>
        private static Bitmap CreateBase(Color bg, Color fg, string label)
        {
            Bitmap b = new Bitmap(24, 24);
            using (Graphics g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.Transparent);
                using (SolidBrush bgBrush = new SolidBrush(bg)) g.FillRectangle(bgBrush, 1, 1, 22, 22);
                using (Font f = new Font("Arial", 6, FontStyle.Bold, GraphicsUnit.Point))
                using (SolidBrush txtBrush = new SolidBrush(fg))
                {
                    using StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(label, f, txtBrush, new RectangleF(0, 0, 24, 24), sf);
                }
            }
            return b;
        }

        /// <summary>
        /// Each getter calls CreateBase again, so every read allocates and draws a new bitmap
        /// instead of returning a shared one.
        /// </summary>
        public static Bitmap MotionCapture => CreateBase(Color.FromArgb(30, 120, 120), Color.White, "MC");
        public static Bitmap ExportD5Json => CreateBase(Color.FromArgb(20, 60, 180), Color.White, "D5");
        public static Bitmap ExportObjSeq => CreateBase(Color.FromArgb(210, 100, 20), Color.White, "OBJ");
        public static Bitmap AnimationPreview => CreateBase(Color.FromArgb(100, 40, 160), Color.White, "PRV");
        public static Bitmap BakeFrames => CreateBase(Color.FromArgb(40, 130, 60), Color.White, "BKE");
    }

    public class MotionExporterInfo : GH_AssemblyInfo
    {
        public override string Name => "ABC Exporter";
        public override Bitmap Icon => null;
        public override string Description => "Exports Grasshopper geometry/animation to Alembic (.abc)";
        /// <summary>
        /// The assembly's identity is a fixed GUID, so it must stay the same across builds.
        /// </summary>
        public override Guid Id => new Guid("0DB2F9AD-FA43-4AF9-99E4-5A1DDF0EEDF2");
        public override string AuthorName => "ABC Exporter Plugin";
        public override string AuthorContact => "";
    }

    public class PluginPriority : GH_AssemblyPriority
    {
        public override GH_LoadingInstruction PriorityLoad()
        {
            // Menu setup is deferred to the CanvasCreated handler, and Proceed lets loading
            // continue.
            Grasshopper.Instances.CanvasCreated += Instances_CanvasCreated;
            return GH_LoadingInstruction.Proceed;
        }

        private void Instances_CanvasCreated(Grasshopper.GUI.Canvas.GH_Canvas canvas)
        {
            // The handler unsubscribes first, so the menu is added only once even if later
            // canvases are created.
            Grasshopper.Instances.CanvasCreated -= Instances_CanvasCreated;
            var editor = Grasshopper.Instances.DocumentEditor;
            // Without an editor or main menu strip no menu is added, but the online check at the
            // end still runs.
            if (editor != null && editor.MainMenuStrip != null)
            {
                ToolStripMenuItem mainMenu = new ToolStripMenuItem("ABC Exporter");
                
                ToolStripMenuItem infoItem = new ToolStripMenuItem("License Info");
                infoItem.Click += (s, e) => MessageBox.Show(editor, "ABC Exporter Plugin\n\n" + (Core.LicenseManager.IsActivated ? "Status: ACTIVATED" : "Status: NOT ACTIVATED"), "License Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                
                ToolStripMenuItem actItem = new ToolStripMenuItem("Activate License");
                actItem.Click += (s, e) => { new Components.ActivationWindow().ShowDialog(editor); };

                ToolStripMenuItem deactItem = new ToolStripMenuItem("Deactivate License");
                // This is an async lambda, so the dialog can show after the awaited deactivation
                // returns. Item1 of the result chooses the Information or Error icon, and Item2 is
                // shown as the message.
                deactItem.Click += async (s, e) => {
                    if (!Core.LicenseManager.IsActivated) { MessageBox.Show(editor, "Plugin is not activated yet.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // Deactivation runs only after the user confirms with Yes.
                    if (MessageBox.Show(editor, "Are you sure you want to deactivate? You will need to enter the key again on your new PC.", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) {
                        var result = await Core.LicenseManager.DeactivateOnlineAsync();
                        MessageBox.Show(editor, result.Item2, "Deactivation", MessageBoxButtons.OK, result.Item1 ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                    }
                };

                mainMenu.DropDownItems.Add(infoItem);
                mainMenu.DropDownItems.Add(actItem);
                mainMenu.DropDownItems.Add(deactItem);
                editor.MainMenuStrip.Items.Add(mainMenu);
            }
            // The check is started without await, so the handler returns without waiting for it.
            Core.LicenseManager.AutoCheckOnlineAsync();
        }
    }
}
