/*
 * Builds three small Avalonia control trees for DiracCompareView, each from a static method of the
 * nested closure class that receives a service provider. Every method first gets a context from
 * CreateContext. It then constructs its controls with reflection bindings, whose string paths are
 * resolved against the built control's DataContext at run time. It stores the root on the
 * context's IntermediateRoot and returns it. Build_6 yields a checkbox card that writes selection
 * back to its item, Build_7 a read-only row with a converted image and four text lines, and
 * Build_8 a button that passes its item to a command on the enclosing UserControl's data context.
 */
#pragma warning disable 1591
namespace ValsaNia.DiracPlugin.Avalonia
{
    using global::System;
    using global::System.Linq;
    using global::System.Collections;
    using global::Avalonia;
    using global::Avalonia.Media;
    using global::Avalonia.Styling;
    using global::Avalonia.Controls;
    using global::Avalonia.Controls.Metadata;
    using global::Avalonia.Controls.Primitives;
    using global::Avalonia.Data;
    using global::Avalonia.Data.Converters;
    using global::Avalonia.Interactivity;
    using global::Avalonia.Markup.Xaml;
    using global::Avalonia.Markup.Xaml.MarkupExtensions;
    using global::Avalonia.Markup.Xaml.XamlIl.Runtime;
    
    public partial class DiracCompareView: 
        global::Avalonia.Controls.UserControl, global::ValsaNia.Contracts.Features.ApplicationFeatures.ISecondaryModeContentInitializer, global::System.IDisposable
    {
        private partial class XamlClosure_1
        {
            /// <summary>
            /// Produces a bordered checkbox card; the border's "panel" class and the texts' "hint"
            /// class only change appearance if matching styles exist in scope. The card keeps 10
            /// units of space below it, since the Thickness arguments run left, top, right, bottom.
            /// </summary>
            public static object Build_6(IServiceProvider param)
            {
                // The same context is handed to every ProvideValue call below, so all bindings and
                // any resource lookup in this tree resolve through it.
                var context = CreateContext(param);
                context. IntermediateRoot = new global::Avalonia.Controls.Border
                {
                    Classes = 
                    {
                        "panel"
                    }, 
                    Margin = new global::Avalonia.Thickness(0,0,0,10), 
                    Child = new global::Avalonia.Controls.CheckBox
                    {
                        // Two-way mode makes clicking the box write the new state back to
                        // IsSelected, and later changes to IsSelected update the box. The path is
                        // a plain string, so a renamed property is not caught when building and
                        // only shows up as a binding error at run time.
                        [!global::Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                        {
                            Path = "IsSelected", 
                            Mode = global::Avalonia.Data.BindingMode.TwoWay
                        }
                        .ProvideValue(context), 
                        
                        HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch, 
                        Content = new global::Avalonia.Controls.StackPanel
                        {
                            // The Stretch content alignment set above lets this panel fill the
                            // width beside the check mark, so the wrapping title can use all of
                            // that width.
                            Spacing = 5, 
                            Children = 
                            {
                                new global::Avalonia.Controls.TextBlock
                                {
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                    {
                                        Path = "Name"
                                    }
                                    .ProvideValue(context), 
                                    
                                    FontSize = 17, 
                                    FontWeight = global::Avalonia.Media.FontWeight.SemiBold, 
                                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                                }, 
                                
                                new global::Avalonia.Controls.TextBlock
                                {
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                    {
                                        Path = "Description"
                                    }
                                    .ProvideValue(context), 
                                    
                                    Classes = 
                                    {
                                        "hint"
                                    }
                                }
                            }
                        }
                    }
                };
                return context. IntermediateRoot;
            }
            /// <summary>
            /// Lays out a two-column row: a fixed 90-unit column holds an 80x80 image, leaving 10
            /// units of gap, and a star column takes the remaining width for the text stack. Rows
            /// are separated by a 12-unit bottom margin.
            /// </summary>
            public static object Build_7(IServiceProvider param)
            {
                var context = CreateContext(param);
                context. IntermediateRoot = new global::Avalonia.Controls.Grid
                {
                    // GridLength.Parse("90") gives an absolute width of 90, while "*" gives one
                    // star share; in a parent 400 wide, the text column gets 400 - 90 = 310.
                    ColumnDefinitions = 
                    {
                        new global::Avalonia.Controls.ColumnDefinition(global::Avalonia.Controls.GridLength.Parse("90")),
                        new global::Avalonia.Controls.ColumnDefinition(global::Avalonia.Controls.GridLength.Parse("*")),
                    }, 
                    Margin = new global::Avalonia.Thickness(0,0,0,12), 
                    Children = 
                    {
                        new global::Avalonia.Controls.Image
                        {
                            // The image sets no Grid.Column, so it falls into column 0, the fixed
                            // one.
                            [!global::Avalonia.Controls.Image.SourceProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                            {
                                // ProductImage is not shown directly. The resource found under the
                                // key "DiracImage" is cast to IValueConverter, so that resource
                                // must implement the interface or the cast throws while the tree
                                // is built. The converter's output becomes the Image source.
                                Path = "ProductImage", 
                                Converter = (global::Avalonia.Data.Converters.IValueConverter)new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension

                                {
                                    ResourceKey = "DiracImage"
                                }
                                .ProvideValue(context)
                            }
                            .ProvideValue(context), 
                            
                            Width = 80, 
                            Height = 80
                        }, 
                        new global::Avalonia.Controls.StackPanel
                        {
                            // Grid.Column = 1 places the text stack in the star column; without it
                            // the stack would overlap the image in column 0.
                            Spacing = 4, 
                            [global::Avalonia.Controls.Grid.ColumnProperty] = 1,
                            Children = 
                            {
                                new global::Avalonia.Controls.TextBlock
                                {
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                    {
                                        Path = "Name"
                                    }
                                    .ProvideValue(context), 
                                    
                                    FontWeight = global::Avalonia.Media.FontWeight.SemiBold, 
                                    FontSize = 18, 
                                    TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                                }, 
                                
                                new global::Avalonia.Controls.TextBlock
                                {
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                    {
                                        Path = "Model"
                                    }
                                    .ProvideValue(context), 
                                    
                                    Classes = 
                                    {
                                        "hint"
                                    }
                                }, 
                                
                                new global::Avalonia.Controls.TextBlock
                                {
                                    // Model, ConnectionText and Address share the "hint" class, so
                                    // they are styled alike beneath the semibold, size-18 Name.
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                    {
                                        Path = "ConnectionText"
                                    }
                                    .ProvideValue(context), 
                                    
                                    Classes = 
                                    {
                                        "hint"
                                    }
                                }, 
                                
                                new global::Avalonia.Controls.TextBlock
                                {
                                    [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                    {
                                        Path = "Address"
                                    }
                                    .ProvideValue(context), 
                                    
                                    Classes = 
                                    {
                                        "hint"
                                    }
                                }
                            }
                        }
                    }
                };
                return context. IntermediateRoot;
            }
            /// <summary>
            /// Builds a full-width preset button whose content repeats the Name/Description layout
            /// of Build_6, but invokes a command instead of toggling a flag. The button is kept in
            /// a local so its class binding can be attached after construction and before it
            /// becomes the root.
            /// </summary>
            public static object Build_8(IServiceProvider param)
            {
                var context = CreateContext(param);
                var button = new global::Avalonia.Controls.Button
                {
                    [!global::Avalonia.Controls.Button.CommandProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                    {
                        // The $parent[UserControl] prefix walks up the visual tree to the nearest
                        // UserControl ancestor and reads the command from that control's
                        // DataContext, rather than from the button's own. The parameterless
                        // binding that follows has an empty path, so CommandParameter receives the
                        // button's DataContext itself, telling the command which preset was
                        // pressed.
                        Path = "$parent[UserControl].DataContext.ActivatePresetCommand"
                    }
                    .ProvideValue(context),
                    [!global::Avalonia.Controls.Button.CommandParameterProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension()
                    .ProvideValue(context),
                    HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch, 
                    Margin = new global::Avalonia.Thickness(0,0,0,8), 
                    Content = new global::Avalonia.Controls.StackPanel
                    {
                        Spacing = 4, 
                        Children = 
                        {
                            new global::Avalonia.Controls.TextBlock
                            {
                                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                {
                                    Path = "Name"
                                }
                                .ProvideValue(context), 
                                
                                FontSize = 17, 
                                FontWeight = global::Avalonia.Media.FontWeight.SemiBold, 
                                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                            }, 
                            
                            new global::Avalonia.Controls.TextBlock
                            {
                                [!global::Avalonia.Controls.TextBlock.TextProperty] = new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                                {
                                    Path = "Description"
                                }
                                .ProvideValue(context), 
                                
                                Classes = 
                                {
                                    "hint"
                                }
                            }
                        }
                    }
                };
                // BindClass adds the "current" class to the button while IsCurrent evaluates to
                // true and removes it when it is false, which lets styles mark the active preset.
                // The final null argument passes no anchor.
                global::Avalonia.StyledElementExtensions.BindClass(button, "current", new global::Avalonia.Markup.Xaml.MarkupExtensions.ReflectionBindingExtension

                {
                    Path = "IsCurrent"
                }
                .ProvideValue(context), null);
                // The root is stored and returned only after the class binding is attached, so the
                // caller never receives the button without it.
                context. IntermediateRoot = button;
                return context. IntermediateRoot;
            }
        }
    }
}
#pragma warning restore 1591
