using System;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;

namespace QuaviTro
{
    /// <summary>
    /// Une vue
    /// </summary>
    public class K_Vue
    {
        #region ATTRIBUTS
        /// <summary>
        /// Nom de la vue
        /// </summary>
        private string _nom;
        /// <summary>
        /// Nom de la base de données
        /// </summary>
        private string _dbName;
        /// <summary>
        /// Nom de l'instance
        /// </summary>
        private string _instanceName;
        /// <summary>
        /// Nom du serveur
        /// </summary>
        private string _serveurName;
        /// <summary>
        /// Nom du schema
        /// </summary>
        private string _schema;
        #endregion
        #region PROPRIETES
        /// <summary>
        /// Constructeur avec nom
        /// </summary>
        public K_Vue(string name)
        {
        }
        /// <summary>
        /// Constructeur principal
        /// </summary>
        public K_Vue(string name, string pShema)
        {
            _nom = name;
            _schema = pShema;
        }

        /// <summary>
        /// Constructeur principal
        /// </summary>
        /// <param name="name"></param>
        /// <param name="db"></param>
        /// <param name="instance"></param>
        /// <param name="server"></param>
        public K_Vue(string name, string db, string instance, string server)
        {
            _nom = name;
            _dbName = db;
            _instanceName = instance;
            _serveurName = server;
            // The schema is everything before the last dot: "dbo.MaVue" gives "dbo", and Scripter
            // then looks up "MaVue". A name without a dot leaves _schema null.
            if (_nom.Contains("."))
            {
                _schema = _nom.Substring(0, _nom.LastIndexOf("."));
            }
        }
        /// <summary>
        /// Accesseur et mutateur du nom de la vue
        /// </summary>
        public string Nom
        {
            get { return _nom; }
            set { _nom = value; }
        }
        /// <summary>
        /// Accesseur et mutateur du nom de la base de données
        /// </summary>
        public string DbName
        {
            get { return _dbName; }
            set { _dbName = value; }
        }
        /// <summary>
        /// Accesseur et mutateur du nom de l'instance
        /// </summary>
        public string InstanceName
        {
            get { return _instanceName; }
            set { _instanceName = value; }
        }
        /// <summary>
        /// Accesseur et mutateur du nom du serveur
        /// </summary>
        public string ServeurName
        {
            get { return _serveurName; }
            set { _serveurName = value; }
        }
        /// <summary>
        /// Accesseur et mutateur du nom du schema
        /// </summary>
        public string Schema
        {
            get { return _schema; }
            set { _schema = value; }
        }
        #endregion
        #region METHODES
        /// <summary>
        /// Scripte la view
        /// </summary>
        /// <returns>Le code script de la view</returns>
        public string Scripter()
        {
            // Resolves the server by name, then the instance by name and server id. It opens an
            // SMO connection on that instance and returns the CREATE script of the view.
            K_Serveur _monSrv = new K_Serveur(_serveurName);
            K_Instance _monInstance = new K_Instance(_instanceName, _monSrv.Id);
            SMOConnection _maConnect = new SMOConnection(_monInstance);
            Server _mySmoInstance = new Server(_maConnect.MaConnection);
            // The view name is the part after the last dot, or the whole name if there is no dot.
            // An unknown database or view makes these indexers return null, and the next access
            // throws NullReferenceException.
            View maVue = _mySmoInstance.Databases[_dbName].Views[_nom.Substring(_nom.LastIndexOf(".") + 1), _schema];
            // Script() returns one string per batch, and ConstructeurScript joins them into one
            // text.
            string script = ToolBox.ConstructeurScript(maVue.Script());
            _maConnect.Deconnecter();
            return script;
        }
        #endregion
    }
}
