/*
 * Runs the parts of QuaviTro that need no database server. These are the registry settings and
 * their cache, migration from an old XML file, encryption, query reformatting and name extraction,
 * job timing, bulk-server name splitting, script joining, the error log and saved update builds.
 * Settings are written with ModifierRegistreConfig and read back only after ViderCache, because
 * reads are served from the cache until it is emptied. File tests run in a temporary current
 * directory, so the library's relative paths land there and are removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Microsoft.Win32;
using QuaviTro;
using Xunit;

// The registry, the current directory and MemoryCache.Default are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaviTro.Tests
{
    /// <summary>
    /// The jobs that run without a server: settings, parsing, scripting helpers, crypto, logs.
    /// </summary>
    public class HorsServeurTests
    {
        /// <summary>
        /// Only the instance, auth mode and auto-start change between callers; the cache is emptied
        /// so the next read sees what was just written.
        /// </summary>
        private static void EcrireConfig(string instance, string authmode, string autoStart)
        {
            K_Configuration.ModifierRegistreConfig(instance, "Repo", authmode, "sa", "pw", "1", "dark", autoStart, "0", "1");
            K_Configuration.ViderCache();
        }

        [Fact]
        public void Settings_SavedInRegistry_AreReadBackAfterTheCacheIsEmptied()
        {
            EcrireConfig("SRV\\SQL1", "0", "1");

            // The out values come in the same order as ModifierRegistreConfig's arguments, so the
            // two lists line up one to one.
            K_Configuration.GetRegistreConfig(out var instance, out var catalog, out var authMode, out var uid, out var psw, out var autoUpdate, out var theme, out var autoStart, out var autoCollapse, out var history);
            Assert.Equal(new[] { "SRV\\SQL1", "Repo", "0", "sa", "pw", "1", "dark", "1", "0", "1" },
                new[] { instance, catalog, authMode, uid, psw, autoUpdate, theme, autoStart, autoCollapse, history });
            Assert.True(K_Configuration.IsAutoStartDashboard());
            Assert.True(K_Configuration.IsConfigKeyExist(out _));
            // Auth mode "0" gives a connection string with UID and password; "1" for auto-start is
            // why IsAutoStartDashboard is true above.
            Assert.StartsWith("data source=SRV\\SQL1;Initial Catalog=Repo;UID = sa; password = pw;Application Name=", K_Configuration.ConnectionString());

            // The password is not kept as typed; one saved before that is still read as it is.
            using (RegistryKey cle = Registry.CurrentUser.OpenSubKey("Software\\Kankuru", true))
            {
                // The key is opened writable and the value read directly, so what is checked is
                // the stored text, not what the library gives back.
                Assert.NotEqual("pw", cle.GetValue("psw"));
                cle.SetValue("psw", "ancien");
            }
            K_Configuration.ViderCache();
            Assert.Contains("; password = ancien;", K_Configuration.ConnectionString());
        }

        [Fact]
        public void Settings_OnlyAuthModeOneIsWindowsAuthentication_AndTheCacheHidesLaterChanges()
        {
            // Auth mode "1" gives integrated security, while "2" below gives a SQL login, so only
            // "1" selects SSPI.
            EcrireConfig("A", "1", "0");
            Assert.StartsWith("data source=A;Initial Catalog=Repo;integrated security = SSPI;Application Name=", K_Configuration.ConnectionString());
            Assert.False(K_Configuration.IsAutoStartDashboard());

            // Written without emptying the cache: still the old settings.
            K_Configuration.ModifierRegistreConfig("B", "Repo", "2", "u", "p", "1", "default", "0", "0", "1");
            Assert.StartsWith("data source=A;", K_Configuration.ConnectionString());

            K_Configuration.ViderCache();
            Assert.StartsWith("data source=B;Initial Catalog=Repo;UID = u; password = p;Application Name=", K_Configuration.ConnectionString());
        }

        /// <summary>
        /// Runs the test in a new empty current directory, where the library reads and writes its
        /// relative files.
        /// </summary>
        private static void DansUnDossierVide(Action test)
        {
            // The directory is restored in finally, before the delete, so a failing test does not
            // leave the process in a folder it is about to remove; the recursive delete clears
            // whatever the library wrote.
            string ancien = Environment.CurrentDirectory;
            string dossier = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            try
            {
                Environment.CurrentDirectory = dossier;
                test();
            }
            finally
            {
                Environment.CurrentDirectory = ancien;
                Directory.Delete(dossier, true);
            }
        }

        [Fact]
        public void OldConfigFile_IsMigratedIntoTheRegistry()
        {
            DansUnDossierVide(() =>
            {
                Assert.False(K_Configuration.IsConfigFileExist(out _));

                // An old-format file with one server element whose attributes hold the settings.
                File.WriteAllText("config.xml", "<?xml version=\"1.0\"?><config><server instance=\"OLD\\I\" catalog=\"Cat\" authmode=\"1\" uid=\"\" psw=\"\" /></config>");
                Assert.True(K_Configuration.IsConfigFileExist(out _));
                K_Configuration.GetXmlConfig(out var instance, out var catalog, out var authMode, out _, out _);
                Assert.Equal(new[] { "OLD\\I", "Cat", "1" }, new[] { instance, catalog, authMode });

                // An empty message means the migration succeeded; after the cache is emptied, auth
                // mode "1" from the file must give integrated security.
                K_Configuration.MigrerConfigToRegistre(out string message);
                Assert.Equal(string.Empty, message);
                K_Configuration.ViderCache();
                Assert.StartsWith("data source=OLD\\I;Initial Catalog=Cat;integrated security = SSPI;Application Name=", K_Configuration.ConnectionString());
            });
        }

        [Fact]
        public void Crypto_DecryptGivesBackTheText_AndNoTwoEncryptionsAreEqual()
        {
            // The same text must encrypt differently each time yet decrypt back, the accented
            // letter included; a Base64 input not produced by Encrypt must throw.
            string premier = KankuruCrypto.Encrypt("mot de passe é");
            Assert.NotEqual(premier, KankuruCrypto.Encrypt("mot de passe é"));
            Assert.Equal("mot de passe é", KankuruCrypto.Decrypt(premier));
            Assert.ThrowsAny<Exception>(() => KankuruCrypto.Decrypt(Convert.ToBase64String(new byte[96])));
        }

        [Fact]
        public void ReformatQuery_LaysOutTheQuery_AndGivesBackInvalidTextWithTheError()
        {
            // With uppercase keyword casing, the output must hold SELECT and "WHERE  a = 1" with
            // exactly two spaces after WHERE.
            string formatee = KQuery.ReformatQuery("select a,b from t where a=1", new SqlScriptGeneratorOptions { KeywordCasing = KeywordCasing.Uppercase }, out string erreur);
            Assert.Equal(string.Empty, erreur);
            Assert.Contains("SELECT", formatee);
            Assert.Contains("WHERE  a = 1", formatee);

            // Text that does not parse comes back unchanged, and the error message is filled.
            Assert.Equal("select from where", KQuery.ReformatQuery("select from where", new SqlScriptGeneratorOptions(), out erreur));
            Assert.NotEqual(string.Empty, erreur);
        }

        [Fact]
        public void ReformatQueryOneLine_PutsTheQueryOnOneLine_AndKeepsReturn()
        {
            // Both CRLF and a lone LF must go; the pattern allows a closing semicolon and trailing
            // whitespace.
            string ligne = KQuery.ReformatQueryOneLine("select a,\r\n  b\nfrom t", out string erreur);
            Assert.Equal(string.Empty, erreur);
            Assert.DoesNotContain("\n", ligne);
            Assert.Matches(@"^SELECT\s+a,\s+b\s+FROM\s+t;?\s*$", ligne);

            Assert.Contains("RETURN", KQuery.ReformatQueryOneLine("IF 1=1 RETURN;", out erreur));
        }

        [Fact]
        public void ObjectNames_AreReadAfterTheirKeyword_QuotedNamesAsWritten()
        {
            // Names follow FROM, JOIN, DELETE FROM and UPDATE, and bracketed names stay as
            // written. Each name appears once, so dbo.A, used twice, is listed once. The names
            // come back sorted, not in source order.
            Assert.Equal(new List<string> { "[dbo].[My T]", "dbo.A", "x.B" },
                KQuery.GetTableList("select * from dbo.A join x.B on 1=1; delete from [dbo].[My T]; update dbo.A set c = 1"));
            // Both exec and execute mark a procedure name, and the select adds nothing.
            Assert.Equal(new List<string> { "dbo.P1", "P2" }, KQuery.GetProcedureList("exec dbo.P1 1; execute P2; select 1"));
            // A text that fails to parse gives a single item starting with "Error:".
            Assert.StartsWith("Error:", KQuery.GetTableList("select 'unclosed").Single());
        }

        [Fact]
        public void Reorganiser_BreaksLinesAtKeywords_AndOneLineJoinsTokens()
        {
            // Reorganiser(true, true) drops the -- comment, uppercases keywords, starts FROM on
            // its own line and puts a space between COUNT and its parenthesis.
            var requete = new K_Requete("select a, count(b) from t -- commentaire\r\nwhere a = 1");
            string resultat = requete.Reorganiser(true, true);
            Assert.DoesNotContain("commentaire", resultat);
            Assert.Contains("SELECT", resultat);
            Assert.Contains(Environment.NewLine + "FROM", resultat);
            Assert.Contains("COUNT (b)", resultat);

            // With (false, false, true), tokens keep their case and are joined by single spaces,
            // so the comma becomes " , " and a space trails.
            Assert.Equal("select a , b from t ", new K_Requete("select a,b from t").Reorganiser(false, false, true));
        }

        [Fact]
        public void Job_DatesAndDuration_AreRebuiltFromMsdbIntegers()
        {
            // The fields hold integers in text: 93015 is 9:30:15 with no leading zero on the hour,
            // and 10130 is 1 h 01 min 30 s, so the end is 10:31:45 and DureeLibelle shows
            // 01:01:30.
            var job = new K_Job { RunDate = "20240131", RunTime = "93015", RunDuration = "10130" };
            Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 15), job.GetDateDebut());
            Assert.Equal(new DateTime(2024, 1, 31, 10, 31, 45), job.GetDateFin());
            Assert.Equal("01:01:30", job.DureeLibelle());

            // A job that never ran lasts one second.
            job.RunDuration = "0";
            Assert.Equal(job.GetDateDebut().AddSeconds(1), job.GetDateFin());
        }

        /// <summary>
        /// Without a comma the port is 1433, and without a backslash the instance is Default; the
        /// host is the text before both.
        /// </summary>
        [Theory]
        [InlineData("srv", "srv", "Default", 1433)]
        [InlineData("srv,1500", "srv", "Default", 1500)]
        [InlineData("srv\\inst", "srv", "inst", 1433)]
        [InlineData("srv\\inst,1500", "srv", "inst", 1500)]
        public void BulkServer_SplitsHostInstanceAndPort(string nom, string hote, string instance, int port)
        {
            var serveur = new K_BulkServer { ServerInstanceName = nom };
            Assert.Equal(new object[] { hote, instance, port }, new object[] { serveur.ShortServerName, serveur.InstanceName, serveur.Port });
        }

        [Fact]
        public void ConstructeurScript_FollowsEachStatementWithABlankLine()
        {
            // Every statement, the last included, is followed by two newlines.
            var script = new StringCollection { "A", "B" };
            string nl = Environment.NewLine;
            Assert.Equal("A" + nl + nl + "B" + nl + nl, ToolBox.ConstructeurScript(script));
        }

        [Fact]
        public void LogErreur_AppendsToItsFile()
        {
            DansUnDossierVide(() =>
            {
                // Two entries are logged. The inner exception's text must appear, and the first
                // entry must precede the second, so the file is appended to. The file name is not
                // assumed, only that a single .log file exists.
                ToolBox.LogErreur(new Exception("premier", new Exception("interne")));
                ToolBox.LogErreur(new Exception("second"));
                string texte = File.ReadAllText(Directory.GetFiles(".", "*.log").Single());
                Assert.Contains(" : premier", texte);
                Assert.Contains("interne", texte);
                Assert.True(texte.IndexOf("premier") < texte.IndexOf(" : second"));
            });
        }

        [Fact]
        public void SqlServerUpdate_SavedVersionsOnlyRaiseTheBuiltInBuilds()
        {
            // Removing the saved key (false: no error if it is absent) leaves only the built-in
            // builds, so Cu2014 starts at 5522.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Dalbelor\SqlServerUpdate", false);
            var update = new K_SqlServerUpdate();
            Assert.Equal(5522, update.Cu2014);

            // Each entry is name|build|link, the link being everything after the second bar. The
            // cu2014 build 6000 is higher and is taken with its link. The sp2012 build 10 is lower
            // and leaves 6020. The cu2012 build "x" is not a number and leaves 6544. "SP2016",
            // written in capitals, leaves 4001.
            update.SauvegarderVersions(new List<string> { "cu2014|6000|http://a|b", "sp2012|10|http://c", "cu2012|x|", "SP2016|9999|z" });
            Assert.Equal(6000, update.Cu2014);
            Assert.Equal("http://a|b", update.Cu2014Link);
            Assert.Equal(6020, update.Sp2012);
            Assert.Equal("http://c", update.Sp2012Link);
            Assert.Equal(6544, update.Cu2012);
            Assert.Equal(4001, update.Sp2016);
            // cu2012's link stays the built-in one from GetListeDur, not the empty link that was
            // given.
            Assert.Equal(update.GetListeDur().First(l => l.StartsWith("cu2012|")).Split('|')[2], update.Cu2012Link);
        }
    }
}
