namespace ALSAVAN.Shared.Common.Services;

public class CreateProfileNameModel
{
    public int config_template_id { get; set; }
    public int customer_id { get; set; }
    /// <summary>A markdown table of the catalogue rows the name is drawn from.</summary>
    public string info { get; set; }
}
