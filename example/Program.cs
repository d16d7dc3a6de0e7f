using System;
using System.IO;
using System.Linq;
using Adviser.NetStd.EDI;

// Usage: dotnet run --project example -- people.csv|people.xlsx [Name:Age ...]
// Writes the given people to the file when any are given, then reads it and prints each row.
var path = Path.GetFullPath(args[0]);
var people = args.Skip(1).Select(a => a.Split(':')).Select(p => new Person { Name = p[0], Age = int.Parse(p[1]) }).ToList();
var excel = path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);
if (people.Count > 0)
{
    if (excel) { new ExcelEdi<Person>(path, "People").Write(people, false); }
    else { new CsvEdi<Person>(path).Write(people, false); }
}
var rows = excel ? new ExcelEdi<Person>(path, "People{0}", "$").Read() : new CsvEdi<Person>(path).Read();
foreach (var person in rows)
{
    Console.WriteLine($"{person.Name} ({person.Age})");
}

public class Person
{
    [EdiColumn(0, "Name")]
    public string Name { get; set; }
    [EdiColumn(1, "Age")]
    public int Age { get; set; }
}
