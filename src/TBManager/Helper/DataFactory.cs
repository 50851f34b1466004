#region using

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

#endregion

namespace TBManager.Helper
{
    /// <summary>
    /// All state is held in static fields, one set per thread, so calls made at the same time do
    /// not share them. Each public method replaces the connection and command with new ones.
    /// </summary>
    public class DataFactory
    {

        #region 私有变量
        [ThreadStatic]
        private static SqlConnection _conn = null;
        [ThreadStatic]
        private static SqlCommand _cmd = null;
        [ThreadStatic]
        private static SqlDataAdapter _adp = null;
        [ThreadStatic]
        private static DataSet _ds = null;
        //只进流
        private static SqlDataReader _reader = null;
        #endregion

        #region 获取连接实例

        /// <summary>
        /// 获取一个新的连接实例
        /// </summary>
        private static void getSqlDbConn()
        {
            //取数据库连接字符串
            string connStr = ConfigurationManager.ConnectionStrings["ConnstrUser"].ConnectionString;
            // A new connection is created on every call, so it is always closed here and always
            // gets opened.
            _conn = new SqlConnection(connStr);
            if (_conn.State == ConnectionState.Closed)
            {
                _conn.Open();
            }
        }

        /// <summary>
        /// 获取一个新的命令实例
        /// </summary>
        private static void getSqlDbCmd()
        {
            _cmd = new SqlCommand();
            // The connection must exist before the command can be bound to it.
            getSqlDbConn();
            _cmd.Connection = _conn;
        }
        #endregion

        #region SQL命令操作

        /// <summary>
        /// 执行sql语句，返回查询结果集DataTable
        /// 不能执行Insert、Update、Delete语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>DataTable</returns>
        public static DataTable GetDataTableSql(string sql)
        {
            // Any exception is passed on to the caller, so a failed query is not taken for one
            // that returned no rows.
            try
            {
                getSqlDbCmd();
                _ds = new DataSet();
                // The adapter is built from the SQL text and _conn, not from _cmd; the command
                // created above is only disposed.
                _adp = new SqlDataAdapter(sql, _conn);
                _adp.Fill(_ds);
                // Only the first result set is returned. A statement with no result set makes this
                // throw.
                return _ds.Tables[0];
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }
        }

        /// <summary>
        /// 执行sql语句，返回影响的行数
        /// 可执行Delete、Update、Insert语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>行数</returns>
        public static int ExecuteNonQuerySql(string sql)
        {
            try
            {
                getSqlDbCmd();
                _cmd.CommandText = sql;
                return _cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                // -1 is what ExecuteNonQuery returns for statements that report no affected row
                // count, so a failure is passed on instead.
                throw;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }
        }

        /// <summary>
        /// 执行sql语句，返回结果集中的第一行第一列
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>每行每列的值</returns>
        public static object ExecuteScalar(string sql)
        {
            try
            {
                getSqlDbCmd();
                _cmd.CommandText = sql;
                return _cmd.ExecuteScalar();
            }
            catch (Exception e)
            {
                // A null result means no rows, so an error is passed on. A NULL first cell comes
                // back as DBNull.Value, not null.
                throw;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }
        }

        /// <summary>
        /// 执行自定义的查询语句，返回第一行首列的值。
        /// </summary>
        /// <param name="tableName">表名</param>
        /// <param name="columnName">列名</param>
        /// <param name="value">值</param>
        /// <param name="resultName">返回值的列名</param>
        /// <returns>返回第一行首列的值。</returns>
        public static string ExecuteScalar(string tableName, string columnName, string value, string resultName)
        {
            // Only the value is sent as a parameter. The table and column names are inserted as
            // given, so they must be valid identifiers.
            string sql = "SELECT {0} FROM {1} WHERE {2} = @value";
            sql = string.Format(sql, resultName, tableName, columnName);
            try
            {
                getSqlDbCmd();
                _cmd.CommandText = sql;
                // A null value is sent as an empty string, so it never matches a NULL column.
                _cmd.Parameters.AddWithValue("@value", value ?? "");
                object obj = _cmd.ExecuteScalar();
                // A missing row ends in an empty string; an exception is passed on.
                if (obj != null)
                {
                    return obj.ToString();
                }
                else
                {
                    return "";
                }
            }
            catch (Exception e)
            {
                throw;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }
        }

        /// <summary>
        /// 执行sql语句，返回结果集DataSet
        /// 可执行任意语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns>DataSet</returns>
        public static DataSet ExecuteSql(string sql)
        {
            try
            {
                getSqlDbCmd();
                _cmd.CommandText = sql;
                _adp = new SqlDataAdapter(_cmd);
                DataSet ds = new DataSet();
                _adp.Fill(ds);
                _adp.Dispose();
                return ds;
            }
            catch (Exception e)
            {
                return null;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }

        }
        #endregion

        #region 存储过程操作
        /// <summary>
        /// 执行存储过程，返回结果集DataTable
        /// </summary>
        /// <param name="proc">存储过程名字</param>
        /// <returns>DataTable</returns>
        public static DataTable GetDataTableProc(string proc)
        {
            try
            {
                getSqlDbCmd();
                _adp = new SqlDataAdapter();
                _ds = new DataSet();
                // Without this, the procedure name would run as plain SQL text.
                _cmd.CommandType = CommandType.StoredProcedure;
                _cmd.CommandText = proc;
                _adp.SelectCommand = _cmd;
                _adp.Fill(_ds);
                return _ds.Tables[0];
            }
            catch (Exception e)
            {
                // This overload passes an error on, but the overload with parameters returns null.
                // Callers must handle both.
                throw;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }

        }

        public static DataTable GetDataTableProc(string proc, List<SqlParameter> pc)
        {
            try
            {
                getSqlDbCmd();
                _adp = new SqlDataAdapter();
                _ds = new DataSet();
                _cmd.CommandType = System.Data.CommandType.StoredProcedure;
                _cmd.CommandText = proc;
                // Pass null for pc when the procedure takes no parameters. The given SqlParameter
                // objects are added to this command as they are.
                _cmd.Parameters.Clear();
                if (pc != null)
                {
                    foreach (var sp in pc)
                    {
                        _cmd.Parameters.Add(sp);
                    }
                }
                _adp.SelectCommand = _cmd;
                _adp.Fill(_ds);
                return _ds.Tables[0];
            }
            catch (Exception e)
            {
                return null;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }

        }

        public static DataSet GetDataSetProc(string proc, List<SqlParameter> pc)
        {
            try
            {
                getSqlDbCmd();
                _adp = new SqlDataAdapter();
                _ds = new DataSet();
                _cmd.CommandType = System.Data.CommandType.StoredProcedure;
                _cmd.CommandText = proc;
                _cmd.Parameters.Clear();
                if (pc != null)
                {
                    foreach (var sp in pc)
                    {
                        _cmd.Parameters.Add(sp);
                    }
                }
                _adp.SelectCommand = _cmd;
                _adp.Fill(_ds);
                // All result sets are returned, unlike GetDataTableProc, which keeps only the
                // first.
                return _ds;
            }
            catch (Exception e)
            {
                return null;
            }
            finally
            {
                _cmd.Dispose();
                if (_conn.State == ConnectionState.Open)
                {
                    _conn.Close();
                }
                _conn.Dispose();
            }
        }

        #endregion
    }
}
