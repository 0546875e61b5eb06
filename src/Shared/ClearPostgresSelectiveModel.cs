/*
 * A plain holder with no logic, with the same fields as ClearMinioModel.
 */
namespace ALSAVAN.Shared.Common.Services;

public class ClearPostgresSelectiveModel
{
    public int id { get; set; }
    public int company_id { get; set; }
    public string webhook_url { get; set; }
    public string type { get; set; }
}
