// Example host: does what Grasshopper does when it loads the plug-in, then shows the editor.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace Example
{
    public static class Program
    {
        [STAThread]
        public static void Main()
        {
            var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotionExporter.dll"));
            var editor = Load(plugin);
            editor.Shown += (s, e) => AddComponents(plugin, editor.Canvas.Document);
            Application.Run(editor);
        }

        /// <summary>Calls the plug-in's priority loaders, then opens the editor on a new document.</summary>
        public static GH_DocumentEditor Load(Assembly plugin)
        {
            var info = (GH_AssemblyInfo)Activator.CreateInstance(Types(plugin).First(typeof(GH_AssemblyInfo).IsAssignableFrom));
            foreach (var type in Types(plugin).Where(typeof(GH_AssemblyPriority).IsAssignableFrom))
                ((GH_AssemblyPriority)Activator.CreateInstance(type)).PriorityLoad();
            var editor = new GH_DocumentEditor { Text = info.Name };
            editor.Canvas.Document = new GH_Document();
            return editor;
        }

        /// <summary>
        /// Places one of each component on the canvas, as a user drags them there, with a Number
        /// Slider (0 to 10) wired into the exporter's Sldr input, and solves.
        /// </summary>
        public static void AddComponents(Assembly plugin, GH_Document document)
        {
            float x = 240;
            foreach (var type in Types(plugin).Where(typeof(GH_Component).IsAssignableFrom))
            {
                var component = (GH_Component)Activator.CreateInstance(type);
                component.Attributes.Pivot = new PointF(x, 60);
                x += 280;
                document.AddObject(component, false);
            }

            var slider = new GH_NumberSlider();
            slider.Slider.Maximum = 10;
            var exporter = document.Objects.OfType<GH_Component>().First(c => c.Name == "ABC Exporter");
            slider.Attributes.Pivot = new PointF(exporter.Attributes.Pivot.X - 180, 200);
            document.AddObject(slider, false);
            exporter.Params.Input.First(p => p.NickName == "Sldr").AddSource(slider);
            document.NewSolution();
        }

        private static IEnumerable<Type> Types(Assembly plugin) => plugin.GetTypes().Where(t => !t.IsAbstract);
    }
}
