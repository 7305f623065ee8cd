// Stand-in for the Zafiro.Avalonia / Zafiro.UI packages, which no registry serves here: a dialog
// window with option buttons, notifications through Avalonia's WindowNotificationManager, and a
// command that can be stopped while it runs. Written from what AlnoTro calls; it is not the
// packages' code.
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using CSharpFunctionalExtensions;
using ReactiveUI;
using Zafiro.UI;
using Zafiro.UI.Commands;

namespace Zafiro.UI
{
    public interface INotificationService
    {
        Task Show(string message, Maybe<string> title);
    }

    /// <summary>A command started by Start and cancelled by pressing it again while it runs.</summary>
    public interface IStoppableCommand<TIn, TOut>
    {
        /// <summary>Runs the work; its results stream out.</summary>
        ReactiveCommand<TIn, TOut> StartReactive { get; }
        /// <summary>Starts the work, or stops it while it runs.</summary>
        StartStopCommand Start { get; }
    }

    public class StartStopCommand : ICommand
    {
        private readonly Func<bool> _isExecuting;
        private readonly Action _start;
        private readonly Action _stop;
        private bool _canStart = true;

        internal StartStopCommand(IObservable<bool> isExecuting, IObservable<bool> canStart, Func<bool> executing, Action start, Action stop)
        {
            IsExecuting = isExecuting;
            _isExecuting = executing;
            _start = start;
            _stop = stop;
            canStart.Subscribe(can => { _canStart = can; CanExecuteChanged?.Invoke(this, EventArgs.Empty); });
            isExecuting.Subscribe(_ => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
        }

        public IObservable<bool> IsExecuting { get; }
        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => _isExecuting() || _canStart;

        public void Execute(object parameter)
        {
            if (_isExecuting()) _stop();
            else _start();
        }
    }

    public static class StoppableCommand
    {
        public static IStoppableCommand<Unit, TOut> CreateFromTask<TOut>(Func<CancellationToken, Task<TOut>> work, Maybe<IObservable<bool>> canExecute)
            => new Stoppable<TOut>(work, canExecute.GetValueOrDefault(Observable.Return(true)));

        private sealed class Stoppable<TOut> : IStoppableCommand<Unit, TOut>
        {
            private CancellationTokenSource _cts;
            private bool _executing;

            public Stoppable(Func<CancellationToken, Task<TOut>> work, IObservable<bool> canExecute)
            {
                StartReactive = ReactiveCommand.CreateFromTask(async () =>
                {
                    using var cts = new CancellationTokenSource();
                    _cts = cts;
                    try { return await work(cts.Token); }
                    finally { _cts = null; }
                }, canExecute);
                StartReactive.IsExecuting.Subscribe(x => _executing = x);
                Start = new StartStopCommand(StartReactive.IsExecuting, canExecute, () => _executing,
                    () => StartReactive.Execute().Subscribe(_ => { }, _ => { }),
                    () => _cts?.Cancel());
            }

            public ReactiveCommand<Unit, TOut> StartReactive { get; }
            public StartStopCommand Start { get; }
        }
    }
}

namespace Zafiro.Reactive
{
    public static class ObservableMixin
    {
        /// <summary>True while the latest value is not null.</summary>
        public static IObservable<bool> NotNull<T>(this IObservable<T> source) => source.Select(x => x is not null);
    }
}

namespace Zafiro.CSharpFunctionalExtensions
{
    public static class ResultObservableMixin
    {
        public static IObservable<Unit> Successes(this IObservable<Result> results)
            => results.Where(r => r.IsSuccess).Select(_ => Unit.Default);

        public static IObservable<T> Successes<T>(this IObservable<Result<T>> results)
            => results.Where(r => r.IsSuccess).Select(r => r.Value);
    }
}

namespace Zafiro.UI.Commands
{
    /// <summary>A command the dialog's option buttons run.</summary>
    public interface IEnhancedCommand : ICommand
    {
    }

    public static class EnhancedCommand
    {
        public static IEnhancedCommand Enhance<TIn, TOut>(ReactiveCommand<TIn, TOut> command) => new Enhanced(command);

        private sealed class Enhanced : IEnhancedCommand
        {
            private readonly ICommand _inner;
            public Enhanced(ICommand inner)
            {
                _inner = inner;
                _inner.CanExecuteChanged += (s, e) => CanExecuteChanged?.Invoke(this, e);
            }
            public event EventHandler CanExecuteChanged;
            public bool CanExecute(object parameter) => _inner.CanExecute(parameter);
            public void Execute(object parameter) => _inner.Execute(parameter);
        }
    }
}

namespace Zafiro.Avalonia.Dialogs
{
    public interface ICloseable
    {
        void Dismiss();
    }

    public interface IOption
    {
        string Title { get; }
        IEnhancedCommand Command { get; }
        Settings Settings { get; }
    }

    public class Settings
    {
        public bool IsDefault { get; set; }
        public bool IsCancel { get; set; }
    }

    public class Option : IOption
    {
        public Option(string title, IEnhancedCommand command, Settings settings)
        {
            Title = title;
            Command = command;
            Settings = settings;
        }

        public string Title { get; }
        public IEnhancedCommand Command { get; }
        public Settings Settings { get; }
    }

    public interface IDialog
    {
        /// <summary>Shows the view model (through the data templates) with the option buttons; true when dismissed by an option.</summary>
        Task<bool> Show(object viewModel, string title, Func<ICloseable, IEnumerable<IOption>> optionsFactory);
    }

    public static class DialogService
    {
        public static IDialog Create() => new WindowDialog();

        private sealed class WindowDialog : IDialog
        {
            public async Task<bool> Show(object viewModel, string title, Func<ICloseable, IEnumerable<IOption>> optionsFactory)
            {
                var window = new Window
                {
                    Title = title,
                    SizeToContent = SizeToContent.WidthAndHeight,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    MinWidth = 300,
                };
                var closeable = new Closeable(window);
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
                foreach (var option in optionsFactory(closeable))
                {
                    buttons.Children.Add(new Button { Content = option.Title, Command = option.Command, IsDefault = option.Settings?.IsDefault == true, IsCancel = option.Settings?.IsCancel == true });
                }
                var body = new DockPanel { Margin = new Thickness(16) };
                DockPanel.SetDock(buttons, Dock.Bottom);
                body.Children.Add(buttons);
                body.Children.Add(new ContentControl { Content = viewModel, Margin = new Thickness(0, 0, 0, 12) });
                window.Content = body;

                var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
                if (owner is { IsVisible: true })
                {
                    await window.ShowDialog(owner);
                }
                else
                {
                    var closed = new TaskCompletionSource();
                    window.Closed += (_, _) => closed.TrySetResult();
                    window.Show();
                    await closed.Task;
                }
                return closeable.Dismissed;
            }
        }

        private sealed class Closeable : ICloseable
        {
            private readonly Window _window;
            public Closeable(Window window) => _window = window;
            public bool Dismissed { get; private set; }
            public void Dismiss()
            {
                Dismissed = true;
                _window.Close();
            }
        }
    }
}

namespace Zafiro.Avalonia.Services
{
    public class NotificationService : INotificationService
    {
        private readonly WindowNotificationManager _manager;

        public NotificationService(WindowNotificationManager manager) => _manager = manager;

        public Task Show(string message, Maybe<string> title)
        {
            _manager.Show(new global::Avalonia.Controls.Notifications.Notification(title.GetValueOrDefault(""), message));
            return Task.CompletedTask;
        }
    }
}

namespace Zafiro.Avalonia.Controls
{
    /// <summary>A button for a <see cref="StartStopCommand"/>: shows Content while idle and StopContent while it runs.</summary>
    public class StoppableControl : Button
    {
        public static readonly StyledProperty<object> StopContentProperty =
            AvaloniaProperty.Register<StoppableControl, object>(nameof(StopContent));

        private object _startContent;
        private IDisposable _subscription;

        public object StopContent
        {
            get => GetValue(StopContentProperty);
            set => SetValue(StopContentProperty, value);
        }

        protected override Type StyleKeyOverride => typeof(Button);

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == CommandProperty)
            {
                _subscription?.Dispose();
                if (Command is StartStopCommand command)
                {
                    _subscription = command.IsExecuting.Subscribe(running =>
                    {
                        if (!running && _startContent == null) return;
                        if (running)
                        {
                            _startContent ??= Content;
                            Content = StopContent;
                        }
                        else
                        {
                            Content = _startContent;
                            _startContent = null;
                        }
                    });
                }
            }
        }
    }

    /// <summary>Attached Content shown over an items control while it has no items.</summary>
    public static class Empty
    {
        public static readonly AttachedProperty<object> ContentProperty =
            AvaloniaProperty.RegisterAttached<ItemsControl, object>("Content", typeof(Empty));

        static Empty()
        {
            ContentProperty.Changed.AddClassHandler<ItemsControl>((control, _) =>
            {
                var placeholder = new ContentControl { IsHitTestVisible = false };
                void Update()
                {
                    placeholder.Content = GetContent(control);
                    AdornerLayer.SetAdorner(control, control.ItemCount == 0 ? placeholder : null);
                }
                control.PropertyChanged += (_, e) =>
                {
                    if (e.Property == ItemsControl.ItemCountProperty) Update();
                };
                Update();
            });
        }

        public static object GetContent(ItemsControl control) => control.GetValue(ContentProperty);
        public static void SetContent(ItemsControl control, object value) => control.SetValue(ContentProperty, value);
    }
}

namespace Zafiro.Avalonia.Behaviors
{
    using global::Avalonia.Xaml.Interactivity;

    /// <summary>Runs its actions each time the Trigger observable signals (a command: each time it finishes).</summary>
    public class OnSignalTriggerBehavior : Trigger<Control>
    {
        public static readonly StyledProperty<object> TriggerProperty =
            AvaloniaProperty.Register<OnSignalTriggerBehavior, object>(nameof(Trigger));

        private IDisposable _subscription;

        public object Trigger
        {
            get => GetValue(TriggerProperty);
            set => SetValue(TriggerProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == TriggerProperty)
            {
                _subscription?.Dispose();
                _subscription = change.NewValue switch
                {
                    IObservable<Unit> signal => signal.Subscribe(_ => Interaction.ExecuteActions(AssociatedObject, Actions, null)),
                    IObservable<object> signal => signal.Subscribe(_ => Interaction.ExecuteActions(AssociatedObject, Actions, null)),
                    _ => null
                };
            }
        }
    }
}
