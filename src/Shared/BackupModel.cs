/*
 * Plain holder for a backup job's settings, with no logic or validation.
 */
namespace ALSAVAN.Shared.Common.Services;

public class BackupModel
{
    public int id { get; set; }
    public int company_id { get; set; }
    public string webhook_url { get; set; }
    public string location { get; set; }
    public string type { get; set; }
    public string compression_type { get; set; }
}
