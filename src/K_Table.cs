/*
 * Wraps one SQL Server table, named by table, schema, database, instance and server strings, and
 * reads it through SMO. Each operation opens its own connection: it builds a K_Serveur, then a
 * K_Instance from that server's Id, then an SMOConnection, and finally looks the table up in the
 * named database. Scripting methods pass SMO's script lines to ToolBox.ConstructeurScript, and the
 * listing methods map SMO columns and indexes to K_Colonne and K_Index. GenererProcedures joins
 * procedure scripts from KMO.KTable. No connection is kept between calls, so the location
 * properties must be set before any method runs.
 */
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaviTro
{
    public class K_Table
    {
        /// <summary>
        /// Table name. Every SMO method except GenererProcedures expects it in "schema.table" form,
        /// while GenererProcedures pairs it with _schema instead.
        /// </summary>
        private String _nom;
        /// <summary>
        /// BaseDeDonnées
        /// </summary>
        private String _dbName;
        /// <summary>
        /// Instance
        /// </summary>
        private String _instanceName;
        /// <summary>
        /// Serveur
        /// </summary>
        private String _serveurName;
        /// <summary>
        /// Set only by the two-argument constructor or the Schema setter; read by CompleteName and
        /// GenererProcedures.
        /// </summary>
        private String _schema;

        public K_Table(String name) 
        { 
            _nom = name;
        }
        public K_Table(String name,String pShema)
        {
            _nom = name;
            _schema= pShema;
        }
        /// <summary>
        /// Leaves _schema null, so CompleteName begins with "." until Schema is set, because C#
        /// concatenates null as empty. The name must carry its schema prefix for the scripting and
        /// listing methods.
        /// </summary>
        public K_Table(String name, String db, String instance, String server) 
        {            
            _nom = name;
            _dbName = db;
            _instanceName = instance;
            _serveurName = server;
        }
        /// <summary>
        /// Recupère le nom de la table
        /// </summary>
        public String Nom
        {
            get { return _nom; }
            set { _nom = value; }
        }
        /// <summary>
        /// Recupère le nom de la base de données contenant cette table
        /// </summary>
        public String DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }
        /// <summary>
        /// Récupère le nom de l'instance contenant cette table
        /// </summary>
        public String InstanceName 
        {
            get {return  _instanceName;}
            set { _instanceName=value ;}
        }
        /// <summary>
        /// Récupère le nom du serveur contenant cette tagble
        /// </summary>
        public String ServeurName 
        {
            get { return _serveurName;}
            set { _serveurName = value; }
        }
        public String Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }
        
        /// <summary>
        /// Schema "dbo" and name "Clients" give "dbo.Clients". This is the text placed in the
        /// procedure headers.
        /// </summary>
        public String CompleteName { get { return _schema + "." + _nom; } }

        public String ScripterSimple()
        {
            // Same connection chain as every SMO method here: server, then the instance found
            // through the server's Id, then an SMO Server on that connection.
            K_Serveur MonKserver = new K_Serveur(_serveurName);
            K_Instance MonKInstance = new K_Instance(_instanceName, MonKserver.Id);
            SMOConnection ConnectionSMO = new SMOConnection(MonKInstance);
            Server smoserveur = new Server(ConnectionSMO.MaConnection);
            // Splits _nom at its last dot, so "dbo.Clients" gives LastIndexOf 3, table "Clients"
            // and schema "dbo". With no dot LastIndexOf is -1 and Substring(0, -1) throws. A
            // missing database or table makes the indexer return null, so the next line fails.
            Table maTable = smoserveur.Databases[_dbName].Tables[_nom.Substring(_nom.LastIndexOf(".") + 1), _nom.Substring(0, _nom.LastIndexOf("."))];
            // Script() without options uses SMO's default scripting settings, which yield only the
            // table definition.
            String script = ToolBox.ConstructeurScript(maTable.Script());
            // Reached only when scripting did not throw.
            ConnectionSMO.Deconnecter();
            return script;
        }
        
        public String Scripter()
        {
            K_Serveur MonKserver = new K_Serveur(_serveurName);
            K_Instance MonKInstance = new K_Instance(_instanceName, MonKserver.Id);
            SMOConnection ConnectionSMO = new SMOConnection(MonKInstance);
            Server smoserveur = new Server(ConnectionSMO.MaConnection);
           Table maTable= smoserveur.Databases[_dbName].Tables[_nom.Substring(_nom.LastIndexOf(".") + 1), _nom.Substring(0, _nom.LastIndexOf("."))];
           // These options also script keys, constraints, defaults, every index kind and triggers.
           // IncludeIfNotExists wraps statements in existence checks, and IncludeHeaders adds
           // descriptive header comments.
           ScriptingOptions scriptOptions = new ScriptingOptions();

           scriptOptions.ClusteredIndexes = true;
           scriptOptions.DriAllConstraints = true;
           scriptOptions.DriAllKeys = true;
           scriptOptions.DriChecks = true;
           scriptOptions.DriClustered = true;
           scriptOptions.DriDefaults = true;
           scriptOptions.DriForeignKeys = true;
           scriptOptions.DriIndexes = true;
           scriptOptions.DriNonClustered = true;
           scriptOptions.DriPrimaryKey = true;
           scriptOptions.DriUniqueKeys = true;
           scriptOptions.FullTextIndexes = true;
           scriptOptions.IncludeHeaders = true;
           scriptOptions.IncludeIfNotExists = true;
           scriptOptions.Triggers = true;
           scriptOptions.XmlIndexes = true;

           String script = ToolBox.ConstructeurScript(maTable.Script(scriptOptions));
           ConnectionSMO.Deconnecter();
           return script;
        }
        /// <summary>
        /// Same as Scripter, plus Permissions and WithDependencies, so the output also holds
        /// permission statements and the objects the table depends on.
        /// </summary>
        public String ScripterAll()
        {
            K_Serveur MonKserver = new K_Serveur(_serveurName);
            K_Instance MonKInstance = new K_Instance(_instanceName, MonKserver.Id);
            SMOConnection ConnectionSMO = new SMOConnection(MonKInstance);
            Server smoserveur = new Server(ConnectionSMO.MaConnection);
            Table maTable = smoserveur.Databases[_dbName].Tables[_nom.Substring(_nom.LastIndexOf(".") + 1), _nom.Substring(0, _nom.LastIndexOf("."))];
            ScriptingOptions scriptOptions = new ScriptingOptions();

            scriptOptions.ClusteredIndexes = true;
            scriptOptions.DriAllConstraints = true;
            scriptOptions.DriAllKeys = true;
            scriptOptions.DriChecks = true;
            scriptOptions.DriClustered = true;
            scriptOptions.DriDefaults = true;
            scriptOptions.DriForeignKeys = true;
            scriptOptions.DriIndexes = true;
            scriptOptions.DriNonClustered = true;
            scriptOptions.DriPrimaryKey = true;
            scriptOptions.DriUniqueKeys = true;
            scriptOptions.FullTextIndexes = true;
            scriptOptions.IncludeHeaders = true;
            scriptOptions.IncludeIfNotExists = true;
            scriptOptions.Permissions = true;
            scriptOptions.Triggers = true;
            scriptOptions.WithDependencies = true;
            scriptOptions.XmlIndexes = true;

            String script = ToolBox.ConstructeurScript(maTable.Script(scriptOptions));
            ConnectionSMO.Deconnecter();
            return script;
        }

        public List<K_Colonne> GetListeColonnes()
        {
            K_Serveur MonKserver = new K_Serveur(_serveurName);
            K_Instance MonKInstance = new K_Instance(_instanceName, MonKserver.Id);
            SMOConnection ConnectionSMO = new SMOConnection(MonKInstance);
            Server smoserveur = new Server(ConnectionSMO.MaConnection);
            // Makes SMO load only these three properties when it fills the column collection,
            // instead of fetching each column's properties separately inside the loop.
            smoserveur.SetDefaultInitFields(typeof(Column), "Name", "DataType", "Nullable");
            // Uses the same dot split as ScripterSimple, so _nom must be "schema.table".
            Table maTable = smoserveur.Databases[_dbName].Tables[_nom.Substring(_nom.LastIndexOf(".") + 1), _nom.Substring(0, _nom.LastIndexOf("."))];
            List<K_Colonne> listeRes = new List<K_Colonne>();
            foreach (Column Itm in maTable.Columns)
            {
                // Builds the detail text from the type, its maximum length and nullability. A
                // nullable varchar column with MaximumLength 50 gives " (varchar(50), null)".
                // Nullable's "True"/"False" text is mapped to "null"/"not null".
                listeRes.Add(new K_Colonne(Itm.Name, " (" + Itm.DataType + "(" + Itm.DataType.MaximumLength.ToString() + "), " + Itm.Nullable.ToString().Replace("True", "null").Replace("False", "not null") + ")"));
            }
            ConnectionSMO.Deconnecter();
            return listeRes;
        }

        public List<K_Index> GetListeIndex()
        {
            K_Serveur MonKserver = new K_Serveur(_serveurName);
            K_Instance MonKInstance = new K_Instance(_instanceName, MonKserver.Id);
            SMOConnection ConnectionSMO = new SMOConnection(MonKInstance);
            Server smoserveur = new Server(ConnectionSMO.MaConnection);
            // Preloads only Name and IndexKeyType for the indexes, the two values read below.
            smoserveur.SetDefaultInitFields(typeof(Index), "Name", "IndexKeyType");
            Table maTable = smoserveur.Databases[_dbName].Tables[_nom.Substring(_nom.LastIndexOf(".") + 1), _nom.Substring(0, _nom.LastIndexOf("."))];
            List<K_Index> listeRes = new List<K_Index>();
            foreach (Index Itm in maTable.Indexes)
            {
                // IndexKeyType is SMO's marker for a primary key, unique key or plain index.
                listeRes.Add(new K_Index(Itm.Name,Itm.IndexKeyType));
            }
            ConnectionSMO.Deconnecter();
            return listeRes;
        }


        #region Script Procedure

        /// <summary>
        /// Each flag chooses one procedure script, and its matching string is a header template.
        /// _hasError reports whether any chosen script came back with the error marker. Output
        /// follows a fixed order: list, select, insert, update, delete, TVP.
        /// </summary>
        public String GenererProcedures(
            Boolean _list,
            Boolean _select,
            Boolean _delete,
            Boolean _update,
            Boolean _insert,
            Boolean _selectTVP,
            
            String _hList,
            String _hSelect,
            String _hDelete,
            String _hUpdate,
            String _hInsert,
            String _hSelectTVP,            
            
            out Boolean _hasError)
        {
            _hasError = false;
            String result;
            StringBuilder StrBuilder = new StringBuilder();
             K_Serveur MonKserver = new K_Serveur(_serveurName);
            K_Instance MonKInstance = new K_Instance(_instanceName, MonKserver.Id);
            SMOConnection ConnectionSMO = new SMOConnection(MonKInstance);
            Server smoserveur = new Server(ConnectionSMO.MaConnection);
                       
            // Unlike the other methods, checks for a missing database and returns an empty string,
            // with _hasError false, instead of throwing.
            Database BdSmo = smoserveur.Databases[_dbName];
            if (BdSmo != null)
            {
                // Looks the table up by _nom and _schema as separate values, so here _nom is the
                // bare table name.
                Table TSmo = BdSmo.Tables[_nom, _schema];
                if (TSmo != null)
                {
                    #region Liste
                    if(_list)
                    {
                        // In the template, {0} becomes CompleteName and {1} the current local
                        // time, so "-- {0} at {1}" gives "-- dbo.Clients at " followed by the
                        // time.
                        result = KMO.KTable.ScriptProcedureList(TSmo, string.Format( _hList,this.CompleteName, DateTime.Now.ToString()),true);
                        // The scripters return text instead of throwing. A result that opens with
                        // this marker flags the whole run, but it is still appended to the output.
                        if (result.StartsWith("-- ####### Scripting error #######")) _hasError = true;
                        StrBuilder.AppendLine(result);
                    } 
                    #endregion

                    #region Select
                    if (_select )
                    {

                        result = KMO.KTable.ScriptProcedureSelect(TSmo, string.Format(_hSelect, this.CompleteName, DateTime.Now.ToString()),true);
                        if (result.StartsWith("-- ####### Scripting error #######")) _hasError = true;
                        StrBuilder.AppendLine(result);
                    }
                    #endregion

                    #region INSERT

                    if (_insert )
                    {
                        result = KMO.KTable.ScriptProcedureInsert(TSmo, string.Format(_hInsert, this.CompleteName, DateTime.Now.ToString()),true);
                        if (result.StartsWith("-- ####### Scripting error #######")) _hasError = true;
                        StrBuilder.AppendLine(result);
                    }
                    #endregion

                    #region Update

                    if (_update )
                    {
                        result = KMO.KTable.ScriptProcedureUpdate(TSmo, string.Format(_hUpdate, this.CompleteName, DateTime.Now.ToString()),true);
                        if (result.StartsWith("-- ####### Scripting error #######")) _hasError = true;
                        StrBuilder.AppendLine(result);
                    }
                    #endregion

                    #region DELETE

                    if (_delete )
                    {
                        result = KMO.KTable.ScriptProcedureDelete(TSmo, string.Format(_hDelete, this.CompleteName, DateTime.Now.ToString()),true);
                        if (result.StartsWith("-- ####### Scripting error #######")) _hasError = true;
                        StrBuilder.AppendLine(result);
                    }
                    #endregion

                    #region SelectTVP

                    if (_selectTVP  )
                    {
                        result =KMO.KTable.ScriptProcedureSelectWithTVP(TSmo, string.Format(_hSelectTVP,  this.CompleteName, DateTime.Now.ToString()),true);
                        // Looks for the marker anywhere in the text, not only at its start as in
                        // the other branches.
                        if (result.Contains ("-- ####### Scripting error #######"))
                            _hasError = true;
                        StrBuilder.AppendLine(result);
                    }
                    #endregion
                }
            }
            // Closes through the SMO connection context instead of Deconnecter. It runs even when
            // the database or table was not found.
            smoserveur.ConnectionContext.Disconnect();
            return StrBuilder.ToString();
        }

        #endregion

   }
}
