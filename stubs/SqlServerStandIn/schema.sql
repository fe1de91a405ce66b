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

-- The report server's catalog, read in the report server database
CREATE TABLE Catalog ([ItemID] uniqueidentifier COLLATE NOCASE, [Path] nvarchar(425) COLLATE NOCASE, [Name] nvarchar(425) COLLATE NOCASE, [Type] int);

-- The system views the supported queries read, in the attached database sys, with only the
-- columns those queries use
CREATE TABLE sys.objects ([object_id] int, [name] nvarchar(128) COLLATE NOCASE, [type] nvarchar(2) COLLATE NOCASE);
CREATE TABLE sys.databases ([database_id] int, [name] nvarchar(128) COLLATE NOCASE, [create_date] datetime, [state] tinyint);
CREATE TABLE sys.dm_os_performance_counters ([object_name] nchar(128) COLLATE NOCASE, [counter_name] nchar(128) COLLATE NOCASE, [cntr_value] bigint);
CREATE TABLE sys.dm_exec_procedure_stats ([database_id] int, [object_id] int, [plan_handle] varbinary(64), [total_worker_time] bigint, [total_elapsed_time] bigint,
    [execution_count] bigint, [total_logical_reads] bigint, [total_physical_reads] bigint, [total_logical_writes] bigint);
CREATE TABLE sys.availability_groups ([group_id] uniqueidentifier COLLATE NOCASE, [name] nvarchar(128) COLLATE NOCASE);
CREATE TABLE sys.availability_replicas ([group_id] uniqueidentifier COLLATE NOCASE, [replica_id] uniqueidentifier COLLATE NOCASE, [replica_server_name] nvarchar(256) COLLATE NOCASE, [availability_mode] tinyint);
CREATE TABLE sys.availability_databases_cluster ([group_id] uniqueidentifier COLLATE NOCASE, [group_database_id] uniqueidentifier COLLATE NOCASE, [database_name] nvarchar(128) COLLATE NOCASE);
CREATE TABLE sys.dm_hadr_availability_group_states ([group_id] uniqueidentifier COLLATE NOCASE, [primary_replica] nvarchar(128) COLLATE NOCASE, [synchronization_health_desc] nvarchar(60) COLLATE NOCASE);
CREATE TABLE sys.dm_hadr_availability_replica_states ([group_id] uniqueidentifier COLLATE NOCASE, [replica_id] uniqueidentifier COLLATE NOCASE, [role] tinyint,
    [operational_state] tinyint, [operational_state_desc] nvarchar(60) COLLATE NOCASE, [synchronization_health] tinyint, [synchronization_health_desc] nvarchar(60) COLLATE NOCASE);
CREATE TABLE sys.dm_hadr_database_replica_states ([group_id] uniqueidentifier COLLATE NOCASE, [group_database_id] uniqueidentifier COLLATE NOCASE, [replica_id] uniqueidentifier COLLATE NOCASE,
    [database_state_desc] nvarchar(60) COLLATE NOCASE, [synchronization_state_desc] nvarchar(60) COLLATE NOCASE, [log_send_queue_size] bigint, [log_send_rate] bigint,
    [redo_queue_size] bigint, [redo_rate] bigint);

-- msdb, in the attached database msdb
CREATE TABLE msdb.sysjobs ([job_id] uniqueidentifier COLLATE NOCASE, [name] nvarchar(128) COLLATE NOCASE, [enabled] tinyint, [category_id] int);
CREATE TABLE msdb.sysjobsteps ([job_id] uniqueidentifier COLLATE NOCASE, [step_id] int, [step_name] nvarchar(128) COLLATE NOCASE);
CREATE TABLE msdb.sysjobhistory ([job_id] uniqueidentifier COLLATE NOCASE, [step_id] int, [message] nvarchar(4000) COLLATE NOCASE, [run_status] int, [run_date] int, [run_time] int, [run_duration] int);
CREATE TABLE msdb.syscategories ([category_id] int, [name] nvarchar(128) COLLATE NOCASE);
CREATE TABLE msdb.sysmail_log ([log_date] datetime, [description] nvarchar COLLATE NOCASE, [event_type] int);
CREATE TABLE msdb.backupset ([database_name] nvarchar(128) COLLATE NOCASE, [backup_finish_date] datetime, [is_snapshot] bit);

-- sys.objects lists the tables held above
INSERT INTO sys.objects ([object_id], [name], [type]) SELECT rowid, name, 'U' FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%';
