/*
 * Deletes dashboard history for a backup type and day count through K_Sql, and reports failure as
 * a returned exception message rather than a throw, with an empty string meaning success.
 */
using System;

namespace QuaviTro
{
    public static class K_Dashboard_History
    {
        public static string DeleteHistory(string backupType, int days)
        {
            string errorMessage = string.Empty;
            var sql = new K_Sql();
            try
            {
                sql.OuvreConnection();
                sql.DashboardDeleteHistory(backupType, days);
            }
            catch(Exception e)
            {
                errorMessage = e.Message;
            }
            finally
            {
                sql.FermeConnection();
            }
            return errorMessage;
        }
    }
}
