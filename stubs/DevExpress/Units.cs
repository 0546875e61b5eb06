// Stand-in for DevExpress.Office.Utils (not served by the package registry): see DevExpress.csproj.
namespace DevExpress.Office.Utils;

public static class Units
{
}
