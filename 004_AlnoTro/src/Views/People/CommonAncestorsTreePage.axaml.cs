using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.Diagnostics.CodeAnalysis;

namespace AlnoTro.Views.People;


public class CommonAncestorsTreePage : UserControl
{
    public CommonAncestorsTreePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The loadXaml flag lets a caller construct the control without parsing its markup.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
            AvaloniaXamlLoader.Load(this);
    }
}
