/*
 * Supplies the code-behind half of a user control whose content comes entirely from its paired
 * XAML markup; the constructor only loads that markup, and no state, event handling or binding
 * setup happens here.
 */
using Avalonia.Controls;
using System.Windows;
using AlnoTro.ViewModels.Overview;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI;
using AlnoTro.Services.Startup;
using System.Reactive.Linq;
using DatabaseCore;
using Avalonia.Threading;
using Avalonia.Input;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using System.Reactive.Disposables;
using DialogHostAvalonia;
using AlnoTro.ViewModels;
using DynamicData;
using Avalonia.Data;
using Avalonia.Labs.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Platform.Storage;
using AlnoTro.Views.Dialogs;
using GeneGenie.Gedcom.Enums;
using GeneGenie.Gedcom.Parser;
using Zafiro.UI;
using CommunityToolkit.HighPerformance;
using System.Collections.Frozen;
using System.Net.Http;
using AlnoTro.Services.Process;
using MoreLinq;
using AlnoTro.ViewModels.Options;
using AlnoTro.Services.Options;
using Avalonia.Data.Converters;
using AlnoTro.Views.Kits.Matches;
using System.Threading.Tasks.Dataflow;
using System.Reactive.Concurrency;
using System.Reactive.Subjects;

namespace DNAParse;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Builds the visual tree declared in the markup; any code touching named child controls
        // has to run after this call, since they do not exist before it.
        InitializeComponent();
    }
}
