using System;
using System.Data;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Lectures SMO au niveau d'une base : chaque requête tourne dans la base reçue, par
    /// Database.ExecuteWithResults.
    /// </summary>
    public static class KDatabase
    {
        /// <summary>
        /// Pages of this database held in the buffer pool, per object and index, largest first.
        /// Pages are 8 KB, so buffer_mb is buffer_pages * 8 / 1024.
        /// </summary>
        public static DataTable GetBufferStats(Database db)
        {
            string maRequete = @"SELECT s.name AS schemaname
    , o.name AS tablename
    , i.name AS indexname
    , COUNT_BIG(*) AS buffer_pages
    , COUNT_BIG(*) * 8 / 1024 AS buffer_mb
FROM sys.dm_os_buffer_descriptors b
    INNER JOIN sys.allocation_units a ON b.allocation_unit_id = a.allocation_unit_id
    INNER JOIN sys.partitions p ON (a.type IN (1, 3) AND a.container_id = p.hobt_id)
        OR (a.type = 2 AND a.container_id = p.partition_id)
    INNER JOIN sys.objects o ON p.object_id = o.object_id
    INNER JOIN sys.schemas s ON o.schema_id = s.schema_id
    LEFT OUTER JOIN sys.indexes i ON p.object_id = i.object_id AND p.index_id = i.index_id
WHERE b.database_id = DB_ID()
    AND o.is_ms_shipped = 0
GROUP BY s.name, o.name, i.name
ORDER BY buffer_pages DESC";

            return db.ExecuteWithResults(maRequete).Tables[0];
        }

        /// <summary>
        /// Pairs of indexes of one table with the same key columns in the same order, each pair
        /// once. Included columns are not compared.
        /// </summary>
        public static DataTable GetDuplicatedIndex(Database db)
        {
            if (db == null)
                return new DataTable();

            string maRequete = @"WITH cles AS (
    SELECT i.object_id
        , i.index_id
        , i.name
        , STUFF((SELECT ', ' + QUOTENAME(c.name)
                FROM sys.index_columns ic
                    INNER JOIN sys.columns c ON ic.object_id = c.object_id AND ic.column_id = c.column_id
                WHERE ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0
                ORDER BY ic.key_ordinal
                FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, '') AS colonnes
    FROM sys.indexes i
        INNER JOIN sys.objects o ON i.object_id = o.object_id
    WHERE i.index_id > 0
        AND o.is_ms_shipped = 0)
SELECT SCHEMA_NAME(o.schema_id) AS schemaname
    , o.name AS tablename
    , k1.name AS indexname
    , k2.name AS duplicatedindexname
    , k1.colonnes AS columns
FROM cles k1
    INNER JOIN cles k2 ON k1.object_id = k2.object_id AND k1.colonnes = k2.colonnes AND k1.index_id < k2.index_id
    INNER JOIN sys.objects o ON k1.object_id = o.object_id
ORDER BY schemaname, tablename, indexname";

            return db.ExecuteWithResults(maRequete).Tables[0];
        }

        /// <summary>
        /// Whether the database is a distribution database. Any failure reads as false.
        /// </summary>
        public static bool IsDistributor(Database db)
        {
            try
            {
                DataTable maTable = db.ExecuteWithResults("SELECT is_distributor FROM sys.databases WHERE database_id = DB_ID()").Tables[0];
                return maTable.Rows.Count == 1 && Convert.ToBoolean(maTable.Rows[0]["is_distributor"]);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The database's part in replication, one row per publication or subscription it holds,
        /// read from its own replication tables. The columns are the same for every database, so
        /// the caller can merge them; a database outside replication gives no row.
        /// </summary>
        public static DataTable GetReplicationDetails(Database db)
        {
            // Deferred name resolution: a table read inside an IF that is false is never resolved.
            string maRequete = @"DECLARE @replication TABLE (role nvarchar(20), publisher nvarchar(256), publisher_db nvarchar(256), publication nvarchar(256), description nvarchar(512))

IF OBJECT_ID(N'dbo.syspublications') IS NOT NULL
    INSERT INTO @replication SELECT N'Publication', @@SERVERNAME, DB_NAME(), name, description FROM dbo.syspublications

IF OBJECT_ID(N'dbo.MSreplication_subscriptions') IS NOT NULL
    INSERT INTO @replication SELECT N'Subscription', publisher, publisher_db, publication, NULL FROM dbo.MSreplication_subscriptions

-- Merge: the publisher and its subscribers both hold the publication, told apart by its publisher
IF OBJECT_ID(N'dbo.sysmergepublications') IS NOT NULL
    INSERT INTO @replication SELECT CASE WHEN publisher = @@SERVERNAME AND publisher_db = DB_NAME() THEN N'Publication' ELSE N'Subscription' END
        , publisher, publisher_db, name, description FROM dbo.sysmergepublications

IF OBJECT_ID(N'dbo.MSpublications') IS NOT NULL
    INSERT INTO @replication SELECT N'Distribution', CAST(publisher_id AS nvarchar(256)), publisher_db, publication, description FROM dbo.MSpublications

SELECT DB_NAME() AS databasename, role, publisher, publisher_db, publication, description FROM @replication";

            return db.ExecuteWithResults(maRequete).Tables[0];
        }

        /// <summary>
        /// Distribution agent history between the two dates, read in the distribution database.
        /// </summary>
        public static DataTable GetReplicationLatencyStats(Database db, DateTime debut, DateTime fin)
        {
            if (db == null)
                return new DataTable();

            string maRequete = string.Format(@"SELECT a.name AS agent
    , a.publisher_db
    , a.publication
    , a.subscriber_db
    , h.time
    , h.delivery_latency
    , h.delivered_transactions
    , h.delivered_commands
    , h.delivery_rate
    , h.comments
FROM dbo.MSdistribution_history h
    INNER JOIN dbo.MSdistribution_agents a ON h.agent_id = a.id
WHERE h.time BETWEEN '{0}' AND '{1}'
ORDER BY h.time", DateSql(debut), DateSql(fin));

            return db.ExecuteWithResults(maRequete).Tables[0];
        }

        /// <summary>
        /// Replication errors logged in the distribution database since that date, newest first.
        /// </summary>
        public static DataTable GetReplicationErrorLog(Database db, DateTime depuis)
        {
            string maRequete = string.Format(@"SELECT time
    , source_name
    , error_code
    , error_text
FROM dbo.MSrepl_errors
WHERE time >= '{0}'
ORDER BY time DESC", DateSql(depuis));

            return db.ExecuteWithResults(maRequete).Tables[0];
        }

        /// <summary>
        /// ISO 8601 text, read the same way whatever the session's language and date format.
        /// </summary>
        private static string DateSql(DateTime date)
        {
            return date.ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
