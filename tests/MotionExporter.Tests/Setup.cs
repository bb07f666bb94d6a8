using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace MotionExporter.Tests
{
    internal static class Setup
    {
        /// <summary>
        /// Starts the licence server stand-in on a free loopback port and points the licence
        /// manager at it, before any test touches the licence manager.
        /// </summary>
        [ModuleInitializer]
        internal static void StartLicenseServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            LicenseServer.Program.Start(port);
            Environment.SetEnvironmentVariable("ABC_EXPORTER_LICENSE_URL", $"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// Runs the body on a UI thread of its own, as the editor's would be. What is posted back to
        /// that thread, such as an await's continuation, runs there while PumpUntil waits.
        /// </summary>
        internal static void OnUiThread(Action body)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                WindowsFormsSynchronizationContext.AutoInstall = false;
                SynchronizationContext.SetSynchronizationContext(new UiContext());
                try { body(); }
                catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        internal static void PumpUntil(Func<bool> done)
        {
            var watch = Stopwatch.StartNew();
            var posted = ((UiContext)SynchronizationContext.Current).Posted;
            while (!done() && watch.Elapsed < TimeSpan.FromSeconds(20))
            {
                Application.DoEvents();
                if (posted.TryTake(out var work, 10)) work();
            }
        }

        private sealed class UiContext : SynchronizationContext
        {
            internal readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback callback, object state) => Posted.Add(() => callback(state));
        }
    }
}
