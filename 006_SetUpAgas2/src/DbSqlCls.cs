using System;
using System.Data.SqlClient;

namespace AddOnCommon
{
    /// <summary>
    /// SQL helper shared by 001 AddONTools and 006 SetUp_Agas2 (this one source file is compiled
    /// into both). strExMsg is left as the caller set it ("") on success; on error it holds the
    /// error text and the return value is -999. Otherwise the return value is the rows affected by
    /// the last statement run, or -99 if none ran.
    /// </summary>
    public class DbSqlCls
    {
        /// <summary>
        /// Runs the statements in order on one connection without a transaction (CREATE DATABASE
        /// is refused inside one) and stops at the first error.
        /// </summary>
        public int ExecuteNonQuery(string[] SQLs, string strCon, ref string strExMsg)
        {
            return Execute(SQLs, strCon, false, ref strExMsg);
        }

        public int ExecuteNonQuery(string SQL, string strCon, ref string strExMsg)
        {
            return Execute(new string[] { SQL }, strCon, false, ref strExMsg);
        }

        /// <summary>
        /// Runs the statements in one transaction: commits after the last one, rolls back on error.
        /// </summary>
        public int ExecuteNonQueryTrans(string[] SQLs, string strCon, ref string strExMsg)
        {
            return Execute(SQLs, strCon, true, ref strExMsg);
        }

        public int ExecuteNonQueryTrans(string SQL, string strCon, ref string strExMsg)
        {
            return Execute(new string[] { SQL }, strCon, true, ref strExMsg);
        }

        int Execute(string[] SQLs, string strCon, bool bTrans, ref string strExMsg)
        {
            int rs = -99;
            try
            {
                using (SqlConnection connection = new SqlConnection(strCon))
                {
                    connection.Open();
                    SqlTransaction transaction = bTrans ? connection.BeginTransaction() : null;
                    try
                    {
                        SqlCommand cmd = new SqlCommand("", connection, transaction);
                        for (int i = 0; i < SQLs.Length; i++)
                        {
                            cmd.CommandText = SQLs[i];
                            rs = cmd.ExecuteNonQuery();
                        }
                        if (transaction != null) transaction.Commit();
                    }
                    catch
                    {
                        if (transaction != null) transaction.Rollback();
                        throw;
                    }
                }
            }
            catch (Exception e)
            {
                strExMsg = e.Message;
                rs = -999;
            }
            return rs;
        }
    }
}
