// Stand-in for SQL Server Compact over SQLite (Mono.Data.Sqlite); only what LINQ to SQL and the local storage use.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    /// <summary>
    /// Runs a SQL Server Compact statement on SQLite after turning the few constructs that differ
    /// (TOP, IDENTITY, @@IDENTITY, INFORMATION_SCHEMA.COLUMNS) into SQLite's.
    /// </summary>
    public sealed class SqlCeCommand : DbCommand
    {
        private const string InformationSchemaColumns =
            "(SELECT m.name AS TABLE_NAME, c.name AS COLUMN_NAME, c.type AS DATA_TYPE" +
            " FROM sqlite_master AS m, pragma_table_info(m.name) AS c WHERE m.type = 'table')";

        private static readonly Regex Identity = new Regex(@"\[(?<name>[^\]]+)\]\s+Int\s+NOT\s+NULL\s+IDENTITY(\s*\(\s*\d+\s*,\s*\d+\s*\))?", RegexOptions.IgnoreCase);
        private static readonly Regex LastIdentity = new Regex(@"CONVERT\s*\(\s*Int\s*,\s*@@IDENTITY\s*\)|@@IDENTITY", RegexOptions.IgnoreCase);
        private static readonly Regex Schema = new Regex(@"\bINFORMATION_SCHEMA\.COLUMNS\b", RegexOptions.IgnoreCase);
        private static readonly Regex Top = new Regex(@"\bSELECT(\s+DISTINCT)?\s+TOP\s*(\(\s*(?<n>[^)\s]+)\s*\)|(?<n>\d+))\s*", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);

        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        internal SqliteCommand Inner { get; } = new SqliteCommand();

        public SqlCeCommand()
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public override string CommandText { get; set; } = string.Empty;
        public override int CommandTimeout { get => Inner.CommandTimeout; set => Inner.CommandTimeout = value; }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }

        public new SqlCeConnection Connection
        {
            get => connection;
            set
            {
                connection = value;
                Inner.Connection = value?.Inner;
            }
        }

        protected override DbConnection DbConnection
        {
            get => connection;
            set => Connection = (SqlCeConnection)value;
        }

        public new SqlCeTransaction Transaction
        {
            get => transaction;
            set
            {
                transaction = value;
                Inner.Transaction = value?.Inner;
            }
        }

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set => Transaction = (SqlCeTransaction)value;
        }

        protected override DbParameterCollection DbParameterCollection => Inner.Parameters;

        protected override DbParameter CreateDbParameter() => new SqliteParameter();

        public override void Cancel() => Inner.Cancel();
        public override void Prepare()
        {
        }

        public override int ExecuteNonQuery()
        {
            PrepareInner();
            return Inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            using (var reader = ExecuteReader())
                return reader.Read() ? reader.GetValue(0) : null;
        }

        public new SqlCeDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

        public new SqlCeDataReader ExecuteReader(CommandBehavior behavior)
        {
            PrepareInner();
            return new SqlCeDataReader(Inner.ExecuteReader(behavior));
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

        /// <summary>
        /// Guids are stored as their "D" text, so keys read back and compare the same way whatever
        /// wrote them.
        /// </summary>
        private void PrepareInner()
        {
            if (CommandType != CommandType.Text)
                throw new NotSupportedException("Only text commands are supported.");
            Inner.CommandText = Translate(CommandText);
            foreach (SqliteParameter parameter in Inner.Parameters)
            {
                if (parameter.Value is Guid guid)
                {
                    parameter.DbType = DbType.String;
                    parameter.Value = guid.ToString("D");
                }
            }
        }

        /// <summary>
        /// Turns the SQL Server Compact constructs that LINQ to SQL and the storage send into SQLite's.
        /// </summary>
        internal static string Translate(string sql)
        {
            // An INTEGER PRIMARY KEY AUTOINCREMENT column is SQLite's row id and, like IDENTITY, never
            // hands out a number again; the key moves from the table constraint into the column.
            var identity = Identity.Match(sql);
            if (identity.Success)
            {
                var name = Regex.Escape(identity.Groups["name"].Value);
                sql = Regex.Replace(sql, @",\s*CONSTRAINT\s+\[[^\]]*\]\s+PRIMARY\s+KEY\s*\(\s*\[" + name + @"\]\s*\)", "", RegexOptions.IgnoreCase);
                sql = Identity.Replace(sql, "[${name}] INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT");
            }
            sql = LastIdentity.Replace(sql, "last_insert_rowid()");
            sql = Schema.Replace(sql, InformationSchemaColumns);
            // Right to left, so the LIMIT of an inner SELECT is placed before the outer one's.
            for (var match = Top.Match(sql); match.Success; match = Top.Match(sql))
            {
                var end = EndOfSelect(sql, match.Index + match.Length);
                var select = "SELECT" + match.Groups[1].Value + " ";
                sql = sql.Substring(0, match.Index) + select + sql.Substring(match.Index + match.Length, end - match.Index - match.Length)
                      + " LIMIT " + match.Groups["n"].Value + sql.Substring(end);
            }
            return sql;
        }

        /// <summary>
        /// The position of the parenthesis that closes the SELECT starting before
        /// <paramref name="start"/>, or of the end of the statement.
        /// </summary>
        private static int EndOfSelect(string sql, int start)
        {
            var depth = 0;
            for (var i = start; i < sql.Length; i++)
            {
                var c = sql[i];
                if (c == '\'' || c == '"' || c == '[')
                {
                    var close = c == '[' ? ']' : c;
                    i = sql.IndexOf(close, i + 1);
                    if (i < 0)
                        return sql.Length;
                }
                else if (c == '(')
                    depth++;
                else if (c == ')' && depth-- == 0)
                    return i;
                else if (c == ';' && depth == 0)
                    return i;
            }
            return sql.TrimEnd().Length;
        }
    }
}
