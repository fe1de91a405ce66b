-- Stand-in for SQL Server used by the tests and the example, not part of the library.
-- Start script of its store, in SQLite's dialect, with the declared types of the T-SQL so that
-- the replies carry the same types, and text compared without case as the server's collation
-- (Latin1_General CI AS) does. Every table starts empty.

-- The repository, as K_Configuration's schema and upgrade steps leave it (through 1.2.9.0)
CREATE TABLE k_sql_bookmarks ([id] integer PRIMARY KEY AUTOINCREMENT, [sqltext] nvarchar COLLATE NOCASE);
CREATE TABLE k_serveur ([id] integer PRIMARY KEY AUTOINCREMENT, [name] varchar(50) COLLATE NOCASE, [description] varchar(500) COLLATE NOCASE, [ipname] varchar(50) COLLATE NOCASE, [oslanguage] char(2) COLLATE NOCASE, [k_groupe_id] int);
CREATE TABLE k_instances ([id] integer PRIMARY KEY AUTOINCREMENT, [name] varchar(50) COLLATE NOCASE, [description] varchar(500) COLLATE NOCASE, [ipnameold] varchar(50) COLLATE NOCASE, [ipport] varchar(50) COLLATE NOCASE, [authmode] int, [authuser] varchar(128) COLLATE NOCASE, [authpsw] varchar(128) COLLATE NOCASE, [language] char(2) COLLATE NOCASE, [k_serveur_id] int);
CREATE TABLE k_index_history ([serveur_name] nvarchar(128) COLLATE NOCASE, [instance_name] nvarchar(128) COLLATE NOCASE, [database_name] nvarchar(128) COLLATE NOCASE, [table_name] nvarchar(128) COLLATE NOCASE,
    [last_stat] datetime DEFAULT (strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')), [index_name] nvarchar(128) COLLATE NOCASE, [user_updates] bigint, [system_updates] bigint,
    [user_seeks] bigint, [user_scans] bigint, [user_lookups] bigint, [total_user_access] bigint);
CREATE TABLE version ([version] varchar(50) COLLATE NOCASE);
CREATE TABLE k_dashboard ([id] int NOT NULL PRIMARY KEY, [valeur] int);
CREATE TABLE k_groupes ([id] integer PRIMARY KEY AUTOINCREMENT, [name] varchar(100) COLLATE NOCASE, [couleur] varchar(50) COLLATE NOCASE);
CREATE TABLE k_dashboard_read ([instanceid] int NOT NULL PRIMARY KEY, [dateerrormarkread] datetime, [datejobmarkread] datetime, [dateSSRSmarkread] datetime);
CREATE TABLE k_instance_SSRS ([instanceid] int NOT NULL, [databasename] nvarchar(128) COLLATE NOCASE NOT NULL, [version] nvarchar(32) COLLATE NOCASE, PRIMARY KEY ([instanceid], [databasename]));
CREATE TABLE k_timeline ([id] integer PRIMARY KEY AUTOINCREMENT, [instanceid] int, [datedebut] datetime NOT NULL, [datefin] datetime, [isduration] bit NOT NULL,
    [titre] nvarchar(128) COLLATE NOCASE, [description] nvarchar COLLATE NOCASE, [eventtype] smallint, [createdby] nvarchar(250) COLLATE NOCASE, [updatedby] nvarchar(250) COLLATE NOCASE);
CREATE TABLE k_dashboard_instance ([id] int NOT NULL, [instance] int NOT NULL, [valeur] int, PRIMARY KEY ([id], [instance]));
CREATE TABLE k_sauvegarde_Instance_Dashboard ([id] integer PRIMARY KEY AUTOINCREMENT, [instanceid] int, [dateSauvegarde] datetime, [buffer] nvarchar COLLATE NOCASE, [ple] nvarchar COLLATE NOCASE,
    [batchPer] nvarchar COLLATE NOCASE, [compilationPer] nvarchar COLLATE NOCASE, [recompilationPer] nvarchar COLLATE NOCASE, [userConnections] nvarchar COLLATE NOCASE, [lockWaitsPer] nvarchar COLLATE NOCASE,
    [pageSplitsPer] nvarchar COLLATE NOCASE, [processesBlocked] nvarchar COLLATE NOCASE, [checkpointPer] nvarchar COLLATE NOCASE);
CREATE TABLE k_defaultValue ([name] nvarchar(128) COLLATE NOCASE NOT NULL PRIMARY KEY, [defaultValue] bigint, [specValue] bigint);
CREATE TABLE k_dashboard_historique ([typesauvegarde] char(1) COLLATE NOCASE, [horodatage] datetime, [instanceid] int, [libelle] varchar(50) COLLATE NOCASE, [valeur] bigint);
CREATE TABLE k_dashboard_discard ([instanceid] int, [discardmessage] nvarchar COLLATE NOCASE);
CREATE TABLE k_header ([id] nvarchar(50) COLLATE NOCASE NOT NULL PRIMARY KEY, [value] nvarchar(4000) COLLATE NOCASE);
CREATE TABLE k_downtime ([instanceid] int NOT NULL PRIMARY KEY, [datedebut] datetime NOT NULL, [datefin] datetime NOT NULL);

-- The system views the supported queries read, in the attached database sys
CREATE TABLE sys.objects ([object_id] int, [name] nvarchar(128) COLLATE NOCASE, [type] nvarchar(2) COLLATE NOCASE);

-- sys.objects lists the tables held above
INSERT INTO sys.objects ([object_id], [name], [type]) SELECT rowid, name, 'U' FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
