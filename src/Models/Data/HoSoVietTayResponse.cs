/*
 * Maps a snake_case JSON object to six string properties. Newtonsoft.Json JsonProperty names let
 * the C# property names differ from the JSON keys.
 */
using Newtonsoft.Json;

namespace ALSAVAN.Ocr.Api.Models.Data;
public class HoSoVietTayResponse
{
    [JsonProperty("nhiem_ky")]
    public string NhiemKy { get; set; }

    [JsonProperty("tieu_de_ho_so")]
    public string TieuDeHoSo { get; set; }

    [JsonProperty("tong_so_trang")]
    public string TongSoTrang { get; set; }

    [JsonProperty("thoi_han_bao_quan")]
    public string ThoiHanBaoQuan { get; set; }

    [JsonProperty("muc_luc_so")]
    public string MucLucSo { get; set; }

    [JsonProperty("don_vi_bao_quan")]
    public string DonViBaoQuan { get; set; }
}
