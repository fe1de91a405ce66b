// Stand-in for SQL Server used by the tests and the example, not part of the library.
// Runs T-SQL on one SQLite store: ScriptDom splits each batch into statements, IF / ELSE,
// BEGIN END, DECLARE, SET and SELECT @v = are run here, and every other statement goes to SQLite
// after a plain rewrite of the T-SQL that SQLite lacks. What it does not support is an error.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class Moteur
    {
        private readonly SqliteConnection _base;
        private readonly object _verrou = new object();

        public Moteur()
        {
            Fonctions.Enregistrer();
            // Each Moteur has its own in-memory store. Its data lasts only while this connection
            // is open, unlike a SQL Server database.
            _base = new SqliteConnection("Data Source=:memory:");
            _base.Open();
            string schema;
            using (var flux = typeof(Moteur).Assembly.GetManifestResourceStream("schema.sql"))
            using (var lecteur = new StreamReader(flux))
                schema = lecteur.ReadToEnd();
            using (var commande = new SqliteCommand("ATTACH ':memory:' AS sys; ATTACH ':memory:' AS msdb;" + schema, _base))
                commande.ExecuteNonQuery();
        }

        public List<Resultat> Executer(string texte, Dictionary<string, Parametre> variables, Session session)
        {
            IList<ParseError> erreurs;
            TSqlFragment script = new TSql150Parser(true).Parse(new StringReader(texte), out erreurs);
            if (erreurs.Count > 0)
                throw new Exception(erreurs[0].Message);

            lock (_verrou)
            {
                var execution = new Execution(_base, script, variables, session);
                try
                {
                    // All batches of one request share one Execution and its variables, so a
                    // variable set before GO is still set after it. SQL Server scopes variables to
                    // their batch.
                    foreach (TSqlBatch batch in ((TSqlScript)script).Batches)
                    {
                        foreach (TSqlStatement instruction in batch.Statements)
                            execution.Instruction(instruction);
                    }
                }
                catch (SqliteException ex)
                {
                    throw new NotSupportedException("The SQL Server stand-in does not support this statement: " + ex.Message.Replace("\n", " ").Replace("\r", "") + " in: " + execution.DernierTexte);
                }
                return execution.Resultats;
            }
        }
    }

    /// <summary>
    /// One request: its tokens, the rewrites found in its syntax tree, its variables.
    /// </summary>
    internal class Execution : TSqlFragmentVisitor
    {
        private static readonly Regex TexteDate = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

        private readonly SqliteConnection _base;
        private readonly IList<TSqlParserToken> _jetons;
        private readonly Dictionary<string, Parametre> _variables;
        private readonly Session _session;
        // Rewrites by token index: a range replaced, text put before or after a token
        private readonly Dictionary<int, Tuple<int, Func<string>>> _remplace = new Dictionary<int, Tuple<int, Func<string>>>();
        private readonly Dictionary<int, string> _avant = new Dictionary<int, string>();
        private readonly Dictionary<int, List<Func<string>>> _apres = new Dictionary<int, List<Func<string>>>();
        private HashSet<string> _utilisees;
        private long _nombreLignes;

        public readonly List<Resultat> Resultats = new List<Resultat>();

        public Execution(SqliteConnection db, TSqlFragment script, Dictionary<string, Parametre> variables, Session session)
        {
            _base = db;
            _jetons = script.ScriptTokenStream;
            _variables = variables;
            _session = session;
            script.Accept(this);
        }

        #region instructions

        public void Instruction(TSqlStatement instruction)
        {
            if (instruction is BeginEndBlockStatement)
            {
                foreach (TSqlStatement i in ((BeginEndBlockStatement)instruction).StatementList.Statements)
                    Instruction(i);
            }
            else if (instruction is IfStatement)
            {
                var si = (IfStatement)instruction;
                // From the token after IF: ScriptDom starts an EXISTS predicate at its subquery
                if (Convert.ToInt64(Scalaire("CASE WHEN " + Texte(si.FirstTokenIndex + 1, si.Predicate.LastTokenIndex) + " THEN 1 ELSE 0 END")) == 1)
                    Instruction(si.ThenStatement);
                else if (si.ElseStatement != null)
                    Instruction(si.ElseStatement);
            }
            else if (instruction is DeclareVariableStatement)
            {
                foreach (DeclareVariableElement d in ((DeclareVariableStatement)instruction).Declarations)
                    Affecter(d.VariableName.Value, d.Value == null ? null : Scalaire(Texte(d.Value)));
            }
            else if (instruction is SetVariableStatement && ((SetVariableStatement)instruction).AssignmentKind == AssignmentKind.Equals)
            {
                var set = (SetVariableStatement)instruction;
                Affecter(set.Variable.Name, Scalaire(Texte(set.Expression)));
            }
            else if (instruction is UseStatement)
            {
                // Only the name is recorded, for DB_NAME(). There is no check that the database
                // exists and the store does not change, whereas SQL Server fails on an unknown
                // database.
                _session.Base = ((UseStatement)instruction).DatabaseName.Value;
            }
            else if (instruction is SelectStatement || instruction is InsertStatement || instruction is UpdateStatement || instruction is DeleteStatement)
            {
                Requete(instruction);
            }
            else
            {
                // Statements SQL Server runs but this stub lacks, such as EXEC, CREATE, PRINT,
                // WHILE or SET @v += 1, throw here.
                throw new NotSupportedException("The SQL Server stand-in does not support this statement: " + instruction.GetType().Name + ".");
            }
        }

        /// <summary>
        /// A statement for SQLite. SELECT @v = ... keeps the last row's values in the variables.
        /// </summary>
        private void Requete(TSqlStatement instruction)
        {
            var requete = (instruction as SelectStatement)?.QueryExpression as QuerySpecification;
            List<SelectSetVariable> affectations = requete == null ? new List<SelectSetVariable>() : requete.SelectElements.OfType<SelectSetVariable>().ToList();

            var res = new Resultat();
            using (SqliteCommand commande = Commande(Texte(instruction)))
            using (SqliteDataReader lecteur = commande.ExecuteReader())
            {
                if (lecteur.FieldCount == 0)
                {
                    // This count feeds @@ROWCOUNT and changes only after SELECT, INSERT, UPDATE
                    // and DELETE. In SQL Server, statements such as USE also reset it.
                    res.Nombre = _nombreLignes = lecteur.RecordsAffected;
                    Resultats.Add(res);
                    return;
                }

                res.Lignes = new List<object[]>();
                while (lecteur.Read())
                {
                    var ligne = new object[lecteur.FieldCount];
                    for (int i = 0; i < ligne.Length; i++)
                        ligne[i] = lecteur.IsDBNull(i) ? null : lecteur.GetValue(i);
                    res.Lignes.Add(ligne);
                }
                res.Nombre = _nombreLignes = res.Lignes.Count;

                if (affectations.Count > 0)
                {
                    foreach (object[] ligne in res.Lignes)
                    {
                        for (int i = 0; i < affectations.Count; i++)
                            Affecter(affectations[i].Variable.Name, Normaliser(ligne[i]));
                    }
                    return;
                }

                res.Colonnes = new List<Colonne>();
                for (int i = 0; i < lecteur.FieldCount; i++)
                    res.Colonnes.Add(new Colonne { Nom = lecteur.GetName(i), Type = TypeColonne(lecteur.GetDataTypeName(i), res.Lignes.Select(l => l[i])) });
            }
            Resultats.Add(res);
        }

        private object Scalaire(string expression)
        {
            using (SqliteCommand commande = Commande("SELECT " + expression))
                return Normaliser(commande.ExecuteScalar());
        }

        private void Affecter(string nom, object valeur)
        {
            Parametre p;
            if (!_variables.TryGetValue(nom.ToLowerInvariant(), out p))
                _variables[nom.ToLowerInvariant()] = p = new Parametre { Nom = nom };
            p.Valeur = valeur;
        }

        public string DernierTexte;

        private SqliteCommand Commande(string texte)
        {
            DernierTexte = texte;
            var commande = new SqliteCommand(texte, _base);
            foreach (string nom in _utilisees)
            {
                Parametre p;
                if (!_variables.TryGetValue(nom, out p))
                    throw new Exception("Must declare the scalar variable \"" + nom + "\".");
                commande.Parameters.Add(new SqliteParameter(nom, p.Valeur ?? DBNull.Value));
            }
            return commande;
        }

        /// <summary>
        /// Values as the store keeps them: a datetime as its text, a bit as 0 or 1.
        /// </summary>
        private static object Normaliser(object valeur)
        {
            if (valeur is DBNull) return null;
            if (valeur is DateTime) return Valeurs.TexteDate((DateTime)valeur);
            if (valeur is bool) return (bool)valeur ? 1L : 0L;
            return valeur;
        }

        /// <summary>
        /// A table column keeps its declared T-SQL type; an expression takes its type from its
        /// values.
        /// </summary>
        private static TypeTds TypeColonne(string declare, IEnumerable<object> valeurs)
        {
            string type = (declare ?? string.Empty).ToLowerInvariant();
            if (type.Contains("bigint")) return TypeTds.GrandEntier;
            if (type.Contains("int")) return TypeTds.Entier;
            if (type == "bit") return TypeTds.Bit;
            if (type.StartsWith("datetime") || type == "date") return TypeTds.Date;
            if (type == "float" || type == "real" || type.StartsWith("numeric") || type.StartsWith("decimal")) return TypeTds.Flottant;
            if (type.Contains("binary")) return TypeTds.Binaire;
            if (type.Length > 0) return TypeTds.Texte;

            List<object> presentes = valeurs.Where(v => v != null).ToList();
            // An expression column with no non-null value is reported as text, whatever type SQL
            // Server would give it.
            if (presentes.Count == 0) return TypeTds.Texte;
            if (presentes.All(v => v is long || v is int))
                return presentes.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? TypeTds.Entier : TypeTds.GrandEntier;
            if (presentes.All(v => v is double)) return TypeTds.Flottant;
            if (presentes.All(v => v is byte[])) return TypeTds.Binaire;
            if (presentes.All(v => v is DateTime || (v is string && TexteDate.IsMatch((string)v)))) return TypeTds.Date;
            return TypeTds.Texte;
        }

        #endregion

        #region réécriture

        private void Remplacer(TSqlFragment f, Func<string> texte)
        {
            _remplace[f.FirstTokenIndex] = Tuple.Create(f.LastTokenIndex, texte);
        }

        public override void Visit(QuerySpecification q)
        {
            // TOP n becomes LIMIT n at the end of its own query, subqueries included
            if (q.TopRowFilter != null)
            {
                if (q.TopRowFilter.Percent || q.TopRowFilter.WithTies)
                    throw new NotSupportedException("The SQL Server stand-in does not support TOP PERCENT or WITH TIES.");
                TopRowFilter top = q.TopRowFilter;
                Remplacer(top, () => string.Empty);
                if (!_apres.ContainsKey(q.LastTokenIndex))
                    _apres[q.LastTokenIndex] = new List<Func<string>>();
                _apres[q.LastTokenIndex].Add(() => " LIMIT " + Rendre(top.Expression));
            }
            // SELECT @v = expression: SQLite reads the expression
            foreach (SelectSetVariable s in q.SelectElements.OfType<SelectSetVariable>())
                _remplace[s.FirstTokenIndex] = Tuple.Create(s.Expression.FirstTokenIndex - 1, (Func<string>)(() => string.Empty));
        }

        public override void Visit(DeleteSpecification d)
        {
            // DELETE t WHERE ... : SQLite needs the FROM
            int precedent = d.Target.FirstTokenIndex - 1;
            while (precedent > 0 && _jetons[precedent].TokenType == TSqlTokenType.WhiteSpace)
                precedent--;
            if (_jetons[precedent].TokenType != TSqlTokenType.From)
                _avant[d.Target.FirstTokenIndex] = "FROM ";
        }

        public override void Visit(FunctionCall f)
        {
            string nom = f.FunctionName.Value.ToUpperInvariant();
            switch (nom)
            {
                case "ISNULL":
                    // SQLite reads ISNULL as an operator; IFNULL is the same function
                    Remplacer(f.FunctionName, () => "IFNULL");
                    break;
                case "DATEADD":
                    // The date part is a word, not a column: it goes to DATEADD as text
                    if (f.Parameters.Count == 3 && _jetons[f.Parameters[0].FirstTokenIndex].TokenType == TSqlTokenType.Identifier)
                        Remplacer(f.Parameters[0], () => "'" + _jetons[f.Parameters[0].FirstTokenIndex].Text + "'");
                    break;
                // The names are looked up in sys through a derived table whose renamed columns
                // cannot hide the outer query's columns that the argument names
                case "DB_NAME":
                    Remplacer(f, () => f.Parameters.Count == 0
                        ? "'" + _session.Base.Replace("'", "''") + "'"
                        : "(SELECT stand_in_nom FROM (SELECT name AS stand_in_nom, database_id AS stand_in_id FROM sys.databases) WHERE stand_in_id = (" + Rendre(f.Parameters[0]) + "))");
                    break;
                case "OBJECT_NAME":
                    Remplacer(f, () => "(SELECT stand_in_nom FROM (SELECT name AS stand_in_nom, object_id AS stand_in_id FROM sys.objects) WHERE stand_in_id = (" + Rendre(f.Parameters[0]) + "))");
                    break;
                case "OBJECT_ID":
                    var litteral = f.Parameters.Count == 1 ? f.Parameters[0] as StringLiteral : null;
                    if (litteral == null)
                        throw new NotSupportedException("The SQL Server stand-in supports OBJECT_ID of a literal name only.");
                    // Only the last part of the name is looked up, by name alone, so the schema,
                    // database and object type play no part: "dbo.t" and "autre.t" give the same
                    // id.
                    string table = litteral.Value.Split('.').Last().Trim('[', ']');
                    Remplacer(f, () => "(SELECT object_id FROM sys.objects WHERE name = '" + table.Replace("'", "''") + "')");
                    break;
            }
        }

        /// <summary>
        /// The text of one SQLite command, with the variables it reads.
        /// </summary>
        private string Texte(TSqlFragment f)
        {
            return Texte(f.FirstTokenIndex, f.LastTokenIndex);
        }

        private string Texte(int debut, int fin)
        {
            _utilisees = new HashSet<string>();
            return Rendre(debut, fin);
        }

        private string Rendre(TSqlFragment f)
        {
            return Rendre(f.FirstTokenIndex, f.LastTokenIndex);
        }

        /// <summary>
        /// The SQLite text of tokens debut to fin: the syntax-tree rewrites above, then the token
        /// rewrites: (nolock) hints dropped, dbo and database prefixes dropped, N'' literals,
        /// variables in lower case, @@ROWCOUNT.
        /// </summary>
        private string Rendre(int debut, int fin)
        {
            var sb = new StringBuilder();
            int i = debut;
            while (i <= fin)
            {
                string avant;
                if (_avant.TryGetValue(i, out avant))
                    sb.Append(avant);

                Tuple<int, Func<string>> remplace;
                int dernier = i;
                string texte;
                TSqlParserToken jeton = _jetons[i];
                if (_remplace.TryGetValue(i, out remplace))
                {
                    dernier = remplace.Item1;
                    texte = remplace.Item2();
                }
                else if (jeton.TokenType == TSqlTokenType.LeftParenthesis && EstNolock(i, fin, out dernier))
                    texte = " ";
                else if ((jeton.TokenType == TSqlTokenType.Identifier || jeton.TokenType == TSqlTokenType.QuotedIdentifier) && (i == 0 || _jetons[i - 1].TokenType != TSqlTokenType.Dot))
                    texte = Nom(i, fin, out dernier);
                else if (jeton.TokenType == TSqlTokenType.UnicodeStringLiteral)
                    texte = jeton.Text.Substring(1);
                else if (jeton.TokenType == TSqlTokenType.Variable && jeton.Text.StartsWith("@@"))
                {
                    // Every @@ function other than @@ROWCOUNT throws, @@SERVERNAME and @@VERSION
                    // among them, where SQL Server would return a value.
                    if (!jeton.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase))
                        throw new NotSupportedException("The SQL Server stand-in does not support " + jeton.Text + ".");
                    texte = _nombreLignes.ToString(CultureInfo.InvariantCulture);
                }
                else if (jeton.TokenType == TSqlTokenType.Variable)
                {
                    texte = jeton.Text.ToLowerInvariant();
                    _utilisees.Add(texte);
                }
                else
                    texte = jeton.Text;

                sb.Append(texte);
                for (int j = i; j <= dernier; j++)
                {
                    List<Func<string>> apres;
                    if (_apres.TryGetValue(j, out apres))
                        foreach (Func<string> a in apres)
                            sb.Append(a());
                }
                i = dernier + 1;
            }
            return sb.ToString();
        }

        private int Suivant(int i)
        {
            i++;
            while (i < _jetons.Count && _jetons[i].TokenType == TSqlTokenType.WhiteSpace)
                i++;
            return i;
        }

        private bool EstNolock(int i, int fin, out int dernier)
        {
            int mot = Suivant(i);
            int ferme = Suivant(mot);
            bool nolock = ferme <= fin && _jetons[mot].Text.Equals("nolock", StringComparison.OrdinalIgnoreCase)
                && _jetons[ferme].TokenType == TSqlTokenType.RightParenthesis;
            dernier = nolock ? ferme : i;
            return nolock;
        }

        /// <summary>
        /// A dotted name: dbo.t is t, msdb.dbo.t is msdb.t (the attached msdb), x.sys.t is sys.t
        /// (the attached sys), any other db.dbo.t is t.
        /// </summary>
        private string Nom(int i, int fin, out int dernier)
        {
            var parties = new List<string> { _jetons[i].Text };
            dernier = i;
            while (dernier + 2 <= fin && _jetons[dernier + 1].TokenType == TSqlTokenType.Dot
                && (_jetons[dernier + 2].TokenType == TSqlTokenType.Identifier || _jetons[dernier + 2].TokenType == TSqlTokenType.QuotedIdentifier))
            {
                parties.Add(_jetons[dernier + 2].Text);
                dernier += 2;
            }

            Func<string, string> simple = p => p.Trim('[', ']').ToLowerInvariant();
            int n = parties.Count;
            if (n >= 3)
            {
                if (simple(parties[n - 2]) == "sys") return "sys." + parties[n - 1];
                if (simple(parties[n - 3]) == "msdb") return "msdb." + parties[n - 1];
                // Database names other than msdb are dropped, so every database reads the same
                // tables, whereas SQL Server reads each database's own.
                return parties[n - 1];
            }
            if (n == 2 && simple(parties[0]) == "dbo")
                return parties[1];
            return string.Join(".", parties);
        }

        #endregion
    }
}
