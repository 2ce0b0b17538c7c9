using GetCSV;

namespace GetExcel
{
    /// <summary>
    /// One row of the first sheet of an .xls/.xlsx file: the same columns as the CSV row, named by
    /// the header cells. An empty cell stays null.
    /// </summary>
    public class ExcelFields : CSVFields
    {
    }
}
