using System.Data;
using System.Text;

namespace SyvaRel
{
    /// <summary>
    /// Writes a DataTable as a CSV file: a header row of the column names, then one line per row.
    /// Fields are separated by ";" (the column headers already hold ", " between name and unit);
    /// a field is quoted only when it contains the separator or a quote.
    /// </summary>
    public class CSV
    {
        const string Separator = ";";

        /// <summary>Returns whether the file was written. UTF-8 with a BOM, so spreadsheets read the Cyrillic text.</summary>
        public bool ExportToCSV(string path, DataTable table)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Join(Separator, table.Columns.Cast<DataColumn>().Select(column => Field(column.ColumnName))));
            foreach (DataRow row in table.Rows)
            {
                text.AppendLine(string.Join(Separator, row.ItemArray.Select(item => Field(item.ToString()))));
            }
            try
            {
                File.WriteAllText(path, text.ToString(), new UTF8Encoding(true));
                return true;
            }
            catch
            {
                return false;
            }
        }

        static string Field(string value)
        {
            if (value.Contains(Separator) || value.Contains('"'))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
    }
}
