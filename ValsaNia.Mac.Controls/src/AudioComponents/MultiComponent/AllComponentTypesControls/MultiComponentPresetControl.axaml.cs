using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using ValsaNia.Mac.Controls.AudioComponents.ControlCard;

namespace ValsaNia.Mac.Controls.AudioComponents.MultiComponent.AllComponentTypesControls;

public class MultiComponentPresetControl : UserControl
{
    public MultiComponentPresetControl()
    {
        this.InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml) {
            global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
