using System;
using System.Data;

namespace QuaviTro
{
    /// <summary>
    /// A timeline event tied to one SQL Server instance. The int constructor loads the event from
    /// the database. The parameterless constructor leaves every field at its default, so the
    /// properties must be set before calling Creer.
    /// </summary>
    public class K_Timeline
    {
        #region ATTRIBUTS
        /// <summary>
        /// Id du timeline
        /// </summary>
        private int _id;
        /// <summary>
        /// Id du serveur SQL
        /// </summary>
        private int _instanceId;
        /// <summary>
        /// Date de dépaut de l'évènement
        /// </summary>
        private DateTime _dateDebut;
        /// <summary>
        /// Date de fin de l'évènement
        /// </summary>
        private DateTime _dateFin;
        /// <summary>
        /// Vrai si l'évènement a une durée
        /// </summary>
        private bool _isDuration;
        /// <summary>
        /// Titre de l'évènement
        /// </summary>
        private string _titre;
        /// <summary>
        /// Description de l'évènement
        /// </summary>
        private string _description;
        /// <summary>
        /// Type de l'évènement
        /// </summary>
        private int _eventType;
        /// <summary>
        /// Login de la personne à l'origine de l'insertion de l'évènement sur la timeline
        /// </summary>
        private string _createdBy;
        /// <summary>
        /// Login de la dernière personne à l'avoir modifié
        /// </summary>
        private string _updatedBy;
        #endregion
        #region CONSTRUCTEURS
        /// <summary>
        /// Constructeur nul
        /// </summary>
        public K_Timeline()
        {
        }
        /// <summary>
        /// Constructeur avec Id plus chargement
        /// </summary>
        /// <param name="pId"></param>
        public K_Timeline(int pId)
        {
            // _id has to be set before ChargerConstructeur, because the load query is keyed on it.
            _id = pId;
            ChargerConstructeur();
        }
        /// <summary>
        /// On charge toutes les données de l'objet en provenance de la base de données
        /// </summary>
        private void ChargerConstructeur()
        {
            K_Sql _mySql = new K_Sql();
            try
            {
                _mySql.OuvreConnection();
                DataTable _myDT = _mySql.K_Timeline_Constructeur(_id);
                // Each row overwrites every field, so if several rows come back the last one wins.
                // With no rows the fields keep their defaults: 0, DateTime.MinValue and null strings.
                for (int i = 0; i < _myDT.Rows.Count; i++)
                {
                    _instanceId = Int32.Parse(_myDT.Rows[i]["instanceid"].ToString());
                    _dateDebut = DateTime.Parse(_myDT.Rows[i]["datedebut"].ToString());
                    // A null datefin reads as an empty string and leaves DateFin at
                    // DateTime.MinValue, as GetTimeline does; Modifier sends that value back as
                    // null, so the event stays open-ended.
                    if (_myDT.Rows[i]["datefin"].ToString() != "")
                    {
                        _dateFin = DateTime.Parse(_myDT.Rows[i]["datefin"].ToString());
                    }
                    else
                    {
                        _dateFin = DateTime.MinValue;
                    }
                    // Boolean.Parse accepts only "True" or "False" in any case, which is what a bit
                    // value prints as. A null isduration throws FormatException.
                    _isDuration = Boolean.Parse(_myDT.Rows[i]["isduration"].ToString());
                    _titre = _myDT.Rows[i]["titre"].ToString();
                    _description = _myDT.Rows[i]["description"].ToString();
                    _eventType = Int32.Parse(_myDT.Rows[i]["eventtype"].ToString());
                    _createdBy = _myDT.Rows[i]["createdby"].ToString();
                    _updatedBy = _myDT.Rows[i]["updatedby"].ToString();
                }
            }
            finally
            {
                _mySql.FermeConnection();
            }
        }
        #endregion
        #region PROPRIETES PUBLIQUES
        /// <summary>
        /// Accesseur et mutateur des propriétés privées Id de l'évènement
        /// </summary>
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// Accesseur et mutateur des propriétés privées Id du serveur SQL
        /// </summary>
        public int InstanceId
        {
            get { return _instanceId; }
            set { _instanceId = value; }
        }

        /// <summary>
        /// Accesseur et mutateur des propriétés privées Date de début de l'évènement
        /// </summary>
        public DateTime DateDebut
        {
            get { return _dateDebut; }
            set { _dateDebut = value; }
        }
        /// <summary>
        /// Accesseur et mutateur des propriétés privées Date de fin de l'évènement
        /// </summary>
        public DateTime DateFin
        {
            get { return _dateFin; }
            set { _dateFin = value; }
        }

        /// <summary>
        /// Accesseur et mutateur des propriétés privées Booléen indiquant si l'évènement a une durée
        /// </summary>
        public bool IsDuration
        {
            get { return _isDuration; }
            set { _isDuration = value; }
        }

        /// <summary>
        /// Accesseur et mutateur des propriétés privées Titre de l'évènement
        /// </summary>
        public string Titre
        {
            get { return _titre; }
            set { _titre = value; }
        }
        /// <summary>
        /// Accesseur et mutateur des propriétés privées Description de l'évènement
        /// </summary>
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        /// <summary>
        /// Accesseur et mutateur des propriétés privées Type de l'évènement
        /// </summary>
        public int EventType
        {
            get { return _eventType; }
            set { _eventType = value; }
        }

        /// <summary>
        /// Accesseur et mutateur des propriétés privées Login de la personne à l'origine de l'insertion de l'évènement sur la timeline
        /// </summary>
        public string CreatedBy
        {
            get { return _createdBy; }
            set { _createdBy = value; }
        }
        /// <summary>
        /// Accesseur et mutateur des propriétés privées Login de la dernière personne à l'avoir modifié
        /// </summary>
        public string UpdatedBy
        {
            get { return _updatedBy; }
            set { _updatedBy = value; }
        }

        #endregion
        #region METHODES PUBLIQUES
        /// <summary>
        /// Supprime un timeline
        /// </summary>
        /// <param name="pId">Id du timeline à supprimer</param>
        public void Supprimer(string pId, out Exception _ex)
        {
            // Errors come back through _ex instead of being thrown. finally still calls
            // FermeConnection, even when Int32.Parse fails before the connection was opened.
            _ex = null;
            K_Sql _mySql = new K_Sql();
            try
            {
                // _id is replaced by pId, so after this call the object refers to the deleted id,
                // whatever it was loaded with.
                _id = Int32.Parse(pId);
                _mySql.OuvreConnection();
                _mySql.TimelineSupprimer(_id);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _mySql.FermeConnection();
            }
        }
        /// <summary>
        /// Crée un évènement
        /// </summary>
        public void Creer(out Exception _ex)
        {
            _ex = null;
            K_Sql _mySql = new K_Sql();
            try
            {
                _mySql.OuvreConnection();
                // _createdBy is sent here, but _id and _updatedBy are not. The call's result is
                // not kept, so Id does not change after creation.
                _mySql.TimelineCreer(_createdBy, _dateDebut, _dateFin, _isDuration, _titre, _description,_instanceId,_eventType);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _mySql.FermeConnection();
            }
        }
        /// <summary>
        /// Modifie un évènement
        /// </summary>
        public void Modifier(out Exception _ex)
        {
            _ex = null;
            K_Sql _mySql = new K_Sql();
            try
            {
                _mySql.OuvreConnection();
                // Only _updatedBy is sent, not _createdBy. _instanceId and _eventType are not
                // passed, so neither can be changed through Modifier.
                _mySql.TimelineModifier(_id, _updatedBy, _dateDebut, _dateFin, _isDuration, _titre, _description);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _mySql.FermeConnection();
            }
        }
        #endregion
    }
}
