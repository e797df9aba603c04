/*
 * Builds, in code, a vertical editor for one sound control whose parts all bind by property name
 * to the data context they inherit; the method sets none itself. A header row pairs a control
 * picker with a remove button. Below it, a text value with its range hint, an on/off check box and
 * an option picker each show only while the matching IsRange, IsToggle or IsChoice flag is true,
 * so the bound flags decide which input appears. A validation line ends the panel.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ValsaNia.Contracts.Features.ApplicationFeatures;

namespace ValsaNia.DiracPlugin.Avalonia;

public partial class DiracCompareView : UserControl, ISecondaryModeContentInitializer, IDisposable
{
    /// <summary>
    /// Static, so it reads no instance state; every binding resolves against whatever DataContext
    /// the returned panel receives from its parent.
    /// </summary>
    private static Control BuildControlEditor()
    {
        var panel = new StackPanel
        {
            Spacing = 8,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // The picker takes the star column and stretches, while the remove button in the Auto
        // column keeps only its own width.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var controlPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                // Each item's text binds DisplayName on the list item itself, and long names end
                // in an ellipsis rather than widening the header row.
                var text = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
                text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
                return text;
            })
        };
        controlPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("AvailableControls"));
        // Two-way, so picking an entry writes SelectedControl back, and a change to
        // SelectedControl moves the picker's selection.
        controlPicker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedControl") { Mode = BindingMode.TwoWay });
        AutomationProperties.SetName(controlPicker, "Sound control");
        header.Children.Add(controlPicker);

        var removeButton = new Button
        {
            Content = "Remove control",
            Margin = new Thickness(8, 0, 0, 0)
        };
        Grid.SetColumn(removeButton, 1);
        removeButton.Bind(Button.CommandProperty, new Binding("RemoveCommand"));
        header.Children.Add(removeButton);

        panel.Children.Add(header);

        var valueBox = new TextBox();
        valueBox.Bind(TextBox.TextProperty, new Binding("ValueText") { Mode = BindingMode.TwoWay });
        // The value box and range hint share the IsRange flag, so they appear and hide together.
        valueBox.Bind(Visual.IsVisibleProperty, new Binding("IsRange"));
        AutomationProperties.SetName(valueBox, "Sound control value");
        panel.Children.Add(valueBox);

        var rangeHint = new TextBlock { FontSize = 12 };
        rangeHint.Bind(TextBlock.TextProperty, new Binding("RangeHint"));
        rangeHint.Bind(Visual.IsVisibleProperty, new Binding("IsRange"));
        rangeHint.Classes.Add("hint");
        panel.Children.Add(rangeHint);

        var toggle = new CheckBox { Content = "On" };
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsOn") { Mode = BindingMode.TwoWay });
        toggle.Bind(Visual.IsVisibleProperty, new Binding("IsToggle"));
        panel.Children.Add(toggle);

        var optionPicker = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            SelectedValueBinding = new Binding("Id"),
            ItemTemplate = new FuncDataTemplate<object>((_, _) =>
            {
                var text = new TextBlock();
                text.Bind(TextBlock.TextProperty, new Binding("Name"));
                return text;
            })
        };
        optionPicker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Options"));
        // With SelectedValueBinding set to Id, the selected value is the chosen option's Id; the
        // two-way binding writes that Id to SelectedOptionId, and setting SelectedOptionId selects
        // the option whose Id matches.
        optionPicker.Bind(SelectingItemsControl.SelectedValueProperty, new Binding("SelectedOptionId") { Mode = BindingMode.TwoWay });
        optionPicker.Bind(Visual.IsVisibleProperty, new Binding("IsChoice"));
        AutomationProperties.SetName(optionPicker, "Sound control option");
        panel.Children.Add(optionPicker);

        var validation = new TextBlock();
        validation.Bind(TextBlock.TextProperty, new Binding("ValidationMessage"));
        // Hidden while HasValidationMessage is false, so an empty message takes no room.
        validation.Bind(Visual.IsVisibleProperty, new Binding("HasValidationMessage"));
        validation.Classes.Add("hint");
        panel.Children.Add(validation);

        return panel;
    }
}
