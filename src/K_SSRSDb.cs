/*
 * Wraps one report server database on a monitored SQL Server instance, identified by an instance
 * id and a database name, and runs reads on it through K_Sql. GetVersion fetches the datastore
 * version once per instance id and name and keeps it in the process-wide memory cache. Is2005
 * derives from that version which query shape the log and execution readers use. Each public read
 * opens its own K_Sql connection, runs one query and closes it, turns any exception into an out
 * message or out exception, and returns an empty table on failure.
 */
using System;
using System.Data;
using System.Runtime.Caching;

namespace QuaviTro
{
    /// <summary>
    /// Délai de connexion, en secondes, des lectures sur la base du serveur de rapports
    /// </summary>
    public enum ConstanteSSRSConnectionType
    {
        /// <summary>
        /// Cast to int and passed as the third OuvreConnection argument by every read that opens
        /// with _instance.
        /// </summary>
        readModel = 4
    }

    public class K_SSRSDb
    {
        /// <summary>
        /// Used for the cache key in GetVersion and to rebuild a K_Instance in GetFirstVersion and
        /// IsSSRSDb.
        /// </summary>
        private int _instanceId;
        private string _nomDB;
        /// <summary>
        /// Only the K_Instance constructor sets this, and the read-model connections pass it, so
        /// with the other constructors those reads receive null.
        /// </summary>
        K_Instance _instance;

        /// <summary>
        /// Leaves the id at 0 and the name null; set both properties before calling a method. A
        /// null name makes Contains throw in IsSSRSDb, which reports it through its out exception.
        /// </summary>
        public K_SSRSDb()
        {}

        /// <summary>
        /// Sets the id and name, which is all GetVersion, Creer and IsSSRSDb use, since they look
        /// the instance up by id.
        /// </summary>
        public K_SSRSDb(int pInstance, string pNom)
        {
            _instanceId = pInstance;
            _nomDB = pNom;
        }
        public K_SSRSDb(K_Instance pInstance, string pNom)
        {
            _instance = pInstance;
            // The id is copied here, so changing InstanceId afterwards does not change the
            // _instance object used by the read-model connections.
            _instanceId = _instance.Id;
            _nomDB = pNom;
        }


        #region properties
        public int InstanceId
        {
            get { return _instanceId; }
            set { _instanceId = value; }
        }

        public string NomDB
        {
            get { return _nomDB; }
            set { _nomDB = value; }
        }
        #endregion
        #region Methodes

        /// <summary>
        /// retourne la version du report server datastore
        /// </summary>
        public string GetVersion()
        {
            string version = "";

            ObjectCache cache = MemoryCache.Default;
            // The cache is shared by every K_SSRSDb in the process; instance 3 with database
            // "ReportServer" gives the key "SSRSVersion-3-ReportServer".
            object objReport = cache["SSRSVersion-" + InstanceId.ToString() + "-" + NomDB];

            if (objReport == null)
            {
                // A cache miss opens a parameterless connection and hands the id and name to
                // GetDBVersion instead of connecting to the target database.
                K_Sql lSql = new K_Sql();
                lSql.OuvreConnection();
                version = lSql.GetDBVersion(_instanceId, _nomDB);
                lSql.FermeConnection();

                // The CacheItemPolicy has no expiration set, so the version stays cached until the
                // memory cache evicts it, and later calls skip the query.
                cache.Add(new CacheItem("SSRSVersion-" + InstanceId.ToString() + "-" + NomDB, version),
                      new CacheItemPolicy());
            }
            else
            {
                version = objReport.ToString();
            }

            return version;
        }

        public bool Is2005()
        {
            bool is2005 = false;
            string version = GetVersion();
            int monInt = 0;
            // A version that is not a whole number leaves monInt at 0, so only the text comparison
            // decides.
            int.TryParse(version, out monInt);

            // Example: "C.0.8.54" is not numeric, so monInt is 0, and "C.0.8" sorts before
            // "C.0.9", giving true; "C.0.9.45" compares equal on its first five characters and
            // gives false.
            if (monInt < 10 && string.Compare(version.Substring(0, 5), "C.0.9") == -1)
            {
                is2005 = true;
            }

            return is2005;
        }

        /// <summary>
        /// Retourne la premiere version de la dernere store proc de retouner la versiondes la db.
        /// </summary>
        /// <returns>la premiere versiondes la dernere store proc de retouner la versiondes la db</returns>
        private string GetFirstVersion()
        {
            string version = "";

            // Unlike GetVersion, this opens a connection directly on the target database through a
            // K_Instance rebuilt from the id.
            K_Instance lInst = new K_Instance(_instanceId);
            K_Sql lSql = new K_Sql();
            lSql.OuvreConnection(lInst, _nomDB);
            version = lSql.GetFirstDBVersion();
            lSql.FermeConnection();

            return version;
        }

        /// <summary>
        /// Cree un data store spécifique pour report server
        /// </summary>
        public void Creer(out string _message)
        {
            _message = string.Empty;

            K_Sql lSql = new K_Sql();
            try
            {
                lSql.OuvreConnection();
                // GetFirstVersion runs while this outer connection is open and opens a second one
                // of its own; an exception from either call ends up in _message.
                lSql.SSRSDbCreer(_instanceId, _nomDB, GetFirstVersion());
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                lSql.FermeConnection();
            }
        }

        public bool IsSSRSDb(out Exception _ex)
        {
            _ex = null;
            bool lIsSSRS = false;

            try
            {
                // The check is case-sensitive: any name containing "tempdb" returns false with _ex
                // left null, without touching the server.
                if (!_nomDB.Contains("tempdb"))
                {
                    K_Instance lInst = new K_Instance(_instanceId);
                    // The server name is reached through the instance, and both names are needed
                    // to build the K_DataBase.
                    K_Serveur lServ = new K_Serveur(lInst.K_serveur_id);
                    K_DataBase lDataBase = new K_DataBase(_nomDB, lInst.Name, lServ.Name);
                    // IsReportDbValid may set _ex itself; the catch replaces it only when
                    // something here throws.
                    lIsSSRS = lDataBase.IsReportDbValid(out _ex);
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            return lIsSSRS;
        }

        public DataTable GetSSRSDashboardLog(TimeSpan dureeHistorique, out string _message)
        {
            DataTable lTable = new DataTable();
            _message = string.Empty;

            K_Sql lSql = new K_Sql();
            try
            {
                lSql.OuvreConnection(_instance, _nomDB, (int)ConstanteSSRSConnectionType.readModel);

                // Unions two sources since the cutoff: execution log rows whose status is not
                // rsSuccess, with the action code turned into a name (any other code gives
                // 'Unknown') and the report id used when no catalog row matches, and subscriptions
                // whose last status starts with "Failure". The cutoff subtracts days, hours and
                // minutes from GETDATE(); for 1 day 2 hours 30 minutes it nests DATEADD(DAY, -1,
                // DATEADD(HOUR, -2, DATEADD(MINUTE, -30, GETDATE()))), and seconds are dropped.
                string line = "\r\n" +
@"select EL.TimeStart as LogDate
, EL.Status + '"" on ""' +     CASE(ReportAction)       
        WHEN 1 THEN 'Render'
        WHEN 2 THEN 'BookmarkNavigation'
        WHEN 3 THEN 'DocumentMapNavigation'
        WHEN 4 THEN 'DrillThrough'
        WHEN 5 THEN 'FindString'
        WHEN 6 THEN 'GetDocumentMap'
        WHEN 7 THEN 'Toggle'
        WHEN 8 THEN 'Sort'
        WHEN 9 THEN 'Execute'
        WHEN 10 THEN 'RenderEdit'
        ELSE 'Unknown'
        END + '"" the report ""' + ISNULL(C.Name, EL.ReportID) + '"". The username is ""' + EL.UserName + '""' as texte" +
@"
FROM ExecutionLogStorage EL (NOLOCK)
	LEFT JOIN Catalog C (NOLOCK) ON EL.ReportID = C.ItemID
WHERE EL.Status != 'rsSuccess'
	AND EL.TimeStart >= DATEADD(DAY, -" + dureeHistorique.Days + ", " +
				"DATEADD(HOUR, -" + dureeHistorique.Hours + ", " +
				"DATEADD(MINUTE, -" + dureeHistorique.Minutes + ", GETDATE())))" +
@"

UNION ALL

SELECT LastRunTime as LogDate
   , 'Subscription ' + coalesce(c.Name, '') + ' : ' + LastStatus as texte
FROM Subscriptions s
    left join Catalog c on s.Report_OID = c.ItemID
WHERE s.LastStatus like 'Failure%'
    and LastRunTime >= DATEADD(DAY, -" + dureeHistorique.Days + ", " +
				"DATEADD(HOUR, -" + dureeHistorique.Hours + ", " +
				"DATEADD(MINUTE, -" + dureeHistorique.Minutes + ", GETDATE())))" +
@"

order by LogDate desc
";
                // Swaps in the ExecutionLog shape without the action name. On a cache miss Is2005
                // opens another connection through GetVersion while this one is open.
                if (Is2005())
                {
                    line = "\r\n" +
@"select EL.TimeStart as LogDate
, EL.Status + '"" on the report ""' + ISNULL(C.Name, EL.ReportID) + '"". The username is ""' + EL.UserName + '""' as texte" +
@"
FROM ExecutionLog EL (NOLOCK)
	LEFT JOIN Catalog C (NOLOCK) ON EL.ReportID = C.ItemID
WHERE EL.Status != 'rsSuccess'
	AND EL.TimeStart >= DATEADD(DAY, -" + dureeHistorique.Days + ", " +
                "DATEADD(HOUR, -" + dureeHistorique.Hours + ", " +
                "DATEADD(MINUTE, -" + dureeHistorique.Minutes + ", GETDATE())))" +
@"

UNION ALL

SELECT LastRunTime as LogDate
   , 'Subscription ' + coalesce(c.Name, '') + ' : ' + LastStatus as texte
FROM Subscriptions s
    left join Catalog c on s.Report_OID = c.ItemID
WHERE s.LastStatus like 'Failure%'
    and LastRunTime >= DATEADD(DAY, -" + dureeHistorique.Days + ", " +
                "DATEADD(HOUR, -" + dureeHistorique.Hours + ", " +
                "DATEADD(MINUTE, -" + dureeHistorique.Minutes + ", GETDATE())))" +
@"

order by LogDate desc
";
                }

                // If anything fails, the empty table from the start is returned and the error text
                // goes into _message. The connection is closed either way.
                lTable = lSql.k_SqlLibre(line);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                lSql.FermeConnection();
            }

            return lTable;
        }


        /// <summary>
        /// recupere dans une table les lignes de la vue ExecutionLogStorage du report server datastore compris dans un interval de temps determiné.
        /// </summary>
        /// <param name="dateDebut">date de début pour l'interval de temps</param>
        /// <param name="dateFin">date de fin pour l'interval de temps</param>
        /// <param name="_ex">va contenir une expcetion s'il y a eu erreur</param>
        /// <param name="isNoError">true si on veu seulement les erreurs, sinon false.</param>
        public DataTable GetSSRSLog(DateTime dateDebut, DateTime dateFin, out Exception _ex, bool isNoError)
        {
            DataTable lTable = new DataTable();

            _ex = null;

            K_Sql lSql = new K_Sql();
            try
            {
                lSql.OuvreConnection(_instance, _nomDB, (int)ConstanteSSRSConnectionType.readModel);
                // Is2005 is evaluated after the connection opens; the callee may set _ex without
                // throwing, and the catch replaces it only on a throw.
                lTable = lSql.GetSSRSLog(dateDebut, dateFin, Is2005(), isNoError, out _ex);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                lSql.FermeConnection();
            }

            return lTable;
        }

        /// <summary>
        /// retourne la liste des rapport présent sur le Report Server de cette instance
        /// </summary>
        /// <returns>data table avec path et nom</returns>
        public DataTable GetListeRapport(out Exception _ex)
        {
            DataTable lTable = new DataTable();

            _ex = null;
            
            K_Sql lSql = new K_Sql();
            try
            {
                lSql.OuvreConnection(_instance, _nomDB, (int)ConstanteSSRSConnectionType.readModel);
                // The callee reports its own errors through _ex; an exception escaping it or the
                // open call overwrites that value.
                lTable = lSql.GetSSRSListeRapport(out _ex);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                lSql.FermeConnection();
            }

            return lTable;
        }

        public DataTable GetRapportExecutionCount(out string _message, DateTime _dateDebut, DateTime _dateFin, string _rapportId)
        {
            DataTable lTable = new DataTable();

            _message = string.Empty;

            try
            {
                K_Sql lSql = new K_Sql();
                // Unlike the reads above, the close sits inside the try, so it runs only when the
                // open and the query both succeed.
                lSql.OuvreConnection(_instance, _nomDB, (int)ConstanteSSRSConnectionType.readModel);
                // The callee may set _message itself; an exception thrown afterwards replaces it
                // with the exception text.
                lTable = lSql.GetSSRSRapportExecutionCount(out _message ,_dateDebut, _dateFin, _rapportId, Is2005());
                lSql.FermeConnection();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }

            return lTable;

        }

        public DataTable GetRapportExecutionDuration(out Exception _ex, DateTime _dateDebut, DateTime _dateFin, string _rapportId)
        {
            DataTable lTable = new DataTable();

            _ex = null;

            try
            {
                K_Sql lSql = new K_Sql();
                lSql.OuvreConnection(_instance, _nomDB, (int)ConstanteSSRSConnectionType.readModel);
                // The close that follows runs only if this call returns normally; a throw sends
                // control straight to the catch with _ex replaced.
                lTable = lSql.GetSSRSRapportExecutionDuration(out _ex, _dateDebut, _dateFin, _rapportId, Is2005());
                lSql.FermeConnection();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            return lTable;

        }
       #endregion
    }
}
