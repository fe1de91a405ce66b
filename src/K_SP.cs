/*
 * Identifies a stored procedure by name, schema, database, instance and server, and Scripter
 * returns its definition script through SQL Server Management Objects. The four-argument
 * constructor fills everything Scripter reads, deriving the schema from a dotted name.
 */
using System;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace QuaviTro
{
    public class K_SP
    {
        #region declaration des variables de la class
        private string _nom;
        private string _dbName;
        private string _instanceName;
        private string _serveurName;
        private string _schema;
        #endregion

        #region Constructors
        public K_SP(string name)
        {

        }

        public K_SP(string name, string pShema)
        {
            this._nom = name;
            this._schema = pShema;
        }

        public K_SP(string name, string db, string instance, string server)
        {
            this._nom = name;
            this._dbName = db;
            this._instanceName = instance;
            this._serveurName = server;
            // The schema is everything before the last dot: "dbo.GetRows" gives dbo and "a.b.c"
            // gives a.b. Without a dot the schema stays null.
            if (this._nom.Contains(".")) { this._schema = _nom.Substring(0, _nom.LastIndexOf(".")); }
        }
        #endregion

        #region Class Properties

        public string Nom
        {
            get { return _nom; }
            set { _nom = value; }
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

        public string Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }
        #endregion

        #region Class methods

        public string Scripter()
        {
            // The server is resolved by name to its id, which K_Instance needs together with the
            // instance name.
            K_Serveur se = new K_Serveur(_serveurName);
            K_Instance ins = new K_Instance(_instanceName, se.Id);
            SMOConnection smoConnec = new SMOConnection(ins);

            Server srv = new Server(smoConnec.MaConnection);
            // The name after the last dot is looked up with the schema; a name with no dot is used
            // whole, since LastIndexOf returns -1 and adding one gives 0.
            StoredProcedure spToScript = srv.Databases[_dbName].StoredProcedures[_nom.Substring(_nom.LastIndexOf(".")+1), _schema];

            string script = ToolBox.ConstructeurScript(spToScript.Script());
            smoConnec.Deconnecter();
            return script;
        }
        
        #endregion

    }
}
