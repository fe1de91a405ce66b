using System.Data;
using System.Data.SqlClient;
using QuaviTro;
using SqlServerStandIn;

namespace QuaviTro.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once for the test run on 127.0.0.1 and a free port, with
    /// the library's settings pointed at it as its caller would.
    /// </summary>
    public static class StandIn
    {
        public static readonly int Port = new ServeurTds().Demarrer(0);

        public static string Adresse { get { return "127.0.0.1," + Port; } }

        public static void Configurer()
        {
            K_Configuration.ModifierRegistreConfig(Adresse, "Repo", "0", "sa", "pw", "1", "default", "0", "0", "1");
            K_Configuration.ViderCache();
        }

        /// <summary>
        /// Puts the test's input rows in, through an ordinary connection.
        /// </summary>
        public static DataTable Sql(string requete, params SqlParameter[] parametres)
        {
            using (var connexion = new SqlConnection("data source=" + Adresse + ";Initial Catalog=master;user id=sa;password=pw;"))
            using (var adaptateur = new SqlDataAdapter(requete, connexion))
            {
                adaptateur.SelectCommand.Parameters.AddRange(parametres);
                var table = new DataTable();
                adaptateur.Fill(table);
                return table;
            }
        }

        /// <summary>
        /// A registered server (ipname 127.0.0.1) with an instance "Default" on the stand-in's port.
        /// </summary>
        public static K_Instance Instance(string serveur)
        {
            new K_Serveur().Creer(serveur, "", "127.0.0.1", "0");
            int id = new K_Serveur(serveur).Id;
            new K_Instance().Creer("Default", "", Port.ToString(), 0, "sa", "pw", id);
            return new K_Instance("Default", id);
        }
    }
}
