/*
 * Runs the library end to end from one command-line argument, which serves as the repository's
 * "host,port" setting and also gives the server address and instance port. The group, server and
 * instance are each created only when ExisteDeja finds them missing, so a second run adds nothing.
 * Each is then reloaded by name, and its Id links the next level to it. The listing covers every
 * group, server and instance in the repository, not only those created here.
 */
using System;
using QuaviTro;

namespace Example
{
    /// <summary>
    /// The caller's part: the settings pointed at a SQL Server (here the stand-in) given as
    /// "host,port", the repository tested, a group, a server and an instance registered, then
    /// listed, and the instance's connection tested.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // For "localhost,1433", adresse[0] is the server's address and adresse[1] the
            // instance's port text. An argument without a comma leaves only adresse[0], and the
            // instance step then throws whenever it has to create the instance.
            string[] adresse = args[0].Split(',');
            K_Configuration.ModifierRegistreConfig(args[0], "Repo", "0", "sa", "pw", "1", "default", "0", "0", "1");
            K_Configuration.ViderCache();

            string message;
            if (!K_Configuration.TesterBaseKankuru(out message))
            {
                Console.WriteLine("Repository not reachable: " + message);
                return 1;
            }
            Console.WriteLine("Repository reachable at " + args[0]);

            if (!new K_Groupe().ExisteDeja("Example group", 0))
                new K_Groupe().Creer("Example group", "#FF0000FF");
            var groupe = new K_Groupe("Example group");
            if (!new K_Serveur().ExisteDeja("example-server", 0))
                new K_Serveur().Creer("example-server", "registered by the example", adresse[0], groupe.Id.ToString());
            var serveur = new K_Serveur("example-server");
            if (!new K_Instance().ExisteDeja("Default", serveur.Id, 0))
                new K_Instance().Creer("Default", "the server itself", adresse[1], 0, "sa", "pw", serveur.Id);

            // Each level is rebuilt from the ids its parent lists, and every instance found has
            // its connection tested.
            foreach (int idGroupe in ToolBox.ListeDesGroupes(out message))
            {
                var g = new K_Groupe(idGroupe);
                Console.WriteLine("Group " + g.Name + " (" + g.Couleur + ")");
                foreach (int idServeur in g.ListeDesServeurs(out message))
                {
                    var s = new K_Serveur(idServeur);
                    Console.WriteLine("  Server " + s.Name + " at " + s.IpName);
                    Exception ex;
                    foreach (int idInstance in s.ListeDesInstance(out ex))
                    {
                        var i = new K_Instance(idInstance);
                        bool connexion = i.TesterConnexion(out message);
                        Console.WriteLine("    Instance " + i.Name + " on " + i.ServerInstance() + ": connection " + (connexion ? "ok" : "failed: " + message));
                    }
                }
            }
            // The exit code is 1 for an unreachable repository and 0 once the listing has run.
            return 0;
        }
    }
}
