/*
 * Parses a small SELECT dialect in the SQLQuery constructor, with a regex tokenizer and recursive
 * descent, then runs it in Execute over Matrix tables built from JSON files. Parsing fills
 * SelectFields, Tables, Wheres and SubQueryParameters, and Execute applies them in a fixed order:
 * cross join of all tables, WHERE filters, computed columns, column selection, DISTINCT, then
 * group_concat. A parenthesised subquery is cut out of the outer text and parsed as its own
 * SQLQuery, and its conditions on an outer alias are recorded as SubQueryParameters. Parse errors
 * are plain Exceptions naming what was expected.
 */
using System.Text.RegularExpressions;

namespace ZalnoNex
{
    public enum SQLOperator { Equal, NotEqual, LessThan, GreaterThan }

    internal partial class JsonToCSVConverter
    {
        /// <summary>
        /// SELECT [DISTINCT] item, ... FROM 'file.json' [alias], ... [WHERE x op y AND ...], run
        /// through the Matrix steps over the JSON files converted to rows. An item is *, a column
        /// (alias.name or name), a constant ('text' or a number), concat(...), x - y,
        /// group_concat(column, 'separator') or a (SELECT ...) giving one value per row, each with
        /// an optional AS name.
        /// </summary>
        internal class SQLQuery
        {
            /// <summary>
            /// There is no &lt;= or &gt;=: "&lt;=" splits into the tokens &lt; and =, and the parse
            /// then fails at = because ParseValue wants a column or value.
            /// </summary>
            private static readonly Dictionary<string, SQLOperator> operators = new Dictionary<string, SQLOperator> { ["="] = SQLOperator.Equal, ["!="] = SQLOperator.NotEqual, ["<>"] = SQLOperator.NotEqual, ["<"] = SQLOperator.LessThan, [">"] = SQLOperator.GreaterThan };
            /// <summary>
            /// IsColumn rejects these words in any case, so they can never be read as column names
            /// or aliases.
            /// </summary>
            private static readonly string[] keywords = { "SELECT", "DISTINCT", "AS", "FROM", "WHERE", "AND" };
            /// <summary>
            /// Each match skips leading whitespace and puts the token in group 1. Quoted text with
            /// '' as an escaped quote comes first, then numbers, then identifiers that may hold
            /// dots (so p.name is one token), then two-character operators before single
            /// characters. Any other non-space character becomes a token of its own, so it reaches
            /// the parser and fails there. Example: "p.x&lt;&gt;'it''s'" gives p.x, &lt;&gt; and
            /// 'it''s'.
            /// </summary>
            private static readonly Regex tokenPattern = new Regex(@"\s*('(?:[^']|'')*'|\d+(?:\.\d+)?|[A-Za-z_][\w.]*|!=|<>|[=<>(),*-]|\S)");

            /// <summary>
            /// Path is the quoted file name without its quotes; Alias is the name written after it,
            /// or else the file name without extension.
            /// </summary>
            public class SQLTable
            {
                public string Path;
                public string Alias;
            }

            public class SQLField
            {
                /// <summary>A column as written, a constant with its quotes, or *.</summary>
                public string Name;
                public string Alias;
                /// <summary>
                /// Set only on the ReferenceField that ParseCondition builds for an outer column.
                /// </summary>
                public SQLTable Table;
                /// <summary>concat, group_concat or - over Parts.</summary>
                public string Function;
                /// <summary>
                /// For "-" the left and right operands; for group_concat the column and the quoted
                /// separator; for concat every argument.
                /// </summary>
                public List<SQLField> Parts = new List<SQLField>();
                public SQLQuery SubQuery;
            }

            public class SQLWhere
            {
                public SQLField Field;
                public SQLOperator Operator;
                public SQLField Value;
            }

            /// <summary>A subquery's condition on a column of the outer query's row.</summary>
            public class SQLSubQueryParameter
            {
                public SQLField SubField;
                public SQLField ReferenceField;
            }

            public SQLTask Task;
            /// <summary>
            /// Set by the outer query's ParseTerm when it builds this query from a parenthesised
            /// SELECT.
            /// </summary>
            public SQLQuery SubQueryParent;
            public bool IsSubquery;
            /// <summary>
            /// Warnings are appended here, so one run can gather several.
            /// </summary>
            public string WarningMessage = string.Empty;
            public bool Distinct;
            public List<SQLField> SelectFields = new List<SQLField>();
            public List<SQLTable> Tables = new List<SQLTable>();
            public List<SQLWhere> Wheres = new List<SQLWhere>();
            public List<SQLSubQueryParameter> SubQueryParameters = new List<SQLSubQueryParameter>();

            private readonly SettingValues settings;
            private readonly List<Match> tokens;
            /// <summary>
            /// Index of the next unread token; only Accept and ParseValue advance it, apart from
            /// the subquery scan in ParseTerm.
            /// </summary>
            private int position;
            /// <summary>
            /// Holds the last Execute result, which SubQuerySingleValue reads, so that call must
            /// come after Execute.
            /// </summary>
            private Matrix result;

            /// <summary>
            /// Parses the whole query at once, in grammar order: SELECT, optional DISTINCT, one or
            /// more items, FROM, one or more tables, then optional WHERE conditions joined by AND.
            /// Any token left over throws: with "SELECT a FROM 'f.json' ORDER BY a", ORDER is taken
            /// as the table alias and parsing fails at 'BY'.
            /// </summary>
            public SQLQuery(SettingValues settings, SQLTask task)
            {
                this.settings = settings;
                Task = task;
                tokens = tokenPattern.Matches(task.SQL).ToList();
                Expect("SELECT");
                Distinct = Accept("DISTINCT");
                do SelectFields.Add(ParseItem()); while (Accept(","));
                Expect("FROM");
                do Tables.Add(ParseTable()); while (Accept(","));
                if (Accept("WHERE"))
                    do Wheres.Add(ParseCondition()); while (Accept("AND"));
                if (Peek != null)
                    throw Error("the end of the query");
            }

            /// <summary>
            /// Converts JSON to rows as a JSON file is converted to CSV.
            /// </summary>
            internal static Matrix TableFromJSON(SettingValues settings, string json)
            {
                // Program uses this same method for a plain JSON-to-CSV run, so a query sees the
                // same rows that conversion would write.
                var matrix = new Matrix(settings, new JsonNode(settings, json, settings.ConvertEpochDates), settings.ConcatenatedColumnsDelimiter, true, settings.outputPath, true, true, settings.SmartOrdering, null, null, settings.RepeatHeaderForNestedData, settings.ColumnOrderPriority);
                if (settings.ReverseRows)
                    matrix.ReverseRows();
                return matrix;
            }

            public Matrix Execute(string warningMessage)
            {
                WarningMessage = warningMessage;
                result = null;
                // Each table's headings get its alias as a prefix, and the tables are cross joined
                // in FROM order. Tables p (name) and q (id) give headings p.name and q.id. The
                // parser requires at least one table, so result is set after the loop.
                foreach (var table in Tables)
                {
                    var matrix = TableFromJSON(settings, File.ReadAllText(table.Path));
                    matrix.FinalMatrix[0] = matrix.FinalMatrix[0].Select(h => table.Alias + "." + h).ToList();
                    result = result == null ? matrix : result.CrossJoinWith(matrix);
                }
                result.settings = settings;
                foreach (var where in Wheres)
                {
                    // A value that is a column is compared cell with cell within each row;
                    // anything else is a constant, passed with its quotes to ApplyFilterByRow.
                    // ParseCondition has already moved a column to the Field side where it can.
                    if (IsColumn(where.Value.Name))
                        result.ApplyFilterCompareCells(where.Field.Name, where.Value.Name, where.Operator);
                    else
                        result.ApplyFilterByRow(where.Field.Name, where.Value.Name, where.Operator);
                }
                // Computed columns are added after filtering, so WHERE sees only source columns. A
                // subquery column comes from AddColumn and concat or - from ConcatenateColumns. A
                // constant adds its alias as the heading and its unquoted text to every data row,
                // so 'x' AS k puts x in each row under k.
                foreach (var field in SelectFields)
                {
                    if (field.SubQuery != null)
                        result.AddColumn(field.SubQuery);
                    else if (field.Function == "concat" || field.Function == "-")
                        result.ConcatenateColumns(field.Parts.Select(p => p.Name).ToList(), field.Alias, field.Function == "concat");
                    else if (field.Function == null && field.Name != "*" && !IsColumn(field.Name))
                        result.FinalMatrix.ForEach(row => row.Add(row == result.FinalMatrix[0] ? field.Alias : field.Name.Trim('\'')));
                }
                // ApplyColumnFilters takes the table prefix off when all headings share one, and
                // the columns are then named without it.
                var onePrefix = result.FinalMatrix[0].Select(h => h.Substring(0, h.IndexOf('.') + 1)).Distinct().Count() == 1;
                // Each item is selected by the name SelectedColumn gives it and shown under its
                // alias.
                result.ApplyColumnFilters(SelectFields.Select(f => SelectedColumn(f, onePrefix)).ToList(), SelectFields.Select(f => f.Alias).ToList());
                if (Distinct)
                    result.ApplyDistinct();
                // Runs last, on the selected and de-duplicated rows; only the first group_concat
                // item is used, with its separator's quotes removed.
                var groupConcat = SelectFields.FirstOrDefault(f => f.Function == "group_concat");
                if (groupConcat != null)
                    result.GroupConcat(groupConcat.Alias, groupConcat.Parts[1].Name.Trim('\''));
                return result;
            }

            /// <summary>
            /// The first value of the last result, empty when it has no rows.
            /// </summary>
            public string SubQuerySingleValue()
            {
                // The header is row 0, so a count above 2 means more than one data row: four rows
                // in FinalMatrix give a warning about 3 rows.
                if (result.FinalMatrix.Count > 2)
                    WarningMessage += $"A subquery gave {result.FinalMatrix.Count - 1} rows where one value was wanted; the first was taken. ";
                return result.FinalMatrix.Count > 1 ? result.FinalMatrix[1][0] : string.Empty;
            }

            /// <summary>
            /// Computed items were added as columns under their alias, so they are selected by that
            /// alias; * passes through unchanged. A real column loses its table prefix when every
            /// heading shares one prefix: p.name becomes name. For group_concat the column inside
            /// it is used.
            /// </summary>
            private string SelectedColumn(SQLField field, bool withoutPrefix)
            {
                var column = field.Function == "group_concat" ? field.Parts[0] : field;
                if (!IsColumn(column.Name))
                    return column.Name == "*" ? "*" : field.Alias;
                return withoutPrefix ? column.Name.Substring(column.Name.IndexOf('.') + 1) : column.Name;
            }

            /// <summary>
            /// A name is a column when it starts with a letter or underscore and is not a keyword;
            /// a null name, as on a subquery or function item, is not a column.
            /// </summary>
            private static bool IsColumn(string name)
            {
                return name != null && (char.IsLetter(name[0]) || name[0] == '_') && !keywords.Contains(name.ToUpperInvariant());
            }

            /// <summary>
            /// Without AS, a column keeps the alias ParseValue gave it, and any other item gets
            /// columnN, N being its 1-based place among the items: concat(a, b) written third
            /// becomes column3.
            /// </summary>
            private SQLField ParseItem()
            {
                var field = Accept("*") ? new SQLField { Name = "*" } : ParseTerm();
                if (Accept("-"))
                {
                    // Name is null when the left side was a function call or a subquery, and only
                    // a plain column or value may stand before -.
                    if (field.Name == null)
                        throw Error("a column or value before -");
                    field = new SQLField { Function = "-", Parts = { field, ParseValue() } };
                }
                if (Accept("AS"))
                    field.Alias = ParseValue().Name;
                else if (!IsColumn(field.Name))
                    field.Alias = "column" + (SelectFields.Count + 1);
                return field;
            }

            private SQLField ParseTerm()
            {
                // Scans from after SELECT to the matching parenthesis, counting depth from 1 and
                // stepping position past each token, so it stops just after the closing ). The
                // inner text runs from the SELECT token up to that ), and is parsed by a new
                // SQLQuery. Example: "(SELECT n FROM 'k.json' k WHERE k.id = p.id)" yields "SELECT
                // n FROM 'k.json' k WHERE k.id = p.id".
                if (Accept("("))
                {
                    var start = position;
                    Expect("SELECT");
                    for (var depth = 1; depth > 0; position++)
                    {
                        if (Peek == null)
                            throw Error(")");
                        depth += Peek == "(" ? 1 : Peek == ")" ? -1 : 0;
                    }
                    var text = Task.SQL.Substring(tokens[start].Groups[1].Index, tokens[position - 1].Groups[1].Index - tokens[start].Groups[1].Index);
                    return new SQLField { SubQuery = new SQLQuery(settings, new SQLTask { SQL = text }) { SubQueryParent = this, IsSubquery = true } };
                }
                var field = ParseValue();
                // An identifier followed by ( is a function call. Its arguments are plain values,
                // so calls cannot nest, and only concat with any number of arguments or
                // group_concat with exactly two is accepted.
                if (IsColumn(field.Name) && Accept("("))
                {
                    field = new SQLField { Function = field.Name.ToLowerInvariant() };
                    do field.Parts.Add(ParseValue()); while (Accept(","));
                    Expect(")");
                    if (field.Function != "concat" && (field.Function != "group_concat" || field.Parts.Count != 2))
                        throw new Exception($"Could not parse the query: {field.Function} with {field.Parts.Count} arguments is not supported");
                }
                return field;
            }

            private SQLField ParseValue()
            {
                var name = Peek;
                // A value is a column, quoted text or a number, the last known by its first digit.
                // Its alias is the text after the first dot, so p.name gets the alias name.
                if (name == null || !(IsColumn(name) || name[0] == '\'' || char.IsDigit(name[0])))
                    throw Error("a column or value");
                position++;
                return new SQLField { Name = name, Alias = name.Substring(name.IndexOf('.') + 1) };
            }

            private SQLTable ParseTable()
            {
                if (Peek == null || Peek[0] != '\'')
                    throw Error("a file name in single quotes");
                var table = new SQLTable { Path = ParseValue().Name.Trim('\'') };
                // An identifier after the file name is its alias; otherwise 'data/people.json' is
                // aliased people.
                table.Alias = IsColumn(Peek) ? ParseValue().Name : System.IO.Path.GetFileNameWithoutExtension(table.Path);
                return table;
            }

            private SQLWhere ParseCondition()
            {
                var where = new SQLWhere { Field = ParseValue() };
                if (Peek == null || !operators.TryGetValue(Peek, out where.Operator))
                    throw Error("a comparison");
                position++;
                where.Value = ParseValue();
                // Sides are swapped when the right side names an outer query's column or the left
                // side is no column, and < and > are flipped to keep the meaning: 5 < a.x becomes
                // a.x > 5.
                if (IsOuterColumn(where.Value) || !IsColumn(where.Field.Name))
                {
                    (where.Field, where.Value) = (where.Value, where.Field);
                    where.Operator = where.Operator == SQLOperator.LessThan ? SQLOperator.GreaterThan : where.Operator == SQLOperator.GreaterThan ? SQLOperator.LessThan : where.Operator;
                }
                // Tables is already parsed because FROM comes before WHERE, which IsOuterColumn
                // relies on. In a subquery on table k, k.id = p.id is swapped to p.id = k.id, and
                // the parameter's ReferenceField splits p.id into table alias p and name id.
                if (IsOuterColumn(where.Field))
                {
                    var alias = where.Field.Name.Substring(0, where.Field.Name.IndexOf('.'));
                    SubQueryParameters.Add(new SQLSubQueryParameter { SubField = where.Field, ReferenceField = new SQLField { Name = where.Field.Alias, Table = new SQLTable { Alias = alias } } });
                }
                return where;
            }

            private bool IsOuterColumn(SQLField field)
            {
                // A dotted column is outer when its prefix matches none of this query's table
                // aliases, compared without case.
                return IsColumn(field.Name) && field.Name.Contains('.') && !Tables.Any(t => field.Name.StartsWith(t.Alias + ".", StringComparison.OrdinalIgnoreCase));
            }

            /// <summary>
            /// The text of the next token, or null once all tokens are read.
            /// </summary>
            private string Peek => position < tokens.Count ? tokens[position].Groups[1].Value : null;

            private bool Accept(string token)
            {
                // Tokens are compared without case, so keywords may be written in any case.
                if (!string.Equals(Peek, token, StringComparison.OrdinalIgnoreCase))
                    return false;
                position++;
                return true;
            }

            private void Expect(string token)
            {
                if (!Accept(token))
                    throw Error(token);
            }

            /// <summary>
            /// Built here and thrown by the caller, giving messages such as "expected FROM at
            /// 'WHERE'" or "expected ) at the end".
            /// </summary>
            private Exception Error(string expected)
            {
                return new Exception($"Could not parse the query: expected {expected} at {(Peek == null ? "the end" : "'" + Peek + "'")}");
            }
        }
    }
}
