/*
 * Defines the bodies of the queue messages. One is a real-time notice to one user with a title, a
 * message and a read flag. One is a status message about one document for one user. One records a
 * named action with its type, status, IP address and company, and who created and last updated it
 * and when. The other two classes carry no fields.
 */
using ALSAVAN.Shared.Common.Enums;

namespace ALSAVAN.Shared.Queues.DtoQueues;

/// <summary>Messages sent to the notification and log services over RabbitMQ.</summary>
public class DtoOcrWebHookQueue
{
}

public class DtoNotificationSendEmailQueue
{
}

public class DtoNotificationSignalRQueue
{
    public Guid Id { get; set; }
    public long UserId { get; set; }
    public int ItemId { get; set; }
    public string Title { get; set; }
    public string Message { get; set; }
    public bool IsRead { get; set; }
}

public class DtoNotificationDocumentQueue
{
    public long UserId { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public int DocumentId { get; set; }
}

public class DtoNotificationLogActionQueue
{
    public Guid Id { get; set; }
    public string ActionName { get; set; }
    /// <summary>
    /// ActionType and Status are ApiEnums values, while ActionStatus is a separate plain int.
    /// </summary>
    public ApiEnums.Action ActionType { get; set; }
    public int ActionStatus { get; set; }
    public ApiEnums.EntityStatus Status { get; set; }
    public string IpAddress { get; set; }
    public long CreatedById { get; set; }
    public string CreatedBy { get; set; }
    public int CompanyId { get; set; }
    public DateTime CreatedAt { get; set; }
    public long UpdatedById { get; set; }
    public string UpdatedBy { get; set; }
    public DateTime UpdatedAt { get; set; }
}
