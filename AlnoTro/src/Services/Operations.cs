/*
 * Opens the report-running view for a kit in the shared dialog, with a single Close option.
 */
using System.Reactive;
using System.Threading.Tasks;
using DatabaseCore;
using AlnoTro.Sections.Autosomal.Reports;
using ReactiveUI;
using Zafiro.Avalonia.Dialogs;
using Zafiro.UI.Commands;

namespace AlnoTro.Services;

public static class Operations
{
    public static Task<Task<bool>> GenerateReports(KSKit model)
    {
        // The outer task is already complete; the inner task is the dialog's own and finishes when
        // the dialog does. The Close option dismisses the dialog and is marked as the default.
        return Task.FromResult(UIServices.Instance.Dialog.Show(
                                   new RunReportsViewModel(model.KitIdentifier, model.KitName,
                                                           BusinessServices.Instance.ReportBuilder), "Run Reports",
                                   closeable => new[]
                                   {
                                       new Option("Close", EnhancedCommand.Enhance(ReactiveCommand.Create(closeable.Dismiss)),
                                                  new Zafiro.Avalonia.Dialogs.Settings { IsDefault = true })
                                   }));
    }
}
