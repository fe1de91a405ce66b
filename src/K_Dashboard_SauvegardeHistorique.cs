/*
 * Stores one dashboard measurement (type, instance, label, value, time cut to the whole minute) in
 * history through a K_Instance built for that instance. EssayerEnregistrer is the only public
 * entry. It saves at most once per 20 minutes for each type and label, and after saving it asks
 * the instance to clear that type's history with a cutoff 50 days back.
 */
using System;

namespace QuaviTro
{
    public class K_Dashboard_SauvegardeHistorique
    {
        #region Attributs
        private string _typeSauvegarde;
        private int _instanceId;
        private DateTime _horodatage;
        private string _libelle;
        private long _valeur;
        /// <summary>
        /// Built once in the constructor from the instance id, and used by every private method.
        /// Setting InstanceId later does not rebuild it.
        /// </summary>
        private K_Instance monInstance;
        #endregion

        #region Constructeur
        public K_Dashboard_SauvegardeHistorique(string pTypeSauvegarde, int pInstanceId, DateTime pHorodatage, string pLibelle, long pValeur)
        {
            _typeSauvegarde = pTypeSauvegarde;
            _instanceId = pInstanceId;
            // Drops milliseconds, then seconds, to cut to the minute: 10:42:37.250 becomes
            // 10:42:37.000, then 10:42:00.
            _horodatage = pHorodatage.AddMilliseconds(pHorodatage.Millisecond * -1).AddSeconds(pHorodatage.Second *-1);
            _libelle = pLibelle;
            _valeur = pValeur;
            monInstance = new K_Instance(_instanceId);
        }
        #endregion

        #region Accesseur
        public int InstanceId
        {
            get { return _instanceId; }
            set { _instanceId = value; }
        }

        public string TypeSauvegarde
        {
            get { return _typeSauvegarde; }
            set { _typeSauvegarde = value; }
        }

        public DateTime Horodatage
        {
            get { return _horodatage; }
            set { _horodatage = value; }
        }

        public string Libelle
        {
            get { return _libelle; }
            set { _libelle = value; }
        }

        public long Valeur
        {
            get { return _valeur; }
            set { _valeur = value; }
        }
        #endregion

        #region Méthodes
        /// <summary>
        /// Saving comes before clearing, and both are skipped when the last save is too recent.
        /// </summary>
        public void EssayerEnregistrer()
        {
            if (IsEnregistrable())
            {
                Enregistrer();
                EffacerHistorique();
            }
        }

        private bool IsEnregistrable()
        {
            string _erreur = string.Empty;
            DateTime derniereDatePriseEnCompte = monInstance.DashboardHistoriqueLastDate(_typeSauvegarde, _libelle, out _erreur);

            // Measured from the last date stored for this type and label, for example 10:00 to
            // 10:19 is 19 minutes, so false, while 10:20 gives true. The error text is not
            // examined.
            TimeSpan ecart = DateTime.Now - derniereDatePriseEnCompte;
            if (ecart.TotalMinutes >= 20.0)
            {
                return true;
            }
            return false;
        }

        private void Enregistrer()
        {
            string _erreur = string.Empty;
            monInstance.DashboardSauvegarderHistorique(_typeSauvegarde, _horodatage, _libelle, _valeur, out _erreur);
        }

        private void EffacerHistorique()
        {
            string _erreur = string.Empty;
            // The cutoff is 50 days before the current local time, and only this type is passed.
            monInstance.DashboardEffacerHistorique(_typeSauvegarde, DateTime.Now.AddDays(-50), out _erreur);
        }
        #endregion
    }
}
