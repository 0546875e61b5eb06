/*
 * Hands notification messages to four named MassTransit queues: action logs, emails, SignalR
 * notifications and document notifications. Each method builds a queue URI from that queue type's
 * NameExchange, resolves a send endpoint from the provider and sends the message. Any failure is
 * caught and written to the logger together with the serialized message, so callers' awaits finish
 * normally even when nothing was sent. No method depends on another, and calls need no set order.
 */
using AutoMapper;
using ALSAVAN.Ocr.Api.Producers.Interfaces;
using ALSAVAN.Shared.Queues.DtoQueues;
using ALSAVAN.Shared.Queues.NotificationServiceQueues;
using MassTransit;
using Newtonsoft.Json;

namespace ALSAVAN.Ocr.Api.Producers;

public class OcrProducer : IOcrProducer
{
    private readonly ISendEndpointProvider _sendEndpointProvider;
    private readonly IMapper _mapper;
    private ILogger<OcrProducer> _logger;
    private readonly IPublishEndpoint _publishEndpoint;

    public OcrProducer(ISendEndpointProvider sendEndpointProvider, IMapper mapper, ILogger<OcrProducer> logger, IPublishEndpoint publishEndpoint)
    {
        _sendEndpointProvider = sendEndpointProvider;
        _mapper = mapper;
        _logger = logger;
        _publishEndpoint = publishEndpoint;
    }

    public async Task SendLogSystem(DtoNotificationLogActionQueue message)
    {
        // The whole send sits in the try, so a failure in resolving the endpoint or in sending is
        // caught here and never reaches the caller.
        try
        {
            // Khai báo endpoint nhận message
            var endpoint = await _sendEndpointProvider
                .GetSendEndpoint(new Uri($"queue:{NotificationLogActionQueue.NameExchange}")); 
            // The "queue:" URI form makes MassTransit send straight to the queue with that name
            // rather than publish by message type.
            await endpoint.Send(message);
        }
        catch (Exception e)
        {
            // Only the exception's Message is logged, not its stack trace, and the payload goes in
            // as Json.NET text.
            _logger.LogError("Failed to send queue create notification: " + e.Message + ". data payload: " + JsonConvert.SerializeObject(message));
        }
    }


    /// <summary>
    /// Same send-then-log steps as SendLogSystem, aimed at the email queue.
    /// </summary>
    public async Task SendEmail(DtoNotificationSendEmailQueue message)
    {
        try
        {
            // Khai báo endpoint nhận message
            var endpoint = await _sendEndpointProvider
                .GetSendEndpoint(new Uri($"queue:{NotificationSendEmailCreatedQueue.NameExchange}")); 
            await endpoint.Send(message);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to send queue create email: " + e.Message + ". data payload: " + JsonConvert.SerializeObject(message));
        }
    }
    
    /// <summary>
    /// Same steps, aimed at the SignalR notification queue.
    /// </summary>
    public async Task SendNotification(DtoNotificationSignalRQueue message)
    {
        try
        {
            // Khai báo endpoint nhận message
            var endpoint = await _sendEndpointProvider
                .GetSendEndpoint(new Uri($"queue:{NotificationSignalRQueue.NameExchange}")); 
            await endpoint.Send(message);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to send queue create email: " + e.Message + ". data payload: " + JsonConvert.SerializeObject(message));
        }
    }
    
    /// <summary>
    /// Same steps, aimed at the document notification queue.
    /// </summary>
    public async Task SendDocumentNotification(DtoNotificationDocumentQueue message)
    {
        try
        {
            // Khai báo endpoint nhận message
            var endpoint = await _sendEndpointProvider
                .GetSendEndpoint(new Uri($"queue:{NotificationDocumentRQueue.NameExchange}")); 
            await endpoint.Send(message);
        }
        catch (Exception e)
        {
            _logger.LogError("Failed to send queue create email: " + e.Message + ". data payload: " + JsonConvert.SerializeObject(message));
        }
    }
}
