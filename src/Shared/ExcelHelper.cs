using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace ALSAVAN.Shared.Common.Services;

public static class ExcelHelper
{
    /// <summary>
    /// Fills the workbook template from startRow/startCol (1-based) of its first sheet, one row
    /// per item and one listed property per column, and returns the workbook's bytes.
    /// </summary>
    public static byte[] ExportToExcelWithTemplateAsBytes<T>(IEnumerable<T> data, string templatePath, int startRow,
        int startCol, string[] propertyNames)
    {
        using var file = File.OpenRead(templatePath);
        var workbook = new XSSFWorkbook(file);
        var sheet = workbook.GetSheetAt(0);
        var properties = propertyNames.Select(n => typeof(T).GetProperty(n)).ToArray();
        int rowIndex = startRow - 1;
        foreach (var item in data)
        {
            var row = sheet.GetRow(rowIndex) ?? sheet.CreateRow(rowIndex);
            for (int i = 0; i < properties.Length; i++)
            {
                var cell = row.GetCell(startCol - 1 + i) ?? row.CreateCell(startCol - 1 + i);
                var value = properties[i]?.GetValue(item);
                if (value is int or long or double or decimal)
                    cell.SetCellValue(Convert.ToDouble(value));
                else
                    cell.SetCellValue(value?.ToString() ?? string.Empty);
            }
            rowIndex++;
        }
        using var output = new MemoryStream();
        workbook.Write(output, true);
        return output.ToArray();
    }
}
