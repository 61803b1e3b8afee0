/*
 * Static helpers for the gateway's SQL Server access. Each call opens its own SqlConnection and
 * picks the connection string from a schema token. Values are bound by position, and any exception
 * becomes a message in strErr plus a marker result. DbSqlClsParam stores the three strings, and
 * GetConnect falls back to the station's strings while a stored field is still null. Callers test
 * for a null table or a negative count and then read strErr.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using Agas_Common.Shares;

namespace Agas_DbSqlLib
{
    /// <summary>
    /// The three connections of the gateway (Config.xml: DataInfoMD, DataInfoCHXD, DataInfoBRIRADEX), chosen by the
    /// schema token "MD", "CHXD" or "KTMS". Values go as parameters @p0, @p1, ... On error strErr gets the message
    /// and the call returns null / -999.
    /// </summary>
    public static class DbSqlCls
    {
        /// <summary>
        /// These stay null until DbSqlClsParam assigns them, and GetConnect treats a null here as
        /// "use the station's string".
        /// </summary>
        public static string strConnectMD, strConnectCHXD, strConnectKTMS;

        public static void DbSqlClsParam(string strConMD, string strConCHXD, string strConKTMS)
        {
            strConnectMD = strConMD;
            strConnectCHXD = strConCHXD;
            strConnectKTMS = strConKTMS;
        }

        /// <summary>
        /// The token is trimmed and upper-cased, so " chxd " selects CHXD. Null, empty, "MD" and
        /// any unknown token all fall to the MD string.
        /// </summary>
        public static string GetConnect(string strSchema)
        {
            // Before Start hands the strings over (the start event in OnStart), the station's own ones are used.
            switch ((strSchema ?? "").Trim().ToUpper())
            {
                case "CHXD": return strConnectCHXD ?? GloValue.Station.strConnectCHXD;
                case "KTMS": return strConnectKTMS ?? GloValue.Station.strConnectKTMS;
                default: return strConnectMD ?? GloValue.Station.strConnectMD;
            }
        }

        static SqlCommand NewCommand(SqlConnection con, string strSql, object[] para)
        {
            SqlCommand cmd = new SqlCommand(strSql, con);
            for (int i = 0; para != null && i < para.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, para[i] ?? DBNull.Value);
            }
            return cmd;
        }

        public static DataTable ExecuteReader(string strSchema, string strSql, ref string strErr, params object[] para)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(GetConnect(strSchema)))
                {
                    con.Open();
                    DataTable dt = new DataTable();
                    using (SqlDataReader reader = NewCommand(con, strSql, para).ExecuteReader())
                    {
                        // Load reads every row before the reader and the connection are disposed,
                        // so the returned table stays usable after the connection has closed.
                        dt.Load(reader);
                    }
                    strErr = "";
                    return dt;
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return null;
            }
        }

        public static int ExecuteNonQuery(string strSchema, string strSql, ref string strErr, params object[] para)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(GetConnect(strSchema)))
                {
                    con.Open();
                    strErr = "";
                    // -999 is kept apart from the -1 that SqlCommand.ExecuteNonQuery returns for
                    // statements that report no affected rows. If execution throws, the catch
                    // overwrites the cleared strErr.
                    return NewCommand(con, strSql, para).ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return -999;
            }
        }

        /// <summary>Runs the statements in one transaction; the number that ran, or -999 (all rolled back).</summary>
        public static int ExecuteNonQueryTrans(string strSchema, string[] strSql, ref string strErr)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(GetConnect(strSchema)))
                {
                    con.Open();
                    using (SqlTransaction trans = con.BeginTransaction())
                    {
                        try
                        {
                            int n = 0;
                            foreach (string strOne in strSql)
                            {
                                // These statements carry no parameters, so any values must already
                                // be inside the SQL text. Each command must be tied to the
                                // transaction, because a command on a connection with a pending
                                // local transaction throws without it.
                                SqlCommand cmd = NewCommand(con, strOne, null);
                                cmd.Transaction = trans;
                                cmd.ExecuteNonQuery();
                                // n counts statements, not rows, so on success it equals
                                // strSql.Length. An empty array commits nothing and returns 0.
                                n++;
                            }
                            trans.Commit();
                            strErr = "";
                            return n;
                        }
                        catch
                        {
                            // The batch is rolled back first, then the exception is rethrown so
                            // the outer catch records the message and returns -999 with none of
                            // the statements kept.
                            trans.Rollback();
                            throw;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                strErr = ex.Message;
                return -999;
            }
        }
    }
}
