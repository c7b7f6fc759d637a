using System;
using System.Threading;
using System.Security;

using Wpf = System.Windows;

using Teltazo;
using Teltazo.SolidsSharp.Core;
using Teltazo.SolidsSharp.Curve;
using Teltazo.SolidsSharp.Polygon;
using Teltazo.SolidsSharp.Brep;
using Teltazo.VPGAGraphManager;
using Teltazo.VPGAGraphManager.Extensibility;
using Teltazo.VPGAGraphManager.Serialization;
using GlobalFramework;
using Teltazo.SolidsSharp.Mesh;
using Teltazo.VPGASubObjectCommands;

namespace GlobalFramework
{
    /// <summary>
    /// This class exists to bridge the functionality between the commands in this assembly and the
    /// main application. By defining this in this assembly, I can reduce the reliance on the paths
    /// of other assemblies. If you need some functionality from the .exe that is not visible from this
    /// library, you need to put a public static delegate in this class and assign it in the app.
    /// </summary>
    public static class UICallback
    {
        /// <summary>
        /// Assigned by the host application; it is invoked without a null check, so it must be set
        /// before SelectAll or Invert runs.
        /// </summary>
        public static Action UpdateSubObjectSelectionWindowStatus { get; set; }

        public static void RunOnWorkerThread(Action backgroundWork)
        {
            // An STA thread, so the work may create COM or WPF objects. Exceptions in the work are
            // not caught.
            Thread worker = new Thread((ThreadStart)delegate { backgroundWork(); });
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        public static void RunOnWorkerThread(Action backgroundWork, Action onWorkStart)
        {
            Thread worker = new Thread(new ThreadStart(backgroundWork));
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
            // Runs on the calling thread right after Start, possibly before or during the
            // background work.
            onWorkStart?.Invoke(); // called from main thread
        }

        public static void WorkOnUIThread(
                    Action<Wpf.Threading.DispatcherOperation, Wpf.Threading.DispatcherOperationStatus> onWorkComplete,
                    Action<Exception> onError,
                    Action onWorkStart,
                    Wpf.Threading.Dispatcher dispatcher,
                    Action foregroundWork)
        {
            Wpf.Threading.DispatcherOperation workOp =
                                        dispatcher.InvokeAsync(foregroundWork);

            // Hooked after InvokeAsync returns. If the work has already finished, whether
            // Completed still fires depends on the dispatcher.
            workOp.Completed += (sender, args) => onWorkComplete?.Invoke(workOp, workOp.Status);

            // Only a throw from onWorkStart reaches onError. Exceptions from foregroundWork go
            // through the dispatcher.
            try
            {
                // Give a callback to the main thread if we want it.
                // called on main thread
                onWorkStart?.Invoke();
            }
            catch (Exception ex)
            {
                // If our callback throws, we need to tell the caller that
                // they are done with this part.
                onError?.Invoke(ex);
            }
        }
    }
}
