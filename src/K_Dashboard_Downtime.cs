/*
 * Wraps K_Sql downtime calls so that each one opens its own connection and closes it in a finally
 * block, even when the call throws. Exceptions are not caught here and reach the caller after the
 * connection is closed. GetDowntimeList turns the returned table into a list of ids, while the
 * other reads return the DataTable as K_Sql gave it.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace QuaviTro
{
    public static class K_Dashboard_Downtime
    {
        public static List<int> GetDowntimeList()
        {
            var list = new List<int>();

            var sql = new K_Sql();
            DataTable dt;
            try
            {
                sql.OuvreConnection();
                dt = sql.GetDowntime();
            }
            finally
            {
                sql.FermeConnection();
            }

            // Rows are read after the connection is closed, which works because a DataTable holds
            // its rows in memory. Each "id" value is parsed from its text, so a null or
            // non-numeric id throws.
            foreach(DataRow dr in dt.Rows)
            {
                list.Add(int.Parse(dr["id"].ToString()));
            }
            return list;
        }
        
        /// <summary>
        /// Each call opens its own connection and closes it once the K_Sql call has returned or
        /// failed.
        /// </summary>
        public static void SetDowntime(int instanceId, DateTime start, DateTime end)
        {
            var sql = new K_Sql();
            try
            {
                sql.OuvreConnection();
                sql.SetDowntime(instanceId, start, end);
            }
            finally
            {
                sql.FermeConnection();
            }
        }

        public static DataTable GetActiveDowntimeInfo()
        {
            var sql = new K_Sql();
            try
            {
                sql.OuvreConnection();
                return sql.GetDowntimeActiveList();
            }
            finally
            {
                sql.FermeConnection();
            }
        }

        public static DataTable GetMostRecentDowntimeInfo()
        {
            var sql = new K_Sql();
            try
            {
                sql.OuvreConnection();
                return sql.GetDowntimeTopRecentList();
            }
            finally
            {
                sql.FermeConnection();
            }
        }
    }
}
