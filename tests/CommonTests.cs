/*
 * Checks LocalCacheFactoy and AccessHelper through files next to the test binaries. The cache
 * tests pass bare file names and handle the matching files under
 * AppDomain.CurrentDomain.BaseDirectory, so they expect the factory to resolve names there. The
 * AccessHelper tests build an SQLite file in the working directory and pass it with a leading
 * slash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Common;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Tests
{
    public class Item
    {
        public int Id;
        public string Name;
    }

    public class LocalCacheFactoyTests
    {
        /// <summary>
        /// Deleting a file that does not exist is not an error, so Fresh also works on a first run
        /// and returns the bare name for the factory to resolve.
        /// </summary>
        private static string Fresh(string name)
        {
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
            return name;
        }

        [Fact]
        public void ListRoundTripAndShorterListReplacesLonger()
        {
            string path = Fresh("list.xml");
            LocalCacheFactoy.ListToFile(path, new List<Item> { new Item { Id = 1, Name = "a" }, new Item { Id = 2, Name = "b" }, new Item { Id = 3, Name = "c" } });
            Assert.Equal(new[] { "a", "b", "c" }, LocalCacheFactoy.ListFromFile<Item>(path).ConvertAll(i => i.Name));

            // Writing one item over three checks that nothing of the longer list survives: exactly
            // one item, Id 9, must come back.
            LocalCacheFactoy.ListToFile(path, new List<Item> { new Item { Id = 9, Name = "z" } });
            List<Item> read = LocalCacheFactoy.ListFromFile<Item>(path);
            Assert.Equal(9, Assert.Single(read).Id);
        }

        [Fact]
        public void ListFromMissingOrEmptyFileThrows()
        {
            Assert.Throws<FileNotFoundException>(() => LocalCacheFactoy.ListFromFile<Item>(Fresh("none.xml")));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "empty.xml"), "");
            // An empty file is expected to fail as unreadable XML with InvalidOperationException,
            // unlike a missing one.
            Assert.Throws<InvalidOperationException>(() => LocalCacheFactoy.ListFromFile<Item>("empty.xml"));
        }

        [Fact]
        public void ObjectRoundTrip()
        {
            string path = Fresh("object.xml");
            LocalCacheFactoy.ToFile(path, new Item { Id = 7, Name = "seven" });
            Item read = LocalCacheFactoy.FromFile<Item>(path);
            Assert.Equal(7, read.Id);
            Assert.Equal("seven", read.Name);
        }

        [Fact]
        public void ObjectFromMissingFileIsDefaultAndCreatesTheFile()
        {
            string path = Fresh("missing.xml");
            // Unlike ListFromFile, FromFile on a missing file returns null for a class type and
            // leaves a file behind.
            Assert.Null(LocalCacheFactoy.FromFile<Item>(path));
            Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path)));
        }
    }

    public class AccessHelperTests
    {
        [Fact]
        public void SelectsRowsFromDatabaseUnderWorkingDirectory()
        {
            string file = Path.Combine(Environment.CurrentDirectory, "access.mdb");
            File.Delete(file);
            // Pooling=False closes the file when the block ends, so nothing is still holding it
            // when AccessHelper opens it.
            using (var conn = new SqliteConnection("Data Source=" + file + ";Pooling=False"))
            {
                conn.Open();
                new SqliteCommand("CREATE TABLE people(id INTEGER, name TEXT); INSERT INTO people VALUES (1, 'Ann'), (2, 'Bob'), (3, 'Cy');", conn).ExecuteNonQuery();
            }

            var table = AccessHelper.SelectDataTable("SELECT name FROM people WHERE id > 1 ORDER BY id", "/access.mdb", "secret");

            Assert.Equal(2, table.Rows.Count);
            Assert.Equal("Bob", table.Rows[0]["name"]);
            Assert.Equal("Cy", table.Rows[1]["name"]);
        }

        [Fact]
        public void MissingDatabaseFileThrows()
        {
            // The OleDb connection opens in ReadWrite mode, so a missing file raises
            // SqliteException and no empty database is created.
            Assert.Throws<SqliteException>(() => AccessHelper.SelectDataTable("SELECT 1", "/no-such.mdb", ""));
            Assert.False(File.Exists(Path.Combine(Environment.CurrentDirectory, "no-such.mdb")));
        }
    }
}
