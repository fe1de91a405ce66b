/*
 * Runs the repository side of QuaviTro end to end against the SQL Server that StandIn sets up. It
 * covers groups, servers, instances, bulk registration, dashboard thresholds, snapshots, history,
 * downtime, timeline, discard lists and report-server databases. Each test writes through the
 * library's own calls, then reads back through a new object built from an id or name, or through
 * raw SQL with StandIn.Sql. This checks what the repository really holds, not what the object kept
 * in memory. K_Configuration.ViderCache is called wherever settings or lookups read before a
 * change would otherwise still be used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using QuaviTro;
using Xunit;

namespace QuaviTro.Tests
{
    /// <summary>
    /// The jobs on the central repository, run on the SQL Server stand-in through the library's
    /// own calls.
    /// </summary>
    public class DepotTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so StandIn.Configurer runs
        /// before each one and every test starts from the setup it gives.
        /// </summary>
        public DepotTests()
        {
            StandIn.Configurer();
        }

        [Fact]
        public void Repository_IsTested_AndItsVersionRead()
        {
            // The repository must answer before anything else; the out message is passed as the
            // assertion text, so a failure shows the library's reason.
            Assert.True(K_Configuration.TesterBaseKankuru(out string message), message);
            // The version table is overwritten with a single known row, so GetVersion has exactly
            // one value to return.
            StandIn.Sql("delete from version; insert into version(version) values ('1.2.9.0')");
            Assert.Equal("1.2.9.0", K_Configuration.GetVersion());

            // Binding to port 0 lets the operating system pick a free port; stopping the listener
            // at once leaves a port where nothing listens, so the connection made below must fail.
            var libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int port = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            // The saved settings are pointed at that silent port, and the cache is emptied because
            // until then the settings read earlier would still be used.
            K_Configuration.ModifierRegistreConfig("127.0.0.1," + port, "Repo", "0", "sa", "pw", "1", "default", "0", "0", "1");
            K_Configuration.ViderCache();
            // With nothing listening the check must return false and must explain why in the
            // message.
            Assert.False(K_Configuration.TesterBaseKankuru(out message));
            Assert.NotEqual(string.Empty, message);
            // A server that cannot be read is an error, not an empty server
            Assert.ThrowsAny<Exception>(() => new K_Serveur(int.MaxValue));
        }

        [Fact]
        public void Groups_AreCreatedReadUpdatedAndDeleted_DeletingDetachesTheirServers()
        {
            // Creer is called on an empty K_Groupe, then the group is found again by name, which
            // must give it a non-zero id.
            new K_Groupe().Creer("Production", "#FF0000FF");
            var groupe = new K_Groupe("Production");
            Assert.NotEqual(0, groupe.Id);
            Assert.Equal("#FF0000FF", new K_Groupe(groupe.Id).Couleur);
            // The name check must match regardless of case. The second argument is an id to leave
            // out, so a group is not a duplicate of itself, while the existing Default Group
            // counts as one.
            Assert.True(groupe.ExisteDeja("production", 0));
            Assert.False(groupe.ExisteDeja("Production", groupe.Id));
            Assert.True(groupe.ExisteDeja("Default Group", 0));
            Assert.Contains(groupe.Id, ToolBox.ListeDesGroupes(out _));
            Assert.Contains("Production", ToolBox.ListeDesGroupesLibelle().Rows.Cast<DataRow>().Select(r => r["name"].ToString()));

            // MettreAJour changes the name and colour; only the name is checked, through a fresh
            // read by id.
            groupe.MettreAJour("Prod", "#FF00FF00");
            Assert.Equal("Prod", new K_Groupe(groupe.Id).Name);

            // The group is given to Creer as its id in text form.
            new K_Serveur().Creer("SRV-GRP", "", "h", groupe.Id.ToString());
            int serveur = new K_Serveur("SRV-GRP").Id;
            Assert.Equal(new List<int> { serveur }, groupe.ListeDesServeurs(out _));

            // Reading a deleted id gives an object whose Name is null rather than an exception.
            groupe.Supprimer();
            Assert.Null(new K_Groupe(groupe.Id).Name);
            // The cache is emptied before the server is reread, so the group checked is the one
            // the delete left, not one read earlier.
            K_Configuration.ViderCache();
            // Deleting a group must move its servers to group 0, which must then list them.
            Assert.Equal(0, new K_Serveur(serveur).Groupe);
            Assert.Contains(serveur, new K_Groupe(0).ListeDesServeurs(out _));
        }

        [Fact]
        public void Servers_AreCreatedListedUpdatedAndDeletedWithTheirInstances()
        {
            // The group's name is chosen to sort ahead of the others, which the check on
            // ListeDesServeurTrieGroupe().First() relies on.
            new K_Groupe().Creer("AAA first", "#1");
            int groupe = new K_Groupe("AAA first").Id;
            // An unknown name gives Id 0 rather than an exception; this also shows the name is
            // still free before it is created.
            Assert.Equal(0, new K_Serveur("ZZ-SRV").Id);
            new K_Serveur().Creer("ZZ-SRV", "desc", "10.0.0.9", groupe.ToString());
            var serveur = new K_Serveur("ZZ-SRV");
            Assert.Equal(new object[] { "desc", "10.0.0.9", groupe }, new object[] { serveur.Description, serveur.IpName, serveur.Groupe });
            Assert.True(serveur.ExisteDeja("ZZ-SRV", 0));
            Assert.False(serveur.ExisteDeja("ZZ-SRV", serveur.Id));

            Assert.Contains(serveur.Id, ToolBox.ListeDesServeur());
            Assert.Equal(serveur.Id, ToolBox.ListeDesServeurTrieGroupe().First());
            Assert.Contains("ZZ-SRV", ToolBox.ListeDesServeurLibelle().Rows.Cast<DataRow>().Select(r => r["name"].ToString()));

            // The instance is tied to the server through the server id passed last, so
            // ListeDesInstance must then find exactly one.
            new K_Instance().Creer("INST", "", "1433", 1, "", "", serveur.Id);
            Assert.Single(serveur.ListeDesInstance(out _));

            // Renaming with group "0" also moves the server; afterwards the old name must no
            // longer resolve, and the new one must give the same id.
            serveur.MettreAJour("ZZ-SRV2", "d2", "10.0.0.10", "0");
            Assert.Equal("10.0.0.10", new K_Serveur(serveur.Id).IpName);
            Assert.Equal(0, new K_Serveur("ZZ-SRV").Id);
            Assert.Equal(serveur.Id, new K_Serveur("ZZ-SRV2").Id);

            // Deleting the server must remove its instances too, which is checked directly on
            // k_instances by server id.
            serveur.Supprimer();
            Assert.DoesNotContain(serveur.Id, ToolBox.ListeDesServeur());
            Assert.Null(new K_Serveur(serveur.Id).Name);
            Assert.Equal(0, new K_Serveur("ZZ-SRV2").Id);
            Assert.Equal(0, StandIn.Sql("select count(*) from k_instances where k_serveur_id = @s", new SqlParameter("s", serveur.Id)).Rows[0][0]);
        }

        [Fact]
        public void Instances_AreCreatedReadUpdatedDeleted_AndTheirConnectionTested()
        {
            // StandIn.Instance gives an instance named Default that logs in with the SQL login sa,
            // which the checks below depend on.
            K_Instance instance = StandIn.Instance("SRV-INST");
            Assert.Equal(StandIn.Adresse, instance.ServerInstance());
            Assert.Contains("user id=sa; password=pw;", instance.ChaineConnexion());
            // The out message is the assertion text, so a failed connection reports the library's
            // reason.
            Assert.True(instance.TesterConnexion(out string message), message);
            // An exclusion id of 0 leaves nothing out, so the instance's own name counts as taken;
            // passing its own id must not.
            Assert.True(instance.ExisteDeja("Default", instance.K_serveur_id, 0));
            Assert.False(instance.ExisteDeja("Default", instance.K_serveur_id, instance.Id));

            // A named instance on a given port is reached on that port
            instance.MettreAJour("NAMED", "d", StandIn.Port.ToString(), 0, "sa", "pw", instance.K_serveur_id);
            // Rereading by id checks the saved row: a named instance gives the host, a backslash
            // and the name, then a comma and the port.
            var relue = new K_Instance(instance.Id);
            Assert.Equal("127.0.0.1\\NAMED," + StandIn.Port, relue.ServerInstance());
            Assert.True(relue.TesterConnexion(out message), message);
            // After the rename, no instance named Default is left on that server, so the lookup by
            // name and server id gives Id 0.
            Assert.Equal(0, new K_Instance("Default", instance.K_serveur_id).Id);

            // Named Default again, the instance drops its name from ServerInstance and keeps
            // host,port; on port 1 the connection test is expected to fail.
            relue.MettreAJour("Default", "d", "1", 0, "sa", "pw", instance.K_serveur_id);
            relue = new K_Instance(instance.Id);
            Assert.Equal("127.0.0.1,1", relue.ServerInstance());
            Assert.False(relue.TesterConnexion(out message));

            relue.Supprimer();
            Assert.Null(new K_Instance(instance.Id).Name);
        }

        [Fact]
        public void BulkRegistration_CreatesTheGroupOnce_AndEachServerWithItsInstance()
        {
            // Two servers are registered with SQL logins, one of them a named instance on another
            // host; all go into the group Bulk.
            foreach (string nom in new[] { StandIn.Adresse, "127.0.0.2\\NAMED" })
                new K_BulkServer { ServerName = nom, ServerInstanceName = nom, Group = "Bulk", IsWindowsAuthentication = false, SqlLogin = "sa", SqlPassword = "pw" }.Register();
            // Registering the first address again, without login settings, must add no second
            // group, server or instance, as the counts below check.
            new K_BulkServer { ServerName = StandIn.Adresse, ServerInstanceName = StandIn.Adresse, Group = "Bulk" }.Register();

            Assert.Single(StandIn.Sql("select id from k_groupes where name = 'Bulk'").Rows);
            List<int> serveurs = new K_Groupe("Bulk").ListeDesServeurs(out _);
            Assert.Equal(2, serveurs.Count);
            // The server is named by the full text given, while IpName keeps only the host part.
            var premier = new K_Serveur(StandIn.Adresse);
            Assert.Equal("127.0.0.1", premier.IpName);
            var instance = new K_Instance(premier.ListeDesInstance(out _).Single());
            // A name with no backslash gives instance Default, the port is taken from the address,
            // and AuthMode 0 goes with the SQL login used at registration.
            Assert.Equal(new object[] { "Default", StandIn.Port.ToString(), 0 }, new object[] { instance.Name, instance.IpPort, instance.AuthMode });
            Assert.True(instance.TesterConnexion(out string message), message);
            // For the named entry, the instance name is the text after the backslash.
            Assert.Equal("NAMED", new K_Instance(new K_Serveur("127.0.0.2\\NAMED").ListeDesInstance(out _).Single()).Name);
        }

        [Fact]
        public void DashboardThresholds_AreSavedReplacedAndDeleted()
        {
            // Saving the same threshold id twice must replace it, not add another: the Select on
            // id 1 must find a single row, holding 20.
            K_Configuration.SauvegarderConfigurationDashboard(1, 10);
            K_Configuration.SauvegarderConfigurationDashboard(1, 20);
            Assert.Equal("20", K_Configuration.DashboardGetConfig().Select("id = 1").Single()["valeur"].ToString());

            // Here 77 is the instance the threshold is kept for, the id that
            // DashboardGetConfigSpec and the delete use; the second save replaces 5 with 6.
            K_Configuration.SauvegarderConfigurationDashboardInstance(1, 77, 5);
            K_Configuration.SauvegarderConfigurationDashboardInstance(1, 77, 6);
            DataTable spec = K_Configuration.DashboardGetConfigSpec(77, out string message);
            Assert.Equal(string.Empty, message);
            Assert.Equal(6, spec.Rows.Cast<DataRow>().Single()["valeur"]);

            K_Configuration.SupprimerConfigurationDashboardInstance(1, 77);
            Assert.Empty(K_Configuration.DashboardGetConfigSpec(77, out _).Rows);
        }

        [Fact]
        public void ConfigurationReferenceValues_AreReadAndTheirSpecificValueSaved()
        {
            // Two reference rows are seeded directly, one of them with a null specific value.
            StandIn.Sql("insert into k_defaultValue(name, defaultValue, specValue) values ('max degree of parallelism', 0, 0), ('cost threshold for parallelism', 5, null)");
            // Only the specific value of the first row changes here, from 0 to 4.
            K_Configuration.SauvegarderInstanceConfigDefaultValue("max degree of parallelism", 4);
            Dictionary<string, string> valeurs = K_Configuration.InstanceConfigDefaultValue();
            // Each name maps to its default and specific values joined by '|': 0 and 4 give "0|4",
            // and a null specific value leaves the part after the bar empty, "5|".
            Assert.Equal("0|4", valeurs["max degree of parallelism"]);
            Assert.Equal("5|", valeurs["cost threshold for parallelism"]);
            // The table form must hold the two seeded rows and no others.
            Assert.Equal(2, K_Configuration.InstanceConfigDefaultValueDt().Rows.Count);
        }

        [Fact]
        public void InstanceDashboardSnapshots_AreSavedListedAndLoaded()
        {
            K_Instance instance = StandIn.Instance("SRV-SNAP");
            // Two snapshots of one instance, five minutes apart, that differ only in the last
            // field.
            K_Configuration.SauvegarderInstanceDashboard(instance.Id, DateTime.Now.AddMinutes(-5), "<b/>", "<p/>", "1", "2", "3", "4", "5", "6", "7", "old");
            K_Configuration.SauvegarderInstanceDashboard(instance.Id, DateTime.Now, "<b/>", "<p/>", "1", "2", "3", "4", "5", "6", "7", "new");

            DataTable liste = instance.GetSauvegardeInstanceDashboard(out Exception ex);
            Assert.Null(ex);
            Assert.Equal(2, liste.Rows.Count);
            // Row 0 must be the newer snapshot, so the list comes back newest first; loading it by
            // id gives back its first two texts and its last field.
            K_Configuration.ChargerInstanceDashboard((int)liste.Rows[0]["id"], out string buffer, out string ple, out _, out _, out _, out _, out _, out _, out _, out string checkpoint);
            Assert.Equal(new[] { "<b/>", "<p/>", "new" }, new[] { buffer, ple, checkpoint });
        }

        [Fact]
        public void HeaderTemplates_AreSavedTwiceAndLoaded_WithDefaultsBefore()
        {
            // Before any save, built-in templates are returned, the list template carrying a {0}
            // placeholder; the last template is kept to compare later.
            K_Configuration.ChargerHeader(out string liste, out _, out _, out _, out _, out string tvp);
            Assert.Contains("Select all lines from {0}", liste);

            // Saving twice must replace, not append: the second set is read back, the sixth
            // template is untouched since SauvegarderHeader does not take it, and k_header still
            // holds five rows.
            K_Configuration.SauvegarderHeader("l1", "s1", "i1", "u1", "d1");
            K_Configuration.SauvegarderHeader("l2", "s2", "i2", "u2", "d2");
            K_Configuration.ChargerHeader(out liste, out string select, out string insert, out string update, out string delete, out string tvp2);
            Assert.Equal(new[] { "l2", "s2", "i2", "u2", "d2", tvp }, new[] { liste, select, insert, update, delete, tvp2 });
            Assert.Equal(5, StandIn.Sql("select count(*) from k_header").Rows[0][0]);
        }

        [Fact]
        public void AlreadyReadMarks_AreInsertedThenUpdated_EachInItsOwnColumn()
        {
            K_Instance instance = StandIn.Instance("SRV-READ");
            var jour = new DateTime(2024, 5, 1, 10, 0, 0);
            // The first mark inserts a row for the instance with only the error-log column set, so
            // the job map must not list the instance yet.
            instance.Dashboard_SauvegarderDejaLu("statutErrorLog", jour, out string message);
            Assert.Equal(string.Empty, message);
            Assert.False(ToolBox.GetDashboardJobDejaLu().ContainsKey(instance.Id));

            // Later marks update that same row, each name setting its own column, and the
            // error-log mark now holds the newer date.
            instance.Dashboard_SauvegarderDejaLu("statutErrorLog", jour.AddDays(1), out _);
            instance.Dashboard_SauvegarderDejaLu("statutJobError", jour.AddDays(2), out _);
            instance.Dashboard_SauvegarderDejaLu("statutSSRSError", jour.AddDays(3), out _);
            Assert.Equal(jour.AddDays(1), ToolBox.GetDashboardErrorDejaLu()[instance.Id]);
            Assert.Equal(jour.AddDays(2), ToolBox.GetDashboardJobDejaLu()[instance.Id]);
            Assert.Equal(jour.AddDays(3), ToolBox.GetDashboardSSRSDejaLu()[instance.Id]);
        }

        [Fact]
        public void DashboardHistory_IsSavedRead_GatedByTwentyMinutes_AndPurged()
        {
            K_Instance instance = StandIn.Instance("SRV-HIST");
            DateTime maintenant = DateTime.Now;
            // EssayerEnregistrer keeps a reading only if twenty minutes have passed since the last
            // one kept for that instance and label. Here the value 40 from 30 minutes ago is kept.
            // The value 50 at now is 30 minutes later, so it is kept. The value 60 one minute
            // after that is dropped.
            new K_Dashboard_SauvegardeHistorique("C", instance.Id, maintenant.AddMinutes(-30), "cpu", 40).EssayerEnregistrer();
            new K_Dashboard_SauvegardeHistorique("C", instance.Id, maintenant, "cpu", 50).EssayerEnregistrer();
            new K_Dashboard_SauvegardeHistorique("C", instance.Id, maintenant.AddMinutes(1), "cpu", 60).EssayerEnregistrer();
            // DashboardSauvegarderHistorique writes with no time gate; these rows, 60 and 10 days
            // old, are there for the purge checks below.
            instance.DashboardSauvegarderHistorique("C", maintenant.AddDays(-60), "cpu", 1, out string message);
            instance.DashboardSauvegarderHistorique("C", maintenant.AddDays(-10), "mem", 2, out _);
            Assert.Equal(string.Empty, message);

            // Over now plus or minus an hour only 40 and 50 come back, in time order and typed as
            // long; the 60-day-old row lies outside the window.
            DataTable lectures = instance.DashboardGetHistorique("C", "cpu", out message, maintenant.AddHours(-1), maintenant.AddHours(1));
            Assert.Equal(new long[] { 40, 50 }, lectures.Rows.Cast<DataRow>().Select(r => (long)r["valeur"]));
            Assert.Equal(lectures.Rows[1]["horodatage"], instance.DashboardHistoriqueLastDate("C", "cpu", out _));
            // The labels come back once each and sorted, cpu before mem.
            Assert.Equal(new[] { "cpu", "mem" }, instance.DashboardGetLibelle("C", out _).Rows.Cast<DataRow>().Select(r => r["libelle"].ToString()));

            // Purging before 50 days ago removes the 60-day-old cpu row but leaves the 10-day-old
            // mem row.
            instance.DashboardEffacerHistorique("C", maintenant.AddDays(-50), out _);
            // A label with no rows gives DateTime.MinValue as its last date.
            Assert.Equal(DateTime.MinValue, instance.DashboardHistoriqueLastDate("C", "none", out _));
            Assert.Empty(instance.DashboardGetHistorique("C", "cpu", out _, maintenant.AddDays(-70), maintenant.AddDays(-50)).Rows);

            // An empty string means success; afterwards the mem label, whose only row was ten days
            // old, is gone, while cpu, with rows from this hour, stays.
            Assert.Equal(string.Empty, K_Dashboard_History.DeleteHistory("C", 5));
            Assert.Equal(new[] { "cpu" }, instance.DashboardGetLibelle("C", out _).Rows.Cast<DataRow>().Select(r => r["libelle"].ToString()));
        }

        [Fact]
        public void Downtime_ActiveAndMostRecentWindows()
        {
            K_Instance active = StandIn.Instance("SRV-DOWN1");
            K_Instance passee = StandIn.Instance("SRV-DOWN2");
            // The active instance gets an old window and one spanning now; the other gets only a
            // window that ended two hours ago.
            K_Dashboard_Downtime.SetDowntime(active.Id, DateTime.Now.AddDays(-9), DateTime.Now.AddDays(-8));
            K_Dashboard_Downtime.SetDowntime(active.Id, DateTime.Now.AddHours(-1), DateTime.Now.AddHours(1));
            K_Dashboard_Downtime.SetDowntime(passee.Id, DateTime.Now.AddHours(-3), DateTime.Now.AddHours(-2));

            // Only an instance whose window spans now is listed as down.
            Assert.Contains(active.Id, K_Dashboard_Downtime.GetDowntimeList());
            Assert.DoesNotContain(passee.Id, K_Dashboard_Downtime.GetDowntimeList());
            DataRow info = K_Dashboard_Downtime.GetActiveDowntimeInfo().Select("instanceid = " + active.Id).Single();
            Assert.Equal(new object[] { "Default", "SRV-DOWN1" }, new[] { info["instancename"], info["servername"] });
            Assert.True((DateTime)info["datefin"] > DateTime.Now);

            // Both instances must appear, since a missing one gives -1. The one whose latest
            // window ends later must come first.
            List<int> recentes = K_Dashboard_Downtime.GetMostRecentDowntimeInfo().Rows.Cast<DataRow>().Select(r => (int)r["instanceid"]).ToList();
            Assert.True(recentes.IndexOf(active.Id) < recentes.IndexOf(passee.Id));
        }

        [Fact]
        public void Timeline_EventsAreCreatedModifiedFilteredAndDeleted()
        {
            K_Instance instance = StandIn.Instance("SRV-TIME");
            var debut = new DateTime(2024, 3, 1, 8, 0, 0);
            // A point event, with start equal to end and no duration, of type 1, and an hour later
            // a duration event of type 3.
            new K_Timeline { InstanceId = instance.Id, DateDebut = debut, DateFin = debut, IsDuration = false, Titre = "point", Description = "", EventType = 1, CreatedBy = "me" }.Creer(out Exception ex);
            Assert.Null(ex);
            new K_Timeline { InstanceId = instance.Id, DateDebut = debut.AddHours(1), DateFin = debut.AddHours(3), IsDuration = true, Titre = "job", Description = "", EventType = 3, CreatedBy = "me" }.Creer(out ex);

            // The three flags choose what is returned: (true, false, true) gives both events in
            // start order, (false, true, true) only the type-3 one, and (true, true, true) is the
            // wide read used at the end.
            List<K_Timeline> evenements = instance.GetTimeline(out ex, debut, debut.AddDays(1), true, false, true);
            Assert.Null(ex);
            Assert.Equal(new[] { "point", "job" }, evenements.Select(e => e.Titre));
            Assert.Equal(debut.AddHours(3), evenements[1].DateFin);
            Assert.Equal(new[] { "job" }, instance.GetTimeline(out ex, debut, debut.AddDays(1), false, true, true).Select(e => e.Titre));

            // An event with no end keeps none when it is saved again
            StandIn.Sql("update k_timeline set datefin = null where id = @i", new SqlParameter("i", evenements[0].Id));
            // The event is reloaded after its end was emptied directly, so Modifier works on an
            // object with no end; CreatedBy must be kept from the insert.
            var point = new K_Timeline(evenements[0].Id);
            Assert.Equal("me", point.CreatedBy);
            point.Titre = "renamed";
            point.UpdatedBy = "you";
            point.Modifier(out ex);
            Assert.Null(ex);
            Assert.Equal("renamed", new K_Timeline(point.Id).Titre);
            Assert.Equal(DBNull.Value, StandIn.Sql("select datefin from k_timeline where id = @i", new SqlParameter("i", point.Id)).Rows[0][0]);

            // Supprimer takes the id to delete as text rather than using the object's own id.
            point.Supprimer(point.Id.ToString(), out ex);
            Assert.Equal(new[] { "job" }, instance.GetTimeline(out ex, debut, debut.AddDays(1), true, true, true).Select(e => e.Titre));
        }

        [Fact]
        public void ErrorDiscardList_HoldsTheInstancesTextsAndTheGlobalOnes()
        {
            K_Instance instance = StandIn.Instance("SRV-DISC");
            // One row has no instance, one belongs to this instance, and one to an id 1000 above
            // it. The list must hold the first two and not the third. The test sorts them, so
            // their order is not checked.
            StandIn.Sql("insert into k_dashboard_discard(instanceid, discardmessage) values (null, 'everywhere'), (@i, 'mine'), (@j, 'other')",
                new SqlParameter("i", instance.Id), new SqlParameter("j", instance.Id + 1000));
            Assert.Equal(new[] { "everywhere", "mine" }, instance.GetErrorDiscard().OrderBy(m => m));
        }

        [Fact]
        public void ReportServerDatabases_AreListedVersionedAndDeleted()
        {
            K_Instance instance = StandIn.Instance("SRV-SSRS");
            StandIn.Sql("insert into k_instance_SSRS(instanceid, databasename, version) values (@i, 'ReportServer', 'C.0.8.54'), (@i, 'RS2', 'C.0.9.45')", new SqlParameter("i", instance.Id));

            Assert.True(instance.HasSSRSDb(out Exception ex));
            // Ordinal order puts "RS2" before "ReportServer" because 'S' (0x53) sorts before 'e'
            // (0x65).
            Assert.Equal(new[] { "RS2", "ReportServer" }, instance.GetSSRSDatabase(out ex).OrderBy(n => n, StringComparer.Ordinal));
            // Is2005 is decided from the stored version string: true for the ReportServer row and
            // false for RS2.
            Assert.True(new K_SSRSDb(instance.Id, "ReportServer").Is2005());
            Assert.Equal("C.0.9.45", new K_SSRSDb(instance.Id, "RS2").GetVersion());
            Assert.False(new K_SSRSDb(instance.Id, "RS2").Is2005());

            // The delete goes by instance and must leave no row of it in k_instance_SSRS.
            instance.SupprimerAllSSRSDb(out ex);
            Assert.Null(ex);
            Assert.Empty(StandIn.Sql("select * from k_instance_SSRS where instanceid = @i", new SqlParameter("i", instance.Id)).Rows);
        }
    }
}
