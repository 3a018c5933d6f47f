using System;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace Cyteza.Ets5.Setup
{
    /// <summary>
    /// Runs the engine from detect through plan to apply and keeps the state and the result that
    /// Run turns into the exit code.
    /// </summary>
    public class InstallationViewModel : PropertyNotifyBase
    {
        readonly RootViewModel _root;
        // The UI thread's dispatcher: Run creates the view models on that thread.
        readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;
        InstallationState _state;

        public InstallationViewModel(RootViewModel root)
        {
            _root = root;
            var bootstrapper = root.Model.Bootstrapper;
            bootstrapper.DetectBegin += (sender, e) =>
                State = e.Installed ? InstallationState.DetectedPresent : InstallationState.DetectedAbsent;
            bootstrapper.DetectComplete += (sender, e) =>
            {
                if (Succeeded(e.Status))
                {
                    bootstrapper.Engine.Plan(bootstrapper.Command.Action);
                }
            };
            bootstrapper.PlanComplete += (sender, e) =>
            {
                if (Succeeded(e.Status))
                {
                    State = InstallationState.Applying;
                    bootstrapper.Engine.Apply(IntPtr.Zero);
                }
            };
            bootstrapper.ApplyComplete += (sender, e) =>
            {
                ApplyRestartStatus = e.Restart;
                ApplyCompleteStatus = e.Status;
                if (Succeeded(e.Status))
                {
                    State = InstallationState.Applied;
                    EndRun();
                }
            };
        }

        public InstallationState State
        {
            get { return _state; }
            private set
            {
                _state = value;
                OnPropertyChanged("State");
            }
        }

        public int ApplyCompleteStatus { get; private set; }

        public ApplyRestart ApplyRestartStatus { get; private set; }

        public void Refresh()
        {
            _root.Model.Bootstrapper.Engine.Detect();
        }

        /// <summary>
        /// A failing status ends the run as Failed and is kept for the exit code.
        /// </summary>
        bool Succeeded(int status)
        {
            if (status >= 0)
            {
                return true;
            }
            ApplyCompleteStatus = status;
            State = InstallationState.Failed;
            EndRun();
            return false;
        }

        /// <summary>
        /// Without a window (any display but Full) nothing else ends the dispatcher loop, so the end
        /// of the run does, and Run returns with the exit code.
        /// </summary>
        void EndRun()
        {
            if (_root.Model.Display != Display.Full)
            {
                _dispatcher.InvokeShutdown();
            }
        }
    }
}
