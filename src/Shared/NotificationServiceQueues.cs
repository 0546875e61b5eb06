namespace ALSAVAN.Shared.Queues.NotificationServiceQueues;

/// <summary>Names of the RabbitMQ queues that the notification and log services read.</summary>
public static class NotificationLogActionQueue
{
    public const string NameExchange = "notification-log-action";
}

public static class NotificationSendEmailCreatedQueue
{
    public const string NameExchange = "notification-send-email-created";
}

public static class NotificationSignalRQueue
{
    public const string NameExchange = "notification-signalr";
}

public static class NotificationDocumentRQueue
{
    public const string NameExchange = "notification-document";
}
