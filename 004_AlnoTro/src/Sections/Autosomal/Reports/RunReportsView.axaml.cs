using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlnoTro.Sections.Autosomal.Reports;

/// <summary>
/// Code-behind for the XAML view; bindings are resolved at runtime since compiled bindings are off.
/// </summary>
public class RunReportsView : UserControl
{
    public RunReportsView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the XAML markup.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            #pragma warning disable CS0436 // Type conflicts with imported type
            AvaloniaXamlLoader.Load(this);
            #pragma warning restore CS0436 // Type conflicts with imported type
        }
    }
}
