// Stand-in for BoneLib's notifications (BoneLib.Notifications): a pop-up in the game. Here a sent
// notification is written to the log through MelonLogger, marked as a pop-up.
using MelonLoader;

namespace BoneLib.Notifications
{
    public enum NotificationType { Information, Warning, Error, Success }

    public class NotificationText
    {
        public NotificationText(string text) { Text = text ?? ""; }

        public string Text { get; }

        public static implicit operator NotificationText(string text) => text == null ? null : new NotificationText(text);

        public override string ToString() => Text;
    }

    public class Notification
    {
        public NotificationText Title { get; set; }
        public NotificationText Message { get; set; }
        /// <summary>How many seconds the pop-up stays.</summary>
        public float PopupLength { get; set; } = 2f;
        public bool ShowTitleOnPopup { get; set; }
        public NotificationType Type { get; set; } = NotificationType.Information;
    }

    public static class Notifier
    {
        public static void Send(Notification notification)
        {
            if (notification == null) return;
            string kind = notification.Type == NotificationType.Information ? "" : ", " + notification.Type;
            string title = notification.ShowTitleOnPopup && !string.IsNullOrEmpty(notification.Title?.Text)
                ? notification.Title.Text + ": " : "";
            MelonLogger.Msg("[pop-up" + kind + "] " + title + (notification.Message?.Text ?? ""));
        }
    }
}
