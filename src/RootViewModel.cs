/*
 * RootViewModel is the window's top-level view model: it holds the Model, owns an
 * InstallationViewModel and exposes Close and Refresh commands. Both commands are disabled while
 * the installation state is Applying. The Close command raises RequestClose, which RootView
 * handles by closing itself, and Refresh delegates to InstallationViewModel.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace Cyteza.Ets5.Setup
{
    public class RootViewModel : PropertyNotifyBase
    {
        readonly Model _model;
        ICommand _closeCommand;
        ICommand _refreshCommand;

        public event EventHandler<EventArgs> RequestClose;

        public RootViewModel(Model model)
        {
            _model = model;
            InstallationViewModel = new InstallationViewModel(this);
        }

        public Model Model
        {
            get
            {
                return _model;
            }
        }

        public InstallationViewModel InstallationViewModel { get; private set; }

        public ICommand CloseCommand
        {
            get
            {
                // Created on first read and cached, so bindings always get the same command
                // instance.
                if (_closeCommand == null)
                {
                    // Raising RequestClose does nothing when there is no subscriber. CanExecute is
                    // false while Applying, so the window cannot be closed mid-apply through this
                    // command.
                    _closeCommand = new RelayCommand(
                        param =>
                        {
                            if (RequestClose != null)
                            {
                                RequestClose(this, EventArgs.Empty);
                            }
                        },
                        p => InstallationViewModel.State != InstallationState.Applying);
                }
                return _closeCommand;
            }
        }

        public ICommand RefreshCommand
        {
            get
            {
                if (_refreshCommand == null)
                {
                    // Blocked during Applying so detection does not rerun while changes are in
                    // progress.
                    _refreshCommand = new RelayCommand(param => Refresh(),
                        param => InstallationViewModel.State != InstallationState.Applying);
                }
                return _refreshCommand;
            }
        }

        public void Refresh()
        {
            InstallationViewModel.Refresh();
        }

        /// <summary>
        /// Always true, regardless of model state.
        /// </summary>
        public bool ElevationRequired
        {
            get { return true; }
        }
    }
}
