/*
 * Tests K_Instance's monitoring reads and the DashboardAlwaysOnLine availability-group dashboard
 * against the SQL server that StandIn runs. Each test seeds the system, msdb or report tables with
 * StandIn.Sql, calls one library method, and checks the returned DataTable rows or objects and the
 * out message or exception. That server is shared by every test in the run, so seeded rows persist
 * between tests. Where a test needs exact counts it first deletes the tables it reads; otherwise
 * it keeps its rows apart with fresh GUIDs or its own dates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using QuaviTro;
using Xunit;

namespace QuaviTro.Tests
{
    /// <summary>
    /// The monitoring jobs that read a registered instance's system views; the instance is the
    /// stand-in itself, and each test puts in the system rows it reads.
    /// </summary>
    public class InstanceTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own freshly
        /// registered instance from the constructor.
        /// </summary>
        private readonly K_Instance _instance;

        public InstanceTests()
        {
            // Configurer points the library's settings at Adresse and clears its cache; it runs
            // ahead of Instance so the registration that follows starts from those settings.
            StandIn.Configurer();
            // Format "N" gives 32 hex digits without hyphens, and the first 8 make the server name
            // unique per test, e.g. "SRV-MON-3f2a9c1b".
            _instance = StandIn.Instance("SRV-MON-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        }

        /// <summary>
        /// Hyphenated GUID text used as key values, so one test's rows never match another test's
        /// keys.
        /// </summary>
        private static string NouveauGuid() { return Guid.NewGuid().ToString(); }

        [Fact]
        public void HealthFigures_PageLifeExpectancyLastRestartAndClockOffset()
        {
            // Two decoys surround the value under test: a 'Page life expectancy' counter under
            // SQLServer:Locks (7) and another Buffer Manager counter (9). Only 1234 may come back,
            // so the read must filter on both object and counter.
            StandIn.Sql("delete from sys.dm_os_performance_counters; delete from sys.databases;" +
                " insert into sys.dm_os_performance_counters(object_name, counter_name, cntr_value) values ('SQLServer:Buffer Manager', 'Page life expectancy', 1234), ('SQLServer:Buffer Manager', 'Lazy writes/sec', 9), ('SQLServer:Locks', 'Page life expectancy', 7);" +
                " insert into sys.databases(database_id, name, create_date, state) values (1, 'master', '2020-01-01 00:00:00.000', 0), (2, 'tempdb', '2024-06-01 08:30:00.000', 0)");

            DataTable ple = _instance.GetPLE(out string message);
            Assert.Equal(string.Empty, message);
            Assert.Equal(1234L, ple.Rows.Cast<DataRow>().Single()["PLE"]);
            // The expected restart is tempdb's create_date, not master's older 2020 date.
            Assert.Equal(new DateTime(2024, 6, 1, 8, 30, 0), _instance.GetLastRetartDate(out Exception ex));
            // Both clocks run on the same machine, so the offset should stay under 5 seconds; the
            // message is passed as the assertion text so a failure shows it.
            Assert.True(Math.Abs(_instance.GetDecallage(out message).TotalSeconds) < 5, message);
        }

        [Fact]
        public void AgentJobs_FailedRunsOfADay_RunsBetweenTwoDates_AndCategories()
        {
            string job = NouveauGuid(), autre = NouveauGuid();
            // sysjobhistory keeps run_date as yyyymmdd and run_time as hhmmss integers. Job
            // 'Other' fails on 2 March and 'failed before' fails on 29 February, both outside the
            // day under test.
            StandIn.Sql("insert into msdb.dbo.syscategories(category_id, name) values (@c, 'Maintenance');" +
                " insert into msdb.dbo.sysjobs(job_id, name, enabled, category_id) values (@j, 'Backup', 1, @c), (@a, 'Other', 1, @c);" +
                " insert into msdb.dbo.sysjobsteps(job_id, step_id, step_name) values (@j, 1, 'full'), (@a, 1, 'step');" +
                " insert into msdb.dbo.sysjobhistory(job_id, step_id, message, run_status, run_date, run_time, run_duration) values" +
                " (@j, 1, 'failed', 0, 20240301, 93015, 130), (@j, 1, 'ok', 1, 20240301, 103000, 5), (@j, 1, 'failed before', 0, 20240229, 235959, 1), (@a, 1, 'other day', 0, 20240302, 10000, 1)",
                new SqlParameter("j", job), new SqlParameter("a", autre), new SqlParameter("c", 70001));

            // Only the run with run_status 0 dated 2024-03-01 qualifies; the 'ok' run has status
            // 1.
            DataTable echecs = _instance.GetErrorJobHistory(new DateTime(2024, 3, 1), out string message);
            Assert.Equal(string.Empty, message);
            Assert.Equal(new[] { "failed" }, echecs.Rows.Cast<DataRow>().Select(r => r["message"].ToString()));

            var debut = new DateTime(2024, 3, 1);
            // With the flag true, every run in the range comes back. The expected order puts the
            // 10:30:00 run ahead of the 09:30:15 one, so the latest comes first.
            DataTable tous = _instance.GetJobHistory2(out Exception ex, debut, debut.AddDays(1), true);
            Assert.Null(ex);
            Assert.Equal(new[] { "ok", "failed" }, tous.Rows.Cast<DataRow>().Select(r => r["message"].ToString()));
            // With the flag false, only the failed run in the range is kept, as a single row.
            DataRow echec = _instance.GetJobHistory2(out ex, debut, debut.AddDays(1), false).Rows.Cast<DataRow>().Single();
            // Start is 20240301 with 93015, i.e. 09:30:15. Run_duration 130 is read as 1 min 30 s,
            // giving an end of 09:31:45. Both are compared as DateTime.ToString text in the
            // current culture.
            Assert.Equal(new object[] { "Backup", "full", new DateTime(2024, 3, 1, 9, 30, 15).ToString(), new DateTime(2024, 3, 1, 9, 31, 45).ToString() },
                new[] { echec["jobname"], echec["stepname"], echec["startdate"], echec["enddate"] });

            // The category is found by name among all those returned; its id 70001 comes from the
            // seed.
            Assert.Contains("Maintenance", _instance.GetJobCategory(out ex).Rows.Cast<DataRow>().Select(r => r["name"].ToString()));
        }

        [Fact]
        public void DatabaseMailLog_KeepsTheErrorsBetweenTheTwoDates()
        {
            // A year far from other tests' dates keeps this day's mail log rows clear of theirs on
            // the shared server.
            var jour = new DateTime(2031, 1, 10);
            // Event_type 3 rows are errors and 1 is a success. The decoys sit exactly on the end
            // bound and one second before the start.
            StandIn.Sql("insert into msdb.dbo.sysmail_log(log_date, description, event_type) values (@a, 'in', 3), (@b, 'success', 1), (@c, 'end excluded', 3), (@d, 'before', 3)",
                new SqlParameter("a", jour.AddHours(1)), new SqlParameter("b", jour.AddHours(2)), new SqlParameter("c", jour.AddDays(1)), new SqlParameter("d", jour.AddSeconds(-1)));

            // The range behaves as start-inclusive and end-exclusive: only 'in', at jour+1h,
            // qualifies.
            DataTable log = _instance.GetDatabaseMailErrorLog(out Exception ex, jour, jour.AddDays(1));
            Assert.Null(ex);
            DataRow ligne = log.Rows.Cast<DataRow>().Single();
            // Each row also carries a timeline column with the text "Add".
            Assert.Equal(new object[] { "Add", jour.AddHours(1), "in" }, new[] { ligne["timeline"], ligne["LogDate"], ligne["texte"] });
        }

        [Fact]
        public void Backups_ListsDatabasesNeverOrNotRecentlyBackedUp()
        {
            // In sys.databases, state 6 is OFFLINE; 'Offline' is seeded to check that it is left
            // out.
            StandIn.Sql("delete from sys.databases; delete from msdb.dbo.backupset;" +
                " insert into sys.databases(database_id, name, create_date, state) values (1, 'master', null, 0), (2, 'tempdb', null, 0), (5, 'Old', null, 0), (6, 'Fresh', null, 0), (7, 'Never', null, 0), (8, 'Offline', null, 6), (9, 'SnapOnly', null, 0);" +
                " insert into msdb.dbo.backupset(database_name, backup_finish_date, is_snapshot) values ('Old', @old, 0), ('Fresh', @old, 0), ('Fresh', @now, 0), ('SnapOnly', @now, 1)",
                new SqlParameter("old", DateTime.Now.AddDays(-3)), new SqlParameter("now", DateTime.Now.AddHours(-1)));

            // 'Fresh' was backed up an hour ago and is dropped. 'SnapOnly' has only a snapshot
            // backup and 'Old' only one three days old, so both count as not backed up. 'Never'
            // lists first, and with the last flag false master and tempdb stay out.
            DataTable sansSysteme = _instance.GetBackup(out string message, -1, 0, 0, false);
            Assert.True(message == string.Empty, message);
            Assert.Equal(new[] { "Never", "SnapOnly", "Old" }, sansSysteme.Rows.Cast<DataRow>().Select(r => r["DatabaseName"].ToString()));
            // With the flag set, the result has one row more than the three above, so just one of
            // master and tempdb is added.
            Assert.Equal(4, _instance.GetBackup(out message, -1, 0, 0, true).Rows.Count);
        }

        [Fact]
        public void AvailabilityGroup_DashboardReadsStatesNamesAndChanges()
        {
            string groupe = NouveauGuid(), primaire = NouveauGuid(), secondaire = NouveauGuid(), db = NouveauGuid();
            // Parameter h is Adresse, so the primary replica's server name leads the dashboard
            // back to this same server.
            var p = new[] { new SqlParameter("g", groupe), new SqlParameter("p", primaire), new SqlParameter("s", secondaire), new SqlParameter("d", db), new SqlParameter("h", StandIn.Adresse) };
            StandIn.Sql("insert into sys.availability_groups(group_id, name) values (@g, 'AG1');" +
                " insert into sys.dm_hadr_availability_group_states(group_id, primary_replica, synchronization_health_desc) values (@g, @h, 'HEALTHY');" +
                " insert into sys.availability_replicas(group_id, replica_id, replica_server_name, availability_mode) values (@g, @p, @h, 1), (@g, @s, 'SQLB', 0);" +
                " insert into sys.dm_hadr_availability_replica_states(group_id, replica_id, role, operational_state, operational_state_desc, synchronization_health, synchronization_health_desc) values (@g, @p, 1, 2, 'ONLINE', 2, 'HEALTHY'), (@g, @s, 2, null, null, 1, 'PARTIALLY_HEALTHY');" +
                " insert into sys.availability_databases_cluster(group_id, group_database_id, database_name) values (@g, @d, 'Sales');" +
                " insert into sys.dm_hadr_database_replica_states(group_id, group_database_id, replica_id, database_state_desc, synchronization_state_desc) values (@g, @d, @p, 'ONLINE', 'SYNCHRONIZED'), (@g, @d, @s, null, 'SYNCHRONIZING')", p);

            Assert.Contains(groupe, _instance.GetAvalabilityGroup(out Exception ex).Rows.Cast<DataRow>().Select(r => r["groupId"].ToString()));

            // No replica at all: the databases cannot be listed, and that is said
            new DashboardAlwaysOnLine { ListReplica = new List<K_AvailabilityGroupReplica>() }.SetListDatabase(out ex);
            // With no replica to query, the database list cannot be built, and the failure comes
            // back through ex.
            Assert.NotNull(ex);

            // Started from the secondary alone: the primary is asked of it
            var tableau = new DashboardAlwaysOnLine { ListReplica = new List<K_AvailabilityGroupReplica> { new K_AvailabilityGroupReplica { GroupId = groupe, Host = StandIn.Adresse, Login = "sa", Password = "pw" } } };
            // Before SetListReplica runs, the only replica given is taken as the primary.
            Assert.Equal(StandIn.Adresse, tableau.GetPrimaryReplica().Host);
            // The group is read through that replica, replacing the list with the primary at
            // Adresse and the secondary 'SQLB'.
            tableau.SetListReplica(out ex);
            Assert.Null(ex);
            Assert.Equal(StandIn.Adresse, tableau.GetPrimaryReplica().Host);
            Assert.Equal(new[] { "SQLB" }, tableau.GetSecondaryReplicas().Select(r => r.Host));

            // The first refresh fills names, states and tooltips and records no change, since
            // there is nothing earlier to compare against.
            tableau.RefreshInfo(out ex);
            Assert.Null(ex);
            Assert.Equal(new[] { "AG1", "HEALTHY", StandIn.Adresse, "ONLINE", "SQLB", "PARTIALLY_HEALTHY" },
                new[] { tableau.Name, tableau.ToolTipEtat, tableau.R1Name, tableau.R1ToolTipEtat, tableau.R2Name, tableau.R2ToolTipSynchro });
            Assert.EndsWith("ok.png", tableau.Etat);
            Assert.EndsWith("ok.png", tableau.R1Etat);
            // The secondary's PARTIALLY_HEALTHY synchronization maps to ArrowA2.png, while HEALTHY
            // and ONLINE map to ok.png.
            Assert.EndsWith("ArrowA2.png", tableau.R2Synchro);
            Assert.False(tableau.IsSomethingChanged);

            // Renaming the secondary and degrading the group's health gives the next refresh two
            // differences to notice.
            StandIn.Sql("update sys.availability_replicas set replica_server_name = 'SQLC' where replica_id = @s; update sys.dm_hadr_availability_group_states set synchronization_health_desc = 'NOT_HEALTHY' where group_id = @g",
                new SqlParameter("s", secondaire), new SqlParameter("g", groupe));
            tableau.RefreshInfo(out ex);
            Assert.True(tableau.IsSomethingChanged);
            // The tooltip records each change as its new value followed by its old one.
            Assert.Contains("New Value : SQLC       Old Value : SQLB", tableau.SomethingChangedToolTip);
            // A NOT_HEALTHY group state maps to ko.png.
            Assert.EndsWith("ko.png", tableau.Etat);

            // Builds one DashboardAlwaysOnLine per database in the group, here just 'Sales'.
            tableau.SetListDatabase(out ex);
            Assert.Equal(new[] { "Sales" }, tableau.ListDatabase.Select(d => d.Name));
            tableau.RefreshInfoDatabase(out ex);
            DashboardAlwaysOnLine ventes = tableau.ListDatabase.Single();
            // The database row reports the renamed secondary 'SQLC' and takes its SYNCHRONIZING
            // state from the secondary's row.
            Assert.Equal(new[] { "Sales", StandIn.Adresse, "ONLINE", "SQLC", "SYNCHRONIZING" }, new[] { ventes.Name, ventes.R1Name, ventes.R1ToolTipEtat, ventes.R2Name, ventes.R2ToolTipSynchro });
            // A SYNCHRONIZING database maps to ArrowA1.png.
            Assert.EndsWith("ArrowA1.png", ventes.R2Synchro);
        }

        [Fact]
        public void LiveProcedureProfiler_GivesTheFiguresPerProcedure_WithItsPlanHandle()
        {
            // Values go in column order: database, object, plan handle, then six figures. The two
            // h1 rows for usp_Order add up: 10+1=11, 20+2=22, 3+1=4, 4+1=5, 5+1=6, 6+1=7. A CPU of
            // 3000000000 exceeds Int32.MaxValue, so Cpu must be held as a long.
            StandIn.Sql("delete from sys.dm_exec_procedure_stats; insert into sys.databases(database_id, name) values (71, 'Shop'); insert into sys.objects(object_id, name, type) values (9001, 'usp_Order', 'P');" +
                " insert into sys.dm_exec_procedure_stats values (71, 9001, @h1, 10, 20, 3, 4, 5, 6), (71, 9001, @h1, 1, 2, 1, 1, 1, 1), (71, 9001, @h2, 3000000000, 0, 1, 0, 0, 0), (32767, 1, @h1, 1, 1, 1, 1, 1, 1)",
                new SqlParameter("h1", new byte[] { 0x05, 0x00, 0xAB }), new SqlParameter("h2", new byte[] { 0x06 }));

            List<KankuruChart.SPProfiler2> lignes = _instance.GetLiveSPProfiler2(out Exception ex);
            Assert.Null(ex);
            // The plan handle comes back as "0x" followed by uppercase hex of its bytes.
            KankuruChart.SPProfiler2 premier = lignes.Single(l => l.PlanHandle == "0x0500AB");
            Assert.Equal(new object[] { "Shop", "usp_Order", 71, 9001, 11L, 22L, 4L, 5L, 6L, 7L },
                new object[] { premier.DbName, premier.ObjectName, premier.DatabaseId, premier.ObjectId, premier.Cpu, premier.ElapsedTime, premier.ExecutionCount, premier.LogicalRead, premier.PhysicalRead, premier.LogicalWrite });
            Assert.Equal(3000000000L, lignes.Single(l => l.PlanHandle == "0x06").Cpu);
            // The procedure yields one row per plan handle; the row for database 32767 does not
            // come back.
            Assert.Equal(2, lignes.Count);
        }

        [Fact]
        public void ReportServer_ListsItsReports()
        {
            StandIn.Sql("insert into Catalog(ItemID, Path, Name, Type) values (@a, '/Sales/Monthly', 'Monthly', 2), (@b, '/Sales', 'Sales', 1), (@c, '/Sales/Daily', 'Daily', 2)",
                new SqlParameter("a", NouveauGuid()), new SqlParameter("b", NouveauGuid()), new SqlParameter("c", NouveauGuid()));
            // The report reader is built from the registered instance and the database name
            // "ReportServer".
            DataTable rapports = new K_SSRSDb(_instance, "ReportServer").GetListeRapport(out Exception ex);
            Assert.Null(ex);
            // Only Type 2 items come back, ordered by path; the '/Sales' folder of Type 1 is left
            // out.
            Assert.Equal(new[] { "/Sales/Daily", "/Sales/Monthly" }, rapports.Rows.Cast<DataRow>().Select(r => r["path"].ToString()));
        }
    }
}
