using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using ValsaNia.Presentation.Setup;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace ValsaNia.Mac.Controls.Setup;

public partial class SetupWizardWindow : Window
{
    private readonly Size dialogFrame;

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Border ProgressBadge;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Border StepCard;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal ScrollViewer PageScroll;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton KeyChoice;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton TrialChoice;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal RadioButton BetaEvaluationChoice;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Button BackButton;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal Button NextButton;

    public SetupWizardWindow()
    {
        InitializeComponent();
        dialogFrame = new Size(Width, Height);
        PixelPoint clientOrigin = this.PointToScreen(new Point(0, 0));
        double horizontalBorder = Math.Max(0, clientOrigin.X - Position.X) / DesktopScaling;
        double topBorder = Math.Max(0, clientOrigin.Y - Position.Y) / DesktopScaling;
        Width = dialogFrame.Width - (2 * horizontalBorder);
        Height = dialogFrame.Height - topBorder - horizontalBorder;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        Screen? screen = Screens.ScreenFromWindow(this);
        if (screen is not null)
        {
            PixelRect frame = new PixelRect(PixelSize.FromSize(dialogFrame, DesktopScaling));
            PixelRect workingArea = screen.WorkingArea;
            frame = workingArea.CenterRect(frame);
            Position = frame.Position;
        }
    }

    public async Task<bool> RunAsync(Window owner, SetupWizardFlow flow)
    {
        TaskCompletionSource<bool> result = new TaskCompletionSource<bool>();
        flow.BecomeCompleted += (_, _) => Close(true);
        flow.BecomeInvalidated += (_, _) =>
        {
            if (!flow.BecomeComplete())
            {
                Close(true);
            }
        };
        Closed += (_, _) => result.TrySetResult(flow.CompletedChangesFile);
        SetupWizardView wizardView = new SetupWizardView();
        int pageNumber = 0;
        List<SetupWizardPageKind> visitedPages = new List<SetupWizardPageKind>();
        StepCard.Child = wizardView;

        WeakReference<SetupWizardView?> viewReference = new WeakReference<SetupWizardView?>(wizardView);
        WeakReference<Border?> progressBadgeReference = new WeakReference<Border?>(ProgressBadge);
        WeakReference<Border?> stepCardReference = new WeakReference<Border?>(StepCard);
        WeakReference<ScrollViewer?> pageScrollReference = new WeakReference<ScrollViewer?>(PageScroll);
        WeakReference<RadioButton?> keyChoiceReference = new WeakReference<RadioButton?>(KeyChoice);
        WeakReference<RadioButton?> trialChoiceReference = new WeakReference<RadioButton?>(TrialChoice);
        WeakReference<RadioButton?> betaChoiceReference = new WeakReference<RadioButton?>(BetaEvaluationChoice);
        WeakReference<Button?> backButtonReference = new WeakReference<Button?>(BackButton);
        WeakReference<Button?> nextButtonReference = new WeakReference<Button?>(NextButton);

        void SyncChoices()
        {
            if (nextButtonReference.TryGetTarget(out Button? nextButton))
            {
                nextButton!.IsEnabled = flow.CurrentPage switch
                {
                    SetupWizardPageKind.KeyMethod when keyChoiceReference.TryGetTarget(out RadioButton? keyChoice) => keyChoice!.IsChecked == true,
                    SetupWizardPageKind.TrialMethod when trialChoiceReference.TryGetTarget(out RadioButton? trialChoice) => trialChoice!.IsChecked == true,
                    _ => true,
                };
            }
        }

        async void ShowCurrentPage()
        {
            if (!viewReference.TryGetTarget(out SetupWizardView? wizardViewControl)
                || !progressBadgeReference.TryGetTarget(out Border? progressBadge)
                || !stepCardReference.TryGetTarget(out Border? stepCard)
                || !pageScrollReference.TryGetTarget(out ScrollViewer? pageScroll)
                || !backButtonReference.TryGetTarget(out Button? backButton))
            {
                result.TrySetResult(false);
                return;
            }

            if (!pageScroll.IsEffectivelyVisible)
            {
                return;
            }

            if (!visitedPages.Contains(flow.CurrentPage))
            {
                visitedPages.Add(flow.CurrentPage);
            }

            int newPageNumber = checked(visitedPages.IndexOf(flow.CurrentPage) + 1);

            if (wizardViewControl!.DataContext != flow
                || !wizardViewControl.ApplyPageState(flow.CurrentPage))
            {
                result.TrySetResult(false);
                return;
            }

            backButton.IsEnabled = true;

            if (newPageNumber != pageNumber)
            {
                pageNumber = newPageNumber;
                progressBadge.Tag = $"{pageNumber} / {SetupWizardFlow.TotalPageCount}";
            }

            await System.Threading.Tasks.Task.Yield();

            if (!viewReference.TryGetTarget(out wizardViewControl))
            {
                result.TrySetResult(false);
                return;
            }

            if (Content is ScrollViewer root)
            {
                if (stepCard.IsVisible)
                {
                    await root.SmoothScrollIntoViewAsync(
                        stepCard,
                        new Avalonia.Vector(0, -32),
                        TimeSpan.FromMilliseconds(240));
                }

                if (!viewReference.TryGetTarget(out wizardViewControl))
                {
                    result.TrySetResult(false);
                    return;
                }
            }

            wizardViewControl.FocusPrimaryControl();
        }

        flow.PageChanged += () =>
        {
            ShowCurrentPage();
        };

        PageScroll.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.IsVisibleProperty && e.NewValue is bool visible && visible)
            {
                ShowCurrentPage();
            }
        };

        wizardView.ThemeWindowGeometry = new SetupWizardView.WindowGeometry(
            screenX: Position.X / DesktopScaling,
            screenY: Position.Y / DesktopScaling,
            width: Width);
        wizardView.ViewModel = flow;

        async Task BeginPreflightAsync(SetupWizardFlow value)
        {
            if (!viewReference.TryGetTarget(out SetupWizardView? wizardViewControl))
            {
                result.TrySetResult(false);
                return;
            }

            DoublingPreflightTask task = Interlocked.CompareExchange(
                ref value.PreflightTask,
                null,
                null)!;

            if (task == null)
            {
                task = new DoublingPreflightTask();
                DoublingPreflightTask publishedTask = Interlocked.CompareExchange(
                    ref value.PreflightTask,
                    task,
                    null)!;

                if (publishedTask == null)
                {
                    bool isResumeState = string.Equals(
                        value.CurrentState,
                        SetupCoreStateId.Orchestrator.DoublingPreflight.Timeout);
                    bool firstPageAvailable = flow.CurrentPage == SetupWizardPageKind.Preflight;

                    if (isResumeState && firstPageAvailable)
                    {
                        wizardViewControl!.IsPreflightThemeActive = true;
                    }

                    bool timeoutFromResume = await task.WaitAsync(wizardViewControl!, firstPageAvailable);

                    if (timeoutFromResume)
                    {
                        wizardViewControl.IsPreflightThemeActive = false;
                        value.CurrentState = SetupCoreStateId.Orchestrator.DoublingPreflight.Timeout;
                    }
                    else
                    {
                        wizardViewControl.IsPreflightThemeActive = false;
                        value.CurrentState = SetupCoreStateId.Orchestrator.DoublingPreflight.Result;
                    }
                }
            }
        }

        wizardView.DeactivationTimeout = TimeSpan.FromSeconds(45);

        wizardView.KeyChoiceChanged += (_, e) =>
        {
            flow.KeyChoice = e.KeyChoice;
            SyncChoices();
        };
        wizardView.TrialChoiceChanged += (_, e) =>
        {
            flow.TrialChoice = e.TrialChoice;
            SyncChoices();
        };
        wizardView.BetaEvaluationChoiceChanged += (_, e) =>
        {
            flow.BetaEvaluation = e.Enable;
            BetaEvaluationChoice.IsChecked = e.Enable;
            SyncChoices();
        };
        wizardView.ActionRequested += (_, _) => Close(false);
        wizardView.ViewLicenseRequested += (_, _) => Close(false);
        wizardView.ResetRequested += (_, _) =>
        {
            flow.CompletedChangesFile = false;
            Close(true);
        };
        wizardView.UnlockViewLicenseRequested += async (_, _) =>
        {
            flow.AcceptedLicence = true;
            if (!await flow.GoForwardAsync())
            {
                return;
            }

            Close(false);
        };
        KeyChoice.IsChecked = flow.KeyChoice == true;
        TrialChoice.IsChecked = flow.TrialChoice == true;
        BetaEvaluationChoice.IsChecked = flow.BetaEvaluation;
        SyncChoices();

        KeyChoice.Checked += (_, _) =>
        {
            flow.KeyChoice = true;
            SyncChoices();
        };
        TrialChoice.Checked += (_, _) =>
        {
            flow.TrialChoice = true;
            SyncChoices();
        };
        BetaEvaluationChoice.Checked += (_, _) =>
        {
            flow.BetaEvaluation = true;
            SyncChoices();
        };
        BetaEvaluationChoice.Unchecked += (_, _) =>
        {
            flow.BetaEvaluation = false;
            SyncChoices();
        };

        BackButton.Click += async (_, _) =>
        {
            if (await flow.GoBackAsync())
            {
                ShowCurrentPage();
            }
        };

        NextButton.Click += async (_, _) =>
        {
            bool advanced = await flow.GoForwardAsync();

            if (flow.CurrentPage == SetupWizardPageKind.Preflight && flow.CurrentStatus == SetupPageStepStatus.InProgress)
            {
                await BeginPreflightAsync(flow);
            }

            ShowCurrentPage();

            if (!advanced)
            {
                result.TrySetResult(flow.CompletedChangesFile);
                return;
            }
        };

        ShowCurrentPage();

        Task dialogTask = ShowDialog(owner);

        // Resume persisted in-progress preflight when possible.
        if (flow.CurrentState == SetupCoreStateId.Orchestrator.DoublingPreflight.Invoke
            || flow.CurrentState == SetupCoreStateId.Orchestrator.DoublingPreflight.Timeout)
        {
            await BeginPreflightAsync(flow);
        }

        await dialogTask;
        return await result.Task;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (!e.Handled && e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(false);
        }
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0"), ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
        ProgressBadge = this.FindNameScope()?.Find<Border>("ProgressBadge");
        StepCard = this.FindNameScope()?.Find<Border>("StepCard");
        PageScroll = this.FindNameScope()?.Find<ScrollViewer>("PageScroll");
        KeyChoice = this.FindNameScope()?.Find<RadioButton>("KeyChoice");
        TrialChoice = this.FindNameScope()?.Find<RadioButton>("TrialChoice");
        BetaEvaluationChoice = this.FindNameScope()?.Find<RadioButton>("BetaEvaluationChoice");
        BackButton = this.FindNameScope()?.Find<Button>("BackButton");
        NextButton = this.FindNameScope()?.Find<Button>("NextButton");
    }
}
