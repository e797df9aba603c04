/*
 * Builds the whole setup wizard window in code with Avalonia. The window is a fixed 700 by 560
 * dialog whose root grid stacks a header, a step card and a navigation bar. Every step page,
 * overlay and button is created once up front. Which one shows depends only on reflection bindings
 * against the window's data context, mostly the Flow, Licensing, General and DeviceEditor paths,
 * so changing step needs no code in this class. Colours come from dynamic resources through
 * BindResource, so they follow theme changes. Controls that need lookup by name go into one name
 * scope, which is completed only after every Build method has run.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using ValsaNia.Mac.Controls.Settings;

namespace ValsaNia.Mac.Controls.Setup
{
    public partial class SetupWizardWindow : Window
    {
        /// <summary>
        /// The constructor does nothing but run InitializeComponent, so the window is fully built
        /// before the caller can set a data context or show it.
        /// </summary>
        public SetupWizardWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters. The name scope is attached to the window before any Named call so
        /// registered controls resolve through it. Styles are added before the content that they
        /// match. Complete runs last because every Named registration happens inside the Build
        /// methods called above it. The root grid rows "Auto,*,Auto" give the header and navigation
        /// bar their natural height, and the step card takes the rest.
        /// </summary>
        private void InitializeComponent()
        {
            var nameScope = new NameScope();
            NameScope.SetNameScope(this, nameScope);

            Title = "HiFi Control Setup";
            Width = 700;
            Height = 560;
            SizeToContent = SizeToContent.Manual;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            CanResize = false;
            CanMinimize = false;
            CanMaximize = false;
            ShowInTaskbar = false;
            BindResource(this, BackgroundProperty, "ElevatedSurfaceBrush");
            BindResource(this, ForegroundProperty, "TextPrimaryBrush");
            FontSize = 14;

            var logoGlow = CreateLogoGlow();
            Resources["LogoGlow"] = logoGlow;

            AddStyles();

            var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
            root.Children.Add(BuildHeader(nameScope, logoGlow));
            root.Children.Add(BuildStepCard(nameScope));
            root.Children.Add(BuildNavigation(nameScope));
            Content = root;

            nameScope.Complete();
        }

        /// <summary>
        /// Every style here is scoped to this window. The first three reach only inside the
        /// embedded AddDeviceView: they remove its page margin, its section titles, and its card
        /// padding and border, so the editor sits flush inside the step card. The last three keep
        /// the labels and icons in buttons the same colour as the button itself.
        /// </summary>
        private void AddStyles()
        {
            // Panels marked settingsPage inside the embedded editor get zero margin and 12 units
            // between their children.
            Styles.Add(new Style(x => x.OfType<AddDeviceView>().Descendant().OfType<StackPanel>().Class("settingsPage"))
            {
                Setters =
                {
                    new Setter(Layoutable.MarginProperty, new Thickness(0)),
                    new Setter(StackPanel.SpacingProperty, 12d)
                }
            });
            // Section titles inside the editor are hidden, because the step card already shows the
            // step title in its first row.
            Styles.Add(new Style(x => x.OfType<AddDeviceView>().Descendant().OfType<TextBlock>().Class("sectionTitle"))
            {
                Setters =
                {
                    new Setter(Visual.IsVisibleProperty, false)
                }
            });
            // Cards inside the editor lose their padding and border, so their content lines up
            // with the step card's own 16-unit padding.
            Styles.Add(new Style(x => x.OfType<AddDeviceView>().Descendant().OfType<Border>().Class("settingsCard"))
            {
                Setters =
                {
                    new Setter(Decorator.PaddingProperty, new Thickness(0)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });
            // Navigation buttons use 13-point text and drop any minimum height, so their height
            // comes only from their content and padding.
            Styles.Add(new Style(x => x.OfType<Button>().Class("wizardNav"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 13d),
                    new Setter(Layoutable.MinHeightProperty, 0d)
                }
            });
            // A TextBlock inside a primary button binds straight to the nearest Button's
            // Foreground instead of relying on inheritance through the StackPanel used as content.
            Styles.Add(new Style(x => x.OfType<Button>().Class("primary").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.ForegroundProperty, ParentButtonForeground())
                }
            });
            // Icon paths are drawn as 12 by 12 outlines. A Path's stroke is not inherited, so it
            // is bound to the enclosing button's Foreground and matches the label beside it.
            Styles.Add(new Style(x => x.OfType<Path>().Class("navIcon"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 12d),
                    new Setter(Layoutable.HeightProperty, 12d),
                    new Setter(Shape.StrokeProperty, ParentButtonForeground()),
                    new Setter(Shape.StrokeThicknessProperty, 1.4)
                }
            });
        }

        /// <summary>
        /// Builds row 0, the header. Its grid columns are "100,*,Auto": the logo sits in a fixed
        /// 100-wide column, the heading stretches in the middle, and the progress badge is sized to
        /// its content on the right.
        /// </summary>
        private Control BuildHeader(NameScope nameScope, IBrush logoGlow)
        {
            // The logo grid is 100 by 70, exactly the size of the larger glow ellipse, so both
            // ellipses and the 60 by 60 image are centred on one another.
            var logo = new Grid { Width = 100, Height = 70 };
            // The 36 by 36 ellipse is added first, so it lies under the larger one. Where the two
            // overlap, their 0.2 opacities stack to about 1 − 0.8 × 0.8 = 0.36, which gives a
            // brighter core behind the logo.
            logo.Children.Add(new Ellipse { Width = 36, Height = 36, Fill = logoGlow, Opacity = 0.2 });
            logo.Children.Add(new Ellipse { Width = 100, Height = 70, Fill = logoGlow, Opacity = 0.2 });
            var appLogo = new Image { Width = 60, Height = 60 };
            // The image source is looked up by resource key, so a resource change swaps the logo
            // at run time.
            BindResource(appLogo, Image.SourceProperty, "AppLogo");
            logo.Children.Add(appLogo);

            var heading = new StackPanel
            {
                [Grid.ColumnProperty] = 1,
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2,
                Children =
                {
                    new TextBlock { Text = "HiFi Control Setup", FontSize = 28, FontWeight = FontWeight.SemiBold },
                    new TextBlock { Text = "Let's get HiFi Control configured.", Classes = { "secondary" } }
                }
            };

            // The badge text follows Flow.ProgressText on the data context. The badge is named so
            // that it can be found by name later.
            var progressText = new TextBlock { FontWeight = FontWeight.SemiBold };
            progressText.Bind(TextBlock.TextProperty, BindTo("Flow.ProgressText"));
            var progressBadge = Named(nameScope, "ProgressBadge", new Border
            {
                [Grid.ColumnProperty] = 2,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(12, 6),
                CornerRadius = new CornerRadius(6),
                Child = progressText
            });
            BindResource(progressBadge, Border.BackgroundProperty, "SettingsSubtleBrush");
            // The "!" prefix negates the bound boolean, so the badge is hidden on the welcome step
            // and shown on every other step.
            progressBadge.Bind(IsVisibleProperty, BindTo("!Flow.Welcome"));

            // The top margin of 6 plus the border's padding of 6 sets the header's spacing from
            // the window edge.
            var headerGrid = new Grid
            {
                Margin = new Thickness(0, 6, 0, 0),
                ColumnDefinitions = new ColumnDefinitions("100,*,Auto"),
                Children = { logo, heading, progressBadge }
            };

            return new Border
            {
                Padding = new Thickness(12, 6),
                Child = headerGrid
            };
        }

        /// <summary>
        /// Builds row 1, the step card. Its inner grid holds the title, the description, a shared
        /// content row, the pricing button, the flow error and a general message. The content row
        /// uses "*", so it takes all height left over. Three children overlap in that row: the page
        /// scroller, the discovery overlay and the theme picker. Their visibility bindings decide
        /// which one shows.
        /// </summary>
        private Control BuildStepCard(NameScope nameScope)
        {
            var stepCard = Named(nameScope, "StepCard", new Border
            {
                [Grid.RowProperty] = 1,
                Margin = new Thickness(16, 0),
                Padding = new Thickness(16),
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1)
            });
            BindResource(stepCard, Border.BackgroundProperty, "CardSurfaceBrush");
            BindResource(stepCard, Border.BorderBrushProperty, "CardBorderBrush");

            // Rows: 0 title, 1 description, 2 content, 3 View pricing, 4 Flow.Error, 5 Message.
            // Rows 3 to 5 are Auto, so they collapse to zero height while their content is hidden.
            var grid = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto,Auto") };

            var title = new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold };
            title.Bind(TextBlock.TextProperty, BindTo("Flow.Title"));
            grid.Children.Add(title);

            var description = new TextBlock
            {
                [Grid.RowProperty] = 1,
                Classes = { "secondary" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 12)
            };
            description.Bind(TextBlock.TextProperty, BindTo("Flow.Description"));
            grid.Children.Add(description);

            // All five pages are built once and stacked. Each page binds its own IsVisible to one
            // Flow flag. Hidden pages take no space in the StackPanel, so only the active page
            // affects layout and scrolling.
            var pages = new StackPanel
            {
                Children =
                {
                    BuildWelcomePage(),
                    BuildLicencePage(nameScope),
                    BuildDevicesPage(),
                    BuildStartupPage(),
                    BuildTermsPage()
                }
            };
            // Horizontal scrolling is disabled, so wrapped text is measured against the card's
            // width. The vertical scrollbar appears only when the page is taller than row 2.
            var pageScroll = Named(nameScope, "PageScroll", new ScrollViewer
            {
                [Grid.RowProperty] = 2,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = pages
            });
            // On the appearance step the scroller is hidden, and the theme picker uses row 2
            // instead.
            pageScroll.Bind(IsVisibleProperty, BindTo("!Flow.Appearance"));
            grid.Children.Add(pageScroll);

            // The discovery overlay is added after the scroller, so in the same grid row it is
            // drawn on top of the scroller.
            grid.Children.Add(BuildDiscoverySummary());

            var themePicker = new ThemePicker
            {
                [Grid.RowProperty] = 2,
                Width = 484,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The theme picker's visibility is bound to Flow.Appearance, the opposite of the
            // scroller's binding. So on the appearance step exactly one of them is visible.
            themePicker.Bind(IsVisibleProperty, BindTo("Flow.Appearance"));
            // The binding is two-way: picking a theme writes General.ThemeIndex, and a change to
            // that value moves the selection.
            themePicker.Bind(ThemePicker.SelectedIndexProperty, BindTo("General.ThemeIndex", BindingMode.TwoWay));
            grid.Children.Add(themePicker);

            var viewPricing = new Button
            {
                [Grid.RowProperty] = 3,
                Content = "View pricing",
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0)
            };
            viewPricing.Bind(Button.CommandProperty, BindTo("Licensing.ViewPricing"));
            // The pricing button is shown only on the licence step, in the Auto row just below the
            // content.
            viewPricing.Bind(IsVisibleProperty, BindTo("Flow.Licence"));
            grid.Children.Add(viewPricing);

            var error = new TextBlock { [Grid.RowProperty] = 4, TextWrapping = TextWrapping.Wrap };
            error.Bind(TextBlock.TextProperty, BindTo("Flow.Error"));
            // NotEmpty hides the error row while Flow.Error holds no text, so the Auto row takes
            // no height.
            error.Bind(IsVisibleProperty, NotEmpty("Flow.Error"));
            grid.Children.Add(error);

            var message = new TextBlock { [Grid.RowProperty] = 5, TextWrapping = TextWrapping.Wrap };
            // Message here resolves against the window's data context. It is a different value
            // from the Message shown on the licence page, which resolves against Licensing.
            message.Bind(TextBlock.TextProperty, BindTo("Message"));
            message.Bind(IsVisibleProperty, NotEmpty("Message"));
            grid.Children.Add(message);

            stepCard.Child = grid;
            return stepCard;
        }

        /// <summary>
        /// Lists Flow.Steps, drawing each item with the template from CreateStepTemplate, and adds
        /// a note that the wizard can be run again later.
        /// </summary>
        private Control BuildWelcomePage()
        {
            var steps = new ItemsControl { ItemTemplate = CreateStepTemplate() };
            steps.Bind(ItemsControl.ItemsSourceProperty, BindTo("Flow.Steps"));

            // The info icon is drawn from inline geometry at 14 by 14. Its colour comes from the
            // secondary text brush through Foreground.
            var infoIcon = new PathIcon
            {
                Width = 14,
                Height = 14,
                Data = Geometry.Parse("M8,0 A8,8 0 1 1 7.99,0 M8,1.5 A6.5,6.5 0 1 0 8.01,1.5 M7.2,7 H8.8 V12 H7.2 Z M7.2,4 H8.8 V5.6 H7.2 Z")
            };
            BindResource(infoIcon, ForegroundProperty, "TextSecondaryBrush");

            var welcome = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = "Steps", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 10) },
                    steps,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Margin = new Thickness(0, 20, 0, 0),
                        Children =
                        {
                            infoIcon,
                            new TextBlock
                            {
                                Text = "You can run this setup wizard again at any time from Settings → General.",
                                Classes = { "settingsCaption" }
                            }
                        }
                    }
                }
            };
            // The welcome page is visible only while Flow.Welcome is true.
            welcome.Bind(IsVisibleProperty, BindTo("Flow.Welcome"));
            return welcome;
        }

        /// <summary>
        /// The inner panel's DataContext is switched to Licensing, so every short path below, such
        /// as IsKeySelected, LicenseKey or ActivateLicense, resolves against that object. The outer
        /// Border keeps the window's context, so its Flow.Licence binding still resolves.
        /// </summary>
        private Control BuildLicencePage(NameScope nameScope)
        {
            var panel = new StackPanel();
            panel.Bind(DataContextProperty, BindTo("Licensing"));

            panel.Children.Add(new TextBlock
            {
                Text = "Choose how you want to use HiFi Control:",
                FontWeight = FontWeight.SemiBold,
                Margin = new Thickness(0, 0, 0, 12)
            });

            // The three radio buttons share the GroupName LicenceOption, so checking one unchecks
            // the others. Each radio also writes its state two-way to its own flag on Licensing.
            var keyChoice = Named(nameScope, "KeyChoice", new RadioButton
            {
                GroupName = "LicenceOption",
                Content = "I have a licence key",
                Margin = new Thickness(0, 0, 0, 8)
            });
            keyChoice.Bind(ToggleButton.IsCheckedProperty, BindTo("IsKeySelected", BindingMode.TwoWay));
            panel.Children.Add(keyChoice);

            // PasswordChar masks the key as it is typed. The automation name gives screen readers
            // a label, because no label is attached to the box.
            var licenseKey = new TextBox
            {
                PasswordChar = '●',
                [AutomationProperties.NameProperty] = "Licence key"
            };
            licenseKey.Bind(TextBox.TextProperty, BindTo("LicenseKey", BindingMode.TwoWay));
            // In a grid with columns "*,Auto", the Activate button takes its natural width in
            // column 1 and the key box fills the rest.
            var activate = new Button { [Grid.ColumnProperty] = 1, Content = "Activate licence" };
            activate.Bind(Button.CommandProperty, BindTo("ActivateLicense"));

            var keyHint = new TextBlock { Classes = { "settingsCaption" } };
            keyHint.Bind(TextBlock.TextProperty, BindTo("LicenseKeyHint"));

            var activateReason = new TextBlock { Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap };
            activateReason.Bind(TextBlock.TextProperty, BindTo("ActivateDisabledReason"));
            // The reason Activate is unavailable is shown only while ActivateDisabledReason holds
            // text.
            activateReason.Bind(IsVisibleProperty, NotEmpty("ActivateDisabledReason"));

            var keyPanel = new StackPanel
            {
                Margin = new Thickness(24, 0, 0, 16),
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "Enter your licence key:" },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                        ColumnSpacing = 8,
                        Children = { licenseKey, activate }
                    },
                    keyHint,
                    activateReason
                }
            };
            // The key entry panel is bound straight to the radio's IsChecked through Source, not
            // through the data context. So it opens and closes with the radio itself.
            keyPanel.Bind(IsVisibleProperty, new ReflectionBinding("IsChecked") { Source = keyChoice });
            panel.Children.Add(keyPanel);

            var trialChoice = Named(nameScope, "TrialChoice", new RadioButton
            {
                GroupName = "LicenceOption",
                Content = "Try Essentials free for 14 days",
                Margin = new Thickness(0, 0, 0, 8)
            });
            // The trial option is disabled while CanSelectTrial is false. TrialDisabledReason,
            // shown below, carries the explanation.
            trialChoice.Bind(IsEnabledProperty, BindTo("CanSelectTrial"));
            trialChoice.Bind(ToggleButton.IsCheckedProperty, BindTo("IsTrialSelected", BindingMode.TwoWay));
            panel.Children.Add(trialChoice);

            var trialReason = new TextBlock
            {
                Classes = { "secondary" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 0, 0, 12)
            };
            trialReason.Bind(TextBlock.TextProperty, BindTo("TrialDisabledReason"));
            trialReason.Bind(IsVisibleProperty, NotEmpty("TrialDisabledReason"));
            panel.Children.Add(trialReason);

            // The beta option has its own explanation and disabled reason. All of it sits in
            // betaPanel, which is hidden unless OffersBetaEvaluation is true.
            var betaChoice = Named(nameScope, "BetaEvaluationChoice", new RadioButton
            {
                GroupName = "LicenceOption",
                Content = "Evaluate Advanced free for one month (alpha/beta testing)",
                Margin = new Thickness(0, 0, 0, 8)
            });
            betaChoice.Bind(IsEnabledProperty, BindTo("CanSelectBetaEvaluation"));
            betaChoice.Bind(ToggleButton.IsCheckedProperty, BindTo("IsBetaEvaluationSelected", BindingMode.TwoWay));

            var betaReason = new TextBlock
            {
                Classes = { "secondary" },
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(24, 0, 0, 12)
            };
            betaReason.Bind(TextBlock.TextProperty, BindTo("BetaEvaluationDisabledReason"));
            betaReason.Bind(IsVisibleProperty, NotEmpty("BetaEvaluationDisabledReason"));

            var betaPanel = new StackPanel
            {
                Children =
                {
                    betaChoice,
                    new TextBlock
                    {
                        Text = "This free evaluation is for testing an alpha or beta prerelease of HiFi Control with all Advanced features.",
                        Classes = { "secondary" },
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(24, 0, 0, 8)
                    },
                    betaReason
                }
            };
            betaPanel.Bind(IsVisibleProperty, BindTo("OffersBetaEvaluation"));
            // betaPanel is added after trialReason but before trialPanel. When both show, the
            // trial description therefore appears below the beta block.
            panel.Children.Add(betaPanel);

            var trialPanel = new StackPanel
            {
                Margin = new Thickness(24, 0, 0, 0),
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Use Essentials on this computer for 14 days. Click Next to start.",
                        Classes = { "secondary" }
                    }
                }
            };
            // The trial description uses the same Source binding, here to trialChoice, so it shows
            // only while that radio is checked.
            trialPanel.Bind(IsVisibleProperty, new ReflectionBinding("IsChecked") { Source = trialChoice });
            panel.Children.Add(trialPanel);

            var busy = new TextBlock
            {
                Text = "Processing your licence…",
                Classes = { "settingsCaption" },
                Margin = new Thickness(0, 8, 0, 0)
            };
            // The busy caption shows while LicenseBusy is true.
            busy.Bind(IsVisibleProperty, BindTo("LicenseBusy"));
            panel.Children.Add(busy);

            var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            message.Bind(TextBlock.TextProperty, BindTo("Message"));
            message.Bind(IsVisibleProperty, NotEmpty("Message"));
            panel.Children.Add(message);

            // The release button sits in a WrapPanel and is visible only while HasActivation is
            // true.
            var release = new Button { Content = "Release activation", Margin = new Thickness(0, 0, 8, 0) };
            release.Bind(Button.CommandProperty, BindTo("ReleaseLicense"));
            release.Bind(IsVisibleProperty, BindTo("HasActivation"));
            panel.Children.Add(new WrapPanel
            {
                Margin = new Thickness(0, 8, 0, 0),
                Children = { release }
            });

            var page = new Border { Child = panel };
            // Flow.Licence resolves here against the window's context, because the Licensing
            // DataContext is set one level down, on the panel.
            page.Bind(IsVisibleProperty, BindTo("Flow.Licence"));
            return page;
        }

        /// <summary>
        /// Shows the saved devices caption and the embedded AddDeviceView bound to DeviceEditor.
        /// Below them sit two buttons that both run FindDevices.
        /// </summary>
        private Control BuildDevicesPage()
        {
            var savedDevices = new TextBlock { Classes = { "settingsCaption" } };
            savedDevices.Bind(TextBlock.TextProperty, BindTo("SavedDevices"));

            var addDevice = new AddDeviceView();
            addDevice.Bind(DataContextProperty, BindTo("DeviceEditor"));

            // "Back to discovery" and "Scan again" bind to the same Manual flag, one of them
            // negated. So exactly one is visible: the first in manual entry, the second otherwise.
            var backToDiscovery = new Button { Content = "Back to discovery", HorizontalAlignment = HorizontalAlignment.Left };
            backToDiscovery.Bind(Button.CommandProperty, BindTo("FindDevices"));
            backToDiscovery.Bind(IsVisibleProperty, BindTo("DeviceEditor.Manual"));

            var scanAgain = new Button { Content = "Scan again", HorizontalAlignment = HorizontalAlignment.Left };
            scanAgain.Bind(Button.CommandProperty, BindTo("FindDevices"));
            scanAgain.Bind(IsVisibleProperty, BindTo("!DeviceEditor.Manual"));
            // Scan again is disabled while a discovery is already running.
            scanAgain.Bind(IsEnabledProperty, BindTo("!DeviceEditor.IsDiscovering"));

            var panel = new StackPanel
            {
                Spacing = 8,
                Children = { savedDevices, addDevice, backToDiscovery, scanAgain }
            };
            // The panel hides whenever the discovery summary is shown. That summary binds to the
            // same flag without negation, so the editor and the summary never appear together in
            // row 2.
            panel.Bind(IsVisibleProperty, BindTo("!DeviceEditor.ShowDiscoverySummary"));

            var page = new Border { Child = panel };
            // Both levels must be true for the editor to show: Flow.Devices on this Border and a
            // false ShowDiscoverySummary on the inner panel.
            page.Bind(IsVisibleProperty, BindTo("Flow.Devices"));
            return page;
        }

        /// <summary>
        /// Startup options: two two-way checkboxes on General, a caption, and General.Message shown
        /// underneath.
        /// </summary>
        private Control BuildStartupPage()
        {
            var openAtLogin = new CheckBox { Content = "Open HiFi Control at login" };
            // The login checkbox is hidden entirely when General.LoginStartupAvailable is false.
            // Start minimized stays visible either way.
            openAtLogin.Bind(IsVisibleProperty, BindTo("General.LoginStartupAvailable"));
            openAtLogin.Bind(ToggleButton.IsCheckedProperty, BindTo("General.OpenAtLogin", BindingMode.TwoWay));

            var startMinimized = new CheckBox { Content = "Start minimized" };
            startMinimized.Bind(ToggleButton.IsCheckedProperty, BindTo("General.StartMinimized", BindingMode.TwoWay));

            var generalMessage = new TextBlock { Classes = { "secondary" }, TextWrapping = TextWrapping.Wrap };
            generalMessage.Bind(TextBlock.TextProperty, BindTo("General.Message"));

            var page = new StackPanel
            {
                Children =
                {
                    openAtLogin,
                    startMinimized,
                    new TextBlock
                    {
                        Text = "You can change this at any time in Settings → General.",
                        Classes = { "settingsCaption" },
                        Margin = new Thickness(0, 16, 0, 0)
                    },
                    generalMessage
                }
            };
            page.Bind(IsVisibleProperty, BindTo("Flow.Startup"));
            return page;
        }

        /// <summary>
        /// A button opens the terms through the ReadTerms command, and a checkbox records
        /// acceptance.
        /// </summary>
        private Control BuildTermsPage()
        {
            // The primary class lets the styles above colour this button's label and document icon
            // from its Foreground. The automation name is set because the content is a panel
            // rather than plain text.
            var readTerms = new Button
            {
                Classes = { "primary" },
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(16, 5),
                Margin = new Thickness(0, 0, 0, 6),
                [AutomationProperties.NameProperty] = "Read Terms of Service",
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Path
                        {
                            Classes = { "navIcon" },
                            Data = Geometry.Parse("M2,1 H7 L10,4 V11 H2 Z M7,1 V4 H10 M4,6 H8 M4,8 H8")
                        },
                        new TextBlock { Text = "Click to Read Terms of Service" }
                    }
                }
            };
            readTerms.Bind(Button.CommandProperty, BindTo("ReadTerms"));

            var accept = new CheckBox { Content = "I accept the Terms of Service" };
            // Two-way, so checking the box sets Flow.TermsAccepted, and a change to that value
            // updates the box.
            accept.Bind(ToggleButton.IsCheckedProperty, BindTo("Flow.TermsAccepted", BindingMode.TwoWay));

            var page = new StackPanel
            {
                Children =
                {
                    readTerms,
                    new TextBlock
                    {
                        Text = "Opens in your default browser.",
                        Classes = { "settingsCaption" },
                        Margin = new Thickness(0, 0, 0, 20)
                    },
                    accept
                }
            };
            page.Bind(IsVisibleProperty, BindTo("Flow.Terms"));
            return page;
        }

        /// <summary>
        /// Builds the discovery overlay for row 2. While DeviceEditor.IsDiscovering is true it
        /// shows the progress bar, the "Searching" heading and a hint. When it is false, those are
        /// replaced by the "No devices found" heading, the status text and Scan again. Connection
        /// help, Add manually, the saved device caption and Supported devices stay visible in both
        /// states.
        /// </summary>
        private Control BuildDiscoverySummary()
        {
            // The progress bar is indeterminate, because no progress value is bound.
            var progress = new ProgressBar { Width = 120, IsIndeterminate = true };
            progress.Bind(IsVisibleProperty, BindTo("DeviceEditor.IsDiscovering"));

            var searching = new TextBlock
            {
                Text = "Searching your network",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 18, 0, 0),
                FontSize = 16,
                FontWeight = FontWeight.SemiBold
            };
            searching.Bind(IsVisibleProperty, BindTo("DeviceEditor.IsDiscovering"));

            var searchingHint = new TextBlock
            {
                Text = "This usually takes a few seconds.",
                Classes = { "settingsCaption" },
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0)
            };
            searchingHint.Bind(IsVisibleProperty, BindTo("DeviceEditor.IsDiscovering"));

            var noDevices = new TextBlock
            {
                Text = "No devices found",
                HorizontalAlignment = HorizontalAlignment.Center,
                FontSize = 16,
                FontWeight = FontWeight.SemiBold
            };
            // This heading depends only on discovery not running. It shows whenever the summary is
            // visible and no search is in progress.
            noDevices.Bind(IsVisibleProperty, BindTo("!DeviceEditor.IsDiscovering"));

            var discoveryStatus = new TextBlock
            {
                Classes = { "secondary" },
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            discoveryStatus.Bind(TextBlock.TextProperty, BindTo("DeviceEditor.DiscoveryStatus"));
            discoveryStatus.Bind(IsVisibleProperty, BindTo("!DeviceEditor.IsDiscovering"));

            var connectionHelp = new Button { Content = "Connection help" };
            connectionHelp.Bind(Button.CommandProperty, BindTo("DeviceEditor.ConnectionHelp"));

            // This Scan again button is styled as primary and hidden during a search. The Scan
            // again on the devices page is disabled instead.
            var scanAgain = new Button { Content = "Scan again", Classes = { "primary" } };
            scanAgain.Bind(Button.CommandProperty, BindTo("FindDevices"));
            scanAgain.Bind(IsVisibleProperty, BindTo("!DeviceEditor.IsDiscovering"));

            var addManually = new Button { Content = "Add device manually" };
            addManually.Bind(Button.CommandProperty, BindTo("DeviceEditor.EnterManually"));

            var savedDevices = new TextBlock
            {
                Classes = { "settingsCaption" },
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            };
            savedDevices.Bind(TextBlock.TextProperty, BindTo("SavedDevices"));

            var supportedDevices = new Button
            {
                Content = "Supported devices",
                Classes = { "breadcrumb" },
                HorizontalAlignment = HorizontalAlignment.Center
            };
            supportedDevices.Bind(Button.CommandProperty, BindTo("DeviceEditor.SupportedDevices"));

            // A maximum width of 470 with centred alignment keeps the wrapped status text in a
            // narrow column in the middle of the card.
            var summary = new StackPanel
            {
                MaxWidth = 470,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    progress,
                    searching,
                    searchingHint,
                    noDevices,
                    discoveryStatus,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Spacing = 10,
                        Margin = new Thickness(0, 20, 0, 0),
                        Children = { connectionHelp, scanAgain, addManually }
                    },
                    savedDevices,
                    supportedDevices
                }
            };
            // The summary itself is visible only while DeviceEditor.ShowDiscoverySummary is true.
            summary.Bind(IsVisibleProperty, BindTo("DeviceEditor.ShowDiscoverySummary"));

            // The container shows during the whole devices step, but it is hit-testable only while
            // the summary is shown. When the summary is hidden, the overlay does not take pointer
            // input aimed at the devices page beneath it in the same row.
            var container = new Border { [Grid.RowProperty] = 2, Child = summary };
            container.Bind(IsVisibleProperty, BindTo("Flow.Devices"));
            container.Bind(IsHitTestVisibleProperty, BindTo("DeviceEditor.ShowDiscoverySummary"));
            return container;
        }

        /// <summary>
        /// Builds row 2, the navigation bar. Columns "*,Auto" put an optional explanation on the
        /// left and keep the Back and Next buttons right-aligned at their natural width.
        /// </summary>
        private Control BuildNavigation(NameScope nameScope)
        {
            var continueReason = new TextBlock
            {
                Classes = { "secondary" },
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            continueReason.Bind(TextBlock.TextProperty, BindTo("Licensing.ContinueDisabledReason"));
            // The reason Next cannot continue comes from Licensing.ContinueDisabledReason and is
            // shown only on the licence step.
            continueReason.Bind(IsVisibleProperty, BindTo("Flow.Licence"));

            // Back is built from an icon and text. The automation name is set because the content
            // is a panel.
            var backButton = Named(nameScope, "BackButton", new Button
            {
                Classes = { "wizardNav" },
                Padding = new Thickness(12, 5),
                [AutomationProperties.NameProperty] = "Back",
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children =
                    {
                        new Path { Classes = { "navIcon" }, Data = Geometry.Parse("M6,1 L1,6 L6,11 M1,6 H11") },
                        new TextBlock { Text = "Back" }
                    }
                }
            });
            backButton.Bind(Button.CommandProperty, BindTo("Flow.Back"));
            // Back shows only while Flow.ShowBack is true.
            backButton.Bind(IsVisibleProperty, BindTo("Flow.ShowBack"));

            // checkIcon and arrowIcon bind to the same Flow.Terms flag, one of them negated. So
            // exactly one icon appears with the Next label: the first on the terms step, the
            // second on every other step.
            var checkIcon = new Path { Classes = { "navIcon" }, Data = Geometry.Parse("M1,6 L4.5,9.5 L11,2") };
            checkIcon.Bind(IsVisibleProperty, BindTo("Flow.Terms"));
            var nextText = new TextBlock();
            nextText.Bind(TextBlock.TextProperty, BindTo("Flow.NextText"));
            var arrowIcon = new Path { Classes = { "navIcon" }, Data = Geometry.Parse("M6,1 L11,6 L6,11 M1,6 H11") };
            arrowIcon.Bind(IsVisibleProperty, BindTo("!Flow.Terms"));

            // Next carries both the primary and wizardNav classes, so it gets the 13-point
            // navigation style and the primary foreground bindings for its label and icons.
            var nextButton = Named(nameScope, "NextButton", new Button
            {
                Classes = { "primary", "wizardNav" },
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { checkIcon, nextText, arrowIcon }
                }
            });
            nextButton.Bind(Button.CommandProperty, BindTo("Flow.Next"));
            // The automation name follows Flow.NextText, so screen readers announce whatever label
            // the current step sets.
            nextButton.Bind(AutomationProperties.NameProperty, BindTo("Flow.NextText"));

            return new Grid
            {
                [Grid.RowProperty] = 2,
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 16,
                Margin = new Thickness(24, 12),
                Children =
                {
                    continueReason,
                    new StackPanel
                    {
                        [Grid.ColumnProperty] = 1,
                        Orientation = Orientation.Horizontal,
                        Spacing = 12,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { backButton, nextButton }
                    }
                }
            };
        }

        /// <summary>
        /// Sets the element's Name and registers it in the given scope, then returns the same
        /// element typed as T. So the call can wrap an object initializer and still give back a
        /// typed reference.
        /// </summary>
        private static T Named<T>(NameScope nameScope, string name, T element) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        /// <summary>
        /// ReflectionBinding resolves the path by reflection at run time against the inherited
        /// DataContext, and a leading "!" negates a boolean result. The Default mode lets each
        /// target property use its own default direction. Callers that must write back pass TwoWay
        /// explicitly.
        /// </summary>
        private static ReflectionBinding BindTo(string path, BindingMode mode = BindingMode.Default)
        {
            return new ReflectionBinding(path) { Mode = mode };
        }

        /// <summary>
        /// Converts the bound text to a visibility boolean. For example, a null Flow.Error gives
        /// false and hides the error row, while any text such as "Connection failed" gives true.
        /// </summary>
        private static ReflectionBinding NotEmpty(string path)
        {
            return new ReflectionBinding(path) { Converter = StringConverters.IsNotNullOrEmpty };
        }

        /// <summary>
        /// Finds the nearest Button ancestor and binds to its Foreground. Used as a style setter
        /// value, it gives each matching element its own binding to its own button.
        /// </summary>
        private static ReflectionBinding ParentButtonForeground()
        {
            return new ReflectionBinding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            };
        }

        /// <summary>
        /// GetResourceObservable produces the current value for the key and produces it again when
        /// the resource changes. The property therefore tracks it the way a dynamic resource
        /// reference does.
        /// </summary>
        private static void BindResource(Control target, AvaloniaProperty property, string key)
        {
            target.Bind(property, target.GetResourceObservable(key));
        }
    }
}
