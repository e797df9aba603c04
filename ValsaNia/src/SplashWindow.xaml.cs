/*
 * Shows a splash screen with the entry assembly's version, a rolling list of bootstrap phase names
 * and two endlessly drifting decorations, then raises SplashCompleted once after four seconds.
 * Phase names arrive through the static ApplicationBootstrapper.OnBootstrapPhaseStarted event,
 * possibly off the UI thread, and are marshalled onto the dispatcher before any control is
 * touched. Each new phase pushes the visible names down one slot, fading them as they go, and the
 * oldest name drops off the bottom. The four-second timer runs independently of bootstrap
 * progress, so completion is time-based rather than tied to the last phase.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ValsaNia.Features.ApplicationUpdates.Services;
using ValsaNia.Infrastructure;

namespace ValsaNia
{
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Vertical distance between phase slots; slot n rests at n * 18, so the fourth previous
        /// phase sits at 72.
        /// </summary>
        private const double LineHeight = 18.0;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// The first phase name is written straight into the active line with no animation, because
        /// there is nothing yet to push down.
        /// </summary>
        private bool _isFirstPhase = true;

        /// <summary>
        /// Raised from the timer tick, once, four seconds after construction.
        /// </summary>
        public event EventHandler? SplashCompleted;

        public SplashWindow()
        {
            InitializeComponent();

            // The version comes from the informational version attribute; with no entry assembly
            // or no attribute it falls back to "Unknown".
            var assembly = System.Reflection.Assembly.GetEntryAssembly();
            var versionObj = assembly?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            var version = versionObj ?? "Unknown";

            VersionTextBlock.Text = VersionPrinter.PrintVersion(version);
            
            // Phase events can come from any thread, so the handler marshals to the dispatcher.
            ApplicationBootstrapper.OnBootstrapPhaseStarted += OnBootstrapPhaseStarted;
            
            StartAnimations();

            // One-shot timer: OnTimerTick stops it before raising SplashCompleted.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            _timer.Tick += OnTimerTick;
            _timer.Start();
        }

        private void OnBootstrapPhaseStarted(string phaseName)
        {
            // Invoke blocks the raising thread until the transition has been set up on the UI
            // thread.
            Dispatcher.Invoke(() => AnimatePhaseTransition(phaseName));
        }

        private void AnimatePhaseTransition(string newPhaseName)
        {
            if (_isFirstPhase)
            {
                ActivePhaseTextBlock.Text = newPhaseName;
                _isFirstPhase = false;
                return;
            }

            var duration = TimeSpan.FromMilliseconds(250);
            var easing = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            // Slots are filled bottom-up (4 from 3, 3 from 2, 2 from 1) so each slot copies its
            // source's text before that source is overwritten; whatever slot 4 held is discarded.
            CascadePreviousPhase(PreviousPhase4TextBlock, PreviousPhase4Translate, PreviousPhase3TextBlock, 4, duration, easing);
            CascadePreviousPhase(PreviousPhase3TextBlock, PreviousPhase3Translate, PreviousPhase2TextBlock, 3, duration, easing);
            CascadePreviousPhase(PreviousPhase2TextBlock, PreviousPhase2Translate, PreviousPhase1TextBlock, 2, duration, easing);

            // Base values are set to the end state so the line keeps its final position and
            // opacity even if the animation is later removed.
            PreviousPhase1TextBlock.Text = ActivePhaseTextBlock.Text;
            PreviousPhase1TextBlock.Opacity = 0.8;
            PreviousPhase1Translate.Y = LineHeight; 

            // The old active line slides from 0 down to one line height and dims from 1.0 to 0.8,
            // matching slot 1 in CascadePreviousPhase's formula.
            var slidePrev1 = new DoubleAnimation
            {
                From = 0,
                To = LineHeight,
                Duration = duration,
                EasingFunction = easing
            };
            var fadePrev1 = new DoubleAnimation
            {
                From = 1.0,
                To = 0.8,
                Duration = duration,
                EasingFunction = easing
            };

            PreviousPhase1Translate.BeginAnimation(TranslateTransform.YProperty, slidePrev1);
            PreviousPhase1TextBlock.BeginAnimation(OpacityProperty, fadePrev1);

            // The new name starts invisible one line above its resting place, then slides down to
            // 0 while fading in.
            ActivePhaseTextBlock.Text = newPhaseName;
            ActivePhaseTextBlock.Opacity = 0.0;
            ActivePhaseTranslate.Y = -LineHeight; 

            var slideActive = new DoubleAnimation
            {
                From = -LineHeight,
                To = 0,
                Duration = duration,
                EasingFunction = easing
            };
            var fadeActive = new DoubleAnimation
            {
                From = 0.0,
                To = 1.0,
                Duration = duration,
                EasingFunction = easing
            };

            ActivePhaseTranslate.BeginAnimation(TranslateTransform.YProperty, slideActive);
            ActivePhaseTextBlock.BeginAnimation(OpacityProperty, fadeActive);
        }

        /// <summary>
        /// Moves a slot's text one position down. For positionIndex 3: opacity goes from 1 - 2*0.2
        /// = 0.6 to 0.4 and Y from 36 to 54; index 2 starts at 0.8, exactly where slot 1 ends, so
        /// the cascade is continuous. Math.Max keeps opacity from going negative for indices of 6
        /// or more.
        /// </summary>
        private void CascadePreviousPhase(System.Windows.Controls.TextBlock targetBlock, TranslateTransform targetTranslate, System.Windows.Controls.TextBlock sourceBlock, int positionIndex, TimeSpan duration, IEasingFunction easing)
        {
            targetBlock.Text = sourceBlock.Text;

            double startOpacity = Math.Max(0.0, 1.0 - ((positionIndex - 1) * 0.2));
            double endOpacity = Math.Max(0.0, 1.0 - (positionIndex * 0.2));

            double startY = (positionIndex - 1) * LineHeight;
            double endY = positionIndex * LineHeight;

            // End values are written as base values first, so the line stays put after the
            // animation finishes.
            targetTranslate.Y = endY;
            targetBlock.Opacity = endOpacity;

            var slide = new DoubleAnimation
            {
                From = startY,
                To = endY,
                Duration = duration,
                EasingFunction = easing
            };
            var fade = new DoubleAnimation
            {
                From = startOpacity,
                To = endOpacity,
                Duration = duration,
                EasingFunction = easing
            };

            targetTranslate.BeginAnimation(TranslateTransform.YProperty, slide);
            targetBlock.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Callable from any thread; the text is set synchronously on the dispatcher.
        /// </summary>
        public void UpdateLicenseStatus(string licenseStatusText)
        {
            Dispatcher.Invoke(() => LicenseStatusTextBlock.Text = licenseStatusText);
        }

        private void StartAnimations()
        {
            // The two decorations use different distances and periods so their motions do not line
            // up.
            AnimateFloat(FloatingNote1Transform, 12, -10, 3.5, 2.8);
            AnimateFloat(FloatingNote2Transform, -10, 8, 4.2, 3.0);
        }

        /// <summary>
        /// X and Y each swing between 0 and their target and back forever; for the first note X
        /// takes 3.5 s each way and Y 2.8 s, so the combined path keeps shifting instead of tracing
        /// a straight line.
        /// </summary>
        private static void AnimateFloat(TranslateTransform transform, double toX, double toY, double durationXSeconds, double durationYSeconds)
        {
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            var animX = new DoubleAnimation
            {
                From = 0,
                To = toX,
                Duration = TimeSpan.FromSeconds(durationXSeconds),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = ease
            };
            var animY = new DoubleAnimation
            {
                From = 0,
                To = toY,
                Duration = TimeSpan.FromSeconds(durationYSeconds),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = ease
            };

            transform.BeginAnimation(TranslateTransform.XProperty, animX);
            transform.BeginAnimation(TranslateTransform.YProperty, animY);
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // Stopping first ensures the event fires only once.
            _timer.Stop();
            SplashCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
