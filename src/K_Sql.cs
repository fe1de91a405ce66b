using System;
using System.Data;
using System.Data.SqlClient;

namespace QuaviTro
{
    /// <summary>
    /// An instance keeps its connection between calls, so every call made through one instance
    /// shares that single SqlConnection and, for the methods that create # tables, its session.
    /// </summary>
    public class K_Sql
    {
        /// <summary>
        /// Every method hands this connection to its SqlDataAdapter or SqlCommand. Each
        /// OuvreConnection overload except the parameterless one assigns a fresh SqlConnection here
        /// whatever the current one's state, so the last overload called decides which server and
        /// database later queries reach.
        /// </summary>
        private SqlConnection _maConn;
        /// <summary>
        /// Collects server messages raised through the connection's InfoMessage event while
        /// k_SqlLibre runs; k_SqlLibre clears it on entry, so it only reflects the most recent
        /// free-text query.
        /// </summary>
        private string _infoMessage;

        /// <summary>
        /// Lets a caller read the current connection or put its own in place; a connection set here
        /// is used as is by every later method, FermeConnection included.
        /// </summary>
        public SqlConnection MaConn
        {
            get { return _maConn; }
            set { _maConn = value; }
        }

        private System.Collections.Hashtable _mesStats;

        public System.Collections.Hashtable MesStats
        {
            get { return _mesStats; }
            set { _mesStats = value; }
        }

        /// <summary>
        /// Text gathered by _maConn_InfoMessage during the last k_SqlLibre call, one message per
        /// line, each followed by Environment.NewLine.
        /// </summary>
        public string InfoMessage
        {
            get { return _infoMessage; }
            set { _infoMessage = value; }
        }
        
        /// <summary>
        /// Opens the configured connection right away but does not keep the error text
        /// OuvreConnection returns, so a failed open does not throw here. _maConn is then null if
        /// the connection object could not be built, or a closed SqlConnection if Open failed.
        /// Later Fill calls try to open it again, while ExecuteNonQuery calls throw.
        /// </summary>
        public K_Sql()
        {
            OuvreConnection();
        }

        /// <summary>
        /// Reuses the current connection unless there is none or its State is exactly Closed;
        /// connections in any other state, Broken included, are kept as they are. Returns an empty
        /// string when nothing failed and the exception's Message otherwise, so callers test the
        /// result for emptiness instead of catching.
        /// </summary>
        public string OuvreConnection()
        {
            string _message = string.Empty;
            try
            {
                // The null test comes first so that State is never read on a missing connection;
                // the || stops evaluation there.
                if (_maConn == null
                    || _maConn.State == ConnectionState.Closed)
                {
                    // If K_Configuration.ConnectionString() or the SqlConnection constructor
                    // throws, _maConn keeps its previous value; if only Open throws, _maConn
                    // already holds the new, unopened connection.
                    _maConn = new SqlConnection(K_Configuration.ConnectionString());
                    _maConn.Open();
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }

            return _message;
        }

        /// <summary>
        /// Always builds a new connection from the instance's ChaineConnexion(), even when one is
        /// already open. Every exception is dropped, so after a failure _maConn holds either an
        /// unopened connection (Open failed) or the previous one (building failed); only
        /// MaConn.State tells the caller which.
        /// </summary>
        public void OuvreConnection(K_Instance i)
        {
            try
            {
                _maConn = new SqlConnection(i.ChaineConnexion());
                _maConn.Open();
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Same as the one-argument overload, but it hands delaiConn to ChaineConnexion and lets
        /// any exception reach the caller, so a failed open is reported directly.
        /// </summary>
        public void OuvreConnection(K_Instance i, int delaiConn)
        {
            _maConn = new SqlConnection(i.ChaineConnexion(delaiConn));
            _maConn.Open();
        }

        /// <summary>
        /// The exception is caught and ignored. The caller sees a connection that may not be open.
        /// </summary>
        public void OuvreConnection(K_Instance i, string _dB)
        {
            try
            {
                // The connection string comes from ChaineConnexion(_dB). Whatever database it
                // names is the one every later query on this object runs in, which decides what
                // the methods reading sys.indexes, sys.columns or DB_ID() see.
                _maConn = new SqlConnection(i.ChaineConnexion(_dB));
                _maConn.Open();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Database-plus-delaiConn variant; like the other delaiConn overload it has no catch, so
        /// Open errors propagate.
        /// </summary>
        public void OuvreConnection(K_Instance i, string _dB, int delaiConn)
        {
            _maConn = new SqlConnection(i.ChaineConnexion(_dB, delaiConn));
            _maConn.Open();
        }

        /// <summary>
        /// Uses the caller's connection string verbatim; errors from building or opening the
        /// connection propagate.
        /// </summary>
        public void OuvreConnection(string connexionString)
        {
            _maConn = new SqlConnection(connexionString);
            _maConn.Open();
        }

        /// <summary>
        /// Closes then disposes the current connection and hides every exception, including the
        /// NullReferenceException raised when no connection was ever created. _maConn still
        /// references the disposed object afterwards; its State reads Closed, so a later
        /// OuvreConnection() builds a new connection instead of reusing it.
        /// </summary>
        public void FermeConnection()
        {
            try
            {
                _maConn.Close();
                _maConn.Dispose();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Errors reach the caller, as in the other constructor queries. A null group is read as 0
        /// through coalesce.
        /// </summary>
        public DataTable K_Serveur_Constructeur(int serveurId)
        {
            // An id with no row gives an empty table that still has the selected columns, not an
            // exception, so callers check Rows.Count.
            DataTable tbl = new DataTable();
            string v_select = "SELECT id, name, description, ipname, coalesce(k_groupe_id, 0) as k_groupe_id FROM k_serveur(nolock) where id = @serveurid";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            // SqlClient matches this to @serveurid in the text. Elsewhere in the class, names
            // given without the @ sign, such as "ID" or "TABLE", get the prefix added and bind the
            // same way.
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@serveurid", serveurId));

            // Fill opens _maConn itself when it is closed and closes it again afterwards, while an
            // already open connection is left open. The methods that use ExecuteNonQuery instead
            // need the connection open beforehand.
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Looks a server up by exact name and returns its id, or 0 when no row or more than one
        /// row has that name, so 0 stands for both "absent" and "ambiguous".
        /// </summary>
        public int K_Serveur_Get_Id(string serveurNom)
        {
            int id = 0;
            
            string v_select = "SELECT id FROM k_serveur(nolock) where name = @serveurNom";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@serveurNom", serveurNom));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if (tbl.Rows.Count == 1)
            {
                id = int.Parse(tbl.Rows[0]["id"].ToString());
            }

            return id;
        }

        /// <summary>
        /// Returns the instance row with its server's ipname. Because of the inner join, an
        /// instance whose k_serveur_id matches no k_serveur row yields an empty table, just as an
        /// unknown instanceId does. authuser and authpsw come back as stored.
        /// </summary>
        public DataTable K_Instance_Constructeur(int instanceId)
        {
            string v_select = "SELECT i.[name],i.[description],i.[ipport],i.[authmode],i.[authuser],i.[authpsw], i.k_serveur_id, s.ipname FROM k_instances i(nolock) inner join k_serveur s(nolock) on i.k_serveur_id = s.id where i.id = @instanceId";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@instanceId", instanceId));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Instance names are looked up within one server, so the same name on two servers resolves
        /// separately; the result is 0 when nothing or more than one row matches.
        /// </summary>
        public int K_Instance_Get_Id(string instanceNom, int serveurId)
        {
            int id = 0;

            string v_select = "SELECT i.id FROM k_instances i (nolock) where i.name = @instanceName and i.k_serveur_id = @serveurId";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@instanceName", instanceNom));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@serveurId", serveurId));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if (tbl.Rows.Count == 1)
            {
                id = int.Parse(tbl.Rows[0]["id"].ToString());
            }

            return id;
        }

        /// <summary>
        /// Returns the group's name and couleur. An id with no row, such as the 0 that
        /// K_Serveur_Constructeur reports for ungrouped servers when no group row has id 0, gives
        /// an empty table.
        /// </summary>
        public DataTable K_Groupe_Constructeur(int groupeId)
        {
            string v_select = "SELECT g.[name],g.[couleur] FROM k_groupes g (nolock) where g.id = @groupeId";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@groupeId", groupeId));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Group lookup by exact name, with the same rule as K_Serveur_Get_Id: 0 for none or for
        /// several.
        /// </summary>
        public int K_Groupe_Get_Id(string pNom)
        {
            int id = 0;

            string v_select = "SELECT i.id FROM k_groupes i (nolock) where i.name = @Name";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@Name", pNom));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if (tbl.Rows.Count == 1)
            {
                id = int.Parse(tbl.Rows[0]["id"].ToString());
            }

            return id;
        }

        /// <summary>
        /// First step of the job refresh. Creates the session temp tables #sqljobs and
        /// #sqljobs_history, which InsertJob, InsertJobHistory and MiseAJourTables then use. A #
        /// table lives only as long as the session that made it, so _maConn must be open before
        /// this call (ExecuteNonQuery does not open it) and must stay open and unchanged until
        /// MiseAJourTables has run. Calling this twice in one session fails because the tables
        /// already exist.
        /// </summary>
        public void K_Instance_RefreshSqlJobs_CreationTableTemp()
        {
            string v_createSQLJobs = "CREATE TABLE #sqljobs(id int not null, [k_instances_id] [int] NOT NULL, [urn] [varchar](200) NULL, [name] [varchar](100) NULL, [jobid] [varchar](50) NULL, [originatingserver] [varchar](50) NULL, [isenabled] [bit] NULL, [description] [varchar](max) NULL, [startstepid] [int] NULL, [ownerloginname] [varchar](50) NULL, [eventloglevel] [int] NULL, [emaillevel] [int] NULL, [netsendlevel] [int] NULL, [pagelevel] [int] NULL, [deletelevel] [int] NULL, [datecreated] [datetime] NULL, [datelastmodified] [datetime] NULL, [versionnumber] [int] NULL, [categoryid] [int] NULL, [updatedate] [datetime] NULL)";

            SqlCommand v_sqlCommand = new SqlCommand(v_createSQLJobs, _maConn);
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();

            // The history temp table has no key column; each row carries its job's jobid, which
            // MiseAJourTables uses to find the permanent sqljobs row.
            string v_createSQLJobsHistory = "CREATE TABLE #sqljobs_history([sqljobs_id] [int] NULL, [instanceid] [int] NULL, [sqlmessageid] [int] NULL, [message] [varchar](max) NULL, [stepid] [int] NULL, [stepname] [varchar](200) NULL, [sqlseverity] [int] NULL, [jobid] [varchar](50) NULL, [jobname] [varchar](200) NULL, [runstatus] [int] NULL, [rundate] [datetime] NULL, [runduration] [int] NULL, [operatoremailed] [varchar](500) NULL, [operatornetsent] [varchar](500) NULL, [operatorpaged] [varchar](500) NULL, [retriesattempted] [int] NULL, [server] [varchar](200) NULL, [updatedate] [datetime] NULL)";

            SqlCommand v_sqlCommandHistory = new SqlCommand(v_createSQLJobsHistory, _maConn);
            v_sqlCommandHistory.ExecuteNonQuery();
            v_sqlCommandHistory.Dispose();
        }

        /// <summary>
        /// Adds one job row to #sqljobs; call it once per job after CreationTableTemp. Null strings
        /// are stored as empty strings, so an empty value in the temp table, and afterwards in
        /// sqljobs, can come from either.
        /// </summary>
        public void K_Instance_RefreshSqlJobs_InsertJob(
            int id,
            int k_instances_id,
            string urn, 
            string name,
            string jobid,
            string originatingserver,
            bool isenabled,
            string description,
            int startstepid,
            string ownerloginname,
            int eventloglevel,
            int emaillevel,
            int netsendlevel,
            int pagelevel,
            int deletelevel,
            DateTime datecreated,
            DateTime datelastmodified,
            int versionnumber,
            int categoryid,
            DateTime updatedate)
        {
            string v_insertJob = "INSERT INTO [kankuru].[dbo].[#sqljobs](id, [k_instances_id],[urn],[name],[jobid],[originatingserver],[isenabled],[description],[startstepid],[ownerloginname],[eventloglevel],[emaillevel],[netsendlevel],[pagelevel],[deletelevel],[datecreated],[datelastmodified],[versionnumber],[categoryid],[updatedate])" +
"VALUES(@ID, @INSTANCEID, @URN, @NAME, @JOBID, @ORIGINATINGSERVER, @ISENABLED, @DESCRIPTION, @STARTSTEPID, @OWNERLOGINNAME, @EVENTLOGLEVEL, @EMAILLEVEL, @NETSENDLEVEL, @PAGELEVEL, @DELETELEVEL, @DATECREATED, @DATELASTMODIFIED, @VERSIONNUMBER, @CATEGORYID, @UPDATEDATE)";

            SqlCommand v_sqlCommand = new SqlCommand(v_insertJob, _maConn);
            // The id is copied into #sqljobs, but MiseAJourTables matches rows on k_instances_id
            // and jobid and does not carry this column into sqljobs.
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", id));
            v_sqlCommand.Parameters.Add(new SqlParameter("INSTANCEID", k_instances_id));
            // A SqlParameter whose Value is null counts as not supplied, and the server rejects
            // the statement; the ?? string.Empty keeps a null from the caller from failing the
            // insert.
            v_sqlCommand.Parameters.Add(new SqlParameter("URN", urn ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", name ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("JOBID", jobid ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("ORIGINATINGSERVER", originatingserver ?? string.Empty));
            // The bool is sent as bit. The DateTime values are inferred as SQL datetime, so a
            // value outside that type's range makes the insert fail.
            v_sqlCommand.Parameters.Add(new SqlParameter("ISENABLED", isenabled));
            v_sqlCommand.Parameters.Add(new SqlParameter("DESCRIPTION", description ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("STARTSTEPID", startstepid));
            v_sqlCommand.Parameters.Add(new SqlParameter("OWNERLOGINNAME", ownerloginname ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("EVENTLOGLEVEL", eventloglevel));
            v_sqlCommand.Parameters.Add(new SqlParameter("EMAILLEVEL", emaillevel));
            v_sqlCommand.Parameters.Add(new SqlParameter("NETSENDLEVEL", netsendlevel));
            v_sqlCommand.Parameters.Add(new SqlParameter("PAGELEVEL", pagelevel));
            v_sqlCommand.Parameters.Add(new SqlParameter("DELETELEVEL", deletelevel));
            v_sqlCommand.Parameters.Add(new SqlParameter("DATECREATED", datecreated));
            v_sqlCommand.Parameters.Add(new SqlParameter("DATELASTMODIFIED", datelastmodified));
            v_sqlCommand.Parameters.Add(new SqlParameter("VERSIONNUMBER", versionnumber));
            v_sqlCommand.Parameters.Add(new SqlParameter("CATEGORYID", categoryid));
            v_sqlCommand.Parameters.Add(new SqlParameter("UPDATEDATE", updatedate));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();

        }

        /// <summary>
        /// Adds one run record to #sqljobs_history, with the same null-to-empty rule for strings.
        /// Job and history rows can be added in any order, since they are only linked when
        /// MiseAJourTables runs.
        /// </summary>
        public void K_Instance_RefreshSqlJobs_InsertJobHistory(
            int sqljobs_id,
            int instanceid,
            int sqlmessageid, 
            string message,
            int stepid,
            string stepname,
            int sqlseverity,
            string jobid,
            string jobname, 
            int runstatus, 
            DateTime rundate, 
            int runduration,
            string operatoremailed,
            string operatornetsent,
            string operatorpaged,
            int retriesattempted,
            string server,
            DateTime updatedate)
        {
            string v_insertJob = "INSERT INTO [kankuru].[dbo].[#sqljobs_history]([sqljobs_id],[instanceid],[sqlmessageid],[message],[stepid],[stepname],[sqlseverity],[jobid],[jobname],[runstatus],[rundate],[runduration],[operatoremailed],[operatornetsent],[operatorpaged],[retriesattempted],[server],[updatedate])" +
"VALUES(@SQLJOBSID, @INSTANCEID, @SQLMESSAGEID, @MESSAGE, @STEPID, @STEPNAME, @SQLSEVERITY, @JOBID, @JOBNAME, @RUNSTATUS, @RUNDATE, @RUNDURATION, @OPERATOREMAILED, @OPERATORNETSENT, @OPERATORPAGED, @RETRIESATTEMPTED, @SERVER, @UPDATEDATE)";

            SqlCommand v_sqlCommand = new SqlCommand(v_insertJob, _maConn);
            // The sqljobs_id given here only lands in the temp table; MiseAJourTables writes the
            // id of the matching sqljobs row instead.
            v_sqlCommand.Parameters.Add(new SqlParameter("SQLJOBSID", sqljobs_id));
            v_sqlCommand.Parameters.Add(new SqlParameter("INSTANCEID", instanceid));
            v_sqlCommand.Parameters.Add(new SqlParameter("SQLMESSAGEID", sqlmessageid));
            v_sqlCommand.Parameters.Add(new SqlParameter("MESSAGE", message ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("STEPID", stepid));
            v_sqlCommand.Parameters.Add(new SqlParameter("STEPNAME", stepname ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("SQLSEVERITY", sqlseverity));
            v_sqlCommand.Parameters.Add(new SqlParameter("JOBID", jobid ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("JOBNAME", jobname ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("RUNSTATUS", runstatus));
            v_sqlCommand.Parameters.Add(new SqlParameter("RUNDATE", rundate));
            v_sqlCommand.Parameters.Add(new SqlParameter("RUNDURATION", runduration));
            v_sqlCommand.Parameters.Add(new SqlParameter("OPERATOREMAILED", operatoremailed ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("OPERATORNETSENT", operatornetsent ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("OPERATORPAGED", operatorpaged ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("RETRIESATTEMPTED", retriesattempted));
            v_sqlCommand.Parameters.Add(new SqlParameter("SERVER", server ?? string.Empty));
            v_sqlCommand.Parameters.Add(new SqlParameter("UPDATEDATE", updatedate));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();

        }

        /// <summary>
        /// Last step of the refresh: merges the temp tables into sqljobs and sqljobs_history in
        /// three statements whose order matters. Existing jobs are updated first and missing jobs
        /// inserted next. History goes last because it takes each run's sqljobs_id from a join on
        /// sqljobs, which only finds jobs already present. No transaction wraps them, so a failure
        /// part way leaves the earlier steps applied.
        /// </summary>
        public void K_Instance_RefreshSqlJobs_MiseAJourTables(int instanceId)
        {
            // Matches temp rows to permanent rows by (k_instances_id, jobid) and overwrites every
            // other column; those two key columns are never changed. A temp job with no match is
            // left for the insert that follows.
            string v_updateSQLJob = "update sqljobs set [urn]=t.[urn],[name]=t.[name],[originatingserver]=t.[originatingserver],[isenabled]=t.[isenabled],[description]=t.[description],[startstepid]=t.[startstepid],[ownerloginname]=t.[ownerloginname],[eventloglevel]=t.[eventloglevel],[emaillevel]=t.[emaillevel],[netsendlevel]=t.[netsendlevel],[pagelevel]=t.[pagelevel],[deletelevel]=t.[deletelevel],[datecreated]=t.[datecreated],[datelastmodified]=t.[datelastmodified],[versionnumber]=t.[versionnumber],[categoryid]=t.[categoryid],[updatedate]=t.[updatedate] from sqljobs s inner join #sqljobs t on t.k_instances_id = s.k_instances_id and t.jobid = s.jobid";

            SqlCommand v_sqlCommand = new SqlCommand(v_updateSQLJob, _maConn);
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();

            // The left join plus "where s.jobid is null" keeps only temp jobs with no permanent
            // row for the same instance and jobid. The insert has no column list, so its nineteen
            // selected columns must line up with sqljobs's insertable columns in table order; the
            // temp id column is not among them. Two new temp rows sharing instance and jobid are
            // both inserted.
            string v_insertSQLJob = "insert into sqljobs select t.[k_instances_id], t.[urn],t.[name],t.[jobid],t.[originatingserver],t.[isenabled],t.[description],t.[startstepid],t.[ownerloginname],t.[eventloglevel],t.[emaillevel],t.[netsendlevel],t.[pagelevel],t.[deletelevel],t.[datecreated],t.[datelastmodified],t.[versionnumber],t.[categoryid],t.[updatedate] from #sqljobs t left join sqljobs s on t.k_instances_id = s.k_instances_id and t.jobid = s.jobid where s.jobid is null";

            SqlCommand v_sqlCommandInsert = new SqlCommand(v_insertSQLJob, _maConn);
            v_sqlCommandInsert.ExecuteNonQuery();
            v_sqlCommandInsert.Dispose();

            // instanceId is an int, so the concatenated text is only digits. History rows are
            // skipped when sqljobs_history already holds the same run (jobid, step and run date)
            // for the same sqljobs_id, so a repeated refresh does not duplicate them while a job's
            // new runs are still added.
            string v_insertSQLJobHistory = "INSERT INTO [sqljobs_history]([sqljobs_id],[instanceid],[sqlmessageid],[message],[stepid],[stepname],[sqlseverity],[jobid],[jobname],[runstatus],[rundate],[runduration],[operatoremailed],[operatornetsent],[operatorpaged],[retriesattempted],[server],[updatedate])select s.id,th.instanceid,th.sqlmessageid,th.[message],th.stepid,th.stepname,th.sqlseverity,th.jobid,th.jobname,th.runstatus,th.rundate,th.runduration,th.operatoremailed,th.operatornetsent,th.operatorpaged,th.retriesattempted,th.[server],th.updatedate from #sqljobs_history th left join sqljobs s on s.k_instances_id = " + instanceId.ToString() + " and th.jobid = s.jobid left join sqljobs_history h on th.jobid = h.jobid and s.id = h.sqljobs_id and th.stepid = h.stepid and th.rundate = h.rundate where h.jobid is null";

            // The temp tables are not dropped here; they remain until the session ends, which is
            // why CreationTableTemp cannot run again on the same open connection.
            SqlCommand v_sqlCommandInsertH = new SqlCommand(v_insertSQLJobHistory, _maConn);
            v_sqlCommandInsertH.ExecuteNonQuery();
            v_sqlCommandInsertH.Dispose();
        }

        /// <summary>
        /// Servers of one group, ids only, by name. COALESCE turns a missing group into 0, so
        /// groupId 0 returns the ungrouped servers, matching the 0 that K_Serveur_Constructeur
        /// reports for them.
        /// </summary>
        public DataTable GroupeListeDesServeurs(int groupeId)
        {
            string v_selectListeServeur = "SELECT id FROM k_serveur (NOLOCK) WHERE COALESCE(k_groupe_id, 0) = @groupeId ORDER BY name";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_selectListeServeur, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@groupeId", groupeId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Ids of the instances on one server. The query has no ORDER BY, so rows come in whatever
        /// order the server returns.
        /// </summary>
        public DataTable ListeDesInstance(int k_Serveur_Id)
        {
            string v_select = "SELECT id FROM k_instances (nolock) where k_serveur_id = @serveurid";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@serveurid", k_Serveur_Id));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Ids only, sorted by name; ListeDesServeurLibelle returns the same order with names.
        /// </summary>
        public DataTable ListeDesServeur()
        {
            string v_select = "SELECT id FROM k_serveur (nolock) order by name";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Server ids ordered by group name, then server name. Servers with no group, or with a
        /// k_groupe_id that matches no group row, sort as if their group were called "Default
        /// Group". With groups "Alpha" and "Zeta", they come after the Alpha servers and before the
        /// Zeta ones.
        /// </summary>
        public DataTable ListeDesServeurTrieGroupe()
        {
            string v_select = "SELECT s.id FROM k_serveur s(nolock) LEFT JOIN k_groupes g on s.k_groupe_id = g.id order by coalesce(g.name, 'Default Group'), s.name";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// One row per server with id and name, sorted by name.
        /// </summary>
        public DataTable ListeDesServeurLibelle()
        {
            string v_select = "SELECT id, name FROM k_serveur (nolock) order by name";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Group ids by name; there is no row for the 0 used for ungrouped servers.
        /// </summary>
        public DataTable ListeDesGroupes()
        {
            string v_select = "SELECT id FROM k_groupes (nolock) order by name";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Group ids and names, plus a constant checked column that is 1 on every row.
        /// </summary>
        public DataTable ListeDesGroupesLibelle()
        {
            string v_select = "SELECT id, name, 1 as checked FROM k_groupes (nolock) order by name";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Usage of each named index of one table in the database _maConn is currently in, user
        /// objects only (IsMsShipped 0). totread adds seeks, scans and lookups, and readwrite
        /// subtracts both update counts from it: seeks 10, scans 2, lookups 0, user_updates 5 and
        /// system_updates 1 give totread 12 and readwrite 6. The s.database_id test in WHERE drops
        /// indexes with no usage row, as an inner join would. OBJECT_NAME carries no schema, so
        /// same-named tables in two schemas both contribute.
        /// </summary>
        public DataTable k_IndexUsage(string _table)
        {
            try
            {
                string v_request = @"SELECT i.name as indexname,
                                user_updates,
                                system_updates,
                                user_seeks, 
                                user_scans, 
                                user_lookups,
                                user_seeks + user_scans + user_lookups as totread,
                                user_seeks + user_scans + user_lookups - user_updates - system_updates as readwrite,
                                STATS_DATE(i.[object_id], i.index_id) as statdate --,
                                --ps.avg_fragmentation_in_percent as frag
                            FROM sys.indexes i (nolock)
                                LEFT JOIN sys.dm_db_index_usage_stats s(nolock) ON s.[object_id] = i.[object_id] AND s.index_id = i.index_id 
                                --inner join sys.dm_db_index_physical_stats (DB_ID(), NULL, NULL, NULL, NULL) AS ps on ps.object_id = i.object_id AND ps.index_id = i.index_id
                            WHERE  OBJECTPROPERTY(i.[object_id], 'IsMsShipped') = 0
                                AND i.name IS NOT NULL  
                                AND OBJECT_NAME(i.[object_id]) = @TABLE
                                AND s.database_id = DB_ID()
                            ORDER BY indexname";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("TABLE", _table));

                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Indexes of the current database that are written more than they are read, most-updated
        /// first. The comparison is strict: 500 updates against 120 reads lists the index, while
        /// 100 against 100 does not. Only indexes with a usage row for this database appear, and
        /// tablename carries no schema.
        /// </summary>
        public DataTable k_IndexCouteux()
        {
            try
            {
                string v_request = @"SELECT object_name(i.object_id) as tablename
	                                , i.name as indexname 
	                                , user_updates 
	                                , user_seeks 
	                                , user_scans 
	                                , user_lookups 
	                                , user_seeks + user_scans + user_lookups as totread 
                                FROM sys.indexes i (nolock)
	                                LEFT JOIN sys.dm_db_index_usage_stats s (nolock) ON s.[object_id] = i.[object_id] 
	                                AND s.index_id = i.index_id 
                                WHERE objectproperty (i.[object_id], 'ismsshipped') = 0 
	                                AND i.name is not null 
	                                AND user_updates > (user_seeks + user_scans + user_lookups)
	                                AND s.database_id = db_id () 
                                ORDER by user_updates desc ";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// All stored history rows for one server, instance, database and table. Because the query
        /// uses select *, the returned columns follow the k_index_history definition.
        /// </summary>
        public DataTable k_IndexUsageHistory(string _serveur, string _instance, string _database, string _table)
        {
            string    v_request = @"select *
                            from k_index_history (nolock)
                            where serveur_name = @SERVEUR
                                and instance_name = @INSTANCE
                                and database_name = @DATABASE
                                and table_name = @TABLE";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("SERVEUR", _serveur ));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("INSTANCE", _instance ));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("DATABASE", _database ));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("TABLE", _table ));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Latest last_stat recorded for one table. max() always returns one row, holding NULL when
        /// nothing matches. DBNull turns into an empty string, TryParse fails on it and sets
        /// lastDate to DateTime.MinValue, so MinValue is the "no history" answer.
        /// </summary>
        public DateTime k_IndexUsageHistoryLastStat(string _serveur, string _instance, string _database, string _table)
        {
            DateTime lastDate = DateTime.MinValue;

            string    v_request = @"select max(last_stat) as last_stat
                            from k_index_history (nolock)
                            where serveur_name = @SERVEUR
                                and instance_name = @INSTANCE
                                and database_name = @DATABASE
                                and table_name = @TABLE";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("SERVEUR", _serveur ));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("INSTANCE", _instance ));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("DATABASE", _database ));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("TABLE", _table ));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if( tbl.Rows.Count > 0)
            {
                DateTime.TryParse(tbl.Rows[0]["last_stat"].ToString(), out lastDate);
            }

            tbl.Dispose();

            return lastDate;
        }

        /// <summary>
        /// Removes every history row for the four names; the table then has none for that key until
        /// K_IndexUsageHistory_Insert adds rows again.
        /// </summary>
        public void K_IndexUsageHistory_Delete(string _serveur, string _instance, string _database, string _table)
        {
            string v_request = @"delete k_index_history
                            where serveur_name = @SERVEUR
                                and instance_name = @INSTANCE
                                and database_name = @DATABASE
                                and table_name = @TABLE";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("SERVEUR", _serveur ));
            v_sqlCommand.Parameters.Add(new SqlParameter("INSTANCE", _instance ));
            v_sqlCommand.Parameters.Add(new SqlParameter("DATABASE", _database ));
            v_sqlCommand.Parameters.Add(new SqlParameter("TABLE", _table ));

            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Adds one index row. The counters arrive as strings and the server converts them to the
        /// column types, so text that is not a number makes the insert fail. last_stat is not in
        /// the column list, so it gets whatever the table defines for an omitted column.
        /// </summary>
        public void K_IndexUsageHistory_Insert(
            string _serveur,
            string _instance,
            string _database,
            string _table,
            string _index,
            string _userupdate,
            string _systemupdate,
            string _userseek,
            string _userscan,
            string _userlookup,
            string _totaluseraccess)
        {
            string v_request = @"insert into k_index_history ( serveur_name, instance_name, database_name, table_name, index_name, user_updates, system_updates, user_seeks, user_scans, user_lookups, total_user_access)
                            values (@SERVEUR, @INSTANCE, @DATABASE, @TABLE, @INDEX, @USERUPDATE, @SYSTEMUPDATE, @USERSEEK, @USERSCAN, @USERLOOKUP, @TOTALUSERACCESS)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("SERVEUR", _serveur ));
            v_sqlCommand.Parameters.Add(new SqlParameter("INSTANCE", _instance ));
            v_sqlCommand.Parameters.Add(new SqlParameter("DATABASE", _database ));
            v_sqlCommand.Parameters.Add(new SqlParameter("TABLE", _table ));
            v_sqlCommand.Parameters.Add(new SqlParameter("INDEX", _index ));
            v_sqlCommand.Parameters.Add(new SqlParameter("USERUPDATE", _userupdate ));
            v_sqlCommand.Parameters.Add(new SqlParameter("SYSTEMUPDATE", _systemupdate ));
            v_sqlCommand.Parameters.Add(new SqlParameter("USERSEEK", _userseek ));
            v_sqlCommand.Parameters.Add(new SqlParameter("USERSCAN", _userscan ));
            v_sqlCommand.Parameters.Add(new SqlParameter("USERLOOKUP", _userlookup ));
            v_sqlCommand.Parameters.Add(new SqlParameter("TOTALUSERACCESS", _totaluseraccess ));

            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Missing-index suggestions for the current database, best first. index_advantage
        /// multiplies seeks, average cost and impact as a fraction, rounded to two places: 1000
        /// seeks at cost 2.5 with impact 40 give 1000 * 2.5 * 0.40 = 1000.00. The script column is
        /// only returned as text; nothing here runs it.
        /// </summary>
        public DataTable k_MissingIndex()
        {
            try
            {
                string v_request = @"SELECT mid.[statement] AS tablename
                                    , mid.equality_columns 
                                    , mid.inequality_columns
                                    , mid.included_columns
                                    , migs.unique_compiles
                                    , migs.last_user_seek
                                    , migs.user_seeks
                                    , ROUND(migs.avg_total_user_cost, 2) AS avg_total_user_cost
                                    , migs.avg_user_impact
                                    , ROUND(user_seeks * avg_total_user_cost * (avg_user_impact * 0.01), 2) AS index_advantage
		                            , 'CREATE NONCLUSTERED INDEX [IX_' + OBJECT_NAME(mid.OBJECT_ID,mid.database_id) + '_'
	                                    + REPLACE(REPLACE(REPLACE(ISNULL(mid.equality_columns,''),', ','_'),'[',''),']','') +
	                                    CASE
	                                    WHEN mid.equality_columns IS NOT NULL AND mid.inequality_columns IS NOT NULL THEN '_'
	                                    ELSE ''
	                                    END
	                                    + REPLACE(REPLACE(REPLACE(ISNULL(mid.inequality_columns,''),', ','_'),'[',''),']','')
	                                    + ']'
	                                    + ' ON ' + mid.statement
	                                    + ' (' + ISNULL (mid.equality_columns,'')
	                                    + CASE WHEN mid.equality_columns IS NOT NULL AND mid.inequality_columns IS NOT NULL THEN ', ' ELSE
	                                    '' END
	                                    + ISNULL (mid.inequality_columns, '')
	                                    + ')'
	                                    + ISNULL (' INCLUDE (' + mid.included_columns + ')', '') AS script
                            FROM sys.dm_db_missing_index_group_stats AS migs WITH (NOLOCK)
                                INNER JOIN sys.dm_db_missing_index_groups AS mig WITH (NOLOCK) ON migs.group_handle = mig.index_group_handle
                                INNER JOIN sys.dm_db_missing_index_details AS mid WITH (NOLOCK) ON mig.index_handle = mid.index_handle
                            WHERE mid.database_id = DB_ID()
                            order by index_advantage desc";

                // The script column builds "CREATE NONCLUSTERED INDEX [IX_table_keys] ON statement
                // (keys)". For the name, ", " in the column lists becomes "_" and brackets are
                // removed. The separators appear only when both equality and inequality columns
                // exist. INCLUDE appears only when included_columns is not null, because
                // concatenating NULL gives NULL and ISNULL then yields an empty string. Equality
                // "[CustomerId], [Status]" and included "[Total]" on Orders give
                // IX_Orders_CustomerId_Status ... ([CustomerId], [Status]) INCLUDE ([Total]).
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Schema-qualified names of the tables in the current database that have a sys.indexes row
        /// of type 0, the heap entry, meaning the table has no clustered index.
        /// </summary>
        public DataTable k_Audit_IndexHeap()
        {
            try
            {
                string v_request = @"select s.name + '.' + t.name as tablename
                                from sys.indexes i (nolock)
									inner join sys.tables t (nolock) on t.object_id = i.object_id
									inner join sys.schemas s (nolock) on t.schema_id = s.schema_id
                                where i.[type] = 0 
                                order by tablename";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Clustered indexes whose usage suggests another index serves the table better. Subquery a
        /// ranks each table's non-clustered indexes that have at least one seek by user_seeks and
        /// keeps the top one, with ties settled arbitrarily by ROW_NUMBER. The clustered index is
        /// reported when it has no seeks, some lookups, and no more scans than that best index has
        /// seeks. Clustered seeks 0, scans 3 and lookups 900 against a non-clustered index with
        /// 1200 seeks is listed; with 1500 scans it is not. Tables whose other indexes have no
        /// seeks drop out at the inner join.
        /// </summary>
        public DataTable k_Audit_BadClusterIndex()
        {
            try
            {
                string v_request = @"SELECT object_name(i.object_id) as tablename
    , i.name as indexname
    , s.user_updates
    , s.user_seeks
    , s.user_scans
    , s.user_lookups
    , s.user_seeks + s.user_scans + s.user_lookups as totread
    , a.name as bindexname
    , a.nbseek as bindexseek
FROM sys.indexes i (nolock)
    LEFT JOIN sys.dm_db_index_usage_stats s (nolock) ON s.[object_id] = i.[object_id]
            AND s.index_id = i.index_id
      INNER JOIN (
            select *
            from
            (
                  SELECT ix.object_id as object_id, ix.name as name, sx.user_seeks as nbseek
                        , ROW_NUMBER() over(partition by ix.object_id order by sx.user_seeks desc) as rang
                  FROM sys.indexes ix (nolock)
                        LEFT JOIN sys.dm_db_index_usage_stats sx (nolock) ON sx.[object_id] = ix.[object_id]
                             AND sx.index_id = ix.index_id
                  where sx.user_seeks > 0
                        and ix.type != 1
            )b
            where b.rang = 1
      )a ON i.object_id = a.object_id
WHERE objectproperty (i.[object_id], 'ismsshipped') = 0
    AND i.name is not null
    AND s.database_id = db_id ()
    and i.type = 1
    and s.user_seeks = 0
    and s.user_lookups > 0
    and s.user_scans <= a.nbseek
ORDER by tablename";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Stored procedures whose text mentions both the word "index" and the name of an existing
        /// index, one row per procedure, table and index. Two batches run in one command: the first
        /// fills #temp with the non-heap indexes of user tables, the second joins procedure texts
        /// to it with LIKE. INFORMATION_SCHEMA.ROUTINES keeps only the first 4000 characters of a
        /// definition, so names further down are not found. An "_" in an index name acts as a
        /// one-character wildcard.
        /// </summary>
        public DataTable k_Audit_HardCoded()
        {
            try
            {
                string v_request = @"SELECT i.name as indexname, t.name as tablename
into #temp
FROM sys.indexes i
      INNER JOIN sys.tables t ON i.object_id = t.object_id
WHERE i.type != 0
      AND t.type = 'u'

SELECT t.tablename
        , t.indexname 
        , r.routine_name
        , r.routine_definition
FROM INFORMATION_SCHEMA.ROUTINES r (nolock)
      INNER JOIN #temp t ON r.routine_definition like '%' + t.indexname + '%'
WHERE routine_definition like '%index%'
      AND r.routine_type='procedure'
order by r.routine_name, t.tablename, t.indexname

drop table #temp";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                // The command timeout is raised from the default 30 seconds to 600, since the LIKE
                // join scans every procedure text once per index.
                v_sqlCommand.SelectCommand.CommandTimeout = 600;
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Column names that occur in user tables with more than one combination of type,
        /// max_length and precision. The inner query counts each combination, the next numbers a
        /// name's combinations from 1, and a row with rid &gt; 1 exists only when a second
        /// combination is found; distinct then keeps one row per name. A Code column that is
        /// varchar(10) in three tables and nvarchar(20) in one gets rid 1 and 2, so Code is listed
        /// once.
        /// </summary>
        public DataTable k_AuditBadType()
        {
            try
            {
                string v_request = @"select distinct columnName as columnName
                                from
                                (
	                                select ss.columnName, ss.typeName, ss.max_length, ss.precision, sum(ss.nb)as sumnb, 
	                                ROW_NUMBER() over (partition by ss.columnName order by ss.columnName) as rid
	                                from
	                                (
		                                SELECT c.name as columnName, ty.name as typeName, c.max_length, c.precision, COUNT(*) as nb
		                                FROM sys.columns c (nolock)
			                                inner join sys.tables t (nolock) on c.object_id = t.object_id
			                                inner join sys.types ty (nolock) on c.user_type_id = ty.user_type_id
		                                group by  c.name, ty.name, c.max_length, c.precision
	                                )ss
	                                group by ss.columnName, ss.typeName, ss.max_length, ss.precision
                                )sss
                                where rid > 1
                                order by sss.columnName";
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Every table that has a column of exactly this name, with its type, max_length and
        /// precision, sorted so that tables sharing a definition sit together. max_length comes
        /// from sys.columns in bytes, so nvarchar(20) shows 40 and a max type shows -1.
        /// </summary>
        public DataTable k_AuditBadType_AllColumn(string _colName)
        {
            try
            {
                string v_request = @"select s.name + '.' + t.name as tablename, ty.name as typeName, c.max_length, c.precision
                                from sys.columns c (nolock)
	                                inner join sys.tables t (nolock) on c.object_id = t.object_id
                                    inner join sys.schemas s (nolock) on t.schema_id = s.schema_id
	                                inner join sys.types ty (nolock) on c.user_type_id = ty.user_type_id
                                where c.name = @COLONNE
                                order by typeName, c.max_length, c.precision, t.name";
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("COLONNE", _colName));
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Names of user objects of types FN, P, TF, U and V (scalar functions, procedures, table
        /// functions, tables, views) with their schema in "more". After them come every column of
        /// non-system objects, labelled COLUMNS, with "type (max_length)" in "more". distinct
        /// collapses repeats, so an int column Id found in ten tables gives one row "Id, COLUMNS,
        /// int (4)". Errors are not caught and reach the caller.
        /// </summary>
        public DataTable k_Intelli()
        {
            DataTable tbl = new DataTable();
            string v_request = @"select distinct name
	                            , type_desc
	                            , more
                            from
                            (
	                            select o.name 
		                            , o.type_desc 
		                            , s.name as more
	                            FROM sys.objects o (nolock)
		                            inner join sys.schemas s on o.schema_id = s.schema_id
	                            where type in ('FN','P','TF','U','V') 
		                            and is_ms_shipped = 0
	                            UNION ALL
	                            select c.name
		                            , 'COLUMNS'
		                            , ty.name + ' (' + cast(c.max_length as varchar(50)) + ')'
	                            from sys.columns c (nolock)
		                            inner join sys.objects t (nolock) on c.object_id = t.object_id
		                            inner join sys.types ty on c.user_type_id = ty.user_type_id
	                            WHERE is_ms_shipped = 0
                            ) a
                            order by name";
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Runs the caller's SQL text on _maConn as given and returns the first result set, since
        /// Fill with a DataTable loads only that one. Server messages such as PRINT output are
        /// gathered into InfoMessage while it runs, and errors propagate.
        /// </summary>
        public DataTable k_SqlLibre(string _requete)
        {
            try
            {   
                this._infoMessage = string.Empty;
                // Removing before adding keeps exactly one subscription however many times this
                // runs on the same connection, since removing a handler that is not attached does
                // nothing. A connection put in place later through MaConn or OuvreConnection gets
                // its own subscription on the next call.
                this._maConn.InfoMessage -= new SqlInfoMessageEventHandler(_maConn_InfoMessage);
                this._maConn.InfoMessage += new SqlInfoMessageEventHandler(_maConn_InfoMessage);
                
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(_requete, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Handler for _maConn.InfoMessage; it appends e.Message plus a newline, so several
        /// messages stack in arrival order.
        /// </summary>
        void _maConn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            this._infoMessage += e.Message + System.Environment.NewLine;
        }

        /// <summary>
        /// Runs the caller's text inside a named transaction and rolls it back even on success.
        /// Data changes the text makes are therefore undone, while every result set it produced is
        /// kept in the returned DataSet, one DataTable each. _maConn must already be open, because
        /// BeginTransaction does not open it.
        /// </summary>
        public DataSet k_SqlLibrePlan(string _requete)
        {
            SqlTransaction trans = null;
            try
            {                
                // BeginTransaction fails if _maConn already has a pending transaction. If Fill
                // throws, the transaction is rolled back before the error goes on, unless the
                // server has already ended it.
                trans = _maConn.BeginTransaction("plan");
                // SqlClient requires a command on a connection with a pending local transaction to
                // carry that transaction, so trans is passed here; without it the execution inside
                // Fill would throw.
                SqlCommand v_sqlCommand = new SqlCommand(_requete, _maConn, trans);
                SqlDataAdapter v_sqlAdapter = new SqlDataAdapter(v_sqlCommand);
                DataSet ds = new DataSet();
                v_sqlAdapter.Fill(ds);
                v_sqlAdapter.Dispose();
                // Runs only after Fill has copied every result set, so the returned DataSet keeps
                // its rows while the data changes are undone.
                trans.Rollback("plan");
                return ds;
            }
            catch (Exception)
            {
                if (trans != null && trans.Connection != null) trans.Rollback("plan");
                throw;
            }  
        }

        /// <summary>
        /// Stores the given text as a new bookmark row.
        /// </summary>
        public void K_Sql_Bookmarks_Insert(string _requete)
        {
            string v_request = @"INSERT INTO [dbo].[k_sql_bookmarks](sqltext)VALUES(@REQUETE)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("REQUETE", _requete));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Bookmark list with each text cut for display. Texts under 50 characters are shown whole.
        /// Longer ones go through SUBSTRING from position 0 for 49, which yields the first 48
        /// characters because position 0 lies before the text, and "..." is appended; a
        /// 60-character query comes out as 48 characters plus "...". LEN ignores trailing spaces,
        /// and no ORDER BY is given.
        /// </summary>
        public DataTable K_Sql_Bookmarks_Select()
        {
            string v_select = @"SELECT id,
	                            CASE WHEN LEN(sqltext)<50 THEN sqltext ELSE SUBSTRING(sqltext,0,49) + '...' END AS sqltext
                            FROM [dbo].[k_sql_bookmarks] (nolock)";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();
            return tbl;
        }

        /// <summary>
        /// Full text of one bookmark, or an empty string when the id has no row.
        /// </summary>
        public string K_Sql_Bookmarks_Get(int _id)
        {
            string req_sql = string.Empty;
            string v_select = @"SELECT sqltext
                            FROM [dbo].[k_sql_bookmarks] (nolock)
                            WHERE id = @ID";
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("ID", _id));
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();
            if (tbl.Rows.Count > 0)
            {
                req_sql = tbl.Rows[0]["sqltext"].ToString();
            }
            return req_sql;
        }

        /// <summary>
        /// File-level I/O waits for every database file on the server, not just the current
        /// database, since both arguments of dm_io_virtual_file_stats are null. Each average
        /// divides by 1.0 plus the count, which avoids dividing by zero for an idle file and forces
        /// decimal arithmetic: 5000 ms over 99 reads gives 5000 / 100 = 50.0. Rows are sorted by
        /// the combined average, highest first.
        /// </summary>
        public DataTable k_IOStall()
        {
            try
            {
                string v_request = @"SELECT DB_NAME(fs.database_id) AS databasename, 
                                    mf.physical_name, 
                                    io_stall_read_ms, 
                                    num_of_reads,
                                    CAST(io_stall_read_ms/(1.0 + num_of_reads) AS NUMERIC(10,1)) AS avg_read_stall_ms,
                                    io_stall_write_ms, 
                                    num_of_writes,
                                    CAST(io_stall_write_ms/(1.0+num_of_writes) AS NUMERIC(10,1)) AS avg_write_stall_ms,
                                    io_stall_read_ms + io_stall_write_ms AS io_stalls, 
                                    num_of_reads + num_of_writes AS total_io,
                                    CAST((io_stall_read_ms + io_stall_write_ms)/(1.0 + num_of_reads + num_of_writes) AS NUMERIC(10,1)) AS avg_io_stall_ms
                                FROM sys.dm_io_virtual_file_stats(null,null) AS fs 
                                    INNER JOIN sys.master_files AS mf (nolock) ON fs.database_id = mf.database_id AND fs.[file_id] = mf.[file_id]
                                ORDER BY avg_io_stall_ms DESC OPTION (RECOMPILE);";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Per-procedure activity over a waiting period. The batch copies the cumulative stats into
        /// #TMPLiveSPProfiler, waits for _waitForDelay, then subtracts the copy from the current
        /// stats per database and procedure. Plans cached after the copy count in full through
        /// coalesce(..., 0), and procedures whose differences are all zero are dropped. A procedure
        /// at 100 executions before and 130 after shows excount 30. The call blocks for the whole
        /// delay.
        /// </summary>
        public DataTable k_LiveSPProfiler(string _waitForDelay)
        {
            try
            {
                string v_request = @"
SELECT database_id
       , object_id
       , plan_handle
       , SUM(total_worker_time) as cpu
       , SUM(total_elapsed_time) as elapsed_time
       , SUM(execution_count) as excount
       , SUM(total_logical_reads) as logicalread
       , SUM(total_physical_reads) as physicalread
       , SUM(total_logical_writes) as logicalwrite
INTO #TMPLiveSPProfiler
FROM sys.dm_exec_procedure_stats
GROUP BY database_id, object_id, plan_handle

WAITFOR DELAY @DELAI

;WITH RESULT as
(
       SELECT DB_NAME(s.database_id) as dbname
             , OBJECT_NAME(s.object_id, s.database_id) as objectname
             , SUM(s.total_worker_time) - SUM(coalesce(t.cpu, 0)) as cpu
             , SUM(s.total_elapsed_time) - SUM(coalesce(t.elapsed_time, 0)) as elapsed_time
             , SUM(s.execution_count) - SUM(coalesce(t.excount, 0)) as excount
             , SUM(s.total_logical_reads) - SUM(coalesce(t.logicalread, 0)) as logicalread
             , SUM(s.total_physical_reads) - SUM(coalesce(t.physicalread, 0)) as physicalread
             , SUM(s.total_logical_writes) - SUM(coalesce(t.logicalwrite, 0)) as logicalwrite
       FROM sys.dm_exec_procedure_stats s
             LEFT JOIN #TMPLiveSPProfiler t ON s.database_id = t.database_id AND s.object_id = t.object_id and s.plan_handle = t.plan_handle
       GROUP BY s.database_id, s.object_id
)
SELECT dbname
       , objectname
       , excount
       , cpu
       , elapsed_time
       , logicalread
       , physicalread
       , logicalwrite
FROM RESULT
WHERE cpu + elapsed_time + excount + logicalread + physicalread + logicalwrite > 0
ORDER BY excount DESC

DROP TABLE #TMPLiveSPProfiler";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                // The delay runs inside the command, so this 6000-second timeout has to cover the
                // delay plus the query time.
                v_sqlCommand.SelectCommand.CommandTimeout = 6000;
                // The delay is bound as varchar and used by WAITFOR DELAY, so it must be a time
                // text such as "00:00:10"; a null is sent as an empty string.
                SqlParameter v_paramDelai = new SqlParameter("DELAI", System.Data.SqlDbType.VarChar);
                v_paramDelai.Value = _waitForDelay ?? string.Empty;
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramDelai);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A single snapshot of the cumulative procedure stats per database, procedure and plan,
        /// with names resolved and database_id 32767 left out. Unlike k_LiveSPProfiler it computes
        /// no difference, so the counts run from when each plan was cached.
        /// </summary>
        public DataTable k_LiveSPProfiler2()
        {
            try
            {
                string v_request = @"
SELECT database_id
        , DB_NAME(database_id) as dbname
        , object_id
        , OBJECT_NAME(object_id, database_id) as objectname
        , plan_handle
        , SUM(total_worker_time) as cpu
        , SUM(total_elapsed_time) as elapsed_time
        , SUM(execution_count) as excount
        , SUM(total_logical_reads) as logicalread
        , SUM(total_physical_reads) as physicalread
        , SUM(total_logical_writes) as logicalwrite
FROM sys.dm_exec_procedure_stats
WHERE database_id != 32767
GROUP BY database_id, object_id, plan_handle
";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Cumulative stats of the cached queries per database and statement text. The "OR qt.dbid
        /// IS NULL" is needed because NULL != 32767 does not evaluate true, so rows without a
        /// database id would otherwise be filtered out. Those rows are reported with id 0 and name
        /// "NC.".
        /// </summary>
        public DataTable k_LiveQueryProfiler()
        {
            try
            {
                string v_request = @"SELECT coalesce(qt.dbid, 0) as database_id
	, coalesce(DB_NAME(qt.dbid), 'NC.') as dbname
	, qt.text as query
    , SUM(total_worker_time) as cpu
    , SUM(total_elapsed_time) as elapsed_time
    , SUM(execution_count) as excount
    , SUM(total_logical_reads) as logicalread
    , SUM(total_physical_reads) as physicalread
    , SUM(total_logical_writes) as logicalwrite
FROM sys.dm_exec_query_stats qs CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) as qt
WHERE qt.dbid != 32767
	OR qt.dbid IS NULL
GROUP BY qt.dbid
	, qt.text";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Members of the sysadmin server role with their type, creation and modification dates and
        /// disabled flag, ordered by name.
        /// </summary>
        public DataTable k_WhoIsSa()
        {
            try
            {
                string v_request = @"SELECT mem.name,mem.type_desc, mem.create_date, mem.modify_date, mem.is_disabled
                                FROM sys.server_role_members AS srm (nolock)
	                                INNER JOIN sys.server_principals AS rol (nolock) ON rol.principal_id = srm.role_principal_id
	                                INNER JOIN sys.server_principals AS mem (nolock) ON mem.principal_id = srm.member_principal_id
                                WHERE rol.name = 'sysadmin'
                                ORDER BY mem.name";
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// msdb.dbo.sysmail_log entries with event_type other than 1, over a half-open range:
        /// log_date from debut included up to fin excluded, so a 10:00 to 11:00 range takes 10:00
        /// but not 11:00. Each row carries the constant timeline value "Add".
        /// </summary>
        public DataTable k_DatabaseMailErrorLog(DateTime debut, DateTime fin)
        {
            try
            {                
                string v_request = @" 
SELECT 'Add' as timeline
    , log_date as LogDate
    , description as texte
FROM msdb.dbo.sysmail_log
WHERE event_type != 1
and log_date >=  @debut and log_date < @fin
";
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                // A CommandTimeout of 0 removes the limit, so the call waits for as long as the
                // server takes.
                v_sqlCommand.SelectCommand.CommandTimeout = 0;

                SqlParameter v_paramdebu = new SqlParameter("debut", System.Data.SqlDbType.DateTime);
                v_paramdebu.Value = debut;
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramdebu);
                SqlParameter v_paramfin = new SqlParameter("fin", System.Data.SqlDbType.DateTime);
                v_paramfin.Value = fin;
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramfin);

                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Size and free space per database and filegroup across the whole server. A cursor over
        /// master..sysdatabases (rows with a non-null version) builds, for each database, a script
        /// that switches to it with USE and adds its rows to #AllDbSpace, and EXEC runs that
        /// script. size and SpaceUsed count 8-KB pages, so /128 gives MB: 25600 pages is 200 MB,
        /// and with 12800 pages used the free space is 100 MB and the percentage 100*100/200 = 50.
        /// Each file's MB value is truncated before summing.
        /// </summary>
        public DataTable k_GainDiskSpace(string _lettre)
        {
            try
            {
                // The batch drops #AllDbSpace first if it already exists in this session, so a run
                // that stopped before its final DROP does not make the next CREATE fail.
                string v_request = @"
if OBJECT_ID ('tempdb..#AllDbSpace') is not null DROP TABLE #AllDbSpace
Create table #AllDbSpace (
	DbName varchar(100),
	FgName varchar(100),
	NbFiles int,
	CurrentSizeMB int,
	FreeSpaceMB int,
	FreeSpacePct int
)
 
DECLARE @DatabaseName VARCHAR(100)
DECLARE @SQLScript VARCHAR(6000)
DECLARE DatabaseCursor CURSOR FOR
	SELECT [name] FROM master..sysdatabases (nolock)
	where version is not null
	ORDER BY [name]
OPEN DatabaseCursor
FETCH NEXT FROM DatabaseCursor INTO @DatabaseName
WHILE @@FETCH_STATUS = 0
BEGIN
	SET @SQLScript = 'USE [' + @DatabaseName + '];
	With dbSpaceCte as
	(
		SELECT DB_NAME() AS DbName,
			fg.name AS FgName,
			count(f.name) AS NbFiles,
			sum(f.size/128) AS CurrentSizeMB,
			sum(f.size/128-CAST(FILEPROPERTY(f.name,''SpaceUsed'') AS INT)/128) AS FreeSpaceMB
		FROM sys.database_files f (nolock)
			INNER join sys.filegroups fg (nolock) on fg.data_space_id = f.data_space_id";
                // "all" means no drive filter. Any other value keeps only files whose
                // physical_name starts with that character; a null is sent as an empty string. The
                // clause sits two quoting levels deep inside the @SQLScript literal: "''" in this
                // text becomes one quote when the script runs, and each quote in _lettre is
                // written four times so that it ends up as one. C becomes = ''C'' here and = 'C'
                // in the executed script, placed before the group by that follows.
                if (_lettre != "all")
                {
                    v_request += " WHERE substring(f.physical_name,1,1) = ''" + (_lettre ?? string.Empty).Replace("'", "''''") + "'' ";
                }
                v_request += @"
		group by fg.name
	)
	INSERT INTO #AllDbSpace
	Select DbName,FgName,NbFiles,CurrentSizeMB,FreeSpaceMB,FreeSpaceMB*100/CurrentSizeMB as FreeSpaceP
	FROM dbSpaceCte;
	'
	EXEC (@SQLScript)
	FETCH NEXT FROM DatabaseCursor INTO @DatabaseName
END
CLOSE DatabaseCursor
DEALLOCATE DatabaseCursor

SELECT DbName,FgName,NbFiles,CurrentSizeMB,FreeSpaceMB,FreeSpacePct as FreeSpaceP FROM #AllDbSpace

DROP TABLE #AllDbSpace";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Log-file counterpart of k_GainDiskSpace: same cursor and quoting, one row per database
        /// together with its recovery model. data_space_id = 0 picks the log files. The
        /// sys.databases join on DB_ID() supplies the recovery model, taken through max() because
        /// the query aggregates without a GROUP BY. The CASE gives 0% when CurrentSizeMB is 0
        /// instead of dividing by zero.
        /// </summary>
        public DataTable k_GainDiskSpaceLog(string _lettre)
        {
            try
            {
                string v_request = @"
if OBJECT_ID ('tempdb..#AllDbSpace') is not null DROP TABLE #AllDbSpace
Create table #AllDbSpace (
	DbName varchar(100),
	NbFiles int,
	CurrentSizeMB int,
	FreeSpaceMB int,
	FreeSpacePct int,
    recoverymodel nvarchar(128)
) 
DECLARE @DatabaseName VARCHAR(100)
DECLARE @SQLScript VARCHAR(6000)
DECLARE DatabaseCursor CURSOR FOR
	SELECT [name] FROM master..sysdatabases (nolock)
	where version is not null
	ORDER BY [name]
OPEN DatabaseCursor
FETCH NEXT FROM DatabaseCursor INTO @DatabaseName
WHILE @@FETCH_STATUS = 0
BEGIN
	SET @SQLScript = 'USE [' + @DatabaseName + '];
	With dbSpaceCteLog as
	(
		SELECT DB_NAME() AS DbName,
			count(f.name) AS NbFiles,
			sum(f.size/128) AS CurrentSizeMB,
			sum(f.size/128-CAST(FILEPROPERTY(f.name,''SpaceUsed'') AS INT)/128) AS FreeSpaceMB
            , max(d.recovery_model_desc) as recoverymodel
		FROM sys.database_files f (nolock)
        inner join sys.databases d (nolock) on d.database_id = DB_ID()
		WHERE data_space_id = 0";

                // Here the drive test joins the existing WHERE with AND; quoting works as in
                // k_GainDiskSpace.
                if (_lettre != "all")
                {
                    v_request += " AND substring(f.physical_name,1,1) = ''" + (_lettre ?? string.Empty).Replace("'", "''''") + "'' ";
                }
                     
                v_request += @"	)
	INSERT INTO #AllDbSpace
	Select DbName,NbFiles,CurrentSizeMB,FreeSpaceMB,
	case when CurrentSizeMB != 0 then FreeSpaceMB*100/CurrentSizeMB else 0 end as FreeSpaceP
    ,recoverymodel
	FROM dbSpaceCteLog;
	'
	EXEC (@SQLScript)
	FETCH NEXT FROM DatabaseCursor INTO @DatabaseName
END
CLOSE DatabaseCursor
DEALLOCATE DatabaseCursor

SELECT DbName, recoverymodel,NbFiles,CurrentSizeMB,FreeSpaceMB,FreeSpacePct as FreeSpaceP FROM #AllDbSpace

DROP TABLE #AllDbSpace";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
                DataTable tbl = new DataTable();
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();

                return tbl;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }


        /// <summary>
        /// Adds a server row. _groupe is sent as text into k_groupe_id, so the server converts it
        /// and it must hold a number; a null reference counts as an unsupplied parameter and the
        /// insert is rejected. No duplicate-name check happens here, since K_Server_ExisteDeja
        /// performs it separately.
        /// </summary>
        public void K_Serveur_Creer(string _name
            , string _description
            , string _ipName
            , string _groupe)
        {
            string v_request = @"INSERT INTO [dbo].[k_serveur](name, description, ipname, k_groupe_id)VALUES(@NAME, @DESCRIPTION, @IPNAME, @GROUPE)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", _name));
            v_sqlCommand.Parameters.Add(new SqlParameter("DESCRIPTION", _description));
            v_sqlCommand.Parameters.Add(new SqlParameter("IPNAME", _ipName));
            v_sqlCommand.Parameters.Add(new SqlParameter("GROUPE", _groupe));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Overwrites all four columns of the server with this id, with the same text-to-number
        /// conversion for _groupe. An unknown id updates nothing and raises no error.
        /// </summary>
        public void K_Serveur_MettreAJour(int _id
            , string _name
            , string _description
            , string _ipName
            , string _groupe)
        {
            string v_request = @"UPDATE [dbo].[k_serveur] SET name = @NAME, description=@DESCRIPTION , ipname= @IPNAME, k_groupe_id = @GROUPE WHERE id = @ID";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id));
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", _name));
            v_sqlCommand.Parameters.Add(new SqlParameter("DESCRIPTION", _description));
            v_sqlCommand.Parameters.Add(new SqlParameter("IPNAME", _ipName));
            v_sqlCommand.Parameters.Add(new SqlParameter("GROUPE", _groupe));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();           
        }

        /// <summary>
        /// Deletes only the k_serveur row. Instances whose k_serveur_id points at it are not
        /// touched here, whereas K_Groupe_Supprimer first detaches the servers of a group.
        /// </summary>
        public void K_Serveur_Supprimer(int _id)
        {
            string v_request = @"DELETE [dbo].[k_serveur] where ID = @ID";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Adds an instance row under server _server; authuser and authpsw are stored as passed.
        /// </summary>
        public void K_Instance_Creer(string _name 
            , string _description
            , string _ipPort
            , int _authMode
            , string _authUser
            , string _authPsw
            , int _server)
        {
            string v_request = @"INSERT INTO [dbo].[k_instances](name, description, ipport, authmode, authuser, authpsw, k_serveur_id)VALUES(@NAME, @DESCRIPTION, @IPPORT, @AUTHMODE, @AUTHUSER, @AUTHPSW, @SERVER)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", _name ));
            v_sqlCommand.Parameters.Add(new SqlParameter("DESCRIPTION", _description ));
            v_sqlCommand.Parameters.Add(new SqlParameter("IPPORT", _ipPort ));
            v_sqlCommand.Parameters.Add(new SqlParameter("AUTHMODE", _authMode ));
            v_sqlCommand.Parameters.Add(new SqlParameter("AUTHUSER", _authUser ));
            v_sqlCommand.Parameters.Add(new SqlParameter("AUTHPSW", _authPsw ));
            v_sqlCommand.Parameters.Add(new SqlParameter("SERVER", _server ));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Overwrites every column of the instance, including the password and the server it
        /// belongs to; an unknown id changes nothing.
        /// </summary>
        public void K_Instance_MettreAJour(int _id 
            , string _name 
            , string _description
            , string _ipPort
            , int _authMode
            , string _authUser
            , string _authPsw
            , int _server)
        {
            string v_request = @"UPDATE [dbo].[k_instances] set name= @NAME, description=@DESCRIPTION, ipport= @IPPORT, authmode=@AUTHMODE, authuser=@AUTHUSER, authpsw=@AUTHPSW, k_serveur_id=@SERVER WHERE id = @ID";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id ));
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", _name));
            v_sqlCommand.Parameters.Add(new SqlParameter("DESCRIPTION", _description));
            v_sqlCommand.Parameters.Add(new SqlParameter("IPPORT", _ipPort));
            v_sqlCommand.Parameters.Add(new SqlParameter("AUTHMODE", _authMode));
            v_sqlCommand.Parameters.Add(new SqlParameter("AUTHUSER", _authUser));
            v_sqlCommand.Parameters.Add(new SqlParameter("AUTHPSW", _authPsw));
            v_sqlCommand.Parameters.Add(new SqlParameter("SERVER", _server));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Counts other instances on the same server with this name, leaving out row _id, so one
        /// query serves both creation and renaming; for a new instance pass an id no row has.
        /// Renaming instance 7 to PROD while instance 9 on that server is PROD returns 1. count(*)
        /// always yields one row, so the Rows.Count test only guards the parse.
        /// </summary>
        public int K_Instance_ExisteDeja(string _name, int _server, int _id)
        {
            int nb = 0;

            string v_select = "SELECT count(*) as nb FROM k_instances(nolock) where name = @nom and k_serveur_id = @serveur and id != @id";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@nom", _name));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@id", _id));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@serveur", _server));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if (tbl.Rows.Count == 1)
            {
                nb = int.Parse(tbl.Rows[0]["nb"].ToString());
            }

            return nb;
        }

        /// <summary>
        /// Server-name version of K_Instance_ExisteDeja: counts other servers with this name,
        /// excluding row _id.
        /// </summary>
        public int K_Server_ExisteDeja(string _name, int _id)
        {
            int nb = 0;

            string v_select = "SELECT count(*) as nb FROM k_serveur(nolock) where name = @nom and id != @id";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@nom", _name));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@id", _id));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if (tbl.Rows.Count == 1)
            {
                nb = int.Parse(tbl.Rows[0]["nb"].ToString());
            }

            return nb;
        }

        /// <summary>
        /// Group-name version of the same check, excluding row _id.
        /// </summary>
        public int K_Groupe_ExisteDeja(string _name, int _id)
        {
            int nb = 0;

            string v_select = "SELECT count(*) as nb FROM k_groupes(nolock) where name = @nom and id != @id";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@nom", _name));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@id", _id));

            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if (tbl.Rows.Count == 1)
            {
                nb = int.Parse(tbl.Rows[0]["nb"].ToString());
            }

            return nb;
        }

        /// <summary>
        /// Deletes the instance row only; rows in other tables that carry its id are left as they
        /// are here.
        /// </summary>
        public void K_Instance_Supprimer(int _id)
        {
            string v_request = @"DELETE [dbo].[k_instances] where ID = @ID";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Probes the connection with "select 1". It returns nothing and signals failure only by
        /// throwing. The 2-second CommandTimeout bounds the query, while opening a closed
        /// connection inside Fill follows the connection string's own timeout.
        /// </summary>
        public void k_TestConnection()
        {
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter("select 1", _maConn);
            v_sqlCommand.SelectCommand.CommandTimeout = 2;
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();
            tbl.Dispose();
        }

        /// <summary>
        /// Adds a group; the duplicate-name test is left to K_Groupe_ExisteDeja.
        /// </summary>
        public void K_Groupe_Creer(string _name, string _couleur)
        {
            string v_request = @"INSERT INTO [dbo].[k_groupes](name, couleur)VALUES(@NAME, @COULEUR)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", _name));
            v_sqlCommand.Parameters.Add(new SqlParameter("COULEUR", _couleur));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Renames or recolours the group with this id; an unknown id changes nothing.
        /// </summary>
        public void K_Groupe_MettreAJour(int _id, string _name, string _couleur)
        {
            string v_request = @"UPDATE [dbo].[k_groupes] SET name=@NAME, couleur=@COULEUR WHERE id = @id";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", _name));
            v_sqlCommand.Parameters.Add(new SqlParameter("COULEUR", _couleur));
            v_sqlCommand.Parameters.Add(new SqlParameter("id", _id));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Both statements run in one batch. The group's servers are first set to a NULL group, so
        /// none is left pointing at a deleted id, and they then read as group 0 through the
        /// COALESCE in K_Serveur_Constructeur and GroupeListeDesServeurs. No transaction wraps the
        /// two, so if the delete fails the servers stay detached.
        /// </summary>
        public void K_Groupe_Supprimer(int _id)
        {
            string v_request = @"update dbo.k_serveur set k_groupe_id = NULL where k_groupe_id = @ID; DELETE [dbo].[k_groupes] where ID = @ID";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Returns the highest value in the version table as text. It gives "0" when the table does
        /// not exist, and an empty string when the table exists but is empty, since max over no
        /// rows is NULL and DBNull prints as an empty string.
        /// </summary>
        public string K_Version_Get()
        {
            string version = string.Empty;
            string v_select = @"IF  EXISTS (SELECT * FROM sys.objects (nolock) WHERE object_id = OBJECT_ID(N'[dbo].[version]') AND type in (N'U'))
                            begin
                            select max(version) as version from version (nolock)
                            end
                            else
                            begin
                            select 0 as version
                            end";
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            if (tbl.Rows.Count > 0)
            {
                version = tbl.Rows[0]["version"].ToString();
            }

            return version;
        }

        /// <summary>
        /// Default and specific values for instance settings. Any error, a missing table included,
        /// is swallowed and yields an empty table with no columns.
        /// </summary>
        public DataTable InstanceConfigDefaultValue()
        {
            DataTable tbl = new DataTable();

            try
            {
                string v_select = "SELECT name, defaultValue, specValue FROM dbo.k_defaultValue(nolock)";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception)
            { }
            
            return tbl;
        }

        /// <summary>
        /// Sets specValue for one setting; a name with no row updates nothing and no row is added.
        /// </summary>
        public void SauvegarderInstanceConfigDefaultValue(string _name, long _newValeur)
        {
            string v_request = @"update dbo.k_defaultValue set specValue = @VAL where name = @NAME";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("NAME", _name));
            v_sqlCommand.Parameters.Add(new SqlParameter("VAL", _newValeur));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Global dashboard settings as (id, valeur) rows; errors give an empty, column-less table.
        /// </summary>
        public DataTable DashboardGetConfig()
        {
            DataTable tbl = new DataTable();

            try
            {
                string v_select = "SELECT id, valeur FROM k_dashboard(nolock)";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception)
            { }

            return tbl;
        }

        /// <summary>
        /// Per-instance dashboard settings. _message is empty on success and holds the exception
        /// text otherwise, in which case the table is empty and has no columns.
        /// </summary>
        public DataTable DashboardGetConfigSpec(int _instance, out string _message)
        {
            DataTable tbl = new DataTable();
            _message = string.Empty;

            try
            {
                string v_select = "SELECT id, valeur FROM k_dashboard_instance(nolock) where instance = @INSTANCE";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("INSTANCE", _instance));
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }

            return tbl;
        }

        /// <summary>
        /// Builds a one-row health snapshot of the instance. The batch reads selected performance
        /// counters, waits one second and reads them again. For the cumulative counters (batch
        /// requests, compilations, recompilations, lock waits, page splits, checkpoint pages) it
        /// computes rates as (after - before) divided by elapsed whole seconds, with 0 replaced by
        /// 1. Page life expectancy, user connections and blocked processes come from the second
        /// reading. Buffer cache hit ratio is ratio / base * 100, rounded then floored, so 9870
        /// over 10000 gives 99. Errors go to _ex.
        /// </summary>
        public DataTable GetDashboardInstance(out Exception _ex)
        {
            DataTable tbl = new DataTable();
            _ex = null;
            try
            {
                string v_select = @"DECLARE @batchrequestsparseconde bigint; 
DECLARE @compilationsparseconde bigint; 
DECLARE @recompilationsparseconde bigint;
DECLARE @lockwaitsparseconde bigint; 
DECLARE @pagesplitsparseconde bigint;
DECLARE @checkpointpagesparseconde bigint;
DECLARE @datemesure datetime; 

DECLARE @statavant table ([object_name] VARCHAR (128) 
			, [counter_name] VARCHAR (128) 
			, [instance_name] VARCHAR (128) 
			, [cntr_value] bigint 
			, [cntr_type] int); 

DECLARE @statapres table ([object_name] VARCHAR (128) 
			, [counter_name] VARCHAR (128) 
			, [instance_name] VARCHAR (128) 
			, [cntr_value] bigint 
			, [cntr_type] int);
			 
SET @datemesure = GETDATE(); 

INSERT into @statavant ([object_name] 
			, [counter_name] 
			, [instance_name] 
			, [cntr_value] 
			, [cntr_type]) 
SELECT [object_name] 
	, [counter_name] 
	, [instance_name] 
	, [cntr_value] 
	, [cntr_type] 
FROM sys.dm_os_performance_counters 
WHERE (counter_name = 'Buffer cache hit ratio' 
			AND object_name like '%Buffer Manager%') 
	OR (counter_name = 'Buffer cache hit ratio base' 
			AND object_name like '%Buffer Banager%') 
	OR (counter_name = 'Page life expectancy ' 
			AND object_name like '%Buffer Manager%') 
	OR (counter_name = 'Batch Requests/sec' 
			AND object_name like '%SQL Statistics%') 
	OR (counter_name = 'SQL Compilations/sec' 
			AND object_name like '%SQL Statistics%') 
	OR (counter_name = 'SQL Re-Compilations/sec' 
			AND object_name like '%SQL Statistics%') 
	OR (counter_name = 'User Connections' 
			AND object_name like '%General Statistics%') 
	OR (counter_name = 'Lock Waits/sec' 
			AND instance_name = '_Total' 
			AND object_name like '%Locks%') 
	OR (counter_name = 'Page Splits/sec' 
			AND object_name like '%Access Methods%') 
	OR (counter_name = 'Processes blocked' 
			AND object_name like '%General Statistics%') 
	OR (counter_name = 'Checkpoint pages/sec' 
			AND object_name like '%Buffer Manager%') 
; 

SELECT top 1 @batchrequestsparseconde = cntr_value 
FROM @statavant 
WHERE counter_name = 'Batch Requests/sec' 
	AND object_name like '%SQL Statistics%'; 

SELECT top 1 @compilationsparseconde = cntr_value 
FROM @statavant 
WHERE counter_name = 'SQL Compilations/sec' 
	AND object_name like '%SQL Statistics%'; 

SELECT top 1 @recompilationsparseconde = cntr_value 
FROM @statavant 
WHERE counter_name = 'SQL Re-Compilations/sec' 
	AND object_name like '%SQL Statistics%'; 

SELECT top 1 @lockwaitsparseconde = cntr_value 
FROM @statavant 
WHERE counter_name = 'Lock Waits/sec' 
	AND instance_name = '_Total' 
	AND object_name like '%Locks%'; 

SELECT top 1 @pagesplitsparseconde = cntr_value 
FROM @statavant 
WHERE counter_name = 'Page Splits/sec' 
	AND object_name like '%Access Methods%'; 

SELECT top 1 @checkpointpagesparseconde = cntr_value 
FROM @statavant 
WHERE counter_name = 'Checkpoint pages/sec' 
	AND object_name like '%Buffer Manager%'; waitfor delay '00:00:01'; 

INSERT into @statapres ([object_name] 
			, [counter_name] 
			, [instance_name] 
			, [cntr_value] 
			, [cntr_type]) 

SELECT [object_name] 
	, [counter_name] 
	, [instance_name] 
	, [cntr_value] 
	, [cntr_type] 
FROM sys.dm_os_performance_counters 
WHERE (counter_name = 'Buffer cache hit ratio' 
			AND object_name like '%Buffer Manager%') 
	OR (counter_name = 'Buffer cache hit ratio base' 
			AND object_name like '%Buffer Manager%') 
	OR (counter_name = 'Page life expectancy ' 
			AND object_name like '%Buffer Manager%') 
	OR (counter_name = 'Batch Requests/sec' 
			AND object_name like '%SQL Statistics%') 
	OR (counter_name = 'SQL Compilations/sec' 
			AND object_name like '%SQL Statistics%') 
	OR (counter_name = 'SQL Re-Compilations/sec' 
			AND object_name like '%SQL Statistics%') 
	OR (counter_name = 'User Connections' 
			AND object_name like '%General Statistics%') 
	OR (counter_name = 'Lock Waits/sec' 
			AND instance_name = '_Total' 
			AND object_name like '%Locks%') 
	OR (counter_name = 'Page Splits/sec' 
			AND object_name like '%Access Methods%') 
	OR (counter_name = 'Processes blocked' 
			AND object_name like '%General Statistics%') 
	OR (counter_name = 'Checkpoint pages/sec' 
			AND object_name like '%Buffer Manager%') 
; 

SELECT floor(round(a.cntr_value * 1.0 / b.cntr_value * 100, 0)) [buffercachehitratio] 
	, c.cntr_value as [pagelifeexpectency] 
	, d.[batchrequestspersecond] 
	, e.[compilationspersecond] 
	, f.[recompilationspersecond] 
	, g.cntr_value as [userconnections] 
	, h.lockwaitspersecond 
	, i.pagesplitspersecond 
	, j.cntr_value as [processesblocked] 
	, k.checkpointpagespersecond 
	, GETDATE () as statdate 
FROM (
		SELECT * 
		FROM @statapres 
		WHERE counter_name = 'Buffer cache hit ratio' 
			AND object_name like '%Buffer Manager%') a 
	CROSS JOIN (
		SELECT * 
		FROM @statapres 
		WHERE counter_name = 'Buffer cache hit ratio base' 
			AND object_name like '%Buffer Manager%') b 
	CROSS JOIN (
		SELECT * 
		FROM @statapres 
		WHERE counter_name = 'Page life expectancy ' 
			AND object_name like '%Buffer Manager%') c 
	CROSS JOIN (
		SELECT (cntr_value - @batchrequestsparseconde) / (case when DATEDIFF (ss , @datemesure , GETDATE ()) = 0 then 1 
				ELSE DATEDIFF (ss , @datemesure , GETDATE ()) end) as [batchrequestspersecond] 
		FROM @statapres 
		WHERE counter_name = 'Batch Requests/sec' 
			AND object_name like '%SQL Statistics%') d 
	CROSS JOIN (
		SELECT (cntr_value - @compilationsparseconde) / (case when DATEDIFF (ss , @datemesure , GETDATE ()) = 0 then 1 
				ELSE DATEDIFF (ss , @datemesure , GETDATE ()) end) as [compilationspersecond] 
		FROM @statapres 
		WHERE counter_name = 'SQL Compilations/sec' 
			AND object_name like '%SQL Statistics%') e 
	CROSS JOIN (
		SELECT (cntr_value - @recompilationsparseconde) / (case when DATEDIFF (ss , @datemesure , GETDATE ()) = 0 then 1 
				ELSE DATEDIFF (ss , @datemesure , GETDATE ()) end) as [recompilationspersecond] 
		FROM @statapres 
		WHERE counter_name = 'SQL Re-Compilations/sec' 
			AND object_name like '%SQL Statistics%') f 
	CROSS JOIN (
		SELECT * 
		FROM @statapres 
		WHERE counter_name = 'User Connections' 
			AND object_name like '%General Statistics%') g 
	CROSS JOIN (
		SELECT (cntr_value - @lockwaitsparseconde) / (case when DATEDIFF (ss , @datemesure , GETDATE ()) = 0 then 1 
				ELSE DATEDIFF (ss , @datemesure , GETDATE ()) end) as [lockwaitspersecond] 
		FROM @statapres 
		WHERE counter_name = 'Lock Waits/sec' 
			AND instance_name = '_Total' 
			AND object_name like '%Locks%') h 
	CROSS JOIN (
		SELECT (cntr_value - @pagesplitsparseconde) / (case when DATEDIFF (ss , @datemesure , GETDATE ()) = 0 then 1 
				ELSE DATEDIFF (ss , @datemesure , GETDATE ()) end) as [pagesplitspersecond] 
		FROM @statapres 
		WHERE counter_name = 'Page Splits/sec' 
			AND object_name like '%Access Methods%') i 
	CROSS JOIN (
		SELECT * 
		FROM @statapres 
		WHERE counter_name = 'Processes blocked' 
			AND object_name like '%General Statistics%') j 
	CROSS JOIN (
		SELECT (cntr_value - @checkpointpagesparseconde) / (case when DATEDIFF (ss , @datemesure , GETDATE ()) = 0 then 1 
				ELSE DATEDIFF (ss , @datemesure , GETDATE ()) end) as [checkpointpagespersecond] 
		FROM @statapres 
		WHERE counter_name = 'Checkpoint pages/sec' 
			AND object_name like '%Buffer Manager%') k 
";

                // The result joins eleven subqueries with CROSS JOIN, so a counter missing from
                // the second reading empties the result, and a counter present under several
                // instance names multiplies the rows. For rates, batch requests at 1,000,000 then
                // 1,002,400 with DATEDIFF 1 give 2400. DATEDIFF counts second boundaries crossed,
                // so the divisor is usually 1 or 2.
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            return tbl;
        }

        /// <summary>
        /// Ids and dates of the dashboard snapshots stored for one instance, newest id first;
        /// K_InstanceDashboard_Charger loads one of them by id.
        /// </summary>
        public DataTable GetSauvegardeInstanceDashboard(int _instance, out Exception _ex)
        {
            DataTable tbl = new DataTable();
            _ex = null;
            try
            {
                string v_select = @"select id, dateSauvegarde from dbo.k_sauvegarde_Instance_Dashboard where instanceid = @id order by id desc";
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@id", _instance));
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            return tbl;
        }

        /// <summary>
        /// Replace by id: the delete followed by the insert leaves one row for this id after the
        /// call.
        /// </summary>
        public void K_Dashboard_ConfigurationSauvegarder(int _id, int _valeur)
        {
            string v_request = @"delete k_dashboard where id = @ID;insert into k_dashboard(id, valeur) values (@ID, @VAL)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id));
            v_sqlCommand.Parameters.Add(new SqlParameter("VAL", _valeur));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Same replace pattern, keyed on both the setting id and the instance.
        /// </summary>
        public void K_Dashboard_ConfigurationSauvegarderInstance(int _id, int _instanceId, int _valeur)
        {
            string v_request = @"delete k_dashboard_instance where id = @ID and instance = @INSTANCE ;insert into k_dashboard_instance(id, instance, valeur) values (@ID, @INSTANCE, @VAL)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id));
            v_sqlCommand.Parameters.Add(new SqlParameter("INSTANCE", _instanceId));
            v_sqlCommand.Parameters.Add(new SqlParameter("VAL", _valeur));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Removes the row for this setting and instance only.
        /// </summary>
        public void K_Dashboard_ConfigurationSupprimerInstance(int _id, int _instanceId)
        {
            string v_request = @"delete k_dashboard_instance where id = @ID and instance = @INSTANCE;";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("ID", _id));
            v_sqlCommand.Parameters.Add(new SqlParameter("INSTANCE", _instanceId));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Records when an instance's errors were marked read. It inserts a row if the instance has
        /// none, otherwise it updates dateerrormarkread on its rows. Only that column changes, so
        /// the job and report marks kept by the two sibling methods survive; on a new row they get
        /// the table's value for omitted columns.
        /// </summary>
        public void K_Dashboard_SauvegarderErreurDejaLu(int _id, DateTime _dateLu)
        {
            string v_request = @"
declare @count int
select @count = COUNT(*)
from k_dashboard_read
where instanceid = @id

if @count = 0
begin
	insert into k_dashboard_read(instanceid, dateerrormarkread) values (@id, @datelu)
end
else
begin
	update k_dashboard_read
	set dateerrormarkread = @datelu
	where instanceid = @id
end";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("id", _id));
            v_sqlCommand.Parameters.Add(new SqlParameter("datelu", _dateLu));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Same upsert as K_Dashboard_SauvegarderErreurDejaLu, applied to datejobmarkread only.
        /// </summary>
        public void K_Dashboard_SauvegarderJobDejaLu(int _id, DateTime _dateLu)
        {
            string v_request = @"
declare @count int
select @count = COUNT(*)
from k_dashboard_read
where instanceid = @id

if @count = 0
begin
	insert into k_dashboard_read(instanceid, datejobmarkread) values (@id, @datelu)
end
else
begin
	update k_dashboard_read
	set datejobmarkread = @datelu
	where instanceid = @id
end";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("id", _id));
            v_sqlCommand.Parameters.Add(new SqlParameter("datelu", _dateLu));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Same upsert, applied to dateSSRSmarkread only.
        /// </summary>
        public void K_Dashboard_SauvegarderSSRSDejaLu(int _id, DateTime _dateLu)
        {
            string v_request = @"
declare @count int
select @count = COUNT(*)
from k_dashboard_read
where instanceid = @id

if @count = 0
begin
	insert into k_dashboard_read(instanceid, dateSSRSmarkread) values (@id, @datelu)
end
else
begin
	update k_dashboard_read
	set dateSSRSmarkread = @datelu
	where instanceid = @id
end";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("id", _id));
            v_sqlCommand.Parameters.Add(new SqlParameter("datelu", _dateLu));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Instances whose error mark has been set, with that date; rows with only another mark set
        /// are left out.
        /// </summary>
        public DataTable GetDashboardErrorDejaLu()
        {
            DataTable tbl = new DataTable();
            string v_request = "SELECT instanceid, dateerrormarkread FROM k_dashboard_read (nolock) where dateerrormarkread is not null";
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();
            return tbl;
        }

        /// <summary>
        /// Instances whose job mark has been set, with that date.
        /// </summary>
        public DataTable GetDashboardJobDejaLu()
        {
            DataTable tbl = new DataTable();
            string v_request = "SELECT instanceid, datejobmarkread FROM k_dashboard_read (nolock) where datejobmarkread is not null";
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();
            return tbl;
        }

        /// <summary>
        /// Instances whose dateSSRSmarkread has been set, with that date.
        /// </summary>
        public DataTable GetDashboardSSRSDejaLu()
        {
            DataTable tbl = new DataTable();
            string v_request = "SELECT instanceid, dateSSRSmarkread FROM k_dashboard_read (nolock) where dateSSRSmarkread is not null";
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();
            return tbl;
        }

        /// <summary>
        /// Names of the databases registered for instance pId in k_instance_SSRS, in no set order.
        /// </summary>
        public DataTable GetListeSSRSDatabase(int pId)
        {
            DataTable tbl = new DataTable();
            string v_request = "SELECT databasename FROM dbo.k_instance_SSRS (nolock) where instanceid = @ID";
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@ID", pId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();
            return tbl;
        }

        /// <summary>
        /// Returns job steps with their runs, schedules and categories from msdb of the connected
        /// instance. run_date in sysjobhistory is an integer of the form yyyymmdd, so pDebut and
        /// pFin must be digit strings in that form; the server converts them, and both ends are
        /// included. A job with several schedules repeats once per schedule.
        /// </summary>
        public DataTable GetJobHistory(string pDebut, string pFin, bool pJobWithoutHistory, string filtreCategory)
        {
            // progdebutdate turns the integer active_start_date (yyyymmdd) into yyyy/mm/dd, with 0
            // giving null. progdebutheure pads the integer active_start_time by its digit count
            // into hh:mm:ss: 93000 has five digits and becomes 09:30:00, and 5 becomes 00:00:05.
            // prodfrequencetout shows "Once" for an interval of 0; otherwise it shows "Every", the
            // interval's last two digits and a unit, so interval 15 with type 4 gives "Every 15
            // Minutes".
            string v_request = @"
select 
	j.job_id 
    , cat.name as categoryname
	, isnull(j.name, j.job_id) as jobname
	, s.step_id 
	, isnull(s.step_name, s.step_id) as stepname
	, h.run_status
	, h.run_date
	, h.run_time
    , h.run_duration
	, h.message
    , j.enabled as jobenabled
    , CASE ss.freq_type
        WHEN 1 THEN 'Once'
        WHEN 4 THEN 'Daily'
        WHEN 8 THEN 'Weekly'
        WHEN 16 THEN 'Monthly'
        WHEN 32 THEN 'Monthly relative'
        WHEN 64 THEN 'When SQLServer Agent starts'
    END as progfrequence
    , CASE ss.active_start_date
        WHEN 0 THEN null
        ELSE
        substring(convert(varchar(15),active_start_date),1,4) + '/' +
        substring(convert(varchar(15),active_start_date),5,2) + '/' +
        substring(convert(varchar(15),active_start_date),7,2)
    END as progdebutdate
	, CASE len(ss.active_start_time)
        WHEN 1 THEN cast('00:00:0' + right(ss.active_start_time,2) as char(8))
        WHEN 2 THEN cast('00:00:' + right(ss.active_start_time,2) as char(8))
        WHEN 3 THEN cast('00:0'
                + Left(right(ss.active_start_time,3),1) 
                +':' + right(ss.active_start_time,2) as char (8))
        WHEN 4 THEN cast('00:'
                + Left(right(ss.active_start_time,4),2) 
                +':' + right(ss.active_start_time,2) as char (8))
        WHEN 5 THEN cast('0'
                + Left(right(ss.active_start_time,5),1)
                +':' + Left(right(ss.active_start_time,4),2) 
                +':' + right(ss.active_start_time,2) as char (8))
        WHEN 6 THEN cast(Left(right(ss.active_start_time,6),2)
                +':' + Left(right(ss.active_start_time,4),2) 
                +':' + right(ss.active_start_time,2) as char (8))
    END as progdebutheure
    , CASE(ss.freq_subday_interval)
        WHEN 0 THEN 'Once'
        ELSE cast('Every '
                + right(ss.freq_subday_interval,2)
                + ' '
                +     CASE(ss.freq_subday_type)
                            WHEN 1 THEN 'Once'
    						WHEN 2 THEN 'Seconds'
                            WHEN 4 THEN 'Minutes'
                            WHEN 8 THEN 'Hours'
                        END as char(16))
    END as prodfrequencetout
from msdb.dbo.sysjobs j
	left OUTER join msdb.dbo.sysjobsteps s on j.job_id = s.job_id 
    left OUTER JOIN msdb.dbo.syscategories cat on j.category_id = cat.category_id
    left OUTER JOIN msdb.dbo.sysjobschedules sjs ON j.job_id = sjs.job_id
    left OUTER JOIN msdb.dbo.sysschedules ss ON sjs.schedule_id = ss.schedule_id ";

            // With pJobWithoutHistory the history join is a left join, so steps that never ran
            // come back with null history columns; otherwise only steps with at least one run are
            // returned.
            if (pJobWithoutHistory)
            {
                v_request += " left join msdb.dbo.sysjobhistory h on s.job_id = h.job_id and s.step_id = h.step_id ";
            }
            else
            {
                v_request += " inner join msdb.dbo.sysjobhistory h on s.job_id = h.job_id and s.step_id = h.step_id ";
            }

            // The category filter is rebuilt from the comma list, keeping only pieces that parse
            // as integers, so only digits and commas reach the SQL text: " 3, x,7" becomes "3,7".
            string v_categories = string.Empty;
            foreach (string v_category in (filtreCategory ?? string.Empty).Split(','))
            {
                int v_categoryId;
                if (int.TryParse(v_category.Trim(), out v_categoryId))
                {
                    v_categories += (v_categories.Length > 0 ? "," : string.Empty) + v_categoryId.ToString();
                }
            }

            // With no category the list holds null, which matches no job.
            v_request += " where j.category_id in (" + (v_categories.Length > 0 ? v_categories : "null") + ") and ";

            // The parentheses group the date test with "run_date is null", so that OR cannot
            // escape the category test before it.
            if (pJobWithoutHistory)
            {
                v_request += "(";
            }

            v_request += @"(run_date >= @DEBUT and run_date <= @FIN) ";

            if (pJobWithoutHistory)
	        {
		        v_request += @" or run_date is null )";
	        }

            v_request += @" order by jobname
	, s.step_id
	, h.run_date
	, h.run_time
";


            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@DEBUT", pDebut));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@FIN", pFin));
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Job step runs between pDebut and pFin (yyyymmdd digits, both ends included), newest
        /// first by run date and time. Only steps with history appear and no category filter
        /// applies. With _isSuccess false, only rows whose run_status is 0 are kept.
        /// </summary>
        public DataTable GetJobHistory2(string pDebut, string pFin, bool _isSuccess)
        {
            string v_request = @"
select 
	j.job_id 
    , cat.name as categoryname
	, isnull(j.name, j.job_id) as jobname
	, s.step_id 
	, isnull(s.step_name, s.step_id) as stepname
	, h.run_status
	, h.run_date
	, h.run_time
    , h.run_duration
	, h.message
    , j.enabled as jobenabled
from msdb.dbo.sysjobs j
	left OUTER join msdb.dbo.sysjobsteps s on j.job_id = s.job_id 
    left OUTER JOIN msdb.dbo.syscategories cat on j.category_id = cat.category_id
    inner join msdb.dbo.sysjobhistory h on s.job_id = h.job_id and s.step_id = h.step_id     
where (run_date >= @DEBUT and run_date <= @FIN) ";
            if (!_isSuccess)
            {
                v_request += " and h.run_status = 0 ";
            }

            v_request += " order by h.run_date desc, h.run_time desc";

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_request, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@DEBUT", pDebut));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@FIN", pFin));
            DataTable tbl = new DataTable();
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Every msdb job category with a constant checked value of 1; errors go to _ex and leave
        /// the table empty. The category_id values are what GetJobHistory's comma list filters on.
        /// </summary>
        public DataTable GetInstanceJobCategory(out Exception _ex)
        {
            DataTable tbl = new DataTable();
            _ex = null;
            try
            {
                string v_select = "select c.category_id, c.name, 1 as checked from msdb.dbo.syscategories c (nolock)";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            return tbl;
        }

        /// <summary>
        /// Registers one database for an instance, together with a version text.
        /// </summary>
        public void SSRSDbCreer(int _instanceId, string _dbName, string _version)
        {
            string v_request = "insert into [dbo].[k_instance_SSRS] (instanceid, databasename, version) values(@instance, @db, @version)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("instance", _instanceId));
            v_sqlCommand.Parameters.Add(new SqlParameter("db", _dbName));
            v_sqlCommand.Parameters.Add(new SqlParameter("version", _version));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Removes every database registered for the instance at once, not a single one.
        /// </summary>
        public void SSRSDbSupprimer(int _instanceId)
        {
            string v_request = "delete [dbo].[k_instance_SSRS] where instanceid = @instance";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("instance", _instanceId));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Calls dbo.GetDBVersion and returns its output parameter as text. The parameter is
        /// declared NVarChar(32), so a longer value is cut to 32 characters, and a NULL output
        /// becomes an empty string through DBNull.ToString().
        /// </summary>
        public string GetFirstDBVersion()
        {
            string v_retour = string.Empty;

            string v_request = "exec dbo.GetDBVersion @retour output";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            SqlParameter v_paramRetour = new SqlParameter("retour", System.Data.SqlDbType.NVarChar, 32);
            v_paramRetour.Direction = System.Data.ParameterDirection.Output;
            v_sqlCommand.Parameters.Add(v_paramRetour);
            v_sqlCommand.ExecuteNonQuery();
            
            v_retour = v_paramRetour.Value.ToString();
            
            v_sqlCommand.Dispose();
            return v_retour;
        }

        /// <summary>
        /// Reads the stored version for one instance and database into an output parameter. With no
        /// matching row the variable is never assigned and the method returns an empty string. With
        /// several rows, the value comes from the last row the server processes.
        /// </summary>
        public string GetDBVersion(int _instance, string _dbname)
        {
            string v_retour = string.Empty;
            string v_request = "select @retour = version from k_instance_SSRS where instanceid = @instance and databasename = @dbname";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("instance", _instance));
            v_sqlCommand.Parameters.Add(new SqlParameter("dbname", _dbname));
            SqlParameter v_paramRetour = new SqlParameter("retour", System.Data.SqlDbType.NVarChar, 32);
            v_paramRetour.Direction = System.Data.ParameterDirection.Output;
            v_sqlCommand.Parameters.Add(v_paramRetour);
            v_sqlCommand.ExecuteNonQuery();

            v_retour = v_paramRetour.Value.ToString();
            
            v_sqlCommand.Dispose();
            return v_retour;
        }

        /// <summary>
        /// Report-server executions and subscription runs in a date range, merged with UNION ALL
        /// and sorted newest first. is2005 picks the older ExecutionLog table, whose rows get a
        /// fixed "Not compatible with 2005" action, instead of ExecutionLogStorage, where
        /// ReportAction is turned into a name. With isNoError false, only executions whose Status
        /// is not rsSuccess and subscriptions whose LastStatus starts with "Failure" remain. An
        /// execution counts only if it starts at or after _dateDebut and ends before _dateFin, so
        /// one still running past _dateFin is left out.
        /// </summary>
        public DataTable GetSSRSLog(DateTime _dateDebut, DateTime _dateFin, bool is2005, bool isNoError, out Exception _ex)
        {
            DataTable tbl = new DataTable();
            _ex = null;

            try
            {
                string v_select = string.Empty;
                if (!is2005)
                {
                    v_select = @"
select EL.TimeStart as LogDate
, ISNULL(C.Name, EL.ReportID) as name
, EL.Status as status
, CASE(ReportAction)       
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
        END as reportaction
, EL.UserName 
FROM ExecutionLogStorage EL (NOLOCK)
	LEFT JOIN Catalog C (NOLOCK) ON EL.ReportID = C.ItemID
WHERE EL.TimeStart >= @DEBUT and EL.TimeEnd < @FIN ";

                    if (!isNoError)
                    {
                        v_select += @" AND EL.Status != 'rsSuccess '";
                    }

                    // Subscription rows fill the five columns by position: last run time, report
                    // name, last status, event type and an empty user name.
                    v_select += @"
UNION ALL
SELECT s.LastRunTime as LogDate
	, c.Name
	, s.LastStatus
	, s.EventType
	, ''
FROM Subscriptions s
    LEFT JOIN Catalog c on s.Report_OID = c.ItemID
WHERE s.LastRunTime >= @DEBUT and s.LastRunTime < @FIN
";
                    if (!isNoError)
                    {
                        v_select += @" AND s.LastStatus like 'Failure%'";
                    }

                    v_select += " order by EL.TimeStart desc";
                }
                else
                {
                    v_select = @"
select EL.TimeStart as LogDate
, ISNULL(C.Name, EL.ReportID) as name
, EL.Status as status
, 'Not compatible with 2005' as reportaction
, EL.UserName 
FROM ExecutionLog EL (NOLOCK)
	LEFT JOIN Catalog C (NOLOCK) ON EL.ReportID = C.ItemID
WHERE EL.TimeStart >= @DEBUT and EL.TimeEnd < @FIN ";

                    if (!isNoError)
                    {
                        v_select += @" AND  EL.Status != 'rsSuccess' ";
                    }

                    v_select += @"
UNION ALL
SELECT s.LastRunTime as LogDate
	, c.Name
	, s.LastStatus
	, s.EventType
	, ''
FROM Subscriptions s
    LEFT JOIN Catalog c on s.Report_OID = c.ItemID
WHERE s.LastRunTime >= @DEBUT and s.LastRunTime < @FIN
";
                    if (!isNoError)
                    {
                        v_select += @" AND s.LastStatus like 'Failure%'";
                    }

                    v_select += "order by EL.TimeStart desc";
                }

                // Both dates are bound as SQL datetime. Errors, such as a connection to a database
                // without these tables, go to _ex and leave the table empty.
                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);

                SqlParameter v_paramDebut = new SqlParameter("DEBUT", System.Data.SqlDbType.DateTime);
                v_paramDebut.Value = _dateDebut;
                SqlParameter v_paramFin = new SqlParameter("FIN", System.Data.SqlDbType.DateTime);
                v_paramFin.Value = _dateFin;
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramDebut);
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramFin);
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            return tbl;
        }

        /// <summary>
        /// Catalog items of type 2 with id, name and path, ordered by name; errors go to _ex.
        /// </summary>
        public DataTable GetSSRSListeRapport(out Exception _ex)
        {
            DataTable tbl = new DataTable();
            _ex = null;

            try
            {
                string v_select = string.Empty;

                v_select = "select itemID, Name, path from Catalog where type = 2 order by Name";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            return tbl;
        }

        /// <summary>
        /// Executions per day for one report between the two dates, both ends included. The newer
        /// table groups by date, shows it through convert style 103 as day/month/year, and orders
        /// by the real date. The is2005 query builds year/month/day text without zero padding and
        /// groups and orders by that text, so within a month day 10 sorts before day 2. Errors
        /// return their message in _message.
        /// </summary>
        public DataTable GetSSRSRapportExecutionCount(out string _message, DateTime _dateDebut, DateTime _dateFin, string _rapportId, bool is2005)
        {
            DataTable tbl = new DataTable();
            _message = string.Empty;

            try
            {
                string v_select = string.Empty;

                if (!is2005)
                {
                    v_select = @"select convert(char(10), cast(e.TimeStart as date), 103) as TimeStart
	,count(*) as nb
from ExecutionLogstorage e
where ReportID = @RAPPORT
and e.TimeStart between @DEBUT and @FIN
group by cast(e.TimeStart as date)
order by cast(e.TimeStart as date)";
                }
                else
                {
                    v_select = @"select cast(datepart(YEAR,e.TimeStart) as varchar(4)) + '/' + cast(datepart(MONTH,e.TimeStart) as varchar(2)) + '/' + cast(datepart(DAY,e.TimeStart) as varchar(2)) as TimeStart
	,count(*) as nb
from ExecutionLog e
where ReportID = @RAPPORT
and e.TimeStart between @DEBUT and @FIN
group by cast(datepart(YEAR,e.TimeStart) as varchar(4)) + '/' + cast(datepart(MONTH,e.TimeStart) as varchar(2)) + '/' + cast(datepart(DAY,e.TimeStart) as varchar(2))
order by cast(datepart(YEAR,e.TimeStart) as varchar(4)) + '/' + cast(datepart(MONTH,e.TimeStart) as varchar(2)) + '/' + cast(datepart(DAY,e.TimeStart) as varchar(2))";
                }

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);

                SqlParameter v_paramDebut = new SqlParameter("DEBUT", System.Data.SqlDbType.DateTime);
                v_paramDebut.Value = _dateDebut;
                SqlParameter v_paramFin = new SqlParameter("FIN", System.Data.SqlDbType.DateTime);
                v_paramFin.Value = _dateFin;
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramDebut);
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramFin);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("RAPPORT", _rapportId));

                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }

            return tbl;
        }

        /// <summary>
        /// Average of TimeDataRetrieval + TimeProcessing + TimeRendering per day, with the same
        /// date handling as the count query. When that sum is an integer, avg truncates, so 100 and
        /// 151 average to 125. Errors go to _ex.
        /// </summary>
        public DataTable GetSSRSRapportExecutionDuration(out Exception _ex, DateTime _dateDebut, DateTime _dateFin, string _rapportId, bool is2005)
        {
            DataTable tbl = new DataTable();
            _ex = null;

            try
            {
                string v_select = string.Empty;

                if (!is2005)
                {
                    v_select = @"select convert(char(10), cast(e.TimeStart as date), 103) as TimeStart
	,avg(TimeDataRetrieval + TimeProcessing + TimeRendering) as duration
from ExecutionLogstorage e
where ReportID = @RAPPORT
and e.TimeStart between @DEBUT and @FIN
group by cast(e.TimeStart as date)
order by cast(e.TimeStart as date)";
                }
                else
                {
                    v_select = @"select cast(datepart(YEAR,e.TimeStart) as varchar(4)) + '/' + cast(datepart(MONTH,e.TimeStart) as varchar(2)) + '/' + cast(datepart(DAY,e.TimeStart) as varchar(2)) as TimeStart
	,avg(TimeDataRetrieval + TimeProcessing + TimeRendering) as duration
from ExecutionLog e
where ReportID = @RAPPORT
and e.TimeStart between @DEBUT and @FIN
group by cast(datepart(YEAR,e.TimeStart) as varchar(4)) + '/' + cast(datepart(MONTH,e.TimeStart) as varchar(2)) + '/' + cast(datepart(DAY,e.TimeStart) as varchar(2))
order by cast(datepart(YEAR,e.TimeStart) as varchar(4)) + '/' + cast(datepart(MONTH,e.TimeStart) as varchar(2)) + '/' + cast(datepart(DAY,e.TimeStart) as varchar(2))";
                }

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);

                SqlParameter v_paramDebut = new SqlParameter("DEBUT", System.Data.SqlDbType.DateTime);
                v_paramDebut.Value = _dateDebut;
                SqlParameter v_paramFin = new SqlParameter("FIN", System.Data.SqlDbType.DateTime);
                v_paramFin.Value = _dateFin;
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramDebut);
                v_sqlCommand.SelectCommand.Parameters.Add(v_paramFin);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("RAPPORT", _rapportId));

                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }

            return tbl;
        }

        /// <summary>
        /// One timeline event by id. Any error is swallowed and returns an empty table, the same
        /// result as an unknown id.
        /// </summary>
        public DataTable K_Timeline_Constructeur(int id)
        {
            DataTable tbl = new DataTable();

            try
            {
                string v_select = "SELECT id, instanceid, datedebut, datefin, isduration, titre, description, eventtype, createdby, updatedby FROM dbo.k_timeline WHERE id = @id";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@id", id));

                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception)
            { }
            return tbl;
        }

        /// <summary>
        /// Events of one instance that start between the two dates, both included, in start order;
        /// an event that started earlier and is still running is not returned. Errors yield an
        /// empty table.
        /// </summary>
        public DataTable GetTimelineHistory(int instanceId, DateTime _dateDebut, DateTime _dateFin)
        {
            DataTable tbl = new DataTable();

            try
            {
                string v_select = "SELECT id, instanceid, datedebut, datefin, isduration, titre, description, eventtype, createdby, updatedby FROM dbo.k_timeline WHERE instanceid = @instanceid and datedebut >= @datedebut and datedebut <= @datefin order by datedebut";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@instanceid", instanceId));
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@datedebut", _dateDebut));
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@datefin", _dateFin));

                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception)
            { }
            return tbl;
        }

        /// <summary>
        /// Deletes one timeline event by id.
        /// </summary>
        public void TimelineSupprimer(int _id)
        {
            string v_request = "delete dbo.k_timeline where id = @id";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("id", _id));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Adds an event. Unlike TimelineModifier, _dateFin is sent unchanged, without the
        /// DateTime.MinValue-to-NULL mapping, and updatedby is not in the column list.
        /// </summary>
        public void TimelineCreer(string _createdBy, DateTime _dateDebut, DateTime _dateFin, bool _isDuration, string _titre, string _description, int _instanceid, int _eventType)
        {
            string v_request = @"insert into dbo.k_timeline(createdby, datedebut, datefin, isduration, titre, description, instanceId, eventtype) values (@createdby, @datedebut, @datefin, @isduration, @titre, @description, @instanceid, @eventtype)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("createdby", _createdBy));
            v_sqlCommand.Parameters.Add(new SqlParameter("datedebut", _dateDebut));
            v_sqlCommand.Parameters.Add(new SqlParameter("datefin", _dateFin));
            v_sqlCommand.Parameters.Add(new SqlParameter("isduration", _isDuration));
            v_sqlCommand.Parameters.Add(new SqlParameter("titre", _titre));
            v_sqlCommand.Parameters.Add(new SqlParameter("description", _description));
            v_sqlCommand.Parameters.Add(new SqlParameter("instanceid", _instanceid));
            v_sqlCommand.Parameters.Add(new SqlParameter("eventtype", _eventType));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Edits the title, description, dates and duration flag of one event and records who
        /// changed it; instanceid, eventtype and createdby keep their stored values.
        /// </summary>
        public void TimelineModifier(int _id, string _updatedBy, DateTime _dateDebut, DateTime _dateFin, bool _isDuration, string _titre, string _description)
        {
            string v_request = @"update dbo.k_timeline
set updatedby = @updatedby
, datedebut = @datedebut
, datefin = @datefin
, isduration = @isduration
, titre = @titre
, description = @description
where id = @id 
";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("updatedby", _updatedBy));
            v_sqlCommand.Parameters.Add(new SqlParameter("datedebut", _dateDebut));
            // DateTime.MinValue stands for an event with no end, stored as null.
            v_sqlCommand.Parameters.Add(new SqlParameter("datefin", _dateFin == DateTime.MinValue ? (object)DBNull.Value : _dateFin));
            v_sqlCommand.Parameters.Add(new SqlParameter("isduration", _isDuration));
            v_sqlCommand.Parameters.Add(new SqlParameter("titre", _titre));
            v_sqlCommand.Parameters.Add(new SqlParameter("description", _description));
            v_sqlCommand.Parameters.Add(new SqlParameter("id", _id));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Stores one dashboard snapshot for an instance. The ten values arrive as strings and the
        /// server converts them to the column types, so each must be valid text for its column.
        /// GetSauvegardeInstanceDashboard lists the stored snapshots and
        /// K_InstanceDashboard_Charger reads one back.
        /// </summary>
        public void K_InstanceDashboard_Sauvegarder(
            int _instance,
            DateTime _dateSauvegarde,
            string _saveBuffer,
            string _savePLE,
            string _saveBatchPer,
            string _saveCompilationPer,
            string _saveRecompilationPer,
            string _saveUserConnections,
            string _saveLockWaitsPer,
            string _savePageSplitsPer,
            string _saveProcessesBlocked,
            string _saveCheckPointPer)
        {
            string v_request = @"INSERT INTO dbo.k_sauvegarde_Instance_Dashboard
           ([instanceid]
           ,[dateSauvegarde]
           ,[buffer]
           ,[ple]
           ,[batchPer]
           ,[compilationPer]
           ,[recompilationPer]
           ,[userConnections]
           ,[lockWaitsPer]
           ,[pageSplitsPer]
           ,[processesBlocked]
           ,[checkpointPer])
     VALUES
           (@instanceid
           ,@dateSauvegarde
           ,@buffer
           ,@ple
           ,@batchPer
           ,@compilationPer
           ,@recompilationPer
           ,@userConnections
           ,@lockWaitsPer
           ,@pageSplitsPer
           ,@processesBlocked
           ,@checkpointPer)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("instanceid", _instance));
            v_sqlCommand.Parameters.Add(new SqlParameter("dateSauvegarde", _dateSauvegarde));
            v_sqlCommand.Parameters.Add(new SqlParameter("buffer", _saveBuffer));
            v_sqlCommand.Parameters.Add(new SqlParameter("ple", _savePLE));
            v_sqlCommand.Parameters.Add(new SqlParameter("batchPer", _saveBatchPer));
            v_sqlCommand.Parameters.Add(new SqlParameter("compilationPer", _saveCompilationPer));
            v_sqlCommand.Parameters.Add(new SqlParameter("recompilationPer", _saveRecompilationPer));
            v_sqlCommand.Parameters.Add(new SqlParameter("userConnections", _saveUserConnections));
            v_sqlCommand.Parameters.Add(new SqlParameter("lockWaitsPer", _saveLockWaitsPer));
            v_sqlCommand.Parameters.Add(new SqlParameter("pageSplitsPer", _savePageSplitsPer));
            v_sqlCommand.Parameters.Add(new SqlParameter("processesBlocked", _saveProcessesBlocked));
            v_sqlCommand.Parameters.Add(new SqlParameter("checkpointPer", _saveCheckPointPer));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Loads one stored snapshot by its row id, as listed by GetSauvegardeInstanceDashboard.
        /// The id itself is not among the returned columns, and an unknown id gives an empty table.
        /// </summary>
        public DataTable K_InstanceDashboard_Charger(int _id)
        {
            string v_select = @"SELECT
           [instanceid]
           ,[dateSauvegarde]
           ,[buffer]
           ,[ple]
           ,[batchPer]
           ,[compilationPer]
           ,[recompilationPer]
           ,[userConnections]
           ,[lockWaitsPer]
           ,[pageSplitsPer]
           ,[processesBlocked]
           ,[checkpointPer]
        FROM dbo.k_sauvegarde_Instance_Dashboard
WHERE id = @id";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@id", _id));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Appends one timestamped value under a save type, instance and label;
        /// DashboardGetHistorique and DashboardHistoriqueLastDate read these rows back by the same
        /// keys.
        /// </summary>
        public void DashboardSauvegarderHistorique(string _typeSauvegarde, int _instanceId, DateTime _horodatage, string _libelle, long _valeur)
        {
            string v_request = "insert into dbo.k_dashboard_historique (typesauvegarde, instanceid, horodatage, libelle, valeur) values (@typesauvegarde, @instance, @horodatage, @libelle, @valeur)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("typesauvegarde", _typeSauvegarde));
            v_sqlCommand.Parameters.Add(new SqlParameter("instance", _instanceId));
            v_sqlCommand.Parameters.Add(new SqlParameter("horodatage", _horodatage));
            v_sqlCommand.Parameters.Add(new SqlParameter("libelle", _libelle));
            v_sqlCommand.Parameters.Add(new SqlParameter("valeur", _valeur));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Removes the points of one type and instance that are strictly older than _horodatage; a
        /// point stamped exactly at it stays.
        /// </summary>
        public void DashboardEffacerHistorique(string _typeSauvegarde, int _instanceId, DateTime _horodatage)
        {
            string v_request = "delete dbo.k_dashboard_historique where typesauvegarde = @typesauvegarde and instanceid = @instance and horodatage < @horodatage";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("typesauvegarde", _typeSauvegarde));
            v_sqlCommand.Parameters.Add(new SqlParameter("instance", _instanceId));
            v_sqlCommand.Parameters.Add(new SqlParameter("horodatage", _horodatage));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Every instance's entries of that type older than the given number of days are removed.
        /// </summary>
        public void DashboardDeleteHistory(string _typeSauvegarde, int _jours)
        {
            string v_request = "delete dbo.k_dashboard_historique where typesauvegarde = @typesauvegarde and horodatage < @horodatage";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("typesauvegarde", _typeSauvegarde));
            // The cutoff is this machine's local time minus _jours days: 30 removes points older
            // than 30 days before now, and 0 removes everything stamped before this moment.
            v_sqlCommand.Parameters.Add(new SqlParameter("horodatage", DateTime.Now.AddDays(-_jours)));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// Latest timestamp for one type, instance and label. The max() query always returns a
        /// single row, so an empty history shows up as DBNull in lastdate rather than as no row.
        /// </summary>
        public DataTable DashboardHistoriqueLastDate(string _typeSauvegarde, int _instanceId, string _libelle)
        {
            string v_select = "SELECT max(horodatage) as lastdate from dbo.k_dashboard_historique (NOLOCK) where typesauvegarde = @typesauvegarde and instanceid = @instance and libelle = @libelle";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@typesauvegarde", _typeSauvegarde));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@instance", _instanceId));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@libelle", _libelle));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Points of one series between the two dates, both included, oldest first.
        /// </summary>
        public DataTable DashboardGetHistorique(string _typeSauvegarde, int _instanceId, string _libelle, DateTime _dateDebut, DateTime _dateFin)
        {
            string v_select = "SELECT horodatage, libelle, valeur from dbo.k_dashboard_historique (NOLOCK) where typesauvegarde = @typesauvegarde and instanceid = @instance and libelle = @libelle and horodatage between @datedebut and @datefin order by horodatage";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@typesauvegarde", _typeSauvegarde));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@instance", _instanceId));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@libelle", _libelle));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@datedebut", _dateDebut));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@datefin", _dateFin));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Distinct labels stored for one type and instance, in alphabetical order.
        /// </summary>
        public DataTable DashboardGetLibelle(string _typeSauvegarde, int _instanceId)
        {
            string v_select = "SELECT distinct libelle from dbo.k_dashboard_historique (NOLOCK) where typesauvegarde = @typesauvegarde and instanceid = @instance order by libelle";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@typesauvegarde", _typeSauvegarde));
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@instance", _instanceId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        public DataTable InstanceCpuHistory()
        {

            string v_select = @"
DECLARE @ts_now bigint
SELECT @ts_now = cpu_ticks / (cpu_ticks/ms_ticks)  FROM sys.dm_os_sys_info
SELECT EventTime
    , CASE WHEN system_cpu_utilization_post_sp2 IS NOT NULL THEN system_cpu_utilization_post_sp2 ELSE system_cpu_utilization_pre_sp2 END AS system_cpu
    , CASE WHEN sql_cpu_utilization_post_sp2 IS NOT NULL THEN sql_cpu_utilization_post_sp2 ELSE sql_cpu_utilization_pre_sp2 END AS cpu
FROM
(
 SELECT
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
) AS t
order by EventTime desc";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Discard messages for an instance: rows with no instance apply to all instances and are
        /// returned together with the instance's own rows. Errors come back as text in _message.
        /// </summary>
        public DataTable DashboardGetErrorDiscard(int _instance, out string _message)
        {
            DataTable tbl = new DataTable();
            _message = string.Empty;

            try
            {
                string v_select = "SELECT discardmessage from k_dashboard_discard where instanceid is null or instanceid = @INSTANCE";

                SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
                v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("INSTANCE", _instance));
                v_sqlCommand.Fill(tbl);
                v_sqlCommand.Dispose();
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }

            return tbl;
        }

        /// <summary>
        /// Availability groups of the connected instance with id and name, ordered by name.
        /// </summary>
        public DataTable GetAvailabilityGroups()
        {
            string v_select = @"select group_id as groupId
		                        , name as groupName
	                        from sys.availability_groups
	                        order by groupName";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Database names in one availability group. groupId is sent as a string and the server
        /// converts it to the group_id type, so it must be the id in text form, such as the groupId
        /// from GetAvailabilityGroups.
        /// </summary>
        public DataTable AG_GetDatabases(string groupId)
        {
            string v_select = @"select database_name as dbName
                            from sys.availability_databases_cluster
                            where group_id = @GROUPID
                            order by dbName";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("GROUPID", groupId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Replica host names of the group, with the role column from the replica states returned
        /// as isPrimary.
        /// </summary>
        public DataTable AG_GetReplica(string groupId)
        {
            string v_select = @"select r.replica_server_name as hostName
	                            , s.role as isPrimary
                            from sys.availability_replicas r
	                            inner join sys.dm_hadr_availability_replica_states s on r.group_id = s.group_id and r.replica_id = s.replica_id
                            where r.group_id = @GROUPID";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("GROUPID", groupId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Group, replica and health state, one row per replica, ordered by role and then
        /// availability mode, highest first.
        /// </summary>
        public DataTable AG_RefreshInfo(string groupId)
        {
            string v_select = @"select g.name
	                            , rs.role
	                            , gs.synchronization_health_desc as groupstate
	                            , r.replica_id
	                            , r.replica_server_name
	                            , r.availability_mode
	                            , rs.operational_state
	                            , rs.operational_state_desc
	                            , rs.synchronization_health
	                            , rs.synchronization_health_desc
                            from sys.availability_groups g
	                            inner join sys.dm_hadr_availability_group_states gs on g.group_id = gs.group_id
	                            inner join sys.availability_replicas r on g.group_id = r.group_id
	                            inner join sys.dm_hadr_availability_replica_states rs on r.replica_id = rs.replica_id and r.group_id = rs.group_id
                            where g.group_id = @GROUPID
                            order by role
	                            , availability_mode desc";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("GROUPID", groupId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Per database and replica: database state, synchronization state, availability mode, and
        /// log-send and redo queues and rates; ordered by database, then role, then mode.
        /// </summary>
        public DataTable AG_RefreshInfoDatabase(string groupId)
        {
            string v_select = @"select d.group_database_id 
	                            , r.replica_server_name
	                            , d.database_name
	                            , drs.database_state_desc
	                            , drs.synchronization_state_desc
	                            , r.availability_mode
                                , drs.log_send_queue_size
                                , drs.log_send_rate
                                , drs.redo_queue_size
                                , drs.redo_rate
                            from sys.availability_databases_cluster d
	                            inner join sys.dm_hadr_database_replica_states drs on d.group_id = drs.group_id and d.group_database_id = drs.group_database_id
	                            inner join sys.availability_replicas r on drs.replica_id = r.replica_id and drs.group_id = r.group_id
	                            inner join sys.dm_hadr_availability_replica_states rs on r.replica_id = rs.replica_id and r.group_id = rs.group_id
                            where d.group_id = @GROUPID
                            order by d.database_name
	                            , rs.role
	                            , availability_mode desc";
            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("GROUPID", groupId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Runs sp_server_diagnostics once and returns its rows.
        /// </summary>
        public DataTable AG_GetPerf()
        {
            string v_select = @"EXEC sp_server_diagnostics";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Name of the group's current primary replica as the group-state view reports it; an
        /// unknown group gives an empty table.
        /// </summary>
        public DataTable AG_GetHardPrimary(string groupId)
        {
            string v_select = @"select primary_replica
                            from sys.dm_hadr_availability_group_states 
                            where group_id = @GROUPID";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("GROUPID", groupId));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        public void HeaderBackup(string _list, string _select, string _insert, string _update, string _delete)
        {
            string v_request = @"
UPDATE dbo.k_header
SET [value] = @list
WHERE id = 1
IF @@ROWCOUNT = 0
INSERT INTO dbo.k_header(id, value) values (1, @list)

UPDATE dbo.k_header
SET [value] = @select
WHERE id = 2
IF @@ROWCOUNT = 0
INSERT INTO dbo.k_header(id, value) values (2, @select)

UPDATE dbo.k_header
SET [value] = @insert
WHERE id = 3
IF @@ROWCOUNT = 0
INSERT INTO dbo.k_header(id, value) values (3, @insert)

UPDATE dbo.k_header
SET [value] = @update
WHERE id = 4
IF @@ROWCOUNT = 0
INSERT INTO dbo.k_header(id, value) values (4, @update)

UPDATE dbo.k_header
SET [value] = @delete
WHERE id = 5
IF @@ROWCOUNT = 0
INSERT INTO dbo.k_header(id, value) values (5, @delete)
";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("list", _list));
            v_sqlCommand.Parameters.Add(new SqlParameter("select", _select));
            v_sqlCommand.Parameters.Add(new SqlParameter("insert", _insert));
            v_sqlCommand.Parameters.Add(new SqlParameter("update", _update));
            v_sqlCommand.Parameters.Add(new SqlParameter("delete", _delete));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// All header rows as (id, value), with no ORDER BY; ids 1 to 5 hold what HeaderBackup
        /// wrote.
        /// </summary>
        public DataTable HeaderLoad()
        {
            string v_select = @"SELECT id
    , value
FROM dbo.k_header";

            DataTable tbl = new DataTable();

            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Deleting then inserting makes this a replace: an instance has one downtime window.
        /// </summary>
        public void SetDowntime(int _instanceId, DateTime _debut, DateTime _fin)
        {
            // The window is stored as given. A _fin earlier than _debut is kept, and GetDowntime
            // then never matches it.
            string v_request = @"delete k_downtime where instanceid = @INSTANCE;insert into k_downtime(instanceid, datedebut, datefin) values (@INSTANCE, @DEBUT, @FIN)";

            SqlCommand v_sqlCommand = new SqlCommand(v_request, _maConn);
            v_sqlCommand.Parameters.Add(new SqlParameter("INSTANCE", _instanceId));
            v_sqlCommand.Parameters.Add(new SqlParameter("DEBUT", _debut));
            v_sqlCommand.Parameters.Add(new SqlParameter("FIN", _fin));
            v_sqlCommand.ExecuteNonQuery();
            v_sqlCommand.Dispose();
        }

        /// <summary>
        /// The instances whose downtime window holds the current local time.
        /// </summary>
        public DataTable GetDowntime()
        {
            string v_select = "SELECT instanceid as id FROM k_downtime (nolock) where datedebut <= @NOW and datefin >= @NOW";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            // @NOW is this machine's local clock, not the server's GETDATE(), and both ends are
            // inclusive: a window from 10:00 to 12:00 still matches at exactly 12:00.
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@NOW", DateTime.Now));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// Active windows with instance and server names; the inner joins leave out a window whose
        /// instance or server row no longer exists.
        /// </summary>
        public DataTable GetDowntimeActiveList()
        {
            string v_select = @"SELECT d.instanceid, i.name as instancename, s.name as servername, d.datedebut, d.datefin
FROM k_downtime d (nolock)
    inner join k_instances i (nolock) on d.instanceid = i.id
    inner join k_serveur s (nolock) on i.k_serveur_id = s.id
where d.datedebut <= @NOW and d.datefin >= @NOW";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.SelectCommand.Parameters.Add(new SqlParameter("@NOW", DateTime.Now));
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

        /// <summary>
        /// The ten windows that end last, past or not, latest first.
        /// </summary>
        public DataTable GetDowntimeTopRecentList()
        {
            // Uses the same inner joins as GetDowntimeActiveList, so windows of deleted instances
            // or servers are not counted among the ten.
            string v_select = @"SELECT TOP 10 d.instanceid, i.name as instancename, s.name as servername, d.datedebut, d.datefin
FROM k_downtime d (nolock)
    inner join k_instances i (nolock) on d.instanceid = i.id
    inner join k_serveur s (nolock) on i.k_serveur_id = s.id
order by d.datefin desc";

            DataTable tbl = new DataTable();
            SqlDataAdapter v_sqlCommand = new SqlDataAdapter(v_select, _maConn);
            v_sqlCommand.Fill(tbl);
            v_sqlCommand.Dispose();

            return tbl;
        }

    }

}
