/*
 * Reads and writes semicolon-delimited text through the Access Text ODBC driver, where the folder
 * serves as the database and the file as its table. The constructor writes a schema.ini describing
 * the file before any query runs. It also sets SheetName to the file name, so ReadDataSet and
 * Write address that file directly.
 */
using System.Text;
using System.IO;
using System.Collections.Generic;
using System;

namespace Adviser.NetStd.EDI
{
    public class CsvEdi<T> : AbstractEdi<T>
    {
        public CsvEdi(string filePath) : base(filePath)
        {
            CheckSchemaIni();
            // The table name is the file name with its extension, the name the text driver uses
            // for the file.
            SheetName = Filename;
        }

        internal override string GetConnectionString()
        {
            var values = new Dictionary<string, string>
            {
                { "Driver", "{Microsoft Access Text Driver (*.txt, *.csv)}" },
                { "Dbq", Folder },
                { "Delimiter", ";" },
                { "Extensions", "asc,csv,tab,txt" },
                { "Persist Security Info", "False" },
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

        private void CheckSchemaIni()
        {
            if (string.IsNullOrEmpty(Folder)) { return; }
            var schemaIni = Path.Combine(Folder, "schema.ini");
            // Any existing schema.ini in the folder is replaced, so sections it held for other
            // files are lost. The new section declares the file semicolon-delimited, with commas
            // as decimal symbols and a header row.
            if (File.Exists(schemaIni)) { File.Delete(schemaIni); }
            var content = $@"[{Filename}]{Environment.NewLine}Format = Delimited(;){Environment.NewLine}DecimalSymbol=,{Environment.NewLine}CurrencyDecimalSymbol=,{Environment.NewLine}NumberLeadingZeros=False{Environment.NewLine}ColNameHeader=True";
            File.WriteAllText(schemaIni, content);
        }
    }
}
