// Stand-in for SQL Server used by the tests and the example, not part of the library.
// It listens on 127.0.0.1 and speaks the part of TDS 7.4 that System.Data.SqlClient uses:
// prelogin without encryption, login, SQL batches and sp_executesql RPCs. Every statement is run
// by the Moteur on its SQLite store.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class ServeurTds
    {
        private const int TaillePaquet = 4096;
        private readonly Moteur _moteur = new Moteur();
        private TcpListener _ecoute;

        public int Port { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 takes a free one. Returns the port.
        /// </summary>
        public int Demarrer(int port)
        {
            _ecoute = new TcpListener(IPAddress.Loopback, port);
            _ecoute.Start();
            Port = ((IPEndPoint)_ecoute.LocalEndpoint).Port;
            new Thread(Accepter) { IsBackground = true }.Start();
            return Port;
        }

        public void Arreter()
        {
            _ecoute.Stop();
        }

        private void Accepter()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _ecoute.AcceptTcpClient();
                    new Thread(() => Servir(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        #region session

        private void Servir(TcpClient client)
        {
            using (client)
            using (NetworkStream flux = client.GetStream())
            {
                var session = new Session();
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] message = LireMessage(flux, out type);
                        if (message == null)
                            return;
                        byte[] reponse;
                        switch (type)
                        {
                            case 0x12: reponse = Prelogin(); break;
                            case 0x10: reponse = Login(message, session); break;
                            case 0x01: reponse = Batch(message, session); break;
                            case 0x03: reponse = Rpc(message, session); break;
                            case 0x06: reponse = Done(0xFD, 0x20, 0); break;
                            default: reponse = Erreur(0xFD, "The SQL Server stand-in does not support TDS message type " + type + "."); break;
                        }
                        EcrireMessage(flux, reponse);
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }

        /// <summary>
        /// Puts a message's packets together; null when the client has gone.
        /// </summary>
        private static byte[] LireMessage(Stream flux, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            while (true)
            {
                byte[] entete = LireExactement(flux, 8);
                if (entete == null)
                    return null;
                type = entete[0];
                int longueur = (entete[2] << 8) | entete[3];
                byte[] donnees = LireExactement(flux, longueur - 8);
                if (donnees == null)
                    return null;
                message.Write(donnees, 0, donnees.Length);
                if ((entete[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static byte[] LireExactement(Stream flux, int n)
        {
            byte[] tampon = new byte[n];
            int lu = 0;
            while (lu < n)
            {
                int r = flux.Read(tampon, lu, n - lu);
                if (r <= 0)
                    return null;
                lu += r;
            }
            return tampon;
        }

        private static void EcrireMessage(Stream flux, byte[] reponse)
        {
            int position = 0;
            byte numero = 1;
            do
            {
                int taille = Math.Min(TaillePaquet - 8, reponse.Length - position);
                bool dernier = position + taille >= reponse.Length;
                var paquet = new byte[taille + 8];
                paquet[0] = 0x04;
                paquet[1] = (byte)(dernier ? 0x01 : 0x00);
                paquet[2] = (byte)((taille + 8) >> 8);
                paquet[3] = (byte)(taille + 8);
                // The SPID bytes of each packet header stay 0, whereas SQL Server puts the
                // session's process id there.
                paquet[6] = numero++;
                Buffer.BlockCopy(reponse, position, paquet, 8, taille);
                flux.Write(paquet, 0, paquet.Length);
                position += taille;
            }
            while (position < reponse.Length);
            flux.Flush();
        }

        #endregion

        #region login

        private static byte[] Prelogin()
        {
            // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT, MARS off
            var w = new Ecrivain();
            byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] jetons = { 0x00, 0x01, 0x02, 0x04 };
            int position = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Octet(jetons[i]);
                w.Octet((byte)(position >> 8)); w.Octet((byte)position);
                w.Octet((byte)(options[i].Length >> 8)); w.Octet((byte)options[i].Length);
                position += options[i].Length;
            }
            w.Octet(0xFF);
            foreach (byte[] o in options)
                w.Octets(o);
            return w.ToArray();
        }

        private static byte[] Login(byte[] message, Session session)
        {
            // Any login is accepted: the user name and password in LOGIN7 are never read, and the
            // database name it carries becomes the session's without any check, whereas SQL Server
            // authenticates the login and refuses a database it cannot open.
            int debut = BitConverter.ToUInt16(message, 68);
            int longueur = BitConverter.ToUInt16(message, 70);
            if (longueur > 0)
                session.Base = Encoding.Unicode.GetString(message, debut, longueur * 2);

            var w = new Ecrivain();
            EnvChange(w, 1, session.Base, "master");
            // Latin1_General CP1 CI AS: without it the client fails on parameterised commands
            w.Octet(0xE3); w.Int16(8); w.Octet(7); w.Octet(5); w.Octets(Valeurs.Collation); w.Octet(0);
            // The packet size is always given back as 4096, whatever size the client asked for in
            // LOGIN7, whereas SQL Server grants the requested size within its limits.
            EnvChange(w, 4, TaillePaquet.ToString(), TaillePaquet.ToString());
            string produit = "SQL Server stand-in";
            w.Octet(0xAD); w.Int16(1 + 4 + 1 + produit.Length * 2 + 4);
            w.Octet(1); w.Octets(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            w.BVarchar(produit);
            w.Octets(new byte[] { 15, 0, 0x07, 0xD0 });
            w.Octets(Done(0xFD, 0, 0));
            return w.ToArray();
        }

        private static void EnvChange(Ecrivain w, byte type, string nouveau, string ancien)
        {
            w.Octet(0xE3); w.Int16(1 + 1 + nouveau.Length * 2 + 1 + ancien.Length * 2);
            w.Octet(type); w.BVarchar(nouveau); w.BVarchar(ancien);
        }

        #endregion

        #region requêtes

        private byte[] Batch(byte[] message, Session session)
        {
            int entetes = BitConverter.ToInt32(message, 0);
            string texte = Encoding.Unicode.GetString(message, entetes, message.Length - entetes);
            var w = new Ecrivain();
            try
            {
                List<Resultat> resultats = _moteur.Executer(texte, new Dictionary<string, Parametre>(), session);
                EcrireResultats(w, resultats, 0xFD, true);
            }
            catch (Exception ex)
            {
                // A failing batch sends only the error, and the results of statements that ran
                // before it are dropped, whereas SQL Server streams each statement's results as it
                // completes and then sends the error.
                w.Octets(Erreur(0xFD, ex.Message));
            }
            return w.ToArray();
        }

        private byte[] Rpc(byte[] message, Session session)
        {
            var w = new Ecrivain();
            try
            {
                var r = new Lecteur(message);
                r.Position = BitConverter.ToInt32(message, 0);
                int nom = r.UInt16();
                if (nom != 0xFFFF || r.UInt16() != 10)
                    throw new NotSupportedException("The SQL Server stand-in runs only sp_executesql RPCs.");
                r.UInt16();

                // sp_executesql: the statement, the declarations, then one parameter per value
                var parametres = new List<Parametre>();
                while (r.Position < message.Length)
                    parametres.Add(Parametre.Lire(r));
                string texte = (string)parametres[0].Valeur;
                var variables = new Dictionary<string, Parametre>();
                for (int i = 2; i < parametres.Count; i++)
                    variables[parametres[i].Nom.ToLowerInvariant()] = parametres[i];

                List<Resultat> resultats = _moteur.Executer(texte, variables, session);
                EcrireResultats(w, resultats, 0xFF, false);
                w.Octet(0x79); w.Int32(0);
                for (int i = 2; i < parametres.Count; i++)
                {
                    if (parametres[i].Sortie)
                        parametres[i].EcrireRetour(w, (ushort)(i - 2));
                }
                w.Octets(Done(0xFE, 0, 0));
            }
            catch (Exception ex)
            {
                w.Octets(Erreur(0xFE, ex.Message));
            }
            return w.ToArray();
        }

        /// <summary>
        /// Each result set is COLMETADATA, ROWs and a DONE with its count; each other statement a
        /// DONE with its row count. In a batch the last DONE ends the reply.
        /// </summary>
        private static void EcrireResultats(Ecrivain w, List<Resultat> resultats, byte jetonDone, bool finDeBatch)
        {
            for (int i = 0; i < resultats.Count; i++)
            {
                Resultat res = resultats[i];
                if (res.Colonnes != null)
                {
                    w.Octet(0x81); w.Int16(res.Colonnes.Count);
                    foreach (Colonne c in res.Colonnes)
                    {
                        w.Int32(0); w.Int16(0x0001);
                        c.Type.EcrireTypeInfo(w);
                        w.BVarchar(c.Nom);
                    }
                    foreach (object[] ligne in res.Lignes)
                    {
                        w.Octet(0xD1);
                        for (int j = 0; j < ligne.Length; j++)
                            res.Colonnes[j].Type.EcrireValeur(w, ligne[j]);
                    }
                }
                bool plus = !finDeBatch || i < resultats.Count - 1;
                w.Octets(Done(jetonDone, (ushort)(0x10 | (plus ? 0x01 : 0)), res.Nombre));
            }
            if (finDeBatch && resultats.Count == 0)
                w.Octets(Done(0xFD, 0, 0));
        }

        private static byte[] Done(byte jeton, ushort etat, long nombre)
        {
            var w = new Ecrivain();
            w.Octet(jeton); w.Int16(etat); w.Int16(0); w.Int64(nombre);
            return w.ToArray();
        }

        private static byte[] Erreur(byte jetonDone, string texte)
        {
            var w = new Ecrivain();
            string serveur = "SqlServerStandIn";
            w.Octet(0xAA);
            w.Int16(4 + 1 + 1 + 2 + texte.Length * 2 + 1 + serveur.Length * 2 + 1 + 4);
            w.Int32(50000); w.Octet(1); w.Octet(16);
            w.Int16(texte.Length); w.Octets(Encoding.Unicode.GetBytes(texte));
            w.BVarchar(serveur); w.BVarchar(string.Empty); w.Int32(1);
            w.Octets(Done(jetonDone, 0x02, 0));
            return w.ToArray();
        }

        #endregion
    }

    /// <summary>
    /// What one client connection keeps between its requests.
    /// </summary>
    public class Session
    {
        public string Base = "master";
    }
}
