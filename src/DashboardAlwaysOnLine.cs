/*
 * Models one row of an availability-group dashboard and refreshes it from SQL Server through
 * K_AvailabilityGroupReplica objects. A caller first puts at least a primary, or a single
 * secondary, into ListReplica. SetListReplica then replaces that list with every replica the group
 * reports, and RefreshInfo or RefreshInfoDatabase read the current state and turn the state
 * strings into image resource paths and tooltips in up to eight numbered slots, R1 to R8. The same
 * class is reused for the child rows in ListDatabase, with Type choosing their image and
 * background. Between refreshes, the R*NamePrevious fields and the _first flag let each refresh
 * compare replica names with the previous refresh and log changes in SomethingChangedToolTip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Xml.Serialization;

namespace QuaviTro
{
    public class DashboardAlwaysOnLine
    {
        #region Properties
        public string GroupId { get; set; }
        public string Host { get; set; }
        public string Port { get; set; }
        public bool IsWindowsAuthentication { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Must be filled before any method here runs. GetPrimaryReplica and GetSecondaryReplicas
        /// read it without a null check, and SetListReplica needs it to find a server to query
        /// before it replaces it.
        /// </summary>
        public List<K_AvailabilityGroupReplica> ListReplica { get; set; }

        public string Name { get; set; }
        public string Etat { get; set; }
        public DateTime MajDate { get; set; }
        /// <summary>
        /// Formats MajDate with the current culture's default format. MajDate stays at
        /// DateTime.MinValue until a refresh reads at least one row.
        /// </summary>
        public string MajDateToolTip
        {
            get
            {
                return "Update Date : " + this.MajDate.ToString();
            }
        }
        /// <summary>
        /// ClearReplicaInfo resets this to false at the start of every RefreshInfo, so it reflects
        /// only the latest refresh. SomethingChangedImg and SomethingChangedToolTip are never
        /// cleared in this class and keep earlier changes.
        /// </summary>
        public bool IsSomethingChanged { get; set; }
        public string SomethingChangedImg { get; set; }
        public string SomethingChangedToolTip { get; set; }
        /// <summary>
        /// Type decides what BackgroundFade and TypeImage return. A value of 1 gives the group
        /// image and no background; any other value gives the database image and a fixed colour
        /// string. SetListDatabase sets 2 on its children, and children built by
        /// RefreshInfoDatabase keep 0, so both land in the non-1 branch.
        /// </summary>
        public int Type { get; set; }
        public string BackgroundFade
        {
            get
            {
                if (this.Type == 1)
                    return string.Empty;
                else
                    return "#0DFF6A00";
            }
        }
        public string TypeImage
        {
            get
            {
                if (this.Type == 1)
                    return this._typeAG;
                else
                    return this._typeDatabase;
            }
        }

        /// <summary>
        /// Slot 1 holds the first row of each refresh and has a state image but no synchronization
        /// image. Slots 2 to 8 hold the following rows in order and carry synchronization images.
        /// Rows after the eighth are dropped.
        /// </summary>
        public string R1Name { get; set; }
        public string R1Etat { get; set; }
        public string R2Name { get; set; }
        public string R2Etat { get; set; }
        public string R2Synchro { get; set; }
        public string R3Name { get; set; }
        public string R3Etat { get; set; }
        public string R3Synchro { get; set; }
        public string R4Name { get; set; }
        public string R4Etat { get; set; }
        public string R4Synchro { get; set; }
        public string R5Name { get; set; }
        public string R5Etat { get; set; }
        public string R5Synchro { get; set; }
        public string R6Name { get; set; }
        public string R6Etat { get; set; }
        public string R6Synchro { get; set; }
        public string R7Name { get; set; }
        public string R7Etat { get; set; }
        public string R7Synchro { get; set; }
        public string R8Name { get; set; }
        public string R8Etat { get; set; }
        public string R8Synchro { get; set; }

        /// <summary>
        /// ClearReplicaInfo copies the current slot names here. The next refresh compares the new
        /// names in each slot against these copies.
        /// </summary>
        public string R1NamePrevious { get; set; }
        public string R2NamePrevious { get; set; }
        public string R3NamePrevious { get; set; }
        public string R4NamePrevious { get; set; }
        public string R5NamePrevious { get; set; }
        public string R6NamePrevious { get; set; }
        public string R7NamePrevious { get; set; }
        public string R8NamePrevious { get; set; }

        public string ToolTipEtat { get; set; }
        public string R1ToolTipEtat { get; set; }
        public string R2ToolTipEtat { get; set; }
        public string R2ToolTipSynchro { get; set; }
        public string R3ToolTipEtat { get; set; }
        public string R3ToolTipSynchro { get; set; }
        public string R4ToolTipEtat { get; set; }
        public string R4ToolTipSynchro { get; set; }
        public string R5ToolTipEtat { get; set; }
        public string R5ToolTipSynchro { get; set; }
        public string R6ToolTipEtat { get; set; }
        public string R6ToolTipSynchro { get; set; }
        public string R7ToolTipEtat { get; set; }
        public string R7ToolTipSynchro { get; set; }
        public string R8ToolTipEtat { get; set; }
        public string R8ToolTipSynchro { get; set; }

        public bool IsSelected { get; set; }
        public bool IsExpanded { get; set; }
        /// <summary>
        /// Child rows, one per database. SetListDatabase and RefreshInfoDatabase both rebuild this
        /// list from scratch, so earlier child objects and their change history are dropped each
        /// time.
        /// </summary>
        public List<DashboardAlwaysOnLine> ListDatabase { get; set; }
        /// <summary>
        /// Returns 0 when slots 5 to 8 are all null or empty, otherwise 20. Example: with four
        /// replicas the second line collapses to 0; a fifth replica fills R5Name and makes it 20.
        /// </summary>
        public int HeightLine2
        {
            get
            {
                if (string.IsNullOrEmpty(this.R5Name) && string.IsNullOrEmpty(this.R6Name) && string.IsNullOrEmpty(this.R7Name) && string.IsNullOrEmpty(this.R8Name))
                    return 0;
                else
                    return 20;
            }
        }
        #endregion

        #region Private variables
        private string _typeAG = "/KankuruWPF;component/Resources/Type_AvailabilityGroup.png";
        private string _typeDatabase = "/KankuruWPF;component/Resources/Type_Database.png";
        private string _imgOk = "/KankuruWPF;component/Resources/ok.png";
        private string _imgKo = "/KankuruWPF;component/Resources/ko.png";
        private string _imgAlerte = "/KankuruWPF;component/Resources/ko2.png";
        private string _imgInactif = "";
        private string _imgSomethingChanged = "/KankuruWPF;component/Resources/warning.png";
        private string _imgArrowA1 = "/KankuruWPF;component/Resources/ArrowA1.png";
        private string _imgArrowA2 = "/KankuruWPF;component/Resources/ArrowA2.png";
        private string _imgArrowA3 = "/KankuruWPF;component/Resources/ArrowA3.png";
        private string _imgArrowS1 = "/KankuruWPF;component/Resources/ArrowS1.png";
        private string _imgArrowS2 = "/KankuruWPF;component/Resources/ArrowS2.png";
        private string _imgArrowS3 = "/KankuruWPF;component/Resources/ArrowS3.png";
        /// <summary>
        /// Stays true until a RefreshInfo or RefreshInfoDatabase on this object runs to its end.
        /// While it is true, SetImageSomethingChanged records nothing, so filling the slots from
        /// blank names the first time is not logged as a change. Early returns, for a missing
        /// primary or a failed query, leave it true.
        /// </summary>
        private bool _first = true;
        #endregion

        public DashboardAlwaysOnLine() { }

        #region Methodes
        /// <summary>
        /// Needs ListReplica to already yield a primary, either directly or through the
        /// single-secondary fallback in GetPrimaryReplica. Without one, it sets _ex and leaves
        /// ListReplica unchanged.
        /// </summary>
        public void SetListReplica(out Exception _ex)
        {
            K_AvailabilityGroupReplica _repPrimary = this.GetPrimaryReplica();
            if (_repPrimary == null)
            {
                _ex = new Exception("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA");
                return;
            }

            // The primary is asked first. If that fails, the secondaries are tried in list order
            // until one answers without error and with at least one row. The _ok flag stops
            // further queries, but the loop still runs over the remaining entries.
            DataTable _dataTable = _repPrimary.GetListReplica(out _ex);

            if (_ex != null)
            {
                List<K_AvailabilityGroupReplica> _listS = this.GetSecondaryReplicas();
                bool _ok = false;
                foreach (K_AvailabilityGroupReplica _rep in _listS)
                {
                    if (!_ok)
                    {
                        _dataTable = _rep.GetListReplica(out _ex);
                        if (_ex == null && _dataTable.Rows.Count > 0)
                            _ok = true;
                    }
                }
            }

            // ListReplica is replaced even when every query failed. In that case _dataTable is the
            // last attempt's table, which GetListReplica leaves empty on error, so the list ends
            // empty and _ex holds the last error. The entries used for the lookup are replaced as
            // well.
            this.ListReplica = new List<K_AvailabilityGroupReplica>();
            foreach (DataRow _dataRow in _dataTable.Rows)
            {
                K_AvailabilityGroupReplica _rep = new K_AvailabilityGroupReplica();
                // Every rebuilt replica takes the primary's group id and credentials, so every
                // server must accept the same authentication. Only the host and the primary flag
                // come from the row.
                _rep.GroupId = _repPrimary.GroupId;
                _rep.Host = _dataRow["hostName"].ToString();
                // Only the exact text "1" marks a primary; any other value, including a null
                // column, gives false.
                if (_dataRow["isPrimary"].ToString() == "1") _rep.IsPrimary = true;
                else _rep.IsPrimary = false;
                _rep.IsWindowsAuthentication = _repPrimary.IsWindowsAuthentication;
                _rep.Login = _repPrimary.Login;
                _rep.Password = _repPrimary.Password;
                this.ListReplica.Add(_rep);
            }
        }
        public void SetListDatabase(out Exception _ex)
        {
            this.ListDatabase = new List<DashboardAlwaysOnLine>();
            K_AvailabilityGroupReplica _repPrimary = this.GetPrimaryReplica();
            // Without a primary, or with a failed query, ListDatabase stays empty and _ex carries
            // the error.
            if (_repPrimary == null)
            {
                _ex = new Exception("No primary replica found for the availability group.");
                return;
            }
            DataTable _dt = _repPrimary.GetListeDB(out _ex);
            foreach (DataRow _dr in _dt.Rows)
            {
                DashboardAlwaysOnLine _dbal = new DashboardAlwaysOnLine();
                // Type 2 puts the child in the non-1 branch of TypeImage and BackgroundFade. Only
                // Name is filled; the slots stay unset until something else assigns them.
                _dbal.Type = 2;
                _dbal.Name = _dr["dbName"].ToString();
                this.ListDatabase.Add(_dbal);
            }
        }

        /// <summary>
        /// Reads the group's current state from the primary and refills the numbered slots.
        /// ClearReplicaInfo must run first, because it saves the current names as the previous ones
        /// before blanking them, and the change check in the loop compares against those copies.
        /// With no primary, the method returns with _ex still null and all slots blank.
        /// </summary>
        public void RefreshInfo(out Exception _ex)
        {
            _ex = null;
            this.ClearReplicaInfo();
            DataTable _dataTable = null;
            int _i;

            K_AvailabilityGroupReplica _repPrimary = this.GetPrimaryReplica();
            if (_repPrimary == null) return;
            _dataTable = _repPrimary.RefreshInfo(out _ex);
            // On a query error, only the overall state image and tooltip are set. The slots stay
            // blank and _first is unchanged.
            if (_ex != null)
            {
                this.Etat = this._imgKo;
                this.ToolTipEtat = _ex.Message;
                return;
            }

            _i = 0;
            // Name, MajDate and the overall state come from the first row only. With no rows they
            // keep their earlier values. A state other than the three listed shows the error image
            // and a tooltip naming the unrecognized value.
            if (_dataTable.Rows.Count > 0)
            {
                this.Name = _dataTable.Rows[0]["name"].ToString();
                this.MajDate = DateTime.Now;
                string _etat = _dataTable.Rows[0]["groupstate"].ToString();
                this.ToolTipEtat = _etat;
                switch (_etat)
                {
                    case "HEALTHY": this.Etat = this._imgOk; break;
                    case "PARTIALLY_HEALTHY": this.Etat = this._imgAlerte; break;
                    case "NOT_HEALTHY": this.Etat = this._imgKo; break;
                    default:
                        this.Etat = this._imgKo;
                        this.ToolTipEtat = "State not recognized : " + _etat;
                        break;
                }
            }

            // _i advances with _row and is never reset here, so it always equals the row index:
            // row 0 fills slot 1 and row 7 fills slot 8. The default case ignores any further
            // rows. Example: three rows fill R1 to R3 and leave R4 to R8 blank from
            // ClearReplicaInfo.
            for (int _row = 0; _row < _dataTable.Rows.Count; _i++,_row++)
            {
                DataRow _dr = _dataTable.Rows[_row];
                // A mode of "1" makes ImageSync use the S arrow set; any other value uses the A
                // set.
                string _mode = _dr["availability_mode"].ToString();
                switch (_i)
                {
                    case 0: 
                        // Compares the name this slot had in the previous refresh with the new
                        // one. A replica that appears in a different slot than last time therefore
                        // counts as a change for each slot involved.
                        this.SetImageSomethingChanged(this.R1NamePrevious, _dr["replica_server_name"].ToString());
                        this.R1Name = _dr["replica_server_name"].ToString();
                        string _etatR1 = _dr["operational_state_desc"].ToString();
                        this.R1ToolTipEtat = _etatR1;
                        this.R1Etat = this.ImageEtat(_etatR1);
                        break;

                    case 1:
                        this.SetImageSomethingChanged(this.R2NamePrevious, _dr["replica_server_name"].ToString());
                        this.R2Name = _dr["replica_server_name"].ToString();
                        // Slots 2 to 8 get a fixed tooltip and _imgInactif as their state. Only
                        // their synchronization health is turned into an image.
                        this.R2ToolTipEtat = "This feature is not available...";
                        this.R2Etat = this._imgInactif;
                        string _synchroR2 = _dr["synchronization_health_desc"].ToString();
                        this.R2ToolTipSynchro = _synchroR2;
                        this.R2Synchro = this.ImageSync(_synchroR2, _mode == "1" ? "S" : "A");
                        break;

                    case 2:
                        this.SetImageSomethingChanged(this.R3NamePrevious, _dr["replica_server_name"].ToString());
                        this.R3Name = _dr["replica_server_name"].ToString();
                        this.R3ToolTipEtat = "This feature is not available...";
                        this.R3Etat = this._imgInactif;
                        string _synchroR3 = _dr["synchronization_health_desc"].ToString();
                        this.R3ToolTipSynchro = _synchroR3;
                        this.R3Synchro = this.ImageSync(_synchroR3, _mode == "1" ? "S" : "A");
                        break;

                    case 3:
                        this.SetImageSomethingChanged(this.R4NamePrevious, _dr["replica_server_name"].ToString());
                        this.R4Name = _dr["replica_server_name"].ToString();
                        this.R4ToolTipEtat = "This feature is not available...";
                        this.R4Etat = this._imgInactif;
                        string _synchroR4 = _dr["synchronization_health_desc"].ToString();
                        this.R4ToolTipSynchro = _synchroR4;
                        this.R4Synchro = this.ImageSync(_synchroR4, _mode == "1" ? "S" : "A");
                        break;

                    case 4:
                        this.SetImageSomethingChanged(this.R5NamePrevious, _dr["replica_server_name"].ToString());
                        this.R5Name = _dr["replica_server_name"].ToString();
                        this.R5ToolTipEtat = "This feature is not available...";
                        this.R5Etat = this._imgInactif;
                        string _synchroR5 = _dr["synchronization_health_desc"].ToString();
                        this.R5ToolTipSynchro = _synchroR5;
                        this.R5Synchro = this.ImageSync(_synchroR5, _mode == "1" ? "S" : "A");
                        break;

                    case 5:
                        this.SetImageSomethingChanged(this.R6NamePrevious, _dr["replica_server_name"].ToString());
                        this.R6Name = _dr["replica_server_name"].ToString();
                        this.R6ToolTipEtat = "This feature is not available...";
                        this.R6Etat = this._imgInactif;
                        string _synchroR6 = _dr["synchronization_health_desc"].ToString();
                        this.R6ToolTipSynchro = _synchroR6;
                        this.R6Synchro = this.ImageSync(_synchroR6, _mode == "1" ? "S" : "A");
                        break;
                    case 6:
                        this.SetImageSomethingChanged(this.R7NamePrevious, _dr["replica_server_name"].ToString());
                        this.R7Name = _dr["replica_server_name"].ToString();
                        this.R7ToolTipEtat = "This feature is not available...";
                        this.R7Etat = this._imgInactif;
                        string _synchroR7 = _dr["synchronization_health_desc"].ToString();
                        this.R7ToolTipSynchro = _synchroR7;
                        this.R7Synchro = this.ImageSync(_synchroR7, _mode == "1" ? "S" : "A");
                        break;
                    case 7:
                        this.SetImageSomethingChanged(this.R8NamePrevious, _dr["replica_server_name"].ToString());
                        this.R8Name = _dr["replica_server_name"].ToString();
                        this.R8ToolTipEtat = "This feature is not available...";
                        this.R8Etat = this._imgInactif;
                        string _synchroR8 = _dr["synchronization_health_desc"].ToString();
                        this.R8ToolTipSynchro = _synchroR8;
                        this.R8Synchro = this.ImageSync(_synchroR8, _mode == "1" ? "S" : "A");
                        break;
                    default:
                        break;
                }
            }
            // Reached only after a successful query, so name changes are logged from the next
            // refresh onward.
            this._first = false;
        }

        /// <summary>
        /// The names must be copied to the previous fields before they are blanked, or the change
        /// check would compare against empty strings. Blanking also clears the slots that the next
        /// refresh has no row for.
        /// </summary>
        private void ClearReplicaInfo()
        {
            this.R1NamePrevious = this.R1Name;
            this.R2NamePrevious = this.R2Name;
            this.R3NamePrevious = this.R3Name;
            this.R4NamePrevious = this.R4Name;
            this.R5NamePrevious = this.R5Name;
            this.R6NamePrevious = this.R6Name;
            this.R7NamePrevious = this.R7Name;
            this.R8NamePrevious = this.R8Name;
            this.IsSomethingChanged = false;

            this.R1Name = string.Empty;
            this.R1ToolTipEtat = string.Empty;
            this.R1Etat = string.Empty;
            this.R2Name = string.Empty;
            this.R2ToolTipEtat = string.Empty;
            this.R2Etat = string.Empty;
            this.R2ToolTipSynchro = string.Empty;
            this.R2Synchro = string.Empty;
            this.R3Name = string.Empty;
            this.R3ToolTipEtat = string.Empty;
            this.R3Etat = string.Empty;
            this.R3ToolTipSynchro = string.Empty;
            this.R3Synchro = string.Empty;
            this.R4Name = string.Empty;
            this.R4ToolTipEtat = string.Empty;
            this.R4Etat = string.Empty;
            this.R4ToolTipSynchro = string.Empty;
            this.R4Synchro = string.Empty;
            this.R5Name = string.Empty;
            this.R5ToolTipEtat = string.Empty;
            this.R5Etat = string.Empty;
            this.R5ToolTipSynchro = string.Empty;
            this.R5Synchro = string.Empty;
            this.R6Name = string.Empty;
            this.R6ToolTipEtat = string.Empty;
            this.R6Etat = string.Empty;
            this.R6ToolTipSynchro = string.Empty;
            this.R6Synchro = string.Empty;
            this.R7Name = string.Empty;
            this.R7ToolTipEtat = string.Empty;
            this.R7Etat = string.Empty;
            this.R7ToolTipSynchro = string.Empty;
            this.R7Synchro = string.Empty;
            this.R8Name = string.Empty;
            this.R8ToolTipEtat = string.Empty;
            this.R8Etat = string.Empty;
            this.R8ToolTipSynchro = string.Empty;
            this.R8Synchro = string.Empty;
        }
        /// <summary>
        /// Maps a state string to an image path. ONLINE gives the OK image, PENDING and
        /// PENDING_FAILOVER give the alert image, and every other value, listed or not, gives the
        /// error image. RefreshInfoDatabase passes database states through this same mapping.
        /// </summary>
        private string ImageEtat(string state)
        {
            string _result = string.Empty;
            switch (state)
            {
                case "ONLINE": _result = this._imgOk; break;
                case "PENDING": _result = this._imgAlerte; break;
                case "FAILED": _result = this._imgKo; break;
                case "PENDING_FAILOVER": _result = this._imgAlerte; break;
                case "FAILED_NO_QUORUM": _result = this._imgKo; break;
                default: _result = this._imgKo; break;
            }
            return _result;
        }
        /// <summary>
        /// Picks one of three arrows from the S or A set by health: HEALTHY gives level 1,
        /// PARTIALLY_HEALTHY gives level 2, and anything else gives level 3. Example: typeSynch "A"
        /// with "PARTIALLY_HEALTHY" returns the ArrowA2 path.
        /// </summary>
        private string ImageSync(string state, string typeSynch)
        {
            string _result = string.Empty;
            if (typeSynch == "S")
            {
                switch (state)
                {
                    case "HEALTHY": _result = this._imgArrowS1; break;
                    case "PARTIALLY_HEALTHY": _result = this._imgArrowS2; break;
                    case "NOT_HEALTHY": _result = this._imgArrowS3; break;
                    default: _result = this._imgArrowS3; break;
                }
            }
            else
            {
                switch (state)
                {
                    case "HEALTHY": _result = this._imgArrowA1; break;
                    case "PARTIALLY_HEALTHY": _result = this._imgArrowA2; break;
                    case "NOT_HEALTHY": _result = this._imgArrowA3; break;
                    default: _result = this._imgArrowA3; break;
                }
            }
            return _result;
        }
        /// <summary>
        /// Each set has only two outcomes here. With "S", only SYNCHRONIZED gives level 1; with
        /// "A", only SYNCHRONIZING gives level 1. Every other state, including the ones listed
        /// explicitly, gives level 3, and no state maps to level 2. Example: an "S" row reporting
        /// SYNCHRONIZING shows ArrowS3.
        /// </summary>
        private string ImageSyncDatabase(string state, string typeSynch)
        {
            string _result = string.Empty;
            if (typeSynch == "S")
            {
                switch (state)
                {
                    case "SYNCHRONIZED": _result = this._imgArrowS1; break;
                    case "NOT SYNCHRONIZING": _result = this._imgArrowS3; break;
                    default: _result = this._imgArrowS3; break;
                }
            }
            else
            {
                switch (state)
                {
                    case "SYNCHRONIZING": _result = this._imgArrowA1; break;
                    case "NOT SYNCHRONIZING": _result = this._imgArrowA3; break;
                    default: _result = this._imgArrowA3; break;
                }
            }
            return _result;
        }
        /// <summary>
        /// Each change is prepended to SomethingChangedToolTip with the current time, so the
        /// tooltip is a newest-first log that this class never trims. Example: old "B" and new "C"
        /// prepend "&lt;now&gt; - New Value : C       Old Value : B" followed by a newline.
        /// </summary>
        private string SetImageSomethingChanged(string _oldState, string _newState)
        {
            string _result = string.Empty;
            if (this._first) return _result;

            if (_oldState != _newState)
            {
                this.SomethingChangedToolTip = DateTime.Now.ToString() + " - New Value : " + _newState + "       Old Value : " + _oldState + Environment.NewLine + this.SomethingChangedToolTip;
                this.SomethingChangedImg = this._imgSomethingChanged;
                this.IsSomethingChanged = true;
            }
            return _result;
        }

        /// <summary>
        /// Throws if more than one entry in ListReplica is flagged primary, because SingleOrDefault
        /// rejects duplicates. The fallback result is a new object that is not stored in
        /// ListReplica, so every call repeats the query.
        /// </summary>
        public K_AvailabilityGroupReplica GetPrimaryReplica()
        {
            K_AvailabilityGroupReplica _result = this.ListReplica.Where(r => r.IsPrimary == true).SingleOrDefault();
            if (_result == null)
            {
                Exception _exx;
                // This fallback asks a secondary for the current primary. It works only with
                // exactly one non-primary entry: none yields null, and two or more make
                // SingleOrDefault throw. When GetHardPrimary fails or finds nothing, the result
                // is null too, not its empty replica object.
                K_AvailabilityGroupReplica _secondaire = this.ListReplica.Where(r => r.IsPrimary == false).SingleOrDefault();
                if (_secondaire != null)
                {
                    _result = _secondaire.GetHardPrimary(out _exx);
                    if (_exx != null || !_result.IsPrimary) _result = null;
                }
            }

            return _result;
        }
        /// <summary>
        /// Returns a new list on each call. It is empty when every entry is primary or ListReplica
        /// is empty.
        /// </summary>
        public List<K_AvailabilityGroupReplica> GetSecondaryReplicas()
        {
            return this.ListReplica.Where(r => r.IsPrimary == false).ToList();
        }
        #endregion




        #region Methodes Databases
        /// <summary>
        /// Rebuilds ListDatabase with one child per database from the primary's per-database rows.
        /// The list is replaced before the primary lookup, so it ends empty when there is no
        /// primary or the query fails; _ex is set only in the failure case.
        /// </summary>
        public void RefreshInfoDatabase(out Exception _ex)
        {
            _ex = null;
            this.ListDatabase = new List<DashboardAlwaysOnLine>();
            DataTable _dataTable = null;

            K_AvailabilityGroupReplica _repPrimary = this.GetPrimaryReplica();
            if (_repPrimary == null) return;
            _dataTable = _repPrimary.RefreshInfoDatabase(out _ex);
            if (_ex != null)
            {
                return;
            }

            int _i = 0;
            string _dbIdPrecedent = string.Empty;
            DashboardAlwaysOnLine _DBAL = new DashboardAlwaysOnLine();
            // Rows are grouped by runs of equal group_database_id, so the rows of one database
            // must arrive one after another; a database whose rows are mixed with another's would
            // appear as several children. A new id resets _i to 0, and the loop's _i++ then
            // advances it per row within the run. Example: ids 5, 5, 7 give two children, the
            // first with slots 1 and 2 filled and the second with slot 1.
            for (int _row = 0; _row < _dataTable.Rows.Count; _i++,_row++)
            {
                DataRow _dr = _dataTable.Rows[_row];
                if (_dbIdPrecedent != _dr["group_database_id"].ToString())
                {
                    // Create
                    _dbIdPrecedent = _dr["group_database_id"].ToString();
                    _DBAL = new DashboardAlwaysOnLine();
                    _DBAL.Name = _dr["database_name"].ToString();
                    _DBAL.MajDate = DateTime.Now;
                    _i = 0;

                    this.ListDatabase.Add(_DBAL);
                }

                string _mode = _dr["availability_mode"].ToString();
                switch (_i)
                {
                    // Slot 1 of each database takes its state through ImageEtat. Slots 2 to 8 take
                    // their synchronization state through ImageSyncDatabase, with _mode choosing
                    // the S or A set.
                    case 0:
                        _DBAL.SetImageSomethingChanged(this.R1NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R1Name = _dr["replica_server_name"].ToString();
                        string _etatR1 = _dr["database_state_desc"].ToString();
                        _DBAL.R1ToolTipEtat = _etatR1;
                        _DBAL.R1Etat = this.ImageEtat(_etatR1);
                        break;

                    case 1:
                        _DBAL.SetImageSomethingChanged(this.R2NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R2Name = _dr["replica_server_name"].ToString();
                        string _synchroR2 = _dr["synchronization_state_desc"].ToString();
                        _DBAL.R2ToolTipSynchro = _synchroR2;
                        _DBAL.R2Synchro = this.ImageSyncDatabase(_synchroR2, _mode == "1" ? "S" : "A");
                        break;

                    case 2:
                        _DBAL.SetImageSomethingChanged(this.R3NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R3Name = _dr["replica_server_name"].ToString();
                        string _synchroR3 = _dr["synchronization_state_desc"].ToString();
                        _DBAL.R3ToolTipSynchro = _synchroR3;
                        _DBAL.R3Synchro = this.ImageSyncDatabase(_synchroR3, _mode == "1" ? "S" : "A");
                        break;

                    case 3:
                        _DBAL.SetImageSomethingChanged(this.R4NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R4Name = _dr["replica_server_name"].ToString();
                        string _synchroR4 = _dr["synchronization_state_desc"].ToString();
                        _DBAL.R4ToolTipSynchro = _synchroR4;
                        _DBAL.R4Synchro = this.ImageSyncDatabase(_synchroR4, _mode == "1" ? "S" : "A");
                        break;

                    case 4:
                        _DBAL.SetImageSomethingChanged(this.R5NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R5Name = _dr["replica_server_name"].ToString();
                        string _synchroR5 = _dr["synchronization_state_desc"].ToString();
                        _DBAL.R5ToolTipSynchro = _synchroR5;
                        _DBAL.R5Synchro = this.ImageSyncDatabase(_synchroR5, _mode == "1" ? "S" : "A");
                        break;

                    case 5:
                        _DBAL.SetImageSomethingChanged(this.R6NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R6Name = _dr["replica_server_name"].ToString();
                        string _synchroR6 = _dr["synchronization_state_desc"].ToString();
                        _DBAL.R6ToolTipSynchro = _synchroR6;
                        _DBAL.R6Synchro = this.ImageSyncDatabase(_synchroR6, _mode == "1" ? "S" : "A");
                        break;
                    case 6:
                        _DBAL.SetImageSomethingChanged(this.R7NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R7Name = _dr["replica_server_name"].ToString();
                        string _synchroR7 = _dr["synchronization_state_desc"].ToString();
                        _DBAL.R7ToolTipSynchro = _synchroR7;
                        _DBAL.R7Synchro = this.ImageSyncDatabase(_synchroR7, _mode == "1" ? "S" : "A");
                        break;
                    case 7:
                        _DBAL.SetImageSomethingChanged(this.R8NamePrevious, _dr["replica_server_name"].ToString());
                        _DBAL.R8Name = _dr["replica_server_name"].ToString();
                        string _synchroR8 = _dr["synchronization_state_desc"].ToString();
                        _DBAL.R8ToolTipSynchro = _synchroR8;
                        _DBAL.R8Synchro = this.ImageSyncDatabase(_synchroR8, _mode == "1" ? "S" : "A");
                        break;
                    default:
                        break;
                }
            }
            this._first = false;
        }
        
        #endregion
    }
}
