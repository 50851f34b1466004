using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Microsoft.Data.Sqlite;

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

            File.Delete("example.mdb");
            using (var conn = new SqliteConnection("Data Source=example.mdb;Pooling=False"))
            {
                conn.Open();
                new SqliteCommand("CREATE TABLE city(name TEXT, people INTEGER); INSERT INTO city VALUES ('Oslo', 709000), ('Bergen', 291000), ('Tromso', 78000);", conn).ExecuteNonQuery();
            }
            foreach (System.Data.DataRow row in AccessHelper.SelectDataTable("SELECT name, people FROM city WHERE people > 100000", "/example.mdb", "").Rows)
                Console.WriteLine("access row: " + row["name"] + " " + row["people"]);
        }
    }
}
