/*
 * Defines button sets and their possible results, plus a service that shows view models as windows
 * or modal dialogs, asks questions and picks folders and files.
 */
namespace AlnoTro.Services;

public enum Buttons
{
    Ok,
    YesNo,
    OkCancel,
    OkAbort,
    YesNoCancel,
    YesNoAbort
}

public enum ButtonResult
{
    Ok,
    Yes,
    No,
    Abort,
    Cancel,
    /// <summary>
    /// None is not a button in any set above, so it stands apart from a user's choice.
    /// </summary>
    None
}

public interface IDialogService
{
    void Show(object viewModel);
    Task ShowDialog(object viewModel);
    void Close();
    Task<ButtonResult> ShowDialogAsync(string title, string message, Buttons buttons);
    Task<string?> OpenFolderAsync(string title);
    /// <summary>
    /// The filters are a params array, so a caller may pass none or several.
    /// </summary>
    Task<string?> OpenFileAsync(string title, string? initialDirectory = null, params FileFilter[] filters);
    Task<string?> CreateFileAsync(string title, string? initialDirectory = null, params FileFilter[] filters);
}
