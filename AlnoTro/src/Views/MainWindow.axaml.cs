/*
 * Sets up the data-virtualization manager when the main window is constructed. Its UI work is
 * routed to Avalonia's dispatcher, and a background timer regularly drains its queued actions.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.ReactiveUI;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using AlnoTro.Utilities;
using AlnoTro.ViewModels;
using ReactiveUI;
using Zafiro.Avalonia.Dialogs;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using Avalonia.Layout;
using DynamicData;
using DynamicData.Aggregation;
using MsBox.Avalonia;
using VitalElement.DataVirtualization;

namespace AlnoTro.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Runs only while the manager reports it is not initialized, so the scheduler and timer
        // are not registered again.
        if (!VirtualizationManager.IsInitialized)
        {
            VirtualizationManager.UiThreadScheduler = AvaloniaScheduler.Instance;
            VirtualizationManager.Instance.UiThreadExcecuteAction = a =>
            {
                // Runs the action inline when already on the UI thread and returns a completed
                // task; from any other thread it is queued through the dispatcher, and the
                // returned task completes once it has run.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    a();

                    return Task.CompletedTask;
                }
                else
                {
                    return Dispatcher.UIThread.InvokeAsync(a)
                        .GetTask();
                }
            };

            // Fires about every 10 ms at Background priority, below input and rendering work.
            DispatcherTimer.Run(OnGarbageCollectVirtualizationItems, TimeSpan.FromMilliseconds(10), DispatcherPriority.Background);
        }
    }

    private bool OnGarbageCollectVirtualizationItems()
    {
        VirtualizationManager.Instance.ProcessActions();
        // Returning true keeps the DispatcherTimer.Run timer repeating; false would stop it.
        return true;
    }
}
