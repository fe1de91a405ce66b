/*
 * Formats T-SQL text and pulls object names out of it with the ScriptDom parser. ReformatQuery
 * parses the whole script and rebuilds it with the caller's layout options. ReformatQueryOneLine
 * first runs ReformatQuery with default options, then parses the result again and flattens its
 * whitespace. GetTableList and GetProcedureList only tokenize the text; both go through
 * GetObjectList, which takes the identifier, with any dotted qualifiers, that follows chosen
 * keywords. Nothing is kept between calls, since each call builds its own parser, and parse
 * failures come back as text, either in the out parameter or in place of the name list.
 */
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Data.SqlClient;
using System.Data;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace QuaviTro
{
    public static class KQuery
    {
        /// <summary>
        /// When parsing fails, the input is returned unchanged and error holds every parser
        /// message, joined with no separator. On success, error stays empty.
        /// </summary>
        public static string ReformatQuery(string query, SqlScriptGeneratorOptions options, out string error)
        {
            var formattedQuery = string.Empty;
            error = string.Empty;

            TextReader tr = new StringReader(query);          
            // The true argument starts the parser with QUOTED_IDENTIFIER on, so double-quoted text
            // is read as an identifier rather than as a string literal.
            TSqlParser parser = new TSql130Parser(true);
            IList<ParseError> errors = new List<ParseError>();

            TSqlFragment fragment = parser.Parse(tr, out errors);
            if (errors.Any())
            {
                foreach (var er in errors)
                {
                    error += er.Message;
                }
                return query;
            }
                
            // instantiate a formatter object
            Sql130ScriptGenerator formatter = new Sql130ScriptGenerator();
            // Each layout option is copied from the caller's options except IndentationSize, which
            // is fixed at 4 whatever the caller set. Generator options not listed here keep their
            // defaults.
            formatter.Options.AlignClauseBodies = options.AlignClauseBodies;
            formatter.Options.AlignColumnDefinitionFields = options.AlignColumnDefinitionFields;
            formatter.Options.AlignSetClauseItem = options.AlignSetClauseItem;
            formatter.Options.AsKeywordOnOwnLine = options.AsKeywordOnOwnLine;
            formatter.Options.IncludeSemicolons = options.IncludeSemicolons;
            formatter.Options.IndentSetClause = options.IndentSetClause;
            formatter.Options.IndentationSize = 4;
            formatter.Options.KeywordCasing = options.KeywordCasing;
            formatter.Options.MultilineInsertSourcesList = options.MultilineInsertSourcesList;
            formatter.Options.MultilineInsertTargetsList = options.MultilineInsertTargetsList;
            formatter.Options.MultilineSelectElementsList = options.MultilineSelectElementsList;
            formatter.Options.MultilineSetClauseItems = options.MultilineSetClauseItems;
            formatter.Options.MultilineViewColumnsList = options.MultilineViewColumnsList;
            formatter.Options.MultilineWherePredicatesList = options.MultilineWherePredicatesList;
            formatter.Options.NewLineBeforeOpenParenthesisInMultilineList = options.NewLineBeforeOpenParenthesisInMultilineList;
            formatter.Options.NewLineBeforeCloseParenthesisInMultilineList = options.NewLineBeforeCloseParenthesisInMultilineList;
            formatter.Options.NewLineBeforeFromClause = options.NewLineBeforeFromClause;
            formatter.Options.NewLineBeforeGroupByClause = options.NewLineBeforeGroupByClause;
            formatter.Options.NewLineBeforeHavingClause = options.NewLineBeforeHavingClause;
            formatter.Options.NewLineBeforeJoinClause = options.NewLineBeforeJoinClause;
            formatter.Options.NewLineBeforeOffsetClause = options.NewLineBeforeOffsetClause;
            formatter.Options.NewLineBeforeOrderByClause = options.NewLineBeforeOrderByClause;
            formatter.Options.NewLineBeforeOutputClause = options.NewLineBeforeOutputClause;
            formatter.Options.NewLineBeforeWhereClause = options.NewLineBeforeWhereClause;


            formatter.GenerateScript(fragment, out formattedQuery);
            return formattedQuery;
        }

        /// <summary>
        /// When parsing fails, the latest text is returned with error holding the messages; this is
        /// the input itself if the first pass failed.
        /// </summary>
        public static string ReformatQueryOneLine(string query, out string error)
        {
            error = string.Empty;

            // This is formatted first with default options, then re-parsed. If this first pass
            // fails, parsing continues on the unchanged text, which fails again with the same
            // messages.
            query = KQuery.ReformatQuery(query, new SqlScriptGeneratorOptions(), out error);

            TextReader tr = new StringReader(query);
            TSqlParser parser = new TSql130Parser(true);
            IList<ParseError> errors = new List<ParseError>();

            TSqlFragment fragment = parser.Parse(tr, out errors);
            if (errors.Any())
            {
                // The first pass gave the same messages for the same text; they are listed once.
                error = string.Empty;
                foreach (var er in errors)
                {
                    error += er.Message;
                }
                return query;
            }

            // Tokens come from the second parse, so the flattened result is built from the
            // formatted text, not from the caller's original spacing.
            var sb = new StringBuilder();
            // Every whitespace token, newlines included, becomes a single space. All other
            // tokens, including comments, are copied as they are.
            foreach (var token in fragment.ScriptTokenStream)
            {
                if (token.TokenType != TSqlTokenType.WhiteSpace)
                {
                    sb.Append(token.Text);
                }
                else
                {
                    sb.Append(" ");
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Takes names that follow FROM, JOIN, UPDATE, INTO, DELETE or TABLE. In "DELETE FROM T",
        /// DELETE is followed by a keyword and yields nothing, then FROM yields "T". "INSERT INTO
        /// dbo.T" yields "dbo.T".
        /// </summary>
        public static List<string> GetTableList(string query)
        {
            var fromTokenTypes = new TSqlTokenType[]
            {
                TSqlTokenType.From,
                TSqlTokenType.Join,
                TSqlTokenType.Update,
                TSqlTokenType.Into,
                TSqlTokenType.Delete,
                TSqlTokenType.Table,
            };

            return GetObjectList(query, fromTokenTypes);
        }

        /// <summary>
        /// Takes names that follow EXEC, EXECUTE, PROC or PROCEDURE, so both "EXEC dbo.p" and
        /// "CREATE PROCEDURE dbo.p" yield "dbo.p".
        /// </summary>
        public static List<string> GetProcedureList(string query)
        {
            var fromTokenTypes = new TSqlTokenType[]
            {
                TSqlTokenType.Exec,
                TSqlTokenType.Execute,
                TSqlTokenType.Proc,
                TSqlTokenType.Procedure
            };

            return GetObjectList(query, fromTokenTypes);
        }


        /// <summary>
        /// Returns a sorted list of names without duplicates. If tokenizing fails, it returns one
        /// "Error: ..." line per error instead, so callers get both kinds of result through the
        /// same list. Only tokens are read and no syntax tree is built, so SQL that tokenizes but
        /// is not valid syntax still yields names.
        /// </summary>
        private static List<string> GetObjectList(string query, TSqlTokenType[] fromTokenTypes)
        {
            IList<ParseError> errors = new List<ParseError>();
            var identifierList = new List<string>();
            StringBuilder _sb = new StringBuilder(128);
            TSql120Parser _parser = new TSql120Parser(true);

            var quotedIdentifierTypes = new TSqlTokenType[]
            {
                TSqlTokenType.QuotedIdentifier,
                TSqlTokenType.Identifier,
            };

            using (TextReader tr = new StringReader(query))
            {
                var tkStream = _parser.GetTokenStream(tr, out errors);
                if (errors.Count > 0)
                {
                    List<string> errList = errors.Select(e => "Error: " + e.Number + " Line: " + e.Line + " Column: " + e.Column + " Offset: " + e.Offset + " Message: " + e.Message).ToList();
                    return errList;
                }

                for (int i = 0; i < tkStream.Count; i++)
                {
                    // Only the first identifier after a keyword is taken, so "FROM a, b" gives "a"
                    // but not "b".
                    if (fromTokenTypes.Contains(tkStream[i].TokenType))
                    {
                        for (int j = i + 1; j < tkStream.Count; j++)
                        {
                            // Whitespace between the keyword and the name is skipped. Any other
                            // non-identifier token, such as a parenthesis, variable or keyword,
                            // ends the search for this keyword with nothing added.
                            if (tkStream[j].TokenType == TSqlTokenType.WhiteSpace) continue;
                            if (!quotedIdentifierTypes.Contains(tkStream[j].TokenType)) break;

                            _sb.Clear();
                            // The token type was checked just above, so this loop never reaches
                            // the helper's exception.
                            GetQuotedIdentifier(tkStream[j], _sb);

                            // Check for subsequent single dots with qualifier right next to them
                            // only consider the last one, ignoring middle parts. This means we ignore database and server qualifiers if they may be present
                            while ((j + 2 < tkStream.Count) && (tkStream[j + 1].TokenType == TSqlTokenType.Dot) && (quotedIdentifierTypes.Contains(tkStream[j + 2].TokenType)))
                            {
                                // Every dot and the part after it are appended, so
                                // "[srv].[db].dbo.T" is kept whole. A double dot, as in "db..T",
                                // stops the chain after "db".
                                _sb.Append(tkStream[j + 1].Text);

                                GetQuotedIdentifier(tkStream[j + 2], _sb);
                                j += 2;
                            }

                            identifierList.Add(_sb.ToString());
                            break;
                        }
                    }
                }
            }

            // Distinct and OrderBy use default string comparison, so "T", "t" and "[T]" stay as
            // three separate entries.
            var tables = identifierList.Distinct().OrderBy(tableName => tableName).ToList();
            return tables;
        }

        /// <summary>
        /// A regular or quoted identifier is copied as it is: a quoted identifier's token text
        /// already holds its brackets. Any other token type throws.
        /// </summary>
        static void GetQuotedIdentifier(TSqlParserToken token, StringBuilder sb)
        {
            switch (token.TokenType)
            {
                case TSqlTokenType.QuotedIdentifier:
                case TSqlTokenType.Identifier:
                    sb.Append(token.Text);
                    break;
                default:
                    throw new ArgumentException("Error: expected TokenType of token should be TSqlTokenType.Identifier or TSqlTokenType.QuotedIdentifier");
            }
        }
    }
}
