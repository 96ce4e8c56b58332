// Stand-in for the toast-notification library, which can't be had here: the manager that queues
// messages and dismisses them, on the UI thread, after their delay.
using System.Collections.ObjectModel;
using Avalonia.Threading;

namespace GamerVII.Notification.Avalonia;

public interface INotificationMessageManager
{
    ReadOnlyObservableCollection<NotificationMessage> Messages { get; }
    NotificationMessageBuilder CreateMessage(bool showCloseButton, string accentColor, string title, string message);
    void Queue(NotificationMessage message);
    void Dismiss(NotificationMessage message);
}

public class NotificationMessageManager : INotificationMessageManager
{
    private readonly ObservableCollection<NotificationMessage> _messages = new();

    public NotificationMessageManager() => Messages = new(_messages);

    public ReadOnlyObservableCollection<NotificationMessage> Messages { get; }

    public NotificationMessageBuilder CreateMessage(bool showCloseButton, string accentColor, string title,
        string message) =>
        new(this, new NotificationMessage
        {
            ShowCloseButton = showCloseButton, AccentColor = accentColor, Title = title, Message = message
        });

    public void Queue(NotificationMessage message) => OnUiThread(() =>
    {
        _messages.Add(message);
        if (message.DismissDelay is { } delay)
            DispatcherTimer.RunOnce(() => Dismiss(message), delay);
    });

    public void Dismiss(NotificationMessage message) => OnUiThread(() => _messages.Remove(message));

    private static void OnUiThread(Action action)
    {
        if (Dispatcher.UIThread.CheckAccess()) action();
        else Dispatcher.UIThread.Post(action);
    }
}

public class NotificationMessageBuilder(INotificationMessageManager manager, NotificationMessage message)
{
    public NotificationMessage Message { get; } = message;

    public DismissNotificationMessageBuilder Dismiss() => new(this);

    public NotificationMessage Queue()
    {
        manager.Queue(Message);
        return Message;
    }
}

public class DismissNotificationMessageBuilder(NotificationMessageBuilder builder)
{
    public NotificationMessageBuilder WithDelay(TimeSpan delay)
    {
        builder.Message.DismissDelay = delay;
        return builder;
    }
}
