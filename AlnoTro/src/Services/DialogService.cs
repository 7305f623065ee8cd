/*
 * Manages the windows and pickers that the app opens over the window that hosts a given visual.
 * Content dialogs share one slot, so a second Show or ShowDialog while one is open only logs a
 * warning. Message boxes go through the MsBox library, owned by the same parent. The folder, file
 * and save pickers use the parent's storage provider and return a local path, or null when there
 * is no parent, the user picks nothing, or the item has no local path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using AlnoTro.Logging;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Buttons = MsBox.Avalonia.Enums.ButtonEnum;

namespace AlnoTro.Services;

/// <summary>
/// Shows at most one content dialog at a time; a second request is logged and dropped until the
/// open dialog closes and clears the slot.
/// </summary>
public class DialogService : IDialogService
{
    /// <summary>
    /// Null when the host's visual root is not a Window; Show then opens non-modally and the
    /// pickers return null.
    /// </summary>
    private readonly Window parent;
    /// <summary>
    /// The single dialog slot: non-null while a dialog opened by this service is still open.
    /// </summary>
    private Window? dialog;

    public DialogService(Visual host)
    {
        parent = host.GetVisualRoot() as Window;
    }

    /// <summary>
    /// Returns without waiting; even the modal path starts ShowDialog and does not await it.
    /// </summary>
    public void Show(object viewModel)
    {
        // The slot is cleared by Close or when the window closes by any other means.
        if (dialog is null)
        {
            dialog = new Window
            {
                Content = viewModel,
                SizeToContent = SizeToContent.WidthAndHeight
            };

            // The reference check keeps an older window's late Closed event from clearing the
            // slot. For example, Close empties the slot and a new dialog fills it, then the old
            // window reports Closed: the sender is not the current dialog, so the new one stays.
            dialog.Closed += (s, _) => { if (ReferenceEquals(dialog, s)) dialog = null; };

            if (parent is not null)
            {
                dialog.ShowDialog(parent);
            }
            else
            {
                // With no owner window the dialog is shown modeless and is not centered on any
                // parent.
                dialog.Show();
            }
        }
        else
        {
            AppInsightsLogger.LogWarning(
                AppInsightsLogger.ServiceArea.UI,
                "Cannot show another dialog until the currently open dialog has closed.",
                "DialogService.Show");
        }
    }

    /// <summary>
    /// Same slot rules as Show, but awaits the modal window so callers resume after it closes. With
    /// no parent it returns as soon as the window is shown.
    /// </summary>
    public async Task ShowDialog(object viewModel)
    {
        if (dialog is null)
        {
            dialog = new Window
            {
                Content = viewModel,
                SizeToContent = SizeToContent.WidthAndHeight
            };

            dialog.Closed += (s, _) => { if (ReferenceEquals(dialog, s)) dialog = null; };

            if (parent is not null)
            {
                // Completes only when the modal window closes, which also frees the slot.
                await dialog.ShowDialog(parent);
            }
            else
            {
                dialog.Show();
            }
        }
        else
        {
            AppInsightsLogger.LogWarning(
                AppInsightsLogger.ServiceArea.UI,
                "Cannot show another dialog until the currently open dialog has closed.",
                "DialogService.ShowDialog");
        }
    }

    /// <summary>
    /// Clearing the slot here frees it right away, without waiting for the Closed handler.
    /// </summary>
    public void Close()
    {
        dialog?.Close();
        dialog = null;
    }

    /// <summary>
    /// Shows a standard message box with no icon, centered on the parent, and translates the
    /// clicked button back into the program's result.
    /// </summary>
    public async Task<ButtonResult> ShowDialogAsync(string title, string message, Buttons buttons)
    {
        var result = await MessageBoxManager
            .GetMessageBoxStandard(title, message, ToMsBox(buttons), Icon.None, WindowStartupLocation.CenterOwner)
            .ShowWindowDialogAsync(parent);

        return FromMsBox(result);
    }

    /// <summary>
    /// Builds the same box, with the same translation, as ShowDialogAsync.
    /// </summary>
    public async Task<ButtonResult> CreateDialogAsync(string title, string message, Buttons buttons)
    {
        var result = await MessageBoxManager
            .GetMessageBoxStandard(title, message, ToMsBox(buttons), Icon.None, WindowStartupLocation.CenterOwner)
            .ShowWindowDialogAsync(parent);

        return FromMsBox(result);
    }

    // The program's button sets and results, on the message box's own.
    private static ButtonEnum ToMsBox(Buttons buttons) => buttons == Buttons.YesNo ? ButtonEnum.YesNo : ButtonEnum.Ok;

    /// <summary>
    /// Ok, Yes and No pass through by name; anything else, such as a box closed without a button,
    /// becomes None.
    /// </summary>
    private static ButtonResult FromMsBox(MsBox.Avalonia.Enums.ButtonResult result) => result switch
    {
        MsBox.Avalonia.Enums.ButtonResult.Ok => ButtonResult.Ok,
        MsBox.Avalonia.Enums.ButtonResult.Yes => ButtonResult.Yes,
        MsBox.Avalonia.Enums.ButtonResult.No => ButtonResult.No,
        _ => ButtonResult.None
    };

    public async Task<string?> OpenFolderAsync(string title)
    {
        string? result = null;

        if (parent is not null)
        {
            IStorageProvider provider = parent.StorageProvider;

            // Single selection, so the list holds at most one folder, and it is empty when the
            // picker is cancelled.
            IReadOnlyList<IStorageFolder> files = await provider.OpenFolderPickerAsync(
                new FolderPickerOpenOptions
                {
                    AllowMultiple = false,
                    Title = title
                });

            if (files.Count > 0)
            {
                // Null when the folder has no local file-system path.
                result = files[0].TryGetLocalPath();
            }
        }

        return result;
    }

    public async Task<string?> OpenFileAsync(string title, string? initialDirectory = null, params FileFilter[] filters)
    {
        string? result = null;

        if (parent is not null)
        {
            IStorageProvider provider = parent.StorageProvider;

            // Each FileFilter becomes one file-type entry with its description and its extension
            // patterns; no filters gives an empty type list.
            IReadOnlyList<IStorageFile> files = await provider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    AllowMultiple = false,
                    Title = title,
                    FileTypeFilter = filters.Select(x => new FilePickerFileType(x.Description)
                    {
                        Patterns = x.Extensions.ToList()
                    }).ToList()
                });

            if (files.Count > 0)
            {
                result = files[0].TryGetLocalPath();
            }
        }

        return result;
    }

    public async Task<string?> CreateFileAsync(string title, string? initialDirectory = null, params FileFilter[] filters)
    {
        string? result = null;

        if (parent is not null)
        {
            IStorageFolder? initialLocationFolder = null;

            // A null or empty path leaves the suggested start location unset, so the picker picks
            // its own.
            if (!string.IsNullOrEmpty(initialDirectory))
            {
                initialLocationFolder =
                    await parent.StorageProvider.TryGetFolderFromPathAsync(initialDirectory);
            }

            // DefaultExtension takes the first extension of the first filter. With no filters,
            // FirstOrDefault yields a default FileFilter whose Extensions is null, so the ?. gives
            // null instead of throwing.
            var saveOptions = new FilePickerSaveOptions
            {
                Title = title,
                SuggestedStartLocation = initialLocationFolder,
                FileTypeChoices = filters.Select(x => new FilePickerFileType(x.Description)
                {
                    Patterns = x.Extensions.ToList()
                }).ToList(),
                DefaultExtension = filters.FirstOrDefault().Extensions?.FirstOrDefault()
            };

            // Null when the user cancels the save dialog.
            IStorageFile? file = await parent.StorageProvider.SaveFilePickerAsync(saveOptions);

            if (file is not null)
            {
                result = file.TryGetLocalPath();
            }
        }

        return result;
    }
}
