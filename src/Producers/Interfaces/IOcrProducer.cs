/*
 * Declares publishing of queue messages for email, SignalR notifications, document notifications
 * and action logs, each taking its own DTO and returning a Task.
 */
using ALSAVAN.Shared.Queues.DtoQueues;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Producers.Interfaces;

public interface IOcrProducer
{
    Task SendEmail(DtoNotificationSendEmailQueue message);
    Task SendNotification(DtoNotificationSignalRQueue message);
    Task SendDocumentNotification(DtoNotificationDocumentQueue message);
    Task SendLogSystem(DtoNotificationLogActionQueue message);
}
