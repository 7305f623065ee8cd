/*
 * Code-behind for a user control whose layout lives in its XAML; construction only loads that
 * markup.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using ReactiveUI;
using System.Windows;
using Avalonia.Controls;
using System.Reactive.Disposables;
using Avalonia.Media;
using System.Threading.Tasks.Dataflow;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Avalonia.Markup.Xaml;
using System.Reactive.Subjects;
using System.Net.Http;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using AlnoTro.ViewModels.Kits.Matches;
using Avalonia.Input;
using Avalonia.Data;

namespace AlnoTro.Views.Kits.Matches;

public partial class Matches : UserControl
{
    public Matches()
    {
 
        // Loads the declared layout; it must run before any access to named child controls.
        InitializeComponent();
    }
}
