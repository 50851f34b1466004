/*
 * Runs DataFactory against the TdsServer in this program, which executes the SQL with SQLite.
 * SqlServerFixture starts that server on port 14331 over a fresh server.db and creates the fruit
 * table and two procedures. xUnit builds the fixture once, before any DataFactoryTests test. The
 * tests only read the data or write it back unchanged, so their order does not matter. Integers
 * come back as long and text as string because the server sends only 8-byte integers, doubles and
 * NVARCHAR.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using SqlServer;
using TBManager.Helper;
using Xunit;

namespace Tests
{
    public class SqlServerFixture
    {
        public SqlServerFixture()
        {
            string file = Path.Combine(AppContext.BaseDirectory, "server.db");
            File.Delete(file);
            new TdsServer(14331, file); // the port in App.config's ConnstrUser
            DataFactory.ExecuteNonQuerySql("CREATE TABLE fruit(name TEXT, price REAL); INSERT INTO fruit VALUES ('apple', 1.5), ('pear', 2), ('plum', 0.5)");
            DataFactory.ExecuteNonQuerySql("CREATE PROCEDURE allFruit AS SELECT name FROM fruit ORDER BY name");
            DataFactory.ExecuteNonQuerySql("CREATE PROCEDURE cheaper @max int AS SELECT name FROM fruit WHERE price < @max ORDER BY name; SELECT COUNT(*) FROM fruit");
        }
    }

    public class DataFactoryTests : IClassFixture<SqlServerFixture>
    {
        private static List<SqlParameter> Max(int max) => new List<SqlParameter> { new SqlParameter("@max", max) };

        private static string[] Names(DataTable table)
        {
            var names = new List<string>();
            foreach (DataRow row in table.Rows)
                names.Add((string)row["name"]);
            return names.ToArray();
        }

        [Fact]
        public void GetDataTableSqlReturnsRows()
        {
            Assert.Equal(new[] { "apple", "pear", "plum" }, Names(DataFactory.GetDataTableSql("SELECT name, price FROM fruit ORDER BY name")));
        }

        [Fact]
        public void ExecuteNonQuerySqlReturnsRowsAffected()
        {
            // Apple at 1.5 and pear at 2 match and plum at 0.5 does not, while price = price
            // leaves the data as it was for the other tests.
            Assert.Equal(2, DataFactory.ExecuteNonQuerySql("UPDATE fruit SET price = price WHERE price > 1"));
        }

        [Fact]
        public void ExecuteScalarReturnsFirstValue()
        {
            Assert.Equal(3L, DataFactory.ExecuteScalar("SELECT COUNT(*) FROM fruit"));
            Assert.Equal("0.5", DataFactory.ExecuteScalar("fruit", "name", "plum", "price"));
            // The four-argument form is expected to give the value as text, and an empty string
            // when no row matches.
            Assert.Equal("", DataFactory.ExecuteScalar("fruit", "name", "kiwi", "price"));
            // calls at the same time, as in a web application, each get their own answer
            var values = new object[50];
            // Fifty parallel calls each select their own index, so a reply given to the wrong
            // caller would show up as a mismatch.
            Parallel.For(0, values.Length, i => values[i] = DataFactory.ExecuteScalar("SELECT " + i));
            for (int i = 0; i < values.Length; i++)
                Assert.Equal((long)i, values[i]);
        }

        [Fact]
        public void ExecuteSqlReturnsEveryResultSet()
        {
            DataSet ds = DataFactory.ExecuteSql("SELECT name FROM fruit WHERE price > 1 ORDER BY name; SELECT COUNT(*) AS n FROM fruit");
            Assert.Equal(new[] { "apple", "pear" }, Names(ds.Tables[0]));
            Assert.Equal(3L, ds.Tables[1].Rows[0]["n"]);
        }

        [Fact]
        public void StoredProceduresReturnTheirResults()
        {
            Assert.Equal(new[] { "apple", "pear", "plum" }, Names(DataFactory.GetDataTableProc("allFruit")));
            // The cheaper procedure uses price < @max, so pear at exactly 2 is left out. With 1,
            // only plum remains, and the procedure's second SELECT gives the count as a second
            // table.
            Assert.Equal(new[] { "apple", "plum" }, Names(DataFactory.GetDataTableProc("cheaper", Max(2))));
            DataSet ds = DataFactory.GetDataSetProc("cheaper", Max(1));
            Assert.Equal(new[] { "plum" }, Names(ds.Tables[0]));
            Assert.Equal(3L, ds.Tables[1].Rows[0][0]);
        }

        [Fact]
        public void FailuresGiveTheDocumentedAnswers()
        {
            Assert.Throws<SqlException>(() => DataFactory.GetDataTableSql("SELECT * FROM nothing"));
            Assert.Throws<SqlException>(() => DataFactory.ExecuteNonQuerySql("DELETE FROM nothing"));
            Assert.Throws<SqlException>(() => DataFactory.ExecuteScalar("SELECT * FROM nothing"));
            Assert.Throws<SqlException>(() => DataFactory.ExecuteScalar("nothing", "name", "plum", "price"));
            // ExecuteSql gives null rather than throwing, and the static _conn, read by
            // reflection, must be closed again after the failures.
            Assert.Null(DataFactory.ExecuteSql("SELECT * FROM nothing"));
            var conn = (SqlConnection)typeof(DataFactory).GetField("_conn", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(ConnectionState.Closed, conn.State);
            // Without a parameter list the call throws, while passing null explicitly is expected
            // to return null, as is GetDataSetProc with null.
            Assert.Throws<SqlException>(() => DataFactory.GetDataTableProc("nothing"));
            Assert.Null(DataFactory.GetDataTableProc("nothing", null));
            Assert.Null(DataFactory.GetDataSetProc("nothing", null));
        }
    }
}
