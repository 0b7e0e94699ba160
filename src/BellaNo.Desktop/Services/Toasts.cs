/*
 * Keeps on-screen notifications in an observable list, capped at four, and gives each one its own
 * timer that removes it. Show runs again on the application's UI dispatcher when it is called from
 * another thread, so Items is only changed there. Success, Warning and Error only pass a kind to
 * Show.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace BellaNo.Desktop.Services;

public enum ToastKind { Info, Success, Warning, Error }

/// <summary>Notification flottante (en bas de la fenêtre principale).</summary>
public sealed record Toast(string Message, ToastKind Kind)
{
    public string Glyph => Kind switch
    {
        ToastKind.Success => "\uE73E",
        ToastKind.Warning => "\uE7BA",
        ToastKind.Error => "\uE783",
        _ => "\uE946"
    };

    public string Color => Kind switch
    {
        ToastKind.Success => "#16A34A",
        ToastKind.Warning => "#F59E0B",
        ToastKind.Error => "#E11D48",
        _ => "#1E6BFF"
    };
}

/// <summary>Liste observable de toasts, avec disparition automatique.</summary>
public sealed class Toasts
{
    public ObservableCollection<Toast> Items { get; } = [];

    public void Show(string message, ToastKind kind = ToastKind.Info)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no running application, dispatcher is null and the toast is added on the calling
        // thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Show(message, kind));
            return;
        }

        var t = new Toast(message, kind);
        // The oldest toasts are dropped first: adding a fifth removes index 0, which keeps the
        // latest four.
        Items.Add(t);
        while (Items.Count > 4) Items.RemoveAt(0);

        // Errors stay six seconds and every other kind stays 3.5.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3.5) };
        // The timer stops on its first tick, so it removes its toast only once. If the cap has
        // already dropped that toast, Remove finds nothing.
        timer.Tick += (_, _) => { timer.Stop(); Items.Remove(t); };
        timer.Start();
    }

    public void Success(string m) => Show(m, ToastKind.Success);
    public void Warning(string m) => Show(m, ToastKind.Warning);
    public void Error(string m) => Show(m, ToastKind.Error);
}
