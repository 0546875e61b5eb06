/*
 * Receives DtoOcrWebHookQueue messages through MassTransit and only logs "Success" for each one,
 * without reading the message content.
 */
using ALSAVAN.Shared.Queues.DtoQueues;
using MassTransit;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

namespace ALSAVAN.Ocr.Api.Consumer;

public class WebHookConsumer : IConsumer<DtoOcrWebHookQueue>
{
    private readonly ILogger<WebHookConsumer> _logger;

    public WebHookConsumer(ILogger<WebHookConsumer> logger)
    {
        _logger = logger;
    }

    public async Task Consume(ConsumeContext<DtoOcrWebHookQueue> context)
    {
        _logger.LogInformation("Success");
    }
}
