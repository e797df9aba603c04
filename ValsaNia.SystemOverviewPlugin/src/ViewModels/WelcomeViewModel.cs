/*
 * Holds the open state of a welcome prompt. Open shows it. Accepting closes it and then raises
 * AutoDetectRequested. Dismissing only closes it.
 */
using System;
using System.Windows.Input;
using ValsaNia.Presentation;

namespace ValsaNia.SystemOverviewPlugin.Features.SystemOverview.ViewModels
{
    public sealed class WelcomeViewModel : BaseViewModel
    {
        private bool _isOpen;

        public bool IsOpen
        {
            get => _isOpen;
            set => SetField(ref _isOpen, value);
        }

        public ICommand AcceptCommand { get; }
        public ICommand DismissCommand { get; }

        public event EventHandler? AutoDetectRequested;

        public WelcomeViewModel()
        {
            AcceptCommand = new ActionCommand(Accept);
            DismissCommand = new ActionCommand(Dismiss);
        }

        public void Open()
        {
            IsOpen = true;
        }

        private void Accept()
        {
            // The prompt is closed before the event fires, so handlers already see IsOpen as
            // false.
            IsOpen = false;

            AutoDetectRequested?.Invoke(this, EventArgs.Empty);
        }

        private void Dismiss()
        {
            IsOpen = false;
        }
    }
}
