/*
 * Holds a schema's name together with its database, instance and server names, with no behaviour
 * of its own.
 */
namespace QuaviTro
{
    public class K_Shema
    {
        #region declaration des variables de la class
        private string _nom;
        private string _dbName;
        private string _instanceName;
        private string _serveurName;

        #endregion

        #region Constructors

        /// <summary>
        /// Only the name is set here; the database, instance and server names stay null until
        /// assigned through their properties.
        /// </summary>
        public K_Shema(string name)
        {
            _nom = name;
        }

        public K_Shema(string name, string db, string instance, string server)
        {
            _nom = name;
            _dbName = db;
            _instanceName = instance;
            _serveurName = server;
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



        #endregion
    }
}
