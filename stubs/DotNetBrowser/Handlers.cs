// A plain stand-in for the DotNetBrowser engine: no rendering, no network.
// IHandler/Handler: a callback the engine asks for an answer (e.g. what headers a response keeps).
namespace DotNetBrowser.Handlers
{
    public interface IHandler<in TParameters, out TResult>
    {
        TResult Handle(TParameters parameters);
    }

    public sealed class Handler<TParameters, TResult> : IHandler<TParameters, TResult>
    {
        private readonly Func<TParameters, TResult> _handle;

        public Handler(Func<TParameters, TResult> handle)
        {
            _handle = handle ?? throw new ArgumentNullException(nameof(handle));
        }

        public TResult Handle(TParameters parameters)
        {
            return _handle(parameters);
        }
    }
}
