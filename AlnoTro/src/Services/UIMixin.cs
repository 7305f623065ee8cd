/*
 * Extension methods that turn a stream of results into user notifications: successes get a
 * caller-supplied message, and failures get their error text under the title "Error". Each method
 * subscribes at once and returns the subscription; disposing it stops further notifications.
 */
using System;
using System.Reactive.Linq;
using CSharpFunctionalExtensions;
using Zafiro.CSharpFunctionalExtensions;
using Zafiro.UI;

namespace AlnoTro.Services;

public static class UIMixin
{
    public static IDisposable HandleSuccessesWith<T>(this IObservable<Result<T>> result,
                                                     INotificationService notificationService, Func<T, string> getMessage, Maybe<string> title)
    {
        // Only successful results pass; getMessage builds the text from each result's value.
        return result
            .Successes()
            .SelectMany(async item =>
            {
                await notificationService.Show(getMessage(item), title);
                return System.Reactive.Unit.Default;
            })
            .Subscribe();
    }

    public static IDisposable HandleSuccessesWith(this IObservable<Result> result, INotificationService notificationService, string message,
                                                  Maybe<string> title)
    {
        // For results with no value, every success shows the same fixed message.
        return result
            .Successes()
            .SelectMany(async _ =>
            {
                await notificationService.Show(message, title);
                return System.Reactive.Unit.Default;
            })
            .Subscribe();
    }

    /// <summary>
    /// Each failure is shown as an error notification with its message.
    /// </summary>
    public static IDisposable HandleErrorsWith(this IObservable<Result> result, INotificationService notificationService)
    {
        // Successes are dropped here; only failures reach the notification service.
        return result
            .Where(r => r.IsFailure)
            .SelectMany(async r =>
            {
                await notificationService.Show(r.Error, "Error");
                return System.Reactive.Unit.Default;
            })
            .Subscribe();
    }
}
