/*
 * Runs one SQL query against a password-protected Access database file under the process's working
 * directory. It returns the rows as a DataTable, and each call opens and disposes its own
 * connection.
 */
using System;
using System.Data.OleDb;
using System.Data;

namespace Common
{
    public class AccessHelper
    {
        /// <summary>
        /// Read once when the class is first used, so later changes to the current directory are
        /// not seen.
        /// </summary>
        private static string workingDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// 查询结果封装成DataTable类型
        /// </summary>
        /// <param name="sql">查询语句</param>
        /// <param name="db">Access数据库映射路径</param>
        /// <param name="password">数据库密码</param>
        /// <returns>DataTable类型</returns>
        public static DataTable SelectDataTable(string sql, string db, string password)
        {
            // db is appended with no separator, so it must start with one, for example
            // "\data.mdb".
            OleDbConnection conn = new OleDbConnection("provider=Microsoft.Jet.OLEDB.4.0;data source=" + workingDirectory + db + ";jet oledb:database password=" + password);
            //创建数据库连接
            try
            {
                conn.Open();
                OleDbDataAdapter da = new OleDbDataAdapter(sql, conn);
                DataTable dataTable = new DataTable();
                da.Fill(dataTable);
                return dataTable;
            }
            finally
            {
                //关闭数据库连接
                conn.Dispose();
            }
        }
    }
}
