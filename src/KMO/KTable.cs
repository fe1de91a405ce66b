/*
 * Builds T-SQL text for CRUD procedures on one SMO table. Each public method gives Scripter a flag
 * saying whether a primary key is needed and a lambda that writes the procedure's name, parameters
 * and body. Scripter writes the header first and END (plus GO) last, so each lambda leaves BEGIN
 * open. Names are bracket-quoted by Nom, parameters are formed by Parametre and types by TypeSql.
 * Identity and computed columns never become Insert or Update inputs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Management.Smo;

namespace KMO
{
    /// <summary>
    /// Génération des procédures stockées CRUD d'une table SMO. Each method returns the header as
    /// given, a newline, then the script; with go each batch ends with GO. A failure returns text
    /// that starts with the scripting error marker, followed by the reason.
    /// </summary>
    public static class KTable
    {
        /// <summary>
        /// Every failure result starts with this line, and the reason follows on the next line
        /// after "-- ".
        /// </summary>
        private const string MarqueurErreur = "-- ####### Scripting error #######";

        public static string ScriptProcedureList(Table t, string header, bool go)
        {
            // List needs no key and takes no parameters, so Procedure writes an empty line where
            // the parameter list goes.
            return Scripter(t, header, go, false, (sb, cles) =>
            {
                Procedure(sb, t, "_List", new List<Column>());
                sb.AppendLine("\tSELECT " + ListeColonnes(t.Columns.Cast<Column>(), "") + " FROM " + NomTable(t) + ";");
            });
        }

        public static string ScriptProcedureSelect(Table t, string header, bool go)
        {
            return Scripter(t, header, go, true, (sb, cles) =>
            {
                Procedure(sb, t, "_Select", cles);
                // For a key Id on dbo.Client this gives SELECT [Id], [Nom] FROM [dbo].[Client]
                // WHERE [Id] = @Id; a composite key adds one equality per key column, joined by
                // AND.
                sb.AppendLine("\tSELECT " + ListeColonnes(t.Columns.Cast<Column>(), "") + " FROM " + NomTable(t) + " WHERE " + Egalites(cles, " AND ") + ";");
            });
        }

        public static string ScriptProcedureInsert(Table t, string header, bool go)
        {
            return Scripter(t, header, go, false, (sb, cles) =>
            {
                // Columns and parameters come from the same list in the same order, so VALUES
                // lines up with the column list. A key column is included unless it is identity or
                // computed.
                List<Column> colonnes = ColonnesModifiables(t).ToList();
                Procedure(sb, t, "_Insert", colonnes);
                sb.AppendLine("\tINSERT INTO " + NomTable(t) + " (" + ListeColonnes(colonnes, "") + ")");
                sb.AppendLine("\tVALUES (" + string.Join(", ", colonnes.Select(Parametre)) + ");");
            });
        }

        public static string ScriptProcedureUpdate(Table t, string header, bool go)
        {
            return Scripter(t, header, go, true, (sb, cles) =>
            {
                // Key columns come first as parameters, then the other modifiable columns. SET
                // writes only the non-key columns, and the keys go to WHERE.
                List<Column> colonnes = ColonnesModifiables(t).Where(c => !c.InPrimaryKey).ToList();
                Procedure(sb, t, "_Update", cles.Concat(colonnes).ToList());
                sb.AppendLine("\tUPDATE " + NomTable(t) + " SET " + Egalites(colonnes, ", ") + " WHERE " + Egalites(cles, " AND ") + ";");
            });
        }

        public static string ScriptProcedureDelete(Table t, string header, bool go)
        {
            return Scripter(t, header, go, true, (sb, cles) =>
            {
                Procedure(sb, t, "_Delete", cles);
                sb.AppendLine("\tDELETE FROM " + NomTable(t) + " WHERE " + Egalites(cles, " AND ") + ";");
            });
        }

        /// <summary>
        /// A table type of the key columns, then a procedure that joins a READONLY parameter of that
        /// type to the table.
        /// </summary>
        public static string ScriptProcedureSelectWithTVP(Table t, string header, bool go)
        {
            return Scripter(t, header, go, true, (sb, cles) =>
            {
                // For dbo.Client the type is [dbo].[Client_TVP], with one column per key column.
                string type = Nom(t.Schema) + "." + Nom(t.Name + "_TVP");
                sb.AppendLine("CREATE TYPE " + type + " AS TABLE (" + string.Join(", ", cles.Select(c => Nom(c.Name) + " " + TypeSql(c.DataType))) + ");");
                // CREATE PROCEDURE must open its own batch, so GO here separates it from CREATE
                // TYPE.
                if (go)
                    sb.AppendLine("GO");
                sb.AppendLine("CREATE PROCEDURE " + Nom(t.Schema) + "." + Nom(t.Name + "_SelectTVP"));
                sb.AppendLine("\t@liste " + type + " READONLY");
                sb.AppendLine("AS");
                sb.AppendLine("BEGIN");
                sb.AppendLine("\tSET NOCOUNT ON;");
                // The table is aliased t so that its columns are told apart from the same-named
                // columns of @liste.
                sb.AppendLine("\tSELECT " + ListeColonnes(t.Columns.Cast<Column>(), "t.") + " FROM " + NomTable(t) + " t");
                sb.AppendLine("\t\tINNER JOIN @liste l ON " + string.Join(" AND ", cles.Select(c => "t." + Nom(c.Name) + " = l." + Nom(c.Name))) + ";");
            });
        }

        #region outils

        /// <summary>
        /// Writes the header, hands the body to ecrire, closes the procedure. Any exception, or a
        /// missing primary key where one is needed, gives the error text instead.
        /// </summary>
        private static string Scripter(Table t, string header, bool go, bool cleRequise, Action<StringBuilder, List<Column>> ecrire)
        {
            try
            {
                // Key columns are taken in the table's column order, which sets the order of
                // parameters and equalities.
                List<Column> cles = t.Columns.Cast<Column>().Where(c => c.InPrimaryKey).ToList();
                // Example result: the marker, then "-- The table [dbo].[Log] has no primary key.",
                // with no header.
                if (cleRequise && cles.Count == 0)
                    return MarqueurErreur + Environment.NewLine + "-- The table " + NomTable(t) + " has no primary key.";

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(header);
                ecrire(sb, cles);
                // This END closes the BEGIN written by Procedure or by the TVP lambda.
                sb.AppendLine("END");
                if (go)
                    sb.AppendLine("GO");
                return sb.ToString();
            }
            catch (Exception ex)
            {
                // Any exception thrown while reading SMO properties or writing, such as a null
                // name reaching Nom, ends up here as text.
                return MarqueurErreur + Environment.NewLine + "-- " + ex.Message;
            }
        }

        private static void Procedure(StringBuilder sb, Table t, string suffixe, List<Column> parametres)
        {
            sb.AppendLine("CREATE PROCEDURE " + Nom(t.Schema) + "." + Nom(t.Name + suffixe));
            // Each parameter goes on its own tab-indented line, separated by commas, e.g. "\t@Id
            // int," then "\t@Nom nvarchar(50)".
            sb.AppendLine(string.Join("," + Environment.NewLine, parametres.Select(c => "\t" + Parametre(c) + " " + TypeSql(c.DataType))));
            sb.AppendLine("AS");
            sb.AppendLine("BEGIN");
            sb.AppendLine("\tSET NOCOUNT ON;");
        }

        /// <summary>
        /// Every column but identity and computed ones, which SQL Server fills itself.
        /// </summary>
        private static IEnumerable<Column> ColonnesModifiables(Table t)
        {
            return t.Columns.Cast<Column>().Where(c => !c.Identity && !c.Computed);
        }

        private static string ListeColonnes(IEnumerable<Column> colonnes, string prefixe)
        {
            return string.Join(", ", colonnes.Select(c => prefixe + Nom(c.Name)));
        }

        private static string Egalites(IEnumerable<Column> colonnes, string separateur)
        {
            return string.Join(separateur, colonnes.Select(c => Nom(c.Name) + " = " + Parametre(c)));
        }

        private static string NomTable(Table t)
        {
            return Nom(t.Schema) + "." + Nom(t.Name);
        }

        private static string Nom(string nom)
        {
            // A closing bracket is doubled inside the quotes, so a]b becomes [a]]b].
            return "[" + nom.Replace("]", "]]") + "]";
        }

        /// <summary>
        /// The parameter takes the column name, with what a parameter name cannot hold as "_".
        /// </summary>
        private static string Parametre(Column c)
        {
            // For example, "Order Date" becomes @Order_Date, and "Prix-HT" becomes @Prix_HT.
            return "@" + Regex.Replace(c.Name, @"[^\w]", "_");
        }

        /// <summary>
        /// The column type as T-SQL writes it: length or max, precision and scale.
        /// </summary>
        private static string TypeSql(DataType type)
        {
            switch (type.SqlDataType)
            {
                case SqlDataType.VarCharMax:
                case SqlDataType.NVarCharMax:
                case SqlDataType.VarBinaryMax:
                    // The max variants always write (max).
                    return type.Name + "(max)";
                case SqlDataType.Char:
                case SqlDataType.VarChar:
                case SqlDataType.NChar:
                case SqlDataType.NVarChar:
                case SqlDataType.Binary:
                case SqlDataType.VarBinary:
                    // For example, nvarchar of length 50 gives nvarchar(50), and a negative length
                    // also gives max.
                    return type.Name + "(" + (type.MaximumLength < 0 ? "max" : type.MaximumLength.ToString()) + ")";
                case SqlDataType.Decimal:
                case SqlDataType.Numeric:
                    // For example, precision 18 and scale 2 give decimal(18, 2).
                    return type.Name + "(" + type.NumericPrecision + ", " + type.NumericScale + ")";
                case SqlDataType.Time:
                case SqlDataType.DateTime2:
                case SqlDataType.DateTimeOffset:
                    // The fractional-seconds scale goes in the parentheses, e.g. datetime2(7).
                    return type.Name + "(" + type.NumericScale + ")";
                case SqlDataType.UserDefinedDataType:
                case SqlDataType.UserDefinedType:
                    // User-defined types are schema-qualified and quoted, with no length.
                    return Nom(type.Schema) + "." + Nom(type.Name);
                default:
                    // Every other type is written by its name alone, e.g. int or datetime.
                    return type.Name;
            }
        }

        #endregion
    }
}
