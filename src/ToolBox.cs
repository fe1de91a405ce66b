/*
 * Static helpers that open a K_Sql connection, run one query or a chain of lookups and inserts,
 * and turn the returned DataTable rows into lists, dictionaries or tables, closing the connection
 * in a finally block. Error handling differs from method to method: some report the exception
 * through an out message, some return an empty result, and some let it propagate, so callers must
 * know which kind they are calling. BulkInsertServer chains get-id, create and re-read steps to
 * register a group, a server and an instance. ConstructeurScript joins script lines produced
 * elsewhere, and LogErreur writes an exception to a file and to the Windows event log while
 * swallowing its own failures.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections.Specialized;
using System.Text;
using System.Diagnostics;
using System.IO;

namespace QuaviTro
{
    public static class ToolBox
    {
        #region METHODES PUBLIQUES

        /// <summary>
        /// Returns group ids read from the "id" column. On success the message stays empty. On
        /// failure the message carries ex.Message and the list keeps whatever ids were added before
        /// the error, so a non-empty message means the list may be partial.
        /// </summary>
        public static List<int> ListeDesGroupes(out string _message)
        {
            _message = string.Empty;
            List<int> _maListe = new List<int>();
            K_Sql _mySql = new K_Sql();
            try	
	        {	        
                _mySql.OuvreConnection();
                DataTable _myDT = _mySql.ListeDesGroupes();
                for (int i = 0; i < _myDT.Rows.Count; i++)
                {
                    _maListe.Add(Int32.Parse(_myDT.Rows[i]["id"].ToString()));
                }
	        }
	        catch (Exception ex)
	        {
                _message = ex.Message;  
	        }
            finally
            {
                _mySql.FermeConnection();
            }
            
            return _maListe;
        }
        /// <summary>
        /// retourne toutes les lignes de la liste des groupes
        /// </summary>
        /// <returns></returns>
        public static DataTable ListeDesGroupesLibelle()
        {
            K_Sql _mySql = new K_Sql();
            // Any failure, including while opening the connection, returns a new DataTable with no
            // columns, so callers cannot tell an error from an empty group list.
            try
            {
                _mySql.OuvreConnection();
                DataTable _myDT = _mySql.ListeDesGroupesLibelle();
                return _myDT;
            }
            catch (Exception)
            {
                return new DataTable();
            }
            finally
            {
                _mySql.FermeConnection();
            }
            
        }
        /// <summary>
        /// Liste des serveurs avec groupe
        /// </summary>
        /// <returns></returns>
        public static List<int> ListeDesServeur()
        {
            // There is no catch here, so database or parse errors propagate to the caller; the
            // connection is closed either way.
            K_Sql _mySql = new K_Sql();
            DataTable _myDT;
            try
            {
                _mySql.OuvreConnection();
                _myDT = _mySql.ListeDesServeur();
            }
            finally
            {
                _mySql.FermeConnection();
            }
            // Rows are converted after the connection is closed. A null or non-numeric "id" makes
            // Int32.Parse throw to the caller.
            List<int> _maListe = new List<int>();
            for (int i = 0; i < _myDT.Rows.Count; i++)
            {
                _maListe.Add(Int32.Parse(_myDT.Rows[i]["id"].ToString()));
            }
            return _maListe;
        }
        /// <summary>
        /// Liste des serveurs triée par groupe
        /// </summary>
        /// <returns></returns>
        public static List<int> ListeDesServeurTrieGroupe()
        {
            // Follows the same pattern as ListeDesServeur. The ids keep whatever order the query
            // returns them in.
            K_Sql _mySql = new K_Sql();
            DataTable _myDT;
            try
            {
                _mySql.OuvreConnection();
                _myDT = _mySql.ListeDesServeurTrieGroupe();
            }
            finally
            {
                _mySql.FermeConnection();
            }
            List<int> _maListe = new List<int>();
            for (int i = 0; i < _myDT.Rows.Count; i++)
            {
                _maListe.Add(Int32.Parse(_myDT.Rows[i]["id"].ToString()));
            }
            return _maListe;
        }
        /// <summary>
        /// Liste des serveurs avec nom de serveur
        /// </summary>
        /// <returns></returns>
        public static DataTable ListeDesServeurLibelle()
        {
            K_Sql _mySql = new K_Sql();
            try
            {
                // Nothing is caught here, so any exception from opening or querying reaches the
                // caller after FermeConnection has run.
                _mySql.OuvreConnection();
                return _mySql.ListeDesServeurLibelle();
            }
            finally
            {
                _mySql.FermeConnection();
            }
        }
        /// <summary>
        /// Enregistre un serveur et son instance dans un groupe, en créant ce qui n'existe pas
        /// encore. Un groupe vide ou "Default Group" est le groupe 0, qui n'a pas de ligne.
        /// </summary>
        public static void BulkInsertServer(string _groupe, string _couleur, string _serveur, string _serveurDescription, string _ipName, string _instance, string _instanceDescription, int _port, int _authMode, string _login, string _password)
        {
            // A null SqlParameter value counts as not supplied, so the names go in as empty strings
            _serveur = _serveur ?? string.Empty;
            _instance = _instance ?? string.Empty;

            K_Sql _mySql = new K_Sql();
            _mySql.OuvreConnection();
            try
            {
                // Groupe
                int _groupeId = 0;
                // A null, empty or "Default Group" name keeps _groupeId at 0 and skips the lookup.
                // Any other name is looked up; a result of 0 means it was not found, so the group
                // is created and then looked up again to get its new id.
                if (!string.IsNullOrEmpty(_groupe) && _groupe != "Default Group")
                {
                    _groupeId = _mySql.K_Groupe_Get_Id(_groupe);
                    if (_groupeId == 0)
                    {
                        _mySql.K_Groupe_Creer(_groupe, _couleur ?? string.Empty);
                        _groupeId = _mySql.K_Groupe_Get_Id(_groupe);
                    }
                }

                // Serveur
                int _serveurId = _mySql.K_Serveur_Get_Id(_serveur);
                // An existing server is reused unchanged, so the group computed above applies only
                // when the server is created here. A server that already belongs to another group
                // stays there.
                if (_serveurId == 0)
                {
                    _mySql.K_Serveur_Creer(_serveur, _serveurDescription ?? string.Empty, _ipName ?? string.Empty, _groupeId.ToString());
                    _serveurId = _mySql.K_Serveur_Get_Id(_serveur);
                }

                // Instance
                if (_mySql.K_Instance_ExisteDeja(_instance, _serveurId, 0) == 0)
                {
                    _mySql.K_Instance_Creer(_instance, _instanceDescription ?? string.Empty, _port.ToString(), _authMode, _login ?? string.Empty, _password ?? string.Empty, _serveurId);
                }
            }
            finally
            {
                _mySql.FermeConnection();
            }
        }
        /// <summary>
        /// Extraire le script d'une view, d'une SP, d'une fonction ou d'un trigger
        /// </summary>
        /// <param name="monScriptCollec">le script</param>
        /// <returns>une string</returns>
        public static string ConstructeurScript(StringCollection monScriptCollec)
        {
            StringBuilder _monRetour = new StringBuilder();
            // Each entry is followed by two line breaks, AppendLine's own plus
            // Environment.NewLine. For example, entries "A" and "B" give "A", a blank line, "B", a
            // blank line. An empty collection gives an empty string.
            for (int i = 0; i < monScriptCollec.Count; i++)
            {
                _monRetour.AppendLine(monScriptCollec[i].ToString() + Environment.NewLine);
            }
            return _monRetour.ToString();
        }
        /// <summary>
        /// retourne la liste des erreurs marqués comme déjà lu pour le dashboard
        /// </summary>
        /// <returns></returns>
        public static Dictionary<int, DateTime> GetDashboardErrorDejaLu()
        {
            K_Sql _mySql = new K_Sql();
            DataTable _myDt;
            try
            {
                _mySql.OuvreConnection();
                _myDt = _mySql.GetDashboardErrorDejaLu();
            }
            catch (Exception)
            {
                // Only a failure while opening or querying returns an empty dictionary. The
                // conversion loop below runs outside the try, so a bad id, a bad date or a
                // duplicate instanceid (Dictionary.Add throws on duplicate keys) reaches the
                // caller.
                return new Dictionary<int, DateTime>();
            }
            finally
            {
                _mySql.FermeConnection();
            }
            Dictionary<int, DateTime> _maRetour = new Dictionary<int, DateTime>();
            for (int i = 0; i < _myDt.Rows.Count; i++)
            {
                _maRetour.Add(Int32.Parse(_myDt.Rows[i]["instanceid"].ToString()), DateTime.Parse(_myDt.Rows[i]["dateerrormarkread"].ToString()));
            }
            _myDt.Dispose();
            return _maRetour;
        }
        /// <summary>
        /// retourne la liste des jobs marqués comme déjà lu pour le dashboard
        /// </summary>
        /// <returns></returns>
        public static Dictionary<int, DateTime> GetDashboardJobDejaLu()
        {
            K_Sql _mySql = new K_Sql();
            DataTable _myDt;
            try
            {
                _mySql.OuvreConnection();
                _myDt = _mySql.GetDashboardJobDejaLu();
            }
            catch (Exception)
            {
                // Works like GetDashboardErrorDejaLu but reads the "datejobmarkread" column.
                return new Dictionary<int, DateTime>();
            }
            finally
            {
                _mySql.FermeConnection();
            }
            Dictionary<int, DateTime> _maRetour = new Dictionary<int, DateTime>();
            for (int i = 0; i < _myDt.Rows.Count; i++)
            {
                _maRetour.Add(Int32.Parse(_myDt.Rows[i]["instanceid"].ToString()), DateTime.Parse(_myDt.Rows[i]["datejobmarkread"].ToString()));
            }
            _myDt.Dispose();
            return _maRetour;
        }
        /// <summary>
        /// retourne la liste des erreurs SSRS marqués comme déjà lu pour le dashboard
        /// </summary>
        /// <returns></returns>
        public static Dictionary<int, DateTime> GetDashboardSSRSDejaLu()
        {
            Dictionary<int, DateTime> _maRetour = new Dictionary<int, DateTime>();
            K_Sql _mySql = new K_Sql();
            // Unlike the error and job versions, the conversion loop sits inside the try. A parse
            // failure or a duplicate instanceid therefore also yields an empty dictionary, and
            // rows already added are discarded.
            try
            {
                _mySql.OuvreConnection();
                DataTable _myDt = _mySql.GetDashboardSSRSDejaLu();
                
                for (int i = 0; i < _myDt.Rows.Count; i++)
                {
                    _maRetour.Add(Int32.Parse(_myDt.Rows[i]["instanceid"].ToString()), DateTime.Parse(_myDt.Rows[i]["dateSSRSmarkread"].ToString()));
                }
                _myDt.Dispose();
            }
            catch (Exception)
            {
                return new Dictionary<int, DateTime>();
            }
            finally
            {
                _mySql.FermeConnection();
            }
            
            return _maRetour;
        }
        /// <summary>
        /// Log les erreurs dans un fichier log et en event log
        /// </summary>
        /// <param name="ex">l'exception</param>
        public static void LogErreur(Exception ex)
        {
            Stream fs = null;
            try
            {
                // on log dans un fichier
                fs = new FileStream("Kankuru.log", FileMode.Append);
                StreamWriter m_streamWriter = new StreamWriter(fs);
                m_streamWriter.WriteLine(System.DateTime.Now.ToString() + " : " + ex.Message);
                if (ex.InnerException != null)
                {
                    m_streamWriter.WriteLine(ex.InnerException.Message);
                }
                m_streamWriter.WriteLine(ex.StackTrace);
                m_streamWriter.Close();
                fs.Close();
                m_streamWriter.Dispose();
                fs.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                // A failed write still releases the file.
                if (fs != null) fs.Dispose();
            }
            // A failed file write is swallowed and does not stop the event log attempt. Any
            // failure in this block, such as lacking the rights to create the event source, is
            // also swallowed, so LogErreur never throws back to its caller.
            try
            {
                // On log dans l'eventlog

                string _sSource;
                string _sLog;

                _sSource = "Kankuru";
                _sLog = "Application";

                // The source is registered under the Application log the first time it is found
                // missing. The entry repeats the file text without the timestamp, since the event
                // log stamps each entry itself.
                if (!EventLog.SourceExists(_sSource))
                    EventLog.CreateEventSource(_sSource, _sLog);
                string _monTexteError = ex.Message;
                if (ex.InnerException != null)
                {
                    _monTexteError += Environment.NewLine + ex.InnerException.Message;
                }
                _monTexteError +=  Environment.NewLine + ex.StackTrace;

                EventLog.WriteEntry(_sSource,_monTexteError, EventLogEntryType.Error);
            }
            catch (Exception)
            {  
            }
        
        }

        #endregion
    }
}
