/*
 * A plain holder with no logic, shaped like ClearPostgresSelectiveModel.
 */
namespace ALSAVAN.Shared.Common.Services;

public class ClearMinioModel
{
    public int id { get; set; }
    public int company_id { get; set; }
    public string webhook_url { get; set; }
    public string type { get; set; }
}
