// STAND-IN for System.Data.SqlClient. SQL Server cannot run on these machines, so these classes
// hand the real work to a local PostgreSQL through Npgsql. They hold only the members that the
// SOLLAVIA code calls, and turn the T-SQL forms that the code sends into PostgreSQL (see Translate).
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace System.Data.SqlClient
{
    public class SqlConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner;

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
            Inner = new NpgsqlConnection(npgsql.ConnectionString);
        }

        public override void Open()
        {
            try { Inner.Open(); }
            catch (NpgsqlException e) { throw new SqlException(e); }
        }

        public override void Close() { Inner.Close(); }
        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new SqlCommand("", this); }
        protected override void Dispose(bool disposing) { if (disposing) Inner.Dispose(); base.Dispose(disposing); }
    }

    public class SqlCommand : DbCommand
    {
        private string commandText = "";
        private readonly SqlParameterCollection parameters = new SqlParameterCollection();
        /// <summary>Set for the commands that SqlCommandBuilder makes: they carry their own parameters.</summary>
        internal NpgsqlCommand Generated;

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
                Generated.CommandText = Translate(commandText);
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
            return new SqlDataReader(Run(c => c.ExecuteReader()));
        }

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
        /// and table-qualified ORDER BY columns after a UNION.
        /// </summary>
        public static string Translate(string sql)
        {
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
            sql = Regex.Replace(sql, @"(=\s*\d+)(?=[A-Za-z])", "$1 ");
            sql = Regex.Replace(sql, @"^\s*(?:EXEC\s+(""[^""]+""|[\w.]+)|(sp_\w+))\s*(.*?)\s*$", "SELECT * FROM $1$2($3)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int orderBy = sql.LastIndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
            if (orderBy > 0 && sql.LastIndexOf("UNION", orderBy, StringComparison.OrdinalIgnoreCase) >= 0)
                sql = sql.Substring(0, orderBy) + Regex.Replace(sql.Substring(orderBy), @"(""[^""]+""|\w+)\.(?=[""\w])", "");
            return sql;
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
    /// as byte, bigint (COUNT(*)) as int where it fits.
    /// </summary>
    public class SqlDataReader : DbDataReader
    {
        private readonly NpgsqlDataReader inner;

        internal SqlDataReader(NpgsqlDataReader inner) { this.inner = inner; }

        internal static object FromPostgres(object value)
        {
            if (value is short && (short)value >= 0 && (short)value <= byte.MaxValue) return (byte)(short)value;
            if (value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue) return (int)(long)value;
            return value ?? DBNull.Value;
        }

        public override object GetValue(int ordinal) { return FromPostgres(inner.GetValue(ordinal)); }
        public override object this[int ordinal] { get { return GetValue(ordinal); } }
        public override object this[string name] { get { return GetValue(inner.GetOrdinal(name)); } }
        public override int FieldCount { get { return inner.FieldCount; } }
        public override bool HasRows { get { return inner.HasRows; } }
        public override bool IsClosed { get { return inner.IsClosed; } }
        public override int RecordsAffected { get { return inner.RecordsAffected; } }
        public override int Depth { get { return 0; } }
        public override bool Read() { return inner.Read(); }
        public override bool NextResult() { return inner.NextResult(); }
        public override void Close() { inner.Close(); }
        public override string GetName(int ordinal) { return inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return inner.GetOrdinal(name); }
        public override bool IsDBNull(int ordinal) { return inner.IsDBNull(ordinal); }
        public override string GetDataTypeName(int ordinal) { return inner.GetDataTypeName(ordinal); }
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
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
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

        public int Update(DataSet dataSet)
        {
            try { return ToNpgsql().Update(dataSet); }
            catch (NpgsqlException e) { throw new SqlException(e); }
        }

        public void Dispose() { }
    }

    public class SqlCommandBuilder
    {
        private readonly SqlDataAdapter adapter;
        private NpgsqlCommandBuilder builder;

        public SqlCommandBuilder(SqlDataAdapter adapter) { this.adapter = adapter; }

        private SqlCommand Wrap(Func<NpgsqlCommandBuilder, NpgsqlCommand> get)
        {
            if (builder == null) builder = new NpgsqlCommandBuilder(adapter.ToNpgsql());
            NpgsqlCommand command = get(builder);
            SqlCommand wrapper = new SqlCommand(command.CommandText, adapter.SelectCommand.Connection);
            wrapper.Generated = command;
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
