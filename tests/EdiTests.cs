/*
 * Tests that CsvEdi and ExcelEdi bind cells to properties by EdiColumn index, write a header row
 * in index order, and read their own output back. Each test works in a new temporary folder, so
 * the schema.ini that a CSV read writes beside its file stays with that test. The cases cover
 * semicolon-delimited input with comma decimals, nullable and enum cells, deleting the file after
 * a write by default, a failed cell conversion, an empty path, and choosing an Excel sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Adviser.NetStd.EDI;
using Xunit;

public enum Kind { Plain, Gold }

public class Person
{
    /// <summary>
    /// Age is declared before Name but has the higher index, and the write test expects "Name;Age",
    /// so column order comes from the index and not from declaration order.
    /// </summary>
    [EdiColumn(1, "Age")] public int Age { get; set; }
    [EdiColumn(0)] public string Name { get; set; }
}

public class Item
{
    [EdiColumn(0, "Name")] public string Name { get; set; }
    [EdiColumn(1, "Price")] public decimal Price { get; set; }
    [EdiColumn(2, "Count")] public int? Count { get; set; }
    [EdiColumn(3, "Kind")] public Kind Kind { get; set; }
}

public class EdiTests
{
    /// <summary>
    /// The apostrophe in O'Neil checks that the name survives a write and a read unchanged.
    /// </summary>
    static readonly List<Person> People = new List<Person> { new Person { Name = "Ann", Age = 31 }, new Person { Name = "O'Neil", Age = 42 } };

    static string TempPath(string file)
    {
        var folder = Path.Combine(Path.GetTempPath(), "edi-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, file);
    }

    static void AssertPeople(List<Person> read)
    {
        Assert.Equal(new[] { "Ann:31", "O'Neil:42" }, read.Select(p => $"{p.Name}:{p.Age}"));
    }

    [Fact]
    public void CsvReadBindsCellsByColumnIndexWithCommaDecimals()
    {
        var path = TempPath("items.csv");
        // Bob's row has an empty Count, which reads back as null and prints blank, and the Kind
        // value 1, which binds to Gold by number.
        File.WriteAllText(path, "Name;Price;Count;Kind\nAnn;1,5;3;Gold\nBob;2,25;;1\n");
        var items = new CsvEdi<Item>(path).Read();
        Assert.Contains("Delimited(;)", File.ReadAllText(Path.Combine(Path.GetDirectoryName(path), "schema.ini")));
        Assert.Equal(new[] { "Ann 1.5 3 Gold", "Bob 2.25  Gold" }, items.Select(i => $"{i.Name} {i.Price.ToString(System.Globalization.CultureInfo.InvariantCulture)} {i.Count} {i.Kind}"));
    }

    [Fact]
    public void CsvWriteKeepsFileWithHeaderInPositionOrderAndReadsBack()
    {
        var path = TempPath("people.csv");
        var bytes = new CsvEdi<Person>(path).Write(People, false);
        // The expected text shows semicolon separators and CRLF line endings.
        Assert.Equal("Name;Age\r\nAnn;31\r\nO'Neil;42\r\n", File.ReadAllText(path));
        Assert.Equal(File.ReadAllBytes(path), bytes);
        AssertPeople(new CsvEdi<Person>(path).Read());
    }

    [Fact]
    public void WriteDeletesTheFileByDefault()
    {
        var csv = TempPath("people.csv");
        Assert.NotEmpty(new CsvEdi<Person>(csv).Write(People));
        Assert.False(File.Exists(csv));
        var xlsx = TempPath("people.xlsx");
        Assert.NotEmpty(new ExcelEdi<Person>(xlsx, "People").Write(People));
        Assert.False(File.Exists(xlsx));
    }

    [Fact]
    public void CellThatCannotBeBoundStopsRead()
    {
        var path = TempPath("bad.csv");
        File.WriteAllText(path, "Name;Price;Count;Kind\nAnn;1;3;Gold\nBob;2;many;Gold\n");
        Assert.Throws<FormatException>(() => new CsvEdi<Item>(path).Read());
    }

    [Fact]
    public void EmptyPathIsRefused()
    {
        Assert.Throws<ArgumentNullException>(() => new CsvEdi<Person>(""));
    }

    [Fact]
    public void ExcelWriteThenReadBySheetNameFormatOrFirstSheet()
    {
        var path = TempPath("people.xlsx");
        new ExcelEdi<Person>(path, "People").Write(People, false);
        // Writing to the same workbook again adds a second sheet, so the read with no sheet name
        // below still returns People, the first sheet.
        new ExcelEdi<Person>(path, "Others").Write(new List<Person> { new Person { Name = "Cy", Age = 7 } }, false);
        AssertPeople(new ExcelEdi<Person>(path, "People$").Read());
        // The format "People{0}" filled with "$" names the same sheet as "People$" on the line
        // above.
        AssertPeople(new ExcelEdi<Person>(path, "People{0}", "$").Read());
        AssertPeople(new ExcelEdi<Person>(path).Read());
        Assert.Equal("Cy", new ExcelEdi<Person>(path, "Others$").Read().Single().Name);
        Assert.Throws<System.Data.Odbc.OdbcException>(() => new ExcelEdi<Person>(path, "Missing$").Read());
        var plain = TempPath("plain.xlsx");
        new ExcelEdi<Person>(plain).Write(People, false);
        AssertPeople(new ExcelEdi<Person>(plain).Read());
    }
}
