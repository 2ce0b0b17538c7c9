namespace GetExcel
{
    /// <summary>
    /// One row of the first sheet of an .xls/.xlsx file; the header cells are the property names.
    /// An empty cell stays null.
    /// </summary>
    public class ExcelFields
    {
        public string Product_id { get; set; }
        public string Name { get; set; }
        public string Price { get; set; }
        public string Enabled { get; set; }
        public string Quantity { get; set; }
        public string Category1 { get; set; }
        public string Image { get; set; }
        public string Description { get; set; }
    }
}
