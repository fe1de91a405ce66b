/*
 * Supplies target service pack and cumulative update build numbers, with a download link for each,
 * for six SQL Server releases, and lets values in a per-user registry subkey override the built-in
 * ones. Each property getter reads the registry on every call through GetIntFromRegistry or
 * GetLinkFromRegistry and falls back to its matching field. GetListeDur turns the built-in values
 * into "key|value|link" lines, and SauvegarderVersions parses lines in that format and writes them
 * to the same subkey, where the getters pick them up on their next read.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace QuaviTro
{
    public class K_SqlServerUpdate
    {
        #region UpdateCible
        /// <summary>
        /// Built-in build numbers. They act as floors as well as defaults: GetIntFromRegistry only
        /// returns a stored number that is larger than these.
        /// </summary>
        private int _sp2016 = 4001;
        private int _cu2016 = 4001;
        private int _sp2014 = 5000;
        private int _cu2014 = 5522;
        private int _sp2012 = 6020;
        private int _cu2012 = 6544;
        private int _sp2008R2 = 6000;
        private int _cu2008R2 = 6542;
        private int _sp2008 = 6000;
        private int _cu2008 = 6547;
        private int _sp2005 = 5000;
        private int _cu2005 = 5324;
        #endregion
        #region Liens

        /// <summary>
        /// Built-in links, returned whenever the registry has no value, or an empty one, under the
        /// matching name ending in "Link".
        /// </summary>
        private string _sp2016Link = "https://www.microsoft.com/en-us/download/details.aspx?id=54276";
        private string _cu2016Link = "https://www.microsoft.com/en-us/download/details.aspx?id=54276";
        private string _sp2014Link = "https://www.microsoft.com/en-us/download/details.aspx?id=53168";
        private string _cu2014Link = "https://support.microsoft.com/en-us/kb/3188778";
        private string _sp2012Link = "https://www.microsoft.com/en-us/download/details.aspx?id=49996";
        private string _cu2012Link = "https://support.microsoft.com/en-us/kb/3180915";
        private string _sp2008R2Link = "http://www.microsoft.com/en-us/download/details.aspx?id=44271";
        private string _cu2008R2Link = "https://support.microsoft.com/en-us/kb/3146034";
        private string _sp2008Link = "http://www.microsoft.com/en-us/download/details.aspx?id=44278";
        private string _cu2008Link = "https://support.microsoft.com/en-us/kb/3146034";
        private string _sp2005Link = "http://www.microsoft.com/downloads/en/details.aspx?FamilyID=b953e84f-9307-405e-bceb-47bd345baece";
        private string _cu2005Link = "http://support.microsoft.com/kb/2716427";
        #endregion

        public K_SqlServerUpdate()
        {
        }

        #region Getters Setters
        /// <summary>
        /// Every getter reopens the registry subkey, so a value saved by SauvegarderVersions shows
        /// up on the next read without a new instance. The names passed here must match exactly
        /// those written in SauvegarderVersions, such as "sp2008R2".
        /// </summary>
        public int Sp2016
        {
            get { return GetIntFromRegistry("sp2016", _sp2016); }
        }

        public int Cu2016
        {
            get { return GetIntFromRegistry("cu2016", _cu2016); }
        }

        public int Sp2014
        {
            get { return GetIntFromRegistry("sp2014", _sp2014); }
        }

        public int Cu2014
        {
            get { return GetIntFromRegistry("cu2014", _cu2014); }
        }

        public int Sp2012
        {
            get { return GetIntFromRegistry("sp2012", _sp2012); }
        }

        public int Cu2012
        {
            get { return GetIntFromRegistry("cu2012", _cu2012); }
        }

        public int Sp2008R2
        {
            get { return GetIntFromRegistry("sp2008R2", _sp2008R2); }
        }

        public int Cu2008R2
        {
            get { return GetIntFromRegistry("cu2008R2", _cu2008R2); }
        }

        public int Sp2008
        {
            get { return GetIntFromRegistry("sp2008", _sp2008); }
        }

        public int Cu2008
        {
            get { return GetIntFromRegistry("cu2008", _cu2008); }
        }

        public int Sp2005
        {
            get { return GetIntFromRegistry("sp2005", _sp2005); }
        }

        public int Cu2005
        {
            get { return GetIntFromRegistry("cu2005", _cu2005); }
        }

        /// <summary>
        /// Link getters use the version key with "Link" appended, such as "cu2014Link", the same
        /// pairing SauvegarderVersions writes.
        /// </summary>
        public string Sp2016Link
        {
            get { return GetLinkFromRegistry("sp2016Link", _sp2016Link); }
        }

        public string Cu2016Link
        {
            get { return GetLinkFromRegistry("cu2016Link", _cu2016Link); }
        }

        public string Sp2014Link
        {
            get { return GetLinkFromRegistry("sp2014Link", _sp2014Link); }
        }

        public string Cu2014Link
        {
            get { return GetLinkFromRegistry("cu2014Link", _cu2014Link); }
        }

        public string Sp2012Link
        {
            get { return GetLinkFromRegistry("sp2012Link", _sp2012Link); }
        }

        public string Cu2012Link
        {
            get { return GetLinkFromRegistry("cu2012Link", _cu2012Link); }
        }

        public string Sp2008R2Link
        {
            get { return GetLinkFromRegistry("sp2008R2Link", _sp2008R2Link); }
        }

        public string Cu2008R2Link
        {
            get { return GetLinkFromRegistry("cu2008R2Link", _cu2008R2Link); }
        }

        public string Sp2008Link
        {
            get { return GetLinkFromRegistry("sp2008Link", _sp2008Link); }
        }

        public string Cu2008Link
        {
            get { return GetLinkFromRegistry("cu2008Link", _cu2008Link); }
        }

        public string Sp2005Link
        {
            get { return GetLinkFromRegistry("sp2005Link", _sp2005Link); }
        }

        public string Cu2005Link
        {
            get { return GetLinkFromRegistry("cu2005Link", _cu2005Link); }
        }
        #endregion

        /// <summary>
        ///     va chercher dans les registres un nombre associé a une service pack pour SQL2005 et plus.
        /// </summary>
        private int GetIntFromRegistry(string _clef, int _valeurDur)
        {
            int valeur = _valeurDur;

            try
            {
                // Opened read-only; a missing subkey gives null, which leaves the default in
                // place.
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey(@"Software\Dalbelor\SqlServerUpdate");
                if (rKey != null)
                {
                    object lValeur = rKey.GetValue(_clef);
                    if (lValeur != null)
                    {
                        int newValue = 0;
                        // Values written by SauvegarderVersions come back as integers and are
                        // turned into text before parsing; text such as "abc" parses to 0.
                        int.TryParse(lValeur.ToString(), out newValue);
                        // Only raises the value. Example with the cu2014 default 5522: a stored
                        // 5540 returns 5540, while a stored 5000 or an unparsable value (0)
                        // returns 5522.
                        if (newValue > valeur)
                        {
                            valeur = newValue;
                        }
                    }
                    rKey.Close();
                }
            }
            catch (System.Exception) {}

            // Any exception from the registry calls is swallowed, so the caller gets the default
            // rather than an error.
            return valeur;
        }

        /// <summary>
        /// va chercher dans les registres un lien associé a une service pack pour SQL2005 et plus.
        /// </summary>
        private string GetLinkFromRegistry(string _clef, string _valeurDur)
        {
            string valeur = _valeurDur;

            try
            {
                RegistryKey rKey = Registry.CurrentUser.OpenSubKey(@"Software\Dalbelor\SqlServerUpdate");
                if (rKey != null)
                {
                    object lValeur = rKey.GetValue(_clef);
                    if (lValeur != null)
                    {
                        // An empty stored string is ignored, so saving an empty link keeps the
                        // built-in one.
                        if (lValeur.ToString() != string.Empty)
                        {
                            valeur = lValeur.ToString();
                        }
                    }
                    rKey.Close();
                }
            }
            catch (System.Exception) {}

            return valeur;
        }

        /// <summary>
        /// format = key|value|link
        /// </summary>
        /// <returns>Tableau des version de SQL server dur</returns>
        public List<string> GetListeDur()
        {
            // Built only from the fields, never from the registry, so it shows the defaults even
            // after overrides are saved. Example line: "cu2014|5522|" followed by the cu2014 link.
            return new List<string>
                       {
                           "sp2016" + "|" + _sp2016 + "|" + _sp2016Link,
                           "cu2016" + "|" + _cu2016 + "|" + _cu2016Link,
                           "sp2014" + "|" + _sp2014 + "|" + _sp2014Link,
                           "cu2014" + "|" + _cu2014 + "|" + _cu2014Link,
                           "sp2012" + "|" + _sp2012 + "|" + _sp2012Link,
                           "cu2012" + "|" + _cu2012 + "|" + _cu2012Link,
                           "sp2008R2" + "|" + _sp2008R2 + "|" + _sp2008R2Link,
                           "cu2008R2" + "|" + _cu2008R2 + "|" + _cu2008R2Link,
                           "sp2008" + "|" + _sp2008 + "|" + _sp2008Link,
                           "cu2008" + "|" + _cu2008 + "|" + _cu2008Link,
                           "sp2005" + "|" + _sp2005 + "|" + _sp2005Link,
                           "cu2005" + "|" + _cu2005 + "|" + _cu2005Link
                       };
        }

        public void SauvegarderVersions(List<string> maListe)
        {
            string maKey = "";
            // Needs no reset between lines, since TryParse sets monInt to 0 whenever parsing
            // fails.
            int monInt = 0;
            string monLink = "";

            foreach (string line in maListe)
            {
                // Example "cu2014|5522|x": posSep1 is 6 and posSep2 is 11, so the key is "cu2014",
                // the value is the 4 characters from index 7 ("5522") and the link is "x".
                // Everything after the second bar goes into the link, extra bars included.
                int posSep1 = line.IndexOf("|");
                // A line with fewer than two bars gives a negative index or length, so a Substring
                // call throws; the loop stops there and lines already handled stay written.
                int posSep2 = line.IndexOf("|", posSep1 + 1);
                //ici key = _key
                maKey = line.Substring(0, posSep1);
                //value = _value
                int.TryParse(line.Substring(posSep1 + 1, posSep2 - posSep1 - 1), out monInt);
                //url = _link
                monLink = line.Substring(posSep2 + 1);

                // Creates the subkey if it is absent and opens it writable; it is reopened for
                // each line and closed at the end of the same iteration.
                RegistryKey rKey = Registry.CurrentUser.CreateSubKey(@"Software\Dalbelor\SqlServerUpdate");

                // Keys are matched exactly and case-sensitively. An unknown key writes nothing. A
                // value that failed to parse is written as 0, which GetIntFromRegistry then
                // ignores in favour of the built-in number.
                switch (maKey)
                {
                    case "sp2016":
                        // The int is stored as a registry integer value; GetIntFromRegistry reads
                        // it back through ToString and TryParse.
                        rKey.SetValue("sp2016", monInt);
                        rKey.SetValue("sp2016Link", monLink);
                        break;
                    case "sp2014":
                        rKey.SetValue("sp2014", monInt);
                        rKey.SetValue("sp2014Link", monLink);
                        break;
                    case "sp2012":
                        rKey.SetValue("sp2012", monInt);
                        rKey.SetValue("sp2012Link", monLink);
                        break;
                    case "sp2008R2":
                        rKey.SetValue("sp2008R2", monInt);
                        rKey.SetValue("sp2008R2Link", monLink);
                        break;
                    case "sp2008":
                        rKey.SetValue("sp2008", monInt);
                        rKey.SetValue("sp2008Link", monLink);
                        break;
                    case "sp2005":
                        rKey.SetValue("sp2005", monInt);
                        rKey.SetValue("sp2005Link", monLink);
                        break;
                    case "cu2016":
                        rKey.SetValue("cu2016", monInt);
                        rKey.SetValue("cu2016Link", monLink);
                        break;
                    case "cu2014":
                        rKey.SetValue("cu2014", monInt);
                        rKey.SetValue("cu2014Link", monLink);
                        break;
                    case "cu2012":
                        rKey.SetValue("cu2012", monInt);
                        rKey.SetValue("cu2012Link", monLink);
                        break;
                    case "cu2008R2":
                        rKey.SetValue("cu2008R2", monInt);
                        rKey.SetValue("cu2008R2Link", monLink);
                        break;
                    case "cu2008":
                        rKey.SetValue("cu2008", monInt);
                        rKey.SetValue("cu2008Link", monLink);
                        break;
                    case "cu2005":
                        rKey.SetValue("cu2005", monInt);
                        rKey.SetValue("cu2005Link", monLink);
                        break;
                }
                rKey.Close();
            }
        }
    }
}
