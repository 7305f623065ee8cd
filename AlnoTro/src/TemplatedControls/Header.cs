using Avalonia.Controls.Primitives;

namespace AlnoTro.TemplatedControls;

/// <summary>
/// A headered content control given its own type so styles and templates can target it.
/// </summary>
public class Header : HeaderedContentControl
{
    public Header():base() {}
}
