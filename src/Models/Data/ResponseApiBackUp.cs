namespace ALSAVAN.Ocr.Api.Models.Data;

/// <summary>The backup service's callback: the run's id, its status and what was done.</summary>
public class ResponseApiBackUp
{
    public int Id { get; set; }
    public string Status { get; set; }
    public string Message { get; set; }
    public string Timestamp { get; set; }
    public object Data { get; set; }
}
