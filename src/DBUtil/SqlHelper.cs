/*
 * Builds a SQL Server connection string from appSettings keys and runs commands against it through
 * ADO.NET. Each public method opens its own SqlConnection from the static conStr and builds its
 * command through GetCommand. All except the two reader methods close the connection before
 * returning. The reader methods leave the connection open until the caller closes the returned
 * reader. conStr is shared by every call, so SetConnectString or ReReadConfigStr change it for all
 * calls made afterwards. Errors are rethrown after cleanup, except in TestConnection, which turns
 * any failure into false.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;

namespace Quadadex.Util.DBUtil
{
    public class SqlHelper
    {
        /// <summary>
        /// Set once, when the class is first used, and read again by every call that opens a
        /// connection; it is public, so any code can replace it between calls.
        /// </summary>
        public static string conStr = GetConnectString();

        public static void ReReadConfigStr()
        {
            conStr = GetConnectString();
        }

        /// <summary>
        /// When the "Integrated Security" setting is exactly "0", the Windows-authentication form
        /// is returned. Any other value, including a missing key, selects the User ID/Password
        /// form. A missing key for any other setting is formatted as empty text, because
        /// string.Format writes a null argument as nothing.
        /// </summary>
        public static string GetConnectString()
        {
            string strTmp = ConfigurationManager.AppSettings["Integrated Security"];
            if (strTmp != null && strTmp == "0")
                return string.Format("Data Source={0};Initial Catalog={1};Integrated Security=True",
                                ConfigurationManager.AppSettings["Data Source"], ConfigurationManager.AppSettings["initial catalog"]);
            else
                return string.Format("Data Source={0};initial catalog={1};User ID={2};Password={3} ",
                        ConfigurationManager.AppSettings["Data Source"], ConfigurationManager.AppSettings["initial catalog"],
                        ConfigurationManager.AppSettings["User ID"], ConfigurationManager.AppSettings["Password"]);
        }

        public static void SetConnectString(string value)
        {
            conStr = value;
        }

        /// <summary>
        /// Returns true only if Open succeeds on the current conStr. Any exception, including a
        /// malformed connection string rejected by the SqlConnection constructor, is swallowed and
        /// gives false.
        /// </summary>
        public static bool TestConnection()
        {
            SqlConnection conn = null;
            bool result = false;
            try
            {
                conn = new SqlConnection(conStr);
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                conn.Close();
                result = true;
            }
            catch{}
            finally
            {
                // Closing an already closed connection is allowed, so this also covers the paths
                // where Close above already ran or Open failed.
                if (conn != null)
                    conn.Close();
            }
            return result;
        }

        /// <summary>
        /// 建立command对象
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="con">连接字符串</param>
        /// <param name="type">CommandType</param>
        /// <param name="parms">SqlParameter</param>
        /// <returns></returns>
        private static SqlCommand GetCommand(string strSql, SqlConnection con, CommandType type, params SqlParameter[] parms)
        {
            // The command is only bound to the connection here. Every caller opens the connection
            // itself before executing, either before or after this call.
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = con;
            cmd.CommandType = type;
            cmd.CommandText = strSql;
            // 120 seconds, applied to every command built by this class.
            cmd.CommandTimeout = 120;
            // parms is null only when a caller passes null explicitly; with no extra arguments it
            // is an empty array and AddRange adds nothing.
            if (parms != null)
            {
                cmd.Parameters.AddRange(parms);
            }
            return cmd;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        /// <param name="dad"></param>
        /// <param name="cmd"></param>
        /// <param name="con"></param>
        private static void DisposeResources(SqlDataAdapter dad, SqlCommand cmd, SqlConnection con)
        {
            // Each argument may be null. The connection is closed but not disposed.
            if (dad != null)
                dad.Dispose();
            if (cmd != null)
                cmd.Dispose();
            if (con != null)
                con.Close();
        }

        /// <summary>
        /// 执行操作(增删改)
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="type">CommandType</param>
        /// <param name="parms">SqlParameter</param>
        /// <returns>影响行数</returns>
        public static int ExecuteNonQuery(CommandType type, string strSql, params SqlParameter[] parms)
        {
            // A null or empty statement returns 0 without opening a connection.
            if (string.IsNullOrEmpty(strSql))
                return 0;
            SqlConnection con = null;
            SqlCommand cmd = null;
            SqlTransaction tran = null;
            int result = 0;    //操作的记录
            try
            {
                con = new SqlConnection(conStr);
                cmd = GetCommand(strSql, con, type, parms);
                if (con.State != ConnectionState.Open)
                    con.Open();
                // The transaction can only begin after Open. The command must be enlisted on the
                // next line, because SqlClient refuses to execute a command on a connection that
                // has a pending local transaction unless the command's Transaction is set.
                tran = con.BeginTransaction();
                cmd.Transaction = tran;
                // Rows affected; SqlClient reports -1 when no row count is produced, for example
                // under SET NOCOUNT ON.
                result = cmd.ExecuteNonQuery();
                tran.Commit();
            }
            catch (Exception ex)
            {
                // tran is still null when the failure happened before BeginTransaction, for
                // example when Open throws, so there is nothing to roll back.
                if (tran != null)
                    tran.Rollback();
                throw ex;
            }
            finally
            {
                DisposeResources(null, cmd, con);
            }
            return result;
        }

        /// <summary>
        /// 返回DataReader
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="type">CommandType</param>
        /// <param name="parms">SqlParameter</param>
        /// <returns>DataReader</returns>
        public static SqlDataReader GetReader(CommandType type, string strSql, params SqlParameter[] parms)
        {
            // The caller owns the returned reader and must close or dispose it to release the
            // connection.
            SqlConnection con = null;
            SqlCommand cmd = null;
            try
            {
                con = new SqlConnection(conStr);
                cmd = GetCommand(strSql, con, type, parms);
                if (con.State != ConnectionState.Open)
                    con.Open();
                // CloseConnection ties the connection to the reader: it stays open after this
                // method returns and closes when the reader is closed.
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                // No reader was returned to close the connection, so it is closed here.
                DisposeResources(null, cmd, con);
                throw ex;
            }
        }

        /// <summary>
        /// 执行操作(增删改)
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="type">CommandType</param>
        /// <param name="parms">SqlParameter</param>
        /// <returns>操作的函数 </returns>
        public static int ExecuteNonQueryNoTran(CommandType type, string strSql, params SqlParameter[] parms)
        {
            // Like ExecuteNonQuery, but without a transaction from this class. Statements of a
            // batch that ran before a failure are kept. A null or empty statement is not screened
            // out and reaches SqlClient.
            SqlConnection con = null;
            SqlCommand cmd = null;
            int result = 0;    //操作的记录
            try
            {
                con = new SqlConnection(conStr);
                cmd = GetCommand(strSql, con, type, parms);
                if (con.State != ConnectionState.Open)
                    con.Open();
                result = cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                DisposeResources(null, cmd, con);
            }
            return result;
        }

        /// <summary>
        /// 执行单一操作SQL语句
        /// </summary>
        /// <param name="strSql">SQL语句</param>
        /// <param name="type">CommandType</param>
        /// <param name="parms">SqlParameter</param>
        /// <returns>返回结果对象</returns>
        public static object ExecuteScalar(string strSql, CommandType type, params SqlParameter[] parms)
        {
            SqlConnection con = null;
            SqlCommand cmd = null;
            object result = null;    //操作的记录
            try
            {
                con = new SqlConnection(conStr);
                if (con.State != ConnectionState.Open)
                    con.Open();
                cmd = GetCommand(strSql, con, type, parms);
                // First column of the first row; null when there are no rows, DBNull.Value when
                // that value is SQL NULL.
                result = cmd.ExecuteScalar();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Detaches the caller's SqlParameter objects from this command. A parameter can
                // belong to only one collection at a time, so this lets the same objects be passed
                // to a later call.
                if (cmd != null)
                    cmd.Parameters.Clear();
                DisposeResources(null, cmd, con);
            }
            return result;
        }

        /// <summary>
        /// 执行SQL语句返回DataSet
        /// </summary>
        /// <param name="strSql">sql语句</param>
        /// <param name="type">CommandType</param>
        /// <param name="tbName">取名</param>
        /// <param name="parms">SqlParameter</param>
        /// <returns>DataSet</returns>
        public static DataSet GetDataSet(CommandType type, string strSql, string tbName, params SqlParameter[] parms)
        {
            SqlConnection con = null;
            SqlCommand cmd = null;
            DataSet ds = new DataSet();
            SqlDataAdapter dad = null;
            try
            {
                con = new SqlConnection(conStr);
                // Because the connection is already open, Fill leaves it open, and
                // DisposeResources closes it.
                if (con.State != ConnectionState.Open)
                    con.Open();
                cmd = GetCommand(strSql, con, type, parms);
                dad = new SqlDataAdapter(cmd);
                // The first result set goes into a table named tbName. Further result sets of a
                // batch are named tbName1, tbName2 and so on.
                dad.Fill(ds, tbName);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                DisposeResources(dad, cmd, con);
            }
            return ds;
        }

        /// <summary>
        ///  执行SQL语句返回DataSet
        /// </summary>
        /// <param name="strSql">Sql语句</param>
        /// <param name="tbName">取名</param>
        /// <param name="parms">SqlParameter</param>
        /// <returns>DataSet</returns>
        public static DataSet GetDataSet(string strSql, string tbName, params SqlParameter[] parms)
        {
            // Shortcut for plain SQL text.
            return GetDataSet(CommandType.Text, strSql, tbName, parms);
        }

        /// <summary>
        /// 用于返回带有相应类型状态的存储过程
        /// </summary>
        /// <param name="cmdType">CommandType</param>
        /// <param name="sqlOrProcName">存储过程或SQL语句</param>
        /// <param name="parameters">参数SqlParameter</param>
        /// <returns>存储过程返回的int状态</returns>
        public static int GetReturnValueByProc(CommandType cmdType, string sqlOrProcName, params SqlParameter[] parameters)
        {
            // The using block disposes the connection whether the call returns or throws.
            using (SqlConnection conn = new SqlConnection(conStr))
            {
                conn.Open();
                SqlCommand cmd = GetCommand(sqlOrProcName, conn, cmdType, parameters);
                // Added after the caller's parameters; for a stored procedure it receives the
                // RETURN status.
                SqlParameter returnParam = cmd.Parameters.Add("returnValue", SqlDbType.Int, 4);
                returnParam.Direction = ParameterDirection.ReturnValue;
                cmd.ExecuteNonQuery();
                // The cast requires Value to hold an int after execution.
                return (int)returnParam.Value;
            }
        }

        /// <summary>
        /// 执行SQL 语句返回一个DataReader 对象
        /// </summary>
        /// <param name="type">CommandType</param>
        /// <param name="strSql">sql语句</param>
        /// <param name="parameters">SqlParameter</param>
        /// <returns>DataReader对象</returns>
        public static SqlDataReader GetRader(CommandType type, string strSql, params SqlParameter[] parameters)
        {
            // Same contract as GetReader, except that the connection is opened before the command
            // is built.
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(conStr);
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                cmd = GetCommand(strSql, conn, type, parameters);
                // As in GetReader, closing the returned reader closes the connection.
                return cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch (Exception ex)
            {
                DisposeResources(null, cmd, conn);
                throw ex;
            }
        }

    }
}
