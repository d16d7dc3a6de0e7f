/*
 * Maps rows of a spreadsheet or delimited text file, reached through an ODBC driver, to and from
 * objects of type T whose properties carry EdiColumnAttribute. The attribute's Position ties a
 * property to a column. Read fills a DataSet through ReadDataSet and picks the table named
 * SheetName. For every row it creates a T and passes each cell, with its zero-based index, to
 * SetPropertyValueByPosition. Write runs the other way: it issues CREATE TABLE and one INSERT per
 * model, both built from the same property map, then returns the file's bytes. Subclasses supply
 * the connection string and, where needed, the sheet name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Data;
using System.Data.Odbc;
using Adviser.NetStd.Library.Utilities;
using Adviser.NetStd.Library.Core;

namespace Adviser.NetStd.EDI
{
    /// <summary>
    /// Marks a property as a file column. Position is matched against the zero-based cell index on
    /// read. Description, when set, replaces the property name as the column header on write.
    /// </summary>
    public class EdiColumnAttribute : Attribute
    {
        public int Position { get; set; }
        public string Description { get; set; }
        public string ErrorMessage { get; set; }
        public string Regex { get; set; }

        public EdiColumnAttribute() { }
        public EdiColumnAttribute(int position)
        {
            Position = position;
        }
        public EdiColumnAttribute(int position, string description) : this(position)
        {
            Description = description;
        }

        public EdiColumnAttribute(int position, string description, string regex, string error) : this(position, description)
        {
            Regex = regex;
            ErrorMessage = error;
            Position = position;
        }
    }

    public interface IEdi<T>
    {
        List<T> Read();
    }

    public abstract class AbstractEdi<T> : IEdi<T>
    {
        internal string Folder { get; set; }
        internal string Filename { get; set; }
        internal string FilePath { get; set; }
        internal string SheetName { get; set; }
        private string SheetName0 { get; set; }
        internal IDataReader DataReader { get; set; }
        /// <summary>
        /// Holds the attributed properties of T with their attributes, added in ascending Position.
        /// The column list, the CREATE TABLE fields and the INSERT values all come from enumerating
        /// it, so they share one order.
        /// </summary>
        internal Dictionary<PropertyInfo, EdiColumnAttribute> PropertyInfos { get; set; }
        internal DataSet DataSet { get; set; } = new DataSet();

        public AbstractEdi(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) { throw new System.ArgumentNullException(filePath); }
            Filename = Path.GetFileName(filePath);
            Folder = Path.GetDirectoryName(filePath);
            FilePath = filePath;

            // Properties without EdiColumnAttribute are left out here, so they are neither read
            // nor written.
            PropertyInfos = (from p in typeof(T).GetProperties()
                             where p.GetCustomAttribute(typeof(EdiColumnAttribute)) != null
                             orderby ((EdiColumnAttribute)p.GetCustomAttribute(typeof(EdiColumnAttribute))).Position
                             select p).ToDictionary(
            k => k,
            v => (EdiColumnAttribute)v.GetCustomAttribute(typeof(EdiColumnAttribute)));
        }

        internal abstract string GetConnectionString();

        public virtual List<T> Read()
        {
            ReadDataSet();
            var table = GetTable();
            var list = new List<T>();
            foreach (DataRow row in table.Rows)
            {
                // T needs a public parameterless constructor. A cell whose index matches no
                // Position is skipped, so the third cell (index 2) only reaches a property
                // declared with Position 2.
                var item = Activator.CreateInstance<T>();
                int i = 0;
                foreach (var value in row.ItemArray)
                {
                    SetPropertyValueByPosition(item, i, value);
                    i++;
                }
                list.Add(item);
            }
            return list;
        }

        public virtual byte[] Write(List<T> models, bool delete = true)
        {
            // With no sheet name given, the sheet is named after the file.
            if (string.IsNullOrEmpty(SheetName)) { SheetName = Path.GetFileNameWithoutExtension(Filename); }
            using (OdbcConnection connection = new OdbcConnection(GetConnectionString()))
            using (OdbcCommand command = new OdbcCommand())
            {
                connection.Open();
                command.Connection = connection;
                command.CommandText = string.Format("CREATE TABLE [{0}] ({1});", SheetName, GetFieldForCreateTable());
                command.ExecuteNonQuery();
                foreach (var model in models)
                {
                    // Each model becomes its own INSERT. Column names and values come from two
                    // passes over PropertyInfos in the same order, which keeps them aligned.
                    command.CommandText = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2});", SheetName, GetFieldNames(), GetDataForLine(model));
                    command.ExecuteNonQuery();
                }
                connection.Close();
            }

            // The driver writes to FilePath, so the result is read back from disk after the
            // connection is closed. When delete is true, the file is removed once its bytes are in
            // memory.
            var bytes = File.ReadAllBytes(FilePath);
            if (delete) { File.Delete(FilePath); }
            return bytes;
        }

        internal virtual string GetFieldNames()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in PropertyInfos)
            {
                var attr = item.Value;
                if (attr != null)
                {
                    // Uses Description if set, else the property name. This is the same rule as
                    // GetFieldForCreateTable, so the INSERT names match the created columns.
                    sb.AppendFormat("[{1}],", attr.Position, string.IsNullOrEmpty(attr.Description) ? item.Key.Name : attr.Description);
                }
            }
            return sb.ToString().TrimEnd(',');
        }

        internal virtual string GetFieldForCreateTable()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in PropertyInfos)
            {
                var attr = item.Value;
                if (attr != null)
                {
                    // Every column is created as varchar, whatever the property's type.
                    sb.AppendFormat("[{0}] {1},", string.IsNullOrEmpty(attr.Description) ? item.Key.Name : attr.Description, "varchar");
                }
            }
            return sb.ToString().TrimEnd(',');
        }

        internal virtual string GetDataForLine(T model)
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in PropertyInfos)
            {
                if (item.Value != null)
                {
                    // Every value is written as quoted text with single quotes doubled, so O'Brien
                    // becomes 'O''Brien'. A null property yields ''.
                    sb.AppendFormat("'{0}',", item.Key.GetValue(model)?.ToString().Replace("'", "''"));
                }
            }
            return sb.ToString().TrimEnd(',');
        }

        internal virtual DataTable GetTable()
        {
            // The name match ignores case. Returns null when no table has that name.
            return GetTables().FirstOrDefault(t => t.TableName.ToLower() == SheetName.ToLower());
        }

        internal virtual List<DataTable> GetTables()
        {
            return DataSet.Tables.OfType<DataTable>().ToList();
        }

        internal virtual void ReadDataSet()
        {
            using (OdbcConnection connection = new OdbcConnection(GetConnectionString()))
            {
                connection.Open();
                using (OdbcCommand command = new OdbcCommand())
                {
                    // Without a sheet name, one is taken from the driver's table list. With
                    // several tables, it is the first whose name, with single quotes removed, ends
                    // in $. With a single table, that table is used. The stored name keeps its
                    // quotes, and if no name ends in $, SheetName stays empty.
                    if (string.IsNullOrEmpty(SheetName))
                    {
                        var dt = connection.GetSchema("Tables");
                        if (dt.Rows.Count > 1)
                        {
                            foreach (DataRow item in dt.Rows)
                            {
                                if (item["TABLE_NAME"].ToString().Replace("'", "").EndsWith("$"))
                                {
                                    SheetName = item["TABLE_NAME"].ToString();
                                    break;
                                }
                            }
                        }
                        else { SheetName = dt.Rows[0]["TABLE_NAME"].ToString(); }
                    }

                    command.Connection = connection;
                    command.CommandType = CommandType.Text;
                    command.CommandText = string.Format("select * from [{0}]", SheetName);
                    OdbcDataAdapter ada = new OdbcDataAdapter();
                    ada.SelectCommand = command;
                    try
                    {
                        // A table kept from an earlier Read is dropped so its rows are not doubled.
                        DataSet.Tables.Clear();
                        // The filled table is named SheetName, which is the name GetTable looks
                        // up.
                        ada.Fill(DataSet, SheetName);
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    ada.Dispose();
                }
                connection.Close();
            }
        }

        internal virtual void SetPropertyValueByPosition(T obj, int position, object value)
        {
            // A null or DBNull cell leaves the property at its default value.
            if (obj == null || value == null || value is DBNull) { return; }
            var item = PropertyInfos.FirstOrDefault(kv => kv.Value.Position == position);
            if (item.Key == null) { return; }
            try
            {
                // Conversion and assignment are left to BinderUtility. A failure is logged and
                // rethrown, so one bad cell aborts the whole Read.
                BinderUtility.Bind(item.Key, obj, value);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                throw;
            }
        }
    }
}
