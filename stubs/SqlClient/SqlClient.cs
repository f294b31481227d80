// STAND-IN for System.Data.SqlClient. SQL Server cannot run on these machines, so these classes
// hand the real work to a local PostgreSQL through Npgsql. They hold only the members that the
// SOLLAVIA code calls, and turn the T-SQL forms that the code sends into PostgreSQL (see Translate).
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Transactions;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
    public class SqlConnection : DbConnection
    {
        private readonly NpgsqlConnection own;
        private readonly string npgsqlConnectionString;
        private static readonly Dictionary<string, NpgsqlConnection> shared = new Dictionary<string, NpgsqlConnection>();

        /// <summary>
        /// The connection that does the work. SQL Server's connections in one System.Transactions
        /// transaction see each other's changes; here, a connection that is not open of its own
        /// (opened, or left to an adapter, inside a transaction) works on the transaction's one
        /// shared connection for its connection string.
        /// </summary>
        internal NpgsqlConnection Inner
        {
            get
            {
                Transaction transaction = Transaction.Current;
                return transaction == null || own.State != ConnectionState.Closed ? own : Shared(transaction);
            }
        }

        /// <summary>The open connection of a transaction for this connection string; it ends with the transaction.</summary>
        private NpgsqlConnection Shared(Transaction transaction)
        {
            string key = transaction.TransactionInformation.LocalIdentifier + ";" + npgsqlConnectionString;
            lock (shared)
            {
                NpgsqlConnection connection;
                if (!shared.TryGetValue(key, out connection))
                {
                    connection = new NpgsqlConnection(npgsqlConnectionString);
                    connection.Open();
                    shared.Add(key, connection);
                    transaction.TransactionCompleted += (sender, e) => { lock (shared) shared.Remove(key); connection.Dispose(); };
                }
                return connection;
            }
        }

        /// <summary>Takes a SQL Server connection string (Data Source, Initial Catalog, User ID, Password).</summary>
        public SqlConnection(string connectionString)
        {
            DbConnectionStringBuilder sql = new DbConnectionStringBuilder { ConnectionString = connectionString };
            NpgsqlConnectionStringBuilder npgsql = new NpgsqlConnectionStringBuilder();
            foreach (string key in sql.Keys)
            {
                string value = sql[key].ToString();
                switch (key.ToLowerInvariant())
                {
                    case "data source": case "server": case "address":
                        string[] hostAndPort = value.Split(',');
                        npgsql.Host = hostAndPort[0];
                        if (hostAndPort.Length > 1) npgsql.Port = int.Parse(hostAndPort[1]);
                        break;
                    case "initial catalog": case "database": npgsql.Database = value; break;
                    case "user id": case "uid": case "user": npgsql.Username = value; break;
                    case "password": case "pwd": npgsql.Password = value; break;
                }
            }
            npgsqlConnectionString = npgsql.ConnectionString;
            own = new NpgsqlConnection(npgsqlConnectionString);
        }

        public override void Open()
        {
            try
            {
                Transaction transaction = Transaction.Current;
                if (transaction == null) own.Open(); else Shared(transaction);
            }
            catch (NpgsqlException e) { throw new SqlException(e); }
        }

        public override void Close() { own.Close(); }
        public override string ConnectionString { get { return own.ConnectionString; } set { own.ConnectionString = value; } }
        public override string Database { get { return own.Database; } }
        public override string DataSource { get { return own.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { own.ChangeDatabase(databaseName); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new SqlCommand("", this); }
        protected override void Dispose(bool disposing) { if (disposing) own.Dispose(); base.Dispose(disposing); }
    }

    public class SqlCommand : DbCommand
    {
        private string commandText = "";
        private readonly SqlParameterCollection parameters = new SqlParameterCollection();
        /// <summary>Set for the commands that SqlCommandBuilder makes: they carry their own parameters.</summary>
        internal NpgsqlCommand Generated;
        internal string GeneratedText;

        public SqlCommand() : this("", null) { }

        public SqlCommand(string commandText, SqlConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
            CommandType = CommandType.Text;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? ""; }
        }

        public override CommandType CommandType { get; set; }
        public new SqlConnection Connection { get; set; }
        public new SqlParameterCollection Parameters { get { return parameters; } }
        public override int CommandTimeout { get; set; }
        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return Generated == null ? UpdateRowSource.Both : Generated.UpdatedRowSource; }
            set { if (Generated != null) Generated.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection { get { return Connection; } set { Connection = (SqlConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        public new SqlParameter CreateParameter() { return new SqlParameter(); }
        protected override DbParameter CreateDbParameter() { return CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return ExecuteReader(); }

        /// <summary>Builds the Npgsql command that runs this one on PostgreSQL.</summary>
        internal NpgsqlCommand ToNpgsql()
        {
            if (Generated != null)
            {
                // The generated statement runs as it is; T-SQL appended to it (the key select
                // after an INSERT) follows as a statement of its own.
                Generated.Connection = Connection.Inner;
                string rest = commandText.StartsWith(GeneratedText) ? commandText.Substring(GeneratedText.Length) : null;
                Generated.CommandText = rest == null ? Translate(commandText) :
                    GeneratedText + (rest.Trim().Length == 0 ? "" : ";\n" + Translate(rest));
                return Generated;
            }
            NpgsqlCommand command = new NpgsqlCommand();
            command.Connection = Connection == null ? null : Connection.Inner;
            if (CommandType == CommandType.StoredProcedure)
            {
                // A procedure is a PostgreSQL function of the same name called with named
                // arguments; its output parameters are the columns of the row it returns.
                List<string> arguments = new List<string>();
                foreach (SqlParameter p in parameters)
                    if (p.IsArgument)
                        arguments.Add("\"" + p.BareName.ToLowerInvariant() + "\" => @" + p.BareName);
                command.CommandText = "SELECT * FROM " + Translate(commandText) + "(" + string.Join(", ", arguments) + ")";
            }
            else
                command.CommandText = Translate(commandText);
            foreach (SqlParameter p in parameters)
                if (p.IsArgument)
                    command.Parameters.Add(p.ToNpgsql());
            return command;
        }

        private bool HasOutput
        {
            get
            {
                foreach (SqlParameter p in parameters)
                    if (p.Direction != ParameterDirection.Input) return true;
                return false;
            }
        }

        public override int ExecuteNonQuery()
        {
            if (!HasOutput)
                return Run(c => c.ExecuteNonQuery());
            using (SqlDataReader reader = ExecuteReader())
            {
                if (reader.Read())
                    foreach (SqlParameter p in parameters)
                        if (p.Direction != ParameterDirection.Input)
                            for (int i = 0; i < reader.FieldCount; i++)
                                if (string.Equals(reader.GetName(i), p.BareName, StringComparison.OrdinalIgnoreCase))
                                    p.Value = reader[i];
                return -1;
            }
        }

        public new SqlDataReader ExecuteReader()
        {
            return Run(c => new SqlDataReader(c.ExecuteReader()));
        }

        /// <summary>As SQL Server's: null when there is no row, DBNull for a NULL value.</summary>
        public override object ExecuteScalar()
        {
            return SqlDataReader.FromPostgres(Run(c => c.ExecuteScalar()));
        }

        private T Run<T>(Func<NpgsqlCommand, T> action)
        {
            try { return action(ToNpgsql()); }
            catch (NpgsqlException e) { throw new SqlException(e); }
        }

        /// <summary>
        /// Turns the T-SQL forms that occur in the SOLLAVIA code into PostgreSQL: [Name] to "name"
        /// (lower case, as PostgreSQL folds plain names, so that names compare without regard to
        /// case as in SQL Server; string literals are left alone), INSERT without INTO, EXEC name args and a bare
        /// procedure call, @@IDENTITY, $IDENTITY, a SET LANGUAGE line, a number glued to a keyword,
        /// table-qualified columns of an INSERT, table-qualified ORDER BY columns after a UNION,
        /// and the compile forms of TranslateCompile.
        /// </summary>
        public static string Translate(string sql)
        {
            // On Linux the en-US time format puts a narrow no-break space before AM/PM, where
            // Windows, and so the dates the code writes for SQL Server, have a plain space.
            sql = sql.Replace('\u202F', ' ');
            string compiled = TranslateCompile(sql);
            if (compiled != null) return compiled;
            sql = Regex.Replace(sql, @"(?im)^\s*SET\s+LANGUAGE\s+\w+\s*$\n?", "");
            StringBuilder result = new StringBuilder(sql.Length);
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'')
                {
                    int end = i + 1;
                    while (end < sql.Length && !(sql[end] == '\'' && (end + 1 == sql.Length || sql[end + 1] != '\'')))
                        end += sql[end] == '\'' ? 2 : 1;
                    end = Math.Min(end, sql.Length - 1);
                    result.Append(sql, i, end - i + 1);
                    i = end;
                }
                else if (c == '[')
                {
                    int end = sql.IndexOf(']', i);
                    result.Append('"').Append(sql.Substring(i + 1, end - i - 1).ToLowerInvariant()).Append('"');
                    i = end;
                }
                else
                    result.Append(c);
            }
            sql = result.ToString();
            sql = sql.Replace("@@IDENTITY", "lastval()").Replace("$IDENTITY", "NULL");
            sql = Regex.Replace(sql, @"\bINSERT\s+(?!INTO\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
            // Columns of an INSERT named with their table: [T].[C] becomes "c".
            sql = Regex.Replace(sql, @"(INSERT INTO\s+(""[^""]+"")\s*\()([^)]*)", m => m.Groups[1].Value + m.Groups[3].Value.Replace(m.Groups[2].Value + ".", ""),
                RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(=\s*\d+)(?=[A-Za-z])", "$1 ");
            sql = Regex.Replace(sql, @"^\s*(?:EXEC\s+(""[^""]+""|[\w.]+)|(sp_\w+))\s*(.*?)\s*$", "SELECT * FROM $1$2($3)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int orderBy = sql.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
            if (orderBy > 0 && sql.LastIndexOf("UNION", orderBy, StringComparison.OrdinalIgnoreCase) >= 0)
                sql = sql.Substring(0, orderBy) + Regex.Replace(sql.Substring(orderBy), @"(""[^""]+""|\w+)\.(?=[""\w])", "");
            return sql;
        }
        // The T-SQL that TableManagement sends to compile a custom query into a function or a
        // procedure, and to try a query with its parameters declared.
        private const RegexOptions Block = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex DeclaredQuery = new Regex(@"\A\s*DECLARE\s+(?<declare>.*?)(?<set>(?:^SET\s+@[^\n]*\n)+)(?<query>.*)$", Block | RegexOptions.Multiline);
        private static readonly Regex IfExistsDrop = new Regex(@"^\s*IF\s+EXISTS\s*\((?<condition>.*)\)\s*DROP\s+(?:FUNCTION|PROCEDURE)\s+(?<name>.+?)\s*$", Block);
        private static readonly Regex CreateFunction = new Regex(@"^\s*(?:/\*.*?\*/)?\s*CREATE\s+Function\s+\[(?<name>[^\]]+)\]\s*\((?<parameters>.*?)\)\s*RETURNS\s+@\w+\s+TABLE\s*\((?<columns>.*?)\)\s*AS\s+BEGIN\s+(?<body>.*)\s+RETURN\s+END\s*$", Block);
        private static readonly Regex CreateProcedure = new Regex(@"^\s*(?:/\*.*?\*/)?\s*CREATE\s+Procedure\s+\[(?<name>[^\]]+)\](?<parameters>.*?)\r?\nAS\r?\n(?<body>.*)$", Block);
        private static readonly Regex Grant = new Regex(@"^\s*GRANT\s+\w+\s+ON\s+\[(?<name>[^\]]+)\]\s+TO\s+PUBLIC\s*$", Block);
        private static readonly Regex Declaration = new Regex(@"@(?<name>\w+)\s+\[?(?<type>\w+(?:\(max\))?)\]?", RegexOptions.IgnoreCase);
        private static readonly Regex Column = new Regex(@"\[(?<name>[^\]]+)\]\s+\[?(?<type>\w+(?:\(max\))?)\]?", RegexOptions.IgnoreCase);
        // sql_variant is what the code declares for the user, key and preselection parameters (ids),
        // and for a result column of another type (see TranslateCompile).
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "int", "int" }, { "nvarchar(max)", "text" }, { "datetime", "timestamp" }, { "float", "float8" },
            { "real", "real" }, { "xml", "xml" }, { "sql_variant", "int" },
        };

        private static string PostgresType(string type)
        {
            string result;
            return types.TryGetValue(type, out result) ? result : type;
        }

        private static string Literal(string text) { return "'" + text.Replace("'", "''") + "'"; }

        /// <summary>The parameters of a declaration as PostgreSQL arguments, "Name" type, in order.</summary>
        private static List<KeyValuePair<string, string>> Declarations(string block)
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (Match m in Declaration.Matches(block))
                result.Add(new KeyValuePair<string, string>(m.Groups["name"].Value, PostgresType(m.Groups["type"].Value)));
            return result;
        }

        /// <summary>Puts each @parameter of the list into the text as the given replacement.</summary>
        private static string Substitute(string text, List<KeyValuePair<string, string>> parameters, Func<KeyValuePair<string, string>, string> replacement)
        {
            foreach (KeyValuePair<string, string> p in parameters)
                text = Regex.Replace(text, @"(?<!@)@" + p.Key + @"\b", replacement(p).Replace("$", "$$"), RegexOptions.IgnoreCase);
            return text;
        }

        private static string Arguments(List<KeyValuePair<string, string>> parameters)
        {
            List<string> arguments = new List<string>();
            foreach (KeyValuePair<string, string> p in parameters) arguments.Add("\"" + p.Key + "\" " + p.Value);
            return string.Join(", ", arguments);
        }

        /// <summary>
        /// A DO block that makes the function name(parameters) RETURNS TABLE (columns, an expression)
        /// over the query body and keeps the T-SQL text as its comment. Where the columns are learnt,
        /// they come from a temporary view over the query (its parameters typed NULLs): columns then
        /// holds them all with their types, and types[i] the type of the i-th.
        /// </summary>
        private static string CreateFromQuery(string name, List<KeyValuePair<string, string>> parameters, string body, string columns, bool learn, string sql)
        {
            string block = "DO $do$ DECLARE columns text; types text[]; BEGIN\n";
            if (learn)
                block += "CREATE TEMP VIEW query_columns AS SELECT * FROM (" + Substitute(body, parameters, p => "CAST(NULL AS " + p.Value + ")") + ") q;\n" +
                    "SELECT string_agg(format('%I %s', attname, format_type(atttypid, atttypmod)), ', ' ORDER BY attnum), " +
                    "array_agg(format_type(atttypid, atttypmod) ORDER BY attnum) INTO columns, types " +
                    "FROM pg_attribute WHERE attrelid = 'query_columns'::regclass AND attnum > 0;\nDROP VIEW query_columns;\n";
            return block + "EXECUTE 'CREATE FUNCTION ' || " + Literal(name + "(" + Arguments(parameters) + ")") + " || ' RETURNS TABLE (' || " + columns +
                " || ') LANGUAGE sql AS ' || quote_literal(" + Literal(Substitute(body, parameters, p => "\"" + p.Key + "\"")) + ");\n" +
                "EXECUTE 'COMMENT ON FUNCTION ' || " + Literal(name) + " || ' IS ' || quote_literal(" + Literal(sql) + ");\nEND $do$";
        }

        /// <summary>
        /// The compile forms: a query behind its DECLARE/SET preamble runs with the values set;
        /// IF EXISTS (...) DROP; CREATE Function ... RETURNS @t TABLE (...) AS BEGIN INSERT @t query
        /// RETURN END becomes an SQL function, and CREATE Procedure ... AS query one whose columns are
        /// those of the query; both keep their T-SQL text as their comment, which sp_helptext reads.
        /// A data change inside a function is refused with error 443, as SQL Server refuses it.
        /// </summary>
        private static string TranslateCompile(string sql)
        {
            Match m = DeclaredQuery.Match(sql);
            if (m.Success)
            {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (Match set in Regex.Matches(m.Groups["set"].Value, @"SET\s+@(?<name>\w+)\s*=\s*(?<value>.*?)\s*$", RegexOptions.Multiline))
                    values[set.Groups["name"].Value] = Regex.Replace(set.Groups["value"].Value, @"GETDATE\(\)", "LOCALTIMESTAMP", RegexOptions.IgnoreCase);
                return Translate(Substitute(m.Groups["query"].Value, Declarations(m.Groups["declare"].Value),
                    p => "CAST(" + (values.ContainsKey(p.Key) ? values[p.Key] : "NULL") + " AS " + p.Value + ")"));
            }
            m = IfExistsDrop.Match(sql);
            if (m.Success)
                return "DO $do$ BEGIN IF EXISTS (" + Translate(Regex.Replace(m.Groups["condition"].Value, @"(?<![\w'])N'", "'")) +
                    ") THEN DROP FUNCTION " + Translate(m.Groups["name"].Value) + "; END IF; END $do$";
            m = Grant.Match(sql);
            if (m.Success)
                return "GRANT EXECUTE ON FUNCTION " + Translate("[" + m.Groups["name"].Value + "]") + " TO PUBLIC";
            m = CreateFunction.Match(sql);
            if (m.Success)
            {
                string body = Regex.Replace(m.Groups["body"].Value, @"INSERT\s+@\w+", "", RegexOptions.IgnoreCase);
                // A name in brackets or a text in quotes is no statement.
                Match change = Regex.Match(Regex.Replace(body, @"\[[^\]]*\]|'(?:[^']|'')*'", ""), @"\b(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase);
                if (change.Success)
                    return "DO $do$ BEGIN RAISE EXCEPTION " + Literal("Invalid use of a side-effecting operator '" + change.Value.ToUpperInvariant() +
                        "' within a function.") + " USING ERRCODE = 'SQ443'; END $do$";
                // A result column declared sql_variant keeps the query's own values, as SQL Server
                // keeps them: its type is learnt from the query.
                List<string> columns = new List<string>();
                bool learn = false;
                foreach (Match c in Column.Matches(m.Groups["columns"].Value))
                {
                    bool variant = c.Groups["type"].Value.Equals("sql_variant", StringComparison.OrdinalIgnoreCase);
                    string column = "\"" + c.Groups["name"].Value.ToLowerInvariant() + "\" ";
                    columns.Add(variant ? Literal(column) + " || types[" + (columns.Count + 1) + "]" : Literal(column + PostgresType(c.Groups["type"].Value)));
                    learn |= variant;
                }
                return CreateFromQuery(Translate("[" + m.Groups["name"].Value + "]"), Declarations(m.Groups["parameters"].Value),
                    Translate(body).Trim().TrimEnd(';'), string.Join(" || ', ' || ", columns), learn, sql);
            }
            m = CreateProcedure.Match(sql);
            if (m.Success)
                // The columns of the procedure's rows are those of its query.
                return CreateFromQuery(Translate("[" + m.Groups["name"].Value + "]"), Declarations(m.Groups["parameters"].Value),
                    Translate(m.Groups["body"].Value).Trim().TrimEnd(';'), "columns", true, sql);
            return null;
        }
    }

    public class SqlParameter : DbParameter
    {
        private SqlDbType sqlDbType = SqlDbType.NVarChar;
        private bool typeSet;

        public SqlParameter() { Direction = ParameterDirection.Input; }

        public SqlParameter(string parameterName, object value) : this()
        {
            ParameterName = parameterName;
            Value = value;
        }

        public override string ParameterName { get; set; }
        public override object Value { get; set; }
        public override ParameterDirection Direction { get; set; }
        public override DbType DbType { get; set; }
        public override bool IsNullable { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override void ResetDbType() { typeSet = false; }

        public SqlDbType SqlDbType
        {
            get { return sqlDbType; }
            set { sqlDbType = value; typeSet = true; }
        }

        internal string BareName { get { return ParameterName.TrimStart('@'); } }

        /// <summary>Input parameters are sent; output and return values come back from the row.</summary>
        internal bool IsArgument
        {
            get { return Direction != ParameterDirection.Output && Direction != ParameterDirection.ReturnValue; }
        }

        /// <summary>
        /// Numbers and dates go with their PostgreSQL type (tinyint as smallint); text and nulls
        /// go untyped, so that PostgreSQL converts them as SQL Server would convert nvarchar.
        /// </summary>
        internal NpgsqlParameter ToNpgsql()
        {
            NpgsqlParameter p = new NpgsqlParameter { ParameterName = BareName };
            object value = Value;
            if (value == null || value is DBNull)
                p.Value = DBNull.Value;
            else if (typeSet && sqlDbType == SqlDbType.TinyInt)
            {
                p.NpgsqlDbType = NpgsqlDbType.Smallint;
                p.Value = Convert.ToInt16(value);
            }
            else if (typeSet && sqlDbType == SqlDbType.Xml)
            {
                p.NpgsqlDbType = NpgsqlDbType.Xml;
                p.Value = value.ToString();
            }
            else if (value is DateTime)
            {
                p.NpgsqlDbType = NpgsqlDbType.Timestamp;
                p.Value = DateTime.SpecifyKind((DateTime)value, DateTimeKind.Unspecified);
            }
            else if (value is int || value is short || value is long || value is double || value is decimal || value is bool)
                p.Value = value;
            else
            {
                p.NpgsqlDbType = NpgsqlDbType.Unknown;
                p.Value = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            return p;
        }
    }

    public class SqlParameterCollection : DbParameterCollection
    {
        private readonly List<SqlParameter> items = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter parameter)
        {
            items.Add(parameter);
            return parameter;
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public new SqlParameter this[int index] { get { return items[index]; } }
        public new SqlParameter this[string parameterName] { get { return items[IndexOf(parameterName)]; } }
        public override int Count { get { return items.Count; } }
        public override object SyncRoot { get { return items; } }
        public override int Add(object value) { items.Add((SqlParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (object value in values) Add(value); }
        public override void Clear() { items.Clear(); }
        public override bool Contains(object value) { return items.Contains((SqlParameter)value); }
        public override bool Contains(string value) { return IndexOf(value) >= 0; }
        public override void CopyTo(Array array, int index) { ((ICollection)items).CopyTo(array, index); }
        public override IEnumerator GetEnumerator() { return items.GetEnumerator(); }
        public override int IndexOf(object value) { return items.IndexOf((SqlParameter)value); }
        public override int IndexOf(string parameterName) { return items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase)); }
        public override void Insert(int index, object value) { items.Insert(index, (SqlParameter)value); }
        public override void Remove(object value) { items.Remove((SqlParameter)value); }
        public override void RemoveAt(int index) { items.RemoveAt(index); }
        public override void RemoveAt(string parameterName) { items.RemoveAt(IndexOf(parameterName)); }
        protected override DbParameter GetParameter(int index) { return items[index]; }
        protected override DbParameter GetParameter(string parameterName) { return this[parameterName]; }
        protected override void SetParameter(int index, DbParameter value) { items[index] = (SqlParameter)value; }
        protected override void SetParameter(string parameterName, DbParameter value) { items[IndexOf(parameterName)] = (SqlParameter)value; }
    }

    /// <summary>
    /// Gives values back as the .NET types that SQL Server gives: smallint (the stand-in's tinyint)
    /// as byte, bigint (COUNT(*)) as int where it fits. The rows are read at once, so that the
    /// connection is free for the next command while they are read, as a connection shared in a
    /// transaction must be (see SqlConnection.Inner).
    /// </summary>
    public class SqlDataReader : DbDataReader
    {
        private class Result
        {
            public string[] Names;
            public string[] TypeNames;
            public readonly List<object[]> Rows = new List<object[]>();
        }

        private readonly List<Result> results = new List<Result>();
        private readonly int recordsAffected;
        private int result, row = -1;
        private bool closed;

        internal SqlDataReader(NpgsqlDataReader inner)
        {
            using (inner)
            {
                do
                {
                    Result r = new Result { Names = new string[inner.FieldCount], TypeNames = new string[inner.FieldCount] };
                    for (int i = 0; i < inner.FieldCount; i++)
                    {
                        r.Names[i] = inner.GetName(i);
                        r.TypeNames[i] = inner.GetDataTypeName(i);
                    }
                    while (inner.Read())
                    {
                        object[] values = new object[inner.FieldCount];
                        for (int i = 0; i < values.Length; i++) values[i] = FromPostgres(inner.GetValue(i));
                        r.Rows.Add(values);
                    }
                    results.Add(r);
                } while (inner.NextResult());
                recordsAffected = inner.RecordsAffected;
            }
        }

        internal static object FromPostgres(object value)
        {
            if (value is short && (short)value >= 0 && (short)value <= byte.MaxValue) return (byte)(short)value;
            if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue) return (int)(long)value;
            return value;
        }

        private Result Current { get { return results[result]; } }
        public override object GetValue(int ordinal) { return Current.Rows[row][ordinal]; }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(GetOrdinal(name)); } }
        public override int FieldCount { get { return Current.Names.Length; } }
        public override bool HasRows { get { return Current.Rows.Count > 0; } }
        public override bool IsClosed { get { return closed; } }
        public override int RecordsAffected { get { return recordsAffected; } }
        public override int Depth { get { return 0; } }
        public override bool Read() { return ++row < Current.Rows.Count; }
        public override bool NextResult() { row = -1; return ++result < results.Count; }
        public override void Close() { closed = true; }
        public override string GetName(int ordinal) { return Current.Names[ordinal]; }

        /// <summary>A name as it is, else without regard to case.</summary>
        public override int GetOrdinal(string name)
        {
            int ordinal = Array.IndexOf(Current.Names, name);
            if (ordinal < 0) ordinal = Array.FindIndex(Current.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (ordinal < 0) throw new IndexOutOfRangeException(name);
            return ordinal;
        }

        public override bool IsDBNull(int ordinal) { return GetValue(ordinal) is DBNull; }
        public override string GetDataTypeName(int ordinal) { return Current.TypeNames[ordinal]; }
        public override Type GetFieldType(int ordinal) { return GetValue(ordinal).GetType(); }
        public override bool GetBoolean(int ordinal) { return (bool)GetValue(ordinal); }
        public override byte GetByte(int ordinal) { return Convert.ToByte(GetValue(ordinal)); }
        public override char GetChar(int ordinal) { return Convert.ToChar(GetValue(ordinal)); }
        public override DateTime GetDateTime(int ordinal) { return (DateTime)GetValue(ordinal); }
        public override decimal GetDecimal(int ordinal) { return Convert.ToDecimal(GetValue(ordinal)); }
        public override double GetDouble(int ordinal) { return Convert.ToDouble(GetValue(ordinal)); }
        public override float GetFloat(int ordinal) { return Convert.ToSingle(GetValue(ordinal)); }
        public override Guid GetGuid(int ordinal) { return (Guid)GetValue(ordinal); }
        public override short GetInt16(int ordinal) { return Convert.ToInt16(GetValue(ordinal)); }
        public override int GetInt32(int ordinal) { return Convert.ToInt32(GetValue(ordinal)); }
        public override long GetInt64(int ordinal) { return Convert.ToInt64(GetValue(ordinal)); }
        public override string GetString(int ordinal) { return (string)GetValue(ordinal); }
        public override int GetValues(object[] values) { int n = Math.Min(values.Length, FieldCount); for (int i = 0; i < n; i++) values[i] = GetValue(i); return n; }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { throw new NotSupportedException(); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
    }

    public class SqlDataAdapter : IDisposable
    {
        public SqlDataAdapter(string selectCommandText, string connectionString)
        {
            SelectCommand = new SqlCommand(selectCommandText, new SqlConnection(connectionString));
        }

        public SqlCommand SelectCommand { get; set; }
        public SqlCommand InsertCommand { get; set; }
        public SqlCommand UpdateCommand { get; set; }
        public SqlCommand DeleteCommand { get; set; }

        internal NpgsqlDataAdapter ToNpgsql()
        {
            NpgsqlDataAdapter adapter = new NpgsqlDataAdapter(SelectCommand.ToNpgsql());
            if (InsertCommand != null) adapter.InsertCommand = InsertCommand.ToNpgsql();
            if (UpdateCommand != null) adapter.UpdateCommand = UpdateCommand.ToNpgsql();
            if (DeleteCommand != null) adapter.DeleteCommand = DeleteCommand.ToNpgsql();
            return adapter;
        }

        public int Fill(DataSet dataSet)
        {
            try { return ToNpgsql().Fill(dataSet); }
            catch (NpgsqlException e) { throw new SqlException(e); }
        }

        /// <summary>Set by a SqlCommandBuilder made on this adapter: it makes the commands that are not set.</summary>
        internal bool HasBuilder;

        public int Update(DataSet dataSet)
        {
            try
            {
                NpgsqlDataAdapter adapter = ToNpgsql();
                if (HasBuilder) new NpgsqlCommandBuilder(adapter);
                return adapter.Update(dataSet);
            }
            catch (NpgsqlException e) { throw new SqlException(e); }
        }

        public void Dispose() { }
    }

    public class SqlCommandBuilder
    {
        private readonly SqlDataAdapter adapter;
        private NpgsqlCommandBuilder builder;

        public SqlCommandBuilder(SqlDataAdapter adapter)
        {
            this.adapter = adapter;
            adapter.HasBuilder = true;
        }

        private SqlCommand Wrap(Func<NpgsqlCommandBuilder, NpgsqlCommand> get)
        {
            if (builder == null) builder = new NpgsqlCommandBuilder(adapter.ToNpgsql());
            NpgsqlCommand command = get(builder);
            SqlCommand wrapper = new SqlCommand(command.CommandText, adapter.SelectCommand.Connection);
            wrapper.Generated = command;
            wrapper.GeneratedText = command.CommandText;
            return wrapper;
        }

        public SqlCommand GetInsertCommand() { return Wrap(b => b.GetInsertCommand()); }
        public SqlCommand GetUpdateCommand() { return Wrap(b => b.GetUpdateCommand()); }
        public SqlCommand GetDeleteCommand() { return Wrap(b => b.GetDeleteCommand()); }
    }

    /// <summary>A PostgreSQL error, numbered as SQL Server numbers the errors that the code tests.</summary>
    public class SqlException : DbException
    {
        private static readonly Dictionary<string, int> numbers = new Dictionary<string, int>
        {
            { "23502", 515 },   // NULL into a NOT NULL column
            { "SQ443", 443 },   // a data change inside a function (raised by the translation of CREATE Function)
        };
        private readonly SqlErrorCollection errors = new SqlErrorCollection();

        internal SqlException(NpgsqlException inner) : base(inner.Message, inner)
        {
            PostgresException pg = inner as PostgresException;
            int number;
            if (pg == null || !numbers.TryGetValue(pg.SqlState, out number)) number = 50000;
            errors.Add(new SqlError(number, inner.Message));
        }

        public int Number { get { return errors[0].Number; } }
        public SqlErrorCollection Errors { get { return errors; } }
    }

    public class SqlErrorCollection : List<SqlError> { }

    public class SqlError
    {
        internal SqlError(int number, string message) { Number = number; Message = message; }
        public int Number { get; private set; }
        public string Message { get; private set; }
    }
}
