// Stand-in for the Avalonia.Labs.Controls navigation pieces, which no registry serves here:
// a page stack (StackNavigationRouter) and the control that shows its top page under a nav bar.
// Written from what AlnoTro calls; it is not the package's code.
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace Avalonia.Labs.Controls;

public enum NavigationMode
{
    /// <summary>Push the page on top of the stack.</summary>
    Normal,
    /// <summary>Empty the stack, then show the page.</summary>
    Clear,
    /// <summary>Push the page; a page instance already on the stack is moved to the top instead of stacked twice.</summary>
    EnableCache
}

public class NavigatedEventArgs : EventArgs
{
    public NavigatedEventArgs(object from, object to, NavigationMode mode)
    {
        From = from;
        To = to;
        Mode = mode;
    }

    public object From { get; }
    public object To { get; }
    public NavigationMode Mode { get; }
}

public interface INavigationRouter
{
    object CurrentPage { get; }
    bool CanGoBack { get; }
    event EventHandler<NavigatedEventArgs> Navigated;
    Task NavigateToAsync(object page, NavigationMode mode = NavigationMode.Normal);
    Task BackAsync();
}

/// <summary>
/// Pages on a stack. A page (or the view model behind a page control) that has
/// OnNavigatedTo()/OnNavigatedFrom() methods returning Task is told when it is shown or left.
/// </summary>
public class StackNavigationRouter : INavigationRouter
{
    private readonly List<object> _stack = new();

    public object CurrentPage => _stack.Count > 0 ? _stack[^1] : null;
    public bool CanGoBack => _stack.Count > 1;
    public event EventHandler<NavigatedEventArgs> Navigated;

    public async Task NavigateToAsync(object page, NavigationMode mode = NavigationMode.Normal)
    {
        var from = CurrentPage;
        if (ReferenceEquals(from, page)) return;
        // A page covered by the new one stays on the stack (it is only deactivated); it is
        // navigated from when it leaves the stack.
        if (from != null) await NotifyAsync(from, mode == NavigationMode.Clear ? "OnNavigatedFrom" : "OnDeactivated");

        if (mode == NavigationMode.Clear) _stack.Clear();
        if (mode == NavigationMode.EnableCache) _stack.Remove(page);
        _stack.Add(page);

        await NotifyAsync(page, "OnNavigatedTo");
        Navigated?.Invoke(this, new NavigatedEventArgs(from, page, mode));
    }

    public async Task BackAsync()
    {
        if (!CanGoBack) return;
        var from = CurrentPage;
        _stack.RemoveAt(_stack.Count - 1);
        await NotifyAsync(from, "OnNavigatedFrom");
        await NotifyAsync(CurrentPage, "OnNavigatedTo");
        Navigated?.Invoke(this, new NavigatedEventArgs(from, CurrentPage, NavigationMode.Normal));
    }

    private static Task NotifyAsync(object page, string hook)
    {
        var target = page.GetType().GetMethod(hook, Type.EmptyTypes) == null && page is StyledElement element
            ? element.DataContext
            : page;
        var method = target?.GetType().GetMethod(hook, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
        return method?.ReturnType == typeof(Task) ? (Task)method.Invoke(target, null) : Task.CompletedTask;
    }
}

/// <summary>
/// Shows the router's current page (a control, or a view model shown through the data
/// templates) in a scroll viewer, under a nav bar with a back button and the Header.
/// The page is the control's only logical child.
/// </summary>
public class NavigationControl : ContentControl
{
    public static readonly StyledProperty<INavigationRouter> NavigationRouterProperty =
        AvaloniaProperty.Register<NavigationControl, INavigationRouter>(nameof(NavigationRouter));
    public static readonly StyledProperty<object> HeaderProperty =
        AvaloniaProperty.Register<NavigationControl, object>(nameof(Header));
    public static readonly StyledProperty<bool> IsBackButtonVisibleProperty =
        AvaloniaProperty.Register<NavigationControl, bool>(nameof(IsBackButtonVisible), true);
    public static readonly StyledProperty<bool> IsNavBarVisibleProperty =
        AvaloniaProperty.Register<NavigationControl, bool>(nameof(IsNavBarVisible), true);

    private INavigationRouter _router;

    public INavigationRouter NavigationRouter
    {
        get => GetValue(NavigationRouterProperty);
        set => SetValue(NavigationRouterProperty, value);
    }

    public object Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }

    public bool IsBackButtonVisible
    {
        get => GetValue(IsBackButtonVisibleProperty);
        set => SetValue(IsBackButtonVisibleProperty, value);
    }

    public bool IsNavBarVisible
    {
        get => GetValue(IsNavBarVisibleProperty);
        set => SetValue(IsNavBarVisibleProperty, value);
    }

    protected override Type StyleKeyOverride => typeof(NavigationControl);

    public NavigationControl()
    {
        _backButton = new Button
        {
            Content = "←",
            FontSize = 20,
            Margin = new Thickness(8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        _backButton.Click += async (_, _) =>
        {
            if (_router != null) await _router.BackAsync();
        };
        this.GetObservable(IsBackButtonVisibleProperty).Subscribe(new Observer<bool>(_ => UpdateBackButton()));
        Template = new FuncControlTemplate<NavigationControl>(Build);
    }

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == NavigationRouterProperty)
        {
            if (_router != null) _router.Navigated -= OnNavigated;
            _router = change.GetNewValue<INavigationRouter>();
            if (_router != null) _router.Navigated += OnNavigated;
            ShowCurrentPage();
        }
    }

    private void OnNavigated(object sender, NavigatedEventArgs e) => ShowCurrentPage();

    private void ShowCurrentPage()
    {
        var page = _router?.CurrentPage;
        // A view model is wrapped so the page control, found through the data templates, is still
        // the one logical child.
        Content = page is Control or null ? page : new ContentControl { Content = page };
        UpdateBackButton();
    }

    private readonly Button _backButton;

    private void UpdateBackButton()
    {
        _backButton.IsVisible = IsBackButtonVisible && _router?.CanGoBack == true;
    }

    private static Control Build(NavigationControl owner, INameScope scope)
    {
        // The one back button moves into the newest template.
        (owner._backButton.Parent as Panel)?.Children.Remove(owner._backButton);

        var header = new ContentPresenter { HorizontalAlignment = HorizontalAlignment.Stretch, ClipToBounds = true };
        header.Bind(ContentPresenter.ContentProperty, owner.GetObservable(HeaderProperty));

        var bar = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        Grid.SetColumn(header, 1);
        bar.Children.Add(owner._backButton);
        bar.Children.Add(header);

        var navBar = new Border { Child = bar };
        navBar.Bind(Border.BackgroundProperty, owner.GetResourceObservable("NavigationControlNavBarBackground"));
        navBar.Bind(Layoutable.MinHeightProperty, owner.GetResourceObservable("NavigationControlNavBarHeight"));
        navBar.Bind(Visual.IsVisibleProperty, owner.GetObservable(IsNavBarVisibleProperty));
        DockPanel.SetDock(navBar, Dock.Top);

        var presenter = new ContentPresenter { Name = "PART_ContentPresenter" };
        presenter.Bind(ContentPresenter.ContentProperty, owner.GetObservable(ContentProperty));
        presenter.Bind(ContentPresenter.PaddingProperty, owner.GetObservable(PaddingProperty));
        scope.Register(presenter.Name, presenter);

        var scroll = new ScrollViewer { Content = presenter };
        scroll.Bind(ScrollViewer.VerticalScrollBarVisibilityProperty, owner.GetObservable(ScrollViewer.VerticalScrollBarVisibilityProperty));

        var root = new DockPanel();
        root.Children.Add(navBar);
        root.Children.Add(scroll);
        return root;
    }

    private sealed class Observer<T> : IObserver<T>
    {
        private readonly Action<T> _next;
        public Observer(Action<T> next) => _next = next;
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(T value) => _next(value);
    }
}
