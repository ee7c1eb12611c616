/*
 * Runs raw SQL against SQL Server. A new connection is opened per call and disposed at the end of
 * that call.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace SoldaTro
{
    /// <summary>
    /// SQL Server 存取，連接字串取 App.config connectionStrings 的 "DBConnection"
    /// </summary>
    public static class DBHelper
    {
        /// <summary>
        /// If the "DBConnection" entry is absent, the indexer yields null and this throws
        /// NullReferenceException.
        /// </summary>
        private static string ConnectionString => ConfigurationManager.ConnectionStrings["DBConnection"].ConnectionString;

        public static int ExcuteSQL(string sql)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                // Returns the number of rows affected.
                return cmd.ExecuteNonQuery();
            }
        }

        public static DataTable GetTable(string sql)
        {
            DataTable tb = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(sql, ConnectionString))
            {
                // Fill opens and closes the connection by itself, so no Open call is needed.
                da.Fill(tb);
            }
            return tb;
        }
    }
}
