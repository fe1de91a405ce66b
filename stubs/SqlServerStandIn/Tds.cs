// Stand-in for SQL Server used by the tests and the example, not part of the library.
// TDS values: the types a column or a parameter travels as, and how each is read and written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    public static class Valeurs
    {
        /// <summary>
        /// Every text column and parameter is described with this one collation, whereas SQL Server
        /// sends each column's own collation.
        /// </summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        public const string FormatDate = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly DateTime Origine = new DateTime(1900, 1, 1);

        /// <summary>
        /// The store keeps a datetime as text in one fixed form, so that its order is the text's.
        /// </summary>
        public static string TexteDate(DateTime date)
        {
            return date.ToString(FormatDate, CultureInfo.InvariantCulture);
        }

        public static DateTime LireDate(byte[] octets)
        {
            int jours = BitConverter.ToInt32(octets, 0);
            uint trois = BitConverter.ToUInt32(octets, 4);
            return Origine.AddDays(jours).AddMilliseconds(Math.Round(trois * 10 / 3.0));
        }

        public static byte[] EcrireDate(DateTime date)
        {
            int jours = (int)(date.Date - Origine).TotalDays;
            uint trois = (uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10);
            var octets = new byte[8];
            BitConverter.GetBytes(jours).CopyTo(octets, 0);
            BitConverter.GetBytes(trois).CopyTo(octets, 4);
            return octets;
        }
    }

    /// <summary>
    /// A TDS type: INTN, BITN, FLTN, DATETIMN, NVARCHAR, VARCHAR or BIGVARBINARY.
    /// </summary>
    public class TypeTds
    {
        public byte Code;
        public int Longueur;

        public static readonly TypeTds Entier = new TypeTds { Code = 0x26, Longueur = 4 };
        public static readonly TypeTds GrandEntier = new TypeTds { Code = 0x26, Longueur = 8 };
        public static readonly TypeTds Bit = new TypeTds { Code = 0x68, Longueur = 1 };
        public static readonly TypeTds Flottant = new TypeTds { Code = 0x6D, Longueur = 8 };
        public static readonly TypeTds Date = new TypeTds { Code = 0x6F, Longueur = 8 };
        /// <summary>
        /// Text results are always described as NVARCHAR(MAX) and sent in PLP chunks, whatever
        /// length the stored text has, whereas SQL Server describes a column with its declared type
        /// and length.
        /// </summary>
        public static readonly TypeTds Texte = new TypeTds { Code = 0xE7, Longueur = 0xFFFF };
        public static readonly TypeTds Binaire = new TypeTds { Code = 0xA5, Longueur = 8000 };

        private bool Variable { get { return Code == 0xE7 || Code == 0xA7 || Code == 0xA5; } }

        public static TypeTds Lire(Lecteur r)
        {
            var t = new TypeTds { Code = r.Octet() };
            switch (t.Code)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F:
                    t.Longueur = r.Octet();
                    break;
                case 0xE7: case 0xA7:
                    t.Longueur = r.UInt16();
                    r.Octets(5);
                    break;
                case 0xA5:
                    t.Longueur = r.UInt16();
                    break;
                default:
                    throw new NotSupportedException("The SQL Server stand-in does not support TDS type 0x" + t.Code.ToString("X2") + ".");
            }
            return t;
        }

        public void EcrireTypeInfo(Ecrivain w)
        {
            w.Octet(Code);
            if (Variable)
            {
                w.Int16(Longueur);
                if (Code != 0xA5)
                    w.Octets(Valeurs.Collation);
            }
            else
                w.Octet((byte)Longueur);
        }

        /// <summary>
        /// Reads a value as the store keeps it: long, double, text (dates too), bytes or null.
        /// </summary>
        public object LireValeur(Lecteur r)
        {
            byte[] octets;
            if (Variable && Longueur == 0xFFFF)
                octets = LirePlp(r);
            else if (Variable)
            {
                int n = r.UInt16();
                octets = n == 0xFFFF ? null : r.Octets(n);
            }
            else
                octets = r.Octets(r.Octet());
            if (octets == null || (!Variable && octets.Length == 0))
                return null;

            switch (Code)
            {
                case 0x26:
                    return octets.Length == 8 ? BitConverter.ToInt64(octets, 0) : octets.Length == 4 ? BitConverter.ToInt32(octets, 0) : octets.Length == 2 ? BitConverter.ToInt16(octets, 0) : (long)octets[0];
                case 0x68: return (long)octets[0];
                case 0x6D: return octets.Length == 4 ? BitConverter.ToSingle(octets, 0) : BitConverter.ToDouble(octets, 0);
                case 0x6F: return Valeurs.TexteDate(Valeurs.LireDate(octets));
                case 0xE7: return Encoding.Unicode.GetString(octets);
                // VARCHAR bytes are always decoded as code page 1252, because Lire skips the
                // collation bytes that came with the type, whereas SQL Server uses the code page
                // of that collation.
                case 0xA7: return Encoding.GetEncoding(1252).GetString(octets);
                default: return octets;
            }
        }

        private static byte[] LirePlp(Lecteur r)
        {
            if (r.Int64() == -1)
                return null;
            var tout = new MemoryStream();
            int n;
            while ((n = r.Int32()) != 0)
            {
                byte[] morceau = r.Octets(n);
                tout.Write(morceau, 0, n);
            }
            return tout.ToArray();
        }

        public void EcrireValeur(Ecrivain w, object valeur)
        {
            if (valeur == null || valeur is DBNull)
            {
                if (!Variable) w.Octet(0);
                else if (Longueur == 0xFFFF) w.Int64(-1);
                else w.Int16(0xFFFF);
                return;
            }

            byte[] octets;
            switch (Code)
            {
                case 0x26:
                    long entier = Convert.ToInt64(valeur, CultureInfo.InvariantCulture);
                    octets = Longueur == 8 ? BitConverter.GetBytes(entier) : BitConverter.GetBytes((int)entier);
                    break;
                case 0x68: octets = new[] { (byte)(Convert.ToBoolean(valeur, CultureInfo.InvariantCulture) ? 1 : 0) }; break;
                case 0x6D: octets = BitConverter.GetBytes(Convert.ToDouble(valeur, CultureInfo.InvariantCulture)); break;
                case 0x6F:
                    DateTime date = valeur is DateTime ? (DateTime)valeur : DateTime.Parse(valeur.ToString(), CultureInfo.InvariantCulture);
                    octets = Valeurs.EcrireDate(date);
                    break;
                case 0xA5: octets = valeur as byte[] ?? Encoding.UTF8.GetBytes(valeur.ToString()); break;
                case 0xA7: octets = Encoding.GetEncoding(1252).GetBytes(Convert.ToString(valeur, CultureInfo.InvariantCulture)); break;
                default: octets = Encoding.Unicode.GetBytes(Convert.ToString(valeur, CultureInfo.InvariantCulture)); break;
            }

            if (!Variable)
                w.Octet((byte)octets.Length);
            else if (Longueur == 0xFFFF)
            {
                w.Int64(octets.Length);
                if (octets.Length > 0)
                    w.Int32(octets.Length);
                w.Octets(octets);
                w.Int32(0);
                return;
            }
            else
            {
                // An OUTPUT parameter comes back cut to the size the client declared
                if (octets.Length > Longueur)
                    Array.Resize(ref octets, Longueur);
                w.Int16(octets.Length);
            }
            w.Octets(octets);
        }
    }

    /// <summary>
    /// One RPC parameter: its name, whether it is OUTPUT, its type and its value.
    /// </summary>
    public class Parametre
    {
        public string Nom;
        public bool Sortie;
        public TypeTds Type;
        public object Valeur;

        public static Parametre Lire(Lecteur r)
        {
            var p = new Parametre();
            p.Nom = r.BVarchar();
            p.Sortie = (r.Octet() & 0x01) != 0;
            p.Type = TypeTds.Lire(r);
            p.Valeur = p.Type.LireValeur(r);
            return p;
        }

        /// <summary>
        /// RETURNVALUE: the OUTPUT parameter's final value, in the type it came in.
        /// </summary>
        public void EcrireRetour(Ecrivain w, ushort ordre)
        {
            w.Octet(0xAC); w.Int16(ordre); w.BVarchar(Nom); w.Octet(0x01);
            w.Int32(0); w.Int16(0x0001);
            Type.EcrireTypeInfo(w);
            Type.EcrireValeur(w, Valeur);
        }
    }

    public class Lecteur
    {
        private readonly byte[] _octets;
        public int Position;

        public Lecteur(byte[] octets) { _octets = octets; }

        public byte Octet() { return _octets[Position++]; }
        public int UInt16() { int v = BitConverter.ToUInt16(_octets, Position); Position += 2; return v; }
        public int Int32() { int v = BitConverter.ToInt32(_octets, Position); Position += 4; return v; }
        public long Int64() { long v = BitConverter.ToInt64(_octets, Position); Position += 8; return v; }

        public byte[] Octets(int n)
        {
            var v = new byte[n];
            Buffer.BlockCopy(_octets, Position, v, 0, n);
            Position += n;
            return v;
        }

        public string BVarchar()
        {
            int n = Octet();
            return Encoding.Unicode.GetString(Octets(n * 2));
        }
    }

    public class Ecrivain
    {
        private readonly MemoryStream _flux = new MemoryStream();

        public void Octet(byte v) { _flux.WriteByte(v); }
        public void Octets(byte[] v) { _flux.Write(v, 0, v.Length); }
        public void Int16(int v) { Octets(BitConverter.GetBytes((ushort)v)); }
        public void Int32(int v) { Octets(BitConverter.GetBytes(v)); }
        public void Int64(long v) { Octets(BitConverter.GetBytes(v)); }

        public void BVarchar(string v)
        {
            Octet((byte)v.Length);
            Octets(Encoding.Unicode.GetBytes(v));
        }

        public byte[] ToArray() { return _flux.ToArray(); }
    }

    public class Colonne
    {
        public string Nom;
        public TypeTds Type;
    }

    /// <summary>
    /// What one statement gives back: a result set (Colonnes and Lignes) or only its row count.
    /// </summary>
    public class Resultat
    {
        public List<Colonne> Colonnes;
        public List<object[]> Lignes;
        public long Nombre;
    }
}
