/*
 * Loads a group's name and colour by id or by name and keeps each loaded instance in the
 * process-wide MemoryCache under "Groupe-" plus the id. Id 0 stands for a built-in default group
 * that is never read from the database. Every database call opens a fresh K_Sql connection, calls
 * one query and closes it. Updates and deletes remove the cache entry so the next load reads the
 * database again. ListeDesServeurs reports errors through its out message instead of throwing.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Data.OleDb;
using System.Collections.Generic;

namespace QuaviTro
{
    public class K_Groupe
    {
        #region "Variables locales"
        private int _id;
        private string _name;
        private string _couleur;
        #endregion

        #region "Constructeurs"
        public K_Groupe()
        {
        }

        public K_Groupe(int code)
        {
            _id = code;
            ChargerConstructeur();
        }

        /// <summary>
        /// Resolves the id from the name and closes that connection before ChargerConstructeur
        /// opens its own.
        /// </summary>
        public K_Groupe(string nom)
        {
            K_Sql monScript = new K_Sql();
            monScript.OuvreConnection();

            _id = monScript.K_Groupe_Get_Id(nom);

            monScript.FermeConnection();

            ChargerConstructeur();
        }

        /// <summary>
        /// Fills _name and _couleur from the cached instance for this id if one exists, otherwise
        /// from the database.
        /// </summary>
        private void ChargerConstructeur()
        {
            // Id 0 touches neither the database nor the cache.
            if (_id == 0)
            {
                _name = "Default Group";
                _couleur = "#FF000000";
                return;
            }

            System.Runtime.Caching.ObjectCache cache = System.Runtime.Caching.MemoryCache.Default;
            K_Groupe monInfo = cache["Groupe-" + _id] as K_Groupe;

            if (monInfo == null)
            {
                K_Sql monScript = new K_Sql();
                monScript.OuvreConnection();

                System.Data.DataTable tInfo = monScript.K_Groupe_Constructeur(_id);
                // With several rows the last one wins. With none, the fields stay null and this
                // instance is still cached.
                for (int i = 0; i < tInfo.Rows.Count; i++)
                {
                    _name = tInfo.Rows[i]["name"].ToString();
                    _couleur = tInfo.Rows[i]["couleur"].ToString();
                }

                monScript.FermeConnection();

                // This instance is cached by reference. The empty policy sets no expiration;
                // MettreAJour and Supprimer remove the entry. Add leaves an existing entry for the
                // same key in place.
                cache.Add(new System.Runtime.Caching.CacheItem("Groupe-" + _id, this), new System.Runtime.Caching.CacheItemPolicy());
            }
            else
            {
                // The cached object is the instance stored by an earlier load, so its values are
                // copied field by field.
                _name = monInfo.Name;
                _couleur = monInfo.Couleur;
            }
        }
        #endregion

        #region "Getters / Setters"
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

        public string Couleur
        {
            get { return _couleur; }
            set { _couleur = value; }
        }

        #endregion

        #region "Méthode locales"
        /// <summary>
        /// Returns true for the name "Default Group" whatever the count. Otherwise it returns true
        /// only when K_Groupe_ExisteDeja returns non-zero. For example, ("Sales", 3) with a count
        /// of 0 gives false.
        /// </summary>
        public bool ExisteDeja(string pNom, int pId)
        {
            K_Sql monScript = new K_Sql();
            monScript.OuvreConnection();

            int nbr = 0;
            nbr = monScript.K_Groupe_ExisteDeja(pNom, pId);

            monScript.FermeConnection();

            if (pNom != "Default Group")
            {
                if (nbr == 0)
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Does not use _id or the cache, so this instance is not updated to the new group.
        /// </summary>
        public void Creer(string pNom, string pCouleur)
        {
            K_Sql monScript = new K_Sql();
            monScript.OuvreConnection();

            monScript.K_Groupe_Creer(pNom, pCouleur);

            monScript.FermeConnection();
        }

        public void MettreAJour(string pNom, string pCouleur)
        {
            K_Sql monScript = new K_Sql();
            monScript.OuvreConnection();

            monScript.K_Groupe_MettreAJour(_id, pNom, pCouleur);

            monScript.FermeConnection();

            // The next load of this id reads the new name and colour.
            System.Runtime.Caching.MemoryCache.Default.Remove("Groupe-" + _id);
        }

        public void Supprimer()
        {
            K_Sql monScript = new K_Sql();
            monScript.OuvreConnection();

            monScript.K_Groupe_Supprimer(_id);

            monScript.FermeConnection();

            // Without this, loading the deleted id would still return the cached name and colour.
            System.Runtime.Caching.MemoryCache.Default.Remove("Groupe-" + _id);
        }

        /// <summary>
        /// On any exception, including a non-numeric id that int.Parse rejects, this returns the
        /// ids parsed so far and sets _message. The finally block still closes the connection.
        /// </summary>
        public List<int> ListeDesServeurs(out string _message)
        {
            _message = string.Empty;
            List<int> tServeurId = new List<int>();

            K_Sql monScript = new K_Sql();
            try
            {
                monScript.OuvreConnection();

                System.Data.DataTable tGroupe = monScript.GroupeListeDesServeurs(_id);

                for (int i = 0; i < tGroupe.Rows.Count; i++)
                {
                    tServeurId.Add(int.Parse(tGroupe.Rows[i]["id"].ToString()));
                }
            }
            catch (Exception ex)
            {
                _message = ex.Message;
            }
            finally
            {
                monScript.FermeConnection();
            }

            return tServeurId;
        }
        #endregion
    }
}
