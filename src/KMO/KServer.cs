using System;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Lectures SMO au niveau du serveur
    /// </summary>
    public static class KServer
    {
        /// <summary>
        /// The same texts as the filter of K_Instance.GetErrorLog, in English and in French.
        /// </summary>
        private static readonly string[] _messagesInformation =
        {
            "This is an informational message",
            "Ce message est fourni à titre d'information. Aucune action n'est requise de la part de l'utilisateur.",
            "No user action is required",
            "No user action required"
        };

        /// <summary>
        /// Reads one error log file through SMO and keeps the entries logged between the two dates,
        /// both included. Without isInformationMessage the informational messages are left out.
        /// Columns: timeline ('Add'), LogDate, texte, ProcessInfo, newest first.
        /// </summary>
        public static DataTable ReadErrorLog(Server srv, DateTime debut, DateTime fin, int fileNumber, bool isInformationMessage)
        {
            DataTable maTable = new DataTable();
            maTable.Columns.Add("timeline", typeof(string));
            maTable.Columns.Add("LogDate", typeof(DateTime));
            maTable.Columns.Add("texte", typeof(string));
            maTable.Columns.Add("ProcessInfo", typeof(string));

            // SMO rend LogDate, ProcessInfo et Text
            DataTable monLog = srv.ReadErrorLog(fileNumber);
            foreach (DataRow _m in monLog.Rows)
            {
                DateTime _date = (DateTime)_m["LogDate"];
                string _texte = _m["Text"].ToString().Trim();
                if (_date < debut || _date > fin)
                    continue;
                if (!isInformationMessage && EstMessageInformation(_texte))
                    continue;
                maTable.Rows.Add("Add", _date, _texte, _m["ProcessInfo"].ToString());
            }

            maTable.DefaultView.Sort = "LogDate desc";
            return maTable.DefaultView.ToTable();
        }

        private static bool EstMessageInformation(string _texte)
        {
            foreach (string _message in _messagesInformation)
            {
                if (_texte.IndexOf(_message, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return Regex.IsMatch(_texte, "DBCC CHECKDB.*found 0 errors and repaired 0 errors", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
