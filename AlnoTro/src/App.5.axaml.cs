using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Utilities;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using AlnoTro.Logging;
using AlnoTro.UI.Views;
using AlnoTro.ViewModels;
using DotNetBrowser;
using System.Net.Http.Json;
using System.Collections.Immutable;
using Avalonia.Media.Immutable;

namespace AlnoTro
{
    public partial class App : Avalonia.Application
    {
    }
}
