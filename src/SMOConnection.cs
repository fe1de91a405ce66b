using System;
using Microsoft.SqlServer.Management.Common;

namespace QuaviTro
{
    /// <summary>
    /// Wraps an SMO ServerConnection built from a K_Instance. Both constructors try to connect
    /// immediately.
    /// </summary>
    public class SMOConnection
    {
        #region ATTRIBUTS
        /// <summary>
        /// Connexion local pour SMO
        /// </summary>
        private ServerConnection _maConnection;
        /// <summary>
        /// Mon instance SQL Serveur associée à cette connexion
        /// </summary>
        private K_Instance _monInstance;
        #endregion
        #region CONSTRUCTEURS
        /// <summary>
        /// Constructeur principal
        /// </summary>
        /// <param name="instanceId"></param>
        public SMOConnection(int instanceId)
        {
            _monInstance = new K_Instance(instanceId);
            ChargerConstructeur();
        }
        /// <summary>
        /// Constructeur principal
        /// </summary>
        /// <param name="pInstance"></param>
        public SMOConnection(K_Instance pInstance)
        {
            _monInstance = pInstance;
            ChargerConstructeur();
        }
        #endregion
        #region METHODES PRIVEES
        /// <summary>
        /// Construction de la SMOConnection
        /// </summary>
        private void ChargerConstructeur()
        {
            _maConnection = new ServerConnection();
            // "Default" marks the default instance, so no instance name is appended. Port 1433 is
            // left out. Example: IpName "srv01", port "1450", Name "INST" gives "srv01\INST,1450".
            if (_monInstance.Name == "Default") 
            {
                // The port is compared as text, so "01433" or " 1433" does not count as 1433 and
                // gets appended.
                if (_monInstance.IpPort == "1433")
                {
                    _maConnection.ServerInstance = _monInstance.IpName ;
                }
                else
                {
                    _maConnection.ServerInstance = _monInstance.IpName + "," + _monInstance.IpPort;
                }
            }
            else
            {
                if (_monInstance.IpPort == "1433")
                {
                    _maConnection.ServerInstance = _monInstance.IpName + @"\" + _monInstance.Name;
                }
                else
                {
                    _maConnection.ServerInstance = _monInstance.IpName + @"\" + _monInstance.Name + "," + _monInstance.IpPort;
                }
            }
            // AuthMode 1 means Windows integrated login. Any other value uses SQL login with
            // AuthUser and AuthPsw.
            if (_monInstance.AuthMode == 1)
            {
                _maConnection.LoginSecure = true;
            }
            else
            {
                _maConnection.LoginSecure = false;
                _maConnection.Login = _monInstance.AuthUser;
                _maConnection.Password = _monInstance.AuthPsw;
            }
            _maConnection.ApplicationName = "kankuru via SMO";
            // A failed Connect is ignored, so construction always succeeds. Callers find out from
            // MaConnection.IsOpen, or from the first command that fails.
            try
            {
                _maConnection.Connect();
            }
            catch (Exception )
            {
            }
        }
        #endregion
        #region PROPRIETES PUBLIQUES
        public ServerConnection MaConnection
        {
            get { return _maConnection; }
            set { _maConnection = value; }
        }

        /// <summary>
        /// Accesseur et mutateur de _monInstance
        /// </summary>
        public K_Instance MonInstance
        {
            get { return _monInstance; }
            set { _monInstance = value; }
        }
        #endregion
        #region METHODES
        /// <summary>
        /// Deconnecter la connexion
        /// </summary>
        public void Deconnecter()
        {
            // The guard lets Deconnecter be called after a failed Connect or a second time without
            // throwing.
            if (_maConnection.IsOpen)
            {
                _maConnection.Disconnect();
            }
        }
        #endregion
    }
}
