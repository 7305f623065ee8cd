/*
 * Wraps a cancellable async action as a stoppable command that reports progress and shows a
 * notification on success or failure. The action receives the cancellation token and an observer
 * into which it pushes progress values, and Progress exposes those values to subscribers. Dispose
 * ends the error-notification subscription held in _disposable.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Disposables;
using System.Reactive;
using CSharpFunctionalExtensions;
using AlnoTro.Services;
using DynamicData.Binding;
using Zafiro.UI;

namespace AlnoTro.ViewModels.Kits
{
    public class ProgressReportingTask : IDisposable
    {
        /// <summary>
        /// A behavior subject starting at 0 gives late subscribers the latest progress value right
        /// away.
        /// </summary>
        private readonly ISubject<double> progress = new BehaviorSubject<double>(0);
        private CompositeDisposable _disposable = new CompositeDisposable();

        public ProgressReportingTask(string id, string description, string finishedMessage, Func<CancellationToken, IObserver<double>, Task> action, Maybe<IObservable<bool>> canExecute = default)
        {
            Id = id;
            Description = description;

            // Result.Try turns an exception from the action into a failed Result instead of
            // letting it escape the command.
            Execution = StoppableCommand.CreateFromTask(ct => Result.Try(() => action(ct, progress)), canExecute);

            Execution.StartReactive.HandleSuccessesWith(UIServices.Instance.Notification, finishedMessage, "Done!");
            Execution.StartReactive.HandleErrorsWith(UIServices.Instance.Notification).DisposeWith(_disposable);

            // IsUnknown stays true until a nonzero value is reported, and a later report of 0
            // makes it true again.
            IsUnknown = progress.Select(d => d == 0).StartWith(true);
        }

        public IStoppableCommand<Unit, Result> Execution { get; set; }

        public IObservable<bool> IsUnknown { get; }

        public string Id { get; }

        public IObservable<double> Progress { get => progress.AsObservable(); }

        public string Description { get; }

        public void Dispose()
        {
            _disposable.Dispose();
        }
    }
}
