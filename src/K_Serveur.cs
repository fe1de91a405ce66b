using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.Caching;

namespace QuaviTro
{
    /// <summary>
    /// Server record. The process-wide MemoryCache.Default holds name to id under "ServeurID-" and
    /// id to a full instance under "ServeurFULL-". The default CacheItemPolicy sets no expiration;
    /// MettreAJour and Supprimer remove this server's entries.
    /// </summary>
    public class K_Serveur
    {
        private int _id;
        private string _name;
        private string _description;
        private string _ipName;
        private int _groupe;

        public K_Serveur() { }
        public K_Serveur(int code) 
        {
            _id = code;
            this.ChargerConstructeur();
            
        }
        /// <summary>
        /// The id found for a name is cached first, then the details are loaded by id. A name not
        /// found (id 0) is not cached, so it is looked up again once the server exists.
        /// </summary>
        public K_Serveur(string nom) 
        {
            ObjectCache cache = MemoryCache.Default;
            object ret = cache["ServeurID-" + nom];
            if (ret == null)
            {
                K_Sql sql = new K_Sql();
                try
                {
                    sql.OuvreConnection();
                    _id = sql.K_Serveur_Get_Id(nom);
                }
                finally
                {
                    sql.FermeConnection();
                }

                if (_id != 0) cache.Add(new CacheItem("ServeurID-" + nom, _id), new CacheItemPolicy());
            }
            else
            {
                _id = (int)ret;
            }

            

            
            this.ChargerConstructeur();

        }

        /// <summary>
        /// On a cache hit the fields are copied from the cached instance. On a miss they are read
        /// from the database and this very instance is cached, so later property changes on it are
        /// seen by every later lookup of the same id. A failed read throws to the caller and
        /// caches nothing.
        /// </summary>
        public void ChargerConstructeur()
        {
            ObjectCache cache = MemoryCache.Default;
            K_Serveur s = cache["ServeurFULL-" + _id.ToString()] as K_Serveur;

            if (s == null)
            {
                K_Sql sql = new K_Sql();
                try
                {
                    sql.OuvreConnection();

                    DataTable dt = sql.K_Serveur_Constructeur(_id);
                    // If several rows come back, the last one wins. If there are none, the fields
                    // stay at their defaults and the object is still cached.
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        _name = dt.Rows[i]["name"].ToString();
                        _description = dt.Rows[i]["description"].ToString();
                        _ipName = dt.Rows[i]["ipname"].ToString();
                        _groupe = int.Parse(dt.Rows[i]["k_groupe_id"].ToString());
                    }
                }
                finally
                {
                    sql.FermeConnection();
                }

                cache.Add(new CacheItem("ServeurFULL-" + _id.ToString(), this), new CacheItemPolicy());
            }
            else
            {
                _name = s.Name;
                _description = s.Description;
                _ipName = s.IpName;
                _groupe = s.Groupe;
            }
        }

        #region Class Properties

        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string IpName
        {
            get { return _ipName; }
            set { _ipName = value; }
        }

        public Int32 Groupe
        {
            get { return _groupe; }
            set { _groupe = value; }
        }

        #endregion


        #region Class methods

        /// <summary>
        /// Returns the instance ids of this server. On error, it returns whatever was collected
        /// before the failure and passes the exception through _ex.
        /// </summary>
        public List<int> ListeDesInstance(out Exception _ex)
        {

            _ex = null;

            List<int> _listeRetour = new List<int>();

            K_Sql sql = new K_Sql();
            try
            {
                sql.OuvreConnection();
                DataTable dt = sql.ListeDesInstance(_id);

                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    _listeRetour.Add(int.Parse(dt.Rows[i]["id"].ToString()));
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                sql.FermeConnection();
            }
            return _listeRetour;

        }

        public void Creer(string pNom, string pDescription, string pIpName, string pGroupe)
        {
            K_Sql sql = new K_Sql();
            try
            {
                sql.OuvreConnection();
                sql.K_Serveur_Creer(pNom, pDescription, pIpName, pGroupe);
            }
            finally
            {
                sql.FermeConnection();
            }
        }

        public void MettreAJour(string pNom, string pDescription, string pIpName, string pGroupe)
        {
            K_Sql sql = new K_Sql();
            try
            {
                sql.OuvreConnection();
                sql.K_Serveur_MettreAJour(_id, pNom, pDescription, pIpName, pGroupe);
            }
            finally
            {
                sql.FermeConnection();
            }
            // The next load by id or by the old name reads the new values; a later Supprimer on
            // this object clears the new name.
            MemoryCache.Default.Remove("ServeurFULL-" + _id.ToString());
            MemoryCache.Default.Remove("ServeurID-" + _name);
            _name = pNom;
        }

        public void Supprimer()
        {
            K_Sql sql = new K_Sql();
            try
            {
                sql.OuvreConnection();

                Exception _ex = null;
                List<int> l = ListeDesInstance(out _ex);
                // Without the list of its instances the server is not deleted, so none is orphaned.
                if (_ex != null) throw _ex;
                // Each instance is deleted before the server row itself.
                foreach (int i in l){ K_Instance inst = new K_Instance(i); inst.Supprimer(); }

                sql.K_Serveur_Supprimer(_id);
            }
            finally
            {
                sql.FermeConnection();
            }
            MemoryCache.Default.Remove("ServeurFULL-" + _id.ToString());
            MemoryCache.Default.Remove("ServeurID-" + _name);
        }

        /// <summary>
        /// True when the database check returns a non-zero value for this name and id.
        /// </summary>
        public bool ExisteDeja(string pNom, int pId)
        {
            K_Sql sql = new K_Sql();
            sql.OuvreConnection();

            int i = 0;
            i = sql.K_Server_ExisteDeja(pNom, pId);

            sql.FermeConnection();

            if (i == 0)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion

    }
}
