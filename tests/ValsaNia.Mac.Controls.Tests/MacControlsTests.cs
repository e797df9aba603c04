/*
 * Runs the Avalonia controls of ValsaNia.Mac.Controls headless with the Fluent theme, the
 * application's fonts and the library's Controls.axaml dictionary. It checks that
 * ComponentControlCard's device selector forwards a choice, that the settings icons exist, that
 * every control with a public parameterless constructor can be shown, and that an empty item load
 * sets NoItemsAvailable. Headless.Run sends each test body to one shared session and blocks until
 * it is done, so all UI work runs on that session's dispatcher thread.
 */
using Avalonia;
using ValsaNia.Mac.Controls.Typography;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Platform;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ValsaNia.Mac.Controls.ControlCards;
using ValsaNia.Mac.Controls.General.ItemSelector;
using ValsaNia.Presentation;
using ValsaNia.Presentation.ControlCards;
using Xunit;

namespace ValsaNia.Mac.Controls.Tests;

public sealed class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithValsaNiaFonts();

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // The dictionary the desktop App.axaml includes for ValsaNia.Mac.Controls's templated controls.
        _ = typeof(ComponentControlCard).Assembly;
        Resources.MergedDictionaries.Add(new ResourceInclude((Uri?)null) { Source = new Uri("avares://ValsaNia.Mac.Controls/Themes/Controls.axaml") });
    }
}

public static class Headless
{
    /// <summary>
    /// Started on first use of Headless and shared by every test in the process.
    /// </summary>
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(TestApp));

    /// <summary>
    /// Blocks the test thread until the action has run on the session's UI thread; an exception
    /// thrown by the action surfaces here.
    /// </summary>
    public static void Run(Action action) => Session.Dispatch(action, CancellationToken.None).GetAwaiter().GetResult();
}

public class MacControlsTests
{
    [Fact]
    public void ChoosingADeviceInTheCardConfirmsItThroughTheSelector()
    {
        Headless.Run(() =>
        {
            var chosen = new List<string>();
            // The choice callback records each id it is given; the two ActionCommands do nothing.
            var selector = new DeviceSelectorModel("Choose an amplifier", id => { chosen.Add(id); return Task.CompletedTask; }, new ActionCommand(() => { }), new ActionCommand(() => { }));
            var current = new DeviceSelectorItem("a", "Amp A", "", "", DeviceSelectorStatus.Connected, true);
            var other = new DeviceSelectorItem("b", "Amp B", "", "", DeviceSelectorStatus.Connected, false);
            // Update gives the selector both devices with current as the selected one, so the
            // combo starts on it.
            selector.Update(current, [current, other], busy: false, hasPower: false, poweredOn: false);
            var card = new ComponentControlCard { Header = "AMPLIFIER CONTROL", Selector = selector, Content = new TextBlock() };
            var window = new Window { Content = card };
            window.Show();
            // RunJobs flushes pending layout and template work so PART_DeviceSelector exists
            // before it is searched for.
            Dispatcher.UIThread.RunJobs();

            var combo = card.GetVisualDescendants().OfType<ComboBox>().Single(c => c.Name == "PART_DeviceSelector");
            Assert.Same(current, combo.SelectedItem);
            // Changing the combo's selection must reach the selector's callback with the new id,
            // exactly once.
            combo.SelectedItem = other;
            Dispatcher.UIThread.RunJobs();

            Assert.Equal(["b"], chosen);
            window.Close();
        });
    }

    [Fact]
    public void SettingsPageIconsAreInTheLibrary()
    {
        // MainWindow and the plug-ins register settings pages with these icons; a missing one
        // throws when the settings list is shown.
        Headless.Run(() =>
        {
            // Each name is loaded as Assets/Settings/{name}.png from the library; a decoded bitmap
            // with positive width shows the file is a real image.
            foreach (var name in new[] { "settings", "keyboard", "star", "Presets", "license", "update", "info" })
            {
            using var stream = AssetLoader.Open(new Uri($"avares://ValsaNia.Mac.Controls/Assets/Settings/{name}.png"));
            using var bitmap = new Avalonia.Media.Imaging.Bitmap(stream);
            Assert.True(bitmap.PixelSize.Width > 0);
            }
        });
    }

    [Fact]
    public void EveryViewOfTheLibraryLoadsWithTheApplicationsFonts()
    {
        // Built and shown under WithValsaNiaFonts and the library's own dictionary: a font that
        // cannot be loaded or a resource the library's views look up and do not find throws here.
        var failures = new List<string>();
        Headless.Run(() =>
        {
            // Only concrete Control types with a public parameterless constructor are tried; a
            // Window is shown itself, any other control inside a new Window, and each is closed
            // after the dispatcher runs.
            foreach (var type in typeof(ComponentControlCard).Assembly.GetTypes().Where(t => typeof(Control).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) is not null))
            {
                try
                {
                    var control = (Control)Activator.CreateInstance(type)!;
                    var window = control as Window ?? new Window { Content = control };
                    window.Show();
                    Dispatcher.UIThread.RunJobs();
                    window.Close();
                }
                catch (Exception e)
                {
                    // Failures are collected instead of thrown, so one run lists every broken
                    // control; the inner exception is preferred because Activator wraps
                    // constructor errors in TargetInvocationException.
                    failures.Add($"{type.Name}: {(e.InnerException ?? e).Message}");
                }
            }
        });
        // The assert runs after the session has finished the whole loop.
        Assert.Empty(failures);
    }

    [Fact]
    public void ALoadWithNoItemsShowsTheEmptyMessage()
    {
        Headless.Run(() =>
        {
            var selector = new EmptySelector();
            // With LoadItemsAsync returning an empty list, the finished load must leave
            // NoItemsAvailable set.
            selector.Load().GetAwaiter().GetResult();
            Assert.True(selector.NoItemsAvailable);
        });
    }

    private sealed class EmptySelector : ItemSelectorViewModel
    {
        /// <summary>
        /// Exposes the protected StartLoadingAsync so the test can run and await a load.
        /// </summary>
        public Task Load() => StartLoadingAsync();

        protected override Task<List<SelectorItem>> LoadItemsAsync(CancellationToken cancellationToken) => Task.FromResult(new List<SelectorItem>());
    }
}
