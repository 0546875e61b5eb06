/*
 * Plain settings object for a RabbitMQ connection: host, port, credentials, virtual host,
 * automatic recovery and heartbeat values.
 */
namespace ALSAVAN.Ocr.Api.Models.Settings;

public class RabbitMQSettings
{
    public string HostName { get; set; }
    public int Port { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string VirtualHost { get; set; }
    public bool AutomaticRecoveryEnabled { get; set; }
    public int RequestedHeartbeat { get; set; }
}
