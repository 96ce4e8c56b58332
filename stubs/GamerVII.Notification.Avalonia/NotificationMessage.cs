// Stand-in for the toast-notification library, which can't be had here: one queued message.
namespace GamerVII.Notification.Avalonia;

public class NotificationMessage
{
    public required string AccentColor { get; init; }
    public required string Title { get; init; }
    public required string Message { get; init; }
    public bool ShowCloseButton { get; init; }
    public TimeSpan? DismissDelay { get; set; }
}
