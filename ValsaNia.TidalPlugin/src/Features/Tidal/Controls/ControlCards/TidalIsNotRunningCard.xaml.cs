using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.Controls.AudioComponents.ControlCard;
using ValsaNia.TidalPlugin.Features.Tidal.Services.DesktopApplication;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValsaNia.TidalPlugin.Features.Tidal.Controls.ControlCards
{
    /// <summary>
    /// Interaction logic for TidalIsNotRunningCard.xaml
    /// </summary>
    public partial class TidalIsNotRunningCard : UserControl
    {
        public TidalIsNotRunningCard()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// View model for the card shown while the component is NotConnected (TIDAL not running). It offers starting Tidal when
    /// installed, and the download page otherwise.
    /// </summary>
    internal class TidalIsNotRunningCardViewModel : IControlCardControlViewModel, INotifyPropertyChanged
    {
        private readonly ITidalDesktopApplicationService _tidalDesktopApplicationService;
        private bool _isTidalInstalled;

        public TidalIsNotRunningCardViewModel(ITidalDesktopApplicationService tidalDesktopApplicationService)
        {
            _tidalDesktopApplicationService = tidalDesktopApplicationService;

            // Start is enabled only when installed. WPF requeries CanExecute through
            // CommandManager.
            StartTidalCommand = new RelayCommand(_ => StartTidal(), _ => IsTidalInstalled);
            DownloadTidalCommand = new RelayCommand(_ => OpenDownloadPage());

            // Check if Tidal is installed when the card is created
            IsTidalInstalled = _tidalDesktopApplicationService.IsTidalDesktopInstalled;
        }

        /// <summary>
        /// Gets whether Tidal Desktop is installed.
        /// Exposed as a property to enable runtime updates when installation state changes.
        /// </summary>
        public bool IsTidalInstalled
        {
            get => _isTidalInstalled;
            private set
            {
                // The message flags are notified only when the installed state actually changes.
                if (SetField(ref _isTidalInstalled, value))
                {
                    // Notify UI that message visibility may have changed
                    OnPropertyChanged(nameof(ShowNotInstalledMessage));
                    // The two messages are mutually exclusive, so exactly one of them is visible.
                    OnPropertyChanged(nameof(ShowNotRunningMessage));
                }
            }
        }

        /// <summary>
        /// Gets whether to show the "not installed" message (inverted from IsTidalInstalled).
        /// </summary>
        public bool ShowNotInstalledMessage => !IsTidalInstalled;

        /// <summary>
        /// Gets whether to show the "not running" message.
        /// </summary>
        public bool ShowNotRunningMessage => IsTidalInstalled;

        public string TidalDownloadUrl => "https://offer.tidal.com/download";

        public ICommand StartTidalCommand { get; }
        public ICommand DownloadTidalCommand { get; }

        private void StartTidal()
        {
            _tidalDesktopApplicationService.StartTidal();
        }

        private void OpenDownloadPage()
        {
            // UseShellExecute is required to open a URL in the default browser; without it, .NET
            // treats the URL as an executable path.
            Process.Start(new ProcessStartInfo(TidalDownloadUrl) { UseShellExecute = true });
        }

        /// <summary>
        /// Refreshes the internal state of the card, such as checking if Tidal is installed.
        /// </summary>
        public void RefreshInstallationState()
        {
            // The constructor checks installation once, so this call is needed to pick up an
            // install made while the card exists.
            IsTidalInstalled = _tidalDesktopApplicationService.IsTidalDesktopInstalled;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        public AudioComponentType VisibleForType => AudioComponentType.MusicPlayer;
        /// <summary>
        /// Shown only while the component status is NotConnected.
        /// </summary>
        public AudioComponentStatus[] VisibleForStatuses =>
            [AudioComponentStatus.NotConnected];

        /// <summary>
        /// The card keeps no per-component state, so attaching and detaching do nothing.
        /// </summary>
        public Task Attach(IAudioComponent audioComponent)
        {
            return Task.CompletedTask;
        }

        public Task Detach()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Minimal synchronous command. A null canExecute means it is always enabled.
        /// </summary>
        private class RelayCommand : ICommand
        {
            private readonly Action<object?> _execute;
            private readonly Func<object?, bool>? _canExecute;

            public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
            {
                _execute = execute;
                _canExecute = canExecute;
            }

            public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
            public void Execute(object? parameter) => _execute(parameter);
            public event EventHandler? CanExecuteChanged
            {
                add => CommandManager.RequerySuggested += value;
                remove => CommandManager.RequerySuggested -= value;
            }
        }
    }
}
