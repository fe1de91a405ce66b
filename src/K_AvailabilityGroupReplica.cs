/*
 * Represents one server of an availability group: it holds the host, the group id, the credentials
 * and a primary flag, and runs the group queries against that server's master database through
 * K_Sql. Each query method builds a connection string, opens a connection, calls one K_Sql method,
 * stores any exception in its out parameter instead of throwing, and closes the connection in
 * finally. Callers therefore check the out exception, and on failure they get an empty DataTable.
 * K_Colonne is a separate holder for a name and a type string.
 */
using System;
using System.Data.SqlClient;
using System.Data;

namespace QuaviTro
{
    public class K_AvailabilityGroupReplica
    {
        #region Variables
        private string _groupId;
        private string _host;
        private bool _isWindowsAuthentication;
        private string _login;
        private string _password;
        private bool _isPrimary;
        #endregion

        public K_AvailabilityGroupReplica() { }

        /// <summary>
        /// Windows authentication uses the process's Windows identity through SSPI and ignores
        /// Login and Password; otherwise both values go into the string as given. The catalog is
        /// always master, and a fixed application name is appended.
        /// </summary>
        private string GetConnexionString()
        {
            string _result = "data source=" + this._host + ";Initial Catalog=master;";
            if (this._isWindowsAuthentication)
                _result += "integrated security = SSPI;";
            else
                _result += "UID = " + this._login + "; password = " + this._password + ";";

            _result += "Application Name=Kankuru";
            return _result;
        }

        #region Properties
        public string GroupId
        {
            get
            {
                return this._groupId;
            }
            set
            {
                this._groupId = value;
            }
        }
        public string Host
        {
            get
            {
                return this._host;
            }
            set
            {
                this._host = value;
            }
        }
        public bool IsWindowsAuthentication
        {
            get
            {
                return this._isWindowsAuthentication;
            }
            set
            {
                this._isWindowsAuthentication = value;
            }
        }
        public string Login
        {
            get
            {
                return this._login;
            }
            set
            {
                this._login = value;
            }
        }
        public string Password
        {
            get
            {
                return this._password;
            }
            set
            {
                this._password = value;
            }
        }
        public bool IsPrimary
        {
            get
            {
                return this._isPrimary;
            }
            set
            {
                this._isPrimary = value;
            }
        }
        #endregion

        /// <summary>
        /// Returns an empty table and sets _ex when opening or querying fails; _ex is null on
        /// success. SetListDatabase reads the dbName column from each row.
        /// </summary>
        public DataTable GetListeDB(out Exception _ex)
        {
            DataTable _result = new DataTable();
            _ex = null;
            K_Sql _sql = new K_Sql();
            try
            {
                _sql.OuvreConnection(this.GetConnexionString());
                _result = _sql.AG_GetDatabases(this._groupId);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _sql.FermeConnection();
            }
            return _result;
        }
        /// <summary>
        /// SetListReplica reads hostName and isPrimary from each row, so the empty table returned
        /// on failure leaves that list empty.
        /// </summary>
        public DataTable GetListReplica(out Exception _ex)
        {
            DataTable _result = new DataTable();
            _ex = null;
            K_Sql _sql = new K_Sql();
            try
            {
                _sql.OuvreConnection(this.GetConnexionString());
                _result = _sql.AG_GetReplica(this._groupId);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _sql.FermeConnection();
            }
            return _result;
        }
        /// <summary>
        /// DashboardAlwaysOnLine.RefreshInfo reads name and groupstate from the first row and the
        /// replica columns from every row, so each of those columns must be present.
        /// </summary>
        public DataTable RefreshInfo(out Exception _ex)
        {
            DataTable _result = new DataTable();
            _ex = null;
            K_Sql _sql = new K_Sql();
            try
            {
                _sql.OuvreConnection(this.GetConnexionString());
                _result = _sql.AG_RefreshInfo(this._groupId);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _sql.FermeConnection();
            }
            
            return _result;
        }
        /// <summary>
        /// DashboardAlwaysOnLine.RefreshInfoDatabase groups these rows by group_database_id and
        /// relies on the rows of one database being adjacent.
        /// </summary>
        public DataTable RefreshInfoDatabase(out Exception _ex)
        {
            DataTable _result = new DataTable();
            _ex = null;
            K_Sql _sql = new K_Sql();
            try
            {
                _sql.OuvreConnection(this.GetConnexionString());
                _result = _sql.AG_RefreshInfoDatabase(this._groupId);
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _sql.FermeConnection();
            }

            return _result;
        }
        /// <summary>
        /// Unlike the other query methods, this one passes no group id to K_Sql.
        /// </summary>
        public DataTable GetPerf(out Exception _ex)
        {
            DataTable _result = new DataTable();
            _ex = null;
            K_Sql _sql = new K_Sql();
            try
            {
                _sql.OuvreConnection(this.GetConnexionString());
                _result = _sql.AG_GetPerf();
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _sql.FermeConnection();
            }
            return _result;
        }
        /// <summary>
        /// Asks this server which host is primary and returns a new replica for it, carrying this
        /// replica's group id and credentials. The result is never null: when the query fails or
        /// returns no rows, it is a blank replica with IsPrimary false, which GetPrimaryReplica
        /// treats as no primary. Only the first row's primary_replica is used.
        /// </summary>
        public K_AvailabilityGroupReplica GetHardPrimary(out Exception _ex)
        {
            K_AvailabilityGroupReplica _result = new K_AvailabilityGroupReplica();
            _ex = null;
            K_Sql _sql = new K_Sql();
            try
            {
                _sql.OuvreConnection(this.GetConnexionString());
                DataTable _dt = _sql.AG_GetHardPrimary(this._groupId);
                if (_dt.Rows.Count > 0)
                {
                    _result.Host = _dt.Rows[0]["primary_replica"].ToString();
                    _result.IsPrimary = true;
                    _result.GroupId = this._groupId;
                    _result.IsWindowsAuthentication = this._isWindowsAuthentication;
                    _result.Login = this._login;
                    _result.Password = this._password;
                }
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _sql.FermeConnection();
            }
            return _result;
        }

    }

    /// <summary>
    /// Holds a column name and a type string set by the constructor; both can be changed later
    /// through the properties.
    /// </summary>
    public class K_Colonne
    {
        #region Variables
        private string _nom;
        private string _typeLit;
        #endregion

        public K_Colonne(string name, string type)
        {
            this._nom = name;
            this._typeLit = type;
        }

        #region Properties
        public string Nom
        {
            get
            {
                return this._nom;
            }
            set
            {
                this._nom = value;
            }
        }
        public string TypeLit
        {
            get
            {
                return this._typeLit;
            }
            set
            {
                this._typeLit = value;
            }
        }
        #endregion

    }

}
