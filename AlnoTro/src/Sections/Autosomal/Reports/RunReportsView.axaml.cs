/*
 * Avalonia user control whose constructor does nothing but load its markup-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlnoTro.Sections.Autosomal.Reports;

public partial class RunReportsView : UserControl
{
    public RunReportsView()
    {
        this.InitializeComponent();
    }
}
