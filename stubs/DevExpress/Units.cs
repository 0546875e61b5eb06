// Stand-in for DevExpress.Office.Utils (not served by the package registry): see DevExpress.csproj.
// Document units are 1/300 inch, as in the rich-text server.
namespace DevExpress.Office.Utils;

public static class Units
{
    public static float InchesToDocumentsF(float value) => value * 300f;
    public static float PointsToDocumentsF(float value) => value * 300f / 72f;
    public static float MillimetersToDocumentsF(float value) => value * 300f / 25.4f;
}
