using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;

namespace JalneTro.Views;

public partial class WidgetProperties : UserControl
{
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel NameStack;
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    internal StackPanel ValueStack;

    public WidgetProperties()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public void ResetWidgetProps()
    {
        var nameStackPanel = this.FindControl<StackPanel>("NameStack");
        var valueStackPanel = this.FindControl<StackPanel>("ValueStack");
        nameStackPanel?.Children.Clear();
        valueStackPanel?.Children.Clear();
        // Clear the "properties visible" flag so the panel falls back to the
        // empty hint.
        App.ViewModel.HasSelectedOverlay = false;
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent([GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.4.0")] bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
        NameStack = this.FindNameScope()?.Find<Avalonia.Controls.StackPanel>("NameStack");
        ValueStack = this.FindNameScope()?.Find<Avalonia.Controls.StackPanel>("ValueStack");
    }
}
