// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// IDocument/IElement: a loaded page's document and its root element's markup. The stand-in loads
// no page, so no document is ever handed out.
namespace DotNetBrowser.Dom
{
    public interface IDocument
    {
        IElement DocumentElement { get; }
    }

    public interface IElement
    {
        string OuterHtml { get; }
        string InnerHtml { get; }
    }
}
