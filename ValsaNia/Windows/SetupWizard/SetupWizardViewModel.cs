using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using ValsaNia.Controls;
using ValsaNia.Utilities;

namespace ValsaNia.Features.SetupWizard;

/// <summary>A wizard step: its view model and the control that shows it.</summary>
internal sealed record WizardStepInfo(IWizardStep ViewModel, UserControl Control);

/// <summary>
/// Walks the wizard's steps in order: Next leaves a step only when it can proceed and its validation passes; Next on
/// the last step finishes the wizard.
/// </summary>
internal sealed class SetupWizardViewModel : BaseViewModel
{
    private readonly ILogger _logger;
    private int _index = -1;

    public SetupWizardViewModel(ILogger logger)
    {
        _logger = logger;
        NextCommand = new AsyncRelayCommand(NextAsync, () => CurrentStep?.ViewModel.CanProceed == true);
        BackCommand = new AsyncRelayCommand(BackAsync, () => _index > 0);
    }

    public event EventHandler? WizardFinished;

    public ObservableCollection<WizardStepInfo> Steps { get; } = [];
    public WizardStepInfo? CurrentStep => _index >= 0 && _index < Steps.Count ? Steps[_index] : null;
    public bool IsFinished { get; private set; }
    public string NextText => _index == Steps.Count - 1 ? "Finish" : "Next";
    public ICommand NextCommand { get; }
    public ICommand BackCommand { get; }

    public void AddStep(WizardStepInfo step) => Steps.Add(step);

    public void Start() => MoveTo(0);

    private async Task NextAsync()
    {
        var step = CurrentStep!.ViewModel;
        if (!await step.ValidateBeforeLeave())
            return;
        await step.OnLeave();
        if (_index < Steps.Count - 1)
        {
            MoveTo(_index + 1);
            return;
        }

        IsFinished = true;
        _logger.LogInformation("Setup wizard finished.");
        WizardFinished?.Invoke(this, EventArgs.Empty);
    }

    private async Task BackAsync()
    {
        await CurrentStep!.ViewModel.OnLeave();
        MoveTo(_index - 1);
    }

    private void MoveTo(int index)
    {
        _index = index;
        CurrentStep?.ViewModel.OnEnter();
        OnPropertyChanged(nameof(CurrentStep));
        OnPropertyChanged(nameof(NextText));
        CommandManager.InvalidateRequerySuggested();
    }
}
