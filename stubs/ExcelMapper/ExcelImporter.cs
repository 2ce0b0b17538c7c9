// Stand-in for the ExcelMapper package, which NuGet does not serve here: only the members that
// csv2xml calls, reading through ExcelDataReader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using ExcelDataReader;

namespace ExcelMapper
{
    public class ExcelImporter : IDisposable
    {
        private readonly IExcelDataReader reader;

        public ExcelImporter(Stream stream)
        {
            reader = ExcelReaderFactory.CreateReader(stream);
        }

        /// <summary>The first sheet of the workbook.</summary>
        public ExcelSheet ReadSheet() => new ExcelSheet(reader);

        public void Dispose() => reader.Dispose();
    }

    public class ExcelSheet
    {
        private readonly IExcelDataReader reader;

        internal ExcelSheet(IExcelDataReader reader)
        {
            this.reader = reader;
        }

        /// <summary>
        /// The first row is the header; each later row gives a T whose properties named like a
        /// header cell get that cell as a string. Empty cells and unnamed properties stay null.
        /// </summary>
        public IEnumerable<T> ReadRows<T>() where T : new()
        {
            var properties = new List<PropertyInfo>();
            if (reader.Read())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    properties.Add(typeof(T).GetProperty(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture)));
                }
            }
            while (reader.Read())
            {
                var row = new T();
                for (int i = 0; i < properties.Count; i++)
                {
                    var property = properties[i];
                    var cell = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                    if (property != null && cell != "")
                    {
                        property.SetValue(row, cell);
                    }
                }
                yield return row;
            }
        }
    }
}
