/*
 * Wraps one SQL Server database, named by database, instance and server names, and reaches it
 * through SMO. Each public method opens a fresh connection, either through maDb or the same
 * server-then-instance lookup written inline. That connection is stored in myConnection, used for
 * queries, scripting or enumeration, and then closed with Deconnecter. The class gives buffer
 * statistics, a space-usage table for tree maps, single or multi user switches, a duplicate index
 * audit, a T-SQL script of permissions, and listings of tables, views, procedures and schemas. It
 * also checks a reporting database and generates CRUD procedure scripts. myConnection holds only
 * the most recent connection, so each method closes the one it opened itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Microsoft.SqlServer.Management.Smo;
using KMO;

namespace QuaviTro
{
    public class K_DataBase
    {
        #region Attributs
        private string _nom;
        private string _instanceName;
        private string _serveurName;
        /// <summary>
        /// Overwritten by maDb and by every listing method, so Deconnecter acts on the connection
        /// of the last such call.
        /// </summary>
        private SMOConnection myConnection;
        private string _infoComplementaire;
        #endregion

        #region Constructeurs
        public K_DataBase(string name, string instance, string server)
        {
            _nom = name;
            _instanceName = instance;
            _serveurName = server;
        }
        #endregion

        #region Accesseurs
        public string Nom
        {
            get { return _nom; }
            set { _nom = value; }
        }
        public string InstanceName
        {
            get { return _instanceName; }
            set { _instanceName = value; }
        }
        public string ServeurName
        {
            get { return _serveurName; }
            set { _serveurName = value; }
        }
        public string InfoComplementaire
        {
            get { return _infoComplementaire; }
            set { _infoComplementaire = value; }
        }
        #endregion

        /// <summary>
        /// Resolves the server id with K_Serveur, then the instance with K_Instance, and opens an
        /// SMOConnection that it keeps in myConnection. The database is looked up by name in the
        /// server's collection. Callers test the result for null to mean the database was not
        /// found.
        /// </summary>
        public Database maDb()
        {
            K_Serveur s = new K_Serveur(_serveurName);
            K_Instance i = new K_Instance(_instanceName, s.Id);
            myConnection = new SMOConnection(i);
            // StatementTimeout is in seconds on the SMO ServerConnection, so queries may run up to
            // five minutes.
            myConnection.MaConnection.StatementTimeout = 300;
            Server serv = new Server(myConnection.MaConnection);
            return serv.Databases[_nom];
        }

        /// <summary>
        /// Closes through db.Parent.ConnectionContext, the same ServerConnection that maDb handed
        /// to the Server. When the database is not found, an empty table with no columns is
        /// returned.
        /// </summary>
        public DataTable GetBuffer()
        {
            Database db = this.maDb();
            if (db != null)
            {
                DataTable dt = KMO.KDatabase.GetBufferStats(db);
                db.Parent.ConnectionContext.Disconnect();
                return dt;
            }
            else { return new DataTable(); }
        }

        /// <summary>
        /// Returns one row per object whose reserved size in MB falls in [_mini, _maxi), largest
        /// first, with IndexPercent as index size over reserved. Clearing _tables drops user tables
        /// (type U), and clearing _views drops views (type V).
        /// </summary>
        public DataTable GetTableTreeMaps(int _mini, int _maxi, bool _tables, bool _views)
        {
            #region REQUEST
            // Page counts are turned into MB as pages*8/1024 with integer division, for example
            // 2560 pages gives 20 MB and 100 pages gives 0. a1 totals rows, reserved, data and
            // used pages per object, counting rows only from index_id 0 or 1. a4 adds the pages of
            // internal tables of the listed internal types to their parent object. Objects of type
            // S and IT are excluded.
            string zeRequest = string.Format(@"WITH cte as(
	SELECT
		a3.name AS [schemaname],
		a2.name AS [tablename],
        a2.type,
        a2.type_desc,
		a1.rows as row_count,
		(a1.reserved + ISNULL(a4.reserved,0))* 8 / 1024 AS reserved, 
		a1.data * 8 / 1024 AS data,
		(CASE WHEN (a1.used + ISNULL(a4.used,0)) > a1.data THEN (a1.used + ISNULL(a4.used,0)) - a1.data ELSE 0 END) * 8 / 1024 AS index_size,
		(CASE WHEN (a1.reserved + ISNULL(a4.reserved,0)) > a1.used THEN (a1.reserved + ISNULL(a4.reserved,0)) - a1.used ELSE 0 END) * 8/ 1024 AS unused
	FROM
		(SELECT 
			ps.object_id,
			SUM (
				CASE
					WHEN (ps.index_id < 2) THEN row_count
					ELSE 0
				END
				) AS [rows],
			SUM (ps.reserved_page_count) AS reserved,
			SUM (
				CASE
					WHEN (ps.index_id < 2) THEN (ps.in_row_data_page_count + ps.lob_used_page_count + ps.row_overflow_used_page_count)
					ELSE (ps.lob_used_page_count + ps.row_overflow_used_page_count)
				END
				) AS data,
			SUM (ps.used_page_count) AS used
		FROM sys.dm_db_partition_stats ps
			--WHERE ps.object_id NOT IN (SELECT object_id FROM sys.tables WHERE is_memory_optimized = 1)
		GROUP BY ps.object_id) AS a1
	LEFT OUTER JOIN 
		(SELECT 
			it.parent_id,
			SUM(ps.reserved_page_count) AS reserved,
			SUM(ps.used_page_count) AS used
		 FROM sys.dm_db_partition_stats ps
		 INNER JOIN sys.internal_tables it ON (it.object_id = ps.object_id)
		 WHERE it.internal_type IN (202,204)
		 GROUP BY it.parent_id) AS a4 ON (a4.parent_id = a1.object_id)
	INNER JOIN sys.all_objects a2  ON ( a1.object_id = a2.object_id ) 
	INNER JOIN sys.schemas a3 ON (a2.schema_id = a3.schema_id)
	WHERE a2.type <> N'S' and a2.type <> N'IT'
)
select schemaname
	, tablename
	, row_count
    , type
    , type_desc
	, reserved
	, data
	, index_size
	, unused
	, case when reserved != 0 THEN index_size * 100.0 / reserved ELSE 0 END as IndexPercent
from cte
where reserved >= {0}
and reserved < {1}", _mini, _maxi);

            // Each cleared flag appends its own condition to the WHERE. With both false, only
            // objects that are neither U nor V remain. With _tables false and _views true, only "
            // and type != 'U' " is added.
            if (_tables==false || _views==false)
            {
                if (_tables==false)
                {
                    zeRequest += " and type != 'U' ";
                }

                if (_views==false)
                {
                    zeRequest += " and type != 'V' ";
                }
            }


            // Appended last because the optional filters above extend the WHERE clause and must
            // come before ORDER BY.
            zeRequest += @"
order by reserved desc";
            #endregion


            // maDb() sets myConnection, so the Deconnecter call below closes this query's
            // connection, even when the query fails. Only the first result set is returned.
            Database db = maDb();
            try
            {
                // maDb sets myConnection, so the Deconnecter call below closes this query's
                // connection, even when the query fails. Only the first result set is returned.
                return db.ExecuteWithResults(zeRequest).Tables[0];
            }
            finally
            {
                myConnection.Deconnecter();
            }
        }

        /// <summary>
        /// Wraps a name in brackets and doubles any closing bracket, so "a]b" becomes "[a]]b]" and
        /// null becomes "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// ROLLBACK IMMEDIATE rolls back other sessions' open transactions and disconnects them so
        /// single-user mode takes effect at once.
        /// </summary>
        public void SetSingleUserImmediate()
        {
            Database db = this.maDb();
            string requeteSql = @"ALTER DATABASE " + QuoteName(_nom) + " SET SINGLE_USER WITH ROLLBACK IMMEDIATE;";
            db.ExecuteWithResults(requeteSql);
            myConnection.Deconnecter();
        }

        /// <summary>
        /// NO_WAIT makes the ALTER fail at once, instead of waiting, when other sessions block the
        /// change.
        /// </summary>
        public void SetSingleUserNoWait()
        {
            Database db = this.maDb();
            string requeteSql = @"ALTER DATABASE " + QuoteName(_nom) + " SET SINGLE_USER WITH NO_WAIT;";
            db.ExecuteWithResults(requeteSql);
            myConnection.Deconnecter();
        }

        /// <summary>
        /// Returns the database to multi-user access. The connection is closed only when the
        /// statement succeeds.
        /// </summary>
        public void SetMultiUser()
        {
            Database db = this.maDb();
            string requeteSql = @"ALTER DATABASE " + QuoteName(_nom) + " SET MULTI_USER WITH NO_WAIT;";
            db.ExecuteWithResults(requeteSql);
            myConnection.Deconnecter();
        }

        #region infos doublons
        /// <summary>
        /// The finally block closes the connection on success or failure, and is guarded for the
        /// case where no connection was ever created.
        /// </summary>
        public DataTable GetAudit_IndexDoublon()
        {
            try
            {
                DataTable dt = KMO.KDatabase.GetDuplicatedIndex(maDb());
                return dt;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (myConnection != null) myConnection.Deconnecter();
            }
        }
        #endregion

        #region droits
        /// <summary>
        /// Builds a T-SQL text of permissions in this order: database permissions of each
        /// non-system user, their object permissions, CREATE ROLE for custom roles, object
        /// permissions of every role, role memberships, then application role permissions. Object
        /// classes not mapped to a statement are listed in _messageNonGere rather than scripted.
        /// Returns an empty string when the database is not found.
        /// </summary>
        public string GenererDroits(out string _messageNonGere)
        {
            StringBuilder sb = new StringBuilder();
            _messageNonGere = string.Empty;
            Database db = maDb();
            if (db != null)
            {
                //Boucle sur la liste des user
                foreach (User user in db.Users)
                {
                    if (!user.IsSystemObject)
                    {
                        DatabasePermissionInfo[] dpi = db.EnumDatabasePermissions(user.Name);
                        if (dpi != null)
                        {
                            foreach (DatabasePermissionInfo d in dpi)
                            {
                                string user2Gant = d.Grantee;
                                string statut = d.PermissionState.ToString();
                                string permission = string.Empty;
                                if (d.PermissionType != null) { permission = d.PermissionType.ToString(); }
                                // For example, state Grant with permission CONNECT to user1 gives
                                // "Grant CONNECT TO user1". When PermissionType is null, the
                                // permission text is empty.
                                string ligne = statut + " " + permission + " TO " + user2Gant;
                                sb.AppendLine(ligne);
                            }
                        }


                        ObjectPermissionInfo[] oi = db.EnumObjectPermissions(user.Name);
                        if (oi != null)
                        {
                            foreach (ObjectPermissionInfo p in oi)
                            {
                                string statut = p.PermissionState.ToString();
                                string permission = string.Empty;
                                if (p.PermissionType != null) { permission = p.PermissionType.ToString(); }
                                string schema = p.ObjectSchema;
                                string objetName = p.ObjectName;
                                string user2Gant = p.Grantee;
                                string ligne = string.Empty;
                                // Types are scripted as TYPE::schema.name, objects or columns as
                                // schema.name, and schemas as SCHEMA::name.
                                switch (p.ObjectClass)
                                {
                                    case ObjectClass.UserDefinedType:
                                        ligne = statut + " " + permission + " ON TYPE::" + schema + "." + objetName + " TO " + user2Gant;
                                        sb.AppendLine(ligne);
                                        break;
                                    case ObjectClass.ObjectOrColumn:
                                        ligne = statut + " " + permission + " ON " + schema + "." + objetName + " TO " + user2Gant;
                                        sb.AppendLine(ligne);
                                        break;
                                    case ObjectClass.Schema:
                                        ligne = statut + " " + permission + " ON SCHEMA::" + objetName + " TO " + user2Gant;
                                        sb.AppendLine(ligne);
                                        break;
                                    default:
                                        _messageNonGere += "Type : " + p.ObjectClass + " - User : " + user2Gant + " - Object : " + objetName + Environment.NewLine;
                                        break;
                                }
                            }
                        }
                    }


                }

                #region ROLE
                //Boucle sur la liste des Role
                foreach (DatabaseRole role in db.Roles)
                {
                    // Fixed roles and public get no CREATE line, but their object permissions are
                    // still scripted below.
                    if (!role.IsFixedRole && role.Name != "public")
                    {
                        sb.AppendLine("Create role " + role.Name);
                    }

                    ObjectPermissionInfo[] p_r = db.EnumObjectPermissions(role.Name);
                    if (p_r != null)
                    {

                        foreach (ObjectPermissionInfo p in p_r)
                        {
                            string user2Gant = p.Grantee.ToString();
                            // Grants to public are left out of the script.
                            if (user2Gant != "public")
                            {
                                string statut = p.PermissionState.ToString();
                                string permission = string.Empty;
                                if (p.PermissionType != null) { permission = p.PermissionType.ToString(); }
                                string schema = p.ObjectSchema;
                                string objetName = p.ObjectName;
                                if (objetName != schema)
                                {
                                    string ligne = statut + " " + permission + " ON " + schema + "." + objetName + " TO " + user2Gant;
                                    sb.AppendLine(ligne);
                                }
                            }
                        }
                    }

                }


                // A separate pass after every role's CREATE and permission lines, so membership
                // statements follow role creation in the script.
                foreach (DatabaseRole role in db.Roles)
                {
                    foreach (string mbr in role.EnumMembers())
                    {

                        // One sp_addrolemember line for each member of each role, fixed roles
                        // included.
                        sb.AppendLine("EXEC sp_addrolemember '" + role.Name + "', '" + mbr + "'");
                    }
                }
                #endregion

                #region ROLE_APPLI
                //Boucle sur la liste des Role application
                foreach (ApplicationRole role in db.ApplicationRoles)
                {
                    ObjectPermissionInfo[] p_r = db.EnumObjectPermissions(role.Name);
                    if (p_r != null)
                    {
                        foreach (ObjectPermissionInfo p in p_r)
                        {
                            string user2Gant = p.Grantee;
                            if (user2Gant != "public")
                            {
                                string statut = p.PermissionState.ToString();
                                string permission = string.Empty;
                                if (p.PermissionType != null) { permission = p.PermissionType.ToString(); }
                                string schema = p.ObjectSchema;
                                string objetName = p.ObjectName;
                                string ligne = string.Empty;
                                switch (p.ObjectClass)
                                {
                                    case ObjectClass.UserDefinedType:
                                        ligne = statut + " " + permission + " ON TYPE::" + schema + "." + objetName + " TO " + user2Gant;
                                        sb.AppendLine(ligne);
                                        break;
                                    case ObjectClass.ObjectOrColumn:
                                        ligne = statut + " " + permission + " ON " + schema + "." + objetName + " TO " + user2Gant;
                                        sb.AppendLine(ligne);
                                        break;
                                    case ObjectClass.Schema:
                                        ligne = statut + " " + permission + " ON SCHEMA::" + objetName + " TO " + user2Gant;
                                        sb.AppendLine(ligne);
                                        break;
                                    default:
                                        _messageNonGere += "Type : " + p.ObjectClass + " - User : " + user2Gant + " - Object : " + objetName + Environment.NewLine;
                                        break;
                                }
                            }
                        }
                    }
                }
                #endregion

            }

            // Reached on both paths, since maDb has set myConnection even when the database was
            // not found.
            myConnection.Deconnecter();
            return sb.ToString();
        }
        #endregion

        #region listing
        /// <summary>
        /// Errors raised while enumerating are returned in _ex, together with the tables gathered
        /// so far. Errors while connecting happen before the try and propagate to the caller.
        /// </summary>
        public List<K_Table> GetListeTable(out Exception _ex)
        {
            _ex = null;
            K_Serveur s = new K_Serveur(_serveurName);
            K_Instance i = new K_Instance(_instanceName, s.Id);
            myConnection = new SMOConnection(i);
            Server serv = new Server(myConnection.MaConnection);
            Database db = serv.Databases[_nom];
            // Asks SMO to load IsSystemObject, Schema and Name with the collection, so reading
            // them in the loop needs no query per table.
            serv.SetDefaultInitFields(typeof(Table), new string[] { "IsSystemObject", "Schema", "Name" });
            List<K_Table> maliste = new List<K_Table>();
            try
            {
                foreach (Table table in db.Tables)
                {
                    if (!table.IsSystemObject)
                    {
                        maliste.Add(new K_Table(table.Name, table.Schema));
                    }
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            myConnection.Deconnecter();
            return maliste;
        }

        /// <summary>
        /// Every non-system table gets a "schema.name" row with checked set to true. Enumeration
        /// errors propagate, but the finally block still closes the connection.
        /// </summary>
        public DataTable GetListeTableChecked()
        {
            K_Serveur s = new K_Serveur(_serveurName);
            K_Instance i = new K_Instance(_instanceName, s.Id);
            myConnection = new SMOConnection(i);
            Server serv = new Server(myConnection.MaConnection);
            Database db = serv.Databases[_nom];
            serv.SetDefaultInitFields(typeof(Table), new string[] { "IsSystemObject", "Schema", "Name" });
            DataTable dt = new DataTable();
            dt.Columns.Add("name");
            dt.Columns.Add("checked");
            try
            {
                foreach (Table table in db.Tables)
                {
                    if (!table.IsSystemObject)
                    {
                        DataRow dr = dt.NewRow();
                        dr["name"] = table.Schema + "." + table.Name;
                        dr["checked"] = true;
                        dt.Rows.Add(dr);
                    }
                }
            }
            finally
            {
                myConnection.Deconnecter();
            }
            return dt;
        }

        /// <summary>
        /// Same pattern as GetListeTable for views: partial list plus the enumeration error in _ex.
        /// </summary>
        public List<K_Vue> GetListeVue(out Exception _ex)
        {
            _ex = null;
            K_Serveur s = new K_Serveur(_serveurName);
            K_Instance i = new K_Instance(_instanceName, s.Id);
            myConnection = new SMOConnection(i);
            Server serv = new Server(myConnection.MaConnection);
            Database db = serv.Databases[_nom];
            serv.SetDefaultInitFields(typeof(View), new string[] { "IsSystemObject", "Schema", "Name" });
            List<K_Vue> maliste = new List<K_Vue>();
            try
            {
                foreach (View v in db.Views)
                {
                    if (!v.IsSystemObject)
                    {
                        maliste.Add(new K_Vue(v.Name, v.Schema));
                    }
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            myConnection.Deconnecter();
            return maliste;
        }

        /// <summary>
        /// Same pattern as GetListeTable for stored procedures: partial list plus the enumeration
        /// error in _ex.
        /// </summary>
        public List<K_SP> GetListeSP(out Exception _ex)
        {
            _ex = null;
            K_Serveur s = new K_Serveur(_serveurName);
            K_Instance i = new K_Instance(_instanceName, s.Id);
            myConnection = new SMOConnection(i);
            Server serv = new Server(myConnection.MaConnection);
            Database db = serv.Databases[_nom];
            serv.SetDefaultInitFields(typeof(StoredProcedure), new string[] { "IsSystemObject", "Schema", "Name" });
            List<K_SP> maliste = new List<K_SP>();
            try
            {
                foreach (StoredProcedure SP in db.StoredProcedures)
                {
                    if (!SP.IsSystemObject)
                    {
                        maliste.Add(new K_SP(SP.Name, SP.Schema));
                    }
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            myConnection.Deconnecter();
            return maliste;
        }

        /// <summary>
        /// Any failure, including a failed connection, is ignored, and the schemas gathered so far
        /// are returned, so the list may be empty. The null check covers a failure before the
        /// connection was created.
        /// </summary>
        public List<K_Shema> GetListeShema()
        {
            List<K_Shema> rt = new List<K_Shema>();
            try
            {
                K_Serveur s = new K_Serveur(_serveurName);
                K_Instance i = new K_Instance(_instanceName, s.Id);
                myConnection = new SMOConnection(i);
                Server serv = new Server(myConnection.MaConnection);
                Database db = serv.Databases[_nom];
                foreach (Schema sch in db.Schemas)
                {
                    rt.Add(new K_Shema(sch.Name));
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (myConnection != null) myConnection.Deconnecter();
            }

            return rt;
        }




        #endregion

        #region REPORTING
        /// <summary>
        /// True only when dbo.GetDBVersion exists and runs without error. A failure, or a database
        /// not found, is returned in _ex. The one connection opened is closed at the end.
        /// </summary>
        public bool IsReportDbValid(out Exception _ex)
        {
            _ex = null;
            bool b = false;
            Database db = maDb();
            if (db == null)
            {
                myConnection.Deconnecter();
                _ex = new Exception("Database " + _nom + " not found.");
                return b;
            }
            // Scans all procedures and runs only dbo.GetDBVersion. Its result set is not read, and
            // success alone sets b.
            foreach (StoredProcedure a in db.StoredProcedures)
            {
                if (a.Schema == "dbo" && a.Name == "GetDBVersion")
                {
                    try
                    {
                        // The output parameter is declared inside the batch, so the call needs no
                        // parameter from the caller.
                        db.ExecuteWithResults(@"declare @retour nvarchar(32); exec dbo.GetDBVersion @retour output");
                        b = true;
                    }
                    catch (Exception ex)
                    {
                        _ex = ex;
                    }
                    finally
                    {
                        myConnection.Deconnecter();
                    }
                }
            }
            myConnection.Deconnecter();
            return b;
        }
        #endregion

        #region scripting

        /// <summary>
        /// Starts the script with USE and GO, then adds five procedure scripts for each table, in
        /// the order List, Select, Delete, Update, Insert. Each script is followed by blank lines.
        /// When the database is not found, only the USE header is returned.
        /// </summary>
        public string GenererProcedures(string _header)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Format("USE {0}", this.Nom));
            sb.AppendLine("GO");
            sb.AppendLine("");

            Database db = maDb();
            if (db != null)
            {
                foreach (Table t in db.Tables)
                {
                    sb.AppendLine(KTable.ScriptProcedureList(t, _header, true));
                    sb.AppendLine(Environment.NewLine);

                    sb.AppendLine(KTable.ScriptProcedureSelect(t, _header, true));
                    sb.AppendLine(Environment.NewLine);

                    sb.AppendLine(KTable.ScriptProcedureDelete(t, _header, true));
                    sb.AppendLine(Environment.NewLine);

                    sb.AppendLine(KTable.ScriptProcedureUpdate(t, _header, true));
                    sb.AppendLine(Environment.NewLine);

                    sb.AppendLine(KTable.ScriptProcedureInsert(t, _header, true));
                    sb.AppendLine(Environment.NewLine);
                }
            }

            myConnection.Deconnecter();
            return sb.ToString();
        }
        #endregion
    }
}
