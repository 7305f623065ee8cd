// Stand-in for the MsBox.Avalonia package, which no registry serves here: a standard message box
// window (title, text, Ok or Yes/No) that returns the button pressed. Written from what AlnoTro
// calls; it is not the package's code.
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using MsBox.Avalonia.Enums;

namespace MsBox.Avalonia.Enums
{
    public enum ButtonEnum { Ok, YesNo }

    public enum ButtonResult { Ok, Yes, No, None }

    public enum Icon { None, Error, Info, Warning, Plus, Success, Setting }
}

namespace MsBox.Avalonia.Base
{
    public interface IMsBox<T>
    {
        /// <summary>Shows the box over the main window (or on its own) and waits for it to close.</summary>
        Task<T> ShowAsync();
        /// <summary>Shows the box as a dialog of <paramref name="owner"/>.</summary>
        Task<T> ShowWindowDialogAsync(Window owner);
    }
}

namespace MsBox.Avalonia
{
    using MsBox.Avalonia.Base;

    public static class MessageBoxManager
    {
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text,
            ButtonEnum @enum = ButtonEnum.Ok, Icon icon = Icon.None,
            WindowStartupLocation windowStartupLocation = WindowStartupLocation.CenterScreen)
            => new StandardMessageBox(title, text, @enum, icon, null, windowStartupLocation);

        /// <summary>The same, with the icon the box's window shows in its title bar.</summary>
        public static IMsBox<ButtonResult> GetMessageBoxStandard(string title, string text,
            ButtonEnum @enum, Icon icon, WindowIcon windowIcon, WindowStartupLocation windowStartupLocation)
            => new StandardMessageBox(title, text, @enum, icon, windowIcon, windowStartupLocation);
    }

    internal sealed class StandardMessageBox : IMsBox<ButtonResult>
    {
        private readonly string _title;
        private readonly string _text;
        private readonly ButtonEnum _buttons;
        private readonly Icon _icon;
        private readonly WindowStartupLocation _location;
        private readonly WindowIcon _windowIcon;

        public StandardMessageBox(string title, string text, ButtonEnum buttons, Icon icon, WindowIcon windowIcon, WindowStartupLocation location)
        {
            _windowIcon = windowIcon;
            _title = title;
            _text = text;
            _buttons = buttons;
            _icon = icon;
            _location = location;
        }

        public Task<ButtonResult> ShowAsync()
        {
            var owner = (global::Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            return owner is { IsVisible: true } ? ShowWindowDialogAsync(owner) : ShowAloneAsync();
        }

        public async Task<ButtonResult> ShowWindowDialogAsync(Window owner)
        {
            if (owner == null) return await ShowAloneAsync();
            var (window, result) = Build();
            await window.ShowDialog(owner);
            return result();
        }

        private async Task<ButtonResult> ShowAloneAsync()
        {
            var (window, result) = Build();
            var closed = new TaskCompletionSource();
            window.Closed += (_, _) => closed.TrySetResult();
            window.Show();
            await closed.Task;
            return result();
        }

        private (Window, Func<ButtonResult>) Build()
        {
            var chosen = ButtonResult.None;
            var window = new Window
            {
                Title = _title,
                SizeToContent = SizeToContent.WidthAndHeight,
                MaxWidth = 600,
                CanResize = false,
                WindowStartupLocation = _location,
            };
            if (_windowIcon != null) window.Icon = _windowIcon;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
            foreach (var (label, value) in _buttons == ButtonEnum.YesNo
                         ? new[] { ("Yes", ButtonResult.Yes), ("No", ButtonResult.No) }
                         : new[] { ("Ok", ButtonResult.Ok) })
            {
                var button = new Button { Content = label, MinWidth = 70, HorizontalContentAlignment = HorizontalAlignment.Center };
                button.Click += (_, _) =>
                {
                    chosen = value;
                    window.Close();
                };
                buttons.Children.Add(button);
            }
            var body = new StackPanel { Margin = new global::Avalonia.Thickness(16), Spacing = 16 };
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            if (_icon != Icon.None)
                line.Children.Add(new TextBlock { Text = IconGlyph(_icon), FontSize = 24, VerticalAlignment = VerticalAlignment.Top });
            line.Children.Add(new TextBlock { Text = _text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 });
            body.Children.Add(line);
            body.Children.Add(buttons);
            window.Content = body;
            return (window, () => chosen);
        }

        private static string IconGlyph(Icon icon) => icon switch
        {
            Icon.Error => "⛔",
            Icon.Warning => "⚠",
            Icon.Info => "ℹ",
            Icon.Success => "✔",
            Icon.Plus => "+",
            Icon.Setting => "⚙",
            _ => ""
        };
    }
}
