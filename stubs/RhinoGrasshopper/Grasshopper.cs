// Stand-in for Grasshopper, the visual programming editor inside Rhino that loads this plug-in:
// its document, components, parameters and solutions. It holds only the members the plug-in
// calls, plus the few a host needs to hand it input.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Display;
using Rhino.Geometry;

namespace Grasshopper
{
    public static class Instances
    {
        public static GH_DocumentEditor DocumentEditor { get; internal set; }
        public static GH_Canvas ActiveCanvas { get; internal set; }

        public static event Action<GH_Canvas> CanvasCreated;

        internal static void OnCanvasCreated(GH_Canvas canvas) => CanvasCreated?.Invoke(canvas);
    }
}

namespace GH_IO.Serialization
{
    public interface GH_IReader { }
}

namespace Grasshopper.Kernel
{
    public enum GH_LoadingInstruction { Proceed }
    public enum GH_ParamAccess { item, list }
    public enum GH_RuntimeMessageLevel { Warning, Error }

    public abstract class GH_AssemblyInfo
    {
        public virtual string Name => "";
        public virtual Bitmap Icon => null;
        public virtual string Description => "";
        public virtual Guid Id => Guid.Empty;
        public virtual string AuthorName => "";
        public virtual string AuthorContact => "";
    }

    public abstract class GH_AssemblyPriority
    {
        public abstract GH_LoadingInstruction PriorityLoad();
    }

    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int index, object data);
    }

    public abstract class GH_DocumentObject
    {
        internal GH_Document Document;
        protected GH_ComponentAttributes m_attributes;

        protected GH_DocumentObject(string name, string nickname) { Name = name; NickName = nickname; }

        public string Name { get; }
        public string NickName { get; }

        public GH_ComponentAttributes Attributes
        {
            get
            {
                if (m_attributes == null) CreateAttributes();
                return m_attributes;
            }
        }

        public virtual void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        protected internal virtual Bitmap Icon => null;

        public virtual void AddedToDocument(GH_Document document) { }

        public GH_Document OnPingDocument() => Document;

        /// <summary>With recompute, the document solves again.</summary>
        public void ExpireSolution(bool recompute)
        {
            if (recompute) Document?.NewSolution();
        }

        /// <summary>The objects whose output this one reads.</summary>
        internal virtual IEnumerable<GH_DocumentObject> Upstream => Enumerable.Empty<GH_DocumentObject>();

        internal abstract void Solve();
    }

    public class GH_Param : GH_DocumentObject
    {
        private readonly object _default;

        internal GH_Param(string name, string nickname, GH_ParamAccess access, object defaultValue, GH_DocumentObject owner)
            : base(name, nickname)
        {
            Access = access;
            _default = defaultValue;
            Owner = owner ?? this;
        }

        internal GH_ParamAccess Access { get; }
        public bool Optional { get; set; }
        public List<GH_Param> Sources { get; } = new List<GH_Param>();

        public void AddSource(GH_Param source) => Sources.Add(source);

        internal GH_DocumentObject Owner { get; }
        public List<object> VolatileData { get; } = new List<object>();

        /// <summary>What the sources output, or the default when there is no source.</summary>
        internal List<object> CollectData()
        {
            if (Sources.Count > 0) return Sources.SelectMany(s => s.VolatileData).ToList();
            return _default == null ? new List<object>() : new List<object> { _default };
        }

        internal override IEnumerable<GH_DocumentObject> Upstream => Sources.Select(s => s.Owner);

        internal override void Solve()
        {
            var data = CollectData();
            VolatileData.Clear();
            VolatileData.AddRange(data);
        }
    }

    public abstract class GH_ParamManager
    {
        private readonly GH_Component _owner;
        private readonly List<GH_Param> _params;

        private protected GH_ParamManager(GH_Component owner, List<GH_Param> parameters) { _owner = owner; _params = parameters; }

        public GH_Param this[int index] => _params[index];

        /// <summary>
        /// The description argument is dropped in this stub, unlike Grasshopper, where each
        /// parameter keeps its description. The same holds for every Add method here and in the
        /// input manager below.
        /// </summary>
        public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, access, null);
        public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, access, null);
        public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, access, null);
        public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add(name, nickname, access, null);

        private protected int Add(string name, string nickname, GH_ParamAccess access, object defaultValue)
        {
            _params.Add(new GH_Param(name, nickname, access, defaultValue, _owner));
            return _params.Count - 1;
        }
    }

    public class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new List<GH_Param>();
        public List<GH_Param> Output { get; } = new List<GH_Param>();
    }

    public abstract class GH_Component : GH_DocumentObject
    {
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> _messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        /// <summary>
        /// Description, category and subCategory are ignored in this stub. Grasshopper keeps them
        /// as the component's description and its place on the ribbon tabs.
        /// </summary>
        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname)
        {
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public string Message { get; set; }
        public abstract Guid ComponentGuid { get; }
        public virtual BoundingBox ClippingBox => BoundingBox.Empty;

        public virtual void DrawViewportWires(IGH_PreviewArgs args) { }
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) { }
        /// <summary>
        /// This stub reads nothing and reports success. Grasshopper's own Read restores the
        /// component's stored state from the reader.
        /// </summary>
        public virtual bool Read(GH_IO.Serialization.GH_IReader reader) => true;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
            => _messages.Add(new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text));

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level)
            => _messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        internal override IEnumerable<GH_DocumentObject> Upstream => Params.Input.SelectMany(p => p.Upstream);

        /// <summary>
        /// Item inputs are matched longest-list style: one SolveInstance per item of the longest,
        /// shorter ones repeating their last item.
        /// </summary>
        internal override void Solve()
        {
            _messages.Clear();
            foreach (var output in Params.Output) output.VolatileData.Clear();
            var inputs = Params.Input.Select(p => p.CollectData()).ToList();
            // The extra 1 gives at least one SolveInstance even when an item input has no data,
            // and Optional is never read. So a component whose required input is empty still runs
            // once here, with GetData returning false. Grasshopper skips SolveInstance in that
            // case and adds a warning.
            int iterations = Params.Input.Select((p, i) => p.Access == GH_ParamAccess.item ? inputs[i].Count : 1).Concat(new[] { 1 }).Max();
            for (int i = 0; i < iterations; i++) SolveInstance(new DataAccess(this, inputs, i));
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner, owner.Params.Input) { }

            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access, string defaultValue) => Add(name, nickname, access, defaultValue);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add(name, nickname, access, defaultValue);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue) => Add(name, nickname, access, defaultValue);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner, owner.Params.Output) { }
        }

        private sealed class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component _component;
            private readonly List<List<object>> _inputs;
            private readonly int _iteration;

            public DataAccess(GH_Component component, List<List<object>> inputs, int iteration)
            {
                _component = component;
                _inputs = inputs;
                _iteration = iteration;
            }

            public bool GetData<T>(int index, ref T destination)
            {
                var data = _inputs[index];
                if (data.Count == 0 || !TryConvert(data[Math.Min(_iteration, data.Count - 1)], out T value)) return false;
                destination = value;
                return true;
            }

            public bool GetDataList<T>(int index, List<T> list)
            {
                foreach (var item in _inputs[index])
                    if (TryConvert(item, out T value)) list.Add(value);
                return _inputs[index].Count > 0;
            }

            public bool SetData(int index, object data)
            {
                _component.Params.Output[index].VolatileData.Add(data);
                return true;
            }

            /// <summary>Geometry is wrapped in goo or cast out of it; numbers and text are converted.</summary>
            private static bool TryConvert<T>(object item, out T value)
            {
                if (item is GeometryBase geometry && typeof(T) == typeof(IGH_GeometricGoo)) item = new GeometryGoo(geometry);
                if (item is T same) { value = same; return true; }
                if (item is IGH_GeometricGoo goo) return goo.CastTo(out value);
                try
                {
                    value = (T)Convert.ChangeType(item, typeof(T));
                    return true;
                }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException)
                {
                    value = default;
                    return false;
                }
            }
        }
    }

    public class GH_Document
    {
        private bool _solving;

        public delegate void GH_ScheduleDelegate(GH_Document document);

        public List<GH_DocumentObject> Objects { get; } = new List<GH_DocumentObject>();

        public bool AddObject(GH_DocumentObject obj, bool update)
        {
            Objects.Add(obj);
            obj.Document = this;
            obj.AddedToDocument(this);
            return true;
        }

        /// <summary>Solves every object, each after the objects it reads from.</summary>
        public void NewSolution()
        {
            if (_solving) return;
            _solving = true;
            try
            {
                var solved = new HashSet<GH_DocumentObject>();
                foreach (var obj in Objects.ToList()) Solve(obj, solved);
            }
            finally { _solving = false; }
            Instances.ActiveCanvas?.Invalidate();
        }

        private static void Solve(GH_DocumentObject obj, HashSet<GH_DocumentObject> solved)
        {
            if (!solved.Add(obj)) return;
            foreach (var upstream in obj.Upstream) Solve(upstream, solved);
            obj.Solve();
        }

        /// <summary>After the delay, on the UI thread, the callback and then a solution.</summary>
        public void ScheduleSolution(int delay, GH_ScheduleDelegate callback)
        {
            Task.Delay(delay).ContinueWith(_ => Rhino.RhinoApp.InvokeOnUiThread(new Action(() =>
            {
                callback(this);
                NewSolution();
            })));
        }
    }
}

namespace Grasshopper.Kernel.Special
{
    public class GH_SliderBase
    {
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; } = 1;
        public decimal Value { get; set; }
    }

    public class GH_NumberSlider : GH_Param
    {
        public GH_NumberSlider() : base("Number Slider", "Slider", GH_ParamAccess.item, null, null) { }

        public GH_SliderBase Slider { get; } = new GH_SliderBase();

        /// <summary>The new value is what the next solution outputs.</summary>
        public void SetSliderValue(decimal value) => Slider.Value = value;

        internal override void Solve()
        {
            VolatileData.Clear();
            VolatileData.Add(Slider.Value);
        }
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_GeometricGoo
    {
        bool CastTo<T>(out T target);
        IGH_GeometricGoo DuplicateGeometry();
    }

    internal sealed class GeometryGoo : IGH_GeometricGoo
    {
        private readonly GeometryBase _value;

        public GeometryGoo(GeometryBase value) { _value = value; }

        /// <summary>True when the geometry held is a T, handing out that same instance.</summary>
        public bool CastTo<T>(out T target)
        {
            bool cast = _value is T;
            target = cast ? (T)(object)_value : default;
            return cast;
        }

        public IGH_GeometricGoo DuplicateGeometry() => new GeometryGoo(_value.Duplicate());
    }
}
