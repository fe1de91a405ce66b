/*
 * Reads and writes the application's settings, and upgrades the application's own SQL Server
 * database. Settings live under HKEY_CURRENT_USER\Software\Kankuru and are copied into
 * MemoryCache.Default the first time they are read. The connection string builder, the SMO
 * connection helper and every ExecuteMAJ method all call GetRegistreConfig, so the cache is state
 * they share until ViderCache empties it. An older config.xml can be migrated into the registry.
 * Each ExecuteMAJ method runs one schema step and then rewrites the version table, while the
 * dashboard, header and version methods open a K_Sql connection around a single data call and
 * close it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using Microsoft.Win32;
using System.Runtime.Caching;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Microsoft.SqlServer.Management.Smo.Agent;
using System.Data;

namespace QuaviTro
{
    /// <summary>
    /// La configuration Kankuru
    /// </summary>
    public static class K_Configuration
    {
        /// <summary>
        /// Langue 1 = anglais / 2 = francais
        /// </summary>
        public static int Langue = 2;

        /// <summary>
        /// Chaine de connexion vers kankuru
        /// </summary>
        /// <returns></returns>
        public static string ConnectionString()
        {
            // Delegates to GetXmlConnectionString. Despite its name, that method builds the string
            // from GetRegistreConfig (cache first, then registry), not from config.xml.
            string _connectionString = null;
            _connectionString =  GetXmlConnectionString();
            return _connectionString;
        }

        /// <summary>
        /// Builds an ADO.NET connection string from the cached or registry settings. Example:
        /// instance HOST1, catalog db1 and authMode 1 give data source=HOST1;Initial
        /// Catalog=db1;integrated security = SSPI;Application Name=Kankuru. Any authMode other than
        /// the exact string 1 takes the SQL login branch with uid and password. That includes an
        /// empty authMode when nothing is configured.
        /// </summary>
        private static string GetXmlConnectionString()
        {
            string _instance;
            string _catalog;
            string _authMode;
            string _uid;
            string _psw;
            string _updateAuto;
            string _theme;
            string _autoStartDashboard;
            string _autoCollapseDashboard;
            string _enableHistory;

            // Only four of the ten outputs are used here; the signature still requires all of
            // them. When neither the cache nor the registry has values, instance and catalog come
            // back empty and the string is built anyway, so the problem only shows when the
            // connection is opened.
            GetRegistreConfig(out _instance, out _catalog, out _authMode, out _uid, out _psw, out _updateAuto, out _theme, out _autoStartDashboard, out _autoCollapseDashboard, out _enableHistory);

            string _connectionString = "data source=" + _instance + ";Initial Catalog=" + _catalog + ";";
            if (_authMode == "1")
            {
                //auth Windows
                _connectionString = _connectionString + "integrated security = SSPI;";
            }
            else
            {
                // The password arrives already decrypted from GetRegistreConfig, so the connection
                // string carries it in clear form. Example with uid u1 and password p1: the tail
                // becomes UID = u1; password = p1;Application Name=Kankuru.
                _connectionString = _connectionString + "UID = " + _uid + "; password = " + _psw + ";";
            }

            //Pour shunter le compteur de connexion SQL
            _connectionString = _connectionString + "Application Name=Kankuru";

            return _connectionString;
        }

        /// <summary>
        /// Auto start dashboard
        /// </summary>
        /// <returns></returns>
        public static bool IsAutoStartDashboard()
        {
            // Reads only the cache and never the registry. It therefore returns false until some
            // call to GetRegistreConfig has copied AutoStartDashboard into the cache, and again
            // after ViderCache. Only the exact string 1 counts as true; 0, empty or any other text
            // gives false.
            bool _isAutoStartDashboard = false;

            ObjectCache cache = MemoryCache.Default;
            object obj = cache["ConfigAutoStartDashboard"];
            string _configAutoStartDashboard = string.Empty;
            if (obj != null)
            {
                _configAutoStartDashboard = obj.ToString();
            }

            if (_configAutoStartDashboard == "1")
            {
                _isAutoStartDashboard = true;
            }
            return _isAutoStartDashboard;
        }

        /// <summary>
        /// Retourne les configurations
        /// </summary>
        /// <param name="_instance"></param>
        /// <param name="_catalog"></param>
        /// <param name="_authMode"></param>
        /// <param name="_uid"></param>
        /// <param name="_psw"></param>
        public static void GetRegistreConfig(out string _instance, out string _catalog, out string _authMode, out string _uid, out string _psw, out string _autoUpdate, out string _theme, out string _autoStartDashboard, out string _autoCollapseDashboard, out string _enableHistory)
        {
            // These defaults apply when neither the cache nor the registry supplies a value:
            // connection fields empty, auto update 1, auto start and auto collapse 0, history 1,
            // theme default.
            _instance = string.Empty;
            _catalog = string.Empty;
            _authMode = string.Empty;
            _uid = string.Empty;
            _psw = string.Empty;
            _autoUpdate = "1";
            _autoStartDashboard = "0";
            _autoCollapseDashboard = "0";
            _enableHistory = "1";
            _theme = "default";

            // MemoryCache.Default is process-wide, so every caller in the process sees the same
            // copies. Each key is read separately, and a null entry leaves that output at its
            // default.
            ObjectCache cache = MemoryCache.Default;
            object obj = cache["ConfigInstance"];
            if (obj != null)
            {
                _instance = obj.ToString();
            }
            obj = cache["ConfigCatalog"];
            if (obj != null)
            {
                _catalog = obj.ToString();
            }
            obj = cache["ConfigAuthMode"];
            if (obj != null)
            {
                _authMode = obj.ToString();
            }
            obj = cache["ConfigUID"];
            if (obj != null)
            {
                _uid = obj.ToString();
            }
            // The password stays encrypted in the cache, as in the registry.
            obj = cache["ConfigPsw"];
            if (obj != null)
            {
                _psw = DechiffrerPsw(obj.ToString());
            }

            // The remaining settings follow the same pattern: a cached string overrides its
            // default. No value is checked or converted here, so callers compare text such as 1 or
            // 0 themselves.
            obj = cache["ConfigUpdateAuto"];
            if (obj != null)
            {
                _autoUpdate = obj.ToString();
            }

            obj = cache["ConfigAutoStartDashboard"];
            if (obj != null)
            {
                _autoStartDashboard = obj.ToString();
            }

            obj = cache["ConfigAutoCollapseDashboard"];
            if (obj != null)
            {
                _autoCollapseDashboard = obj.ToString();
            }

            // Unlike the other keys, this one has no Config prefix. The registry branch below adds
            // it under the same name, so the two spellings must stay in step.
            obj = cache["EnableHistory"];
            if (obj != null)
            {
                _enableHistory = obj.ToString();
            }

            obj = cache["ConfigTheme"];
            if (obj != null)
            {
                _theme = obj.ToString();
            }

            // The registry is consulted only when the cached instance is empty. Once
            // ConfigInstance is cached, every other value comes from the cache or its default,
            // even if the registry changes later. If the registry has no instance value, this
            // branch runs again on every call.
            if (_instance == string.Empty)
            {
                try
                {
                    // Opening with writable set to true needs write permission on the key, even
                    // though only reads follow. Any exception here lands in the empty catch and
                    // leaves the values gathered so far.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Kankuru", true);
                    // A missing key returns null rather than throwing; every output then keeps its
                    // default and nothing is cached.
                    if (key != null)
                    {
                        // GetValue returns null for a value name that does not exist, so each
                        // setting is handled on its own. For example, a key holding only instance
                        // and catalog still yields those two, and the rest keep their defaults.
                        object regqueryvalue;
                        regqueryvalue = key.GetValue("instance");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _instance = regqueryvalue.ToString();
                            // ObjectCache.Add does not overwrite an existing key; it returns false
                            // instead. When this branch reruns, keys cached earlier therefore keep
                            // their first value. With the default CacheItemPolicy the entry has no
                            // expiration.
                            cache.Add(new CacheItem("ConfigInstance", _instance), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("catalog");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _catalog = regqueryvalue.ToString();
                            cache.Add(new CacheItem("ConfigCatalog", _catalog), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("authmode");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _authMode = regqueryvalue.ToString();
                            cache.Add(new CacheItem("ConfigAuthMode", _authMode), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("uid");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _uid = regqueryvalue.ToString();
                            cache.Add(new CacheItem("ConfigUID", _uid), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("psw");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _psw = DechiffrerPsw(regqueryvalue.ToString());
                            // Both the cache path and this registry path decrypt on the way out,
                            // so _psw leaves the method in the same form wherever it came from.
                            cache.Add(new CacheItem("ConfigPsw", regqueryvalue.ToString()), new CacheItemPolicy());
                        }

                        // Registry names differ from cache keys from here on: UpdateAuto is cached
                        // as ConfigUpdateAuto, and the same holds for the dashboard and theme
                        // values.
                        regqueryvalue = key.GetValue("UpdateAuto");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _autoUpdate = regqueryvalue.ToString();
                            cache.Add(new CacheItem("ConfigUpdateAuto", _autoUpdate), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("AutoStartDashboard");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _autoStartDashboard = regqueryvalue.ToString();
                            cache.Add(new CacheItem("ConfigAutoStartDashboard", _autoStartDashboard), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("AutoCollapseDashboard");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _autoCollapseDashboard = regqueryvalue.ToString();
                            cache.Add(new CacheItem("ConfigAutoCollapseDashboard", _autoCollapseDashboard), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("EnableHistory");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _enableHistory = regqueryvalue.ToString();
                            cache.Add(new CacheItem("EnableHistory", _enableHistory), new CacheItemPolicy());
                        }

                        regqueryvalue = key.GetValue("Theme");
                        if (regqueryvalue != null)
                        {
                            // Exists.
                            _theme = regqueryvalue.ToString();
                            cache.Add(new CacheItem("ConfigTheme", _theme), new CacheItemPolicy());
                        }
                        key.Close();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The password is kept encrypted, by the library's own cipher, in the registry and the
        /// cache. A value saved before that is not in the encrypted form and is returned as it is.
        /// </summary>
        private static string DechiffrerPsw(string _valeur)
        {
            try
            {
                // Any exception from the decrypt call makes the input come back unchanged,
                // whatever its cause, so a caller cannot tell a decrypted password from a stored
                // one.
                return KankuruCrypto.Decrypt(_valeur);
            }
            catch (Exception)
            {
                return _valeur;
            }
        }

        /// <summary>
        /// Retourne les configurations
        /// </summary>
        /// <param name="_instance"></param>
        /// <param name="_catalog"></param>
        /// <param name="_authMode"></param>
        /// <param name="_uid"></param>
        /// <param name="_psw"></param>
        public static void GetXmlConfig(out string _instance, out string _catalog, out string _authMode, out string _uid, out string _psw)
        {
            // The outputs default to empty. GetAttribute returns null for a missing attribute, so
            // a server element without, for example, psw sets that output to null.
            _instance = string.Empty;
            _catalog = string.Empty;
            _authMode = string.Empty;
            _uid = string.Empty;
            _psw = string.Empty;

            // Uses the same relative file name that IsConfigFileExist checks, and reads it with a
            // forward-only reader.
            XmlTextReader reader = new XmlTextReader("config.xml");
            try
            {
                // This first Read consumes the document's first node, such as the XML declaration,
                // before the loop starts. The loop inspects nodes from the second one on.
                reader.Read();
                while (reader.Read())
                {
                    XmlNodeType nType = reader.NodeType;

                    // Each server element overwrites all five outputs, so with several such
                    // elements the last one wins; with none, all five stay empty.
                    if (nType == XmlNodeType.Element && reader.LocalName == "server")
                    {
                        _instance = reader.GetAttribute("instance");
                        _catalog = reader.GetAttribute("catalog");
                        _authMode = reader.GetAttribute("authmode");
                        _uid = reader.GetAttribute("uid");
                        _psw = reader.GetAttribute("psw");
                    }
                }
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Verifie si la clef de configuration existe
        /// </summary>
        /// <param name="_message"></param>
        /// <returns></returns>
        public static bool IsConfigKeyExist(out string _message)
        {
            // Returns true only when the key exists and holds an instance value; the other
            // settings are not checked. Errors do not throw: the result is false and _message
            // holds the exception text.
            bool _existe = false;
            _message = string.Empty;

            try
            {
                // The key is opened writable, as in GetRegistreConfig, so a key this user can read
                // but not write ends in the catch with false.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Kankuru", true);
                if (key != null)
                {
                    object regqueryvalue;
                    regqueryvalue = key.GetValue("instance");
                    if (regqueryvalue != null)
                    {
                        _existe = true;
                    }
                    key.Close();
                }
            }
            catch (Exception exc)
            {
                _message = exc.Message;
            }

            return _existe;
        }

        /// <summary>
        /// Migre la configuration du fichier xml vers la registry
        /// </summary>
        /// <param name="_message"></param>
        public static void MigrerConfigToRegistre(out string _message)
        {
            // Creates or opens the key, reads the five connection fields from config.xml and
            // writes them. The theme, dashboard, history and update values are not written, so
            // reads fall back to their defaults. Any failure is reported in _message instead of
            // thrown, and values written before it remain.
            _message = string.Empty;
            RegistryKey key = null;
            try
            {
                //Je cree
                key = Registry.CurrentUser.CreateSubKey("Software\\Kankuru");
                
                //je recupere
                string _instance;
                string _catalog;
                string _authMode;
                string _uid;
                string _psw;
                // GetXmlConfig throws on a missing or unreadable file. By then the key is already
                // created, so an empty key can remain, and IsConfigKeyExist then reports false
                // because no instance value exists.
                GetXmlConfig(out _instance, out _catalog, out _authMode, out _uid, out _psw);

                //On sauvegarde
                key.SetValue("instance", _instance);
                key.SetValue("catalog", _catalog);
                key.SetValue("authmode", _authMode);
                key.SetValue("uid", _uid);
                // The password read from the XML is encrypted before it is stored, matching what
                // DechiffrerPsw expects on the read side. The cache is not cleared, so a process
                // that already cached ConfigInstance keeps the old values until ViderCache runs.
                key.SetValue("psw", KankuruCrypto.Encrypt(_psw));
            }
            catch(Exception exc)
            {
                _message = exc.Message;
            }
            finally
            {
                // The key is closed whether or not the copy succeeded; it is null only if
                // CreateSubKey itself threw.
                if (key != null) key.Close();
            }
        }

        /// <summary>
        /// Vérifier si le fichier XML existe
        /// </summary>
        /// <param name="_message"></param>
        /// <returns></returns>
        public static bool IsConfigFileExist(out string _message)
        {
            // File.Exists returns false instead of throwing for cases such as a missing file or
            // denied access, so in those cases _message stays empty.
            bool _existe = false;
            _message = String.Empty;

            try
            {
                _existe = File.Exists("config.xml");
            }
            catch(Exception exc)
            {
                _message = exc.Message;
            }

            return _existe;
        }

        /// <summary>
        /// Tester la base Kankuru
        /// </summary>
        public static bool TesterBaseKankuru(out string _message)
        {
            // An empty string from OuvreConnection counts as success, and any other text is the
            // error to report. The connection is closed in both cases, and the text is passed back
            // in _message.
            bool _testOk = true;
            K_Sql connexion = new K_Sql();
            string _resultConnexion = connexion.OuvreConnection();

            if (_resultConnexion != String.Empty)
            {
                //Il y a eu une erreur
                _testOk = false;
            }

            _message = _resultConnexion;

            connexion.FermeConnection();
            return _testOk;
        }

        /// <summary>
        /// Obtenir la version de kankuru
        /// </summary>
        public static string GetVersion()
        {
            // The message returned by OuvreConnection is discarded here, unlike in
            // TesterBaseKankuru.
            string resultat = string.Empty;
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            // Returns whatever K_Sql reads as the version. From ExecuteMAJ_0_0_3_0 on, each
            // upgrade step leaves a single row in the version table.
            resultat = connexion.K_Version_Get();
            connexion.FermeConnection();
            return resultat;
        }

        /// <summary>
        /// Port TCP utilisé pour l'agent
        /// </summary>
        /// <returns></returns>
        public static int agentPort()
        {
            // A fixed value; nothing here reads it from the registry or the cache.
            return 1664;
        }

        #region Gérer la configuration Kankuru

        /// <summary>
        /// The value names must match the ones GetRegistreConfig reads, including their casing
        /// ("authmode" but "UpdateAuto"). The cache is not touched here, so reads keep returning
        /// the old values until ViderCache runs. A null argument makes SetValue (for the password,
        /// its encryption) throw, and nothing catches it here.
        /// </summary>
        public static void ModifierRegistreConfig(string _instance, string _catalog, string _authmode, string _uid, string _psw, string _autoUpdate, string _theme, string _autoStartDashboard, string _autoCollapseDashboard, string _enableHistory)
        {
            // CreateSubKey opens the key if it already exists. All ten settings are overwritten,
            // and any other values under the key are left as they are.
            RegistryKey key = Registry.CurrentUser.CreateSubKey("Software\\Kankuru");

            //On sauvegarde
            key.SetValue("instance", _instance);
            key.SetValue("catalog", _catalog);
            key.SetValue("authmode", _authmode);
            key.SetValue("uid", _uid);
            // The password is stored encrypted, never as typed.
            key.SetValue("psw", KankuruCrypto.Encrypt(_psw));
            key.SetValue("UpdateAuto", _autoUpdate);
            key.SetValue("Theme", _theme);
            key.SetValue("AutoStartDashboard", _autoStartDashboard);
            key.SetValue("AutoCollapseDashboard", _autoCollapseDashboard);
            key.SetValue("EnableHistory", _enableHistory);
            key.Close();
        }

        /// <summary>
        /// Retourne le schema KankuruWin
        /// </summary>
        /// <returns></returns>
        public static string GetKankuruSchema()
        {
            // Returns the base script only; nothing here runs it. It creates k_sql_bookmarks,
            // k_serveur, k_instances and k_index_history, where last_stat defaults to getdate().
            // CREATE TABLE fails on an existing table, and no statement checks first. The version
            // table is not part of it: ExecuteMAJ_0_0_2 adds it, and ExecuteMAJ_0_0_5_5 later
            // alters k_serveur from this script.
            string sql = @"
CREATE TABLE [dbo].[k_sql_bookmarks](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[sqltext] [nvarchar](max) NULL,
 CONSTRAINT [PK_k_sql_bookmarks] PRIMARY KEY CLUSTERED 
(
	[id] ASC
)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
) ON [PRIMARY]

CREATE TABLE [dbo].[k_serveur](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[name] [varchar](50) NULL,
	[description] [varchar](500) NULL,
	[ipname] [varchar](50) NULL,
	[oslanguage] [char](2) NULL,
 CONSTRAINT [PK_k_serveur] PRIMARY KEY CLUSTERED 
(
	[id] ASC
)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
) ON [PRIMARY]

CREATE TABLE [dbo].[k_instances](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[name] [varchar](50) NULL,
	[description] [varchar](500) NULL,
	[ipnameold] [varchar](50) NULL,
	[ipport] [varchar](50) NULL,
	[authmode] [int] NULL,
	[authuser] [varchar](128) NULL,
	[authpsw] [varchar](128) NULL,
	[language] [char](2) NULL,
	[k_serveur_id] [int] NULL,
 CONSTRAINT [PK_k_instance] PRIMARY KEY CLUSTERED 
(
	[id] ASC
)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
) ON [PRIMARY]

CREATE TABLE [dbo].[k_index_history](
	[serveur_name] [nvarchar](128) NULL,
	[instance_name] [nvarchar](128) NULL,
	[database_name] [nvarchar](128) NULL,
	[table_name] [nvarchar](128) NULL,
	[last_stat] [datetime] NULL,
	[index_name] [nvarchar](128) NULL,
	[user_updates] [bigint] NULL,
	[system_updates] [bigint] NULL,
	[user_seeks] [bigint] NULL,
	[user_scans] [bigint] NULL,
	[user_lookups] [bigint] NULL,
	[total_user_access] [bigint] NULL
) ON [PRIMARY]

ALTER TABLE [dbo].[k_index_history] ADD  CONSTRAINT [DF_k_index_history_last_stat]  DEFAULT (getdate()) FOR [last_stat]

";
            return sql;
        }

        /// <summary>
        /// The script for the version table, which every later upgrade step writes to. It has no
        /// existence check, so a second run fails.
        /// </summary>
        private static string GetKankuru_0_0_2()
        {
            string sql = @"
CREATE TABLE [dbo].[version](
	[version] [varchar](50) NULL
) ON [PRIMARY]
";
            return sql;
        }

        /// <summary>
        /// Executer le script de MAJ 0.0.2
        /// </summary>
        public static void ExecuteMAJ_0_0_2()
        {
            // GetRegistreConfig is called here only for the catalog name, and GetConn reads the
            // same settings again for the server and login. Through the cache, both calls see the
            // same values unless ViderCache runs in between.
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            // GetConn returns a new connection on each call; this method owns it and disconnects
            // it at the end.
            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            // The connection names no database. The database is picked by name through the
            // Databases collection, so the catalog setting must name a database on that instance.
            Database kankuruDb = srv.Databases[catalog];

            kankuruDb.ExecuteWithResults(GetKankuru_0_0_2());

            kankuruDb.ExecuteWithResults("insert into version(version) values ('0.0.2.0')");

            conn.Disconnect();
        }


        /// <summary>
        /// Executer le script de MAJ 0.0.2.1
        /// </summary>
        public static void ExecuteMAJ_0_0_2_1()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            // Only records the version; this step makes no schema change.
            kankuruDb.ExecuteWithResults("insert into version(version) values ('0.0.2.1')");

            conn.Disconnect();
        }

        /// <summary>
        /// Executer le script de MAJ 0.0.3.0
        /// </summary>
        public static void ExecuteMAJ_0_0_3_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.0.3.0')");

            conn.Disconnect();
        }


        /// <summary>
        /// Executer le script de MAJ 0.0.4.0
        /// </summary>
        public static void ExecuteMAJ_0_0_4_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            // The same version-only step as ExecuteMAJ_0_0_3_0, with no schema change.
            kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.0.4.0')");

            conn.Disconnect();
        }

        public static void ExecuteMAJ_0_0_5_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            // From this step on, the work sits in a try, so the connection is disconnected before
            // the exception is rethrown to the caller.
            try
            {
                // There is no existence check. If k_dashboard already exists, the version row is
                // not updated, because the insert below shares the try block, and the error goes
                // to the caller.
                kankuruDb.ExecuteWithResults(@"CREATE TABLE [dbo].[k_dashboard](
	[id] [int] NOT NULL,
	[valeur] [int] NULL,
 CONSTRAINT [PK_k_dashboard] PRIMARY KEY CLUSTERED 
(
	[id] ASC
))");
                // The version row is rewritten only after the CREATE succeeded, so in this method
                // the version never names a step whose script failed.
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.0.5.0')");
            }
            catch (Exception exc)
            {
                // Disconnect runs on the error path too, before the same exception object is
                // thrown again to the caller.
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_0_0_5_5()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // Needs k_serveur from GetKankuruSchema. Neither the CREATE nor the ALTER checks
                // for existence, so a rerun fails on the existing table and the version row stays
                // as it was.
                kankuruDb.ExecuteWithResults(@"
CREATE TABLE [dbo].[k_groupes](
	[id] [int] IDENTITY(1,1) NOT NULL,
	[name] [varchar](100) NULL,
	[couleur] [varchar](50) NULL,
 CONSTRAINT [PK_k_groupes] PRIMARY KEY CLUSTERED 
(
	[id] ASC
)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
) ON [PRIMARY];

ALTER TABLE dbo.k_serveur ADD
	k_groupe_id int NULL;
");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.0.5.5')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_0_6_0_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // Guarded by a sys.tables lookup, so this step can run again without error; a
                // rerun only rewrites the version row.
                kankuruDb.ExecuteWithResults(@"
if not exists(select * from sys.tables where name = 'k_dashboard_read')
begin
CREATE TABLE [dbo].[k_dashboard_read](
	[instanceid] [int] NOT NULL,
	[dateerrormarkread] [datetime] NULL,
	[datejobmarkread] [datetime] NULL,
 CONSTRAINT [PK_k_dashboard_read] PRIMARY KEY CLUSTERED 
(
	[instanceid] ASC
)WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON) ON [PRIMARY]
) ON [PRIMARY]
end
");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.6.0.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_0_7_0_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // Two independent guards: the column is added only if missing, and the SSRS table
                // is created only if missing. A database where one part already exists gets just
                // the other. k_instance_SSRS is keyed on the pair instanceid and databasename.
                kankuruDb.ExecuteWithResults(@"
    if not exists(select * from sys.columns c inner join sys.tables t on c.object_id = t.object_id where t.name = 'k_dashboard_read' and c.name = 'dateSSRSmarkread')
    begin
        ALTER TABLE dbo.k_dashboard_read ADD
    	    dateSSRSmarkread datetime NULL
    end

    if not exists(select * from sys.tables where name = 'k_instance_SSRS')
    begin
        CREATE TABLE [dbo].[k_instance_SSRS](
	        [instanceid] int NOT NULL,
	        [databasename] nvarchar(128) NOT NULL,
            version nvarchar(32) NULL
         CONSTRAINT [PK_k_instance_SSRS] PRIMARY KEY CLUSTERED 
        (
	        [instanceid] ASC,
	        [databasename] ASC
        )
        )
    end
");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.7.0.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_0_7_1_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // Created only when absent, so a rerun leaves existing rows alone. id is an
                // identity, and datedebut and isduration must be supplied on insert.
                kankuruDb.ExecuteWithResults(@"
IF NOT EXISTS(select * from sys.tables where name = 'k_timeline')
BEGIN

	CREATE TABLE [dbo].[k_timeline](
		[id] [int] IDENTITY(1,1) NOT NULL,
		[instanceid] [int] NULL,
		[datedebut] [datetime] NOT NULL,
		[datefin] [datetime] NULL,
		[isduration] [bit] NOT NULL,
		[titre] [nvarchar](128) NULL,
		[description] [nvarchar](max) NULL,
		[eventtype] [smallint] NULL,
		[createdby] [nvarchar](250) NULL,
		[updatedby] [nvarchar](250) NULL,
		CONSTRAINT [PK_k_timeline] PRIMARY KEY CLUSTERED 
	(
		[id] ASC
	)
	) ON [PRIMARY]
END");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.7.1.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_0_7_2_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // Keyed on the pair id and instance, so each id holds at most one value per
                // instance. The two dashboard instance methods below take the same two values.
                kankuruDb.ExecuteWithResults(@"
IF NOT EXISTS(select * from sys.tables where name = 'k_dashboard_instance')
BEGIN

CREATE TABLE [dbo].[k_dashboard_instance](
	[id] [int] NOT NULL,
	[instance] [int] NOT NULL,
	[valeur] [int] NULL,
 CONSTRAINT [PK_k_dashboard_instance] PRIMARY KEY CLUSTERED 
(
	[id] ASC,
	[instance] ASC
)) ON [PRIMARY]
END");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.7.2.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_0_7_3_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // Two tables, each created only when absent. The xml columns of the first share
                // their names with the strings that ChargerInstanceDashboard reads back, and
                // k_defaultValue is keyed on name.
                kankuruDb.ExecuteWithResults(@"
IF NOT EXISTS(select * from sys.tables where name = 'k_sauvegarde_Instance_Dashboard')
BEGIN
    CREATE TABLE [dbo].[k_sauvegarde_Instance_Dashboard](
	    [id] [int] IDENTITY(1,1) NOT NULL,
	    [instanceid] [int] NULL,
	    [dateSauvegarde] [datetime] NULL,
	    [buffer] [xml] NULL,
	    [ple] [xml] NULL,
	    [batchPer] [xml] NULL,
	    [compilationPer] [xml] NULL,
	    [recompilationPer] [xml] NULL,
	    [userConnections] [xml] NULL,
	    [lockWaitsPer] [xml] NULL,
	    [pageSplitsPer] [xml] NULL,
	    [processesBlocked] [xml] NULL,
	    [checkpointPer] [xml] NULL,
     CONSTRAINT [PK_k_sauvegarde_Instance_Dashboard_1] PRIMARY KEY CLUSTERED 
    (
	    [id] ASC
    ) ON [PRIMARY]
    ) ON [PRIMARY]
END

IF NOT EXISTS(select * from sys.tables where name = 'k_defaultValue')
BEGIN
CREATE TABLE [dbo].[k_defaultValue](
	[name] [nvarchar](128) NOT NULL,
	[defaultValue] [bigint] NULL,
	[specValue] [bigint] NULL,
 CONSTRAINT [PK_k_defaultValue] PRIMARY KEY CLUSTERED 
(
	[name] ASC
)ON [PRIMARY]
) ON [PRIMARY]
END
");
                // Seeding is guarded by the single name access check cache bucket count. If that
                // row exists, none of the inserts run, even if other names are missing. Every
                // seeded row starts with specValue equal to defaultValue.
                kankuruDb.ExecuteWithResults(@"
IF NOT EXISTS(select * from [dbo].[k_defaultValue] where name = 'access check cache bucket count')
BEGIN
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'access check cache bucket count', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'access check cache quota', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'Ad Hoc Distributed Queries', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'affinity I/O mask', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'affinity mask', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'affinity64 I/O mask', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'affinity64 mask', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'Agent XPs', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'allow updates', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'awe enabled', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'backup compression default', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'blocked process threshold', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'blocked process threshold (s)', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'c2 audit mode', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'clr enabled', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'common criteria compliance enabled', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'contained database authentication', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'cost threshold for parallelism', 5, 5)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'cross db ownership chaining', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'cursor threshold', -1, -1)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'Database Mail XPs', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'default full-text language', 1033, 1033)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'default language', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'default trace enabled', 1, 1)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'disallow results from triggers', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'EKM provider enabled', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'filestream access level', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'fill factor (%)', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'ft crawl bandwidth (max)', 100, 100)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'ft crawl bandwidth (min)', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'ft notify bandwidth (max)', 100, 100)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'ft notify bandwidth (min)', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'index create memory (KB)', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'in-doubt xact resolution', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'lightweight pooling', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'locks', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'max degree of parallelism', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'max full-text crawl range', 4, 4)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'max server memory (MB)', 2147483647, 2147483647)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'max text repl size (B)', 65536, 65536)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'max worker threads', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'media retention', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'min memory per query (KB)', 1024, 1024)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'min server memory (MB)', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'nested triggers', 1, 1)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'network packet size (B)', 4096, 4096)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'Ole Automation Procedures', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'open objects', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'optimize for ad hoc workloads', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'PH timeout (s)', 60, 60)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'precompute rank', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'priority boost', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'query vernor cost limit', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'query wait (s)', -1, -1)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'recovery interval (min)', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'remote access', 1, 1)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'remote admin connections', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'remote login timeout (s)', 20, 20)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'remote proc trans', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'remote query timeout (s)', 600, 600)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'Replication XPs', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'RPC parameter data validation', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'scan for startup procs', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'server trigger recursion', 1, 1)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'set working set size', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'show advanced options', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'SMO and DMO XPs', 1, 1)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'SQL Mail XPs', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'transform noise words', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'two digit year cutoff', 2049, 2049)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'user connections', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'user options', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'Web Assistant Procedures', 0, 0)
    INSERT [dbo].[k_defaultValue] ([name], [defaultValue], [specValue]) VALUES (N'xp_cmdshell', 0, 0)
END
");
                // Runs only after both table scripts and the seed batch succeeded.
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('0.7.3.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_1_0_0_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // Created only when absent. The table has no key, so nothing in the schema
                // prevents duplicate rows.
                kankuruDb.ExecuteWithResults(@"
    IF NOT EXISTS(select * from sys.tables where name = 'k_dashboard_historique')
    BEGIN
	    CREATE TABLE [dbo].[k_dashboard_historique](
		    [typesauvegarde] [char](1) NULL,
		    [horodatage] [datetime] NULL,
		    [instanceid] [int] NULL,
		    [libelle] [varchar](50) NULL,
		    [valeur] [bigint] NULL
	    ) ON [PRIMARY]
    END

");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('1.0.0.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_1_2_1_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // This guard looks up dbo.k_dashboard_discard as a user table, while the
                // sys.tables guards elsewhere match the name in any schema.
                kankuruDb.ExecuteWithResults(@"
IF NOT EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'[dbo].[k_dashboard_discard]') AND type in (N'U'))
BEGIN
CREATE TABLE [dbo].[k_dashboard_discard](
	[instanceid] [int] NULL,
	[discardmessage] [nvarchar](max) NULL
) ON [PRIMARY] 
END
");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('1.2.1.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_1_2_8_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // These ALTER COLUMN statements have no guard. Setting a column to the type it
                // already has succeeds, so a rerun still passes this batch.
                kankuruDb.ExecuteWithResults(@"
                    ALTER TABLE [dbo].[k_instances] ALTER COLUMN [authuser] [varchar](128) NULL;
                    ALTER TABLE [dbo].[k_instances] ALTER COLUMN [authpsw] [varchar](128) NULL;
");
                // k_header holds text keyed by a string id; ChargerHeader maps ids 1 to 5 onto its
                // script templates.
                kankuruDb.ExecuteWithResults(@"
IF NOT EXISTS(select * from sys.tables where name = 'k_header')
BEGIN
	CREATE TABLE [dbo].[k_header](
		[id] [nvarchar](50) NOT NULL,
		[value] [nvarchar](4000) NULL,
	 CONSTRAINT [PK_k_header] PRIMARY KEY CLUSTERED 
	(
		[id] ASC
	) ON [PRIMARY]
	) ON [PRIMARY]
END");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('1.2.8.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        public static void ExecuteMAJ_1_2_9_0()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);

            ServerConnection conn = GetConn();
            Server srv = new Server(conn);
            Database kankuruDb = srv.Databases[catalog];

            try
            {
                // One downtime window per instance, keyed on instanceid: SetDowntime replaces it.
                kankuruDb.ExecuteWithResults(@"
IF NOT EXISTS(select * from sys.tables where name = 'k_downtime')
BEGIN
	CREATE TABLE [dbo].[k_downtime](
		[instanceid] [int] NOT NULL,
		[datedebut] [datetime] NOT NULL,
		[datefin] [datetime] NOT NULL,
	 CONSTRAINT [PK_k_downtime] PRIMARY KEY CLUSTERED 
	(
		[instanceid] ASC
	)
	)
END");
                kankuruDb.ExecuteWithResults("delete version; insert into version(version) values ('1.2.9.0')");
            }
            catch (Exception exc)
            {
                conn.Disconnect();
                throw exc;
            }

            conn.Disconnect();
        }

        /// <summary>
        /// Builds an SMO connection from the same settings as ConnectionString: authmode 1 uses
        /// Windows login, and anything else sets SQL login and password. It neither sets a database
        /// nor opens the connection; the connection opens on first use, and each ExecuteMAJ caller
        /// disconnects it.
        /// </summary>
        private static ServerConnection GetConn()
        {
            string instance;
            string catalog;
            string authmode;
            string uid;
            string psw;
            string updateAuto;
            string theme;
            string autoStartDashboard;
            string autoCollapseDashboard;
            string enableHistory;
            GetRegistreConfig(out instance, out catalog, out authmode, out uid, out psw, out updateAuto, out theme, out autoStartDashboard, out autoCollapseDashboard, out enableHistory);
            
            ServerConnection conn = new ServerConnection();
            conn.ServerInstance = instance;
            if (authmode == "1")
            {
                conn.LoginSecure = true;
            }
            else
            {
                conn.LoginSecure = false;
                conn.Login = uid;
                // psw comes back decrypted from GetRegistreConfig, which is the form the login
                // needs.
                conn.Password = psw;
            }
            return conn;
        }
        #endregion

        #region Dashboard

        /// <summary>
        /// Obtenir la configuration du dashboard
        /// </summary>
        /// <returns></returns>
        public static DataTable DashboardGetConfig()
        {
            // Each dashboard method opens its own K_Sql connection, makes one call and closes it;
            // no connection object outlives the method.
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            DataTable resultat = connexion.DashboardGetConfig();
            connexion.FermeConnection();
            return resultat;
        }

        /// <summary>
        /// Obtenir la configuration du dashboard specifique d'une instance
        /// </summary>
        /// <param name="_instance"></param>
        /// <param name="_message"></param>
        /// <returns></returns>
        public static DataTable DashboardGetConfigSpec(int _instance, out string _message)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            // _message is filled by K_Sql; this wrapper passes it through unchanged.
            DataTable resultat = connexion.DashboardGetConfigSpec(_instance, out _message);
            connexion.FermeConnection();
            return resultat;
        }

        /// <summary>
        /// Obtenir les valeurs par défauts lors des calculs
        /// </summary>
        /// <returns></returns>
        public static Dictionary<string, string> InstanceConfigDefaultValue()
        {
            Dictionary<string, string> resultat = new Dictionary<string, string>();

            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            DataTable result = connexion.InstanceConfigDefaultValue();
            // The connection is closed before the loop; the DataTable remains usable because it
            // holds its rows in memory.
            connexion.FermeConnection();

            foreach (DataRow row in result.Rows)
            {
                // Flattens each row into the form name, then defaultValue|specValue. Example: a
                // row for cost threshold for parallelism with 5 and 5 becomes that name mapped to
                // 5|5. A NULL value becomes an empty string on its side of the bar. Add throws on
                // a repeated name, and names are the primary key of k_defaultValue.
                resultat.Add(row["name"].ToString(), row["defaultValue"].ToString() + "|" + row["specValue"].ToString());
            }

            return resultat;
        }

        /// <summary>
        /// Runs the same query as InstanceConfigDefaultValue but returns the table itself, keeping
        /// defaultValue and specValue as separate columns.
        /// </summary>
        public static DataTable InstanceConfigDefaultValueDt()
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            DataTable result = connexion.InstanceConfigDefaultValue();
            connexion.FermeConnection();

            return result;
        }

        /// <summary>
        /// Sauvegarder une valeur de configuration par défaut
        /// </summary>
        /// <param name="_name"></param>
        /// <param name="_newValeur"></param>
        public static void SauvegarderInstanceConfigDefaultValue(string _name, long _newValeur)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            // _newValeur is a long, matching the bigint columns of k_defaultValue; K_Sql decides
            // which column it updates.
            connexion.SauvegarderInstanceConfigDefaultValue(_name, _newValeur);
            connexion.FermeConnection();
        }

        /// <summary>
        /// Sauvegarder les configurations dashboard
        /// </summary>
        /// <param name="_id"></param>
        /// <param name="_valeur"></param>
        public static void SauvegarderConfigurationDashboard(int _id, int _valeur)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            connexion.K_Dashboard_ConfigurationSauvegarder(_id, _valeur);
            connexion.FermeConnection();
        }

        /// <summary>
        /// Sauvegarder les configurations dashboard
        /// </summary>
        /// <param name="_id"></param>
        /// <param name="_instanceId"></param>
        /// <param name="_valeur"></param>
        public static void SauvegarderConfigurationDashboardInstance(int _id, int _instanceId, int _valeur)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            // Takes the same id and instance pair that keys k_dashboard_instance.
            connexion.K_Dashboard_ConfigurationSauvegarderInstance(_id, _instanceId, _valeur);
            connexion.FermeConnection();
        }

        /// <summary>
        /// Supprimer les valeurs spécifiques pour une instance
        /// </summary>
        /// <param name="_id"></param>
        /// <param name="_instanceId"></param>
        public static void SupprimerConfigurationDashboardInstance(int _id, int _instanceId)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            connexion.K_Dashboard_ConfigurationSupprimerInstance(_id, _instanceId);
            connexion.FermeConnection();
        }
        /// <summary>
        /// Removes every entry from MemoryCache.Default, not only the Config keys. The next
        /// GetRegistreConfig then finds ConfigInstance missing and rereads the registry. This is
        /// how values written by ModifierRegistreConfig or MigrerConfigToRegistre become visible in
        /// the same process.
        /// </summary>
        public static void ViderCache()
        {
            //On vide le cache pour chaque objet
            ObjectCache cache = MemoryCache.Default;

            foreach (KeyValuePair<string, object> cacheItem in cache)
            {
                cache.Remove(cacheItem.Key);
            }
        }

        /// <summary>
        /// Sauvegarder l'historique du dashboard instance
        /// </summary>
        /// <param name="_instance"></param>
        /// <param name="_dateSauvegarde"></param>
        /// <param name="_saveBuffer"></param>
        /// <param name="_savePLE"></param>
        /// <param name="_saveBatchPer"></param>
        /// <param name="_saveCompilationPer"></param>
        /// <param name="_saveRecompilationPer"></param>
        /// <param name="_saveUserConnections"></param>
        /// <param name="_saveLockWaitsPer"></param>
        /// <param name="_savePageSplitsPer"></param>
        /// <param name="_saveProcessesBlocked"></param>
        /// <param name="_saveCheckPointPer"></param>
        public static void SauvegarderInstanceDashboard(int _instance, DateTime _dateSauvegarde, string _saveBuffer, string _savePLE, string _saveBatchPer, string _saveCompilationPer, string _saveRecompilationPer, string _saveUserConnections, string _saveLockWaitsPer, string _savePageSplitsPer, string _saveProcessesBlocked, string _saveCheckPointPer)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            // The ten strings go straight to K_Sql; their names match the xml columns of
            // k_sauvegarde_Instance_Dashboard.
            connexion.K_InstanceDashboard_Sauvegarder(_instance, _dateSauvegarde, _saveBuffer, _savePLE, _saveBatchPer, _saveCompilationPer, _saveRecompilationPer, _saveUserConnections, _saveLockWaitsPer, _savePageSplitsPer, _saveProcessesBlocked, _saveCheckPointPer);
            connexion.FermeConnection();
        }

        /// <summary>
        /// Charger l'historique du dashboard instance
        /// </summary>
        /// <param name="_id"></param>
        /// <param name="_saveBuffer"></param>
        /// <param name="_savePLE"></param>
        /// <param name="_saveBatchPer"></param>
        /// <param name="_saveCompilationPer"></param>
        /// <param name="_saveRecompilationPer"></param>
        /// <param name="_saveUserConnections"></param>
        /// <param name="_saveLockWaitsPer"></param>
        /// <param name="_savePageSplitsPer"></param>
        /// <param name="_saveProcessesBlocked"></param>
        /// <param name="_saveCheckPointPer"></param>
        public static void ChargerInstanceDashboard(int _id, out string _saveBuffer, out string _savePLE, out string _saveBatchPer, out string _saveCompilationPer, out string _saveRecompilationPer, out string _saveUserConnections, out string _saveLockWaitsPer, out string _savePageSplitsPer, out string _saveProcessesBlocked, out string _saveCheckPointPer)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            // The lookup runs first; then every output is set to empty, so an id with no row
            // yields ten empty strings.
            DataTable tmpResult = connexion.K_InstanceDashboard_Charger(_id);

            _saveBuffer = "";
            _savePLE = "";
            _saveBatchPer = "";
            _saveCompilationPer = "";
            _saveRecompilationPer = "";
            _saveUserConnections = "";
            _saveLockWaitsPer = "";
            _savePageSplitsPer = "";
            _saveProcessesBlocked = "";
            _saveCheckPointPer = "";

            if (tmpResult.Rows.Count > 0)
            {

                // Only the first row is read. A NULL column gives an empty string through
                // DBNull.ToString.
                _saveBuffer = tmpResult.Rows[0]["buffer"].ToString();
                _savePLE = tmpResult.Rows[0]["ple"].ToString();
                _saveBatchPer = tmpResult.Rows[0]["batchPer"].ToString();
                _saveCompilationPer = tmpResult.Rows[0]["compilationPer"].ToString();
                _saveRecompilationPer = tmpResult.Rows[0]["recompilationPer"].ToString();
                _saveUserConnections = tmpResult.Rows[0]["userConnections"].ToString();
                _saveLockWaitsPer = tmpResult.Rows[0]["lockWaitsPer"].ToString();
                _savePageSplitsPer = tmpResult.Rows[0]["pageSplitsPer"].ToString();
                _saveProcessesBlocked = tmpResult.Rows[0]["processesBlocked"].ToString();
                _saveCheckPointPer = tmpResult.Rows[0]["checkPointPer"].ToString();
            }


            // The connection stays open while the row is copied and is closed only here.
            connexion.FermeConnection();
        }
        #endregion

        #region Headers
        /// <summary>
        /// Sauvegarde les headers
        /// </summary>
        /// <param name="_list"></param>
        /// <param name="_select"></param>
        /// <param name="_insert"></param>
        /// <param name="_update"></param>
        /// <param name="_delete"></param>
        public static void SauvegarderHeader(string _list, string _select, string _insert, string _update, string _delete)
        {
            // Saves five templates; the TVP template that ChargerHeader returns has no counterpart
            // here.
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            connexion.HeaderBackup(_list, _select, _insert, _update, _delete);
            connexion.FermeConnection();
        }

        /// <summary>
        /// Charge les headers
        /// </summary>
        /// <param name="_list"></param>
        /// <param name="_select"></param>
        /// <param name="_insert"></param>
        /// <param name="_update"></param>
        /// <param name="_delete"></param>
        /// <param name="_selectTVP"></param>
        public static void ChargerHeader(out string _list, out string _select, out string _insert, out string _update, out string _delete, out string _selectTVP)
        {
            K_Sql connexion = new K_Sql();
            connexion.OuvreConnection();
            // The stored rows are loaded first; the built-in defaults assigned next are then
            // replaced row by row.
            DataTable liste = connexion.HeaderLoad();

            //Ajouter les valeurs par défaut
            _list = @"-- ##########################
-- Script generated by Kankuru
-- Select all lines from {0}
-- Generation Date : {1}";
            
            // {0} and {1} are composite format placeholders and are left unfilled here; the text
            // labels them as the table and the generation date.
            _select = @"-- ##########################
-- Script generated by Kankuru
-- Select 1 line from {0}
-- Generation Date : {1}";
            
            _insert = @"-- ##########################
-- Script generated by Kankuru
-- Insert 1 line in {0}
-- Generation Date : {1}";

            _update = @"-- ##########################
-- Script generated by Kankuru
-- Update 1 line from {0}
-- Generation Date : {1}";
            
            _delete = @"-- ##########################
-- Script generated by Kankuru
-- Delete 1 line from {0}
-- Generation Date : {1}";

            // _selectTVP has no case in the switch below, so it always keeps this default.
            _selectTVP = @"-- ##########################
-- Script generated by Kankuru
-- Select N lines from {0} with TVP
-- Generation Date : {1}";

            // Rows override defaults by id: 1 list, 2 select, 3 insert, 4 update, 5 delete. Any
            // other id is ignored, and when an id repeats, the last row wins. Example: a single
            // row with id 3 replaces only _insert.
            foreach (DataRow row in liste.Rows)
            {
                // The id is compared as text, matching the nvarchar id column of k_header.
                switch (row["id"].ToString())
                {
                    case "1":
                        _list = row["value"].ToString();
                        break;
                    case "2":
                        _select = row["value"].ToString();
                        break;
                    case "3":
                        _insert = row["value"].ToString();
                        break;
                    case "4":
                        _update = row["value"].ToString();
                        break;
                    case "5":
                        _delete = row["value"].ToString();
                        break;
                    default:
                        break;
                }
            }

            connexion.FermeConnection();
        }

        #endregion
    }
}
