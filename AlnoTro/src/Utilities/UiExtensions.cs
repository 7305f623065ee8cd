using Avalonia;
using Avalonia.VisualTree;
using MsBox.Avalonia;
using System;
using System.Threading.Tasks;

namespace AlnoTro.Utilities;
public static class UiExtensions
{
    /// <summary>
    /// The dialog is owned by the window hosting control. If the visual root is not a Window, null
    /// is passed.
    /// </summary>
    public static async Task DisplayAlert(this Visual control, string title, string caption, MsBox.Avalonia.Enums.ButtonEnum buttons)
    {
        var messageBox = MessageBoxManager.GetMessageBoxStandard(title, caption, buttons);
        await messageBox.ShowWindowDialogAsync(control.GetVisualRoot() as Avalonia.Controls.Window);
    }

    /// <summary>
    /// Returns true only when Yes is chosen. No, or closing the dialog, gives false.
    /// </summary>
    public static async Task<bool> DisplayAlert(this Visual control, string title, string caption)
    {
        var messageBox = MessageBoxManager.GetMessageBoxStandard(title, caption, MsBox.Avalonia.Enums.ButtonEnum.YesNo);
        return await messageBox.ShowWindowDialogAsync(control.GetVisualRoot() as Avalonia.Controls.Window) == MsBox.Avalonia.Enums.ButtonResult.Yes;
    }
}
