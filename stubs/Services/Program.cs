// Stand-in for the outside HTTP services of the OCR API; README "Stand-ins" names each endpoint.
using Stubs.Services;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddHttpClient();
var app = builder.Build();

SignIn.Map(app);
Backup.Map(app);
Ocr.Map(app);
CropOcr.Map(app);
IdCardOcr.Map(app);
Mapping.Map(app);
ExportStatement.Map(app);
Search.Map(app);
ProfileName.Map(app);
HoSoVietTay.Map(app);

app.Run();

public partial class Program
{
}
