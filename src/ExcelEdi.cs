/*
 * Points the shared read and write logic at an Excel workbook through the Excel ODBC driver. Dbq
 * names the workbook itself, and Readonly is off so Write's CREATE TABLE and INSERT commands can
 * run.
 */
using System.Text;
using System.Collections.Generic;

namespace Adviser.NetStd.EDI
{
    public class ExcelEdi<T> : AbstractEdi<T>
    {
        /// <summary>
        /// Without a sheet name, ReadDataSet picks one from the workbook and Write names the sheet
        /// after the file.
        /// </summary>
        public ExcelEdi(string filePath) : base(filePath)
        {
        }
        public ExcelEdi(string filePath, string sheetName) : base(filePath)
        {
            SheetName = sheetName;
        }
        public ExcelEdi(string filePath, string sheetName, string endMarker) : base(filePath)
        {
            // sheetName is a format string whose {0} takes endMarker, so "Data{0}" with "$" gives
            // "Data$".
            SheetName = string.Format(sheetName, endMarker);
        }

        internal override string GetConnectionString()
        {
            var values = new Dictionary<string, string>
            {
                { "Driver", "Microsoft Excel Driver (*.xls, *.xlsx, *.xlsm, *.xlsb)" },
                { "Dbq", FilePath },
                { "Readonly", "False" },
            };
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kv in values)
            {
                sb.Append(kv.Key);
                sb.Append('='); sb.Append(kv.Value);
                sb.Append(';');
            }
            return sb.ToString();
        }
    }
}
