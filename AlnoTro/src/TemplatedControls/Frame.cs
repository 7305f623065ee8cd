using Avalonia.Controls;

namespace AlnoTro.TemplatedControls;
/// <summary>
/// A content control given its own type so styles and templates can target it.
/// </summary>
public class Frame : ContentControl
{
    public Frame() : base() { }
}
