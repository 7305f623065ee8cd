using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace AlnoTro.Views.Gather;

public partial class CredentialsEditor : UserControl
{
    /// <summary>
    /// Layout and bindings live in CredentialsEditor.axaml, typed against
    /// CredentialsEditorViewModel.
    /// </summary>
    public CredentialsEditor()
    {
        // Loads the XAML; named controls like AddButton exist only after this.
        InitializeComponent();
    }
}
