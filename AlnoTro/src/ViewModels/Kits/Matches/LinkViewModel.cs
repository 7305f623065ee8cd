/*
 * Wraps a URL with an Open command whose availability shows whether the URL is an absolute http or
 * https address. Valid links open through IoHelpers, and any other value gets a command that can
 * never execute.
 */
using AlnoTro.Utilities;
using ReactiveUI;
using System;
using System.Reactive;
using System.Reactive.Linq;

namespace AlnoTro.ViewModels.Kits.Matches
{
    public class LinkViewModel : ReactiveObject
    {
        public string Url { get; }
        public LinkViewModel(string url)
        {
            this.Url = url;
            // Null, relative or non-web strings fail this test and take the disabled branch.
            if(Uri.TryCreate(Url, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                this.Open = ReactiveCommand.CreateFromTask(() => IoHelpers.OpenBrowserAsync(Url), Observable.Return(true));
            }
            else
            {
                this.Open = ReactiveCommand.Create(() => { }, Observable.Return(false));
            }
        }

        public ReactiveCommand<Unit, Unit> Open { get; set; }
    }
}
