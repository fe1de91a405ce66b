/*
 * Describes a SQL Server index by name and produces its creation script through SMO. Scripter
 * needs the location fields: table, database, instance and server. Only the second constructor
 * sets them. Scripter resolves the server and instance records, connects and finds the index. It
 * passes the SMO script to ToolBox.ConstructeurScript.
 */
using System;
using System.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo.Agent;
using Microsoft.SqlServer.Management.Smo.Broker;
using Microsoft.SqlServer.Management.Smo.Mail;
using System.Data.OleDb;

namespace QuaviTro
{
    public class K_Index
    {
        #region "Variables locales"
        private string _nom;

        private string _tableName;
        private string _dbName;
        private string _instanceName;
        private string _serveurName;

        private Microsoft.SqlServer.Management.Smo.IndexKeyType _typeKey;
        #endregion

        #region Constructeur
        /// <summary>
        /// Leaves the table, database, instance and server null, so Scripter cannot locate the
        /// index from such an object.
        /// </summary>
        public K_Index(string name, Microsoft.SqlServer.Management.Smo.IndexKeyType type)
        {
            this._nom = name;
            this._typeKey = type;
        }

        public K_Index(string name, string table, string db, string instance, string server)
        {
            this._nom = name;

            _tableName = table;
            _dbName = db;
            _instanceName = instance;
            _serveurName = server;
        }

        #endregion

        #region "Getters / Setters"
        public string Nom
        {
            get { return _nom; }
            set { _nom = value; }
        }

        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        public string DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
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

        public IndexKeyType TypeKey
        {
            get { return _typeKey; }
            set { _typeKey = value; }
        }
        #endregion
        #region "Méthodes / fonctions locales"
        public string Scripter()
        {
            K_Serveur monServeur = new K_Serveur(_serveurName);
            // The instance is looked up by its name together with the id of the server resolved on
            // the previous line.
            K_Instance monInstance = new K_Instance(_instanceName, monServeur.Id);

            SMOConnection maConnection = new SMOConnection(monInstance);
            Server srv = new Server(maConnection.MaConnection);

            // _tableName is split at its last dot into schema and table, so "dbo.Orders" gives
            // table "Orders" in schema "dbo". A name with no dot makes Substring(0, -1) throw
            // ArgumentOutOfRangeException.
            Microsoft.SqlServer.Management.Smo.Index ind = srv.Databases[_dbName]
                .Tables[_tableName.Substring(_tableName.LastIndexOf(".") + 1), _tableName.Substring(0, _tableName.LastIndexOf("."))]
                .Indexes[_nom];

            string script = ToolBox.ConstructeurScript(ind.Script());
            maConnection.Deconnecter();
            return script;
        }
        #endregion
    }
}
