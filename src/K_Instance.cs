using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using Microsoft.SqlServer.Management.Common;
using MSSQLSMO = Microsoft.SqlServer.Management.Smo;
using KMO;
using System.Runtime.Caching;
using KankuruChart;

namespace QuaviTro
{
    #region Class K_Instance

    /// <summary>
    /// One registered SQL Server instance: its connection settings, loaded from the central
    /// database and cached per id in MemoryCache.Default, and the monitoring queries run against
    /// it. Most methods catch failures, report them through an out message or exception, and return
    /// an empty table or list. The methods that open the connection outside a try let the exception
    /// reach the caller.
    /// </summary>
    public class K_Instance
    {
        #region variables
        // Variables
        private int _id;
        /// <summary>
        /// These fields are filled by ChargerConstructeur, either from the row in the central
        /// database or by copying them from the cached object for the same id.
        /// </summary>
        private string _name;
        private string _description;
        private string _ipName;
        private string _ipPort;
        private int _authMode;
        private string _authUser;
        private string _authPsw;
        private int _k_serveur_id;
        // Variables autres
        private bool _isDecallageVerifie;
        private TimeSpan _decallage;
        #endregion

        #region constructeur
        /// <summary>
        /// Constructeur
        /// </summary>
        public K_Instance()
        {
        }

        /// <summary>
        /// Constructeur à partir du code
        /// </summary>
        /// <param name="code">Code</param>
        public K_Instance(int code)
        {
            // Chargement de l'ID
            this._id = code;
            // Charger
            ChargerConstructeur();
        }

        /// <summary>
        /// Constructeur à partir du nom et du serveur associé
        /// </summary>
        /// <param name="nom">Nom</param>
        /// <param name="serveur">Serveur</param>
        public K_Instance(string nom, int serveur)
        {
            // Chargement des différents items
            ObjectCache cache = MemoryCache.Default;
            // The lookup from name and server to id is cached for the life of the process. The
            // default CacheItemPolicy sets no expiration.
            var idEnCache = cache["InstanceID-" + nom + "-" + serveur.ToString()];
            if (idEnCache == null)
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection();
                _id = sql.K_Instance_Get_Id(nom, serveur);
                sql.FermeConnection();

                // A found id is cached; 0 (not found) is not, so the name is looked up again once
                // the instance exists. Add leaves an entry alone if the key was already added in
                // the meantime.
                if (_id != 0) cache.Add(new CacheItem("InstanceID-" + nom + "-" + serveur.ToString(), _id), new CacheItemPolicy());
            }
            else
                _id = (int)idEnCache;

            // Charger
            ChargerConstructeur();


        }

        /// <summary>
        /// Méthode permettant de charger les données de l'objet en fonction de la clé primaire
        /// </summary>
        public void ChargerConstructeur()
        {
            // Chargement des différents items

            ObjectCache cache = MemoryCache.Default;
            // The cache holds one fully loaded K_Instance per id. On a hit only its connection
            // fields are copied, so each caller still gets its own object.
            K_Instance instanceEnCache = cache["InstanceFULL-" + _id.ToString()] as K_Instance;
            if (instanceEnCache == null)
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection();
                DataTable maTable = sql.K_Instance_Constructeur(this._id);
                // Every row is read and the last one wins. With no row, the fields keep their
                // defaults (null strings and 0), and that empty object is still cached. int.Parse
                // throws for a NULL authmode or k_serveur_id, because DBNull.ToString() is empty.
                for (int i = 0; i < maTable.Rows.Count; i++)
                {
                    _name = maTable.Rows[i]["name"].ToString();
                    _description = maTable.Rows[i]["description"].ToString();
                    _ipName = maTable.Rows[i]["ipname"].ToString();
                    _ipPort = maTable.Rows[i]["ipport"].ToString();
                    _authMode = int.Parse(maTable.Rows[i]["authmode"].ToString());
                    _authUser = maTable.Rows[i]["authuser"].ToString();
                    _authPsw = maTable.Rows[i]["authpsw"].ToString();
                    _k_serveur_id = int.Parse(maTable.Rows[i]["k_serveur_id"].ToString());
                }
                sql.FermeConnection();

                // The object itself goes into the cache with no expiration; MettreAJour and
                // Supprimer remove it. Setters later called on it change what later loads of this
                // id copy. GetDecallage also stores the clock offset on it.
                cache.Add(new CacheItem("InstanceFULL-" + _id.ToString(), this), new CacheItemPolicy());
            }
            else
            {
                _name = instanceEnCache.Name;
                _description = instanceEnCache.Description;
                _ipName = instanceEnCache.IpName;
                _ipPort = instanceEnCache.IpPort;
                _authMode = instanceEnCache.AuthMode;
                _authUser = instanceEnCache.AuthUser;
                _authPsw = instanceEnCache.AuthPsw;
                _k_serveur_id = instanceEnCache.K_serveur_id;
            }
        }
        #endregion

        #region Accesseurs
        /// <summary>
        /// ID
        /// </summary>
        public int Id
        {
            get
            {
                // Retourner
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Name
        /// </summary>
        public string Name
        {
            get
            {
                // Retourner
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Description
        /// </summary>
        public string Description
        {
            get
            {
                // Retourner
                return _description;
            }
            set
            {
                _description = value;
            }
        }

        /// <summary>
        /// IpName
        /// </summary>
        public string IpName
        {
            get
            {
                // Retourner
                return _ipName;
            }
            set
            {
                _ipName = value;
            }
        }

        /// <summary>
        /// IpPort
        /// </summary>
        public string IpPort
        {
            get
            {
                // Retourner
                return _ipPort;
            }
            set
            {
                _ipPort = value;
            }
        }

        /// <summary>
        /// AuthMode
        /// </summary>
        public int AuthMode
        {
            get
            {
                // Retourner
                return _authMode;
            }
            set
            {
                _authMode = value;
            }
        }

        /// <summary>
        /// AuthUser
        /// </summary>
        public string AuthUser
        {
            get
            {
                // Retourner
                return _authUser;
            }
            set
            {
                _authUser = value;
            }
        }

        /// <summary>
        /// AuthPsw
        /// </summary>
        public string AuthPsw
        {
            get
            {
                // Retourner
                return _authPsw;
            }
            set
            {
                _authPsw = value;
            }
        }

        /// <summary>
        /// K_serveur_id
        /// </summary>
        public int K_serveur_id
        {
            get
            {
                // Retourner
                return _k_serveur_id;
            }
            set
            {
                _k_serveur_id = value;
            }
        }
        #endregion

        #region Class tools
        /// <summary>
        /// Méthode permettant de construire la instance de connexion
        /// </summary>
        /// <returns>Retourne une string contenant la instance de connexion</returns>
        public string ServerInstance()
        {
            string ServerInstance;

            // "Default" marks the default instance, which has no name after the backslash. Port
            // 1433 is the standard SQL Server port and is left out; any other port follows a
            // comma after the instance name. For example, "srv", "1500", "INST" gives
            // "srv\INST,1500". Ports are compared as strings, so "01433" counts as non-default.
            if (_name == "Default")
            {
                if (_ipPort == "1433")
                    ServerInstance = _ipName;
                else
                    ServerInstance = _ipName + "," + _ipPort;
            }
            else
            {
                if (_ipPort == "1433")
                    ServerInstance = _ipName + @"\" + _name;
                else
                    ServerInstance = _ipName + @"\" + _name + "," + _ipPort;
            }

            return ServerInstance;
        }

        /// <summary>
        /// Méthode permettant de construire la chaîne de caractère pour se connecter à l'instance avec le paramétrage dédié à cet objet.
        /// </summary>
        /// <returns>Retourner une string contenant la chaîne de connexion.</returns>
        public string ChaineConnexion()
        {
            // Variables
            string maChaine;

            // authMode 1 uses Windows integrated security. Any other value uses the stored login
            // and password. The Application Name tags these sessions with that program name on the
            // monitored server.
            if (_authMode == 1)
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=master; Integrated Security=SSPI;";
            else
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=master; user id=" + _authUser + "; password=" + _authPsw + ";";

            maChaine = maChaine + "Application Name=Kankuru;";

            // Retourner maChaine
            return maChaine;
        }

        /// <summary>
        /// Méthode permettant de construire la chaîne de caractère pour se connecter à l'instance avec le paramétrage dédié à cet objet.
        /// </summary>
        /// <returns>Retourner une string contenant la chaîne de connexion.</returns>
        public string ChaineConnexion(int delai)
        {
            // Variables
            string maChaine;

            if (_authMode == 1)
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=master; Integrated Security=SSPI;";
            else
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=master; user id=" + _authUser + "; password=" + _authPsw + ";";

            maChaine = maChaine + "Application Name=Kankuru;";
            // delai becomes the Connection Timeout, in seconds.
            maChaine = maChaine + " Connection Timeout=" + delai + ";";

            // Retourner maChaine
            return maChaine;
        }

        /// <summary>
        /// Méthode permettant de construire la chaîne de caractère pour se connecter à l'instance avec le paramétrage dédié à cet objet.
        /// </summary>
        /// <returns>Retourner une string contenant la chaîne de connexion.</returns>
        public string ChaineConnexion(string _dB)
        {
            // Variables
            string maChaine;

            // This is the same as the parameterless form, except that _dB replaces master as the
            // initial catalog and is inserted as given.
            if (_authMode == 1)
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=" + _dB + "; Integrated Security=SSPI;";
            else
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=" + _dB + "; user id=" + _authUser + "; password=" + _authPsw + ";";

            maChaine = maChaine + "Application Name=Kankuru;";

            // Retourner maChaine
            return maChaine;
        }

        /// <summary>
        /// Méthode permettant de construire la chaîne de caractère pour se connecter à l'instance avec le paramétrage dédié à cet objet.
        /// </summary>
        /// <returns>Retourner une string contenant la chaîne de connexion.</returns>
        public string ChaineConnexion(string _dB, int delai)
        {
            // Variables
            string maChaine;

            if (_authMode == 1)
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=" + _dB + "; Integrated Security=SSPI;";
            else
                maChaine = "data source=" + ServerInstance() + ";Initial Catalog=" + _dB + "; user id=" + _authUser + "; password=" + _authPsw + ";";

            maChaine = maChaine + "Application Name=Kankuru;";
            maChaine = maChaine + " Connection Timeout=" + delai + ";";

            // Retourner maChaine
            return maChaine;
        }
        #endregion

        #region Class methodes

        /// <summary>
        /// Méthode permettant de savoir si une instance existe déjà
        /// </summary>
        /// <param name="pNom">Le nom</param>
        /// <returns>Booléen (True/False)</returns>
        public bool ExisteDeja(string pNom, int pServer, int pId)
        {
            // Variables
            K_Sql sql = new K_Sql();
            // Any nonzero result from the check counts as "already exists".
            sql.OuvreConnection();
            int verif = 0;

            // Determiner si le nom existe deja !
            verif = sql.K_Instance_ExisteDeja(pNom, pServer, pId);

            // Fermer connection
            sql.FermeConnection();

            // Si retour à zéro ok
            if (verif == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Méthode permettant de tester la connexion à l'instance
        /// </summary>
        /// <returns>Booléen</returns>
        public bool TesterConnexion(out string _message)
        {
            // Variables
            bool isConnexion = false;
            _message = string.Empty;

            K_Sql sql = new K_Sql();
            try
            {
                sql.OuvreConnection(this, 4);
                // isConnexion becomes true only after the test query succeeds. Otherwise the
                // exception text is returned in _message. The connection is closed either way.
                sql.k_TestConnection();
                isConnexion = true;
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner isConnexion
            return isConnexion;
        }

        /// <summary>
        /// Every failure is swallowed here, so an empty list means either no discard texts or an
        /// error. The query text returned through the out parameter is not used.
        /// </summary>
        public List<string> GetErrorDiscard()
        {
            List<string> _listeMessage = new List<string>();
            string _requete = string.Empty;

            try
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection();
                DataTable _maTable = sql.DashboardGetErrorDiscard(_id, out _requete);
                sql.FermeConnection();

                foreach (DataRow _row in _maTable.Rows)
                {
                    _listeMessage.Add(_row["discardmessage"].ToString());
                }
            }
            catch (Exception)
            {
            }
            finally
            {
            }

            return _listeMessage;
        }

        /// <summary>
        /// Returns the current error log entries newer than now minus dureeHistorique, without
        /// those matching the ignored texts. Informational texts can be dropped and Database Mail
        /// log rows can be added. On failure the table is empty and the error text is in _message.
        /// </summary>
        public DataTable GetErrorLog(TimeSpan dureeHistorique, out string _message, bool isInformationMessage, bool isDatabaseMail, List<string> _listeErreurIgnorees)
        {
            // Variables
            DataTable maTable = new DataTable();
            _message = string.Empty;
            StringBuilder _requete = new StringBuilder();
            K_Sql sql = new K_Sql();

            try
            {
                // A null list means nothing is ignored.
                if (_listeErreurIgnorees != null)
                {
                    foreach (string _messageEnCours in _listeErreurIgnorees)
                    {
                        // Each ignored text becomes a LIKE pattern run against the collected rows.
                        // Single quotes are doubled so the text stays inside the literal, but %
                        // and _ in it still act as wildcards. A null entry becomes an empty
                        // pattern, which matches only empty messages.
                        _requete.Append("delete FROM @Errors where vchMessage like '" ); _requete.Append((_messageEnCours ?? string.Empty).Replace("'", "''")) ; _requete.Append("'"); _requete.Append(Environment.NewLine);
                    }
                }
                sql.OuvreConnection(this, 4);

                // xp_readerrorlog with no arguments reads only the current log. The script loads
                // it, deletes rows by age, then deletes the ignored patterns, then selects. The
                // cutoff uses the TimeSpan components, not its totals. For example, 1 day 2 h 30
                // min gives Days=1, Hours=2, Minutes=30 and Seconds=0, so rows older than now
                // minus 26.5 hours are removed.
                string maRequete = @"
DECLARE @sqlStatement VARCHAR(1000);
SET @sqlStatement = 'master.dbo.xp_readerrorlog'
DECLARE @Errors TABLE (LogDate DATETIME,ProcessInfo NVARCHAR(50),vchMessage varchar(2000))
INSERT @Errors(LogDate, ProcessInfo, vchMessage) EXEC @sqlStatement

delete FROM @Errors 
where LogDate < dateadd(SECOND, -" + dureeHistorique.Seconds.ToString() + ", dateadd(MINUTE, -" + dureeHistorique.Minutes.ToString() + ", dateadd(HH, -" + dureeHistorique.Hours.ToString() + ", dateadd(DAY, -" + dureeHistorique.Days.ToString() + ", GETDATE()))))" +
@"

" + _requete.ToString() +
@" 

SELECT LogDate as LogDate
, RTRIM(LTRIM(vchMessage)) as texte
, ProcessInfo
from @Errors 
";

                // This WHERE belongs to the error-log SELECT, so it must be appended before the
                // Database Mail UNION ALL. The English and French texts cover both message
                // languages.
                if (!isInformationMessage)
                    maRequete += " where vchMessage not like '%This is an informational message%' and vchMessage not like '%Ce message est fourni à titre d''information. Aucune action n''est requise de la part de l''utilisateur.%' and vchMessage not like '%DBCC CHECKDB%found 0 errors and repaired 0 errors%' and vchMessage not like '%No user action is required%' and vchMessage not like '%No user action required%' ";

                // The mail part rebuilds the same cutoff from the same components, and both must
                // stay in step. The empty third column keeps the UNION ALL column counts equal.
                if (isDatabaseMail)
                    maRequete += @" UNION ALL
SELECT log_date as LogDate
,description as texte
, ''
FROM msdb.dbo.sysmail_log
WHERE event_type != 1
and log_date >= dateadd(SECOND, -" + dureeHistorique.Seconds.ToString() + ", dateadd(MINUTE, -" + dureeHistorique.Minutes.ToString() + ", dateadd(HH, -" + dureeHistorique.Hours.ToString() + ", dateadd(DAY, -" + dureeHistorique.Days.ToString() + ", GETDATE())))) ";


                // This is appended last so it sorts the whole union, newest first.
                maRequete += " order by LogDate desc";

                // Lancer la requête
                maTable = sql.k_SqlLibre(maRequete);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner la table
            return maTable;
        }

        /// <summary>
        /// Methode permettant d'extraire le détail du fichier indiqué dans le ErrorLog
        /// </summary>
        /// <param name="fileNumber">Numéro du fichier ErrorLog</param>
        /// <returns>Datatable contenant les résultats</returns>
        public DataTable GetErrorLog2(out Exception _ex, DateTime dateDebut, DateTime dateFin, int fileNumber, bool isInformationMessage)
        {
            // Variables
            DataTable maTable = new DataTable();
            _ex = null;

            try
            {
                maTable = KMO.KServer.ReadErrorLog(this.GetServer(),  dateDebut, dateFin, fileNumber, isInformationMessage);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            // Retourner la table
            return maTable;
        }

        public DataTable GetDatabaseMailErrorLog(out Exception _ex, DateTime dateDebut, DateTime dateFin)
        {
            // Variables
            DataTable maTable = new DataTable();
            _ex = null;

            try
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this);
                maTable = sql.k_DatabaseMailErrorLog(dateDebut, dateFin);
                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            // Retourner la table
            return maTable;
        }

        public DataTable GetErrorJobHistory(DateTime dateHistorique, out string _message)
        {
            // Variables
            DataTable maTable = new DataTable();
            _message = string.Empty;

            try
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this, 4);

                // Construire la chaine
                string _date = dateHistorique.Year.ToString() + ("00" + dateHistorique.Month.ToString()).Substring(("00" + dateHistorique.Month.ToString()).Length - 2, 2) +
                    ("00" + dateHistorique.Day.ToString()).Substring(("00" + dateHistorique.Day.ToString()).Length - 2, 2);

                // _date is yyyymmdd, to match the integer run_date column. A month of 3 becomes
                // "003", and its last two characters give "03". Only failed runs (run_status 0) on
                // that exact day are returned, not those since that day.
                string maRequete = @"select j.name, h.message, h.run_date, h.run_time 
from msdb.dbo.sysjobs j (nolock) 
join msdb.dbo.sysjobhistory h (nolock)  on h.job_id = j.job_id 
where run_date = " + _date + @"
and run_status = 0 
order by run_date desc, run_time desc
";

                maTable = sql.k_SqlLibre(maRequete);
                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {

            }

            // Retourner la table
            return maTable;
        }

        public DataTable GetLock(int sessionDuration, out string _message)
        {
            // Variables
            DataTable maTable = new DataTable();
            _message = string.Empty;

            try
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this, 4);

                // Integer division keeps only requests running at least sessionDuration minutes.
                // With 5 the divisor is 300, so a request 299 s old gives 0 and is left out, while
                // one 300 s old gives 1. A sessionDuration of 0 makes the divisor zero, so the
                // query fails and the error comes back in _message. Only user sessions are kept,
                // at most 20, oldest first.
                string maRequete = @"SELECT TOP 20 qe.session_id
	                                , qe.blocking_session_id
	                                , qe.start_time
	                                , CASE WHEN LEN(st.text) < 100 THEN st.text ELSE SUBSTRING(st.text, 0, 100) + ' (...)' END AS query 
                                FROM sys.dm_exec_requests qe (nolock)
	                                INNER JOIN sys.dm_exec_sessions s (nolock) ON qe.session_id = s.session_id 
	                                CROSS APPLY sys.dm_exec_sql_text(qe.sql_handle) st
                                WHERE (DATEDIFF(SECOND, qe.start_time, GETDATE())) / " + (sessionDuration * 60) + @" > 0
	                                AND s.is_user_process = 1
                                ORDER BY qe.start_time";

                maTable = sql.k_SqlLibre(maRequete);
                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {

            }

            // Retourner la table
            return maTable;
        }

        public DataTable GetPLE(out string _message)
        {
            // Variables
            DataTable maTable = new DataTable();
            _message = string.Empty;

            try
            {
                // The LIKE on object_name is needed because the counter object name carries an
                // instance-specific prefix, so an exact name would miss named instances.
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this, 4);

                // Créer la requete
                string maRequete = @"SELECT [cntr_value] as PLE
FROM sys.dm_os_performance_counters (NOLOCK)
WHERE [object_name] LIKE '%Manager%'
AND [counter_name] = 'Page life expectancy'";

                // Lancer la requête
                maTable = sql.k_SqlLibre(maRequete);

                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {

            }

            // Retourner la table
            return maTable;
        }


        /// <summary>
        /// Méthode permettant de récupérer les paramétres du CPU
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable GetCPU(out string _message)
        {
            // Variables
            DataTable maTable = new DataTable();
            _message = string.Empty;

            try
            {
                // Ring-buffer timestamps are in milliseconds. @ts_now rebuilds the current tick
                // from cpu_ticks, and EventTime is now minus (ts_now - timestamp) ms. The result
                // is one row averaging the 30 newest records. system_cpu is 100 minus SystemIdle
                // (idle 85 gives 15), and cpu is the SQL Server process share. When the first
                // XPath yields NULL, the second one is used.
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this, 4);

                // Créer la requete
                string maRequete = @"DECLARE @ts_now bigint
SELECT @ts_now = cpu_ticks / (cpu_ticks/ms_ticks)  FROM sys.dm_os_sys_info
SELECT avg(CASE WHEN system_cpu_utilization_post_sp2 IS NOT NULL THEN system_cpu_utilization_post_sp2 ELSE system_cpu_utilization_pre_sp2 END) AS system_cpu,
  avg(CASE WHEN sql_cpu_utilization_post_sp2 IS NOT NULL THEN sql_cpu_utilization_post_sp2 ELSE sql_cpu_utilization_pre_sp2 END) AS cpu
FROM
(
  SELECT top 30
    record.value('(Record/@id)[1]', 'int') AS record_id,
    DATEADD (ms, -1 * (@ts_now - [timestamp]), GETDATE()) AS EventTime,
    100-record.value('(Record/SchedulerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS system_cpu_utilization_post_sp2,
    record.value('(Record/SchedulerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS sql_cpu_utilization_post_sp2 ,
    100-record.value('(Record/SchedluerMonitorEvent/SystemHealth/SystemIdle)[1]', 'int') AS system_cpu_utilization_pre_sp2,
    record.value('(Record/SchedluerMonitorEvent/SystemHealth/ProcessUtilization)[1]', 'int') AS sql_cpu_utilization_pre_sp2
  FROM (
    SELECT timestamp, CONVERT (xml, record) AS record
    FROM sys.dm_os_ring_buffers
    WHERE ring_buffer_type = 'RING_BUFFER_SCHEDULER_MONITOR'
      AND record LIKE '%<SystemHealth>%') AS t
	order by EventTime desc
) AS t";
                // Lancer la requête
                maTable = sql.k_SqlLibre(maRequete);

                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {

            }

            // Retourner la table
            return maTable;
        }

        /// <summary>
        /// Méthode permettant de récupérer les informations de l'espace disque
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable GetDisk(out Exception _ex)
        {
            // Variables
            DataTable maTable = new DataTable();
            _ex = null;
            K_Sql sql = new K_Sql();

            try
            {
                // Variables temporaires
                bool _isSPExecute = false;

                // The total drive size needs Ole Automation Procedures. RunValue is the setting in
                // force, not the configured one. Without it only xp_fixeddrives runs, which gives
                // free space only, and TotalSize stays at its default of 0.
                MSSQLSMO.Server _serveur = this.GetServer();

                foreach (MSSQLSMO.ConfigProperty _memb in _serveur.Configuration.Properties)
                {

                    if (_memb.DisplayName == "Ole Automation Procedures")
                        if (_memb.RunValue == 1)
                            _isSPExecute = true;
                }

                sql.OuvreConnection(this, 4);

                // Créer la requete
                string maRequete = @"declare @t table(drive varchar(2), TotalSize bigint default 0, FreeSpace bigint)
insert into @t(drive, FreeSpace) exec xp_fixeddrives
select * from @t";


                // With OLE Automation, FileSystemObject returns each drive's TotalSize in bytes.
                // Dividing by 1048576 gives MB, to match FreeSpace from xp_fixeddrives. For
                // example, 107374182400 bytes gives 102400.
                if (_isSPExecute)
                    maRequete = @"SET NOCOUNT ON
DECLARE @hr int
DECLARE @fso int
DECLARE @drive char(1)
DECLARE @odrive int
DECLARE @TotalSize varchar(20) DECLARE @MB Numeric ; SET @MB = 1048576
CREATE TABLE #drives (drive char(1) PRIMARY KEY, FreeSpace int NULL,
TotalSize int NULL) INSERT #drives(drive,FreeSpace) EXEC
master.dbo.xp_fixeddrives EXEC @hr=sp_OACreate
'Scripting.FileSystemObject',@fso OUT IF @hr <> 0 EXEC sp_OAGetErrorInfo
@fso
DECLARE dcur CURSOR LOCAL FAST_FORWARD
FOR SELECT drive from #drives ORDER by drive
OPEN dcur FETCH NEXT FROM dcur INTO @drive
WHILE @@FETCH_STATUS=0
BEGIN
EXEC @hr = sp_OAMethod @fso,'GetDrive', @odrive OUT, @drive
IF @hr <> 0 EXEC sp_OAGetErrorInfo @fso EXEC @hr =
sp_OAGetProperty
@odrive,'TotalSize', @TotalSize OUT IF @hr <> 0 EXEC sp_OAGetErrorInfo
@odrive UPDATE #drives SET TotalSize=@TotalSize/@MB WHERE
drive=@drive FETCH NEXT FROM dcur INTO @drive
End
Close dcur
DEALLOCATE dcur
EXEC @hr=sp_OADestroy @fso IF @hr <> 0 EXEC sp_OAGetErrorInfo @fso
SELECT
drive, TotalSize, FreeSpace FROM #drives
ORDER BY drive
DROP TABLE #drives";
                // Lancer la requête
                maTable = sql.k_SqlLibre(maRequete);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner la table
            return maTable;
        }

        /// <summary>
        /// Méthode permettant de récupérer les informations sur l'espace utilisé en fonction des bases de données
        /// </summary>
        /// <returns>DataTable</returns>
        public DataTable GetFile(out string _message)
        {
            // Variables
            DataTable maTable = new DataTable();
            _message = string.Empty;

            try
            {
                // Sizes in sys.master_files and FILEPROPERTY SpaceUsed are counted in 8 KB pages.
                // size*8/1024 and SpaceUsed/128 both give MB, so 1280 pages shows 10.00.
                // sp_MSforeachdb replaces ? with each database name, and the quotes are doubled
                // once per nesting level. Rows match on database name and logical file name. msdb
                // and model are left out.
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this, 4);

                // Créer la requete
                string maRequete = @"
CREATE TABLE #TMPSPACEUSED 
(
	DBNAME    NVARCHAR(128),
	FILENAME   NVARCHAR(128),
	SPACEUSED FLOAT
)

INSERT INTO #TMPSPACEUSED
EXEC( 'sp_MSforeachdb''use [?]; Select ''''?'''' DBName, Name FileNme,
fileproperty(Name,''''SpaceUsed'''') SpaceUsed from sysfiles''')

SELECT CASE b.TYPE WHEN 0 THEN 'DATA' ELSE b.type_desc END as filetype
	, b.name + ' (' + a.name + ')' AS lettre
	, CAST((b.size * 8 / 1024.0) AS DECIMAL(18,2)) AS FILESIZE
	, CAST((d.SPACEUSED / 128.0) AS DECIMAL(15,2)) SPACEUSED
FROM sys.databases a
	INNER JOIN sys.master_files b ON a.database_id = b.database_id
	INNER JOIN #TMPSPACEUSED d  ON a.NAME = d.DBNAME AND b.name = d.FILENAME
where a.name not in ('msdb', 'model')

DROP TABLE #TMPSPACEUSED
";

                // Lancer la requête
                maTable = sql.k_SqlLibre(maRequete);

                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {

            }

            // Retourner la table
            return maTable;
        }

        public DataTable GetBackup(out string _message, int _jour, int _heure, int _minute, bool _isSystemDB)
        {
            // Variables
            DataTable maTable = new DataTable();
            _message = string.Empty;

            try
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this, 4);

                // Créer la requete
                string maRequete = @"SELECT *
FROM 
(
	SELECT top 20 sdb.name AS DatabaseName
		, MAX(bus.backup_finish_date) AS LastBackUpTime 
	FROM sys.databases sdb (nolock)
		LEFT OUTER JOIN msdb.dbo.backupset bus (nolock) ON bus.database_name = sdb.name and bus.is_snapshot !=1";

                // _isSystemDB keeps master, model and msdb in the list. tempdb is always excluded,
                // since it cannot be backed up.
                if (_isSystemDB)
                    maRequete += " where sdb.name != 'tempdb' ";
                else
                    maRequete += " where sdb.name not in ('master', 'tempdb', 'model', 'msdb') ";

                // State 6 is OFFLINE in sys.databases. The offsets are added to GETDATE(), so a
                // past threshold needs negative values. For example, _jour=-1, _heure=0, _minute=0
                // reports databases never backed up or last backed up more than 24 hours ago. TOP
                // 20 is applied inside the subquery, never-backed-up (NULL) and oldest first,
                // before the outer filter. So at most 20 rows come back. Snapshot backups are not
                // counted.
                maRequete += @"
        AND sdb.state != 6
    group by sdb.name
    order by LastBackUpTime, DatabaseName
)a
where a.LastBackUpTime is null or a.LastBackUpTime < dateadd(DAY, " + _jour.ToString() + ", dateadd(HOUR, " + _heure.ToString() + ", dateadd(MINUTE, " + _minute.ToString() + ", GETDATE())))";

                // Lancer la requête
                maTable = sql.k_SqlLibre(maRequete);

                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {

            }

            // Retourner la table
            return maTable;
        }

        /// <summary>
        /// Méthode permettant d'ajouter un enregistrement dans la bdd
        /// </summary>
        public void Creer(string pNom, string pDescription, string pPort, int pAuthentification, string pLogin, string pPassword, int pServer)
        {
            // Variables
            K_Sql sql = new K_Sql();
            sql.OuvreConnection();

            // Appeler la methode de la bdd
            sql.K_Instance_Creer(pNom, pDescription, pPort, pAuthentification, pLogin, pPassword, pServer);

            // Fermer la connection
            sql.FermeConnection();
        }

        /// <summary>
        /// Méthode permettant de modifier un enregistrement dans la bdd à partir de son ID
        /// </summary>
        public void MettreAJour( string pNom, string pDescription, string pPort, int pAuthentification, string pLogin, string pPassword, int pServer)
        {
            // Variables
            K_Sql sql = new K_Sql();
            sql.OuvreConnection();

            // Appeler la methode de la bdd
            sql.K_Instance_MettreAJour(_id, pNom, pDescription, pPort, pAuthentification, pLogin, pPassword, pServer);

            // Fermer la connection
            sql.FermeConnection();

            // The next load by id or by the old name reads the new values.
            MemoryCache.Default.Remove("InstanceFULL-" + _id.ToString());
            MemoryCache.Default.Remove("InstanceID-" + _name + "-" + _k_serveur_id.ToString());
        }

        /// <summary>
        /// Méthode permettant de supprimer un enregistrement dans la bdd à partir de son ID
        /// </summary>
        public void Supprimer()
        {
            // Variables
            K_Sql sql = new K_Sql();
            sql.OuvreConnection();

            // Appeler la methode de la bdd
            sql.K_Instance_Supprimer(this._id);

            // Fermer la connection
            sql.FermeConnection();

            MemoryCache.Default.Remove("InstanceFULL-" + _id.ToString());
            MemoryCache.Default.Remove("InstanceID-" + _name + "-" + _k_serveur_id.ToString());
        }

        /// <summary>
        /// Méthode permettant de charger les données de Dashboard avec le System.Exception
        /// </summary>
        /// <param name="_ex">System.Exception</param>
        /// <returns>Data</returns>
        public DataTable GetDashboard(out Exception _ex)
        {
            // Variables
            K_Sql sql = new K_Sql();
            // OuvreConnection is outside any try, so a connection failure throws to the caller
            // instead of landing in _ex.
            sql.OuvreConnection(this);
            DataTable monTableRetour = sql.GetDashboardInstance(out _ex);
            sql.FermeConnection();

            // Retourner monTableRetour
            return monTableRetour;
        }

        /// <summary>
        /// Méthode permettant de récupérer les information du serveur Server SMO
        /// </summary>
        /// <returns>Retourne un objet de type Server</returns>
        public MSSQLSMO.Server GetServer()
        {
            // Variables
            SMOConnection maConnection = new SMOConnection(this);
            // Each call builds a new SMOConnection and SMO Server. Nothing here disconnects them.
            MSSQLSMO.Server maServeur = new MSSQLSMO.Server(maConnection.MaConnection);

            // Retourner maServeur
            return maServeur;
        }

        /// <summary>
        /// Méthode permettant de récupérer la liste des databases à un objet QuaviTro.K_DataBase
        /// </summary>
        /// <returns>Liste de QuaviTro.K_DataBase</returns>
        public List<K_DataBase> GetListeDatabase(out Exception _ex)
        {
            // Variables
            int _tokenDBTaille = 0;
            List<K_DataBase> _listeDB = new List<K_DataBase>();
            _ex = null;

            // Ouvrir le serveur
            SMOConnection cnn = new SMOConnection(this);
            try
            {
                MSSQLSMO.Server Serveur = new MSSQLSMO.Server(cnn.MaConnection);
                // SetDefaultInitFields makes SMO fetch these properties in the enumeration query.
                // Without it, reading each one below would cost a round-trip per database.
                Serveur.SetDefaultInitFields(typeof(MSSQLSMO.Database), new string[] { "Name", "MirroringStatus", "UserAccess", "ReadOnly", "Status" });

                // This is loaded once; its Name is passed to every K_DataBase below.
                K_Serveur _serveur = new K_Serveur(this._k_serveur_id);

                foreach (MSSQLSMO.Database _db in Serveur.Databases)
                {
                    // Only the first 700 databases are listed. The counter keeps running past
                    // that, but no more are added. Tags are concatenated, for example " (Single
                    // User) (Read Only)".
                    if (_tokenDBTaille < 700)
                    {
                        K_DataBase _database = new K_DataBase(_db.Name, _name, _serveur.Name);
                        _database.InfoComplementaire = string.Empty;

                        if (_db.MirroringStatus != MSSQLSMO.MirroringStatus.None)
                            _database.InfoComplementaire += " (" + _db.MirroringStatus + ")";

                        if (_db.UserAccess == MSSQLSMO.DatabaseUserAccess.Single)
                            _database.InfoComplementaire += " (Single User)";

                        if (_db.UserAccess == MSSQLSMO.DatabaseUserAccess.Restricted)
                            _database.InfoComplementaire += " (Resctricted User)";

                        if (_db.ReadOnly)
                            _database.InfoComplementaire += " (Read Only)";

                        if (_db.Status != MSSQLSMO.DatabaseStatus.Normal)
                            _database.InfoComplementaire += " (" + _db.Status + ")";

                        _listeDB.Add(_database);
                    }

                    _tokenDBTaille++;
                }
            }
            catch (Exception ex)
            {
                // On failure, the databases added so far are returned together with the exception.
                _ex = ex;
            }
            finally
            {
                // Déconnecter du serveur
                cnn.Deconnecter();
            }

            // Retourner la liste
            return _listeDB;
        }

        /// <summary>
        /// Méthode permettant de sauvegarder le code "lu" par l'utilisateur
        /// </summary>
        /// <param name="colonne">Nom de la colonne</param>
        /// <param name="_dateLu">Date du clic sur le panel dashboard</param>
        /// <param name="_message">Message retourné</param>
        public void Dashboard_SauvegarderDejaLu(string colonne, DateTime _dateLu, out string _message)
        {
            // Variables
            _message = string.Empty;

            try
            {
                K_Sql sql = new K_Sql();
                sql.OuvreConnection();

                // An unknown column name does nothing and leaves _message empty.
                switch (colonne)
                {
                    case "statutErrorLog":
                        sql.K_Dashboard_SauvegarderErreurDejaLu(this._id, _dateLu);
                        break;
                    case "statutJobError":
                        sql.K_Dashboard_SauvegarderJobDejaLu(this._id, _dateLu);
                        break;


                    case "statutSSRSError":
                        sql.K_Dashboard_SauvegarderSSRSDejaLu(this._id, _dateLu);
                        break;

                    default:
                        break;
                }

                // Fermer la connexion
                sql.FermeConnection();
            }
            catch (Exception ex)
            {
                // Message non null
                _message = ex.Message;
            }
            finally
            {

            }
        }

        /// <summary>
        /// Méthode permettant de récupérer la date du dernier redémarrage de l'instance
        /// </summary>
        /// <param name="_ex">Mettre null dans le paramèter</param>
        /// <returns>DateTime contenant le DateTime.Min si erreur interne ou la valeur du redémarrage du service</returns>
        public DateTime GetLastRetartDate(out Exception _ex)
        {
            // Variables
            DataTable maTable = new DataTable();
            _ex = null;
            DateTime dateRetour = DateTime.MinValue;

            try
            {
                // Classe K_Sql
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this);

                // Requete format
                string maRequete = @"select create_date from sys.databases where database_id = 2";

                // Récupérer les résultats
                maTable = sql.k_SqlLibre(maRequete);

                // Fermer la connexion
                sql.FermeConnection();

                // database_id 2 is tempdb, which is recreated at each service start, so its
                // create_date is the last start time. TryParse also sets MinValue when it fails,
                // so MinValue means no row, an unparsable value, or an error.
                if (maTable.Rows.Count > 0)
                    DateTime.TryParse(maTable.Rows[0][0].ToString(), out dateRetour);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            // Retourner dateRetour
            return dateRetour;
        }

        /// <summary>
        /// Méthode permettant de récupérer les bases de données Report Service
        /// </summary>
        /// <param name="_ex">Mettre null dans le paramètre</param>
        /// <returns>List&lt;string&gt;</returns>
        public List<string> GetSSRSDatabase(out Exception _ex)
        {
            // Variables
            DataTable maTable = new DataTable();
            _ex = null;
            List<string> _listeBD = new List<string>();

            ObjectCache cache = MemoryCache.Default;
            // The list is cached per instance id with no expiration, and only after a successful
            // read. An empty list is cached too, so HasSSRSDb stays false for that id while the
            // entry lives. On failure nothing is cached and an empty list is returned. The cached
            // list itself is handed out, so a caller that changes it changes the cache.
            List<string> cacheGetSSRSDatabase = cache["InstanceGetSSRSDatabase-" + _id.ToString()] as List<string>;

            if (cacheGetSSRSDatabase == null)
            {

                try
                {
                    K_Sql sql = new K_Sql();
                    sql.OuvreConnection();

                    maTable = sql.GetListeSSRSDatabase(this._id);
                    sql.FermeConnection();

                    foreach (DataRow _m in maTable.Rows)
                    {
                        _listeBD.Add(_m[0].ToString());
                    }

                    cache.Add(new CacheItem("InstanceGetSSRSDatabase-" + _id.ToString(), _listeBD), new CacheItemPolicy());
                }
                catch (Exception ex)
                {
                    _ex = ex;
                }
            }
            else
            {
                _listeBD = cacheGetSSRSDatabase;
            }

            // Retourner la liste
            return _listeBD;
        }

        /// <summary>
        /// Méthode permettant de récupérer la list des job en history entre les dates
        /// </summary>
        /// <param name="_ex">System.Exception</param>
        /// <param name="dateDebut">Date début</param>
        /// <param name="dateFin">Date fin</param>
        /// <returns>List&lt;QuaviTro.K_Job&gt;</returns>
        public List<K_Job> GetJobHistory(out Exception _ex, DateTime dateDebut, DateTime dateFin, bool jobWithoutHistory, string filtreCategory)
        {
            // Variables
            DataTable maTable = new DataTable();
            _ex = null;
            List<K_Job> maListe = new List<K_Job>();

            try
            {
                // Sql
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this);

                // Date message format
                string _dateDebutMessage = dateDebut.Year.ToString();
                // This builds yyyymmdd, padding month and day to two digits, so month 3 becomes
                // "03".
                if (dateDebut.Month < 10)
                    _dateDebutMessage += "0" + dateDebut.Month.ToString();
                else
                    _dateDebutMessage += dateDebut.Month.ToString();
                if (dateDebut.Day < 10)
                    _dateDebutMessage += "0" + dateDebut.Day.ToString();
                else
                    _dateDebutMessage += dateDebut.Day.ToString();

                // Date message format
                string _dateFinMessage = dateFin.Year.ToString();
                if (dateFin.Month < 10)
                    _dateFinMessage += "0" + dateFin.Month.ToString();
                else
                    _dateFinMessage += dateFin.Month.ToString();
                if (dateFin.Day < 10)
                    _dateFinMessage += "0" + dateFin.Day.ToString();
                else
                    _dateFinMessage += dateFin.Day.ToString();

                // Requête
                maTable = sql.GetJobHistory(_dateDebutMessage, _dateFinMessage, jobWithoutHistory, filtreCategory);
                sql.FermeConnection();

                // Chargement
                foreach (DataRow _m in maTable.Rows)
                {
                    K_Job _job = new K_Job();
                    _job.JobId = _m["job_id"].ToString();
                    _job.JobName = _m["jobname"].ToString();
                    _job.StepId = _m["step_id"].ToString();
                    _job.StepName = _m["stepname"].ToString();
                    _job.RunStatus = _m["run_status"].ToString();
                    _job.RunDate = _m["run_date"].ToString();
                    _job.RunTime = _m["run_time"].ToString();
                    _job.RunDuration = _m["run_duration"].ToString();
                    _job.ProgDebut = _m["progdebutdate"].ToString() + " - " + _m["progdebutheure"].ToString();
                    _job.ProgFrequence = _m["progfrequence"].ToString() + " - " + _m["prodfrequencetout"].ToString();
                    _job.CategoryName = _m["categoryname"].ToString();
                    _job.Message = _m["message"].ToString();
                    _job.IsEnabled = _m["jobenabled"].ToString();

                    // With jobWithoutHistory, rows are not filtered by date. Otherwise a run is
                    // kept if it lies within the range, ends in it, starts in it, or spans it.
                    if (jobWithoutHistory)
                        maListe.Add(_job);
                    else
                    {
                        if (_job.GetDateDebut() >= dateDebut && _job.GetDateFin() <= dateFin)
                            maListe.Add(_job);
                        else if (_job.GetDateFin() >= dateDebut && _job.GetDateFin() <= dateFin)
                            maListe.Add(_job);
                        else if (_job.GetDateDebut() <= dateFin && _job.GetDateDebut() >= dateDebut)
                            maListe.Add(_job);
                        else if (_job.GetDateDebut() <= dateDebut && _job.GetDateFin() >= dateFin)
                            maListe.Add(_job);
                    }
                }

                maTable.Clear();
                maTable.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner la liste
            return maListe;
        }

        /// <summary>
        /// Méthode permettant de récupérer la list des job en history entre les dates
        /// </summary>
        /// <param name="_ex">System.Exception</param>
        /// <param name="dateDebut">Date début</param>
        /// <param name="dateFin">Date fin</param>
        /// <returns>DataTable</returns>
        public DataTable GetJobHistory2(out Exception _ex, DateTime dateDebut, DateTime dateFin, bool _isSuccess)
        {
            // Variables
            DataTable maTable = new DataTable();
            DataTable monDataRetour = new DataTable();
            _ex = null;
            List<K_Job> maListe = new List<K_Job>();

            try
            {
                // Sql
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this);

                // Date message format
                string _dateDebutMessage = dateDebut.Year.ToString();
                if (dateDebut.Month < 10)
                    _dateDebutMessage += "0" + dateDebut.Month.ToString();
                else
                    _dateDebutMessage += dateDebut.Month.ToString();
                if (dateDebut.Day < 10)
                    _dateDebutMessage += "0" + dateDebut.Day.ToString();
                else
                    _dateDebutMessage += dateDebut.Day.ToString();

                // Date message format
                string _dateFinMessage = dateFin.Year.ToString();
                if (dateFin.Month < 10)
                    _dateFinMessage += "0" + dateFin.Month.ToString();
                else
                    _dateFinMessage += dateFin.Month.ToString();
                if (dateFin.Day < 10)
                    _dateFinMessage += "0" + dateFin.Day.ToString();
                else
                    _dateFinMessage += dateFin.Day.ToString();

                // Requête
                maTable = sql.GetJobHistory2(_dateDebutMessage, _dateFinMessage, _isSuccess);
                sql.FermeConnection();

                // Chargement
                foreach (DataRow _m in maTable.Rows)
                {
                    K_Job _job = new K_Job();
                    _job.JobId = _m["job_id"].ToString();
                    _job.JobName = _m["jobname"].ToString();
                    _job.StepId = _m["step_id"].ToString();
                    _job.StepName = _m["stepname"].ToString();
                    _job.RunStatus = _m["run_status"].ToString();
                    _job.RunDate = _m["run_date"].ToString();
                    _job.RunTime = _m["run_time"].ToString();
                    _job.RunDuration = _m["run_duration"].ToString();
                    _job.CategoryName = _m["categoryname"].ToString();
                    _job.Message = _m["message"].ToString();

                    // This uses the same overlap rule as GetJobHistory, always applied.
                    if (_job.GetDateDebut() >= dateDebut && _job.GetDateFin() <= dateFin)
                        maListe.Add(_job);
                    else if (_job.GetDateFin() >= dateDebut && _job.GetDateFin() <= dateFin)
                        maListe.Add(_job);
                    else if (_job.GetDateDebut() <= dateFin && _job.GetDateDebut() >= dateDebut)
                        maListe.Add(_job);
                    else if (_job.GetDateDebut() <= dateDebut && _job.GetDateFin() >= dateFin)
                        maListe.Add(_job);
                }

                maTable.Clear();
                maTable.Dispose();

                // Columns added without a type hold strings, so the start and end dates are
                // converted to text when assigned. Every row gets the same "Add" marker.
                monDataRetour = new DataTable();
                monDataRetour.Columns.Add("timeline");
                monDataRetour.Columns.Add("jobname");
                monDataRetour.Columns.Add("stepname");
                monDataRetour.Columns.Add("startdate");
                monDataRetour.Columns.Add("enddate");
                monDataRetour.Columns.Add("message");

                foreach (K_Job _job in maListe)
                {
                    DataRow _NewRow = monDataRetour.NewRow();
                    _NewRow["timeline"] = "Add";
                    _NewRow["jobname"] = _job.JobName;
                    _NewRow["stepname"] = _job.StepName;
                    _NewRow["startdate"] = _job.GetDateDebut();
                    _NewRow["enddate"] = _job.GetDateFin();
                    _NewRow["message"] = _job.Message;
                    monDataRetour.Rows.Add(_NewRow);
                }

            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner la liste
            return monDataRetour;
        }

        /// <summary>
        /// Méthode permettant de récupérer les filtres de job
        /// </summary>
        public DataTable GetJobCategory(out Exception _ex)
        {
            // Variables
            K_Sql sql = new K_Sql();
            sql.OuvreConnection(this);
            DataTable monTableRetour = sql.GetInstanceJobCategory(out _ex);
            sql.FermeConnection();

            // Retourner monTableRetour
            return monTableRetour;
        }


        /// <summary>
        /// Méthode permettant de supprimer au niveau de l'instance, toutes les
        /// bases de données REPORT
        /// </summary>
        public void SupprimerAllSSRSDb(out Exception _ex)
        {
            // Variables
            _ex = null;
            K_Sql sql = new K_Sql();
            // Closing in finally releases the connection whether or not the delete succeeds.
            try
            {
                sql.OuvreConnection();
                sql.SSRSDbSupprimer(this._id);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                sql.FermeConnection();
            }
        }

        /// <summary>
        /// Méthode permettant de savoir si l'instance utilisé les base de donées
        /// de rapports (ReportServer) 
        /// </summary>
        /// <param name="_ex">Mettre null dans le paramètre</param>
        /// <returns>Booléen (True/False)</returns>
        public bool HasSSRSDb(out Exception _ex)
        {
            // Variables
            bool hasSSRSDb = false;
            _ex = null;

            // Charger la liste
            List<string> _lList = GetSSRSDatabase(out _ex);
            // A failed lookup also gives an empty list, so false can mean the error is in _ex.
            if (_lList.Count > 0)
                hasSSRSDb = true;

            // Retourner hasSSRSDb
            return hasSSRSDb;
        }

        /// <summary>
        /// Méthode permettant de charger la timeline
        /// </summary>
        /// <param name="_ex">System.Exception</param>
        /// <returns>Liste de QuaviTro.K_Timeline</returns>
        public List<K_Timeline> GetTimeline(out Exception _ex, DateTime dateDebut, DateTime dateFin, bool myEvent, bool logEvent, bool jobEvent)
        {
            // Variables
            DataTable maTable = new DataTable();
            _ex = null;
            List<K_Timeline> maListeRetour = new List<K_Timeline>();

            try
            {
                // Sql
                K_Sql sql = new K_Sql();
                sql.OuvreConnection();
                maTable = sql.GetTimelineHistory(this._id, dateDebut, dateFin);
                sql.FermeConnection();

                bool _savOK;

                foreach (DataRow _m in maTable.Rows)
                {
                    _savOK = false;

                    // Event types 1, 2 and 3 are kept only when myEvent, logEvent and jobEvent are
                    // set, respectively. Any other type is dropped.
                    if (_m["eventtype"].ToString() == "1")
                    {
                        if (myEvent)
                            _savOK = true;
                    }

                    if (_m["eventtype"].ToString() == "2")
                    {
                        if (logEvent)
                            _savOK = true;
                    }

                    if (_m["eventtype"].ToString() == "3")
                    {
                        if (jobEvent)
                            _savOK = true;
                    }

                    if (_savOK)
                    {
                        K_Timeline _adding = new K_Timeline();

                        // A value that does not parse throws and ends the loop. The events read so
                        // far are returned with _ex.
                        _adding.DateDebut = DateTime.Parse(_m["datedebut"].ToString());
                        _adding.Description = _m["description"].ToString();
                        _adding.EventType = int.Parse(_m["eventtype"].ToString());
                        _adding.Id = int.Parse(_m["id"].ToString());
                        _adding.InstanceId = int.Parse(_m["instanceid"].ToString());
                        _adding.IsDuration = bool.Parse(_m["isduration"].ToString());
                        _adding.Titre = _m["titre"].ToString();
                        _adding.CreatedBy = _m["createdby"].ToString();
                        _adding.UpdatedBy = _m["updatedby"].ToString();

                        // datefin is read only for duration events; the others keep DateFin at its
                        // default.
                        if (_adding.IsDuration)
                            _adding.DateFin = DateTime.Parse(_m["datefin"].ToString());

                        maListeRetour.Add(_adding);
                    }
                }

                maTable.Clear();
                maTable.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner maListeRetour
            return maListeRetour;
        }

        /// <summary>
        /// Methode permettant de récupérer la durée de décallage de l'instance.
        /// ATTENTION, cela ne peut pas fonctionner si le client décide de tourner
        /// ses serveurs dans des pays de dates différentes
        /// </summary>
        /// <param name="_message">System.Exception converti en string</param>
        /// <returns>System.TimeSpan contenant le décallage de date (CELA NE PEUT PAS SERVIR A CONVERTIR UN ERRORLOG EN SERVER TIME)</returns>
        public TimeSpan GetDecallage(out string _message)
        {
            // Variables
            TimeSpan _retour = new TimeSpan();
            _message = string.Empty;

            // Cache
            ObjectCache cache = MemoryCache.Default;
            // The offset is stored on the cached object for this id, not on this one, so every
            // K_Instance for that id shares it. With no cached object, it is recomputed on every
            // call.
            K_Instance cacheClass = cache["InstanceFULL-" + this._id.ToString()] as K_Instance;

            if (cacheClass == null || !cacheClass._isDecallageVerifie)
            {
                try
                {
                    // Variables
                    DataTable maTable = new DataTable();

                    // Objet sql
                    K_Sql sql = new K_Sql();
                    sql.OuvreConnection(this);

                    // Créer la requete
                    string maRequete = @"select GETDATE()";

                    // Lancer la requête
                    maTable = sql.k_SqlLibre(maRequete);

                    // Fermer la connexion
                    sql.FermeConnection();

                    // Obtenir le "temps"
                    DateTime _dateTemps = DateTime.Parse(maTable.Rows[0][0].ToString());
                    // The offset is positive when the server is ahead: server 10:05 and local
                    // 10:00 give +5 min. It includes the query round-trip. Both parses use the
                    // current culture. On failure it returns a zero TimeSpan and is not marked
                    // verified, so the next call retries.
                    _retour = _dateTemps - DateTime.Now;

                    if (cacheClass != null)
                    {
                        cacheClass._isDecallageVerifie = true;
                        cacheClass._decallage = _retour;
                    }

                }
                catch (Exception ex)
                {
                    _message = ex.Message;
                }
            }
            else
            {
                _retour = cacheClass._decallage;
            }

            // Retourner _retour
            return _retour;
        }

        /// <summary>
        /// Methode permettant de récupérer le dernier l'historique de sauvegarde de l'instance
        /// </summary>
        /// <param name="_ex">Mettre null dans les paramètres</param>
        /// <returns>DataTable</returns>
        public DataTable GetSauvegardeInstanceDashboard(out Exception _ex)
        {
            // Variables
            K_Sql sql = new K_Sql();
            DataTable monTableRetour = new DataTable();
            // OuvreConnection is outside any try here too, so connection failures throw to the
            // caller.
            sql.OuvreConnection();
            monTableRetour = sql.GetSauvegardeInstanceDashboard(this._id, out _ex);
            sql.FermeConnection();

            // Retourner monTableRetour
            return monTableRetour;
        }

        public void DashboardSauvegarderHistorique(string _typeSauvegarde, DateTime _horodatage, string _libelle, long _valeur, out string _message)
        {
            // Variables
            _message = string.Empty;
            K_Sql sql = new K_Sql();

            try
            {
                sql.OuvreConnection();
                sql.DashboardSauvegarderHistorique(_typeSauvegarde, this._id, _horodatage, _libelle, _valeur);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                sql.FermeConnection();
            }
        }

        public void DashboardEffacerHistorique(string _typeSauvegarde, DateTime _horodatage, out string _message)
        {
            // Variables
            _message = string.Empty;
            K_Sql sql = new K_Sql();

            try
            {
                sql.OuvreConnection();
                sql.DashboardEffacerHistorique(_typeSauvegarde, this._id, _horodatage);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                sql.FermeConnection();
            }
        }

        public DateTime DashboardHistoriqueLastDate(string _typeSauvegarde, string _libelle, out string _message)
        {
            // Variables
            DateTime _dateRetour = DateTime.MaxValue;
            _message = string.Empty;
            K_Sql sql = new K_Sql();

            try
            {
                sql.OuvreConnection();
                DataTable monRetour = sql.DashboardHistoriqueLastDate(_typeSauvegarde, this._id, _libelle);

                // MaxValue comes back only when no row is returned. A row whose value does not
                // parse yields MinValue, because TryParse sets its out argument to that on
                // failure.
                if (monRetour.Rows.Count > 0)
                    DateTime.TryParse(monRetour.Rows[0][0].ToString(), out _dateRetour);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner _dateRetour
            return _dateRetour;
        }

        public DataTable DashboardGetHistorique(string _typeSauvegarde, string _libelle, out string _message, DateTime _dateDebut, DateTime _dateFin)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _message = string.Empty;
            K_Sql sql = new K_Sql();

            try
            {
                sql.OuvreConnection();
                monRetour = sql.DashboardGetHistorique(_typeSauvegarde, this._id, _libelle, _dateDebut, _dateFin);
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner monRetour
            return monRetour;
        }

        public DataTable DashboardGetLibelle(string _typeSauvegarde, out Exception _ex)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;
            K_Sql sql = new K_Sql();

            try
            {
                sql.OuvreConnection();
                monRetour = sql.DashboardGetLibelle(_typeSauvegarde, this._id);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner monRetour
            return monRetour;
        }

        /// <summary>
        /// Méthode permettant de récupérer l'historique CPU de l'instance
        /// </summary>
        /// <param name="_ex">Mettre null lors de l'appel</param>
        /// <returns>System.DataTable</returns>
        public DataTable GetCpuHistory(out Exception _ex)
        {
            // Variables
            DataTable monTableRetour = new DataTable();
            _ex = null;
            K_Sql sql = new K_Sql();

            try
            {
                sql.OuvreConnection(this);
                monTableRetour = sql.InstanceCpuHistory();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner monTableRetour
            return monTableRetour;
        }

        /// <summary>
        /// Méthode permettant de fermer et d'ouvrir un nouvel ErrorLog
        /// </summary>
        public void CycleErrorLog()
        {
            // Variables
            K_Serveur _serveur = new K_Serveur(this.K_serveur_id);
            K_DataBase _db = new K_DataBase("master", _name, _serveur.Name);
            // sp_cycle_errorlog closes the current error log and starts a new one. After it,
            // GetErrorLog, which reads only the current log, sees just the entries written since.
            // Failures here are not caught.
            _db.maDb().ExecuteNonQuery("exec sp_cycle_errorlog");
        }

        /// <summary>
        /// Méthode permettant de récupérer les groups de disponibilité de l'instance
        /// </summary>
        /// <param name="_ex">Mettre null dans la méthode</param>
        /// <returns>Datatable</returns>
        public DataTable GetAvalabilityGroup(out Exception _ex)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;
            K_Sql sql = new K_Sql();

            try
            {
                sql.OuvreConnection(this, 3);
                monRetour = sql.GetAvailabilityGroups();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                sql.FermeConnection();
            }

            // Retourner monRetour
            return monRetour;
        }

        /// <summary>
        /// Méthode permettant de récupérer les informations du SPProfiler
        /// </summary>
        /// <param name="_ex">Mettre null dans les paramètres</param>
        /// <param name="_waitForDelay">Attendre X seconde</param>
        /// <returns>Liste de KankuruChart.SPProfiler</returns>
        public List<SPProfiler> GetLiveSPProfiler(out Exception _ex, string _waitForDelay)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;
            List<SPProfiler> monGraphique = new List<SPProfiler>();

            try
            {

                // Classe sql
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this);
                
                monRetour = sql.k_LiveSPProfiler (_waitForDelay);
                sql.FermeConnection();

                // DataRow en cours
                SPProfiler _profiler;

                // Pour chaque données
                foreach (DataRow _m in monRetour.Rows)
                {
                    _profiler = new SPProfiler();
                    // int.Parse throws OverflowException for a counter above Int32.MaxValue. The
                    // loop stops there, and the rows already read are returned with _ex.
                    // SPProfiler2 reads the same counters as long.
                    _profiler.Cpu = int.Parse(_m["cpu"].ToString());
                    _profiler.DbName = _m["dbname"].ToString();
                    _profiler.ElapsedTime = int.Parse(_m["elapsed_time"].ToString());
                    _profiler.ExecutionCount = int.Parse(_m["excount"].ToString());
                    _profiler.LogicalRead = int.Parse(_m["logicalread"].ToString());
                    _profiler.LogicalWrite = int.Parse(_m["logicalwrite"].ToString());
                    _profiler.ObjectName = _m["objectname"].ToString();
                    _profiler.PhysicalRead = int.Parse(_m["physicalread"].ToString());

                    // Ajouter dans la liste
                    monGraphique.Add(_profiler);
                }

                // Vider la grosse table
                monRetour.Clear();
                monRetour.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                
            }

            // Retourner monGraphique
            return monGraphique;
        }

        /// <summary>
        /// Méthode permettant de récupérer les informations du SPProfiler
        /// </summary>
        /// <param name="_ex">Mettre null dans les paramètres</param>
        /// <returns>Liste de KankuruChart.SPProfiler2</returns>
        public List<SPProfiler2> GetLiveSPProfiler2(out Exception _ex)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;
            List<SPProfiler2> monGraphique = new List<SPProfiler2>();

            try
            {

                // Classe sql
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this);

                monRetour = sql.k_LiveSPProfiler2();
                sql.FermeConnection();

                // DataRow en cours
                SPProfiler2 _profiler;

                // Pour chaque données
                foreach (DataRow _m in monRetour.Rows)
                {
                    _profiler = new SPProfiler2();
                    _profiler.Cpu = long.Parse(_m["cpu"].ToString());
                    _profiler.DbName = _m["dbname"].ToString();
                    _profiler.ElapsedTime = long.Parse(_m["elapsed_time"].ToString());
                    _profiler.ExecutionCount = long.Parse(_m["excount"].ToString());
                    _profiler.LogicalRead = long.Parse(_m["logicalread"].ToString());
                    _profiler.LogicalWrite = long.Parse(_m["logicalwrite"].ToString());
                    _profiler.ObjectName = _m["objectname"].ToString();
                    _profiler.PhysicalRead = long.Parse(_m["physicalread"].ToString());
                    _profiler.DatabaseId = int.Parse(_m["database_id"].ToString());
                    _profiler.ObjectId = int.Parse(_m["object_id"].ToString());
                    _profiler.PlanHandle = "0x" + BitConverter.ToString((byte[])_m["plan_handle"]).Replace("-", "");

                    // Ajouter dans la liste
                    monGraphique.Add(_profiler);
                }

                // Vider la grosse table
                monRetour.Clear();
                monRetour.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner monGraphique
            return monGraphique;
        }

        /// <summary>
        /// Méthode permettant de récupérer les informations du QueryProfiler
        /// </summary>
        /// <param name="_ex">Mettre null dans les paramètres</param>
        /// <returns>Liste de KankuruChart.QueryProfiler</returns>
        public List<QueryProfiler> GetLiveQueryProfiler(out Exception _ex)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;
            List<QueryProfiler> monGraphique = new List<QueryProfiler>();

            try
            {

                // Classe sql
                K_Sql sql = new K_Sql();
                sql.OuvreConnection(this);

                monRetour = sql.k_LiveQueryProfiler();
                sql.FermeConnection();

                // DataRow en cours
                QueryProfiler _profiler;

                // Pour chaque données
                foreach (DataRow _m in monRetour.Rows)
                {
                    _profiler = new QueryProfiler();
                    _profiler.Cpu = long.Parse(_m["cpu"].ToString());
                    _profiler.DbName = _m["dbname"].ToString();
                    _profiler.ElapsedTime = long.Parse(_m["elapsed_time"].ToString());
                    _profiler.ExecutionCount = long.Parse(_m["excount"].ToString());
                    _profiler.LogicalRead = long.Parse(_m["logicalread"].ToString());
                    _profiler.LogicalWrite = long.Parse(_m["logicalwrite"].ToString());
                    _profiler.Query = _m["query"].ToString();
                    _profiler.PhysicalRead = long.Parse(_m["physicalread"].ToString());
                    _profiler.DatabaseId = int.Parse(_m["database_id"].ToString());

                    // Ajouter dans la liste
                    monGraphique.Add(_profiler);
                }

                // Vider la grosse table
                monRetour.Clear();
                monRetour.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner monGraphique
            return monGraphique;
        }

        public DataTable GetReplication(out Exception _ex)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;

            // Merge adds each database's rows and any new columns into one table. A failure on one
            // database stops the loop and returns what was merged so far.
            try
            {
                // Déclaration objet
                MSSQLSMO.Server _server = this.GetServer();

                // Pour chaque base
                foreach (MSSQLSMO.Database _db in _server.Databases)
                {
                    // Ajouter la DT de retour
                    monRetour.Merge(KMO.KDatabase.GetReplicationDetails(_db));
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner monRetour
            return monRetour;
        }

        /// <summary>
        /// Methode permettant de récupérer les statistiques de réplication
        /// </summary>
        public DataTable GetReplicationStats(out Exception _ex, DateTime debut, DateTime fin, string databaseName)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;

            try
            {
                // Déclaration objet
                MSSQLSMO.Server _server = this.GetServer();
                MSSQLSMO.Database _db = _server.Databases[databaseName];
                monRetour = KMO.KDatabase.GetReplicationLatencyStats(_db, debut, fin);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner monRetour
            return monRetour;
        }

        /// <summary>
        /// Methode permettant de récupérer les logs d'erreurs de la réplication
        /// </summary>
        public DataTable GetReplicationError(out Exception _ex)
        {
            // Variables
            DataTable monRetour = new DataTable();
            _ex = null;

            try
            {
                // Déclaration objet
                MSSQLSMO.Server _server = this.GetServer();

                // Only databases KMO reports as distributors are read, for a window starting 24
                // hours before the local time.
                IEnumerable<MSSQLSMO.Database> _distributeurs = _server.Databases.Cast<MSSQLSMO.Database>().Where(d => KMO.KDatabase.IsDistributor(d));

                // Pour chaque base
                foreach (MSSQLSMO.Database _db in _distributeurs)
                {
                    // Navication dans la réplication (erreur)
                    monRetour.Merge(KMO.KDatabase.GetReplicationErrorLog(_db, DateTime.Now.AddHours(-24)));
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner monRetour
            return monRetour;
        }

        /// <summary>
        /// Méthode permettant de récupérer les bases distributeurs de la réplication
        /// </summary>
        /// <param name="_ex">Mettre null</param>
        /// <returns>List&lt;string&gt;</returns>
        public List<string> GetDistributionDB(out Exception _ex)
        {
            // Variables
            _ex = null;
            List<string> liste = new List<string>();

            try
            {
                // Déclaration objet
                MSSQLSMO.Server _server = this.GetServer();

                // Naviguer dans les bases de données
                IEnumerable<MSSQLSMO.Database> _distributeurs = _server.Databases.Cast<MSSQLSMO.Database>().Where(d => KMO.KDatabase.IsDistributor(d));

                // Trouver les noms
                liste = _distributeurs.Select(d => d.Name).ToList();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner liste
            return liste;
        }

        /// <summary>
        /// Méthode permettant de récupérer le nom du distributor
        /// </summary>
        /// <param name="_ex">Mettre null</param>
        /// <returns>String</returns>
        public string GetDistributor(out Exception _ex)
        {
            // Variables
            _ex = null;
            string retour = string.Empty;
            string requete = @"EXEC sp_helpDistributor";

            try
            {
                // Déclaration objet
                MSSQLSMO.Server _server = this.GetServer();
                MSSQLSMO.Database _db = _server.Databases["master"];

                // Exécutin de la requête
                DataSet dataSet = _db.ExecuteWithResults(requete);

                // The distributor name is taken only when exactly one table with one row comes
                // back. Otherwise the empty string is returned.
                if (dataSet.Tables.Count == 1 && dataSet.Tables[0].Rows.Count == 1)
                    retour = dataSet.Tables[0].Rows[0]["distributor"].ToString();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {

            }

            // Retourner retour
            return retour;
        }
        #endregion
    }
    #endregion
}
