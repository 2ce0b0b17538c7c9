namespace GetCSV
{
    /// <summary>
    /// One row of the semicolon CSV; the header names are the property names.
    /// </summary>
    public class CSVFields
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
