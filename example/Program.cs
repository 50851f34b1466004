/*
 * Runs each helper once on sample data and prints the results. LocalCacheFactoy round-trips a Book
 * list and a single Book through XML files, and AccessHelper reads rows from a database file built
 * here with SQLite. DataFactory fills, changes and queries a fruit table on SQL Server, then calls
 * a stored procedure. Each step relies on the one before it, so the printed values follow from the
 * inserts and the update.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using Common;
using Microsoft.Data.Sqlite;
using TBManager.Helper;

namespace Example
{
    public class Book
    {
        public string Title;
        public int Year;
    }

    public static class Program
    {
        public static void Main()
        {
            // The Access database sits beside the program, as AccessHelper expects.
            Environment.CurrentDirectory = AppContext.BaseDirectory;

            LocalCacheFactoy.ListToFile("books.xml", new List<Book> { new Book { Title = "Dune", Year = 1965 }, new Book { Title = "Emma", Year = 1815 } });
            foreach (Book book in LocalCacheFactoy.ListFromFile<Book>("books.xml"))
                Console.WriteLine("cached list: " + book.Title + " " + book.Year);
            LocalCacheFactoy.ToFile("last.xml", new Book { Title = "Ulysses", Year = 1922 });
            Console.WriteLine("cached object: " + LocalCacheFactoy.FromFile<Book>("last.xml").Title);

            // Deleting first keeps CREATE TABLE from failing on a second run, and Pooling=False
            // lets the file really close before AccessHelper opens it.
            File.Delete("example.mdb");
            using (var conn = new SqliteConnection("Data Source=example.mdb;Pooling=False"))
            {
                conn.Open();
                new SqliteCommand("CREATE TABLE city(name TEXT, people INTEGER); INSERT INTO city VALUES ('Oslo', 709000), ('Bergen', 291000), ('Tromso', 78000);", conn).ExecuteNonQuery();
            }
            // Only Oslo and Bergen pass the filter, because Tromso's 78000 is below 100000.
            foreach (DataRow row in AccessHelper.SelectDataTable("SELECT name, people FROM city WHERE people > 100000", "/example.mdb", "").Rows)
                Console.WriteLine("access row: " + row["name"] + " " + row["people"]);

            // SQL Server: ConnstrUser in App.config.
            DataFactory.ExecuteNonQuerySql("DROP TABLE IF EXISTS fruit; CREATE TABLE fruit(name TEXT, price REAL)");
            Console.WriteLine("inserted: " + DataFactory.ExecuteNonQuerySql("INSERT INTO fruit VALUES ('apple', 1.5), ('pear', 2.25), ('plum', 0.5)"));
            foreach (DataRow row in DataFactory.GetDataTableSql("SELECT name, price FROM fruit ORDER BY name").Rows)
                Console.WriteLine("sql row: " + row["name"] + " " + row["price"]);
            // This prints 1 and sets pear to 3, so the count prints 3 and pear's price prints 3.
            Console.WriteLine("updated: " + DataFactory.ExecuteNonQuerySql("UPDATE fruit SET price = 3 WHERE name = 'pear'"));
            Console.WriteLine("count: " + DataFactory.ExecuteScalar("SELECT COUNT(*) FROM fruit"));
            Console.WriteLine("price of pear: " + DataFactory.ExecuteScalar("fruit", "name", "pear", "price"));
            DataFactory.ExecuteNonQuerySql("CREATE PROCEDURE cheaper @max int AS SELECT name FROM fruit WHERE price < @max ORDER BY name");
            // With pear now at 3, only apple and plum fall below @max = 2.
            foreach (DataRow row in DataFactory.GetDataTableProc("cheaper", new List<SqlParameter> { new SqlParameter("@max", 2) }).Rows)
                Console.WriteLine("cheaper than 2: " + row["name"]);
        }
    }
}
