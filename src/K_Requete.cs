/*
 * Reformats a T-SQL script held in Text. Comments are stripped, punctuation is spaced out and the
 * text is split into tokens, which are then rejoined with line breaks and tab indents chosen from
 * fixed lower-case keyword lists. Parentheses drive the indent depth, two tabs per level, and a
 * counter tracks whether the open parentheses belong to a function call, inside which commas must
 * not break the line. Flags optionally put a line break before each comma, upper-case known
 * keywords, or return everything on one line instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace QuaviTro
{
    /// <summary>
    /// Classe regroupant les methodes liees aux requetes SQL
    /// </summary>
    public class K_Requete
    {
        /// <summary>
        /// Reorganiser reads this field directly, so it must be set through a constructor or Text
        /// before formatting; a null value makes the first Replace call throw.
        /// </summary>
        private string _text = null;
        public K_Requete() {}
        public K_Requete(string sql) { _text = sql; }

        #region Class properties

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        #endregion

        public string Reorganiser(bool IsVirguleRetour, bool IsKeywordUpcase, bool IsOneLine = false)
        {
            string script = _text;
            // CptOrdre counts non-empty tokens handled so far and only prevents a break before the
            // first one. CptMot is the current token's index in lEntree, used for lookbehind and
            // lookahead. NiveauTab is the indent depth in tabs, and enFunction counts open
            // function-call parentheses.
            int CptOrdre = 0;
            int CptMot = 0;
            int NiveauTab = 0;
            int enFunction = 0;

            List<string> kwDebutRequete = lKWDebutRequete();
            List<string> kwNewLine = lKWNewLine();
            List<string> kwNewLineTab = lKWNewLineTab();
            List<string> kMajuscule = lKMajuscule();
            List<string> functionWithParenth = lFunctionWithParenth();

            // Comments are removed first, because Depoluer flattens line breaks and a -- comment
            // is bounded only by its line end.
            script = this.SupprimerCommentaires(script);
            script = this.Depoluer(script);
            List<string> lEntree = GetlEntree(script);

            List<string> lSortie = new List<string>();
            // One-line mode joins the tokens with single spaces, leaving a trailing space, and
            // skips both upper-casing and the final parenthesis tightening, so "count(*)" comes
            // out as "count ( * ) ".
            if (IsOneLine)
            {
                StringBuilder sb = new StringBuilder();
                foreach (string mot in lEntree)
                {
                    sb.Append(mot);
                    sb.Append(" ");
                }
                return sb.ToString();
            }


            
            foreach (string mot in lEntree)
            {
                if (mot != string.Empty)
                {
                    // A statement-start keyword at depth zero, other than the first token, gets an
                    // extra line break. Since select, insert, delete, update, truncate and declare
                    // are also in the next list, they get a blank line before them: in "select a
                    // from b select c" an empty line precedes the second select.
                    if (kwDebutRequete.Contains(mot.ToLower()) && CptOrdre != 0 && NiveauTab == 0) { lSortie.Add(Environment.NewLine); }
                    if (kwNewLine.Contains(mot.ToLower()) && CptOrdre != 0) { lSortie.Add(Environment.NewLine + this.Tabuler(NiveauTab)); }
                    if (kwNewLineTab.Contains(mot.ToLower()))  {  lSortie.Add(Environment.NewLine + this.Tabuler(NiveauTab + 1));}
                    // The break goes before the comma, so with this flag "a , b" becomes a
                    // followed by a new line, one level deeper, starting with ", b". Inside a
                    // function call, where enFunction is above zero, commas stay on the line.
                    if (IsVirguleRetour && mot.Contains(",") && enFunction == 0) {lSortie.Add(Environment.NewLine + this.Tabuler(NiveauTab+1));}
                    // A closing parenthesis lowers the depth before it is written, so it lines up
                    // with its opener, and any ) closes one function level while enFunction is
                    // positive. Unbalanced input can drive the depth below zero, which Tabuler
                    // renders as no tabs.
                    if (mot.Contains(")")) { NiveauTab = NiveauTab - 2; if (enFunction > 0) { enFunction--; } }
                    lSortie.Add(mot + " ");
                    if (mot.Contains("("))
                    {
                        //Test pour savoir dans quelle cas on met a 1 cette variable : est on dans une function ?
                        //test : le mot precedent est dans la liste des fonction AVEC PARENTHESE
                        //test : le mot suivant n'est pas dans le debut de requete : ex. output into etait specifie dans la liste avec parenthese donc faux positif, on ne le mettait pas en indentation correcte
                        if (CptMot > 0 && CptMot + 1 < lEntree.Count && functionWithParenth.Contains(lEntree[CptMot - 1].ToLower().Replace("[", "").Replace("]", "")) && !kwDebutRequete.Contains(lEntree[CptMot +1].ToLower())) { enFunction++; }
                        // Counted as a call only when the previous token, with square brackets
                        // removed, is in the function list and the next token does not start a
                        // statement; the bounds checks keep both lookups inside lEntree. The depth
                        // rises after the ( is written, so its contents are indented, and "count (
                        // * )" opens and closes one function level, leaving the depth unchanged.
                        NiveauTab = NiveauTab + 2;
                    }
                    CptOrdre++;
                }
                // Advanced for every token, so lEntree[CptMot] always names the current token.
                CptMot++;
            }
            script = "";
            foreach (string mot in lSortie)
            {
                //On met les mot cle en majuscule si besoin
                string item = mot;
                if (IsKeywordUpcase)
                {
                    // The match is exact on the trimmed token against lower-case lists, so only
                    // tokens typed in lower case are raised, and line-break entries trim to empty
                    // and never match. with, on and join are upper-cased here without causing any
                    // break.
                    if (kwDebutRequete.Contains(item.Trim()) || kwNewLine.Contains(item.Trim()) || kwNewLineTab.Contains(item.Trim()) || functionWithParenth.Contains(item.Trim()) || kMajuscule.Contains(item.Trim()))
                    {
                        item = item.ToUpper();
                    } 
                }
                script = script + item;
            }
            // Removes the spaces just inside parentheses, so "count ( * ) " ends as "count (*) ".
            return EpurerParentheseFinal(script);

        }

        #region private methods

        private string SupprimerCommentaires(string _script)
        {
            // Real line breaks are parked under a placeholder while the two-character texts
            // backslash-n and backslash-r become line breaks; then they are restored, so both
            // kinds end a -- comment below.
            _script = _script.Replace(Environment.NewLine, "|||||");
            _script = _script.Replace("\\n", Environment.NewLine);
            _script = _script.Replace("\\r", Environment.NewLine);
            _script = _script.Replace("|||||", Environment.NewLine);
            // Each pass removes the first block comment with its markers, so the loop ends; an
            // unclosed block runs to the end of the script. Blocks go before line comments, so a
            // -- inside a block is removed with it.
            while (_script.IndexOf("/*") != -1)
            {
                int indexDebut = _script.IndexOf("/*");
                int indexFin = _script.IndexOf("*/", indexDebut);
                if (indexFin == -1) { indexFin = _script.Length; } else { indexFin = indexFin + 2; }
                _script = _script.Substring(0, indexDebut) + _script.Substring(indexFin);
            }
            while (_script.IndexOf("--") != -1)
            {
                int indexDebut = _script.IndexOf("--");
                int indexFin = _script.IndexOf(Environment.NewLine, indexDebut);
                if(indexFin ==-1){ indexFin = _script.Length; }
                // Cuts from -- up to, but not including, the line break, which stays to separate
                // the next line; with no later line break the rest of the script is dropped.
                _script = _script.Substring(0, indexDebut) + _script.Substring(indexFin);
            }
            return _script;
        }
        private string Depoluer(string requete)
        {
            // Puts spaces around commas and parentheses and after semicolons, and turns tabs and
            // line breaks into spaces, so "f(a,b)" later splits into f, (, a, the comma, b and ).
            return requete.Replace(";", "; ").Replace(",", " , ").Replace("(", " ( ").Replace(")", " ) ")
                          .Replace("\t", " ").Replace(Environment.NewLine, " ");
        }
        private string Tabuler(int niveau)
        {
            string tab = string.Empty;
            // Zero or a negative level gives an empty string.
            for(int i = 0; i < niveau; i++)
            {
                tab = tab + "\t";
            }
            return tab;
        }

        private List<string> lKWDebutRequete()
        {
            return new List<string>() { "select", "insert", "delete", "update", "truncate", "drop", "declare", "alter", "create", "if", "set", "go", "/*", "/******" };
        }
        private List<string> lKWNewLine()
        {
            return new List<string>() { "from", "where", "order", "group", "having", "union", "select", "insert", "delete", "update", "truncate", "declare", "begin", "values", "else", "pivot", "for", "print", "exec", "execute", "waitfor", "while", "restore", "backup", "end", "deallocate", "fetch", "close", ";" };
        }
        private List<string> lKWNewLineTab()
        {
            return new List<string>() { "inner", "left", "right", "full", "and", "or", "cross" };
        }
        private List<string> lKMajuscule()
        {
            return new List<string>() { "with", "on", "join" };
        }
        private List<string> lFunctionWithParenth()
        {
            return new List<string>() { 
                    "power", "pi", "rand", "radians", "round", "sign", "sin", "square", "sqrt", "tan", "year",
                    "substring", "textptr", "textvakud " ,"ascii", "nchar", "soundex", "char", "patindex", "space", "charindex", "replace", "str", "difference", "quotename", "stuff", "replicate", "len", "reverse", "unicode"
                    , "lower", "upper", "ltrim", "rtrim"
                    , "atn2", "atan", "asin", "abs", "acos", "cast", "ceiling", "coalesce", "convert", "cos", "cot", "count", "cursor_status"
                    , "datalength", "datediff", "dateadd", "datename", "datepart", "day", "degrees", "exp", "floor", "getdate", "getutcdate"
                    , "isnull", "log", "log10", "month", "newid", "sum"
                    , "in", "identity", "varchar", "char", "nvarchar", "nchar", "decimal", "binary", "datetime2", "datetimeoffset", "numeric", "time" , "varbinary"
                    }
            // An opening parenthesis after one of these names is treated as a call, keeping its
            // commas on the line. The list also holds in and type names such as varchar and
            // decimal, so value lists and sizes behave the same way.
            ;     //fonctions et autres opérateur necessitant une parenthese juste derriere
        }
        private List<string> GetlEntree(string requete)
        {
            char[] delimitrice = { ' ', '\t' };
            string[] listeInchangé = requete.Split(delimitrice);

            List<string> lEntre = new List<string>(listeInchangé);
            // Consecutive separators leave empty strings, which are dropped here, so every index
            // in the returned list is a real token.
            return lEntre.Where(s => s != string.Empty).ToList();
        }
        private string EpurerParentheseFinal(string requete)
        {
            return requete.Replace("( ", "(").Replace(" )", ")");
        }
        #endregion
    }
}
