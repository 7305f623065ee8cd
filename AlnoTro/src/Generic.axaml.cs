using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Metadata;
using Avalonia.Styling;
using AlnoTro.TemplatedControls.AncestorTree;

namespace AlnoTro;
/// <summary>
/// Represents the generic window form.
/// </summary>
public class GenericWindow : Window
{
    /// <inheritdoc />
    protected override Type StyleKeyOverride => typeof(GenericWindow);
}
