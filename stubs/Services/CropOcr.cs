// Stand-in for the OCR service of one cropped image (AppSettings:UrlCropOcr): it decodes the base64
// image it is sent and answers the text that tesseract reads in it.
namespace Stubs.Services;

public static class CropOcr
{
    public class CropOcrModel
    {
        public string image { get; set; }
    }

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/crop-ocr", async (CropOcrModel request) =>
        {
            byte[] image;
            try
            {
                image = Ocr.FromBase64(request.image ?? "");
            }
            catch (FormatException)
            {
                return Results.BadRequest(new { message = "image is not base64" });
            }
            if (image.Length == 0) return Results.BadRequest(new { message = "image is empty" });
            try
            {
                return Results.Ok(new { text = (await Ocr.ReadText(image)).Trim() });
            }
            catch (InvalidOperationException e)
            {
                return Results.BadRequest(new { message = e.Message });
            }
        });
    }
}
