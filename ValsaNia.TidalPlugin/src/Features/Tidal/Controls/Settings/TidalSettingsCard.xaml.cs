using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Input;
using ValsaNia.Contracts.Features.AudioComponents;
using ValsaNia.TidalPlugin.Features.Tidal.Services.Api;

namespace ValsaNia.TidalPlugin.Features.Tidal.Controls.Settings
{
    /// <summary>
    /// Interaction logic for TidalSettingsCard.xaml
    /// </summary>
    public partial class TidalSettingsCard : UserControl
    {
        internal TidalSettingsCard()
        {
            InitializeComponent();
        }
    }

#if TIDAL_WPF_VIEW_MODEL // older copy of ValsaNia.TidalPlugin/Core's TidalSettingsCardViewModel (built) and its command; the card binds ValsaNia.TidalPlugin/Core's.
    /// <summary>
    /// View model for the settings card. It toggles the Tidal account link, and after a login
    /// started here it selects Tidal as the online music service.
    /// </summary>
    internal class TidalSettingsCardViewModel : INotifyPropertyChanged
    {
        private readonly ITidalApiService _tidalApiService;
        private readonly IControlledAudioComponentSelectionService _componentSelectionService;
        private bool _isConnected;
        /// <summary>
        /// True only while a login started from this card is pending. The authentication handler
        /// reads and clears it.
        /// </summary>
        private volatile bool _selectOnAuthentication;

        public TidalSettingsCardViewModel(ITidalApiService tidalApiService, IControlledAudioComponentSelectionService componentSelectionService)
        {
            _tidalApiService = tidalApiService;
            _componentSelectionService = componentSelectionService;

            LoginCommand = new AsyncRelayCommand(ExecuteLoginCommandAsync);
            // Seeds the state from the service so the button text is right before any
            // authentication event arrives.
            _isConnected = _tidalApiService.IsAuthenticated;

            _tidalApiService.AuthenticationChanged += OnTidalApiAuthChanged;
        }

        public bool IsConnected
        {
            get => _isConnected;
            private set => SetField(ref _isConnected, value);
        }

        public string LoginButtonText => IsConnected ? "Disconnect Tidal" : "Connect to Tidal";

        public ICommand LoginCommand { get; }

        private async void OnTidalApiAuthChanged(object? sender, bool isAuthenticated)
        {
            IsConnected = isAuthenticated;
            // LoginButtonText is computed from IsConnected, and SetField only raises IsConnected,
            // so the text needs its own notification.
            OnPropertyChanged(nameof(LoginButtonText));

            // A sign-out drops any pending auto-select, so a later login not started here does not
            // select the component.
            if (!isAuthenticated)
            {
                _selectOnAuthentication = false;
                return;
            }

            if (_selectOnAuthentication)
            {
                _selectOnAuthentication = false;
                await _componentSelectionService.SelectAsync(AudioComponentType.OnlineMusicService, "ValsaNia.TidalPlugin.Features.Tidal");
            }
        }

        private async Task ExecuteLoginCommandAsync()
        {
            if (_tidalApiService.IsAuthenticated)
            {
                _tidalApiService.ClearTokens();
            }
            else
            {
                // Set before awaiting so an authentication event raised while StartLoginAsync runs
                // still triggers the selection.
                _selectOnAuthentication = true;
                try
                {
                    await _tidalApiService.StartLoginAsync();
                }
                catch
                {
                    // Cleared on failure so an unrelated later login does not select the
                    // component. The exception still reaches the command.
                    _selectOnAuthentication = false;
                    throw;
                }
            }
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
    }

    /// <summary>
    /// Runs an async delegate and refuses to start another run while one is in progress.
    /// </summary>
    internal class AsyncRelayCommand : ICommand
    {
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private bool _isExecuting;

        public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => !_isExecuting && (_canExecute?.Invoke() ?? true);

        public async void Execute(object? parameter)
        {
            // Guards against re-entry when Execute is called without checking CanExecute first.
            if (_isExecuting)
                return;

            _isExecuting = true;
            RaiseCanExecuteChanged();

            try
            {
                await _execute();
            }
            catch (Exception ex)
            {
                // An async void method has no caller to receive the exception, so it ends here.
                System.Diagnostics.Debug.WriteLine(ex);
            }
            finally
            {
                // Runs in finally so the command re-enables even when the delegate throws.
                _isExecuting = false;
                RaiseCanExecuteChanged();
            }
        }

        public void RaiseCanExecuteChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
#endif
}
