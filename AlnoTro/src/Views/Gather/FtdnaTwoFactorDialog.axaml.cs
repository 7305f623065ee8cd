/*
 * Asks the user for a two-factor code and returns it asynchronously. Each window has one
 * completion source, which OK resolves with the trimmed code, while Cancel, token cancellation or
 * closing the window resolve it with null. TrySetResult keeps only the first result.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace AlnoTro.Views.Gather;

public partial class FtdnaTwoFactorDialog : Window
{
    private readonly TaskCompletionSource<string?> _tcs = new TaskCompletionSource<string?>();

    public FtdnaTwoFactorDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Shows the 2FA code prompt and returns the user-entered code,
    /// or <c>null</c> if the user cancels.
    /// </summary>
    public static async Task<string?> PromptAsync(Window? owner, string? verificationCodeEmail,
        System.Threading.CancellationToken token)
    {
        var dialog = new FtdnaTwoFactorDialog();
        // Every close resolves to null, but after OK this call is ignored.
        dialog.Closed += (_, _) => dialog._tcs.TrySetResult(null);
        if (!string.IsNullOrWhiteSpace(verificationCodeEmail))
            dialog.MessageText.Text =
                $"FTDNA has sent a verification code to {verificationCodeEmail}. Enter it below to continue signing in.";

        // Cancellation from outside closes the dialog.
        var reg = token.Register(() =>
        {
            // Token callbacks may run off the UI thread, so closing the window is posted to the
            // dispatcher.
            Dispatcher.UIThread.Post(() => dialog.Cancel());
        });
        try
        {
            if (owner != null)
                await dialog.ShowDialog(owner);
            else
                dialog.Show();
            // Without an owner, Show returns at once, so the result is awaited only here.
            return await dialog._tcs.Task;
        }
        finally
        {
            reg.Dispose();
        }
    }

    private void OnOk(object? sender, RoutedEventArgs e)
    {
        var code = (CodeBox.Text ?? string.Empty).Trim();
        // Whitespace-only input trims to empty and keeps the dialog open.
        if (string.IsNullOrEmpty(code))
        {
            ErrorText.Text = "Please enter the code from the email.";
            ErrorText.IsVisible = true;
            return;
        }
        _tcs.TrySetResult(code);
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        Cancel();
    }

    private void Cancel()
    {
        _tcs.TrySetResult(null);
        Close();
    }
}
